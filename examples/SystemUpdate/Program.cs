/*
 * Switches are read in a fixed order: first the logging switches, then the help switches, then the
 * update or validation run. Help prints the usage text and exits before the log name is set or the
 * updater is built. The run's number becomes the exit code. Switches match in any case with a - or
 * / prefix, except -? and /?, which must match exactly.
 */
using System;
using System.Linq;
using DraveTec;

namespace SystemUpdate
{
    /// <summary>
    /// Does App.OnStartup's -H and -CMD part (TorreNix/src/App.xaml.cs) for SystemUpdaterCmd, since the WPF App
    /// cannot run on Mono: the help list, -NOLOG/-DEBUG, the command-line update or, with -VALIDATEONLY, validation.
    /// </summary>
    internal static class Program
    {
        static readonly string[] HelpList = {
        "",
        "",
        "Usage: SystemUpdate -IP host [-TCP port | -UDP port ] | -COMPORT port -BAUD baudrate [-INI filepath]",
        "                    [-CMD] [-SKIPBACKUP] [-AUTO] [-NOLOG]",
        "",
        "Options:",
        "",
        "   Note: Must use -IP or -COMPORT to specify connection.",
        "",
        "   -IP host              Machine IP address or host name.",
        "   -TCP port             TCP (default) used for communication.  Default port is 4321.",
        "   -UDP port             UDP used for communication. Default port is 4321.",
        "   -COMPORT port         Communication protocol and port (COMx for serialm ENx for ethernet).",
        "   -BAUD rate            Baud rate for serial communication: 19200 (default), 38400, or 57600.",
        "   -INI filepath         Specify configuration file (extension .ini or .lego)",
        "                         Use full file path or the relative file path to the running directory.",
        "                         (If not specified, there must one and only one configuration file in the running directory).",
        "   -CMD                  Command line mode with no user interaction.",
        "   -SKIPBACKUP           Skip user weld set backup.",
        "   -AUTO                 Display application GUI, with no user interaction required.",
        "   -NOLOG                Disable error logging.",
        ""
        };

        static int Main(string[] args)
        {
            // FriendlyName is split at every dot and the first piece kept, so a domain named
            // SystemUpdate.exe gives SystemUpdate, and a name with no dot is kept whole.
            string workingAppName = AppDomain.CurrentDomain.FriendlyName.Split('.')[0];

            // Both logging flags are set before the help check and before SetAppName, so they
            // already hold for every step that follows.
            if (args.Contains("-NOLOG", StringComparer.OrdinalIgnoreCase) || args.Contains("/NOLOG", StringComparer.OrdinalIgnoreCase))
                PrivitixLogger.LoggingDisabled = true;
            if (args.Contains("-DEBUG", StringComparer.OrdinalIgnoreCase) || args.Contains("/DEBUG", StringComparer.OrdinalIgnoreCase))
                PrivitixLogger.DebugLogging = true;

            if (args.Contains("-H", StringComparer.OrdinalIgnoreCase) || args.Contains("/H", StringComparer.OrdinalIgnoreCase) ||
                args.Contains("-HELP", StringComparer.OrdinalIgnoreCase) || args.Contains("/HELP", StringComparer.OrdinalIgnoreCase) ||
                args.Contains("/?") || args.Contains("-?"))
            {
                foreach (var s in HelpList)
                    Console.WriteLine(s);
                // A help request returns the ERR_BadCmd status as the exit code, not 0.
                return (int)UpdaterStatus.ERR_BadCmd;
            }

            PrivitixLogger.SetAppName(workingAppName, true);
            var sysUpdater = new SystemUpdaterCmd.SystemUpdaterCmd(workingAppName, args);
            bool validateOnly = args.Contains("-VALIDATEONLY", StringComparer.OrdinalIgnoreCase) || args.Contains("/VALIDATEONLY", StringComparer.OrdinalIgnoreCase);
            // With -VALIDATEONLY the code is 0 when Validate returns true and 1 otherwise. Without
            // it, Main reads the update's Result and blocks until it is available.
            int updateResult = validateOnly ? (sysUpdater.Validate() ? 0 : 1) : sysUpdater.StartUpdate().Result;

            Console.WriteLine($"System Update finished with {updateResult}");
            return updateResult;
        }
    }
}
