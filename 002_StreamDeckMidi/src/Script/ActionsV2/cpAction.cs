using Midi;
using Midi.Messages;
using Midi.Transport;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System;
using System.Collections.Generic;
using System.Text.Json;


namespace StreamDeck_Midi.Script.ActionsV2
{
    class cpAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            int channel = GetChannel(ContextId, config);
            // Channel pressure is a 7-bit value, so it is capped at 127.
            int value = GetIntValue(ContextId, 127);

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"cpAction:Execute [{LogText} sending Channel Pressure {value}]");

            // The event chain is saved before the send and restored after it, so changes made
            // during the send don't carry over.
            List<string> ec = new(eventChain);
            bool IsDone = midiConnection.Send_ChannelPressure(channel, value, eventChain, CommandID);
            eventChain.Clear();
            eventChain.AddRange(ec);
            return new ActionReturn() { ReturnType = ActionReturn.eReturnType.SendResult, SendResult = IsDone };
        }
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // Splits only on ':', so the parameter list such as "1,64" stays whole for GetParts.
            string[] split = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            ActionType = eAction_Type.DeepLink;

            if (split.Length < 2)
            {
                ActionTools.Log(LogText, messages, "cpAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
            split = GetParts(split[1], null);//split next part into channel and control, skip '\\,'
            // Expects exactly a channel and a pressure value, for example "cp:1,64".
            if (split.Length == 2)
            {

                if (int.TryParse(split[0], out int channel))
                {
                    // The channel is converted to 0-based using the configured first channel
                    // number; results outside 0..15 are rejected.
                    Channel = channel - config.FirstChannelNumber;

                    if (Channel < 0 || Channel > 15)
                    {
                        ActionTools.Log(LogText, messages, "cpAction:Parse", "Channel number out of range in action {" + actionString + "}");
                        return false;
                    }

                }
                else
                {
                    if (IsExpressionOrValueReference(split[0], out string _, "value")) ChannelText = split[0];
                    else
                    {
                        ActionTools.Log(LogText, messages, "cpAction:Parse", "Wrong channel reference in action {" + actionString + "}");
                        return false;
                    }
                }

                // A numeric pressure value is not range-checked here; it is capped to 127 only
                // when the action runs.
                if (int.TryParse(split[1], out int value)) Value = value;
                else
                {
                    if (IsExpressionOrValueReference(split[1], out string _, "value")) ValueText = split[1];
                    else
                    {
                        ActionTools.Log(LogText, messages, "cpAction:Parse", "Wrong Channel Pressure reference in action {" + actionString + "}");
                        return false;
                    }
                }

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"cpAction:Parse [{ContextId} Found action {{{actionString}}}]");
                return true;
            }

            ActionTools.Log(LogText, messages, "cpAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }
    }
}
