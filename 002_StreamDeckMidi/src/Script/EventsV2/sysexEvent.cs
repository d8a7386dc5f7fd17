using Midi.Messages;
using System.Globalization;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Event matching a SysEx pattern of two-character hex groups, where XX is a wildcard and the
    /// bytes under the wildcard run are published as variables.
    /// </summary>
    internal class sysexEvent : IMidiEvent
    {
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            // Event has format: sysex F0 xx F7
            string Controller = Characteristics_Value?.lowValue?.ToString() ?? string.Empty;
            var sysex = Characteristics_Value?.highValue as List<byte>;
            result = new ScriptMidiState
            {
                Channel = 0,
                Controller = 0,
                Port = MidiIn,
                Value = sysex?.Count > 0 ? sysex[0] : 0,
                SysexString = Controller,
                SysexText = sysex != null ? Tools.GetASCIIString(sysex) : null,
                EventTime = DateTime.UtcNow,
                MidiType = EventType
            };

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"{nameof(sysexEvent)}:{nameof(GetLatestEventState)} [{LogText} ({this}) pattern=({Controller}) extracted=({Tools.GetHexString(sysex)?.Replace("-", " ")})]");

            return true;
        }

        /// <summary>
        /// SysEx is only edge-triggered through WillTriggerCommand, so a polled check never fires.
        /// </summary>
        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            return false;
        }

        public override bool WillTriggerCommand(string ContextId, Midi.Messages.IMessage message)
        {
            if (message is SysExMessage sysexMessage)
            {
                if (SysexFound(ContextId, sysexMessage, out var start, out var end, out var isIdentical))
                {
                    // An exact match extracts nothing; otherwise the inclusive span is copied,
                    // e.g. start 3 and end 5 gives three bytes.
                    List<byte> extracted = isIdentical ? [] : [.. sysexMessage.Data.Skip(start).Take(Math.Max(0, end - start + 1))];

                    Characteristics_Value ??= new Event_characteristics();
                    // Stored on the shared characteristics so SetBuiltinVariables can publish it
                    // after the trigger.
                    Characteristics_Value.highValue = extracted;

                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    {
                        string reason = isIdentical ? "identical" : $"matched segment [{start}-{end}]";
                        string controller = Characteristics_Value.lowValue?.ToString();
                        string msg = Tools.GetHexString(sysexMessage.Data)?.Replace("-", " ");
                        string ext = isIdentical ? "<none>" : Tools.GetHexString(extracted)?.Replace("-", " ");
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"{nameof(sysexEvent)}:{nameof(WillTriggerCommand)} [{LogText} ({this}) Triggered: {reason}, pattern=({controller}), msg=({msg}), extracted=({ext})]");
                    }
                    return true;
                }
                else if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                {
                    string controller = Characteristics_Value?.lowValue?.ToString();
                    string msg = Tools.GetHexString(sysexMessage.Data)?.Replace("-", " ");
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"{nameof(sysexEvent)}:{nameof(WillTriggerCommand)} [{LogText} ({this}) Not triggered: pattern=({controller}), msg=({msg})]");
                }
            }
            return false;
        }

        private bool SysexFound(string contextId, SysExMessage message, out int messageStart, out int messageEnd, out bool isIdentical)
        {
            messageStart = -1;
            messageEnd = -1;
            isIdentical = false;

            string rawController = ResolvePattern(contextId);
            if (string.IsNullOrWhiteSpace(rawController)) return false;

            if (!IsValidTwoCharHexGroups(rawController))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"{nameof(sysexEvent)}:{nameof(SysexFound)} [{LogText} Invalid two-character hex groups in resolved pattern '{rawController}']");
                return false;
            }

            List<byte> event_sysex = GetEventSysexBytes(rawController);
            if (event_sysex == null) return false;

            // Exact comparison runs before the scan because a pattern without XX can only match
            // this way.
            if (event_sysex.SequenceEqual(message.Data))
            {
                isIdentical = true;
                return true;
            }

            // Forward scan finds the first wildcard; a mismatched literal byte before it ends the
            // scan with no match. Byte FF in the pattern is the wildcard marker.
            for (int i = 0; i < message.Data.Count; i++)
            {
                if (i < event_sysex.Count)
                {
                    if (event_sysex[i] == message.Data[i]) continue;
                    if (event_sysex[i] == 255) { messageStart = i; break; }
                    break;
                }
            }

            if (messageStart > -1)
            {
                // Backward scan from both ends finds the last wildcard. E.g. pattern 43 10 XX XX
                // 7F against 43 10 01 02 7F gives start 2, end 3.
                for (int i = 0; i < message.Data.Count; i++)
                {
                    int j = message.Data.Count - i - 1;
                    int j2 = event_sysex.Count - i - 1;

                    if (j2 >= 0)
                    {
                        if (event_sysex[j2] == message.Data[j]) continue;
                        if (event_sysex[j2] == 255) { messageEnd = j; break; }
                        break;
                    }
                }
            }

            // A message as long as the pattern must also match the literals between the first
            // and the last wildcard.
            if (messageEnd > -1 && event_sysex.Count == message.Data.Count)
                for (int i = messageStart; i <= messageEnd; i++)
                    if (event_sysex[i] != 255 && event_sysex[i] != message.Data[i]) return false;

            // Fails when literal tail bytes differ or when the pattern is longer than the message
            // at the wildcard end.
            return messageEnd > -1 && messageEnd >= messageStart;
        }

        private string ResolvePattern(string contextId)
        {
            string rawController = Characteristics_Value?.lowValue?.ToString();
            if (string.IsNullOrWhiteSpace(rawController)) return null;

            string result = rawController.Trim();

            // Each @name token is replaced by the variable's hex groups; an empty or unresolvable
            // variable makes the whole pattern fail.
            if (result.Contains("@"))
            {
                try
                {
                    List<string> parts = [];
                    string[] tokens = result.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    foreach (string token in tokens)
                    {
                        if (token.StartsWith("@", StringComparison.InvariantCultureIgnoreCase))
                        {
                            string varName = token.Substring(1);
                            // Resolved per message, so a changed variable alters the pattern
                            // without reparsing.
                            object valueObj = VariableController.GetVariable(contextId, varName, CommandID);

                            string hexGroups = CoerceToHexGroupsIfNumeric(valueObj);
                            if (string.IsNullOrWhiteSpace(hexGroups)) return null;

                            string[] subTokens = hexGroups.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            parts.AddRange(subTokens);
                        }
                        else
                        {
                            parts.Add(token);
                        }
                    }
                    result = string.Join(' ', parts);
                }
                catch (Exception ex)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"{nameof(sysexEvent)}:{nameof(ResolvePattern)} [{LogText} Failed resolving variables in '{result}': {ex.Message}]");
                    return null;
                }
            }

            return result;
        }

        private static bool IsNumeric(object o)
        {
            return o is sbyte || o is byte || o is short || o is ushort || o is int || o is uint || o is long || o is ulong || o is float || o is double || o is decimal;
        }

        /// <summary>
        /// Numbers become big-endian hex pairs, padded to even length; e.g. 300 becomes "01 2C".
        /// Negatives use their absolute value and fractions are truncated.
        /// </summary>
        private static string CoerceToHexGroupsIfNumeric(object valueObj)
        {
            if (valueObj == null) return null;

            if (IsNumeric(valueObj))
            {
                try
                {
                    decimal dec = Convert.ToDecimal(valueObj, CultureInfo.InvariantCulture);
                    if (dec < 0) dec = Math.Abs(dec);
                    ulong ulVal = (ulong)decimal.Truncate(dec);

                    string hex = ulVal.ToString("X", CultureInfo.InvariantCulture);
                    if (hex.Length == 0) hex = "00";
                    if (hex.Length % 2 != 0) hex = "0" + hex;

                    var pairs = Enumerable.Range(0, hex.Length / 2).Select(i => hex.Substring(i * 2, 2));
                    return string.Join(' ', pairs);
                }
                catch
                {
                    // A value too large for ulong falls back to its text form, which then must
                    // itself be valid hex groups.
                    return valueObj.ToString()?.Trim();
                }
            }
            else
            {
                return valueObj.ToString()?.Trim();
            }
        }

        private static bool IsValidTwoCharHexGroups(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern)) return false;
            var parts = pattern.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                // Every group must be exactly two characters, so "F" or "0F0" are rejected, not
                // padded.
                if (part.Length != 2) return false;
                if (part.Equals("XX", StringComparison.OrdinalIgnoreCase)) continue;
                if (!byte.TryParse(part, NumberStyles.HexNumber, null, out _)) return false;
            }
            return true;
        }

        private List<byte> GetEventSysexBytes(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern)) return null;

            List<byte> result = [];
            List<string> parts = pattern.Trim().Split(' ', StringSplitOptions.None).ToList();

            if (!(parts?.Count > 0)) return null;

            foreach (string part in parts)
            {
                if (string.IsNullOrWhiteSpace(part)) continue;

                string t = part.ToUpperInvariant();
                if (t.Length != 2) return null;

                // F0 and F7 framing bytes are dropped from the pattern, so the pattern is compared
                // against message data without them.
                if (t == "F0")
                {
                    continue; // tolerate
                }
                else if (t == "F7")
                {
                    continue; // tolerate
                }
                else if (t == "XX")
                {
                    result.Add(255); // wildcard
                }
                else
                {
                    if (byte.TryParse(part, NumberStyles.HexNumber, null, out byte parsed))
                    {
                        result.Add(parsed);
                    }
                    else
                    {
                        return null; // invalid token aborts
                    }
                }
            }
            return result;
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            string[] subStrings = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (subStrings.Length == 2)
            {
                EventType = eEvent_Type.Sysex;
                EventData.ActionType = eAction_Type.Sysex;
                OriginalString = eventString;

                string raw = subStrings[1].Trim();

                // Patterns with @ cannot be checked until their variables resolve at match time.
                if (!raw.Contains("@", StringComparison.InvariantCulture))
                {
                    if (!IsValidTwoCharHexGroups(raw))
                    {
                        messages.Add("Sysex string cannot be evaluated in event {" + eventString + "}");
                        EventTools.Log(LogText, messages, $"{nameof(sysexEvent)}:{nameof(Parse)}", "Sysex string cannot be evaluated in event {" + eventString + "}");
                        return false;
                    }
                }

                Characteristics_Value = new Event_characteristics
                {
                    EventString = raw,
                    lowValue = raw,
                    highValue = null
                };

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"{nameof(sysexEvent)}:{nameof(Parse)} [{LogText} Found event ({OriginalString})]");

                return true;
            }
            else
            {
                messages.Add("Wrong number of parameters in event {" + eventString + "}");
                EventTools.Log(LogText, messages, $"{nameof(sysexEvent)}:{nameof(Parse)}", "Wrong number of parameters in event {" + eventString + "}");
                return false;
            }
        }

        /// <summary>
        /// Publishes e_sysex as spaced hex, e_sysexvalue as the first extracted byte (0 if none)
        /// and e_sysextext as ASCII.
        /// </summary>
        public override void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out var state))
            {
                var sysex = Characteristics_Value?.highValue as List<byte> ?? new List<byte>();
                string sysexString = Tools.GetHexString(sysex)?.Replace("-", " ");
                string sysexText = Tools.GetASCIIString(sysex);
                int sysexValue = sysex.Count > 0 ? sysex[0] : 0;

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"{nameof(sysexEvent)}:{nameof(SetBuiltinVariables)} [{LogText} sysex=({sysexString}), sysexvalue=({sysexValue}), sysextext=({sysexText})]");

                VariableController.AddReferenceVariable(CommandId, "e_sysex", sysexString);
                VariableController.AddReferenceVariable(CommandId, "e_sysexvalue", sysexValue);
                VariableController.AddReferenceVariable(CommandId, "e_sysextext", sysexText);
            }
        }
    }
}
