using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using Midi;
using Midi.Messages;
using StreamDeck_Midi.Script;
using static StreamDeck_Midi.Script.EventsV2.EventTools;
using BarRaider.SdTools;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Program-change event: matches on channel and on a program number in the range 0..127.
    /// </summary>
    internal class pcEvent: IMidiEvent
    {
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            // A state inside the value range is tried first, then the latest state of any value,
            // in the same order as the pitch-bend event.
            if (TryGetLatestEventStateFast_ChannelOnly(
                ContextId, MidiIn, MidiOut, mustBeInRange: true,
                makeMessage: ch => new ProgramChangeMessage(ContextId, ch, 0, MidiIn, MidiOut),
                out result))
            {
                return true;
            }
            return TryGetLatestEventStateFast_ChannelOnly(
                ContextId, MidiIn, MidiOut, mustBeInRange: false,
                makeMessage: ch => new ProgramChangeMessage(ContextId, ch, 0, MidiIn, MidiOut),
                out result);
        }


        /// <summary>
        /// The control argument is unused, because a program change carries only a channel and a
        /// program number.
        /// </summary>
        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState result)
        {
            result = null;
            ProgramChangeMessage _pc = new ProgramChangeMessage(ContextId, channel, 0, MidiIn, MidiOut);
            // The range 0..127 is the 7-bit program span.
            MidiState state = Midi.MidiStateController.Instance.GetState(_pc, 0, 127, false);

            if (state != null)
            {
                // A missing message reads as 0, so a first event compares against a previous value
                // of 0.
                result = new ScriptMidiState
                {
                    Channel = channel,
                    Port = MidiIn,
                    Value = state.Message?.Value ?? 0,
                    EventTime = state.EventTime,
                    MidiType = EventType,
                    PreviousValue = state.PreviousMessage?.Value ?? 0,
                    PreviousEventTime = state.PreviousEventTime
                };
                return true;
            }

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pcEvent:GetDistinctEventState [{LogText} ({this}) no match.]");
            return false;
        }

        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            // An event with no recorded state counts as met.
            bool fulfilled = true;
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out var state))
            {
                fulfilled = MatchChannelAbs(ToAbsoluteChannel(state.Channel));
                fulfilled = fulfilled && MatchValue(state.PreviousValue, state.Value);

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                {
                    if (fulfilled)
                    {
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pcEvent:IsFulfilled [{LogText} ({this}) Event match ch={state.Channel + Config.FirstChannelNumber}, program={state.Value}]");
                    }
                    else
                    {
                        TracingLevel _tl = TracingLevel.DEBUG;
                        StreamDeckLogger.MyLogger.Log(_tl, $"pcEvent:IsFulfilled [{LogText} ({this}) Event not met ch={state.Channel + Config.FirstChannelNumber}, program={state.Value}, characteristics({Characteristics_Value?.EventString})]");
                    }
                }
            }
            return fulfilled;
        }

        /// <summary>
        /// Only a ProgramChangeMessage can trigger this event; the value it matches is pc.Program.
        /// </summary>
        public override bool WillTriggerCommand(string ContextId, IMessage message)
        {
            ProgramChangeMessage? pc = message as ProgramChangeMessage;
            if (pc != null)
            {
                bool fulfilled = true;
                fulfilled = MatchChannelAbs(ToAbsoluteChannel(pc.Channel));
                if (fulfilled)
                {
                    // The previous value comes from stored state, and the current one from the
                    // incoming message.
                    if (GetDistinctEventState(ContextId, pc.MidiIn, pc.MidiOut, pc.Channel, 0, out var state))
                    {
                        fulfilled = fulfilled && MatchValue(state.PreviousValue, pc.Program);
                    }
                    else
                    {
                        // With no stored history the previous value passed is null.
                        fulfilled = fulfilled && MatchValue(null, pc.Program);
                    }

                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                {
                    if (fulfilled)
                    {
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pcEvent:WillTriggerCommand [{LogText} ({this}) Triggered ch={pc.Channel + Config.FirstChannelNumber}, program={pc.Program}]");
                    }
                    else
                    {
                        TracingLevel _tl = TracingLevel.DEBUG;
                        StreamDeckLogger.MyLogger.Log(_tl, $"pcEvent:WillTriggerCommand [{LogText} ({this}) Not triggered ch={pc.Channel + Config.FirstChannelNumber}, program={pc.Program}, characteristics({Characteristics_Value?.EventString})]");
                    }
                }
                return fulfilled;
            }
            return false;
        }

        /// <summary>
        /// The expected form is "name:channel,program", with exactly two comma-separated parts
        /// after the first colon.
        /// </summary>
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            int logMessageCnt = messages.Count;
            string[] parts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                EventType = eEvent_Type.PC;
                EventData.ActionType = eAction_Type.PC;
                OriginalString = eventString;
                string[] pcParts = parts[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (pcParts.Length == 2)
                {
                    // The channel maximum is FirstChannelNumber + 15, giving 16 channels.
                    Characteristics_Channel = Validate_Characteristics(pcParts[0], config.FirstChannelNumber + 15, false, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Channel.message))
                        messages.Add("Event " + eventString + " " + Characteristics_Channel.message);
                    // The program maximum is 127.
                    Characteristics_Value = Validate_Characteristics(pcParts[1], 127, true, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Value.message))
                        messages.Add("Event " + eventString + " " + Characteristics_Value.message);
                    if (messages.Count > logMessageCnt)
                    {
                        return false;
                    }

                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pcEvent:Parse [{LogText} Found event ({OriginalString})]");
                    return true;
                }
            }
            EventTools.Log(LogText, messages, "pcEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            return false;
        }

        public override void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out var state))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pcEvent:SetBuiltinVariables [{LogText} pcchannel=({state.Channel + config.FirstChannelNumber}), pc=({state.Value})]");
                // e_pc and e_pcvalue carry the same program number.
                VariableController.AddReferenceVariable(CommandId, "e_pc", state.Value);
                VariableController.AddReferenceVariable(CommandId, "e_pcvalue", state.Value);
                VariableController.AddReferenceVariable(CommandId, "e_pcchannel", state.Channel + config.FirstChannelNumber);
            }
        }
        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if(GetLatestEventState(ContextId, MidiIn, MidiOut, out var state))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pcEvent:SetValueVariables [{LogText} channel=({state.Channel + config.FirstChannelNumber}), program=({state.Value})]");
                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel, state.Channel + config.FirstChannelNumber);
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, state.Value);
                // For program change, the control slot also receives the program number.
                VariableController.AddValueVariable(CommandId, VariableController.ValueControl, state.Value);
            }
        }
    }
}
