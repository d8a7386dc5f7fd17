using BarRaider.SdTools;
using Midi;
using Midi.Messages;
using SkiaSharp;
using StreamDeckLogger;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Numerics;
using System.Threading;
using Throttler;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Class for a Cycle button.
    /// </summary>
    internal class Button_Common_Cycle : Button_Common_Base
    {
        #region Private Members

        private Thread CycleThread = null;
        private Thread CycleGlideThread = null;
        private bool CycleHandled = false;
        private CancellationTokenSource cycleThreadToken;
        private CancellationTokenSource cycleGlideThreadToken;
        private bool IsSending = false;
        private DateTime PressedTime = DateTime.MinValue;
        private DateTime CycleDirectionChangeTime;
        private int CyclePosition;
        private int CycleGlideEnd = 0;
        private int CycleGlideTime = 0;
        private object CycleGlideLock = new object();
        private string shownImage = null;
        private StepEntry CurrentCycleStep = null;
        private StepEntry NextCycleStep = null;

        #endregion

        #region Constructors
        public Button_Common_Cycle(string tag, PluginSettings_GenericMidi _settings, ISDConnection connection, bool isInMultiAction, int row, int column,
                     ImageThrottler _imageThrottler, TitleThrottler _titleThrottler, StateThrottler _stateThrottler, Midi.Connection _midiConnection)
        {
            settings = _settings;
            IsInMultiAction = isInMultiAction;
            Connection = connection;
            Row = row;
            Column = column;
            imageThrottler = _imageThrottler;
            titleThrottler = _titleThrottler;
            stateThrottler = _stateThrottler;
            Tag = tag;

            midiConnection = _midiConnection;


            ButtonPosition = IsInMultiAction ? "IsInMultiAction" : $"Row:{Row}, Column:{Column}";

            TranslationController.AttachToTranslationFile(Connection.ContextId, settings.CycleFilePath, null);

            Init();
        }

        public void NeighborsChanged(int row, int column, FaderButtonItem item, bool calledInDispose)
        {
        }

        #endregion

        internal override void MessageSentEvent(IMessage message)
        {
            if (!ShouldICare(message))
                return;

            // A message another key sent on this command stops any running glide before the
            // display is synced to the sent value; this key's own sends raise no sent event.
            StopCycleGlide();

            var cycleTranslationFile = TranslationController.GetTranslationFile(settings.CycleFilePath);

            if (cycleTranslationFile == null)
                return;

            // A value with no matching step only moves the position when glide is enabled, because
            // intermediate glide values are valid positions. Otherwise the last shown step stays.
            var ret = cycleTranslationFile.Steps.GetClosestStepOnReceive(message.Value);
            if (ret != null)
            {
                CurrentCycleStep = ret;
                CyclePosition = CurrentCycleStep.MidiValue;
                ShowValue();
            }
            else
            {
                if (cycleTranslationFile.Steps.IsGlideEnabled)
                {
                    CyclePosition = message.Value;
                    ShowValue();
                }
            }
        }

        internal override void MessageReceivedEvent(IMessage message)
        {
            if (!ShouldICare(message))
                return;

            var cycleTranslationFile = TranslationController.GetTranslationFile(settings.CycleFilePath);

            if (cycleTranslationFile == null)
                return;

            var ret = cycleTranslationFile.Steps.GetClosestStepOnReceive(message.Value);
            if (ret != null)
            {
                CurrentCycleStep = ret;
                CyclePosition = CurrentCycleStep.MidiValue;
                ShowValue();
            }
            else
            {
                if (cycleTranslationFile.Steps.IsGlideEnabled)
                {
                    CyclePosition = message.Value;
                    ShowValue();
                }
            }
        }

        public override bool KeyPressed(KeyPayload payload)
        {
            switch (settings.SelectedCycleManualSwitch)
            {
                case "Press":

                    // A second press within the switch time counts as a double press and reverses
                    // direction. The guard on CycleDirectionChangeTime allows at most one reversal
                    // per switch window, so a rapid triple press does not flip direction back.
                    if (DateTime.Now - PressedTime < CycleDirectionChangePressTimespan)
                    {

                        if (DateTime.Now - CycleDirectionChangeTime > CycleDirectionChangePressTimespan)
                        {
                            var message = settings.currentcycleDirectionIsUp ? "Up" : "Down";
                            settings.currentcycleDirectionIsUp = !settings.currentcycleDirectionIsUp;
                            CycleDirectionChangeTime = DateTime.Now;
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Cycle:KeyPressed [{Connection.ContextId} {LogSpec()}, Changing Cycle direction to {message}]");
                        }
                    }
                    // A press during a running glide only cancels that glide. A new step is sent
                    // only when no glide was active.
                    if (!StopCycleGlide())
                        SendCycleStep();
                    PressedTime = DateTime.Now;
                    break;

                case "Hold":
                    SetState(OffValue);
                    CycleHandled = false;
                    // Inside a multi action there is no hold timer, so the step is sent on
                    // release.
                    if (!payload.IsInMultiAction)
                    {
                        cycleThreadToken = new CancellationTokenSource();
                        CycleThread = new(HandleCycleDelay);
                        CycleThread.Start(cycleThreadToken.Token);
                    }
                    break;

                case "Never":
                    if (!StopCycleGlide())
                        SendCycleStep();
                    break;
            }
            return true;
        }

        /// <summary>
        /// Moves this button's subscription from the old cycle file to the new one.
        /// </summary>
        public void UpdateCycleFile(string oldFile, string newFile)
        {
            TranslationController.DetachFromTranslationFile(Connection.ContextId, oldFile, null);
            TranslationController.AttachToTranslationFile(Connection.ContextId, newFile, null);
        }

        public override void KeyReleased(KeyPayload payload)
        {
            if (settings.SelectedCycleManualSwitch == "Hold")
            {
                DisposeCycleThreadToken();
                // CycleHandled is set by the hold timer, so a short press sends a step on release,
                // while a long hold has already reversed direction and sent.
                if (!CycleHandled)
                {
                    SendCycleStep();
                    IsSending = false;
                }
            }
        }

        private void DisposeCycleThreadToken()
        {
            try
            {
                cycleThreadToken?.Cancel();
                cycleThreadToken?.Dispose();
            }
            catch
            {
            }
        }

        private void DisposeCycleGlideThreadToken()
        {
            try
            {
                cycleGlideThreadToken?.Cancel();
                cycleGlideThreadToken?.Dispose();
                // The field is cleared so StopCycleGlide can tell whether a glide is still
                // running.
                cycleGlideThreadToken = null;
            }
            catch
            {
            }
        }
        private void HandleCycleGlide(object token)
        {
            var translation = TranslationController.GetTranslationFile(settings.CycleFilePath);

            var direction = settings.currentcycleDirectionIsUp;
            try
            {
                var tk = (CancellationToken)token;

                var max = MaxValue(settings.SelectedMidiCommand);
                var stepsize = max;
                var delay = GetGlideDelayAndStepsize(CycleGlideTime, CyclePosition, CycleGlideEnd, out int calculatedStepsize);
                // The sign of the step follows the side of CycleGlideEnd that CyclePosition starts
                // on, so the loop below only ever moves toward the end value.
                if (CyclePosition > CycleGlideEnd)
                    stepsize = -calculatedStepsize;
                else
                    stepsize = calculatedStepsize;

                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Cycle:HandleCycleFade [{Connection.ContextId} {LogSpec()} CycleGlideTime({CycleGlideTime}) stepTime({delay}) stepSize({stepsize})]");

                // The loop count is bounded by the command's maximum value as a safety limit. The
                // glide normally ends earlier through breakOut, when the position reaches or
                // passes CycleGlideEnd.
                for (int i = 0; i < max; i++)
                {
                    IsSending = true;
                    bool breakOut = false;
                    CyclePosition += stepsize;
                    if ((CyclePosition == CycleGlideEnd))
                    {
                        breakOut = true;
                    }

                    // A stepsize larger than 1 can pass the end value, so the position is clamped
                    // to CycleGlideEnd and the last message sends exactly that value.
                    if ((stepsize > 0) && (CyclePosition > CycleGlideEnd))
                    {
                        CyclePosition = CycleGlideEnd;
                        breakOut = true;
                    }
                    if ((stepsize < 0) && (CyclePosition < CycleGlideEnd))
                    {
                        CyclePosition = CycleGlideEnd;
                        breakOut = true;
                    }

                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Cycle:HandleCycleFade [{Connection.ContextId} {LogSpec()} Value({CyclePosition.ToString()})]");

                    if (!Send(CyclePosition, true))
                    {
                        Connection?.ShowAlert();
                    }

                    if (breakOut)
                    {
                        IsSending = false;
                        // Once the glide ends, the step is resolved from the final position.
                        // Bouncing only flips direction when that step is the first or last
                        // sendable entry.
                        CurrentCycleStep = translation.Steps.GetStep(CyclePosition);

                        if (translation.Steps.IsLastSendEntry(CurrentCycleStep.MidiValue) || translation.Steps.IsFirstSendEntry(CurrentCycleStep.MidiValue))
                        {
                            if (settings.EndBehaviorBounce)
                                settings.currentcycleDirectionIsUp = !settings.currentcycleDirectionIsUp;
                        }
                        ShowValue();
                        this.DisposeCycleGlideThreadToken();
                        return;
                    }
                    if (CurrentCycleStep.DisplayOnSend)
                    {
                        ShowValue();
                    }
                    IsSending = false;
                    // The wait doubles as the cancellation point. Cancelling the token wakes it at
                    // once, and the check below stops the glide without sending again.
                    WaitHandle.WaitAny(new WaitHandle[] { tk.WaitHandle }, TimeSpan.FromMilliseconds(delay));
                    if (tk.IsCancellationRequested)
                        return;
                }
            }
            catch
            {
                if (settings.EndBehaviorLoop)
                    settings.currentcycleDirectionIsUp = direction;

                if (IsSending)
                    ShowValue();
                IsSending = false;
            }
            this.DisposeCycleGlideThreadToken();
        }

        private TimeSpan CycleDirectionChangePressTimespan
        {
            get
            {
                // If the configured text is missing or not a number, 700 ms is used.
                if (int.TryParse(settings.CycleManualSwitchTime, out int t))
                    return TimeSpan.FromMilliseconds(t);
                else
                    return TimeSpan.FromMilliseconds(700);
            }
        }

        /// <summary>
        /// Returns the per-step delay in milliseconds and, through stepsize, how many MIDI values
        /// to move per step. The delay is raised to at least 50 ms by widening the step. For
        /// example, 1000 ms over a distance of 100 gives 10 ms per value, so stepsize becomes 5 and
        /// the delay 50 ms.
        /// </summary>
        private int GetGlideDelayAndStepsize(int totalMoveTime, int fromvalue, int tovalue, out int stepsize)
        {
            // When fromvalue equals tovalue this divides by zero and gives infinity, so the loop
            // below exits at once with stepsize 1.
            var normalSteptime = System.Convert.ToDouble(totalMoveTime) / System.Convert.ToDouble(Math.Abs(fromvalue - tovalue));

            var actualSteptime = normalSteptime;
            stepsize = 1;
            while (actualSteptime < 50 && stepsize < Math.Abs(fromvalue - tovalue))
            {
                stepsize += 1;
                actualSteptime = normalSteptime * stepsize;
            }

            return System.Convert.ToInt32(actualSteptime);
        }

        private void HandleCycleDelay(object token)
        {
            try
            {
                var tk = (CancellationToken)token;

                // Waits the switch time unless the key is released first. Release cancels the
                // token, so only a hold that lasts the full time reverses direction and sends.
                WaitHandle.WaitAny(new WaitHandle[] { tk.WaitHandle }, CycleDirectionChangePressTimespan);
                if (tk.IsCancellationRequested)
                    return;

                CycleHandled = true;
                settings.currentcycleDirectionIsUp = !settings.currentcycleDirectionIsUp;

                IsSending = true;
                SendCycleStep();
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Button_C_Cycle:HandleCycleDelay [{Connection.ContextId} {LogSpec()} Exception:{ex}]");
            }

            IsSending = false;
        }

        /// <summary>
        /// Returns true when a glide was running and has now been cancelled.
        /// </summary>
        private bool StopCycleGlide()
        {
            if (cycleGlideThreadToken != null)
            {
                DisposeCycleGlideThreadToken();
                return true;
            }
            return false;
        }

        private void Init()
        {
            var translation = TranslationController.GetTranslationFile(settings.CycleFilePath);

            var midiState = this.midiConnection?.GetState(GetBaseMessage(settings.SelectedMidiCommand), 0, MaxValue(settings.SelectedMidiCommand));
            var currentMidiValue = midiState?.Message.Value ?? 0;


            if (translation?.Steps != null)
            {
                // On creation, the shown step is picked from the stored MIDI state, or from 0 when
                // there is none, rounded toward the current direction.
                CurrentCycleStep = settings.currentcycleDirectionIsUp ? translation.Steps.GetClosestStepOnOrAbove(currentMidiValue) : translation.Steps.GetClosestStepOnOrBelow(currentMidiValue);
                CyclePosition = CurrentCycleStep?.MidiValue ?? 0;
                this.ShowValue();
            }
        }

        private void SendCycleStep()
        {
            var translation = TranslationController.GetTranslationFile(settings.CycleFilePath);
            var state = midiConnection?.GetState(GetBaseMessage(settings.SelectedMidiCommand), 0, MaxValue(settings.SelectedMidiCommand));
            var currentMidiValue = state?.Message.Value ?? 0;

            if (translation?.Steps != null)
            {
                // The starting step is snapped from the live MIDI state in the current direction,
                // so an external change is taken into account before the next step is chosen.
                CurrentCycleStep = settings.currentcycleDirectionIsUp ? translation.Steps.GetClosestStepOnOrAbove(currentMidiValue) : translation.Steps.GetClosestStepOnOrBelow(currentMidiValue);
                var nextStep = translation.Steps.GetNextStepToSend(CurrentCycleStep, settings.currentcycleDirectionIsUp, settings.EndBehaviorLoop,
                    settings.EndBehaviorStop, settings.EndBehaviorBounce, currentMidiValue, out bool newDirection);

                if (nextStep != null)
                {
                    // A value above 127 cannot be sent on a 7-bit command, so the step is refused
                    // with an alert rather than truncated.
                    if (nextStep.MidiValue > 127 && !IsHighRange(settings.SelectedMidiCommand))
                    {
                        var midiCommandDesc = settings.SelectedMidiCommand switch
                        {
                            "CC" => "ControlChange",
                            "CC2" => "dual byte Control Change",
                            "NRPN" => "NRPN",
                            "Note" => "Note",
                            "PB" => "Pitch Bend",
                            "CP" => "Channel Pressure",
                            "PC" => "PC",
                            _ => "selected"
                        };
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"Button_C_Cycle:SendCycleStep [{Connection.ContextId} The cycle file {Path.GetFileName(translation.File.Filename)} defines a midi value higher than 127, which cannot be used with {midiCommandDesc} commands.]");
                        Connection?.ShowAlert();
                        return;
                    }

                    var glideTime = settings.currentcycleDirectionIsUp ? CurrentCycleStep?.GlideUpTime : CurrentCycleStep?.GlideDownTime;
                    var currentMidiValue_127 = IsHighRange(settings.SelectedMidiCommand) ? CurrentCycleStep?.MidiValue ?? 0 : Tools.LimitTo127Range(CurrentCycleStep?.MidiValue ?? 0);


                    if ((glideTime ?? 0) > 0)
                    {
                        NextCycleStep = nextStep;
                        var nexMidiValue_127 = IsHighRange(settings.SelectedMidiCommand) ? NextCycleStep.MidiValue : Tools.LimitTo127Range(NextCycleStep.MidiValue);

                        double total = Math.Abs(currentMidiValue_127 - nexMidiValue_127);
                        // part is measured from the live MIDI value rather than the snapped step
                        // value, so a glide that starts between steps gets only the matching share
                        // of the configured glide time.
                        double part = Math.Abs(currentMidiValue - nexMidiValue_127);

                        // The glide restarts from the current step value, not from the live MIDI
                        // value.
                        this.CyclePosition = currentMidiValue_127;
                        // For example, with the current step at 0, the next step at 100, the live
                        // value at 50 and a glide time of 2000, the glide gets 1000 ms.
                        this.CycleGlideTime = Convert.ToInt32((part / total) * glideTime.Value);
                        this.CycleGlideEnd = nexMidiValue_127;

                        cycleGlideThreadToken = new CancellationTokenSource();
                        CycleGlideThread = new(HandleCycleGlide);
                        CycleGlideThread.Start(cycleGlideThreadToken.Token);
                    }
                    else
                    {
                        CurrentCycleStep = nextStep;
                        currentMidiValue_127 = IsHighRange(settings.SelectedMidiCommand) ? CurrentCycleStep.MidiValue : Tools.LimitTo127Range(CurrentCycleStep.MidiValue);

                        // The direction returned by the step lookup is applied only on an
                        // immediate send. On a glide, a bounce is applied by HandleCycleGlide when
                        // it reaches an end.
                        settings.currentcycleDirectionIsUp = newDirection;

                        var ret = this.Send(currentMidiValue_127, true);
                        if (ret)
                        {
                            this.CyclePosition = currentMidiValue_127;
                            if (CurrentCycleStep.DisplayOnSend)
                            {
                                this.ShowValue();
                            }
                        }
                        else
                        {
                            Connection?.ShowAlert();
                        }
                    }
                }
            }
        }


        public override void ShowValue(bool forceDisplay = false, bool calledInConstructor = false)
        {
            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Cycle:ShowValue [{Connection.ContextId} {LogSpec()} {CurrentCycleStep}]");

            titleThrottler.SetTitle(CurrentCycleStep?.DisplayValue);

            // The image is only refreshed when the step defines one. Otherwise the title changes
            // and the previous image stays.
            if (CurrentCycleStep?.HasImage ?? false)
            {
                var translation = TranslationController.GetTranslationFile(settings.CycleFilePath);
                using (var image = ImageController.GetCycleImage(this.Connection.ContextId, ButtonPosition,
                    CurrentCycleStep.Image, translation.Steps.DirectionUpImage, translation.Steps.DirectionDownImage, settings.currentcycleDirectionIsUp))
                {
                    imageThrottler.SetImage(image);
                }
            }
        }

        private string LogSpec() => $"OutPort({midiConnection?.MidiOut}) InPort({midiConnection?.MidiIn}) )";

        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Dispose managed state (managed objects)
                    DisposeCycleThreadToken();
                    DisposeCycleGlideThreadToken();
                    TranslationController.DetachFromTranslationFile(Connection.ContextId, settings.CycleFilePath, null);
                }
                disposedValue = true;
            }
        }
    }
}
