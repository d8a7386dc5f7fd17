using System.Globalization;
using System.Text.RegularExpressions;

namespace StreamDeck_Midi.Script.Events
{
    class EventTools
    {
        /// <summary>
        /// A transition down is written with the threshold between two '&lt;' marks, e.g. "&lt; 64
        /// &lt;", with optional spaces and an optional decimal part.
        /// </summary>
        private const string regexTransitionDown = @"^< ?-?\d+(\.\d+)? ?<$";
        /// <summary>
        /// A transition up is written with the threshold between two '&gt;' marks, e.g. "&gt; 64
        /// &gt;".
        /// </summary>
        private const string regexTransitionUp = @"^> ?-?\d+(\.\d+)? ?>$";
        /// <summary>
        /// An interval is two numbers joined by a single '-', each with an optional sign, e.g.
        /// "10-20", "-5 - 5" or "-10--2".
        /// </summary>
        private const string regexInterval = @"^-?\d+(\.\d+)? ?-{1} ?-?\d+(\.\d+)?$";
        private const string regexNumber = @"^-?\d+(\.\d+)?$";
        private const string regexExtractNumber = @"-?\d+(\.\d+)?";
        /// <summary>
        /// Captures each "(...)" group; a group stops at the first ')', so event text cannot
        /// contain a closing parenthesis.
        /// </summary>
        private const string regexExtractEvent = @"\(([^)]+)\)";
        /// <summary>
        /// Captures each "{...}" action block, which GetEvents removes before it looks for events.
        /// </summary>
        private const string regexExtractAction = @"{([^}]+)}";

        /// <summary>
        /// Builds one event object per recognised "(...)" group. Unparsable or unknown groups are
        /// logged to messages and skipped, so the result can be empty but never holds a failed
        /// event.
        /// </summary>
        internal static List<IEvent> GetEvents(string ContextId, string CommandId, string commandString, Script_Config config, List<string> messages, bool isBackgroundScript)
        {
            List<IEvent> ret = new List<IEvent>();
            string s = commandString;
            // Action blocks are removed first so that parentheses inside an action are never taken
            // as events.
            MatchCollection matchesA = Regex.Matches(commandString, regexExtractAction);
            foreach (Match matchA in matchesA)
            {
                s = s.Replace(matchA.Value, string.Empty);
            }

            MatchCollection matches = Regex.Matches(s, regexExtractEvent);
            foreach (Match match in matches)
            {
                if (String.IsNullOrEmpty(match.Value))
                {
                    continue;
                }

                string eventBase = match.Value.Trim(" ()".ToCharArray());
                if (string.IsNullOrEmpty(eventBase))
                {
                    continue;
                }

                // The text is split on the first ':' or ','. The limit of 2 keeps the remaining
                // parameters together for the event's own Parse.
                string[] eventParts = eventBase.Split(":,".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
                if (eventParts.Length == 0 || eventParts.Length > 2)
                {
                    Log(ContextId + ":" + CommandId, messages, "EventTools:GetEvents", $"The event ({eventBase}) has the wrong number of parameters");
                    continue;
                }

                // Event Type is in first part of split
                string eventType = eventParts[0].ToLower().Trim();
                IEvent oEvent = GetEventObject(eventType);
                if (oEvent != null)
                {
                    oEvent.IsBackgroundScript = isBackgroundScript;
                    oEvent.CommandID = CommandId;
                    oEvent.ContextID = ContextId;

                    // Parse receives the unmodified command string and the trimmed event text, not
                    // the split parts.
                    if (oEvent.Parse(ContextId, commandString, eventBase, messages, config))
                        ret.Add(oEvent);
                }
                else
                {
                    Log(ContextId + ":" + CommandId, messages, "EventTools:GetEvents", "Cannot recognize the event (" + eventBase + ")");
                }
            }

            return ret;
        }

        /// <summary>
        /// Resolves an event keyword to a class by name, so "noteoff" becomes noteoffEvent. A new
        /// event type only needs a class named "&lt;keyword&gt;Event" in this namespace.
        /// </summary>
        internal static IEvent GetEventObject(string name)
        {
            // "init+" cannot appear in a type name, so it is mapped to initplusEvent.
            string n = name == "init+" ? "initplus" : name;
            // Is a variable?
            if (n.StartsWith("@"))
            {
                // A name starting with '@' is a timer if ScriptTimerController knows it, and
                // otherwise a variable.
                if (ScriptTimerController.IsTimer(name.TrimStart('@')))
                    n = "timer";
                else
                    n = "variable";
            }

            try
            {
                // The type lookup is case-sensitive, so callers must pass the keyword in lower
                // case, as GetEvents does.
                Type type = Type.GetType("StreamDeck_Midi.Script.Events." + n + "Event", true);

                object? obj = Activator.CreateInstance(type);
                if (obj == null)
                {
                    return null;
                }

                return (IEvent)obj;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// This is the decimal twin of SplitEntry with the same rules. Numbers are parsed with the
        /// invariant culture, so "1.5" works whatever the system locale is.
        /// </summary>
        internal static void SplitDecEntry(string parameterString, int defaultHighValue, out decimal lowValue, out decimal highValue, out bool isTransitionUp, out bool isTransitionDown, out string stringvalue, out string message, out bool hasWildcard)
        {
            // When the caller passes int.MaxValue as the default high value, the default range is
            // open at both ends (int.MinValue to int.MaxValue). For any other default it starts at
            // 0.
            lowValue = (decimal)(defaultHighValue == int.MaxValue ? int.MinValue : 0);
            highValue = (decimal)defaultHighValue;
            isTransitionUp = false;
            isTransitionDown = false;
            stringvalue = null;
            hasWildcard = false;
            message = string.Empty;
            if (string.IsNullOrWhiteSpace(parameterString))
                return;

            string value = parameterString.Trim();
            if (value.Contains('#'))
            {
                message = "cannot reference math expressions";
            }
            else if (value.Contains('@'))
            {
                message = "cannot reference variables";
            }
            else if (value == "*")
            {
                highValue = (decimal)defaultHighValue;
                // A wildcard with a default high value of 16 is a channel range, so it spans 1-16
                // instead of 0-16.
                if (highValue == 1 << 4) lowValue = (decimal)1;
                hasWildcard = true;
            }
            else if (value.StartsWith('\"'))
            {
                // String value
                stringvalue = value.Trim('\"');
            }
            else if (Regex.IsMatch(value, regexTransitionUp))
            {
                // Transition up
                Match match = Regex.Match(value, regexExtractNumber);
                if (match.Success && decimal.TryParse(match.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal i))
                {
                    lowValue = i;
                    highValue = i;
                    isTransitionUp = true;
                }
            }
            else if (Regex.IsMatch(value, regexTransitionDown))
            {
                // Transition down
                Match match = Regex.Match(value, regexExtractNumber);
                if (match.Success && decimal.TryParse(match.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal i))
                {
                    lowValue = i;
                    highValue = i;
                    isTransitionDown = true;
                }
            }
            else if (Regex.IsMatch(value, regexInterval))
            {
                // Interval
                value = value.Replace(" ", string.Empty);
                MatchCollection matches = Regex.Matches(value, regexExtractNumber);
                if (matches.Count == 2)
                {
                    if (decimal.TryParse(matches[0].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal a))
                        lowValue = a;
                    if (decimal.TryParse(matches[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal b))
                    {
                        highValue = b;
                        // Without "--", the interval regex counts the '-' as the separator, so the
                        // extracted second number picks up a stray minus sign and is flipped back.
                        // For example, "-5-3" gives the matches -5 and -3, and the result is
                        // -5..3.
                        if (!value.Contains("--") && highValue < 0)
                            highValue = -highValue;
                    }
                    else highValue = lowValue;

                    // A reversed interval such as "20-10" collapses to the single value 20 and
                    // reports an error.
                    if (highValue < lowValue)
                    {
                        highValue = lowValue;
                        message = "interval must be low-high";
                    }
                }
            }
            else if (Regex.IsMatch(value, regexNumber))
            {
                // Number
                Match match = Regex.Match(value, regexExtractNumber);
                if (match.Success && decimal.TryParse(match.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal i))
                {
                    lowValue = i;
                    highValue = i;
                }
            }
            else
            {
                // Regard it as a string
                stringvalue = value;
            }
        }

        /// <summary>
        /// Parses one parameter into a low/high range plus flags. Each form sets the outputs as
        /// follows: a number gives low == high; "a-b" gives an interval; "&gt;n&gt;" or "&lt;n&lt;"
        /// gives a transition at n; "*" gives the default range; a quoted or unmatched text goes to
        /// stringvalue. On error, message is set and the defaults remain.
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

            string value = parameterString.Trim();
            if (value.Contains('#'))
            {
                message = "cannot reference math expressions";
            }
            else if (value.Contains('@'))
            {
                message = "cannot reference variables";
            }
            else if (value == "*")
            {
                highValue = defaultHighValue;
                if (highValue == 1 << 4) lowValue = 1;
                hasWildcard = true;
            }
            else if (value.StartsWith('\"'))
            {
                // String value
                stringvalue = value.Trim('\"');
            }
            else if (Regex.IsMatch(value, regexTransitionUp))
            {
                // Transition up
                Match match = Regex.Match(value, regexExtractNumber);
                // int.TryParse fails on a decimal such as "> 1.5 >", and the defaults then remain
                // with no message.
                if (match.Success && int.TryParse(match.Value, out int i))
                {
                    lowValue = i;
                    highValue = i;
                    isTransitionUp = true;
                }
            }
            else if (Regex.IsMatch(value, regexTransitionDown))
            {
                // Transition down
                Match match = Regex.Match(value, regexExtractNumber);
                if (match.Success && int.TryParse(match.Value, out int i))
                {
                    lowValue = i;
                    highValue = i;
                    isTransitionDown = true;
                }
            }
            else if (Regex.IsMatch(value, regexInterval))
            {
                // Interval
                value = value.Replace(" ", string.Empty);
                MatchCollection matches = Regex.Matches(value, regexExtractNumber);
                if (matches.Count == 2)
                {
                    if (int.TryParse(matches[0].Value, out int a))
                        lowValue = a;
                    if (int.TryParse(matches[1].Value, out int b))
                    {
                        highValue = b;
                        // This applies the same sign correction as the decimal version. For
                        // example, "-5-3" gives -5..3 and "-10--2" gives -10..-2.
                        if (!value.Contains("--") && highValue < 0)
                            highValue = -highValue;
                    }
                    else highValue = lowValue;
                    if (highValue < lowValue)
                    {
                        highValue = lowValue;
                        message = "interval must be low-high";
                    }
                }
            }
            else if (Regex.IsMatch(value, regexNumber))
            {
                // Number
                Match match = Regex.Match(value, regexExtractNumber);
                if (match.Success && int.TryParse(match.Value, out int i))
                {
                    lowValue = i;
                    highValue = i;
                }
            }
            else
            {
                // Regard it as a string
                stringvalue = value;
            }
        }

        /// <summary>
        /// This is the parser for channel and control parameters, where only "*", a number or an
        /// interval is allowed. The range defaults to 0..0 when the input is empty or invalid.
        /// </summary>
        internal static void SplitEntryNoTransition(string combinedValue, int defaultHighValue, out int lowValue, out int highValue, out string message)
        {
            lowValue = 0;
            highValue = 0;
            message = string.Empty;
            if (string.IsNullOrWhiteSpace(combinedValue))
                return;

            string value = combinedValue.Trim();
            if (value == "*")
            {
                highValue = defaultHighValue;
                // A channel wildcard (default 16) gives channels 1-16.
                if (highValue == 1 << 4) lowValue = 1;
                return;
            }

            if (value.Contains('\"'))
            {
                message = "cannot reference strings";
            }
            else if (value.Contains('#'))
            {
                message = "cannot reference math expressions";
            }
            else if (value.Contains('@'))
            {
                message = "cannot reference variables";
            }
            else if (Regex.IsMatch(value, regexTransitionUp) || Regex.IsMatch(value, regexTransitionDown))
            {
                message = "channel and control parameters cannot use transitions";
            }
            else if (Regex.IsMatch(value, regexInterval))
            {
                // Interval
                value = value.Replace(" ", string.Empty);
                MatchCollection matches = Regex.Matches(value, regexExtractNumber);
                if (matches.Count == 2)
                {
                    if (int.TryParse(matches[0].Value, out int a))
                        lowValue = a;
                    if (int.TryParse(matches[1].Value, out int b))
                    {
                        highValue = b;
                        if (!value.Contains("--") && highValue < 0)
                            highValue = -highValue;
                    }
                    else highValue = lowValue;

                    if (highValue < lowValue)
                    {
                        highValue = lowValue;
                        message = "interval must be low-high";
                    }
                }
            }
            else if (Regex.IsMatch(value, regexNumber))
            {
                // Number
                Match match = Regex.Match(value, regexExtractNumber);
                if (match.Success && int.TryParse(match.Value, out int i))
                {
                    lowValue = i;
                    highValue = i;
                }
            }
            else
                message = "parameters cannot be parsed";
        }

        /// <summary>
        /// A simpler split on the first '-' with no error reporting. Negative numbers are not
        /// supported, because a leading '-' is removed as an empty entry.
        /// </summary>
        internal static void SplitEntryNoTransition2(string combinedValue, int defaultHighValue, out int lowValue, out int highValue)
        {
            lowValue = 0;
            highValue = 0;
            if (string.IsNullOrWhiteSpace(combinedValue))
                return;

            if (combinedValue == "*")
            {
                highValue = defaultHighValue;
                if (highValue == 1 << 4) lowValue = 1;
                return;
            }

            // With a limit of 2 and empty entries removed, "-5" gives the single part "5" and "3-"
            // gives just "3".
            string[] p = combinedValue.Split("-".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 1)
            {
                if (int.TryParse(p[0], out int i))
                {
                    lowValue = i;
                    highValue = i;
                }
            }
            else if (p.Length == 2)
            {
                if (int.TryParse(p[0], out int i))
                    lowValue = i;

                if (int.TryParse(p[1], out int j))
                    highValue = j;
                else
                    highValue = lowValue;

                if (highValue < lowValue)
                    highValue = lowValue;
            }
        }

        /// <summary>
        /// Returns an empty string when both ends lie within the 16 channels starting at
        /// FirstChannelNumber, and an error text otherwise. For example, a first channel of 1
        /// allows 1-16.
        /// </summary>
        internal static string IsChannelOK(int lowChannel, int highChannel, string eventString, Script_Config config)
        {
            // The valid range spans 16 channels, starting at the configured first channel number.
            int lowvalue = config.FirstChannelNumber;
            int highvalue = lowvalue + 15;

            if (lowChannel >= lowvalue && lowChannel <= highvalue && highChannel >= lowvalue && highChannel <= highvalue)
                return string.Empty;
            else
                return $"In the event ({eventString}), the channel must be within {lowvalue}-{highvalue}";
        }

        /// <summary>
        /// Always adds msg to messages. The warning log happens only when logging is enabled.
        /// </summary>
        internal static void Log(string logText, List<string> messages, string hdr, string msg)
        {
            messages.Add(msg);

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"{hdr} [{logText} {msg}]");
        }
    }
}
