using BarRaider.SdTools;
using BarRaider.SdTools.Backend;
using Jint;
using Jint.Native;
using Jint.Runtime;
using Midi;
using NaturalSort.Extension;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Throttler;

namespace StreamDeck_Midi {
    internal class Tools {
        public enum CurveType {
            Fixed = 0,
            Linear,
            Exponential,
            Logarithmic,
            SteepExponential
        }

        public const string Selectfile = "<span class='ts-selectfile'>Click to select a file...</span>";
        private const string Notes = "CDEFGAB";

        public static string DocumentsPath {
            get {
                if (IsWindows) {
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // Outside Windows the folder may be the home folder, so "Documents" is appended
                // unless the name already contains it.
                if (!folder?.ToUpper().Contains("DOCUMENTS") ?? true) {
                    folder = Path.Combine(folder, "Documents");
                }
                return folder;
            }
        }
        /// <summary>
        /// On Windows this is the parent of Documents, used as the target of '~'.
        /// </summary>
        private static string TildePath {
            get {
                if (IsWindows) {
                    string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    folder = folder.Substring(0, folder.LastIndexOf("\\"));
                    return folder;
                }
                return DocumentsPath;
            }
        }

        public static string TorreNiaPath {
            get {
                if (IsWindows) {
                    return Path.Combine(DocumentsPath, "TorreNia");
                }
                return Path.Combine(DocumentsPath, "TorreNia");
            }
        }
        public static string MusicPath {
            get {
                if (IsWindows) {
                    return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
                }
                return Path.Combine(DocumentsPath, "Music");
            }
        }
        public static string PluginPath {
            get {
                string dir = IsMacOS ? AppDomain.CurrentDomain.SetupInformation.ApplicationBase : Environment.CurrentDirectory;

                // Cuts the path just after "sdPlugin" (8 characters) so subfolders of the working
                // directory still give the plugin root.
                int l = dir.IndexOf("sdPlugin");
                if (l > 0) {
                    dir = dir.Substring(0, l + 8);
                }
                return dir;
            }
        }

        public static string StreamLogPath {
            get {
                if (IsWindows) {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elgato", "StreamDeck", "logs");
                }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", "ElgatoStreamDeck");
            }
        }
        public static string MidiStateFilePath {
            get {
                if (IsWindows) {
                    return Path.Combine(TorreNiaPath, @"StreamDeckMidiState.json");
                } else {
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "se.torrenia.midi.sdPlugin", "StreamDeckMidiState.json");
                }
            }
        }

        /// <summary>
        /// Two blank paths count as equal. Relative paths resolve against the current directory,
        /// and the comparison ignores case.
        /// </summary>
        public static bool PathEqual(string path1, string path2) {
            if (string.IsNullOrWhiteSpace(path1) || (string.IsNullOrWhiteSpace(path2))) {
                if (string.IsNullOrWhiteSpace(path1) && string.IsNullOrWhiteSpace(path2)) return true;
                return false;
            }
            string absolutePath1 = Path.GetFullPath(path1);
            string absolutePath2 = Path.GetFullPath(path2);



            return string.Equals(absolutePath1, absolutePath2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps paths that name the user's folders or the plugin install folder onto this machine's
        /// locations, so settings made on another computer still resolve. The first matching rule
        /// wins. Anything unmatched, or any exception, falls through to variable expansion.
        /// </summary>
        public static string ReplaceKnownPaths(string path, bool log = true) {
            string result;
            int i;
            if (string.IsNullOrWhiteSpace(path)) return path;
            try {
                if (path.StartsWith("~")) {
                    if (IsWindows) {
                        result = Path.Combine(TildePath, path.Substring(1));
                        result = Tools.FixSeparators(result);
                        if (result != path) {
                            if (log && StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{result}']");
                        }
                    }
                }
                string upperPath = path.ToUpperInvariant();
                i = upperPath.IndexOf("/TORRENIA/");
                if (i == -1) i = upperPath.IndexOf(@"\TORRENIA\");
                if (i != -1) {
                    // i+1 skips the leading separator, so the "TorreNia/..." tail is re-rooted
                    // under this machine's Documents folder.
                    result = Path.Combine(DocumentsPath, path.Substring(i + 1));
                    // A leading quote is lost once only the tail is kept, so it is put back.
                    if (upperPath.StartsWith("\"")) result = "\"" + result;
                    result = Tools.FixSeparators(result);
                    if (result != path) {
                        if (log && StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{result}']");
                    }
                    return result;
                }
                i = upperPath.IndexOf(@"/DOCUMENTS/");
                if (i == -1) i = upperPath.IndexOf(@"\DOCUMENTS\");
                if (i != -1) {
                    // 11 is the length of "/DOCUMENTS/", so only the part below Documents is kept.
                    result = Path.Combine(DocumentsPath, path.Substring(i + 11));
                    if (upperPath.StartsWith("\"")) result = "\"" + result;
                    result = Tools.FixSeparators(result);
                    if (result != path) {
                        if (log && StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{result}']");
                    }
                    return result;
                }
                i = path.IndexOf("se.torrenia.midi.sdPlugin"); // Someone is using a seemingly absolute path to the install folder that is incorrect
                if (i != -1) {
                    // Trailing separators are trimmed so the Join below does not produce a doubled
                    // separator.
                    result = PluginPath.TrimEnd('\\').TrimEnd('/');
                    if (i + 26 < path.Length)
                        result = Path.Join(result, path.Substring(i + 26));
                    if (upperPath.StartsWith("\"")) result = "\"" + result;
                    result = Tools.FixSeparators(result);
                    if (result != path) {
                        if (log && StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{result}']");
                    }
                    return result;
                }

            } catch (Exception ex) {
                if (log && StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Exception when investigating path '{path}': '{ex}']");
            }

            return ExpandFolderVariables(path);
        }

        /// <summary>
        /// Only paths that ImageThrottler treats as disk paths are touched, so other strings pass
        /// through unchanged. Doubled separators are collapsed, then all separators are converted
        /// to the native one, or to '/' when forced.
        /// </summary>
        public static string FixSeparators(string path, bool forceForwardSlash = false) {
            if (!ImageThrottler.IsHardDiskPath(path)) return path;
            path = path.Replace("//", "/");
            path = path.Replace(@"\\", @"\");
            if (forceForwardSlash) {
                path = path.Replace(@"\", @"/");
            } else {
                if (Path.DirectorySeparatorChar == '\\') path = path.Replace('/', Path.DirectorySeparatorChar);
                if (Path.DirectorySeparatorChar == '/') path = path.Replace('\\', Path.DirectorySeparatorChar);
            }
            return path;
        }

        // Replaces folder variables with the corresponding paths
        public static string ExpandFolderVariables(string path) {
            if (string.IsNullOrWhiteSpace(path)) return path;
            string result = Environment.ExpandEnvironmentVariables(path);
            result = ReplaceString(result, "%torrenia%", TorreNiaPath);
            result = ReplaceString(result, "%music%", MusicPath);
            result = ReplaceString(result, "%documents%", DocumentsPath);
            result = ReplaceString(result, "%plugin%", PluginPath);
            result = FixSeparators(result);
            return result;
        }


        public static string ExpandFolderVariablesLeaveSeparators(string path) {
            if (string.IsNullOrWhiteSpace(path)) return path;
            string result = Environment.ExpandEnvironmentVariables(path);
            result = ReplaceString(result, "%torrenia%", TorreNiaPath);
            result = ReplaceString(result, "%music%", MusicPath);
            result = ReplaceString(result, "%documents%", DocumentsPath);
            result = ReplaceString(result, "%plugin%", PluginPath);
            return result;
        }

        /// <summary>
        /// Rewrites each case variant of the variable to lower case, then substitutes the matches
        /// one at a time. The character after each match decides which separator is emitted. On
        /// Windows, "%Music%/x" becomes "&lt;MusicPath&gt;\x": the foreign '/' is dropped and the
        /// native separator is added.
        /// </summary>
        private static string ReplaceString(string source, string param, string path) {
            string param2 = param.ToLower();
            source = System.Text.RegularExpressions.Regex.Replace(
            source, param, param2, System.Text.RegularExpressions.RegexOptions.IgnoreCase);


            var reg = new System.Text.RegularExpressions.Regex(param2);
            var match = System.Text.RegularExpressions.Regex.Match(source, param2);
            while (match.Success) {
                int i = match.Index + param2.Length;
                // The variable ends the string, so no separator is appended.
                if (i >= source.Length) { // end of line
                    source = reg.Replace(source, path, count: 1);
                } else {
                    char ch = source[i];
                    // Text follows directly with no separator, so one is inserted between the
                    // folder and the text.
                    if (ch != '/' && ch != '\\') {
                        source = reg.Replace(source, path + Path.DirectorySeparatorChar, count: 1);
                    } else {
                        if (ch != Path.DirectorySeparatorChar) {
                            source = source.Remove(i, 1);
                            source = reg.Replace(source, path + Path.DirectorySeparatorChar, count: 1);
                        } else {
                            source = reg.Replace(source, path, count: 1);
                        }
                    }
                }
                // Searches again from the start of the string, because the string changed length
                // after each replacement.
                match = System.Text.RegularExpressions.Regex.Match(source, param2, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            return source;
        }

        public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        public static bool IsMacOS => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        public static string CPU {
            get {
                string processor = string.Empty;
                string os = string.Empty;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) {
                    if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64) {

                        processor = "Apple Silicon (ARM)";
                    } else if (RuntimeInformation.ProcessArchitecture == Architecture.X64) {

                        processor = "Intel X64";
                    } else {
                        processor = $"Unknown ({RuntimeInformation.ProcessArchitecture})";
                    }
                    if (RuntimeInformation.OSArchitecture == Architecture.Arm64) {
                        os = "Apple Silicon (ARM)";
                    } else if (RuntimeInformation.OSArchitecture == Architecture.X64) {
                        os = "Intel X64";
                    } else {
                        os = $"Unknown ({RuntimeInformation.OSArchitecture})";
                    }

                } else {
                    if (RuntimeInformation.ProcessArchitecture == Architecture.X64) {
                        processor = "Intel X64";
                    } else {
                        processor = $"Unknown ({RuntimeInformation.ProcessArchitecture})";
                    }
                    if (RuntimeInformation.OSArchitecture == Architecture.X64) {
                        os = "Intel X64";
                    } else {
                        os = $"Unknown ({RuntimeInformation.OSArchitecture})";
                    }
                }

                return "CPU:" + processor + "/" + os;
            }
        }

        public static string GetHexString(List<byte> message) {
            string s = BitConverter.ToString(message.ToArray()).Replace("-", " ");
            return s;
        }
        public static string GetASCIIString(List<byte> message) {
            return Encoding.ASCII.GetString(message.ToArray());
        }

        /// <summary>
        /// Takes the first number found anywhere in the text and accepts either '.' or ',' as the
        /// decimal mark. Example: "-12,5 dB" gives -12.5. It returns null when no number is found.
        /// </summary>
        public static double? GetDoubleNumber(string value) {
            if (string.IsNullOrWhiteSpace(value)) return null;
            Match match = Regex.Match(value, @"[+-]?[0-9]*[,\.]?[0-9]+");
            if (match.Success) {
                // Both marks are swapped to the current culture's separator, because the TryParse
                // below uses the current culture.
                if (double.TryParse(match.Value.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(",", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), out double number))
                    return number;
            }
            return null;
        }

        public static float GetFloat(string value) {
            if (string.IsNullOrWhiteSpace(value)) return 0;
            try {
                // A comma is accepted as the decimal mark. Parsing is culture-independent, and 0
                // means blank or unparseable.
                string normalized = value.Trim().Replace(',', '.');
                if (float.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out float result))
                    return result;
            } catch { }
            return 0f;
        }

        public static int? GetNullableInt(string value) {
            if (string.IsNullOrWhiteSpace(value)) return null;
            if (int.TryParse(value, out var number))
                return number;
            return null;
        }

        public static int GetInt(string value) {
            if (string.IsNullOrWhiteSpace(value)) return 0;
            if (int.TryParse(value, out var number))
                return number;
            return 0;
        }

        // Returns null if not a boolean
        internal static bool? GetBool(string value) {
            if (string.IsNullOrWhiteSpace(value)) return null;
            if (bool.TryParse(value, out var number))
                return number;
            return null;
        }

        /// <summary>
        /// Accepts on/yes/true/1 and off/no/false/0, case-insensitively. Blank or unrecognised
        /// input gives defaultValue, and a null default counts as true.
        /// </summary>
        internal static bool StrToBool(string value, bool? defaultValue = true) {
            if (!string.IsNullOrWhiteSpace(value)) {

                if (value.Equals("on", StringComparison.CurrentCultureIgnoreCase) || value.Equals("yes", StringComparison.CurrentCultureIgnoreCase) || value.Equals(bool.TrueString, StringComparison.CurrentCultureIgnoreCase) || value.Equals("1")) {
                    return true;
                } else if (value.Equals("off", StringComparison.CurrentCultureIgnoreCase) || value.Equals("no", StringComparison.CurrentCultureIgnoreCase) || value.Equals(bool.FalseString, StringComparison.CurrentCultureIgnoreCase) || value.Equals("0")) {
                    return false;
                } else if (bool.TryParse(value.ToString(), out bool result))
                    return result;
            }
            return defaultValue ?? true;
        }

        internal static bool? StrToBoolOrNull(string value, bool? defaultValue = true) {
            if (!string.IsNullOrWhiteSpace(value)) {

                if (value.Equals("on", StringComparison.CurrentCultureIgnoreCase) || value.Equals("yes", StringComparison.CurrentCultureIgnoreCase) || value.Equals(bool.TrueString, StringComparison.CurrentCultureIgnoreCase) || value.Equals("1")) {
                    return true;
                } else if (value.Equals("off", StringComparison.CurrentCultureIgnoreCase) || value.Equals("no", StringComparison.CurrentCultureIgnoreCase) || value.Equals(bool.FalseString, StringComparison.CurrentCultureIgnoreCase) || value.Equals("0")) {
                    return false;
                } else if (bool.TryParse(value.ToString(), out bool result))
                    return result;
            }
            return defaultValue;
        }

        internal static List<int> GetIntList(string value) {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            // Commas and spaces both separate entries, and entries that do not parse are skipped.
            // The method returns null rather than an empty list.
            List<string> strings = value.Split(", ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
            List<int> ints = new List<int>();
            foreach (string str in strings) {
                if (int.TryParse(str, out int result))
                    ints.Add(result);
            }
            if (ints.Count > 0) return ints;
            return null;
        }

        /// <summary>
        /// A channel window is 16 wide starting at firstChannelNumber. For example, with 1 as the
        /// first channel the range is 1..16.
        /// </summary>
        internal static int LimitToChannelRange(int channel, int firstChannelNumber) {
            if (channel < firstChannelNumber) return firstChannelNumber;
            if (channel > firstChannelNumber + 15) return firstChannelNumber + 15;
            return channel;
        }

        internal static int LimitTo127Range(int midi) {
            if (midi < 0)
                return 0;
            if (midi > 127)
                return 127;
            return midi;
        }

        internal static int LimitToNRPNRange(int midi) {
            if (midi < 0)
                return 0;
            if (midi > 16383)
                return 16383;
            return midi;
        }

        internal static int LimitToIntRange(int midi, int min, int max) {
            // Bounds may be given in either order.
            int mi = Math.Min(min, max);
            int mx = Math.Max(min, max);

            if (midi < mi)
                return mi;
            if (midi > mx)
                return mx;
            return midi;
        }

        // Converts 0-127 to 0-16383
        public static int ConvertToHighRange(int value) {
            if (value < 0 || value > 127) {
                return value; // Return the same value if it's out of range
            }
            int sourceMin = 0;
            int sourceMax = 127;
            int targetMin = 0;
            int targetMax = 16383;
            int mappedValue = ((value - sourceMin) * (targetMax - targetMin) / (sourceMax - sourceMin)) + targetMin;
            return mappedValue;
        }

        // Converts 0-16383 to 0-127
        public static int ConvertToLowRange(int value) {
            if (value < 0)
                return 0;
            if (value > 16383)
                return 127;
            int sourceMin = 0;
            int sourceMax = 16383;
            int targetMin = 0;
            int targetMax = 127;
            int mappedValue = ((value - sourceMin) * (targetMax - targetMin) / (sourceMax - sourceMin)) + targetMin;
            return mappedValue;
        }


        /// <summary>
        /// Line breaks become '¤' so the text fits on one row.
        /// </summary>
        internal static object OnOneRow(string text) {
            if (string.IsNullOrEmpty(text))
                return text;
            return text
                .Replace("\r\n", "¤")
                .Replace("\n", "¤");
        }

        internal static JObject GetImageJson(string image) {
            // The image text is placed inside a single-quoted JSON string, so a quote in it would
            // break parsing.
            return JObject.Parse("{ enabled: true, value: '" + image + "'}");
        }

        /// <summary>
        /// The order is global ports first or last, following the setting. Hardware and internal
        /// ports are left out when only global ports are shown and global ports are in use. Each
        /// group is naturally sorted, so "Port 2" comes before "Port 10".
        /// </summary>
        internal static List<DisplayMidiItem> GetInPortList(bool includeGlobalPorts = true) {
            bool useGlobalPortsAtTop = GlobalSettings.globalSettings.showGlobalPortsAtTop;
            bool showOnlyUsedPorts = GlobalSettings.globalSettings.showOnlyUsedPorts;
            bool showOnlyGlobalPorts = GlobalSettings.globalSettings.showOnlyGlobalPorts && GlobalSettings.AreGlobalPortsUsed();

            List<DisplayMidiItem> result = new();

            List<DisplayMidiItem> midiPorts = MidiController.Instance.GetMidiInPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim(), "", "")).OrderBy(x => x.InternalName, StringComparison.OrdinalIgnoreCase.WithNaturalSort()).ToList();
            List<DisplayMidiItem> internalPorts = MidiController.Instance.GetInternalPorts(GlobalSettings.globalSettings.numberOfInternalPorts ?? 0).Select(x => new DisplayMidiItem(x, "Plugin-Internal Port " + x?.Replace("Plugin-Internal Port ", string.Empty), "", "")).OrderBy(x => x.InternalName, StringComparison.OrdinalIgnoreCase.WithNaturalSort()).ToList();

            if (includeGlobalPorts) {
                List<DisplayMidiItem> globalPorts = GlobalSettings.globalSettings.GetGlobalPorts(showOnlyUsedPorts);
                if (useGlobalPortsAtTop) result.AddRange(globalPorts);
                if (!showOnlyGlobalPorts) {
                    result.AddRange(midiPorts);
                    result.AddRange(internalPorts);
                }
                if (!useGlobalPortsAtTop) result.AddRange(globalPorts);
            } else {
                result.AddRange(midiPorts);
                result.AddRange(internalPorts);
            }
            return result;

        }
        /// <summary>
        /// Builds the port list for a settings screen and returns the effective selected port.
        /// Global ports here are always limited to used ones. A blank selection falls back to the
        /// default input port.
        /// </summary>
        internal static string GetInPortList(out List<DisplayMidiItem> result, string selectedPort, bool insertNoMidiPort) {
            bool useGlobalPortsAtTop = GlobalSettings.globalSettings.showGlobalPortsAtTop;
            bool showOnlyUsedPorts = true;
            bool showOnlyGlobalPorts = GlobalSettings.globalSettings.showOnlyGlobalPorts && GlobalSettings.AreGlobalPortsUsed();
            result = new();

            List<DisplayMidiItem> midiPorts = MidiController.Instance.GetMidiInPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim(), "", "")).OrderBy(x => x.InternalName, StringComparison.OrdinalIgnoreCase.WithNaturalSort()).ToList();
            List<DisplayMidiItem> internalPorts = MidiController.Instance.GetInternalPorts(GlobalSettings.globalSettings.numberOfInternalPorts ?? 0).Select(x => new DisplayMidiItem(x, "Plugin-Internal Port " + x?.Replace("Plugin-Internal Port ", string.Empty), "", "")).OrderBy(x => x.InternalName, StringComparison.OrdinalIgnoreCase.WithNaturalSort()).ToList();
            List<DisplayMidiItem> globalInPorts = GlobalSettings.globalSettings.GetGlobalPorts(showOnlyUsedPorts);


            if (useGlobalPortsAtTop) result.AddRange(globalInPorts);
            if (!showOnlyGlobalPorts) {
                result.AddRange(midiPorts);
                result.AddRange(internalPorts);
            }
            if (!useGlobalPortsAtTop) result.AddRange(globalInPorts);
            if (insertNoMidiPort) result.Add(new DisplayMidiItem(MidiController.NoMidiInput, MidiController.NoMidiInput, "", ""));

            // Get current midi in port
            string port = selectedPort;
            if (string.IsNullOrWhiteSpace(port))
                port = MidiController.MidiInDefaultPort;

            // A saved "no output" sentinel is mapped to its input equivalent so it matches the
            // list entry.
            if (port == MidiController.NoMidiOutput)
                port = MidiController.NoMidiInput;

            // A selected port that is not in the list is put at the top, so the screen can still
            // show the current value.
            if (!result.Where(m => m.InternalName.Trim() == port.Trim()).Any())
                result.Insert(0, GetMissingInPort(port));

            return port;
        }
        /// <summary>
        /// Internal ports are looked up as well as hardware ports. An unknown port keeps its name,
        /// and its display text gets the suffix only when the port is not internal.
        /// </summary>
        internal static DisplayMidiItem GetMissingInPort(string port) {
            List<DisplayMidiItem> midiPorts = MidiController.Instance.GetMidiInPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim(), "", "")).OrderBy(x => x.InternalName, StringComparison.OrdinalIgnoreCase.WithNaturalSort()).ToList();
            DisplayMidiItem missingPort = midiPorts.FirstOrDefault(m => m.InternalName.Trim() == port.Trim());
            if (missingPort != null) return missingPort;

            List<DisplayMidiItem> internalPorts = MidiController.Instance.GetInternalPorts(GlobalSettings.globalSettings.numberOfInternalPorts ?? 0).Select(x => new DisplayMidiItem(x, "Plugin-Internal Port " + x?.Replace("Plugin-Internal Port ", string.Empty), "", "")).OrderBy(x => x.InternalName, StringComparison.OrdinalIgnoreCase.WithNaturalSort()).ToList();
            missingPort = internalPorts.FirstOrDefault(m => m.InternalName.Trim() == port.Trim());
            if (missingPort != null) return missingPort;

            return new DisplayMidiItem(port, port + MissingPortSuffix(port), "", "");
        }

        internal static List<DisplayMidiItem> GetOutPortList(bool includeGlobalPorts = true) {
            bool useGlobalPortsAtTop = GlobalSettings.globalSettings.showGlobalPortsAtTop;
            bool showOnlyUsedPorts = GlobalSettings.globalSettings.showOnlyUsedPorts;
            bool showOnlyGlobalPorts = GlobalSettings.globalSettings.showOnlyGlobalPorts && GlobalSettings.AreGlobalPortsUsed();

            List<DisplayMidiItem> result = new();
            List<DisplayMidiItem> midiPorts = MidiController.Instance.GetMidiOutPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim(), "", "")).OrderBy(x => x.InternalName, StringComparison.OrdinalIgnoreCase.WithNaturalSort()).ToList();
            List<DisplayMidiItem> internalPorts = MidiController.Instance.GetInternalPorts(GlobalSettings.globalSettings.numberOfInternalPorts ?? 0).Select(x => new DisplayMidiItem(x, "Plugin-Internal Port " + x?.Replace("Plugin-Internal Port ", string.Empty), "", "")).OrderBy(x => x.InternalName, StringComparison.OrdinalIgnoreCase.WithNaturalSort()).ToList();
            if (includeGlobalPorts) {
                List<DisplayMidiItem> globalPorts = GlobalSettings.globalSettings.GetGlobalPorts(showOnlyUsedPorts);
                if (useGlobalPortsAtTop) result.AddRange(globalPorts);
                if (!showOnlyGlobalPorts) {
                    result.AddRange(midiPorts);
                    result.AddRange(internalPorts);
                }
                if (!useGlobalPortsAtTop) result.AddRange(globalPorts);
            } else {
                result.AddRange(midiPorts);
                result.AddRange(internalPorts);
            }
            return result;
        }


        internal static string GetOutPortList(out List<DisplayMidiItem> result, string selectedPort, bool insertNoMidiPort) {
            bool useGlobalPortsAtTop = GlobalSettings.globalSettings.showGlobalPortsAtTop;
            bool showOnlyUsedPorts = true;
            bool showOnlyGlobalPorts = GlobalSettings.globalSettings.showOnlyGlobalPorts && GlobalSettings.AreGlobalPortsUsed();

            result = new();
            List<DisplayMidiItem> midiPorts = MidiController.Instance.GetMidiOutPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim(), "", "")).OrderBy(x => x.InternalName, StringComparison.OrdinalIgnoreCase.WithNaturalSort()).ToList();
            List<DisplayMidiItem> internalPorts = MidiController.Instance.GetInternalPorts(GlobalSettings.globalSettings.numberOfInternalPorts ?? 0).Select(x => new DisplayMidiItem(x, "Plugin-Internal Port " + x?.Replace("Plugin-Internal Port ", string.Empty), "", "")).OrderBy(x => x.InternalName, StringComparison.OrdinalIgnoreCase.WithNaturalSort()).ToList();
            List<DisplayMidiItem> globalOutPorts = GlobalSettings.globalSettings.GetGlobalPorts(showOnlyUsedPorts);


            if (useGlobalPortsAtTop) result.AddRange(globalOutPorts);
            if (!showOnlyGlobalPorts) {
                result.AddRange(midiPorts);
                result.AddRange(internalPorts);
            }
            if (!useGlobalPortsAtTop) result.AddRange(globalOutPorts);
            if (insertNoMidiPort) result.Add(new DisplayMidiItem(MidiController.NoMidiOutput, MidiController.NoMidiOutput, "", ""));

            // Get current midi out port
            string port = selectedPort;
            if (string.IsNullOrWhiteSpace(port))
                port = MidiController.MidiOutDefaultPort;

            // A saved "no input" sentinel is mapped to its output equivalent so it matches the
            // list entry.
            if (port == MidiController.NoMidiInput)
                port = MidiController.NoMidiOutput;

            // A selected port that is not in the list is put at the top, so the screen can still
            // show the current value.
            if (!result.Where(m => m.InternalName.Trim() == port.Trim()).Any())
                result.Insert(0, Tools.GetMissingOutPort(port));

            return port;
        }
        internal static DisplayMidiItem GetMissingOutPort(string port) {
            List<DisplayMidiItem> midiPorts = MidiController.Instance.GetMidiOutPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim(), "", "")).OrderBy(x => x.InternalName, StringComparison.OrdinalIgnoreCase.WithNaturalSort()).ToList();
            DisplayMidiItem missingPort = midiPorts.FirstOrDefault(m => m.InternalName.Trim() == port.Trim());
            if (missingPort != null) return missingPort;

            List<DisplayMidiItem> internalPorts = MidiController.Instance.GetInternalPorts(GlobalSettings.globalSettings.numberOfInternalPorts ?? 0).Select(x => new DisplayMidiItem(x, "Plugin-Internal Port " + x?.Replace("Plugin-Internal Port ", string.Empty), "", "")).OrderBy(x => x.InternalName, StringComparison.OrdinalIgnoreCase.WithNaturalSort()).ToList();
            missingPort = internalPorts.FirstOrDefault(m => m.InternalName.Trim() == port.Trim());
            if (missingPort != null) return missingPort;

            return new DisplayMidiItem(port, port + MissingPortSuffix(port), "", "");
        }
        internal static string MissingPortSuffix(string port) {
            if (MidiController.Instance.isInternal(port)) return string.Empty;
            return " [Not present!]";
        }

        /// <summary>
        /// Resolves a "GlobalPort_" alias to its configured name, falling back to its internal name
        /// when no name is set. An unmatched alias or an ordinary port name is returned unchanged.
        /// </summary>
        internal static string GetPort(string selectedPort) {

            if (string.IsNullOrWhiteSpace(selectedPort)) return selectedPort;
            if (selectedPort.StartsWith("GlobalPort_")) {
                var p = GlobalSettings.globalSettings.GetGlobalPorts(true).FirstOrDefault(x => x.InternalName == selectedPort);
                if (p != null) {
                    return string.IsNullOrWhiteSpace(p.GlobalName) ? p.InternalName : p.GlobalName;
                }
            }
            return selectedPort;

        }

        /// <summary>
        /// Accepts either a plain MIDI number, which is returned unclamped with isNumeric true, or
        /// a name like "C#4". For C the formula gives octave*12 + 12 plus the offset, so "C4" with
        /// offset 0 is 60 and "C#4" is 61. A missing octave counts as 0. Named results are clamped
        /// to 0..127.
        /// </summary>
        internal static int? DecipherNoteName(string notename, int middleC_OffsetFromC4, out bool isNumeric) {
            isNumeric = true;
            if (string.IsNullOrWhiteSpace(notename)) return null;
            if (int.TryParse(notename, out int result)) return result;
            isNumeric = false;
            try {
                string swden = notename[0].ToString().ToUpper();
                int j = Notes.IndexOf(swden);
                int j2 = j + 1;
                // The first letter is not one of C to B.
                if (j2 < 1)
                    return 0;
                bool haveB = notename.Length > 1 && notename[1].ToString().ToLower() == "b";
                bool haveHash = notename.Length > 1 && notename[1] == '#';
                int start = 1 + ((haveB || haveHash) ? 1 : 0);
                int l = notename.Length - start;
                string swdOctave = (l > 0) ? notename[start..] : "0";

                if (int.TryParse(swdOctave, out int thenum)) {
                    int sound = thenum * 12 * j2 + 12;
                    sound += middleC_OffsetFromC4;
                    if (haveB)
                        sound -= 1;
                    if (haveHash)
                        sound += 1;

                    return LimitTo127Range(sound);
                } else return j2; // Octave not a number
            } catch { } //   No MIDI note number
            return null;
        }

        //Calcualte the percent position of value between min and max value
        internal static float GetPositionPercent(int value, int minvalue, int maxvalue) {
            // A zero or reversed range is treated as 1 to avoid dividing by zero. The result is
            // clamped to 0..100. Example: value 32 in 0..127 gives about 25.2.
            int range = maxvalue - minvalue;
            if (range <= 0) range = 1;
            float result = 100.0f * (value - minvalue) / range;
            if (result < 0) result = 0;
            if (result > 100) result = 100;
            return result;
        }

        internal static int ToInt(string number) {
            if (int.TryParse(number, out var result))
                return result;
            return 0;
        }
        public static string ImageToBase64(SKBitmap image, bool addHeaderPrefix) {
            if (image == null) {
                return null;
            }
            // Always encoded as PNG. The prefix makes a data URI usable directly as an image
            // source.
            using (MemoryStream ms = new MemoryStream()) {
                image.Encode(ms, SKEncodedImageFormat.Png, 100);
                byte[] imageBytes = ms.ToArray();
                string base64String = Convert.ToBase64String(imageBytes);
                return addHeaderPrefix ? HEADER_PREFIX + base64String : base64String;
            }
        }

        const string HEADER_PREFIX = "data:image/png;base64,";

        /// <summary>
        /// Converts any value to an invariant string representation.
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <returns>Invariant string representation of the value</returns>
        public static string GetString(object value) {
            // Handle common numeric and other types with invariant culture
            switch (value) {
                case string s:
                    return s;
                case int intValue:
                    return intValue.ToString(CultureInfo.InvariantCulture);
                case decimal decValue:
                    return decValue.ToString(CultureInfo.InvariantCulture);
                case bool boolValue:
                    return boolValue ? "true" : "false";
                case double doubleValue:
                    return doubleValue.ToString("G", CultureInfo.InvariantCulture); // "G" format for potential precision
                case float floatValue:
                    return floatValue.ToString("G", CultureInfo.InvariantCulture);
                case long longValue:
                    return longValue.ToString(CultureInfo.InvariantCulture);
                case byte byteValue:
                    return byteValue.ToString(CultureInfo.InvariantCulture);
                case short shortValue:
                    return shortValue.ToString(CultureInfo.InvariantCulture);
                case sbyte sbyteValue:
                    return sbyteValue.ToString(CultureInfo.InvariantCulture);
                case ushort ushortValue:
                    return ushortValue.ToString(CultureInfo.InvariantCulture);
                case uint uintValue:
                    return uintValue.ToString(CultureInfo.InvariantCulture);
                case ulong ulongValue:
                    return ulongValue.ToString(CultureInfo.InvariantCulture);
                case char charValue:
                    return charValue.ToString();
                case DateTime dateTimeValue:
                    return dateTimeValue.ToString("o", CultureInfo.InvariantCulture); // "o" is the round-trip format
                case TimeSpan timeSpanValue:
                    return timeSpanValue.ToString(); //TimeSpans don't typically have culture issues
                case SKColor skColor:
                    return skColor.ToString();

                default:
                    return value?.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Maps knob ticks to a step size whose magnitude grows with the number of ticks and whose
        /// sign follows the turn direction. Every curve except Fixed returns s at one tick and
        /// reaches mx at 13 ticks. An unknown curveType leaves result at 0. A step of "0" always
        /// yields 0.
        /// </summary>
        internal static int GetStep(int ticks, string step, string min, string max, string curveType = "Variable", double linearFactor = 1.0) {
            if (step == "0") return 0;
            int s = GetInt(step);
            int mi = GetInt(min);
            int mx = GetInt(max);
            int absTicks = Math.Abs(ticks);
            int sign = Math.Sign(ticks);
            double result = 0;
            switch (curveType) {
                case "Fixed":
                    result = s;
                    break;
                case "Ultra":
                    // Integer arithmetic, so the fraction truncates before the add. Example: s=1,
                    // mx=25, 7 ticks gives 1 + 6*24/12 = 13.
                    result = s + ((absTicks - 1) * (mx - s)) / 12;
                    break;
                case "Variable":
                    double power = Math.Pow(absTicks, 2);
                    // Quadratic ease: 1 tick gives s and 13 ticks give mx. Example: s=1, mx=25, 7
                    // ticks gives 1 + 48*24/168 ≈ 7.86, which rounds to 8.
                    result = s + (power - 1) * (mx - s) / (Math.Pow(13, 2) - 1);
                    break;
                case "Slow":
                    double strongPower = Math.Pow(absTicks, 3);
                    result = s + (strongPower - 1) * (mx - s) / (Math.Pow(13, 3) - 1);
                    break;
                case "Fast":
                    double slowPower = Math.Pow(absTicks, 1.5); // Exponent > 1 for gradual acceleration
                    result = s + (slowPower - 1) * (mx - s) / (Math.Pow(13, 1.5) - 1);
                    break;
            }
            result *= linearFactor;
            // Convert.ToInt32 rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4. The sign
            // is applied after rounding so both directions are symmetric.
            return Convert.ToInt32(result) * sign;
        }

        /// <summary>
        /// Expresses the computed step as a number of repeats of the base step, at least 1 and at
        /// most 64. It returns 0 only when GetStep returns 0.
        /// </summary>
        internal static int DetermineRepeatCount(int ticks, string stepString, string minString, string maxString, string curveType, double linearFactor = 1.0) {
            int step = GetStep(ticks, stepString, minString, maxString, curveType, linearFactor);
            if (step==0) return 0;
            // A base step of 0 or below is treated as 1 so the division below never divides by
            // zero.
            int stepFromString = Math.Max(1, GetInt(stepString));
            int repeat = (Math.Abs(step)) / stepFromString;
            if (repeat == 0) repeat = 1;
            return Math.Min(64, repeat);
        }

        internal static void SetPosition(InitialPayload payload, ref int Row, ref int Column, ref bool IsInMultiAction, ref string ButtonPosition) {
            // Row and Column are reset to -1, which means unknown, before anything is read from
            // the payload.
            Row = -1;
            Column = -1;

            if (payload != null) {
                IsInMultiAction = payload.IsInMultiAction;
                Row = payload.Coordinates?.Row ?? -1;
                Column = payload.Coordinates?.Column ?? -1;
            }

            string deviceType = BarRaider.SdTools.Backend.DeviceList.GetDevice(payload.Device);
            ButtonPosition = payload.IsInMultiAction ? "IsInMultiAction, Device:" + deviceType : $"Row:{Row}, Column:{Column}, Device:{deviceType}";
        }

        /// <summary>
        /// An empty global value never counts as different.
        /// </summary>
        internal static bool DifferentButNotNull(string local, string global) {
            if (string.IsNullOrEmpty(global)) return false;
            return local != global;
        }

        /// <summary>
        /// Sets the settings property whose JsonProperty name matches, converting the string to the
        /// property's type. It returns true only when the stored value actually changed. Blank
        /// input is ignored unless allowEmpty is set, and a failed conversion returns false.
        /// </summary>
        public static bool HandleSetting(string contextId, object settings, string jsonPropertyName, string newValue, out object? oldValue, bool allowEmpty = false) {
            oldValue = null;
            if (string.IsNullOrEmpty(newValue) && !allowEmpty) return false;

            // Frame 1 is the caller, whose class and method name only label the log lines.
            var stackTrace = new StackTrace();
            var callingFrame = stackTrace.GetFrame(1);
            var callingMethod = callingFrame?.GetMethod();
            string callingClass = callingMethod?.DeclaringType?.Name?.Replace("PluginAction", "") ?? string.Empty;
            string methodName = callingMethod?.Name ?? string.Empty;
            object? convertedValue = null;

            // Use reflection to set the property
            var type = settings.GetType();
            var property = type.GetProperties()
                .Where(x => x.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName == jsonPropertyName)
                .FirstOrDefault();

            if (property != null) {
                oldValue = property.GetValue(settings);

                // Special handling for bool? type
                try {
                    if (property.PropertyType == typeof(bool)) {
                        if (bool.TryParse(newValue, out bool boolValue))
                            convertedValue = boolValue;
                    } else if (property.PropertyType == typeof(bool?)) {
                        // For nullable bools an empty string clears the value.
                        if (string.IsNullOrEmpty(newValue)) {
                            convertedValue = null;
                        } else if (bool.TryParse(newValue, out bool boolValue))
                            convertedValue = boolValue;
                    } else if (property.PropertyType == typeof(int)) {
                        if (int.TryParse(newValue, out int intValue))
                            convertedValue = intValue;
                    } else if (property.PropertyType == typeof(int?)) {
                        // For nullable ints an empty string clears the value.
                        if (string.IsNullOrEmpty(newValue))
                            convertedValue = null;
                        if (int.TryParse(newValue, out int intValue))
                            convertedValue = intValue;
                    } else if (property.PropertyType == typeof(string)) {
                        convertedValue = newValue;
                    } else {
                        // Generic conversion for other types
                        convertedValue = Convert.ChangeType(newValue, property.PropertyType);
                    }
                } catch {
                    return false;
                }
                // A bool or int that does not parse keeps the old value.
                if (convertedValue == null && !string.IsNullOrEmpty(newValue)) return false;

                // Equals is used rather than ==, because both values are boxed objects.
                bool hasChanged = oldValue == null && convertedValue != null || (oldValue != null && !oldValue.Equals(convertedValue));

                if (hasChanged) {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"{callingClass}:{methodName} [{contextId} {property.Name}({jsonPropertyName}): '{oldValue}' => '{newValue}']");
                    property.SetValue(settings, convertedValue);
                    return true;
                }
            } else {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"{callingClass}:{methodName} [{contextId} {jsonPropertyName} not found]");
            }

            return false;
        }
    }
}
