using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Action that positions a value in the title, only for fader, pot or knob controls.
    /// </summary>
    class titlevaluepositionAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            if (IsBackgroundScript)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"titleposAction:Execute [{LogText} ignoring titlevalueposition action since script is run in background]");

                return null;
            }

            // "fader" is matched without regard to case, while "Pot" and "knob" must match case
            // exactly.
            if (ButtonType?.ToLower().Contains("fader") == true
            || ButtonType?.Contains("Pot") == true
            || ButtonType?.Contains("knob") == true)
            {
                try
                {
                    // The current value is read with an upper bound of 16383, the largest 14-bit
                    // value.
                    int value = GetIntValue(ContextId, 16383);
                    // Path is resolved against the current value instead of against the event
                    // value.
                    string ok1 = ReplaceReferences(ContextId, Path, this, value);
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"titleposAction:Execute [{LogText} setting titlevalueposition = '{ok1}']");

                    return new ActionReturn { ReturnType = ActionReturn.eReturnType.TitlePos, Path = ok1 };
               }
                catch
                {
                }
            }
            else
            {
                // Controls of any other type are skipped and return null.
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"valdisplayAction:Execute [{LogText} ignoring titlevalueposition action since it isn't a fader or vpot]");
            }
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            try
            {
                var arrayCommand = actionString.Split(":".ToCharArray(), 2, System.StringSplitOptions.RemoveEmptyEntries);
                if (arrayCommand.Length == 2)
                {
                    ActionType = eAction_Type.TitlePos;
                    Path = arrayCommand[1].Trim();
                    // Time commands are not allowed in this parameter.
                    if (ValueReferencedSyntax(Path, messages, actionString, false))
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"titleposAction:Parse [{LogText} Found action {{{actionString}}}]");
                        return true;
                    }
                    ActionTools.Log(LogText, messages, "titleposAction:Parse", $"Something is wrong with the parameter in action {{{actionString}}}");
                    return false;
                }

                ActionTools.Log(LogText, messages, "titleposAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
