/*
 * Reads per-host security settings (firewall rulesets, services and the adminDisabled flag) from
 * HostConfigInfo objects and writes them out as readable strings. RetriveData must run first: it
 * fills three dictionaries keyed by the keys of the incoming Hashtable, and both PerseData
 * overloads look them up by the topology host node Id, so those keys must match. The topology
 * overload writes properties on security profile nodes and clears the dictionaries when it
 * finishes. The stats overload writes HostSecurityProfile entries and does not clear them, so it
 * must run before the topology overload if both are to see the same data. Failures inside the
 * methods are logged through NTrace rather than thrown.
 */
using ixtaNex;
using ixtaNex.Collectors;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using VimApi60;
using static ixtaNex.Topology;

namespace zenleVan.CollectorsStrategy
{
    public class EsxSecurityProfileStrategy : ICollectorsStrategy<VimClient>
    {
        private const string TID = "SPS";
        /// <summary>
        /// The three dictionaries hold raw objects for each host key. A repeated key replaces the
        /// earlier value because they are assigned through the indexer.
        /// </summary>
        private readonly Dictionary<string, object> _firewallSystem = new Dictionary<string, object>();
        private readonly Dictionary<string, object> _serviceSystem = new Dictionary<string, object>();
        /// <summary>
        /// Holds the boxed adminDisabled value. Readers unbox it with a (bool) cast and report true
        /// as "ENABLED".
        /// </summary>
        private readonly Dictionary<string, object> _lockDown = new Dictionary<string, object>();

        /// <summary>
        /// Expects a Hashtable that maps each host key to a Hashtable of properties with a "config"
        /// entry. Keys are cast to string by the foreach. A non-string key throws, and the catch
        /// below ends the loop, but entries stored before it are kept.
        /// </summary>
        public void RetriveData(VimClient client, object entity)
        {
            try
            {
                if (entity != null)
                {
                    NTrace.post(TL.DEBUG, TID, string.Format("Begin RetriveData [{0}]",
                        (client != null && client.getTarget() != null) ? client.getTarget().hostname : ""));
                    if (entity is Hashtable ht)
                    {
                        foreach (string key in ht.Keys)
                        {
                            if (ht[key] is Hashtable prpht && prpht.ContainsKey("config"))
                            {
                                if (prpht["config"] is HostConfigInfo hostConf)
                                {
                                    // Values are stored even when they are null. The Parse methods
                                    // then log a warning for that host instead of writing
                                    // anything.
                                    _firewallSystem[key] = hostConf.firewall;
                                    _serviceSystem[key] = hostConf.service;
                                    _lockDown[key] = hostConf.adminDisabled;
                                }
                                else
                                {
                                    NTrace.post(TL.DEBUG, TID, string.Format("RetriveData hostConf is null [{0}]", key));
                                }
                            }
                            else
                            {
                                NTrace.post(TL.DEBUG, TID, string.Format("RetriveData hostProp is null [{0}]", key));
                            }
                        }
                    }
                    else
                    {
                        // A non-null entity that is not a Hashtable ends here, and nothing is
                        // stored.
                        NTrace.post(TL.DEBUG, TID, string.Format("entity is null [{0}]",
                            (client != null && client.getTarget() != null) ? client.getTarget().hostname : ""));
                    }
                }
                else
                {
                    NTrace.post(TL.DEBUG, TID, "RetriveData entity is null");
                }
            }
            catch (Exception ex)
            {
                NTrace.post(TL.ERROR, TID, "RetriveData failed, " + ex);
            }
            finally
            {
                NTrace.post(TL.DEBUG, TID, string.Format("End RetriveData [{0}]",
                    (client != null && client.getTarget() != null) ? client.getTarget().hostname : ""));
            }
        }

        /// <summary>
        /// Takes the topology from a set, and only its first element is used. HashSet order is not
        /// defined, so with several elements there is no guarantee which one is taken. A null or
        /// empty set throws before the try, so in that case the dictionaries are not cleared.
        /// </summary>
        public object PerseData(HashSet<object> param)
        {
            Topology topology;
            if (param != null && param.Count > 0)
            {
                topology = param.ToList()[0] as Topology;
            }
            else
            {
                throw new ArgumentException("PerseData ArgumentException");
            }
            try
            {
                // If the first element is not a Topology, nothing is written and null is returned.
                // The dictionaries are still cleared by the finally block.
                if (topology != null)
                {
                    // The folders are used only to label the begin and end trace lines with the
                    // first folder's name.
                    List<TopologyNode> folders = topology.GetChildren(topology.Root, TopologyNode.NodeTypeEnum.Folder, true);
                    List<TopologyNode> hosts = topology.GetChildren(topology.Root, TopologyNode.NodeTypeEnum.HostSystem, true);
                    NTrace.post(TL.DEBUG, TID, string.Format("Begin PerseData [{0}]", (folders != null && folders.Count > 0) ? folders[0].Name : ""));
                    // These name lists act as allow-lists. A service or ruleset whose key, with
                    // hyphens removed, is not in them is logged and skipped.
                    List<string> serviceAttributes = Property.GetTopologyBufferList<ServiceAttribute>(TopologyNode.NodeTypeEnum.SecurityProfile);
                    List<string> firewallAttributes = Property.GetTopologyBufferList<FirewallAttribute>(TopologyNode.NodeTypeEnum.SecurityProfile);
                    foreach (TopologyNode host in hosts)
                    {
                        string securityProfileId = VimUtil.GetSecurityProfileId(host);
                        // Hosts without a security profile id are skipped without any log entry.
                        if (!string.IsNullOrEmpty(securityProfileId))
                        {
                            TopologyNode securityProfileNode = topology.GetNode(securityProfileId);
                            if (securityProfileNode == null)
                            {
                                NTrace.post(TL.WARN, TID, string.Format("securityProfileNode is null [{0}]", host));
                                continue;
                            }
                            if (_lockDown.TryGetValue(host.Id, out object tmp))
                            {
                                // For example, an adminDisabled value of true sets lockdownMode to
                                // "ENABLED".
                                securityProfileNode.SetProperty(Property.lockdownMode, (bool)tmp ? "ENABLED" : "DISABLED");
                            }
                            else
                            {
                                NTrace.post(TL.WARN, TID, string.Format("_lockDown is null [{0}]", host.Id));
                            }
                            if (_serviceSystem.TryGetValue(host.Id, out tmp))
                            {
                                ParseService(securityProfileNode, tmp, serviceAttributes);
                            }
                            else
                            {
                                NTrace.post(TL.WARN, TID, string.Format("_serviceSystem is null [{0}]", host.Id));
                            }
                            if (_firewallSystem.TryGetValue(host.Id, out tmp))
                            {
                                ParseFirewall(securityProfileNode, tmp, firewallAttributes);
                            }
                            else
                            {
                                NTrace.post(TL.WARN, TID, string.Format("_firewallSystem is null [{0}]", host.Id));
                            }
                        }
                    }
                    NTrace.post(TL.DEBUG, TID, string.Format("End PerseData [{0}]", (folders != null && folders.Count > 0) ? folders[0].Name : ""));
                }
            }
            catch (Exception ex)
            {
                NTrace.post(TL.ERROR, TID, "PerseData failed, " + ex);
            }
            finally
            {
                // Clearing here, even after an exception, means one RetriveData call feeds at most
                // one topology pass. Calling this overload again without a new RetriveData finds
                // no data and logs a warning for each host.
                _firewallSystem.Clear();
                _serviceSystem.Clear();
                _lockDown.Clear();
            }
            return topology;
        }

        /// <summary>
        /// Sets a public field by name through reflection. Int32 fields need the value boxed as a
        /// long, which is then narrowed. Int64 fields are parsed from value.ToString(). Any other
        /// field takes the value as it is. A missing field or a boxed type that does not match
        /// throws, and the exception is logged rather than passed on.
        /// </summary>
        private void setField(object o, string fieldName, object value)
        {
            try
            {
                Type type = o.GetType();
                FieldInfo fInfo = type.GetField(fieldName);
                if (fInfo.FieldType.FullName == "System.Int32")
                {
                    fInfo.SetValue(o, (int)(long)value);
                }
                else if (fInfo.FieldType.FullName == "System.Int64")
                {
                    fInfo.SetValue(o, Int64.Parse(value.ToString()));
                }
                else
                {
                    fInfo.SetValue(o, value);
                }
            }
            catch (Exception ex)
            {
                NTrace.post(TL.ERROR, TID, "setField failed, " + ex);
            }
        }

        /// <summary>
        /// Fills param.hostSecurityProfile for each host in param.hostStats and returns the same
        /// param, even after a failure. Each host's EntityID is resolved to a topology node to get
        /// the Id used for the dictionary lookups, but the entries are written under the EntityID
        /// itself. The dictionaries are left intact afterward.
        /// </summary>
        public VMwareStatsCollection PerseData(VMwareStatsCollection param, Topology topo)
        {
            try
            {
                if (param != null && topo != null)
                {
                    foreach (string statsId in param.hostStats.Keys)
                    {
                        // A value that is not a VMwareHostStats throws on this cast. The catch
                        // then ends the loop, so the remaining hosts get no entries.
                        VMwareHostStats hostStats = (VMwareHostStats)param.hostStats[statsId];
                        // A host name that FindByName cannot resolve makes hostNode null; that
                        // host is skipped and the remaining hosts are still filled.
                        TopologyNode hostNode = topo.FindByName(hostStats.EntityID, TopologyNode.NodeTypeEnum.HostSystem);
                        string entityId = hostNode?.Id;
                        if (!string.IsNullOrEmpty(entityId))
                        {
                            // Every resolved host first gets "host" and "id" entries. For example,
                            // EntityID "esx01" gives an id value of "esx01:Security Profile".
                            SetValue(param, hostStats.EntityID, "host", hostStats.EntityID, "host");
                            SetValue(param, hostStats.EntityID, "id", hostStats.EntityID + ":Security Profile", "id");
                            if (_lockDown.TryGetValue(entityId, out object tmp))
                            {
                                // Unlike the topology overload, this stores lockdown under the
                                // name "lockDownMode" with the label "Lock Down Mode".
                                SetValue(param, hostStats.EntityID, "lockDownMode", (bool)tmp ? "ENABLED" : "DISABLED", "Lock Down Mode");
                            }
                            else
                            {
                                NTrace.post(TL.WARN, TID, string.Format("_lockDown is null [{0}]", entityId));
                            }
                            if (_serviceSystem.TryGetValue(entityId, out tmp))
                            {
                                ParseService(param, hostStats.EntityID, tmp);
                            }
                            else
                            {
                                NTrace.post(TL.WARN, TID, string.Format("_serviceSystem is null [{0}]", entityId));
                            }
                            if (_firewallSystem.TryGetValue(entityId, out tmp))
                            {
                                ParseFirewall(param, hostStats.EntityID, tmp);
                            }
                            else
                            {
                                NTrace.post(TL.WARN, TID, string.Format("_firewallSystem is null [{0}]", entityId));
                            }
                        }
                    }
                    NTrace.post(TL.DEBUG, TID, string.Format("End PerseData [{0}]", param.cluster != null ? param.cluster.clusterName : ""));
                }
            }
            catch (Exception ex)
            {
                NTrace.post(TL.ERROR, TID, "PerseData failed, " + ex);
            }
            return param;
        }

        /// <summary>
        /// Wraps one name/value pair for a host in a HostSecurityProfile and stores it under the
        /// object's EntityID. Entries whose EntityID comes out equal replace one another.
        /// </summary>
        private static void SetValue(VMwareStatsCollection param, string entityId, string name, string value, string label)
        {
            HostSecurityProfile hsp = new HostSecurityProfile
            {
                host = entityId,
                name = name,
                value = value,
                displayName = label
            };
            param.hostSecurityProfile[hsp.EntityID] = hsp;
        }

        /// <summary>
        /// Adds one entry for each non-null service: the name is the service key with hyphens
        /// removed, the value is "Running" or "Stopped", and the label is the service's label.
        /// Unlike the topology overload, this does not filter by an allowed-name list.
        /// </summary>
        private void ParseService(VMwareStatsCollection param, string entityId, object tmp)
        {
            try
            {
                if (tmp is HostServiceInfo serviceInfo && serviceInfo.service != null)
                {
                    foreach (HostService hs in serviceInfo.service.Where(key => key != null))
                    {
                        // A null key or label on any service throws here, and the catch abandons
                        // the remaining services for that host. For example, key "a-b" is stored
                        // as "ab".
                        SetValue(param, entityId, hs.key.Replace("-", ""), string.Format("{0}", hs.running ? "Running" : "Stopped"), hs.label);
                    }
                }
                else
                {
                    NTrace.post(TL.WARN, TID, string.Format("ParseService serviceInfo is null [{0}]", entityId));
                }
            }
            catch (Exception ex)
            {
                NTrace.post(TL.ERROR, TID, "ParseService failed [" + entityId + "], " + ex);
            }
        }

        /// <summary>
        /// Sets a property on the node for each service whose hyphen-free key is in properties.
        /// Membership is checked on property.Name, and names that are not listed are logged and
        /// dropped.
        /// </summary>
        private void ParseService(TopologyNode securityProfileNode, object tmp, ICollection<string> properties)
        {
            try
            {
                if (tmp is HostServiceInfo serviceInfo && serviceInfo.service != null)
                {
                    foreach (HostService hs in serviceInfo.service.Where(key => key != null))
                    {
                        SpecProperty property = new SpecProperty(hs.key.Replace("-", ""));
                        if (properties.Contains(property.Name))
                        {
                            securityProfileNode.SetProperty(property, string.Format("{0}", hs.running ? "Running" : "Stopped"));
                        }
                        else
                        {
                            NTrace.post(TL.WARN, TID, string.Format("ParseService: {0} not in properties", property.Name));
                        }
                    }
                }
                else
                {
                    NTrace.post(TL.WARN, TID, string.Format("ParseService serviceInfo is null [{0}]", securityProfileNode.Id));
                }
            }
            catch (Exception ex)
            {
                NTrace.post(TL.ERROR, TID, "ParseService failed [" + securityProfileNode.Id + "], " + ex);
            }
        }

        /// <summary>
        /// Summarises each non-null ruleset as one string, such as "ENABLED IN:22 OUT: (TCP)
        /// ALLOW:All" for an enabled ruleset with one inbound TCP rule on port 22 open to all IPs.
        /// A ruleset whose rule array is null gets no entry at all, because the value is built only
        /// inside that branch.
        /// </summary>
        private void ParseFirewall(VMwareStatsCollection param, string entityId, object tmp)
        {
            try
            {
                if (tmp is HostFirewallInfo firewallInfo && firewallInfo.ruleset != null)
                {
                    foreach (HostFirewallRuleset hf in firewallInfo.ruleset.Where(key => key != null))
                    {
                        string ruleSetKey = hf.key.Replace("-", "");
                        string attributeName = hf.enabled ? "ENABLED" : "DISABLED";
                        // HashSets collapse duplicates, so two rules on the same port and
                        // direction list that port once.
                        HashSet<string> ports = new HashSet<string>();
                        HashSet<string> protocols = new HashSet<string>();
                        HashSet<string> outPorts = new HashSet<string>();
                        HashSet<string> allowedHose = new HashSet<string>();
                        if (hf.rule != null)
                        {
                            foreach (HostFirewallRule rule in hf.rule)
                            {
                                // A nonzero endPort turns the port into a range. For example, port
                                // 8000 with endPort 8100 becomes "8000-8100", while endPort 0
                                // leaves just "8000".
                                string rp = string.Format("{0}{1}", rule.port.ToString(CultureInfo.InvariantCulture), rule.endPort != 0 ? "-" + rule.endPort.ToString(CultureInfo.InvariantCulture) : "");
                                // A null protocol throws here, and the catch abandons the rest of
                                // this host's rulesets.
                                string proto = rule.protocol.ToUpper();
                                // Any direction other than outbound is listed under IN.
                                if (rule.direction == HostFirewallRuleDirection.outbound)
                                {
                                    outPorts.Add(rp);
                                }
                                else
                                {
                                    ports.Add(rp);
                                }
                                if (!protocols.Contains(proto))
                                {
                                    protocols.Add(proto);
                                }
                            }
                            if (hf.allowedHosts != null)
                            {
                                // When allIp is set, the single value "All" is used and the listed
                                // addresses and networks are ignored.
                                if (hf.allowedHosts.allIp)
                                {
                                    allowedHose.Add("All");
                                }
                                else
                                {
                                    if (hf.allowedHosts.ipAddress != null)
                                    {
                                        foreach (string i in hf.allowedHosts.ipAddress)
                                        {
                                            allowedHose.Add(i);
                                        }
                                    }
                                    if (hf.allowedHosts.ipNetwork != null)
                                    {
                                        foreach (HostFirewallRulesetIpNetwork inn in hf.allowedHosts.ipNetwork)
                                        {
                                            allowedHose.Add(string.Format("{0}/{1}", inn.network, inn.prefixLength));
                                        }
                                    }
                                }
                            }
                            string value = string.Format("{0} IN:{1} OUT:{2} ({3}) ALLOW:{4}", attributeName, string.Join(",", ports), string.Join(",", outPorts), string.Join(",", protocols), string.Join(",", allowedHose));
                            SetValue(param, entityId, ruleSetKey, string.Format("{0}", value), hf.label);
                        }
                    }
                }
                else
                {
                    NTrace.post(TL.WARN, TID, string.Format("ParseFirewall firewallInfo is null [{0}]", entityId));
                }
            }
            catch (Exception ex)
            {
                NTrace.post(TL.ERROR, TID, "ParseFirewall failed [" + entityId + "], " + ex);
            }
        }

        /// <summary>
        /// Builds the same summary string as the stats overload, but only for rulesets whose
        /// hyphen-free key is in properties, and stores it as a property on the security profile
        /// node. Rulesets with a null rule array set nothing, and rulesets not in properties are
        /// logged and skipped.
        /// </summary>
        private void ParseFirewall(TopologyNode securityProfileNode, object tmp, ICollection<string> properties)
        {
            try
            {
                if (tmp is HostFirewallInfo firewallInfo && firewallInfo.ruleset != null)
                {
                    foreach (HostFirewallRuleset hf in firewallInfo.ruleset.Where(rulset => rulset != null))
                    {
                        SpecProperty property = new SpecProperty(hf.key.Replace("-", ""));
                        if (properties.Contains(property.Name))
                        {
                            string attributeName = hf.enabled ? "ENABLED" : "DISABLED";
                            HashSet<string> ports = new HashSet<string>();
                            HashSet<string> protocols = new HashSet<string>();
                            HashSet<string> outPorts = new HashSet<string>();
                            HashSet<string> allowedHose = new HashSet<string>();
                            if (hf.rule != null)
                            {
                                foreach (HostFirewallRule rule in hf.rule)
                                {
                                    string rp = string.Format("{0}{1}", rule.port.ToString(CultureInfo.InvariantCulture), rule.endPort != 0 ? "-" + rule.endPort.ToString(CultureInfo.InvariantCulture) : "");
                                    string proto = rule.protocol.ToUpper();
                                    if (rule.direction == HostFirewallRuleDirection.outbound)
                                    {
                                        outPorts.Add(rp);
                                    }
                                    else
                                    {
                                        ports.Add(rp);
                                    }
                                    if (!protocols.Contains(proto))
                                    {
                                        protocols.Add(proto);
                                    }
                                }
                                if (hf.allowedHosts != null)
                                {
                                    if (hf.allowedHosts.allIp)
                                    {
                                        allowedHose.Add("All");
                                    }
                                    else
                                    {
                                        if (hf.allowedHosts.ipAddress != null)
                                        {
                                            foreach (string i in hf.allowedHosts.ipAddress)
                                            {
                                                allowedHose.Add(i);
                                            }
                                        }
                                        if (hf.allowedHosts.ipNetwork != null)
                                        {
                                            foreach (HostFirewallRulesetIpNetwork inn in hf.allowedHosts.ipNetwork)
                                            {
                                                allowedHose.Add(string.Format("{0}/{1}", inn.network, inn.prefixLength));
                                            }
                                        }
                                    }
                                }
                                string value = string.Format("{0} IN:{1} OUT:{2} ({3}) ALLOW:{4}", attributeName, string.Join(",", ports), string.Join(",", outPorts), string.Join(",", protocols), string.Join(",", allowedHose));
                                // An existing value for this property on the node is given the new
                                // summary string.
                                securityProfileNode.SetProperty(property, value);
                            }
                        }
                        else
                        {
                            NTrace.post(TL.WARN, TID, string.Format("ParseFirewall: {0} not in properties", property.Name));
                        }
                    }
                }
                else
                {
                    NTrace.post(TL.WARN, TID, string.Format("ParseFirewall firewallInfo is null [{0}]", securityProfileNode.Id));
                }
            }
            catch (Exception ex)
            {
                NTrace.post(TL.ERROR, TID, "ParseFirewall failed [" + securityProfileNode.Id + "], " + ex);
            }
        }
    }
}
