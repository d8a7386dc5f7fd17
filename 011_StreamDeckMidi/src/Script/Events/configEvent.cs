/*
 * Reads a script's configuration line into a Script_Config by parsing it as a list of actions. It
 * copies the first-channel number and two trigger switches from any matching action.
 */
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.Events
{
    class configEvent : IEvent
    {
        internal configEvent() : base()
        {
            // A fresh GUID as 32 uppercase hex digits without dashes, passed to GetActions as the
            // command id.
            CommandID = Guid.NewGuid().ToString("N").ToUpper();
        }

        public Script_Config Parse(string ContextId, string commandString, List<string> messages)
        {
            Script_Config result = new Script_Config();
            OriginalString = commandString;

            // A null or empty line yields a default Script_Config.
            if (string.IsNullOrEmpty(commandString))
                return result;

            List<ActionsV2.IAction> allActions = ActionsV2.ActionTools.GetActions(ContextId, CommandID, commandString, null, result, messages);

            // The foreach casts each returned action to Script_Action. Other action types are
            // ignored, and when one type appears more than once the last one wins.
            foreach (Script_Action axn in allActions)
            {
                if (axn.ActionType == eAction_Type.FirstChannel)
                {
                    result.FirstChannelNumber = axn.ValueInt;
                }

                if (axn.ActionType == eAction_Type.TriggerOnLocalMidiEvents)
                {
                    result.TriggerOnLocalMidiEvents = axn.BoolValue;
                }

                if (axn.ActionType == eAction_Type.TriggerOnUnchangedVariables)
                {
                    result.TriggerOnUnchangedVariables = axn.BoolValue;
                }
            }

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"configEvent:Parse [{LogText} Found event ({result})]");
            return result;
        }
    }
}
