/*
 * Coordinates a firmware update of every module in a connected machine. It collects the modules
 * from SystemConnectModel, pairs each with a configuration record from SystemConfigModel, and
 * derives a default update action from the access level, then builds the info collections the view
 * binds to. A run needs a fixed call order: collect the module list (which also builds
 * ModuleInfos), call PrepareSystemForUpdate to fill, order and back up, then call
 * PerformSoftwareUpdateAsync to run Update on a worker task. Update puts modules into boot mode
 * and hands each to an UpdatingModule with only the changed or selected firmware, then restarts
 * the modules and writes a before-and-after report. Progress flows back through PropertyChanged
 * handlers, the USB steps for the operator interface go through caller-supplied delegates, and
 * connection or configuration changes reset all state.
 */
using LEAL;
using LEAL.ArcLink;
using SydeRen;
using TorreNix.UpdaterModels;
using DraveTec;
using DraveTec.CommonDefs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TorreNix.UpdaterModels
{
    public class ModuleUpdaterModel : INotifyPropertyChanged
    {
        #region Public Members
        /// <summary>
        /// Public member to set a funtction used to format a USB drive
        /// </summary>
        public Func<DriveInfo, string> FormatUSBDrive;

        /// <summary>
        /// Public member to set a function used to print a label
        /// </summary>
        public Action<string> PrintLabel;

        /// <summary>
        /// Public member to declare a method for asking the user to confirm a YES/NO question
        /// </summary>
        public GetUserConfirmation PromptUserYesNoConfirmation;
        #endregion

        #region Private Members
        /// <summary>
        /// Set by PutModulesIntoBootstrap from SystemConnect.IsEVCharger at the start of each
        /// Update. When true, the bootstrap burst is skipped, GetChangedFirmwareList compares the
        /// PSEE2Main and Version file types differently, and Update leaves boot mode with a burst
        /// instead of restarting all modules.
        /// </summary>
        public bool IsEVCharger { get; private set; }

        /// <summary>
        /// Declares a method for displaying a popup message
        /// </summary>
        private PopupMessage PopupReminderMessage;

        /// <summary>
        /// Declares a method for asking the user to confirm OK/Cancel question
        /// </summary>
        private GetUserConfirmation PromptUserOkCancelConfirmation;

        /// <summary>
        /// Delegate method for prompting the user to plug the USB drive into the machine
        /// </summary>
        private UserPromptUSBToUI PromptUSBToUI;

        /// <summary>
        /// Delegate method for prompting the user to select a USB drive.
        /// </summary>
        private GetUserDriveSelect PromptUserDriveSelect;

        /// <summary>
        /// Delegate method to get the user to confirm the USB drive.
        /// </summary>
        private DialogPromptForUSBDrive PromptForUSBDrive;

        /// <summary>
        /// Upper bound, in seconds, for a module to come back after a reboot. It starts at 300 and
        /// SetTimeLimits reloads it from SystemUpdateRebootMaxSeconds; it is passed to
        /// UpdateModuleId, UpdateModuleList and each UpdatingModule.Update.
        /// </summary>
        private int maxRebootWaitSeconds;

        /// <summary>
        /// Retry count handed to each UpdatingModule.Update, read once in the constructor from
        /// SystemUpdateMaximumRetries with 3 as the fallback. It is separate from SendRetries,
        /// which Update only logs.
        /// </summary>
        private readonly int maxRetries;
        /// <summary>
        /// Per-page file transfer time limit in milliseconds, passed to UpdatingModule.Update.
        /// SetTimeLimits replaces the initial value during PrepareSystemForUpdate with a base value
        /// scaled by connection type.
        /// </summary>
        private int maxFileTransferPageMiliSeconds = 5;

        /// <summary>
        /// Root of the removable drive chosen in PrepareUSBDrive; empty means no drive is chosen,
        /// and PrepareUSBDrive clears it at the start of every call.
        /// </summary>
        private string usbDriveName = string.Empty;
        /// <summary>
        /// Text listing the files written to the USB drive, stored by
        /// NotifyViewModelToPromptUSBDriveUI and appended to the instructions MoveUSBDriveToUI
        /// shows.
        /// </summary>
        private string usbFilesCopied = string.Empty;
        private string connectIPAddress;
        private string connectMACAddress;

        /// <summary>
        /// Backing field for SkipCustomWeldSet; the getter honours it only when the controller's
        /// configuration carries a user weld set.
        /// </summary>
        private bool _skipCustomWeldSet;
        /// <summary>
        /// Backing field for RepairMachineFirmware. UpdateModule and Validate pass it to each
        /// UpdatingModule as stored, while the public getter also checks the access level.
        /// </summary>
        private bool _repairMachineFirmware;
        /// <summary>
        /// Number of modules on the bus when PrepareSystemForUpdate ran. Update and
        /// FoundExpectedNumberOfModules compare the post-update count against it.
        /// </summary>
        private int _initialModuleCount;

        /// <summary>
        /// Worker task that PerformSoftwareUpdateAsync creates to run Update; Initialize resets it
        /// to null.
        /// </summary>
        private Task<bool> moduleUpdateTask;
        /// <summary>
        /// Created fresh for each run in PerformSoftwareUpdateAsync and disposed when the run ends.
        /// CancelSoftwareUpdate cancels through it, or falls back to TerminateSoftwareUpdate when
        /// it is null.
        /// </summary>
        private CancellationTokenSource cancelUpdateTokenSource;
        /// <summary>
        /// Token from cancelUpdateTokenSource, also handed to SystemConnect. Before the first run
        /// it is the default token, which never reports cancellation, so IsModuleMapped and
        /// UpdateModule proceed normally.
        /// </summary>
        private CancellationToken cancelUpdateToken;

        /// <summary>
        /// Backing field of UpdateStatus. Code inside an update writes the property so listeners
        /// are notified; Initialize writes the field directly and raises nothing.
        /// </summary>
        private SystemUpdateStatus updateStatus;
        /// <summary>
        /// Guards lazy creation and replacement of systemModuleList in SystemModuleList and
        /// CollectSystemModuleList. When the getter triggers a collection, the same thread takes
        /// the lock twice, which C# lock allows because Monitor is reentrant.
        /// </summary>
        private readonly object moduleUpdaterLock;
        /// <summary>
        /// The UpdatingModule for the module being processed. Its progress, step and firmware infos
        /// back ProgressText, CurrentFileProgress, FirmwareInfos and the status texts.
        /// </summary>
        private UpdatingModule currentModule;
        /// <summary>
        /// Copied from the PrepareSystemForUpdate argument and passed to each UpdatingModule
        /// created in UpdateModule and Validate.
        /// </summary>
        private bool startedFromUSB;
        /// <summary>
        /// All modules found on the bus. It is null until CollectSystemModuleList succeeds, and
        /// Initialize resets it to null. Many methods read it without a null check, so the list
        /// must be collected first.
        /// </summary>
        private List<PrivitixUpdaterModule> systemModuleList;
        /// <summary>
        /// Firmware infos shown when no module is being updated. BuildModuleFirmwareInfos rebuilds
        /// it, and the FirmwareInfos getter creates it empty on demand.
        /// </summary>
        private ObservableCollection<PrivitixFirmwareInfo> firmwareInfos;
        /// <summary>
        /// Set to ModulesToUpdate.Length at the start of Update and zeroed by
        /// PrepareSystemForUpdate. With numModulesUpdated it drives AllModulesUpdated,
        /// SuccessModuleRate and the final summary status.
        /// </summary>
        private int numModulesToUpdate;
        /// <summary>
        /// Incremented in UpdateModule only when a module ends Completed and its update returned
        /// success; skipped modules are not counted.
        /// </summary>
        public int numModulesUpdated;
        // Modules that need updating
        public PrivitixUpdaterModule[] ModulesToUpdate;

        // hold the controller module serial number, because the controller module will not be re-connect right away.
        // we need to start the ping soon enough while the controller module is still connected.
        public string controller_board_serial;
        #endregion

        #region Property Changed
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so property setters call this
        /// with no argument. HandleUpdatingModulePropertyChanged also uses it to forward module
        /// property names unchanged.
        /// </summary>
        public void NotifyPropertyChanged([CallerMemberName]string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// ModuleUpdaterModel.PropertyChanged event handler
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Event Members
        /// <summary>
        /// Event that notifies the client that the ModuleUpdaterModel is ready to prompt for a USB drive.
        /// </summary>
        public event EventHandler ReadyForUSBDrive;

        /// <summary>
        /// Event that notifies the client to move the USB drive to the machine's USB port.
        /// </summary>
        public event EventHandler ReadyToMoveUSBDriveToUI;

        /// <summary>
        /// Event that notifies the client that the ModuleUpdaterModel started updating modules.
        /// </summary>
        public event EventHandler ModuleUpdateStarted;

        /// <summary>
        /// Event that notifies the client that the ModuleUpdaterModel stopped updating modules.
        /// </summary>
        public event EventHandler ModuleUpdateStopped;

        /// <summary>
        /// Event that notifies the client that modules are in boot mode before the update starts.
        /// </summary>
        public event EventHandler ModuleInBoot;

        /// <summary>
        /// Raised after BuildModuleFirmwareInfos replaces the firmware info collection.
        /// </summary>
        public event EventHandler FirmwareInfosChanged;
        /// <summary>
        /// Raised after BuildModuleInfos replaces ModuleInfos, and again after each module finishes
        /// in UpdateModule.
        /// </summary>
        public event EventHandler ModuleInfosChanged;
        /// <summary>
        /// Raised by BuildModuleInfos when a module is being updated, after that module's firmware
        /// infos are rebuilt.
        /// </summary>
        public event EventHandler SelectedUpdaterModuleInfoChanged;
        #endregion



        #region Public Properties
        /// <summary>
        /// Gets the SystemConfig poroperty
        /// </summary>
        public SystemConfigModel SystemConfig { get; }

        /// <summary>
        /// Gets the SystemConnect poroperty
        /// </summary>
        public SystemConnectModel SystemConnect { get; }

        /// <summary>
        /// The Access at which an instance of ModuleUpdaterModel is constructed
        /// It facilitates the validation of software version upgrade and downgrade
        /// </summary>
        public TorreNixAccess UpdateAccess { get; private set; }

        /// <summary>
        /// Used to indicate the update process was initiated from the user's machine
        /// </summary>
        public bool AutoRun { get; }

        /// <summary>
        /// Gets the number of send retries for updating modules
        /// </summary>
        public int SendRetries { get; }

        /// <summary>
        /// Indicates that to not backup user weldset when updating system
        /// </summary>
        public bool SkipUserWeldsetBackup { get; }

        /// <summary>
        /// Indicates that the updater is running in Command Line Interface (CLI) mode in seperate PC from the machine.
        /// </summary>
        public bool CLIMode { get; set; }

        /// <summary>
        /// True only when every module counted at the start of Update was updated. Before any run
        /// both counters are zero, so it also reads true then.
        /// </summary>
        public bool AllModulesUpdated { get { return numModulesUpdated == numModulesToUpdate; } }

        /// <summary>
        /// The rate of successfully updated modules to the number of modules need updating
        /// </summary>
        public string SuccessModuleRate { get { return numModulesUpdated.ToString() + " of " + numModulesToUpdate.ToString(); } }

        /// <summary>
        /// Gets whether the system configuration allows to update (upgrade) to a later version
        /// </summary>
        public bool MajorUpgradeAllowed { get { return true; } }

        /// <summary>
        /// Gets whether the system configuration allows to update only a few files (minor upgrade) to an existing version
        /// </summary>
        public bool MinorUpgradeAllowed { get { return true; } }

        /// <summary>
        /// Gets whether the system configuration allows to update (downgrade) to an earlier version
        /// </summary>
        public bool MajorDowngradeAllowed { get { return UpdateAccess > TorreNixAccess.Service || SystemConfig.ConfigFileName.ToUpper().EndsWith(".INI"); } }

        /// <summary>
        /// Gets whether the system configuration allows to update only a few files (minor downgrade) to an existing version
        /// </summary>
        public bool MinorDowngradeAllowed { get { return true; } }

        /// <summary>
        /// Gets whether the system configuration allows to update only a few files (minor update) to an existing version
        /// </summary>
        public bool SameSwAllowed { get { return UpdateAccess > TorreNixAccess.Factory || SystemConfig.ConfigFileName.ToUpper().EndsWith(".INI"); } }

        /// <summary>
        /// Gets whether the system configuration allows to update (change) the module hardware with its software
        /// </summary>
        public bool ChangeSwAllowed { get; private set; }

        /// <summary>
        /// Collects the module list on first read under moduleUpdaterLock. If collection fails (not
        /// connected, or no modules), the getter returns null and tries again on the next read.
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
        /// Modules chosen by CollectBeingUpdatedModules; null until that method first runs with a
        /// non-empty system list.
        /// </summary>
        public List<PrivitixUpdaterModule> BeingUpdatedModuleList { get; private set; }

        /// <summary>
        /// BuildModuleInfos rebuilds this as a new collection on every change, so binders must
        /// re-read it on ModuleInfosChanged instead of keeping the old instance.
        /// </summary>
        public ObservableCollection<PrivitixUpdaterModuleInfo> ModuleInfos { get; private set; }
        /// <summary>
        /// While a module is being updated, the getter returns that UpdatingModule's own
        /// collection. Otherwise it returns the field, creating an empty collection the first time.
        /// </summary>
        public ObservableCollection<PrivitixFirmwareInfo> FirmwareInfos
        {
            get
            {
                if (currentModule != null)
                    return currentModule.FirmwareInfos;
                if (firmwareInfos != null)
                    return firmwareInfos;
                return firmwareInfos = new ObservableCollection<PrivitixFirmwareInfo>();
            }
        }

        /// <summary>
        /// Report lines captured by GetModuleReportInfo before the update; Update prints them in
        /// the before-and-after section at the end.
        /// </summary>
        public List<string> InitialModuleInfo { get; private set; }

        /// <summary>
        /// Gets the total number of files sent to the system until the last completed update step.  It is different from
        /// the number of files sent to the step within a step, because the latter needs to account for the number of
        /// files to send at the current step.
        /// </summary>
        public int TotalFilesSent { get; private set; }

        /// <summary>
        /// Gets the total number of files to send across all modules.  Note that it can vary due to many different conditions,
        /// such as changing after the backup weldset step completed because the machine has not been calibrated after
        /// a software update, or the weldsets are modified after the latest software update.
        /// </summary>
        public int TotalFilesToSend { get; private set; }

        /// <summary>
        /// Gets the progress of updating a module
        /// </summary>
        public int UpdateProgressPercentage { get { return CurrentModule?.UpdateProgressPercentage ?? 0; } }

        /// <summary>
        /// Gets the status of the current module
        /// </summary>
        public SystemUpdateStatus UpdateStatus
        {
            get { return updateStatus; }
            set
            {
                // Only an actual change is logged and notified, so repeated writes of the same
                // status raise nothing.
                if (updateStatus != value)
                {
                    updateStatus = value;
                    PrivitixLogger.Debug("ModuleUpdaterModel", $"UpdateStatus = {updateStatus}");
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Falls back to None when no module is being updated.
        /// </summary>
        public UpdateStepEnum UpdateStep { get { return currentModule?.UpdateStep ?? UpdateStepEnum.None; } }

        /// <summary>
        /// Indicates to skip updating weld set if the weld set in config file is a user weld set
        /// </summary>
        public bool SkipCustomWeldSet { get { return HasCustomWeldSetInConfig() && _skipCustomWeldSet; } set { _skipCustomWeldSet = value; } }

        /// <summary>
        /// Indicates to skip copy firmware from the machine to USB
        /// </summary>
        public bool SkipCopyFirmwareToUSB { get; private set; }
        /// <summary>
        /// Indicates to update machine to the latest firmware if there is a failure at SFPageSet
        /// Note, this only works at Factory and Service access
        /// </summary>
        public bool RepairMachineFirmware
        {
            // Reads true only at Factory or Service access; at other levels the stored flag is
            // kept but ignored.
            get { return (UpdateAccess == TorreNixAccess.Factory || UpdateAccess == TorreNixAccess.Service) && _repairMachineFirmware; }
            set
            {
                // An unchanged value returns early, so the module configuration is not recomputed.
                if (_repairMachineFirmware == value)
                {
                    return;
                }
                _repairMachineFirmware = value;
                // Turning repair on at Factory access raises the access to Service and
                // re-evaluates every module's record and action. For example, with a configuration
                // file not ending in .INI, a module already on the record's version moves from
                // Action_NO to Action_SAMEVERSION, because SameSwAllowed needs access above
                // Factory. Turning repair off at Service lowers the access back to Factory and
                // re-evaluates again.
                if (_repairMachineFirmware && UpdateAccess == TorreNixAccess.Factory)
                {
                    UpdateAccess = TorreNixAccess.Service;
                    SetConfigAndActionForModules(systemModuleList);
                }
                else if (!_repairMachineFirmware && UpdateAccess == TorreNixAccess.Service)
                {
                    UpdateAccess = TorreNixAccess.Factory;
                    SetConfigAndActionForModules(systemModuleList);
                }
            }
        }

        /// <summary>
        /// When true, UpdateModule sends the record's full firmware list instead of only changed or
        /// selected files, and does not restore the list afterwards.
        /// </summary>
        public bool UpdateAllFirmware { get; set; }

        /// <summary>
        /// Assigning a different module raises PropertyChanged; Validate also sets this for each
        /// module it checks.
        /// </summary>
        public UpdatingModule CurrentModule
        {
            get { return currentModule; }
            set
            {
                if (currentModule != value)
                {
                    currentModule = value;
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Gets the string of where the step is if the update fails
        /// </summary>
        public string ProgressText
        {
            get
            {
                // No text while no step is running.
                if (UpdateStep == UpdateStepEnum.None || UpdateStep == UpdateStepEnum.Unknown)
                {
                    return string.Empty;
                }
                if (CurrentModule?.CurrentFile != null)
                {
                    // During transfer steps the text names the step, file type, file name and
                    // percent, in the form "Transferring: type - name (42%)".
                    if (UpdateStep == UpdateStepEnum.Transferring || UpdateStep == UpdateStepEnum.TransferringBootCode)
                    {
                        var sb = new StringBuilder(UpdateStep.ToString());
                        sb.Append(": " + CurrentModule.CurrentFile.FirmwareFileType);
                        sb.Append(" - " + CurrentModule.CurrentFile.FileName);
                        sb.Append(" (" + CurrentModule.DownloadedPercentage + "%)");
                        return sb.ToString();
                    }
                }
                // display "parameter" info instead of meaningless system update status
                if (CurrentModule != null)
                {
                    // Outside transfers, a dash bar shows the waiting progress, so a
                    // WaitingProgress of 3 gives the step name followed by "---".
                    return UpdateStep + " " + new string('-', CurrentModule.WaitingProgress);
                }
                return UpdateStep.ToString();
            }
        }

        private string _moduleFileStatusText;
        /// <summary>
        /// Gets the string to display which file a module is trying to update
        /// </summary>
        public string ModuleFileStatusText
        {
            get { return _moduleFileStatusText; }
            // Every assignment notifies, even when the text is unchanged.
            private set { _moduleFileStatusText = value; NotifyPropertyChanged(); }
        }

        private int _totalProgressPercentage;
        /// <summary>
        /// Get the percentage of all modules that completed updating
        /// </summary>
        public int TotalProgressPercentage
        {
            get { return _totalProgressPercentage; }
            private set
            {
                // Equal values are ignored, so listeners see only real changes.
                if (value == _totalProgressPercentage) { return; }
                _totalProgressPercentage = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Gets the percentage of the current file uploading progress for the progress bar
        /// </summary>
        public int CurrentFileProgress
        {
            get
            {
                // Zero before a run, and 100 once the overall status is Completed.
                if (CurrentModule == null || SystemUpdateStatus.None == updateStatus) { return 0; }
                if (updateStatus == SystemUpdateStatus.Succeeded) { return 100; }
                // Only the Transferring step uses the download percent. Every other step,
                // TransferringBootCode included, shows WaitingProgress wrapped into 0–99, so 137
                // displays as 37.
                if (CurrentModule.UpdateStep == UpdateStepEnum.Transferring)
                {
                    return CurrentModule.DownloadedPercentage;
                }
                return CurrentModule.WaitingProgress % 100;
            }
        }

        /// <summary>
        /// Per-module firmware selection keyed by silicon serial number. With FileBypass access,
        /// each entry's InstallFile flags decide which files GetSelectedFirmwareList keeps.
        /// InitializeFirmwareSelectionLists replaces the whole dictionary.
        /// </summary>
        public Dictionary<int, ObservableCollection<PrivitixFirmwareInfo>> ModulesSelectedFirmwareList = new Dictionary<int, ObservableCollection<PrivitixFirmwareInfo>>();

        public List<string> UserUpdateSelections
        {
            get
            {
                // A new list is built on every read, so changes a caller makes to it are not kept.
                var userSelection = new List<string>
                {
                    "Repair Failed Update",
                    "Skip Custom Weld Set Update"
                };
                return userSelection;
            }
        }

        #endregion // Public Properties

        #region Constructors
        /// <summary>
        /// Subscribes to both models' PropertyChanged so that connection or configuration changes
        /// rebuild module state. A null model is tolerated here, but Initialize reads
        /// SystemConfig.ConfigFileName and so needs a configuration.
        /// </summary>
        public ModuleUpdaterModel(SystemConnectModel systemConnect, SystemConfigModel systemConfig, TorreNixAccess access, bool autoRun = false, bool skipBackup = false, int sendRetries = 3)
        {
            SystemConfig = systemConfig;
            if (SystemConfig != null)
            {
                SystemConfig.PropertyChanged += HandleSystemConfigPropertyChanged;
            }
            SystemConnect = systemConnect;
            if (SystemConnect != null)
            {
                SystemConnect.PropertyChanged += HandleSystemConnectPropertyChanged;
            }
            UpdateAccess = access;
            AutoRun = autoRun;
            SkipUserWeldsetBackup = skipBackup;
            SendRetries = sendRetries;
            moduleUpdaterLock = new object();
            connectIPAddress = string.Empty;
            connectMACAddress = string.Empty;
            updateStatus = SystemUpdateStatus.None;
            moduleUpdateTask = null;
            cancelUpdateTokenSource = null;
            maxRebootWaitSeconds = 300;
            _repairMachineFirmware = false;
            _skipCustomWeldSet = false;
            PromptUserYesNoConfirmation = null;
            PromptUserOkCancelConfirmation = null;
            PromptUserDriveSelect = null;
            PromptUSBToUI = null;
            PromptForUSBDrive = null;
            // If the shared parameters lack SystemUpdateMaximumRetries, 3 retries are used.
            maxRetries = PrivitixWeldCommonParams.DefaultIntParms.TryGetValue("SystemUpdateMaximumRetries", out int mr) ? mr : 3;
            Initialize();
        }
        /// <summary>
        /// Clears all per-run and per-connection state so the next reads rebuild it. The
        /// constructor, the connection and configuration change handlers, and Restart all call it.
        /// </summary>
        private void Initialize()
        {
            // Reporting starts here only if no report file is set yet; the change handlers and
            // Restart call InitReporting again unconditionally.
            if (string.IsNullOrEmpty(PrivitixLogger.ReportFilePath)) PrivitixLogger.InitReporting(string.Empty);
            updateStatus = SystemUpdateStatus.None;
            numModulesToUpdate = 0;
            numModulesUpdated = 0;
            moduleUpdateTask = null;
            InitialModuleInfo = null;
            currentModule = null;
            ModuleInfos = null;
            firmwareInfos = null;
            systemModuleList = null;
            // Recomputed on each reset because both the access level and the configuration file
            // can change. Distributor access or higher, or a ".lego" file extension compared
            // case-insensitively, allows it.
            ChangeSwAllowed = UpdateAccess >= TorreNixAccess.Distributor || Path.GetExtension(SystemConfig.ConfigFileName).ToLower() == ".lego";
        }
        #endregion // Constructors

        #region Public Methods
        /// <summary>
        /// On success, replaces systemModuleList, hooks each module's PropertyChanged and rebuilds
        /// ModuleInfos. With no connection or an empty reply it returns null and leaves the
        /// previous list in place.
        /// </summary>
        public List<PrivitixUpdaterModule> CollectSystemModuleList()
        {
            if (SystemConnect == null || !SystemConnect.CheckSystemConnected(false))
            {
                PrivitixLogger.Debug("Module Update", $"CollectSystemModuleList not connected.");
                return null;
            }
            var moduleList = SystemConnect.GetSystemModules(true);
            if (moduleList == null || moduleList.Count == 0)
            {
                PrivitixLogger.Warn("Module Update", "CollectSystemModuleList failed to get module list");
                return null;
            }
            PrivitixLogger.Debug("Module Update", $"Total of {moduleList.Count} modules found!!!");
            // The swap and the info rebuild run under the lock, so a concurrent SystemModuleList
            // read waits until the new list is in place and its infos are built.
            lock (moduleUpdaterLock)
            {
                systemModuleList = moduleList;
                foreach (var module in systemModuleList)
                {
                    module.PropertyChanged += HandleUpdatingModulePropertyChanged;
                }
                BuildModuleInfos();
            }
            return moduleList;
        }

        /// <summary>
        /// Picks the modules that will be updated and are not marked skip in ModuleInfos. It resets
        /// TotalFilesToSend to their summed firmware count and sets every other module's action to
        /// Action_NO. For two selected modules with 4 and 6 files, TotalFilesToSend becomes 10.
        /// </summary>
        public PrivitixUpdaterModule[] CollectBeingUpdatedModules()
        {
            // With no system list it returns an empty array and leaves BeingUpdatedModuleList and
            // TotalFilesToSend unchanged.
            if (systemModuleList == null || systemModuleList.Count == 0)
            {
                return Array.Empty<PrivitixUpdaterModule>();
            }
            // The list is rebuilt on every call, so earlier selections are replaced.
            BeingUpdatedModuleList = new List<PrivitixUpdaterModule>();
            TotalFilesToSend = 0;
            foreach (var mod in systemModuleList)
            {
                if (mod.WillBeUpdated(true) && !ModuleBypassed(mod.SiliconSerialNum))
                {
                    BeingUpdatedModuleList.Add(mod);
                    TotalFilesToSend += mod.ConfigRecord.SfPage.Firmwares.Length;
                    continue;
                }
                mod.ActionEnum = UpdaterActionEnum.Action_NO;
            }
            return BeingUpdatedModuleList.ToArray();
        }

        /// <summary>
        /// Looks up the module's info by silicon serial number. First throws when ModuleInfos has
        /// no matching entry, so ModuleInfos must be built from the same module list.
        /// </summary>
        private bool ModuleBypassed(int ssn)
        {
            return ModuleInfos.First(m => m.SiliconSerialNum == ssn).SkipUpdate;
        }

        /// <summary>
        /// Prompt the GUI to ask the user to insert a USB drive.
        /// </summary>
        /// <returns></returns>
        public string NotifyViewModelToPromptForUSBDriveLocal()
        {
            // A previously chosen drive that still exists is reused without prompting. Otherwise
            // ReadyForUSBDrive asks the view, and whatever usbDriveName holds when the handlers
            // return is given back.
            if (!string.IsNullOrEmpty(usbDriveName) && Directory.Exists(usbDriveName))
            {
                return usbDriveName;
            }
            ReadyForUSBDrive?.Invoke(this, EventArgs.Empty);
            return usbDriveName;
        }

        /// <summary>
        /// Prompts the user to have a USB drive ready before proceeding with updating the software.
        /// </summary>
        /// <returns>USB drive name.</returns>
        public USBCopyOption PrepareUSBDrive()
        {
            // Walks the user through an option dialog, a removable-drive picker and an optional
            // FAT32 format. It returns CopyToUSB only with usbDriveName set. USBDriveReady and
            // Cancel come back from the dialog unchanged, and USBDriveReady also sets
            // SkipCopyFirmwareToUSB. Clearing the name first means a failed or cancelled call
            // leaves no drive chosen.
            usbDriveName = string.Empty;
            // if the user interface is not set up for promting popup messages...
            if (PromptUSBToUI == null || PopupReminderMessage == null || PromptUserDriveSelect == null)
            {
                PrivitixLogger.Info("Updater Module", "The user interface is not set up for popup interaction.");
                return USBCopyOption.Cancel;
            }

            const string usbQuestion = "The user interface requires a software update.  In order to complete the update, you will need " +
                                            "a USB drive (2 GB or larger).\n\nPlease insert your USB drive into the computer and select " +
                                            "<b>Copy to USB</b> to continue or <b>Cancel update</b> to abort.\n\n" +
                                            "If your USB drive already contains the correct software, you may select <b>USB is ready</b>.";


            // CurrentModule must be set, because the dialog title uses its model name. The
            // delegate's result is cast straight to USBCopyOption.
            USBCopyOption selection = (USBCopyOption)PromptForUSBDrive(CurrentModule.Module.ModuleModelName + "  software update", usbQuestion);
            SkipCopyFirmwareToUSB = selection == USBCopyOption.NoCopyRequired;
            if (selection != USBCopyOption.CopyToUSB)
            {
                return selection;
            }
            DriveInfo drive = PromptUserDriveSelect(DriveType.Removable);
            if (drive == null)
            {
                PopupReminderMessage(CurrentModule.Module.ModuleModelName + " software update",
                "A USB Drive was not selected or does not exist.\nA USB drive is required for updating the user interface.",
                0);
                PrivitixLogger.Error("Updater Module", "A USB Drive was not selected or does not exist for copying the SWU file.");
                return USBCopyOption.Cancel;
            }

            // A drive that is not ready, not removable or not FAT32 must be formatted. Declining
            // cancels, and a non-empty string from FormatUSBDrive is shown as the failure reason.
            // When FormatUSBDrive is not set, the drive is accepted without formatting.
            if (!drive.IsReady || drive.DriveType != DriveType.Removable || drive.DriveFormat != "FAT32")
            {
                const string ynQuestion = "The selected USB drive needs to be formatted to FAT32 for this operation. It will lose all previous data. \n" +
                                         "Do you still want to proceed? Selecting NO will cause the system update to abort.";
                if (!PromptUserYesNoConfirmation("UI software update", ynQuestion))
                {
                    return USBCopyOption.Cancel;
                }
                if (FormatUSBDrive != null)
                {
                    var formatStatus = FormatUSBDrive(drive);
                    if (!string.IsNullOrEmpty(formatStatus))
                    {
                        var sb = new StringBuilder("Failed to format the USB drive: " + formatStatus + ".\n\n");
                        sb.Append("Please change to another USB or format it to FAT32 and restart System Update.\n");
                        PopupReminderMessage(CurrentModule.Module.ModuleModelName + " software update", sb.ToString(), 0);
                        return USBCopyOption.Cancel;
                    }
                }
            }
            // DriveInfo.Name is the drive root, such as "E:\", which
            // NotifyViewModelToPromptForUSBDriveLocal later checks with Directory.Exists.
            usbDriveName = drive.Name;
            return USBCopyOption.CopyToUSB;
        }

        /// <summary>
        /// Counts all of the current module's firmware files as sent, which keeps TotalFilesSent in
        /// step for GetTotalProgressPercent, and then raises ReadyToMoveUSBDriveToUI. CurrentModule
        /// must be set.
        /// </summary>
        public string NotifyViewModelToPromptUSBDriveUI(string filesCopied = "")
        {
            this.usbFilesCopied = filesCopied;
            this.TotalFilesSent += this.CurrentModule.Module.ConfigRecord.SfPage.Firmwares.Length;
            ReadyToMoveUSBDriveToUI?.Invoke(this, EventArgs.Empty);
            return usbDriveName;
        }

        /// <summary>
        /// Builds the instructions for moving the drive to the machine, shorter when the files were
        /// already on the drive, then blocks on PromptUSBToUI. It always returns true.
        /// </summary>
        public bool MoveUSBDriveToUI()
        {
            var sb = new StringBuilder();
            if (SkipCopyFirmwareToUSB)
            {
                sb.Append("Please insert the USB drive into the USB port located behind the rubber cover on the " + CurrentModule.Module.ModuleModelName + ".  ");
            }
            else
            {
                sb.Append($"The {CurrentModule.Module.ModuleModelName} software was successfully saved to the USB drive.  ");
                sb.Append("Please safely remove the USB drive from your computer and insert it into the USB port located behind the rubber cover on the " + CurrentModule.Module.ModuleModelName + ".  ");
            }
            sb.Append("Once the USB drive is detected, you will be prompted with on-screen instructions to complete the update.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append("After the user interface is updated, select <b>OK</b> below.");
            sb.Append(Environment.NewLine);
            sb.Append(Environment.NewLine);
            sb.Append(usbFilesCopied);
            PromptUSBToUI(CurrentModule.Module.ModuleModelName + " software update", sb.ToString());
            return true;
        }

        /// <summary>
        /// Convert an IP address string to a uint32/UInt32
        /// </summary>
        /// <param name="ipAddressStr">address in string such as "192.168.0.3"</param>
        /// <returns>address uint32 value</returns>
        private uint ConvertIpAddressStringtoUint32(string ipAddressStr)
        {
            // Returns 0 for null, empty, anything other than exactly four parts, or any part
            // outside 0–255. SetTimeLimits treats 0 as the failure value.
            if (string.IsNullOrEmpty(ipAddressStr)) { return 0; }
            string[] ipAddressBytes = ipAddressStr.Split('.');
            if (4 != ipAddressBytes.Length) { return 0; }
            uint returnAddress = 0;
            for (int i = 0; i < 4; i++)
            {
                if (false == byte.TryParse(ipAddressBytes[i], out byte ipAddressByte))
                {
                    return 0;
                }
                returnAddress = (returnAddress << 8) + ipAddressByte;
            }
            return returnAddress;
        }

        /// <summary>
        /// Sets maxRebootWaitSeconds and a base page transfer limit from shared parameters, then
        /// scales the limit by link type. A serial link uses SystemUpdateSerialFactor, an IP link
        /// that matches a module's Ethernet address uses SystemUpdateEthernetFactor, and a module
        /// with a WiFi object uses SystemUpdateWiFiFactor. With the defaults, serial gives 100 × 30
        /// = 3000 ms and WiFi gives 100 × 5 = 500 ms. The base is reassigned on each call, so
        /// repeated calls do not compound.
        /// </summary>
        private void SetTimeLimits()
        {
            // Adjust the default Max reboot time based on the communication connection
            maxRebootWaitSeconds = PrivitixWeldCommonParams.DefaultIntParms.TryGetValue("SystemUpdateRebootMaxSeconds", out int rbTimebase) ? rbTimebase : 300;

            maxFileTransferPageMiliSeconds = PrivitixWeldCommonParams.DefaultIntParms.TryGetValue("SystemUpdateFileTransferPageMilliSeconds", out int ti) ? ti : 100;

            if (SystemConnect.IsSerialConnection)
            {
                // Serial is extremely slow
                int SerScale = PrivitixWeldCommonParams.DefaultIntParms.TryGetValue("SystemUpdateSerialFactor", out int ss) ? ss : 30;
                maxFileTransferPageMiliSeconds *= SerScale;

            }
            else if (SystemConnect.LEALConnection is LEAL_IpConnection)
            {
                // Check whether this is a serial wired or wifi connection
                // First convert IP Address to uint32.  So we do this once only
                uint ipAddressUint32 = ConvertIpAddressStringtoUint32(SystemConnect.LEALConnection.Address);
                // When the connection address cannot be parsed, the unscaled base limit is kept.
                if (0 == ipAddressUint32) { return; }   // An error converting the IP Address
                // Requires systemModuleList. The first matching Ethernet or WiFi object found,
                // scanning modules in order, decides the factor; no match leaves the base
                // unscaled.
                foreach (var mod in systemModuleList)
                {
                    if (null == mod.EmbeddedObjects) { continue; }

                    // Next we need to find the ethernet or wifi object
                    if (0 == mod.EmbeddedObjects.Count) { continue; }
                    foreach (var obs in mod.EmbeddedObjects)
                    {
                        // An Ethernet object counts only if its current or configured IP address
                        // equals the address used for the connection.
                        if (ObjectClass.Ethernet == obs.ClassEnum)
                        {
                            // Has to be the same chip serial number IP address
                            // Get  either the current setting or the original setting from the Ethernet object
                            if ((SystemConnect.ReadLongAttribute(obs.ObjectId, Attributes.Ethernet.CurrentIpAddress, out uint tmpIpAddress) && ipAddressUint32 == tmpIpAddress) ||
                                (SystemConnect.ReadLongAttribute(obs.ObjectId, Attributes.Ethernet.IpAddress, out tmpIpAddress) && ipAddressUint32 == tmpIpAddress))
                            {
                                int EtherNetScale = PrivitixWeldCommonParams.DefaultIntParms.TryGetValue("SystemUpdateEthernetFactor", out int tmpValue) ? tmpValue : 1;
                                maxFileTransferPageMiliSeconds *= EtherNetScale;
                                return;
                            }
                        }
                        // A WiFi object scales the limit as soon as it is seen, without any
                        // address check.
                        if (ObjectClass.WiFi == obs.ClassEnum)
                        {
                            int WiFiScale = PrivitixWeldCommonParams.DefaultIntParms.TryGetValue("SystemUpdateWiFiFactor", out int tmpValue) ? tmpValue : 5;
                            maxFileTransferPageMiliSeconds *= WiFiScale;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ignored while the status is NeedCommandConsole. Otherwise a change of the connection
        /// itself resets state, restarts reporting, re-collects modules, reassigns records and
        /// actions, and rebuilds the firmware selections.
        /// </summary>
        private void HandleSystemConnectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PrivitixLogger.Debug("ModuleUpdaterModel", "HandleSystemConnectPropertyChanged: " + e.PropertyName);
            if (updateStatus == SystemUpdateStatus.NeedCommandConsole)
            {
                return;
            }
            if (e.PropertyName != "SystemConnect" && e.PropertyName != "LEALConnection")
            {
                return;
            }
            Initialize();
            PrivitixLogger.InitReporting(string.Empty);
            var moduleList = CollectSystemModuleList();
            SetConfigAndActionForModules(moduleList);
            InitializeFirmwareSelectionLists();
            // The reset runs even when nothing was collected; only the error is logged.
            if (moduleList == null || moduleList.Count == 0)
            {
                PrivitixLogger.Error("ModuleUpdaterModel", "HandleSystemConnectPropertyChanged failed upon connection change");
            }
        }

        /// <summary>
        /// A change of configuration file resets state and re-evaluates the modules against the new
        /// file. Initialize nulls systemModuleList first, so SetConfigAndActionForModules receives
        /// null and collects the modules again.
        /// </summary>
        private void HandleSystemConfigPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "SystemConfig" && e.PropertyName != "ConfigFileName")
            {
                return;
            }
            Initialize();
            SetConfigAndActionForModules(systemModuleList);
            if (systemModuleList == null || systemModuleList.Count == 0)
            {
                PrivitixLogger.Error("Module Updater", "HandleSystemConfigPropertyChanged failed upon configuration change");
            }
        }

        /// <summary>
        /// Shared handler for the system modules and for the current UpdatingModule. It turns their
        /// progress into log output, status text and overall percent, and mirrors the module's
        /// status into UpdateStatus.
        /// </summary>
        private void HandleUpdatingModulePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "DownloadedPercentage":
                    if (CurrentModule != null)
                    {
                        PrivitixLogger.CmdProgress(ProgressText, CurrentModule.DownloadedPercentage > 0, CurrentModule.DownloadedPercentage == 100);
                    }
                    // Above Distributor access, the whole firmware info list is rebuilt on every
                    // percent change. At Distributor access or below, only the file status text
                    // and total percent are refreshed.
                    if (UpdateAccess > TorreNixAccess.Distributor)
                    {
                        BuildModuleFirmwareInfos();
                    }
                    else
                    {
                        ModuleFileStatusText = GetFileStatusText();
                        TotalProgressPercentage = GetTotalProgressPercent();
                    }
                    break;
                case "WaitingProgress":
                    var progressText = ProgressText;
                    // The two flags split WaitingProgress at 50: values from 0 to 49 set the
                    // first, and 50 or more set the second.
                    PrivitixLogger.CmdProgress(progressText, CurrentModule != null && CurrentModule.WaitingProgress >= 0 && CurrentModule.WaitingProgress < 50,
                        CurrentModule != null && CurrentModule.WaitingProgress >= 50);
                    ModuleFileStatusText = GetFileStatusText();
                    break;
                case "UpdateProcessStatus":
                    if (currentModule != null)
                    {
                        // A user cancel is sticky: instead of taking over the module's status, the
                        // module is forced back to UserCanceled.
                        if (UpdateStatus == SystemUpdateStatus.Cancelled)
                        {
                            currentModule.UpdateProgressStatus = SystemUpdateStatus.Cancelled;
                            return;
                        }
                        // Otherwise the overall status follows the current module's, which is how
                        // UpdateModule and Update see failures while they run.
                        UpdateStatus = currentModule.UpdateProgressStatus;
                    }
                    break;
                // Action changes rebuild ModuleInfos so the view shows the new action.
                case "ActionEnum":
                    BuildModuleInfos();
                    break;
                default:
                    // Any other property is re-raised from this model under the same name.
                    NotifyPropertyChanged(e.PropertyName);
                    break;
            }
        }
        /// <summary>
        /// Determine if this module is mapped and is alive.
        /// </summary>
        /// <param name="module">The module in question</param>
        /// <returns>True if module is mapped</returns>
        public bool IsModuleMapped(PrivitixUpdaterModule module)
        {
            // Reports whether the module still answers under its expected id. When the mapping has
            // changed, it re-resolves the id, waiting up to maxRebootWaitSeconds. A requested
            // cancellation returns true at once without checking.
            PrivitixLogger.Debug("Module Updater", "IsModuleMapped");

            if (cancelUpdateToken.IsCancellationRequested)
            {
                return true;
            }
            PrivitixLogger.Debug("Module Updater", "IsModuleMapped Connected?");
            if (SystemConnect == null || !SystemConnect.CheckSystemConnected(true))
            {
                PrivitixLogger.Debug("Module Updater", $"IsModuleMapped: {module?.ModuleModelName} (SSN:{module?.SiliconSerialNum}) not connected.");
                return false;
            }
            // The null check comes after the connection check, so a null module on a disconnected
            // system is reported as not connected.
            if (module == null)
            {
                PrivitixLogger.Debug("Module Updater", "IsModuleMapped: Undefined module.");
                return false;
            }
            PrivitixLogger.Debug("Module Updater", "IsModuleMapped  Mapping Changed?");
            if (SystemConnect.ModuleMappingChanged(module))
            {
                PrivitixLogger.Debug("Module Updater", "IsModuleMapped  UpdateModuleId?");
                return SystemConnect.UpdateModuleId(module, maxRebootWaitSeconds);
            }
            return true;
        }

        /// <summary>
        /// Orders the modules to update: USB transfer modules first, then the controller, PFC modules last,
        /// and bootstrapped modules moved to the front of the remaining ones.
        /// </summary>
        /// <returns></returns>
        private bool ArrangeUpdatingModules(ref PrivitixUpdaterModule[] modulesToUpdate)
        {
            // Sorts in place with swaps over three passes, each narrowing the unsorted range
            // between topIndex and bottomIndex. Arrays of one module or none are left as they are.
            // For [PFC, controller, USB], the first pass swaps the USB module to the front, giving
            // [USB, controller, PFC]. The second pass keeps the controller where it is and fixes
            // the PFC module at the end. The method always returns true.
            if (modulesToUpdate.Length <= 1)
            {
                return true;
            }
            int index;
            var topIndex = 0;
            var bottomIndex = modulesToUpdate.Length - 1;
            PrivitixUpdaterModule tempModule;
            for (index = topIndex; index <= bottomIndex; index++)
            {
                // CheckModuleClass runs on every module in this first pass, before IsController
                // and IsPFC are read in the second.
                modulesToUpdate[index].CheckModuleClass();
                if (modulesToUpdate[index].ConfigRecord.SfPage.Firmwares.Any(fi => fi.USBTransfer))
                {
                    PrivitixLogger.Debug("Updater Module", $"Moving module requiring USB transfer ({modulesToUpdate[index].HardwareRevision} with {modulesToUpdate[index].SiliconSerialNum}) to the first of the update list");
                    if (index != topIndex)
                    {
                        tempModule = modulesToUpdate[index];
                        modulesToUpdate[index] = modulesToUpdate[topIndex];
                        modulesToUpdate[topIndex] = tempModule;
                    }
                    topIndex++;
                    continue;
                }
            }

            // This pass starts after the USB modules, so a USB-transfer module that is also the
            // controller stays in the USB group.
            for (index = topIndex; index <= bottomIndex; index++)
            {
                if (modulesToUpdate[index].IsController)
                {
                    PrivitixLogger.Debug("Updater Module", $"Controller module ({modulesToUpdate[index].HardwareRevision} SSN {modulesToUpdate[index].SiliconSerialNum}) will be updated {(topIndex == 0 ? "first" : "second")}");
                    if (index != topIndex)
                    {
                        tempModule = modulesToUpdate[index];
                        modulesToUpdate[index] = modulesToUpdate[topIndex];
                        modulesToUpdate[topIndex] = tempModule;
                    }
                    topIndex++;
                    continue;
                }
                if (modulesToUpdate[index].IsPFC)
                {
                    if (index != bottomIndex)
                    {
                        PrivitixLogger.Debug("Updater Module", $"PFC module ({modulesToUpdate[index].HardwareRevision} SSN {modulesToUpdate[index].SiliconSerialNum}) will be updated last.");
                        tempModule = modulesToUpdate[index];
                        modulesToUpdate[index] = modulesToUpdate[bottomIndex];
                        modulesToUpdate[bottomIndex] = tempModule;
                        // The module swapped in from the bottom is examined on the next iteration.
                        index--;
                    }
                    // Shrinking bottomIndex fixes the PFC module at the end so it is not moved
                    // again.
                    bottomIndex--;
                }
            }
            // Yes, this has to be last because EE chip will probably be in bootstrap when the update launches
            for (index = topIndex; index <= bottomIndex; index++)
            {
                // Only modules between the controller and the PFC block are checked here.
                if (SystemConnect.ModuleInBootstrap(modulesToUpdate[index].ModuleId))
                {
                    if (index != topIndex)
                    {
                        PrivitixLogger.Debug("Updater Module", $"Moving bootstrapped module ({modulesToUpdate[index].HardwareRevision} SSN {modulesToUpdate[index].SiliconSerialNum}) to the front of the list");
                        tempModule = modulesToUpdate[topIndex];
                        modulesToUpdate[topIndex] = modulesToUpdate[index];
                        modulesToUpdate[index] = tempModule;
                    }
                    topIndex++;
                    continue;
                }
            }
            // Logs the final order with each module's target software version.
            for (index = 0; index <= modulesToUpdate.Length - 1; index++)
            {
                PrivitixLogger.Debug("Updater Module", $"Module ({modulesToUpdate[index].HardwareRevision} SSN {modulesToUpdate[index].SiliconSerialNum}) to be updated to {modulesToUpdate[index].ConfigRecord.SfPage.SwVersion}");
            }
            return true;
        }

        /// <summary>
        /// Builds the human-readable module report. For each system module it lists name and
        /// number, a bootstrap marker, serial numbers, hardware and software revision, then boot,
        /// main and parameter versions with checksums read from the module in hex. Empty versions
        /// are left out, and a failed checksum read prints "failed to read". When disconnected, the
        /// report is a single line.
        /// </summary>
        private List<string> GetModuleReportInfo()
        {
            var report = new List<string>();
            const string divider = "===============================================================";
            const string divider1 = "---------------------------------------------------------------";
            const string space = "    ";
            const string bootstrapIndicator = "****    MODULE IS IN BOOTSTRAP MODE    ****";
            var safeVersionLabels = new[]{
                "Boot Code Version:          ",
                "Main Code Version:          ",
                "Parameter Table Version:    "};
            var EEaddressLabels = new[]{
                "Boot Code Checksum:         ",
                "Main Code Checksum:         ",
                "Parameter Table Checksum:   "};
            var safeVersions = new string[safeVersionLabels.Length];
            // These three addresses line up by index with both label arrays and with the
            // safeVersions entries filled below.
            var EEaddresses = new[]{
                (LEAL.ArcLink.Attributes.Module)A15_DataGroups.EECodeBootVer,
                (LEAL.ArcLink.Attributes.Module)A15_DataGroups.EECodeRevVer,
                (LEAL.ArcLink.Attributes.Module)A15_DataGroups.EEParamRevNum};
            if (!SystemConnect.LEALConnected)
            {
                report.Add("System not connected.  Unable to generate module list.");
                return report;
            }
            foreach (var module in systemModuleList)
            {
                report.Add(divider);
                report.Add(module.ModuleModelName + space + module.ModuleModelNumber);
                if (SystemConnect.ModuleInBootstrap(module.ModuleId))
                {
                    report.Add(bootstrapIndicator);
                }
                report.Add(divider1);
                report.Add("Silicon Serial number:     " + module.SiliconSerialNum);
                report.Add("Board Serial number:        " + module.BoardSerialNumber);
                SystemConnect.ReadStringAttribute(module.ModuleId, LEAL.ArcLink.Attributes.General.HardwareRevision, out string hwrev);
                report.Add("Hardware Revision:          " + hwrev);
                SystemConnect.ReadStringAttribute(module.ModuleId, LEAL.ArcLink.Attributes.General.SoftwareVersion, out string swver);
                report.Add("Software Version:           " + swver);
                report.Add(divider1);
                safeVersions[0] = module.BootCodeVersion;
                safeVersions[1] = module.MainCodeVersion;
                safeVersions[2] = module.ParameterVersion;
                for (var index = 0; index < safeVersionLabels.Length; index++)
                {
                    if (!string.IsNullOrEmpty(safeVersions[index]))
                    {
                        report.Add(safeVersionLabels[index] + safeVersions[index]);
                    }
                    string EEaddress = SystemConnect.ReadLongAttribute(module.ModuleId, EEaddresses[index], out uint ee) ? ee.ToString("X") : ("failed to read");
                    report.Add(EEaddressLabels[index] + EEaddress);

                }
            }
            return report;
        }

        /// <summary>
        /// Resets state, restarts reporting, re-collects the modules and assigns their records and
        /// actions.
        /// </summary>
        public void Restart()
        {
            Initialize();
            PrivitixLogger.InitReporting(string.Empty);
            SetConfigAndActionForModules(null);
        }

        /// <summary>
        /// Sets the delegate method for displaying popup messages.
        /// </summary>
        /// <param name="popupMessage">Delegate method for displaying popup messages.</param>
        public void SetPopupReminderMessage(PopupMessage popupMessage)
        {
            PopupReminderMessage = popupMessage;
        }

        /// <summary>
        /// Sets the delegate method for getting the user confirmation of YES/NO question.
        /// </summary>
        /// <param name="promptUserConfirmation">Delegate method for getting the user confirmation of YES/NO question.</param>
        public void SetPromptUserYesNoConfirmation(GetUserConfirmation promptUserConfirmation)
        {
            PromptUserYesNoConfirmation = promptUserConfirmation;
        }

        /// <summary>
        /// Sets the delegate method for getting the user confirmation of OK/Cancel question.
        /// </summary>
        /// <param name="promptUserConfirmation">Delegate method for getting the user confirmation of OK/Cancel question.</param>
        public void SetPromptUserOkCancelConfirmation(GetUserConfirmation promptUserConfirmation)
        {
            PromptUserOkCancelConfirmation = promptUserConfirmation;
        }

        /// <summary>
        /// Sets the delegate method for prompting the user to plug the USB drive into the machine.
        /// </summary>
        /// <param name="userPrompt">Delegate method for prompting the user to plug the USB drive into the machine.</param>
        public void SetPromptUSBToUIDialog(UserPromptUSBToUI userPrompt)
        {
            PromptUSBToUI = userPrompt;
        }

        /// <summary>
        /// Sets the user promt delegate method to prompt the user to select a USB drive.
        /// </summary>
        /// <param name="promptUserDriveSelect">Delegate method for prompting the user to select a USB drive.</param>
        public void SetPromptUserDriveSelect(GetUserDriveSelect promptUserDriveSelect)
        {
            PromptUserDriveSelect = promptUserDriveSelect;
        }

        /// <summary>
        /// Sets the user promt delegate method to prompt the user about USB drive instruction.
        /// </summary>
        /// <param name="promptUSB">Delegate method for prompting the user about USB drive instruction.</param>
        public void SetPromptUserDialog(DialogPromptForUSBDrive promptUSB)
        {
            PromptForUSBDrive = promptUSB;
        }

        /// <summary>
        /// Collects one release note per product from ".doc" files in the configuration folder
        /// whose names contain five characters of the record's software version, starting at index
        /// 1. Versions must have at least six characters, or Substring throws. An empty collection
        /// is returned when the folder, connection or modules are missing. As a side effect,
        /// records and actions are reassigned to all modules first.
        /// </summary>
        public ObservableCollection<PrivitixWeldReleaseNote> GetReleaseNoteFile()
        {
            var releaseNoteContexts = new ObservableCollection<PrivitixWeldReleaseNote>();
            if (SystemConfig == null || SystemConnect == null || string.IsNullOrEmpty(SystemConfig.ConfigDirectory) || !Directory.Exists(SystemConfig.ConfigDirectory))
            {
                return releaseNoteContexts;
            }
            if (SystemConnect == null || !SystemConnect.LEALConnected)
            {
                return releaseNoteContexts;
            }
            SetConfigAndActionForModules(null);
            if (systemModuleList == null || systemModuleList.Count == 0)
            {
                return releaseNoteContexts;
            }
            foreach (var module in systemModuleList)
            {
                if (module?.ConfigRecord?.SfPage == null)
                {
                    continue;
                }
                var swVer = module.ConfigRecord.SfPage.SwVersion;
                var searchList = "*" + swVer.Substring(1, 5) + "*.doc";
                var fileList = Directory.GetFiles(SystemConfig.ConfigDirectory, searchList);
                if (fileList.Length == 0)
                {
                    continue;
                }
                if (!releaseNoteContexts.Any(rn => rn.Product == module.ModuleModelName && rn.Software == swVer))
                {
                    // Only the first matching file is used.
                    releaseNoteContexts.Add(new PrivitixWeldReleaseNote() { Product = module.ModuleModelName, Software = swVer, ConfigFile = fileList[0] });
                }
            }
            return releaseNoteContexts;
        }

        /// <summary>
        /// Check whether user weld set is going to be updated
        /// </summary>
        /// <returns>Return true if the weld set in config file is a user weld set</returns>
        public bool HasCustomWeldSetInConfig()
        {
            // Uses BeingUpdatedModuleList when it exists; otherwise CollectBeingUpdatedModules
            // runs, which resets TotalFilesToSend and sets unselected modules to Action_NO.
            // Reading SkipCustomWeldSet can therefore have those side effects.
            var beingUpdatedModules = BeingUpdatedModuleList == null ? CollectBeingUpdatedModules() : BeingUpdatedModuleList.ToArray();
            if (beingUpdatedModules == null || beingUpdatedModules.Length == 0)
            {
                return false;
            }
            var module = beingUpdatedModules.FirstOrDefault(mod => mod.IsController);
            if (module?.ConfigRecord?.SfPage?.Firmwares == null || module.ConfigRecord.SfPage.Firmwares.Length == 0)
            {
                return false;
            }
            // True when the controller's firmware list includes a user weld set file.
            return module.ConfigRecord.SfPage.Firmwares.Any(fw => fw.FirmwareFileType == FirmwareFileType.UserWeldSetName);
        }

        public PrivitixUpdaterModuleInfo GetUpdaterModuleInfo(PrivitixUpdaterModule module)
        {
            return module?.GetUpdaterModuleInfo();
        }

        /// <summary>
        /// Rebuilds ModuleInfos from systemModuleList as a new collection and subscribes to each
        /// info's changes. An empty list leaves an empty collection and returns without raising
        /// ModuleInfosChanged.
        /// </summary>
        public void BuildModuleInfos()
        {
            PrivitixLogger.Debug("BuildModuleInfos", "Rebuilding ModuleInfos!");
            ModuleInfos = new ObservableCollection<PrivitixUpdaterModuleInfo>();
            if (systemModuleList == null || systemModuleList.Count == 0)
            {
                return;
            }
            // Holds the module being updated, not a serial number, so its firmware infos can be
            // refreshed once the infos are rebuilt.
            var selectedSSN = currentModule?.Module;
            foreach (var module in systemModuleList)
            {
                if (module != null)
                {
                    var info = GetUpdaterModuleInfo(module);
                    if (info != null)
                    {
                        info.PropertyChanged += OnUpdaterModuleInfoPropertyChanged;
                        ModuleInfos.Add(info);
                    }
                }
            }
            if (selectedSSN != null)
            {
                BuildModuleFirmwareInfos(selectedSSN);
                SelectedUpdaterModuleInfoChanged?.Invoke(this, EventArgs.Empty);
            }
            PrivitixLogger.Debug("BuildModuleInfos", "ModuleInfos changed");
            ModuleInfosChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sets a version override on the module with the given silicon serial number, recomputes
        /// its record and action, and refreshes the infos and firmware selections. Unknown serial
        /// numbers are ignored.
        /// </summary>
        public void SetModuleOverrideVersion(int ssn, string swver)
        {
            var module = systemModuleList.Find(m=>m.SiliconSerialNum == ssn);
            if (module == null)
            {
                return;
            }
            module.OverrideVersion = swver;
            SetModuleConfigAndAction(module);
            BuildModuleInfos();
            InitializeFirmwareSelectionLists();
        }

        /// <summary>
        /// Pushes edits made in the view back to the module: clearing skip re-derives the record
        /// and action, and setting it forces Action_SKIP. Any property change rebuilds ModuleInfos,
        /// which replaces this info object with a new one.
        /// </summary>
        private void OnUpdaterModuleInfoPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var moduleInfo = (PrivitixUpdaterModuleInfo)sender;
            var module = systemModuleList.Find(m => m.SiliconSerialNum == moduleInfo.SiliconSerialNum);
            if (module == null)
            {
                return;
            }
            if (e.PropertyName == "SkipUpdate")
            {
                module.SkipUpdate = moduleInfo.SkipUpdate;
                if (moduleInfo.SkipUpdate)
                {
                    module.SetDefaultActionEnum(UpdaterActionEnum.Action_SKIP);
                }
                else
                {
                    SetModuleConfigAndAction(module);
                }
            }
            BuildModuleInfos();
        }

        /// <summary>
        /// Rebuilds firmwareInfos from a module's record and raises FirmwareInfosChanged. At
        /// Distributor access or below, or with no argument, the current module is used instead. No
        /// module, or no firmware, gives an empty collection.
        /// </summary>
        public void BuildModuleFirmwareInfos(PrivitixUpdaterModule module = null)
        {
            if (module == null || UpdateAccess <= TorreNixAccess.Distributor)
            {
                module = currentModule?.Module;
            }
            if (module?.ConfigRecord?.SfPage?.Firmwares != null && module.ConfigRecord.SfPage.Firmwares.Length > 0)
            {
                firmwareInfos = SystemConfigModel.BuildSFPageFwInfos(module.ConfigRecord.SfPage.Firmwares);
            }
            else
            {
                firmwareInfos = new ObservableCollection<PrivitixFirmwareInfo>();
            }
            FirmwareInfosChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds the same infos as BuildModuleFirmwareInfos, but only for the given module, and
        /// returns them without storing them or raising events.
        /// </summary>
        public ObservableCollection<PrivitixFirmwareInfo> GetModuleFirmwareInfos(PrivitixUpdaterModule module = null)
        {
            var moduleFirmwareInfo = new ObservableCollection<PrivitixFirmwareInfo>();
            if (module?.ConfigRecord?.SfPage?.Firmwares != null && module.ConfigRecord.SfPage.Firmwares.Length > 0)
            {
                moduleFirmwareInfo = SystemConfigModel.BuildSFPageFwInfos(module.ConfigRecord.SfPage.Firmwares);
            }
            return moduleFirmwareInfo;
        }

        /// <summary>
        /// An update can start only with a connection object, at least one module to update and a
        /// status still NotStarted. After any run, the status must be set back, which
        /// SetConfigAndActionForModules does.
        /// </summary>
        public bool StartUpdateCanExecute()
        {
            return SystemConnect != null && HasModuleForUpdate() && updateStatus == SystemUpdateStatus.None;
        }

        /// <summary>
        /// Unlike CollectBeingUpdatedModules, this ignores the skip flags in ModuleInfos.
        /// </summary>
        public bool HasModuleForUpdate()
        {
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

        /// <summary>
        /// Lists the software version and ini file name of each configuration record that has an SF
        /// page; with no configuration the list is empty.
        /// </summary>
        public ObservableCollection<Tuple<string, string>> GetSoftwareFileTuples()
        {
            var swFileTupleList = new ObservableCollection<Tuple<string, string>>();
            var configRecordList = SystemConfig == null ? new List<PrivitixConfigRecord>() : SystemConfig.FileConfig.ConfigRecordList;
            if (configRecordList == null || configRecordList.Count == 0)
            {
                return swFileTupleList;
            }
            foreach (var configRecord in configRecordList)
            {
                if (configRecord.SfPage != null)
                {
                    swFileTupleList.Add(new Tuple<string, string>(configRecord.SfPage.SwVersion, configRecord.IniFileName));
                }
            }
            return swFileTupleList;
        }

        /// <summary>
        /// Assigns the record matching the chosen software and ini names to the module with that
        /// module id. Its default action comes from comparing the module's current version with the
        /// record's. Nothing changes if either lookup fails.
        /// </summary>
        public void UpdateModuleSelectedConfig(int moduleId, string selectedSwName, string selectedIniName)
        {
            var module = systemModuleList.FirstOrDefault(mod => mod.ModuleId == moduleId);
            var recordToAssign = SystemConfig.FileConfig.FindConfigRecord(selectedSwName, selectedIniName);
            if (module == null || recordToAssign == null)
            {
                return;
            }
            module.ConfigRecord = recordToAssign;
            module.SetDefaultActionEnum(recordToAssign.SfPage.CheckSwAction(module.SoftwareVersion, recordToAssign.SfPage.SwVersion));
            BuildModuleInfos();
        }

        /// <summary>
        /// Flips the module's action and copies it into the matching info before rebuilding.
        /// Without a matching info, the module's action still changes but the infos are not
        /// rebuilt.
        /// </summary>
        public void ToggleModuleUpdaterAction(int modId)
        {
            var toggleMod = systemModuleList.Find(mod => mod.ModuleId == modId);
            if (toggleMod != null)
            {
                toggleMod.ToggleActionEnum();
                var newInfo = ModuleInfos.FirstOrDefault(info => info.SiliconSerialNum == toggleMod.SiliconSerialNum);
                if (newInfo != null)
                {
                    newInfo.UpdaterAction = toggleMod.ActionEnum;
                    BuildModuleInfos();
                }
            }
        }

        /// <summary>
        /// Combines per-module statuses into UpdateStatus and returns it. A canceled or failed
        /// module decides the result at once. Completed holds only while every earlier module was
        /// Completed; Connecting or Updating gives Updating, and Skipped gives Skipped. For
        /// [Completed, Updating] the result is Updating, for [Updating, Completed] it stays
        /// Updating, and for [Completed, Skipped] it is Skipped.
        /// </summary>
        public SystemUpdateStatus SummarizeUpdateStatus(PrivitixUpdaterModule[] beingUpdatedModules)
        {
            // An empty array gives NotStarted.
            if (beingUpdatedModules.Length == 0)
            {
                return UpdateStatus = SystemUpdateStatus.None;
            }
            var returnStatus = SystemUpdateStatus.None;
            foreach (var module in beingUpdatedModules)
            {
                if (SystemUpdateStatus.Cancelled == module.UpdateProcessStatus
                    || SystemUpdateStatus.Failed == module.UpdateProcessStatus)
                {
                    return UpdateStatus = module.UpdateProcessStatus;
                }
                if (module.UpdateProcessStatus == SystemUpdateStatus.Succeeded)
                {
                    if (returnStatus == SystemUpdateStatus.Succeeded || returnStatus == SystemUpdateStatus.None)
                    {
                        returnStatus = SystemUpdateStatus.Succeeded;
                        continue;
                    }
                }
                {
                    if (module.UpdateProcessStatus == SystemUpdateStatus.Starting || module.UpdateProcessStatus == SystemUpdateStatus.Processing)
                    {
                        returnStatus = SystemUpdateStatus.Processing;
                    }
                    else if (module.UpdateProcessStatus == SystemUpdateStatus.Skipped)
                    {
                        returnStatus = SystemUpdateStatus.Skipped;
                    }
                }
                

            }
            return UpdateStatus = returnStatus;
        }

        /// <summary>
        /// Asks the connection to refresh the existing module list, waiting up to
        /// maxRebootWaitSeconds.
        /// </summary>
        public bool UpdateModuleList()
        {
            if (!SystemConnect.UpdateModuleList(systemModuleList, maxRebootWaitSeconds))
            {
                return false;
            }
            return true;
        }

        #endregion // Public Methods

        #region Public Methods

        /// <summary>
        /// Sets heart-beat for connected modules
        /// </summary>
        /// <param name="enabled">to enable or disable heart-beat</param>
        public void SetAllHeartBeats(bool enabled)
        {
            // Does nothing when disconnected; when connected, systemModuleList must be collected.
            if (SystemConnect.LEALConnected)
            {
                foreach (var module in systemModuleList)
                    SystemConnect.SetModuleHeartBeatEnabled(module.ModuleId, enabled);
            }
        }

        /// <summary>
        /// Assigns configuration records and default actions, first collecting the modules when
        /// none are given. Without a ready, validated configuration, every module is reset instead.
        /// ResetRecordList releases records claimed on earlier passes so each module can claim one
        /// again. The method ends by setting NotStarted and rebuilding ModuleInfos.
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
                    module.Reset();
                }
                return;
            }
            // put back the ini file records that may have been referenced by modules
            SystemConfig.FileConfig.ResetRecordList();

            foreach (var module in modules)
            {
                SetModuleConfigAndAction(module);
            }
            UpdateStatus = SystemUpdateStatus.None;
            BuildModuleInfos();
        }

        /// <summary>
        /// Builds a fresh selection list for each module, keyed by silicon serial number; reading
        /// SystemModuleList may trigger a collection. Two modules with the same serial number would
        /// make Dictionary.Add throw.
        /// </summary>
        public void InitializeFirmwareSelectionLists()
        {
            ModulesSelectedFirmwareList = new Dictionary<int, ObservableCollection<PrivitixFirmwareInfo>>();
            if (SystemModuleList == null)
                return;

            foreach (var module in SystemModuleList)
            {
                ModulesSelectedFirmwareList.Add(module.SiliconSerialNum, GetModuleFirmwareInfos(module));
            }
        }

        /// <summary>
        /// Finds the module's record and default action for the current access level, links the
        /// module to a record of its own, and passes the action through the matching Allowed
        /// property.
        /// </summary>
        private void SetModuleConfigAndAction(PrivitixUpdaterModule module)
        {
            var ih = SystemConfig.FindConfigRecord(module, UpdateAccess, out UpdaterActionEnum defaultAction);
            // With ModuleSelect access, the module gets a choice list of "None" plus every
            // record's software version.
            if ((SystemConfig.FileConfig.Access & SystemConfigAccess.ModuleSelect) == SystemConfigAccess.ModuleSelect)
            {
                var overrideSN = new List<string>() { "None" };
                overrideSN.AddRange(SystemConfig?.FileConfig?.ConfigRecordList?.Select(c => c.SfPage.SwVer).ToList());
                module.OverrideSNumbers = overrideSN;
            }
            if (ih == null)
            {
                module.ConfigRecord = null;
                module.SetDefaultActionEnum(UpdaterActionEnum.Action_NO);
                PrivitixLogger.Debug("ModuleUpdateModel", $"Module {module.HardwareRevision} (SSN {module.SiliconSerialNum}) has no configuration record");
                return;
            }
            if ((SystemConfig.FileConfig.Access & SystemConfigAccess.ModuleSelect) == SystemConfigAccess.ModuleSelect)
            {
                module.HardwareOverrideAllowed = true;
                PrivitixLogger.Debug("ModuleUpdateModel", "Module " + module.HardwareRevision + " hardware override is allowed.");
            }
            // A record already claimed by another module is deep-copied, so modules on the same
            // software each hold their own record; UpdateModule swaps the firmware list on that
            // record per module. A failed copy returns with the module's record and action
            // untouched.
            if (ih.Referenced)
            {
                var ii = ih.DeepCopy();
                if (ii == null)
                {
                    PrivitixLogger.Warn("ModuleUpdateModel", $"Module ({module.SiliconSerialNum}) failed top make a config copy as a second module");
                    return;
                }
                ih = ii;
            }
            // && binds before ||, so the record is linked when the action lies between
            // Action_SAMEVERSION and Action_CHANGE by numeric value, or whenever hardware override
            // is allowed. Outside that, the module keeps the record it already had.
            if ((int)defaultAction >= (int)UpdaterActionEnum.Action_SAMEVERSION && (int)defaultAction <= (int)UpdaterActionEnum.Action_CHANGE || module.HardwareOverrideAllowed)
            {
                // link the module to its own config record, so multiple modules with the same software are supported
                module.ConfigRecord = ih;
                // make sure the config record is not used by other modules!
                ih.Referenced = true;
            }
            // Each action survives only if the matching Allowed property permits it, and otherwise
            // becomes Action_NO. For example, a major downgrade at Service access with a
            // configuration file not ending in .INI becomes Action_NO, because
            // MajorDowngradeAllowed needs access above Service.
            switch (defaultAction)
            {
                case UpdaterActionEnum.Action_SAMEVERSION:
                    module.SetDefaultActionEnum(SameSwAllowed ? defaultAction : UpdaterActionEnum.Action_NO);
                    break;
                case UpdaterActionEnum.Action_MAJORUPGRADE:
                    module.SetDefaultActionEnum(MajorUpgradeAllowed ? defaultAction : UpdaterActionEnum.Action_NO);
                    break;
                case UpdaterActionEnum.Action_MINORUPGRADE:
                    module.SetDefaultActionEnum(MinorUpgradeAllowed ? defaultAction : UpdaterActionEnum.Action_NO);
                    break;
                case UpdaterActionEnum.Action_MAJORDOWNGRADE:
                    module.SetDefaultActionEnum(MajorDowngradeAllowed ? defaultAction : UpdaterActionEnum.Action_NO);
                    break;
                case UpdaterActionEnum.Action_MINORDOWNGRADE:
                    module.SetDefaultActionEnum(MinorDowngradeAllowed ? defaultAction : UpdaterActionEnum.Action_NO);
                    break;
                case UpdaterActionEnum.Action_CHANGE:
                    module.SetDefaultActionEnum((ChangeSwAllowed || module.HardwareOverrideAllowed) ? defaultAction : UpdaterActionEnum.Action_NO);
                    break;
                default:
                    module.SetDefaultActionEnum(defaultAction);
                    break;
            }
            // ModuleBypass access lets the user skip this module.
            if ((SystemConfig.FileConfig.Access & SystemConfigAccess.ModuleBypass) == SystemConfigAccess.ModuleBypass)
            {
                module.BypassUpdateAllowed = true;
                PrivitixLogger.Debug("ModuleUpdateModel", "Module update can be bypassed.");
            }
            PrivitixLogger.Debug("ModuleUpdateModel", $"Module {module.HardwareRevision} ({module.SiliconSerialNum}) is configured in {ih.IniFileName} and the default action is {module.DefaultActionEnum}");
        }

        /// <summary>
        /// Keeps only firmware files that differ from what the module reports. Each type is
        /// compared by version plus checksum, or by bin hash when the file has one; types with no
        /// rule are always kept. Kept files are compacted into a new array, and TotalFilesToSend
        /// drops by the number skipped, so 6 files with 2 already matching returns 4 and subtracts
        /// 2.
        /// </summary>
        public PrivitixFirmware[] GetChangedFirmwareList(PrivitixUpdaterModule module)
        {
            var fullFirmwareList = module.ConfigRecord.SfPage.Firmwares;
            var newFirmwareList = new PrivitixFirmware[fullFirmwareList.Length];
            var index = 0;
            foreach (var fw in fullFirmwareList)
            {
                switch (fw.FirmwareFileType)
                {
                    case FirmwareFileType.BootCode:
                        if (fw.FirmwareVersion == module.BootCodeVersion &&
                            ((fw.BinHash == null && fw.Checksum == module.BootCodeChecksum) ||
                            (fw.BinHash != null && fw.BinHash == module.BootCodeBinHash)))
                        {
                            continue;
                        }
                        newFirmwareList[index++] = fw;
                        break;
                    case FirmwareFileType.MainCode:
                        if (fw.FirmwareVersion == module.MainCodeVersion &&
                            ((fw.BinHash == null && fw.Checksum == module.MainCodeChecksum) ||
                            (fw.BinHash != null && fw.BinHash == module.MainCodeBinHash)))
                        {
                            continue;
                        }
                        newFirmwareList[index++] = fw;
                        break;
                    case FirmwareFileType.DSP:
                        // DSP files are compared by version alone.
                        if (fw.FirmwareVersion == module.DSPYNumber)
                        {
                            continue;
                        }
                        newFirmwareList[index++] = fw;
                        break;
                    case FirmwareFileType.FPGA:
                        if (fw.FirmwareVersion == module.FPGAVersion && fw.Checksum == module.FPGAChecksum)
                        {
                            continue;
                        }
                        newFirmwareList[index++] = fw;
                        break;
                    case FirmwareFileType.FGEN:
                        if (fw.FirmwareVersion == module.FGENVersion && ((fw.BinHash == null && fw.Checksum == module.FGENChecksum) ||
                            (fw.BinHash != null && fw.BinHash == module.CPU2MainCodeBinHash)))
                        {
                            continue;
                        }
                        newFirmwareList[index++] = fw;
                        break;
                    case FirmwareFileType.EEInit:
                        if (fw.FirmwareVersion == module.ParameterVersion && fw.Checksum == module.ParameterChecksum)
                        {
                            continue;
                        }
                        newFirmwareList[index++] = fw;
                        break;
                    case FirmwareFileType.WeldSet1:
                        if (IsEVCharger)
                        {
                            if (fw.FirmwareVersion == module.WeldSet1Name && fw.Checksum == module.WeldSet1Checksum)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            if (fw.FirmwareVersion == module.WeldSet1Name && fw.Checksum == module.WeldSet1Checksum)
                            {
                                continue;
                            }
                        }
                        newFirmwareList[index++] = fw;
                        break;
                    case FirmwareFileType.WeldSet2:
                        if (fw.FirmwareVersion == module.WeldSet2Name && fw.Checksum == module.WeldSet2Checksum)
                        {
                            continue;
                        }
                        newFirmwareList[index++] = fw;
                        break;
                    case FirmwareFileType.UserWeldSetName:
                        if (fw.FirmwareVersion == module.UserWeldSetName && fw.Checksum == module.UserWeldSetChecksum)
                        {
                            continue;
                        }
                        newFirmwareList[index++] = fw;
                        break;
                    case FirmwareFileType.PSEE2Main:
                        if (IsEVCharger)
                        {
                            if (fw.FirmwareVersion == module.WeldSet2Name && fw.Checksum == module.WeldSet2Checksum)
                            {
                                continue;
                            }
                        }
                        newFirmwareList[index++] = fw;
                        break;
                    // For the Version type, an EV charger compares checksums or the CPU2 boot
                    // hash; other machines compare the software version only.
                    case FirmwareFileType.Version:
                        if (IsEVCharger)
                        {
                            if ((fw.BinHash == null && (fw.Checksum == module.FGENChecksum || fw.Checksum == module.FPGAChecksum)) ||
                                (fw.BinHash != null && fw.BinHash == module.CPU2BootCodeBinHash))
                            {
                                continue;
                            }
                            newFirmwareList[index++] = fw;
                            break;
                        }
                        else if (fw.FirmwareVersion == module.SoftwareVersion)
                        {
                            continue;
                        }
                        newFirmwareList[index++] = fw;
                        break;
                    default:
                        {
                            newFirmwareList[index++] = fw;
                            break;
                        }
                }
            }
            // Slots left unfilled at the end are null and are removed here.
            newFirmwareList = newFirmwareList.Where(f => f != null).ToArray();
            TotalFilesToSend -= fullFirmwareList.Length - newFirmwareList.Length;
            return newFirmwareList;
        }

        /// <summary>
        /// Drops the files the user unselected for this module, matching by file name against the
        /// module's entry in ModulesSelectedFirmwareList; that entry must exist, or the indexer
        /// throws. TotalFilesToSend drops by the number removed.
        /// </summary>
        public PrivitixFirmware[] GetSelectedFirmwareList(PrivitixUpdaterModule module)
        {
            var fullFirmwareList = module.ConfigRecord.SfPage.Firmwares;
            var newFirmwareList = new PrivitixFirmware[fullFirmwareList.Length];
            var index = 0;

            foreach (var fw in fullFirmwareList)
            {
                if (ModulesSelectedFirmwareList[module.SiliconSerialNum].Any(fi => fi.FileName == fw.FirmwareInfo.FileName && !fi.InstallFile))
                    continue;

                newFirmwareList[index++] = fw;
            }
            newFirmwareList = newFirmwareList.Where(f => f != null).ToArray();
            TotalFilesToSend -= fullFirmwareList.Length - newFirmwareList.Length;
            return newFirmwareList;
        }

        /// <summary>
        /// Validates configuration and modules, selects and orders ModulesToUpdate, snapshots the
        /// report and module count, sets time limits, reads weld sets and backs up the user weld
        /// set. Any failure sets a failed status and returns false; success leaves the status at
        /// Connecting. It must run before PerformSoftwareUpdateAsync, because Update uses
        /// ModulesToUpdate and _initialModuleCount.
        /// </summary>
        public bool PrepareSystemForUpdate(bool startedFromMachineUSB = false)
        {
            PrivitixLogger.Debug("ModuleUpdaterModel.PrepareSystemForUpdate");
            // Counters are zeroed before any check, so a failed preparation carries no progress
            // over from an earlier run.
            currentModule = null;
            numModulesUpdated = 0;
            numModulesToUpdate = 0;
            TotalFilesSent = 0;
            this.startedFromUSB = startedFromMachineUSB;
            if (SystemConfig == null || string.IsNullOrEmpty(SystemConfig.ConfigFileName) || !SystemConfig.ConfigReady || !SystemConfig.ConfigValidated)
            {
                PrivitixLogger.ErrorNotify("Updater Module", "System is not configured or the configuration is not ready, update cannot start");
                UpdateStatus = SystemUpdateStatus.Failed;
                return false;
            }
            if (systemModuleList == null || systemModuleList.Count == 0)
            {
                PrivitixLogger.ErrorNotify("Updater Module", "The system module list is null or empty, update cannot start");
                UpdateStatus = SystemUpdateStatus.Failed;
                return false;
            }
            // ModuleInfos must be built for the same list, because skip flags are read from it.
            ModulesToUpdate = CollectBeingUpdatedModules();
            if (ModulesToUpdate == null || ModulesToUpdate.Length == 0)
            {
                PrivitixLogger.ErrorNotify("Updater Module", "PrepareSystemForUpdate could not find any module to update, update cannot start");
                UpdateStatus = SystemUpdateStatus.Failed;
                return false;
            }
            if (!ArrangeUpdatingModules(ref ModulesToUpdate))
            {
                PrivitixLogger.ErrorNotify("Updater Module", "PrepareSystemForUpdate failed to arrange the orders for the update, update cannot start");
                UpdateStatus = SystemUpdateStatus.Failed;
                return false;
            }
            InitialModuleInfo = GetModuleReportInfo();
            _initialModuleCount = systemModuleList.Count;
            SetTimeLimits();
            UpdateStatus = SystemUpdateStatus.Starting;

            // Outside AutoRun, finding modules already in boot mode raises ModuleInBoot before
            // anything is sent.
            if (!AutoRun && SystemConnect.AnyModulesInBoot(systemModuleList, out var bootModuleIds))
            {
                ModuleInBoot?.Invoke(this, EventArgs.Empty);
            }
            if (SystemConnect.SystemControllerId >= 0)
            {
                // Weld sets are read only when the system has a weld controller id, and before the
                // weld format is copied to the modules.
                SystemConnect.SystemWeldController?.ReadWeldSets(SystemConnect);
            }
            SetControllerModuleWeldDevFormat();
            // The user weld set backup is skipped at Distributor access, in AutoRun mode and when
            // SkipUserWeldsetBackup is set. A failed backup aborts preparation with StillFailed.
            if (UpdateAccess != TorreNixAccess.Distributor && !AutoRun && !SkipUserWeldsetBackup)
            {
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
        /// Puts all  the modules to bootstrap
        /// </summary>
        /// <returns>returns true if all the modules are in bootstrap, otherwise returns false</returns>
        public bool PutModulesIntoBootstrap()
        {
            // Decides which modules stay out of the bootstrap burst and sends the burst to the
            // rest. A module stays out if any of its firmware cannot be updated in boot or targets
            // 2, 3 or 4, or if one of its embedded objects reads true for attribute 64. A module
            // excluded for attribute 64 is also moved to the end of ModulesToUpdate. EV chargers
            // skip all of this and return true.
            PrivitixLogger.Debug("ModuleUpdaterModel.PutModulesIntoBootstrap");

            IsEVCharger = SystemConnect.IsEVCharger();
            if (IsEVCharger)
            {
                PrivitixLogger.Debug("EV Charger: Skip bootstrap burst.");
                return true;
            }

            // No modules on the bus fails this step.
            var numberOfModules = SystemConnect.GetNumberOfModules();
            if (numberOfModules == 0)
            {
                return false;
            }
            var dontBurst = new List<int>();
            var ulBootstrapBurst = false;
            bool result;

            // foreach evaluates the array once, so reassigning ModulesToUpdate inside the loop
            // does not change which modules are visited.
            foreach (var module in ModulesToUpdate)
            {
                if (module.ConfigRecord.SfPage.Firmwares.Any(f=>!f.UpdateInBoot) ||
                    module.ConfigRecord.SfPage.Firmwares.Any(f=>f.Target == 2) ||
                    module.ConfigRecord.SfPage.Firmwares.Any(f=>f.Target == 3 || f.Target == 4))
                {
                    dontBurst.Add(module.ModuleId);
                    continue;
                }
                foreach (var obj in module.EmbeddedObjects)
                {
                    bool bBootSupported;
                    if (SystemConnect.AttributeExists(obj.ObjectId, 64))
                    {
                        SystemConnect.ReadBooleanAttribute(obj.ObjectId, 64, out bBootSupported);
                    }
                    else
                    {
                        bBootSupported = false;
                    }

                    if (bBootSupported)
                    {
                        // this module is updated last while its main code is running
                        dontBurst.Add(module.ModuleId);
                        var swapModule = ModulesToUpdate.ToList();
                        if (swapModule.Last() != module)
                        {
                            swapModule.Remove(module);
                            swapModule.Add(module);
                        }
                        ModulesToUpdate = swapModule.ToArray();
                        break;
                    }
                }
            }
            // The burst is sent only when the system has more modules than the excluded list, and
            // that count includes modules not being updated. With 3 system modules and 1 excluded,
            // the burst goes to the other two.
            if (systemModuleList.Count > dontBurst.Count)
            {
                ulBootstrapBurst = true;
            }
            if (!ulBootstrapBurst)
            {
                return true;
            }
            //if Main code running module is updating, pause the Keep alive thread
            SystemConnect.LEALConnection.PauseKeepAlive = true;
            // Keep-alive is paused and heartbeats are off while modules drop into boot and remap.
            // The remap wait uses the module count taken before the burst, and its result is
            // returned.
            SystemConnect.SetModuleHeartBeatEnabled(0, false);
            SystemConnect.SendBootstrapBurst(true, dontBurst);
            SystemConnect.WaitForSystemConnectedAndBusAvailable(60);
            SystemConnect.WaitForModulesToRemap(numberOfModules, out result, 60);

            //unpause the Keep Alive thread
            SystemConnect.LEALConnection.PauseKeepAlive = false;
            return result;
        }

        private bool BackupUserWeldSet()
        {
            PrivitixLogger.Debug("BackupUserWeldSet");
            foreach (var module in ModulesToUpdate)
            {
                if (!module.IsController)
                {
                    continue;
                }
                foreach (var fw in module.ConfigRecord.SfPage.Firmwares)
                {
                    if (fw.FirmwareFileType != FirmwareFileType.UserWeldSetName)
                    {
                        continue;
                    }
                    if (!SystemConnect.ModuleInBootstrap(module.ModuleId))
                    {
                        var backupRestore = new BackupRestoreModel(SystemConnect);
                        if (!backupRestore.ReadWeldSets())
                        {
                            PrivitixLogger.Error("Updating Module", "Failed to read the weldsets for " + module.SiliconSerialNum);
                            return false;
                        }
                        if (backupRestore.CanBackupWeldSetUser)
                        {
                            var results = backupRestore.BackupCustomWeldSet(null, null);
                            PrivitixLogger.Debug("Updating Module", "Backing up a custom weld set (" + backupRestore.WeldSetUser.FileName + ") is " + (results ? "successful" : "failed"));
                            if (!results)
                            {
                                return false;
                            }
                            break;
                        }
                        PrivitixLogger.Debug("Updating Module", "There is no custom weld set to be backed up ");
                        break;
                    }
                    PrivitixLogger.Warn("Updating Module", "Module " + module.SiliconSerialNum + " is in bootstrap, cannot determine if it needs backing up user weld set, continue since it asked user before");
                    break;
                }
            }
            return true;
        }

        private void SetControllerModuleWeldDevFormat()
        {
            foreach (var mod in systemModuleList)
            {
                if (mod.EmbeddedObjects.Any(o => o.ClassEnum == ObjectClass.WeldResults || (int)o.ClassEnum == 0xffff))
                {
                    mod.WeldDevFormat = SystemConnect.SystemWeldController.WeldDevFormat;
                }
            }
        }

        // this should only be called after the system's been communnicated and config file selected.
        public async Task PerformSoftwareUpdateAsync()
        {
            // Raises ModuleUpdateStarted and runs Update on a worker thread with a fresh
            // cancellation source. When the run ends it always disposes the source and raises
            // ModuleUpdateStopped. Passing the token to Task.Run stops only a task that has not
            // yet started, so a running update sees cancellation through its own token checks and
            // module statuses.
            ModuleUpdateStarted?.Invoke(this, EventArgs.Empty);
            try
            {
                cancelUpdateTokenSource = new CancellationTokenSource(); 
                cancelUpdateToken = cancelUpdateTokenSource.Token;
                SystemConnect.CancelUpdateToken = cancelUpdateToken;
                moduleUpdateTask = Task.Run(Update, cancelUpdateToken);
                // An OperationCanceledException is logged and swallowed; other exceptions
                // propagate after the finally block.
                await moduleUpdateTask;
            }
            catch (OperationCanceledException e)
            {
                PrivitixLogger.Exception("Updater Module", "OperationCanceledException was thrown with message: ", e);
            }
            finally
            {
                cancelUpdateTokenSource.Dispose();
                ModuleUpdateStopped?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Updates the prepared modules in order, then restarts them, settles the final status and
        /// writes the report. It returns false only when entering bootstrap fails; every other
        /// outcome returns true, with the result left in UpdateStatus.
        /// </summary>
        public async Task<bool> Update()
        {
            PrivitixLogger.Debug("ModuleUpdaterModel.Update");

            // An empty ModulesToUpdate sets a failed status but still returns true.
            numModulesToUpdate = ModulesToUpdate.Length;
            if (numModulesToUpdate == 0)
            {
                PrivitixLogger.Info("Updater Module", "No modules to update.");
                UpdateStatus = SystemUpdateStatus.Failed;
                return true;
            }
            PrivitixLogger.Report(string.Empty);
            PrivitixLogger.Report("************************************************");
            PrivitixLogger.Report("***************  Modules Updated ***************");
            PrivitixLogger.Report(string.Empty);
            UpdateStatus = SystemUpdateStatus.Processing;
            if (!PutModulesIntoBootstrap())
            {
                PrivitixLogger.ErrorNotify("Updater Module", "Failed to put modules into bootstrap.");
                UpdateStatus = SystemUpdateStatus.Failed;
                return false;
            }

            PrivitixLogger.Info("Updater Module", $"Start update: {ModulesToUpdate.Length} module(s)");
            PrivitixLogger.Info("Updater Module", $"Send File Retries: {SendRetries}");
            // Modules whose action no longer calls for an update are skipped.
            foreach (var module in ModulesToUpdate)
            {
                if (module == null || !module.WillBeUpdated(true))
                {
                    PrivitixLogger.Warn("Updater Module", "Skipping module " + module?.ModuleInfoShortString);
                    continue;
                }
                // controller_board_serial is null, controller will be updated first. otherwise, controller module will be updated last.
                if (controller_board_serial == null)
                    await UpdateModule(module);
                else
                    await UpdateModule(module);

                // The loop stops at the first canceled, failed or timed-out overall status, which
                // UpdateModule and the property handler set as each module runs.
                if (updateStatus == SystemUpdateStatus.Cancelled || updateStatus == SystemUpdateStatus.Failed || 
                    updateStatus == SystemUpdateStatus.TimedOut)
                {
                    break;
                }
            }
            PrivitixLogger.Info("Update Status", $"Update status = {updateStatus}.  Take all modules out of bootstrap.");
            SystemConnect.WaitForSystemConnectedAndBusAvailable(60);
            // How modules leave boot mode depends on the outcome. EV chargers get a burst with
            // false. A Completed or Skipped run restarts all modules with 300 and the controller
            // serial, and any other outcome restarts them with 2 and no serial.
            if (IsEVCharger)
            {
                SystemConnect.SendBootstrapBurst(false,null);
            }

            else if (UpdateStatus == SystemUpdateStatus.Succeeded || UpdateStatus == SystemUpdateStatus.Skipped)
            {
                SystemConnect.RestartAllModules(300, controller_board_serial);
            }
            else
            {
                SystemConnect.RestartAllModules(2, null);
            }
            PrivitixLogger.Debug("Update Status", "RestartAllModules done", controller_board_serial);

            // Rebuilt from the last updated module, because CurrentModule is cleared only further
            // down.
            BuildModuleFirmwareInfos();

            var sb = new StringBuilder("System update ");
            // The summary settles the status. If every module was updated, the status becomes
            // Completed. Otherwise, if updated plus skipped falls short of the total, it becomes
            // StillFailed: 4 modules with 2 updated and 1 skipped ends StillFailed, while 2
            // updated and 2 skipped leaves the status as it was.
            if (updateStatus == SystemUpdateStatus.Cancelled || updateStatus == SystemUpdateStatus.Failed)
            {
                sb.Append(updateStatus + " with " + numModulesUpdated + " out of " + numModulesToUpdate + " modules updated");
            }
            else if (numModulesUpdated == numModulesToUpdate)
            {
                sb.Append(numModulesUpdated == 1 ? "successfully updated module" : $"successfully updated all {numModulesToUpdate} modules");
                UpdateStatus = SystemUpdateStatus.Succeeded;
            }
            else
            {
                sb.Append($"updated {numModulesUpdated} out of {numModulesToUpdate} modules");
                var numSkipped = ModulesToUpdate.Count(m => m.UpdateProcessStatus == SystemUpdateStatus.Skipped);
                if (numSkipped > 0)
                {
                    sb.Append($" and skipped {numSkipped} {(numSkipped == 1 ? "module" : "modules")}");
                }
                if (numModulesToUpdate > numModulesUpdated + numSkipped)
                {
                    UpdateStatus = SystemUpdateStatus.Failed;
                }
            }
            PrivitixLogger.Info("Updater Module", sb.ToString(), controller_board_serial);

            PrivitixLogger.Report(string.Empty);
            PrivitixLogger.Report($"*** {sb} ***");
            PrivitixLogger.Report(string.Empty);
            // Clearing CurrentModule makes FirmwareInfos, UpdateStep and the progress properties
            // fall back to their idle values.
            CurrentModule = null;
            // SummarizeUpdateStatus sets UpdateStatus again from the per-module statuses, so from
            // here the module statuses decide the value unless the module-count checks below
            // change it.
            SummarizeUpdateStatus(ModulesToUpdate);
            // AutoRun ends here, without waiting for the modules or writing the before-and-after
            // report.
            if (AutoRun)
            {
                return true;
            }
            // Waits up to about five seconds for the module count to come back, then re-collects
            // the list, which also rebuilds ModuleInfos.
            var sameNumModules = await FoundExpectedNumberOfModules();
            SetAllHeartBeats(true);
            if (systemModuleList == null || systemModuleList.Count == 0)
            {
                PrivitixLogger.Report("None of the original modules is re-mapped after the system update");
                PrivitixLogger.Warn("Updater Module", "None of the original modules is re-mapped after the system update", controller_board_serial);
                PrivitixLogger.Report(string.Empty);
                PrivitixLogger.Report("**************************************");
                PrivitixLogger.Report("Module(s) in the system before update:");
                PrivitixLogger.Report(string.Empty);
                PrivitixLogger.Report(InitialModuleInfo);
                UpdateStatus = SystemUpdateStatus.Failed;
                return true;
            }
            // When the count differs after a run that neither was canceled nor failed, fewer modules
            // end StillFailed and more modules end Completed.
            if (!sameNumModules)
            {
                PrivitixLogger.Report("Note: The number of modules after updating the system is different from the initial number.");
                if (UpdateStatus != SystemUpdateStatus.Cancelled && UpdateStatus != SystemUpdateStatus.Failed)
                {
                    UpdateStatus = systemModuleList.Count < _initialModuleCount ? SystemUpdateStatus.Failed : SystemUpdateStatus.Succeeded;
                }
                PrivitixLogger.Report(string.Empty);
                PrivitixLogger.Warn("Updater Module", $"The number of modules after the system update ({systemModuleList.Count}) are different from the original ({_initialModuleCount})", controller_board_serial);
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
            return true;
        }

        /// <summary>
        /// Polls the module count up to five times, one second apart, until it matches the count
        /// before the update. It then re-collects the list and compares its size; if collection
        /// fails, the earlier list is kept and compared.
        /// </summary>
        private Task<bool> FoundExpectedNumberOfModules()
        {
            var t = Task.Run(() =>
            {
                for (var c = 0; c < 5; c++)
                {
                    if (SystemConnect.GetNumberOfModules() == _initialModuleCount)
                    {
                        break;
                    }
                    Thread.Sleep(1000);
                    PrivitixLogger.Debug("ModuleUpdaterModel", "Before/After modules doesn't match. Retry.");
                }
                CollectSystemModuleList();
                return systemModuleList.Count == _initialModuleCount;
            });
            return t;
        }

        /// <summary>
        /// Updates one module through a new UpdatingModule and records the outcome in the report
        /// and the counters. Nothing happens when cancellation was requested or the overall status
        /// has already failed. The record's firmware list is narrowed for this run and restored
        /// afterwards, so later runs start from the full list.
        /// </summary>
        private async Task UpdateModule(PrivitixUpdaterModule module)
        {
            PrivitixLogger.Debug("ModuleUpdaterModel.UpdateModule");
            if (cancelUpdateToken.IsCancellationRequested)
            {
                UpdateStatus = SystemUpdateStatus.Cancelled;
            }
            if (updateStatus == SystemUpdateStatus.Failed ||
                updateStatus == SystemUpdateStatus.Cancelled)
            {
                return;
            }
            var version = module?.ConfigRecord?.SfPage == null || string.IsNullOrEmpty(module.ConfigRecord.SfPage.SwVersion) ? "unknown" : module.ConfigRecord.SfPage.SwVersion;
            PrivitixLogger.Report($" Module: {module.ModuleModelName}");
            PrivitixLogger.Report($" Updating from {module.SoftwareVersion} to {version}");
            var fullFirmwareList = module.ConfigRecord?.SfPage?.Firmwares;

            // Unless UpdateAllFirmware is set, FileBypass access sends the user's selection when
            // selections exist, and otherwise only changed files are sent; both paths also lower
            // TotalFilesToSend.
            if (!UpdateAllFirmware)
            {
                if (module.ConfigRecord?.SfPage != null)
                {
                    if ((SystemConfig.FileConfig.Access & SystemConfigAccess.FileBypass) == SystemConfigAccess.FileBypass)
                    {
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

            // A new UpdatingModule is built for each module, and setting CurrentModule notifies
            // binders that the progress properties now read from it.
            CurrentModule = new UpdatingModule(module, this, _repairMachineFirmware, startedFromUSB);
            if (currentModule == null)
            {
                PrivitixLogger.ErrorNotify("Updater Module", $"Failed at creating the updating module for ssn: {module.SiliconSerialNum}");
                UpdateStatus = SystemUpdateStatus.Failed;
                return;
            }
            BuildModuleFirmwareInfos(module);
            // The handlers are attached before Update runs, so step and progress events reach this
            // model from the first step.
            currentModule.PropertyChanged += HandleUpdatingModulePropertyChanged;
            currentModule.UpdateStepCompleted += OnCurrentModuleUpdateStepCompleted;
            currentModule.FirmwareListChanged += OnCurrentModuleFirmwareListChanged;
            bool success;
            // An empty firmware list, for example when every file already matches, marks the
            // module Skipped without sending anything to it.
            if (module.ConfigRecord != null && module.ConfigRecord.SfPage?.Firmwares.Length != 0)
            {
                success = await currentModule.Update(maxRetries, maxRebootWaitSeconds, maxFileTransferPageMiliSeconds);
            }
            else
            {
                UpdateStatus = currentModule.UpdateProgressStatus = SystemUpdateStatus.Skipped;
                success = true;
            }

            if (currentModule.UpdateProgressStatus != SystemUpdateStatus.Succeeded)    // basically has no change...
            {
                PrivitixLogger.Info("Module Status", $"{currentModule.UpdateProgressStatus} at {UpdateStep}", controller_board_serial);
            }
            // Only Completed together with a success return counts as updated. At Distributor
            // access the record's label is then printed, and a print failure is only logged.
            if (success && currentModule.UpdateProgressStatus == SystemUpdateStatus.Succeeded)
            {
                ++numModulesUpdated;
                PrivitixLogger.Report("Status: Success");
                // If label printing SW...display results on Console
                if (UpdateAccess == TorreNixAccess.Distributor)
                {
                    string label = module.ConfigRecord?.SfPage == null || string.IsNullOrEmpty(module.ConfigRecord.SfPage.SwVersion) ? string.Empty : module.ConfigRecord.SfPage.PrintLabel;
                    if (!string.IsNullOrEmpty(label))
                    {
                        try
                        {
                            PrintLabel?.Invoke(label);
                        }
                        catch (Exception e)
                        {
                            PrivitixLogger.Info("Module Update", $"Print failed {e}");
                        }
                    }
                }
            }
            else if (currentModule.UpdateProgressStatus == SystemUpdateStatus.Cancelled ||
                     currentModule.UpdateProgressStatus == SystemUpdateStatus.Failed)
            {
                // A cancel or a new failure is copied to the overall status, so Update stops after
                // this module.
                UpdateStatus =  currentModule.UpdateProgressStatus;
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
            ModuleInfosChanged?.Invoke(this, EventArgs.Empty);
            // Restores the full list saved before filtering.
            if (module.ConfigRecord?.SfPage != null && !UpdateAllFirmware)
            {
                module.ConfigRecord.SfPage.Firmwares = fullFirmwareList;
            }
            if (updateStatus == SystemUpdateStatus.Cancelled || updateStatus == SystemUpdateStatus.Failed)
            {
                return;
            }
            if (updateStatus == SystemUpdateStatus.Failed && module.IsController)
            {
                UpdateStatus = SystemUpdateStatus.Failed;
                return;
            }
        }
        #region Event Hook Methods

        /// <summary>
        /// Tells binders that FirmwareInfos changed; during an update, that property returns the
        /// current module's collection.
        /// </summary>
        private void OnCurrentModuleFirmwareListChanged(object sender, EventArgs e)
        {
            NotifyPropertyChanged("FirmwareInfos");
        }

        /// <summary>
        /// Each finished transfer step adds one to TotalFilesSent, which GetTotalProgressPercent
        /// divides by TotalFilesToSend. Every completed step also rebuilds ModuleInfos.
        /// </summary>
        private void OnCurrentModuleUpdateStepCompleted(object sender, UpdateStepEnum updateStepEnum)
        {
            if (updateStepEnum == UpdateStepEnum.PostTransferring || updateStepEnum == UpdateStepEnum.PostTransferringBootCode)
            {
                ++TotalFilesSent;
            }
            BuildModuleInfos();
        }
        #endregion

        #region Cancel and Terminate Methods
        /// <summary>
        /// Cancels the current module with the given status and trips the cancellation token; with
        /// no token source, it ends through TerminateSoftwareUpdate instead. Exceptions are written
        /// to debug output, and the method always returns true.
        /// </summary>
        public bool CancelSoftwareUpdate(SystemUpdateStatus status)
        {
            try
            {
                if (currentModule?.Module != null)
                {
                    currentModule.CancelUpdateProcess(status);
                }
                if (cancelUpdateTokenSource != null)
                {
                    cancelUpdateTokenSource.Cancel();
                }
                else
                {
                    TerminateSoftwareUpdate(SystemUpdateStatus.Cancelled);
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
            }
            return true;
        }

        /// <summary>
        /// Terminates the software update process by removing all the modules from bootstrap and stop sending the remaining firmware files
        /// </summary>
        /// <returns>returns true if all the modules are out of bootstrap, otherwise returns false</returns>
        public bool TerminateSoftwareUpdate(SystemUpdateStatus terminateReasonStatus)
        {
            // Does nothing when the status already equals the reason. Otherwise, with a module in
            // progress and any reason other than CommunicationTimeout, it sets the status and
            // hands off to CancelSoftwareUpdate; in all other cases it sets the status and raises
            // ModuleUpdateStopped. The two methods can call each other, but the status is set
            // before each hand-off, so a repeat call with the same reason stops at the first
            // check.
            if (updateStatus != terminateReasonStatus)
            {
                if (terminateReasonStatus == SystemUpdateStatus.Cancelled ||
                    terminateReasonStatus == SystemUpdateStatus.Failed ||
                    terminateReasonStatus != SystemUpdateStatus.TimedOut)
                {
                    if (currentModule != null)
                    {
                        UpdateStatus = terminateReasonStatus;
                        CancelSoftwareUpdate(updateStatus);
                        return true;
                    }
                }
                UpdateStatus = terminateReasonStatus;
                ModuleUpdateStopped?.Invoke(this, EventArgs.Empty);
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Sums firmware counts across BeingUpdatedModuleList, which CollectBeingUpdatedModules
        /// must have built. It counts each list as it is at the moment, which is narrowed only
        /// while that module is being updated.
        /// </summary>
        public int GetTotalFilesAllModules()
        {
            var nTotalFiles = 0;
            foreach (var module in BeingUpdatedModuleList)
            {
                nTotalFiles += module.ConfigRecord.SfPage.Firmwares.Length;
            }
            return nTotalFiles;
        }

        /// <summary>
        /// Gets the string to display which file a module is trying to update
        /// </summary>
        /// <returns>The string that contains the sending file information for the update </returns>
        private string GetFileStatusText()
        {
            // For FTP or HTTP files, gives a phase message from the module's TCP state, only while
            // the status is Updating. For other files during transfer steps, gives "File n of
            // total: p% Complete".
            string fileStatusText = string.Empty;
            if (CurrentModule == null) { return string.Empty; }

            if (CurrentModule.CurrentFile != null)
            {
                if (CurrentModule.CurrentFile.FTPTransfer || CurrentModule.CurrentFile.HTTPTransfer)
                {
                    if (updateStatus != SystemUpdateStatus.Processing) { return string.Empty; }
                    TCPUpdateState state = CurrentModule.GetTCPUpdateState();
                    // A negative percent shows the failure message, a percent above 1 shows the
                    // in-progress messages, and 0 or 1 shows the starting messages.
                    if(CurrentModule.UpdateProgressPercentage < 0)
                    {
                        fileStatusText = "Update Failed.  Please wait...";
                    }
                    else if (CurrentModule.UpdateProgressPercentage > 1)
                    {
                        switch (state)
                        {
                            case TCPUpdateState.ReceivingFiles:
                                fileStatusText = CurrentModule.CurrentFile.HTTPTransfer ? "Uploading/Installing ... " : "Uploading file ... ";
                                break;
                            case TCPUpdateState.InstallingUpdate:
                                fileStatusText = "Installing update ... ";
                                break;
                            case TCPUpdateState.SwitchingToUpdate:
                                fileStatusText = "Applying update ... ";
                                break;
                        }
                    }
                    else
                    {
                        switch (state)
                        {
                            case TCPUpdateState.ReceivingFiles:
                                fileStatusText = CurrentModule.CurrentFile.HTTPTransfer ? "Installing Update. Please wait... " : "Starting file upload";
                                break;
                            case TCPUpdateState.InstallingUpdate:
                                fileStatusText = "Starting File Installation.  Please wait...";
                                break;
                            case TCPUpdateState.SwitchingToUpdate:
                                fileStatusText = "Applying Update.  Please wait...";
                                break;
                        }
                    }
                    return fileStatusText;
                }
            }
            // No text until the module reports some progress.
            if (CurrentModule.UpdateProgressPercentage == 0) { return string.Empty; }
            var totalFilesToDownload = CurrentModule.TotalFilesToDownload;
            // The file in progress is the number already transferred plus one, capped at the
            // total, so 5 files with 5 transferred still reads "File 5 of 5".
            var filesTransferred = Math.Min(totalFilesToDownload, CurrentModule.FilesTransferred() + 1);
            if (totalFilesToDownload == 0 || (CurrentModule.UpdateStep != UpdateStepEnum.Transferring && CurrentModule.UpdateStep != UpdateStepEnum.TransferringBootCode))
            {
                return string.Empty;
            }
            fileStatusText = string.Format("File {0} of ", filesTransferred) + string.Format("{0}: ", totalFilesToDownload);
            if (CurrentModule.UpdateStep == UpdateStepEnum.Transferring || CurrentModule.UpdateStep == UpdateStepEnum.TransferringBootCode)
            {
                fileStatusText += string.Format("{0}% Complete", CurrentModule.UpdateProgressPercentage);
            }
            return fileStatusText;
        }

        /// <summary>
        /// Combines finished files and the current file's percent into one figure: sent / total ×
        /// 100 plus percent / total. With 3 of 10 files sent and the current file at 50%, 30 + 5
        /// gives 35. Without a known total it falls back to the current module's percent.
        /// </summary>
        private int GetTotalProgressPercent()
        {
            if (CurrentModule == null)
            {
                PrivitixLogger.Error("ModuleUpdaterModel", "CurrentModule is null");
                return 0;
            }
            var progressPercent = CurrentModule.UpdateProgressPercentage;
            if (TotalFilesSent >= 0 && TotalFilesToSend >= 1)
            {
                var totalPercent = (int)(((double)TotalFilesSent / TotalFilesToSend) * 100 + (progressPercent * (1.0 / TotalFilesToSend)));
                return totalPercent;
            }
            return progressPercent;
        }

        #region Single Step

        /// <summary>
        /// True while the current module waits for SingleStepPressed before its next step.
        /// </summary>
        public bool WaitOnStep
        {
            get { return currentModule?.WaitOnStep ?? false; }
        }

        public bool StepMode { get; set; }

        /// <summary>
        /// Lets the current module continue, so a module must be in progress.
        /// </summary>
        public void SingleStepPressed()
        {
            currentModule.ProceedWithStep();
        }
        #endregion  // Single Step


        /// <summary>
        /// Checks each configured module against its record without sending files. It validates the
        /// record's attribute set and the factory EEInit set, then compares DSP, FPGA and FGEN
        /// version and checksum strings. Any mismatch makes the result false, and modules without a
        /// record are skipped. It reassigns records and actions first and leaves CurrentModule set
        /// to the last module.
        /// </summary>
        public bool Validate(List<string> ignoredEEInit = null)
        {
            var valid = true;
            SetConfigAndActionForModules(null);
            foreach (var module in SystemModuleList)
            {
                CurrentModule = new UpdatingModule(module, this, _repairMachineFirmware, startedFromUSB);
                if (CurrentModule.Module.ConfigRecord == null)
                {
                    continue;
                }
                PrivitixLogger.Info(string.Empty);
                PrivitixLogger.Info("Module: " + CurrentModule.Module.ModuleInfoShortString);
                PrivitixLogger.Info(new string('-', CurrentModule.Module.ModuleInfoShortString.Length + 8));
                PrivitixLogger.Info(string.Empty);
                PrivitixLogger.Info("Attributes:");
                // .Result blocks this thread until the asynchronous validation finishes.
                if (!CurrentModule.ValidateUpdate(CurrentModule.Module.ConfigRecord.Validate.ConfigSet).Result)
                {
                    valid = false;
                }
                var eeinitStd = CurrentModule.Module.ConfigRecord.EEInitFactory.ConfigSet;
                // Entries whose value starts with any given prefix are removed before validation,
                // so those attributes are not compared.
                if (ignoredEEInit != null)
                {
                    foreach (var classAttr in ignoredEEInit)
                    {
                        foreach (var kvp in eeinitStd.Where(kvp => kvp.Value.StartsWith(classAttr)).ToList())
                        {
                            eeinitStd.Remove(kvp.Key);
                        }
                    }
                }
                PrivitixLogger.Info(string.Empty);
                PrivitixLogger.Info("EEINITFACTORY:");
                if (!CurrentModule.ValidateUpdate(eeinitStd).Result)
                {
                    valid = false;
                }
                PrivitixLogger.Info(string.Empty);
                try
                {
                    // here it checked to see if DSP names match. bootcode uses system default (dsp_bin).
                    string[] dspversion = CurrentModule.Module.ConfigRecord.SfPage.ConfigSet["DSP"].Split('_');
                    // Expected strings have the form "version_checksum". The checksum part is
                    // compared with the read value formatted as uppercase hex without leading
                    // zeros. A missing key, or a string without "_", throws, and the empty catch
                    // skips that check without failing validation.
                    SystemConnect.ReadLongAttribute(CurrentModule.Module.ModuleId, 28755, out uint dsp);
                    PrivitixLogger.Info("DSP Firmware:");
                    if (dspversion[0] != CurrentModule.Module.DSPYNumber)
                    {
                        PrivitixLogger.Error(string.Empty, "FAIL: Version, 28706, Expected=" + dspversion[0] + "  Actual=" + CurrentModule.Module.DSPYNumber);
                        valid = false;
                    }
                    else
                    {
                        PrivitixLogger.Info("PASS: Version, 28706, " + CurrentModule.Module.DSPYNumber);
                    }
                    if (dspversion[1] != dsp.ToString("X"))
                    {
                        PrivitixLogger.Error(string.Empty, $"FAIL: Checksum, 28755, Expected={dspversion[1]}  Actual={dsp:X}");
                        valid = false;
                    }
                    else
                    {
                        PrivitixLogger.Info($"PASS: Checksum, 28755, {dsp:X}");
                    }
                }
                catch
                {
                }
                try
                {
                    // Same check for the FPGA entry, against the version and checksum the module
                    // already holds.
                    string[] fpgaversion = CurrentModule.Module.ConfigRecord.SfPage.ConfigSet["FPGA"].Split('_');
                    PrivitixLogger.Info("\nFPGA Firmware:");
                    if (fpgaversion[0] != CurrentModule.Module.FPGAVersion)
                    {
                        PrivitixLogger.Error(string.Empty, "FAIL: Version, 28697, Expected=" + fpgaversion[0] + "  Actual=" + CurrentModule.Module.FPGAVersion);
                        valid = false;
                    }
                    else
                    {
                        PrivitixLogger.Info("PASS: Version, 28697, " + CurrentModule.Module.FPGAVersion);
                    }
                    if (fpgaversion[1] != CurrentModule.Module.FPGAChecksum.ToString("X"))
                    {
                        PrivitixLogger.Error(string.Empty, $"FAIL: Checksum, 28701, Expected={fpgaversion[1]}  Actual={CurrentModule.Module.FPGAChecksum:X}");
                        valid = false;
                    }
                    else
                    {
                        PrivitixLogger.Info($"PASS: Checksum, 28701, {CurrentModule.Module.FPGAChecksum:X}");
                    }
                }
                catch
                {
                }
                try
                {
                    string[] fgenversion = CurrentModule.Module.ConfigRecord.SfPage.ConfigSet["FGEN"].Split('_');
                    PrivitixLogger.Info("\nFGEN Firmware:");
                    if (fgenversion[0] != CurrentModule.Module.FGENVersion)
                    {
                        PrivitixLogger.Error(string.Empty, "FAIL: Version, 28744, Expected=" + fgenversion[0] + "  Actual=" + CurrentModule.Module.FGENVersion);
                        valid = false;
                    }
                    else
                    {
                        PrivitixLogger.Info("PASS: Version, 28744, " + CurrentModule.Module.FGENVersion);
                    }
                    // When the module reports a CPU2 main bin hash, the expected part only has to
                    // be its prefix; otherwise the FGEN checksum is compared in hex.
                    if (!string.IsNullOrEmpty(CurrentModule.Module.CPU2MainCodeBinHash))
                    {
                        if (!CurrentModule.Module.CPU2MainCodeBinHash.StartsWith(fgenversion[1]))
                        {
                            PrivitixLogger.Error(string.Empty, "FAIL: Main Bin Hash, 29786, Expected=" + fgenversion[1] + "  Actual=" + CurrentModule.Module.CPU2MainCodeBinHash);
                            valid = false;
                        }
                        else
                        {
                            PrivitixLogger.Info("PASS: Main Bin Hash, 29786, " + fgenversion[1]);
                        }
                    }
                    else if (fgenversion[1] != CurrentModule.Module.FGENChecksum.ToString("X"))
                    { 
                        PrivitixLogger.Error(string.Empty, $"FAIL: Checksum, 28743, Expected={fgenversion[1]}  Actual={CurrentModule.Module.FGENChecksum:X}");
                        valid = false;
                    }
                    else
                    {
                        PrivitixLogger.Info($"PASS: Checksum, 28743, {CurrentModule.Module.FGENChecksum:X}");
                    }
                }
                catch
                {
                }
            }
            return valid;
        }
        #endregion // Public_Methods

    }
}
