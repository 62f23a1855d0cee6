/*
 * Combines the configuration, connection and module-updater view models, which are public fields
 * the caller must assign before calling SetConfigFile or any Subscribe method, since those use
 * them directly. After subscribing, change events from the children are turned into three display
 * strings. ModuleUpdateStatus carries bootstrap, reset, mapping or file-status text,
 * SystemConnectionStatus mirrors the connection text, and SystemConfigurationInfo mirrors the
 * configuration text. The Notify methods change no state and only raise notifications for
 * listeners.
 */
using LEAL;
using DraveTec;
using System;
using System.ComponentModel;
using System.IO;

namespace TorreNix.UpdaterViewModels
{
    /// <summary>
    /// Provides methods, properties for accessing configuration, connection, module and different 
    /// operations leading up to the Widget module update process. 
    /// </summary>
    public class SystemUpdaterViewModel : DraveTec.BaseClasses.ViewModelBase
    {

        /// <summary>
        /// SystemConfiguration View Model object.
        /// </summary>
        public SystemConfigViewModel SystemConfigVM;

        /// <summary>
        /// SystemConnection View Model object.
        /// </summary>
        public SystemConnectViewModel SystemConnectVM;

        /// <summary>
        /// ModuleUpdater View Model object.
        /// </summary>
        public ModuleUpdaterViewModel ModuleUpdaterVM;

        #region UpdateStatus

        private string _moduleUpdateStatus;

        /// <summary>
        /// Assigning the current value again raises nothing, so a repeated status from the child
        /// view models does not trigger a redundant notification.
        /// </summary>
        public string ModuleUpdateStatus
        {
            get { return _moduleUpdateStatus; }
            set
            {
                if (value == _moduleUpdateStatus) 
                    return;

                _moduleUpdateStatus = value;
                RaisePropertyChanged("ModuleUpdateStatus");
            }
        }

        #endregion UpdateStatus

        #region Mons

        /// <summary>
        /// This starts as "Disconnected", the same text SystemConnectViewModel shows without a
        /// model, until the first connection change copies the real text.
        /// </summary>
        private string _systemConnectionStatus = "Disconnected";
        private string _systemConfigurationInfo = string.Empty;

        public string SystemConnectionStatus
        {
            get { return _systemConnectionStatus; }
            // Unlike ModuleUpdateStatus, this setter raises a notification on every assignment,
            // even when the value is the same.
            private set
            { 
                _systemConnectionStatus = value;
                RaisePropertyChanged("SystemConnectionStatus");
            }
        }

        public string SystemConfigurationInfo
        {
            get { return _systemConfigurationInfo; }
            private set
            {
                _systemConfigurationInfo = value;
                RaisePropertyChanged("SystemConfigurationInfo");
            }
        }

        #endregion Mons

        /// <summary>
        /// Checks to see if the configuration files directory exists.
        /// </summary>
        /// <returns>True if the directory exists otherwise false.</returns>
        public bool HasReleaseNote()
        {
            // Returns true only when the configuration view model is assigned, its directory is
            // non-empty and that directory exists on disk. Because of the short-circuit order,
            // Directory.Exists never receives a null or empty path.
            return (SystemConfigVM != null &&
                !string.IsNullOrEmpty(SystemConfigVM.ConfigDirectory) &&
                Directory.Exists(SystemConfigVM.ConfigDirectory));
        }

        /// <summary>
        /// Sets the module updater configuration file name.
        /// </summary>
        public void SetConfigFile(string cfgFile)
        {
            // A name that is empty or points to a file missing from disk is replaced by
            // string.Empty, so the configuration view model gets either an existing file or an
            // empty name.
            if (!string.IsNullOrEmpty(cfgFile) && File.Exists(cfgFile))
            {
                PrivitixLogger.Info("Updater View", "StartSystemUpdater with config file: " + cfgFile);
                SystemConfigVM.SetConfigFile(cfgFile);
            }
            else
            {
                SystemConfigVM.SetConfigFile(string.Empty);
            }
        }

        /// <summary>
        /// Subscribes to the System configuration file changed event so as to reset
        /// the system progress.
        /// </summary>
        public void SubscribeToSystemConfigFileChanged()
        {
            // The handler runs for every property change of SystemConfigVM, not only for a file
            // change.
            SystemConfigVM.PropertyChanged += OnSystemConfigVMSystemConfigChanged;
        }

        /// <summary>
        /// Updates the system configuration information when the configuration changes.
        /// </summary>
        private void OnSystemConfigVMSystemConfigChanged(object sender, EventArgs e)
        {
            // The whole info text is copied and SystemConfigurationInfo is raised on every
            // configuration property change.
            SystemConfigurationInfo = SystemConfigVM.SystemConfigurationInfo;
        }

        /// <summary>
        /// Subscribes to the System connection changed event.
        /// </summary>
        public void SubscribeToSystemConnectionChanged()
        {
            SystemConnectVM.PropertyChanged += OnSystemConnectVMPropertyChanged;
        }

        private void OnSystemConnectVMPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these names set a status message; every other name falls through to the
            // connection status refresh below.
            switch (e.PropertyName)
            {
                case "BootstrapCommand":
                    PrivitixLogger.Info("SystemUpdaterView", 
                                    SystemConnectVM.BootstrapCommand ? "Putting into bootstrap ..." : "Taking out of bootstrap ...");

                    // true gives "Putting into bootstrap ..." and false gives "Taking out of
                    // bootstrap ...", the same text as the log entry above.
                    ModuleUpdateStatus = SystemConnectVM.BootstrapCommand ? "Putting into bootstrap ..." : "Taking out of bootstrap ...";
                    break;

                case "BusAvailable":
                    // When the bus becomes available, any bootstrap message is cleared.
                    ModuleUpdateStatus = string.Empty;
                    break;
            }

            // This runs for every connection property change, whatever its name.
            SystemConnectionStatus = SystemConnectVM.SystemConnectionInfo;
        }

        /// <summary>
        /// Subscribes to the module status changed event.
        /// </summary>
        public void SubscribeToModuleStatusChanged()
        {
            ModuleUpdaterVM.PropertyChanged += OnModuleUpdaterVMPropertyChanged;
        }

        /// <summary>
        /// Updates the module update status when the module updater changes.
        /// </summary>
        private void OnModuleUpdaterVMPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "ModuleFileStatusText":
                    // While mapping is in progress, file status text is ignored so that
                    // "Mapping..." stays on screen.
                    if (SystemConnectVM.MappingInProgress)
                        return;
                    // A null ModuleUpdaterVM gives an empty status instead of throwing.
                    ModuleUpdateStatus = (ModuleUpdaterVM == null) ? string.Empty : ModuleUpdaterVM.ModuleFileStatusText;

                    break;

                case "ResetInProgress":
                    PrivitixLogger.Debug("SystemUpdaterView", "ResetInProgress");

                    // The flag value is read from SystemConnectVM, not from the sender of this
                    // event: true shows "Resetting connection..." and false clears the status.
                    ModuleUpdateStatus = SystemConnectVM.ResetInProgress ? "Resetting connection..." : string.Empty;

                    break;

                case "MappingInProgress":
                    PrivitixLogger.Debug("SystemUpdaterView", "MappingInProgress");

                    // As above, the flag is read from SystemConnectVM: true shows "Mapping..." and
                    // false clears the status.
                    ModuleUpdateStatus = SystemConnectVM.MappingInProgress ? "Mapping..." : string.Empty;

                    break;
            }
        }

        /// <summary>
        /// Notifies that the module updater system connection status changed.
        /// </summary>
        /// <param name="connection">The LEAL connection object</param>
        public void NotifySystemConnection(LEAL_Connection connection)
        {
            // Only raises a SystemConnectStatus notification so listeners can query again; the
            // connection argument is not read.
            RaisePropertyChanged("SystemConnectStatus");
        }

        /// <summary>
        /// Notifies that the module updater system connection is established.
        /// </summary>
        /// <param name="connection">The LEAL connection object</param>
        public void NotifySystemConnected(LEAL_Connection connection)
        { 
            // Raises the same notification name as NotifySystemConnection, so listeners cannot
            // tell the two calls apart.
            RaisePropertyChanged("SystemConnectStatus");

        }


        /// <summary>
        /// Notifies the module updater configuration file ready for updates.
        /// </summary>
        /// <param name="connection">The LEAL connection object</param>
        public void NotifyConfigFilename(LEAL_Connection connection)
        {
            // Raises SystemConfigStatus and changes no state; the connection argument is not read.
            RaisePropertyChanged("SystemConfigStatus");

        }
    }
}
