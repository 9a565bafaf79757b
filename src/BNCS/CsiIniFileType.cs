/*
 * Four kinds of CSI INI file. Dev is 0, so it is the default value.
 */
namespace GarlaTix.BNCS
{
    public enum CsiIniFileType
    {
        Dev,
        Grd,
        Gpid,
        Info
    }
}
