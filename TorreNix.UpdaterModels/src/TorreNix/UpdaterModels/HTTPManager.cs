/*
 * Uploads update files to a module over HTTP and then triggers installation through attribute
 * commands inherited from TCPManagerBase. The constructor points the base class at this manager's
 * state, command, completion and error attributes and decides whether uploads go through a proxy
 * at the connected address. For each file, UploadFilesAsync posts a multipart form while
 * MonitorUploadProgress polls the completion attribute on a worker thread. The two share the
 * monitorProgress flag, which either side clears to end polling. CheckHttpResponse may set
 * BypassRestart, which InstallFiles checks to skip sending the install command.
 */
using LEAL;
using DraveTec;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace TorreNix.UpdaterModels
{
    public class HTTPManager : TCPManagerBase
    {
        /// <summary>
        /// These four attribute numbers are assigned to the base class's Update*Attribute
        /// properties in the constructor.
        /// </summary>
        private const ushort HTTP_UPDATE_STATE_ATTR = 30592;
        private const ushort HTTP_UPDATE_CMD_ATTR = 30593;
        private const ushort HTTP_UPDATE_COMPLETION_ATTR = 30594;
        private const ushort HTTP_UPDATE_ERROR_ATTR = 30595;
        /// <summary>
        /// True only for Factory access with a model number starting "3D70"; a successful POST then
        /// sets BypassRestart, so InstallFiles returns without sending InstallUpdate.
        /// </summary>
        private bool FactoryTestCode;
        /// <summary>
        /// Shared with the monitor thread. It is set before each POST and cleared by the monitor on
        /// 100% or a drop in completion, by CheckHttpResponse on failure, and after each file.
        /// </summary>
        private bool monitorProgress;
        protected string proxyUrl;
        /// <summary>
        /// Null until the first upload, which sets "8080"; nothing in this class sets another
        /// value.
        /// </summary>
        protected string port;

        /// <summary>
        /// TCP Manager for Uploading and Installing HTTP upgraded files
        /// </summary>
        /// <param name="systemConnect"></param>
        /// <param name="module"></param>
        /// <param name="access"></param>
        /// <param name="proxyRequired"></param>
        public HTTPManager(SystemConnectModel systemConnect, PrivitixUpdaterModule module, TorreNixAccess? access, bool proxyRequired = false)
            : base(systemConnect, module.ModuleId, access)
        {
            UpdateCommandAttribute = HTTP_UPDATE_CMD_ATTR;
            UpdateStateAttribute = HTTP_UPDATE_STATE_ATTR;
            UpdateCompletionAttribute = HTTP_UPDATE_COMPLETION_ATTR;
            UpdateErrorAttribute = HTTP_UPDATE_ERROR_ATTR;
            FactoryTestCode = AppAccess == TorreNixAccess.Factory && module.ModuleModelNumber.StartsWith("3D70");

            // Check ALXT Connections
            proxyUrl = (proxyRequired) ? string.Format("http://" + systemConnect.CurrentConnectAddress + ":80/") : null;
        }

        /// <summary>
        /// GetServerIPAddress
        /// </summary>
        /// <returns></returns>
        protected override string GetServerIPAddress()
        {
            // With a proxy and an updateObj value, the server is the ALXT address the connection
            // resolves for that value.
            var ip = proxyUrl != null && updateObj != null ? systemConnect.GetALXTIPAddress(updateObj.Value).ToString() : systemConnect.CurrentConnectAddress; 
            // Without a proxy, the current connect address is returned; with a proxy but no
            // updateObj, the result is null.
            return (proxyUrl == null) ? systemConnect.CurrentConnectAddress : (updateObj != null) ? ip : null;
        }

        /// <summary>
        /// UploadFilesAsync
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        protected async override Task<bool> UploadFilesAsync(List<string> filesToSend, CancellationToken token, string server)
        {
            // Becomes true once any file's POST finishes without throwing, so an empty list, or
            // cancellation before the first file, returns false.
            var uploadSuccess = false;
            OnSetProgressBar(0);

            foreach (string filename in filesToSend)
            {
                // Check if cancelled request
                if (token.IsCancellationRequested) { break; }
                OnSetStatusText("Connected...Uploading File <" + filename + ">");
                OnSetProgressBar(0);

                // A new client is created for each file and disposed at the end of that file's
                // iteration.
                HttpClient httpClient;
                // Use Proxy
                if (proxyUrl != null)
                {
                    PrivitixLogger.Info("Updating Module", "Upload through proxy: " + proxyUrl);
                    var httpClientHandler = new HttpClientHandler
                    {
                        Proxy = new System.Net.WebProxy(proxyUrl),
                        UseProxy = true,
                    };

                    httpClient = new HttpClient(httpClientHandler, disposeHandler: true);
                }
                else
                {
                    httpClient = new HttpClient();
                }
                if (this.port == null)
                {
                    this.port = "8080";
                }

                // Readfile
                var formData = new MultipartFormDataContent();
                var fileContent = new ByteArrayContent(File.ReadAllBytes(filename));
                // The file part is sent under form field "file" with a multipart/form-data content
                // type.
                fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data");
                formData.Add(fileContent, "file");

                // Get URL
                var url = string.Format("http://" + server + ":" + this.port + "/upload");

                httpClient.Timeout = TimeSpan.FromMinutes(10);
                Thread.Sleep(5000);

                // Reset for every file, so only the last file's successful response decides
                // whether InstallFiles is bypassed.
                BypassRestart = false;
                PrivitixLogger.Info("Updating Module", "HTTP POST");
                // Get Progress Task
                monitorProgress = true;
                // The monitor polls on a thread-pool thread while the POST runs, and WhenAny
                // returns whichever finishes first.
                var progressTask = Task.Run(() => MonitorUploadProgress(token));
                var httpTask = httpClient.PostAsync(url, formData, token);
                var taskResult = await Task.WhenAny(progressTask, httpTask);
                if (taskResult == httpTask)
                {
                    // After a successful POST, awaiting progressTask still blocks until the
                    // monitor sees 100%, a completion drop, an error string or cancellation,
                    // because monitorProgress stays true. A failed POST clears the flag and throws
                    // before that await.
                    await CheckHttpResponse(httpTask);
                    await progressTask;
                }
                else if (taskResult == progressTask)
                {
                    // The monitor ended first, so this waits for the POST; a faulted httpTask
                    // throws here before CheckHttpResponse runs.
                    await httpTask;
                    await CheckHttpResponse(httpTask);
                }
                monitorProgress = false;
                uploadSuccess = true;
                httpClient.Dispose();

            }

            if (token.IsCancellationRequested)
            {
                // On cancellation the module is sent the Idle command, whether the loop stopped
                // early or not.
                SendUpdateCommand(TCPUpdateCommand.Idle);
            }
            PrivitixLogger.Info("Updating Module", "UploadFilesAsync complete");
            return uploadSuccess;
        }

        /// <summary>
        /// CheckHttpResponse
        /// </summary>
        /// <param name="httpTask"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private async Task CheckHttpResponse(Task<HttpResponseMessage> httpTask)
        {
            HttpResponseMessage httpResponse = null;
            try
            {
                PrivitixLogger.Info("Updating Module", "HTTP completed.");
                // The task has already completed, so awaiting it yields the response or rethrows
                // its fault into the catch below.
                httpResponse = await httpTask;
                // Throw exception if Error
                httpResponse.EnsureSuccessStatusCode();
                if (FactoryTestCode)
                {
                    PrivitixLogger.Info("Updating Module", "Bypass restart for factory update.");
                    BypassRestart = true;
                }
            }
            catch (Exception)
            {
                PrivitixLogger.Info("Updating Module", "HTTP failed.");
                // Stops the monitor loop at its next check before the exception propagates to
                // UploadFilesAsync.
                monitorProgress = false;
                throw;

            }
            PrivitixLogger.Info("Updating Module", "HTTP POST success.");

            // The body is read only for logging.
            var respStr = await httpResponse.Content.ReadAsStringAsync();
            PrivitixLogger.Info("Updating Module", "HTTP Upload>" + respStr);
        }

        /// <summary>
        /// MonitorUploadProgress
        /// When HTTP POST in progress call monitor to check for progress/status/error
        /// If no HTTP POST task error, likely due to cancellation
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        private int MonitorUploadProgress(CancellationToken token)
        {
            int completion = 0;
            int prevCompletion = 0;
            // Despite its name, this is the poll interval in milliseconds; the loop sleeps one
            // second before every read.
            int monitorAttempts = 1000;
            bool initProgressCheck = true;
            bool progressRecorded = false;
            PrivitixLogger.Info("Updating Module", "Monitoring progress");
            while (monitorProgress && !token.IsCancellationRequested)
            {
                // Sleep, so uploader has time to start
                Thread.Sleep(monitorAttempts);
                // Get Completion Percentage
                completion = GetUpdateCompletion();
                // Detect first progress report; a first 100 is skipped once, as left over from the previous file
                if (initProgressCheck && completion > 0)
                {
                    PrivitixLogger.Info("Updating Module", $"Initial Progress = {completion}.");
                    initProgressCheck = false;
                    // A first nonzero reading of 100 or more skips the rest of the pass, including
                    // the prevCompletion update. For example, a stale 100 followed by 5 leaves
                    // prevCompletion at 0, so 5 is not treated as a drop.
                    if(completion >= 100)
                    {
                        continue;
                    }
                }
                // Detect progress ==99%, could be updated at end of httppost, but shares state task.
                if (!progressRecorded && completion == 99)
                {
                    PrivitixLogger.Info("Updating Module", $"Progress = {completion}.");
                    progressRecorded = true;
                }
                // If Completion goes down there is likely problem during Upload task
                if (completion < prevCompletion)
                {
                    // For example, readings of 60 then 40 end monitoring without touching
                    // TotalProgress or sending any command.
                    PrivitixLogger.Info("Updating Module", "Stop monitoring progress.");
                    monitorProgress = false;
                    break;
                }
                // Report Progress
                if (completion > 0)
                {
                    // The upload fills the first half of the progress bar: completion 80 gives 40
                    // and 100 gives 50, and Math.Min caps anything above 100 at 50.
                    TotalProgress = Math.Min(50, completion / 2);
                    OnSetProgressBar(TotalProgress);
                }
                // Done when completion= 100
                if (completion == 100)
                {
                    OnSetStatusText("HTTP File Update/Install complete");
                    // The loop ends at its next condition check, after the error check and the
                    // prevCompletion update below.
                    monitorProgress = false;
                }
                // Check For Error
                var error = this.GetUpdateError();
                // Any non-empty error text ends monitoring and sends Idle but leaves
                // monitorProgress true; the upload loop clears it after the POST completes.
                if (!string.IsNullOrEmpty(error))
                {
                    OnSetStatusText("Update Error>" + error);
                    SendUpdateCommand(TCPUpdateCommand.Idle);
                    break;
                }
                prevCompletion = completion;
            }
            PrivitixLogger.Info("Updating Module", $"Monitoring complete, progress ={completion}.");
            return completion;
        }

        /// <summary>
        /// InstallFiles 
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        protected override bool InstallFiles(CancellationToken token)
        {
            // Set by CheckHttpResponse only for factory-test modules after a successful POST.
            if (BypassRestart)
            {
                return true;
            }
            // Wait for Server to Install Updates?
            try
            {
                // Without an LEAL connection, success is reported and no install command is sent.
                if (!systemConnect.LEALConnection.Connected)
                {
                    return true;
                }
                // Send InstallUpdate command to start install
                if (!SendUpdateCommand(TCPUpdateCommand.InstallUpdate))
                {
                    // A failed send only changes the status text; the method still waits five
                    // seconds and returns true.
                    OnSetStatusText("Failed to set command to Install Update");
                }
                OnSetStatusText("Waiting for Server to finish installing updates");
                Thread.Sleep(5000);
                return true;
            }
            catch (Exception e)
            {
                // Exceptions are only logged, and every path through this method returns true.
                PrivitixLogger.Exception("HTTP Install", "InstallFiles exception: ", e);
            }
            return true;
        }
    }
}
