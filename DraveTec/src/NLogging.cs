/*
 * Sets up NLog to write into the same file PrivitixLogger writes to, through an asynchronous
 * queue. It must run after PrivitixLogger has set its log path, since LogFile is read from
 * LogFileName() at call time; PrivitixLogger.SetAppName calls it only when DebugLogging is on. The
 * configuration object is static and kept for the process, so each call adds another rule to it.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using NLog.Targets.Wrappers;

namespace DraveTec
{
    public class NLogging
    {
        public static string LogFile { get; private set; }

        private static LoggingConfiguration logConfig = new LoggingConfiguration();

        public static void ConfigureNLogTargets()
        {
            // Rules for mapping loggers to targets
            var levelMin = LogLevel.Trace;

            LogFile = PrivitixLogger.LogFileName();

            // KeepFileOpen false makes NLog open and close the file per write, letting
            // PrivitixLogger's own StreamWriter append to the same path in between; above
            // 1,000,000 bytes the file is archived, keeping one archive.
            var fileTarget = new FileTarget
            {
                Name = "file",
                FileName = LogFile,
                KeepFileOpen = false,
                Layout =
                    "${longdate}|${callsite:filename=false:includesourcepath=false:includeNamespace=false:className=true:methodName=false}|${level:uppercase=true}|${message}",
                ArchiveFileName = LogFile + "${shortdate}.{#####}",
                ArchiveAboveSize = (1000 * 1000),
                MaxArchiveFiles = 1
            };

            // Writes are queued and done on a background thread; once 5000 entries are waiting,
            // further messages are dropped rather than blocking the caller.
            var asyncTarget = new AsyncTargetWrapper
            {
                QueueLimit = 5000,
                OverflowAction = AsyncTargetWrapperOverflowAction.Discard,
                WrappedTarget = fileTarget,
            };

            // Routes every level from Trace to Fatal to the async wrapper.
            logConfig.AddRule(levelMin, LogLevel.Fatal, asyncTarget);

            LogManager.Configuration = logConfig;
        }
    }
}
