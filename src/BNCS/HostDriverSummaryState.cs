/*
 * Three summary states for a host driver. Disconnected is 0, so it is the default.
 */
namespace GarlaTix.BNCS
{
    public enum HostDriverSummaryState
    {
        Disconnected,
        TxRx,
        RxOnly
    }
}
