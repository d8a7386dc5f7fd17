using BarRaider.SdTools;
using Midi;
using Newtonsoft.Json;
using StreamDeckLogger;
using System.Collections.Generic;
using System.IO;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Settings for one script-driven dial, persisted as JSON under the short property names below;
    /// those names are the stored keys, so renaming one orphans values already saved under the old
    /// key.
    /// </summary>
    class PluginSettings_DialScript : PluginSettings_DialBase, ILogSettings
    {

        //---------------------------------------------------
        internal const int PropertyVersion = 1;

        //---------------------------------------------------
        public static PluginSettings_DialScript CreateDefaultSettings()
        {
            // The ShouldILog check avoids building and sending the log call when logging is off;
            // the message itself is a constant.
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "Dial:PluginSettings");
            // Only fields listed in this initializer get non-default values; every other bool
            // starts false and every other string or list starts null, so readers of a fresh
            // instance must handle null.
            PluginSettings_DialScript instance = new PluginSettings_DialScript
            {
                Rotate_Max = "127",
                Rotate_Min = "0",
                Rotate_Step = "1",
                Rotate_Knob_Selected_Span = "Vol",
                Rotate_Knob_Display_Full = false,
                Rotate_Knob_Display_Half = true,
                Rotate_Knob_Selected_Type = Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
                Rotate_Selected_Text = "Number",
                Rotate_Fader_Selected_Type = Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Gradient", "Fader.xml"),
                Rotate_Selected_AvoidCollision = "Move",
                Rotate_Title_Color = "#ffffff",
                Rotate_Title_Background = "#00000077",
                Rotate_Value_Color = "#ffffff",
                Rotate_TitleText = "",
                Rotate_SelectedTitlePosition = "Overlap",
                Rotate_Selected_VUScale = "None",
                Rotate_SelectedStepType = "Variable",

                RotateWP_Max = "127",
                RotateWP_Min = "0",
                RotateWP_Step = "1",
                RotateWP_Selected_Display = "None",
                RotateWP_Selected_Text = "Number",

                selectedMidiInPort = MidiController.MidiInDefaultPort,
                selectedMidiOutPort = MidiController.MidiOutDefaultPort,

                Rotate_Selected_Display_Type = "knob",

                Main_Section_Show = true,
                Secondary_Section_Show = false,
                Script_Section_Show = true,
                CustomLayout_Section_Show = false,

                RotateWP_SelectedStepType = "Variable",

                showVariableWindow_Local = true,
                showVariableWindow_RefGlobal = true,
                showVariableWindow_NonrefGlobal = false,
                sortName = true,
                showVariableType = true,
                useGlobalVariableWindowSettings = true
            };

            // Ranges are kept as strings rather than numbers, so a default of "127" and "0" must
            // be parsed before use and a non-numeric entry has to be handled by whoever reads it.
            return instance;
        }

        [JsonProperty(PropertyName = "i9")]
        public bool ShowNewVersionMessage { get; set; }

        [JsonProperty(PropertyName = "i9h")]
        public string versionMessage { get; set; }

        /// <summary>
        /// Nullable so that a section state never written can be told apart from an explicit false.
        /// </summary>
        [JsonProperty(PropertyName = "sc1")]
        public bool? Script_ShowSectionActive { get; set; }

        [JsonProperty(PropertyName = "sc2")]
        public bool? Layout_ShowSectionActive { get; set; }

        [JsonProperty(PropertyName = "sc3")]
        public bool? Rotate_ShowSectionActive { get; set; }

        [JsonProperty(PropertyName = "sc4")]
        public bool? RotateWP_ShowSectionActive { get; set; }

        /// <summary>
        /// Kept as a plain bool, so a setting never written reads as false.
        /// </summary>
        [JsonProperty(PropertyName = "ksso")]
        public bool KeepSingleSectionOpen { get; set; }

        [JsonProperty(PropertyName = "ecas")]
        public bool ShowExpandButton { get; set; }

        //---------------------------------------------------
        // Script
        [JsonProperty(PropertyName = "c03")]
        public string scriptText { get; set; }
        [JsonProperty(PropertyName = "c01")]
        public bool loadScriptFromFile { get; set; }
        [JsonProperty(PropertyName = "ss")]
        public bool showScript { get; set; }


        /// <summary>
        /// DoNotSave marks values that are filled in at run time and not meant to be kept, such as
        /// the bare file name shown next to a stored full path.
        /// </summary>
        [JsonProperty(PropertyName = "c06"), DoNotSave]
        public string scriptFileFilename { get; set; }
        [JsonProperty(PropertyName = "c05X"), DoNotSave]
        public string scriptFileFullPathField { get; set; }
        /// <summary>
        /// Unlike the field and file name above it, this full path carries no DoNotSave mark, so it
        /// is the script file location that is kept.
        /// </summary>
        [JsonProperty(PropertyName = "c05")]
        public string scriptFileFullPath { get; set; }

        [JsonProperty(PropertyName = "c08")]
        public string scriptMessage{ get; set; }
        [JsonProperty(PropertyName = "c07")]
        public bool showScriptMessage { get; set; }
        [JsonProperty(PropertyName = "sjc")]
        public bool showJavaScriptConversionButton { get; set; }
        [JsonProperty(PropertyName = "sjb"), DoNotSave]
        public string runInitButtonText { get; set; }

        [JsonProperty(PropertyName = "tag")]
        public string ScriptTag { get; set; }

        //---------------------------------------------------
        [JsonProperty(PropertyName = "a0"), DoNotSave]
        public List<DisplayMidiItem> Rotate_Display_Type { get; set; }
        /// <summary>
        /// Defaults to "knob"; the value must match one of the entries offered in
        /// Rotate_Display_Type.
        /// </summary>
        [JsonProperty(PropertyName = "a1")]
        public string Rotate_Selected_Display_Type { get; set; }

        [JsonProperty(PropertyName = "a2")]
        public string Rotate_Min { get; set; }
        [JsonProperty(PropertyName = "a3")]
        public string Rotate_Max { get; set; }
        [JsonProperty(PropertyName = "a4")]
        public string Rotate_Step { get; set; }

        [JsonProperty(PropertyName = "a12")]
        public string Rotate_Value_Color_Label { get; set; }
        [JsonProperty(PropertyName = "a15")]
        public string Rotate_Value_Color { get; set; }

        [JsonProperty(PropertyName = "a5"), DoNotSave]
        public List<DisplayMidiItem> Rotate_Text { get; set; }
        [JsonProperty(PropertyName = "a6")]
        public string Rotate_Selected_Text { get; set; }

        [JsonProperty(PropertyName = "a7")]
        public string Rotate_TitleText { get; set; }
        [JsonProperty(PropertyName = "a8")]
        public string Rotate_Title_Color_Label { get; set; }
        [JsonProperty(PropertyName = "a9")]
        public string Rotate_Title_Color { get; set; }
        [JsonProperty(PropertyName = "a10")]
        public string Rotate_Title_Background_Label { get; set; }
        /// <summary>
        /// Default "#00000077" is an eight-digit colour, the last pair being the alpha of the title
        /// background.
        /// </summary>
        [JsonProperty(PropertyName = "a11")]
        public string Rotate_Title_Background { get; set; }
        [JsonProperty(PropertyName = "a13"), DoNotSave]
        public List<DisplayMidiItem> Rotate_TitlePosition { get; set; }
        [JsonProperty(PropertyName = "a14")]
        public string Rotate_SelectedTitlePosition { get; set; }

        /// <summary>
        /// Rotate_VariableStep, Rotate_FixedStep and Rotate_SelectedStepType all describe the step
        /// mode, yet only the selected string gets a default ("Variable"); the two bools start
        /// false.
        /// </summary>
        [JsonProperty(PropertyName = "a18")]
        public bool Rotate_VariableStep { get; set; }
        [JsonProperty(PropertyName = "a16")]
        public bool Rotate_FixedStep { get; set; }
        [JsonProperty(PropertyName = "a17")]
        public bool Rotate_IsEndless { get; set; }
        [JsonProperty(PropertyName = "a19"), DoNotSave]
        public List<DisplayMidiItem> Rotate_StepType { get; set; }
        /// <summary>
        /// Keys a20 and a22 sit apart from the a and b ranges their neighbours use; keep them as
        /// they are so stored values still load.
        /// </summary>
        [JsonProperty(PropertyName = "a20")]
        public string Rotate_SelectedStepType { get; set; }

        [JsonProperty(PropertyName = "l01")]
        public bool CustomLayout_Use { get; set; }
        [JsonProperty(PropertyName = "l02"), DoNotSave]
        public string CustomLayout_Filename { get; set; }
        /// <summary>
        /// Stored full path; CustomLayout_Filename and CustomLayout_FullpathField beside it are
        /// DoNotSave and are not kept.
        /// </summary>
        [JsonProperty(PropertyName = "l03")]
        public string CustomLayout_Fullpath { get; set; }
        [JsonProperty(PropertyName = "l03X"), DoNotSave]
        public string CustomLayout_FullpathField { get; set; }
        [JsonProperty(PropertyName = "l04")]
        public string CustomLayout_Message { get; set; }
        [JsonProperty(PropertyName = "l04s")]
        public bool CustomLayout_Message_Show { get; set; }

        [JsonProperty(PropertyName = "f0")]
        public bool Show_Fader { get; set; }
        [JsonProperty(PropertyName = "v0")]
        public bool Show_VPot { get; set; }
        [JsonProperty(PropertyName = "b0")]
        public bool Show_Bar { get; set; }
        [JsonProperty(PropertyName = "s0")]
        public bool Rotate_ShowTitle_Background { get; set; }

        [JsonProperty(PropertyName = "s1")]
        public bool Rotate_ShowTitle_Color { get; set; }

        [JsonProperty(PropertyName = "s3")]
        public bool Rotate_ShowValue_Color { get; set; }

        [JsonProperty(PropertyName = "s4")]
        public bool Rotate_ShowEndless { get; set; }

        /// <summary>
        /// CollapsableBox marks the flags that open or close a section; defaults open Main and
        /// Script and close Secondary and CustomLayout.
        /// </summary>
        [JsonProperty(PropertyName = "s5"), CollapsableBox]
        public bool Main_Section_Show { get; set; }

        [JsonProperty(PropertyName = "s7"), CollapsableBox]
        public bool Secondary_Section_Show { get; set; }

        [JsonProperty(PropertyName = "s9"), CollapsableBox]
        public bool Script_Section_Show { get; set; }

        [JsonProperty(PropertyName = "s11")]
        public bool Rotate_ShowStepField { get; set; }

        [JsonProperty(PropertyName = "s12")]
        public bool Rotate_ShowTitleValuePositionDropdown { get; set; }

        [JsonProperty(PropertyName = "s13")]
        public bool RotateWP_ShowStepField { get; set; }

        [JsonProperty(PropertyName = "s14")]
        public bool Rotate_ShowCollisionAvoid { get; set; }

        [JsonProperty(PropertyName = "s15"), CollapsableBox]
        public bool CustomLayout_Section_Show { get; set; }

        [JsonProperty(PropertyName = "rsf")]
        public bool Rotate_ShowTranslationFile { get; set; }
        [JsonProperty(PropertyName = "rf")]
        public string Rotate_TranslationFile { get; set; }
        [JsonProperty(PropertyName = "rff"), DoNotSave]
        public string Rotate_TranslationFileFilename { get; set; }
        /// <summary>
        /// The full path is kept; the bare file name on rff carries DoNotSave.
        /// </summary>
        [JsonProperty(PropertyName = "rfff")]
        public string Rotate_TranslationFileFullPath { get; set; }

        [JsonProperty(PropertyName = "v1"), DoNotSave]
        public List<DisplayMidiItem> Rotate_Knob_Type { get; set; }
        /// <summary>
        /// Default is a full path built from Tools.PluginPath, so the stored value depends on where
        /// the plugin was installed.
        /// </summary>
        [JsonProperty(PropertyName = "v2")]
        public string Rotate_Knob_Selected_Type { get; set; }

        [JsonProperty(PropertyName = "v5")]
        public string Rotate_Knob_AddDesign_Path { get; set; }

        [JsonProperty(PropertyName = "v3"), DoNotSave]
        public List<DisplayMidiItem> Rotate_Span { get; set; }
        [JsonProperty(PropertyName = "v4")]
        public string Rotate_Knob_Selected_Span { get; set; }

        [JsonProperty(PropertyName = "v6")]
        public bool Rotate_Knob_Display_Full { get; set; }
        [JsonProperty(PropertyName = "v7")]
        public bool Rotate_Knob_Display_Half { get; set; }

        [JsonProperty(PropertyName = "f1"), DoNotSave]
        public List<DisplayMidiItem> Rotate_Fader_Type { get; set; }
        [JsonProperty(PropertyName = "f2")]
        public string Rotate_Fader_Selected_Type { get; set; }

        [JsonProperty(PropertyName = "f3")]
        public string Rotate_Fader_AddDesign_Path { get; set; }

        [JsonProperty(PropertyName = "f4"), DoNotSave]
        public List<DisplayMidiItem> Rotate_AvoidCollision { get; set; }
        [JsonProperty(PropertyName = "f5")]
        public string Rotate_Selected_AvoidCollision { get; set; }

        [JsonProperty(PropertyName = "f6")]
        public bool Rotate_ShowLargeIcons { get; set; }

        [JsonProperty(PropertyName = "f7"), DoNotSave]
        public List<DisplayMidiItem> Rotate_VUScale { get; set; }
        [JsonProperty(PropertyName = "f8")]
        public string Rotate_Selected_VUScale { get; set; }

        /// <summary>
        /// The WP range defaults mirror the main range: 0 to 127 in steps of 1.
        /// </summary>
        [JsonProperty(PropertyName = "b1")]
        public string RotateWP_Min { get; set; }
        [JsonProperty(PropertyName = "b2")]
        public string RotateWP_Max { get; set; }
        [JsonProperty(PropertyName = "b3")]
        public string RotateWP_Step { get; set; }

        [JsonProperty(PropertyName = "b4"), DoNotSave]
        public List<DisplayMidiItem> RotateWP_Display { get; set; }
        [JsonProperty(PropertyName = "b5")]
        public string RotateWP_Selected_Display { get; set; }

        [JsonProperty(PropertyName = "b6"), DoNotSave]
        public List<DisplayMidiItem> RotateWP_Text { get; set; }
        [JsonProperty(PropertyName = "b7")]
        public string RotateWP_Selected_Text { get; set; }

        [JsonProperty(PropertyName = "b8")]
        public bool RotateWP_ShowProperties { get; set; }

        [JsonProperty(PropertyName = "b9")]
        public bool RotateWP_VariableStep { get; set; }
        [JsonProperty(PropertyName = "b10")]
        public bool RotateWP_FixedStep { get; set; }

        [JsonProperty(PropertyName = "a21"), DoNotSave]
        public List<DisplayMidiItem> RotateWP_StepType { get; set; }
        [JsonProperty(PropertyName = "a22")]
        public string RotateWP_SelectedStepType { get; set; }

        [JsonProperty(PropertyName = "rspf")]
        public bool RotateWP_ShowTranslationFile { get; set; }
        [JsonProperty(PropertyName = "rpf")]
        public string RotateWP_TranslationFile { get; set; }
        [JsonProperty(PropertyName = "rpff"), DoNotSave]
        public string RotateWP_TranslationFileFilename { get; set; }
        /// <summary>
        /// The full path is kept; the bare file name on rpff carries DoNotSave.
        /// </summary>
        [JsonProperty(PropertyName = "rpfff")]
        public string RotateWP_TranslationFileFullPath { get; set; }

        [JsonProperty(PropertyName = "mi"), DoNotSave]
        public List<DisplayMidiItem> MidiInPort { get; set; }
        [JsonProperty(PropertyName = "mo"), DoNotSave]
        public List<DisplayMidiItem> MidiOutPort { get; set; }

        /// <summary>
        /// Defaults come from MidiController at creation time; the port lists MidiInPort and
        /// MidiOutPort above carry DoNotSave.
        /// </summary>
        [JsonProperty(PropertyName = "smi")]
        public string selectedMidiInPort { get; set; }
        [JsonProperty(PropertyName = "smo")]
        public string selectedMidiOutPort { get; set; }

        [JsonProperty(PropertyName = "el")]
        public bool enableLogging { get; set; }

        /// <summary>
        /// Stored as a string, unlike the bool flags that follow it.
        /// </summary>
        [JsonProperty(PropertyName = "svw")]
        public string showVariableWindow { get; set; }
        [JsonProperty(PropertyName = "x99"), DoNotSave]
        public List<DisplayMidiItem> variables { get; set; }
        [JsonProperty(PropertyName = "x98")]
        public bool showVariableWindow_Local { get; set; }
        [JsonProperty(PropertyName = "x97")]
        public bool showVariableWindow_RefGlobal { get; set; }
        [JsonProperty(PropertyName = "x96")]
        public bool showVariableWindow_NonrefGlobal { get; set; }
        [JsonProperty(PropertyName = "x95")]
        public bool showVariableType { get; set; }
        /// <summary>
        /// Only sortName defaults to true; sortValue and sortType start false.
        /// </summary>
        [JsonProperty(PropertyName = "x94")]
        public bool sortName { get; set; }
        [JsonProperty(PropertyName = "x93")]
        public bool sortValue { get; set; }
        [JsonProperty(PropertyName = "x92")]
        public bool sortType { get; set; }
        /// <summary>
        /// Defaults to true while useLocalVariableWindowSettings defaults to false.
        /// </summary>
        [JsonProperty(PropertyName = "x91")]
        public bool useGlobalVariableWindowSettings { get; set; }
        [JsonProperty(PropertyName = "x90")]
        public bool useLocalVariableWindowSettings { get; set; }

        //---------------------------------------------------
        [JsonProperty(PropertyName = "id")]
        public string LogID { get; set; }


    }

}
