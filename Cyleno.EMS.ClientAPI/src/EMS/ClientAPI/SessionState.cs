/*
 * Session states with aliases: Alive and Open equal Connected, Closed equals Disconnected,
 * Terminated equals Destroyed.
 */
namespace Cyleno.EMS.ClientAPI
{
    public enum SessionState
    {
        Connected,
        Disconnected,
        Expired,
        Destroyed,
        Alive = Connected,
        Open = Connected,
        Closed = Disconnected,
        Terminated = Destroyed
    }
}
