namespace StreamDeck_Midi
{
    using BarRaider.SdTools;
    using Microsoft.Win32;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Timers;
    using Midi;
    using Newtonsoft.Json;
    using SkiaSharp;


    public partial class PluginActionMCU : KeypadBase
    {
        /// <summary>
        /// Shape of the settings as older saved configurations stored them, kept only so those
        /// payloads can still be deserialized. Field names must keep matching the stored JSON keys
        /// exactly.
        /// </summary>
        private partial class PluginSettings_Old
        {
            /// <summary>
            /// Each List&lt;DisplayMidiItem&gt; holds the choices offered for a setting, and the
            /// string property after it holds the selected choice. A selected value that is absent
            /// from its list is not rejected on read.
            /// </summary>
            [JsonProperty(PropertyName = "faderDisplay")]
            public List<DisplayMidiItem> faderDisplay { get; set; }
            [JsonProperty(PropertyName = "selectedfaderDisplay")]
            public string selectedfaderDisplay { get; set; }
            [JsonProperty(PropertyName = "rotaryDisplay")]
            public List<DisplayMidiItem> rotaryDisplay { get; set; }
            [JsonProperty(PropertyName = "selectedrotaryDisplay")]
            public string selectedrotaryDisplay { get; set; }
            [JsonProperty(PropertyName = "switchmodelabel")]
            public string switchmodelabel { get; set; }
            [JsonProperty(PropertyName = "showswitchmode")]
            public bool showswitchmode { get; set; }
            [JsonProperty(PropertyName = "switchmode")]
            public bool switchmode { get; set; }
            [JsonProperty(PropertyName = "showImageFolderSelection")]
            public bool showImageFolderSelection { get; set; }
            [JsonProperty(PropertyName = "ImageFolder")]
            public string ImageFolder { get; set; }
            [JsonProperty(PropertyName = "ImageFolderFilename")]
            public string ImageFolderFilename { get; set; }
            [JsonProperty(PropertyName = "showBackgroundImageSelection")]
            public bool showBackgroundImageSelection { get; set; }
            [JsonProperty(PropertyName = "backgroundImage")]
            public string backgroundImage { get; set; }
            [JsonProperty(PropertyName = "backgroundImageFilename")]
            public string backgroundImageFilename { get; set; }
            [JsonProperty(PropertyName = "showbackgroundImageButton")]
            public bool showbackgroundImageButton { get; set; }
            [JsonProperty(PropertyName = "showImageFolderButton")]
            public bool showImageFolderButton { get; set; }
            [JsonProperty(PropertyName = "showbackgroundImageExplainButton")]
            public bool showbackgroundImageExplainButton { get; set; }
            [JsonProperty(PropertyName = "showImageFolderExplainButton")]
            public bool showImageFolderExplainButton { get; set; }
            [JsonProperty(PropertyName = "showInit")]
            public bool showInit { get; set; }
            [JsonProperty(PropertyName = "showMain")]
            public bool showMain { get; set; }
            /// <summary>
            /// The Init lists and selections hold the startup layout and port choices. The selected
            /// port entries are plain strings, so a saved port that no longer exists still
            /// deserializes.
            /// </summary>
            [JsonProperty(PropertyName = "layoutInit")]
            public List<DisplayMidiItem> layoutInit { get; set; }
            [JsonProperty(PropertyName = "MidiOutPortInit")]
            public List<DisplayMidiItem> MidiOutPortInit { get; set; }
            [JsonProperty(PropertyName = "MidiInPortInit")]
            public List<DisplayMidiItem> MidiInPortInit { get; set; }
            [JsonProperty(PropertyName = "selectedLayoutInit")]
            public string selectedLayoutInit { get; set; }
            [JsonProperty(PropertyName = "selectedMidiOutPortInit")]
            public string selectedMidiOutPortInit { get; set; }
            [JsonProperty(PropertyName = "selectedMidiInPortInit")]
            public string selectedMidiInPortInit { get; set; }
            [JsonProperty(PropertyName = "trackNameDisplay")]
            public List<DisplayMidiItem> trackNameDisplay { get; set; }
            [JsonProperty(PropertyName = "selectedtrackNameDisplay")]
            public string selectedtrackNameDisplay { get; set; }
            [JsonProperty(PropertyName = "showTrackNameBox")]
            public bool showTrackNameBox { get; set; }
            [JsonProperty(PropertyName = "faderText")]
            public List<DisplayMidiItem> faderText { get; set; }
            [JsonProperty(PropertyName = "selectedfaderText")]
            public string selectedfaderText { get; set; }
            [JsonProperty(PropertyName = "showFaderImageSelection")]
            public bool showFaderImageSelection { get; set; }
            [JsonProperty(PropertyName = "FaderImage")]
            public string FaderImage { get; set; }
            [JsonProperty(PropertyName = "FaderImageFilename")]
            public string FaderImageFilename { get; set; }
            [JsonProperty(PropertyName = "showFaderImageButton")]
            public bool showFaderImageButton { get; set; }
            [JsonProperty(PropertyName = "showFaderImageExplainButton")]
            public bool showFaderImageExplainButton { get; set; }
            [JsonProperty(PropertyName = "faderBackground")]
            public List<DisplayMidiItem> faderBackground { get; set; }
            [JsonProperty(PropertyName = "selectedfaderBackground")]
            public string selectedfaderBackground { get; set; }
            [JsonProperty(PropertyName = "faderHandle")]
            public List<DisplayMidiItem> faderHandle { get; set; }
            [JsonProperty(PropertyName = "selectedfaderHandle")]
            public string selectedfaderHandle { get; set; }
            [JsonProperty(PropertyName = "faderOrientation")]
            public List<DisplayMidiItem> faderOrientation { get; set; }
            [JsonProperty(PropertyName = "selectedfaderOrientation")]
            public string selectedfaderOrientation { get; set; }
            [JsonProperty(PropertyName = "faderScale")]
            public List<DisplayMidiItem> faderScale { get; set; }
            [JsonProperty(PropertyName = "selectedfaderScale")]
            public string selectedfaderScale { get; set; }
            [JsonProperty(PropertyName = "showfaderdesign")]
            public bool showfaderdesign { get; set; }
            [JsonProperty(PropertyName = "faderFull")]
            public bool faderFull { get; set; }
            [JsonProperty(PropertyName = "faderLower")]
            public bool faderLower { get; set; }
            [JsonProperty(PropertyName = "faderUpper")]
            public bool faderUpper { get; set; }
            [JsonProperty(PropertyName = "paddingTop")]
            public List<DisplayMidiItem> paddingTop { get; set; }
            [JsonProperty(PropertyName = "selectedpaddingTop")]
            public string selectedpaddingTop { get; set; }
            [JsonProperty(PropertyName = "paddingBottom")]
            public List<DisplayMidiItem> paddingBottom { get; set; }
            [JsonProperty(PropertyName = "selectedpaddingBottom")]
            public string selectedpaddingBottom { get; set; }
            [JsonProperty(PropertyName = "showPadding")]
            public bool showPadding { get; set; }
            [JsonProperty(PropertyName = "showButtonType")]
            public bool showButtonType { get; set; }
            [JsonProperty(PropertyName = "showMultiActionWarning")]
            public bool showMultiActionWarning { get; set; }
            /// <summary>
            /// The stored key is "pv" while the property is pluginVersion. Renaming the
            /// JsonProperty would make older saved values read as null.
            /// </summary>
            [JsonProperty(PropertyName = "pv")]
            public string pluginVersion { get; set; }
            /// <summary>
            /// These properties carry no JsonProperty attribute, so Newtonsoft.Json matches them by
            /// their C# names. Renaming one stops older saved values from loading into it.
            /// </summary>
            public string backgroundImageFullPath { get; set; }
            public string ImageFolderFullPath { get; set; }
            public string FaderImageFullPath { get; set; }
            public string selectedLayoutName { get; set; }
            public string selectedSectionName { get; set; }
            public string selectedFunctionName { get; set; }
            /// <summary>
            /// Nullable so that an absent key stays distinct from a stored false. A settings
            /// payload without this key leaves it null.
            /// </summary>
            public bool? PersonalFaderIsVertical { get; set; }


        }

        /// <summary>
        /// Pairs one message with the key and direction state it arrived with, so a handler
        /// receives them together.
        /// </summary>
        private class EventData
        {
            public Midi.Messages.IMessage Message { get; set; }
            /// <summary>
            /// Records whether the key was held when the message was captured, so later handling
            /// does not depend on the key's current state.
            /// </summary>
            public bool KeyIsPressed { get; set; }
            /// <summary>
            /// True for a message that came in, false for one that went out. The same message type
            /// is used in both directions, so only this flag tells them apart.
            /// </summary>
            public bool IsReceived { get; set; }
        }

        /// <summary>
        /// Image display states in a warning sequence. None is 0, so a freshly declared or default
        /// field starts with no warning shown.
        /// </summary>
        private enum imageOption
        {
            None = 0,
            ShowWarning = 1,
            /// <summary>
            /// Marks that the warning is showing and the previous image should be put back
            /// afterwards. It is distinct from ShowWarning so the restore step happens only once.
            /// </summary>
            RestoreAfterWarning = 2
        }
    }
}
