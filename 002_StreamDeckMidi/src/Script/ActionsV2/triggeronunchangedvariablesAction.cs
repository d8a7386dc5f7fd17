using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Option action with no effect on Execute. The parsed BoolValue holds whether unchanged
    /// variables still trigger.
    /// </summary>
    class triggeronunchangedvariablesAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            var arrayCommand = actionString.Split(":".ToCharArray(), 2, System.StringSplitOptions.RemoveEmptyEntries);
            if (arrayCommand.Length == 2)
            {
                ActionType = eAction_Type.TriggerOnUnchangedVariables;

                // An unrecognised value fails parsing.
                if (ActionTools.GetBool(arrayCommand[1], out bool done1))
                {
                    BoolValue = done1;
                }
                else
                {
                    // BoolValue is set to true even on failure, so the flag is never left from an
                    // earlier parse.
                    BoolValue = true;
                    ActionTools.Log(LogText, messages, "trigunchvarAction:Parse", $"Unknown parameter in action {{{actionString}}}");
                    return false;
                }
            
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"trigunchvarAction:Parse [{LogText} Found action {{{actionString}}}]");

                return true;
            }

            ActionTools.Log(LogText, messages, "trigunchvarAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
            return false;
        }
    }
}
