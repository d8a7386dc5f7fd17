using BarRaider.SdTools;
using StreamDeckLogger;
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Collects plugin and Stream Deck logs, hides user names, and uploads them as one zip.
    /// </summary>
    public static class FileStorage
    {
        /// <summary>
        /// Send a zipped log file via HTTP upload to the log server (multipart/form-data, field name 'file')
        /// Read the server response text for failed uploads so it can be displayed in the PI
        /// </summary>
        /// <param name="contextID"></param>
        /// <returns></returns>

        public static async Task<UploadResult> UploadLogFileHttpAsync(string contextID)
        {
            UploadResult uploadResult = new UploadResult();

            string logFilePath = Path.Combine(Tools.PluginPath, $"pluginlog.txt");
            string streamDeckLogPath = Path.Combine(Tools.StreamLogPath, "StreamDeck.log");
            string uploadUrl = "https://torrenia.se/logfiles/upload.php";

            const string xApiKey = "YOUR_API_KEY"; // API key expected by server

            if (!File.Exists(logFilePath))
            {
                uploadResult.Message = "Logfile not found.";
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"FileStorage:UploadLogFile [{contextID} {uploadResult.Message} '{logFilePath}']");
                return uploadResult;
            }

            // Falls back to StreamDeck0.log. If neither exists, only the plugin log is zipped.
            if (!File.Exists(streamDeckLogPath))
            {
                streamDeckLogPath = Path.Combine(Tools.StreamLogPath, "StreamDeck0.log");
                if (!File.Exists(streamDeckLogPath)) { streamDeckLogPath = string.Empty; }
            }

            try
            {
                using (var zipStream = new MemoryStream())
                {
                    // leaveOpen is true so that disposing the archive writes the zip directory but
                    // keeps the MemoryStream readable for the upload.
                    using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
                    {
                        var logEntry = archive.CreateEntry("pluginlog.txt");
                        using (var entryStream = logEntry.Open())
                        using (var writer = new StreamWriter(entryStream))
                        {
                            string logText = await File.ReadAllTextAsync(logFilePath).ConfigureAwait(false);
                            string obscured = ObscureUserID(logText);
                            await writer.WriteAsync(obscured).ConfigureAwait(false);
                            await writer.FlushAsync().ConfigureAwait(false);
                        }

                        if (!string.IsNullOrEmpty(streamDeckLogPath))
                        {
                            var settingsEntry = archive.CreateEntry(Path.GetFileName(streamDeckLogPath));
                            using (var entryStream = settingsEntry.Open())
                            using (var writer = new StreamWriter(entryStream))
                            {
                                // FileShare.ReadWrite lets this read the log while Stream Deck
                                // still has it open for writing.
                                using (var fileStream = new FileStream(streamDeckLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                using (var reader = new StreamReader(fileStream))
                                {
                                    string logText = await reader.ReadToEndAsync().ConfigureAwait(false);
                                    string obscured = ObscureUserID(logText);
                                    await writer.WriteAsync(obscured).ConfigureAwait(false);
                                    await writer.FlushAsync().ConfigureAwait(false);
                                }
                            }
                        }
                    }

                    // This rewinds the stream after the archive is closed. Without it the upload
                    // would send an empty body from the end of the stream.
                    zipStream.Seek(0, SeekOrigin.Begin);

                    using var client = new HttpClient();
                    using var form = new MultipartFormDataContent();
   
                    var zipContent = new StreamContent(zipStream);
                    zipContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                    string zipFileName = uploadResult.ID + ".zip";

                    form.Add(zipContent, "file", zipFileName);
                    form.Add(new StringContent(zipFileName), "filename");

                    client.DefaultRequestHeaders.Add("X-API-KEY", xApiKey); // Basic protection against bots from the start

                    var response = await client.PostAsync(uploadUrl, form).ConfigureAwait(false);

                    // Only 404 is treated as a transport failure. Other error codes fall through
                    // and are judged by the JSON body.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        uploadResult.Message = $"Log file could not be uploaded, {response.StatusCode}";
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"FileStorage:UploadLogFile [{contextID} {uploadResult.Message}]");
                        return uploadResult;
                    }

                    try
                    {
                        string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        using (JsonDocument doc = JsonDocument.Parse(json))
                        {
                            var root = doc.RootElement;
                            // A missing or false "success" means failure. GetBoolean throws if the
                            // value is not a boolean, and the catch below handles that case.
                            bool success = root.TryGetProperty("success", out var successProp) && successProp.GetBoolean();
                            string serverMessage = root.TryGetProperty("message", out var msgProp) ? msgProp.GetString() : null;
                            if (success)
                            {
                                MyLogger.Log(TracingLevel.INFO, $"FileStorage:UploadLogFile [{contextID} Upload successful, ID: '{uploadResult.ID}']");
                                uploadResult.Message = "Upload successful.";
                                uploadResult.Success = true;
                                return uploadResult;
                            }
                            else
                            {
                                uploadResult.Message = serverMessage ?? "Upload failed (server did not return success).";
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"FileStorage:UploadLogFile [{contextID} {uploadResult.Message}]");
                                return uploadResult;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        uploadResult.Message = "Failed to parse server response";
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"FileStorage:UploadLogFile [{contextID} Exception: {ex}]");
                        return uploadResult;
                    }
                }
            }
            catch (Exception ex)
            {
                uploadResult.Message = $"Log file could not be uploaded," + (ex.InnerException?.Message ?? ex.Message) + " ";
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"FileStorage:UploadLogFile [{contextID} Exception: {ex}]");
                return uploadResult;
            }
        }

        // Obscure the user name in the log file text for privacy
        private static string ObscureUserID(string text)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text)) return text;

                // Replace path strings like "C:\Users\{user}\" with "C:\Users\***\"
                if (text.Contains("C:\\Users\\", StringComparison.OrdinalIgnoreCase))
                {
                    int idx = text.IndexOf("C:\\Users\\", StringComparison.OrdinalIgnoreCase);
                    int start = idx + "C:\\Users\\".Length;
                    int next = text.IndexOf("\\", start, StringComparison.OrdinalIgnoreCase);
                    // next > start skips an empty name, such as "Users\\", and also the case where
                    // no closing separator exists, where next is -1.
                    if (next > start)
                    {
                        // The replaced text includes the separators on both sides, "\bob\", so
                        // that a shorter match inside another word is less likely.
                        string original = text.Substring(start - 1, next - (start - 1) + 1);
                        text = text.Replace(original, "\\***\\");
                    }
                }

                // Replace forward-slash paths like "C:/Users/{user}/" with "C:/Users/***/"
                if (text.Contains("C:/Users/", StringComparison.OrdinalIgnoreCase))
                {
                    int idx = text.IndexOf("C:/Users/", StringComparison.OrdinalIgnoreCase);
                    int start = idx + "C:/Users/".Length;
                    int next = text.IndexOf("/", start, StringComparison.OrdinalIgnoreCase);
                    if (next > start)
                    {
                        string original = text.Substring(start - 1, next - (start - 1) + 1);
                        text = text.Replace(original, "/***/");
                    }
                }

                // Replace UNIX-style paths "/Users/{user}/" with "/Users/***/"
                if (text.Contains("/Users/", StringComparison.OrdinalIgnoreCase))
                {
                    int idx = text.IndexOf("/Users/", StringComparison.OrdinalIgnoreCase);
                    int start = idx + "/Users/".Length;
                    int next = text.IndexOf("/", start, StringComparison.OrdinalIgnoreCase);
                    if (next > start)
                    {
                        string original = text.Substring(start - 1, next - (start - 1) + 1);
                        text = text.Replace(original, "/***/");
                    }
                }

                // Also handle paths without drive letter like "\Users\{user}\" -> "\Users\***\"
                if (text.Contains("\\Users\\", StringComparison.OrdinalIgnoreCase))
                {
                    int idx = text.IndexOf("\\Users\\", StringComparison.OrdinalIgnoreCase);
                    int start = idx + "\\Users\\".Length;
                    int next = text.IndexOf("\\", start, StringComparison.OrdinalIgnoreCase);
                    if (next > start)
                    {
                        string original = text.Substring(start - 1, next - (start - 1) + 1);
                        text = text.Replace(original, "\\***\\");
                    }
                }
            }
            catch
            {
                // On any failure, fall back to original text to avoid breaking uploads
            }

            return text;
        }

        /// <summary>
        /// Upload the log file in a zipped format to the log server and update the UI on the PI
        /// Use a 'waiting..' animation in the log ID field to indicate busy state
        /// </summary>
        static internal async Task UploadLogFileAsync(string contextID, ILogSettings settings, Func<Task> sendToPI, Func<Task> saveGlobalSettings)
        {
            try
            {
                string snurr = "<img src=\"../Images/VZvw.gif\" style=\"width:20px; height:20px;margin-bottom:-5px; margin-left:10px;\" />";
                string t = $"&nbsp;Uploading log file, please wait...";

                settings.LogID = "<span class='ts-highlight2'>" + snurr + t + "</span>";
                await sendToPI();

                // Add feedback to PI (which dots are added in background until upload is complete)
                var cts = new System.Threading.CancellationTokenSource();
                // Appends a dot every 2.5 seconds while the upload runs. Cancellation makes
                // Task.Delay throw, which ends this task. The exception is caught where the
                // task is awaited after the upload.
                var dotTask = Task.Run(async () =>
                {
                    while (!cts.Token.IsCancellationRequested)
                    {
                        await Task.Delay(2500, cts.Token);
                        t = t + ".";
                        settings.LogID = "<span class='ts-highlight2'>" + snurr + t + "</span>";
                        await sendToPI();
                    }
                }, cts.Token);

                UploadResult uploadResult = await FileStorage.UploadLogFileHttpAsync(contextID);

                // The dot task is awaited so that no progress update can reach the PI after
                // the final message below.
                cts.Cancel();
                try { await dotTask; } catch { }

                if (uploadResult.Success)
                {
                    settings.LogID = "<span class='ts-highlight2'>Upload complete, Log ID:</span><br/><span class='ts-highlight4'>" + uploadResult.ID + "</span>";

                    // Update, save and send global settings (to update the PI)
                    GlobalSettings.globalSettings.LogID = uploadResult.ID;
                    // The PI is sent the result before the global settings are saved. A failure in
                    // sendToPI is swallowed by the outer catch, which leaves the ID unsaved.
                    await sendToPI();
                    await saveGlobalSettings();
                }
                else
                {
                    settings.LogID = "<a class='ts-highlight2'>" + uploadResult.Message + "</a>";
                    await sendToPI();
                }
            }
            catch
            {
            }
        }
    }

    public class UploadResult
    {
        public bool Success { get; set; } = false;
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// The ID is a fresh GUID for each result, 36 characters in 8-4-4-4-12 form.
        /// </summary>
        public string ID { get; } = Guid.NewGuid().ToString("D"); //  8-4-4-4-12 characters format
    }
}
