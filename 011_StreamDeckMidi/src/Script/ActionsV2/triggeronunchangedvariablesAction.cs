/*
 * Parses an on/off script setting stored as the TriggerOnUnchangedVariables action type. Execute
 * does nothing and always returns null, so the action's only effect is the ActionType and
 * BoolValue that Parse sets.
 */
using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.ActionsV2
{
    class triggeronunchangedvariablesAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null)
        {
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] parts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 2)
            {
                ActionType = eAction_Type.TriggerOnUnchangedVariables;
                // ActionTools.GetBool decides which words are accepted as true or false.
                if (ActionTools.GetBool(parts[1], out bool value))
                {
                    BoolValue = value;
                }
                else
                {
                    // An unrecognized value still leaves BoolValue set to true, but Parse reports
                    // failure.
                    BoolValue = true;
                    ActionTools.Log(LogText, messages, "trigunchvarAction:Parse", "Unknown parameter in action {" + actionString + "}");
                    return false;
                }

                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"trigunchvarAction:Parse [{LogText} Found action {{{actionString}}}]");
                return true;
            }
            else
            {
                // Text without a colon, or with nothing after it, is rejected with a message.
                ActionTools.Log(LogText, messages, "trigunchvarAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
        }
    }
}
