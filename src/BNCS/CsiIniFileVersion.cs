/*
 * Version of an INI file. Unknown is 0, so an unset field reads as Unknown.
 */
namespace GarlaTix.BNCS
{
    public enum CsiIniFileVersion
    {
        Unknown,
        Version1,
        Version2
    }
}
