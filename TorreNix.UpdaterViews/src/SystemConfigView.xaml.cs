/*
 * Hosts the system configuration page. It binds to a SystemConfigViewModel, forwards that model's
 * change notifications, and hands it UI callbacks for password prompts, file name prompts and
 * popup messages. Callers load a configuration through Initialize or LoadConfigFile, can point the
 * view model at another file through PromptForFile, and release the view model with CloseView.
 * After CloseView, members that use the view model without a null check must not be called.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;

using DraveTec;
using DraveTec.CommonDefs;

using TorreNix.UpdaterModels;
using TorreNix.UpdaterViewModels;

using CyriDex;

namespace TorreNix.UpdaterViews
{
    /// <summary>
    /// Interaction logic for SystemConfigView.xaml
    /// </summary>
    public partial class SystemConfigView : UserControl, INotifyPropertyChanged, IPrivitixUserControlBase
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged(e.PropertyName);
        }

        public SystemConfigViewModel SystemConfigVM { get; private set; }
        public string SystemConfigurationInfo
        {
            get
            {
                // Falls back to fixed text when the constructor got no view model or CloseView has
                // cleared it.
                return SystemConfigVM?.SystemConfigurationInfo ??
                    "System configuration not loaded.";
            }
        }

        public SystemConfigView(SystemConfigViewModel viewModel)
        {
            InitializeComponent();

            SystemConfigVM = viewModel;

            if (null == SystemConfigVM)
            {
                PrivitixLogger.Error("Config View", "View Model not valid!");
                return;
            }

            this.DataContext = SystemConfigVM;          // very critical for binding all other text boxes
            SystemConfigVM.PropertyChanged += OnViewModelPropertyChanged;

            // Passed as callbacks, so the view model reaches the user through TorreNixControls'
            // dialogs.
            SystemConfigVM.SetPromptUserPassword(TorreNixControls.PromptUserPassword);
            SystemConfigVM.SetPromptConfigFileName(TorreNixControls.PromptFileName);
            SystemConfigVM.SetPopupMessage(TorreNixControls.PopupMessage);
        }

        public void Initialize()
        {
            // Loads only when no file name is set or the current configuration hasn't validated,
            // so calling it again after a good load does nothing; the first argument is false here
            // and true in LoadConfigFile.
            if (string.IsNullOrEmpty(SystemConfigVM?.ConfigFileName) || !SystemConfigVM.ConfigReadyAndValidated())
            {
                SystemConfigVM?.InitializeConfigFile(false, DraveTec.TorreNixAccess.Super);
            }
        }

        public void LoadConfigFile(DraveTec.TorreNixAccess access = DraveTec.TorreNixAccess.Super)
        {
            // Unlike Initialize, this always loads and does not guard against a null view model.
            SystemConfigVM.InitializeConfigFile(true, access);
            NotifyPropertyChanged("SystemConfig");
        }

        public void SetConfigFileName(string fileName)
        {
            SystemConfigVM?.SetConfigFileName(fileName);
        }

        public void Prepare()
        {
        }

        public void CloseView()
        {
            if (null != SystemConfigVM)
            {
                // Close runs before the reference is dropped, and a second CloseView does nothing.
                SystemConfigVM.Close();
                SystemConfigVM = null;
            }
        }
        public void OnDataGridSFPageListSelectedChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((null != DataGridSFPageList?.ItemsSource) && (0 < DataGridSFPageList.SelectedItems.Count))
            {
                if (DataGridSFPageList.SelectedItems[0] is ConfigSFPageInfo)
                {
                    SystemConfigVM.BuildFirmwareInfoList((ConfigSFPageInfo)DataGridSFPageList.SelectedItems[0]);
                }
                NotifyPropertyChanged("FirmwareInfos");
            }
        }

        public string DialogForConfigFilename()
        {
            // Starts in the folder of the current file, e.g. a config at C:\cfg\system.ini gives
            // C:\cfg, or in the application's base directory when no file is set.
            string initialDirectory = string.IsNullOrEmpty(SystemConfigVM.ConfigFileName) ?
                AppDomain.CurrentDomain.BaseDirectory : Path.GetDirectoryName(SystemConfigVM.ConfigFileName);
            string filter = "INI files (*.ini)|*.ini|LEGO files (*.lego)|*.lego|All files (*.*)|*.*";
            PrivitixLogger.Debug("Config View", "DialogForConfigFilename called");
            return TorreNixControls.PromptFileName(initialDirectory, filter);
        }

        public bool ConfigFileReadyAndValidated
        {
            get
            {
                return SystemConfigVM.ConfigReadyAndValidated();
            }
        }

        public void PromptForFile()
        {
            string fileName = DialogForConfigFilename();
            // An empty or null result leaves the current file name unchanged.
            if (!string.IsNullOrEmpty(fileName))
            {
                SetConfigFileName(fileName);
            }
        }
    }
}
