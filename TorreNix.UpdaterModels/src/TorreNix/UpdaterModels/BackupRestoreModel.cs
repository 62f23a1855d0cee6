/*
 * Backs up the controller's user weld set by reading its memory into a file, and restores a weld
 * set file by switching the sequencer module into bootstrap, downloading the file and waiting for
 * the module to leave bootstrap. PropertyChanged events from the SystemConnectModel are forwarded
 * to this model's own listeners, and the collection properties read through to the weld
 * controller. A backup, the final step of a restore, and Close all take the same lock, so Close
 * waits for any of them that is in progress. The connection reference is nulled by Close, after
 * which the guarded members return false, null or empty results. Progress for a memory read or a
 * file send goes through one shared IProgress field and one callback, hooked to the connection
 * event only for the length of that transfer.
 */
using LEAL;
using LEAL.ArcLink;
using SydeRen;
using DraveTec;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.ComponentModel;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// Raises PropertyChanged for its own restore updates and re-raises every change reported by
    /// the SystemConnectModel it is built with.
    /// </summary>
    public class BackupRestoreModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Set once by the constructor and nulled by Close; members reach the controller through it
        /// with null-conditional access so they degrade to false or empty after Close.
        /// </summary>
        private SystemConnectModel systemConnect = null;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName = "")
        {
            if (this.PropertyChanged != null) this.PropertyChanged(this,
                new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Null after Close, when no weld controller is present, or when the controller reports no
        /// user weld set.
        /// </summary>
        public PrivitixWeldSet WeldSetUser => systemConnect?.SystemWeldController?.ActualWeldSetUser;
        /// <summary>
        /// Returns an empty string instead of null so callers can pass the result straight to
        /// Path.Combine or IsNullOrEmpty.
        /// </summary>
        private string WeldSetFirmwareName(PrivitixWeldSet weldSet)
        {
            if (weldSet != null && !String.IsNullOrEmpty(weldSet.FirmwareName))
                return weldSet.FirmwareName;
            return String.Empty;
        }
        public string BackupRestoreDir { get; set; }
        public string BackupUserWeldSetName
        {
            get
            {
                if (WeldSetUser != null)
                {
                    return WeldSetFirmwareName(WeldSetUser);
                }
                return string.Empty;
            }
        }

        public string RestoreFirmwareName { get; set; }
        /// <summary>
        /// Backup also needs a firmware name because BackupCustomWeldSet uses it as the default
        /// backup file name.
        /// </summary>
        public bool CanBackupWeldSetUser => WeldSetUser != null && !string.IsNullOrEmpty(BackupUserWeldSetName);
        public bool CanRestoreWeldSetUser => WeldSetUser != null;

        /// <summary>
        /// Unhooks the forwarding handler so the SystemConnectModel no longer keeps this model
        /// alive through its event.
        /// </summary>
        public void Close()
        {
            lock (backupRestoreLock) // If there is a working thread for backing up or restoring, wait
            {
                if (systemConnect != null)
                    systemConnect.PropertyChanged -= HandlePropertyChanged;
                systemConnect = null;
            }
        }

        /// <summary>
        /// Milliseconds, used both as the polling interval and to turn the reboot timeout from
        /// seconds into milliseconds.
        /// </summary>
        private const int _oneSecond = 1000;
        /// <summary>
        /// Returns a fresh empty collection when disconnected, so bound views show nothing; items
        /// added to that collection reach nothing else.
        /// </summary>
        public ObservableCollection<PrivitixWeldSetInfo> WeldSetInfos
        {
            get
            {
                if (systemConnect?.SystemWeldController != null)
                {
                    return systemConnect.SystemWeldController.WeldSetInfos;
                }

                return new ObservableCollection<PrivitixWeldSetInfo>();
            }
        }
        public ObservableCollection<PrivitixWeldSetInfo> WeldSetFileInfos
        {
            get
            {
                if (systemConnect?.SystemWeldController != null)
                {
                    return systemConnect.SystemWeldController.WeldSetFileInfos;
                }

                return new ObservableCollection<PrivitixWeldSetInfo>();
            }
        }

        private bool autoBackup;
        /// <summary>
        /// Shared by Close, BackupCustomWeldSet and the final update step of
        /// RestoreWeldSetFromFile.
        /// </summary>
        private object backupRestoreLock;
        /// <summary>
        /// sysConnect must not be null: the handler subscription at the end dereferences it without
        /// a check.
        /// </summary>
        public BackupRestoreModel(SystemConnectModel sysConnect)
        {
            BackupRestoreDir = SetBackupRestoreDir();

            RestoreFirmwareName = string.Empty;
            systemConnect = sysConnect;
            autoBackup = SetAutoBackup();
            backupRestoreLock = new object();

            systemConnect.PropertyChanged += HandlePropertyChanged;
        }
        /// <summary>
        /// Picks the configured backup location first and otherwise a Backups folder next to the
        /// entry assembly, creating the folder when absent, for example the entry assembly's folder
        /// plus "Backups". Returns an empty string, after logging, when no path can be found or the
        /// folder still does not exist after creation.
        /// </summary>
        private string SetBackupRestoreDir()
        {
            // find a backup path
            //
            string backupPath = string.Empty;

            if (String.IsNullOrEmpty(backupPath))
            {
                // Use the configured one if any
                backupPath = PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateBackUpLocation"];
            }

            if (String.IsNullOrEmpty(backupPath))
            {
                // Use the default backup directory in this app if there is no other backup directory configured
                string updaterDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                if (!String.IsNullOrEmpty(updaterDir))
                {
                    backupPath = Path.Combine(updaterDir, @"Backups");
                }
            }

            if (String.IsNullOrEmpty(backupPath))
            {
                PrivitixLogger.Error("WeldSet BackupRestore", "Failed to find or set the backup and restore directory");
                return backupPath = string.Empty;
            }

            // Create the directory if it is not there yet
            //
            if (!Directory.Exists(backupPath))
            {
                Directory.CreateDirectory(backupPath);
            }

            // Checked again so a folder that could not be created yields an empty path instead of
            // a later failure when writing a file.
            if (!Directory.Exists(backupPath))
            {
                PrivitixLogger.Error("WeldSet BackupRestore", "Failed to create the backup and restore directory");
                return backupPath = string.Empty;
            }

            return backupPath;
        }
        /// <summary>
        /// Any letter case of "T" or "TRUE", and also a missing or empty value, gives true;
        /// anything else, such as "yes", gives false.
        /// </summary>
        private bool SetAutoBackup()
        {
            string autoBackupStr = PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateRegistryEnablerKey"];
            if (String.IsNullOrEmpty(autoBackupStr) ||
                autoBackupStr.ToUpper() == "T" ||
                autoBackupStr.ToUpper() == "TRUE")
                return true;
            else
                return false;
        }

        /// <summary>
        /// Passes the same property name through, so a change of a SystemConnectModel property
        /// appears under that name on this model.
        /// </summary>
        private void HandlePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            NotifyPropertyChanged(e.PropertyName);
        }

        /// <summary>
        /// Asks the weld controller to read the weld sets through the current connection; false
        /// when disconnected or closed.
        /// </summary>
        public bool ReadWeldSets()
        {
            if (systemConnect?.SystemWeldController != null)
            {
                return systemConnect.SystemWeldController.ReadWeldSets(systemConnect);
            }

            return false;
        }

        /// <summary>
        /// Reads size bytes of controller memory starting at the weld set's address and writes
        /// them, replacing any existing file, to backupToFileName. Returns false after logging on a
        /// missing connection, empty file name, missing weld set file name, unknown controller ids,
        /// short read or any exception.
        /// </summary>
        private bool SaveWeldSetToFile(PrivitixWeldSet weldSet, uint size, uint checksum, string backupToFileName, IProgress<double> progress = null)
        {
            if (systemConnect?.SystemWeldController == null)
            {
                PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "SaveWeldSetToFile failed to verify the connection or its weld controller.");
                return false;
            }

            if (String.IsNullOrEmpty(backupToFileName))
            {
                PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "SaveWeldSetToFile failed due to the empty target file name.");
                return false;
            }

            if (weldSet == null || String.IsNullOrEmpty(weldSet.FileName))
            {
                PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "SaveWeldSetToFile failed due to null weldset or null welset file name.");
                return false;
            }

            try
            {
                // A negative id means the sequencer or weld controller was not located on the
                // connection.
                if (systemConnect.SystemSequencerId < 0 || systemConnect.SystemControllerId < 0)
                {
                    PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "SaveWeldSetToFile failed to find the weld controller.");
                    return false;
                }

                // The progress reporter is kept in a field because the connection event handler
                // can only reach it from there; it is unhooked on each exit path below.
                _progress = progress;
                systemConnect.LEALConnection.OnReadMemoryProgress += ProgressCallback;

                // A short read is treated as failure, so a partial image is never written to disk.
                if (!systemConnect.ReadMemory(systemConnect.SystemControllerId, weldSet.Address, size, out Byte[] bytes) || bytes.Length != size)
                {
                    PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "SaveWeldSetToFile read the weld set header bytes returned different size than the length in header");
                    systemConnect.LEALConnection.OnReadMemoryProgress -= ProgressCallback;
                    return false;
                }
                systemConnect.LEALConnection.OnReadMemoryProgress -= ProgressCallback;

                if (File.Exists(backupToFileName))
                {
                    File.Delete(backupToFileName);
                    PrivitixLogger.Info("WeldSet BackupRestore", "SaveWeldSetToFile deleted the existing file named as " + backupToFileName);
                }

                // Write the bytes to the file
                using (var stream = new FileStream(backupToFileName, FileMode.Create, FileAccess.Write))
                {
                    // Writes exactly size bytes, matching the length check just above.
                    stream.Write(bytes, 0, (int)size);
                }


            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("WeldSet BackupRestore", "SaveWeldSetToFile the weld set caused an exception: ", ex);
                if (systemConnect?.LEALConnection != null)
                    systemConnect.LEALConnection.OnReadMemoryProgress -= ProgressCallback;
                return false;
            }

            return true;
        }

        private IProgress<double> _progress;
        /// <summary>
        /// Handler shared by the memory-read and file-send progress events; always returns true.
        /// </summary>
        private bool ProgressCallback(double percentComplete)
        {
            _progress?.Report(percentComplete);
            return true;
        }
        /// <summary>
        /// Passes when the file length equals size exactly and the byte sum from startIndex up to
        /// size minus one, kept in a uint, equals checksum. For example, bytes 1, 2, 3, 4 with
        /// startIndex 1 and size 4 sum to 2 + 3 + 4 = 9. Any exception counts as a failure.
        /// </summary>
        private bool ValidateWeldSetFile(string fileName, uint startIndex, uint size, uint checksum)
        {
            try
            {
                if (!File.Exists(fileName) || (size != new FileInfo(fileName).Length))
                {
                    PrivitixLogger.Error("WeldSet BackupRestore", "The validated file either does not exist or is too short");
                    return false;
                }

                using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    var bytes = new BinaryReader(stream).ReadBytes((int)size);
                    if (bytes == null || bytes.Length < size)
                    {
                        PrivitixLogger.Error("WeldSet BackupRestore", "Failed at reading out the validating file");
                        return false;
                    }

                    uint cs = 0;
                    for (int i = (int)startIndex; i < size; i++)
                    {
                        cs += bytes[i];
                    }

                    if (cs != checksum)
                    {
                        PrivitixLogger.Error("WeldSet BackupRestore", "Validating file failed due to the checksum error");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("WeldSet BackupRestore", "Validating the weld set file caused an exception: ", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Backs up the controller's actual user weld set to backupFileName, or to its firmware
        /// name inside BackupRestoreDir when none is given. Succeeds only when the file is written,
        /// exists afterward and its checksum from CalculateChecksum matches the weld set's header
        /// checksum.
        /// </summary>
        public bool BackupCustomWeldSet(string backupFileName = null, IProgress<double> progress = null)
        {
            if (systemConnect?.SystemWeldController?.ActualWeldSetUser == null)
            {
                PrivitixLogger.Error("WeldSet BackupRestore", "Backup weldset does not have the custom weld set to back up from");
                return false;
            }

            var weldSet = systemConnect.SystemWeldController.ActualWeldSetUser;
            // A weld set with both size and checksum zero is logged and reported as success
            // without writing any file.
            if (weldSet.Size == 0 && weldSet.Checksum == 0)
            {
                PrivitixLogger.Error("WeldSet BackupRestore", "Backup weldset has the zero in size and in checksom");
                return true;
            }

            lock (backupRestoreLock)
            {
                if (String.IsNullOrEmpty(backupFileName))
                {
                    // When BackupRestoreDir is empty, Path.Combine returns just the firmware name,
                    // so the file lands in the current working directory.
                    backupFileName = Path.Combine(BackupRestoreDir, WeldSetFirmwareName(weldSet));
                }

                PrivitixLogger.Info("WeldSet BackupRestore", "Saving weldset (size:" + weldSet.Size + " address: " + weldSet.Address + ") to " + backupFileName);
                if (!SaveWeldSetToFile(weldSet, weldSet.Size, weldSet.Checksum, backupFileName, progress))
                {
                    PrivitixLogger.Error("WeldSet BackupRestore", "Custome weld set failed to be backed up to file, stop");
                    return false;
                }

                if (!File.Exists(backupFileName))
                {
                    PrivitixLogger.Error("WeldSet BackupRestore", "Custome weld set was not saved properly, stop");
                    return false;
                }

                // Recomputes the checksum from the written file, so a read that returned the right
                // length but wrong data still fails the backup.
                if (weldSet.Checksum != weldSet.CalculateChecksum(backupFileName))
                {
                    PrivitixLogger.Error("WeldSet BackupRestore", "Custome weld set backup failed checksum, stop");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds a firmware image from the file with the weld set's type, address and size, puts
        /// the sequencer module into bootstrap, downloads the image, then releases bootstrap and
        /// waits for the module to leave it. Each wait uses the same timeout, 180 seconds by
        /// default or the configured SystemUpdateRebootMaxSeconds, for example 120 giving 120000
        /// ms. Returns true only if the download succeeded and the module left bootstrap in time.
        /// </summary>
        private bool DownloadWeldSetFile(PrivitixWeldSet weldSet, string restoreFileName, IProgress<double> progress = null)
        {
            if (systemConnect?.SystemWeldController == null)
            {
                PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "DownloadWeldSetFile failed to verify the connection or its weld controller.");
                return false;
            }

            if (String.IsNullOrEmpty(restoreFileName) || !File.Exists(restoreFileName))
            {
                PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "DownloadWeldSetFile the file name is empty or the file does not exist.");
                return false;
            }

            // Now restore the weldset from the file to the target
            //
            var fw = new PrivitixFirmware(restoreFileName, weldSet.FirmwareFileType, weldSet.Address);
            fw.SetSize(weldSet.Size);

            var rebootTimeout = 60 * 3;  // 3 minutes maximum
            if (PrivitixWeldCommonParams.DefaultIntParms.ContainsKey("SystemUpdateRebootMaxSeconds"))
                rebootTimeout = PrivitixWeldCommonParams.DefaultIntParms["SystemUpdateRebootMaxSeconds"];

            rebootTimeout *= _oneSecond;
            Stopwatch watch = new Stopwatch();
            bool downloaded = false;

            // After the bootstrap request, a fixed 3 second pause comes before polling, then the
            // loop checks once a second that the system is connected and the module reports
            // bootstrap.
            systemConnect.SetModuleBootstrap(systemConnect.SystemSequencerId, true);
            Thread.Sleep(3000);

            watch.Start();
            do
            {
                Thread.Sleep(_oneSecond);

                if (systemConnect.CheckSystemConnected(true))
                {
                    if (systemConnect.ModuleInBootstrap(systemConnect.SystemSequencerId))
                        break;
                }
            }
            while (watch.ElapsedMilliseconds <= rebootTimeout);
            watch.Stop();

            try
            {
                // The loop ends either by break or by running out of time; the elapsed time tells
                // the two apart, and on timeout bootstrap is released before returning.
                if(watch.ElapsedMilliseconds > rebootTimeout)
                {
                    PrivitixLogger.Error("WeldSet BackupRestore", "Restore weldset took too long to enter bootstrap, STOP");
                    systemConnect.SetModuleBootstrap(systemConnect.SystemSequencerId, false);
                    return false;
                }

                // Bootstrap is released on the next line whether or not the download succeeded, so
                // a failed download still returns the module to its application.
                if (!(downloaded = systemConnect.DownloadToTargetModule(systemConnect.SystemSequencerId, fw)))
                {
                    PrivitixLogger.Error("WeldSet BackupRestore", "Restore weldset failed at download, STOP after reboot");
                }
                systemConnect.SetModuleBootstrap(systemConnect.SystemSequencerId, false);

                // Starts a second, separate timeout window for the module to leave bootstrap.
                watch.Restart();
                do
                {
                    Thread.Sleep(_oneSecond);
                }
                while (systemConnect.ModuleInBootstrap(systemConnect.SystemSequencerId) && watch.ElapsedMilliseconds <= rebootTimeout);
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("WeldSet BackupRestore", "Restore weldset caused an exception: ", ex);
                // Nested so that a failure to release bootstrap is logged on its own and the
                // method still returns false.
                try
                {
                    systemConnect.SetModuleBootstrap(systemConnect.SystemSequencerId, false);
                }
                catch (Exception ex2)
                {
                    PrivitixLogger.Exception("WeldSet BackupRestore", "Restore weldset failed to leave bootstrap: ", ex2);
                }
                return false;
            }
            finally
            {
                watch.Stop();
            }

            // The watch was stopped in finally, so this measures only the wait for the module to
            // leave bootstrap.
            if (watch.ElapsedMilliseconds > rebootTimeout)
            {
                PrivitixLogger.Error("WeldSet BackupRestore", "Restore weldset took too long to enter application, STOP");
                return false;
            }

            return downloaded;
        }
        /// <summary>
        /// Picks the weld set slot on the controller, preferring the user weld set slot and
        /// otherwise the system weld set slot, and builds a source weld set from the file pointed
        /// at that slot's address. It skips the download and returns true when the target already
        /// holds the same firmware name and checksum. After a successful download, the target's
        /// file name and checksum are updated under the lock and listeners are notified.
        /// </summary>
        public bool RestoreWeldSetFromFile(string restoreFileName, IProgress<double> progress = null)
        {
            if (systemConnect?.SystemWeldController == null)
            {
                PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "RestoreWeldSetFromFile failed to verify the connection or its weld controller.");
                return false;
            }

            if (String.IsNullOrEmpty(restoreFileName) || !File.Exists(restoreFileName))
            {
                PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "RestoreWeldSetFromFile the file name is empty or the file does not exist.");
                return false;
            }

            //
            // First verify if the backed up file is compatible with the target that will be restored back to
            //
            uint address = 0;
            uint size = 0;
            PrivitixWeldSet source = null;
            PrivitixWeldSet target = null;

            if (systemConnect.SystemSequencerId < 0 || systemConnect.SystemControllerId < 0)
            {
                PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "RestoreWeldSetFromFile failed to find the weld controller.");
                return false;
            }

            // address starts at zero and stays zero when the controller has no slot of this type,
            // which is how the slot type is chosen below.
            systemConnect.LEALConnection.GetFirmwareAddress(systemConnect.SystemControllerId, FirmwareFileType.USERWELDSET_FIRMWARE_TYPE, ref address, ref size);

            if (address != 0)
            {
                target = systemConnect.SystemWeldController.WeldSetUser;
                source = new PrivitixWeldSet(restoreFileName, FirmwareFileType.USERWELDSET_FIRMWARE_TYPE, PrivitixFirmware.NonExistAddressAndSize);
                source.SetAddress(address);

                PrivitixLogger.Info("WeldSet BackupRestore", "Installing or replacing custom weldset " + restoreFileName);
            }
            else
            {
                systemConnect.LEALConnection.GetFirmwareAddress(systemConnect.SystemControllerId, FirmwareFileType.SYSTEMWELDSET_FIRMWARE_TYPE, ref address, ref size);
                if (address != 0)
                {
                    // For a system weld set slot the target is WeldSet1, falling back to the
                    // actual user weld set; it stays null when both are absent.
                    if (systemConnect.SystemWeldController.WeldSet1 != null)
                    {
                        target = systemConnect.SystemWeldController.WeldSet1;
                    }
                    else if (systemConnect.SystemWeldController.ActualWeldSetUser != null)
                    {
                        target = systemConnect.SystemWeldController.ActualWeldSetUser;
                    }

                    source = new PrivitixWeldSet(restoreFileName, FirmwareFileType.SYSTEMWELDSET_FIRMWARE_TYPE, PrivitixFirmware.NonExistAddressAndSize);
                    source.SetAddress(address);

                    PrivitixLogger.Info("WeldSet BackupRestore", "Installed or replaced custom weldset with" + restoreFileName);
                }
            }

            // Null only when the controller reported neither a user nor a system weld set address.
            if (source == null)
            {
                PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "RestoreWeldSetFromFile: restoring to the target that does not support weldset, stop.");
                return false;
            }

            source.ReadAndValidateHeader(restoreFileName);
            // With no target there is nothing to compare against, so the file is always
            // downloaded.
            if (target != null && source.FirmwareName == target.FirmwareName && source.Checksum == target.Checksum)
            {
                PrivitixLogger.Info("WeldSet BackupRestore", "Target and source have the same file, no need to restore, stop.");
                return true;
            }

            _progress = progress;
            // Hooked only for the download; it is removed on both the failure and success paths
            // below.
            systemConnect.LEALConnection.OnSendFileProgress += ProgressCallback;
            if (!DownloadWeldSetFile(source, restoreFileName, progress))
            {
                PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "Restore to the target has failed, stop.");
                systemConnect.LEALConnection.OnSendFileProgress  -= ProgressCallback;
                return false;
            }
            systemConnect.LEALConnection.OnSendFileProgress -= ProgressCallback;

            // Update the target weldset

            lock (backupRestoreLock)
            {
                // The checksum comes from the header read from the file above, so the target then
                // describes the restored file.
                uint cs = source.Checksum;

                target?.SetFileName(restoreFileName);
                target?.SetChecksum(cs);

                // Raised inside the lock so listeners see the target's file name and checksum
                // already updated.
                NotifyPropertyChanged("WeldSetBackup");
                NotifyPropertyChanged("WeldSetRestore");
            }

            PrivitixLogger.Info("WeldSet BackupRestore", "Weldset file " + Path.GetFileName(restoreFileName) + " has been successfully restored to the target");
            return true;
        }
    }
}
