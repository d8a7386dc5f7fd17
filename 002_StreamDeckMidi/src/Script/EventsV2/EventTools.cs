using BarRaider.SdTools;
using StreamDeck_Midi.Script.EventsV2;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace StreamDeck_Midi.Script.EventsV2
{
    internal class EventTools
    {
        /// <summary>
        /// The four shape patterns are anchored so the whole trimmed entry must match; the extract
        /// patterns are unanchored and pull numbers out of an entry already known to match.
        /// </summary>
        const string regexTransitionDown = @"^< ?-?\d+(\.\d+)? ?<$";
        const string regexTransitionUp = @"^> ?-?\d+(\.\d+)? ?>$";
        const string regexInterval = @"^-?\d+(\.\d+)? ?-{1} ?-?\d+(\.\d+)?$";
        const string regexNumber = @"^-?\d+(\.\d+)?$";
        const string regexExtractNumber = @"-?\d+(\.\d+)?";
        /// <summary>
        /// Neither extract pattern is used here; nested blocks are located by TryExtractBalanced
        /// instead, since these patterns stop at the first closing character.
        /// </summary>
        const string regexExtractEvent = @"\(([^)]+)\)";
        const string regexExtractAction = @"{([^}]+)}";

        /// <summary>
        /// Scans the command left to right and builds one event object per (...) block. Action
        /// blocks in {...} are skipped whole, so parentheses inside an action never become events.
        /// An unbalanced block stops the scan, but events found before it are still returned.
        /// </summary>
        internal static List<IEvent> GetEvents(string ContextId, string CommandId, string commandString, Script_Config config, List<string> messages, bool isBackgroundScript)
        {
            List<IEvent> events = new List<IEvent>();
            if (string.IsNullOrWhiteSpace(commandString))
                return events;

            for (int i = 0; i < commandString.Length; i++)
            {
                char c = commandString[i];
                if (c == '{')
                {
                    // action block; parse to matching '}' and skip
                    if (!TryExtractBalanced(commandString, i, '{', '}', out string content, out int end))
                    {
                        Log(ContextId + ":" + CommandId, messages, "EventTools:GetEvents", "Unbalanced { in command");
                        // Without a matching close there is no reliable place to resume scanning,
                        // so everything after this point is dropped.
                        break;
                    }
                    // skip action entirely
                    i = end;
                    continue;
                }
                if (c == '(')
                {
                    if (!TryExtractBalanced(commandString, i, '(', ')', out string content, out int end))
                    {
                        Log(ContextId + ":" + CommandId, messages, "EventTools:GetEvents", "Unbalanced ( in command");
                        break;
                    }
                    // Empty or whitespace-only parentheses, such as "()", are skipped silently
                    // with no message.
                    var caught = content?.Trim();
                    if (!string.IsNullOrEmpty(caught))
                    {
                        // This is only logged; the event is still parsed, and each event type's
                        // own Parse decides whether to reject it.
                        if (caught.Contains('#'))
                        {
                            Log(ContextId + ":" + CommandId, messages, "EventTools:GetEvents", "The event (" + caught + ") contains '#', which is not allowed in events.");
                        }
                        // With a count of 2, at most two parts come back: the name and the unsplit
                        // remainder. For example, "note:1,60" gives "note" and "1,60". Because of
                        // that limit the "> 2" test can never be true.
                        var eventParameters = caught.Split(":,".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
                        if (eventParameters.Length == 0 || eventParameters.Length > 2)
                        {
                            Log(ContextId + ":" + CommandId, messages, "EventTools:GetEvents", "The event (" + caught + ") has the wrong number of parameters");
                            i = end;
                            continue;
                        }
                        string eventName = eventParameters[0].ToLower().Trim();
                        IEvent eventObject = GetEventObject(eventName);
                        if (eventObject != null)
                        {
                            eventObject.IsBackgroundScript = isBackgroundScript;
                            eventObject.CommandID = CommandId;
                            eventObject.ContextID = ContextId;
                            // Parse receives the inner text without the parentheses; the whole
                            // command string is passed along as well.
                            if (eventObject.Parse(ContextId, commandString, caught, messages, config))
                                events.Add(eventObject);
                        }
                        else
                        {
                            Log(ContextId + ":" + CommandId, messages, "EventTools:GetEvents", "Cannot recognize the event (" + caught + ")");
                        }
                    }
                    // continue scanning after this event
                    i = end;
                    continue;
                }
            }

            return events;
        }

        /// <summary>
        /// Returns the text between the bracket at startIndex and its matching close, counting
        /// nesting depth. For example, "(a(b)c)" gives "a(b)c". A backslash skips the next
        /// character, so an escaped bracket never changes the depth. The backslash itself stays in
        /// the returned content.
        /// </summary>
        private static bool TryExtractBalanced(string text, int startIndex, char open, char close, out string content, out int endIndex)
        {
            content = null;
            endIndex = -1;
            if (startIndex < 0 || startIndex >= text.Length || text[startIndex] != open)
                return false;

            int depth = 0;
            for (int j = startIndex; j < text.Length; j++)
            {
                char k = text[j];
                if (k == open) { depth++; continue; }
                if (k == close)
                {
                    depth--;
                    if (depth == 0)
                    {
                        content = text.Substring(startIndex + 1, j - (startIndex + 1));
                        endIndex = j;
                        return true;
                    }
                    continue;
                }
                // escape handling inside blocks
                if (k == '\\' && j + 1 < text.Length)
                {
                    j++; // skip next char
                }
            }
            return false;
        }

        /// <summary>
        /// Returns an object of the selected event type
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        internal static IEvent GetEventObject(string name)
        {
            // "init+" cannot be part of a type name, so it is mapped to the initplusEvent class.
            string eventTypeName = name == "init+" ? "initplus" : name;
            // Names starting with "@" are references: a known timer name creates a timerEvent, and
            // any other name is treated as a variable event.
            if (eventTypeName.StartsWith("@"))
            {
                if (ScriptTimerController.IsTimer(name.TrimStart('@')))
                    eventTypeName = "timer";
                else
                    eventTypeName = "variable";
            }

            try
            {
                // Passing true makes an unknown type throw, and the catch below turns that into
                // null.
                Type t = Type.GetType("StreamDeck_Midi.Script.EventsV2." + eventTypeName + "Event", true);
                var ev = Activator.CreateInstance(t);
                if (ev == null)
                {
                    return null;
                }
                return (IEvent)ev;
            }
            catch (Exception)
            {
                return null;
            }
        }

        #region split entry tools
        // new for i18n parse
        internal static void SplitDecEntry(string parameterString, int defaultHighValue, out decimal lowValue, out decimal highValue, out bool isTransitionUp, out bool isTransitionDown, out string stringvalue, out string message, out bool hasWildcard)
        {
            // int.MaxValue as the default high means the value has no bounds, so the default low
            // becomes int.MinValue as well.
            lowValue = (decimal)(defaultHighValue == int.MaxValue ? int.MinValue : 0);
            highValue = (decimal)defaultHighValue;
            isTransitionUp = false;
            isTransitionDown = false;
            stringvalue = null;
            hasWildcard = false;
            message = string.Empty;


            if (string.IsNullOrWhiteSpace(parameterString))
                return;


            string entry = parameterString.Trim();
            if (entry.Contains('#'))
            {
                message = "cannot reference math expressions";
                return;
            }
            if (entry.Contains('@'))
            {
                message = "cannot reference variables";
                return;
            }


            if (entry == "*")    // wildcard far
            {
                highValue = (decimal)defaultHighValue;
                // A wildcard with a high of 16 is taken as a channel, which is 1-based, giving
                // 1..16 instead of 0..16.
                if (highValue == 16) // default channel
                    lowValue = 1;
                hasWildcard = true;
                return;
            }

            // A quoted entry becomes a text value. Trim strips every leading and trailing quote,
            // not just one pair.
            if (entry.StartsWith('\"'))
            {
                stringvalue = entry.Trim('\"');
                return;
            }


            if (Regex.IsMatch(entry, regexTransitionUp))
            {
                Match numberMatch = Regex.Match(entry, regexExtractNumber);
                if (numberMatch.Success
                    && decimal.TryParse(numberMatch.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
                {
                    lowValue = number;
                    highValue = number;
                    isTransitionUp = true;
                }
                else
                {
                }
                return;
            }
            if (Regex.IsMatch(entry, regexTransitionDown))
            {
                Match numberMatch = Regex.Match(entry, regexExtractNumber);
                if (numberMatch.Success
                    && decimal.TryParse(numberMatch.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
                {
                    lowValue = number;
                    highValue = number;
                    isTransitionDown = true;
                }
                else
                {
                }
                return;
            }
            // Handles intervals like "10-20", "-5 - 5" and "-10--2". The number extractor grabs
            // the dash as a minus sign, so "10-20" yields "10" and "-20". The second value is
            // flipped back to positive unless the text has "--", which means a real negative upper
            // bound, as in "-10--2" giving -10..-2.
            if (Regex.IsMatch(entry, regexInterval))
            {
                // get an array of the separate numbers
                entry = entry.Replace(" ", string.Empty); // to parse in correct culture
                MatchCollection numberMatch = Regex.Matches(entry, regexExtractNumber);
                // Any other count leaves the defaults in place with no message.
                if (numberMatch.Count == 2)
                {
                    if (decimal.TryParse(numberMatch[0].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
                        lowValue = number;
                    if (decimal.TryParse(numberMatch[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var numberHigh))
                    {
                        highValue = numberHigh;
                        if (!entry.Contains("--") && highValue < 0)
                            highValue = -highValue;
                    }
                    else
                        highValue = lowValue;

                    // A reversed interval collapses to the single low value and also sets the
                    // error message, which callers treat as invalid input.
                    if (highValue < lowValue)
                    {
                        highValue = lowValue; // zero-length interval (still a value)
                        message = "interval must be low-high";
                    }
                }
                return;
            }
            if (Regex.IsMatch(entry, regexNumber))      // single valued
            {
                Match numberMatch = Regex.Match(entry, regexExtractNumber);
                if (numberMatch.Success
                    && decimal.TryParse(numberMatch.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
                {
                    lowValue = number;
                    highValue = number;
                }
                else
                {
                }
                return;
            }
            // rest is string value
            stringvalue = entry;
        }

        /// <summary>
        /// Integer version of SplitDecEntry. Because int.TryParse is used, a fractional entry like
        /// "2.5" matches a pattern but fails to parse and silently keeps the defaults.
        /// </summary>
        internal static void SplitEntry(string parameterString, int defaultHighValue, out int lowValue, out int highValue, out bool isTransitionUp, out bool isTransitionDown, out string stringvalue, out string message, out bool hasWildcard)
        {
            lowValue = defaultHighValue == int.MaxValue ? int.MinValue : 0;
            highValue = defaultHighValue;
            isTransitionUp = false;
            isTransitionDown = false;
            stringvalue = null;
            hasWildcard = false;
            message = string.Empty;
            

            if (string.IsNullOrWhiteSpace(parameterString))
                return;
                

            string entry = parameterString.Trim();
            if (entry.Contains('#'))
            {
                message = "cannot reference math expressions";
                return;
            }
            if (entry.Contains('@'))
            {
                message = "cannot reference variables";
                return;
            }
            

            if(entry == "*")    // wildcard far
            {
                highValue = defaultHighValue;
                if (highValue == 16) // default channel
                    lowValue = 1;
                hasWildcard = true;
                return;
            }
            if (entry.StartsWith('\"'))
            {
                stringvalue = entry.Trim('\"');
                return;
            }


            if (Regex.IsMatch(entry, regexTransitionUp))
            {
                Match numberMatch = Regex.Match(entry, regexExtractNumber);
                if (numberMatch.Success
                    && int.TryParse(numberMatch.Value, out int number))
                {
                    lowValue = number;
                    highValue = number;
                    isTransitionUp = true;
                }
                else
                {
                }
                return;
            }
            if (Regex.IsMatch(entry, regexTransitionDown))
            {
                Match numberMatch = Regex.Match(entry, regexExtractNumber);
                if (numberMatch.Success
                    && int.TryParse(numberMatch.Value, out int number))
                {
                    lowValue = number;
                    highValue = number;
                    isTransitionDown = true;
                }
                else
                {
                }
                return;
            }
            if (Regex.IsMatch(entry, regexInterval))
            {
                // get an array of the separate numbers
                entry = entry.Replace(" ", string.Empty); // to parse in correct culture
                MatchCollection numberMatch = Regex.Matches(entry, regexExtractNumber);
                if (numberMatch.Count == 2)
                {
                    if (int.TryParse(numberMatch[0].Value, out int number))
                        lowValue = number;
                    if (int.TryParse(numberMatch[1].Value, out int numberHigh))
                    {
                        highValue = numberHigh;
                        if (!entry.Contains("--") && highValue < 0)
                            highValue = -highValue;
                    }
                    else
                        highValue = lowValue;

                    if (highValue < lowValue)
                    {
                        highValue = lowValue; // zero-length interval (still a value)
                        message = "interval must be low-high";
                    }
                }
                return;
            }
            if (Regex.IsMatch(entry, regexNumber))      // single valued
            {
                Match numberMatch = Regex.Match(entry, regexExtractNumber);
                if (numberMatch.Success
                    && int.TryParse(numberMatch.Value, out int number))
                {
                    lowValue = number;
                    highValue = number;
                }
                else
                {
                }
                return;
            }
            // rest is string value
            stringvalue = entry;
        }

        /// <summary>
        /// Version for channel and control parameters. Text, math, variables and transitions are
        /// refused with a message. Unlike SplitEntry, the defaults are 0..0 rather than
        /// 0..defaultHighValue, and anything it cannot parse sets a message instead of becoming a
        /// text value.
        /// </summary>
        internal static void SplitEntryNoTransition(string combinedValue, int defaultHighValue, out int lowValue, out int highValue, out string message)
        {
            lowValue = 0;
            highValue = 0;
            message = string.Empty;

            if (string.IsNullOrWhiteSpace(combinedValue))
                return;


            string entry = combinedValue.Trim();
            // The wildcard is checked before the rejections below, so "*" always succeeds.
            if (entry == "*")    // wildcard far
            {
                highValue = defaultHighValue;
                if (highValue == 16) // default channel
                    lowValue = 1;
                return;
            }
            if (entry.Contains('"'))
            {
                message = "cannot reference strings";
                return;
            }
            if (entry.Contains('#'))
            {
                message = "cannot reference math expressions";
                return;
            }
            if (entry.Contains('@'))
            {
                message = "cannot reference variables";
                return;
            }

            if (Regex.IsMatch(entry, regexTransitionUp) || Regex.IsMatch(entry, regexTransitionDown))
            {
                message = "channel and control parameters cannot use transitions";
                return;
            }

            if (Regex.IsMatch(entry, regexInterval))
            {
                // get an array of the separate numbers
                entry = entry.Replace(" ", string.Empty); // to parse in correct culture
                MatchCollection numberMatch = Regex.Matches(entry, regexExtractNumber);
                if (numberMatch.Count == 2)
                {
                    if (int.TryParse(numberMatch[0].Value, out int number))
                        lowValue = number;
                    if (int.TryParse(numberMatch[1].Value, out int numberHigh))
                    {
                        highValue = numberHigh;
                        if (!entry.Contains("--") && highValue < 0)
                            highValue = -highValue;
                    }
                    else
                        highValue = lowValue;

                    if (highValue < lowValue)
                    {
                        highValue = lowValue; // zero-length interval (still a value)
                        message = "interval must be low-high";
                    }
                }
                return;
            }
            if (Regex.IsMatch(entry, regexNumber))      // single valued
            {
                Match numberMatch = Regex.Match(entry, regexExtractNumber);
                if (numberMatch.Success
                    && int.TryParse(numberMatch.Value, out int number))
                {
                    lowValue = number;
                    highValue = number;
                }
                else
                {
                }
                return;
            }
            // value cannot be parsed
            message = "parameters cannot be parsed";
        }
        /// <summary>
        /// Older, simpler split with no messages and no support for negative numbers. A leading "-"
        /// is dropped as an empty part, so "-5" reads as 5, and "3-" or "-3" both give 3..3.
        /// Unparsable input quietly leaves the values at 0.
        /// </summary>
        internal static void SplitEntryNoTransition2(string combinedValue, int defaultHighValue, out int lowValue, out int highValue)
        {
            lowValue = 0;
            highValue = 0;

            if (string.IsNullOrWhiteSpace(combinedValue))
                return;


            if (combinedValue == "*")    // wildcard far
            {
                highValue = defaultHighValue;
                if (highValue == 16) // default channel
                    lowValue = 1;
            }
            else
            {
                string[] ch_values = combinedValue.Split("-".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
                if (ch_values.Length == 1)
                {
                    if (int.TryParse(ch_values[0], out int singleNumber))
                    {
                        lowValue = singleNumber;
                        highValue = singleNumber;
                    }
                }
                else if (ch_values.Length == 2)
                {
                    if (int.TryParse(ch_values[0], out int startNumber))
                        lowValue = startNumber;
                    if (int.TryParse(ch_values[1], out int endNumber))
                        highValue = endNumber;
                    else
                        highValue = lowValue;

                    if (highValue < lowValue)
                        highValue = lowValue; // zero length interval (still a value)
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns an empty string when the whole range fits in the 16-channel window that starts
        /// at config.FirstChannelNumber, and otherwise a user-facing error. For example, with a
        /// first channel of 1 the window is 1..16, and with 0 it is 0..15.
        /// </summary>
        internal static string IsChannelOK(int lowChannel, int highChannel, string eventString, Script_Config config)
        {
            int firstChannel = config.FirstChannelNumber;
            int lastChannel = firstChannel + 15;

            if (lowChannel >= firstChannel && lowChannel <= lastChannel && highChannel >= firstChannel && highChannel <= lastChannel)
                return string.Empty;


            return $"In the event ({eventString}), the channel must be within {firstChannel}-{lastChannel}";
        }


        /// <summary>
        /// Always records the message for the user; it is written to the plugin log only when
        /// logging is turned on, and then at WARN level.
        /// </summary>
        internal static void Log(string logText, List<string> messages, string hdr, string msg)
        {
            messages.Add(msg);
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"{hdr} [{logText} {msg}]");
        }

    }
}
