using GarlaTix.INIFile;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace GarlaTix.BNCS
{
    /// <summary>
    /// Only static members are used, so the private constructor stops instances from being created.
    /// </summary>
    public sealed class VersionChecker
    {
        private VersionChecker(){}

        /// <summary>
        /// Works out where the current device INI file is located (on a BNCS workstation)
        /// </summary>
        /// <param name="driverNumber">The number of the BNCS Driver</param>
        /// <param name="preferredVersion">Which Driver version to prefer (v4 or v2)</param>
        /// <returns></returns>
        public static IniFileLocation GetLocation(uint driverNumber, DriverVersion preferredVersion)
        {
            // Get the INI file name
            string iniFileName = "DEV_" + driverNumber.ToString("000",CultureInfo.InvariantCulture) + ".INI";

            // The name is zero-padded to at least three digits, e.g. driver 7 gives "DEV_007.INI"
            // and driver 1234 gives "DEV_1234.INI". The location search does not know the number,
            // so it is set on the result afterwards.
            IniFileLocation location = GetLocation(iniFileName, preferredVersion);
            location.DeviceID = driverNumber;

            // Get the workstation number in the INI file
            string wsValue;
            // The branch follows the version actually returned, not the one preferred, because the
            // preferred version may not be installed.
            if (location.Version == DriverVersion.V4)
            {
                // If a v4 driver, then workstation number is in the CC_WORKSTATION environment variable
                wsValue = Environment.GetEnvironmentVariable("CC_WORKSTATION");
            }
            else
            {
                // If a V3 or V2 driver, then we need to read it from the csi.ini file
                using (INIFileWrangler ini = new INIFileWrangler(location.Path + @"\csi.ini", true))
                {
                    wsValue = ini.ReadSetting("Network", "Workstation", false);
                }
            }

            // Null, empty, negative or non-numeric text all leave the workstation at 0.
            if (!uint.TryParse(wsValue, out location.Workstation))
            {
                location.Workstation = 0;
            }

            return location;
        }

        /// <summary>
        /// Works out where an INI file is (- used by GetLocation(uint...) )
        /// </summary>
        /// <param name="iniFileName">The INI file name to check for</param>
        /// <param name="preferredVersion">Prefered version of engine</param>
        /// <returns></returns>
        public static IniFileLocation GetLocation(string iniFileName, DriverVersion preferredVersion)
        {
            // Version availability Flags
            bool hasV4 = false;
            bool hasV3 = false;
            bool hasV2 = false;
            bool hasLocal = false;

            // Init return values
            var localResult = new IniFileLocation { Name = iniFileName, Version = DriverVersion.Unknown };
            // Every candidate starts as Unknown and only takes a real version and path when its
            // own check below succeeds.
            var v3Result = new IniFileLocation { Name = localResult.Name, Version = DriverVersion.Unknown };
            var v2Result = new IniFileLocation { Name = localResult.Name, Version = DriverVersion.Unknown };
            var v4Result = new IniFileLocation { Name = localResult.Name, Version = DriverVersion.Unknown };

            // 1) Get %WINDIR% env variable
            string windir = Environment.GetEnvironmentVariable("windir");

            // 2) Check for a V4 driver
            if (Environment.GetEnvironmentVariable("CC_ROOT") != null && Environment.GetEnvironmentVariable("CC_SYSTEM") != null)
            {
                // Define the location
                v4Result.V4Root = Environment.GetEnvironmentVariable("CC_ROOT") + @"\" + Environment.GetEnvironmentVariable("CC_SYSTEM");
                // V4 only needs CC_ROOT and CC_SYSTEM to be set; it is chosen even if the INI file
                // is not in this folder, e.g. "D:\bncs" and "sys1" give
                // "D:\bncs\sys1\config\system".
                v4Result.Path = v4Result.V4Root + @"\config\system";
                v4Result.Version = DriverVersion.V4;
                v4Result.FullName = v4Result.Path + @"\" + v4Result.Name;
                hasV4 = true;
            }

            // 3) Check for a V3 driver
            if (File.Exists(@"c:\bncs_config.ini"))
            {
                using (INIFileWrangler bncsIni = new INIFileWrangler(@"c:\bncs_config.ini", true))
                {
                    v3Result.Path = bncsIni.ReadSetting("Config", "ConfigPath", false);
                }

                // V3 is only recognised when bncs_config.ini gives a non-null ConfigPath.
                if (v3Result.Path != null)
                {
                    v3Result.Version = DriverVersion.V3;
                    v3Result.FullName = v3Result.Path + @"\" + v3Result.Name;
                    hasV3 = true;
                }
            }

            // 4) Check for a V2 driver
            if (File.Exists(windir + @"\" + localResult.Name))
            {
                // Unlike V4 and V3, V2 is only chosen when the INI file itself exists in %windir%.
                v2Result.Path = windir;
                v2Result.Version = DriverVersion.V2;
                v2Result.FullName = v2Result.Path + @"\" + v2Result.Name;
                hasV2 = true;
            }

            // 5) Assume we are running standalone
            localResult.Path = Environment.CurrentDirectory;
            localResult.Version = DriverVersion.Local;

            // Trims a trailing backslash so that FullName has exactly one separator, e.g. "C:\"
            // becomes "C:" and FullName becomes "C:\DEV_001.INI".
            if (localResult.Path.EndsWith(@"\", StringComparison.CurrentCultureIgnoreCase))
            {
                localResult.Path = localResult.Path.TrimEnd(new char[] { '\\' });
            }

            localResult.FullName = localResult.Path + @"\" + localResult.Name;
            // The local folder is always a candidate, so this method never returns Unknown.
            hasLocal = true;

            // See which ini files are available
            // Return preferred version if requested
            if (preferredVersion == DriverVersion.V4 && hasV4)
            {
                // A preferred version is honoured only when it is available. Otherwise, including
                // for Unknown, the search falls through to V4, V3, V2 and then Local.
                return v4Result;
            }
            if (preferredVersion == DriverVersion.V3 && hasV3)
            {
                return v3Result;
            }
            if (preferredVersion == DriverVersion.V2 && hasV2)
            {
                return v2Result;
            }
            if (preferredVersion == DriverVersion.Local && hasLocal)
            {
                return localResult;
            }


            // No preferred version
            // Call most recent version in preference order V4, V3, V2, Local
            if (hasV4)
            {
                return v4Result;
            }
            if (hasV3)
            {
                return v3Result;
            }
            if (hasV2)
            {
                return v2Result;
            }

            // Otherwise return the local result
            return localResult;
        }
    }
}
