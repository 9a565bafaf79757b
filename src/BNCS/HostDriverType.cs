/*
 * Kinds of host driver. None is 0, so it is the default value.
 */
namespace GarlaTix.BNCS
{
    public enum HostDriverType
    {
        None,
        Grd,
        Id,
        Gpid,
        Csi,
        Rev
    }
}
