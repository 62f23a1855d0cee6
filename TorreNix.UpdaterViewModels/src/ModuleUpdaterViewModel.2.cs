/*
 * Presents a firmware update model to a WPF view and turns its progress and state into text,
 * percentages and commands that the view can bind to. The constructor builds the
 * ModuleUpdaterModel and subscribes to its PropertyChanged event and to the connection's.
 * OnModuleUpdaterPropertyChanged then recomputes derived values, shows popups, and re-raises
 * notifications through the application dispatcher at ContextIdle priority. In auto-run mode,
 * reading UpdateCommand_CanExecute during a WPF requery is what starts the update. Close must be
 * called to unsubscribe, stop any running update and drop the model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using SydeRen;
using GARSAREX;
using TorreNix.UpdaterModels;
using DraveTec;
using DraveTecUI;
using CyriDex;
using TorreNix;
using GARSAREX.GARSAREXObjects;

namespace TorreNix.UpdaterViewModels
{
    /// <summary>
    /// Most members check ModuleUpdater for null, because Close and the bootstrap-mode cancel path
    /// set it to null while the view may still be bound.
    /// </summary>
    public class ModuleUpdaterViewModel : BaseViewModel
    {
        /// <summary>
        /// Auto-run flag copied from the constructor's autoAccess. It drives the auto start in
        /// UpdateCommand_CanExecute and the 3-unit popup timeout used in factory mode.
        /// </summary>
        private bool autoProcess;
        /// <summary>
        /// Holds the connection instance whose PropertyChanged was subscribed, so Close
        /// unsubscribes from that same object.
        /// </summary>
        private SystemConnectModel subscribedConnect;
        /// <summary>
        /// Caption text for the firmware selection grid; the setter raises a change notification.
        /// </summary>
        private string firmwareSelectionGridLabel = "Select Files";

        #region Accessor Functions
        public ModuleUpdaterModel ModuleUpdater { get; private set; }
        public SystemConfigModel SystemConfig { get { return ModuleUpdater?.SystemConfig; } }
        /// <summary>
        /// Returns an empty string rather than null when no configuration is loaded.
        /// </summary>
        public string SystemConfigFile
        {
            get
            {
                if (SystemConfig != null)
                    return SystemConfig.ConfigFileName;
                else
                    return string.Empty;
            }
        }
        public SystemConnectModel SystemConnect { get { return ModuleUpdater?.SystemConnect; } }
        public GARSAREX_Connection SystemGARSAREXConnect { get { return SystemConnect.GARSAREXConnection; } }
        /// <summary>
        /// False when ModuleUpdater is null, because comparing null with true gives false.
        /// </summary>
        public bool ChangeSwAllowed { get { return ModuleUpdater?.ChangeSwAllowed == true; } }
        #endregion

        #region Bindable Model Properties

        /// <summary>
        /// The subscription order matters: both event handlers are attached before
        /// UpdateProgressStatus is raised. The format-drive and print-label delegates are handed to
        /// the model so that it can call UI helpers without referencing them itself.
        /// </summary>
        public ModuleUpdaterViewModel(SystemConnectModel systemConnect, SystemConfigModel systemConfig, TorreNixAccess access, bool autoAccess)
        {
            ModuleUpdater = new ModuleUpdaterModel(systemConnect, systemConfig, access, autoAccess);
            if (ModuleUpdater == null)
            {
                PrivitixLogger.Error("Updater ViewModel", "Module updater view model failed to create ModuleUpdater model, exit here");
                return;
            }
            systemConnect.PropertyChanged += OnSystemConnectPropertyChanged;
            // Kept so that Close can detach OnSystemConnectPropertyChanged.
            subscribedConnect = systemConnect;
            autoProcess = autoAccess;
            PrivitixLogger.Info("Updater ViewModel", string.Format("Auto run = {0}", autoAccess));
            ModuleUpdater.PropertyChanged += OnModuleUpdaterPropertyChanged;
            ModuleUpdater.FormatUSBDrive = TorreNixUtilitiesUI.FormatRemovableDrive;
            ModuleUpdater.PrintLabel = DraveTecUI.TorreNixUtilitiesUI.PrintLabel;
            // Raises an initial UpdateProgressStatus notification so that a view bound before
            // construction finished re-reads that property.
            OnPropertyChanged("UpdateProgressStatus");
        }

        /// <summary>
        /// Reads the entry keyed by firmwareListSSN, which SetFirmwareList sets. When the model
        /// holds no lists, a new empty collection is returned, so edits made to it are not stored
        /// anywhere.
        /// </summary>
        public ObservableCollection<PrivitixFirmwareInfo> SelectedModuleFirmwareList
        {
            get
            {
                if (ModuleUpdater.ModulesSelectedFirmwareList.Count == 0)
                    return new ObservableCollection<PrivitixFirmwareInfo>();
                else
                    return ModuleUpdater.ModulesSelectedFirmwareList[firmwareListSSN];
            }
            set
            {
                // Writes back into the model's collection under the same key, then tells the view
                // to re-read it.
                ModuleUpdater.ModulesSelectedFirmwareList[firmwareListSSN] = value;
                OnPropertyChanged("SelectedModuleFirmwareList");
            }
        }

        public List<PrivitixUpdaterModule> ConnectedUpdaterModules
        {
            get
            {
                if (ModuleUpdater?.SystemConnect != null)
                    return ModuleUpdater.SystemModuleList;
                return new List<PrivitixUpdaterModule>();
            }
        }

        public PrivitixUpdaterModuleInfo GetUpdaterModuleInfo(PrivitixUpdaterModule mod)
        {
            return ModuleUpdater?.GetUpdaterModuleInfo(mod);
        }

        /// <summary>
        /// Does nothing while there are no selected-firmware lists or no connected modules.
        /// Otherwise it remembers ssn and assigns the matching list through the setter, which
        /// writes it back and raises SelectedModuleFirmwareList.
        /// </summary>
        public void SetFirmwareList(int ssn)
        {
            if (ModuleUpdater?.ModulesSelectedFirmwareList?.Count == 0 || ConnectedUpdaterModules == null || ConnectedUpdaterModules.Count == 0)
                return;
            firmwareListSSN = ssn;
            SelectedModuleFirmwareList = ModuleUpdater.ModulesSelectedFirmwareList[ssn];
        }

        public List<string> UserUpdateSelections
        {
            get
            {
                if (ModuleUpdater != null)
                    return ModuleUpdater.UserUpdateSelections;
                return new List<string>();
            }
        }

        /// <summary>
        /// Looks up the ModuleInfos entry whose SiliconSerialNum matches the module being updated
        /// and caches it in selectedModuleInfo. It is null when there is no model, no infos or no
        /// current module, or when no entry matches.
        /// </summary>
        public PrivitixUpdaterModuleInfo SelectedUpdaterModuleInfo
        {
            get
            {
                if (ModuleUpdater == null ||
                    ModuleInfos == null || ModuleInfos.Count == 0 ||
                    ModuleUpdater.CurrentModule == null)
                    return null;
                selectedModuleInfo = ModuleInfos.FirstOrDefault(info => { return info.SiliconSerialNum == ModuleUpdater.CurrentModule.Module.SiliconSerialNum; });
                return selectedModuleInfo;
            }
        }

        public string FirmwareSelectionGridLabel
        {
            get { return firmwareSelectionGridLabel; }
            set { firmwareSelectionGridLabel = value; OnPropertyChanged("FirmwareSelectionGridLabel"); }
        }

        private ObservableCollection<PrivitixFirmwareInfo> GetFWSample()
        {
            ObservableCollection<PrivitixFirmwareInfo> fwInfo = new ObservableCollection<PrivitixFirmwareInfo>();
            PrivitixFirmwareInfo info = new PrivitixFirmwareInfo()
            {
                FileName = "fwfilename1.bin",
                FirmwareType = "Boot",
                InstallFile = true
            };
            fwInfo.Add(info);

            PrivitixFirmwareInfo info1 = new PrivitixFirmwareInfo()
            {
                FileName = "fwfilename2.bin",
                FirmwareType = "Main",
                InstallFile = true
            };
            fwInfo.Add(info1);

            PrivitixFirmwareInfo info2 = new PrivitixFirmwareInfo()
            {
                FileName = "fwfilename3.bin",
                FirmwareType = "FPGA",
                InstallFile = true
            };
            fwInfo.Add(info2);
            return fwInfo;
        }

        public ObservableCollection<PrivitixUpdaterModuleInfo> ModuleInfos
        {
            get
            {
                if (ModuleUpdater != null)
                    return ModuleUpdater.ModuleInfos;
                return new ObservableCollection<PrivitixUpdaterModuleInfo>();
            }
        }

        public ObservableCollection<PrivitixFirmwareInfo> FirmwareInfos
        {
            get
            {
                if (ModuleUpdater != null)
                    return ModuleUpdater.FirmwareInfos;
                return new ObservableCollection<PrivitixFirmwareInfo>();
            }
        }

        /// <summary>
        /// True only when the model reports a custom weld set in the configuration; false without a
        /// model.
        /// </summary>
        public bool HasCustomWeldSet
        {
            get
            {
                return ModuleUpdater?.HasCustomWeldSetInConfig() == true;
            }
        }
        public bool IsFactoryUpdate { get { return ModuleUpdater != null && ModuleUpdater.UpdateAccess == TorreNixAccess.Factory; } }
        /// <summary>
        /// Service and Distribute access both count as limited; Factory and the other levels do
        /// not.
        /// </summary>
        public bool IsLimitedUpdate { get { return ModuleUpdater != null && (ModuleUpdater.UpdateAccess == TorreNixAccess.Service || ModuleUpdater.UpdateAccess == TorreNixAccess.Distribute); } }

        /// <summary>
        /// This and the next two flags pass straight through to the model. Their getters read false
        /// and their setters do nothing once the model is gone.
        /// </summary>
        public bool UpdateAllFirmware
        {
            get { return ModuleUpdater?.UpdateAllFirmware == true; }
            set { if (ModuleUpdater != null) ModuleUpdater.UpdateAllFirmware = value; }
        }

        public bool RepairMachineFirmware
        {
            get { return ModuleUpdater?.RepairMachineFirmware == true; }
            set { if (ModuleUpdater != null) ModuleUpdater.RepairMachineFirmware = value; }
        }

        public bool SkipCustomWeldSet
        {
            get { return ModuleUpdater?.SkipCustomWeldSet == true; }
            set { if (ModuleUpdater != null) ModuleUpdater.SkipCustomWeldSet = value; }
        }

        /// <summary>
        /// Reports Stop when there is no model, which UpdateStatusString also renders as an empty
        /// string.
        /// </summary>
        public SystemUpdateStatus UpdaterStatus { get { return ModuleUpdater != null ? ModuleUpdater.UpdateStatus : SystemUpdateStatus.Stop; } } 

        /// <summary>
        /// Both notifications are raised even without a model, so the view clears its progress and
        /// status text.
        /// </summary>
        public void Restart()
        {
            if (ModuleUpdater != null)
                ModuleUpdater.Restart();
            OnPropertyChanged("ProgressText");
            OnPropertyChanged("UpdateStatusString");
        }

        /// <summary>
        /// Filled in as a side effect of ShowFileTransferringStatus and reset on every read of
        /// UpdateStatusString. It only holds a file label after UpdateStatusString has been
        /// evaluated during a file transfer.
        /// </summary>
        public string UpdateStatusFileName { get; private set; }

        /// <summary>
        /// A getter with side effects. It first clears UpdateStatusFileName, and for the terminal
        /// InComplete, Stopped and TimeOut states it also clears the file progress. For example,
        /// TimeOut yields "Update has TimeOut" and resets TotalProgressPercentage to 0.
        /// </summary>
        public string UpdateStatusString
        {
            get
            {
                UpdateStatusFileName = string.Empty;
                if (ModuleUpdater == null || ModuleUpdater.UpdateStatus == SystemUpdateStatus.Stop)
                {
                    return string.Empty;
                }
                switch (ModuleUpdater.UpdateStatus)
                {
                    case SystemUpdateStatus.InComplete:
                    case SystemUpdateStatus.Stopped:
                    case SystemUpdateStatus.TimeOut:
                        ClearUpdateFileProgress();
                        return "Update has " + ModuleUpdater.UpdateStatus.ToString();

                    case SystemUpdateStatus.Cancelled:
                        return "Cancelling update.  Please wait...";

                    // Names the module when one is current; otherwise the message covers the whole
                    // system.
                    case SystemUpdateStatus.Success:
                        if (ModuleUpdater.CurrentModule != null)
                            return "Successfully updated " + ModuleUpdater.CurrentModule.Module.ModuleModelName + " ";
                        return "The system updated successfully.";

                    case SystemUpdateStatus.UpToDate:
                        if (ModuleUpdater.CurrentModule != null)
                            return ModuleUpdater.CurrentModule.Module.ModuleModelName + " firmware is up-to-date.";
                        return "The system update completed successfully.";

                    case SystemUpdateStatus.PrepareToUpdate:
                        return "Preparing to update...";

                    // While updating, the text depends on UpdateStep. Before any module is
                    // current, "Preparing to update..." is shown only while
                    // TotalProgressPercentage is still 0, and an empty string is shown afterwards.
                    case SystemUpdateStatus.Update:
                        {
                            if (ModuleUpdater.CurrentModule == null)
                            {
                                if (TotalProgressPercentage == 0)
                                    return "Preparing to update...";
                                else
                                    return string.Empty;
                            }
                            // Boot, main and weld-set transfers delegate to
                            // ShowFileTransferringStatus, which also sets UpdateStatusFileName.
                            if ((ModuleUpdater.UpdateStep == UpdateStepEnum.BootCodeUpdating || ModuleUpdater.UpdateStep == UpdateStepEnum.MainCodeUpdating || ModuleUpdater.UpdateStep == UpdateStepEnum.CustomWeldSetUpdating || ModuleUpdater.UpdateStep == UpdateStepEnum.WeldSetUpdating) && 
                                ModuleUpdater.CurrentModule != null)
                            {
                                return ShowFileTransferringStatus();
                            }
                            // DSP and FPGA steps show a restart message when the current file
                            // needs a reset, and the transfer status otherwise.
                            if ((ModuleUpdater.UpdateStep == UpdateStepEnum.DspCodeUpdating || ModuleUpdater.UpdateStep == UpdateStepEnum.FpgaCodeUpdating) && ModuleUpdater.CurrentModule != null)
                            {
                                if (ModuleUpdater.CurrentModule.CurrentFile != null && ModuleUpdater.CurrentModule.CurrentFile.RequireReset)
                                    return "Restarting " + ModuleUpdater.CurrentModule.Module.ModuleModelName + ".  Please wait...";
                                else
                                    return ShowFileTransferringStatus();
                            }
                            else if (ModuleUpdater.UpdateStep == UpdateStepEnum.Reset)
                            {
                                return "Restarting " + ModuleUpdater.CurrentModule.Module.ModuleModelName + ".  Please wait...";
                            }
                            else if (ModuleUpdater.UpdateStep == UpdateStepEnum.InitializeAttributes)
                            {
                                // Factory access gets step-specific wording. The other access
                                // levels see "Finalizing" for attribute initialization and
                                // verification.
                                if (ModuleUpdater.UpdateAccess == TorreNixAccess.Factory)
                                    return "Initializing attributes...";
                                return "Finalizing " + ModuleUpdater.CurrentModule.Module.ModuleModelName + "...";
                            }
                            else if (ModuleUpdater.UpdateStep == UpdateStepEnum.Verify)
                            {
                                if (ModuleUpdater.UpdateAccess == TorreNixAccess.Factory)
                                    return "Validating " + ModuleUpdater.CurrentModule.Module.ModuleModelName + "...";
                                return "Finalizing " + ModuleUpdater.CurrentModule.Module.ModuleModelName + "...";
                            }
                            else if (ModuleUpdater.UpdateStep == UpdateStepEnum.Finalize)
                            {
                                return "Finalizing " + ModuleUpdater.CurrentModule.Module.ModuleModelName + "...";
                            }
                            else
                            {
                                if (TotalProgressPercentage == 0)
                                    return "Preparing to update...";
                                else
                                    return string.Empty;
                            }

                        }
                    default:
                        return "Update process is in " + ModuleUpdater.UpdateStatus.ToString() + " state";
                }
            }
        }

        /// <summary>
        /// Returns "Updating &lt;model name&gt;" and puts the file's label in UpdateStatusFileName
        /// instead of in the returned text. With no current file, it falls back to "Preparing to
        /// update..." while total progress is 0.
        /// </summary>
        private string ShowFileTransferringStatus()
        {
            string status = "Updating " + ModuleUpdater.CurrentModule?.Module?.ModuleModelName;
            if (ModuleUpdater.CurrentModule?.CurrentFile == null)
            {
                if (TotalProgressPercentage == 0)
                    return "Preparing to update...";
                else
                    return status;
            }
            switch (ModuleUpdater.CurrentModule.CurrentFile.FirmwareFileType)
            {
                case GARSAREX.ArcLink.FirmwareFileType.BootCode:
                    UpdateStatusFileName = "Boot Code";
                    break;
                case GARSAREX.ArcLink.FirmwareFileType.MainCode:
                    UpdateStatusFileName = "Main Code";
                    break;
                case GARSAREX.ArcLink.FirmwareFileType.ParameterFile:
                    UpdateStatusFileName = "Parameter file";
                    break;
                case GARSAREX.ArcLink.FirmwareFileType.DSPCode:
                    UpdateStatusFileName = "DSP Code";
                    break;
                case GARSAREX.ArcLink.FirmwareFileType.FGenCode:
                    UpdateStatusFileName = "FGEN Code";
                    break;
                case GARSAREX.ArcLink.FirmwareFileType.FpgaCode:
                // Verilog files are labelled the same as FPGA files.
                case GARSAREX.ArcLink.FirmwareFileType.VerilogCode:
                    UpdateStatusFileName = "FPGA Code";
                    break;
                case GARSAREX.ArcLink.FirmwareFileType.SetupFile:
                    UpdateStatusFileName = "Weld Set";
                    break;
                case GARSAREX.ArcLink.FirmwareFileType.SetupFile2:
                    UpdateStatusFileName = "Weld Set 2";
                    break;
                case GARSAREX.ArcLink.FirmwareFileType.BoostSetupFile:
                    UpdateStatusFileName = "Custom Weld Set";
                    break;
                default:
                    // Unknown file types show the file name only under Factory access and an empty
                    // label otherwise. Any other unlisted type shows its enum name.
                    if (ModuleUpdater.CurrentModule.CurrentFile.FirmwareFileType == GARSAREX.ArcLink.FirmwareFileType.Unknown)
                        UpdateStatusFileName = ModuleUpdater.UpdateAccess == TorreNixAccess.Factory ? ModuleUpdater.CurrentModule.CurrentFile.FirmwareInfo.FileName : string.Empty;
                    else
                        UpdateStatusFileName = ModuleUpdater.CurrentModule.CurrentFile.FirmwareFileType.ToString();
                    break;
            }
            return status;
        }
        public string ProgressText
        {
            get
            {
                if (ModuleUpdater != null)
                    return ModuleUpdater.ProgressText;
                return string.Empty;
            }
        }
        public int UpdateProgressPercentage
        {
            // Yields 0 when there is no model, and the model's value otherwise.
            get { return ModuleUpdater?.UpdateProgressPercentage == null ? 0 : ModuleUpdater.UpdateProgressPercentage; }
        }

        /// <summary>
        /// Overall progress across all files of the current run. It is set by
        /// SetTotalProgressPercentage and reset by ClearUpdateFileProgress and by the
        /// StopModuleUpdate handling.
        /// </summary>
        public int TotalProgressPercentage { get; private set; }

        /// <summary>
        /// Combines per-file progress into an overall percentage, treating CurrentFileCount as
        /// 1-based. For example, file 2 of 4 at 50% gives (1/4 × 100) + 50 × 1/4 = 37.5, truncated
        /// to 37. With a single file, or a count of 0, the current module's percentage is used as
        /// is.
        /// </summary>
        public void SetTotalProgressPercentage()
        {
            if (ModuleUpdater.CurrentModule == null)
            {
                PrivitixLogger.Error("ModuleUpdaterViewModel", "SetTotalProgressPercentage CurrentModule is null");
                return;
            }

            int updatePercentage = ModuleUpdater.CurrentModule.UpdateProgressPercentage;
            if (ModuleUpdater.CurrentFileCount > 0 && ModuleUpdater.TotalFilesToSend > 1)
            {
                TotalProgressPercentage = (int)((((double)(ModuleUpdater.CurrentFileCount - 1))/ (double)ModuleUpdater.TotalFilesToSend * 100) +
                    ((double)updatePercentage * ((double)1 / (double)ModuleUpdater.TotalFilesToSend)));
            }
            else
                TotalProgressPercentage = updatePercentage;
        }

        /// <summary>
        /// Text such as a file-number progress line, set from the model when
        /// UpdateFileProgressPercentage changes. Setting it raises no notification of its own.
        /// </summary>
        public string FileUpdateCount { get; set; }

        private string SetFileUpdateStatusText()
        {
            string status = ModuleUpdater.GetFileNumberProgressText();
            return status;
        }

        /// <summary>
        /// Resets the file-count text and the total progress. TotalProgressPercentage is raised on
        /// the calling thread, while UpdateFileProgressPercentage is raised through a blocking
        /// Dispatcher.Invoke.
        /// </summary>
        private void ClearUpdateFileProgress()
        {
            FileUpdateCount = string.Empty;
            TotalProgressPercentage = 0;
            OnPropertyChanged("TotalProgressPercentage");
            Application.Current.Dispatcher.Invoke(() =>
            {
                OnPropertyChanged("UpdateFileProgressPercentage");
            }, DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Must run before the view model is discarded so the connection no longer holds a
        /// reference to it. The update is terminated with Login status, which
        /// OnModuleUpdaterPropertyChanged does not follow with a final-status popup or pause.
        /// autoUpdateStarted is cleared so a later auto-run session can start again.
        /// </summary>
        public void Close()
        {
            if (subscribedConnect != null)
            {
                subscribedConnect.PropertyChanged -= OnSystemConnectPropertyChanged;
                subscribedConnect = null;
            }
            if (ModuleUpdater != null)
            {
                ModuleUpdater.TerminateSoftwareUpdate(SystemUpdateStatus.Login);
                ModuleUpdater = null;
            }
            autoUpdateStarted = false;
        }

        /// <summary>
        /// Lets a user pick a configured software and ini pair for a module after entering the
        /// bypass password. It returns silently when no records exist, and with a popup when the
        /// password is empty or rejected. The choice is applied only when the dialog returns a
        /// non-negative module id and both names.
        /// </summary>
        public void SelectModuleConfigRecord(int moduleId)
        {
            ObservableCollection<Tuple<string, string>> configRecords = ModuleUpdater == null ? new ObservableCollection<Tuple<string, string>>() : ModuleUpdater.GetSoftwareFileTuples();
            if (configRecords == null || configRecords.Count == 0)
                return;

            string webinput = TorreNixControls.PromptUserPassword("Invalid or missing key file", "Please enter the user password in order to change the module software");
            if (string.IsNullOrEmpty(webinput) || !SystemConfigKey.IsBypassUserPassword(webinput))
            {
                TorreNixControls.PopupMessage("Password failed", "The password is invalid", 0);
                return;
            }

            ConfiguredSwSelect dlg = new ConfiguredSwSelect(moduleId, configRecords);
            dlg.ShowDialog();
            if (dlg.ModuleId >= 0 && !string.IsNullOrEmpty(dlg.SelectedSwName) && !string.IsNullOrEmpty(dlg.SelectedIniName))
                ModuleUpdater.UpdateModuleSelectedConfig(dlg.ModuleId, dlg.SelectedSwName, dlg.SelectedIniName);
        }

        /// <summary>
        /// These Set methods pass UI callbacks for popups, confirmations and USB drive prompts to
        /// the model, and do nothing when the model is gone.
        /// </summary>
        public void SetPopupRemindermessage(PopupMessage popupMessage)
        {
            ModuleUpdater?.SetPopupReminderMessage(popupMessage);
        }
        public void SetPromptUserYesNoConfirmation(GetUserConfirmation promptUserConfirmation)
        {
            ModuleUpdater?.SetPromptUserYesNoConfirmation(promptUserConfirmation);
        }
        public void SetPromptUserOkCancelConfirmation(GetUserConfirmation promptUserConfirmation)
        {
            ModuleUpdater?.SetPromptUserOkCancelConfirmation(promptUserConfirmation);
        }
        public void SetPromptUSBToUIDialog(UserPromptUSBToUI promptUser)
        {
            ModuleUpdater?.SetPromptUSBToUIDialog(promptUser);
        }

        public void SetPromptForUSBDialog(DialogPromptForUSBDrive promptUSB)
        {
            ModuleUpdater?.SetPromptUserDialog(promptUSB);
        }

        public void SetPromptUserDriveSelect(GetUserDriveSelect promptUserDriveSelect)
        {
            ModuleUpdater?.SetPromptUserDriveSelect(promptUserDriveSelect);
        }
        #endregion

        #region Bindable Commands
        /// <summary>
        /// Becomes true once auto-run has started an update or an update has stopped, so auto-run
        /// fires at most once per session; Close clears it.
        /// </summary>
        bool autoUpdateStarted = false;
        /// <summary>
        /// Key for the selected firmware list, chosen through SetFirmwareList.
        /// </summary>
        int firmwareListSSN;
        public bool UserActionEnabled = false;
        /// <summary>
        /// Cache written by the SelectedUpdaterModuleInfo getter.
        /// </summary>
        PrivitixUpdaterModuleInfo selectedModuleInfo;

        public UpdatingModule BeingUpdatedModule
        {
            get { return ModuleUpdater?.CurrentModule; }
        }

        /// <summary>
        /// This method and the next two call the model without a null check, so they require an
        /// open view model.
        /// </summary>
        public void ToggleModuleUpdaterAction(int moduleId)
        {
            ModuleUpdater.ToggleModuleUpdaterAction(moduleId);
        }

        public bool HasModuleForUpdate()
        {
            return ModuleUpdater.HasModuleForUpdate();
        }

        public bool StartUpdateCanExecute()
        {
            return ModuleUpdater.StartUpdateCanExecute();
        }

        /// <summary>
        /// Runs the update synchronously on the caller's thread. When the system is not connected,
        /// it only shows a popup, with a timeout of 3 in factory auto-run and 0 otherwise.
        /// </summary>
        public void StartSoftwareUpdate()
        {
            if (SystemConnect == null || !SystemConnect.GARSAREXConnection.Connected)
            {
                int popupTime = ((ModuleUpdater.UpdateAccess == TorreNixAccess.Factory) && autoProcess) ? 3 : 0;
                PrivitixLogger.Debug("StartSoftwareUpdate", "System is not connected.");
                TorreNixControls.PopupMessage("Start Update", "Cannot communicate with the machine. Verify that it is properly connected to the computer and is powered on.", popupTime);
                return;
            }
            OnPropertyChanged("PreparingUpdate");
            ModuleUpdater.PrepareSystemForUpdate();
            ModuleUpdater.Update();
        }

        /// <summary>
        /// Unlike StartSoftwareUpdate, a missing connection first shows the popup and then tries
        /// one reset and a wait for the bus. The update proceeds only if the connection is up after
        /// that.
        /// </summary>
        public async Task StartSoftwareUpdateAsync()
        {
            PrivitixLogger.Debug("ModuleUpdaterViewModel.StartSoftwareUpdateAsync");
            if (SystemConnect == null || !SystemConnect.GARSAREXConnection.Connected)
            {
                int popupTime = ((ModuleUpdater?.UpdateAccess == TorreNixAccess.Factory) && autoProcess) ? 3 : 0;
                PrivitixLogger.Debug("StartSoftwareUpdate", "System is not connected.");
                TorreNixControls.PopupMessage("Start Update", "Cannot communicate with the machine. Verify that it is properly connected to the computer and is powered on.", popupTime);
                if (SystemConnect == null)
                    return;
                await SystemConnect.ResetConnectionAsync();
                await SystemConnect.WaitForBusAvailableAsync();
                // SystemConnect is read again because the model can be dropped while the awaits
                // are pending.
                if (SystemConnect == null || !SystemConnect.GARSAREXConnection.Connected)
                    return;
            }
            OnPropertyChanged("PreparingUpdate");
            ModuleUpdater.PrepareSystemForUpdate();
            await ModuleUpdater.PerformSoftwareUpdateAsync();
        }

        /// <summary>
        /// Handler for a routed command, using the same rule as the model's StartUpdateCanExecute.
        /// </summary>
        public void StartUpdaterCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ModuleUpdater != null && StartUpdateCanExecute();
        }

        void StartUpdaterCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            StartSoftwareUpdate();
        }
        /// <summary>
        /// Central handler for model notifications; each property name selects a reaction. Most UI
        /// notifications go through Dispatcher.Invoke at ContextIdle, which blocks the raising
        /// thread until the UI thread has processed them.
        /// </summary>
        private void OnModuleUpdaterPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || ModuleUpdater == null)
                return;
            if ("StartModuleUpdate" == e.PropertyName)
            {
                OnPropertyChanged("StartModuleUpdate");
            }
            else if ("StopModuleUpdate" == e.PropertyName)
            {
                // Builds the final summary from UpdaterStatus. For example, Cancelled after three
                // good modules gives "Canceled after updating 3 modules.", assuming
                // SuccessModuleRate renders as 3.
                string popupMessage;
                switch (UpdaterStatus)
                {
                    case SystemUpdateStatus.UpToDate:
                    case SystemUpdateStatus.Success:
                        popupMessage = "System update completed successfully.";
                        break;
                    case SystemUpdateStatus.TimeOut:
                        popupMessage = "Timed out after updating " + ModuleUpdater.SuccessModuleRate + " modules.";
                        break;
                    case SystemUpdateStatus.Cancelled:
                        popupMessage = "Canceled after updating " + ModuleUpdater.SuccessModuleRate + " modules.";
                        break;
                    case SystemUpdateStatus.Stopped:
                        popupMessage = "Stopped after updating " + ModuleUpdater.SuccessModuleRate + " modules.";
                        break;
                    default:
                        popupMessage = string.Format("Status: {0}{1}Updated {2} modules.", UpdaterStatus.ToString(), Environment.NewLine, ModuleUpdater.SuccessModuleRate);
                        break;
                }
                TotalProgressPercentage = 0;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    OnPropertyChanged("TotalProgressPercentage");
                }, DispatcherPriority.ContextIdle);
                // With Login status nothing is shown. Success skips the popup and pauses the
                // raising thread for 2 seconds instead. Any other status, UpToDate included, shows
                // the summary popup.
                if (ModuleUpdater.UpdateStatus != SystemUpdateStatus.Login)
                {
                    int popupTime = ((ModuleUpdater.UpdateAccess == TorreNixAccess.Factory) && autoProcess) ? 3 : 0;
                    if (ModuleUpdater.UpdateStatus != SystemUpdateStatus.Success)
                        TorreNixControls.PopupMessage("Final Update Status", popupMessage, popupTime);
                    else
                        Thread.Sleep(2000);
                }
                OnPropertyChanged("StopModuleUpdate");
                // Prevents auto-run from starting another update after this one has ended.
                autoUpdateStarted = true;
            }
            else if ("UpdaterStatus" == e.PropertyName || "UpdateStep" == e.PropertyName)
            {
                // Refreshes the module list and the status text, then asks WPF to requery its
                // commands. That requery re-reads UpdateCommand_CanExecute and
                // CancelCommand_CanExecute.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    OnPropertyChanged("ModuleInfos");
                }, DispatcherPriority.ContextIdle);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // UpdateStatusString is raised before UpdateStatusFileName because evaluating
                    // it is what recomputes the file name.
                    OnPropertyChanged("UpdateStatusString");
                    OnPropertyChanged("UpdateStatusFileName");
                }, DispatcherPriority.ContextIdle);
                Application.Current.Dispatcher.Invoke(CommandManager.InvalidateRequerySuggested, DispatcherPriority.ContextIdle);
            }
            else if ("PrepareUSBDrive" == e.PropertyName)
            {
                // Runs the USB preparation on the UI thread; a No answer cancels the update and
                // clears the progress.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (ModuleUpdater.PrepareUSBDrive() == USBCopyOption.No)
                    {
                        ModuleUpdater?.TerminateSoftwareUpdate(SystemUpdateStatus.Cancelled);
                        ClearUpdateFileProgress();
                    }
                }, DispatcherPriority.ContextIdle);
            }
            else if ("MoveUSBDriveToUI" == e.PropertyName)
            {
                // A false result from moving the drive cancels the update and clears the progress.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!ModuleUpdater.MoveUSBDriveToUI())
                    {
                        ModuleUpdater?.TerminateSoftwareUpdate(SystemUpdateStatus.Cancelled);
                        ClearUpdateFileProgress();
                    }
                }, DispatcherPriority.ContextIdle);
            }
            else if ("ModuleInfos" == e.PropertyName)
            {
                OnPropertyChanged("ModuleInfos");
            }
            else if (e.PropertyName == "BeingUpdatedModule" || e.PropertyName == "SelectedUpdaterModuleInfo")
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    OnPropertyChanged("SelectedUpdaterModuleInfo");
                }, DispatcherPriority.ContextIdle);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    OnPropertyChanged("ModuleInfos");
                }, DispatcherPriority.ContextIdle);
            }
            else if ("ModuleInBoot" == e.PropertyName)
            {
                // Declining the bootstrap-mode warning cancels the update and drops the model.
                // Members that check for null then behave as closed, while the connection
                // subscription stays in place until Close.
                if (!TorreNixControls.PopupYesNo("Confirm Update", "Some modules in the system are in BootStrap mode. \n" +
                       "This could cause the system update to be slow or even fail. \n" +
                       "Do you still want to proceed with the system update?"))
                {
                    PrivitixLogger.Info("Module Updater VM", "User choose termination of system update due to module in boot strap");
                    if (ModuleUpdater != null)
                    {
                        ModuleUpdater.TerminateSoftwareUpdate(SystemUpdateStatus.Cancelled);
                        ModuleUpdater = null;
                    }
                }
            }
            else if ("FirmwareInfos" == e.PropertyName)
            {
                // Relies on the enum ordering: only access levels declared after Factory have
                // FirmwareInfos forwarded.
                if (ModuleUpdater.UpdateAccess > TorreNixAccess.Factory)
                    OnPropertyChanged("FirmwareInfos");
            }
            else
            {
                // Derived values are recomputed from the model before the same name is re-raised,
                // so the view reads fresh numbers.
                if (e.PropertyName == "UpdateFileProgressPercentage")
                {
                    FileUpdateCount = SetFileUpdateStatusText();
                }
                if (e.PropertyName == "TotalProgressPercentage")
                {
                    SetTotalProgressPercentage();
                }

                Application.Current.Dispatcher.Invoke(() =>
                {
                    OnPropertyChanged(e.PropertyName);
                }, DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// Forwards connection property names unchanged, so the view can bind to them on this view
        /// model.
        /// </summary>
        private void OnSystemConnectPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(e.PropertyName);
        }

        ExecutableCommand updateCommand;
        bool updateCommandBusy;
        /// <summary>
        /// A getter with side effects that WPF calls on every command requery. In auto-run mode,
        /// the first time starting is allowed it launches StartSoftwareUpdateAsync without awaiting
        /// it and logs only faulted tasks. The result is then recomputed, because starting changes
        /// the model's state.
        /// </summary>
        public bool UpdateCommand_CanExecute
        {
            get
            {
                bool result = ModuleUpdater != null && StartUpdateCanExecute() && !SystemConnect.ResetInProgress;
                // A reentrancy guard: if a popup or the update start triggers another requery
                // while this getter is running, the inner call returns the plain result without
                // starting anything.
                if (updateCommandBusy)
                    return result;
                updateCommandBusy = true;
                if (!autoUpdateStarted && autoProcess)
                {
                    if (result)
                    {
                        autoUpdateStarted = true;
                        var updateTask = this.StartSoftwareUpdateAsync();
                        updateTask.ContinueWith(t => PrivitixLogger.Error("Updater ViewModel", t.Exception.ToString()), TaskContinuationOptions.OnlyOnFaulted);
                        result = ModuleUpdater != null && StartUpdateCanExecute() && !SystemConnect.ResetInProgress;
                    }
                    else if (SystemConnect.CheckSystemConnected())
                    {
                        TorreNixControls.PopupMessage("Update Failed", "No modules found to update.  Check hardware revision.", 5);
                        ModuleUpdater?.TerminateSoftwareUpdate(SystemUpdateStatus.Cancelled);
                    }
                }
                updateCommandBusy = false;
                return result;
            }
        }
        public async Task UpdateCommand_Executed()
        {
            await this.StartSoftwareUpdateAsync();
        }
        /// <summary>
        /// Created once on first access. Its CanExecute ignores the parameter and reads
        /// UpdateCommand_CanExecute, so each requery can trigger the auto start.
        /// </summary>
        public ExecutableCommand UpdateCommand
        {
            get { return updateCommand ?? (updateCommand = new ExecutableCommand(StartUpdate, (param) => { return UpdateCommand_CanExecute; })); }
        }
        /// <summary>
        /// async void is needed to match the command's Action delegate. Exceptions are caught here
        /// because they would otherwise be rethrown on the dispatcher.
        /// </summary>
        private async void StartUpdate(object param)
        {
            try
            {
                await UpdateCommand_Executed();
            }
            catch (Exception ex)
            {
                PrivitixLogger.Error("Updater ViewModel", ex.ToString());
                TorreNixControls.PopupMessage("Update Failed", ex.Message, 0);
            }
        }

        ExecutableCommand cancelCommand;
        /// <summary>
        /// Cancelling is offered only while the model is preparing or running an update.
        /// </summary>
        public bool CancelCommand_CanExecute
        {
            get
            {
                return ModuleUpdater != null && (ModuleUpdater.UpdateStatus == SystemUpdateStatus.PrepareToUpdate || ModuleUpdater.UpdateStatus == SystemUpdateStatus.Update);
            }
        }
        /// <summary>
        /// Asks for confirmation first. Only a yes terminates the update with Cancelled status and
        /// clears the progress; without a model, nothing happens.
        /// </summary>
        public void CancelCommand_Executed()
        {
            bool terminate = false;
            if (ModuleUpdater != null)
            {
                string msg = "Cancellation will terminate the current update. \n" +
                        "It could cause unexpected behavior of the system.\n" +
                        "Are you sure you want to cancel?";
                terminate = TorreNixControls.PopupYesNo("Please Confirm", msg);
            }
            if (terminate)
            {
                ModuleUpdater?.TerminateSoftwareUpdate(SystemUpdateStatus.Cancelled);
                ClearUpdateFileProgress();
            }
        }
        public ExecutableCommand CancelCommand
        {
            get { return cancelCommand ?? (cancelCommand = new ExecutableCommand((param) => { CancelCommand_Executed(); }, (param) => { return CancelCommand_CanExecute; })); }
        }

        #endregion
    }
}
