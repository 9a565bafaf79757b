/*
 * Result returned by IHandleInfoSlot.HandleInfoDatabase. NoHandler is 0, so it is the default
 * value.
 */
namespace GarlaTix.BNCS
{
    public enum HandleInfoDatabaseResult
    {
        NoHandler,
        Success,
        Fail,
        NotImplemented
    }
}
