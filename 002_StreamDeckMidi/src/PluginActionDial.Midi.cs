using BarRaider.SdTools;
using BarRaider.SdTools.Payloads;
using Midi;
using Midi.Messages;
using Newtonsoft.Json;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.Threading;

namespace StreamDeck_Midi
{
    public partial class PluginActionDial : EncoderBase
    {
        #region Private members
        private bool isRotated
        {
            get { return _isRotated; }
            set
            {
                _isRotated = value;
                dial_common?.SetRotatedState(_isRotated);
            }
        }

        private bool isPressed
        {
            get { return _isPressed; }
            set
            {
                _isPressed = value;
                dial_common?.SetPressedState(_isPressed);
            }
        }
        #endregion
        #region MIDI Handling
        private void MidiConnection_NoteOffReceivedEvent(NoteOffMessage message, List<string> eventChain)
        {
            // The chain is else-if, so the first matching Press, Tap_Right or Tap_Left only
            // changes how it is reached; every branch triggers the same repaint.
            if (settings.Press_Selected_Command_Type == "Note" && message.Channel + 1 == Tools.GetInt(settings.Press_CC_Channel) && message.Key == Tools.GetInt(settings.Press_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Right_Selected_Command_Type == "Note" && message.Channel + 1 == Tools.GetInt(settings.Tap_Right_CC_Channel) && message.Key == Tools.GetInt(settings.Tap_Right_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Left_Selected_Command_Type == "Note" && message.Channel + 1 == Tools.GetInt(settings.Tap_Left_CC_Channel) && message.Key == Tools.GetInt(settings.Tap_Left_CC_Number))
            {
                TriggerQueue();
            }
            // The VU check is a separate if, so one message can trigger both a repaint and VU
            // handling.
            if (settings.VU_Selected_Display != "None" && settings.VU_Selected_Command_Type == "Note" &&
                message.Channel + 1 == Tools.GetInt(settings.VU_CC_Channel) && message.Key == Tools.GetInt(settings.VU_CC_Number))
            {
                // Note velocity is 7-bit, so the curve editor gets the 7-bit domain here, while CP
                // and PB pass 14-bit.
                TrySendVuValueToCurveEditor(message.Velocity, is14Bit: false);
                TriggerQueueOrPushSmoothing(message.Velocity);
            }
        }
        private void MidiConnection_ChannelPressureReceivedEvent(ChannelPressureMessage message, List<string> eventChain)
        {
            // Channel pressure and pitch bend carry no key, so only the channel is compared.
            if (settings.Rotate_Selected_Command_Type == "CP" && message.Channel + 1 == Tools.GetInt(settings.Rotate_CC_Channel))
            {
                TriggerQueue();
            }
            else if (settings.RotateWP_Selected_Command_Type == "CP" && message.Channel + 1 == Tools.GetInt(settings.RotateWP_CC_Channel))
            {
                TriggerQueue();
            }
            else if (settings.Press_Selected_Command_Type == "CP" && message.Channel + 1 == Tools.GetInt(settings.Press_CC_Channel))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Right_Selected_Command_Type == "CP" && message.Channel + 1 == Tools.GetInt(settings.Tap_Right_CC_Channel))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Left_Selected_Command_Type == "CP" && message.Channel + 1 == Tools.GetInt(settings.Tap_Left_CC_Channel))
            {
                TriggerQueue();
            }
            if (settings.VU_Selected_Display != "None" && settings.VU_Selected_Command_Type == "CP" &&
                message.Channel + 1 == Tools.GetInt(settings.VU_CC_Channel))
            {
                TrySendVuValueToCurveEditor(message.Value, is14Bit: true);
                TriggerQueueOrPushSmoothing(message.Value);
            }
        }
        private void MidiConnection_PitchBendReceivedEvent(PitchBendMessage message, List<string> eventChain)
        {
            if (settings.Rotate_Selected_Command_Type == "PB" && message.Channel + 1 == Tools.GetInt(settings.Rotate_CC_Channel))
            {
                TriggerQueue();
            }
            else if (settings.RotateWP_Selected_Command_Type == "PB" && message.Channel + 1 == Tools.GetInt(settings.RotateWP_CC_Channel))
            {
                TriggerQueue();
            }
            else if (settings.Press_Selected_Command_Type == "PB" && message.Channel + 1 == Tools.GetInt(settings.Press_CC_Channel))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Right_Selected_Command_Type == "PB" && message.Channel + 1 == Tools.GetInt(settings.Tap_Right_CC_Channel))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Left_Selected_Command_Type == "PB" && message.Channel + 1 == Tools.GetInt(settings.Tap_Left_CC_Channel))
            {
                TriggerQueue();
            }
            if (settings.VU_Selected_Display != "None" && settings.VU_Selected_Command_Type == "PB" &&
                message.Channel + 1 == Tools.GetInt(settings.VU_CC_Channel))
            {
                TrySendVuValueToCurveEditor(message.Value, is14Bit: true);
                TriggerQueueOrPushSmoothing(message.Value);
            }
        }
        private void TriggerQueueOrPushSmoothing(int value)
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.TRACE, $"Dial:TriggerQueueOrPushSmoothing [{Connection.ContextId} value={value} smoothing={settings.VU_Smoothing}]");

            // When PushVUInput returns true the value is taken by smoothing and the continuous
            // refresh repaints it; only a false return needs an immediate repaint.
            if (!dial_common.PushVUInput(value))
                TriggerQueue();
        }
        #endregion
        #region MIDI Port and Queue Handling
        private void PortChangedEvent(string port, bool isInput, bool portExists)
        {
            // Both ports are prepared again on any port change, input or output, before the
            // property inspector is told of it.
            PrepareMidiInPort();
            PrepareMidiOutPort();
            SendToPI();
        }
        private void TriggerQueue()
        {
            DoShow = true;
            QueueContinue.Set();
        }
        private void Queue_Processor(object token)
        {
            var ct = (CancellationToken)token;
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.TRACE, $"Dial:Queue_Processor2 [" + Connection.ContextId + " Thread start]");

            while (true)
            {
                try
                {
                    if (DoShow)
                    {
                        // Cleared before ShowValue so a TriggerQueue that arrives during the paint
                        // sets it again and is shown on the next pass, not lost.
                        DoShow = false;
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.TRACE, $"Dial:Queue_Processor2 [{Connection.ContextId} ShowValue {nameof(DoShow)}={DoShow}]");
                        ShowValue();
                    }

                    // 30 Hz while continuous refresh is needed, else 2 s idle refresh.
                    int waitMs = dial_common.NeedsContinuousRefresh() ? 33 : 2000;
                    // The cancellation token's handle sits next to QueueContinue so a stop request
                    // wakes the thread at once instead of after up to 2 s.
                    int signalled = WaitHandle.WaitAny(
                        new WaitHandle[] { ct.WaitHandle, QueueContinue },
                        TimeSpan.FromMilliseconds(waitMs));

                    // Checked before the timeout branch so a cancelled loop never sets DoShow and
                    // exits without one more repaint.
                    if (ct.IsCancellationRequested)
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.TRACE, $"Dial:Queue_Processor2 [" + Connection.ContextId + " Thread stop]");
                        break;
                    }
                    // 258 is the WAIT_TIMEOUT value WaitHandle.WaitAny returns when neither handle
                    // fires; an index 0 or 1 means cancellation or QueueContinue was signalled,
                    // and those paths repaint on their own.
                    if (signalled == 258 && dial_common.NeedsContinuousRefresh())
                    {
                        // WAIT_TIMEOUT while continuous refresh is needed — repaint.
                        DoShow = true;
                    }
                }
                catch (ThreadAbortException)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.TRACE, $"Dial:Queue_Processor2 [" + Connection.ContextId + " Thread stop (tex)]");
                    break;
                }
                catch (InvalidOperationException)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.TRACE, $"Dial:Queue_Processor2 [" + Connection.ContextId + " Thread stop (iex)]");
                    break;
                }
                catch (Exception wex)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"Dial:Queue_Processor2 [{Connection.ContextId} WaitAny.Exception: {wex}]");
                    break;
                }
            }
        }
        #endregion
        #region Send
        private bool SendCC(string channel, string control, int value, bool isNRPN)
        {
            if (midiConnection == null)
            {
                return false;
            }

            // isSending is cleared only after the send returns normally; if Send_* throws it stays
            // true.
            isSending = true;
            // Settings hold channels as 1 to 16, while the messages use 0 to 15; the receive
            // handlers add 1 back when comparing.
            var channelInt = Tools.GetInt(channel) - 1;
            var controlInt = Tools.GetInt(control);

            bool ok;
            if (isNRPN)
            {
                var nrpn = new NRPNMessage(Connection.ContextId, channelInt, controlInt,
                    Tools.LimitToIntRange(value, 0, 16383));
                ok = midiConnection.Send_NRPN(nrpn);
            }
            else
            {
                var cc = new ControlChangeMessage(Connection.ContextId, channelInt, controlInt,
                    Tools.LimitToIntRange(value, 0, 127));
                ok = midiConnection.Send_ControlChange(cc);
            }
            isSending = false;
            // Only a successful CC or NRPN send sets IgnoreUntil, 100 ms ahead; the other Send
            // methods leave it as it is.
            if (ok) IgnoreUntil = DateTime.Now.AddMilliseconds(100);
            return ok;
        }
        private void SendRepeatedCC(string channel, string control, int value, int ticks, string stepString, string curveType)
        {
            try
            {
                // Compared as text, so only the exact string "0" skips sending.
                if (stepString == "0") return;
                int step = Tools.GetInt(stepString);
                int min = 0;
                int max = 127;
                // Only the size of ticks sets the count; repeatSign is worked out but the send
                // loop never uses it.
                int repeatCount = Math.Abs(ticks);
                int repeatSign = Math.Sign(ticks);
                double repeat = 0;
                switch (curveType)
                {
                    case "Fixed":
                        repeat = step * repeatCount;
                        break;
                    case "Ultra":
                        // Linear ramp from step at 1 tick to max at 13 ticks, e.g. step 2, 7
                        // ticks: 2 + 6*125/12 = 64 with integer division.
                        repeat = step + ((repeatCount - 1) * (max - step) / (12));
                        break;
                    case "Variable":
                        double Var_step_base_squared = Math.Pow(repeatCount, 2);
                        // Quadratic ramp normalised so 1 tick gives step and 13 ticks give max,
                        // e.g. step 2, 7 ticks: 2 + 48*125/168 ≈ 37.7, which the loop runs as 38
                        // sends.
                        repeat = step + ((Var_step_base_squared - 1) * (max - step) / (Math.Pow(13, 2) - 1));
                        break;
                    case "Slow":
                        double Var_step_base_cubed = Math.Pow(repeatCount, 3);
                        // Cubic ramp with the same end points; it stays near step longer, e.g.
                        // step 2, 7 ticks: 2 + 342*125/2196 ≈ 21.5.
                        repeat = step + ((Var_step_base_cubed - 1) * (max - step) / (Math.Pow(13, 3) - 1));
                        break;
                    case "Fast":
                        double Var_step_base_sqare_root = Math.Pow(repeatCount, 1.5);
                        // Power 1.5 ramp with the same end points; it climbs sooner, e.g. step 2,
                        // 7 ticks ≈ 2 + 17.52*125/45.87 ≈ 49.7.
                        repeat = step + ((Var_step_base_sqare_root - 1) * (max - step) / (Math.Pow(13, 1.5) - 1));
                        break;
                }
                // A fractional repeat rounds up here because i < repeat; an unknown curveType
                // leaves repeat at 0 and sends nothing. Every send uses the same value, so the
                // count alone carries the speed.
                for (int i = 0; i < repeat; i++) { SendCC(channel, control, value, false); }
            }
            catch (Exception ex)
            {
                MyLogger.Log(TracingLevel.ERROR, $"Dial:SendRepeatedCC Exception: {ex}");
            }
        }
        private bool SendPB(string channel, int value)
        {
            if (midiConnection == null)
            {
                return false;
            }

            isSending = true;
            var channelInt = Tools.GetInt(channel) - 1;
            var pitchBendMessage = new PitchBendMessage(Connection.ContextId, channelInt, value);
            var ok = midiConnection.Send_PitchBend(pitchBendMessage);
            isSending = false;

            return ok;
        }
        private bool SendCP(string channel, int value)
        {
            if (midiConnection == null)
            {
                return false;
            }

            isSending = true;
            var channelInt = Tools.GetInt(channel) - 1;
            var channelPressureMessage = new ChannelPressureMessage(Connection.ContextId, channelInt, value);
            var ok = midiConnection.Send_ChannelPressure(channelPressureMessage);
            isSending = false;

            return ok;
        }
        private bool SendPC(string channel, int program)
        {
            if (midiConnection == null)
            {
                return false;
            }

            isSending = true;
            var channelInt = Tools.GetInt(channel) - 1;
            var programChangeMessage = new ProgramChangeMessage(Connection.ContextId, channelInt, program);
            var ok = midiConnection.Send_ProgramChange(programChangeMessage);
            isSending = false;

            return ok;
        }
        private bool SendPC(string channel, string program)
        {
            if (midiConnection == null)
            {
                return false;
            }

            isSending = true;
            var channelInt = Tools.GetInt(channel) - 1;
            var programChangeMessage = new ProgramChangeMessage(Connection.ContextId, channelInt, Tools.GetInt(program));
            var ok = midiConnection.Send_ProgramChange(programChangeMessage);
            isSending = false;

            return ok;
        }
        private bool SendNoteOn(string channel, string key, int velocity)
        {
            if (midiConnection == null)
            {
                return false;
            }

            isSending = true;
            var channelInt = Tools.GetInt(channel) - 1;
            var noteOnMessage = new NoteOnMessage(Connection.ContextId, channelInt, Tools.GetInt(key), velocity);
            var ok = midiConnection.Send_NoteOn(noteOnMessage);
            isSending = false;

            return ok;
        }
        private bool SendNoteOff(string channel, string key, int velocity)
        {
            if (midiConnection == null)
            {
                return false;
            }

            isSending = true;
            var channelInt = Tools.GetInt(channel) - 1;
            var noteOffMessage = new NoteOffMessage(Connection.ContextId, channelInt, Tools.GetInt(key), velocity);
            var ok = midiConnection.Send_NoteOff(noteOffMessage);
            isSending = false;

            return ok;
        }
        #endregion
        #region Public methods
        public override void DialDown(DialPayload payload)
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.TRACE, $"Dial:DialDown [" + Connection?.ContextId + "]");
            // Cleared on press so that DialUp can tell a plain press from a press held during
            // rotation.
            isRotated = false;
        }
        public override void DialUp(DialPayload payload)
        {
            try
            {
                // Setting this property also passes the new state to dial_common.
                isPressed = false;
                if (!isRotated) {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.TRACE, $"Dial:DialUp [" + Connection?.ContextId + " NOT isRotated]");
                    DoPress();
                } else {
                    // Recorded only on a release after rotating; a plain press goes straight to
                    // DoPress.
                    PressReleaseTime = DateTime.Now;
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.TRACE, $"Dial:DialUp [" + Connection?.ContextId + " isRotated]");
                    if (dial_common.IsSectionActive("Rotate"))
                    {
                        // A new token source and thread are made on each rotated release, and the
                        // old ones are overwritten without being cancelled here.
                        RotateThreadToken = new CancellationTokenSource();
                        RotateThread = new Thread(RotateHandler);
                        RotateThread.Start(RotateThreadToken.Token);
                    }
                    isRotated = false;
                }
            }
            catch (Exception ex)
            {
                MyLogger.Log(TracingLevel.ERROR, $"Dial:DialUp [{Connection.ContextId}:Exception:{ex}]");
            }
        }
        private void DoPress() {
            string key = "Press";
            DoTapAndPress(key);
        }
        private void DoTapLeft()
        {
            // "Same" sends the Press settings for a tap instead of the tap's own.
            string key = settings.Tap_Left_Selected_Command_Type == "Same" ? "Press" : "Tap_Left";
            DoTapAndPress(key);
        }
        private void DoTapRight() {
            string key = settings.Tap_Right_Selected_Command_Type == "Same" ? "Press" : "Tap_Right";
            DoTapAndPress(key);
        }
        #endregion
    }
}
