using System.Collections.Generic;

using Newtonsoft.Json;

// ReSharper disable InconsistentNaming
namespace StreamDeck_Midi {
    /// <summary>
    /// Holds one profile for four dials. Each dial has a Rotate, RotateWP (turn while pressed),
    /// Press and Tap group, and the group fields end in the dial number _1 to _4. Each JSON key is
    /// written as a short name, and it carries the same suffix. A key used by one dial must not be
    /// used again by another dial or group, or two properties would map to the same JSON field.
    /// </summary>
    internal class PluginSettings_MultiMCU : PluginSettings_MultiBase, ILogSettings {
        /// <summary>
        /// Kept beside the short JSON keys below. Renaming any key changes the stored format, so a
        /// saved profile would then load with that field missing.
        /// </summary>
        internal const int PropertyVersion = 1;

        /// <summary>
        /// Builds the profile a new control starts with. Only dial 1 gets a Rotate area ("Ch.1");
        /// dials 2 to 4 start with "None", so a new profile drives one channel until the user picks
        /// more. Any property not set here keeps its C# default: false, 0 or null.
        /// </summary>
        public static PluginSettings_MultiMCU CreateDefaultSettings() {
            // The check comes first so the log call, and the string passed to it, are skipped when
            // logging is off.
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, "Mixer:PluginSettings");

            // Every group section starts expanded. The per-dial blocks below repeat the same
            // values and differ only in their suffix. When a default changes, change it in all
            // four blocks unless the difference between dials is wanted.
            var instance = new PluginSettings_MultiMCU() {
                // Section
                Rotate_Section_Show = true,
                RotateWP_Section_Show = true,
                Press_Section_Show = true,
                Tap_Section_Show = true,
                

                // Rotate Button 1
                Rotate_selectedArea_1 = "Ch.1",
                Rotate_Selected_Command_Type_1 = "Ch.1Pot",
                Rotate_CC_Max_1 = "127",
                Rotate_CC_Min_1 = "0",
                Rotate_CC_Step_1 = "1",
                Rotate_Knob_Display_Full_1 = false,
                Rotate_Knob_Display_Half_1 = true,
                Rotate_Knob_Selected_Type_1 = System.IO.Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
                Rotate_Fader_Selected_Type_1 = System.IO.Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials",
                    "Gradient", "Fader.xml"),
                Rotate_Selected_AvoidCollision_1 = "Move",
                Rotate_Title_Color_1 = "#ffffff",
                Rotate_Title_Background_1 = "#00000077",
                Rotate_Value_Color_1 = "#ffffff",
                Rotate_Value_Background_1 = "#00000077",
                Rotate_TitleText_1 = "",
                Rotate_Selected_Text_1 = "Number",
                Rotate_Selected_Frame_1 = "F",
                Rotate_Frame_Color_1 = "#FF2D2DFF",
                Rotate_Selected_Title_1 = "T",
                Rotate_SelectedStepType_1 = "Variable",
                
                // Rotate Button 1 with push function
                RotateWP_selectedArea_1 = "None",
                RotateWP_CC_Max_1 = "127",
                RotateWP_CC_Min_1 = "0",
                RotateWP_CC_Step1_1 = "1",
                RotateWP_Selected_Text_1 = "Number",
                RotateWP_Selected_Graphics_1 = "None",
                RotateWP_SelectedStepType_1 = "Variable",

                // Push Button 1
                Press_selectedArea_1 = "None",
                Press_ShowStateIcon_1 = false,
                
                // Tap Button 1
                Tap_selectedArea_1 = "None",

                // Rotate Button 2
                Rotate_selectedArea_2 = "None",
                Rotate_Selected_Command_Type_2 = "Ch.1Pot",
                Rotate_CC_Max_2 = "127",
                Rotate_CC_Min_2 = "0",
                Rotate_CC_Step_2 = "1",
                Rotate_Knob_Display_Full_2 = false,
                Rotate_Knob_Display_Half_2 = true,
                Rotate_Knob_Selected_Type_2 = System.IO.Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
                Rotate_Fader_Selected_Type_2 = System.IO.Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials",
                    "Gradient", "Fader.xml"),
                Rotate_Selected_AvoidCollision_2 = "Move",
                Rotate_Title_Color_2 = "#ffffff",
                Rotate_Title_Background_2 = "#00000077",
                Rotate_Value_Color_2 = "#ffffff",
                Rotate_Value_Background_2 = "#00000077",
                Rotate_TitleText_2 = "",
                Rotate_Selected_Text_2 = "Number",
                Rotate_Selected_Frame_2 = "F",
                Rotate_Frame_Color_2 = "#FF2D2DFF",
                Rotate_Selected_Title_2 = "T",
                Rotate_SelectedStepType_2 = "Variable",

                // Rotate Button 2 with push function
                RotateWP_selectedArea_2 = "None",
                RotateWP_CC_Max_2 = "127",
                RotateWP_CC_Min_2 = "0",
                RotateWP_CC_Step1_2 = "1",
                RotateWP_Selected_Text_2 = "Number",
                RotateWP_Selected_Graphics_2 = "None",
                RotateWP_SelectedStepType_2 = "Variable",

                // Push Button 2
                Press_selectedArea_2 = "None",

                // Rotate Button 3
                Rotate_selectedArea_3 = "None",
                Rotate_Selected_Command_Type_3 = "Ch.1Pot",
                Rotate_CC_Max_3 = "127",
                Rotate_CC_Min_3 = "0",
                Rotate_CC_Step_3 = "1",
                Rotate_Knob_Display_Full_3 = false,
                Rotate_Knob_Display_Half_3 = true,
                Rotate_Knob_Selected_Type_3 = System.IO.Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
                Rotate_Fader_Selected_Type_3 = System.IO.Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials",
                    "Gradient", "Fader.xml"),
                Rotate_Selected_AvoidCollision_3 = "Move",
                Rotate_Title_Color_3 = "#ffffff",
                Rotate_Title_Background_3 = "#00000077",
                Rotate_Value_Color_3 = "#ffffff",
                Rotate_Value_Background_3 = "#00000077",
                Rotate_TitleText_3 = "",
                Rotate_Selected_Text_3 = "Number",
                Rotate_Selected_Frame_3 = "F",
                Rotate_Frame_Color_3 = "#FF2D2DFF",
                Rotate_Selected_Title_3 = "T",
                Rotate_SelectedStepType_3 = "Variable",

                RotateWP_selectedArea_3 = "None",
                RotateWP_CC_Max_3 = "127",
                RotateWP_CC_Min_3 = "0",
                RotateWP_CC_Step1_3 = "1",
                RotateWP_Selected_Text_3 = "Number",
                RotateWP_Selected_Graphics_3 = "None",
                RotateWP_SelectedStepType_3 = "Variable",

                // Push Button 3
                Press_selectedArea_3 = "None",
                
                // Rotate Button 4
                Rotate_selectedArea_4 = "None",
                Rotate_Selected_Command_Type_4 = "Ch.1Pot",
                Rotate_CC_Max_4 = "127",
                Rotate_CC_Min_4 = "0",
                Rotate_CC_Step_4 = "1",
                Rotate_Knob_Display_Full_4 = false,
                Rotate_Knob_Display_Half_4 = true,
                Rotate_Knob_Selected_Type_4 = System.IO.Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
                Rotate_Fader_Selected_Type_4 = System.IO.Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials",
                    "Gradient", "Fader.xml"),
                Rotate_Selected_AvoidCollision_4 = "Move",
                Rotate_Title_Color_4 = "#ffffff",
                Rotate_Title_Background_4 = "#00000077",
                Rotate_Value_Color_4 = "#ffffff",
                Rotate_Value_Background_4 = "#00000077",
                Rotate_TitleText_4 = "",
                Rotate_Selected_Text_4 = "Number",
                Rotate_Selected_Frame_4 = "F",
                Rotate_Frame_Color_4 = "#FF2D2DFF",
                Rotate_Selected_Title_4 = "T",
                Rotate_SelectedStepType_4 = "Variable",

                // Rotate Button 4 with push function
                RotateWP_selectedArea_4 = "None",
                RotateWP_CC_Max_4 = "127",
                RotateWP_CC_Min_4 = "0",
                RotateWP_CC_Step1_4 = "1",
                RotateWP_Selected_Text_4 = "Number",
                RotateWP_Selected_Graphics_4 = "None",
                RotateWP_SelectedStepType_4 = "Variable",

                // Push Button 4
                Press_selectedArea_4 = "None",


                // Layout and Device number
                selectedMackieLayout = "Generic.xml",
                selectedLayoutName = "Generic",
                SelectedDeviceNumber = "1",
                selectedMidiInPort = "Daw2Mackie",
                selectedMidiOutPort = "Mackie2Daw",
                selectedFader = 1,
                Display4PotJagged = true,
                Display4PotStraight = false,
                NonSelectedItemsOpacity = 100,
                ItemSelectionTime = "700",
                showItemSelectionTime=false,
                IconsV2Used= true
            };

            // Some fields are left null here. For all four dials these include the Tap command
            // types, the icon paths, the translation files and the option lists marked DoNotSave.
            // For dials 2 to 4 they also include Tap_selectedArea. Code that reads a new profile
            // gets null from these fields, not an empty string.
            return instance;
        }

        #region KeepSingleSectionOpen

        /// <summary>
        /// Saved as "iv2". The defaults set it to true, so only profiles created before this
        /// default existed, or saved with it cleared, load as false.
        /// </summary>
        [JsonProperty(PropertyName = "iv2")]
        public bool IconsV2Used { get; set; }

        /// <summary>
        /// Saved as "ksso". It is not set in CreateDefaultSettings, so a new profile starts with
        /// false.
        /// </summary>
        [JsonProperty(PropertyName = "ksso")]
        public bool KeepSingleSectionOpen { get; set; }

        /// <summary>
        /// Saved as "ecas". It is not set in CreateDefaultSettings, so a new profile starts with
        /// false.
        /// </summary>
        [JsonProperty(PropertyName = "ecas")]
        public bool ShowExpandButton { get; set; }

        #endregion

        #region CollapsableSectionItems

        /// <summary>
        /// The four *_Section_Show flags carry CollapsableBox, which groups them apart from the
        /// per-dial fields. All four start true in the defaults.
        /// </summary>
        [CollapsableBox]
        [JsonProperty(PropertyName = "srs")]
        public bool Rotate_Section_Show { get; set; }

        /// <summary>
        /// Expanded state of the turn-while-pressed section. Saved as "swps".
        /// </summary>
        [CollapsableBox]
        [JsonProperty(PropertyName = "swps")]
        public bool RotateWP_Section_Show { get; set; }

        /// <summary>
        /// Expanded state of the press section. Saved as "sps".
        /// </summary>
        [CollapsableBox]
        [JsonProperty(PropertyName = "sps")]
        public bool Press_Section_Show { get; set; }

        /// <summary>
        /// Expanded state of the tap section. Saved as "sss". Tap keys below use the "_t_" infix to
        /// stay apart from the press keys of the same letters.
        /// </summary>
        [CollapsableBox]
        [JsonProperty(PropertyName = "sss")]
        public bool Tap_Section_Show { get; set; }


        // Rotate_Item_1
        [DoNotSave]
        [JsonProperty(PropertyName = "g8_1")]
        public List<DisplayMidiItem> Rotate_Area_1 { get; set; }

        /// <summary>
        /// The selection for the list above is stored under the same key plus "s" ("g8" becomes
        /// "g8s"). The other list/selection pairs in this class follow the same pattern.
        /// </summary>
        [JsonProperty(PropertyName = "g8s_1")]
        public string Rotate_selectedArea_1 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "g7_1")]
        public List<DisplayMidiItem> Rotate_Function_1 { get; set; }

        /// <summary>
        /// The default for every dial is "Ch.1Pot". For dials 2 to 4 this sits beside an area of
        /// "None".
        /// </summary>
        [JsonProperty(PropertyName = "g7s_1")]
        public string Rotate_Selected_Command_Type_1 { get; set; }

        /// <summary>
        /// The "n" keys (g7sn, g8sn) keep a display name next to the stored selection.
        /// CreateDefaultSettings leaves them null.
        /// </summary>
        [JsonProperty(PropertyName = "g7sn_1")]
        public string Rotate_Selected_Command_TypeName_1 { get; set; }

        [JsonProperty(PropertyName = "g8sn_1")]
        public string Rotate_selectedAreaName_1 { get; set; }

        /// <summary>
        /// The CC range and step are stored as strings, not numbers. A default profile has Min "0",
        /// Max "127" and Step "1". So any reader must parse these values and must cope when parsing
        /// fails.
        /// </summary>
        [JsonProperty(PropertyName = "a2_1")]
        public string Rotate_CC_Min_1 { get; set; }

        [JsonProperty(PropertyName = "a3_1")]
        public string Rotate_CC_Max_1 { get; set; }

        [JsonProperty(PropertyName = "a4_1")]
        public string Rotate_CC_Step_1 { get; set; }

        // Text Value
        [DoNotSave]
        [JsonProperty(PropertyName = "c0_1")]
        public List<DisplayMidiItem> Rotate_Text_1 { get; set; }

        /// <summary>
        /// Defaults to "Number".
        /// </summary>
        [JsonProperty(PropertyName = "c0s_1")]
        public string Rotate_Selected_Text_1 { get; set; }

        // Update Text Value
        [JsonProperty(PropertyName = "c1_1")]
        public string Rotate_Value_Color_1 { get; set; }


        /// <summary>
        /// The backgrounds default to "#00000077", an 8-digit hex value with a trailing alpha byte,
        /// so the plain black is drawn with 0x77 alpha.
        /// </summary>
        [JsonProperty(PropertyName = "a5_1")]
        public string Rotate_Value_Background_1 { get; set; }

        /// <summary>
        /// Defaults to an empty string, not null.
        /// </summary>
        [JsonProperty(PropertyName = "b5_1")]
        public string Rotate_TitleText_1 { get; set; }

        [JsonProperty(PropertyName = "b6_1")]
        public string Rotate_Title_Color_1 { get; set; }

        [JsonProperty(PropertyName = "b8_1")]
        public string Rotate_Title_Background_1 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "h0_1")]
        public List<DisplayMidiItem> Rotate_Title_1 { get; set; }

        /// <summary>
        /// Defaults to "T".
        /// </summary>
        [JsonProperty(PropertyName = "h0s_1")]
        public string Rotate_Selected_Title_1 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "rf_1")]
        public List<DisplayMidiItem> Rotate_Frame_1 { get; set; }

        /// <summary>
        /// Defaults to "F". Rotate_Frame_Color defaults to "#FF2D2DFF", which is 8 hex digits.
        /// </summary>
        [JsonProperty(PropertyName = "rfs_1")]
        public string Rotate_Selected_Frame_1 { get; set; }

        [JsonProperty(PropertyName = "rc_1")]
        public string Rotate_Frame_Color_1 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "a19_1")]
        public List<DisplayMidiItem> Rotate_StepType_1 { get; set; }

        /// <summary>
        /// Defaults to "Variable". The turn-while-pressed group stores its own step type under a22.
        /// </summary>
        [JsonProperty(PropertyName = "a20_1")]
        public string Rotate_SelectedStepType_1 { get; set; }

        // Show Infos
        [JsonProperty(PropertyName = "a0_1")]
        public bool Rotate_ShowProperties_1 { get; set; }

        [JsonProperty(PropertyName = "b7_1")]
        public bool Rotate_ShowTitle_Background_1 { get; set; }

        [JsonProperty(PropertyName = "e5_1")]
        public bool Rotate_ShowValue_Background_1 { get; set; }

        [JsonProperty(PropertyName = "h1_1")]
        public bool Rotate_ShowSpanStep_1 { get; set; }

        [JsonProperty(PropertyName = "h2_1")]
        public bool Rotate_ShowSingleStep_1 { get; set; }

        // Knob display
        [JsonProperty(PropertyName = "a6_1")]
        public bool Rotate_Knob_Show_1 { get; set; }

        // Fader display
        [JsonProperty(PropertyName = "b2_1")]
        public bool Rotate_Fader_Show_1 { get; set; }

        [JsonProperty(PropertyName = "c5_1")]
        public bool Rotate_Fader_Show_AvoidCollision_1 { get; set; }

        // Additional display
        [JsonProperty(PropertyName = "h9_1")]
        public bool Rotate_ShowValue_1 { get; set; }

        [JsonProperty(PropertyName = "i2_1")]
        public bool Rotate_ShowVUCheckbox_1 { get; set; }

        [JsonProperty(PropertyName = "i13_1")]
        public bool Rotate_ShowMuteBackground_1 { get; set; }

        [JsonProperty(PropertyName = "i14_1")]
        public bool Rotate_ShowMuteHandle_1 { get; set; }

        /// <summary>
        /// This flag belongs to the turn-while-pressed group but is stored here with the Rotate
        /// fields of dial 1, under key "i17". Its partner RotateWP_SendFaderTouch_1 uses "i16".
        /// </summary>
        [JsonProperty(PropertyName = "i17_1")]
        public bool RotateWP_ShowSendFaderTouch_1 { get; set; }

        [JsonProperty(PropertyName = "si15_1")]
        public bool Rotate_ShowSendFaderTouch_1 { get; set; }

        // Translation File
        [JsonProperty(PropertyName = "c2_1")]
        public bool Rotate_ShowTranslationFile_1 { get; set; }

        [JsonProperty(PropertyName = "c3_1")]
        public string Rotate_TranslationFile_1 { get; set; }

        /// <summary>
        /// The bare filename is marked DoNotSave. It sits beside c3 and the full path stored under
        /// x0.
        /// </summary>
        [DoNotSave]
        [JsonProperty(PropertyName = "c4_1")]
        public string Rotate_TranslationFileFilename_1 { get; set; }

        [JsonProperty(PropertyName = "x0_1")]
        public string Rotate_TranslationFileFullPath_1 { get; set; }

        // Components Options
        [DoNotSave]
        [JsonProperty(PropertyName = "a7_1")]
        public List<DisplayMidiItem> Rotate_Knob_Type_1 { get; set; }

        /// <summary>
        /// The default is the plugin path joined with VPot/Black/Black.xml, built with Path.Combine
        /// so the separator matches the OS. The path is absolute, so if a saved profile moves to a
        /// different plugin path it still points at the old location.
        /// </summary>
        [JsonProperty(PropertyName = "a7s_1")]
        public string Rotate_Knob_Selected_Type_1 { get; set; }

        [JsonProperty(PropertyName = "a8_1")]
        public string Rotate_Knob_AddDesign_Path_1 { get; set; }

        /// <summary>
        /// The defaults set Half to true and Full to false for all four dials.
        /// </summary>
        [JsonProperty(PropertyName = "a9_1")]
        public bool Rotate_Knob_Display_Full_1 { get; set; }

        [JsonProperty(PropertyName = "b0_1")]
        public bool Rotate_Knob_Display_Half_1 { get; set; }


        [DoNotSave]
        [JsonProperty(PropertyName = "b3_1")]
        public List<DisplayMidiItem> Rotate_Fader_Type_1 { get; set; }

        /// <summary>
        /// The default is the plugin path joined with Images/FaderSets/Dials/Gradient/Fader.xml.
        /// Like the knob type, this is an absolute path.
        /// </summary>
        [JsonProperty(PropertyName = "b3s_1")]
        public string Rotate_Fader_Selected_Type_1 { get; set; }

        [JsonProperty(PropertyName = "b4_1")]
        public string Rotate_Fader_AddDesign_Path_1 { get; set; }


        [DoNotSave]
        [JsonProperty(PropertyName = "c6_1")]
        public List<DisplayMidiItem> Rotate_AvoidCollision_1 { get; set; }

        /// <summary>
        /// Defaults to "Move".
        /// </summary>
        [JsonProperty(PropertyName = "c6s_1")]
        public string Rotate_Selected_AvoidCollision_1 { get; set; }

        // Additional Options
        [JsonProperty(PropertyName = "i0_1")]
        public bool Rotate_VUMeterDisplay_1 { get; set; }

        [JsonProperty(PropertyName = "i7_1")]
        public bool Rotate_MuteStateDisplay_1 { get; set; }

        [JsonProperty(PropertyName = "i8_1")]
        public bool Rotate_Mute_Background_1 { get; set; }

        [JsonProperty(PropertyName = "i12_1")]
        public bool Rotate_Mute_Handle_1 { get; set; }

        [JsonProperty(PropertyName = "i10_1")]
        public bool Rotate_Mute_Colorize_1 { get; set; }

        /// <summary>
        /// The mute colour is a string. CreateDefaultSettings does not set it, so it starts as
        /// null.
        /// </summary>
        [JsonProperty(PropertyName = "i11_1")]
        public string Rotate_Mute_Color_1 { get; set; }

        [JsonProperty(PropertyName = "i15_1")]
        public bool Rotate_SendFaderTouch_1 { get; set; }







        // RotateWP_Item_1
        [DoNotSave]
        [JsonProperty(PropertyName = "h3_1")]
        public List<DisplayMidiItem> RotateWP_Area_1 { get; set; }

        /// <summary>
        /// Defaults to "None", so pressing while turning does nothing in a new profile.
        /// </summary>
        [JsonProperty(PropertyName = "h3s_1")]
        public string RotateWP_selectedArea_1 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "h4_1")]
        public List<DisplayMidiItem> RotateWP_Function_1 { get; set; }

        [JsonProperty(PropertyName = "h4s_1")]
        public string RotateWP_Selected_Command_Type_1 { get; set; }

        [JsonProperty(PropertyName = "h4sn_1")]
        public string RotateWP_Selected_Command_TypeName_1 { get; set; }

        [JsonProperty(PropertyName = "h3sn_1")]
        public string RotateWP_selectedAreaName_1 { get; set; }

        [JsonProperty(PropertyName = "d2_1")]
        public string RotateWP_CC_Min_1 { get; set; }

        [JsonProperty(PropertyName = "d3_1")]
        public string RotateWP_CC_Max_1 { get; set; }

        /// <summary>
        /// The step field here is named Step1 and is keyed "d4". The Rotate group uses Step and
        /// "a4". Keep both names when code maps between the groups.
        /// </summary>
        [JsonProperty(PropertyName = "d4_1")]
        public string RotateWP_CC_Step1_1 { get; set; }

        [JsonProperty(PropertyName = "g9_1")]
        public bool RotateWP_ShowSingleStep_1 { get; set; }

        [JsonProperty(PropertyName = "d1_1")]
        public bool RotateWP_ShowSpanStep_1 { get; set; }

        [JsonProperty(PropertyName = "e3_1")]
        public bool RotateWP_Properties_1 { get; set; }

        // Text Value
        [DoNotSave]
        [JsonProperty(PropertyName = "e8_1")]
        public List<DisplayMidiItem> RotateWP_Text_1 { get; set; }

        [JsonProperty(PropertyName = "e8s_1")]
        public string RotateWP_Selected_Text_1 { get; set; }

        // Graphics
        [DoNotSave]
        [JsonProperty(PropertyName = "rpg_1")]
        public List<DisplayMidiItem> RotateWP_Graphics_1 { get; set; }

        /// <summary>
        /// Defaults to "None".
        /// </summary>
        [JsonProperty(PropertyName = "rpgs_1")]
        public string RotateWP_Selected_Graphics_1 { get; set; }


        // Show Infos
        [JsonProperty(PropertyName = "e7_1")]
        public bool RotateWP_ShowValue_1 { get; set; }


        [JsonProperty(PropertyName = "f3_1")]
        public bool RotateWP_ShowSameWarning_1 { get; set; }

        [JsonProperty(PropertyName = "h5_1")]
        public bool RotateWP_ShowFunction_1 { get; set; }

        [JsonProperty(PropertyName = "i3_1")]
        public bool RotateWP_ShowDeselectTrack_1 { get; set; }

        [JsonProperty(PropertyName = "i4_1")]
        public bool RotateWP_DeselectTrack_1 { get; set; }

        [JsonProperty(PropertyName = "i16_1")]
        public bool RotateWP_SendFaderTouch_1 { get; set; }

        // Additional Info
        [JsonProperty(PropertyName = "j0_1")]
        public bool RotateWP_ShowSection_1 { get; set; }

        [JsonProperty(PropertyName = "j1_1")]
        public bool RotateWP_ShowOverridden_1 { get; set; }

        // StepType
        [DoNotSave]
        [JsonProperty(PropertyName = "a21_1")]
        public List<DisplayMidiItem> RotateWP_StepType_1 { get; set; }

        [JsonProperty(PropertyName = "a22_1")]
        public string RotateWP_SelectedStepType_1 { get; set; }

        // Translation File
        [JsonProperty(PropertyName = "f0_1")]
        public bool RotateWP_ShowTranslationFile_1 { get; set; }

        /// <summary>
        /// The translation file pair is "f1" and "f2". f2 is marked DoNotSave, and e9 holds the
        /// full path.
        /// </summary>
        [JsonProperty(PropertyName = "f1_1")]
        public string RotateWP_TranslationFile_1 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "f2_1")]
        public string RotateWP_TranslationFileFilename_1 { get; set; }

        [JsonProperty(PropertyName = "e9_1")]
        public string RotateWP_TranslationFileFullPath_1 { get; set; }






        // Press_Item_1
        [DoNotSave]
        [JsonProperty(PropertyName = "A_1")]
        public List<DisplayMidiItem> Press_Area_1 { get; set; }

        /// <summary>
        /// Defaults to "None" for all four dials.
        /// </summary>
        [JsonProperty(PropertyName = "sA_1")]
        public string Press_selectedArea_1 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "F_1")]
        public List<DisplayMidiItem> Press_Function_1 { get; set; }

        [JsonProperty(PropertyName = "sF_1")]
        public string Press_Selected_Command_Type_1 { get; set; }

        [JsonProperty(PropertyName = "sFN_1")]
        public string Press_Selected_Command_TypeName_1 { get; set; }

        [JsonProperty(PropertyName = "sAN_1")]
        public string Press_selectedAreaName_1 { get; set; }

        // Show Infos
        [JsonProperty(PropertyName = "h6_1")]
        public bool Press_ShowProperties_1 { get; set; }

        /// <summary>
        /// In CreateDefaultSettings this is set, to false, only for dial 1. For the other dials it
        /// is left unset, which is also false, so the result is the same.
        /// </summary>
        [JsonProperty(PropertyName = "g3_1")]
        public bool Press_ShowStateIcon_1 { get; set; }

        [JsonProperty(PropertyName = "g4_1")]
        public bool Press_ShowStateIconButtons_1 { get; set; }

        [JsonProperty(PropertyName = "i5_1")]
        public bool Press_ShowDeselectTrack_1 { get; set; }

        [JsonProperty(PropertyName = "i6_1")]
        public bool Press_DeselectTrack_1 { get; set; }

        /// <summary>
        /// Each icon has a path (g6) and an image (g6i), both strings, plus a use flag (g6u). All
        /// three start unset.
        /// </summary>
        [JsonProperty(PropertyName = "g6_1")]
        public string Press_OnIconPath_1 { get; set; }
        [JsonProperty(PropertyName = "g6i_1")]
        public string Press_OnIconImage_1 { get; set; }

        [JsonProperty(PropertyName = "g6u_1")]
        public bool Press_UseOnIcon_1 { get; set; }

        /// <summary>
        /// The off-state icon uses the same three-part pattern as the on-state icon, keyed g5, g5i
        /// and g5u.
        /// </summary>
        [JsonProperty(PropertyName = "g5_1")]
        public string Press_OffIconPath_1 { get; set; }
        [JsonProperty(PropertyName = "g5i_1")]
        public string Press_OffIconImage_1 { get; set; }

        [JsonProperty(PropertyName = "g5u_1")]
        public bool Press_UseOffIcon_1 { get; set; }

        [JsonProperty(PropertyName = "j2_1")]
        public bool Press_ShowSection_1 { get; set; }

        [JsonProperty(PropertyName = "j3_1")]
        public bool Press_ShowOverridden_1 { get; set; }




        // Tap_Item_1
        [DoNotSave]
        [JsonProperty(PropertyName = "A_t_1")]
        public List<DisplayMidiItem> Tap_Area_1 { get; set; }

        /// <summary>
        /// Only dial 1 gets a default here ("None"). For dials 2 to 4 this value is null in a new
        /// profile.
        /// </summary>
        [JsonProperty(PropertyName = "sA_t_1")]
        public string Tap_selectedArea_1 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "F_t_1")]
        public List<DisplayMidiItem> Tap_Function_1 { get; set; }

        /// <summary>
        /// The Tap keys repeat the Press key names with "_t_" inserted before the dial number.
        /// </summary>
        [JsonProperty(PropertyName = "sF_t_1")]
        public string Tap_Selected_Command_Type_1 { get; set; }

        [JsonProperty(PropertyName = "sFN_t_1")]
        public string Tap_Selected_Command_TypeName_1 { get; set; }

        [JsonProperty(PropertyName = "sAN_t_1")]
        public string Tap_selectedAreaName_1 { get; set; }

        // Show Infos
        [JsonProperty(PropertyName = "h6_t_1")]
        public bool Tap_ShowProperties_1 { get; set; }

        [JsonProperty(PropertyName = "g3_t_1")]
        public bool Tap_ShowStateIcon_1 { get; set; }

        [JsonProperty(PropertyName = "g4_t_1")]
        public bool Tap_ShowStateIconButtons_1 { get; set; }

        [JsonProperty(PropertyName = "i5_t_1")]
        public bool Tap_ShowDeselectTrack_1 { get; set; }

        [JsonProperty(PropertyName = "i6_t_1")]
        public bool Tap_DeselectTrack_1 { get; set; }

        [JsonProperty(PropertyName = "g6_t_1")]
        public string Tap_OnIconPath_1 { get; set; }
        [JsonProperty(PropertyName = "g6i_t_1")]
        public string Tap_OnIconImage_1 { get; set; }

        [JsonProperty(PropertyName = "g6u_t_1")]
        public bool Tap_UseOnIcon_1 { get; set; }

        [JsonProperty(PropertyName = "g5_t_1")]
        public string Tap_OffIconPath_1 { get; set; }
        [JsonProperty(PropertyName = "g5i_t_1")]
        public string Tap_OffIconImage_1 { get; set; }

        [JsonProperty(PropertyName = "g5u_t_1")]
        public bool Tap_UseOffIcon_1 { get; set; }







        // Rotate_Item_2
        [DoNotSave]
        [JsonProperty(PropertyName = "g8_2")]
        public List<DisplayMidiItem> Rotate_Area_2 { get; set; }

        [JsonProperty(PropertyName = "g8s_2")]
        public string Rotate_selectedArea_2 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "g7_2")]
        public List<DisplayMidiItem> Rotate_Function_2 { get; set; }

        [JsonProperty(PropertyName = "g7s_2")]
        public string Rotate_Selected_Command_Type_2 { get; set; }

        [JsonProperty(PropertyName = "g7sn_2")]
        public string Rotate_Selected_Command_TypeName_2 { get; set; }

        [JsonProperty(PropertyName = "g8sn_2")]
        public string Rotate_selectedAreaName_2 { get; set; }

        [JsonProperty(PropertyName = "a2_2")]
        public string Rotate_CC_Min_2 { get; set; }

        [JsonProperty(PropertyName = "a3_2")]
        public string Rotate_CC_Max_2 { get; set; }

        [JsonProperty(PropertyName = "a4_2")]
        public string Rotate_CC_Step_2 { get; set; }

        // Text Value
        [DoNotSave]
        [JsonProperty(PropertyName = "c0_2")]
        public List<DisplayMidiItem> Rotate_Text_2 { get; set; }

        [JsonProperty(PropertyName = "c0s_2")]
        public string Rotate_Selected_Text_2 { get; set; }

        // Update Text Value
        [JsonProperty(PropertyName = "c1_2")]
        public string Rotate_Value_Color_2 { get; set; }


        [JsonProperty(PropertyName = "a5_2")]
        public string Rotate_Value_Background_2 { get; set; }

        [JsonProperty(PropertyName = "b5_2")]
        public string Rotate_TitleText_2 { get; set; }

        [JsonProperty(PropertyName = "b6_2")]
        public string Rotate_Title_Color_2 { get; set; }

        [JsonProperty(PropertyName = "b8_2")]
        public string Rotate_Title_Background_2 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "h0_2")]
        public List<DisplayMidiItem> Rotate_Title_2 { get; set; }

        [JsonProperty(PropertyName = "h0s_2")]
        public string Rotate_Selected_Title_2 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "rf_2")]
        public List<DisplayMidiItem> Rotate_Frame_2 { get; set; }

        [JsonProperty(PropertyName = "rfs_2")]
        public string Rotate_Selected_Frame_2 { get; set; }

        [JsonProperty(PropertyName = "rc_2")]
        public string Rotate_Frame_Color_2 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "a19_2")]
        public List<DisplayMidiItem> Rotate_StepType_2 { get; set; }

        [JsonProperty(PropertyName = "a20_2")]
        public string Rotate_SelectedStepType_2 { get; set; }

        // Show Infos
        [JsonProperty(PropertyName = "a0_2")]
        public bool Rotate_ShowProperties_2 { get; set; }

        [JsonProperty(PropertyName = "b7_2")]
        public bool Rotate_ShowTitle_Background_2 { get; set; }

        [JsonProperty(PropertyName = "e5_2")]
        public bool Rotate_ShowValue_Background_2 { get; set; }

        [JsonProperty(PropertyName = "h1_2")]
        public bool Rotate_ShowSpanStep_2 { get; set; }

        [JsonProperty(PropertyName = "h2_2")]
        public bool Rotate_ShowSingleStep_2 { get; set; }

        // Knob display
        [JsonProperty(PropertyName = "a6_2")]
        public bool Rotate_Knob_Show_2 { get; set; }

        // Fader display
        [JsonProperty(PropertyName = "b2_2")]
        public bool Rotate_Fader_Show_2 { get; set; }

        [JsonProperty(PropertyName = "c5_2")]
        public bool Rotate_Fader_Show_AvoidCollision_2 { get; set; }

        // Additional display
        [JsonProperty(PropertyName = "h9_2")]
        public bool Rotate_ShowValue_2 { get; set; }

        [JsonProperty(PropertyName = "i2_2")]
        public bool Rotate_ShowVUCheckbox_2 { get; set; }

        [JsonProperty(PropertyName = "i13_2")]
        public bool Rotate_ShowMuteBackground_2 { get; set; }

        [JsonProperty(PropertyName = "i14_2")]
        public bool Rotate_ShowMuteHandle_2 { get; set; }

        [JsonProperty(PropertyName = "i17_2")]
        public bool RotateWP_ShowSendFaderTouch_2 { get; set; }

        [JsonProperty(PropertyName = "si15_2")]
        public bool Rotate_ShowSendFaderTouch_2 { get; set; }

        // Translation File
        [JsonProperty(PropertyName = "c2_2")]
        public bool Rotate_ShowTranslationFile_2 { get; set; }

        [JsonProperty(PropertyName = "c3_2")]
        public string Rotate_TranslationFile_2 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "c4_2")]
        public string Rotate_TranslationFileFilename_2 { get; set; }

        [JsonProperty(PropertyName = "x0_2")]
        public string Rotate_TranslationFileFullPath_2 { get; set; }

        // Components Options
        [DoNotSave]
        [JsonProperty(PropertyName = "a7_2")]
        public List<DisplayMidiItem> Rotate_Knob_Type_2 { get; set; }

        [JsonProperty(PropertyName = "a7s_2")]
        public string Rotate_Knob_Selected_Type_2 { get; set; }

        [JsonProperty(PropertyName = "a8_2")]
        public string Rotate_Knob_AddDesign_Path_2 { get; set; }

        [JsonProperty(PropertyName = "a9_2")]
        public bool Rotate_Knob_Display_Full_2 { get; set; }

        [JsonProperty(PropertyName = "b0_2")]
        public bool Rotate_Knob_Display_Half_2 { get; set; }


        [DoNotSave]
        [JsonProperty(PropertyName = "b3_2")]
        public List<DisplayMidiItem> Rotate_Fader_Type_2 { get; set; }

        [JsonProperty(PropertyName = "b3s_2")]
        public string Rotate_Fader_Selected_Type_2 { get; set; }

        [JsonProperty(PropertyName = "b4_2")]
        public string Rotate_Fader_AddDesign_Path_2 { get; set; }


        [DoNotSave]
        [JsonProperty(PropertyName = "c6_2")]
        public List<DisplayMidiItem> Rotate_AvoidCollision_2 { get; set; }

        [JsonProperty(PropertyName = "c6s_2")]
        public string Rotate_Selected_AvoidCollision_2 { get; set; }

        // Additional Options
        [JsonProperty(PropertyName = "i0_2")]
        public bool Rotate_VUMeterDisplay_2 { get; set; }

        [JsonProperty(PropertyName = "i7_2")]
        public bool Rotate_MuteStateDisplay_2 { get; set; }

        [JsonProperty(PropertyName = "i8_2")]
        public bool Rotate_Mute_Background_2 { get; set; }

        [JsonProperty(PropertyName = "i12_2")]
        public bool Rotate_Mute_Handle_2 { get; set; }

        [JsonProperty(PropertyName = "i10_2")]
        public bool Rotate_Mute_Colorize_2 { get; set; }

        [JsonProperty(PropertyName = "i11_2")]
        public string Rotate_Mute_Color_2 { get; set; }

        [JsonProperty(PropertyName = "i15_2")]
        public bool Rotate_SendFaderTouch_2 { get; set; }







        // RotateWP_Item_2
        [DoNotSave]
        [JsonProperty(PropertyName = "h3_2")]
        public List<DisplayMidiItem> RotateWP_Area_2 { get; set; }

        [JsonProperty(PropertyName = "h3s_2")]
        public string RotateWP_selectedArea_2 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "h4_2")]
        public List<DisplayMidiItem> RotateWP_Function_2 { get; set; }

        [JsonProperty(PropertyName = "h4s_2")]
        public string RotateWP_Selected_Command_Type_2 { get; set; }

        [JsonProperty(PropertyName = "h4sn_2")]
        public string RotateWP_Selected_Command_TypeName_2 { get; set; }

        [JsonProperty(PropertyName = "h3sn_2")]
        public string RotateWP_selectedAreaName_2 { get; set; }

        [JsonProperty(PropertyName = "d2_2")]
        public string RotateWP_CC_Min_2 { get; set; }

        [JsonProperty(PropertyName = "d3_2")]
        public string RotateWP_CC_Max_2 { get; set; }

        [JsonProperty(PropertyName = "d4_2")]
        public string RotateWP_CC_Step1_2 { get; set; }

        [JsonProperty(PropertyName = "g9_2")]
        public bool RotateWP_ShowSingleStep_2 { get; set; }

        [JsonProperty(PropertyName = "d1_2")]
        public bool RotateWP_ShowSpanStep_2 { get; set; }

        [JsonProperty(PropertyName = "e3_2")]
        public bool RotateWP_Properties_2 { get; set; }

        // Text Value
        [DoNotSave]
        [JsonProperty(PropertyName = "e8_2")]
        public List<DisplayMidiItem> RotateWP_Text_2 { get; set; }

        [JsonProperty(PropertyName = "e8s_2")]
        public string RotateWP_Selected_Text_2 { get; set; }

        // Graphics
        [DoNotSave]
        [JsonProperty(PropertyName = "rpg_2")]
        public List<DisplayMidiItem> RotateWP_Graphics_2 { get; set; }

        [JsonProperty(PropertyName = "rpgs_2")]
        public string RotateWP_Selected_Graphics_2 { get; set; }


        // Show Infos
        [JsonProperty(PropertyName = "e7_2")]
        public bool RotateWP_ShowValue_2 { get; set; }


        [JsonProperty(PropertyName = "f3_2")]
        public bool RotateWP_ShowSameWarning_2 { get; set; }

        [JsonProperty(PropertyName = "h5_2")]
        public bool RotateWP_ShowFunction_2 { get; set; }

        [JsonProperty(PropertyName = "i3_2")]
        public bool RotateWP_ShowDeselectTrack_2 { get; set; }

        [JsonProperty(PropertyName = "i4_2")]
        public bool RotateWP_DeselectTrack_2 { get; set; }

        [JsonProperty(PropertyName = "i16_2")]
        public bool RotateWP_SendFaderTouch_2 { get; set; }

        // Additional Info
        [JsonProperty(PropertyName = "j0_2")]
        public bool RotateWP_ShowSection_2 { get; set; }

        [JsonProperty(PropertyName = "j1_2")]
        public bool RotateWP_ShowOverridden_2 { get; set; }

        // StepType
        [DoNotSave]
        [JsonProperty(PropertyName = "a21_2")]
        public List<DisplayMidiItem> RotateWP_StepType_2 { get; set; }

        [JsonProperty(PropertyName = "a22_2")]
        public string RotateWP_SelectedStepType_2 { get; set; }

        // Translation File
        [JsonProperty(PropertyName = "f0_2")]
        public bool RotateWP_ShowTranslationFile_2 { get; set; }

        [JsonProperty(PropertyName = "f1_2")]
        public string RotateWP_TranslationFile_2 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "f2_2")]
        public string RotateWP_TranslationFileFilename_2 { get; set; }

        [JsonProperty(PropertyName = "e9_2")]
        public string RotateWP_TranslationFileFullPath_2 { get; set; }







        // Press_Item_2
        [DoNotSave]
        [JsonProperty(PropertyName = "A_2")]
        public List<DisplayMidiItem> Press_Area_2 { get; set; }

        [JsonProperty(PropertyName = "sA_2")]
        public string Press_selectedArea_2 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "F_2")]
        public List<DisplayMidiItem> Press_Function_2 { get; set; }

        [JsonProperty(PropertyName = "sF_2")]
        public string Press_Selected_Command_Type_2 { get; set; }

        [JsonProperty(PropertyName = "sFN_2")]
        public string Press_Selected_Command_TypeName_2 { get; set; }

        [JsonProperty(PropertyName = "sAN_2")]
        public string Press_selectedAreaName_2 { get; set; }

        // Show Infos
        [JsonProperty(PropertyName = "h6_2")]
        public bool Press_ShowProperties_2 { get; set; }

        [JsonProperty(PropertyName = "g3_2")]
        public bool Press_ShowStateIcon_2 { get; set; }

        [JsonProperty(PropertyName = "g4_2")]
        public bool Press_ShowStateIconButtons_2 { get; set; }

        [JsonProperty(PropertyName = "i5_2")]
        public bool Press_ShowDeselectTrack_2 { get; set; }

        [JsonProperty(PropertyName = "i6_2")]
        public bool Press_DeselectTrack_2 { get; set; }

        [JsonProperty(PropertyName = "g6_2")]
        public string Press_OnIconPath_2 { get; set; }
        [JsonProperty(PropertyName = "g6i_2")]
        public string Press_OnIconImage_2 { get; set; }

        [JsonProperty(PropertyName = "g6u_2")]
        public bool Press_UseOnIcon_2 { get; set; }

        [JsonProperty(PropertyName = "g5_2")]
        public string Press_OffIconPath_2 { get; set; }
        [JsonProperty(PropertyName = "g5i_2")]
        public string Press_OffIconImage_2 { get; set; }

        [JsonProperty(PropertyName = "g5u_2")]
        public bool Press_UseOffIcon_2 { get; set; }

        [JsonProperty(PropertyName = "j2_2")]
        public bool Press_ShowSection_2 { get; set; }

        [JsonProperty(PropertyName = "j3_2")]
        public bool Press_ShowOverridden_2 { get; set; }




        // Tap_Item_2
        [DoNotSave]
        [JsonProperty(PropertyName = "A_t_2")]
        public List<DisplayMidiItem> Tap_Area_2 { get; set; }

        [JsonProperty(PropertyName = "sA_t_2")]
        public string Tap_selectedArea_2 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "F_t_2")]
        public List<DisplayMidiItem> Tap_Function_2 { get; set; }

        [JsonProperty(PropertyName = "sF_t_2")]
        public string Tap_Selected_Command_Type_2 { get; set; }

        [JsonProperty(PropertyName = "sFN_t_2")]
        public string Tap_Selected_Command_TypeName_2 { get; set; }

        [JsonProperty(PropertyName = "sAN_t_2")]
        public string Tap_selectedAreaName_2 { get; set; }

        // Show Infos
        [JsonProperty(PropertyName = "h6_t_2")]
        public bool Tap_ShowProperties_2 { get; set; }

        [JsonProperty(PropertyName = "g3_t_2")]
        public bool Tap_ShowStateIcon_2 { get; set; }

        [JsonProperty(PropertyName = "g4_t_2")]
        public bool Tap_ShowStateIconButtons_2 { get; set; }

        [JsonProperty(PropertyName = "i5_t_2")]
        public bool Tap_ShowDeselectTrack_2 { get; set; }

        [JsonProperty(PropertyName = "i6_t_2")]
        public bool Tap_DeselectTrack_2 { get; set; }

        [JsonProperty(PropertyName = "g6_t_2")]
        public string Tap_OnIconPath_2 { get; set; }
        [JsonProperty(PropertyName = "g6i_t_2")]
        public string Tap_OnIconImage_2 { get; set; }

        [JsonProperty(PropertyName = "g6u_t_2")]
        public bool Tap_UseOnIcon_2 { get; set; }

        [JsonProperty(PropertyName = "g5_t_2")]
        public string Tap_OffIconPath_2 { get; set; }
        [JsonProperty(PropertyName = "g5i_t_2")]
        public string Tap_OffIconImage_2 { get; set; }

        [JsonProperty(PropertyName = "g5u_t_2")]
        public bool Tap_UseOffIcon_2 { get; set; }








        // Rotate_Item_3
        [DoNotSave]
        [JsonProperty(PropertyName = "g8_3")]
        public List<DisplayMidiItem> Rotate_Area_3 { get; set; }

        [JsonProperty(PropertyName = "g8s_3")]
        public string Rotate_selectedArea_3 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "g7_3")]
        public List<DisplayMidiItem> Rotate_Function_3 { get; set; }

        [JsonProperty(PropertyName = "g7s_3")]
        public string Rotate_Selected_Command_Type_3 { get; set; }

        [JsonProperty(PropertyName = "g7sn_3")]
        public string Rotate_Selected_Command_TypeName_3 { get; set; }

        [JsonProperty(PropertyName = "g8sn_3")]
        public string Rotate_selectedAreaName_3 { get; set; }

        [JsonProperty(PropertyName = "a2_3")]
        public string Rotate_CC_Min_3 { get; set; }

        [JsonProperty(PropertyName = "a3_3")]
        public string Rotate_CC_Max_3 { get; set; }

        [JsonProperty(PropertyName = "a4_3")]
        public string Rotate_CC_Step_3 { get; set; }

        // Text Value
        [DoNotSave]
        [JsonProperty(PropertyName = "c0_3")]
        public List<DisplayMidiItem> Rotate_Text_3 { get; set; }

        [JsonProperty(PropertyName = "c0s_3")]
        public string Rotate_Selected_Text_3 { get; set; }

        // Update Text Value
        [JsonProperty(PropertyName = "c1_3")]
        public string Rotate_Value_Color_3 { get; set; }


        [JsonProperty(PropertyName = "a5_3")]
        public string Rotate_Value_Background_3 { get; set; }

        [JsonProperty(PropertyName = "b5_3")]
        public string Rotate_TitleText_3 { get; set; }

        [JsonProperty(PropertyName = "b6_3")]
        public string Rotate_Title_Color_3 { get; set; }

        [JsonProperty(PropertyName = "b8_3")]
        public string Rotate_Title_Background_3 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "h0_3")]
        public List<DisplayMidiItem> Rotate_Title_3 { get; set; }

        [JsonProperty(PropertyName = "h0s_3")]
        public string Rotate_Selected_Title_3 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "rf_3")]
        public List<DisplayMidiItem> Rotate_Frame_3 { get; set; }

        [JsonProperty(PropertyName = "rfs_3")]
        public string Rotate_Selected_Frame_3 { get; set; }

        [JsonProperty(PropertyName = "rc_3")]
        public string Rotate_Frame_Color_3 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "a19_3")]
        public List<DisplayMidiItem> Rotate_StepType_3 { get; set; }

        [JsonProperty(PropertyName = "a20_3")]
        public string Rotate_SelectedStepType_3 { get; set; }

        // Show Infos
        [JsonProperty(PropertyName = "a0_3")]
        public bool Rotate_ShowProperties_3 { get; set; }

        [JsonProperty(PropertyName = "b7_3")]
        public bool Rotate_ShowTitle_Background_3 { get; set; }

        [JsonProperty(PropertyName = "e5_3")]
        public bool Rotate_ShowValue_Background_3 { get; set; }

        [JsonProperty(PropertyName = "h1_3")]
        public bool Rotate_ShowSpanStep_3 { get; set; }

        [JsonProperty(PropertyName = "h2_3")]
        public bool Rotate_ShowSingleStep_3 { get; set; }

        // Knob display
        [JsonProperty(PropertyName = "a6_3")]
        public bool Rotate_Knob_Show_3 { get; set; }

        // Fader display
        [JsonProperty(PropertyName = "b2_3")]
        public bool Rotate_Fader_Show_3 { get; set; }

        [JsonProperty(PropertyName = "c5_3")]
        public bool Rotate_Fader_Show_AvoidCollision_3 { get; set; }

        // Additional display
        [JsonProperty(PropertyName = "h9_3")]
        public bool Rotate_ShowValue_3 { get; set; }

        [JsonProperty(PropertyName = "i2_3")]
        public bool Rotate_ShowVUCheckbox_3 { get; set; }

        [JsonProperty(PropertyName = "i13_3")]
        public bool Rotate_ShowMuteBackground_3 { get; set; }

        [JsonProperty(PropertyName = "i14_3")]
        public bool Rotate_ShowMuteHandle_3 { get; set; }

        [JsonProperty(PropertyName = "i17_3")]
        public bool RotateWP_ShowSendFaderTouch_3 { get; set; }

        [JsonProperty(PropertyName = "si15_3")]
        public bool Rotate_ShowSendFaderTouch_3 { get; set; }

        // Translation File
        [JsonProperty(PropertyName = "c2_3")]
        public bool Rotate_ShowTranslationFile_3 { get; set; }

        [JsonProperty(PropertyName = "c3_3")]
        public string Rotate_TranslationFile_3 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "c4_3")]
        public string Rotate_TranslationFileFilename_3 { get; set; }

        [JsonProperty(PropertyName = "x0_3")]
        public string Rotate_TranslationFileFullPath_3 { get; set; }

        // Components Options
        [DoNotSave]
        [JsonProperty(PropertyName = "a7_3")]
        public List<DisplayMidiItem> Rotate_Knob_Type_3 { get; set; }

        [JsonProperty(PropertyName = "a7s_3")]
        public string Rotate_Knob_Selected_Type_3 { get; set; }

        [JsonProperty(PropertyName = "a8_3")]
        public string Rotate_Knob_AddDesign_Path_3 { get; set; }

        [JsonProperty(PropertyName = "a9_3")]
        public bool Rotate_Knob_Display_Full_3 { get; set; }

        [JsonProperty(PropertyName = "b0_3")]
        public bool Rotate_Knob_Display_Half_3 { get; set; }


        [DoNotSave]
        [JsonProperty(PropertyName = "b3_3")]
        public List<DisplayMidiItem> Rotate_Fader_Type_3 { get; set; }

        [JsonProperty(PropertyName = "b3s_3")]
        public string Rotate_Fader_Selected_Type_3 { get; set; }

        [JsonProperty(PropertyName = "b4_3")]
        public string Rotate_Fader_AddDesign_Path_3 { get; set; }


        [DoNotSave]
        [JsonProperty(PropertyName = "c6_3")]
        public List<DisplayMidiItem> Rotate_AvoidCollision_3 { get; set; }

        [JsonProperty(PropertyName = "c6s_3")]
        public string Rotate_Selected_AvoidCollision_3 { get; set; }

        // Additional Options
        [JsonProperty(PropertyName = "i0_3")]
        public bool Rotate_VUMeterDisplay_3 { get; set; }

        [JsonProperty(PropertyName = "i7_3")]
        public bool Rotate_MuteStateDisplay_3 { get; set; }

        [JsonProperty(PropertyName = "i8_3")]
        public bool Rotate_Mute_Background_3 { get; set; }

        [JsonProperty(PropertyName = "i12_3")]
        public bool Rotate_Mute_Handle_3 { get; set; }

        [JsonProperty(PropertyName = "i10_3")]
        public bool Rotate_Mute_Colorize_3 { get; set; }

        [JsonProperty(PropertyName = "i11_3")]
        public string Rotate_Mute_Color_3 { get; set; }

        [JsonProperty(PropertyName = "i15_3")]
        public bool Rotate_SendFaderTouch_3 { get; set; }







        // RotateWP_Item_3
        [DoNotSave]
        [JsonProperty(PropertyName = "h3_3")]
        public List<DisplayMidiItem> RotateWP_Area_3 { get; set; }

        [JsonProperty(PropertyName = "h3s_3")]
        public string RotateWP_selectedArea_3 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "h4_3")]
        public List<DisplayMidiItem> RotateWP_Function_3 { get; set; }

        [JsonProperty(PropertyName = "h4s_3")]
        public string RotateWP_Selected_Command_Type_3 { get; set; }

        [JsonProperty(PropertyName = "h4sn_3")]
        public string RotateWP_Selected_Command_TypeName_3 { get; set; }

        [JsonProperty(PropertyName = "h3sn_3")]
        public string RotateWP_selectedAreaName_3 { get; set; }

        [JsonProperty(PropertyName = "d2_3")]
        public string RotateWP_CC_Min_3 { get; set; }

        [JsonProperty(PropertyName = "d3_3")]
        public string RotateWP_CC_Max_3 { get; set; }

        [JsonProperty(PropertyName = "d4_3")]
        public string RotateWP_CC_Step1_3 { get; set; }

        [JsonProperty(PropertyName = "g9_3")]
        public bool RotateWP_ShowSingleStep_3 { get; set; }

        [JsonProperty(PropertyName = "d1_3")]
        public bool RotateWP_ShowSpanStep_3 { get; set; }

        [JsonProperty(PropertyName = "e3_3")]
        public bool RotateWP_Properties_3 { get; set; }

        // Text Value
        [DoNotSave]
        [JsonProperty(PropertyName = "e8_3")]
        public List<DisplayMidiItem> RotateWP_Text_3 { get; set; }

        [JsonProperty(PropertyName = "e8s_3")]
        public string RotateWP_Selected_Text_3 { get; set; }

        // Graphics
        [DoNotSave]
        [JsonProperty(PropertyName = "rpg_3")]
        public List<DisplayMidiItem> RotateWP_Graphics_3 { get; set; }

        [JsonProperty(PropertyName = "rpgs_3")]
        public string RotateWP_Selected_Graphics_3 { get; set; }


        // Show Infos
        [JsonProperty(PropertyName = "e7_3")]
        public bool RotateWP_ShowValue_3 { get; set; }


        [JsonProperty(PropertyName = "f3_3")]
        public bool RotateWP_ShowSameWarning_3 { get; set; }

        [JsonProperty(PropertyName = "h5_3")]
        public bool RotateWP_ShowFunction_3 { get; set; }

        [JsonProperty(PropertyName = "i3_3")]
        public bool RotateWP_ShowDeselectTrack_3 { get; set; }

        [JsonProperty(PropertyName = "i4_3")]
        public bool RotateWP_DeselectTrack_3 { get; set; }

        [JsonProperty(PropertyName = "i16_3")]
        public bool RotateWP_SendFaderTouch_3 { get; set; }

        // Additional Info
        [JsonProperty(PropertyName = "j0_3")]
        public bool RotateWP_ShowSection_3 { get; set; }

        [JsonProperty(PropertyName = "j1_3")]
        public bool RotateWP_ShowOverridden_3 { get; set; }

        // StepType
        [DoNotSave]
        [JsonProperty(PropertyName = "a21_3")]
        public List<DisplayMidiItem> RotateWP_StepType_3 { get; set; }

        [JsonProperty(PropertyName = "a22_3")]
        public string RotateWP_SelectedStepType_3 { get; set; }

        // Translation File
        [JsonProperty(PropertyName = "f0_3")]
        public bool RotateWP_ShowTranslationFile_3 { get; set; }

        [JsonProperty(PropertyName = "f1_3")]
        public string RotateWP_TranslationFile_3 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "f2_3")]
        public string RotateWP_TranslationFileFilename_3 { get; set; }

        [JsonProperty(PropertyName = "e9_3")]
        public string RotateWP_TranslationFileFullPath_3 { get; set; }





        // Press_Item_3
        [DoNotSave]
        [JsonProperty(PropertyName = "A_3")]
        public List<DisplayMidiItem> Press_Area_3 { get; set; }

        [JsonProperty(PropertyName = "sA_3")]
        public string Press_selectedArea_3 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "F_3")]
        public List<DisplayMidiItem> Press_Function_3 { get; set; }

        [JsonProperty(PropertyName = "sF_3")]
        public string Press_Selected_Command_Type_3 { get; set; }

        [JsonProperty(PropertyName = "sFN_3")]
        public string Press_Selected_Command_TypeName_3 { get; set; }

        [JsonProperty(PropertyName = "sAN_3")]
        public string Press_selectedAreaName_3 { get; set; }

        // Show Infos
        [JsonProperty(PropertyName = "h6_3")]
        public bool Press_ShowProperties_3 { get; set; }

        [JsonProperty(PropertyName = "g3_3")]
        public bool Press_ShowStateIcon_3 { get; set; }

        [JsonProperty(PropertyName = "g4_3")]
        public bool Press_ShowStateIconButtons_3 { get; set; }

        [JsonProperty(PropertyName = "i5_3")]
        public bool Press_ShowDeselectTrack_3 { get; set; }

        [JsonProperty(PropertyName = "i6_3")]
        public bool Press_DeselectTrack_3 { get; set; }

        [JsonProperty(PropertyName = "g6_3")]
        public string Press_OnIconPath_3 { get; set; }
        [JsonProperty(PropertyName = "g6i_3")]
        public string Press_OnIconImage_3 { get; set; }

        [JsonProperty(PropertyName = "g6u_3")]
        public bool Press_UseOnIcon_3 { get; set; }

        [JsonProperty(PropertyName = "g5_3")]
        public string Press_OffIconPath_3 { get; set; }
        [JsonProperty(PropertyName = "g5i_3")]
        public string Press_OffIconImage_3 { get; set; }

        [JsonProperty(PropertyName = "g5u_3")]
        public bool Press_UseOffIcon_3 { get; set; }

        [JsonProperty(PropertyName = "j2_3")]
        public bool Press_ShowSection_3 { get; set; }

        [JsonProperty(PropertyName = "j3_3")]
        public bool Press_ShowOverridden_3 { get; set; }




        // Tap_Item_3
        [DoNotSave]
        [JsonProperty(PropertyName = "A_t_3")]
        public List<DisplayMidiItem> Tap_Area_3 { get; set; }

        [JsonProperty(PropertyName = "sA_t_3")]
        public string Tap_selectedArea_3 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "F_t_3")]
        public List<DisplayMidiItem> Tap_Function_3 { get; set; }

        [JsonProperty(PropertyName = "sF_t_3")]
        public string Tap_Selected_Command_Type_3 { get; set; }

        [JsonProperty(PropertyName = "sFN_t_3")]
        public string Tap_Selected_Command_TypeName_3 { get; set; }

        [JsonProperty(PropertyName = "sAN_t_3")]
        public string Tap_selectedAreaName_3 { get; set; }

        // Show Infos
        [JsonProperty(PropertyName = "h6_t_3")]
        public bool Tap_ShowProperties_3 { get; set; }

        [JsonProperty(PropertyName = "g3_t_3")]
        public bool Tap_ShowStateIcon_3 { get; set; }

        [JsonProperty(PropertyName = "g4_t_3")]
        public bool Tap_ShowStateIconButtons_3 { get; set; }

        [JsonProperty(PropertyName = "i5_t_3")]
        public bool Tap_ShowDeselectTrack_3 { get; set; }

        [JsonProperty(PropertyName = "i6_t_3")]
        public bool Tap_DeselectTrack_3 { get; set; }

        [JsonProperty(PropertyName = "g6_t_3")]
        public string Tap_OnIconPath_3 { get; set; }
        [JsonProperty(PropertyName = "g6i_t_3")]
        public string Tap_OnIconImage_3 { get; set; }

        [JsonProperty(PropertyName = "g6u_t_3")]
        public bool Tap_UseOnIcon_3 { get; set; }

        [JsonProperty(PropertyName = "g5_t_3")]
        public string Tap_OffIconPath_3 { get; set; }
        [JsonProperty(PropertyName = "g5i_t_3")]
        public string Tap_OffIconImage_3 { get; set; }

        [JsonProperty(PropertyName = "g5u_t_3")]
        public bool Tap_UseOffIcon_3 { get; set; }







        // Rotate_Item_4
        [DoNotSave]
        [JsonProperty(PropertyName = "g8_4")]
        public List<DisplayMidiItem> Rotate_Area_4 { get; set; }

        [JsonProperty(PropertyName = "g8s_4")]
        public string Rotate_selectedArea_4 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "g7_4")]
        public List<DisplayMidiItem> Rotate_Function_4 { get; set; }

        [JsonProperty(PropertyName = "g7s_4")]
        public string Rotate_Selected_Command_Type_4 { get; set; }

        [JsonProperty(PropertyName = "g7sn_4")]
        public string Rotate_Selected_Command_TypeName_4 { get; set; }

        [JsonProperty(PropertyName = "g8sn_4")]
        public string Rotate_selectedAreaName_4 { get; set; }

        [JsonProperty(PropertyName = "a2_4")]
        public string Rotate_CC_Min_4 { get; set; }

        [JsonProperty(PropertyName = "a3_4")]
        public string Rotate_CC_Max_4 { get; set; }

        [JsonProperty(PropertyName = "a4_4")]
        public string Rotate_CC_Step_4 { get; set; }

        // Text Value
        [DoNotSave]
        [JsonProperty(PropertyName = "c0_4")]
        public List<DisplayMidiItem> Rotate_Text_4 { get; set; }

        [JsonProperty(PropertyName = "c0s_4")]
        public string Rotate_Selected_Text_4 { get; set; }

        // Update Text Value
        [JsonProperty(PropertyName = "c1_4")]
        public string Rotate_Value_Color_4 { get; set; }


        [JsonProperty(PropertyName = "a5_4")]
        public string Rotate_Value_Background_4 { get; set; }

        [JsonProperty(PropertyName = "b5_4")]
        public string Rotate_TitleText_4 { get; set; }

        [JsonProperty(PropertyName = "b6_4")]
        public string Rotate_Title_Color_4 { get; set; }

        [JsonProperty(PropertyName = "b8_4")]
        public string Rotate_Title_Background_4 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "h0_4")]
        public List<DisplayMidiItem> Rotate_Title_4 { get; set; }

        [JsonProperty(PropertyName = "h0s_4")]
        public string Rotate_Selected_Title_4 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "rf_4")]
        public List<DisplayMidiItem> Rotate_Frame_4 { get; set; }

        [JsonProperty(PropertyName = "rfs_4")]
        public string Rotate_Selected_Frame_4 { get; set; }

        [JsonProperty(PropertyName = "rc_4")]
        public string Rotate_Frame_Color_4 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "a19_4")]
        public List<DisplayMidiItem> Rotate_StepType_4 { get; set; }

        [JsonProperty(PropertyName = "a20_4")]
        public string Rotate_SelectedStepType_4 { get; set; }

        // Show Infos
        [JsonProperty(PropertyName = "a0_4")]
        public bool Rotate_ShowProperties_4 { get; set; }

        [JsonProperty(PropertyName = "b7_4")]
        public bool Rotate_ShowTitle_Background_4 { get; set; }

        [JsonProperty(PropertyName = "e5_4")]
        public bool Rotate_ShowValue_Background_4 { get; set; }

        [JsonProperty(PropertyName = "h1_4")]
        public bool Rotate_ShowSpanStep_4 { get; set; }

        [JsonProperty(PropertyName = "h2_4")]
        public bool Rotate_ShowSingleStep_4 { get; set; }

        // Knob display
        [JsonProperty(PropertyName = "a6_4")]
        public bool Rotate_Knob_Show_4 { get; set; }

        // Fader display
        [JsonProperty(PropertyName = "b2_4")]
        public bool Rotate_Fader_Show_4 { get; set; }

        [JsonProperty(PropertyName = "c5_4")]
        public bool Rotate_Fader_Show_AvoidCollision_4 { get; set; }

        // Additional display
        [JsonProperty(PropertyName = "h9_4")]
        public bool Rotate_ShowValue_4 { get; set; }

        [JsonProperty(PropertyName = "i2_4")]
        public bool Rotate_ShowVUCheckbox_4 { get; set; }

        [JsonProperty(PropertyName = "i13_4")]
        public bool Rotate_ShowMuteBackground_4 { get; set; }

        [JsonProperty(PropertyName = "i14_4")]
        public bool Rotate_ShowMuteHandle_4 { get; set; }

        [JsonProperty(PropertyName = "i17_4")]
        public bool RotateWP_ShowSendFaderTouch_4 { get; set; }

        [JsonProperty(PropertyName = "si15_4")]
        public bool Rotate_ShowSendFaderTouch_4 { get; set; }

        // Translation File
        [JsonProperty(PropertyName = "c2_4")]
        public bool Rotate_ShowTranslationFile_4 { get; set; }

        [JsonProperty(PropertyName = "c3_4")]
        public string Rotate_TranslationFile_4 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "c4_4")]
        public string Rotate_TranslationFileFilename_4 { get; set; }

        [JsonProperty(PropertyName = "x0_4")]
        public string Rotate_TranslationFileFullPath_4 { get; set; }

        // Components Options
        [DoNotSave]
        [JsonProperty(PropertyName = "a7_4")]
        public List<DisplayMidiItem> Rotate_Knob_Type_4 { get; set; }

        [JsonProperty(PropertyName = "a7s_4")]
        public string Rotate_Knob_Selected_Type_4 { get; set; }

        [JsonProperty(PropertyName = "a8_4")]
        public string Rotate_Knob_AddDesign_Path_4 { get; set; }

        [JsonProperty(PropertyName = "a9_4")]
        public bool Rotate_Knob_Display_Full_4 { get; set; }

        [JsonProperty(PropertyName = "b0_4")]
        public bool Rotate_Knob_Display_Half_4 { get; set; }


        [DoNotSave]
        [JsonProperty(PropertyName = "b3_4")]
        public List<DisplayMidiItem> Rotate_Fader_Type_4 { get; set; }

        [JsonProperty(PropertyName = "b3s_4")]
        public string Rotate_Fader_Selected_Type_4 { get; set; }

        [JsonProperty(PropertyName = "b4_4")]
        public string Rotate_Fader_AddDesign_Path_4 { get; set; }


        [DoNotSave]
        [JsonProperty(PropertyName = "c6_4")]
        public List<DisplayMidiItem> Rotate_AvoidCollision_4 { get; set; }

        [JsonProperty(PropertyName = "c6s_4")]
        public string Rotate_Selected_AvoidCollision_4 { get; set; }

        // Additional Options
        [JsonProperty(PropertyName = "i0_4")]
        public bool Rotate_VUMeterDisplay_4 { get; set; }

        [JsonProperty(PropertyName = "i7_4")]
        public bool Rotate_MuteStateDisplay_4 { get; set; }

        [JsonProperty(PropertyName = "i8_4")]
        public bool Rotate_Mute_Background_4 { get; set; }

        [JsonProperty(PropertyName = "i12_4")]
        public bool Rotate_Mute_Handle_4 { get; set; }

        [JsonProperty(PropertyName = "i10_4")]
        public bool Rotate_Mute_Colorize_4 { get; set; }

        [JsonProperty(PropertyName = "i11_4")]
        public string Rotate_Mute_Color_4 { get; set; }

        [JsonProperty(PropertyName = "i15_4")]
        public bool Rotate_SendFaderTouch_4 { get; set; }







        // RotateWP_Item_4
        [DoNotSave]
        [JsonProperty(PropertyName = "h3_4")]
        public List<DisplayMidiItem> RotateWP_Area_4 { get; set; }

        [JsonProperty(PropertyName = "h3s_4")]
        public string RotateWP_selectedArea_4 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "h4_4")]
        public List<DisplayMidiItem> RotateWP_Function_4 { get; set; }

        [JsonProperty(PropertyName = "h4s_4")]
        public string RotateWP_Selected_Command_Type_4 { get; set; }

        [JsonProperty(PropertyName = "h4sn_4")]
        public string RotateWP_Selected_Command_TypeName_4 { get; set; }

        [JsonProperty(PropertyName = "h3sn_4")]
        public string RotateWP_selectedAreaName_4 { get; set; }

        [JsonProperty(PropertyName = "d2_4")]
        public string RotateWP_CC_Min_4 { get; set; }

        [JsonProperty(PropertyName = "d3_4")]
        public string RotateWP_CC_Max_4 { get; set; }

        [JsonProperty(PropertyName = "d4_4")]
        public string RotateWP_CC_Step1_4 { get; set; }

        [JsonProperty(PropertyName = "g9_4")]
        public bool RotateWP_ShowSingleStep_4 { get; set; }

        [JsonProperty(PropertyName = "d1_4")]
        public bool RotateWP_ShowSpanStep_4 { get; set; }

        [JsonProperty(PropertyName = "e3_4")]
        public bool RotateWP_Properties_4 { get; set; }

        // Text Value
        [DoNotSave]
        [JsonProperty(PropertyName = "e8_4")]
        public List<DisplayMidiItem> RotateWP_Text_4 { get; set; }

        [JsonProperty(PropertyName = "e8s_4")]
        public string RotateWP_Selected_Text_4 { get; set; }

        // Graphics
        [DoNotSave]
        [JsonProperty(PropertyName = "rpg_4")]
        public List<DisplayMidiItem> RotateWP_Graphics_4 { get; set; }

        [JsonProperty(PropertyName = "rpgs_4")]
        public string RotateWP_Selected_Graphics_4 { get; set; }


        // Show Infos
        [JsonProperty(PropertyName = "e7_4")]
        public bool RotateWP_ShowValue_4 { get; set; }


        [JsonProperty(PropertyName = "f3_4")]
        public bool RotateWP_ShowSameWarning_4 { get; set; }

        [JsonProperty(PropertyName = "h5_4")]
        public bool RotateWP_ShowFunction_4 { get; set; }

        [JsonProperty(PropertyName = "i3_4")]
        public bool RotateWP_ShowDeselectTrack_4 { get; set; }

        [JsonProperty(PropertyName = "i4_4")]
        public bool RotateWP_DeselectTrack_4 { get; set; }

        [JsonProperty(PropertyName = "i16_4")]
        public bool RotateWP_SendFaderTouch_4 { get; set; }

        // Additional Info
        [JsonProperty(PropertyName = "j0_4")]
        public bool RotateWP_ShowSection_4 { get; set; }

        [JsonProperty(PropertyName = "j1_4")]
        public bool RotateWP_ShowOverridden_4 { get; set; }

        // StepType
        [DoNotSave]
        [JsonProperty(PropertyName = "a21_4")]
        public List<DisplayMidiItem> RotateWP_StepType_4 { get; set; }

        [JsonProperty(PropertyName = "a22_4")]
        public string RotateWP_SelectedStepType_4 { get; set; }

        // Translation File
        [JsonProperty(PropertyName = "f0_4")]
        public bool RotateWP_ShowTranslationFile_4 { get; set; }

        [JsonProperty(PropertyName = "f1_4")]
        public string RotateWP_TranslationFile_4 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "f2_4")]
        public string RotateWP_TranslationFileFilename_4 { get; set; }

        [JsonProperty(PropertyName = "e9_4")]
        public string RotateWP_TranslationFileFullPath_4 { get; set; }








        // Press_Item_4
        [DoNotSave]
        [JsonProperty(PropertyName = "A_4")]
        public List<DisplayMidiItem> Press_Area_4 { get; set; }

        [JsonProperty(PropertyName = "sA_4")]
        public string Press_selectedArea_4 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "F_4")]
        public List<DisplayMidiItem> Press_Function_4 { get; set; }

        [JsonProperty(PropertyName = "sF_4")]
        public string Press_Selected_Command_Type_4 { get; set; }

        [JsonProperty(PropertyName = "sFN_4")]
        public string Press_Selected_Command_TypeName_4 { get; set; }

        [JsonProperty(PropertyName = "sAN_4")]
        public string Press_selectedAreaName_4 { get; set; }

        // Show Infos
        [JsonProperty(PropertyName = "h6_4")]
        public bool Press_ShowProperties_4 { get; set; }

        [JsonProperty(PropertyName = "g3_4")]
        public bool Press_ShowStateIcon_4 { get; set; }

        [JsonProperty(PropertyName = "g4_4")]
        public bool Press_ShowStateIconButtons_4 { get; set; }

        [JsonProperty(PropertyName = "i5_4")]
        public bool Press_ShowDeselectTrack_4 { get; set; }

        [JsonProperty(PropertyName = "i6_4")]
        public bool Press_DeselectTrack_4 { get; set; }

        [JsonProperty(PropertyName = "g6_4")]
        public string Press_OnIconPath_4 { get; set; }
        [JsonProperty(PropertyName = "g6i_4")]
        public string Press_OnIconImage_4 { get; set; }

        [JsonProperty(PropertyName = "g6u_4")]
        public bool Press_UseOnIcon_4 { get; set; }

        [JsonProperty(PropertyName = "g5_4")]
        public string Press_OffIconPath_4 { get; set; }
        [JsonProperty(PropertyName = "g5i_4")]
        public string Press_OffIconImage_4 { get; set; }

        [JsonProperty(PropertyName = "g5u_4")]
        public bool Press_UseOffIcon_4 { get; set; }

        [JsonProperty(PropertyName = "j2_4")]
        public bool Press_ShowSection_4 { get; set; }

        [JsonProperty(PropertyName = "j3_4")]
        public bool Press_ShowOverridden_4 { get; set; }




        // Tap_Item_4
        [DoNotSave]
        [JsonProperty(PropertyName = "A_t_4")]
        public List<DisplayMidiItem> Tap_Area_4 { get; set; }

        [JsonProperty(PropertyName = "sA_t_4")]
        public string Tap_selectedArea_4 { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "F_t_4")]
        public List<DisplayMidiItem> Tap_Function_4 { get; set; }

        [JsonProperty(PropertyName = "sF_t_4")]
        public string Tap_Selected_Command_Type_4 { get; set; }

        [JsonProperty(PropertyName = "sFN_t_4")]
        public string Tap_Selected_Command_TypeName_4 { get; set; }

        [JsonProperty(PropertyName = "sAN_t_4")]
        public string Tap_selectedAreaName_4 { get; set; }

        // Show Infos
        [JsonProperty(PropertyName = "h6_t_4")]
        public bool Tap_ShowProperties_4 { get; set; }

        [JsonProperty(PropertyName = "g3_t_4")]
        public bool Tap_ShowStateIcon_4 { get; set; }

        [JsonProperty(PropertyName = "g4_t_4")]
        public bool Tap_ShowStateIconButtons_4 { get; set; }

        [JsonProperty(PropertyName = "i5_t_4")]
        public bool Tap_ShowDeselectTrack_4 { get; set; }

        [JsonProperty(PropertyName = "i6_t_4")]
        public bool Tap_DeselectTrack_4 { get; set; }

        [JsonProperty(PropertyName = "g6_t_4")]
        public string Tap_OnIconPath_4 { get; set; }
        [JsonProperty(PropertyName = "g6i_t_4")]
        public string Tap_OnIconImage_4 { get; set; }

        [JsonProperty(PropertyName = "g6u_t_4")]
        public bool Tap_UseOnIcon_4 { get; set; }

        [JsonProperty(PropertyName = "g5_t_4")]
        public string Tap_OffIconPath_4 { get; set; }
        [JsonProperty(PropertyName = "g5i_t_4")]
        public string Tap_OffIconImage_4 { get; set; }

        [JsonProperty(PropertyName = "g5u_t_4")]
        public bool Tap_UseOffIcon_4 { get; set; }
        #endregion



        /// <summary>
        /// Saved as "si". It is not set in CreateDefaultSettings, so it starts false.
        /// </summary>
        [JsonProperty(PropertyName = "si")]
        public bool showInit { get; set; }
        [JsonProperty(PropertyName = "i9")]
        public bool ShowNewVersionMessage { get; set; }
        /// <summary>
        /// The message text is stored as a string next to the "i9" flag.
        /// </summary>
        [JsonProperty(PropertyName = "i9h")]
        public string versionMessage { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "ly")]
        public List<DisplayMidiItem> layout { get; set; }
        /// <summary>
        /// The stored default is a file name, "Generic.xml". The display name "Generic" is kept
        /// separately under "sln". Change the two together.
        /// </summary>
        [JsonProperty(PropertyName = "sly")]
        public string selectedMackieLayout { get; set; }
        [JsonProperty(PropertyName = "sln")]
        public string selectedLayoutName { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "dn")]
        public List<DisplayMidiItem> DeviceNumber { get; set; }
        /// <summary>
        /// The device number is a string. Its default is "1".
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
        /// The defaults name the ports "Daw2Mackie" for input and "Mackie2Daw" for output. The
        /// profile stores only these names, and the port lists are marked DoNotSave.
        /// </summary>
        [JsonProperty(PropertyName = "smi")]
        public string selectedMidiInPort { get; set; }
        [JsonProperty(PropertyName = "smo")]
        public string selectedMidiOutPort { get; set; }

        [JsonProperty(PropertyName = "el")]
        public bool enableLogging { get; set; }

        /// <summary>
        /// An int, unlike most selections in this class, which are strings. Its default is 1.
        /// </summary>
        [JsonProperty(PropertyName = "sfa")]
        public int selectedFader { get; set; }
        /// <summary>
        /// The two layout flags start with Jagged true and Straight false.
        /// </summary>
        [JsonProperty(PropertyName = "dos")]
        public bool Display4PotStraight { get; set; }
        [JsonProperty(PropertyName = "doj")]
        public bool Display4PotJagged { get; set; }
        /// <summary>
        /// An int with a default of 100.
        /// </summary>
        [JsonProperty(PropertyName = "op")]
        public int NonSelectedItemsOpacity { get; set; }

        /// <summary>
        /// Stored as a string. Its default is "700".
        /// </summary>
        [JsonProperty(PropertyName = "i19")]
        public string ItemSelectionTime { get; set; }
        [JsonProperty(PropertyName = "i22")]
        public bool showItemSelectionTime { get; set; }
        [JsonProperty(PropertyName = "i23")]
        public bool showItemSelectionPressComment { get; set; }

        [DoNotSave]
        [JsonProperty(PropertyName = "i20")]
        public List<DisplayMidiItem> ItemSelection { get; set; }
        /// <summary>
        /// Not set in CreateDefaultSettings, so it starts null.
        /// </summary>
        [JsonProperty(PropertyName = "si20")]
        public string selectedItemSelection { get; set; }

        /// <summary>
        /// Saved as "id". It is not set in CreateDefaultSettings, so it starts null.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string LogID { get; set; }
    }
}
