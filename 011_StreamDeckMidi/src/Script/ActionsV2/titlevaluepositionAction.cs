/*
 * Produces a title-position path for fader, pot and knob controls. Parse stores the trimmed text
 * after the first colon in Path, after checking it with the value-reference syntax check with time
 * commands not allowed. Execute reads the control's integer value with GetIntValue, resolves the
 * references in Path with it, and returns a TitlePos result. Background scripts, other button
 * types and exceptions give null.
 */
using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.ActionsV2
{
    class titlevaluepositionAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null)
        {
            if (IsBackgroundScript)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"titleposAction:Execute [{LogText} ignoring titlevalueposition action since script is run in background]");
                return null;
            }

            // "fader" matches in any case, while "Pot" and "knob" must match their exact casing; a
            // null ButtonType makes every test false.
            if (ButtonType?.ToLower().Contains("fader") == true || ButtonType?.Contains("Pot") == true || ButtonType?.Contains("knob") == true)
            {
                try
                {
                    // 16383 is passed as GetIntValue's second argument; the resulting value, not
                    // the last event's, is what references in Path resolve to.
                    int value = GetIntValue(ContextId, 16383);
                    string path = ReplaceReferences(ContextId, Path, this, value);
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"titleposAction:Execute [{LogText} setting titlevalueposition = '{path}']");
                    return new ActionReturn()
                    {
                        ReturnType = ActionReturn.eReturnType.TitlePos,
                        Path = path,
                    };
                }
                catch { }
            }
            else
            {
                // Other control types only log this, then fall through to the null return.
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"valdisplayAction:Execute [{LogText} ignoring titlevalueposition action since it isn't a fader or vpot]");
            }

            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            try
            {
                string[] parts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length == 2)
                {
                    ActionType = eAction_Type.TitlePos;
                    Path = parts[1].Trim();

                    // false is passed for the time-command argument, so this path is checked
                    // without time commands allowed.
                    if (ValueReferencedSyntax(Path, messages, actionString, false))
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"titleposAction:Parse [{LogText} Found action {{{actionString}}}]");
                        return true;
                    }

                    ActionTools.Log(LogText, messages, "titleposAction:Parse", "Something is wrong with the parameter in action {" + actionString + "}");
                    return false;
                }
                else
                {
                    ActionTools.Log(LogText, messages, "titleposAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                    return false;
                }
            }
            catch { return false; }
        }
    }
}
