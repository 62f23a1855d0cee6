/*
 * Wraps a SystemConfigModel created in the constructor and passes its configuration state to the
 * view through null-conditional properties, so every getter returns null or false once Close has
 * released the model. Property changes raised by the model are re-raised here under the same
 * names, which keeps bindings on these properties current. Callers hand over the prompt and popup
 * delegates, then call InitializeConfigFile or SetConfigFile to locate, read and validate the
 * file, and ConfigReadyAndValidated then reports the result. Close should come last, because
 * SetConfigFile and BuildFirmwareInfoList use the model without a null check.
 */
using LEAL;
using TorreNix.UpdaterModels;
using DraveTec;
using System.Collections.ObjectModel;

namespace TorreNix.UpdaterViewModels
{
    /// <summary>
    /// Provides methods, properties for accessing and modifying Widget Module update files in the 
    /// weld machine upgrade configuration file.
    /// </summary>
    public class SystemConfigViewModel : DraveTec.BaseClasses.ViewModelBase
    {
        /// <summary>
        /// Gets the system configuration model.
        /// </summary>
        public SystemConfigModel SystemConfig { get; private set; }

        /// <summary>
        /// Gets the module updater configuration file name.
        /// </summary>
        public string ConfigFileName => SystemConfig?.ConfigFileName;

        /// <summary>
        /// Gets the file configuration.
        /// </summary>
        public PrivitixFileConfig FileConfig => SystemConfig?.FileConfig;

        /// <summary>
        /// Gets the flag indicating that the configuration file is ready for update.
        /// </summary>
        public bool ConfigReady => SystemConfig?.ConfigReady ?? false;

        /// <summary>
        /// Gets the flag indicating whether the configuration file is validated.
        /// </summary>
        public bool ConfigValidated => SystemConfig?.ConfigValidated ?? false;

        /// <summary>
        /// Gets the system configuration information.
        /// </summary>
        public string SystemConfigurationInfo => SystemConfig?.SystemConfigurationInfo;

        /// <summary>
        /// Gets the configuration directory.
        /// </summary>
        public string ConfigDirectory => SystemConfig?.ConfigDirectory;

        /// <summary>
        /// Gets the firmware information for the SF page.
        /// </summary>
        public ObservableCollection<SydeRen.PrivitixFirmwareInfo> FirmwareInfos => SystemConfig?.FirmwareInfos;

        /// <summary>
        /// Gets the list of SF page info.
        /// </summary>
        public ObservableCollection<ConfigSFPageInfo> SFPageInfos => SystemConfig?.SFPageInfos;

        /// <summary>
        /// Initializes the configuration file.
        /// </summary>
        /// <param name="reload">Whether the configuration file is reloaded.</param>
        /// <param name="access">The access level.</param>
        public void InitializeConfigFile(bool reload = false, TorreNixAccess access = TorreNixAccess.None)
        {
            // Passes the reload flag and access level to the model unchanged, with defaults of
            // false and Unknown; after Close this does nothing.
            SystemConfig?.LocateAndValidateConfigFile(reload, access);
        }

        /// <summary>
        /// Sets the module updater configuration file name.
        /// </summary>
        /// <param name="fileName">The configuration file name that contains information for 
        /// module updates.</param>
        public void SetConfigFileName(string fileName)
        {
            // Makes the same call as SetConfigFile with the second argument fixed to false, but
            // the null-conditional lets it do nothing after Close instead of throwing.
            SystemConfig?.ReadAndValidateConfigFile(fileName, false);
        }

        /// <summary>
        /// Sets the methods to get the user password.
        /// </summary>
        /// <param name="getUserPassword">The method to get the user password.</param>
        public void SetPromptUserPassword(GetUserPassword getUserPassword)
        {
            // The delegate is handed to the model, and a call made after Close is dropped without
            // effect.
            SystemConfig?.SetPromptUserPassword(getUserPassword);
        }

        /// <summary>
        /// Sets the methods to find the configuration file name.
        /// </summary>
        /// <param name="findConfigFileName">The method to find the configuration file name.</param>
        public void SetPromptConfigFileName(GetConfigFileName findConfigFileName)
        {
            SystemConfig?.SetPromptConfigFileName(findConfigFileName);
        }

        /// <summary>
        /// Sets the methods to show a popup message.
        /// </summary>
        /// <param name="popupMessage">The method to show a popup message.</param>
        public void SetPopupMessage(PopupMessage popupMessage)
        {
            SystemConfig?.SetPopupMessage(popupMessage);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemConfigViewModel"/> class.
        /// </summary>
        public SystemConfigViewModel()
        {
            // The model exists from construction until Close, so before Close the pass-through
            // properties read live model state.
            SystemConfig = new SystemConfigModel();

            // This subscription is the only path by which model changes reach bindings on this
            // view model.
            SystemConfig.PropertyChanged += SystemConfigPropertyChanged;
        }

        /// <summary>
        /// Sets the module updater configuration file name.
        /// </summary>
        /// <param name="configFileName">The configuration file name.</param>
        public void SetConfigFile(string configFileName)
        {
            // There is no null check, so calling this after Close throws a NullReferenceException.
            SystemConfig.ReadAndValidateConfigFile(configFileName, false);
        }

        /// <summary>
        /// Close the view.
        /// </summary>
        public void Close()
        {
            if (SystemConfig != null)
            {
                // The model is closed before the reference is cleared, so the model's own Close
                // still runs on a valid object.
                SystemConfig.Close();
                // Clearing the reference makes every pass-through getter fall back to null or
                // false.
                SystemConfig = null;
            }
        }

        /// <summary>
        /// Determines whether the configuration is ready and validated.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if the specified configuration is ready and validated; otherwise, <c>false</c>.
        /// </returns>
        public bool ConfigReadyAndValidated()
        {
            // After Close this reports false rather than throwing.
            if (SystemConfig == null)
                return false;

            // Both flags must hold: a file that is ready but not yet validated gives false.
            return (SystemConfig.ConfigReady && SystemConfig.ConfigValidated);
        }

        /// <summary>
        /// Builds the firmware information list for the SF page.
        /// </summary>
        /// <param name="sfInfo">The configuration SF page information.</param>
        public void BuildFirmwareInfoList(ConfigSFPageInfo sfInfo)
        {
            // Requires that Close has not run, since the model is used without a null check.
            SystemConfig.BuildSFPageFwInfos(sfInfo);
        }

        /// <summary>
        /// Handles the PropertyChanged event of the SystemConfig control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void SystemConfigPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A null or empty name is the INotifyPropertyChanged signal for "all properties
            // changed", and it is dropped here rather than forwarded.
            if (string.IsNullOrEmpty(e.PropertyName))
                return;

            // The change is re-raised under the model's name, so it refreshes a binding here only
            // when that name matches a property above, such as ConfigReady.
            RaisePropertyChanged(e.PropertyName);
        }
    }
}
