/*
 * Hosts the updater's child views in tabs and coordinates them. StartSystemUpdater reads
 * command-line style arguments, then builds the configuration view, the connection view, the
 * module updater view and the misc view in that order, and subscribes to each one's
 * PropertyChanged. The handlers react to named property changes: they create the module updater
 * once config and link are both ready, refresh status text, and call DisplayTabs. DisplayTabs
 * picks the visible tab from three states: config not ready, not connected, or connected. Helper
 * views for backup, restore, config display and config detail are created lazily by commands, and
 * Stop closes and drops the child views.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TorreNix;
using TorreNix.UpdaterModels;
using TorreNix.UpdaterViewModels;
using DraveTec;
using DraveTecUI;
using CyriDex;
using LEAL;
using LEALSerial;
using System.Collections.ObjectModel;

namespace TorreNix.UpdaterViews
{
  public partial class SystemUpdaterView : UserControl, INotifyPropertyChanged, IPrivitixWeldAppBase
  {
    #region INotifyProperty

    /// <summary>
    /// Raised for the summary properties of this view and for names forwarded unchanged from child
    /// views, such as FirmwareInfos and ModuleInfos.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// An empty name, the default, tells WPF bindings that every property of this object may have
    /// changed.
    /// </summary>
    public void NotifyPropertyChanged(string propertyName = "")
    {
      this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Reacts to the configuration view. A new or changed config file may complete the
    /// prerequisites for the module updater, so this handler can create it.
    /// </summary>
    private void OnSystemConfigViewPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        case "SystemConfig":
        case "ConfigFileName":

          // Creates the module updater at most once, and only while the link is connected. Unlike
          // the connection handler, it does not check ConfigFileReadyAndValidated here.
          if (moduleUpdaterView == null && systemConnectView != null && systemConnectView.Connected)
          {
            moduleUpdaterView = StartModuleUpdater(systemConnectView, systemConfigView);
            // The subscription is added right after creation so that start, stop and status events
            // from the new view reach OnModuleUpdaterViewPropertyChanged.
            moduleUpdaterView.PropertyChanged += new PropertyChangedEventHandler(this.OnModuleUpdaterViewPropertyChanged);
          }

          NotifyPropertyChanged("SystemConfigurationInfo");
          DisplayTabs();
          // Runs after DisplayTabs so that the module updater applies its own access rules on top
          // of the tab state just chosen.
          moduleUpdaterView?.SetForAccessLevel();
          break;
        // Forwarded under the same name so that bindings on this view see the child's firmware
        // list change.
        case "FirmwareInfos":
          NotifyPropertyChanged(e.PropertyName);
          break;
      }
    }

    /// <summary>
    /// Reacts to the connection view. It mirrors the config handler, so the module updater gets
    /// created by whichever side becomes ready last.
    /// </summary>
    private void OnSystemConnectViewPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        case "SystemConnect":
        case "LEALConnection":
        case "SystemIPAddressChanged":

          // Needs all four conditions: a connected link, no existing module updater, a config
          // view, and a config file that is ready and validated.
          if (systemConnectView != null && systemConnectView.Connected && moduleUpdaterView == null && systemConfigView != null && systemConfigView.ConfigFileReadyAndValidated)
          {
            moduleUpdaterView = StartModuleUpdater(systemConnectView, systemConfigView);
            moduleUpdaterView.PropertyChanged += new PropertyChangedEventHandler(this.OnModuleUpdaterViewPropertyChanged);
          }

          NotifyPropertyChanged("SystemConnectionInfo");

          // An IP address change only refreshes the connection summary text. It does not reselect
          // a tab, so the user stays where they are.
          if (e.PropertyName != "SystemIPAddressChanged")
          {
            DisplayTabs();
          }
          break;
      }
    }

    /// <summary>
    /// Handles restart and finish requests raised by the misc view. Each restart branch ends in
    /// DisplayTabs so the tab selection follows the new state.
    /// </summary>
    private void OnUpdaterMiscViewPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      switch (e.PropertyName)
      {
        // Same steps as ChangeConnectionCmd_Executed: restart the connection, then the module
        // updater, which depends on it.
        case "ConnectRestart":
          {
            if (systemConnectView != null)
            {
              systemConnectView.Restart();
              moduleUpdaterView?.Restart();
            }
            DisplayTabs();
          }
          break;
        // Same steps as ChangeConfigFileCmd_Executed. The file is reloaded with the current access
        // level before the module updater restarts.
        case "ConfigRestart":
          {
            if (systemConfigView != null)
            {
              systemConfigView.LoadConfigFile(AppAccess);
              moduleUpdaterView?.Restart();
            }
            DisplayTabs();
          }
          break;
        case "FactoryContinue":
          {
            PrivitixLogger.Debug("FactoryContinue", "Reconnect");
            if (systemConnectView != null)
            {
              // Uses Reconnect on the connection view, whereas FactoryContinueCommand_Executed
              // disconnects and connects the LEAL link directly.
              systemConnectView.Reconnect();
              moduleUpdaterView?.Restart();
            }
            DisplayTabs();
          }
          break;
        case "FinishSystemUpdate":

          // GetWindow returns null when this control is not inside a window, and the
          // null-conditional Close then does nothing.
          Window window = Window.GetWindow(this);
          window?.Close();

          break;
      }
    }

    /// <summary>
    /// PreviousTabItem is the tab that was selected when DisplayConfigFileCmd opened this view.
    /// Returning to it undoes the detour; without it, DisplayTabs picks a tab from the current
    /// state.
    /// </summary>
    private void OnDisplayContentViewPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "DoneDisplayContent")
      {
        if (displayContentView.PreviousTabItem != null)
        {
          displayContentView.PreviousTabItem.Focus();
          displayContentView.PreviousTabItem.IsSelected = true;
        }
        else
        {
          DisplayTabs();
        }
      }
    }

    /// <summary>
    /// Same return-to-previous-tab pattern for the backup view, whose PreviousTabItem is set by
    /// BackupWeldSetCmd_Executed.
    /// </summary>
    private void OnBackupWeldSetViewPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "DoneBackupWeldSet")
      {
        if (backupWeldSetView?.PreviousTabItem != null)
        {
          backupWeldSetView.PreviousTabItem.Focus();
          backupWeldSetView.PreviousTabItem.IsSelected = true;
        }
        else
        {
          DisplayTabs();
        }
      }
    }

    /// <summary>
    /// Same return-to-previous-tab pattern for the restore view, whose PreviousTabItem is set by
    /// RestoreWeldSetCmd_Executed.
    /// </summary>
    private void OnRestoreWeldSetViewPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "DoneRestoreWeldSet")
      {
        if (restoreWeldSetView?.PreviousTabItem != null)
        {
          restoreWeldSetView.PreviousTabItem.Focus();
          restoreWeldSetView.PreviousTabItem.IsSelected = true;
        }
        else
        {
          DisplayTabs();
        }
      }
    }

    /// <summary>
    /// Same return-to-previous-tab pattern for the config detail view, whose PreviousTabItem is set
    /// by ShowConfigDetailCmd_Executed.
    /// </summary>
    private void OnShowConfigDetailViePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "DoneShowConfigDetail")
      {
        if (showConfigDetailView?.PreviousTabItem != null)
        {
          showConfigDetailView.PreviousTabItem.Focus();
          showConfigDetailView.PreviousTabItem.IsSelected = true;
        }
        else
        {
          DisplayTabs();
        }
      }

    }


    /// <summary>
    /// Central handler for the module updater. It locks and unlocks tabs around an update and turns
    /// connection model flags into the ModuleUpdateStatus text.
    /// </summary>
    private void OnModuleUpdaterViewPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "StartModuleUpdate")
      {
        // While an update runs, only the module updater tab is left enabled, and even that only
        // for Admin access or above, through SetTabItemEnable.
        DisableAllTabsExcept(TabItmModuleUpdater);
      }
      else if (e.PropertyName == "StopModuleUpdate")
      {
        // Dispatcher.Invoke runs DisplayTabs on the UI thread and waits for it, so this branch
        // works when the stop event is raised from another thread.
        Application.Current.Dispatcher.Invoke(DisplayTabs);
      }
      else if (e.PropertyName == "ModuleInfos")
      {
        NotifyPropertyChanged(e.PropertyName);
      }
      else if (e.PropertyName == "UpdateFileProgressPercentage")
      {
        // Progress updates are dropped while mapping, so the "Mapping..." text set by the
        // MappingInProgress branch is not overwritten.
        if (SystemConnect.MappingInProgress)
        {
          return;
        }
        // The status text becomes the view model's FileUpdateCount string, or empty when no module
        // updater exists.
        this.ModuleUpdateStatus = (moduleUpdaterView == null) ? string.Empty : moduleUpdaterView.ModuleUpdaterVM.FileUpdateCount;
        NotifyPropertyChanged("ModuleUpdateStatus");
      }
      else if (e.PropertyName == "ResetInProgress")
      {
        PrivitixLogger.Debug("SystemUpdaterView", "ResetInProgress");
        this.ModuleUpdateStatus = SystemConnect.ResetInProgress ? "Resetting connection..." : string.Empty;
        NotifyPropertyChanged("ModuleUpdateStatus");
      }
      else if (e.PropertyName == "BootstrapCommand")
      {
        // Bootstrap messages are shown only while the update status is one of the two bootstrap
        // states. Any other status ignores the event.
        if (moduleUpdaterView.ModuleUpdaterVM.ModuleUpdater.UpdateStatus != SystemUpdateStatus.BootStrapInProgress &&
            moduleUpdaterView.ModuleUpdaterVM.ModuleUpdater.UpdateStatus != SystemUpdateStatus.BootStrapCleanInProgress)
          return;

        PrivitixLogger.Debug("SystemUpdaterView", "BootstrapCommand");
        // The model's BootstrapCommand flag selects the direction: true means entering bootstrap,
        // false means leaving it.
        this.ModuleUpdateStatus = SystemConnect.BootstrapCommand ? "Putting into bootstrap..." : "Taking out of bootstrap...";
        NotifyPropertyChanged("ModuleUpdateStatus");
      }
      else if (e.PropertyName == "MappingInProgress")
      {
        PrivitixLogger.Debug("SystemUpdaterView", "MappingInProgress");
        this.ModuleUpdateStatus = SystemConnect.MappingInProgress ? "Mapping..." : string.Empty;
        NotifyPropertyChanged("ModuleUpdateStatus");
      }
      else if (e.PropertyName == "FinishingUp")
      {
        // Closes every child view but leaves the fields set, unlike Stop, which also nulls them
        // and clears the panels.
        systemConnectView?.CloseView();
        systemConfigView?.CloseView();
        moduleUpdaterView?.CloseView();
        backupWeldSetView?.CloseView();
        restoreWeldSetView?.CloseView();
        updaterMiscView?.CloseView();
        displayContentView?.CloseView();
        showConfigDetailView?.CloseView();
        transitionView?.CloseView();
      }
      else if (e.PropertyName == "ModuleUpdateReady")
      {
        // In auto mode with Service access, the update starts as soon as the module updater
        // reports ready, without a user command.
        if (autoProcess && AppAccess == TorreNixAccess.Service)
        {
          moduleUpdaterView?.ModuleUpdaterVM.UpdateCommand_Executed();
        }
      }
    }

    #endregion

    /// <summary>
    /// Checks only that the config directory exists, not that any notes are in it.
    /// DisplayReleaseNote can still find none and show the "Not Ready" popup.
    /// </summary>
    public bool HasReleaseNote()
    {
      return SystemConfig != null && !string.IsNullOrEmpty(SystemConfig.ConfigDirectory) && Directory.Exists(SystemConfig.ConfigDirectory);
    }

    public void DisplayReleaseNote()
    {
      // Same guard as HasReleaseNote, so a missing config or directory returns silently without a
      // popup.
      if (SystemConfig == null || string.IsNullOrEmpty(SystemConfig.ConfigDirectory) || !Directory.Exists(SystemConfig.ConfigDirectory))
        return;

      ObservableCollection<CommonDefs.PrivitixWeldReleaseNote> notes = new ObservableCollection<CommonDefs.PrivitixWeldReleaseNote>();
      // Offline path, taken when there is no link or no module updater. Notes are matched from
      // files in the config directory; otherwise the module updater supplies them.
      if (SystemConnect == null || !SystemConnect.LEALConnected || ModuleUpdater == null)
      {
        // Both file lists are taken once, before the loops. If there are no .doc files at all,
        // there is nothing to match.
        string[] files = Directory.GetFiles(SystemConfig.ConfigDirectory, "*.doc");
        string[] savs = Directory.GetFiles(SystemConfig.ConfigDirectory, "*.sav");
        if (files.Length == 0)
          return;

        string productSw = "";
        // Each page that names a parameter file can contribute notes. Pages with a null ParamFile
        // are skipped.
        foreach (ConfigSFPageInfo pageInfo in SystemConfig.SFPageInfos)
        {
          string sav = pageInfo.ParamFile;
          if (sav == null) continue;

          // A missing parameter file shows one message box for that page, and the loop goes on
          // with the next page.
          if (!File.Exists(SystemConfig.ConfigDirectory + "\\" + sav))
          {
            MessageBox.Show(sav + " not found");
            continue;
          }

          foreach (string filename in files)
          {
            // Documents whose name without extension starts with "~" are skipped.
            if (Path.GetFileNameWithoutExtension(filename).StartsWith("~"))
              continue;

            foreach (string savFile in savs)
            {
              // Exact, case-sensitive match between the .sav file name and the page's ParamFile.
              if (Path.GetFileName(savFile).Equals(sav))
              {
                byte[] fileBytes = File.ReadAllBytes(savFile);
                // Product and software strings are read as 64-byte UTF-8 fields at fixed offsets
                // and cut at the first NUL. The whole .sav file is loaded, and it must hold at
                // least 198 bytes for both reads.
                string product = Encoding.UTF8.GetString(fileBytes, 134, 64);
                product = product.Split('\0')[0];
                string sw = Encoding.UTF8.GetString(fileBytes, 70, 64);
                sw = sw.Split('\0')[0];

                string docName = Path.GetFileNameWithoutExtension(filename);

                // A document matches when its name contains the first six characters of the
                // software string. For example, software "AB1234-7" gives "AB1234", which matches
                // "Notes_AB1234_rev". A string shorter than six characters never matches.
                if (sw.Length >= 6 && docName.Contains(sw.Substring(0, 6)) && !docName.Equals(productSw))
                {
                  notes.Add(new CommonDefs.PrivitixWeldReleaseNote()
                  {
                    Product = product,
                    Software = sw,
                    ConfigFile = filename
                  });

                  // productSw remembers only the last document added. It blocks an immediate
                  // repeat of the same document, such as when two matching .sav files sit in the
                  // inner loop.
                  productSw = docName;
                }
              }
            }
          }
        }
      }
      else
      {
        // With a live link and a module updater, the module updater model supplies the notes
        // instead of the file scan.
        notes = ModuleUpdater.GetReleaseNoteFile();
      }

      // Both paths end here, so the user is told when no note was found, whether offline or
      // connected.
      if (notes.Count == 0)
      {
        TorreNixControls.PopupMessage("Not Ready", "No release note found for the current update stage");
        return;
      }

      ReleaseNoteDisplay releaseNoteDisplay = new ReleaseNoteDisplay(notes);
      releaseNoteDisplay.ShowDialog();
    }

    #region Documentation

    /// <summary>
    /// Cached "Name version X" text for the assembly that defines LEAL_Connection. It is built on
    /// the first read, and later reads return the stored string.
    /// </summary>
    private string lealAssemblyVersion;
    private string LealAssemblyVersion
    {
      get
      {
        if (string.IsNullOrEmpty(lealAssemblyVersion))
        {
          lealAssemblyVersion = string.Empty;
          AssemblyName assemblyName = typeof(LEAL_Connection).Assembly.GetName();
          lealAssemblyVersion = string.Format("{0} version {1}", assemblyName.Name, assemblyName.Version);
        }

        return lealAssemblyVersion;
      }
    }

    public string GetAppInfo()
    {
      StringBuilder txt = new StringBuilder();
      try
      {
        txt.Append(AppName);
        txt.Append(" Version ");
        if (Application.Current.MainWindow != null)
        {
          txt.Append(Application.Current.MainWindow.GetType().Assembly.GetName().Version);
        }
        txt.Append(Environment.NewLine);
        object[] customAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
        txt.Append(((AssemblyCopyrightAttribute)customAttributes[0]).Copyright);
        txt.Append(Environment.NewLine);
        txt.Append(Environment.NewLine);

        if (!string.IsNullOrEmpty(this.LealAssemblyVersion))
        {
          txt.Append(this.LealAssemblyVersion);
        }
        txt.Append(Environment.NewLine);
      }
      catch
      {
      }

      return txt.ToString();
    }

    #endregion

    /// <summary>
    /// Entry point required by the host interface. It discards StartSystemUpdater's success flag.
    /// </summary>
    public void Start(string[] updateParams = null)
    {
      StartSystemUpdater(updateParams);
    }

    /// <summary>
    /// Closes child views roughly in reverse order of creation and nulls each field. The lazy
    /// creators and the null checks in the handlers then treat them as absent on a later
    /// StartSystemUpdater.
    /// </summary>
    public void Stop()
    {
      systemUpdaterStopped = true;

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
      // These three views are only dropped, not closed. Their panels are cleared below.
      backupWeldSetView = null;
      restoreWeldSetView = null;
      showConfigDetailView = null;

      // Clearing the panels lets a later StartSystemUpdater add fresh views without stacking them
      // on old ones.
      this.TabPnlModuleUpdater.Children.Clear();
      this.TabPnlConnection.Children.Clear();
      this.TabPnlConfiguration.Children.Clear();
      this.TabPnlUpdaterMisc.Children.Clear();
      this.TabPnlDisplayContent.Children.Clear();
      this.TabPnlShowConfigDetail.Children.Clear();
      this.TabPnlBackupRestore.Children.Clear();
      this.TabPnlBackupWeldSet.Children.Clear();
      this.TabPnlRestoreWeldSet.Children.Clear();
      this.TabPnlTransition.Children.Clear();
    }

    /// <summary>
    /// Returns 1 when there is no module updater and 2 during BootStrapCleanInProgress. In every
    /// other case it returns the integer value of the update status.
    /// </summary>
    public int GetAppStatus()
    {
      if (ModuleUpdater == null)
      {
        return 1;
      }

      if (ModuleUpdater.UpdateStatus != SystemUpdateStatus.BootStrapCleanInProgress)
      {
        return (int)ModuleUpdater.UpdateStatus;
      }

      return 2;
    }

    /// <summary>
    /// Takes the app name, the access level and a width handed on to DisplayContentView. Access
    /// must be set before SetAllTabItemVisible, because that method reads it.
    /// </summary>
    public SystemUpdaterView(string appName, TorreNixAccess appAccess, double childPanelWidth = 0)
    {
      InitializeComponent();
      // The lock is static, so it is shared by every instance of this view while these fields are
      // set.
      lock (_singletonLock)
      {
        AppName = appName;
        AppAccess = appAccess;
        // Auto mode is off until StartSystemUpdater finds a -AUTO or /AUTO argument.
        autoProcess = false;
        MainChildPanelWidth = childPanelWidth;
        SetAllTabItemVisible();
      }
    }

    /// <summary>
    /// Falls back to fixed text when the connection view has not been created or has been dropped
    /// by Stop.
    /// </summary>
    public string SystemConnectionInfo
    {
      get
      {
        if (systemConnectView != null)
        {
          return systemConnectView.SystemConnectionInfo;
        }

        return "System not connected";
      }
    }

    public string SystemConfigurationInfo
    {
      get
      {
        if (systemConfigView != null)
        {
          return systemConfigView.SystemConfigurationInfo;
        }

        return "System not configured";
      }
    }

    /// <summary>
    /// Set only by the module updater handler. The private setter raises nothing, so each
    /// assignment is followed by an explicit notification.
    /// </summary>
    public string ModuleUpdateStatus { get; private set; }

    public string GetAppName()
    {
      return this.AppName;
    }

    public TorreNixAccess GetAppAccess()
    {
      return this.AppAccess;
    }

    /// <summary>
    /// Width passed to DisplayContentView when it is created. It defaults to 0.
    /// </summary>
    public double MainChildPanelWidth { get; private set; }

    private static readonly object _singletonLock = new object();
    private string AppName;
    private TorreNixAccess AppAccess;
    /// <summary>
    /// Set to false by StartSystemUpdater and to true by Stop. It is also writable through
    /// SystemUpdaterStopped.
    /// </summary>
    private bool systemUpdaterStopped;
    private SystemConnectView systemConnectView;
    private SystemConfigView systemConfigView;
    private ModuleUpdaterView moduleUpdaterView;
    private UpdaterMiscView updaterMiscView;
    private BackupWeldSetView backupWeldSetView;
    private RestoreWeldSetView restoreWeldSetView;
    /// <summary>
    /// True only after a -AUTO or /AUTO argument. It makes DisplayTabs close the window instead of
    /// waiting, and lets ModuleUpdateReady start the update for Service access.
    /// </summary>
    private bool autoProcess;
    private DisplayContentView displayContentView;
    private ShowConfigDetailView showConfigDetailView;
    private TransitionView transitionView;
    /// <summary>
    /// Guards the auto-mode window close so that Close is requested at most once, even if
    /// DisplayTabs runs again during closing.
    /// </summary>
    private bool isClosing;

    /// <summary>
    /// Pass-through to the connection view's model. It returns null when that view is absent, and
    /// the release note and status code rely on that null.
    /// </summary>
    public SystemConnectModel SystemConnect
    {
      get
      {
        if (systemConnectView == null)
        {
          return null;
        }

        return systemConnectView.SystemConnect;
      }
    }

    /// <summary>
    /// Pass-through to the config view's model, or null when that view is absent.
    /// </summary>
    public SystemConfigModel SystemConfig
    {
      get
      {
        if (systemConfigView == null)
        {
          return null;
        }

        return systemConfigView.SystemConfig;
      }
    }

    /// <summary>
    /// Pass-through to the module updater view's model. GetAppStatus returns 1 when it is null.
    /// </summary>
    public ModuleUpdaterModel ModuleUpdater
    {
      get
      {
        if (moduleUpdaterView == null)
        {
          return null;
        }

        return moduleUpdaterView.ModuleUpdater;
      }
    }

    public bool SystemUpdaterStopped { get => systemUpdaterStopped; set => systemUpdaterStopped = value; }

    /// <summary>
    /// Initialises only the XAML. The name, access and width keep their default values.
    /// </summary>
    private SystemUpdaterView()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Parses arguments, then starts the views in dependency order: config, connection, module
    /// updater, misc. It returns false when a required view is missing or the config is not ready.
    /// </summary>
    public bool StartSystemUpdater(string[] updateParams)
    {
      this.systemUpdaterStopped = false;

      string ipAddrStr = string.Empty;
      string configNameStr = string.Empty;
      string tcpPortStr = string.Empty;
      string udpPortStr = string.Empty;
      string comPortStr = string.Empty;
      string baudRateStr = string.Empty;

      StringBuilder sb = new StringBuilder();
      // Non-empty arguments are joined with spaces only for the log line. They are parsed
      // separately below.
      if (updateParams != null && updateParams.Length > 0)
      {
        foreach (string s in updateParams)
        {
          if (!string.IsNullOrEmpty(s))
          {
            sb.Append(" " + s);
          }
        }
      }
      PrivitixLogger.Info("Updater View", "StartSystemUpdater " + sb);

      if (updateParams != null && updateParams.Length > 0)
      {
        for (int ind = 0; ind < updateParams.Length; ind++)
        {
          // The config file flag takes the next argument as a path. This branch has no continue,
          // so the consumed value is also tested against the flags below; for example "/I -AUTO"
          // sets the path to "-AUTO" and also turns on auto mode.
          if (updateParams[ind].ToUpper() == "/I" || updateParams[ind].ToUpper() == "/INI" || updateParams[ind].ToUpper() == "-I" || updateParams[ind].ToUpper() == "-INI")
          {
            if (ind < updateParams.Length - 1)
              configNameStr = updateParams[++ind];
          }

          // Mode, SFRETRY and RESTARTDELAY consume their value but do not use it here. A flag
          // given as the last argument consumes nothing.
          if (updateParams[ind].ToUpper() == "/M" || updateParams[ind].ToUpper() == "/MODE" || updateParams[ind].ToUpper() == "-M" || updateParams[ind].ToUpper() == "-MODE")
          {
            if (ind < updateParams.Length - 1)
            {
              ind++;
            }
            continue;
          }

          // The host is kept as text. StartSystemConnectView only uses it when no COM port was
          // given.
          if (updateParams[ind].ToUpper() == "/IP" || updateParams[ind].ToUpper() == "/HOST" || updateParams[ind].ToUpper() == "-IP" || updateParams[ind].ToUpper() == "-HOST")
          {
            if (ind < updateParams.Length - 1)
              ipAddrStr = updateParams[++ind];
            continue;
          }

          if (updateParams[ind].ToUpper() == "-TCP" || updateParams[ind].ToUpper() == "/TCP")
          {
            if (ind < updateParams.Length - 1)
              tcpPortStr = updateParams[++ind];
            continue;
          }

          if (updateParams[ind].ToUpper() == "-UDP" || updateParams[ind].ToUpper() == "/UDP")
          {
            if (ind < updateParams.Length - 1)
              udpPortStr = updateParams[++ind];
            continue;
          }

          if (updateParams[ind].ToUpper() == "-COMPORT" || updateParams[ind].ToUpper() == "/COMPORT")
          {
            if (ind < updateParams.Length - 1)
              comPortStr = updateParams[++ind];
            continue;
          }

          if (updateParams[ind].ToUpper() == "-BAUD" || updateParams[ind].ToUpper() == "/BAUD")
          {
            if (ind < updateParams.Length - 1)
              baudRateStr = updateParams[++ind];
            continue;
          }

          if (updateParams[ind].ToUpper() == "-SFRETRY" || updateParams[ind].ToUpper() == "/SFRETRY")
          {
            if (ind < updateParams.Length - 1)
            {
              ind++;
            }

            continue;
          }

          if (updateParams[ind].ToUpper() == "-RESTARTDELAY" || updateParams[ind].ToUpper() == "/RESTARTDELAY")
          {
            if (ind < updateParams.Length - 1)
            {
              ind++;
            }

            continue;
          }

          // Accepted and ignored, with no value. Unknown arguments also fall through the loop
          // without effect.
          if (updateParams[ind].ToUpper() == "-SKIPBACKUP" || updateParams[ind].ToUpper() == "/SKIPBACKUP")
          {
            continue;
          }

          if (updateParams[ind].ToUpper() == "-AUTO" || updateParams[ind].ToUpper() == "/AUTO")
          {
            this.autoProcess = true;
            continue;
          }

          if (updateParams[ind].ToUpper() == "/DEBUG" || updateParams[ind].ToUpper() == "-DEBUG")
          {
            // Turns on debug logging globally for the logger.
            PrivitixLogger.DebugLogging = true;
            continue;
          }
        }
      }

      try
      {
        // The config view comes first, because the module updater needs it and the connection view
        // does not.
        StartSystemConfigView(configNameStr);
        if (systemConfigView == null)
        {
          PrivitixLogger.Error("Updater View", "System updater failed to start the System Configuration view.");
          return false;
        }

        // StartSystemConfigView has already shown an error and asked the application to shut down
        // in this case.
        if (!systemConfigView.ConfigReady)
        {
          PrivitixLogger.Error("Updater View", "Config file not ready.");
          return false;
        }

        // A COM port takes precedence: any host, TCP or UDP arguments are then ignored.
        if (!string.IsNullOrEmpty(comPortStr))
        {
          StartSystemConnectView(comPortStr, baudRateStr);
        }
        else
        {
          StartSystemConnectView(ipAddrStr, tcpPortStr, udpPortStr, this.autoProcess);
        }

        if (systemConnectView == null)
        {
          PrivitixLogger.Error("Updater View", "System updater failed to start the System Conection view.");
          return false;
        }

        // Created eagerly here. The event handlers and DisplayTabs only create it when this field
        // is still null.
        this.moduleUpdaterView = StartModuleUpdater(systemConnectView, systemConfigView);
        if (this.moduleUpdaterView == null)
        {
          PrivitixLogger.Error("Updater View", "System updater failed to start the Module Updater view, exit here");
          return false;
        }
        this.moduleUpdaterView.PropertyChanged += new PropertyChangedEventHandler(this.OnModuleUpdaterViewPropertyChanged);

        // The misc view is reused if it already exists. The handler is attached afterwards in both
        // cases.
        if (this.updaterMiscView == null)
        {
          this.updaterMiscView = StartUpdaterMisc(this.moduleUpdaterView);
          if (this.moduleUpdaterView == null)
          {
            PrivitixLogger.Error("Updater View", "System updater failed to start the updater misc view, exit here");
            return false;
          }
        }

        this.updaterMiscView.PropertyChanged += new PropertyChangedEventHandler(this.OnUpdaterMiscViewPropertyChanged);

        // DataContext is set before DisplayTabs so that bindings to the summary properties are
        // live when tabs appear.
        this.DataContext = this;
        this.DisplayTabs();

        // A config that is ready but not validated asks the user for a file before the link
        // starts.
        if (!this.systemConfigView.ConfigFileReadyAndValidated)
        {
          this.systemConfigView.PromptForFile();
        }

        // The link starts last, after every handler is attached, so that its connect events reach
        // OnSystemConnectViewPropertyChanged.
        systemConnectView.InitLEALConnection();
      }
      catch (Exception e)
      {
        // After an exception is logged, execution continues and the method still returns true.
        PrivitixLogger.Exception("Updater View", "StartSystemUpdater caused an exception: ", e);
      }

      return true;
    }

    /// <summary>
    /// Uses the given path only when the file exists. Otherwise the view gets an empty name and
    /// picks a file itself.
    /// </summary>
    private void StartSystemConfigView(string configNameStr)
    {
      if (!string.IsNullOrEmpty(configNameStr) && File.Exists(configNameStr))
      {
        PrivitixLogger.Info("Updater View", "StartSystemUpdater with config file: " + configNameStr);
        systemConfigView = new SystemConfigView(configNameStr);
      }
      else
      {
        systemConfigView = new SystemConfigView(string.Empty);
      }

      // An unready config shows one of two messages and calls Shutdown. Shutdown does not stop
      // this method, so the view is still added below and StartSystemUpdater then returns false.
      if (!systemConfigView.ConfigReady)
      {
        if (systemConfigView.SystemConfig.FileConfig != null)
          TorreNixControls.PopupMessage("Error", "Unable to locate update file(s).\n\r" + systemConfigView.SystemConfig.FileConfig.ErrorMessage + "\n\n\rPlease check the log file for details.\n\n\rClick OK to close this app.");
        else
          TorreNixControls.PopupMessage("Error", "Failed to select a config file (*.ini or *.lego)");

        Application.Current.Shutdown();
      }

      this.TabPnlConfiguration.Children.Add(this.systemConfigView);
      if (systemConfigView != null)
      {
        systemConfigView.PropertyChanged += new PropertyChangedEventHandler(this.OnSystemConfigViewPropertyChanged);
      }
    }

    /// <summary>
    /// Builds the network connection view and, when a host is given, pre-sets the link the
    /// connection dialog will use.
    /// </summary>
    private void StartSystemConnectView(string ipAddrStr, string tcpPortStr, string udpPortStr, bool auto = false)
    {
      PrivitixLogger.Debug("SystemUpdaterView.StartSystemConnectView");

      systemConnectView = new SystemConnectView(auto);
      if (systemConnectView.LEALConnView == null)
      {
        PrivitixLogger.Error("Updater View", "Failed to initialize the System Connect");
      }

      // The tab shows the inner LEAL connection view, not the wrapper.
      TabItmConnection.Content = systemConnectView.LEALConnView;
      if (systemConnectView != null)
      {
        systemConnectView.PropertyChanged += new PropertyChangedEventHandler(OnSystemConnectViewPropertyChanged);
      }

      LEAL_Connection pLEALConnection = null;
      if (!string.IsNullOrEmpty(ipAddrStr))
      {
        int port;
        // TCP wins when its port parses. For example, TCP "abc" with UDP "6000" gives UDP on port
        // 6000, and neither given gives TCP on the connection's default port.
        if (!string.IsNullOrEmpty(tcpPortStr) && int.TryParse(tcpPortStr, out port))
        {
          PrivitixLogger.Info("Updater View", "StartSystemUpdater with TCP: " + ipAddrStr + "(" + port.ToString() + ")");
          pLEALConnection = new LEAL_TcpConnection(ipAddrStr, port);
        }
        else if (!string.IsNullOrEmpty(udpPortStr) && int.TryParse(udpPortStr, out port))
        {
          PrivitixLogger.Info("Updater View", "StartSystemUpdater with UDP: " + ipAddrStr + "(" + port.ToString() + ")");
          pLEALConnection = new LEAL_UdpConnection(ipAddrStr, port);
        }
        else
        {
          PrivitixLogger.Info("Updater View", "StartSystemUpdater with TCP: " + ipAddrStr);
          pLEALConnection = new LEAL_TcpConnection(ipAddrStr);
        }
      }

      // With no host, or no inner view, nothing is preset and the user chooses the connection in
      // the dialog.
      if (pLEALConnection != null && systemConnectView.LEALConnView != null)
      {
        systemConnectView.LEALConnView.ResultConnection = pLEALConnection;
      }
    }

    /// <summary>
    /// Serial variant. It always builds the connection view with auto set to false.
    /// </summary>
    private void StartSystemConnectView(string comPort, string baudRate)
    {
      systemConnectView = new SystemConnectView(false);
      if (systemConnectView.LEALConnView == null)
      {
        PrivitixLogger.Error("Updater View", "Failed to initialize the System Connect");
      }

      TabItmConnection.Content = systemConnectView.LEALConnView;
      if (systemConnectView != null)
      {
        systemConnectView.PropertyChanged += new PropertyChangedEventHandler(OnSystemConnectViewPropertyChanged);
      }

      LEAL_Connection pLEALConnection = null;
      if (!string.IsNullOrEmpty(comPort))
      {
        PrivitixLogger.Info("Updater View", "StartSystemUpdater on " + comPort);
        LEAL_SerialConnection pLEALConnectionSer = new LEAL_SerialConnection();

        int baud;
        // A missing or non-numeric baud rate falls back to 19200.
        if (string.IsNullOrEmpty(baudRate) || !int.TryParse(baudRate, out baud))
        {
          baud = 19200;
        }

        pLEALConnectionSer.BaudRate = baud;

        pLEALConnection = pLEALConnectionSer;
      }

      if (pLEALConnection != null && systemConnectView.LEALConnView != null)
      {
        systemConnectView.LEALConnView.ResultConnection = pLEALConnection;
      }
    }

    /// <summary>
    /// Adds a new view to the module updater panel on each call. Callers attach the handler
    /// themselves, and they only call this while the field is null.
    /// </summary>
    private ModuleUpdaterView StartModuleUpdater(SystemConnectView sysConnectView, SystemConfigView sysConfigView)
    {
      ModuleUpdaterView modUpdaterView = new ModuleUpdaterView(sysConnectView, sysConfigView, AppAccess, autoProcess);
      this.TabPnlModuleUpdater.Children.Add(modUpdaterView);

      return modUpdaterView;
    }

    private UpdaterMiscView StartUpdaterMisc(ModuleUpdaterView modUpdaterView)
    {
      // ActualWidth is read at this moment and is 0 before layout. DisplayTabs later passes the
      // current width through SetDockPanelWidth.
      UpdaterMiscView updMiscView = new UpdaterMiscView(modUpdaterView, DckPnlSystemUpdate.ActualWidth);
      this.TabPnlUpdaterMisc.Children.Add(updMiscView);

      return updMiscView;
    }

    /// <summary>
    /// Creates the viewer once. Its tab header is kept collapsed and disabled, and it is reached
    /// only by selecting the tab from code.
    /// </summary>
    private void StartDisplayContent()
    {
      if (displayContentView == null)
      {
        displayContentView = new DisplayContentView(this.MainChildPanelWidth);
      }

      if (displayContentView == null)
      {
        return;
      }

      if (!this.TabPnlDisplayContent.Children.Contains(displayContentView))
      {
        this.TabPnlDisplayContent.Children.Add(displayContentView);

        this.TabItmDisplayContent.IsEnabled = SetTabItemEnable(false);
        this.TabItmDisplayContent.Visibility = SetTabItemVisible(false);
      }

      // Each call adds another handler. DisplayConfigFileCmd_Executed calls this only while the
      // field is null.
      displayContentView.PropertyChanged += new PropertyChangedEventHandler(OnDisplayContentViewPropertyChanged);
    }

    /// <summary>
    /// Same lazy pattern for the config detail view, built around the config view's view model.
    /// </summary>
    private void StartShowConfigDetail(SystemConfigViewModel systemConfigVM)
    {
      if (showConfigDetailView == null)
      {
        showConfigDetailView = new ShowConfigDetailView(systemConfigVM);
      }

      if (showConfigDetailView == null)
      {
        return;
      }

      if (!this.TabPnlShowConfigDetail.Children.Contains(showConfigDetailView))
      {
        this.TabPnlShowConfigDetail.Children.Add(showConfigDetailView);
      }

      showConfigDetailView.PropertyChanged += new PropertyChangedEventHandler(OnShowConfigDetailViePropertyChanged);
    }

    /// <summary>
    /// Creates and hosts the backup view. Its tab is shown and enabled only for Admin access or
    /// above. The handler is added per call, and the command calls this only while the field is
    /// null.
    /// </summary>
    private BackupWeldSetView StartBackupWeldSet(SystemConnectView sysConnectView)
    {
      if (backupWeldSetView == null)
      {
        backupWeldSetView = new BackupWeldSetView(sysConnectView);
      }

      if (backupWeldSetView == null)
      {
        PrivitixLogger.Error("Updater View", "Failed to initialize the File Backup, stop");
        return null;
      }

      if (!this.TabPnlBackupWeldSet.Children.Contains(backupWeldSetView))
      {
        this.TabPnlBackupWeldSet.Children.Add(backupWeldSetView);
        this.TabItmBackupWeldSet.IsEnabled = SetTabItemEnable(true);
        this.TabItmBackupWeldSet.Visibility = SetTabItemVisible(true);
      }

      backupWeldSetView.PropertyChanged += new PropertyChangedEventHandler(OnBackupWeldSetViewPropertyChanged);

      return backupWeldSetView;
    }


    /// <summary>
    /// Restore counterpart of StartBackupWeldSet, with the same access rule and the same one-call
    /// expectation.
    /// </summary>
    private RestoreWeldSetView StartRestoreWeldSet(SystemConnectView sysConnectView)
    {
      if (restoreWeldSetView == null)
      {
        restoreWeldSetView = new RestoreWeldSetView(sysConnectView);
      }

      if (restoreWeldSetView == null)
      {
        PrivitixLogger.Error("Updater View", "Failed to initialize the File Restore, stop");
        return null;
      }

      if (!this.TabPnlRestoreWeldSet.Children.Contains(restoreWeldSetView))
      {
        this.TabPnlRestoreWeldSet.Children.Add(restoreWeldSetView);
        this.TabItmRestoreWeldSet.IsEnabled = SetTabItemEnable(true);
        this.TabItmRestoreWeldSet.Visibility = SetTabItemVisible(true);
      }

      restoreWeldSetView.PropertyChanged += new PropertyChangedEventHandler(OnRestoreWeldSetViewPropertyChanged);

      return restoreWeldSetView;
    }

    /// <summary>
    /// Creates the transition view once and hosts it with its tab header collapsed and disabled.
    /// </summary>
    private TransitionView StartTransition()
    {

      if (transitionView == null)
      {
        transitionView = new TransitionView();
      }

      if (transitionView == null)
      {
        return null;
      }

      if (!this.TabPnlDisplayContent.Children.Contains(transitionView))
      {
        this.TabPnlDisplayContent.Children.Add(transitionView);
        this.TabItmTransition.IsEnabled = SetTabItemEnable(false);
        this.TabItmTransition.Visibility = SetTabItemVisible(false);
      }

      return transitionView;
    }

    /// <summary>
    /// The four helpers share one rule: the requested state applies only for Admin access or above.
    /// For example, Service access with true still gives false or Collapsed.
    /// </summary>
    private bool SetTabItemEnable(bool en)
    {
      if (AppAccess >= TorreNixAccess.Admin && en)
      {
        return true;
      }
      return false;
    }

    private bool SetTabPanelEnable(bool en)
    {
      if (AppAccess >= TorreNixAccess.Admin && en)
      {
        return true;
      }
      return false;
    }
    private Visibility SetTabPanelVisible(bool en)
    {
      if (AppAccess >= TorreNixAccess.Admin && en)
      {
        return Visibility.Visible;
      }
      return Visibility.Collapsed;
    }

    private Visibility SetTabItemVisible(bool en)
    {
      if (AppAccess >= TorreNixAccess.Admin && en)
      {
        return Visibility.Visible;
      }
      return Visibility.Collapsed;
    }

    /// <summary>
    /// Initial layout: the four main tabs follow the access level, and the helper tabs start
    /// collapsed until their views are opened.
    /// </summary>
    private void SetAllTabItemVisible()
    {
      this.TabItmConnection.Visibility = AppAccess >= TorreNixAccess.Admin ? Visibility.Visible : Visibility.Collapsed;
      this.TabItmConfiguration.Visibility = AppAccess >= TorreNixAccess.Admin ? Visibility.Visible : Visibility.Collapsed;
      this.TabItmModuleUpdater.Visibility = (AppAccess >= TorreNixAccess.Admin) ? Visibility.Visible : Visibility.Collapsed;
      this.TabItmUpdaterMisc.Visibility = AppAccess >= TorreNixAccess.Admin ? Visibility.Visible : Visibility.Collapsed;
      this.TabItmDisplayContent.Visibility = Visibility.Collapsed;
      this.TabItmShowConfigDetail.Visibility = Visibility.Collapsed;
      this.TabItmBackupRestore.Visibility = Visibility.Collapsed;
      this.TabItmBackupWeldSet.Visibility = Visibility.Collapsed;
      this.TabItmRestoreWeldSet.Visibility = Visibility.Collapsed;
      this.TabItmTransition.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Tabs not listed here, such as display content, keep their current state.
    /// </summary>
    private void DisableAllTabsExcept(TabItem activeTab)
    {
      this.TabItmConnection.IsEnabled = SetTabItemEnable(this.TabItmConnection == activeTab);
      this.TabItmConfiguration.IsEnabled = SetTabItemEnable(this.TabItmConfiguration == activeTab);
      this.TabItmModuleUpdater.IsEnabled = SetTabItemEnable(this.TabItmModuleUpdater == activeTab);
      this.TabItmUpdaterMisc.IsEnabled = SetTabItemEnable(this.TabItmUpdaterMisc == activeTab);
      this.TabItmBackupRestore.IsEnabled = SetTabItemEnable(this.TabItmBackupRestore == activeTab);
    }

    /// <summary>
    /// Chooses the tab to show: configuration while the config is not usable, connection while the
    /// link is down, and otherwise the module updater or the misc report.
    /// </summary>
    private void DisplayTabs()
    {
      this.TabItmConnection.IsEnabled = SetTabItemEnable(true);
      this.TabItmConnection.Visibility = SetTabItemVisible(true);
      // The connection panel is always made visible, while the configuration panel follows the
      // access rule.
      this.TabPnlConnection.Visibility = Visibility.Visible;

      this.TabItmConfiguration.IsEnabled = SetTabItemEnable(true);
      this.TabItmConfiguration.Visibility = SetTabItemVisible(true);
      this.TabPnlConfiguration.Visibility = SetTabPanelVisible(true);

      // Until both core views exist, only the two base tabs are set.
      if (systemConnectView == null || systemConfigView == null)
      {
        return;
      }

      if (string.IsNullOrEmpty(systemConfigView.ConfigFileName) || !systemConfigView.ConfigReady || !systemConfigView.ConfigValidated)
      {
        DisplayOtherTabs(false);
        // Backup/restore is enabled regardless of access, but its header is still hidden below
        // Admin.
        TabItmBackupRestore.IsEnabled = true;
        TabItmBackupRestore.Visibility = SetTabItemVisible(true);

        systemConfigView.Prepare();

        TabItmConfiguration.Focus();
        TabItmConfiguration.IsSelected = true;
      }
      else if (systemConnectView.LEALConnection == null || !systemConnectView.LEALConnection.Connected)
      {
        // In auto mode a lost or missing link closes the window, unless maintenance has already
        // finished.
        if (autoProcess)
        {
          // With no module updater, the null-conditional gives null, which is not equal to
          // MaintenanceDone, so the window closes.
          if (moduleUpdaterView?.UpdateStatus != SystemUpdateStatus.MaintenanceDone)
          {
            Window thisWindow = Window.GetWindow(this);
            if (!isClosing)
            {
              isClosing = true;
              thisWindow?.Close();
            }

            return;
          }
        }

        DisplayOtherTabs(false);
        systemConnectView.PrepareView();

        TabItmConnection.Focus();
        TabItmConnection.IsSelected = true;
      }
      else
      {
        // Covers a link that came up before any handler created the module updater. Prepare is
        // called only for a view created here.
        if (moduleUpdaterView == null)
        {
          moduleUpdaterView = StartModuleUpdater(systemConnectView, systemConfigView);
          if (moduleUpdaterView == null)
          {
            PrivitixLogger.Error("Updater View", "The module updater view failed to be started. STOP");
          }
          else
          {
            moduleUpdaterView.PropertyChanged += new PropertyChangedEventHandler(this.OnModuleUpdaterViewPropertyChanged);
            moduleUpdaterView.Prepare();
          }
        }

        DisplayOtherTabs(true);

        // Maintenance done or bootstrap in progress keeps the user on the module updater tab.
        if (moduleUpdaterView != null &&
            (SystemUpdateStatus.MaintenanceDone == moduleUpdaterView.UpdateStatus ||
            SystemUpdateStatus.BootStrapInProgress == moduleUpdaterView.UpdateStatus ||
            SystemUpdateStatus.BootStrapCleanInProgress == moduleUpdaterView.UpdateStatus))
        {
          // The direct Visible is then replaced by the access rule, so below Admin the header ends
          // up Collapsed while the tab is still selected.
          this.TabItmModuleUpdater.Visibility = Visibility.Visible;

          this.TabItmModuleUpdater.Focus();
          this.TabItmModuleUpdater.Visibility = SetTabItemVisible(true);
          this.TabItmModuleUpdater.IsSelected = true;
        }
        else if (updaterMiscView != null && TabItmUpdaterMisc != null)
        {
          // In auto mode, reaching the report stage closes the window instead of showing the
          // report.
          if (autoProcess)
          {
            Window thisWindow = Window.GetWindow(this);
            if (!isClosing)
            {
              isClosing = true;
              thisWindow?.Close();
            }

            return;
          }

          // The width is refreshed here, because the value captured at creation may have been
          // taken before layout.
          updaterMiscView.SetDockPanelWidth(DckPnlSystemUpdate.ActualWidth);
          updaterMiscView.UpdaterMiscAction = "Display Report";

          TabItmUpdaterMisc.Focus();
          TabItmUpdaterMisc.IsSelected = true;
        }
      }
    }

    /// <summary>
    /// The module updater tab's enabled state takes the flag directly. The misc tab and both
    /// visibilities go through the access rule.
    /// </summary>
    private void DisplayOtherTabs(bool en)
    {
      this.TabItmModuleUpdater.IsEnabled = en;
      this.TabItmUpdaterMisc.IsEnabled = SetTabItemEnable(en);

      this.TabItmModuleUpdater.Visibility = SetTabItemVisible(en);
      this.TabItmUpdaterMisc.Visibility = SetTabItemVisible(en);

      this.TabPnlModuleUpdater.Visibility = Visibility.Visible;
      this.TabPnlUpdaterMisc.Visibility = Visibility.Visible;
    }

    private void TabMainArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Each command is created on first read and cached, so later bindings get the same instance.
    /// </summary>
    ExecutableCommand factoryContinueCmd;
    public ExecutableCommand FactoryContinueCmd
    {
      get
      {
        return factoryContinueCmd ??
          (factoryContinueCmd = new ExecutableCommand(param =>
          {
            FactoryContinueCommand_Executed();
          },
          (param) =>
          {
            return FactoryContinueCommand_CanExecute;
          }));
      }
    }

    public bool FactoryContinueCommand_CanExecute
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Drops the LEAL link without the flag set, connects it again, then recomputes the tabs from
    /// the new state.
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

    ExecutableCommand connectCmd;
    public ExecutableCommand ChangeConnectionCmd
    {
      get
      {
        return connectCmd ??
          (connectCmd = new ExecutableCommand(param =>
          {
            ChangeConnectionCmd_Executed();
          },
          (param) =>
          {
            return ChangeConnectionCmd_CanExecute;
          }));
      }
    }

    public bool ChangeConnectionCmd_CanExecute
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Restarts the connection and then the module updater that depends on it. DisplayTabs runs
    /// even without a connection view.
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

    ExecutableCommand setStaticIpAddressCmd;
    public ExecutableCommand SetStaticIpAddressCmd
    {
      get
      {
        return setStaticIpAddressCmd ??
          (setStaticIpAddressCmd = new ExecutableCommand(param =>
          {
            SetStaticIpAddressCmd_Executed();
          },
          (param) =>
          {
            return SetStaticIpAddressCmd_CanExecute;
          }));
      }
    }

    public bool SetStaticIpAddressCmd_CanExecute
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Only recomputes the tab layout.
    /// </summary>
    public void SetStaticIpAddressCmd_Executed()
    {
      DisplayTabs();
    }

    ExecutableCommand backupWeldSetCmd;
    public ExecutableCommand BackupWeldSetCmd
    {
      get
      {
        return backupWeldSetCmd ??
          (backupWeldSetCmd = new ExecutableCommand(param =>
          {
            BackupWeldSetCmd_Executed();
          },
          (param) =>
          {
            return BackupWeldSetCmd_CanExecute;
          }));
      }
    }

    public bool BackupWeldSetCmd_CanExecute
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Remembers the current tab before switching, so that DoneBackupWeldSet can return to it.
    /// </summary>
    public void BackupWeldSetCmd_Executed()
    {
      if (systemConnectView != null)
      {
        if (backupWeldSetView == null)
        {
          backupWeldSetView = StartBackupWeldSet(systemConnectView);
        }

        if (backupWeldSetView == null)
        {
          return;
        }

        // The selected item is cast to TabItem. This assumes the tab control holds TabItem
        // elements directly.
        backupWeldSetView.PreviousTabItem = (TabItem)this.TabSystemUpdater.SelectedItem;

        TabItmBackupWeldSet.Focus();
        TabItmBackupWeldSet.IsSelected = true;
      }
    }

    ExecutableCommand restoreWeldSetCmd;
    public ExecutableCommand RestoreWeldSetCmd
    {
      get
      {
        return restoreWeldSetCmd ??
          (restoreWeldSetCmd = new ExecutableCommand(param =>
          {
            RestoreWeldSetCmd_Executed();
          },
          (param) =>
          {
            return RestoreWeldSetCmd_CanExecute;
          }));
      }
    }

    public bool RestoreWeldSetCmd_CanExecute
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Restore counterpart of BackupWeldSetCmd_Executed, saving the current tab for
    /// DoneRestoreWeldSet.
    /// </summary>
    public void RestoreWeldSetCmd_Executed()
    {
      if (systemConnectView != null)
      {
        if (restoreWeldSetView == null)
        {
          restoreWeldSetView = StartRestoreWeldSet(systemConnectView);
        }

        if (restoreWeldSetView == null)
        {
          return;
        }

        restoreWeldSetView.PreviousTabItem = (TabItem)this.TabSystemUpdater.SelectedItem;

        TabItmRestoreWeldSet.Focus();
        TabItmRestoreWeldSet.IsSelected = true;
      }
    }

    ExecutableCommand changeConfigFileCmd;
    public ExecutableCommand ChangeConfigFileCmd
    {
      get
      {
        return changeConfigFileCmd ??
          (changeConfigFileCmd = new ExecutableCommand(param =>
          {
            ChangeConfigFileCmd_Executed();
          },
          (param) =>
          {
            return ChangeConfigFileCmd_CanExecute;
          }));
      }
    }

    public bool ChangeConfigFileCmd_CanExecute
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Reloads the config with the current access level, restarts the module updater, then
    /// recomputes the tabs.
    /// </summary>
    public void ChangeConfigFileCmd_Executed()
    {
      if (systemConfigView != null)
      {
        systemConfigView.LoadConfigFile(AppAccess);

        moduleUpdaterView?.Restart();
      }

      DisplayTabs();
    }

    ExecutableCommand displayConfigFileCmd;
    public ExecutableCommand DisplayConfigFileCmd
    {
      get
      {
        return displayConfigFileCmd ??
          (displayConfigFileCmd = new ExecutableCommand(param =>
          {
            DisplayConfigFileCmd_Executed();
          },
          (param) =>
          {
            return DisplayConfigFileCmd_CanExecute;
          }));
      }
    }

    /// <summary>
    /// Enabled only while the config view names a file that exists on disk.
    /// </summary>
    public bool DisplayConfigFileCmd_CanExecute
    {
      get
      {
        string configFileName = (systemConfigView == null) ? string.Empty : systemConfigView.ConfigFileName;
        return !string.IsNullOrEmpty(configFileName) && File.Exists(configFileName);
      }
    }

    public void DisplayConfigFileCmd_Executed()
    {
      string configFileName = (systemConfigView == null) ? string.Empty : systemConfigView.ConfigFileName;
      // Checked again here, because the file can disappear between the CanExecute query and
      // execution.
      if (string.IsNullOrEmpty(configFileName) || !File.Exists(configFileName))
      {
        return;
      }

      if (displayContentView == null)
      {
        StartDisplayContent();
      }
      if (displayContentView == null)
      {
        return;
      }

      // The whole file is read as text into the viewer before its tab is selected.
      displayContentView.DisplayContent = File.ReadAllText(configFileName);

      displayContentView.PreviousTabItem = (TabItem)this.TabSystemUpdater.SelectedItem;

      TabItmDisplayContent.Focus();
      TabItmDisplayContent.IsSelected = true;
    }

    ExecutableCommand showConfigDetailCmd;
    public ExecutableCommand ShowConfigDetailCmd
    {
      get
      {
        return showConfigDetailCmd ??
               (showConfigDetailCmd = new ExecutableCommand(param =>
               {
                 ShowConfigDetailCmd_Executed();
               },
               (param) =>
               {
                 return ShowConfigDetailCmd_CanExecute;
               }));
      }
    }

    public bool ShowConfigDetailCmd_CanExecute
    {
      get
      {
        return true;
      }
    }

    public void ShowConfigDetailCmd_Executed()
    {
      // Detail needs a config that is both ready and validated. Otherwise the command silently
      // does nothing.
      if (systemConfigView == null || !systemConfigView.ConfigReady || !systemConfigView.ConfigValidated)
      {
        return;
      }

      if (showConfigDetailView == null)
      {
        StartShowConfigDetail(systemConfigView.SystemConfigVM);
      }

      if (showConfigDetailView == null)
      {
        return;
      }

      showConfigDetailView.PreviousTabItem = (TabItem)this.TabSystemUpdater.SelectedItem;

      TabItmShowConfigDetail.Focus();
      TabItmShowConfigDetail.IsSelected = true;
    }

    /// <summary>
    /// Builds a fresh menu on each call. Its items bind to the cached commands, and the icons are
    /// loaded from the UpdaterViews assembly resources.
    /// </summary>
    public ContextMenu BuildContextMenu()
    {
      ContextMenu contextMenu = new ContextMenu()
      {
        DataContext = this,

        Items =
        {
          new MenuItem()
          {
            Header = "Change Connection",
            Name = "cxmChangeConnection",
            Command = ChangeConnectionCmd,
            Icon = new Image
            {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/UpdaterViews;component/Resources/connect.png")),
            }
          },

          new Separator(),
          new MenuItem()
          {
            Header = "Backup User Weld Set",
            Name = "cxmBackUpWeldSet",
            Command = BackupWeldSetCmd,
            Icon = new Image
            {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/UpdaterViews;component/Resources/disk.png")),
            }
          },

          new MenuItem()
          {
            Header = "Restore User Weld Set",
            Name = "cxmRestoreWeldSet",
            Command = RestoreWeldSetCmd,
            Icon = new Image
            {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/UpdaterViews;component/Resources/arrow_redo.png")),
            }
          },

          new Separator(),
          new MenuItem()
          {
            Header = "Change Config File",
            Name = "cxmChangeFile",
            Command = ChangeConfigFileCmd,
            Icon = new Image
            {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/UpdaterViews;component/Resources/folder.png")),
            }
          },

          new MenuItem()
          {
            Header = "Display Config File",
            Name = "cxmDisplayFile",
            Command = DisplayConfigFileCmd,
            Icon = new Image
            {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/UpdaterViews;component/Resources/page.png")),
            }
          },

          new MenuItem()
          {
            Header = "Show Config Detail",
            Name = "cxmShowConfigDetail",
            Command = ShowConfigDetailCmd,
            Icon = new Image
            {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/UpdaterViews;component/Resources/table.png")),
            }
          }
        }
      };

      return contextMenu;
    }
  }
}
