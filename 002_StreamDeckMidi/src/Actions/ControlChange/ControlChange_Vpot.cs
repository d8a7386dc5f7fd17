using BarRaider.SdTools;
using ImageCacheController2;
using Midi;
using Midi.Messages;
using org.matheval;
using SkiaSharp;
using StreamDeckLogger;
using System;
using System.Linq;
using System.Threading;
using static PluginActionControlChange;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace StreamDeck_Midi.Actions.ControlChange
{
    /// <summary>
    /// Key behaviour for a pot or scrub key. Holding a pot steps the value toward one end, and
    /// holding a scrub key repeatedly sends a fixed CW or CCW value while the knob image spins. A
    /// quick double press reverses the direction when vPotBW is set.
    /// </summary>
    internal class ControlChange_Vpot : IDisposable
    {
        private SDConnection? Connection;
        private PluginSettings settings;
        private bool IsInMultiAction;
        private int Row;
        private int Column;
        private string position;

        private Throttler.ImageThrottler imageThrottler;
        private Throttler.TitleThrottler titleThrottler;
        private Throttler.StateThrottler stateThrottler;

        private Connection? midiConnection;

        private DateTime vPotPressedTime = DateTime.MinValue;
        private DateTime vPotDirectionChangeTime = DateTime.MinValue;

        private Thread? VPotThread = null;
        private Thread? VPotEndlessDisplayThread = null;
        private Thread? VPotEndlessMidiThread = null;
        private bool IsFirstDelay = false;
        private bool IsSending = false;

        private int EndlessPosition;
        private readonly object endlessPositionLock = new object();
        private CancellationTokenSource VpotEndlessDisplayThreadToken;
        private CancellationTokenSource VpotEndlessMidiThreadToken;
        private CancellationTokenSource VpotThreadToken;

        private bool isNRPN { get => settings.selectedMidiCommand == "NRPN"; }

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
                return 0;
            }
        }

        private int Channel
        {
            get
            {
                if (int.TryParse(settings.selectedMidiChannel, out int value))
                    return value;

                return 1;
            }
        }

        private int Control
        {
            get
            {
                if (isNRPN)
                {
                    if (int.TryParse(settings.NRPNParameter, out int value))
                        return value;

                    return -1;
                }
                else
                {
                    string sControl = settings.selectedMidiCommand;
                    int i = sControl.IndexOf('.');
                    if (i > -1)
                        sControl = sControl.Substring(0, i);
                    if (int.TryParse(sControl, out int value))
                        return value;

                    return -1;
                }
            }
        }

        /// <summary>
        /// This is the value sent for clockwise scrubbing. It is null when unset or unparsable, and
        /// then scrubbing in that direction is refused with an alert.
        /// </summary>
        private int? iScrubWheelCWCC
        {
            get
            {
                if (int.TryParse(settings.ScrubWheelCWCC, out int value))
                    return value;

                return null;
            }
        }

        private string MidiIn
        {
            get
            {
                return Tools.GetPort(settings.selectedMidiInPort);
            }
        }

        private string MidiOut
        {
            get
            {
                return Tools.GetPort(settings.selectedMidiOutPort);
            }
        }

        /// <summary>
        /// The CCW setting may be "command:value" or just "value". For example "21:65" sends value
        /// 65 on control 21, and "65" sends 65 on the normal control.
        /// </summary>
        private int? iScrubWheelCCWCC
        {
            get
            {
                string[] parms = settings.ScrubWheelCCWCC.Split(':', StringSplitOptions.RemoveEmptyEntries);
                string value = settings.ScrubWheelCCWCC;
                if (parms.Length == 2)
                    value = parms[1];

                if (int.TryParse(value, out int intValue))
                    return intValue;

                return null;
            }
        }

        /// <summary>
        /// The control used for CCW scrubbing is the number before ':' when both parts are present.
        /// Otherwise the key's normal control is used.
        /// </summary>
        private int iScrubWheelCCWCommand
        {
            get
            {
                string[] parms = settings.ScrubWheelCCWCC.Split(':', StringSplitOptions.RemoveEmptyEntries);
                if (parms.Length == 2)
                {
                    if (int.TryParse(parms[0], out int intValue))
                        return intValue;
                }

                return Control;
            }
        }

        /// <summary>
        /// The slow and fast step times, defaulting to 700 ms and 10 ms, bound the scrub send
        /// interval that vPotSpeed chooses between.
        /// </summary>
        private int iSlowStepTime
        {
            get
            {
                if (int.TryParse(settings.SlowStepTime, out int value))
                    return value;

                return 700;
            }
        }

        private int iFastStepTime
        {
            get
            {
                if (int.TryParse(settings.FastStepTime, out int value))
                    return value;

                return 10;
            }
        }

        /// <summary>
        /// This is the pause before the first scrub repeat when repetition starts "Later". It
        /// defaults to 0 ms.
        /// </summary>
        private int iScrubWheelRepetitionDelay
        {
            get
            {
                if (int.TryParse(settings.scrubWheelRepetitionDelay, out int value))
                    return value;

                return 0;
            }
        }

        public ControlChange_Vpot(PluginSettings _settings, bool isInMultiAction, SDConnection? connection, int row, int column, Throttler.ImageThrottler _imageThrottler, Throttler.TitleThrottler _titleThrottler, Throttler.StateThrottler _stateThrottler, Connection? _midiConnection)
        {
            this.settings = _settings;
            this.IsInMultiAction = isInMultiAction;
            this.Connection = connection;
            this.Row = row;
            this.Column = column;
            imageThrottler = _imageThrottler;
            titleThrottler = _titleThrottler;
            midiConnection = _midiConnection;
            stateThrottler = _stateThrottler;

            position = IsInMultiAction ? $"IsInMultiAction" : $"Row:{Row}, Column:{Column}";
        }

        internal void UpdateMidiConnection(Connection? _midiConnection)
        {
            midiConnection = _midiConnection;
        }

        /// <summary>
        /// Presses closer together than this window, 700 ms by default, count as a double press
        /// that flips the direction.
        /// </summary>
        private TimeSpan vPotDirectionChangePressTimespan
        {
            get
            {
                if (int.TryParse(settings.VpotDirectionSwitchTime, out int value))
                {
                    return TimeSpan.FromMilliseconds(value);
                }
                return TimeSpan.FromMilliseconds(700);
            }
        }

        /// <summary>
        /// This reads the same setting as the press window. A flip that happened within this window
        /// blocks another flip, so a triple click does not flip twice.
        /// </summary>
        private TimeSpan vPotDirectionChangeAvoidDoublePressTimespan
        {
            get
            {
                if (int.TryParse(settings.VpotDirectionSwitchTime, out int value))
                {
                    return TimeSpan.FromMilliseconds((int)value);
                }
                return TimeSpan.FromMilliseconds(700);
            }
        }

        public bool KeyPressed(KeyPayload payload)
        {

            // Presses inside a multi action send nothing and start no threads.
            if (!payload.IsInMultiAction)
            {

                if (settings.vPotBW)
                {
                    // Handle press intervalls
                    if (DateTime.Now - vPotPressedTime < vPotDirectionChangePressTimespan)
                    {
                        if (DateTime.Now - vPotDirectionChangeTime > vPotDirectionChangeAvoidDoublePressTimespan)
                        {
                            // oldDirection holds the name of the direction being switched to,
                            // because it is read before the flag is inverted.
                            string oldDirection = settings.currentVpotDirectionIsCW ? "CCW" : "CW";
                            settings.currentVpotDirectionIsCW = !settings.currentVpotDirectionIsCW;
                            // Avoid double changes due to tripple clicks
                            vPotDirectionChangeTime = DateTime.Now;

                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"ControlChange:KeyPressed [{Connection.ContextId} {LogSpec()}, Changing Vpot direction to {oldDirection}]");
                        }
                    }
                    // The press time is recorded on every press, so the next press is measured
                    // from this one whether or not it flipped the direction.
                    vPotPressedTime = DateTime.Now;
                }

                if (settings.selectedButtonType == "Scrub")
                {
                    if ((settings.currentVpotDirectionIsCW && iScrubWheelCWCC.HasValue) ||
                            (!settings.currentVpotDirectionIsCW && iScrubWheelCCWCC.HasValue))
                    {
                        // Scrubbing runs two loops on separate threads, one animating the knob
                        // image and one sending MIDI. Each has its own token so the release can
                        // stop both.
                        VpotEndlessDisplayThreadToken = new CancellationTokenSource();
                        VPotEndlessDisplayThread = new Thread(HandleVPotEndlessDisplay);
                        VPotEndlessDisplayThread.Start(VpotEndlessDisplayThreadToken.Token);
                        VpotEndlessMidiThreadToken = new CancellationTokenSource();
                        VPotEndlessMidiThread = new Thread(HandleVPotEndlessMidi);
                        VPotEndlessMidiThread.Start(VpotEndlessMidiThreadToken.Token);
                    }
                    else
                    {
                        Connection?.ShowAlert();
                    }
                }
                else
                {
                    // For pot keys the loop waits as normal before its next step. IsFirstDelay is
                    // set here but the pot loop never reads it.
                    IsFirstDelay = true;
                    VpotThreadToken = new CancellationTokenSource();
                    VPotThread = new Thread(HandleVPot);
                    VPotThread.Start(VpotThreadToken.Token);
                }
            }

            return true;
        }

        public void KeyReleased(KeyPayload payload)
        {
            // Releasing the key cancels whichever loops the press started. That is the only way a
            // scrub loop ends.
            DisposeVpotThreadTokens();
        }

        /// <summary>
        /// Cancel comes before Dispose so that loops blocked in WaitAny wake up. Errors are
        /// swallowed because tokens can already be disposed from an earlier release.
        /// </summary>
        private void DisposeVpotThreadTokens()
        {
            try
            {
                VpotThreadToken?.Cancel();
                VpotThreadToken?.Dispose();
                VpotThreadToken = null;
                VpotEndlessDisplayThreadToken?.Cancel();
                VpotEndlessDisplayThreadToken?.Dispose();
                VpotEndlessDisplayThreadToken = null;
                VpotEndlessMidiThreadToken?.Cancel();
                VpotEndlessMidiThreadToken?.Dispose();
                VpotEndlessMidiThreadToken = null;
            }
            catch
            {
                // ignore
            }
        }

        internal void MessageSentEvent(IMessage message)
        {
            ShowValue();
        }

        /// <summary>
        /// On endless displays, an incoming value equal to the item's CW value moves the drawn
        /// position one tick clockwise, and any other value moves it one tick counter-clockwise.
        /// </summary>
        internal void MessageReceivedEvent(IMessage message)
        {
            VPotItem item = VPotFileController.GetItem(settings.selectedvPotDisplay)?.Clone();

            if (item?.IsEndless ?? false)
            {
                // Are we moving CW of CCW
                lock (endlessPositionLock)
                {
                    if (message.Value == item.SendCW)
                        EndlessPosition++;
                    else
                        EndlessPosition--;
                }
            }


            ShowValue();
        }

        /// <summary>
        /// This draws the knob for the current value relative to the range start. With min 20 and
        /// max 100, a current value of 60 is drawn as 40 of 80 steps.
        /// </summary>
        public void ShowValue(bool forceDisplay = false)
        {
            VPotItem item = VPotFileController.GetItem(settings.selectedvPotDisplay)?.Clone();

            GetMinMax(out int minValue, out int maxValue);

            // The step count is clamped to at least 1 so a range where min equals max still has a
            // valid scale.
            int steps = (maxValue - minValue);
            if (steps < 1)
                steps = 1;

            int value = Tools.LimitToIntRange(CurrentValue, minValue, maxValue) - minValue;

            if (item != null)
            {
                item.PotType = VPotItem.eType.Value;
                if (settings.selectedvPotActiveSpan == "Pan")
                    item.PotType = VPotItem.eType.Pan;
                else if (settings.selectedvPotActiveSpan == "Position")
                    item.PotType = VPotItem.eType.Position;
                else if (settings.selectedvPotActiveSpan == "Vol")
                    item.PotType = VPotItem.eType.Volume;

                item.MidiSteps = steps;

                // Scrub keys draw the free-running EndlessPosition on a fixed 127-step, 180-degree
                // dial instead of the MIDI value.
                if (settings.selectedButtonType == "Scrub")
                {
                    value = EndlessPosition;

                    item.MaxAngle = 180;
                    item.MidiSteps = 127;
                    if (!(item.PotType == VPotItem.eType.Value))
                        item.PotType = VPotItem.eType.Position;
                }

                SetImage(VPot_Display.GetButtonVpotImage(Connection.ContextId, position, item, ticks: value, showCWCCWOnKnob: settings.vPotShowDirectionOnKnob, showCWCCWOnBackground: settings.vPotShowDirectionOnBackground, currentVpotDirectionIsCW: settings.currentVpotDirectionIsCW));
            }
            if (settings.selectedButtonType == "Pot" && settings.vPotShowValue)
            {
                // Set Title
                SetTitle(CurrentValue.ToString());
            }
            else if (forceDisplay)
            {
                SetTitle(string.Empty);
            }

        }

        private void HandleVPotEndlessDisplay(object token)
        {
            try
            {
                CancellationToken cancellationToken = (CancellationToken)token;
                bool isFirstDelay = settings.selectedScrubWheelRepetitionStart == "Later";
                int maxValue = 127;
                int stepsize = maxValue;
                int timeWait = 100;
                // The time for one full turn of the scrub animation runs from 1000 ms at speed 100
                // to 5000 ms at speed 0.
                int totalMoveTime = 1000 + ((100 - settings.vPotSpeed) * 4000 / 100);

                timeWait = GetDelayAndStepsize(totalMoveTime, 0, maxValue, out int minStepSize);

                if (settings.currentVpotDirectionIsCW == false)
                    stepsize = -minStepSize;
                else
                    stepsize = minStepSize;

                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"ControlChange:HandleVPotEndlessDisplay [{Connection.ContextId} {LogSpec()} Endless stepTime({timeWait}) stepSize({stepsize})]");
                while (true)
                {
                    // EndlessPosition wraps around within 0..127 instead of stopping, so the wheel
                    // keeps turning for as long as the key is held.
                    lock (endlessPositionLock)
                    {
                        EndlessPosition += stepsize;

                        if (EndlessPosition < 0)
                            EndlessPosition += maxValue;
                        if (EndlessPosition > maxValue)
                            EndlessPosition -= maxValue;
                    }
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"ControlChange:HandleVPotEndlessDisplay [{Connection.ContextId} {LogSpec()} EndlessPosition({EndlessPosition})]");

                    ShowValue();

                    // The first wait uses the repetition delay only when the start is "Later".
                    // After that the step time is used. WaitAny returns early when the token is
                    // cancelled.
                    WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(isFirstDelay ? iScrubWheelRepetitionDelay : timeWait));
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    isFirstDelay = false;
                }

            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"ControlChange:HandleVPotEndlessDisplay [{Connection.ContextId} {LogSpec()} Exception({ex})]");
            }

        }

        /// <summary>
        /// This spreads totalMoveTime evenly over the range. If one step would be shorter than
        /// UserSettings.MinMidiStepTime, the steps grow instead. For example, 1700 ms over 127
        /// steps is about 13.4 ms per step, and with a 20 ms minimum that becomes stepsize 2 every
        /// 26.8 ms.
        /// </summary>
        private int GetDelayAndStepsize(int totalMoveTime, int minValue, int maxValue, out int stepsize)
        {
                    // Calculate minimum move time
            double x = Math.Max(1, maxValue - minValue);
            double stepTime = Convert.ToDouble(totalMoveTime) / x;
            double timeWait = stepTime;
            stepsize = 1;

            // Determine stepsize needed to work
            while (timeWait < UserSettings.MinMidiStepTime)
            {
                stepsize = stepsize + 1;
                timeWait = stepTime * stepsize;
            }

            return Convert.ToInt32(timeWait);
        }
        private void HandleVPotEndlessMidi(object token)
        {
            try
            {
                CancellationToken cancellationToken = (CancellationToken)token;
                bool isFirstDelay = settings.selectedScrubWheelRepetitionStart == "Later";
                // Direction is fixed when the loop starts, so a flip takes effect on the next
                // press.
                int? value = settings.currentVpotDirectionIsCW ? iScrubWheelCWCC : iScrubWheelCCWCC;
                int command = settings.currentVpotDirectionIsCW ? Control : iScrubWheelCCWCommand;

                if (value.HasValue)
                {
                    int deltaSlowFast = iSlowStepTime - iFastStepTime;
                    // Speed 100 gives the fast step time and speed 0 gives the slow one. With the
                    // 700 ms and 10 ms defaults, speed 50 gives 355 ms.
                    int timeWaitToServo = (100 - settings.vPotSpeed) * deltaSlowFast / 100 + iFastStepTime;

                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"ControlChange:HandleVPotEndlessMidi [{Connection.ContextId} {LogSpec()} Endless stepTime({timeWaitToServo})]");
                    while (true)
                    {
                        IsSending = true;
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"ControlChange:HandleVPotEndlessMidi [{Connection.ContextId} {LogSpec()} CurrentValue({CurrentValue}) Value({value.Value})]");
                        if (isNRPN)
                        {
                            midiConnection.Send_NRPN(Channel, command, value.Value);
                        }
                        else
                        {
                            midiConnection.Send_ControlChange(Channel, command, value.Value);
                        }
                        IsSending = false;
                        WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(isFirstDelay ? iScrubWheelRepetitionDelay : timeWaitToServo));
                        if (cancellationToken.IsCancellationRequested)
                            return;

                        isFirstDelay = false;
                    }
                }

            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"ControlChange:HandleVPotEndlessMidi [{Connection.ContextId} {LogSpec()} Exception({ex})]");
                IsSending = false;
            }

        }

        /// <summary>
        /// This steps the pot by the computed step size each interval until it reaches an end of
        /// the range or the key is released.
        /// </summary>
        private void HandleVPot(object token)
        {
            try
            {
                CancellationToken cancellationToken = (CancellationToken)token;

                GetMinMax(out int minValue, out int maxValue);

                int stepsize = maxValue;

                int totalMoveTime = GetVPotTotalMoveTime();

                int timeWait = GetDelayAndStepsize(totalMoveTime, minValue, maxValue, out int minStepSize);

                if (settings.currentVpotDirectionIsCW == false)
                    stepsize = -minStepSize;
                else
                    stepsize = minStepSize;

                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"ControlChange:HandleFader [{Connection.ContextId} {LogSpec()} stepSize({stepsize}) stepTime({timeWait})]");
                // The loop count of maxValue - 1 is only an upper bound on iterations. Normally
                // the loop ends at a range end or on cancellation.
                for (int i = 0; i < maxValue - 1; i++)
                {
                    IsSending = true;
                    // Each step is based on the tracked current value, so a change from outside
                    // during the hold moves the starting point.
                    int value = CurrentValue + stepsize;
                    if (value < minValue)
                        value = minValue;
                    if (value > maxValue)
                        value = maxValue;
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"ControlChange:HandleFader [{Connection.ContextId} {LogSpec()} Value({CurrentValue.ToString()})]");
                    bool retVal;
                    if (isNRPN)
                    {
                        retVal = midiConnection.Send_NRPN(Channel, Control, value);
                    }
                    else
                    {
                        retVal = midiConnection.Send_ControlChange(Channel, Control, value);
                    }

                    if (!retVal)
                    {
                        Connection?.ShowAlert();
                    }

                    ShowValue();

                    IsSending = false;
                    // The loop stops once the value reaches the end of the range in the current
                    // direction.
                    if ((settings.currentVpotDirectionIsCW && (CurrentValue == maxValue)) || (!settings.currentVpotDirectionIsCW && CurrentValue == minValue))
                        return;

                    WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(timeWait));
                    if (cancellationToken.IsCancellationRequested)
                        return;
                }

            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"ControlChange:HandleFader [{Connection.ContextId} {LogSpec()} Exception({ex})]");
                if (IsSending)
                    ShowValue();
                IsSending = false;
            }

        }

        /// <summary>
        /// Scrub keys always use 0..127. Pots clamp their configured min and max into 0..the
        /// control's maximum, with max kept at or above min.
        /// </summary>
        private void GetMinMax(out int min, out int max)
        {
            if (settings.selectedButtonType == "Scrub")
            {
                min = 0;
                max = 127;
            }
            else
            {
                int controlMax = midiConnection.GetControlMaxValue(Control, isNRPN);
                if (int.TryParse(settings.vPot_minValue, out int iMin))
                    min = iMin;
                else
                    min = 0;
                min = Tools.LimitToIntRange(min, 0, controlMax);
                if (int.TryParse(settings.vPot_maxValue, out int iMax))
                    max = iMax;
                else
                    max = controlMax;
                max = Tools.LimitToIntRange(max, min, controlMax);
            }
        }

        /// <summary>
        /// The pot's full travel time grows with lower speed. At speed 100 it is 250 ms. At speed
        /// 50 it is 250 + 2125 + 625 = 3000 ms. At speed 0 it is 250 + 8500 + 1250 = 10000 ms.
        /// </summary>
        private int GetVPotTotalMoveTime()
        {
            int speedHotness = (100 - settings.vPotSpeed);
            //    1.7s      =       250         +            0.85      *  x^2      +     12.5   * x
            int totalMoveTime = 250 + Convert.ToInt32(0.85 * speedHotness * speedHotness) + Convert.ToInt32(12.5 * speedHotness);
            return totalMoveTime;
        }

        private int GetScrubWheelTotalMoveTime()
        {
            int speedHotness = (100 - settings.vPotSpeed);
            int totalMoveTime = settings.vPotSpeed;
            return totalMoveTime;
        }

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
            var image = ImageController.GetImage(Connection.ContextId, position, path);

            imageThrottler.SetImage(image);

        }

        private void SetTitle(string title)
        {

            titleThrottler.SetTitle(title);
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Disposing cancels any running loops so that their threads exit through their tokens.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DisposeVpotThreadTokens();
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
