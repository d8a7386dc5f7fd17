using BarRaider.SdTools;
using BarRaider.SdTools.Events;
using Midi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static StreamDeck_Midi.PluginActionMCU;

namespace StreamDeck_Midi
{
    public partial class PluginActionMCU : KeypadBase
    {
        private void PrepareFunctionDropdown(string selectedItem = "", bool forceFirstAvailable = false)
        {
            if (SelectedLayoutFile is not null)
            {
                // Keeps only commands of the selected area, and drops pair commands and those
                // whose ID ends in "SelPlusMinus", so those never appear as choosable functions on
                // a single key.
                var Commands = SelectedLayoutFile?.GetCommands()
                    .Where(m => m.Area == settings.selectedArea && (!m.ID.EndsWith("SelPlusMinus") && !m.IsPair)).ToList() ?? [];

                // The list is sorted by display name, not by ID, so the first entry picked as a
                // fallback below depends on names.
                settings.Function = Commands.Select(c => new DisplayMidiItem(c.ID, c.Name, "", ""))
                        .OrderBy(x => x.Name).ToList() ?? [];
            }
            else
            {
                settings.Function = [];
            }

            // A non-blank selectedItem replaces the current choice; if it is not in the new list,
            // selectedFunction becomes null and the not-found handling below applies.
            if (!string.IsNullOrWhiteSpace(selectedItem))
            {
                settings.selectedFunction =
                    settings.Function.Where(m => m.InternalName == selectedItem).Select(m => m.InternalName).FirstOrDefault();
            }

            // Looks the current choice up by InternalName; null when the layout or area changed
            // and the function no longer exists.
            DisplayMidiItem Item = settings.Function.Where(m => m.InternalName == settings.selectedFunction).FirstOrDefault();

            if (Item is null)
            {
                // Function was not found in list
                if (forceFirstAvailable)
                {
                    // With forceFirstAvailable, an empty list leaves selectedFunction as an empty
                    // string rather than null. The fallback only considers entries with no
                    // OptGroup; if every entry has one, the result is null.
                    if (settings.Function.Count > 0)
                        settings.selectedFunction = settings.Function.Where(m => string.IsNullOrWhiteSpace(m.OptGroup)).Select(m => m.InternalName).FirstOrDefault();
                    else
                        settings.selectedFunction = string.Empty;
                }
                else
                {
                    // Display orphaned item.
                    settings.Function.Add(new DisplayMidiItem(settings.selectedFunction, settings.selectedFunctionName + " (Not found)", "", ""));
                }
            }
            else
            {
                // If we found it... then save the function name
                settings.selectedFunctionName = Item.Name;
            }

            // Runs after selectedFunction is final so visibility of dependent controls matches the
            // chosen function.
            ShowHideThings();
        }

        private void ShowHideTrackName()
        {
            // The track-name box is offered only for numbered channel areas such as "Ch.1"; the
            // master area "Ch.Ma" and the area's own LCD function are excluded, e.g. "Ch.3" with
            // "Ch.3LCD" hides it.
            if (settings.selectedArea.StartsWith("Ch.") && settings.selectedArea != "Ch.Ma" && settings.selectedFunction != settings.selectedArea + "LCD")
            {
                settings.showTrackNameBox = true;
            }
            else
            {
                settings.showTrackNameBox = false;
            }
        }

        /// <summary>
        /// Only the eight numbered channel strips; "Ch.Ma" is deliberately absent.
        /// </summary>
        private static List<string> ChannelAreas = new List<string>() { "Ch.1", "Ch.2", "Ch.3", "Ch.4", "Ch.5", "Ch.6", "Ch.7", "Ch.8" };

        /// <summary>
        /// Order here is the order areas are offered; channels come between the time display and
        /// the master channel.
        /// </summary>
        private static List<string> defaultAreas = new List<string>() { "Transport", "Time Display", "Ch.1", "Ch.2", "Ch.3", "Ch.4", "Ch.5", "Ch.6", "Ch.7", "Ch.8", "Ch.Ma" };

        /// <summary>
        /// Shows a warning image for about three seconds, then restores the last image. A new
        /// warning cancels the pending restore of a previous one, so only the newest timer restores
        /// the image.
        /// </summary>
        private void ShowSelectedChannelNotKnown()
        {
            SetImage(ImageCacheController2.ImageController.GetImage(Connection.ContextId, ButtonPosition, System.IO.Path.Combine(Tools.PluginPath, "Images", "SelectedChannelUnkown.png"), false), imageOption.ShowWarning);

            try
            {
                // Cancel can throw if the earlier source was already disposed; any such error is
                // ignored because the old timer only needs to stop.
                ChannelUnknownThreadToken?.Cancel();
            }
            catch { }

            ChannelUnknownThreadToken = new CancellationTokenSource();
            // A dedicated thread per warning is used; it only blocks on the token's wait handle,
            // so it ends either after 3000 ms or as soon as it is cancelled.
            ChannelUnknownThread = new Thread(new ParameterizedThreadStart(ChannelUnknownHandler));
            ChannelUnknownThread.Start(ChannelUnknownThreadToken.Token);
        }

        private void ChannelUnknownHandler(object token)
        {
            CancellationToken CT = (CancellationToken)token;
            // Returns early when cancelled, so waiting on the handle rather than sleeping lets a
            // newer warning stop this one without a delay.
            WaitHandle.WaitAny([CT.WaitHandle], TimeSpan.FromMilliseconds(3000));

            // A cancelled handler must not restore the image, or it would overwrite the newer
            // warning still being shown.
            if (CT.IsCancellationRequested) return;

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MCU:ChannelUnknownHandler [" + Connection.ContextId + " Restoring image after warning image]");

            // LastImageShown is read at restore time, so an image set during the warning is the
            // one that comes back.
            SetImage(LastImageShown, imageOption.RestoreAfterWarning);
        }

        public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload)
        {
            GlobalSettings.ReceivedGlobalSettings(payload);
        }

        /// <summary>
        /// Only state is used; forceState, currentButtonState and iOn are accepted but do not
        /// affect the result.
        /// </summary>
        private void SetState(bool state, bool forceState = false, uint? currentButtonState = null, int iOn = 127)
        {
            // Forwards to the throttler with false rather than forceState, then records the state
            // locally.
            stateThrottler.SetState(state, false);
            CurrentState = state;
        }

        private Task SaveSettings()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GenericMidi:SaveSettings [{Connection.ContextId} {LogSpec()}]");

            try
            {
                // Stays true only while the dynamic content is stripped from settings; the finally
                // block clears it even if saving or restoring throws, so other code never sees the
                // flag stuck.
                DynamicContentRemoved = true;

                // DoNotSave properties (the dropdown lists and derived file names) are taken out
                // of settings before the JObject is built, so only the user's choices are
                // persisted; they must be put back right after, or the next refresh of the
                // settings panel would get empty lists.
                var SavedContent = ContentSaver.SaveDynamicContent(typeof(PluginSettings), settings);

                // The JObject is built synchronously here, before the lists are restored, so the
                // saved payload never contains them even though the returned task may complete
                // later.
                var Task = Connection.SetSettingsAsync(JObject.FromObject(settings));

                ContentSaver.RestoreDynamicContent(typeof(PluginSettings), settings, SavedContent);
                // Sends the restored settings, lists included, to the settings panel; the saved
                // copy and the panel copy therefore differ on purpose.
                SendToPI();

                // Only the save task is returned; the SendToPI task is not awaited by callers of
                // SaveSettings.
                return Task;
            }
            finally
            {
                DynamicContentRemoved = false;
            }
        }

        private Task SendToPI()
        {
            // Nothing is sent while the panel is not showing this key; a completed task is
            // returned so callers can await either way.
            if (IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"MCU:SendToPI [{Connection.ContextId} {LogSpec()}]");
                return Connection.SendToPropertyInspectorAsync(JObject.FromObject(settings));
            }

            return Task.CompletedTask;
        }

        private void SendPopupWindowToPI(string popupWindowPath)
        {
            // A blank path sends nothing, so the panel only opens a popup when a path is given.
            if (IsVisibleInPropertyInspector && !string.IsNullOrEmpty(popupWindowPath))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"MCU:SendPopupWindowToPI [{Connection.ContextId} {popupWindowPath}]");
                Connection.SendToPropertyInspectorAsync(new JObject() { { "action", "showPopupWindow" }, { "path", popupWindowPath } });
            }
        }

        private Task SaveGlobalSettings()
        {
            return GlobalSettings.SaveGlobalSettings(Connection);
        }

        public override void OnTick()
        {
        }

        /// <summary>
        /// Redraws with value 127, the same default as iOn in SetState.
        /// </summary>
        public override void SecondActivation()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"MCU:SecondActivation [{Connection.ContextId} {LogSpec()}]");
            ShowValue(true, 127);
        }

        /// <summary>
        /// Persisted key settings. Short JsonProperty names keep the stored and transmitted JSON
        /// small; renaming one would make earlier saved settings lose that value. Properties marked
        /// DoNotSave are rebuilt at runtime and removed during SaveSettings.
        /// </summary>
        public class PluginSettings : ILogSettings
        {
            /// <summary>
            /// Defaults for a new key: the Generic layout, device 1, and the transport Play
            /// function, matching an entry that exists in the "Transport" area.
            /// </summary>
            public static PluginSettings CreateDefaultSettings()
            {
                PluginSettings instance = new PluginSettings()
                {
                    showfader = false,
                    sendFaderTouch = true,

                    selectedMackieLayout = "Generic.xml",
                    selectedLayoutName = "Generic",

                    SelectedDeviceNumber = "1",

                    selectedMidiInPort = "Daw2Mackie",
                    selectedMidiOutPort = "Mackie2Daw",
                    faderSpeed = 50,
                    showrotary = false,
                    rotarySpeed = 50,
                    rotaryDirectionCW = true,
                    rotaryDirectionCCW = false,
                    faderDirectionUp = true,
                    faderDirectionDown = false,

                    selectedArea = "Transport",
                    selectedFunction = "TRA.Play",

                    selectedfaderDisplay = "Design",
                    selectedfaderText = "None",

                    showTrackNameBox = false,
                    selectedtrackNameDisplay = "No",

                    selectedrotaryDisplay = Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),

                    showswitchmode = false,
                    showBackgroundImageSelection = false,
                    showImageFolderSelection = false,
                    showFaderImageSelection = false,

                    enableLogging = false,

                    backgroundImage = string.Empty,
                    backgroundImageFilename = string.Empty,
                    backgroundImageFullPath = string.Empty,

                    ImageFolder = string.Empty,
                    ImageFolderFilename = string.Empty,
                    ImageFolderFullPath = string.Empty,

                    FaderImage = string.Empty,
                    FaderImageFilename = string.Empty,
                    FaderImageFullPath = string.Empty,

                    selectedfaderBackground = "Dark",
                    selectedfaderHandle = "Blue",
                    selectedfaderOrientation = "Vertical",
                    selectedfaderScale = "10db",
                    faderFull = true,
                    selectedpaddingBottom = "0",
                    selectedpaddingTop = "0",
                    showPadding = false,
                    showButtonType = false,
                    currentVpotDirectionIsCW = true,

                    vPotBW = false,
                    VpotDirectionSwitchTime = "700",

                    VUImage = string.Empty,
                    VUImageFilename = string.Empty,
                    VUImageFullPath = string.Empty,
                    showVUImageSelection = false
                };

                // Lists such as Function and Area are left null here; they are filled when
                // dropdowns are prepared.
                return instance;
            }

            [JsonProperty(PropertyName = "i9")]
            public bool ShowNewVersionMessage { get; set; }

            [JsonProperty(PropertyName = "i9h")]
            public string versionMessage { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "ly")]
            public List<DisplayMidiItem> layout { get; set; }

            [JsonProperty(PropertyName = "sly")]
            public string selectedMackieLayout { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "A")]
            public List<DisplayMidiItem> Area { get; set; }

            [JsonProperty(PropertyName = "sA")]
            public string selectedArea { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "F")]
            public List<DisplayMidiItem> Function { get; set; }

            [JsonProperty(PropertyName = "sF")]
            public string selectedFunction { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mo")]
            public List<DisplayMidiItem> MidiOutPort { get; set; }

            [JsonProperty(PropertyName = "smo")]
            public string selectedMidiOutPort { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi")]
            public List<DisplayMidiItem> MidiInPort { get; set; }

            [JsonProperty(PropertyName = "smi")]
            public string selectedMidiInPort { get; set; }

            [JsonProperty(PropertyName = "sr")]
            public bool showrotary { get; set; }

            [JsonProperty(PropertyName = "sf")]
            public bool showfader { get; set; }

            [JsonProperty(PropertyName = "sfat")]
            public bool sendFaderTouch { get; set; }

            [JsonProperty(PropertyName = "spw")]
            public string ShowPopupWindow { get; set; }

            [JsonProperty(PropertyName = "el")]
            public bool enableLogging { get; set; }

            [JsonProperty(PropertyName = "fas")]
            public int faderSpeed { get; set; }

            [JsonProperty(PropertyName = "ros")]
            public int rotarySpeed { get; set; }

            [JsonProperty(PropertyName = "fdu")]
            public bool faderDirectionUp { get; set; }

            [JsonProperty(PropertyName = "fdd")]
            public bool faderDirectionDown { get; set; }

            [JsonProperty(PropertyName = "rcw")]
            public bool rotaryDirectionCW { get; set; }

            [JsonProperty(PropertyName = "rccw")]
            public bool rotaryDirectionCCW { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "fd")]
            public List<DisplayMidiItem> faderDisplay { get; set; }

            [JsonProperty(PropertyName = "fpc")]
            public string faderAddDesign { get; set; }

            [JsonProperty(PropertyName = "ots")]
            public bool showOnlyTouchMessage { get; set; }

            [JsonProperty(PropertyName = "sfd")]
            public string selectedfaderDisplay { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "rd")]
            public List<DisplayMidiItem> rotaryDisplay { get; set; }

            [JsonProperty(PropertyName = "srd")]
            public string selectedrotaryDisplay { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sml")]
            public string switchmodelabel { get; set; }

            [JsonProperty(PropertyName = "ssm")]
            public bool showswitchmode { get; set; }

            [JsonProperty(PropertyName = "swm")]
            public bool switchmode { get; set; }


            [JsonProperty(PropertyName = "sif")]
            public bool showImageFolderSelection { get; set; }

            [JsonProperty(PropertyName = "if")]
            public string ImageFolder { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "iff")]
            public string ImageFolderFilename { get; set; }


            [JsonProperty(PropertyName = "sbi")]
            public bool showBackgroundImageSelection { get; set; }

            [JsonProperty(PropertyName = "bi")]
            public string backgroundImage { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "bif")]
            public string backgroundImageFilename { get; set; }

            [JsonProperty(PropertyName = "sbb")]
            public bool showbackgroundImageButton { get; set; }

            [JsonProperty(PropertyName = "sib")]
            public bool showImageFolderButton { get; set; }

            [JsonProperty(PropertyName = "sbx")]
            public bool showbackgroundImageExplainButton { get; set; }

            [JsonProperty(PropertyName = "six")]
            public bool showImageFolderExplainButton { get; set; }

            [JsonProperty(PropertyName = "si")]
            public bool showInit { get; set; }


            [DoNotSave]
            [JsonProperty(PropertyName = "td")]
            public List<DisplayMidiItem> trackNameDisplay { get; set; }

            [JsonProperty(PropertyName = "std")]
            public string selectedtrackNameDisplay { get; set; }

            [JsonProperty(PropertyName = "stb")]
            public bool showTrackNameBox { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "ft")]
            public List<DisplayMidiItem> faderText { get; set; }

            [JsonProperty(PropertyName = "sft")]
            public string selectedfaderText { get; set; }

            [JsonProperty(PropertyName = "sfis")]
            public bool showFaderImageSelection { get; set; }

            [JsonProperty(PropertyName = "fai")]
            public string FaderImage { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "faif")]
            public string FaderImageFilename { get; set; }

            [JsonProperty(PropertyName = "sfib")]
            public bool showFaderImageButton { get; set; }

            [JsonProperty(PropertyName = "sfx")]
            public bool showFaderImageExplainButton { get; set; }

            /// <summary>
            /// Unlike the other dropdown lists, fader design lists and padding lists carry no
            /// DoNotSave, so they are stored with the settings.
            /// </summary>
            [JsonProperty(PropertyName = "fb")]
            public List<DisplayMidiItem> faderBackground { get; set; }

            [JsonProperty(PropertyName = "sfb")]
            public string selectedfaderBackground { get; set; }

            [JsonProperty(PropertyName = "fh")]
            public List<DisplayMidiItem> faderHandle { get; set; }

            [JsonProperty(PropertyName = "sfh")]
            public string selectedfaderHandle { get; set; }

            [JsonProperty(PropertyName = "fo")]
            public List<DisplayMidiItem> faderOrientation { get; set; }

            [JsonProperty(PropertyName = "sfo")]
            public string selectedfaderOrientation { get; set; }

            [JsonProperty(PropertyName = "fs")]
            public List<DisplayMidiItem> faderScale { get; set; }

            [JsonProperty(PropertyName = "sfs")]
            public string selectedfaderScale { get; set; }

            [JsonProperty(PropertyName = "shfd")]
            public bool showfaderdesign { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sfol")]
            public string faderOrientationLabel { get; set; }

            [JsonProperty(PropertyName = "sfvu")]
            public bool showfaderVUCheckbox { get; set; }

            [JsonProperty(PropertyName = "ff")]
            public bool faderFull { get; set; }

            [JsonProperty(PropertyName = "fl")]
            public bool faderLower { get; set; }

            [JsonProperty(PropertyName = "fu")]
            public bool faderUpper { get; set; }

            [JsonProperty(PropertyName = "pt")]
            public List<DisplayMidiItem> paddingTop { get; set; }

            [JsonProperty(PropertyName = "spt")]
            public string selectedpaddingTop { get; set; }

            [JsonProperty(PropertyName = "pb")]
            public List<DisplayMidiItem> paddingBottom { get; set; }

            [JsonProperty(PropertyName = "spb")]
            public string selectedpaddingBottom { get; set; }

            [JsonProperty(PropertyName = "sp")]
            public bool showPadding { get; set; }

            [JsonProperty(PropertyName = "sbt")]
            public bool showButtonType { get; set; }

            [JsonProperty(PropertyName = "smw")]
            public bool showMultiActionWarning { get; set; }

            [JsonProperty(PropertyName = "pv")]
            public string pluginVersion { get; set; }

            [JsonProperty(PropertyName = "vpc")]
            public string vPotAddDesign { get; set; }

            [JsonProperty(PropertyName = "dst")]
            public string VpotDirectionSwitchTime { get; set; }

            [JsonProperty(PropertyName = "dsts")]
            public bool showVpotDirectionSwitchTime { get; set; }

            [JsonProperty(PropertyName = "a1")]
            public string backgroundImageFullPath { get; set; }

            [JsonProperty(PropertyName = "a2")]
            public string ImageFolderFullPath { get; set; }
            [JsonProperty(PropertyName = "a3")]
            public string FaderImageFullPath { get; set; }

            [JsonProperty(PropertyName = "a4")]
            public string selectedLayoutName { get; set; }

            [JsonProperty(PropertyName = "a5")]
            public string selectedSectionName { get; set; }

            [JsonProperty(PropertyName = "a6")]
            public string selectedFunctionName { get; set; }

            /// <summary>
            /// Nullable so that an unset value can be told apart from an explicit horizontal
            /// choice.
            /// </summary>
            [JsonProperty(PropertyName = "a7")]
            public bool? PersonalFaderIsVertical { get; set; }

            [JsonProperty(PropertyName = "a8")]
            public string VUImageFullPath { get; set; }

            [JsonProperty(PropertyName = "cvd")]
            public bool currentVpotDirectionIsCW { get; set; }

            [JsonProperty(PropertyName = "rcbw")]
            public bool vPotBW { get; set; }

            [JsonProperty(PropertyName = "sdk")]
            public bool vPotShowDirectionOnKnob { get; set; }

            [JsonProperty(PropertyName = "sdb")]
            public bool vPotShowDirectionOnBackground { get; set; }

            [JsonProperty(PropertyName = "vuis")]
            public bool showVUImageSelection { get; set; }

            [JsonProperty(PropertyName = "vui")]
            public string VUImage { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "vuif")]
            public string VUImageFilename { get; set; }

            [JsonProperty(PropertyName = "vuib")]
            public bool showVUImageButton { get; set; }

            [JsonProperty(PropertyName = "vuix")]
            public bool showVUImageExplainButton { get; set; }

            [JsonProperty(PropertyName = "dvu")]
            public bool VUDisplayOnButton { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "dn")]
            public List<DisplayMidiItem> DeviceNumber { get; set; }

            [JsonProperty(PropertyName = "sdn")]
            public string SelectedDeviceNumber { get; set; }

            [JsonProperty(PropertyName = "dp")]
            public bool DeselectPreviousChannel { get; set; }

            [JsonProperty(PropertyName = "sdp")]
            public bool ShowDeselectPreviousChannel { get; set; }

            /// <summary>
            /// Also serialized, so the log identifier travels with the settings.
            /// </summary>
            [JsonProperty(PropertyName = "id")]
            public string LogID { get; set; }
        }

        private partial class PluginSettings_Old
        {
            /// <summary>
            /// Unlike the current defaults, layout and MIDI port names default to empty here, and
            /// the rotary display is "Ring" instead of a file path.
            /// </summary>
            public static PluginSettings_Old CreateDefaultSettings()
            {
                PluginSettings_Old instance = new PluginSettings_Old()
                {
                    showfader = false,
                    sendFaderTouch = true,
                    selectedLayout = string.Empty,
                    selectedLayoutName = string.Empty,
                    showrotary = false,
                    selectedMidiInPort = string.Empty,
                    selectedMidiOutPort = string.Empty,
                    faderSpeed = 50,
                    rotarySpeed = 50,
                    rotaryDirectionCW = true,
                    rotaryDirectionCCW = false,
                    faderDirectionUp = true,
                    faderDirectionDown = false,

                    selectedArea = "Transport",
                    selectedFunction = "TRA.Play",

                    selectedfaderDisplay = "Design",
                    selectedfaderText = "None",

                    showTrackNameBox = false,
                    selectedtrackNameDisplay = "No",

                    selectedrotaryDisplay = "Ring",

                    showswitchmode = false,
                    showBackgroundImageSelection = false,
                    showImageFolderSelection = false,
                    showFaderImageSelection = false,

                    enableLogging = false,

                    backgroundImage = string.Empty,
                    backgroundImageFilename = string.Empty,
                    backgroundImageFullPath = string.Empty,

                    ImageFolder = string.Empty,
                    ImageFolderFilename = string.Empty,
                    ImageFolderFullPath = string.Empty,

                    FaderImage = string.Empty,
                    FaderImageFilename = string.Empty,
                    FaderImageFullPath = string.Empty,

                    selectedfaderBackground = "Dark",
                    selectedfaderHandle = "Blue",
                    selectedfaderOrientation = "Vertical",
                    selectedfaderScale = "10db",
                    faderFull = true,
                    selectedpaddingBottom = "0",
                    selectedpaddingTop = "0",
                    showPadding = false,
                    showButtonType = false
                };

                return instance;
            }

            [JsonProperty(PropertyName = "layout")]
            public List<DisplayMidiItem> layout { get; set; }

            [JsonProperty(PropertyName = "selectedLayout")]
            public string selectedLayout { get; set; }

            [JsonProperty(PropertyName = "Area")]
            public List<DisplayMidiItem> Area { get; set; }

            [JsonProperty(PropertyName = "selectedArea")]
            public string selectedArea { get; set; }

            [JsonProperty(PropertyName = "Function")]
            public List<DisplayMidiItem> Function { get; set; }

            [JsonProperty(PropertyName = "selectedFunction")]
            public string selectedFunction { get; set; }

            [JsonProperty(PropertyName = "MidiOutPort")]
            public List<DisplayMidiItem> MidiOutPort { get; set; }

            [JsonProperty(PropertyName = "selectedMidiOutPort")]
            public string selectedMidiOutPort { get; set; }

            [JsonProperty(PropertyName = "MidiInPort")]
            public List<DisplayMidiItem> MidiInPort { get; set; }

            [JsonProperty(PropertyName = "selectedMidiInPort")]
            public string selectedMidiInPort { get; set; }

            [JsonProperty(PropertyName = "showrotary")]
            public bool showrotary { get; set; }

            [JsonProperty(PropertyName = "showfader")]
            public bool showfader { get; set; }

            [JsonProperty(PropertyName = "sendFaderTouch")]
            public bool sendFaderTouch { get; set; }

            [JsonProperty(PropertyName = "showPopupWindow")]
            public string showPopupWindow { get; set; }

            [JsonProperty(PropertyName = "enableLogging")]
            public bool enableLogging { get; set; }

            [JsonProperty(PropertyName = "faderSpeed")]
            public int faderSpeed { get; set; }

            [JsonProperty(PropertyName = "rotarySpeed")]
            public int rotarySpeed { get; set; }

            [JsonProperty(PropertyName = "faderDirectionUp")]
            public bool faderDirectionUp { get; set; }

            [JsonProperty(PropertyName = "faderDirectionDown")]
            public bool faderDirectionDown { get; set; }

            [JsonProperty(PropertyName = "rotaryDirectionCW")]
            public bool rotaryDirectionCW { get; set; }

            [JsonProperty(PropertyName = "rotaryDirectionCCW")]
            public bool rotaryDirectionCCW { get; set; }

        }
    }
}
