/*
 * Turns incoming MCU feedback and Stream Deck dial and touch gestures into redraws and outgoing
 * MCU messages for items 1 to 4, each with Tap, Press, Rotate and RotateWP sections. Switch,
 * fader, assignment and LCD events are checked against the active sections, and the first match
 * sets a flag and wakes the Queue_show_Processor2 thread, which redraws through ShowValue. Touches
 * pick an item by column and may run its Tap command. Dial presses, releases and turns either move
 * an item selector or send the selected item's command to the switch, Vpot or fader senders.
 * settings.selectedFader is the shared state, and short-lived threads driven by cancellation
 * tokens time the selector opening, the fader touch and the layout restore after a pressed turn.
 */
using BarRaider.SdTools;
using BarRaider.SdTools.Payloads;
using BarRaider.SdTools.Wrappers;
using Midi;
using Newtonsoft.Json;
using SkiaSharp;
using System;
using System.Linq;
using System.Threading;

namespace StreamDeck_Midi
{
    public partial class PluginActionMultiMCU : EncoderBase
    {
        /// <summary>
        /// Wakes the redraw thread when an incoming switch concerns one of items 1 to 4. A mute
        /// switch counts for an item whose active Rotate command is a fader, and Press and Tap need
        /// an active switch command. Matching then splits on the selected track: commands not for
        /// the selected track need the exact SendID, selected-track commands use sw.MatchGroup on
        /// the SendID, and fader items compare only the selected-track flag, not any ID. The first
        /// match triggers one redraw and ends the loop.
        /// </summary>
        private void MidiConnection_SwitchReceivedEvent(MCUSwitch sw)
        {
            for (int i = 1; i < 5; i++)
            {
                bool isFader = (multi_common.RotateCommand[i]?.IsFader ?? false) && sw.IsMute && multi_common.IsSectionActive("Rotate", i);
                // Outer filter skips items with nothing that reacts to switches; the inner test
                // then decides by track and ID.
                if (isFader || (multi_common.IsSectionActive("Press", i) && (multi_common.PressCommand[i]?.IsSwitch ?? false)) || (multi_common.IsSectionActive("Tap", i) && (multi_common.TapCommand[i]?.IsSwitch ?? false)))
                {
                    if ((isFader && sw.OnSelectedTrack && (multi_common.RotateCommand[i]?.IsForSelectedTrack ?? false)) ||
                        (isFader && !sw.OnSelectedTrack && !(multi_common.RotateCommand[i]?.IsForSelectedTrack ?? false)) ||
                        (multi_common.IsSectionActive("Press", i) && sw.ID == multi_common.PressCommand[i]?.SendID && !sw.OnSelectedTrack && !(multi_common.PressCommand[i]?.IsForSelectedTrack ?? false)) ||
                        (multi_common.IsSectionActive("Tap", i) && sw.ID == multi_common.TapCommand[i]?.SendID && !sw.OnSelectedTrack && !(multi_common.TapCommand[i]?.IsForSelectedTrack ?? false)) ||
                        (multi_common.IsSectionActive("Press", i) && (multi_common.PressCommand[i]?.IsForSelectedTrack ?? false) && sw.OnSelectedTrack && sw.MatchGroup(multi_common.PressCommand[i]?.SendID)) ||
                        (multi_common.IsSectionActive("Tap", i) && (multi_common.TapCommand[i]?.IsForSelectedTrack ?? false) && sw.OnSelectedTrack && sw.MatchGroup(multi_common.TapCommand[i]?.SendID))
                       )
                    {
                        TriggerShow();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Redraws when a fader message matches an active Rotate or RotateWP fader command, either
        /// by FaderNr or, for selected-track commands, by the fader being on the selected track.
        /// For example fader.Track 3 matches a command with FaderNr 3.
        /// </summary>
        private void MidiConnection_FaderReceivedEvent(MCUFader fader)
        {
            for (int i = 1; i < 5; i++)
            {
                if ((multi_common.IsSectionActive("Rotate", i) && (multi_common.RotateCommand[i]?.IsFader ?? false) && (fader.Track == multi_common.RotateCommand[i].FaderNr || (multi_common.RotateCommand[i].IsForSelectedTrack && fader.OnSelectedTrack))) ||
                    (multi_common.IsSectionActive("RotateWP", i) && (multi_common.RotateWPCommand[i]?.IsFader ?? false) && (fader.Track == multi_common.RotateWPCommand[i].FaderNr || (multi_common.RotateWPCommand[i].IsForSelectedTrack && fader.OnSelectedTrack))))
                {
                    TriggerShow();
                    break;
                }
            }
        }

        /// <summary>
        /// Any active Press section whose command is an assignment triggers one redraw; items
        /// without such a command do not react.
        /// </summary>
        private void MidiConnection_AssignmentReceivedEvent(string data)
        {
            for (int i = 1; i < 5; i++)
            {
                if (multi_common.IsSectionActive("Press", i) && (multi_common.PressCommand[i]?.IsAssignment ?? false))
                {
                    TriggerShow();
                    break;
                }
            }
        }

        /// <summary>
        /// Redraws only for an item whose Rotate title shows LCD text and whose Rotate command's
        /// Track equals trackNr, so LCD updates for other strips cause no redraw.
        /// </summary>
        private void MidiConnection_LCDReceivedEvent(int trackNr, string upperRow, string lowerRow)
        {
            for (int i = 1; i < 5; i++)
            {
                if (multi_common.IsSectionActive("Rotate", i) && ReferencesLCD(i) && (multi_common.RotateCommand[i]?.Track == trackNr))
                {

                    TriggerShow();
                    break;
                }
            }
        }

        /// <summary>
        /// True when the item's active Rotate command is a channel-strip fader and its
        /// Rotate_TitleText holds the #LCDU# or #LCDL# placeholder.
        /// </summary>
        private bool ReferencesLCD(int idx) => multi_common.IsSectionActive("Rotate", idx) && (multi_common.RotateCommand[idx]?.IsFader ?? false) && (multi_common.RotateCommand[idx]?.IsChannelStrip ?? false) && (GSV("Rotate_TitleText", idx).Contains("#LCDU#") || GSV("Rotate_TitleText", idx).Contains("#LCDL#"));

        /// <summary>
        /// The flag is set before ShowContinue is signalled, so the woken thread finds a pending
        /// redraw. Several triggers before it runs fold into one ShowValue call, since DoShow is
        /// only a bool.
        /// </summary>
        private void TriggerShow()
        {
            DoShow = true;
            ShowContinue.Set();
        }

        /// <summary>
        /// Redraw worker that runs until its token is cancelled. DoShow is cleared before
        /// ShowValue, so a trigger arriving during a redraw sets it again and is drawn on the next
        /// pass instead of being lost.
        /// </summary>
        private void Queue_show_Processor2(object token)
        {
            CancellationToken ct = (CancellationToken)token;

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:Queue_show2 [" + this.Connection.ContextId + " Thread start]");
            while (true)
            {
                try
                {
                    if (DoShow)
                    {
                        DoShow = false;
                        ShowValue(false);
                    }

                    // Returns on cancellation, on a ShowContinue signal or after 2 seconds, so
                    // DoShow and the token are rechecked at least that often.
                    WaitHandle.WaitAny(new WaitHandle[] { ct.WaitHandle, ShowContinue }, TimeSpan.FromMilliseconds(2000));

                    if (ct.IsCancellationRequested)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:Queue_show2 [" + this.Connection.ContextId + " Thread stop]");
                        return;
                    }
                }
                catch (ThreadAbortException tex)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:Queue_show2 [" + this.Connection.ContextId + " Thread stop (tex)]");
                    return;
                }
                catch (InvalidOperationException iex)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:Queue_show2 [" + this.Connection.ContextId + " Thread stop (iex)]");
                    return;
                }
                catch (Exception ex)
                {
                    // Unexpected exceptions are logged at ERROR level and then end the thread just
                    // as cancellation does, so no further redraws come from it.
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"MultiMCU:Queue_show2 [" + this.Connection.ContextId + $" WaitAny.Exception: {ex.ToString()}]");
                    return;
                }
            }
        }

        //---------------------------------------------------
        //          BarRaider's hooks
        //---------------------------------------------------

        public async override void TouchPress(TouchpadPressPayload payload)
        {
            SKPoint touchPoint = new SKPoint((float)payload.TapPosition[0], (float)payload.TapPosition[1]);
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:TouchPress [{this.Connection?.ContextId}  touchPoint={touchPoint}]");

            // Each item owns a column of this width on the touch strip.
            int width = multi_common.GetFaderWidth();

            // Column index from x, counting from 1: with width 50 and X 120, floor(2.4) + 1 gives
            // item 3. A touch below y 90 gives 0, which clears the selection.
            int tp = Convert.ToInt32(Math.Floor((double)(touchPoint.X / width)) + 1);
            if (touchPoint.Y > 90) tp = 0;

            if (tp != 0)
            {
                // changed defers saving and redrawing for a new selection until after any tap
                // action.
                bool changed = false;
                if (tp != settings.selectedFader)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"Multi:TouchPress [{this.Connection?.ContextId} select item ]");
                    settings.selectedFader = tp;
                    changed = true;
                }

                // Only the top band, y below 30, runs the Tap command, and it is checked against
                // the newly selected item, so one touch on another column both selects and taps
                // it. Touches between 30 and 90 only select.
                if (touchPoint.Y < 30 && (multi_common?.IsSectionActive("Tap", settings.selectedFader) ?? false))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"Multi:TouchPress [{this.Connection?.ContextId} run action ]");
                    // The tap state icon is shown only when enabled and an on or off icon is
                    // configured, and the value is redrawn before the command is sent.
                    if (GBV("Tap_ShowStateIcon", settings.selectedFader) && (GBV("Tap_UseOnIcon", settings.selectedFader) || GBV("Tap_UseOffIcon", settings.selectedFader))) multi_common.ShowIcon(false, true);
                    ShowValue(false);
                    DoTap();
                }

                if (changed)
                {
                    SaveSettings();
                    ShowValue(false);
                }
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"Multi:TouchPress [{this.Connection?.ContextId} unselect all ]");
                // 0 is the no-selection value on which DoTap, DoPress, DialUp and DialRotate
                // return early.
                settings.selectedFader = 0;
                SaveSettings();
                ShowValue(false);
            }
        }

        /// <summary>
        /// Sends the selected item's Tap command only when its section is active and the command is
        /// a switch; other Tap command types do nothing here.
        /// </summary>
        private void DoTap()
        {
            if (settings.selectedFader == 0) return;
            if (multi_common?.IsSectionActive("Tap", settings.selectedFader) ?? false)
            {
                if (multi_common?.TapCommand[settings.selectedFader].IsSwitch ?? false)
                {
                    Dial_Switch(multi_common?.TapCommand[settings.selectedFader]);
                }
            }
        }

        /// <summary>
        /// Start of a press gesture: isRotated is reset so DialUp can tell a plain press from a
        /// pressed turn, and any fader touch still held is released. In "Rotate" selection mode a
        /// timer thread is armed that opens the item selector if the dial stays down for
        /// ItemSelectionTime ms without turning.
        /// </summary>
        public override void DialDown(DialPayload payload)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:DialDown [{this.Connection?.ContextId}]");
            isPressed = true;
            isRotated = false;
            SendFaderTouchOffWithLock();
            isSelector = false;

            if (settings.selectedItemSelection == "Rotate")
            {
                SelectorDelay = ItemSelectionTime;
                SelectorThreadToken = new();
                SelectorThread = new Thread(SelectorHandler);
                SelectorThread.Start(SelectorThreadToken.Token);
            }
        }

        /// <summary>
        /// Selector timer: waits SelectorDelay ms, and DialUp or DialRotate cancel the token to
        /// stop it. If the wait runs out, the selector opens and is drawn. Any exception is
        /// swallowed, so the thread simply ends.
        /// </summary>
        private void SelectorHandler(object token)
        {
            try
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"DialMCU:SelectorHandler [{this.Connection?.ContextId} start]");
                CancellationToken ct = (CancellationToken)token;

                WaitHandle.WaitAny(new WaitHandle[] { ct.WaitHandle }, TimeSpan.FromMilliseconds(SelectorDelay));

                if (ct.IsCancellationRequested)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"DialMCU:SelectorHandler [{this.Connection?.ContextId} cancelled]");
                    return;
                }
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"DialMCU:SelectorHandler [{this.Connection?.ContextId} showing selector]");
                isSelector = true;
                ShowValue(true);
            }
            catch
            {

            }
        }

        public override void DialUp(DialPayload payload)
        {
            // Cancelling first stops a selector that has not opened yet.
            SelectorThreadToken?.Cancel();

            isPressed = false;

            // A release with no turn in between.
            if (!isRotated)
            {
                // A release after the selector appeared, with no turn, only closes the selector.
                // The press action does not run.
                if (isSelector)
                {
                    isSelector = false;
                    ShowValue(true);
                    return;
                }
                else if (settings.selectedItemSelection == "Press")
                {
                    // In "Press" selection mode a plain press cycles the selection and never runs
                    // the Press command: with currentItems 3, item 3 wraps to 1, and 0 becomes 1.
                    if (settings.selectedFader < multi_common.currentItems) settings.selectedFader++; else settings.selectedFader = 1;
                    SaveSettings();
                    ShowValue(true);
                    return;
                }

                if (settings.selectedFader == 0) return;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:DialUp [{this.Connection?.ContextId} NOT isRotated]");
                DoPress();
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:DialUp [{this.Connection?.ContextId} isRotated]");
                // A turn with the selector open changed selectedFader in DialRotate, and the new
                // choice is saved only here, on release.
                if (isSelector)
                {
                    isSelector = false;
                    ShowValue(true);
                    SaveSettings();
                }
                else
                {
                    if (settings.selectedFader == 0) return;
                    // After a pressed turn the fader touch is released, PressReleaseTime lets
                    // DialRotate drop ticks within 200 ms of the release, and the restore timer is
                    // restarted so only the last release's 1.5 s countdown survives.
                    SendFaderTouchOffWithLock();
                    PressReleaseTime = DateTime.Now;
                    RotateThreadToken?.Cancel();
                    RotateThreadToken = new();
                    RotateThread = new Thread(RotateHandler);
                    RotateThread.Start(RotateThreadToken.Token);
                }
            }
        }

        /// <summary>
        /// Runs the selected item's Press command. handled is true only when Dial_Switch has
        /// already redrawn, so the final ShowValue draws at most once. An inactive Press section or
        /// a non-switch command only redraws.
        /// </summary>
        private void DoPress()
        {
            if (settings.selectedFader == 0) return;
            bool handled = false;

            if (multi_common?.IsSectionActive("Press", settings.selectedFader) ?? false)
            {
                if (multi_common?.PressCommand[settings.selectedFader].IsSwitch ?? false)
                {
                    handled = Dial_Switch(multi_common?.PressCommand[settings.selectedFader]);
                }
                // The press state icon is shown only when enabled and an on or off icon is
                // configured.
                if (GBV("Press_ShowStateIcon", settings.selectedFader) && (GBV("Press_UseOnIcon", settings.selectedFader) || GBV("Press_UseOffIcon", settings.selectedFader))) multi_common.ShowIcon(true, false);
            }

            if (!handled) ShowValue(false);
        }

        /// <summary>
        /// A turn either moves the open selector or acts on the selected item's Rotate command when
        /// the dial is up or its RotateWP command when it is down.
        /// </summary>
        public async override void DialRotate(DialRotatePayload payload)
        {
            // Any turn cancels the pending selector timer, so turning soon after pressing keeps
            // the selector closed.
            SelectorThreadToken?.Cancel();
            if (isSelector)
            {
                // The selector moves one item per event whatever the tick count and stops at 1 and
                // at currentItems instead of wrapping. isRotated makes DialUp close and save it.
                if (payload.Ticks > 0)
                {
                    if (settings.selectedFader < multi_common.currentItems)
                    {
                        settings.selectedFader++;
                        ShowValue(true);
                    }
                }
                else
                {
                    if (settings.selectedFader > 1)
                    {
                        settings.selectedFader--;
                        ShowValue(true);
                    }
                }
                isRotated = true;
                return;
            }

            // Turns are ignored with nothing selected or when the section for the current press
            // state is inactive.
            if (settings.selectedFader == 0) return;
            else if (!payload.IsDialPressed && !multi_common.IsSectionActive("Rotate", settings.selectedFader)) return;
            else if (payload.IsDialPressed && !multi_common.IsSectionActive("RotateWP", settings.selectedFader)) return;

            // Ticks within 200 ms of a pressed turn's release are dropped, e.g. a tick 150 ms
            // after release is ignored.
            if (PressReleaseTime.AddMilliseconds(200) > DateTime.Now)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:DialRotate [{this.Connection?.ContextId} Dial rotation too close to press release, ignoring]");
                return;
            }

            isPressed = payload.IsDialPressed;
            isRotating = true;
            // The first tick since the last touch-off sets isFirstRotatedTouch, so SendFaderTouch
            // sends touch-on once per gesture.
            if (!isRotatedTouch) { isRotatedTouch = true; isFirstRotatedTouch = true; }

            if (isPressed)
            {
                // With RotateWP_selectedArea "Same", a pressed turn drives the Rotate command with
                // RotateWP's step and step type, while keeping Rotate's min, max and fader-touch
                // settings.
                if (GSV("RotateWP_selectedArea", settings.selectedFader) == "Same" && multi_common.IsSectionActive("Rotate", settings.selectedFader))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:DialRotate [{this.Connection?.ContextId} RotateWP, Same, tics={payload.Ticks}]");
                    if (multi_common.RotateCommand[settings.selectedFader].IsPair) DialRotate_Pair(multi_common.RotateCommand[settings.selectedFader], payload.Ticks);
                    else if (multi_common.RotateCommand[settings.selectedFader].IsFader) DialRotate_Fader(multi_common.RotateCommand[settings.selectedFader], payload.Ticks, GSV("Rotate_CC_Min", settings.selectedFader), GSV("Rotate_CC_Max", settings.selectedFader), GSV("RotateWP_CC_Step1", settings.selectedFader), GBV("Rotate_SendFaderTouch", settings.selectedFader), GSV("RotateWP_SelectedStepType", settings.selectedFader));
                    else if (multi_common.RotateCommand[settings.selectedFader].IsVpot) DialRotate_Vpot(multi_common.RotateCommand[settings.selectedFader], payload.Ticks, GSV("Rotate_CC_Min", settings.selectedFader), GSV("Rotate_CC_Max", settings.selectedFader), GSV("RotateWP_CC_Step1", settings.selectedFader), GSV("RotateWP_SelectedStepType", settings.selectedFader));
                    else if (multi_common.RotateCommand[settings.selectedFader].IsSwitch) Dial_Switch(multi_common.RotateCommand[settings.selectedFader], payload.Ticks);
                }
                else if (multi_common.IsSectionActive("RotateWP", settings.selectedFader))
                {
                    MCUButtonCommand command = multi_common.RotateWPCommand[settings.selectedFader];
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:DialRotate [{this.Connection?.ContextId} RotateWP, Not Same, tics={payload.Ticks}]");
                    if (multi_common.RotateWPCommand[settings.selectedFader].IsPair) DialRotate_Pair(multi_common.RotateWPCommand[settings.selectedFader], payload.Ticks);
                    else if (multi_common.RotateWPCommand[settings.selectedFader].IsFader) DialRotate_Fader(multi_common.RotateWPCommand[settings.selectedFader], payload.Ticks, GSV("RotateWP_CC_Min", settings.selectedFader), GSV("RotateWP_CC_Max", settings.selectedFader), GSV("RotateWP_CC_Step1", settings.selectedFader), GBV("RotateWP_SendFaderTouch", settings.selectedFader), GSV("RotateWP_SelectedStepType", settings.selectedFader));
                    else if (multi_common.RotateWPCommand[settings.selectedFader].IsVpot) DialRotate_Vpot(multi_common.RotateWPCommand[settings.selectedFader], payload.Ticks, GSV("RotateWP_CC_Min", settings.selectedFader), GSV("RotateWP_CC_Max", settings.selectedFader), GSV("RotateWP_CC_Step1", settings.selectedFader), GSV("RotateWP_SelectedStepType", settings.selectedFader));
                    else if (multi_common.RotateWPCommand[settings.selectedFader].IsSwitch) Dial_Switch(multi_common.RotateWPCommand[settings.selectedFader], payload.Ticks);
                }
                // Marks a pressed turn, so DialUp skips the Press command and starts the layout
                // restore timer.
                isRotated = true;

            }
            else
            {
                if (!multi_common.IsSectionActive("Rotate", settings.selectedFader)) return;

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:DialRotate [{this.Connection?.ContextId} Rotate, tics={payload.Ticks}]");
                // An unpressed turn uses Rotate's own step settings, and the order Pair, fader,
                // Vpot, switch picks the first type that fits.
                if (multi_common.RotateCommand[settings.selectedFader].ButtonType == MCUButtonCommand.eButtonType.Pair) DialRotate_Pair(multi_common.RotateCommand[settings.selectedFader], payload.Ticks);
                else if (multi_common.RotateCommand[settings.selectedFader].IsFader) DialRotate_Fader(multi_common.RotateCommand[settings.selectedFader], payload.Ticks, GSV("Rotate_CC_Min", settings.selectedFader), GSV("Rotate_CC_Max", settings.selectedFader), GSV("Rotate_CC_Step", settings.selectedFader), GBV("Rotate_SendFaderTouch", settings.selectedFader), GSV("Rotate_SelectedStepType", settings.selectedFader));
                else if (multi_common.RotateCommand[settings.selectedFader].IsVpot) DialRotate_Vpot(multi_common.RotateCommand[settings.selectedFader], payload.Ticks, GSV("Rotate_CC_Min", settings.selectedFader), GSV("Rotate_CC_Max", settings.selectedFader), GSV("Rotate_CC_Step", settings.selectedFader), GSV("Rotate_SelectedStepType", settings.selectedFader));
                else if (multi_common.RotateCommand[settings.selectedFader].IsSwitch) Dial_Switch(multi_common.RotateCommand[settings.selectedFader], payload.Ticks);
            }
        }

        /// <summary>
        /// A Pair turns direction into a switch: clockwise ticks pick the Hold command whose
        /// SwitchNr equals ItemReference, other ticks SubItemReference. If the layout has no such
        /// command, nothing is sent. Ch.SelectedSelPlusMinus goes straight to Dial_Switch.
        /// </summary>
        private void DialRotate_Pair(MCUButtonCommand command, int ticks)
        {
            if (command.ID == "Ch.SelectedSelPlusMinus") Dial_Switch(command, ticks);
            else
            {
                var c = multi_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.ButtonType == MCUButtonCommand.eButtonType.Hold && x.SwitchNr == (ticks > 0 ? command.ItemReference : command.SubItemReference)).FirstOrDefault();
                if (c is not null) Dial_Switch(c, ticks);
            }
        }

        /// <summary>
        /// Sends a switch command and returns true only when it has already redrawn, so DoPress can
        /// skip its own ShowValue. The previous channel is deselected first, and that result is
        /// ANDed with the send result, so either failure shows as an error. For
        /// Ch.SelectedSelPlusMinus the layout commands with SwitchNr 49 and 48 are passed as plus
        /// and minus along with ticks, and the redraw receives the error flag and the selected
        /// result.
        /// </summary>
        private bool Dial_Switch(MCUButtonCommand command, int ticks = 0)
        {
            bool handled = false;

            bool allOk = mackie_Common.DeselectPreviousChannel(command);

            if (command.ID == "Ch.SelectedSelPlusMinus")
            {
                var plus = multi_common.SelectedLayoutFile?.GetCommands()?.Where(m => m.SwitchNr == 49).FirstOrDefault();
                var minus = multi_common.SelectedLayoutFile?.GetCommands()?.Where(m => m.SwitchNr == 48).FirstOrDefault();
                allOk &= mackie_Common.SelectedChannelPlusMinus(minus, plus, ticks, out bool selected);
                ShowValue(false, ticks, !allOk, selected);
                handled = true;
            }
            else
            {
                allOk &= mackie_Common.Dial_SendSwitch(command.SendID, command.ModifierID, command.IsForSelectedTrack);
                // A successful plain switch send returns false and leaves the redraw to the
                // caller.
                if (!allOk)
                {
                    ShowValue(false, ticks, true);
                    handled = true;
                }
            }

            return handled;
        }

        /// <summary>
        /// Vpot turn: the step from Tools.GetStep uses the range 0..63 for endless items and 0..127
        /// otherwise, is made positive and capped at 63, and the tick sign gives the direction.
        /// displayTicks halves the step for the display but keeps at least one: step 10 with ticks
        /// -3 gives -5, and step 1 gives ±1.
        /// </summary>
        private void DialRotate_Vpot(MCUButtonCommand command, int ticks, string min, string max, string step, string selectedStepType)
        {
            multi_common.HandleStreamDeckLayout();

            int sticks = Math.Abs(Tools.GetStep(ticks, step, "0", multi_common.IsEndless(settings.selectedFader) ? "63" : "127", selectedStepType));
            sticks = Math.Min(sticks, 63);

            int displayTicks = Math.Max(sticks / 2, 1) * Math.Sign(ticks);

            sticks = Math.Min(sticks, 63);


            if (command.Area == "Ch.Selected")
            {
                // With the selected track unknown nothing is sent, and only the display is
                // redrawn.
                if (!midiSelectedConnection.SelectedTrackKnown)
                {
                    ShowValue(false, ticks, false, true);
                }
                else
                {
                    bool isClockwise = ticks > 0;
                    // The selected-track connection always addresses Vpot 0.
                    bool b = midiSelectedConnection.Send_Vpot(0, isClockwise, sticks);
                    // A redraw happens only for endless items or on failure, with the error flag
                    // set from the send result.
                    if (multi_common.IsEndless(settings.selectedFader) || !b) ShowValue(false, displayTicks, !b);
                }
            }
            else
            {
                bool isClockwise = ticks > 0;
                bool r, l;
                r = l = midiConnection.Send_Vpot(command.VpotNr, isClockwise, sticks);
                if (multi_common.IsEndless(settings.selectedFader) || !l) ShowValue(false, displayTicks, !l);
            }
        }

        /// <summary>
        /// Fader turn: the signed step from Tools.GetStep is added to the fader's current value,
        /// scaled by 128 unless the item shows the full fader value, and reversed when min is above
        /// max. E.g. value 8192, step 2, min 0, max 127 and the scaled view give 8192 + 256 = 8448,
        /// which is then clamped by LimitToFaderRange. No redraw happens here.
        /// </summary>
        private void DialRotate_Fader(MCUButtonCommand command, int ticks, string min, string max, string step, bool sendFaderTouch, string selectedStepType)
        {
            multi_common.HandleStreamDeckLayout();

            int sticks = Tools.GetStep(ticks, step, min, max, selectedStepType);

            if (command.Area == "Ch.Selected")
            {
                if (!midiSelectedConnection.SelectedTrackKnown)
                {
                    ShowValue(false, ticks, false, true);
                }
                else
                {
                    SendFaderTouch(command, true, sendFaderTouch);

                    // The selected-track connection always uses fader 0.
                    var fader = midiSelectedConnection.Get_Fader(0);
                    int sway = (Tools.GetInt(min) < Tools.GetInt(max)) ? 1 : -1;
                    int value = fader.Value + (sticks * sway) * (multi_common.IsShowingFullFaderValue(settings.selectedFader) ? 1 : 128);

                    value = LimitToFaderRange(value, min, max);

                    bool b = midiSelectedConnection.Send_Fader(0, value);
                }
            }
            else
            {
                SendFaderTouch(command, false, sendFaderTouch);

                var fader = midiConnection.Get_Fader(command.FaderNr);
                int sway = (Tools.GetInt(min) < Tools.GetInt(max)) ? 1 : -1;
                int value = fader.Value + (sticks * sway) * (multi_common.IsShowingFullFaderValue(settings.selectedFader) ? 1 : 128);

                value = LimitToFaderRange(value, min, max);

                bool b = midiConnection.Send_Fader(command.FaderNr, value);
            }
        }

        /// <summary>
        /// When enabled, sends fader touch-on only on the first tick of a turn gesture, under
        /// FaderTouchLock so it cannot interleave with a touch-off from another thread. The switch
        /// is 123 for the selected channel and FaderNr + 104 otherwise, so fader 2 gives 106. The
        /// earlier touch is released first, so FaderTouchSwitch holds at most one switch. Each call
        /// cancels the last FaderTouchHandler token and starts a new thread.
        /// </summary>
        private void SendFaderTouch(MCUButtonCommand command, bool isSelectedChannel, bool sendFaderTouch)
        {
            if (sendFaderTouch)
            {
                lock (FaderTouchLock)
                {
                    if (isFirstRotatedTouch)
                    {
                        SendFaderTouchOff();
                        FaderTouchOnSelectedChannel = isSelectedChannel;
                        FaderTouchSwitch = (isSelectedChannel ? 123 : command.FaderNr + 104);
                        if (isSelectedChannel) midiSelectedConnection.Send_Switch(FaderTouchSwitch, true);
                        else midiConnection.Send_Switch(FaderTouchSwitch, true);
                        isFirstRotatedTouch = false;
                    }

                    FaderTouchThreadToken?.Cancel();
                    FaderTouchThreadToken = new();
                    FaderTouchThread = new Thread(FaderTouchHandler);
                    FaderTouchThread.Start(FaderTouchThreadToken.Token);
                }
            }
        }

        /// <summary>
        /// Entry point for callers that do not already hold FaderTouchLock.
        /// </summary>
        private void SendFaderTouchOffWithLock()
        {
            lock (FaderTouchLock)
            {
                SendFaderTouchOff();
            }
        }

        /// <summary>
        /// The caller must hold FaderTouchLock. 0 means no touch is held. Off goes to the same
        /// connection that received the on, and the state is then reset so the next turn sends
        /// touch-on again.
        /// </summary>
        private void SendFaderTouchOff()
        {
            if (FaderTouchSwitch == 0) return;
            if (FaderTouchOnSelectedChannel) midiSelectedConnection.Send_Switch(FaderTouchSwitch, false);
            else midiConnection.Send_Switch(FaderTouchSwitch, false);
            FaderTouchSwitch = 0;
            isFirstRotatedTouch = false;
            isRotatedTouch = false;
        }

        /// <summary>
        /// Clamps a fader value to the item's min and max. Settings with max up to 127 are taken as
        /// the 0..127 scale and multiplied by 128 first, so min 0 and max 100 give 0..12800. If
        /// either setting fails to parse as an int, the result is 0.
        /// </summary>
        private int LimitToFaderRange(int value, string smin, string smax)
        {
            if (int.TryParse(smin, out int  min) && int.TryParse(smax, out int  max))
            {
                if (max <= 127) { min *= 128; max *= 128; }

                return Tools.LimitToIntRange(value, min, max); 
            }
            return 0;
        }

        /// <summary>
        /// Restore timer after a pressed turn: unless cancelled within 1500 ms, it clears isPressed
        /// and isRotating and redraws when HandleStreamDeckLayout returns false. DialUp cancels the
        /// previous token before starting a new one. Any exception is swallowed.
        /// </summary>
        private void RotateHandler(object token)
        {
            try
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:RotateHandler [{this.Connection?.ContextId} start]");
                CancellationToken ct = (CancellationToken)token;

                WaitHandle.WaitAny(new WaitHandle[] { ct.WaitHandle }, TimeSpan.FromMilliseconds(1500));

                if (ct.IsCancellationRequested)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:RotateHandler [{this.Connection?.ContextId} cancelled]");
                    return;
                }
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:RotateHandler [{this.Connection?.ContextId} restoring layout]");
                isPressed = false;
                isRotating = false;
                if (!multi_common.HandleStreamDeckLayout()) ShowValue(false);
            }
            catch
            {

            }
        }
    }
}
