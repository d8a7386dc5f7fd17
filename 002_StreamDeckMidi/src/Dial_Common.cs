using BarRaider.SdTools;
using ImageCacheController2;
using Jint;
using Midi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using static DisplayController.Data.VPotItem;
using DisplayController;
using org.matheval;
using StreamDeckLogger;
using System.IO;
using DisplayController.Dial;

namespace StreamDeck_Midi
{
    internal class Dial_Common : IDisposable
    {
        private sealed record DialValueSnapshot(
            bool IsPressed,
            bool IsWPActive,
            bool RotateWPUseRotateDisplay,
            bool RotateWPUseRotateCommand,
            bool IsSelectedChannelChange,
            int RotateDisplayValue,
            int RotateWPDisplayValue,
            DialValueData RotateDisplayData,
            DialValueData RotateWPDisplayData,
            string RotateDisplayText,
            string RotateWPDisplayText,
            bool RotateIsEndless,
            bool RotateWPIsEndless,
            DisplayController.Data.VPotItem.eType RotatePotType,
            DisplayController.Data.VPotItem.eType RotateWPPotType,
            string BarTitle,
            bool LeftIconStateIsOn,
            bool RightIconStateIsOn,
            bool HasVUPercent,
            int VUPercent,
            bool HasMuteState,
            bool IsMuted,
            bool HasIntVUValue,
            int IntVUValue)
        {
            public override string ToString()
            {
                return $"IsPressed={IsPressed}, IsWPActive={IsWPActive}, RotateWPUseRotateDisplay={RotateWPUseRotateDisplay}, RotateWPUseRotateCommand={RotateWPUseRotateCommand}, IsSelectedChannelChange={IsSelectedChannelChange}, RotateDisplayValue={RotateDisplayValue}, RotateWPDisplayValue={RotateWPDisplayValue}, RotateDisplayData={RotateDisplayData}, RotateWPDisplayData={RotateWPDisplayData}, RotateDisplayText={RotateDisplayText}, RotateWPDisplayText={RotateWPDisplayText}, RotateIsEndless={RotateIsEndless}, RotateWPIsEndless={RotateWPIsEndless}, RotatePotType={RotatePotType}, RotateWPPotType={RotateWPPotType}, BarTitle={BarTitle}, LeftIconStateIsOn={LeftIconStateIsOn}, RightIconStateIsOn={RightIconStateIsOn}, HasVUPercent={HasVUPercent}, VUPercent={VUPercent}, HasMuteState={HasMuteState}, IsMuted={IsMuted}, HasIntVUValue={HasIntVUValue}, IntVUValue={IntVUValue}";
            }
        }

        private sealed record DialRenderPlan(
            string DisplayType,
            bool UseRotateWPValues,
            bool UseStandaloneWPBar,
            bool UseLargeIcons,
            bool ShowNoAction);

        #region Private vars

        private SDConnection connection = null;
        private PluginSettings_DialBase settings = null;

        private Connection midiConnection = null;
        private MCUConnection mcuConnection = null;
        private SelectedMCUConnection selectedMCUConnection = null;
        private List<MCUConnectionItem> MCUconnections = new List<MCUConnectionItem>();

        private bool isPressed = false;
        private string buttonposition = null;
        private bool isRotated = false;
        private bool isMCU;
        private bool isNRPN { get { return GSV("Rotate_Selected_Command_Type") == "NRPN"; } }
        private bool OutputPortNoSet { get { return Tools.GetPort(GSV("selectedMidiOutPort")) == Midi.MidiController.NoMidiOutput; } }

        internal bool resetLayout=false;
        private bool resetFaderTitle = false;
        private readonly object warningLock = new object();
        private volatile bool warningActive = false;
        private bool useSmoothing = false;
        private readonly VUSmooth vuSmooth;
        private int lastVuSmoothInput = int.MinValue;
        private bool hasLastVuSmoothInput = false;
        private readonly object peakHoldLock = new object();
        private Timer peakHoldTimer = null;
        private int peakHoldTimeMs = 0;
        private int peakHoldMaxPercent = 0;
        private int peakHoldLastPercent = 0;
        private bool peakHoldEnabled = false;
        private bool peakHoldTimerArmed = false;
        private float peakHoldDisplayPercent = 0f;
        private bool peakHoldReleaseActive = false;
        private DateTime peakHoldReleaseUpdatedAtUtc = DateTime.MinValue;
        private const int PeakHoldReleaseTickMs = 33;
        private const float PeakHoldReleasePercentPerSecond = 120f;

        // VU VARS
       

        const double attackTau = 0.3;
        const double releaseTau = 0.6;
        const double noiseFloor = 0.002;
        private double vu = 0.0;
        private DateTime lastVUTime = DateTime.MinValue;
        private List<string> ChannelCommands = new List<string>() { "PC", "CP", "PB" };
        /// <summary>
        /// Display type handling
        /// </summary>
        private DisplayController.Dial.Dial_DisplayObject displayObject = null;
        private DisplayController.Dial.Dial_DisplayObject displayObject_saved = null;

        

        private Thread WarningThread = null;
        CancellationTokenSource WarningThreadToken = null;
        private int CWCCWPosition = 0;
        private int CWCCWPositionWP = 0;
        private const string RotateWPDisplayUseRotate = "Same";
        private const string RotateWPCommandUseRotate = "Same";
        internal MCUButtonCommand RotateCommand = null;
        internal MCUButtonCommand RotateWPCommand = null;
        internal MCUButtonCommand PressCommand = null;
        internal MCUButtonCommand TapRightCommand = null;
        internal MCUButtonCommand TapLeftCommand = null;

        #region Translation handling vars
        private List<string> TranslationFileEnabledCommands = new List<string>() { "CC", "CCW" };
        private TranslationController.FileChanged _translationFileChanged = null;

        internal TranslationFileEntry Rotate_TranslationFile = null;
        internal TranslationFileEntry RotateWP_TranslationFile = null;

        #endregion

        #region Fader/Vpot handling vars

        private List<string> FaderFileEnabledCommands = new List<string>() { "CC", "CCW", "NRPN", "PB", "CP", "PC", "Ch.1Fader", "Ch.2Fader", "Ch.3Fader", "Ch.4Fader", "Ch.5Fader", "Ch.6Fader", "Ch.7Fader", "Ch.8.Fader", "Ma.Fader", "Ch.SelectedFader" };
        private List<string> VpotFileEnabledCommands = new List<string>() { "CC", "CCW", "NRPN", "PB", "CP", "PC", "Ch.1Pot", "Ch.2Pot", "Ch.3Pot", "Ch.4Pot", "Ch.5Pot", "Ch.6Pot", "Ch.7Pot", "Ch.8Pot", "Ch.SelectedPot", "TRA.ScrubWheel" };
        private FaderV2.FaderFileController.FileChanged FaderConfigFileChanged = null;
        private VPotFileController.FileChanged VpotConfigFileChanged = null;
        private string AttachedFaderFile = string.Empty;
        private string AttachedVPotFile = string.Empty;

        #endregion

        #region VU handling vars

        private List<string> VUFileEnabledCommands = new List<string>() { "CC", "CCW", "NRPN", "PB", "CP", "PC", "Ch.1VU", "Ch.2VU", "Ch.3VU", "Ch.4VU", "Ch.5VU", "Ch.6VU", "Ch.7VU", "Ch.8.VU", "Ma.VU", "Ch.SelectedVU" };
        private VUFileController.FileChanged VUConfigFileChanged = null;
        private string AttachedVUFile = string.Empty;

        #endregion

        #region Mackie layout handling

        internal MCUFileEntry SelectedLayoutFile = null;

        internal int iDeviceNr
        {
            get
            {
                int devicenr = Tools.GetInt(GSV("SelectedDeviceNumber"));
                if (devicenr > 0)
                    return devicenr;
                return 1;
            }
        }

        #endregion

        #endregion

        #region Constructor

        internal Dial_Common(SDConnection _connection, PluginSettings_DialBase _settings, Action triggerQueue, bool _isMCU = false)
        {
            connection = _connection;
            settings = _settings;
            isMCU = _isMCU;
            vuSmooth = new VUSmooth(TimeSpan.Zero, triggerQueue);

            for (int idx = 0; idx < 8; idx++)
                MCUconnections.Add(new MCUConnectionItem());
        }

        #endregion

        #region Binding methods

        internal void UpdateConnections(Connection _midiConnection)
        {
            midiConnection = _midiConnection;
        }


        internal void UpdateConnections(MCUConnection _mcuConnection, SelectedMCUConnection _selectedMCUConnection)
        {
            mcuConnection = _mcuConnection;
            selectedMCUConnection = _selectedMCUConnection;
        }

        internal void SetPressedState(bool _isPressed)
        {
            isPressed = _isPressed;
        }

        internal void SetRotatedState(bool _isRotated)
        {
            isRotated = _isRotated;
        }

        internal bool AreLargeIconsShown => (IsSectionActive("Tap_Left") && GBV("Tap_Left_ShowStateIcon") && GBV("Tap_Left_ShowLargeIcons")) || (IsSectionActive("Tap_Right") && GBV("Tap_Right_ShowStateIcon") && GBV("Tap_Right_ShowLargeIcons"));

        internal bool IsVUShown => GSV("VU_Selected_Display") == "Full";

        internal void ShowValue(bool forceupdate = false, int? ticks = null, bool sendFailed = false, bool selectedChannelUnknown = false, DisplayController.Dial.Dial_DisplayObject dObject = null)
        {
            try
            {
                // While a warning popup is up, ordinary refreshes are dropped so the popup stays
                // for its full time. Only a new failure or unknown-channel call gets through, and
                // that restarts the warning.
                if(!sendFailed && !selectedChannelUnknown && warningActive)
                    return;

                // A warning replaces the current display object, so it has to run before the
                // restore step below. Otherwise the saved object would be put back straight away.
                if (TryShowWarning(sendFailed, selectedChannelUnknown, dObject))
                    return;

                // Puts back the object that was saved when a warning, the no-action popup or the
                // large icons took over the display. It also sets resetLayout so the restored
                // object redraws its whole layout.
                RestoreDisplayObjectAfterWarning();

                var renderObject = dObject ?? displayObject;

                // A VU display is drawn from its own value source, so it skips the Rotate/RotateWP
                // snapshot entirely.
                if (renderObject is DisplayController.Dial.Dial_VU vu)
                {
                    ShowVU(vu, dObject, ref forceupdate, ticks);
                    return;
                }

                DialValueSnapshot snapshot = BuildDialValueSnapshot(ticks);

                if (MyLogger.ShouldILogLevel2)
                {
                    MyLogger.Log(TracingLevel.DEBUG, $"Dial_Common:ShowValue [{connection?.ContextId}] snapshot: {snapshot}");
                }

                DialRenderPlan renderPlan = BuildDialRenderPlan(snapshot);

                RenderDialValue(snapshot, renderPlan, dObject, ref forceupdate);
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog)
                {
                    MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:ShowValue [{connection?.ContextId} Exception2: {ex}]");
                }
            }
        }

        #endregion

        #region ShowValue helpers

        /// <summary>
        /// Picks the display type for a normal (non-VU) render. With Rotate inactive it always
        /// falls back to "pan". Only the pressed RotateWP case can switch to the RotateWP values,
        /// and only when RotateWP reuses the Rotate display. The large-icon, standalone-bar and
        /// no-action flags are always false here.
        /// </summary>
        private DialRenderPlan BuildDialRenderPlan(DialValueSnapshot snapshot)
        {
            if (!IsSectionActive("Rotate"))
            {
                return new DialRenderPlan("pan", false, false, false, false);
            }

            string displayType = GSV("Rotate_Selected_Display_Type");
            if (isPressed && IsSectionActive("RotateWP"))
                return new DialRenderPlan(displayType, snapshot.RotateWPUseRotateDisplay, false, false, false);

            return new DialRenderPlan(displayType, false, false, false, false);
        }

        /// <summary>
        /// Returns true when a warning was shown, and the caller then stops rendering. Each new
        /// warning cancels the pending 2 s timer of the previous one and starts a fresh one, so
        /// back-to-back failures keep the popup visible until 2 s after the last one.
        /// </summary>
        private bool TryShowWarning(bool sendFailed, bool selectedChannelUnknown, DisplayController.Dial.Dial_DisplayObject dObject)
        {
            if (!selectedChannelUnknown && !sendFailed)
                return false;

            lock (warningLock)
            {
                // Cancel previous warning timer (reset timer if exists)
                WarningThreadToken?.Cancel();
                WarningThreadToken?.Dispose();
                WarningThreadToken = null;
                warningActive = true;

                // Saves the display only on the first warning. A second warning would otherwise
                // save the popup itself and restore the popup later.
                if (displayObject_saved == null)
                {
                    displayObject_saved = (DisplayController.Dial.Dial_DisplayObject)(dObject ?? displayObject)?.Clone();
                }

                var popup = new Dial_Popup(connection, buttonposition);
                displayObject = popup;

                ShowWarningMessage(popup, selectedChannelUnknown);

                // The token is created under warningLock before the thread starts, so a newer
                // warning can always cancel this thread's wait.
                WarningThreadToken = new CancellationTokenSource();
                WarningThread = new Thread(WarningHandler) { IsBackground = true };
                WarningThread.Start(WarningThreadToken.Token);
                return true;
            }
        }

        /// <summary>
        /// Checks run from most to least specific: unknown selected channel, then no output port
        /// configured, then port not open, and only then a plain send failure.
        /// </summary>
        private void ShowWarningMessage(Dial_Popup popup, bool selectedChannelUnknown)
        {
            if (selectedChannelUnknown)
            {
                popup.Show(Dial_Popup.eIcon.Warning, "Selected channel", "is not known");
            }
            else if (OutputPortNoSet)
            {
                popup.Show(Dial_Popup.eIcon.Warning, "Midi output port", "is not defined");
            }
            else
            {
                if (!Midi.MidiController.Instance.IsOutPortOpen(Tools.GetPort(GSV("selectedMidiOutPort"))))
                    popup.Show(Dial_Popup.eIcon.Warning, "Midi output port", "is not connected");
                else
                    popup.Show(Dial_Popup.eIcon.Warning, "Failed to send", "Midi command");
            }
        }

        private void RestoreDisplayObjectAfterWarning()
        {
            if (displayObject_saved == null)
                return;

            displayObject = (DisplayController.Dial.Dial_DisplayObject)displayObject_saved.Clone();
            displayObject_saved = null;
            resetLayout = true;
        }

        /// <summary>
        /// The VU path uses its own configuration and state objects. resetLayout is cleared after
        /// one draw so the full layout reload happens only once.
        /// </summary>
        private void ShowVU(DisplayController.Dial.Dial_VU vu, DisplayController.Dial.Dial_DisplayObject dObject, ref bool forceupdate, int? ticks)
        {
            var vuConfig = GetVUConfiguration();
            var vuState = GetVUState(ticks, vuConfig);

            TryApplyIncomingDisplayObject(dObject, ref forceupdate);
            vu.Show(vuConfig, vuState, forceupdate, resetLayout);
            resetLayout = false;
        }

        /// <summary>
        /// Every display type other than fader and knob, including unknown ones, is drawn as a bar.
        /// resetLayout is cleared only on these paths. The no-action popup and large-icon paths
        /// leave it set for the next normal render.
        /// </summary>
        private void RenderDialValue(DialValueSnapshot snapshot, DialRenderPlan plan, DisplayController.Dial.Dial_DisplayObject dObject, ref bool forceupdate)
        {
            if (plan.ShowNoAction)
            {
                ShowNoActionPopup();
            }
            else if (plan.UseLargeIcons)
            {
                ShowLargeIconsValue(snapshot, forceupdate);
            }
            else
            {
                switch (plan.DisplayType)
                {
                    case "fader":
                        ShowFaderValue(snapshot, plan, dObject, ref forceupdate);
                        break;

                    case "knob":
                        ShowKnobValue(snapshot, plan, dObject, ref forceupdate);
                        break;

                    case "pan":
                    case "horizontal":
                    case "vol":
                    default:
                        ShowBarValue(snapshot, plan, dObject, ref forceupdate);
                        break;
                }

                resetLayout = false;
            }
        }

        private void ShowBarValue(DialValueSnapshot snapshot, DialRenderPlan plan, DisplayController.Dial.Dial_DisplayObject dObject, ref bool forceupdate)
        {
            var stateItem = CreateBarState(snapshot, plan);
            var configItem = GetBarConfiguration();
            // Large icons replace the bar only while the dial is not being turned. Once it is
            // turned, the bar shows again.
            var layoutObjectType = AreLargeIconsShown && !isRotated ? typeof(DisplayController.Dial.Dial_2Icons) : typeof(DisplayController.Dial.Dial_Bar);

            ResolveDisplayObject(layoutObjectType, dObject, ref forceupdate);

            var layoutObjects = LayoutFileController.GetLayoutObjects(GetLayoutPath(plan.DisplayType));

            if (displayObject is DisplayController.Dial.Dial_Bar displayBar)
                displayBar.Show(configItem, stateItem, forceupdate, resetLayout, GetCustomLayoutPath(), layoutObjects);
            else if (displayObject is DisplayController.Dial.Dial_2Icons displayTwoIcons)
                displayTwoIcons.Show(configItem, stateItem, forceupdate, resetLayout);
        }

        private void ShowKnobValue(DialValueSnapshot snapshot, DialRenderPlan plan, DisplayController.Dial.Dial_DisplayObject dObject, ref bool forceupdate)
        {
            var stateItem = CreateVPotState(snapshot, plan);
            var configItem = GetVPotConfiguration(snapshot, plan.UseRotateWPValues);
            var layoutObjectType = AreLargeIconsShown && !isRotated ? typeof(DisplayController.Dial.Dial_2Icons) : typeof(DisplayController.Dial.Dial_VPot);

            ResolveDisplayObject(layoutObjectType, dObject, ref forceupdate);

            var layoutObjects = LayoutFileController.GetLayoutObjects(GetLayoutPath("knob"));

            if (displayObject is DisplayController.Dial.Dial_VPot displayVPot)
                displayVPot.Show(configItem, stateItem, forceupdate, resetLayout, GetCustomLayoutPath(), layoutObjects);
            else if (displayObject is DisplayController.Dial.Dial_2Icons displayTwoIcons)
                displayTwoIcons.ShowForVPot(configItem, stateItem, forceupdate, resetLayout);
        }

        private void ShowFaderValue(DialValueSnapshot snapshot, DialRenderPlan plan, DisplayController.Dial.Dial_DisplayObject dObject, ref bool forceupdate)
        {
            var stateItem = CreateFaderState(snapshot, plan);
            var configItem = GetFaderConfiguration();
            var layoutObjectType = AreLargeIconsShown && !isRotated ? typeof(DisplayController.Dial.Dial_2Icons) : typeof(DisplayController.Dial.Dial_Fader);

            ResolveDisplayObject(layoutObjectType, dObject, ref forceupdate);

            var layoutObjects = LayoutFileController.GetLayoutObjects(GetLayoutPath("fader"));

            if (displayObject is DisplayController.Dial.Dial_Fader displayFader)
                displayFader.Show(configItem, stateItem, forceupdate, resetLayout, GetCustomLayoutPath(), layoutObjects);
            else if (displayObject is DisplayController.Dial.Dial_2Icons displayTwoIcons)
                displayTwoIcons.ShowForFader(configItem, stateItem, forceupdate, resetLayout);
        }

        private void ShowLargeIconsValue(DialValueSnapshot snapshot, bool forceupdate)
        {
            DisplayController.Dial.Dial_BarStateItem stateItem = CreateBarState(snapshot, new DialRenderPlan("horizontal", false, false, true, false));
            DisplayController.Dial.Dial_BarConfigurationItem configItem = GetBarConfiguration();

            // Switching to the icon layout saves the previous object once, in the same way the
            // warning does, so it can be restored later.
            if (displayObject?.GetType() != typeof(DisplayController.Dial.Dial_2Icons))
            {
                if (displayObject_saved == null)
                    displayObject_saved = (DisplayController.Dial.Dial_DisplayObject)displayObject?.Clone();

                resetLayout = true;
                displayObject = new DisplayController.Dial.Dial_2Icons(connection, buttonposition);
            }

            if (displayObject is DisplayController.Dial.Dial_2Icons displayTwoIcons)
                displayTwoIcons.Show(configItem, stateItem, forceupdate, false);
        }

        /// <summary>
        /// Reuses an existing popup rather than creating a new one on every refresh. The layout is
        /// reset only when the popup is first installed.
        /// </summary>
        private void ShowNoActionPopup()
        {
            if (displayObject?.GetType() != typeof(Dial_Popup))
            {
                if (displayObject_saved == null)
                    displayObject_saved = (DisplayController.Dial.Dial_DisplayObject)displayObject?.Clone();

                displayObject = new Dial_Popup(connection, buttonposition);
                resetLayout = true;
            }

            ((Dial_Popup)displayObject).Show(Dial_Popup.eIcon.Warning, "No action", "is defined");
        }

        /// <summary>
        /// An object passed in by the caller, such as the VU object from the peak-hold timer,
        /// replaces the current one only when its type differs. That switch forces a full redraw.
        /// </summary>
        private void TryApplyIncomingDisplayObject(DisplayController.Dial.Dial_DisplayObject dObject, ref bool forceupdate)
        {
            if (dObject != null && displayObject?.GetType() != dObject.GetType())
            {
                displayObject = dObject;
                forceupdate = true;
            }
        }

        private string GetCustomLayoutPath()
        {
            return GBV("CustomLayout_Use") ? GSV("CustomLayout_Fullpath") : "";
        }

        /// <summary>
        /// Runs on a background thread per warning. If it is cancelled within 2 s it exits
        /// silently. Otherwise it clears the warning and forces a redraw, which restores the saved
        /// display. Exceptions are swallowed because nothing on this thread could report them.
        /// </summary>
        private void WarningHandler(object token)
        {
            try
            {
                var ct = (CancellationToken)token;
                // wait up to 2s or cancellation
                WaitHandle.WaitAny(new WaitHandle[] { ct.WaitHandle }, TimeSpan.FromMilliseconds(2000));
                if (ct.IsCancellationRequested)
                    return;
                warningActive = false;
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "Dial_Common:WarningHandler [" + connection?.ContextId + " removing warning]");
                ShowValue(true);
            }
            catch { }
        }

        /// <summary>
        /// Turns the current VU percent into the percent shown by the peak-hold marker. The marker
        /// moves through three phases: it rises instantly to a new maximum, holds there for
        /// PeakHoldTime ms while the timer is armed, then falls at PeakHoldReleasePercentPerSecond
        /// until it meets the live level. All fields are read and written under peakHoldLock
        /// because the timer callback changes them too.
        /// </summary>
        private int ApplyPeakHoldPercent(int currentPercent, DisplayController.Dial.Dial_VUConfigurationItem vuConfig)
        {
            bool peakHoldConfigured = vuConfig != null && vuConfig.ShowPeakHold && vuConfig.PeakHoldTime > 0;

            lock (peakHoldLock)
            {
                peakHoldLastPercent = currentPercent;

                // With peak hold off or a hold time of 0, all state follows the live value and the
                // timer is stopped. Turning peak hold back on therefore starts from the current
                // level rather than an old peak.
                if (!peakHoldConfigured)
                {
                    peakHoldEnabled = false;
                    peakHoldTimerArmed = false;
                    peakHoldReleaseActive = false;
                    peakHoldTimeMs = 0;
                    peakHoldMaxPercent = currentPercent;
                    peakHoldDisplayPercent = currentPercent;
                    peakHoldReleaseUpdatedAtUtc = DateTime.MinValue;
                    peakHoldTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                    return currentPercent;
                }

                peakHoldEnabled = true;
                peakHoldTimeMs = Math.Max(0, vuConfig.PeakHoldTime);

                // The timer is created unarmed (Infinite, Infinite) and only started once a peak
                // needs holding.
                if (peakHoldTimer == null)
                    peakHoldTimer = new Timer(PeakHoldTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);

                // Capture a rise immediately, regardless of whether the hold timer is already counting.
                if (peakHoldDisplayPercent < currentPercent)
                {
                    peakHoldMaxPercent = currentPercent;
                    peakHoldDisplayPercent = currentPercent;
                    peakHoldReleaseActive = false;
                    peakHoldReleaseUpdatedAtUtc = DateTime.UtcNow;
                    // Each new rise restarts the full hold time. For example, with a hold of 1500
                    // ms a peak at 80 % followed by one at 90 % 1 s later is held until 1.5 s
                    // after the 90 % peak.
                    peakHoldTimer.Change(peakHoldTimeMs, Timeout.Infinite);
                    peakHoldTimerArmed = true;
                    return currentPercent;
                }

                if (peakHoldTimerArmed)
                {
                    if (peakHoldDisplayPercent < peakHoldMaxPercent)
                    {
                        peakHoldDisplayPercent = peakHoldMaxPercent;
                    }

                    // While holding, the marker is never drawn below the live level. If the level
                    // rises above the held peak it follows the level, even though the branch above
                    // normally catches that first.
                    return (int)Math.Round(Math.Max(peakHoldDisplayPercent, currentPercent), MidpointRounding.AwayFromZero);
                }

                if (peakHoldReleaseActive)
                {
                    DateTime now = DateTime.UtcNow;
                    if (peakHoldReleaseUpdatedAtUtc == DateTime.MinValue)
                    {
                        peakHoldReleaseUpdatedAtUtc = now;
                    }

                    // The fall is based on real elapsed time rather than the call count, so
                    // irregular refresh rates give the same speed. For example, 0.1 s at 120 %/s
                    // lowers the marker by 12 points.
                    double elapsedSeconds = Math.Max(0d, (now - peakHoldReleaseUpdatedAtUtc).TotalSeconds);
                    peakHoldReleaseUpdatedAtUtc = now;

                    float releaseDelta = (float)(PeakHoldReleasePercentPerSecond * elapsedSeconds);
                    peakHoldDisplayPercent = Math.Max(currentPercent, peakHoldDisplayPercent - releaseDelta);

                    // Once the falling marker meets the live level, release ends and the timer
                    // stops. A later peak has to rise again to be held.
                    if (peakHoldDisplayPercent <= currentPercent)
                    {
                        peakHoldDisplayPercent = currentPercent;
                        peakHoldReleaseActive = false;
                        peakHoldMaxPercent = currentPercent;
                        peakHoldTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                    }

                    return (int)Math.Round(peakHoldDisplayPercent, MidpointRounding.AwayFromZero);
                }

                if (peakHoldDisplayPercent < currentPercent)
                {
                    peakHoldDisplayPercent = currentPercent;
                    peakHoldMaxPercent = currentPercent;
                }
                else if (peakHoldDisplayPercent > currentPercent && !peakHoldTimerArmed && !peakHoldReleaseActive)
                {
                    // Om vi redan visar en peak och timern inte körs, ställ in timern så att den visar under peakHoldTime.
                    peakHoldMaxPercent = (int)Math.Round(peakHoldDisplayPercent, MidpointRounding.AwayFromZero);
                    if (peakHoldTimeMs > 0)
                    {
                        peakHoldTimerArmed = true;
                        peakHoldReleaseUpdatedAtUtc = DateTime.UtcNow;
                        peakHoldTimer?.Change(peakHoldTimeMs, Timeout.Infinite);
                    }
                }

                return (int)Math.Round(Math.Max(peakHoldDisplayPercent, currentPercent), MidpointRounding.AwayFromZero);
            }
        }

        

        /// <summary>
        /// Reads the live VU percent for the timer callback, which has no incoming value of its
        /// own. MCU meters run 0..12, so 6 maps to 50 %. MIDI values run 0..127 after the curve
        /// mapping, so 64 maps to 50 % and the result is clamped to 0..100.
        /// </summary>
        private int GetCurrentVUPercentForPeakHold()
        {
            if (isMCU)
            {
                int mcuValue = GetMCUValue(RotateCommand);
                return (100 * mcuValue) / 12;
            }
            else
            {
                int value = DialConnectionController.GetValue(GSV("VU_Selected_Command_Type"), GSV("VU_CC_Number"), Tools.GetPort(GSV("selectedMidiInPort")), GSV("VU_CC_Channel"));
                // Passes through the smoothing path, so the timer compares the marker with the
                // same smoothed level the display shows.
                value = GetCurrentDisplayedVUValue(value, true);
                
                return Math.Clamp(100 * value / 127, 0, 100);
            }
        }

        /// <summary>
        /// Returns false when smoothing or the full VU display is off. The caller then has to
        /// handle the value itself, because nothing is queued.
        /// </summary>
        internal bool PushVUInput(int value)
        {
            bool showingFullVU = useSmoothing && GSV("VU_Selected_Display") == "Full";
            if (!showingFullVU)
                return false;

           
            bool adjustValue = true;

            PushVUInputIfChanged(value, adjustValue);
            return true;
        }

        /// <summary>
        /// The value is mapped through the VU curve before the duplicate check. Repeated raw values
        /// that map to the same output are therefore pushed only once.
        /// </summary>
        private void PushVUInputIfChanged(int value, bool adjustValue)
        {
            if (!useSmoothing) return;
            if(adjustValue) value=GetAdjustedVU(value);

            if (hasLastVuSmoothInput && lastVuSmoothInput == value)
                return;

            lastVuSmoothInput = value;
            hasLastVuSmoothInput = true;

            vuSmooth.PushInput(value);
        }

       
        /// <summary>
        /// When smoothing is not in use, the raw value is only curve-mapped and returned, so stale
        /// smoother output is never shown.
        /// </summary>
        private int GetSmoothedVUValue(int value, bool adjustValue)
        {
            bool isCurrentlyUsingSmoothing = useSmoothing && GSV("VU_Selected_Display") == "Full";

            // Don't push new input, as the data might be old due to the VU item being deselected for a while.
            // The calculated value should then just be returned without any adjustments.
            if (!isCurrentlyUsingSmoothing)
            {
                if (adjustValue)
                    value = GetAdjustedVU(value);

                return value;
            }

            PushVUInputIfChanged(value, adjustValue);
            
            return vuSmooth.GetValue();
        }

        private int GetCurrentDisplayedVUValue(int value, bool adjustValue)
        {
            bool isCurrentlyUsingSmoothing = useSmoothing && GSV("VU_Selected_Display") == "Full";

            if (!isCurrentlyUsingSmoothing)
            {
                if (adjustValue)
                    value = GetAdjustedVU(value);

                return value;
            }

            PushVUInputIfChanged(value, adjustValue);

            return vuSmooth.GetValue();
        }

        /// <summary>
        /// True only while the smoother is still moving towards its target. A warning stops the
        /// continuous refresh so the popup is not redrawn over.
        /// </summary>
        internal bool NeedsContinuousRefresh()
        {
            if (warningActive)
                return false;

            if (!useSmoothing)
                return false;

            if (GSV("VU_Selected_Display") != "Full")
                return false;

            return vuSmooth.IsInTransition;
        }

        /// <summary>
        /// Runs on a thread-pool thread. The display object is captured under the lock, but
        /// ShowValue is called after the lock is released, so rendering never runs while
        /// peakHoldLock is held.
        /// </summary>
        private void PeakHoldTimerElapsed(object state)
        {
            DisplayController.Dial.Dial_DisplayObject vuObject = null;
            bool shouldRefresh = false;

            lock (peakHoldLock)
            {
                if (!peakHoldEnabled)
                    return;

                peakHoldLastPercent = GetCurrentVUPercentForPeakHold();

                if (peakHoldTimerArmed)
                {
                    // The end of the hold time. If the live level has dropped below the marker,
                    // the release starts and the timer is switched to a periodic 33 ms tick, about
                    // 4 percentage points per tick at 120 %/s. Otherwise the marker simply settles
                    // on the live level.
                    peakHoldTimerArmed = false;

                    if (peakHoldDisplayPercent > peakHoldLastPercent)
                    {
                        peakHoldReleaseActive = true;
                        peakHoldReleaseUpdatedAtUtc = DateTime.UtcNow;
                        peakHoldTimer?.Change(PeakHoldReleaseTickMs, PeakHoldReleaseTickMs);
                        shouldRefresh = true;
                    }
                    else
                    {
                        peakHoldDisplayPercent = peakHoldLastPercent;
                        peakHoldMaxPercent = peakHoldLastPercent;
                        peakHoldReleaseActive = false;
                        peakHoldTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }
                else if (peakHoldReleaseActive)
                {
                    peakHoldLastPercent = GetCurrentVUPercentForPeakHold();

                    DateTime now = DateTime.UtcNow;
                    if (peakHoldReleaseUpdatedAtUtc == DateTime.MinValue)
                    {
                        peakHoldReleaseUpdatedAtUtc = now;
                    }

                    double elapsedSeconds = Math.Max(0d, (now - peakHoldReleaseUpdatedAtUtc).TotalSeconds);
                    peakHoldReleaseUpdatedAtUtc = now;

                    float releaseDelta = (float)(PeakHoldReleasePercentPerSecond * elapsedSeconds);
                    peakHoldDisplayPercent = Math.Max(peakHoldLastPercent, peakHoldDisplayPercent - releaseDelta);

                    // When the release reaches the live level, a new hold starts at that level for
                    // the configured time rather than stopping outright.
                    if (peakHoldDisplayPercent <= peakHoldLastPercent)
                    {
                        peakHoldDisplayPercent = peakHoldLastPercent;
                        peakHoldMaxPercent = peakHoldLastPercent;
                        peakHoldReleaseActive = false;

                        if (peakHoldTimeMs > 0)
                        {
                            peakHoldTimerArmed = true;
                            peakHoldReleaseUpdatedAtUtc = DateTime.UtcNow;
                            peakHoldTimer?.Change(peakHoldTimeMs, Timeout.Infinite);
                        }
                        else
                        {
                            peakHoldTimerArmed = false;
                            peakHoldTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                        }
                    }

                    shouldRefresh = true;
                }

                // A refresh is only requested while a VU object is on screen. During a warning the
                // popup is current, so no refresh happens.
                if (displayObject is DisplayController.Dial.Dial_VU)
                    vuObject = displayObject;
            }

            try
            {
                if (shouldRefresh && vuObject != null)
                    ShowValue(true, null, false, false, vuObject);
            }
            catch { }
        }

       

        private string GetSelectedVUScale()
        {
            return GSV("VU_Selected_Display") == "Int" ? GSV("VU_Selected_Scale_Int") : GSV("VU_Selected_Scale");
        }

        /// <summary>
        /// MCU meter values run 0..12 and skip both smoothing and peak hold, so their peak value
        /// equals the percent. MIDI values are smoothed, turned into a percent over 127 (64 gives
        /// 50 %) and then passed through peak hold.
        /// </summary>
        private DisplayController.Dial.Dial_VUStateItem GetVUState(int? ticks, DisplayController.Dial.Dial_VUConfigurationItem vuConfig)
        {
            DisplayController.Dial.Dial_VUStateItem state = new DisplayController.Dial.Dial_VUStateItem();
            if(isMCU)
            {
                state.Value = GetMCUValue(RotateCommand);
                state.Percent=(100 * state.Value) / 12;
                state.PeakHoldValue = state.Percent;

            }
            else
            {
                state.Value = DialConnectionController.GetValue(GSV("VU_Selected_Command_Type"), GSV("VU_CC_Number"), Tools.GetPort(GSV("selectedMidiInPort")), GSV("VU_CC_Channel"));
                state.Value = GetSmoothedVUValue(state.Value, true);
                if (MyLogger.ShouldILog)
                {
                    MyLogger.Log(TracingLevel.DEBUG, $"Dial_Common:GetVUState [{connection?.ContextId} value={state.Value}]");
                }

                state.Percent = (100 * state.Value) / 127;

                state.PeakHoldValue = ApplyPeakHoldPercent(state.Percent, vuConfig);

                // While the dial is being turned, the selected "WhileRotate" mode decides whether
                // a bar or text overlay shows the Rotate value. When pressed it shows the RotateWP
                // value instead. The CC number is left empty for PC, which has none.
                if (isRotated)
                {
                    switch (GSV("VU_Selected_WhileRotate"))
                    {
                        case "switch":
                        case "stay":
                            break;
                        case "bar":
                            state.ShowBar = true;
                            break;
                        case "text":
                            state.ShowValue = true;
                            break;
                    }
                    if (isPressed)
                        state.RotateValue = DialConnectionController.GetValue(GSV("RotateWP_Selected_Command_Type"), GSV("RotateWP_CC_Number"), Tools.GetPort(GSV("selectedMidiInPort")), GSV("RotateWP_CC_Channel"));
                    else
                        state.RotateValue = DialConnectionController.GetValue(GSV("Rotate_Selected_Command_Type"), (GSV("Rotate_Selected_Command_Type") == "PC" ? "" : GSV("Rotate_CC_Number")), Tools.GetPort(GSV("selectedMidiInPort")), GSV("Rotate_CC_Channel"));
                }
            }


            return state;
        }

        /// <summary>
        /// Smoothing counts as enabled only with a positive duration. The idle time before decay is
        /// half the duration, capped at 120 ms. For example, 100 ms gives 50 ms and 400 ms gives
        /// 120 ms.
        /// </summary>
        public void SetSmoothing(bool enabled, int ms)
        {
            useSmoothing = enabled && ms > 0;
            vuSmooth.SetDuration(TimeSpan.FromMilliseconds(Math.Max(0, ms)));
            vuSmooth.SetIdleBeforeDecay(
                TimeSpan.FromMilliseconds(
                    Math.Max(0, Math.Min(120, ms / 2))
                )
            );
        }

        /// <summary>
        /// Opdatera VU-värdet givet ett nytt MIDI-value.
        /// </summary>
        public double UpdateVu(int midiValue, double deltaTimeSeconds)
        {
            
            // Konvertera MIDI → normaliserad amplitud (0–1)
            double amp = midiValue / 127.0;
            

            // Noise floor
            if (amp < noiseFloor)
                amp = 0.0;

            // Välj attack om vi ska upp, annars release
            double tau = (amp > vu) ? attackTau : releaseTau;
            // Beräkna smoothingkoefficient
            double alpha = 1.0 - Math.Exp(-deltaTimeSeconds / tau);
            
            // Exponentiell rörelse mot amp
            vu += (amp - vu) * alpha;

            // Values below the noise floor are clamped to 0 so the needle fully settles instead of
            // creeping towards 0 without end.
            if (vu < noiseFloor)
                vu = 0.0;

            // Maps the 0..1 level onto a -20..+3 dB span. For example, 0 gives -20, 1 gives +3 and
            // 0.5 gives -8.5.
            double dB = vu * 23.0 - 20.0;   // −20 = 0, +3 = 100
            
            return dB;
        }

        /// <summary>
        /// The first call sees lastVUTime as DateTime.MinValue, which produces a huge elapsed time.
        /// The smoothing factor then becomes 1 and the meter jumps straight to the input.
        /// </summary>
        public int UpdatePercent(int midiValue)
        {
            double dt = (DateTime.Now - lastVUTime).TotalSeconds;
            lastVUTime = DateTime.Now;

            double dB = UpdateVu(midiValue, dt);

            // Reverses the dB span back to 0..100. For example, -8.5 dB gives 50 % and +3 dB gives
            // 100 %.
            double percent = (dB + 20.0) / 23.0 * 100.0;

            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;

            return Convert.ToInt32(percent);
        }

        private int GetVUPercent(int midiValue)
        {
            dbCurve vuCurve = dbCurveController.GetCurve(GSV("VU_Selected_Scale_Int"), true);
            if (vuCurve != null)
            {
                // NRPN and PB values are 14-bit, so dividing by 128 brings them down to 0..127
                // before the curve lookup. For example, 8192 gives 64.
                var result_vu = vuCurve.GetVUValue(Tools.LimitTo127Range(IsHighRange(GSV("VU_Selected_Command_Type")) ? midiValue / 128 : midiValue));
                if (result_vu != null)
                    return Convert.ToInt32(result_vu);
            }
            
            // Fallback when no curve is found, or the curve returns no value: a linear percent of
            // the 0..127 value, such as 64 giving 50.
            return Convert.ToInt32((100f * (IsHighRange(GSV("VU_Selected_Command_Type")) ? midiValue / 128 : midiValue))/127);
        }

        private int GetAdjustedVU(int midiValue)
        {
            return VUCurveFileController.Map(GSV("VU_Selected_Scale"), midiValue);
        }

        private bool IsHighRange(string commandType)
        {
            return commandType == "NRPN" || commandType == "PB";
        }

        

        private DisplayController.Dial.Dial_VPotConfigurationItem GetVPotConfiguration(DialValueSnapshot snapshot, bool useRotateWPValue)
        {
            DisplayController.Dial.Dial_VPotConfigurationItem vpotItem = new DisplayController.Dial.Dial_VPotConfigurationItem();

            DisplayController.Data.VPotItem displayItem = VPotFileController.GetItem(GSV("Rotate_Knob_Selected_Type"))?.Clone();
            if (displayItem != null)
            {
                vpotItem.IsFullVPot = !GBV("Rotate_Knob_Display_Half");
                vpotItem.BackgroundImage_Dial = displayItem.BackgroundImage_Dial;
                vpotItem.RotaryImage = displayItem.RotaryImage;
                vpotItem.RingImage = displayItem.RingImage;

                vpotItem.PotType = useRotateWPValue ? snapshot.RotateWPPotType : snapshot.RotatePotType;
                vpotItem.FixedImageCCW = displayItem.FixedImageCCW;
                vpotItem.FixedImageCW = displayItem.FixedImageCW;
                vpotItem.LeftIcon_Show = IsSectionActive("Tap_Left") && GBV("Tap_Left_ShowStateIcon");
                vpotItem.LeftIcon_OnPath = GSV("Tap_Left_OnIconPath");
                vpotItem.LeftIcon_OffPath = GSV("Tap_Left_OffIconPath");
                vpotItem.RightIcon_Show = IsSectionActive("Tap_Right") && GBV("Tap_Right_ShowStateIcon");
                vpotItem.RightIcon_OnPath = GSV("Tap_Right_OnIconPath");
                vpotItem.RightIcon_OffPath = GSV("Tap_Right_OffIconPath");
                vpotItem.ValueColor = GSV("Rotate_Value_Color");
                vpotItem.TitleColor = GSV("Rotate_Title_Color");
                vpotItem.MinWidth = displayItem.MinWidth;

                vpotItem.MaxAngle = displayItem.MaxAngle;
                // A half knob never sweeps more than 90°. An endless knob always uses 180° so the
                // position can wrap all the way round.
                if (vpotItem.IsHalfVPot)
                    vpotItem.MaxAngle = Math.Min(displayItem.MaxAngle, 90);
                else if (useRotateWPValue ? snapshot.RotateWPIsEndless : snapshot.RotateIsEndless)
                    vpotItem.MaxAngle = 180;
            }
            return vpotItem;
        }

        internal void ResetLayoutLoadedFlag()
        {
            resetLayout = true;
        }

        private DisplayController.Dial.Dial_VUConfigurationItem GetVUConfiguration()
        {
            DisplayController.Data.VUItem vu_dial = VUFileController.GetItem(GSV("VU_Selected_Design"));

            DisplayController.Dial.Dial_VUConfigurationItem vuItem = new DisplayController.Dial.Dial_VUConfigurationItem()
            {
                LeftIcon_Show = IsSectionActive("Tap_Left") && GBV("Tap_Left_ShowStateIcon"),
                LeftIcon_OnPath = GSV("Tap_Left_OnIconPath"),
                LeftIcon_OffPath = GSV("Tap_Left_OffIconPath"),
                RightIcon_Show = IsSectionActive("Tap_Right") && GBV("Tap_Right_ShowStateIcon"),
                RightIcon_OnPath = GSV("Tap_Right_OnIconPath"),
                RightIcon_OffPath = GSV("Tap_Right_OffIconPath"),

                BackgroundImage = vu_dial?.BackgroundImage,
                NeedleImage = vu_dial?.NeedleImage,
                ForgroundImage = vu_dial?.ForgroundImage,
                NeedleShadow = vu_dial?.NeedleShadow,
                MinAngle = vu_dial?.MinAngle ?? -30,
                MaxAngle = vu_dial?.MaxAngle ?? 30,
                PivotX = vu_dial != null ? vu_dial.Needle_Pivotpoint.X : 100,
                PivotY = vu_dial != null ? vu_dial.Needle_Pivotpoint.Y : 100,
                IsBuiltIn = vu_dial?.IsBuiltIn ?? false,
                TextFont = vu_dial?.TextFont ?? "Verdana",
                TextColor = vu_dial?.TextColor ?? "ffffff",
                TextSize = vu_dial?.TextSize ?? 12,
                Texts = vu_dial != null ? vu_dial.Texts.ToList() : null,

                PeakHoldImage = vu_dial?.PeakHoldImage,
                PeakHoldTime = Tools.GetInt(GSV("VU_PeakHoldTime")),
                ShowPeakHold = GBV("VU_PeakHold"),
                ShowFrame = GBV("VU_ShowFrame"),
            };
            
            return vuItem;
        }

        /// <summary>
        /// Layout file for the current Rotate setup. A custom layout wins over the built-in ones.
        /// When Rotate is inactive, only a RotateWP bar gets a layout, and every other case returns
        /// an empty string.
        /// </summary>
        internal string GetLayout()
        {
            if (IsSectionActive("Rotate"))
            {
                if(GBV("CustomLayout_Use"))
                {
                    return GSV("CustomLayout_Fullpath");
                }
                else if(IsFader("Rotate"))
                {
                    return System.IO.Path.Combine(Tools.PluginPath, "Layouts", "ts_fader.json");
                }
                else if (IsBar("Rotate"))
                {
                    return System.IO.Path.Combine(Tools.PluginPath, "Layouts", "ts_bar.json");
                }
                else if (IsVPot("Rotate"))
                {
                    return System.IO.Path.Combine(Tools.PluginPath, "Layouts", "ts_vpot.json");
                }
            }
            else if (IsSectionActive("RotateWP"))
            {
                if (IsBar("RotateWP"))
                {
                    return System.IO.Path.Combine(Tools.PluginPath, "Layouts", "ts_bar.json");
                }
            }
            return string.Empty;
        }
       

        private DisplayController.Dial.Dial_VPotConfigurationItem GetVPotConfiguration()
        {
            DisplayController.Dial.Dial_VPotConfigurationItem vpotItem = new DisplayController.Dial.Dial_VPotConfigurationItem();
            
            DisplayController.Data.VPotItem displayItem = VPotFileController.GetItem(GSV("Rotate_Knob_Selected_Type"))?.Clone();
            if (displayItem != null)
            {
                vpotItem.IsFullVPot = !GBV("Rotate_Knob_Display_Half");
                vpotItem.BackgroundImage_Dial = displayItem.BackgroundImage_Dial;
                vpotItem.RotaryImage = displayItem.RotaryImage;
                vpotItem.RingImage = displayItem.RingImage;

                vpotItem.PotType = GetPotType();
                vpotItem.FixedImageCCW = displayItem.FixedImageCCW;
                vpotItem.FixedImageCW = displayItem.FixedImageCW;
                vpotItem.LeftIcon_Show = IsSectionActive("Tap_Left") && GBV("Tap_Left_ShowStateIcon");
                vpotItem.LeftIcon_OnPath = GSV("Tap_Left_OnIconPath");
                vpotItem.LeftIcon_OffPath=GSV("Tap_Left_OffIconPath");
                vpotItem.RightIcon_Show = IsSectionActive("Tap_Right") && GBV("Tap_Right_ShowStateIcon");
                vpotItem.RightIcon_OnPath = GSV("Tap_Right_OnIconPath");
                vpotItem.RightIcon_OffPath = GSV("Tap_Right_OffIconPath");
                vpotItem.ValueColor = GSV("Rotate_Value_Color");
                vpotItem.TitleColor = GSV("Rotate_Title_Color");
                vpotItem.MinWidth = displayItem.MinWidth;
                
                vpotItem.MaxAngle = displayItem.MaxAngle;
                if (vpotItem.IsHalfVPot)
                    vpotItem.MaxAngle = Math.Min(displayItem.MaxAngle, 90);
                else if (IsEndless())
                    vpotItem.MaxAngle = 180;
            }
            return vpotItem;
        }

        private DisplayController.Data.VPotItem.eType GetPotType()
        {
            if (IsEndless())
                return DisplayController.Data.VPotItem.eType.Pos;

            if (isMCU)
            {
                // On MCU the ring mode reported by the host decides the pot type. Any unknown mode
                // is shown as volume.
                MCUVPot vpot = RotateCommand.IsForSelectedTrack ? selectedMCUConnection.Get_Vpot(RotateCommand.VpotNr) : mcuConnection.Get_Vpot(RotateCommand.VpotNr);

                return vpot.LedRingMode switch
                {
                    MCUVPot.eMode.Pan => DisplayController.Data.VPotItem.eType.Pan,
                    MCUVPot.eMode.Position => DisplayController.Data.VPotItem.eType.Pos,
                    MCUVPot.eMode.Volume => DisplayController.Data.VPotItem.eType.Vol,
                    MCUVPot.eMode.Spread => DisplayController.Data.VPotItem.eType.Spread,
                    _ => DisplayController.Data.VPotItem.eType.Vol
                };
            }

            return GSV("Rotate_Knob_Selected_Span") switch
            {
                "Pan" => DisplayController.Data.VPotItem.eType.Pan,
                "Pos" => DisplayController.Data.VPotItem.eType.Pos,
                "Vol" => DisplayController.Data.VPotItem.eType.Vol,
                "Spread" => DisplayController.Data.VPotItem.eType.Spread,
                _ => DisplayController.Data.VPotItem.eType.None
            };
        }

        private DisplayController.Dial.Dial_BarConfigurationItem GetBarConfiguration()
        {
            DisplayController.Dial.Dial_BarConfigurationItem barItem = new DisplayController.Dial.Dial_BarConfigurationItem()
            {
                LeftIcon_Show = IsSectionActive("Tap_Left") && GBV("Tap_Left_ShowStateIcon"),
                LeftIcon_OnPath = GSV("Tap_Left_OnIconPath"),
                LeftIcon_OffPath = GSV("Tap_Left_OffIconPath"),
                RightIcon_Show = IsSectionActive("Tap_Right") && GBV("Tap_Right_ShowStateIcon"),
                RightIcon_OnPath = GSV("Tap_Right_OnIconPath"),
                RightIcon_OffPath = GSV("Tap_Right_OffIconPath"),
                ValueColor = GSV("Rotate_Value_Color"),
                TitleColor = GSV("Rotate_Title_Color"),
            };
            return barItem;
        }

        private DisplayController.Dial.Dial_FaderConfigurationItem GetFaderConfiguration()
        {
            DisplayController.Dial.Dial_FaderConfigurationItem faderItem = new DisplayController.Dial.Dial_FaderConfigurationItem();
            DisplayController.Data.FaderItem displayItem = FaderV2.FaderFileController.GetItem(GSV("Rotate_Fader_Selected_Type"))?.Clone();
            if (displayItem != null)
            {
                
                faderItem.BackgroundImage_Dial = displayItem.BackgroundImage_Dial;
                faderItem.BackgroundImage_Dial_Muted = displayItem.BackgroundImage_Dial_Muted;
                faderItem.HandleImage_Dial = displayItem.HandleImage_Dial;
                faderItem.HandleShadow_Dial = displayItem.HandleShadow_Dial;
                faderItem.HandleBarImage_Dial = displayItem.HandleBarImage_Dial;
                faderItem.HandleImageVisualCenter = displayItem.HandleImageVisualCenter;
                faderItem.HandleImage_Dial_Muted = displayItem.HandleImage_Dial_Muted;
                faderItem.VUImage_Dial = displayItem.VUImage_Dial;
                faderItem.VUImage_DialFront = displayItem.VUImage_DialFront;
                faderItem.Usage_Button = displayItem.Usage_Button;
                faderItem.Usage_DialHorizontal = displayItem.Usage_DialHorizontal;
                faderItem.Usage_DialVertical = displayItem.Usage_DialVertical;

                faderItem.Usage_DialVU = displayItem.Usage_DialVU;
                

                faderItem.LeftIcon_Show = IsSectionActive("Tap_Left") && GBV("Tap_Left_ShowStateIcon");
                faderItem.LeftIcon_OnPath = GSV("Tap_Left_OnIconPath");
                faderItem.LeftIcon_OffPath = GSV("Tap_Left_OffIconPath");
                faderItem.RightIcon_Show = IsSectionActive("Tap_Right") && GBV("Tap_Right_ShowStateIcon");
                faderItem.RightIcon_OnPath = GSV("Tap_Right_OnIconPath");
                faderItem.RightIcon_OffPath = GSV("Tap_Right_OffIconPath");
                faderItem.ValueColor = GSV("Rotate_Value_Color");
                faderItem.TitleColor = GSV("Rotate_Title_Color");
                faderItem.TitleBackgroundColor = GSV("Rotate_Title_Background");

                if(isMCU)
                {
                    faderItem.Fader_MuteState_Background = GBV("Rotate_Mute_Background");
                    faderItem.Fader_MuteState_Color = ImageCacheController2.ImageController.GetColorFromRGBA(GSV("Rotate_Mute_Color"));
                    faderItem.Fader_MuteState_Colorize = GBV("Rotate_Mute_Colorize");
                    faderItem.Fader_MuteState_Handle = GBV("Rotate_Mute_Handle");
                    faderItem.Fader_MuteState_Show = GBV("Rotate_MuteStateDisplay");
                }
            }
            return faderItem;
        }

        /// <summary>
        /// MCU switches report 127 for on and 0 for off, so only 127 counts as on. For MIDI, PC, CP
        /// and PB have no controller number, so the CC_Number field holds the on value and an exact
        /// match is required.
        /// </summary>
        private bool GetIconState(string prefix)
        {
            string commandType;
            int value=0;
            int onValue;
            if (isMCU)
            {
                value = GetMCUValue(prefix switch
                {
                    "Press" => PressCommand,
                    "Tap_Left" => TapLeftCommand,
                    "Tap_Right" => TapRightCommand,
                    _ => null
                });
                
                return (value == 127);
            }
            else
            {
                commandType = ChannelCommands.Contains(GSV($"{prefix}_Selected_Command_Type")) ? string.Empty : GSV($"{prefix}_CC_Number");
                value = DialConnectionController.GetValue(GSV($"{prefix}_Selected_Command_Type"), commandType, Tools.GetPort(GSV("selectedMidiInPort")), GSV($"{prefix}_CC_Channel"));
                onValue = GetOnValue(prefix);
                // With AllAboveIsOn, any value at or above the on value lights the icon. For
                // example, an on value of 64 counts 100 as on.
                return GetAllAboveIsOn(prefix) ? value >= onValue : value == onValue;
            }
        }

        private bool GetAllAboveIsOn(string prefix)
        {
            if (ChannelCommands.Contains(GSV($"{prefix}_Selected_Command_Type")))
                return false;

            return GBV($"{prefix}_AllAboveIsOn");
        }

        private int GetOnValue(string prefix)
        {
            if (ChannelCommands.Contains(GSV($"{prefix}_Selected_Command_Type")))
                return Tools.GetInt(GSV($"{prefix}_CC_Number"));

            return Tools.GetInt(GSV($"{prefix}_onValue"));
        }

        

        /// <summary>
        /// The meter is drawn inside the fader only for MCU channel-strip faders on Ch.1..8 or
        /// Ch.Selected. The master strip is excluded.
        /// </summary>
        private bool IsShowingVU()
        {
            if (!isMCU)
                return false;

            if (RotateCommand?.IsFader != true)
                return false;

            if(IsChannelButNotMaster("Rotate"))
                return GBV("Rotate_VUMeterDisplay");
            return false;

        }

        private string GetSelectedText(string commandType)
        {
            if (isMCU)
            {
                if (commandType == "Rotate")
                {
                    // Pair commands and the scrub wheel have no value worth printing, so their
                    // text is always empty.
                    if (RotateCommand?.ButtonType == MCUButtonCommand.eButtonType.Pair || RotateCommand?.ID == "TRA.ScrubWheel")
                        return string.Empty;
                }
                else
                {
                    if (RotateWPCommand?.ButtonType == MCUButtonCommand.eButtonType.Pair || RotateWPCommand?.ID == "TRA.ScrubWheel")
                        return string.Empty;
                }
            }
            
            return GSV($"{commandType}_Selected_Text");
        }

        private int GetMCUValue(MCUButtonCommand command)
        {
            if (command == null)
                return 0;
            // Commands for the selected track always read strip 0 of the selected-channel
            // connection rather than their own strip number. Switches still use their own switch
            // number.
            if (command.IsForSelectedTrack)
            {
                if (command.IsFader)
                {
                    MCUFader fader = selectedMCUConnection.Get_Fader(0);
                    return fader?.Value ?? 0;
                }
                else if (command.IsVpot)
                {
                    MCUVPot vpot = selectedMCUConnection.Get_Vpot(0);
                    return vpot?.Position ?? 0;
                }
                else if (command.IsSwitch)
                {
                    MCUSwitch _switch = selectedMCUConnection.Get_Switch(command.SwitchNr);
                    return _switch?.IsOn == true ? 127 : 0;
                }
                return 0;
            }
            else
            {
                if (command.IsFader)
                {
                    MCUFader fader = mcuConnection.Get_Fader(command.FaderNr);
                    return fader?.Value ?? 0;
                }
                else if (command.IsVpot)
                {
                    MCUVPot vpot = mcuConnection.Get_Vpot(command.VpotNr);
                    return vpot?.Position ?? 0;
                }
                else if (command.IsSwitch)
                {
                    MCUSwitch _switch = mcuConnection.Get_Switch(command.SwitchNr);
                    return _switch?.IsOn == true ? 127 : 0;
                }
                return 0;
            }

        }

        internal bool IsShowingFullFaderValue()
        {
            // A Rotate maximum above 127 means the full 14-bit value is shown rather than the
            // 0..127 one. A non-numeric maximum counts as 0..127.
            if (int.TryParse(GSV("Rotate_CC_Max"), out int max_rotate))
            {
                 return max_rotate > 127;
            }
            return false;
        }

        private string GetRotateWPDisplayType()
        {
            string displayType = GSV("RotateWP_Selected_Display");
            return displayType == RotateWPCommandUseRotate ? GSV("Rotate_Selected_Display_Type") : displayType;
        }

        /// <summary>
        /// Gathers every value that one render needs, read once from settings and the connections.
        /// Rendering then works from a consistent set of values.
        /// </summary>
        private DialValueSnapshot BuildDialValueSnapshot(int? ticks)
        {
            bool isRotateActive = IsSectionActive("Rotate");
            bool isRotateWPActive = IsSectionActive("RotateWP");
            bool rotateWPUseRotateDisplay = isRotateWPActive && GSV("RotateWP_Selected_Display") == RotateWPDisplayUseRotate;
            bool rotateWPUseRotateCommand = isRotateWPActive && GSV("RotateWP_Selected_Command_Type") == RotateWPCommandUseRotate;
            // On MCU, a paired selected-track command on RotateWP changes the selected channel
            // rather than a value. The RotateWP bars are hidden for it, and it is never treated as
            // endless.
            bool isSelectedChannelChange = isMCU && isRotateWPActive && isRotated && RotateWPCommand?.IsPair == true && RotateWPCommand?.IsForSelectedTrack == true;

            int rotateRawValue;
            if (isMCU)
                rotateRawValue = GetMCUValue(RotateCommand);
            else
                rotateRawValue = DialConnectionController.GetValue(GSV("Rotate_Selected_Command_Type"), GSV("Rotate_CC_Number"), Tools.GetPort(GSV("selectedMidiInPort")), GSV("Rotate_CC_Channel"));

            DialValueData rotateValueData = new DialValueData(
                RotateCommand,
                isMCU,
                rotateRawValue,
                Tools.GetInt(GSV("Rotate_CC_Min")),
                Tools.GetInt(GSV("Rotate_CC_Max")));

            int rotateDisplayValue = rotateRawValue;
            bool rotateIsEndless = IsEndless(false);
            string rotateStepType = GSV("Rotate_SelectedStepType");

            int rotateWPDisplayValue = rotateRawValue;
            DialValueData rotateWPDisplayData = rotateValueData;
            bool rotateWPIsEndless = rotateIsEndless;
            string rotateWPStepType = rotateStepType;

            // The RotateWP values are read separately unless RotateWP reuses the Rotate command
            // while Rotate is active. With Rotate inactive, "Same" has nothing to copy, so it is
            // read as "vol".
            if (!rotateWPUseRotateCommand || !isRotateActive)
            {
                string rotateWPCommandType = GSV("RotateWP_Selected_Command_Type");
                if (!isRotateActive && rotateWPCommandType == "Same")
                    rotateWPCommandType = "vol";

                rotateWPStepType = GSV("RotateWP_SelectedStepType");

                int rawRotateWPValue;
                if (isMCU)
                    rawRotateWPValue = GetMCUValue(RotateWPCommand);
                else
                    rawRotateWPValue = DialConnectionController.GetValue(rotateWPCommandType, GSV("RotateWP_CC_Number"), Tools.GetPort(GSV("selectedMidiInPort")), GSV("RotateWP_CC_Channel"));

                rotateWPDisplayValue = rawRotateWPValue;
                rotateWPDisplayData = new DialValueData(
                    RotateWPCommand,
                    isMCU,
                    rotateWPDisplayValue,
                    Tools.GetInt(GSV("RotateWP_CC_Min")),
                    Tools.GetInt(GSV("RotateWP_CC_Max")));

                rotateWPIsEndless = IsEndless(true);
            }

            int adjustedRotateDisplayValue = rotateWPDisplayValue;
            // With Rotate inactive, the RotateWP values stand in for the Rotate values, so a dial
            // that has only RotateWP configured still shows something.
            if (!isRotateActive)
            {
                rotateRawValue = rotateWPDisplayValue;
                rotateValueData = rotateWPDisplayData;
                rotateDisplayValue = adjustedRotateDisplayValue;
            }

            // Endless dials have no absolute value from the host. The shown position is tracked
            // locally from the ticks, and the percent is taken over 0..127.
            if (rotateIsEndless && !isPressed)
            {
                rotateDisplayValue = GetEndlessDisplayValue(false, ticks, rotateStepType);
                rotateValueData = new DialValueData(null, isMCU, rotateDisplayValue, 0, 127);
            }

            if (rotateWPIsEndless && isPressed)
            {
                // When RotateWP reuses the Rotate command, turning while pressed moves the shared
                // Rotate position, so both views show the same value.
                if (rotateWPUseRotateCommand)
                {
                    rotateDisplayValue = GetEndlessDisplayValue(false, ticks, rotateStepType);
                    rotateValueData = new DialValueData(null, isMCU, rotateDisplayValue, 0, 127);
                    adjustedRotateDisplayValue = rotateDisplayValue;
                    rotateWPDisplayData = rotateValueData;
                }
                else
                {
                    adjustedRotateDisplayValue = GetEndlessDisplayValue(true, ticks, rotateWPStepType);
                    rotateWPDisplayData = new DialValueData(null, isMCU, adjustedRotateDisplayValue, 0, 127);
                }
            }

            string rotateDisplayText = GetDisplayValue(rotateValueData, GetSelectedText("Rotate"), Rotate_TranslationFile);
            string rotateWPDisplayText = rotateWPUseRotateCommand ? rotateDisplayText : GetDisplayValue(rotateWPDisplayData, GetSelectedText("RotateWP"), RotateWP_TranslationFile);

            bool leftIconStateIsOn = false;
            if (IsSectionActive("Tap_Left") && GBV("Tap_Left_ShowStateIcon"))
            {
                // A tap set to "Same" reads its icon state from the Press command instead of its
                // own.
                string tapLeftCommandSection = IsSectionUsingPress("Tap_Left") ? "Press" : "Tap_Left";
                leftIconStateIsOn = GetIconState(tapLeftCommandSection);
            }

            bool rightIconStateIsOn = false;
            if (IsSectionActive("Tap_Right") && GBV("Tap_Right_ShowStateIcon"))
            {
                string tapRightCommandSection = IsSectionUsingPress("Tap_Right") ? "Press" : "Tap_Right";
                rightIconStateIsOn = GetIconState(tapRightCommandSection);
            }

            bool hasVUPercent = false;
            int vuPercent = 0;
            bool hasMuteState = false;
            bool isMuted = false;
            bool hasIntVUValue = false;
            int intVUValue = 0;

            if (isMCU)
            {
                if (IsShowingVU())
                {
                    MCUVU vu = RotateCommand.IsForSelectedTrack ? selectedMCUConnection.Get_VU(RotateCommand.Track) : mcuConnection.Get_VU(RotateCommand.Track);
                    // A muted MCU track always shows an empty meter, whatever level the host still
                    // reports.
                    vuPercent = vu?.IsMuted == true ? 0 : ((100 * (vu?.VUValue ?? 0)) / 12);
                    hasVUPercent = true;
                }

                if (RotateCommand != null)
                {
                    isMuted = RotateCommand.IsForSelectedTrack ? selectedMCUConnection.GetState_Mute(0) : mcuConnection.GetState_Mute(RotateCommand.Track);
                    hasMuteState = true;
                }
            }
            else if (GSV("VU_Selected_Display") == "Int")
            {
                int rawVuValue = DialConnectionController.GetValue(GSV("VU_Selected_Command_Type"), GSV("VU_CC_Number"), Tools.GetPort(GSV("selectedMidiInPort")), GSV("VU_CC_Channel"));
                // Int mode reads the raw value without the curve mapping, because GetVUPercent
                // applies its own curve.
                rawVuValue = GetSmoothedVUValue(rawVuValue, false);
                vuPercent = GetVUPercent(rawVuValue);
                hasVUPercent = true;
                hasIntVUValue = true;
                intVUValue = rawVuValue;
            }

            return new DialValueSnapshot(
                isPressed,
                isRotateWPActive,
                rotateWPUseRotateDisplay,
                rotateWPUseRotateCommand,
                isSelectedChannelChange,
                rotateDisplayValue,
                adjustedRotateDisplayValue,
                rotateValueData,
                rotateWPDisplayData,
                rotateDisplayText,
                rotateWPDisplayText,
                rotateIsEndless,
                rotateWPIsEndless,
                ResolvePotType(false, rotateIsEndless),
                ResolvePotType(true, rotateWPIsEndless),
                GetBarTitleText(),
                leftIconStateIsOn,
                rightIconStateIsOn,
                hasVUPercent,
                vuPercent,
                hasMuteState,
                isMuted,
                hasIntVUValue,
                intVUValue);
        }

        private DisplayController.Dial.Dial_BarStateItem CreateBarState(DialValueSnapshot snapshot, DialRenderPlan plan)
        {
            string rotateWPDisplayType = GSV("RotateWP_Selected_Display");
            // The RotateWP view counts as active only while the dial is both pressed and being
            // turned. Pressing alone still shows the Rotate values.
            bool isWPActive = snapshot.IsWPActive && isPressed && isRotated;
            bool isRotateActive = IsSectionActive("Rotate");

            // A RotateWP sub-bar is shown for the vol and pan displays. With Rotate inactive,
            // "Same" shows one too, drawn as a volume bar.
            bool showRotateWPBar = snapshot.IsWPActive && (
                rotateWPDisplayType == "vol" ||
                rotateWPDisplayType == "pan" ||
                (!isRotateActive && rotateWPDisplayType == RotateWPDisplayUseRotate));

            DisplayController.Dial.Dial_BarStateItem stateItem = new DisplayController.Dial.Dial_BarStateItem()
            {
                Value = (isWPActive || !isRotateActive) ? snapshot.RotateWPDisplayValue : snapshot.RotateDisplayValue,
                ValueText = (isWPActive || !isRotateActive) ? snapshot.RotateWPDisplayText : snapshot.RotateDisplayText,
                MainBarPercent = (isWPActive && snapshot.RotateWPUseRotateDisplay) ? snapshot.RotateWPDisplayData.RealPercent : snapshot.RotateDisplayData.RealPercent,
                MainBar_Show = isRotateActive && plan.DisplayType == "horizontal",
                MainPanBar_Show = isRotateActive && plan.DisplayType == "pan",
                VolBar_Show = showRotateWPBar && (rotateWPDisplayType == "vol" || rotateWPDisplayType == RotateWPDisplayUseRotate),
                PanBar_Show = showRotateWPBar && rotateWPDisplayType == "pan",
                title = snapshot.BarTitle,
                LeftIcon_StateIsOn = snapshot.LeftIconStateIsOn,
                RightIcon_StateIsOn = snapshot.RightIconStateIsOn,
            };

            if (showRotateWPBar)
            {
                stateItem.SubBarPercent = snapshot.RotateWPDisplayData.RealPercent;
                if (isWPActive)
                    stateItem.ValueText = snapshot.RotateWPDisplayText;
            }

            return stateItem;
        }

        private DisplayController.Dial.Dial_VPotStateItem CreateVPotState(DialValueSnapshot snapshot, DialRenderPlan plan)
        {
            string rotateWPDisplayType = GSV("RotateWP_Selected_Display");
            bool isWPActive = snapshot.IsWPActive && isPressed && isRotated;

            DisplayController.Dial.Dial_VPotStateItem stateItem = new DisplayController.Dial.Dial_VPotStateItem()
            {
                Value = (isWPActive && snapshot.RotateWPUseRotateDisplay) ? snapshot.RotateWPDisplayValue : snapshot.RotateDisplayValue,
                ValueText = (isWPActive && !string.IsNullOrWhiteSpace(snapshot.RotateWPDisplayText)) ? snapshot.RotateWPDisplayText : snapshot.RotateDisplayText,
                PositionPercent = (isWPActive && snapshot.RotateWPUseRotateDisplay) ? snapshot.RotateWPDisplayData.RealPercent : snapshot.RotateDisplayData.RealPercent,
                BarPercent = snapshot.RotateWPDisplayData.RealPercent,
                LeftIcon_StateIsOn = snapshot.LeftIconStateIsOn,
                RightIcon_StateIsOn = snapshot.RightIconStateIsOn,
                PanBar_Show = isWPActive && rotateWPDisplayType == "pan" && !snapshot.IsSelectedChannelChange,
                VolBar_Show = isWPActive && rotateWPDisplayType == "vol" && !snapshot.IsSelectedChannelChange,
            };

            GetVPotTitleText2(ref stateItem);
            return stateItem;
        }

        private DisplayController.Dial.Dial_FaderStateItem CreateFaderState(DialValueSnapshot snapshot, DialRenderPlan plan)
        {
            string rotateWPDisplayType = GSV("RotateWP_Selected_Display");
            bool isWPActive = snapshot.IsWPActive && isPressed && isRotated;
            // Unlike the bar, the fader shows RotateWP sub-bars whenever RotateWP is configured,
            // not only while it is pressed.
            bool showRotateWPBar = snapshot.IsWPActive && (rotateWPDisplayType == "vol" || rotateWPDisplayType == "pan");

            DisplayController.Dial.Dial_FaderStateItem stateItem = new DisplayController.Dial.Dial_FaderStateItem()
            {
                IsCustomLayout = GBV("CustomLayout_Use"),
                Value = (isWPActive && snapshot.RotateWPUseRotateDisplay) ? snapshot.RotateWPDisplayValue : snapshot.RotateDisplayValue,
                ValueText = (isWPActive && !string.IsNullOrWhiteSpace(snapshot.RotateWPDisplayText)) ? snapshot.RotateWPDisplayText : snapshot.RotateDisplayText,
                PositionPercent = (isWPActive && snapshot.RotateWPUseRotateDisplay) ? snapshot.RotateWPDisplayData.RealPercent : snapshot.RotateDisplayData.RealPercent,
                VolBar_Show = showRotateWPBar && rotateWPDisplayType == "vol" && !snapshot.IsSelectedChannelChange,
                PanBar_Show = showRotateWPBar && rotateWPDisplayType == "pan" && !snapshot.IsSelectedChannelChange,
                LeftIcon_StateIsOn = snapshot.LeftIconStateIsOn,
                RightIcon_StateIsOn = snapshot.RightIconStateIsOn,
            };

            if (stateItem.VolBar_Show || stateItem.PanBar_Show)
            {
                stateItem.BarPercent = snapshot.RotateWPDisplayData.RealPercent;
                if (isWPActive && GetSelectedText("RotateWP") != "None" && !snapshot.IsSelectedChannelChange && !string.IsNullOrWhiteSpace(snapshot.RotateWPDisplayText))
                    stateItem.ValueText = snapshot.RotateWPDisplayText;
            }

            GetFaderText(ref stateItem);

            if (snapshot.HasVUPercent)
                stateItem.VUPercent = snapshot.VUPercent;
            if (snapshot.HasMuteState)
                stateItem.IsMuted = snapshot.IsMuted;
            // In Int VU mode the fader value is replaced by the raw VU value, after GetFaderText
            // has already used the earlier value.
            if (snapshot.HasIntVUValue)
                stateItem.Value = snapshot.IntVUValue;

            return stateItem;
        }

        private DisplayController.Data.VPotItem.eType ResolvePotType(bool useRotateWPValue, bool isEndless)
        {
            if (isEndless)
                return DisplayController.Data.VPotItem.eType.Pos;

            if (isMCU)
            {
                MCUButtonCommand knobCommand = useRotateWPValue ? RotateWPCommand : RotateCommand;
                if (knobCommand == null)
                    return DisplayController.Data.VPotItem.eType.Vol;

                MCUVPot vpot = knobCommand.IsForSelectedTrack ? selectedMCUConnection.Get_Vpot(knobCommand.VpotNr) : mcuConnection.Get_Vpot(knobCommand.VpotNr);
                if (vpot == null)
                    return DisplayController.Data.VPotItem.eType.Vol;

                return vpot.LedRingMode switch
                {
                    MCUVPot.eMode.Pan => DisplayController.Data.VPotItem.eType.Pan,
                    MCUVPot.eMode.Position => DisplayController.Data.VPotItem.eType.Pos,
                    MCUVPot.eMode.Volume => DisplayController.Data.VPotItem.eType.Vol,
                    MCUVPot.eMode.Spread => DisplayController.Data.VPotItem.eType.Spread,
                    _ => DisplayController.Data.VPotItem.eType.Vol
                };
            }

            return GSV("Rotate_Knob_Selected_Span") switch
            {
                "Pan" => DisplayController.Data.VPotItem.eType.Pan,
                "Pos" => DisplayController.Data.VPotItem.eType.Pos,
                "Vol" => DisplayController.Data.VPotItem.eType.Vol,
                "Spread" => DisplayController.Data.VPotItem.eType.Spread,
                _ => DisplayController.Data.VPotItem.eType.None
            };
        }

        private string GetLayoutPath(string displayType)
        {
            string customLayoutPath = GetCustomLayoutPath();
            if (!string.IsNullOrWhiteSpace(customLayoutPath))
                return customLayoutPath;

            return displayType switch
            {
                "pan" => System.IO.Path.Combine(Tools.PluginPath, "Layouts", "ts_bar.json"),
                "horizontal" => System.IO.Path.Combine(Tools.PluginPath, "Layouts", "ts_bar.json"),
                "vol" => System.IO.Path.Combine(Tools.PluginPath, "Layouts", "ts_bar.json"),
                "fader" => System.IO.Path.Combine(Tools.PluginPath, "Layouts", "ts_fader.json"),
                "knob" => System.IO.Path.Combine(Tools.PluginPath, "Layouts", "ts_vpot.json"),
                _ => System.IO.Path.Combine(Tools.PluginPath, "Layouts", "ts_vpot.json"),
            };
        }

        /// <summary>
        /// An incoming object takes priority and is applied as it is. Otherwise a new object is
        /// created only when the type changes, so live objects keep their state between refreshes.
        /// </summary>
        private void ResolveDisplayObject(Type shouldBeType, DisplayController.Dial.Dial_DisplayObject dObject, ref bool forceupdate)
        {
            if (dObject != null)
            {
                TryApplyIncomingDisplayObject(dObject, ref forceupdate);
                return;
            }

            if (shouldBeType == displayObject?.GetType())
                return;

            resetLayout = true;
            forceupdate = true;

            if (shouldBeType == typeof(DisplayController.Dial.Dial_2Icons))
                displayObject = new DisplayController.Dial.Dial_2Icons(connection, buttonposition);
            else if (shouldBeType == typeof(DisplayController.Dial.Dial_Bar))
                displayObject = new DisplayController.Dial.Dial_Bar(connection, buttonposition);
            else if (shouldBeType == typeof(DisplayController.Dial.Dial_Fader))
                displayObject = new DisplayController.Dial.Dial_Fader(connection, buttonposition);
            else if (shouldBeType == typeof(DisplayController.Dial.Dial_VPot))
                displayObject = new DisplayController.Dial.Dial_VPot(connection, buttonposition);
        }

        /// <summary>
        /// Gets new value for the endless potmeter, dependant on ticks sent from Stream Deck and stepType set
        /// </summary>
        /// <param name="ticks"></param>
        /// <param name="stepType">Fixed, Ultra, Variable, Slow, Fast</param>
        /// <returns></returns>
        private int GetEndlessDisplayValue(bool useRotateWPValue, int? ticks, string stepType)
        {
            // A null ticks value, such as a plain refresh, returns the stored position without
            // moving it.
            if (ticks != null)
            {
                if (useRotateWPValue)
                    GetNewCWCCWPositionWP(ticks ?? 0, stepType);
                else
                    GetNewCWCCWPosition(ticks ?? 0, stepType);
            }
            return useRotateWPValue ? CWCCWPositionWP : CWCCWPosition;
        }

       

        private void GetNewCWCCWPosition(int ticks, string stepType)
        {
            CWCCWPosition = GetStep(CWCCWPosition, ticks, stepType);
            // The position wraps once, so a step past either end continues from the other end. For
            // example, 120 + 10 becomes 3, and 2 - 5 becomes 124.
            if (CWCCWPosition > 127)
                CWCCWPosition -= 127;
            if (CWCCWPosition < 0)
                CWCCWPosition += 127;
        }

        private void GetNewCWCCWPositionWP(int ticks, string stepType)
        {
            CWCCWPositionWP = GetStep(CWCCWPositionWP, ticks, stepType);
            if (CWCCWPositionWP > 127)
                CWCCWPositionWP -= 127;
            if (CWCCWPositionWP < 0)
                CWCCWPositionWP += 127;
        }
        /// <summary>
        /// Turns ticks into a step whose size grows with the tick count. Thirteen ticks at once
        /// reach the full 127 in Ultra, Variable, Slow and Fast, and one tick is always 1. For
        /// example, Ultra with 2 ticks gives 1 + 1*126/12 = 11 using integer division. Variable
        /// with 2 ticks gives 1 + 3*126/168 = 3.25, which Convert.ToInt32 rounds to 3. Fixed moves
        /// one per tick.
        /// </summary>
        private int GetStep(int currentpos, int ticks, string stepType)
        {
            int minValue = 1;     // ett tick i minsta läget
            int maxValue = 127;   // ett tick i största läget

            int absTick = Math.Abs(ticks);
            int sign = Math.Sign(ticks);  // -1 eller +1

            double step = 0;
            switch (stepType)
            {

                case "Ultra":
                    step = minValue + ((absTick - 1) * (maxValue - minValue) / (12));
                    break;

                case "Variable":
                    {
                        double t = Math.Pow(absTick, 2);
                        step = minValue + ((t - 1) * (maxValue - minValue) / ((Math.Pow(13, 2) - 1)));
                        break;
                    }

                case "Slow":
                    {
                        double t = Math.Pow(absTick, 3);
                        step = minValue + ((t - 1) * (maxValue - minValue) / ((Math.Pow(13, 3) - 1)));
                        break;
                    }

                case "Fast":
                    {
                        double t = Math.Pow(absTick, 1.5);
                        step = minValue + ((t - 1) * (maxValue - minValue) / ((Math.Pow(13, 1.5) - 1)));
                        break;
                    }

                case "Fixed":
                default:
                    step = minValue * absTick;
                    break;
            }
            // The sign of the ticks sets the direction, so a tick count of 0 never moves the
            // position.
            return Convert.ToInt32(currentpos + sign * step);
        }

        /// <summary>
        /// RotateWP takes priority over Rotate when both are active.
        /// </summary>
        internal bool IsEndless()
        {
            if (IsSectionActive("RotateWP"))
                return IsEndless(true);
            else if (IsSectionActive("Rotate"))
                return IsEndless(false);
            return false;
        }

        internal bool IsEndless(bool useRotateWPValue)
        {
            if (useRotateWPValue)
            {
                if (!IsSectionActive("RotateWP"))
                    return false;

                if (isMCU && RotateWPCommand?.IsPair == true && RotateWPCommand?.IsForSelectedTrack == true)
                    return false;
            }
            else
            {
                if (!IsSectionActive("Rotate"))
                    return false;
            }

            // CCW commands, pair buttons and the scrub wheel are treated as endless because they
            // send relative changes rather than positions.
            if ((useRotateWPValue ? GSV("RotateWP_Selected_Command_Type") : GSV("Rotate_Selected_Command_Type")) == "CCW")
                return true;

            if ((useRotateWPValue ? RotateWPCommand : RotateCommand)?.ButtonType == MCUButtonCommand.eButtonType.Pair)
                return true;

            if ((useRotateWPValue ? RotateWPCommand : RotateCommand)?.ID == "TRA.ScrubWheel")
                return true;

            return false;
        }

        /// <summary>
        /// MCU dials decide by the selected area. MIDI dials decide by the command type, except the
        /// VU section, which is keyed by its display setting.
        /// </summary>
        internal bool IsSectionActive(string section)
        {
            if (isMCU)
                return GSV($"{section}_selectedArea") != "None";
            else if(section=="VU")
                return GSV($"{section}_Selected_Display") != "None";
            else
                return GSV($"{section}_Selected_Command_Type") != "None";

        }

        internal bool IsSectionUsingPress(string section)
        {
            if(isMCU)
                return GSV($"{section}_selectedArea") =="Same";
            else
                return GSV($"{section}_Selected_Command_Type") == "Same";
        }
        
        internal bool IsVPotOrFader(string section)
        {
            if (IsFader(section))
                return true;
            if (IsVPot(section))
                return true;
            return false;
        }

        internal bool IsChannelButNotMaster(string section)
        {
            string selectedArea = GSV($"{section}_selectedArea");
            // "Ch.Ma" is the master strip and is excluded, even though it also starts with "Ch.".
            return selectedArea?.StartsWith("Ch.") == true && selectedArea != "Ch.Ma";
        }

        internal bool IsChannelOrMaster(string section)
        {
            string selectedArea = GSV($"{section}_selectedArea");
            // A tap set to "Same" takes on the Press area before the check.
            if (selectedArea == "Same" && section.StartsWith("Tap"))
                selectedArea = GSV("Press_selectedArea");
            return selectedArea?.StartsWith("Ch.") ?? false;
        }

        internal bool IsMaster(string section)
        {
            string selectedArea = GSV($"{section}_selectedArea");
            
            return selectedArea == "Ch.Ma" ;
        }

        internal bool IsSelectedChannelPlusMinus(string section)
        {
            string selectedArea = GSV($"{section}_selectedArea");
            if (selectedArea != "Ch.Selected")
                return false;
            string type = GSV($"{section}_Selected_Command_Type");

            return type?.StartsWith("Ch.") == true && (type?.EndsWith("SelPlus")==true || type?.EndsWith("SelMinus") == true || type?.EndsWith("SelPlusMinus") == true);
        }

        internal bool IsVPot(string section)
        {
            if (isMCU)
            {
                if ((section == "Rotate" && GSV("Rotate_selectedArea") != "None" && RotateCommand?.IsVpot == true) == true)
                    return true;
                if ((section == "RotateWP" && GSV("RotateWP_selectedArea") != "None" && RotateWPCommand?.IsVpot == true) == true)
                    return true;
            }
            else
            {
                if ((section == "Rotate" && GSV("Rotate_Selected_Command_Type") != "None" && GSV($"Rotate_Selected_Display_Type") == "knob") == true)
                    return true;
            }
            return false;
        }

        internal bool IsFader(string section)
        {
            if (isMCU)
            {
                if ((section == "Rotate" && GSV("Rotate_selectedArea") != "None" && RotateCommand?.IsFader == true) == true)
                    return true;
                if ((section == "RotateWP" && GSV("RotateWP_selectedArea") != "None" && RotateWPCommand?.IsFader == true) == true)
                    return true;
            }
            else
            {
                if ((section == "Rotate" && GSV("Rotate_Selected_Command_Type") != "None" && GSV($"Rotate_Selected_Display_Type") == "fader") == true)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// On MCU, a bar means the command is a fader, which is the same test IsFader uses.
        /// </summary>
        internal bool IsBar(string section)
        {
            if (isMCU)
            {
                if ((section == "Rotate" && GSV("Rotate_selectedArea") != "None" && RotateCommand?.IsFader == true) == true)
                    return true;
                if ((section == "RotateWP" && GSV("RotateWP_selectedArea") != "None" && RotateWPCommand?.IsFader == true) == true)
                    return true;
            }
            else
            {
                if ((section == "Rotate" && IsSectionActive(section) && (GSV($"{section}_Selected_Display_Type") == "horizontal"|| GSV($"{section}_Selected_Display_Type") == "pan")) == true)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Checks if command results in a pair
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        internal bool IsPair(MCUButtonCommand command)
        {
            if(command==RotateCommand && GSV("Rotate_selectedArea") != "None" && RotateCommand?.IsPair==true)
                return true;
            if (command == RotateWPCommand && GSV("RotateWP_selectedArea") != "None" && RotateWPCommand?.IsPair == true)
                return true;
            return false;
        }

        #endregion

        #region ShowValue helpers

        /// <summary>
        /// Gets display text based on selected value
        /// </summary>
        /// <param name="valueData"></param>
        /// <param name="Selected_Text"></param>
        /// <param name="tfe"></param>
        /// <returns></returns>
        internal string GetDisplayValue(DialValueData valueData, string Selected_Text, TranslationFileEntry tfe = null)
        {
            // Blank text or "None" gives an empty string, and renderers use that to fall back to
            // other text.
            if (string.IsNullOrWhiteSpace(Selected_Text))
                return string.Empty;

            if (Selected_Text == "None")
                return string.Empty;
            dbCurve curve;
            if (Selected_Text == "Number")
                return valueData.ParametersUseHighRange ? valueData.LimitedRealVal.ToString() : valueData.LimitedVal127.ToString();

            if (Selected_Text == "Percent")
                return valueData.MidiPercent127.ToString() + "%";

            // PercentMP centres the percent on 0. For example, 0 % shows -50% and 100 % shows 50%.
            if (Selected_Text == "PercentMP")
                return (valueData.MidiPercent127 - 50).ToString() + "%";

            if (Selected_Text == "P50")
            {
                return Panning.Pan50[valueData.LimitedVal127].DisplayValue;
            }
            if(Selected_Text == "P100")
            {
                return Panning.Pan100[valueData.LimitedVal127].DisplayValue;
            }
            if (Selected_Text == "TF")
            {
                // An exact translation step is used first. Otherwise the next step at or above is
                // used, and the value is also snapped to that step so that later readers of this
                // valueData see the same value. Without a match the raw value is shown.
                StepEntry tf = tfe?.Steps.GetStep(valueData.LimitedVal127);
                if(tf!=null)
                {
                    return tf.DisplayValue;
                    
                }
                tf=tfe?.Steps?.GetClosestStepOnOrAbove(valueData.LimitedVal127);
                if (tf != null)
                {
                    valueData.LimitedVal127 = tf.MidiValue;
                    return tf.DisplayValue;
                }
                return valueData.LimitedRealVal.ToString();
            }

            // The non-127 curve is tried first, then the 127 variant.
            curve = dbCurveController.GetCurve(Selected_Text, false);
            if (curve == null)
                curve = dbCurveController.GetCurve(Selected_Text, true);
            if(curve != null)
            {
                // The value is converted to the range the curve expects: 0..127 for 127 curves,
                // the high range otherwise. MCU values always count as high range.
                bool useHighRange = isMCU || valueData.ParametersUseHighRange;
                int useValue = useHighRange ? valueData.LimitedRealVal : valueData.LimitedVal127;
                if (curve.Is127 && useHighRange)
                    useValue = valueData.LimitedVal127;
                if (!curve.Is127 && !useHighRange)
                    useValue = Tools.ConvertToHighRange(valueData.LimitedVal127);

                double? db = curve.GetdbValue(useValue);
                // An out-of-range value, where the curve returns null, shows the curve's minimum
                // text. The dB value is formatted with the invariant culture so the decimal point
                // does not depend on the system locale.
                string value = db == null ? curve.MinText : db.Value.ToString(curve.GetFormat(db.Value), CultureInfo.InvariantCulture);
                return value;
            }

            return valueData.LimitedRealVal.ToString();
        }

        private string GetBarTitleText()
        {
            try
            {
                // The bar has only one title line, so line breaks become spaces and backslashes
                // are removed before the LCD placeholders are filled in.
                string title = GSV("Rotate_TitleText").Replace('\n', ' ').Replace("\\", "");
                GetTrackName(out string track, out string channel);
                title = title.Replace("#LCDU#", track).Replace("#LCDL#", channel);
                return title;
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog)
                {
                    MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:GetBarTitleText [{connection?.ContextId} Exception: {ex}]");
                }
            }
            return string.Empty;
        }

        private void GetVPotTitleText2(ref DisplayController.Dial.Dial_VPotStateItem stateItem)
        {
            // noWP marks a pressed, turning selected-channel change on MCU. Its values are not
            // shown as a RotateWP value.
            bool noWP = isMCU && IsSectionActive("RotateWP") && isPressed && isRotated && RotateWPCommand?.IsPair == true && RotateWPCommand?.IsForSelectedTrack == true;

            stateItem.title_lower = string.Empty;
            stateItem.title_middle = string.Empty;
            stateItem.title_upper = string.Empty;
            
            try
            {
                SkiaSharp.SKColor skiaColor = SkiaSharp.SKColor.Parse(GSV("Rotate_Title_Color").Replace("#", ""));
                double luminance = 0.2126 * skiaColor.Red + 0.7152 * skiaColor.Green + 0.0722 * skiaColor.Blue;

                string title = GSV("Rotate_TitleText");
                string titleLower = string.Empty;
                // A line break in the title splits it into an upper and a lower line. Backslashes
                // are only removed from single-line titles.
                int idx = GSV("Rotate_TitleText").IndexOf('\n');
                if (idx >= 0)
                {
                    title = GSV("Rotate_TitleText").Substring(0, idx);
                    titleLower = GSV("Rotate_TitleText").Substring(idx + 1);
                }
                else
                    title = title?.Replace("\\", "");
                
                if(isMCU)
                {
                    if(RotateCommand!=null && RotateCommand.IsVpot)
                    {
                        try
                        {
                            
                            GetTrackName(out string track_U, out string track_L);
                            string TNR = RotateCommand.Track.ToString();
                            string TNR1 = (RotateCommand?.Track+1)?.ToString();
                            if (RotateCommand.IsForSelectedTrack)
                                TNR = selectedMCUConnection.SelectedTrackKnown ? selectedMCUConnection.SelectedTrack.ToString() : string.Empty;
                            title = title.Replace("#LCDU#", track_U).Replace("#LCDL#", track_L).Replace("#CHNR#", TNR).Replace("#CHNR1#", TNR1);
                            titleLower= titleLower.Replace("#LCDU#", track_U).Replace("#LCDL#", track_L).Replace("#CHNR#", TNR).Replace("#CHNR1#", TNR1);
                        }
                        catch { }
                    }
                }
                switch (GSV("Rotate_SelectedTitlePosition"))
                {
                    // Swap shows the value where the title goes and the title where the value
                    // goes, and drops the second title line.
                    case "Swap":
                        var tmp = title;
                        title = stateItem.ValueText;
                        stateItem.ValueText = tmp;
                        titleLower = string.Empty;
                        break;

                    case "Overlap":
                        // On a full knob, Overlap puts the value into the title while turning
                        // (unless noWP applies), falls back to the value when there is no title,
                        // and then always clears the value line.
                        if (GBV("Rotate_Knob_Display_Full"))
                        {
                            bool isWP = isRotated && !string.IsNullOrWhiteSpace(stateItem.ValueText);
                            bool showvalues = isWP ? !noWP : false;
                            if (showvalues)
                            {
                                title = stateItem.ValueText;
                                titleLower = string.Empty;
                            }
                            else if (string.IsNullOrWhiteSpace(title))
                            {
                                title = stateItem.ValueText;
                                titleLower = string.Empty;
                            }

                            stateItem.ValueText = string.Empty;
                        }
                        else
                        {
                            if (noWP)
                            {
                                stateItem.ValueText = title;
                                title = string.Empty;
                                titleLower = string.Empty;
                            }
                            else
                            {
                                if (!isRotated || string.IsNullOrWhiteSpace(stateItem.ValueText))
                                {
                                    if (!string.IsNullOrWhiteSpace(title))
                                        stateItem.ValueText = title;
                                }

                                title = string.Empty;
                                titleLower = string.Empty;
                                
                            }
                        }
                        break;

                    default:
                        break;
                }

                // Title placement: only a lower line goes to the middle, only an upper line goes
                // to the middle, and otherwise each line keeps its own slot.
                if (title == "" && titleLower?.Length > 0)
                    stateItem.title_middle = titleLower;
                else if (title?.Length > 0 && titleLower?.Length == 0)
                    stateItem.title_middle = title;
                else
                {
                    stateItem.title_upper = title;
                    stateItem.title_lower = titleLower;
                }
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog)
                {
                    MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:GetKnobTitle [{connection?.ContextId} Exception: {ex}]");
                }
            }
        }

       
        private void GetFaderText(ref DisplayController.Dial.Dial_FaderStateItem stateItem )
        {
            try
            {
                bool noWP = isMCU && IsSectionActive("RotateWP") && isPressed && isRotated && RotateWPCommand?.IsPair == true  && RotateWPCommand?.IsForSelectedTrack == true;
                bool isWP = isPressed && IsSectionActive("RotateWP");
                stateItem.fadertext_left_upper = string.Empty;
                stateItem.fadertext_left_upper = string.Empty;
                stateItem.fadertext_right_upper = string.Empty;
                stateItem.fadertext_right_lower = string.Empty;

                int luminance = int.Parse(GSV("Rotate_Title_Color").Replace("#", ""), System.Globalization.NumberStyles.HexNumber);
                var skiaColor = SkiaSharp.SKColor.Parse(GSV("Rotate_Title_Color").Replace("#", ""));
                var lum = 0.2126 * skiaColor.Red + 0.7152 * skiaColor.Green + 0.0722 * skiaColor.Blue;

                GetTrackName(out string track, out string channel);

                int idx = GSV("Rotate_TitleText").IndexOf('\n');
                string title = GSV("Rotate_TitleText");
                string extraTitle = string.Empty;
                if (idx >= 0)
                {
                    title = GSV("Rotate_TitleText").Substring(0, idx);
                    extraTitle = GSV("Rotate_TitleText").Substring(idx + 1);
                }
                else
                    title = title?.Replace("\\", "");

                if(isMCU)
                {
                    if (RotateCommand != null && RotateCommand.IsFader)
                    {
                        try
                        {
                            
                            string TNR = RotateCommand.Track.ToString();
                            string TNR1 = (RotateCommand?.Track + 1)?.ToString();   
                            if (RotateCommand.IsForSelectedTrack)
                                TNR = selectedMCUConnection.SelectedTrackKnown? selectedMCUConnection.SelectedTrack.ToString() : string.Empty;
                            title = title?.Replace("#LCDU#", track)?.Replace("#LCDL#", channel)?.Replace("#CHNR#", TNR).Replace("#CHNR1#", TNR1);
                            extraTitle = extraTitle?.Replace("#LCDU#", track)?.Replace("#LCDL#", channel)?.Replace("#CHNR#", TNR).Replace("#CHNR1#", TNR1);
                        }
                        catch { }
                    }
                }

                switch (GSV("Rotate_SelectedTitlePosition"))
                {
                    case "Swap":
                        // A custom layout keeps both title lines in the value field, joined with a
                        // line break. The built-in layout keeps only the first line.
                        if (GBV("CustomLayout_Use"))
                        {
                            var tmp = title + "\n" + extraTitle;
                            title = stateItem.ValueText;
                            stateItem.ValueText = tmp ?? "";
                            extraTitle = string.Empty;
                        }
                        else
                        {
                            var tmp = title;
                            title = stateItem.ValueText;
                            stateItem.ValueText = tmp??"";
                            extraTitle = string.Empty;
                        }
                        break;

                    case "Overlap":
                        // Overlap shows the title while the dial is idle or during a
                        // selected-channel change. While turning it keeps the value, unless
                        // RotateWP text is "None" or the value is empty.
                        if (!isRotated | noWP)
                        {
                            if (!string.IsNullOrWhiteSpace(title))
                                stateItem.ValueText = title;
                        }
                        else
                        {
                            if (isWP)
                            {
                                if (GetSelectedText("RotateWP") == "None")
                                    stateItem.ValueText = title;
                                else if (string.IsNullOrWhiteSpace(stateItem.ValueText))
                                    stateItem.ValueText = title;
                            }
                            else
                            {
                                if (string.IsNullOrWhiteSpace(stateItem.ValueText))
                                    stateItem.ValueText = title;
                            }
                        }

                        title = string.Empty;
                        extraTitle = string.Empty;
                        break;

                    default:
                        break;
                }

                // Avoid-collision options: Move puts the title on the side away from the fader
                // handle, with the right side below 50 % and the left side from 50 % up. Hide
                // shows the left title only when the handle is at 50 % or above. The default
                // always uses the left side.
                switch (GSV("Rotate_Selected_AvoidCollision"))
                {
                    case "Move":
                        
                        if (stateItem.PositionPercent < 50)
                        {
                            stateItem.fadertext_right_upper = title ?? string.Empty;
                            stateItem.fadertext_right_lower = extraTitle ?? string.Empty;
                        }
                        else
                        {
                            stateItem.fadertext_left_upper = title ?? string.Empty;
                            stateItem.fadertext_left_lower = extraTitle ?? string.Empty;
                        }
                        break;

                    case "Hide":
                        if (stateItem.PositionPercent >= 50)
                        {
                            stateItem.fadertext_left_upper = title ?? string.Empty;
                            stateItem.fadertext_left_lower = extraTitle ?? string.Empty;
                        }
                        
                        break;

                    default:
                        stateItem.fadertext_left_upper = title ?? string.Empty;
                        stateItem.fadertext_left_lower = extraTitle ?? string.Empty;
                        break;
                }


            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog)
                {
                    MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:AddFaderTitle [{connection?.ContextId} Exception: {ex}]");
                }
            }
        }

        /// <summary>
        /// Gets Trackname from LCD-displays
        /// </summary>
        /// <param name="upper"></param>
        /// <param name="lower"></param>
        private void GetTrackName(out string upper, out string lower)
        {
            // Both rows stay empty unless the MCU Rotate command belongs to a channel strip.
            upper = string.Empty;
            lower = string.Empty;
            if (isMCU && (RotateCommand?.IsChannelStrip==true))
            {
                if (RotateCommand?.IsForSelectedTrack==true)
                {
                    upper = SelectedChannelController.Instance.GetLCDRow("Upper").Trim();
                    lower = SelectedChannelController.Instance.GetLCDRow("Lower").Trim();
                }
                else
                {
                    upper = MCUProtocolController.Instance.GetLCDRow(Tools.GetPort(GSV("selectedMidiInPort")), RotateCommand.Track, "Upper").Trim();
                    lower = MCUProtocolController.Instance.GetLCDRow(Tools.GetPort(GSV("selectedMidiInPort")), RotateCommand.Track, "Lower").Trim();
                }
            }
        }

        
        #endregion

        #region GetSet property

        

        /// <summary>
        /// Get value of type string from settings class
        /// </summary>
        /// <param name="prop"></param>
        /// <param name="idx"></param>
        /// <returns></returns>
        internal string GSV(string prop, int? idx = null)
        {
            try
            {
                if (settings is PluginSettings_Dial)
                {
                    Type settingsType = typeof(PluginSettings_Dial);
                    PropertyInfo propertyInfo = idx != null ? settingsType.GetProperty($"{prop}{idx}") : settingsType.GetProperty($"{prop}");
                    var value = propertyInfo.GetValue(settings, null) as string;
                    return value;
                }
                else
                {
                    Type settingsType = typeof(PluginSettings_DialMCU);
                    PropertyInfo propertyInfo = idx != null ? settingsType.GetProperty($"{prop}{idx}") : settingsType.GetProperty($"{prop}");
                    var value = propertyInfo.GetValue(settings, null) as string;
                    return value;
                }
            }
            catch (Exception)
            {

                string indexStr = idx != null ? idx.ToString() : string.Empty;
                if (MyLogger.ShouldILogLevel2)
                {
                    MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:GSV [{connection?.ContextId} Unknown property: {prop}{indexStr}]");
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Set value of type string to settings class
        /// </summary>
        /// <param name="prop"></param>
        /// <param name="value"></param>
        /// <param name="idx"></param>
        private void SSV(string prop, string value, int? idx = null)
        {
            try
            {
                Type settingsType = settings is PluginSettings_Dial ? typeof(PluginSettings_Dial) : typeof(PluginSettings_DialMCU);
                // A null idx adds nothing to the name, so the plain property is set.
                PropertyInfo propertyInfo = settingsType.GetProperty($"{prop}{idx}");
                propertyInfo.SetValue(settings, value);

            }
            catch (Exception)
            {
                if (MyLogger.ShouldILogLevel2)
                {
                    MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:SSV [{connection?.ContextId} Unknown property: {prop}{idx}]");
                }
            }
        }

        /// <summary>
        /// Get value of type bool from settings class
        /// </summary>
        /// <param name="prop"></param>
        /// <param name="idx"></param>
        /// <returns></returns>
        internal bool GBV(string prop, int? idx = null)
        {
            try
            {
                Type settingsType = settings is PluginSettings_Dial ? typeof(PluginSettings_Dial) : typeof(PluginSettings_DialMCU);
                PropertyInfo propertyInfo = idx != null ? settingsType.GetProperty($"{prop}{idx}") : settingsType.GetProperty($"{prop}");
                // A missing or non-bool property reads as false.
                var value = propertyInfo.GetValue(settings, null) as bool?;
                return value ?? false;
            }
            catch (Exception)
            {
                string indexStr = idx != null ? idx.ToString() : string.Empty;
                if (MyLogger.ShouldILogLevel2)
                {
                    MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:GBV [{connection?.ContextId} Unknown property: {prop}{indexStr}]");
                }
                return false;
            }
        }
        internal int GIV(string prop, int? idx = null)
        {
            try
            {
                Type settingsType = settings is PluginSettings_Dial ? typeof(PluginSettings_Dial) : typeof(PluginSettings_DialMCU);
                PropertyInfo propertyInfo = idx != null ? settingsType.GetProperty($"{prop}{idx}") : settingsType.GetProperty($"{prop}");
                var value = propertyInfo.GetValue(settings, null) as int?;
                return value ?? 0;
            }
            catch (Exception)
            {
                string indexStr = idx != null ? idx.ToString() : string.Empty;
                if (MyLogger.ShouldILogLevel2)
                {
                    MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:GIV [{connection?.ContextId} Unknown property: {prop}{indexStr}]");
                }
                return 0;
            }
        }
        /// <summary>
        /// Set value of type bool from settings class
        /// </summary>
        /// <param name="prop"></param>
        /// <param name="value"></param>
        /// <param name="idx"></param>
        private void SBV(string prop, int idx, bool value)
        {
            try
            {
                Type settingsType = settings is PluginSettings_Dial ? typeof(PluginSettings_Dial) : typeof(PluginSettings_DialMCU);
                PropertyInfo propertyInfo = settingsType.GetProperty($"{prop}{idx}");
                propertyInfo.SetValue(settings, value);
            }
            catch (Exception)
            {
                if (MyLogger.ShouldILogLevel2)
                {
                    MyLogger.Log(TracingLevel.ERROR, $"Dial_Common:SBV [{connection?.ContextId} Unknown property: {prop}{idx}]");
                }
            }
        }
        #endregion

        #region Attach/Detach methods

        /// <summary>
        /// Attaches each section to the translation file it names. When Rotate and RotateWP use the
        /// same path they share one entry, so it is attached only once. A file is detached only if
        /// the other section is not still using it.
        /// </summary>
        internal void HandleTranslationAttachement(TranslationController.FileChanged translationFileChanged)
        {
            _translationFileChanged = translationFileChanged;

            /* rotatevalue */
            string command_type = GSV("Rotate_Selected_Command_Type");
            string Selected_Text = GSV("Rotate_Selected_Text");
            string tfp = GSV($"Rotate_TranslationFileFullPath");
            if (Selected_Text == "TF" && !string.IsNullOrWhiteSpace(tfp))
            {
                if (Rotate_TranslationFile != null)
                {
                    if (Rotate_TranslationFile?.File?.Path != tfp)
                    {
                        if (RotateWP_TranslationFile?.File?.Path == tfp)
                        {
                            Rotate_TranslationFile = RotateWP_TranslationFile;
                        }
                        else
                        {
                            TranslationController.DetachFromTranslationFile(this.connection.ContextId, Rotate_TranslationFile.File?.Path, translationFileChanged);
                            Rotate_TranslationFile = TranslationController.AttachToTranslationFile(this.connection.ContextId, tfp, translationFileChanged);
                        }
                    }
                }
                else
                {
                    if (RotateWP_TranslationFile?.File?.Path == tfp)
                        Rotate_TranslationFile = RotateWP_TranslationFile;
                    else
                        Rotate_TranslationFile = TranslationController.AttachToTranslationFile(this.connection.ContextId, tfp, translationFileChanged);
                }
            }
            else
            {
                if (Rotate_TranslationFile != null)
                {
                    if (RotateWP_TranslationFile?.File?.Path != Rotate_TranslationFile?.File?.Path)
                        TranslationController.DetachFromTranslationFile(this.connection.ContextId, Rotate_TranslationFile.File?.Path, translationFileChanged);
                    Rotate_TranslationFile = null;
                }
            }


            /* rotatewpvalue */
            command_type = isMCU ? GSV("RotateWP_Selected_Command_Type") : GSV("RotateWP_Selected_Command_Type");
            Selected_Text = GSV("RotateWP_Selected_Text");
            tfp = GSV($"RotateWP_TranslationFileFullPath");
            if (Selected_Text == "TF" && !string.IsNullOrWhiteSpace(tfp))
            {
                if (RotateWP_TranslationFile != null)
                {
                    if (RotateWP_TranslationFile?.File?.Path != tfp)
                    {
                        if (Rotate_TranslationFile?.File?.Path == tfp)
                        {
                            RotateWP_TranslationFile = Rotate_TranslationFile;
                        }
                        else
                        {
                            TranslationController.DetachFromTranslationFile(this.connection.ContextId, RotateWP_TranslationFile.File?.Path, translationFileChanged);
                            RotateWP_TranslationFile = null;
                            RotateWP_TranslationFile = TranslationController.AttachToTranslationFile(this.connection.ContextId, tfp, translationFileChanged);
                        }
                    }
                }
                else
                {
                    if (Rotate_TranslationFile?.File?.Path == tfp)
                        RotateWP_TranslationFile = Rotate_TranslationFile;
                    else
                        RotateWP_TranslationFile = TranslationController.AttachToTranslationFile(this.connection.ContextId, tfp, translationFileChanged);
                }
            }
            else
            {
                if (RotateWP_TranslationFile != null)
                {
                    if (Rotate_TranslationFile?.File?.Path != RotateWP_TranslationFile?.File?.Path)
                        TranslationController.DetachFromTranslationFile(this.connection.ContextId, RotateWP_TranslationFile.File?.Path, translationFileChanged);
                    RotateWP_TranslationFile = null;
                }
            }
        }

        /// <summary>
        /// Both sections are detached separately, even when they share one entry.
        /// </summary>
        internal void DetachAllTranslationFiles()
        {
            if (Rotate_TranslationFile != null)
            {
                TranslationController.DetachFromTranslationFile(this.connection.ContextId, Rotate_TranslationFile.File?.Path, _translationFileChanged);
            }
            if (RotateWP_TranslationFile != null)
            {
                TranslationController.DetachFromTranslationFile(this.connection.ContextId, RotateWP_TranslationFile.File?.Path, _translationFileChanged);
            }
        }

        /// <summary>
        /// Each file is attached only when both the command type and the display type allow it.
        /// Changing files detaches the old one first with the handler stored at attach time.
        /// </summary>
        internal void HandleFaderVpotAttachement(
            FaderV2.FaderFileController.FileChanged faderConfigFileChanged,
            VPotFileController.FileChanged vpotConfigFileChanged)
        {



            string command_type = GSV("Rotate_Selected_Command_Type");

            string faderfilename = GSV($"Rotate_Fader_Selected_Type");
            string potfilename = GSV($"Rotate_Knob_Selected_Type");

            if (FaderFileEnabledCommands.Contains(command_type) && IsFader("Rotate"))
            {

                if (faderfilename != AttachedFaderFile)
                {
                    this.FaderConfigFileChanged = faderConfigFileChanged;

                    if (!string.IsNullOrWhiteSpace(AttachedFaderFile))
                        FaderV2.FaderFileController.DetachFromFaderFile(this.connection.ContextId, AttachedFaderFile, this.FaderConfigFileChanged);

                    if (!string.IsNullOrWhiteSpace(faderfilename))
                        FaderV2.FaderFileController.AttachToFaderFile(this.connection.ContextId, faderfilename, this.FaderConfigFileChanged);

                    AttachedFaderFile = faderfilename;
                }

            }

            if (VpotFileEnabledCommands.Contains(command_type) && IsVPot("Rotate"))
            {
                if (potfilename != AttachedVPotFile)
                {
                    this.VpotConfigFileChanged = vpotConfigFileChanged;

                    if (!string.IsNullOrWhiteSpace(AttachedVPotFile))
                        VPotFileController.DetachFromVPotFile(this.connection.ContextId, AttachedVPotFile, this.VpotConfigFileChanged);

                    if (!string.IsNullOrWhiteSpace(potfilename))
                        VPotFileController.AttachToVPotFile(this.connection.ContextId, potfilename, this.VpotConfigFileChanged);

                    AttachedVPotFile = potfilename;
                }
            }
        }

        internal void DetachAllVpotFaderFiles()
        {
            if (!string.IsNullOrWhiteSpace(AttachedFaderFile))
                FaderV2.FaderFileController.DetachFromFaderFile(this.connection.ContextId, AttachedFaderFile, this.FaderConfigFileChanged);

            if (!string.IsNullOrWhiteSpace(AttachedVPotFile))
                VPotFileController.DetachFromVPotFile(this.connection.ContextId, AttachedVPotFile, this.VpotConfigFileChanged);
        }


        internal void HandleVUAttachement(
            VUFileController.FileChanged vuConfigFileChanged)
        {

            // Only the full VU display uses a design file. Any other mode releases the attached
            // file.
            bool isVUCommand = GSV("VU_Selected_Display") == "Full";
            
            string vuConfigName = GSV("VU_Selected_Design");

            if ((isVUCommand ))
            {

                if (vuConfigName != AttachedVUFile)
                {
                    this.VUConfigFileChanged = vuConfigFileChanged;

                    if (!string.IsNullOrWhiteSpace(AttachedVUFile))
                        VUFileController.DetachFromVUFile(this.connection.ContextId, AttachedVUFile, this.VUConfigFileChanged);

                    if (!string.IsNullOrWhiteSpace(vuConfigName))
                        VUFileController.AttachToVUFile(this.connection.ContextId, vuConfigName, this.VUConfigFileChanged);

                    AttachedVUFile = vuConfigName;
                }

            }
            else
            {
                DetachVUFile();
            }
        }

        internal void DetachVUFile()
        {
            if (!string.IsNullOrWhiteSpace(AttachedVUFile))
                VUFileController.DetachFromVUFile(this.connection.ContextId, AttachedVUFile, this.VUConfigFileChanged);

            AttachedVUFile = string.Empty;

        }


        #endregion

        #region Some methods to sort out whether unique commands are set for Rotate/RotateWP

        /// <summary>
        /// Tells if RotateWP is designed to react different from Rotate
        /// </summary>
        /// <returns></returns>
        private bool IsUniqueWP()
        {
            if (!IsSectionActive("Rotate"))
                return true;
            if (isMCU)
            {
                switch (GSV("RotateWP_selectedArea"))
                {
                    case "None":
                        return false;
                    case "Same":
                        return false;
                    default:
                        if (GSV("Rotate_selectedArea") != GSV("RotateWP_selectedArea"))
                            return true;
                        if (GSV("Rotate_Selected_Command_Type") != GSV("RotateWP_Selected_Command_Type"))
                            return true;
                        return false;
                }
            }
            else
            {
                switch (GSV("RotateWP_Selected_Command_Type"))
                {
                    case "None":
                        return false;
                    case "Same":
                        return false;
                    case "CCW":
                        return true;
                    case "PC":
                        if (GSV("Rotate_Selected_Command_Type") != "PC")
                            return true;
                        if (GSV("RotateWP_CC_Channel") != GSV("Rotate_CC_Channel"))
                            return true;
                        return false;
                    case "CP":
                        if (GSV("Rotate_Selected_Command_Type") != "CP")
                            return true;
                        if (GSV("RotateWP_CC_Channel") != GSV("Rotate_CC_Channel"))
                            return true;
                        return false;
                    case "PB":
                        if (GSV("Rotate_Selected_Command_Type") != "PB")
                            return true;
                        if (GSV("RotateWP_CC_Channel") != GSV("Rotate_CC_Channel"))
                            return true;
                        return false;
                    case "CC":
                        if (GSV("Rotate_Selected_Command_Type") != "CC")
                            return true;
                        if (GSV("RotateWP_CC_Number") != GSV("Rotate_CC_Number"))
                            return true;
                        if (GSV("RotateWP_CC_Channel") != GSV("Rotate_CC_Channel"))
                            return true;
                        return false;
                    default:
                        return true;
                }
            }
        }
        #endregion

        #region Mackie layout methods

        public void HandleMCULayout(MCUFileController.FilesChanged changedEvent)
        {
            string layout = this.GSV($"selectedMackieLayout");
            // The layout is switched only when the file name changes. All commands are cleared
            // first so nothing keeps pointing into the old layout, and AttachCommands has to be
            // run again afterwards.
            if (layout != this.SelectedLayoutFile?.File?.FileName)
            {
                if (MyLogger.ShouldILogLevel2)
                {
                    MyLogger.Log(TracingLevel.DEBUG, $"Dial_Common:HandleMCUDevice [{connection?.ContextId} Switching Mackie layout: {SelectedLayoutFile?.Name}=>{this.GSV($"selectedMackieLayout")}]");
                }
                DetachAllActions();
                this.SelectedLayoutFile = MCUFileController.AttachToMCUFile(connection.ContextId, GSV("selectedMackieLayout"), changedEvent);
            }
        }

        private void DetachAllActions()
        {
            RotateCommand = null;
            RotateWPCommand = null;
            PressCommand = null;
            TapRightCommand = null;
            TapLeftCommand = null;
        }

        private void AttachCommand(ref MCUButtonCommand dialCommand, string section, string selectedArea, string selectedFunction)
        {
            // With no layout loaded or the area set to None, the command is null. An unknown
            // function ID also leaves it null.
            if (selectedArea == "None" || this.SelectedLayoutFile == null)
            {
                dialCommand = null;
                return;
            }

            dialCommand = this.SelectedLayoutFile?
                .GetCommands()
                .Where(m => m.ID == selectedFunction)
                .FirstOrDefault();
        }

        internal void AttachCommands()
        {
            AttachCommand(ref RotateCommand, "Rotate", GSV("Rotate_selectedArea"), GSV("Rotate_Selected_Command_Type"));
            AttachCommand(ref RotateWPCommand, "RotateWP", GSV("RotateWP_selectedArea"), GSV("RotateWP_Selected_Command_Type"));
            AttachCommand(ref PressCommand, "Press", GSV("Press_selectedArea"), GSV("Press_Selected_Command_Type"));
            AttachCommand(ref TapLeftCommand, "Tap_Left", GSV("Tap_Left_selectedArea"), GSV("Tap_Left_Selected_Command_Type"));
            AttachCommand(ref TapRightCommand, "Tap_Right", GSV("Tap_Right_selectedArea"), GSV("Tap_Right_Selected_Command_Type"));
        }
        #endregion


        #region IDisposable

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Cancelling the token lets a pending warning thread exit without redrawing a
                    // disposed dial.
                    WarningThreadToken?.Cancel();
                    WarningThreadToken?.Dispose();
                    vuSmooth.Reset(0);

                    lock (peakHoldLock)
                    {
                        peakHoldEnabled = false;
                        peakHoldTimerArmed = false;
                        peakHoldReleaseActive = false;
                        peakHoldDisplayPercent = 0f;
                        peakHoldMaxPercent = 0;
                        peakHoldLastPercent = 0;
                        // The timer is disposed under the lock, and the callback checks
                        // peakHoldEnabled first, so a late tick does nothing.
                        peakHoldTimer?.Dispose();
                        peakHoldTimer = null;
                    }

                    DetachAllActions();
                    DetachAllTranslationFiles();
                    DetachAllVpotFaderFiles();
                    DetachVUFile();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Only the layout-driven display objects have a layout to reload. Other types are ignored.
        /// </summary>
        internal void ReloadLayout()
        {
            (displayObject as DisplayController.Dial.Dial_Fader)?.ReloadLayout();
            (displayObject as DisplayController.Dial.Dial_Bar)?.ReloadLayout();
            (displayObject as DisplayController.Dial.Dial_VPot)?.ReloadLayout();
        }
    }
}
