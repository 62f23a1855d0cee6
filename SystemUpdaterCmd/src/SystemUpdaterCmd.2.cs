/*
 * Sets up and runs an unattended update of a target system from the command line. The constructor
 * parses the options, finds and validates the configuration file, picks an access level and opens
 * one LEAL connection. It stops with a logged error at the first step that fails, so systemConfig
 * or systemConnect can be left null or not ready. StartUpdate checks that state again, builds a
 * ModuleUpdaterModel from it and returns the updater's final status as an int. The private
 * delegate methods answer the prompts of the configuration and the updater with fixed empty, null
 * or true values, so nothing waits for input.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

using LEAL;
using LEALSerial;
using DraveTec;
using TorreNix.UpdaterModels;

namespace SystemUpdaterCmd
{
	// Command line processing https://learn.microsoft.com/en-us/dotnet/api/system.environment.commandline?view=netframework-4.7.2#system-environment-commandline

	/// <summary>
	/// A command line application to update the target system with the specified configuration file.
	/// Required -> /INI:config file path /IP:host IP or /COMPORT:serial port number to connect to the target
	/// </summary>
	public class SystemUpdaterCmd
	{
		/// <summary>
		/// Stays null when setup stops before a configuration file is found, which StartUpdate
		/// checks for.
		/// </summary>
		private SystemConfigModel systemConfig;
		/// <summary>
		/// Set only after the target has answered; any earlier setup failure leaves it null.
		/// </summary>
		private SystemConnectModel systemConnect;
		private TorreNixAccess appsAccess;
		/// <summary>
		/// Set by -SKIPBACKUP and passed on to the updater; being readonly, only the constructor
		/// assigns it.
		/// </summary>
		private readonly bool skipBackup;
		/// <summary>
		/// Cache for UpdaterCmdAssemblyVersion, null until the first read, like the two fields
		/// below.
		/// </summary>
		private string updaterCmdAssemblyVersion;
		private string updaterAssemblyVersion;
		private string lealAssemblyVersion;
		#region constructor

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="runningApplicationName"></param>
		/// <param name="args"></param>
		public SystemUpdaterCmd(string runningApplicationName, string[] args) // do not change name format because we use it in all apps
		{
			// Every field starts empty, so any early return leaves StartUpdate nothing it can run
			// with.
			systemConnect = null;
			systemConfig = null;
			appsAccess = TorreNixAccess.FieldServiceLimitedAccess;
			String configFileName = string.Empty;
			String host = string.Empty;
			String tcpPort = string.Empty;
			String udpPort = string.Empty;
			String comPort = string.Empty;
			String baudRate = string.Empty;
			String appsAccessLocalMode = string.Empty;
			skipBackup = false;
			// Options match case-insensitively in slash or dash form. A value option takes the
			// next argument only when one exists and moves index past it, so the value is not read
			// as an option. A value option given as the last argument is ignored.
			for (int index = 0; index < args.Length; index++)
			{
				if ((args[index].ToUpper() == "/I") || (args[index].ToUpper() == "/INI") || (args[index].ToUpper() == "-I") || (args[index].ToUpper() == "-INI"))
				{
					if (index < (args.Length - 1))
					{
						configFileName = args[++index];
					}
				}
				if ((args[index].ToUpper() == "/M") || (args[index].ToUpper() == "/MODE") || (args[index].ToUpper() == "-M") || (args[index].ToUpper() == "-MODE"))
				{
					if (index < (args.Length - 1))
					{
						appsAccessLocalMode = args[++index];
						continue;
					}
				}
				if ((args[index].ToUpper() == "/IP") || (args[index].ToUpper() == "/HOST") || (args[index].ToUpper() == "-IP") || (args[index].ToUpper() == "-HOST"))
				{
					if (index < (args.Length - 1))
					{
						host = args[++index];
						continue;
					}
				}
				if ((args[index].ToUpper() == "-TCP") || (args[index].ToUpper() == "/TCP"))
				{
					if (index < (args.Length - 1))
					{
						tcpPort = args[++index];
						continue;
					}
				}
				if ((args[index].ToUpper() == "-UDP") || (args[index].ToUpper() == "/UDP"))
				{
					if (index < (args.Length - 1))
					{
						udpPort = args[++index];
						continue;
					}
				}
				if ((args[index].ToUpper() == "-COMPORT") || (args[index].ToUpper() == "/COMPORT"))
				{
					if (index < (args.Length - 1))
					{
						comPort = args[++index];
						continue;
					}
				}
				if ((args[index].ToUpper() == "-BAUD") || (args[index].ToUpper() == "/BAUD"))
				{
					if (index < (args.Length - 1))
					{
						baudRate = args[++index];
						continue;
					}
				}
				// A flag with no value, so repeating it changes nothing.
				if ((args[index].ToUpper() == "-SKIPBACKUP") || (args[index].ToUpper() == "/SKIPBACKUP")) //script was saved in the same folder as the files to be updated
                {
					skipBackup = true;
				}
			}
			// The executable's folder, not the working directory, is used both to search for a
			// default file and to resolve a bare name.
			string programPath = AppDomain.CurrentDomain.BaseDirectory;
			if (string.IsNullOrEmpty(configFileName)) // take all ini files in the folder and use the first one with OK signature
            {
				configFileName = SystemConfigModel.FindConfigFile(programPath);
            }
			// A name not found as given is joined to the program folder; for example, sys.ini
			// missing from the working directory becomes the program folder path plus sys.ini.
			if ((!string.IsNullOrEmpty(configFileName)) && (!File.Exists(configFileName))) // it must be relative path
            {
				configFileName = Path.Combine(programPath, configFileName);
			}
			// Setup stops here when no file was named and none was found, which leaves
			// systemConfig null.
			if ((string.IsNullOrEmpty(configFileName)) || (!(File.Exists(configFileName))))
			{
				PrivitixLogger.Error("Updater Command", "The configuration file, " + (string.IsNullOrEmpty(configFileName) ? "null" : configFileName) + " is not defined or does not exist.", null);
				return;
			}
			systemConfig = new SystemConfigModel(); // does not do a thing
			if (systemConfig == null)
			{
				PrivitixLogger.Error("Updater Command", "Failed to create the updater configuration model.", null);
				return;
			}
			systemConfig.ReadAndValidateConfigFile(configFileName, false); // validate config file here
			// A failed read or failed validation leaves a model that exists but is not ready,
			// which StartUpdate checks again.
			if ((!(systemConfig.ConfigReady)) || (!(systemConfig.ConfigValidated)))
			{
				PrivitixLogger.Error("Updater Command", "System update configuration status, " + (systemConfig.ConfigReady ? "" : "not ") + " ready and " + (systemConfig.ConfigValidated ? "" : "not ") + " validated.", null);
				return;
			}
			PrivitixLogger.Info("Updater Command", "Successfully configured using file " + systemConfig.ConfigFileName, null);
			// Each prompt of the configuration model gets a method that returns at once, so it
			// never waits for a password, a file choice or a popup.
			systemConfig.SetPromptUserPassword(ReturnEmptyPassword);
			systemConfig.SetPromptConfigFileName(ReturnEmptyConfigFilename);
			systemConfig.SetPopupMessage(DoesNothing);
			// Without -MODE, the access level follows the running application's name, compared
			// case-insensitively, and an unlisted name gets field-service access.
			if (string.IsNullOrEmpty(appsAccessLocalMode))
			{
				switch (runningApplicationName.ToUpper())
				{
					case "SYSTEMUPDATE":
					case "SYSUPDATE":
						appsAccess = TorreNixAccess.FieldServiceLimitedAccess;
						break;
					case "LEALGOS":
						appsAccess = TorreNixAccess.FactoryFullAccess;
						break;
					case "LEALGOSSUPER":
						appsAccess = TorreNixAccess.DeveloperAccess;
						break;
					default:
						appsAccess = TorreNixAccess.FieldServiceLimitedAccess;
						break;
				}
			}
			else
			{
				// An unrecognised -MODE value also falls back to field-service access instead of
				// stopping setup; for example, -MODE factory gives factory access.
				switch (appsAccessLocalMode.ToUpper())
				{
					case "LIMITED":
					case "FIELD":
						appsAccess = TorreNixAccess.FieldServiceLimitedAccess;
						break;
					case "FACTORY":
						appsAccess = TorreNixAccess.FactoryFullAccess;
						break;
					case "DEVELOPER":
					case "FULL":
						appsAccess = TorreNixAccess.DeveloperAccess;
						break;
					default:
						appsAccess = TorreNixAccess.FieldServiceLimitedAccess;
						break;
				}
			}
			// The >= test relies on the enum's ordering, so developer access and any higher value
			// ask for a password on the console.
			if (appsAccess >= TorreNixAccess.DeveloperAccess) // need password for Full or above
			{
				Console.WriteLine("Please enter password -> ");
				string enteredPassword = Console.ReadLine();
				// ReadLine returns null at end of input, which fails like a wrong password. A
				// rejected entry ends setup before any connection is opened.
				if ((enteredPassword == null) || (SystemConfigKey.IsBypassUserPassword(enteredPassword.Trim()) == false))
				{
					PrivitixLogger.Error("Updater Command", "Validation failed for FULL access.", null);
					return;
				}
			}
			// connect here
			if ((string.IsNullOrEmpty(host)) && (string.IsNullOrEmpty(comPort)))
			{
				PrivitixLogger.Error("Updater Command", "The communication port (IP or serial) is not defined.", null);
				return;
			}
			LEAL_Connection leal_connection = null;
			if (!string.IsNullOrEmpty(host)) // IP has higher priority
			{
				// Naming both ports for one host stops setup.
				if ((!string.IsNullOrEmpty(tcpPort)) && (!string.IsNullOrEmpty(udpPort)))
				{
					PrivitixLogger.Error("Updater Command", "IP connection cannot have both the TCP and UDP port specified.", null);
					return;
				}
				// TCP and UDP share this default, and the same variable carries the port into each
				// branch below.
				int portNumber = 4321; // default port number for TCP and UDP
				if (!string.IsNullOrEmpty(tcpPort))
				{
					// TryParse writes 0 on failure, so the default is restored; for example, -TCP
					// x connects on 4321, while -TCP 5000 uses 5000.
					if (!int.TryParse(tcpPort, out portNumber))
					{
						portNumber = 4321;
					}
					LEAL_TcpConnection tcpConnection = new LEAL_TcpConnection(host, portNumber);
					if (tcpConnection != null)
					{
						tcpConnection.Connect();
						leal_connection = tcpConnection;
						PrivitixLogger.Info("Updater Command", "Established TCP connection to " + host + " : " + portNumber.ToString(), null);
					}
				}
				// UDP is tried only when the TCP branch made nothing and a UDP port was given.
				if ((leal_connection == null) && (!string.IsNullOrEmpty(udpPort)))
				{
					if (!int.TryParse(udpPort, out portNumber))
					{
						portNumber = 4321;
					}
					LEAL_UdpConnection udpConnection = new LEAL_UdpConnection(host, portNumber);
					if (udpConnection != null)
					{
						udpConnection.Connect();
						leal_connection = udpConnection;
						PrivitixLogger.Info("Updater Command", "ESstablished UDP connection to " + host + " : " + portNumber.ToString(), null);
					}
				}
				// Reached only when neither port option was given, so portNumber still holds 4321
				// and the host is contacted over TCP.
				if ((string.IsNullOrEmpty(tcpPort)) && (string.IsNullOrEmpty(udpPort)))
				{
					LEAL_TcpConnection tcpConnection = new LEAL_TcpConnection(host, portNumber);
					if (tcpConnection != null)
					{
						tcpConnection.Connect();
						leal_connection = tcpConnection;
						PrivitixLogger.Info("Updater Command", "Established TCP connection to " + host + " : " + portNumber.ToString(), null);
					}
				}
			}
			// Serial is the fallback when the IP steps produced no connection object.
			if ((leal_connection == null) && (!string.IsNullOrEmpty(comPort)))
			{
				LEAL_SerialConnection serialConnection = new LEAL_SerialConnection();
				if (serialConnection != null)
				{
					int baudNumber;
					// The baud rate is 19200 unless -BAUD parses as an integer, for example -BAUD
					// 115200.
					if ((string.IsNullOrEmpty(baudRate)) || (!int.TryParse(baudRate, out baudNumber)))
					{
						baudNumber = 19200;
					}
					serialConnection.BaudRate = baudNumber;
					serialConnection.Connect(comPort, false);
					leal_connection = serialConnection;
					PrivitixLogger.Info("Updater Command", "Established serial connection to " + comPort + "( baud:" + baudNumber.ToString() + ")", null);
				}
			}
			if (leal_connection == null)
			{
				PrivitixLogger.Error("Updater Command", "Failed to establish connection to the target system.", null);
				return;
			}
			// The target must answer through the module manager before the connection model is
			// built; a failure leaves systemConnect null.
			if (leal_connection.ModuleManager.CheckSystemConnected() == false)
			{
				PrivitixLogger.Error("Updater Command", "Target system is disconnected.", null);
				return;
			}
			// The model wraps the same connection object opened above, and StartUpdate reaches the
			// target only through it.
			systemConnect = new SystemConnectModel(leal_connection, false, false);
			systemConnect.UpdateConnectionStatus(leal_connection);
			if (systemConnect == null)
			{
				PrivitixLogger.Error("Updater Command", "Failed to connect to the target system.", null);
				return;
			}
			// The three assembly versions are logged only when every setup step has succeeded.
			PrivitixLogger.Info("Updater Command", GetAppInfo(), null);
			return;
		}

		#endregion //constructor

		/// <summary>
		/// Computed once and cached as the assembly name followed by its version in parentheses; a
		/// null Version leaves the parentheses empty. The two properties below work the same way
		/// for other assemblies.
		/// </summary>
		private string UpdaterCmdAssemblyVersion
        {
            get
            {
                if (string.IsNullOrEmpty(updaterCmdAssemblyVersion))
                {
                    updaterCmdAssemblyVersion = string.Empty;
                    AssemblyName myName = typeof(SystemUpdaterCmd).Assembly.GetName();
                    updaterCmdAssemblyVersion = myName.Name + " (" + myName.Version?.ToString() + ")";
                }
                return updaterCmdAssemblyVersion;
            }
        }

        private string UpdaterAssemblyVersion
        {
            get
            {
                if (string.IsNullOrEmpty(updaterAssemblyVersion))
                {
                    updaterAssemblyVersion = string.Empty;
                    // Reports the assembly that contains ModuleUpdaterModel.
                    AssemblyName myName = typeof(ModuleUpdaterModel).Assembly.GetName();
                    updaterAssemblyVersion = myName.Name + " (" + myName.Version?.ToString() + ")";
                }
                return updaterAssemblyVersion;
            }
        }

        private string LealAssemblyVersion
        {
            get
            {
                if (string.IsNullOrEmpty(lealAssemblyVersion))
                {
                    lealAssemblyVersion = string.Empty;
                    // Reports the assembly that contains LEAL_Connection.
                    AssemblyName myName = typeof(LEAL_Connection).Assembly.GetName();
                    lealAssemblyVersion = myName.Name + " (" + myName.Version?.ToString() + ")";
                }
                return lealAssemblyVersion;
            }
        }

        /// <summary>
        /// formatted string to display app info in About dialog or a message box
        /// </summary>
        /// <returns></returns>
        public string GetAppInfo()
        {
            // Builds three lines, each indented by fourteen spaces and ended by a newline. An
            // empty property is replaced by a placeholder with version 0.0.
            StringBuilder assemblyVersions = new StringBuilder();
            assemblyVersions.Append("              " + (string.IsNullOrEmpty(UpdaterCmdAssemblyVersion) ? "Update CMD (0.0)" : UpdaterCmdAssemblyVersion));
            assemblyVersions.Append(Environment.NewLine);
            assemblyVersions.Append("              " + (string.IsNullOrEmpty(UpdaterAssemblyVersion) ? "LEAL UI (0.0)" : UpdaterAssemblyVersion));
            assemblyVersions.Append(Environment.NewLine);
            assemblyVersions.Append("              " + (string.IsNullOrEmpty(LealAssemblyVersion) ? "LEAL (0.0)" : LealAssemblyVersion));
            assemblyVersions.Append(Environment.NewLine);
            return assemblyVersions.ToString();
        }

		#region StartUpdate
		/// <summary>
		/// main method for application startup
		/// </summary>
		/// <returns></returns>
		public async Task<int> StartUpdate()
		{
			// These checks repeat the constructor's because it can return early at any step, and
			// each failure returns the same code.
			if (systemConfig == null)
			{
				PrivitixLogger.Error("Updater Command", "System Configuration was not created.", null);
				return 6; //SystemUpdateStatus.UpdaterConfigErrorExit
			}
			if ((!(systemConfig.ConfigReady)) || (!(systemConfig.ConfigValidated)))
			{
				PrivitixLogger.Error("Updater Command", "System Configuration file is not validated.", null);
				return 6; //SystemUpdateStatus.UpdaterConfigErrorExit
			}
			if (systemConnect == null)
			{
				PrivitixLogger.Error("Updater Command", "System Connection was not created.", null);
				return 6; //SystemUpdateStatus.UpdaterConfigErrorExit
			}
			// The connection is checked again right before the update rather than relying on the
			// check made during construction.
			if (systemConnect.CheckSystemConnected(true) == false)
			{
				PrivitixLogger.Error("Updater Command", "System is not connected to the target.", null);
				return 6; //SystemUpdateStatus.UpdaterConfigErrorExit
			}
			PrivitixLogger.Info("Updater Command", "System start updating the system at " + systemConnect.LEALConnection.Address + " with config " + systemConfig.ConfigFileName, null);
			// A new updater is built on each call from the state the constructor stored, including
			// skipBackup and the access level.
			ModuleUpdaterModel moduleUpdater = new ModuleUpdaterModel(systemConnect, systemConfig, appsAccess, false, skipBackup);
			// Preset so that, unless later steps change it, the returned status reports a failure.
			moduleUpdater.UpdateStatus = SystemUpdateStatus.UpdaterConfigErrorExit;
			// With these callbacks the run stays unattended: there is no reminder popup, every
			// yes/no question is answered yes, and no drive is chosen.
			moduleUpdater.SetPopupReminderMessage(PopupReminderMessage);
			moduleUpdater.SetPromptUserYesNoConfirmation(GetUserTrueConfirmation);
			moduleUpdater.SetPromptUserDriveSelect(GetUserNonSelectedDrive);
			moduleUpdater.SetConfigAndActionForModules(null);
			// All firmware is always requested here, since no option sets this flag.
			moduleUpdater.UpdateAllFirmware = true;
			moduleUpdater.CLIMode = true;
			// Update runs only when preparation succeeds. The method returns the updater's final
			// status rather than startSuccess, which only chooses the log wording.
			bool startSuccess = moduleUpdater.PrepareSystemForUpdate(false);
			if (startSuccess)
			{
				startSuccess = await moduleUpdater.Update();
			}
			PrivitixLogger.Info("Updater Command", "System update " + (startSuccess ? "succeeded" : "failed") + " with " + moduleUpdater.UpdateStatus.ToString(), null);
			return (int)moduleUpdater.UpdateStatus;
		}
		#endregion //StartUpdate

		#region delegate functions

		/// <summary>
		///  for cmd line tool no action needed if user did not enter password on the command line
		/// </summary>
		/// <param name="title"></param>
		/// <param name="message"></param>
		/// <returns></returns>
		private string ReturnEmptyPassword(string title, string message)
		{
			// Given to the configuration model as its password prompt, so no console input is
			// awaited there.
			return string.Empty;
		}

		/// <summary>
		/// for cmd line tool no action needed if user did not supply the configuration file
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="filter"></param>
		/// <returns></returns>
		private string ReturnEmptyConfigFilename(string folder, string filter)
		{
			// An empty name comes back for any folder or filter, so no prompt supplies a new
			// configuration file.
			return string.Empty;
		}

		/// <summary>
		/// For cmd line tool does nothing
		/// </summary>
		/// <param name="caption"></param>
		/// <param name="message"></param>
		/// <param name="closeInSeconds"></param>
		private void PopupReminderMessage(string caption, string message, int closeInSeconds)
		{
			// Given to the updater as its reminder popup, so reminder messages are dropped.
			return;
		}

		/// <summary>
		/// get confirmation of next action
		/// </summary>
		/// <param name="caption"></param>
		/// <param name="message"></param>
		/// <returns></returns>
		private bool GetUserTrueConfirmation(string caption, string message)
		{
			// Every yes/no question from the updater is answered yes, so an unattended run
			// continues past each confirmation.
			return true;
		}

		/// <summary>
		/// get user selection of a drive
		/// </summary>
		/// <param name="driveType"></param>
		/// <returns>always notthing to process so return null</returns>
		private DriveInfo GetUserNonSelectedDrive(DriveType driveType)
		{
			// if there is only one destination drive, there is no need to prompt the user because the app is likely running in the background
			return null;
		}
		#endregion

        #region temp functions

        /// <summary>
        /// delegate function. no need, but create it anyways
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="message"></param>
        /// <param name="closeInSeconds"></param>
        private void DoesNothing(string caption, string message, int closeInSeconds)
        {
        }
		#endregion
	}
}
