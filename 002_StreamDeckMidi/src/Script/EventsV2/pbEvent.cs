using BarRaider.SdTools.Wrappers;
using Newtonsoft.Json.Linq;
using StreamDeck_Midi.Script;
using Midi;
using Midi.Messages;
using Midi.Transport;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using BarRaider.SdTools;
using static StreamDeck_Midi.Script.EventsV2.EventTools;
using System.ComponentModel.Design;
using BarRaider.SdTools.Events;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Pitch-bend event: matches on channel and on a 14-bit bend value in the range 0..16383.
    /// </summary>
    internal class pbEvent: IMidiEvent
    {
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            // A state inside the value range is tried first, then the latest state of any value.
            if (TryGetLatestEventStateFast_ChannelOnly(
                ContextId, MidiIn, MidiOut, mustBeInRange: true,
                makeMessage: ch => new PitchBendMessage(ContextId, ch, 0, MidiIn, MidiOut),
                out result))
            {
                return true;
            }
            return TryGetLatestEventStateFast_ChannelOnly(
                ContextId, MidiIn, MidiOut, mustBeInRange: false,
                makeMessage: ch => new PitchBendMessage(ContextId, ch, 0, MidiIn, MidiOut),
                out result);
        }


        /// <summary>
        /// The control argument is ignored here, because pitch-bend has no controller number; only
        /// the channel selects the stored state.
        /// </summary>
        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState result)
        {
            result = null!;
            PitchBendMessage _pb = new PitchBendMessage(ContextId, channel, 0, MidiIn, MidiOut);
            // The range 0..16383 is the 14-bit pitch-bend span; the value passed when building the
            // lookup message is not part of the match.
            MidiState state = Midi.MidiStateController.Instance.GetState(_pb, 0, 16383, false);
            if (state != null)
            {
                // A missing current or previous message reads as 0, so a first event compares
                // against a previous value of 0 rather than null.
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
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pbEvent:GetDistinctEventState [{LogText} ({this}) no match.]");
            return false;
        }

        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            // With no recorded state the condition counts as met, so an event that has never fired
            // does not block the other conditions.
            bool fulfilled = true;
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out var state))
            {
                // The channel is converted to absolute form before matching, because the
                // characteristics were parsed against FirstChannelNumber.
                fulfilled = MatchChannelAbs(ToAbsoluteChannel(state.Channel));
                fulfilled = fulfilled && MatchValue(state.PreviousValue, state.Value);

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                {
                    if (fulfilled)
                    {
                        // Logged channels add FirstChannelNumber, so a zero-based channel 0 shows
                        // as 1 when the first channel number is 1.
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pbEvent:IsFulfilled [{LogText} ({this}) Event match ch={state.Channel + Config.FirstChannelNumber}, pb={state.Value}]");
                    }
                    else
                    {
                        TracingLevel _tl = TracingLevel.DEBUG;
                        StreamDeckLogger.MyLogger.Log(_tl, $"pbEvent:IsFulfilled [{LogText} ({this}) Event not met ch={state.Channel + Config.FirstChannelNumber}, pb={state.Value}, characteristics({Characteristics_Value?.EventString})]");
                    }
                }
            }
            return fulfilled;
        }

        /// <summary>
        /// Decides whether an incoming message fires this event; any message that is not a
        /// PitchBendMessage returns false.
        /// </summary>
        public override bool WillTriggerCommand(string ContextId, IMessage message)
        {
            PitchBendMessage? pb = message as PitchBendMessage;
            if(pb != null)
            {
                bool fulfilled = true;
                fulfilled = MatchChannelAbs(ToAbsoluteChannel(pb.Channel));
                if (fulfilled)
                {
                    // The previous value comes from stored state, while the current value is taken
                    // from the incoming message itself, because the store may not hold this
                    // message yet.
                    if (GetDistinctEventState(ContextId, pb.MidiIn, pb.MidiOut, pb.Channel, 0, out var state))
                    {
                        fulfilled = fulfilled && MatchValue(state.PreviousValue, pb.Value);
                    }
                    else
                    {
                        // With no stored history the previous value is null, so a value condition
                        // that needs a previous value can behave differently on the first message.
                        fulfilled = fulfilled && MatchValue(null, pb.Value);
                    }

                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                {
                    if (fulfilled)
                    {
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pbEvent:WillTriggerCommand [{LogText} ({this}) Triggered ch={pb.Channel + Config.FirstChannelNumber}, pb={pb.Value}]");
                    }
                    else
                    {
                        TracingLevel _tl = TracingLevel.DEBUG;
                        StreamDeckLogger.MyLogger.Log(_tl, $"pbEvent:WillTriggerCommand [{LogText} ({this}) Not triggered ch={pb.Channel + Config.FirstChannelNumber}, pb={pb.Value}, characteristics({Characteristics_Value?.EventString})]");
                    }
                }
                return fulfilled;
            }
            return false;
        }

        /// <summary>
        /// The expected form is "name:channel,value", with exactly two comma-separated parts after
        /// the first colon; anything else adds a message and returns false.
        /// </summary>
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            int logMessageCnt = messages.Count;
            string[] parts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                EventType = eEvent_Type.PB;
                EventData.ActionType = eAction_Type.PB;
                OriginalString = eventString;
                string[] pbParts = parts[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (pbParts.Length == 2)
                {
                    // The channel maximum is FirstChannelNumber + 15, giving 16 channels; for
                    // example, with a first channel of 1 the maximum is 16.
                    Characteristics_Channel = Validate_Characteristics(pbParts[0], config.FirstChannelNumber + 15, false, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Channel.message))
                        messages.Add("Event " + eventString + " " + Characteristics_Channel.message);
                    // Only the value characteristic gets true as its second flag, unlike the
                    // channel one; its maximum is 16383.
                    Characteristics_Value = Validate_Characteristics(pbParts[1], 16383, true, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Value.message))
                        messages.Add("Event " + eventString + " " + Characteristics_Value.message);
                    // Returns false if either validation added a message, so both errors are
                    // reported before giving up.
                    if (messages.Count > logMessageCnt)
                    {
                        return false;
                    }

                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pbEvent:Parse [{LogText} Found event ({OriginalString})]");
                    return true;
                }
            }
            EventTools.Log(LogText, messages, "pbEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            return false;
        }

        public override void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out var state))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pbEvent:SetBuiltinVariables [{LogText} pbchannel=({state.Channel + config.FirstChannelNumber}),pbvalue=({state.Value})]");
                // e_pb and e_pbvalue hold the same value; both names are set for scripts.
                VariableController.AddReferenceVariable(CommandId, "e_pb", state.Value);
                VariableController.AddReferenceVariable(CommandId, "e_pbvalue", state.Value);
                VariableController.AddReferenceVariable(CommandId, "e_pbchannel", state.Channel + config.FirstChannelNumber);
            }
        }
        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out var state))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pbEvent:SetValueVariables [{LogText} channel=({state.Channel + config.FirstChannelNumber}), value=({state.Value})]");
                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel, state.Channel + config.FirstChannelNumber);
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, state.Value);
            }
        }
    }
}
