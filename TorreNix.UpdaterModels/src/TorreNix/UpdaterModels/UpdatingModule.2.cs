/*
 * Runs the firmware update of one module as a step state machine. Update loops: FindNextUpdateStep
 * advances UpdateStep, HandleUpdateStepAsync carries the step out, and retry counting, user
 * prompts and cancellation checks sit between passes. The Preparing step orders the firmware list,
 * picks the transport (ArcLink, USB, FTP or HTTP) and resolves flash addresses. The transfer steps
 * switch bootstrap mode, send each file still flagged in CheckFlag and wait for the module to come
 * back online. Later steps write and flash-save attributes, set licenses on factory controllers
 * and read attributes back to validate. Step and status live on the wrapped PrivitixUpdaterModule,
 * and actionTaken marks whether the current step's side effects already ran, so that retries skip
 * them.
 */
using LEAL;
using LEAL.ArcLink;
using LEAL.LEALObjects;
using SydeRen;
using DraveTec;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TorreNix.UpdaterModels
{
    public class UpdatingModule : INotifyPropertyChanged
    {
        #region PrivateVariables

        /// <summary>
        /// Weld set format numbers at or below this value form one family and numbers above it form
        /// the other. DetermineWeldSetUpgradeability asks for upgrade or downgrade confirmation
        /// when the system and the package fall on different sides.
        /// </summary>
        private const int WeldSetFormatSwitchOverValue = 9;
        /// <summary>
        /// These prefixes are compared with upper-cased SWU file names only to pick log text and
        /// the target label reported after a USB copy.
        /// </summary>
        private const string PipefabFeederUIPrefix = "S33492";
        private const string PipefabRemoteUIPrefix = "S33495";
        private const string Operator300CPatch = "S33764";

        /// <summary>
        /// Update sets these three values from its arguments. The reboot wait is stored in
        /// milliseconds (seconds × 1000), and WaitForModuleBackOnline raises it to at least 60000.
        /// </summary>
        private int maxRetries;
        private long maxRebootWaitMiliSeconds;
        private long maxFileTransferPageMilliSeconds;
        /// <summary>
        /// True once the current step's side effects (pre/post transfer, EE init) have run. Update
        /// clears it on each step change, and HandleUpdateStepAsync sets it to !failedBeforeAction
        /// after each attempt, so a retry of the same step does not repeat them.
        /// </summary>
        private bool actionTaken;
        private bool repairCustomerUnit;
        private bool startedFromUSB;
        /// <summary>
        /// Set by DetermineWeldSetUpgradeability. ExecutePostTransfer reads it to decide whether a
        /// controller needs a full system reset.
        /// </summary>
        private bool _weldSetChanged;
        /// <summary>
        /// PrepareFirmwares recomputes these three flags from the firmware list.
        /// FindNextUpdateStep, the transfer methods and the post-transfer logic branch on them.
        /// </summary>
        private bool usesFTP;
        private bool usesUSB;
        private bool usesHTTP;

        private ObservableCollection<PrivitixFirmwareInfo> firmwareInfos;
        /// <summary>
        /// Replaced with a new source at every file transfer and created on demand by
        /// WaitForModuleBackOnline. CancelUpdateProcess cancels it, and Update turns a cancelled
        /// token into SystemUpdateStatus.Cancel.
        /// </summary>
        private CancellationTokenSource cancelProcessTokenSource;
        private ModuleUpdaterModel moduleUpdater;
        private Stopwatch moduleUpdateTimer;
        /// <summary>
        /// Created in PrepareModuleForUpdate only when some firmware uses FTP or HTTP; otherwise it
        /// stays null.
        /// </summary>
        private TCPManagerBase fileTransferManager;
        /// <summary>
        /// Filled by FTPorHTTPTransferFailed on every retry check, so the retry prompt can show the
        /// transfer manager's last error.
        /// </summary>
        private string tcpError = string.Empty;
        #endregion

        #region PropertiesForUI

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Counts consecutive failed attempts at the current step. Update resets it after a
        /// success, and WaitForModuleBackOnline forces it to maxRetries when the module never comes
        /// back.
        /// </summary>
        private int failedRetries { get; set; }

        public PrivitixUpdaterModule Module { get; private set; }

        /// <summary>
        /// Stored on Module, so the module object and this wrapper share one status. With no
        /// Module, reads give Unknown and writes are ignored. The event is raised only when the
        /// value actually changes.
        /// </summary>
        public SystemUpdateStatus UpdateProgressStatus
        {
            get { return Module?.UpdateProcessStatus ?? SystemUpdateStatus.Unknown; }
            set
            {
                if (Module != null)
                {
                    if (Module.UpdateProcessStatus != value)
                    {
                        Module.UpdateProcessStatus = value;
                        NotifyPropertyChanged("UpdateProgressStatus");
                    }
                }
            }
        }

        /// <summary>
        /// Maps steps to a bar value: 0 before a transfer or after cancel/stop, the live file
        /// percentage while transferring, and 100 once the post-transfer or done step is reached.
        /// Steps after DoneTransferring fall through to 0.
        /// </summary>
        public int UpdateProgressPercentage
        {
            get
            {
                if (Module.UpdateProcessStatus == SystemUpdateStatus.Cancel ||
                    Module.UpdateProcessStatus == SystemUpdateStatus.Stop)
                    return 0;
                else if (UpdateStep == UpdateStepEnum.PreTransferring || UpdateStep == UpdateStepEnum.PreTransferringBootCode)
                    return 0;
                else if (UpdateStep == UpdateStepEnum.PostTransferring || UpdateStep == UpdateStepEnum.PostTransferringBootCode
                    || UpdateStep == UpdateStepEnum.DoneTransferring)
                    return 100;
                else if (UpdateStep == UpdateStepEnum.Transferring || UpdateStep == UpdateStepEnum.TransferringBootCode)
                    return DownloadedPercentage;

                return 0;
            }
        }

        /// <summary>
        /// Like UpdateProgressStatus, this is kept on Module. It reads None without a module and
        /// notifies only on change.
        /// </summary>
        public UpdateStepEnum UpdateStep
        {
            get
            {
                if (Module != null)
                    return Module.UpdateStep;
                else
                    return UpdateStepEnum.None;
            }
            set
            {
                if (Module != null)
                {
                    if (Module.UpdateStep != value)
                    {
                        Module.UpdateStep = value;
                        NotifyPropertyChanged("UpdateStep");
                    }
                }
            }
        }

        /// <summary>
        /// KeepCount holds whole percents that SendFileProgressHandler writes during a transfer;
        /// with no current file this reads 0.
        /// </summary>
        public int DownloadedPercentage
        {
            get { return CurrentFile?.KeepCount ?? 0; }
        }

        /// <summary>
        /// Counts seconds spent waiting for the module. It is set through UpdateWaitingProgress,
        /// which wraps values above 100 back to 0.
        /// </summary>
        public int WaitingProgress { get; private set; }

        /// <summary>
        /// Starts empty. After Preparing it refers to the config record's firmware array as ordered
        /// by ArrangeFirmwareFileSequence and PrepareFirmwares.
        /// </summary>
        private PrivitixFirmware[] FirmwareList { get; set; }

        /// <summary>
        /// Builds a new collection from FirmwareList's FirmwareInfo entries on every read. Raising
        /// "FirmwareInfos" after the list is reordered makes bound views fetch it again in the new
        /// order.
        /// </summary>
        public ObservableCollection<PrivitixFirmwareInfo> FirmwareInfos
        {
            get
            {
                firmwareInfos = new ObservableCollection<PrivitixFirmwareInfo>();
                if (firmwareInfos != null && 0 <= firmwareInfos.Count)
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
        /// The file being prepared or sent. ExecutePreTransfer selects it,
        /// TransferToTargetModuleAsync overwrites it, and the post-transfer steps clear it once
        /// done.
        /// </summary>
        public PrivitixFirmware CurrentFile { get; private set; }

        public int TotalFilesToDownload
        {
            get { return FirmwareList?.Length ?? 0; }
        }

        #endregion

        /// <summary>
        /// Does no device I/O. The firmware list stays empty until the Preparing step fills it.
        /// </summary>
        public UpdatingModule(PrivitixUpdaterModule mod, ModuleUpdaterModel moduleUpdater, bool repairCustomerUnit = false, bool startedFromUSB = false)
        {
            failedRetries = 0;
            WaitingProgress = 0;
            actionTaken = false;
            this._weldSetChanged = false;
            this.repairCustomerUnit = repairCustomerUnit;
            this.startedFromUSB = startedFromUSB;
            CurrentFile = null;
            Module = mod;
            this.moduleUpdater = moduleUpdater;
            FirmwareList = new PrivitixFirmware[] { };
            moduleUpdateTimer = new Stopwatch();
        }

        /// <summary>
        /// Also serves as a cancellation checkpoint: waiting loops call it, and it throws when the
        /// status is Cancel, Stop or TimeOut. Callers above catch those exceptions. Values above
        /// 100 restart at 0; for example, the 101st second of a wait shows 0 and the next shows 1.
        /// </summary>
        private void UpdateWaitingProgress(int val)
        {
            if (UpdateProgressStatus == SystemUpdateStatus.Cancel)
            {
                throw new ModuleUpdaterUserCancelException();
            }
            if (UpdateProgressStatus == SystemUpdateStatus.Stop)
            {
                throw new ModuleUpdaterSystemStopException();
            }
            if (UpdateProgressStatus == SystemUpdateStatus.TimeOut)
            {
                throw new ModuleUpdaterFileTransferTimeoutException();
            }
            WaitingProgress = val > 100 ? 0 : val;
            NotifyPropertyChanged("WaitingProgress");
        }

        /// <summary>
        /// Ready counts as stopped too, so Update leaves its loop after success as well as after
        /// cancel, stop, error or timeout.
        /// </summary>
        private bool UpdateProgressStopped()
        {
            return UpdateProgressStatus == SystemUpdateStatus.Ready || UpdateProgressStatus == SystemUpdateStatus.Cancel
                || UpdateProgressStatus == SystemUpdateStatus.Stop || UpdateProgressStatus == SystemUpdateStatus.Error || UpdateProgressStatus == SystemUpdateStatus.TimeOut;
        }

        /// <summary>
        /// Only the first slot is inspected, which depends on the earlier ordering that puts boot
        /// code at index 0. USB updates never take the boot-code path.
        /// </summary>
        private bool BootCodeUpdateRequired()
        {
            return !usesUSB && (FirmwareList != null && FirmwareList[0].FirmwareFileType == FirmwareFileType.BootCode);
        }

        /// <summary>
        /// Raises "ActionEnum" only when the module's action really changes.
        /// </summary>
        private void SetModuleAction(UpdaterActionEnum newAction)
        {
            if (Module != null)
            {
                if (Module.ActionEnum != newAction)
                {
                    Module.SetActionEnum(newAction);
                    NotifyPropertyChanged("ActionEnum");
                }
            }
        }

        /// <summary>
        /// A file is pending while its CheckFlag is true. Successful transfers clear the flag, so
        /// this turns false once every selected file has been sent.
        /// </summary>
        private bool MoreFileToTransfer()
        {
            return FirmwareList != null &&
                 FirmwareList.Any<PrivitixFirmware>(fw => fw.CheckFlag == true);
        }

        /// <summary>
        /// Takes the firmware array from the config record and, unless AdvancedFileLoad keeps the
        /// package order, swaps boot code into the first slot and bootstrap into the last in a
        /// single pass. For example, [BootStrap, Main, BootCode] becomes [BootCode, Main,
        /// BootStrap] when i is 0, and i = 1 and 2 change nothing.
        /// </summary>
        private void ArrangeFirmwareFileSequence()
        {
            if (Module == null)
            {
                FirmwareList = new PrivitixFirmware[] { };
                return;
            }

            if (Module.ConfigRecord?.SfPage?.Firmwares != null && Module.ConfigRecord.SfPage.Firmwares.Length > 0)
                FirmwareList = Module.ConfigRecord.SfPage.Firmwares;
            else
                FirmwareList = new PrivitixFirmware[] { };

            if (FirmwareList == null || FirmwareList.Length == 0)
                return;

            if (Module.ConfigRecord?.SfPage?.AdvancedFileLoad == true)
                return;

            for (int i = 0; i < FirmwareList.Length; i++)
            {
                PrivitixFirmware tempFW;
                if (FirmwareList[i].FirmwareFileType == FirmwareFileType.BootCode && i != 0)
                {
                    tempFW = FirmwareList[i];
                    FirmwareList[i] = FirmwareList[0];
                    FirmwareList[0] = tempFW;
                }
                else if (FirmwareList[i].FirmwareFileType == FirmwareFileType.BootStrap && FirmwareList.Length - 1 != i)
                {
                    tempFW = FirmwareList[i];
                    FirmwareList[i] = FirmwareList[FirmwareList.Length - 1];
                    FirmwareList[FirmwareList.Length - 1] = tempFW;
                }
            }
            NotifyPropertyChanged("FirmwareInfos");
        }

        /// <summary>
        /// Moves one step along Starting → Preparing → (boot code: PreTransferringBootCode →
        /// TransferringBootCode → PostTransferringBootCode) → PreTransferring → Transferring →
        /// PostTransferring, repeating while files remain, then DoneTransferring → EEInitializing →
        /// Validating → Finishing → Succeeded. It returns false on cancel or on a step outside this
        /// sequence.
        /// </summary>
        private bool FindNextUpdateStep()
        {
            WaitingProgress = 0;

            if (UpdateProgressStatus == SystemUpdateStatus.Cancel)
            {
                UpdateStep = UpdateStepEnum.Canceled;
                return false;
            }

            switch (UpdateStep)
            {
                case UpdateStepEnum.Starting:
                    UpdateStep = UpdateStepEnum.Preparing;
                    break;

                case UpdateStepEnum.Preparing:
                    // USB updates skip every transfer step and go from Preparing straight to
                    // Validating.
                    if (usesUSB)
                    {
                        UpdateStep = UpdateStepEnum.Validating;
                    }
                    else
                    {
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
                    // The boot code's CheckFlag is cleared after a good transfer, so the following
                    // PreTransferring selects the next pending file rather than the boot code
                    // again.
                    UpdateStep = MoreFileToTransfer() ? UpdateStepEnum.PreTransferring : UpdateStepEnum.DoneTransferring;
                    break;

                case UpdateStepEnum.PreTransferring:
                    UpdateStep = UpdateStepEnum.Transferring;
                    break;

                case UpdateStepEnum.Transferring:
                    // When the HTTP manager reports BypassRestart, the update ends here as
                    // Succeeded, skipping post-transfer, EE initialization and validation.
                    if (usesHTTP && this.fileTransferManager.BypassRestart)
                    {
                        UpdateStep = UpdateStepEnum.Succeeded;
                    }
                    else
                    {
                        UpdateStep = UpdateStepEnum.PostTransferring;
                    }
                    break;

                case UpdateStepEnum.PostTransferring:
                    UpdateStep = MoreFileToTransfer() ? UpdateStepEnum.PreTransferring : UpdateStepEnum.DoneTransferring;
                    break;

                case UpdateStepEnum.DoneTransferring:
                    UpdateStep = UpdateStepEnum.EEInitializing;
                    break;

                case UpdateStepEnum.EEInitializing:
                    // FileBypass is tested as a bit in the access flags; when set, validation is
                    // skipped and the update goes on to Finishing.
                    if ((moduleUpdater.SystemConfig.FileConfig.Access & SystemConfigAccess.FileBypass) == SystemConfigAccess.FileBypass)
                    {
                        UpdateStep = UpdateStepEnum.Finishing;
                    }
                    else
                    {
                        UpdateStep = UpdateStepEnum.Validating;
                    }
                    break;

                case UpdateStepEnum.Validating:
                    UpdateStep = UpdateStepEnum.Finishing;
                    break;

                case UpdateStepEnum.Finishing:
                    SetModuleAction(UpdaterActionEnum.Action_SUCCESS);
                    UpdateStep = UpdateStepEnum.Succeeded;
                    break;

                // Terminal or unknown steps (Succeeded, Failed, Canceled, and so on) end here.
                // Update then marks the step as Error.
                default:
                    PrivitixLogger.Info("Updating Module", "System update could not handle step: " +
                        UpdateStep.ToString() + " for module " + Module.SiliconSerialNum.ToString());
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when the boot code cannot be compared (header other than "LE", or checksum
        /// 0), when the module's CRC differs, or when its firmware version differs. A failed
        /// attribute read does not count as a difference for that check.
        /// </summary>
        private bool BootCodeChanged(PrivitixFirmware fw)
        {
            if (fw.FirmwareFileType != FirmwareFileType.BootCode)
                return false;

            if ((fw.FirmwareHeaderType != "LE") || (fw.Checksum == 0))
                return true;

            uint crc1;
            if (moduleUpdater.SystemConnect.ReadLongAttribute(Module.ModuleId, Attributes.Module.PE_CRC, out crc1) && crc1 != fw.Checksum)
            {
                return true;
            }
            string fwVersion;
            if (moduleUpdater.SystemConnect.ReadStringAttribute(Module.ModuleId, Attributes.Module.FW_VER, out fwVersion) && fwVersion != fw.FirmwareVersion)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves one entry and shifts the ones between. For example, moving from 2 to 0 in [A, B,
        /// C] gives [C, A, B], and moving from 0 to 2 gives [B, C, A]. Negative or equal indexes
        /// and a null list return false without changes.
        /// </summary>
        private bool MoveFirmwareInList(int from, int to)
        {
            if (from < 0 || to < 0 || to == from || FirmwareList == null ||
                (from + 1 > FirmwareList.Length && to + 1 > FirmwareList.Length))
                return false;
            PrivitixFirmware fimware = FirmwareList[from];
            if (from > to)
            {
                for (int i = from; i > to; i--)
                {
                    FirmwareList[i] = FirmwareList[i - 1];
                }
                FirmwareList[to] = fimware;
            }
            else if (from < to)
            {
                for (int i = from; i < to; i++)
                {
                    FirmwareList[i] = FirmwareList[i + 1];
                }
                FirmwareList[to] = fimware;
            }
            return true;
        }

        /// <summary>
        /// Sets the transport flags, flags each file for install, and moves a changed boot code to
        /// the front. It then checks the weld set format and, depending on the answer, stops the
        /// update or forces a boot-code reset. PrepareModuleForUpdate calls it after
        /// ArrangeFirmwareFileSequence.
        /// </summary>
        public void PrepareFirmwares()
        {
            if (moduleUpdater == null)
                return;

            int bootCodeIndex = -1, weldSetIndex = -1;
            usesUSB = FirmwareList.Any(f => f.USBTransfer == true);
            usesFTP = FirmwareList.Any(f => f.FTPTransfer == true);
            usesHTTP = FirmwareList.Any(f => f.HTTPTransfer == true || f.Target == 4);
            // Only one name is logged, taken in the order USB, FTP, HTTP, and otherwise ArcLink.
            PrivitixLogger.Info("Updater Module", "File transfer method: " + (usesUSB ? "USB" : usesFTP ? "FTP" : usesHTTP ? "HTTP" : "ArcLink"));

            if (FirmwareList == null || FirmwareList.Length == 0)
                FirmwareList = Module.ConfigRecord.SfPage.Firmwares;

            // Find the boot code and weldset from the firmware list
            for (int index = 0; index < FirmwareList.Length; index++)
            {
                PrivitixLogger.Info("Updater Module: Firmware file", Path.GetFileName(FirmwareList[index].FileName));

                PrivitixFirmware fw = FirmwareList[index];
                // A skipped custom weld set keeps CheckFlag false, so it is never selected for
                // transfer and is not counted as a weld set below.
                if (fw.FirmwareFileType == FirmwareFileType.CustomWeldSet && moduleUpdater.SkipCustomWeldSet)
                {
                    PrivitixLogger.Info("Updater Module", "custom weld set is skipped in this update due to user selection");
                    fw.CheckFlag = false;
                    continue;
                }
                // When the list has several attribute, subsystem or custom weld set files,
                // weldSetIndex ends at the last of them; only whether it is non-negative matters
                // later.
                if (fw.FirmwareFileType == FirmwareFileType.Attributes ||
                    fw.FirmwareFileType == FirmwareFileType.MachineSubsystem ||
                    fw.FirmwareFileType == FirmwareFileType.CustomWeldSet)
                {
                    weldSetIndex = index;
                }
                else if (fw.FirmwareFileType == FirmwareFileType.BootCode)
                {
                    bootCodeIndex = index;
                }

                // Only files marked InstallFile become pending transfers.
                fw.CheckFlag = fw.InstallFile;
            }

            // A boot code that is already first (index 0) is not moved here. Otherwise a changed
            // boot code is moved to the front, unless AdvancedFileLoad is set.
            if (bootCodeIndex > 0 && BootCodeChanged(FirmwareList[bootCodeIndex]) &&
                Module.ConfigRecord?.SfPage?.AdvancedFileLoad == false && MoveFirmwareInList(bootCodeIndex, 0))
            {
                bootCodeIndex = 0;
                // Non-WIFI modules take boot code in bootstrap mode; ExecutePreTransfer uses this
                // flag to switch the module's mode.
                FirmwareList[bootCodeIndex].UpdateInBoot = !Module.IsWIFI;
            }

            if (weldSetIndex >= 0)
            {
                try
                {
                    // A false result means the weld set change was not accepted: the user
                    // declined, no prompt was available outside AutoRun, or no SfPage or weld set
                    // file was found.
                    if (!DetermineWeldSetUpgradeability(moduleUpdater.PromptUserYesNoConfirmation))
                    {
                        if (moduleUpdater.PromptUserYesNoConfirmation != null)
                        {
                            PrivitixLogger.Info("Updater Module", "User chose to stop the update due to the weldset mismatch. STOP the whole update");

                            // With a prompt callback present, any false result stops the whole
                            // update, both on this module and through moduleUpdater.
                            UpdateProgressStatus = SystemUpdateStatus.Stop;
                            moduleUpdater.TerminateSoftwareUpdate(SystemUpdateStatus.Stop);
                        }
                        else if (bootCodeIndex >= 0)
                        {
                            // Without a prompt, the boot code is moved first (if needed) and
                            // marked to install in boot and to force a reset. ExecutePostTransfer
                            // then resets the module after it.
                            if (Module.ConfigRecord?.SfPage?.AdvancedFileLoad == false && (bootCodeIndex == 0 || MoveFirmwareInList(bootCodeIndex, 0)))
                            {
                                bootCodeIndex = 0;
                                PrivitixFirmware fw = FirmwareList[bootCodeIndex];
                                fw.UpdateInBoot = !Module.IsWIFI;
                                fw.RequireReset = true;  // to force the reset after the boot code is installed
                            }
                        }
                        else
                        {
                            PrivitixLogger.Warn("Updater Module", "Weldset mismatch between the system and update package, but there is no boot code in the package!");
                        }
                    }
                }
                catch (OperationCanceledException ex)
                {
                    // An OperationCanceledException from the weld set check marks this module as
                    // Error rather than propagating.
                    PrivitixLogger.Exception("Updater Module", "StartModuleUpdate caused an exception: ", ex);
                    UpdateProgressStatus = SystemUpdateStatus.Error;
                }
            }

            NotifyPropertyChanged("FirmwareInfos");
        }

        /// <summary>
        /// Does nothing unless a transfer or wait has created the token source. The status argument
        /// is only logged; Update and the transfer code turn the cancelled token into a status.
        /// </summary>
        public void CancelUpdateProcess(SystemUpdateStatus updaterStatus)
        {
            if (cancelProcessTokenSource != null)
            {
                PrivitixLogger.Info("Updater Module", "CancelUpdateProcess due to " + updaterStatus.ToString());
                cancelProcessTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Compares the system's weld set format with the package's and decides whether the weld
        /// set tables change (_weldSetChanged). It returns false when no decision could be made or
        /// the user refused a confirmation. Outside AutoRun, a null prompt counts as a refusal.
        /// </summary>
        private bool DetermineWeldSetUpgradeability(GetUserConfirmation promptUserConfirmation)
        {
            if (moduleUpdater == null)
                return false;

            if (Module.ConfigRecord?.SfPage == null)
            {
                return false;
            }

            // Controllers report their own format. A non-controller whose hardware revision starts
            // with "G11514" is taken as format 11, and any other module as -1, meaning unknown.
            int systemWeldSetDevFormat;
            if (Module.IsController)
            {
                systemWeldSetDevFormat = Module.WeldDevFormat;
            }
            else if (Module.HardwareRevision.StartsWith("G11514"))
            {
                systemWeldSetDevFormat = 11;
            }
            else
            {
                systemWeldSetDevFormat = -1;
            }
            var sfPage = Module.ConfigRecord.SfPage;

            // Takes the first weld set present in the order user, primary, secondary.
            var weldSetFile = sfPage.WeldSetUser ?? sfPage.WeldSet ?? sfPage.WeldSet2;
            if (weldSetFile is null)
            {
                return false;
            }

            var newWeldSetDevFormat = weldSetFile.WeldSetDevFormat;

            string noControllerMessage = "The weldset format could not be determined due to no controller module. This could be a one-way update " +
                "that will overwrite all previous weldset tables. \nDo you wish to continue? Yes for UPDATE, No for CANCEL";
            string upgradeMessage = "This is an upgrade to the weldset format, all previous weldset tables will be lost. \nDo you wish to continue?  " +
                "Yes for UPGRADE, No for CANCEL";
            string downgradeMessage = "This is a downgrade to the weldset format, all previous weldset tables will be lost. Do you wish to continue? " +
                "Yes for DOWNGRADE, No for CANCEL";

            // Cases: unknown system format → confirm "no controller"; same side of the switch-over
            // value → no change, except that two different formats above it count as a change
            // without a prompt; old system with new package → confirm upgrade; new system with old
            // package → confirm downgrade. For example, system 8 and package 11 asks the upgrade
            // question.
            if (newWeldSetDevFormat <= WeldSetFormatSwitchOverValue)
            {
                if (systemWeldSetDevFormat < 0)
                {
                    if (!moduleUpdater.AutoRun)
                    {
                        // AutoRun accepts without asking. Otherwise a missing callback or a "No"
                        // answer returns false before _weldSetChanged is set.
                        if (promptUserConfirmation == null || !promptUserConfirmation("Confirm", noControllerMessage))
                            return false;
                    }
                    _weldSetChanged = true;
                }
                else if (systemWeldSetDevFormat <= WeldSetFormatSwitchOverValue)
                {
                    _weldSetChanged = false;
                }
                else
                {
                    if (!moduleUpdater.AutoRun)
                    {
                        if (promptUserConfirmation == null || !promptUserConfirmation("Confirm", downgradeMessage))
                            return false;
                    }
                    _weldSetChanged = true;
                }
            }
            else
            {
                if (systemWeldSetDevFormat < 0)
                {
                    if (!moduleUpdater.AutoRun)
                    {
                        if (promptUserConfirmation == null || !promptUserConfirmation("Confirm", noControllerMessage))
                            return false;
                    }
                    _weldSetChanged = true;
                }
                else if (systemWeldSetDevFormat <= WeldSetFormatSwitchOverValue)
                {
                    if (!moduleUpdater.AutoRun)
                    {
                        if (promptUserConfirmation == null || !promptUserConfirmation("Confirm", upgradeMessage))
                            return false;
                    }
                    _weldSetChanged = true;
                }
                else if (systemWeldSetDevFormat != newWeldSetDevFormat)
                {
                    // in case that it is AWS interim weldset (32422 2.3.1(1) or later, e.g. 36452 1.7.0(1) ), 
                    // always require chanllenging
                    _weldSetChanged = true;
                }
                else
                {
                    _weldSetChanged = false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the step loop to completion and returns false only for invalid timing arguments, an
        /// unexpected exception, or a lost connection under AutoRun or after the user declines a
        /// retry. Cancel, stop, timeout and failed updates return true, with the outcome left in
        /// UpdateProgressStatus and the module action.
        /// </summary>
        public async Task<bool> Update(int maxUpdateRetries, int maxRebootSeconds, int maxFileTransferMS)
        {
            // maxUpdateRetries is not checked here. With 0 or less, the first pass already meets
            // failedRetries >= maxRetries and goes to the retry prompt.
            if (maxRebootSeconds <= 0 || maxFileTransferMS <= 0)
                return false;

            maxRetries = maxUpdateRetries;
            maxRebootWaitMiliSeconds = maxRebootSeconds * 1000;
            maxFileTransferPageMilliSeconds = maxFileTransferMS;

            try
            {
                string errMsg = string.Empty;
                bool success = true;

                // A module cancelled before starting is marked Canceled and reported as handled.
                if (UpdateProgressStatus == SystemUpdateStatus.Cancel)
                {
                    UpdateStep = UpdateStepEnum.Canceled;
                    return true;
                }

                moduleUpdateTimer.Restart();
                PrivitixLogger.Info("Module Update", $"Update module {Module.HardwareRevision} (SSN:{Module.SiliconSerialNum}) " +
                    "from " + Module.SoftwareVersion + " to " + Module.ConfigRecord.SfPage.SwVersion,
                    moduleUpdater.controller_board_serial);

                // The loop's first pass advances Starting to Preparing through FindNextUpdateStep
                // before any step runs.
                UpdateStep = UpdateStepEnum.Starting;
                UpdateProgressStatus = SystemUpdateStatus.Start;

                // Each pass either retries the current step (continue), ends the loop (break), or
                // advances with FindNextUpdateStep and runs the new step.
                while (true)
                {
                    // Both start equal to the step. currentUpdateStep changes only to Canceled or
                    // Failed below, and that difference is what ends the loop at the check further
                    // down.
                    UpdateStepEnum currentUpdateStep = UpdateStep;
                    UpdateStepEnum stepAfterHandling = UpdateStep;

                    // A cancelled token becomes Cancel unless a timeout was already recorded,
                    // which keeps the timeout as the reported cause.
                    if (cancelProcessTokenSource != null && cancelProcessTokenSource.Token.IsCancellationRequested && UpdateProgressStatus != SystemUpdateStatus.TimeOut)
                    {
                        UpdateProgressStatus = SystemUpdateStatus.Cancel;
                    }

                    // The result of the previous HandleUpdateStepAsync drives the counter. For
                    // example, with maxRetries 3, three failures in a row take it to 3 and reach
                    // the prompt branch.
                    failedRetries = success ? 0 : failedRetries + 1;
                    if (UpdateProgressStatus == SystemUpdateStatus.Cancel)
                    {
                        errMsg = $"Module (SSN:{Module.SiliconSerialNum}) was canceled by the user at step " +
                            $"{UpdateStep}. STOP current update";

                        currentUpdateStep = UpdateStepEnum.Canceled;
                    }
                    else if (failedRetries >= maxRetries || FTPorHTTPTransferFailed())
                    {
                        string userPromptMessageBody = GetUserPromptErrorDescription();
                        if (!string.IsNullOrEmpty(tcpError))
                            userPromptMessageBody += "\n\n" + tcpError;
                        userPromptMessageBody += "\n\nDo you wish to retry?";

                        // The retry happens only when the user answers Yes and the updater is not
                        // in CLI mode; in CLI mode this branch always falls through to failure.
                        if (moduleUpdater.PromptUserYesNoConfirmation != null && moduleUpdater.PromptUserYesNoConfirmation("Module Update", userPromptMessageBody) && !moduleUpdater.CLIMode)
                        {
                            errMsg = $"Module ({Module.ModuleInfoShortString}) has failed {failedRetries} " +
                                $"times at step {UpdateStep}. User decided to try again";

                            failedRetries = 0;
                            Thread.Sleep(1000);

                            UpdateProgressStatus = SystemUpdateStatus.Start;

                            // A USB validation retry restarts from Preparing so the SWU copy and
                            // USB prompt run again.
                            if (usesUSB && UpdateStep == UpdateStepEnum.Validating)
                            {
                                UpdateStep = UpdateStepEnum.Preparing;
                            }

                            success = await HandleUpdateStepAsync();
                            // continue skips FindNextUpdateStep, so the next pass re-checks the
                            // counter rather than advancing.
                            continue;
                        }

                        errMsg = $"Module ({Module.ModuleInfoShortString}) has failed {failedRetries} " +
                                $"times at step {UpdateStep}. Stop!";

                        // Marking Failed makes currentUpdateStep differ from stepAfterHandling, so
                        // the end check below records the failure and leaves the loop.
                        currentUpdateStep = UpdateStepEnum.Failed;
                        UpdateProgressStatus = SystemUpdateStatus.Error;
                    }
                    else if (failedRetries > 0)
                    {
                        // When the connection is lost, AutoRun gives up at once. An interactive
                        // run keeps retrying silently on the first failure and asks from the
                        // second on.
                        if (!moduleUpdater.SystemConnect.LEALConnection.Connected)
                        {
                            if (moduleUpdater.AutoRun)
                            {
                                PrivitixLogger.Info("Module Status", "Update cancelled by user due to connection issue.");
                                UpdateProgressStatus = SystemUpdateStatus.Error;
                                return false;
                            }
                            if (failedRetries > 1 && moduleUpdater.PromptUserYesNoConfirmation != null && !moduleUpdater.PromptUserYesNoConfirmation("Connection Lost", "Unable to connect to machine.  Do you wish to retry?"))
                            {
                                PrivitixLogger.Info("Module Status", "Update cancelled by user due to connection issue.");
                                UpdateProgressStatus = SystemUpdateStatus.Error;
                                return false;
                            }
                        }
                        // UpdateWaitingProgress throws ModuleUpdaterFileTransferTimeoutException
                        // when the status is TimeOut, so this exits through the empty catch below
                        // and Update returns true with the status left at TimeOut.
                        if (UpdateProgressStatus == SystemUpdateStatus.TimeOut)
                        {
                            PrivitixLogger.Info("Module Status", "TIMED OUT", moduleUpdater.controller_board_serial);
                            UpdateWaitingProgress(0);
                            break;
                        }
                        PrivitixLogger.Info("Module Update", $"Update of module ({Module.ModuleInfoShortString}) has failed at step {UpdateStep}");

                        // Waits one second, resets the status to Start and reruns the same step;
                        // continue prevents advancing.
                        Thread.Sleep(1000);
                        UpdateProgressStatus = SystemUpdateStatus.Start;
                        success = await HandleUpdateStepAsync();
                        continue;
                    }

                    // The action is SUCCESS only when the status is Ready. On Cancel, Stop or
                    // TimeOut, the following UpdateWaitingProgress(0) throws, so the log lines
                    // after the loop are skipped.
                    if (currentUpdateStep != stepAfterHandling || UpdateProgressStopped())
                    {
                        SetModuleAction(UpdateProgressStatus == SystemUpdateStatus.Ready ? UpdaterActionEnum.Action_SUCCESS : UpdaterActionEnum.Action_FAILED);
                        PrivitixLogger.Info("Module Update", errMsg);
                        UpdateWaitingProgress(0);

                        break;
                    }

                    // A step that cannot be advanced is turned into Error, which the branch below
                    // records as a failure.
                    if (!FindNextUpdateStep())
                    {
                        PrivitixLogger.ErrorNotify("Updating Module", "Unable to continue updating " + Module.ModuleInfoShortString);
                        UpdateStep = UpdateStepEnum.Error;
                    }

                    if (UpdateStep == UpdateStepEnum.Succeeded)
                    {
                        SetModuleAction(UpdaterActionEnum.Action_SUCCESS);
                        UpdateProgressStatus = SystemUpdateStatus.Ready;
                        PrivitixLogger.Info("Updating Module", "Successfully updated module " + Module.ModuleInfoShortString);
                        break;
                    }
                    else if (UpdateStep == UpdateStepEnum.Error)
                    {
                        errMsg = $"Error at step {UpdateStep}, {Module.ModuleInfoShortString}. Check log for details.";
                        SetModuleAction(UpdaterActionEnum.Action_FAILED);
                        UpdateProgressStatus = SystemUpdateStatus.Error;
                        PrivitixLogger.ErrorNotify("Updating Module", errMsg);
                        break;
                    }
                    else if (UpdateStep >= UpdateStepEnum.Starting && UpdateStep <= UpdateStepEnum.Finishing)
                    {
                        // On a real step change, actionTaken is cleared so the new step's side
                        // effects run, and the waiting counter restarts from 0.
                        if (UpdateStep != stepAfterHandling)
                        {
                            PrivitixLogger.Info("Updating Module", $"Module {Module.ModuleInfoShortString} transition from {stepAfterHandling} to {UpdateStep}");
                            actionTaken = false;
                            UpdateWaitingProgress(0);
                        }

                        success = await HandleUpdateStepAsync();
                    }
                }

                // Reached only through break; exceptions skip this log and the timer stop.
                PrivitixLogger.Info("Updating Module", $"Update {UpdateProgressStatus} on module {Module.ModuleInfoString}");
                moduleUpdateTimer.Stop();
            }
            catch (ModuleUpdaterUserCancelException) { }
            catch (ModuleUpdaterSystemStopException) { }
            catch (ModuleUpdaterFileTransferTimeoutException) { }
            catch (Exception ex)
            {
                PrivitixLogger.Error("Updating Module", ex.StackTrace);
                Console.WriteLine(ex);
                UpdateProgressStatus = SystemUpdateStatus.Error;
                return false;
            }
            finally
            {
                // Removes the progress handler that PrepareModuleForUpdate attached, whatever way
                // Update ends.
                if (moduleUpdater?.SystemConnect?.LEALConnection != null)
                {
                    moduleUpdater.SystemConnect.LEALConnection.OnSendFileProgress -= SendFileProgressHandler;
                }
            }
            return true;
        }

        /// <summary>
        /// Saves the transfer manager's error text for the prompt as a side effect. It reports
        /// failure only when the current file goes over FTP or HTTP and at least one attempt has
        /// failed.
        /// </summary>
        private bool FTPorHTTPTransferFailed()
        {
            tcpError = GetTCPErrorDetails();  // save the error messages for prompt
            if (CurrentFile != null)
                if (CurrentFile.FTPTransfer || CurrentFile.HTTPTransfer)
                    return failedRetries > 0;   // only stop when transfer fails
            return false;
        }

        /// <summary>
        /// Chooses the prompt text by the step where the failure happened; all transfer steps name
        /// the current file, which may be empty if no file is selected.
        /// </summary>
        private string GetUserPromptErrorDescription()
        {
            string errorStr;
            switch (UpdateStep)
            {
                case UpdateStepEnum.PreTransferringBootCode:
                case UpdateStepEnum.TransferringBootCode:
                case UpdateStepEnum.PostTransferringBootCode:
                case UpdateStepEnum.PreTransferring:
                case UpdateStepEnum.Transferring:
                case UpdateStepEnum.PostTransferring:
                case UpdateStepEnum.DoneTransferring:
                    errorStr = "Programming " + Module.ModuleModelName + " " + CurrentFile?.FirmwareInfo?.FileName + " failed.";
                    break;
                case UpdateStepEnum.EEInitializing:
                case UpdateStepEnum.EEFactoryInitializing:
                    errorStr = "Initializing " + Module.ModuleModelName + " failed.";
                    break;
                case UpdateStepEnum.Validating:
                    errorStr = Module.ModuleModelName + " validation failed.";
                    if (usesUSB)
                    {
                        errorStr += "  This may have failed if Cancel was selected from the " + Module.ModuleModelName + ".";
                    }
                    break;
                default:
                    errorStr = $"Module {Module.ModuleModelName} failed at step {UpdateStep}.";
                    break;
            }

            return errorStr;
        }

        /// <summary>
        /// Reads the manager's last error only while a file is current; it stays empty otherwise or
        /// when no manager exists.
        /// </summary>
        private string GetTCPErrorDetails()
        {
            string str = string.Empty;
            if (CurrentFile != null)
            {
                str = fileTransferManager?.LastErrorDescription;
            }
            return str;
        }

        /// <summary>
        /// Counts every entry whose CheckFlag is false. That includes files sent successfully and
        /// files never selected for install or skipped.
        /// </summary>
        public int FilesTransferred()
        {
            if (FirmwareList == null)
                return 0;

            return FirmwareList.Count(fw => fw.CheckFlag == false);
        }

        /// <summary>
        /// Reports Unknown until PrepareModuleForUpdate has created an FTP or HTTP manager.
        /// </summary>
        public TCPUpdateState GetTCPUpdateState()
        {
            if (this.fileTransferManager != null)
            {
                return this.fileTransferManager.GetCurrentUpdateState();
            }
            return TCPUpdateState.Unknown;
        }

        /// <summary>
        /// HF is considered present only when both the authorization and the license-date
        /// attributes exist on the object; any exception gives false.
        /// </summary>
        public bool CheckForHF(int contObjId)
        {
            bool hf = false;
            try
            {
                hf = moduleUpdater.SystemConnect.AttributeExists(contObjId, (ushort)ALTCPDefs.ACT_WC_HF_AUTHORIZED_ATTR) &&
                     moduleUpdater.SystemConnect.AttributeExists(contObjId, (ushort)ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR);
            }
            catch { }
            return hf;
        }

        /// <summary>
        /// The result is whether the boolean read succeeded; exceptions give false.
        /// </summary>
        public bool CheckForHDT(int contObjId)
        {
            bool hdt = false;
            try
            {
                bool authorized;
                hdt = moduleUpdater.SystemConnect.ReadBooleanAttribute(contObjId, (ushort)ALTCPDefs.ACT_WC_HDT_AUTHORIZED_ATTR, out authorized);
            }
            catch { }
            return hdt;
        }

        /// <summary>
        /// Packs a 16-byte request in the field order of ACT_WC_SET_LICEXP_RQ. Bytes 0–1 hold the
        /// license id, 2–3 the flags, 4–7 the date, 8–11 the time and 12–15 the expiry, each passed
        /// through conv_endian first. Errors from the action propagate to the caller.
        /// </summary>
        public void SetLicense(int contObjId, ushort licID, uint currentDate, uint currentTime, uint expDate, ushort flags = 0)
        {
            byte[] licRq = new byte[16];

            Array.Copy(BitConverter.GetBytes((ushort)(Functions.conv_endian(licID))), 0, licRq, 0, 2);
            Array.Copy(BitConverter.GetBytes((ushort)(Functions.conv_endian(flags))), 0, licRq, 2, 2);
            Array.Copy(BitConverter.GetBytes((uint)(Functions.conv_endian(currentDate))), 0, licRq, 4, 4);
            Array.Copy(BitConverter.GetBytes((uint)(Functions.conv_endian(currentTime))), 0, licRq, 8, 4);
            Array.Copy(BitConverter.GetBytes((uint)(Functions.conv_endian(expDate))), 0, licRq, 12, 4);

            moduleUpdater.SystemConnect.LEALConnection.Action(contObjId, ALTCPDefs.ACT_WC_SET_LICEXP_ID, licRq);
        }

        /// <summary>
        /// Writes the PC clock into the Ethernet driver object found under the given object; when
        /// none is found (-1) nothing is written. Every exception is swallowed, so callers cannot
        /// tell whether the clock was set.
        /// </summary>
        public void SetDateTime(int wcObj)
        {
            try
            {
                int ethDriverObj = moduleUpdater.SystemConnect.LEALConnection.SearchForObject(wcObj, ObjectClass.EthernetDrvr);
                if (ethDriverObj == -1)
                {
                    return;
                }

                DateTime local = DateTime.Now;
                DateTime universal = DateTime.UtcNow;

                int date = 0;
                int time = 0;

                bool usingDHCP = false;
                try
                {
                    // If this read throws, usingDHCP stays false and local time is used.
                    usingDHCP = moduleUpdater.SystemConnect.LEALConnection.ReadBooleanAttribute(ethDriverObj, Attributes.Ethernet.DHCP_DESIRED, true);
                }
                catch
                {
                }

                // DHCP-configured drivers get UTC; others get local time.
                if (!usingDHCP)
                {
                    // Date and time are packed as decimal digits MMDDYY and HHMMSS. For example,
                    // 14:05:09 becomes 140509, and a single-digit month gives a five-digit date.
                    date += local.Month * 10000;
                    date += local.Day * 100;
                    date += local.Year % 100;

                    time += local.Hour * 10000;
                    time += local.Minute * 100;
                    time += local.Second;
                }
                else
                {
                    date += universal.Month * 10000;
                    date += universal.Day * 100;
                    date += universal.Year % 100;

                    time += universal.Hour * 10000;
                    time += universal.Minute * 100;
                    time += universal.Second;
                }

                moduleUpdater.SystemConnect.LEALConnection.WriteLongAttribute(ethDriverObj, Attributes.Module.CURRENT_DATE, (uint)date);
                moduleUpdater.SystemConnect.LEALConnection.WriteLongAttribute(ethDriverObj, Attributes.Module.CURRENT_TIME, (uint)time);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sets the HF license to production and reports success for several rejected cases. Only a
        /// failed final retry, a negative object id, a non-production period or an exception
        /// outside the ArcLink handling returns false.
        /// </summary>
        private bool SetHFLicense(int contObjId, ALTCPDefs.LicensePeriod LicensePeriod, int expDate = 93021)
        {
            bool success = false;
            try
            {
                if (contObjId < 0)
                    return false;

                // Short pause before the action, and one second after it (below).
                Thread.Sleep(100);

                // Locks this instance, so the HF and HDT license writes of one UpdatingModule
                // never overlap.
                lock (this)
                {
                    //get time in form month day year (2part year) hours minutes secounds in decimal format
                    DateTime dateTime = DateTime.Now;
                    if (LicensePeriod == ALTCPDefs.LicensePeriod.Production)
                    {
                        // The date string is month and day with two digits each plus the year
                        // minus 2000, parsed as an integer. For example, the 7th of March gives
                        // the prefix "0307", and parsing drops the leading zero.
                        string temp = dateTime.Month.ToString("00") + dateTime.Day.ToString("00") + (dateTime.Year - 2000).ToString();
                        int licDate = Convert.ToInt32(temp);
                        temp = dateTime.ToString("HHmmss");
                        int licTime = Convert.ToInt32(temp);

                        PrivitixLogger.Info("Updating Module", "SetHFLicense: PRODUCTION trying to set the time to " + temp +
                            " with expiration date: " + expDate.ToString());

                        try
                        {
                            SetLicense(contObjId, (ushort)ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR, (uint)licDate, (uint)licTime, (uint)expDate, 0);
                            success = true;
                        }
                        catch (ArcLinkError arcErr)
                        {
                            // A controller without the license action is logged as an error but
                            // treated as success.
                            if (arcErr.error == ErrorCode.ActionNotFound)
                            {
                                PrivitixLogger.Error("Updating Module", "SetHFLicense: Action not found. Failed to set the date to " + temp +
                                                      " with exception code " + ((int)arcErr.error).ToString());
                                success = true;
                            }
                            else if ((int)arcErr.error == (int)ALTCPDefs.ACT_WC_SET_LICEXP_TIME_LIM || (int)arcErr.error == (int)ALTCPDefs.ACT_WC_SET_LICEXP_EXP_DATE)
                            {
                                // A rejection for time limit or expiry date triggers a recovery:
                                // push the PC clock to the device, send once with the reset-RTC
                                // flag, then send again with normal flags.
                                PrivitixLogger.Error("Updating Module", "SetHFLicense: being rejected for setting the date to " + temp);

                                SetDateTime(contObjId);

                                try
                                {
                                    // A failure of this flagged attempt is only logged; the
                                    // outcome depends on the normal retry after it.
                                    SetLicense(contObjId, (ushort)ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR, (uint)licDate, (uint)licTime, (uint)expDate, ALTCPDefs.LICEXP_FLAGS_RESETRTC_B);
                                    PrivitixLogger.Info("Updating Module", "SetHFLicense: Set LICEXP_FLAGS_RESETRTC_B success!");
                                }
                                catch (Exception ex)
                                {
                                    PrivitixLogger.Error("Updating Module", "SetHFLicense: set LICEXP_FLAGS_RESETRTC_B Failed>" + ex.Message);
                                }

                                PrivitixLogger.Info("Updating Module", "SetHFLicense: PRODUCTION trying AGAIN to set the date to " + temp + " with expiration: " + expDate.ToString());
                                try
                                {
                                    // Only a failure of this last attempt makes the method return
                                    // false.
                                    SetLicense(contObjId, (ushort)ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR, (uint)licDate, (uint)licTime, (uint)expDate, 0);
                                    PrivitixLogger.Info("Updating Module", "SetHFLicense: Issue Resolved!");
                                }
                                catch (Exception ex)
                                {
                                    PrivitixLogger.Error("Updating Module", "SetHFLicense: TimeFixFailed>" + ex.Message);
                                    return false;
                                }
                            }
                            else
                            {
                                PrivitixLogger.Error("Updating Module", "SetHFLicense: failed to set the date to " + temp +
                                                      " with exception code " + ((int)arcErr.error).ToString());
                            }
                            // Reached after every handled ArcLinkError that did not return, so
                            // other error codes also count as success.
                            success = true;
                        }
                    }
                    else
                    {
                        // only production is supported
                        return false;
                    }
                }
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                PrivitixLogger.Error("Updating Module", "SetHFLicense caused an exception: " + ex.Message);
            }
            return success;
        }

        /// <summary>
        /// Same flow as SetHFLicense, using the HDT license-date attribute.
        /// </summary>
        private bool SetHDTLicense(int contObjId, ALTCPDefs.LicensePeriod LicensePeriod, int expDate = 93021)
        {
            bool success = false;
            try
            {
                if (contObjId < 0)
                    return false;

                Thread.Sleep(100);

                lock (this)
                {
                    //get time in form month day year (2part year) hours minutes secounds in decimal format
                    DateTime dateTime = DateTime.Now;
                    if (LicensePeriod == ALTCPDefs.LicensePeriod.Production)
                    {
                        string temp = dateTime.Month.ToString("00") + dateTime.Day.ToString("00") + (dateTime.Year - 2000).ToString();
                        int licDate = Convert.ToInt32(temp);
                        temp = dateTime.ToString("HHmmss");
                        int licTime = Convert.ToInt32(temp);

                        PrivitixLogger.Info("Updating Module", "SetHDTLicense: PRODUCTION trying to set the time to " + temp +
                            " with expiration date: " + expDate.ToString());
                        try
                        {
                            SetLicense(contObjId, (ushort)ALTCPDefs.ACT_WC_HDT_LIC_DATE_ATTR, (uint)licDate, (uint)licTime, (uint)expDate, 0);
                            success = true;
                        }
                        catch (ArcLinkError arcErr)
                        {
                            if (arcErr.error == ErrorCode.ActionNotFound)
                            {
                                PrivitixLogger.Error("Updating Module", "SetHDTLicense: Action not found. Failed to set the date to " + temp +
                                                      " with exception code " + ((int)arcErr.error).ToString());
                                success = true;
                            }
                            else if ((int)arcErr.error == (int)ALTCPDefs.ACT_WC_SET_LICEXP_TIME_LIM || (int)arcErr.error == (int)ALTCPDefs.ACT_WC_SET_LICEXP_EXP_DATE)
                            {
                                PrivitixLogger.Error("Updating Module", "SetHDTLicense: being rejected for setting the date to " + temp);

                                SetDateTime(contObjId);

                                try
                                {
                                    SetLicense(contObjId, (ushort)ALTCPDefs.ACT_WC_HDT_LIC_DATE_ATTR, (uint)licDate, (uint)licTime, (uint)expDate, ALTCPDefs.LICEXP_FLAGS_RESETRTC_B);
                                    PrivitixLogger.Info("Updating Module", "SetHDTLicense: Set LICEXP_FLAGS_RESETRTC_B success!");
                                }
                                catch (Exception ex)
                                {
                                    PrivitixLogger.Error("Updating Module", "SetHDTLicense: set LICEXP_FLAGS_RESETRTC_B Failed>" + ex.Message);
                                }

                                PrivitixLogger.Info("Updating Module", "SetHDTLicense: PRODUCTION trying AGAIN to set the date to " + temp + " with expiration: " + expDate.ToString());
                                try
                                {
                                    SetLicense(contObjId, (ushort)ALTCPDefs.ACT_WC_HDT_LIC_DATE_ATTR, (uint)licDate, (uint)licTime, (uint)expDate, 0);
                                    PrivitixLogger.Info("Updating Module", "SetHDTLicense: Issue Resolved!");
                                }
                                catch (Exception ex)
                                {
                                    PrivitixLogger.Error("Updating Module", "SetHDTLicense: TimeFixFailed>" + ex.Message);
                                    return false;
                                }
                            }
                            else
                            {
                                PrivitixLogger.Error("Updating Module", "SetHFLicense: failed to set the date to " + temp +
                                                      " with exception code " + ((int)arcErr.error).ToString());
                            }
                            success = true;
                        }
                    }
                    else
                    {
                        // only production license is supported right now
                        return false;
                    }
                }
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                PrivitixLogger.Error("Updating Module", "SetHDTLicense caused an exception: " + ex.Message);
            }
            return success;
        }

        /// <summary>
        /// Runs only for controllers that are not in bootstrap; other modules return true at once.
        /// It finds the weld controller object, brings the HF and HDT license days up to the fixed
        /// expiry, and resets the system when something was written. False means the controller
        /// object or a license write or read failed.
        /// </summary>
        public bool TryInitializeLicenseKey()
        {
            LEALObject weldControlObj = null;

            PrivitixLogger.Debug("Updating Module", "TryInitializeLicenseKey");
            if (!Module.IsController || moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                return true;

            PrivitixLogger.Debug("Updating Module", "TryInitializeLicenseKey start checking and initializing");
            // Tries up to 5 times, waiting 5 s and refreshing the object list between tries, so
            // about 25 s in the worst case.
            for (int trial = 0; trial < 5; trial++)
            {
                weldControlObj = Module.EmbeddedObjects.FirstOrDefault(o => o.ClassEnum == ObjectClass.WeldController);
                if (weldControlObj != null)
                {
                    PrivitixLogger.Debug("Updating Module", "TryInitializeLicenseKey found weld controller object");
                    break;
                }
                Thread.Sleep(5000);
                this.moduleUpdater.SystemConnect.UpdateSSNObjectList(Module);
            }
            if (weldControlObj == null)
            {
                PrivitixLogger.Error("Updating Module", "TryInitializeLicenseKey could not find a weld controller object");
                return false;
            }

            try
            {
                //set license
                bool configUpdated = false;  //check changes for both HF and HDT
                DateTime expireDate = new DateTime(2021, 9, 30);
                int expDate = 93021;
                DateTime dateTime = DateTime.Now;
                // Once the fixed expiry has passed, nothing is written and the method still
                // reports success.
                if (dateTime.Date > expireDate.Date)
                {
                    PrivitixLogger.Error("Updating Module", "TryInitializeLicenseKey Expiration Date is in the past, cannot set license!");
                    return true;
                }

                // Counts days remaining including today. For example, an expiry 10 days ahead
                // gives 11.
                int DaysExtended = ((expireDate.Date - DateTime.Now.Date).Days) + 1;
                if (CheckForHF(weldControlObj.ObjectId) && moduleUpdater.SystemConnect.ReadShortAttribute(weldControlObj.ObjectId, (ushort)ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR, out ushort currHFlicdata))
                {
                    // The days already on the controller are kept when they exceed the target;
                    // only a value at or below it is rewritten and then read back.
                    if (currHFlicdata > DaysExtended)   //currHFlicdata is the FW value; DaysExtended is the desired value
                    {
                        PrivitixLogger.Info("Updating Module", "SetHFLicense already licensed for " + currHFlicdata.ToString() + " days against " + DaysExtended.ToString());
                    }
                    else
                    {
                        if (SetHFLicense(weldControlObj.ObjectId, ALTCPDefs.LicensePeriod.Production, expDate))
                        {
                            configUpdated = true;
                            if (moduleUpdater.SystemConnect.ReadShortAttribute(weldControlObj.ObjectId, (ushort)ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR, out ushort newHFLicData))
                            {
                                PrivitixLogger.Info("Updating Module", "SetHFLicense succeeded in setting the days to " + newHFLicData.ToString() + " against " + DaysExtended.ToString());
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
                }

                PrivitixLogger.Info("Updating Module", "TryInitializeLicenseKey trying to update HDT");
                // HDT is written before its days are read back. A value above the target returns
                // true immediately, which skips the reset below.
                if (CheckForHDT(weldControlObj.ObjectId))
                {
                    if (SetHDTLicense(weldControlObj.ObjectId, ALTCPDefs.LicensePeriod.Production, expDate))
                    {
                        if (moduleUpdater.SystemConnect.ReadShortAttribute(weldControlObj.ObjectId, (ushort)ALTCPDefs.ACT_WC_HDT_LIC_DATE_ATTR, out ushort currHDTlicdata))
                        {
                            if (currHDTlicdata > DaysExtended)
                            {
                                PrivitixLogger.Info("Updating Module", "SetHDTLicense already licensed for " + currHDTlicdata.ToString() + " days against " + DaysExtended.ToString());
                                return true;
                            }
                            else
                            {
                                configUpdated = true;
                                if (moduleUpdater.SystemConnect.ReadShortAttribute(weldControlObj.ObjectId, (ushort)ALTCPDefs.ACT_WC_HDT_LIC_DATE_ATTR, out ushort newHDTLicData))
                                {
                                    PrivitixLogger.Info("Updating Module", "SetHDTLicense succeeded in setting the days to " + newHDTLicData.ToString() + " against " + DaysExtended.ToString());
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

                //reset the system if license updated
                if (configUpdated)
                {
                    try
                    {
                        PrivitixLogger.Info("Updating Module", "Resetting the System");
                        // Resets the whole system so the new license data takes effect, then waits
                        // 5 s. An ArcLinkError from the reset returns false.
                        moduleUpdater.SystemConnect.LEALConnection.ResetSystem(15);
                    }
                    catch (ArcLinkError)
                    {
                        return false;
                    }
                    Thread.Sleep(5000);
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Info("Updating Module", "SetHDTLicense caused an exception: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Makes fw the current file, works out a size-based timeout and runs the timed transfer.
        /// User cancel and system stop give false quietly; other exceptions are logged and also
        /// give false.
        /// </summary>
        private async Task<bool> TransferToTargetModuleAsync(PrivitixFirmware fw)
        {
            CurrentFile = fw;
            // UpdateFirmwareAddressAndSize assigns this marker when the user chose to continue
            // without a known address, so such files fail here.
            if (PrivitixFirmware.NonExistAddressAndSize == fw.Address)
            {
                PrivitixLogger.Error("Updating Module", "Downloading file " + fw.FileName + " has an invalid address, failed its transfer");
                return false;
            }

            if (fw.FTPTransfer)
                PrivitixLogger.Info("Updating Module", "Downloading file " + fw.FileName + " to FTP Server");
            else if (fw.HTTPTransfer)
                PrivitixLogger.Info("Updating Module", "Downloading file " + fw.FileName + " to HTTP Server");
            else
                PrivitixLogger.Info("Updating Module", $"Downloading file {fw.FileName} to address {fw.Address:X}");

            FileInfo file = new FileInfo(fw.FileName);
            // Each 252 bytes of file add maxFileTransferPageMilliSeconds, converted to seconds
            // with a minimum of 1. For example, a 252000-byte file at 50 ms gives 50000 ms, or 50
            // s.
            int transferTimeOutMS = Math.Max((int)(uint)(file.Length * maxFileTransferPageMilliSeconds / 252) / 1000, 1);
            // Progress restarts at 0 for every attempt, including retries of the same file.
            CurrentFile.KeepCount = 0;
            CurrentFile.FirmwareInfo.SetKeepCount(0);
            NotifyPropertyChanged("DownloadProgress");
            try
            {
                return await TransferToTargetModuleWithTimeOutAsync(fw, transferTimeOutMS);
            }
            catch (ModuleUpdaterUserCancelException)
            {
                return false;  // just user cancel. no need to re-throw exception
            }
            catch (ModuleUpdaterSystemStopException)
            {
                return false;  // just system cancel. no need to re-throw exception
            }
            catch (Exception exn)
            {
                PrivitixLogger.Exception("Updating Module", "Downloading file " + fw.FileName + " failed once due to exception: ", exn);
            }
            return false;
        }
        /// <summary>
        /// Returns whether the file was delivered. On success it clears CheckFlag; on failure it
        /// records TimeOut or Cancel from the token sources.
        /// </summary>
        private async Task<bool> TransferToTargetModuleWithTimeOutAsync(PrivitixFirmware fw, int timeoutInSeconds)
        {
            CancellationTokenSource timeoutTokenSource = null;
            bool success;

            try
            {
                timeoutTokenSource = new CancellationTokenSource();

                // A new source for every transfer makes CancelUpdateProcess act on the transfer in
                // progress.
                cancelProcessTokenSource = new CancellationTokenSource();
                // FTP and HTTP send the config record's whole firmware set in one call instead of
                // only fw.
                if (usesFTP || usesHTTP)
                {
                    timeoutInSeconds = 180; // FTP or HTTP Default File transfer Timeout = 3 minutes
                    foreach (PrivitixFirmware firmware in Module.ConfigRecord.SfPage.Firmwares)
                    {
                        if (firmware != null && firmware.CheckFlag && File.Exists(firmware.FileName))
                        {
                            FileInfo file = new FileInfo(firmware.FileName);
                            uint transferTimeOutMS = (uint)(file.Length * maxFileTransferPageMilliSeconds / 252);
                            timeoutInSeconds += Math.Max((int)transferTimeOutMS / 1000, 1); // Calculate a new Tot Timeout w/ addl seconds along w/ ArcLink
                        }
                    }
                    // Removing before adding keeps the handler from being attached twice when a
                    // transfer is retried.
                    fileTransferManager.SetProgressBar -= SendFileProgressHandler;
                    fileTransferManager.SetProgressBar += SendFileProgressHandler;
                    success = await fileTransferManager.SendAndApplyUpdates(Module.ConfigRecord.SfPage.Firmwares, this.cancelProcessTokenSource.Token);
                    fileTransferManager.SetProgressBar -= SendFileProgressHandler;
                }
                else
                {
                    // ArcLink downloads use the token-aware call; the plain call is kept for a
                    // null source.
                    success = cancelProcessTokenSource != null
                        ? moduleUpdater.SystemConnect.DownloadToTargetModuleWithToken(Module.ModuleId, fw, cancelProcessTokenSource.Token)
                        : moduleUpdater.SystemConnect.DownloadToTargetModule(Module.ModuleId, fw);
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Error("Updating Module", "Downloading file task failed for " + fw.FileName + " due to exception " + ex.Message);
                success = false;
            }

            // On failure the timeout source is checked before the cancel source, so a timeout is
            // reported even when both are cancelled.
            if (success)
            {
                fw.CheckFlag = false;
            }
            else if (timeoutTokenSource.IsCancellationRequested)
            {
                UpdateProgressStatus = SystemUpdateStatus.TimeOut;
            }
            else if (cancelProcessTokenSource.IsCancellationRequested)
            {
                UpdateProgressStatus = SystemUpdateStatus.Cancel;
            }
            // Cancelled on every exit path, which marks the transfer as finished for anything
            // watching this source.
            timeoutTokenSource.Cancel();
            return success;
        }

        /// <summary>
        /// Waits 60 s plus the given seconds, then cancels the update with TimeOut, unless the
        /// timeout source was cancelled first. For example, seconds = 50 gives a 110 s watchdog.
        /// </summary>
        private async Task TimeoutToCancel(int seconds, CancellationTokenSource timeoutTokenSource, CancellationTokenSource cancelTaskTokenSource = null)
        {
            var delayTask = Task.Run(() => Task.Delay((60 + seconds) * 1000));
            await delayTask;

            if (cancelTaskTokenSource != null)
            {
                if (timeoutTokenSource != null)
                {
                    if (!timeoutTokenSource.IsCancellationRequested && delayTask.IsCompleted)
                    {
                        CancelUpdateProcess(SystemUpdateStatus.TimeOut);
                        PrivitixLogger.Info("Update Status", Module.ModuleModelName + ": Transferring " + CurrentFile.FileName + " TIMED OUT after " + seconds.ToString() + " seconds", moduleUpdater.controller_board_serial);
                    }
                }
            }
        }

        //workaround for PFHX-22935 for C3 with older ENET drivers
        private async Task<bool> TransferMainToOldEnet(PrivitixFirmware fw)
        {
            // mainSplit is 0x80000 − 0x30000 = 0x50000, and weldSetEnd is 0x50000 + 0x40000 =
            // 0x90000. Only files longer than 0x90000 bytes are split.
            const uint mainStart = 0x30000;
            const uint mainLength = 0x80000;
            const uint mainSplit = mainLength - mainStart;
            const int weldSetLength = 0x40000;
            uint weldSetEnd = mainSplit + weldSetLength;
            long lFileLengthOffset = new FileInfo(fw.FileName).Length;

            // Files no longer than weldSetEnd are sent whole through the normal path.
            if (weldSetEnd < lFileLengthOffset)
            {
                bool weldSetEmpty = true;

                byte[] mainBuffer = new byte[mainSplit];
                byte[] weldSetBuffer = new byte[lFileLengthOffset - weldSetEnd];
                byte[] emptyArray = new byte[weldSetLength];
                // Reads the file in order: the first 0x50000 bytes, the next 0x40000 bytes as the
                // middle block, and the rest as the trailing block.
                using (FileStream sr = new FileStream(fw.FileName, FileMode.Open))
                {
                    sr.Read(mainBuffer, 0, mainBuffer.Length);
                    sr.Read(emptyArray, 0, emptyArray.Length);
                    sr.Read(weldSetBuffer, 0, weldSetBuffer.Length);
                    // The middle block counts as empty only when every byte is 0xFF; otherwise the
                    // file is sent whole.
                    foreach (byte b in emptyArray)
                    {
                        if (b != 0xFF)
                        {
                            weldSetEmpty = false;
                            break;
                        }
                    }
                }

                if (weldSetEmpty)
                {
                    // Name and address are saved so that both failure paths and the success path
                    // put fw back as it was.
                    string savedFileName = fw.FileName;
                    uint savedAddress = fw.Address;

                    string fileDir = Path.GetDirectoryName(fw.FileName);

                    // Temporary files go next to the source file, and any earlier copy is deleted
                    // first.
                    string tempFileName1 = Path.Combine(fileDir ?? string.Empty, "enMainTemp1.bin");
                    if (File.Exists(tempFileName1))
                    {
                        File.Delete(tempFileName1);
                    }

                    using (FileStream sw = new FileStream(tempFileName1, FileMode.Create))
                    {
                        sw.Write(mainBuffer, 0, mainBuffer.Length);
                    }
                    fw.FileName = tempFileName1;
                    // The first piece is sent at the file's original address.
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

                    using (FileStream sw = new FileStream(tempFileName2, FileMode.Create))
                    {
                        sw.Write(weldSetBuffer, 0, weldSetBuffer.Length);
                    }
                    fw.FileName = tempFileName2;
                    // The trailing block goes to the original address plus 0x90000, which is the
                    // same offset it had in the file, so the middle block is never written.
                    fw.SetAddress(fw.Address + weldSetEnd);

                    if (!await TransferToTargetModuleAsync(fw))
                    {
                        PrivitixLogger.Error("Updating Module", "Transferring the file " + fw.FileName + "(" + tempFileName2 + ") has failed");
                        fw.FileName = savedFileName;
                        fw.SetAddress(savedAddress);
                        return false;
                    }

                    // Restores the original name and address after both pieces are sent.
                    fw.FileName = savedFileName;
                    fw.SetAddress(savedAddress);
                }
                else
                    return await TransferToTargetModuleAsync(fw);
            }
            else
                return await TransferToTargetModuleAsync(fw);
            return true;
        }

        /// <summary>
        /// Sends CurrentFile by the route its flags and the hardware call for. An unflagged file
        /// counts as already done. CheckFlag is cleared on success; on an ArcLink failure the
        /// connection is reset and reconnected unless the update was cancelled.
        /// </summary>
        private async Task<bool> TransferFirmwareFileAsync()
        {
            if (CurrentFile == null)
                return false;

            if (!CurrentFile.CheckFlag)
            {
                return true;
            }
            CurrentFile.KeepCount = 0;

            if (usesUSB)
            {
                // With USB, SWU files are copied to a drive the user picks instead of being sent
                // to the module. Other files continue to the transfer code below.
                if (CurrentFile.FileName.ToUpper().EndsWith(".SWU"))
                {
                    string usbFullPath = moduleUpdater.NotifyViewModelToPromptForUSBDriveLocal();
                    if (string.IsNullOrEmpty(usbFullPath) || !Directory.Exists(usbFullPath))
                    {
                        PrivitixLogger.Error("Updating Module", "File (" + CurrentFile.FileName + ") failed for failed to get the USB drive");
                        CurrentFile.CheckFlag = false;
                        return false;
                    }
                    string fn = Path.GetFileName(CurrentFile.FileName);

                    string saveLocation = Path.Combine(usbFullPath, Path.GetFileName(fn));
                    File.Copy(CurrentFile.FileName, saveLocation, true);
                    // The flag is cleared before the copy is checked, so a failed copy still
                    // counts as done and is only logged.
                    CurrentFile.CheckFlag = false;
                    if (!File.Exists(saveLocation))
                    {
                        PrivitixLogger.Error("Updating Module", "SWU file " + CurrentFile.FileName + " failed to be copied into " + usbFullPath);
                    }
                    else
                    {
                        if (fn.ToUpper().StartsWith(PipefabFeederUIPrefix))
                        {
                            PrivitixLogger.Info("Updating Module", "SWU file " + CurrentFile.FileName + " has been copied into " + usbFullPath + " for PipeFab feeder UI");
                        }
                        else if (fn.ToUpper().StartsWith(PipefabRemoteUIPrefix))
                        {
                            PrivitixLogger.Info("Updating Module", "SWU file " + CurrentFile.FileName + " has been copied into " + usbFullPath + " for PipeFab remote UI");
                        }
                        else
                        {
                            PrivitixLogger.Info("Updating Module", "SWU file " + CurrentFile.FileName + " has been copied into " + usbFullPath + " for UI");
                        }
                    }
                    return true;
                }
                PrivitixLogger.Info("Updating Module", "SWU file " + CurrentFile.FileName + "is not handled here");
            }
            string updatingFile = CurrentFile.FirmwareFileTypeString + ": " + CurrentFile.FileName;

            // Heartbeats are switched off during the transfer: for a PFC only object 0 and the
            // module itself; for ArcLink transfers all of them, after refreshing the module list.
            if (Module.IsPFC)
            {
                moduleUpdater.SystemConnect.SetModuleHeartBeatEnabled(0, false);
                moduleUpdater.SystemConnect.SetModuleHeartBeatEnabled(Module.ModuleId, false);
            }
            else if (!CurrentFile.FTPTransfer && !CurrentFile.HTTPTransfer)
            {
                moduleUpdater.UpdateModuleList();
                moduleUpdater.SetAllHeartBeats(false);
            }

            bool success;
            // Over FTP or HTTP, only a file of Unknown type triggers the batch transfer, which
            // sends the whole set; every other file is marked done without being sent on its own.
            if (CurrentFile.FTPTransfer || CurrentFile.HTTPTransfer)
            {
                if (CurrentFile.FirmwareFileType == FirmwareFileType.Unknown)
                {
                    success = await TransferToTargetModuleAsync(CurrentFile);
                }
                else
                {
                    success = true;
                }
            }

            else if (Module.HardwareRevision.StartsWith("G3894") && CurrentFile.FirmwareFileType == FirmwareFileType.MainCode && CurrentFile.Address == 0x30000)
            {
                // Main code for a module whose hardware revision starts with "G3894", placed at
                // 0x30000, goes through the split transfer in TransferMainToOldEnet.
                success = await TransferMainToOldEnet(CurrentFile);
            }
            else
            {
                success = await TransferToTargetModuleAsync(CurrentFile);
            }

            // A failed file stays pending, so MoreFileToTransfer and ExecutePreTransfer pick it
            // again on retry.
            CurrentFile.CheckFlag = !success;

            PrivitixLogger.Info("Updating Module", "System " + (success ? "successfully downloaded" : "failed to download") +
                " file " + updatingFile + " to module SSN " + Module.SiliconSerialNum.ToString());
            // After a failed ArcLink transfer the connection is reset and the code waits for the
            // system to reconnect, using cancelProcessTokenSource and a limit of 10.
            if (!success && !CurrentFile.FTPTransfer && !CurrentFile.HTTPTransfer)
            {
                PrivitixLogger.Info("Updating Module", "Resetting connection after file transfer failed.");
                if (UpdateProgressStatus != SystemUpdateStatus.Cancel)
                {
                    moduleUpdater.SystemConnect.ResetConnection();
                    Thread.Sleep(1000);
                    moduleUpdater.SystemConnect.WaitForSystemToReconnect(cancelProcessTokenSource.Token, 10);
                }
            }
            return success;
        }

        /// <summary>
        /// Parses decimal first, then a "0x"-prefixed hex value, both after trimming. For example,
        /// " 42 " gives 42 and "0x1F" gives 31, while "1F" fails and leaves 0.
        /// </summary>
        private bool StringToInt(string inputString, out int outputInt)
        {
            outputInt = 0;
            //try parsing as decimal first
            if (int.TryParse(inputString.Trim(), out outputInt))
                return true;

            //then try as hex
            string localString = inputString.Trim().ToUpper();
            if (localString.StartsWith("0X") &&
                int.TryParse(localString.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out outputInt))
                return true;
            return false;
        }

        /// <summary>
        /// Unsigned version of StringToInt, so "0xFFFFFFFF" parses to 4294967295, where the signed
        /// parser would fail.
        /// </summary>
        private bool StringToUInt(string inputString, out uint outputUInt)
        {
            outputUInt = 0;
            //try parsing as decimal first
            if (uint.TryParse(inputString.Trim(), out outputUInt))
                return true;

            //then try as hex
            string localString = inputString.Trim().ToUpper();
            if (localString.StartsWith("0X") &&
                uint.TryParse(localString.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out outputUInt))
                return true;
            return false;
        }

        /// <summary>
        /// Each value has the form "class,attribute,value". The value is written to every embedded
        /// object of that class, and saveFlashAttributes is set when any target attribute is
        /// dynamic. A class or attribute that does not parse, or an exception, returns false.
        /// </summary>
        private bool InitObjectAttributes(Dictionary<string, string> initSet, ref bool saveFlashAttributes)
        {
            PrivitixLogger.Info("Updating Module", "Initializing attributes.");
            try
            {
                foreach (KeyValuePair<string, string> kvp in initSet)
                {
                    string[] configElements = kvp.Value.Split(',');
                    // Entries with fewer than three comma-separated parts are skipped without an
                    // error.
                    if (configElements.Length >= 3)
                    {
                        int classId;
                        if (!StringToInt(configElements[0], out classId))
                        {
                            PrivitixLogger.Error("Updating Module", "InitObjectAttributes failed to find the module class " + configElements[0]);
                            return false;
                        }

                        uint attribIdUInt;
                        if (!StringToUInt(configElements[1], out attribIdUInt))
                        {
                            PrivitixLogger.Error("Updating Module", "InitObjectAttributes failed to find the module attribute " + configElements[1]);
                            return false;
                        }

                        // If no object of the class is mapped yet, the code waits 5 s once and
                        // refreshes the object list before searching.
                        if (!Module.EmbeddedObjects.Any(o => o.ClassEnum == LEALObject.NormalizeClass((ObjectClass)classId)))
                        {
                            Thread.Sleep(5000);
                            this.moduleUpdater.SystemConnect.UpdateSSNObjectList(Module);
                            PrivitixLogger.Debug("Updating Module", "InitObjectAttributes: Wait longer for mapping.");
                        }

                        bool found = false;
                        foreach (LEALObject embObj in Module.EmbeddedObjects)
                        {
                            if (embObj.ClassEnum == LEALObject.NormalizeClass((ObjectClass)classId))
                            {
                                found = true;
                                //save attr to flash if attribute is not saved yet
                                if (this.moduleUpdater.SystemConnect.LEALConnection.ReadAttributeEE(embObj.ObjectId, attribIdUInt, false) == AttributeEE.Dynamic)
                                {
                                    // A dynamic attribute is not persisted by the write alone, so
                                    // the caller must save flash attributes afterwards.
                                    PrivitixLogger.Debug("Updating Module", "Need to save attributes to flash");
                                    saveFlashAttributes = true;
                                }

                                // For Ethernet driver attribute 521, every non-digit character is
                                // removed before writing; for example, "12-34" becomes "1234".
                                if (embObj.ClassEnum == ObjectClass.EthernetDrvr && attribIdUInt == 521)
                                {
                                    configElements[2] = Regex.Replace(configElements[2], "[^0-9]", "");
                                }

                                this.moduleUpdater.SystemConnect.WriteAttribute(embObj.ObjectId, attribIdUInt,
                                    configElements[2].Trim(), true);

                                PrivitixLogger.Info("Updating Module", $"Initialized {(ObjectClass)classId} attribute {attribIdUInt} with {configElements[2]}");
                            }
                        }
                        // A missing object is logged but does not fail initialization.
                        if (!found)
                        {
                            PrivitixLogger.Error("Updating Module", "InitObjectAttributes failed to find a module of class "
                                + configElements[0] + " to initialize attribute " + configElements[1]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("Updating Module", "InitObjectAttributes failed due to exception: ", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the EE init set, then the factory set when access is Factory or ROOT and the unit
        /// is not being repaired. It then saves to flash if any written attribute was dynamic.
        /// False means a write step failed or the flash save threw.
        /// </summary>
        private bool InitEEAttributes()
        {
            int flashSaveObjectId = 0;
            bool saveFlashAttributes = false;

            PrivitixConfigRecord configRecord = Module.ConfigRecord;
            if (configRecord?.EEInit?.ConfigSet != null &&
                    configRecord.EEInit.ConfigSet.Count > 0 &&
                    !InitObjectAttributes(configRecord.EEInit.ConfigSet, ref saveFlashAttributes))
            {
                PrivitixLogger.Error("Updating Module", "Reinitialize failed to initialize the object attributes after booting to application");
                return false;
            }

            // Factory values are written only with Factory or ROOT access and are skipped entirely
            // for a customer unit in repair.
            if (moduleUpdater.UpdateAccess == TorreNixAccess.Factory || moduleUpdater.UpdateAccess == TorreNixAccess.ROOT)
            {
                if (configRecord?.EEInitFactory?.ConfigSet != null && 0 < configRecord.EEInitFactory.ConfigSet.Count)
                {
                    if (!repairCustomerUnit)
                    {
                        if (!InitObjectAttributes(configRecord.EEInitFactory.ConfigSet, ref saveFlashAttributes))
                        {
                            PrivitixLogger.Error("Updating Module", "Reinitialize failed to initialize object factory attributes after booting to application");
                            return false;
                        }
                    }
                }
            }
            // Waits 2 s after the writes, before deciding on the flash save.
            Thread.Sleep(2000);
            if (saveFlashAttributes)
            {
                try
                {
                    if (Module.ModuleId > 0)
                    {
                        // The save targets the module id minus the value in its CONT_OBJ_ID
                        // attribute. For example, module 12 reporting 2 saves object 10; a module
                        // id of 0 or less uses object 0.
                        flashSaveObjectId = Module.ModuleId -
                            moduleUpdater.SystemConnect.LEALConnection.ReadByteAttribute(Module.ModuleId,
                            Attributes.General.CONT_OBJ_ID);
                    }

                    PrivitixLogger.Info("Updating Process", $"Save flash attributes, object {flashSaveObjectId}");

                    moduleUpdater.SystemConnect.LEALConnection.SaveFlashAttributes(flashSaveObjectId, true);
                }
                catch (Exception ex1)
                {
                    PrivitixLogger.Warn("Updating Module", "Reinitialize caused an exception "
                        + ex1.Message + " when trying to flash save the attribute for module ID " + Module.ModuleId.ToString());
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads back each "class,attribute,expected" entry of the validate set and compares it
        /// with the expected value. The first missing object, failed read or mismatch returns
        /// false; an empty or absent set passes.
        /// </summary>
        private bool ValidateUpdate()
        {
            PrivitixConfigRecord configRecord = Module.ConfigRecord;
            if (configRecord?.Validate?.ConfigSet != null && configRecord.Validate.ConfigSet.Count > 0)
            {
                try
                {
                    foreach (KeyValuePair<string, string> kvp in configRecord.Validate.ConfigSet)
                    {
                        string[] configElements = kvp.Value.Split(',');
                        if (configElements.Length >= 3)
                        {
                            int classId;
                            // When the SfPage allows loading without a SAV file, entries whose key
                            // starts with "PARAM_" are not checked.
                            if (configRecord.SfPage.AllowNoSAVFileLoad && kvp.Key.StartsWith("PARAM_"))
                            {
                                PrivitixLogger.Debug("Updating Module", "Skipping Parameter Check Validation for FTP Transfers", moduleUpdater.controller_board_serial);
                                continue;
                            }

                            if (!StringToInt(configElements[0], out classId))
                            {
                                PrivitixLogger.Error("Updating Module", "InitObjectAttributes failed to find the module class "
                                    + configElements[0], moduleUpdater.controller_board_serial);
                                return false;
                            }

                            uint attribIdUInt;
                            if (!StringToUInt(configElements[1], out attribIdUInt))
                            {
                                PrivitixLogger.Error("Updating Module", "InitObjectAttributes failed to find the module attribute "
                                    + configElements[1], moduleUpdater.controller_board_serial);
                                return false;
                            }

                            LEALObject embObj = null;
                            // Tries up to 5 times, refreshing the object list after each 5 s wait,
                            // before failing.
                            for (int trial = 0; trial < 5; trial++)
                            {
                                // for two objectIds with the same class
                                if (classId == (int)ObjectClass.UserInterface || classId == (int)ObjectClass.PrivitixPowerSupply)
                                {
                                    embObj = FindUIMatch();
                                }
                                else
                                {
                                    // Bit 0x8000 of the object's class is cleared before
                                    // comparison, so both forms of a class match.
                                    embObj = Module.EmbeddedObjects.FirstOrDefault(obj =>
                                        ((int)obj.ClassEnum & ~0x8000) == (int)LEALObject.NormalizeClass((ObjectClass)classId));
                                }
                                if (embObj != null)
                                {
                                    PrivitixLogger.Debug("Updating Module", $"ValidateUpdate found object class id = {classId}");
                                    break;
                                }
                                Thread.Sleep(5000);
                                this.moduleUpdater.SystemConnect.UpdateSSNObjectList(Module);
                            }

                            if (embObj == null)
                            {
                                PrivitixLogger.Error("Updating Module", "Validation failed to find the module object with class " + classId.ToString(),
                                    moduleUpdater.controller_board_serial);
                                return false;
                            }

                            // read the attribute back to compare with desired one
                            if (!moduleUpdater.SystemConnect.ReadAttribute(embObj.ObjectId, attribIdUInt, out string setValue))
                            {
                                PrivitixLogger.Error("Updating Module",
                                     "Validation failed at reading object " + embObj.ObjectId.ToString() + "'s attribute " + attribIdUInt.ToString(),
                                     moduleUpdater.controller_board_serial);
                                return false;
                            }

                            // Text is compared first, trimmed and case-insensitive, then as
                            // numbers.
                            if (setValue.Trim().ToUpper() != configElements[2].Trim().ToUpper())
                            {
                                int intVal = 0, compareInt = 0;
                                uint readUIntVal = 0, compareUIntVal = 0;

                                // Numeric equality through either parser passes. For example, a
                                // read of "0x0A" matches an expected "10", because both parse to
                                // 10.
                                if (StringToInt(setValue, out intVal) && StringToInt(configElements[2], out compareInt) && intVal == compareInt ||
                                    StringToUInt(setValue, out readUIntVal) && StringToUInt(configElements[2], out compareUIntVal) && readUIntVal == compareUIntVal)
                                {
                                    // the attribute could be read out in differnt ways
                                }
                                else
                                {
                                    PrivitixLogger.Error("Updating Module",
                                                         "Validation failed at comparing obj  " +
                                                     embObj.ObjectId.ToString() + "'s attribute " + attribIdUInt.ToString() + " : " + setValue + " != " + configElements[2],
                                                     moduleUpdater.controller_board_serial);

                                    PrivitixLogger.Debug("Updating Module",
                                        "readIntVal " + intVal.ToString() + " compareIntVal " + compareInt.ToString() +
                                        " readUIntVal " + readUIntVal.ToString() + " compareUIntVal " + compareUIntVal.ToString(),
                                                    moduleUpdater.controller_board_serial);
                                    return false;
                                }
                            }
                            // Only the log text changes here. Unsigned attributes are shown in
                            // hex; for example, "255" is logged as "0xFF".
                            if (moduleUpdater.SystemConnect.ReadAttributeType(embObj.ObjectId, attribIdUInt, out PropertyType attribType))
                            {
                                if (attribType == PropertyType.UINT_T ||
                                    attribType == PropertyType.USHORT_T ||
                                    attribType == PropertyType.UCHAR_T)
                                {
                                    if (StringToUInt(setValue, out uint cleanValue))
                                    {
                                        //we want it in Hex for the log files
                                        setValue = $"0x{cleanValue:X}";
                                    }
                                }
                            }
                            PrivitixLogger.Debug("Updating Module", "Validated: Class " + classId.ToString() + " attribute " +
                                attribIdUInt.ToString() + " " + setValue + " == " + configElements[2],
                                    moduleUpdater.controller_board_serial);
                        }
                    }
                }
                catch (Exception ex)
                {
                    PrivitixLogger.Exception("Updating Module", "ValidateUpdate failed due to exception: ", ex, moduleUpdater.controller_board_serial);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Prefers a power-supply object and falls back to a user-interface object, both matched
        /// with bit 0x8000 cleared.
        /// </summary>
        private LEALObject FindUIMatch()
        {
            LEALObject embObj = Module.EmbeddedObjects.FirstOrDefault(obj =>
                    ((int)obj.ClassEnum & ~0x8000) == (int)LEALObject.NormalizeClass(ObjectClass.PrivitixPowerSupply));
            if (embObj == null)
            {
                embObj = Module.EmbeddedObjects.FirstOrDefault(obj =>
                    ((int)obj.ClassEnum & ~0x8000) == (int)LEALObject.NormalizeClass(ObjectClass.UserInterface));
            }
            return embObj;
        }

        /// <summary>
        /// Gives each firmware an address and size. An explicit InitAddress comes first, then the
        /// module's flash records, then the connection's defaults (overridden for two hardware
        /// revisions). Files with none of these are left to the user. It returns false, with status
        /// Stop, only when the user declines to continue.
        /// </summary>
        private bool UpdateFirmwareAddressAndSize()
        {
            bool shouldContinue = false;
            Dictionary<int, PrivitixFirmwareFlashRecord> firmwareRecords = null;
            try
            {
                firmwareRecords = Module.ReadFirmwareFlashRecords(moduleUpdater.SystemConnect.LEALConnection, true);
            }
            catch (ArcLinkError arcErr)
            {
                // When the module does not support the read action in application mode, it is
                // briefly put into bootstrap (heartbeat off) to read the records, then taken out
                // again. Other ArcLink errors leave the records null.
                if (arcErr.error == ErrorCode.ActionNotFound && !moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                {
                    moduleUpdater.SystemConnect.SetModuleHeartBeatEnabled(Module.ModuleId, false);
                    moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, true);
                    WaitForModuleBackOnline();
                    firmwareRecords = Module.ReadFirmwareFlashRecords(moduleUpdater.SystemConnect.LEALConnection, true);
                    moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false);
                    WaitForModuleBackOnline();
                }
            }

            foreach (PrivitixFirmware fw in FirmwareList)
            {
                // SWU files on a USB update are copied to a drive rather than flashed, so they
                // need no address.
                if (usesUSB && fw.FileName.ToUpper().EndsWith(".SWU"))
                {
                    continue;
                }

                // An explicit init address wins, with the size taken from the local file's length.
                if (fw.InitAddress != PrivitixFirmware.NonExistAddressAndSize)
                {
                    fw.UpdateAddressAndSize(fw.InitAddress, (uint)new FileInfo(fw.FileName).Length);
                }
                else if (firmwareRecords != null && 0 < firmwareRecords.Count && firmwareRecords.ContainsKey(fw.FirmwareFileTypeId))
                {
                    // Flash records are keyed by the firmware type id.
                    fw.UpdateAddressAndSize(firmwareRecords[fw.FirmwareFileTypeId].Address, firmwareRecords[fw.FirmwareFileTypeId].Size);
                }
                else if (fw.FirmwareFileType != FirmwareFileType.Unknown)
                {
                    uint address = PrivitixFirmware.NonExistAddressAndSize;
                    uint size = PrivitixFirmware.NonExistAddressAndSize;
                    // Defaults come from the connection. For hardware revisions starting with
                    // "G11514-" or "G10775-", the table below replaces them for the listed file
                    // types; other types keep the defaults.
                    moduleUpdater.SystemConnect.LEALConnection.GetDefaultAddressAndSize(Module.ModuleId, fw.FirmwareFileType, ref address, ref size);

                    if (Module.HardwareRevision.StartsWith("G11514-") || Module.HardwareRevision.StartsWith("G10775-"))
                        switch (fw.FirmwareFileType)
                        {
                            case FirmwareFileType.BootStrap:
                                address = 0x378000;
                                size = 0x10000;
                                break;
                            case FirmwareFileType.BootCode:
                                address = 0x80000;
                                size = 0x30000;
                                break;
                            case FirmwareFileType.MainCode:
                                address = 0x98000;
                                size = 0x48000;
                                break;
                            case FirmwareFileType.Diag:
                                address = 0xD0088000;
                                size = 0x30000;
                                break;
                            case FirmwareFileType.Attributes:
                                address = 0x302000;
                                size = 0x5C000;
                                break;
                            case FirmwareFileType.Weldset:
                                address = 0xD00A0000;
                                size = 0xC0000;
                                break;

                            default:
                                break;
                        }

                    fw.UpdateAddressAndSize(address, size);
                }
                else
                {
                    // For a file whose type is unknown and that has no address, the user decides
                    // whether to continue.
                    PrivitixLogger.ErrorWithResponse("Updating Module", "UpdateFirmwareAddressAndSize could not decide on the file address for firmware id: " +
                        fw.FirmwareFileTypeId.ToString(), "This may cause the system only be partially updated, do you still want to continue?",
                        ref shouldContinue);
                    if (!shouldContinue)
                    {
                        UpdateProgressStatus = SystemUpdateStatus.Stop;
                        return false;
                    }
                    else
                    {
                        // Continuing stores the nonexistent-address marker, which makes
                        // TransferToTargetModuleAsync refuse this file later.
                        fw.UpdateAddressAndSize(PrivitixFirmware.NonExistAddressAndSize, PrivitixFirmware.NonExistAddressAndSize);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Copies every pending SWU file to the chosen folder, replacing earlier files with the
        /// same name prefix. It builds a report text for the UI. It returns false only when the
        /// path's drive root is missing.
        /// </summary>
        public bool CopyAllSWUFilesToDrive(string fullPathName, PrivitixFirmware[] firmwares, out string fileList)
        {
            fileList = string.Empty;
            // The first two characters are taken as the drive root; for example, "E:\Updates"
            // checks "E:".
            if (!Directory.Exists(fullPathName.Substring(0, 2)))
            {
                return false;
            }

            StringBuilder fileListBuilder = new StringBuilder("File(s) saved to USB drive (" + fullPathName + ")");
            string updateTarget = "module";

            fileListBuilder.Append(":");

            foreach (PrivitixFirmware firmware in firmwares)
            {
                if (firmware != null && firmware.CheckFlag && File.Exists(firmware.FileName)
                    && firmware.FileName.ToUpper().EndsWith(".SWU"))
                {
                    string fn = Path.GetFileName(firmware.FileName);
                    string saveLocation = Path.Combine(fullPathName, fn);
                    // The part before the first '-' is used as the prefix of old files to delete;
                    // for example, "ABC-2.0.swu" removes every "ABC*" file in the folder first.
                    string[] updateFile = fn.Split('-');

                    DeleteExistingSWUFiles(fullPathName, updateFile[0]);

                    File.Copy(firmware.FileName, saveLocation, true);

                    // Cleared as soon as the copy is attempted, so the file is not offered again
                    // even if the copy failed.
                    firmware.CheckFlag = false;

                    fileListBuilder.Append(Environment.NewLine);
                    fileListBuilder.Append(fn + ": ");

                    if (!File.Exists(saveLocation))
                    {
                        fileListBuilder.Append("Failed to copy to " + fullPathName);
                    }
                    else
                    {
                        if (fn.ToUpper().StartsWith(PipefabFeederUIPrefix))
                        {
                            updateTarget = "PipeFab UI";
                        }
                        else if (fn.ToUpper().StartsWith(PipefabRemoteUIPrefix))
                        {
                            updateTarget = "PipeFab remote UI";
                        }
                        else if (fn.ToUpper().StartsWith(Operator300CPatch))
                        {
                            updateTarget = "300C UI";
                        }

                        fileListBuilder.Append(updateTarget);
                        NotifyPropertyChanged("NextFileReady");
                    }
                    NotifyPropertyChanged("NextFileReady");
                }
            }
            PrivitixLogger.Info("Updating " + updateTarget, fileListBuilder.ToString());

            fileList = fileListBuilder.ToString();

            return true;
        }

        /// <summary>
        /// Delete failures are logged and otherwise ignored, so the copy that follows still runs.
        /// </summary>
        private void DeleteExistingSWUFiles(string path, string baseSW)
        {
            try
            {
                foreach (string oldFile in Directory.EnumerateFiles(path, baseSW + "*"))
                {
                    File.Delete(oldFile);
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Error("Updating Module", ex.Message);
            }
        }

        /// <summary>
        /// Runs the Preparing work in order: class check, file ordering, custom weld set backup,
        /// bootstrap setup for PFC and WIFI modules, firmware preparation, then either the USB copy
        /// or creation of the transfer manager with addresses and progress hook. False means the
        /// step failed and will be retried.
        /// </summary>
        private bool PrepareModuleForUpdate()
        {
            if (moduleUpdater == null || Module == null)
            {
                PrivitixLogger.Error("Updating Module", "Invalid module.");
                return false;
            }

            if (Module.ConfigRecord?.SfPage?.Firmwares == null || Module.ConfigRecord.SfPage.Firmwares.Length == 0)
            {
                PrivitixLogger.Warn("Updating Module", $"No configuration found for module (SSN {Module.SiliconSerialNum}).");
                return false;
            }

            // The class check runs before ordering because later branches test IsController, IsPFC
            // and IsWIFI.
            Module.CheckModuleClass();

            ArrangeFirmwareFileSequence();

            StringBuilder listStr = new StringBuilder("Module " + Module.ModuleInfoShortString + " update starts with objects:");
            foreach (LEALObject obj in Module.EmbeddedObjects)
            {
                listStr.Append("  " + obj.ClassEnum.ToString());
            }

            PrivitixLogger.Info("Updater Module", "StartSystemModuleUpdate " + listStr);

            // upon system update, if tehre is custom weldset required to be installed and custom weldset is not undefault weldset
            if (Module.IsController)
            {
                // When a custom weld set is selected for install on a controller, the existing
                // user weld set is backed up first. A failed read or backup stops preparation.
                bool customWeldSetRequested = false;
                foreach (PrivitixFirmware firmware in FirmwareList)
                {
                    if (firmware.FirmwareFileType == FirmwareFileType.CustomWeldSet && firmware.InstallFile)
                    {
                        customWeldSetRequested = true;
                        break;
                    }
                }

                if (customWeldSetRequested)
                {
                    // In bootstrap the weld sets cannot be read, so preparation continues without
                    // a backup.
                    if (!moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                    {
                        BackupRestoreModel aBackupModel = new BackupRestoreModel(moduleUpdater.SystemConnect);
                        if (!aBackupModel.ReadWeldSets())
                        {
                            PrivitixLogger.Error("Updating Module", "Failed to read the weldsets for " + Module.SiliconSerialNum.ToString());
                            return false;
                        }

                        if (aBackupModel.CanBackupWeldSetUser)
                        {
                            bool success = aBackupModel.BackupCustomWeldSet(null, null);
                            PrivitixLogger.Debug("Updating Module", "Backing up a custom weld set (" + aBackupModel.WeldSetUser.FileName + ") is " + (success ? "successful" : "failed"));

                            if (!success)
                                return false;
                        }
                        else
                            PrivitixLogger.Debug("Updating Module", "There is no custom weld set to be backed up");

                    }
                    else
                    {
                        PrivitixLogger.Warn("Updating Module", "Module " + Module.SiliconSerialNum.ToString() +
                            " is in bootstrap, cannot determine if it needs backing up user weld set, continue since it asked user before");
                    }
                }
            }

            // PFC modules must be in true bootstrap before transfer. Like the WIFI branch below,
            // this runs only while actionTaken is false, so a retried step skips it.
            if (Module.IsPFC && !actionTaken)
            {
                try
                {
                    // With no system controller, the PFC is put into bootstrap right away.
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

                    if (!moduleUpdater.SystemConnect.ReadBooleanAttribute(Module.ModuleId, Attributes.PFC.TRUE_BOOTSTRAP, out bool trueBootstrap))
                    {
                        PrivitixLogger.Error("Updating Module", "PrepareModuleForUpdate failed at reading TrueBootstrap, stop transferring it");
                        return false;
                    }
                    // After switching true bootstrap on, preparation still returns false, so this
                    // Preparing pass counts as failed and Update retries it.
                    if (!trueBootstrap)
                    {
                        PrivitixLogger.Info("Updating Module", "PrepareModuleForUpdate is setting the PFC to TrueBootStrap");
                        if (!moduleUpdater.SystemConnect.WriteBooleanAttribute(Module.ModuleId, Attributes.PFC.TRUE_BOOTSTRAP, true))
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
                // WIFI modules are updated from main mode, so bootstrap is left here; errors are
                // ignored.
                if (moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                {
                    PrivitixLogger.Info("Updating Module", "PrepareModuleForUpdate's setting WIFI to MAIN for update");
                    try { moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false); }
                    catch { }
                }
            }

            PrepareFirmwares();

            // A USB update that was not started from USB ends preparation with the drive copy.
            if (usesUSB && !startedFromUSB)
            {
                return PrepareUSBDriveForUpdate();
            }

            // FTP takes priority over HTTP when both appear in the list.
            if (FirmwareList.Any(f => f.FTPTransfer == true))
            {
                fileTransferManager = new FTPManager(moduleUpdater.SystemConnect);
            }
            else if (FirmwareList.Any(f => f.HTTPTransfer == true))
            {
                fileTransferManager = new HTTPManager(this.moduleUpdater.SystemConnect, this.Module, this.moduleUpdater.UpdateAccess,
                     FirmwareList.Any(f => f.HTTPProxyRequired == true));
            }

            UpdateFirmwareAddressAndSize();
            if (moduleUpdater.SystemConnect != null)
            {
                // Removing the handler before adding it prevents a double subscription on retry;
                // Update's finally block removes it again.
                moduleUpdater.SystemConnect.LEALConnection.OnSendFileProgress -= SendFileProgressHandler;
                moduleUpdater.SystemConnect.LEALConnection.OnSendFileProgress += SendFileProgressHandler;
            }

            return true;
        }

        /// <summary>
        /// Returns false with the step set to Finishing when the package has no SWU file. Otherwise
        /// it prompts for a drive and copies the files, unless copying is skipped. A missing or
        /// empty path also moves straight to Finishing.
        /// </summary>
        private bool PrepareUSBDriveForUpdate()
        {
            if (Module.ConfigRecord.SfPage.Firmwares.FirstOrDefault(fw => fw.FileName.ToUpper().EndsWith(".SWU")) == null)
            {
                UpdateStep = UpdateStepEnum.Finishing;
                return false;
            }

            string usbDrivePath = moduleUpdater.NotifyViewModelToPromptForUSBDriveLocal();

            // With copying skipped, the UI is still notified, with an empty file list.
            if (moduleUpdater.SkipCopyFirmwareToUSB)
            {
                moduleUpdater.NotifyViewModelToPromptUSBDriveUI("");
            }
            else if (string.IsNullOrEmpty(usbDrivePath))
            {
                PrivitixLogger.Error("Updater Module", "Elected not to copy files to an USB");
                UpdateStep = UpdateStepEnum.Finishing;
            }
            else if (!Directory.Exists(usbDrivePath))
            {
                PrivitixLogger.Error("Updater Module", "Selected a USB drive which does not exist");
                UpdateStep = UpdateStepEnum.Finishing;
            }
            else
            {
                if (CopyAllSWUFilesToDrive(usbDrivePath, Module.ConfigRecord.SfPage.Firmwares, out string fileList))
                {
                    moduleUpdater.NotifyViewModelToPromptUSBDriveUI(fileList);
                }
            }

            return true;
        }

        /// <summary>
        /// Selects the first pending file as CurrentFile and puts the module in the mode it needs:
        /// PFCs are left alone, WIFI, FTP and HTTP updates run from main mode, and other modules
        /// switch bootstrap to match the file's UpdateInBoot. Nothing happens when no file is
        /// pending.
        /// </summary>
        private void ExecutePreTransfer()
        {
            CurrentFile = FirmwareList.FirstOrDefault(fw => fw.CheckFlag == true);
            if (CurrentFile == null)
                return;

            NotifyPropertyChanged("NextFileReady");
            NotifyPropertyChanged("UpdateProcessStatus");
            PrivitixLogger.Info("Updating Module", "Prepare to transfer " + CurrentFile.FirmwareFileTypeString + " file.");

            if (Module.IsPFC)
            {
                PrivitixLogger.Info("Updating Module", "ExecutePreTransfer does nothing for PFC board, assumed its in true bootstrap");
                return;
            }
            else if (Module.IsWIFI || usesFTP || this.usesHTTP)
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
                // The heartbeat is switched off before entering bootstrap, and the mode is written
                // only when it differs.
                bool isCurrentlyInBootStrap = moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId);
                if (!isCurrentlyInBootStrap && CurrentFile.UpdateInBoot)
                {
                    moduleUpdater.SystemConnect.SetModuleHeartBeatEnabled(Module.ModuleId, false);
                }
                if (isCurrentlyInBootStrap != CurrentFile.UpdateInBoot)
                {
                    moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, CurrentFile.UpdateInBoot);
                }
            }
        }

        /// <summary>
        /// Acts only for files with RequireReset. Controllers whose weld set changed get a full
        /// system reset; other ArcLink modules leave bootstrap or get a module reset. PFC and WIFI
        /// boards are skipped.
        /// </summary>
        private void ExecutePostTransfer()
        {
            if (CurrentFile == null || !CurrentFile.RequireReset)
                return;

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
            //reset if this is OS and weldset has been changed
            if (Module.IsController && _weldSetChanged)
            {
                // The controller leaves bootstrap and is given 5 s before the system reset; errors
                // from the reset are ignored.
                if (moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                {
                    PrivitixLogger.Info("Updating Module", $"ExecutePostTransfer taking module {Module.ModuleId} out of bootstrap");
                    moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false);
                    Thread.Sleep(5000);
                }
                try
                {
                    PrivitixLogger.Info("Updating Module", "ExecutePostTransfer: Resetting the System due to weld set upgrade");
                    moduleUpdater.SystemConnect.LEALConnection.ResetSystem(15);
                }
                catch { }
                Thread.Sleep(2000);
                return;
            }
            // FTP and HTTP updates get no reset here.
            if (!usesFTP && !usesHTTP)
            {
                if (moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                {
                    PrivitixLogger.Info("Updating Module", $"ExecutePostTransfer taking module {Module.ModuleId} out of bootstrap");
                    moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false);
                }
                else
                {
                    PrivitixLogger.Info("Updating Module", $"ExecutePostTransfer resetting module {Module.ModuleId}");
                    moduleUpdater.SystemConnect.WriteBooleanAttribute(Module.ModuleId, Attributes.General.RESET, true);
                }
            }
        }

        /// <summary>
        /// After all files are sent, a WIFI module on ArcLink gets its program image set; any other
        /// module is taken out of bootstrap if it is still in it.
        /// </summary>
        private void FinishFirmwareTransfer()
        {
            if (Module.IsWIFI && !usesFTP && !usesHTTP)
            {
                PrivitixLogger.Debug("Updating Module", "FinishFirmwareTransfer setting WIFI's ProgramImage");
                moduleUpdater.SystemConnect.SetProgramImage(Module.ModuleId);
            }
            else if (moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
            {
                PrivitixLogger.Debug("Updating Module", "FinishFirmwareTransfer taking module out of bootstrap");
                moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false);
            }

        }

        /// <summary>
        /// Polls about once a second until the module answers or the reboot window ends. A
        /// cancelled token sets status Cancel. A failure pushes failedRetries to maxRetries, so if
        /// the step then fails, Update goes straight to its retry prompt.
        /// </summary>
        public bool WaitForModuleBackOnline()
        {
            bool success = false;
            if (cancelProcessTokenSource == null)
                cancelProcessTokenSource = new CancellationTokenSource();

            if (CurrentFile != null && CurrentFile.TimeOut != 0)
                PrivitixLogger.Debug("Updating Module", $"WaitForModuleBackOnline, Current File Timeout(s): {CurrentFile?.TimeOut}");

            // Determine the reboot period
            long rebootTimeMilliSeconds = CurrentFile != null && CurrentFile.TimeOut > 0
                ? CurrentFile.TimeOut * 1000
                : Math.Max(maxRebootWaitMiliSeconds, 60000);

            // The window is the current file's TimeOut in seconds when it has one, otherwise
            // maxRebootWaitMiliSeconds with a floor of 60000 ms. For example, TimeOut 30 gives
            // 30000 ms.
            Stopwatch seconds = new Stopwatch();
            seconds.Restart();

            var initialMapping = true;
            while (seconds.ElapsedMilliseconds < rebootTimeMilliSeconds)
            {
                try
                {
                    if (cancelProcessTokenSource.Token.IsCancellationRequested)
                    {
                        UpdateProgressStatus = SystemUpdateStatus.Cancel;
                        break;
                    }

                    if (moduleUpdater.CheckForModuleBackOnLine(Module, cancelProcessTokenSource.Token))
                    {
                        success = true;
                        break;
                    }
                }
                catch (ModuleUpdaterUserCancelException ex)
                {
                    PrivitixLogger.Exception("Updating Module", "WaitForModuleBackOnline exception - ModuleUpdaterUserCancelException: ", ex);
                    break;  // handle exception thrown out here
                }
                catch (ModuleUpdaterSystemStopException exn)
                {
                    PrivitixLogger.Exception("Updating Module", "WaitForModuleBackOnline exception- ModuleUpdaterSystemStopException: ", exn);
                    break;
                }
                catch (Exception e)
                {
                    PrivitixLogger.Exception("Updating Module", "WaitForModuleBackOnline caused an exception: ", e);
                }

                // The waiting counter moves only for ArcLink waits. UpdateWaitingProgress can
                // throw on Cancel, Stop or TimeOut; the exception is outside the try above and
                // propagates to the caller.
                if (CurrentFile == null || !CurrentFile.FTPTransfer && !CurrentFile.HTTPTransfer)
                {
                    UpdateWaitingProgress(++WaitingProgress);
                }

                // MappingInProgress is raised once, on the first pass that did not succeed, and
                // cleared after the loop whatever the result.
                if (initialMapping)
                {
                    this.moduleUpdater.SystemConnect.MappingInProgress = true;
                    PrivitixLogger.Debug("Updating Module", "WaitForModuleBackOnline: Waiting for module to remap.");
                    initialMapping = false;
                }

                Thread.Sleep(1000);
            }
            seconds.Stop();

            if (!initialMapping)
            {
                PrivitixLogger.Debug("Updating Module", "WaitForModuleBackOnline: Module is " + (success ? "mapped" : "not mapped"));
            }

            this.moduleUpdater.SystemConnect.MappingInProgress = false;

            if (success == false)
            {
                failedRetries = maxRetries;
            }

            return success;
        }

        /// <summary>
        /// Progress callback for both ArcLink and the FTP/HTTP managers. It records whole percents
        /// (42.7 becomes 42), notifies only on change, and throws on Cancel or Stop to abort the
        /// transfer under way.
        /// </summary>
        private bool SendFileProgressHandler(double percent)
        {
            if (UpdateProgressStatus == SystemUpdateStatus.Cancel)
            {
                CurrentFile.KeepCount = (int)(percent);
                CurrentFile.FirmwareInfo.SetKeepCount((int)(percent));
                NotifyPropertyChanged("DownloadProgress");

                throw new ModuleUpdaterUserCancelException();
            }
            if (UpdateProgressStatus == SystemUpdateStatus.Stop)
            {
                throw new ModuleUpdaterSystemStopException();
            }

            if (CurrentFile != null && CurrentFile.KeepCount != (int)(percent))
            {
                CurrentFile.KeepCount = (int)(percent);
                CurrentFile.FirmwareInfo.SetKeepCount((int)(percent));
                NotifyPropertyChanged("DownloadProgress");
            }
            return true;
        }

        /// <summary>
        /// Runs one step's work and returns whether it succeeded. Each step first checks its
        /// conditions and that the module is online, unless the action has already run. actionTaken
        /// is then set to !failedBeforeAction so retries skip side effects that completed.
        /// </summary>
        private async Task<bool> HandleUpdateStepAsync()
        {
            bool success = true;
            UpdateStepEnum doingStep = UpdateStep;
            bool failedBeforeAction = false;
            try
            {
                // Returns before actionTaken is updated, so a cancel keeps the true value set in
                // StepConditionsAreValid.
                if (!StepConditionsAreValid(doingStep))
                {
                    return false;
                }

                // An offline module fails the step only if the action has not yet run; after the
                // action, the step's own wait decides.
                if (!WaitForModuleBackOnline() && !actionTaken)
                {
                    PrivitixLogger.Error("Updating Module", "Module " + Module.SiliconSerialNum.ToString() +
                        " is not on line at step " + doingStep.ToString());
                    return false;
                }

                switch (doingStep)
                {
                    // The module's embedded objects are refreshed from its serial number first. An
                    // empty list fails the step before any action.
                    case UpdateStepEnum.Preparing:
                        List<LEALObject> embObjList = moduleUpdater.SystemConnect.GetSSNObjectList(Module.SiliconSerialNum);
                        if (embObjList != null && 0 < embObjList.Count)
                        {
                            Module.SetEmbeddedObjects(embObjList);
                        }
                        else
                        {
                            success = false;
                        }
                        if (success)
                        {
                            success = PrepareModuleForUpdate();
                        }
                        else
                        {
                            failedBeforeAction = true;
                        }
                        break;
                    // The pre-transfer action runs only once per step. Success then depends on the
                    // module being online again after any mode change.
                    case UpdateStepEnum.PreTransferringBootCode:
                        if (!actionTaken)
                        {
                            ExecutePreTransfer();
                        }
                        success = WaitForModuleBackOnline();
                        UpdateWaitingProgress(100);
                        NotifyPropertyChanged("RunningState");
                        break;
                    case UpdateStepEnum.TransferringBootCode:
                        if (CurrentFile != null)
                        {
                            success = await TransferFirmwareFileAsync();
                        }
                        break;
                    // After the boot code, heartbeats stay off and addresses and sizes are read
                    // again from the module before the remaining files.
                    case UpdateStepEnum.PostTransferringBootCode:
                        if (!actionTaken)
                        {
                            ExecutePostTransfer();
                        }
                        success = WaitForModuleBackOnline();
                        if (success)
                        {
                            moduleUpdater.SystemConnect.SetModuleHeartBeatEnabled(Module.ModuleId, false);
                            UpdateWaitingProgress(100);
                            CurrentFile = null;
                            success = UpdateFirmwareAddressAndSize();
                            NotifyPropertyChanged("RunningState");
                        }
                        break;
                    case UpdateStepEnum.PreTransferring:
                        if (!actionTaken)
                        {
                            ExecutePreTransfer();
                        }
                        success = WaitForModuleBackOnline();
                        if (!success)
                            break;
                        UpdateWaitingProgress(100);
                        NotifyPropertyChanged("RunningState");
                        break;
                    case UpdateStepEnum.Transferring:
                        if (CurrentFile != null)
                        {
                            success = await TransferFirmwareFileAsync();
                        }
                        break;
                    case UpdateStepEnum.PostTransferring:
                        if (!actionTaken)
                        {
                            ExecutePostTransfer();
                        }
                        // FTP and HTTP skip the online wait after transfer.
                        if (!usesFTP && !usesHTTP)
                        {
                            success = WaitForModuleBackOnline();
                        }
                        if (success)
                        {
                            UpdateWaitingProgress(100);
                            CurrentFile = null;
                            NotifyPropertyChanged("RunningState");
                        }
                        break;
                    // Succeeds only when the module is online and out of bootstrap. Otherwise the
                    // waiting counter is bumped and the step retried.
                    case UpdateStepEnum.DoneTransferring:
                        if (!actionTaken)
                        {
                            FinishFirmwareTransfer();
                        }
                        success = WaitForModuleBackOnline();
                        if (success)
                            success = !moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId);
                        if (!success)
                        {
                            PrivitixLogger.Info("Updating Module", "DoneTransferring is still in bootstrap");
                            UpdateWaitingProgress(++WaitingProgress);
                            NotifyPropertyChanged("RunningState");
                        }
                        break;
                    // Refreshes the object list, writes EE attributes (once per step), waits
                    // online and checks the module is out of bootstrap. Factory controllers also
                    // get their license keys set. A failed refresh or wait counts as failing
                    // before the action, so the init runs again on retry.
                    case UpdateStepEnum.EEInitializing:
                        success = moduleUpdater.SystemConnect.UpdateSSNObjectList(Module);
                        if (success)
                            success = actionTaken || InitEEAttributes();
                        else
                            failedBeforeAction = true;
                        if (success)
                            success = WaitForModuleBackOnline();
                        else
                            failedBeforeAction = true;
                        if (success)
                            success = !moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId);
                        if (success && moduleUpdater.UpdateAccess == TorreNixAccess.Factory && Module.IsController)
                        {
                            success = TryInitializeLicenseKey();
                        }
                        if (success)
                        {
                            UpdateWaitingProgress(100);
                            NotifyPropertyChanged("RunningState");
                        }
                        break;

                    // Validation runs only after a successful object list refresh.
                    case UpdateStepEnum.Validating:
                        success = moduleUpdater.SystemConnect.UpdateSSNObjectList(Module);
                        if (success)
                        {
                            success = ValidateUpdate();
                        }
                        else
                        {
                            failedBeforeAction = true;
                        }
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("Updating Module", "HandleUpdateStep failed due to exception: ", ex);
                return false;
            }

            // A failure before the action leaves actionTaken false, so the next attempt runs the
            // action in full.
            actionTaken = !failedBeforeAction;
            return success;
        }

        /// <summary>
        /// Returns false on cancel (marking the action as taken) or when an FTP/HTTP transfer has
        /// lost the ArcLink connection. A USB update reaching Validating while disconnected gets a
        /// connection reset and a wait of up to 60 first.
        /// </summary>
        private bool StepConditionsAreValid(UpdateStepEnum updateStep)
        {
            if (UpdateProgressStatus == SystemUpdateStatus.Cancel)
            {
                actionTaken = true;
                return false;
            }

            if (!moduleUpdater.SystemConnect.LEALConnection.Connected && CurrentFile != null)
                if (CurrentFile.FTPTransfer || CurrentFile.HTTPTransfer)   // only stop when transfer fails
                    return false;

            if (usesUSB && updateStep == UpdateStepEnum.Validating && !moduleUpdater.SystemConnect.LEALConnection.Connected)
            {
                // trying to avoid resetting connection for Pipefab now as it takes quite a lot of time.
                PrivitixLogger.Info("Updating Module", "HandleUpdateProcess: Reset Connection after Pipefab/300CGUI update");
                moduleUpdater.SystemConnect.ResetConnection();
                Thread.Sleep(1000);
                moduleUpdater.SystemConnect.WaitForSystemToReconnect(cancelProcessTokenSource.Token, 60);
            }
            return true;
        }

        /// <summary>
        /// Numeric ids shared with the device protocol: actions, license attributes, error codes
        /// and flags. The license code here uses the license-related entries.
        /// </summary>
        private static class ALTCPDefs
        {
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

            public const int ACT_SET_CONTROLS_ID = 200;

            public const int ACT_WC_WTBL_SEARCH_ID = 0x200;

            public const int ACT_WC_READ_PROCEDURE_DATA_ID = 0x201;

            public const int ACT_WC_READ_MODE_DATA_ID = 0x202;

            public const int ACT_WC_READ_TRIM_INFO_ID = 0x203;

            public const int ACT_WC_GET_TRIM_SCALED_ID = 0x204;

            public const int ACT_WC_GET_TRIMS_UNSCALED_ID = 0x205;


            public const int ACT_GET_WP_REL_SEQ_LIMS_ID = 0x207;

            public const int ACT_WC_SET_CONTROL_VARIABLES_ID = 0x208;
            public const int ACT_WC_CALCULATE_SYNWFS = 0x209;
            public const int ACT_WC_SEND_MODE0_TO_FGEN_ID = 0x20A;
            public const int ACT_WC_UPDATE_MODE_0_VARIABLES_ID = 0x20B;
            public const int ACT_WC_GET_INDUCTANCE_TABLE = 0x20f;

            public const int ACT_WC_GET_FLASH_ATTRS_ID = 0x212;
            public const int ACT_WC_GET_FLASH_ATTRS_FORMAT_ID = 0x213;
            public const int ACT_WC_READ_SYN_DATA_ID = 0x214;
            public const int ACT_WC_READ_END_CYCLE_DATA_ID = 0x215;
            public const int ACT_WC_SLAVE_ID = 0x216;
            public const int ACT_WC_READ_SYS_INTRFCE_ITEMS_ID = 0x217;
            public const int ACT_WC_GET_EDS_DATA = 0x218;
            public const int ACT_WC_EDS_DATA_ID = 0x218;
            public const int ACT_WC_OUTPUT_DISABLE_ID = 0x219;
            public const int ACT_WC_GET_AMPS_FOR_WP_ID = 0x21A;

            public const int ACT_WC_GET_CATEGORY_NAME_ID = 0x21D;
            public const int ACT_WC_GET_SYSTEM_TYPE_NAME_ID = 0x21E;
            public const int ACT_WC_GET_MODES_IN_SYS_TYPE_ID = 0x21F;
            public const int ACT_WC_GET_AUTO_VALUES = 0x220;
            public const int ACT_WC_SET_AUTO_ENABLE_ID = 0x221;
            public const int ACT_WC_SET_TOUCH_RETRACT_ID = 0x222;
            public const int ACT_WC_SET_LFP_DATA_ID = 0x223;
            public const int ACT_WC_GET_TOUCH_RETRACT_ID = 0x224;
            public const int ACT_WC_GET_LFP_DATA_ID = 0x225;
            public const int ACT_WC_READ_PROCEDURE_DATA_EXT_ID = 0x226;
            public const int ACT_WC_READ_PROC_DATA_SHORT_ID = 0x227;
            public const int ACT_WC_GET_WIRE_TYPE_STR = 0x228;
            public const int ACT_WC_AUTO_DATA_ID = 0x229;
            public const int ACT_WC_GET_RAMPING_DATA_ID = 0x22A;
            public const int ACT_WC_SET_RAMPING_DATA_ID = 0x22B;
            public const int ACT_WC_GET_MODE_SPECIFIERS_ID = 0x22C;
            public const int ACT_WC_WTBL_SEARCH_EXT_ID = 0x22D;

            /// <summary>
            /// The action SetLicense invokes with the 16-byte request.
            /// </summary>
            public const int ACT_WC_SET_LICEXP_ID = 600;

            public const int ACT_WS_WRITE_VALUES_ID = 0x200;

            public const int ACT_WS_READ_VALUES_ID = 0x201;

            /// <summary>
            /// Matches the 16 bytes SetLicense builds: 2 + 2 + 4 + 4 + 4.
            /// </summary>
            public const int ACT_WC_SET_LICEXP_RQ_SZ = 16;
            public const int ACT_WC_SET_LICEXP_MAXRS_SZ = 0;
            public const int ACT_WC_SET_LICEXP_RS_SZ = 0;

            /// <summary>
            /// The license methods compare ArcLinkError codes with 0x81 and 0x82 to start the
            /// clock-reset recovery.
            /// </summary>
            public const short ACT_WC_SET_LICEXP_BAD_ID = 0x80;
            public const short ACT_WC_SET_LICEXP_TIME_LIM = 0x81;
            public const short ACT_WC_SET_LICEXP_EXP_DATE = 0x82;

            /// <summary>
            /// CheckForHF needs both HF attributes to exist. The license-date attributes are read
            /// as ushort day counts in TryInitializeLicenseKey.
            /// </summary>
            public const UInt16 ACT_WC_HF_AUTHORIZED_ATTR = 0x7E00;
            public const UInt16 ACT_WC_HF_LIC_DATE_ATTR = 0x7E02;

            public const UInt16 ACT_WC_HDT_AUTHORIZED_ATTR = 0x7E03;
            public const UInt16 ACT_WC_HDT_LIC_DATE_ATTR = 0x7E04;

            /// <summary>
            /// Bit flags. ALL_B is 0x1 | 0x2 | 0x4 = 0x7, and RESETRTC_B is the one sent on the
            /// recovery attempt.
            /// </summary>
            public const UInt16 LICEXP_FLAGS_NORMAL_B = 0x0000;
            public const UInt16 LICEXP_FLAGS_DISTMR_B = 0x0001;
            public const UInt16 LICEXP_FLAGS_RESETRTC_B = 0x0002;
            public const UInt16 LICEXP_FLAGS_IGNORRTC_B = 0x0004;
            public const UInt16 LICEXP_FLAGS_FOREVER_B = 0x0008;
            public const UInt16 LICEXP_FLAGS_ALL_B = 0x0007;


            /// <summary>
            /// SetHFLicense and SetHDTLicense accept only Production and return false for any other
            /// value.
            /// </summary>
            public enum LicensePeriod
            {
                Disable = 0,
                Demo = 1,
                Annual = 2,
                Production = 3,
                Unlimited = 4
            };

            public enum LicenseType
            {
                HyperFill = 0,
                HDT = 1
            };

            /// <summary>
            /// Pack = 1 gives a 16-byte layout with no padding, the same field order and offsets
            /// SetLicense writes by hand.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            public struct ACT_WC_SET_LICEXP_RQ
            {
                public UInt16 licID;
                public UInt16 flags;
                public UInt32 currentDate;
                public UInt32 currentTime;
                public UInt32 expDate;
            }
        }
    }
}
