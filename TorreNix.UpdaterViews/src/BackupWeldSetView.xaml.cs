/*
 * Lets the user choose a destination file and back up the user weld set to it, through a
 * BackupRestoreViewModel built from the connect view's SystemConnectVM. The control is its own
 * DataContext, so the XAML binds to the destination path, the progress values and three lazily
 * created commands. A backup run checks the path and asks before reusing an existing file. It then
 * awaits BackupToFileAsync while an IProgress<double> updates ProgressPercent, and the shared
 * _backingUp flag drives every command's CanExecute property. Completion, after a successful run
 * or through the done command, is announced by raising PropertyChanged with the name
 * DoneBackupWeldSet.
 */
using System.Windows;
using System.Windows.Controls;
using TorreNix.UpdaterViewModels;
using System;
using System.ComponentModel;
using System.IO;
using SydeRen;
using DraveTec;
using CyriDex;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;


namespace TorreNix.UpdaterViews
{
    public partial class BackupWeldSetView : UserControl, INotifyPropertyChanged, IPrivitixUserControlBase
    {
        #region Public Properties
        public TabItem PreviousTabItem { get; set; }
        public string BackupToDir { get; set; }
        public string BackupToFileName { get; set; }

        /// <summary>
        /// The getter prefers a path picked in the save dialog, then BackupToDir combined with
        /// BackupToFileName, and otherwise returns a readable message instead of a path; for
        /// example, directory "D" and file "f.pwz" with nothing picked give "D\f.pwz" on Windows.
        /// </summary>
        public string BackupToPathName
        {
            get
            {
                if (!string.IsNullOrEmpty(_localBackupToPathName))
                    return _localBackupToPathName;
                else if (!string.IsNullOrEmpty(BackupToDir) && !string.IsNullOrEmpty(BackupToFileName))
                    return Path.Combine(BackupToDir, BackupToFileName);
                else
                    return "There is no user weld set to back up";
            }
            set
            {
                _localBackupToPathName = value;
                NotifyPropertyChanged("BackupToPathName");
            }
        }
        public bool ShowProgressBar
        {
            get { return _showProgressBar; }
            set { _showProgressBar = value; NotifyPropertyChanged("ShowProgressBar"); }
        }

        public double ProgressPercent
        {
            get { return _progressPercent; }
            set { _progressPercent = value; NotifyPropertyChanged("ProgressPercent"); }
        }

        #endregion
        
        #region Public Commands

        ExecutableCommand backupCmd;
        ExecutableCommand doneBackupCmd;

        /// <summary>
        /// Holds the path chosen through SelectFileCmd. The constructor sets it to string.Empty,
        /// and once set it wins over the directory and file name both here and in
        /// BackupCmd_Executed.
        /// </summary>
        string _localBackupToPathName;

        ExecutableCommand selectFileCmd = null;
        public ExecutableCommand SelectFileCmd
        {
            // The command is created on first access and then cached; its can-execute delegate
            // reads SelectFileCmd_CanExecute on each query, which is false while a backup is
            // running.
            get { return selectFileCmd ?? (selectFileCmd = new ExecutableCommand(param => SelectFileCmd_Executed(), param => SelectFileCmd_CanExecute)); }
        }
        public bool SelectFileCmd_CanExecute { get { return !_backingUp; } }


        public ExecutableCommand BackupCmd
        {
            get { return backupCmd ?? (backupCmd = new ExecutableCommand(param => BackupCmd_Executed(), param => BackupCmd_CanExecute)); }
        }
        /// <summary>
        /// A backup may start only when a view model exists, that view model reports CanBackup, and
        /// no run is already in progress.
        /// </summary>
        public bool BackupCmd_CanExecute { get { return backupVM != null && backupVM.CanBackup && !_backingUp; } }

        //done back up view, go to the next phase

        public ExecutableCommand DoneBackupCmd
        {
            get { return doneBackupCmd ?? (doneBackupCmd = new ExecutableCommand(param => DoneBackupCmd_Executed(), param => DoneBackupCmd_CanExecute)); }
        }
        public bool DoneBackupCmd_CanExecute { get { return !_backingUp; } }
        #endregion

        # region Constructor

        public BackupRestoreViewModel backupVM;

        public BackupWeldSetView(SystemConnectView connectView)
        {
            InitializeComponent();
            _localBackupToPathName = string.Empty;
            PreviousTabItem = null;

            // Progress<double> captures the synchronization context of the UI thread that builds
            // this control, so reports from the backup are posted back to ProgressPercentChanged
            // on that thread.
            _progress = new Progress<double>(ProgressPercentChanged);

            backupVM = new BackupRestoreViewModel(connectView.SystemConnectVM);
            if (backupVM != null)
            {
                // The weld sets are read before the directory and default file name are copied
                // from the view model; a null or empty file name is stored as string.Empty.
                backupVM.ReadWeldSets();
                BackupToDir = backupVM.BackupRestoreDir;
                BackupToFileName = string.IsNullOrEmpty(backupVM.BackupToFileName) ? string.Empty : backupVM.BackupToFileName;
            }

            DataContext = this;

        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Parent view call this method to do any preparation work before the content is displayed
        /// </summary>
        public void Prepare()
        {

        }

        /// <summary>
        /// Parent view call this method to close the child view
        /// </summary>
        public void CloseView()
        {
        }

        #endregion


        # region Methods and Handles of INotifyPropertyChanged Interface

        /// <summary>
        /// INotifyPropertyChanged Interface Event Handler declaration 
        /// use NotifyPropertyChanged to invoke event handler
        /// The resulting handler will notify WPF to check the property value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName]String propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }


        #endregion

        #region Command Event Handlers

        public void SelectFileCmd_Executed()
        {
            if (backupVM == null) return;

            // The dialog opens in the view model's backup directory with its default file name;
            // only an OK result stores the chosen path and raises the BackupToPathName change.
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.InitialDirectory = backupVM.BackupRestoreDir;
            dlg.FileName = backupVM.BackupToFileName;

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                BackupToPathName = dlg.FileName;
        }

        private bool _backingUp;
        private bool _showProgressBar;
        private double _progressPercent;


        public async void BackupCmd_Executed()
        {
            if (backupVM == null)
                return;
            
            // Builds the path the same way as the BackupToPathName getter but without its message
            // fallback, so that message text can never become the target file.
            var pathName = _localBackupToPathName;
            if (string.IsNullOrEmpty(pathName))
                pathName = string.IsNullOrEmpty(BackupToDir) || string.IsNullOrEmpty(BackupToFileName)
                    ? string.Empty
                    : Path.Combine(BackupToDir, BackupToFileName);

            if (string.IsNullOrEmpty(pathName))
            {
                TorreNixControls.PopupMessage("Backup not ready", "The backup destination file is not defined yet");
                return;
            }

            // PrivitixWeldSet.IsWeldSetFileName decides which names are accepted; the popup names
            // the pwz and weldsetvxx extensions.
            if (!PrivitixWeldSet.IsWeldSetFileName(pathName))
            {
                TorreNixControls.PopupMessage("Backup not ready", "The backup destination file name should have extension as pwz or weldsetvxx");
                return;
            }

            // Answering No cancels the backup; answering Yes only lets the run continue, and this
            // method deletes nothing itself.
            if (File.Exists(pathName))
            {
                if (!TorreNixControls.PopupYesNo("Backup Warning", "The file already exists. Do you wish to delete the existing file?"))
                    return;
            }

            // Setting the flag before the await makes all three CanExecute properties report false
            // until the run ends.
            _backingUp = true;
            ShowProgressBar = true;
            PrivitixLogger.Info("Backup Weldset", "Start backing up user weldset to " + pathName);

            // The await resumes on the captured UI context, so the popups and property changes
            // below run on the UI thread.
            if (await backupVM.BackupToFileAsync(pathName, _progress))
            {
                TorreNixControls.PopupMessage("Backup success", $"The user weldset was successfully backed up to {pathName}");
                PrivitixLogger.Info("Backup Weldset", $"The user weldset was successfully backed up to {pathName}");
                _backingUp = false;
                ResetProgress();
                // No property of this class has this name; the notification only serves as a
                // completion signal to PropertyChanged subscribers.
                NotifyPropertyChanged($"DoneBackupWeldSet");
            }
            else
            {
                TorreNixControls.PopupMessage("Backup failed", $"The user weldset backup failed");
                PrivitixLogger.Info("Backup Weldset", $"The user weldset backup failed");
            }
            // Runs after both branches, so the progress bar is hidden even when the reported
            // progress never reached 100.
            _backingUp = false;
            ShowProgressBar = false;
        }

        private readonly IProgress<double> _progress;

        private void ProgressPercentChanged(double p)
        {
            ProgressPercent = p;
            // The comparison is exact, so only a report of exactly 100 hides the bar early.
            if (p == 100)
            {
                ShowProgressBar = false;
            }
        }

        public void DoneBackupCmd_Executed()
        {
            // Sends the same completion signal as a successful backup, without running one.
            ResetProgress();
            NotifyPropertyChanged($"DoneBackupWeldSet");
        }

        private void ResetProgress()
        {
            ProgressPercent = 0;
            // The report is posted asynchronously, so ProgressPercentChanged later sets
            // ProgressPercent to 0 a second time.
            _progress.Report(0);
        }

        #endregion
    }
}
