/*
 * Holds the product's identity and settings location as a lazily created singleton, and reads and
 * writes values under a HKEY_LOCAL_MACHINE key derived from that identity. The constructor fixes
 * the names and RegPath. Version, install folder, default database path and server name are
 * computed on first use and then cached in fields. The database-path and license methods open the
 * key afresh on each call. ProguctRegKey keeps the Branding that created it and does the same for
 * single named values, using Branding's RegPath and its Base64 helper.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net;
using System.ComponentModel;
using Cyleno.EMS.Core.Licensing;
using System.Configuration.Install;

namespace Cyleno.EMS.Core
{
    public sealed class Branding
    {
        public static Branding Instance { get { return Nested.instance; } }

        /// <summary>
        /// The nested holder creates the singleton lazily and thread-safely on first access to
        /// Instance.
        /// </summary>
        private class Nested
        {
            internal static readonly Branding instance;
            // Explicit static constructor to tell C# compiler
            // not to mark type as beforefieldinit
            static Nested()
            { instance = new Branding(); }
        }

        /// <summary>
        /// DB_FILE_NAME is the file name that GetDefaultDbFileFullPath appends. REG_DB_KEY_NAME
        /// equals the literal value name that the database-path methods read and write.
        /// </summary>
        public static class Constants
        {
            internal const string REG_PATH_TEMPLATE_STR =
                @"SOFTWARE\{0}\{1}\Manager";

            public const string REG_DB_KEY_NAME = "dbFilePath";
            public const string DB_FILE_NAME = "ralvovelState.db.xml";
        }

        public readonly String CompanyName;
        public readonly String CompanyNameShort;
        public readonly String ProductName;

        public readonly String RegPath;

        /// <summary>
        /// Built with this instance, so its reads and writes go to the same RegPath as Branding's
        /// own methods.
        /// </summary>
        public readonly ProguctRegKey ProguctKey;

        /// <summary>
        /// These caches are filled on first use by the members below and are never refreshed for
        /// the life of the process.
        /// </summary>
        private String _productRootFolderPath;
        private String _defaultDbFileFullPath;
        private string _serverName;

        private Branding()
        {
            Assembly brandingAssembly = this.GetType().Assembly;
            // When the assembly has no AssemblyCompanyAttribute, GetAttribute returns null, and
            // reading Company then throws inside the constructor.
            CompanyName = GetAttribute<AssemblyCompanyAttribute>(brandingAssembly).Company;
            CompanyNameShort = "Cyleno";
            ProductName = "Cyleno Virtualization Extensions for VMware";
            // RegPath has the form SOFTWARE\<CompanyNameShort>\<ProductName>\Manager and is
            // relative to the hive. Every registry call in this file opens it under
            // Registry.LocalMachine.
            RegPath = String.Format(
                @"SOFTWARE\{0}\{1}\Manager",
                CompanyNameShort,
                ProductName);

            ProguctKey = new ProguctRegKey(this);
        }
        private Version _productVersion;
        public Version ProductVersion
        {
            get
            {
                // AssemblyName.Version is the assembly version of the assembly that holds
                // Branding. It is read once and reused.
                if (_productVersion == null) _productVersion = typeof(Branding).Assembly.GetName().Version;
                return _productVersion;
            }
        }
        public string ProductRootFolder
        {
            get
            {
                if (_productRootFolderPath == null)
                {
                    // This is the folder holding the loaded assembly file, so C:\App\x.dll gives
                    // C:\App.
                    _productRootFolderPath = Path.GetDirectoryName(Path.GetFullPath(
                        Assembly.GetAssembly(typeof(Branding)).Location));
                }
                return _productRootFolderPath;
            }
        }
        public String GetDbFileFullPath()
        {
            // The default is computed even when the registry value exists, because it is passed to
            // GetValue as the fallback.
            var defaultFilePath = GetDefaultDbFileFullPath();
            RegistryKey key = Registry.LocalMachine.OpenSubKey(this.RegPath);
            // Throws NullReferenceException if the product registry key does not exist; a missing
            // value falls back to the default path.
            var fileName = key.GetValue("dbFilePath", defaultFilePath) as string;
            key.Dispose();
            return fileName;
        }

        public void SetDbFileFullPath(String path)
        {
            // Null, empty or whitespace-only paths are rejected before the registry is touched.
            if (String.IsNullOrWhiteSpace(path))
                throw new ArgumentException("path");
            // Only fully-qualified, normalized paths are accepted, so a relative path such as
            // "data\x.db" is rejected.
            if (path != Path.GetFullPath(path))
                throw new InvalidOperationException();

            // The key is opened writable. Because the value is stored as ExpandString, the
            // GetValue call in GetDbFileFullPath expands any environment variables in it when
            // reading.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(this.RegPath, true);
            key.SetValue("dbFilePath", path, RegistryValueKind.ExpandString);
            key.Dispose();
        }

        public String GetDefaultDbFileFullPath()
        {
            // The path is cached after the first call. The folder is only named here, not created.
            if (_defaultDbFileFullPath == null)
            {
                // Example: C:\ProgramData\Cyleno\Cyleno Virtualization Extensions for
                // VMware\ralvovelState.db.xml.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyNameShort + '\\' + ProductName);
                _defaultDbFileFullPath = Path.Combine(folder, Constants.DB_FILE_NAME);
            }
            return _defaultDbFileFullPath;
        }

        public string RegPathRoot
        {
            // This prefixes the hive name to RegPath to give a fully qualified key name.
            // ExportCollectorsLogJob passes it to RegistryDump.Write.
            get { return "HKEY_LOCAL_MACHINE\\" + this.RegPath; }
        }

        public string VEServerName
        {
            get
            {
                // The name is resolved once per process, so later host or domain changes are not
                // picked up.
                if (_serverName == null)
                {
                    var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                    var hostName = Dns.GetHostName();
                    // Appends the DNS domain unless the host name already ends with it, for
                    // example "srv" with domain "corp.local" becomes "srv.corp.local". If the
                    // domain is empty, EndsWith is true and the name stays bare.
                    if (!hostName.EndsWith(domainName))
                        hostName = hostName + "." + domainName;
                    _serverName = hostName;
                }
                return _serverName;
            }
        }

        /// <summary>
        /// Writes seven values through one open key. Only the expiry flag and the edition go
        /// through ToBase64String. "License Info" repeats the edition in plain text, together with
        /// the expiry date.
        /// </summary>
        public void WriteLicenseInfoToProductKey(Licensing.License lic)
        {
            if (lic == null) throw new ArgumentNullException("lic");
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(this.RegPath, true))
            {
                // Any edition other than EnterprisePlus is written as "Enterprise".
                string licenseEdit = lic.LicenseEdition == LicenseEdition.EnterprisePlus ? "Enterprise Plus" : "Enterprise";
                key.SetValue("LicenseExpired", ToBase64String(lic.Expired.ToString(CultureInfo.InvariantCulture)), RegistryValueKind.String);
                key.SetValue("LicenseEdition", ToBase64String(licenseEdit), RegistryValueKind.String);
                key.SetValue("LicenseType", lic.LicenseTypeStr, RegistryValueKind.String);
                key.SetValue("LicenseProduct", lic.LicensedPlatforms, RegistryValueKind.String);
                key.SetValue("LicensedvSphereSockets", lic.vSphereCpuNumber, RegistryValueKind.DWord);
                key.SetValue("LicensedHyperVSockets", lic.HyperVCpuNumber, RegistryValueKind.DWord);
                // The date is always MM/dd/yyyy in the invariant culture, regardless of the
                // machine's locale.
                key.SetValue("License Info", licenseEdit + ", expiry " + lic.ExpirationDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), RegistryValueKind.String);
            }
        }

        private T GetAttribute<T>(Assembly brandingAssembly) where T : System.Attribute
        {
            // Only the first matching attribute is used. When there is none, default(T) is null,
            // because T is constrained to Attribute.
            object[] attributes = brandingAssembly.GetCustomAttributes(typeof(T), false);
            if (attributes != null && attributes.Length >= 1)
                return attributes[0] as T;
            else
                return default(T);
        }

        #region Internal Members
        /// <summary>
        /// This helper is shared with ProguctRegKey.LicenseExpired, so both writers store the
        /// LicenseExpired value in the same encoding.
        /// </summary>
        internal static string ToBase64String(string value)
        {
            // Encodes the raw UTF-16 code units, two bytes per char, in little-endian order on
            // x86. For example, "ab" becomes 4 bytes before the Base64 step.
            var valueBytes = new byte[value.Length * 2];
            Buffer.BlockCopy(value.ToCharArray(), 0, valueBytes, 0, valueBytes.Length);
            return Convert.ToBase64String(valueBytes);
        }
        #endregion
    }
    /// <summary>
    /// Each get or set opens and disposes the key, so nothing is cached and every access sees the
    /// registry as it is at that moment. Value names come from nameof, so renaming a property
    /// changes which registry value it uses.
    /// </summary>
    public sealed class ProguctRegKey
    {
        private readonly Branding Branding;
        internal ProguctRegKey(Branding branding)
        {
            this.Branding = branding;
        }
        /// <summary>
        /// The setter is write-only and uses the same value name and encoding as
        /// WriteLicenseInfoToProductKey, so either writer can overwrite the other.
        /// </summary>
        public bool LicenseExpired
        {
            set
            {
                SetValue(nameof(LicenseExpired),
                    Branding.ToBase64String(value.ToString(CultureInfo.InvariantCulture)));
            }
        }

        public int HyperVDiscoveryIntervalMin
        {
            // Returns -1 when the value is absent; a value of any other type makes the cast throw.
            get { return (int?) GetValue(nameof(HyperVDiscoveryIntervalMin)) ?? -1; }
        }

        public string ResourcePool
        {
            // Returns null when the value is absent or is not a string.
            get { return GetValue(nameof(ResourcePool)) as string; }
            set { SetValue(nameof(ResourcePool), value); }
        }

        private object GetValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(this.Branding.RegPath, false))
            {
                return key.GetValue(name);
            }
        }

        /// <summary>
        /// This overload stores a plain String, unlike the ExpandString used for the database path,
        /// so environment variables in these values are returned unexpanded.
        /// </summary>
        private void SetValue(string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(this.Branding.RegPath, true))
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }
        private void SetValue(string name, int value)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(this.Branding.RegPath, true))
            {
                key.SetValue(name, value, RegistryValueKind.DWord);
            }
        }
    }
}
