/*
 * Runs a multi-module firmware update for a connected system. It reads the modules from the
 * connection model and matches each one with a configuration record to pick a default update
 * action. It then orders the chosen modules, may put them into bootstrap, and updates them one at
 * a time through an UpdatingModule on a background task. The module list, the current updating
 * module, the counters and the overall status live in fields that are shared by the UI-facing
 * properties, the change handlers and the update loop. A change of connection or configuration
 * resets this state and rebuilds the modules' actions. Update walks ModulesToUpdate, which
 * PrepareSystemForUpdate fills, so preparation must run before PerformSoftwareUpdateAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;

using GARSAREX;
using GARSAREX.ArcLink;

using TorreNixAccess = TorreNix.DraveTec.TorreNixAccess;
using SystemUpdateStatus = TorreNix.DraveTec.SystemUpdateStatus;
using USBCopyOption = TorreNix.DraveTec.USBCopyOption;
using PopupMessage = TorreNix.DraveTec.PopupMessage;
using GetUserConfirmation = TorreNix.DraveTec.GetUserConfirmation;
using UserPromptUSBToUI = TorreNix.DraveTec.UserPromptUSBToUI;
using GetUserDriveSelect = TorreNix.DraveTec.GetUserDriveSelect;
using DialogPromptForUSBDrive = TorreNix.DraveTec.DialogPromptForUSBDrive;
using PrivitixWeldReleaseNote = TorreNix.DraveTec.CommonDefs.PrivitixWeldReleaseNote;
using PrivitixLogger = TorreNix.DraveTec.PrivitixLogger;
using PrivitixWeldCommonParams = TorreNix.DraveTec.PrivitixWeldCommonParams;
using SydeRen;

using System.Diagnostics.CodeAnalysis;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// UI module updater model
    /// </summary>
    public class ModuleUpdaterModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Optional formatter installed by the UI. PrepareUSBDrive treats a non-empty returned
        /// string as the failure text shown to the user, and a null or empty string as success.
        /// When no formatter is installed, formatting is skipped and the selected drive is used as
        /// it is.
        /// </summary>
        public Func<DriveInfo, string> FormatUSBDrive;
        /// <summary>
        /// Invoked after a module updates successfully under HWCompatible access, with the label
        /// text from the module's software page. Any exception it throws is caught and only logged,
        /// so a print failure never changes the update result.
        /// </summary>
        public Action<string> PrintLabel;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Many names raised through here, such as "StartModuleUpdate", "ModuleInBoot" or
        /// "UpdaterStatus", are signals to listeners rather than names of properties of this class,
        /// so listeners must match them literally.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Each prompt delegate stays null until its Set method is called, or until the public one
        /// is assigned directly. PrepareUSBDrive checks three of them before it shows anything.
        /// </summary>
        private PopupMessage PopupReminderMessage;
        public GetUserConfirmation PromptUserYesNoConfirmation;
        private GetUserConfirmation PromptUserOkCancelConfirmation;
        private UserPromptUSBToUI PromptUSBToUI;
        private GetUserDriveSelect PromptUserDriveSelect;
        private DialogPromptForUSBDrive PromptForUSBDrive;

        /// <summary>
        /// Upper bound passed to module-remap, back-online and per-module update calls. It is 300
        /// unless SetTimeLimits reads a different value from the common parameters.
        /// </summary>
        private int maxRebootWaitSeconds;
        /// <summary>
        /// Retry count handed to UpdatingModule.Update. It is read once in the constructor and
        /// defaults to 3 when the parameter key is absent.
        /// </summary>
        private int maxRetries;
        /// <summary>
        /// Per-page transfer limit in milliseconds. SetTimeLimits replaces the initial 5 with the
        /// configured base (default 100) and multiplies it by a link factor; with defaults, a
        /// serial link gets 100 × 30 = 3000.
        /// </summary>
        private int maxFileTransferPageMiliSeconds = 5;
        private string connectIPAddress;
        private string connectMACAddress;
        /// <summary>
        /// Root of the USB drive chosen in PrepareUSBDrive; empty means no drive is chosen.
        /// NotifyViewModelToPromptForUSBDriveLocal reuses it for as long as the directory still
        /// exists.
        /// </summary>
        private string usbDriveName = string.Empty;
        /// <summary>
        /// Text appended to the move-USB prompt. NotifyViewModelToPromptUSBDriveUI sets it just
        /// before it signals the UI.
        /// </summary>
        private string usbFilesCopied = string.Empty;
        /// <summary>
        /// Takes effect through SkipCustomWeldSet only when the controller's configuration includes
        /// a RandomWeldDefaults file.
        /// </summary>
        private bool _skipCustomWeldSet;
        /// <summary>
        /// Raw repair flag. RepairMachineFirmware reports it only under MFGRepair or USBErrRecovery
        /// access, but UpdateModule passes the raw value to each UpdatingModule.
        /// </summary>
        private bool _repairMachineFirmware;
        /// <summary>
        /// Module count captured in PrepareSystemForUpdate before any reboot. It is compared with
        /// the count after the update to decide whether modules were lost or gained.
        /// </summary>
        private int _initialModuleCount;

        /// <summary>
        /// Background task that runs Update. PerformSoftwareUpdateAsync sets it and Initialize
        /// clears it.
        /// </summary>
        private Task<bool> moduleUpdateTask;
        /// <summary>
        /// Created for each run in PerformSoftwareUpdateAsync and disposed in its finally block.
        /// CancelSoftwareUpdate cancels it when one is present, and otherwise falls back to
        /// TerminateSoftwareUpdate.
        /// </summary>
        private CancellationTokenSource cancelUpdateTokenSource;
        /// <summary>
        /// Copy of the run's token, checked by UpdateModule, CheckForModuleBackOnLine and the
        /// bootstrap waits. Before the first run it holds the default token, which never reports
        /// cancellation.
        /// </summary>
        private CancellationToken cancelUpdateToken;
        /// <summary>
        /// Backing field for the overall status. The UpdateStatus setter logs and notifies, while
        /// the constructor and Initialize write this field directly and so raise no notice.
        /// </summary>
        private SystemUpdateStatus updateStatus;
        /// <summary>
        /// Guards the lazy build of systemModuleList in SystemModuleList and its replacement in
        /// CollectSystemModuleList. C# locks are re-entrant, so the getter can call
        /// CollectSystemModuleList while it holds the lock.
        /// </summary>
        private object moduleUpdaterLock;

        /// <summary>
        /// Wrapper for the module being updated. It is null before a run, between Update's end and
        /// the next run, and many UI properties fall back to defaults when it is null.
        /// </summary>
        private UpdatingModule currentModule;
        /// <summary>
        /// Captured by PrepareSystemForUpdate and passed into every UpdatingModule created during
        /// the run.
        /// </summary>
        private bool startedFromUSB;

        /// <summary>
        /// Modules last read from the connection. Null means not yet collected, and Initialize sets
        /// it to null to force a fresh read.
        /// </summary>
        private List<PrivitixUpdaterModule> systemModuleList;
        /// <summary>
        /// UI rows built by BuildModuleInfos, one for each non-null module whose info could be
        /// produced.
        /// </summary>
        private ObservableCollection<PrivitixUpdaterModuleInfo> moduleInfos;
        /// <summary>
        /// Firmware rows for a selected module, returned by FirmwareInfos only when no module is
        /// being updated.
        /// </summary>
        private ObservableCollection<PrivitixFirmwareInfo> firmwareInfos;
        /// <summary>
        /// Set from ModulesToUpdate.Length when Update starts, while numModulesUpdated counts
        /// modules that ended in Success. Both start at zero, so AllModulesUpdated is true before
        /// any run, and SuccessModuleRate then reads "0 of 0".
        /// </summary>
        private int numModulesToUpdate;
        public int numModulesUpdated;

        /// <summary>
        /// Extra argument passed to several log calls and to RestartAllModules after a run that
        /// ends in Success or Skipped.
        /// </summary>
        public string controller_board_serial;

        // Downloadable items grouped by module silicon serial number
        // On update, this dictionary is created given the selected PrivitixUpdaterMoudle.
        // As each item is selected, the corresponding PrivitixFirmwareInfoi.InstallFile is toggled
        public Dictionary<int, ObservableCollection<PrivitixFirmwareInfo>> ModulesSelectedFirmwareList
            = new Dictionary<int, ObservableCollection<PrivitixFirmwareInfo>>();

        /// <summary>
        /// Configuration source. The constructor subscribes to its change events, and the
        /// permission properties and GetModuleConfigAndSetAction read from it.
        /// </summary>
        public SystemConfigModel SystemConfig { get; }

        /// <summary>
        /// Connection model that supplies modules, attributes, bootstrap state and restarts. A
        /// change of its connection triggers a full reset and a new collection of modules.
        /// </summary>
        public SystemConnectModel SystemConnect { get; }

        /// <summary>
        /// Ordered modules for the current run. PrepareSystemForUpdate fills it,
        /// PutModulesIntoBootstrap may move a module to the end, and Update walks it in that order.
        /// </summary>
        public PrivitixUpdaterModule[] ModulesToUpdate;

        public bool AllModulesUpdated { get { return numModulesUpdated == numModulesToUpdate; } }

        /// <summary>
        /// Text built from the two counters, for example "2 of 3".
        /// </summary>
        public string SuccessModuleRate { get { return $"{numModulesUpdated} of {numModulesToUpdate}"; } }

        /// <summary>
        /// Collects the module list on first access while holding the lock. If collection fails,
        /// the getter returns null and tries again on the next access.
        /// </summary>
        public List<PrivitixUpdaterModule> SystemModuleList
        {
            get
            {
                lock (moduleUpdaterLock)
                {
                    if (systemModuleList == null)
                    {
                        CollectSystemModuleList();
                    }
                    return systemModuleList;
                }
            }
        }

        /// <summary>
        /// Filled by CollectBeingUpdatedModules and null until that runs. HasCustomWeldSetInConfig
        /// uses the null state to decide whether to collect first.
        /// </summary>
        public List<PrivitixUpdaterModule> BeingUpdatedModuleList { get; private set; }

        /// <summary>
        /// Report lines captured before the update, so the final report can show the system both
        /// before and after.
        /// </summary>
        public List<string> InitialModuleInfo { get; private set; }

        /// <summary>
        /// Access level that gates downgrade, same-version and change actions. Setting
        /// RepairMachineFirmware can switch it between MFGRepair and USBErrRecovery.
        /// </summary>
        public TorreNixAccess UpdateAccess { get; private set; }

        /// <summary>
        /// When true, UpdateAllFirmware starts true, and PrepareSystemForUpdate skips both the
        /// bootstrap notice and the user weld set backup.
        /// </summary>
        public bool AutoRun { get; private set; }

        /// <summary>
        /// Set from the constructor. When true, PrepareSystemForUpdate does not call
        /// BackupUserWeldSet.
        /// </summary>
        public bool SkipUserWeldsetBackup { get; private set; }

        public bool CLIMode { get; set; }

        // Update operation restrictions indicated by the configuration
        public bool MajorUpgradeAllowed
        {
            // Returns true at every access level, so GetModuleConfigAndSetAction always keeps a
            // major-upgrade action as it is.
            get { return true; }
        }

        public bool MinorUpgradeAllowed
        {
            // Constant true, like the major-upgrade flag, so a minor upgrade is never turned into
            // Action_CHANGE.
            get { return true; }
        }

        public bool MajorDowngradeAllowed
        {
            // Allowed above USBErrRecovery access, or at any access when the configuration file
            // name ends in .INI, compared case-insensitively through ToUpper. Otherwise
            // GetModuleConfigAndSetAction replaces a major downgrade with Action_CHANGE.
            get { return (UpdateAccess > TorreNixAccess.USBErrRecovery || SystemConfig.ConfigFileName.ToUpper().EndsWith(".INI")); }
        }

        public bool MinorDowngradeAllowed
        {
            // Constant true, so a minor downgrade keeps its action at every access level.
            get { return true; }
        }

        public bool SameSwAllowed
        {
            // Reinstalling the same version needs access above MFGRepair or an .INI configuration
            // file; otherwise the module's action becomes Action_CHANGE.
            get { return (UpdateAccess > TorreNixAccess.MFGRepair || SystemConfig.ConfigFileName.ToUpper().EndsWith(".INI")); }
        }

        public bool ChangeSwAllowed
        {
            // True at HWCompatible access or any higher level.
            get { return (UpdateAccess >= TorreNixAccess.HWCompatible); }
        }

        /// <summary>
        /// Each read builds a new collection holding the same row objects and stores it back into
        /// the field. A listener that holds an earlier instance therefore does not see later
        /// rebuilds. A null or empty field yields an empty collection.
        /// </summary>
        public ObservableCollection<PrivitixUpdaterModuleInfo> ModuleInfos
        {
            get
            {
                var moduleInfos = new ObservableCollection<PrivitixUpdaterModuleInfo>();
                if (this.moduleInfos != null && 0 < this.moduleInfos.Count)
                {
                    foreach (var moduleInfo in this.moduleInfos)
                    {
                        moduleInfos.Add(moduleInfo);
                    }
                }
                return this.moduleInfos = moduleInfos;
            }
        }



        /// <summary>
        /// Prefers the firmware list of the module being updated, then the list built by
        /// BuildModuleFirmwareInfos. When neither exists, it creates an empty list once and keeps
        /// it.
        /// </summary>
        public ObservableCollection<PrivitixFirmwareInfo> FirmwareInfos
        {
            get
            {
                if (currentModule != null)
                {
                    return currentModule.FirmwareInfos;
                }
                if (firmwareInfos != null)
                {
                    return firmwareInfos;
                }
                return firmwareInfos = new ObservableCollection<PrivitixFirmwareInfo>();
            }
        }

        /// <summary>
        /// Reset to zero in PrepareSystemForUpdate and incremented by HandlePropertyChanged on each
        /// "NextFileReady" notice.
        /// </summary>
        public int CurrentFileCount { get; private set; }
        /// <summary>
        /// Sum of firmware counts over the modules chosen by CollectBeingUpdatedModules.
        /// GetChangedFirmwareList and GetSelectedFirmwareList reduce it by the files they drop.
        /// </summary>
        public int TotalFilesToSend { get; private set; }

        /// <summary>
        /// Zero while no module is being updated; otherwise it passes on the current module's own
        /// percentage.
        /// </summary>
        public int UpdateProgressPercentage
        {
            get
            {
                if (CurrentModule == null)
                {
                    return 0;
                }
                return CurrentModule.UpdateProgressPercentage;
            }
        }

        /// <summary>
        /// The setter logs and raises "UpdaterStatus" only when the value actually changes, so
        /// repeating the same status sends no notice.
        /// </summary>
        public SystemUpdateStatus UpdateStatus
        {
            get { return updateStatus; }
            set
            {
                if (updateStatus != value)
                {
                    updateStatus = value;
                    PrivitixLogger.Debug(nameof(ModuleUpdaterModel), $"UpdateStatus = {updateStatus}");
                    NotifyPropertyChanged("UpdaterStatus");
                }
            }
        }

        /// <summary>
        /// Reports None while no module is active, which ProgressText treats as nothing to show.
        /// </summary>
        public UpdateStepEnum UpdateStep
        {
            get
            {
                if (currentModule == null)
                {
                    return UpdateStepEnum.None;
                }
                return currentModule.UpdateStep;
            }
        }

        /// <summary>
        /// Reading this may call CollectBeingUpdatedModules through HasCustomWeldSetInConfig. That
        /// call also sets Action_NO on unselected modules and resets TotalFilesToSend.
        /// </summary>
        public bool SkipCustomWeldSet
        {
            get { return HasCustomWeldSetInConfig() && _skipCustomWeldSet; }
            set { _skipCustomWeldSet = value; }
        }

        public bool SkipCopyFirmwareToUSB { get; private set; }

        /// <summary>
        /// The getter reports the flag only under MFGRepair or USBErrRecovery access, so at other
        /// levels it reads false whatever was stored.
        /// </summary>
        public bool RepairMachineFirmware
        {
            get
            {
                return (UpdateAccess == TorreNixAccess.MFGRepair
                            || UpdateAccess == TorreNixAccess.USBErrRecovery)
                            && _repairMachineFirmware;
            }
            // Turning repair on under MFGRepair raises access to USBErrRecovery, and turning it
            // off under USBErrRecovery lowers it back. Both switches recompute every module's
            // action. At other access levels the flag is only stored.
            set
            {
                if (_repairMachineFirmware == value)
                {
                    return;
                }
                _repairMachineFirmware = value;
                // Change update action to USBErrRecovery if repair is enabled.
                if (_repairMachineFirmware && UpdateAccess == TorreNixAccess.MFGRepair)
                {
                    UpdateAccess = TorreNixAccess.USBErrRecovery;
                    // Recomputed because the access level decides which actions are permitted. A
                    // null list makes SetConfigAndActionForModules collect a new one first.
                    SetConfigAndActionForModules(systemModuleList);
                }
                else if (!_repairMachineFirmware && UpdateAccess == TorreNixAccess.USBErrRecovery)
                {
                    UpdateAccess = TorreNixAccess.MFGRepair;
                    SetConfigAndActionForModules(systemModuleList);
                }
            }
        }
        /// <summary>
        /// When false, UpdateModule sends only changed or user-selected files. It starts out equal
        /// to AutoRun.
        /// </summary>
        public bool UpdateAllFirmware { get; set; }

        /// <summary>
        /// The setter raises "BeingUpdatedModule", not the property's own name, and only on an
        /// actual change.
        /// </summary>
        public UpdatingModule CurrentModule
        {
            get { return currentModule; }
            set
            {
                if (currentModule != value)
                {
                    currentModule = value;
                    NotifyPropertyChanged("BeingUpdatedModule");
                }
            }
        }

        /// <summary>
        /// During a transfer step with a current file, the text reads like "Transferring: MainCode
        /// - name (42%)". Other steps show the step name, a space and one dash per WaitingProgress
        /// unit. With no module, only the step name is shown.
        /// </summary>
        public string ProgressText
        {
            get
            {
                if (UpdateStep == UpdateStepEnum.None || UpdateStep == UpdateStepEnum.Unknown)
                {
                    return string.Empty;
                }
                if (CurrentModule?.CurrentFile != null)
                {
                    if (UpdateStep == UpdateStepEnum.Transferring || UpdateStep == UpdateStepEnum.TransferringBootCode)
                    {
                        var progressMsg = new StringBuilder(UpdateStep.ToString());
                        progressMsg.Append(": " + CurrentModule.CurrentFile.FirmwareFileType.ToString());
                        progressMsg.Append(" - " + CurrentModule.CurrentFile.FileName);
                        progressMsg.Append(" (" + CurrentModule.DownloadedPercentage.ToString() + "%)");
                        return progressMsg.ToString();
                    }
                }
                if (CurrentModule != null)
                {
                    // With WaitingProgress 3, the text is the step name followed by " ---".
                    return UpdateStep.ToString() + " " + new string('-', CurrentModule.WaitingProgress);
                }
                return UpdateStep.ToString();
            }
        }

        // CurrentFileProgress is used to update the DownloadProgressBar on the UI
        public int CurrentFileProgress
        {
            // The order of checks matters. A missing module or an Unknown status gives 0, and
            // Success gives 100 before any step is checked. A Transferring step shows the download
            // percentage. Any other step wraps WaitingProgress into 0–99, so 130 shows as 30.
            get
            {
                if (CurrentModule == null || SystemUpdateStatus.Unknown == updateStatus)
                {
                    return 0;
                }
                if (updateStatus == SystemUpdateStatus.Success)
                {
                    return 100;
                }
                if (CurrentModule.UpdateStep == UpdateStepEnum.Transferring)
                {
                    // DownloadedPercentage should always keep being updated even if more than one files are being sent
                    return CurrentModule.DownloadedPercentage;
                }
                return CurrentModule.WaitingProgress % 100;
            }
        }

        /// <summary>
        /// Returns a new list of the same two fixed labels on every read.
        /// </summary>
        public List<string> UserUpdateSelections
        {
            get
            {
                return new List<string>()
                {
                    "Repair Failed Update",
                    "Skip Custom Weld Set Update"
                };
            }
        }


        /// <summary>
        /// Constructor to create a serial port based software update model (UI update)
        /// </summary>
        /// <param name="systemConnect">system connection model</param>
        /// <param name="systemConfig">system configuration model</param>
        /// <param name="access">update access level</param>
        /// <param name="autoRun">flag to update without user interaction</param>
        /// <param name="skipBackup">flag to skip backup of user weld set if performing Update and Configure</param>
        public ModuleUpdaterModel(
            SystemConnectModel systemConnect,
            SystemConfigModel systemConfig,
            TorreNixAccess access,
            bool autoRun = false,
            bool skipBackup = false)
        {
            // Null models are accepted; no change handler is attached for a null model.
            SystemConfig = systemConfig;
            if (SystemConfig != null)
            {
                SystemConfig.PropertyChanged += new PropertyChangedEventHandler(HandleSystemConfigPropertyChanged);
            }
            SystemConnect = systemConnect;
            if (SystemConnect != null)
            {
                SystemConnect.PropertyChanged += new PropertyChangedEventHandler(HandleSystemConnectPropertyChanged);
            }

            // UpdateAllFirmware follows AutoRun, so an unattended run sends every file instead of
            // only changed ones.
            UpdateAccess = access;
            AutoRun = autoRun;
            UpdateAllFirmware = AutoRun;
            SkipUserWeldsetBackup = skipBackup;
            // SystemModuleList and CollectSystemModuleList lock on this object.
            moduleUpdaterLock = new object();
            connectIPAddress = string.Empty;
            connectMACAddress = string.Empty;
            updateStatus = SystemUpdateStatus.Unknown;

            moduleUpdateTask = null;
            cancelUpdateTokenSource = null;
            maxRebootWaitSeconds = 300;
            _repairMachineFirmware = false;
            _skipCustomWeldSet = false;

            // The dialogs are unavailable until the UI calls the Set methods.
            PromptUserYesNoConfirmation = null;
            PromptUserOkCancelConfirmation = null;
            PromptUserDriveSelect = null;
            PromptUSBToUI = null;
            PromptForUSBDrive = null;

            // Reads the configured retry count when the key exists, and falls back to 3 otherwise.
            maxRetries = PrivitixWeldCommonParams.DefaultIntParms.ContainsKey("SystemUpdateMaximumRetries") ?
                PrivitixWeldCommonParams.DefaultIntParms["SystemUpdateMaximumRetries"] : 3;

            // Initialize clears the run state and leaves systemModuleList null, so the first read
            // of SystemModuleList collects the modules.
            Initialize();
        }

        /// <summary>
        /// Initialize update model
        /// </summary>
        private void Initialize()
        {
            // Starts reporting with an empty path only when no report path is set yet.
            if (string.IsNullOrEmpty(PrivitixLogger.ReportFilePath))
            {
                PrivitixLogger.InitReporting("");
            }

            // Fields are written directly, so no status notice is raised. Delegates, access level
            // and flags are left as they are.
            updateStatus = SystemUpdateStatus.Unknown;
            numModulesToUpdate = 0;
            numModulesUpdated = 0;
            moduleUpdateTask = null;
            InitialModuleInfo = null;
            currentModule = null;
            moduleInfos = null;
            firmwareInfos = null;
            systemModuleList = null;
        }

        /// <summary>
        /// Returns null and leaves the existing list unchanged when not connected or when the
        /// connection returns no modules. On success, it replaces the list while holding the lock,
        /// subscribes HandlePropertyChanged to each module, and rebuilds the UI rows.
        /// </summary>
        public List<PrivitixUpdaterModule> CollectSystemModuleList()
        {
            if (SystemConnect == null || !SystemConnect.CheckSystemConnected(false))
            {
                PrivitixLogger.Debug("Module Update", "CollectSystemModuleList not connected.");
                return null;
            }
            var collectedList = SystemConnect.GetSystemModules(true);
            if (collectedList == null || collectedList.Count == 0)
            {
                PrivitixLogger.Warn("Module Update", $"CollectSystemModuleList failed to get module list");
                return null;
            }
            lock (moduleUpdaterLock)
            {
                systemModuleList = collectedList;
                foreach (var module in systemModuleList)
                {
                    // Module notices drive progress text, status and row rebuilds through
                    // HandlePropertyChanged.
                    module.PropertyChanged += new PropertyChangedEventHandler(HandlePropertyChanged);
                }
                BuildModuleInfos();
            }
            return collectedList;
        }

        /// <summary>
        /// Chooses modules that will be updated and are not marked as skipped in the UI rows. All
        /// other modules are set to Action_NO, so later WillBeUpdated checks agree with this
        /// choice. With no modules it returns an empty array and leaves BeingUpdatedModuleList and
        /// TotalFilesToSend untouched.
        /// </summary>
        public PrivitixUpdaterModule[] CollectBeingUpdatedModules()
        {
            if (systemModuleList == null || systemModuleList.Count == 0)
            {
                return new PrivitixUpdaterModule[0];
            }
            BeingUpdatedModuleList = new List<PrivitixUpdaterModule>();
            TotalFilesToSend = 0;
            foreach (var mod in systemModuleList)
            {
                if (mod.WillBeUpdated(true) && !ModuleBypassed(mod.SiliconSerialNum))
                {
                    BeingUpdatedModuleList.Add(mod);
                    // Counts every firmware file in the record; the trimming done later for each
                    // module subtracts from this total.
                    TotalFilesToSend += mod.ConfigRecord.SfPage.Firmwares.Length;
                }
                else
                {
                    mod.SetActionEnum(UpdaterActionEnum.Action_NO);
                }
            }
            return BeingUpdatedModuleList.ToArray();
        }

        /// <summary>
        /// Determine if module is bypassed based on UI and model
        /// </summary>
        /// <param name="ssn">Silicon serial number of module</param>
        /// <returns>true if UI model indicates module should be bypassed</returns>
        private bool ModuleBypassed(int ssn)
        {
            // Finds the UI row by silicon serial number. First throws when no row matches, so the
            // rows must have been built from the same module list.
            return ModuleInfos.First(m => m.SiliconSerialNum == ssn).SkipUpdate;
        }

        /// <summary>
        /// Indicate to UI to present user prompt dialog, and wait until user completes interaction
        /// </summary>
        /// <returns>Selected action by user</returns>
        public string NotifyViewModelToPromptForUSBDriveLocal()
        {
            // Return if USB exists
            if (!string.IsNullOrEmpty(usbDriveName))
            {
                // Reuses the earlier drive as long as its root directory still exists.
                if (Directory.Exists(usbDriveName))
                {
                    return usbDriveName;
                }
            }
            // Signals the UI with the name "PrepareUSBDrive". The returned name holds a drive only
            // if a listener has already run PrepareUSBDrive by the time this call returns.
            NotifyPropertyChanged(nameof(PrepareUSBDrive));
            return usbDriveName;
        }

        /// <summary>
        /// Prepare USB drive
        /// </summary>
        /// <returns></returns>
        public USBCopyOption PrepareUSBDrive()
        {
            // Cleared first, so any early return leaves no drive selected.
            usbDriveName = string.Empty;

            // Without these three delegates the dialogs cannot be shown, so the update is
            // cancelled.
            if (PromptUSBToUI == null || PopupReminderMessage == null || PromptUserDriveSelect == null)
            {
                PrivitixLogger.Info("Updater Module", "The user interface is not set up for popup interaction.");
                return USBCopyOption.CancelUpdate;
            }

            string message =
                "The user interface requires a software update.  In order to complete the update, you will need a USB drive (2 GB or larger)." +
                "\n\nPlease insert your USB drive into the computer and select <b>Copy to USB</b> to continue or <b>Cancel update</b> to abort.\n\n" +
                "If your USB drive already contains the correct software, you may select <b>USB is ready</b>.";

            // The dialog result is cast straight to USBCopyOption. CurrentModule must be set,
            // since its module name is used in the dialog title.
            USBCopyOption copyOption = (USBCopyOption)PromptForUSBDrive(CurrentModule.Module.ModuleModelName + "  software update", message);
            // USBIsReady also returns early below, but this flag later tells MoveUSBDriveToUI to
            // leave out the wording about a successful copy.
            SkipCopyFirmwareToUSB = copyOption == USBCopyOption.USBIsReady;
            if (copyOption != USBCopyOption.CopyToUSB)
            {
                return copyOption;
            }

            // Only removable drives are offered to the user.
            DriveInfo drive = PromptUserDriveSelect(DriveType.Removable);
            if (drive == null)
            {
                PopupReminderMessage(CurrentModule.Module.ModuleModelName + " software update",
                    "A USB Drive was not selected or does not exist.\nA USB drive is required for updating the user interface.",
                    DraveTec.PrivitixPopupDefaultButton.OK);
                PrivitixLogger.Error("Updater Module", "A USB Drive was not selected or does not exist for copying the SWU file.");
                return USBCopyOption.CancelUpdate;
            }
            else
            {
                // Check for correct FS formatting
                if (!drive.IsReady || drive.DriveType != DriveType.Removable || drive.DriveFormat != "FAT32")
                {
                    message = "The selected USB drive needs to be formatted to FAT32 for this operation. It will lose all previous data. " +
                        "\nDo you still want to proceed? Selecting NO will cause the system update to abort.";
                    // Declining to format cancels the whole update.
                    if (!PromptUserYesNoConfirmation("UI software update", message))
                    {
                        return USBCopyOption.CancelUpdate;
                    }
                    // With no formatter installed, the drive is accepted without formatting.
                    if (FormatUSBDrive != null)
                    {
                        string ret = FormatUSBDrive(drive);
                        if (!string.IsNullOrEmpty(ret))
                        {
                            var msg = new StringBuilder("Failed to format the USB drive: " + ret + ".\n\n");
                            msg.Append("Please change to another USB or format it to FAT32 and restart System Update.\n");
                            PopupReminderMessage(CurrentModule.Module.ModuleModelName + " software update", msg.ToString(),
                                DraveTec.PrivitixPopupDefaultButton.OK);
                            return USBCopyOption.CancelUpdate;
                        }
                    }
                }
                // The drive root, such as "E:\", is kept for the copy and for later prompts.
                usbDriveName = drive.Name;
            }
            return USBCopyOption.CopyToUSB;
        }

        /// <summary>
        /// Indicate to UI to present user prompt dialog, and wait until user completes interaction
        /// </summary>
        /// <returns>Selected action by user</returns>
        public string NotifyViewModelToPromptUSBDriveUI(string filesCopied = "")
        {
            // Stores the copied-file text for MoveUSBDriveToUI, then signals the UI using that
            // method's name. The return value is the drive root chosen earlier.
            usbFilesCopied = filesCopied;
            NotifyPropertyChanged(nameof(MoveUSBDriveToUI));
            return usbDriveName;
        }

        /// <summary>
        /// Get the user to move the USB drive to the UI module
        /// </summary>
        /// <returns></returns>
        public bool MoveUSBDriveToUI()
        {
            StringBuilder message = new StringBuilder();
            // When the user said the drive was already prepared, the message leaves out the
            // sentence about saving to USB.
            if (!SkipCopyFirmwareToUSB)
            {
                message.Append("The " + CurrentModule.Module.ModuleModelName + " software was successfully saved to the USB drive.  ");
                message.Append("Please safely remove the USB drive from your computer and insert it into the USB port located behind the rubber cover on the " + CurrentModule.Module.ModuleModelName + ".  ");
            }
            else
            {
                message.Append("Please insert the USB drive into the USB port located behind the rubber cover on the " + CurrentModule.Module.ModuleModelName + ".  ");
            }
            message.Append("Once the USB drive is detected, you will be prompted with on-screen instructions to complete the update.");
            message.Append(Environment.NewLine);
            message.Append(Environment.NewLine);
            message.Append("After the user interface is updated, select <b>OK</b> below.");
            message.Append(Environment.NewLine);
            message.Append(Environment.NewLine);
            message.Append(usbFilesCopied);

            // Returns true whatever happens in the prompt.
            PromptUSBToUI(CurrentModule.Module.ModuleModelName + " software update", message.ToString());
            return true;
        }

        /// <summary>
        /// Convert a dotted IPv4 address string to a 32-bit value
        /// </summary>
        /// <param name="ipAddressStr"></param>
        private uint ConvertIpAddressStringtoUint32(string ipAddressStr)
        {
            // Returns 0 (uint.MinValue) for null, empty, non-four-part or unparsable input, and
            // the caller treats 0 as failure.
            if (string.IsNullOrEmpty(ipAddressStr))
            {
                return uint.MinValue;
            }
            string[] bytes = ipAddressStr.Split('.');
            if (4 != bytes.Length)
            {
                return uint.MinValue;
            }
            uint ipAddress = 0;
            for (int i = 0; i < 4; i++)
            {
                byte bv;
                if (!byte.TryParse(bytes[i], out bv))
                {
                    return uint.MinValue;
                }
                ipAddress = (ipAddress << 8) + bv;
            }
            return ipAddress;
        }

        /// <summary>
        /// Rereads the reboot limit and computes the per-page transfer limit as the base value
        /// times a link factor. Serial links use the serial factor. On IP links the first embedded
        /// object met decides: an Ethernet manager whose client or static IP equals the connection
        /// address applies the Ethernet factor, and a wireless object applies the WiFi factor. Both
        /// end the search. When nothing matches, the base value is kept.
        /// </summary>
        private void SetTimeLimits()
        {
            maxRebootWaitSeconds = PrivitixWeldCommonParams.DefaultIntParms.ContainsKey("SystemUpdateRebootMaxSeconds") ?
                PrivitixWeldCommonParams.DefaultIntParms["SystemUpdateRebootMaxSeconds"] : 300;

            maxFileTransferPageMiliSeconds = PrivitixWeldCommonParams.DefaultIntParms.ContainsKey("SystemUpdateFileTransferPageMilliSeconds") ?
                PrivitixWeldCommonParams.DefaultIntParms["SystemUpdateFileTransferPageMilliSeconds"] : 100;

            // With defaults, a serial link gets 100 × 30 = 3000 ms per page.
            if (SystemConnect.IsSerialConnection)
            {
                int serialF = PrivitixWeldCommonParams.DefaultIntParms.ContainsKey("SystemUpdateSerialFactor") ?
                    PrivitixWeldCommonParams.DefaultIntParms["SystemUpdateSerialFactor"] : 30;
                maxFileTransferPageMiliSeconds = maxFileTransferPageMiliSeconds * serialF;
            }
            else if (SystemConnect.GARSAREXConnection is GARSAREX_IpConnection)
            {
                uint ipAddress = ConvertIpAddressStringtoUint32(SystemConnect.GARSAREXConnection.Address);
                // An address that cannot be parsed leaves the base limit unscaled.
                if (ipAddress == uint.MinValue)
                {
                    return;
                }
                foreach (var module in systemModuleList)
                {
                    if (module.EmbeddedObjects != null && module.EmbeddedObjects.Count != 0)
                    {
                        foreach (var obj in module.EmbeddedObjects)
                        {
                            if (obj.ClassEnum == ObjectClass.EthernetMgr)
                            {
                                uint ipId;
                                // Operator precedence pairs each read with its own comparison, so
                                // a match on either the client address or the static address
                                // counts.
                                if (SystemConnect.ReadLongAttribute(obj.ObjectId, Attributes.Ethernet.ClientIPAddress, out ipId, true) && ipId == ipAddress ||
                                    SystemConnect.ReadLongAttribute(obj.ObjectId, Attributes.Ethernet.DesignStaticIP, out ipId, true) && ipId == ipAddress)
                                {
                                    int ethermF = PrivitixWeldCommonParams.DefaultIntParms.ContainsKey("SystemUpdateEthernetFactor") ?
                                        PrivitixWeldCommonParams.DefaultIntParms["SystemUpdateEthernetFactor"] : 1;
                                    maxFileTransferPageMiliSeconds = maxFileTransferPageMiliSeconds * ethermF;
                                    return;
                                }
                            }
                            if (obj.ClassEnum == ObjectClass.Wireless)
                            {
                                int wirelessF = PrivitixWeldCommonParams.DefaultIntParms.ContainsKey("SystemUpdateWiFiFactor") ?
                                    PrivitixWeldCommonParams.DefaultIntParms["SystemUpdateWiFiFactor"] : 5;
                                maxFileTransferPageMiliSeconds = maxFileTransferPageMiliSeconds * wirelessF;
                                return;
                            }
                        }
                    }
                }
            }
        }

        private void HandleSystemConnectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PrivitixLogger.Debug(nameof(ModuleUpdaterModel), "HandleSystemConnectPropertyChanged: " + e.PropertyName);
            // Only a new connection triggers the reset; changes to other connection properties are
            // just logged.
            if (e.PropertyName != "SystemConnect" && e.PropertyName != "GARSAREXConnection")
            {
                return;
            }
            // Resets state, restarts reporting, collects the modules again, recomputes their
            // actions and rebuilds the firmware selection map, in that order. If the first
            // collection fails, the null list makes SetConfigAndActionForModules try once more.
            Initialize();
            PrivitixLogger.InitReporting("");
            // Gather information from the new system so that the system can be updated
            List<PrivitixUpdaterModule> collectedList = CollectSystemModuleList();
            SetConfigAndActionForModules(collectedList);
            InitializeFirmwareSelectionLists();
            // Logged only after the rebuild, so a failed collection still leaves emptied lists
            // behind.
            if (collectedList == null || collectedList.Count == 0)
            {
                PrivitixLogger.Error("Module Updater", "HandleSystemConnectPropertyChanged failed upon connection change");
            }
        }

        private void HandleSystemConfigPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reacts only to a new configuration or a new file name.
            if (e.PropertyName != "SystemConfig" && e.PropertyName != "ConfigFileName")
            {
                return;
            }
            // Initialize sets systemModuleList to null, so the next call receives null and
            // collects the modules again before matching them to the new configuration.
            Initialize();
            SetConfigAndActionForModules(systemModuleList);
            if (systemModuleList == null || systemModuleList.Count == 0)
            {
                PrivitixLogger.Error("Module Updater", "HandleSystemConfigPropertyChanged failed upon configuration change");
            }
        }

        /// <summary>
        /// Receives notices from both the system modules and the current UpdatingModule, turns them
        /// into UI notices and log progress, and always forwards the original property name at the
        /// end.
        /// </summary>
        private void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if ("DownloadProgress" == e.PropertyName)
            {
                if (CurrentModule != null)
                {
                    PrivitixLogger.CmdProgress(ProgressText, CurrentModule.DownloadedPercentage > 0, CurrentModule.DownloadedPercentage == 100);
                }
                // Above HWCompatible access, the firmware rows are rebuilt on each download step
                // so per-file state can be shown. Otherwise only the two progress notices are
                // raised.
                if (UpdateAccess > TorreNixAccess.HWCompatible)
                {
                    BuildModuleFirmwareInfos();
                    NotifyPropertyChanged(nameof(FirmwareInfos));
                }
                else
                {
                    NotifyPropertyChanged("UpdateFileProgressPercentage");
                    NotifyPropertyChanged("TotalProgressPercentage");
                }
            }
            else if ("WaitingProgress" == e.PropertyName)
            {
                // A WaitingProgress from 0 to 49 sets the second argument, and 50 or more sets the
                // third. So 20 gives (true, false), 60 gives (false, true), and a negative value
                // or no module gives (false, false).
                PrivitixLogger.CmdProgress(ProgressText, CurrentModule != null && CurrentModule.WaitingProgress >= 0 && CurrentModule.WaitingProgress < 50,
                    CurrentModule != null && !(CurrentModule.WaitingProgress < 50));
                NotifyPropertyChanged("UpdateFileProgressPercentage");
            }
            else if ("UpdateProcessStatus" == e.PropertyName)
            {
                if (currentModule != null)
                {
                    // A user cancel at the system level takes priority: the module's status is
                    // forced to UserCancel instead of being copied up into the overall status.
                    if (updateStatus == SystemUpdateStatus.UserCancel)
                    {
                        currentModule.UpdateProgressStatus = SystemUpdateStatus.UserCancel;
                    }
                    else
                    {
                        UpdateStatus = currentModule.UpdateProgressStatus;
                    }
                }
            }
            else if ("ActionEnum" == e.PropertyName || "RunningState" == e.PropertyName)
            {
                // Action or running-state changes alter what the rows display, so the rows are
                // rebuilt.
                BuildModuleInfos();
            }
            else if (e.PropertyName == "NextFileReady")
            {
                // Counts files as they become ready.
                CurrentFileCount++;
            }

            NotifyPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Convert the first 8 positions of a byte value to string of group Id (1-8) bitwise.
        /// </summary>
        /// <param name="byteValue">The byte value to be converted.</param>
        /// <returns>The string of group Id (1-8) bitwise</returns>
        private string CovertByteToGroupIds(byte byteValue)
        {
            // Lists the set bits as 1-based positions joined with "/". For example, 0x05 gives
            // "1/3", and 0 gives an empty string.
            StringBuilder sb = new StringBuilder();
            byte[] bitList = new byte[] { 1, 2, 4, 8, 16, 32, 64, 128 };
            for (int i = 0; i < 8; i++)
            {
                if ((bitList[i] & byteValue) != 0)
                {
                    sb.Append(((sb.Length == 0) ? "" : "/") + (i + 1).ToString());
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Check for the module check back online waiting is completed
        /// </summary>
        /// <param name="checkMod"></param>
        /// <param name="cancelUpdateToken"></param>
        /// <returns></returns>
        public bool CheckForModuleBackOnLine(PrivitixUpdaterModule checkMod, CancellationToken cancelUpdateToken)
        {
            // A cancelled run counts as done, so waiting loops stop at once.
            if (cancelUpdateToken.IsCancellationRequested)
            {
                return true;
            }
            // Not being connected, or a null module, means the module is not back yet.
            if (SystemConnect == null || !SystemConnect.CheckSystemConnected(true))
            {
                PrivitixLogger.Info("Module Updater", "CheckForModuleBackOnLine: connection is not ready for ssn " + checkMod?.SiliconSerialNum);
                return false;
            }
            if (checkMod == null)
            {
                PrivitixLogger.Info("Module Updater", "CheckForModuleBackOnLine: Null module.");
                return false;
            }
            // Back online if the module's mapping is unchanged. Otherwise it is back only if its
            // id can be refreshed within the reboot limit.
            return (!SystemConnect.ModuleMappingChanged(checkMod) || SystemConnect.UpdateModuleId(checkMod, maxRebootWaitSeconds));
        }

        /// <summary>
        /// Reorders the array in place over a shrinking window, in three passes. Modules with any
        /// USB-transfer file go to the front. Controllers then follow them while PFC modules are
        /// swapped to the back. Finally, bootstrapped modules among the rest move forward. Arrays
        /// with zero or one module are left as they are, and the method returns true in every case.
        /// </summary>
        private bool ArrangeUpdatingModules(ref PrivitixUpdaterModule[] modulesToUpdate)
        {
            if (modulesToUpdate.Length <= 1)
            {
                return true;
            }
            int StartPos = 0;
            int EndPos = modulesToUpdate.Length - 1;
            PrivitixUpdaterModule tempModule;
            for (int i = StartPos; i <= EndPos; ++i)
            {
                // CheckModuleClass runs here for every module, before the next pass reads
                // IsController and IsPFC.
                modulesToUpdate[i].CheckModuleClass();
                if (modulesToUpdate[i].ConfigRecord.SfPage.Firmwares.Any(fi => fi.USBTransfer))
                {
                    PrivitixLogger.Debug("Updater Module", "Moving module requiring USB transfer (" + modulesToUpdate[i].HardwareRevision + " with " + modulesToUpdate[i].SiliconSerialNum
                        + ") to the first of the update list");
                    // Swapping with the window start keeps earlier USB modules in place, and
                    // StartPos then marks where the next group begins.
                    if (i != StartPos)
                    {
                        tempModule = modulesToUpdate[i];
                        modulesToUpdate[i] = modulesToUpdate[StartPos];
                        modulesToUpdate[StartPos] = tempModule;
                    }
                    ++StartPos;
                }
            }
            // Example with [A, P, C], where P is a PFC, C is a controller and no module has USB
            // files: i=0 leaves A; i=1 swaps P with C to give [A, C, P], steps i back and sets
            // EndPos to 1; i=1 then moves C to StartPos 0, giving [C, A, P].
            for (int i = StartPos; i <= EndPos; ++i)
            {
                if (modulesToUpdate[i].IsController)
                {
                    PrivitixLogger.Debug("Updater Module", "Controller module ("
                        + modulesToUpdate[i].HardwareRevision + " SSN " + modulesToUpdate[i].SiliconSerialNum
                        + ") will be updated " + ((StartPos == 0) ? "first" : "second"));
                    if (i != StartPos)
                    {
                        tempModule = modulesToUpdate[i];
                        modulesToUpdate[i] = modulesToUpdate[StartPos];
                        modulesToUpdate[StartPos] = tempModule;
                    }
                    ++StartPos;
                }
                else if (modulesToUpdate[i].IsPFC)
                {
                    if (i != EndPos)
                    {
                        PrivitixLogger.Debug("Updater Module", "PFC module ("
                            + modulesToUpdate[i].HardwareRevision + " SSN " + modulesToUpdate[i].SiliconSerialNum
                            + ") will be updated last.");
                        tempModule = modulesToUpdate[i];
                        modulesToUpdate[i] = modulesToUpdate[EndPos];
                        modulesToUpdate[EndPos] = tempModule;
                        // Stepping i back makes the loop re-examine the module just swapped in
                        // from the end.
                        --i;
                    }
                    // EndPos shrinks even when the PFC is already last, so it is excluded from the
                    // later pass.
                    --EndPos;
                }
            }
            // Only the middle window, after the USB and controller modules and before the PFCs, is
            // searched for modules in bootstrap.
            for (int i = StartPos; i <= EndPos; ++i)
            {
                if (SystemConnect.ModuleInBootstrap(modulesToUpdate[i].ModuleId))
                {
                    if (i != StartPos)
                    {
                        PrivitixLogger.Debug("Updater Module", "Moving bootstrapped module (" + modulesToUpdate[i].HardwareRevision + " SSN " + modulesToUpdate[i].SiliconSerialNum
                         + ") to the front of the list");
                        tempModule = modulesToUpdate[StartPos];
                        modulesToUpdate[StartPos] = modulesToUpdate[i];
                        modulesToUpdate[i] = tempModule;
                    }
                    ++StartPos;
                }
            }
            for (int i = 0; i <= modulesToUpdate.Length - 1; ++i)
            {
                PrivitixLogger.Debug("Updater Module", "Module (" + modulesToUpdate[i].HardwareRevision + " SSN " + modulesToUpdate[i].SiliconSerialNum
                    + ") to be updated to " + modulesToUpdate[i].ConfigRecord.SfPage.SwVersion);
            }
            return true;
        }

        /// <summary>
        /// Builds text lines for the report. For each module it adds a dashed header, the name and
        /// model number, a bootstrap banner where one applies, serial numbers, and hardware and
        /// software revisions read live. It then adds code versions and checksums. Empty versions
        /// are left out, and a checksum that cannot be read shows "failed to read".
        /// </summary>
        private List<string> GetModuleReportInfo()
        {
            List<string> systemInfoList = new List<string>();
            string dashLine = "===============================================================";
            string solidLine = "---------------------------------------------------------------";
            string doubleSpace = "    ";
            string bootstrapText = "****    MODULE IS IN BOOTSTRAP MODE    ****";
            string[] BootCodeStr = { "Boot Code Version:          ", "Main Code Version:          ", "Parameter Table Version:    " };
            string[] BootCodeChkStr = { "Boot Code Checksum:         ", "Main Code Checksum:         ", "Parameter Table Checksum:   " };
            string[] bootCodes = new string[BootCodeStr.Length];
            Attributes.Module[] BootCodeAttribute = { Attributes.Module.BootObjLoaded, Attributes.Module.MainObjLoaded, Attributes.Module.ParameterLoaded };
            if (!SystemConnect.GARSAREXConnected)
            {
                systemInfoList.Add("System not connected.  Unable to generate module list.");
                return systemInfoList;
            }
            foreach (var module in systemModuleList)
            {
                systemInfoList.Add(dashLine);
                systemInfoList.Add(module.ModuleModelName + doubleSpace + module.ModuleModelNumber);
                if (SystemConnect.ModuleInBootstrap(module.ModuleId))
                {
                    systemInfoList.Add(bootstrapText);
                }
                systemInfoList.Add(solidLine);
                systemInfoList.Add("Silicon Serial number:     " + module.SiliconSerialNum);
                systemInfoList.Add("Board Serial number:        " + module.BoardSerialNumber);
                string siType;
                SystemConnect.ReadStringAttribute(module.ModuleId, Attributes.General.HardwareRevision, out siType, true);
                systemInfoList.Add("Hardware Revision:          " + siType);
                string swVerion;
                SystemConnect.ReadStringAttribute(module.ModuleId, Attributes.General.SoftwareRevision, out swVerion, true);
                systemInfoList.Add("Software Version:           " + swVerion);
                systemInfoList.Add(solidLine);

                bootCodes[0] = module.BootCodeVersion;
                bootCodes[1] = module.MainCodeVersion;
                bootCodes[2] = module.ParameterVersion;
                for (int i = 0; i < BootCodeStr.Length; ++i)
                {
                    if (!string.IsNullOrEmpty(bootCodes[i]))
                    {
                        systemInfoList.Add(BootCodeStr[i] + bootCodes[i]);
                    }
                    uint attributeValue;
                    // Checksums are shown in uppercase hex without a prefix; for example, 48879
                    // becomes "BEEF".
                    string Attribute = SystemConnect.ReadLongAttribute(module.ModuleId, BootCodeAttribute[i], out attributeValue, true) ? attributeValue.ToString("X") : "failed to read";
                    systemInfoList.Add(BootCodeChkStr[i] + Attribute);
                }
            }
            return systemInfoList;
        }

        /// <summary>
        /// Re-initialize and start over
        /// </summary>
        public void Restart()
        {
            // Passing null makes SetConfigAndActionForModules collect the modules again after
            // Initialize has cleared the list.
            Initialize();
            PrivitixLogger.InitReporting("");
            SetConfigAndActionForModules(null);
        }

        /// <summary>
        /// The UI calls these setters to provide its dialogs; until then, the matching field stays
        /// null.
        /// </summary>
        public void SetPopupReminderMessage(PopupMessage popupMessage)
        {
            PopupReminderMessage = popupMessage;
        }

        public void SetPromptUserYesNoConfirmation(GetUserConfirmation promptUserConfirmation)
        {
            PromptUserYesNoConfirmation = promptUserConfirmation;
        }

        public void SetPromptUserOkCancelConfirmation(GetUserConfirmation promptUserConfirmation)
        {
            PromptUserOkCancelConfirmation = promptUserConfirmation;
        }

        public void SetPromptUSBToUIDialog(UserPromptUSBToUI userPrompt)
        {
            PromptUSBToUI = userPrompt;
        }

        public void SetPromptUserDriveSelect(GetUserDriveSelect promptUserDriveSelect)
        {
            PromptUserDriveSelect = promptUserDriveSelect;
        }

        public void SetPromptUserDialog(DialogPromptForUSBDrive promptUSB)
        {
            PromptForUSBDrive = promptUSB;
        }

        /// <summary>
        /// Finds a .doc release note in the configuration directory for each module's target
        /// software, and returns one entry per product and version pair, using the first matching
        /// file. Missing configuration, directory or connection gives an empty list. It also
        /// recomputes every module's action before searching.
        /// </summary>
        public ObservableCollection<PrivitixWeldReleaseNote> GetReleaseNoteFile()
        {
            ObservableCollection<PrivitixWeldReleaseNote> sbList = new ObservableCollection<PrivitixWeldReleaseNote>();
            if (SystemConfig == null || SystemConnect == null ||
                string.IsNullOrEmpty(SystemConfig.ConfigDirectory) || !Directory.Exists(SystemConfig.ConfigDirectory))
            {
                return sbList;
            }

            // connect before read release notes to be safe
            if (SystemConnect == null || !SystemConnect.GARSAREXConnected)
            {
                return sbList;
            }
            // populate system module list if it is still null
            SetConfigAndActionForModules(null);

            if (systemModuleList == null || systemModuleList.Count == 0)
            {
                return sbList;
            }
            // try find the release note file for each module that has configure records to update
            foreach (PrivitixUpdaterModule module in systemModuleList)
            {
                if (module?.ConfigRecord?.SfPage == null)
                {
                    continue;
                }
                // look for software version string in the packed file name, for example, 26.00_003 will produce "26.00_003*.doc'
                // the configuration might have different SW version, so the version used here needs to be one from the current module, i.e. from board memory
                string swVersion = module.ConfigRecord.SfPage.SwVersion;
                // Takes five characters starting at index 1, so the version must have at least six
                // characters. For example, a version "V26.00_003" gives the pattern "*26.00*.doc".
                string docPattern = "*" + swVersion.Substring(1, 5) + "*.doc";
                // On Windows, a three-letter extension in the pattern also matches longer
                // extensions that start with it, such as .docx.
                string[] docFiles = Directory.GetFiles(SystemConfig.ConfigDirectory, docPattern);
                if (docFiles.Length == 0)
                {
                    continue;
                }
                // if a doc file is found, include it in the contructed list unless the list already has one with the same product and software version
                if (!sbList.Any(rn => rn.Product == module.ModuleModelName && rn.Software == swVersion))
                {
                    // check if there is already a release note containing the module's name and software version
                    sbList.Add(new PrivitixWeldReleaseNote
                    {
                        Product = module.ModuleModelName,
                        Software = swVersion,
                        ConfigFile = docFiles[0]
                    });
                }
            }
            return sbList;
        }

        /// <summary>
        /// Checks whether the first controller among the modules to be updated has a
        /// RandomWeldDefaults file. When BeingUpdatedModuleList is still null, it calls
        /// CollectBeingUpdatedModules, which also marks unselected modules as Action_NO.
        /// </summary>
        public bool HasCustomWeldSetInConfig()
        {
            PrivitixUpdaterModule[] toBeUpdatedModList = (BeingUpdatedModuleList == null) ? CollectBeingUpdatedModules() : BeingUpdatedModuleList.ToArray();
            if (toBeUpdatedModList == null || toBeUpdatedModList.Length == 0)
            {
                return false;
            }
            PrivitixUpdaterModule conModule = toBeUpdatedModList.FirstOrDefault(mod => mod.IsController);
            if (conModule?.ConfigRecord?.SfPage?.Firmwares == null || conModule.ConfigRecord.SfPage.Firmwares.Length == 0)
            {
                return false;
            }
            return conModule.ConfigRecord.SfPage.Firmwares.Any(fw => fw.FirmwareFileType == FirmwareFileType.RandomWeldDefaults);
        }

        /// <summary>
        /// Gets an updater module info ready to be shown in UI
        /// </summary>
        /// <param name="module">Module to use to generate updater module info</param>
        /// <returns>Prepared updater module info</returns>
        public PrivitixUpdaterModuleInfo GetUpdaterModuleInfo(PrivitixUpdaterModule module)
        {
            // A null module gives a null row, and BuildModuleInfos skips null rows.
            return module?.GetUpdaterModuleInfo();
        }

        /// <summary>
        /// Prepares the module informations based on the current PrivitixUpdaterModule list.
        /// </summary>
        public void BuildModuleInfos()
        {
            // The collection is replaced before the empty check, so with no modules the rows
            // become empty. Each row gets UpdaterModuleInfo_PropertyChanged, so edits made in the
            // UI flow back to the modules.
            moduleInfos = new ObservableCollection<PrivitixUpdaterModuleInfo>();
            if (systemModuleList == null || systemModuleList.Count == 0)
            {
                return;
            }

            // If a module is being updated, its firmware rows are also rebuilt and
            // "SelectedUpdaterModuleInfo" is raised.
            PrivitixUpdaterModule selectedMod = currentModule?.Module;

            foreach (PrivitixUpdaterModule module in systemModuleList)
            {
                if (module == null)
                    continue;

                var moduleInfo = GetUpdaterModuleInfo(module);
                if (moduleInfo != null)
                {
                    moduleInfo.PropertyChanged += UpdaterModuleInfo_PropertyChanged;
                    moduleInfos.Add(moduleInfo);
                }
            }
            if (selectedMod != null)
            {
                BuildModuleFirmwareInfos(selectedMod);
                NotifyPropertyChanged("SelectedUpdaterModuleInfo");
            }
            NotifyPropertyChanged(nameof(ModuleInfos));
        }

        /// <summary>
        /// Copies a UI edit back to the module with the same silicon serial number. Turning
        /// HardwareOverride or SkipUpdate on forces Action_CHANGE or Action_SKIP, and turning it
        /// off recomputes the action from the configuration. Rows are rebuilt for any property
        /// name, including names not handled here.
        /// </summary>
        private void UpdaterModuleInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Gets the updated info
            var moduleInfo = (PrivitixUpdaterModuleInfo)sender;

            // Finds the privitixUpdaterModule to be updated
            PrivitixUpdaterModule module =
                systemModuleList.Find(m => m.SiliconSerialNum == moduleInfo.SiliconSerialNum);

            if (module == null)
                return;

            switch (e.PropertyName)
            {
                case "HardwareOverride":
                    module.HardwareOverride = moduleInfo.HardwareOverride;
                    if (moduleInfo.HardwareOverride)
                    {
                        module.SetDefaultActionEnum(UpdaterActionEnum.Action_CHANGE);
                    }
                    else
                    {
                        GetModuleConfigAndSetAction(module);
                    }
                    break;

                case "SkipUpdate":
                    module.SkipUpdate = moduleInfo.SkipUpdate;
                    if (moduleInfo.SkipUpdate)
                    {
                        module.SetDefaultActionEnum(UpdaterActionEnum.Action_SKIP);
                    }
                    else
                    {
                        GetModuleConfigAndSetAction(module);
                    }

                    break;
            }

            // The rebuild creates new row objects, so the row that raised this event is no longer
            // in the collection.
            BuildModuleInfos();
        }

        /// <summary>
        /// Uses the given module only above HWCompatible access; otherwise, or when no module is
        /// given, it uses the module being updated. A module without firmware entries yields an
        /// empty list, and FirmwareInfos is notified either way.
        /// </summary>
        public void BuildModuleFirmwareInfos(PrivitixUpdaterModule module = null)
        {
            if (module == null || UpdateAccess <= TorreNixAccess.HWCompatible)
            {
                module = currentModule?.Module;
            }
            if (module?.ConfigRecord?.SfPage?.Firmwares != null && module.ConfigRecord.SfPage.Firmwares.Length != 0)
            {
                firmwareInfos = SystemConfigModel.BuildSFPageFwInfos(module.ConfigRecord.SfPage.Firmwares);
            }
            else
            {
                firmwareInfos = new ObservableCollection<PrivitixFirmwareInfo>();
            }
            NotifyPropertyChanged(nameof(FirmwareInfos));
        }

        /// <summary>
        /// Performs the same conversion without touching shared state, and returns an empty list
        /// when the module or its firmware is missing.
        /// </summary>
        public ObservableCollection<PrivitixFirmwareInfo> GetModuleFirmwareInfos(PrivitixUpdaterModule module = null)
        {
            ObservableCollection<PrivitixFirmwareInfo> firmwareInfos = new ObservableCollection<PrivitixFirmwareInfo>();
            if (module?.ConfigRecord?.SfPage?.Firmwares != null && module.ConfigRecord.SfPage.Firmwares.Length != 0)
            {
                firmwareInfos = SystemConfigModel.BuildSFPageFwInfos(module.ConfigRecord.SfPage.Firmwares);
            }

            return firmwareInfos;
        }

        /// <summary>
        /// Enable or disable software update button - The execution of software update 
        /// can happen only if SystemConnect is available and at least one module can be updated
        /// </summary>
        /// <returns></returns>
        public bool StartUpdateCanExecute()
        {
            // Enabled only while the status is Unknown. A finished, failed or running update
            // therefore keeps it disabled until Initialize or SetConfigAndActionForModules resets
            // the status.
            return (SystemConnect != null) && (HasModuleForUpdate()) && (updateStatus == SystemUpdateStatus.Unknown);
        }

        // See if any module will be updated
        public bool HasModuleForUpdate()
        {
            // Unlike CollectBeingUpdatedModules, this check ignores the skip flags set in the UI
            // rows.
            if (systemModuleList == null || systemModuleList.Count == 0)
            {
                return false;
            }
            foreach (var module in systemModuleList)
            {
                if (module.WillBeUpdated(true))
                {
                    return true;
                }
            }
            return false;
        }

        public ObservableCollection<Tuple<string, string>> GetSoftwareFileTuples()
        {
            // Builds (software version, ini file name) pairs for each configuration record that
            // has a software page. A null configuration or an empty record list gives an empty
            // collection.
            ObservableCollection<Tuple<string, string>> swList = new ObservableCollection<Tuple<string, string>>();
            List<PrivitixConfigRecord> recordList = (SystemConfig == null) ?
                new List<PrivitixConfigRecord>() : SystemConfig.FileConfig.ConfigRecordList;
            if (recordList == null || recordList.Count == 0)
            {
                return swList;
            }
            foreach (var record in recordList)
            {
                if (record.SfPage != null)
                {
                    swList.Add(new Tuple<string, string>(record.SfPage.SwVersion, record.IniFileName));
                }
            }
            return swList;
        }

        /// <summary>
        /// Switches one module to the record named by software and ini name, and recomputes its
        /// default action by comparing the module's current version with the record's. Nothing
        /// changes if either the module or the record is not found.
        /// </summary>
        public void UpdateModuleSelectedConfig(int moduleId, string selectedSwName, string selectedIniName)
        {
            // Gets the corresponding module first.
            PrivitixUpdaterModule module = systemModuleList.FirstOrDefault(mod => mod.ModuleId == moduleId);

            // Then, find the config record
            var configRecord = SystemConfig.FileConfig.FindConfigRecord(selectedSwName, selectedIniName, false);

            // Update the module's Config
            if (module == null || configRecord == null)
            {
                return;
            }
            module.ConfigRecord = configRecord;
            module.SetDefaultActionEnum(configRecord.SfPage.CheckSwAction(module.SoftwareVersion, configRecord.SfPage.SwVersion));
            BuildModuleInfos();
        }

        /// <summary>
        /// Flips the module's action and copies it into its row. The rows are rebuilt only when a
        /// matching row was found.
        /// </summary>
        public void ToggleModuleUpdaterAction(int modId)
        {
            PrivitixUpdaterModule toggleMod = systemModuleList.Find(mod => mod.ModuleId == modId);
            if (toggleMod != null)
            {
                toggleMod.ToggleActionEnum();
                PrivitixUpdaterModuleInfo modInfo = moduleInfos.FirstOrDefault(info => info.SiliconSerialNum == toggleMod.SiliconSerialNum);
                if (modInfo != null)
                {
                    modInfo.UpdaterAction = toggleMod.ActionEnum;
                    BuildModuleInfos();
                }
            }
        }

        /// <summary>
        /// Combines the module statuses and stores the result through UpdateStatus. The first
        /// UserCancel, Failed or Cancelled module decides at once. Otherwise, the last Ongoing,
        /// InstallingUpdate or Skipped module sets the result, and Success only holds while the
        /// result is still Success or Unknown. Statuses such as TimedOut leave the result
        /// unchanged. Example: [Success, Skipped, Success] gives Skipped, and an empty array gives
        /// Unknown.
        /// </summary>
        public SystemUpdateStatus SummarizeUpdateStatus(PrivitixUpdaterModule[] beingUpdatedModules)
        {
            if (beingUpdatedModules.Length == 0)
            {
                return UpdateStatus = SystemUpdateStatus.Unknown;
            }
            SystemUpdateStatus summaryUpdateStatus = SystemUpdateStatus.Unknown;
            foreach (var module in beingUpdatedModules)
            {
                if (SystemUpdateStatus.UserCancel == module.UpdateProcessStatus
                    || SystemUpdateStatus.Failed == module.UpdateProcessStatus
                    || SystemUpdateStatus.Cancelled == module.UpdateProcessStatus)
                {
                    return UpdateStatus = module.UpdateProcessStatus;
                }
                else if (module.UpdateProcessStatus == SystemUpdateStatus.Success)
                {
                    if (summaryUpdateStatus == SystemUpdateStatus.Success || summaryUpdateStatus == SystemUpdateStatus.Unknown)
                    {
                        summaryUpdateStatus = SystemUpdateStatus.Success;
                    }
                }
                else if (module.UpdateProcessStatus == SystemUpdateStatus.Ongoing || module.UpdateProcessStatus == SystemUpdateStatus.InstallingUpdate)
                {
                    summaryUpdateStatus = SystemUpdateStatus.InstallingUpdate;
                }
                else if (module.UpdateProcessStatus == SystemUpdateStatus.Skipped)
                {
                    summaryUpdateStatus = SystemUpdateStatus.Skipped;
                }
            }
            return UpdateStatus = summaryUpdateStatus;
        }

        /// <summary>
        /// Hands the refresh of the module list to the connection, with the reboot limit, and
        /// returns its result.
        /// </summary>
        public bool UpdateModuleList()
        {
            if (!SystemConnect.UpdateModuleList(systemModuleList, maxRebootWaitSeconds))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Acts only while connected, and applies to every module in the current list.
        /// </summary>
        public void SetAllHeartBeats(bool enabled)
        {
            if (SystemConnect.GARSAREXConnected)
            {
                foreach (var module in systemModuleList)
                {
                    SystemConnect.SetModuleHeartBeatEnabled(module.ModuleId, enabled);
                }
            }
        }

        /// <summary>
        /// Collects a list when none is given. If the configuration is missing, not ready or not
        /// validated, every module is reset to Action_NO. Otherwise each module is matched to a
        /// record, the status returns to Unknown and the rows are rebuilt.
        /// </summary>
        public void SetConfigAndActionForModules(List<PrivitixUpdaterModule> modules)
        {
            if (modules == null || modules.Count == 0)
            {
                modules = CollectSystemModuleList();
                if (modules == null || modules.Count == 0)
                {
                    return;
                }
            }

            if (SystemConfig?.FileConfig == null || !SystemConfig.ConfigReady || !SystemConfig.ConfigValidated)
            {
                foreach (var module in modules)
                {
                    module.Reset(UpdaterActionEnum.Action_NO);
                }
                return;
            }

            // Reset before the loop, because GetModuleConfigAndSetAction marks each record it
            // hands out as Referenced and deep-copies records that are already marked.
            SystemConfig.FileConfig.ResetRecordList();
            foreach (PrivitixUpdaterModule module in modules)
            {
                GetModuleConfigAndSetAction(module);
            }
            UpdateStatus = SystemUpdateStatus.Unknown;
            BuildModuleInfos();
        }

        /// <summary>
        /// Rebuilds the selection map keyed by silicon serial number, and reading SystemModuleList
        /// may collect the modules first. Dictionary.Add throws if two modules share a serial
        /// number.
        /// </summary>
        public void InitializeFirmwareSelectionLists()
        {
            ModulesSelectedFirmwareList = new Dictionary<int, ObservableCollection<PrivitixFirmwareInfo>>();
            if (SystemModuleList == null)
            {
                return;
            }
            foreach (PrivitixUpdaterModule module in SystemModuleList)
            {
                ModulesSelectedFirmwareList.Add(module.SiliconSerialNum, GetModuleFirmwareInfos(module));
            }
        }

        /// <summary>
        /// Matches a module to a configuration record and sets its default action. It returns
        /// early, leaving the module unchanged, when no record is found or a needed copy fails.
        /// </summary>
        private void GetModuleConfigAndSetAction(PrivitixUpdaterModule module)
        {
            PrivitixConfigRecord config;
            UpdaterActionEnum action;
            config = SystemConfig.FindConfigRecord(module, UpdateAccess, out action);

            if (config == null)
            {
                PrivitixLogger.Debug("ModuleUpdateModel", "Module " + module.HardwareRevision + " (SSN " + module.SiliconSerialNum + ") has no configuration record");
                return;
            }
            // Under ModuleSelect access, a module gets a hardware override when the lookup gives
            // Action_NO but a check on software version alone gives some other action.
            if ((SystemConfig.FileConfig.Access & SystemConfigAccess.ModuleSelect) == SystemConfigAccess.ModuleSelect
                && action == UpdaterActionEnum.Action_NO
                && config.CheckActionOnSwVer(module, UpdateAccess) != UpdaterActionEnum.Action_NO)
            {
                module.HardwareOverrideAllowed = true;
                PrivitixLogger.Debug("ModuleUpdateModel", "Module " + module.HardwareRevision + " hardware override is allowed.");
            }
            // Check if the configuration has been referenced by another module already. If so, deep copy first.
            if (config.Referenced)
            {
                // Each module needs its own record object, because UpdateModule replaces the
                // record's firmware array for each module during the run.
                var deepCopy = config.DeepCopy();
                if (deepCopy == null)
                {
                    PrivitixLogger.Warn("ModuleUpdateModel", "Module (" + module.SiliconSerialNum + ") failed top make a config copy as a second module");
                    return;
                }
                config = deepCopy;
            }
            // Actions strictly between Action_NO and Action_SKIP in enum order, or an allowed
            // override, attach the record and mark it as taken.
            if ((action > UpdaterActionEnum.Action_NO && action < UpdaterActionEnum.Action_SKIP) || module.HardwareOverrideAllowed)
            {
                module.ConfigRecord = config;
                config.Referenced = true;
            }

            // Each version-change action is kept only if the matching permission allows it, and
            // otherwise falls back to Action_CHANGE. All other actions pass through unchanged.
            switch (action)
            {
                case UpdaterActionEnum.Action_SAMEVERSION:
                    module.SetDefaultActionEnum((SameSwAllowed) ? action : UpdaterActionEnum.Action_CHANGE);
                    break;
                case UpdaterActionEnum.Action_MAJORUPGRADE:
                    module.SetDefaultActionEnum((MajorUpgradeAllowed) ? action : UpdaterActionEnum.Action_CHANGE);
                    break;
                case UpdaterActionEnum.Action_MINORUPGRADE:
                    module.SetDefaultActionEnum((MinorUpgradeAllowed) ? action : UpdaterActionEnum.Action_CHANGE);
                    break;
                case UpdaterActionEnum.Action_MAJORDOWNGRADE:
                    module.SetDefaultActionEnum((MajorDowngradeAllowed) ? action : UpdaterActionEnum.Action_CHANGE);
                    break;
                case UpdaterActionEnum.Action_MINORDOWNGRADE:
                    module.SetDefaultActionEnum((MinorDowngradeAllowed) ? action : UpdaterActionEnum.Action_CHANGE);
                    break;
                case UpdaterActionEnum.Action_CHANGE:
                    module.SetDefaultActionEnum((ChangeSwAllowed) ? action : UpdaterActionEnum.Action_CHANGE);
                    break;
                default:
                    module.SetDefaultActionEnum(action);
                    break;
            }
            // Under ModuleBypass access, the user may skip any module whose default action is not
            // Action_NO.
            if ((SystemConfig.FileConfig.Access & SystemConfigAccess.ModuleBypass) == SystemConfigAccess.ModuleBypass
                && module.DefaultActionEnum != UpdaterActionEnum.Action_NO)
            {
                module.BypassUpdateAllowed = true;
                PrivitixLogger.Debug("ModuleUpdateModel", "Module update can be bypassed.");
            }
            PrivitixLogger.Debug("ModuleUpdateModel", string.Format("Module {0} ({1}) is configured in {2} and the default action is {3}",
                module.HardwareRevision, module.SiliconSerialNum, config.IniFileName, module.DefaultActionEnum));
        }

        /// <summary>
        /// Keeps only the firmware files that differ from what the module has now. Most types
        /// compare version and checksum; DSPY and SoftwarePackage compare the version only, and
        /// unlisted types are always kept. The number of dropped files is subtracted from
        /// TotalFilesToSend. For example, four files with one match give three files and lower the
        /// total by one.
        /// </summary>
        public PrivitixFirmware[] GetChangedFirmwareList(PrivitixUpdaterModule module)
        {
            PrivitixFirmware[] fwList = module.ConfigRecord.SfPage.Firmwares;
            PrivitixFirmware[] newList = new PrivitixFirmware[fwList.Length];
            int newLength = 0;

            foreach (PrivitixFirmware fw in fwList)
            {
                switch (fw.FirmwareFileType)
                {
                    case FirmwareFileType.BootCode:
                        if (fw.FirmwareVersion == module.BootCodeVersion && fw.Checksum == module.BootCodeChecksum)
                        {
                            continue;
                        }
                        newList[newLength++] = fw;
                        break;
                    case FirmwareFileType.MainCode:
                        if (fw.FirmwareVersion == module.MainCodeVersion && fw.Checksum == module.MainCodeChecksum)
                        {
                            continue;
                        }
                        newList[newLength++] = fw;
                        break;

                    case FirmwareFileType.DSPY:
                        if (fw.FirmwareVersion == module.DSPYNumber)
                        {
                            continue;
                        }
                        newList[newLength++] = fw;
                        break;

                    case FirmwareFileType.FPGA:
                        if (fw.FirmwareVersion == module.FPGAVersion && fw.Checksum == module.FPGAChecksum)
                        {
                            continue;
                        }
                        newList[newLength++] = fw;
                        break;

                    case FirmwareFileType.FGEN:
                        if (fw.FirmwareVersion == module.FGENVersion && fw.Checksum == module.FGENChecksum)
                        {
                            continue;
                        }
                        newList[newLength++] = fw;
                        break;

                    case FirmwareFileType.Parameter:
                        if (fw.FirmwareVersion == module.ParameterVersion && fw.Checksum == module.ParameterChecksum)
                        {
                            continue;
                        }
                        newList[newLength++] = fw;
                        break;

                    case FirmwareFileType.WeldSet1:
                        if (fw.FirmwareVersion == module.WeldSet1Name && fw.Checksum == module.WeldSet1Checksum)
                        {
                            continue;
                        }
                        newList[newLength++] = fw;
                        break;

                    case FirmwareFileType.WeldSet2:
                        if (fw.FirmwareVersion == module.WeldSet2Name && fw.Checksum == module.WeldSet2Checksum)
                        {
                            continue;
                        }
                        newList[newLength++] = fw;
                        break;

                    case FirmwareFileType.RandomWeldDefaults:
                        if (fw.FirmwareVersion == module.UserWeldSetName && fw.Checksum == module.UserWeldSetChecksum)
                        {
                            continue;
                        }
                        newList[newLength++] = fw;
                        break;

                    case FirmwareFileType.SoftwarePackage:
                        if (fw.FirmwareVersion == module.SoftwareVersion)
                        {
                            continue;
                        }
                        newList[newLength++] = fw;
                        break;

                    default:
                        newList[newLength++] = fw;
                        break;
                }

            }
            // The array was sized to hold every file, so the unused trailing slots are null and
            // are removed here.
            newList = newList.Where(f => f != null).ToArray();
            TotalFilesToSend -= fwList.Length - newList.Length;
            return newList;
        }

        /// <summary>
        /// Keeps a file unless the module's selection list has an entry with the same file name and
        /// InstallFile false, so files missing from the list are kept. The module's serial number
        /// must be a key in ModulesSelectedFirmwareList.
        /// </summary>
        public PrivitixFirmware[] GetSelectedFirmwareList(PrivitixUpdaterModule module)
        {
            PrivitixFirmware[] fwList = module.ConfigRecord.SfPage.Firmwares;
            PrivitixFirmware[] newList = new PrivitixFirmware[fwList.Length];
            int newLength = 0;
            foreach (PrivitixFirmware fw in fwList)
            {
                if (!ModulesSelectedFirmwareList[module.SiliconSerialNum].Any(fi => fi.FileName == fw.FirmwareInfo.FileName && !fi.InstallFile))
                {
                    newList[newLength++] = fw;
                }
            }
            newList = newList.Where(f => f != null).ToArray();
            TotalFilesToSend -= fwList.Length - newList.Length;
            return newList;
        }

        // =============================================================
        // Support for software update
        //
        public bool PrepareSystemForUpdate(bool startedFromMachineUSB = false)
        {
            // Validates the configuration and module list, chooses and orders the modules, takes
            // the report snapshot and module count, sets the time limits, and marks the status
            // Ongoing. Any failure sets Cancelled or Failed and returns false.
            PrivitixLogger.Debug($"{nameof(ModuleUpdaterModel)}.{nameof(PrepareSystemForUpdate)}");
            // The counters are reset so progress and the success rate start fresh for this run.
            currentModule = null;
            numModulesUpdated = 0;
            numModulesToUpdate = 0;
            CurrentFileCount = 0;
            startedFromUSB = startedFromMachineUSB;

            if (SystemConfig == null || string.IsNullOrEmpty(SystemConfig.ConfigFileName) || !SystemConfig.ConfigReady
                || !SystemConfig.ConfigValidated)
            {
                PrivitixLogger.ErrorNotify("Updater Module", "System is not configured or the configuration is not ready, update cannot start");
                UpdateStatus = SystemUpdateStatus.Cancelled;
                return false;
            }
            if (systemModuleList == null || systemModuleList.Count == 0)
            {
                PrivitixLogger.ErrorNotify("Updater Module", "The system module list is null or empty, update cannot start");
                UpdateStatus = SystemUpdateStatus.Cancelled;
                return false;
            }

            // This call also sets Action_NO on every module that was not chosen.
            ModulesToUpdate = CollectBeingUpdatedModules();
            if (ModulesToUpdate == null || ModulesToUpdate.Length == 0)
            {
                PrivitixLogger.ErrorNotify("Updater Module", "PrepareSystemForUpdate could not find any module to update, update cannot start");
                UpdateStatus = SystemUpdateStatus.Cancelled;
                return false;
            }
            else if (!ArrangeUpdatingModules(ref ModulesToUpdate))
            {
                PrivitixLogger.ErrorNotify("Updater Module", "PrepareSystemForUpdate failed to arrange the orders for the update, update cannot start");
                UpdateStatus = SystemUpdateStatus.Failed;
                return false;
            }
            InitialModuleInfo = GetModuleReportInfo();

            // Taken before any module reboots, so it reflects the original system.
            _initialModuleCount = systemModuleList.Count;

            SetTimeLimits();

            UpdateStatus = SystemUpdateStatus.Ongoing;
            // Give a prompt to put the system into AC reboot if true.
            List<int> bootStrapModuleIds;
            // Only raises a notice; the method does not wait for any user response.
            if (!AutoRun && SystemConnect.AnyModulesInBoot(systemModuleList, out bootStrapModuleIds))
            {
                NotifyPropertyChanged("ModuleInBoot");
            }

            // Read the weld sets
            if (SystemConnect.SystemControllerId >= 0)
            {
                // Weld sets are read only when a controller id exists.
                SystemConnect.SystemWeldController?.ReadWeldSets(SystemConnect);
            }

            // Update weld dev format from the controller module
            SetControllerModuleWeldDevFormat();

            // Check with the user regarding user weld sets
            if (UpdateAccess != TorreNixAccess.HWCompatible && !AutoRun && !SkipUserWeldsetBackup)
            {
                // The backup runs except under HWCompatible access, under AutoRun, or when
                // skipping was requested. A failed backup stops the update.
                if (!BackupUserWeldSet())
                {
                    PrivitixLogger.ErrorNotify("Updater Module", "PrepareSystemForUpdate failed to backup user weld set.");
                    UpdateStatus = SystemUpdateStatus.Failed;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the id list for SendBootstrapBurst. It contains every module not being updated,
        /// plus each updated module that has a file not updated in boot, a file with Target 2, 3 or
        /// 4, or an embedded object whose ForceInBoot attribute is true. If every module ends up
        /// listed, no burst is sent. Otherwise it waits for disconnect, reconnect and remapping,
        /// and returns whether the modules were remapped.
        /// </summary>
        public bool PutModulesIntoBootstrap()
        {
            PrivitixLogger.Debug($"{nameof(ModuleUpdaterModel)}.{nameof(PutModulesIntoBootstrap)}");
            // EV chargers skip the burst and report success.
            if (SystemConnect.IsEVCharger())
            {
                PrivitixLogger.Debug("EV Charger: Skip bootstrap burst.");
                return true;
            }
            int numModules = SystemConnect.GetNumberOfModules();
            // A system with no modules counts as a failure.
            if (numModules == 0)
            {
                return false;
            }

            bool isRemapped;
            List<int> bootStrapModuleIds = new List<int>();
            bool needsModuleUpdates = false;

            foreach (PrivitixUpdaterModule module in systemModuleList)
            {
                if (!ModulesToUpdate.Contains(module))
                {
                    bootStrapModuleIds.Add(module.ModuleId);
                }
            }

            foreach (PrivitixUpdaterModule module in ModulesToUpdate)
            {
                // Don't bootstrap the module if user is skipping one of the firmware files
                if (module.ConfigRecord.SfPage.Firmwares.Any(f => !f.UpdateInBoot)
                    || module.ConfigRecord.SfPage.Firmwares.Any(f => (f.Target == 2))
                    || module.ConfigRecord.SfPage.Firmwares.Any(f => (f.Target == 3 || (f.Target == 4))))
                {
                    bootStrapModuleIds.Add(module.ModuleId); // Restart the module immediately
                }
                else
                {
                    // Check for embedded object, any embedded object needs to stay in main code
                    for (int i = 0; i < module.EmbeddedObjects.Count; ++i)
                    {
                        bool forceToMain;
                        if (SystemConnect.AttributeExists(module.EmbeddedObjects[i].ObjectId, (int)BaseAttributes.ForceInBoot))
                        {
                            SystemConnect.ReadBooleanAttribute(module.EmbeddedObjects[i].ObjectId, (int)BaseAttributes.ForceInBoot, out forceToMain, true);
                        }
                        else
                        {
                            forceToMain = false;
                        }
                        if (forceToMain)
                        {
                            bootStrapModuleIds.Add(module.ModuleId);
                            // Move the module to be updated last in case the embedded keeps the module from entering bootstrap later
                            List<PrivitixUpdaterModule> tempList = ModulesToUpdate.ToList();
                            // Moves the module to the end of ModulesToUpdate. Replacing the array
                            // during the enclosing foreach is allowed, because foreach keeps its
                            // own reference to the original array.
                            if (tempList.Last() != module)
                            {
                                tempList.Remove(module);
                                tempList.Add(module);
                            }
                            ModulesToUpdate = tempList.ToArray();
                            // One forcing object is enough, so the scan stops and the module is
                            // listed only once.
                            break;
                        }
                    }
                }
            }
            // Each module is listed at most once, so a shorter list means at least one module is
            // left out. For example, three modules with one not updated and one forcing give two
            // ids, so a burst is needed.
            if (systemModuleList.Count > bootStrapModuleIds.Count)
            {
                needsModuleUpdates = true;
            }
            if (!needsModuleUpdates)
            {
                return true;
            }
            // Heartbeats are disabled with id 0 before the burst, and Update enables them again
            // for every module at the end.
            SystemConnect.SetModuleHeartBeatEnabled(0, false);
            SystemConnect.SendBootstrapBurst(true, bootStrapModuleIds);
            // Wait for the system to come back online with new things.
            SystemConnect.WaitForSystemToDisconnect(cancelUpdateToken, 10);
            SystemConnect.WaitForSystemToReconnect(cancelUpdateToken, 60);
            SystemConnect.WaitForModulesToRemap(numModules, out isRemapped, 60);
            return isRemapped;
        }

        /// <summary>
        /// For each controller being updated that has a RandomWeldDefaults file, reads the weld
        /// sets and backs up a custom set if one exists. Controllers in bootstrap are only logged.
        /// Any read or backup failure returns false.
        /// </summary>
        private bool BackupUserWeldSet()
        {
            PrivitixLogger.Debug(nameof(BackupUserWeldSet));
            // check if weld set will be updated
            foreach (PrivitixUpdaterModule module in ModulesToUpdate)
            {
                // exclude non-controller modules
                if (!module.IsController)
                {
                    continue;
                }
                if (module.ConfigRecord.SfPage.Firmwares.Any(fw => fw.FirmwareFileType == FirmwareFileType.RandomWeldDefaults))
                {
                    if (SystemConnect.ModuleInBootstrap(module.ModuleId))
                    {
                        PrivitixLogger.Warn("Updating Module", "Module " + module.SiliconSerialNum
                            + " is in bootstrap, cannot determine if it needs backing up user weld set, continue since it asked user before");
                    }
                    else
                    {
                        // A new backup model is created for each qualifying controller.
                        BackupRestoreModel backupRestoreModel = new BackupRestoreModel(SystemConnect);
                        // read user weld sets
                        if (!backupRestoreModel.ReadWeldSets())
                        {
                            PrivitixLogger.Error("Updating Module", "Failed to read the weldsets for " + module.SiliconSerialNum);
                            return false;
                        }
                        if (backupRestoreModel.CanBackupWeldSetUser)
                        {
                            bool bRet = backupRestoreModel.BackupCustomWeldSet();
                            PrivitixLogger.Debug("Updating Module", "Backing up a custom weld set (" + backupRestoreModel.WeldSetUser.FileName + ") is " + (bRet ? "successful" : "failed"));
                            if (!bRet)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            PrivitixLogger.Debug("Updating Module", "There is no custom weld set to be backed up ");
                        }
                    }
                }
            }
            return true;
        }

        private void SetControllerModuleWeldDevFormat()
        {
            foreach (var module in systemModuleList)
            {
                // A module counts as a controller here if any embedded object is a WeldController
                // or has the raw class value 65535. EmbeddedObjects must not be null.
                bool isController = module.EmbeddedObjects.Any(o => (o.ClassEnum == ObjectClass.WeldController) || ((int)o.ClassEnum == 65535));
                if (isController)
                {
                    module.WeldDevFormat = SystemConnect.SystemWeldController.WeldDevFormat;
                }
            }
        }

        /// <summary>
        /// Raises "StartModuleUpdate" and runs Update on the thread pool with a new token. It
        /// always disposes the token source and raises "StopModuleUpdate" afterwards. A
        /// cancellation exception is logged, while other exceptions propagate after the finally
        /// block.
        /// </summary>
        public async Task PerformSoftwareUpdateAsync()
        {
            NotifyPropertyChanged("StartModuleUpdate");
            try
            {
                cancelUpdateTokenSource = new CancellationTokenSource();
                cancelUpdateToken = cancelUpdateTokenSource.Token;

                // Task.Run unwraps the async delegate, so awaiting it waits for the whole update.
                // The token only prevents a start that has not happened yet, and running code
                // checks the token itself.
                moduleUpdateTask = Task.Run(Update, cancelUpdateToken);
                await moduleUpdateTask;
            }
            catch (OperationCanceledException e)
            {
                PrivitixLogger.Exception("Updater Module", "OperationCanceledException was thrown with message: ", e);
            }
            finally
            {
                cancelUpdateTokenSource.Dispose();
                NotifyPropertyChanged("StopModuleUpdate");
            }
            return;
        }

        /// <summary>
        /// Puts the modules into bootstrap, then updates each module in order until a stopping
        /// status appears. It then restarts all modules, sets the final status, waits for the
        /// module count, enables heartbeats again and writes the before and after report. It
        /// returns false only when bootstrap fails; otherwise the outcome is in UpdateStatus.
        /// </summary>
        public async Task<bool> Update()
        {
            PrivitixLogger.Debug($"{nameof(ModuleUpdaterModel)}.{nameof(Update)}");
            numModulesToUpdate = ModulesToUpdate.Length;
            // With no modules, the status becomes Cancelled but the method still returns true.
            if (numModulesToUpdate == 0)
            {
                PrivitixLogger.Info("Updater Module", "No modules to update.");
                UpdateStatus = SystemUpdateStatus.Cancelled;
                return true; // Just return true here since there is nothing to update.
            }

            // Creates update log
            PrivitixLogger.Report("");
            PrivitixLogger.Report("************************************************");
            PrivitixLogger.Report("***************  Modules Updated ***************");
            PrivitixLogger.Report("");
            UpdateStatus = SystemUpdateStatus.InstallingUpdate;
            if (!PutModulesIntoBootstrap())
            {
                PrivitixLogger.ErrorNotify("Updater Module", "Failed to put modules into bootstrap.");
                UpdateStatus = SystemUpdateStatus.Failed;
                return false;
            }

            PrivitixLogger.Info("Updater Module", string.Format("Start update: {0} module(s)", ModulesToUpdate.Length));

            foreach (var module in ModulesToUpdate)
            {
                // Modules whose action changed after preparation are passed over.
                if (module == null || !module.WillBeUpdated(true))
                {
                    PrivitixLogger.Warn("Updater Module", "Skipping module " + module.ModuleInfoShortString);
                    continue;
                }
                if (controller_board_serial == null)
                    await UpdateModule(module);
                else
                    await UpdateModule(module);
                // A cancel, timeout or failure in one module stops the remaining modules.
                if (UpdateStatus == SystemUpdateStatus.UserCancel || UpdateStatus == SystemUpdateStatus.Cancelled ||
                     UpdateStatus == SystemUpdateStatus.TimedOut || UpdateStatus == SystemUpdateStatus.Failed)
                {
                    break;
                }
            }

            PrivitixLogger.Debug("Update Status", $"Update status = {updateStatus}.  Take all modules out of bootstrap.", controller_board_serial);

            // Success or Skipped restarts with a limit of 300 and the board serial; every other
            // outcome restarts with 2.
            if (UpdateStatus == SystemUpdateStatus.Success || UpdateStatus == SystemUpdateStatus.Skipped)
            {
                SystemConnect.RestartAllModules(300, controller_board_serial);
            }
            else
            {
                SystemConnect.RestartAllModules(2);
            }

            PrivitixLogger.Debug("Update Status", "RestartAllModules done", controller_board_serial);

            BuildModuleFirmwareInfos();

            StringBuilder sb = new StringBuilder("System update ");
            // Example: three modules with two updated and one skipped give "updated 2 out of 3
            // modules and skipped 1 module" and leave the status as it is. One updated and one
            // skipped gives 3 > 2, so the status becomes Failed.
            if (updateStatus == SystemUpdateStatus.UserCancel || updateStatus == SystemUpdateStatus.Cancelled)
            {
                sb.Append(updateStatus.ToString() + " with " + numModulesUpdated + " out of " + numModulesToUpdate + " modules updated");
            }
            else if (numModulesUpdated == numModulesToUpdate)
            {
                sb.Append((numModulesUpdated == 1) ? "successfully updated module" : string.Format("successfully updated all {0} modules", numModulesToUpdate));
                UpdateStatus = SystemUpdateStatus.Success;
            }
            else
            {
                sb.Append(string.Format("updated {0} out of {1} modules", numModulesUpdated, numModulesToUpdate));
                int skippedCount = ModulesToUpdate.Count(m => m.UpdateProcessStatus == SystemUpdateStatus.Skipped);
                if (skippedCount > 0)
                {
                    sb.Append(string.Format(" and skipped {0} {1}", skippedCount, (skippedCount == 1) ? "module" : "modules"));
                }
                if (numModulesToUpdate > numModulesUpdated + skippedCount)
                {
                    UpdateStatus = SystemUpdateStatus.Failed;
                }
            }

            PrivitixLogger.Info("Updater Module", sb.ToString(), controller_board_serial);
            PrivitixLogger.Report("");
            PrivitixLogger.Report(string.Format("*** {0} ***", sb.ToString()));
            PrivitixLogger.Report("");

            CurrentModule = null;
            // Recomputing from the per-module results can replace the status set just above; for
            // example, a run whose last module was Skipped ends as Skipped.
            SummarizeUpdateStatus(ModulesToUpdate);

            // Waits up to about five seconds for the module count to match the count before the
            // update, then collects the list again.
            bool isExpectedModuleCount = await FoundExpectedNumberOfModules();

            SetAllHeartBeats(true);

            // Finishes update log with system information.
            if (systemModuleList == null || systemModuleList.Count == 0)
            {
                // An empty or null module list is treated as a failure, and only the snapshot from
                // before the update is reported.
                PrivitixLogger.Report($"None of the original modules is re-mapped after the system update");
                PrivitixLogger.Warn("Updater Module", $"None of the original modules is re-mapped after the system update", controller_board_serial);
                PrivitixLogger.Report(string.Empty);
                PrivitixLogger.Report("**************************************");
                PrivitixLogger.Report("Module(s) in the system before update:");
                PrivitixLogger.Report(string.Empty);
                PrivitixLogger.Report(InitialModuleInfo);
                UpdateStatus = SystemUpdateStatus.Failed;
            }
            else
            {
                if (!isExpectedModuleCount)
                {
                    PrivitixLogger.Report("Note: The number of modules after updating the system is different from the initial number.");
                    if (UpdateStatus != SystemUpdateStatus.UserCancel && UpdateStatus != SystemUpdateStatus.Failed)
                    {
                        // When the count differs, the status becomes Failed if modules were lost
                        // and Success if there are more, unless it is already UserCancel or
                        // Failed.
                        UpdateStatus = (systemModuleList.Count < _initialModuleCount) ?
                            SystemUpdateStatus.Failed : SystemUpdateStatus.Success;
                    }
                    PrivitixLogger.Report(string.Empty);
                    PrivitixLogger.Warn("Updater Module", $"The number of modules after the system update ({systemModuleList.Count})" +
                        $" are different from the original ({_initialModuleCount})", controller_board_serial);
                }
                PrivitixLogger.Report("**************************************");
                PrivitixLogger.Report("Module(s) in the system before update:");
                PrivitixLogger.Report(string.Empty);
                PrivitixLogger.Report(InitialModuleInfo);
                PrivitixLogger.Report(string.Empty);
                PrivitixLogger.Report("**************************************");
                PrivitixLogger.Report("Module(s) in the system after update:");
                PrivitixLogger.Report(string.Empty);
                PrivitixLogger.Report(GetModuleReportInfo());
            }

            return true;
        }

        /// <summary>
        /// Polls the module count up to five times, one second apart, then collects the list again
        /// and compares its size with the initial count. It runs on the thread pool so the sleeps
        /// do not block the caller.
        /// </summary>
        private Task<bool> FoundExpectedNumberOfModules()
        {
            return Task.Run(() =>
            {
                for (int retries = 0; retries < 5; retries++)
                {
                    if (SystemConnect.GetNumberOfModules() == _initialModuleCount)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                    PrivitixLogger.Debug(nameof(ModuleUpdaterModel), "Before/After modules doesn't match. Retry.");
                }
                CollectSystemModuleList();

                return (systemModuleList.Count == _initialModuleCount);
            });
        }

        /// <summary>
        /// Updates one module. It checks for cancellation, trims the firmware list unless
        /// UpdateAllFirmware is set, wraps the module in an UpdatingModule and runs it. It then
        /// records the outcome in the counters and the report, restores the full firmware list, and
        /// escalates a failed controller.
        /// </summary>
        private async Task UpdateModule(PrivitixUpdaterModule module)
        {
            PrivitixLogger.Debug($"{nameof(ModuleUpdaterModel)}.{nameof(UpdateModule)}");
            // A cancel request becomes UserCancel, which ends this module before any work starts.
            if (cancelUpdateToken.IsCancellationRequested)
            {
                UpdateStatus = SystemUpdateStatus.UserCancel;
            }
            if (UpdateStatus == SystemUpdateStatus.Cancelled || UpdateStatus == SystemUpdateStatus.Failed ||
                UpdateStatus == SystemUpdateStatus.UserCancel)
            {
                return; // Return from this loop ...
            }

            string targetSoftware = (module.ConfigRecord?.SfPage == null || string.IsNullOrEmpty(module.ConfigRecord.SfPage.SwVersion)) ?
                                    "unknown" : module.ConfigRecord.SfPage.SwVersion;
            PrivitixLogger.Report("Module: " + module.ModuleModelName);
            PrivitixLogger.Report("Updating from " + module.SoftwareVersion + " to " + targetSoftware);
            // The full list is kept so it can be restored after this module, since the trimmed
            // list is written into the shared record.
            PrivitixFirmware[] completeFWList  = module.ConfigRecord?.SfPage.Firmwares;
            if (!UpdateAllFirmware)
            {
                if (module.ConfigRecord?.SfPage != null)
                {
                    // if only some of the firmware files need to be updated
                    if ((SystemConfig.FileConfig.Access & SystemConfigAccess.FileBypass) == SystemConfigAccess.FileBypass)
                    {
                        // Under FileBypass access, the user's file choices decide, and an empty
                        // selection map leaves the full list. Without FileBypass, files that have
                        // not changed are dropped.
                        if (ModulesSelectedFirmwareList?.Count > 0)
                        {
                            module.ConfigRecord.SfPage.Firmwares = GetSelectedFirmwareList(module);
                        }
                    }
                    else
                    {
                        module.ConfigRecord.SfPage.Firmwares = GetChangedFirmwareList(module);
                    }
                }
            }
            // Replacing CurrentModule raises "BeingUpdatedModule". The raw repair flag and the USB
            // start flag are passed to the new wrapper.
            CurrentModule = new UpdatingModule(module, this, _repairMachineFirmware, startedFromUSB);

            if (currentModule == null)
            {
                PrivitixLogger.ErrorNotify("Updater Module", "Failed at creating the updating module for ssn: " + module.SiliconSerialNum);
                UpdateStatus = SystemUpdateStatus.Failed;
                return;
            }

            // The firmware rows now reflect the trimmed list.
            BuildModuleFirmwareInfos(module);
            // Subscribed after construction, so notices raised inside the constructor are not seen
            // here.
            currentModule.PropertyChanged += new PropertyChangedEventHandler(HandlePropertyChanged);

            bool success;
            // An empty trimmed list means nothing changed, so the module is marked Skipped without
            // contacting it.
            if (module.ConfigRecord?.SfPage.Firmwares.Length != 0)
            {
                success = await currentModule.Update(maxRetries, maxRebootWaitSeconds, maxFileTransferPageMiliSeconds);
            }
            else
            {
                UpdateStatus = currentModule.UpdateProgressStatus = SystemUpdateStatus.Skipped;
                success = true;
            }
            if (currentModule.UpdateProgressStatus != SystemUpdateStatus.Success)
            {
                PrivitixLogger.Info("Module Status", string.Format("{0} at {1}", currentModule.UpdateProgressStatus, UpdateStep), controller_board_serial);
            }
            // Only a true result together with a Success status counts as updated.
            if (success && currentModule.UpdateProgressStatus == SystemUpdateStatus.Success)
            {
                numModulesUpdated++;
                PrivitixLogger.Report("Status: Success");
                // Labels are printed only under HWCompatible access, and only when the record has
                // both a version and label text.
                if (UpdateAccess == TorreNixAccess.HWCompatible)
                {
                    //  Let the user know which labels need printing
                    string labelText = (module.ConfigRecord?.SfPage == null || string.IsNullOrEmpty(module.ConfigRecord.SfPage.SwVersion)) ?
                        string.Empty : module.ConfigRecord.SfPage.PrintLabel;
                    if (!string.IsNullOrEmpty(labelText))
                    {
                        try
                        {
                            PrintLabel?.Invoke(labelText);
                        }
                        catch(Exception e)
                        {
                            PrivitixLogger.Info("Module Update", $"Print failed {e}");
                        }
                    }
                }
            }
            else if (currentModule.UpdateProgressStatus == SystemUpdateStatus.UserCancel || currentModule.UpdateProgressStatus == SystemUpdateStatus.Cancelled)
            {
                UpdateStatus = currentModule.UpdateProgressStatus;
                PrivitixLogger.Report($"Status: {currentModule.UpdateProgressStatus}");
            }
            else if (currentModule.UpdateProgressStatus == SystemUpdateStatus.Skipped)
            {
                PrivitixLogger.Report("Status: Skipped");
            }
            else if (currentModule.UpdateProgressStatus == SystemUpdateStatus.TimedOut)
            {
                PrivitixLogger.Report("Status: Timed Out");
            }
            else
            {
                PrivitixLogger.Report($"Status: Failed at step {currentModule.UpdateStep}");
            }

            PrivitixLogger.Report(string.Empty);

            NotifyPropertyChanged(nameof(ModuleInfos));
            // Restores the full list that was trimmed above, so later runs see every file again.
            if (module.ConfigRecord?.SfPage != null && !UpdateAllFirmware)
            {
                module.ConfigRecord.SfPage.Firmwares = completeFWList;
            }
            if (updateStatus == SystemUpdateStatus.UserCancel || updateStatus == SystemUpdateStatus.Cancelled)
            {
                // Return from this loop ...
                return;
            }

            // this was the only COMPLETE module so end the software update.
            if (updateStatus == SystemUpdateStatus.Failed && module.IsController)
            {
                UpdateStatus = SystemUpdateStatus.Failed;
            }
        }

        /// <summary>
        /// Cancels the current module with UserCancel, then signals the run's token. Without a
        /// token source it goes through TerminateSoftwareUpdate instead. Exceptions are swallowed,
        /// and the result is always true.
        /// </summary>
        public bool CancelSoftwareUpdate()
        {
            try
            {
                if (currentModule?.Module != null)
                {
                    currentModule.CancelUpdateProcess(SystemUpdateStatus.UserCancel);
                }
                if (cancelUpdateTokenSource != null)
                {
                    cancelUpdateTokenSource.Cancel();
                }
                else
                {
                    TerminateSoftwareUpdate(SystemUpdateStatus.UserCancel);
                }
            }
            catch (Exception)
            {
                // Ignore exception
            }
            return true;
        }

        /// <summary>
        /// Does nothing when the status already equals the reason. With an active module and any
        /// reason except TimedOut, it sets the status and cancels that module. Otherwise, a reason
        /// other than Success or Failed sets the status and raises "StopModuleUpdate", while
        /// Success or Failed become Cancelled. Returns true in every case.
        /// </summary>
        public bool TerminateSoftwareUpdate(SystemUpdateStatus terminateReasonStatus)
        {
            if (updateStatus != terminateReasonStatus)
            {
                if ((terminateReasonStatus == SystemUpdateStatus.UserCancel ||
                    terminateReasonStatus == SystemUpdateStatus.Cancelled ||
                    terminateReasonStatus != SystemUpdateStatus.TimedOut) && currentModule != null)
                {
                    UpdateStatus = terminateReasonStatus;
                    currentModule.CancelUpdateProcess(updateStatus);
                }
                else if (terminateReasonStatus != SystemUpdateStatus.Success && terminateReasonStatus != SystemUpdateStatus.Failed)
                {
                    UpdateStatus = terminateReasonStatus;
                    NotifyPropertyChanged("StopModuleUpdate");
                }
                else
                {
                    PrivitixLogger.Info("Updater Module", $"The terminate reason {terminateReasonStatus} is treated as STOP");
                    UpdateStatus = SystemUpdateStatus.Cancelled;
                }
            }
            return true;
        }

        #region update progress information for GUI
        /// <summary>
        /// Sums the current firmware counts in BeingUpdatedModuleList, so the module in progress
        /// contributes its trimmed count. The list must have been built first.
        /// </summary>
        public int GetTotalFilesAllModules()
        {
            int totalFW = 0;
            foreach (var module in BeingUpdatedModuleList)
            {
                totalFW += module.ConfigRecord.SfPage.Firmwares.Length;
            }
            return totalFW;
        }

        /// <summary>
        /// For FTP or HTTP transfers, it shows a phase message from the TCP update state, but only
        /// while the status is InstallingUpdate: start wording up to 1% and ongoing wording above.
        /// Other transfers show "File n of m: p% Complete" during transfer steps.
        /// </summary>
        public string GetFileNumberProgressText()
        {
            string strText = string.Empty;
            if (CurrentModule == null)
            {
                return string.Empty;
            }
            if (CurrentModule.CurrentFile != null && (CurrentModule.CurrentFile.FTPTransfer || CurrentModule.CurrentFile.HTTPTransfer))
            {
                if (updateStatus != SystemUpdateStatus.InstallingUpdate)
                {
                    return string.Empty;
                }
                var tcpUpdateStatus = CurrentModule.GetTCPUpdateState();
                // A negative percentage is treated as a failed update.
                if (CurrentModule.UpdateProgressPercentage < 0)
                {
                    strText = "Update Failed.  Please wait...";
                }
                else if (CurrentModule.UpdateProgressPercentage <= 1)
                {
                    switch (tcpUpdateStatus)
                    {
                        case TCPUpdateState.ReceivingFiles:
                            strText = (CurrentModule.CurrentFile.HTTPTransfer) ? "Installing Update. Please wait... " : "Starting file upload";
                            break;
                        case TCPUpdateState.InstallingUpdate:
                            strText = "Starting File Installation.  Please wait...";
                            break;
                        case TCPUpdateState.SwitchingToUpdate:
                            strText = "Applying Update.  Please wait...";
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    switch (tcpUpdateStatus)
                    {
                        case TCPUpdateState.ReceivingFiles:
                            strText = (CurrentModule.CurrentFile.HTTPTransfer) ? "Uploading/Installing ... " : "Uploading file ... ";
                            break;
                        case TCPUpdateState.InstallingUpdate:
                            strText = "Installing update ... ";
                            break;
                        case TCPUpdateState.SwitchingToUpdate:
                            strText = "Applying update ... ";
                            break;
                        default:
                            break;
                    }
                }
                return strText;
            }
            if (CurrentModule.UpdateProgressPercentage == 0)
            {
                return string.Empty;
            }
            int totalCount = CurrentModule.TotalFilesToDownload;
            // n is one more than the files already transferred, capped at m. For example, with
            // three files, two done and 40%, the text is "File 3 of 3: 40% Complete".
            int fileIndex = Math.Min(totalCount, CurrentModule.FilesTransferred() + 1);
            if (totalCount == 0 || (CurrentModule.UpdateStep != UpdateStepEnum.Transferring && CurrentModule.UpdateStep != UpdateStepEnum.TransferringBootCode))
            {
                return string.Empty;
            }
            strText = $"File {fileIndex} of ";
            strText += $"{totalCount}: ";
            if (CurrentModule.UpdateStep == UpdateStepEnum.Transferring || CurrentModule.UpdateStep == UpdateStepEnum.TransferringBootCode)
            {
                strText += $"{CurrentModule.UpdateProgressPercentage}% Complete";
            }
            return strText;
        }
        #endregion
    }
}
