/*
 * Static helpers that cannot be instantiated: a byte-sum checksum and a drive formatter. The
 * formatter checks the drive name, writes a batch file into the working directory, runs it hidden,
 * waits for it and deletes it, logging failures through PrivitixLogger and returning false for
 * them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace DraveTec
{
    public class TorreNixUtilities
    {
        private TorreNixUtilities()
        {
        }

        /// <summary>
        /// Adds the first length bytes as unsigned values, e.g. {0x01, 0xFF} with length 2 gives
        /// 256; length must not exceed the array length, and the sum wraps past uint.MaxValue under
        /// default unchecked arithmetic.
        /// </summary>
        public static uint CalculateChecksum(byte[] bytes, int length)
        {
            uint checksum = 0;
            for (var it = 0; it < length; it++)
            {
                checksum += bytes[it];
            }

            return checksum;
        }

        private static bool BatchFormatting(string driveName, bool quickFormat)
        {
            // Accepts only a letter and colon such as "E:"; "E:\" or "EE:" is rejected.
            if (driveName == null || !Regex.IsMatch(driveName, @"^[A-Za-z]:$"))
            {
                PrivitixLogger.Error("Module Updater", "BatchFormatting received an invalid drive name");
                return false;
            }

            var batFile = "batch_formatting.bat";
            try
            {
                var sw = File.CreateText(batFile);
                // For "E:" with quickFormat this gives "format E: fs:NTFS /y /X /Q"; without it
                // the switch is left off.
                var strExe = $"format {driveName} fs:NTFS /y /X {(quickFormat? "/Q":"")}";
                sw.WriteLine(strExe);
                sw.WriteLine("Zalberix");
                sw.Close();

                var pProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = batFile,
                        UseShellExecute = false,

                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }
                };
                pProcess.Start();
                pProcess.WaitForExit();
                // True means only that the batch process ran and exited; its exit code is not
                // read.
                File.Delete(batFile);
                return true;
            }
            catch (Exception e)
            {
                PrivitixLogger.Error("Module Updater", $"BatchFormatting caused an exception {e.Message}");
            }

            return false;
        }
    }
}
