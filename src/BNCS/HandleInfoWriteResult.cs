/*
 * Result returned by IHandleInfoSlot.HandleInfoWrite. NoHandler is the default, and Fail has three
 * more specific variants.
 */
namespace GarlaTix.BNCS
{
    public enum HandleInfoWriteResult
    {
        NoHandler,
        Success,
        Fail,
        FailReadOnly,
        FailNoDataComparison,
        FailBadData,
        NotImplemented
    }
}
