/*
 * Driver versions valued 0 to 4 in listed order, so V4 (2) is numerically below V2 (4).
 */
namespace GarlaTix.BNCS
{
    public enum DriverVersion
    {
        Unknown,
        Local,
        V4,
        V3,
        V2
    }
}
