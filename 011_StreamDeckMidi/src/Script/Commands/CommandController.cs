using System.Text;
using StreamDeck_Midi.Script.ActionsV2;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.Commands
{
    internal class CommandController : IDisposable
    {
        /// <summary>
        /// Parsed commands in script order; every read or write goes through commandListLock, and
        /// each Parse empties and refills it.
        /// </summary>
        private List<Command> commands = new List<Command>();

        /// <summary>
        /// Settings from the script's (config) block; each Parse replaces it, outside the lock, and
        /// passes it to every event and action parser.
        /// </summary>
        internal Script_Config config = new Script_Config();
        private bool disposedValue;
        private object commandListLock = new object();

        /// <summary>
        /// Event types that mark a command as triggered by a single occurrence; such a command gets
        /// a message if it also holds a transition event.
        /// </summary>
        private static List<eEvent_Type> SingleTriggerEvents = new List<eEvent_Type>()
        {
            eEvent_Type.Init,
            eEvent_Type.Press,
            eEvent_Type.Release,
            eEvent_Type.Timer,
            eEvent_Type.TimeCode,
            eEvent_Type.Sysex
        };

        /// <summary>
        /// Used only by LogIncompatibleEvents, which checks a command against the first of the
        /// init, press and release lists whose trigger it has.
        /// </summary>
        private static List<eEvent_Type> EventsNotAllowedInInitCommands = new List<eEvent_Type>()
        {
            eEvent_Type.Press ,
            eEvent_Type.Release,
            eEvent_Type.Timer,
            eEvent_Type.TimeCode,
            eEvent_Type.Sysex
        };
        private static List<eEvent_Type> EventsNotAllowedInPressCommands = new List<eEvent_Type>()
        {
            eEvent_Type.Release,
            eEvent_Type.Timer,
            eEvent_Type.TimeCode,
            eEvent_Type.Sysex
        };
        private static List<eEvent_Type> EventsNotAllowedInReleaseCommands = new List<eEvent_Type>()
        {
            eEvent_Type.Timer,
            eEvent_Type.TimeCode,
            eEvent_Type.Sysex
        };

        /// <summary>
        /// Action types a (time) command may hold; any other action type in a command with a time
        /// code event is reported.
        /// </summary>
        private static List<eAction_Type> ActionsAllowedInTmeCodeCommands = new List<eAction_Type>()
        {
            eAction_Type.Text,
            eAction_Type.TextUpper,
            eAction_Type.Variable,
        };

        internal CommandController()
        {
        }

        /// <summary>
        /// Rebuilds the command list from script and collects user-facing problems in messages,
        /// which is always a new list. Structural checks only report and parsing carries on, so one
        /// script can give several messages and still produce commands. An exception stops the
        /// loop, keeps the commands already added and adds one generic message; CommandID then
        /// names the last command started, for the log.
        /// </summary>
        internal void Parse(string ContextID, string script, bool isBackgroundScript, out List<string> messages)
        {
            // Old commands are disposed first, so a script that fails to parse leaves none of the
            // previous script's commands behind.
            DisposeCommands();

            messages = new List<string>();
            string CommandID = string.Empty;

            try
            {
                string normalizedScript = NormalizeScript(script);

                // Compares totals only, so a mismatch adds a message but blocks are still
                // extracted; an unclosed block is simply not returned.
                if (normalizedScript.Count(x => x == '[') != normalizedScript.Count(x => x == ']'))
                {
                    messages.Add("The number of '[' does not match the number of ']'");
                }


                var commandStrings = GetCommandStrings(normalizedScript);
                // Only the first block starting with (config) is read, before the loop, so every
                // command is parsed with the same settings; with no such block configString is
                // null.
                var configString = commandStrings?.FirstOrDefault(x => x.StartsWith("(config)"));

                config = new Events.configEvent().Parse(ContextID, configString, messages);

                foreach (string commandString in commandStrings)
                {
                    if (string.IsNullOrWhiteSpace(commandString))
                        continue;

                    // Every (config) block, including any after the first, is skipped here and
                    // never becomes a command.
                    if (commandString.StartsWith("(config)"))
                    {
                        continue;
                    }

                    Command command = new Command();
                    CommandID = command.ID;
                    command.OriginalString = commandString;

                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"CommandCntrl:Parse [{ContextID}:{command.ID} Examining command '{command.OriginalString}']");

                    // Parenthesis and brace mismatches are reported, but the command is still
                    // built from the string as it stands.
                    if (commandString.Count(x => x == '(') != commandString.Count(x => x == ')'))
                    {
                        string msg = $"In the command '{commandString}', the number of '(' does not match the number of ')'.";
                        messages.Add(msg);
                        if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"CommandCntrl:Parse [{ContextID}:{command.ID} {msg}]");
                    }

                    if (commandString.Count(x => x == '{') != commandString.Count(x => x == '}'))
                    {
                        string msg = $"In the command '{commandString}', the number of '{{' does not match the number of '}}'.";
                        messages.Add(msg);
                        if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"CommandCntrl:Parse [{ContextID}:{command.ID} {msg}]");
                    }

                    command.Events = EventTools.GetEvents(ContextID, command.ID, commandString, config, messages, isBackgroundScript);
                    command.Actions = ActionTools.GetActions(ContextID, command.ID, commandString, command, config, messages);
                    // Must follow the two lines above, since it reads both Events and Actions.
                    command.ReferencedVariables = GetReferencedVariables(ContextID, command);

                    // These only add messages; the reported events and actions stay in the
                    // command.
                    LogIncompatibleEvents(ContextID, command, messages);
                    LogIncompatibleActions(ContextID, command, messages);

                    // Each command is added as soon as it is built, so a reader during Parse may
                    // see a partial list.
                    lock (commandListLock)
                    {
                        commands.Add(command);
                    }
                }
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"CommandCntrl:Parse [{ContextID}:{CommandID} Exception '{ex}']");
                string message = $"Exception while parsing script";
                messages.Add(message);
            }
        }

        /// <summary>
        /// Collects, without duplicates and in order of first appearance, the names this command
        /// depends on. It takes the variable of each Variable or Timer event, the lowValue of any
        /// channel, control or value characteristic flagged as a variable reference, and each
        /// action's Variable and the names it finds in its ValueText. For example, a Variable event
        /// on x and an action whose Variable is y give [x, y]; another x adds nothing.
        /// </summary>
        internal List<string> GetReferencedVariables(string contextID, Command command)
        {
            List<string> list = new List<string>();

            foreach (Script_Event c in command.Events)
            {
                if (c.EventType == eEvent_Type.Variable || c.EventType == eEvent_Type.Timer)
                {
                    if (!list.Contains(c.EventData.Variable))
                        list.Add(c.EventData.Variable);
                }

                if ((c.Characteristics_Channel?.isVariableReference ?? false) && !list.Contains(c.Characteristics_Channel.lowValue.ToString()))
                    list.Add(c.Characteristics_Channel.lowValue.ToString());

                if ((c.Characteristics_Control?.isVariableReference ?? false) && !list.Contains(c.Characteristics_Control.lowValue.ToString()))
                    list.Add(c.Characteristics_Control.lowValue.ToString());

                if ((c.Characteristics_Value?.isVariableReference ?? false) && !list.Contains(c.Characteristics_Value.lowValue.ToString()))
                    list.Add(c.Characteristics_Value.lowValue.ToString());
            }

            foreach (Script_Action a in command.Actions)
            {
                if (!string.IsNullOrWhiteSpace(a.Variable))
                {
                    if (!list.Contains(a.Variable))
                        list.Add(a.Variable);
                }

                foreach (string v in a.GetReferencedVariables(a.ValueText))
                {
                    if (!list.Contains(v))
                        list.Add(v);
                }

            }

            if (list.Count > 0)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"CommandCntrl:Parse [{contextID}:{command.ID} Variables referenced in command => ({string.Join(',', list)})]");
            }

            return list;
        }

        /// <summary>
        /// Union of the lists stored on each command by Parse, deduplicated, so it reflects the
        /// most recent Parse only.
        /// </summary>
        internal List<string> GetAllReferencedVariables(string contextID)
        {
            List<string> list = new List<string>();

            lock (commandListLock)
            {
                foreach (Command command in commands)
                {
                    foreach (string s in command.ReferencedVariables)
                    {
                        if (!list.Contains(s))
                            list.Add(s);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Reports events that cannot share a command with its trigger. The branches are exclusive
        /// and tried in the order init, press, release, so a command with both (init) and (press)
        /// is checked against the init list, which reports the press event. Separately, a command
        /// with any single-trigger event gets one message naming only the first transition event
        /// found.
        /// </summary>
        private void LogIncompatibleEvents(string contextID, Command command, List<string> messages)
        {
            string ID = contextID + ":" + command.ID;

            if (command.HasInitEvent)
            {
                var incompatibleEvents = command.Events.Where(x => EventsNotAllowedInInitCommands.Contains(x.EventType)).ToList();

                if (incompatibleEvents.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    // One offender gets a sentence naming it; several are listed as '(a) (b) '
                    // before the closing phrase.
                    if (incompatibleEvents.Count == 1)
                        sb.Append($"The ({incompatibleEvents[0].OriginalString}) event is ignored since it cannot be part of an (init) command");
                    else
                    {
                        sb.Append("Events ");

                        foreach (var evt in incompatibleEvents)
                        {
                            sb.Append($"({evt.OriginalString}) ");
                        }

                        sb.Append($" are ignored since they cannot be part of an (init) command");
                    }

                    messages.Add((sb.ToString()));
                    if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"CommandCntrl:Parse [{ID} {sb.ToString()}]");
                }
            }
            else if (command.HasPressEvent)
            {
                var incompatibleEvents = command.Events.Where(x => EventsNotAllowedInPressCommands.Contains(x.EventType)).ToList();

                if (incompatibleEvents.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    if (incompatibleEvents.Count == 1)
                        sb.Append($"The ({incompatibleEvents[0].OriginalString}) event is ignored since it cannot be part of a (press) command");
                    else
                    {
                        sb.Append("Events ");

                        foreach (var evt in incompatibleEvents)
                        {
                            sb.Append($"({evt.OriginalString}) ");
                        }

                        sb.Append($" are ignored since they cannot be part of a (press) command");
                    }

                    messages.Add((sb.ToString()));
                    if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"CommandCntrl:Parse [{ID} {sb.ToString()}]");
                }
            }
            else if (command.HasReleaseEvent)
            {
                var incompatibleEvents = command.Events.Where(x => EventsNotAllowedInReleaseCommands.Contains(x.EventType)).ToList();

                if (incompatibleEvents.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    if (incompatibleEvents.Count == 1)
                        sb.Append($"The ({incompatibleEvents[0].OriginalString}) event is ignored since it cannot be part of a (release) command");
                    else
                    {
                        sb.Append("Events ");

                        foreach (var evt in incompatibleEvents)
                        {
                            sb.Append($"({evt.OriginalString}) ");
                        }

                        sb.Append($" are ignored since they cannot be part of a (release) command");
                    }

                    messages.Add((sb.ToString()));
                    if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"CommandCntrl:Parse [{ID} {sb.ToString()}]");
                }
            }


            var singleTriggerEvent = command.Events.Where(x => SingleTriggerEvents.Contains(x.EventType)).FirstOrDefault();
            if (singleTriggerEvent != null)
            {
                // An event with null EventData counts as not being a transition event.
                var transitionEvent = command.Events.Where(x => x.EventData?.IsTransitionEvent ?? false).FirstOrDefault();
                if (transitionEvent != null)
                {
                    messages.Add($"The ({transitionEvent.OriginalString}) event is ignored since transition events cannot be part of a ({singleTriggerEvent.OriginalString}) command");
                }
            }
        }

        /// <summary>
        /// Runs only for commands with a time code event; every action outside Text, TextUpper and
        /// Variable is listed by its ToString in one message.
        /// </summary>
        private void LogIncompatibleActions(string contextID, Command command, List<string> messages)
        {
            if (command.HasTimeCodeEvent)
            {
                var incompatibleActions = command.Actions.Where(x => !ActionsAllowedInTmeCodeCommands.Contains((x as Script_Action).ActionType)).ToList();
                if (incompatibleActions.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    if (incompatibleActions.Count == 1)
                        sb.Append($"Action ignored since it cannot be part of an (time) command: ");
                    else
                        sb.Append($"Actions ignored since they cannot be part of an (time) command: ");

                    foreach (var action in incompatibleActions)
                    {
                        sb.Append($"({((action as Script_Action).ToString())})");
                    }

                    messages.Add(sb.ToString());
                }

            }

        }
        /// <summary>
        /// Removes CR, LF and tabs outright rather than turning them into spaces, so text split
        /// across lines is joined: 'ab' then newline then 'cd' becomes 'abcd'. Spaces are kept, and
        /// null or blank input gives an empty string.
        /// </summary>
        private static string NormalizeScript(string blockOfText)
        {
            if (string.IsNullOrWhiteSpace(blockOfText))
                return string.Empty;

            var result = blockOfText.Replace("\r\n", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("\n", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("\r", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("\t", string.Empty, StringComparison.OrdinalIgnoreCase);


            bool keepRunning = false;
            do
            {
                keepRunning = RemoveCommentedSection(result, out string newResult);
                if (keepRunning)
                    result = newResult;
            } while (keepRunning);

            return result;
        }
        private static bool RemoveCommentedSection(string result, out string newResult)
        {
            newResult = result;
            int commentStart = result.IndexOf("/*");
            if (commentStart < 0)
            {
                return false;
            }

            int commentEnd = result.IndexOf("*/", commentStart);
            if (commentEnd < 0)
            {
                return false;
            }

            newResult = result.Remove(commentStart, commentEnd - commentStart + 2);

            return true;
        }

        private static string GetCommand(string s2, int start, out int end)
        {
            end = 0;
            if (start < 0 && start > s2.Length)
                return string.Empty;

            start = s2.IndexOf("[", start);
            if (start < 0)
                return string.Empty;

            end = s2.IndexOf("]", start);

            if (start >= 0 && end > start + 1)
            {
                return s2.Substring(start + 1, end - start - 1);
            }

            return string.Empty;
        }
        /// <summary>
        /// Top-level bracket contents, trimmed, with empty or blank blocks dropped.
        /// </summary>
        private static List<string> GetCommandStrings(string normalizedScript)
        {
            List<string> commands = new List<string>();

            if (string.IsNullOrWhiteSpace(normalizedScript))
                return commands;

            foreach (string block in ExtractBalancedBlocks(normalizedScript, '[', ']'))
            {
                string trimmed = block.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                    commands.Add(trimmed);
            }

            return commands;
        }
        /// <summary>
        /// Yields the text between each outermost open and close pair, keeping nested pairs inside
        /// it: '[a[b]c][d]' yields 'a[b]c' then 'd'. Text outside blocks is ignored.
        /// </summary>
        private static IEnumerable<string> ExtractBalancedBlocks(string text, char open, char close)
        {
            if (string.IsNullOrEmpty(text))
                yield break;

            // depth counts opens not yet closed; start is the index just after the outermost open,
            // or -1 outside a block. A block still open at the end of the text is never yielded.
            int depth = 0;
            int start = -1;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (c == open)
                {
                    if (depth == 0)
                        start = i + 1; // start after the opening bracket
                    depth++;
                }
                else if (c == close)
                {
                    // A close with no pending open is ignored, so depth never goes negative.
                    if (depth > 0)
                    {
                        depth--;
                        if (depth == 0 && start >= 0)
                        {
                            yield return text.Substring(start, i - start);
                            start = -1;
                        }
                    }
                }
                else if (c == '\\' && i + 1 < text.Length)
                {
                    // Both the backslash and the following character stay in the yielded text;
                    // only their effect on depth is suppressed.
                    i++; // skip escaped char
                }
            }
        }

        /// <summary>
        /// Finds the command owning this exact event instance, compared by reference; an equal but
        /// different object, or an event from an earlier Parse, gives null.
        /// </summary>
        internal Command GetCommand(Script_Event ev)
        {
            lock (commandListLock)
            {
                foreach (Command command in commands)
                {
                    foreach (Script_Event scriptEvent in command.Events)
                    {
                        if (ReferenceEquals(scriptEvent, ev))
                            return command;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Returns a new list made under the lock so callers can iterate while Parse runs; the
        /// Command objects themselves are shared.
        /// </summary>
        internal List<Command> GetCommands()
        {
            lock (commandListLock)
            {
                return commands.ToList();
            }
        }

        /// <summary>
        /// Counts only commands with at least one event and at least one action.
        /// </summary>
        internal int GetCommandCount()
        {
            lock (commandListLock)
            {
                return commands.Where(x => x.Events.Count > 0 && x.Actions.Count > 0).Count();
            }
        }

        /// <summary>
        /// Shared by Parse and Dispose; disposes each command and empties the list under the lock.
        /// </summary>
        private void DisposeCommands()
        {
            lock (commandListLock)
            {
                foreach (Command command in commands)
                {
                    command.Dispose();
                }

                commands.Clear();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes every Dispose call after the first do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    DisposeCommands();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
