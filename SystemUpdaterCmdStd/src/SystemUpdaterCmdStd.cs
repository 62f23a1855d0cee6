/*
 * Parses the command line, loads and validates the update configuration, sets the access level,
 * and opens a connection to the target, all inside the constructor. StartUpdate then uses that
 * state to either validate chosen attributes or run a full module and firmware update, and returns
 * an exit code. Any failure in the constructor logs an error and returns early, leaving
 * systemConfig or systemConnect null. StartUpdate checks for those nulls and returns AppCrash.
 * Callers must construct first and then call StartUpdate once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

using LEAL;
using LEAL.Support;

using TorreNix.UpdaterModels;
using DraveTec;
using static DraveTec.PrivitixLogger;

namespace SystemUpdaterCmdStd
{
	public class SystemUpdaterCmdStd
	{
		#region Declarations

		/// <summary>
		/// Both models stay null unless the constructor gets far enough to create them; StartUpdate
		/// treats null as a fatal setup error.
		/// </summary>
		private readonly SystemConfigModel systemConfig = null;
		private readonly SystemConnectModel systemConnect = null;
		private TorreNixAccess appsAccess = TorreNixAccess.Limited;

		private readonly bool skipBackup = false;
		/// <summary>
		/// Null means neither -ALL nor -UPDATESONLY has been seen yet, so the first of the two on
		/// the command line wins; the constructor then defaults it to false.
		/// </summary>
		private readonly bool? installAllFirmware = null;
		private readonly int sendRetries = 3;
		private readonly bool validateOnly = false;
		/// <summary>
		/// Optional text after -VALIDATEONLY, either a path to a file or an inline list;
		/// GetIgnoredAttributes parses it.
		/// </summary>
		private readonly string validateArgs = null;

		private string updaterCmdAssemblyVersion = null;
		private string updaterAssemblyVersion = null;
		private string garsarexAssemblyVersion = null;

		#endregion

		#region Constructor

		public SystemUpdaterCmdStd(string runningApplicationName, string[] args)
		{
			string configFile = string.Empty;
			string ipAddress = string.Empty;
			string tcpPort = string.Empty;
			string udpPort = string.Empty;
			string comPort = string.Empty;
			string accessModeStr = string.Empty;
			string tempSendRetries = string.Empty;

			// Option names are compared upper-cased and accept either a / or - prefix. A value
			// option at the very end of args has no value to take and is ignored.
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i].ToUpper() == "/I" || args[i].ToUpper() == "/INI" || args[i].ToUpper() == "-I" || args[i].ToUpper() == "-INI")
				{
					if (i < args.Length - 1) configFile = args[++i];
				}

				if (args[i].ToUpper() == "/M" || args[i].ToUpper() == "/MODE" || args[i].ToUpper() == "-M" || args[i].ToUpper() == "-MODE")
				{
					if (i < args.Length - 1)
					{
						accessModeStr = args[++i];
						continue;
					}
				}

				if (args[i].ToUpper() == "/IP" || args[i].ToUpper() == "/HOST" || args[i].ToUpper() == "-IP" || args[i].ToUpper() == "-HOST")
				{
					if (i < args.Length - 1)
					{
						ipAddress = args[++i];
						continue;
					}
				}

				if (args[i].ToUpper() == "-TCP" || args[i].ToUpper() == "/TCP")
				{
					if (i < args.Length - 1)
					{
						tcpPort = args[++i];
						continue;
					}
				}

				if (args[i].ToUpper() == "-UDP" || args[i].ToUpper() == "/UDP")
				{
					if (i < args.Length - 1)
					{
						udpPort = args[++i];
						continue;
					}
				}

				if (args[i].ToUpper() == "-SFRETRY" || args[i].ToUpper() == "/SFRETRY")
				{
					if (i < args.Length - 1)
					{
						tempSendRetries = args[++i];
						continue;
					}
				}

				if (args[i].ToUpper() == "-SKIPBACKUP" || args[i].ToUpper() == "/SKIPBACKUP")
				{
					this.skipBackup = true;
				}
				else if (args[i].ToUpper() == "-ALL" || args[i].ToUpper() == "/ALL")
				{
					// The null check means that with "-UPDATESONLY -ALL" the earlier -UPDATESONLY
					// wins and the value stays false.
					if (this.installAllFirmware == null) this.installAllFirmware = true;
				}
				else if (args[i].ToUpper() == "-UPDATESONLY" || args[i].ToUpper() == "/UPDATESONLY")
				{
					if (this.installAllFirmware == null) this.installAllFirmware = false;
				}
				else if (args[i].ToUpper() == "-VALIDATEONLY" || args[i].ToUpper() == "/VALIDATEONLY")
				{
					this.validateOnly = true;
					// The next argument is taken as the value only if it does not start with / or
					// -. For example, "-VALIDATEONLY 3:5,7:2" stores "3:5,7:2", while
					// "-VALIDATEONLY -DEBUG" stores nothing.
					if (args.Length - 1 > i && !args[i + 1].StartsWith("/") && !args[i + 1].StartsWith("-"))
					{
						this.validateArgs = args[++i];
					}
				}
				else if (args.Contains("-NOLOG", StringComparer.OrdinalIgnoreCase) || args.Contains("/NOLOG", StringComparer.OrdinalIgnoreCase))
				{
					// These set static switches on the shared logger, so they affect all logging
					// in the process, not just this instance.
					PrivitixLogger.LoggingDisabled = true;
				}
				else if (args.Contains("-DEBUG", StringComparer.OrdinalIgnoreCase) || args.Contains("/DEBUG", StringComparer.OrdinalIgnoreCase))
				{
					PrivitixLogger.DebugLogging = true;
				}
			}

			if (installAllFirmware == null) installAllFirmware = false;
			// int.TryParse writes 0 to sendRetries when it fails, so the default of 3 must be put
			// back. For example, "-SFRETRY abc" ends up as 3, not 0.
			if (string.IsNullOrEmpty(tempSendRetries) || !int.TryParse(tempSendRetries, out sendRetries))
			{
				sendRetries = 3;
			}

			#region Parse config file
			string currentExePath = AppDomain.CurrentDomain.BaseDirectory;

			// With no -INI given, the config file is searched for in the executable's directory.
			if (string.IsNullOrEmpty(configFile))
			{
				configFile = TorreNix.UpdaterModels.SystemConfigModel.FindConfigFile(currentExePath);
			}

			if (!string.IsNullOrEmpty(configFile) && !File.Exists(configFile))
			{
				configFile = System.IO.Path.Combine(currentExePath, configFile);
			}

			if (string.IsNullOrEmpty(configFile) || !System.IO.File.Exists(configFile))
			{
				PrivitixLogger.Error("Updater", "The configuration file, " + (string.IsNullOrEmpty(configFile) ? "null" : configFile) + " is not defined or does not exist, STOP");
				return;
			}

			systemConfig = new SystemConfigModel(); //Create configFileData class instance
			systemConfig.ReadAndValidateConfigFile(configFile, false); //Validate config file
			// Both flags must be true. StartUpdate checks them again, because this early return
			// leaves systemConfig set but invalid.
			if (!systemConfig.ConfigReady || !systemConfig.ConfigValidated)
			{
				PrivitixLogger.Error("Updater", "Configuration status, " + (systemConfig.ConfigReady ? "" : "not ") + " ready and " + (systemConfig.ConfigValidated ? "" : "not ") + " validated, STOP");
				return;
			}
			else
			{
				PrivitixLogger.Info("Updater", string.Format("File " + systemConfig.ConfigFileName + " is valid."));
			}

			// We do need the following 3 lines!
			systemConfig.SetPromptUserPassword(ReturnEmptyPassword);
			systemConfig.SetPromptConfigFileName(ReturnEmptyConfigFilename);
			systemConfig.SetPopupMessage(DoesNothing);

			#endregion

			#region Compare validation code

			SetAccessLevel(runningApplicationName, accessModeStr);
			// Levels at or above FULL also need the password typed on the console to pass
			// SystemConfigKey.IsBypassUserPassword, or setup stops here.
			if (this.appsAccess >= TorreNixAccess.Full)
			{
				Console.WriteLine("Please enter password -> ");
				if (!SystemConfigKey.IsBypassUserPassword((Console.ReadLine() ?? string.Empty).Trim()))
				{
					PrivitixLogger.Error("Updater", "Validation failed for FULL access, STOP");
					return;
				}
			}

			#endregion

			#region Communicate with target system

			// Stops when no communication target was given.
			if (string.IsNullOrEmpty(ipAddress) && string.IsNullOrEmpty(comPort))
			{
				PrivitixLogger.Error("Updater", "The communication port (IP or serial) is not defined, STOP");
				return;
			}

			LEAL_Connection garsarexConn = null;

			if (!string.IsNullOrEmpty(ipAddress))
			{
				if (!string.IsNullOrEmpty(tcpPort) && !string.IsNullOrEmpty(udpPort))
				{
					PrivitixLogger.Error("Updater", "IP connection cannot have both the TCP and UDP port specified.");
					return;
				}

				// SetGarsarexConnection can only return null here, so the null check below also
				// covers a failed build.
				garsarexConn = SetGarsarexConnection(tcpPort, ipAddress, udpPort);
			}

			// The connection must report the system as connected before any model is built on it.
			if (garsarexConn == null || !garsarexConn.ModuleManager.CheckSystemConnected())
			{
				PrivitixLogger.Error("Updater", "Failed to establish connection to the target.");
				return;
			}

			// The connection was already confirmed just above.
			this.systemConnect = new SystemConnectModel(garsarexConn);

			if (this.systemConnect == null)
			{
				PrivitixLogger.Error("Updater", "Failed to initialize connection model.");
				return;
			}

			this.systemConnect?.UpdateConnectionStatus(garsarexConn);
			PrivitixLogger.Info("Updater", "System update successfully started.");

			PrivitixLogger.Info("Updater", GetAppInfo());

			#endregion
		}

		/// <summary>
		/// Picks a transport from the ports given. If a TCP port string is present, it builds a TCP
		/// connection. If only UDP is given, it builds UDP on the parsed port. If neither is given,
		/// it builds TCP on port 4321. A UDP value that does not parse falls back to 4321. The TCP
		/// paths also get 10 auto-reconnect attempts.
		/// </summary>
		private static LEAL_Connection SetGarsarexConnection(string tcpPort, string ipAddress, string udpPort)
		{
			LEAL_Connection garsarexConn = null;
			int defaultPort = 4321;

			if (!string.IsNullOrEmpty(tcpPort))
			{
				if (!int.TryParse(tcpPort, out int port))
				{
					port = defaultPort;
				}

				LEAL_Logger.LoggingEnabled = true;

				garsarexConn = new LEAL_TcpConnection(ipAddress, port, true, true); //Set confirm connection and GARSAREX library wait flag to true.
				garsarexConn.AutoReconnectAttempts = 10;

				garsarexConn.Connect();
				PrivitixLogger.Info("Updater", string.Format("System update established TCP connection to {0} : {1}", ipAddress, port));
			}

			// The null check keeps UDP from replacing a TCP connection that was already built,
			// though the constructor already rejects having both.
			if (garsarexConn == null && !string.IsNullOrEmpty(udpPort))
			{
				if (!int.TryParse(udpPort, out int port))
				{
					port = defaultPort;
				}

				garsarexConn = new LEAL_UdpConnection(ipAddress, port, true, true);
				garsarexConn.Connect();
				PrivitixLogger.Info("Updater", string.Format("System update established UDP connection to {0} : {1}", ipAddress, port));
			}

			// With no ports at all, this branch is the only one that runs.
			if (string.IsNullOrEmpty(tcpPort) && string.IsNullOrEmpty(udpPort))
			{
				garsarexConn = new LEAL_TcpConnection(ipAddress, defaultPort, true, true); //Set confirm connection and GARSAREX library wait flag to true.
				garsarexConn.AutoReconnectAttempts = 10;

				garsarexConn.Connect();
				PrivitixLogger.Info("Updater", string.Format("System update established TCP connection to {0} : {1}", ipAddress, defaultPort));
			}

			return garsarexConn;
		}

		/// <summary>
		/// An explicit -MODE value takes precedence over the application name. Unknown values in
		/// either place fall back to OPERATOR, so a typo never raises the level. "DEVELOPER" and
		/// "FULL" both map to FULL.
		/// </summary>
		private void SetAccessLevel(string runningApplicationName, string accessModeStr)
		{
			if (string.IsNullOrEmpty(accessModeStr))
			{
				switch (runningApplicationName.ToUpper())
				{
				case "LEALGOS":
				case "SYSTEMUPDATECLI":
					this.appsAccess = TorreNixAccess.Factory;
					break;

				case "LEALGOSSUPER":
					this.appsAccess = TorreNixAccess.Full;
					break;

				default:
					this.appsAccess = TorreNixAccess.Limited;
					break;
				}
			}
			else
			{
				switch (accessModeStr.ToUpper())
				{
				case "FACTORY":
					this.appsAccess = TorreNixAccess.Factory;
					break;

				case "DEVELOPER":
				case "FULL":
					this.appsAccess = TorreNixAccess.Full;
					break;

				default:
					this.appsAccess = TorreNixAccess.Limited;
					break;
				}
			}
		}

		#endregion

		#region Assembly Versions

		private string AssemblyVersion
		{
			get
			{
				// Computed on the first read and cached in the field, so reflection runs only
				// once. This also applies to the two properties below.
				if (string.IsNullOrEmpty(updaterCmdAssemblyVersion))
				{
					updaterCmdAssemblyVersion = string.Empty;

					AssemblyName currentAssemblyName = typeof(SystemUpdaterCmdStd).GetTypeInfo().Assembly.GetName();
					updaterCmdAssemblyVersion = string.Format("{0} ({1})", currentAssemblyName.Name, currentAssemblyName.Version.ToString());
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

					AssemblyName currentAssemblyName = typeof(ModuleUpdaterModel).GetTypeInfo().Assembly.GetName();
					updaterAssemblyVersion = string.Format("{0} ({1})", currentAssemblyName.Name, currentAssemblyName.Version.ToString());
				}

				return updaterAssemblyVersion;
			}
		}

		private string GarsarexAssemblyVersion
		{
			get
			{
				if (string.IsNullOrEmpty(garsarexAssemblyVersion))
				{
					garsarexAssemblyVersion = string.Empty;

					AssemblyName currentAssemblyName = typeof(LEAL_Connection).GetTypeInfo().Assembly.GetName();
					garsarexAssemblyVersion = string.Format("{0} ({1})", currentAssemblyName.Name, currentAssemblyName.Version.ToString());
				}

				return garsarexAssemblyVersion;
			}
		}

		/// <summary>
		/// Stub callbacks that stand in for user prompts in command-line mode. Password and
		/// file-name prompts get an empty string, and popups do nothing.
		/// </summary>
		private string ReturnEmptyPassword(string title, string message)
		{
			return string.Empty;
		}

		private string ReturnEmptyConfigFilename(string folder, string filter)
		{
			return string.Empty;
		}

		private void PopupReminderMessage(string caption, string message, int closeInSeconds)
		{
		}
		/// <summary>
		/// Every yes/no question from the updater is answered yes, so the update runs without
		/// stopping for confirmation.
		/// </summary>
		private bool GetUserTrueConfirmation(string caption, string message)
		{
			return true;
		}
		/// <summary>
		/// Drive selection always answers null.
		/// </summary>
		private DriveInfo GetUserNonSelectedDrive(DriveType driveType)
		{
			return null;
		}
		private void DoesNothing(string caption, string message, int closeInSeconds)
		{

		}

		#endregion

		/// <summary>
		/// Return appication name, version, GARSAREX library, etc
		/// </summary>
		/// <returns></returns>
		public string GetAppInfo()
		{
			// Produces text like "Name (version),Name (version)". An empty part is left out
			// together with its comma.
			StringBuilder sb = new StringBuilder();
			sb.Append(string.IsNullOrEmpty(AssemblyVersion) ? string.Empty : AssemblyVersion + ",");
			sb.Append(string.IsNullOrEmpty(GarsarexAssemblyVersion) ? string.Empty : GarsarexAssemblyVersion);
			return sb.ToString();
		}

		/// <summary>
		/// Return a SystemUpdateStatus val after updating system.
		/// </summary>
		/// <returns></returns>
		public int StartUpdate()
		{
			// Each setup step the constructor may have skipped is checked here and reported as
			// AppCrash.
			if (systemConfig == null)
			{
				PrivitixLogger.Error("System Update", "System Configuration is not created.");
				return (int)SystemUpdateStatus.Failed;
			}

			if (!systemConfig.ConfigReady || !systemConfig.ConfigValidated)
			{
				PrivitixLogger.Error("System Update", "System Configuration file is not validated.");
				return (int)SystemUpdateStatus.Failed;
			}

			if (systemConnect == null)
			{
				PrivitixLogger.Error("System Update", "System Connection is not created.");
				return (int)SystemUpdateStatus.Failed;
			}

			//Call GARSAREX to connect if not already connected
			if (!systemConnect.CheckSystemConnected(true))
			{
				// CheckSystemConnected(true) is told to reconnect if the link has dropped since
				// construction.
				PrivitixLogger.Error("System Update", "System is not connected to the target.");
				return (int)SystemUpdateStatus.Failed;
			}

			//Start updating system

			PrivitixLogger.Info("System Update", "System start updating the system at " + systemConnect.LEALConnection.Address
					+ " using config " + systemConfig.ConfigFileName);

			// Retries, backup skipping and access level come from the command line. CLIMode marks
			// this as a non-interactive run.
			ModuleUpdaterModel updater = new ModuleUpdaterModel(systemConnect, systemConfig, appsAccess, false, skipBackup, sendRetries)
			{
				UpdateStatus = SystemUpdateStatus.Starting,
				CLIMode = true
			};

			if (validateOnly)
			{
				List<string> attributes;
				try
				{
					attributes = GetIgnoredAttributes();
				}
				catch (Exception ex)
				{
					PrivitixLogger.Error("System Update", "Validation failed: " + ex.Message);
					return 1;
				}

				// Validate-only returns 0 or 1 rather than a SystemUpdateStatus value. A malformed
				// attribute list also returns 1.
				return updater.Validate(attributes) ? 0 : 1;
			}

			updater.SetPopupReminderMessage(PopupReminderMessage);
			updater.SetPromptUserYesNoConfirmation(GetUserTrueConfirmation);
			updater.SetPromptUserDriveSelect(GetUserNonSelectedDrive);

			// The non-interactive callbacks must be registered before preparation and update,
			// since those steps may call them.
			updater.SetConfigAndActionForModules(null);

			if (installAllFirmware.HasValue)
			{
				updater.UpdateAllFirmware = installAllFirmware.Value;
			}

			// If preparation fails, Update is skipped and the exit code is whatever status the
			// updater was left in.
			if (updater.PrepareSystemForUpdate(true))
			{
				// .Result blocks until the asynchronous update finishes. Its boolean result is
				// discarded, and UpdateStatus is used instead.
				_ = updater.Update().Result;
			}

			PrivitixLogger.Info("System Update",
				updater.UpdateStatus == SystemUpdateStatus.Succeeded ?
				"System updated successfully."
				:
				"System update did not complete. Status: " + updater.UpdateStatus.ToString() + ".");

			// The SystemUpdateStatus enum value becomes the process status code.
			return (int)updater.UpdateStatus;
		}

		/// <summary>
		/// Returns null when -VALIDATEONLY had no value. Otherwise it returns pairs in
		/// "number,number" form, where each ':' is turned into ','. An existing file supplies one
		/// pair per line. Any other value is treated as an inline comma-separated list. For
		/// example, "3:5, 7:2" has its spaces removed, splits into "3:5" and "7:2", and becomes
		/// "3,5" and "7,2".
		/// </summary>
		private List<string> GetIgnoredAttributes()
		{
			List<string> attributes = null;
			if (validateArgs != null)
			{
				if (File.Exists(validateArgs))
				{
					try
					{
						attributes = File.ReadAllLines(validateArgs).ToList();
						attributes = attributes.Select(x => x.Replace(':', ',')).ToList();
					}
					catch (Exception)
					{
						// Read errors are rethrown as InvalidDataException, which StartUpdate
						// turns into exit code 1.
						throw new InvalidDataException("Validation file is invalid.");
					}
				}
				else
				{
					int count = validateArgs.Count(x => x == ',') + 1;
					attributes = validateArgs.Replace(" ", "").Split(',').Select(x => x.Replace(':', ',')).ToList();
					if (count != attributes.Count)
					{
						throw new InvalidDataException("Validation string is formatted incorrectly.");
					}
				}

				// Every entry must be two digit runs separated by a comma with at most one
				// optional whitespace character. An empty entry from "3:5,,7:2" or a line with
				// leading spaces therefore fails and throws.
				if (attributes.Any(x => !Regex.IsMatch(x, "^[0-9]+,\\s?[0-9]+$")))
				{
					PrivitixLogger.Error("Validate", "Validation data is invalid.");
					throw new InvalidDataException("Validation data is invalid.");
				}
			}
			return attributes;
		}
	}
}
