/*
 * Produces key text like the plain text action, but every result is flagged IsUpper true, and
 * fader or pot controls are routed to a separate builder without timecode handling. Parse strips
 * surrounding quotes, converts only lowercase \n escapes, and accepts only a none reference or
 * text that passes the value-reference syntax check. Execute has no explicit-string branch:
 * non-empty text always goes through reference replacement with the last event's value and
 * StripDoubleHash. Background scripts and exceptions give null.
 */
using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;
using System;

namespace StreamDeck_Midi.Script.ActionsV2
{
    class textupperAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null)
        {
            if (IsBackgroundScript)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"textupperAction:Execute [{CommandID} ignoring text action since script is run in background]");
                return null;
            }

            // "fader" is matched in any case, but "Pot" only with that exact casing. A null
            // ButtonType fails both tests, because the null-conditional result compared with true
            // is false.
            if (ButtonType?.ToLower().Contains("fader") == true || ButtonType?.Contains("Pot") == true)
            {
                return SetFaderVPotText(ContextId, scriptEvent);
            }

            try
            {
                if (scriptEvent.EventType == eEvent_Type.TimeCode)
                {
                    // The current time data for this action's MIDI input drives both timecode
                    // formats below.
                    var data = TimeCodeController.Instance.GetTimeData(MidiIn);
                    var timeText = ValueText;
                    if (TimeValueReferenced(ValueText, out string dummy))
                    {
                        // A full time reference found in the text is replaced by the complete
                        // formatted time.
                        timeText = timeText.Replace(dummy, data.ToStringAll());
                    }
                    else
                    {
                        int s, e;
                        // The bounded pattern is rewritten as in the text action: H, M, S, F, R
                        // and B become two-digit hour, minute, second and frame, SMPTE and BPM. If
                        // data is null, those letters are removed.
                        if (GetBoundaries(ValueText, out s, out e))
                        {
                            var origValue = ValueText.Substring(s, e - s + 1);
                            var replacementValue = origValue.ToUpper().Replace("H", data?.Hour.ToString("D2")).Replace("M", data?.Minute.ToString("D2")).Replace("S", data?.Second.ToString("D2")).Replace("F", data?.Frame.ToString("D2")).Replace("R", data?.SMPTE).Replace("B", data?.BPM.ToString()).Trim('#');
                            // No line-feed normalization is applied to the result on this path.
                            timeText = timeText.Replace(origValue, replacementValue);
                        }
                    }
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"textupperAction:Execute [{CommandID} showing time '{Tools.OnOneRow(timeText)}']");
                    return new ActionReturn()
                    {
                        ReturnType = ActionReturn.eReturnType.Text,
                        Text = timeText,
                        IsUpper = true
                    };
                }

                // A none reference returns an empty Text result that still carries IsUpper.
                if (NoneReferenced(ValueText))
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"textupperAction:Execute [{CommandID} removing text]");
                    return new ActionReturn()
                    {
                        ReturnType = ActionReturn.eReturnType.Text,
                        Text = string.Empty,
                        IsUpper = true
                    };
                }
                // References are always resolved here; there is no explicit-string shortcut.
                string text = ReplaceReferences(ContextId, ValueText, this, scriptEvent.lastEventData.Value);
                text = StripDoubleHash(text);

                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"textupperAction:Execute [{CommandID} showing text '{Tools.OnOneRow(text)}']");
                return new ActionReturn()
                {
                    ReturnType = ActionReturn.eReturnType.Text,
                    Text = text,
                    IsUpper = true
                };
            }
            catch (Exception ex) { MyLogger.Log(TracingLevel.ERROR, $"textupperAction:Execute [{CommandID} failed to build text: {ex.Message}]"); }
            // Reached when the background check passed but building the text threw; the error has
            // already been logged.
            return null;
        }

        /// <summary>
        /// Used for fader and pot controls. It returns empty text for a none reference and
        /// otherwise resolved, double-hash-stripped text, both flagged IsUpper. Exceptions are
        /// logged and give null.
        /// </summary>
        private ActionReturn SetFaderVPotText(string ContextId, Script_Event scriptEvent)
        {
            try
            {
                if (NoneReferenced(ValueText))
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"textupperAction:SetFaderVPotText [{CommandID} removing text]");
                    return new ActionReturn()
                    {
                        ReturnType = ActionReturn.eReturnType.Text,
                        Text = string.Empty,
                        IsUpper = true
                    };
                }

                string text = ReplaceReferences(ContextId, ValueText, this, scriptEvent.lastEventData.Value);
                text = StripDoubleHash(text);

                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"textupperAction:SetFaderVPotText [{CommandID} showing text '{Tools.OnOneRow(text)}']");
                return new ActionReturn()
                {
                    ReturnType = ActionReturn.eReturnType.Text,
                    Text = text,
                    IsUpper = true
                };
            }
            catch (Exception ex) { MyLogger.Log(TracingLevel.ERROR, $"textupperAction:SetFaderVPotText [{CommandID} failed to build text: {ex.Message}]"); }
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // No TrimEntries here, so whitespace around the parameter is kept; only double quotes
            // are trimmed from its ends.
            string[] parts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 2)
            {
                ActionType = eAction_Type.Text;
                ValueText = parts[1].Trim('"');
                // Only lowercase \n escapes become line breaks here.
                ValueText = ValueText.Replace("\\n", Environment.NewLine);

                // A none reference is accepted as is; any other text must pass the value-reference
                // syntax check, with IsTimeCommand passed along.
                if (NoneReferenced(ValueText) || ValueReferencedSyntax(ValueText, messages, actionString, IsTimeCommand))
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"textupperAction:Parse [{CommandID} Found action {{{actionString}}}]");
                    return true;
                }

                ActionTools.Log(CommandID, messages, "textupperAction:Parse", "Something is wrong with the text field in action {" + actionString + "}");
                return false;
            }
            else
            {
                ActionTools.Log(CommandID, messages, "textupperAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
        }
    }
}
