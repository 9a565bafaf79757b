/*
 * Directives for a hosted driver. Nothing is 0, so it is the default value.
 */
namespace GarlaTix.BNCS
{
    public enum HostedDriverDirective
    {
        Nothing,
        Change,
        Poll,
        Query
    }
}
