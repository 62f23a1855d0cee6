/*
 * Wraps a ModuleUpdaterModel so WPF can bind to it. The constructor creates the model, hands it UI
 * callbacks and subscribes to its events. Most properties then forward to the model and return
 * empty, false or zero when it is gone. Model property changes run through
 * OnModuleUpdaterModelPropertyChanged, which copies progress, text and module lists into local
 * bound properties. It also calls GetStatusString, which turns the model's UpdateStatus and
 * UpdateStep into UpdateStatusString and UpdateStatusFileName. The Update, Cancel and Step
 * commands start the update, stop it after a yes/no prompt, or advance single-step mode. Close and
 * the bootstrap-decline path set ModuleUpdater to null, and several members need it to be set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using TorreNix.UpdaterModels;
using DraveTec;
using DraveTec.BaseClasses;
using DraveTecUI;

using SydeRen;
using LEAL;
using LEAL.ArcLink;
using LEAL.LEALObjects;
using DraveTec.CommonDefs;
using CyriDex;

namespace TorreNix.UpdaterViewModels
{
    /// <summary>
    /// RaisePropertyChanged from ViewModelBase is always called with literal property names. If a
    /// bound property is renamed, the string passed for it must be renamed too, or WPF bindings
    /// stop refreshing.
    /// </summary>
    public class ModuleUpdaterViewModel : ViewModelBase
    {
        #region Universal Members for Adapter and Classic
        
        /// <summary>
        /// Raised only by StartSoftwareUpdateAsync, after PrepareSystemForUpdate and just before
        /// the model's PerformSoftwareUpdateAsync. The synchronous StartSoftwareUpdate never raises
        /// it.
        /// </summary>
        public event EventHandler ModuleUpdateStarted;

        /// <summary>
        /// Raised last in OnModuleUpdaterModuleUpdateStopped. By then any final popup has been
        /// dismissed (or the success pause has passed) and ModuleFileStatusText has been cleared.
        /// </summary>
        public event EventHandler ModuleUpdateStopped;

		/// <summary>
		/// Copied from the constructor's autoAccess. When true, UpdateCommand_CanExecute starts the
		/// update by itself. Under INSTALL access it also selects reminder type 3 for the final and
		/// not-connected popups.
		/// </summary>
		private readonly bool autoProcess;

        /// <summary>
        /// Key into the model's ModulesSelectedFirmwareList, set by SetFirmwareList. It starts at
        /// 0, so SelectedModuleFirmwareList reads key 0 until a module has been chosen.
        /// </summary>
        private int firmwareListSSN;

        public bool UserActionEnabled;
        
        /// <summary>
        /// Gets the ModuleUpdater, the model that does the work of downloading the updates.
        /// Its public members are called from additional properties of this vm, and it also
        /// raises property changed events that are handled in this vm and propagated to the
        /// main view.
        /// </summary>
        public ModuleUpdaterModel ModuleUpdater { get; private set; }
        /// <summary>
        /// Both helpers return null once ModuleUpdater is null, for example after Close or after
        /// the user declines the bootstrap prompt.
        /// </summary>
        private SystemConfigModel SystemConfig => this.ModuleUpdater?.SystemConfig;
        private SystemConnectModel SystemConnect => this.ModuleUpdater?.SystemConnect;

		private string _showUpdateAction;
		/// <summary>
		/// Holds a Visibility name as text. The constructor sets "Collapsed"; Restart sets
		/// "Collapsed" when module selection is allowed and "Visible" otherwise. Setting an equal
		/// value raises no notification.
		/// </summary>
		public string ShowUpdateAction
		{
			get { return this._showUpdateAction; }
			set
			{
				if (value == this._showUpdateAction) return;
				this._showUpdateAction = value;
				this.RaisePropertyChanged("ShowUpdateAction");
			}
		}

        public string SystemConfigFile
        {
            get
            {
                if (this.SystemConfig != null)
                    return this.SystemConfig.ConfigFileName;

                // An empty string rather than null when there is no model or configuration, so a
                // bound text shows nothing.
                return string.Empty;
            }
        }

        /// <summary>
        /// Has no null guard: it needs both ModuleUpdater and SystemConnect, so reading it after
        /// Close throws NullReferenceException.
        /// </summary>
        public LEAL_Connection SystemGARSAREXConnect => this.SystemConnect.LEALConnection;

        public bool ChangeSwAllowed => this.ModuleUpdater?.ChangeSwAllowed ?? false;

        #region Firmware selections and updates

        /// <summary>
        /// Gets or sets the PrivitixFirmware model collection for the currently selected module.
        /// Adapter and classic tools both get this from the currently selected module to allow
        /// user selection and viewing in the grid and functions are available to allow the user to
        /// configure the file elements for update from this list.
        /// </summary>
        public ObservableCollection<PrivitixFirmwareInfo> SelectedModuleFirmwareList
        {
            get
            {
                // A missing key yields a fresh empty collection that is not stored in the model.
                // Items added to it are lost, so a list must be stored through the setter. A null
                // ModuleUpdater throws here.
                if (this.ModuleUpdater.ModulesSelectedFirmwareList.Count == 0 ||
                    !this.ModuleUpdater.ModulesSelectedFirmwareList.ContainsKey(this.firmwareListSSN))
                {
                    return new ObservableCollection<PrivitixFirmwareInfo>();
                }

                return this.ModuleUpdater.ModulesSelectedFirmwareList[this.firmwareListSSN];
            }

            set
            {
                // Indexer assignment adds or replaces the entry under firmwareListSSN, so
                // SetFirmwareList must set the key before assigning.
                this.ModuleUpdater.ModulesSelectedFirmwareList[this.firmwareListSSN] = value;
                this.RaisePropertyChanged("SelectedModuleFirmwareList");
            }
        }

        /// <summary>
        /// Gets the collection of PrivitixUpdaterModule items that were found in the system.
        /// </summary>
        private List<PrivitixUpdaterModule> ConnectedUpdaterModules
        {
            get
            {
                // Checks SystemConnect but returns SystemModuleList. When there is no model or
                // connection it returns an empty list, which makes SetFirmwareList return early.
                if (this.ModuleUpdater?.SystemConnect != null)
                {
                    return this.ModuleUpdater.SystemModuleList;
                }

                return new List<PrivitixUpdaterModule>();
            }
        }

		public List<string> UserUpdateSelections
		{
			get
			{
				// Without a model each read returns a new empty list, so anything added to it is
				// discarded.
				if (this.ModuleUpdater != null)
				{
					return this.ModuleUpdater.UserUpdateSelections;
				}

				return new List<string>();
			}
		}

        private PrivitixUpdaterModuleInfo _selectedModuleInfo;
        /// <summary>
        /// Filled by the SelectedUpdaterModuleInfoChanged handler and by the CurrentModule property
        /// change. Both match the current module by SiliconSerialNum and set null when there is no
        /// current module or no module infos. Every set raises a notification, even when the value
        /// is unchanged.
        /// </summary>
        public PrivitixUpdaterModuleInfo SelectedUpdaterModuleInfo
        {
            get { return this._selectedModuleInfo; }
            private set
            {
                this._selectedModuleInfo = value;
                this.RaisePropertyChanged("SelectedUpdaterModuleInfo");
            }
        }

        /// <summary>
		/// Gets or sets the label applied to the grid that shows the firmware list.
		/// This is typically set in a specific user interface control object, and is
		/// dependant on the type being a factory upgrade or installation or a field
		/// upgrade or installation. Those UI controls will set this based on their
		/// specific requirement and the selections for the machine.
        /// In addition, this label will reflect notes for the current selection process
        /// including any issues that need to be addressed prior to continuing the operation
        /// such as removing the custom weld sets in the weld set grid, etc.
		/// </summary>
		public string FirmwareSelectionGridLabel
        {
            // Backed by firmwareSelectionGridLabel, which is declared further down with the
            // default "Select Files". The setter notifies on every assignment.
            get { return this.firmwareSelectionGridLabel; }
            set
            {
                this.firmwareSelectionGridLabel = value;
                this.RaisePropertyChanged("FirmwareSelectionGridLabel");
            }
        }

        private ObservableCollection<PrivitixUpdaterModuleInfo> _moduleInfos;
        /// <summary>
        /// Stays null until a handler first assigns it. After that, the setter replaces a null from
        /// the model with an empty collection, so bound grids never receive null.
        /// </summary>
        public ObservableCollection<PrivitixUpdaterModuleInfo> ModuleInfos
        {
            get { return this._moduleInfos; }
            private set
            {
                this._moduleInfos = value ?? new ObservableCollection<PrivitixUpdaterModuleInfo>();
                this.RaisePropertyChanged("ModuleInfos");
            }
        }

		public ObservableCollection<PrivitixFirmwareInfo> FirmwareInfos
		{
			get
			{
				// The notification for this property is raised only by
				// OnModuleUpdaterFirmwareInfosChanged, and only for access levels above INSTALL.
				if (this.ModuleUpdater != null)
				{
					return this.ModuleUpdater.FirmwareInfos;
				}

				return new ObservableCollection<PrivitixFirmwareInfo>();
			}
		}

        /// <summary>
        /// Gets a value that informs that there is a config file with user customized weld sets,
        /// but the file does not support weld set updates
        /// </summary>
        public bool HasCustomWeldSet => this.ModuleUpdater?.HasCustomWeldSetInConfig() ?? false;

        /// <summary>
		/// Gets a value that indicates whether the current update process is a factory update, that is,
		/// update or install for the machine, or a field update/installation.
        /// </summary>
		public bool IsFactoryUpdate => this.ModuleUpdater != null &&
                                       this.ModuleUpdater.UpdateAccess == TorreNixAccess.Factory;
		
		/// <summary>
		/// Gets a value indicating whether this is a limited update such as update all firmware,
        /// repair firmware and possibly other limited updates. These limited updates options
		/// are not normally available in a full update operation.
		/// </summary>
		public bool IsLimitedUpdate => 
            this.ModuleUpdater != null &&
            (this.ModuleUpdater.UpdateAccess == TorreNixAccess.Limited ||
             this.ModuleUpdater.UpdateAccess == TorreNixAccess.Repair);

        /// <summary>
        /// Gets or sets a value indicating whether the user wants to install all of the
        /// firmware module or machine/system files in a repair or install update.
        /// This flag is intended to be used in repair system or machine operations, although it
        /// has tool specific usage.
        /// </summary>
        public bool UpdateAllFirmware
        {
            // UpdateAllFirmware, RepairMachineFirmware and SkipCustomWeldSet all pass straight
            // through to the model. Without a model they read false and ignore writes, and none of
            // them raises its own change notification.
            get => this.ModuleUpdater?.UpdateAllFirmware ?? false;
            set
            {
                if (this.ModuleUpdater != null)
                    this.ModuleUpdater.UpdateAllFirmware = value;
            }
        }

        public bool RepairMachineFirmware
        {
            get => this.ModuleUpdater?.RepairMachineFirmware ?? false;
            set
            {
                if (this.ModuleUpdater != null)
                    this.ModuleUpdater.RepairMachineFirmware = value;
            }
        }

        public bool SkipCustomWeldSet
        {
            get => this.ModuleUpdater?.SkipCustomWeldSet ?? false;
            set
            {
                if (this.ModuleUpdater != null)
                    this.ModuleUpdater.SkipCustomWeldSet = value;
            }
        }
        #endregion

        /// <summary>
		/// Gets the current status of the module updater's update process.
		/// </summary>
		public SystemUpdateStatus UpdaterStatus =>
            this.ModuleUpdater?.UpdateStatus ?? SystemUpdateStatus.None;
        
        /// <summary>
        /// Recomputes OverrideAllowed and ShowUpdateAction before restarting the model. It then
        /// re-raises ProgressText and recomputes the status text. A missing configuration makes
        /// OverrideAllowed false and the update action visible.
        /// </summary>
        public void Restart()
        {
            // The "== true" turns the nullable result of the null-conditional chain into false
            // whenever the config, file config or model is missing.
            this.OverrideAllowed =
                this.SystemConfig?.FileConfig?.Access.HasFlag(SystemConfigAccess.ModuleSelect) == true;
            this.ShowUpdateAction = this.OverrideAllowed ? "Collapsed" : "Visible";

            this.ModuleUpdater?.Restart();
            this.RaisePropertyChanged("ProgressText");
            // If the restarted model reports UPDATE_NOT_STARTED, GetStatusString returns an empty
            // string, which clears the previous result text.
            this.UpdateStatusString = this.GetStatusString();
        }

        private string _updateStatusFileName;
        /// <summary>
        /// Second status line. It is written only as a side effect inside GetStatusString,
        /// ShowFileTransferringStatus and SetSingleStepText.
        /// </summary>
        public string UpdateStatusFileName
        {
            get { return this._updateStatusFileName; }
            private set
            {
                this._updateStatusFileName = value;
                this.RaisePropertyChanged("UpdateStatusFileName");
            }
        }

        private string _updateStatusString;
        public string UpdateStatusString
        {
            get { return this._updateStatusString; }
            private set
            {
                // Identical status text raises no notification, so repeated step events with the
                // same text do not refresh bindings.
                if (this._updateStatusString == value) return;
                this._updateStatusString = value;
                this.RaisePropertyChanged("UpdateStatusString");
            }
        }

		/// <summary>
		/// Formats the status display for the updater.
		/// </summary>
		private string GetStatusString()
		{
			// Besides returning the main text, the method also changes other state. It clears
			// UpdateStatusFileName, may reset progress through ClearUpdateFileProgress, and may
			// set the file line again through ShowFileTransferringStatus or SetSingleStepText.
			string retVal = string.Empty;
            // This return happens before UpdateStatusFileName is cleared, so a not-started or
            // missing model leaves the previous file line as it was.
            if (this.ModuleUpdater == null || this.ModuleUpdater.UpdateStatus == SystemUpdateStatus.None)
                return retVal;

            this.UpdateStatusFileName = string.Empty;

			switch (this.ModuleUpdater.UpdateStatus)
			{
				// Timed out, failed and stopped all clear the file text and total progress. The
				// canceled case below keeps them and shows only a wait message.
				case SystemUpdateStatus.TimedOut:
                    this.ClearUpdateFileProgress();
					retVal = "Update has timed out.";
					break;
					
				case SystemUpdateStatus.Failed:
                    this.ClearUpdateFileProgress();
					retVal = "Update has failed.";
					break;

				case SystemUpdateStatus.Stopped:
					this.ClearUpdateFileProgress();
					retVal = "Update has stopped.";
					break;

				case SystemUpdateStatus.Cancelled:
					retVal = "Cancelling update.  Please wait...";
					break;

				case SystemUpdateStatus.Succeeded:
                    // With a current module, success is reported for that module and the second
                    // line says it is finishing up. With no current module, the whole system is
                    // reported as updated.
                    if (this.ModuleUpdater.CurrentModule != null)
                    {
                        retVal = "Successfully updated " + this.ModuleUpdater.CurrentModule.Module.ModuleModelName + " ";
                        this.UpdateStatusFileName = "Finishing up.  Please wait...";
                    }
                    else
                    {
                        retVal = "The system updated successfully.";
                    }
					break;

				case SystemUpdateStatus.Skipped:
                    // Same split as the success case: per-module "up-to-date" text when a module
                    // is current, otherwise a system-wide completion message.
                    if (this.ModuleUpdater.CurrentModule != null)
                    {
                        retVal = this.ModuleUpdater.CurrentModule.Module.ModuleModelName + " firmware is up-to-date.";
                    }
                    else
                    {
                        retVal = "The system update completed successfully.";
                    }

					break;
		
                case SystemUpdateStatus.Starting:
                    retVal = "Preparing to update...";
                    break;

				case SystemUpdateStatus.Processing:
                    {
                        // The next step should be check connect system, which finds modules that are out there.
                        // Look for case of no CurrentModule here.
                        if (this.ModuleUpdater.CurrentModule == null)
                        {
                            // This returns directly, so the step-mode preview below is skipped.
                            // The preparing text appears only while TotalProgressPercentage is 0;
                            // after any progress the line is empty.
                            return (this.TotalProgressPercentage != 0) ? string.Empty : "Preparing to update...";
                        }

                        // Transfer and boot steps show "Updating <model>" and set
                        // UpdateStatusFileName to the kind of file being sent.
                        if (this.ModuleUpdater.UpdateStep == UpdateStepEnum.TransferringBootCode ||
                            this.ModuleUpdater.UpdateStep == UpdateStepEnum.PreTransferringBootCode ||
                            this.ModuleUpdater.UpdateStep == UpdateStepEnum.Transferring ||
                            this.ModuleUpdater.UpdateStep == UpdateStepEnum.PreTransferring)
                        {
                            if (this.ModuleUpdater.CurrentModule != null)
                            {
                                retVal = this.ShowFileTransferringStatus();
                                break;
                            }
                        }
                        else if (this.ModuleUpdater.UpdateStep == UpdateStepEnum.PostTransferringBootCode ||
                                 this.ModuleUpdater.UpdateStep == UpdateStepEnum.PostTransferring)
               			{
                            if (this.ModuleUpdater.CurrentModule != null)
                            {
                                // In cleanup, a file that requires a reset shows the restarting
                                // text. The file line then stays empty, as cleared above.
                                if (this.ModuleUpdater.CurrentModule.CurrentFile != null &&
                                    this.ModuleUpdater.CurrentModule.CurrentFile.RequireReset == true)
                                {
                                    retVal = "Restarting " + this.ModuleUpdater.CurrentModule.Module.ModuleModelName + ".  Please wait...";
                                    break;
                                }
                                
                                retVal = this.ShowFileTransferringStatus();
                                break;
                            }
               			}
               			else if (this.ModuleUpdater.UpdateStep == UpdateStepEnum.DoneTransferring)
               			{
                            // Reads CurrentModule.Module directly; the null test at the start of
                            // this case already guarantees a current module.
                            retVal = "Restarting " + this.ModuleUpdater.CurrentModule.Module.ModuleModelName + ".  Please wait...";
               			}
               			else if (this.ModuleUpdater.UpdateStep == UpdateStepEnum.EEInitializing)
               			{
                            // Under INSTALL access this step is reported as attribute
                            // initialisation; every other access level shows the generic wrap-up
                            // text for the module.
                            retVal = this.ModuleUpdater.UpdateAccess == TorreNixAccess.Factory
                                         ? "Initializing attributes..."
                                         : "Wrapping up " + this.ModuleUpdater.CurrentModule.Module.ModuleModelName +
                                           "...";
               			}
               			else if (this.ModuleUpdater.UpdateStep == UpdateStepEnum.Validating)
               			{
                            // INSTALL access shows validation of the module here, other levels
                            // show wrap-up, matching the split used for the previous step.
                            retVal = this.ModuleUpdater.UpdateAccess == TorreNixAccess.Factory
                                         ? "Validating " + this.ModuleUpdater.CurrentModule.Module.ModuleModelName +
                                           "..."
                                         : "Wrapping up " + this.ModuleUpdater.CurrentModule.Module.ModuleModelName +
                                           "...";
               			}
               			else if (this.ModuleUpdater.UpdateStep == UpdateStepEnum.Finishing)
               			{
                            retVal = "Wrapping up " + this.ModuleUpdater.CurrentModule.Module.ModuleModelName + "...";
               			}
                        else
                        {
                            // Steps not listed above show the preparing text only before any
                            // progress. For example, a TotalProgressPercentage of 40 gives an
                            // empty status line.
                            retVal = this.TotalProgressPercentage == 0 ? "Preparing to update..." : string.Empty;
                        }
					}

					// In single-step mode the second line is overwritten with the next-step
					// preview, replacing any file kind chosen above.
					if (this.ModuleUpdater.StepMode)
					{
						this.UpdateStatusFileName = this.SetSingleStepText();
					}
					break;
					
				default:
                    // ABORTED, which Close sets, shows nothing. Any other unlisted status shows
                    // its enum name in the form "Update process is in <status> state".
                    if (this.ModuleUpdater.UpdateStatus == SystemUpdateStatus.Closing)
                        retVal = string.Empty;
                    else
					    retVal = string.Format("Update process is in {0} state", this.ModuleUpdater.UpdateStatus);
					break;
			}

			return retVal;
		}

		/// <summary>
		/// Returns the main "Updating" line and, as a side effect, sets UpdateStatusFileName to a
		/// readable name for the current file's type.
		/// </summary>
		private string ShowFileTransferringStatus()
		{
			// Concatenating a null model name gives "Updating " with no name, rather than
			// throwing.
			string retVal = "Updating " + this.ModuleUpdater.CurrentModule?.Module?.ModuleModelName;

			// Show indeterminate progress if there is no current file yet
			if (this.ModuleUpdater.CurrentModule?.CurrentFile == null)
			{
			    // With no file yet and progress above 0, the "Updating" text is kept; at 0 it
			    // falls back to the preparing text. UpdateStatusFileName keeps whatever the caller
			    // cleared it to.
			    return (this.TotalProgressPercentage != 0) ? retVal : "Preparing to update...";
			}
	
			FirmwareFileType fwType = this.ModuleUpdater.CurrentModule.CurrentFile.FirmwareFileType;
			switch (fwType)
			{
				case FirmwareFileType.BootCode:
					this.UpdateStatusFileName = "Boot Code";
					break;
					
				case FirmwareFileType.MainCode:
					this.UpdateStatusFileName = "Main Code";
					break;

				case FirmwareFileType.ParameterFile:
					this.UpdateStatusFileName = "Parameter file";
					break;

				case FirmwareFileType.DSPCode:
					this.UpdateStatusFileName = "DSP Code";
					break;

				case FirmwareFileType.FGENCode:
					this.UpdateStatusFileName = "FGEN Code";
					break;

				case FirmwareFileType.FPGACode:
				// Both FPGA file types share one label.
				case FirmwareFileType.FPGA_PS:
					this.UpdateStatusFileName = "FPGA Code";
					break;

				case FirmwareFileType.WeldConfigFile:
					this.UpdateStatusFileName = "Weld Set";
					break;
                
                case FirmwareFileType.WeldConfig2File:
					this.UpdateStatusFileName = "Weld Set 2";
					break;

				case FirmwareFileType.CustomWeldSet:
					this.UpdateStatusFileName = "Custom Weld Set";
					break;

				case FirmwareFileType.NonModuleFile:
					// Non-module files show their file name only under INSTALL access; other
					// access levels leave the second line empty.
					this.UpdateStatusFileName = this.ModuleUpdater.UpdateAccess == TorreNixAccess.Factory
						? this.ModuleUpdater.CurrentModule.CurrentFile.FirmwareInfo.FileName
						: string.Empty;
					break;
        
                default:
					// Any file type not listed falls back to the enum member name, so a new type
					// still shows a label.
					this.UpdateStatusFileName = this.ModuleUpdater.CurrentModule.CurrentFile.FirmwareFileType.ToString();
					break;
			}
			
			return retVal;
		}

		/// <summary>
		/// Gets the next step string for the single step mode and displays additional
		/// information about the file for some of the steps.
		/// </summary>
		/// <returns>Status string about upcoming updater action and the file that is involved.</returns>
		private string SetSingleStepText()
		{
			// namePart combines the type string with the file name without its folder. For
			// example, "C:\fw\main.bin" becomes "<type> file: main.bin". With no current file it
			// stays empty.
			var currentFile = ModuleUpdater.CurrentModule?.CurrentFile;
			var namePart = string.Empty;
			if (currentFile != null)
			{
				namePart = currentFile.FirmwareFileTypeString + " file: " + Path.GetFileName(currentFile.FileName);
			}
			
			// This text is kept when SEND_IMAGE or IN_BOOT_MODE has no current file; the default
			// case sets the same text again.
			var stepstring = "Watch the wheels go round and round";
			switch (this.ModuleUpdater.UpdateStep)
			{
				case UpdateStepEnum.Preparing:
					var fromInfo =
						$"{this.ModuleUpdater.CurrentModule?.Module?.ModuleInfoShortString}";
					stepstring = "Prepare files for transfer to " + fromInfo;
					break;
								
				case UpdateStepEnum.PreTransferringBootCode:
					// The file's UpdateInBoot flag chooses the bootstrap text; a null file always
					// takes the second text.
					stepstring = currentFile != null && currentFile.UpdateInBoot ? "Put into bootstrap" : "Get ready to send boot code";
					break;
								
				case UpdateStepEnum.TransferringBootCode:
					if (currentFile != null)
					{
						stepstring = "Send " + namePart;
					}
					break;
								
				case UpdateStepEnum.PostTransferringBootCode:
					// The bootstrap-exit text appears only when a file both updates in boot and
					// requires a reset. If either flag is false, or there is no file, the cleanup
					// text is used.
					stepstring = ((currentFile != null) && currentFile.UpdateInBoot &&  currentFile.RequireReset) 
						? "Take out of bootstrap" 
						: "Post-transfer cleanup";
					break;
								
				case UpdateStepEnum.PreTransferring:
					stepstring = currentFile != null && currentFile.UpdateInBoot ? "Put into bootstrap" : "Get ready to send the next file";
					break;
								
				case UpdateStepEnum.Transferring:
					if (currentFile != null)
						stepstring = "Send " + namePart;
					break;

				case UpdateStepEnum.PostTransferring:
					stepstring = ((currentFile != null) && currentFile.UpdateInBoot && currentFile.RequireReset)
						? "Take out of bootstrap"
						: "Post-transfer stuff";
					break;
									
				case UpdateStepEnum.DoneTransferring:
					stepstring = "Take out of bootstrap/wait for module to come back online";
					break;
							
				case UpdateStepEnum.EEInitializing:
					stepstring = "Initalize EE attributes";
					break;
								
				case UpdateStepEnum.Validating:
					stepstring = "Validate attributes";
					break;

				case UpdateStepEnum.Finishing:
					stepstring = "Wrap it up!";
					break;

				default:
					stepstring = "Watch the wheels go round and round";
					break;
			}
			
			// Every result gets this prefix. For example, RESET_AND_WAIT yields "Next step: Take
			// out of bootstrap/wait for module to come back online".
			return "Next step: " + stepstring;
		}

		/// <summary>
		/// Gets the additional text string that is used to identify the state of various updater actions.
		/// This is used when adding the module updater control to a parent window or user control.
		/// </summary>
		public string ProgressText => this.ModuleUpdater != null ? this.ModuleUpdater.ProgressText : string.Empty;

        /// <summary>
        /// Not stored here. If the model raises a property change with this name, or ProgressText,
        /// the default branch of the model handler re-raises it for bindings.
        /// </summary>
        public int UpdateProgressPercentage => this.ModuleUpdater?.UpdateProgressPercentage ?? 0;
        
        private int _totalProgressPercentage;
        /// <summary>
        /// Local copy of the model value, written by the model handler. ClearUpdateFileProgress and
        /// StartSoftwareUpdateAsync reset it to 0. GetStatusString reads it to choose between the
        /// preparing text and an empty line.
        /// </summary>
        public int TotalProgressPercentage
        {
            get { return this._totalProgressPercentage; }
            private set
            {
                if (value == this._totalProgressPercentage) return;
                this._totalProgressPercentage = value;
                this.RaisePropertyChanged("TotalProgressPercentage");
            }
        }

		private string _moduleFileStatusText;
        /// <summary>
        /// Mirrors the model's text through the property handler. It is cleared on failure, cancel,
        /// USB preparation failure and when the update stops.
        /// </summary>
        public string ModuleFileStatusText
        {
            get { return this._moduleFileStatusText; }
            set
            {
                this._moduleFileStatusText = value;
                this.RaisePropertyChanged("ModuleFileStatusText");
            }
        }

		/// <summary>
		/// Resets only the local copies. The model's own ModuleFileStatusText and
		/// TotalProgressPercentage are not changed, so the next model notification can set them
		/// again.
		/// </summary>
		private void ClearUpdateFileProgress()
        {
            this.ModuleFileStatusText = string.Empty;
            this.TotalProgressPercentage = 0;
        }

        /// <summary>
        /// Terminates with ABORTED before dropping the reference; GetStatusString and the stopped
        /// handler show nothing for that status. After this, every null-guarded member returns its
        /// default.
        /// </summary>
        public void Close()
        {
            if (this.ModuleUpdater != null)
            {
                this.ModuleUpdater.TerminateSoftwareUpdate(SystemUpdateStatus.Closing);
                this.ModuleUpdater = null;
            }

            // Clears the flag that keeps UpdateCommand_CanExecute from starting a second automatic
            // update.
            this.autoUpdateStarted = false;
		}

        /// <summary>
        /// Gets the model's software and ini name pairs and returns silently if there are none. It
        /// then asks for a password. Only a bypass password opens the selection dialog. The
        /// dialog's choice is applied only when its module id is 0 or more and both names are
        /// non-empty.
        /// </summary>
        public void SelectModuleConfigRecord(int moduleId)
        {
            ObservableCollection<Tuple<string, string>> nameList =
                this.ModuleUpdater == null
                    ? new ObservableCollection<Tuple<string, string>>()
                    : this.ModuleUpdater.GetSoftwareFileTuples();

            if (nameList == null || nameList.Count == 0)
            {
                return;
            }

            var userPassword =
                TorreNixControls.PromptUserPassword("Invalid or missing key file",
                    "Please enter the user password in order to change the module software");
            // An empty password is treated like a wrong one and leads to the "Password failed"
            // popup below.
            if (!string.IsNullOrEmpty(userPassword) && SystemConfigKey.IsBypassUserPassword(userPassword))
            {
                ConfiguredSwSelect selectWindow = new ConfiguredSwSelect(moduleId, nameList);
                selectWindow.ShowDialog();
                if ((selectWindow.ModuleId >= 0) &&
                    (!string.IsNullOrEmpty(selectWindow.SelectedSwName)) &&
                    (!string.IsNullOrEmpty(selectWindow.SelectedIniName)))
                {
                    this.ModuleUpdater?.UpdateModuleSelectedConfig(
                        selectWindow.ModuleId,
                        selectWindow.SelectedSwName,
                        selectWindow.SelectedIniName);
                }
                    
                // Returns whether or not the user picked anything, so the failure popup appears
                // only for a rejected password.
                return;
            }

            TorreNixControls.PopupMessage("Password failed", "The password is invalid", 0);
        }
        #region Delegates

        #region Message Support

        /// <summary>
        /// These setters hand UI callbacks to the model and do nothing once the model is gone. They
        /// must be called while the model exists, before the update needs the prompts.
        /// </summary>
        public void SetPopupRemindermessage(PopupMessage popupMessage)
        {
            this.ModuleUpdater?.SetPopupReminderMessage(popupMessage);
        }

        public void SetPromptUserYesNoConfirmation(GetUserConfirmation promptUserConfirmation)
        {
            this.ModuleUpdater?.SetPromptUserYesNoConfirmation(promptUserConfirmation);
        }

        public void SetPromptUserOkCancelConfirmation(GetUserConfirmation promptUserConfirmation)
        {
            this.ModuleUpdater?.SetPromptUserOkCancelConfirmation(promptUserConfirmation);
        }
        #endregion

        #region USB Support

        public void SetPromptUSBToUIDialog(UserPromptUSBToUI promptUser)
        {
            this.ModuleUpdater?.SetPromptUSBToUIDialog(promptUser);
        }

        /// <summary>
        /// Forwards to the model's SetPromptUserDialog, whose name differs from this method's.
        /// </summary>
        public void SetPromptForUSBDialog(DialogPromptForUSBDrive promptUSB)
        {
            this.ModuleUpdater?.SetPromptUserDialog(promptUSB);
        }

        public void SetPromptUserDriveSelect(GetUserDriveSelect promptUserDriveSelect)
        {
            this.ModuleUpdater?.SetPromptUserDriveSelect(promptUserDriveSelect);
        }
        #endregion
        #endregion

        public ObservableCollection<PrivitixWeldReleaseNote> GetReleaseNoteFiles()
        {
            // No null guard: needs a live model.
            return this.ModuleUpdater.GetReleaseNoteFile();
        }
        #endregion

        #region Message Handling
        
        /// <summary>
        /// Grid label shown until a tool-specific control sets FirmwareSelectionGridLabel.
        /// </summary>
        private string firmwareSelectionGridLabel = "Select Files";


        /// <summary>
        /// Initializes a new instance of the <see cref="ModuleUpdaterViewModel"/> class.
        /// </summary>
        /// <param name="systemConnectVM">View Model of system connection.</param>
        /// <param name="systemConfigVM">View Model of system configuration.</param>
        /// <param name="access">Update access level - tech, manufacturing, user ...</param>
        /// <param name="autoAccess">Whether the process runs automatic or manual mode.</param>
        /// <param name="installAllFirmware">A boolean value specify whether all firmware will be installed.</param>
        /// <param name="sendRetries">Number of retries when sending a file.</param>
        public ModuleUpdaterViewModel(
            SystemConnectViewModel systemConnectVM,
            SystemConfigViewModel systemConfigVM,
            TorreNixAccess access,
            bool autoAccess,
            bool installAllFirmware = false,
            int sendRetries = 3)
        {
            // The model is built from the models held by the connect and config view models. The
            // installAllFirmware argument is applied afterwards through UpdateAllFirmware.
            this.ModuleUpdater = new ModuleUpdaterModel(
                                      systemConnectVM.SystemConnect,
                                      systemConfigVM.SystemConfig,
                                      access,
                                      autoAccess,
                                      false,
                                      sendRetries);
            if (this.ModuleUpdater == null)
            {
                PrivitixLogger.Error(
                    "Updater ViewModel",
                    "Module updater view model failed to create ModuleUpdater model, exit here");
                return;
            }

            this.UpdateAllFirmware = installAllFirmware;
            // Starts collapsed; Restart later recomputes it from the configuration access flags.
            this.ShowUpdateAction = "Collapsed";

            autoProcess = autoAccess;
            PrivitixLogger.Info("Updater ViewModel", $"Auto run = {autoAccess}");

            // Model property changes are routed to OnModuleUpdaterModelPropertyChanged. Drive
            // formatting and label printing are supplied as UI helper delegates, and the remaining
            // model events map to handlers below.
            this.ModuleUpdater.PropertyChanged += this.OnModuleUpdaterModelPropertyChanged;
            this.ModuleUpdater.FormatUSBDrive = TorreNixUtilitiesUI.FormatRemovableDrive;
			this.ModuleUpdater.PrintLabel = TorreNixUtilitiesUI.PrintLabel;
            this.ModuleUpdater.ReadyForUSBDrive += this.OnModuleUpdaterReadyForUSBDrive;
            this.ModuleUpdater.ReadyToMoveUSBDriveToUI += this.OnModuleUpdaterReadyToMoveUSBDriveToUI;
            this.ModuleUpdater.ModuleUpdateStopped += this.OnModuleUpdaterModuleUpdateStopped;
            this.ModuleUpdater.ModuleInBoot += this.OnModuleUpdaterModuleInBoot;
            this.ModuleUpdater.FirmwareInfosChanged += this.OnModuleUpdaterFirmwareInfosChanged;
            this.ModuleUpdater.ModuleInfosChanged += this.OnModuleUpdaterModuleInfosChanged;
            this.ModuleUpdater.SelectedUpdaterModuleInfoChanged += this.OnModuleUpdater_SelectedUpdaterModuleInfoChanged;
            this.RaisePropertyChanged("UpdateProgressStatus");
        }

        private void OnModuleUpdater_SelectedUpdaterModuleInfoChanged(object sender, EventArgs e)
        {
            // Refreshes ModuleInfos first, then selects the entry whose SiliconSerialNum matches
            // the current module. FirstOrDefault gives null when no entry matches.
            this.ModuleInfos = this.ModuleUpdater?.ModuleInfos;
            if (this.ModuleUpdater == null || this.ModuleInfos == null || 
               this.ModuleInfos.Count == 0 || this.ModuleUpdater.CurrentModule == null)
            {
                this.SelectedUpdaterModuleInfo = null;
                return;
            }
 
            this.SelectedUpdaterModuleInfo = this.ModuleInfos.FirstOrDefault(
                info => info.SiliconSerialNum == this.ModuleUpdater.CurrentModule.Module.SiliconSerialNum);
        }

        private void OnModuleUpdaterModuleInfosChanged(object sender, EventArgs e)
        {
            PrivitixLogger.Debug("ModuleUpdaterVM", "ModuleUpdaterModel.ModuleInfos property changed.");
            this.ModuleInfos = this.ModuleUpdater?.ModuleInfos;
            // The modules have their records and actions: tell the view an update can start
            // (SystemUpdaterView starts it by itself in -AUTO factory mode).
            if (this.ModuleUpdater?.StartUpdateCanExecute() == true && !this.SystemConnect.ResetInProgress)
            {
                this.RaisePropertyChanged("ModuleUpdateReady");
            }
        }

        private void OnModuleUpdaterFirmwareInfosChanged(object sender, EventArgs e)
        {
            // Relies on the enum's numeric order: only access values above INSTALL refresh
            // FirmwareInfos, so INSTALL and anything below it never notify.
            if (this.ModuleUpdater.UpdateAccess > TorreNixAccess.Factory)
            {
                this.RaisePropertyChanged("FirmwareInfos");
            }
        }

        private void OnModuleUpdaterModuleInBoot(object sender, EventArgs e)
        {
            // Declining cancels the update with UPDATE_CANCELED and drops the model, as Close
            // does. From then on the null-guarded members return defaults.
            if (!TorreNixControls.PopupYesNo(
                     "Confirm Update",
                     "Some modules in the system are in BootStrap mode. " +
                     "\nThis could cause the system update to be slow or even fail. " +
                     "\nDo you still want to proceed with the system update?"))
            {
                PrivitixLogger.Info("Module Updater VM", "User choose termination of system update due to module in boot strap");
                if (this.ModuleUpdater != null)
                {
                    this.ModuleUpdater.TerminateSoftwareUpdate(SystemUpdateStatus.Cancelled);
                    this.ModuleUpdater = null;
                }                    
            }
        }

        private void OnModuleUpdaterModuleUpdateStopped(object sender, EventArgs e)
        {
            string message;
			// Example for UPDATE_DONE_FIRMWAREOK: if ModulesToUpdate has 3 entries and all 3
			// report that status, the text is "System firmware is up-to-date". If only 2 of the 3
			// do, it is "System update completed successfully".
			switch (this.UpdaterStatus)
			{
				case SystemUpdateStatus.Succeeded:
					message = "System update completed successfully.";
					break;

				case SystemUpdateStatus.Skipped:
					message = this.ModuleUpdater.ModulesToUpdate.Length == this.ModuleUpdater.ModulesToUpdate.Count(m => m.UpdateProcessStatus == SystemUpdateStatus.Skipped)
						? "System firmware is up-to-date."
						: "System update completed successfully.";
					
					break;

				case SystemUpdateStatus.TimedOut:
					message = "Timed out after updating " + this.ModuleUpdater.SuccessModuleRate + " modules.";
					break;

				case SystemUpdateStatus.Cancelled:
					message = "Canceled after updating " + this.ModuleUpdater.SuccessModuleRate + " modules.";
					break;

				case SystemUpdateStatus.Stopped:
					message = "Stopped after updating " + this.ModuleUpdater.SuccessModuleRate + " modules.";
					break;

                default:
					// Any status not listed, including failure, gets the failed text with the
					// updated-module count on a new line.
					message = "Status: Failed - " + Environment.NewLine + "Updated " + this.ModuleUpdater.SuccessModuleRate + " modules.";
					break;

			}

            // ABORTED, as set by Close, skips both the popup and the pause below.
            if (this.ModuleUpdater.UpdateStatus != SystemUpdateStatus.Closing)
			{
				var popupReminderType =
                    this.ModuleUpdater.UpdateAccess == TorreNixAccess.Factory && this.autoProcess ? 3 : 0;

                if (this.ModuleUpdater.UpdateStatus != SystemUpdateStatus.Succeeded)
                {
                    TorreNixControls.PopupMessage("Final Update Status", message, popupReminderType);
                }
                else
                {
                    // Full success shows no popup; instead this pauses 2000 ms on the handler's
                    // thread before the stopped event is raised.
                    Thread.Sleep(2000);
                }
			}

			this.ModuleFileStatusText = string.Empty;

            this.ModuleUpdateStopped?.Invoke(this, EventArgs.Empty);
            // Setting the flag after a finished update keeps UpdateCommand_CanExecute from
            // starting the automatic update again.
            this.autoUpdateStarted = true;
        }

        private void OnModuleUpdaterReadyToMoveUSBDriveToUI(object sender, EventArgs e)
        {
            // Invoke runs the USB move on the application dispatcher at ContextIdle priority and
            // waits for it to finish. A false result cancels the update and clears local progress.
            Application.Current.Dispatcher.Invoke(
                new Action(
                    () =>
						{
							if (!this.ModuleUpdater.MoveUSBDriveToUI())
							{
								this.ModuleUpdater?.TerminateSoftwareUpdate(SystemUpdateStatus.Cancelled);
								this.ClearUpdateFileProgress();
							}
						}),
                DispatcherPriority.ContextIdle,
                null);
        }

        private void OnModuleUpdaterReadyForUSBDrive(object sender, EventArgs e)
        {
            // Same dispatcher pattern for preparing the drive. Only a CANCELED option stops the
            // update; any other option lets it continue.
            Application.Current.Dispatcher.Invoke(
                new Action(
                    () =>
						{
							if (this.ModuleUpdater.PrepareUSBDrive() == USBCopyOption.Cancel)
							{
								this.ModuleUpdater?.TerminateSoftwareUpdate(SystemUpdateStatus.Cancelled);
								this.ClearUpdateFileProgress();
							}
						}),
                DispatcherPriority.ContextIdle,
                null);
        }

        public PrivitixUpdaterModuleInfo GetUpdaterModuleInfo(PrivitixUpdaterModule mod)
        {
            return this.ModuleUpdater?.GetUpdaterModuleInfo(mod);
        }

        /// <summary>
        /// Sets the list of updateable firmware files that the user can select
		/// so that the module would be updated - it has come from the software
		/// configuration file. Mostly done by the adapter module updater. The configurable tool
		/// does not need this step.
        /// </summary>
        /// <param name="ssn">selected module ssn silicone serial number.</param>
        public void SetFirmwareList(int ssn)
        {
            // Returns early when the model's selection dictionary is empty or no modules are
            // connected. A null model makes ConnectedUpdaterModules empty, so that case returns
            // here too.
            if (this.ModuleUpdater?.ModulesSelectedFirmwareList?.Count == 0 ||
                this.ConnectedUpdaterModules == null ||
                this.ConnectedUpdaterModules.Count == 0)
            {
                return;
            }

            this.firmwareListSSN = ssn;
            // ssn must already be a key in ModulesSelectedFirmwareList. firmwareListSSN is set
            // first so the setter stores the list back under the same key.
            this.SelectedModuleFirmwareList = this.ModuleUpdater?.ModulesSelectedFirmwareList?[ssn];
		}

        public UpdatingModule BeingUpdatedModule => this.ModuleUpdater?.CurrentModule;
        /// <summary>
        /// These two forward directly to the model and need it to be set.
        /// </summary>
        public void ToggleModuleUpdaterAction(int moduleId)
		{
			this.ModuleUpdater.ToggleModuleUpdaterAction(moduleId);
		}

		public bool HasModuleForUpdate()
		{
			return this.ModuleUpdater.HasModuleForUpdate();
		}

		/// <summary>
		/// Check the start update system requirement.  This check the module
		/// updater's ready to start the update.
		/// </summary>
		/// <returns>True if everything's ready, false if something's missing and a start
		/// cannot be done.</returns>
		private bool StartUpdateCanExecute()
		{
			// Called from UpdateCommand_CanExecute; needs the model, which that getter checks
			// first.
			return this.ModuleUpdater.StartUpdateCanExecute();
		}

        /// <summary>
        /// Synchronous start. When not connected it shows a popup and returns. Otherwise it
        /// prepares and calls the model's Update. Unlike StartSoftwareUpdateAsync it does not reset
        /// progress, try to reconnect or raise ModuleUpdateStarted.
        /// </summary>
        public void StartSoftwareUpdate()
        {
            if (this.SystemConnect == null || !this.SystemConnect.LEALConnection.Connected)
            {
                var popupReminderType =
                    this.ModuleUpdater.UpdateAccess == TorreNixAccess.Factory && this.autoProcess ? 3 : 0;
                PrivitixLogger.Debug("StartSoftwareUpdate", "System is not connected.");
                TorreNixControls.PopupMessage(
                    "Start Update",
                    "Cannot communicate with the machine. Verify that it is properly connected to the computer and is powered on.",
                    popupReminderType);
                return;
            }

            // In case the module updater didn't come through the busy mode.
            this.RaisePropertyChanged("PreparingUpdate");
            this.ModuleUpdater.PrepareSystemForUpdate();

            this.ModuleUpdater?.Update();
        }

		private async Task StartSoftwareUpdateAsync()
        {
            // Reached from UpdateCommand and from the automatic start in UpdateCommand_CanExecute.
            PrivitixLogger.Debug("ModuleUpdaterViewModel.StartSoftwareUpdateAsync");
            if (this.SystemConnect == null)
            {
                PrivitixLogger.Error("ModuleUpdaterViewModel", "SystemConnect is null in StartSoftwareUpdate");
                return;
            }

            if (!this.SystemConnect.LEALConnection.Connected)
            {
                var popupReminderType =
                    this.ModuleUpdater.UpdateAccess == TorreNixAccess.Factory && this.autoProcess ? 3 : 0;
                PrivitixLogger.Debug("StartSoftwareUpdate", "System is not connected.");
                TorreNixControls.PopupMessage(
                    "Start Update",
                    "Cannot communicate with the machine. Verify that it is properly connected to the computer and is powered on.",
                    popupReminderType);
                // After the popup it resets the connection and waits for the bus, and stops if the
                // connection is still down.
                await this.SystemConnect.ResetConnectionAsync();
                await this.SystemConnect.WaitForBusAvailableAsync();
                if (this.SystemConnect == null || !this.SystemConnect.LEALConnection.Connected)
                    return;
            }

            // Progress is zeroed before PreparingUpdate is raised, so GetStatusString shows the
            // preparing text rather than stale progress.
            this.TotalProgressPercentage = 0;
            this.RaisePropertyChanged("PreparingUpdate");
            this.ModuleUpdater.PrepareSystemForUpdate();
            
            // Raises the starting event to allow others to turn off polling
            this.ModuleUpdateStarted?.Invoke(this, EventArgs.Empty);

            await this.ModuleUpdater.PerformSoftwareUpdateAsync();
        }

        /// <summary>
        /// Determines whether the user/manufacturing can bypass the module's selected configuration.
        /// </summary>
        /// <returns></returns>
		public bool ModuleBypassAllowed() => 
            this.ModuleUpdater?.SystemConfig?.FileConfig?.Access.HasFlag(SystemConfigAccess.ModuleBypass) ==
                true;

        public bool IsFileAccessBasic()
        {
            // Masks Access with FILE_ACCESS_BITS and compares numerically, so any masked level at
            // or below FILE_ACCESS_BASIC counts as basic. Needs model, config and file config to
            // be set.
            return (this.ModuleUpdater.SystemConfig.FileConfig.Access & SystemConfigAccess.AllAccess) <= SystemConfigAccess.Basic;
        }

		/// <summary>
		/// Determines whether the user/manufacturing level can override the system software
		/// configuration files by selecting files only.
		/// </summary>
		/// <returns></returns>
        public bool SoftwareOverrideAllowed() => 
            this.ModuleUpdater?.SystemConfig?.FileConfig?.Access.HasFlag(SystemConfigAccess.FileBypass) == true;

        /// <summary>
        /// As in the other access checks, "== true" makes a missing model, config or file config
        /// read as false.
        /// </summary>
        public bool FileBypassAllowed() => 
            this.ModuleUpdater?.SystemConfig?.FileConfig?.Access.HasFlag(SystemConfigAccess.IniChange) == true;

        /// <summary>
        /// Sets the updater into single step mode.
        /// </summary>
        /// <param name="step">single step mode</param>
		public void SetSingleStepMode(bool step)
		{
			// Needs a model. Step previews appear in the status text only while StepMode is true.
			this.ModuleUpdater.StepMode = step;
		}

        /// <summary>
		/// Handles property changed events passed up from the ModuleUpdater instance.
        /// </summary>
		/// <param name="sender">The sender object</param>
		/// <param name="e">The property changed event arguments</param>
        private void OnModuleUpdaterModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Known property names update local copies directly on the thread that raised the
            // event. Any other name is re-raised through the UI dispatcher.
            if (string.IsNullOrEmpty(e.PropertyName) || this.ModuleUpdater == null)
                return;

			switch (e.PropertyName)
			{
				// Status and step changes both refresh ModuleInfos and recompute the status text.
				// That also rewrites UpdateStatusFileName and may clear progress.
				case "UpdateStatus":
                    this.ModuleInfos = this.ModuleUpdater?.ModuleInfos;
                    this.UpdateStatusString = this.GetStatusString();
					break;
				
                case "UpdateStep":
                    this.ModuleInfos = this.ModuleUpdater?.ModuleInfos;
                    this.UpdateStatusString = this.GetStatusString();
					break;

				case "ModuleInfos":
                    this.ModuleInfos = this.ModuleUpdater?.ModuleInfos;
					break;

                case "CurrentModule":
                    // The lookup runs against the ModuleInfos already held here; the refresh from
                    // the model comes after it.
                    if (this.ModuleUpdater == null ||
                        this.ModuleInfos == null || 
                        this.ModuleInfos.Count == 0 ||
                        this.ModuleUpdater.CurrentModule == null)
                    {
                        this.SelectedUpdaterModuleInfo = null;
                    }
                    else
                    {
                        this.SelectedUpdaterModuleInfo = this.ModuleInfos.FirstOrDefault(
                            info => info.SiliconSerialNum == this.ModuleUpdater.CurrentModule.Module.SiliconSerialNum);
                    }
                    this.ModuleInfos = this.ModuleUpdater?.ModuleInfos;
					break;

				case "ModuleFileStatusText":
					this.ModuleFileStatusText = this.ModuleUpdater.ModuleFileStatusText;
					break;

				case "TotalProgressPercentage":
					this.TotalProgressPercentage = this.ModuleUpdater.TotalProgressPercentage;
					break;

                default:
					// Invoke waits for the UI thread at ContextIdle. InvalidateRequerySuggested
					// makes WPF query the commands' CanExecute again, for example StepCommand
					// after WaitOnStep changes. Raising the same name refreshes pass-through
					// properties such as ProgressText.
					Application.Current.Dispatcher.Invoke(
                        new Action(
                            () =>
								{
									if (e.PropertyName == "WaitOnStep")
									{
										PrivitixLogger.Debug("ModuleUpdateVM", "Update property and notify VM: WaitOnStep");
									}

									CommandManager.InvalidateRequerySuggested();
									this.RaisePropertyChanged(e.PropertyName);
								}),
						DispatcherPriority.ContextIdle,
						null);
					break;
			}
        }
        #endregion
        #region Commands

        /// <summary>
        /// Gets or sets a value whether the command to start firmware update is enabled.
        /// </summary>
        public bool OverrideAllowed { get; private set; }

        /// <summary>
        /// Besides answering CanExecute, in automatic mode this getter starts the update the first
        /// time the model is ready. When the model is not ready but the system is connected, it
        /// instead reports that no modules were found and cancels.
        /// </summary>
        public bool UpdateCommand_CanExecute
        {
            get
            {
                // ReSharper disable once SimplifyConditionalTernaryExpression
                var retVal = this.ModuleUpdater != null && this.StartUpdateCanExecute() && !SystemConnect.ResetInProgress ? true : false;
                // While updateCommandBusy is set, a nested call made during this one only returns
                // readiness, so the automatic start and popup cannot run twice.
                if (this.updateCommandBusy)
                {
                    return retVal;
                }
				
                this.updateCommandBusy = true;
                if (!this.autoUpdateStarted && this.autoProcess)
                {
                    if (retVal)
                    {
                        this.autoUpdateStarted = true;
                        // Started without awaiting, so the getter returns while the update
                        // continues.
                        this.StartSoftwareUpdateAsync().ContinueWith(t => PrivitixLogger.Error("Updater ViewModel", t.Exception.ToString()), TaskContinuationOptions.OnlyOnFaulted);
                        // Re-evaluated after the start, so the returned value reflects the model
                        // state once the update has begun.
                        retVal = this.ModuleUpdater != null && this.StartUpdateCanExecute() && !this.SystemConnect.ResetInProgress ? true : false;
                    }
                    else if (this.SystemConnect.CheckSystemConnected())
                    {
                        // Looks like we found nothing that needs updating!  Must be wrong hardware.
                        TorreNixControls.PopupMessage(
                            "Update Failed",
                            "No modules found to update.  Check hardware revision.",
							5);
                        this.ModuleUpdater?.TerminateSoftwareUpdate(SystemUpdateStatus.Cancelled);
                    }
                }

				this.updateCommandBusy = false;
                return retVal;
            }
        }
		private bool updateCommandBusy;

        /// <summary>
        /// StartUpdate awaits this task; the command binding never calls it directly.
        /// </summary>
        public Task UpdateCommand_Executed()
        {
            return this.StartSoftwareUpdateAsync();
        }

        /// <summary>
        /// Cancel is enabled only while files are being prepared or the update is in progress.
        /// </summary>
        public bool CancelCommand_CanExecute =>
            this.ModuleUpdater != null &&
            (this.ModuleUpdater.UpdateStatus == SystemUpdateStatus.Starting ||
             this.ModuleUpdater.UpdateStatus == SystemUpdateStatus.Processing);

        /// <summary>
        /// Nothing happens without a model or when the user answers no. A yes terminates the update
        /// with UPDATE_CANCELED and clears local progress.
        /// </summary>
        public void CancelCommand_Executed()
        {
            var execute = false;
            if (this.ModuleUpdater != null)
        	{
                var message = "Cancellation will terminate the current update. " +
                              "\nIt could cause unexpected behavior of the system." +
                              "\nAre you sure you want to cancel?";
                execute = TorreNixControls.PopupYesNo("Please Confirm", message);
        	}

            if (execute)
            {
                this.ModuleUpdater?.TerminateSoftwareUpdate(SystemUpdateStatus.Cancelled);
                this.ClearUpdateFileProgress();
            }
        }

        public ExecutableCommand UpdateCommand
        {
            get
            {
                // The command is created on first access and reused. Its CanExecute calls
                // UpdateCommand_CanExecute, so every requery can trigger the automatic start.
                return this.updateCommand ?? (this.updateCommand = new ExecutableCommand(
                    param => this.StartUpdate(param),
                    param => this.UpdateCommand_CanExecute));
            }
        }

        private ExecutableCommand updateCommand;
        private bool autoUpdateStarted;

        /// <summary>
        /// async void wrapper for the command. An exception from the update task is logged and
        /// shown, so none reaches the dispatcher.
        /// </summary>
        private async void StartUpdate(object param)
        {
            try
            {
                await this.UpdateCommand_Executed();
            }
            catch (Exception ex)
            {
                PrivitixLogger.Error("Updater ViewModel", ex.ToString());
                TorreNixControls.PopupMessage("Update Failed", ex.Message, 0);
            }
        }

        public ExecutableCommand CancelCommand
        {
            get
            {
                // Same lazy, reused command pattern as UpdateCommand, bound to the cancel methods.
                return this.cancelCommand ?? (this.cancelCommand = new ExecutableCommand(
                    param => this.CancelCommand_Executed(),
                    param => this.CancelCommand_CanExecute));
            }
        }

        private ExecutableCommand cancelCommand;

        /// <summary>
        /// Enabled only while the model waits on a step. The model handler re-raises WaitOnStep and
        /// invalidates requery, so this is checked again when it changes.
        /// </summary>
        public bool StepCommand_CanExecute => this.ModuleUpdater != null && this.ModuleUpdater.WaitOnStep;

        /// <summary>
        /// Null-guarded, unlike SetSingleStepMode, so pressing Step after the model is dropped does
        /// nothing.
        /// </summary>
        public void StepCommand_Executed() => this.ModuleUpdater?.SingleStepPressed();

        public ExecutableCommand StepCommand
        {
            get
            {
                return this.stepCommand ?? (this.stepCommand = new ExecutableCommand(
                    param => this.StepCommand_Executed(),
                    param => this.StepCommand_CanExecute));
            }
        }

		private ExecutableCommand stepCommand;
        #endregion
    }
}
