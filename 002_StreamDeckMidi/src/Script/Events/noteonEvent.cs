using System;
using System.Collections.Generic;
using System.Linq;
using BarRaider.SdTools;
using Midi;
using Midi.Messages;


namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Script event that matches incoming note-on messages by channel range, note range and a
    /// velocity level or an upward or downward transition through it.
    /// </summary>
    class noteonEvent : IMidiEvent
    {
        /// <summary>
        /// Checks to see if this latest event if there is ANY state, but only one that fits in the Filters - Channel, Control and High value range.
        /// </summary>
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            // The out value stays null whenever false is returned, so callers must check the
            // return value before reading it.
            result = null;
            List<ScriptMidiState> events = new List<ScriptMidiState>();
            // Channel bounds here are zero-based, because Parse subtracts the configured first
            // channel number; an empty range (low above high) runs no iterations and gives no
            // match.
            for (int i = EventData.Channel; i <= EventData.HighChannel; i++)
            {
                for (int j = EventData.Control; j <= EventData.HighControl; j++)
                {
                    // The value 0 only builds a lookup key; the stored state is found by context,
                    // channel, note and ports.
                    IMessage event_message = new NoteOnMessage(ContextId, i, j, 0, MidiIn, MidiOut);
                    // The value filter is passed along, so a stored state outside
                    // ValueInt..HighValueInt can come back null and that note is then skipped.
                    MidiState lastState = MidiStateController.Instance.GetState(event_message, EventData.ValueInt, EventData.HighValueInt);
                    if (lastState != null)
                    {
                        // A missing message or previous message reads as value 0, so a first event
                        // looks like a rise from 0.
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
                // Of every matching channel and note pair, only the most recently received one is
                // reported; on equal times the first one added (lowest channel, then lowest note)
                // wins, because OrderByDescending keeps the original order for ties.
                result = events.OrderByDescending(x => x.EventTime).FirstOrDefault();
                return true;
            }

            // No events found
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteonEvent:CheckEvent [{LogText} ({this}) no match.]");
            return false;

        }

        /// <summary>
        /// Gets the event that matches a certain distinct event.
        /// </summary>
        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState result)
        {
            // Same lookup as GetLatestEventState, but for one exact channel and note, without the
            // configured value filter.
            result = null;
            List<ScriptMidiState> events = new List<ScriptMidiState>();
            IMessage event_message = new NoteOnMessage(ContextId, channel, control, 0, MidiIn, MidiOut);
            // The range 0..127 covers every note-on velocity, so any stored state is returned
            // whatever the event's own value range is.
            MidiState lastState = MidiStateController.Instance.GetState(event_message, 0, 127);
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
            // Only the latest state across the whole range is tested, so an older matching note
            // counts for nothing once a newer one arrives on another note.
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
                    // A PreviousEventTime of DateTime.MinValue means only one message has been
                    // seen, so there is no earlier value to compare against.
                    if (state.PreviousEventTime == DateTime.MinValue)
                        return false; // Previous value is not known, so we cannot check the transition
                    // Check if this buton recently went from this other than the value, to the value, and register then.
                    if (state.PreviousValue < EventData.ValueInt && state.Value>=EventData.ValueInt)
                        return true;
                }
                else if (EventData.IsTransitionDown)
                {
                    // This test reads lastEventReceivedAt rather than state.PreviousEventTime,
                    // unlike the upward branch above.
                    if (lastEventReceivedAt == DateTime.MinValue)
                        return false; // Previous value is not known, so we cannot check the transition
                    // Check if this buton recently went from this other than the value, to the value, and register then.
                    if (state.PreviousValue > EventData.ValueInt && state.Value<=EventData.ValueInt)
                        return true;
                }
                else
                {
                    // Checking for value instead of transition
                    if (state.Value>= EventData.ValueInt && state .Value<= EventData.HighValueInt)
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
            if(message is NoteOnMessage msg)
            {
                // We need to check all states to setup up correct checkings for values
                // Check if our channel and control are wihting the range [optional]
                if (msg.Channel < EventData.Channel || msg.Channel > EventData.HighChannel)
                    return false;
                // For note-on messages the note number (Key) is compared with the parsed Control
                // range.
                if (msg.Key < EventData.Control || msg.Key > EventData.HighControl)
                    return false;

                // All channel and control checks passed, now check if we are filtering on transitions or value.
                // If we are using transition we need to check the values BEFORE the latest received value
                if (EventData.IsTransitionEvent)
                {
                    // For transitions, the state stored for this exact channel and note supplies
                    // both the new value and the value before it.
                    ScriptMidiState state;
                    // If no state has been stored for this pair, a transition event never fires.
                    if (GetDistinctEventState(ContextId, msg.MidiIn, msg.MidiOut, msg.Channel, msg.Key, out state))                    {
                        // Example with ValueInt 64: a change from 40 to 90 fires upward, and a
                        // change from 90 to 40 fires downward.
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
                // Reached when a transition did not cross the threshold or the value lies outside
                // the range.
                return false;
            }
            return false;
        }

        /// <summary>
        /// Parses the string and checks if the syntax is OK for the Event.
        /// </summary>
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            // Splitting at the first colon only, so the part after the prefix keeps any further
            // colons.
            string[] split_pair = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            // Input with no colon, or with nothing on one side of it, drops through to the
            // wrong-parameter-count error below.
            if (split_pair.Length == 2)
            {
                // The type is recorded before the parameter count is checked, so it is set even
                // when parsing fails.
                EventType = eEvent_Type.NoteOn;      // Store the event type for later use
                EventData.ActionType = eAction_Type.NoteOn;
                // Store original command string firstly if we need it for debugging later.
                OriginalString = eventString;
                // We split out the string into an array that contains the ch, value bits - double check each part is a number etc.
                string[] inputs = split_pair[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                // We should now have 3 items only - the channel number, note number and the velocity value
                if (inputs.Length == 3)
                {
                    // Channel accepts a single value or a range up to 16; a problem is added to
                    // messages but parsing continues.
                    EventTools.SplitEntryNoTransition(inputs[0], 16, out int sti_low, out int sti_high, out string sti_error);
                    if (!string.IsNullOrEmpty(sti_error))
                        messages.Add("Event " + eventString + " " + sti_error);
                    // The note number accepts a single value or a range up to 127, without
                    // transition markers.
                    EventTools.SplitEntryNoTransition(inputs[1], 127, out int spi_low, out int spi_high, out string spi_error);
                    if (!string.IsNullOrEmpty(spi_error))
                        messages.Add("Event " + eventString + " " + spi_error);
                    // The velocity field alone may carry an up or down transition marker along
                    // with its level range.
                    EventTools.SplitEntry(inputs[2], 127, out int sv_low, out int sv_high, out bool sv_u, out bool sv_d, out string sv_errorValue, out string s_error, out bool sv_transition);
                    if (!string.IsNullOrEmpty(s_error))
                        messages.Add("Event " + eventString + " " + s_error);

                    // Syntax errors from the three fields do not stop parsing; whatever bounds
                    // were returned are stored.
                    EventData.ValueInt = sv_low;
                    EventData.HighValue = sv_high;
                    EventData.IsTransitionDown = sv_d;
                    EventData.IsTransitionUp = sv_u;

                    EventData.Control = spi_low;
                    EventData.HighControl = spi_high;

                    // Channels are stored zero-based. For example with FirstChannelNumber 1, the
                    // written channel 1 is stored as 0.
                    EventData.Channel = sti_low - config.FirstChannelNumber;
                    EventData.HighChannel = sti_high - config.FirstChannelNumber;
                    // The channel check runs on the values as written, before the offset, and is
                    // the only error that makes Parse return false.
                    string cError = EventTools.IsChannelOK(sti_low, sti_high, eventString, config);
                    if (!String.IsNullOrWhiteSpace(cError))
                    {
                        EventTools.Log(LogText, messages, "noteonEvent:Parse", cError); return false;
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteonEvent:Parse [{LogText} Found event ({OriginalString})]");
                    return true;
                }
            }
            // If we didn't find a event here, then we log this
            EventTools.Log(LogText, messages, "noteonEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");

            // Defaults
            return false;
        }

        /// <summary>
        /// Exposes the latest matching note as e_note, e_notevelocity and e_notechannel, with the
        /// channel shifted back to the numbering used in the script.
        /// </summary>
        public override void SetBuiltinVariables(string ContextId,string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            // When nothing matches, no variables are set and any earlier values are left as they
            // were.
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteonEvent:SetBuiltinVariables [{LogText} notechannel=({state.Channel + config.FirstChannelNumber}), note=({state.Controller}), notevelocity=({state.Value})]");

                VariableController.AddReferenceVariable(CommandId, "e_note", state.Controller);
                VariableController.AddReferenceVariable(CommandId, "e_notevelocity", state.Value);
                VariableController.AddReferenceVariable(CommandId, "e_notechannel", state.Channel+ config.FirstChannelNumber);

            }
        }

        /// <summary>
        /// The same values as SetBuiltinVariables, published under the shared channel, value and
        /// control variable names.
        /// </summary>
        public override void SetValueVariables(string ContextId,string CommandId, string MidiIn, string MidiOut, Script_Config config) 
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteonEvent:SetValueVariables [{LogText} channel=({state.Channel + config.FirstChannelNumber}), note=({state.Controller}), velocity=({state.Value})]");

                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel, state.Channel + config.FirstChannelNumber);
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, state.Value);
                VariableController.AddValueVariable(CommandId, VariableController.ValueControl, state.Controller);
            }
        }


    }
}
