using Midi;
using Midi.Messages;
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// CC event; controls 128 and above address a coarse/fine pair, coarse control n and fine
    /// control n+32, whose values combine as coarse*128 + fine.
    /// </summary>
    class ccEvent : IMidiEvent
    {
        // Pass 1: only considers states whose range intersects the target range.
        // Pass 2 (fallback): considers all channel/control combinations regardless of state,
        // so the commandlist can decide based on the value characteristics afterwards.
        public override bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            // The in-range pass is tried first, so a state inside the value range wins over a
            // newer one outside it.
            if (TryGetLatestEventStateFast(ContextId, MidiIn, MidiOut, mustBeInRange: true, out result))
                return true;
            return TryGetLatestEventStateFast(ContextId, MidiIn, MidiOut, mustBeInRange: false, out result);
        }

        // Scan of the MidiStateController cache.
        // One MidiState.Message/PreviousMessage read per candidate (multi-byte pair combines values).
        private bool TryGetLatestEventStateFast(string ContextId, string MidiIn, string MidiOut, bool mustBeInRange, out ScriptMidiState best)
        {
            best = null;
            DateTime newest = DateTime.MinValue;

            int fromChannel, toChannel;
            ResolveRange(Characteristics_Channel, Config.FirstChannelNumber, Config.FirstChannelNumber + 15, out fromChannel, out toChannel);

            int fromControl, toControl;
            ResolveRange(Characteristics_Control, 0, 160, out fromControl, out toControl);

            int fromValue, toValue;
            ResolveRange(Characteristics_Value, 0, 127, out fromValue, out toValue);

            // Configured channel numbers are shifted to zero-based stored channels, e.g. first
            // channel 1 maps 1..16 to 0..15.
            int firstChannel = fromChannel - Config.FirstChannelNumber;
            int lastChannel = toChannel - Config.FirstChannelNumber;

            for (int channel = firstChannel; channel <= lastChannel; channel++)
            {
                // If either end of the control range is above 127, the whole range is scanned as
                // pairs.
                if (fromControl > 127 || toControl > 127)
                {
                    // Pair indices are clamped to 0..31, so controls 128..159 map to coarse 0..31
                    // and fine 32..63; anything beyond 159 folds onto pair 31.
                    int fromPair = Math.Clamp(fromControl - 128, 0, 31);
                    int toPair = Math.Clamp(toControl - 128, 0, 31);

                    for (int coarseControl = fromPair; coarseControl <= toPair; coarseControl++)
                    {
                        int fineControl = coarseControl + 32;
                        var coarseMessage = new ControlChangeMessage(ContextId, channel, coarseControl, 0, MidiIn, MidiOut);
                        var fineMessage = new ControlChangeMessage(ContextId, channel, fineControl, 0, MidiIn, MidiOut);

                        // For pairs the stored value range is always 0..127 per half; the combined
                        // 14-bit range is checked below.
                        MidiState mState = MidiStateController.Instance.GetState(coarseMessage, 0, 127, ignoreRange: !mustBeInRange);
                        MidiState fState = MidiStateController.Instance.GetState(fineMessage, 0, 127, ignoreRange: !mustBeInRange);
                        if (mState == null && fState == null)
                            continue;

                        // A missing half counts as 0, e.g. coarse 1 and fine 5 give 133, and fine
                        // 5 alone gives 5.
                        int value = ((mState?.Message?.Value ?? 0) << 7) + (fState?.Message?.Value ?? 0);
                        int previousValue = ((mState?.PreviousMessage?.Value ?? 0) << 7) + (fState?.PreviousMessage?.Value ?? 0);

                        // Outside the range, a pair is skipped only in the first pass; the
                        // fallback pass keeps it.
                        if (mustBeInRange && (value < fromValue || value > toValue))
                            continue;

                        // The pair takes the later time of its two halves, so a change on either
                        // half makes the pair current.
                        DateTime eventTime = mState != null && fState != null
                            ? (mState.EventTime >= fState.EventTime ? mState.EventTime : fState.EventTime)
                            : (mState != null ? mState.EventTime : fState.EventTime);

                        if (eventTime > newest)
                        {
                            newest = eventTime;
                            DateTime previousEventTime = mState != null && fState != null
                            ? (mState.PreviousEventTime >= fState.PreviousEventTime ? mState.PreviousEventTime : fState.PreviousEventTime)
                            : (mState != null ? mState.PreviousEventTime : fState.PreviousEventTime);
                            // The result reports the pair as controller 128+coarse, the same
                            // numbering the script uses.
                            best = new ScriptMidiState
                            {
                                Channel = channel,
                                Controller = 128 + coarseControl,
                                Port = MidiIn,
                                Value = value,
                                PreviousValue = previousValue,
                                EventTime = eventTime,
                                PreviousEventTime = previousEventTime,
                                MidiType = EventType
                            };
                        }
                    }
                }
                else
                {
                    for (int control = fromControl; control <= toControl; control++)
                    {
                        var message = new ControlChangeMessage(ContextId, channel, control, 0, MidiIn, MidiOut);
                        // For single controls the value range is passed to the state cache itself,
                        // so the cache does the filtering.
                        MidiState state = MidiStateController.Instance.GetState(
                            message,
                            mustBeInRange ? fromValue : 0,
                            mustBeInRange ? toValue : 127,
                            ignoreRange: !mustBeInRange);
                        if (state == null)
                            continue;

                        if (state.EventTime > newest)
                        {
                            newest = state.EventTime;                            
                            best = new ScriptMidiState
                            {
                                Channel = channel,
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

        public override bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState result)
        {
            result = null;
            // Controls above 127 read both halves of the pair; either half alone is enough to
            // return a state.
            if (control > 127)
            {
                int fromPair = Math.Clamp(control - 128, 0, 31);
                // Here toPair is the fine control number, 32 above the coarse one, not the end of
                // a range.
                int toPair = fromPair + 32;
                var coarseMessage = new ControlChangeMessage(ContextId, channel, fromPair, 0, MidiIn, MidiOut);
                var fineMessage = new ControlChangeMessage(ContextId, channel, toPair, 0, MidiIn, MidiOut);

                MidiState md = MidiStateController.Instance.GetState(coarseMessage, 0, 127, ignoreRange: false);
                MidiState fd = MidiStateController.Instance.GetState(fineMessage, 0, 127, ignoreRange: false);
                if (md == null && fd == null)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ccEvent:GetDistinctEventState [{LogText} dual-cc no state found for ch={channel}, coarse={fromPair}, fine={toPair}]");
                    return false;
                }

                // Same combination as in the scan, e.g. coarse 2 and fine 10 give 266.
                int c = ((md?.Message?.Value ?? 0) << 7) + (fd?.Message?.Value ?? 0);
                int pc = ((md?.PreviousMessage?.Value ?? 0) << 7) + (fd?.PreviousMessage?.Value ?? 0);
                DateTime et = DateTime.MinValue;
                if (md != null && fd != null)
                    et = md.EventTime >= fd.EventTime ? md.EventTime : fd.EventTime;
                else if (md != null)
                    et = md.EventTime;
                else if (fd != null)
                    et = fd.EventTime;

                DateTime pet = DateTime.MinValue;
                if (md != null && fd != null)
                    pet = md.PreviousEventTime >= fd.PreviousEventTime ? md.PreviousEventTime : fd.PreviousEventTime;
                else if (md != null)
                    pet = md.PreviousEventTime;
                else if (fd != null)
                    pet = fd.PreviousEventTime;

                result = new ScriptMidiState
                {
                    Channel = channel,
                    Controller = control,
                    Port = MidiIn,
                    Value = c,
                    PreviousValue = pc,
                    EventTime = et,
                    PreviousEventTime = pet,
                    MidiType = EventType
                };
                return true;
            }
            
            IMessage msg = new ControlChangeMessage(ContextId, channel, control, 0, MidiIn, MidiOut);
            MidiState state = MidiStateController.Instance.GetState(msg, 0, 127, ignoreRange: false);
            if (state != null)
            {
                // Controls 0..127 read one stored state directly; no state means false and a null
                // result.
                result = new ScriptMidiState
                {
                    Channel = channel,
                    Controller = control,
                    Port = MidiIn,
                    Value = state.Message?.Value ?? 0,
                    EventTime = state.EventTime,
                    MidiType = EventType,
                    PreviousValue = state.PreviousMessage?.Value ?? 0,
                    PreviousEventTime = state.PreviousEventTime,
                };

                return true;
            }
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ccEvent:GetDistinctEventState [{LogText} single-cc no state found for ch={channel}, ctrl={control}]");
            return false;
        }

        public override bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            int state_value;
            int state_channel;
            int state_control;
            int state_previous_value;

            // Starts as true, so when no state is found at all the event counts as fulfilled.
            bool isFullfilled = true;
                        
            ScriptMidiState result;
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out result) == true)
            {
                state_value = result.Value;
                state_channel = result.Channel;
                state_control = result.Controller;
                state_previous_value = result.PreviousValue;

                // The channel is shifted back to configured numbering before it is compared with
                // the characteristics.
                isFullfilled = Are_Characteristics_Fulfilled(Characteristics_Channel, null, state_channel + Config.FirstChannelNumber, false);
                if (isFullfilled == false)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ccEvent:IsFulfilled [{LogText} ({this}) Event not met for cc channel ({state_channel + Config.FirstChannelNumber}), characteristics({Characteristics_Channel?.EventString})]");
                    return false;
                }

                isFullfilled = isFullfilled && Are_Characteristics_Fulfilled(Characteristics_Control, null, state_control, false);
                if (isFullfilled == false)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ccEvent:IsFulfilled [{LogText} ({this}) Event not met for cc ({state_control}), characteristics({Characteristics_Control?.EventString})]");
                    return false;
                }

                // The value check receives the previous value, so transition characteristics can
                // compare before and after.
                isFullfilled = isFullfilled && Are_Characteristics_Fulfilled(Characteristics_Value, state_previous_value, state_value, true);
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                {
                    if (isFullfilled) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ccEvent:IsFulfilled [{LogText} ({this}) Event match for cc ({state_channel}/{state_control}/{state_value})]");
                    else StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ccEvent:IsFulfilled [{LogText} ({this}) Event not met for cc value ({state_value}), characteristics({Characteristics_Value?.EventString})]");
                }

            }
            return isFullfilled;

        }

        public override bool WillTriggerCommand(string ContextId, IMessage message)
        {
            int message_channel;
            int message_control;
            int message_value;

            if (message is ControlChangeMessage msg)
            {
                bool willTriggerCommand = true;

                // Check if command will be triggered
                willTriggerCommand = Are_Characteristics_Fulfilled(Characteristics_Channel, null, msg.Channel + Config.FirstChannelNumber, false);

                message_control = msg.Control;
                int lowControl = Characteristics_Control.lowValueInt;
                message_value = msg.Value;

                int? prevvalue = null;

                // Resolve CC variables:
                if (Characteristics_Control.isVariableReference)
                {
                    object var_control = VariableController.GetVariable(ContextId, Characteristics_Control.lowValue.ToString(), null);
                    int c_control;
                    if (var_control is Int32)
                    {
                        c_control = (int)var_control;
                    }
                    else
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"ccEvent:WillTriggerCommand [{LogText} ({this}) Variable ({Characteristics_Control.lowValue}) does not resolve to an integer, using 0.]");
                        c_control = 0;
                    }
                    lowControl = c_control;
                }

                // Pair controls: the incoming message is one half and is mapped back to 128..159
                // before it is matched.
                if (lowControl > 127)
                {
                    // Ignore MSB
                    if (GlobalSettings.advancedSettings.CCDualByteLSBTriggerOnly && msg.Control < 32)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ccEvent:WillTriggerCommand [{LogText} ({this}) Ignoring match for cc ({msg.Channel + Config.FirstChannelNumber}/{message_control}/{message_value}) since the message is MSB]");
                        return false;
                    }
                    // When halves are handled separately, the raw control number is matched
                    // unchanged.
                    if (!GlobalSettings.advancedSettings.CCDualByteSeparate)
                    {
                        // E.g. control 7 maps to 135 and control 39 also maps to 135.
                        message_control = msg.Control < 32
                        ? msg.Control + 128         // if original is CC of range 0-31, reverse it to 128-159
                        : (msg.Control + 128) - 32; // if original is CC of range 32-63, reverse it to 128-159     
                    }

                    willTriggerCommand = willTriggerCommand && Are_Characteristics_Fulfilled(Characteristics_Control, null, message_control, transitionAllowed: false);
                    if (willTriggerCommand)
                    {
                        // Both halves are looked up in the stored state, which must already
                        // contain this message for the combined value to include it.
                        int firstCC_control = msg.Control < 32 ? msg.Control : msg.Control - 32;
                        int lastCC_control = firstCC_control + 32;
                        bool hasLSB = GetDistinctEventState(ContextId, msg.MidiIn, msg.MidiOut, msg.Channel, lastCC_control, out var lsbResult);
                        bool hasMSB = GetDistinctEventState(ContextId, msg.MidiIn, msg.MidiOut, msg.Channel, firstCC_control, out var msbResult);

                        message_value = hasMSB ? msbResult.Value << 7 : 0;
                        message_value = message_value + (hasLSB ? lsbResult.Value : 0);

                        // The previous value is built only from the halves present, and null when
                        // neither is present, so transitions have nothing to compare.
                        if (hasLSB && hasMSB) prevvalue = (msbResult.PreviousValue << 7) + lsbResult.PreviousValue;
                        else if (hasLSB) prevvalue = lsbResult.PreviousValue;
                        else if (hasMSB) prevvalue = msbResult.PreviousValue << 7;
                        else prevvalue = null;
                        willTriggerCommand = willTriggerCommand && Are_Characteristics_Fulfilled(Characteristics_Value, prevvalue, message_value);
                    }
                }
                else
                {
                    willTriggerCommand = willTriggerCommand && Are_Characteristics_Fulfilled(Characteristics_Control, null, message_control, transitionAllowed: false);
                    if (willTriggerCommand)
                    {
                        // The incoming value is compared with the stored previous value for this
                        // control; with no stored state there is no previous value.
                        if (GetDistinctEventState(ContextId, msg.MidiIn, msg.MidiOut, msg.Channel, message_control, out ScriptMidiState stateSaved))
                        {
                            willTriggerCommand = willTriggerCommand && Are_Characteristics_Fulfilled(Characteristics_Value, stateSaved.PreviousValue, msg.Value);
                        }
                        else
                        {
                            willTriggerCommand = willTriggerCommand && Are_Characteristics_Fulfilled(Characteristics_Value, null, msg.Value);
                        }                        
                    }
                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                {
                    if (willTriggerCommand) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ccEvent:WillTriggerCommand [{LogText} ({this}) Event match for cc ({msg.Channel + Config.FirstChannelNumber}/{message_control}/{message_value})]");
                    else StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ccEvent:WillTriggerCommand [{LogText} ({this}) Event not met for cc ({msg.Channel + Config.FirstChannelNumber}/{message_control}/{message_value})]");
                }
                return willTriggerCommand;
            }
            return false;
        }


        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            // Any message added while parsing makes Parse fail, including warnings from
            // Validate_Characteristics.
            int preParseMessages = messages.Count;

            string[] commandTypePlusValues = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (commandTypePlusValues.Length == 2)
            {
                EventType = eEvent_Type.CC;
                EventData.ActionType = eAction_Type.CC;

                OriginalString = eventString;

                string[] values = commandTypePlusValues[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (values.Length == 3)
                {
                    // The channel upper limit follows the configured first channel, e.g. first
                    // channel 1 allows up to 16.
                    Characteristics_Channel = Validate_Characteristics(values[0], config.FirstChannelNumber + 15, false, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Channel.message)) messages.Add("Event " + eventString + " " + Characteristics_Channel.message);

                    // Controls go up to 255 so pair numbers 128 and above are accepted.
                    Characteristics_Control = Validate_Characteristics(values[1], 255, false, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Control.message)) messages.Add("Event " + eventString + " " + Characteristics_Control.message);

                    Characteristics_Value = Validate_Characteristics(values[2], 127, true, true, true);
                    if (!string.IsNullOrEmpty(Characteristics_Value.message)) messages.Add("Event " + eventString + " " + Characteristics_Value.message);

                    if (messages.Count > preParseMessages)
                    {
                        return false;
                    }
                    else
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ccEvent:Parse [{LogText} Found event ({OriginalString})]");
                        return true;
                    }
                }
                else
                {
                    EventTools.Log(LogText, messages, "ccEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
                    return false;
                }
            }
            else
            {
                EventTools.Log(LogText, messages, "ccEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
                return false;
            }
        }
        public override void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ccEvent:SetBuiltinVariables [{LogText} ccchannel=({state.Channel + config.FirstChannelNumber}), cc=({state.Controller}), ccvalue=({state.Value})]");
                VariableController.AddReferenceVariable(CommandId, "e_cc", state.Controller);
                VariableController.AddReferenceVariable(CommandId, "e_ccvalue", state.Value);
                // Channels are published in configured numbering, not the zero-based stored
                // numbering.
                VariableController.AddReferenceVariable(CommandId, "e_ccchannel", state.Channel + config.FirstChannelNumber);
            }
        }

        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (GetLatestEventState(ContextId, MidiIn, MidiOut, out ScriptMidiState state))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ccEvent:SetValueVariables [{LogText} channel=({state.Channel + config.FirstChannelNumber}), control=({state.Controller}), value=({state.Value})]");
                VariableController.AddValueVariable(CommandId, VariableController.ValueChannel, state.Channel + config.FirstChannelNumber);
                VariableController.AddValueVariable(CommandId, VariableController.ValueValue, state.Value);
                VariableController.AddValueVariable(CommandId, VariableController.ValueControl, state.Controller);
            }
        }
    }
}
