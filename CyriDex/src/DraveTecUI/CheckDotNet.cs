/*
 * Writes one log line with the CLR version and the Release value read from the machine's v4 Full
 * .NET Framework setup key. A read error is logged as a warning first, and the release then shows
 * as unknown.
 */
using System;
using Microsoft.Win32;
using DraveTec;

namespace DraveTecUI
{
    /// <summary>
    /// Logs the .NET Framework the application runs on.
    /// </summary>
    public static class CheckDotNet
    {
        private const string NetFrameworkKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

        public static void Log()
        {
            object release = null;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(NetFrameworkKey))
                {
                    // A missing key gives null through the null-conditional instead of throwing,
                    // so the log line shows unknown.
                    release = key?.GetValue("Release");
                }
            }
            catch (Exception e)
            {
                PrivitixLogger.Warn("CheckDotNet", $"Unable to read the .NET Framework release: {e.Message}");
            }
            PrivitixLogger.Info("CheckDotNet", $"CLR version {Environment.Version}, .NET Framework release {release ?? "unknown"}");
        }
    }
}
