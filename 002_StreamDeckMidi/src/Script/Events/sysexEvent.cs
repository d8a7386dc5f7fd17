using System.Globalization;
using Midi.Messages;

namespace StreamDeck_Midi.Script.Events {
    /// <summary>
    /// Event that fires a command when an incoming MIDI system-exclusive message matches the
    /// configured byte pattern, where "XX" in the pattern matches any byte.
    /// </summary>
    class sysexEvent : IMidiEvent {

        /* ------------------------------------------------------------------------------- */
        /* Interfaces to other classes                                                     */
        /* ------------------------------------------------------------------------------- */

        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result) {

            // Stays null only on the false path; the list below always holds one entry, so this
            // method always returns true.
            result = null;

            List<ScriptMidiState> allCCValues = [];
            ScriptMidiState ccValue = new ScriptMidiState() {
                Channel = this.EventData.Channel,
                Controller = 0,
                Port = MidiIn,
                Value = this.EventData.ValueInt,
                SysexString = this.EventData.Sysex,
                SysexText = this.EventData.ValueText,
                EventTime = DateTime.Now,
                MidiType = EventType
            };
            allCCValues.Add(ccValue);
            if (allCCValues.Count > 0) {
                // With a single entry the ordering just returns that entry, built from the parsed
                // event data rather than from a received message.
                result = allCCValues.OrderByDescending(x => x.EventTime).FirstOrDefault();
                return true;
            }
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"sysexEvent:CheckEvent [{LogText} ({this}) no match.]");
            return false;
        }

        /// <summary>
        /// Sysex events never report a standing state, so they can only fire from
        /// WillTriggerCommand on a received message.
        /// </summary>
        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut) {
            // We do not check the current state, just trigger commands when we receive a sysex event
            return false;
        }

        public override bool WillTriggerCommand(string ContextId, Midi.Messages.IMessage message) {

            if (message is Midi.Messages.SysExMessage sysexMessage) {

                // On a match the bytes covered by the wildcard span are stored, so
                // SetBuiltinVariables can expose what the wildcards matched.
                if (this.SysexFound(sysexMessage, out int messageStart, out int messageEnd, out bool isIdentical)) {
                    if (isIdentical) {
                        // An exact match has no wildcard span, so an empty list is stored.
                        EventData.SysexFromMessage = [];
                    } else {
                        // Keeps the inclusive range from messageStart to messageEnd; for example,
                        // start 3 and end 5 keep 3 bytes.
                        EventData.SysexFromMessage = sysexMessage.Data.Skip(messageStart).Take(messageEnd - messageStart + 1).ToList();
                    }
                    return true;
                }
            }
            return false;
        }

        private string GetSysexText(List<byte> bytes) {
            return Tools.GetASCIIString(bytes);
        }

        /// <summary>
        /// Finds the first wildcard by matching the pattern from the front and the last wildcard by
        /// matching it from the back. The message bytes between them become the variable part, so
        /// the message may be longer or shorter than the pattern; one as long as the pattern must
        /// match its literals there too.
        /// </summary>
        private bool SysexFound(SysExMessage message, out int messageStart, out int messageEnd, out bool isIdentical) {

            messageStart = -1;
            messageEnd = -1;
            isIdentical = false;

            // Get the sysex bytes from this event
            List<byte> sysexBytes = this.GetEventSysexBytes();
            if (sysexBytes == null) {
                return false;
            }

            // Check if whole message matches
            if(sysexBytes.SequenceEqual(message.Data)) {
                isIdentical = true;
                return true;
            }

            // See if we find the start of this event in the message
            for (int i = 0; i < message.Data.Count; i++) {
                // Only pattern positions are compared; once i passes the pattern length the loop
                // runs on without changing anything.
                if (i < sysexBytes.Count) {
                    if (sysexBytes[i] == message.Data[i]) { continue; }
                    // A literal 0xff parsed from "FF" is also treated as a wildcard here, because
                    // "XX" is stored as the same value.
                    if (sysexBytes[i] == 0xff) {
                        messageStart = i;
                        break;
                    }
                    // The first mismatch that is not a wildcard means the prefix does not match,
                    // so messageStart stays -1.
                    break;
                }
            }

            // No start found, impossible to find end
            if (messageStart > -1) {
                // See if we find the end part of this event in the message
                for (int i = 0; i < message.Data.Count; i++) {
                    // Both indexes count back from the last byte, so the pattern tail is aligned
                    // with the message tail.
                    int messageIndex = message.Data.Count - i - 1;
                    int eventIndex = sysexBytes.Count - i - 1;
                    // When the message is longer than the pattern, the extra leading message
                    // positions are skipped.
                    if (eventIndex < 0) { continue; }
                    if (sysexBytes[eventIndex] == message.Data[messageIndex]) { continue; }
                    if (sysexBytes[eventIndex] == 0xff) {
                        messageEnd = messageIndex;
                        break;
                    }
                    break;
                }
            }
            // A message as long as the pattern must also match the literals between the wildcards.
            if (messageEnd > -1 && sysexBytes.Count == message.Data.Count) {
                for (int i = messageStart; i <= messageEnd; i++) {
                    if (sysexBytes[i] != 0xff && sysexBytes[i] != message.Data[i]) { return false; }
                }
            }
            // Success needs both a front wildcard and a back wildcard, the back one not before the
            // front one. With a single "XX", the same pattern position can be found by both scans.
            return messageEnd > -1 && messageEnd >= messageStart;
        }

        /// <summary>
        /// Sysex string --> List of bytes
        /// Returns null if it has faults
        /// </summary>
        /// <returns></returns>
        private List<byte> GetEventSysexBytes() {
            
            bool anyProblems = true;

            List<byte> sysexBytes = [];

            // Splits on single spaces, so doubled spaces give empty entries; byte.Parse throws on
            // those and the catch drops them.
            List<string> sysexStrings = this.EventData?.Sysex?.Trim().Split(' ')?.ToList();
            // A null or missing Sysex string gives null, which makes SysexFound report no match.
            if (!(sysexStrings?.Count > 0)) { return null; }

            foreach (string s in sysexStrings) {

                // Ignore the sysex start and end markers, they are added automatically later
                if (s?.ToUpper() == "F0") { continue; }
                if (s?.ToUpper() == "F7") { continue; }
                // "XX" becomes 0xff, the marker the scans in SysexFound look for.
                if (s?.ToUpper() == "XX") { sysexBytes.Add(0xff); }
                else {
                    try {
                        byte newByte = byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
                        sysexBytes.Add(newByte);

                    } catch { }
                }
            }
            // anyProblems is never changed from true, so a list is always returned here.
            return anyProblems ? sysexBytes : null;
        }

        /* ------------------------------------------------------------------------------- */
        /* Interfaces with Script_Action_Event                                             */
        /* ------------------------------------------------------------------------------- */

        public override bool Parse(String ContextId, String commandString, String eventString, List<string> messages, Script_Config config) {

            // The limit of 2 keeps any further colons inside the byte text.
            string[] list = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (list.Length == 2) {

                this.EventType = eEvent_Type.Sysex;
                this.EventData.ActionType = eAction_Type.Sysex;
                this.OriginalString = eventString;

                // Evaluate the content of the sysex message

                bool sysexPlausible = true;
                // Every token must be hex or "XX"; one bad token rejects the whole event.
                string[] values = list[1].Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (string s in values) {
                    if (s?.ToUpper() == "XX") { continue; }
                    try {
                        byte checkByte = byte.Parse(s, NumberStyles.HexNumber);
                    } catch { 
                        sysexPlausible = false;
                        break;
                    }

                }
                
                // Only plausible byte text is stored; this pattern is later rebuilt by
                // GetEventSysexBytes.
                if(sysexPlausible) {
                    this.EventData.Sysex = list[1];
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"sysexEvent:Parse [{LogText} Found event ({OriginalString})]");
                    return true;
                }
                // Otherwise show warning
                EventTools.Log(this.LogText, messages, "sysexEvent:Parse", "Sysex string cannot be evaluated in event {" + eventString + "}");
                return false;
            }

            EventTools.Log(this.LogText, messages, "sysexEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            return false;
        }

        /// <summary>
        /// Check and set the built-in variables e_sysex, e_sysexvalue, e_sysextext
        /// Applies to both playback events and action commands
        /// </summary>
        /// <param name="CommandId"></param>
        /// <param name="MidiIn"></param>
        /// <param name="MidiOut"></param>
        /// <param name="config"></param>
        public override void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config) {

            if(GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState result)) {
                // After an exact-match trigger SysexFromMessage is empty, so the first byte
                // falls back to 0.
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG,$"sysexEvent:SetBuiltinVariables [{LogText} sysex=({Tools.GetHexString(EventData.SysexFromMessage)?.Replace("-", " ")}), sysexvalue=({EventData.SysexFromMessage.FirstOrDefault()}), sysextext=({Tools.GetASCIIString(EventData.SysexFromMessage)})]");
                VariableController.AddReferenceVariable(CommandId, "e_sysex", Tools.GetHexString(EventData.SysexFromMessage)?.Replace("-", " "));
                // e_sysexvalue is the first byte of the wildcard span, or 0 when the span is empty.
                VariableController.AddReferenceVariable(CommandId, "e_sysexvalue", (int)EventData.SysexFromMessage.FirstOrDefault());
                VariableController.AddReferenceVariable(CommandId, "e_sysextext", Tools.GetASCIIString(EventData.SysexFromMessage));
            }
        }

    }
}
