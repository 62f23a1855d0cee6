/*
 * Runs the firmware update of one machine module as a sequence of steps and keeps the progress
 * state that a display binds to. Update repeatedly calls FindNextUpdateStep to choose the next
 * step and HandleUpdateStepAsync to carry it out. The steps prepare the module, send each flagged
 * firmware file (over the machine link, through an FTP or HTTP transfer manager, or by copying to
 * a USB drive), wait for the module to come back after resets, write initial attribute values and
 * compare validation values. Each firmware's CheckFlag marks it as still to send, and a successful
 * send clears it. Retries, operator prompts, cancellation and timeouts are coordinated through
 * failedRetries, a shared CancellationTokenSource and the status stored on the module. A separate
 * group of methods renews two controller licence dates with an action request and resets the
 * system when either one changed.
 */
using LEAL;
using LEAL.ArcLink;
using LEAL.LEALObjects;
using SydeRen;
using DraveTec;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// Wraps one updater module for the length of its update. UpdateStep and UpdateProgressStatus
    /// are stored on the wrapped module, and everything else here is per-run state. A fresh
    /// instance starts with an empty file list, and PrepareModuleForUpdate fills that list during
    /// the Preparing step.
    /// </summary>
    public class UpdatingModule : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised from HandleUpdateStepAsync with the step just handled. It fires after the pre-
        /// and post-transfer steps and after EEInitializing succeed, and in DoneTransferring only
        /// when the module is still found in bootstrap. PreTransferringBootCode raises it whatever
        /// the result of its wait was.
        /// </summary>
        public event EventHandler<UpdateStepEnum> UpdateStepCompleted;

        /// <summary>
        /// Raised when the order or the install flags of the firmware list may have changed, so
        /// listeners can read FirmwareInfos again. ArrangeFirmwareFileSequence raises it only when
        /// its reorder loop actually ran, and PrepareFirmwares always raises it at its end.
        /// </summary>
        public event EventHandler FirmwareListChanged;

        /// <summary>
        /// Counts consecutive failed attempts at the current step. Update sets it back to zero
        /// after any successful step. WaitForModuleBackOnline sets it to maxRetries when the module
        /// never reappears, so the next failed pass goes straight to the operator prompt.
        /// </summary>
        private int failedRetries { get; set; }

        /// <summary>
        /// The module being updated. It also stores the current step and the status, so the
        /// properties below forward their values to it rather than keeping their own copies.
        /// </summary>
        public PrivitixUpdaterModule Module { get;  }

        /// <summary>
        /// Forwards to the module's status and raises PropertyChanged only when the value really
        /// changes. Without a module it reads as unknown and ignores writes. Other methods check
        /// this value to decide between continuing, retrying and stopping.
        /// </summary>
        public SystemUpdateStatus UpdateProgressStatus
        {
            get => (Module == null) ? SystemUpdateStatus.None : Module.UpdateProcessStatus;
            set { if (Module != null && Module.UpdateProcessStatus != value) { Module.UpdateProcessStatus = value; NotifyPropertyChanged(); } }
        }

        /// <summary>
        /// Progress of the current step for display. It reads 0 while the update is canceled or
        /// stopped and in the pre-transfer steps, and 100 once a file is past its transfer. During
        /// a transfer it shows the live DownloadedPercentage, and every other step reads 0. Unlike
        /// the properties around it, this getter reads Module directly, so Module must be set.
        /// </summary>
        public int UpdateProgressPercentage
        {
            get
            {
                if ((Module.UpdateProcessStatus == SystemUpdateStatus.Cancelled) ||
                    (Module.UpdateProcessStatus == SystemUpdateStatus.Stopped))
                {
                    return 0;
                }

                if ((UpdateStep == UpdateStepEnum.PreTransferring) ||
                    (UpdateStep == UpdateStepEnum.PreTransferringBootCode))
                {
                    return 0;
                }

                if ((UpdateStep == UpdateStepEnum.PostTransferring) ||
                           (UpdateStep == UpdateStepEnum.PostTransferringBootCode) ||
                           (UpdateStep == UpdateStepEnum.DoneTransferring))
                {
                    return 100;
                }
                if ((UpdateStep == UpdateStepEnum.Transferring) ||
                    (UpdateStep == UpdateStepEnum.TransferringBootCode))
                {
                    return DownloadedPercentage;
                }

                return 0;
            }
        }

        /// <summary>
        /// Forwards to the module's current step. It reads None without a module and raises
        /// PropertyChanged only on a real change, so repeated writes of the same step notify
        /// nobody.
        /// </summary>
        public UpdateStepEnum UpdateStep
        {
            get => (Module == null) ? UpdateStepEnum.None : Module.UpdateStep;
            set { if (Module != null && Module.UpdateStep != value) { Module.UpdateStep = value; NotifyPropertyChanged(); } }
        }

        /// <summary>
        /// Percent of the current file already sent. SendFileProgressHandler updates it from the
        /// transfer callbacks, and each transfer resets it to 0 first. PrepareUSBDriveForUpdate
        /// sets it to 100 once it has decided about copying.
        /// </summary>
        private int _downloadedPercentage;
        public int DownloadedPercentage
        {
            get => _downloadedPercentage;
            private set { if (_downloadedPercentage != value) { _downloadedPercentage = value; NotifyPropertyChanged(); } }
        }

        /// <summary>
        /// Counter shown while the module restarts or remaps. It is written only through
        /// UpdateWaitingProgress, which wraps any value above 100 to 0, and FindNextUpdateStep
        /// resets it at each step change.
        /// </summary>
        private int _waitingProgress;
        public int WaitingProgress
        {
            get => _waitingProgress;
            private set { if (_waitingProgress != value) { _waitingProgress = value; NotifyPropertyChanged(); } }
        }

        /// <summary>
        /// Firmware files in the order they will be sent. ArrangeFirmwareFileSequence assigns the
        /// configured array itself, so reordering this list also reorders the module's
        /// configuration record.
        /// </summary>
        private PrivitixFirmware[] FirmwareList { get; set; }

        /// <summary>
        /// Number of failures of one step before the operator is asked what to do. Update takes it
        /// from moduleUpdater.SendRetries.
        /// </summary>
        private int maxRetries;
        /// <summary>
        /// Upper limit for a module reboot, in milliseconds. Update converts it from seconds, and
        /// WaitForModuleBackOnline still waits at least 60000 ms when this is lower.
        /// </summary>
        private long maxRebootWaitMiliSeconds;
        /// <summary>
        /// Time allowed per transfer page, in milliseconds. Transfer timeouts multiply it by the
        /// file length and divide by 252; for example, 504000 bytes at 100 ms gives 200000 ms, or
        /// 200 s.
        /// </summary>
        private long maxFileTransferPageMilliSeconds;
        private ObservableCollection<PrivitixFirmwareInfo> firmwareInfos;
        /// <summary>
        /// Builds a new collection of each firmware's FirmwareInfo every time it is read, so a
        /// caller gets a snapshot of the current list and its order rather than a live view.
        /// </summary>
        public ObservableCollection<PrivitixFirmwareInfo> FirmwareInfos
        {
            get
            {
                firmwareInfos = new ObservableCollection<PrivitixFirmwareInfo>();
                if ((firmwareInfos != null) && (0 <= firmwareInfos.Count) )
                {
                    foreach (var fw in FirmwareList)
                    {
                        firmwareInfos.Add(fw.FirmwareInfo);
                    }
                }
                return firmwareInfos;
            }
        }

        /// <summary>
        /// The file that the transfer steps act on. ExecutePreTransfer sets it to the first file
        /// that is still flagged, and the post-transfer steps set it back to null once that file is
        /// finished.
        /// </summary>
        public PrivitixFirmware CurrentFile { get; private set; }

        /// <summary>
        /// Counts every listed file, including files that were never flagged for installation.
        /// </summary>
        public int TotalFilesToDownload => FirmwareList?.Length ?? 0;

        public bool StepMode { get; set; }

        /// <summary>
        /// True once the current step's action has been carried out. A retry of the same step then
        /// skips ExecutePreTransfer, ExecutePostTransfer, FinishFirmwareTransfer and
        /// InitEEAttributes and only waits again. Update clears it whenever the step changes, and
        /// HandleUpdateStepAsync sets it unless the step failed before its action.
        /// </summary>
        bool actionTaken;
        /// <summary>
        /// When true, the factory initial values are not written, even with factory access.
        /// </summary>
        bool repairCustomerUnit;
        /// <summary>
        /// When true, a USB update does not copy files to a drive during preparation and goes on to
        /// resolve addresses like the other transports.
        /// </summary>
        bool startedFromUSB;

        bool waitOnStep;
        /// <summary>
        /// Set during step mode. HandleUpdateStepAsync checks it every second and continues once
        /// ProceedWithStep clears it or cancellation is requested; each change is logged.
        /// </summary>
        public bool WaitOnStep
        {
            get { return waitOnStep; }
            set
            {
                if (waitOnStep != value)
                {
                    waitOnStep = value;
                    PrivitixLogger.Debug(GetType().Name, $"Set Property WaitOnStep = {waitOnStep}");
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Set by DetermineWeldSetUpgradeability when the package's weld-set format differs from
        /// the machine's or cannot be compared. On a controller it makes ExecutePostTransfer reset
        /// the whole system instead of only the module.
        /// </summary>
        bool _weldSetChanged;

        /// <summary>
        /// Transport flags that PrepareFirmwares derives from the file list. More than one can be
        /// true at once: the log and the step choices test USB first, the manager choice tests FTP
        /// before HTTP, and the machine link is used when none is set.
        /// </summary>
        bool usesFTP;
        bool usesUSB;
        bool usesHTTP;

        /// <summary>
        /// Shared cancellation source. CancelUpdateProcess and the transfer timeout cancel it, and
        /// Update, WaitForModuleBackOnline and the step-mode pause check it. Each transfer disposes
        /// it and replaces it with a fresh source.
        /// </summary>
        CancellationTokenSource cancelProcessTokenSource;
        /// <summary>
        /// The owning updater. It holds the connection (SystemConnect), settings such as AutoRun,
        /// CLIMode, StepMode and SendRetries, and the callbacks that prompt the operator.
        /// </summary>
        private ModuleUpdaterModel moduleUpdater;
        /// <summary>
        /// Times one run of Update. It is restarted on entry and stopped when the step loop ends
        /// without an exception.
        /// </summary>
        private Stopwatch moduleUpdateTimer;
        /// <summary>
        /// Created in PrepareModuleForUpdate only when a file uses FTP or HTTP, and otherwise left
        /// null. Whoever is set here sends all FTP or HTTP files in one call and supplies the last
        /// error text for prompts.
        /// </summary>
        private TCPManagerBase fileTransferManager;

        /// <summary>
        /// Only stores the arguments and resets the per-run state. The module is not contacted
        /// until Update reaches the Preparing step.
        /// </summary>
        public UpdatingModule(PrivitixUpdaterModule mod, ModuleUpdaterModel moduleUpdater, bool repairCustomerUnit = false, bool startedFromUSB = false)
        {
            failedRetries = 0;
            WaitingProgress = 0;
            actionTaken = false;
            _weldSetChanged = false;
            this.repairCustomerUnit = repairCustomerUnit;
            this.startedFromUSB = startedFromUSB;
            CurrentFile = null;
            Module = mod;
            this.moduleUpdater = moduleUpdater;
            FirmwareList = Array.Empty<PrivitixFirmware>(); 
            moduleUpdateTimer = new Stopwatch();
            cancelProcessTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters can call this
        /// without arguments.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Doubles as the stop check for every wait. A canceled, stopped or timed-out status throws
        /// the matching exception instead of updating the counter, so any loop that reports waiting
        /// progress ends there. Values above 100 wrap to 0; for example, 101 is shown as 0.
        /// </summary>
        private void UpdateWaitingProgress(int val)
        {
            if (UpdateProgressStatus == SystemUpdateStatus.Cancelled)
            {
                throw new ModuleUpdaterUserCancelException();
            }

            if (UpdateProgressStatus == SystemUpdateStatus.Stopped)
            {
                throw new ModuleUpdaterSystemStopException();
            }

            if (UpdateProgressStatus == SystemUpdateStatus.TimedOut)
            {
                throw new ModuleUpdaterFileTransferTimeoutException();
            }

            WaitingProgress = 100 < val ? 0 : val;
        }

        /// <summary>
        /// True for every status that ends the step loop: ready, canceled, stopped, failed and
        /// timeout. Busy and unknown keep the loop running.
        /// </summary>
        private bool UpdateProgressStopped()
        {
            return ((UpdateProgressStatus == SystemUpdateStatus.Succeeded) ||
                    (UpdateProgressStatus == SystemUpdateStatus.Cancelled) ||
                    (UpdateProgressStatus == SystemUpdateStatus.Stopped) ||
                    (UpdateProgressStatus == SystemUpdateStatus.Failed) ||
                    (UpdateProgressStatus == SystemUpdateStatus.TimedOut));
        }

        /// <summary>
        /// Boot code gets its own set of steps only for non-USB updates, and only when a boot file
        /// is first in the list, which is where the reordering places it. The list must hold at
        /// least one file; PrepareModuleForUpdate refuses a module without configured files before
        /// this can run.
        /// </summary>
        private bool BootCodeUpdateRequired()
        {
            return (!usesUSB &&
                    (FirmwareList != null) &&
                    (FirmwareList[0].FirmwareFileType == FirmwareFileType.LCS_FIRMWARE_FILE_BOOT_REC));
        }

        /// <summary>
        /// Writes the module's result action only when it differs from the current one, and does
        /// nothing without a module.
        /// </summary>
        private void SetModuleAction(UpdaterActionEnum newAction)
        {
            if((Module != null) && (Module.ActionEnum != newAction))
            {
                Module.ActionEnum = newAction;
            }
        }

        /// <summary>
        /// Any file that is still flagged means another round of PreTransferring, Transferring and
        /// PostTransferring. Successful transfers, copied USB files and skipped weld sets all clear
        /// the flag.
        /// </summary>
        private bool MoreFileToTransfer()
        {
            if(FirmwareList != null)
            {
                return FirmwareList.Any(fw => fw.CheckFlag);
            }

            return false;
        }

        /// <summary>
        /// Takes the module's configured firmware array as the list. Unless AdvancedFileLoad keeps
        /// the configured order, it swaps boot-code files to the front and application images to
        /// the back in one pass. Swapping rather than shifting can move other files around; for
        /// example, [Main, Web, Boot] becomes [Boot, Web, Main].
        /// </summary>
        private void ArrangeFirmwareFileSequence()
        {
            if (Module == null)
            {
                FirmwareList = Array.Empty<PrivitixFirmware>();
                return;
            }

            // A missing or empty configuration leaves an empty list, and the check just below then
            // returns without raising FirmwareListChanged.
            if (Module.ConfigRecord?.SfPage?.Firmwares != null && (Module.ConfigRecord.SfPage.Firmwares.Length > 0))
                FirmwareList = Module.ConfigRecord.SfPage.Firmwares;
            else
                FirmwareList = Array.Empty<PrivitixFirmware>();

            if ((FirmwareList == null) || (FirmwareList.Length == 0))
            {
                return;
            }

            // With AdvancedFileLoad the configured order is sent as it is.
            if (Module.ConfigRecord?.SfPage?.AdvancedFileLoad == true)
            {
                return;
            }

            for (var i = 0; i < FirmwareList.Length; i++)
            {
                PrivitixFirmware f;

                // A boot file trades places with whatever sits at index 0. An application image
                // trades places with the last entry.
                if (FirmwareList[i].FirmwareFileType == FirmwareFileType.LCS_FIRMWARE_FILE_BOOT_REC && i != 0)
                {
                    f = FirmwareList[i];
                    FirmwareList[i] = FirmwareList[0];
                    FirmwareList[0] = f;
                }
                else if (FirmwareList[i].FirmwareFileType == FirmwareFileType.LCS_FIRMWARE_FILE_APPLICATION_IMAGE && (FirmwareList.Length - 1) != i)
                {
                    f = FirmwareList[i];
                    FirmwareList[i] = FirmwareList[FirmwareList.Length - 1];
                    FirmwareList[FirmwareList.Length - 1] = f;
                }
            }

            FirmwareListChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Moves UpdateStep one place along the fixed sequence. It returns false only for a step
        /// with no successor, which Update turns into Error. On the link path the order is
        /// Starting, Preparing, then optionally PreTransferringBootCode, TransferringBootCode and
        /// PostTransferringBootCode, then PreTransferring, Transferring and PostTransferring
        /// repeated while files remain, then DoneTransferring, EEInitializing, Validating,
        /// Finishing and Succeeded. A canceled status overrides any step.
        /// </summary>
        private bool FindNextUpdateStep()
        {
            // Each new step starts its own waiting counter from zero.
            WaitingProgress = 0;

            // Cancellation wins over any step and ends the sequence with Canceled.
            if (UpdateProgressStatus == SystemUpdateStatus.Cancelled)
            {
                UpdateStep = UpdateStepEnum.Canceled;
                return false;
            }

            var currentStep = UpdateStep;

            switch (currentStep)
            {
                case UpdateStepEnum.Starting:
                    UpdateStep = UpdateStepEnum.Preparing;
                    break;
                case UpdateStepEnum.Preparing:
                    // USB files are copied during Preparing, so USB updates skip all transfer and
                    // initialization steps and go straight to Validating.
                    if (usesUSB)
                    {
                        UpdateStep = UpdateStepEnum.Validating;
                    }
                    else
                    {
                        // Boot code gets the separate steps only when BootCodeUpdateRequired finds
                        // it first in the list.
                        UpdateStep = BootCodeUpdateRequired() ? UpdateStepEnum.PreTransferringBootCode : UpdateStepEnum.PreTransferring;
                    }
                    break;
                case UpdateStepEnum.PreTransferringBootCode:
                    UpdateStep = UpdateStepEnum.TransferringBootCode;
                    break;
                case UpdateStepEnum.TransferringBootCode:
                    UpdateStep = UpdateStepEnum.PostTransferringBootCode;
                    break;
                case UpdateStepEnum.PostTransferringBootCode:
                    // The boot-code round cleared its file's flag. With no other flagged files the
                    // transfers end here.
                    UpdateStep = MoreFileToTransfer() ? UpdateStepEnum.PreTransferring : UpdateStepEnum.DoneTransferring;
                    break;
                case UpdateStepEnum.PreTransferring:
                    UpdateStep = UpdateStepEnum.Transferring;
                    break;
                case UpdateStepEnum.Transferring:
                    // An HTTP update whose manager bypasses the restart is finished right after
                    // its transfer, with no post-transfer, initialization or validation steps.
                    if(usesHTTP && fileTransferManager.BypassRestart)
                    {
                        UpdateStep = UpdateStepEnum.Succeeded;
                    }
                    else
                    {
                        UpdateStep = UpdateStepEnum.PostTransferring;
                    }
                    break;
                case UpdateStepEnum.PostTransferring:
                    // Loops back for the next flagged file until MoreFileToTransfer finds none.
                    UpdateStep = MoreFileToTransfer() ? UpdateStepEnum.PreTransferring : UpdateStepEnum.DoneTransferring;
                    break;
                case UpdateStepEnum.DoneTransferring:
                    UpdateStep = UpdateStepEnum.EEInitializing;
                    break;
                case UpdateStepEnum.EEInitializing:
                    // With FileBypass access, validation is skipped after initialization.
                    UpdateStep =
                        (((moduleUpdater.SystemConfig.FileConfig.Access & SystemConfigAccess.FileBypass) == SystemConfigAccess.FileBypass) ?
                          UpdateStepEnum.Finishing : UpdateStepEnum.Validating);
                    break;
                case UpdateStepEnum.Validating:
                    UpdateStep = UpdateStepEnum.Finishing;
                    break;
                case UpdateStepEnum.Finishing:
                    // Records success on the module before the final step is set.
                    SetModuleAction(UpdaterActionEnum.Action_SUCCESS);
                    UpdateStep = UpdateStepEnum.Succeeded;
                    break;
                // Steps such as None, Failed, Canceled, Error and Succeeded have no successor, so
                // the method returns false and Update reports an error.
                default:
                    PrivitixLogger.Info("Updating Module", "System update could not handle step: " + UpdateStep.ToString() + " for module " + Module.SiliconSerialNum.ToString());
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Decides whether a boot-code file counts as changed and therefore has to be written
        /// first. Files that are not boot code never count. A boot file without the "LE" header or
        /// with a zero checksum always counts. Otherwise it counts when the module's boot-loader
        /// checksum can be read and differs, or when its software-version attribute can be read and
        /// differs. If neither value can be read, the file counts as unchanged.
        /// </summary>
        private bool BootCodeChanged(PrivitixFirmware fw)
        {
            if (fw.FirmwareFileType != FirmwareFileType.LCS_FIRMWARE_FILE_BOOT_REC)
            {
                return false;
            }

            if ((fw.FirmwareHeaderType != "LE") || (fw.Checksum == 0))
            {
                return true;
            }

            uint val;
            if (moduleUpdater.SystemConnect.ReadLongAttribute(Module.ModuleId, Attributes.Module.BC_LDR_CHECKSUM_ATTR, out val, true) && val != fw.Checksum)
            {
                return true;
            }

            string sVal;
            if(moduleUpdater.SystemConnect.ReadStringAttribute(Module.ModuleId, Attributes.Module.LCS_SW_VERSION_ATTR, out sVal, true) && sVal != fw.FirmwareVersion)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves one entry to a new index and shifts the entries between them by one place, keeping
        /// their order; for example, from 3 to 0 on [A, B, C, D] gives [D, A, B, C]. Negative or
        /// equal indexes and a null list return false and change nothing.
        /// </summary>
        private bool MoveFirmwareInList(int from, int to)
        {
            if ((0 > from) || (0 > to) || (to == from) || 
                (FirmwareList == null) || ((from + 1 > FirmwareList.Length) && (to + 1 > FirmwareList.Length)))
            {
                return false;
            }

            PrivitixFirmware backup = FirmwareList[from];

            if (from > to)
            {
                for (int i = from; i > to; i--)
                {
                    FirmwareList[i] = FirmwareList[i - 1];
                }
                FirmwareList[to] = backup;
            }
            else if (from < to)
            {
                for (int i = from; i < to; i++)
                {
                    FirmwareList[i] = FirmwareList[i + 1];
                }
                FirmwareList[to] = backup;
            }

            return true;
        }

        /// <summary>
        /// Sets the transport flags, decides which files will be installed, places changed boot
        /// code first and checks weld-set compatibility, which may ask the operator.
        /// PrepareModuleForUpdate calls it after ArrangeFirmwareFileSequence, so the list already
        /// holds the configured files. A refused weld-set change with a prompt callback available
        /// stops the whole update through the updater.
        /// </summary>
        public void PrepareFirmwares()
        {
            if (moduleUpdater == null)
            {
                return;
            }

            int bootCodeIndex = -1;
            int weldSetIndex = -1;

            // Determine if transfer via USB is requested. If so, need to treat it differently than FTP, HTTP.
            usesUSB = FirmwareList.Any(f => f.USBTransfer);
            // A file whose target is the WIFI file type counts as HTTP even without its HTTP flag.
            usesFTP = FirmwareList.Any(f => f.FTPTransfer);
            usesHTTP = FirmwareList.Any(f => f.HTTPTransfer || ((FirmwareFileType)f.Target) == FirmwareFileType.LCS_FIRMWARE_FILE_WIFI);

            // The log names the transport in the same order the flags are tested: USB, then FTP,
            // then HTTP, and otherwise the machine link.
            PrivitixLogger.Info("Updater Module", $"File transfer method: {(usesUSB ? "USB" : (usesFTP ? "FTP" : (usesHTTP ? "HTTP" : "ArcLink")))}");

            // When the list is still empty, the configured files are used as they stand.
            if(FirmwareList == null || FirmwareList.Length == 0)
            {
                FirmwareList = Module.ConfigRecord.SfPage.Firmwares;
            }

            for (int j = 0; j < FirmwareList.Length; j++)
            {
                PrivitixLogger.Info("Updater Module: Firmware file", Path.GetFileName(FirmwareList[j].FileName));

                PrivitixFirmware firmware = FirmwareList[j];

                // When the updater was told to skip it, a custom weld set is unflagged and not
                // indexed, so it takes no part in the weld-set check below.
                if(firmware.FirmwareFileType == FirmwareFileType.LCS_FIRMWARE_FILE_CUSTOM_WELDSET_COMBINED && moduleUpdater.SkipCustomWeldSet)
                {
                    PrivitixLogger.Info("Updater Module", "custom weld set is skipped in this update due to user selection");
                    firmware.CheckFlag = false;
                    continue;
                }

                // If several weld-set or boot files exist, only the index of the last one is kept.
                if (firmware.FirmwareFileType == FirmwareFileType.LCS_FIRMWARE_FILE_WELDSET_APP || 
                    firmware.FirmwareFileType == FirmwareFileType.LCS_FIRMWARE_FILE_WELDSET_COMBINED || 
                    firmware.FirmwareFileType == FirmwareFileType.LCS_FIRMWARE_FILE_CUSTOM_WELDSET_COMBINED)
                {
                    weldSetIndex = j;
                }
                else if(firmware.FirmwareFileType == FirmwareFileType.LCS_FIRMWARE_FILE_BOOT_REC)
                {
                    bootCodeIndex = j;
                }

                // Every other file is flagged exactly when the configuration marks it for
                // installation.
                firmware.CheckFlag = firmware.InstallFile;
            }

            // A bootCodeIndex above zero means boot code exists but is not first. A changed boot
            // file is moved to the front only when AdvancedFileLoad is known to be false. It is
            // then written in bootstrap mode on every module except WIFI.
            if (bootCodeIndex > 0 && BootCodeChanged(FirmwareList[bootCodeIndex]))
            {
                if (Module.ConfigRecord?.SfPage?.AdvancedFileLoad == false && MoveFirmwareInList(bootCodeIndex, 0))
                {
                    bootCodeIndex = 0;
                    FirmwareList[bootCodeIndex].UpdateInBoot = !Module.IsWIFI;
                }
            }

            // The weld-set check runs only when the package contains a weld-set file.
            if (weldSetIndex >= 0)
            {
                try
                {
                    // A false result means the operator declined, no prompt was possible, or the
                    // format could not be worked out.
                    if (!DetermineWeldSetUpgradeability(moduleUpdater.PromptUserYesNoConfirmation))
                    {
                        // When a prompt callback exists, this module and the whole updater are
                        // both set to stopped.
                        if (moduleUpdater.PromptUserYesNoConfirmation != null)
                        {
                            PrivitixLogger.Info("Updater Module", "User chose to stop the update due to the weldset mismatch. STOP the whole update");

                            UpdateProgressStatus = SystemUpdateStatus.Stopped;
                            moduleUpdater.TerminateSoftwareUpdate(SystemUpdateStatus.Stopped);
                        }
                        else if (bootCodeIndex >= 0)
                        {
                            // Without a prompt callback, boot code in the package is prepared for
                            // writing in bootstrap followed by a reset after its transfer.
                            if (Module.ConfigRecord?.SfPage?.AdvancedFileLoad == false && (bootCodeIndex == 0 || MoveFirmwareInList(bootCodeIndex, 0)))
                            {
                                bootCodeIndex = 0;
                                var backup = FirmwareList[bootCodeIndex];
                                backup.UpdateInBoot = !Module.IsWIFI;
                                backup.RequireReset = true;
                            }
                        }
                        else
                        {
                            PrivitixLogger.Warn("Updater Module", $"Weldset mismatch between the system and update package, but there is no boot code in the package!");
                        }
                    }
                }
                catch (OperationCanceledException ex)
                {
                    PrivitixLogger.Exception("Updater Module", "StartModuleUpdate caused an exception: ", ex);
                    UpdateProgressStatus = SystemUpdateStatus.Failed;
                }
            }

            FirmwareListChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Only signals the shared token, and the status given is used only for the log. Update and
        /// WaitForModuleBackOnline turn the signal into the canceled status at their next check,
        /// and Update keeps a timeout status instead.
        /// </summary>
        public void CancelUpdateProcess(SystemUpdateStatus updaterStatus)
        {
            if (cancelProcessTokenSource != null)
            {
                PrivitixLogger.Info("Updater Module", $"CancelUpdateProcess due to {updaterStatus.ToString()}");
                cancelProcessTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Compares the machine's weld-set format with the package's. The machine format comes from
        /// a controller's WeldDevFormat, is 11 for hardware revisions starting "G11514", and is -1
        /// (unknown) otherwise. The package format comes from the first present of WeldSetUser,
        /// WeldSet and WeldSet2. Formats up to 9 and above 9 form two groups. Moving between groups
        /// or from an unknown format sets _weldSetChanged and, unless AutoRun is on, needs the
        /// operator's yes. Returns false on a refusal, when no prompt is available, or when there
        /// is no weld set.
        /// </summary>
        private bool DetermineWeldSetUpgradeability(GetUserConfirmation promptUserConfirmation)
        {
            if(moduleUpdater == null)            
            {
                return false;
            }                        
            
            if (Module.ConfigRecord?.SfPage == null)            
            {
                return false; 
            }

            // The machine side is -1 whenever no controller or known revision tells its format,
            // and -1 always leads to the question in askUser1.
            int sysDevFormat;
            if (Module.IsController)
            {
                sysDevFormat = Module.WeldDevFormat;
            }
            else if (Module.HardwareRevision.StartsWith("G11514"))
            {
                sysDevFormat = 11;
            }
            else
            {
                sysDevFormat = -1;
            }

            PrivitixWeldSet newWeldSet;
            if (Module.ConfigRecord.SfPage.WeldSetUser != null)
            {
                newWeldSet = Module.ConfigRecord.SfPage.WeldSetUser;
            }
            else if (Module.ConfigRecord.SfPage.WeldSet != null)
            {
                newWeldSet = Module.ConfigRecord.SfPage.WeldSet;
            }
            else if (Module.ConfigRecord.SfPage.WeldSet2 != null)
            {
                newWeldSet = Module.ConfigRecord.SfPage.WeldSet2;
            }
            else
            {
                return false;
            }

            int newWeldDevFormat = newWeldSet.WeldSetDevFormat;
            string askUser1 = "The weldset format could not be determined due to no controller module. This could be a one-way update that will overwrite all previous weldset tables. \nDo you wish to continue? Yes for UPDATE, No for CANCEL";
            string askUser2 = "This is an upgrade to the weldset format, all previous weldset tables will be lost. \nDo you wish to continue?  Yes for UPGRADE, No for CANCEL";
            string askUser3 = "This is a downgrade to the weldset format, all previous weldset tables will be lost. Do you wish to continue? Yes for DOWNGRADE, No for CANCEL";

            // Worked cases: machine 8 with package 12 asks the upgrade question; machine 12 with
            // package 5 asks the downgrade question; machine 12 with package 12 leaves
            // _weldSetChanged false; machine 12 with package 13 sets it without asking.
            if(newWeldDevFormat <= 9)            
            {
                if(sysDevFormat < 0)
                {
                    // AutoRun answers yes without asking; otherwise a missing callback counts as a
                    // no.
                    if (!moduleUpdater.AutoRun)
                    {
                        if (promptUserConfirmation == null || !promptUserConfirmation("Confirm", askUser1))
                        {
                            return false;
                        }
                    }

                    _weldSetChanged = true;
                }
                else if (sysDevFormat <= 9)
                {
                    _weldSetChanged = false;
                }
                else
                {
                    if (!moduleUpdater.AutoRun)
                    {
                        if (promptUserConfirmation == null || !promptUserConfirmation("Confirm", askUser3))
                        {
                            return false;
                        }
                    }

                    _weldSetChanged = true;
                }
            }
            else
            {
                if(sysDevFormat < 0)
                {
                    if (!moduleUpdater.AutoRun)
                    {
                        if (promptUserConfirmation == null || !promptUserConfirmation("Confirm", askUser1))
                        {
                            return false;
                        }
                    }

                    _weldSetChanged = true;
                }               
                else if(sysDevFormat <= 9)
                {
                    if (!moduleUpdater.AutoRun)
                    {
                        if (promptUserConfirmation == null || !promptUserConfirmation("Confirm", askUser2))
                        {
                            return false;
                        }
                    }

                    _weldSetChanged = true;
                }
                else
                {
                    // When both formats are in the upper group, any difference counts as a change,
                    // and no operator question is asked.
                    if(sysDevFormat != newWeldDevFormat)                    
                    {
                        _weldSetChanged = true;
                    }
                    else                    
                    {
                        _weldSetChanged = false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the step loop until success, failure, cancellation or timeout. Each pass checks
        /// cancellation and counts a failure if the last step failed. It then either asks the
        /// operator once maxRetries failures are reached (or after one failed FTP or HTTP
        /// transfer), retries the same step after a one-second pause, ends the loop, or advances
        /// with FindNextUpdateStep and performs the new step. Returns false only for invalid limits
        /// or when the operator gives up after a lost connection; the real outcome is read from
        /// UpdateProgressStatus.
        /// </summary>
        public async Task<bool> Update(int maxUpdateRetries, int maxRebootSeconds, int maxFileTransferMS)
        {
            // Zero or negative limits are rejected before any state changes.
            if(maxRebootSeconds <= 0 || maxFileTransferMS <= 0)
            {
                return false;
            }

            maxRetries = moduleUpdater.SendRetries;
            // For example, 90 seconds becomes 90000 ms.
            maxRebootWaitMiliSeconds = maxRebootSeconds * 1000;
            maxFileTransferPageMilliSeconds = maxFileTransferMS;

            try
            {
                string errMsg = string.Empty;
                // Starting as true makes the first pass set failedRetries to 0.
                bool updateSuccess = true;              // assume what was successful must continue to be successful
                if (UpdateProgressStatus == SystemUpdateStatus.Cancelled)
                {
                    UpdateStep = UpdateStepEnum.Canceled;
                    return true;
                }

                moduleUpdateTimer.Restart();
                PrivitixLogger.Info("Module Update", string.Format("Update module {0} (SSN:{1}) ", Module.HardwareRevision, Module.SiliconSerialNum) +
                    "from " + Module.SoftwareVersion + " to " + Module.ConfigRecord.SfPage.SwVersion, moduleUpdater.controller_board_serial);

                // Every run starts again from Starting and marks the module busy.
                UpdateStep = UpdateStepEnum.Starting;
                UpdateProgressStatus = SystemUpdateStatus.Processing;

                UpdateStepEnum nextStep;
                UpdateStepEnum targetEnum;

                while (true)
                {
                    // nextStep and targetEnum start equal. The branches that end the update change
                    // nextStep, and the check further down uses that difference to recognise them.
                    nextStep = UpdateStep;
                    targetEnum = UpdateStep;

                    // A timeout also cancels the token, so the timeout status is kept rather than
                    // reported as a user cancel.
                    if ((cancelProcessTokenSource != null) &&
                        cancelProcessTokenSource.Token.IsCancellationRequested &&
                        (UpdateProgressStatus != SystemUpdateStatus.TimedOut))
                    {
                        UpdateProgressStatus = SystemUpdateStatus.Cancelled;
                    }

                    // Counts consecutive failures; for example, with maxRetries at 3 the third
                    // failed pass in a row reaches the prompt below.
                    failedRetries = updateSuccess ? 0 : failedRetries + 1;

                    // A canceled status sets nextStep to Canceled, which the end check below turns
                    // into leaving the loop.
                    if (UpdateProgressStatus == SystemUpdateStatus.Cancelled)
                    {
                        errMsg = string.Format("Module (SSN:{0}) was canceled by the user at step {1}. STOP current update", Module.SiliconSerialNum, UpdateStep);
                        nextStep = UpdateStepEnum.Canceled;
                    }
                    else if (failedRetries >= maxRetries || FTPorHTTPTransferFailed())
                    {
                        // FTPorHTTPTransferFailed has just refreshed tcpError, which is added to
                        // the prompt text.
                        var promptErrmsg = GetUserPromptErrorDescription();
                        if(!string.IsNullOrEmpty(tcpError))
                        {
                            promptErrmsg += "\n\n" + tcpError;
                        }

                        promptErrmsg += "\n\nDo you wish to retry?";

                        // Show maintenance user a message that the module update has failed.
                        if (moduleUpdater.PromptUserYesNoConfirmation != null &&
                            !moduleUpdater.CLIMode && !moduleUpdater.AutoRun &&
                            moduleUpdater.PromptUserYesNoConfirmation("Module Update", promptErrmsg))
                        {
                            errMsg = string.Format("Module ({0}) has failed {1} times at step {2}. User decided to try again", Module.ModuleInfoShortString, failedRetries, UpdateStep);
                            failedRetries = 0;
                            Thread.Sleep(1000);
                            UpdateProgressStatus = SystemUpdateStatus.Processing;
                            // A USB update that failed validation goes back to Preparing, so its
                            // files are offered for copying again.
                            if (usesUSB && UpdateStep == UpdateStepEnum.Validating)
                            {
                                UpdateStep = UpdateStepEnum.Preparing;
                            }
                            // The retry runs here and the loop continues without advancing, with
                            // the failure count back at zero.
                            updateSuccess = await HandleUpdateStepAsync();
                            continue;
                        }
                        else
                        {
                            // In CLI and AutoRun modes no prompt is shown, so reaching the limit
                            // always fails the module.
                            errMsg = string.Format("Module ({0}) has failed {1} times at step {2}. Stop!", Module.ModuleInfoShortString, failedRetries, UpdateStep);
                            nextStep = UpdateStepEnum.Failed;
                            UpdateProgressStatus = SystemUpdateStatus.Failed;
                        }
                    }
                    else if (failedRetries > 0)
                    {
                        // When the link is lost, unattended modes only log it. Interactively, the
                        // operator is asked from the second failure on and may end the update
                        // here.
                        if (!moduleUpdater.SystemConnect.LEALConnection.Connected)
                        {
                            if (moduleUpdater.AutoRun || moduleUpdater.CLIMode)
                            {
                                PrivitixLogger.Info("Module Status", "Disconnected.  Retry update step.");
                            }
                            else
                            {
                                if (failedRetries > 1 &&
                                    moduleUpdater.PromptUserYesNoConfirmation != null &&
                                    !moduleUpdater.PromptUserYesNoConfirmation("Connection Lost", "Unable to connect to machine.  Do you wish to retry?"))
                                {
                                    PrivitixLogger.Info("Module Status", "Update cancelled by user due to connection issue.");

                                    UpdateProgressStatus = SystemUpdateStatus.Failed;
                                    return false;
                                }
                            }
                        }

                        // A timeout ends the loop. UpdateWaitingProgress throws for the timeout
                        // status, so control leaves through the catch below.
                        if (UpdateProgressStatus == SystemUpdateStatus.TimedOut)
                        {
                            PrivitixLogger.Info("Module Status", "TIMED OUT", moduleUpdater.controller_board_serial);
                            UpdateWaitingProgress(0);
                            break;
                        }

                        PrivitixLogger.Info("Module Update", string.Format("Update of module ({0}) has failed at step {1}", Module.ModuleInfoShortString, UpdateStep));
                        // Retries the same step after a one-second pause, without calling
                        // FindNextUpdateStep.
                        Thread.Sleep(1000);
                        UpdateProgressStatus = SystemUpdateStatus.Processing;
                        updateSuccess = await HandleUpdateStepAsync();
                        continue;
                    }

                    // Reached only when no retry is pending. Ends the loop when a branch above
                    // chose Canceled or Failed or when the status already marks an end.
                    if ((nextStep != targetEnum) || UpdateProgressStopped())
                    {
                        // Only a ready status is recorded as success; every other ending,
                        // including a cancel, is recorded as a failed action.
                        SetModuleAction(UpdateProgressStatus == SystemUpdateStatus.Succeeded ?
                                        UpdaterActionEnum.Action_SUCCESS : UpdaterActionEnum.Action_FAILED);
                        PrivitixLogger.Info("Module Update", errMsg);
                        UpdateWaitingProgress(0);
                        break;
                    }

                    // A step with no successor becomes Error, which is handled just below.
                    if (!FindNextUpdateStep())
                    {
                        PrivitixLogger.ErrorNotify("Updating Module", "Unable to continue updating " + Module.ModuleInfoShortString);
                        UpdateStep = UpdateStepEnum.Error;
                    }

                    // Succeeded sets the ready status and ends the loop.
                    if (UpdateStep == UpdateStepEnum.Succeeded)
                    {
                        SetModuleAction(UpdaterActionEnum.Action_SUCCESS);
                        UpdateProgressStatus = SystemUpdateStatus.Succeeded;
                        PrivitixLogger.Info("Updating Module", "Successfully updated module " + Module.ModuleInfoShortString);
                        break;
                    }
                    else if (UpdateStep == UpdateStepEnum.Error)
                    {
                        errMsg = string.Format("Error at step {0}, {1}. Check log for details.", UpdateStep, Module.ModuleInfoShortString);
                        SetModuleAction(UpdaterActionEnum.Action_FAILED);
                        UpdateProgressStatus = SystemUpdateStatus.Failed;
                        PrivitixLogger.ErrorNotify("Updating Module", errMsg);
                        break;
                    }

                    // Only the working steps from Preparing to Finishing are carried out, which
                    // depends on the enum declaring them in that order.
                    if (UpdateStep >= UpdateStepEnum.Preparing && UpdateStep <= UpdateStepEnum.Finishing)
                    {
                        // A new step clears actionTaken so its action runs exactly once.
                        if (UpdateStep != targetEnum)
                        {
                            PrivitixLogger.Info("Updating Module", $"Module {Module.ModuleInfoShortString} transition from {targetEnum} to {UpdateStep}");

                            actionTaken = false;
                            UpdateWaitingProgress(0);
                        }

                        // The result decides on the next pass whether the step is retried or the
                        // sequence advances.
                        updateSuccess = await HandleUpdateStepAsync();
                    }
                }

                PrivitixLogger.Info("Updating Module", string.Format("Update {0} on module {1}", UpdateProgressStatus, Module.ModuleInfoString));
                moduleUpdateTimer.Stop();
            }
            catch (Exception ex)
            {
                PrivitixLogger.Error("Updating Module", ex.StackTrace);
                Console.WriteLine(ex);
            }
            finally
            {
                if (moduleUpdater.SystemConnect?.LEALConnection != null)
                    moduleUpdater.SystemConnect.LEALConnection.OnSendFileProgress -= new LEAL_Connection.SendFileProgressHandler(SendFileProgressHandler);
            }

            return true;
        }

        /// <summary>
        /// Also refreshes tcpError from the transfer manager for the prompt. FTP and HTTP transfers
        /// get a single attempt, so the first failure while such a file is current counts as final.
        /// </summary>
        private bool FTPorHTTPTransferFailed()
        {
            tcpError = GetTCPErrorDetails();

            if(CurrentFile != null)
            {
                if(CurrentFile.FTPTransfer || CurrentFile.HTTPTransfer)
                {
                    // Only attempt transfers once via FTP or HTTP.
                    return (failedRetries > 0);
                }                
            }

            return false;
        }

        /// <summary>
        /// Builds the opening of the retry prompt from the step that failed. Transfer steps name
        /// the module model and the current file, initialization and validation steps name only the
        /// module model, and any other step names the step.
        /// </summary>
        private string GetUserPromptErrorDescription()
        {
            string ret;
            switch (UpdateStep)
            {
                case UpdateStepEnum.PreTransferringBootCode:
                case UpdateStepEnum.TransferringBootCode:
                case UpdateStepEnum.PostTransferringBootCode:
                case UpdateStepEnum.PreTransferring:
                case UpdateStepEnum.Transferring:
                case UpdateStepEnum.PostTransferring:
                case UpdateStepEnum.DoneTransferring:
                    ret = "Programming " + Module.ModuleModelName + " " + CurrentFile?.FirmwareInfo?.FileName + " failed.";
                    break;
                case UpdateStepEnum.EEInitializing:
                case UpdateStepEnum.EEFactoryInitializing:
                    ret = "Initializing " + Module.ModuleModelName + " failed.";
                    break;
                case UpdateStepEnum.Validating:
                    ret = Module.ModuleModelName + " validation failed.";
                    // For a USB update the message adds that a cancel chosen on the device itself
                    // can cause the validation failure.
                    if (usesUSB)
                    {
                        ret += "  This may have failed if Cancel was selected from the " + Module.ModuleModelName + ".";
                    }
                    break;
                default:
                    ret = string.Format("Module {0} failed at step {1}.", Module.ModuleModelName, UpdateStep);
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Last error text from the transfer manager, refreshed on every pass of Update.
        /// </summary>
        string tcpError = string.Empty;
        /// <summary>
        /// Returns an empty string when no file is current and null when no transfer manager
        /// exists; the prompt code checks for both with IsNullOrEmpty.
        /// </summary>
        private string GetTCPErrorDetails()
        {
            string ret = string.Empty;
            if (CurrentFile != null)
            {
                ret = fileTransferManager?.LastErrorDescription;
            }
            return ret;
        }

        /// <summary>
        /// Counts files whose flag is cleared. That includes files never flagged for installation
        /// and skipped weld sets, not only files that were sent.
        /// </summary>
        public int FilesTransferred()
        {
            if (FirmwareList == null)
            {
                return 0;
            }

            return FirmwareList.Count(fw => !fw.CheckFlag);
        }


        /// <summary>
        /// Reports Unknown when no FTP or HTTP manager was created.
        /// </summary>
        public TCPUpdateState GetTCPUpdateState()
        {
            if(fileTransferManager != null)
            {
                return fileTransferManager.GetCurrentUpdateState();
            }
            return TCPUpdateState.Unknown;
        }

#region EEprom License Fix Specific

        /// <summary>
        /// True only when both the authorization attribute and the licence-date attribute exist on
        /// the controller object. Any error while checking leaves it false.
        /// </summary>
        public bool CheckForHF(int contObjId)
        {
            var hf = false;

            try
            {
                hf = moduleUpdater.SystemConnect.AttributeExists(contObjId, (ushort)ALTCPDefs.ACT_WC_HF_AUTHORIZED_ATTR) &&
                     moduleUpdater.SystemConnect.AttributeExists(contObjId, (ushort)ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR);
            }
            catch
            {
                // If we cannot determine this, then don't bother and leave it how it was.
            }

            return hf;
        }

        /// <summary>
        /// True when the authorization attribute can be read; the value that was read goes to a
        /// discarded variable. Any exception leaves it false.
        /// </summary>
        public bool CheckForHDT(int contObjId)
        {
            var hdt = false;

            try
            {
                hdt = moduleUpdater.SystemConnect.ReadBooleanAttribute(contObjId, ALTCPDefs.ACT_WC_HDT_AUTHORIZED_ATTR, out bool _, true);
            }
            catch
            {
                // If we cannot determine this, then don't bother and leave it how it was.
            }

            return hdt;
        }

        /// <summary>
        /// Packs a 16-byte request laid out like ACT_WC_SET_LICEXP_RQ: the licence id at offset 0,
        /// the flags at 2, the current date at 4, the current time at 8 and the expiry at 12. Each
        /// value is passed through conv_endian before its bytes are copied. The request is then
        /// sent as action ACT_WC_SET_LICEXP_ID to the given object. Errors from the action
        /// propagate to the caller, which sorts the ArcLinkError codes.
        /// </summary>
        public void SetLicense(int contObjId, ushort licID, uint currentDate, uint currentTime, uint expDate, ushort flags = 0)
        {
            byte[] request = new byte[ALTCPDefs.ACT_WC_SET_LICEXP_RQ_SZ];

            Array.Copy(BitConverter.GetBytes(Functions.conv_endian(licID)), 0, request, 0, 2);
            Array.Copy(BitConverter.GetBytes(Functions.conv_endian(flags)), 0, request, 2, 2);
            Array.Copy(BitConverter.GetBytes(Functions.conv_endian(currentDate)), 0, request, 4, 4);
            Array.Copy(BitConverter.GetBytes(Functions.conv_endian(currentTime)), 0, request, 8, 4);
            Array.Copy(BitConverter.GetBytes(Functions.conv_endian(expDate)), 0, request, 12, 4);

            moduleUpdater.SystemConnect.LEALConnection.Action(contObjId, ALTCPDefs.ACT_WC_SET_LICEXP_ID, request);
        }

        /// <summary>
        /// Writes the PC clock to the network-layer object found under the given object. The date
        /// is Month*10000 + Day*100 + the two-digit year, and the time is Hour*10000 + Minute*100 +
        /// Second, so 14:05:09 gives 140509. With DHCP enabled the UTC clock is used, otherwise
        /// local time. A missing network object, or any error, returns silently.
        /// </summary>
        public void SetDateTime(int wcObj)
        {
            try
            {
                // first, we look for SysCtrlObj and its network interface child -- the syc ctrl object cannot be changed.
                int net = moduleUpdater.SystemConnect.LEALConnection.SearchForObject(wcObj, ObjectClass.SYSCTRL_NETWORK_LAYERS);

                if (net == -1)
                {
                    return;
                }

                DateTime date = DateTime.Now;

                DateTime dateUTC = DateTime.UtcNow;
                int systemDateBCD = 0, systemTimeBCD = 0;
                bool isDHCP = false;

                try
                {
                    // If the DHCP flag cannot be read, it stays false and local time is used.
                    isDHCP = moduleUpdater.SystemConnect.LEALConnection.ReadBooleanAttribute(net, Attributes.Ethernet.SYS_WC_ATTR_ENET_DHCP_ENABLED, true);
                }
                catch
                {

                }

                if (!isDHCP)
                {
                    systemDateBCD += date.Month * 10000;
                    systemDateBCD += date.Day * 100;
                    systemDateBCD += (date.Year % 100);

                    systemTimeBCD += date.Hour * 10000;
                    systemTimeBCD += date.Minute * 100;
                    systemTimeBCD += date.Second;
                }
                else
                {
                    systemDateBCD += dateUTC.Month * 10000;
                    systemDateBCD += dateUTC.Day * 100;
                    systemDateBCD += (dateUTC.Year % 100);

                    systemTimeBCD += dateUTC.Hour * 10000;
                    systemTimeBCD += dateUTC.Minute * 100;
                    systemTimeBCD += dateUTC.Second;
                }

                moduleUpdater.SystemConnect.LEALConnection.WriteLongAttribute(net, Attributes.Module.SYSCFG_WC_ATTR_DATE, (uint)systemDateBCD);
                moduleUpdater.SystemConnect.LEALConnection.WriteLongAttribute(net, Attributes.Module.SYSCFG_WC_ATTR_TIME, (uint)systemTimeBCD);
            }
            catch(Exception)
            {

            }
        }

        /// <summary>
        /// Renews the HF licence date for the Production period only; other periods return false.
        /// It sends today's local date and time with the given expiry. Action-not-found counts as
        /// success. A time-limit or expired rejection resets the machine clock with SetDateTime,
        /// sends again with the reset-clock flag, and then sends a normal request once more; only
        /// that last send failing returns false. Other error codes are logged and the method still
        /// returns true.
        /// </summary>
        private bool SetHFLicense(int contObjId, ALTCPDefs.LicensePeriod LicensePeriod, int expDate = 93021)
        {
            var success = false;

            try
            {
                if (contObjId < 0)
                {
                    return false;
                }

                Thread.Sleep(100);
                // Locking the instance makes this and SetHDTLicense run one at a time on the same
                // object.
                lock (this)
                {

                    DateTime date = DateTime.Now;

                    if (LicensePeriod == ALTCPDefs.LicensePeriod.Production)
                    {
                        // Fill in with server date and time, as of they are passed in 
                        //  format is MM*100+DD , or 123 for Jan 23, and YYYH for date
                        //  and HHMMSS for time
                        // must both be set or license start time will start after now
                        // Send our time with the add test request
                        string value = date.Month.ToString("00") + date.Day.ToString("00") + (date.Year - 2000).ToString();
                        // The date text is month and day, each as two digits, followed by the year
                        // minus 2000, converted to an integer.
                        int bcd_today_date = Convert.ToInt32(value);

                        // The time as HHmmss digits; for example, 09:30:15 gives 93015.
                        value = date.ToString("HHmmss");
                        int bcd_today_time = Convert.ToInt32(value);

                        PrivitixLogger.Info("Updating Module", "SetHFLicense: PRODUCTION trying to set the time to " + value + " with expiration date: " + expDate.ToString());

                        try
                        {
                            SetLicense(contObjId, ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR, (uint)bcd_today_date, (uint)bcd_today_time, (uint)expDate, (ushort)ALTCPDefs.LICEXP_FLAGS_NORMAL_B);
                            success = true;
                        }
                        catch (ArcLinkError ate)
                        {
                            if (ate.error == ErrorCode.ACTION_NOT_FOUND)
                            {
                                PrivitixLogger.Error("Updating Module",
                                    "SetHFLicense: Action not found. Failed to set the date to " + value + " with exception code " + ((int)ate.error).ToString());
                                success = true;
                            }
                            else if ((int)ate.error == ALTCPDefs.ACT_WC_SET_LICEXP_TIME_LIM ||
                                     (int)ate.error == ALTCPDefs.ACT_WC_SET_LICEXP_EXP_DATE)
                            {
                                PrivitixLogger.Error("Updating Module", "SetHFLicense: being rejected for setting the date to " + value);

                                // Sets the machine clock from the PC before the retried requests.
                                SetDateTime(contObjId);
                                // albeit still got a rejection, flags HAVE been set signaling wrong date, next time, should succeed.
                                try
                                {
                                    SetLicense(contObjId, ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR, (uint)bcd_today_date, (uint)bcd_today_time, (uint)expDate, (ushort)ALTCPDefs.LICEXP_FLAGS_RESETRTC_B);
                                    PrivitixLogger.Info("Updating Module", "SetHFLicense: Set LICEXP_FLAGS_RESETRTC_B success!");
                                }
                                catch (Exception resetTimeException)
                                {
                                    PrivitixLogger.Error("Updating Module", "SetHFLicense: set LICEXP_FLAGS_RESETRTC_B Failed>" + resetTimeException.Message);

                                }

                                // So try again
                                PrivitixLogger.Info("Updating Module", "SetHFLicense: PRODUCTION trying AGAIN to set the date to " + value + " with expiration: " + expDate.ToString());

                                try
                                {
                                    SetLicense(contObjId, ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR, (uint)bcd_today_date, (uint)bcd_today_time, (uint)expDate, (ushort)ALTCPDefs.LICEXP_FLAGS_NORMAL_B);
                                    PrivitixLogger.Info("Updating Module", "SetHFLicense: Issue Resolved!");
                                }
                                catch (Exception time)
                                {
                                    PrivitixLogger.Error("Updating Module", "SetHFLicense: TimeFixFailed>" + time.Message);
                                    return false;
                                }
                            }
                            else
                            {
                                PrivitixLogger.Error("Updating Module", "SetHFLicense: failed to set the date to " + value + " with exception code " + ((int)ate.error).ToString());
                            }
                        }
                        success = true;
                    }
                    else
                    {
                        return false;
                    }
                }

                Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                PrivitixLogger.Error("Updating Module", "SetHFLicense caused an exception: " + e.Message);
            }

            return success;
        }

        /// <summary>
        /// Same sequence as SetHFLicense, applied to the HDT licence-date attribute, with the same
        /// outcomes for each error code.
        /// </summary>
        private bool SetHDTLicense(int contObjId, ALTCPDefs.LicensePeriod LicensePeriod, int expDate = 93021)
        {
            var success = false;

            try
            {
                if (contObjId < 0)
                {
                    return false;
                }

                Thread.Sleep(100);
                lock (this)
                {
                    DateTime date = DateTime.Now;

                    if (LicensePeriod == ALTCPDefs.LicensePeriod.Production)
                    {
                        string value = date.Month.ToString("00") + date.Day.ToString("00") + (date.Year - 2000).ToString();
                        int bcd_today_date = Convert.ToInt32(value);

                        value = date.ToString("HHmmss");
                        int bcd_today_time = Convert.ToInt32(value);

                        PrivitixLogger.Info("Updating Module", "SetHDTLicense: PRODUCTION trying to set the time to " + value + " with expiration date: " + expDate.ToString());

                        try
                        {
                            SetLicense(contObjId, ALTCPDefs.ACT_WC_HDT_LIC_DATE_ATTR, (uint)bcd_today_date, (uint)bcd_today_time, (uint)expDate, (ushort)ALTCPDefs.LICEXP_FLAGS_NORMAL_B);
                            success = true;
                        }
                        catch (ArcLinkError ate)
                        {
                            if (ate.error == ErrorCode.ACTION_NOT_FOUND)
                            {
                                PrivitixLogger.Error("Updating Module", "SetHDTLicense: Action not found. Failed to set the date to " + value + " with exception code " + ((int)ate.error).ToString());
                                success = true;
                            }
                            else if ((int)ate.error == ALTCPDefs.ACT_WC_SET_LICEXP_TIME_LIM ||
                                      (int)ate.error == ALTCPDefs.ACT_WC_SET_LICEXP_EXP_DATE)

                            {
                                PrivitixLogger.Error("Updating Module", "SetHDTLicense: being rejected for setting the date to " + value);
                                SetDateTime(contObjId);
                                // albeit still got a rejection, flags HAVE been set signaling wrong date, next time, should succeed.
                                try
                                {
                                    SetLicense(contObjId, ALTCPDefs.ACT_WC_HDT_LIC_DATE_ATTR, (uint)bcd_today_date, (uint)bcd_today_time, (uint)expDate, (ushort)ALTCPDefs.LICEXP_FLAGS_RESETRTC_B);
                                    PrivitixLogger.Info("Updating Module", "SetHDTLicense: Set LICEXP_FLAGS_RESETRTC_B success!");
                                }
                                catch (Exception resetTimeException)
                                {
                                    PrivitixLogger.Error("Updating Module", "SetHDTLicense: set LICEXP_FLAGS_RESETRTC_B Failed>" + resetTimeException.Message);

                                }

                                // So try again
                                PrivitixLogger.Info("Updating Module", "SetHDTLicense: PRODUCTION trying AGAIN to set the date to " + value + " with expiration: " + expDate.ToString());

                                try
                                {
                                    SetLicense(contObjId, ALTCPDefs.ACT_WC_HDT_LIC_DATE_ATTR, (uint)bcd_today_date, (uint)bcd_today_time, (uint)expDate, (ushort)ALTCPDefs.LICEXP_FLAGS_NORMAL_B);
                                    PrivitixLogger.Info("Updating Module", "SetHDTLicense: Issue Resolved!");
                                }
                                catch (Exception time)
                                {
                                    PrivitixLogger.Error("Updating Module", "SetHDTLicense: TimeFixFailed>" + time.Message);
                                    return false;
                                }
                            }
                            else
                            {
                                PrivitixLogger.Error("Updating Module", "SetHDTLicense: failed to set the date to " + value + " with exception code " + ((int)ate.error).ToString());
                            }
                        }

                        success = true;
                    }
                    else
                    {
                        return false;
                    }
                }

                Thread.Sleep(1000);
            }
            catch (Exception e)
            {
                PrivitixLogger.Error("Updating Module", "SetHDTLicense caused an exception: " + e.Message);
            }

            return success;
        }

        /// <summary>
        /// Does nothing, and returns true, for non-controllers and for modules in bootstrap.
        /// Otherwise it finds the weld controller object and renews the HF licence when its stored
        /// day count does not exceed the days left to the fixed expiry. It then writes the HDT
        /// licence and resets the whole system if anything changed. Past the fixed expiry it
        /// returns true without acting. False means the controller was not found, a licence write
        /// or verification read failed, or the reset failed.
        /// </summary>
        public bool TryInitializeLicenseKey()
        {
            PrivitixLogger.Debug("Updating Module", "TryInitializeLicenseKey");

            if (!Module.IsController || moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
            {
                return true;
            }

            PrivitixLogger.Debug("Updating Module", "TryInitializeLicenseKey start checking and initializing");

            LEALObject controller = null;
            // Up to five lookups, refreshing the object list 5 s after each miss, so about 25 s
            // pass before giving up.
            for (int i = 0; i < 5; i++)
            {
                controller = Module.EmbeddedObjects.FirstOrDefault(o => o.ClassEnum == ObjectClass.SYSCTRL_CONTROLLER);
                if (controller != null)
                {
                    PrivitixLogger.Debug("Updating Module", "TryInitializeLicenseKey found weld controller object");
                    break;
                }
                else
                {
                    Thread.Sleep(5000);
                    moduleUpdater.SystemConnect.UpdateSSNObjectList(Module);
                }
            }

            if (controller is null)
            {
                PrivitixLogger.Error("Updating Module", "TryInitializeLicenseKey could not find a weld controller object");
                return false;
            }

            try
            {
                bool changed = false;

                DateTime FixedExpirationDate = new DateTime(2021, 09, 30); // expiration date of 30SEP2021
                int ExpirationDate = 93021;                                // expiration date of 30SEP2021
                DateTime now = DateTime.Now;

                // We'll check anyway in case the expiration date GOT changed.
                if (now.Date > FixedExpirationDate.Date)
                {
                    PrivitixLogger.Error("Updating Module", "TryInitializeLicenseKey Expiration Date is in the past, cannot set license!");
                    return true;
                }

                // Days left including today; for example, an expiry 10 days after today gives 11.
                int LicenseExpDays = (FixedExpirationDate.Date - DateTime.Now.Date).Days + 1;

                if (CheckForHF(controller.ObjectId))
                {
                    ushort HFExpDays;

                    // If the stored HF day count cannot be read, HF is skipped entirely.
                    if (moduleUpdater.SystemConnect.ReadShortAttribute(controller.ObjectId, ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR, out HFExpDays, true))
                    {
                        // A stored count above the target is a longer licence and is left as it
                        // is.
                        if (HFExpDays <= LicenseExpDays)
                        {
                            if (SetHFLicense(controller.ObjectId, ALTCPDefs.LicensePeriod.Production, ExpirationDate))
                            {
                                changed = true;

                                ushort verifyHFExpDays;

                                // Reading the count back afterwards confirms the write; a failed
                                // read fails the whole method.
                                if (moduleUpdater.SystemConnect.ReadShortAttribute(controller.ObjectId, ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR, out verifyHFExpDays, true))
                                {
                                    PrivitixLogger.Info("Updating Module", "SetHFLicense succeeded in setting the days to " + verifyHFExpDays.ToString() + " against " + LicenseExpDays.ToString());
                                }
                                else
                                {
                                    PrivitixLogger.Info("Updating Module", "SetHFLicense failed at reading the HF days");
                                    return false;
                                }
                            }
                            else
                            {
                                PrivitixLogger.Info("Updating Module", "SetHFLicense failed");
                                return false;
                            }
                        }
                        else
                        {
                            PrivitixLogger.Info("Updating Module", "SetHFLicense already licensed for " + HFExpDays.ToString() + " days against " + LicenseExpDays.ToString());
                        }
                    }
                }

                // If we check for the HF above and cannot certify the HF for whatever reason, 
                // then the code will just move on to some other process...like HDT...which will still fail
                // to install the license key.

                PrivitixLogger.Info("Updating Module", "TryInitializeLicenseKey trying to update HDT");

                if (CheckForHDT(controller.ObjectId))
                {
                    // HDT is written first and compared afterwards. A stored count above the
                    // target returns true at once, so no reset follows.
                    if (SetHDTLicense(controller.ObjectId, ALTCPDefs.LicensePeriod.Production, ExpirationDate))
                    {
                        ushort HDTExpDays;

                        if (moduleUpdater.SystemConnect.ReadShortAttribute(controller.ObjectId, ALTCPDefs.ACT_WC_HDT_LIC_DATE_ATTR, out HDTExpDays, true))
                        {
                            if (HDTExpDays > LicenseExpDays)
                            {
                                PrivitixLogger.Info("Updating Module", "SetHDTLicense already licensed for " + HDTExpDays.ToString() + " days against " + LicenseExpDays.ToString());
                                return true;
                            }
                            else
                            {
                                changed = true;

                                ushort VerifyHDTExpDays;

                                if (moduleUpdater.SystemConnect.ReadShortAttribute(controller.ObjectId, ALTCPDefs.ACT_WC_HDT_LIC_DATE_ATTR, out VerifyHDTExpDays, true))
                                {
                                    PrivitixLogger.Info("Updating Module", "SetHDTLicense succeeded in setting the days to " + VerifyHDTExpDays.ToString() + " against " + LicenseExpDays.ToString());
                                }
                                else
                                {
                                    PrivitixLogger.Info("Updating Module", "SetHDTLicense failed at reading the HDT days");
                                    return false;
                                }
                            }
                        }
                    }
                    else
                    {
                        PrivitixLogger.Info("Updating Module", "SetHDTLicense failed");
                        return false;
                    }
                }

                // When a licence was written, the whole system is reset and the method pauses 5 s
                // before returning; a failed reset returns false.
                if (changed)
                {
                    try
                    {
                        PrivitixLogger.Info("Updating Module", "Resetting the System");
                        moduleUpdater.SystemConnect.LEALConnection.ResetSystem(15);
                    }
                    catch (ArcLinkError)
                    {
                        return false;
                    }

                    Thread.Sleep(5000);
                }
            }
            catch (Exception e)
            {
                PrivitixLogger.Info("Updating Module", "SetHDTLicense caused an exception: " + e.Message);
                return false;
            }

            return true;
        }

#endregion


#region Transferring


        /// <summary>
        /// Sends one file under a timeout based on its size and turns every exception into false.
        /// Files whose address was never resolved are rejected. The timeout in seconds is length
        /// times maxFileTransferPageMilliSeconds divided by 252, then by 1000, and at least 1; for
        /// example, 252000 bytes at 50 ms gives 50000 ms, or 50 s. The file's progress count and
        /// DownloadedPercentage are reset first.
        /// </summary>
        private async Task<bool> TransferToTargetModuleAsync(PrivitixFirmware fw)
        {
            CurrentFile = fw;

            // UpdateFirmwareAddressAndSize leaves this marker when no address could be found for a
            // file.
            if (PrivitixFirmware.NonExistAddressAndSize == fw.Address)
            {
                PrivitixLogger.Error("Updating Module", "Downloading file " + fw.FileName + " has an invalid address, failed its transfer");
                return false;
            }

            if (fw.FTPTransfer)
            {
                PrivitixLogger.Info("Updating Module", "Downloading file " + fw.FileName + " to FTP Server");
            }
            else if (fw.HTTPTransfer)
            {
                PrivitixLogger.Info("Updating Module", "Downloading file " + fw.FileName + " to HTTP Server");
            }
            else
            {
                PrivitixLogger.Info("Updating Module", string.Format("Downloading file {0} to address {1:X}", fw.FileName, fw.Address));
            }

            var fi = new FileInfo(fw.FileName);

            bool succeeded;

            var timeoutInSeconds = Math.Max((int)((uint)((fi.Length * maxFileTransferPageMilliSeconds) / 252)) / 1000, 1);

            CurrentFile.KeepCount = 0;
            CurrentFile.FirmwareInfo.SetKeepCount(0);

            DownloadedPercentage = 0;

            try
            {
                succeeded = await TransferToTargetModuleWithTimeOutAsync(fw, timeoutInSeconds);
            }
            catch (ModuleUpdaterUserCancelException)
            {
                succeeded = false;
            }
            catch (ModuleUpdaterSystemStopException)
            {
                succeeded = false;
            }
            catch (Exception e)
            {
                PrivitixLogger.Exception("Updating Module", "Downloading file " + fw.FileName + " failed once due to exception: ", e);
                succeeded = false;
            }

            return succeeded;
        }



        /// <summary>
        /// Replaces the shared cancellation source, starts a timeout that cancels it, and runs the
        /// transfer. FTP and HTTP updates send every flagged configured file in one manager call,
        /// allowing 240 s plus each file's size-based time; link transfers send only this file,
        /// allowing the given time plus 60 s. A timeout that has not finished is then disarmed.
        /// Success clears the file's flag; otherwise an expired timeout sets the timeout status and
        /// a cancelled token sets the canceled status.
        /// </summary>
        private async Task<bool> TransferToTargetModuleWithTimeOutAsync(PrivitixFirmware fw, int timeoutInSeconds)
        {
            Task timeoutTask = null;
            bool transferred;

            try
            {
                var timeoutTokenSource = new CancellationTokenSource();
                // Any earlier cancellation is dropped along with the old source. The new source is
                // the one that CancelUpdateProcess and TimeoutToCancel signal during this
                // transfer.
                cancelProcessTokenSource?.Dispose();
                cancelProcessTokenSource = new CancellationTokenSource();

                if (usesFTP || usesHTTP)
                {
                    // For example, two flagged files of 252000 bytes at 50 ms give 240 + 50 + 50 =
                    // 340 s.
                    timeoutInSeconds = 240;

                    foreach (var fwf in Module.ConfigRecord.SfPage.Firmwares)
                    {
                        if ((fwf != null) && fwf.CheckFlag && File.Exists(fwf.FileName))
                        {
                            var fi = new FileInfo(fwf.FileName);

                            var time = (uint)((fi.Length * maxFileTransferPageMilliSeconds) / 252);
                            timeoutInSeconds += Math.Max((int)time / 1000, 1);
                        }
                    }

                    timeoutTask = TimeoutToCancel(timeoutInSeconds, timeoutTokenSource, cancelProcessTokenSource);

                    // Removing the handler before adding it keeps exactly one subscription across
                    // retries.
                    fileTransferManager.SetProgressBar -= SendFileProgressHandler;
                    fileTransferManager.SetProgressBar += SendFileProgressHandler;


                    // Sends all flagged configured files, not only fw, and reports progress
                    // through SendFileProgressHandler.
                    transferred = await fileTransferManager.SendAndApplyUpdates(Module.ConfigRecord.SfPage.Firmwares, cancelProcessTokenSource.Token);

                    fileTransferManager.SetProgressBar -= SendFileProgressHandler;
                }
                else
                {
                    timeoutInSeconds += 60;
                    timeoutTask = TimeoutToCancel(timeoutInSeconds, timeoutTokenSource, cancelProcessTokenSource);

                    if (cancelProcessTokenSource != null)
                    {
                        // The link download of this single file uses the fresh token.
                        transferred = await moduleUpdater.SystemConnect.DownloadToTargetModuleAsync(Module.ModuleId, fw, cancelProcessTokenSource.Token);
                    }
                    else
                    {
                        transferred = moduleUpdater.SystemConnect.DownloadToTargetModule(Module.ModuleId, fw);
                    }

                }

                // A timeout still running means the transfer finished first. Cancelling its token
                // makes it skip the cancel step when its delay ends, so it cannot cancel a later
                // transfer's source.
                if (timeoutTask.Status != TaskStatus.RanToCompletion)
                {
                    timeoutTokenSource.Cancel();
                    Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Error("Updating Module", "Downloading file task failed for " + fw.FileName + " due to exception " + ex.Message);
                transferred = false;
            }

            // A transfer reported as done still counts as failed when the token was cancelled in
            // the meantime, for example by the timeout.
            if (transferred && !cancelProcessTokenSource.IsCancellationRequested)
            {
                fw.CheckFlag = false;
            }
            else
            {
                // An expired timeout is checked before the cancel, because an expired timeout has
                // also cancelled the token.
                if (timeoutTask != null && timeoutTask.Status == TaskStatus.RanToCompletion)
                {
                    PrivitixLogger.Info("Updating Module", $"Downloading file timed out after {timeoutInSeconds} seconds.");
                    UpdateProgressStatus = SystemUpdateStatus.TimedOut;
                }
                else if (cancelProcessTokenSource != null && cancelProcessTokenSource.IsCancellationRequested)
                {
                    PrivitixLogger.Info("Updating Module", "Download file cancelled.");
                    UpdateProgressStatus = SystemUpdateStatus.Cancelled;
                }
            }
        
            return transferred;
        }

        /// <summary>
        /// Waits the given number of seconds and then cancels the update through
        /// CancelUpdateProcess, unless timeoutTokenSource was cancelled first. The token does not
        /// shorten the delay; it only makes the cancel step be skipped.
        /// </summary>
        private async Task TimeoutToCancel(int seconds, CancellationTokenSource timeoutTokenSource, CancellationTokenSource cancelTaskTokenSource = null)
        {
            Task delayTask = Task.Run(() =>
            {
                return Task.Delay(seconds * 1000);
            }, timeoutTokenSource.Token);

            await delayTask;

            // Cancels only when the delay completed and the transfer had not disarmed the timeout.
            if (cancelTaskTokenSource != null && !timeoutTokenSource.IsCancellationRequested && delayTask.IsCompleted)
            {
                CancelUpdateProcess(SystemUpdateStatus.TimedOut);
                PrivitixLogger.Info("Update Status", Module.ModuleModelName + ": Transferring " + CurrentFile.FileName + " TIMED OUT after " + seconds + " seconds", moduleUpdater.controller_board_serial);
            }
        }

        /// <summary>
        /// Special path for one main image. Files up to 0x090000 bytes go through the normal
        /// transfer. A larger file is read as a first part of 0x050000 bytes, a middle region of
        /// 0x040000 bytes and the remainder. The split transfer runs only when the middle region is
        /// all 0xFF bytes: the first part is sent at the file's address and the remainder at that
        /// address plus 0x090000, each through a temporary file.
        /// </summary>
        private async Task<bool> TransferMainToOldEnet(PrivitixFirmware fw)
        {
            uint fw128Size = 0x030000;
            // Here adder is 0x050000, and weldSetEnd is 0x090000, where the middle region ends.
            uint adder = 0x080000 - fw128Size;
            uint weldSetEnd = adder + 0x040000;
            long fileSize = new FileInfo(fw.FileName).Length;
            if (fileSize <= weldSetEnd)
            {
                return await TransferToTargetModuleAsync(fw);
            }

            bool allFF = true;
            byte[] fwBuffer = new byte[adder];
            byte[] mainBuffer = new byte[(fileSize - weldSetEnd)];
            byte[] weldSetBuffer = new byte[0x040000];
            using (var fs = new FileStream(fw.FileName, FileMode.Open))
            {
                fs.Read(fwBuffer, 0, fwBuffer.Length);
                fs.Read(weldSetBuffer, 0, weldSetBuffer.Length);
                fs.Read(mainBuffer, 0, mainBuffer.Length);
                foreach (byte b in weldSetBuffer)
                {
                    if (b != 0xFF)
                    {
                        allFF = false;
                        break;
                    }
                }
            }

            if (!allFF)
            {
                return await TransferToTargetModuleAsync(fw);
            }

            // The caller's file name and address are saved so they can be restored after the two
            // partial sends.
            string savedFileName = fw.FileName;
            uint savedAddress = fw.Address;

            string fileDir = Path.GetDirectoryName(fw.FileName);
            // Temporary files are placed beside the source file and replaced on every run.
            string tempFileName1 = Path.Combine(fileDir ?? string.Empty, "enMainTemp1.bin");
            if (File.Exists(tempFileName1))
            {
                File.Delete(tempFileName1);
            }
            using (var fs = new FileStream(tempFileName1, FileMode.Create))
            {
                fs.Write(fwBuffer, 0, fwBuffer.Length);
            }
            // fw now points at the temporary file, so TransferToTargetModuleAsync and its log
            // messages refer to it.
            fw.FileName = tempFileName1;
            if (!await TransferToTargetModuleAsync(fw))
            {
                PrivitixLogger.Error("Updating Module", "transferring the file " + fw.FileName + "(" + tempFileName1 + ") has failed");
                fw.FileName = savedFileName;
                fw.SetAddress(savedAddress);
                return false;
            }
            string tempFileName2 = Path.Combine(fileDir ?? string.Empty, "enMainTemp2.bin");
            if (File.Exists(tempFileName2))
            {
                File.Delete(tempFileName2);
            }
            using (var fs = new FileStream(tempFileName2, FileMode.Create))
            {
                fs.Write(mainBuffer, 0, mainBuffer.Length);
            }
            fw.FileName = tempFileName2;
            // The remainder lands after the skipped middle region; for example, a file at 0x030000
            // continues at 0x0C0000.
            fw.SetAddress(fw.Address + weldSetEnd);
            if (!await TransferToTargetModuleAsync(fw))
            {
                PrivitixLogger.Error("Updating Module", "Transferring the file " + fw.FileName + "(" + tempFileName2 + ") has failed");
                fw.FileName = savedFileName;
                fw.SetAddress(savedAddress);
                return false;
            }
            fw.FileName = savedFileName;
            fw.SetAddress(savedAddress);
            return true;
        }
        /// <summary>
        /// Performs the transfer step for CurrentFile and records the outcome in its CheckFlag. On
        /// a USB update, .SWU files are copied to a drive the operator picks, and other files fall
        /// through to a normal transfer. FTP and HTTP files are marked as sent here without a
        /// transfer, except the QA tool, whose transfer runs the manager's combined send. A failed
        /// link transfer resets the connection.
        /// </summary>
        private async Task<bool> TransferFirmwareFileAsync()
        {            
            if (CurrentFile == null)
            {
                return false;
            }

            // An unflagged file counts as already done.
            if (!CurrentFile.CheckFlag)
            {
                return true;
            }

            CurrentFile.KeepCount = 0;

            bool transferred;

            if (usesUSB)
            {
                if(CurrentFile.FileName.ToUpper().EndsWith(".SWU"))
                {
                    // The drive is asked for once per .SWU file. An empty answer or a missing
                    // folder unflags the file and fails the step.
                    var usbDrive = moduleUpdater.NotifyViewModelToPromptForUSBDriveLocal();

                    if (string.IsNullOrEmpty(usbDrive) || !Directory.Exists(usbDrive))
                    {
                        PrivitixLogger.Error("Updating Module", "File (" + CurrentFile.FileName + ") failed for failed to get the USB drive");
                        CurrentFile.CheckFlag = false;
                        return false;
                    }

                    string fileName = Path.GetFileName(CurrentFile.FileName);

                    string path = Path.Combine(usbDrive, Path.GetFileName(fileName));

                    // The copy replaces any file of the same name on the drive, and the file
                    // counts as done once the copy call returns.
                    File.Copy(CurrentFile.FileName, path, true);
                    CurrentFile.CheckFlag = false;
                
                    if (!File.Exists(path))
                    {
                        PrivitixLogger.Error("Updating Module", "SWU file " + CurrentFile.FileName + " failed to be copied into " + usbDrive);
                    }
                    else
                    {
                        if (fileName.ToUpper().StartsWith("S33492"))
                        {
                            PrivitixLogger.Info("Updating Module", "SWU file " + CurrentFile.FileName + " has been copied into " + usbDrive + " for PipeFab feeder UI");
                        }
                        else if (fileName.ToUpper().StartsWith("S33495"))
                        {
                            PrivitixLogger.Info("Updating Module", "SWU file " + CurrentFile.FileName + " has been copied into " + usbDrive + " for PipeFab remote UI");
                        }
                        else
                        {
                            PrivitixLogger.Info("Updating Module", "SWU file " + CurrentFile.FileName + " has been copied into " + usbDrive + " for UI");
                        }
                    }

                    return true;
                }

                PrivitixLogger.Info("Updating Module", "SWU file " + CurrentFile.FileName + "is not handled here");
            }

            string updatingFile = CurrentFile.FirmwareFileTypeString + ": " + CurrentFile.FileName;

            // Heartbeats are switched off before writing. For a PFC only the main board's and its
            // own heartbeat are switched off; for any other module, link transfers switch off
            // every heartbeat.
            if (Module.IsPFC)
            {
                moduleUpdater.SystemConnect.SetModuleHeartBeatEnabled(0, false);    // only the main board
                moduleUpdater.SystemConnect.SetModuleHeartBeatEnabled(Module.ModuleId, false);  // PFC is the only secondary board to transfer files to while it is in its bootstrap.
            }
            else if(!CurrentFile.FTPTransfer && !CurrentFile.HTTPTransfer)
            {
                // The module list is refreshed first so that every module present has its
                // heartbeat disabled.
                moduleUpdater.UpdateModuleList();
                moduleUpdater.SetAllHeartBeats(false);       // If ModuleId is PFC then we don't want to disable the heartbeat to mainboard which would disable it for our PFC.
            }

            if (CurrentFile.FTPTransfer || CurrentFile.HTTPTransfer)
            {
                if (CurrentFile.FirmwareFileType == FirmwareFileType.FFT_QA_TOOL)
                {
                    transferred = await TransferToTargetModuleAsync(CurrentFile);
                }
                else
                {
                    transferred = true;
                }
            }
            else if ((Module.HardwareRevision.StartsWith("G3894")) && (CurrentFile.FirmwareFileType == FirmwareFileType.LCS_FIRMWARE_FILE_MAIN_IMAGE) && (CurrentFile.Address == 0x030000))
            {
                // The main image of hardware revisions starting "G3894" at address 0x030000 goes
                // through the split path.
                transferred = await TransferMainToOldEnet(CurrentFile);  // special file transfers oldenet main
            }
            else
            {
                transferred = await TransferToTargetModuleAsync(CurrentFile);   // normal file transfers
            }

            // Clearing the flag on success is what MoreFileToTransfer and FilesTransferred rely
            // on.
            CurrentFile.CheckFlag = !transferred;
            PrivitixLogger.Info("Updating Module", "System " + (transferred ? "successfully downloaded" : "failed to download") +
                " file " + updatingFile + " to module SSN " + Module.SiliconSerialNum);

            // A failed link transfer resets the connection and waits for the system and bus,
            // unless the user cancelled.
            if (!transferred && !CurrentFile.FTPTransfer && !CurrentFile.HTTPTransfer)
            {
                PrivitixLogger.Info("Updating Module", "Resetting connection after file transfer failed.");
                if (UpdateProgressStatus != SystemUpdateStatus.Cancelled)
                {
                    moduleUpdater.SystemConnect.ResetConnection();
                    Thread.Sleep(1000);
                    moduleUpdater.SystemConnect.WaitForSystemConnectedAndBusAvailable(10);
                }
            }

            return transferred;
        }
#endregion

#region InitEEAttributes
        /// <summary>
        /// Accepts a decimal string or a 0x-prefixed hexadecimal string, ignoring surrounding
        /// spaces; "42" and "0x2A" both give 42. Any other text returns false with 0.
        /// </summary>
        private bool StringToInt(string inputString, out int outputInt)
        {
            outputInt = 0;
            if (Int32.TryParse(inputString.Trim(), out outputInt))
            {
                return true;
            }

            // Check another conversion routine.
            string hexString = inputString.Trim().ToUpper();
            if (hexString.StartsWith("0X") && Int32.TryParse(hexString.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out outputInt))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same rules for unsigned values, so "-1" parses in StringToInt but fails here.
        /// </summary>
        private bool StringToUInt(string inputString, out uint outputUInt)
        {
            outputUInt = 0;

            if (UInt32.TryParse(inputString.Trim(), out outputUInt))
            {
                return true;
            }

            // Check another conversion routine.
            string hexString = inputString.Trim().ToUpper();
            if (hexString.StartsWith("0X") && UInt32.TryParse(hexString.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out outputUInt))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes each record of an initial-value set, given as class, attribute and value text, to
        /// every embedded object of that class. A class or attribute that does not parse aborts
        /// with false, and a class with no matching object is logged and skipped. Sets
        /// saveFlashAttributes when a target attribute reads back as RE from ReadAttributeEE. Sets
        /// staticIPChanged when the IP-address attribute of a network-layer object is written; that
        /// value is reduced to its digits first. Any exception returns false.
        /// </summary>
        private bool InitObjectAttributes(Dictionary<string, string> initSet, ref bool saveFlashAttributes, out bool staticIPChanged)
        {
            staticIPChanged = false;
            PrivitixLogger.Info("Updating Module", "Initializing attributes.");

            try
            {
                foreach (var record in initSet)
                {
                    // Records with fewer than three fields are ignored; fields after the third are
                    // not used.
                    var initConfigRecord = record.Value.Split(',');
                    // At least one Parameter needs to exist to consider it an initialization file.
                    //      e.g. EE_INIT.CSV, 10150,1155 (or EE_INIT.CSV, 10150,1155,Optional Other Things)
                    // If on a PFC, Embed Object 1 / Attribute 2 has been modified to be an INV_OBJID.
                    //      e.g. INVALID_SAVEDATA, EE_GENERAL,<ObjectClassID> (or INVALID_SAVEDATA, EE_GENERAL,<ObjectClassID>,Optional Other Things)
                    if (initConfigRecord.Length >= 3)
                    {
                        // Convert the first parameter into either an enuerated constant or literal value for the ObjectClass value...
                        if (!(StringToInt(initConfigRecord[0], out int classId)))
                        {
                            PrivitixLogger.Error("Updating Module", "InitObjectAttributes failed to find the module class " + initConfigRecord[0]);
                            return false;
                        }

                        // Convert the second parameter into either an enuerated constant or literal value for the Attribute value...
                        if (!(StringToUInt(initConfigRecord[1], out uint att)))
                        {
                            PrivitixLogger.Error("Updating Module", "InitObjectAttributes failed to find the module attribute " + initConfigRecord[1]);
                            return false;
                        }

                        // When no object of the class exists yet, one refresh after a 5 s pause
                        // lets a freshly booted module report its objects.
                        if (!Module.EmbeddedObjects.Any(o => o.ClassEnum == LEALObject.NormalizeClass((ObjectClass)classId)))
                        {
                            Thread.Sleep(5000);
                            moduleUpdater.SystemConnect.UpdateSSNObjectList(Module);
                            PrivitixLogger.Debug("Updating Module", "InitObjectAttributes: Wait longer for mapping.");
                        }

                        bool found = false;

                        // Every object of the class receives the value, not just the first.
                        foreach (LEALObject emb in Module.EmbeddedObjects)
                        {
                            if (emb.ClassEnum == LEALObject.NormalizeClass((ObjectClass)classId))
                            {
                                found = true;
                                if (moduleUpdater.SystemConnect.LEALConnection.ReadAttributeEE(emb.ObjectId, att, false) == AttributeEE.RE)
                                {
                                    PrivitixLogger.Debug("Updating Module", "Need to save attributes to flash");
                                    saveFlashAttributes = true;
                                }

                                if (emb.ClassEnum == ObjectClass.SYSCTRL_NETWORK_LAYERS && att == (uint)Attributes.Ethernet.SYS_WC_ATTR_ENET_IP_ADDRESS)
                                {
                                    // Removes every character that is not a digit before the value
                                    // is written.
                                    initConfigRecord[2] = Regex.Replace(initConfigRecord[2], "[^0-9]", "");
                                    staticIPChanged = true;
                                }

                                moduleUpdater.SystemConnect.WriteAttribute(emb.ObjectId, att, initConfigRecord[2].Trim(), true);

                                PrivitixLogger.Info("Updating Module", string.Format("Initialized {0} attribute {1} with {2}", (ObjectClass)classId, att, initConfigRecord[2]));
                            }
                        }

                        if (!found)
                        {
                            PrivitixLogger.Error("Updating Module", "InitObjectAttributes failed to find a module of class " + initConfigRecord[0] + " to initialize attribute " + initConfigRecord[1]);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PrivitixLogger.Exception("Updating Module", "InitObjectAttributes failed due to exception: ", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the module's general initial values and, with factory access on a unit not being
        /// repaired, its factory values as well. It then saves attributes to flash when any of them
        /// required it. A changed static IP first drops and rebuilds the connection. A failure in
        /// either set or in the flash save returns false.
        /// </summary>
        private async Task<bool> InitEEAttributes()
        {
            bool saveFlashAttributes = false;
            bool staticIPChanged = false;

            // Both sets are optional, and a missing or empty set writes nothing.
            if (Module.ConfigRecord?.EEInit?.ConfigSet != null && Module.ConfigRecord.EEInit.ConfigSet.Count > 0)
            {
                if (!InitObjectAttributes(Module.ConfigRecord.EEInit.ConfigSet, ref saveFlashAttributes, out staticIPChanged))
                {
                    PrivitixLogger.Error("Updating Module", "Reinitialize failed to initialize the object attributes after booting to application");
                    return false;
                }
            }

            if (moduleUpdater.UpdateAccess == TorreNixAccess.Factory || moduleUpdater.UpdateAccess == TorreNixAccess.Full)
            {
                if ((Module.ConfigRecord?.EEInitFactory?.ConfigSet != null) && Module.ConfigRecord.EEInitFactory.ConfigSet.Count > 0 && !repairCustomerUnit)
                {
                    if (!InitObjectAttributes(Module.ConfigRecord.EEInitFactory.ConfigSet, ref saveFlashAttributes, out bool factoryStaticIPChanged))
                    {
                        PrivitixLogger.Error("Updating Module", "Reinitialize failed to initialize object factory attributes after booting to application");
                        return false;
                    }
                    staticIPChanged |= factoryStaticIPChanged;
                }
            }

            // A 2 s pause follows the writes before any flash save.
            System.Threading.Thread.Sleep(2000);

            if (saveFlashAttributes)
            {
                int baseEmbeddedObj = 0;
                try
                {
                    if (staticIPChanged)
                    {
                        PrivitixLogger.Info("Updating Process", "Reset Connection after IP address change.");
                        moduleUpdater.SystemConnect.LEALConnection.Disconnect(false);
                        await moduleUpdater.SystemConnect.ResetConnectionAsync();
                        await moduleUpdater.SystemConnect.WaitForBusAvailableAsync();
                    }

                    // Module id 0 keeps base 0. Otherwise the base is the id minus its
                    // EmbObjNumberAttribute value; for example, id 12 reading 2 gives base 10.
                    if (Module.ModuleId > 0)
                    {
                        baseEmbeddedObj = Module.ModuleId - moduleUpdater.SystemConnect.LEALConnection.ReadByteAttribute(Module.ModuleId, Attributes.General.EmbObjNumberAttribute);
                    }

                    PrivitixLogger.Debug("Updating Process", "SaveFlashAttributes");

                    moduleUpdater.SystemConnect.LEALConnection.SaveFlashAttributes(baseEmbeddedObj, true);
                }
                catch (Exception ex)
                {
                    PrivitixLogger.Warn("Updating Module", $"SaveFlashAttributes failed: {ex.Message}, module ID: {Module.ModuleId}");
                    return false;
                }
            }

            return true;
        }

#endregion

#region ValidateUpdate

        /// <summary>
        /// Checks each validation record, given as class, attribute and expected value, against the
        /// live module, and returns true only when all pass. It keeps going after a failure, so
        /// every mismatch is logged. PARAM_ records are skipped when the package may load without a
        /// parameter file. A class with no object after FindValidationObject's retries fails that
        /// record, and logOnly adds PASS lines to the log.
        /// </summary>
        public async Task<bool> ValidateUpdate(Dictionary<string, string> validateSet, bool logOnly = false)
        {
            bool validated = true;

            try
            {
                foreach (var record in validateSet)
                {
                    var validationRecord = record.Value.Split(',');

                    // Records with fewer than three fields are ignored, like in
                    // InitObjectAttributes.
                    if (validationRecord.Length >= 3)
                    {
                        // If on a PFC, Embedded Objects in validateSet have been changed to 1/1.  In this case skip.
                        //  e.g. VAL_PARAMS.CSV, 1, 1. Merely contains planar's FAN, but the attribute will be compared with the relevant attribute on PFC.
                        if (Module.ConfigRecord.SfPage.AllowNoSAVFileLoad && record.Key.StartsWith("PARAM_"))
                        {
                            PrivitixLogger.Debug("ValidateUpdate", "No parameter file sent, skipping " + record.Key + " validation", moduleUpdater.controller_board_serial);
                            continue;
                        }

                        // At least one Parameter needs to exist to consider it a validation file.
                        //  e.g. VAL_PARAMS.CSV, 300, 15, 414556
                        if (!StringToInt(validationRecord[0], out int classEnum))
                        {
                            PrivitixLogger.Error("ValidateUpdate", "Module class " + validationRecord[0] + " is invalid.", moduleUpdater.controller_board_serial);
                            validated = false;
                        }

                        ObjectClass classId = (ObjectClass)classEnum;

                        if (!StringToUInt(validationRecord[1], out uint attributeId))
                        {
                            PrivitixLogger.Error("ValidateUpdate", "Module attribute " + validationRecord[1] + " is invalid", moduleUpdater.controller_board_serial);
                            validated = false;
                        }

                        // Can take about 25 s when the class never appears.
                        var validateObj = await FindValidationObject(classId);

                        if (validateObj is null)
                        {
                            PrivitixLogger.Error("ValidateUpdate", string.Format("Failed to find a module object with class id = {0} ", classId), moduleUpdater.controller_board_serial);
                            validated = false;
                            continue;
                        }

                        if (!await AttributeMatchesExpectedValue(validateObj, attributeId, validationRecord[2], logOnly))
                        {
                            validated = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                PrivitixLogger.Exception("ValidateUpdate", "Failed due to exception ", e, moduleUpdater.controller_board_serial);
                validated = false;
            }

            return validated;
        }

        /// <summary>
        /// Reads the attribute and compares it with the expected text, ignoring case and
        /// surrounding spaces. When the texts differ, values that are equal as signed or as
        /// unsigned numbers still pass, so "10" matches "0xA". A mismatch is read up to three
        /// times, 5 s apart, or only once during Starting. A failed read fails at once.
        /// </summary>
        private async Task<bool> AttributeMatchesExpectedValue(LEALObject validationObj, uint attributeId, string expectedValue, bool log = false)
        {
            int retries = UpdateStep == UpdateStepEnum.Starting ? 1 : 3;
            string attributeValue = string.Empty;
            while (retries-- > 0)
            {
                if (!moduleUpdater.SystemConnect.ReadAttribute(validationObj.ObjectId, attributeId, out attributeValue, true))
                {
                    PrivitixLogger.Error("Validating Module", string.Format("Failed at reading object {0}'s attribute {1}",
                       validationObj.ObjectId, attributeId), moduleUpdater.controller_board_serial);
                    return false;
                }

                if (!string.Equals(attributeValue.Trim(), expectedValue.Trim(), StringComparison.CurrentCultureIgnoreCase))
                {
                    // MAY BE A HEX-to-DECIMAL CONVERSION ERROR
                    int readIntVal = 0;
                    int compareIntVal = 0;

                    uint readUIntVal = 0;
                    uint compareUIntVal = 0;

                    if ((StringToInt(attributeValue, out readIntVal) && StringToInt(expectedValue, out compareIntVal) && readIntVal == compareIntVal) ||
                        (StringToUInt(attributeValue, out readUIntVal) && StringToUInt(expectedValue, out compareUIntVal) && readUIntVal == compareUIntVal))
                    {
                        // For string, unsigned or time attributes, a numeric match is rewritten as
                        // hex for the PASS line; for example, 10 becomes "0xA".
                        if (moduleUpdater.SystemConnect.ReadAttributeType(validationObj.ObjectId, attributeId, out PropertyType pt, true) &&
                            (pt == PropertyType.PT_STRING || pt == PropertyType.PT_ULONG || pt == PropertyType.PT_UTCTIME) && StringToUInt(attributeValue, out uint uintVal))
                        {
                            // Convert attribute received into HEX.
                            attributeValue = string.Format("0x{0:X}", uintVal);
                        }
                        break;
                    }

                    PrivitixLogger.Error(string.Empty, $"FAIL: {validationObj.ClassEnum}({validationObj.ObjectId}), {attributeId}, Expected={expectedValue}  Actual={attributeValue}");
                    PrivitixLogger.Debug("Validating Module", $"readIntVal {readIntVal} compareIntVal {compareIntVal} readUIntVal {readUIntVal} compareUIntVal {compareUIntVal}", moduleUpdater.controller_board_serial);

                    // Waits 5 s before reading again; on the last attempt the mismatch is final.
                    if (retries > 0)
                    {
                        await Task.Delay(5000);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    break;
                }
            }

            if (log)
            {
                PrivitixLogger.Info($"PASS: {validationObj.ClassEnum}({validationObj.ObjectId}), {attributeId}, {attributeValue}");
            }

            return true;
        }

        /// <summary>
        /// Returns the first embedded object of the class, ignoring the INV_OBJ_ID bits, or either
        /// interface object for the two interface classes. When nothing is found it waits 5 s and
        /// refreshes the module's object list, for up to five tries, so a missing class costs about
        /// 25 s before null is returned.
        /// </summary>
        private async Task<LEALObject> FindValidationObject(ObjectClass classId)
        {
            LEALObject validateObj = null;

            int retries = 5;
            while (retries-- > 0)
            {
                // The Work Cell Interface returns ObjectClass.GUI_WORK_CELL_INTERFACE while UI returns ObjectClass.GUI_USER_INTERFACE
                // Just grind and find either of those.
                if (classId == ObjectClass.GUI_WORK_CELL_INTERFACE || classId == ObjectClass.GUI_USER_INTERFACE)
                {
                    validateObj = FindUIMatch();
                }
                else
                {
                    validateObj = Module.EmbeddedObjects.FirstOrDefault(obj => (obj.ClassEnum & (~ObjectClass.INV_OBJ_ID)) == LEALObject.NormalizeClass(classId));
                }

                if (validateObj is not null)
                {
                    PrivitixLogger.Debug("Updating Module", $"FindValidationObject found object class id = {classId}");
                    break;
                }
                else
                {
                    await Task.Delay(5000);
                    moduleUpdater.SystemConnect.UpdateSSNObjectList(Module);
                }
            }

            return validateObj;
        }

        /// <summary>
        /// Validation runs only when the configuration holds a non-empty validation set.
        /// </summary>
        private bool ValidationRequired()
        {
            return Module.ConfigRecord?.Validate?.ConfigSet != null && Module.ConfigRecord.Validate.ConfigSet.Count > 0;
        }

        /// <summary>
        /// Prefers a user-interface object and falls back to a work-cell interface object,
        /// whichever of the two interface classes was asked for.
        /// </summary>
        private LEALObject FindUIMatch()
        {
            var validateObj = Module.EmbeddedObjects.FirstOrDefault(obj => (obj.ClassEnum & (~ObjectClass.INV_OBJ_ID)) == LEALObject.NormalizeClass(ObjectClass.GUI_USER_INTERFACE));
            validateObj ??= Module.EmbeddedObjects.FirstOrDefault(obj => (obj.ClassEnum & (~ObjectClass.INV_OBJ_ID)) == LEALObject.NormalizeClass(ObjectClass.GUI_WORK_CELL_INTERFACE));

            return validateObj;
        }

#endregion



        /// <summary>
        /// Gives every firmware its target address and size. A configured address wins, with the
        /// size taken from the file length. Next come the module's flash records, keyed by file
        /// type id. Files other than the QA tool then fall back to the connection's defaults, with
        /// fixed values for two hardware families. A QA-tool file with neither of the first two
        /// asks the operator; a no stops the update, and a yes leaves the not-existing markers.
        /// Reading the records is tried three times.
        /// </summary>
        private bool UpdateFirmwareAddressAndSize()
        {
            bool isOk;
            Dictionary<int, PrivitixFirmwareFlashRecord> recs = null;

            int retries = 3;
            while (retries-- > 0)
            {
                try
                {
                    recs = Module.ReadFirmwareFlashRecords(moduleUpdater.SystemConnect.LEALConnection);
                }
                catch (ArcLinkError ate)
                {
                    // ACTION_NOT_FOUND switches a module that is not in bootstrap into bootstrap
                    // with its heartbeat off and waits for it to remap before the next try.
                    if (ate.error == ErrorCode.ACTION_NOT_FOUND)
                    {
                        if (!moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                        {
                            moduleUpdater.SystemConnect.SetModuleHeartBeatEnabled(Module.ModuleId, false);
                            moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, true);

                            WaitForModuleBackOnline();
                        }
                    }
                    else
                    {
                        // Other errors wait 5 s and are rethrown on the last try.
                        if(retries == 0)
                        {
                            throw;                   
                        }
                        Thread.Sleep(5000);
                    }
                    continue;
                }
                break;
            }

            foreach (var fw in FirmwareList)
            {
                // USB .SWU files are copied to a drive, so they get no address.
                if (usesUSB && fw.FileName.ToUpper().EndsWith(".SWU"))
                {
                    continue;
                }

                // For example, a configured file of 0x8000 bytes gets size 0x8000 at its
                // configured address.
                if (fw.InitAddress != PrivitixFirmware.NonExistAddressAndSize)
                {
                    fw.UpdateAddressAndSize(fw.InitAddress, (uint)new System.IO.FileInfo(fw.FileName).Length);
                }
                else if (recs != null && (0 < recs.Count) && recs.ContainsKey(fw.FirmwareFileTypeId))
                {
                    fw.UpdateAddressAndSize(recs[fw.FirmwareFileTypeId].Address, recs[fw.FirmwareFileTypeId].Size);
                }
                else if (fw.FirmwareFileType != FirmwareFileType.FFT_QA_TOOL)
                {
                    // Both values start as the not-existing marker, so a default lookup that finds
                    // nothing leaves the marker in place.
                    uint addr = PrivitixFirmware.NonExistAddressAndSize;
                    uint size = PrivitixFirmware.NonExistAddressAndSize;

                    moduleUpdater.SystemConnect.LEALConnection.GetDefaultAddressAndSize(
                            Module.ModuleId, fw.FirmwareFileType, ref addr, ref size);

                    // Hardware revisions starting "G11514-" or "G10775-" replace the defaults with
                    // the fixed values below for the listed file types; other file types keep the
                    // defaults.
                    if ((Module.HardwareRevision.StartsWith("G11514-")) || (Module.HardwareRevision.StartsWith("G10775-")))
                    {
                        switch (fw.FirmwareFileType)
                        {
                            case FirmwareFileType.LCS_FIRMWARE_FILE_BOOT_REC:
                                addr = 0x37A000;
                                size = 0x010000;
                                break;
                            case FirmwareFileType.LCS_FIRMWARE_FILE_APPLICATION_IMAGE:
                                addr = 0x080000;
                                size = 0x030000;
                                break;
                            case FirmwareFileType.LCS_FIRMWARE_FILE_WELDSET_APP:
                                addr = 0x09A000;
                                size = 0x048000;
                                break;
                            case FirmwareFileType.LCS_FIRMWARE_FILE_WEB_INTERFACE:
                                addr = 0xD0000000;
                                size = 0x00060000;
                                break;
                            case FirmwareFileType.LCS_FIRMWARE_FILE_PRU_IMAGE:
                                addr = 0xD0FC8000;
                                size = 0x00005A00;
                                break;
                            case FirmwareFileType.LCS_FIRMWARE_FILE_PK_PRU_IMAGE:
                                addr = 0x000C0000;
                                size = 0x00020000;
                                break;
                            case FirmwareFileType.LCS_FIRMWARE_FILE_CO_PROC_IMAGE:
                                addr = 0x000E0000;
                                size = 0x00040000;
                                break;
                            default:
                                break;
                        }
                    }


                    // Stores whatever resulted, possibly still the marker, which
                    // TransferToTargetModuleAsync later rejects.
                    fw.UpdateAddressAndSize(addr, size);
                }
                else
                {
                    PrivitixLogger.ErrorWithResponse("Updating Module", "UpdateFirmwareAddressAndSize could not decide on the file address for firmware id: "
                        + fw.FirmwareFileTypeId.ToString(), "This may cause the system only be partially updated, do you still want to continue?", out isOk);

                    if (!isOk)
                    {
                        UpdateProgressStatus = SystemUpdateStatus.Stopped;
                        return false;
                    }

                    fw.UpdateAddressAndSize(PrivitixFirmware.NonExistAddressAndSize, PrivitixFirmware.NonExistAddressAndSize);
                }
            }

            return true;
        }

        /// <summary>
        /// Copies every flagged .SWU file to the folder and clears its flag. Before each copy it
        /// deletes files in the folder that start with the part of the name before the first '-'.
        /// It builds a report listing each file and the interface it updates. Returns false only
        /// when the first two characters of the path, taken as a drive root, do not exist.
        /// </summary>
        public bool CopyAllSWUFilesToDrive(string fullPathName, PrivitixFirmware[] firmwares, out string fileList)
        {
            fileList = string.Empty;

            if (!Directory.Exists(fullPathName.Substring(0, 2)))
            {
                return false;
            }

            StringBuilder sb = new StringBuilder("File(s) saved to USB drive (" + fullPathName + ")");
            string updates = "module";

            sb.Append(":");
            foreach (PrivitixFirmware newImage in firmwares)
            {
                if (newImage != null && newImage.CheckFlag && File.Exists(newImage.FileName) && newImage.FileName.ToUpper().EndsWith(".SWU"))
                {
                    string fileName = Path.GetFileName(newImage.FileName);
                    string path = Path.Combine(fullPathName, fileName);
                    // For example, a file named ABC-2.swu has the base ABC, so files starting with
                    // ABC are deleted before the copy.
                    string base_SW = fileName.Split('-')[0];

                    DeleteExistingSWUFiles(fullPathName, base_SW);

                    File.Copy(newImage.FileName, path, true);
                    newImage.CheckFlag = false;

                    sb.Append(Environment.NewLine);
                    sb.Append(fileName + ": ");

                    if (!File.Exists(path))
                    {
                        sb.Append("Failed to copy to " + fullPathName);
                    }
                    else
                    {
                        // The label keeps the last matched interface name, and "module" when no
                        // name matched.
                        if (fileName.ToUpper().StartsWith("S33492"))
                        {
                            updates = "PipeFab UI";
                        }
                        else if (fileName.ToUpper().StartsWith("S33495"))
                        {
                            updates = "PipeFab remote UI";
                        }
                        else if (fileName.ToUpper().StartsWith("S33764"))
                        {
                            updates = "300C UI";
                        }

                        sb.Append(updates);
                    }
                }
            }
            // The report is logged and also returned for display to the operator.
            PrivitixLogger.Info("Updating " + updates, sb.ToString());
            fileList = sb.ToString();
            return true;
        }

        /// <summary>
        /// Any error is logged and stops further deletes without failing the copy.
        /// </summary>
        private void DeleteExistingSWUFiles(string path, string baseSW)
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(path, baseSW + "*"))
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Error("Updating Module", ex.Message);
            }
        }

        /// <summary>
        /// The work of the Preparing step. It checks that a configuration exists, orders the files,
        /// and backs up a custom weld set on a controller before one is installed. It puts a PFC
        /// into true bootstrap or takes a WIFI module out of bootstrap, and prepares the firmwares.
        /// Then it either copies the USB files, or creates the FTP or HTTP manager, resolves
        /// addresses and hooks link progress. Returning false fails the step, and Update retries
        /// it.
        /// </summary>
        private bool PrepareModuleForUpdate()
        {
            if (moduleUpdater == null || Module == null)
            {
                PrivitixLogger.Error("Updating Module", "Invalid module.");
                return false;
            }

            // Make sure there's a configuration available for this module/SSN
            if (Module.ConfigRecord?.SfPage?.Firmwares == null || Module.ConfigRecord.SfPage.Firmwares.Length == 0)
            {
                PrivitixLogger.Warn("Updating Module", $"No configuration found for module (SSN {Module.SiliconSerialNum}).");
                return false;
            }

            Module.CheckModuleClass();
            // Must run before PrepareFirmwares, which works on the list this fills.
            ArrangeFirmwareFileSequence();

            StringBuilder sb = new StringBuilder("Module " + Module.ModuleInfoShortString + " update starts with objects:");

            foreach (LEALObject emb in Module.EmbeddedObjects)
            {
                sb.Append("  " + emb.ClassEnum.ToString());
            }

            PrivitixLogger.Info("Updater Module", "StartSystemModuleUpdate " + sb?.ToString());

            // Weld sets are backed up only on a controller and only when a custom weld set is
            // going to be installed.
            if (Module.IsController)
            { 
                // test file is available
                bool haveWeldSetFiles = false; ;
                foreach (PrivitixFirmware firm in FirmwareList)
                {
                    if ((firm.FirmwareFileType == FirmwareFileType.LCS_FIRMWARE_FILE_CUSTOM_WELDSET_COMBINED) &&
                        (firm.InstallFile))
                    {
                        haveWeldSetFiles = true;
                        break;
                    }
                }

                if (haveWeldSetFiles)
                {
                    // We do our own factory weldset backup for weldset wante to ensure there
                    // is a backup called USER file. We only want this if the user wants
                    // to install a weldset file and does not already have a USER weldset file.  
                    if (!moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                    {
                        // The machine's weld sets are read first; a failed read fails preparation.
                        var backupRestoreModel = new BackupRestoreModel(moduleUpdater.SystemConnect);

                        if (!backupRestoreModel.ReadWeldSets())
                        {
                            PrivitixLogger.Error("Updating Module", "Failed to read the weldsets for " + Module.SiliconSerialNum);
                            return false;
                        }

                        // A backup is made only when there is a user weld set to back up, and a
                        // failed backup fails preparation.
                        if (backupRestoreModel.CanBackupWeldSetUser)
                        {
                            var backedUpCustomWeldSet = backupRestoreModel.BackupCustomWeldSet(null, null);
                            PrivitixLogger.Debug("Updating Module", "Backing up a custom weld set (" + backupRestoreModel.WeldSetUser.FileName + ") is " + (backedUpCustomWeldSet ? "successful" : "failed"));

                            // Only if the backup isn't successful, then stop this method.
                            if (!backedUpCustomWeldSet)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            PrivitixLogger.Debug("Updating Module", "There is no custom weld set to be backed up");
                        }
                    }
                    else
                    {
                        // In bootstrap the weld sets cannot be checked, so preparation continues
                        // without a backup.
                        PrivitixLogger.Warn("Updating Module", "Module " + Module.SiliconSerialNum + " is in bootstrap, cannot determine if it needs backing up user weld set, continue since it asked user before");
                    }
                }
            }

            // The mode switches below run only on the first attempt of the step, while actionTaken
            // is still false.
            if (Module.IsPFC && !actionTaken)
            {
                try
                {
                    // Without a system controller, the PFC is put into bootstrap whatever its
                    // current state.
                    if (moduleUpdater.SystemConnect == null || moduleUpdater.SystemConnect.SystemControllerId < 0)
                    {
                        PrivitixLogger.Error("Updating Module", "PrepareModuleForUpdate is setting the PFC to BootStrap");
                        moduleUpdater.SystemConnect?.SetModuleBootstrap(Module.ModuleId, true);
                    }

                    if (moduleUpdater.SystemConnect != null && !moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                    {
                        PrivitixLogger.Info("Updating Module", "PrepareModuleForUpdate is setting the PFC to BootStrap");
                        moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, true);
                    }

                    // True bootstrap is a separate PFC attribute, and a failed read ends
                    // preparation.
                    if (!moduleUpdater.SystemConnect.ReadBooleanAttribute(
                        Module.ModuleId, Attributes.PFC.PFC_WC_ATTR_TRUE_BOOTSTRAP, out var bBootstrap, true))
                    {
                        PrivitixLogger.Error("Updating Module", "PrepareModuleForUpdate failed at reading TrueBootstrap, stop transferring it");
                        return false;
                    }

                    // Returns false after writing the attribute. On the retry actionTaken is set,
                    // so this block is skipped and preparation goes on.
                    if (!bBootstrap)
                    {
                        PrivitixLogger.Info("Updating Module", "PrepareModuleForUpdate is setting the PFC to TrueBootStrap");
                        if (!moduleUpdater.SystemConnect.WriteBooleanAttribute(
                             Module.ModuleId, Attributes.PFC.PFC_WC_ATTR_TRUE_BOOTSTRAP, true, true))
                        {
                            PrivitixLogger.Error("Updating Module", "PrepareModuleForUpdate failed at writing TrueBootstrap to true");
                        }

                        return false;
                    }
                }
                catch (Exception ex)
                {
                    PrivitixLogger.Exception("Updating Module", "PrepareModuleForUpdate failed at setting the PFC to bootstrap: ", ex);
                    return false;
                }
            }
            else if (Module.IsWIFI && !actionTaken)
            {
                // A WIFI module found in bootstrap is switched out of it, and any error from the
                // switch is ignored.
                if (moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                {
                    PrivitixLogger.Info("Updating Module", "PrepareModuleForUpdate's setting WIFI to MAIN for update");
#pragma warning disable CA1031 // Do not catch general exception types
                    try
                    {
                        moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false);
                    }
                    catch
                    {

                    }
#pragma warning restore CA1031 // Do not catch general exception types
                }
            }

            PrepareFirmwares();

            // A USB update not started from a USB drive copies its files now and ends preparation
            // here, without a transfer manager or addresses.
            if (usesUSB && !startedFromUSB)
            {
                return PrepareUSBDriveForUpdate();
            }

            // FTP takes precedence when files use both FTP and HTTP.
            if ( FirmwareList.Any(f => f.FTPTransfer) )                              
            {
                fileTransferManager = new FTPManager(moduleUpdater.SystemConnect);
            }
            else if ( usesHTTP )
            {
                fileTransferManager = new HTTPManager(moduleUpdater.SystemConnect, Module, moduleUpdater.UpdateAccess, FirmwareList.Any(f => f.HTTPProxyRequired));
            }

            UpdateFirmwareAddressAndSize();

            if (moduleUpdater.SystemConnect != null)
            {
                // Removing the handler first keeps one subscription across repeated Preparing
                // runs.
                moduleUpdater.SystemConnect.LEALConnection.OnSendFileProgress -= new LEAL_Connection.SendFileProgressHandler(SendFileProgressHandler);
                moduleUpdater.SystemConnect.LEALConnection.OnSendFileProgress += new LEAL_Connection.SendFileProgressHandler(SendFileProgressHandler);
            }

            return true;
        }

        /// <summary>
        /// Copies the .SWU files to a drive the operator picks, or only notifies the view when
        /// copying is skipped. Without any .SWU file it jumps to Finishing and returns false. When
        /// no drive, or a missing drive, is picked it jumps to Finishing but still returns true.
        /// </summary>
        private bool PrepareUSBDriveForUpdate()
        {            
            var updateFiles = Module.ConfigRecord.SfPage.Firmwares.FirstOrDefault(fw => fw.FileName.ToUpper().EndsWith(".SWU"));

            // the rest will have no relavance if there is no file to copy.
            if(updateFiles == null)
            {
                UpdateStep = UpdateStepEnum.Finishing;
                return false;
            }

            var usbDrive = moduleUpdater.NotifyViewModelToPromptForUSBDriveLocal();

            if (moduleUpdater.SkipCopyFirmwareToUSB)
            {
                moduleUpdater.NotifyViewModelToPromptUSBDriveUI("");
            }
            else if (String.IsNullOrEmpty(usbDrive))
            {
                PrivitixLogger.Error("Updater Module", "Elected not to copy files to an USB");
                UpdateStep = UpdateStepEnum.Finishing;
            }
            else if (!Directory.Exists(usbDrive))
            {
                PrivitixLogger.Error("Updater Module", "Selected a USB drive which does not exist");
                UpdateStep = UpdateStepEnum.Finishing;
            }
            else if (CopyAllSWUFilesToDrive(usbDrive, Module.ConfigRecord.SfPage.Firmwares, out string fileList))
            {
                moduleUpdater.NotifyViewModelToPromptUSBDriveUI(fileList);
            }

            // Progress shows as complete once the copy decision is made, whatever it was.
            DownloadedPercentage = 100;
            return true;
        }

        /// <summary>
        /// Takes the first flagged file as CurrentFile and puts the module in the mode that file
        /// needs. A PFC is left as it is. WIFI modules and FTP or HTTP updates are taken out of
        /// bootstrap. Other modules are switched to bootstrap or application to match the file's
        /// UpdateInBoot, with the heartbeat disabled before entering bootstrap, and the method
        /// waits for the link to drop after a switch.
        /// </summary>
        private void ExecutePreTransfer()
        {
            CurrentFile = FirmwareList.FirstOrDefault(fw => fw.CheckFlag);
            if (CurrentFile == null)
            {
                return;
            }

            PrivitixLogger.Info("Updating Module", "Prepare to transfer " + CurrentFile.FirmwareFileTypeString + " file.");

            if (Module.IsPFC)
            {
                PrivitixLogger.Info("Updating Module", "ExecutePreTransfer does nothing for PFC board, assumed its in true bootstrap");
                return;
            }

            if(Module.IsWIFI ||  usesFTP || usesHTTP)
            {
                if (moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                {
                    PrivitixLogger.Info("Updating Module", "ExecutePreTransfer BootCode's setting WIFI to MAIN for update");
                    moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false);
                }
            }
            else
            {
                PrivitixLogger.Info("Updating Module", $"ExecutePreTransfer UpdateInBoot: {CurrentFile.UpdateInBoot}");

                // Only a real change of mode triggers the switch and the wait, so a module already
                // in the right mode is not restarted.
                var inBootstrap = moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId);

                if (!inBootstrap && CurrentFile.UpdateInBoot)
                {
                    moduleUpdater.SystemConnect.SetModuleHeartBeatEnabled(Module.ModuleId, false);
                }

                if (inBootstrap != CurrentFile.UpdateInBoot)
                {
                    moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, CurrentFile.UpdateInBoot);
                    moduleUpdater.SystemConnect.WaitForSystemToDisconnect(moduleUpdater.SystemConnect.CancelUpdateToken, 10);
                }
            }
        }

        /// <summary>
        /// Restarts the module after a file flagged RequireReset, but never for a PFC or WIFI
        /// module. A controller whose weld-set format changed leaves bootstrap and resets the whole
        /// system. On link transfers, any other module either leaves bootstrap and waits for the
        /// link to drop (120 for an EV charger, 10 otherwise) or gets a cold reset through its
        /// attribute.
        /// </summary>
        private void ExecutePostTransfer()
        {
            if (CurrentFile == null || !CurrentFile.RequireReset)
            {
                return;
            }

            if (Module.IsPFC)
            {
                PrivitixLogger.Info("Updating Module", "ExecutePostTransfer does nothing for PFC board");
                return;
            }

            if (Module.IsWIFI)
            {
                PrivitixLogger.Info("Updating Module", "ExecutePostTransfer does nothing for WIFI board");
                return;
            }

            if (Module.IsController && _weldSetChanged)
            {
                if (moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                {
                    PrivitixLogger.Info("Updating Module", $"ExecutePostTransfer taking module {Module.ModuleId} out of bootstrap");

                    moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false);
                    // Pauses 5 s after leaving bootstrap before the system reset.
                    Thread.Sleep(5000);
                }

                try
                {
                    PrivitixLogger.Info("Updating Module", "ExecutePostTransfer: Resetting the System due to weld set upgrade");
                    // Errors from the system reset are ignored, and a fixed 2 s pause follows.
                    moduleUpdater.SystemConnect.LEALConnection.ResetSystem(15);
                }
                catch
                {

                }

                Thread.Sleep(2000);
            }
            else if (!usesFTP && !usesHTTP)
            {
                if (moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                {
                    PrivitixLogger.Info("Updating Module", $"ExecutePostTransfer taking module {Module.ModuleId} out of bootstrap");
                    moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false);

                    if (moduleUpdater.IsEVCharger)
                    {
                        moduleUpdater.SystemConnect.WaitForSystemToDisconnect(moduleUpdater.SystemConnect.CancelUpdateToken, 120);
                    }
                    else
                    {
                        moduleUpdater.SystemConnect.WaitForSystemToDisconnect(moduleUpdater.SystemConnect.CancelUpdateToken, 10);
                    }

                }
                else
                {
                    PrivitixLogger.Info("Updating Module", $"ExecutePostTransfer resetting module {Module.ModuleId}");
                    moduleUpdater.SystemConnect.WriteBooleanAttribute(Module.ModuleId, Attributes.General.LCS_MOD_COLD_RESET_ATTR, true, true);
                }
            }
        }

        /// <summary>
        /// Ends transfer mode. A WIFI module on a link transfer is told to program its image; every
        /// other module leaves bootstrap if it is still there.
        /// </summary>
        private void FinishFirmwareTransfer()
        {
            if (Module.IsWIFI && !usesFTP && !usesHTTP)
            {
                PrivitixLogger.Debug("Updating Module", "FinishFirmwareTransfer setting WIFI's ProgramImage");
                moduleUpdater.SystemConnect.SetProgramImage(Module.ModuleId);
            }
            else
            {
                if (moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                {
                    PrivitixLogger.Debug("Updating Module", "FinishFirmwareTransfer taking module out of bootstrap");
                    moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false);
                }
            }
        }

        /// <summary>
        /// Polls once a second until the updater sees the module mapped, the token is cancelled, or
        /// the limit passes. The limit is the current file's TimeOut in seconds when set, otherwise
        /// maxRebootWaitMiliSeconds but at least 60000 ms; for example, TimeOut 45 waits 45000 ms,
        /// and a 30 s reboot limit waits 60000 ms. On failure it sets failedRetries to maxRetries
        /// so that Update prompts next. It always clears MappingInProgress.
        /// </summary>
        public bool WaitForModuleBackOnline()
        {
            var mapped = false;
#pragma warning disable CA2254 // Template should be a static expression
            if (CurrentFile != null && CurrentFile.TimeOut != 0)
            {
                PrivitixLogger.Debug("Updating Module", $"WaitForModuleBackOnline, Current File Timeout(s): {CurrentFile?.TimeOut}");
            }
#pragma warning restore CA2254 // Template should be a static expression

            var maxWaitMiliSeconds = CurrentFile != null && CurrentFile.TimeOut > 0 ? (CurrentFile.TimeOut * 1000) : Math.Max(maxRebootWaitMiliSeconds, 60000);

            Stopwatch timer = new Stopwatch();
            timer.Restart();
            bool waitMessage = true;

            while (timer.ElapsedMilliseconds < maxWaitMiliSeconds)
            {
                try
                {
                    // A cancel ends the wait with the canceled status and an unmapped result.
                    if (cancelProcessTokenSource != null)
                    {
                        if (cancelProcessTokenSource.Token.IsCancellationRequested)
                        {
                            UpdateProgressStatus = SystemUpdateStatus.Cancelled;
                            break;
                        }
                    }

                    if (moduleUpdater.IsModuleMapped(Module))
                    {
                        mapped = true;
                        break;
                    }
                }
                catch (ModuleUpdaterUserCancelException ex)
                {
                    PrivitixLogger.Exception("Updating Module", "WaitForModuleBackOnline exception - ModuleUpdaterUserCancelException: ", ex);
                    break;
                }
                catch (ModuleUpdaterSystemStopException ex)
                {
                    PrivitixLogger.Exception("Updating Module", "WaitForModuleBackOnline exception- ModuleUpdaterSystemStopException: ", ex);
                    break;
                }
                catch (Exception ex)
                {
                    PrivitixLogger.Exception("Updating Module", "WaitForModuleBackOnline caused an exception: ", ex);
                }

                // Waiting progress advances only for link transfers. Its status checks can throw
                // out of this loop, because this call sits outside the try.
                if (CurrentFile == null || (CurrentFile != null && !CurrentFile.FTPTransfer && !CurrentFile.HTTPTransfer))
                {
                    UpdateWaitingProgress(WaitingProgress + 1);
                }

                if (waitMessage)
                {
                    PrivitixLogger.Info("Updating Module", $"WaitForModuleBackOnline: Waiting for module to remap ({maxWaitMiliSeconds} ms).");
                    waitMessage = false;
                }

                Thread.Sleep(1000);
            }

            timer.Stop();

            if (!waitMessage)
            {
                PrivitixLogger.Debug("Updating Module", "WaitForModuleBackOnline: Module is " + (mapped ? "mapped" : "not mapped"));
            }

            moduleUpdater.SystemConnect.MappingInProgress = false;

            if (!mapped)
            {
                // Pushes Update straight to the operator prompt when the failed wait makes the
                // step fail.
                failedRetries = maxRetries;
            }

            PrivitixLogger.Info("Updating Module", "WaitForModuleBackOnline: Module is " + (mapped ? "mapped" : "not mapped"));
            return mapped;
        }

        /// <summary>
        /// Progress callback from the link and from the transfer managers. It stores the truncated
        /// percent on the file and in DownloadedPercentage when the value changes. A canceled or
        /// stopped update throws from here, which aborts the transfer that made the callback.
        /// </summary>
        private bool SendFileProgressHandler(double percent)
        {
            if (UpdateProgressStatus == SystemUpdateStatus.Cancelled)
            {
                // The reached percent is kept before throwing, so the display shows where the
                // cancel happened.
                CurrentFile.KeepCount = (int)percent;
                CurrentFile.FirmwareInfo.SetKeepCount((int)percent);
                DownloadedPercentage = CurrentFile.KeepCount;
                throw new ModuleUpdaterUserCancelException();
            }

            if (UpdateProgressStatus == SystemUpdateStatus.Stopped)
            {
                throw new ModuleUpdaterSystemStopException();
            }

            if (CurrentFile != null && (CurrentFile.KeepCount != (int)percent))
            {
                CurrentFile.KeepCount = (int)percent;
                CurrentFile.FirmwareInfo.SetKeepCount((int)percent);
                DownloadedPercentage = CurrentFile.KeepCount;
            }

            return true;
        }

        /// <summary>
        /// Performs the current step once and reports success, and Update decides whether to retry
        /// or advance. It first checks the step conditions, then waits for the module to be mapped;
        /// a failed wait ends the step unless the action was already taken. In step mode it pauses
        /// until ProceedWithStep. failedBeforeAction marks failures that happened before the step's
        /// action, so a retry performs the action again.
        /// </summary>
        private async Task<bool> HandleUpdateStepAsync()
        {
            var updateSuccess = true;
            var updateStep = UpdateStep;

            bool failedBeforeAction = false;
            try
            {
                if (!StepConditionsAreValid(updateStep))
                {
                    return false;
                }

                // May have been taken out of bootstrap or waiting for user to accept a weldset file.
                PrivitixLogger.Debug("Verify module is ready to go ...");
                if (!WaitForModuleBackOnline() && !actionTaken) // SystemConnect `IsModuleMapped` does not register PIM in bootstrap but responds to CLI so
                {
                    PrivitixLogger.Error("Updating Module", "Module " + Module.SiliconSerialNum + " is not on line at step " + updateStep.ToString());
                    return false;
                }

                // Step mode pauses before every step until the operator proceeds or the update is
                // cancelled.
                if (moduleUpdater.StepMode)
                {
                    WaitOnStep = true;
                    while (WaitOnStep)
                    {
                        await Task.Delay(1000);
                        if (cancelProcessTokenSource.Token.IsCancellationRequested)
                        {
                            break;
                        }
                    }
                }
                PrivitixLogger.Debug($"Perform update step {updateStep}...");

                switch (updateStep)
                {
                    case UpdateStepEnum.Preparing:
                        {
                            // Loads the module's embedded objects afresh; finding none fails
                            // before the action.
                            var embs =  moduleUpdater.SystemConnect.GetSSNObjectList(Module.SiliconSerialNum);

                            if (embs != null && embs.Count > 0)
                            {
                                Module.SetEmbeddedObjects(embs);
                            }
                            else
                            {
                                updateSuccess = false;
                            }

                            if (updateSuccess)
                            {
                                updateSuccess = PrepareModuleForUpdate();
                            }
                            else
                            {
                                failedBeforeAction = true;
                            }

                            break;
                        }
                    case UpdateStepEnum.PreTransferringBootCode:
                        {
                            if (!actionTaken)
                            {
                                ExecutePreTransfer();
                            }

                            // The boot-code pre-step reports success from the wait alone.
                            updateSuccess = WaitForModuleBackOnline();
                            UpdateWaitingProgress(100);

                            UpdateStepCompleted?.Invoke(this, updateStep);
                            break;
                        }
                    case UpdateStepEnum.TransferringBootCode:
                        {
                            // Without a current file there is nothing to send, and the step counts
                            // as successful.
                            if (CurrentFile == null)
                            {
                                break;
                            }

                            updateSuccess = await TransferFirmwareFileAsync();
                            break;
                        }
                    case UpdateStepEnum.PostTransferringBootCode:
                        {
                            if (!actionTaken)
                            {
                                ExecutePostTransfer();
                            }

                            updateSuccess = WaitForModuleBackOnline();

                            if (!updateSuccess)
                            {
                                break;
                            }

                            // After boot code the heartbeat stays off, and addresses are resolved
                            // again from the module as it is now.
                            moduleUpdater.SystemConnect.SetModuleHeartBeatEnabled(Module.ModuleId, false);

                            UpdateWaitingProgress(100);
                            CurrentFile = null;

                            updateSuccess = UpdateFirmwareAddressAndSize();
                            
                            UpdateStepCompleted?.Invoke(this, updateStep);

                            break;
                        }
                    case UpdateStepEnum.PreTransferring:
                        {
                            if (!actionTaken)
                            {
                                ExecutePreTransfer();
                            }

                            updateSuccess = WaitForModuleBackOnline();

                            if (!updateSuccess)
                            {
                                break;
                            }

                            UpdateWaitingProgress(100);

                            UpdateStepCompleted?.Invoke(this, updateStep);
                            break;
                        }
                    case UpdateStepEnum.Transferring:
                        {
                            if (CurrentFile == null)
                            {
                                break;
                            }

                            updateSuccess = await TransferFirmwareFileAsync();
                            break;
                        }
                    case UpdateStepEnum.PostTransferring:
                        {
                            if (!actionTaken)
                            {
                                ExecutePostTransfer();
                            }

                            // Only link transfers of files that need a reset wait here, and
                            // CurrentFile must still be set at this point.
                            if (!usesFTP && !usesHTTP && CurrentFile.RequireReset)
                            {
                                updateSuccess = WaitForModuleBackOnline();
                            }

                            if (!updateSuccess)
                            {
                                break;
                            }

                            UpdateWaitingProgress(100);
                            CurrentFile = null;

                            UpdateStepCompleted?.Invoke(this, updateStep);
                            break;
                        }
                    case UpdateStepEnum.DoneTransferring:
                        {
                            if (!actionTaken)
                            {
                                FinishFirmwareTransfer();
                            }
                            // An EV charger is first given up to 150 to drop its link before the
                            // wait.
                            if (moduleUpdater.IsEVCharger)
                                moduleUpdater.SystemConnect.WaitForSystemToDisconnect(moduleUpdater.SystemConnect.CancelUpdateToken, 150);
                            bool mapped = WaitForModuleBackOnline();
                            bool actuallyStuck = true;    // assume still stuck

                            if (mapped)
                            {
                                actuallyStuck = moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId);
                            }
                            if (actuallyStuck)
                            {
                                PrivitixLogger.Info("Updating Module", "DoneTransferring is still in bootstrap");
                                UpdateWaitingProgress(WaitingProgress + 1);
                                UpdateStepCompleted?.Invoke(this, updateStep);
                            }

                            // DoneTransferring succeeds only when the module is mapped and out of
                            // bootstrap; otherwise it is retried.
                            updateSuccess = mapped && !actuallyStuck;
                            break;
                        }
                    case UpdateStepEnum.EEInitializing:
                        {
                            // The object list is refreshed first, and a failed refresh fails
                            // before the action.
                            updateSuccess = moduleUpdater.SystemConnect.UpdateSSNObjectList(Module);

                            if (updateSuccess)
                            {
                                // On a retry the attribute values are not written again.
                                updateSuccess = actionTaken || await InitEEAttributes();
                            }
                            else
                            {
                                failedBeforeAction = true;
                            }

                            if (updateSuccess)
                            {
                                updateSuccess = WaitForModuleBackOnline();
                            }
                            else
                            {
                                failedBeforeAction = true;
                            }

                            if (updateSuccess)
                            {
                                // A module still in bootstrap after initialization fails the step.
                                updateSuccess = !moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId);
                            }

                            // Licences are renewed only with factory access, on a controller that
                            // is not an EV charger.
                            if (updateSuccess && moduleUpdater.UpdateAccess == TorreNixAccess.Factory &&
                               Module.IsController && !moduleUpdater.SystemConnect.IsEVCharger())
                            {
                                updateSuccess = TryInitializeLicenseKey();
                            }

                            if (!updateSuccess)
                            {
                                break;
                            }

                            UpdateWaitingProgress(100);

                            UpdateStepCompleted?.Invoke(this, updateStep);
                            break;
                        }
                    case UpdateStepEnum.Validating:
                        {
                            updateSuccess = moduleUpdater.SystemConnect.UpdateSSNObjectList(Module);

                            // Without a validation set the step succeeds after the object refresh.
                            if (updateSuccess && ValidationRequired())
                            {
                                updateSuccess = await ValidateUpdate(Module.ConfigRecord.Validate.ConfigSet);
                            }
                            else
                            {
                                failedBeforeAction = true;
                            }

                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("Updating Module", "HandleUpdateStep failed due to exception: ", ex);
                return false;
            }

            // A failure before the action leaves actionTaken false, so the retry performs the
            // action; any other outcome counts the action as done. An exception returns before
            // this line and keeps the earlier value.
            actionTaken = !failedBeforeAction;

            return updateSuccess;
        }

        /// <summary>
        /// A canceled update marks the action as taken and fails. A lost link while an FTP or HTTP
        /// file is current fails without reconnecting. A USB update about to validate reconnects
        /// first when the link is down, waiting up to 60 for the system and bus.
        /// </summary>
        private bool StepConditionsAreValid(UpdateStepEnum updateStep)
        {
            if (UpdateProgressStatus == SystemUpdateStatus.Cancelled)
            {
                actionTaken = true;
                return false;
            }

            if (!moduleUpdater.SystemConnect.LEALConnection.Connected && CurrentFile != null)
            {
                if (CurrentFile.FTPTransfer || CurrentFile.HTTPTransfer)
                {
                    return false;
                }
            }

            // May be a Pipefab/flash-mate that is going into the device
            if (usesUSB)
            {
                if (updateStep == UpdateStepEnum.Validating)
                {
                    if (!moduleUpdater.SystemConnect.LEALConnection.Connected)
                    {
                        PrivitixLogger.Info("Updating Module", "HandleUpdateProcess: Reset Connection after Pipefab/300CGUI update");
                        moduleUpdater.SystemConnect.ResetConnection();
                        Thread.Sleep(1000);
                        moduleUpdater.SystemConnect.WaitForSystemConnectedAndBusAvailable(60);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Releases the step-mode pause in HandleUpdateStepAsync.
        /// </summary>
        public void ProceedWithStep()
        {
            WaitOnStep = false;
        }

        /// <summary>
        /// Constants for actions on the machine link. SetLicense and the licence methods use the
        /// request size, the result codes, the licence attribute ids and the flags.
        /// </summary>
        private static class ALTCPDefs
        {
            #region ProcessCommandDefs
            public const int ACT_RECOG_ID = 0;
            public const int ACT_ASSIGN_NADDR_ID = 1;
            public const int ACT_ADD_GADDR_ID = 5;
            public const int ACT_REMOVE_GADDR_ID = 6;
            public const int ACT_GET_STATE_DEFAULTS_ID = 7;
            public const int ACT_ATTR_SEARCH_ID = 8;
            public const int ACT_XREF_ID = 9;
            public const int ACT_CONFIG_SEARCH_ID = 10;
            public const int ACT_CREATE_EVENT_ID = 11;
            public const int ACT_CREATE_BLKEVENT_ID = 12;
            public const int ACT_REMOVE_EVENT_ID = 13;
            public const int ACT_REMOVE_BLKEVENT_ID = 14;
            public const int ACT_GET_NEXT_GADDR_ID = 15;
            public const int ACT_GET_NEXT_BLOCKID_ID = 16;
            public const int ACT_NOOP_ID = 19;
            public const int ACT_CREATE_BLOCK_ID = 20;
            public const int ACT_READ_ENUM_STR_ID = 22;
            public const int ACT_FILE_OPEN_ID = 24;
            public const int ACT_FILE_DATA_ID = 25;
            public const int ACT_FILE_CLOSE_ID = 26;
            public const int ACT_RDMEM_ID = 27;
            public const int ACT_WTMEM_ID = 28;
            public const int ACT_SWITCH_SEQCONT_ID = 29;
            public const int ACT_SWITCH_EXTCONT_ID = 30;
            public const int ACT_REMOVE_BLOCK_ID = 31;
            public const int ACT_GET_CONTROLS_ID = 32;
            public const int ACT_OBJXREF_ID = 33;
            public const int ACT_GET_ATTRIB_SI_ID = 34;
            public const int ACT_READ_UNITS_STR_ID = 35;
            public const int ACT_READ_LOG_ID = 38;
            public const int ACT_DIAGNOSTICS_ID = 40;
            public const int ACT_LOCK_OBJ_SEMA = 41;
            public const int ACT_UNLOCK_OBJ_SEMA = 42;
            public const int ACT_GET_MODULE_ADDRS_ID = 44;
            public const int ACT_SAVE_ATTRIBUTES_TO_FLASH_ID = 54;
            public const int ACT_SET_CONTROLS_ID = 200;                                 // 0xC8 This one is obsoleted by Layers Effort
            public const int ACT_WC_WTBL_SEARCH_ID = 512;               //0x200
            public const int ACT_WC_READ_PROCEDURE_DATA_ID = 513;       //0x201
            public const int ACT_WC_READ_MODE_DATA_ID = 514;            //0x202
            public const int ACT_WC_READ_TRIM_INFO_ID = 515;            //0x203
            public const int ACT_WC_GET_TRIM_SCALED_ID = 516;           //0x204
            public const int ACT_WC_GET_TRIMS_UNSCALED_ID = 517;        //0x205
            public const int ACT_GET_WP_REL_SEQ_LIMS_ID = 519;          //0x207
            public const int ACT_WC_SET_CONTROL_VARIABLES_ID = 520;     //0x208
            public const int ACT_WC_CALCULATE_SYNWFS = 521;             //0x209
            public const int ACT_WC_SEND_MODE0_TO_FGEN_ID = 522;        //0x20A
            public const int ACT_WC_UPDATE_MODE_0_VARIABLES_ID = 523;   //0x20B
            public const int ACT_WC_GET_INDUCTANCE_TABLE = 527;         //0x20F
            public const int ACT_WC_GET_FLASH_ATTRS_ID = 530;           //0x212
            public const int ACT_WC_GET_FLASH_ATTRS_FORMAT_ID = 531;    //0x213
            public const int ACT_WC_READ_SYN_DATA_ID = 532;             //0x214
            public const int ACT_WC_READ_END_CYCLE_DATA_ID = 533;       //0x215
            public const int ACT_WC_SLAVE_ID = 534;                     //0x216
            public const int ACT_WC_READ_SYS_INTRFCE_ITEMS_ID = 535;    //0x217
            public const int ACT_WC_GET_EDS_DATA = 536;                 //0x218
            public const int ACT_WC_EDS_DATA_ID = 536;                  //0x218
            public const int ACT_WC_OUTPUT_DISABLE_ID = 537;            //0x219
            public const int ACT_WC_GET_AMPS_FOR_WP_ID = 538;           //0x21A
            public const int ACT_WC_GET_CATEGORY_NAME_ID = 541;         //0x21D
            public const int ACT_WC_GET_SYSTEM_TYPE_NAME_ID = 542;      //0x21E
            public const int ACT_WC_GET_MODES_IN_SYS_TYPE_ID = 543;     //0x21F
            public const int ACT_WC_GET_AUTO_VALUES = 544;              //0x220 
            public const int ACT_WC_SET_AUTO_ENABLE_ID = 545;           //0x221
            public const int ACT_WC_SET_TOUCH_RETRACT_ID = 546;         //0x222
            public const int ACT_WC_SET_LFP_DATA_ID = 547;              //0x223
            public const int ACT_WC_GET_TOUCH_RETRACT_ID = 548;         //0x224
            public const int ACT_WC_GET_LFP_DATA_ID = 549;              //0x225
            public const int ACT_WC_READ_PROCEDURE_DATA_EXT_ID = 550;   //0x226
            public const int ACT_WC_READ_PROC_DATA_SHORT_ID = 551;      //0x227
            public const int ACT_WC_GET_WIRE_TYPE_STR = 552;            //0x228
            public const int ACT_WC_AUTO_DATA_ID = 553;                 //0x229
            public const int ACT_WC_GET_RAMPING_DATA_ID = 554;          //0x22A
            public const int ACT_WC_SET_RAMPING_DATA_ID = 555;          //0x22B
            public const int ACT_WC_GET_MODE_SPECIFIERS_ID = 556;       //0x22C   
            public const int ACT_WC_WTBL_SEARCH_EXT_ID = 557;           //0x22D
            #region EEPROMLicenseFix
            public const int ACT_WC_SET_LICEXP_ID = 600;
            #endregion
            public const int ACT_WS_WRITE_VALUES_ID = 512;
            public const int ACT_WS_READ_VALUES_ID = 513;

            #endregion

            #region EEPROMLicenseFix
            /// <summary>
            /// The request is 16 bytes: two 2-byte fields followed by three 4-byte fields, the same
            /// offsets SetLicense writes.
            /// </summary>
            public const int ACT_WC_SET_LICEXP_RQ_SZ = 16;
            public const int ACT_WC_SET_LICEXP_MAXRS_SZ = 0;
            public const int ACT_WC_SET_LICEXP_RS_SZ = 0;

            public const short ACT_WC_SET_LICEXP_BAD_ID = 128;
            public const short ACT_WC_SET_LICEXP_TIME_LIM = 129;        // rejected because EXP date is before today's date that is supplied by you.
            public const short ACT_WC_SET_LICEXP_EXP_DATE = 130;        // Already Expired

            public const ushort ACT_WC_HF_AUTHORIZED_ATTR = 0x7E00;
            public const ushort ACT_WC_HF_LIC_DATE_ATTR = 0x7E02;
            public const ushort ACT_WC_HDT_AUTHORIZED_ATTR = 0x7E03;
            public const ushort ACT_WC_HDT_LIC_DATE_ATTR = 0x7E04;

            // ACT WCC Set Licenes defined types....flags can be used but they're optional
            public const ushort LICEXP_FLAGS_NORMAL_B = 0x0000;
            public const ushort LICEXP_FLAGS_DISTMR_B = 0x0001;
            public const ushort LICEXP_FLAGS_RESETRTC_B = 0x0002;   // sets rtc data from product
            public const ushort LICEXP_FLAGS_IGNORRTC_B = 0x0004;
            public const ushort LICEXP_FLAGS_FOREVER_B = 0x0008;
            public const ushort LICEXP_FLAGS_ALL_B = 0x0007;

            /// <summary>
            /// Sequential layout with Pack = 1 gives the same 16-byte order as the request: licID
            /// at 0, flags at 2, currentDate at 4, currentTime at 8 and expDate at 12.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            public struct ACT_WC_SET_LICEXP_RQ
            {
                public ushort licID;                // 0x7E00 HF, 0x7E03 HDT; ALTCPDefs.LicenseType.HF,HDT
                public ushort flags;
                public uint currentDate;
                public uint currentTime;
                public uint expDate;
            }

            /// <summary>
            /// Only Production lets SetHFLicense and SetHDTLicense send a request; every other
            /// period returns false.
            /// </summary>
            public enum LicensePeriod
            {
                Disable = 0,
                Demo = 1,
                Annual = 2,
                Production = 3,
                Unlimited = 4
            }

            public enum LicenseType
            {
                HyperFill = 0,
                HDT = 1
            }

            #endregion
        }
    }
}
