/*
 * Hosts the tabbed system updater: it creates the configuration, connection, module updater and
 * misc child views, puts them into the tab panels, and listens to their PropertyChanged events.
 * StartSystemUpdater reads the command-line options and builds the views in a fixed order: config
 * first, then connection, then module updater and misc, because the module updater view model is
 * built from the config and connection view models. Nearly every child event and command then ends
 * in DisplayTabs. DisplayTabs looks at config readiness, connection state and update status to
 * choose the active tab, to create a module updater if none exists, or to close the window in auto
 * mode. The Backup, Restore, Display Content and Config Detail views are opened from context-menu
 * commands; each remembers the tab it was opened from and returns to it when done. The access
 * level decides which tabs a user can see and enable.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Reflection;


using LEAL;
using LEALSerial;


using CyriDex;
using DraveTec;
using DraveTec.CommonDefs;
using TorreNix.UpdaterModels;
using TorreNix.UpdaterViewModels;
using DraveTecUI;
using System.Collections.ObjectModel;

namespace TorreNix.UpdaterViews
{
    /// <summary>
    /// Interaction logic for SystemUpdaterView.xaml
    /// </summary>
    public partial class SystemUpdaterView : UserControl, INotifyPropertyChanged, IPrivitixWeldAppBase
    {
        #region Private Data


        /// <summary>
        /// Static, so every instance of this control shares one lock; it guards the setting of
        /// name, access, auto flag and tab visibility in the public constructor.
        /// </summary>
        private static readonly object _singletonLock = new object();
        /// <summary>
        /// Holds the LEAL assembly name and version text; LealAssemblyVersion fills it on first
        /// read and returns the same text afterwards.
        /// </summary>
        private string lealAssemblyVersion;

        private string AppName;
        /// <summary>
        /// Compared with Full by the SetTab helpers to gate tabs, checked for
        /// Factory before an update starts by itself and before the Print Labels and Step
        /// Mode menu items are added, and passed to the module updater.
        /// </summary>
        private TorreNixAccess AppAccess;
        /// <summary>
        /// Child views are null until their Start method creates them; Stop closes several of them
        /// and sets them back to null, which is why the handlers and commands test for null before
        /// using them.
        /// </summary>
        private SystemConnectView systemConnectView;
        private SystemConfigView systemConfigView;
        private ModuleUpdaterView moduleUpdaterView;
        private UpdaterMiscView updaterMiscView;
        private BackupWeldSetView backupWeldSetView;
        private RestoreWeldSetView restoreWeldSetView;

        /// <summary>
        /// Only the -AUTO or /AUTO option sets this to true. When it is true, DisplayTabs closes
        /// the window when a run ends or the connection is missing, and with factory access an
        /// update starts as soon as the module updater reports it is ready.
        /// </summary>
        private bool autoProcess = false;
        /// <summary>
        /// Three states so that the first of -ALL or -UPDATESONLY wins: each flag writes only while
        /// this is still null, so "-all -updatesonly" gives true. StartSystemUpdater turns a
        /// remaining null into false.
        /// </summary>
        private bool? installAllFirmware = null;

        private DisplayContentView displayContentView;
        private ShowConfigDetailView showConfigDetailView;
        private TransitionView transitionView;
        #region Commands
        /// <summary>
        /// Each command is built by its property on first read and cached here, so bindings and
        /// menu items always get the same instance.
        /// </summary>
        private ExecutableCommand changeConnectionCmd = null;
        private ExecutableCommand factoryContinueCmd = null;

        private ExecutableCommand displayConfigFileCmd = null;
        private ExecutableCommand showConfigDetailCmd = null;
        private ExecutableCommand changeConfigFileCmd = null;
        private ExecutableCommand setStaticIpAddressCmd = null;
        private ExecutableCommand backupWeldSetCmd = null;
        private ExecutableCommand restoreWeldSetCmd = null;
        private ExecutableCommand printLabelsCmd = null;
        #endregion Commands
        private bool isClosing = false; // to prevent the window be closed multiple times in auto mode


        #endregion Private Data

        #region Constructor
        /// <summary>
        /// Holds the child view models; the Start methods assign its SystemConfigVM,
        /// SystemConnectVM and ModuleUpdaterVM, and it also serves as this control's DataContext
        /// for bindings.
        /// </summary>
        readonly SystemUpdaterViewModel SystemUpdaterVM;

        /// <summary>
        /// This constructor only creates the view model and sets the data context; name, access,
        /// panel width and tab visibility keep their defaults.
        /// </summary>
        private SystemUpdaterView()
        {
            InitializeComponent();

            SystemUpdaterVM = new
                SystemUpdaterViewModel();

            this.DataContext = SystemUpdaterVM;
        }
        #endregion Constructor

        #region Public Methods

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Relays child changes to listeners on this control; by the INotifyPropertyChanged
        /// convention, the default empty name tells them that all properties may have changed.
        /// </summary>
        public void NotifyPropertyChanged(String propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// System config view property changed event handler.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">PropertyChange event args</param>
        private void OnSystemConfigViewPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A new config can start the module updater when the connection is already up and none
            // exists yet. Tabs are then recomputed, and SetForAccessLevel runs last so that it
            // applies to the module updater as it stands after that.
            switch (e.PropertyName)
            {
                case "SystemConfig":
                    if (moduleUpdaterView == null && systemConnectView != null && systemConnectView.Connected)
                        moduleUpdaterView = StartModuleUpdater(systemConnectView, systemConfigView);

                    NotifyPropertyChanged("SystemConfigurationInfo");
                    DisplayTabs();

                    moduleUpdaterView?.SetForAccessLevel();
                    break;

                // Firmware information is forwarded under the same property name to this control's
                // own listeners.
                case "FirmwareInfos":
                    NotifyPropertyChanged(e.PropertyName);
                    break;

                default:
                    break;

            }
        }

        /// <summary>
        /// System connect view property changed event handler.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">PropertyChange event args</param>
        private void OnSystemConnectViewPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // All three connection events share one branch. A module updater starts here only if
            // the connection is up, none exists, the config view exists and its file is ready and
            // validated.
            switch (e.PropertyName)
            {
                case "SystemConnect":
                case "LEALConnection":
                case "SystemIPAddressChanged":
                    if (systemConnectView != null
                        && systemConnectView.Connected
                        && moduleUpdaterView == null
                        && systemConfigView != null)
                        if (systemConfigView.ConfigFileReadyAndValidated)
                            moduleUpdaterView = StartModuleUpdater(systemConnectView, systemConfigView);

                    NotifyPropertyChanged("SystemConnectionInfo");

                    // A change of IP address alone leaves the selected tab where it is; the other
                    // connection events recompute the tabs.
                    if (e.PropertyName != "SystemIPAddressChanged")
                        DisplayTabs();
                    break;
                default:
                    break;

            }
        }

        /// <summary>
        /// Updater misc view property changed event handler.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">PropertyChange event args</param>
        private void OnUpdaterMiscViewPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Requests from the misc view. Both restart variants first reset the connection or
            // reload the config, then restart any module updater so that it uses the new state,
            // and recompute the tabs last.
            switch (e.PropertyName)
            {
                case "ConnectRestart":
                    if (systemConnectView != null)
                    {
                        systemConnectView.Restart();
                        moduleUpdaterView?.Restart();
                    }
                    DisplayTabs();
                    break;

                case "ConfigRestart":
                    if (systemConfigView != null)
                    {
                        systemConfigView.LoadConfigFile(AppAccess);
                        moduleUpdaterView?.Restart();
                    }
                    DisplayTabs();

                    break;

                // Unlike ConnectRestart, this reconnects the existing connection view rather than
                // restarting it, then restarts the module updater.
                case "FactoryContinue":
                    PrivitixLogger.Debug("FactoryContinue", "Reconnect");
                    if (systemConnectView != null)
                    {
                        systemConnectView.Reconnect();
                        moduleUpdaterView?.Restart();
                    }
                    DisplayTabs();

                    break;
                // GetWindow returns null when the control is not hosted in a window, so the close
                // is skipped in that case.
                case "FinishSystemUpdate":
                    Window appWindow = Window.GetWindow(this);
                    appWindow?.Close();
                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// DisplayContent file view property changed event handler.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">PropertyChange event args</param>
        private void OnDisplayContentViewPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Returns to the tab that was selected when the content view was opened; with no
            // remembered tab, DisplayTabs picks one from the current state.
            switch (e.PropertyName)
            {
                case "DoneDisplayContent":
                    if (displayContentView.PreviousTabItem != null)
                    {
                        displayContentView.PreviousTabItem.Focus();
                        displayContentView.PreviousTabItem.IsSelected = true;
                    }
                    else
                        DisplayTabs();
                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// BackupWeldSet view property changed event handler.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">PropertyChange event args</param>
        private void OnBackupWeldSetViewPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Same return-to-previous-tab rule as the content view: go back to the tab the backup
            // was opened from, or let DisplayTabs decide.
            switch (e.PropertyName)
            {
                case "DoneBackupWeldSet":
                    if (backupWeldSetView?.PreviousTabItem != null)
                    {
                        backupWeldSetView.PreviousTabItem.Focus();
                        backupWeldSetView.PreviousTabItem.IsSelected = true;
                    }
                    else
                        DisplayTabs();
                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// RestoreWeldSet view property changed event handler.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">PropertyChange event args</param>
        private void OnRestoreWeldSetViewPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Goes back to the tab the restore was opened from, or falls back to DisplayTabs when
            // no tab was remembered.
            switch (e.PropertyName)
            {
                case "DoneRestoreWeldSet":
                    if (restoreWeldSetView?.PreviousTabItem != null)
                    {
                        restoreWeldSetView.PreviousTabItem.Focus();
                        restoreWeldSetView.PreviousTabItem.IsSelected = true;
                    }
                    else
                        DisplayTabs();
                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// ShowConfigDetail view property changed event handler.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">PropertyChange event args</param>
        private void OnShowConfigDetailViePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Goes back to the tab the config detail was opened from, or falls back to DisplayTabs
            // when no tab was remembered.
            switch (e.PropertyName)
            {
                case "DoneShowConfigDetail":
                    if (showConfigDetailView?.PreviousTabItem != null)
                    {
                        showConfigDetailView.PreviousTabItem.Focus();
                        showConfigDetailView.PreviousTabItem.IsSelected = true;
                    }
                    else
                        DisplayTabs();
                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// OnModuleUpdaterView incoking property changed event handler.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">PropertyChange event args</param>
        private void OnModuleUpdaterViewPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // In auto mode with factory access the update is started without any user action as
            // soon as the module updater reports ready; in every other case the event is ignored
            // and the user starts the update.
            switch (e.PropertyName)
            {
                case "ModuleUpdateReady":
                    if (this.autoProcess == true
                        && AppAccess == TorreNixAccess.Factory)
                    {
                        moduleUpdaterView?.ModuleUpdaterVM.UpdateCommand_Executed();
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Asks the system updater view model whether a release note is available.
        /// </summary>
        public Boolean HasReleaseNote()
        {
            return SystemUpdaterVM.HasReleaseNote();
        }

        /// <summary>
        /// Displays release note, if present, for current update stage.
        /// </summary>
        public void DisplayReleaseNote()
        {
            // Nothing is shown, not even a message, when the view model reports no release note.
            if (SystemUpdaterVM.HasReleaseNote() == false)
                return;

            ObservableCollection<PrivitixWeldReleaseNote> releaseNoteFiles = new ObservableCollection<PrivitixWeldReleaseNote>();

            // With no LEAL connection or no module updater, release notes are matched from files
            // in the config directory; otherwise the module updater supplies the list.
            if (SystemUpdaterVM.SystemConnectVM.LEALConnected == false || SystemUpdaterVM.ModuleUpdaterVM == null)
            {
                // The .doc files are the note documents; the .sav files are parameter files,
                // matched by exact file name to the ParamFile of each SF page.
                string[] configFiles = Directory.GetFiles(
                    SystemUpdaterVM.SystemConfigVM.ConfigDirectory, "*.doc");

                string[] paramFiles = Directory.GetFiles(
                    SystemUpdaterVM.SystemConfigVM.ConfigDirectory, "*.sav");

                // With no .doc files the method returns silently, without the "Not Ready" popup
                // shown further down.
                if (configFiles.Length == 0)
                    return;

                string FileNameWOExt = string.Empty;

                // Each SF page that names a parameter file needs that file in the config
                // directory; if it is absent, a message box names it and the page is skipped.
                foreach (ConfigSFPageInfo pageInfo in SystemUpdaterVM.SystemConfigVM.SFPageInfos)
                {
                    string param = pageInfo.ParamFile;
                    if (param != null)
                    {
                        if (!File.Exists(SystemUpdaterVM.SystemConfigVM.ConfigDirectory + @"\" + param))
                            MessageBox.Show( "" + param + " not found");
                        else
                        {
                            // find corresponding config file
                            foreach (string configFile in configFiles)
                            {
                                // Documents whose names start with "~" are never matched.
                                if (Path.GetFileNameWithoutExtension(configFile).StartsWith("~") == false)
                                {
                                    foreach (string paramFile in paramFiles)
                                    {
                                        if (Path.GetFileName(paramFile).Equals(param) == true)
                                        {
                                            // Product and version come from fixed byte ranges of
                                            // the parameter file: 64 bytes from offset 134 and 64
                                            // bytes from offset 70, decoded as UTF-8 and cut at
                                            // the first NUL. The file must be long enough, or the
                                            // exception leaves this method.
                                            byte[] fileBytes = File.ReadAllBytes(paramFile);

                                            // extract product and version
                                            string product = Encoding.UTF8.GetString(fileBytes, 134, 64);
                                            product = product.Split('\0')[0];

                                            string version = Encoding.UTF8.GetString(fileBytes, 70, 64);
                                            version = version.Split('\0')[0];

                                            string FileName = Path.GetFileNameWithoutExtension(configFile);

                                            // A document matches when its name contains the first
                                            // six characters of the version, so the version needs
                                            // at least six characters, and a shorter one matches
                                            // no document. For example, a version
                                            // "AB1234x" gives "AB1234", which matches
                                            // "Notes_AB1234". FileNameWOExt keeps the last name
                                            // added, so the same document is not added twice in a
                                            // row.
                                            if (version.Length >= 6 && FileName.Contains(version.Substring(0, 6)) && !FileName.Equals(FileNameWOExt))
                                            {
                                                releaseNoteFiles.Add(new PrivitixWeldReleaseNote()
                                                {
                                                    Product = product,
                                                    Software = version,
                                                    ConfigFile = configFile
                                                });
                                                FileNameWOExt = FileName;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
                releaseNoteFiles = SystemUpdaterVM.ModuleUpdaterVM.GetReleaseNoteFiles();

            // Both the file path and the module updater path end here; an empty list gives a popup
            // instead of an empty dialog.
            if (releaseNoteFiles.Count == 0)
            {
                TorreNixControls.PopupMessage("Not Ready", "No release note found for the current update stage");
                return;
            }
            // The dialog is modal, so this method returns only after the user closes it.
            ReleaseNoteDisplay dialog = new ReleaseNoteDisplay(releaseNoteFiles);
            dialog.ShowDialog();
        }   // END void DisplayReleaseNote()


        private string LealAssemblyVersion
        {
            get
            {
                // Built from the assembly that holds LEAL_Connection, as "<assembly name> version
                // <version>". Once built the text is never empty, so the reflection runs only on
                // the first read.
                if (String.IsNullOrEmpty(lealAssemblyVersion))
                {
                    lealAssemblyVersion = String.Empty;

                    // find the assembly version of loaded LEAL.dll
                    AssemblyName assem_name = (typeof(LEAL_Connection).Assembly).GetName();
                    lealAssemblyVersion = String.Format("{0} version {1}", 
                        assem_name.Name, assem_name.Version);
                }

                return lealAssemblyVersion;
            }
        }

        public string GetAppInfo()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                sb.Append(AppName);
                sb.Append(" Version ");
                if (Application.Current.MainWindow != null)
                    sb.Append(Application.Current.MainWindow.GetType().Assembly.GetName().Version);
                sb.Append(System.Environment.NewLine);

                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                sb.Append(((AssemblyCopyrightAttribute)attributes[0]).Copyright);
                sb.Append(System.Environment.NewLine);
                sb.Append(System.Environment.NewLine);

                if (!String.IsNullOrEmpty(LealAssemblyVersion))
                    sb.Append(LealAssemblyVersion);
                sb.Append(System.Environment.NewLine);
            }
            catch
            {
            }

            return sb.ToString();
        }

        /// <summary>
        /// Entry point for the app host; the bool result of StartSystemUpdater is discarded here.
        /// </summary>
        public void Start(string[] updateParams = null)
        {
            StartSystemUpdater(updateParams);
        }

        /// <summary>
        /// Closes each child view that exists and sets its field to null in a fixed order, so
        /// handlers that run later find null and do nothing.
        /// </summary>
        public void Stop()
        {

            if (transitionView != null)
            {
                transitionView.CloseView();
                transitionView = null;
            }

            if (displayContentView != null)
            {
                displayContentView.CloseView();
                displayContentView = null;
            }
            if (updaterMiscView != null)
            {
                updaterMiscView.CloseView();
                updaterMiscView = null;
            }
            if (moduleUpdaterView != null)
            {
                moduleUpdaterView.CloseView();
                moduleUpdaterView = null;
            }
            if (systemConnectView != null)
            {
                systemConnectView.CloseView();
                systemConnectView = null;
            }
            if (systemConfigView != null)
            {
                systemConfigView.CloseView();
                systemConfigView = null;
            }
            backupWeldSetView = null;
            restoreWeldSetView = null;
            showConfigDetailView = null;
            // All panels are emptied so the tab control no longer holds any child views after
            // Stop.
            TabPnlModuleUpdater.Children.Clear();
            TabPnlConnection.Children.Clear();
            TabPnlConfiguration.Children.Clear();
            TabPnlUpdaterMisc.Children.Clear();
            TabPnlDisplayContent.Children.Clear();
            TabPnlShowConfigDetail.Children.Clear();
            TabPnlBackupRestore.Children.Clear();
            TabPnlBackupWeldSet.Children.Clear();
            TabPnlRestoreWeldSet.Children.Clear();
            TabPnlTransition.Children.Clear();
        }

        /// <summary>
        /// Maps the updater state to an integer: 1 when no module updater exists, 2 when it
        /// requires a restart, otherwise the numeric value of UpdaterStatus.
        /// </summary>
        public int GetAppStatus()
        {
            int appStatus;

            if (SystemUpdaterVM.ModuleUpdaterVM == null)
                appStatus = 1;
            else if (SystemUpdaterVM.ModuleUpdaterVM.UpdaterStatus ==
                        SystemUpdateStatus.Stopped)
                appStatus = 2;
            else
                appStatus = (int)SystemUpdaterVM.ModuleUpdaterVM.UpdaterStatus;

            return appStatus;
        }
        #endregion Public Methods
        #region Constructors
        /// <summary>
        /// InitializeComponent must run first because SetAllTabItemVisible uses the named tab items
        /// from the XAML. autoProcess starts as false here; only the -AUTO option turns it on.
        /// </summary>
        public SystemUpdaterView(string appName, TorreNixAccess appAccess, double childPanelWidth = 0)
        {
            InitializeComponent();

            lock (_singletonLock)
            {
                AppName = appName;
                AppAccess = appAccess;
                autoProcess = false;

                // Kept for DisplayContentView, which receives it when it is created.
                MainChildPanelWidth = childPanelWidth;
                
                SetAllTabItemVisible();
            }


            SystemUpdaterVM = new
                SystemUpdaterViewModel();

            this.DataContext = SystemUpdaterVM;
        }
        #endregion Constructors
        #region PrivitixWeldApp methods
        public string GetAppName()
        {
            return AppName;
        }
        public TorreNixAccess GetAppAccess()
        {
            return AppAccess;
        }
        #endregion PrivitixWeldApp methods

        /// <summary>
        /// Set only by the public constructor; defaults to 0 when no width is passed.
        /// </summary>
        public double MainChildPanelWidth { get; private set; }

        #region System Updater Creation
        /// <summary>
        /// Initialize the System Updater modules.
        /// </summary>
        /// <param name="updateParams">Command line options of the updater</param>
        public bool StartSystemUpdater(string[] updateParams)
        {
            // Every option value starts empty, so the later IsNullOrEmpty checks treat an option
            // that was never given as absent.
            string ipString = string.Empty;
            string rsString = string.Empty;
            string tcpString = string.Empty;
            string udpString = string.Empty;
            string comPort = string.Empty;
            string baudRate = string.Empty;
            string sfRetryStr = string.Empty;

            StringBuilder sb = new StringBuilder();
            // The non-empty options, each with a leading space, are joined only for the log entry;
            // the parsing below works on the original array.
            if (updateParams != null)
                if (updateParams.Length > 0)
                    foreach (String str in updateParams)
                        if (String.IsNullOrEmpty(str) == false)
                            sb.Append(" " + str);
            PrivitixLogger.Info("Updater View", "StartSystemUpdater " + sb, (string)null);

            // Options ignore case and take a '/' or '-' prefix. An option with a value takes the
            // next element by pre-incrementing i; if it is the last element, no value is taken.
            // For example, {"-ip","host1","-tcp","5000","-auto"} gives ipString "host1", tcpString
            // "5000" and autoProcess true.
            if (updateParams != null && updateParams.Length != 0)
            {
                for (int i = 0; i < updateParams.Length; i++)
                {
                    if (updateParams[i].ToUpper() == "/I" || updateParams[i].ToUpper() == "/INI" ||
                        updateParams[i].ToUpper() == "-I" || updateParams[i].ToUpper() == "-INI")
                    {
                        if (i < updateParams.Length - 1)
                        {
                            rsString = updateParams[++i];
                        }
                    }

                    // The mode value is read and thrown away so that it is not then taken for an
                    // option; RESTARTDELAY values are skipped the same way.
                    if (updateParams[i].ToUpper() == "/M" || updateParams[i].ToUpper() == "/MODE" ||
                        updateParams[i].ToUpper() == "-M" || updateParams[i].ToUpper() == "-MODE")
                    {
                        if (i < updateParams.Length - 1)
                        {
                            _ = updateParams[++i];
                            continue;
                        }
                    }

                    if (updateParams[i].ToUpper() == "/IP" || updateParams[i].ToUpper() == "/HOST" ||
                        updateParams[i].ToUpper() == "-IP" || updateParams[i].ToUpper() == "-HOST")
                    {
                        if (i < updateParams.Length - 1)
                        {
                            ipString = updateParams[++i];
                            continue;
                        }
                    }

                    if (updateParams[i].ToUpper() == "-TCP" || updateParams[i].ToUpper() == "/TCP")
                    {
                        if (i < updateParams.Length - 1)
                        {
                            tcpString = updateParams[++i];
                            continue;
                        }
                    }
                    if (updateParams[i].ToUpper() == "-UDP" || updateParams[i].ToUpper() == "/UDP")
                    {
                        if (i < updateParams.Length - 1)
                        {
                            udpString = updateParams[++i];
                            continue;
                        }
                    }

                    // These are COM port options supported for development system protocol 
                    if (updateParams[i].ToUpper() == "-COMPORT" || updateParams[i].ToUpper() == "/COMPORT")
                    {
                        // A COM port given here later takes precedence over any IP, TCP or UDP
                        // options when the connection view is built.
                        if (i < updateParams.Length - 1)
                        {
                            comPort = updateParams[++i];
                            continue;
                        }
                    }
                    if (updateParams[i].ToUpper() == "-BAUD" || updateParams[i].ToUpper() == "/BAUD")
                    {

                        if (i < updateParams.Length - 1)
                        {
                            baudRate = updateParams[++i];
                            continue;
                        }
                    }

                    //  default setting of retry count is 3, below will be used to override the value
                    if (updateParams[i].ToUpper() == "-SFRETRY" || updateParams[i].ToUpper() == "/SFRETRY")
                    {

                        // The value is only stored here; it is parsed after the loop, when the
                        // retry count is worked out.
                        if (i < updateParams.Length - 1)
                        {
                            sfRetryStr = updateParams[++i];
                            continue;
                        }

                    }
                    if (updateParams[i].ToUpper() == "-RESTARTDELAY" || updateParams[i].ToUpper() == "/RESTARTDELAY")
                    {
                        if (i < updateParams.Length - 1)
                        {
                            _ = updateParams[++i];
                            continue;
                        }
                    }

                    // Switches that take no value do not consume the next element, so "-auto -ip
                    // host1" still reads the IP option.
                    if (updateParams[i].ToUpper() == "-AUTO" || updateParams[i].ToUpper() == "/AUTO")
                    {
                        autoProcess = true;
                    }

                    if (updateParams[i].ToUpper() == "/DEBUG" || updateParams[i].ToUpper() == "-DEBUG")
                    {
                        // Debug logging is enabled globally as soon as the switch is read, so the
                        // remaining startup logging can include debug entries.
                        PrivitixLogger.DebugLogging = true;
                    }

                    if (updateParams[i].ToUpper() == "-ALL" || updateParams[i].ToUpper() == "/ALL")
                    {
                        if (installAllFirmware.HasValue == false)
                            installAllFirmware = true;
                    }
                    if (updateParams[i].ToUpper() == "-UPDATESONLY" || updateParams[i].ToUpper() == "/UPDATESONLY")
                    {
                        if (installAllFirmware.HasValue == false)
                            installAllFirmware = false;
                    }
                }
            }

            try
            {
                // With neither -ALL nor -UPDATESONLY given, only updates are installed.
                if (installAllFirmware.HasValue == false)
                    installAllFirmware = false;

                // For example, "-sfretry 5" gives 5, while "-sfretry x" or no option at all gives
                // 3.
                if (String.IsNullOrEmpty(sfRetryStr) || !int.TryParse(sfRetryStr, out int retryCount))
                {
                    retryCount = 3;
                }

                // The config comes first because every later step depends on it. If the config is
                // not ready, StartSystemConfigView has already requested shutdown and this method
                // returns false.
                StartSystemConfigView(rsString);

                if (systemConfigView == null)
                {
                    PrivitixLogger.Error("Updater View", "System updater failed to start the System Configuration view.");
                    return false;
                }

                if (systemConfigView.SystemConfigVM.ConfigReady == false)
                {
                    PrivitixLogger.Error("Updater View", "Config file not ready.");
                    return false;
                }
                
                // A COM port selects the serial path, which never gets the auto flag; otherwise
                // the IP, TCP and UDP options go to the network path.
                if (!string.IsNullOrEmpty(comPort))
                {
                    // You can run Updater from a command prompt.
                    // Eg
                    // Updater.exe -comport com4 -baud 19200 -all

                    StartSystemConnectView(comPort, baudRate);

                }
                else
                    StartSystemConnectView(ipString, tcpString, udpString, autoProcess);

                if (systemConnectView == null)
                {
                    PrivitixLogger.Error("Updater View", "System updater failed to start the System Conection view.");

                    return false;
                }

                // The retry count from the options reaches only this module updater; module
                // updaters created later from events or DisplayTabs use the default of 3.
                moduleUpdaterView = StartModuleUpdater(systemConnectView, systemConfigView, retryCount);
                if (moduleUpdaterView == null)
                {
                    PrivitixLogger.Error("Updater View", "System updater failed to start the Module Updater view, exit here");
                    return false;
                }

                // The auto-start handler is attached only to the module updater created here.
                moduleUpdaterView.PropertyChanged += new PropertyChangedEventHandler(OnModuleUpdaterViewPropertyChanged);


                if (updaterMiscView == null)
                {
                    updaterMiscView = StartUpdaterMisc(moduleUpdaterView);
                    if (moduleUpdaterView == null)
                    {
                        PrivitixLogger.Error("Updater View", "System updater failed to start the updater misc view, exit here");
                        return false;
                    }
                }

                // This subscription delivers the misc view's restart, factory-continue and finish
                // requests to OnUpdaterMiscViewPropertyChanged.
                updaterMiscView.PropertyChanged += new PropertyChangedEventHandler(OnUpdaterMiscViewPropertyChanged);
                
                // initial tab visibility
                // automatically show the connection tab if failed to connect to module on given IP address 
                DisplayTabs();

                // DisplayTabs has just run, before the LEAL connection is started, so it normally
                // sees no connection yet. The user is asked for a config file only when the loaded
                // one failed validation.
                if (systemConfigView.ConfigFileReadyAndValidated == false)
                    systemConfigView.PromptForFile();

                // The connection starts last, after every view and handler is in place, so its
                // change events reach this control.
                systemConnectView.InitLEALConnection();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, and the method still returns true in that
                // case.
                PrivitixLogger.Exception("Updater View", "StartSystemUpdater caused an exception: ", ex);
            }

            return true;
        }
        /// <summary>
        /// Start the system views with given parameter values.
        /// </summary>
        /// <param name="configNameStr">Config file name string</param>
        private void StartSystemConfigView(string configNameStr)
        {
            // initialize view and view model
            SystemUpdaterVM.SystemConfigVM = new
                SystemConfigViewModel();

            systemConfigView = new
                SystemConfigView(SystemUpdaterVM.SystemConfigVM);

            SystemUpdaterVM.SubscribeToSystemConfigFileChanged();

            SystemUpdaterVM.SetConfigFile(configNameStr);

            systemConfigView.Initialize();

            // When the config is not ready, a popup shows the file config's error message if there
            // is one, and then shutdown is requested. Shutdown does not leave this method, so the
            // view is still added and hooked up; StartSystemUpdater then stops on its own
            // ConfigReady check.
            if (systemConfigView.SystemConfigVM.ConfigReady == false)
            {
                if (systemConfigView.SystemConfigVM.FileConfig != null)
                    TorreNixControls.PopupMessage("Error", "Unable to locate update file(s).\n\r"
                    + systemConfigView.SystemConfigVM.FileConfig.ErrorMessage
                    + "\n\n\rPlease check the log file for details.\n\n\rClick OK to close this app.");
                else
                    TorreNixControls.PopupMessage("Error", "Failed to select a config file (*.ini or *.lego)" );

                Application.Current.Shutdown();
            }

            TabPnlConfiguration.Children.Add(systemConfigView);
            
            if (systemConfigView != null)
                systemConfigView.PropertyChanged += this.OnSystemConfigViewPropertyChanged;
        }

        /// <summary>
        /// Start the system connect view with the given connection info. The system connect view
        /// and as a result, the system connection view model itself, requires a LEAL_Connection 
        /// object to be instantiated.
        /// </summary>
        /// <param name="ipAddrStr">Ip address used by the host to connect to target.</param>
        private void StartSystemConnectView(string ipAddrStr, string tcpPortStr, string udpPortStr, bool auto = false)
        {

            // Network path: the view model takes the auto flag. The connection is built only when
            // a host was given, with TCP preferred over UDP.
            PrivitixLogger.Debug("SystemUpdaterView.StartSystemConnectView");

            // initialize the view and view model
            SystemUpdaterVM.SystemConnectVM = new SystemConnectViewModel(null, auto);

            systemConnectView = new
                SystemConnectView(SystemUpdaterVM.SystemConnectVM);

            SystemUpdaterVM.SubscribeToSystemConnectionChanged();

            // A null LEALConnView is only logged; setup goes on, the connection tab gets null
            // content and no connection is handed over.
            if (systemConnectView.LEALConnView == null)
                PrivitixLogger.Error("Updater View", "Failed to initialize the System Connect");

            // This replaces the tab's content outright instead of adding to TabPnlConnection, so
            // the panel declared in the XAML is no longer shown in this tab.
            TabItmConnection.Content = systemConnectView.LEALConnView;
            
            if (systemConnectView != null)
                systemConnectView.PropertyChanged += this.OnSystemConnectViewPropertyChanged;

            // atempt to connect to IP address given
            LEAL_Connection connectionToUse = null;
            // Choice of transport: TCP on the given port if it parses, else UDP on the given port
            // if it parses, else TCP on port 4321. For example, "-tcp abc -udp 5000" gives UDP
            // 5000, and "-tcp abc" alone gives TCP 4321.
            if (!string.IsNullOrEmpty(ipAddrStr))
            {
                if (!string.IsNullOrEmpty(tcpPortStr) && (int.TryParse(tcpPortStr, out int tcpPort)))
                {
                    PrivitixLogger.Info("Updater View", "StartSystemUpdater with TCP: " + ipAddrStr + "(" + tcpPort + ")");
                    connectionToUse = new LEAL_TcpConnection(ipAddrStr, tcpPort, true, true);
                }
                else if (!string.IsNullOrEmpty(udpPortStr) && (int.TryParse(udpPortStr, out int udpPort)))
                {
                    PrivitixLogger.Info("Updater View", "StartSystemUpdater with UDP: " + ipAddrStr + "(" + udpPort + ")");
                    connectionToUse = new LEAL_UdpConnection(ipAddrStr, udpPort, true,true);
                }
                else
                {
                    PrivitixLogger.Info("Updater View", "StartSystemUpdater with TCP: " + ipAddrStr);
                    connectionToUse = new LEAL_TcpConnection(ipAddrStr, 4321, true, true);

                }

            }

            // The connection is only handed to the connection view here; this method calls no
            // Connect on it.
            if (connectionToUse != null && systemConnectView.LEALConnView != null)
                systemConnectView.LEALConnView.ResultConnection = connectionToUse;

            

        }

        /// <summary>
        /// Start the system connect view with development comm port.
        /// </summary>
        /// <param name="comPort">COM port</param>
        /// <param name="baudRate">Default is 19200</param>
        private void StartSystemConnectView(string comPort, string baudRate)
        {

            // initialize the view and view model
            SystemUpdaterVM.SystemConnectVM = new SystemConnectViewModel(null, false);

            // Serial path: the view model is always built with the auto flag false, whatever -AUTO
            // set.
            systemConnectView = new
                SystemConnectView(SystemUpdaterVM.SystemConnectVM);

            SystemUpdaterVM.SubscribeToSystemConnectionChanged();

            if (systemConnectView.LEALConnView == null)
                PrivitixLogger.Error("Updater View", "Failed to initialize the System Connect");

            TabItmConnection.Content = systemConnectView.LEALConnView;
                    
            if (systemConnectView != null)
                systemConnectView.PropertyChanged += this.OnSystemConnectViewPropertyChanged;

            // atempt to connect on the COM port given
            LEAL_SerialConnection connectionToUse = null;
            if (!string.IsNullOrEmpty(comPort))
            {
                PrivitixLogger.Info("Updater View", $"StartSystemUpdater on {comPort}");
                // Unlike the network path, the serial connection is connected right here on the
                // given port, before InitLEALConnection runs.
                connectionToUse = new LEAL_SerialConnection(true, true);
                // A baud rate that parses is used as given; an empty or unparsable one falls back
                // to 19200. For example, "-baud 9600" gives 9600 and "-baud fast" gives 19200.
                if (!(String.IsNullOrEmpty(baudRate)) && (int.TryParse(baudRate, out int aaudR)) == true)
                {
                    connectionToUse.BaudRate = aaudR;
                }
                else
                {
                    connectionToUse.BaudRate = 19200;
                }
                connectionToUse.Connect(comPort, false);
            }

            if (connectionToUse != null && systemConnectView.LEALConnView != null)
                systemConnectView.LEALConnView.ResultConnection = connectionToUse;
        }

        /// <summary>
        /// Start the module updater view of the system updater.
        /// </summary>
        /// <param name="systemConnectView">System connect view.</param>
        /// <param name="systemConfigView">System configuration view.</param>
        /// <returns>Created module updater view.</returns>
        private ModuleUpdaterView StartModuleUpdater(SystemConnectView sysConnectView, SystemConfigView sysConfigView, int sendRetries = 3)
        {
            // A null installAllFirmware, when no start options have been parsed yet, counts as
            // false. Null views pass null view models on through the ?. operators.
            bool instFirmware = installAllFirmware == true;
            SystemUpdaterVM.ModuleUpdaterVM = new
                ModuleUpdaterViewModel(sysConnectView?.SystemConnectVM, 
                sysConfigView?.SystemConfigVM,
                AppAccess, this.autoProcess, instFirmware, sendRetries);

            ModuleUpdaterView moduleUpdaterView = new ModuleUpdaterView(SystemUpdaterVM.ModuleUpdaterVM,
                AppAccess,
                this.autoProcess);

            // Each call builds a new view model, so these subscriptions and the start and stop
            // handlers are attached to that new instance.
            SystemUpdaterVM.SubscribeToModuleStatusChanged();

            SystemUpdaterVM.ModuleUpdaterVM.ModuleUpdateStarted += OnModuleUpdaterVM_ModuleUpdateStarted;
            SystemUpdaterVM.ModuleUpdaterVM.ModuleUpdateStopped += OnModuleUpdaterVM_ModuleUpdateStopped;

            // Each call adds another view to the panel; the callers decide whether to keep the
            // returned reference.
            TabPnlModuleUpdater.Children.Add(moduleUpdaterView);

            return moduleUpdaterView;
        }

        /// <summary>
        /// While an update runs, only the module updater tab stays enabled, and only at engineer
        /// access or above; below that level every tab is disabled.
        /// </summary>
        private void OnModuleUpdaterVM_ModuleUpdateStarted(object sender, EventArgs e)
        {
            DisableAllTabsExcept(this.TabItmModuleUpdater);
        }


        /// <summary>
        /// Dispatcher.Invoke runs DisplayTabs synchronously on the UI thread, where the tab items
        /// must be changed, whichever thread raised the stop event.
        /// </summary>
        private void OnModuleUpdaterVM_ModuleUpdateStopped(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(DisplayTabs);
        }

        /// <summary>
        /// Start the updater misc view.
        /// </summary>
        /// <returns>Created updater misc view instance.</returns>
        private UpdaterMiscView StartUpdaterMisc(ModuleUpdaterView modUpdaterView)
        {
            // ActualWidth is 0 until layout has run, so DisplayTabs sets the width again through
            // SetDockPanelWidth before it shows the misc tab.
            UpdaterMiscView uMiscView = new UpdaterMiscView(modUpdaterView, this.DckPnlSystemUpdate.ActualWidth);

            TabPnlUpdaterMisc.Children.Add(uMiscView);

            return uMiscView;
        }
        /// <summary>
        /// Start the display content view.
        /// </summary>
        private void StartDisplayContent()
        {
            // use existing one
            if (displayContentView == null)
                displayContentView = new DisplayContentView(this.MainChildPanelWidth);

            if (displayContentView == null)
                return;

            // The view is added once. SetTabItemEnable(false) always returns false and
            // SetTabItemVisible(false) always returns Collapsed, so this tab stays hidden and
            // disabled and is reached only by selecting it in code.
            if (TabPnlDisplayContent.Children.Contains(displayContentView) == false)
            {
                TabPnlDisplayContent.Children.Add(displayContentView);
                this.TabItmDisplayContent.IsEnabled = SetTabItemEnable(false);
                this.TabItmDisplayContent.Visibility = SetTabItemVisible(false);
            }

            // DisplayConfigFileCmd calls this only while the view is null, so the handler is
            // attached once per view.
            displayContentView.PropertyChanged += this.OnDisplayContentViewPropertyChanged;
        }
        /// <summary>
        /// Start the ShowConfigDetail view.
        /// </summary>
        private void StartShowConfigDetail(SystemConfigViewModel systemConfigVM)
        {
            // use existing one
            if (showConfigDetailView == null)
                showConfigDetailView = new ShowConfigDetailView(systemConfigVM);

            if (showConfigDetailView == null)
                return;

            if (TabPnlShowConfigDetail.Children.Contains(showConfigDetailView) == false)
            {
                TabPnlShowConfigDetail.Children.Add(showConfigDetailView);
            }

            // ShowConfigDetailCmd calls this only while the view is null, so the handler is
            // attached once per view.
            showConfigDetailView.PropertyChanged += OnShowConfigDetailViePropertyChanged;
        }
        /// <summary>
        /// Start the BackupWeldSet view.
        /// </summary>
        /// <returns>Created BackupWeldSet view instance.</returns>
        private BackupWeldSetView StartBackupWeldSet(SystemConnectView sysConnectView)
        {
            // use existing one
            if (backupWeldSetView == null)
                backupWeldSetView = new BackupWeldSetView(sysConnectView);

            if (backupWeldSetView == null)
            {
                PrivitixLogger.Error("Updater View", "Failed to initialize the File Backup, stop");
                return null;
            }
            // At engineer access or above the backup tab becomes visible and enabled; below that
            // it stays collapsed, yet the command still selects it.
            if (TabPnlBackupWeldSet.Children.Contains(backupWeldSetView) == false)
            {
                TabPnlBackupWeldSet.Children.Add(backupWeldSetView);
                this.TabItmBackupWeldSet.IsEnabled = SetTabItemEnable(true);
                this.TabItmBackupWeldSet.Visibility = SetTabItemVisible(true);
                    
            }

            // The done handler returns the user to the tab stored in PreviousTabItem.
            backupWeldSetView.PropertyChanged += OnBackupWeldSetViewPropertyChanged;

            return backupWeldSetView;
        }
        /// <summary>
        /// Start the RestoreWeldSet view.
        /// </summary>
        /// <returns>Created RestoreWeldSet view instance.</returns>
        private RestoreWeldSetView StartRestoreWeldSet(SystemConnectView sysConnectView)
        {
            // use existing one
            if (restoreWeldSetView == null)
                restoreWeldSetView = new RestoreWeldSetView(sysConnectView);

            if (restoreWeldSetView == null)
            {
                PrivitixLogger.Error("Updater View", "Failed to initialize the File Restore, stop");
                return null;
            }
            if (TabPnlRestoreWeldSet.Children.Contains(restoreWeldSetView) == false)
            {
                TabPnlRestoreWeldSet.Children.Add(restoreWeldSetView);
                this.TabItmRestoreWeldSet.IsEnabled = SetTabItemEnable(true);
                this.TabItmRestoreWeldSet.Visibility = SetTabItemVisible(true);
            }

            restoreWeldSetView.PropertyChanged += OnRestoreWeldSetViewPropertyChanged;

            return restoreWeldSetView;
        }
        /// <summary>
        /// Start the Transition view.
        /// </summary>
        /// <returns>Created Transition view instance.</returns>
        private TransitionView StartTransition()
        {
            // use existing one
            if (transitionView == null)
                transitionView = new TransitionView();

            if (transitionView == null)
                return null;

            if (TabPnlDisplayContent.Children.Contains(transitionView) == false)
            {
                TabPnlDisplayContent.Children.Add(transitionView);
                this.TabItmTransition.IsEnabled = SetTabItemEnable(false);
                this.TabItmTransition.Visibility = SetTabItemVisible(false);
            }

            return transitionView;
        }

        /// <summary>
        /// Command for FactoryContinue 
        /// </summary>
        public ExecutableCommand FactoryContinueCmd
        {
            // The ?? assignment creates the command on first read only. Both lambdas ignore the
            // command parameter.
            get => factoryContinueCmd ?? (factoryContinueCmd = new ExecutableCommand(
            (object param) => FactoryContinueCommand_Executed(),
            (object param) => FactoryContinueCommand_CanExecute));
        }
        public bool FactoryContinueCommand_CanExecute
        {
            get { return true; }
        }
        /// <summary>
        /// Disconnects and reconnects the LEAL connection directly; unlike the misc view's
        /// FactoryContinue request, it does not restart the module updater.
        /// </summary>
        public void FactoryContinueCommand_Executed()
        {
            PrivitixLogger.Debug("SystemUpdaterView.FactoryContinueCommand_Executed");

            if (systemConnectView != null)
            {
                systemConnectView.LEALConnection?.Disconnect(false);
                systemConnectView.LEALConnection?.Connect();
            }

            DisplayTabs();
        }


        /// <summary>
        /// Command for ChangeConnection 
        /// </summary>
        public ExecutableCommand ChangeConnectionCmd
        {
            get => changeConnectionCmd ?? (changeConnectionCmd = new ExecutableCommand(
            (object param) => ChangeConnectionCmd_Executed(),
            (object param) => ChangeConnectionCmd_CanExecute));
        }
        public bool ChangeConnectionCmd_CanExecute
        {
            get { return true; }
        }
        /// <summary>
        /// Same steps as the misc view's ConnectRestart: restart the connection view and any module
        /// updater, then recompute the tabs.
        /// </summary>
        public void ChangeConnectionCmd_Executed()
        {
            if (systemConnectView != null)
            {
                systemConnectView.Restart();
                moduleUpdaterView?.Restart();
            }

            DisplayTabs();
        }
        /// <summary>
        /// Command for SetStaticIpAddress  
        /// </summary>
        public ExecutableCommand SetStaticIpAddressCmd
        {
            get => setStaticIpAddressCmd ?? (setStaticIpAddressCmd = new ExecutableCommand(
            (object param) => SetStaticIpAddressCmd_Executed(),
            (object param) => SetStaticIpAddressCmd_CanExecute));
        }
        public bool SetStaticIpAddressCmd_CanExecute
        {
            get { return true; }
        }
        /// <summary>
        /// Only recomputes the tabs from the current state.
        /// </summary>
        public void SetStaticIpAddressCmd_Executed()
        {
            DisplayTabs();
        }
        /// <summary>
        /// Command for BackupWeldSet 
        /// </summary>
        public ExecutableCommand BackupWeldSetCmd
        {
            get => backupWeldSetCmd ?? (backupWeldSetCmd = new ExecutableCommand(
            (object param) => BackupWeldSetCmd_Executed(),
            (object param) => BackupWeldSetCmd_CanExecute));
        }
        public bool BackupWeldSetCmd_CanExecute
        {
            get { return true; }
        }
        public void BackupWeldSetCmd_Executed()
        {
            if (systemConnectView != null)
            {
                if (backupWeldSetView == null)
                {
                    // start file backup view
                    backupWeldSetView = StartBackupWeldSet(systemConnectView);
                }

                if (backupWeldSetView == null)
                    return;

                // The current tab is remembered before switching so the done event can return to
                // it; if the selection is not a TabItem, the cast gives null and DisplayTabs
                // decides instead.
                backupWeldSetView.PreviousTabItem = this.TabSystemUpdater.SelectedItem as TabItem;
                TabItmBackupWeldSet.Focus();
                TabItmBackupWeldSet.IsSelected = true;
            }
        }
        /// <summary>
        /// Command for RestoreWeldSet 
        /// </summary>
        public ExecutableCommand RestoreWeldSetCmd
        {
            get => restoreWeldSetCmd ?? (restoreWeldSetCmd = new ExecutableCommand(
            (object param) => RestoreWeldSetCmd_Executed(),
            (object param) => RestoreWeldSetCmd_CanExecute));
        }
        public bool RestoreWeldSetCmd_CanExecute
        {
            get { return true; }
        }
        public void RestoreWeldSetCmd_Executed()
        {
            if (systemConnectView != null)
            {
                if (restoreWeldSetView == null)
                {
                    // start file restore view
                    restoreWeldSetView = StartRestoreWeldSet(systemConnectView);
                }

                if (restoreWeldSetView == null)
                    return;

                // Same remember-and-switch steps as the backup command; without a connection view
                // nothing happens.
                restoreWeldSetView.PreviousTabItem = this.TabSystemUpdater.SelectedItem as TabItem;
                TabItmRestoreWeldSet.Focus();
                TabItmRestoreWeldSet.IsSelected = true;
            }
        }
        /// <summary>
        /// Command for ChangeConfigFile 
        /// </summary>
        public ExecutableCommand ChangeConfigFileCmd
        {
            get => changeConfigFileCmd ?? (changeConfigFileCmd = new ExecutableCommand(
            (object param) => ChangeConfigFileCmd_Executed(),
            (object param) => ChangeConfigFileCmd_CanExecute));
        }
        public bool ChangeConfigFileCmd_CanExecute
        {
            get { return true; }
        }
        public void ChangeConfigFileCmd_Executed()
        {
            if (systemConfigView != null)
            {
                // The wait cursor covers the reload and restart. It is cleared after DisplayTabs,
                // and clearing it is harmless when no config view existed.
                Mouse.OverrideCursor = Cursors.Wait;
                systemConfigView.LoadConfigFile(AppAccess);
                moduleUpdaterView?.Restart();
            }

            DisplayTabs();
            Mouse.OverrideCursor = null;
        }
        /// <summary>
        /// Command for DisplayConfigFile 
        /// </summary>
        public ExecutableCommand DisplayConfigFileCmd
        {
            get => displayConfigFileCmd ?? (displayConfigFileCmd = new ExecutableCommand(
            (object param) => DisplayConfigFileCmd_Executed(),
            (object param) => DisplayConfigFileCmd_CanExecute));
        }
        /// <summary>
        /// Checked each time the command's state is queried: the menu item is enabled only while a
        /// config file name is set and that file exists on disk.
        /// </summary>
        public bool DisplayConfigFileCmd_CanExecute
        {
            get
            {
                string fileName = systemConfigView == null ? string.Empty : systemConfigView.SystemConfigVM.ConfigFileName;
                if (string.IsNullOrEmpty(fileName) || File.Exists(fileName) == false)
                    return false;

                return true;
            }
        }
        /// <summary>
        /// The same check is repeated because Execute can be called without CanExecute having been
        /// queried first.
        /// </summary>
        public void DisplayConfigFileCmd_Executed()
        {
            string fileName = systemConfigView == null ? string.Empty : systemConfigView.SystemConfigVM.ConfigFileName;
            if (string.IsNullOrEmpty(fileName) || File.Exists(fileName) == false)
                return;

            if (displayContentView == null)
                StartDisplayContent();

            if (displayContentView == null)
                return;

            // The whole config file is read as text into the content view, then that tab is
            // selected.
            displayContentView.DisplayContent = File.ReadAllText(fileName);
            displayContentView.PreviousTabItem = this.TabSystemUpdater.SelectedItem as TabItem;
            TabItmDisplayContent.Focus();
            TabItmDisplayContent.IsSelected = true;
        }

        /// <summary>
        /// Command for ShowConfigDetail 
        /// </summary>
        public ExecutableCommand ShowConfigDetailCmd
        {
            get => showConfigDetailCmd ?? (showConfigDetailCmd = new ExecutableCommand(
            (object param) => ShowConfigDetailCmd_Executed(),
            (object param) => ShowConfigDetailCmd_CanExecute));
        }
        public bool ShowConfigDetailCmd_CanExecute
        {
            get { return true; }
        }
        public void ShowConfigDetailCmd_Executed()
        {
            // Config details are shown only for a config that is both ready and validated;
            // otherwise the command does nothing.
            if (systemConfigView == null || systemConfigView.SystemConfigVM.ConfigReady == false || systemConfigView.SystemConfigVM.ConfigValidated == false)
                return;
            if (showConfigDetailView == null)
                StartShowConfigDetail(systemConfigView.SystemConfigVM);

            if (showConfigDetailView == null)
                return;

            showConfigDetailView.PreviousTabItem = this.TabSystemUpdater.SelectedItem as TabItem;
            TabItmShowConfigDetail.Focus();
            TabItmShowConfigDetail.IsSelected = true;
        }
        /// <summary>
        /// Command for PrintLabels
        /// </summary>
        public ExecutableCommand PrintLabelsCmd
        {
            get => printLabelsCmd ?? (printLabelsCmd = new ExecutableCommand(
            (object param) => PrintLabelsCmd_Executed(),
            (object param) => PrintLabelsCmd_CanExecute));
        }
        public bool PrintLabelsCmd_CanExecute
        {
            get
            {
                return true;
            }
        }
        public void PrintLabelsCmd_Executed()
        {
            // CanExecute is always true, but this returns without doing anything when the config
            // file is absent or no misc view exists.
            string fileName = systemConfigView == null ? string.Empty : systemConfigView.SystemConfigVM.ConfigFileName;
            if (string.IsNullOrEmpty(fileName) || File.Exists(fileName) == false)
                return;

            // The combo item is chosen by its text, so "Print Label" must match an item in
            // ComboMiscAction exactly.
            if (updaterMiscView == null)
                return;
            // switch to misc and selet print label item
            updaterMiscView.ComboMiscAction.SelectedItem = "Print Label";
            TabItmUpdaterMisc.Focus();
            TabItmUpdaterMisc.IsSelected = true;
        }

        public ContextMenu BuildContextMenu()
        {
            ContextMenu contextMenu = new ContextMenu();

            // With the menu's DataContext set to this control, its items use this control's
            // command properties; each item gets its command instance from those properties.
            contextMenu.DataContext = this;

            contextMenu.Items.Add(new MenuItem
            {
                Header = "Change Connection",
                Name = "cxmChangeConnection",
                Command = ChangeConnectionCmd,
                Icon = new Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/UpdaterViews;component/Resources/connect.png")),
                }
            });
            contextMenu.Items.Add(new Separator());

            contextMenu.Items.Add(new MenuItem
            {
                Header = "Backup User Weld Set",
                Name = "cxmBackUpWeldSet",
                Command = BackupWeldSetCmd,
                Icon = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/UpdaterViews;component/Resources/disk.png")) }
            });

            contextMenu.Items.Add(new MenuItem
            {
                Header = "Restore User Weld Set",
                Name = "cxmRestoreWeldSet",
                Command = RestoreWeldSetCmd,
                Icon = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/UpdaterViews;component/Resources/arrow_redo.png")) }
            });
            contextMenu.Items.Add(new Separator());

            contextMenu.Items.Add(new MenuItem
            {
                Header = "Change Config File",
                Name = "cxmChangeFile",
                Command = ChangeConfigFileCmd,
                Icon = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/UpdaterViews;component/Resources/folder.png")) }
            });
            contextMenu.Items.Add(new MenuItem
            {
                Header = "Display Config File",
                Name = "cxmDisplayFile",
                Command = DisplayConfigFileCmd,
                Icon = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/UpdaterViews;component/Resources/page.png")) }
            });
            contextMenu.Items.Add(new MenuItem
            {
                Header = "Show Config Detail",
                Name = "cxmShowConfigDetail",
                Command = ShowConfigDetailCmd,
                Icon = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/UpdaterViews;component/Resources/table.png")) }
            });

            // Only factory access gets Print Labels and the Step Mode toggle.
            if (AppAccess == TorreNixAccess.Factory)
            {
                contextMenu.Items.Add(new MenuItem
                {
                    Header = "Print Additional Labels",
                    Name = "cxmPrintLabels",
                    Command = PrintLabelsCmd,
                    Icon = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/UpdaterViews;component/Resources/printer.png")) }
                });

                contextMenu.Items.Add(new Separator());
                MenuItem menuItemStepMode = new MenuItem
                {
                    Header = "Step Mode",
                    Name = "cxmEnableStepMode",
                    IsCheckable = true
                };
                // Step Mode shows or hides single-step control on the module updater, so
                // moduleUpdaterView must exist when the user toggles it.
                menuItemStepMode.Checked += StepModeChecked;
                menuItemStepMode.Unchecked += StepModeUnchecked;

                contextMenu.Items.Add(menuItemStepMode);
            }


            return contextMenu;
        }
        private void StepModeChecked(object sender, RoutedEventArgs e)
        {
            moduleUpdaterView.ShowSingleStep();
        }
        private void StepModeUnchecked(object sender, RoutedEventArgs e)
        {
            moduleUpdaterView.HideSingleStep();
        }
        #endregion // System Updater Creation

        #region System Updater Tab Handling
        /// <summary>
        /// Set visibility of the target tab item by the give access level
        /// </summary>
        /// <param name="en"></param>
        /// <returns></returns>
        private bool SetTabItemEnable(bool en)
        {
            // Access levels are compared by order. At Full or above the requested flag
            // passes through; below it the result is always false. So SetTabItemEnable(false) is
            // false at every level.
            if (AppAccess >= TorreNixAccess.Full)
                return en;
            return false;
        }
        /// <summary>
        /// Same rule as SetTabItemEnable, for panels.
        /// </summary>
        private bool SetTabPanelEnable(bool en)
        {
            if (AppAccess >= TorreNixAccess.Full)
                return en;
            return false;
        }
        /// <summary>
        /// Visible only when both the access level and the requested flag allow it; otherwise
        /// Collapsed.
        /// </summary>
        private Visibility SetTabPanelVisible(bool en)
        {
            if (AppAccess >= TorreNixAccess.Full && en == true)
                return Visibility.Visible;
            return Visibility.Collapsed;
        }
        /// <summary>
        /// Set visibility of the target tab item by the give access level
        /// </summary>
        /// <param name="en"></param>
        /// <returns></returns>
        private Visibility SetTabItemVisible(bool en)
        {
            if (AppAccess >= TorreNixAccess.Full && en == true)
                return Visibility.Visible;
            return Visibility.Collapsed;
        }
        /// <summary>
        /// set all tab.Item to be visible. Disabled tab.Items will be filtered be this.SetTabItemVisible()
        /// </summary>
        private void SetAllTabItemVisible()
        {
            // The four main tabs show only at engineer access or above; the secondary tabs start
            // collapsed and appear only when their Start methods allow it.
            TabItmConnection.Visibility = (AppAccess >= TorreNixAccess.Full) ? Visibility.Visible : Visibility.Collapsed;
            TabItmConfiguration.Visibility = (AppAccess >= TorreNixAccess.Full) ? Visibility.Visible : Visibility.Collapsed;
            TabItmModuleUpdater.Visibility = (AppAccess >= TorreNixAccess.Full) ? Visibility.Visible : Visibility.Collapsed;
            TabItmUpdaterMisc.Visibility = (AppAccess >= TorreNixAccess.Full) ? Visibility.Visible : Visibility.Collapsed;
            TabItmDisplayContent.Visibility = Visibility.Collapsed;
            TabItmShowConfigDetail.Visibility = Visibility.Collapsed;
            TabItmBackupRestore.Visibility = Visibility.Collapsed;
            TabItmBackupWeldSet.Visibility = Visibility.Collapsed;
            TabItmRestoreWeldSet.Visibility = Visibility.Collapsed;
            TabItmTransition.Visibility = Visibility.Collapsed;


        }

        private void DisableAllTabsExcept(TabItem activeTab)
        {

            // Only enablement changes, not visibility; the content, detail, weld-set and
            // transition tabs are left as they are.
            TabItmConnection.IsEnabled = SetTabItemEnable(TabItmConnection == activeTab);
            TabItmConfiguration.IsEnabled = SetTabItemEnable(TabItmConfiguration == activeTab);
            TabItmModuleUpdater.IsEnabled = SetTabItemEnable(TabItmModuleUpdater == activeTab);
            TabItmUpdaterMisc.IsEnabled = SetTabItemEnable(TabItmUpdaterMisc == activeTab);
            TabItmBackupRestore.IsEnabled = SetTabItemEnable(TabItmBackupRestore == activeTab);
        }

        /// <summary>
        /// Display the updater tabs based on availability of the current system data.
        /// </summary>
        private void DisplayTabs()
        {
            // display and enable connection tab
            TabItmConnection.IsEnabled = SetTabItemEnable(true);
            // The connection and config tabs are set up first on every call, so they are correct
            // even when the method stops early because a view is still null.
            TabItmConnection.Visibility = SetTabItemVisible(true);
            TabPnlConnection.Visibility = Visibility.Visible;

            // display and enalbe config tab
            TabItmConfiguration.IsEnabled = SetTabItemEnable(true);
            TabItmConfiguration.Visibility = SetTabItemVisible(true);
            TabPnlConfiguration.Visibility = SetTabPanelVisible(true);


            // Before both the connection and config views exist, only those two tabs are set up.
            if (systemConnectView == null || systemConfigView == null)
                return;

            // First case: no usable config. The other tabs are disabled and the config tab is
            // prepared and selected so the user can choose a file.
            if (string.IsNullOrEmpty(systemConfigView.SystemConfigVM.ConfigFileName) ||
                systemConfigView.SystemConfigVM.ConfigReady == false || systemConfigView.SystemConfigVM.ConfigValidated == false)
            {
                DisplayOtherTabs(false);
                // Backup/Restore is enabled at every access level, but it is visible only at
                // engineer access or above.
                this.TabItmBackupRestore.IsEnabled = true;
                this.TabItmBackupRestore.Visibility = SetTabItemVisible(true);


                // populate system config view
                systemConfigView.Prepare();
                TabItmConfiguration.Focus();
                this.TabItmConfiguration.IsSelected = true;
            }
            else if (systemConnectView.LEALConnection == null || systemConnectView.LEALConnection.Connected == false)
            {
                // this should not occur as the validated ini file definitely has target ip present.
                // auto quit is enable in auto mode. Reconnect fails with ini file and this condition is checked.
                if (autoProcess == true
                    && (moduleUpdaterView is null || moduleUpdaterView.UpdateStatus != SystemUpdateStatus.None))
                {
                    // isClosing makes sure Close is called at most once, even when DisplayTabs
                    // runs again while the window is closing.
                    Window appWindow = Window.GetWindow(this);
                    if (isClosing == false)
                    {
                        isClosing = true;
                        appWindow?.Close();
                    }
                    return;
                }

                // Without auto mode, the user is sent to the connection tab to connect again.
                DisplayOtherTabs(false);

                TabItmConnection.Focus();
                this.TabItmConnection.IsSelected = true;
            }
            else
            {
                // Third case: connected, with a usable config. A module updater is created and
                // prepared if none exists, so DisplayTabs itself can start the updater after a
                // connection made elsewhere.
                if (moduleUpdaterView == null)
                {
                    // connection has been made elsewhere, so we does not have a ModuleUpdater yet. Create one.
                    moduleUpdaterView = StartModuleUpdater(systemConnectView, systemConfigView);

                    if (moduleUpdaterView == null)
                        PrivitixLogger.Error("Updater View", "The module updater view failed to be started. STOP");
                    else
                        moduleUpdaterView.Prepare();
                }

                DisplayOtherTabs(true);

                // These three statuses need the user, so the module updater tab is selected and
                // the method returns without touching the misc tab.
                if (moduleUpdaterView != null)
                    if (moduleUpdaterView.UpdateStatus == SystemUpdateStatus.None
                        || moduleUpdaterView.UpdateStatus == SystemUpdateStatus.Failed
                        || moduleUpdaterView.UpdateStatus == SystemUpdateStatus.Stopped)
                    {
                        // The tab is made visible first because a collapsed element cannot take
                        // focus; the access rule then resets its visibility.
                        TabItmModuleUpdater.Visibility = Visibility.Visible;
                        this.TabItmModuleUpdater.Focus();

                        TabItmModuleUpdater.Visibility = SetTabItemVisible(true);
                        this.TabItmModuleUpdater.IsSelected = true;

                        return;
                    }

                // In any other state the run is over. Auto mode closes the window once;
                // interactive mode opens the misc tab showing the report.
                if (updaterMiscView != null && this.TabItmUpdaterMisc != null)
                {
                    if (this.autoProcess == true)
                    {
                        Window appWindow = Window.GetWindow(this);
                        if (isClosing == false)
                        {
                            isClosing = true;
                            appWindow?.Close();
                        }
                        return;
                    }

                    // The misc view's width is refreshed here because its start-up width was taken
                    // before layout had run.
                    updaterMiscView.SetDockPanelWidth(this.DckPnlSystemUpdate.ActualWidth);
                    updaterMiscView.UpdaterMiscAction = "Display Report";
                    this.TabItmUpdaterMisc.Focus();
                    this.TabItmUpdaterMisc.IsSelected = true;
                }
            }
        }
        /// <summary>
        /// Enable module updater and misc tabs
        /// </summary>
        /// <param name="en">true to enable them, false to disable</param>
        private void DisplayOtherTabs(bool en)
        {
            // The module updater tab's IsEnabled takes the flag directly, with no access check,
            // while its visibility still follows the access rule.
            TabItmModuleUpdater.IsEnabled = en;
            TabItmUpdaterMisc.IsEnabled = SetTabItemEnable(en);

            TabItmModuleUpdater.Visibility = SetTabItemVisible(en);
            TabItmUpdaterMisc.Visibility = SetTabItemVisible(en);

            // The panels stay visible whatever the flag, so their content appears whenever the tab
            // itself is shown.
            TabPnlModuleUpdater.Visibility = Visibility.Visible;
            TabPnlUpdaterMisc.Visibility = Visibility.Visible;


        }

        /// <summary>
        /// Tab selection changed event handler.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Tab control selection changed event args.</param>
        private void TabMainArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
        #endregion // System Updater Tab Handling

        
    }
}
