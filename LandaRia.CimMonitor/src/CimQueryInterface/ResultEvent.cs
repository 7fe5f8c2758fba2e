/*
 * Declares a handler type that receives a set of web client details.
 */
using System.Collections.Generic;

namespace LandaRia.CimMonitor.CimQueryInterface
{
  public delegate void ResultEvent(HashSet<WebClientDetailsHolder> webClients);
}
