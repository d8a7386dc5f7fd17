using BarRaider.SdTools;
using StreamDeck_Midi.Script.ActionsV2;
using StreamDeck_Midi.Script.Commands;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace StreamDeck_Midi.Script.ActionsV2
{
    internal class ActionTools
    {
        private const string regexExtractAction = "{([^}]+)}";

        internal const int HighRange = 0b00111111_11111111;


        internal static List<IAction> GetActions(string contextId, string commandId, string commandString, Command command, Script_Config config, List<string> messages)
        {
            // Returns an empty list, never null, for blank input; actions that fail to parse are
            // dropped and their messages collected, so the caller gets only the valid ones.
            List<IAction> actions = new();
            if (string.IsNullOrWhiteSpace(commandString)) return actions;

            // Walk the command text and extract "{...}" groups using brace
            // balancing (braces nested inside string literals are allowed).
            int index = 0;
            // Text outside braces is skipped one character at a time; only "{...}" groups become
            // actions.
            while (index < commandString.Length)
            {
                char cur = commandString[index];
                if (cur == '{')
                {
                    // An unbalanced opening brace stops the whole scan, so actions after it are
                    // not read even if they are well formed.
                    if (!TryExtractBalanced(commandString, index, '{', '}', out string content, out int endIndex))
                    {
                        messages?.Add("Unbalanced { in command");
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"ActionTools:GetActions [{contextId}:{commandId} Unbalanced '{{' in command]");
                        break;
                    }

                    string actionString = content?.Trim();
                    if (!string.IsNullOrEmpty(actionString))
                    {
                        IAction tmp = CreateAndParseAction(contextId, commandId, actionString, command, config, messages);
                        if (tmp != null) actions.Add(tmp);
                    }
                    // Resuming after the matching closing brace keeps nested groups from being
                    // parsed a second time as separate actions.
                    index = endIndex + 1;
                }
                else
                {
                    index++;
                }
            }

            return actions;
        }

        private static IAction CreateAndParseAction(string ContextId, string CommandId, string actionString, Command command, Script_Config config, List<string> messages)
        {
            // Splits on the first ':' or ',' only, so "cc:1,7,64" gives the name "cc" and the rest
            // "1,7,64" for the action's own parser; empty pieces are dropped, so "cc:" leaves a
            // single piece.
            string[] split = actionString.Split(":,".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            // A single piece is a bare name, which is only accepted for actions that take no
            // parameter.
            if (split.Length == 1)
            {
                string actionText = split[0].ToLower().Trim();
                IAction action = GetActionObject(actionText);
                if (action != null)
                {
                    if (action is INoParameterAction)
                    {
                        ((Script_Action)action).IsTimeCommand = command?.HasTimeCodeEvent ?? false;
                        ((Script_Action)action).command = command;
                        ((Script_Action)action).ContextID = ContextId;

                        // The full action string, name included, is passed to Parse; each action
                        // splits off its own name again.
                        if (action.Parse(CommandId, actionString, messages, config)) return action;
                    }
                    else
                    {
                        Log(ContextId, messages, "ActionTools:GetActions", "A parameter is missing in action {" + actionString + "}");
                    }
                }
                else
                {
                    Log(ContextId, messages, "ActionTools:GetActions", "Unknown action {" + actionString + "}");
                }
            }
            else if (split.Length == 2)
            {
                string actionText = split[0].ToLower().Trim();
                IAction action = GetActionObject(actionText);
                if (action != null)
                {
                    ((Script_Action)action).IsTimeCommand = command?.HasTimeCodeEvent ?? false;
                    ((Script_Action)action).command = command;
                    ((Script_Action)action).ContextID = ContextId;

                    if (action.Parse(CommandId, actionString, messages, config)) return action;
                }
                else
                {
                    Log(ContextId, messages, "ActionTools:GetActions", "Unknown action {" + actionString + "}");
                }
            }
            else
            {
                // Unreachable with a split limit of 2 and empty entries removed, since the length
                // is always 0, 1 or 2; length 0 (only separators) lands in the first branch here.
                if (split.Length < 2)
                {
                    Log(ContextId, messages, "ActionTools:GetActions", "A parameter is missing in action {" + actionString + "}");
                }
                else
                {
                    Log(ContextId, messages, "ActionTools:GetActions", "Action {" + actionString + "} has too many parameters");
                }
            }

            return null;
        }

        /// <summary>
        /// Extracts the content between a balanced pair of delimiters, handling
        /// nested delimiters, escapes and string literals. Delimiters inside
        /// quotes don't count for nesting.
        /// </summary>
        private static bool TryExtractBalanced(string text, int startIndex, char open, char close, out string content, out int endIndex)
        {
            content = null;
            endIndex = -1;

            // The scan must start on the opening delimiter itself so that the first character
            // takes depth from 0 to 1.
            if (startIndex < 0 || startIndex >= text.Length || text[startIndex] != open) return false;

            int depth = 0;
            bool inString = false;
            char quote = '\0';

            for (int i = startIndex; i < text.Length; i++)
            {
                char c = text[i];

                // A doubled backslash, or a backslash before the current quote kind, inside a
                // string is skipped as a pair so that the quote doesn't end the string.
                if (inString && c == '\\' && i + 1 < text.Length)
                {
                    char next = text[i + 1];
                    if (next == '\\' || next == quote)
                    {
                        i++; // Both characters represent literal content.
                        continue;
                    }
                }

                // Either quote kind opens a string; only the same kind closes it, so "it's" inside
                // double quotes doesn't end the string.
                if (c == '"' || c == '\'')
                {
                    if (!inString)
                    {
                        inString = true;
                        quote = c;
                    }
                    else if (quote == c)
                    {
                        inString = false;
                        quote = '\0';
                    }
                    continue;
                }

                // Delimiters inside a string are ignored, so "{send:'}'}" ends at the last brace.
                if (inString) continue;

                if (c == open)
                {
                    depth++;
                }
                else if (c == close)
                {
                    depth--;
                    // Depth returns to zero only at the brace matching the starting one; for
                    // "{a{b}c}" the content is "a{b}c" and endIndex points at the final brace.
                    if (depth == 0)
                    {
                        content = text.Substring(startIndex + 1, i - (startIndex + 1));
                        endIndex = i;
                        return true;
                    }
                }
            }

            // Reaching the end of the text while still nested or inside an unclosed string counts
            // as unbalanced.
            return false;
        }

        private static IAction ParseSingleAction(string contextId, string commandId, string actionString, Command command, Script_Config config, List<string> messages)
        {
            return null;
        }

        /// <summary>
        /// Only for internal use
        /// </summary>
        internal static IAction GetActionObject(string name)
        {
            string actionName = name;
            // A leading '@' names a script timer or variable; the name is mapped to the timer or
            // variable action class before the type lookup.
            if (actionName.StartsWith("@", StringComparison.InvariantCultureIgnoreCase))
            {
                if (ScriptTimerController.IsTimer(actionName.TrimStart('@'))) actionName = "timer";
                else actionName = "variable";
            }

            try
            {
                // The action class is found by reflection as "<name>Action" in this namespace, so
                // the script name must match the class name exactly; that is why the classes use
                // lowercase names such as ccAction.
                Type type = Type.GetType("StreamDeck_Midi.Script.ActionsV2." + actionName + "Action", throwOnError: true);
                if (Activator.CreateInstance(type) is not IAction action)
                {
                    return null;
                }
                return action;
            }
            catch (TypeLoadException)
            {
                // Dotted names are retried with the dots removed, so "a.b" resolves to the class
                // "abAction".
                if (actionName.Contains("."))
                {
                    try
                    {
                        Type type = Type.GetType("StreamDeck_Midi.Script.ActionsV2." + actionName.Replace(".", string.Empty) + "Action", throwOnError: true);
                        if (Activator.CreateInstance(type) is not IAction action)
                        {
                            return null;
                        }
                        return action;
                    }
                    catch
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }


        private static string GetAction(string group, int start, out int end)
        {
            end = 0;
            start = group.IndexOf("{", start);
            if (start < 0) return string.Empty;

            end = group.IndexOf("}", start);
            if (start >= 0 && end > start)
            {
                return group.Substring(start + 1, end - start - 1);
            }
            return string.Empty;
        }




        /// <summary>
        /// Accepts "true"/"false" in any case, and also "yes", "no", "1" and "0". The return value
        /// reports whether the text was recognised; result is false whenever it wasn't.
        /// </summary>
        internal static bool GetBool(string value, out bool result)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                result = false;
                return false;
            }


            if (bool.TryParse(value, out bool resultValue))
            {
                result = resultValue;
                return true;
            }
            else if (value.Equals("yes", StringComparison.InvariantCultureIgnoreCase) || value.Equals("1", StringComparison.InvariantCultureIgnoreCase))
            {
                result = true;
                return true;
            }
            if (value.Equals("no", StringComparison.InvariantCultureIgnoreCase) || value.Equals("0", StringComparison.InvariantCultureIgnoreCase))
            {
                result = false;
                return true;
            }
            else
            {
                result = false;
                return false;
            }
        }

        internal static void Log(string ContextId, List<string> messages, string hdr, string msg)
        {
            // The messages list must not be null here, unlike the null-tolerant add in GetActions.
            messages.Add(msg);
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"{hdr} [{ContextId} {msg}]");
        }

        public sealed class LaunchProcessResult
        {
            public bool Started { get; set; }
            public bool Completed { get; set; }
            public int ProcessId { get; set; }
            /// <summary>
            /// Stays int.MinValue when the exit code was never read: not waited for, failed start,
            /// or the read threw.
            /// </summary>
            public int ExitCode { get; set; } = int.MinValue;
            public string StandardOutput { get; set; } = string.Empty;
            public string StandardError { get; set; } = string.Empty;
        }

        public static LaunchProcessResult LaunchFileSilent(string path, string parameters, string commandID, string tag, bool waitForExit = true)
        {
            LaunchProcessResult result = new();

            try
            {
                string resolvedPath = (path ?? string.Empty).Trim();
                // A parameter string of exactly two double quotes stands for "no arguments".
                string resolvedParameters = parameters == "\"\"" ? string.Empty : (parameters ?? string.Empty).Trim();

                using Process midiPlugin = new();
                ConfigureSilentProcessStartInfo(midiPlugin.StartInfo, resolvedPath, resolvedParameters, commandID, tag);
                if (MyLogger.ShouldILogLevel2)
                {
                    MyLogger.Log(TracingLevel.INFO, $"{tag} [{commandID} silent FileName={midiPlugin.StartInfo.FileName}]");
                    MyLogger.Log(TracingLevel.INFO, $"{tag} [{commandID} silent Arguments={midiPlugin.StartInfo.Arguments}]");
                }

                result.Started = midiPlugin.Start();
                if (!result.Started)
                {
                    return result;
                }

                try
                {
                    result.ProcessId = midiPlugin.Id;
                }
                catch
                {
                    // ignored
                }

                // Without waiting, the redirected output is never read, and the Process object is
                // disposed on return.
                if (!waitForExit)
                {
                    return result;
                }

                // Both redirected streams are drained asynchronously before WaitForExit; reading
                // them one after the other, or waiting first, can deadlock once the child fills a
                // pipe buffer.
                Task<string> stdoutTask = midiPlugin.StandardOutput.ReadToEndAsync();
                Task<string> stderrTask = midiPlugin.StandardError.ReadToEndAsync();
                midiPlugin.WaitForExit();
                Task.WaitAll(stdoutTask, stderrTask);

                result.StandardOutput = stdoutTask.Result ?? string.Empty;
                result.StandardError = stderrTask.Result ?? string.Empty;
                result.Completed = true;

                try
                {
                    result.ExitCode = midiPlugin.ExitCode;
                }
                catch
                {
                    // ignored
                }

                if (MyLogger.ShouldILog)
                {
                    if (!string.IsNullOrWhiteSpace(result.StandardOutput)) MyLogger.Log(TracingLevel.INFO, $"{tag} [{commandID} StandardOutput={result.StandardOutput}]");
                    if (!string.IsNullOrWhiteSpace(result.StandardError)) MyLogger.Log(TracingLevel.ERROR, $"{tag} [{commandID} StandardError={result.StandardError}]");
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 2)
            {
                result.StandardError = "File not found";
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, tag + " [" + commandID + " File not found]");
            }
            catch (FileNotFoundException)
            {
                result.StandardError = "File not found";
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, tag + " [" + commandID + " File not found]");
            }
            catch (Exception ex)
            {
                result.StandardError = ex.ToString();
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"{tag} [{commandID} Exception '{ex.Message}']");
            }

            return result;
        }

        private static void ConfigureSilentProcessStartInfo(System.Diagnostics.ProcessStartInfo startInfo, string path, string parameters, string commandID, string tag)
        {
            // Redirection requires UseShellExecute to be false, so the path must point directly at
            // an executable and not at a document.
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            if (Tools.IsMacOS)
            {
                string normalized = (path ?? string.Empty).Trim().Trim('"');
                bool isApp = normalized.EndsWith(".app", StringComparison.OrdinalIgnoreCase);

                if (isApp)
                {
                    // On macOS an .app bundle is started through "open"; -g keeps it in the
                    // background, and --args passes the parameters to the app itself.
                    startInfo.FileName = "open";
                    startInfo.Arguments = string.IsNullOrWhiteSpace(parameters)
                        ? "-g -a \"" + normalized + "\""
                        : "-g -a \"" + normalized + "\" --args " + parameters;

                    string appDir = Path.GetDirectoryName(normalized);
                    if (!string.IsNullOrWhiteSpace(appDir)) startInfo.WorkingDirectory = appDir;
                }
                else
                {
                    startInfo.FileName = normalized;
                    startInfo.Arguments = parameters;

                    string exeDir = Path.GetDirectoryName(normalized);
                    if (!string.IsNullOrWhiteSpace(exeDir)) startInfo.WorkingDirectory = exeDir;
                }
            }
            else
            {
                string normalized = (path ?? string.Empty).Trim();
                startInfo.FileName = normalized;
                startInfo.Arguments = parameters;
                // CreateNoWindow and the hidden window style keep console children from flashing a
                // window on Windows.
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

                // Quotes are stripped only to work out the directory; FileName keeps them as
                // given.
                string exeDir = Path.GetDirectoryName(normalized.Trim('"'));
                if (!string.IsNullOrWhiteSpace(exeDir)) startInfo.WorkingDirectory = exeDir;
            }
        }

        public static bool LaunchFile(string path, string parameters, string commandID, string tag)
        {
            try
            {
                string plugin = path;
                string pluginparms = parameters;

                using (Process focusPid = new Process())
                {
                    if (Tools.IsMacOS)
                    {
                        plugin = plugin.Trim('"');
                        // Parameters containing spaces are wrapped in single quotes so that "open"
                        // receives them as one argument.
                        string macArgs = parameters.Contains(' ') ? "'" + parameters + "'" : parameters;
                        bool startWithPara = !string.IsNullOrWhiteSpace(macArgs);
                        if (macArgs == "\"\"") macArgs = string.Empty;
                        bool isApp = plugin.ToLower().EndsWith(".app");
                        bool isTextEdit = plugin.ToLower().EndsWith("textedit.app");
                        // The path is quoted after the .app checks so that bundle paths with
                        // spaces stay a single argument to "open".
                        plugin = "\"" + plugin + "\"";
                        string openArgs = string.Empty;

                        if (isApp)
                        {
                            if (isTextEdit)
                            {
                                // TextEdit is opened with -e. With parameters, -n opens a new
                                // instance and the parameters go straight to "open" as the files
                                // to open.
                                openArgs = startWithPara ? "-n -e " + macArgs : "-e";
                            }
                            else
                            {
                                openArgs = startWithPara ? "-n -a " + plugin + " " + macArgs : "-a " + plugin;
                            }
                        }
                        else
                        {
                            openArgs = startWithPara ? plugin + " " + macArgs : plugin;
                        }

                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"{tag} [{commandID} startinfo={openArgs}]");
                        focusPid.StartInfo = new ProcessStartInfo("open", openArgs)
                        {
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        };

                        // Uses the caller's original path, so the directory comes from the
                        // unquoted bundle location.
                        if (isApp) focusPid.StartInfo.WorkingDirectory = Path.GetDirectoryName(path.Trim('"'));

                        focusPid.Start();

                        // Output is read, and so the launch waited on, only when logging is on;
                        // otherwise the call returns right after Start.
                        if (MyLogger.ShouldILog)
                        {
                            MyLogger.Log(TracingLevel.INFO, $"{tag} [{commandID} FileName={focusPid.StartInfo.FileName}]");
                            MyLogger.Log(TracingLevel.INFO, $"{tag} [{commandID} Arguments={focusPid.StartInfo.Arguments}]");

                            string p1 = focusPid.StandardOutput.ReadToEnd();
                            if (!string.IsNullOrWhiteSpace(p1)) MyLogger.Log(TracingLevel.ERROR, $"{tag} [{commandID} StandardOutput={p1}]");
                            p1 = focusPid.StandardError.ReadToEnd();
                            if (!string.IsNullOrWhiteSpace(p1)) MyLogger.Log(TracingLevel.ERROR, $"{tag} [{commandID} StandardError={p1}]");
                        }
                    }
                    else
                    {
                        Process[] localByName = Process.GetProcesses();
                        List<Process> Runningprocess = new();

                        // An already running instance is searched for only when no parameters are
                        // given; with parameters a new process is always started.
                        if (string.IsNullOrWhiteSpace(parameters))
                        {
                            string exePath = path.Trim('"').ToLower();

                            foreach (Process aProc in localByName)
                            {
                                try // Since we are in a different process and not an Administrator, this line could fail.
                                {
                                    // Only processes with a main window and the same executable
                                    // path qualify; the path comparison ignores case. Reading
                                    // MainModule of an elevated or foreign process can throw, so
                                    // such processes are skipped.
                                    if ((aProc.MainWindowHandle.ToInt32() > 0) && (aProc.MainModule?.FileName?.ToLower() == exePath))
                                    {
                                        Runningprocess.Add(aProc);
                                    }
                                }
                                catch
                                {
                                }

                            }
                        }

                        if (Runningprocess.Count > 0)
                        {
                            // With several matching instances, the one started most recently is
                            // focused.
                            Process newestProcess = Runningprocess.OrderBy(x => x.StartTime).LastOrDefault();
                            FocusWindow(newestProcess.MainWindowHandle);
                        }
                        else
                        {
                            ProcessStartInfo launchProcess = new(plugin.Trim('"'));
                            // Shell execute lets the path be a document or a shortcut as well as
                            // an executable.
                            launchProcess.UseShellExecute = true;
                            launchProcess.Arguments = parameters == "\"\"" ? string.Empty : parameters;

                            // A URL has no folder to start in (and on Linux a missing folder stops the start).
                            string workDir = Path.GetDirectoryName(path.Trim('"'));
                            if (Directory.Exists(workDir)) launchProcess.WorkingDirectory = workDir;
                            focusPid.StartInfo = launchProcess;

                            focusPid.Start();
                        }

                        // Every process snapshot from GetProcesses is disposed, including the ones
                        // that matched, once focusing is done.
                        foreach (Process item in localByName)
                        {
                            try
                            {
                                item.Dispose();
                            }
                            catch
                            {
                            }
                        }

                    }
                }

                // True means no exception occurred, not that a process was started or focused.
                return true;
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"{tag} [{commandID} Exception '{ex}']");

                return false;
            }
        }

        private static int GWL_STYLE = -16;

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private const uint WS_MINIMIZE = 0x20000000; //WS_MINIMIZE	0x20000000L
        private const int SW_SHOW = 5;
        private const int SW_MINIMIZE = 6;
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr ProcessId);

        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();

        [DllImport("kernel32.dll")]
        static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        private static void FocusWindow(IntPtr focusOnWindowHandle)
        {
            // The window style is read to restore a minimised window first; without that, bringing
            // it to the top would leave it minimised.
            int val = GetWindowLongPtr(focusOnWindowHandle, GWL_STYLE).ToInt32();
            if ((val & WS_MINIMIZE) == WS_MINIMIZE)
            {
                ShowWindow(focusOnWindowHandle, SW_RESTORE);
            }

            uint foreThread = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
            uint appThread = GetCurrentThreadId();

            // Windows restricts foreground changes from background threads; attaching to the
            // foreground thread's input lets BringWindowToTop take effect. The attachment is
            // released right after.
            if (foreThread != appThread)
            {
                AttachThreadInput(foreThread, appThread, true);
                BringWindowToTop(focusOnWindowHandle);
                ShowWindow(focusOnWindowHandle, SW_SHOW);
                AttachThreadInput(foreThread, appThread, false);
            }
            else
            {
                BringWindowToTop(focusOnWindowHandle);
                ShowWindow(focusOnWindowHandle, SW_SHOW);
            }
        }
    }
}
