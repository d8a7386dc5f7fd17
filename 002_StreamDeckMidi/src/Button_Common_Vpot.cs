/*
 * Runs a Stream Deck key as a V-Pot or scrub wheel and keeps it paired with a neighbouring key
 * through Button_VPot_Synchronizer. KeyPressed starts one or two background threads that share a
 * single cancellation token, and KeyReleased cancels them, so sending and redrawing last only
 * while the key is held. V-Pot steps go through Send and then ShowValue, while the scrub threads
 * send repeated messages and spin the drawn knob independently. UpdateButtonItem publishes this
 * key's configuration to the synchronizer, which calls NeighborsChanged back;
 * NeighborsChanged_DoIt then recomputes the role and adopts the companion's settings under
 * NeighborLock. Script-controlled keys hold their value locally, and other keys read it from the
 * MIDI connection state.
 */
using BarRaider.SdTools;
using DisplayController.Button;
using DisplayController.Data;
using Midi.Messages;
using SkiaSharp;
using System;
using System.Linq;
using System.Threading;
using Throttler;

namespace StreamDeck_Midi
{
    /// <summary>
    /// V-Pot or scrub wheel on a key. Holding a V-Pot key steps the value toward one end of its
    /// range; holding a scrub key repeats its CW (on control/value) or CCW (off control/value)
    /// message while the knob image spins. Two neighbouring keys with the same MIDI target pair up
    /// through Button_VPot_Synchronizer: with direction "Auto" the lower key turns counterclockwise
    /// and the upper key clockwise. With "BW" a double press reverses the direction.
    /// </summary>
    internal class Button_Common_Vpot : Button_Common_Base
    {
        #region Private Members

        /// <summary>
        /// Only script-controlled keys use this field: the CurrentValue setter writes it only for
        /// them, and the getter reads it only for them.
        /// </summary>
        private int currentValue;
        /// <summary>
        /// Knob position that the scrub wheel draws, kept within 0..127 by MoveEndlessPosition.
        /// Both the display thread and MessageReceivedEvent move it.
        /// </summary>
        private int EndlessPosition;
        /// <summary>
        /// Time of the previous press, used to spot a double press. MinValue makes the first press
        /// after creation never count as one.
        /// </summary>
        private DateTime vPotPressedTime = DateTime.MinValue;
        /// <summary>
        /// Time of the last direction reversal, so a reversal can happen at most once per switch
        /// window.
        /// </summary>
        private DateTime vPotDirectionChangeTime = DateTime.MinValue;
        /// <summary>
        /// Token for the threads of the current press. Each press replaces it, and release cancels
        /// it.
        /// </summary>
        private CancellationTokenSource vPotThreadToken;
        /// <summary>
        /// Cancels a deferred neighbour update that has not run yet. Each new deferral replaces it.
        /// </summary>
        private CancellationTokenSource NeighborsChangedThreadToken;
        /// <summary>
        /// Set only by a detach coming from Dispose. While true, neighbour callbacks are ignored.
        /// </summary>
        private bool IsDisposing = false;
        /// <summary>
        /// Serialises detaching against NeighborsChanged_DoIt, so that code sees MySyncItem either
        /// fully attached or null.
        /// </summary>
        private object NeighborLock = new();

        /// <summary>
        /// Any other button type is treated as a V-Pot.
        /// </summary>
        private bool IsScrubWheel => settings.SelectedButtonType == "Scrub";

        /// <summary>
        /// Script keys keep their value locally; other keys read it from the MIDI state, clamped to
        /// the V-Pot range.
        /// </summary>
        private int CurrentValue
        {
            get
            {
                // The value stays whatever the script last set, without MIDI lookup or clamping.
                if (IsControlledByScript) return currentValue;
                GetMinMax(out int min, out int max);
                // The state is looked up for the base message of the selected command. A missing
                // connection or state gives 0.
                var state = midiConnection?.GetState(GetBaseMessage(settings.SelectedMidiCommand), min, max, true);
                // Clamped to the range: with min 20 and max 100, a stored 120 reads as 100.
                return state != null ? Tools.LimitToIntRange(state.Message.Value, min, max) : 0;
            }
            set
            {
                // Assignments on non-script keys are dropped, because their value always comes
                // back from the MIDI state.
                if (IsControlledByScript) currentValue = value;
            }
        }

        /// <summary>
        /// A script-assigned role fixes the direction (Lower turns CCW, Upper CW); otherwise the
        /// selected direction applies and Auto follows the role given by the synchronizer.
        /// </summary>
        private bool IsCW
        {
            get
            {
                // A script key that has neither role flag set falls through to the selected
                // direction.
                if (IsControlledByScript)
                {
                    if (settings.ButtonRole_Lower) return false;
                    else if (settings.ButtonRole_Upper) return true;
                }
                // In Auto (the default arm), Single and Upper keys turn CW and only a Lower key
                // turns CCW.
                return settings.SelectedVpotDirection switch
                {
                    "CW" => true,
                    "CCW" => false,
                    "BW" => settings.currentVpotDirectionIsCW,
                    _ => MyActiveButtonRole != Button_VPot_SynchronizerItem.eButtonRole.Lower,
                };
            }
        }

        /// <summary>
        /// Falls back to 700 ms when the setting is empty or not a whole number.
        /// </summary>
        private TimeSpan DirectionSwitchTime => TimeSpan.FromMilliseconds(int.TryParse(settings.RotationDirectionSwitchTime, out int t) ? t : 700);

        /// <summary>
        /// Slow and fast send intervals for the scrub wheel, in ms, defaulting to 700 and 10 when
        /// they do not parse.
        /// </summary>
        private int iSlowStepTime => int.TryParse(settings.ScrubWheelSendSpeedSlow, out int v) ? v : 700;
        private int iFastStepTime => int.TryParse(settings.ScrubWheelSendSpeedFast, out int v) ? v : 10;
        /// <summary>
        /// Wait after the first scrub message when repetition starts "Later", default 700 ms.
        /// </summary>
        private int iScrubWheelSingleStepTime => int.TryParse(settings.ScrubWheelSingleStepTime, out int v) ? v : 700;

        /// <summary>
        /// Null until UpdateButtonItem creates it, and set back to null by DetachButtonItem, so
        /// readers must check it.
        /// </summary>
        internal Button_VPot_SynchronizerItem MySyncItem { get; set; }
        /// <summary>
        /// Starts as Single and is recomputed by WhatIsMyRole after each attach, update or
        /// neighbour change.
        /// </summary>
        internal Button_VPot_SynchronizerItem.eButtonRole MyActiveButtonRole = Button_VPot_SynchronizerItem.eButtonRole.Single;

        internal Button_VPot_SynchronizerItem.eButtonRole MyScriptConfiguredButtonRole
        {
            get
            {
                // If both role flags are set, Lower wins.
                if (settings.ButtonRole_Lower) return Button_VPot_SynchronizerItem.eButtonRole.Lower;
                else if (settings.ButtonRole_Upper) return Button_VPot_SynchronizerItem.eButtonRole.Upper;
                return Button_VPot_SynchronizerItem.eButtonRole.Single;
            }
        }

        #endregion

        /// <summary>
        /// Only stores its dependencies; joining the synchronizer waits until AttachButtonItem is
        /// called.
        /// </summary>
        public Button_Common_Vpot(string tag, PluginSettings_GenericMidi _settings, ISDConnection connection, bool isInMultiAction, int row, int column, ImageThrottler _imageThrottler, TitleThrottler _titleThrottler, StateThrottler _stateThrottler, Midi.Connection _midiConnection, SaveSettingsFromChild _saveSettingsFromChild)
        {
            settings = _settings;
            IsInMultiAction = isInMultiAction;
            Connection = connection;
            Row = row;
            Column = column;
            imageThrottler = _imageThrottler;
            titleThrottler = _titleThrottler;
            stateThrottler = _stateThrottler;
            saveSettingsFromChild = _saveSettingsFromChild;
            Tag = tag;
            midiConnection = _midiConnection;

            // Identifies the key to the image renderer, for example "Row:1, Column:3".
            ButtonPosition = IsInMultiAction ? "IsInMultiAction" : $"Row:{Row}, Column:{Column}";
        }

        #region Key press action

        /// <summary>
        /// Also called with a null payload when the companion key forwards a press. Presses from
        /// inside a multi-action are ignored.
        /// </summary>
        public override bool KeyPressed(KeyPayload payload)
        {
            // Forwarded presses arrive with a null payload, so they skip this check.
            if (payload != null && payload.IsInMultiAction) return true;

            if (IsControlledByScript)
            {
                // Script keys always report the key state to the engine, whatever the speed.
                engine?.SetKeyPressedState(true);
                // At speed 0 a script key starts no threads and only raises a value change of 0.
                // The script handles the press itself, and KeyReleased then calls
                // engine.KeyReleased(0).
                if (settings.VPotSpeed == 0)
                {
                    TriggerValueChangedEvent(0);
                    return true;
                }
            }

            if (settings.SelectedVpotDirection == "BW")
            {
                bool switched = false;
                // A second press within the switch time reverses direction, at most once per
                // switch window so a triple press does not flip back.
                if (DateTime.Now - vPotPressedTime < DirectionSwitchTime && DateTime.Now - vPotDirectionChangeTime > DirectionSwitchTime)
                {
                    settings.currentVpotDirectionIsCW = !settings.currentVpotDirectionIsCW;
                    vPotDirectionChangeTime = DateTime.Now;
                    switched = true;
                    ShowValue();
                }
                // Updated on every press, so the window always counts from the immediately
                // preceding press.
                vPotPressedTime = DateTime.Now;
                // The option can make the reversing press only change the direction, without
                // sending anything.
                if (switched && settings.VPotDontSendAfterDirectionSwitch) return true;
            }

            // Cancels whatever a previous press started, so at most one set of threads runs for
            // this key.
            DisposeVpotThreadToken();
            vPotThreadToken = new CancellationTokenSource();
            if (IsScrubWheel)
            {
                // Both scrub threads get the same token, so one release stops sending and spinning
                // together.
                new Thread(HandleScrubWheelDisplay).Start(vPotThreadToken.Token);
                new Thread(HandleScrubWheelMidi).Start(vPotThreadToken.Token);
            }
            else new Thread(HandleVPot).Start(vPotThreadToken.Token);
            return true;
        }

        public override void KeyReleased(KeyPayload payload)
        {
            // Cancelling wakes the threads from their waits, and they return without sending
            // again.
            DisposeVpotThreadToken();
            if (IsControlledByScript)
            {
                engine?.SetKeyPressedState(false);
                if (settings.VPotSpeed == 0) engine?.KeyReleased(0);
            }
        }

        private void DisposeVpotThreadToken()
        {
            try
            {
                // Errors from cancelling or disposing a source that is already finished are
                // ignored. Clearing the field afterwards makes a repeated call harmless.
                vPotThreadToken?.Cancel();
                vPotThreadToken?.Dispose();
            }
            catch { }
            vPotThreadToken = null;
        }

        #endregion

        #region Threads

        /// <summary>
        /// Steps the value toward the end of the range in the current direction while the key is
        /// held, re-reading the value each step so outside changes are picked up.
        /// </summary>
        private void HandleVPot(object token)
        {
            try
            {
                // The token arrives boxed as object because Thread.Start passes a single object
                // argument.
                CancellationToken cancellationToken = (CancellationToken)token;
                // Range, direction and timing are read once, so changes to them during a hold take
                // effect on the next press.
                GetMinMax(out int min, out int max);
                bool cw = IsCW;
                // The delay between steps and the step size come from the total sweep time and the
                // range.
                int stepTime = Button_Common_Fader.GetDelayAndStepsize(GetVPotTotalMoveTime(), min, max, out int stepsize);

                // Waiting first lets a double press switch direction without sending a step.
                if (settings.VpotWaitDoublePressTimeBeforeSend && settings.SelectedVpotDirection == "BW")
                {
                    // Releasing during this wait ends the thread before any step is sent.
                    WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, DirectionSwitchTime);
                    if (cancellationToken.IsCancellationRequested) return;
                }

                // The loop stops after at most max+1 steps; normally reaching the end of the range
                // ends it sooner.
                for (int i = 0; i < max + 1; i++)
                {
                    // Starts from the live value each step. With range 0..100, step size 5 and CW,
                    // 60 becomes 65 and 98 becomes 100.
                    int v = Tools.LimitToIntRange(CurrentValue + (cw ? stepsize : -stepsize), min, max);

                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Vpot:HandleVPot [{Connection.ContextId} {LogSpec()} Value({v}) stepTime({stepTime}) stepSize({stepsize})]");
                    // A failed send shows the alert mark on the key, and stepping continues.
                    if (!Send(v, true)) Connection?.ShowAlert();

                    // Script keys also store the new value and, when paired, push it through the
                    // sync item to the companion.
                    if (IsControlledByScript)
                    {
                        CurrentValue = v;
                        if (MySyncItem != null) MySyncItem.Value = v;
                        TriggerValueChangedEvent(v);
                        if (MyActiveButtonRole != Button_VPot_SynchronizerItem.eButtonRole.Single) Button_VPot_Synchronizer.NotifyNeighbors(MySyncItem);
                    }
                    ShowValue();

                    // Reaching the end of the range ends the hold, so no further sends happen even
                    // while the key stays down.
                    if ((cw && v == max) || (!cw && v == min))
                    {
                        // At the end a "Both ways" key may turn around for the next press.
                        if (settings.VPotAutoSwitchAtEnd && settings.SelectedVpotDirection == "BW") settings.currentVpotDirectionIsCW = !cw;
                        return;
                    }

                    // Sleeps for the step time, or wakes at once on release.
                    WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(stepTime));
                    if (cancellationToken.IsCancellationRequested) return;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged when the logging level allows, and the thread ends.
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Vpot:HandleVPot [{Connection.ContextId} {LogSpec()} Exception: {ex}]");
            }
        }

        /// <summary>
        /// Repeats the CW or CCW message until release. With repetition start "Later" the second
        /// message waits the single step time; after that the speed picks an interval between the
        /// fast (speed 100) and the slow (speed 0) send time.
        /// </summary>
        private void HandleScrubWheelMidi(object token)
        {
            try
            {
                CancellationToken cancellationToken = (CancellationToken)token;
                bool cw = IsCW;
                // "Later" makes only the first gap use the single step time.
                bool isFirstDelay = settings.SelectedScrubWheelRepititionStart == "Later";
                // Interpolates linearly between the two intervals. With the defaults 700 and 10:
                // speed 100 gives 10 ms, speed 0 gives 700 ms, and speed 50 gives 50*690/100 + 10
                // = 355 ms.
                int timeWait = (100 - settings.VPotSpeed) * (iSlowStepTime - iFastStepTime) / 100 + iFastStepTime;
                while (true)
                {
                    // The first message goes out at once on press, before any wait.
                    if (!Send(cw ? OnValue : OffValue, cw)) Connection?.ShowAlert();
                    // With "Later" the gaps are 700 ms, then 355 ms repeatedly (defaults, speed
                    // 50).
                    WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(isFirstDelay ? iScrubWheelSingleStepTime : timeWait));
                    if (cancellationToken.IsCancellationRequested) return;
                    // Cleared after the first wait, so only one single-step gap ever occurs per
                    // press.
                    isFirstDelay = false;
                }
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Vpot:HandleScrubWheelMidi [{Connection.ContextId} {LogSpec()} Exception: {ex}]");
            }
        }

        /// <summary>
        /// Spins the knob image: one turn takes 1000 ms at speed 100 and 5000 ms at speed 0, and
        /// the position wraps within 0..127.
        /// </summary>
        private void HandleScrubWheelDisplay(object token)
        {
            try
            {
                CancellationToken cancellationToken = (CancellationToken)token;
                bool cw = IsCW;
                // Total turn time is 1000 + (100 − speed) * 40 ms; speed 50 gives 3000 ms over the
                // 0..127 range.
                int timeWait = Button_Common_Fader.GetDelayAndStepsize(1000 + (100 - settings.VPotSpeed) * 4000 / 100, 0, 127, out int stepsize);
                while (true)
                {
                    // Only the drawn position moves here; the MIDI thread does the sending
                    // separately.
                    MoveEndlessPosition(cw ? stepsize : -stepsize);
                    ShowValue();
                    WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(timeWait));
                    if (cancellationToken.IsCancellationRequested) return;
                }
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Vpot:HandleScrubWheelDisplay [{Connection.ContextId} {LogSpec()} Exception: {ex}]");
            }
        }

        private void MoveEndlessPosition(int steps)
        {
            // Wraps by 127 with a single correction: 125 + 5 gives 3, and 1 − 3 gives 125. Steps
            // must stay below 127 to land inside the range.
            EndlessPosition += steps;
            if (EndlessPosition < 0) EndlessPosition += 127;
            if (EndlessPosition > 127) EndlessPosition -= 127;
        }

        /// <summary>
        /// Full sweep time from the speed (or a non-zero speed variable): 250 ms at speed 100,
        /// 3000 ms at 50 and 10000 ms at 0.
        /// </summary>
        private int GetVPotTotalMoveTime()
        {
            // Example: speed 80 gives vs 20, so 250 + 340 + 250 = 840 ms.
            int vs = 100 - settings.VPotSpeed;
            // A speed variable overrides the setting only when it holds a non-zero int. Zero or a
            // value of another type keeps the setting.
            if (!string.IsNullOrWhiteSpace(settings.VPotSpeedVariable))
            {
                var res = Script.VariableController.GetVariable(Connection.ContextId, settings.VPotSpeedVariable);
                // The variable is clamped first, so 150 acts as 100 and gives 250 ms.
                if (res is int && (int)res != 0) vs = 100 - Tools.LimitToIntRange((int)res, 0, 100);
            }
            // Convert.ToInt32 rounds each term to the nearest whole number before adding.
            return 250 + Convert.ToInt32(0.85 * vs * vs) + Convert.ToInt32(12.5 * vs);
        }

        /// <summary>
        /// Scrub keys turn over 0..127; V-Pots use their configured range.
        /// </summary>
        private void GetMinMax(out int min, out int max)
        {
            if (IsScrubWheel)
            {
                min = 0;
                max = 127;
                return;
            }
            // V-Pot bounds are stored as strings in the settings and parsed on every call.
            min = Tools.GetInt(settings.VPotMinValue);
            max = Tools.GetInt(settings.VPotMaxValue);
        }

        #endregion

        #region Pairing

        public override void AttachButtonItem()
        {
            // Attaching is the same as publishing the current settings. UpdateButtonItem creates
            // the sync item when none exists.
            UpdateButtonItem();
        }

        public override void DetachButtonItem(bool calledInDispose = false)
        {
            // Multi-action instances never join the synchronizer.
            if (IsInMultiAction) return;
            // A detach not called from Dispose resets the flag, so the key can take neighbour
            // callbacks again.
            IsDisposing = calledInDispose;
            // Held so that a running NeighborsChanged_DoIt cannot read MySyncItem while it is
            // being detached.
            lock (NeighborLock)
            {
                // Any deferred update still waiting is cancelled before the item leaves the
                // synchronizer.
                DisposeNeighborChangedThreadToken();
                Button_VPot_Synchronizer.Detach(MySyncItem, calledInDispose);
                MySyncItem = null;
            }
        }

        /// <summary>
        /// Publishes this key's configuration to the synchronizer and works out its role. When the
        /// pairing keys changed, the old companion is told it may have lost its partner.
        /// </summary>
        public override void UpdateButtonItem()
        {
            if (IsInMultiAction) return;

            // Only an existing item can count as changed, and it is compared with the settings
            // before being overwritten.
            bool isNewItem = MySyncItem == null;
            bool changed = false;
            if (isNewItem) MySyncItem = new Button_VPot_SynchronizerItem();
            else changed = MySyncItem.SelectedCommand != settings.SelectedMidiCommand || MySyncItem.Channel != Channel || MySyncItem.Control != OnControl ||
                    MySyncItem.MidiIn != MidiIn || MySyncItem.MidiOut != MidiOut || MySyncItem.IsScrubWheel != IsScrubWheel ||
                    (IsControlledByScript && MySyncItem.ButtonRole != MyScriptConfiguredButtonRole);

            // Looked up by context ID before the update, so the partner from the previous
            // configuration is found even if this key now pairs elsewhere.
            var companion = Button_VPot_Synchronizer.GetCompanion(Connection.ContextId);

            MySyncItem.ID = Connection.ContextId;
            MySyncItem.Row = Row;
            MySyncItem.Column = Column;
            MySyncItem.DeviceID = Connection.DeviceId;
            MySyncItem.Action = Connection.StreamDeckConnection.UUID;
            MySyncItem.SelectedCommand = settings.SelectedMidiCommand;
            MySyncItem.Channel = Channel;
            MySyncItem.Control = OnControl;
            MySyncItem.Control_CW = OnControl.ToString();
            MySyncItem.Control_CCW = OffControl.ToString();
            MySyncItem.MidiIn = MidiIn;
            MySyncItem.MidiOut = MidiOut;
            MySyncItem.IsScrubWheel = IsScrubWheel;
            MySyncItem.IsControlledByScript = IsControlledByScript;
            MySyncItem.SelectedDesign = settings.SelectedVPotDesign;
            MySyncItem.Speed = settings.VPotSpeed;
            MySyncItem.SpeedVariable = settings.VPotSpeedVariable;
            MySyncItem.MinValue = Tools.GetInt(settings.VPotMinValue);
            MySyncItem.MaxValue = Tools.GetInt(settings.VPotMaxValue);
            MySyncItem.ActiveSpanIndication = settings.SelectedActiveSpan;
            MySyncItem.ScrubWheelSendSpeedSlow = settings.ScrubWheelSendSpeedSlow;
            MySyncItem.ScrubWheelSendSpeedFast = settings.ScrubWheelSendSpeedFast;
            MySyncItem.ScrubWheelRepititionStart = settings.SelectedScrubWheelRepititionStart;
            MySyncItem.ScrubWheelSingleStepTime = settings.ScrubWheelSingleStepTime;
            MySyncItem.VpotWaitDoublePressTimeBeforeSend = settings.VpotWaitDoublePressTimeBeforeSend;
            MySyncItem.VPotDontSendAfterDirectionSwitch = settings.VPotDontSendAfterDirectionSwitch;
            // The synchronizer calls back through these delegates when the partner changes or an
            // init sync is needed.
            MySyncItem.ItemChangedCallback = NeighborsChanged;
            MySyncItem.HandleInitSync = HandleInitSync;
            // Only script keys impose a role. Other keys get theirs from WhatIsMyRole below.
            if (IsControlledByScript) MySyncItem.ButtonRole = MyScriptConfiguredButtonRole;

            if (isNewItem)
            {
                // A newly placed key adopts the settings of an existing partner.
                if (Button_VPot_Synchronizer.Attach(MySyncItem)) CopySyncDataToSettings();
            }
            else Button_VPot_Synchronizer.Update(MySyncItem);

            // The old partner runs the default NeighborsChanged path, which rechecks its role
            // immediately.
            if (changed) companion?.ItemChangedCallback?.Invoke();

            // Recomputed after attach or update because the role depends on the current pairing.
            MyActiveButtonRole = Button_VPot_Synchronizer.WhatIsMyRole(MySyncItem);
        }

        /// <summary>
        /// Callback from the synchronizer. During the companion's disposal the update is deferred
        /// shortly so a burst of changes gives one update; runKeyPressed forwards a press or
        /// release from the companion.
        /// </summary>
        public void NeighborsChanged(bool calledInDispose = false, bool runScript = false, bool? runKeyPressed = null)
        {
            // Once this key is being disposed, callbacks from the synchronizer do nothing.
            if (IsDisposing) return;

            // Each dispose callback cancels the one still pending and starts a 50 ms timer.
            // Callbacks 20 ms apart lead to one update, 50 ms after the last.
            if (calledInDispose)
            {
                DisposeNeighborChangedThreadToken();
                NeighborsChangedThreadToken = new();
                new Thread(NeighborsChangedHandler).Start(NeighborsChangedThreadToken.Token);
            }
            else if (runKeyPressed != null)
            {
                // The null payload marks this as a forwarded press, which then starts this key's
                // own threads.
                if (runKeyPressed == true) KeyPressed(null);
                else KeyReleased(null);
            }
            else NeighborsChanged_DoIt();
        }

        private void NeighborsChangedHandler(object token)
        {
            CancellationToken cancellationToken = (CancellationToken)token;
            try
            {
                // The 50 ms delay is cut short only by cancellation, which drops the update.
                WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(50));
                if (cancellationToken.IsCancellationRequested) return;
                NeighborsChanged_DoIt();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Recomputes the role and takes over the companion's shared settings when they differ,
        /// saving only when a stored setting changed.
        /// </summary>
        private void NeighborsChanged_DoIt()
        {
            // Checked again because disposal may have started during the 50 ms delay.
            if (IsDisposing) return;
            lock (NeighborLock)
            {
                // A key detached in the meantime has nothing to recompute.
                if (MySyncItem == null) return;
                MyActiveButtonRole = Button_VPot_Synchronizer.WhatIsMyRole(MySyncItem);
                var companion = Button_VPot_Synchronizer.GetCompanion(MySyncItem);
                // Settings are copied only when they differ, and saved only when a stored value
                // actually changed.
                if (companion != null && !MySyncItem.HaveSameSettingsAs(companion))
                {
                    MySyncItem.CopySettings(companion);
                    if (CopySyncDataToSettings()) saveSettingsFromChild?.Invoke();
                }
                // Forced, so an empty title is still sent and clears a stale one.
                ShowValue(true);
            }
        }

        /// <summary>
        /// Copies the pair's shared settings into this key; returns true when a stored setting
        /// changed. The script value and texts are taken last.
        /// </summary>
        private bool CopySyncDataToSettings()
        {
            // Value tuples compare element by element, so only the fields listed here decide the
            // return value.
            var before = (settings.SelectedVPotDesign, settings.VPotSpeed, settings.VPotSpeedVariable, settings.VPotMinValue, settings.VPotMaxValue, settings.SelectedActiveSpan,
                settings.ScrubWheelSendSpeedSlow, settings.ScrubWheelSendSpeedFast, settings.SelectedScrubWheelRepititionStart, settings.ScrubWheelSingleStepTime);

            settings.SelectedVPotDesign = MySyncItem.SelectedDesign;
            settings.VPotSpeed = MySyncItem.Speed;
            settings.VPotSpeedVariable = MySyncItem.SpeedVariable;
            settings.VPotMinValue = MySyncItem.MinValue.ToString();
            settings.VPotMaxValue = MySyncItem.MaxValue.ToString();
            settings.SelectedActiveSpan = MySyncItem.ActiveSpanIndication;
            settings.VpotWaitDoublePressTimeBeforeSend = MySyncItem.VpotWaitDoublePressTimeBeforeSend;
            settings.VPotDontSendAfterDirectionSwitch = MySyncItem.VPotDontSendAfterDirectionSwitch;
            // Scrub timing is taken only by scrub keys, so a V-Pot keeps its own scrub fields.
            if (IsScrubWheel)
            {
                settings.ScrubWheelSendSpeedSlow = MySyncItem.ScrubWheelSendSpeedSlow;
                settings.ScrubWheelSendSpeedFast = MySyncItem.ScrubWheelSendSpeedFast;
                settings.SelectedScrubWheelRepititionStart = MySyncItem.ScrubWheelRepititionStart;
                settings.ScrubWheelSingleStepTime = MySyncItem.ScrubWheelSingleStepTime;
            }
            // The upper text and value display come from the pair only on the Upper key. An empty
            // value display keeps the current one.
            if (MySyncItem.ButtonRole == Button_VPot_SynchronizerItem.eButtonRole.Upper)
            {
                Text_Script = MySyncItem.TextUpper;
                if (!string.IsNullOrWhiteSpace(MySyncItem.ValueDisplayUpper)) settings.SelectedValueDisplay = MySyncItem.ValueDisplayUpper;
            }
            // Has an effect only on script keys, because of the CurrentValue setter.
            CurrentValue = MySyncItem.Value;

            return before != (settings.SelectedVPotDesign, settings.VPotSpeed, settings.VPotSpeedVariable, settings.VPotMinValue, settings.VPotMaxValue, settings.SelectedActiveSpan,
                settings.ScrubWheelSendSpeedSlow, settings.ScrubWheelSendSpeedFast, settings.SelectedScrubWheelRepititionStart, settings.ScrubWheelSingleStepTime);
        }

        /// <summary>
        /// Init commands run once per scripted pair, on the Lower key; an Upper key hands the
        /// request to its companion.
        /// </summary>
        public override void HandleInitSync()
        {
            // Unpaired or detached keys have no init sync to arrange.
            if (MyScriptConfiguredButtonRole == Button_VPot_SynchronizerItem.eButtonRole.Single || MySyncItem == null) return;
            var companion = Button_VPot_Synchronizer.GetCompanion(MySyncItem);
            if (companion == null) return;
            // Only the Lower key runs the init commands. An Upper key asks its companion to do so
            // through the companion's delegate.
            if (MyScriptConfiguredButtonRole == Button_VPot_SynchronizerItem.eButtonRole.Lower) engine?.HandleInitCommands(true);
            else companion.HandleInitSync?.Invoke();
        }

        private void DisposeNeighborChangedThreadToken()
        {
            try
            {
                // Only cancels. The pending thread then returns without updating.
                NeighborsChangedThreadToken?.Cancel();
            }
            catch { }
        }

        #endregion

        #region Display

        internal override void MessageSentEvent(IMessage message)
        {
            // Outgoing messages that concern this key redraw it, so the display follows what was
            // sent.
            if (ShouldICare(message)) ShowValue();
        }

        /// <summary>
        /// A scrub wheel turns its drawn knob one tick in the direction of the received message.
        /// </summary>
        internal override void MessageReceivedEvent(IMessage message)
        {
            if (!ShouldICare(message)) return;
            if (IsScrubWheel)
            {
                GetInfoFromMessage(message, out int control, out int value);
                // A message on the on control with the on value turns the knob forward one tick;
                // any other relevant message turns it back one.
                MoveEndlessPosition(control == OnControl && value == OnValue ? 1 : -1);
            }
            ShowValue();
        }

        /// <summary>
        /// Draws the knob for the value relative to the range start (min 20, max 100 and value 60
        /// is drawn as 40 of 80 steps) and shows the value text as title.
        /// </summary>
        public override void ShowValue(bool forceDisplay = false, bool calledInConstructor = false)
        {
            // Without a matching design no image is drawn, but the title is still set below.
            VPotItem item = VPotFileController.GetItem(settings.SelectedVPotDesign)?.Clone();
            GetMinMax(out int min, out int max);
            int value = CurrentValue;

            if (item != null)
            {
                // Unknown span names fall back to Volume.
                item.PotType = settings.SelectedActiveSpan switch
                {
                    "Pan" => VPotItem.eType.Pan,
                    "Position" => VPotItem.eType.Position,
                    "None" => VPotItem.eType.None,
                    _ => VPotItem.eType.Volume,
                };
                // Max keeps at least one step, so min equal to max does not give zero steps.
                item.MidiSteps = Math.Max(1, max - min);
                // Values outside the range are drawn at the nearest end.
                int shown = Tools.LimitToIntRange(value, min, max) - min;

                // A scrub key draws its free-running position on a 127-step, full-turn dial.
                if (IsScrubWheel)
                {
                    shown = EndlessPosition;
                    item.MaxAngle = 180;
                    item.MidiSteps = 127;
                    // A Volume design stays Volume; Pan and None become Position on the scrub
                    // dial.
                    if (item.PotType != VPotItem.eType.Volume) item.PotType = VPotItem.eType.Position;
                }

                // IsCW is passed to the renderer together with the rotation settings. The bitmap
                // is disposed once it is handed to the throttler.
                using (SKBitmap image = VPot_Display.GetButtonVpotImage(Connection.ContextId, ButtonPosition, item, shown, settings.RotationDirectionOnKnob, settings.RotationDirectionOnBG, IsCW))
                {
                    if (image != null) imageThrottler?.SetImage(image, calledInConstructor);
                }
            }

            // Scrub keys set no title and show only the spinning image.
            if (IsScrubWheel) return;
            // A script text takes priority over the formatted value on script keys.
            string text = IsControlledByScript && !string.IsNullOrEmpty(Text_Script) ? Text_Script : GetValueText(value, Tools.GetPositionPercent(value, min, max));
            // Empty titles are sent only when forced, so a blank text does not wipe the title on
            // every redraw.
            if (!string.IsNullOrEmpty(text) || forceDisplay) titleThrottler?.SetTitle(text);
        }

        #endregion

        #region Scripting

        /// <summary>
        /// Only the Lower key of a pair runs the script.
        /// </summary>
        internal override void AttachToScriptEvents(AttachFileFromChild _attachFileFromChild, ScriptMessageChangedFromChild _scriptMessageChangedFromChild, bool isJavascript)
        {
            // An Upper key drops its script events, so a pair never runs two scripts.
            if (MyActiveButtonRole == Button_VPot_SynchronizerItem.eButtonRole.Upper)
                DetachFromScriptEvents();
            else
                base.AttachToScriptEvents(_attachFileFromChild, _scriptMessageChangedFromChild, isJavascript);
        }

        /// <summary>
        /// Script entry point for the value; the Lower key passes it on to the pair.
        /// </summary>
        public void SetValue(int value)
        {
            // On a non-script key this assignment is ignored, and the redraw shows the MIDI value.
            CurrentValue = value;
            ShowValue();
            // Only a Lower key writes the value to the sync item and notifies its partner, so an
            // Upper key cannot push values back.
            if (MySyncItem?.ButtonRole == Button_VPot_SynchronizerItem.eButtonRole.Lower)
            {
                MySyncItem.Value = value;
                Button_VPot_Synchronizer.NotifyNeighbors(MySyncItem);
            }
        }

        internal override void ScriptEngine_ShowValueEvent(int? value, string text, bool isSecondary)
        {
            // Text is stored before the value, so SetValue's redraw already uses it.
            if (text != null) Text_Script = text;
            if (value != null) SetValue(value.Value);
            else if (text != null) ShowValue();
        }

        internal override void ScriptEngine_ShowTitleEvent(string title, bool isUpper = false)
        {
            if (isUpper)
            {
                // Only a Lower key can set the upper text. It stores the text in the sync item and
                // flags a sync for after the command finishes.
                if (MyActiveButtonRole == Button_VPot_SynchronizerItem.eButtonRole.Lower)
                {
                    MySyncItem.TextUpper = title;
                    syncAfterCommand = true;
                }
            }
            else
            {
                // The redraw is deferred to after the command through showAfterCommand.
                Text_Script = title;
                showAfterCommand = true;
            }
        }

        internal override void ScriptEngine_ShowDesignEvent(string path)
        {
            // A name known to the design controller is used; otherwise the given path is kept,
            // after known paths are replaced.
            string name = VPotFileController.GetItemPath(path);
            string design = Tools.ReplaceKnownPaths(string.IsNullOrWhiteSpace(name) ? path : name, true);
            // An unchanged design sets no flags, so nothing is redrawn, republished or saved.
            if (settings.SelectedVPotDesign != design)
            {
                settings.SelectedVPotDesign = design;
                attachFaderFileFromChild?.Invoke();
                showAfterCommand = true;
                updateButtonItemAfterCommand = true;
                saveAfterCommand = true;
            }
        }

        internal override void ScriptEngine_SetVpotSpanEvent(string selectedValue)
        {
            // Matches a span by its display name or internal name after trimming. An unknown name
            // is ignored.
            string span = settings.ActiveSpan?.FirstOrDefault(x => x.Name == selectedValue?.Trim() || x.InternalName == selectedValue?.Trim())?.InternalName;
            if (!string.IsNullOrWhiteSpace(span) && settings.SelectedActiveSpan != span)
            {
                settings.SelectedActiveSpan = span;
                showAfterCommand = true;
                updateButtonItemAfterCommand = true;
                saveAfterCommand = true;
            }
        }

        internal override void ScriptEngine_SetSpeedEvent(int value)
        {
            // An unchanged speed triggers neither a republish nor a save.
            if (settings.VPotSpeed != value)
            {
                settings.VPotSpeed = value;
                updateButtonItemAfterCommand = true;
                saveAfterCommand = true;
            }
        }

        internal override void ScriptEngine_SetMinMaxEvent(int? min, int? max, int? step, string algorithm, bool isForWhilePressed)
        {
            // A null bound is left as it is. Step, algorithm and the while-pressed flag have no
            // effect on this key.
            if (min != null) settings.VPotMinValue = min.Value.ToString();
            if (max != null) settings.VPotMaxValue = max.Value.ToString();
            // These flags are set even when neither bound changed.
            updateButtonItemAfterCommand = true;
            saveAfterCommand = true;
        }

        internal override void ScriptEngine_ShowImageEvent(string path)
        {
            SetImage(path);
        }

        internal override void ScriptEngine_SetStateEvent(uint state)
        {
            // State 1 maps to true; any other number maps to false.
            stateThrottler?.SetState(state == 1, false);
        }

        internal override void NotifyNeighbors()
        {
            // Pushes this key's sync item to its partner on request.
            Button_VPot_Synchronizer.NotifyNeighbors(MySyncItem);
        }

        #endregion

        private string LogSpec() => $"OutPort({settings.SelectedMidiOutPort}) InPort({settings.SelectedMidiInPort}) Row({Row}) Column({Column})";

        /// <summary>
        /// Pending neighbour updates are cancelled before leaving the synchronizer; then the
        /// sending threads are stopped.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // disposedValue makes later calls do nothing. The order is: drop the pending neighbour
            // update, leave the synchronizer (which also sets IsDisposing), stop the sending
            // threads, then dispose the base.
            if (!disposedValue)
            {
                if (disposing)
                {
                    DisposeNeighborChangedThreadToken();
                    DetachButtonItem(true);
                    DisposeVpotThreadToken();
                    base.Dispose(disposing);
                }
                disposedValue = true;
            }
        }
    }
}
