using System;
using System.Collections.Generic;
using System.Linq;
using BarRaider.SdTools;
using Midi;
using Midi.Messages;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Script event for pitch-bend messages, which have a channel and a 14-bit value but no
    /// controller number.
    /// </summary>
    class pbEvent : IMidiEvent
    {
        /// <summary>
        /// Checks to see if this latest event if there is ANY state, but only one that fits in the Filters - Channel and High value range.
        /// </summary>
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            result = null;
            List<ScriptMidiState> events = new List<ScriptMidiState>();
            // Only channels are iterated; Controller is always 0 in the states built here.
            for (int i = EventData.Channel; i <= EventData.HighChannel; i++)
                {
                    // Pitch-bend state is looked up by channel alone; the 0 is only the value
                    // inside the lookup key.
                    IMessage event_message = new PitchBendMessage(ContextId, i, 0, MidiIn, MidiOut);
                    // The value filter drops a channel whose stored bend value lies outside
                    // ValueInt..HighValueInt.
                    MidiState lastState = MidiStateController.Instance.GetState(event_message, EventData.ValueInt, EventData.HighValueInt);
                    if (lastState != null)
                    {
                        ScriptMidiState scriptState = new ScriptMidiState()
                        {
                            Channel = i,
                            Controller = 0,
                            Port = MidiIn,
                            Value = lastState.Message?.Value ?? 0,
                            EventTime = lastState.EventTime,
                            MidiType = EventType,
                            PreviousValue = lastState.PreviousMessage?.Value ?? 0,
                            PreviousEventTime = lastState.PreviousEventTime
                        };
                        events.Add(scriptState);
                    }
                }
            if (events.Count > 0)
            {
                // The newest matching channel wins; on equal times the lowest channel is kept.
                result = events.OrderByDescending(x => x.EventTime).FirstOrDefault();
                return true;
            }

            // No events found
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pbEvent:CheckEvent [{LogText} ({this}) no match.]");
            return false;

        }

        /// <summary>
        /// Gets the event that matches a certain distinct event.
        /// </summary>
        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState result)
        {
            result = null;
            List<ScriptMidiState> events = new List<ScriptMidiState>();
            // The control argument is used as the bend value here, since WillTriggerCommand passes
            // msg.Value in that position.
            IMessage event_message = new PitchBendMessage(ContextId, channel, control, MidiIn, MidiOut);
            // Low and high filter are both the received value, so only a stored state holding
            // exactly that value is returned.
            MidiState lastState = MidiStateController.Instance.GetState(event_message, control, control);
            if (lastState != null)
            {
                result = new ScriptMidiState()
                {
                    Channel = channel,
                    Controller = control,
                    Port = MidiIn,
                    Value = lastState.Message?.Value ?? 0,
                    EventTime = lastState.EventTime,
                    MidiType = EventType,
                    PreviousValue = lastState.PreviousMessage?.Value ?? 0,
                    PreviousEventTime = lastState.PreviousEventTime
                };
                return true;
            }

            // No events found
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pbEvent:CheckEvent [{LogText} ({this}) no match.]");
            return false;
        }


        /// <summary>
        /// Checks to see if this event has been fulfilled or not. Useful in true/false states.
        /// </summary>
        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut,out ScriptMidiState state))
            {
                // Check to see if this event is triggered, for example, channel checks, control check
                if(state.Channel < EventData.Channel || state.Channel> EventData.HighChannel)
                    return false;
                // Controller is always 0 in these states, so this check passes only when 0 lies
                // within Control..HighControl.
                if (state.Controller < EventData.Control || state.Controller> EventData.HighControl)
                    return false;
                // All channel and control checks passed, now check if we are filtering on transitions or value.
                if (EventData.IsTransitionUp)
                {
                    // A PreviousEventTime of DateTime.MinValue means there is no earlier bend
                    // value to compare against.
                    if (state.PreviousEventTime == DateTime.MinValue)
                        return false; // Previous value is not known, so we cannot check the transition
                    // Check if this buton recently went from this other than the value, to the value, and register then.
                    if (state.PreviousValue < EventData.ValueInt && state .Value>=EventData.ValueInt)
                        return true;
                }
                else if (EventData.IsTransitionDown)
                {
                    // The downward branch tests lastEventReceivedAt rather than
                    // state.PreviousEventTime.
                    if (lastEventReceivedAt == DateTime.MinValue)
                        return false; // Previous value is not known, so we cannot check the transition
                    // Check if this buton recently went from this other than the value, to the value, and register then.
                    if (state.PreviousValue > EventData.ValueInt && state.Value<=EventData.ValueInt)
                        return true;
                }
                else
                {
                    // Checking for value instead of transition
                    if (state.Value>= EventData.ValueInt && state.Value<= EventData.HighValueInt)
                        return true;
                }

            }
            return false;
        }


        /// <summary>
        /// Checks to see if this message would trigger this command.
        /// </summary>
        public override bool WillTriggerCommand(string ContextId, IMessage message)
        {
            // Only the channel is range-checked, because pitch-bend messages have no controller
            // number.
            if(message is PitchBendMessage msg)
            {
                // We need to check all states to setup up correct checkings for values
                // Check if our channel is within the range
                if (msg.Channel < EventData.Channel || msg.Channel > EventData.HighChannel)
                    return false;
                

                // Channel check passed, now check if we are filtering on transitions or value.
                // If we are using transition we need to check the values BEFORE the latest received value
                if (EventData.IsTransitionEvent)
                {
                    ScriptMidiState state;
                    // The received bend value is passed in the control position; with no matching
                    // stored state, a transition never fires.
                    if (GetDistinctEventState(ContextId, msg.MidiIn, msg.MidiOut, msg.Channel, msg.Value, out state))                    {
                        // Example with ValueInt 8192: going from 4000 to 8192 or higher fires
                        // upward, and going from 12000 to 8192 or lower fires downward.
                        if (EventData.IsTransitionUp)
                        {
                            if (state.PreviousEventTime == DateTime.MinValue)
                                return false; // Previous value is not known, so we cannot check the transition
                            // Check if this buton recently went from this other than the value, to the value, and register then.
                            if (state.PreviousValue < EventData.ValueInt && state.Value >= EventData.ValueInt)
                                return true;

                        }
                        else if (EventData.IsTransitionDown)
                        {
                            if (state.PreviousEventTime == DateTime.MinValue)
                                return false; // Previous value is not known, so we cannot check the transition
                            // Check if this buton recently went from this other than the value, to the value, and register then.
                            if (state.PreviousValue > EventData.ValueInt && state.Value <= EventData.ValueInt)
                                return true;
                        }
                    }

                }
                else
                {
                    // Checking for value instead of transition
                    if (msg.Value >= EventData.ValueInt && msg.Value <= EventData.HighValueInt)
                        return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Parses the string and checks if the syntax is OK for the Event.
        /// </summary>
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            // Split at the first colon only; anything else falls through to the
            // wrong-parameter-count error.
            string[] split_pair = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (split_pair.Length == 2)
            {
                EventType = eEvent_Type.PB;      // Store the event type for later use
                EventData.ActionType = eAction_Type.PB;
                // Store original command string firstly if we need it for debugging later.
                OriginalString = eventString;
                // We split out the string into an array that contains the ch, value bits - double check each part is a number etc.
                string[] inputs = split_pair[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // We should now have 2 items only - the channel number and the pitch bend value
                if (inputs.Length == 2)
                {
                    EventTools.SplitEntryNoTransition(inputs[0], 16, out int sti_low, out int sti_high, out string sti_error);
                    if (!string.IsNullOrEmpty(sti_error))
                        messages.Add("Event " + eventString + " " + sti_error);
                    // The bend value accepts a range up to 16383 and is the only field that may
                    // carry a transition marker.
                    EventTools.SplitEntry(inputs[1], 16383, out int sv_low, out int sv_high, out bool sv_u, out bool sv_d, out string sv_errorValue, out string s_error, out bool sv_transition);
                    if (!string.IsNullOrEmpty(s_error))
                        messages.Add("Event " + eventString + " " + s_error);

                    EventData.ValueInt = sv_low;
                    EventData.HighValue = sv_high;
                    EventData.IsTransitionDown = sv_d;
                    EventData.IsTransitionUp = sv_u;

                    
                    // Channels are stored zero-based by subtracting FirstChannelNumber; Control
                    // and HighControl are never set here.
                    EventData.Channel = sti_low - config.FirstChannelNumber;
                    EventData.HighChannel = sti_high - config.FirstChannelNumber;
                    // Only this channel check makes Parse return false.
                    string cError = EventTools.IsChannelOK(sti_low, sti_high, eventString, config);
                    if (!String.IsNullOrWhiteSpace(cError))
                    {
                        EventTools.Log(LogText, messages, "pbEvent:Parse", cError); return false;
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pbEvent:Parse [{LogText} Found event ({OriginalString})]");
                    return true;
                }
            }
            // If we didn't find a event here, then we log this
            EventTools.Log(LogText, messages, "pbEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");

            // Defaults
            return false;
        }

        /// <summary>
        /// Exposes e_pbvalue and e_pbchannel only, since pitch-bend has no note or controller
        /// number.
        /// </summary>
        public override void SetBuiltinVariables(string ContextId,string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pbEvent:SetBuiltinVariables [{LogText} pbchannel=({state.Channel + config.FirstChannelNumber}),pbvalue=({state.Value})]");

                VariableController.AddReferenceVariable(CommandId, "e_pbvalue", state.Value);
                VariableController.AddReferenceVariable(CommandId, "e_pbchannel", state.Channel+ config.FirstChannelNumber);

            }
        }

        /// <summary>
        /// Publishes the channel and value variables only; no control variable is set for
        /// pitch-bend.
        /// </summary>
        public override void SetValueVariables(string ContextId,string CommandId, string MidiIn, string MidiOut, Script_Config config) 
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pbEvent:SetValueVariables [{LogText} channel=({state.Channel + config.FirstChannelNumber}), value=({state.Value})]");

                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel,state.Channel + config.FirstChannelNumber);
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, state.Value);
            }
        }

    }
}
