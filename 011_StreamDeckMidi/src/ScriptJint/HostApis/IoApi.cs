/*
 * Gives scripts keyboard typing, file launching, clipboard writes and file access for one
 * ScriptEngine, whose context id is passed with each launch. Path and parameter arguments go
 * through folder-variable expansion before they reach the file system or the launcher.
 * requestInput launches a fixed web page whose query string carries up to three URL-encoded parts.
 * File reads catch every error and return an empty string, while file writes let exceptions reach
 * the script.
 */
using System.IO;
using System.Web;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
    internal sealed class IoApi
    {
        private readonly ScriptEngine se;

        public IoApi(ScriptEngine se) => this.se = se;

        public void key(string text)
        {
            KeyboardController.Instance.TypeText(text ?? string.Empty);
        }

        public bool launch(string path, string parameters = "")
            => StreamDeck_Midi.Script.ActionsV2.ActionTools.LaunchFile(
                   Tools.ExpandFolderVariablesLeaveSeparators(path ?? string.Empty),
                   Tools.ExpandFolderVariablesLeaveSeparators(parameters ?? string.Empty),
                   se.ContextId,
                   "IoApi.launch");

        public bool requestInput(string id, string part2Label = "", string part3Label = "")
            => StreamDeck_Midi.Script.ActionsV2.ActionTools.LaunchFile(
                   BuildInputUrl(id, part2Label, part3Label),
                   string.Empty,
                   se.ContextId,
                   "IoApi.input");

        public void saveToClipboard(string text) => TextCopy.ClipboardService.SetText(text ?? string.Empty);

        public void saveFile(string action, string path, string text)
            => SaveFile(action, Tools.ExpandFolderVariablesLeaveSeparators(path ?? string.Empty), text);

        /// <summary>
        /// line counts from 1; null returns the whole file.
        /// </summary>
        public string loadFile(string path, int? line = null)
            => ReadFromFileInternal(Tools.ExpandFolderVariablesLeaveSeparators(path ?? string.Empty), line);

        private static string ReadFromFileInternal(string path, int? line)
        {
            try
            {
                // Surrounding whitespace and double quotes are stripped so a quoted path pasted
                // from elsewhere still resolves.
                path = (path ?? string.Empty).Trim().Trim('"');
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return string.Empty;
                if (line == null) return File.ReadAllText(path);
                // Zero or negative line numbers return empty, and a number past the last line also
                // ends with empty after the loop.
                if (line <= 0) return string.Empty;
                int n = 0;
                foreach (string? l in File.ReadLines(path)) { n++; if (n == line.Value) return l; }
                return string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Only non-empty parts are added, and the separator changes from ? to &amp; after the
        /// first one added; part1 empty, part2 "a b", part3 "c" gives ?part2=a+b&amp;part3=c.
        /// </summary>
        private static string BuildInputUrl(string part1, string part2, string part3)
        {
            const string x = "https://plugin-site.example/streamdeck/midi/SendDeepLink.html";
            string a = string.IsNullOrEmpty(part1) ? "" : "part1=" + HttpUtility.UrlEncode(part1);
            string b = string.IsNullOrEmpty(part2) ? "" : "part2=" + HttpUtility.UrlEncode(part2);
            string c = string.IsNullOrEmpty(part3) ? "" : "part3=" + HttpUtility.UrlEncode(part3);
            string sep = "?";
            if (!string.IsNullOrEmpty(part1)) { a = sep + a; sep = "&"; }
            if (!string.IsNullOrEmpty(part2)) { b = sep + b; sep = "&"; }
            if (!string.IsNullOrEmpty(part3)) { c = sep + c; }
            return x + a + b + c;
        }

        private static void SaveFile(string action, string path, string text)
        {
            action = (action ?? string.Empty).Trim().ToLowerInvariant();
            text ??= string.Empty;
            // Only "a" or "append", in any case and trimmed, appends; any other action, empty
            // included, overwrites the file.
            bool append = action is "a" or "append";
            if (append) File.AppendAllText(path, text);
            else File.WriteAllText(path, text);
        }
    }
}
