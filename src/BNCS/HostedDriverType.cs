/*
 * Kinds of hosted driver. None, Grd, Id and Gpid share HostDriverType's values, 0 to 3.
 */
namespace GarlaTix.BNCS
{
    public enum HostedDriverType
    {
        None,
        Grd,
        Id,
        Gpid
    }
}
