/*
 * Lets the user pick a saved weld set file and restore it to the connected system through a
 * BackupRestoreViewModel built from the connect view's view model, showing progress on a bar. The
 * view is its own DataContext, so its properties feed the bindings directly. The _restoring flag
 * is set for the length of a restore and disables the select, restore and done commands. When a
 * restore succeeds or the user presses done, the view raises PropertyChanged with
 * "DoneRestoreWeldSet" so that its host can leave the page.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using DraveTec;

using TorreNix.UpdaterViewModels;

using CyriDex;

namespace TorreNix.UpdaterViews
{
    /// <summary>
    /// Interaction logic for RestoreWeldSetView.xaml
    /// </summary>
    public partial class RestoreWeldSetView : UserControl, INotifyPropertyChanged, IPrivitixUserControlBase
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises the change notification on every set, even when the value is unchanged.
        /// </summary>
        public bool ShowProgressBar
        {
            get
            {
                return _showProgressBar;
            }
            set
            {
                _showProgressBar = value;
                NotifyPropertyChanged("ShowProgressBar");
            }
        }

        public TabItem PreviousTabItem { get; set; }

        /// <summary>
        /// These two are plain auto-properties with no change notification, so the UI only shows
        /// the values copied in the constructor.
        /// </summary>
        public string RestoreFromDir { get; set; }       // for UI to view only
        public string RestoreFromFileName { get; set; }  // for UI to view only
        public int RestoreProgressPercentage { get; set; }


        public RestoreWeldSetView(SystemConnectView connectView)
        {
            InitializeComponent();

            RestoreFromPathName = string.Empty;
            PreviousTabItem = null;

            // Progress<double> captures the UI thread's synchronization context here, so
            // ProgressPercentChanged runs on the UI thread however the restore reports progress.
            _progress = new System.Progress<double>(ProgressPercentChanged);

            restoreVM = new BackupRestoreViewModel(connectView.SystemConnectVM);

            Debug.Assert(restoreVM != null);
            if (restoreVM != null)
            {
                restoreVM.ReadWeldSets();
                RestoreFromDir = restoreVM.BackupRestoreDir;
                RestoreFromFileName = string.IsNullOrEmpty(restoreVM.RestoreFromFileName) ?
                    string.Empty : restoreVM.RestoreFromFileName;
            }

            // Bindings resolve against this view's own properties, not against restoreVM.
            this.DataContext = this;
        }

        private string _localRestoreFromPathName;
        private bool _restoring;

        public string RestoreFromPathName
        {
            get
            {
                // When nothing is chosen the getter returns prompt text, so the rest of the code
                // tests _localRestoreFromPathName, not this property, to know whether a file was
                // picked.
                return !string.IsNullOrEmpty(_localRestoreFromPathName) ? _localRestoreFromPathName :
                    "Please select the user weld set file";
            }

            set
            {
                _localRestoreFromPathName = value;
                NotifyPropertyChanged("RestoreFromPathName");
            }
        }

        public double ProgressPercent
        {
            get { return _progressPercent; }
            set { _progressPercent = value; NotifyPropertyChanged("ProgressPercent"); }
        }

        public void Prepare()
        {

        }

        public void CloseView()
        {

        }

        private ExecutableCommand selectFileCmd;

        public ExecutableCommand SelectFileCmd
        {
            get
            {
                // Created once on first access; its CanExecute reads _restoring each time it is
                // queried.
                if (null == selectFileCmd)
                {
                    selectFileCmd = new ExecutableCommand(param => this.SelectFileCmd_Executed(),
                        param => this.SelectFileCmd_CanExecute);
                }
                return selectFileCmd;
            }
        }

        public bool SelectFileCmd_CanExecute
        {
            get { return !_restoring; }
        }

        public void SelectFileCmd_Executed()
        {
            if (null != restoreVM)
            {
                System.Windows.Forms.OpenFileDialog openDialog = new System.Windows.Forms.OpenFileDialog
                {
                    InitialDirectory = restoreVM.BackupRestoreDir,
                    FileName = restoreVM.RestoreFromFileName,
                };

                // Cancelling the dialog keeps the previously chosen path.
                if (openDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    RestoreFromPathName = openDialog.FileName;
                }

                // The held path is checked after every dialog, but an invalid one is kept and only
                // reported; RestoreCmd_Executed checks it again.
                if (string.IsNullOrEmpty(_localRestoreFromPathName))
                {
                    TorreNixControls.PopupMessage("Restore not ready", "The restore source file is not defined yet");
                }
                else if (!SydeRen.PrivitixWeldSet.IsWeldSetFileName(_localRestoreFromPathName))
                {
                    TorreNixControls.PopupMessage("Restore not ready",
                        "The restore source file name should have extension as pwz or weldsetvxx");
                }
            }
        }

        private ExecutableCommand _restoreCmd;
        public ExecutableCommand RestoreCmd
        {
            get
            {
                if (null == _restoreCmd)
                {
                    _restoreCmd = new ExecutableCommand(param => RestoreCmd_Executed(),
                        param => RestoreCmd_CanExecute);
                }
                return _restoreCmd;
            }
        }

        public bool RestoreCmd_CanExecute
        {
            get
            {
                // File.Exists is evaluated each time the command state is queried, so a file
                // deleted after selection disables Restore.
                return (null != restoreVM) && restoreVM.CanRestore &&
                    !string.IsNullOrEmpty(_localRestoreFromPathName) && File.Exists(_localRestoreFromPathName) &&
                    !_restoring;
            }
        }

        public async void RestoreCmd_Executed()
        {
            if (null != restoreVM)
            {
                // These checks repeat the CanExecute conditions because the method is public and
                // can be called without going through the command.
                if (string.IsNullOrEmpty(_localRestoreFromPathName) || !File.Exists(_localRestoreFromPathName))
                {
                    TorreNixControls.PopupMessage("Restore not ready", "The restore source file is null or does not exist");
                    return;
                }

                if (!SydeRen.PrivitixWeldSet.IsWeldSetFileName(_localRestoreFromPathName))
                {
                    TorreNixControls.PopupMessage("Restore not ready",
                        "The restore source file " + _localRestoreFromPathName + "  is not a weld set");
                    return;
                }

                // Set before the await so every command reports it cannot execute while the
                // restore runs.
                _restoring = true;
                ShowProgressBar = true;

                PrivitixLogger.Info("Restore Weldset", "Start restoring user weldset from " + _localRestoreFromPathName);

                if (await restoreVM.RestoreFromFileAsync(_localRestoreFromPathName, _progress))
                {
                    TorreNixControls.PopupMessage("Restore Weldset", "The user weldset was successfully restored from " + _localRestoreFromPathName);
                    PrivitixLogger.Info("Restore Weldset", "The user weldset was successfully restored from " + _localRestoreFromPathName);

                    _restoring = false;
                    ResetProgress();
                    // No property has this name; the notification only signals the subscriber that
                    // the restore is finished.
                    NotifyPropertyChanged("DoneRestoreWeldSet");
                }
                else
                {
                    // On failure progress is not reset, so ProgressPercent keeps the last reported
                    // value while the bar is hidden.
                    TorreNixControls.PopupMessage("Restore failed", "Failed to restore user weldset from " + _localRestoreFromPathName);
                    PrivitixLogger.Info("Restore Weldset", "Failed to restore user weldset from  " + _localRestoreFromPathName);
                }

                _restoring = false;
                ShowProgressBar = false;
            }
        }

        private ExecutableCommand doneRestoreCmd;
        public ExecutableCommand DoneRestoreCmd
        {
            get
            {
                if (null == doneRestoreCmd)
                {
                    doneRestoreCmd = new ExecutableCommand(param => DoneRestoreCmd_Executed(),
                        param => DoneRestoreCmd_CanExecute);
                }
                return doneRestoreCmd;
            }
        }

        public bool DoneRestoreCmd_CanExecute
        {
            get { return !_restoring; }
        }

        /// <summary>
        /// Ends the same way as a successful restore: progress back to zero and the same done
        /// signal.
        /// </summary>
        public void DoneRestoreCmd_Executed()
        {
            ResetProgress();
            NotifyPropertyChanged("DoneRestoreWeldSet");
        }

        private void ResetProgress()
        {
            ProgressPercent = 0.0;
            // Reporting 0 as well queues a later ProgressPercentChanged(0), which sets the value
            // again but leaves ShowProgressBar untouched.
            _progress.Report(0.0);
        }

        readonly IProgress<double> _progress;
        private double _progressPercent;
        private bool _showProgressBar;
        public BackupRestoreViewModel restoreVM;

        private void ProgressPercentChanged(double p)
        {
            ProgressPercent = p;
            // Exact comparison: a report of 99.9 leaves the bar visible, while 100 hides it before
            // RestoreFromFileAsync completes; the bar is hidden again when the await returns.
            if (p == 100)
            {
                ShowProgressBar = false;
            }
        }
    }
}
