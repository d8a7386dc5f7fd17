using System;
using System.Threading.Tasks;
using System.Threading;
using BarRaider.SdTools;
using BarRaider.SdTools.Wrappers;
using Midi;
using Newtonsoft.Json;

namespace StreamDeck_Midi
{
    public partial class PluginActionMCU : BarRaider.SdTools.KeypadBase
    {

        /// <summary>
        /// Records the modifier state before the press so that release can tell whether this key
        /// switched it on.
        /// </summary>
        private bool HandleModifierAtKeyPress(string port = "")
        {
            MCUSwitch mods = midiConnection.Get_Switch(SelectedCommand.ModifierID.Value);
            this.ModifierOriginalState = mods?.IsOn;

            // A missing switch returns true, so the caller raises no alert for it.
            if (mods == null) return true; // something went wrong, abort mission

            // The modifier is already on, so nothing is sent, and release will leave it on.
            if (mods.IsOn) return true; // has already run, moving on, nothing to do here, carry on

            return midiConnection.Send_Switch((int)mods.ID, true);
        }
        /// <summary>
        /// Only switches the modifier off when its state differs from the one recorded at press, so
        /// a modifier that was already on stays on.
        /// </summary>
        private bool HandleModifierAtKeyrelease(string port = "")
        {
            MCUSwitch mods = midiConnection.Get_Switch(SelectedCommand.ModifierID.Value);

            if (mods == null) return true; // something went wrong, abort mission

            if (mods.IsOn == ModifierOriginalState) return true; // was already running, move on, nothing to do here, only turn off if we turned it on

            return midiConnection.Send_Switch((int)mods.ID, false);
        }


        public override void KeyReleased(KeyPayload payload)
        {
            // State 1 from the payload is stored as true.
            this.CurrentState = payload.State == 1;

            // While construction is still running, the release only raises the alert and resets
            // the pressed flag, with no MIDI sent.
            if (ConstructorRunning)
            {
                // abort only show alert of invalid command
                try
                {
                    Connection.ShowAlert();
                }
                catch { }
                KeyIsPressed = false;
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                {
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"MCU:KeyReleased [{Connection.ContextId} {LogSpec()} Payload state:{payload.State.ToString()}]");
                }


                // Both movement tokens are disposed before the null and track checks, so a running
                // movement always stops on release, even when those checks return early.
                DisposeVpotThreadToken();
                DisposeFaderThreadToken();

                if (SelectedCommand == null) return;
                // Selected-track commands need a selected track, except the two select plus and
                // minus commands, which are exempt.
                if (
                    ( // if this is for selected track
                        SelectedCommand?.IsForSelectedTrack == true
                        && (SelectedCommand?.ID != "Ch.SelectedSelPlus")
                        && (SelectedCommand?.ID != "Ch.SelectedSelMinus")
                    )
                    // and we don't have a selected track
                    && (SelectedChannelController.Instance.SelectedTrack.HasValue == false)
                    )
                {
                    return; // abort
                }


                if (SelectedCommand.ButtonType == MCUButtonCommand.eButtonType.Hold) KeyReleased_Hold(payload);
                else if (SelectedCommand.ButtonType == MCUButtonCommand.eButtonType.Fader) KeyReleased_Fader(payload);
                else if (SelectedCommand.ButtonType == MCUButtonCommand.eButtonType.Rotary) KeyReleased_Vpot(payload);
                KeyIsPressed = false;
            }
        }

        private void KeyReleased_Vpot(KeyPayload payload)
        {
            DisposeVpotThreadToken();
        }
        private void KeyReleased_Fader(KeyPayload payload)
        {
            // Ends fader touch with a touch-off switch sent on the sub-item reference.
            if (settings.sendFaderTouch)
            {
                bool res = true;
                if (settings.sendFaderTouch)
                {
                    // send touch off
                    res = midiConnection.Send_Switch(SelectedCommand.SubItemReference, false);
                }
                if (!res)
                {
                    Connection?.ShowAlert();
                }
            }
        }

        private void HandleFader(object token)
        {
            try
            {
                // The thread argument must be a CancellationToken, or the cast throws into the
                // general catch below.
                CancellationToken cancelToken = (CancellationToken)token;

                int totalMoveTime = GetFaderTotalMoveTime();

                int delay, stepSize;
                // Example at fader speed 100: the move time is 250 ms over 16383 values, about
                // 0.0153 ms per value, so the step grows until the per-step delay reaches the
                // minimum MIDI step time.
                delay = GetDelayAndStepsize(totalMoveTime, 16383, out stepSize);

                if (settings.faderDirectionDown)
                {
                    stepSize = -stepSize;
                }

                // Caps the loop at a full travel plus 10 spare steps. For example, a step of 656
                // gives 24 + 10 = 34 iterations.
                int totalSteps = (int)Math.Abs((double)16383 / stepSize) + 10; // +10 just in case it gets stuck due to rounding errors
                for (int i = 0; i < totalSteps; i++)
                {
                    IsSending = true;

                    // The current fader value is read on every step, so the movement continues
                    // from wherever the fader really is.
                    MCUFader fader = midiConnection.Get_Fader(SelectedCommand.SendID);

                    // Clamped to the 14-bit fader range 0..16383, so at either end the same value
                    // is sent again until the loop ends.
                    int newValue = Tools.LimitToIntRange(fader.Value + stepSize, 0, 16383);

                    if (StreamDeckLogger.MyLogger.ShouldILog) 
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"MCU:HandleFader [{Connection.ContextId} {LogSpec()} value({newValue}) stepSize({stepSize}) delay({delay})]");

                    bool res = midiConnection.Send_Fader(SelectedCommand.SendID, newValue);

                    if (!res)
                    {
                        Connection?.ShowAlert();
                    }

                    IsSending = false;

                    // The wait ends early when cancellation is signalled, so a release stops the
                    // movement without waiting out the delay.
                    WaitHandle.WaitAny(new WaitHandle[] { cancelToken.WaitHandle }, TimeSpan.FromMilliseconds(delay));
                    if (cancelToken.IsCancellationRequested)
                    {
                        // Task requested to halt execution
                        // Halt it by exiting the method
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"MCU:HandleFader [{Connection.ContextId} {LogSpec()} Cancel requested]");
                        return;
                    }

                }
            }
            catch (ObjectDisposedException)
            {
                // NOP, just abort
            }
            catch (Exception ex)
            {

                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"MCU:HandleFader [{Connection.ContextId} {LogSpec()} Exception:{ex}]");
                // IsSending is still true only when the exception came mid-send, and in that case
                // the value display is refreshed.
                if (IsSending) ShowValue(false, 127);
            }
            finally
            {
                IsSending = false;
            }
        }
        /// <summary>
        /// With a fixed 10 ms floor, a 250 ms move gives a cycle of about 0.01526 ms, so the step
        /// becomes 656 and the delay 10 ms.
        /// </summary>
        private int GetFaderDelayAndStepsize(int totalMoveTime, out int stepsize)
        {
            int loopCnt = 16383;
            double cycleTime = (Convert.ToDouble(totalMoveTime) / Convert.ToDouble(loopCnt));
            double delay = cycleTime;
            stepsize = 1;
            while (delay < 10)
            {
                stepsize += 1;
                delay = cycleTime * stepsize;
            }
            return Convert.ToInt32(delay);
        }

        private int GetDelayAndStepsize(int totalMoveTime, int maxvalue, out int stepsize)
        {
            // Step time for a single unit. The step size is raised until each step takes at least
            // UserSettings.MinMidiStepTime.
            double rawStepTime = (Convert.ToDouble(totalMoveTime) / Convert.ToDouble(maxvalue));
            double delay = rawStepTime;
            stepsize = 1;
            while (delay < UserSettings.MinMidiStepTime)
            {
                stepsize += 1;
                delay = rawStepTime * stepsize;
            }

            return Convert.ToInt32(delay);
        }

        private int GetFaderTotalMoveTime()
        {
            // Speed is inverted, so 100 is the fastest. faderSpeed 100 gives 250 ms, and
            // faderSpeed 0 gives 250 + 8500 + 1250 = 10000 ms.
            int speed = 100 - settings.faderSpeed;
            int totalMoveTime = 250 + Convert.ToInt32(0.85 * speed * speed) + Convert.ToInt32(12.5 * speed);
            return totalMoveTime;
        }

        private void HandleVpot(object token)
        {
            try
            {
                CancellationToken cancelToken = (CancellationToken)token;

                // When the V-Pot is not found, nothing is sent and the method simply ends.
                MCUVPot vpot = midiConnection.Get_Vpot(SelectedCommand.ItemReference);

                int totalMoveTime = GetRotaryTotalMoveTime();

                int delay, stepSize;
                delay = GetDelayAndStepsize(totalMoveTime, 127, out stepSize);

                if (vpot != null)
                {

                    // If Pan - Be clever
                    if (vpot.Track == 9)
                    {
                        totalMoveTime *= 5;
                        // The delay runs from 10 ms at rotarySpeed 100 to 110 ms at rotarySpeed 0,
                        // with one tick sent per cycle.
                        delay = 100 - settings.rotarySpeed + 10; // higher numbers gets lost in the MIDI jungle
                        stepSize = 1;

                        // This loop only ends through cancellation or an exception, so the general
                        // loop below is never reached for track 9.
                        while (true)
                        {
                            IsSending = true;

                            // Tracks the pot position locally, clamped to the 127 range, for
                            // ShowValue.
                            potPosition = Tools.LimitTo127Range(potPosition + (settings.currentVpotDirectionIsCW ? 1 : -1));

                            if (StreamDeckLogger.MyLogger.ShouldILog)  
                                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"MCU:HandleRotary [{Connection?.ContextId} {LogSpec()} stepSize({stepSize}) delay({delay})]");

                            bool res = midiConnection.Send_Vpot(vpot.Track, settings.currentVpotDirectionIsCW, stepSize);
                            if (!res)
                            {
                                Connection?.ShowAlert();
                            }
                            ShowValue(false, 127);
                            IsSending = false;

                            WaitHandle.WaitAny(new WaitHandle[] { cancelToken.WaitHandle }, TimeSpan.FromMilliseconds(delay));

                            if (cancelToken.IsCancellationRequested)
                            {
                                // Task requested to halt execution
                                // Halt it by exiting the method
                                return;
                            }
                        }
                    }




                    while (true)
                    {
                        IsSending = true;

                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"MCU:HandleRotary [{Connection?.ContextId} {LogSpec()} stepSize({stepSize}) delay({delay})]");

                        bool res = midiConnection.Send_Vpot(vpot.Track, settings.currentVpotDirectionIsCW, stepSize);
                        if (!res)
                        {
                            Connection?.ShowAlert();
                        }

                        IsSending = false;

                        WaitHandle.WaitAny(new WaitHandle[] { cancelToken.WaitHandle }, TimeSpan.FromMilliseconds(delay));

                        if (cancelToken.IsCancellationRequested)
                        {
                            // Task requested to halt execution
                            // Halt it by exiting the method
                            return;
                        }
                    }

                }
            }
            catch (ObjectDisposedException)
            {
                // NOP, just abort
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"MCU:HandleVpot [{Connection?.ContextId} {LogSpec()} Exception:{ex}]");
                if (IsSending) ShowValue(false, 127);
            }
            finally
            {
                IsSending = false;
            }
        }

        /// <summary>
        /// Uses the same curve as the fader, driven by rotarySpeed: 100 gives 250 ms and 0 gives
        /// 10000 ms.
        /// </summary>
        private int GetRotaryTotalMoveTime()
        {
            int speed = 100 - settings.rotarySpeed;
            int totalMoveTime = 250 + Convert.ToInt32(0.85 * speed * speed) + Convert.ToInt32(12.5 * speed);
            return totalMoveTime;
        }
    }
}
