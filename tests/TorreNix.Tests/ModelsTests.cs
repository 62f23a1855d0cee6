/*
 * Exercises the updater models against the simulated machine. For each test, NewRun copies the
 * sample machine file and the configuration files from data/models into a new temp folder and
 * points LEAL_SIM_CONFIG at the copy; Connect then opens a TCP link to that machine on loopback.
 * The key-file check refuses every key, so ValidatedConfig lets SystemConfigModel read the file
 * and then swaps in a subclass reading that counts as validated. The tests cover reading
 * configurations, comparing modules with a record, updating over the machine link, FTP and HTTP
 * sending, weld-set backup and restore, and validation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using DraveTec;
using LEAL;
using TorreNix.UpdaterModels;
using Xunit;

namespace TorreNix.Tests
{
    // 007's models against the simulated machine of stubs/sim-machine.xml (one power source, controller G9870, software 1.2.0).
    public class ModelsTests : IDisposable
    {
        /// <summary>
        /// Set by NewRun for Dispose to delete; a test that never calls NewRun leaves it null, and
        /// the resulting exception in Dispose is swallowed.
        /// </summary>
        private string runDir;

        public void Dispose()
        {
            // A folder that cannot be removed does not fail the test.
            try { Directory.Delete(runDir, true); } catch (Exception) { }
        }

        // The configuration's key check refuses every key: behind it, the tests mark the configuration validated through
        // the class's own protected member, as if its key had been accepted.
        private class ValidatedIniConfig : PrivitixIniConfig
        {
            /// <summary>
            /// ReadConfigFile runs after the base constructor; copying ConfigFileReady means a file
            /// that failed to read stays unvalidated.
            /// </summary>
            public ValidatedIniConfig(string file) : base(file) { ReadConfigFile(); ConfigFileValid = ConfigFileReady; }
        }

        private class ValidatedLegoConfig : PrivitixLegoConfig
        {
            public ValidatedLegoConfig(string file) : base(file) { ReadConfigFile(); ConfigFileValid = ConfigFileReady; }
        }

        // The checkout this file was compiled from (tests/TorreNix.Tests/ModelsTests.cs).
        private static string Root([CallerFilePath] string source = "")
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", ".."));
        }

        // A fresh machine (a copy of the sample data file in a temp folder) and a copy of the configuration files.
        // Only the HTTP test opens the machine's HTTP port.
        private string NewRun(bool http = false)
        {
            string root = Root();
            // Each run gets its own folder, recorded in runDir so Dispose removes it.
            string dir = runDir = Path.Combine(Path.GetTempPath(), "tnx-models-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string machine = File.ReadAllText(Path.Combine(root, "stubs", "sim-machine.xml"));
            // Without http the port is set to 0, so the machine opens no HTTP server.
            File.WriteAllText(Path.Combine(dir, "sim-machine.xml"), http ? machine : machine.Replace("httpPort=\"8080\"", "httpPort=\"0\""));
            Environment.SetEnvironmentVariable("LEAL_SIM_CONFIG", Path.Combine(dir, "sim-machine.xml"));
            // Every file in data/models goes beside the machine copy, so the configurations and
            // the files they name sit in one folder.
            foreach (string file in Directory.GetFiles(Path.Combine(root, "tests", "TorreNix.Tests", "data", "models")))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            // Logging is off, yet the update test still finds a report at ReportFilePath.
            LoggerTests.NewLoggerRun(noLog: true);
            return dir;
        }

        private static SystemConnectModel Connect()
        {
            // The simulated machine answers on loopback port 4321.
            var connection = new LEAL_TcpConnection("127.0.0.1", 4321, true, true);
            connection.Connect();
            return new SystemConnectModel(connection);
        }

        private static SystemConfigModel ValidatedConfig(string file)
        {
            var config = new SystemConfigModel();
            // The prompt answers with an empty password, so no run waits for input.
            config.SetPromptUserPassword((reason, message) => string.Empty);
            // The model still reads and checks the file itself before its FileConfig is replaced
            // by a validated reading of the same file.
            config.ReadAndValidateConfigFile(file);
            // The extension picks the reader; EndsWith is case-sensitive, so only a lower-case
            // .lego takes the first branch.
            config.FileConfig = file.EndsWith(".lego") ? (PrivitixFileConfig)new ValidatedLegoConfig(file) : new ValidatedIniConfig(file);
            return config;
        }

        [Fact]
        public void IniWithItsFirmwareReadsAsReadyButWithoutAKeyIsNotValidated()
        {
            string dir = NewRun();
            var reasons = new List<string>();
            var config = new SystemConfigModel();
            config.SetPromptUserPassword((reason, message) => { reasons.Add(reason); return string.Empty; });

            config.ReadAndValidateConfigFile(Path.Combine(dir, "system.ini"));

            Assert.True(config.ConfigReady);
            Assert.False(config.ConfigValidated);
            // The refused key asks for a password exactly once, with this reason.
            Assert.Equal(new[] { "Invalid or missing key file" }, reasons);
            // The single page's single firmware; its version and checksum match the 1.3.0_3C4E.bin
            // file that the next test deletes.
            var main = config.FileConfig.ConfigRecordList.Single().SfPage.Firmwares.Single();
            Assert.Equal("1.3.0", main.FirmwareVersion);
            Assert.Equal(0x3C4Eu, main.Checksum);
        }

        [Fact]
        public void IniWhoseFirmwareFileIsMissingIsNotReady()
        {
            string dir = NewRun();
            File.Delete(Path.Combine(dir, "1.3.0_3C4E.bin"));
            var config = new SystemConfigModel();

            config.ReadAndValidateConfigFile(Path.Combine(dir, "system.ini"));

            Assert.False(config.ConfigReady);
            // The match ignores case, so the wording can vary in case.
            Assert.Contains("not found", config.FileConfig.ErrorMessage, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void LegoNamesTheIniThatUpdatesTheMachinesSoftware()
        {
            string dir = NewRun();
            var config = ValidatedConfig(Path.Combine(dir, "machine.lego"));
            var updater = new ModuleUpdaterModel(Connect(), config, TorreNixAccess.Limited);

            // With null, the updater takes the module list itself and ends up holding the
            // machine's one module.
            updater.SetConfigAndActionForModules(null);

            var module = updater.SystemModuleList.Single();
            Assert.Equal("system.ini", module.ConfigRecord.IniFileName);
            Assert.Equal(UpdaterActionEnum.Action_CHANGE, module.DefaultActionEnum);
        }

        [Fact]
        public void CompareGivesEachModuleItsActionAndTheFilesThatDiffer()
        {
            string dir = NewRun();
            var connect = Connect();
            var modules = connect.GetSystemModules(true);
            // Before the update the machine runs 1.2.0 with checksum 15437, unlike the record's
            // 1.3.0 file.
            Assert.Equal(new[] { "G9870-2 1.2.0 1.2.0/15437" },
                modules.Select(m => $"{m.HardwareRevision} {m.SoftwareVersion} {m.MainCodeVersion}/{m.MainCodeChecksum}"));

            var updater = new ModuleUpdaterModel(connect, ValidatedConfig(Path.Combine(dir, "system.ini")), TorreNixAccess.Factory);
            updater.SetConfigAndActionForModules(null);

            var module = updater.SystemModuleList.Single();
            Assert.Equal(UpdaterActionEnum.Action_CHANGE, module.ActionEnum);
            // Only the file that differs from the machine is listed for sending.
            Assert.Equal(new[] { "1.3.0_3C4E.bin" }, updater.GetChangedFirmwareList(module).Select(f => Path.GetFileName(f.FileName)));
        }

        [Fact]
        public void UpdateOverTheMachineLinkInstallsTheNewFirmwareAndReportsIt()
        {
            string dir = NewRun();
            var connect = Connect();
            var updater = new ModuleUpdaterModel(connect, ValidatedConfig(Path.Combine(dir, "system.ini")), TorreNixAccess.Factory, false, true);
            // Every confirmation is answered yes, so the update never stops at a prompt.
            updater.SetPromptUserYesNoConfirmation((caption, message) => true);
            updater.SetConfigAndActionForModules(null);

            Assert.True(updater.PrepareSystemForUpdate());
            // .Result blocks until the update task ends.
            Assert.True(updater.Update().Result);

            Assert.Equal(SystemUpdateStatus.Succeeded, updater.UpdateStatus);
            // The result is read back over a new connection.
            var after = Connect().GetSystemModules(true).Single();
            Assert.Equal("1.3.0", after.MainCodeVersion);
            Assert.Equal(0x3C4Eu, after.MainCodeChecksum);
            string report = File.ReadAllText(PrivitixLogger.ReportFilePath);
            Assert.Contains("Updating from 1.2.0 to 1.3.0", report);
            // The report is split at the after-update heading, so each half can be searched for
            // its own version.
            int afterUpdate = report.IndexOf("Module(s) in the system after update:");
            Assert.True(afterUpdate > report.IndexOf("Module(s) in the system before update:"));
            Assert.Matches(@"Main Code Version: +1\.2\.0", report.Substring(0, afterUpdate));
            Assert.Matches(@"Main Code Version: +1\.3\.0", report.Substring(afterUpdate));

            // The next run finds the machine on the configured software: nothing differs, nothing is sent.
            var again = new ModuleUpdaterModel(Connect(), ValidatedConfig(Path.Combine(dir, "system.ini")), TorreNixAccess.Factory);
            again.SetConfigAndActionForModules(null);
            // Module and record now agree, so the action is SAMEVERSION and the changed list is
            // empty.
            Assert.Equal(UpdaterActionEnum.Action_SAMEVERSION, again.SystemModuleList.Single().ActionEnum);
            Assert.Empty(again.GetChangedFirmwareList(again.SystemModuleList.Single()));
        }
        // The machine's FTP server (as stubs/run-ftp.sh starts it), serving the machine's ftpRoot of this run.
        private static Process StartFtpServer(string root)
        {
            Directory.CreateDirectory(root);
            var ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                $"-m pyftpdlib -i 127.0.0.1 -p 21 -w -d \"{root}\" -u root -P \"<FTP_PASSWORD>\"")
                { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            // An empty handler plus BeginErrorReadLine drains stderr, so a full pipe cannot block
            // the server.
            ftp.ErrorDataReceived += (sender, e) => { };
            ftp.BeginErrorReadLine();
            // Polls up to 50 times at 100 ms, about five seconds, until the port accepts. If it
            // never does, the process is still returned and the send then fails the test.
            for (int i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", 21)) { return ftp; } }
                catch (SocketException) { Thread.Sleep(100); }
            }
            return ftp;
        }

        [Fact]
        public void PackagesSentByFtpAndByHttpAreInstalledByTheMachine()
        {
            string dir = NewRun(http: true);
            var config = new SystemConfigModel();
            config.ReadAndValidateConfigFile(Path.Combine(dir, "net.ini"));
            var records = config.FileConfig.ConfigRecordList;
            var connect = Connect();
            connect.UpdateConnectionStatus(connect.LEALConnection);

            var ftp = StartFtpServer(Path.Combine(dir, "sim-ftp"));
            try
            {
                // The record for 1.4.0 supplies the files sent by FTP.
                var byFtp = records.Single(r => r.SfPage.SwVersion == "1.4.0").SfPage.Firmwares;
                Assert.True(new FTPManager(connect).SendAndApplyUpdates(byFtp, CancellationToken.None).Result);
            }
            finally
            {
                // Killed in finally, so a failed send leaves no server running.
                if (!ftp.HasExited) ftp.Kill();
            }
            var module = connect.GetSystemModules(true).Single();
            Assert.Equal("1.4.0 5056", $"{module.MainCodeVersion} {module.MainCodeChecksum}");

            var byHttp = records.Single(r => r.SfPage.SwVersion == "1.5.0").SfPage.Firmwares;
            // The HTTP manager takes the module as read back after the FTP update.
            Assert.True(new HTTPManager(connect, module, TorreNixAccess.Factory).SendAndApplyUpdates(byHttp, CancellationToken.None).Result);
            module = connect.GetSystemModules(true).Single();
            Assert.Equal("1.5.0 5143", $"{module.MainCodeVersion} {module.MainCodeChecksum}");
        }

        [Fact]
        public void UserWeldSetIsBackedUpToAFileAndRestoredFromOne()
        {
            string dir = NewRun();
            var backupRestore = new BackupRestoreModel(Connect()) { BackupRestoreDir = dir };

            Assert.True(backupRestore.ReadWeldSets());
            Assert.Equal(new[] { "MyWelds.weldsetv11" }, backupRestore.WeldSetInfos.Select(w => w.FirmwareName));
            Assert.True(backupRestore.BackupCustomWeldSet());
            byte[] backup = File.ReadAllBytes(Path.Combine(dir, "MyWelds.weldsetv11"));
            // The stored checksum equals the plain byte sum of everything after the 64-byte
            // header.
            Assert.Equal(backupRestore.WeldSetUser.Checksum, (uint)backup.Skip(64).Sum(b => b));

            Assert.True(backupRestore.RestoreWeldSetFromFile(Path.Combine(dir, "Shop.weldsetv11")));
            Assert.True(backupRestore.ReadWeldSets());
            // After the restore, the machine reports the restored file's name and its checksum.
            Assert.Equal("Shop.weldsetv11 5488", $"{backupRestore.BackupUserWeldSetName} {backupRestore.WeldSetUser.Checksum}");
        }

        [Fact]
        public void ValidateComparesTheRecordsAttributesWithTheMachine()
        {
            string dir = NewRun();
            string ini = Path.Combine(dir, "system.ini");
            Assert.True(new ModuleUpdaterModel(Connect(), ValidatedConfig(ini), TorreNixAccess.Factory).Validate());

            // Changing one attribute in the record makes Validate's comparison with the machine
            // fail.
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("V1=0,5,K3000-1", "V1=0,5,K3000-2"));
            Assert.False(new ModuleUpdaterModel(Connect(), ValidatedConfig(ini), TorreNixAccess.Factory).Validate());
        }
    }
}
