/*
 * Matches MIDI control change messages against a channel, controller and value range parsed from a
 * script event string, and publishes matched values as script variables. Parse fills EventData and
 * EventType, and the matching methods read what it stores, so Parse has to run first. Stored
 * states come from MidiStateController, queried with one lookup message per channel and controller
 * in range. GetLatestEventState keeps the newest of them, and IsFulfilled and both variable
 * setters start from that result. WillTriggerCommand instead tests an incoming message itself,
 * reading stored state only for transition events.
 */
using Midi;
using Midi.Messages;
using StreamDeck_Midi.Script.Actions;
using StreamDeck_Midi.Script.ActionsV2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Channel numbers in EventData are zero-based: Parse subtracts the configured first channel
    /// number and the variable setters add it back.
    /// </summary>
    class ccEvent : IMidiEvent
    {
        /// <summary>
        /// Returns true with the most recent stored state across the whole configured channel and
        /// controller range, or false with a null result when nothing is found.
        /// </summary>
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            result = null;

            List<ScriptMidiState> states = new List<ScriptMidiState>();
            // The first pass passes false to GetState. Only when it yields nothing is the scan
            // repeated with the flag set to true.
            GetStates(ContextId, MidiIn, MidiOut, states, false);

            if (states.Count == 0)
                GetStates(ContextId, MidiIn, MidiOut, states, true);

            // OrderByDescending is stable, so on equal EventTime the earlier scanned entry wins,
            // meaning the lower channel and then the lower controller.
            if (states.Count > 0)
            {
                // Sort by EventTime and return the first item only.
                result = states
                                .OrderByDescending(x => x.EventTime)
                                .FirstOrDefault();
                return true;
            }

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"ccEvent:CheckEvent [{LogText} ({this}) no match.]");

            return false;
        }

        /// <summary>
        /// Appends one entry per channel and controller pair for which GetState returns a state,
        /// with channels in the outer loop and both bounds inclusive. Channels 0 to 1 with
        /// controllers 7 to 8 give four lookups, in the order (0,7), (0,8), (1,7), (1,8).
        /// </summary>
        private void GetStates(string ContextId, string MidiIn, string MidiOut, List<ScriptMidiState> states, bool getLatestIfNoneInRange)
        {
            for (int i = EventData.Channel; i <= EventData.HighChannel; i++)
            {
                for (int j = EventData.Control; j <= EventData.HighControl; j++)
                {
                    // The message serves as the lookup key for channel, controller and ports; the
                    // value bounds go to GetState as separate arguments.
                    IMessage msgEvent = new Midi.Messages.ControlChangeMessage(ContextId, i, j, 0, MidiIn, MidiOut);
                    MidiState midiState = MidiStateController.Instance.GetState(msgEvent, EventData.ValueInt, EventData.HighValueInt, getLatestIfNoneInRange);

                    if (midiState != null)
                    {
                        // A state lacking a message or previous message reports 0 for that value;
                        // Port is always the input port name.
                        ScriptMidiState data = new ScriptMidiState()
                        {
                            Channel = i,
                            Controller = j,
                            Port = MidiIn,
                            Value = midiState.Message?.Value ?? 0,
                            EventTime = midiState.EventTime,
                            MidiType = EventType,
                            PreviousValue = midiState.PreviousMessage?.Value ?? 0,
                            PreviousEventTime = midiState.PreviousEventTime
                        };

                        states.Add(data);
                    }
                } //j
            } //i
        }

        /// <summary>
        /// Looks up one exact channel and controller, accepting any value from 0 to 127 and making
        /// no fallback pass.
        /// </summary>
        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState result)
        {
            result = null;

            List<ScriptMidiState> states = new List<ScriptMidiState>();

            IMessage msgEvent = new Midi.Messages.ControlChangeMessage(ContextId, channel, control, 0, MidiIn, MidiOut);
            MidiState midiState = MidiStateController.Instance.GetState(msgEvent, 0, 127, false);

            if (midiState != null)
            {
                result = new ScriptMidiState()
                {
                    Channel = channel,
                    Controller = control,
                    Port = MidiIn,
                    Value = midiState.Message?.Value ?? 0,
                    EventTime = midiState.EventTime,
                    MidiType = EventType,
                    PreviousValue = midiState.PreviousMessage?.Value ?? 0,
                    PreviousEventTime = midiState.PreviousEventTime
                };

                return true;
            }

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"ccEvent:CheckEvent [{LogText} ({this}) no match.]");

            return false;
        }

        /// <summary>
        /// Decides from the newest stored state whether the event currently holds.
        /// </summary>
        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                // First check channel and control.
                if (state.Channel < EventData.Channel || state.Channel > EventData.HighChannel)
                    return false;

                if ((state.Controller < EventData.Control || state.Controller > EventData.HighControl))
                    return false;

                // A rise needs a previous value below ValueInt and a current value at or above it.
                // With ValueInt 64, 60 then 70 matches, while 70 then 80 does not. A state with no
                // previous event never matches.
                if (EventData.IsTransitionUp)
                {
                    if (state.PreviousEventTime == DateTime.MinValue)
                        return false;

                    if (state.PreviousValue < EventData.ValueInt && (state.Value >= EventData.ValueInt))
                        return true;
                }
                else if (EventData.IsTransitionDown)
                {
                    if (lastEventReceivedAt == DateTime.MinValue)
                        return false;

                    // Mirror of the rise: with ValueInt 64, 70 then 60 matches, and 60 then 50
                    // does not.
                    if (state.PreviousValue > EventData.ValueInt && (state.Value <= EventData.ValueInt))
                        return true;
                }
                else
                {
                    // Without a transition, the current value must lie in the inclusive range
                    // ValueInt to HighValueInt.
                    if (state.Value >= EventData.ValueInt && state.Value <= EventData.HighValueInt)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tests one incoming message rather than the newest stored state; any message other than a
        /// control change returns false.
        /// </summary>
        public override bool WillTriggerCommand(string ContextId, IMessage message)
        {
            if (message is Midi.Messages.ControlChangeMessage msg)
            {
                if (msg.Channel < EventData.Channel || msg.Channel > EventData.HighChannel)
                    return false;

                if (EventData.Control < 128)
                {
                    if (msg.Control < EventData.Control || msg.Control > EventData.HighControl)
                        return false;
                }
                else
                {
                    // From 128 up, the range is shifted down by 128 and the controller passes in
                    // either that range or the same range raised by 32. With Control and
                    // HighControl both 135, controllers 7 and 39 both pass.
                    int xStart = EventData.Control - 128;
                    int xEnd = EventData.HighControl - 128;
                    if ((msg.Control < xStart || msg.Control > xEnd) && (msg.Control < (xStart + 32) || msg.Control > (xEnd + 32)))
                        return false;
                }

                if (EventData.IsTransitionEvent)
                {
                    // Transition checks read the stored state for the message's own channel and
                    // controller. The result is false when no state is stored or neither
                    // transition flag is set.
                    if (GetDistinctEventState(ContextId, msg.MidiIn, msg.MidiOut, msg.Channel, msg.Control, out ScriptMidiState state))
                    {
                        if (EventData.IsTransitionUp)
                        {
                            if (state.PreviousEventTime == DateTime.MinValue)
                                return false;

                            if (state.PreviousValue < EventData.ValueInt && (state.Value >= EventData.ValueInt))
                                return true;
                        }
                        else if (EventData.IsTransitionDown)
                        {
                            if (state.PreviousEventTime == DateTime.MinValue)
                                return false;

                            if (state.PreviousValue > EventData.ValueInt && (state.Value <= EventData.ValueInt))
                                return true;
                        }
                    }
                }
                else
                {
                    // Non-transition events compare the incoming message's own value with the
                    // range, without reading stored state.
                    if (msg.Value >= EventData.ValueInt && msg.Value <= EventData.HighValueInt)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Expects a prefix, a colon and three comma-separated fields for channel, controller and
        /// value; the prefix is not checked. Returns false with a message when the field count is
        /// not three or the channel check fails. Field parse errors are reported but do not stop
        /// parsing.
        /// </summary>
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            // A count of 2 keeps any later colons inside the second part. Empty entries are
            // dropped, so a string starting with a colon yields one part and fails.
            string[] lv = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (lv.Length == 2)
            {
                EventType = eEvent_Type.CC;
                EventData.ActionType = eAction_Type.CC;

                OriginalString = eventString;
                string[] messageSplit = lv[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (messageSplit.Length == 3)
                {
                    // Each helper's error text is appended to messages, and parsing goes on with
                    // whatever bounds the helper returned.
                    EventTools.SplitEntryNoTransition(messageSplit[0], 16, out int chanStart, out int chanEnd, out string err);

                    if (!string.IsNullOrEmpty(err))
                        messages.Add($"Event {eventString} {err}");

                    EventTools.SplitEntryNoTransition(messageSplit[1], 127, out int ctrlStart, out int ctrlEnd, out string err1);

                    if (!string.IsNullOrEmpty(err1))
                        messages.Add($"Event {eventString} {err1}");

                    // Only the value field is read with SplitEntry, which also yields the up and
                    // down transition flags.
                    EventTools.SplitEntry(messageSplit[2], 127, out int valStart, out int valEnd, out bool up, out bool down, out string readerr, out string err2, out bool parseError);

                    if (!string.IsNullOrEmpty(err2))
                        messages.Add($"Event {eventString} {err2}");

                    EventData.ValueInt = valStart;
                    EventData.HighValueInt = valEnd;
                    EventData.IsTransitionDown = down;
                    EventData.IsTransitionUp = up;
                    EventData.Control = ctrlStart;
                    EventData.HighControl = ctrlEnd;
                    // With FirstChannelNumber 1, channels written as 1 to 16 are stored as 0 to
                    // 15.
                    EventData.Channel = chanStart - config.FirstChannelNumber;
                    EventData.HighChannel = chanEnd - config.FirstChannelNumber;

                    // The channel check uses the numbers as written, and EventData is already
                    // assigned when it fails.
                    string groupError = EventTools.IsChannelOK(chanStart, chanEnd, eventString, config);
                    if (!string.IsNullOrWhiteSpace(groupError))
                    {
                        EventTools.Log(LogText, messages, "ccEvent:Parse", groupError);
                        return false;
                    }

                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"ccEvent:Parse [{LogText} Found event ({OriginalString})]");

                    return true;
                }
            }

            EventTools.Log(LogText, messages, "ccEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            return false;
        }

        public override void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"ccEvent:SetBuiltinVariables [{LogText} ccchannel=({state.Channel + config.FirstChannelNumber}), cc=({state.Controller}), ccvalue=({state.Value})]");

                // Stored channel 0 with FirstChannelNumber 1 is written as 1. Nothing is set when
                // no state is found.
                VariableController.AddReferenceVariable(CommandId, "e_cc", state.Controller);
                VariableController.AddReferenceVariable(CommandId, "e_ccvalue", state.Value);
                VariableController.AddReferenceVariable(CommandId, "e_ccchannel", state.Channel + config.FirstChannelNumber);
            }
        }

        /// <summary>
        /// Same lookup as SetBuiltinVariables, but the values go under the value-variable names
        /// VariableController supplies; nothing is written when no state is found.
        /// </summary>
        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"ccEvent:SetValueVariables [{LogText} channel=({state.Channel + config.FirstChannelNumber}), control=({state.Controller}), value=({state.Value})]");

                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel, state.Channel + config.FirstChannelNumber);
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, state.Value);
                VariableController.AddValueVariable(CommandId, VariableController.ValueControl, state.Controller);
            }
        }
    }
}
