/*
 * Exposes collector registration, unregistering, polling and license-field lookups as a remoted
 * object that forwards each call to one static CollectorsManager. registerInterface must run
 * first: it stores the manager and registers this type with RemotingManager under
 * "Cyleno/LicenseServer". Each forwarding call checks the manager beforehand, logging and throwing
 * if it is still null. The setup calls reuse the license lookup or write a web URI to the
 * registry.
 */
using LsCommon;
using System;
using Cyleno.EMS.Core;
using Cyleno.LicenseServer;

namespace Cyleno.EMS.CollectorManager
{
    public class LicenseServer : MarshalByRefObject, ILicenseServer, ISetupLicenseServer
    {
        private const string REGKEY_PARENT = @"SOFTWARE\Cyleno\Cyleno Virtualization Extensions for VMware";
        /// <summary>
        /// Static, so every instance the remoting layer serves shares the manager set by
        /// registerInterface.
        /// </summary>
        private static CollectorsManager _collectorsManager;
        private static string TID = "LS";

        private LicenseServer()
        {
        }

        public static void registerInterface(CollectorsManager collectorManager)
        {
            _collectorsManager = collectorManager;
            RemotingManager.Instance.RegisterType(typeof(LicenseServer), "Cyleno/LicenseServer");
        }

        /// <summary>
        /// Guards against calls arriving before registerInterface has stored a manager.
        /// </summary>
        private void checkCollectorsManager()
        {
            if (_collectorsManager == null)
            {
                Common.Logging.NTrace.post(1, TID, "_collectorsManager is null!");
                throw new Exception("_collectorsManager is null!");
            }
        }

        /// <summary>
        /// clientType is not used; the call passes -1 as the id and returns whatever id the manager
        /// hands back.
        /// </summary>
        public int register(string clientType, string name, string version, string parameters)
        {
            checkCollectorsManager();
            int num = _collectorsManager.register(name, version, parameters, -1);
            return num;
        }

        public int register(string clientType, string name, string version, string parameters, int id)
        {
            checkCollectorsManager();
            // The manager's result replaces the id the caller passed in.
            id = _collectorsManager.register(name, version, parameters, id);
            return id;
        }

        public void register(string product, string name, string version, string parameters, string guid, int id)
        {
            checkCollectorsManager();
            _collectorsManager.register(name, version, parameters, guid, id);
        }

        public void register(string clientType, string name, string version, string parameters, string guid)
        {
            checkCollectorsManager();
            _collectorsManager.register(name, version, parameters, guid, "");
        }

        public void unregister(int id)
        {
            checkCollectorsManager();
            // The numeric id is turned into a string so it goes through the same unregister call
            // as the GUID path.
            _collectorsManager.unregister(id.ToString());
        }

        public void unregisterByGUID(string guid)
        {
            checkCollectorsManager();
            _collectorsManager.unregister(guid);
        }

        public IPollResult[] poll(int id)
        {
            checkCollectorsManager();
            return _collectorsManager.poll(id);
        }

        public IPollResult[] pollByGUID(string guid)
        {
            checkCollectorsManager();
            return _collectorsManager.poll(guid);
        }

        public string getLicenseField(string product, string name)
        {
            checkCollectorsManager();
            // product is ignored; only name reaches the manager.
            return _collectorsManager.getLicenseField(name);
        }

        public CollectorOptions getDefaultCollectorOptions()
        {
            checkCollectorsManager();
            return _collectorsManager.getDefaultCollectorOptions();
        }

        public string SetupGetLicenseField(string product, string name)
        {
            return getLicenseField(product, name);
        }

        public void SetupSetWebUri(string uri)
        {
            // Opens or creates the key under HKLM and disposes it after the write; no manager
            // check applies here.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(REGKEY_PARENT))
                key.SetValue("WebUri", uri);
        }
    }
}
