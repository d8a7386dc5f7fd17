using BarRaider.SdTools;
using Midi;
using System;
using System.Collections.Generic;


namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Note-off event condition: matches incoming note-off messages against the parsed channel, key
    /// and velocity characteristics, and exposes the matched note as script variables.
    /// </summary>
    class noteoffEvent : IMidiEvent
    {
        #region Virtual Functions

        /// <summary>
        /// Returns the most recent stored note-off state for this event. The lookup runs with the
        /// flag true first, then false, and the first hit wins, so a state found by the first pass
        /// hides one the second pass would find.
        /// </summary>
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            if (TryGetLatestEventStateFast_ChannelControl(
                ContextId,
                MidiIn,
                MidiOut,
                true,
                (ch, key) => new global::Midi.Messages.NoteOffMessage(ContextId, ch, key, 0, MidiIn, MidiOut),
                out result))
                return true;

            if (TryGetLatestEventStateFast_ChannelControl(
                ContextId,
                MidiIn,
                MidiOut,
                false,
                (ch, key) => new global::Midi.Messages.NoteOffMessage(ContextId, ch, key, 0, MidiIn, MidiOut),
                out result))
                return true;

            return false;
        }

        /// <summary>
        /// Looks up the stored state for one exact channel and key. A note-off built with velocity
        /// 0 serves only as the lookup key; its value plays no part.
        /// </summary>
        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState result)
        {
            result = null;
            global::Midi.Messages.NoteOffMessage message = new global::Midi.Messages.NoteOffMessage(ContextId, channel, control, 0, MidiIn, MidiOut);
            // 0..127 is the 7-bit velocity range handed to the state store for note messages.
            MidiState latestState = MidiStateController.Instance.GetState(message, 0, 127, false);
             
            // With no state, result stays null and false is returned; callers must check the
            // return before reading result.
            if (latestState != null)
            {
                // A state without a current or previous message reports 0 for that value, so 0
                // cannot be told apart from "never received" here.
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
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteoffEvent:GetDistinctEventState [{LogText} ({this}) no match.]");

            return false;
        }

        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            // Starts true, so when no state has been recorded the event counts as fulfilled rather
            // than failed.
            bool matched = true;

            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState result))
            {
                // The channel is turned absolute before matching, so the characteristic is
                // compared in the same numbering the script was written in.
                matched = MatchChannelAbs(ToAbsoluteChannel(result.Channel));
                matched = matched && MatchControl(result.Controller);
                // The value check gets both the previous and the current velocity, so a
                // characteristic can react to a change and not only to a level.
                matched = matched && MatchValue(result.PreviousValue, result.Value);

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                {
                    if (matched)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteoffEvent:IsFulfilled [{LogText} ch={result.Channel + Config.FirstChannelNumber}, key={result.Controller}, vel={result.Value}]");
                    else
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteoffEvent:IsFulfilled [{LogText} ch={result.Channel + Config.FirstChannelNumber}, key={result.Controller}, vel={result.Value}, characteristics(Value={Characteristics_Value?.EventString})]");
                }
            }

            return matched;
        }

        /// <summary>
        /// Decides whether one incoming message fires the command. Any message that is not a
        /// note-off returns false at once.
        /// </summary>
        public override bool WillTriggerCommand(string ContextId, global::Midi.Messages.IMessage message)
        {
            if (message is global::Midi.Messages.NoteOffMessage noteOffMessage)
            {
                bool matched = true;

                matched = MatchChannelAbs(ToAbsoluteChannel(noteOffMessage.Channel));
                matched = matched && MatchControl(noteOffMessage.Key);

                // The state lookup only runs when channel and key already match, so unrelated
                // notes never touch the state store.
                if (matched)
                {
                    if (GetDistinctEventState(ContextId, noteOffMessage.MidiIn, noteOffMessage.MidiOut, noteOffMessage.Channel, noteOffMessage.Key, out ScriptMidiState lastState))
                    {
                        matched = matched && MatchValue(lastState.PreviousValue, noteOffMessage.Value);
                    }
                    else
                    {
                        // No stored history for this channel and key: the value is matched with a
                        // null previous value instead of a made-up 0.
                        matched = matched && MatchValue(null, noteOffMessage.Value);
                    }
                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                {
                    if (matched)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteoffEvent:WillTriggerCommand [{LogText} ch={noteOffMessage.Channel + Config.FirstChannelNumber}, key={noteOffMessage.Key}, vel={noteOffMessage.Value}]");
                    else
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteoffEvent:WillTriggerCommand [{LogText} Not triggered ch={noteOffMessage.Channel + Config.FirstChannelNumber}, key={noteOffMessage.Key}, vel={noteOffMessage.Value}, characteristics(Value={Characteristics_Value?.EventString})]");
                }

                return matched;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Parses "prefix:channel,key,velocity". The three checks all run before returning, so one
        /// bad script line reports every faulty field at once.
        /// </summary>
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            int messageCount = messages.Count;
            // Split on the first ':' only. Empty entries are dropped, so "noteoff:" gives one part
            // and fails as a wrong parameter count.
            string[] split = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length == 2)
            {
                EventType = eEvent_Type.NoteOff;
                EventData.ActionType = eAction_Type.NoteOff;
                // Type and original string are set before the parameters are checked, so they stay
                // set even when parsing then fails.
                OriginalString = eventString;

                string sub1 = split[1];
                // Empty entries are dropped here too, so "1,,64" counts as two parameters and is
                // rejected.
                string[] withParameters = sub1.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (withParameters.Length == 3)
                {
                    // Upper channel bound follows the configured first channel number: with
                    // FirstChannelNumber 1 the highest channel is 16, with 0 it is 15.
                    Characteristics_Channel = Validate_Characteristics(withParameters[0], config.FirstChannelNumber + 15, false, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Channel.message))
                        messages.Add("Event " + eventString + " " + Characteristics_Channel.message);
                    Characteristics_Control = Validate_Characteristics(withParameters[1], 127, false, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Control.message))
                        messages.Add("Event " + eventString + " " + Characteristics_Control.message);
                    Characteristics_Value = Validate_Characteristics(withParameters[2], 127, true, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Value.message))
                        messages.Add("Event " + eventString + " " + Characteristics_Value.message);
                    // Failure is judged by whether this call added any message, so messages
                    // already in the list from earlier events do not fail this one.
                    if (messages.Count > messageCount)
                    {
                        return false;
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteoffEvent:Parse [{LogText} Found event ({OriginalString})]");
                    return true;
                }

            }
            EventTools.Log(LogText, messages, "noteoffEvent:Parse", $"Wrong number of parameters in event {{{eventString}}}");
            return false;
        }
        public override void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState result))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteoffEvent:SetBuiltinVariables [{LogText} notechannel=({result.Channel + config.FirstChannelNumber}), note=({result.Controller}), notevelocity=({result.Value})]");
                // Built-in variables use the shifted channel, as the script wrote it: stored
                // channel 0 with FirstChannelNumber 1 is exposed as 1.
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
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"noteoffEvent:SetValueVariables [{LogText} channel=({result.Channel + config.FirstChannelNumber}), note=({result.Controller}), velocity=({result.Value})]");
                // Same channel shift as for the built-in variables, so both sets of variables
                // agree.
                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel, result.Channel + config.FirstChannelNumber);
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, result.Value);
                VariableController.AddValueVariable(CommandId, VariableController.ValueControl, result.Controller);
            }
        }

    }


}
