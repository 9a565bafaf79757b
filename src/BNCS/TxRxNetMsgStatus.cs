/*
 * Network message status. Unknown is 0, so it is the default value.
 */
namespace GarlaTix.BNCS
{
    public enum TxRxNetMsgStatus
    {
        Unknown,
        RxOnly,
        TxRx
    }
}
