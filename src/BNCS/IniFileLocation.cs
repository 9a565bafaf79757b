/*
 * Mutable value type holding an INI file's path, names, driver version, device ID and workstation.
 * Assignment copies all of its fields.
 */
namespace GarlaTix.BNCS
{
    public struct IniFileLocation
    {
        public string Path;
        public string Name;
        public string V4Root;
        public string FullName;
        public DriverVersion Version;
        public uint DeviceID;
        public uint Workstation;
    }
}
