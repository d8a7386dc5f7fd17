using System;
using System.Collections.Generic;
using System.Linq;
using Midi;
using Midi.Messages;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.Events
{
    internal class cpEvent : IMidiEvent
    {
        /// <summary>
        /// Gathers the state of every channel in the event's channel range and returns the one with
        /// the newest EventTime, for example the later of channels 2 and 3.
        /// </summary>
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            result = null;
            List<ScriptMidiState> list = new();

            GetStates(ContextId, MidiIn, MidiOut, list, false);
            // The second pass asks the state controller for the latest message even when none is
            // in the value range, so a result is only missing when no channel in range has any
            // state.
            if(list.Count == 0) GetStates(ContextId, MidiIn, MidiOut, list, true);


            if (list.Count > 0)
            {
                result = list.OrderByDescending(x => x.EventTime).FirstOrDefault();
                return true;
            }

            if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"cpEvent:CheckEvent [{LogText} ({this}) no match.]");
            return false;
        }
        private void GetStates(string ContextId, string MidiIn, string MidiOut, List<ScriptMidiState> states, bool getLatestIfNoneInRange)
        {
            // Channel and HighChannel are zero-based here because Parse subtracts the configured
            // first channel number; the bounds are inclusive.
            for (int i = EventData.Channel; i <= EventData.HighChannel; i++)
            {
                // This message is only a lookup key for the state controller, so its pressure is 0
                // and takes no part in the match.
                IMessage message = new ChannelPressureMessage(ContextId, i, 0, MidiIn, MidiOut);
                // The value range passed here limits which stored states count as a match unless
                // getLatestIfNoneInRange is set.
                MidiState state = MidiStateController.Instance.GetState(message, EventData.ValueInt, EventData.HighValueInt, getLatestIfNoneInRange);
                if (state != null)
                {
                    ScriptMidiState result = new()
                    {
                        Channel = i,
                        Port = MidiIn,
                        Value = ((ChannelPressureMessage)state.Message)?.Pressure ?? 0,
                        EventTime = (state.EventTime),
                        MidiType = EventType,
                        PreviousValue = ((ChannelPressureMessage)state.PreviousMessage)?.Pressure ?? 0,
                        PreviousEventTime = state.PreviousEventTime,
                    };
                    states.Add(result);
                }
            }
        }
        /// <summary>
        /// Looks up the state for one channel, using the given control as both the low and the high
        /// value so that only that exact value can match.
        /// </summary>
        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState result)
        {
            result = null;
            List<ScriptMidiState> list = [];
            // The control argument becomes the pressure of the lookup key; callers pass the
            // received pressure here.
            IMessage message = new ChannelPressureMessage(ContextId, channel, control, MidiIn, MidiOut);
            MidiState state = MidiStateController.Instance.GetState(message, control, control, false);

            if (state != null)
            {
                result = new()
                {
                    Channel = channel,
                    Port = MidiIn,
                    Value = state.Message?.Value ?? 0,
                    EventTime = (state.EventTime),
                    MidiType = EventType,
                    PreviousValue = state.PreviousMessage?.Value ?? 0,
                    PreviousEventTime = state.PreviousEventTime,
                };
                return true;
            }

            if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ccEvent:CheckEvent [{LogText} ({this}) no match.]");
            return false;
        }
        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                // The latest state can come from the unfiltered second pass, so the channel range
                // is checked again before any value test.
                if (state.Channel < EventData.Channel || state.Channel > EventData.HighChannel) return false;

                // Transition events fire only on a crossing of ValueInt: up needs the previous
                // value below it and the new one at or above; down needs the reverse.
                if (EventData.IsTransitionUp)
                {
                    // A previous event time of MinValue means no earlier message was stored, so no
                    // crossing can be judged yet.
                    if (state.PreviousEventTime == DateTime.MinValue) return false;
                    if (state.PreviousValue < EventData.ValueInt && state.Value >= EventData.ValueInt) return true;
                }
                else if (EventData.IsTransitionDown)
                {
                    if (lastEventReceivedAt == DateTime.MinValue) return false;
                    if (state.PreviousValue > EventData.ValueInt && state.Value <= EventData.ValueInt) return true;
                }
                else
                {
                    // Without a transition the event holds while the latest value stays inside the
                    // inclusive range ValueInt to HighValueInt.
                    if (state.Value >= EventData.ValueInt && state.Value <= EventData.HighValueInt) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Decides from a single incoming message whether it should fire the command; messages of
        /// other types never trigger.
        /// </summary>
        public override bool WillTriggerCommand(string ContextId, IMessage message)
        {
            ChannelPressureMessage cpMessage = message as ChannelPressureMessage;
            if (cpMessage != null)
            {
                if (cpMessage.Channel < EventData.Channel || cpMessage.Channel > EventData.HighChannel) return false;
                if (EventData.IsTransitionEvent)
                {
                    // Transition checks need the stored previous value, so the state is fetched
                    // for this channel at exactly the received pressure.
                    if (GetDistinctEventState(ContextId, cpMessage.MidiIn, cpMessage.MidiOut, cpMessage.Channel, cpMessage.Pressure, out ScriptMidiState state))
                    {
                        if (EventData.IsTransitionUp)
                        {
                            if (state.PreviousEventTime == DateTime.MinValue) return false;
                            if (state.PreviousValue < EventData.ValueInt && state.Value >= EventData.ValueInt) return true;
                        }
                        else if (EventData.IsTransitionDown)
                        {
                            if (state.PreviousEventTime == DateTime.MinValue) return false;
                            if (state.PreviousValue > EventData.ValueInt && state.Value <= EventData.ValueInt) return true;
                        }
                    }
                }
                else
                {
                    // A plain range event is judged from the incoming pressure alone, with no
                    // stored state.
                    if (cpMessage.Pressure >= EventData.ValueInt && cpMessage.Pressure <= EventData.HighValueInt) return true;
                }
            }
            return false;
        }
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            // Splitting into at most two parts keeps any further colons inside the definition
            // part.
            string[] eventParts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (eventParts.Length == 2)
            {
                EventType = eEvent_Type.CP;
                EventData.ActionType = eAction_Type.DeepLink;

                OriginalString = eventString;
                string[] eventDef = eventParts[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                // The definition must be exactly "channel(s),value(s)"; anything else falls
                // through to the wrong-parameter-count message.
                if (eventDef.Length == 2)
                {
                    // Channels are parsed against an upper limit of 16 and may not carry a
                    // transition marker; values allow up to 127 and may.
                    EventTools.SplitEntryNoTransition(eventDef[0], 16, out int channelLow, out int channelHigh, out string missing);
                    if (!string.IsNullOrEmpty(missing)) messages.Add("Event " + eventString + " " + missing);

                    EventTools.SplitEntry(eventDef[1], 127, out int valueLow, out int valueHigh, out bool isTransitionUp, out bool isTransitionDown, out string value, out string missing2, out bool isAbsolute);
                    if (!string.IsNullOrEmpty(missing2)) messages.Add("Event " + eventString + " " + missing2);

                    EventData.Value = valueLow;
                    EventData.HighValue = valueHigh;
                    EventData.IsTransitionDown = isTransitionDown;
                    EventData.IsTransitionUp = isTransitionUp;

                    // Stored channels are shifted to zero-based using the configured first channel
                    // number, so user channel 1 becomes 0 when FirstChannelNumber is 1.
                    EventData.Channel = channelLow - config.FirstChannelNumber;
                    EventData.HighChannel = channelHigh - config.FirstChannelNumber;

                    // The channel check uses the unshifted user numbers, after the shifted values
                    // are already stored.
                    string str = EventTools.IsChannelOK(channelLow, channelHigh, eventString, config);
                    if (!string.IsNullOrWhiteSpace(str))
                    {
                        EventTools.Log(ContextId, messages, "cpEvent:Parse", str);
                        return false;
                    }
                    if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"cpEvent:Parse [{LogText} Found event ({OriginalString})]");
                    return true;
                }
            }
            EventTools.Log(LogText, messages, "cpEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            return false;
        }
        public override void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"cpEvent:SetBuiltinVariables [{LogText} cpchannel=({state.Channel + config.FirstChannelNumber}), cpvalue=({state.Value})]");

                VariableController.AddReferenceVariable(CommandId, "e_cpvalue", state.Value);
                // The configured first channel number is added back so the script sees the channel
                // as the user wrote it.
                VariableController.AddReferenceVariable(CommandId, "e_cpchannel", state.Channel + config.FirstChannelNumber);
            }
        }
        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"cpEvent:SetValueVariables [{LogText} channel=({state.Channel + config.FirstChannelNumber}), value=({state.Value})]");

                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel, state.Channel + config.FirstChannelNumber);
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, state.Value);
                VariableController.AddValueVariable(CommandId, VariableController.ValueControl, state.Controller);
            }
        }

    }
}
