using Midi;
using Midi.Messages;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// A note-off event written as "noteoff:channel,note,velocity". Channel and note accept a
    /// number, an interval or "*". Velocity also accepts transitions.
    /// </summary>
    internal class noteoffEvent: IMidiEvent
    {
        /// <summary>
        /// Checks every channel and note in the event's ranges and returns the most recent stored
        /// state. The loop cost grows with the product of the two ranges, up to 16 × 128 for
        /// wildcards.
        /// </summary>
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState? result)
        {
            result = null;
            List<ScriptMidiState> r = new List<ScriptMidiState>();

            // Channel and HighChannel are stored zero-based, because Parse subtracts
            // FirstChannelNumber.
            for (int c = this.EventData.Channel; c <= this.EventData.HighChannel; c++)
            {
                for (int n = this.EventData.Control; n <= this.EventData.HighControl; n++)
                {
                    IMessage oMessage = new NoteOffMessage(ContextId, c, n, 0, MidiIn, MidiOut);
                    MidiState? oMidiState = MidiStateController.Instance.GetState(oMessage, this.EventData.ValueInt, this.EventData.HighValueInt, false);
                    if (oMidiState != null) 
                    {
                        ScriptMidiState sms = new ScriptMidiState()
                        {
                            Channel = c,
                            Controller = n,
                            Port = MidiIn,
                            Value = oMidiState.Message?.Value ?? 0,
                            EventTime= oMidiState.EventTime,
                            MidiType = this.EventType,
                            PreviousValue = oMidiState.PreviousMessage?.Value ?? 0,
                            PreviousEventTime = oMidiState.PreviousEventTime
                        };

                        r.Add(sms);
                    }
                }
            }

            if (r.Count > 0) {
                // When several notes match, the newest event wins, so the script variables
                // describe the most recent note-off.
                result = r.OrderByDescending(x => x.EventTime).FirstOrDefault();
                return true;
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"{this.GetType().Name}:CheckEvent [{LogText} ({this}) no match.]");
                return false;
            }
        }

        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState? result)
        {
            result = null;
            // This looks up state under a NoteOffMessage over the full range 0-127.
            IMessage oMessage = new NoteOffMessage(ContextId, channel, control, 0, MidiIn, MidiOut);
            MidiState? oMidiState = MidiStateController.Instance.GetState(oMessage, 0, 127, false);
            if (oMidiState != null)
            {
                result = new ScriptMidiState()
                {
                    Channel = channel,
                    Controller = control,
                    Port = MidiIn,
                    Value = oMidiState.Message?.Value ?? 0,
                    EventTime = oMidiState.EventTime,
                    MidiType = this.EventType,
                    PreviousValue = oMidiState.PreviousMessage?.Value ?? 0,
                    PreviousEventTime = oMidiState.PreviousEventTime
                };

                return true;
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"{this.GetType().Name}:CheckEvent [{LogText} ({this}) no match.]");
                return false;
            }           
        }

        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            // The range checks below repeat the loop bounds of GetLatestEventState, so they reject
            // nothing it could return.
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState? result))
            {
                if (result.Channel < this.EventData.Channel || result.Channel > this.EventData.HighChannel)
                    return false;

                if (result.Controller < this.EventData.Control || result.Controller > this.EventData.HighControl)
                    return false;

                if (this.EventData.IsTransitionUp)
                {
                    // With no previous event recorded there is nothing to compare against, so a
                    // transition cannot fire.
                    if (result.PreviousEventTime == DateTime.MinValue) return false;
                    if (result.PreviousValue < this.EventData.ValueInt && result.Value >= this.EventData.ValueInt)
                        return true;
                }
                else if (this.EventData.IsTransitionDown)
                {
                    // This checks the field lastEventReceivedAt, not result.PreviousEventTime as
                    // the up branch does.
                    if (this.lastEventReceivedAt == DateTime.MinValue) return false;
                    if (result.PreviousValue > this.EventData.ValueInt && result.Value <= this.EventData.ValueInt)
                        return true;
                }
                else if (result.Value >= this.EventData.ValueInt && result.Value <= this.EventData.HighValueInt)
                    return true;
            }

            return false;
        }

        public override bool WillTriggerCommand(string ContextId, IMessage message)
        {
            // Any message that is not a note-off never triggers this event.
            if (message is NoteOffMessage noff)
            {
                if (noff.Channel < this.EventData.Channel || noff.Channel > this.EventData.HighChannel)
                    return false;

                if (noff.Key < this.EventData.Control || noff.Key > this.EventData.HighControl)
                    return false;

                // A transition depends on the note's previous value, so stored state is needed. A
                // plain range check only needs the incoming velocity.
                if (this.EventData.IsTransitionEvent)
                {
                    if (GetDistinctEventState(ContextId, noff.MidiIn, noff.MidiOut, noff.Channel, noff.Key, out ScriptMidiState? result))
                    {
                        if (this.EventData.IsTransitionUp)
                        {
                            if (result.PreviousEventTime == DateTime.MinValue) return false;
                            if (result.PreviousValue < this.EventData.ValueInt && result.Value >= this.EventData.ValueInt)
                                return true;
                        }
                        else if (this.EventData.IsTransitionDown)
                        {
                            if (result.PreviousEventTime == DateTime.MinValue) return false;
                            if (result.PreviousValue > this.EventData.ValueInt && result.Value <= this.EventData.ValueInt)
                                return true;
                        }
                    }
                }
                else
                {
                    if (noff.Value >= this.EventData.ValueInt && noff.Value <= this.EventData.HighValueInt)
                        return true;
                }
            }

            return false;
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            string[] p = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 2)
            {
                this.EventType = eEvent_Type.NoteOff;
                this.EventData.ActionType = eAction_Type.NoteOff;
                this.OriginalString = eventString;

                // Exactly three comma-separated parameters are required. Empty entries are
                // dropped, so "1,,60,*" counts as three.
                string[] pp = p[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (pp.Length == 3)
                {
                    // Passing 16 as the default makes a "*" channel span 1-16, to match the
                    // channel check below.
                    EventTools.SplitEntryNoTransition(pp[0], 1 << 4, out int clow, out int chigh, out string message);
                    if (!string.IsNullOrEmpty(message))
                        messages.Add("Event " + eventString + " " + message);

                    EventTools.SplitEntryNoTransition(pp[1], 127, out int vlow, out int vhigh, out string message2);
                    if (!string.IsNullOrEmpty(message2))
                        messages.Add("Event " + eventString + " " + message2);

                    EventTools.SplitEntry(pp[2], 127, out int tvlow, out int tvhigh, out bool isTransitionUp, out bool isTransitionDown, out _, out string message3, out _);
                    if (!string.IsNullOrEmpty(message3))
                        messages.Add("Event " + eventString + " " + message3);

                    this.EventData.Value = tvlow;
                    this.EventData.HighValue = tvhigh;
                    this.EventData.IsTransitionDown = isTransitionDown;
                    this.EventData.IsTransitionUp = isTransitionUp;
                    this.EventData.Control = vlow;
                    this.EventData.HighControl = vhigh;
                    // Channels are kept zero-based internally. For example, if FirstChannelNumber
                    // is 1, channel 10 is stored as 9.
                    this.EventData.Channel = clow - config.FirstChannelNumber;
                    this.EventData.HighChannel = chigh - config.FirstChannelNumber;

                    // The check uses the raw channel numbers as the user wrote them, before the
                    // offset is applied, and a failure rejects the event.
                    string errMessage = EventTools.IsChannelOK(clow, chigh, eventString, config);
                    if (!string.IsNullOrWhiteSpace(errMessage))
                    {
                        EventTools.Log(CommandID, messages, "noteoffEvent:Parse", errMessage);
                        return false;
                    }
                    else
                    { 
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"noteoffEvent:Parse [{LogText} Found event ({OriginalString})]");
                        return true;
                    }
                }
            }

            // This also handles the case where the part after ':' does not have exactly three
            // parameters.
            EventTools.Log(LogText, messages, "noteoffEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            return false;
        }


        public override void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState? result))
            {
                // Channels are shifted back to the user's numbering before logging and before they
                // are exposed to scripts.
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"noteoffEvent:SetBuiltinVariables [{LogText} notechannel=({result.Channel + config.FirstChannelNumber}), note=({result.Controller}), notevelocity=({result.Value})]");
                VariableController.AddReferenceVariable(CommandId, "e_note", result.Controller);
                VariableController.AddReferenceVariable(CommandId, "e_notevelocity", result.Value);
                VariableController.AddReferenceVariable(CommandId, "e_notechannel", (result.Channel + config.FirstChannelNumber));
            }
        }

        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            // These variables are set only when a stored note-off state exists, and otherwise the
            // existing values are kept.
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState? result))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"noteoffEvent:SetValueVariables [{LogText} channel=({result.Channel + config.FirstChannelNumber}), note=({result.Controller}), velocity=({result.Value})]");
                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel, (result.Channel + config.FirstChannelNumber));
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, result.Value);
                VariableController.AddValueVariable(CommandId, VariableController.ValueControl, result.Controller);
            }
        }
    }
}
