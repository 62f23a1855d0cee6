/*
 * Sends update files to a welding system over FTP and drives their installation through update
 * attributes on a process manager object. The constructor finds the first process manager that
 * answers the update state and completion attributes, and then the Ethernet and WiFi objects
 * sharing its node address. GetServerIPAddress chooses which of those addresses to use,
 * UploadFilesAsync transfers the files, and InstallFiles commands the install and polls the state,
 * completion and error attributes until it finishes, fails or times out. Commands and state reads
 * use the inherited SendUpdateCommand, GetUpdateState, GetUpdateCompletion and GetUpdateError with
 * the attribute ids set in the constructor.
 */
using FluentFTP;
using LEAL;
using LEAL.ArcLink;
using DraveTec;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace TorreNix.UpdaterModels
{
    public class FTPManager : TCPManagerBase
    {

        /// <summary>
        /// The four update attributes are 31744 (state), 31745 (command), 31746 (completion) and
        /// 31747 (error).
        /// </summary>
        private const ushort FTP_UPDATE_STATE_ATTR = (ushort)(31 * 1024); // 31K range attribute
        private const ushort FTP_UPDATE_CMD_ATTR = (ushort)(31 * 1024 + 1);
        private const ushort FTP_UPDATE_COMPLETION_ATTR = (ushort)(31 * 1024 + 2);
        private const ushort FTP_UPDATE_ERROR_ATTR = (ushort)(31 * 1024 + 3);

        /// <summary>
        /// Used for every FTP connection made here, both the probe and the upload.
        /// </summary>
        private const string FTP_USER = "root";
        private const string FTP_PWD = "<FTP_PASSWORD>";

        /// <summary>
        /// Object ids of the Ethernet and WiFi modules on the process manager's node; null when not
        /// found, and both stay null when no process manager is found.
        /// </summary>
        private int? ftpServerEthernetObject = null;
        private int? ftpServerWifiObject = null;

        /// <summary>
        /// Sets the attribute ids the inherited update commands use, then searches the connection's
        /// objects once; the results are fixed for the life of this instance.
        /// </summary>
        public FTPManager(SystemConnectModel systemConnect)
            : base(systemConnect, null, null)
        {
            UpdateCommandAttribute = FTP_UPDATE_CMD_ATTR;
            UpdateStateAttribute = FTP_UPDATE_STATE_ATTR;
            UpdateCompletionAttribute = FTP_UPDATE_COMPLETION_ATTR;
            UpdateErrorAttribute = FTP_UPDATE_ERROR_ATTR;

            updateObj = GetPMObjectForFTP();

            if (updateObj != null)
            {
                ftpServerEthernetObject = GetEthernetObjectForFTP(updateObj);
                ftpServerWifiObject = GetWiFiObjectForFTP(updateObj);
            }
        }

        /// <summary>
        /// Returns an empty string when there is no connection, when ftpObj is -1, or when reading
        /// the attribute throws.
        /// </summary>
        private string GetFTPServerAddress(int ftpObj)
        {
            string ftpServerIP = string.Empty;
            try
            {
                if (systemConnect.LEALConnection != null && ftpObj != -1)
                {
                    // Get the IP address from the server and compare to the LEAL Connection IP address
                    var serverIP = new IPAddress(BitConverter.GetBytes(
                        (IPAddress.NetworkToHostOrder((int)systemConnect.LEALConnection.ReadLongAttribute(ftpObj, Attributes.Ethernet.IPAddress)))));
                    ftpServerIP = serverIP.ToString();
                }

            }
            catch (Exception ex)
            {
            }

            return ftpServerIP;
        }

        /// <summary>
        /// The attribute value is put in network byte order and turned into bytes, so its most
        /// significant byte becomes the first octet, for example 0xC0A80001 giving 192.168.0.1.
        /// When the system is already reached through one of the two addresses, that address is
        /// used directly; otherwise the Ethernet address and then the WiFi address are probed by
        /// FTP. It throws when neither object exists or neither probe connects.
        /// </summary>
        protected override string GetServerIPAddress()
        {
            if (ftpServerEthernetObject == null && ftpServerWifiObject == null)
                throw new NotSupportedException("Could not locate Ethernet or WiFi FTP server. Cannot send FTP Files");

            string ethernetIP = String.Empty;
            if (ftpServerEthernetObject != null)
            {
                // Get the IP address from the server and compare to the LEAL Connection IP address
                var serverIP = new IPAddress(BitConverter.GetBytes(
                    (IPAddress.NetworkToHostOrder((int)systemConnect.LEALConnection.ReadLongAttribute((int)ftpServerEthernetObject, Attributes.Ethernet.IPAddress)))));
                ethernetIP = serverIP.ToString();
            }

            string wifiIP = String.Empty;
            if (ftpServerWifiObject != null)
            {
                // Get the IP address from the server and compare to the LEAL Connection IP address
                var serverIP = new IPAddress(BitConverter.GetBytes(
                    (IPAddress.NetworkToHostOrder((int)systemConnect.LEALConnection.ReadLongAttribute((int)ftpServerWifiObject, Attributes.Wifi.IPAddress)))));
                wifiIP = serverIP.ToString();
            }

            // System Ethernet Connection, no need to attemp to set the server Ethernet & WiFi if the systems is connected by Ethernet
            if (systemConnect.LEALConnection.Address == ethernetIP ||
                systemConnect.LEALConnection.Address == wifiIP)
            {
                // The LEAL connection already runs over one of these addresses, so it is returned
                // without an FTP probe.
                return systemConnect.LEALConnection.Address;
            }

            // someone already started FTP server, so IP is already set
            if (IsFTPServerConnected(ethernetIP))
            {
                return ethernetIP;
            }
            else if (IsFTPServerConnected(wifiIP))
            {
                return wifiIP;
            }

            throw new NotSupportedException("FTP Server not found. Cannot send File(s)");
        }

        /// <summary>
        /// Switches the server to Idle, then to ReceiveFiles, waits for the ReceivingFiles state,
        /// tries an FTP login with a 3 second connect timeout, and sets the server back to Idle.
        /// Any exception, or a failed ReceiveFiles command, yields false.
        /// </summary>
        private bool IsFTPServerConnected(string ipAddress)
        {
            bool connected = false;
            try
            {
                SendUpdateCommand(TCPUpdateCommand.Idle);
                System.Threading.Thread.Sleep(500);

                if (!SendUpdateCommand(TCPUpdateCommand.ReceiveFiles))
                {
                    return false;
                }

                // Up to five further polls 500 ms apart, about 2.5 seconds, after which the FTP
                // connection is attempted whatever the state.
                var retryCount = 5;
                while (GetUpdateState() != TCPUpdateState.ReceivingFiles && retryCount-- > 0)
                {
                    System.Threading.Thread.Sleep(500);
                }

                using (FtpClient ftp = new FtpClient(ipAddress, FTP_USER, FTP_PWD))
                {
                    ftp.ConnectTimeout = 3000;
                    ftp.Connect();

                    connected = ftp.IsConnected;
                }

                SendUpdateCommand(TCPUpdateCommand.Idle);
            }
            catch (Exception ex)
            {
            }

            return connected;
        }

        /// <summary>
        /// Uploads each file under its bare file name, overwriting any file of that name on the
        /// server, and stops between files when the token is cancelled. The result stays false for
        /// an empty list and becomes false for good once any upload fails.
        /// </summary>
        protected override async Task<bool> UploadFilesAsync(List<string> filesToSend, CancellationToken token, string server)
        {
            bool result = false;
            bool anyFailed = false;

            using (FtpClient ftp = new FtpClient(server, FTP_USER, FTP_PWD))
            {
                await ftp.ConnectAsync(token);

                OnSetProgressBar(0);
                ftp.UploadDataType = FtpDataType.Binary;

                // A failed PASV command switches the server to Idle before the exception leaves
                // the method.
                var r = await ftp.ExecuteAsync("PASV", token);
                if (!r.Success)
                {
                    SendUpdateCommand(TCPUpdateCommand.Idle);
                    throw new FtpCommandException(r);
                }

                foreach (var file in filesToSend)
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    OnSetStatusText("Connected...Uploading File <" + file + ">");
                    TotalProgress = 0;
                    OnSetProgressBar(TotalProgress);
                    int totalCount = 0;

                    var progress = new Progress<FtpProgress>(p =>
                    {
                        if (!ftp.IsConnected)
                        {
                            OnSetStatusText("FTP connection lost");
                        }

                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        if (p.Progress == 100.0)
                        {
                            OnSetStatusText("Upload complete");
                        }
                        else
                        {
                            // Upload progress fills only the first half of the bar; for example
                            // 73.4 percent becomes 73 / 2 = 36.
                            TotalProgress = Math.Min(50, (int)p.Progress / 2);
                            OnSetProgressBar(TotalProgress);

                            // Status text is updated on the 10th progress report and on every
                            // 1200th after that, to limit text updates.
                            if ((++totalCount) % 1200 == 0 || totalCount == 10)
                            {
                                OnSetStatusText("Uploading..." + p.TransferredBytes + " bytes transferred, ETA: [" + p.ETA + "]");
                            }
                        }
                    }
                    );

                    if (token.IsCancellationRequested)
                    {
                        break;
                    }

                    string fw = Path.GetFileName(file);
                    var ftpstatus = await ftp.UploadFileAsync(file, fw, FtpRemoteExists.Overwrite, false, progress: progress, token: token);

                    // anyFailed never goes back to false, so one failed file makes the whole
                    // upload fail.
                    anyFailed |= (ftpstatus != FtpStatus.Success);
                    result = !anyFailed;
                }

                if (token.IsCancellationRequested)
                {
                    SendUpdateCommand(TCPUpdateCommand.Idle);
                }
            }

            return result;
        }

        /// <summary>
        /// Reconnects once if the LEAL connection dropped, sends InstallUpdate, and then polls
        /// about once a second while the state is InstallingUpdate or Unknown. Completion is added
        /// to the progress at a quarter scale, so 40 percent on top of 50 shows 60, and the bar is
        /// capped at 90. Cancellation, an error string or a timeout set the server to Idle and
        /// return false, and exceptions are logged and return false.
        /// </summary>
        protected override bool InstallFiles(CancellationToken token)
        {
            int completion = 0;
            int initialProgress = TotalProgress;
            try
            {
                if (!systemConnect.LEALConnection.Connected)
                {
                    OnSetStatusText("Lost LEAL connection, reconnecting");
                    systemConnect.ResetConnection();
                }

                if (systemConnect.LEALConnection.Connected)
                {
                    if (!SendUpdateCommand(TCPUpdateCommand.InstallUpdate))
                    {
                        OnSetStatusText("Failed to Install Update, cannot continue Installation");
                        return false;
                    }
                }
                else
                {
                    OnSetStatusText("No LEAL connection, cannot continue Installation");
                    return false;
                }

                OnSetStatusText("Waiting for Server to finish installing updates");

                Thread.Sleep(1000);

                // Counts only polls where completion reads zero, so the timeout covers about 60
                // seconds without progress rather than the whole install.
                int updateWaitTimer = 60;  // 60 * 1000ms = 1 min timeout
                TCPUpdateState fwState = GetUpdateState();

                while (fwState == TCPUpdateState.InstallingUpdate ||
                       fwState == TCPUpdateState.Unknown)
                {
                    if (token.IsCancellationRequested)
                    {
                        SendUpdateCommand(TCPUpdateCommand.Idle);
                        return false;
                    }

                    completion = GetUpdateCompletion();
                    if (completion == 0) updateWaitTimer--;
                    if (updateWaitTimer <= 0)
                    {
                        OnSetStatusText("Timeout waiting for Update completion. Failed to Install files.");
                        SendUpdateCommand(TCPUpdateCommand.Idle);
                        return false;
                    }

                    TotalProgress = initialProgress + (completion / 4);
                    OnSetProgressBar(Math.Min(TotalProgress, 90));

                    if (completion == 100)
                    {
                        OnSetStatusText("Installation of files complete");
                        break;
                    }

                    var errStatus = GetUpdateError();
                    if (!string.IsNullOrEmpty(errStatus))
                    {
                        OnSetStatusText("Update Error>" + errStatus);
                        SendUpdateCommand(TCPUpdateCommand.Idle);
                        return false;
                    }

                    Thread.Sleep(1000);
                    fwState = GetUpdateState();
                }

                var error = GetUpdateError();
                if (!string.IsNullOrEmpty(error))
                {
                    OnSetStatusText("Update Error>" + error);
                    SendUpdateCommand(TCPUpdateCommand.Idle);
                    return false;
                }

                // True only when the loop ended through the completion-100 break while the state
                // was still InstallingUpdate; leaving the loop because the state changed gives
                // false.
                return fwState == TCPUpdateState.InstallingUpdate;
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("FTP Install", "InstallFiles exception: ", ex);
            }

            return false;
        }

        /// <summary>
        /// Reads each object's class and returns the first process manager, plain or extended, on
        /// which both update attributes can be read; null when none qualifies or the search throws.
        /// </summary>
        private int? GetPMObjectForFTP()
        {
            try
            {
                if (systemConnect.LEALConnection == null)
                {
                    return null;// default to controller 
                }

                int[] objs = systemConnect.LEALConnection.SearchObjects();

                for (var j = 0; j < objs.Length; j++)
                {
                    var objectClass = systemConnect.LEALConnection.ReadShortAttribute(objs[j],
                        LEAL.ArcLink.Attributes.General.OBJ_CLASS, true);
                    if (objectClass == (ushort)ObjectClass.LEAL_OBJECT_PROCESS_MANAGER ||
                        objectClass == (ushort)ObjectClass.LEAL_OBJECT_PROCESS_MANAGER_EXTENDED)
                    {
                        bool supportsFTP = false;
                        try
                        {
                            // Should throw exception if does not support FTP
                            systemConnect.LEALConnection.ReadByteAttribute(objs[j], FTP_UPDATE_STATE_ATTR, true);
                            // A read that throws on either attribute moves the search on to the
                            // next object.
                            systemConnect.LEALConnection.ReadByteAttribute(objs[j], FTP_UPDATE_COMPLETION_ATTR, true);
                            supportsFTP = true;
                        }
                        catch
                        {
                            continue; // Controller does not support FTP
                        }

                        if (supportsFTP)
                        {
                            return objs[j]; // found controller that supports FTP
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return null; // default to controller 
        }

        private int? GetWiFiObjectForFTP(int? ftpPM)
        {
            return GetIOTModuleObject(ftpPM, LEAL.ArcLink.ObjectClass.LEAL_OBJECT_WIFI);
        }

        /// <summary>
        /// Returns the first object of the requested class whose node address equals the process
        /// manager's, or null when there is no process manager, no objects, no match or an
        /// exception.
        /// </summary>
        private int? GetIOTModuleObject(int? ftpPM, ObjectClass classID)
        {
            try
            {
                if (ftpPM == null || systemConnect.LEALConnection == null)
                {
                    return null; // default to controller
                }

                int[] objs = systemConnect.LEALConnection.SearchObjects();

                if (objs == null || objs.Length == 0)
                {
                    return null; // default to controller
                }

                if (ftpPM != null)
                {
                    ushort wcNodeAdr = systemConnect.LEALConnection.ReadShortAttribute((int)ftpPM, LEAL.ArcLink.Attributes.General.NodeAddress, true);

                    // search objects for wifi associated with pm
                    for (int i = 0; i < objs.Length; i++)
                    {
                        ushort objectClass = systemConnect.LEALConnection.ReadShortAttribute(objs[i],
                            LEAL.ArcLink.Attributes.General.OBJ_CLASS, true);
                        ushort nodeAdr = systemConnect.LEALConnection.ReadShortAttribute(objs[i],
                            LEAL.ArcLink.Attributes.General.NodeAddress, true);

                        // Matching on node address ties the module to the same device as the
                        // chosen process manager rather than to any module of that class on the
                        // network.
                        if (objectClass == (ushort)classID && wcNodeAdr == nodeAdr)
                        {
                            return objs[i];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return null; // default to controller
        }

        private int? GetEthernetObjectForFTP(int? ftpPM)
        {
            return GetIOTModuleObject(ftpPM, LEAL.ArcLink.ObjectClass.LEAL_OBJECT_ETHERNET);
        }
    }
}
