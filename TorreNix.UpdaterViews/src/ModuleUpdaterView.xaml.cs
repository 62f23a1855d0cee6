/*
 * Builds a firmware-update screen that lists a machine's modules and shows update options,
 * per-module firmware file selection and progress, with each element shown or hidden by access
 * level and update state. The constructor stores the access level, wires prompt callbacks into the
 * view model on the UI thread, sets the data context and subscribes to the view model's update
 * started and stopped events. SetUpdaterStatusVisibility is the central switch between the options
 * layout and the progress layout, and the event handlers, Restart and the constructor all route
 * through it. SetForAccessLevel runs after it at construction, so its column and checkbox choices
 * take precedence. Grid handlers react to row selection, override combo box changes and Ctrl
 * right-clicks in the action cells.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyriDex;
using TorreNix.UpdaterViewModels;

using PrivitixLogger = DraveTec.PrivitixLogger;

namespace TorreNix.UpdaterViews
{
    /// <summary>
    /// Interaction logic for ModuleUpdaterView.xaml
    /// </summary>
    public partial class ModuleUpdaterView : UserControl, INotifyPropertyChanged, IPrivitixUserControlBase
    {
        /// <summary>
        /// Compared by enum order against Factory: at or below it gives the simpler layout,
        /// above it also shows the firmware file list.
        /// </summary>
        private DraveTec.TorreNixAccess access;                // Customer, Field, Factory or Lab access levels (determines view)
        /// <summary>
        /// Set once in the constructor and only read back through IsAutoProcess.
        /// </summary>
        private bool autoProcess;

        /// <summary>
        /// INotifyPropertyChanged interface member for data binding
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        public ModuleUpdaterViewModel ModuleUpdaterVM { get; private set; } = null;
        /// <summary>
        /// Reports ERROR when no view model exists, which includes every call after CloseView.
        /// </summary>
        public DraveTec.SystemUpdateStatus UpdateStatus => ModuleUpdaterVM != null ? ModuleUpdaterVM.UpdaterStatus : DraveTec.SystemUpdateStatus.Failed;
        public bool RepairMachineFirmware
        {
            // Without a view model this reads false and the setter does nothing.
            get => ModuleUpdaterVM?.RepairMachineFirmware ?? false;
            set { if (ModuleUpdaterVM != null) ModuleUpdaterVM.RepairMachineFirmware = value; }
        }
        public bool SkipCustomWeldSet
        {
            get => ModuleUpdaterVM?.SkipCustomWeldSet ?? false;
            set { if (ModuleUpdaterVM != null) ModuleUpdaterVM.SkipCustomWeldSet = value;}
        }
        /// <summary>
        /// Without a view model each read returns a new empty list, so items added to it are not
        /// kept.
        /// </summary>
        public System.Collections.Generic.List<string> UserUpdateSelections => ModuleUpdaterVM?.UserUpdateSelections ?? new System.Collections.Generic.List<string>();
        public bool IsAutoProcess => autoProcess;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="viewModel">Module Updater ViewModel</param>
        /// <param name="access">Customer, Field Tech, Factory or Lab access level</param>
        /// <param name="autoProcess">Automatic or Manual Proceess mode</param>
        public ModuleUpdaterView(ModuleUpdaterViewModel viewModel, DraveTec.TorreNixAccess access, bool autoProcess)
        {
            // Must run first because every named element used below comes from the XAML.
            InitializeComponent();
            this.access = access;
            this.autoProcess = autoProcess;
            ModuleUpdaterVM = viewModel;
            // On a missing view model the view keeps its XAML defaults: no prompt callbacks, no
            // data context and no event subscriptions.
            if (ModuleUpdaterVM == null)
            {
                PrivitixLogger.Error("Updater View", "Module updater failed to create its own view model, exit here", null);
                return;
            }

            // Calls into the view model, so it has to follow the null check.
            HideSingleStep();               // Sets SingleStep button visibility
            // Levels at or below Factory get a simpler grid: no file list, the first two
            // module columns and the skip and override columns collapsed; later calls may show
            // these again.
            if (access <= DraveTec.TorreNixAccess.Factory)
            {
                ProgressBarUpdate.Visibility = Visibility.Visible;
                DataGridFileList.Visibility = Visibility.Collapsed;
                DataGridModuleList.Columns[0].Visibility = Visibility.Collapsed;
                DataGridModuleList.Columns[1].Visibility = Visibility.Collapsed;
                SkipModuleOptionColumn.Visibility = Visibility.Collapsed;
                OverrideVersionColumn.Visibility = Visibility.Collapsed;
            }
            else
            {
                ProgressBarUpdate.Visibility = Visibility.Collapsed;
            }
            // Starts in the options layout: progress hidden, option checkboxes shown and file
            // selection hidden.
            SetUpdaterStatusVisibility(false, false, true);
            // Runs after the status layout, so its skip, override, action column and checkbox
            // visibility replaces what was set above.
            SetForAccessLevel();

            /* Inject PopupDialog functions into modules of LWACommoUI Lib for interaction with Windows UI thread */
            Application.Current.Dispatcher.Invoke(() => ModuleUpdaterVM.SetPopupRemindermessage(TorreNixControls.PopupMessage));
            Application.Current.Dispatcher.Invoke(() => ModuleUpdaterVM.SetPromptUserYesNoConfirmation(TorreNixControls.PopupYesNo));
            Application.Current.Dispatcher.Invoke(() => ModuleUpdaterVM.SetPromptUserOkCancelConfirmation(TorreNixControls.PopupOkCancel));
            Application.Current.Dispatcher.Invoke(() => ModuleUpdaterVM.SetPromptUserDriveSelect(TorreNixControls.PromptDriveSelect));
            Application.Current.Dispatcher.Invoke(() => ModuleUpdaterVM.SetPromptUSBToUIDialog(TorreNixControls.USBToUIPromptDialog));
            Application.Current.Dispatcher.Invoke(() => ModuleUpdaterVM.SetPromptForUSBDialog(ShowPromptForUSBView));

            // Set after the callbacks are injected, so bindings only attach to a fully prepared
            // view model.
            DataContext = ModuleUpdaterVM;
            ModuleUpdaterVM.ModuleUpdateStarted += OnModuleUpdaterVMModuleUpdateStarted;
            ModuleUpdaterVM.ModuleUpdateStopped += OnModuleUpdaterVMModuleUpdateStopped;
            // Passes the view model's ready notice on to the host, which starts an -AUTO update on it.
            ModuleUpdaterVM.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "ModuleUpdateReady")
                    Dispatcher.Invoke(() => NotifyPropertyChanged(e.PropertyName));
            };
        }

        /// <summary>
        /// Shows/Hides the progress grid depending on the update status
        /// </summary>
        private void SetUpdaterStatusVisibility(bool showStatus, bool showFirmwareInfo, bool showOptionCheckboxes)
        {
            // Three layouts: status with firmware info (update running), status without it (update
            // stopped), and no status (options before an update).
            if (showStatus)
            {
                if (showFirmwareInfo)
                {
                    ProgressGrid.Visibility = Visibility.Visible;
                    ProgressBarUpdate.Visibility = Visibility.Visible;
                    DataGridFileList.Visibility = access > DraveTec.TorreNixAccess.Factory ? Visibility.Visible : Visibility.Collapsed;
                    // Firmware selection stays enabled while an update runs and is locked once the
                    // status is Succeeded or Failed.
                    DataGridFirmwareSelection.IsEnabled = UpdateStatus == DraveTec.SystemUpdateStatus.Succeeded || UpdateStatus == DraveTec.SystemUpdateStatus.Failed ? false : true;
                    if (access > DraveTec.TorreNixAccess.Factory)
                        NotifyPropertyChanged("FirmwareInfos");
                }
                else
                {
                    ProgressGrid.Visibility = Visibility.Visible;
                    DataGridFileList.Visibility = Visibility.Collapsed;
                    ProgressBarUpdate.Visibility = Visibility.Visible;
                }
                // Example: an update starts with showOptionCheckboxes false, so the checkboxes
                // become Collapsed (no space) when override is allowed and Hidden (space kept)
                // otherwise.
                OptionCheckboxesGrid.Visibility = showOptionCheckboxes ? Visibility.Visible : ModuleUpdaterVM.OverrideAllowed ? Visibility.Collapsed : Visibility.Hidden;
            }
            else    // Show Status False
            {
                ProgressGrid.Visibility = Visibility.Hidden;
                // In the options layout the checkboxes are visible only when override is not
                // allowed.
                OptionCheckboxesGrid.Visibility = ModuleUpdaterVM.OverrideAllowed ? Visibility.Collapsed : Visibility.Visible;
                CheckBoxUpdateUnchangedFirmware.Visibility = Visibility.Visible;
                CheckBoxRepairMachineFirmware.Visibility = ModuleUpdaterVM.IsLimitedUpdate ? Visibility.Visible : Visibility.Hidden;
                CheckBoxSkipCustomWeldSet.Visibility = ModuleUpdaterVM.HasCustomWeldSet ? Visibility.Visible : Visibility.Hidden;
                DataGridFileList.Visibility = Visibility.Collapsed;
                ProgressBarUpdate.Visibility = Visibility.Hidden;
                LabelFirmwareSelectionGrid.Visibility = Visibility.Hidden;
                DataGridFirmwareSelection.Visibility = Visibility.Hidden;
                DataGridFirmwareSelection.IsEnabled = true;
            }
        }

        /// <summary>
        /// Invoked when the ModuleUpdaterViewModel Module Update Started event occurs.
        /// Set the UI to Updater Status and its associated visibility
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnModuleUpdaterVMModuleUpdateStarted(object sender, EventArgs e)
        {
            // Dispatcher.Invoke runs the layout change on the UI thread at ContextIdle priority
            // and blocks the raising thread until it finishes.
            Application.Current.Dispatcher.Invoke((Action)delegate        // Run in UI thread
            {
                SetUpdaterStatusVisibility(true, true, false);
            }, DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Invoked when the ModuleUpdaterViewModel Module Update Stopped event occurs.
        /// Set the UI to Show Options and its associated visibility
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnModuleUpdaterVMModuleUpdateStopped(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke((Action)delegate        // Run in UI thread
            {
                SetUpdaterStatusVisibility(true, false, true);
            }, DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Restarts the module updater view and status
        /// </summary>
        public void Restart()
        {
            // The view model resets first so the options layout below reads its fresh
            // OverrideAllowed, IsLimitedUpdate and HasCustomWeldSet values.
            if (ModuleUpdaterVM != null) ModuleUpdaterVM.Restart();
            SetUpdaterStatusVisibility(false, false, true);
        }

        /// <summary>
        /// Passed to the view model as its USB prompt; shows a topmost modal dialog and returns the
        /// chosen USBOption as an int.
        /// </summary>
        public static int ShowPromptForUSBView(string caption, string message)
        {
            PromptForUSBView usbOption = new PromptForUSBView(caption, message) { Topmost = true };
            usbOption.ShowDialog();
            return (int)usbOption.USBOption;
        }

        public void Prepare()
        {
            Restart();
        }

        /// <summary>
        /// Clearing the reference makes the wrapper properties fall back to their defaults.
        /// </summary>
        public void CloseView()
        {
            if (ModuleUpdaterVM != null)
            {
                ModuleUpdaterVM.Close();
                ModuleUpdaterVM = null;
            }
        }


        private void OnDataGridViewModuleListSelectedRowChanged(object sender, SelectionChangedEventArgs e)
        {
            // A negative index means no row is selected, for example after
            // FlipTemplateImageAndComboBox clears the selection.
            if (DataGridModuleList.SelectedIndex < 0)
            {
                if (ModuleUpdaterVM != null) ModuleUpdaterVM.ModuleFileStatusText = string.Empty;
                return;
            }

            if (ModuleUpdaterVM != null)
            {
                // The row index is used directly as an index into ModuleInfos, so the grid rows
                // are treated as being in ModuleInfos order.
                if (ModuleUpdaterVM.ModuleInfos[DataGridModuleList.SelectedIndex].UpdaterAction == UpdaterModels.UpdaterActionEnum.Action_STOP)
                    ModuleUpdaterVM.ModuleFileStatusText = "Unable to find software compatible with this module hardware revision.";
                else
                    ModuleUpdaterVM.ModuleFileStatusText = string.Empty;
            }

            // File selection opens only when file access is not basic, a row is selected and the
            // click was not in the skip column, so ticking skip does not open it.
            if (ModuleUpdaterVM != null && !ModuleUpdaterVM.IsFileAccessBasic()
                                        && !(DataGridModuleList?.Items == null || DataGridModuleList.Items.Count == 0 || DataGridModuleList.SelectedItems.Count == 0 || DataGridModuleList.CurrentColumn == SkipModuleOptionColumn))
            {
                UpdaterModels.PrivitixUpdaterModuleInfo moduleInfo = ModuleUpdaterVM?.ModuleInfos[DataGridModuleList.SelectedIndex];
                OptionCheckboxesGrid.Visibility = Visibility.Collapsed;
                // Selection is enabled only for a module that has firmware files and is not marked
                // to be skipped; otherwise the selection grid is hidden.
                bool enable = moduleInfo?.Firmwares != null && !moduleInfo.SkipUpdate;
                if (enable)
                {
                    ModuleUpdaterVM.SetFirmwareList(moduleInfo.SiliconSerialNum);
                }
                EnableFirmwareFileSelection(enable);
            }
        }

        /// <summary>
        /// Shows or hides the firmware file selection options
        /// </summary>
        /// <param name="enabled"></param>
        private void EnableFirmwareFileSelection(bool enabled)
        {
            // The chained assignment gives the label and the selection grid the same visibility.
            DataGridFirmwareSelection.Visibility = LabelFirmwareSelectionGrid.Visibility =  enabled ? Visibility.Visible : Visibility.Hidden;
            ModuleUpdaterVM.FirmwareSelectionGridLabel = enabled ? "Select files to install for " + ModuleUpdaterVM?.ModuleInfos[DataGridModuleList.SelectedIndex].ModuleModelName + ":" : string.Empty;
            // Opening file selection unchecks all three option checkboxes; hiding it checks all
            // three.
            CheckBoxUpdateUnchangedFirmware.IsChecked    = CheckBoxRepairMachineFirmware.IsChecked = CheckBoxSkipCustomWeldSet.IsChecked = !enabled;
        }

        private void OverrideVersionColumnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            string firmwareSerial = comboBox?.SelectedValue?.ToString();

            // Process and update UI only when the user selects the combo box cell (if ComboBox.SeletedIndexChanged event is fired without the user selecting the cell, ComboBox.SelectedValue 
            // will not equal to ComboBox.Text. User intention is verified by checking ComboBox.SelectedValue = ComboBox.Text); otherwise, the selected index (option) was clicked on programmatically
            // during sort OR initializing view and will not be processed
            if (firmwareSerial != null && (string)comboBox?.SelectedValue != comboBox?.Text)
            {
                // Applies the chosen firmware serial to the module of the combo box's row.
                ModuleUpdaterVM?.ModuleUpdater.SetModuleOverrideVersion(((UpdaterModels.PrivitixUpdaterModuleInfo)comboBox.DataContext).SiliconSerialNum, firmwareSerial);
            }
        }

        #region "Last 3 visible columns"
        private void ShowSkipColumn()
        {
            SkipModuleOptionColumn.Visibility = Visibility.Visible;
        }
        private void HideSkipColumn()
        {
            SkipModuleOptionColumn.Visibility = Visibility.Collapsed;
        }

        private void ShowHardwareOverrideColumn()
        {
            OverrideVersionColumn.Visibility = Visibility.Visible;
        }
        private void HideHardwareOverrideColumn()
        {
            OverrideVersionColumn.Visibility = Visibility.Collapsed;
        }


        private void ShowUpdateActionColumn()
        {
            UpdateActionColumn.Visibility = Visibility.Visible;
        }
        private void HideUpdateActionColumn()
        {
            UpdateActionColumn.Visibility = Visibility.Collapsed;
        }

        private void HideOptionCheckboxes()
        {
            OptionCheckboxesGrid.Visibility = Visibility.Hidden;
        }

        private void ShowOptionCheckboxes()
        {
            OptionCheckboxesGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A star width splits the bottom row evenly between progress and the step button, and
        /// width 0 in HideSingleStep gives progress the full row; both also set the view model's
        /// single-step mode.
        /// </summary>
        public void ShowSingleStep()
        {
            StepButton.Visibility = Visibility.Visible;
            StepColumn.Width = new GridLength(1, GridUnitType.Star);
            ModuleUpdaterVM.SetSingleStepMode(true);
        }

        public void HideSingleStep()
        {
            StepButton.Visibility = Visibility.Collapsed;
            StepColumn.Width = new GridLength(0);
            ModuleUpdaterVM.SetSingleStepMode(false);
        }
        #endregion
        #region "SetForAccessLevel"
        public void SetForAccessLevel()
        {
            // Each view model permission picks one side of a show/hide pair, so the columns always
            // reflect the current permissions.
            if (ModuleUpdaterVM.ModuleBypassAllowed())
            {
                ShowSkipColumn();
            }
            else
            {
                HideSkipColumn();
            }
            // Override mode swaps the action column for the version override column and hides the
            // option checkboxes.
            if (ModuleUpdaterVM.SoftwareOverrideAllowed())
            {
                ShowHardwareOverrideColumn();
                HideUpdateActionColumn();
                HideOptionCheckboxes();
            }
            else
            {
                HideHardwareOverrideColumn();
                ShowUpdateActionColumn();
                ShowOptionCheckboxes();
            }
            if (ModuleUpdaterVM.FileBypassAllowed())
            {
                // When files may be bypassed, the firmware selection lists are prepared here;
                // otherwise the selection grid is hidden.
                ModuleUpdaterVM.ModuleUpdater.InitializeFirmwareSelectionLists();
            }
            else
            {
                DataGridFirmwareSelection.Visibility = Visibility.Hidden;
            }
        }
        #endregion

        private void UpdaterActionToggle(object sender, MouseButtonEventArgs e)
        {
            if (sender != null  && DataGridModuleList.Items.Count > 0)
            {
                // Compares ModuleId values on rows through dynamic, so the row items only need a
                // ModuleId member; every row with the selected row's ModuleId triggers one toggle.
                dynamic moduleID = DataGridModuleList.SelectedItem;
                foreach (dynamic module in DataGridModuleList.Items)
                {
                    if (module.ModuleId == moduleID.ModuleId)
                        ModuleUpdaterVM.ToggleModuleUpdaterAction(module.ModuleId);
                }
            }
        }
        private void FlipTemplateImageAndComboBox(object sender)
        {
            if (sender != null)
            {
                if (sender is System.Windows.Controls.Image || sender is System.Windows.Controls.ComboBox)
                {
                    // The parent is the cell template's Grid, whose Image and ComboBox children
                    // are flipped between Visible and Collapsed, so the visible one swaps.
                    DependencyObject cell = VisualTreeHelper.GetParent(sender as DependencyObject);
                    if (cell != null)
                    {
                        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(cell); i++)
                        {
                            DependencyObject child = VisualTreeHelper.GetChild(cell, i);
                            if (child is System.Windows.Controls.Image)
                                (child as System.Windows.Controls.Image).Visibility = (child as System.Windows.Controls.Image).Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                            else if (child is System.Windows.Controls.ComboBox)
                                (child as System.Windows.Controls.ComboBox).Visibility = (child as System.Windows.Controls.ComboBox).Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                        }
                        // Clearing the selection triggers the selection handler with index -1,
                        // which clears the status text.
                        DataGridModuleList.SelectedIndex = -1;  //unselect to force datagrid to window
                    }
                }
            }
        }

        private void TemplateMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The image/combo box swap needs Factory access or higher and either Ctrl key held
            // during the right-click.
            if (ModuleUpdaterVM?.ModuleUpdater != null && ModuleUpdaterVM.ModuleUpdater.UpdateAccess >= DraveTec.TorreNixAccess.Factory
                && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                FlipTemplateImageAndComboBox(sender);
            }
        }
    }
}
