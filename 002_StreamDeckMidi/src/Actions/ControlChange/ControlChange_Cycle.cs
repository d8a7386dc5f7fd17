using BarRaider.SdTools;
using Midi;
using Midi.Messages;
using SkiaSharp;
using StreamDeckLogger;
using Throttler;
using static StreamDeck_Midi.Tools;
using Tools = StreamDeck_Midi.Tools;

// The string constant for parameter argument "messages" is duplicated in this code. Replace with a declared constant.
#pragma warning disable S1192 

namespace StreamDeck_Midi.Actions.ControlChange
{
    /// <summary>
    /// Button that steps a control through the steps of a translation file, with optional glide,
    /// bounce or loop.
    /// </summary>
    internal class ControlChange_Cycle : IDisposable
    {
        #region Private Members

        private SDConnection Connection;
        private PluginActionControlChange.PluginSettings settings;

        private bool IsInMultiAction;
        private int Row;
        private int Column;
        private string position;
        private ImageThrottler imageThrottler = null;
        private TitleThrottler titleThrottler = null;
        private StateThrottler stateThrottler = null;
        private Connection midiConnection;

        private DateTime PressedTime = DateTime.MinValue;
        private CancellationTokenSource cycleThreadToken = null;
        private CancellationTokenSource cycleGlideThreadToken = null;
        private Thread CycleThread = null;
        private Thread CycleGlideThread = null;
        private bool CycleHandled = false;
        private bool IsSending = false;
        private DateTime CycleDirectionChangeTime = DateTime.Now;
        private int? cyclePosition = null;
        private int CycleGlideEnd = 0;
        private int CycleGlideTime = 0;
        readonly object CycleGlideLock = new object();
        private string shownImage = null;

        StepEntry NextCycleStep = null;

        /// <summary>
        /// Reads the last known state of the control from the MIDI connection, or 0 without a
        /// connection.
        /// </summary>
        private int CurrentValue
        {
            get
            {
                if (midiConnection != null)
                {
                    if (isNRPN)
                        return midiConnection.GetState_NRPN(Channel, Control);
                    else
                        return midiConnection.GetState_ControlChange(Channel, Control);
                }
                else
                    return 0;
            }
        }

        private bool isNRPN { get { return settings.selectedMidiCommand == "NRPN"; } }

        /// <summary>
        /// Unparsable channel text falls back to channel 1.
        /// </summary>
        private int Channel
        {
            get
            {
                if (int.TryParse(settings.selectedMidiChannel, out int iChannel))
                    return iChannel;
                else
                    return 1;
            }
        }

        private int iOnValue
        {
            get
            {
                if (int.TryParse(settings.onvalue, out int iValue))
                {
                    return iValue;
                }
                return 127;
            }
        }
        private int iOffValue
        {
            get
            {
                if (int.TryParse(settings.offvalue, out int iValue))
                    return iValue;
                else
                    return 0;
            }
        }
        /// <summary>
        /// For plain CC the command text may carry a suffix after '.', e.g. "7.Volume" gives
        /// control 7; an unparsable value gives -1.
        /// </summary>
        private int Control
        {
            get
            {
                if (isNRPN)
                {
                    if (int.TryParse(settings.NRPNParameter, out int iValue))
                        return iValue;
                    else
                        return -1;
                }
                else
                {
                    string MidiCommand = settings.selectedMidiCommand;
                    var Index = MidiCommand.IndexOf('.');
                    if (Index > -1) MidiCommand = MidiCommand.Substring(0, Index);
                    if (int.TryParse(MidiCommand, out int iValue))
                        return iValue;
                    else
                        return -1;
                }
            }
        }

        List<string> IsButton = new() { "Push", "Hold", "Toggle" };

        #endregion

        #region constructor, destructor
        public ControlChange_Cycle(PluginActionControlChange.PluginSettings _settings, bool isInMultiAction, SDConnection connection, int row,
            int column, ImageThrottler _imageThrottler, TitleThrottler _titleThrottler, StateThrottler _stateThrottler, Connection _midiConnection)
        {
            settings = _settings;

            IsInMultiAction = isInMultiAction;
            Connection = connection;
            Row = row;
            Column = column;
            imageThrottler = _imageThrottler;
            titleThrottler = _titleThrottler;
            midiConnection = _midiConnection;
            stateThrottler = _stateThrottler;
            position = IsInMultiAction ? "IsInMultiAction" : $"Row:{Row}, Column:{Column}";
        }

        internal void UpdateMidiConnection(Connection _midiConnection)
        {
            midiConnection = _midiConnection;
        }

        /// <summary>
        /// Lazily seeded from the connection's current value on first read, then tracked locally.
        /// </summary>
        private int CyclePosition
        {
            get
            {
                if (!cyclePosition.HasValue)
                {
                    cyclePosition = CurrentValue;
                }
                return cyclePosition.GetValueOrDefault();
            }
            set
            {
                cyclePosition = value;
            }
        }

        #endregion

        #region State machine Actions

        public bool KeyPressed(KeyPayload payload)
        {
            switch (settings.selectedCycleManualSwitchType)
            {
                case "Press":
                    // A second press within the switch time reverses the cycle direction, at most
                    // once per switch time.
                    if (System.DateTime.Now - PressedTime < CycleDirectionChangePressTimespan)
                    {
                        if ((System.DateTime.Now - CycleDirectionChangeTime > CycleDirectionChangePressTimespan))
                        {
                            var newDir = settings.cycleDirection == StepConverter.eCycleDirection.Up ? "Down" : "Up";
                            settings.cycleDirection = settings.cycleDirection == StepConverter.eCycleDirection.Up ? StepConverter.eCycleDirection.Down : StepConverter.eCycleDirection.Up;
                            CycleDirectionChangeTime = DateTime.Now;
                            if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ControlChange:KeyPressed [{Connection.ContextId} {LogSpec()}, Changing Cycle direction to {newDir}]");
                        }
                    }

                    // A press during a glide only stops the glide; otherwise it sends the next
                    // step.
                    if (!StopCycleGlide())
                        SendCycleStep();
                    PressedTime = DateTime.Now;
                    break;

                case "Hold":
                    // Hold mode starts a timer thread; if it fires before release it flips
                    // direction and sends, else release sends.
                    SetState(iOffValue, true);
                    CycleHandled = false;
                    // Inside a multi-action no timer is started, so release always sends the step.
                    if (!payload.IsInMultiAction)
                    {
                        cycleThreadToken = new CancellationTokenSource();
                        CycleThread = new Thread(HandleCycleDelay);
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

        public void KeyReleased(KeyPayload payload)
        {
            if (settings.selectedCycleManualSwitchType == "Hold")
            {
                DisposeCycleThreadToken();
                if (!CycleHandled)
                {
                    SendCycleStep();
                    IsSending = false;          // Buttons goes away showing last step. Let they be unlocked again.
                }
                else
                {
                    // Reset image view
                    SetState(settings.currentCycleStep?.HasImage == true ? iOffValue : CurrentValue, true);
                }
            }
        }

        /// <summary>
        /// Cancel and dispose are wrapped because a source disposed earlier throws on Cancel; this
        /// field is not cleared.
        /// </summary>
        private void DisposeCycleThreadToken()
        {
            try
            {
                cycleThreadToken?.Cancel();
                cycleThreadToken?.Dispose();
            }
            catch { }
        }
        private void DisposeCycleGlideThreadToken()
        {
            try
            {
                cycleGlideThreadToken?.Cancel();
                cycleGlideThreadToken?.Dispose();
                cycleGlideThreadToken = null;
            }
            catch { }
        }

        /// <summary>
        /// Shows the step at the current position, or the nearest step in the travel direction when
        /// between steps.
        /// </summary>
        public void ShowValue(bool forceDisplay = false)
        {
            TranslationFileEntry sel = TranslationController.GetTranslationFile(settings.cycletranslationFileFullPath);

            if (sel != null)
            {
                StepEntry scmd = sel.Steps?.GetStep(CyclePosition);

                if (scmd != null)
                {
                    // Fix to Bounce stop on last and first step from switch type (allways stops on first and last). 
                    if (settings.selectedCycleType == "Bounce")
                    {
                        // Bounce direction is set here so the arrow image points the way the next
                        // press will move.
                        if (sel.Steps.IsFirstSendEntry(scmd)) settings.cycleDirection = StepConverter.eCycleDirection.Up;
                        if (sel.Steps.IsLastSendEntry(scmd)) settings.cycleDirection = StepConverter.eCycleDirection.Down;
                    }


                    var image = ImageController.GetCycleImage(Connection.ContextId, position, scmd.Image,
                        sel.Steps.DirectionUpImage, sel.Steps.DirectionDownImage,
                        settings.cycleDirection == StepConverter.eCycleDirection.Up);
                    SetTitle(scmd.DisplayValue);
                    SetImage(image);
                    shownImage = settings.cycletranslationFileFullPath;
                }
                else
                {
                    SetTitle(CyclePosition.ToString());
                    // Between steps the nearest step behind the travel direction is preferred,
                    // then the one ahead.
                    scmd = settings.cycleDirection == StepConverter.eCycleDirection.Up ? sel.Steps?.GetClosestStepOnOrBelow(CyclePosition) : sel.Steps?.GetClosestStepOnOrAbove(CyclePosition);
                    if (scmd == null) scmd = settings.cycleDirection == StepConverter.eCycleDirection.Up ? sel.Steps?.GetClosestStepOnOrAbove(CyclePosition) : sel.Steps?.GetClosestStepOnOrBelow(CyclePosition);

                    if (scmd != null)
                    {
                        // Fix to Bounce stop on last and first step from switch type (allways stops on first and last). 
                        if (sel.Steps.IsFirstSendEntry(scmd) && settings.selectedCycleType == "Bounce") settings.cycleDirection = StepConverter.eCycleDirection.Up;
                        if (sel.Steps.IsLastSendEntry(scmd) && settings.selectedCycleType == "Bounce") settings.cycleDirection = StepConverter.eCycleDirection.Down;

                        var image = ImageController.GetCycleImage(Connection.ContextId, position, scmd.Image,
                            sel.Steps.DirectionUpImage, sel.Steps.DirectionDownImage,
                            settings.cycleDirection == StepConverter.eCycleDirection.Up);
                        SetImage(image);
                        shownImage = settings.cycletranslationFileFullPath;
                    }
                }
            }
            else
            {
                SetTitle(string.Empty);
                // With no translation file the image is cleared only if one was shown, unless
                // forced.
                if (!string.IsNullOrWhiteSpace(shownImage) | forceDisplay )
                {
                    SetImage(string.Empty);
                    shownImage = string.Empty;
                }
            }
        }

        /// <summary>
        /// Glide thread: moves CyclePosition toward CycleGlideEnd in stepSize increments, sending
        /// each value.
        /// </summary>
        private void HandleCycleGlide(object token)
        {
            var translationFile = TranslationController.GetTranslationFile(settings.cycletranslationFileFullPath);
            var prevdir = settings.cycleDirection;
            try
            {
                var cancellationToken = (CancellationToken)token;
                // The control's maximum value bounds the loop count, so a glide never runs longer
                // than the full range.
                var steps = midiConnection.GetControlMaxValue(Control, isNRPN);
                var stepsCount = steps;

                int stepTime = GetGlideDelayAndStepsize(CycleGlideTime, CyclePosition, CycleGlideEnd, out int stepSize);
                if (CyclePosition > CycleGlideEnd)
                    stepsCount = -stepSize;
                else
                    stepsCount = stepSize;
                if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ControlChange:HandleCycleFade [{Connection.ContextId} {LogSpec()} CycleGlideTime({CycleGlideTime}) stepTime({stepTime}) stepSize({stepsCount})]");

                // Each pass overshoots are clamped to the end value, which also ends the glide.
                for (var step = 0; step < steps; step++)
                {
                    IsSending = true;
                    var ended = false;
                    CyclePosition = CyclePosition + stepsCount;
                    if (CyclePosition == CycleGlideEnd)
                    {
                        ended = true;
                    }

                    if (stepsCount > 0 && CyclePosition > CycleGlideEnd)
                    {
                        CyclePosition = CycleGlideEnd;
                        ended = true;
                    }
                    if (stepsCount < 0 && CyclePosition < CycleGlideEnd)
                    {
                        CyclePosition = CycleGlideEnd;
                        ended = true;
                    }

                    if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ControlChange:HandleCycleFade [{Connection.ContextId} {LogSpec()} Value({CyclePosition.ToString()})]");

                    // Glide sends NRPN or plain CC, matching the button's command type.
                    if (!(isNRPN ? midiConnection.Send_NRPN(Channel, Control, CyclePosition) : midiConnection.Send_ControlChange(Channel, Control, CyclePosition)))
                    {
                        Connection?.ShowAlert();
                    }

                    if (ended)
                    {
                        IsSending = false;
                        settings.currentCycleStep = translationFile.Steps.GetStep(CyclePosition);

                        // Return to original cycle direction if in Loop mode.
                        if (settings.selectedCycleType == "Loop") settings.cycleDirection = prevdir;

                        ShowValue(false);
                        DisposeCycleGlideThreadToken();
                        return;
                    }
                    else
                    {
                        if (settings.currentCycleStep.DisplayOnSend)
                        {
                            ShowValue(false);
                        }
                    }
                    IsSending = false;
                    // Waits one step time but wakes at once when the glide is cancelled.
                    WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(stepTime));
                    if (cancellationToken.IsCancellationRequested) return;
                }
            }
            catch
            {
                // Return to original cycle direction if in Loop mode.
                if (settings.selectedCycleType == "Loop") settings.cycleDirection = prevdir;
                if (IsSending) ShowValue(false);
                IsSending = false;
            }
            DisposeCycleGlideThreadToken();
        }

        private TimeSpan CycleDirectionChangePressTimespan
        {
            get
            {
                if (int.TryParse(settings.CycleDirectionSwitchTime, out int time))
                    return TimeSpan.FromMilliseconds(time);
                else
                    return TimeSpan.FromMilliseconds(700);
            }
        }

        /// <summary>
        /// Returns the per-step delay in ms, raising stepsize until each step takes at least 50 ms.
        /// E.g. 1000 ms over 100 values gives 10 ms, so stepsize 5 and 50 ms.
        /// </summary>
        private int GetGlideDelayAndStepsize(int totalMoveTime, int fromvalue, int tovalue, out int stepsize)
        {
            // Equal from and to values divide by zero, giving infinity; the loop is then skipped
            // and the conversion throws.
            double orgStepDelay = Convert.ToDouble(totalMoveTime) / Convert.ToDouble(Math.Abs(fromvalue - tovalue));
            double stepdelay = orgStepDelay;
            stepsize = 1;
            while (stepdelay < 50 && stepsize < Math.Abs(fromvalue - tovalue))
            {
                stepsize = stepsize + 1;
                stepdelay = orgStepDelay * stepsize;
            }
            return Convert.ToInt32(stepdelay);
        }


        /// <summary>
        /// Hold timer: when the switch time passes before release, flip direction and send a step.
        /// </summary>
        private void HandleCycleDelay(object token)
        {
            try
            {
                var cancellationToken = (CancellationToken)token;
                WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, CycleDirectionChangePressTimespan);
                if (cancellationToken.IsCancellationRequested) return;

                CycleHandled = true;
                settings.cycleDirection = settings.cycleDirection == StepConverter.eCycleDirection.Up ? StepConverter.eCycleDirection.Down : StepConverter.eCycleDirection.Up;
                IsSending = true;           // Lock the ShowValue from recalculating shown image.

                SendCycleStep();
            }
            catch (ThreadAbortException) { }
            catch (Exception E)
            {
                MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"ControlChange:HandleCycleDelay [{Connection.ContextId} {LogSpec()} Exception:{E}]");
            }
            IsSending = false;
        }

        private bool StopCycleGlide()
        {
            if (cycleGlideThreadToken != null)
            {
                DisposeCycleGlideThreadToken();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the step behind the current value, then the next one by cycle type, and sends it
        /// directly or starts a glide.
        /// </summary>
        private void SendCycleStep()
        {
            var translationFile = TranslationController.GetTranslationFile(settings.cycletranslationFileFullPath);

            // Find the last step in current cycle direction
            if (settings.cycleDirection == StepConverter.eCycleDirection.Up)
                settings.currentCycleStep = translationFile?.Steps?.GetClosestStepOnOrBelow(CurrentValue);
            else
                settings.currentCycleStep = translationFile?.Steps?.GetClosestStepOnOrAbove(CurrentValue);

            // Find next step in specified switch mode
            var nextStep = translationFile?.Steps?.GetNextStepToSend(settings.currentCycleStep, settings.selectedCycleType == "Stop" ? StepConverter.eCyclebehavoiur.Stop :
                                                                                                        settings.selectedCycleType == "Loop" ? StepConverter.eCyclebehavoiur.Loop :
                                                                                                        StepConverter.eCyclebehavoiur.Bounce, settings.cycleDirection, CurrentValue);
            if (nextStep != null)
            {
                // Calculating steps between current value and next value. If only across one step then there is no glide time in that direction.

                var glidetime = settings.cycleDirection == StepConverter.eCycleDirection.Up ? settings.currentCycleStep?.GlideUpTime : settings.currentCycleStep?.GlideDownTime;

                // A null glide time compares false, so it sends straight away.
                if (glidetime > 0)
                {
                    NextCycleStep = nextStep.Item1;
                    double MidiRange = Math.Abs((settings.currentCycleStep!.MidiValue - nextStep.Item1.MidiValue));
                    double CurrentRange = Math.Abs((CurrentValue - nextStep.Item1.MidiValue));
                    // Glide time scales with the remaining distance, e.g. 1000 ms for 0→100
                    // started at 40 gives 600 ms.
                    CycleGlideTime = Convert.ToInt32(CurrentRange / MidiRange * glidetime.Value);
                    CycleGlideEnd = nextStep.Item1.MidiValue;
                    cycleGlideThreadToken = new CancellationTokenSource();
                    CycleGlideThread = new Thread(HandleCycleGlide);
                    CycleGlideThread.Start(cycleGlideThreadToken.Token);
                }
                else
                {
                    settings.currentCycleStep = nextStep.Item1;
                    // The returned direction reflects a Bounce reversal at either end.
                    settings.cycleDirection = nextStep.Item2;

                    if (isNRPN)
                    {
                        if (midiConnection.Send_NRPN(Channel, Control, settings.currentCycleStep.MidiValue))
                        {
                            CyclePosition = settings.currentCycleStep.MidiValue;
                            if (settings.currentCycleStep.DisplayOnSend)
                            {
                                ShowValue();
                                SetState(settings.currentCycleStep.HasImage ? iOffValue : CurrentValue, true);
                            }
                        }
                        else
                        {
                            Connection?.ShowAlert();
                        }
                    }
                    else
                    {
                        if (midiConnection.Send_ControlChange(Channel, Control, settings.currentCycleStep.MidiValue))
                        {
                            CyclePosition = settings.currentCycleStep.MidiValue;
                            if (settings.currentCycleStep.DisplayOnSend)
                            {
                                ShowValue();
                                SetState(settings.currentCycleStep.HasImage ? iOffValue : CurrentValue, true);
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

        internal void MessageSentEvent(IMessage message)
        {
            var translationCtrl = TranslationController.GetTranslationFile(settings.cycletranslationFileFullPath);
            // A value sent from elsewhere cancels any running glide before syncing to it.
            StopCycleGlide();
            if (translationCtrl == null) return;

            var cstep = translationCtrl.Steps.GetClosestStepOnReceive(message.Value);
            if (cstep != null)
            {
                settings.currentCycleStep = cstep;
                CyclePosition = settings.currentCycleStep.MidiValue;
                ShowValue();
            }
            else
            {
                // Values between steps are only tracked when glide is enabled; otherwise the
                // position stays put.
                if (translationCtrl.Steps.IsGlideEnabled)
                {
                    CyclePosition = message.Value;
                    ShowValue();
                }
            }
        }

        internal void MessageReceivedEvent(IMessage message)
        {
            var translationCtrl = TranslationController.GetTranslationFile(settings.cycletranslationFileFullPath);
            if (translationCtrl == null) return;
            var cstep = translationCtrl.Steps.GetClosestStepOnReceive(message.Value);
            if (cstep != null)
            {
                settings.currentCycleStep = cstep;
                CyclePosition = settings.currentCycleStep.MidiValue;
                ShowValue();
            }
            else
            {
                if (translationCtrl.Steps.IsGlideEnabled)
                {
                    CyclePosition = message.Value;
                    ShowValue();
                }
            }
        }

        #endregion

        #region Value Change Actions

        private void SetState(int value, bool forceState = false, uint? currentButtonState = null)
        {
            var newState = GetState(value);
            var IsButtonSwitchedON = currentButtonState == 1;
            if (newState.HasValue)
                stateThrottler.SetState(newState.Value, newState.Value != IsButtonSwitchedON);
        }

        /// <summary>
        /// Maps a value to the on/off state; null means leave the state unchanged.
        /// </summary>
        internal bool? GetState(int value)
        {

            bool newState = false;

            if (IsButton.Contains(settings.selectedButtonType))
            {
                switch (settings.selectedSetState)
                {
                    // "0" means on at or above the on value, "1" only exactly at it, "2" on at on,
                    // off at off, unchanged otherwise.
                    case "0":
                        newState = value >= iOnValue;
                        break;
                    case "1":
                        newState = value == iOnValue;
                        break;
                    case "2":
                        if (value == iOnValue)
                        {
                            newState = true;
                        }
                        else
                        {
                            if (value == iOffValue)
                                newState = false;
                            else
                                return null;
                        }
                        break;
                }
            }
            else
            {
                // Non-button types use the at-or-above rule.
                newState = value >= iOnValue;
            }

            return newState;
        }

        #endregion

        private string LogSpec()
        {
            return $"OutPort({settings.selectedMidiOutPort}) InPort({settings.selectedMidiInPort}) Channel({settings.selectedMidiChannel}) Command({settings.selectedMidiCommand})";
        }

        private void SetImage(SKBitmap image)
        {
            imageThrottler.SetImage(image);
        }

        private void SetImage(string path)
        {
            var image = ImageCacheController2.ImageController.GetImage(Connection.ContextId, position, path);
            imageThrottler.SetImage(image);
        }

        private void SetTitle(string title)
        {
            titleThrottler.SetTitle(title);
        }


        #region IDisposable Support
        private bool disposedValue;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DisposeCycleThreadToken();
                    DisposeCycleGlideThreadToken();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
