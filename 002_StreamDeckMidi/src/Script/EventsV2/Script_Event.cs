using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Midi;
using Midi.Messages;

namespace StreamDeck_Midi.Script.EventsV2
{
    public class Script_Event
    {
        const string regexTransitionDown = @"^< ?-?\d+(\.\d+)? ?<$";
        const string regexTransitionUp = @"^> ?-?\d+(\.\d+)? ?>$";
        const string regexInterval = @"^-?\d+(\.\d+)? ?-{1} ?-?\d+(\.\d+)?$";
        const string regexNumber = @"^-?\d+(\.\d+)?$";
        const string regexExtractNumber = @"-?\d+(\.\d+)?";
        const string regexExtractEvent = @"\(([^)]+)\)";
        const string regexExtractAction = @"{([^}]+)}";
        public eEvent_Type EventType { get; set; }
        public int eventCounter { get; set; }
        public List<byte> Sysex { get; set; }
        public string ID { get; private set; }
        public Script_Action EventData { get; set; } = new Script_Action();
        public DateTime lastEventReceivedAt { get; set; } = DateTime.MinValue;
        public Script_Action lastEventData { get; set; } = new Script_Action();
        public string OriginalString { get; set; }
        public bool IsInitPlus { get; set; }
        public bool IsBackgroundScript { get; set; }
        public string CommandID { get; set; }
        public string ContextID { get; set; }
        internal string LogText { get { return $"{ContextID}:{CommandID}"; } }

        internal Script_Config Config { get; set; } = new Script_Config();
        internal Event_characteristics Characteristics_Value { get; set; } = new Event_characteristics();
        internal Event_characteristics Characteristics_Channel { get; set; } = new Event_characteristics();
        internal Event_characteristics Characteristics_Control { get; set; } = new Event_characteristics();

        /* LIFECYCLE */
        public Script_Event()
        {
            ID = Guid.NewGuid().ToString("N");
        }

        /* UTILITY */
        public override string ToString()
        {
            try
            {
                switch (EventType)
                {
                    case eEvent_Type.CC:
                        return $"cc:{GetChannel()},{GetControl()},{GetValue()}";
                    case eEvent_Type.PC:
                        return $"pc:{GetChannel()},{GetControl()}";
                    case eEvent_Type.NoteOn:
                        return $"noteon:{GetChannel()},{GetControl()},{GetValue()}";
                    case eEvent_Type.NoteOff:
                        return $"noteoff:{GetChannel()},{GetControl()},{GetValue()}";
                    case eEvent_Type.State:
                        if (EventData != null)
                            return $"state:{Enum.GetName(typeof(eState), EventData.State)}";
                        else
                            return $"state:unknown";
                    case eEvent_Type.Init:
                        return $"init";
                    case eEvent_Type.TimeCode:
                        return $"timecode";
                    case eEvent_Type.Press:
                        return $"press";
                    case eEvent_Type.Release:
                        return $"release";
                    case eEvent_Type.Variable:
                        return $"variable:{EventData?.Variable},{GetValue()}";
                    case eEvent_Type.NRPN:
                        return $"nrpn:{GetChannel()},{GetControl()},{GetValue()}";
                    case eEvent_Type.CP:
                        return $"cp:{GetChannel()},{GetValue()}";
                    case eEvent_Type.PB:
                        return $"pb:{GetChannel()},{GetValue()}";
                    case eEvent_Type.Sysex:
                        return $"sysex:{EventData.Sysex}";
                    case eEvent_Type.Fader:
                        return $"fader:{GetValue()}";
                    case eEvent_Type.VPot:
                        return $"vpot:{GetValue()}";
                    case eEvent_Type.Timer:
                        return $"timer:{EventData?.Variable},{GetValue()}";
                    case eEvent_Type.DeepLink:
                        deeplinkEvent deeplinkEvent = this as deeplinkEvent;
                        return $"deeplink:{deeplinkEvent?.Characteristics_Channel?.OriginalString},{deeplinkEvent?.Characteristics_Control?.OriginalString},{deeplinkEvent?.Characteristics_Value?.OriginalString}";
                    case eEvent_Type.DeviceConnected:
                        return $"deviceconnected:{EventData?.StringValue}";
                    case eEvent_Type.DeviceDisConnected:
                        return $"devicedisconnected:{EventData?.StringValue}";
                    case eEvent_Type.Selection:
                        return $"selectedfromlist:{EventData?.StringValue}";
                    default:
                        return $"unknown";
                }
            }
            catch
            {
                return "Unknown";
            }
        }
        private object GetChannel()
        {
            if (Characteristics_Channel == null)
                return "null";
            else
                return Characteristics_Channel.lowValueInt == Characteristics_Channel.highValueInt ? $"{Characteristics_Channel.lowValueInt}" : $"{Characteristics_Channel.lowValueInt}-{Characteristics_Channel.highValueInt}";
        }
        private object GetControl()
        {
            if (Characteristics_Control == null)
                return "null";
            else
                return Characteristics_Control.lowValueInt == Characteristics_Control.highValueInt ? $"{Characteristics_Control.lowValueInt}" : $"{Characteristics_Control.lowValueInt}-{Characteristics_Control.highValueInt}";
        }
        private object GetValue()
        {
            if (Characteristics_Value == null) return "null";
            if (Characteristics_Value.isTransitionDown) return $"<{Characteristics_Value.lowValue}<";
            if (Characteristics_Value.isTransitionUp) return $">{Characteristics_Value.lowValue}>";
            if (Characteristics_Value.lowValue is string str) return $"'{str}'";
            return Characteristics_Value.lowValueInt == Characteristics_Value.highValueInt ? $"{Characteristics_Value.lowValueInt}" : $"{Characteristics_Value.lowValueInt}-{Characteristics_Value.highValueInt}";
        }

        /* CHARACTERISTICS */
        internal bool Are_Characteristics_Fulfilled(Event_characteristics characteristics, object previousValue, object value, bool transitionAllowed = true, bool intervalAllowed = true)
        {
            if (characteristics == null)
                return false;
            // A non-empty message means parsing reported a problem. Such characteristics never
            // match, so a bad pattern cannot fire by accident.
            if (!string.IsNullOrEmpty(characteristics.message))
                return false;
            if (!characteristics.isValid)
                return false;

            // For a variable reference, the stored characteristics only hold the variable name;
            // the comparison uses a fresh parse of the variable's current value, so the match
            // follows the variable as it changes.
            Event_characteristics effective = characteristics;

            if (characteristics.isVariableReference)
            {
                // A missing variable makes the condition false, even when the reference is
                // negated.
                object resolved = VariableController.GetVariable(ContextID, characteristics.lowValue.ToString(), null);
                if (resolved == null)
                    return false;

                // The value is re-parsed with a fixed upper default of 16383, and the negation
                // from the outer string is carried over. For example, "!@x" with x = "5-9" matches
                // values outside 5..9.
                effective = Validate_Characteristics(resolved.ToString(), 16383, transitionAllowed, intervalAllowed, false);
                if (!string.IsNullOrEmpty(effective.message))
                    return false;
                effective.isNegated = characteristics.isNegated;
            }
            // "*" matches every value, including null or non-numeric input. A negated match-all
            // always yields false.
            if (effective.isMatchAll)
            {
                return !effective.isNegated;
            }

            bool result = false;

            // A regex(...) wrapper takes precedence over wildcard, literal and numeric handling. A
            // string that starts with "regex" but is malformed never matches.
            RegexExtractionStatus regexStatus = TryExtractRegex(effective.EventString, out string pattern);
            if (regexStatus == RegexExtractionStatus.Ok)
            {
                string valueString = value?.ToString() ?? string.Empty;
                try
                {
                    // The pattern is compiled on every call. A bad pattern counts as no match
                    // instead of throwing.
                    result = System.Text.RegularExpressions.Regex.IsMatch(valueString,
                                                                          pattern,
                                                                          System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                                                                          System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                }
                catch
                {
                    result = false;
                }
            }
            else if (regexStatus == RegexExtractionStatus.Incomplete)
            {
                result = false;
            }
            else if (effective.hasWildcard)
            {
                string valueString = value?.ToString() ?? string.Empty;
                // The pattern is escaped first, so only * and ? act as wildcards. For example,
                // "ab*.x?" becomes ^ab.*\.x.$ and is matched case-insensitively against the whole
                // value.
                string wildcardPattern = "^" + System.Text.RegularExpressions.Regex.Escape(effective.EventString)
                                                                                   .Replace("\\*", ".*")
                                                                                   .Replace("\\?", ".") + "$";
                result = System.Text.RegularExpressions.Regex.IsMatch(valueString,
                                                                      wildcardPattern,
                                                                      System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            else if (effective.isExplicitString)
            {
                var lit = effective.EventString ?? string.Empty;
                var val = value?.ToString() ?? string.Empty;
                result = string.Equals(val, lit, StringComparison.OrdinalIgnoreCase);
            }
            else if (value is string valueAsString)
            {
                // A string value is compared as text, even when it looks numeric. For example, the
                // condition "5" does not match the value "05".
                result = string.Equals(valueAsString, effective.EventString, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                bool numericOk = false;
                decimal valueDecimal = default;

                if (value is int vi) { valueDecimal = vi; numericOk = true; }
                else if (value is decimal vd) { valueDecimal = vd; numericOk = true; }
                else if (value is IConvertible)
                {
                    // Other convertible values, such as long, double or a numeric string, go
                    // through decimal. A value that cannot convert falls back to string comparison
                    // below.
                    try { valueDecimal = Convert.ToDecimal(value, CultureInfo.InvariantCulture); numericOk = true; }
                    catch { numericOk = false; }
                }

                if (numericOk)
                {
                    // Transitions need a previous value. With no previous value, a transition
                    // condition is checked as the interval low..high, which equals the threshold.
                    if (previousValue != null && (effective.isTransitionUp || effective.isTransitionDown))
                    {
                        decimal thr = effective.lowValueDecimal;

                        bool prevOk = false;
                        decimal prevDec = default;

                        if (previousValue is int pi) { prevDec = pi; prevOk = true; }
                        else if (previousValue is decimal pd) { prevDec = pd; prevOk = true; }
                        else if (previousValue is IConvertible)
                        {
                            try { prevDec = Convert.ToDecimal(previousValue, CultureInfo.InvariantCulture); prevOk = true; }
                            catch { prevOk = false; }
                        }

                        // An upward crossing needs previous < threshold <= current. For example,
                        // with ">64>", a change from 60 to 64 fires, but 64 to 70 does not. If the
                        // previous value cannot be converted, only an exact hit on the threshold
                        // counts.
                        if (effective.isTransitionUp)
                            result = prevOk ? (prevDec < thr && valueDecimal >= thr) : (valueDecimal == thr);
                        else if (effective.isTransitionDown)
                            result = prevOk ? (prevDec > thr && valueDecimal <= thr) : (valueDecimal == thr);
                    }
                    else
                    {
                        // Both bounds are inclusive. For a single number, low and high are equal,
                        // so this becomes an equality test.
                        result = valueDecimal >= effective.lowValueDecimal && valueDecimal <= effective.highValueDecimal;
                    }
                }
                else
                {
                    string valueString = value?.ToString() ?? string.Empty;
                    result = string.Equals(valueString, effective.EventString, StringComparison.OrdinalIgnoreCase);
                }
            }

            if (effective.isNegated)
                result = !result;

            return result;
        }
        /// <summary>
        /// Values are equal if they are the same object, equal and of the same type, numerically
        /// equal (for example 5 and 5.0m), or equal as text ignoring case.
        /// </summary>
        private static bool ContentEquals(object a, object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;

            if (a.GetType() == b.GetType() && a.Equals(b)) return true;

            if (TryToDecimal(a, out var da) && TryToDecimal(b, out var db))
            {
                return da == db;
            }

            var sa = a as string ?? a.ToString();
            var sb = b as string ?? b.ToString();
            return string.Equals(sa, sb, StringComparison.OrdinalIgnoreCase);
        }
        internal Event_characteristics Validate_Characteristics(string eventString,
                                                                object defaultHighValue,
                                                                bool transitionAllowed,
                                                                bool intervalAllowed,
                                                                bool mustBeNumeric = false)
        {
            Event_characteristics validationResult = new Event_characteristics();

            // An empty or blank string gives default characteristics with no flags set.
            if (string.IsNullOrWhiteSpace(eventString))
                return validationResult;

            validationResult.EventString = eventString.Trim();
            validationResult.OriginalString = eventString.Trim();

            if (validationResult.EventString.StartsWith("!"))
            {
                validationResult.isNegated = true;
                validationResult.EventString = validationResult.EventString.Substring(1).Trim();
            }

            // A variable reference is resolved only when matching. Everything after '@' is stored
            // as the name and is not validated here.
            if (validationResult.EventString.StartsWith('@'))
            {
                validationResult.isVariableReference = true;
                validationResult.lowValue = validationResult.EventString.TrimStart('@').Trim();
                return validationResult;
            }

            // Only a single pair of quotes around the text makes an explicit literal. For example,
            // "\"a\"b\"" falls through and is rejected later because it contains a quote.
            if ((mustBeNumeric == false) && (validationResult.EventString.Length >= 2) && (validationResult.EventString[0] == '"') &&
                                            (validationResult.EventString[validationResult.EventString.Length - 1] == '"') &&
                                            (validationResult.EventString.IndexOf('"', 1, validationResult.EventString.Length - 2) == -1))
            {
                validationResult.EventString = validationResult.EventString.Trim('"');
                validationResult.lowValue = validationResult.EventString;
                validationResult.highValue = validationResult.EventString;
                validationResult.isExplicitString = true;
                return validationResult;
            }

            // Any * or ? marks the string as a wildcard pattern, so a pattern like "1*" is never
            // parsed as a number.
            if (validationResult.EventString.Contains('*') || validationResult.EventString.Contains('?'))
                validationResult.hasWildcard = true;

            if (validationResult.EventString == "*")
            {
                if (validationResult.isNegated)
                {
                    validationResult.isMatchAll = true;
                    validationResult.message = "pattern '!*' will always be false";
                    return validationResult;
                }
                // A bare "*" spans up to defaultHighValue. When that is 16, the low end becomes 1,
                // so the range reads 1-16 instead of starting at 0.
                validationResult.highValue = defaultHighValue;
                validationResult.isMatchAll = true;
                if (validationResult.highValueDecimal == 16) validationResult.lowValue = (int)1;
                return validationResult;
            }

            if (validationResult.hasWildcard)
            {
                if (mustBeNumeric && !IsPureNumericWithWildcards(validationResult.EventString))
                {
                    validationResult.message = "must be a number";
                    return validationResult;
                }
                return validationResult;
            }

            var regexStatus = TryExtractRegexPattern(validationResult.EventString, out string pattern);
            if (regexStatus == RegexExtractionStatus.Ok)
            {
                try
                {
                    // The pattern is built once only to check that it is valid. It is still
                    // flagged isRegex when invalid, but the message keeps it from ever matching.
                    _ = new System.Text.RegularExpressions.Regex(pattern,
                                                                 System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                                                                 System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                }
                catch (Exception ex)
                {
                    validationResult.message = $"invalid regex pattern ({ex.Message})";
                }

                validationResult.isRegex = true;
                return validationResult;
            }
            else if (regexStatus == RegexExtractionStatus.Incomplete)
            {
                validationResult.message = "incomplete regex pattern syntax (expected regex(<pattern>))";
                return validationResult;
            }

            if (validationResult.EventString.Contains('\"'))
            {
                validationResult.message = mustBeNumeric ? "must be a number" : "cannot reference strings";
                return validationResult;
            }

            if (validationResult.EventString.Contains('#'))
            {
                validationResult.message = mustBeNumeric ? "must be a number" : "cannot reference math expressions";
                return validationResult;
            }

            // Transitions have the form "<n<" or ">n>", with optional spaces and a sign. The first
            // number found is the threshold. For example, "> -5 >" gives -5.
            if (System.Text.RegularExpressions.Regex.IsMatch(validationResult.EventString, regexTransitionUp) ||
                System.Text.RegularExpressions.Regex.IsMatch(validationResult.EventString, regexTransitionDown))
            {
                if (transitionAllowed == false)
                {
                    validationResult.message = "transitions cannot be used for this event";
                    return validationResult;
                }

                var match = System.Text.RegularExpressions.Regex.Match(validationResult.EventString, regexExtractNumber);
                if (match.Success && decimal.TryParse(match.Value,
                                                      System.Globalization.NumberStyles.Number,
                                                      System.Globalization.CultureInfo.InvariantCulture,
                                                      out decimal number))
                {
                    validationResult.lowValue = number;
                    validationResult.highValue = number;

                    if (System.Text.RegularExpressions.Regex.IsMatch(validationResult.EventString, regexTransitionUp))
                        validationResult.isTransitionUp = true;
                    else
                        validationResult.isTransitionDown = true;

                    return validationResult;
                }
                else
                {
                    validationResult.message = "transition threshold cannot be parsed";
                    return validationResult;
                }
            }

            if (System.Text.RegularExpressions.Regex.IsMatch(validationResult.EventString, regexInterval))
            {
                if (intervalAllowed == false)
                {
                    validationResult.message = "intervals cannot be used for this event";
                    return validationResult;
                }

                // Spaces are removed before extracting numbers. For example, "10 - -5" becomes
                // "10--5", which yields the numbers 10 and -5.
                validationResult.EventString = validationResult.EventString.Replace(" ", string.Empty);
                var matches = System.Text.RegularExpressions.Regex.Matches(validationResult.EventString, regexExtractNumber);
                if (matches.Count == 2)
                {
                    if (decimal.TryParse(matches[0].Value,
                                         System.Globalization.NumberStyles.Number,
                                         System.Globalization.CultureInfo.InvariantCulture,
                                         out decimal lowNumber))
                        validationResult.lowValue = lowNumber;

                    if (decimal.TryParse(matches[1].Value,
                                         System.Globalization.NumberStyles.Number,
                                         System.Globalization.CultureInfo.InvariantCulture,
                                         out decimal highNumber))
                    {
                        validationResult.highValue = highNumber;

                        // Without "--", the regex extraction reads the separating dash as a sign.
                        // For example, "3-7" yields 3 and -7, so the sign is flipped back to 7.
                        if ((validationResult.EventString.Contains("--") == false) && (validationResult.highValueDecimal < 0))
                        {
                            var hv = validationResult.highValue;
                            if (hv is int hiInt) validationResult.highValue = -hiInt;
                            else if (hv is decimal hiDec) validationResult.highValue = -hiDec;
                        }
                    }
                    else
                    {
                        validationResult.highValue = validationResult.lowValue;
                    }

                    // A reversed range such as "9-2" is replaced with a fresh result that carries
                    // only the error message.
                    if (validationResult.highValueDecimal < validationResult.lowValueDecimal)
                    {
                        validationResult = new Event_characteristics() { message = $"interval must be low-high" };
                    }

                    return validationResult;
                }
                else
                {
                    validationResult.message = "interval cannot be parsed";
                    return validationResult;
                }
            }

            if (System.Text.RegularExpressions.Regex.IsMatch(validationResult.EventString, regexNumber))
            {
                var match = System.Text.RegularExpressions.Regex.Match(validationResult.EventString, regexExtractNumber);
                if (match.Success && decimal.TryParse(match.Value,
                                                      System.Globalization.NumberStyles.Number,
                                                      System.Globalization.CultureInfo.InvariantCulture,
                                                      out decimal number))
                {
                    validationResult.lowValue = number;
                    validationResult.highValue = number;
                    return validationResult;
                }
                else
                {
                    validationResult.message = mustBeNumeric ? "must be a number" : "number cannot be parsed";
                    return validationResult;
                }
            }

            if (mustBeNumeric)
            {
                validationResult.message = "must be a number";
                return validationResult;
            }

            // Any remaining text becomes a case-insensitive literal, the same as a quoted string.
            validationResult.isExplicitString = true;
            validationResult.lowValue = validationResult.EventString;
            validationResult.highValue = validationResult.EventString;
            return validationResult;
        }

        //Resolve low and high from the characteristics, falling back to defaultLow/defaultHigh - a variable reference is looked up and may be written back to the characteristics
        internal void ResolveRange(Event_characteristics characteristics, int defaultLow, int defaultHigh, out int low, out int high, bool adjustCharacteristics = false)
        {
            // Without characteristics, the defaults are used. Otherwise the stored low and high
            // are used.
            low = characteristics?.lowValueInt ?? defaultLow;
            high = characteristics?.highValueInt ?? defaultHigh;

            if (characteristics == null || !characteristics.isVariableReference)
                return;

            var variableName = characteristics.lowValue?.ToString();
            if (string.IsNullOrWhiteSpace(variableName))
                return;

            var variable = VariableController.GetVariable(ContextID, variableName, null);
            if (variable == null)
                return;

            try
            {
                // A variable's number sets both ends, truncated toward zero for decimals. The int
                // and decimal paths return before writing back, even when adjustCharacteristics is
                // set.
                if (variable is int vi) { high = low = vi; return; }
                if (variable is decimal vc) { high = low = (int)vc; return; }
                if (variable is IConvertible)
                {
                    var n = Convert.ToDecimal(variable, CultureInfo.InvariantCulture);
                    high = low = (int)n;
                    if (adjustCharacteristics) { characteristics.lowValue = low; characteristics.highValue = high; }
                    return;
                }
                if (int.TryParse(variable.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
                {
                    high = low = parsed;
                    if (adjustCharacteristics) { characteristics.lowValue = low; characteristics.highValue = high; }
                    return;
                }
            }
            catch
            {
                low = defaultLow;
                high = defaultHigh;
                if (adjustCharacteristics) { characteristics.lowValue = low; characteristics.highValue = high; }
            }
        }
        internal int ToAbsoluteChannel(int zeroBasedChannel) => zeroBasedChannel + Config.FirstChannelNumber;

        internal bool MatchChannelAbs(int absoluteChannel) => Are_Characteristics_Fulfilled(Characteristics_Channel, null, absoluteChannel, transitionAllowed: false, intervalAllowed: true);
        internal bool MatchControl(int control) => Are_Characteristics_Fulfilled(Characteristics_Control, null, control, transitionAllowed: false, intervalAllowed: true);
        internal bool MatchValue(object previous, object current) => Are_Characteristics_Fulfilled(Characteristics_Value, previous, current, transitionAllowed: true, intervalAllowed: true);

        internal static ScriptMidiState BuildState(MidiState st, int channel, int control, string midiIn, eEvent_Type type)
        {
            return new ScriptMidiState
            {
                Channel = channel,
                Controller = control,
                Value = st?.Message?.Value ?? 0,
                PreviousValue = st?.PreviousMessage?.Value ?? 0,
                EventTime = st?.EventTime ?? DateTime.MinValue,
                PreviousEventTime = st?.PreviousEventTime ?? DateTime.MinValue,
                Port = midiIn,
                MidiType = type
            };
        }
        internal bool TryGetLatestEventStateFast_ChannelOnly(string contextId, string midiIn, string midiOut, bool mustBeInRange, Func<int, IMessage> makeMessage, out ScriptMidiState best)
        {
            best = null;
            DateTime latest = DateTime.MinValue;

            ResolveRange(Characteristics_Channel, Config.FirstChannelNumber, Config.FirstChannelNumber + 15, out int chFrom, out int chTo);
            ResolveRange(Characteristics_Value, 0, 127, out int valLow, out int valHigh);

            // Channel conditions are written as absolute channel numbers, offset by
            // FirstChannelNumber. For example, with FirstChannelNumber 1, "1-16" scans zero-based
            // channels 0..15.
            int channelFrom = chFrom - Config.FirstChannelNumber;
            int channelTo = chTo - Config.FirstChannelNumber;

            for (int ch = channelFrom; ch <= channelTo; ch++)
            {
                var targetPattern = makeMessage(ch);
                // When mustBeInRange is false, the full 0..127 range is queried and the last
                // argument is passed as true.
                var match = MidiStateController.Instance.GetState(targetPattern, mustBeInRange ? valLow : 0, mustBeInRange ? valHigh : 127, !mustBeInRange);
                if (match == null)
                    continue;
                // Only a strictly newer event replaces the best one. On equal times, the first in
                // scan order wins.
                if (match.EventTime <= latest)
                    continue;

                latest = match.EventTime;
                best = BuildState(match, channel: ch, control: 0, midiIn: midiIn, type: EventType);
            }
            return best != null;
        }
        internal bool TryGetLatestEventStateFast_ChannelControl(string contextId, string midiIn, string midiOut, bool mustBeInRange, Func<int, int, IMessage> makeMessage, out ScriptMidiState best)
        {
            best = null;
            DateTime latest = DateTime.MinValue;

            ResolveRange(Characteristics_Channel, Config.FirstChannelNumber, Config.FirstChannelNumber + 15, out int chFrom, out int chTo);
            ResolveRange(Characteristics_Control, 0, 127, out int ctrlFrom, out int ctrlTo);
            ResolveRange(Characteristics_Value, 0, 127, out int valLow, out int valHigh);

            int channelFrom = chFrom - Config.FirstChannelNumber;
            int channelTo = chTo - Config.FirstChannelNumber;

            for (int ch = channelFrom; ch <= channelTo; ch++)
            {
                // Every channel and control pair in range is queried, so a wide range on both
                // means many lookups, for example 16 × 128 = 2048.
                for (int control = ctrlFrom; control <= ctrlTo; control++)
                {
                    var targetPattern = makeMessage(ch, control);
                    var match = MidiStateController.Instance.GetState(targetPattern, mustBeInRange ? valLow : 0, mustBeInRange ? valHigh : 127, !mustBeInRange);
                    if (match == null)
                        continue;
                    if (match.EventTime <= latest)
                        continue;

                    latest = match.EventTime;
                    best = BuildState(match, channel: ch, control: control, midiIn: midiIn, type: EventType);
                }
            }
            return best != null;
        }

        internal static RegexExtractionStatus TryExtractRegex(string eventString, out string pattern)
        {
            pattern = null;
            if (string.IsNullOrWhiteSpace(eventString))
                return RegexExtractionStatus.None;

            // The pattern is everything between "regex(" and the last ")". For example,
            // "regex(a(b))" gives "a(b)".
            var m = System.Text.RegularExpressions.Regex.Match(
                eventString, @"^\s*regex\s*\(\s*(?<pat>.*)\s*\)\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.Singleline |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            if (m.Success)
            {
                pattern = m.Groups["pat"].Value;
                return RegexExtractionStatus.Ok;
            }

            // Text that starts with the word "regex" but lacks the closing wrapper is reported as
            // incomplete instead of being treated as plain text.
            if (System.Text.RegularExpressions.Regex.IsMatch(
                    eventString, @"^\s*regex\b",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            {
                return RegexExtractionStatus.Incomplete;
            }

            return RegexExtractionStatus.None;
        }
        internal static bool TryToDecimal(object o, out decimal d)
        {
            d = 0m;
            try
            {
                // Bool is excluded because Convert.ToDecimal would otherwise turn true into 1.
                if (o is bool) return false;
                d = Convert.ToDecimal(o, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch { return false; }
        }
        internal static RegexExtractionStatus TryExtractRegexPattern(string evt, out string pattern)
        {
            pattern = null;
            if (string.IsNullOrWhiteSpace(evt))
                return RegexExtractionStatus.None;

            var m = System.Text.RegularExpressions.Regex.Match(
                evt, @"^\s*regex\s*\(\s*(?<pat>.*)\s*\)\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.Singleline |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

            if (m.Success)
            {
                pattern = m.Groups["pat"].Value;
                return RegexExtractionStatus.Ok;
            }

            if (System.Text.RegularExpressions.Regex.IsMatch(
                    evt, @"^\s*regex\b",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            {
                return RegexExtractionStatus.Incomplete;
            }

            return RegexExtractionStatus.None;
        }
        internal static bool IsPureNumericWithWildcards(string s) =>
            !string.IsNullOrEmpty(s) && s.All(c => char.IsDigit(c) || c == '*' || c == '?' || c == '-' || char.IsWhiteSpace(c));

        internal enum RegexExtractionStatus
        {
            None = 0,
            Ok = 1,
            Incomplete = 2,
        }
    }
}
