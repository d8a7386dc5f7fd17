using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Option action: Execute does nothing, and the parsed BoolValue is read elsewhere.
    /// </summary>
    class triggeronlocalmidieventsAction : Script_Action, IAction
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
                ActionType = eAction_Type.TriggerOnLocalMidiEvents;

                // Only a value that GetBool recognises is accepted.
                if (ActionTools.GetBool(arrayCommand[1], out bool done1))
                {
                    BoolValue = done1;
                }
                else
                {
                    // BoolValue is set to true even when parsing fails, so the state is defined
                    // after an error.
                    BoolValue = true;
                    ActionTools.Log(LogText, messages, "triglocevAction:Parse", $"Unknown parameter in action {{{actionString}}}");
                    return false;
                }
            
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"triglocevAction:Parse [{LogText} Found action {{{actionString}}}]");

                return true;
            }

            ActionTools.Log(LogText, messages, "triglocevAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
            return false;
        }
    }
}
