using LsCommon;

namespace Cyleno.LicenseServer
{
    /// <summary>
    /// What the licence server returns from poll: a LandaRia.Job or a LandaRia.Command.
    /// </summary>
    public interface IPollResult
    {
    }

    /// <summary>
    /// The licence and job server that collectors reach over remoting at
    /// tcp://host:port/Cyleno/LicenseServer.
    /// </summary>
    public interface ILicenseServer
    {
        int register(string clientType, string name, string version, string parameters);
        int register(string clientType, string name, string version, string parameters, int id);
        void register(string product, string name, string version, string parameters, string guid, int id);
        void register(string clientType, string name, string version, string parameters, string guid);
        void unregister(int id);
        void unregisterByGUID(string guid);
        IPollResult[] poll(int id);
        IPollResult[] pollByGUID(string guid);
        string getLicenseField(string product, string name);
        CollectorOptions getDefaultCollectorOptions();
    }

    public interface ISetupLicenseServer
    {
        string SetupGetLicenseField(string product, string name);
        void SetupSetWebUri(string uri);
    }
}
