/*
 * Matches control change events, including controller pairs written as control numbers above 127,
 * where 128+n joins controller n with controller n+32 into one value up to 16383. Parse reads
 * "cc:channel,control,value" into three characteristics. WillTriggerCommand judges an incoming
 * ControlChangeMessage against them, reading stored states back through GetDistinctEventState to
 * build pair values and previous values. IsFulfilled, SetBuiltinVariables and SetValueVariables
 * instead rely on GetLatestEventState, which scans every channel and controller the
 * characteristics allow in MidiStateController and keeps the most recent state. Channels are
 * zero-based internally, and Config.FirstChannelNumber is added when comparing against the script
 * or publishing values.
 */
using BarRaider.SdTools;
using Midi.Messages;
using StreamDeckLogger;
using StreamDeckTools;
namespace StreamDeck_Midi.Script.EventsV2
{
    class ccEvent : IMidiEvent
    {
        /// <summary>
        /// The first pass keeps only states whose value lies in the configured value range. If none
        /// qualifies, a second pass takes the most recent state regardless of value, so a match on
        /// channel and control still yields a state.
        /// </summary>
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            if (TryGetLatestEventStateFast(ContextId, MidiIn, MidiOut, true, out result))
                return true;

            // Fallback - ignore the value range
            return TryGetLatestEventStateFast(ContextId, MidiIn, MidiOut, false, out result);
        }

        private bool TryGetLatestEventStateFast(string ContextId, string MidiIn, string MidiOut, bool mustBeInRange, out ScriptMidiState best)
        {
            // A state replaces best only when its event time is strictly later than bestTime. On
            // equal times the first one scanned wins, and a state stamped DateTime.MinValue is
            // never picked.
            best = null;
            DateTime bestTime = DateTime.MinValue;

            // Unset characteristics fall back to the full ranges: channels from the first channel
            // number to 15 above it, controls 0 to 160, values 0 to 127.
            ResolveRange(Characteristics_Channel, Config.FirstChannelNumber, Config.FirstChannelNumber + 15, out int channelLow, out int channelHigh);
            ResolveRange(Characteristics_Control, 0, 160, out int controlLow, out int controlHigh);
            ResolveRange(Characteristics_Value, 0, 127, out int cLow, out int cHigh);

            // Script channels become zero-based indexes here: with FirstChannelNumber 1, channels
            // 1-16 scan indexes 0-15.
            int startCh = channelLow - Config.FirstChannelNumber;
            int endCh = channelHigh - Config.FirstChannelNumber;

            for (int ch = startCh; ch <= endCh; ch++)
            {
                // Any control bound above 127 switches the whole scan for this channel to
                // controller pairs.
                if (controlLow > 127 || controlHigh > 127)
                {
                    // Pair numbers 128-159 map to controllers 0-31. The clamp makes a low bound
                    // under 128 start at pair 0 and a high bound over 159 stop at pair 31, so
                    // controls 120-135 scan pairs 0 through 7.
                    int lsbLow = Math.Clamp(controlLow - 128, 0, 31);
                    int lsbHigh = Math.Clamp(controlHigh - 128, 0, 31);

                    for (int lsb = lsbLow; lsb <= lsbHigh; lsb++)
                    {
                        // The partner controller is always 32 above, so pair 7 reads controllers 7
                        // and 39.
                        int msb = lsb + 32;

                        var lsbMsg = new ControlChangeMessage(ContextId, ch, lsb, 0, MidiIn, MidiOut);
                        var msbMsg = new ControlChangeMessage(ContextId, ch, msb, 0, MidiIn, MidiOut);

                        // Both halves are fetched over the full 0-127 range because the range test
                        // applies to the combined value, not to each byte.
                        var lsbState = MidiStateController.Instance.GetState(lsbMsg, 0, 127, !mustBeInRange);
                        var msbState = MidiStateController.Instance.GetState(msbMsg, 0, 127, !mustBeInRange);

                        if (lsbState == null && msbState == null)
                            continue;

                        // A half with no stored state counts as 0.
                        int lsbVar = lsbState?.Message?.Value ?? 0;
                        int msbVar = msbState?.Message?.Value ?? 0;
                        int lsbPreVar = lsbState?.PreviousMessage?.Value ?? 0;
                        int msbPreVar = msbState?.PreviousMessage?.Value ?? 0;

                        // The lower controller supplies the upper seven bits: values 64 and 10
                        // give 64*128+10 = 8202.
                        int value = (lsbVar << 7) + msbVar;
                        int previousValue = (lsbPreVar << 7) + msbPreVar;

                        // On the first pass, the combined value must fall in the value range
                        // before the pair can compete on time.
                        if (mustBeInRange && (value < cLow || value > cHigh))
                            continue;

                        // The pair's time is the later of its two halves, or the time of whichever
                        // half exists.
                        DateTime eventTime = lsbState != null && msbState != null ? (lsbState.EventTime >= msbState.EventTime ? lsbState.EventTime : msbState.EventTime) : lsbState != null ? lsbState.EventTime : msbState.EventTime;
                        if (eventTime > bestTime)
                        {
                            bestTime = eventTime;
                            DateTime prevEventTime = lsbState != null && msbState != null ? (lsbState.PreviousEventTime >= msbState.PreviousEventTime ? lsbState.PreviousEventTime : msbState.PreviousEventTime) : lsbState != null ? lsbState.PreviousEventTime : msbState.PreviousEventTime;
                            // The controller is reported as the pair number, 128 plus the lower
                            // controller, so it can be checked against the script's control
                            // characteristic.
                            best = new ScriptMidiState
                            {
                                Channel = ch,
                                Controller = 128 + lsb,
                                Port = MidiIn,
                                Value = value,
                                PreviousValue = previousValue,
                                EventTime = eventTime,
                                PreviousEventTime = prevEventTime,
                                MidiType = EventType
                            };
                        }
                    }
                }
                else
                {
                    for (int control = controlLow; control <= controlHigh; control++)
                    {
                        var message = new ControlChangeMessage(ContextId, ch, control, 0, MidiIn, MidiOut);
                        // Controls are scanned inclusively. Single controllers let GetState apply
                        // the value range directly on the first pass, and widen it to 0-127 on the
                        // second.
                        var state = MidiStateController.Instance.GetState(message, mustBeInRange ? cLow : 0, mustBeInRange ? cHigh : 127, !mustBeInRange);
                        if (state == null) continue;

                        if (state.EventTime > bestTime)
                        {
                            bestTime = state.EventTime;
                            best = new ScriptMidiState
                            {
                                Channel = ch,
                                Controller = control,
                                Port = MidiIn,
                                Value = state.Message?.Value ?? 0,
                                PreviousValue = state.PreviousMessage?.Value ?? 0,
                                EventTime = state.EventTime,
                                PreviousEventTime = state.PreviousEventTime,
                                MidiType = EventType
                            };
                        }
                    }
                }
            }

            return best != null;
        }

        /// <summary>
        /// Looks up one given channel and control instead of scanning. A control above 127 is read
        /// as a pair, with the same combining and later-time rules as the scan, and the result
        /// keeps the control number exactly as passed in.
        /// </summary>
        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState result)
        {
            result = null;

            if (control > 127)
            {
                // The clamp keeps the pair inside controllers 0-31 and 32-63, so control 200 reads
                // controllers 31 and 63.
                int lsbControl = Math.Clamp(control - 128, 0, 31);
                int msbControl = lsbControl + 32;

                var lsbMessage = new ControlChangeMessage(ContextId, channel, lsbControl, 0, MidiIn, MidiOut);
                var msbMessage = new ControlChangeMessage(ContextId, channel, msbControl, 0, MidiIn, MidiOut);

                var lsbState = MidiStateController.Instance.GetState(lsbMessage, 0, 127, false);
                var msbState = MidiStateController.Instance.GetState(msbMessage, 0, 127, false);

                if (lsbState == null && msbState == null)
                {
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:GetDistinctEventState [{LogText} dual-cc no state found for ch={channel}, coarse={lsbControl}, fine={msbControl}]");
                    return false;
                }

                int lsbVar = lsbState?.Message?.Value ?? 0;
                int msbVar = msbState?.Message?.Value ?? 0;
                int lsbPreVar = lsbState?.PreviousMessage?.Value ?? 0;
                int msbPreVar = msbState?.PreviousMessage?.Value ?? 0;

                int value = (lsbVar << 7) + msbVar;
                int previousValue = (lsbPreVar << 7) + msbPreVar;

                // At least one half exists at this point, so one of the branches below always
                // replaces this starting value.
                DateTime eventTime = DateTime.MinValue;
                if (lsbState != null && msbState != null)
                    eventTime = (lsbState.EventTime >= msbState.EventTime) ? lsbState.EventTime : msbState.EventTime;
                else if (lsbState != null)
                    eventTime = lsbState.EventTime;
                else if (msbState != null)
                    eventTime = msbState.EventTime;

                DateTime prevEventTime = DateTime.MinValue;
                if (lsbState != null && msbState != null)
                    prevEventTime = (lsbState.PreviousEventTime >= msbState.PreviousEventTime) ? lsbState.PreviousEventTime : msbState.PreviousEventTime;
                else if (lsbState != null)
                    prevEventTime = lsbState.PreviousEventTime;
                else if (msbState != null)
                    prevEventTime = msbState.PreviousEventTime;

                result = new ScriptMidiState
                {
                    Channel = channel,
                    Controller = control,
                    Port = MidiIn,
                    Value = value,
                    PreviousValue = previousValue,
                    EventTime = eventTime,
                    PreviousEventTime = prevEventTime,
                    MidiType = EventType
                };

                return true;
            }

            var msg = new ControlChangeMessage(ContextId, channel, control, 0, MidiIn, MidiOut);
            // A single controller is fetched over the full 0-127 range, since any stored state is
            // wanted here.
            var state = MidiStateController.Instance.GetState(msg, 0, 127, false);
            if (state != null)
            {
                result = new ScriptMidiState
                {
                    Channel = channel,
                    Controller = control,
                    Port = MidiIn,
                    Value = state.Message?.Value ?? 0,
                    EventTime = state.EventTime,
                    MidiType = EventType,
                    PreviousValue = state.PreviousMessage?.Value ?? 0,
                    PreviousEventTime = state.PreviousEventTime
                };
                return true;
            }

            if (MyLogger.ShouldILogLevel2)
                MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:GetDistinctEventState [{LogText} single-cc no state found for ch={channel}, ctrl={control}]");
            return false;
        }

        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            // Starts true, so when no state is found at all the method returns true; only a found
            // state can fail the checks below.
            bool retVal = true;
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState scriptstate))
            {
                // The stored channel is zero-based, so FirstChannelNumber is added before
                // comparing with the script's channel characteristic.
                retVal = Are_Characteristics_Fulfilled(Characteristics_Channel, null, scriptstate.Channel + Config.FirstChannelNumber, false, true);
                if (!retVal)
                {
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:IsFulfilled [{LogText} ({this}) Event not met for cc channel ({scriptstate.Channel + Config.FirstChannelNumber}), characteristics({Characteristics_Channel?.EventString})]");
                    return false;
                }
                retVal = retVal && Are_Characteristics_Fulfilled(Characteristics_Control, null, scriptstate.Controller, false, true);
                if (!retVal)
                {
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:IsFulfilled [{LogText} ({this}) Event not met for cc ({scriptstate.Controller}), characteristics({Characteristics_Control?.EventString})]");
                    return false;
                }
                // Unlike the channel and control checks, the value check also receives the
                // previous value.
                retVal = retVal && Are_Characteristics_Fulfilled(Characteristics_Value, scriptstate.PreviousValue, scriptstate.Value, true, true);
                if (MyLogger.ShouldILogLevel2)
                    if (retVal)
                        MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:IsFulfilled [{LogText} ({this}) Event match for cc ({scriptstate.Channel}/{scriptstate.Controller}/{scriptstate.Value})]");
                    else
                        MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:IsFulfilled [{LogText} ({this}) Event not met for cc value ({scriptstate.Value}), characteristics({Characteristics_Value?.EventString})]");
            }
            return retVal;
        }
        public override bool WillTriggerCommand(string ContextId, IMessage message)
        {
            if (message is ControlChangeMessage ccmessage)
            {
                bool retVal = true;

                // The channel result is carried through the && chain below instead of returning
                // early, so the later characteristic checks only run if it passed.
                retVal = Are_Characteristics_Fulfilled(Characteristics_Channel, null, ccmessage.Channel + Config.FirstChannelNumber, false, true);
                int c = ccmessage.Control;
                // cc is the configured low control; it is used only to decide whether pair
                // handling applies.
                int cc = Characteristics_Control.lowValueInt;
                int v = ccmessage.Value;
                int? pv = null;

                // When the control characteristic names a variable, that variable's current value
                // for the context decides pair handling. A non-integer value falls back to 0,
                // which selects single-controller handling.
                if (Characteristics_Control.isVariableReference)
                {
                    object value = VariableController.GetVariable(ContextId, Characteristics_Control.lowValue.ToString(), null);
                    if (value is int variableControl)
                    {
                        cc = variableControl;
                    }
                    else
                    {
                        if (MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.WARN, $"ccEvent:WillTriggerCommand [{LogText} ({this}) Variable ({Characteristics_Control.lowValue}) does not resolve to an integer, using 0.]");
                        cc = 0;
                    }
                }

                if (cc > 127)
                {
                    // With this setting, a message on the lower controller of a pair (0-31) is
                    // ignored, so only the controller 32 above can trigger the pair.
                    if (GlobalSettings.advancedSettings.CCDualByteLSBTriggerOnly && ccmessage.Control < 32)
                    {
                        if (MyLogger.ShouldILogLevel2)
                            MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:WillTriggerCommand [{LogText} ({this}) Ignoring match for cc ({ccmessage.Channel + Config.FirstChannelNumber}/{c}/{v}) since the message is MSB]");
                        return false;
                    }
                    // Unless halves are kept separate, both halves map onto the pair number:
                    // controllers 7 and 39 both become 135, so either one matches a pair
                    // characteristic.
                    if (!GlobalSettings.advancedSettings.CCDualByteSeparate)
                        c = (ccmessage.Control < 32) ? ccmessage.Control + 128 : ccmessage.Control - 32 + 128;

                    retVal = retVal && Are_Characteristics_Fulfilled(Characteristics_Control, null, c, true, true);
                    // controlLSB is recovered from whichever half arrived (39 gives 7, and 7 stays
                    // 7), and its partner is 32 above.
                    if (retVal)
                    {
                        // Ok, we have a dualbyte, let's try reading both...
                        int controlLSB = (ccmessage.Control < 32) ? ccmessage.Control : ccmessage.Control - 32;
                        int controlMSB = controlLSB + 32;
                        bool foundMSB = GetDistinctEventState(ContextId, ccmessage.MidiIn, ccmessage.MidiOut, ccmessage.Channel, controlMSB, out ScriptMidiState stateMSB);
                        bool foundLSB = GetDistinctEventState(ContextId, ccmessage.MidiIn, ccmessage.MidiOut, ccmessage.Channel, controlLSB, out ScriptMidiState stateLSB);

                        // The value is rebuilt from the stored states rather than from the
                        // message; with 64 stored on controller 7 and 10 on controller 39, v
                        // becomes 8202.
                        v = foundLSB ? stateLSB.Value << 7 : 0;
                        v += foundMSB ? stateMSB.Value : 0;
                        // The previous value uses whichever halves were found. A missing lower
                        // half leaves only the upper controller's previous value, and if neither
                        // half was found pv stays null.
                        if (foundMSB && foundLSB)
                            pv = (stateLSB.PreviousValue << 7) + stateMSB.PreviousValue;
                        else if (foundMSB)
                            pv = stateMSB.PreviousValue;
                        else if (foundLSB)
                            pv = stateLSB.PreviousValue << 7;

                        retVal = retVal && Are_Characteristics_Fulfilled(Characteristics_Value, pv, v, true, true);
                    }
                }
                else
                {
                    retVal = retVal && Are_Characteristics_Fulfilled(Characteristics_Control, null, c, true, true);
                    if (retVal)
                    {
                        // The message's own value is compared here, and the stored state only
                        // supplies the previous value; without a state, null is passed instead.
                        if (GetDistinctEventState(ContextId, ccmessage.MidiIn, ccmessage.MidiOut, ccmessage.Channel, c, out ScriptMidiState state))
                        {
                            retVal = retVal && Are_Characteristics_Fulfilled(Characteristics_Value, state.PreviousValue, ccmessage.Value, true, true);
                        }
                        else
                        {
                            retVal = retVal && Are_Characteristics_Fulfilled(Characteristics_Value, null, ccmessage.Value, true, true);
                        }
                    }
                }

                if (MyLogger.ShouldILogLevel2)
                    if (retVal)
                        MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:WillTriggerCommand [{LogText} ({this}) Event match for cc ({ccmessage.Channel + Config.FirstChannelNumber}/{c}/{v})]");
                    else
                        MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:WillTriggerCommand [{LogText} ({this}) Event not met for cc ({ccmessage.Channel + Config.FirstChannelNumber}/{c}/{v})]");

                return retVal;
            }
            return false;
        }
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            // Records how many messages already exist, so that only messages added by this parse
            // make it fail.
            int messageOffset = messages.Count;
            string[] parts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                // Correct number of parameters
                EventType = eEvent_Type.CC;
                EventData.ActionType = eAction_Type.CC;
                OriginalString = eventString;

                // Empty entries are dropped, so "cc:1,,5" counts as two entries and fails the
                // check for three.
                string[] entries = parts[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                if (entries.Length == 3)
                {
                    // Channels may go up to 15 above the first channel number, and controls up to
                    // 255.
                    Characteristics_Channel = Validate_Characteristics(entries[0], config.FirstChannelNumber + 15, false, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Channel.message))
                        messages.Add($"Event {eventString} {Characteristics_Channel.message}");

                    Characteristics_Control = Validate_Characteristics(entries[1], 255, false, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Control.message))
                        messages.Add($"Event {eventString} {Characteristics_Control.message}");

                    // Controller pairs combine two values, so their values reach 16383.
                    Characteristics_Value = Validate_Characteristics(entries[2], (Characteristics_Control.isVariableReference || Characteristics_Control.lowValueInt > 127) ? 16383 : 127, true, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Value.message))
                        messages.Add($"Event {eventString} {Characteristics_Value.message}");

                    // Any problem reported by the three validations rejects the event, even though
                    // the characteristics have already been set.
                    if (messages.Count > messageOffset)
                    {
                        return false;
                    }
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:Parse [{LogText} Found event ({OriginalString})]");

                    return true;
                }
                else
                {
                    EventTools.Log(LogText, messages, "ccEvent:Parse", $"Wrong number of parameters in event {{{eventString}}}");
                    return false;
                }
            }
            else
            {
                EventTools.Log(LogText, messages, "ccEvent:Parse", $"Wrong number of parameters in event {{{eventString}}}");
                return false;
            }
        }

        public override void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            // Nothing is published when no state is found. The channel is shifted back to script
            // numbering before it is stored.
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:SetBuiltinVariables [{LogText} ccchannel=({state.Channel + config.FirstChannelNumber}), cc=({state.Controller}), ccvalue=({state.Value})]");
                VariableController.AddReferenceVariable(CommandId, "e_cc", state.Controller);
                VariableController.AddReferenceVariable(CommandId, "e_ccvalue", state.Value);
                VariableController.AddReferenceVariable(CommandId, "e_ccchannel", state.Channel + config.FirstChannelNumber);
            }
        }

        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.DEBUG, $"ccEvent:SetValueVariables [{LogText} channel=({state.Channel + config.FirstChannelNumber}), control=({state.Controller}), value=({state.Value})]");
                // Uses the same latest state as SetBuiltinVariables, published under the value
                // variable names.
                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel, state.Channel + config.FirstChannelNumber);
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, state.Value);
                VariableController.AddValueVariable(CommandId, VariableController.ValueControl, state.Controller);
            }
        }
    }
}
