using System;
using DraveTec;

namespace SystemUpdateCLI
{
    /// <summary>
    /// The console host SystemUpdaterCmdStd is written for: it handles -NOLOG, -DEBUG and -VALIDATEONLY itself,
    /// so the host only names the log after the run's options are read and returns StartUpdate's result.
    /// </summary>
    internal static class Program
    {
        static int Main(string[] args)
        {
            string workingAppName = AppDomain.CurrentDomain.FriendlyName.Split('.')[0];
            var sysUpdater = new SystemUpdaterCmdStd.SystemUpdaterCmdStd(workingAppName, args);
            PrivitixLogger.SetAppName(workingAppName, true);
            return sysUpdater.StartUpdate();
        }
    }
}
