using TorreNix.UpdaterModels;
using TorreNix.UpdaterViewModels;
using DraveTec;
using CyriDex;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using SydeRen;

namespace TorreNix.UpdaterViews
{
    /// <summary>
    /// View class for manipulating INI file and configuration
    /// </summary>
    public partial class SystemConfigView : UserControl, INotifyPropertyChanged, IPrivitixUserControlBase
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notify attached ViewModel when a event property is changed
        /// </summary>
        /// <param name="propertyName"></param>
        public void NotifyPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Re-publish the view model property changed 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.NotifyPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Internal data variable, accessed locally by private members, and Set by public SetConfigFileName
        /// </summary>
        public SystemConfigViewModel SystemConfigVM { get; private set; }

        /// <summary>
        /// Property that mirrors the public data variables from the systemConfigVM
        /// </summary>
        public SystemConfigModel SystemConfig { get { return this.SystemConfigVM?.SystemConfig; } }

        /// <summary>
        /// Public property returns the file name of the configuration file
        /// </summary>
        public string ConfigFileName { get { return this.SystemConfig?.ConfigFileName; } }

        /// <summary>
        /// Public property mirrors systemConfigVM data variable. True if updater configuration INI is read successfully 
        /// </summary>
        public bool ConfigReady { get { return this.SystemConfig?.ConfigReady ?? false; } }

        /// <summary>
        /// Public property mirrors public view model tag indicating the update system configuration is validated
        /// </summary>
        public bool ConfigValidated { get { return this.SystemConfig?.ConfigValidated ?? false; } }

        /// <summary>
        /// Public property mirrors public view model tag showing latest updater INI info.
        /// </summary>
        public string SystemConfigurationInfo
        {
            get
            {
                return this.SystemConfigVM?.SystemConfig?.SystemConfigurationInfo ?? "System configuration not loaded.";
            }
        }

        #region Constructors
        /// <summary>
        /// Constructor of SystemConfigView
        /// </summary>
        /// <param name="configFileName">Optional parameter specifying the initial configuration file name</param>
        public SystemConfigView(string configFileName)
        {
            InitializeComponent();

            this.SystemConfigVM = new SystemConfigViewModel(configFileName);
            if (this.SystemConfigVM == null)
            {
                PrivitixLogger.Error("Config View", "System config failed to create its own view model, exit here");
                return;
            }

            // Set attached DataContext of this window to the ViewModel
            this.DataContext = this.SystemConfigVM;

            // Listen to ViewModel property changes and re-publish, by NotifyPropertyChanged events in the SystemConfigView
            this.SystemConfigVM.PropertyChanged += OnViewModelPropertyChanged;

            // Set models popup handle
            this.SystemConfigVM.SetPromptUserPassword(TorreNixControls.PromptUserPassword);
            this.SystemConfigVM.SetPromptConfigFileName(TorreNixControls.PromptFileName);
            this.SystemConfigVM.SetPopupMessage(TorreNixControls.PopupMessage);

            if (string.IsNullOrEmpty(this.SystemConfigVM?.SystemConfig?.ConfigFileName)
                || !this.SystemConfigVM.ConfigReadyAndValidated())
            {
                this.SystemConfigVM.InitializeConfigFile(false);
            }
        }

        /// <summary>
        /// Initialize the view model using the existing configFileName, with data loaded
        /// Tigger NotifyPropertyChanged for all View bindings of SystemConfigVM
        /// </summary>
        /// <param name="access">access level used when loading the INI content</param>
        public void LoadConfigFile(TorreNixAccess access = TorreNixAccess.OperatorGuest)
        {
            this.SystemConfigVM.InitializeConfigFile(true, access);
            this.NotifyPropertyChanged(nameof(SystemConfig));
        }

        /// <summary>
        /// SetConfigFileName, without loading it
        /// </summary>
        /// <param name="fileName"></param>
        public void SetConfigFileName(string fileName)
        {
            this.SystemConfigVM?.SetConfigFileName(fileName);
        }


        /// <summary>
        /// IPrivitixUserControlBase interface
        /// </summary>
        public void Prepare()
        {
        }

        /// <summary>
        /// IPrivitixUserControlBase interface
        /// </summary>
        public void CloseView()
        {
            if (this.SystemConfigVM != null)
            {
                this.SystemConfigVM.Close();
                this.SystemConfigVM = null;
            }
        }
        #endregion


        /// <summary>
        /// For data grid listing of SFPages it will show the SFPage configure status
        /// When a mane is selected, the detailed info is dispalyed in a channel setting
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void OnDataGridSFPageListSelectedChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.DataGridSFPageList?.ItemsSource != null &&
                0 < this.DataGridSFPageList.SelectedItems.Count)
            {
                // Build the first selected SFPage, only the 1st one since multi-selection is not allowed in UI
                if (this.DataGridSFPageList.SelectedItems[0] is ConfigSFPageInfo)
                {
                    this.SystemConfigVM.SystemConfig?.BuildSFPageFwInfos(
                        (ConfigSFPageInfo)this.DataGridSFPageList.SelectedItems[0]);
                }

                // Update binding which moved channel combo box and config list to proper location
                // where the control is shared and is bound to different SFPage memory
                NotifyPropertyChanged("FirmwareInfos");
            }
        }


        /// <summary>
        /// Open a file browser dialog to select a system configuation (.INI) file
        /// </summary>
        /// <returns>file name selected or empty</returns>
        public string DialogForConfigFilename()
        {
            string iniPathName = (string.IsNullOrEmpty(this.ConfigFileName)) ?
                AppDomain.CurrentDomain.BaseDirectory : Path.GetDirectoryName(this.ConfigFileName);

            string iniFilter = "INI files (*.ini)|*.ini|LEGO files (*.lego)|*.lego|All files (*.*)|*.*";

            PrivitixLogger.Debug("Config View", "DialogForConfigFilename called");
            return TorreNixControls.PromptFileName(iniPathName, iniFilter);
        }

        /// <summary>
        /// Public function indicates the config file is ready and validated
        /// </summary>
        public bool ConfigFileReadyAndValidated => this.SystemConfigVM.ConfigReadyAndValidated();

        #region ButtonClickPromptHanders
        /// <summary>
        /// Prompt user a file name to open
        /// </summary>
        public void PromptForFile()
        {
            string fileName = this.DialogForConfigFilename();

            // Update weld set file name in ViewModel only, do not load
            if (!string.IsNullOrEmpty(fileName))
            {
                this.SetConfigFileName(fileName);
            }
        }
        #endregion
    }
}
