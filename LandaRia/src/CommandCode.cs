/*
 * Operations a Command can carry; declaration order sets values zero through six.
 */
namespace LandaRia
{
    public enum CommandCode
    {
        Start,
        Stop,
        RevokeJob,
        EnableHost,
        DisableHost,
        GenerateTopology,
        UPDATE_COLLECTOR_SETTINGS
    }
}
