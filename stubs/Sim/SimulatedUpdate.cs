// Stand-in for a welding machine reached through the communication library (LEAL): the simulated machine's
// network update objects. FTP uploads land in the machine's ftpRoot folder (served by pyftpdlib, stubs/run-ftp.sh);
// HTTP uploads are received by an HttpListener on http://<address>:<httpPort>/upload. An update object's command
// attribute drives its state; InstallUpdate installs what was received, SwitchToUpdate restarts the machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using LEAL.ArcLink;

namespace LEAL.Support
{
    public sealed partial class SimulatedMachine
    {
        private const int Idle = 0, ReceiveFiles = 1, InstallUpdate = 2, SwitchToUpdate = 3;

        private HttpListener http;
        private byte[] httpUpload;

        /// <summary>The command attribute's object takes the matching state; install and switch act on the machine.</summary>
        private void UpdateCommand(SimObject obj, int commandAttribute, int command)
        {
            Set(obj, commandAttribute - 1, command.ToString(), PropertyType.PT_UCHAR);
            if (command == Idle || command == InstallUpdate)
            {
                Set(obj, commandAttribute + 1, "0", PropertyType.PT_UCHAR);
                Set(obj, commandAttribute + 2, string.Empty, PropertyType.PT_STRING);
            }
            if (command == InstallUpdate)
            {
                var received = new List<KeyValuePair<string, byte[]>>();
                if (commandAttribute == UpdateCommandAttributes[0])
                {
                    foreach (string file in ftpRoot != null && Directory.Exists(ftpRoot) ? Directory.GetFiles(ftpRoot) : new string[0])
                    {
                        received.Add(new KeyValuePair<string, byte[]>(file, File.ReadAllBytes(file)));
                        File.Delete(file);
                    }
                }
                else if (httpUpload != null)
                {
                    received.Add(new KeyValuePair<string, byte[]>(null, httpUpload));
                    httpUpload = null;
                }
                if (received.Count == 0)
                {
                    Set(obj, commandAttribute + 2, "No update files received", PropertyType.PT_STRING);
                }
                foreach (KeyValuePair<string, byte[]> file in received)
                {
                    // A package updates the module's main software.
                    Install(obj.ModuleId, (int)FirmwareFileType.Main, file.Value, file.Key);
                }
            }
            else if (command == SwitchToUpdate)
            {
                GoOffline();
                pendingAfterReboot = true;
            }
        }

        private void ResetUpdateObject(SimObject obj, int commandAttribute)
        {
            Set(obj, commandAttribute - 1, Idle.ToString(), PropertyType.PT_UCHAR);
            Set(obj, commandAttribute + 1, "0", PropertyType.PT_UCHAR);
        }

        /// <summary>Opens the machine's HTTP upload endpoint (once per process).</summary>
        internal void StartHttp()
        {
            lock (loadLock)
            {
                if (http != null || httpPort == 0)
                {
                    return;
                }
                http = new HttpListener();
                http.Prefixes.Add($"http://{info.Address}:{httpPort}/");
                try
                {
                    http.Start();
                }
                catch (Exception)
                {
                    return;     // the port is taken: this machine offers no HTTP upload
                }
            }
            new Thread(ServeHttp) { IsBackground = true, Name = "Simulated machine HTTP" }.Start();
        }

        private void ServeHttp()
        {
            HttpListener listener = http;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                int status = 404;
                if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/upload")
                {
                    byte[] body;
                    using (var buffer = new MemoryStream())
                    {
                        context.Request.InputStream.CopyTo(buffer);
                        body = buffer.ToArray();
                    }
                    byte[] file = FilePart(body, context.Request.ContentType);
                    status = file == null ? 400 : 200;
                    if (file != null)
                    {
                        lock (loadLock)
                        {
                            httpUpload = file;
                            SimObject obj = objects.FirstOrDefault(o => o.Attributes.ContainsKey(UpdateCommandAttributes[1]));
                            if (obj != null)
                            {
                                Set(obj, UpdateCommandAttributes[1] - 1, ReceiveFiles.ToString(), PropertyType.PT_UCHAR);
                                Set(obj, UpdateCommandAttributes[1] + 1, "0", PropertyType.PT_UCHAR);
                            }
                        }
                    }
                }
                context.Response.StatusCode = status;
                byte[] answer = Encoding.ASCII.GetBytes(status == 200 ? "OK" : "Bad request");
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        /// <summary>The content of the multipart part named "file".</summary>
        private static byte[] FilePart(byte[] body, string contentType)
        {
            string boundary = contentType?.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("boundary="))?.Substring(9).Trim('"');
            if (boundary == null)
            {
                return null;
            }
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(body);
            foreach (string part in text.Split(new[] { "--" + boundary }, StringSplitOptions.None))
            {
                int headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0 || !part.Substring(0, headerEnd).Contains("name=file") && !part.Substring(0, headerEnd).Contains("name=\"file\""))
                {
                    continue;
                }
                string content = part.Substring(headerEnd + 4);
                content = content.EndsWith("\r\n") ? content.Substring(0, content.Length - 2) : content;
                return Encoding.GetEncoding("ISO-8859-1").GetBytes(content);
            }
            return null;
        }
    }
}
