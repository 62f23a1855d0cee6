/*
 * Parses the command-line options, loads and checks the update configuration, picks an access
 * level and opens one LEAL connection. It then either runs a firmware update or only checks the
 * modules. The constructor does all of this setup and simply returns early, with a logged error,
 * when any step fails. That can leave systemConfig or systemConnect null or not ready, so
 * StartUpdate and Validate check both again before doing anything. Each of those two methods
 * builds a ModuleUpdaterModel from the same stored state (configuration, connection, access,
 * backup flag, retry count) and runs it in CLI mode. The private delegate methods answer the
 * updater's interactive prompts with fixed empty, null or true values.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using LEAL;
using LEALSerial;
using TorreNix.UpdaterModels;
using DraveTec;

namespace SystemUpdaterCmd
{
    /// <summary>
    /// Each run uses one instance. The constructor must finish before StartUpdate or Validate is
    /// called, and those methods read only the readonly fields it assigns.
    /// </summary>
    public class SystemUpdaterCmd
    {
        private const string CLSUpdaterCmdName = "Updater Command";
        /// <summary>
        /// These defaults apply whenever the matching option is missing or its value is not an
        /// integer. TCP and UDP use the same port number.
        /// </summary>
        private const int LEALSendRetries = 3;
        private const int LEALTcpPort = 4321;
        private const int LEALUdpPort = 4321;
        private const int LEALBaudRate = 19200;

        private readonly SystemConfigModel systemConfig = null;
        private readonly SystemConnectModel systemConnect = null;
        private readonly TorreNixAccess appsAccess = TorreNixAccess.Limited;
        private readonly bool skipBackup = false;
        /// <summary>
        /// Stays null until the first of -ALL or -UPDATESONLY is seen, so whichever comes first on
        /// the command line wins. If neither appears, it is set to false after parsing.
        /// </summary>
        private readonly bool? installAllFirmware = null;
        private readonly int sendRetries = LEALSendRetries;

        /// <summary>
        /// Holds the raw argument that follows -VALIDATEONLY: either a path to a file of module
        /// entries or an inline list such as 1:2,3:4. It stays null when no such argument was
        /// given.
        /// </summary>
        private readonly string validateArgs = null;

        #region Constructor

        /// <summary>
        /// Constructor - Load configuration file and establishes connection
        /// </summary>
        /// <param name="runningApplicationName">Application name</param>
        /// <param name="args">Command line arguments</param>
        public SystemUpdaterCmd(string runningApplicationName, string[] args)
        {
            string systemConfigFile = null;

            string ipAddress = string.Empty;
            string tcpPort = string.Empty;
            string udpPort = string.Empty;
            string comPort = string.Empty;
            string comBaud = string.Empty;
            string comAccess = string.Empty;
            string sendRetryString = string.Empty;

            // Options match case-insensitively in slash or dash form. A value option takes the
            // next argument only when one exists, and index is moved past it so the value is not
            // read as an option.
            for (int index = 0; index < args.Length; index++)
            {
                if (args[index].ToUpper() == "/I" || args[index].ToUpper() == "/INI" || args[index].ToUpper() == "-I" || args[index].ToUpper() == "-INI")
                {
                    if (index < args.Length - 1)
                        systemConfigFile = args[++index];
                }

                if (args[index].ToUpper() == "/M" || args[index].ToUpper() == "/MODE" || args[index].ToUpper() == "-M" || args[index].ToUpper() == "-MODE")
                {
                    if (index < args.Length - 1)
                    {
                        comAccess = args[++index];
                        continue;
                    }
                }

                if (args[index].ToUpper() == "/IP" || args[index].ToUpper() == "/HOST" || args[index].ToUpper() == "-IP" || args[index].ToUpper() == "-HOST")
                {
                    if (index < args.Length - 1)
                    {
                        ipAddress = args[++index];
                        continue;
                    }
                }

                if (args[index].ToUpper() == "-TCP" || args[index].ToUpper() == "/TCP")
                {
                    if (index < args.Length - 1)
                    {
                        tcpPort = args[++index];
                        continue;
                    }
                }

                if (args[index].ToUpper() == "-UDP" || args[index].ToUpper() == "/UDP")
                {
                    if (index < args.Length - 1)
                    {
                        udpPort = args[++index];
                        continue;
                    }
                }

                if (args[index].ToUpper() == "-COMPORT" || args[index].ToUpper() == "/COMPORT")
                {
                    if (index < args.Length - 1)
                    {
                        comPort = args[++index];
                        continue;
                    }
                }

                if (args[index].ToUpper() == "-BAUD" || args[index].ToUpper() == "/BAUD")
                {
                    if (index < args.Length - 1)
                    {
                        comBaud = args[++index];
                        continue;
                    }
                }

                if (args[index].ToUpper() == "-SFRETRY" || args[index].ToUpper() == "/SFRETRY")
                {
                    if (index < args.Length - 1)
                    {
                        sendRetryString = args[++index];
                        continue;
                    }
                }

                if (args[index].ToUpper() == "-SKIPBACKUP" || args[index].ToUpper() == "/SKIPBACKUP")
                    skipBackup = true;
                else if (args[index].ToUpper() == "-ALL" || args[index].ToUpper() == "/ALL")
                {
                    if (!installAllFirmware.HasValue)
                        installAllFirmware = true;
                }
                else if (args[index].ToUpper() == "-UPDATESONLY" || args[index].ToUpper() == "/UPDATESONLY")
                {
                    if (!installAllFirmware.HasValue)
                        installAllFirmware = false;
                }
                else if (args[index].ToUpper() == "-VALIDATEONLY" || args[index].ToUpper() == "/VALIDATEONLY")
                {
                    // The next argument counts as validation data only if it does not start with a
                    // slash or dash. So -VALIDATEONLY -ALL leaves validateArgs null and still sets
                    // installAllFirmware.
                    if (args.Length - 1 > index)
                    {
                        if (!args[index + 1].StartsWith("/") && !args[index + 1].StartsWith("-"))
                            validateArgs = args[++index];
                    }
                }
            }

            // the default should be false
            if (!installAllFirmware.HasValue)
                installAllFirmware = false;

            // int.TryParse writes 0 to sendRetries when it fails, so the default is restored here.
            // For example, -SFRETRY 5 gives 5, while -SFRETRY abc or no option gives 3.
            if (string.IsNullOrEmpty(sendRetryString) || !int.TryParse(sendRetryString, out sendRetries))
                sendRetries = LEALSendRetries;

            // Both the search for a default configuration file and the resolving of a name without
            // a folder use the executable's folder, not the working directory.
            string currentFolder = AppDomain.CurrentDomain.BaseDirectory;

            // Load config file
            if (string.IsNullOrEmpty(systemConfigFile))
                systemConfigFile= SystemConfigModel.FindConfigFile(currentFolder);

            // check where file name is with or without folder
            if (!string.IsNullOrEmpty(systemConfigFile) && !File.Exists(systemConfigFile))
                systemConfigFile = Path.Combine(currentFolder, systemConfigFile);

            // Setup stops here when no file was named and none was found. systemConfig then stays
            // null, and StartUpdate and Validate report it as not created.
            if (string.IsNullOrEmpty(systemConfigFile) || !File.Exists(systemConfigFile))
            {
                PrivitixLogger.Error(CLSUpdaterCmdName, "The configuration file, " + (string.IsNullOrEmpty(systemConfigFile) ? "null" : systemConfigFile) + " is not defined or does not exist.");
                return;
            }

            if ((systemConfig = new SystemConfigModel()) == null)
            {
                PrivitixLogger.Error(CLSUpdaterCmdName, "Failed to create the updater configuration model.");
                return;
            }

            // A failed read or failed validation leaves a non-null model that is not ready. The
            // later operations check ConfigReady and ConfigValidated again for this reason.
            systemConfig.ReadAndValidateConfigFile(systemConfigFile);

            if (!systemConfig.ConfigReady || !systemConfig.ConfigValidated)
            {
                PrivitixLogger.Error(CLSUpdaterCmdName, "System update configuration status, " + (systemConfig.ConfigReady? "" : "not ") + " ready and " + (systemConfig.ConfigValidated ? "" : "not ") + " validated.");
                return;
            }

            PrivitixLogger.Info(CLSUpdaterCmdName, "Successfully configured using file " + systemConfig.ConfigFileName);

            // The configuration model gets non-interactive callbacks, so it never waits for a
            // password, a file choice or a popup.
            systemConfig.SetPromptUserPassword(new GetUserPassword(ReturnEmptyPassword));
            systemConfig.SetPromptConfigFileName(new GetConfigFileName(ReturnEmptyConfigFilename));
            systemConfig.SetPopupMessage(new PopupMessage(DoesNothing));

            // TorreNixAccess{ FIELD = Limited, FACTORY = Factory, FULL = Full }
            if (string.IsNullOrEmpty(comAccess))
            {
                // Without -MODE, the access level follows the running application's name, compared
                // case-insensitively. Any name not listed gets FIELD.
                if (runningApplicationName.ToUpper() == "SYSTEMUPDATE" || runningApplicationName.ToUpper() == "SYSUPDATE")
                    appsAccess = TorreNixAccess.Limited;
                else if (runningApplicationName.ToUpper() == "LEALGOS")
                    appsAccess = TorreNixAccess.Factory;
                else if (runningApplicationName.ToUpper() == "LEALGOSSUPER")
                    appsAccess = TorreNixAccess.Full;
                else
                    appsAccess = TorreNixAccess.Limited;
            }
            else
            {
                // A -MODE value that is not recognised also falls back to FIELD instead of
                // stopping setup.
                if (comAccess.ToUpper() == "LIMITED" || comAccess.ToUpper() == "FIELD")
                    appsAccess = TorreNixAccess.Limited;
                else if (comAccess.ToUpper() == "FACTORY")
                    appsAccess = TorreNixAccess.Factory;
                else if (comAccess.ToUpper() == "DEVELOPER" || comAccess.ToUpper() == "FULL")
                    appsAccess = TorreNixAccess.Full;
                else
                    appsAccess = TorreNixAccess.Limited;
            }

            // Only FULL access asks for a password on the console. A rejected entry ends setup
            // before any connection is made, so systemConnect stays null and no update can run.
            if (appsAccess >= TorreNixAccess.Full)
            {
                Console.WriteLine("Please enter password -> ");

                // full password check
                string userInput = (Console.ReadLine() ?? string.Empty).Trim();
                bool access = SystemConfigKey.IsBypassUserPassword(userInput);

                if (!access)
                {
                    PrivitixLogger.Error(CLSUpdaterCmdName, "Validation failed for FULL access.");
                    return;
                }
            }

            // At least an IP host or a serial port is required. When both are given, IP is tried
            // first, and serial is used only if no IP connection object was created.
            if (string.IsNullOrEmpty(ipAddress) && string.IsNullOrEmpty(comPort))
            {
                PrivitixLogger.Error(CLSUpdaterCmdName, "The communication port (IP or serial) is not defined.");
                return;
            }

            LEAL_Connection lealConnection = null;
            if (!string.IsNullOrEmpty(ipAddress))
            {
                // A host can use TCP or UDP but not both, so naming both ports stops setup.
                if (!string.IsNullOrEmpty(tcpPort) && !string.IsNullOrEmpty(udpPort))
                {
                    PrivitixLogger.Error(CLSUpdaterCmdName, "IP connection cannot have both the TCP and UDP port specified.");
                    return;
                }

                // An explicit -TCP value is used when it parses; otherwise the port falls back to
                // 4321. For example, -TCP x connects on 4321.
                int portTCP = LEALTcpPort;
                if (!string.IsNullOrEmpty(tcpPort))
                {
                    if (!int.TryParse(tcpPort, out portTCP))
                        portTCP = LEALTcpPort;

                    LEAL_TcpConnection lealTcpConnection = new LEAL_TcpConnection(ipAddress, portTCP, true, true);
                    if (lealTcpConnection != null)
                    {
                        lealTcpConnection.Connect();
                        lealConnection = lealTcpConnection;
                        PrivitixLogger.Info(CLSUpdaterCmdName, "Established TCP connection to " + ipAddress + " : " + portTCP.ToString());
                    }
                }

                // UDP is tried only when no TCP connection was made in the step above and a UDP
                // port was given. A non-numeric value falls back to 4321 here too.
                int portUDP = LEALUdpPort;
                if (lealConnection == null && !string.IsNullOrEmpty(udpPort))
                {
                    if (!int.TryParse(udpPort, out portUDP))
                        portUDP = LEALUdpPort;

                    LEAL.LEAL_UdpConnection lealUdpConnection = new LEAL.LEAL_UdpConnection(ipAddress, portUDP, true, true);
                    if (lealUdpConnection != null)
                    {
                        lealUdpConnection.Connect();
                        lealConnection = lealUdpConnection;
                        PrivitixLogger.Info(CLSUpdaterCmdName, "ESstablished UDP connection to " + ipAddress + " : " + portUDP.ToString());
                    }
                }

                // try default TCP port
                if (string.IsNullOrEmpty(tcpPort) && string.IsNullOrEmpty(udpPort))
                {
                    // Reached only when neither port option was given, so the host is contacted
                    // over TCP on the default port.
                    portTCP = LEALTcpPort;
                    LEAL.LEAL_TcpConnection lealTcpConnection = new LEAL.LEAL_TcpConnection(ipAddress, portTCP, true, true);
                    if (lealTcpConnection != null)
                    {
                        lealTcpConnection.Connect();
                        lealConnection = lealTcpConnection;
                        PrivitixLogger.Info(CLSUpdaterCmdName, "Established TCP connection to " + ipAddress + " : " + portTCP.ToString());
                    }
                }
            }

            // Serial is the fallback after IP. The baud rate is 19200 unless -BAUD gives a
            // parsable integer, for example -BAUD 115200.
            if (lealConnection == null && !string.IsNullOrEmpty(comPort))
            {
                LEALSerial.LEAL_SerialConnection lealSerialConnection = new LEALSerial.LEAL_SerialConnection(true, true);
                if (lealSerialConnection != null)
                {
                    if (string.IsNullOrEmpty(comBaud) || !int.TryParse(comBaud, out int baud))
                        baud = LEALBaudRate;

                    lealSerialConnection.BaudRate = baud;
                    lealSerialConnection.Connect(comPort);
                    lealConnection = lealSerialConnection;
                    PrivitixLogger.Info(CLSUpdaterCmdName, "Established serial connection to " + comPort + "( baud:" + baud.ToString() + ")");
                }
            }

            if (lealConnection == null)
            {
                PrivitixLogger.Error(CLSUpdaterCmdName, "Failed to establish connection to the target system.");
                return;
            }

            // The target must answer through the module manager before the connection model is
            // built. A failure here leaves systemConnect null.
            if (!lealConnection.ModuleManager.CheckSystemConnected())
            {
                PrivitixLogger.Error(CLSUpdaterCmdName, "Target system is disconnected.");
                return;
            }

            // The model wraps the same connection object opened above. StartUpdate and Validate
            // reach the target only through this model.
            systemConnect = new SystemConnectModel(lealConnection);
            systemConnect.UpdateConnectionStatus(lealConnection);

            if (systemConnect == null)
            {
                PrivitixLogger.Error(CLSUpdaterCmdName, "Failed to connect to the target system.");
                return;
            }

            // The three assembly versions are logged only after every setup step has succeeded.
            PrivitixLogger.Info(CLSUpdaterCmdName, GetAppInfo());
        }

        /// <summary>
        /// Assembly version of the updater command
        /// </summary>
        private string UpdaterCmdAssemblyVersion
        {
            get
            {
                // The value is computed once and then cached. It has the form assembly name
                // followed by the version in parentheses, and if Version is null the parentheses
                // stay empty.
                if (string.IsNullOrEmpty(updaterCmdAssemblyVersion))
                {
                    updaterCmdAssemblyVersion = string.Empty;

                    AssemblyName appName = typeof(SystemUpdaterCmd).Assembly.GetName();
                    updaterCmdAssemblyVersion = appName.Name + " (" + appName.Version?.ToString() + ")";
                }

                return updaterCmdAssemblyVersion;
            }
        }
        /// <summary>
        /// Backing field for UpdaterCmdAssemblyVersion; it is null until the first read.
        /// </summary>
        private string updaterCmdAssemblyVersion = null;

        /// <summary>
        /// Assembly version of the updater
        /// </summary>
        private string UpdaterAssemblyVersion
        {
            get
            {
                if (string.IsNullOrEmpty(updaterAssemblyVersion))
                {
                    updaterAssemblyVersion = string.Empty;

                    // Reports the assembly that contains ModuleUpdaterModel, which is cached the
                    // same way as the command's own version.
                    AssemblyName appName = typeof(ModuleUpdaterModel).Assembly.GetName();
                    updaterAssemblyVersion = appName.Name + " (" + appName.Version?.ToString() + ")";
                }

                return updaterAssemblyVersion;
            }
        }
        private string updaterAssemblyVersion = null;

        /// <summary>
        /// Assembly version of the LEAL
        /// </summary>
        private string LealAssemblyVersion
        {
            get
            {
                if (string.IsNullOrEmpty(lealAssemblyVersion))
                {
                    lealAssemblyVersion = string.Empty;

                    // Reports the assembly that contains LEAL_Connection, which is cached the same
                    // way.
                    AssemblyName appName = typeof(LEAL_Connection).Assembly.GetName();
                    lealAssemblyVersion = appName.Name + " (" + appName.Version?.ToString() + ")";
                }

                return lealAssemblyVersion;
            }
        }
        private string lealAssemblyVersion = null;

        /// <summary>
        /// Information of running applications
        /// </summary>
        public string GetAppInfo()
        {
            StringBuilder appInfo = new StringBuilder();
            // Each of the three lines is indented by fourteen spaces and ends with a newline. If a
            // property returns an empty string, a placeholder with version 0.0 takes its place.
            appInfo.Append("              " + (string.IsNullOrEmpty(UpdaterCmdAssemblyVersion) ? "Update CMD (0.0)" : UpdaterCmdAssemblyVersion));
            appInfo.Append(Environment.NewLine);
            appInfo.Append("              " + (string.IsNullOrEmpty(UpdaterAssemblyVersion) ? "LEAL UI (0.0)" : UpdaterAssemblyVersion));
            appInfo.Append(Environment.NewLine);
            appInfo.Append("              " + (string.IsNullOrEmpty(LealAssemblyVersion) ? "LEAL (0.0)" : LealAssemblyVersion));
            appInfo.Append(Environment.NewLine);

            return appInfo.ToString();
        }

        #endregion Constructor

        #region Update Operation

        /// <summary>
        /// Start the update operation
        /// </summary>
        public async Task<int> StartUpdate()
        {
            // Every failed precondition returns FAILOPERATION as an int to the caller. The checks
            // repeat the constructor's because the constructor can return early at any step.
            if (systemConfig == null)
            {
                PrivitixLogger.Error(CLSUpdaterCmdName, "System Configuration was not created.");
                return (int)SystemUpdateStatus.Failed;
            }
                
            if (!systemConfig.ConfigReady || !systemConfig.ConfigValidated)
            {
                PrivitixLogger.Error(CLSUpdaterCmdName, "System Configuration file is not validated.");
                return (int)SystemUpdateStatus.Failed;
            }
                 
            if (systemConnect == null)
            {
                PrivitixLogger.Error(CLSUpdaterCmdName, "System Connection was not created.");
                return (int)SystemUpdateStatus.Failed;
            }
                
            // The connection is checked again just before the update instead of relying on the
            // check made during construction.
            if (!systemConnect.CheckSystemConnected(reset: true))
            {
                PrivitixLogger.Error(CLSUpdaterCmdName, "System is not connected to the target.");
                return (int)SystemUpdateStatus.Failed;
            }

            PrivitixLogger.Info(CLSUpdaterCmdName, "System start updating the system at " + systemConnect.LEALConnection.Address + " with config " + systemConfig.ConfigFileName);

            // A new updater is built for each call from the state the constructor stored,
            // including skipBackup and sendRetries from the options.
            ModuleUpdaterModel updater = new ModuleUpdaterModel(systemConnect, systemConfig, appsAccess, false, skipBackup, sendRetries);

            // The status is set in advance so that, unless the later steps change it, the run
            // reports a failure to start.
            updater.UpdateStatus = SystemUpdateStatus.Failed;

            // reminded at the end of the system update
            updater.SetPopupReminderMessage(new PopupMessage(PopupReminderMessage));

            // if install all firmware, then system maybe software reset after some module got updated
            updater.SetPromptUserYesNoConfirmation(new GetUserConfirmation(GetUserTrueConfirmation));

            // not required for update pulse gen with SD card
            updater.SetPromptUserDriveSelect(new GetUserDriveSelect(GetUserNonSelectedDrive));

            // do not change as will retain the previous configuration
            updater.SetConfigAndActionForModules(null);

            // set to install all firmware
            updater.UpdateAllFirmware = installAllFirmware.Value;

            // this is CLI mode, so no confirmation and forced to continue
            updater.CLIMode = true;

            // Update runs only when preparation succeeds. The method returns the updater's final
            // status, not result, so the exit code carries the specific outcome while result only
            // chooses the log wording.
            bool result = updater.PrepareSystemForUpdate();
            if (result)
                result = await updater.Update();

            PrivitixLogger.Info(CLSUpdaterCmdName, "System update " + (result ? "succeeded" : "failed") + " with " + updater.UpdateStatus.ToString());

            return (int)updater.UpdateStatus;
        }

        /// <summary>
        /// Validate system - no update will be done and only check connect and configurations
        ///  - this mimics the validation part in the update operation
        /// </summary>
        public bool Validate()
        {
            // Same precondition checks as StartUpdate, but each failure returns false instead of a
            // status code.
            if (systemConfig == null)
            {
                PrivitixLogger.Error(CLSUpdaterCmdName, "System Configuration was not created.");
                return false;
            }

            if (!systemConfig.ConfigReady || !systemConfig.ConfigValidated)
            {
                PrivitixLogger.Error(CLSUpdaterCmdName, "System Configuration file is not validated.");
                return false;
            }

            if (systemConnect == null)
            {
                PrivitixLogger.Error(CLSUpdaterCmdName, "System Connection was not created.");
                return false;
            }

            if (!systemConnect.CheckSystemConnected(reset: true))
            {
                PrivitixLogger.Error(CLSUpdaterCmdName, "System is not connected to the target.");
                return false;
            }

            PrivitixLogger.Info("Validate the system at " + systemConnect.LEALConnection.Address + " with config " + systemConfig.ConfigFileName);

            ModuleUpdaterModel updater = new ModuleUpdaterModel(systemConnect, systemConfig, appsAccess, false, skipBackup, sendRetries);

            // This updater gets CLI mode but no prompt callbacks, and UpdateAllFirmware is left
            // unset, because only validation runs.
            updater.UpdateStatus = SystemUpdateStatus.Failed;
            updater.CLIMode = true;

            // Stays null when -VALIDATEONLY had no data, and null is then passed to the updater as
            // it is.
            List<string> moduleDataEntries = null;

            if (validateArgs != null)
            {
                // A path that exists is read as a file with one entry per line. Any other text is
                // treated as an inline comma-separated list.
                if (File.Exists(validateArgs))
                {
                    try
                    {
                        moduleDataEntries = File.ReadAllLines(validateArgs).ToList();
                        // Colons become commas, so each line takes the pair form the pattern below
                        // expects. For example, 3:12 becomes 3,12 and 3: 12 becomes 3, 12.
                        moduleDataEntries = moduleDataEntries.Select(x => x.Replace(':', ',')).ToList();
                    }
                    catch (Exception)
                    {
                        PrivitixLogger.Error(nameof(Validate), "Validation file is invalid.");
                        return false;
                    }
                }
                else
                {
                    int countNumberOfModules = validateArgs.Count(x => x == ',') + 1;

                    // Spaces are removed, the text is split on commas, and each colon is then
                    // turned into a comma. For example, 1:2, 5:7 becomes the entries 1,2 and 5,7.
                    moduleDataEntries = validateArgs.Replace(" ", "").Split(',').Select(x => x.Replace(':', ',')).ToList();
                    if (countNumberOfModules != moduleDataEntries.Count)
                    {
                        PrivitixLogger.Error(nameof(Validate), "Validation string is improperly formatted.");
                        return false;
                    }
                }

                // Each entry must be two unsigned integers joined by a comma, with at most one
                // space after the comma. One bad entry rejects the whole input, including an empty
                // line from a file. For example, 1,2 passes, while 1,2,3 or a,2 fails.
                bool entriesInvalid = moduleDataEntries.Any(x => !Regex.IsMatch(x, @"^[0-9]+,\s?[0-9]+$"));
                if (entriesInvalid)
                {
                    PrivitixLogger.Error(nameof(Validate), "Validation data is invalid.");
                    return false;
                }
            }

            // The updater does the actual module check with the parsed pairs, or with null when no
            // data was supplied.
            return updater.Validate(moduleDataEntries);
        }

        #endregion Update Operation

        #region Delegates

        /// <summary>
        /// No password prompt as CLI
        /// </summary>
        private string ReturnEmptyPassword(string title, string message)
        {
            // Given to the configuration model as its password prompt, so no console input is
            // awaited there.
            return string.Empty;
        }

        /// <summary>
        /// No file prompt as CLI
        /// </summary>
        private string ReturnEmptyConfigFilename(string folder, string filter)
        {
            // An empty name is returned for any folder or filter, so the configuration model is
            // never given a new file by a prompt.
            return string.Empty;
        }

        /// <summary>
        /// No popup as CLI
        /// </summary>
        private void PopupReminderMessage(string caption, string message, int closeInSeconds)
        {
        }

        /// <summary>
        /// No user input as CLI, always true
        /// </summary>
        private bool GetUserTrueConfirmation(string caption, string message)
        {
            // Every yes/no question from the updater is answered with yes, so an unattended run
            // continues through each confirmation.
            return true;
        }

        /// <summary>
        /// No user input as CLI, always null
        /// </summary>
        private DriveInfo GetUserNonSelectedDrive(DriveType driveType)
        {
            // Drive-select prompts always receive null, meaning no drive was chosen.
            return null;
        }

        /// <summary>
        /// No user input as CLI, never popup
        /// </summary>
        private void DoesNothing(string caption, string message, int closeInSeconds)
        {
        }

        #endregion Delegates
    }
}
