using BarRaider.SdTools;

using Midi;
using Midi.Messages;
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Event for MIDI channel-pressure messages, written as "cp:channel,value"; the channel pattern
    /// is in user numbering (offset by the first channel number), the value pattern covers 0..127.
    /// </summary>
    internal class cpEvent : IMidiEvent
    {
        /* cp:channel,value
        *   channel = * 1 .. 16 + FisrtChannelNumber (singles and ranges and mixed using "/" as separator)
        *   value = * 0 .. 127 (singles and ranges and mixed using "/" as separator)
        */

        #region Base overrides
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            // A state inside the value range is tried first, then the latest state of any value.
            if (TryGetLatestEventStateFast_ChannelOnly(
                    ContextId, MidiIn, MidiOut, mustBeInRange: true,
                    s => new ChannelPressureMessage(ContextId, s, 0, MidiIn, MidiOut),
                    out result))
            {
                return true;
            }

            return TryGetLatestEventStateFast_ChannelOnly(
                ContextId, MidiIn, MidiOut, mustBeInRange: false,
                s => new ChannelPressureMessage(ContextId, s, 0, MidiIn, MidiOut),
                out result);
        }
        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState result)
        {

            result = null;
            // The message is only a lookup key for the state controller; pressure 0 is not a real
            // reading.
            ChannelPressureMessage message = new ChannelPressureMessage(ContextId, channel, 0, MidiIn, MidiOut);
            MidiState id = Midi.MidiStateController.Instance.GetState(message);


            if (id is not null)
            {
                result = new ScriptMidiState()
                {
                    Channel = channel,
                    Port = MidiIn,
                    Value = id.Message?.Value ?? 0,
                    EventTime = id.EventTime,
                    MidiType = EventType,
                    PreviousValue = id.PreviousMessage?.Value ?? 0,
                    PreviousEventTime = id.PreviousEventTime
                };
                return true;
            }
            else
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"cpEvent:GetDistinctEventState [{LogText} ({this}) no match.]");
                return false;
            }
        }
        /// <summary>
        /// Starts as true, so when no state exists at all the event counts as fulfilled; only a
        /// found state can make it fail.
        /// </summary>
        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            bool result = true;

            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                // Stored channels are zero-based; patterns are matched against the absolute
                // channel, so the conversion must happen before matching.
                result = MatchChannelAbs(ToAbsoluteChannel(state.Channel));
                // The previous value is passed along so that value patterns which compare old and
                // new readings can be evaluated.
                result = result && MatchValue(state.PreviousValue, state.Value);

                // Logged channel adds the first channel number so it reads the same as the script
                // pattern, e.g. stored 0 with first channel 1 logs as ch=1.
                if (MyLogger.ShouldILogLevel2 && result) MyLogger.Log(TracingLevel.INFO, $"cpEvent:IsFulfilled [{LogText} ({this}) Event match ch={state.Channel + Config.FirstChannelNumber}, val={state.Value}]");
                else if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"cpEvent:IsFulfilled [{LogText} ({this}) Event not met ch={state.Channel + Config.FirstChannelNumber}, val={state.Value}, characteristics({Characteristics_Value?.EventString})]");
            }

            return result;
        }
        public override bool WillTriggerCommand(string ContextId, IMessage message)
        {
            if (message is ChannelPressureMessage ChPresMsg)
            {
                bool result = true;

                // The channel check runs first; the stored state is looked up only for a matching
                // channel.
                result = MatchChannelAbs(ToAbsoluteChannel(ChPresMsg.Channel));

                if (result)
                {
                    // The stored state still holds the value from before this message, so its
                    // Value serves as the previous value for the incoming pressure.
                    if (GetDistinctEventState(ContextId, ChPresMsg.MidiIn, ChPresMsg.MidiOut, ChPresMsg.Channel, 0, out ScriptMidiState latest))
                    {
                        result = result && MatchValue(latest.PreviousValue, ChPresMsg.Pressure);
                    }
                    else
                    {
                        // Don't have a previous value, stay with 'm'.
                        result = result && MatchValue(null, ChPresMsg.Pressure);
                    }
                }

                if (MyLogger.ShouldILogLevel2 && result) MyLogger.Log(TracingLevel.INFO, $"cpEvent:WillTriggerCommand [{LogText} ({this}) Triggered ch={ChPresMsg.Channel + Config.FirstChannelNumber}, val={ChPresMsg.Pressure}]");
                else if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"cpEvent:WillTriggerCommand [{LogText} ({this}) Not triggered ch={ChPresMsg.Channel + Config.FirstChannelNumber}, val={ChPresMsg.Pressure}, characteristics({Characteristics_Value?.EventString})]");

                return result;
            }

            return false;
        }
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            int orgCount = messages.Count;
            // Limit 2 splits only at the first colon, so "cp:1,64" gives "cp" and "1,64" and any
            // later colon stays in the second part.
            string[] parts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 2)
            {
                EventType = eEvent_Type.CP;
                EventData.ActionType = eAction_Type.CP;
                OriginalString = eventString;

                string[] eventparts = parts[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (eventparts.Length == 2)
                {
                    // Validate & Setup event characteristics.
                    Characteristics_Channel = Validate_Characteristics(eventparts[0], config.FirstChannelNumber + 15, false, true, true);
                    if (!String.IsNullOrEmpty(Characteristics_Channel.message)) messages.Add("Event " + eventString + " " + Characteristics_Channel.message);

                    // Bound 127 is the largest MIDI data value.
                    Characteristics_Value = Validate_Characteristics(eventparts[1], 127, true, true, true);
                    if (!String.IsNullOrEmpty(Characteristics_Value.message)) messages.Add("Event " + eventString + " " + Characteristics_Value.message);

                    // Only messages added by this call count, so errors left from earlier events
                    // do not fail this one.
                    if (messages.Count > orgCount)
                    {
                        return false;
                    }
                    else
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"cpEvent:Parse [{LogText} Found event ({OriginalString})]");
                        return true;
                    }
                }
                else
                {
                    EventTools.Log(LogText, messages, "cpEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
                }
            }
            else
            {
                EventTools.Log(LogText, messages, "cpEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            }
            return false;
        }
        public override void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"cpEvent:SetBuiltinVariables [{LogText} cpchannel=({state.Channel + config.FirstChannelNumber}), cpvalue=({state.Value})]");
                // "e_cp" and "e_cpvalue" hold the same value under two names.
                VariableController.AddReferenceVariable(CommandId, "e_cpvalue", state.Value);
                VariableController.AddReferenceVariable(CommandId, "e_cp", state.Value);
                // Channel is exposed in user numbering, matching the script pattern rather than
                // the zero-based stored channel.
                VariableController.AddReferenceVariable(CommandId, "e_cpchannel", state.Channel + config.FirstChannelNumber);
            }
        }
        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"cpEvent:SetValueVariables [{LogText} channel=({state.Channel + config.FirstChannelNumber}), value=({state.Value})]");
                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel, state.Channel + config.FirstChannelNumber);
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, state.Value);
                // Channel pressure carries no controller, so this holds whatever the state reports
                // for it.
                VariableController.AddValueVariable(CommandId, VariableController.ValueControl, state.Controller);
            }
        }

        #endregion
    }
}
