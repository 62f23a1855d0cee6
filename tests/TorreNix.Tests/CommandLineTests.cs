/*
 * Runs the two command-line updaters, SystemUpdaterCmd and SystemUpdaterCmdStd, from argument
 * arrays and reads their outcome from the returned status and from the run's log file. Each test
 * resets the logger through NewRun, so the log holds only its own run. It then gives the updater
 * either a missing .ini name or a configuration that WriteConfig makes readable. Every run here
 * ends in Failed or false, and the assertions pin down which messages each updater writes on the
 * way.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DraveTec;
using Xunit;

namespace TorreNix.Tests
{
    // The command-line update jobs as App's -CMD branch starts 005 (SystemUpdaterCmd) and the SystemUpdateCLI host
    // starts 006 (SystemUpdaterCmdStd). The key-file check refuses every configuration, so setup ends there at the
    // latest: these tests cover which file the options pick and what StartUpdate/Validate then report.
    public class CommandLineTests
    {
        /// <summary>
        /// Starts a logged run under the command-line name, where the true flag gives the _cmd file
        /// name that LoggerTests checks, and returns that log's path for the test to read once the
        /// updater is done.
        /// </summary>
        private static string NewRun()
        {
            LoggerTests.NewLoggerRun(noLog: false);
            PrivitixLogger.SetAppName("SystemUpdate", true);
            return PrivitixLogger.LogFileName();
        }

        // A configuration that reads (REV, SFPAGES, its MAIN file exists) and names a key file.
        private static string WriteConfig()
        {
            // A new folder for each call, so configurations from different tests never share
            // files.
            var dir = Path.Combine(Path.GetTempPath(), "cmdline-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The MAIN file only has to exist; its name carries a version and a hex checksum in
            // the form RulesTests shows being read.
            File.WriteAllBytes(Path.Combine(dir, "S20002-1_1A2B3C4D.bin"), new byte[16]);
            var ini = Path.Combine(dir, "system.ini");
            File.WriteAllLines(ini, new[] { "[SETUP]", "REV=LEALGO VERSION 6.0", "KEY=system.key", "SFPAGES=1",
                "[SFPAGE1]", "HW_REV=G1234", "SOFT_REV=S20002-1", "MAIN=S20002-1_1A2B3C4D.bin" });
            return ini;
        }

        [Fact]
        public async Task UpdateLooksForAnIniNameWithoutFolderBesideTheProgramAndStopsWhenItIsMissing()
        {
            var log = NewRun();
            // A name without a folder: the expected message shows it resolved against the
            // program's base directory, not the current directory.
            var cmd = new SystemUpdaterCmd.SystemUpdaterCmd("SystemUpdate", new[] { "-CMD", "-INI", "missing.ini", "-IP", "127.0.0.1" });

            Assert.Equal((int)SystemUpdateStatus.Failed, await cmd.StartUpdate());
            var text = File.ReadAllText(log);
            Assert.Contains("The configuration file, " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "missing.ini") +
                " is not defined or does not exist.", text);
            Assert.Contains("System Configuration was not created.", text);
        }

        [Fact]
        public void ValidateStopsWhenTheConfigurationIsNotValidated()
        {
            var log = NewRun();
            var cmd = new SystemUpdaterCmd.SystemUpdaterCmd("SystemUpdate", new[] { "-CMD", "-INI", WriteConfig(), "-IP", "127.0.0.1", "-VALIDATEONLY" });

            Assert.False(cmd.Validate());
            var text = File.ReadAllText(log);
            // \s+ accepts any spacing or line break inside the message.
            Assert.Matches(@"System update configuration status,\s+ready and not\s+validated\.", text);
            Assert.Contains("System Configuration file is not validated.", text);
        }

        [Fact]
        public void StdUpdateStopsWhenTheIniFileIsMissingOrTheConfigurationIsNotValidated()
        {
            var log = NewRun();

            // This updater's StartUpdate returns its status directly rather than as a Task. Both
            // runs append to the one log, so their messages are checked together afterwards.
            Assert.Equal((int)SystemUpdateStatus.Failed,
                new SystemUpdaterCmdStd.SystemUpdaterCmdStd("SystemUpdateCLI", new[] { "-INI", "missing.ini", "-IP", "127.0.0.1" }).StartUpdate());
            Assert.Equal((int)SystemUpdateStatus.Failed,
                new SystemUpdaterCmdStd.SystemUpdaterCmdStd("SystemUpdateCLI", new[] { "-INI", WriteConfig(), "-IP", "127.0.0.1" }).StartUpdate());
            var text = File.ReadAllText(log);
            Assert.Contains("missing.ini is not defined or does not exist, STOP", text);
            Assert.Contains("System Configuration is not created.", text);
            Assert.Matches(@"Configuration status,\s+ready and not\s+validated, STOP", text);
            Assert.Contains("System Configuration file is not validated.", text);
        }
    }
}
