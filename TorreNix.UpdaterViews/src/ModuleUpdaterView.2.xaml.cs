/*
 * Code-behind for the module updater screen. The constructor builds a ModuleUpdaterViewModel from
 * the connect and config views and passes it dialog and prompt callbacks through the dispatcher.
 * It then makes the view model the DataContext and subscribes to its PropertyChanged. After that,
 * view-model notifications drive the switch between the idle options layout and the running status
 * layout, and are re-raised on this control. Grid and template event handlers turn row clicks and
 * combo choices into view-model calls keyed by ModuleId. CloseView drops the view model, after
 * which the pass-through members fall back to their defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using DraveTec;
using CyriDex;
using TorreNix.UpdaterModels;
using TorreNix.UpdaterViewModels;

namespace TorreNix.UpdaterViews
{
    public partial class ModuleUpdaterView : UserControl, INotifyPropertyChanged, IPrivitixUserControlBase
    {
        private const int ModuleListSkipColumn = 2;
        private const int ModuleListHWOverrideColumn = 8;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// An empty name, the default, tells WPF bindings that every property of this control may
        /// have changed.
        /// </summary>
        public void NotifyPropertyChanged(string propertyName = "") { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }

        public ModuleUpdaterViewModel ModuleUpdaterVM { get; private set; } = null;
        public ModuleUpdaterModel ModuleUpdater { get { return ModuleUpdaterVM?.ModuleUpdater; } }
        /// <summary>
        /// Reports Error whenever there is no view model, for example after CloseView.
        /// </summary>
        public SystemUpdateStatus UpdateStatus { get { return ModuleUpdaterVM?.UpdaterStatus ?? SystemUpdateStatus.Error; } }

        public List<string> UserUpdateSelections
        {
            get
            {
                // Without a view model a new empty list is returned on each call, so anything
                // added to it is not kept.
                if (ModuleUpdaterVM != null)
                {
                    return ModuleUpdaterVM.UserUpdateSelections;
                }
                return new List<string>();
            }
        }

        /// <summary>
        /// This is the access level passed to the constructor, and it drives the layout checks
        /// here. SetForAccessLevel and the row selection handler instead test the flags in the
        /// loaded FileConfig.Access, which can differ.
        /// </summary>
        private TorreNixAccess access = TorreNixAccess.None;
        private bool autoProcess = false;

        public bool IsAutoProcess { get { return autoProcess; } }

        public ModuleUpdaterView(SystemConnectView systemConnectView, SystemConfigView systemConfigView, TorreNixAccess access, bool autoProcess)
        {
            InitializeComponent();

            this.access = access;
            this.autoProcess = autoProcess;

            // The null-conditional chains pass null for the connection or configuration when
            // either view, or its view model, is missing.
            ModuleUpdaterVM = new ModuleUpdaterViewModel(systemConnectView?.SystemConnectVM?.SystemConnect, systemConfigView?.SystemConfigVM?.SystemConfig, access, this.autoProcess);

            if (ModuleUpdaterVM == null)
            {
                PrivitixLogger.Error("Updater View", "Module updater failed to create its own view model, exit here");
                return;
            }

            // Below Developer the file list and the first two module columns are hidden. The skip
            // and hardware override columns are collapsed here too, but SetForAccessLevel runs
            // afterwards and can show them again from the config flags.
            if (access < TorreNixAccess.Developer)
            {
                // Display the progress bar and hide the file list
                ProgressBarUpdate.Visibility = Visibility.Visible;
                DataGridFileList.Visibility = Visibility.Collapsed;

                // Get rid of the skip module column for normal users... not really needed but to simplify things make it go
                DataGridModuleList.Columns[0].Visibility = Visibility.Collapsed;
                DataGridModuleList.Columns[1].Visibility = Visibility.Collapsed;
                DataGridModuleList.Columns[ModuleListSkipColumn].Visibility = Visibility.Collapsed;
                DataGridModuleList.Columns[ModuleListHWOverrideColumn].Visibility = Visibility.Collapsed;
            }
            else
            {
                ProgressBarUpdate.Visibility = Visibility.Collapsed;
            }

            // This puts the control in the idle layout. That also hides the progress bar made
            // visible just above for non-developers.
            SetUpdaterStatusVisibility(false, false, true);

            // Reads ModuleUpdater.SystemConfig.FileConfig without null checks, so it needs the
            // view model to have a model with a loaded configuration.
            SetForAccessLevel();

            // Dispatcher.Invoke is synchronous, so all six callbacks are set on the UI thread
            // before DataContext is assigned and before any notification is subscribed.
            Application.Current.Dispatcher.Invoke(new Action(() => 
                {
                    ModuleUpdaterVM.SetPopupRemindermessage(new PopupMessage(TorreNixControls.PopupMessage));
                })
            );

            Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ModuleUpdaterVM.SetPromptUserYesNoConfirmation(new GetUserConfirmation(TorreNixControls.PopupYesNo));
                })
            );

            Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ModuleUpdaterVM.SetPromptUserOkCancelConfirmation(new GetUserConfirmation(TorreNixControls.PopupOkCancel));
                })
            );

            Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ModuleUpdaterVM.SetPromptUserDriveSelect(new GetUserDriveSelect(TorreNixControls.PromptDriveSelect));
                })
            );

            Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ModuleUpdaterVM.SetPromptUSBToUIDialog(new UserPromptUSBToUI(TorreNixControls.USBToUIPromptDialog));
                })
            );

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                ModuleUpdaterVM.SetPromptForUSBDialog(new DialogPromptForUSBDrive(ShowPromptForUSBView));
            })
            );

            // The binding is set before the handler is attached, so the view model's first
            // notifications reach the handler only after the layout is ready.
            DataContext = ModuleUpdaterVM;
            ModuleUpdaterVM.PropertyChanged += OnModuleUpdaterViewModelPropertyChanged;
        }

        /// <summary>
        /// With showStatus true, the status panel and progress bar are shown. The file list appears
        /// only when showFirmwareInfo is set and the access is above Technician, and the options
        /// grid follows showChoices. With showStatus false the idle layout is used and showChoices
        /// is ignored. For example, (true, false, true) shows the status and options and hides the
        /// file list.
        /// </summary>
        private void SetUpdaterStatusVisibility(bool showStatus, bool showFirmwareInfo, bool showChoices)
        {
            // Always turn on and off together.
            if (showStatus)
            {
                if(showFirmwareInfo)
                {
                    DplUpdaterStatus.Visibility = Visibility.Visible;
                    ProgressBarUpdate.Visibility = Visibility.Visible;
                    // Above Technician the FirmwareInfos notification is also raised, so the now
                    // visible file list rebinds to current data.
                    DataGridFileList.Visibility = access > TorreNixAccess.Technician ? Visibility.Visible : Visibility.Collapsed;
                    if (access > TorreNixAccess.Technician)
                    {
                        NotifyPropertyChanged("FirmwareInfos");
                    }
                }
                else
                {
                    DplUpdaterStatus.Visibility = Visibility.Visible;
                    DataGridFileList.Visibility = Visibility.Collapsed;
                    ProgressBarUpdate.Visibility = Visibility.Visible;
                }
                UpdaterOptionsGrid.Visibility = showChoices ? Visibility.Visible : Visibility.Hidden;
            }
            else
            {
                DplUpdaterStatus.Visibility = Visibility.Hidden;
                UpdaterOptionsGrid.Visibility = Visibility.Visible;
                CheckBoxUpdateUnchangedFirmware.Visibility = Visibility.Visible;
                // The repair checkbox appears only for a limited update, and the weld set checkbox
                // only when a custom weld set exists. A null view model hides both.
                CheckBoxRepairMachineFirmware.Visibility = (ModuleUpdaterVM?.IsLimitedUpdate ?? false) ? Visibility.Visible : Visibility.Hidden;
                CheckBoxSkipCustomWeldSet.Visibility = (ModuleUpdaterVM?.HasCustomWeldSet ?? false) ? Visibility.Visible : Visibility.Hidden;
                DataGridFileList.Visibility = Visibility.Collapsed;
                ProgressBarUpdate.Visibility = Visibility.Hidden;
                LabelFirmwareSelectionGrid.Visibility = Visibility.Hidden;
                DataGridFirmwareSelection.Visibility = Visibility.Hidden;
            }
        }

        public void SetForAccessLevel()
        {
            // Just to clarify, setup the way it is for all levels except these,
            // and then just tweak according to the extended needs
            if ((ModuleUpdater.SystemConfig.FileConfig.Access & TorreNixAccess.Technician) == TorreNixAccess.Technician)
            {
                ShowSkipColumn();
            }
            else
            {
                HideSkipColumn();
            }

            if ((ModuleUpdater.SystemConfig.FileConfig.Access & TorreNixAccess.Engineer) == TorreNixAccess.Engineer)
            {
                ShowHardwareOverrideColumn();
            }
            else
            {
                HideHardwareOverrideColumn();
            }

            if ((ModuleUpdater.SystemConfig.FileConfig.Access & TorreNixAccess.Developer) == TorreNixAccess.Developer)
            {
                // Only developers get firmware selection lists. Everyone else has the selection
                // grid hidden.
                ModuleUpdaterVM.ModuleUpdater.InitializeFirmwareSelectionLists();
            }
            else
            {
                DataGridFirmwareSelection.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Three notification names change the layout. Each change is posted at ContextIdle
        /// priority through a blocking Invoke, so the raising thread waits until the layout is
        /// updated. PreparingUpdate is not passed on. Start and Stop are re-raised after their
        /// layout change, and any other name is forwarded unchanged so bindings on this control
        /// refresh.
        /// </summary>
        private void OnModuleUpdaterViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if("PreparingUpdate" == e.PropertyName)
            {
                Application.Current.Dispatcher.Invoke(new Action(
                    () => {
                        SetUpdaterStatusVisibility(true, true, false);
                    }), System.Windows.Threading.DispatcherPriority.ContextIdle, null);
            }
            else if("StartModuleUpdate" == e.PropertyName)
            {
                Application.Current.Dispatcher.Invoke(new Action(
                    () => {
                        SetUpdaterStatusVisibility(true, true, false);
                    }), System.Windows.Threading.DispatcherPriority.ContextIdle, null);
                NotifyPropertyChanged("StartModuleUpdate");
            }
            else if("StopModuleUpdate" == e.PropertyName)
            {
                Application.Current.Dispatcher.Invoke(new Action(
                    () => {
                        // Stopping keeps the status panel but hides the file list and shows the
                        // option choices again.
                        SetUpdaterStatusVisibility(true, false, true);
                    }), System.Windows.Threading.DispatcherPriority.ContextIdle, null);
                NotifyPropertyChanged("StopModuleUpdate");
            }
            else
            {
                NotifyPropertyChanged(e.PropertyName);
            }
        }

        //
        // Pass through to binding.
        //
        public bool RepairMachineFirmware
        {
            // Both pass-throughs read false and ignore writes when there is no view model.
            get { return ModuleUpdaterVM?.RepairMachineFirmware ?? false; }
            set { if (ModuleUpdaterVM != null) { ModuleUpdaterVM.RepairMachineFirmware = value; } }
        }
        public bool SkipCustomWeldSet
        {
            get { return ModuleUpdaterVM?.SkipCustomWeldSet ?? false; }
            set { if (ModuleUpdaterVM != null) { ModuleUpdaterVM.SkipCustomWeldSet = value; } }
        }

        //
        // Use to restart the updater
        //
        public void Restart()
        {
            // The layout is reset even when the view model is gone, because the visibility method
            // handles a null view model.
            ModuleUpdaterVM?.Restart();
            SetUpdaterStatusVisibility(false, false, true);
        }

        //
        // Show a popup that prompts the user for a USB drive
        //
        public static int ShowPromptForUSBView(string caption, string message)
        {
            // Topmost keeps the prompt above the main window. ShowDialog blocks until the prompt
            // closes, and the chosen USBOption is returned as an int.
            PromptForUSBView popup = new PromptForUSBView(caption, message) { Topmost = true };
            popup.ShowDialog();
            return (int)popup.USBOption;
        }

        // Expected by the main application window before Shown
        public void Prepare() { Restart(); }

        // Expected by the main application window before Hiden
        public void CloseView() 
        {
            // Calling this a second time does nothing. Restart after closing only resets the
            // layout.
            if (ModuleUpdaterVM != null)
            {
                ModuleUpdaterVM.Close();
                ModuleUpdaterVM = null;
            }
        }

        public void dataGridViewModuleList_SelectedRowChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            DataGrid grid = (DataGrid)sender;
            // Clicks in the skip column return at once, so ticking a skip box does not open the
            // firmware selection for that row.
            if (grid.CurrentColumn?.DisplayIndex == ModuleListSkipColumn)
            {
                return;
            }
            // Must check here that these things are not null or re-enter process that
            // will hang the system.
            if ((ModuleUpdater?.SystemConfig?.FileConfig?.Access & TorreNixAccess.Developer) == TorreNixAccess.Developer &&
                ModuleUpdaterVM != null && DataGridModuleList?.Items != null && DataGridModuleList.Items.Count > 0 && DataGridModuleList.SelectedItems.Count > 0)
            {
                PrivitixUpdaterModuleInfo info = (PrivitixUpdaterModuleInfo)DataGridModuleList.SelectedItems[0];
                // Firmware can be chosen only when the module has firmwares, is not set to Skip by
                // action or flag, and the constructor access is at least Technician.
                bool workingFirmware = (info != null && info.Firmwares != null && info.UpdaterAction != UpdaterActionEnum.Skip && !info.SkipUpdate && access >= TorreNixAccess.Technician);

                if (workingFirmware)
                {
                    ModuleUpdaterVM.SetFirmwareList(info.SiliconSerialNum);
                    ModuleUpdaterVM.FirmwareSelectionGridLabel = "Select files to install for " + info.ModuleModelName + ":";
                    // The three update options are cleared whenever a module's firmware list is
                    // loaded.
                    CheckBoxRepairMachineFirmware.IsChecked = CheckBoxSkipCustomWeldSet.IsChecked = CheckBoxUpdateUnchangedFirmware.IsChecked = false;
                }

                // The firmware selection and the options grid are shown in turn. When one is
                // visible the other is hidden.
                DataGridFirmwareSelection.Visibility = LabelFirmwareSelectionGrid.Visibility = workingFirmware ? Visibility.Visible : Visibility.Hidden;
                UpdaterOptionsGrid.Visibility = workingFirmware ? Visibility.Hidden : Visibility.Visible;
            }
        }

        private void ShowSkipColumn()
        {
            // Columns are addressed by position, so reordering the grid's columns changes which
            // column these helpers affect.
            DataGridModuleList.Columns[ModuleListSkipColumn].Visibility = Visibility.Visible;
        }

        private void HideSkipColumn()
        {
            DataGridModuleList.Columns[ModuleListSkipColumn].Visibility = Visibility.Collapsed;
        }

        public void ShowHardwareOverrideColumn()
        {
            DataGridModuleList.Columns[ModuleListHWOverrideColumn].Visibility = Visibility.Visible;
        }

        public void HideHardwareOverrideColumn()
        {
            DataGridModuleList.Columns[ModuleListHWOverrideColumn].Visibility = Visibility.Collapsed;
        }

        //
        // The template in the XAML handles all of this functionality, but
        // if someone wants to toggle while ignoring the combo box this is
        // the way to do so.
        //
        private void UpdaterActionToggle(object sender, MouseButtonEventArgs e)
        {
            // The dynamic items are matched by ModuleId, and the toggle runs once for every item
            // that shares the selected item's id.
            if (sender != null && DataGridModuleList.Items.Count > 0)
            {
                dynamic selected = DataGridModuleList.SelectedItem;
                foreach (dynamic item in DataGridModuleList.Items)
                {
                    if(item.ModuleId == selected.ModuleId)
                    {
                        ModuleUpdaterVM.ToggleModuleUpdaterAction(item.ModuleId);
                    }
                }
            }
        }

        private void ComboUserSelection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                // Setting SelectedIndex to -1 below raises this handler again with a null value,
                // and this check makes that second call return without doing anything.
                string action = comboBox.SelectedValue as string;

                if (!string.IsNullOrEmpty(action))
                {
                    DependencyObject parent = VisualTreeHelper.GetParent(comboBox);

                    // The visual tree is walked up to the enclosing row, whose DataContext is the
                    // module shown by that combo box.
                    while (parent != null && !(parent is DataGridRow))
                    {
                        parent = VisualTreeHelper.GetParent(parent);
                    }

                    if (parent == null)
                    {
                        return;
                    }

                    DataGridRow row = parent as DataGridRow;

                    if (!(row.DataContext is PrivitixUpdaterModuleInfo updaterModuleInfo))
                    {
                        return;
                    }

                    int moduleId = updaterModuleInfo.ModuleId;

                    switch (action)
                    {
                        // Both labels toggle the action rather than set it, so the result depends
                        // on the module's current action.
                        case "Skip Update":
                        case "Update Module":
                            ModuleUpdaterVM.ToggleModuleUpdaterAction(moduleId);
                            break;
                        case "Select Firmware":
                            ModuleUpdaterVM.SelectModuleConfigRecord(moduleId);
                            // The selection is cleared so that choosing Select Firmware again
                            // raises a new change.
                            comboBox.SelectedIndex = -1;
                            break;
                    }
                    // Once the action has run, the combo box and its image are swapped back, even
                    // for an action label that matches no case.
                    FlipTemplateImageAndComboBox(comboBox);
                }
            }
        }

        //
        // This is funky, but at least its explicit.
        //
        private void SelectConfigRecord(object sender, MouseButtonEventArgs e)
        {
            // A configuration record is opened only when the view model allows software changes
            // and the grid has rows.
            if (sender != null && ModuleUpdaterVM != null && ModuleUpdaterVM.ChangeSwAllowed && 
                0 < DataGridModuleList.Items.Count)
            {
                PrivitixUpdaterModuleInfo clicked = DataGridModuleList.SelectedItem as PrivitixUpdaterModuleInfo;
                
                foreach (var item in DataGridModuleList.Items)
                {
                    PrivitixUpdaterModuleInfo info = item as PrivitixUpdaterModuleInfo;
                    // The first row whose ModuleId matches the selected row is used, and the loop
                    // stops there.
                    if (info.ModuleId == clicked.ModuleId)
                    {
                        ModuleUpdaterVM.SelectModuleConfigRecord(info.ModuleId);
                        break;
                    }
                }
            }
        }

        private void FlipTemplateImageAndComboBox(object sender)
        {
            if (sender != null)
            {
                if (sender is Image || sender is ComboBox)
                {
                    // Every Image and ComboBox that shares the sender's visual parent flips its
                    // visibility, and other children are left alone. A visible image and a
                    // collapsed combo box become a collapsed image and a visible combo box.
                    DependencyObject stackPanel = VisualTreeHelper.GetParent(sender as DependencyObject);

                    if (stackPanel != null)
                    {
                        int childrenCount = VisualTreeHelper.GetChildrenCount(stackPanel);

                        for (int i = 0; i < childrenCount; i++)
                        {
                            DependencyObject child = VisualTreeHelper.GetChild(stackPanel, i);

                            if (child is Image image)
                            {
                                image.Visibility = (image.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
                            }
                            else if (child is ComboBox comboBox)
                            {
                                comboBox.Visibility = (comboBox.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
                            }
                        }
                        // The row selection is cleared after each flip.
                        DataGridModuleList.SelectedIndex = -1;
                    }
                }
            }
        }

        private void TemplateMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (ModuleUpdaterVM?.ModuleUpdater != null)
            {
                // The access values are compared as integers, so every level at or above
                // Technician passes, and Ctrl must also be held for the flip.
                if ((int)(ModuleUpdaterVM.ModuleUpdater.UpdateAccess) >= (int)TorreNixAccess.Technician)
                {
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        FlipTemplateImageAndComboBox(sender);
                    }
                }
            }
        }
    }
}
