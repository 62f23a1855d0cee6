/*
 * Runs a firmware update against a device: it picks flagged firmware files, hands them to an
 * upload that a derived class supplies, asks for installation, then commands the module to switch
 * to the new software and waits through its reset until it reconnects and remaps. Control goes
 * through four attributes on one update object: a command byte is written, and state, completion
 * and error are read back. Status text and progress percentages are raised as events and also
 * logged. The waiting methods share one progress value, TotalProgress. SendAndApplyUpdates runs
 * SendFiles, InstallFiles and SwitchToUpdate in that order, and each stage runs only after the
 * previous one succeeded.
 */
using FluentFTP;
using LEAL;
using SydeRen;
using DraveTec;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;


namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// Derived classes supply the server address, the upload itself and optionally the install
    /// step. This base owns the command/state handshake and the restart wait, and it sends all
    /// reporting through OnSetStatusText and OnSetProgressBar.
    /// </summary>
    public abstract class TCPManagerBase
    {
        /// <summary>
        /// Every device read and write goes through this connection wrapper. Most helpers check its
        /// LEALConnection for null, but SwitchToUpdate, WaitForReconnect and UpdateAttributesExist
        /// rely on it being set.
        /// </summary>
        protected SystemConnectModel systemConnect;
        protected TorreNixAccess? AppAccess = null;
        /// <summary>
        /// Filled by SendAndApplyUpdates from GetServerIPAddress and passed on to the upload.
        /// </summary>
        protected string serverAddress;
        /// <summary>
        /// When true, SwitchToUpdate reports full progress and succeeds at once, without sending a
        /// switch command or waiting for a reset.
        /// </summary>
        public bool BypassRestart = false;

        /// <summary>
        /// Runtime class name, fixed in the constructor, that prefixes every status line written to
        /// the log.
        /// </summary>
        private string derivedType;

        #region Abstract
        /// <summary>
        /// Called once per SendAndApplyUpdates. A NotSupportedException from it fails the update
        /// with "Server is unavailable."; other exceptions reach the outer catch there.
        /// </summary>
        protected abstract string GetServerIPAddress();
        #endregion Abstract

        #region Events
        /// <summary>
        /// Raised by OnSetStatusText, which catches and logs handler exceptions instead of letting
        /// them propagate.
        /// </summary>
        public event EventHandler<string> SetStatusText;
        /// <summary>
        /// Raised by OnSetProgressBar, and only for values above 0 and up to 100.
        /// </summary>
        public event LEAL_Connection.SendFileProgressHandler SetProgressBar;
        #endregion Events

        #region Constructors
        /// <summary>
        /// updateObj is the id of the device object that holds the update attributes. If it is
        /// null, every attribute helper falls back to its failure value and SendAndApplyUpdates
        /// returns false.
        /// </summary>
        protected TCPManagerBase(SystemConnectModel systemConnect, int? updateObj = null, TorreNixAccess? access = null)
        {
            this.systemConnect = systemConnect;
            AppAccess = access;
            this.updateObj = updateObj;
            derivedType = GetType().Name;
        }
        #endregion Constructor

        #region Properties
        /// <summary>
        /// Set by SendAndApplyUpdates to describe the first stage that failed. It is not cleared
        /// when a new call starts.
        /// </summary>
        public string LastErrorDescription { get; protected set; }
        protected int? updateObj = null;
        /// <summary>
        /// No code in this class assigns these four attribute ids, so they stay 0 unless a derived
        /// class sets them before an update.
        /// </summary>
        protected int UpdateCommandAttribute { get; set; }
        protected int UpdateStateAttribute { get; set; }
        protected int UpdateCompletionAttribute { get; set; }
        protected int UpdateErrorAttribute { get; set; }

        /// <summary>
        /// Last known state. GetUpdateState writes it, SwitchToUpdate sets it to SwitchingToUpdate,
        /// and GetCurrentUpdateState reads it.
        /// </summary>
        private TCPUpdateState currentState { get; set; }
        private int totalProgress;
        /// <summary>
        /// Progress counter shared by the waiting loops. The setter caps it at 100 but sets no
        /// lower bound.
        /// </summary>
        protected int TotalProgress
        {
            get { return totalProgress; }
            set { totalProgress = Math.Min(value, 100); }
        }
        #endregion Properties

        #region Other Methods

        /// <summary>
        /// Returns the cached state without reading the device, so it is only as current as the
        /// last GetUpdateState or SwitchToUpdate.
        /// </summary>
        public TCPUpdateState GetCurrentUpdateState()
        {
            return currentState;
        }

        /// <summary>
        /// Checks if the system is ready to complete the update
        /// </summary>
        /// <param name="token">cancellation token</param>
        /// <param name="timeoutSeconds">The timeout to determine if the system is mapped</param>
        /// <returns>bool</returns>
        protected bool SystemIsMapped(CancellationToken token, int timeoutSeconds = 60)
        {
            bool systemIsMapped = false;
            int _stability = 0;
            int _waitTimer = 0;
            // This count is computed before the clamp below, so it uses the caller's value. With
            // 60 the flag must read true 59 times (counts 0 to 58); with 10 it must read true 9
            // times.
            int requiredStability = timeoutSeconds - 2;
            bool available = false;
            // The loop limit is at least 10. The break check passes for counts 0 through
            // timeoutSeconds, so with 10 the loop ends on its 12th pass, about 12 one-second
            // sleeps if the system is never mapped.
            timeoutSeconds = Math.Max(10, timeoutSeconds);

            OnSetStatusText("Waiting for system to remap.");

            while (!systemIsMapped)
            {
                try
                {
                    // A missing or dropped link only updates the status, and the pass still counts
                    // toward the timeout.
                    if (systemConnect.LEALConnection != null && systemConnect.LEALConnection.Connected)
                    {
                        bool ims = systemConnect.LEALConnection.ReadBooleanAttribute(0, LEAL.ArcLink.Attributes.General.MachineIMSMapped, true);
                        if (ims)
                        {
                            if (!available)
                            {
                                OnSetStatusText("Bus Available!");
                                available = true;
                            }

                            // Because of the post-increment, the first mapped read compares 0, so
                            // requiredStability+1 mapped reads are needed. A false read leaves the
                            // count unchanged; only an ArcLinkError resets it to zero.
                            systemIsMapped = _stability++ >= requiredStability;
                        }
                    }
                    else
                    {
                        OnSetStatusText("No Connection.");
                    }
                }
                catch (ArcLinkError)
                {
                    systemIsMapped = false;
                    _stability = 0;
                }

                if (!systemIsMapped) Thread.Sleep(1000);

                // Cancellation is checked only here, after the sleep, so noticing it can take up
                // to one second.
                if (_waitTimer++ > timeoutSeconds || token.IsCancellationRequested)
                {
                    break;
                }
            }

            OnSetStatusText("System is " + (systemIsMapped ? "mapped" : "not mapped"));
            return systemIsMapped;
        }

        /// <summary>
        /// Exceptions from handlers or the logger are caught, so status reporting does not abort
        /// the update step that called it.
        /// </summary>
        protected void OnSetStatusText(string msg)
        {
            try
            {
                if (SetStatusText != null)
                {
                    SetStatusText(this, msg);
                }

                PrivitixLogger.Info(nameof(TCPManagerBase), derivedType + ">>" + msg);
            }
            catch (Exception e)
            {
                PrivitixLogger.Exception(nameof(TCPManagerBase), "SetStatusText failed once due to exception: ", e);
            }
        }

        protected void OnSetProgressBar(double percentProgress)
        {
            try
            {
                // Values outside the range above 0 to 100 are dropped without logging, including
                // the -1 that SendFiles passes after a failed upload.
                if (percentProgress > 0 && percentProgress <= 100)
                {
                    PrivitixLogger.Debug(nameof(TCPManagerBase), $"OnSetProgressBar Progress={percentProgress} ");
                    if (SetProgressBar != null)
                    {
                        SetProgressBar(percentProgress);
                    }
                }
            }
            catch (Exception e)
            {
                PrivitixLogger.Exception(nameof(TCPManagerBase), "SetProgressBar failed once due to exception: ", e);
            }
        }

        /// <summary>
        /// Probes whether the module exposes the update state attribute by reading it and
        /// discarding the value. An exception, a null link or a null updateObj gives false.
        /// </summary>
        protected bool ModuleSupportsTransfer()
        {
            bool test = false;
            try
            {
                if (systemConnect.LEALConnection != null && updateObj.HasValue)
                {
                    systemConnect.LEALConnection.ReadByteAttribute(updateObj.Value, UpdateStateAttribute);
                    test = true;
                }
            }
            catch (Exception)
            {
                test = false;
            }

            return test;
        }

        /// <summary>
        /// Send and apply the firmware updates via tcp and Apply method
        /// </summary>
        /// <param name="firmwares">the updates to be included</param>
        /// <param name="token">cancellation token</param>
        /// <returns></returns>
        public async Task<bool> SendAndApplyUpdates(PrivitixFirmware[] firmwares, CancellationToken token)
        {
            // Checked before UpdateAttributesExist, because that method uses the link without a
            // null check of its own.
            if (systemConnect.LEALConnection == null)
            {
                LastErrorDescription = "Machine is not connected.";
                PrivitixLogger.Warn(nameof(TCPManagerBase), "SendFile>No connection available, cannot send files!");
                return false;
            }

            if (!UpdateAttributesExist())
            {
                // A missing attribute only produces a status message; LastErrorDescription is left
                // unchanged in this case.
                OnSetStatusText("One or more update attributes is missing.");
                return false;
            }

            try
            {
                if (updateObj == null)
                {
                    LastErrorDescription = "Object to manage update is unavailable.";
                    PrivitixLogger.Warn(nameof(TCPManagerBase), "SendFile>No update object available, cannot send files!");
                    return false;
                }

                try
                {
                    serverAddress = GetServerIPAddress();
                }
                catch (NotSupportedException ex)
                {
                    LastErrorDescription = "Server is unavailable.";
                    PrivitixLogger.Warn(nameof(TCPManagerBase), ex.Message);
                    return false;
                }

                OnSetStatusText("Sending to Server: " + serverAddress);

                var filesToPass = new List<string>();
                // Only entries that are non-null, flagged, present on disk and marked for FTP or
                // HTTP transfer are sent. Other entries are skipped without any message.
                foreach (PrivitixFirmware firmware in firmwares)
                {
                    if (firmware != null && firmware.CheckFlag)
                    {
                        if (File.Exists(firmware.FileName))
                        {
                            if (firmware.FTPTransfer || firmware.HTTPTransfer)
                            {
                                filesToPass.Add(firmware.FileName);
                            }
                        }
                    }
                }

                if (filesToPass.Count == 0)
                {
                    return true; // nothing to do
                }

                // The stages run in order, each only if the previous one succeeded, and
                // LastErrorDescription names the first stage that failed.
                bool result = await SendFiles(filesToPass, token, serverAddress, false);

                if (result)
                {
                    // InstallFiles and SwitchToUpdate are virtual, and the base InstallFiles
                    // always returns true.
                    result = InstallFiles(token);

                    if (result == false)
                    {
                        LastErrorDescription = "Failed to install the update.";
                    }
                }
                else
                {
                    LastErrorDescription = "Failed to transfer file to module.";
                }

                if (result)
                {
                    result = this.SwitchToUpdate(token);

                    if (result == false)
                    {
                        LastErrorDescription = "Failed to switch to the update.";
                    }
                }

                if (result)
                {
                    // Applies the same selection filter again, so only the entries that were sent
                    // lose their flag.
                    foreach (var file in firmwares)
                    {
                        if (file != null && file.CheckFlag && File.Exists(file.FileName))
                        {
                            if (file.FTPTransfer || file.HTTPTransfer)
                            {
                                // clear the check flag now that it is applied.
                                file.CheckFlag = false;

                            }
                        }
                    }
                }
                else if (String.IsNullOrEmpty(LastErrorDescription))
                {
                    // Fills in a message only when none is held yet, and that includes a message
                    // left over from an earlier call.
                    LastErrorDescription = "Failed to switch to updated software";
                }

                // The module's error string is read whether the update succeeded or failed, and it
                // is shown only as status text, not as LastErrorDescription.
                string updateError = this.GetUpdateError();

                if (!String.IsNullOrEmpty(updateError))
                {
                    this.OnSetStatusText("SendFile: Update Error>" + updateError);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any other exception ends the update as failed without setting
                // LastErrorDescription.
                PrivitixLogger.Exception(nameof(TCPManagerBase), "Uploading file(s) failed due to exception: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Send generic binary files to the Arc module
        /// </summary>
        /// <param name="files2Send">list of files to upload</param>
        /// <param name="token">cancellation token</param>
        /// <param name="server">server IP address</param>
        /// <returns>bool indicated success or failure</returns>
        async private Task<bool> SendFiles(List<string> files2Send, CancellationToken token, string server, bool proxyRequired = false)
        {
            try
            {
                // An empty list counts as failure here, but SendAndApplyUpdates already returns
                // true before it would call with no files.
                if (files2Send.Count <= 0)
                {
                    return false;
                }

                if (!ModuleSupportsTransfer())
                {
                    return false;
                }

                // Idle is written first and its result is ignored. Half a second later
                // ReceiveFiles is requested, and only that second write has to succeed.
                SendUpdateCommand(TCPUpdateCommand.Idle);
                Thread.Sleep(500);

                if (!SendUpdateCommand(TCPUpdateCommand.ReceiveFiles))
                {
                    return false;
                }

                OnSetStatusText("Waiting for server to start receiving files...");
                // Because of the post-decrement, the check runs with 60 down to 0, so the wait
                // gives up after 61 half-second sleeps, about 30.5 seconds. This loop does not
                // check the token.
                int _waitTimer = 60;   // max wait
                while (GetUpdateState() != TCPUpdateState.ReceivingFiles)
                {
                    Thread.Sleep(500);
                    if (_waitTimer-- <= 0)
                    {
                        OnSetStatusText("Upload failed: Server not receiving files.");
                        return false;
                    }
                }

                bool uploadCompleted = false;
                try
                {
                    // Exceptions from the derived upload are reported as status lines and then
                    // handled as an incomplete upload.
                    uploadCompleted = await UploadFilesAsync(files2Send, token, server);
                }
                catch (Exception ex)
                {
                    OnSetStatusText("Upload failed: " + ex.Message);
                    if (ex.InnerException != null)
                    {
                        OnSetStatusText("Upload error: " + ex.InnerException.Message);
                    }
                }

                if (!uploadCompleted)
                {
                    OnSetProgressBar(-1);
                    OnSetStatusText("Failed to Upload File.  Cannot continue Installation");
                    // Puts the module back to Idle after a failed upload, without checking whether
                    // the write succeeded.
                    SendUpdateCommand(TCPUpdateCommand.Idle);
                    return false;
                }

                OnSetStatusText("File uploaded");
                return true;

            }
            catch (Exception e)
            {
                // Unexpected exceptions are logged and the method returns false without putting
                // the module back to Idle.
                PrivitixLogger.Exception("SendFiles", "Exception: ", e);
            }
            return false;
        }

        /// <summary>
        /// This default reports success without transferring anything; derived classes override it
        /// to move the files to the server.
        /// </summary>
        protected virtual async Task<bool> UploadFilesAsync(List<string> filesToSend, CancellationToken token, string server)
        {
            return await Task.FromResult(true);
        }

        /// <summary>
        /// Sends a command to the Software Update
        /// </summary>
        /// <param name="cmd">the command id</param>
        /// <returns></returns>
        protected bool SendUpdateCommand(TCPUpdateCommand cmd)
        {
            bool commandSent = false;
            try
            {
                if (systemConnect.LEALConnection != null && updateObj.HasValue)
                {
                    try
                    {
                        // The enum value is written as a single byte. A true result means only
                        // that the write did not throw, not that the module acted on it.
                        systemConnect.LEALConnection.WriteByteAttribute(updateObj.Value, UpdateCommandAttribute, (byte)cmd);
                        commandSent = true;
                    }
                    catch (ArcLinkError e)
                    {
                        // ArcLinkError is logged here. Any other exception is swallowed by the
                        // outer catch, and the method also returns false in that case.
                        PrivitixLogger.Error(nameof(TCPManagerBase), "Failed to send update command " + e.Message);
                    }
                }
            }
            catch (Exception)
            {
                // suppress error logging
            }

            return commandSent;
        }


        /// <summary>
        /// Gets the state of the Software Update
        /// </summary>
        /// <returns></returns>
        protected TCPUpdateState GetUpdateState()
        {
            TCPUpdateState state = TCPUpdateState.Unknown;
            try
            {
                if (systemConnect.LEALConnection != null && updateObj.HasValue)
                {
                    try
                    {
                        // The raw byte is cast directly to TCPUpdateState, so a byte outside the
                        // enum's named values comes back as an unnamed value.
                        state = (TCPUpdateState)systemConnect.LEALConnection.ReadByteAttribute(updateObj.Value, UpdateStateAttribute);
                    }
                    catch (ArcLinkError)
                    {
                        state = TCPUpdateState.Unknown;
                    }
                }
            }
            catch (Exception)
            {
                state = TCPUpdateState.Unknown;
            }

            // Every call refreshes the cached state, including failures, which are recorded as
            // Unknown.
            this.currentState = state;
            return state;
        }

        /// <summary>
        /// Gets the status of the Software Update
        /// </summary>
        /// <returns></returns>
        protected int GetUpdateCompletion()
        {
            int completion = 0;
            try
            {
                // Unlike the other helpers, this one also tolerates a null systemConnect. Any
                // failure returns 0.
                if (systemConnect?.LEALConnection != null && updateObj.HasValue)
                {
                    try
                    {
                        completion = systemConnect.LEALConnection.ReadByteAttribute(updateObj.Value, UpdateCompletionAttribute);
                    }
                    catch (ArcLinkError)
                    {
                        // suppress error logging
                    }
                }
            }
            catch (Exception)
            {
            }

            return completion;
        }

        /// <summary>
        /// Gets the error of the Software Update
        /// </summary>
        /// <returns></returns>
        protected string GetUpdateError()
        {
            // Returns an empty string when nothing could be read, and SendAndApplyUpdates treats
            // that as no error.
            string completion = "";
            try
            {
                if (systemConnect.LEALConnection != null && updateObj.HasValue)
                {
                    try
                    {
                        completion = systemConnect.LEALConnection.ReadStringAttribute(updateObj.Value, UpdateErrorAttribute);
                    }
                    catch (ArcLinkError)
                    {
                        // suppress error logging
                    }
                }
            }
            catch (Exception)
            {
            }

            return completion;
        }

        /// <summary>
        /// Install the files received from the upload
        /// </summary>
        /// <returns>bool indicating success or failure</returns>
        protected virtual bool InstallFiles(CancellationToken token)
        {
            return true;    // this is just a placeholder for derived classes
        }

        /// <summary>
        /// Switch the target to run the updated software
        /// </summary>
        /// <param name="token">cancellation token</param>
        /// <returns>bool indicate success or failure</returns>
        protected virtual bool SwitchToUpdate(CancellationToken token)
        {
            // Counts rounds that ended with a lost connection or used up all 50 remap checks. The
            // wait gives up after three such rounds.
            int connectFailures = 0;
            bool remapped = false;
            // Stays null if the link is down at the start, and then the module-count comparison
            // below is skipped.
            int? moduleCount = null;

            // Used to stop the background progress task started below once the reconnect wait
            // returns.
            CancellationTokenSource cancelProgress = new CancellationTokenSource();

            if (BypassRestart)
            {
                OnSetProgressBar(100);
                return true;
            }

            try
            {
                OnSetStatusText("Switching to Update");
                // If the link is down on entry, no switch command is sent and the method goes
                // straight to waiting for the disconnect and reconnect.
                if (systemConnect.LEALConnection.Connected)
                {
                    // Number of modules before the reset. After remapping, the same count must be
                    // seen before success is declared.
                    moduleCount = systemConnect.GetNumberOfModules();
                    if (!SendUpdateCommand(TCPUpdateCommand.SwitchToUpdate))
                    {
                        PrivitixLogger.Info(nameof(TCPManagerBase), "Failed to switch to update");
                        return false;
                    }
                }

                currentState = TCPUpdateState.SwitchingToUpdate;

                // Capped at 90, which is the level the background progress task below climbs to.
                OnSetProgressBar(Math.Min(TotalProgress, 90));
                OnSetStatusText("Resetting system");

                // It may take awhile before the connection is dropped...
                Thread.Sleep(1000);

                OnSetStatusText("Wait for system disconnect.");

                // This loop has no time limit of its own; only cancellation ends it before the
                // link drops.
                while (systemConnect.LEALConnection.Connected)
                {
                    if (token.IsCancellationRequested)
                    {
                        return false;   // aborting install/update!
                    }

                    Thread.Sleep(1000);
                }

                OnSetStatusText("Wait for system reconnect.");

                // asynchroneously keep the progress bar moving
                Task.Run(() => this.UpdateProgress(cancelProgress.Token, 90, 1, 2000));
                // The task raises TotalProgress by 1 every 2 seconds up to 90, so this 20-second
                // sleep alone moves it about 10 points. The task keeps running until Cancel is
                // called after the reconnect wait.
                Thread.Sleep(20000); // force the task to initialize and then update waiting for reconnect

                // First wait for system to come back online
                systemConnect.WaitForSystemToReconnect(token, 120);
                // Stops the progress task, which exits after finishing its current 2-second sleep.
                cancelProgress.Cancel();

                // Each outer round first resets a dropped link, then makes up to 50 remap checks.
                // Success breaks out of the loop, and after three failed rounds the method gives
                // up with remapped still false.
                while (connectFailures < 3)
                {
                    if (!systemConnect.LEALConnection.Connected)
                    {
                        OnSetStatusText("Resetting connection.");
                        try
                        {
                            systemConnect.ResetConnection();
                            Thread.Sleep(5000);
                        }
                        catch { }
                    }
                    
                    OnSetStatusText("Updates complete. Waiting for system to reboot/remap");

                    int retries;
                    for (retries = 0; retries < 50; ++retries)
                    {
                        if (token.IsCancellationRequested)
                        {
                            return false;
                        }

                        // Each check with timeout 10 runs at most 12 passes. Adding the one-second
                        // sleep below, 50 retries can take roughly 11 minutes.
                        if (SystemIsMapped(token, 10))
                        {
                            // Without a count from before the switch, any successful mapping is
                            // accepted. Otherwise the mapped count must match, and a mismatch
                            // means the checks continue.
                            if (moduleCount == null)
                            {
                                remapped = true;
                                break;
                            }
                            else if (moduleCount == systemConnect.GetNumberOfModules())
                            {
                                OnSetStatusText($"{moduleCount} modules are mapped.");
                                remapped = true;
                                break;
                            }
                        }

                        // A lost link ends the round early and counts as a failure, so the next
                        // round resets the connection.
                        if (systemConnect.LEALConnection == null || !systemConnect.LEALConnection.Connected)
                        {
                            ++connectFailures;
                            break;
                        }

                        // The post-increment raises TotalProgress by one per retry while the
                        // displayed value stays at 99 or below; the setter stops TotalProgress
                        // itself at 100.
                        OnSetProgressBar(Math.Min(TotalProgress++, 99));
                        Thread.Sleep(1000);
                    }
                    if (remapped)
                        break;
                    // A round that used all 50 checks without remapping or losing the link also
                    // counts as a failure.
                    if (retries >= 50)
                        ++connectFailures;
                }

                // Progress is reported as 100 even when remapping failed; the return value carries
                // the real outcome.
                OnSetProgressBar(100);
            }
            catch (Exception e)
            {
                // Exceptions are logged, and the method returns whatever remapped held at that
                // point, which is false unless remapping had already succeeded.
                PrivitixLogger.Exception("HTTP/FTP Send", "SwitchToUpdate exception: ", e);
            }

            return remapped;
        }

        /// <summary>
        /// Waits a fixed 100 one-second steps without checking the connection or any token, and
        /// raises progress by one per step, displaying at most 95.
        /// </summary>
        protected virtual void WaitForApplyUpdateAndReset()
        {
            OnSetStatusText("Wait for system reconnect.");

            for (int maxWait = 100, timeExpired = 0; timeExpired < maxWait; ++timeExpired)
            {
                OnSetProgressBar(Math.Min(TotalProgress++, 95));

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Runs until the token is cancelled. Each step adds step and caps the result at
        /// endProgress, so a value already above it is pulled down: with TotalProgress 95 and
        /// endProgress 90, the first step sets 90.
        /// </summary>
        protected void UpdateProgress(CancellationToken token, int endProgress = 100, int step = 1, int msStepWait = 1000)
        {
            while (!token.IsCancellationRequested)
            {
                TotalProgress = Math.Min(endProgress, TotalProgress + step);
                OnSetProgressBar(TotalProgress);
                Thread.Sleep(msStepWait);
            }
        }

        /// <summary>
        /// Wait for the Arc Module to finish applying the software and reset
        /// </summary>
        protected virtual void WaitForReconnect()
        {
            OnSetStatusText("Wait for system reconnect.");


            // Polls once per second for up to 120 passes. On timeout it returns without any
            // further status message.
            int timeOut = 120;
            int startProgress = TotalProgress;
            // The per-pass step is the starting progress divided by 120. Starting at 60 gives 0.5
            // per pass, so pass 40 sets TotalProgress to 80; the displayed value is capped at 95.
            float stepProgress = TotalProgress / (float)timeOut;
            for (int i = 0; i < timeOut; ++i)
            {
                TotalProgress = startProgress + (int)(stepProgress * i);
                OnSetProgressBar(Math.Min(TotalProgress, 95));

                // Requires LEALConnection to be non-null.
                if (systemConnect.LEALConnection.Connected)
                {
                    OnSetStatusText("System connected!");
                    OnSetProgressBar(100);
                    Thread.Sleep(1000);
                    return;
                }

                Thread.Sleep(1000); // note we overshoot timeout by 1s
            }
        }

        /// <summary>
        /// Check if the OLH/NArc Module supports the update mechanism
        /// </summary>
        /// <returns></returns>
        protected bool UpdateAttributesExist()
        {
            // Requires a non-null LEALConnection, which SendAndApplyUpdates checks first. The
            // command, completion, error and state attributes must all exist on the update object.
            if (updateObj == null)
            {
                return false;
            }

            if (!systemConnect.LEALConnection.AttributeExists(updateObj.Value, UpdateCommandAttribute))
            {
                return false;
            }
            if (!systemConnect.LEALConnection.AttributeExists(updateObj.Value, UpdateCompletionAttribute))
            {
                return false;
            }
            if (!systemConnect.LEALConnection.AttributeExists(updateObj.Value, UpdateErrorAttribute))
            {
                return false;
            }
            if (!systemConnect.LEALConnection.AttributeExists(updateObj.Value, UpdateStateAttribute))
            {
                return false;
            }

            return true;
        }
        #endregion Other Methods
    }



    /// <summary>
    /// Small base for view models: NotifyPropertyChanged raises PropertyChanged with the given
    /// name, but only when there are subscribers.
    /// </summary>
    public class UpdaterBaseModel : System.ComponentModel.INotifyPropertyChanged
    {
        #region INotifyPropertyChanged
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        #endregion INotifyPropertyChanged
    }

    /// <summary>
    /// Exposes the logger's log and report file locations and contents, together with the module
    /// updater it was created with.
    /// </summary>
    public class UpdaterMiscModel
    {
        public ModuleUpdaterModel ModuleUpdater { get; private set; }

        public string LogFileName()
        {
            return PrivitixLogger.LogFileName();
        }
        public string RptFileName()
        {
            return PrivitixLogger.ReportFilePath;
        }

        /// <summary>
        /// Returns an empty string when the path is unset or the file does not exist; otherwise it
        /// reads the whole file into memory.
        /// </summary>
        public string LogFileContent()
        {
            var path = PrivitixLogger.LogFileName();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return string.Empty;

            return File.ReadAllText(path);
        }

        /// <summary>
        /// Follows the same pattern as LogFileContent, but for the report file.
        /// </summary>
        public string RptFileContent()
        {
            var path = PrivitixLogger.ReportFilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return string.Empty;

            return File.ReadAllText(path);
        }


        public UpdaterMiscModel(ModuleUpdaterModel moduleUpdater)
        {
            ModuleUpdater = moduleUpdater;
        }

        public void Close()
        {
        }
    }

}
