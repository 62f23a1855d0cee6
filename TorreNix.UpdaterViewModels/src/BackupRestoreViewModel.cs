/*
 * Wraps a backup/restore model built from a system connection and exposes its state for binding.
 * The model's change notifications are re-raised under the same names. While no model exists,
 * every read-only property returns an empty string, false or an empty collection. The async
 * operations run the model's work on a thread-pool thread.
 */
using TorreNix.UpdaterModels;
using System.Threading.Tasks;
using System;
using System.ComponentModel;
using SydeRen;
using System.Collections.ObjectModel;

namespace TorreNix.UpdaterViewModels
{
    public class BackupRestoreViewModel : BaseViewModel
    {

        public BackupRestoreModel BackupRestore { get; set; }

        public string BackupRestoreDir => BackupRestore?.BackupRestoreDir ?? string.Empty;
        public string BackupToFileName => BackupRestore?.BackupUserWeldSetName ?? string.Empty;
        public string RestoreFromFileName => BackupRestore?.RestoreFirmwareName ?? string.Empty;

        /// <summary>
        /// Setting the reference to null after closing makes a second call do nothing, and later
        /// guarded members return their defaults.
        /// </summary>
        public void Close()
        {
            if (BackupRestore != null)
            {
                BackupRestore.Close();
                BackupRestore = null;
            }
        }

        public bool CanBackup => BackupRestore?.CanBackupWeldSetUser ?? false;
        public bool CanRestore => BackupRestore?.CanRestoreWeldSetUser ?? false;
        /// <summary>
        /// Without a model, each read returns a new empty collection, so items added to it are not
        /// kept.
        /// </summary>
        public ObservableCollection<PrivitixWeldSetInfo> WeldSetInfos => (BackupRestore != null) ? BackupRestore.WeldSetInfos : new ObservableCollection<PrivitixWeldSetInfo>();

        public BackupRestoreViewModel(SystemConnectViewModel systemConnectVM)
        {
            // A null argument leaves the model unset, so the guarded members return their
            // defaults.
            if (systemConnectVM != null)
            {
                BackupRestore = new BackupRestoreModel(systemConnectVM.SystemConnect);
                BackupRestore.PropertyChanged += HandlePropertyChanged;
            }
        }
        private void HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Null or empty names are dropped rather than forwarded.
            if (string.IsNullOrEmpty(e.PropertyName))
            {
                return;
            }
            if(e.PropertyName == "BackupFileName" || e.PropertyName == "RestoreFileName")
            {
                OnPropertyChanged(e.PropertyName);
            }
            else
            {
                OnPropertyChanged(e.PropertyName);
            }
        }

        /// <summary>
        /// Passes no progress reporter and discards the model's success result. Does nothing
        /// without a model.
        /// </summary>
        public void Backup(string backupToFileName)
        {
            BackupRestore?.BackupCustomWeldSet(backupToFileName, null);
        }
        public Task<bool> BackupToFileAsync(string fileName, IProgress<double> progress)
        {
            // The task's result is the model's success flag.
            return Task.Run(() =>
            {
                return this.BackupRestore.BackupCustomWeldSet(fileName, progress);
            });
        }
        public Task<bool>RestoreFromFileAsync(string fileName, IProgress<double> progress)
        {
            return Task.Run(() =>
            {
                return BackupRestore.RestoreWeldSetFromFile(fileName, progress);
            });
        }

        public bool ReadWeldSets()
        {
            return BackupRestore?.ReadWeldSets() ?? false;
        }

    }
}
