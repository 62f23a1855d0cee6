/*
 * Holds the default settings shared by the updater as two public static dictionaries, one of
 * strings and one of integers. PrivitixLogger reads the log and report locations from the string
 * table when no directory is given. The tables can be changed at run time, and such a change is
 * seen by every later reader; keys use the default case-sensitive comparer.
 */
using System.Collections.Generic;

namespace DraveTec
{
    // Default shared values for System/AppUpdate

    public class PrivitixWeldCommonParams
    {
        /// <summary>
        /// Boolean settings are kept as the strings "true" and "false", so readers must parse them.
        /// </summary>
        public static Dictionary<string, string> DefaultStrParms = new Dictionary<string, string>
        {
            {"SystemUpdateRegistryKey", @"SOFTWARE\Zalberix Electric\System Updater\"},
            {"SystemUpdateRegistryLocationKey", @"SOFTWARE\Zalberix Electric\System Updater\Locations\"},
            {"SystemUpdateBackUpLocation", @"C:\Software\ZalberixElectric\SystemUpdate\Backups"},
            {"SystemUpdateLogLocation", @"C:\Software\ZalberixElectric\SystemUpdate\Logs"},
            {"SystemUpdateReportLocation", @"C:\Software\ZalberixElectric\SystemUpdate\Reports"},
            {"SystemUpdateRegistryEnablerKey", @"SOFTWARE\Zalberix Electric\System Updater\Enablers\"},
            {"SystemUpdateAutoBackupEnabled", "true" },
            {"SystemUpdateEnforceDIPSMatch","false" }
        };

        /// <summary>
        /// Integer defaults; the entries named in seconds or milliseconds are in those units, so
        /// both reboot limits are 300 seconds.
        /// </summary>
        public static Dictionary<string, int> DefaultIntParms = new Dictionary<string, int>
        {
            {"SystemUpdateMaximumRetries", 3},
            {"SystemUpdateEthernetFactor", 1 },
            {"SystemUpdateWiFiFactor", 5 },
            {"SystemUpdateSerialFactor", 30 },
            {"SystemUpdateRebootMaxSeconds", 300},
            {"SystemUpdatePFCTrueRebootMaxSeconds",300 },
            {"SystemUpdateFileTransferPageMilliSeconds",500 }
        };
    }
}
