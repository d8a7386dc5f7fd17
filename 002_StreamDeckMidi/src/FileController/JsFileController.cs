using BarRaider.SdTools;
using StreamDeckLogger;
using System;
using System.IO;
using System.IO.Compression;

namespace StreamDeck_Midi.FileController
{
    internal static class JsFileController
    {
        public static string SourcePath => Path.Combine(Tools.PluginPath, "Extras", "JS");
        public static string DestinationPath => Path.Combine(Tools.TorreNiaPath, "JS");

        /*
         *  Public functions
         */
        public static string PrepareVSCode()
        {
            return CopyToDocuments2();
        }

        /// <summary>
        /// Extracts the bundled JS.zip into the user's JS folder and overwrites existing files.
        /// Returns a message for the user instead of throwing. The error message contains
        /// "&lt;br/&gt;", so it is expected to be shown as HTML.
        /// </summary>
        public static string CopyToDocuments2()
        {
            try
            {
                // Check if the source zip exists
                string zipPath = Path.Combine(Tools.PluginPath, "Extras", "JS", "JS.zip");
                if (!File.Exists(zipPath))
                {
                    if (MyLogger.ShouldILog)
                    {
                        MyLogger.Log(TracingLevel.WARN, $"JsFileController:CopyToDocuments2 [Source zip not found: '{zipPath}']");
                    }
                    return "JS.zip not found.";
                }

                // Check if the destination folder exists, create if not
                if (!Directory.Exists(DestinationPath))
                {
                    // Only the parent folder is created here, because ExtractToDirectory creates
                    // the destination folder itself.
                    Directory.CreateDirectory(Tools.TorreNiaPath);
                }

                ZipFile.ExtractToDirectory(zipPath, DestinationPath, overwriteFiles: true);

                if (MyLogger.ShouldILog)
                {
                    MyLogger.Log(TracingLevel.DEBUG, $"JsFileController:CopyToDocuments2 [Extracted '{zipPath}' to '{DestinationPath}']");
                }
                return "Files installed successfully.";
            }
            catch (Exception ex)
            {
                // This line logs without checking ShouldILog, unlike the other log calls, so
                // exceptions are always recorded.
                MyLogger.Log(TracingLevel.WARN, $"JsFileController:CopyToDocuments2 [Exception: {ex}]");
                return "An error occurred while installing files:<br/>" + ex.Message;
            }
        }
    }
}
