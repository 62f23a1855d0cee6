/*
 * Checks where PrivitixLogger puts a command-line run's log and report, what their lines look
 * like, and that a disabled logger writes nothing. NewLoggerRun, which the other test classes call
 * too, resets the logger's private statics so each test starts like a new program run.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DraveTec;
using Xunit;

// The logger, the simulated machine and the current directory are process-wide: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorreNix.Tests
{
    public class LoggerTests
    {
        // PrivitixLogger keeps its file in static state, as one program run would; start each test from a fresh run.
        internal static void NewLoggerRun(bool noLog)
        {
            var type = typeof(PrivitixLogger);
            // Reflection on private field names: if either is renamed, GetField returns null and
            // SetValue throws, failing every test that starts a run.
            type.GetField("logFilePath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, string.Empty);
            type.GetField("cachedLog", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new StringBuilder());
            PrivitixLogger.LoggingDisabled = noLog;
        }

        [Fact]
        public void CommandLineRunWritesLogAndReportWhereTheLoggerPutsThemOnLinux()
        {
            NewLoggerRun(noLog: false);
            PrivitixLogger.SetAppName("SystemUpdate", true);
            PrivitixLogger.Info("Updater", "connected to the machine");
            PrivitixLogger.InitReporting();
            PrivitixLogger.Report("Module 1 before and after");

            var log = PrivitixLogger.LogFileName();
            // Both folders resolve against the current directory, one of the process-wide states
            // that keeps these tests serial.
            Assert.Equal(Path.GetFullPath("logs"), Path.GetFullPath(Path.GetDirectoryName(log)));
            Assert.Matches(@"^SystemUpdate_cmd\.\d{14}\.log$", Path.GetFileName(log));
            // Multiline makes ^ and $ match at each line of the log.
            Assert.Matches(new Regex(@"^SystemUpdate \| .+ \| 0 \| INFO \| Updater \| connected to the machine$", RegexOptions.Multiline),
                File.ReadAllText(log));

            var report = PrivitixLogger.ReportFilePath;
            Assert.Equal(Path.GetFullPath("reports"), Path.GetFullPath(Path.GetDirectoryName(report)));
            Assert.Matches(@"^SystemUpdate_cmd\.\d{14}\.rpt$", Path.GetFileName(report));
            var lines = File.ReadAllLines(report);
            // The report opens with a fixed title line, and the reported text is its last line.
            Assert.Equal("Zalberix Electric Welder System Update Report", lines[0]);
            Assert.Equal("Module 1 before and after", lines[lines.Length - 1]);
        }

        [Fact]
        public void NoLogOptionWritesNoLogFile()
        {
            NewLoggerRun(noLog: true);
            // Counted first, since earlier runs may have left files in the folder.
            var before = Directory.Exists("logs") ? Directory.GetFiles("logs").Length : 0;

            PrivitixLogger.SetAppName("SystemUpdate", true);
            PrivitixLogger.Info("Updater", "nothing goes to disk");

            Assert.Equal(string.Empty, PrivitixLogger.LogFileName());
            Assert.Equal(before, Directory.Exists("logs") ? Directory.GetFiles("logs").Length : 0);
            // Turned back on, because the setting lasts for the rest of the process.
            PrivitixLogger.LoggingDisabled = false;
        }
    }
}
