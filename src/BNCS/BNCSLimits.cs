/*
 * Holds upper bounds for devices, databases, sources and destinations with their defaults;
 * IsDefault starts true.
 */
namespace GarlaTix.BNCS {
    public class BNCSLimits {
        public bool IsDefault { get; set; } = true;
        public uint MaxDevices { get; set; } = 999;
        public uint MaxDatabases { get; set; } = 9;
        public uint MaxSources { get; set; } = 4096;
        public uint MaxSourceNames { get; set; } = 4096;
        public uint MaxDestinations { get; set; } = 4096;
        public uint MaxDestinationNames { get; set; } = 4096;
    }
}
