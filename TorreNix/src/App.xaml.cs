/*
 * Starts the program in one of three modes chosen from command-line switches: printing usage help,
 * running an update from the console, or showing the main window. The constructor runs before
 * startup; it loads the embedded .dll resources into memory and hooks assembly resolution so they
 * can be found later. Each mode ends the process with Environment.Exit and its own result code.
 */
using DraveTecUI;
using TorreNix.UpdaterViews;
using DraveTec;
using SystemUpdaterCmd;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Application = System.Windows.Application;

namespace TorreNix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
     //   --------------------------------------------------------------------------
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
        //--------------------------------------------------
        private Dictionary<string, Assembly> _assemblies;
        /// <summary>
        /// Kernel32 console functions. A windowed process has no console, so the console modes
        /// attach to the parent's console with AttachConsole(-1), where -1 means the parent
        /// process, and detach with FreeConsole before exiting.
        /// </summary>
        [DllImport("Kernel32.dll")]
        static extern bool AllocConsole();
        [DllImport("Kernel32.dll")]
        static extern bool FreeConsole();
        [DllImport("Kernel32.dll")]
        static extern bool AttachConsole(int procId);
        [DllImport("Kernel32.dll")]
        static extern IntPtr GetConsoleWindow();
        /// <summary>
        /// Command-mode exit code. It is preset to ERR_BadCmd and overwritten by StartupAsync, so
        /// it stays ERR_BadCmd if no result is produced.
        /// </summary>
        static int updateResult;
        [STAThread]
        protected override void OnStartup(StartupEventArgs e)
        {
            CheckDotNet.Log();
            // Process name up to its first dot, e.g. "Tool.exe" gives "Tool"; it names the log and
            // picks the application.
            string workingAppName = AppDomain.CurrentDomain.FriendlyName.Split('.')[0];
            string[] params_ = e.Args;

            // Each switch must equal a whole argument, ignoring case, with a - or / prefix. The
            // two logging flags are set before the mode is chosen, so they hold in every mode.
            if (params_.Contains("-NOLOG", StringComparer.OrdinalIgnoreCase) || params_.Contains("/NOLOG", StringComparer.OrdinalIgnoreCase))
            {
                PrivitixLogger.LoggingDisabled = true;
            }
            if (params_.Contains("-DEBUG", StringComparer.OrdinalIgnoreCase) || params_.Contains("/DEBUG", StringComparer.OrdinalIgnoreCase))
            {
                PrivitixLogger.DebugLogging = true;
            }

            // Help wins over command mode when both are given, and it still exits with ERR_BadCmd.
            if (params_.Contains("-H", StringComparer.OrdinalIgnoreCase) || params_.Contains("/H", StringComparer.OrdinalIgnoreCase) ||
                params_.Contains("-HELP", StringComparer.OrdinalIgnoreCase) || params_.Contains("/HELP", StringComparer.OrdinalIgnoreCase) ||
                params_.Contains("/?") || params_.Contains("-?"))
            {
                AttachConsole(-1);
                CommandHelp();
                FreeConsole();
                Environment.Exit((int)UpdaterStatus.ERR_BadCmd);
            }
            else if (params_.Contains("-CMD", StringComparer.OrdinalIgnoreCase) || params_.Contains("/CMD", StringComparer.OrdinalIgnoreCase) ||
                params_.Contains("-COMMAND", StringComparer.OrdinalIgnoreCase) || params_.Contains("/COMMAND", StringComparer.OrdinalIgnoreCase))
            {
                AttachConsole(-1);
                PrivitixLogger.SetAppName(workingAppName, true);
                updateResult = (int)UpdaterStatus.ERR_BadCmd;
                bool validateOnly = params_.Contains("-VALIDATEONLY", StringComparer.OrdinalIgnoreCase) || params_.Contains("/VALIDATEONLY", StringComparer.OrdinalIgnoreCase);
                // Waits with no timeout for StartupAsync, whose result in updateResult becomes the
                // exit code.
                _ = StartupAsync(new SystemUpdaterCmd.SystemUpdaterCmd(workingAppName, params_), validateOnly).Wait(-1);
                FreeConsole();
                Environment.Exit(updateResult);
            }
            else
            {
                PrivitixLogger.SetAppName(workingAppName, false);

                TorreNixUtilitiesUI.CheckBaseRegistryKey();
                TorreNixUtilitiesUI.CheckEULARead();
                base.OnStartup(e);
                // StartMainWindow shows the window modally, so by the next line UpdateStatus holds
                // the status recorded when the view was stopped.
                var mainWindow = new MainWindow(workingAppName, params_);
                _ = mainWindow.StartMainWindow();
                Environment.Exit(mainWindow.UpdateStatus);
            }
        }

        /// <summary>
        /// Validation only maps success to 0 and failure to 1; otherwise the awaited update result
        /// is used as is. A null updater leaves updateResult unchanged.
        /// </summary>
        private async static Task StartupAsync(SystemUpdaterCmd.SystemUpdaterCmd sysUpdater, bool validateOnly)
        {
            if (sysUpdater == null)
            {
                return;
            }
            updateResult = validateOnly ? (sysUpdater.Validate() ? 0 : 1) : await sysUpdater.StartUpdate();

            Console.WriteLine($"System Update finished with {updateResult}");

            return;
        }

        /// <summary>
        /// The dictionary is filled before the resolve handler is attached, so every lookup sees it
        /// complete.
        /// </summary>
        public App()
        {
            LoadAssemblies();
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);
        }

        /// <summary>
        /// Loads each manifest resource whose name contains ".dll" from its bytes, keyed by the
        /// full resource name. A resource that fails is reported in a message box and the rest
        /// still load.
        /// </summary>
        private void LoadAssemblies()
        {
            _assemblies = new Dictionary<string, Assembly>();
            Assembly a = Assembly.GetExecutingAssembly();

            foreach (var an in a.GetManifestResourceNames().Where(n => n.Contains(".dll")))
            {
                using (var stream = a.GetManifestResourceStream(an))
                {
                    if (stream == null)
                        continue;

                    byte[] b = new byte[stream.Length];
                    stream.Read(b, 0, b.Length);
                    try
                    {
                        _assemblies.Add(an, Assembly.Load(b));
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show("Loading " + an + " caused an exception: " + e.Message);
                    }
                }
            }
        }

        private Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            if (args == null || string.IsNullOrEmpty(args.Name))
                return null;
            var assemblyName = new AssemblyName(args.Name);
            var assemblyDllName = assemblyName.Name + ".dll";
            if (!string.IsNullOrEmpty(assemblyDllName) && _assemblies.ContainsKey(assemblyDllName))
                return _assemblies[assemblyDllName];
            return null;
        }

        /// <summary>
        /// Loads one named embedded resource as an assembly, or returns null when that resource
        /// does not exist.
        /// </summary>
        private static Assembly LoadAssembly(Assembly executingAssembly, string loadingAssemblyName)
        {
            using (Stream stream = executingAssembly.GetManifestResourceStream(loadingAssemblyName))
            {
                if (stream == null) return null;

                var buffer = new Byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                return Assembly.Load(buffer);
            }
        }


        private static void CommandHelp()
        {
            foreach (var s in HelpList)
            {
                Console.WriteLine(s);
            }
        }
    }
}
