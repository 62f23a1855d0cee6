/*
 * Lets a user pick a weld set file and restore it through a BackupRestoreViewModel, with the
 * control bound to itself as its DataContext. The constructor builds the view model from the
 * connect view, reads the weld sets and copies the backup directory and file name. SelectFileCmd
 * fills the path from a file dialog and warns when the path is empty or not named as a weld set.
 * RestoreCmd checks the path again, runs the async restore with an IProgress that drives
 * ProgressPercent and ShowProgressBar, and raises a "DoneRestoreWeldSet" property change when it
 * succeeds. While a restore runs, the _restoring flag disables all three commands.
 */
using GarroRix.WPF;
using SydeRen;
using TorreNix.UpdaterModels;
using TorreNix.UpdaterViewModels;
using DraveTec;
using CyriDex;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace TorreNix.UpdaterViews
{
    /// <summary>
    /// Interaction logic for RestoreWeldSetView.xaml
    /// </summary>
    public partial class RestoreWeldSetView : UserControl, INotifyPropertyChanged, IPrivitixUserControlBase
    {
        /// <summary>
        /// Holds the raw chosen path. It is separate from RestoreFromPathName, whose getter returns
        /// prompt text when the path is empty, so every check reads this field instead.
        /// </summary>
        private string _localRestoreFromPathName;
        /// <summary>
        /// True only while RestoreCmd_Executed is restoring; during that time the CanExecute of all
        /// three commands returns false.
        /// </summary>
        private bool _restoring;
        private ExecutableCommand selectFileCmd;
        private ExecutableCommand _restoreCmd;
        private ExecutableCommand doneRestoreCmd;
        /// <summary>
        /// Built in the constructor around ProgressPercentChanged. Progress&lt;T&gt; posts each
        /// report to the synchronization context captured when it was created, which is the UI
        /// thread when the control is built there.
        /// </summary>
        private readonly IProgress<double> _progress;
        private double _progressPercent;
        private bool _showProgressBar;
        public BackupRestoreViewModel restoreVM;
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool ShowProgressBar
        {
            get { return _showProgressBar; }
            set
            {
                _showProgressBar = value;
                NotifyPropertyChanged(nameof(ShowProgressBar));
            }
        }

        /// <summary>
        /// Place holder
        /// </summary>
        public TabItem PreviousTabItem { get; set; }
        public string RestoreFromDir { get; set; }
        public string RestoreFromFileName { get; set; }
        public int RestoreProgressPercentage { get; set; }

        /// <summary>
        /// A standard UpdaterView UserControl has a reference to the systemConnectVM ViewModel,
        /// which is almost always used as the View's DataContext
        /// </summary>
        /// <param name="connectView"></param>
        public RestoreWeldSetView(SystemConnectView connectView) 
        {
            InitializeComponent();

            // 设置文件名为空
            RestoreFromPathName = string.Empty;

            // 初始化 PreviousTabItem
            PreviousTabItem = null;

            // 初始化进度对象
            _progress = new Progress<double>(ProgressPercentChanged);

            // Restore 需要扫描全部文件
            restoreVM = new BackupRestoreViewModel(connectView.SystemConnectVM);
            if (this.restoreVM != null)
            {
                this.restoreVM.ReadWeldSets();
                this.RestoreFromDir = this.restoreVM.BackupRestoreDir;
                // Turns a null file name from the view model into an empty string.
                this.RestoreFromFileName = string.IsNullOrEmpty(restoreVM.RestoreFromFileName) ?
                    string.Empty : restoreVM.RestoreFromFileName;
            }

            // The DataContext is the control itself, so XAML bindings resolve against these
            // properties and commands rather than against restoreVM.
            this.DataContext = this;

        }

        public string RestoreFromPathName
        {
            get
            {
                // An empty field shows the prompt text, but the field itself stays empty, so the
                // commands still see that no file is selected.
                return !string.IsNullOrEmpty(this._localRestoreFromPathName)
                    ? this._localRestoreFromPathName
                    : "Please select the user weld set file";
            }
            set
            {
                this._localRestoreFromPathName = value;
                NotifyPropertyChanged(nameof(RestoreFromPathName));
            }
        }

        public double ProgressPercent
        {
            get { return _progressPercent; }
            set
            {
                _progressPercent = value;
                NotifyPropertyChanged(nameof(ProgressPercent));
            }
        }

        public void Prepare()
        {
        }
        public void CloseView()
        {
        }

        /// <summary>IProgress 回调：更新进度条，并在完成时关闭进度条</summary>
        private void ProgressPercentChanged(double p)
        {
            ProgressPercent = p;
            // The comparison is exact, so only a report of exactly 100.0 hides the bar. A last
            // report of 99.9 leaves it visible until RestoreCmd_Executed sets it to false.
            if (p == 100.0)
            {
                ShowProgressBar = false;
            }
        }

        #region Select File

        /// <summary>
        /// Restore User Weldset from specified file, after done the user weldset file list will update
        /// </summary>
        public ExecutableCommand SelectFileCmd
        {
            get
            {
                // The command is created once and cached. Its CanExecute lambda reads the property
                // on every query, so it follows _restoring.
                return selectFileCmd ?? (selectFileCmd = new ExecutableCommand(
                    param => SelectFileCmd_Executed(),
                    param => SelectFileCmd_CanExecute
                    )
                );
            }
        }
        public bool SelectFileCmd_CanExecute => !_restoring;
        public void SelectFileCmd_Executed()
        {
            if (this.restoreVM != null)
            {
                // 打开文件对话框选择备份文件
                var openFileDialog = new System.Windows.Forms.OpenFileDialog
                {
                    InitialDirectory = this.restoreVM.BackupRestoreDir,
                    FileName = this.restoreVM.RestoreFromFileName
                };

                // If the dialog is cancelled, the previous path is kept, and the checks below
                // validate that earlier selection.
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.RestoreFromPathName = openFileDialog.FileName;
                }

                // These checks only warn. An invalid path is still stored, and RestoreCmd repeats
                // the checks before doing anything.
                if (string.IsNullOrEmpty(this._localRestoreFromPathName))
                {
                    TorreNixControls.PopupMessage("Restore not ready",
                        $"The restore source file is not defined yet");
                }
                else if(!PrivitixWeldSet.IsWeldSetFileName(this._localRestoreFromPathName))
                {
                    TorreNixControls.PopupMessage("Restore not ready",
                        $"The restore source file name should have extension as pwz or weldsetvxx");
                }
            }

        }

        /// <summary>
        /// Restore the associated weldset file
        /// </summary>
        public ExecutableCommand RestoreCmd
        {
            get
            {
                return _restoreCmd ?? (_restoreCmd = new ExecutableCommand(
                    param => RestoreCmd_Executed(),
                    param => RestoreCmd_CanExecute
                    )
                );
            }
        }
        /// <summary>
        /// The file must also exist at query time. File.Exists returns false for an empty path or a
        /// missing file.
        /// </summary>
        public bool RestoreCmd_CanExecute =>
            this.restoreVM != null &&
            restoreVM.CanRestore &&
            !string.IsNullOrEmpty(_localRestoreFromPathName) &&
            System.IO.File.Exists(_localRestoreFromPathName) &&
            !this._restoring;
        /// <summary>
        /// This is async void, so the command delegate cannot await it and regains control at the
        /// first await.
        /// </summary>
        public async void RestoreCmd_Executed()
        {
            if (this.restoreVM != null )
            {
                // These checks repeat the CanExecute and selection checks, so a direct call also
                // rejects a missing or misnamed file before any state changes.
                if (string.IsNullOrEmpty(_localRestoreFromPathName) || !File.Exists(_localRestoreFromPathName))
                {
                    TorreNixControls.PopupMessage("Restore not ready",
                        $"The restore source file is null or does not exist");
                    return;
                }
                else if (!PrivitixWeldSet.IsWeldSetFileName(this._localRestoreFromPathName))
                {
                    TorreNixControls.PopupMessage("Restore not ready",
                        $"The restore source file {this._localRestoreFromPathName}  is not a weld set");
                    return;
                }

                // The flag is set before the await so the commands are disabled during the restore
                // while the UI thread stays free.
                _restoring = true;
                ShowProgressBar = true;

                PrivitixLogger.Info("Restore Weldset", $"Start restoring user weldset from {this._localRestoreFromPathName}");
                // Reports from the restore go through _progress into ProgressPercent. A report of
                // exactly 100 hides the bar before this call returns.
                if (await restoreVM.RestoreFromFileAsync(this._localRestoreFromPathName, _progress))
                {
                    TorreNixControls.PopupMessage("Restore Weldset",
                        $"The user weldset was successfully restored from {this._localRestoreFromPathName}");
                    PrivitixLogger.Info("Restore Weldset",
                        $"The user weldset was successfully restored from {this._localRestoreFromPathName}");

                    _restoring = false;
                    ResetProgress();
                    // Listeners on PropertyChanged for this name learn that the restore finished.
                    // It is raised only on success, after the progress has been reset.
                    this.NotifyPropertyChanged("DoneRestoreWeldSet");

                }
                else
                {
                    TorreNixControls.PopupMessage("Restore failed",
                        $"Failed to restore user weldset from {this._localRestoreFromPathName}");
                    PrivitixLogger.Info("Restore Weldset",
                        $"Failed to restore user weldset from  {this._localRestoreFromPathName}");
                }

                // Reached on both success and failure, so the flag and the bar are cleared after a
                // failed restore as well.
                _restoring = false;
                ShowProgressBar = false;
            }
        }
        /// <summary>
        /// Close the restore view
        /// </summary>
        public ExecutableCommand DoneRestoreCmd
        {
            get
            {
                return doneRestoreCmd ?? (doneRestoreCmd = new ExecutableCommand(
                    param => DoneRestoreCmd_Executed(),
                    param => DoneRestoreCmd_CanExecute
                    )
                );
            }
        }
        public bool DoneRestoreCmd_CanExecute => !_restoring;
        public void DoneRestoreCmd_Executed()
        {
            // Gives the same reset and notification as a successful restore, without restoring
            // anything, so listeners close the view the same way.
            ResetProgress();
            this.NotifyPropertyChanged("DoneRestoreWeldSet");
        }

        private void ResetProgress()
        {
            // ProgressPercent is set to 0 directly and again through the report, which reaches
            // ProgressPercentChanged later through Progress<T>. Because 0 is not 100, that
            // callback leaves ShowProgressBar unchanged.
            ProgressPercent = 0;
            _progress.Report(0);
        }
        #endregion
    }
}
