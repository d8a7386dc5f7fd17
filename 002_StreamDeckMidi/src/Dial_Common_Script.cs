using BarRaider.SdTools;
using Midi;
using static StreamDeck_Midi.Dial_Common_Script;
using StreamDeck_Midi.Script;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Display logic shared by one script-driven dial. It builds the state and configuration items
    /// for bar, knob (VPot) and fader views, shows warning popups that restore the previous view
    /// after about two seconds, and holds the translation, fader and VPot file attachments for its
    /// context.
    /// </summary>
    internal class Dial_Common_Script : IDisposable
    {
        private SDConnection connection;
        private PluginSettings_DialScript settings;
        private Midi.Connection? midiConnection;
        private DialScriptParameters? scriptParams;
        private bool isPressed;
        private string buttonposition;
        private bool isRotated;
        private DisplayController.Dial.Dial_DisplayObject displayObject;
        /// <summary>
        /// Holds a clone of the view that was on screen before a popup replaced it. It stays null
        /// while no popup is shown. The next normal ShowValue puts it back.
        /// </summary>
        private DisplayController.Dial.Dial_DisplayObject displayObject_saved;
        /// <summary>
        /// Cancels the pending warning timer. A new ShowValue cancels it, so an old timer can never
        /// restore a view over a newer one.
        /// </summary>
        private CancellationTokenSource WarningThreadToken;
        private FaderV2.FaderFileController.FileChanged FaderConfigFileChanged;
        private VPotFileController.FileChanged VpotConfigFileChanged;
        internal string Title_Script => settings.Rotate_TitleText;
        /// <summary>
        /// True when the output port setting resolves to the "no output" entry. The send-failed
        /// popup uses it to pick its wording.
        /// </summary>
        private bool OutputPortNoSet => MidiOut == Midi.MidiController.NoMidiOutput;
        internal string Text_Script = string.Empty;
        internal bool ForceText_Script = false;
        internal bool resetLayout = false;
        private bool resetFaderTitle = false;
        private Thread WarningThread = null;
        private int CWCCWPosition = 0;
        internal TranslationFileEntry? Rotate_TranslationFile = null;
        internal TranslationFileEntry? RotateWP_TranslationFile = null;
        private readonly List<string> FaderFileEnabledCommands = new()
        {
            "CC", "CCW", "Ch.1Fader", "Ch.2Fader", "Ch.3Fader", "Ch.4Fader", "Ch.5Fader", "Ch.6Fader", "Ch.7Fader", "Ch.8.Fader", "Ma.Fader", "Ch.SelectedFader"
        };
        private readonly List<string> VpotFileEnabledCommands = new()
        {
            "CC", "CCW", "Ch.1Pot", "Ch.2Pot", "Ch.3Pot", "Ch.4Pot", "Ch.5Pot", "Ch.6Pot", "Ch.7Pot", "Ch.8Pot", "Ch.SelectedPot", "TRA.ScrubWheel"
        };
        private string AttachedFaderFile = string.Empty;
        private string AttachedVPotFile = string.Empty;


        internal Dial_Common_Script(SDConnection _connection, PluginSettings_DialScript _settings, DialScriptParameters _params)
        {
            connection = _connection;
            settings = _settings;
            scriptParams = _params;
        }

        internal void UpdateConnections(Connection _midiConnection)
        {
            midiConnection = _midiConnection;
        }

        internal void SetPressedState(bool _isPressed)
        {
            isPressed = _isPressed;
        }

        internal void SetRotatedState(bool _isRotated)
        {
            isRotated = _isRotated;
        }

        internal bool AreLargeIconsShown
        {
            get
            {
                return scriptParams.ShowLargeIcons;
            }
        }

        string MidiIn => Tools.GetPort(settings.selectedMidiInPort);

        string MidiOut => Tools.GetPort(settings.selectedMidiOutPort);

        internal void ShowValue(bool layoutChanged = false, int? ticks = null, bool sendFailed = false, bool selectedChannelUnknown = false, DisplayController.Dial.Dial_DisplayObject dObject = null)
        {
            try
            {
                // Cancel any running warning timer first. Without this, a timer from an earlier
                // popup could fire during or after this call and overwrite the view drawn here.
                WarningThreadToken?.Cancel();

                if (selectedChannelUnknown)
                {
                    // The ??= keeps the first saved view when warnings repeat. A second popup must
                    // not save the first popup as the view to return to.
                    displayObject_saved ??= (DisplayController.Dial.Dial_DisplayObject)displayObject?.Clone();
                    displayObject = new Dial_Popup(connection, buttonposition);
                    ((Dial_Popup)displayObject).Show(Dial_Popup.eIcon.Warning, "Selected channel", "is not known");
                    // Each popup gets its own token and thread, so cancelling an old popup never
                    // affects the new one.
                    WarningThreadToken = new CancellationTokenSource();
                    WarningThread = new Thread(WarningHandler);
                    WarningThread.Start(WarningThreadToken.Token);
                }
                else if (sendFailed)
                {
                    // Same rule as above: only the view from before the first popup is saved.
                    displayObject_saved ??= (DisplayController.Dial.Dial_DisplayObject)displayObject?.Clone();
                    displayObject = new Dial_Popup(connection, buttonposition);
                    // Checks run from most basic to most specific: port not set, then port not
                    // open, then a general send failure.
                    if (OutputPortNoSet)
                        ((Dial_Popup)displayObject).Show(Dial_Popup.eIcon.Warning, "Midi output port", "is not defined");
                    else if (!MidiController.Instance.IsOutPortOpen(MidiOut))
                        ((Dial_Popup)displayObject).Show(Dial_Popup.eIcon.Warning, "Midi output port", "is not connected");
                    else
                        ((Dial_Popup)displayObject).Show(Dial_Popup.eIcon.Warning, "Failed to send", "Midi command");
                    WarningThreadToken = new CancellationTokenSource();
                    WarningThread = new Thread(WarningHandler);
                    WarningThread.Start(WarningThreadToken.Token);
                }
                else
                {
                    //Back from displaying "popup" messages
                    if (displayObject_saved != null)
                    {
                        // Restore a clone of the saved view, then clear the slot, so the next
                        // popup saves whatever is on screen at that moment.
                        displayObject = (DisplayController.Dial.Dial_DisplayObject)displayObject_saved?.Clone();
                        displayObject_saved = null;
                    }
                    if (IsSectionActive("Rotate"))
                    {
                        switch (settings.Rotate_Selected_Display_Type)
                        {
                            case "pan":
                            case "horizontal":
                                DisplayController.Dial.Dial_BarStateItem state = GetBarState();
                                DisplayController.Dial.Dial_BarConfigurationItem config = GetBarConfiguration();

                                // Swap in the caller's display object only when its type differs
                                // from the current one. Forcing layoutChanged makes the new object
                                // draw its full layout instead of only updating values.
                                if (dObject != null && displayObject?.GetType() != dObject?.GetType())
                                {
                                    displayObject = dObject;
                                    layoutChanged = true;
                                }
                                // The custom layout path is passed only when the custom layout is
                                // enabled. An empty string selects the built-in layout.
                                if (displayObject is DisplayController.Dial.Dial_Bar _dialBar)
                                    _dialBar.Show(config, state, layoutChanged, resetLayout, settings.CustomLayout_Use == true ? settings.CustomLayout_Fullpath : "", LayoutFileController.GetLayoutObjects(GetLayout()));
                                else if (displayObject is DisplayController.Dial.Dial_2Icons _dialIcons)
                                    _dialIcons.Show(config, state, layoutChanged, resetLayout);
                                break;
                            // Anything that is not "pan", "horizontal" or "fader", including
                            // "knob", lands here and is drawn as a VPot. Case order inside a C#
                            // switch does not change which case matches.
                            default:
                                DisplayController.Dial.Dial_VPotStateItem vPotState = GetVPotState(ticks);
                                DisplayController.Dial.Dial_VPotConfigurationItem vPotConfig = GetVPotConfiguration();

                                if (dObject != null && displayObject?.GetType() != dObject?.GetType())
                                {
                                    displayObject = dObject;
                                    layoutChanged = true;
                                }
                                if (displayObject is DisplayController.Dial.Dial_VPot _dialVPot)
                                    _dialVPot.Show(vPotConfig, vPotState, layoutChanged, resetLayout, settings.CustomLayout_Use == true ? settings.CustomLayout_Fullpath : "", LayoutFileController.GetLayoutObjects(GetLayout()));
                                else if (displayObject is DisplayController.Dial.Dial_2Icons dialIcons)
                                    dialIcons.ShowForVPot(vPotConfig, vPotState, layoutChanged, resetLayout);
                                break;
                            case "fader":
                                DisplayController.Dial.Dial_FaderStateItem faderState = GetFaderState(ticks);
                                DisplayController.Dial.Dial_FaderConfigurationItem faderConfig = GetFaderConfiguration();

                                if (dObject != null && displayObject?.GetType() != dObject?.GetType())
                                {
                                    displayObject = dObject;
                                    layoutChanged = true;
                                }
                                if (displayObject is DisplayController.Dial.Dial_Fader _dialFader)
                                    _dialFader.Show(faderConfig, faderState, layoutChanged, resetLayout, settings.CustomLayout_Use == true ? settings.CustomLayout_Fullpath : "", LayoutFileController.GetLayoutObjects(GetLayout()));
                                else if (displayObject is DisplayController.Dial.Dial_2Icons _dialIconsFader)
                                    _dialIconsFader.ShowForFader(faderConfig, faderState, layoutChanged, resetLayout);
                                break;
                        }
                        // resetLayout is a one-shot flag. It is consumed by this show and cleared,
                        // so later updates only redraw values.
                        resetLayout = false;
                    }
                    else if (IsSectionActive("RotateWP"))
                    {
                        if (settings.RotateWP_Selected_Display != "None")
                        {
                            DisplayController.Dial.Dial_BarStateItem state = GetBarState();
                            DisplayController.Dial.Dial_BarConfigurationItem config = GetBarConfiguration();

                            Type newType = null;
                            // Large icons replace the bar only while the dial is not being
                            // rotated. Rotating brings the bar back so the value can be seen.
                            if (AreLargeIconsShown == true && isRotated == false)
                                newType = typeof(DisplayController.Dial.Dial_2Icons);
                            else
                                newType = typeof(DisplayController.Dial.Dial_Bar);

                            // A new display object is created only when the wanted type changes.
                            // resetLayout is set so the next Rotate show starts with a fresh
                            // layout.
                            if (newType != displayObject?.GetType())
                            {
                                resetLayout = true;
                                if (newType == typeof(DisplayController.Dial.Dial_2Icons))
                                    displayObject = new DisplayController.Dial.Dial_2Icons(connection, buttonposition);
                                else if (newType == typeof(DisplayController.Dial.Dial_Bar))
                                    displayObject = new DisplayController.Dial.Dial_Bar(connection, buttonposition);
                            }
                            if (displayObject is DisplayController.Dial.Dial_Bar dialBar)
                                dialBar.Show(config, state, layoutChanged, false, "", new List<DisplayController.Dial.LayoutItems.LayoutObject>());
                            else if (displayObject is DisplayController.Dial.Dial_2Icons _dialIcons)
                                _dialIcons.Show(config, state, layoutChanged, false);
                        }
                    }
                    else if (AreLargeIconsShown == true && isRotated == false)
                    {
                        DisplayController.Dial.Dial_BarStateItem state = GetBarState();
                        DisplayController.Dial.Dial_BarConfigurationItem config = GetBarConfiguration();
                        if (displayObject?.GetType() != typeof(DisplayController.Dial.Dial_2Icons))
                        {
                            // Save the current view before switching to icons, the same way as for
                            // popups, so it can be restored later.
                            displayObject_saved ??= (DisplayController.Dial.Dial_DisplayObject)displayObject?.Clone();
                            resetLayout = true;
                            displayObject = new DisplayController.Dial.Dial_2Icons(connection, buttonposition);
                        }
                        if (displayObject is DisplayController.Dial.Dial_2Icons dialIcons)
                            dialIcons.Show(config, state, layoutChanged, false);
                    }
                    else
                    {
                        // The "No action" popup object is reused while it is already shown. The
                        // saved view is taken only on the first switch.
                        if (displayObject?.GetType() != typeof(Dial_Popup))
                        {
                            displayObject_saved ??= (DisplayController.Dial.Dial_DisplayObject)displayObject?.Clone();
                            displayObject = new Dial_Popup(connection, buttonposition);
                            resetLayout = true;
                        }
                        ((Dial_Popup)displayObject).Show(Dial_Popup.eIcon.Warning, "No action", "is defined");
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while building or drawing is only logged. The dial keeps its last
                // image.
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:ShowValue [{connection?.ContextId} Exception2: {e}]");
            }
        }

        /// <summary>
        /// Only fader, bar and VPot views have a layout file, so other display types are left
        /// alone.
        /// </summary>
        internal void ReloadLayout()
        {
            if (displayObject is DisplayController.Dial.Dial_Fader dialFader)
                dialFader.ReloadLayout();
            if (displayObject is DisplayController.Dial.Dial_Bar dialBar)
                dialBar.ReloadLayout();
            if (displayObject is DisplayController.Dial.Dial_VPot dialVPot)
                dialVPot.ReloadLayout();
        }

        internal void ResetLayoutLoadedFlag()
        {
            if (displayObject is DisplayController.Dial.Dial_Fader dialFader)
                dialFader.ResetLayoutLoadedFlag();
            if (displayObject is DisplayController.Dial.Dial_Bar dialBar)
                dialBar.ResetLayoutLoadedFlag();
            if (displayObject is DisplayController.Dial.Dial_VPot dialVPot)
                dialVPot.ResetLayoutLoadedFlag();
        }

        /// <summary>
        /// Returns the layout file that belongs to the active section. For Rotate, an enabled
        /// custom layout wins over the built-in file for the display type. An empty string means
        /// there is no layout file.
        /// </summary>
        internal string GetLayout()
        {
            if (IsSectionActive("Rotate"))
            {
                if (settings.CustomLayout_Use == true)
                {
                    return settings.CustomLayout_Fullpath;
                }
                else
                {
                    if (IsFader("Rotate"))
                        return Path.Combine(Tools.PluginPath, "Layouts", "ts_fader.json");
                    else if (IsBar("Rotate"))
                        return Path.Combine(Tools.PluginPath, "Layouts", "ts_bar.json");
                    else if (IsVPot("Rotate"))
                        return Path.Combine(Tools.PluginPath, "Layouts", "ts_vpot.json");
                }
            }
            else if (IsSectionActive("RotateWP"))
            {
                if (IsBar("RotateWP"))
                    return Path.Combine(Tools.PluginPath, "Layouts", "ts_bar.json");
            }
            return string.Empty;
        }

        /// <summary>
        /// Rotate always counts as active. RotateWP is active whenever a secondary display is
        /// selected. Any other name counts as inactive.
        /// </summary>
        internal bool IsSectionActive(string section)
        {
            if (section == "Rotate")
                return true;
            else if (section == "RotateWP")
                return (settings.RotateWP_Selected_Display != "None");

            return false;
        }

        // Handle warnings, will call the ShowValue after e.g. 2 sec to write the icon again

        void WarningHandler(object token)
        {
            try
            {
                CancellationToken cancelToken = (CancellationToken)token;
                // Waits up to 2000 ms, or less if the token is cancelled. A cancelled token means
                // a newer ShowValue already took over, so nothing is restored.
                WaitHandle.WaitAny([cancelToken.WaitHandle], TimeSpan.FromMilliseconds(2000));
                if (cancelToken.IsCancellationRequested)
                    return;
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Dial_Common:WarningHandler [" + connection?.ContextId + " removing warning]");
                // Runs on the warning thread. Passing layoutChanged = true makes the restored view
                // redraw its full layout, not just its values.
                ShowValue(true);
            }
            catch { }
        }

        /// <summary>
        /// Builds the knob configuration from the selected VPot item. When that item is not found,
        /// a default configuration is returned and no images are set.
        /// </summary>
        private DisplayController.Dial.Dial_VPotConfigurationItem GetVPotConfiguration()
        {
            DisplayController.Dial.Dial_VPotConfigurationItem result = new DisplayController.Dial.Dial_VPotConfigurationItem();

            // The item is cloned, so later changes to the shared file entry do not reach this
            // configuration.
            DisplayController.Data.VPotItem vPotItem = VPotFileController.GetItem(settings.Rotate_Knob_Selected_Type)?.Clone();
            if (vPotItem != null)
            {
                result.IsFullVPot = !settings.Rotate_Knob_Display_Half;
                result.BackgroundImage_Dial = vPotItem.BackgroundImage_Dial;
                result.RotaryImage = vPotItem.RotaryImage;
                result.RingImage = vPotItem.RingImage;
                result.PotType = GetPotType();
                result.FixedImageCCW = vPotItem.FixedImageCCW;
                result.FixedImageCW = vPotItem.FixedImageCW;

                result.LeftIcon_Show = !string.IsNullOrWhiteSpace(scriptParams.IconPathLeft);
                result.LeftIcon_OnPath = scriptParams.IconPathLeft;
                // The same icon path serves as both the on and the off image, so the icon does not
                // change with state.
                result.LeftIcon_OffPath = scriptParams.IconPathLeft;
                result.RightIcon_Show = !string.IsNullOrWhiteSpace(scriptParams.IconPathRight);
                result.RightIcon_OnPath = scriptParams.IconPathRight;
                result.RightIcon_OffPath = scriptParams.IconPathRight;

                result.ValueColor = scriptParams.Value_Color;
                result.TitleColor = scriptParams.Title_Color;

                result.MinWidth = vPotItem.MinWidth;
                result.MaxAngle = vPotItem.MaxAngle;
                // A half knob is limited to 90 degrees, and an endless knob always uses 180.
                // Example: an item with MaxAngle 135 gives 90 when half, 180 when endless, and 135
                // otherwise.
                if (result.IsHalfVPot)
                    result.MaxAngle = Math.Min(vPotItem.MaxAngle, 90);
                else if (IsEndless())
                    result.MaxAngle = 180;
            }
            return result;
        }

        private DisplayController.Dial.Dial_VPotStateItem GetVPotState(int? ticks)
        {
            // While pressed, the secondary (RotateWP) value becomes the shown value.
            bool IsUniqueWP = (isPressed && this.IsUniqueWP());

            DisplayController.Dial.Dial_VPotStateItem result = new DisplayController.Dial.Dial_VPotStateItem();

            //Remember current value
            ControllerValue contR = ValueController.GetValue(this.connection.ContextId + "_main");
            ControllerValue contS = ValueController.GetValue(this.connection.ContextId + "_secondary");

            result.Value = IsUniqueWP ? contS.Value : contR.Value;
            DialValueData_Script contRData = new DialValueData_Script(contR.Value, scriptParams.Rotate_Min, scriptParams.Rotate_Max);
            DialValueData_Script contSData = new DialValueData_Script(contS.Value, scriptParams.RotateWP_Min, scriptParams.RotateWP_Max);
            // The secondary text is used only when its text mode is not "None". Otherwise the main
            // value text is shown even while pressed.
            result.ValueText = IsUniqueWP && settings.RotateWP_Selected_Text != "None"
                ?
                GetDisplayValue(contSData, settings.RotateWP_Selected_Text, RotateWP_TranslationFile)
                :
                GetDisplayValue(contRData, settings.Rotate_Selected_Text, Rotate_TranslationFile);
            // The knob position always follows the main value, and the bar always follows the
            // secondary value, whichever value is shown as text.
            result.PositionPercent = contRData.RealPercent;
            result.BarPercent = contSData.RealPercent;

            GetVPotTitleText2(ref result);
            result.LeftIcon_StateIsOn = scriptParams.ShowIconLeft;
            result.RightIcon_StateIsOn = scriptParams.ShowIconRight;

            result.PanBar_Show = IsUniqueWP && settings.RotateWP_Selected_Display == "pan";
            result.VolBar_Show = IsUniqueWP && settings.RotateWP_Selected_Display == "vol";

            result.CustomVariables = LayoutFileController.GetCustomLayoutVariables(connection?.ContextId, GetLayout(), GetResetList());

            return result;
        }

        private DisplayController.Data.VPotItem.eType GetPotType()
        {
            // An endless knob is always drawn with the position span, whatever span is selected.
            if (IsEndless())
                return DisplayController.Data.VPotItem.eType.pos;
            switch (settings.Rotate_Knob_Selected_Span)
            {
                case "Pan":
                    return DisplayController.Data.VPotItem.eType.pan;
                case "Pos":
                    return DisplayController.Data.VPotItem.eType.pos;
                case "Vol":
                    return DisplayController.Data.VPotItem.eType.vol;
                case "Spread":
                    return DisplayController.Data.VPotItem.eType.spread;
                // Any span name not listed, including an empty one, falls back to zoom.
                default:
                    return DisplayController.Data.VPotItem.eType.zoom;
            }
        }

        private DisplayController.Dial.Dial_BarConfigurationItem GetBarConfiguration()
        {
            DisplayController.Dial.Dial_BarConfigurationItem result = new DisplayController.Dial.Dial_BarConfigurationItem()
            {
                LeftIcon_Show = scriptParams.ShowIconLeft,
                LeftIcon_OnPath = scriptParams.IconPathLeft,
                LeftIcon_OffPath = scriptParams.IconPathLeft,
                RightIcon_Show = scriptParams.ShowIconRight,
                RightIcon_OnPath = scriptParams.IconPathRight,
                RightIcon_OffPath = scriptParams.IconPathRight,
                ValueColor = scriptParams.Value_Color,
                TitleColor = scriptParams.Title_Color
            };
            return result;
        }

        private DisplayController.Dial.Dial_BarStateItem GetBarState()
        {
            // Uses the secondary value while pressed, or when only the RotateWP section is active.
            bool IsUniqueWP = ((isPressed && this.IsUniqueWP()) || (IsSectionActive("RotateWP") && !IsSectionActive("Rotate")));

            DisplayController.Dial.Dial_BarStateItem result = new DisplayController.Dial.Dial_BarStateItem(); ;

            //Remember current value
            ControllerValue contR = ValueController.GetValue(this.connection.ContextId + "_main");
            ControllerValue contS = ValueController.GetValue(this.connection.ContextId + "_secondary");

            result.Value = IsUniqueWP ? contS.Value : contR.Value;

            // The main value text is computed first. A non-empty secondary text replaces it
            // further down.
            DialValueData_Script contRData = new DialValueData_Script(contR.Value, scriptParams.Rotate_Min, scriptParams.Rotate_Max);
            result.ValueText = GetDisplayValue(contRData, settings.Rotate_Selected_Text, Rotate_TranslationFile);
            result.MainBarPercent = contRData.RealPercent;
            result.MainBar_Show = settings.Rotate_Selected_Display_Type == "horizontal";
            result.MainPanBar_Show = settings.Rotate_Selected_Display_Type == "pan";
            result.VolBar_Show = settings.RotateWP_Selected_Display == "vol";
            result.PanBar_Show = settings.RotateWP_Selected_Display == "pan";

            if (result.VolBar_Show || result.PanBar_Show || !result.MainBar_Show || !result.MainPanBar_Show)
            {
                // Here the secondary range comes from the settings strings through Tools.GetInt,
                // while the other state builders use the script parameters.
                DialValueData_Script contSData = new DialValueData_Script(contS.Value, Tools.GetInt(settings.RotateWP_Min), Tools.GetInt(settings.RotateWP_Max));
                result.SubBarPercent = contSData.RealPercent;
                if (IsUniqueWP)
                {
                    string val = GetDisplayValue(contSData, settings.RotateWP_Selected_Text, RotateWP_TranslationFile);
                    // An empty secondary text keeps the main text, so the dial never shows a blank
                    // value.
                    if (!string.IsNullOrEmpty(val))
                        result.ValueText = val;
                }
            }

            result.title = GetBarTitleText();
            result.LeftIcon_StateIsOn = scriptParams.ShowIconLeft;
            result.RightIcon_StateIsOn = scriptParams.ShowIconRight;

            result.CustomVariables = LayoutFileController.GetCustomLayoutVariables(connection?.ContextId, GetLayout(), GetResetList());
            return result;
        }

        private DisplayController.Dial.Dial_FaderConfigurationItem GetFaderConfiguration()
        {
            DisplayController.Dial.Dial_FaderConfigurationItem result = new DisplayController.Dial.Dial_FaderConfigurationItem();

            // When the fader item is not found, image fields stay at their defaults, but icons and
            // colours are still set.
            DisplayController.Data.FaderItem faderItem = FaderV2.FaderFileController.GetItem(settings.Rotate_Fader_Selected_Type)?.Clone();
            if (faderItem != null)
            {
                result.BackgroundImage_Dial = faderItem.BackgroundImage_Dial;
                result.BackgroundImage_Dial_Muted = faderItem.BackgroundImage_Dial_Muted;
                result.HandleImage_Dial = faderItem.HandleImage_Dial;
                result.HandleBarImage_Dial = faderItem.HandleBarImage_Dial;
                result.HandleShadow_Dial = faderItem.HandleShadow_Dial;
                result.HandleImageVisualCenter = faderItem.HandleImageVisualCenter;
                result.HandleImage_Dial_Muted = faderItem.HandleImage_Dial_Muted;
                result.VUImage_Dial = faderItem.VUImage_Dial;
                result.VUImage_DialFront = faderItem.VUImage_DialFront;
                result.Usage_Button = faderItem.Usage_Button;
                result.Usage_DialHorizontal = faderItem.Usage_DialHorizontal;
                result.Usage_DialVertical = faderItem.Usage_DialVertical;
                result.Usage_DialVU = faderItem.Usage_DialVU;
            }

            result.LeftIcon_Show = scriptParams.ShowIconLeft;
            result.LeftIcon_OnPath = scriptParams.IconPathLeft;
            result.LeftIcon_OffPath = scriptParams.IconPathLeft;
            result.RightIcon_Show = scriptParams.ShowIconRight;
            result.RightIcon_OnPath = scriptParams.IconPathRight;
            result.RightIcon_OffPath = scriptParams.IconPathRight;

            // Fader colours come from the settings, while bar and knob colours come from the
            // script parameters.
            result.ValueColor = settings.Rotate_Value_Color;
            result.TitleColor = settings.Rotate_Title_Color;
            result.TitleBackgroundColor = settings.Rotate_Title_Background;
            return result;
        }

        private DisplayController.Dial.Dial_FaderStateItem GetFaderState(int? ticks)
        {
            bool IsUniqueWP = (isPressed && this.IsUniqueWP());

            DisplayController.Dial.Dial_FaderStateItem result = new DisplayController.Dial.Dial_FaderStateItem();

            //Remember current value
            ControllerValue contR = ValueController.GetValue(this.connection.ContextId + "_main");
            ControllerValue contS = ValueController.GetValue(this.connection.ContextId + "_secondary");

            result.Value = IsUniqueWP ? contS.Value : contR.Value;
            DialValueData_Script contRData = new DialValueData_Script(contR.Value, scriptParams.Rotate_Min, scriptParams.Rotate_Max);
            result.ValueText = GetDisplayValue(contRData, settings.Rotate_Selected_Text, Rotate_TranslationFile);
            result.PositionPercent = contRData.RealPercent;

            result.VolBar_Show = settings.RotateWP_Selected_Display == "vol";
            result.PanBar_Show = settings.RotateWP_Selected_Display == "pan";
            // The secondary bar percent is computed only when a secondary bar is shown or the
            // secondary value is active.
            if (result.VolBar_Show || result.PanBar_Show || IsUniqueWP)
            {
                DialValueData_Script contSData = new DialValueData_Script(contS.Value, scriptParams.RotateWP_Min, scriptParams.RotateWP_Max);
                result.BarPercent = contSData.RealPercent;
                if (IsUniqueWP && (settings.RotateWP_Selected_Text != "None"))
                    result.ValueText = GetDisplayValue(contSData, settings.RotateWP_Selected_Text, RotateWP_TranslationFile);
            }

            GetFaderTitle2(ref result);
            result.LeftIcon_StateIsOn = scriptParams.ShowIconLeft;
            result.RightIcon_StateIsOn = scriptParams.ShowIconRight;

            // VU Value
            ControllerValue vuValue = ValueController.GetValue(this.connection.ContextId + "_vu");
            result.VUValue = vuValue.Value;
            // VUPercent is mapped through the selected VU curve. VUValue stays the raw value.
            result.VUPercent = GetVUPercent(vuValue.Value);

            result.CustomVariables = LayoutFileController.GetCustomLayoutVariables(connection?.ContextId, GetLayout(), GetResetList());

            return result;
        }

        /// <summary>
        /// May return null when no display object exists yet.
        /// </summary>
        private List<DisplayController.Dial.LayoutItems.LayoutObject> GetResetList()
        {
            return displayObject?.LayoutObjectsToResetAtNextShow;
        }

        /// <summary>
        /// Maps a 0..127 VU value to a percentage. A VU curve is tried first, with the input
        /// clamped to 0..127. Without a curve or a curve value, the mapping is linear. Example: 64
        /// gives 100*64/127 = 50.39, which is 50. 127 gives 100.
        /// </summary>
        private int GetVUPercent(int midiValue)
        {
            dbCurve vuCurveFader = dbCurveController.GetCurve(settings.Rotate_Selected_VUScale, true);
            if (vuCurveFader != null)
            {
                double? val = vuCurveFader.GetVUValue(Tools.LimitTo127Range(midiValue));
                if (val.HasValue)
                    return Convert.ToInt32(val.Value);
            }
            return Convert.ToInt32(100f * midiValue / 127f);
        }

        private void GetNewCWCCWPosition(int ticks)
        {
            // Each tick moves 3 steps and wraps within 127. Example: 126 + 3 = 129 becomes 2, and
            // 1 - 3 = -2 becomes 125.
            CWCCWPosition += 3 * ticks;
            if (CWCCWPosition > 127)
                CWCCWPosition -= 127;
            if (CWCCWPosition < 0)
                CWCCWPosition += 127;
        }

        internal bool IsEndless()
        {
            return scriptParams.IsEndless;
        }

        internal bool IsVPot(string section)
        {
            return (settings.Rotate_Selected_Display_Type == "knob");
        }

        internal bool IsFader(string section)
        {
            return (settings.Rotate_Selected_Display_Type == "fader");
        }

        internal bool IsFaderOrVPot(string section)
        {
            return (IsVPot(section) || IsFader(section));
        }

        internal bool IsBar(string section)
        {
            return (settings.Rotate_Selected_Display_Type == "horizontal" || settings.Rotate_Selected_Display_Type == "pan");
        }

        private string GetBarTitleText()
        {
            try
            {
                // The bar has a single title line, so newlines become spaces and backslashes are
                // removed. A null title fails on the Replace below, ends in the catch and yields
                // an empty string.
                string result = Title_Script?.Replace('\n', ' ').Replace("\\", "");
                GetTrackName(out string resU, out string resL);
                // #LCDU# and #LCDL# are replaced with the track name parts. GetTrackName always
                // returns empty strings, so the placeholders are simply removed.
                result = result.Replace("#LCDU#", resU).Replace("#LCDL#", resL);

                return result;
            }
            catch (Exception e)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:GetBarTitleText [{connection?.ContextId} Exception: {e}]");
            }
            return string.Empty;
        }

        private void GetVPotTitleText2(ref DisplayController.Dial.Dial_VPotStateItem stateItem)
        {
            // Clear all three lines first, so text from the previous update is not kept when this
            // method exits early through the catch.
            stateItem.title_lower = string.Empty;
            stateItem.title_middle = string.Empty;
            stateItem.title_upper = string.Empty;

            try
            {
                // Title colour falls back to white when the setting cannot be parsed.
                SkiaSharp.SKColor tmp = SkiaSharp.SKColor.Parse("#ffffff");

                try
                {
                    tmp = SkiaSharp.SKColor.Parse(settings.Rotate_Title_Color);
                }
                catch
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:GetKnobTitle [{connection?.ContextId} Failed to parse title color '{settings.Rotate_Title_Color}', using white as fallback]");
                    tmp = SkiaSharp.SKColors.White;
                }

                // Perceived brightness of the title colour, using Rec. 709 luminance weights.
                // Example: white gives 255 and pure blue gives about 18.4.
                double num = 0.2126 * tmp.Red + 0.7152 * tmp.Green + 0.0722 * tmp.Blue;

                // Title text can contains the "real" title(upper text), a newline and the value text (lower text)
                // if it should be swapped, the real title is stored in a new variable and the order is inverted
                string upper, lower = string.Empty;
                // Split at the first newline only. Example: "Vol\n-3dB" gives upper "Vol" and
                // lower "-3dB". Backslashes are removed only when there is no newline.
                int iPos = string.IsNullOrWhiteSpace(Title_Script) ? -1 : Title_Script.IndexOf('\n');
                if (iPos >= 0)
                {
                    upper = Title_Script.Substring(0, iPos);
                    lower = Title_Script.Substring(iPos + 1);
                }
                else
                {
                    upper = Title_Script;
                    upper = upper?.Replace("\\", "");
                }
                switch (settings.Rotate_SelectedTitlePosition)
                {
                    // Swap puts the value text in the title position and the title in the value
                    // position, and drops the lower line.
                    case "Swap":
                        string tmp2 = upper;
                        upper = stateItem.ValueText;
                        stateItem.ValueText = tmp2;
                        lower = string.Empty;
                        break;
                    case "Overlap":
                        // In a full knob, all text is merged into the title lines and the value
                        // text is cleared. A forced script text, a value shown during rotation, or
                        // an empty title puts the value text on top.
                        if (settings.Rotate_Knob_Display_Full)
                        {
                            if (ForceText_Script)
                            {
                                upper = stateItem.ValueText;
                                lower = string.Empty;
                            }
                            else
                            {
                                //if rotated, the value text has top proiority and overwrite all other text
                                if (isRotated && !string.IsNullOrWhiteSpace(stateItem.ValueText))
                                {
                                    upper = stateItem.ValueText;
                                    lower = string.Empty;
                                }
                                else
                                {
                                    //textfromscript has higher priority then the text from the value
                                    if (string.IsNullOrWhiteSpace(upper))
                                    {
                                        upper = stateItem.ValueText;
                                        lower = string.Empty;
                                    }
                                }
                            }
                            stateItem.ValueText = string.Empty;
                        }
                        else
                        {
                            // In a half knob, the title is moved into the value text instead, and
                            // both title lines are cleared. A value shown during rotation keeps
                            // its own text.
                            if (ForceText_Script == false)
                            {
                                //if rotated, the value text has top proiority and overwrite all other text
                                if (isRotated == false || string.IsNullOrWhiteSpace(stateItem.ValueText))
                                {
                                    //textfromscript has higher priority then the text from the value
                                    if (!string.IsNullOrWhiteSpace(upper))
                                        stateItem.ValueText = upper;
                                }
                            }
                            upper = string.Empty;
                            lower = string.Empty;
                        }
                        break;
                }
                // When only one of the two lines has text, it is centred in the middle line.
                // Otherwise both are placed in the upper and lower lines.
                if ((upper == "") && (lower?.Length > 0))
                {
                    stateItem.title_middle = lower;
                }
                else if ((upper?.Length > 0) && (lower?.Length == 0))
                {
                    stateItem.title_middle = upper;

                }
                else
                {
                    stateItem.title_upper = upper;
                    stateItem.title_lower = lower;
                }
            }
            catch (Exception e)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:GetKnobTitle [{connection?.ContextId} Exception: {e}]");
            }
        }

        private void GetFaderTitle2(ref DisplayController.Dial.Dial_FaderStateItem stateItem)
        {
            try
            {
                // Same rule as for knobs: pressed means the secondary value is active.
                bool IsUniqueWP = (isPressed && this.IsUniqueWP());

                /// Reset those displayed texts, as either the XML or the setting can alter those
                stateItem.fadertext_left_upper = string.Empty;
                stateItem.fadertext_left_upper = string.Empty;
                stateItem.fadertext_right_upper = string.Empty;
                stateItem.fadertext_right_lower = string.Empty;

                // The '#' is removed before parsing. A colour that cannot be parsed throws, which
                // skips the rest of this method, so the fader texts stay empty as reset above.
                SkiaSharp.SKColor tmp = SkiaSharp.SKColor.Parse(settings.Rotate_Title_Color?.Replace("#", ""));
                double num = 0.2126 * tmp.Red + 0.7152 * tmp.Green + 0.0722 * tmp.Blue;
                GetTrackName(out string resU, out string resL);

                // Title text can contains the "real" title(upper text), a newline and the value text (lower text)
                // if it should be swapped, the real title is stored in a new variable and the order is inverted
                string upper, lower = string.Empty;
                int iPos = string.IsNullOrWhiteSpace(Title_Script) ? -1 : Title_Script.IndexOf('\n');
                if (iPos >= 0)
                {
                    upper = Title_Script.Substring(0, iPos);
                    lower = Title_Script.Substring(iPos + 1);
                }
                else
                {
                    upper = Title_Script;
                    upper = upper?.Replace("\\", "");
                }
                // Swap exchanges the title and the value text. A null title becomes an empty value
                // text.
                if (settings.Rotate_SelectedTitlePosition == "Swap")
                {
                    string tmp2 = upper;
                    upper = stateItem.ValueText;
                    stateItem.ValueText = tmp2 ?? "";
                    lower = string.Empty;
                }
                else if (settings.Rotate_SelectedTitlePosition == "Overlap")
                {
                    // In Overlap mode, the title is merged into the value text and no side texts
                    // are drawn. A forced script text leaves the value text unchanged.
                    if (ForceText_Script)
                    {
                        /// nothing
                    }
                    else
                    {
                        if (isRotated == false)
                        {
                            if (!string.IsNullOrWhiteSpace(upper))
                                stateItem.ValueText = upper;
                        }
                        else
                        {
                            /// IsUniqueWP means that currently the secondary text is display so  this should have priority
                            if (IsUniqueWP)
                            {
                                // While the secondary value is active and has no text mode of its
                                // own, the title replaces the value text.
                                if ((settings.RotateWP_Selected_Text == "None") && !string.IsNullOrWhiteSpace(upper))
                                    /// if there is no RotateWP text setted but some text from the secondary action, use the secondary text
                                    stateItem.ValueText = upper;
                                else if (string.IsNullOrWhiteSpace(stateItem.ValueText))
                                    /// this is the "normal" operation, IsUniqueWP so show the RotateWP text, if any, and otherwise the default text
                                    stateItem.ValueText = upper;
                            }
                            else
                            {
                                if (string.IsNullOrWhiteSpace(stateItem.ValueText))
                                    stateItem.ValueText = upper;
                            }
                        }
                    }
                    upper = string.Empty;
                    lower = string.Empty;
                }

                // Side texts are placed only outside Overlap mode, where upper and lower were not
                // cleared.
                if (settings.Rotate_SelectedTitlePosition != "Overlap")
                {
                    switch (settings.Rotate_Selected_AvoidCollision)
                    {
                        case "Move":
                            // Show the title always opposite the knob position
                            if (stateItem.PositionPercent < 50)
                            {
                                stateItem.fadertext_right_upper = upper ?? string.Empty;
                                stateItem.fadertext_right_lower = lower ?? string.Empty;
                            }
                            else
                            {
                                stateItem.fadertext_left_upper = upper ?? string.Empty;
                                stateItem.fadertext_left_lower = lower ?? string.Empty;
                            }
                            break;
                        case "Hide":
                            // Hide shows the title on the left only at 50 % or more. Below that,
                            // the title is not shown at all.
                            if (stateItem.PositionPercent >= 50)
                            {
                                stateItem.fadertext_left_upper = upper ?? string.Empty;
                                stateItem.fadertext_left_lower = lower ?? string.Empty;
                            }
                            break;
                        default:
                            stateItem.fadertext_left_upper = upper ?? string.Empty;
                            stateItem.fadertext_left_lower = lower ?? string.Empty;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:AddFaderTitle [{connection?.ContextId} Exception: {e}]");
            }
        }

        private void GetTrackName(out string upper, out string lower)
        {
            upper = string.Empty;
            lower = string.Empty;
        }

        /// <summary>
        /// Formats a value for the selected text mode. Empty and "None" give an empty string, and a
        /// name that matches no mode or curve gives the plain number.
        /// </summary>
        internal string GetDisplayValue(DialValueData_Script valueData, string Selected_Text, TranslationFileEntry? tfe = null)
        {
            if (string.IsNullOrWhiteSpace(Selected_Text))
                return string.Empty;
            if (Selected_Text == "None")
                return string.Empty;

            if (Selected_Text == "Number")
                return valueData.ParametersUseHighRange ? valueData.LimitedRealVal.ToString() : valueData.LimitedVal127.ToString();
            if (Selected_Text == "Percent")
                return valueData.MidiPercent127 + "%";
            if (Selected_Text == "PercentMP")
                return (valueData.MidiPercent127 - 50) + "%";
            if (Selected_Text == "P50")
            {
                // The pan tables are indexed by the 0..127 value.
                Panning.PanningData pan = Panning.Pan50[valueData.LimitedVal127];
                return pan.DisplayValue;
            }
            if (Selected_Text == "P100")
            {
                Panning.PanningData pan = Panning.Pan100[valueData.LimitedVal127];
                return pan.DisplayValue;
            }
            if (Selected_Text == "TF")
            {
                StepEntry? entry = tfe?.Steps.GetStep(valueData.LimitedVal127);
                if (entry is not null)
                {
                    return entry.DisplayValue;
                }
                else
                {
                    // When the value has no exact step, the next step at or above is used, and its
                    // MIDI value is written back into valueData. This changes the caller's object.
                    entry = tfe?.Steps?.GetClosestStepOnOrAbove(valueData.LimitedVal127);
                    if (entry is not null)
                    {
                        valueData.LimitedVal127 = entry.MidiValue;
                        return entry.DisplayValue;
                    }
                    else
                    {
                        return valueData.LimitedRealVal.ToString();
                    }
                }
            }
            if (Selected_Text == "Script")
                return Text_Script;
            else
            {
                // A curve is looked up first with the flag set to true, then with false.
                dbCurve? ms = dbCurveController.GetCurve(Selected_Text, true);
                if (ms == null)
                    ms = dbCurveController.GetCurve(Selected_Text, false);
                if (ms != null)
                {
                    int realVal = valueData.LimitedRealVal;
                    // The curve's resolution is matched to the value range. A 127-scale curve in
                    // high range gets the 0..127 value, and a high-range curve in 127 mode gets
                    // the converted value.
                    if (ms.Is127 && this.IsHighRange())
                        realVal = valueData.LimitedVal127;
                    if (!ms.Is127 && !this.IsHighRange())
                        realVal = Tools.ConvertToHighRange(valueData.LimitedVal127);
                    double? val = ms.GetdbValue(realVal);
                    // Invariant culture keeps '.' as the decimal separator. A curve with no value
                    // returns its MinText.
                    string result = val.HasValue ? (val.Value.ToString(ms.GetFormat(val.Value), System.Globalization.CultureInfo.InvariantCulture)) : ms.MinText;
                    return result;
                }
                else
                {
                    return valueData.LimitedRealVal.ToString();
                }
            }
        }

        /// <summary>
        /// A Rotate_Max above 127 means high range. A missing or unparsable maximum counts as
        /// 0..127.
        /// </summary>
        internal bool IsHighRange()
        {
            try
            {
                if (int.Parse(this.settings.Rotate_Max) > 127)
                    return true;

            }
            catch
            {
                //ignore
            }
            return false;
        }

        /// <summary>
        /// Keeps the Rotate and RotateWP translation entries in step with the settings. When both
        /// sections use the same file, they share one entry. A file is detached only when the other
        /// section does not also use it, so the shared entry stays attached.
        /// </summary>
        internal void HandleTranslationAttachement()
        {
            string selected = settings.Rotate_Selected_Text;
            string file = settings.Rotate_TranslationFileFullPath;
            if (selected == "TF" && !string.IsNullOrWhiteSpace(file))
            {
                if (Rotate_TranslationFile != null)
                {
                    if (Rotate_TranslationFile?.File?.Filename != file)
                    {
                        // The other section already holds this file, so its entry is reused
                        // instead of being attached a second time.
                        if (RotateWP_TranslationFile?.File?.Filename == file)
                        {
                            Rotate_TranslationFile = RotateWP_TranslationFile;
                        }
                        else
                        {
                            TranslationController.DetachFromTranslationFile(connection.ContextId, Rotate_TranslationFile.File?.Filename ?? null, null);
                            Rotate_TranslationFile = TranslationController.AttachToTranslationFile(connection.ContextId, file, null);
                        }
                    }
                }
                else
                {
                    if (RotateWP_TranslationFile?.File?.Filename == file)
                        Rotate_TranslationFile = RotateWP_TranslationFile;
                    else
                        Rotate_TranslationFile = TranslationController.AttachToTranslationFile(connection.ContextId, file, null);
                }
            }
            else
            {
                if (Rotate_TranslationFile != null)
                {
                    // The entry is detached only when RotateWP does not share the same file.
                    if (RotateWP_TranslationFile?.File?.Filename != Rotate_TranslationFile?.File?.Filename)
                        TranslationController.DetachFromTranslationFile(connection.ContextId, Rotate_TranslationFile.File?.Filename ?? null, null);
                    Rotate_TranslationFile = null;
                }
            }

            selected = settings.RotateWP_Selected_Text;
            file = settings.RotateWP_TranslationFileFullPath;
            if (selected == "TF" && !string.IsNullOrWhiteSpace(file))
            {
                if (RotateWP_TranslationFile != null)
                {
                    if (RotateWP_TranslationFile?.File?.Filename != file)
                    {
                        if (Rotate_TranslationFile?.File?.Filename == file)
                        {
                            RotateWP_TranslationFile = Rotate_TranslationFile;
                        }
                        else
                        {
                            TranslationController.DetachFromTranslationFile(connection.ContextId, RotateWP_TranslationFile.File?.Filename ?? null, null);
                            RotateWP_TranslationFile = null;
                            RotateWP_TranslationFile = TranslationController.AttachToTranslationFile(connection.ContextId, file, null);
                        }
                    }
                }
                else
                {
                    if (Rotate_TranslationFile?.File?.Filename == file)
                        RotateWP_TranslationFile = Rotate_TranslationFile;
                    else
                        RotateWP_TranslationFile = TranslationController.AttachToTranslationFile(connection.ContextId, file, null);
                }
            }
            else
            {
                if (RotateWP_TranslationFile != null)
                {
                    // Same sharing rule as for Rotate, seen from the RotateWP side.
                    if (Rotate_TranslationFile?.File?.Filename != RotateWP_TranslationFile?.File?.Filename)
                        TranslationController.DetachFromTranslationFile(connection.ContextId, RotateWP_TranslationFile.File?.Filename ?? null, null);
                    RotateWP_TranslationFile = null;
                }
            }
        }

        /// <summary>
        /// Detaches each entry that is set. Shared files are detached once per section.
        /// </summary>
        internal void DetachAllTranslationFiles()
        {
            if (Rotate_TranslationFile != null)
            {
                TranslationController.DetachFromTranslationFile(connection.ContextId, Rotate_TranslationFile.File?.Filename ?? null, null);
            }
            if (RotateWP_TranslationFile != null)
            {
                TranslationController.DetachFromTranslationFile(connection.ContextId, RotateWP_TranslationFile.File?.Filename ?? null, null);
            }
        }

        internal void HandleFaderVpotAttachement(FaderV2.FaderFileController.FileChanged faderConfigFileChanged, VPotFileController.FileChanged vpotConfigFileChanged)
        {
            string Selected_Fader_Type = settings.Rotate_Fader_Selected_Type;
            string Selected_VPot_Type = settings.Rotate_Knob_Selected_Type;
            if (IsFader("Rotate"))
            {
                // Also re-attaches when the item cannot be found, so a file that failed to load
                // gets another chance.
                if (Selected_Fader_Type != AttachedFaderFile || FaderV2.FaderFileController.GetItem(Selected_Fader_Type) == null)
                {
                    FaderConfigFileChanged = faderConfigFileChanged;
                    if (!string.IsNullOrWhiteSpace(AttachedFaderFile))
                        FaderV2.FaderFileController.DetachFromFaderFile(connection.ContextId, AttachedFaderFile, FaderConfigFileChanged);
                    if (!string.IsNullOrWhiteSpace(Selected_Fader_Type))
                        FaderV2.FaderFileController.AttachToFaderFile(connection.ContextId, Selected_Fader_Type, FaderConfigFileChanged);
                    // The attached name is recorded even when it is empty, so an empty selection
                    // is not attached again next time.
                    AttachedFaderFile = Selected_Fader_Type;
                }
            }
            if (IsVPot("Rotate"))
            {
                if (Selected_VPot_Type != AttachedVPotFile || VPotFileController.GetItem(Selected_VPot_Type) == null)
                {
                    VpotConfigFileChanged = vpotConfigFileChanged;
                    if (!string.IsNullOrWhiteSpace(AttachedVPotFile))
                        VPotFileController.DetachFromVPotFile(connection.ContextId, AttachedVPotFile, VpotConfigFileChanged);
                    if (!string.IsNullOrWhiteSpace(Selected_VPot_Type))
                        VPotFileController.AttachToVPotFile(connection.ContextId, Selected_VPot_Type, VpotConfigFileChanged);
                    AttachedVPotFile = Selected_VPot_Type;
                }
            }
        }

        internal void DetachAllVpotFaderFiles()
        {
            if (!string.IsNullOrWhiteSpace(AttachedFaderFile))
                FaderV2.FaderFileController.DetachFromFaderFile(connection.ContextId, AttachedFaderFile, FaderConfigFileChanged);
            if (!string.IsNullOrWhiteSpace(AttachedVPotFile))
                VPotFileController.DetachFromVPotFile(connection.ContextId, AttachedVPotFile, VpotConfigFileChanged);
        }

        private bool IsUniqueWP()
        {
            return true;
        }


        #region IDisposable Support

        private bool disposedValue;

        /// <summary>
        /// Cancels the warning timer before disposing the token, so the thread cannot redraw after
        /// disposal. Then all file attachments held by this context are released. A second call
        /// does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    WarningThreadToken?.Cancel();
                    WarningThreadToken?.Dispose();
                    DetachAllTranslationFiles();
                    DetachAllVpotFaderFiles();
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
