using System;
using Cyleno.EMS.Common.Reflection;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Common.Logging;
using System.Net;

namespace Cyleno.EMS.Core
{
    /// <summary>Provides factory methods for VI Adpater Layer.</summary>
    public static class ViDataAccessFactory
    {
        public static readonly string TID = "VIF";

        /// <summary> Name of VMWare Monitor library (assembly). </summary>
        private const string VMWAREMONITOR_ASSEMBLY_NAME = "ViScaner.VMware";
        /// <summary> Full name of VMWare API adapter class. </summary>
        private const string VMWARE_DATAACCESS_TYPE_NAME = "Cyleno.EMS.VMwareMonitor.VmwareViDataAccess";

        /// <summary>Returns a new instance of VIConnector interface for the target's connection settings.</summary>
        /// <param name="target">target to connect to.</param>
        /// <returns>VIconnector target instance.</returns>
        public static IVIConnector NewConnector(Target target)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            // The monitor library is loaded by file name on every call, so the plug-in DLL must be
            // present beside the application when this runs.
            var assemblyHelper = new AssemblyHelper(VMWAREMONITOR_ASSEMBLY_NAME + ".dll");
            // If the type is not found this stays null and Activator.CreateInstance throws, since
            // no check is made here as there is in CreateFor.
            var vmwConnectorType = assemblyHelper.SearchTypeByName("Cyleno.EMS.VMwareMonitor.VMwareConnector");

            ConnectionSettings settings = target.ConnectionSettings;
            WebProxy webProxy = null;
            // A proxy is optional; when WebProxyInfo is null the connector receives a null proxy
            // argument.
            if (settings.WebProxyInfo != null)
            {
                webProxy = settings.WebProxyInfo.CreateWebProxy();
            }
            // Arguments must match a public constructor taking host, port, user name, password and
            // proxy in this order, or Activator throws MissingMethodException. A type not
            // implementing IVIConnector yields null through the as cast.
            return Activator.CreateInstance(
                vmwConnectorType,
                settings.Host,
                settings.Port,
                settings.Credential.Username,
                settings.Credential.Password,
                webProxy
                ) as IVIConnector;
        }

        /// <summary>
        /// Factory method for VIDataAccess instances. 
        /// Note: remote object is created in another application domain, so exceptions should be handled correctly.
        /// </summary>
        /// <param name="platform">virtualization platform</param>
        /// <param name="settings">connection settings</param>
        /// <returns>ViDataAccess instance</returns>
        public static IViDataAccess CreateFor(VirtualizationPlatform platform, ConnectionSettings settings)
        {
            switch (platform)
            {
                // ESX and vCenter share the same VMware data-access type.
                case VirtualizationPlatform.ESX:
                case VirtualizationPlatform.vCenter:

                    try
                    {
                        //get class of remote object from VMware monitor library
                        var assemblyHelper = new AssemblyHelper(VMWAREMONITOR_ASSEMBLY_NAME + ".dll");
                        var vmwareViDataAccessType = assemblyHelper.SearchTypeByName(VMWARE_DATAACCESS_TYPE_NAME);
                        if (vmwareViDataAccessType == null)
                        {
                            throw new Exception(string.Format(Resources.CoreFactoryAssemblyTypeNotFound, VMWARE_DATAACCESS_TYPE_NAME, assemblyHelper.ToString()));
                        }
                        // The type needs a constructor taking ConnectionSettings; a result not
                        // implementing IViDataAccess comes back as null.
                        return Activator.CreateInstance(vmwareViDataAccessType, settings) as IViDataAccess;
                    }
                    catch (System.IO.FileNotFoundException fnf)
                    {
                        // A missing library is logged under the VIF trace id and then rethrown
                        // unchanged; other exceptions pass through without logging.
                        NTrace.post(LVL.ERROR, TID, fnf.Message);
                        throw;
                    }

                default:
                    // Any platform other than ESX or vCenter is rejected.
                    throw new PlatformNotSupportedException(platform.ToString());
            }
        }

        /// <summary>
        /// Creates any named type from the monitor library through its parameterless constructor;
        /// throws when the name is not found there.
        /// </summary>
        public static object CreateInstance(string fullClassName)
        {
            var assemblyHelper = new AssemblyHelper(VMWAREMONITOR_ASSEMBLY_NAME + ".dll");
            var monitorType = assemblyHelper.SearchTypeByName(fullClassName);
            if (monitorType == null)
            {
                throw new Exception(string.Format(Resources.CoreFactoryAssemblyTypeNotFound, fullClassName, assemblyHelper.ToString()));
            }

            return Activator.CreateInstance(monitorType);
        }
    }  
}
