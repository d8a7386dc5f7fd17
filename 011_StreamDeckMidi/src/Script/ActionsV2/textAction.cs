/*
 * Builds the text a script's text action shows on a key. Parse expands folder variables, turns \n
 * escapes into line breaks when no expansion happened, and accepts the parameter as an explicit
 * string, a none reference or valid reference syntax. Execute returns no result for background
 * scripts, formats timecode events from the timecode controller's data for MidiIn, returns empty
 * text for a none reference, and otherwise returns the explicit string or the text with references
 * resolved. Every result it builds is a Text return with IsUpper false; null means no text result.
 */
using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.ActionsV2
{
    class textAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null)
        {
            // A background script gets null instead of a text result, so nothing is displayed for
            // it.
            if (IsBackgroundScript)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"textAction:Execute [{LogText} ignoring text action since script is run in background]");
                return null;
            }

            try
            {
                if (scriptEvent.EventType == eEvent_Type.TimeCode)
                {
                    var data = TimeCodeController.Instance.GetTimeData(MidiIn);
                    var timeText = ValueText;
                    // If the text contains a full time reference, that reference, returned in
                    // dummy, is replaced by the complete formatted time from ToStringAll.
                    if (TimeValueReferenced(ValueText, out string dummy))
                    {
                        timeText = timeText.Replace(dummy, data.ToStringAll());
                    }
                    else
                    {
                        int s, e;
                        // Otherwise the part from s to e inclusive is uppercased and rewritten
                        // letter by letter: H, M, S and F become two-digit hour, minute, second
                        // and frame, R the SMPTE text and B the BPM, then # is trimmed from the
                        // ends. For example, "#H:M#" at 1:05 becomes "01:05". If data is null,
                        // each Replace gets a null new value, which removes the letter.
                        if (GetBoundaries(ValueText, out s, out e))
                        {
                            var origValue = ValueText.Substring(s, e - s + 1);
                            var replacementValue = origValue.ToUpper().Replace("H", data?.Hour.ToString("D2")).Replace("M", data?.Minute.ToString("D2")).Replace("S", data?.Second.ToString("D2")).Replace("F", data?.Frame.ToString("D2")).Replace("R", data?.SMPTE).Replace("B", data?.BPM.ToString()).Trim('#');
                            // Every occurrence of the original pattern is swapped for its
                            // replacement, not only the one found at s.
                            timeText = timeText.Replace(origValue, replacementValue).EnsureProperLinefeed();
                        }
                    }
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"textAction:Execute [{LogText} showing time '{timeText.OnOneRow()}']");
                    return new ActionReturn()
                    {
                        ReturnType = ActionReturn.eReturnType.Text,
                        Text = timeText,
                        IsUpper = false
                    };
                }

                // A none reference yields an empty string rather than null, so the caller still
                // receives a Text result, one with no content.
                if (NoneReferenced(ValueText))
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"textAction:Execute [{LogText} removing text]");
                    return new ActionReturn()
                    {
                        ReturnType = ActionReturn.eReturnType.Text,
                        Text = string.Empty,
                        IsUpper = false
                    };
                }

                // An explicit string is used as stored and skips reference replacement. Otherwise
                // references in ValueText are resolved with the last event's value.
                string text = ExplicitString ? StringValue : ReplaceReferences(ContextId, ValueText, this, scriptEvent.lastEventData.Value);
                text = text.EnsureProperLinefeed().StripDoubleHash();

                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"textAction:Execute [{LogText} showing text '{text.OnOneRow()}']");
                return new ActionReturn()
                {
                    ReturnType = ActionReturn.eReturnType.Text,
                    Text = text,
                    IsUpper = false
                };
            }
            catch (Exception ex) { MyLogger.Log(TracingLevel.ERROR, $"textAction:Execute [{LogText} failed to build text: {ex.Message}]"); }
            // Reached after an exception has been logged; the caller gets null, the same as in the
            // background case.
            return null;
        }

        /// <summary>
        /// Builds text like Execute's non-timecode path, with three differences: timecode is not
        /// handled, no line-feed normalization is applied, and references are resolved with this
        /// action's own Value instead of the last event's. Exceptions are swallowed and give null.
        /// </summary>
        private ActionReturn SetFaderVPotText(string ContextId, Script_Event scriptEvent)
        {
            try
            {
                if (NoneReferenced(ValueText))
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"textAction:SetFaderVPotText [{LogText} removing text]");
                    return new ActionReturn()
                    {
                        ReturnType = ActionReturn.eReturnType.Text,
                        Text = string.Empty,
                        IsUpper = false
                    };
                }

                string text = ExplicitString ? StringValue : ReplaceReferences(ContextId, ValueText, this, Value);
                text = text.StripDoubleHash();

                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"textAction:SetFaderVPotText [{LogText} showing text '{text.OnOneRow()}']");
                return new ActionReturn()
                {
                    ReturnType = ActionReturn.eReturnType.Text,
                    Text = text,
                    IsUpper = false
                };
            }
            catch { }
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // Splits at the first colon into at most two trimmed parts, so "t: a:b" gives "t" and
            // "a:b"; an empty parameter leaves one part and fails.
            string[] parts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            if (parts.Length == 2)
            {
                ActionType = eAction_Type.Text;
                string text = parts[1];
                text = Tools.ExpandFolderVariables(text);
                // The \N and \n escapes are converted to line breaks only when folder-variable
                // expansion left the text unchanged; expanded text keeps its backslash sequences.
                if (text == parts[1])
                {
                    text = text.Replace("\\N", "\\n").Replace("\\n", Environment.NewLine);
                }

                // The three forms are tried in order, and the first one that accepts the text ends
                // parsing successfully. If none accepts it, Parse returns false. IsTimeCommand is
                // handed to the syntax check.
                if (IsExplicitString(text, "textAction", actionString))
                    return true;
                if (IsNoneReference(text, "textAction", actionString))
                    return true;
                if (IsValidSyntax(text, "textAction", actionString, messages, IsTimeCommand))
                    return true;
                return false;
            }
            else
            {
                // Problems are added to messages through ActionTools.Log for the caller to report.
                ActionTools.Log(LogText, messages, "textAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
        }
    }
}
