using BarRaider.SdTools;
using Midi;
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// NRPN event condition: like the note events, but the parameter number and value span 14 bits,
    /// 0..16383.
    /// </summary>
    class nrpnEvent : IMidiEvent
    {

        #region Virtual Functions

        /// <summary>
        /// Returns the most recent stored NRPN state, trying the flag true pass first and falling
        /// back to false.
        /// </summary>
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            if (TryGetLatestEventStateFast_ChannelControl(
                ContextId,
                MidiIn,
                MidiOut,
                true,
                (ch, ctrl) => new global::Midi.Messages.NRPNMessage(ContextId, ch, ctrl, 0, MidiIn, MidiOut),
                out result))
                return true;

            if (TryGetLatestEventStateFast_ChannelControl(
                ContextId,
                MidiIn,
                MidiOut,
                false,
                (ch, ctrl) => new global::Midi.Messages.NRPNMessage(ContextId, ch, ctrl, 0, MidiIn, MidiOut),
                out result))
                return true;

            return false;
        }

        /// <summary>
        /// Looks up the stored NRPN state for one channel and parameter number. The value 0 in the
        /// lookup message is only part of the key.
        /// </summary>
        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState result)
        {
            result = null;
            global::Midi.Messages.NRPNMessage message = new global::Midi.Messages.NRPNMessage(ContextId, channel, control, 0, MidiIn, MidiOut);
            // 16383 is the largest 14-bit value (2^14 - 1), the full NRPN value range.
            MidiState latestState = MidiStateController.Instance.GetState(message, 0, 16383, false);

            // No state: result is null and false is returned.
            if (latestState != null)
            {
                // Missing current or previous messages become 0 in the result.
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
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"nrpnEvent:GetDistinctEventState [{LogText} ({this}) no match.]");

            return false;
        }

        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            // Starts true, so the condition is considered met before any NRPN has been stored.
            bool matched = true;

            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState result))
            {
                // Channel first, then parameter number, then value; each later check only runs
                // after the earlier ones have matched.
                matched = MatchChannelAbs(ToAbsoluteChannel(result.Channel));
                matched = matched && MatchControl(result.Controller);
                matched = matched && MatchValue(result.PreviousValue, result.Value);

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                {
                    if (matched)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"nrpnEvent:IsFulfilled [{LogText} ({this}) Event match ch={result.Channel + Config.FirstChannelNumber}, nrpn={result.Controller}, value={result.Value}]");
                    else
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"nrpnEvent:IsFulfilled [{LogText} ({this}) Event not met ch={result.Channel + Config.FirstChannelNumber}, nrpn={result.Controller}, value={result.Value}, characteristics(Value={Characteristics_Value?.EventString})]");
                }
            }

            return matched;
        }

        public override bool WillTriggerCommand(string ContextId, global::Midi.Messages.IMessage message)
        {
            // Only NRPN messages qualify; every other message type returns false.
            if (message is global::Midi.Messages.NRPNMessage nrpnMessage)
            {
                bool matched = true;

                matched = MatchChannelAbs(ToAbsoluteChannel(nrpnMessage.Channel));
                // NRPN messages carry the parameter number in Control, where note messages carry
                // Key.
                matched = matched && MatchControl(nrpnMessage.Control);

                if (matched)
                {
                    if (GetDistinctEventState(ContextId, nrpnMessage.MidiIn, nrpnMessage.MidiOut, nrpnMessage.Channel, nrpnMessage.Control, out ScriptMidiState lastState))
                    {
                        matched = matched && MatchValue(lastState.PreviousValue, nrpnMessage.Value);
                    }
                    else
                    {
                        // No stored history: previous value is null instead of 0.
                        matched = matched && MatchValue(null, nrpnMessage.Value);
                    }
                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                {
                    if (matched)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"nrpnEvent:WillTriggerCommand [{LogText} ({this}) Triggered ch={nrpnMessage.Channel + Config.FirstChannelNumber}, nrpn={nrpnMessage.Control}, value={nrpnMessage.Value}]");
                    else
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"nrpnEvent:WillTriggerCommand [{LogText} ({this}) Not triggered ch={nrpnMessage.Channel + Config.FirstChannelNumber}, nrpn={nrpnMessage.Control}, value={nrpnMessage.Value}, characteristics(Value={Characteristics_Value?.EventString})]");
                }

                return matched;
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Parses "prefix:channel,parameter,value" with 14-bit limits for parameter and value.
        /// </summary>
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            int messageCount = messages.Count;
            // Splits on the first ':' only. Empty entries are dropped, so a missing parameter list
            // fails the count check.
            string[] split = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length == 2)
            {
                EventType = eEvent_Type.NRPN;
                EventData.ActionType = eAction_Type.NRPN;
                OriginalString = eventString;

                string sub1 = split[1];
                string[] withParameters = sub1.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (withParameters.Length == 3)
                {
                    // Channel maximum is FirstChannelNumber + 15; only parameter and value use the
                    // wider 14-bit range.
                    Characteristics_Channel = Validate_Characteristics(withParameters[0], config.FirstChannelNumber + 15, false, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Channel.message))
                        messages.Add("Event " + eventString + " " + Characteristics_Channel.message);
                    // Parameter numbers may go up to 16383, unlike note keys, which stop at 127.
                    Characteristics_Control = Validate_Characteristics(withParameters[1], 16383, false, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Control.message))
                        messages.Add("Event " + eventString + " " + Characteristics_Control.message);
                    Characteristics_Value = Validate_Characteristics(withParameters[2], 16383, true, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Value.message))
                        messages.Add("Event " + eventString + " " + Characteristics_Value.message);
                    // Fails only if this call added messages, and only after all three fields have
                    // been checked.
                    if (messages.Count > messageCount)
                    {
                        return false;
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"nrpnEvent:Parse [{LogText} Found event ({OriginalString})]");
                    return true;
                }

            }
            EventTools.Log(LogText, messages, "nrpnEvent:Parse", $"Wrong number of parameters in event {{{eventString}}}");
            return false;
        }
        public override void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState result))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"nrpnEvent:SetBuiltinVariables [{LogText} nrpnchannel=({result.Channel + config.FirstChannelNumber}), nrpn=({result.Controller}), nrpnvalue=({result.Value})]");
                // NRPN variables use their own names, so a script can tell them apart from note
                // variables.
                VariableController.AddReferenceVariable(CommandId, "e_nrpn", result.Controller);
                VariableController.AddReferenceVariable(CommandId, "e_nrpnvalue", result.Value);
                VariableController.AddReferenceVariable(CommandId, "e_nrpnchannel", result.Channel + config.FirstChannelNumber);
            }
        }

        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState result))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"nrpnEvent:SetValueVariables [{LogText} channel=({result.Channel + config.FirstChannelNumber}), contrl=({result.Controller}), value=({result.Value})]");
                // Channel is shifted by FirstChannelNumber to match the script's channel
                // numbering.
                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel, result.Channel + config.FirstChannelNumber);
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, result.Value);
                VariableController.AddValueVariable(CommandId, VariableController.ValueControl, result.Controller);
            }
        }

    }

}
