using Midi;
using SharpHook.Native;
using StreamDeckLogger;
using StreamDeck_Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using static StreamDeckLogger.MyLogger;
using System.Collections.Generic;
using System.Linq;

namespace StreamDeck_Midi.Script.ActionsV2
{
    
    /// <summary>
    /// Program change action. Parse accepts "channel,program" or
    /// "channel,program,bankHigh,bankLow"; the four-part form also sends bank select before the
    /// program change.
    /// </summary>
    class pcAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            int channel = GetChannel(ContextId, config);
            int program = GetControl(ContextId, 127);
            bool result = true;
            #region Using Bank?
            // BankSelectPresent is set only by the four-parameter form of Parse.
            if (BankSelectPresent)
            {
                // Send bank and program
                if (ShouldILogLevel2) Log("pcAction:Execute [" + LogText + " sending Bank " + HighValueInt + "," + ValueInt + " Program " + program + "]");
                // Send_ProgramChange receives eventChain and may change it, so the chain is copied
                // here and restored after the send. Later actions then see the chain as it was
                // before this send.
                var chain = eventChain.ToList();
                // Bank select MSB (CC 0) goes first, then LSB (CC 32), then the program change, so
                // the device applies the bank to this program change. Each result is ANDed, so one
                // failed send makes the whole result false.
                result = midiConnection.Send_ControlChange(channel, 0, HighValueInt); //Highbyte
                result &= midiConnection.Send_ControlChange(channel, 32, ValueInt); //Lowbyte
                // eventChain defaults to null, but this line and ToList above need a real list, so
                // callers must always pass one.
                result &= midiConnection.Send_ProgramChange(channel, program, eventChain, CommandID);
                eventChain.Clear();
                eventChain.AddRange(chain);
            }
            #endregion
            #region No bank
            else
            {
                // Send program
                if (ShouldILogLevel2) Log("pcAction:Execute [" + LogText + " sending Program " + program + "]");
                var chain = eventChain.ToList();
                result = midiConnection.Send_ProgramChange(channel, program, eventChain, CommandID);
                eventChain.Clear();
                eventChain.AddRange(chain);
            }
            #endregion

            // SendResult is true only if every MIDI message in this action was sent.
            return new ActionReturn() { ReturnType = ActionReturn.eReturnType.SendResult, SendResult = result };
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] paramParts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (paramParts.Length == 2)
            {
                ActionType = eAction_Type.PC;

                // Two parameters
                paramParts = GetParts(paramParts[1]);
                if (paramParts.Length == 2)
                {
                    // Get channel
                    if (int.TryParse(paramParts[0], out int channel))
                    {
                        // This converts a channel as written in the script to a zero-based
                        // channel. For example, with FirstChannelNumber 1, script channel 16
                        // becomes 15. Values outside 0-15 are rejected.
                        Channel = channel - config.FirstChannelNumber;  // 0-15
                        if (Channel < 0 || Channel > 15)
                        {
                            ActionTools.Log(LogText, messages, "pcAction:Parse", "Channel number out of range in action {" + actionString + "}");
                            return false;
                        }
                    }
                    else
                    {
                        if (IsExpressionOrValueReference(paramParts[0], out _, "value"))
                        {
                            // A channel given as an expression or value reference is kept as text
                            // and resolved at execute time, so it gets no range check here.
                            ChannelText = paramParts[0];
                        }
                        else
                        {
                            ActionTools.Log(LogText, messages, "pcAction:Parse", "Wrong channel reference in action {" + actionString + "}");
                            return false;
                        }
                    }

                    // Get program
                    if (int.TryParse(paramParts[1], out int program))
                    {
                        // A literal program number is stored without a range check.
                        Control = program;
                    }
                    else
                    {
                        if (IsExpressionOrValueReference(paramParts[1], out _, "value"))
                        {
                            ControlText = paramParts[1];
                        }
                        else
                        {
                            ActionTools.Log(LogText, messages, "pcAction:Parse", "Wrong program reference in action {" + actionString + "}");
                            return false;
                        }
                    }

                    if (ShouldILog) Log("pcAction:Parse [Found action {" + actionString + "}]");
                    return true;
                }

                // Four parameters, using bank select
                if (paramParts.Length == 4)
                {
                    // Get channel
                    if (int.TryParse(paramParts[0], out int channel))
                    {
                        Channel = channel - config.FirstChannelNumber;  // 0-15
                        if (Channel < 0 || Channel > 15)
                        {
                            ActionTools.Log(LogText, messages, "pcAction:Parse", "Channel number out of range in action {" + actionString + "}");
                            return false;
                        }
                    }
                    else
                    {
                        if (IsExpressionOrValueReference(paramParts[0], out _, "value"))
                        {
                            ChannelText = paramParts[0];
                        }
                        else
                        {
                            ActionTools.Log(LogText, messages, "pcAction:Parse", "Wrong channel reference in action {" + actionString + "}");
                            return false;
                        }
                    }

                    // Get program
                    if (int.TryParse(paramParts[1], out int program))
                    {
                        Control = program;
                    }
                    else
                    {
                        if (IsExpressionOrValueReference(paramParts[1], out _, "value"))
                        {
                            ControlText = paramParts[1];
                        }
                        else
                        {
                            ActionTools.Log(LogText, messages, "pcAction:Parse", "Wrong program reference in action {" + actionString + "}");
                            return false;
                        }
                    }
                    // Get bank
                    if (int.TryParse(paramParts[2], out int highvalue))
                    {
                        // Bank values must be plain integers; any other bank value makes Parse
                        // fail.
                        HighValue = highvalue;
                    }
                    else
                    {
                        ActionTools.Log(LogText, messages, "pcAction:Parse", "Wrong bank reference in action {" + actionString + "}");
                        return false;
                    }
                    if (int.TryParse(paramParts[3], out int value))
                    {
                        Value = value;
                    }
                    else
                    {
                        ActionTools.Log(LogText, messages, "pcAction:Parse", "Wrong bank reference in action {" + actionString + "}");
                        return false;
                    }
                    BankSelectPresent = true;
                    if (ShouldILog) Log("pcAction:Parse [" + CommandID + " Found action {" + actionString + "}]");
                    return true;
                }
            }
            // Three parameters, or more than four, end up here.
            ActionTools.Log(LogText, messages, "pcAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }
    }
}
