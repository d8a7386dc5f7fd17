/*
 * Builds a Script_Config from a configuration command string by parsing it as a list of actions.
 * The values of the first channel, trigger-on-local-MIDI and trigger-on-unchanged-variables
 * actions are copied into the config, and all other actions are ignored.
 */
using BarRaider.SdTools;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.EventsV2
{
    class configEvent : IEvent
    {
        internal configEvent()
        {
            // Each instance gets a fresh uppercase 32-hex-digit command ID, which is then used as
            // the command when the actions are parsed.
            CommandID = Guid.NewGuid().ToString("N").ToUpper();
        }
        public Script_Config Parse(string ContextId, string commandString, List<string> messages)
        {
            Script_Config config = new Script_Config();
            this.OriginalString = commandString;

            // A null or empty string yields a config with default values.
            if (string.IsNullOrEmpty(commandString))
                return config;

            List<StreamDeck_Midi.Script.ActionsV2.IAction> actions = StreamDeck_Midi.Script.ActionsV2.ActionTools.GetActions(ContextId, CommandID, commandString, null, config, messages);

            // Actions are applied in order, so a later action of the same type overrides an
            // earlier one.
            foreach (Script_Action action in actions)
            {
                if (action.ActionType == eAction_Type.FirstChannel)
                {
                    config.FirstChannelNumber = action.ValueInt;
                }
                if (action.ActionType == eAction_Type.TriggerOnLocalMidiEvents)
                {
                    config.TriggerOnLocalMidiEvents = action.BoolValue;
                }
                if (action.ActionType == eAction_Type.TriggerOnUnchangedVariables)
                {
                    config.TriggerOnUnchangedVariables = action.BoolValue;
                }
            }

            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.DEBUG, $"configEvent:Parse [{LogText} Found event ({config})]");
           
            return config;
        }
    }
}
