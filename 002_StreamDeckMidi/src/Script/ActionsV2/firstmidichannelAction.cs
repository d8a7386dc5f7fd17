using BarRaider.SdTools;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// The command has no effect when it runs. Execute returns null, and only Parse checks and
    /// stores the channel.
    /// </summary>
    internal class firstmidichannelAction : Script_Action, IAction
    {
        public Actions.Returns.ActionReturn Execute(
            string ContextId,
            Midi.Connection midiConnection, EventsV2.Script_Event scriptEvent, Script_Config config,
            List<string>? eventChain = null)
        {
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            var scriptParts = actionString.Split(':', 2, System.StringSplitOptions.RemoveEmptyEntries);

            if (scriptParts.Length != 2)
            {
                ActionTools.Log(LogText, messages, "firstmchAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }

            ActionType = eAction_Type.FirstChannel;
            // Only the integers 0 and 1 are accepted. "firstmidichannel:2" and non-numeric text
            // both fail with the same message.
            if (int.TryParse(scriptParts[1], out int midiChannel))
            {
                Value = midiChannel;
                if(ValueInt != 0 && ValueInt != 1)
                {
                    ActionTools.Log(LogText, messages, "firstmchAction:Parse", "The channel parameter in action {" + actionString + "} must be 0 or 1");
                    return false;
                }
            }
            else
            {
                ActionTools.Log(LogText, messages, "firstmchAction:Parse", "The channel parameter in action {" + actionString + "} must be 0 or 1");
                return false;
            }

            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.DEBUG, $"SfirstmchAction:Parse [{LogText} Found action {{{actionString}}}]");
            return true;
        }
    }
}
