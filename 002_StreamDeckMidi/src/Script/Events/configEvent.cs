using BarRaider.SdTools;
using Midi;
using Midi.Messages;
using StreamDeckLogger;
using StreamDeck_Midi.Script.ActionsV2;
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.Events
{
    internal class configEvent : IEvent
    {
        internal configEvent()
        {
            // Each instance gets a fresh uppercase 32-character hex ID. This ID is passed to
            // ActionTools when parsing.
            CommandID = Guid.NewGuid().ToString("N").ToUpper();
        }
        /// <summary>
        /// Returns a default config for an empty string. Otherwise later matching actions overwrite
        /// earlier ones, so the last setting of each kind wins.
        /// </summary>
        public Script_Config Parse(string ContextId, string commandString, List<string> messages)
        {
            var config = new Script_Config();
            OriginalString = commandString;
            if (String.IsNullOrEmpty(commandString)) return config;

            List<IAction> actions = ActionTools.GetActions(ContextId, CommandID, commandString, null, config, messages);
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
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"configEvent:Parse [{LogText} Found event ({config})]");
            return config;
        }
    }
}
