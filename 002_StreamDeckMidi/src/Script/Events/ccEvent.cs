using BarRaider.SdTools;
using Midi;
using Midi.Messages;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Handles control change events written as "type:channel,control,value". Each part may be a
    /// range, and the value may be a transition.
    /// </summary>
    class ccEvent : IMidiEvent
    {
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState? result)
        {
            result = null;
            List<ScriptMidiState> states = new List<ScriptMidiState>();
            // The first pass asks only for states whose value is in range. If none match, a second
            // pass accepts the latest state regardless of value.
            GetStates(ContextId, MidiIn, MidiOut, states, false);
            if (states.Count == 0)
                GetStates(ContextId, MidiIn, MidiOut, states, true);
            if (states.Count > 0)
            {
                // When several channel/control pairs have state, the one with the newest EventTime
                // wins.
                result = states.OrderByDescending(x => x.EventTime).FirstOrDefault();
                return true;
            }
            else
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:CheckEvent [{LogText} ({this}) no match.]");
                return false;
            }
        }

        private void GetStates(string ContextId, string MidiIn, string MidiOut, List<ScriptMidiState> states, bool getLatestIfNoneInRange)
        {
            // Channels here are zero-based because Parse subtracted FirstChannelNumber.
            for (int channel = EventData.Channel; channel <= EventData.HighChannel; channel++)
            {
                for (int control = EventData.Control; control <= EventData.HighControl; control++)
                {
                    var cc = new ControlChangeMessage(ContextId, channel, control, 0, MidiIn, MidiOut);
                    MidiState? midistate = MidiStateController.Instance.GetState(cc, EventData.ValueInt, EventData.HighValueInt, getLatestIfNoneInRange);
                    if (midistate != null)
                    {
                        var state = new ScriptMidiState
                        {
                            Channel = channel,
                            Controller = control,
                            Port = MidiIn,
                            Value = midistate.Message?.Value ?? 0,
                            EventTime = midistate.EventTime,
                            MidiType = EventType,
                            PreviousValue = midistate.PreviousMessage?.Value ?? 0,
                            PreviousEventTime = midistate.PreviousEventTime,
                        };
                        states.Add(state);
                    }
                }
            }
        }

        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState? result)
        {
            result = null;
            var cc = new ControlChangeMessage(ContextId, channel, control, 0, MidiIn, MidiOut);
            // Accepts any value from 0 to 127 for the exact channel and control given.
            MidiState? midistate = MidiStateController.Instance.GetState(cc, 0, 127, false);
            if (midistate != null)
            {
                result = new ScriptMidiState
                {
                    Channel = channel,
                    Controller = control,
                    Port = MidiIn,
                    Value = midistate.Message?.Value ?? 0,
                    EventTime = midistate.EventTime,
                    MidiType = EventType,
                    PreviousValue = midistate.PreviousMessage?.Value ?? 0,
                    PreviousEventTime = midistate.PreviousEventTime,
                };
                return true;
            }
            else
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:CheckEvent [{LogText} ({this}) no match.]");
                return false;
            }
        }

        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState? state))
            {
                if (state.Channel < EventData.Channel || state.Channel > EventData.HighChannel)
                    return false; // Failed
                if (state.Controller < EventData.Control || state.Controller > EventData.HighControl)
                    return false; // Failed
                if (EventData.IsTransitionUp)
                {
                    // A transition needs a previous message. With no earlier event recorded, there
                    // is nothing to cross from.
                    if (state.PreviousEventTime == DateTime.MinValue)
                        return false; // Failed
                    // Fires when the value crosses upward to reach ValueInt. For example, with
                    // ValueInt 64, a change from 63 to 64 fires, but 64 to 70 does not.
                    if (state.PreviousValue < EventData.ValueInt && !(state.Value < EventData.ValueInt))
                        return true; // Success
                }
                else if (EventData.IsTransitionDown)
                {
                    if (lastEventReceivedAt == DateTime.MinValue)
                        return false; // Failed
                    // Fires when the value crosses downward to reach ValueInt or below. For
                    // example, with ValueInt 64, a change from 65 to 64 fires.
                    if (state.PreviousValue > EventData.ValueInt && !(state.Value > EventData.ValueInt))
                        return true; // Success
                }
                else //  If an exact value wasn't specified, we treat an equals or greater value as a success
                {
                    // Fires for any value from ValueInt through HighValueInt inclusive.
                    if (!(state.Value < EventData.ValueInt) && !(state.Value > EventData.HighValueInt))
                        return true; // Success
                }
            }
            return false; // Failed
        }

        public override bool WillTriggerCommand(string ContextId, IMessage message)
        {
            if (message is ControlChangeMessage rMessage)
            {
                if (rMessage.Channel < EventData.Channel || rMessage.Channel > EventData.HighChannel)
                    return false; // Failed
                if (EventData.Control < 128)
                {
                    if (rMessage.Control < EventData.Control || rMessage.Control > EventData.HighControl)
                        return false; // Failed
                }
                else // A number of 128 or larger was specified, this means that we also listen to controlnumber + 32
                {
                    // A control of 128 or more also matches the paired control number 32 higher.
                    // For example, 135 matches control 7 and control 39.
                    int lowControl = EventData.Control - 128;
                    int highControl = EventData.HighControl - 128;
                    if ((rMessage.Control < lowControl || rMessage.Control > highControl) &&
                        (rMessage.Control < lowControl + 32 || rMessage.Control > highControl + 32))
                        return false; // Failed
                }
                if (EventData.IsTransitionEvent)
                {
                    // Transitions are judged from the stored state of this exact channel and
                    // control, not from the incoming message alone.
                    if (GetDistinctEventState(ContextId, rMessage.MidiIn, rMessage.MidiOut, rMessage.Channel, rMessage.Control, out ScriptMidiState? state))
                    {
                        if (EventData.IsTransitionUp && state != null)
                        {
                            if (state.PreviousEventTime == DateTime.MinValue)
                                return false; // Failed
                            if (state.PreviousValue < EventData.ValueInt && !(state.Value < EventData.ValueInt))
                                return true; // Success
                        }
                        else if (EventData.IsTransitionDown && state != null)
                        {
                            if (state.PreviousEventTime == DateTime.MinValue)
                                return false; // Failed
                            if (state.PreviousValue > EventData.ValueInt && !(state.Value > EventData.ValueInt))
                                return true; // Success
                        }
                    }
                }
                else // If an exact value wasn't specified, we treat an equals or greater value as a success
                {
                    if (!(rMessage.Value < EventData.ValueInt) && !(rMessage.Value > EventData.HighValueInt))
                        return true; // Success
                }
            }
            return false; // Failed
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            // Splits into at most two parts, so colons after the first stay inside the parameter
            // list.
            string[] parts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                EventType = eEvent_Type.CC;
                EventData.ActionType = eAction_Type.CC;
                OriginalString = eventString;
                string[] values = parts[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (values.Length == 3)
                {
                    // Any range error is reported in messages, but parsing continues with whatever
                    // values came back. Only the channel check below rejects the event.
                    EventTools.SplitEntryNoTransition(values[0], 16, out int lowChannel, out int highChannel, out string errMessage);
                    if (!String.IsNullOrEmpty(errMessage))
                        messages.Add($"Event {eventString} {errMessage}");
                    EventTools.SplitEntryNoTransition(values[1], 127, out int lowControl, out int highControl, out errMessage);
                    if (!String.IsNullOrEmpty(errMessage))
                        messages.Add($"Event {eventString} {errMessage}");
                    EventTools.SplitEntry(values[2], 127, out int lowValue, out int highValue, out bool isTransitionUp, out bool isTransitionDown, out string unused, out errMessage, out bool hasDelta);
                    if (!String.IsNullOrEmpty(errMessage))
                        messages.Add($"Event {eventString} {errMessage}");

                    // Save state
                    EventData.ValueInt = lowValue;
                    EventData.HighValueInt = highValue;
                    EventData.IsTransitionDown = isTransitionDown;
                    EventData.IsTransitionUp = isTransitionUp;
                    EventData.Control = lowControl;
                    EventData.HighControl = highControl;
                    // Stored channels are zero-based. For example, with FirstChannelNumber 1, a
                    // script channel of 1 to 16 becomes 0 to 15.
                    EventData.Channel = lowChannel - config.FirstChannelNumber;
                    EventData.HighChannel = highChannel - config.FirstChannelNumber;

                    string rangeCheck = EventTools.IsChannelOK(lowChannel, highChannel, eventString, config);
                    if (!String.IsNullOrWhiteSpace(rangeCheck))
                    {
                        EventTools.Log(LogText, messages, $"ccEvent:Parse", rangeCheck);
                        return false; // Failed
                    }

                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:Parse [{LogText} Found event ({OriginalString})]");

                    return true; // Success
                }
            }
            EventTools.Log(LogText, messages, "ccEvent:Parse", $"Wrong number of parameters in event {{{eventString}}}");
            return false; // Failed
        }

        public override void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState? state) && state != null)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:SetBuiltinVariables [{LogText} ccchannel=({state.Channel + config.FirstChannelNumber}), cc=({state.Controller}), ccvalue=({state.Value})]");

                // Variables exposed to the script convert the channel back to the user's numbering
                // by adding FirstChannelNumber again.
                VariableController.AddReferenceVariable(CommandId, "e_cc", state.Controller);
                VariableController.AddReferenceVariable(CommandId, "e_ccvalue", state.Value);
                VariableController.AddReferenceVariable(CommandId, "e_ccchannel", state.Channel + config.FirstChannelNumber);
            }
        }
        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState? state) && state != null)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:SetValueVariables [{LogText} channel=({state.Channel + config.FirstChannelNumber}), control=({state.Controller}), value=({state.Value})]");

                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel, state.Channel + config.FirstChannelNumber);
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, state.Value);
                VariableController.AddValueVariable(CommandId, VariableController.ValueControl, state.Controller);
            }
        }
    }
}
