/*
 * Keeps a single process-wide table of monitored targets. It reads each target's settings and its
 * tree of clusters, folders, hosts and VMs from the registry under Config/VIServers, builds
 * FullTarget objects and several per-target lookup tables, and writes the targets' status strings
 * to an XML file. getInstance creates the instance under a lock, and the constructor reloads a
 * saved status file if one exists, which first runs loadTargets and then applies the saved m, e
 * and ssh states. loadTargets builds every table in locals, carries version, status and
 * last-update time over from any earlier FullTarget with the same hostname, and assigns the fields
 * at the end. save writes the same XML shape that load reads.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using ixtaNex.Utils;
using ixtaNex.Collectors;
using System.Collections.Generic;

namespace ixtaNex {
    public class TargetManager : IDisposable {

        /// <summary>
        /// Tags every trace message posted from this class.
        /// </summary>
        private const String TID = "TgMgr";
        private const String NL = "\r\n";
        /// <summary>
        /// Relative to the working directory that Branding supplies in the constructor; save
        /// refreshes the profile only for a path ending in this value.
        /// </summary>
        public const String MILEMARK = "Data\\MileMark.xml";

        /// <summary>
        /// Created lazily by getInstance and cleared by Dispose.
        /// </summary>
        private static TargetManager _instance;
        /// <summary>
        /// Keyed by target hostname with FullTarget values; loadTargets replaces the whole table,
        /// and status changes lock on whichever table object is current.
        /// </summary>
        private Hashtable _fullTargets;
        /// <summary>
        /// Keyed by target key name joined to ESX host name, each entry holding the SSH file-system
        /// targets found for that host.
        /// </summary>
        private Dictionary<string, List<Target>> fileSystemTargetsDictionary;
        private Hashtable _pwCache; // must not be here, but no other known way to store arbitrary key/values.
        private Hashtable _inclusions; // hostname, ArrayList of included hosts and VMs
        private Hashtable _inclusionscluster; // hostname, ArrayList of included clusters
        private Hashtable _inclusionsclusterNotMonitor; // hostname, ArrayList of excluded clusters
        private Hashtable _inclusionshostcluster; // target, Hashtable of host - cluster
        private Hashtable _inclusionshosttarget; // hostname, target on which it has been discovered (only for the Hosts storage folder)
        private Hashtable _inclusionsNotCluster; // hostname, ArrayList of folders that are not clusters
        /// <summary>
        /// Keyed by upper-cased target key name, holding the pieces of that target's
        /// semicolon-separated LicensedHosts value.
        /// </summary>
        private Dictionary<string, ArrayList> _licensedHosts;

        /// <summary>
        /// Root registry path whose child keys are the target names; the value names below are read
        /// under each target key or its child keys.
        /// </summary>
        public const String BASE_KEY = "Config/VIServers";
        public const String VNAME_METRICS = "Metrics";
        public const String VNAME_EVENTS = "Events";
        public const String VNAME_DATASTORES = "Datastores";
        public const String VNAME_FS = "FileSystem";
        public const String VNAME_PROCESSMONITOR = "ProcessMonitor";
        public const String VNAME_HOSTTYPE = "HostType";
        public const String VNAME_PORT = "Port";
        public const String VNAME_COLLECTION = "Collection";
        public const String VNAME_ISCLUSTER = "IsCluster";
        public const String VNAME_USERNAME = "Username";
        public const String VNAME_PASSWORD = "Password";
        public const String VNAME_LICENSEDHOSTS = "LicensedHosts";
        public const String VNAME_SSH_USERNAME = "SSH_Username";
        public const String VNAME_SSH_PASSWORD = "SSH_Password";
        public const String VNAME_DS_COLLECTOR = "DatastoreCollector";
        public const String VNAME_PROXY_HOST = "ProxyHost";
        public const String VNAME_PROXY_PORT = "ProxyPort";
        public const String VNAME_PROXY_USERNAME = "ProxyUsername";
        public const String VNAME_PROXY_PASSWORD = "ProxyPassword";

        /// Get the object on which we will be operating.
        /// From singleton manager
        public static TargetManager getInstance() {
            lock (_lock) {
                if (_instance == null) {
                    _instance = new TargetManager();
                }
                return _instance;
            }
        }

        /// Get the FullTarget object specified by hostname.
        /// hostname is, essentially, the name of the target
        /// The object, or null if not found
        public FullTarget getFullTarget(String hostname) {
            // A Hashtable indexer yields null for a missing key, so unknown hostnames give null;
            // the default comparer makes the lookup case-sensitive.
            return (FullTarget)_fullTargets[hostname];
        }

        /// Get the hashtable of FullTarget objects.
        /// A hashtable keyed by hostname
        public Hashtable getFullTargets() {
            // Returns the live table, not a copy; because loadTargets assigns a new table, a
            // caller holding this one keeps the previous contents after a reload.
            return _fullTargets;
        }

        /// <summary>
        /// Null until loadTargets has run once.
        /// </summary>
        public Dictionary<string, List<Target>> GetFileSystemTargetsDictionary() {
            return fileSystemTargetsDictionary;
        }

        /// Get the prefix and instance whitelist for the correct target
        /// The target to use
        /// List of prefixes that this target can collect against
        public Hashtable getInclusions(Target t) {
            ArrayList inclusionsList = (ArrayList)_inclusions[t.hostname];
            if (inclusionsList == null) {
                return new Hashtable();
            }
            Hashtable result = new Hashtable(inclusionsList.Count);
            foreach (String inclusion in inclusionsList) {
                result[inclusion] = ".";
            }
            return result;
        }
        /// <summary>
        /// Same set form, built from monitored folders and monitored root-level nodes, whose names
        /// keep their registry case; needs loadTargets to have filled the table.
        /// </summary>
        public Hashtable getInclusionsCluster(Target t) {
            ArrayList inclusionsList = (ArrayList)_inclusionscluster[t.hostname];
            if (inclusionsList == null) {
                return new Hashtable();
            }
            Hashtable result = new Hashtable(inclusionsList.Count);
            foreach (String inclusion in inclusionsList) {
                result[inclusion] = ".";
            }
            return result;
        }
        /// <summary>
        /// Same set form for folders and root-level nodes whose Collection value is false.
        /// </summary>
        public Hashtable getInclusionsClusterNotMonitor(Target t) {
            ArrayList inclusionsList = (ArrayList)_inclusionsclusterNotMonitor[t.hostname];
            if (inclusionsList == null) {
                return new Hashtable();
            }
            Hashtable result = new Hashtable(inclusionsList.Count);
            foreach (String inclusion in inclusionsList) {
                result[inclusion] = ".";
            }
            return result;
        }
        /// <summary>
        /// Unlike the list getters, returns the stored host-to-cluster table itself, so a caller's
        /// changes alter the manager's data until the next loadTargets.
        /// </summary>
        public Hashtable getInclusionsHostCluster(Target t) {
            Hashtable hostsCluster = (Hashtable)_inclusionshostcluster[t.hostname];
            if (hostsCluster == null) {
                return new Hashtable();
            }
            return hostsCluster;
        }
        /// <summary>
        /// Maps a host or VM name to the target key under which it was found; one table serves all
        /// targets, so a name found under two targets keeps the later one.
        /// </summary>
        public Hashtable getInclusionsHostTarget() {
            return _inclusionshosttarget;
        }
        /// <summary>
        /// Same set form for folders and root-level nodes whose IsCluster value is false.
        /// </summary>
        public Hashtable getInclusionsNotCluster(Target t) {
            ArrayList inclusionsList = (ArrayList)_inclusionsNotCluster[t.hostname];
            if (inclusionsList == null) {
                return new Hashtable();
            }
            Hashtable result = new Hashtable(inclusionsList.Count);
            foreach (String inclusion in inclusionsList) {
                result[inclusion] = ".";
            }
            return result;
        }

        /// Get the unique hostnames licensed by that the specified targer has been discovered.
        /// Array of hostnames
        public ArrayList getLicensedHosts(String hostname) {
            if (_licensedHosts == null) {
                return new ArrayList();
            }
            if (!_licensedHosts.ContainsKey(hostname.ToUpper())) {
                return new ArrayList();
            }
            return _licensedHosts[hostname.ToUpper()];
        }

        /// Set the specified target's status to newStatus.
        /// The target
        /// The status to set the target to
        /// Who is setting the state
        /// The old status for the target
        public String setStatus(String hostname, String newStatus, FullTarget.statusType source) {
            // An absent hostname returns "unknown" with no change, and a missing old status is
            // also reported as "unknown". The trace level is 3 only when both old and new status
            // are "green": green to red, or unknown to green, posts at level 2.
            lock (_fullTargets) {
                FullTarget ft = (FullTarget)_fullTargets[hostname];
                if (ft == null) {
                    return "unknown";
                }
                String oldStatus = ft.getStatus(source);
                if (String.IsNullOrEmpty(oldStatus)) {
                    oldStatus = "unknown";
                }
                ft.setStatus(newStatus, source);
                int traceLevel = 3;
                if ((newStatus != "green") || (oldStatus != "green")) {
                    traceLevel = 2;
                }
                NTrace.post(traceLevel, TID, "TargetStatus " + source + "-status for " + hostname + " changing from " + oldStatus + " to " + newStatus);
                return oldStatus;
            }
        }

        /// Get the status of the specified target.
        /// The target to examine
        /// Who is checking the status
        public String getStatus(String hostname, FullTarget.statusType source) {
            // Unlike setStatus, a null or empty status from the FullTarget is passed through
            // rather than turned into "unknown".
            lock (_fullTargets) {
                FullTarget ft = (FullTarget)_fullTargets[hostname];
                if (ft == null) {
                    return "unknown";
                }
                return ft.getStatus(source);
            }
        }

        /// Set the version of the target.
        public void setVersion(String hostname, String version) {
            // Unknown hostnames are ignored without any trace.
            lock (_fullTargets) {
                FullTarget ft = (FullTarget)_fullTargets[hostname];
                if (ft == null) {
                    return;
                }
                ft.setVersion(version);
            }
        }

        /// Update the profile with our current understanding of the world.
        public void updateProfile() {
            // Each FullTarget is stored under a key built from its ordinal padded to three digits,
            // so ordinal 7 gives Target-007, with the target's ToString text as the value.
            foreach (String key in _fullTargets.Keys) {
                FullTarget ft = (FullTarget)_fullTargets[key];
                String profileKey = String.Format("Target-{0:d03}", ft.ordinal);
                Profile.getInstance().setProperty(profileKey, ft.ToString());
            }
        }

        /// <summary>
        /// Removes the same Target-NNN keys that updateProfile writes, straight from Profile's
        /// properties table, and only for targets in the current _fullTargets.
        /// </summary>
        public void cleanProfile() {
            Hashtable profileProperties = Profile.getInstance().properties;
            foreach (String key in _fullTargets.Keys) {
                FullTarget ft = (FullTarget)_fullTargets[key];
                int ordinal = ft.ordinal;
                String profileKey = String.Format("Target-{0:d03}", ordinal);
                if (profileProperties.ContainsKey(profileKey)) {
                    profileProperties.Remove(profileKey);
                }
            }
        }

        /// Add the specified full target for others to retrieve.
        public void addFullTarget(FullTarget ft) {
            // Replaces any entry with the same hostname; it takes no lock, unlike setStatus.
            _fullTargets[ft.target.hostname] = ft;
        }

        /// <summary>
        /// Remove the target from monitoring by setting its node in the registry to Collection=false.
        /// </summary>
        /// <param name="t">Target to not monitor</param>
        public void removeTarget(Target t) {
            // Uses the default root, so only targets directly under Config/VIServers can match.
            removeTarget(BASE_KEY, t.hostname);
        }

        /// <summary>
        /// Each key name is lower-cased before it is compared with hostName, so a match needs
        /// hostName in lower case; the scan stops at the first match. Registry errors are
        /// swallowed, so the caller gets no sign of whether anything changed.
        /// </summary>
        public void removeTarget(String baseKey, String hostName) {
            try {
                RegistryAccess reg = RegistryAccess.getInstance();
                String[] targetNames = reg.getKeys(baseKey);
                for (int i = 0; (targetNames != null) && (i < targetNames.Length); i++) {
                    String targetName = targetNames[i];
                    String targetPath = baseKey + "/" + targetName;
                    // Collection defaults to true, so a target with no Collection value counts as
                    // monitored.
                    bool inCollection = reg.getBoolean(targetPath, TargetManager.VNAME_COLLECTION, true);
                    if (targetName.ToLower() == hostName) {
                        if (!inCollection) {
                            // this target has already been unchecked
                            return;
                        }
                        NTrace.post(2, TID, "Removing collection setting");
                        reg.setInt(targetPath, TargetManager.VNAME_COLLECTION, 0);
                        return;
                    }
                }
            }
            catch (Exception) {
                // silently fail
            }
        }

        /// Load up all the targets from the registry
        public void loadTargets() {
            NTrace.post(4, TID, "Begin loadTargets");
            // Every table except the file-system one is built in these locals and assigned to the
            // fields only after the loop, so the getters return the previous tables while loading
            // runs.
            Hashtable fullTargets = new Hashtable();
            // This field is replaced at once rather than at the end, so
            // GetFileSystemTargetsDictionary shows it filling while the load runs.
            fileSystemTargetsDictionary = new Dictionary<string, List<Target>>();
            String keyPath = BASE_KEY;
            RegistryAccess reg = RegistryAccess.getInstance();
            String[] targetNames = reg.getKeys(keyPath);
            Hashtable inclusions = new Hashtable(200);
            Hashtable inclusionscluster = new Hashtable(200);
            Hashtable inclusionscluserNotMonitor = new Hashtable(200);
            Hashtable inclusionsNotCluster = new Hashtable(200);
            Hashtable inclusionshostcluster = new Hashtable(200);
            Hashtable inclusionshosttarget = new Hashtable(200);
            Dictionary<string, ArrayList> licensedHosts = new Dictionary<string, ArrayList>();
            for (int i = 0; (targetNames != null) && (i < targetNames.Length); i++) {
                String targetName = targetNames[i];
                String targetPath = keyPath + "/" + targetName;
                // A FileSystem value of 1 marks a target whose ESX hosts also get SSH file-system
                // targets; a missing value counts as 0, and a missing HostType becomes "VC:api2".
                int f = reg.getInt(targetPath, TargetManager.VNAME_FS, 0);
                String hostType = reg.getString(targetPath, TargetManager.VNAME_HOSTTYPE, "VC:api2");
                String port = reg.getString(targetPath, TargetManager.VNAME_PORT, "");
                String licensedHostsString = reg.getString(targetPath, TargetManager.VNAME_LICENSEDHOSTS, "");
                // Splitting an empty value gives one empty string, so every target, unchecked ones
                // included, gets a licensed-host entry. For "h1;h2" the first pass stores [h1] and
                // the second [h1, h2], each time as a fresh clone under the upper-cased key name.
                String[] licensedHostsArray = licensedHostsString.Split(';');
                ArrayList list = new ArrayList();
                for (int k = 0; (licensedHostsArray != null) && (k < licensedHostsArray.Length); k++) {
                    list.Add(licensedHostsArray[k]);
                    if (licensedHosts.ContainsKey(targetName.ToUpper())) {
                        ArrayList a = licensedHosts[targetName.ToUpper()];
                        a.Add(licensedHostsArray[k]);
                        licensedHosts[targetName.ToUpper()] = (ArrayList)a.Clone();
                    }
                    else {
                        licensedHosts.Add(targetName.ToUpper(), (ArrayList)list.Clone());
                    }
                }
                // Licensed hosts were already recorded above, so an unchecked target is skipped
                // only from this point on.
                bool inCollection = reg.getBoolean(targetPath, TargetManager.VNAME_COLLECTION, true);
                if (!inCollection) {
                    NTrace.post(3, TID, "Skipping unchecked " + targetName);
                    continue;
                }
                // This gives "mef" when FileSystem is 1 and "me." otherwise.
                String stype = "me" + ((f == 1) ? "f" : "."); // fake the target type by combining engineering with fast
                String user = reg.getStringQuietly(targetPath, TargetManager.VNAME_USERNAME, "");
                String encPass = reg.getStringQuietly(targetPath, TargetManager.VNAME_PASSWORD, "");
                // A missing password stays empty, because lookupPassword returns empty input
                // unchanged; a decryption failure leaves "unknown".
                String pass = "unknown";
                try {
                    pass = lookupPassword(encPass);
                }
                catch (Exception) {
                    // silently ignore
                }
                String proxyhost = reg.getStringQuietly(targetPath, TargetManager.VNAME_PROXY_HOST, "");
                String proxyport = reg.getStringQuietly(targetPath, TargetManager.VNAME_PROXY_PORT, "");
                String proxyuser = reg.getStringQuietly(targetPath, TargetManager.VNAME_PROXY_USERNAME, "");
                String proxypass = "unknown";
                try {
                    String proxyencPass = reg.getStringQuietly(targetPath, TargetManager.VNAME_PROXY_PASSWORD, "");
                    proxypass = lookupPassword(proxyencPass);
                }
                catch (Exception) {
                    // silently ignore
                }
                string datastoreCollector = reg.getStringQuietly(targetPath, TargetManager.VNAME_DS_COLLECTOR, "");
                Target target = new Target(targetName, hostType, user, pass, port, proxyhost, proxyport, proxyuser, proxypass, datastoreCollector);

                // Create a new FullTarget instance for this target and stich it into place...
                FullTarget ft = new FullTarget(target, i + 1, stype);
                // The first key that yields a given hostname gets the FullTarget slot; later
                // duplicates still reach the inclusion code below and overwrite that hostname's
                // inclusion entries.
                if (!fullTargets.Contains(target.hostname)) {
                    fullTargets[target.hostname] = ft;
                    // Copying from the previous table keeps version, status and last-update time
                    // across reloads instead of resetting them.
                    FullTarget old = (FullTarget)_fullTargets[target.hostname];
                    if (old != null) {
                        ft.setVersion(old.version);
                        ft.status = old.status;
                        ft.lastUpdate = old.lastUpdate;
                    }
                    if (f == 1) {
                        // For an ESX host key already present, the lists are merged, adding only
                        // targets that List.Contains does not already find.
                        Dictionary<string, List<Target>> fileSystemTargetsDictionaryTemp = GetFileSystemTarget(reg, targetName, targetPath, f, encPass);
                        foreach (string esxHostKey in fileSystemTargetsDictionaryTemp.Keys) {
                            if (!fileSystemTargetsDictionary.ContainsKey(esxHostKey)) {
                                fileSystemTargetsDictionary[esxHostKey] = fileSystemTargetsDictionaryTemp[esxHostKey];
                            }
                            else {
                                foreach (Target target2 in fileSystemTargetsDictionaryTemp[esxHostKey]) {
                                    if (!fileSystemTargetsDictionary[esxHostKey].Contains(target2)) {
                                        fileSystemTargetsDictionary[esxHostKey].Add(target2);
                                    }
                                }
                            }
                        }
                    }
                }
                // Runs on every loop pass and clears Target-NNN keys for the targets in the
                // previous _fullTargets, because that field is not replaced until after the loop.
                cleanProfile();
                // Iterate through all the nodes under this alias and collect up the wanted/unwanted monitors
                ArrayList newInclusions = new ArrayList(); // the inclusions for this target (only hosts and VMs)
                ArrayList newInclusionsCluster = new ArrayList(); // the inclusions for this target (only monitored clusters)
                ArrayList newInclusionsClusterNotMonitor = new ArrayList(); // the inclusions for this target (only cluster)
                ArrayList newInclusionsNotCluster = new ArrayList(); // the inclusions for this target (everything except the cluster, and ESX)
                Hashtable currentInclusionshostcluster = new Hashtable(200); // the clusters of hosts
                // A child key with children of its own is a folder whose children are hosts or
                // VMs; a child without children is a node at root level. Collection and IsCluster
                // both default to true. For example, folder C1 holding h1 with Collection 1 and h2
                // with Collection 0 gives inclusions [h1], clusters [C1], host-cluster {h1: C1}
                // and host-target {h1: this target key}.
                String[] clustersNames = reg.getKeys(targetPath);
                for (int j = 0; (clustersNames != null) && (j < clustersNames.Length); j++) { // iterate on the clusters
                    String[] nodeNames = reg.getKeys(targetPath + "/" + clustersNames[j]);
                    if (nodeNames.Length != 0) { // folder
                        String clusterPath = targetPath + "/" + clustersNames[j] + "/";
                        bool inCollectionCluster = reg.getBoolean(clusterPath, TargetManager.VNAME_COLLECTION, true);
                        bool isCluster = reg.getBoolean(clusterPath, TargetManager.VNAME_ISCLUSTER, true);
                        if (inCollectionCluster) {
                            newInclusionsCluster.Add(clustersNames[j]);
                        }
                        else {
                            newInclusionsClusterNotMonitor.Add(clustersNames[j]);
                        }
                        if (!isCluster) { // not a cluster folder
                            newInclusionsNotCluster.Add(clustersNames[j]);
                        }
                        for (int n = 0; (nodeNames != null) && (n < nodeNames.Length); n++) { // iterate the nodes of the folder
                            String nodePath = targetPath + "/" + clustersNames[j] + "/" + nodeNames[n];
                            bool inCollectionNode = reg.getBoolean(nodePath, TargetManager.VNAME_COLLECTION, true);
                            if (inCollectionNode) {
                                // Only this list is lower-cased; the host-cluster and host-target
                                // keys keep the registry case.
                                newInclusions.Add(nodeNames[n].ToLower()); // add only monitored hosts and VMs
                                currentInclusionshostcluster[nodeNames[n]] = clustersNames[j]; // host - cluster
                                // This table is shared by all targets rather than rebuilt per
                                // target.
                                inclusionshosttarget[nodeNames[n]] = targetName; // host - target
                            }
                        }
                    }
                    else { // target at root level
                        String nodePath = targetPath + "/" + clustersNames[j];
                        bool inCollectionNode = reg.getBoolean(nodePath, TargetManager.VNAME_COLLECTION, true);
                        bool isClusterNode = reg.getBoolean(nodePath, TargetManager.VNAME_ISCLUSTER, true);
                        if (inCollectionNode) {
                            // A monitored root-level node counts both as an included node and as a
                            // monitored cluster entry.
                            newInclusions.Add(clustersNames[j].ToLower());
                            newInclusionsCluster.Add(clustersNames[j]);
                        }
                        else {
                            newInclusionsClusterNotMonitor.Add(clustersNames[j]);
                        }
                        if (!isClusterNode) { // not a cluster node
                            newInclusionsNotCluster.Add(clustersNames[j]);
                        }
                    }
                }
                // These tables are keyed by target.hostname, while licensed hosts and host-target
                // values use the registry key name.
                inclusions[target.hostname] = newInclusions;
                inclusionscluster[target.hostname] = newInclusionsCluster;
                inclusionscluserNotMonitor[target.hostname] = newInclusionsClusterNotMonitor;
                inclusionsNotCluster[target.hostname] = newInclusionsNotCluster;
                inclusionshostcluster[target.hostname] = currentInclusionshostcluster;
            }
            _fullTargets = fullTargets;
            _inclusions = inclusions;
            _inclusionscluster = inclusionscluster;
            _inclusionsclusterNotMonitor = inclusionscluserNotMonitor;
            _inclusionshostcluster = inclusionshostcluster;
            _inclusionshosttarget = inclusionshosttarget;
            _inclusionsNotCluster = inclusionsNotCluster;
            _licensedHosts = licensedHosts;
            NTrace.post(4, TID, "End loadTargets, " + _fullTargets.Count + " targets");
        }

        /// <summary>
        /// Walks two levels below the target key and makes one SSH Target for each grandchild with
        /// a non-empty SSH_Username, reading that host's own SSH_Password, Port and
        /// DatastoreCollector, so the incoming encPass is replaced for each host. Results are keyed
        /// by target key name plus host name with no separator, so "VC1" and "esx01" give
        /// "VC1esx01". The only caller passes f as 1.
        /// </summary>
        private Dictionary<string, List<Target>> GetFileSystemTarget(RegistryAccess reg, String targetName, String targetPath, int f, String encPass) {
            Dictionary<string, List<Target>> fileSystemTargetsDictionaryTemp = new Dictionary<string, List<Target>>();
            String[] vmPath = reg.getKeys(targetPath);
            foreach (String vmName in vmPath) {
                String vm = targetPath + "/" + vmName;
                String[] hostsPath = reg.getKeys(vm);
                foreach (String hostName in hostsPath) {
                    String targetHostPath = vm + "/" + hostName;
                    String fileSystemUsername = reg.getStringQuietly(targetHostPath, TargetManager.VNAME_SSH_USERNAME, "");
                    String port = reg.getStringQuietly(targetHostPath, TargetManager.VNAME_PORT, "");
                    String datastoreCollector = reg.getStringQuietly(targetHostPath, TargetManager.VNAME_DS_COLLECTOR, "");
                    encPass = reg.getStringQuietly(targetHostPath, TargetManager.VNAME_SSH_PASSWORD, "");
                    String fileSystemPassword = "unknown";
                    // A host without an SSH user name produces no target at all.
                    if (String.IsNullOrEmpty(fileSystemUsername)) {
                        NTrace.post(3, TID, "Empty user name in SSH credentials. Skipping SSH ESX target: " + targetHostPath);
                        continue;
                    }
                    try {
                        // If decryption throws, the password stays "unknown".
                        fileSystemPassword = lookupPassword(encPass);
                    }
                    catch (Exception) {
                        // silently ignore
                    }

                    Target fileSystemTarget = new Target(hostName, fileSystemUsername, fileSystemPassword, port, datastoreCollector);
                    List<Target> listFilesystemTarget = new List<Target>();
                    if (f == 1) {
                        // On a miss TryGetValue sets the list to null, so a new list is created
                        // and stored before the add.
                        if (!fileSystemTargetsDictionaryTemp.TryGetValue(targetName + hostName, out listFilesystemTarget)) {
                            listFilesystemTarget = new List<Target>();
                            fileSystemTargetsDictionaryTemp[targetName + hostName] = listFilesystemTarget;
                        }
                        listFilesystemTarget.Add(fileSystemTarget);
                    }
                }
            }

            return fileSystemTargetsDictionaryTemp;
        }
        /// Load the current status of targets from disk.
        /// pathname to file
        public void load(String pathname) {
            XmlTextReader r = null;
            try {
                // snarf up state
                loadTargets();
                r = new XmlTextReader(pathname);
                // With DTD processing prohibited and no resolver set, a DTD in the file raises an
                // error, which the catch below turns into the end of loading.
                r.DtdProcessing = DtdProcessing.Prohibit;
                r.XmlResolver = null;
                while (r.Read()) {
                    // Reading stops at the closing targetstatus element.
                    if ((r.MoveToContent() == XmlNodeType.EndElement) && (r.Name == "targetstatus")) {
                        return;
                    }
                    if ((r.NodeType == XmlNodeType.Element) && (r.Name == "target")) {
                        // The first attribute is taken as the target name, matching the name
                        // attribute that save writes first; the remaining attributes are matched
                        // by name.
                        r.MoveToFirstAttribute();
                        String targetName = r.Value.Trim();
                        while (r.MoveToNextAttribute()) {
                            String name = r.Name.Trim();
                            String value = r.Value.Trim();
                            if (name == "m-state") {
                                setStatus(targetName, value, FullTarget.statusType.m);
                            }
                            else if (name == "e-state") {
                                setStatus(targetName, value, FullTarget.statusType.e);
                            }
                            else if (name == "ssh-state") {
                                setStatus(targetName, value, FullTarget.statusType.ssh);
                            }
                        }
                    }
                }
            }
            catch (Exception) {
            }
            finally {
                // Any error, including one from loadTargets, ends loading without notice and keeps
                // the statuses already applied; the reader is still closed here.
                if (r != null) {
                    r.Close();
                }
            }
        }

        /// Save the current status of targets to disk.
        /// MIL_INSTALL_DIR + Data\\MileMark.xml
        public void save(String pathname) {
            try {
                // The profile is refreshed only when saving the main status file.
                if (pathname.EndsWith(MILEMARK)) {
                    updateProfile();
                }
                // The loop casts the index i to statusType, so this order must match enum values
                // 0, 1 and 2 to line up with the names load maps back to m, e and ssh.
                String[] sAbbrev = new String[] { "m", "e", "ssh" };
                StreamWriter writer = new StreamWriter(pathname);
                writer.WriteLine("<?xml version='1.0' encoding='utf-8'?>");
                DateTime now = DateTimeUtil.Now();
                // Writes lines such as <target name='vc1' m-state='green' /> inside a targetstatus
                // root that carries the save time.
                writer.WriteLine("<targetstatus date='" + now.ToString() + "' >");
                foreach (FullTarget target in _fullTargets.Values) {
                    writer.Write("    <target name='{0}'", target.target.hostname);
                    for (int i = 0; i <= 2; i++) {
                        String s = target.getStatus((FullTarget.statusType)i);
                        // A null status is left out, so load leaves that status unchanged when it
                        // reads the file back.
                        if (s != null) {
                            writer.Write(" {0}-state='{1}'", sAbbrev[i], s);
                        }
                    }
                    writer.WriteLine(" />");
                }
                writer.WriteLine("</targetstatus>");
                writer.Close();
            }
            catch (Exception ex) {
                // Failures are only traced at level 0, so callers cannot tell that a save failed.
                NTrace.post(0, TID, "save failed, " + ex.Message);
            }
        }
        /// Decrypt a stored password, caching the result.
        private String lookupPassword(String encryptedText) {
            // Null or empty input is returned unchanged without decrypting.
            if (String.IsNullOrEmpty(encryptedText)) {
                return encryptedText;
            }
            String result = (String)_pwCache[encryptedText];
            if (result != null) {
                return result;
            }
            // Only successful decryptions are cached, keyed by ciphertext; if DecryptData throws,
            // nothing is stored and the exception reaches the caller, which keeps "unknown".
            result = Crypto.DecryptData(encryptedText);
            _pwCache[encryptedText] = result;
            return result;
        }

        /// Display this as a string.
        /// the contents of the object representation as text
        public override string ToString() {
            string rv = "TargetManager: ";
            foreach (String key in _fullTargets.Keys) {
                FullTarget ft = (FullTarget)_fullTargets[key];
                // Each FullTarget's text starts on its own CRLF-started line, indented by three
                // spaces.
                rv += NL + "   " + ft.ToString();
            }
            return rv;
        }
        #region IDisposable Members
        void IDisposable.Dispose() {
            // Only the static reference is cleared, so the next getInstance builds and reloads a
            // new manager; this takes no lock, and existing references to this instance keep
            // working.
            _instance = null;
        }
        #endregion
        /// Actual constructor.
        private TargetManager() {
            // _pwCache and _fullTargets must exist before load runs, because loadTargets decrypts
            // through the cache and reads the previous table to carry state over. Without a saved
            // status file loadTargets is not called here, so the other tables stay null until a
            // caller runs it.
            _pwCache = new Hashtable();
            _fullTargets = new Hashtable();
            _inclusions = new Hashtable();
            // reload state if we can
            String pathname = Branding.getInstance().getWorkingDirectory() + MILEMARK;
            if (File.Exists(pathname)) {
                NTrace.post(3, TID, "Reloading previous target state");
                load(pathname);
            }
        }

        /// <summary>
        /// Static field initializers run before the first getInstance call, so this lock object
        /// exists even though it is declared last.
        /// </summary>
        private static object _lock = new object();
    }
}
