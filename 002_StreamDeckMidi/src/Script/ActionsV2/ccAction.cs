using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System;
using System.Collections.Generic;
using Midi.Enums;

namespace StreamDeck_Midi.Script.ActionsV2
{
    class ccAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            int channel = GetChannel(ContextId, config);
            // Control numbers above 127 select the 14-bit value range, so the value is capped at
            // 16383 instead of 127.
            int control = GetControl(ContextId, 160);
            int value = GetIntValue(ContextId, control < 128 ? 127 : ActionTools.HighRange);

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ccAction:Execute [{LogText} sending Control {control}, Value {value}]");

            // The event chain is saved before the send and restored after it, so entries the send
            // adds don't reach later actions. The chain must not be null here despite its null
            // default.
            List<string> ec = new(eventChain);
            bool IsDone = midiConnection.Send_ControlChange(channel, control, value, eventChain, CommandID);
            eventChain.Clear();
            eventChain.AddRange(ec);
            return new ActionReturn() { ReturnType = ActionReturn.eReturnType.SendResult, SendResult = IsDone };

        }
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] split = actionString.Split(":,".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            ActionType = eAction_Type.CC;
            if (split.Length < 2)
            {
                ActionTools.Log(LogText, messages, "ccAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }

            // Expects exactly channel, control and value, for example "cc:1,7,64". An escaped
            // comma is not treated as a separator.
            split = GetParts(split[1], null);//split next part into channel and control, skip '\\,'

            if (split.Length == 3)
            {
                if (int.TryParse(split[0], out int channel))
                {
                    // The script channel is converted to 0-based using the configured first
                    // channel number; with first channel 1, script channel 16 becomes 15, and
                    // anything outside 0..15 is rejected.
                    Channel = channel - config.FirstChannelNumber;

                    if (Channel < 0 || Channel > 15)
                    {
                        ActionTools.Log(LogText, messages, "ccAction:Parse", "Channel number out of range in action {" + actionString + "}");
                        return false;
                    }

                }
                else
                {
                    // A non-numeric channel is kept as text and resolved when the action runs;
                    // only its syntax is checked here.
                    if (IsExpressionOrValueReference(split[0], out string _, "value")) ChannelText = split[0];
                    else
                    {
                        ActionTools.Log(LogText, messages, "ccAction:Parse", "Wrong channel reference in action {" + actionString + "}");
                        return false;
                    }
                }


                // A numeric control or value is not range-checked here; limits are applied only
                // when the action runs.
                if (int.TryParse(split[1], out int control)) Control = control;
                else
                {
                    if (IsExpressionOrValueReference(split[1], out string _, "value")) ControlText = split[1];
                    else
                    {
                        ActionTools.Log(LogText, messages, "ccAction:Parse", "Wrong control reference in action {" + actionString + "}");
                        return false;
                    }
                }

                if (int.TryParse(split[2], out int value)) Value = value;
                else
                {
                    if (IsExpressionOrValueReference(split[2], out string _, "value")) ValueText = split[2];
                    else
                    {
                        ActionTools.Log(LogText, messages, "ccAction:Parse", "Wrong value reference in action {" + actionString + "}");
                        return false;
                    }
                }


                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ccAction:Parse [{LogText} Found action {{{actionString}}}]");
                return true;
            }

            ActionTools.Log(LogText, messages, "ccAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }
    }
}
