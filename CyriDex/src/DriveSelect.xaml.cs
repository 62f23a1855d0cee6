/*
 * Shows a window listing the machine's drives, either all of them or only removable ones, and lets
 * the user confirm exactly one. The list is rebuilt by SearchDrives when the window opens, every
 * two seconds from a dispatcher timer, and on the Search command. Each pass takes a fresh
 * DriveInfo snapshot, drops displayed entries that are stale, and adds entries for drives not yet
 * shown. Confirm maps the selected display entry back to a DriveInfo in the latest snapshot by
 * name, and Cancel leaves DriveSelected null; both close the window.
 */
using System.Linq;
using DraveTec.CommonDefs;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace CyriDex
{
    /// <summary>
    /// Interaction logic for DriveSelect.xaml
    /// </summary>
    public partial class DriveSelect : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The latest snapshot, replaced on every search; Confirm resolves the selection against
        /// it, so it reflects drives present at the last refresh.
        /// </summary>
        private DriveInfo[] DriveInfoList;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Edited in place by removing and adding entries rather than replaced, so unchanged drives
        /// keep their item and selection across refreshes.
        /// </summary>
        public ObservableCollection<PrivitixHostDriveInfo> DriveInfoDisplayList { get; set; } = new ObservableCollection<PrivitixHostDriveInfo>();

        /// <summary>
        /// Unknown applies no filter: only Removable narrows the list, and every other value shows
        /// all drives.
        /// </summary>
        public DriveSelect() : this(DriveType.Unknown)
        {

        }

        public DriveSelect(DriveType driveType)
        {
            InitializeComponent();

            // Must be set before the first SearchDrives call below, which reads it to decide the
            // filter.
            DriveTypeSelected = driveType;

            // List available drives every 2 seconds
            DispatcherTimer driveDetectTimer = new DispatcherTimer();
            driveDetectTimer.Tick += new EventHandler(DriveDetectTimer_Tick);
            driveDetectTimer.Interval = new TimeSpan(0, 0, 2);
            driveDetectTimer.Start();
            // Stopping on Closed keeps the timer from querying drives after the window is gone.
            Closed += (s, e) => driveDetectTimer.Stop();

            // Fills the list at once so it is not empty for the first two seconds.
            SearchDrives();

            DataContext = this;

        }

        private void DriveDetectTimer_Tick(object sender, EventArgs e)
        {
            SearchDrives();
        }


        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SearchDrives()
        {
            DriveInfoList = System.IO.DriveInfo.GetDrives();

            DriveType type = DriveType.Unknown;
            // For example, Removable keeps only USB-type drives, while Fixed or Network still
            // lists every drive, since only Removable is filtered.
            if (DriveTypeSelected == DriveType.Removable)
            {
                type = DriveType.Removable;
                DriveInfoList = DriveInfoList.Where(drv => drv.DriveType == type).ToArray();
            }

            // Stale entries are collected first and removed after the loop, because changing an
            // ObservableCollection while enumerating it throws InvalidOperationException.
            List<PrivitixHostDriveInfo> disconnectedDrives = new List<PrivitixHostDriveInfo>();
            foreach (PrivitixHostDriveInfo displayedDrive in DriveInfoDisplayList)
            {
                // An entry goes if its drive vanished, or if it was shown as "not ready" but is
                // ready now; in that case the loop below re-adds it with its real format and
                // label. A drive that was ready and becomes not ready keeps its old entry.
                if (DriveInfoList.All(di => di.Name != displayedDrive.DriveName)
                    || (displayedDrive.DriveFormat == "not ready" && DriveInfoList.Any(di => di.Name == displayedDrive.DriveName && di.IsReady)))
                {
                    disconnectedDrives.Add(displayedDrive);
                }

            }
            //remove the drive
            foreach (var di in disconnectedDrives)
            {
                DriveInfoDisplayList.Remove(di);
            }


            // With an empty snapshot nothing is added and no notification is raised, though the
            // removals above still raise collection events.
            if (DriveInfoList.Length > 0)
            {
                foreach (System.IO.DriveInfo drvInfo in DriveInfoList)
                {
                    // just adding this drive if is not display
                    if (!DriveInfoDisplayList.Any(di => di.DriveName == drvInfo.Name))
                    {
                        // These defaults stay for drives that are not ready, because DriveFormat
                        // and VolumeLabel throw IOException on such drives and are only read when
                        // IsReady is true.
                        string format = "not ready";
                        string label = "no label";

                        if (drvInfo.IsReady)
                        {

                            format = drvInfo.DriveFormat;
                            if (!string.IsNullOrEmpty(drvInfo.VolumeLabel))
                            {
                                label = drvInfo.VolumeLabel;
                            }
                        }

                        DriveInfoDisplayList.Add(new PrivitixHostDriveInfo()
                        {
                            DriveName = drvInfo.Name,
                            DriveLabel = label,
                            DriveFormat = format,
                            DriveType = drvInfo.DriveType.ToString()
                        });
                    }
                }
                NotifyPropertyChanged("DriveInfoDisplayList");
            }


        }

        // make the listview have selected item when it get focus
        private void SelectCurrentItem(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Focusing an item makes it the only selection, so keyboard navigation keeps exactly
            // one item selected, which is what Confirm requires.
            LstViewAvailableDrives.UnselectAll();
            if (sender is ListViewItem item)
                item.IsSelected = true;
        }

        public DriveInfo DriveSelected { get; private set; }



        private DriveType DriveTypeSelected
        {
            get;
            set;
        }

        public void ConfirmCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only with exactly one selected item; the null-conditional covers queries
            // made before the list control exists.
            e.CanExecute = (null != LstViewAvailableDrives?.SelectedItems && 1 == LstViewAvailableDrives.SelectedItems.Count);
        }

        public void ConfirmCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (LstViewAvailableDrives.SelectedItems.Count > 0)
            {
                var selectedDriveInfo = LstViewAvailableDrives.SelectedItems[0] as PrivitixHostDriveInfo;
                // Yields null if no drive in the latest snapshot still has that name.
                DriveSelected = DriveInfoList.FirstOrDefault(drvInfo => drvInfo.Name == selectedDriveInfo.DriveName);
            }
            else
            {
                DriveSelected = null;
            }
            Close();
        }

        public void SearchCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        public void SearchCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SearchDrives();
        }

        public void CancelCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        public void CancelCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Null tells the caller that no drive was chosen.
            DriveSelected = null;
            Close();
        }
    }

    /// <summary>
    /// Shared routed commands that the window's bindings refer to; each one's text and name are the
    /// same word.
    /// </summary>
    public static class DriveSelectCommand
    {
        public static readonly RoutedUICommand ConfirmCommand = new RoutedUICommand("Confirm", "Confirm", typeof(DriveSelectCommand));
        public static readonly RoutedUICommand SearchCommand = new RoutedUICommand("Search", "Search", typeof(DriveSelectCommand));
        public static readonly RoutedUICommand CancelCommand = new RoutedUICommand("Cancel", "Cancel", typeof(DriveSelectCommand));
    }
}
