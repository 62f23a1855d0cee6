/*
 * Static logger that writes pipe-separated lines to a timestamped log file and, separately, to a
 * report file, echoing to the console in command-line mode. SetAppName is the entry point: it
 * records the name and console flag, then InitLogging resolves a directory and SetFilePath creates
 * the file. Lines logged before a path exists are buffered in cachedLog and flushed into the file
 * once SetFilePath sets it. Report output needs InitReporting first. When a machine serial is
 * passed and machine loggers exist, lines go to that machine's own file instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace DraveTec
{
    public class PrivitixLogger
    {
        /// <summary>
        /// Used in each line whenever Log gets sessionId 0, which is what every level method
        /// passes, so lines carry the value from SetSessionId.
        /// </summary>
        private static int _sessionId;
        /// <summary>
        /// Written as the first field of every main-log line and mapped to the file-name prefix by
        /// AppNameToFilename.
        /// </summary>
        private static string _appName = "TorreNix";
        private static string logFilePath = string.Empty;
        public static string ReportFilePath { get; private set; } = string.Empty;
        /// <summary>
        /// Holds lines logged while logFilePath is empty; guarded by lockLogObj and emptied by
        /// SetFilePath after flushing.
        /// </summary>
        private static StringBuilder cachedLog = new StringBuilder();
        /// <summary>
        /// Separate locks for the log and the report, so report writes never wait on log writes.
        /// </summary>
        private static readonly object lockLogObj = new object();
        private static readonly object lockRptObj = new object();
        public static bool DebugLogging { get; set; }
        /// <summary>
        /// Adds "_cmd" to log and report file names and turns on console echo and the console
        /// prompt methods.
        /// </summary>
        private static bool cmdLine = false;

        /// <summary>
        /// Only InitLogging checks this; with it set no log file is created, logFilePath stays
        /// empty and Log keeps appending lines to cachedLog.
        /// </summary>
        public static bool LoggingDisabled { get; set; }

        /// <summary>
        /// Matches case-insensitively through ToUpper, for example "leAlgos" becomes "LEALGOS" and
        /// maps to "SystemUpdate"; any other name, including the "LinkWeldApps" fallback, gives
        /// "TorreNix".
        /// </summary>
        private static string AppNameToFilename()
        {
            var rtnStr = "TorreNix";

            switch (_appName.ToUpper())
            {
                case "SYSTEMUPDATE":
                case "LEALGOS":
                case "LEALGOSSUPER":
                    rtnStr = "SystemUpdate";
                    break;
            }

            return rtnStr;
        }

        /// <summary>
        /// A null or empty name becomes "LinkWeldApps". The log file is created only if none exists
        /// yet or it has been deleted, so a later call changes just the name and console flag. NLog
        /// is hooked in only if DebugLogging was set before this call, and any exception from that
        /// setup is swallowed.
        /// </summary>
        public static void SetAppName(string appName, bool cmd=false)
        {
            _appName = string.IsNullOrEmpty(appName) ? "LinkWeldApps" : appName;
            cmdLine = cmd;
            
            if (string.IsNullOrEmpty(logFilePath) || !File.Exists(logFilePath))
            {
                InitLogging();
                try
                {
                    if (DebugLogging)
                    {
                        NLogging.ConfigureNLogTargets();
                        LEAL.Support.LEAL_Logger.LoggingEnabled = true;
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// The directory is taken from the argument, else the default parameter, else a "Logs"
        /// folder beside the entry assembly; on Linux all of these are replaced by the relative
        /// "logs" under the working directory. The name looks like
        /// "SystemUpdate_cmd.&lt;yyyyMMddHHmmss&gt;.log".
        /// </summary>
        private static void InitLogging(string logDir = "")
        {
            if (LoggingDisabled) return;

            var outputFileNameBuilder = AppNameToFilename() + (cmdLine ? "_cmd." : ".");
            outputFileNameBuilder += DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
            if (string.IsNullOrEmpty(logDir))
            {
                // Dictionary indexer, so the key must still be present in DefaultStrParms or a
                // KeyNotFoundException is raised.
                logDir = PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateLogLocation"];
            }

            if (string.IsNullOrEmpty(logDir))
            {
                var assemblyPath = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location);
                if (!string.IsNullOrEmpty(assemblyPath))
                {
                    logDir = Path.Combine(assemblyPath, "Logs");
                }
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                logDir = "logs";
            }

            if (string.IsNullOrEmpty(logDir))
            {
                // No log path exists yet at this point, so this error only lands in cachedLog.
                Error("Logger Init",
                    $"Failed to find or set the logging directory");
                return;
            }

            if (!Directory.Exists(logDir))
            {
                // Not inside a try, so a failure to create the directory reaches the caller.
                Directory.CreateDirectory(logDir);
            }

            SetFilePath(logDir, outputFileNameBuilder, LogFileType.Log);
        }

        /// <summary>
        /// Same directory resolution as InitLogging with "Reports" and "reports", but it ignores
        /// LoggingDisabled; the two header lines are written only when the report file was created.
        /// </summary>
        public static void InitReporting(string reportDir = "")
        {
            var outputFileNameBuilder = AppNameToFilename() + (cmdLine ? "_cmd." : ".");
            outputFileNameBuilder += DateTime.Now.ToString("yyyyMMddHHmmss") + ".rpt";
            if (string.IsNullOrEmpty(reportDir))
            {
                reportDir = PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateReportLocation"];
            }

            if (string.IsNullOrEmpty(reportDir))
            {
                var assemblyPath = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location);
                if (!string.IsNullOrEmpty(assemblyPath))
                {
                    reportDir = Path.Combine(assemblyPath, "Reports");
                }
            }
            
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                reportDir = "reports";
            }

            if (string.IsNullOrEmpty(reportDir))
            {
                Error("Logger Init",
                    $"Failed to find or set the reporting directory");
                return;
            }

            if (!Directory.Exists(reportDir))
            {
                Directory.CreateDirectory(reportDir);
            }

            if (Directory.Exists(reportDir) && SetFilePath(reportDir, outputFileNameBuilder, LogFileType.Report))
            {
                Report($"Zalberix Electric Welder System Update Report");
                Report(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
        }

        public static void SetSessionId(int sessionId)
        {
            _sessionId = sessionId;
        }

        public static string LogFileName()
        {
            return logFilePath;
        }

        /// <summary>
        /// Recreates the named file empty under the lock for its type and stores it as the current
        /// log or report path. Because names carry seconds only, two inits within the same second
        /// reuse the name and the earlier file is deleted. Failures return false and are logged;
        /// for the log type these go to cachedLog because the path is not yet set.
        /// </summary>
        private static bool SetFilePath(string fileDir, string localFileName, LogFileType fileType = LogFileType.Log)
        {
            if (string.IsNullOrEmpty(fileDir) || !Directory.Exists(fileDir))
            {
                Log("Logger Init", "ERROR",
                    $"The directory {fileDir} does not exist and {fileType.ToString()} file could not be created");
                return false;
            }

            try
            {
                var fileToBeUsed = Path.Combine(fileDir, localFileName);

                if (fileType == LogFileType.Report)
                {
                    lock (lockRptObj)
                    {
                        if (File.Exists(fileToBeUsed))
                        {
                            File.Delete(fileToBeUsed);
                        }

                        // Opening with OpenOrCreate and closing at once leaves an empty file on
                        // disk.
                        File.Open(fileToBeUsed, FileMode.OpenOrCreate, FileAccess.ReadWrite).Close();
                        if (!File.Exists(fileToBeUsed))
                        {
                            Log("Logger Init", "ERROR", $"Failed to create the report fie {fileToBeUsed}");
                            return false;
                        }

                        ReportFilePath = fileToBeUsed;
                    }
                }
                else if (fileType == LogFileType.Log)
                {
                    lock (lockLogObj)
                    {
                        if (File.Exists(fileToBeUsed))
                        {
                            File.Delete(fileToBeUsed);
                        }

                        File.Open(fileToBeUsed, FileMode.OpenOrCreate, FileAccess.ReadWrite).Close();
                        if (!File.Exists(fileToBeUsed))
                        {
                            Log("Logger Init", "ERROR", $"Failed to create the log fie {fileToBeUsed}");
                            return false;
                        }

                        logFilePath = fileToBeUsed;

                        // Each cached entry already ends with a newline, so WriteLine leaves one
                        // blank line after the flushed block.
                        if (cachedLog.Length > 0)
                        {
                            using (TextWriter txtWriter = new StreamWriter(logFilePath, true))
                            {
                                txtWriter.WriteLine(cachedLog.ToString());
                            }
                            cachedLog = new StringBuilder();
                        }
                    }
                }
                else
                {
                    // Only reached for LogFileType values other than Log and Report.
                    Log("Logger Init",
                        "ERROR",
                        $"The type{fileType.ToString()} is not a supported file type");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log("Logger Init",
                    "ERROR",
                    $"Setting Logger path caused an exception {ex.Message}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// In GUI mode returns an empty string without reading; in console mode Console.ReadLine
        /// can return null at end of input.
        /// </summary>
        public static string CmdPrompt(string promptString)
        {
            if (cmdLine)
            {
                Console.Write($"{promptString} => ");
                return Console.ReadLine();
            }

            return string.Empty;
        }

        public static void CmdOutput(string outputString)
        {
            if (cmdLine)
            {
                Console.Write($"{outputString}\n");
            }
        }

        public static void CmdProgress(string outputString, bool rollBack, bool nextLine)
        {
            if (cmdLine)
            {
                // With rollBack the text is preceded by a carriage return, so it overwrites the
                // current console line, e.g. "\r42%"; without rollBack the text is not written at
                // all and only the optional newline is.
                Console.Write($"{(rollBack ? '\r' + outputString : "")}{(nextLine ? "\n" : "")}");
            }
        }
        /// <summary>
        /// Needs ReportFilePath set by InitReporting; StreamWriter rejects an empty path with
        /// ArgumentException, and an existing file is appended to.
        /// </summary>
        public static void Report(string message)
        {
            lock (lockRptObj)
            {
                using (TextWriter txtWriter = new StreamWriter(ReportFilePath, true))
                {
                    txtWriter.WriteLine(message);
                }
            }
        }

        public static void Report(List<string> reportStrings)
        {
            lock (lockRptObj)
            {
                File.AppendAllLines(ReportFilePath, reportStrings);
            }
        }

        /// <summary>
        /// Keyed by machine serial; paths are relative to the working directory.
        /// </summary>
        public static Dictionary<string, MachineLogger> machineLoggers = new Dictionary<string, MachineLogger>();

        /// <summary>
        /// With a serial and a non-empty dictionary the line goes to that machine's file, without
        /// locking or console echo, and the serial must be a key or a KeyNotFoundException follows.
        /// Otherwise the line, e.g. "TorreNix | &lt;now&gt; | 0 | INFO | Setup | started", goes to
        /// the main log or, before a path exists, to cachedLog.
        /// </summary>
        private static void Log(string section, string severity, string message, int sessionId = 0, string csn = null)
        {
            if (csn != null && machineLoggers.Count > 0)
            {
                using (TextWriter txtWriter = new StreamWriter(machineLoggers[csn].logPath, true))
                {
                    txtWriter.WriteLine($"Multi updater | {DateTime.Now.ToString()} | {(sessionId==0?_sessionId:sessionId).ToString()} | {severity} | {section} | {message}");
                }
                return;
            }

            lock (lockLogObj)
            {
                if (string.IsNullOrEmpty(logFilePath))
                {
                    cachedLog.Append($"{_appName} | {DateTime.Now.ToString()} | {(sessionId == 0 ? _sessionId : sessionId).ToString()} | {severity} | {section} | {message}");
                    cachedLog.Append(Environment.NewLine);
                }
                else
                {
                    using (TextWriter txtWriter = new StreamWriter(logFilePath, true))
                    {
                        txtWriter.WriteLine($"{_appName} | {DateTime.Now.ToString()} | {(sessionId == 0 ? _sessionId : sessionId).ToString()} | {severity} | {section} | {message}");
                    }
                }

                // Console echo carries only section and message, and also happens for lines that
                // were only cached.
                if (cmdLine)
                {
                    Console.Write($"{section} | {message}\n");
                }
            }
        }

        /// <summary>
        /// Dropped entirely unless DebugLogging is on; a null message is logged as empty.
        /// </summary>
        public static void Debug(string section, string message = null, string csn = null)
        {
            if (DebugLogging)
            {
                if (csn != null)
                {
                    Log(section, "DEBUG", message ?? string.Empty, csn: csn);
                }
                else
                {
                    Log(section, "DEBUG", message ?? string.Empty);
                }
            }
        }

        public static void Info(string section, string message, string csn = null)
        {
            if (csn != null)
            {
                Log(section, "INFO", message, csn: csn);
                return;
            }

            Log(section, "INFO", message);
        }

        /// <summary>
        /// Logs with an empty section field.
        /// </summary>
        public static void Info(string message)
        {
            Log(string.Empty, "INFO", message);
        }

        public static void Warn(string section, string message, string csn = null)
        {
            if (csn != null)
            {
                Log(section, "WARNING", message, csn: csn);
                return;
            }

            Log(section, "WARNING", message);
        }

        public static void Error(string section, string message, string csn = null)
        {
            if (csn != null)
            {
                Log(section, "ERROR", message, csn: csn);
                return;
            }
            Log(section, "ERROR", message);
        }

        public static void Fatal(string section, string message, string csn = null)
        {
            if (csn != null)
            {
                Log(section, "FATAL", message, csn: csn);
                return;
            }

            Log(section, "FATAL", message);
        }

        /// <summary>
        /// Writes two lines: the caller's text joined directly to ex.Message with no separator,
        /// then the stack trace at ERROR level; ex must not be null.
        /// </summary>
        public static void Exception(string section, string message, Exception ex, string csn=null)
        {
            if (csn != null)
            {
                Log(section, "EXCEPTION", $"{message}{ex.Message}", csn: csn);
                Log(section, "ERROR", ex.StackTrace, csn: csn);
                return;
            }

            Log(section, "EXCEPTION", $"{message}{ex.Message}");
            Log(section, "ERROR", ex.StackTrace);
        }

        /// <summary>
        /// These Notify variants only forward to the plain level methods and never route to a
        /// machine log.
        /// </summary>
        public static void WarnNotify(string section, string message)
        {
            Warn(section, message);
        }

        public static void ErrorNotify(string section, string message)
        {
            Error(section, message);
        }

        public static void FatalNotify(string section, string message)
        {
            Fatal(section, message);
        }

        public static void ExceptionNotify(string section, string message, Exception ex)
        {
            Exception(section, message, ex);
        }

        /// <summary>
        /// Logs at the warning level and always sets userInput to false.
        /// </summary>
        public static void WarnWithResponse(string section, string message, string reminder, out bool userInput)
        {
            Warn(section, message);
            userInput = false;
        }

        public static void ErrorWithResponse(string section, string message, string reminder, out bool userInput)
        {
            Error(section, message);
            userInput = false;
        }

        public static void FatalWithResponse(string section, string message, string reminder, out bool userInput)
        {
            Fatal(section, message);
            userInput = false;
        }

        public static void ExceptionWithResponse(string section, string message, Exception ex, string reminder, out bool userInput)
        {
            Exception(section, message, ex);
            userInput = false;
        }

        /// <summary>
        /// Instance method that fills the shared static dictionary; the file "&lt;CSN&gt;_log.txt"
        /// is created by the first append, and Dictionary.Add throws ArgumentException for a serial
        /// already added.
        /// </summary>
        public void AddMachineLogger(string CSN)
        {
            var mLogger = new MachineLogger($"{CSN}_log.txt");
            machineLoggers.Add(CSN, mLogger);
        }
    }

    public class MachineLogger
    {
        public string logPath;
        public string reportPath;
        
        public MachineLogger(string fileName) {
            logPath = fileName;
        }
    }

    public delegate void PopupMessage(string caption, string message, int closeInSeconds = 0);

    public delegate bool GetUserConfirmation(string caption, string message);

    public delegate DriveInfo GetUserDriveSelect(DriveType driveType);

    public delegate string GetConfigFileName(string folder, string filter);

    public delegate string GetUserPassword(string title, string message);

    public delegate int DialogPromptForUSBDrive(string caption, string message);

    public delegate bool UserPromptUSBToUI(string caption, string message);
}
