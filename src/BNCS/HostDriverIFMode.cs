/*
 * Interface modes for a host driver. None is 0, so it is the default value.
 */
namespace GarlaTix.BNCS
{
    public enum HostDriverIFMode
    {
        None,
        RxOnly,
        TxRx,
        ForceTxRx,
        TxRxInq
    }
}
