using System;
using System.Collections.Generic;

using BarRaider.SdTools;

using Midi.Enums;

using Newtonsoft.Json;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Settings for one MCU-mode rotary dial, split into rotate, rotate while pressed, press, tap
    /// left and tap right, plus layout, device and logging options. Every property is serialized by
    /// Newtonsoft.Json under the short name in its JsonProperty attribute, so renaming a C#
    /// property is harmless but changing a short name orphans values already stored under the old
    /// name.
    /// </summary>
    class PluginSettings_DialMCU : PluginSettings_DialBase, ILogSettings
    {
        /// <summary>
        /// Written into Version by CreateDefaultSettings. Settings that were saved without a "ver"
        /// value read back with Version as null, which keeps them distinguishable from settings
        /// made by this factory.
        /// </summary>
        internal const int PropertyVersion = 1;

        /// <summary>
        /// Builds the settings for a newly placed dial. Any property not set here keeps its CLR
        /// default: false for bools and null for strings and lists. Code reading the selected
        /// command types, icon paths or translation files must therefore allow for null.
        /// </summary>
        public static PluginSettings_DialMCU CreateDefaultSettings()
        {
            // The ShouldILog check comes first so that no log call is made when logging is off.
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Dial:PluginSettings");


            // Numeric values such as the CC range, the step and the selection time are stored as
            // strings, as are enum choices (stored via ToString or nameof). Whatever reads them
            // back has to parse them and cope with text that is not a number or not a member name.
            PluginSettings_DialMCU settings = new PluginSettings_DialMCU
            {
                Rotate_selectedArea = "Ch.1",
                Rotate_Selected_Command_Type = "Ch.1Pot",
                Rotate_CC_Max = "127",
                Rotate_CC_Min = "0",
                Rotate_CC_Step = "1",
                Rotate_Knob_Selected_Span = "Vol",

                Rotate_Knob_Display_Full = false,
                Rotate_Knob_Display_Half = true,

                Rotate_Knob_Selected_Type = System.IO.Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
                Rotate_Selected_Text = "Number",
                Rotate_Selected_Title = "T",

                Rotate_Fader_Selected_Type = System.IO.Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Gradient", "Fader.xml"),
                Rotate_Selected_AvoidCollision = "Move",

                Rotate_Title_Color = "#ffffff",
                Rotate_Title_Background = "#00000077",
                Rotate_Value_Color = "#ffffff",
                Rotate_TitleText = "",
                Rotate_Section_Show = true,
                Rotate_SendFaderTouch = false,
                Rotate_SelectedTitlePosition = "Overlap",

                Rotate_SelectedStepType = StepType.Variable.ToString(),

                RotateWP_selectedArea = WheelMode.None.ToString(),
                RotateWP_CC_Max = "127",
                RotateWP_CC_Min = "0",
                RotateWP_CC_Step = "1",
                RotateWP_Selected_Display = "None",
                RotateWP_Selected_Text = "Number",
                RotateWP_Section_Show = true,
                RotateWP_SendFaderTouch = false,
                RotateWP_showItemSelectionTime = "700",
                RotateWP_selectedSelectOption = "No",
                RotateWP_SelectedStepType = StepType.Variable.ToString(),

                Press_selectedArea = PressMode.None.ToString(),
                Press_ShowStateIcon = false,
                Press_ShowLargeIcons = false,
                Press_Section_Show = true,

                Tap_Right_selectedArea = TapMode.None.ToString(),
                Tap_Right_Section_Show = true,
                Tap_Right_ShowLargeIcons = false,

                Tap_Left_selectedArea = TapMode.None.ToString(),
                Tap_Left_Section_Show = true,
                Tap_Left_ShowLargeIcons = false,

                selectedMackieLayout = "Generic.xml",
                selectedLayoutName = "Generic",

                SelectedDeviceNumber = 1.ToString(),
                selectedMidiInPort = DeviceOptions.MidiInPort.Daw2Mackie.ToString(),
                selectedMidiOutPort = DeviceOptions.MidiOutPort.Mackie2Daw.ToString(),

                Rotate_Selected_Display_Type = nameof(PresentationType.knob),

                Version = PropertyVersion
            };

            // Returns a new instance on every call, so callers may change it without affecting
            // other dials.
            return settings;
        }

        /// <summary>
        /// Nullable, so a missing "ver" stays null instead of becoming 0.
        /// </summary>
        [JsonProperty(PropertyName = "ver")]
        public int? Version { get; set; }

        #region Factory

        /// <summary>
        /// Plain bools not set by the factory start out false.
        /// </summary>
        [JsonProperty(PropertyName = "ksso")]
        public bool KeepSingleSectionOpen { get; set; }

        [JsonProperty(PropertyName = "ecas")]
        public bool ShowExpandButton { get; set; }

        #region Collapse

        /// <summary>
        /// The CollapsableBox sections that the factory sets (rotate, rotate while pressed, press
        /// and both taps) start expanded. The options and custom layout sections start collapsed
        /// because false is the bool default.
        /// </summary>
        [CollapsableBox]
        [JsonProperty(PropertyName = "srs")]
        public bool Rotate_Section_Show { get; set; }

        [CollapsableBox]
        [JsonProperty(PropertyName = "swps")]
        public bool RotateWP_Section_Show { get; set; }

        [CollapsableBox]
        [JsonProperty(PropertyName = "sps")]
        public bool Press_Section_Show { get; set; }

        [CollapsableBox]
        [JsonProperty(PropertyName = "sss")]
        public bool Tap_Right_Section_Show { get; set; }

        [CollapsableBox]
        [JsonProperty(PropertyName = "sss_tl")]
        public bool Tap_Left_Section_Show { get; set; }

        [CollapsableBox]
        [JsonProperty(PropertyName = "sos")]
        public bool Options_Section_Show { get; set; }

        [CollapsableBox]
        [JsonProperty(PropertyName = "s15")]
        public bool CustomLayout_Section_Show { get; set; }

        /// <summary>
        /// These sc flags are nullable bool, so null ("never set") stays distinct from false after
        /// a save and reload.
        /// </summary>
        [JsonProperty(PropertyName = "sc1")]
        public bool? Layout_ShowSectionActive { get; set; }

        [JsonProperty(PropertyName = "sc2")]
        public bool? Rotate_ShowSectionActive { get; set; }

        [JsonProperty(PropertyName = "sc3")]
        public bool? RotateWP_ShowSectionActive { get; set; }

        [JsonProperty(PropertyName = "sc4")]
        public bool? Press_ShowSectionActive { get; set; }

        [JsonProperty(PropertyName = "sc5")]
        public bool? Tap_Left_ShowSectionActive { get; set; }

        [JsonProperty(PropertyName = "sc6")]
        public bool? Tap_Right_ShowSectionActive { get; set; }

        #endregion Collapse

        [JsonProperty(PropertyName = "i9")]
        public bool ShowNewVersionMessage { get; set; }

        [JsonProperty(PropertyName = "i9h")]
        public string versionMessage { get; set; }

        #endregion Factory

        #region Dial Rotation

        /// <summary>
        /// DoNotSave lists hold the choices offered in the settings UI, while the paired "...s"
        /// string holds what was picked. This list is not set by the factory, so it is null on a
        /// new dial until filled.
        /// </summary>
        [DoNotSave]
        [JsonProperty(PropertyName = "g8")]
        public List<DisplayMidiItem> Rotate_Area { get; set; }

        /// <summary>
        /// Matched against entries of Rotate_Area. The factory default is "Ch.1", which pairs with
        /// the "Ch.1Pot" command type below, so changing one default likely means changing the
        /// other.
        /// </summary>
        [JsonProperty(PropertyName = "g8s")]
        public string Rotate_selectedArea { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "g7")]
        public List<DisplayMidiItem> Rotate_Function { get; set; }

        [JsonProperty(PropertyName = "g7s")]
        public string Rotate_Selected_Command_Type { get; set; }

        /// <summary>
        /// The "...n" fields sit next to the selected values and hold a separate string for each,
        /// so a value and its name can be read independently.
        /// </summary>
        [JsonProperty(PropertyName = "g7sn")]
        public string Rotate_Selected_Command_TypeName { get; set; }


        [JsonProperty(PropertyName = "g8sn")]
        public string Rotate_selectedAreaName { get; set; }

        /// <summary>
        /// Kept as strings. The defaults "0", "127" and "1" give a span of 0 to 127 in single
        /// steps, which is 128 positions.
        /// </summary>
        [JsonProperty(PropertyName = "a2")]
        public string Rotate_CC_Min { get; set; }

        [JsonProperty(PropertyName = "a3")]
        public string Rotate_CC_Max { get; set; }

        [JsonProperty(PropertyName = "a4")]
        public string Rotate_CC_Step { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "a5")]
        public List<DisplayMidiItem> Rotate_Display_Type { get; set; }

        /// <summary>
        /// Set by the factory to nameof(PresentationType.knob). That stores the member name, so
        /// renaming the enum member changes the stored text and breaks matching for values saved
        /// under the old name.
        /// </summary>
        [JsonProperty(PropertyName = "a5s")]
        public string Rotate_Selected_Display_Type { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "c0")]
        public List<DisplayMidiItem> Rotate_Text { get; set; }

        [JsonProperty(PropertyName = "c0s")]
        public string Rotate_Selected_Text { get; set; }

        [JsonProperty(PropertyName = "c1")]
        public string Rotate_Value_Color { get; set; }

        /// <summary>
        /// The factory sets this to an explicit empty string rather than leaving it null.
        /// </summary>
        [JsonProperty(PropertyName = "b5")]
        public string Rotate_TitleText { get; set; }

        [JsonProperty(PropertyName = "b6")]
        public string Rotate_Title_Color { get; set; }

        /// <summary>
        /// An eight-digit hex colour. The default "#00000077" has the last two digits as alpha, so
        /// the black title background is partly transparent.
        /// </summary>
        [JsonProperty(PropertyName = "b8")]
        public string Rotate_Title_Background { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "h0")]
        public List<DisplayMidiItem> Rotate_Title { get; set; }

        [JsonProperty(PropertyName = "h0s")]
        public string Rotate_Selected_Title { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "rtp")]
        public List<DisplayMidiItem> Rotate_TitlePosition { get; set; }

        [JsonProperty(PropertyName = "srtp")]
        public string Rotate_SelectedTitlePosition { get; set; }

        #region Labels
        /// <summary>
        /// These label strings are not set by the factory, so they start out null.
        /// </summary>
        [JsonProperty(PropertyName = "rtx1l")]
        public string Rotate_Value_Color_Label { get; set; }

        [JsonProperty(PropertyName = "rnx1l")]
        public string Rotate_Title_Color_Label { get; set; }

        [JsonProperty(PropertyName = "rny1l")]
        public string Rotate_Title_Background_Label { get; set; }

        #endregion Labels

        #region Display
        /// <summary>
        /// The "Show" flags in this region are not set by the factory, so on a new dial they are
        /// all false.
        /// </summary>
        [JsonProperty(PropertyName = "a0")]
        public bool Rotate_ShowProperties { get; set; }

        [JsonProperty(PropertyName = "h1")]
        public bool Rotate_ShowSpanStep { get; set; }

        [JsonProperty(PropertyName = "h2")]
        public bool Rotate_ShowSingleStep { get; set; }

        [JsonProperty(PropertyName = "rcs4")]
        public bool Rotate_ShowDisplayOptions { get; set; }

        [JsonProperty(PropertyName = "a6")]
        public bool Rotate_Knob_Show { get; set; }

        [JsonProperty(PropertyName = "b2")]
        public bool Rotate_Fader_Show { get; set; }

        [JsonProperty(PropertyName = "c5")]
        public bool Rotate_Fader_Show_AvoidCollision { get; set; }

        [JsonProperty(PropertyName = "h9")]
        public bool Rotate_ShowValue { get; set; }

        [JsonProperty(PropertyName = "sdp")]
        public bool Rotate_ShowDeselectTrack { get; set; }

        [JsonProperty(PropertyName = "i2")]
        public bool Rotate_ShowVUCheckbox { get; set; }

        [JsonProperty(PropertyName = "i13")]
        public bool Rotate_ShowMuteBackground { get; set; }

        [JsonProperty(PropertyName = "i14")]
        public bool Rotate_ShowMuteHandle { get; set; }

        [JsonProperty(PropertyName = "i17")]
        public bool RotateWP_ShowSendFaderTouch { get; set; }

        [JsonProperty(PropertyName = "si15")]
        public bool Rotate_ShowSendFaderTouch { get; set; }

        [JsonProperty(PropertyName = "rnys1")]
        public bool Rotate_ShowTitle_Background { get; set; }

        [JsonProperty(PropertyName = "rnys2")]
        public bool Rotate_ShowTitle_Color { get; set; }

        [JsonProperty(PropertyName = "rnys3")]
        public bool Rotate_ShowValue_Color { get; set; }
        #endregion Dispaly

        [JsonProperty(PropertyName = "dp")]
        public bool Rotate_DeselectTrack { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "a19")]
        public List<DisplayMidiItem> Rotate_StepType { get; set; }

        /// <summary>
        /// The factory stores StepType.Variable.ToString(). Reading it back needs a name-based
        /// parse that matches the enum member names.
        /// </summary>
        [JsonProperty(PropertyName = "a20")]
        public string Rotate_SelectedStepType { get; set; }

        #region MCU

        #region Param Translationfiile
        /// <summary>
        /// This is the only translation-file set where the filename and full path are marked
        /// DoNotSave. The matching RotateWP fields are saved.
        /// </summary>
        [JsonProperty(PropertyName = "c2")]
        public bool Rotate_ShowTranslationFile { get; set; }
        [JsonProperty(PropertyName = "c3")]
        public string Rotate_TranslationFile { get; set; }
        [DoNotSave]
        [JsonProperty(PropertyName = "c4")]
        public string Rotate_TranslationFileFilename { get; set; }
        [DoNotSave]
        [JsonProperty(PropertyName = "x0")]
        public string Rotate_TranslationFileFullPath { get; set; }
        #endregion Param Translationfiile

        [DoNotSave]
        [JsonProperty(PropertyName = "a7")]
        public List<DisplayMidiItem> Rotate_Knob_Type { get; set; }

        /// <summary>
        /// The factory default is an absolute path built with Tools.PluginPath. That makes the
        /// stored value depend on where the plugin was installed when the dial was created.
        /// </summary>
        [JsonProperty(PropertyName = "a7s")]
        public string Rotate_Knob_Selected_Type { get; set; }

        [JsonProperty(PropertyName = "a8")]
        public string Rotate_Knob_AddDesign_Path { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "b1")]
        public List<DisplayMidiItem> Rotate_Span { get; set; }

        [JsonProperty(PropertyName = "b1s")]
        public string Rotate_Knob_Selected_Span { get; set; }

        /// <summary>
        /// Full and Half are separate bools. The factory sets Half true and Full false, so a new
        /// knob shows the half display.
        /// </summary>
        [JsonProperty(PropertyName = "a9")]
        public bool Rotate_Knob_Display_Full { get; set; }

        [JsonProperty(PropertyName = "b0")]
        public bool Rotate_Knob_Display_Half { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "b3")]
        public List<DisplayMidiItem> Rotate_Fader_Type { get; set; }

        /// <summary>
        /// Like the knob type, this is an absolute path rooted at Tools.PluginPath.
        /// </summary>
        [JsonProperty(PropertyName = "b3s")]
        public string Rotate_Fader_Selected_Type { get; set; }

        [JsonProperty(PropertyName = "b4")]
        public string Rotate_Fader_AddDesign_Path { get; set; }

        [JsonProperty(PropertyName = "i15")]
        public bool Rotate_SendFaderTouch { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "c6")]
        public List<DisplayMidiItem> Rotate_AvoidCollision { get; set; }

        /// <summary>
        /// The factory default is "Move". It is matched against the entries of
        /// Rotate_AvoidCollision.
        /// </summary>
        [JsonProperty(PropertyName = "c6s")]
        public string Rotate_Selected_AvoidCollision { get; set; }

        #region Dial VUMeter
        [JsonProperty(PropertyName = "i0")]
        public bool Rotate_VUMeterDisplay { get; set; }

        [JsonProperty(PropertyName = "i7")]
        public bool Rotate_MuteStateDisplay { get; set; }

        [JsonProperty(PropertyName = "i8")]
        public bool Rotate_Mute_Background { get; set; }

        [JsonProperty(PropertyName = "i12")]
        public bool Rotate_Mute_Handle { get; set; }

        [JsonProperty(PropertyName = "i10")]
        public bool Rotate_Mute_Colorize { get; set; }

        /// <summary>
        /// Not set by the factory, so it is null until a colour is chosen.
        /// </summary>
        [JsonProperty(PropertyName = "i11")]
        public string Rotate_Mute_Color { get; set; }
        #endregion Dial VUMeter
        #endregion

        #endregion Dial Rotation

        #region Dial Rotation on Wheel Press

        [DoNotSave]
        [JsonProperty(PropertyName = "h3")]
        public List<DisplayMidiItem> RotateWP_Area { get; set; }

        /// <summary>
        /// The factory stores WheelMode.None.ToString(), so rotating while pressed does nothing
        /// until a mode is chosen.
        /// </summary>
        [JsonProperty(PropertyName = "h3s")]
        public string RotateWP_selectedArea { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "h4")]
        public List<DisplayMidiItem> RotateWP_Function { get; set; }

        /// <summary>
        /// Not set by the factory, so it is null while the area is None.
        /// </summary>
        [JsonProperty(PropertyName = "h4s")]
        public string RotateWP_Selected_Command_Type { get; set; }

        [JsonProperty(PropertyName = "h4sn")]
        public string RotateWP_Selected_Command_TypeName { get; set; }

        [JsonProperty(PropertyName = "h3sn")]
        public string RotateWP_selectedAreaName { get; set; }

        /// <summary>
        /// Same string format as the plain-rotate CC fields, with the same default range of "0" to
        /// "127" in steps of "1".
        /// </summary>
        [JsonProperty(PropertyName = "d2")]
        public string RotateWP_CC_Min { get; set; }

        [JsonProperty(PropertyName = "d3")]
        public string RotateWP_CC_Max { get; set; }

        [JsonProperty(PropertyName = "d4")]
        public string RotateWP_CC_Step { get; set; }

        [JsonProperty(PropertyName = "g9")]
        public bool RotateWP_ShowSingleStep { get; set; }

        [JsonProperty(PropertyName = "d1")]
        public bool RotateWP_ShowSpanStep { get; set; }

        [JsonProperty(PropertyName = "e3")]
        public bool RotateWP_Properties { get; set; }

        [JsonProperty(PropertyName = "e5")]
        public bool RotateWP_ShowDisplay { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "e6")]
        public List<DisplayMidiItem> RotateWP_Display { get; set; }

        /// <summary>
        /// The factory default is "None". This is a plain string and is not derived from an enum.
        /// </summary>
        [JsonProperty(PropertyName = "e6s")]
        public string RotateWP_Selected_Display { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "e8")]
        public List<DisplayMidiItem> RotateWP_Text { get; set; }

        [JsonProperty(PropertyName = "e8s")]
        public string RotateWP_Selected_Text { get; set; }

        [JsonProperty(PropertyName = "e7")]
        public bool RotateWP_ShowValue { get; set; }

        [JsonProperty(PropertyName = "f3")]
        public bool RotateWP_ShowSameWarning { get; set; }

        [JsonProperty(PropertyName = "h5")]
        public bool RotateWP_ShowFunction { get; set; }

        [JsonProperty(PropertyName = "i3")]
        public bool RotateWP_ShowDeselectTrack { get; set; }

        [JsonProperty(PropertyName = "i4")]
        public bool RotateWP_DeselectTrack { get; set; }

        [JsonProperty(PropertyName = "i16")]
        public bool RotateWP_SendFaderTouch { get; set; }

        [JsonProperty(PropertyName = "shis")]
        public bool RotateWP_showItemSelectionFields { get; set; }

        /// <summary>
        /// Stored as the string "700". Whatever reads it has to parse it before use as a number.
        /// </summary>
        [JsonProperty(PropertyName = "ist")]
        public string RotateWP_showItemSelectionTime { get; set; }
        [DoNotSave]
        [JsonProperty(PropertyName = "i20")]
        public List<DisplayMidiItem> RotateWP_SelectOptions { get; set; }
        /// <summary>
        /// The factory default is "No". It is matched against the entries of
        /// RotateWP_SelectOptions.
        /// </summary>
        [JsonProperty(PropertyName = "si20")]
        public string RotateWP_selectedSelectOption { get; set; }

        [JsonProperty(PropertyName = "i19")]
        public bool RotateWP_showSelectTimer { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "a21")]
        public List<DisplayMidiItem> RotateWP_StepType { get; set; }

        [JsonProperty(PropertyName = "a22")]
        public string RotateWP_SelectedStepType { get; set; }

        #region MCU

        #region Param Translationfiile
        [JsonProperty(PropertyName = "f0")]
        public bool RotateWP_ShowTranslationFile { get; set; }
        [JsonProperty(PropertyName = "f1")]
        public string RotateWP_TranslationFile { get; set; }
        /// <summary>
        /// Unlike the rotate-side filename and full path, these two fields are saved.
        /// </summary>
        [JsonProperty(PropertyName = "f2")]
        public string RotateWP_TranslationFileFilename { get; set; }
        [JsonProperty(PropertyName = "e9")]
        public string RotateWP_TranslationFileFullPath { get; set; }
        #endregion Param Translationfiile
        #endregion MCU

        #endregion Dial Rotate on Wheel Press

        #region Press

        [DoNotSave]
        [JsonProperty(PropertyName = "A")]
        public List<DisplayMidiItem> Press_Area { get; set; }

        /// <summary>
        /// The factory stores PressMode.None.ToString(), so pressing does nothing until a mode is
        /// chosen.
        /// </summary>
        [JsonProperty(PropertyName = "sA")]
        public string Press_selectedArea { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "F")]
        public List<DisplayMidiItem> Press_Function { get; set; }

        [JsonProperty(PropertyName = "sF")]
        public string Press_Selected_Command_Type { get; set; }

        [JsonProperty(PropertyName = "sFN")]
        public string Press_Selected_Command_TypeName { get; set; }

        [JsonProperty(PropertyName = "sAN")]
        public string Press_selectedAreaName { get; set; }

        [JsonProperty(PropertyName = "h6")]
        public bool Press_ShowProperties { get; set; }

        [JsonProperty(PropertyName = "g3")]
        public bool Press_ShowStateIcon { get; set; }
        [JsonProperty(PropertyName = "g4")]
        public bool Press_ShowStateIconButtons { get; set; }
        [JsonProperty(PropertyName = "ppil")]
        public bool Press_ShowLargeIcons { get; set; }

        [JsonProperty(PropertyName = "i5")]
        public bool Press_ShowDeselectTrack { get; set; }

        [JsonProperty(PropertyName = "i6")]
        public bool Press_DeselectTrack { get; set; }

        /// <summary>
        /// The icon path and image fields are not set by the factory and start out null. There is a
        /// separate pair for the on state and for the off state.
        /// </summary>
        [JsonProperty(PropertyName = "g6")]
        public string Press_OnIconPath { get; set; }
        [JsonProperty(PropertyName = "g6i")]
        public string Press_OnIconImage { get; set; }

        [JsonProperty(PropertyName = "g5")]
        public string Press_OffIconPath { get; set; }
        [JsonProperty(PropertyName = "g5i")]
        public string Press_OffIconImage { get; set; }

        #endregion Press

        #region TapLeft

        [DoNotSave]
        [JsonProperty(PropertyName = "A_tl")]
        public List<DisplayMidiItem> Tap_Left_Area { get; set; }

        /// <summary>
        /// The factory stores TapMode.None.ToString(). Left and right taps use the same enum but
        /// have separate fields, told apart by the "_tl" and "_t" suffixes on their short names.
        /// </summary>
        [JsonProperty(PropertyName = "sA_tl")]
        public string Tap_Left_selectedArea { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "F_tl")]
        public List<DisplayMidiItem> Tap_Left_Function { get; set; }

        [JsonProperty(PropertyName = "sF_tl")]
        public string Tap_Left_Selected_Command_Type { get; set; }

        [JsonProperty(PropertyName = "sFN_tl")]
        public string Tap_Left_Selected_Command_TypeName { get; set; }

        [JsonProperty(PropertyName = "sAN_tl")]
        public string Tap_Left_selectedAreaName { get; set; }

        [JsonProperty(PropertyName = "h6_tl")]
        public bool Tap_Left_ShowProperties { get; set; }

        [JsonProperty(PropertyName = "h7_tl")]
        public bool Tap_Left_ShowFunctionBehavior { get; set; }

        [JsonProperty(PropertyName = "h8_tl")]
        public bool Tap_Left_ShowIconOptions { get; set; }

        [JsonProperty(PropertyName = "g3_tl")]
        public bool Tap_Left_ShowStateIcon { get; set; }
        [JsonProperty(PropertyName = "g4_tl")]
        public bool Tap_Left_ShowStateIconButtons { get; set; }

        [JsonProperty(PropertyName = "i5_tl")]
        public bool Tap_Left_ShowDeselectTrack { get; set; }

        [JsonProperty(PropertyName = "i6_tl")]
        public bool Tap_Left_DeselectTrack { get; set; }

        [JsonProperty(PropertyName = "g6_tl")]
        public string Tap_Left_OnIconPath { get; set; }
        [JsonProperty(PropertyName = "g6i_tl")]
        public string Tap_Left_OnIconImage { get; set; }

        [JsonProperty(PropertyName = "g5_tl")]
        public string Tap_Left_OffIconPath { get; set; }
        [JsonProperty(PropertyName = "g5i_tl")]
        public string Tap_Left_OffIconImage { get; set; }
        [JsonProperty(PropertyName = "sli_tl")]
        public bool Tap_Left_ShowLargeIcons { get; set; }

        #endregion TapLeft

        #region TapRight

        [DoNotSave]
        [JsonProperty(PropertyName = "A_t")]
        public List<DisplayMidiItem> Tap_Right_Area { get; set; }

        /// <summary>
        /// The short names here end in "_t", while the left tap uses "_tl". Keep the suffixes apart
        /// so the two taps do not collide in the JSON.
        /// </summary>
        [JsonProperty(PropertyName = "sA_t")]
        public string Tap_Right_selectedArea { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "F_t")]
        public List<DisplayMidiItem> Tap_Right_Function { get; set; }

        [JsonProperty(PropertyName = "sF_t")]
        public string Tap_Right_Selected_Command_Type { get; set; }

        [JsonProperty(PropertyName = "sFN_t")]
        public string Tap_Right_Selected_Command_TypeName { get; set; }

        [JsonProperty(PropertyName = "sAN_t")]
        public string Tap_Right_selectedAreaName { get; set; }

        [JsonProperty(PropertyName = "h6_t")]
        public bool Tap_Right_ShowProperties { get; set; }

        [JsonProperty(PropertyName = "h7_t")]
        public bool Tap_Right_ShowFunctionBehavior { get; set; }

        [JsonProperty(PropertyName = "h8_t")]
        public bool Tap_Right_ShowIconOptions { get; set; }

        [JsonProperty(PropertyName = "g3_t")]
        public bool Tap_Right_ShowStateIcon { get; set; }
        [JsonProperty(PropertyName = "g4_t")]
        public bool Tap_Right_ShowStateIconButtons { get; set; }

        [JsonProperty(PropertyName = "i5_t")]
        public bool Tap_Right_ShowDeselectTrack { get; set; }

        [JsonProperty(PropertyName = "i6_t")]
        public bool Tap_Right_DeselectTrack { get; set; }

        [JsonProperty(PropertyName = "sli_t")]
        public bool Tap_Right_ShowLargeIcons { get; set; }

        [JsonProperty(PropertyName = "g6_t")]
        public string Tap_Right_OnIconPath { get; set; }
        [JsonProperty(PropertyName = "g6i_t")]
        public string Tap_Right_OnIconImage { get; set; }

        [JsonProperty(PropertyName = "g5_t")]
        public string Tap_Right_OffIconPath { get; set; }
        [JsonProperty(PropertyName = "g5i_t")]
        public string Tap_Right_OffIconImage { get; set; }

        #endregion TapRight

        #region Layout

        /// <summary>
        /// Not set by the factory, so a new dial does not use a custom layout.
        /// </summary>
        [JsonProperty(PropertyName = "l01")]
        public bool CustomLayout_Use { get; set; }

        [JsonProperty(PropertyName = "l02")]
        public string CustomLayout_Filename { get; set; }

        [JsonProperty(PropertyName = "l03")]
        public string CustomLayout_Fullpath { get; set; }

        [JsonProperty(PropertyName = "l04")]
        public string CustomLayout_Message { get; set; }

        [JsonProperty(PropertyName = "l04s")]
        public bool CustomLayout_Message_Show { get; set; }

        #endregion Layout

        #region Device Options

        [JsonProperty(PropertyName = "si")]
        public bool showInit { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "ly")]
        public List<DisplayMidiItem> layout { get; set; }

        /// <summary>
        /// The factory pairs the file "Generic.xml" with the name "Generic" below. Keep the two in
        /// step.
        /// </summary>
        [JsonProperty(PropertyName = "sly")]
        public string selectedMackieLayout { get; set; }

        [JsonProperty(PropertyName = "sln")]
        public string selectedLayoutName { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "dn")]
        public List<DisplayMidiItem> DeviceNumber { get; set; }

        /// <summary>
        /// Stored as the string "1", produced by 1.ToString().
        /// </summary>
        [JsonProperty(PropertyName = "sdn")]
        public string SelectedDeviceNumber { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "mi")]
        public List<DisplayMidiItem> MidiInPort { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "mo")]
        public List<DisplayMidiItem> MidiOutPort { get; set; }

        /// <summary>
        /// Stores the name of a DeviceOptions.MidiInPort member, Daw2Mackie by default. The out
        /// port defaults to the opposite direction, Mackie2Daw.
        /// </summary>
        [JsonProperty(PropertyName = "smi")]
        public string selectedMidiInPort { get; set; }

        [JsonProperty(PropertyName = "smo")]
        public string selectedMidiOutPort { get; set; }

        #endregion Device Options

        #region Logging

        /// <summary>
        /// Not set by the factory, so logging is off for a new dial and LogID starts out null.
        /// </summary>
        [JsonProperty(PropertyName = "el")]
        public bool enableLogging { get; set; }

        [JsonProperty(PropertyName = "id")]
        public string LogID { get; set; }

        #endregion Logging
    }
}
