using BarRaider.SdTools;
using Midi;
using System;
using System.Collections.Generic;


namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Note-on event condition: matches incoming note-on messages against the parsed channel, key
    /// and velocity characteristics, and exposes the matched note as script variables.
    /// </summary>
    class noteonEvent : IMidiEvent
    {
        #region Virtual Functions

        /// <summary>
        /// Returns the most recent stored note-on state. The flag true pass is tried before the
        /// false pass; the first success is returned.
        /// </summary>
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            if (TryGetLatestEventStateFast_ChannelControl(
                ContextId,
                MidiIn,
                MidiOut,
                true,
                (ch, key) => new global::Midi.Messages.NoteOnMessage(ContextId, ch, key, 0, MidiIn, MidiOut),
                out result))
                return true;

            if (TryGetLatestEventStateFast_ChannelControl(
                ContextId,
                MidiIn,
                MidiOut,
                false,
                (ch, key) => new global::Midi.Messages.NoteOnMessage(ContextId, ch, key, 0, MidiIn, MidiOut),
                out result))
                return true;

            return false;

        }

        /// <summary>
        /// Looks up the stored note-on state for one exact channel and key. The velocity 0 in the
        /// lookup message is only a placeholder for the key.
        /// </summary>
        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState result)
        {
            result = null;
            global::Midi.Messages.NoteOnMessage message = new global::Midi.Messages.NoteOnMessage(ContextId, channel, control, 0, MidiIn, MidiOut);
            // 0..127 is the 7-bit velocity range handed to the state store.
            MidiState latestState = MidiStateController.Instance.GetState(message, 0, 127, false);

            // On no match, result is null and false is returned.
            if (latestState != null)
            {
                // A state without a current or previous message reports 0 for that value.
                result = new ScriptMidiState
                {
                    Channel = channel,
                    Controller = control,
                    Port = MidiIn,
                    Value = latestState.Message?.Value ?? 0,
                    EventTime = latestState.EventTime,
                    MidiType = EventType,
                    PreviousValue = latestState.PreviousMessage?.Value ?? 0,
                    PreviousEventTime = latestState.PreviousEventTime,
                };

                return true;
            }

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteonEvent:GetDistinctEventState [{LogText} ({this}) no match.]");

            return false;

        }

        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            // Starts true: with no recorded state the condition holds instead of blocking the
            // script.
            bool matched = true;

            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState result))
            {
                // Channel, key and velocity are checked in that order, and each check only runs if
                // the one before it matched.
                matched = MatchChannelAbs(ToAbsoluteChannel(result.Channel));
                matched = matched && MatchControl(result.Controller);
                // Previous and current velocity are both passed so change-based value
                // characteristics work.
                matched = matched && MatchValue(result.PreviousValue, result.Value);

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                {
                    if (matched)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteonEvent:IsFulfilled [{LogText} ch={result.Channel + Config.FirstChannelNumber}, key={result.Controller}, vel={result.Value}]");
                    else
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteonEvent:IsFulfilled [{LogText} ch={result.Channel + Config.FirstChannelNumber}, key={result.Controller}, vel={result.Value}, characteristics(Value={Characteristics_Value?.EventString})]");
                }
            }

            return matched;
        }

        public override bool WillTriggerCommand(string ContextId, global::Midi.Messages.IMessage message)
        {
            // Only note-on messages can trigger this event; every other message type returns
            // false.
            if (message is global::Midi.Messages.NoteOnMessage noteOnMessage)
            {
                bool matched = true;

                matched = MatchChannelAbs(ToAbsoluteChannel(noteOnMessage.Channel));
                matched = matched && MatchControl(noteOnMessage.Key);

                // The state store is only asked once channel and key already match.
                if (matched)
                {
                    if (GetDistinctEventState(ContextId, noteOnMessage.MidiIn, noteOnMessage.MidiOut, noteOnMessage.Channel, noteOnMessage.Key, out ScriptMidiState result))
                    {
                        matched = matched && MatchValue(result.PreviousValue, noteOnMessage.Value);
                    }
                    else
                    {
                        // Without stored history the previous value is null, which lets the value
                        // characteristic tell "first message" apart from a previous velocity of 0.
                        matched = matched && MatchValue(null, noteOnMessage.Value);
                    }

                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                {
                    if (matched)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteonEvent:WillTriggerCommand [{LogText} ch={noteOnMessage.Channel + Config.FirstChannelNumber}, key={noteOnMessage.Key}, vel={noteOnMessage.Value}]");
                    else
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteonEvent:WillTriggerCommand [{LogText} Not triggered ch={noteOnMessage.Channel + Config.FirstChannelNumber}, key={noteOnMessage.Key}, vel={noteOnMessage.Value}, characteristics(Value={Characteristics_Value?.EventString})]");
                }

                return matched;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Parses "prefix:channel,key,velocity". All three characteristics are validated before the
        /// result is decided, so every error is reported together.
        /// </summary>
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            int messageCount = messages.Count;
            // Only the first ':' separates prefix from parameters. Dropping empty entries makes
            // "noteon:" a parameter-count error.
            string[] split = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length == 2)
            {
                EventType = eEvent_Type.NoteOn;
                EventData.ActionType = eAction_Type.NoteOn;
                OriginalString = eventString;

                string sub1 = split[1];
                // Empty entries are dropped, so a blank field lowers the count below 3 and the
                // event is rejected.
                string[] withParameters = sub1.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (withParameters.Length == 3)
                {
                    // Channel maximum is FirstChannelNumber + 15, e.g. 16 when channels are
                    // numbered from 1.
                    Characteristics_Channel = Validate_Characteristics(withParameters[0], config.FirstChannelNumber + 15, false, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Channel.message))
                        messages.Add("Event " + eventString + " " + Characteristics_Channel.message);
                    Characteristics_Control = Validate_Characteristics(withParameters[1], 127, false, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Control.message))
                        messages.Add("Event " + eventString + " " + Characteristics_Control.message);
                    Characteristics_Value = Validate_Characteristics(withParameters[2], 127, true, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Value.message))
                        messages.Add("Event " + eventString + " " + Characteristics_Value.message);
                    // Compares against the count on entry, so only errors added by this event fail
                    // it.
                    if (messages.Count > messageCount)
                    {
                        return false;
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteonEvent:Parse [{LogText} Found event ({OriginalString})]");
                    return true;
                }

            }
            EventTools.Log(LogText, messages, "noteonEvent:Parse", $"Wrong number of parameters in event {{{eventString}}}");
            return false;
        }
        public override void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState result))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteonEvent:SetBuiltinVariables [{LogText} notechannel=({result.Channel + config.FirstChannelNumber}), note=({result.Controller}), notevelocity=({result.Value})]");
                // The exposed channel is shifted back into the script's numbering by adding
                // FirstChannelNumber.
                VariableController.AddReferenceVariable(CommandId, "e_note", result.Controller);
                VariableController.AddReferenceVariable(CommandId, "e_notevelocity", result.Value);
                VariableController.AddReferenceVariable(CommandId, "e_notechannel", result.Channel + config.FirstChannelNumber);
            }
        }
        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState result))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteonEvent:SetValueVariables [{LogText} channel=({result.Channel + config.FirstChannelNumber}), note=({result.Controller}), velocity=({result.Value})]");
                // Same shift as in SetBuiltinVariables, keeping both variable sets consistent.
                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel, result.Channel + config.FirstChannelNumber);
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, result.Value);
                VariableController.AddValueVariable(CommandId, VariableController.ValueControl, result.Controller);
            }
        }

    }


}
