/*
 * Reacts to Mackie Control messages from the MIDI connection and to dial gestures, keeping the
 * dial's display and its sent commands in step. Switch, fader, assignment and LCD events are
 * matched against the configured Rotate, RotateWP, Press and tap commands. A match only sets
 * DoShow and signals ShowContinue, and the Queue_show_Processor2 loop does the redraw, so several
 * events arriving before it wakes cause one repaint. DialDown may start a selector timer,
 * DialRotate either moves the selector or sends ticks to the pair, fader, vpot or switch handlers,
 * and DialUp either commits the chosen area or performs the press. The isPressed and isRotated
 * properties pass the gesture state on to dial_common.
 */
using System;
using System.Threading;
using System.Linq;

using BarRaider.SdTools;
using BarRaider.SdTools.Payloads;
using DisplayController.Dial;

using Midi;
using DisplayController.Data;

namespace StreamDeck_Midi
{
    public partial class PluginActionDialMCU : EncoderBase
    {
        #region Private Methods

        #region MidiConnection Events
        /// <summary>
        /// Decides whether an incoming switch state concerns this dial. The outer test checks that
        /// some active section sends a switch at all, or that a fader's mute belongs with the
        /// rotate command. Only then does the inner test match the switch itself.
        /// </summary>
        private void MidiConnection_SwitchReceivedEvent(MCUSwitch sw)
        {
            // True when rotate drives a fader and the incoming switch is a mute, so the mute state
            // of the fader's track is shown together with the fader.
            bool isRotateUsingSameFunctionAsPress = (dial_common.RotateCommand?.IsFader ?? false) && sw.IsMute && dial_common.IsSectionActive("Rotate");

            // Each clause pairs a section with the command it actually sends. A tap section set to
            // reuse the press action is checked against PressCommand instead of its own tap
            // command.
            if ((isRotateUsingSameFunctionAsPress && dial_common.IsSectionActive("Rotate")) ||  // Mute button for Fader
                (dial_common.IsSectionActive("Press") && dial_common.PressCommand?.IsSwitch == true) ||  // Only if used for something else
                (dial_common.IsSectionActive("Tap_Right") && !dial_common.IsSectionUsingPress("Tap_Right") && dial_common.TapRightCommand?.IsSwitch == true) ||  // Only if used for something else
                (dial_common.IsSectionActive("Tap_Right") && dial_common.IsSectionUsingPress("Tap_Right") && dial_common.PressCommand?.IsSwitch == true) ||  // Only if used for something else
                (dial_common.IsSectionActive("Tap_Left") && !dial_common.IsSectionUsingPress("Tap_Left") && dial_common.TapLeftCommand?.IsSwitch == true) ||  // Only if used for something else
                (dial_common.IsSectionActive("Tap_Left") && dial_common.IsSectionUsingPress("Tap_Left") && dial_common.PressCommand?.IsSwitch == true))  // Only if used for something else
            {
                // There are three kinds of match. The first is a mute on the fader's track, or on
                // the selected track when the fader follows selection. The second is an exact send
                // ID for a command bound to a fixed track. The third is any selected-track switch
                // whose group matches the send ID via MatchGroup, for commands that follow
                // selection. For example, a press command with SendID X that does not follow
                // selection matches only when sw.ID is X and OnSelectedTrack is false.
                bool isIdentifiable =
                    (isRotateUsingSameFunctionAsPress && sw.Track == dial_common.RotateCommand?.Track) ||
                    (isRotateUsingSameFunctionAsPress && ((MCUProtocolItem) sw).OnSelectedTrack && dial_common.RotateCommand?.IsForSelectedTrack == true) || // Always trigger on selected
                    (dial_common.IsSectionActive("Press") && sw.ID == dial_common.PressCommand?.SendID && !((MCUProtocolItem)sw).OnSelectedTrack && dial_common.PressCommand?.IsForSelectedTrack != true) || // Individual dials
                    (dial_common.IsSectionActive("Tap_Right") && !dial_common.IsSectionUsingPress("Tap_Right") && sw.ID == dial_common.TapRightCommand?.SendID && !((MCUProtocolItem)sw).OnSelectedTrack && dial_common.TapRightCommand?.IsForSelectedTrack != true) || // Individual dials
                    (dial_common.IsSectionActive("Tap_Right") && dial_common.IsSectionUsingPress("Tap_Right") && sw.ID == dial_common.PressCommand?.SendID && !((MCUProtocolItem)sw).OnSelectedTrack && dial_common.PressCommand?.IsForSelectedTrack != true) || // Individual dials
                    (dial_common.IsSectionActive("Tap_Left") && !dial_common.IsSectionUsingPress("Tap_Left") && sw.ID == dial_common.TapLeftCommand?.SendID && !((MCUProtocolItem)sw).OnSelectedTrack && dial_common.TapLeftCommand?.IsForSelectedTrack != true) || // Individual dials
                    (dial_common.IsSectionActive("Tap_Left") && dial_common.IsSectionUsingPress("Tap_Left") && sw.ID == dial_common.PressCommand?.SendID && !((MCUProtocolItem)sw).OnSelectedTrack && dial_common.PressCommand?.IsForSelectedTrack != true) || // Individual dials
                    (dial_common.IsSectionActive("Press") && dial_common.PressCommand?.IsForSelectedTrack == true && ((MCUProtocolItem)sw).OnSelectedTrack && sw.MatchGroup(dial_common.PressCommand?.SendID)) || // All Selected dials
                    (dial_common.IsSectionActive("Tap_Right") && !dial_common.IsSectionUsingPress("Tap_Right") && dial_common.TapRightCommand?.IsForSelectedTrack == true && ((MCUProtocolItem)sw).OnSelectedTrack && sw.MatchGroup(dial_common.TapRightCommand?.SendID)) || // All Selected dials
                    (dial_common.IsSectionActive("Tap_Right") && dial_common.IsSectionUsingPress("Tap_Right") && dial_common.PressCommand?.IsForSelectedTrack == true && ((MCUProtocolItem)sw).OnSelectedTrack && sw.MatchGroup(dial_common.PressCommand?.SendID)) || // All Selected dials
                    (dial_common.IsSectionActive("Tap_Left") && !dial_common.IsSectionUsingPress("Tap_Left") && dial_common.TapLeftCommand?.IsForSelectedTrack == true && ((MCUProtocolItem)sw).OnSelectedTrack && sw.MatchGroup(dial_common.TapLeftCommand?.SendID)) || // All Selected dials
                    (dial_common.IsSectionActive("Tap_Left") && dial_common.IsSectionUsingPress("Tap_Left") && dial_common.PressCommand?.IsForSelectedTrack == true && ((MCUProtocolItem)sw).OnSelectedTrack && sw.MatchGroup(dial_common.PressCommand?.SendID)); // All Selected dials

                // Switches that don't match are only logged, so unrelated Mackie traffic never
                // causes a redraw.
                if (isIdentifiable)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel3) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:SwitchReceived [{Connection.ContextId} ### About to trigger show thread for switch '{sw.ID}' OnSelectedTrack={((MCUProtocolItem)sw).OnSelectedTrack}]");
                    // The redraw is handed to the show thread rather than done on the MIDI event
                    // thread.
                    TriggerShow();
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel3) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:SwitchReceived [{Connection.ContextId} ### Ignores switch '{sw.ID}' OnSelectedTrack={((MCUProtocolItem)sw).OnSelectedTrack}]");
                }
            }
        }
        /// <summary>
        /// Only rotate sections set up as faders react. A match on Rotate returns early, so one
        /// fader message never triggers twice even if RotateWP would also match.
        /// </summary>
        private void MidiConnection_FaderReceivedEvent(MCUFader fader)
        {
            if (dial_common.IsFader("Rotate"))
            {
                // Matches either the fixed fader number or any fader on the selected track when
                // the command follows selection.
                if ((fader.Track == dial_common.RotateCommand.FaderNr) ||
                    (dial_common.RotateCommand.IsForSelectedTrack && ((MCUProtocolItem)fader).OnSelectedTrack))
                {
                    TriggerShow();
                    return;
                }
            }
            if (dial_common.IsFader("RotateWP"))
            {
                if ((fader.Track == dial_common.RotateWPCommand?.FaderNr) ||
                    (dial_common.RotateWPCommand?.IsForSelectedTrack == true && ((MCUProtocolItem)fader).OnSelectedTrack))
                {
                    TriggerShow();
                }
            }
        }
        /// <summary>
        /// Any assignment message redraws when the press command is an assignment command. The data
        /// string itself is not inspected.
        /// </summary>
        private void MidiConnection_AssignmentReceivedEvent(string data)
        {
            if (dial_common.PressCommand?.IsAssignment == true)
            {
                TriggerShow();
            }
        }
        /// <summary>
        /// Fixed-track LCD text redraws only when the title template uses LCD placeholders and the
        /// rotate command targets that exact track number.
        /// </summary>
        private void MidiConnection_LCDReceivedEvent(int trackNr, string upperRow, string lowerRow)
        {
            if (ReferencesLCD())
            {
                if (dial_common.RotateCommand?.Track == trackNr)
                {
                    TriggerShow();
                }
            }
        }
        /// <summary>
        /// Variant for the selected track. It redraws only when rotate follows selection and
        /// midiSelectedConnection exists, knows its selected track, and that track equals trackNr.
        /// If any of these is false, nothing happens.
        /// </summary>
        private void MidiConnection_SelectedLCDReceivedEvent(int trackNr, string upperRow, string lowerRow)
        {
            if (ReferencesLCD())
            {
                if (dial_common.RotateCommand?.IsForSelectedTrack == true && midiSelectedConnection?.SelectedTrackKnown == true && midiSelectedConnection?.SelectedTrack == trackNr)
                {
                    TriggerShow();
                }
            }
        }
        /// <summary>
        /// True only for a channel-strip rotate command whose Rotate_TitleText contains #LCDU# or
        /// #LCDL#. Any other command type returns false, so LCD traffic is ignored.
        /// </summary>
        private bool ReferencesLCD()
        {
            if (dial_common.RotateCommand?.IsChannelStrip == true)
            {
                return settings.Rotate_TitleText.Contains("#LCDU#") || settings.Rotate_TitleText.Contains("#LCDL#");
            }
            return false;
        }
        /// <summary>
        /// Sets DoShow before signalling, so the loop sees the flag once it wakes.
        /// </summary>
        private void TriggerShow()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel3) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:TriggerShow [{Connection.ContextId} ### About to trigger show queue]");
            DoShow = true;
            ShowContinue.Set();
            if (StreamDeckLogger.MyLogger.ShouldILogLevel3) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:TriggerShow [{Connection.ContextId} ### Show queue triggered]");
        }
        /// <summary>
        /// Runs on its own thread until the token passed as object is cancelled. Each pass redraws
        /// once if DoShow was set, then blocks until ShowContinue is signalled, the token is
        /// cancelled, or 2000 ms pass.
        /// </summary>
        private void Queue_show_Processor2(object token)
        {
            CancellationToken ct = (CancellationToken)token;

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:Queue_show2 [{Connection.ContextId} Thread start]");
            while (true)
            {
                try
                {
                    if (DoShow)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel3) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:Queue_show2 [{Connection.ContextId} ### About to call show method]");
                        // Cleared before ShowValue, so a TriggerShow arriving during the redraw
                        // sets the flag again and gets one more pass instead of being lost.
                        DoShow = false;
                        ShowValue(false, null, false, showLongValue: false);
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel3) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:Queue_show2 [{Connection.ContextId} ### Show method done]");
                    }

                    // The 2000 ms timeout makes the loop check DoShow and cancellation again even
                    // when no signal arrives.
                    WaitHandle.WaitAny(new WaitHandle[] { ct.WaitHandle, ShowContinue }, TimeSpan.FromMilliseconds(2000));

                    // Cancellation is checked after the wait, so one last pending redraw may
                    // already have run before the thread stops.
                    if (ct.IsCancellationRequested)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:Queue_show2 [{Connection.ContextId} Thread stop]");
                        return;
                    }
                }
                catch (ThreadAbortException)
                {
                    // Every catch logs and returns, ending the thread. ThreadAbortException and
                    // InvalidOperationException are logged at DEBUG, like a normal stop, and any
                    // other exception at WARN.
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:Queue_show2 [{Connection.ContextId} Thread stop (tex)]");
                    return;
                }
                catch (InvalidOperationException)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:Queue_show2 [{Connection.ContextId} Thread stop (iex)]");
                    return;
                }
                catch (Exception ex)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MCU:Queue_show2 [{Connection.ContextId} WaitAny.Exception: {ex.ToString()}]");
                    return;
                }
            }
        }

        #endregion

        /// <summary>
        /// Passes every setting that holds a file path or image through Tools.ReplaceKnownPaths
        /// with true and writes each result back in place, so later code reads the rewritten values
        /// straight from settings.
        /// </summary>
        private void HandleKnownPaths()
        {
            settings.Press_OnIconPath = Tools.ReplaceKnownPaths(settings.Press_OnIconPath, true);
            settings.Press_OffIconPath = Tools.ReplaceKnownPaths(settings.Press_OffIconPath, true);

            settings.Press_OnIconImage = Tools.ReplaceKnownPaths(settings.Press_OnIconImage, true);
            settings.Press_OffIconImage = Tools.ReplaceKnownPaths(settings.Press_OffIconImage, true);

            settings.Rotate_Knob_Selected_Type = Tools.ReplaceKnownPaths(settings.Rotate_Knob_Selected_Type, true);
            settings.Rotate_Fader_Selected_Type = Tools.ReplaceKnownPaths(settings.Rotate_Fader_Selected_Type, true);
            settings.Rotate_TranslationFileFullPath = Tools.ReplaceKnownPaths(settings.Rotate_TranslationFileFullPath, true);
            settings.RotateWP_TranslationFileFullPath = Tools.ReplaceKnownPaths(settings.RotateWP_TranslationFileFullPath, true);

            settings.Tap_Left_OnIconPath = Tools.ReplaceKnownPaths(settings.Tap_Left_OnIconPath, true);
            settings.Tap_Left_OffIconPath = Tools.ReplaceKnownPaths(settings.Tap_Left_OffIconPath, true);

            settings.Tap_Left_OnIconImage = Tools.ReplaceKnownPaths(settings.Tap_Left_OnIconImage, true);
            settings.Tap_Left_OffIconImage = Tools.ReplaceKnownPaths(settings.Tap_Left_OffIconImage, true);

            settings.Tap_Right_OnIconPath = Tools.ReplaceKnownPaths(settings.Tap_Right_OnIconPath, true);
            settings.Tap_Right_OffIconPath = Tools.ReplaceKnownPaths(settings.Tap_Right_OffIconPath, true);

            settings.Tap_Right_OnIconImage = Tools.ReplaceKnownPaths(settings.Tap_Right_OnIconImage, true);
            settings.Tap_Right_OffIconImage = Tools.ReplaceKnownPaths(settings.Tap_Right_OffIconImage, true);

            settings.CustomLayout_Fullpath = Tools.ReplaceKnownPaths(settings.CustomLayout_Fullpath, true);
        }

        /// <summary>
        /// Fills the layout only when it is null, empty or whitespace, and never overwrites an
        /// existing choice. The global setting is used once it has been received, and "Generic.xml"
        /// otherwise.
        /// </summary>
        private void InitializeMackieLayout()
        {
            if (String.IsNullOrWhiteSpace(settings.selectedMackieLayout))
            {
                if (GlobalSettings.IsReceived)
                {
                    settings.selectedMackieLayout = GlobalSettings.globalSettings.selectedMackieLayout;
                }
                else
                {
                    settings.selectedMackieLayout = "Generic.xml";
                }
            }
        }

        #region Thread Handler

        /// <summary>
        /// The setter copies the value to dial_common. The null-conditional lets the property be
        /// set before dial_common exists.
        /// </summary>
        private bool isRotated
        {
            get { return _isRotated; }
            set
            {
                _isRotated = value;
                dial_common?.SetRotatedState(_isRotated);
            }
        }

        /// <summary>
        /// Same pattern as isRotated: the value is stored first, then given to dial_common if it
        /// exists.
        /// </summary>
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

        #endregion

        /// <summary>
        /// Starts a press. isRotated is cleared so DialUp can tell a plain press from
        /// press-and-turn, and fader touch-off is sent before anything else.
        /// </summary>
        public override void DialDown(DialPayload payload)
        {
            try
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:DialDown [{Connection?.ContextId}]");
                isPressed = true;
                isRotated = false;
                SendFaderTouchOffWithLock();

                // The selector timer starts only when rotate targets a channel or master area and
                // the RotateWP select option is not "No". DialUp and DialRotate cancel its token.
                isSelector = false;
                if (dial_common.IsChannelOrMaster("Rotate") && settings.RotateWP_selectedSelectOption != "No")
                {
                    // SelectorDelay is reset to ItemSelectionTime on every press, and a fresh
                    // token and thread are created for each one.
                    SelectorDelay = ItemSelectionTime;
                    SelectorThreadToken = new CancellationTokenSource();
                    SelectorThread = new Thread(SelectorHandler);
                    SelectorThread.Start(SelectorThreadToken.Token);
                }
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"DialMCU:DialDown [{Connection.ContextId}:Exception:{ex}]");
            }
        }

        /// <summary>
        /// Ends a press. The selector token is cancelled first. There are three outcomes: an
        /// unrotated press runs DoPress; a turn while the selector was showing commits the chosen
        /// area; and a plain press-and-turn sends fader touch-off and starts RotateHandler.
        /// </summary>
        public override void DialUp(DialPayload payload)
        {
            try
            {
                SelectorThreadToken?.Cancel();
                isPressed = false;
                if (!isRotated)
                {
                    if (isSelector)
                    {
                        isSelector = false;
                        // The selector opened but no turn followed. The normal display object is
                        // restored with a layout reset, and the press below still runs.
                        if (displayObject is Dial_Selector)
                        {
                            GetDisplayObject();
                            dial_common.resetLayout = true;
                            ShowValue(true, null, false, showLongValue: false);
                        }
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:DialUp [{Connection?.ContextId} NOT isRotated]");
                    DoPress();
                }
                else
                {
                    if (isSelector)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:DialUp [{Connection?.ContextId} isRotated, removing selector]");
                        isSelector = false;
                        // GetDialSelector returns null when the display is not a selector. In that
                        // case nothing is changed, but the layout is still reset and saved below.
                        var selector = GetDialSelector();
                        if (selector != null)
                        {
                            var item = selector.GetSelectedItem();
                            if (item != null)
                            {
                                // For each section bound to a channel or master area, the chosen
                                // area is stored. Then the layout file is searched for a command
                                // with the same name in the new area. For example, a rotate
                                // command named "Volume" in area A becomes the "Volume" command of
                                // area B. If none exists, id is an empty string.
                                if (dial_common.IsChannelOrMaster("Rotate"))
                                {
                                    settings.Rotate_selectedArea = item.InternalName;
                                    settings.Rotate_selectedAreaName = item.Name;
                                    string id = dial_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.Name == dial_common.RotateCommand?.Name && x.Area == item.InternalName)?.FirstOrDefault()?.ID ?? string.Empty;
                                    PrepareRotateFunctionDropdown(id, suppressShow: true);
                                }
                                // Sections set to selected channel plus/minus keep their own area.
                                // Rotate has no such check and is always moved.
                                if (dial_common.IsChannelOrMaster("RotateWP") && !dial_common.IsSelectedChannelPlusMinus("RotateWP"))
                                {
                                    settings.RotateWP_selectedArea = item.InternalName;
                                    settings.RotateWP_selectedAreaName = item.Name;
                                    string id = dial_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.Name == dial_common.RotateWPCommand?.Name && x.Area == item.InternalName)?.FirstOrDefault()?.ID ?? string.Empty;
                                    PrepareRotateWPFunctionDropdown(id, suppressShow: true);
                                }
                                if (dial_common.IsChannelOrMaster("Press") && !dial_common.IsSelectedChannelPlusMinus("Press"))
                                {
                                    settings.Press_selectedArea = item.InternalName;
                                    settings.Press_selectedAreaName = item.Name;
                                    string id = dial_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.Name == dial_common.PressCommand?.Name && x.Area == item.InternalName)?.FirstOrDefault()?.ID ?? string.Empty;
                                    PreparePressFunctionDropdown(id, suppressShow: true);
                                }
                                if (dial_common.IsChannelOrMaster("Tap_Right") && !dial_common.IsSelectedChannelPlusMinus("Tap_Right"))
                                {
                                    settings.Tap_Right_selectedArea = item.InternalName;
                                    settings.Tap_Right_selectedAreaName = item.Name;
                                    string id = dial_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.Name == dial_common.TapRightCommand?.Name && x.Area == item.InternalName)?.FirstOrDefault()?.ID ?? string.Empty;
                                    PrepareTapRightFunctionDropdown(id, suppressShow: true);
                                }
                                if (dial_common.IsChannelOrMaster("Tap_Left") && !dial_common.IsSelectedChannelPlusMinus("Tap_Left"))
                                {
                                    settings.Tap_Left_selectedArea = item.InternalName;
                                    settings.Tap_Left_selectedAreaName = item.Name;
                                    string id = dial_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.Name == dial_common.TapLeftCommand?.Name && x.Area == item.InternalName)?.FirstOrDefault()?.ID ?? string.Empty;
                                    PrepareTapLeftFunctionDropdown(id, suppressShow: true);
                                }
                                // Runs after all dropdowns are prepared with suppressShow, so
                                // dial_common attaches the new commands once, before the single
                                // redraw below.
                                dial_common.AttachCommands();
                            }
                        }
                        // The selector is dismissed even when no item was selected. The settings
                        // are saved, and isRotated is cleared for the next gesture.
                        GetDisplayObject();
                        dial_common.resetLayout = true;
                        ShowValue(true, null, false, showLongValue: false);
                        SaveSettings();
                        isRotated = false;
                    }
                    else
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:DialUp [{Connection?.ContextId} isRotated]");
                        SendFaderTouchOffWithLock();
                        // DialRotate compares this timestamp to ignore turns within 150 ms of the
                        // release.
                        PressReleaseTime = DateTime.Now;
                        // A fresh token and RotateHandler thread are created. The previous
                        // RotateThreadToken is replaced without being cancelled here.
                        RotateThreadToken = new CancellationTokenSource();
                        RotateThread = new Thread(RotateHandler);
                        RotateThread.Start(RotateThreadToken.Token);
                        isRotated = false;
                    }
                }
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"DialMCU:DialUp [{Connection.ContextId}:Exception:{ex}]");
            }
        }

        /// <summary>
        /// Fetches the display object first if it is not already a selector. If it is still not
        /// one, the cast throws, the exception is swallowed and null is returned, which callers
        /// check.
        /// </summary>
        private Dial_Selector GetDialSelector()
        {
            Dial_Selector result = null;
            if (!(displayObject is Dial_Selector)) GetDisplayObject();
            try
            {
                result = (Dial_Selector)displayObject;
            }
            catch
            {
                // Ignore
            }
            return result;
        }

        /// <summary>
        /// Handles dial turns. While the selector is showing, ticks only move its highlight.
        /// Otherwise they go to the command of the Rotate section (not pressed) or the RotateWP
        /// section (pressed).
        /// </summary>
        public override async void DialRotate(DialRotatePayload payload)
        {
            try
            {
                SelectorThreadToken?.Cancel();

                if (isSelector)
                {
                    var selector = GetDialSelector();
                    if (selector != null)
                    {
                        // Positive ticks move down, and zero or negative ticks move up, one step
                        // per event whatever the tick count. isRotated is set so DialUp commits
                        // the selection.
                        if (payload.Ticks > 0) selector.MoveDown();
                        else selector.MoveUp();
                    }
                    isRotated = true;
                }
                else
                {
                    // An unpressed turn needs Rotate to be active, and a pressed turn needs
                    // RotateWP to be active. The "Same" path below therefore also requires
                    // RotateWP to be active.
                    if (!payload.IsDialPressed && !dial_common.IsSectionActive("Rotate")) return;
                    if (payload.IsDialPressed && !dial_common.IsSectionActive("RotateWP")) return;

                    // This may happen if we rotate the dial to change the value, then take our finger off the
                    // dial and press it to perform the command. It doesn't work properly, so ignore these early rotates.
                    if (PressReleaseTime.AddMilliseconds(150) > DateTime.Now)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:DialRotate [{Connection?.ContextId} Dial rotation too close to press release, ignoring]");
                        return;
                    }

                    // Only the first tick of a turn sets isRotated. With large tap icons it also
                    // refreshes the display object, once per turn rather than per tick.
                    if (!isRotated)
                    {
                        isRotated = true;

                        if (settings.Tap_Left_ShowLargeIcons)
                        {
                            GetDisplayObject();
                        }
                    }

                    // isFirstRotatedTouch is set only on the tick that finds isRotatedTouch
                    // cleared.
                    if (!isRotatedTouch)
                    {
                        isRotatedTouch = true;
                        isFirstRotatedTouch = true;
                    }

                    // Each tick cancels the previous RotateHandler token and starts a new thread,
                    // so only the newest handler holds a live token.
                    if (dial_common.AreLargeIconsShown || settings.Rotate_SelectedTitlePosition == "Overlap")
                    {
                        // When rotating, just redraw the layout, with bigger font and new value
                        RotateThreadToken?.Cancel();
                        RotateThreadToken = new CancellationTokenSource();
                        RotateThread = new Thread(RotateHandler);
                        RotateThread.Start(RotateThreadToken.Token);
                    }

                    if (payload.IsDialPressed) /* RotateWP commands */
                    {
                        // With the RotateWP area set to "Same", a pressed turn drives the Rotate
                        // command. It keeps the Rotate min, max and fader-touch settings but uses
                        // the RotateWP step size and step type, for example a finer step while
                        // pressed.
                        if (settings.RotateWP_selectedArea == "Same" && dial_common.IsSectionActive("Rotate"))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:DialRotate [{Connection?.ContextId} RotateWP, Same, tics={payload.Ticks}]");
                            if (dial_common.RotateCommand.IsPair) DialRotate_Pair(dial_common.RotateCommand, payload.Ticks);
                            else if (dial_common.RotateCommand.IsFader) DialRotate_Fader(dial_common.RotateCommand, payload.Ticks, settings.Rotate_CC_Min, settings.Rotate_CC_Max, settings.RotateWP_CC_Step, settings.Rotate_SendFaderTouch, settings.RotateWP_SelectedStepType);
                            else if (dial_common.RotateCommand.IsVpot) DialRotate_Vpot(dial_common.RotateCommand, payload.Ticks, settings.Rotate_CC_Min, settings.Rotate_CC_Max, settings.RotateWP_CC_Step, settings.RotateWP_SelectedStepType);
                            else if (dial_common.RotateCommand.IsSwitch) Dial_Switch(dial_common.RotateCommand, "Rotate", payload.Ticks);
                        }
                        else if (dial_common.IsSectionActive("RotateWP"))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:DialRotate [{Connection?.ContextId} RotateWP, CC, tics={payload.Ticks}]");
                            if (dial_common.RotateWPCommand.IsPair) DialRotate_Pair(dial_common.RotateWPCommand, payload.Ticks);
                            else if (dial_common.RotateWPCommand.IsFader) DialRotate_Fader(dial_common.RotateWPCommand, payload.Ticks, settings.RotateWP_CC_Min, settings.RotateWP_CC_Max, settings.RotateWP_CC_Step, settings.RotateWP_SendFaderTouch, settings.RotateWP_SelectedStepType);
                            else if (dial_common.RotateWPCommand.IsVpot) DialRotate_Vpot(dial_common.RotateWPCommand, payload.Ticks, settings.RotateWP_CC_Min, settings.RotateWP_CC_Max, settings.RotateWP_CC_Step, settings.RotateWP_SelectedStepType);
                            else if (dial_common.RotateWPCommand.IsSwitch) Dial_Switch(dial_common.RotateWPCommand, "RotateWP", payload.Ticks);
                        }
                        // A pressed turn leaves isRotated true, so the following DialUp takes the
                        // rotated branch and skips DoPress.
                        isRotated = true;
                    }
                    else if (dial_common.IsSectionActive("Rotate")) /* Rotate commands */
                    {
                        // The first matching type wins. Pair is tested before fader, vpot and
                        // switch, so a command is never sent twice.
                        if (dial_common.RotateCommand.ButtonType == MCUButtonCommand.eButtonType.Pair) DialRotate_Pair(dial_common.RotateCommand, payload.Ticks);
                        else if (dial_common.RotateCommand.IsFader) DialRotate_Fader(dial_common.RotateCommand, payload.Ticks, settings.Rotate_CC_Min, settings.Rotate_CC_Max, settings.Rotate_CC_Step, settings.Rotate_SendFaderTouch, settings.Rotate_SelectedStepType);
                        else if (dial_common.RotateCommand.IsVpot) DialRotate_Vpot(dial_common.RotateCommand, payload.Ticks, settings.Rotate_CC_Min, settings.Rotate_CC_Max, settings.Rotate_CC_Step, settings.Rotate_SelectedStepType);
                        else if (dial_common.RotateCommand.IsSwitch) Dial_Switch(dial_common.RotateCommand, "Rotate", payload.Ticks);
                        // After a plain turn, isRotated is cleared again unless large icons or the
                        // "Overlap" title position need the rotated state for redrawing.
                        if (!settings.Tap_Left_ShowLargeIcons && settings.Rotate_SelectedTitlePosition != "Overlap") isRotated = false;
                    }
                }
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"DialMCU:DialRotate [{Connection.ContextId}:Exception:{ex}]");
            }
        }
    }
}
