/*
 * Platform helpers for the plugin: locations of the documents, music, TorreNia and plugin folders,
 * plus a description of the CPU architecture. ReplaceKnownPaths re-roots paths that contain a
 * TorreNia or Documents segment or the plugin folder name onto this machine's folders. Otherwise
 * it hands the path to ExpandFolderVariables, which expands environment variables and the
 * %torrenia%, %music%, %documents% and %plugin% tokens. FixSeparators and ReplaceString convert
 * separators to the current platform's.
 */
using BarRaider.SdTools;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace StreamDeckLogger;

public class Tools
{
    /// <summary>
    /// Windows uses the MyDocuments folder itself, while elsewhere Documents is appended to the
    /// MyDocuments folder.
    /// </summary>
    public static string DocumentsPath
    {
        get
        {
            if (IsWindows)
                return System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);

            return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Documents");
        }
    }

    /// <summary>
    /// On Windows the last segment of the documents path is cut, so C:\Users\x\Documents gives
    /// C:\Users\x. Elsewhere it is the MyDocuments folder itself.
    /// </summary>
    private static string TildePath
    {
        get
        {
            if (IsWindows)
            {
                var path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                path = path.Substring(0, path.LastIndexOf("\\"));
                return path;
            }
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        }
    }

    /// <summary>
    /// Both branches give DocumentsPath joined with TorreNia.
    /// </summary>
    public static string TorreNiaPath
    {
        get
        {
            if (IsWindows)
                return Path.Combine(Tools.DocumentsPath, "TorreNia");

            return Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.MyDocuments), "Documents", "TorreNia");
        }
    }

    /// <summary>
    /// Outside Windows, Music is appended directly to the MyDocuments folder, beside Documents
    /// rather than inside it.
    /// </summary>
    public static string MusicPath
    {
        get
        {
            if (IsWindows)
                return System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.MyMusic);
            return Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.MyDocuments), "Music");
        }
    }

    /// <summary>
    /// The path is cut just after the first case-sensitive sdPlugin (8 characters), so
    /// C:\p\x.sdPlugin\bin gives C:\p\x.sdPlugin. A path without that text, or one starting with
    /// it, is returned whole. macOS starts from the application base instead of the working
    /// directory.
    /// </summary>
    public static string PluginPath
    {
        get
        {
            var path = System.Environment.CurrentDirectory;
            if (IsMacOS)
                path = System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            var index = path.IndexOf("sdPlugin");
            if (index > 0)
            {
                path = path.Substring(0, index + 8);
            }
            return path;
        }
    }

    /// <summary>
    /// Two blank paths count as equal and one blank path as unequal. Otherwise both are made
    /// absolute, with relative ones resolved against the current directory, and compared ignoring
    /// case.
    /// </summary>
    public static bool PathEqual(string path1, string path2)
    {
        if (string.IsNullOrWhiteSpace(path1) || string.IsNullOrWhiteSpace(path2))
        {
            if (string.IsNullOrWhiteSpace(path1) && string.IsNullOrWhiteSpace(path2))
                return true;
            return false;
        }

        var p1 = Path.GetFullPath(path1);
        var p2 = Path.GetFullPath(path2);

        return string.Equals(p1, p2, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The checks run in order and the first match returns: TorreNia segment, then Documents
    /// segment, then the plugin folder name. If none matches, or an exception is caught, the path
    /// goes to ExpandFolderVariables. Blank input is returned as is.
    /// </summary>
    public static string ReplaceKnownPaths(string path, bool log = true)
    {
        if (string.IsNullOrWhiteSpace(path))
            return path;

        try
        {
            if (path.StartsWith("~"))
            {
                if (IsWindows)
                {
                    var newpath = Path.Combine(TildePath, path.Substring(1));
                    newpath = FixSeparators(newpath);

                    if (newpath != path)
                    {
                        if (log && MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{newpath}']");
                    }
                }
            }

            // Matching is case-insensitive, and Substring(index + 1) keeps the TorreNia segment
            // itself, so D:\old\TorreNia\a.mid becomes DocumentsPath\TorreNia\a.mid.
            var index = path.ToUpperInvariant().IndexOf("/TORRENIA/");
            if (index == -1)
                index = path.ToUpperInvariant().IndexOf("\\TORRENIA\\");

            if (index != -1)
            {
                var newpath = Path.Combine(Tools.DocumentsPath,
                    path.Substring(index + 1));
                newpath = FixSeparators(newpath);

                if (newpath != path)
                {
                    if (log && MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{newpath}']");
                }

                return newpath;
            }

            // 11 is the length of /DOCUMENTS/, so only what follows it is kept:
            // /Users/x/Documents/a/b.txt becomes DocumentsPath/a/b.txt.
            index = path.ToUpperInvariant().IndexOf("/DOCUMENTS/");
            if (index == -1)
                index = path.ToUpperInvariant().IndexOf("\\DOCUMENTS\\");
            if (index != -1)
            {
                var newpath = Path.Combine(Tools.DocumentsPath,
                    path.Substring(index + 11));
                newpath = FixSeparators(newpath);

                if (newpath != path)
                {
                    if (log && MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{newpath}']");
                }

                return newpath;
            }

            // The match is case-sensitive. 26 is the marker length plus a separator, so
            // ".../se.torrenia.midi.sdPlugin/a.txt" becomes PluginPath/a.txt.
            index = path.IndexOf("se.torrenia.midi.sdPlugin");
            if (index != -1)
            {
                // Trailing separators are trimmed so Join adds exactly one. With nothing after the
                // marker, the plugin root itself is returned.
                var newpath = Tools.PluginPath.TrimEnd('\\').TrimEnd('/');
                if (index + 26 < path.Length)
                    newpath = Path.Join(newpath, path.Substring(index + 26));
                newpath = FixSeparators(newpath);

                if (newpath != path)
                {
                    if (log && MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{newpath}']");
                }

                return newpath;
            }
        }
        catch (Exception ex)
        {
            if (log && MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.DEBUG, $"Tools:ReplaceKnownPaths [Exception when investigating path '{path}': '{ex}']");
        }
        return ExpandFolderVariables(path);
    }
    /// <summary>
    /// Each doubled separator is collapsed once, then all separators become the platform's, so on
    /// Windows a//b/c gives a\b\c. Replace doesn't rescan its output, so three slashes become two
    /// rather than one.
    /// </summary>
    public static string FixSeparators(string path)
    {
        path = path.Replace("//", "/");
        path = path.Replace("\\\\", "\\");
        if (Path.DirectorySeparatorChar == '\\')
            path = path.Replace('/', Path.DirectorySeparatorChar);
        if (Path.DirectorySeparatorChar == '/')
            path = path.Replace('\\', Path.DirectorySeparatorChar);

        return path;
    }

    /// <summary>
    /// Environment variables are expanded first. The four folder tokens are then replaced, matched
    /// ignoring case, and doubled separators are collapsed once.
    /// </summary>
    public static string ExpandFolderVariables(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return path;

        var res = Environment.ExpandEnvironmentVariables(path);

        res = ReplaceString(res, "%torrenia%", TorreNiaPath);
        res = ReplaceString(res, "%music%", MusicPath);
        res = ReplaceString(res, "%documents%", DocumentsPath);
        res = ReplaceString(res, "%plugin%", PluginPath);

        res = res.Replace("//", "/");
        res = res.Replace("\\\\", "\\");

        return res;
    }

    /// <summary>
    /// Replaces each occurrence of the token in turn with the folder path, so that exactly one
    /// platform separator follows it unless the token ends the string. On Windows both
    /// %music%/a.mp3 and %music%a.mp3 become MusicPath\a.mp3, and %music%\a.mp3 keeps its own
    /// backslash.
    /// </summary>
    private static string ReplaceString(string source, string param, string path)
    {
        var param2 = param.ToLower();
        // Lower-casing every spelling of the token first lets the loop below match a single form.
        source = Regex.Replace(source, param, param2, RegexOptions.IgnoreCase);
        var re = new Regex(param2);
        Match m = Regex.Match(source, param2);
        while (m.Success)
        {
            var index = m.Index + param2.Length;
            if (index >= source.Length)
            {
                source = re.Replace(source, path, 1);
            }
            else if (source[index] == '/' || source[index] == '\\')
            {
                if (source[index] == Path.DirectorySeparatorChar)
                {
                    source = re.Replace(source, path, 1);
                }
                else
                {
                    source = source.Remove(index, 1);
                    source = re.Replace(source, path + Path.DirectorySeparatorChar, 1);
                }
            }
            else
            {
                source = re.Replace(source, path + Path.DirectorySeparatorChar, 1);
            }
            m = Regex.Match(source, param2, RegexOptions.IgnoreCase);
        }
        return source;
    }

    public static bool IsWindows =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    public static bool IsMacOS =>
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    /// <summary>
    /// On macOS, ARM64 and X64 get names; elsewhere only X64 does. OS and process are shown
    /// separately only when they differ, so an x64 process on an ARM Mac gives "OS:Apple Silicon
    /// (ARM) Process:Intel X64".
    /// </summary>
    public static string CPU
    {
        get
        {
            var process = string.Empty;
            var os = string.Empty;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
                {
                    process = "Apple Silicon (ARM)";
                }
                else if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
                {
                    process = "Intel X64";
                }
                else
                {
                    process = $"Unknown ({RuntimeInformation.ProcessArchitecture})";
                }

                if (RuntimeInformation.OSArchitecture == Architecture.Arm64)
                {
                    os = "Apple Silicon (ARM)";
                }
                else if (RuntimeInformation.OSArchitecture == Architecture.X64)
                {
                    os = "Intel X64";
                }
                else
                {
                    os = $"Unknown ({RuntimeInformation.OSArchitecture})";
                }
            }
            else
            {
                if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
                {
                    process = "Intel X64";
                }
                else
                {
                    process = $"Unknown ({RuntimeInformation.ProcessArchitecture})";
                }

                if (RuntimeInformation.OSArchitecture == Architecture.X64)
                {
                    os = "Intel X64";
                }
                else
                {
                    os = $"Unknown ({RuntimeInformation.OSArchitecture})";
                }
            }
            if (os != process)
            {
                return "OS:" + os + " Process:" + process;
            }
            return "Process:" + process;
        }
    }
}
