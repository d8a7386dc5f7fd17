using System;
using System.Collections.Generic;
using System.Linq;
using BarRaider.SdTools;
using Midi;
using Midi.Messages;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Script event for NRPN messages, whose parameter numbers and values span 0..16383 rather than
    /// the 0..127 of note-on.
    /// </summary>
    class nrpnEvent : IMidiEvent
    {
        /// <summary>
        /// Checks to see if this latest event if there is ANY state, but only one that fits in the Filters - Channel, Control and High value range.
        /// </summary>
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            // The out value stays null whenever false is returned.
            result = null;
            List<ScriptMidiState> events = new List<ScriptMidiState>();
            // Each channel and parameter pair in the range is looked up in turn, so a wide
            // parameter range such as 0..16383 costs one lookup per number and channel.
            for (int i = EventData.Channel; i <= EventData.HighChannel; i++)
            {
                for (int j = EventData.Control; j <= EventData.HighControl; j++)
                {
                    IMessage event_message = new NRPNMessage(ContextId, i, j, 0, MidiIn, MidiOut);
                    // A stored value outside ValueInt..HighValueInt comes back null and that pair
                    // is skipped.
                    MidiState lastState = MidiStateController.Instance.GetState(event_message, EventData.ValueInt, EventData.HighValueInt);
                    if (lastState != null)
                    {
                        ScriptMidiState scriptState = new ScriptMidiState()
                        {
                            Channel = i,
                            Controller = j,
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
            }
            if (events.Count > 0)
            {
                // The newest matching pair wins; on equal times the first one added (lowest
                // channel, then lowest parameter) is kept.
                result = events.OrderByDescending(x => x.EventTime).FirstOrDefault();
                return true;
            }

            // No events found
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"nrpnEvent:CheckEvent [{LogText} ({this}) no match.]");
            return false;

        }

        /// <summary>
        /// Gets the event that matches a certain distinct event.
        /// </summary>
        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState result)
        {
            result = null;
            List<ScriptMidiState> events = new List<ScriptMidiState>();
            IMessage event_message = new NRPNMessage(ContextId, channel, control, 0, MidiIn, MidiOut);
            // The range 0..16383 covers every 14-bit NRPN value, so any stored state for this pair
            // is returned.
            MidiState lastState = MidiStateController.Instance.GetState(event_message, 0, 16383);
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
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:CheckEvent [{LogText} ({this}) no match.]");
            return false;
        }


        /// <summary>
        /// Checks to see if this event has been fulfilled or not. Useful in true/false states.
        /// </summary>
        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            // Only the most recent matching pair is tested against the transition or level rule.
            if (GetLatestEventState(ContextId, MidiIn, MidiOut,out ScriptMidiState state))
            {
                // Check to see if this event is triggered, for example, channel checks, control check
                if(state.Channel < EventData.Channel || state.Channel> EventData.HighChannel)
                    return false;
                if (state.Controller < EventData.Control || state.Controller> EventData.HighControl)
                    return false;
                // All channel and control checks passed, now check if we are filtering on transitions or value.
                if (EventData.IsTransitionUp)
                {
                    // A PreviousEventTime of DateTime.MinValue means no earlier value is known for
                    // the transition test.
                    if (state.PreviousEventTime == DateTime.MinValue)
                        return false; // Previous value is not known, so we cannot check the transition
                    // Check if this buton recently went from this other than the value, to the value, and register then.
                    if (state.PreviousValue < EventData.ValueInt && state.Value>= EventData.ValueInt)
                        return true;
                }
                else if (EventData.IsTransitionDown)
                {
                    // The downward branch tests lastEventReceivedAt, not state.PreviousEventTime.
                    if (lastEventReceivedAt == DateTime.MinValue)
                        return false; // Previous value is not known, so we cannot check the transition
                    // Check if this buton recently went from this other than the value, to the value, and register then.
                    if (state.PreviousValue > EventData.ValueInt && state .Value<=EventData.ValueInt)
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
            // Messages of any other type never trigger this event.
            if(message is NRPNMessage msg)
            {
                // We need to check all states to setup up correct checkings for values
                // Check if our channel and control are wihting the range [optional]
                if (msg.Channel < EventData.Channel || msg.Channel > EventData.HighChannel)
                    return false;
                // For NRPN messages the parameter number (Control) is compared with the parsed
                // Control range.
                if (msg.Control < EventData.Control || msg.Control > EventData.HighControl)
                    return false;

                // All channel and control checks passed, now check if we are filtering on transitions or value.
                // If we are using transition we need to check the values BEFORE the latest received value
                if (EventData.IsTransitionEvent)
                {
                    ScriptMidiState state;
                    // Without a stored state for this exact channel and parameter, a transition
                    // event never fires.
                    if (GetDistinctEventState(ContextId, msg.MidiIn, msg.MidiOut, msg.Channel, msg.Control, out state))                    {
                        // Example with ValueInt 8192: going from 8000 to 9000 fires upward, and
                        // going from 9000 to 8000 fires downward.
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
                EventType = eEvent_Type.NRPN;      // Store the event type for later use
                EventData.ActionType = eAction_Type.NRPN;
                // Store original command string firstly if we need it for debugging later.
                OriginalString = eventString;
                // We split out the string into an array that contains the ch, value bits - double check each part is a number etc.
                string[] inputs = split_pair[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // We should now have 3 items only - the channel number, control number and the control value
                if (inputs.Length == 3)
                {
                    EventTools.SplitEntryNoTransition(inputs[0], 16, out int sti_low, out int sti_high, out string sti_error);
                    if (!string.IsNullOrEmpty(sti_error))
                        messages.Add("Event " + eventString + " " + sti_error);
                    // Parameter numbers may be a single value or a range up to 16383.
                    EventTools.SplitEntryNoTransition(inputs[1], 16383, out int spi_low, out int spi_high, out string spi_error);
                    if (!string.IsNullOrEmpty(spi_error))
                        messages.Add("Event " + eventString + " " + spi_error);
                    // Only the value field may carry a transition marker.
                    EventTools.SplitEntry(inputs[2], 16383, out int sv_low, out int sv_high, out bool sv_u, out bool sv_d, out string sv_errorValue, out string s_error, out bool sv_transition);
                    if (!string.IsNullOrEmpty(s_error))
                        messages.Add("Event " + eventString + " " + s_error);

                    // This assigns Value, while noteonEvent and pbEvent assign ValueInt, and the
                    // matching code reads ValueInt.
                    EventData.Value = sv_low;
                    EventData.HighValue = sv_high;
                    EventData.IsTransitionDown = sv_d;
                    EventData.IsTransitionUp = sv_u;

                    EventData.Control = spi_low;
                    EventData.HighControl = spi_high;

                    // Channels are stored zero-based by subtracting FirstChannelNumber; for
                    // example a written 1 becomes 0 when it is 1.
                    EventData.Channel = sti_low - config.FirstChannelNumber;
                    EventData.HighChannel = sti_high - config.FirstChannelNumber;
                    // Only this channel check makes Parse return false; field syntax errors are
                    // only added to messages.
                    string cError = EventTools.IsChannelOK(sti_low, sti_high, eventString, config);
                    if (!String.IsNullOrWhiteSpace(cError))
                    {
                        EventTools.Log(LogText, messages, "nrpnEvent:Parse", cError); return false;
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"nrpnEvent:Parse [{LogText} Found event ({OriginalString})]");

                    return true;
                }
            }
            // If we didn't find a event here, then we log this
            EventTools.Log(LogText, messages, "nrpnEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");

            // Defaults
            return false;
        }

        /// <summary>
        /// Exposes e_nrpn, e_nrpnvalue and e_nrpnchannel from the latest matching pair, with the
        /// channel shifted back to the script's numbering.
        /// </summary>
        public override void SetBuiltinVariables(string ContextId,string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"nrpnEvent:SetBuiltinVariables [{LogText} nrpnchannel=({state.Channel + config.FirstChannelNumber}), nrpn=({state.Controller}), nrpnvalue=({state.Value})]");

                VariableController.AddReferenceVariable(CommandId, "e_nrpn", state.Controller);
                VariableController.AddReferenceVariable(CommandId, "e_nrpnvalue", state.Value);
                VariableController.AddReferenceVariable(CommandId, "e_nrpnchannel", state.Channel+ config.FirstChannelNumber);

            }
        }

        /// <summary>
        /// Publishes the same data under the shared channel, value and control variable names.
        /// </summary>
        public override void SetValueVariables(string ContextId,string CommandId, string MidiIn, string MidiOut, Script_Config config) 
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"nrpnEvent:SetValueVariables [{LogText} channel=({state.Channel + config.FirstChannelNumber}), contrl=({state.Controller}), value=({state.Value})]");

                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel, state.Channel + config.FirstChannelNumber);
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, state.Value);
                VariableController.AddValueVariable(CommandId, VariableController.ValueControl, state.Controller);
            }
        }

    }
}
