using System.Collections.Generic;
using System.Linq;
using Midi;
using BarRaider.SdTools;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script action that sends a MIDI note-off. It takes channel, note and velocity, each either a
    /// literal or a value reference.
    /// </summary>
    internal class noteoffAction : Script_Action, IAction
    {
        #region Execution

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config,
                                    List<string> eventChain = null)
        {
            int channelNumber = GetChannel(ContextId, config);
            // 127 is the fallback for both note and velocity when no value can be resolved.
            int key = GetControl(ContextId, 127);
            int velocity = GetIntValue(ContextId, 127);

            if (MyLogger.ShouldILogLevel2) MyLogger.Log($"noteoffAction:Execute [{LogText} sending Key {key}, Velocity {velocity}]");

            // Send_NoteOff may modify the event chain, so it is restored afterwards so that
            // sibling actions see the same chain. This requires eventChain to be non-null; a null
            // value throws here.
            List<string> eventChainCopy = eventChain.ToList();
            bool result = midiConnection.Send_NoteOff(channelNumber, key, velocity, eventChain, CommandID);

            eventChain.Clear();
            eventChain.AddRange(eventChainCopy);

            return new ActionReturn { ReturnType = ActionReturn.eReturnType.SendResult, SendResult = result };
        }

        #endregion

        #region Parsing

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // The limit of 2 keeps any colons in the parameter text inside the second part.
            string[] paramsArr = actionString.Split(":".ToCharArray(), 2, System.StringSplitOptions.RemoveEmptyEntries);

            if (paramsArr.Length == 2)
            {
                ActionType = eAction_Type.NoteOff;

                paramsArr = GetParts(paramsArr[1]);

                if (paramsArr.Length == 3)
                {
                    if (int.TryParse(paramsArr[0], out int value))
                    {
                        // Converts the user's channel numbering to 0-based. For example, with
                        // FirstChannelNumber 1, channel 16 becomes 15. Literals must land in
                        // 0..15, while references are not range-checked here.
                        Channel = value - config.FirstChannelNumber;

                        if (Channel < 0 || Channel > 15)
                        {
                            ActionTools.Log(LogText, messages, "noteoffAction:Parse",
                                            "Channel number out of range in action {" + actionString + "}");
                            return false;
                        }
                    }
                    else
                    {
                        if (IsExpressionOrValueReference(paramsArr[0], out string tmp, "value"))
                            ChannelText = paramsArr[0];
                        else
                        {
                            ActionTools.Log(LogText, messages, "noteoffAction:Parse",
                                            "Wrong channel reference in action {" + actionString + "}");
                            return false;
                        }
                    }

                    if (int.TryParse(paramsArr[1], out int control))
                        Control = control;
                    else
                    {
                        if (IsExpressionOrValueReference(paramsArr[1], out string tmp, "value"))
                            ControlText = paramsArr[1];
                        else
                        {
                            ActionTools.Log(LogText, messages, "noteoffAction:Parse",
                                            "Wrong note reference in action {" + actionString + "}");
                            return false;
                        }
                    }

                    // The third part is the velocity, despite the variable name.
                    if (int.TryParse(paramsArr[2], out int pitchBendValue))
                        Value = pitchBendValue;
                    else
                    {
                        if (IsExpressionOrValueReference(paramsArr[2], out string tmp, "value"))
                            ValueText = paramsArr[2];
                        else
                        {
                            ActionTools.Log(LogText, messages, "noteoffAction:Parse",
                                            "Wrong velocity reference in action {" + actionString + "}");
                            return false;
                        }
                    }

                    if (MyLogger.ShouldILog) MyLogger.Log($"noteoffAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }
            }

            // Also reached when there are not exactly three comma parts, which is reported as a
            // wrong parameter count.
            ActionTools.Log(LogText, messages, "noteoffAction:Parse",
                            "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }

        #endregion
    }
}
