/*
 * Exposes the effective collector settings as a list of properties.
 */
using System.Collections.Generic;

namespace Cyleno.Psves
{
    internal interface ICollectorSettignsContainer
    {
        IList<ObjectProperty> GetEffectiveSettings();
    }
}
