using BarRaider.SdTools;
using Midi;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using StreamDeck_Midi.FaderV2;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace StreamDeck_Midi
{
    internal class Multi_Common : IDisposable
    {
        #region Private Members
        private static JObject DisabledJson = JObject.Parse("{ enabled: false }");
        private static JObject EnabledJson = JObject.Parse("{ enabled: true }");


        private SDConnection connection;
        private PluginSettings_MultiBase settings;
        private List<MixerCacheItem> cacheItems = new List<MixerCacheItem>();

        private List<IconTimerItem> IconTimers = new List<IconTimerItem>();

        private MCUConnection mcuConnection;
        private SelectedMCUConnection selectedMCUConnection;
        private string LastStreamDeckLayout = string.Empty;

        private string selectionImagePath = Path.Combine(Tools.PluginPath, "Images", "SelectionImage.png");

        private bool isPressed;
        private string position;
        private bool isRotating;
        private bool isMCU;
        private Thread? WarningThread = null;
        private CancellationTokenSource? WarningThreadToken;

        private Dictionary<string, object> LastDisplayItems = new Dictionary<string, object>();
        private readonly object showValueLock = new object();


        // these two lists track the rotated state over multiple calls of ShowValue
        private List<DialShowStatus?> LastDialShowStatus = new List<DialShowStatus?>() { null, null, null, null, null }; // trackes last status of rotation

        /// <summary>
        /// Tick-counted position 0 to 127 for each endless dial. These values survive between
        /// ShowValue calls.
        /// </summary>
        private List<int> CWCCWPosition = new List<int>() { 0, 0, 0, 0, 0 }; // relates to rotate action
        private List<int> CWCCWPositionWP = new List<int>() { 0, 0, 0, 0, 0 }; // relates to rotatePressed action


        /// <summary>
        /// Command types whose dials may attach a fader definition file. "Ch.8.Fader" is matched
        /// exactly as written here.
        /// </summary>
        private List<string> FaderFileEnabledCommands = new List<string>() { "CC", "CCW", "Ch.1Fader", "Ch.2Fader", "Ch.3Fader", "Ch.4Fader", "Ch.5Fader", "Ch.6Fader", "Ch.7Fader", "Ch.8.Fader", "Ma.Fader", "Ch.SelectedFader" };
        private List<string> VpotFileEnabledCommands = new List<string>() { "CC", "CCW", "Ch.1Pot", "Ch.2Pot", "Ch.3Pot", "Ch.4Pot", "Ch.5Pot", "Ch.6Pot", "Ch.7Pot", "Ch.8Pot", "Ch.SelectedPot" };

        private List<string> AttachedFaderFiles = new List<string>() { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty };
        private List<string> AttachedVPotFiles = new List<string>() { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty };
        /// <summary>
        /// Slots 1 to 4 hold the Rotate translation file of dials 1 to 4. Slots 5 to 8 (idx + 4)
        /// hold the RotateWP file of the same dials. Slots 0 and 9 stay empty.
        /// </summary>
        private List<string> AttachedTranslationFiles = new List<string>() { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty };
        private FaderFileController.FileChanged FaderConfigFileChanged;
        private VPotFileController.FileChanged VpotConfigFileChanged;


        // correct values for relative displaying
        internal string CurrentLayout;
        internal int currentItems;
        internal bool pot4;
        internal List<TranslationFileEntry?> TranslationFiles = new List<TranslationFileEntry?>() { null, null, null, null, null };
        internal List<TranslationFileEntry?> TranslationFilesWP = new List<TranslationFileEntry?>() { null, null, null, null, null };

        internal List<MCUButtonCommand?> RotateCommand = new List<MCUButtonCommand?>() { null, null, null, null, null };
        internal List<MCUButtonCommand?> RotateWPCommand =new List<MCUButtonCommand?>() { null, null, null, null, null };
        internal List<MCUButtonCommand?> PressCommand = new List<MCUButtonCommand?>() { null, null, null, null, null };
        internal List<MCUButtonCommand?> TapCommand = new List<MCUButtonCommand?>() { null, null, null, null, null };
        internal MCUFileEntry? SelectedLayoutFile;

        private int ConnectedDeviceNr = -1;
        private string ConnectedMidiInPort;
        private string ConnectedMidiOutPort;

        private bool disposedValue;

        #endregion
            #region constructor, destructor, init functions

            internal Multi_Common(SDConnection _connection, PluginSettings_MultiBase _settings, bool isMCU = false)
        {
            connection = _connection;
            settings = _settings;
            this.isMCU = isMCU;
        }

        internal void UpdateConnections(MCUConnection _mcuConnection, SelectedMCUConnection _selectedMCUConnection)
        {
            this.mcuConnection = _mcuConnection;
            this.selectedMCUConnection = _selectedMCUConnection;
        }

        /// <summary>
        /// Runs on its own thread. It waits 1.5 seconds unless cancelled first, then redraws with
        /// forceupdate so the warning placeholder replaces the warning image. All exceptions are
        /// swallowed, because nothing on this thread could handle them.
        /// </summary>
        private void WarningHandler(object token)
        {
            try
            {
                CancellationToken cancellationToken = (CancellationToken)token;

                // WaitAny returns early when the token is cancelled. The check below then tells a
                // cancel apart from a timeout.
                WaitHandle.WaitAny(new[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(1500));

                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:WarningHandler [{connection?.ContextId} removing warning]");

                // The last pressed, rotating and position state is reused. The redraw shows the
                // current dial state, with no ticks and no new warning.
                ShowValue(isPressed, isRotating, position, true);
            }
            catch { }
        }

        /// <summary>
        /// Shows the press or tap icon only on the currently selected dial. A selectedFader of 0
        /// means no dial is selected, and the call is ignored.
        /// </summary>
        internal void ShowIcon(bool showPressIcon, bool showTapIcon)
        {
            int fader = GIV("selectedFader");
            if (fader == 0) return;       // no valid selected fader, throw away
            InitializeIconTimers();
            // highlight fader in increase of selected value
            var iconTimerItem = IconTimers[fader];
            // A running icon timer for the same dial is cancelled first. A new press or tap then
            // restarts the 1.5 second period instead of being cut short by the old timer.
            if  (iconTimerItem.IconThread?.IsAlive == true && iconTimerItem.IconThreadToken?.Token.CanBeCanceled == true )
            {
                iconTimerItem.IconThreadToken?.Cancel();
            }

            iconTimerItem.showPressIcon = showPressIcon;
            iconTimerItem.showTapIcon = showTapIcon;

            iconTimerItem.IconThreadToken = new CancellationTokenSource();
            iconTimerItem.IconThread = new Thread(new ParameterizedThreadStart(IconHandler));
            iconTimerItem.IconThread.Start(iconTimerItem);
        }

        /// <summary>
        /// Creates five items so they can be indexed directly by dial number 1 to 4. Slot 0 is
        /// never used for a dial.
        /// </summary>
        private void InitializeIconTimers()
        {
            if (IconTimers.Count == 0)
            {
                IconTimers.Add(new IconTimerItem(0));
                IconTimers.Add(new IconTimerItem(1));
                IconTimers.Add(new IconTimerItem(2));
                IconTimers.Add(new IconTimerItem(3));
                IconTimers.Add(new IconTimerItem(4));
            }
        }
        #endregion

        #region Show Value (Main Function)
        internal void ShowValue(bool _isPressed, bool _isRotating, string _position, bool forceupdate = false, int? ticks = null, bool sendFailed = false, bool selectedChannelUnknown = false, bool isSelection = false)
        {
            lock (showValueLock)
            try
            {
                // ### initialisation functions ################################
                InitializeIconTimers();
                isPressed = _isPressed;
                position = _position;
                isRotating = _isRotating;

                // Same layout as the icon timers: slot 0 is a spare, and slots 1 to 4 match the
                // dials.
                if (cacheItems.Count == 0)
                {
                    cacheItems.Add(new MixerCacheItem()); // no item at position 0
                    cacheItems.Add(new MixerCacheItem()); // first position
                    cacheItems.Add(new MixerCacheItem());
                    cacheItems.Add(new MixerCacheItem());
                    cacheItems.Add(new MixerCacheItem());
                }

                // A layout switch replaces all items on the touch strip, so the cached deltas no
                // longer apply and a full send is forced.
                if (LastStreamDeckLayout != CurrentLayout)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:ShowValue [{connection?.ContextId} Settings forcedUpdate. {forceupdate}=>true. {LastStreamDeckLayout}=>{CurrentLayout} ");

                    forceupdate = true;
                }

                var result = new Dictionary<string, object>();

                AddResult(ref result, "bar_wp", Multi_Common.DisabledJson);
                AddResult(ref result, "bar_value", Multi_Common.DisabledJson);

                int width = GetFaderWidth();
                int fader = GIV("selectedFader");
                // Help vars f√∂r title/value text placement
                bool isWPBarPresent = isPressed
                    && IsSectionActive("Rotate", fader) && IsSectionActive("RotateWP", fader)
                    && IsUniqueWP(fader) && GSV("RotateWP_Selected_Graphics", fader) == "Bar";

                for (int idx = 1; idx < 5; idx++)
                {
                    ShowValueForItem(ref result, forceupdate, width, idx, ticks, sendFailed, selectedChannelUnknown, isWPBarPresent, isSelection);
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:ShowValue [{connection?.ContextId} idx={idx} finished");
                }

                // While a warning timer is still running, the previous warning image is copied
                // back. Otherwise the disabled "warning" placeholder set per dial would hide it. A
                // forced update skips the copy. The warning handler itself calls with forceupdate
                // so that the warning is cleared.
                if (WarningThread?.IsAlive == true && !forceupdate)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:ShowValue [{connection?.ContextId} already showing warning, copy from previous");
                    // The indexer needs a "warning" key in LastDisplayItems. If the key is absent
                    // it throws, and the outer catch ends the refresh.
                    var wresult = LastDisplayItems?["warning"];
                    if (wresult != null) AddResult(ref result, "warning", wresult);
                }
                else
                {
                    // Non-short-circuit OR; both operands are plain bools, so the result is the
                    // same as with ||. If both flags are set, the send-failed image wins here.
                    // RenderWarnings prefers the unknown-channel image instead.
                    if (sendFailed | selectedChannelUnknown)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:ShowValue [{connection?.ContextId} Settings sendFailed={sendFailed}, selectedChannelUnknown={selectedChannelUnknown} => showing warning");

                        if (sendFailed) AddResult(ref result, "warning", GetImageJson(Tools.ImageToBase64(ImageCacheController2.ImageController.GetImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "SendWarning.png")), true), 1.00));
                        else AddResult(ref result, "warning", GetImageJson(Tools.ImageToBase64(ImageCacheController2.ImageController.GetImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "UnknownChannel.png")), true), 1.00));

                        // Cancels any running warning timer before starting a new one. Each new
                        // warning therefore restarts the 1.5 second display.
                        WarningThreadToken?.Cancel();
                        WarningThreadToken = new CancellationTokenSource();
                        WarningThread = new Thread(new ParameterizedThreadStart(WarningHandler));
                        WarningThread.Start(WarningThreadToken.Token);
                    }
                    else
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:ShowValue [{connection?.ContextId} cancelling warning thread");

                        // With no warning condition, the timer is cancelled so it cannot trigger a
                        // late redraw, and the warning item is disabled.
                        WarningThreadToken?.Cancel();
                        AddResult(ref result, "warning", Multi_Common.DisabledJson);
                    }
                }

                if (result.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    // A forced update drops the send cache so every item, including the disabled
                    // placeholders, is resent. The device then matches the state again after a
                    // layout switch or when a warning ends.
                    if (forceupdate)
                    {
                        LastDisplayItems = new Dictionary<string, object>();
                    }

                    bool changed = ItemsChanged(result, LastDisplayItems, out Dictionary<string, object> changedThisTime);
                    try
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        {
                            foreach (var item in changedThisTime)
                            {
                                sb.Append($"{item.Key}").AppendFormat(":");
                                if (item.Value == null)
                                    sb.Append("null");
                                else
                                {
                                    if (item.Value is String)
                                        sb.Append(item.Value as string);
                                    else if (item.Value is JObject)
                                    {
                                        string jv = ((JObject)item.Value).ToString(Newtonsoft.Json.Formatting.None);
                                        if (jv.Length < 100) sb.Append(jv);
                                        else sb.Append(jv.Substring(0, 50)).Append("...}");
                                    }
                                    else
                                        sb.Append(item.Value.ToString());
                                }
                                sb.Append($", ");
                            }
                            
                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:ShowValue [{connection.ContextId} final result = (isChanged:{changed}) (Json:{sb.ToString()})");
                        }
                        else if (StreamDeckLogger.MyLogger.ShouldILog)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:ShowValue [{connection.ContextId} final result = (isChanged:{changed}) showing {changedThisTime.Count} items");
                        }
                    }
                    catch (Exception ex)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MultiCommon:ShowValue [{connection?.ContextId} Exception1: {ex}]");
                    }

                    if (changed || forceupdate)
                    {
                        connection.SetFeedbackAsync(changedThisTime);
                    }
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:ShowValue [{connection.ContextId} final result = No values changed");
                }
                // This is stored only after a successful pass. If an exception occurs earlier, the
                // next call still sees the layout as changed and forces a full update again.
                LastStreamDeckLayout = CurrentLayout;
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MultiCommon:ShowValue [{connection?.ContextId} Exception2: {ex}]");
            }
        }

        private bool ItemsChanged(Dictionary<string, object> newResult, Dictionary<string, object> previousResult, out Dictionary<string, object> changedThisTime)
        {
            changedThisTime = new Dictionary<string, object>();

            foreach (var key in newResult.Keys)
            {
                if (previousResult.ContainsKey(key))
                {
                    // Compares against the previous send and records each changed value into
                    // previousResult as it goes. The caller passes LastDisplayItems, so the cache
                    // is updated in place. Only the returned subset goes out in SetFeedbackAsync.
                    if (newResult[key] is JObject)
                    {
                        // JObject values compare by content. A freshly parsed image JSON with the
                        // same base64 text counts as unchanged and is not resent.
                        if (!JObject.DeepEquals((JObject)newResult[key], (JObject)previousResult[key]))
                        {
                            changedThisTime.Add(key, newResult[key]);
                            previousResult[key] = newResult[key];
                        }
                    }
                    else
                    {
                        // Values that are not a JObject, such as strings, are compared with the
                        // object != operator, which compares references.
                        if (newResult[key] != previousResult[key])
                        {
                            changedThisTime.Add(key, newResult[key]);
                            previousResult[key] = newResult[key];
                        }
                    }
                }
                else
                {
                    // A key never sent before always counts as changed. After LastDisplayItems is
                    // cleared, every key is resent.
                    changedThisTime.Add(key, newResult[key]);
                    previousResult.Add(key, newResult[key]);
                }
            }
            return changedThisTime.Count > 0;
        }

        /// <summary>
        /// The fader width grows as the right-hand dials go unused. The default is 50, dial 4 off
        /// gives 66, and dials 3 and 4 off give 95.
        /// </summary>
        internal int GetFaderWidth()
        {
            int width = 50; // default

            string uli = isMCU ? GSV("Rotate_selectedArea", 4) : GSV("Rotate_Selected_Command_Type", 4);
            string ure = isMCU ? GSV("Rotate_selectedArea", 3) : GSV("Rotate_Selected_Command_Type", 3);

            if (uli == "None") width = 66;
            if (uli == "None" && ure == "None") width = 95;

            return width;
        }



        /// <summary>
        /// Builds the items for one dial. Placeholders come first, so that anything not drawn again
        /// this time is sent as disabled.
        /// </summary>
        private void ShowValueForItem(ref Dictionary<string, object> result, bool forceupdate, int width, int idx, int? ticks = null, bool sendFailed = false, bool selectedChannelUnknown = false, bool isWPBarPresent = false, bool isSelection = false)
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:ShowValueForItem [{connection?.ContextId} idx='{idx}', forceupdate='{forceupdate}', width='{width}']");
            }

            if (result == null)
                result = new Dictionary<string, object>();

            InitializePlaceholders(ref result, idx);
            RenderSelectionMarker(ref result, isSelection);

            if (!IsSectionActive("Rotate", idx))
                return;

            DialShowStatus reason = GetNewDialShowStatusForItem(ticks, idx);
            // Flags to know whether to use the normal fader or the RotateWP fader
            bool isWPSame = reason.isWP && GSV("RotateWP_Selected_Graphics", idx) == "Same" && GIV("selectedFader") == idx;
            // The WP bar is drawn only for the selected dial while it is pressed, and never during
            // a selection.
            bool isWPBar = reason.isWP && GSV("RotateWP_Selected_Graphics", idx) == "Bar" && GIV("selectedFader") == idx;

            if (IsVPot("Rotate", idx))
            {
                RenderKnob(ref result, idx, reason, isWPBarPresent, isWPSame, isSelection);
            }
            else if (IsFader("Rotate", idx))
            {
                RenderFader(ref result, idx, reason, width, isWPBarPresent, isWPSame);
            }

            if (isWPBar && !isSelection)
            {
                RenderWPBar(ref result, idx, reason);
            }

            RenderStateIcons(ref result, idx, reason, isWPBarPresent);

            // Stores this state as the base for the next change check of the dial. This happens
            // only when the dial's Rotate section is active.
            LastDialShowStatus[idx] = reason;
        }

        private void InitializePlaceholders(ref Dictionary<string, object> result, int idx)
        {
            AddResult(ref result, $"fader{idx}", DisabledJson);
            AddResult(ref result, $"knob{idx}", DisabledJson);
            AddResult(ref result, $"selected{idx}", DisabledJson);
            AddResult(ref result, $"selecteda{idx}", DisabledJson);
            AddResult(ref result, $"title{idx}kl", DisabledJson);
            AddResult(ref result, $"title{idx}ku", DisabledJson);
            AddResult(ref result, $"title{idx}l", DisabledJson);
            AddResult(ref result, $"title{idx}u", DisabledJson);
            AddResult(ref result, $"value{idx}l", DisabledJson);
            AddResult(ref result, $"value{idx}u", DisabledJson);
            AddResult(ref result, $"title{idx}bl", DisabledJson);
            AddResult(ref result, $"title{idx}bu", DisabledJson);
            AddResult(ref result, $"value{idx}bl", DisabledJson);
            AddResult(ref result, $"value{idx}bu", DisabledJson);
            AddResult(ref result, $"stateicon{idx}", DisabledJson);
            AddResult(ref result, $"warning", DisabledJson); // empty warning, may be conditionally overwritten after the loop
        }

        private void RenderSelectionMarker(ref Dictionary<string, object> result, bool isSelection)
        {
            if (isSelection)
            {
                using (var image = ImageCacheController2.ImageController.GetImage(connection.ContextId, position, selectionImagePath))
                {
                    AddResult(ref result, "selection", GetImageJson(Tools.ImageToBase64(image, true), 1.00));
                }
            }
            else
            {
                AddResult(ref result, "selection", DisabledJson);
            }
        }

        private void RenderKnob(ref Dictionary<string, object> result, int idx, DialShowStatus reason, bool isWPBarPresent, bool isWPSame, bool isSelection)
        {
            bool is4Vpot = pot4 && GBV("Display4PotJagged");
            bool isSelectedFader = GIV("selectedFader") == idx;

            var item = VPotFileController.GetItem(GSV("Rotate_Knob_Selected_Type", idx))?.Clone();
            if (item != null)
            {
                reason.Knob_Selected_Span = GetSpan(idx);
                reason.Knob_BackgroundImage = item.BackgroundImage_Dial;
                reason.Knob_RotaryImage = item.RotaryImage;
                reason.Knob_RingImage = item.RingImage;

                if (IsEndless(idx)) item.PotType = DisplayController.Data.VPotItem.eType.Infinity;
                else item.PotType = reason.Knob_Selected_Span switch
                {
                    "Pan" => DisplayController.Data.VPotItem.eType.Pan,
                    "Pos" => DisplayController.Data.VPotItem.eType.Infinity,
                    "Vol" => DisplayController.Data.VPotItem.eType.Volume,
                    "Spread" => DisplayController.Data.VPotItem.eType.Spread,
                    _ => DisplayController.Data.VPotItem.eType.Default
                };

                if (reason.Knob_Display_Half) item.MaxAngle = Math.Min(item.MaxAngle, 90);
                else if (IsEndless(idx)) item.MaxAngle = 180;

                // Endless knobs draw over a 0 to 127 step range using the tick-counted position.
                // They are limited to 180 degrees above unless half display is on.
                if (IsEndless(idx))
                {
                    reason.MidiSteps = 128;
                    reason.Step = reason.isWP && isWPSame ? reason.PositionValueWP : reason.PositionValue;
                }
                else if (!isMCU && GSV("Rotate_Selected_Command_Type", idx) == "NRPN")
                {
                    if (reason.isWP && isWPSame)
                    {
                        reason.MidiSteps = reason.RotateWPValues.RealSteps;
                        // NRPN knobs use the full real step count. For example, 50 percent of
                        // 16384 real steps gives step 8192.
                        reason.Step = reason.PositionPercentWP * reason.RotateWPValues.RealSteps / 100;
                    }
                    else
                    {
                        reason.MidiSteps = reason.RotateValues.RealSteps;
                        reason.Step = reason.PositionPercent * reason.RotateValues.RealSteps / 100;
                    }
                }
                else if (isMCU)
                {
                    reason.MidiSteps = reason.RotateValues.RealSteps;
                    // The MCU value is reduced by 1 to get a zero-based step for the knob image.
                    // An MCU value of 0 therefore gives step -1.
                    reason.Step = GetMCUValue(RotateCommand[idx]) - 1;
                    if (reason.isWP && isWPSame)
                    {
                        reason.MidiSteps = reason.RotateWPValues.RealSteps;
                        reason.Step = GetMCUValue(RotateWPCommand[idx]) - 1;
                    }
                }
                else
                {
                    reason.MidiSteps = reason.RotateValues.Steps127;
                    // Plain CC knobs draw in the 7-bit step count. 50 percent of 127 gives step
                    // 63.
                    reason.Step = reason.PositionPercent * reason.RotateValues.Steps127 / 100;
                    if (reason.isWP && isWPSame)
                    {
                        reason.MidiSteps = reason.RotateWPValues.Steps127;
                        reason.Step = reason.PositionPercentWP * reason.RotateWPValues.Steps127 / 100;
                    }
                }

                // The knob image is re-rendered only when the knob inputs differ from the last
                // drawn state of this dial. Otherwise the cached base64 is reused.
                if (DialShowStatus.KnobEqual(LastDialShowStatus[idx], reason))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:ShowValue [{connection.ContextId} cached knob image used]");
                    reason.Knob_Image = LastDialShowStatus[idx].Knob_Image;
                }
                else
                {
                    item.MidiSteps = reason.MidiSteps;
                    using (var image = ImageController.GetDialKnobImage(connection.ContextId, position, item, reason.Step))
                    {
                        reason.Knob_Image = Tools.ImageToBase64(image, true);
                    }
                }

                AddResult(ref result, $"knob{idx}", GetImageJson(reason.Knob_Image, 1.00));

                if (!isWPBarPresent)
                {
                    // With two items there is room for the title and value both above and below
                    // the knob. With three or four items only the upper value slot is used, plus
                    // an optional lower title.
                    if (currentItems <= 2)
                    {
                        AddResult(ref result, $"title{idx}ku", reason.ValueText);
                        AddResult(ref result, $"title{idx}kl", reason.KnobTitle);
                    }
                    else
                    {
                        if (is4Vpot)
                        {
                            // In the jagged four-knob layout the selected dial shows its value
                            // while it is rotating, and otherwise shows the title. When no title
                            // is set, the value is shown instead.
                            if (isRotating && isSelectedFader && !string.IsNullOrWhiteSpace(reason.DisplayValue))
                            {
                                AddResult(ref result, $"value{idx}u", reason.ValueText);
                            }
                            else
                            {
                                if (!JToken.DeepEquals(reason.KnobTitle, DisabledJson))
                                    AddResult(ref result, $"value{idx}u", reason.KnobTitle);
                                else
                                    AddResult(ref result, $"value{idx}u", reason.ValueText);
                            }
                        }
                        else
                        {
                            AddResult(ref result, $"value{idx}u", reason.ValueText);
                            if (!JToken.DeepEquals(reason.KnobTitle, DisabledJson))
                                AddResult(ref result, $"title{idx}l", reason.KnobTitle);
                        }
                    }
                }

                if (isSelectedFader && GSV("Rotate_Selected_Frame", idx) != "None")
                {
                    reason.FrameColor = ImageCacheController2.ImageController.GetColorFromRGBA(GSV("Rotate_Frame_Color", idx));
                    reason.SelectedFrame = GSV("Rotate_Selected_Frame", idx);

                    if (!DialShowStatus.FrameEqual(LastDialShowStatus[idx], reason))
                    {
                        using var image = GetSelectedVpotFrameImage(GIV("selectedFader"));
                        reason.Frame_Image = Tools.ImageToBase64(image, true);
                    }
                    else
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:ShowValue [{connection.ContextId} cached frame image used]");
                        reason.Frame_Image = LastDialShowStatus[idx]?.Frame_Image;
                    }

                    // Arrow frames ("A…") in the jagged four-knob layout use the separate
                    // "selecteda" slot. All other frames use "selected".
                    if (pot4 && GBV("Display4PotJagged") && GSV("Rotate_Selected_Frame", idx).StartsWith("A"))
                        AddResult(ref result, $"selecteda{idx}", GetImageJson(reason.Frame_Image, GetOpacity(idx, isWPBarPresent && !isSelection)));
                    else
                        AddResult(ref result, $"selected{idx}", GetImageJson(reason.Frame_Image, GetOpacity(idx, isWPBarPresent && !isSelection)));
                }
            }
            else
            {
                AddResult(ref result, $"knob{idx}", DisabledJson);
            }
        }

        private void RenderFader(ref Dictionary<string, object> result, int idx, DialShowStatus reason, int width, bool isWPBarPresent, bool isWPSame)
        {
            bool isSelectedFader = GIV("selectedFader") == idx;

            var item = FaderFileController.GetItem(GSV("Rotate_Fader_Selected_Type", idx))?.Clone();
            if (item != null)
            {
                if (isMCU)
                {
                    reason.Fader_MuteState_Show = GBV("Rotate_MuteStateDisplay", idx);
                    reason.Fader_MuteState_Background = GBV("Rotate_Mute_Background", idx);
                    reason.Fader_MuteState_Handle = GBV("Rotate_Mute_Handle", idx);
                    reason.Fader_MuteState_Colorize = GBV("Rotate_Mute_Colorize", idx);
                    reason.Fader_MuteState_Color = ImageCacheController2.ImageController.GetColorFromRGBA(GSV("Rotate_Mute_Color", idx));
                }

                // Mute changes both the background and the handle images. The VU image is the same
                // in both states.
                reason.Fader_BackgroundImage = reason.IsMuted ? item.BackgroundImage_Dial_Muted : item.BackgroundImage_Dial;
                reason.Fader_VUImage = item.VUImage_Dial;
                reason.Fader_HandleImage = reason.IsMuted ? item.HandleImage_Dial_Muted : item.HandleImage_Dial;

                reason.Fader_Image = LastDialShowStatus[idx]?.Fader_Image;
                int normalPosition = 100 * (reason.RotateValues.LimitedRealVal - reason.RotateValues.RealMin) / reason.RotateValues.RealSteps;
                int wpPosition = reason.PositionPercentWP;
                // When the pressed rotation drives the same graphics, the fader is drawn at the WP
                // percent instead of the normal one.
                if (isWPSame)
                {
                    reason.PositionPercent = wpPosition;
                }

                // The fader image is rendered again only when its inputs changed. Otherwise the
                // image copied from the last state of this dial is used.
                if (!DialShowStatus.FaderEqual(LastDialShowStatus[idx], reason))
                {
                    using var image = ImageController.GetVerticalDialFaderImage(connection.ContextId, position, item, reason, width);
                    reason.Fader_Image = Tools.ImageToBase64(image, true);
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:ShowValue [{connection.ContextId} cached fader image used]");
                }

                AddResult(ref result, $"fader{idx}", GetImageJson(reason.Fader_Image, 1.00));
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:ShowValue [{connection.ContextId} FaderItem for '{GSV("Rotate_Fader_Selected_Type", idx)}' not found.");
            }

            if (!isWPBarPresent)
            {
                RenderFaderTextAndCollision(ref result, idx, reason);
            }

            if (isSelectedFader && GSV("Rotate_Selected_Frame", idx) != "None")
            {
                reason.FrameColor = ImageCacheController2.ImageController.GetColorFromRGBA(GSV("Rotate_Frame_Color", idx));
                reason.SelectedFrame = GSV("Rotate_Selected_Frame", idx);

                if (!DialShowStatus.FrameEqual(LastDialShowStatus[idx], reason))
                {
                    using var image = GetSelectedFrameImage(idx);
                    reason.Frame_Image = Tools.ImageToBase64(image, true);
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:ShowValue [{connection.ContextId} cached frame image used]");
                    reason.Frame_Image = LastDialShowStatus[idx]?.Frame_Image;
                }

                AddResult(ref result, $"selected{idx}", GetImageJson(reason.Frame_Image, GetOpacity(idx, isWPBarPresent && GIV("selectedFader") != idx)));
            }
        }

        private void RenderFaderTextAndCollision(ref Dictionary<string, object> result, int idx, DialShowStatus reason)
        {
            string avoid = GSV("Rotate_Selected_AvoidCollision", idx);
            bool hasTitle = !string.IsNullOrWhiteSpace(GSV("Rotate_TitleText", idx));

            // "Move" keeps the text clear of the handle. Above 80 percent the value moves to the
            // lower slot, and below 20 percent the title moves to the upper slot. "Hide" removes
            // the value above 80 percent and the title below 20 percent. Any other setting keeps
            // value up and title down.
            if (avoid == "Move")
            {
                if (reason.PositionPercent > 80)
                {
                    AddResult(ref result, $"value{idx}l", reason.ValueText);
                    AddResult(ref result, $"value{idx}bl", GetbJson(GSV("Rotate_Value_Background", idx), GetOpacity(idx)));
                }
                else
                {
                    AddResult(ref result, $"value{idx}u", reason.ValueText);
                    AddResult(ref result, $"value{idx}bu", GetbJson(GSV("Rotate_Value_Background", idx), GetOpacity(idx)));
                }

                if (hasTitle)
                {
                    if (reason.PositionPercent < 20)
                    {
                        AddResult(ref result, $"title{idx}u", reason.FaderTitle);
                        AddResult(ref result, $"title{idx}bu", GetbJson(GSV("Rotate_Title_Background", idx), GetOpacity(idx)));
                    }
                    else
                    {
                        AddResult(ref result, $"title{idx}l", reason.FaderTitle);
                        AddResult(ref result, $"title{idx}bl", GetbJson(GSV("Rotate_Title_Background", idx), GetOpacity(idx)));
                    }
                }
            }
            else if (avoid == "Hide")
            {
                if (reason.PositionPercent <= 80)
                {
                    AddResult(ref result, $"value{idx}u", reason.ValueText);
                    AddResult(ref result, $"value{idx}bu", GetbJson(GSV("Rotate_Value_Background", idx), GetOpacity(idx)));
                }

                if (hasTitle && reason.PositionPercent >= 20)
                {
                    AddResult(ref result, $"title{idx}l", reason.FaderTitle);
                    AddResult(ref result, $"title{idx}bl", GetbJson(GSV("Rotate_Title_Background", idx), GetOpacity(idx)));
                }
            }
            else
            {
                AddResult(ref result, $"value{idx}u", reason.ValueText);
                AddResult(ref result, $"value{idx}bu", GetbJson(GSV("Rotate_Value_Background", idx), GetOpacity(idx)));
                if (hasTitle)
                {
                    AddResult(ref result, $"title{idx}l", reason.FaderTitle);
                    AddResult(ref result, $"title{idx}bl", GetbJson(GSV("Rotate_Title_Background", idx), GetOpacity(idx)));
                }
            }
        }

        private void RenderWPBar(ref Dictionary<string, object> result, int idx, DialShowStatus reason)
        {
            // The WP bar shows the pressed-rotation percent as text. Its value text is the same
            // ValueText used by the dial.
            AddResult(ref result, "bar_wp", GetBarJson(reason.PositionPercentWP.ToString()));
            if (GSV("RotateWP_Selected_Text", idx) != "None")
                AddResult(ref result, "bar_value", reason.ValueText);
        }

        /// <summary>
        /// Shows at most one state icon for the selected dial, and tap wins over press. A MIDI
        /// value below 127 picks the off icon and 127 or more picks the on icon. An empty image
        /// setting shows no icon. While an icon or the WP bar is shown, the knob or fader fades to
        /// 0.35. Otherwise it takes the normal selected or non-selected opacity.
        /// </summary>
        private void RenderStateIcons(ref Dictionary<string, object> result, int idx, DialShowStatus reason, bool isWPBarPresent)
        {
            bool isSelectedFader = GIV("selectedFader") == idx;
            bool showPressIcon = IconTimers[idx].showPressIcon && IsSectionActive("Press", idx) && reason.ShowPressStateIcon && isSelectedFader;
            bool showTapIcon = IconTimers[idx].showTapIcon && IsSectionActive("Tap", idx) && reason.ShowTapStateIcon && isSelectedFader;

            string? pressIconValue = null;
            if (showPressIcon)
                pressIconValue = reason.PressStateIconValue < 127 ? (GBV("Press_UseOffIcon", idx) ? GSV("Press_OffIconImage", idx) : null) : (GBV("Press_UseOnIcon", idx) ? GSV("Press_OnIconImage", idx) : null);

            string? tapIconValue = null;
            if (showTapIcon)
                tapIconValue = reason.TapStateIconValue < 127 ? (GBV("Tap_UseOffIcon", idx) ? GSV("Tap_OffIconImage", idx) : null) : (GBV("Tap_UseOnIcon", idx) ? GSV("Tap_OnIconImage", idx) : null);

            bool hasPressIcon = showPressIcon && !string.IsNullOrWhiteSpace(pressIconValue);
            bool hasTapIcon = showTapIcon && !string.IsNullOrWhiteSpace(tapIconValue);
            bool fade = isWPBarPresent || hasPressIcon || hasTapIcon;

            try
            {
                if (hasTapIcon)
                {
                    if (!DialShowStatus.StateIconEqual(LastDialShowStatus[idx], reason))
                    {
                        using var image = ImageCacheController2.ImageController.GetImage(connection.ContextId, position, tapIconValue);
                        reason.TapStateIcon_Image = Tools.ImageToBase64(image, true);
                    }
                    else
                    {
                        reason.TapStateIcon_Image = LastDialShowStatus[idx]?.TapStateIcon_Image;
                    }
                    AddResult(ref result, $"stateicon{idx}", GetImageJson(reason.TapStateIcon_Image, GetOpacity(idx)));
                }
                else if (hasPressIcon)
                {
                    if (!DialShowStatus.StateIconEqual(LastDialShowStatus[idx], reason))
                    {
                        using var image = ImageCacheController2.ImageController.GetImage(connection.ContextId, position, pressIconValue);
                        reason.PressStateIcon_Image = Tools.ImageToBase64(image, true);
                    }
                    else
                    {
                        reason.PressStateIcon_Image = LastDialShowStatus[idx]?.PressStateIcon_Image;
                    }
                    AddResult(ref result, $"stateicon{idx}", GetImageJson(reason.PressStateIcon_Image, GetOpacity(idx)));
                }
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MultiCommon:RenderStateIcons [{connection?.ContextId}] Exception: {ex}");
            }


            double opacity = 0.00;
            if (fade)
            {
                opacity = 0.35;
            }

            if (fade)
            {
                // The opacity is written into the JObject already in the result, so the changed
                // value also affects the JSON compared in ItemsChanged.
                if (IsVPot("Rotate", idx) && result.TryGetValue($"knob{idx}", out var kVal) && kVal is JObject jKnob && !ReferenceEquals(jKnob, DisabledJson))
                {
                    jKnob["opacity"] = opacity;
                }
                if (IsFader("Rotate", idx) && result.TryGetValue($"fader{idx}", out var fVal) && fVal is JObject jFader && !ReferenceEquals(jFader, DisabledJson))
                {
                    jFader["opacity"] = opacity;
                }
            }
            else
            {
                double backgroundOpacity = GetOpacity(idx);
                if (IsVPot("Rotate", idx) && result.TryGetValue($"knob{idx}", out var kVal) && kVal is JObject jKnob && !ReferenceEquals(jKnob, DisabledJson))
                    jKnob["opacity"] = backgroundOpacity;
                if (IsFader("Rotate", idx) && result.TryGetValue($"fader{idx}", out var fVal) && fVal is JObject jFader && !ReferenceEquals(jFader, DisabledJson))
                    jFader["opacity"] = backgroundOpacity;
            }

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:ShowValue [{connection?.ContextId} ###### showPressIcon={IconTimers[idx].showPressIcon} hasPressIcon={hasPressIcon} showTapIcon={IconTimers[idx].showTapIcon} hasTapIcon={hasTapIcon} fade={fade}]");
        }

        /// <summary>
        /// Alternative warning renderer in which the unknown-channel image takes priority over the
        /// send-failed one. It starts a new timer without cancelling any earlier one.
        /// </summary>
        private void RenderWarnings(ref Dictionary<string, object> result, bool sendFailed, bool selectedChannelUnknown)
        {
            if (!sendFailed && !selectedChannelUnknown) return;

            string imagePath = selectedChannelUnknown ? Path.Combine(Tools.PluginPath, "Images", "UnknownChannel.png") : Path.Combine(Tools.PluginPath, "Images", "SendWarning.png");

            using var image = ImageCacheController2.ImageController.GetImage(connection.ContextId, position, imagePath);
            AddResult(ref result, "warning", GetImageJson(Tools.ImageToBase64(image, true), 1.00));
            
            WarningThreadToken = new CancellationTokenSource();
            WarningThread = new Thread(new ParameterizedThreadStart(WarningHandler));
            WarningThread.Start(WarningThreadToken.Token);
        }

        /// <summary>
        /// Timer thread for one dial's press or tap state icon. After 1.5 seconds without cancel it
        /// clears both icon flags and redraws without forcing, so only the changed items are sent.
        /// </summary>
        private void IconHandler(object item)
        {
            try
            {
                IconTimerItem myItem = (IconTimerItem)item;
                CancellationToken cancellationToken = myItem.IconThreadToken.Token;

                WaitHandle.WaitAny(new[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(1500));

                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:IconHandler [{connection?.ContextId} removing icon for item {myItem.Item}]");

                myItem.showPressIcon = false;
                myItem.showTapIcon = false;
                ShowValue(isPressed, isRotating, position, forceupdate: false);
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:IconHandler [{connection?.ContextId} Exception: {ex}]");
            }
        }

        /// <summary>
        /// Gathers everything needed to draw one dial: raw MIDI or MCU values for rotate, press and
        /// tap, position and percent, display text, VU and mute, titles, and state icons. The
        /// result is compared with the previous state of the dial to decide which images must be
        /// re-rendered.
        /// </summary>
        private DialShowStatus GetNewDialShowStatusForItem(int? ticks, int idx)
        {
            DialShowStatus result = new DialShowStatus();
            result.DisplayType = GetDisplayType(idx);
            result.Layout = CurrentLayout;

            // colecting all received values, will be subset later
            result.MidiValue = isMCU ? GetMCUValue(RotateCommand[idx]) : DialConnectionController.GetValue(GSV("Rotate_Selected_Command_Type", idx), GSV("Rotate_CC_Number", idx), Tools.GetPort(GSV("selectedMidiInPort")), GSV("Rotate_CC_Channel", idx));
            result.MidiValuePress = isMCU ? GetMCUValue(PressCommand[idx]) : DialConnectionController.GetValue(GSV("Press_Selected_Command_Type", idx), GSV("Press_CC_Number", idx), Tools.GetPort(GSV("selectedMidiInPort")), GSV("Press_CC_Channel", idx));
            result.MidiValueTap = isMCU ? GetMCUValue(TapCommand[idx]) : DialConnectionController.GetValue(GSV("Tap_Selected_Command_Type", idx), GSV("Tap_CC_Number", idx), Tools.GetPort(GSV("selectedMidiInPort")), GSV("Tap_CC_Channel", idx));

            // The pressed state counts as a separate WP state only when the WP setting differs
            // from plain rotation (see IsUniqueWP).
            result.isWP = isPressed && IsUniqueWP(idx);

            result.RotateValues = new DialValueData(RotateCommand[idx], isMCU, result.MidiValue, Tools.GetInt(GSV("Rotate_CC_Min", idx)), Tools.GetInt(GSV("Rotate_CC_Max", idx)));
            result.DisplayValue = GetDisplayValue(RotateCommand[idx], result.RotateValues, GetSelectedText("Rotate", idx), TranslationFiles[idx]);

            result.PositionValue = result.RotateValues.LimitedVal127;
            result.PositionPercent = result.RotateValues.MidiPercent127;

            int midiMin = Tools.GetInt(GSV("Rotate_CC_Min", idx));
            int midiMax = Tools.GetInt(GSV("Rotate_CC_Max", idx));
            int midiRange = midiMax - midiMin;
            // The clamp uses the smaller and larger of min and max, so a reversed range still
            // clamps correctly. Only the percent formula below keeps the original order.
            int limitedValue = Tools.LimitToIntRange(result.RotateValues.LimitedVal127, Math.Min(midiMin, midiMax), Math.Max(midiMin, midiMax));
            // With a translation file, a value that has no exact step snaps up to the closest step
            // on or above it. That way the fader position matches the text the translation shows.
            // The snapped value is clamped into the range again.
            if (GSV("Rotate_Selected_Text", idx) == "TF" && TranslationFiles[idx] != null)
            {
                StepEntry? step = TranslationFiles[idx].Steps?.GetStep(limitedValue);
                if (step == null)
                {
                    step = TranslationFiles[idx].Steps?.GetClosestStepOnOrAbove(limitedValue);
                    if (step != null) limitedValue = Tools.LimitToIntRange(step.MidiValue, Math.Min(midiMin, midiMax), Math.Max(midiMin, midiMax));   // Found closest step, so use that value instead
                }
            }
            // Rescales the clamped value into the configured CC range. With min 0, max 127 and
            // value 64 this gives 100*64/127 = 50 percent, and line 841 then gives 50*127/100 =
            // 63. If Min equals Max, midiRange is zero and is divided as 1. If Min is greater
            // than Max the percent comes out negative.
            result.PositionPercent = 100 * (limitedValue - midiMin) / (midiRange == 0 ? 1 : midiRange);
            result.PositionValue = result.PositionPercent * 127 / 100;

            if (isMCU)
            {
                if (IsShowingVU(idx) && RotateCommand[idx] != null)
                {
                    // The VU level is scaled from a 0 to 12 meter to a percent, so a level of 6
                    // gives 50. A muted strip shows 0.
                    var vu = RotateCommand[idx].IsForSelectedTrack ? (MCUVU)selectedMCUConnection.Get_VU(RotateCommand[idx].Track) : (MCUVU)mcuConnection.Get_VU(RotateCommand[idx].Track);
                    if (vu?.IsMuted == true)
                        result.VUValue = 0;
                    else
                        result.VUValue = 100 * (vu?.VUValue ?? 0) / 12;
                }

                if (RotateCommand[idx] != null)
                {
                    if (RotateCommand[idx].IsForSelectedTrack)
                        result.IsMuted = selectedMCUConnection.GetState_Mute(0);
                    else
                        result.IsMuted = mcuConnection.GetState_Mute(RotateCommand[idx].Track);
                }
            }

            // Endless controls (CCW command type, paired buttons, the scrub wheel) have no
            // absolute value to show. Their position is replaced by the tick-counted position.
            // Only the selected dial counts ticks; the others show position 0.
            if (!result.isWP && (GSV("Rotate_Selected_Command_Type", idx) == "CCW" || RotateCommand[idx]?.ButtonType == MCUButtonCommand.eButtonType.Pair || RotateCommand[idx]?.ID == "TRA.ScrubWheel"))
            {
                int position = 0;
                if (ticks.HasValue && GIV("selectedFader") == idx) position = GetEndlessDisplayValue(idx, false, ticks, GSV("Rotate_SelectedStepType", idx));
                DialValueData vals = new DialValueData(null, isMCU, position, 0, 127);

                result.PositionValue = position;
                result.PositionPercent = vals.MidiPercent127;
                result.DisplayValue = GetDisplayValue(RotateCommand[idx], vals, GetSelectedText("Rotate", idx), TranslationFiles[idx]);
            }

            result.MidiValueWP = isMCU ? GetMCUValue(RotateWPCommand[idx]) : DialConnectionController.GetValue(GSV("RotateWP_Selected_Command_Type", idx), GSV("RotateWP_CC_Number", idx), Tools.GetPort(GSV("selectedMidiInPort")), GSV("RotateWP_CC_Channel", idx));

            result.RotateWPValues = new DialValueData(RotateWPCommand[idx], isMCU, result.MidiValueWP, Tools.GetInt(GSV("RotateWP_CC_Min", idx)), Tools.GetInt(GSV("RotateWP_CC_Max", idx)));
            result.DisplayValueWP = GetDisplayValue(RotateWPCommand[idx], result.RotateWPValues, GetSelectedText("RotateWP", idx), TranslationFilesWP[idx]);

            result.PositionValueWP = result.RotateWPValues.LimitedVal127;
            result.PositionPercentWP = result.RotateWPValues.MidiPercent127;

            // This checks RotateWP_Selected_Command_Type for "Same". ShowValueForItem tests
            // RotateWP_Selected_Graphics for "Same" instead; the two flags are separate settings.
            bool isWPSame = result.isWP && GIV("selectedFader") == idx && GSV("RotateWP_Selected_Command_Type", idx) == "Same";

            // For the pressed state, a WP command type of "Same" on the selected dial is also
            // treated as endless. It counts ticks in the plain-rotation list, because
            // useRotateWPValue is passed as !isWPSame. Other endless WP controls use their own
            // list.
            if (isWPSame || (result.isWP && (GSV("RotateWP_Selected_Command_Type", idx) == "CCW" || RotateWPCommand[idx]?.ButtonType == MCUButtonCommand.eButtonType.Pair || RotateWPCommand[idx]?.ID == "TRA.ScrubWheel")))
            {
                int position = 0;
                if (ticks.HasValue && GIV("selectedFader") == idx) position = GetEndlessDisplayValue(idx, !isWPSame, ticks, GSV("RotateWP_SelectedStepType", idx));
                DialValueData vals = new DialValueData(null, isMCU, position, 0, 127);

                result.PositionValueWP = position;
                result.PositionPercentWP = vals.MidiPercent127;
                result.DisplayValueWP = GetDisplayValue(RotateWPCommand[idx], vals, GetSelectedText("RotateWP", idx), TranslationFilesWP[idx]);
            }

            if (IsFader("Rotate", idx))
                GetFaderTitle(ref result, idx);
            else if (IsVPot("Rotate", idx))
                GetKnobTitle(ref result, idx);

            GetValueText(ref result, idx);

            if (IsSectionActive("Press", idx))
            {
                // The state icon is flagged only when an icon exists for the current state. On
                // means a value of at least 127 and off means below 127.
                result.ShowPressStateIcon = GBV("Press_ShowStateIcon", idx) && ((GBV("Press_UseOnIcon", idx) && result.MidiValuePress >= 127) || (GBV("Press_UseOffIcon", idx) && result.MidiValuePress < 127));
                result.PressStateIconValue = result.MidiValuePress;
            }
            if (IsSectionActive("Tap", idx))
            {
                result.ShowTapStateIcon = GBV("Tap_ShowStateIcon", idx) && ((GBV("Tap_UseOnIcon", idx) && result.MidiValueTap >= 127) || (GBV("Tap_UseOffIcon", idx) && result.MidiValueTap < 127));
                result.TapStateIconValue = result.MidiValueTap;
            }

            return result;
        }

        internal string GetDisplayType(int idx)
        {
            if (isMCU)
                return GSV("Rotate_Selected_Command_Type", idx);
            else
                return GSV("Rotate_Selected_Display_Type", idx);
        }

        private void GetValueText(ref DialShowStatus result, int idx)
        {
            try
            {
                result.ValueText = Multi_Common.DisabledJson;

                // The "#" is stripped before parsing. A colour that cannot be parsed throws, and
                // the catch leaves ValueText disabled.
                SKColor scolor = SKColor.Parse(GSV("Rotate_Value_Color", idx)?.Replace("#", ""));
                double luminance = 0.2126 * scolor.Red + 0.7152 * scolor.Green + 0.0722 * scolor.Blue;

                string displayValue = result.DisplayValue;
                // The WP text replaces the normal text only while the selected dial is pressed
                // with a distinct WP control, and only when that text is not blank.
                if (IsUniqueWP(idx) && isPressed && GIV("selectedFader") == idx && !string.IsNullOrWhiteSpace(result.DisplayValueWP))
                    displayValue = result.DisplayValueWP;

                result.ValueText = string.IsNullOrWhiteSpace(displayValue) ? Multi_Common.DisabledJson : GetJson(displayValue, GSV("Rotate_Value_Color", idx), GetOpacity(idx));
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Multi_Common:AddText [{connection?.ContextId} Exception: {ex}]");
            }
        }

        private void GetKnobTitle(ref DialShowStatus result, int idx)
        {
            result.KnobTitle = Multi_Common.DisabledJson;

            try
            {
                SKColor scolor = SKColor.Parse(GSV("Rotate_Title_Color", idx).Replace("#", ""));
                double luminance = 0.2126 * scolor.Red + 0.7152 * scolor.Green + 0.0722 * scolor.Blue;
                luminance *= GetOpacity(idx);

                string title = GSV("Rotate_TitleText", idx) ?? string.Empty;
                string firstRow = title;
                string secondRow = string.Empty;

                // Only the first line break splits the rows. The placeholder values replace
                // markers in both rows and in the full title, and the full title is what is sent.
                int idxAdd = title.IndexOf('\n');
                if (idxAdd >= 0)
                {
                    firstRow = title.Substring(0, idxAdd);
                    secondRow = title.Substring(idxAdd + 1);
                }

                if (isMCU)
                {
                    try
                    {
                        GetTrackName(out string upper, out string lower, idx);
                        string strTrack = RotateCommand[idx].Track.ToString();
                        string strTrack1 = (RotateCommand[idx].Track + 1).ToString();
                        // A selected-track command shows the selected track number, or an empty
                        // string while it is not known. The "#CHNR1#" marker always uses the
                        // command's own track plus one.
                        if (RotateCommand[idx].IsForSelectedTrack) strTrack = selectedMCUConnection.SelectedTrackKnown ? selectedMCUConnection.SelectedTrack.ToString() : string.Empty;

                        firstRow = firstRow.Replace("#LCDU#", upper).Replace("#LCDL#", lower).Replace("#CHNR#", strTrack).Replace("#CHNR1#", strTrack1);
                        secondRow = secondRow.Replace("#LCDU#", upper).Replace("#LCDL#", lower).Replace("#CHNR#", strTrack).Replace("#CHNR1#", strTrack1);
                        title = title.Replace("#LCDU#", upper).Replace("#LCDL#", lower).Replace("#CHNR#", strTrack).Replace("#CHNR1#", strTrack1);

                    }
                    catch { }
                }
                result.KnobTitle = string.IsNullOrWhiteSpace(title) ? Multi_Common.DisabledJson : GetJson(title, GSV("Rotate_Title_Color", idx), GetOpacity(idx));
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Multi_Common:AddKnobTitle [{connection?.ContextId} Exception: {ex}]");
            }
        }

        private void GetFaderTitle(ref DialShowStatus result, int idx)
        {
            try
            {
                result.FaderTitle = Multi_Common.DisabledJson;

                SKColor scolor = SKColor.Parse(GSV("Rotate_Title_Color", idx).Replace("#", ""));
                double luminance = 0.2126 * scolor.Red + 0.7152 * scolor.Green + 0.0722 * scolor.Blue;
                luminance *= GetOpacity(idx);

                string title = GSV("Rotate_TitleText", idx);

                if (isMCU)
                {
                    // In MCU mode the placeholder markers are filled only for fader commands.
                    // Other commands keep the title text unchanged.
                    if (RotateCommand[idx] != null && RotateCommand[idx].IsFader)
                    {
                        try
                        {
                            GetTrackName(out string upper, out string lower, idx);
                            string strTrack = RotateCommand[idx].Track.ToString();
                            string strTrack1 = (RotateCommand[idx].Track + 1).ToString();
                            if (RotateCommand[idx].IsForSelectedTrack) strTrack = selectedMCUConnection.SelectedTrackKnown ? selectedMCUConnection.SelectedTrack.ToString() : string.Empty;
                            title = title.Replace("#LCDU#", upper).Replace("#LCDL#", lower).Replace("#CHNR#", strTrack).Replace("#CHNR1#", strTrack1);
                        }
                        catch { }
                    }
                }
                result.FaderTitle = string.IsNullOrWhiteSpace(title) ? Multi_Common.DisabledJson : GetJson(title, GSV("Rotate_Title_Color", idx), GetOpacity(idx));

            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Multi_Common:AddFaderTitle [{connection?.ContextId} Exception: {ex}]");
            }
        }

        /// <summary>
        /// LCD rows are read only for MCU channel-strip commands. Otherwise both rows stay empty,
        /// so the markers are replaced with nothing.
        /// </summary>
        private void GetTrackName(out string upper, out string lower, int idx)
        {
            upper = string.Empty;
            lower = string.Empty;
            if (isMCU && RotateCommand[idx]?.IsChannelStrip == true)
            {
                if (RotateCommand[idx]?.IsForSelectedTrack == true)
                {
                    upper = SelectedChannelController.Instance.GetLCDRow("Upper").Trim();
                    lower = SelectedChannelController.Instance.GetLCDRow("Lower").Trim();
                }
                else
                {
                    upper = MCUProtocolController.Instance.GetLCDRow(Tools.GetPort(GSV("selectedMidiInPort")), RotateCommand[idx].Track, "Upper").Trim();
                    lower = MCUProtocolController.Instance.GetLCDRow(Tools.GetPort(GSV("selectedMidiInPort")), RotateCommand[idx].Track, "Lower").Trim();
                }
            }
        }

        /// <summary>
        /// Paired buttons and the scrub wheel in MCU mode get no value text.
        /// </summary>
        private string GetSelectedText(string commandType, int idx)
        {
            if (isMCU)
            {
                if (commandType == "Rotate")
                {
                    if (RotateCommand[idx]?.ButtonType == MCUButtonCommand.eButtonType.Pair || RotateCommand[idx]?.ID == "TRA.ScrubWheel")
                        return string.Empty;
                }
                else // RorateWP
                {
                    if (RotateWPCommand[idx]?.ButtonType == MCUButtonCommand.eButtonType.Pair || RotateWPCommand[idx]?.ID == "TRA.ScrubWheel")
                        return string.Empty;
                }
            }
            return GSV(commandType + "_Selected_Text", idx);
        }

        /// <summary>
        /// Builds the value text. Number shows the real value only for high-range parameters. P50
        /// and P100 index the pan tables by the 7-bit value.
        /// </summary>
        private string GetDisplayValue(MCUButtonCommand? command, DialValueData valueData, string? Selected_Text, TranslationFileEntry tfe = null)
        {
            if (string.IsNullOrWhiteSpace(Selected_Text))
                return string.Empty;                    // invalid condition found
            else if (Selected_Text == "None")
                return string.Empty;                    // options "None" found
            else if (Selected_Text == "Number")
                return valueData.ParametersUseHighRange ? valueData.LimitedRealVal.ToString() : valueData.LimitedVal127.ToString();     // option "number" found
            else if (Selected_Text == "Percent")
                return valueData.MidiPercent127.ToString() + "%";       // option "percent" found
            else if (Selected_Text == "PercentMP")
                return ((valueData.MidiPercent127) - 50).ToString() + "%";       // option "minus/plus percent" found
            else if (Selected_Text == "P50")
                return Panning.Pan50[valueData.LimitedVal127].DisplayValue;
            else if (Selected_Text == "P100")
                return Panning.Pan100[valueData.LimitedVal127].DisplayValue;
            else if (Selected_Text == "TF")
            {
                // For translation files an exact step wins, and otherwise the closest step above
                // is used. Without any step the real value is shown.
                StepEntry? step = tfe != null ? tfe.Steps.GetStep(valueData.LimitedVal127) : null;
                if (step != null) return step.DisplayValue;
                else
                {
                    step = tfe != null ? tfe.Steps?.GetClosestStepOnOrAbove(valueData.LimitedVal127) : null;
                    if (step != null)
                    {
                        valueData.LimitedVal127 = step.MidiValue;
                        return step.DisplayValue;
                    }
                    else
                    {
                        return valueData.LimitedRealVal.ToString();
                    }
                }
            }
            else
            {
                // A user curve with this name takes priority over a core curve with the same name.
                dbCurve curve = dbCurveController.GetCurve(Selected_Text, false);   // is it a user curve?
                if (curve == null) curve = dbCurveController.GetCurve(Selected_Text, true);  // is it a core curve?

                if (curve != null)
                {
                    // The value is converted to the resolution the curve expects. High-range input
                    // on a 7-bit curve uses the 7-bit value, and 7-bit input on a high-range curve
                    // is scaled up first.
                    bool isHighRange = isMCU || valueData.ParametersUseHighRange;     // is it a high range value (NRPN or MCU)?
                    int limitedValue = isHighRange ? valueData.LimitedRealVal : valueData.LimitedVal127;
                    if (curve.Is127 && isHighRange) limitedValue = valueData.LimitedVal127;       // convert MCU value back to 7bit beofre calculation
                    if (!curve.Is127 && !isHighRange) limitedValue = Tools.ConvertToHighRange(valueData.LimitedVal127);     // convert MDi value before calculation

                    double? value = curve.GetdbValue(limitedValue);
                    // With no dB value, the curve's minimum text is shown. The number is formatted
                    // with invariant culture.
                    string result = !value.HasValue ? curve.MinText : value.Value.ToString(curve.GetFormat(value.Value), CultureInfo.InvariantCulture) ?? "";
                    return result;
                }
                else
                {
                    return valueData.LimitedRealVal.ToString();
                }
            }
        }

        /// <summary>
        /// In MCU mode the knob span follows the LED ring mode reported by the surface, with "Vol"
        /// for any other mode. MIDI mode uses the configured span.
        /// </summary>
        private string GetSpan(int idx)
        {
            if (isMCU)
            {
                var vpot = RotateCommand[idx].IsForSelectedTrack ? (MCUVPot)selectedMCUConnection.Get_Vpot(RotateCommand[idx].VpotNr) : (MCUVPot)mcuConnection.Get_Vpot(RotateCommand[idx].VpotNr);
                if (vpot.LedRingMode == MCUVPot.eMode.Pan_Mode) return "Pan";
                else if (vpot.LedRingMode == MCUVPot.eMode.Wrap_Mode) return "Pos";
                else if (vpot.LedRingMode == MCUVPot.eMode.Boost_Cut_Mode) return "Vol";
                else if (vpot.LedRingMode == MCUVPot.eMode.Spread_Mode) return "Spread";

                return "Vol";
            }
            else return GSV("Rotate_Knob_Selected_Span", idx);
        }

        /// <summary>
        /// Checks the situation of an Action/Command to find out whether the behavior of displaying is endless
        /// </summary>
        /// <returns>true - endless behavior detected, false - normal behavior</returns>
        internal bool IsEndless(int idx)
        {
            if (isPressed)
            {
                if (GSV("RotateWP_Selected_Command_Type", idx) == "CCW") return true;
                if (RotateWPCommand[idx]?.ButtonType == MCUButtonCommand.eButtonType.Pair) return true;
                if (RotateWPCommand[idx]?.ID == "TRA.ScrubWheel") return true;
            }
            else
            {
                if (GSV("Rotate_Selected_Command_Type", idx) == "CCW") return true;
                if (RotateCommand[idx]?.ButtonType == MCUButtonCommand.eButtonType.Pair) return true;
                if (RotateCommand[idx]?.ID == "TRA.ScrubWheel") return true;
            }
            return false;
        }

        internal bool IsSectionActive(string section, int idx)
        {
            if (isMCU)
                return GSV(section + "_selectedArea", idx) != "None";
            else
                return GSV(section + "_Selected_Command_Type", idx) != "None";
        }

        internal bool IsVPotOrFader(string section, int idx)
        {
            if (IsFader(section, idx))
                return true;
            if (IsVPot(section, idx))
                return true;
            return false;
        }

        internal bool IsSelPlusMinus(MCUButtonCommand command, int idx)
        {
            if (command == RotateCommand[idx] && GSV("Rotate_selectedArea", idx) != "None" && RotateCommand[idx].ID.EndsWith("SelPlusMinus")) return true;
            else if (command == RotateWPCommand[idx] && GSV("RotateWP_selectedArea", idx) != "None" && RotateWPCommand[idx].ID.EndsWith("SelPlusMinus")) return true;
            else return false;
        }

        internal bool IsVPot(string section, int idx)
        {
            if (isMCU)
            {
                if (section == "Rotate" && GSV("Rotate_selectedArea", idx) != "None" && RotateCommand[idx]?.IsVpot == true) return true;
                if (section == "RotateWP" && GSV("RotateWP_selectedArea", idx) != "None" && RotateWPCommand[idx]?.IsVpot == true) return true;
            }
            else
            {
                if (section == "Rotate" && GSV("Rotate_Selected_Command_Type", idx) != "None" && GSV("Rotate_Selected_Display_Type", idx) == "knob")
                    return true;
                if (section == "RotateWP" && GSV("RotateWP_Selected_Command_Type", idx) != "None" && GSV("RotateWP_Selected_Display_Type", idx) == "knob")
                    return true;
            }
            return false;
        }

        internal bool IsFader(string section, int idx)
        {
            if (isMCU)
            {
                if (section == "Rotate" && GSV("Rotate_selectedArea", idx) != "None" && RotateCommand[idx]?.IsFader == true) return true;
                if (section == "RotateWP" && GSV("RotateWP_selectedArea", idx) != "None" && RotateWPCommand[idx]?.IsFader == true) return true;
            }
            else
            {
                if (section == "Rotate" && GSV("Rotate_Selected_Command_Type", idx) != "None" && GSV("Rotate_Selected_Display_Type", idx) == "fader")
                    return true;
                if (section == "RotateWP" && GSV("RotateWP_Selected_Command_Type", idx) != "None" && GSV("RotateWP_Selected_Display_Type", idx) == "fader")
                    return true;
            }
            return false;
        }

        internal bool IsPair(MCUButtonCommand command, int idx)
        {
            if (command == RotateCommand[idx] && GSV("Rotate_selectedArea", idx) != "None" && RotateCommand[idx]?.IsPair == true) return true;
            else if (command == RotateWPCommand[idx] && GSV("RotateWP_selectedArea", idx) != "None" && RotateWPCommand[idx]?.IsPair == true) return true;
            else return false;
        }

        /// <summary>
        /// Only MCU faders show a VU meter. A null command is not false, so it still reads the
        /// setting.
        /// </summary>
        internal bool IsShowingVU(int idx)
        {
            if (!isMCU) return false;
            if (RotateCommand[idx]?.IsFader == false) return false;
            return GBV("Rotate_VUMeterDisplay", idx);
        }

        /// <summary>
        /// Tells whether pressing the dial switches to a different control. "None" and "Same" never
        /// do, and "CCW" always does. In MCU mode any other area does too. In MIDI mode it does
        /// only when the CC number or channel differs from plain rotation.
        /// </summary>
        internal bool IsUniqueWP(int idx)
        {
            switch (isMCU ? GSV("RotateWP_selectedArea", idx) : GSV("RotateWP_Selected_Command_Type", idx))
            {
                case "None":
                    return false;
                case "Same":
                    return false;
                case "CCW":
                    return true;
                default:
                    if (isMCU) return true;
                    break;
            }
            if (GSV("RotateWP_CC_Number", idx) != GSV("Rotate_CC_Number", idx)) return true;
            if (GSV("RotateWP_CC_Channel", idx) != GSV("Rotate_CC_Channel", idx)) return true;
            return false;
        }

        /// <summary>
        /// Function to translate MCU commands into 7bit values ://
        /// Transmitted Midi Value is stored in command.Value
        /// </summary>
        /// <param name="command">button command</param>
        internal int GetMCUValue(MCUButtonCommand command)
        {
            if (command == null) return 0;
            else if (command.IsForSelectedTrack)
            {
                if (command.IsFader)
                {
                    MCUFader fader = ((BaseMCUConnection)selectedMCUConnection).Get_Fader(0);
                    return fader?.Value ?? 0;
                }
                else if (command.IsVpot)
                {
                    MCUVPot vpot = ((BaseMCUConnection)selectedMCUConnection).Get_Vpot(0);
                    return vpot != null ? vpot.Position : 0;
                }
                else if (command.IsSwitch)
                {
                    MCUSwitch switchOfLed = ((BaseMCUConnection)selectedMCUConnection).Get_Switch(command.SwitchNr);
                    return switchOfLed?.IsOn == true ? 127 : 0;
                }
                else return 0;
            }
            else
            {
                if (command.IsFader)
                {
                    MCUFader fader = ((BaseMCUConnection)mcuConnection).Get_Fader(command.FaderNr);
                    return fader?.Value ?? 0;
                }
                else if (command.IsVpot)
                {
                    MCUVPot vpot = ((BaseMCUConnection)mcuConnection).Get_Vpot(command.VpotNr);
                    return vpot != null ? vpot.Position : 0;
                }
                else if (command.IsSwitch)
                {
                    MCUSwitch switchOfLed = ((BaseMCUConnection)mcuConnection).Get_Switch(command.SwitchNr);
                    return switchOfLed?.IsOn == true ? 127 : 0;
                }
                else return 0;
            }
        }


        /// <summary>
        /// This function is used to capture the new display value if a endless display item is used 
        /// defining a step by increase/decrease calls
        /// </summary>
        /// <param name="idx">which index is used</param>
        /// <param name="useRotateWPValue">true - the RotaeWaP values will be used</param>
        /// <param name="ticks">negative or positive ticks since lastcall</param>
        /// <param name="stepType">nter current value range are ticks will be counted</param>
        private int GetEndlessDisplayValue(int idx, bool useRotateWPValue, int? ticks, string stepType)
        {
            // Without ticks the stored position is returned unchanged. A redraw that comes from
            // MIDI input therefore keeps showing the last endless position instead of resetting
            // it.
            if (ticks.HasValue)
            {
                if (useRotateWPValue) GetNewCWCCWPositionWP(idx, (int)ticks, stepType);
                else GetNewCWCCWPosition(idx, (int)ticks, stepType);
            }
            return useRotateWPValue ? CWCCWPositionWP[idx] : CWCCWPosition[idx];
        }

        /// <summary>
        /// Keeps the endless position for plain rotation of one dial. The position wraps by a
        /// single correction of 127, so 120 plus 10 gives 130 and becomes 3, and 2 minus 5 gives -3
        /// and becomes 124. Each call applies only one correction, which is enough while a step
        /// stays at or below 127.
        /// </summary>
        private void GetNewCWCCWPosition(int idx, int ticks, string stepType)
        {
            CWCCWPosition[idx] = GetStep(CWCCWPosition[idx], ticks, stepType);
            if (CWCCWPosition[idx] > 127) CWCCWPosition[idx] -= 127;
            if (CWCCWPosition[idx] < 0) CWCCWPosition[idx] += 127;
        }

        /// <summary>
        /// Same wrap rule as GetNewCWCCWPosition. It stores into the separate rotate-while-pressed
        /// list, so pressing the dial does not disturb the plain position.
        /// </summary>
        private void GetNewCWCCWPositionWP(int idx, int ticks, string stepType)
        {
            CWCCWPositionWP[idx] = GetStep(CWCCWPositionWP[idx], ticks, stepType);
            if (CWCCWPositionWP[idx] > 127) CWCCWPositionWP[idx] -= 127;
            if (CWCCWPositionWP[idx] < 0) CWCCWPositionWP[idx] += 127;
        }

        /// <summary>
        /// Converts dial ticks into a signed position change. "Fixed" (and any unknown type) moves
        /// one step per tick. The other curves all give exactly 1 at one tick and reach 127 at
        /// thirteen ticks. "Ultra" is linear and uses integer division before adding, so 3 ticks
        /// give 1 + 2*126/12 = 22. "Variable" uses the square: 3 ticks give 1 + 8*126/168 = 7.
        /// "Slow" uses the cube with divisor 13^3-1 = 2196. "Fast" uses the power 1.5. The result
        /// is rounded with Convert.ToInt32, so a half value goes to the even neighbour.
        /// </summary>
        private int GetStep(int currentpos, int ticks, string stepType)
        {
            const int minStep = 1;
            const int maxStep = 127;

            var absTicks = Math.Abs(ticks);
            var signTicks = Math.Sign(ticks);
            double value = 0;
            switch (stepType)
            {
                case "Fixed":
                default:
                    value = minStep * absTicks;
                    break;

                case "Ultra":
                    value = minStep + (absTicks - 1) * (maxStep - minStep) / 12;
                    break;

                case "Variable":
                    var pow2 = Math.Pow(absTicks, 2);
                    value = minStep + (pow2 - 1) * (maxStep - minStep) / (Math.Pow(13, 2) - 1);
                    break;

                case "Slow":
                    var pow3 = Math.Pow(absTicks, 3);
                    value = minStep + (pow3 - 1) * (maxStep - minStep) / (Math.Pow(13, 3) - 1);
                    break;

                case "Fast":
                    var pow = Math.Pow(absTicks, 1.5);
                    value = minStep + (pow - 1) * (maxStep - minStep) / (Math.Pow(13, 1.5) - 1);
                    break;
            }

            // The sign of ticks sets the direction; value itself is never negative. Zero ticks
            // leave the position unchanged for "Fixed", but the curved types still add their
            // minimum of one step.
            return Convert.ToInt32(currentpos + signTicks * value);
        }

        private bool IsCWCCW(int idx, bool? pressedState)
        {
            if (isMCU) return false;
            bool isWP = pressedState.HasValue ? pressedState.Value : isPressed;
            return (isWP && GSV("RotateWP_Selected_Command_Type", idx) == "CCW")
                || (!isWP && GSV("Rotate_Selected_Command_Type", idx) == "CCW");
        }
        #endregion

        #region Image Functions
        /// <summary>
        /// The plain frame images are used when the knobs are straight or fewer than four knobs are
        /// shown. Otherwise a knob-specific frame is used for "F" and for unknown values.
        /// </summary>
        private SKBitmap GetSelectedVpotFrameImage(int selectedFader)
        {
            bool isA1 = GBV("Display4PotStraight") || !pot4;
            if (isA1) return GetSelectedFrameImage(selectedFader);
            SKColor color = ImageCacheController2.ImageController.GetColorFromRGBA(GSV("Rotate_Frame_Color", selectedFader));

            if (GBV("Display4PotStraight"))
            {
                switch (GSV("Rotate_Selected_Frame", selectedFader))
                {
                    case "F":
                    default:
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Frame.png"), color);
                    case "AT":
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Arrow_Top.png"), color);
                    case "AB":
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Arrow_Bottom.png"), color);
                    case "ATB":
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Arrow_TB.png"), color);
                    case "C":
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Corners.png"), color);
                    case "BB":
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Bar_Bottom.png"), color);
                    case "BT":
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Bar_Top.png"), color);
                    case "BTB":
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Bar_TB.png"), color);
                }
            }
            else
            {
                switch (GSV("Rotate_Selected_Frame", selectedFader))
                {
                    case "F":
                    default:
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Vpot_Selected_White.png"), color);
                    case "AT":
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Arrow_Top.png"), color);
                    case "AB":
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Arrow_Bottom.png"), color);
                    case "ATB":
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Arrow_TB.png"), color);
                    case "C":
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Corners.png"), color);
                    case "BB":
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Bar_Bottom.png"), color);
                    case "BT":
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Bar_Top.png"), color);
                    case "BTB":
                        return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Bar_TB.png"), color);
                }
            }
        }

        /// <summary>
        /// Maps the frame setting to its image, and unknown values fall back to the full frame. The
        /// image is tinted with the frame colour.
        /// </summary>
        private SKBitmap GetSelectedFrameImage(int selectedFader)
        {
            SKColor color = ImageCacheController2.ImageController.GetColorFromRGBA(GSV("Rotate_Frame_Color", selectedFader));

            switch (GSV("Rotate_Selected_Frame", selectedFader))
            {
                case "F":
                default:
                    return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Frame.png"), color);
                case "AT":
                    return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Arrow_Top.png"), color);
                case "AB":
                    return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Arrow_Bottom.png"), color);
                case "ATB":
                    return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Arrow_TB.png"), color);
                case "C":
                    return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Corners.png"), color);
                case "BB":
                    return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Bar_Bottom.png"), color);
                case "BT":
                    return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Bar_Top.png"), color);
                case "BTB":
                    return ImageController.GetDialFrameImage(connection.ContextId, position, Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Selected", "Mixer_Selected_Bar_TB.png"), color);
            }
        }
        #endregion

        #region Eventhandler
        /// <summary>
        /// Builds a text background item from "#RRGGBB" or "#RRGGBBAA". With nine characters the
        /// last two hex digits give the alpha. For example, "#FF000080" gives 128/255 = 0.50, which
        /// is then multiplied by the opacity. Only the first seven characters are sent as the
        /// colour.
        /// </summary>
        private JObject GetbJson(string? hexValue, double opacity)
        {
            int trans = 255;
            if (hexValue?.Length == 9) trans = int.Parse(hexValue.Substring(hexValue.Length - 2), System.Globalization.NumberStyles.HexNumber);
            double transparency = Convert.ToDouble(trans) / 255;
            transparency *= opacity;
            // The Replace keeps a decimal point even under cultures that format with a comma,
            // because JSON needs the point.
            var json = "{ enabled: true, background: '" + (hexValue?.Length > 7 ? hexValue?.Substring(0, 7) : hexValue) + "', opacity: " + transparency.ToString("0.0###").Replace(",", ".") + " }";
            return JObject.Parse(json);
        }

        /// <summary>
        /// The value and colour are set as JSON string values, so any characters in them are
        /// kept as text.
        /// </summary>
        private JObject GetJson(string? val, string color, double opacity)
        {
            return new JObject { ["enabled"] = true, ["value"] = val ?? string.Empty, ["color"] = color, ["opacity"] = Math.Round(opacity, 2, MidpointRounding.AwayFromZero) };
        }
        private JObject GetImageJson(string image, double opacity)
        {
            return JObject.Parse("{ enabled: true, value: '" + image + "', opacity: " + opacity.ToString("0.00", CultureInfo.InvariantCulture) + "}");
        }
        private JObject GetBarJson(string val)
        {
            return JObject.Parse("{ enabled: true, value: '" + val + "'}");
        }

        /// <summary>
        /// The selected dial is always fully opaque. Other dials use NonSelectedItemsOpacity as a
        /// percent, so 40 gives 0.40. A WP bar request overrides both with 0.35.
        /// </summary>
        private double GetOpacity(int idx, bool isWPBar = false)
        {
            if (isWPBar)
                return 0.35;
            return GIV("selectedFader") == idx ? 1.00 : (Convert.ToDouble(GIV("NonSelectedItemsOpacity")) / 100.00);
        }

        /// <summary>
        /// Overwrites an existing key. Later writes for the same key win, which the render steps
        /// rely on to replace the disabled placeholders.
        /// </summary>
        private void AddResult(ref Dictionary<string, object> result, string key, object value)
        {
            try
            {
                if (result.Keys.Contains(key))
                    result[key] = value;
                else
                    result.Add(key, value);
            }
            catch (KeyNotFoundException)
            {
                result.Add(key, value);
            }
        }

        /// <summary>
        /// Maps a raw value to text for the given display option. A zero range is divided as 1, so
        /// the percent cannot throw here. For example, min 0, max 127 and value 64 give 50%, and
        /// PercentMP gives 0%.
        /// </summary>
        private string GetValue(int value, string Selected_Text, int min = 0, int max = 127, TranslationFileEntry tfe = null)
        {
            int range = max - min;
            int rangeMiddle = min + range / 2;
            int limitedValue = Tools.LimitToIntRange(value, min, max);
            int percentValue = 100 * (limitedValue - min) / (range == 0 ? 1 : range);

            if (Selected_Text == "None")
                return string.Empty;
            else if (Selected_Text == "Number")
                return value.ToString();
            else if (Selected_Text == "Percent")
                return percentValue.ToString() + "%";
            else if (Selected_Text == "PercentMP")
                return (percentValue - 50).ToString() + "%";
            else if (Selected_Text == "P50")
                return Panning.Pan50[value].DisplayValue;
            else if (Selected_Text == "P100")
                return Panning.Pan100[value].DisplayValue;
            else if (Selected_Text == "TF")
            {
                StepEntry? step = tfe != null ? tfe.Steps.GetStep(Tools.GetInt(limitedValue.ToString())) : null;
                if (step != null) return step.DisplayValue;
                else return value.ToString();
            }
            else
            {
                dbCurve curve = dbCurveController.GetCurve(Selected_Text, true);   // only core curves

                if (curve != null)
                {
                    var retVal = curve.GetdbValue(value);
                    var retString = !retVal.HasValue ? curve.MinText : retVal.Value.ToString(curve.GetFormat(retVal.Value), CultureInfo.InvariantCulture) ?? "";
                    return retString;
                }
                else
                {
                    return value.ToString();
                }
            }
        }

        #endregion


        #region PropertyInfo
        /// <summary>
        /// Reads a string setting by reflection. With an index, the property name is prop plus the
        /// index; the MCU settings put an underscore between them, for example "Rotate_CC_Min_3"
        /// against "Rotate_CC_Min3". An unknown property makes GetProperty return null, and the
        /// exception is logged and turned into an empty string.
        /// </summary>
        private string GSV(string prop, int? idx = null)
        {
            string format = isMCU ? "_" : "";
            try
            {
                // Any settings object that is not PluginSettings_Multi is read as
                // PluginSettings_MultiMCU.
                var type = settings is PluginSettings_Multi ? typeof(PluginSettings_Multi) : typeof(PluginSettings_MultiMCU);
                PropertyInfo myPropInfo = idx.HasValue ? type.GetProperty($"{prop}{format}{idx}") : type.GetProperty(prop ?? "");
                // A property that is not a string also yields null through the as cast, without an
                // error.
                string myPropValue = myPropInfo.GetValue(settings) as string;

                return myPropValue;
            }
            catch (Exception)
            {
                string iStr = idx.HasValue ? format + idx.ToString() : "";
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MultiCommon:GSV [{connection?.ContextId} Unknown property: {prop}{iStr}]");
                return string.Empty;
            }
        }

        private void SSV(string prop, int idx, string value)
        {
            string format = isMCU ? "_" : "";
            try
            {
                var type = settings is PluginSettings_Multi ? typeof(PluginSettings_Multi) : typeof(PluginSettings_MultiMCU);
                PropertyInfo myPropInfo = type.GetProperty($"{prop}{format}{idx}");
                myPropInfo.SetValue(settings, value);
            }
            catch (Exception)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MultiCommon:SSV [{connection?.ContextId} Unknown property: {prop}{format}{idx}]");
            }
        }

        /// <summary>
        /// A missing or non-bool property reads as false. An unknown name is also logged.
        /// </summary>
        private bool GBV(string prop, int? idx = null)
        {
            string format = isMCU ? "_" : "";
            try
            {
                var type = settings is PluginSettings_Multi ? typeof(PluginSettings_Multi) : typeof(PluginSettings_MultiMCU);
                PropertyInfo myPropInfo = idx.HasValue ? type.GetProperty($"{prop}{format}{idx}") : type.GetProperty(prop ?? "");
                bool? myPropValue = myPropInfo.GetValue(settings) as bool?;

                return myPropValue ?? false;
            }
            catch (Exception)
            {
                string iStr = idx.HasValue ? format + idx.ToString() : "";
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MultiCommon:GBV [{connection?.ContextId} Unknown property: {prop}{iStr}]");
                return false;
            }
        }

        /// <summary>
        /// A missing or non-int property reads as 0. For "selectedFader" this means no dial is
        /// selected.
        /// </summary>
        private int GIV(string prop, int? idx = null)
        {
            string format = isMCU ? "_" : "";
            try
            {
                var type = settings is PluginSettings_Multi ? typeof(PluginSettings_Multi) : typeof(PluginSettings_MultiMCU);
                PropertyInfo myPropInfo = idx.HasValue ? type.GetProperty($"{prop}{format}{idx}") : type.GetProperty(prop ?? "");
                int? myPropValue = myPropInfo.GetValue(settings) as int?;

                return myPropValue ?? 0;
            }
            catch (Exception)
            {
                string iStr = idx.HasValue ? format + idx.ToString() : "";
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MultiCommon:GIV [{connection?.ContextId} Unknown property: {prop}{iStr}]");
                return 0;
            }
        }

        private void SBV(string prop, int idx, bool value)
        {
            string format = isMCU ? "_" : "";
            try
            {
                var type = settings is PluginSettings_Multi ? typeof(PluginSettings_Multi) : typeof(PluginSettings_MultiMCU);
                PropertyInfo myPropInfo = type.GetProperty($"{prop}{format}{idx}");
                myPropInfo.SetValue(settings, value);
            }
            catch (Exception)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MultiCommon:SBV [{connection?.ContextId} Unknown property: {prop}{format}{idx}]");
            }
        }

        internal bool IsShowingFullFaderValue(int idx)
        {
            if (int.TryParse(GSV("Rotate_CC_Max", idx), out int value))
            {
                return value > 127;
            }
            return false;
        }
        #endregion

        #region StreamDeck Layout and Attched Items Control
        /// <summary>
        /// Picks the touch strip layout from the active dials. If dial 4 is off, only dial 3 is
        /// checked: 2 or 3 items. With dial 4 on, the layout always has 4 items. The jagged
        /// four-knob layout is used only when all four dials are active knobs and Display4PotJagged
        /// is set.
        /// </summary>
        internal bool HandleStreamDeckLayout()
        {
            pot4 = false;
            string requestedLayout = string.Empty;
            if (!IsSectionActive("Rotate", 4))
            {
                if (!IsSectionActive("Rotate", 3))
                {
                    requestedLayout = "Layouts/ts_mixer2.json";
                    currentItems = 2;
                }
                else
                {
                    requestedLayout = "Layouts/ts_mixer3.json";
                    currentItems = 3;
                }
            }
            else
            {
                pot4 = true;
                for (int idx = 1; idx < 5; idx++)
                {
                    if (!IsSectionActive("Rotate", idx))
                    {
                        pot4 = false;
                        break;
                    }

                    if (!IsVPot("Rotate", idx))
                    {
                        pot4 = false;
                        break;
                    }
                }
                if (pot4)
                {
                    requestedLayout = GBV("Display4PotJagged") ? "Layouts/ts_mixer4pot.json" : "Layouts/ts_mixer.json";
                }
                else
                {
                    requestedLayout = "Layouts/ts_mixer.json";
                }
                currentItems = 4;
            }

            // The layout is sent only when it differs from the current one. ShowValue compares
            // CurrentLayout with LastStreamDeckLayout and forces a full redraw after the switch.
            if (!string.IsNullOrWhiteSpace(requestedLayout) && requestedLayout != CurrentLayout)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiCommon:HandleSDLayout [{connection.ContextId} switching layout {CurrentLayout}=>{requestedLayout}]");   // very important information for users support

                connection.SetFeedbackLayoutAsync(requestedLayout);
                CurrentLayout = requestedLayout;
                return true;
            }
            return false;
        }

        internal void HandleFaderVpotAttachement(FaderFileController.FileChanged faderConfigFileChanged, VPotFileController.FileChanged vpotConfigFileChanged)
        {
            FaderConfigFileChanged = faderConfigFileChanged;
            VpotConfigFileChanged = vpotConfigFileChanged;

            for (int idx = 1; idx < 5; idx++)
            {
                string command = GSV("Rotate_Selected_Command_Type", idx);
                string type = GetDisplayType(idx);

                string faderfile = GSV("Rotate_Fader_Selected_Type", idx);
                string vpotfile = GSV("Rotate_Knob_Selected_Type", idx);

                if (FaderFileEnabledCommands.Contains(command))
                {
                    if (IsFader("Rotate", idx))
                    {
                        if (faderfile != AttachedFaderFiles[idx])
                        {
                            // Reference counting within this instance. The old file is detached
                            // only if no other dial slot still uses it, and the new one is
                            // attached only if no slot uses it yet. Each file is therefore
                            // attached once per context.
                            if (AttachedFaderFiles[idx] != string.Empty)
                            {
                                if (AttachedFaderFiles.Where(x => x == AttachedFaderFiles[idx]).Count() == 1)   // reduce ussage of same items and check wether it is in use by other actions
                                    FaderFileController.DetachFromFaderFile(connection.ContextId, AttachedFaderFiles[idx], FaderConfigFileChanged);
                            }
                            if (faderfile != string.Empty)
                            {
                                // Counted before AttachedFaderFiles[idx] is overwritten, so the
                                // current slot does not count itself.
                                if (AttachedFaderFiles.Where(x => x == faderfile).Count() == 0)   // reduce ussage of same items and check wether it is in use by other actions. If not read the items
                                    FaderFileController.AttachToFaderFile(connection.ContextId, faderfile, FaderConfigFileChanged);
                            }
                            AttachedFaderFiles[idx] = faderfile;
                        }
                    }
                    else
                    {
                        if (AttachedFaderFiles[idx] != string.Empty)
                        {
                            if (AttachedFaderFiles.Where(x => x == AttachedFaderFiles[idx]).Count() == 1)   // reduce ussage of same items and check wether it is in use by other actions
                                FaderFileController.DetachFromFaderFile(connection.ContextId, AttachedFaderFiles[idx], FaderConfigFileChanged);
                            AttachedFaderFiles[idx] = string.Empty;
                        }
                    }
                }

                if (VpotFileEnabledCommands.Contains(command))
                {
                    if (IsVPot("Rotate", idx))
                    {
                        if (vpotfile != AttachedVPotFiles[idx])
                        {
                            if (AttachedVPotFiles[idx] != string.Empty)
                            {
                                if (AttachedVPotFiles.Where(x => x == AttachedVPotFiles[idx]).Count() == 1)   // reduce ussage of same items and check wether it is in use by other actions
                                    VPotFileController.DetachFromVPotFile(connection.ContextId, AttachedVPotFiles[idx], VpotConfigFileChanged);
                            }
                            if (vpotfile != string.Empty)
                            {
                                if (AttachedVPotFiles.Where(x => x == vpotfile).Count() == 0)   // reduce ussage of same items and check wether it is in use by other actions. If not read the items
                                    VPotFileController.AttachToVPotFile(connection.ContextId, vpotfile, VpotConfigFileChanged);
                            }
                            AttachedVPotFiles[idx] = vpotfile;
                        }
                    }
                    else
                    {
                        if (AttachedVPotFiles[idx] != string.Empty)
                        {
                            if (AttachedVPotFiles.Where(x => x == AttachedVPotFiles[idx]).Count() == 1)   // reduce ussage of same items and check wether it is in use by other actions
                                VPotFileController.DetachFromVPotFile(connection.ContextId, AttachedVPotFiles[idx], VpotConfigFileChanged);

                            AttachedVPotFiles[idx] = string.Empty;
                        }
                    }
                }

                // A command type outside both lists releases both kinds of file for this dial.
                // Otherwise a file would stay attached to a dial that no longer shows a fader or
                // knob.
                if (!FaderFileEnabledCommands.Contains(command) && !VpotFileEnabledCommands.Contains(command))
                {
                    if (AttachedFaderFiles[idx] != string.Empty)
                    {
                        if (AttachedFaderFiles.Where(x => x == AttachedFaderFiles[idx]).Count() == 1)   // reduce ussage of same items and check wether it is in use by other actions
                            FaderFileController.DetachFromFaderFile(connection.ContextId, AttachedFaderFiles[idx], FaderConfigFileChanged);
                    }
                    AttachedFaderFiles[idx] = string.Empty;

                    if (AttachedVPotFiles[idx] != string.Empty)
                    {
                        if (AttachedVPotFiles.Where(x => x == AttachedVPotFiles[idx]).Count() == 1)   // reduce ussage of same items and check wether it is in use by other actions
                            VPotFileController.DetachFromVPotFile(connection.ContextId, AttachedVPotFiles[idx], VpotConfigFileChanged);
                    }
                     AttachedVPotFiles[idx] = string.Empty;
                }
            }
        }

        internal void DetachAllVpotFaderFiles()
        {
            foreach (string item in AttachedFaderFiles)
            {
                if (!string.IsNullOrWhiteSpace(item))
                    FaderFileController.DetachFromFaderFile(connection.ContextId, item, FaderConfigFileChanged);
            }
            foreach (string item in AttachedVPotFiles)
            {
                if (!string.IsNullOrWhiteSpace(item))
                    VPotFileController.DetachFromVPotFile(connection.ContextId, item, VpotConfigFileChanged);
            }
        }

        internal void HandleTranslationAttachement()
        {
            for (int idx = 1; idx < 5; idx++)
            {
                string command = GSV("Rotate_Selected_Command_Type", idx);
                string option = GSV("Rotate_Selected_Text", idx);
                string translationfile = GSV("Rotate_TranslationFileFullPath", idx);

                if (FaderFileEnabledCommands.Contains(command) || VpotFileEnabledCommands.Contains(command))
                {
                    if (option == "TF") // Translation
                    {
                        if (translationfile != AttachedTranslationFiles[idx])
                        {
                            if (AttachedTranslationFiles[idx] != string.Empty)
                            {
                                // When another dial still uses the old file, it is kept attached.
                                // The slot is cleared either way and is set again only if a new
                                // file is set below.
                                if (AttachedTranslationFiles.Where(x => x == AttachedTranslationFiles[idx]).Count() == 1)   // reduce ussage of same items and check wether it is in use by other actions
                                {
                                    TranslationController.DetachFromTranslationFile(connection.ContextId, AttachedTranslationFiles[idx]);
                                }
                                AttachedTranslationFiles[idx] = string.Empty;
                                TranslationFiles[idx] = null;
                            }
                            if (translationfile != string.Empty)
                            {
                                // A file that is already attached is not attached a second time.
                                // Its loaded entry is reused from another dial through FindEntry.
                                if (AttachedTranslationFiles.Where(x => x == translationfile).Count() == 0)   // reduce ussage of same items and check wether it is in use by other actions. If not read the items
                                    TranslationFiles[idx] = TranslationController.AttachToTranslationFile(connection.ContextId, translationfile);
                                else
                                    TranslationFiles[idx] = FindEntry(translationfile);

                                AttachedTranslationFiles[idx] = translationfile;
                            }
                        }

                    }
                    else  // not a translation file
                    {
                        if (AttachedTranslationFiles[idx] != string.Empty)
                        {
                            if (AttachedTranslationFiles.Where(x => x == AttachedTranslationFiles[idx]).Count() == 1)   // reduce ussage of same items and check wether it is in use by other actions
                                TranslationController.DetachFromTranslationFile(connection.ContextId, AttachedTranslationFiles[idx]);

                            AttachedTranslationFiles[idx] = string.Empty;
                            TranslationFiles[idx] = null;
                        }
                    }
                }
                else // not a Fader or Vpot action
                {
                    if (AttachedTranslationFiles[idx] != string.Empty)
                    {
                        if (AttachedTranslationFiles.Where(x => x == AttachedTranslationFiles[idx]).Count() == 1)   // reduce ussage of same items and check wether it is in use by other actions
                            TranslationController.DetachFromTranslationFile(connection.ContextId, AttachedTranslationFiles[idx]);

                        AttachedTranslationFiles[idx] = string.Empty;
                        TranslationFiles[idx] = null;
                    }
                }

                // Item WP
                command = GSV("RotateWP_Selected_Command_Type", idx);
                option = GSV("RotateWP_Selected_Text", idx);
                translationfile = GSV("RotateWP_TranslationFileFullPath", idx);

                if (FaderFileEnabledCommands.Contains(command) || VpotFileEnabledCommands.Contains(command))
                {
                    if (option == "TF") // Translation
                    {
                        // The WP translation file uses slot idx + 4, so its refcount shares the
                        // same list as the Rotate files. A file used by both Rotate and RotateWP
                        // is then attached once.
                        if (translationfile != AttachedTranslationFiles[idx+4])
                        {
                            if (AttachedTranslationFiles[idx + 4] != string.Empty)
                            {
                                if (AttachedTranslationFiles.Where(x => x == AttachedTranslationFiles[idx + 4]).Count() == 1)   // reduce ussage of same items and check wether it is in use by other actions
                                {
                                    TranslationController.DetachFromTranslationFile(connection.ContextId, AttachedTranslationFiles[idx+4]);
                                    AttachedTranslationFiles[idx + 4] = string.Empty;
                                    TranslationFilesWP[idx] = null;
                                }
                            }
                            if (translationfile != string.Empty)
                            {
                                if (AttachedTranslationFiles.Where(x => x == translationfile).Count() == 0)   // reduce ussage of same items and check wether it is in use by other actions. If not read the items
                                    TranslationFilesWP[idx] = TranslationController.AttachToTranslationFile(connection.ContextId, translationfile);
                                else
                                    TranslationFilesWP[idx] = FindEntry(translationfile);

                                AttachedTranslationFiles[idx + 4] = translationfile;
                            }
                        }

                    }
                    else  // not a translation file
                    {
                        if (AttachedTranslationFiles[idx + 4] != string.Empty)
                        {
                            if (AttachedTranslationFiles.Where(x => x == AttachedTranslationFiles[idx + 4]).Count() == 1)   // reduce ussage of same items and check wether it is in use by other actions
                                TranslationController.DetachFromTranslationFile(connection.ContextId, AttachedTranslationFiles[idx + 4]);

                            AttachedTranslationFiles[idx + 4] = string.Empty;
                            TranslationFilesWP[idx] = null;
                        }
                    }
                }
                else // not a Fader or Vpot action
                {
                    if (AttachedTranslationFiles[idx+4] != string.Empty)
                    {
                        if (AttachedTranslationFiles.Where(x => x == AttachedTranslationFiles[idx + 4]).Count() == 1)   // reduce ussage of same items and check wether it is in use by other actions
                            TranslationController.DetachFromTranslationFile(connection.ContextId, AttachedTranslationFiles[idx + 4]);

                        AttachedTranslationFiles[idx+4] = string.Empty;
                        TranslationFilesWP[idx] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Detaches once for each non-null entry. Two dials that hold the same entry call detach
        /// twice for the same file.
        /// </summary>
        internal void DetachAllTranslationFiles()
        {
            foreach (TranslationFileEntry item in TranslationFiles)
            {
                if (item != null)
                {
                    TranslationController.DetachFromTranslationFile(connection.ContextId, item.File.Filename);
                }
            }

            foreach (TranslationFileEntry item in TranslationFilesWP)
            {
                if (item != null)
                {
                    TranslationController.DetachFromTranslationFile(connection.ContextId, item.File.Filename);
                }
            }
        }

        /// <summary>
        /// Looks up an already loaded translation entry by file name, checking the Rotate list
        /// first and then the WP list. It returns null when no dial holds that file.
        /// </summary>
        private TranslationFileEntry? FindEntry(string translationfile)
        {
            var entry = TranslationFiles.FirstOrDefault(x => x?.File?.Filename == translationfile);
            if (entry != null) return entry;

            entry = TranslationFilesWP.FirstOrDefault(x => x?.File?.Filename == translationfile);
            return entry;
        }
        /// <summary>
        /// A missing or non-positive device number counts as device 1.
        /// </summary>
        internal int iDeviceNr
        {
            get
            {
                int nr = Tools.GetInt(GSV("SelectedDeviceNumber"));
                return nr > 0 ? nr : 1;
            }
        }

        /// <summary>
        /// Changing the Mackie layout file clears all attached commands first, so no command from
        /// the old file is left in use. AttachCommands must be called afterwards to fill them from
        /// the new file.
        /// </summary>
        internal void HandleMCULayout(MCUFileController.FilesChanged changedEvent)
        {
            string file = GSV("selectedMackieLayout");
            if (file != SelectedLayoutFile?.File?.FileName)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi_Common:HandleMCUDevice [{connection?.ContextId} Switching Mackie layout: {SelectedLayoutFile?.Name}=>{GSV("selectedMackieLayout")}]");

                DetachAllActions();
                SelectedLayoutFile = MCUFileController.AttachToMCUFile(connection.ContextId, GSV("selectedMackieLayout"), changedEvent);
            }
        }


        /// <summary>
        /// Clears all five slots, including the unused slot 0.
        /// </summary>
        private void DetachAllActions()
        {
            for (int idx = 0; idx < 5; idx++)
            {
                RotateCommand[idx] = null;
                RotateWPCommand[idx] = null;
                PressCommand[idx] = null;
                TapCommand[idx] = null;
            }
        }

        /// <summary>
        /// An ID not found in the layout file, or having no layout file, leaves the slot null. The
        /// area argument is not used in the lookup.
        /// </summary>
        private void AttachCommand(int idx, string section, string selectedArea, string selectedFunction)
        {
            MCUButtonCommand? command = SelectedLayoutFile?.GetCommands().Where(m => m.ID == selectedFunction).FirstOrDefault();

            switch (section)
            {
                case "Rotate":
                    RotateCommand[idx] = command;
                    break;
                case "RotateWP":
                    RotateWPCommand[idx] = command;
                    break;
                case "Press":
                    PressCommand[idx] = command;
                    break;
                case "Tap":
                    TapCommand[idx] = command;
                    break;
            }
        }

        internal void AttachCommands()
        {
            // there is no inital fader and the user usually didn't changed any settings. So we iterate thpugh all four fader/vpot
            for (int idx = 1; idx < 5; idx++)
            {
                AttachCommand(idx, "Rotate", GSV("Rotate_selectedArea", idx), GSV("Rotate_Selected_Command_Type", idx));
                AttachCommand(idx, "RotateWP", GSV("RotateWP_selectedArea", idx), GSV("RotateWP_Selected_Command_Type", idx));
                AttachCommand(idx, "Press", GSV("Press_selectedArea", idx), GSV("Press_Selected_Command_Type", idx));
                AttachCommand(idx, "Tap", GSV("Tap_selectedArea", idx), GSV("Tap_Selected_Command_Type", idx));
            }
        }

        #endregion

            #region IDisposable
            /// <summary>
            /// Cancels the warning timer and releases every attached file and icon timer, and only
            /// on the first call. A running warning thread may still call ShowValue once more
            /// before it sees the cancel.
            /// </summary>
            protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DisposeWarningThreadToken();
                    DetachAllVpotFaderFiles();

                    DetachAllTranslationFiles();

                    for (int idx = 0; idx < IconTimers.Count; idx++)
                    {
                        IconTimers[idx].Dispose();
                    }
                }
                disposedValue = true;
            }
        }
        private void DisposeWarningThreadToken()
        {
            WarningThreadToken?.Cancel();
            WarningThreadToken?.Dispose();
        }

        public void Dispose()
        {
            // Ver√§ndern Sie diesen Code nicht. F√ºgen Sie Bereinigungscode in der Methode "Dispose(bool disposing)" ein.
            Dispose(disposing: true);
            // There is no finalizer in this class. The call only matters for derived types that
            // add one.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
