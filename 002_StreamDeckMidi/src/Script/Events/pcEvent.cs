using BarRaider.SdTools;
using Midi;
using Midi.Messages;
using Midi.Transport;
using System;
using System.Collections.Generic;
using System.Linq;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Trigger for a MIDI program change whose channel lies in Channel..HighChannel and whose
    /// program value lies in a range or crosses a threshold.
    /// </summary>
    internal class pcEvent : IMidiEvent
    {
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            result = null;


            List<ScriptMidiState> resultList = new List<ScriptMidiState>();
            // Channels are stored zero-based after Parse subtracts FirstChannelNumber, and the
            // range is inclusive at both ends.
            for (int channel = EventData.Channel; channel <= EventData.HighChannel; channel++)
            {
                // The program number 0 here is only a lookup key; the value range passed to
                // GetState does the filtering.
                IMessage readMessage = new ProgramChangeMessage(ContextId, channel, 0, MidiIn, MidiOut);

                var state = MidiStateController.Instance.GetState(readMessage, EventData.ValueInt, EventData.HighValueInt);
                if (state != null)
                {
                    ScriptMidiState conditionDone = new ScriptMidiState
                    {
                        Channel = channel,
                        Port = MidiIn,
                        Value = state.Message?.Value ?? 0,
                        Controller = state.Message?.Value ?? 0,
                        EventTime = state.EventTime,
                        MidiType = EventType,
                        PreviousValue = state.PreviousMessage?.Value ?? 0,
                        PreviousEventTime = state.PreviousEventTime,
                    };
                    resultList.Add(conditionDone);
                }
            }
            if (resultList.Count > 0)
            {
                // When several channels hold a matching state, the one with the newest EventTime
                // wins, so a stale channel never hides a fresh change.
                result = resultList.OrderByDescending(x => x.EventTime).FirstOrDefault();
                return true;
            }


            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"pcEvent:CheckEvent [{CommandID} ({this}) no match.]");
            return false;
        }


        /// <summary>
        /// Looks up one channel and one program value exactly, using the same number as both low
        /// and high bound.
        /// </summary>
        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState result)
        {
            result = null;


            List<ScriptMidiState> resultList = new List<ScriptMidiState>();

            IMessage readMessage = new ProgramChangeMessage(ContextId, channel, control, MidiIn, MidiOut);

            var state = MidiStateController.Instance.GetState(readMessage, control, control);
            if (state != null)
            {
                ScriptMidiState conditionDone = new ScriptMidiState
                {
                    Channel = channel,
                    Port = MidiIn,
                    Value = state.Message?.Value ?? 0,
                    EventTime = state.EventTime,
                    MidiType = EventType,
                    PreviousValue = state.PreviousMessage?.Value ?? 0,
                    PreviousEventTime = state.PreviousEventTime,
                };
                result = conditionDone;
                return true;
            }

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"pcEvent:CheckEvent [{LogText} ({this}) no match.]");
            return false;
        }

        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState info))
            {
                // GetLatestEventState already scans only the configured channels, so this check
                // only matters if EventData changes between the two reads.
                if (info.Channel < EventData.Channel || info.Channel > EventData.HighChannel) return false;

                if (EventData.IsTransitionUp)
                {
                    // With no earlier event there is no previous value to compare against, so a
                    // crossing cannot be detected.
                    if (info.PreviousEventTime == DateTime.MinValue) return false;
                    // Upward crossing example with ValueInt 64: previous 60 and now 70 fires,
                    // previous 70 and now 80 does not.
                    if (info.PreviousValue < EventData.ValueInt && info.Value >= EventData.ValueInt) return true;
                }
                else if (EventData.IsTransitionDown)
                {
                    // This branch tests lastEventReceivedAt rather than info.PreviousEventTime,
                    // unlike the upward branch above.
                    if (lastEventReceivedAt == DateTime.MinValue) return false;
                    if (info.PreviousValue > EventData.ValueInt && info.Value <= EventData.ValueInt) return true;
                }
                else
                {
                    // Outside a transition the value must fall in the inclusive range
                    // ValueInt..HighValueInt.
                    if (info.Value >= EventData.ValueInt && info.Value <= EventData.HighValueInt) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides from one incoming message whether it fires the command, unlike IsFulfilled,
        /// which reads stored state.
        /// </summary>
        public override bool WillTriggerCommand(string ContextId, IMessage message)
        {
            if (message is ProgramChangeMessage msg)
            {
                if (msg.Channel < EventData.Channel || msg.Channel > EventData.HighChannel) return false;

                // Transition events read stored state for this exact channel and program, because
                // the message alone has no previous value.
                if (EventData.IsTransitionEvent)
                {
                    if (GetDistinctEventState(ContextId, msg.MidiIn, msg.MidiOut, msg.Channel, msg.Program, out ScriptMidiState info))
                    {
                        if (EventData.IsTransitionUp)
                        {
                            if (info.PreviousEventTime == DateTime.MinValue) return false;
                            if (info.PreviousValue < EventData.ValueInt && info.Value >= EventData.ValueInt) return true;
                        }
                        else if (EventData.IsTransitionDown)
                        {
                            if (info.PreviousEventTime == DateTime.MinValue) return false;
                            if (info.PreviousValue > EventData.ValueInt && info.Value <= EventData.ValueInt) return true;
                        }
                    }

                }
                else
                {
                    // Range events are tested directly on the program number carried by the
                    // message.
                    if (msg.Program >= EventData.ValueInt && msg.Program <= EventData.HighValueInt) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Expects "name:channel,value"; anything other than exactly two comma-separated parts is
        /// rejected.
        /// </summary>
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            // Splitting at most twice keeps any further colons inside the parameter part.
            string[] commands = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (commands.Length == 2)
            {
                EventType = eEvent_Type.PC;
                EventData.ActionType = eAction_Type.PC;
                OriginalString = eventString;

                string[] parts = commands[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    // The channel accepts a range up to 16 but no transition; the value accepts up
                    // to 127 and may be a transition.
                    EventTools.SplitEntryNoTransition(parts[0], 16, out int channel, out int highChannel, out string err);
                    if (!string.IsNullOrEmpty(err)) messages.Add($"Event {eventString} {err}");
                    EventTools.SplitEntry(parts[1], 127, out int value, out int highValue, out bool isTransitionUp, out bool isTransitionDown, out _, out err, out _);
                    // Value errors are collected into messages but do not stop parsing; only a bad
                    // channel range makes Parse fail.
                    if (!string.IsNullOrEmpty(err)) messages.Add($"Event {eventString} {err}");

                    EventData.Value = value;
                    EventData.HighValue = highValue;
                    EventData.IsTransitionDown = isTransitionDown;
                    EventData.IsTransitionUp = isTransitionUp;
                    // Converts the script's channel numbering to zero-based, e.g. channel 1 with
                    // FirstChannelNumber 1 is stored as 0.
                    EventData.Channel = channel - config.FirstChannelNumber;
                    EventData.HighChannel = highChannel - config.FirstChannelNumber;

                    // The check uses the channel as written in the script, before the offset is
                    // removed.
                    string err2 = EventTools.IsChannelOK(channel, highChannel, eventString, config);
                    if (!string.IsNullOrWhiteSpace(err2))
                    {
                        EventTools.Log(LogText, messages, "pcEvent:Parse", err2);
                        return false;
                    }

                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"pcEvent:Parse [{LogText} Found event ({OriginalString})]");
                    return true;
                }
            }

            EventTools.Log(LogText, messages, "pcEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            return false;
        }

        public override void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState info))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"pcEvent:SetBuiltinVariables [{LogText} pcchannel=({info.Channel + config.FirstChannelNumber}), pc=({info.Controller})]");
                VariableController.AddReferenceVariable(CommandId, "e_pc", info.Controller);
                // Adds FirstChannelNumber back so scripts see channels in their own numbering.
                VariableController.AddReferenceVariable(CommandId, "e_pcchannel", info.Channel + config.FirstChannelNumber);
            }
        }

        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState info))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"pcEvent:SetValueVariables [{LogText} channel=({info.Channel + config.FirstChannelNumber}), program=({info.Controller})]");
                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel, info.Channel + config.FirstChannelNumber);
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, info.Value);
                VariableController.AddValueVariable(CommandId, VariableController.ValueControl, info.Controller);
            }
        }
    }
}
