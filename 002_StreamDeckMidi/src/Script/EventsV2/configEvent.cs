using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Reads a configuration line into a new Script_Config; settings not named in the line keep
    /// their defaults.
    /// </summary>
    class configEvent : IEvent
    {
        internal configEvent()
        {
            // Each config event gets its own command ID, under which its actions are parsed.
            CommandID = Guid.NewGuid().ToString("N").ToUpper();
        }

        public Script_Config Parse(string ContextId, string commandString, List<string> messages)
        {
            Script_Config newConfig = new Script_Config();

            OriginalString = commandString;
            // An empty line returns default settings without parsing any actions.
            if (string.IsNullOrEmpty(commandString)) return newConfig;
                        
            List<ActionsV2.IAction> actions = ActionsV2.ActionTools.GetActions(ContextId, CommandID, commandString, null, newConfig, messages);

            // Actions are applied in order, so when a setting appears twice the later one wins.
            foreach (Events.Script_Action a in actions)
            {
                if (a.ActionType == eAction_Type.FirstChannel)
                {
                    newConfig.FirstChannelNumber = a.ValueInt;
                }
                if (a.ActionType == eAction_Type.TriggerOnLocalMidiEvents)
                {
                    newConfig.TriggerOnLocalMidiEvents = a.BoolValue;
                }
                if (a.ActionType == eAction_Type.TriggerOnUnchangedVariables)
                {
                    newConfig.TriggerOnUnchangedVariables = a.BoolValue;
                }
            }
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"configEvent:Parse [{LogText} Found event ({newConfig})]");

            return newConfig;
        }
        
    }

}
