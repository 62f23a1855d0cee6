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
        Factory,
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
        Cancelling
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
}
