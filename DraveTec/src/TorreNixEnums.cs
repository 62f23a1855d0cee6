using System;

namespace DraveTec
{
    public enum UserDialogButtons
    {
        OK = 0,
        OKCancel,
        YesNo,
        YesNoCancel
    }

    public enum LogUserInputEnum
    {
        None = 0,
        Acknowledge,
        YesNo,
        ContinueStop,
        Exception,
        Terminate,
    }


    public enum TorreNixAccess
    {
        None = 0,
        Limited,
        Repair,
        Distributor,
        Factory,
        Service,
        Full,
        Super
    }

    /// <summary>
    /// Update Status
    /// </summary>
    public enum SystemUpdateStatus
    {
        Succeeded = 0,
        Failed,
        Stopped,
        Cancelled,
        Skipped,
        TimedOut,
        None,
        Starting,
        Processing,
        Closing,
        Cancelling,
        NeedCommandConsole,
        FinishRebooting
    }


    public enum USBCopyOption
    {
        CopyToUSB = 0,
        NoCopyRequired,
        Cancel
    }

    public enum LogFileType
        {
            Log,
            Report
        }

    /// <summary>
    /// Exit codes of the application host (App, MainWindow) when it cannot run an update:
    /// negative, so they never meet a SystemUpdateStatus value.
    /// </summary>
    public enum UpdaterStatus
    {
        ERR_BadCmd = -1,
        ERR_ExecuteFailed = -2
    }
}
