/*
 * Connection states of a host driver. Disconnected is 0, so it is the default.
 */
namespace GarlaTix.BNCS
{
    public enum HostDriverConnectState
    {
        Disconnected,
        Connected,
        Disconnecting,
        Connecting
    }
}
