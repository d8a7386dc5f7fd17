/*
 * Holds the settings for an action with four numbered slots, each carrying Rotate, RotateWP, Press
 * and Tap groups, plus MIDI ports, logging and display options that all slots share.
 * CreateDefaultSettings builds one fully populated starting object. Every property is tied to a
 * short JSON key through Newtonsoft.Json attributes, so the object can be written to and read back
 * from serialized settings. Many choices are stored as a pair: a List<DisplayMidiItem> marked
 * DoNotSave that feeds a dropdown, and a string property with Selected in its name that records
 * the chosen entry. The slot number is the trailing digit of both the property name and its JSON
 * key, so slot 3 of a field keyed rcn uses rcn3.
 */
using BarRaider.SdTools;
using Midi;
using Newtonsoft.Json;
using StreamDeckLogger;
using System.Collections.Generic;
using System.IO;

namespace StreamDeck_Midi;

/// <summary>
/// Apart from the factory, every member is a plain auto-property with no logic. Changing a starting
/// value therefore means editing CreateDefaultSettings. Changing how a value is stored means
/// editing its JsonProperty key, which is the name that stored settings are matched against. The C#
/// property name can be renamed freely as long as the key stays the same.
/// </summary>
internal class PluginSettings_Multi : PluginSettings_MultiBase, ILogSettings {
#pragma warning disable IDE1006 // Naming Styles
    internal const int PropertyVersion = 1;
#pragma warning restore IDE1006 // Naming Styles

    /// <summary>
    /// Builds a new instance on every call, so a caller can change the result without affecting
    /// later defaults. Members not named in the initializer keep their C# defaults: strings and
    /// lists are null and bools are false. For example, Rotate_TitleText1, every translation-file
    /// field, every icon path and every List&lt;DisplayMidiItem&gt; option list are null on the
    /// returned object.
    /// </summary>
    public static PluginSettings_Multi CreateDefaultSettings() {
        // ShouldILog is checked first, so Log is called only when logging is switched on. The
        // message is a fixed literal that marks entry into this factory at the APP tracing level.
        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.APP, "Mixer:PluginSettings");

        // The object initializer runs each assignment after the parameterless constructor, in the
        // order written. The four slot blocks are identical except for their trailing digit and
        // one value: Rotate_Selected_Command_Type1 starts as CC, while slots 2 to 4 start as None.
        // The four Section_Show flags have no digit and are set once, so they hold for the whole
        // object. Knob and fader paths are built with Path.Combine from Tools.PluginPath at call
        // time, so each stored default is a full path under the plugin folder as it stood when the
        // defaults were made.
        PluginSettings_Multi instance = new() {
            Rotate_Selected_Command_Type1 = "CC",
            Rotate_CC_Channel1 = "1",
            Rotate_CC_Max1 = "127",
            Rotate_CC_Min1 = "0",
            Rotate_CC_Number1 = "0",
            Rotate_CC_Step1 = "0",
            Rotate_Selected_AvoidCollision1 = "Move",
            Rotate_Title_Color1 = "#FFFFFF",
            Rotate_Title_Background1 = "#00000000",
            Rotate_Value_Color1 = "#FFFFFF",
            Rotate_Value_Background1 = "#00000000",
            Rotate_Fader_Selected_Type1 = Path.Combine(Tools.PluginPath, "Images",
                                                       "FaderSets", "Dials", "Blue", "Fader.xml"),
            Rotate_Selected_Text1 = "None",
            Rotate_Selected_Frame1 = "F",
            Rotate_Frame_Color1 = "#FF2D2DFF",
            Rotate_Knob_Selected_Span1 = "Vol",
            Rotate_Knob_Selected_Type1 = Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
            Rotate_Selected_Display_Type1 = "fader",
            Rotate_SelectedStepType1 = "Variable",

            Rotate_CW_Channel1 = "1",
            Rotate_CW_Value1 = "0",
            Rotate_CW_Control1 = "0",
            Rotate_CCW_Channel1 = "1",
            Rotate_CCW_Value1 = "0",
            Rotate_CCW_Control1 = "0",

            Rotate_Section_Show = true,

            RotateWP_Selected_Command_Type1 = "None",
            RotateWP_CC_Channel1 = "1",
            RotateWP_CC_Max1 = "127",
            RotateWP_CC_Min1 = "0",
            RotateWP_CC_Number1 = "0",
            RotateWP_CC_Step11 = "1",
            RotateWP_Selected_Text1 = "None",

            RotateWP_CW_Channel1 = "1",
            RotateWP_CW_Value1 = "0",
            RotateWP_CW_Control1 = "0",
            RotateWP_CCW_Channel1 = "1",
            RotateWP_CCW_Value1 = "0",
            RotateWP_CCW_Control1 = "0",

            RotateWP_Section_Show = true,

            RotateWP_Selected_Graphics1 = "None",

            Press_Selected_ButtonType1 = "Toggle",
            Press_AllAboveIsOn1 = false,
            Press_onValue1 = "127",
            Press_offValue1 = "0",
            Press_Selected_Command_Type1 = "None",
            Press_CC_Channel1 = "1",
            Press_CC_Number1 = "0",

            Press_Section_Show = true,

            Tap_Selected_ButtonType1 = "Toggle",
            Tap_AllAboveIsOn1 = false,
            Tap_onValue1 = "127",
            Tap_offValue1 = "0",
            Tap_Selected_Command_Type1 = "None",
            Tap_CC_Channel1 = "1",
            Tap_CC_Number1 = "0",

            Tap_Section_Show = true,

            Rotate_Selected_Command_Type2 = "None",
            Rotate_CC_Channel2 = "1",
            Rotate_CC_Max2 = "127",
            Rotate_CC_Min2 = "0",
            Rotate_CC_Number2 = "0",
            Rotate_CC_Step2 = "0",
            Rotate_Selected_AvoidCollision2 = "Move",
            Rotate_Title_Color2 = "#FFFFFF",
            Rotate_Title_Background2 = "#00000000",
            Rotate_Value_Color2 = "#FFFFFF",
            Rotate_Value_Background2 = "#00000000",
            Rotate_Fader_Selected_Type2 = Path.Combine(Tools.PluginPath, "Images",
                                                       "FaderSets", "Dials", "Blue", "Fader.xml"),
            Rotate_Selected_Text2 = "None",
            Rotate_Selected_Frame2 = "F",
            Rotate_Frame_Color2 = "#FF2D2DFF",
            Rotate_Knob_Selected_Span2 = "Vol",
            Rotate_Knob_Selected_Type2 = Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
            Rotate_Selected_Display_Type2 = "fader",
            Rotate_SelectedStepType2 = "Variable",

            Rotate_CW_Channel2 = "1",
            Rotate_CW_Value2 = "0",
            Rotate_CW_Control2 = "0",
            Rotate_CCW_Channel2 = "1",
            Rotate_CCW_Value2 = "0",
            Rotate_CCW_Control2 = "0",

            RotateWP_Selected_Command_Type2 = "None",
            RotateWP_CC_Channel2 = "1",
            RotateWP_CC_Max2 = "127",
            RotateWP_CC_Min2 = "0",
            RotateWP_CC_Number2 = "0",
            RotateWP_CC_Step12 = "1",
            RotateWP_Selected_Text2 = "None",

            RotateWP_CW_Channel2 = "1",
            RotateWP_CW_Value2 = "0",
            RotateWP_CW_Control2 = "0",
            RotateWP_CCW_Channel2 = "1",
            RotateWP_CCW_Value2 = "0",
            RotateWP_CCW_Control2 = "0",

            RotateWP_Selected_Graphics2 = "None",

            Press_Selected_ButtonType2 = "Toggle",
            Press_AllAboveIsOn2 = false,
            Press_onValue2 = "127",
            Press_offValue2 = "0",
            Press_Selected_Command_Type2 = "None",
            Press_CC_Channel2 = "1",
            Press_CC_Number2 = "0",

            Tap_Selected_ButtonType2 = "Toggle",
            Tap_AllAboveIsOn2 = false,
            Tap_onValue2 = "127",
            Tap_offValue2 = "0",
            Tap_Selected_Command_Type2 = "None",
            Tap_CC_Channel2 = "1",
            Tap_CC_Number2 = "0",

            Rotate_Selected_Command_Type3 = "None",
            Rotate_CC_Channel3 = "1",
            Rotate_CC_Max3 = "127",
            Rotate_CC_Min3 = "0",
            Rotate_CC_Number3 = "0",
            Rotate_CC_Step3 = "0",
            Rotate_Selected_AvoidCollision3 = "Move",
            Rotate_Title_Color3 = "#FFFFFF",
            Rotate_Title_Background3 = "#00000000",
            Rotate_Value_Color3 = "#FFFFFF",
            Rotate_Value_Background3 = "#00000000",
            Rotate_Fader_Selected_Type3 = Path.Combine(Tools.PluginPath, "Images",
                                                       "FaderSets", "Dials", "Blue", "Fader.xml"),
            Rotate_Selected_Text3 = "None",
            Rotate_Selected_Frame3 = "F",
            Rotate_Frame_Color3 = "#FF2D2DFF",
            Rotate_Knob_Selected_Span3 = "Vol",
            Rotate_Knob_Selected_Type3 = Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
            Rotate_Selected_Display_Type3 = "fader",
            Rotate_SelectedStepType3 = "Variable",

            Rotate_CW_Channel3 = "1",
            Rotate_CW_Value3 = "0",
            Rotate_CW_Control3 = "0",
            Rotate_CCW_Channel3 = "1",
            Rotate_CCW_Value3 = "0",
            Rotate_CCW_Control3 = "0",

            RotateWP_Selected_Command_Type3 = "None",
            RotateWP_CC_Channel3 = "1",
            RotateWP_CC_Max3 = "127",
            RotateWP_CC_Min3 = "0",
            RotateWP_CC_Number3 = "0",
            RotateWP_CC_Step13 = "1",
            RotateWP_Selected_Text3 = "None",

            RotateWP_CW_Channel3 = "1",
            RotateWP_CW_Value3 = "0",
            RotateWP_CW_Control3 = "0",
            RotateWP_CCW_Channel3 = "1",
            RotateWP_CCW_Value3 = "0",
            RotateWP_CCW_Control3 = "0",

            RotateWP_Selected_Graphics3 = "None",

            Press_Selected_ButtonType3 = "Toggle",
            Press_AllAboveIsOn3 = false,
            Press_onValue3 = "127",
            Press_offValue3 = "0",
            Press_Selected_Command_Type3 = "None",
            Press_CC_Channel3 = "1",
            Press_CC_Number3 = "0",

            Tap_Selected_ButtonType3 = "Toggle",
            Tap_AllAboveIsOn3 = false,
            Tap_onValue3 = "127",
            Tap_offValue3 = "0",
            Tap_Selected_Command_Type3 = "None",
            Tap_CC_Channel3 = "1",
            Tap_CC_Number3 = "0",

            Rotate_Selected_Command_Type4 = "None",
            Rotate_CC_Channel4 = "1",
            Rotate_CC_Max4 = "127",
            Rotate_CC_Min4 = "0",
            Rotate_CC_Number4 = "0",
            Rotate_CC_Step4 = "0",
            Rotate_Selected_AvoidCollision4 = "Move",
            Rotate_Title_Color4 = "#FFFFFF",
            Rotate_Title_Background4 = "#00000000",
            Rotate_Value_Color4 = "#FFFFFF",
            Rotate_Value_Background4 = "#00000000",
            Rotate_Fader_Selected_Type4 = Path.Combine(Tools.PluginPath, "Images",
                                                       "FaderSets", "Dials", "Blue", "Fader.xml"),
            Rotate_Selected_Text4 = "None",
            Rotate_Selected_Frame4 = "F",
            Rotate_Frame_Color4 = "#FF2D2DFF",
            Rotate_Knob_Selected_Span4 = "Vol",
            Rotate_Knob_Selected_Type4 = Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
            Rotate_Selected_Display_Type4 = "fader",
            Rotate_SelectedStepType4 = "Variable",

            Rotate_CW_Channel4 = "1",
            Rotate_CW_Value4 = "0",
            Rotate_CW_Control4 = "0",
            Rotate_CCW_Channel4 = "1",
            Rotate_CCW_Value4 = "0",
            Rotate_CCW_Control4 = "0",

            RotateWP_Selected_Command_Type4 = "None",
            RotateWP_CC_Channel4 = "1",
            RotateWP_CC_Max4 = "127",
            RotateWP_CC_Min4 = "0",
            RotateWP_CC_Number4 = "0",
            RotateWP_CC_Step14 = "1",
            RotateWP_Selected_Text4 = "None",

            RotateWP_CW_Channel4 = "1",
            RotateWP_CW_Value4 = "0",
            RotateWP_CW_Control4 = "0",
            RotateWP_CCW_Channel4 = "1",
            RotateWP_CCW_Value4 = "0",
            RotateWP_CCW_Control4 = "0",

            RotateWP_Selected_Graphics4 = "None",

            Press_Selected_ButtonType4 = "Toggle",
            Press_AllAboveIsOn4 = false,
            Press_onValue4 = "127",
            Press_offValue4 = "0",
            Press_Selected_Command_Type4 = "None",
            Press_CC_Channel4 = "1",
            Press_CC_Number4 = "0",

            Tap_Selected_ButtonType4 = "Toggle",
            Tap_AllAboveIsOn4 = false,
            Tap_onValue4 = "127",
            Tap_offValue4 = "0",
            Tap_Selected_Command_Type4 = "None",
            Tap_CC_Channel4 = "1",
            Tap_CC_Number4 = "0",

            selectedMidiInPort = MidiController.MidiInDefaultPort,
            selectedMidiOutPort = MidiController.MidiOutDefaultPort,
            selectedFader = 1,

            Display4PotJagged = true,
            Display4PotStraight = false,

            // "Expert" settings
            NonSelectedItemsOpacity = 100,
            ItemSelectionTime = "700",
            selectedItemSelection = "No",
            IconsV2Used = true,
        };

        // The instance is returned with its option lists still null. Code that reads a
        // List<DisplayMidiItem> property from a freshly created default has to cope with null
        // until something assigns the list.
        return instance;
    }

    /// <summary>
    /// CreateDefaultSettings sets this to true. An instance created with new and filled only from
    /// JSON that lacks the iv2 key stays false instead, because Newtonsoft.Json leaves members that
    /// are absent from the input at their C# default.
    /// </summary>
    [JsonProperty(PropertyName = "iv2")]
    public bool IconsV2Used { get; set; }

    /// <summary>
    /// Left out of CreateDefaultSettings, so a fresh default has false here.
    /// </summary>
    [JsonProperty(PropertyName = "ksso")]
    public bool KeepSingleSectionOpen { get; set; }

    /// <summary>
    /// Also left out of the defaults and therefore false on a new instance. Stored settings know
    /// this value only by the key ecas: renaming the property keeps old data readable, but changing
    /// the key does not.
    /// </summary>
    [JsonProperty(PropertyName = "ecas")]
    public bool ShowExpandButton { get; set; }

    /// <summary>
    /// This is one of four CollapsableBox flags with no slot digit, so a single value covers the
    /// Rotate group of all four slots. All four flags are set to true by CreateDefaultSettings.
    /// </summary>
    [CollapsableBox()]
    [JsonProperty(PropertyName = "srs")]
    public bool Rotate_Section_Show { get; set; }

    /// <summary>
    /// Shared across slots in the same way as Rotate_Section_Show. It is a separate member from the
    /// per-slot RotateWP_ShowSection1 to RotateWP_ShowSection4 flags, which are keyed j0_1 to j0_4.
    /// </summary>
    [CollapsableBox()]
    [JsonProperty(PropertyName = "swps")]
    public bool RotateWP_Section_Show { get; set; }

    /// <summary>
    /// This single Press flag sits beside the per-slot Press_ShowSectionN flags (keys j2_N); the
    /// two kinds are stored under different keys and do not affect each other in this class.
    /// </summary>
    [CollapsableBox()]
    [JsonProperty(PropertyName = "sps")]
    public bool Press_Section_Show { get; set; }

    /// <summary>
    /// Tap has only this shared flag. Unlike RotateWP and Press, no Tap_ShowSectionN or
    /// Tap_ShowOverriddenN member is declared for the individual slots.
    /// </summary>
    [CollapsableBox()]
    [JsonProperty(PropertyName = "sss")]
    public bool Tap_Section_Show { get; set; }

    /// <summary>
    /// The factory does not set this flag or versionMessage below. A new default therefore has the
    /// flag false and the text null, and any code that displays the text has to allow for null.
    /// </summary>
    [JsonProperty(PropertyName = "i9")]
    public bool ShowNewVersionMessage { get; set; }

    /// <summary>
    /// This is free text stored under i9h. Nothing in this class links it to ShowNewVersionMessage,
    /// so either can be set without the other.
    /// </summary>
    [JsonProperty(PropertyName = "i9h")]
    public string versionMessage { get; set; }

    /// <summary>
    /// The choices for slot 1's Rotate command dropdown. It is marked DoNotSave, while the chosen
    /// entry is kept separately in the string Rotate_Selected_Command_Type1. The list stays null
    /// after CreateDefaultSettings.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "ra1")]
    public List<DisplayMidiItem> Rotate_Command_Type1 { get; set; }

    /// <summary>
    /// Slot 1 is the only slot whose Rotate command defaults to CC; the same field in slots 2 to 4
    /// defaults to None. Copying defaults between slots would lose this difference.
    /// </summary>
    [JsonProperty(PropertyName = "rsa1")]
    public string Rotate_Selected_Command_Type1 { get; set; }

    /// <summary>
    /// Not in the defaults, so it is false. The same flag exists for every group with its own key
    /// prefix: shp for Rotate, shp_wp for RotateWP, shp_p for Press and shp_t for Tap, each
    /// followed by the slot digit.
    /// </summary>
    [JsonProperty(PropertyName = "shp1")]
    public bool Rotate_showNRPNParameterInfo1 { get; set; }

    /// <summary>
    /// The CC number is held as text with a default of "0". Every MIDI number in this class is a
    /// string, and the class never parses or range-checks it, so text a user enters here reaches
    /// the readers unchanged.
    /// </summary>
    [JsonProperty(PropertyName = "rcn1")]
    public string Rotate_CC_Number1 { get; set; }

    /// <summary>
    /// The channel is text with a default of "1", the lowest value in the usual 1 to 16 MIDI
    /// channel numbering. All Rotate, RotateWP, Press and Tap channel fields share this default.
    /// </summary>
    [JsonProperty(PropertyName = "rch1")]
    public string Rotate_CC_Channel1 { get; set; }

    /// <summary>
    /// The minimum defaults to "0" and the maximum below to "127", which together span the 7-bit
    /// MIDI data range. This class does nothing to keep the minimum at or below the maximum.
    /// </summary>
    [JsonProperty(PropertyName = "rcm1")]
    public string Rotate_CC_Min1 { get; set; }

    /// <summary>
    /// The default "127" is the top of the 7-bit MIDI range. RotateWP_CC_Max1 has the same default,
    /// so both groups start with identical ranges.
    /// </summary>
    [JsonProperty(PropertyName = "rcx1")]
    public string Rotate_CC_Max1 { get; set; }

    /// <summary>
    /// The Rotate step defaults to "0", while the matching RotateWP step (RotateWP_CC_Step11)
    /// defaults to "1". Keep this difference in mind when aligning the two groups.
    /// </summary>
    [JsonProperty(PropertyName = "rcs1")]
    public string Rotate_CC_Step1 { get; set; }

    /// <summary>
    /// The step-type options are keyed a19_ plus the slot digit. The paired selection below uses
    /// a20_ plus the slot digit, and the RotateWP equivalents use a21_ and a22_.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "a19_1")]
    public List<DisplayMidiItem> Rotate_StepType1 { get; set; }

    /// <summary>
    /// Defaults to "Variable" for each Rotate slot. The RotateWP_SelectedStepTypeN counterparts are
    /// not set by the factory and start as null.
    /// </summary>
    [JsonProperty(PropertyName = "a20_1")]
    public string Rotate_SelectedStepType1 { get; set; }

    /// <summary>
    /// The choices for slot 1's display type dropdown; the chosen entry is kept in
    /// Rotate_Selected_Display_Type1.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "rd1")]
    public List<DisplayMidiItem> Rotate_Display_Type1 { get; set; }

    /// <summary>
    /// Defaults to "fader" in every slot. The factory sets only this string, not the Knob_Show and
    /// Fader_Show flags below.
    /// </summary>
    [JsonProperty(PropertyName = "rsd1")]
    public string Rotate_Selected_Display_Type1 { get; set; }

    /// <summary>
    /// Starts false even though the default display type is fader. This class never derives the two
    /// Show flags from the selected display type.
    /// </summary>
    [JsonProperty(PropertyName = "rpsk1")]
    public bool Rotate_Knob_Show1 { get; set; }

    /// <summary>
    /// Like Rotate_Knob_Show1, this is not set by the factory and starts false.
    /// </summary>
    [JsonProperty(PropertyName = "rpsf1")]
    public bool Rotate_Fader_Show1 { get; set; }

    /// <summary>
    /// This flag and Rotate_ShowCWCCW1 below both start false on a new default.
    /// </summary>
    [JsonProperty(PropertyName = "rcsm1")]
    public bool Rotate_ShowControlChannel1 { get; set; }

    [JsonProperty(PropertyName = "rcsc1")]
    public bool Rotate_ShowCWCCW1 { get; set; }

    /// <summary>
    /// The CW control, value and channel come as three strings with defaults "0", "0" and "1". The
    /// CCW trio below repeats them with the same defaults, and each is serialized under its own
    /// key.
    /// </summary>
    [JsonProperty(PropertyName = "rcwc1")]
    public string Rotate_CW_Control1 { get; set; }

    [JsonProperty(PropertyName = "rcwv1")]
    public string Rotate_CW_Value1 { get; set; }

    [JsonProperty(PropertyName = "rcwh1")]
    public string Rotate_CW_Channel1 { get; set; }

    /// <summary>
    /// This starts the CCW trio, keyed rccc, rccv and rcch plus the slot digit. They mirror the CW
    /// keys rcwc, rcwv and rcwh.
    /// </summary>
    [JsonProperty(PropertyName = "rccc1")]
    public string Rotate_CCW_Control1 { get; set; }

    [JsonProperty(PropertyName = "rccv1")]
    public string Rotate_CCW_Value1 { get; set; }

    [JsonProperty(PropertyName = "rcch1")]
    public string Rotate_CCW_Channel1 { get; set; }

    /// <summary>
    /// The choices for the knob design; the chosen entry is stored as a path in
    /// Rotate_Knob_Selected_Type1.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "rcd1")]
    public List<DisplayMidiItem> Rotate_Knob_Type1 { get; set; }

    /// <summary>
    /// The default is a full path, built from Tools.PluginPath joined with VPot, Black and
    /// Black.xml. Moving the plugin folder leaves this stored path pointing at the old location.
    /// </summary>
    [JsonProperty(PropertyName = "rcsd1")]
    public string Rotate_Knob_Selected_Type1 { get; set; }

    /// <summary>
    /// Not set by the factory, so it is null. It is stored under its own key, separate from the
    /// selected knob type.
    /// </summary>
    [JsonProperty(PropertyName = "rcad1")]
    public string Rotate_Knob_AddDesign_Path1 { get; set; }

    /// <summary>
    /// The list is named Rotate_Span1, but its selection lives in Rotate_Knob_Selected_Span1. The
    /// pairing follows the keys rci1 and rcsi1, not a shared name prefix.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "rci1")]
    public List<DisplayMidiItem> Rotate_Span1 { get; set; }

    /// <summary>
    /// Defaults to "Vol" in all four slots.
    /// </summary>
    [JsonProperty(PropertyName = "rcsi1")]
    public string Rotate_Knob_Selected_Span1 { get; set; }

    /// <summary>
    /// The choices for the fader design; the chosen entry is kept as a path in
    /// Rotate_Fader_Selected_Type1.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "rcf1")]
    public List<DisplayMidiItem> Rotate_Fader_Type1 { get; set; }

    /// <summary>
    /// The default joins Tools.PluginPath with Images, FaderSets, Dials, Blue and Fader.xml. Like
    /// the knob path, it is fixed to the plugin location at the moment the defaults were built.
    /// </summary>
    [JsonProperty(PropertyName = "rcsf1")]
    public string Rotate_Fader_Selected_Type1 { get; set; }

    /// <summary>
    /// Null on a new default. It pairs with Rotate_Knob_AddDesign_Path1 through the key pattern
    /// rcaf versus rcad.
    /// </summary>
    [JsonProperty(PropertyName = "rcaf1")]
    public string Rotate_Fader_AddDesign_Path1 { get; set; }

    /// <summary>
    /// This flag and the other per-group ShowProps flags (rpsh, ppsh, stsh plus the slot digit) all
    /// start false.
    /// </summary>
    [JsonProperty(PropertyName = "rpsp1")]
    public bool Rotate_ShowProps1 { get; set; }

    /// <summary>
    /// The choices for the value text shown with slot 1; the selection is stored in
    /// Rotate_Selected_Text1.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "rt1")]
    public List<DisplayMidiItem> Rotate_Text1 { get; set; }

    /// <summary>
    /// Defaults to "None" for Rotate and RotateWP in every slot.
    /// </summary>
    [JsonProperty(PropertyName = "rst1")]
    public string Rotate_Selected_Text1 { get; set; }

    /// <summary>
    /// The value text color defaults to the six-digit "#FFFFFF", while the background below uses an
    /// eight-digit string. Two string lengths therefore appear among the defaults, and any change
    /// to color parsing has to keep handling both.
    /// </summary>
    [JsonProperty(PropertyName = "rtx1")]
    public string Rotate_Value_Color1 { get; set; }

    /// <summary>
    /// Defaults to "#00000000", the same as Rotate_Title_Background1.
    /// </summary>
    [JsonProperty(PropertyName = "rty1")]
    public string Rotate_Value_Background1 { get; set; }

    /// <summary>
    /// The factory gives no default title, so it is null. It is the only title field without a
    /// value on a fresh instance.
    /// </summary>
    [JsonProperty(PropertyName = "rn1")]
    public string Rotate_TitleText1 { get; set; }

    /// <summary>
    /// The title color and title background default to the same two strings as the value color and
    /// value background.
    /// </summary>
    [JsonProperty(PropertyName = "rnx1")]
    public string Rotate_Title_Color1 { get; set; }

    [JsonProperty(PropertyName = "rny1")]
    public string Rotate_Title_Background1 { get; set; }

    /// <summary>
    /// The choices for the collision option; the selection is kept in
    /// Rotate_Selected_AvoidCollision1.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "rm1")]
    public List<DisplayMidiItem> Rotate_AvoidCollision1 { get; set; }

    /// <summary>
    /// Defaults to "Move" in every slot.
    /// </summary>
    [JsonProperty(PropertyName = "rsm1")]
    public string Rotate_Selected_AvoidCollision1 { get; set; }

    /// <summary>
    /// The choices for the frame; the selection string is stored in Rotate_Selected_Frame1.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "rf1")]
    public List<DisplayMidiItem> Rotate_Frame1 { get; set; }

    /// <summary>
    /// Defaults to the single letter "F", kept as a string like the other selections.
    /// </summary>
    [JsonProperty(PropertyName = "rfs1")]
    public string Rotate_Selected_Frame1 { get; set; }

    /// <summary>
    /// The key is rc_1 with an underscore. Any new key must not reuse this one or collide with the
    /// rcN-style keys around it.
    /// </summary>
    [JsonProperty(PropertyName = "rc_1")]
    public string Rotate_Frame_Color1 { get; set; }

    /// <summary>
    /// This begins the translation-file group of four members: a show flag, the file value itself,
    /// a filename marked DoNotSave, and a saved full path. None of the four is set by the factory.
    /// </summary>
    [JsonProperty(PropertyName = "rsf1")]
    public bool Rotate_ShowTranslationFile1 { get; set; }

    [JsonProperty(PropertyName = "re1")]
    public string Rotate_TranslationFile1 { get; set; }

    /// <summary>
    /// Only this filename is marked DoNotSave. The full path below is not, so after a round trip
    /// the path may be present while this field is null.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "rff1")]
    public string Rotate_TranslationFileFilename1 { get; set; }

    /// <summary>
    /// The saved companion to Rotate_TranslationFileFilename1, under key rfff1. RotateWP uses the
    /// parallel keys rwsf, rwf, rwff and rwfff.
    /// </summary>
    [JsonProperty(PropertyName = "rfff1")]
    public string Rotate_TranslationFileFullPath1 { get; set; }

    // RotateWP
    [DoNotSave]
    [JsonProperty(PropertyName = "rpa1")]
    public List<DisplayMidiItem> RotateWP_Command_Type1 { get; set; }

    /// <summary>
    /// Defaults to "None" for RotateWP in all four slots, including slot 1. In a fresh default,
    /// only slot 1's Rotate group has a command other than None.
    /// </summary>
    [JsonProperty(PropertyName = "rpsa1")]
    public string RotateWP_Selected_Command_Type1 { get; set; }

    /// <summary>
    /// The choices for RotateWP graphics; the chosen entry goes to RotateWP_Selected_Graphics1.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "rpg1")]
    public List<DisplayMidiItem> RotateWP_Graphics1 { get; set; }

    /// <summary>
    /// Defaults to "None" in every slot.
    /// </summary>
    [JsonProperty(PropertyName = "rpgs1")]
    public string RotateWP_Selected_Graphics1 { get; set; }

    /// <summary>
    /// Keyed shp_wp1 so it stays distinct from Rotate's shp1.
    /// </summary>
    [JsonProperty(PropertyName = "shp_wp1")]
    public bool RotateWP_showNRPNParameterInfo1 { get; set; }

    /// <summary>
    /// The RotateWP CC fields use the same defaults as Rotate's: number "0", channel "1", min "0"
    /// and max "127", under keys that start with rpc.
    /// </summary>
    [JsonProperty(PropertyName = "rpcn1")]
    public string RotateWP_CC_Number1 { get; set; }

    [JsonProperty(PropertyName = "rpch1")]
    public string RotateWP_CC_Channel1 { get; set; }

    [JsonProperty(PropertyName = "rpcm1")]
    public string RotateWP_CC_Min1 { get; set; }

    [JsonProperty(PropertyName = "rpcx1")]
    public string RotateWP_CC_Max1 { get; set; }

    /// <summary>
    /// Both the property name and the key add the slot digit to a base that already ends in 1. Slot
    /// 1 therefore gives RotateWP_CC_Step11 and rpcs11, and slot 2 gives RotateWP_CC_Step12 and
    /// rpcs12. The default is "1".
    /// </summary>
    [JsonProperty(PropertyName = "rpcs11")]
    public string RotateWP_CC_Step11 { get; set; }

    /// <summary>
    /// The step-type choices for RotateWP, keyed a21_ plus the slot digit.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "a21_1")]
    public List<DisplayMidiItem> RotateWP_StepType1 { get; set; }

    /// <summary>
    /// Unlike Rotate_SelectedStepType1, the factory leaves this unset, so a fresh default has null
    /// here rather than "Variable".
    /// </summary>
    [JsonProperty(PropertyName = "a22_1")]
    public string RotateWP_SelectedStepType1 { get; set; }

    [JsonProperty(PropertyName = "rpsh1")]
    public bool RotateWP_ShowProps1 { get; set; }

    /// <summary>
    /// The key rpsh21 follows the same base-plus-digit pattern as rpcs11. It is the rpsh2 base with
    /// slot 1 added, and the slots run rpsh21 to rpsh24.
    /// </summary>
    [JsonProperty(PropertyName = "rpsh21")]
    public bool RotateWP_ShowStepsSolo1 { get; set; }

    /// <summary>
    /// For slots 2 to 4, this flag is declared inside the Rotate block instead of the RotateWP
    /// block, keyed rpsm2 to rpsm4. The key decides how a value is stored and read, so where the
    /// declaration sits makes no difference to reading it back.
    /// </summary>
    [JsonProperty(PropertyName = "rpsm1")]
    public bool RotateWP_ShowCtrlMMS1 { get; set; }

    /// <summary>
    /// The value-text choices for RotateWP; the selection is RotateWP_Selected_Text1, which
    /// defaults to "None".
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "rpt1")]
    public List<DisplayMidiItem> RotateWP_Text1 { get; set; }

    [JsonProperty(PropertyName = "rpst1")]
    public string RotateWP_Selected_Text1 { get; set; }

    /// <summary>
    /// The per-slot RotateWP section flag is keyed j0_ plus the slot digit, and the Overridden flag
    /// below uses j1_. Press uses j2_ and j3_ for the same pair, so those four prefixes must stay
    /// distinct.
    /// </summary>
    [JsonProperty(PropertyName = "j0_1")]
    public bool RotateWP_ShowSection1 { get; set; }

    /// <summary>
    /// Not set by the factory, so it starts false in every slot.
    /// </summary>
    [JsonProperty(PropertyName = "j1_1")]
    public bool RotateWP_ShowOverridden1 { get; set; }

    /// <summary>
    /// The RotateWP CW and CCW trios default to "0", "0" and "1", matching Rotate's.
    /// </summary>
    [JsonProperty(PropertyName = "rpvc1")]
    public bool RotateWP_ShowCWCCW1 { get; set; }

    [JsonProperty(PropertyName = "rpwc1")]
    public string RotateWP_CW_Control1 { get; set; }

    [JsonProperty(PropertyName = "rpwv1")]
    public string RotateWP_CW_Value1 { get; set; }

    [JsonProperty(PropertyName = "rpwh1")]
    public string RotateWP_CW_Channel1 { get; set; }

    [JsonProperty(PropertyName = "rpcc1")]
    public string RotateWP_CCW_Control1 { get; set; }

    [JsonProperty(PropertyName = "rpcv1")]
    public string RotateWP_CCW_Value1 { get; set; }

    /// <summary>
    /// The key is rpcy1, not a name that mirrors rpwh1. That is because rpch1 already belongs to
    /// RotateWP_CC_Channel1, and two members with the same key would make Newtonsoft.Json reject
    /// the type.
    /// </summary>
    [JsonProperty(PropertyName = "rpcy1")]
    public string RotateWP_CCW_Channel1 { get; set; }

    /// <summary>
    /// This begins the RotateWP translation-file group, which has the same shape as Rotate's: flag,
    /// value, a DoNotSave filename and a saved full path.
    /// </summary>
    [JsonProperty(PropertyName = "rwsf1")]
    public bool RotateWP_ShowTranslationFile1 { get; set; }

    [JsonProperty(PropertyName = "rwf1")]
    public string RotateWP_TranslationFile1 { get; set; }

    /// <summary>
    /// Marked DoNotSave like Rotate_TranslationFileFilename1, so only the full path below is kept
    /// alongside the file value.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "rwff1")]
    public string RotateWP_TranslationFileFilename1 { get; set; }

    [JsonProperty(PropertyName = "rwfff1")]
    public string RotateWP_TranslationFileFullPath1 { get; set; }

    // Press
    [DoNotSave]
    [JsonProperty(PropertyName = "ppa1")]
    public List<DisplayMidiItem> Press_Command_Type1 { get; set; }

    /// <summary>
    /// The Press command defaults to "None" in every slot. Its CC number defaults to "0" and its
    /// channel to "1".
    /// </summary>
    [JsonProperty(PropertyName = "ppsa1")]
    public string Press_Selected_Command_Type1 { get; set; }

    /// <summary>
    /// Keyed shp_p1, separate from the Rotate and RotateWP NRPN flags.
    /// </summary>
    [JsonProperty(PropertyName = "shp_p1")]
    public bool Press_showNRPNParameterInfo1 { get; set; }

    [JsonProperty(PropertyName = "ppcn1")]
    public string Press_CC_Number1 { get; set; }

    [JsonProperty(PropertyName = "ppch1")]
    public string Press_CC_Channel1 { get; set; }

    /// <summary>
    /// The choices for the Press button behavior; the selection is kept in
    /// Press_Selected_ButtonType1.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "ppcf1")]
    public List<DisplayMidiItem> Press_ButtonType1 { get; set; }

    /// <summary>
    /// Defaults to "Toggle" for Press and Tap in all four slots.
    /// </summary>
    [JsonProperty(PropertyName = "ppscf1")]
    public string Press_Selected_ButtonType1 { get; set; }

    /// <summary>
    /// The on value defaults to "127" and the off value below to "0". These are the two ends of the
    /// 7-bit MIDI range, held as strings.
    /// </summary>
    [JsonProperty(PropertyName = "ppcon1")]
    public string Press_onValue1 { get; set; }

    [JsonProperty(PropertyName = "ppcof1")]
    public string Press_offValue1 { get; set; }

    /// <summary>
    /// Defaults to false. Together with the on and off values, it is the third member of each Press
    /// and Tap value set.
    /// </summary>
    [JsonProperty(PropertyName = "ppcao1")]
    public bool Press_AllAboveIsOn1 { get; set; }

    [JsonProperty(PropertyName = "ppsh1")]
    public bool Press_ShowProps1 { get; set; }

    /// <summary>
    /// This flag and the state-icon flags that follow all start false, since the factory sets none
    /// of them.
    /// </summary>
    [JsonProperty(PropertyName = "ppsv1")]
    public bool Press_ShowCtrlNoteOptions1 { get; set; }

    [JsonProperty(PropertyName = "i_p1")]
    public bool Press_ShowStateIcon1 { get; set; }

    [JsonProperty(PropertyName = "si_p1")]
    public bool Press_ShowStateIconButtons1 { get; set; }

    /// <summary>
    /// Press stores a path and an image string for the on icon, and the same pair for the off icon,
    /// each with a Use flag. Tap, further down, has only the image strings and the Use flags, with
    /// no path members.
    /// </summary>
    [JsonProperty(PropertyName = "ion_p1")]
    public string Press_OnIconPath1 { get; set; }

    [JsonProperty(PropertyName = "ioni_p1")]
    public string Press_OnIconImage1 { get; set; }

    /// <summary>
    /// The Use flags start false and the paths and images start null. A fresh default therefore has
    /// no on or off icon switched on.
    /// </summary>
    [JsonProperty(PropertyName = "ionu_p1")]
    public bool Press_UseOnIcon1 { get; set; }

    [JsonProperty(PropertyName = "iof_p1")]
    public string Press_OffIconPath1 { get; set; }

    [JsonProperty(PropertyName = "iofi_p1")]
    public string Press_OffIconImage1 { get; set; }

    [JsonProperty(PropertyName = "iofu_p1")]
    public bool Press_UseOffIcon1 { get; set; }

    /// <summary>
    /// This is Press's per-slot section flag, keyed j2_1. The Overridden flag below is keyed j3_1.
    /// </summary>
    [JsonProperty(PropertyName = "j2_1")]
    public bool Press_ShowSection1 { get; set; }

    [JsonProperty(PropertyName = "j3_1")]
    public bool Press_ShowOverridden1 { get; set; }

    // Tap
    [DoNotSave]
    [JsonProperty(PropertyName = "mc_t1")]
    public List<DisplayMidiItem> Tap_Command_Type1 { get; set; }

    /// <summary>
    /// Tap keys use a suffix form, with _t before the slot digit (smc_t1, cn_t1, ch_t1). Press and
    /// RotateWP use a prefix form instead.
    /// </summary>
    [JsonProperty(PropertyName = "smc_t1")]
    public string Tap_Selected_Command_Type1 { get; set; }

    [JsonProperty(PropertyName = "shp_t1")]
    public bool Tap_showNRPNParameterInfo1 { get; set; }

    [JsonProperty(PropertyName = "cn_t1")]
    public string Tap_CC_Number1 { get; set; }

    [JsonProperty(PropertyName = "ch_t1")]
    public string Tap_CC_Channel1 { get; set; }

    /// <summary>
    /// The property name starts with a lowercase b (Tap_buttonType1), while Press uses
    /// Press_ButtonType1. The key f_t1 is what stored data relies on.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "f_t1")]
    public List<DisplayMidiItem> Tap_buttonType1 { get; set; }

    /// <summary>
    /// Defaults to "Toggle", with on "127", off "0" and AllAboveIsOn false, the same as Press.
    /// </summary>
    [JsonProperty(PropertyName = "sf_t1")]
    public string Tap_Selected_ButtonType1 { get; set; }

    [JsonProperty(PropertyName = "on_t1")]
    public string Tap_onValue1 { get; set; }

    [JsonProperty(PropertyName = "of_t1")]
    public string Tap_offValue1 { get; set; }

    [JsonProperty(PropertyName = "ao_t1")]
    public bool Tap_AllAboveIsOn1 { get; set; }

    /// <summary>
    /// Tap's ShowProps uses the key stsh plus the slot digit, and its CtrlNoteOptions flag below
    /// uses stsv. Both start false.
    /// </summary>
    [JsonProperty(PropertyName = "stsh1")]
    public bool Tap_ShowProps1 { get; set; }

    [JsonProperty(PropertyName = "i_t1")]
    public bool Tap_ShowStateIcon1 { get; set; }

    [JsonProperty(PropertyName = "si_t1")]
    public bool Tap_ShowStateIconButtons1 { get; set; }

    [JsonProperty(PropertyName = "stsv1")]
    public bool Tap_ShowCtrlNoteOptions1 { get; set; }

    /// <summary>
    /// Tap keeps the on and off icon images and their Use flags under the same ioni, ionu, iofi and
    /// iofu prefixes as Press, ending in _t instead of _p.
    /// </summary>
    [JsonProperty(PropertyName = "ioni_t1")]
    public string Tap_OnIconImage1 { get; set; }

    [JsonProperty(PropertyName = "ionu_t1")]
    public bool Tap_UseOnIcon1 { get; set; }

    [JsonProperty(PropertyName = "iofi_t1")]
    public string Tap_OffIconImage1 { get; set; }

    [JsonProperty(PropertyName = "iofu_t1")]
    public bool Tap_UseOffIcon1 { get; set; }

    // Slot2 Rest
    [DoNotSave]
    [JsonProperty(PropertyName = "ra2")]
    public List<DisplayMidiItem> Rotate_Command_Type2 { get; set; }

    /// <summary>
    /// Slot 2 repeats slot 1 member for member, with the digit 2 in both names and keys. Its Rotate
    /// command starts as "None" rather than CC.
    /// </summary>
    [JsonProperty(PropertyName = "rsa2")]
    public string Rotate_Selected_Command_Type2 { get; set; }

    /// <summary>
    /// The slot 2 NRPN flag is shp2, next to shp_wp2, shp_p2 and shp_t2 for the other groups.
    /// </summary>
    [JsonProperty(PropertyName = "shp2")]
    public bool Rotate_showNRPNParameterInfo2 { get; set; }

    [JsonProperty(PropertyName = "rcn2")]
    public string Rotate_CC_Number2 { get; set; }

    [JsonProperty(PropertyName = "rch2")]
    public string Rotate_CC_Channel2 { get; set; }

    [JsonProperty(PropertyName = "rcm2")]
    public string Rotate_CC_Min2 { get; set; }

    [JsonProperty(PropertyName = "rcx2")]
    public string Rotate_CC_Max2 { get; set; }

    [JsonProperty(PropertyName = "rcs2")]
    public string Rotate_CC_Step2 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "a19_2")]
    public List<DisplayMidiItem> Rotate_StepType2 { get; set; }

    [JsonProperty(PropertyName = "a20_2")]
    public string Rotate_SelectedStepType2 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rd2")]
    public List<DisplayMidiItem> Rotate_Display_Type2 { get; set; }

    [JsonProperty(PropertyName = "rsd2")]
    public string Rotate_Selected_Display_Type2 { get; set; }

    [JsonProperty(PropertyName = "rpsk2")]
    public bool Rotate_Knob_Show2 { get; set; }

    [JsonProperty(PropertyName = "rpsf2")]
    public bool Rotate_Fader_Show2 { get; set; }

    [JsonProperty(PropertyName = "rcsm2")]
    public bool Rotate_ShowControlChannel2 { get; set; }

    [JsonProperty(PropertyName = "rcsc2")]
    public bool Rotate_ShowCWCCW2 { get; set; }

    /// <summary>
    /// This RotateWP flag is declared in slot 2's Rotate block, under key rpsm2. That follows the
    /// same pattern as slot 1's rpsm1, so it serializes just like the slot 1 version.
    /// </summary>
    [JsonProperty(PropertyName = "rpsm2")]
    public bool RotateWP_ShowCtrlMMS2 { get; set; }

    [JsonProperty(PropertyName = "rcwc2")]
    public string Rotate_CW_Control2 { get; set; }

    [JsonProperty(PropertyName = "rcwv2")]
    public string Rotate_CW_Value2 { get; set; }

    [JsonProperty(PropertyName = "rcwh2")]
    public string Rotate_CW_Channel2 { get; set; }

    [JsonProperty(PropertyName = "rccc2")]
    public string Rotate_CCW_Control2 { get; set; }

    [JsonProperty(PropertyName = "rccv2")]
    public string Rotate_CCW_Value2 { get; set; }

    [JsonProperty(PropertyName = "rcch2")]
    public string Rotate_CCW_Channel2 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rcd2")]
    public List<DisplayMidiItem> Rotate_Knob_Type2 { get; set; }

    [JsonProperty(PropertyName = "rcsd2")]
    public string Rotate_Knob_Selected_Type2 { get; set; }

    [JsonProperty(PropertyName = "rcad2")]
    public string Rotate_Knob_AddDesign_Path2 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rci2")]
    public List<DisplayMidiItem> Rotate_Span2 { get; set; }

    [JsonProperty(PropertyName = "rcsi2")]
    public string Rotate_Knob_Selected_Span2 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rcf2")]
    public List<DisplayMidiItem> Rotate_Fader_Type2 { get; set; }

    /// <summary>
    /// Slot 2's fader default is the same Blue Fader.xml path under Tools.PluginPath as in slot 1.
    /// It is built separately in the initializer, so each slot holds its own string.
    /// </summary>
    [JsonProperty(PropertyName = "rcsf2")]
    public string Rotate_Fader_Selected_Type2 { get; set; }

    [JsonProperty(PropertyName = "rcaf2")]
    public string Rotate_Fader_AddDesign_Path2 { get; set; }

    [JsonProperty(PropertyName = "rpsp2")]
    public bool Rotate_ShowProps2 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rt2")]
    public List<DisplayMidiItem> Rotate_Text2 { get; set; }

    [JsonProperty(PropertyName = "rst2")]
    public string Rotate_Selected_Text2 { get; set; }

    [JsonProperty(PropertyName = "rtx2")]
    public string Rotate_Value_Color2 { get; set; }

    [JsonProperty(PropertyName = "rty2")]
    public string Rotate_Value_Background2 { get; set; }

    [JsonProperty(PropertyName = "rn2")]
    public string Rotate_TitleText2 { get; set; }

    [JsonProperty(PropertyName = "rnx2")]
    public string Rotate_Title_Color2 { get; set; }

    [JsonProperty(PropertyName = "rny2")]
    public string Rotate_Title_Background2 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rm2")]
    public List<DisplayMidiItem> Rotate_AvoidCollision2 { get; set; }

    [JsonProperty(PropertyName = "rsm2")]
    public string Rotate_Selected_AvoidCollision2 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rf2")]
    public List<DisplayMidiItem> Rotate_Frame2 { get; set; }

    [JsonProperty(PropertyName = "rfs2")]
    public string Rotate_Selected_Frame2 { get; set; }

    /// <summary>
    /// The frame color key for slot 2 is rc_2. The same "F" frame and color defaults are used as in
    /// slot 1.
    /// </summary>
    [JsonProperty(PropertyName = "rc_2")]
    public string Rotate_Frame_Color2 { get; set; }

    [JsonProperty(PropertyName = "rsf2")]
    public bool Rotate_ShowTranslationFile2 { get; set; }

    [JsonProperty(PropertyName = "re2")]
    public string Rotate_TranslationFile2 { get; set; }

    /// <summary>
    /// As in slot 1, only the filename is marked DoNotSave; the full path under rfff2 is kept.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "rff2")]
    public string Rotate_TranslationFileFilename2 { get; set; }

    [JsonProperty(PropertyName = "rfff2")]
    public string Rotate_TranslationFileFullPath2 { get; set; }

    // RotateWP
    [DoNotSave]
    [JsonProperty(PropertyName = "rpa2")]
    public List<DisplayMidiItem> RotateWP_Command_Type2 { get; set; }

    /// <summary>
    /// RotateWP for slot 2 starts as "None", with graphics and text also "None".
    /// </summary>
    [JsonProperty(PropertyName = "rpsa2")]
    public string RotateWP_Selected_Command_Type2 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rpg2")]
    public List<DisplayMidiItem> RotateWP_Graphics2 { get; set; }

    [JsonProperty(PropertyName = "rpgs2")]
    public string RotateWP_Selected_Graphics2 { get; set; }

    [JsonProperty(PropertyName = "shp_wp2")]
    public bool RotateWP_showNRPNParameterInfo2 { get; set; }

    [JsonProperty(PropertyName = "rpcn2")]
    public string RotateWP_CC_Number2 { get; set; }

    [JsonProperty(PropertyName = "rpch2")]
    public string RotateWP_CC_Channel2 { get; set; }

    [JsonProperty(PropertyName = "rpcm2")]
    public string RotateWP_CC_Min2 { get; set; }

    [JsonProperty(PropertyName = "rpcx2")]
    public string RotateWP_CC_Max2 { get; set; }

    /// <summary>
    /// The digit pattern gives rpcs12 for slot 2, made from the rpcs1 base plus 2. The default is
    /// "1".
    /// </summary>
    [JsonProperty(PropertyName = "rpcs12")]
    public string RotateWP_CC_Step12 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "a21_2")]
    public List<DisplayMidiItem> RotateWP_StepType2 { get; set; }

    /// <summary>
    /// Like in slot 1, this is not set by the factory and stays null.
    /// </summary>
    [JsonProperty(PropertyName = "a22_2")]
    public string RotateWP_SelectedStepType2 { get; set; }

    [JsonProperty(PropertyName = "rpsh2")]
    public bool RotateWP_ShowProps2 { get; set; }

    [JsonProperty(PropertyName = "rpsh22")]
    public bool RotateWP_ShowStepsSolo2 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rpt2")]
    public List<DisplayMidiItem> RotateWP_Text2 { get; set; }

    [JsonProperty(PropertyName = "rpst2")]
    public string RotateWP_Selected_Text2 { get; set; }

    [JsonProperty(PropertyName = "j0_2")]
    public bool RotateWP_ShowSection2 { get; set; }

    [JsonProperty(PropertyName = "j1_2")]
    public bool RotateWP_ShowOverridden2 { get; set; }

    [JsonProperty(PropertyName = "rpvc2")]
    public bool RotateWP_ShowCWCCW2 { get; set; }

    [JsonProperty(PropertyName = "rpwc2")]
    public string RotateWP_CW_Control2 { get; set; }

    [JsonProperty(PropertyName = "rpwv2")]
    public string RotateWP_CW_Value2 { get; set; }

    [JsonProperty(PropertyName = "rpwh2")]
    public string RotateWP_CW_Channel2 { get; set; }

    [JsonProperty(PropertyName = "rpcc2")]
    public string RotateWP_CCW_Control2 { get; set; }

    [JsonProperty(PropertyName = "rpcv2")]
    public string RotateWP_CCW_Value2 { get; set; }

    /// <summary>
    /// The key rpcy2 keeps the CCW channel separate from rpch2, which is RotateWP_CC_Channel2.
    /// </summary>
    [JsonProperty(PropertyName = "rpcy2")]
    public string RotateWP_CCW_Channel2 { get; set; }

    [JsonProperty(PropertyName = "rwsf2")]
    public bool RotateWP_ShowTranslationFile2 { get; set; }

    [JsonProperty(PropertyName = "rwf2")]
    public string RotateWP_TranslationFile2 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rwff2")]
    public string RotateWP_TranslationFileFilename2 { get; set; }

    [JsonProperty(PropertyName = "rwfff2")]
    public string RotateWP_TranslationFileFullPath2 { get; set; }

    // Press
    [DoNotSave]
    [JsonProperty(PropertyName = "ppa2")]
    public List<DisplayMidiItem> Press_Command_Type2 { get; set; }

    /// <summary>
    /// Slot 2 Press starts with command "None", "Toggle" behavior, and on/off values of "127" and
    /// "0".
    /// </summary>
    [JsonProperty(PropertyName = "ppsa2")]
    public string Press_Selected_Command_Type2 { get; set; }

    [JsonProperty(PropertyName = "shp_p2")]
    public bool Press_showNRPNParameterInfo2 { get; set; }

    [JsonProperty(PropertyName = "ppcn2")]
    public string Press_CC_Number2 { get; set; }

    [JsonProperty(PropertyName = "ppch2")]
    public string Press_CC_Channel2 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "ppcf2")]
    public List<DisplayMidiItem> Press_ButtonType2 { get; set; }

    [JsonProperty(PropertyName = "ppscf2")]
    public string Press_Selected_ButtonType2 { get; set; }

    [JsonProperty(PropertyName = "ppcon2")]
    public string Press_onValue2 { get; set; }

    [JsonProperty(PropertyName = "ppcof2")]
    public string Press_offValue2 { get; set; }

    [JsonProperty(PropertyName = "ppcao2")]
    public bool Press_AllAboveIsOn2 { get; set; }

    [JsonProperty(PropertyName = "ppsh2")]
    public bool Press_ShowProps2 { get; set; }

    [JsonProperty(PropertyName = "ppsv2")]
    public bool Press_ShowCtrlNoteOptions2 { get; set; }

    [JsonProperty(PropertyName = "i_p2")]
    public bool Press_ShowStateIcon2 { get; set; }

    [JsonProperty(PropertyName = "si_p2")]
    public bool Press_ShowStateIconButtons2 { get; set; }

    [JsonProperty(PropertyName = "ion_p2")]
    public string Press_OnIconPath2 { get; set; }

    [JsonProperty(PropertyName = "ioni_p2")]
    public string Press_OnIconImage2 { get; set; }

    [JsonProperty(PropertyName = "ionu_p2")]
    public bool Press_UseOnIcon2 { get; set; }

    [JsonProperty(PropertyName = "iof_p2")]
    public string Press_OffIconPath2 { get; set; }

    [JsonProperty(PropertyName = "iofi_p2")]
    public string Press_OffIconImage2 { get; set; }

    [JsonProperty(PropertyName = "iofu_p2")]
    public bool Press_UseOffIcon2 { get; set; }

    /// <summary>
    /// This is the per-slot section flag keyed j2_2, with Overridden keyed j3_2. Both start false.
    /// </summary>
    [JsonProperty(PropertyName = "j2_2")]
    public bool Press_ShowSection2 { get; set; }

    [JsonProperty(PropertyName = "j3_2")]
    public bool Press_ShowOverridden2 { get; set; }

    // Tap
    [DoNotSave]
    [JsonProperty(PropertyName = "mc_t2")]
    public List<DisplayMidiItem> Tap_Command_Type2 { get; set; }

    /// <summary>
    /// Slot 2 Tap mirrors slot 1 Tap, with the keys ending in _t2.
    /// </summary>
    [JsonProperty(PropertyName = "smc_t2")]
    public string Tap_Selected_Command_Type2 { get; set; }

    [JsonProperty(PropertyName = "shp_t2")]
    public bool Tap_showNRPNParameterInfo2 { get; set; }

    [JsonProperty(PropertyName = "cn_t2")]
    public string Tap_CC_Number2 { get; set; }

    [JsonProperty(PropertyName = "ch_t2")]
    public string Tap_CC_Channel2 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "f_t2")]
    public List<DisplayMidiItem> Tap_buttonType2 { get; set; }

    [JsonProperty(PropertyName = "sf_t2")]
    public string Tap_Selected_ButtonType2 { get; set; }

    [JsonProperty(PropertyName = "on_t2")]
    public string Tap_onValue2 { get; set; }

    [JsonProperty(PropertyName = "of_t2")]
    public string Tap_offValue2 { get; set; }

    [JsonProperty(PropertyName = "ao_t2")]
    public bool Tap_AllAboveIsOn2 { get; set; }

    [JsonProperty(PropertyName = "stsh2")]
    public bool Tap_ShowProps2 { get; set; }

    [JsonProperty(PropertyName = "i_t2")]
    public bool Tap_ShowStateIcon2 { get; set; }

    [JsonProperty(PropertyName = "si_t2")]
    public bool Tap_ShowStateIconButtons2 { get; set; }

    [JsonProperty(PropertyName = "stsv2")]
    public bool Tap_ShowCtrlNoteOptions2 { get; set; }

    [JsonProperty(PropertyName = "ioni_t2")]
    public string Tap_OnIconImage2 { get; set; }

    [JsonProperty(PropertyName = "ionu_t2")]
    public bool Tap_UseOnIcon2 { get; set; }

    [JsonProperty(PropertyName = "iofi_t2")]
    public string Tap_OffIconImage2 { get; set; }

    /// <summary>
    /// This ends slot 2. It also closes the Tap icon group, which has no path fields, unlike Press.
    /// </summary>
    [JsonProperty(PropertyName = "iofu_t2")]
    public bool Tap_UseOffIcon2 { get; set; }

    // Slot3 Rest
    [DoNotSave]
    [JsonProperty(PropertyName = "ra3")]
    public List<DisplayMidiItem> Rotate_Command_Type3 { get; set; }

    /// <summary>
    /// Slot 3 repeats the same layout with the digit 3 and starts with Rotate command "None".
    /// </summary>
    [JsonProperty(PropertyName = "rsa3")]
    public string Rotate_Selected_Command_Type3 { get; set; }

    [JsonProperty(PropertyName = "shp3")]
    public bool Rotate_showNRPNParameterInfo3 { get; set; }

    [JsonProperty(PropertyName = "rcn3")]
    public string Rotate_CC_Number3 { get; set; }

    [JsonProperty(PropertyName = "rch3")]
    public string Rotate_CC_Channel3 { get; set; }

    [JsonProperty(PropertyName = "rcm3")]
    public string Rotate_CC_Min3 { get; set; }

    [JsonProperty(PropertyName = "rcx3")]
    public string Rotate_CC_Max3 { get; set; }

    [JsonProperty(PropertyName = "rcs3")]
    public string Rotate_CC_Step3 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "a19_3")]
    public List<DisplayMidiItem> Rotate_StepType3 { get; set; }

    [JsonProperty(PropertyName = "a20_3")]
    public string Rotate_SelectedStepType3 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rd3")]
    public List<DisplayMidiItem> Rotate_Display_Type3 { get; set; }

    [JsonProperty(PropertyName = "rsd3")]
    public string Rotate_Selected_Display_Type3 { get; set; }

    [JsonProperty(PropertyName = "rpsk3")]
    public bool Rotate_Knob_Show3 { get; set; }

    [JsonProperty(PropertyName = "rpsf3")]
    public bool Rotate_Fader_Show3 { get; set; }

    [JsonProperty(PropertyName = "rcsm3")]
    public bool Rotate_ShowControlChannel3 { get; set; }

    [JsonProperty(PropertyName = "rcsc3")]
    public bool Rotate_ShowCWCCW3 { get; set; }

    /// <summary>
    /// RotateWP_ShowCtrlMMS3 again sits among the Rotate members, under key rpsm3.
    /// </summary>
    [JsonProperty(PropertyName = "rpsm3")]
    public bool RotateWP_ShowCtrlMMS3 { get; set; }

    [JsonProperty(PropertyName = "rcwc3")]
    public string Rotate_CW_Control3 { get; set; }

    [JsonProperty(PropertyName = "rcwv3")]
    public string Rotate_CW_Value3 { get; set; }

    [JsonProperty(PropertyName = "rcwh3")]
    public string Rotate_CW_Channel3 { get; set; }

    [JsonProperty(PropertyName = "rccc3")]
    public string Rotate_CCW_Control3 { get; set; }

    [JsonProperty(PropertyName = "rccv3")]
    public string Rotate_CCW_Value3 { get; set; }

    [JsonProperty(PropertyName = "rcch3")]
    public string Rotate_CCW_Channel3 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rcd3")]
    public List<DisplayMidiItem> Rotate_Knob_Type3 { get; set; }

    [JsonProperty(PropertyName = "rcsd3")]
    public string Rotate_Knob_Selected_Type3 { get; set; }

    [JsonProperty(PropertyName = "rcad3")]
    public string Rotate_Knob_AddDesign_Path3 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rci3")]
    public List<DisplayMidiItem> Rotate_Span3 { get; set; }

    [JsonProperty(PropertyName = "rcsi3")]
    public string Rotate_Knob_Selected_Span3 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rcf3")]
    public List<DisplayMidiItem> Rotate_Fader_Type3 { get; set; }

    /// <summary>
    /// Slot 3's fader and knob selections default to the same plugin-relative paths as the other
    /// slots.
    /// </summary>
    [JsonProperty(PropertyName = "rcsf3")]
    public string Rotate_Fader_Selected_Type3 { get; set; }

    [JsonProperty(PropertyName = "rcaf3")]
    public string Rotate_Fader_AddDesign_Path3 { get; set; }

    [JsonProperty(PropertyName = "rpsp3")]
    public bool Rotate_ShowProps3 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rt3")]
    public List<DisplayMidiItem> Rotate_Text3 { get; set; }

    [JsonProperty(PropertyName = "rst3")]
    public string Rotate_Selected_Text3 { get; set; }

    [JsonProperty(PropertyName = "rtx3")]
    public string Rotate_Value_Color3 { get; set; }

    [JsonProperty(PropertyName = "rty3")]
    public string Rotate_Value_Background3 { get; set; }

    [JsonProperty(PropertyName = "rn3")]
    public string Rotate_TitleText3 { get; set; }

    [JsonProperty(PropertyName = "rnx3")]
    public string Rotate_Title_Color3 { get; set; }

    [JsonProperty(PropertyName = "rny3")]
    public string Rotate_Title_Background3 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rm3")]
    public List<DisplayMidiItem> Rotate_AvoidCollision3 { get; set; }

    [JsonProperty(PropertyName = "rsm3")]
    public string Rotate_Selected_AvoidCollision3 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rf3")]
    public List<DisplayMidiItem> Rotate_Frame3 { get; set; }

    [JsonProperty(PropertyName = "rfs3")]
    public string Rotate_Selected_Frame3 { get; set; }

    [JsonProperty(PropertyName = "rc_3")]
    public string Rotate_Frame_Color3 { get; set; }

    [JsonProperty(PropertyName = "rsf3")]
    public bool Rotate_ShowTranslationFile3 { get; set; }

    [JsonProperty(PropertyName = "re3")]
    public string Rotate_TranslationFile3 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rff3")]
    public string Rotate_TranslationFileFilename3 { get; set; }

    /// <summary>
    /// This is the saved full path for slot 3's Rotate translation file. The companion filename
    /// under rff3 is marked DoNotSave.
    /// </summary>
    [JsonProperty(PropertyName = "rfff3")]
    public string Rotate_TranslationFileFullPath3 { get; set; }

    // RotateWP
    [DoNotSave]
    [JsonProperty(PropertyName = "rpa3")]
    public List<DisplayMidiItem> RotateWP_Command_Type3 { get; set; }

    [JsonProperty(PropertyName = "rpsa3")]
    public string RotateWP_Selected_Command_Type3 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rpg3")]
    public List<DisplayMidiItem> RotateWP_Graphics3 { get; set; }

    [JsonProperty(PropertyName = "rpgs3")]
    public string RotateWP_Selected_Graphics3 { get; set; }

    [JsonProperty(PropertyName = "shp_wp3")]
    public bool RotateWP_showNRPNParameterInfo3 { get; set; }

    [JsonProperty(PropertyName = "rpcn3")]
    public string RotateWP_CC_Number3 { get; set; }

    [JsonProperty(PropertyName = "rpch3")]
    public string RotateWP_CC_Channel3 { get; set; }

    [JsonProperty(PropertyName = "rpcm3")]
    public string RotateWP_CC_Min3 { get; set; }

    [JsonProperty(PropertyName = "rpcx3")]
    public string RotateWP_CC_Max3 { get; set; }

    /// <summary>
    /// Following the pattern, this gives rpcs13 and RotateWP_CC_Step13 with the default "1".
    /// </summary>
    [JsonProperty(PropertyName = "rpcs13")]
    public string RotateWP_CC_Step13 { get; set; }

    /// <summary>
    /// In slot 3, ShowProps is declared before the step-type members, not after them as in slots 1
    /// and 2. Declaration order changes only the order of keys in written JSON, not how values are
    /// read back.
    /// </summary>
    [JsonProperty(PropertyName = "rpsh3")]
    public bool RotateWP_ShowProps3 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "a21_3")]
    public List<DisplayMidiItem> RotateWP_StepType3 { get; set; }

    /// <summary>
    /// Stays null on a fresh default, as in the other slots.
    /// </summary>
    [JsonProperty(PropertyName = "a22_3")]
    public string RotateWP_SelectedStepType3 { get; set; }

    [JsonProperty(PropertyName = "rpsh23")]
    public bool RotateWP_ShowStepsSolo3 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rpt3")]
    public List<DisplayMidiItem> RotateWP_Text3 { get; set; }

    [JsonProperty(PropertyName = "rpst3")]
    public string RotateWP_Selected_Text3 { get; set; }

    [JsonProperty(PropertyName = "j0_3")]
    public bool RotateWP_ShowSection3 { get; set; }

    [JsonProperty(PropertyName = "j1_3")]
    public bool RotateWP_ShowOverridden3 { get; set; }

    [JsonProperty(PropertyName = "rpvc3")]
    public bool RotateWP_ShowCWCCW3 { get; set; }

    [JsonProperty(PropertyName = "rpwc3")]
    public string RotateWP_CW_Control3 { get; set; }

    [JsonProperty(PropertyName = "rpwv3")]
    public string RotateWP_CW_Value3 { get; set; }

    [JsonProperty(PropertyName = "rpwh3")]
    public string RotateWP_CW_Channel3 { get; set; }

    [JsonProperty(PropertyName = "rpcc3")]
    public string RotateWP_CCW_Control3 { get; set; }

    [JsonProperty(PropertyName = "rpcv3")]
    public string RotateWP_CCW_Value3 { get; set; }

    /// <summary>
    /// The key rpcy3 keeps this separate from rpch3.
    /// </summary>
    [JsonProperty(PropertyName = "rpcy3")]
    public string RotateWP_CCW_Channel3 { get; set; }

    [JsonProperty(PropertyName = "rwsf3")]
    public bool RotateWP_ShowTranslationFile3 { get; set; }

    [JsonProperty(PropertyName = "rwf3")]
    public string RotateWP_TranslationFile3 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rwff3")]
    public string RotateWP_TranslationFileFilename3 { get; set; }

    [JsonProperty(PropertyName = "rwfff3")]
    public string RotateWP_TranslationFileFullPath3 { get; set; }

    // Press
    [DoNotSave]
    [JsonProperty(PropertyName = "ppa3")]
    public List<DisplayMidiItem> Press_Command_Type3 { get; set; }

    /// <summary>
    /// Slot 3 Press uses the same defaults as slots 1 and 2.
    /// </summary>
    [JsonProperty(PropertyName = "ppsa3")]
    public string Press_Selected_Command_Type3 { get; set; }

    [JsonProperty(PropertyName = "shp_p3")]
    public bool Press_showNRPNParameterInfo3 { get; set; }

    [JsonProperty(PropertyName = "ppcn3")]
    public string Press_CC_Number3 { get; set; }

    [JsonProperty(PropertyName = "ppch3")]
    public string Press_CC_Channel3 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "ppcf3")]
    public List<DisplayMidiItem> Press_ButtonType3 { get; set; }

    [JsonProperty(PropertyName = "ppscf3")]
    public string Press_Selected_ButtonType3 { get; set; }

    [JsonProperty(PropertyName = "ppcon3")]
    public string Press_onValue3 { get; set; }

    [JsonProperty(PropertyName = "ppcof3")]
    public string Press_offValue3 { get; set; }

    [JsonProperty(PropertyName = "ppcao3")]
    public bool Press_AllAboveIsOn3 { get; set; }

    [JsonProperty(PropertyName = "ppsh3")]
    public bool Press_ShowProps3 { get; set; }

    [JsonProperty(PropertyName = "ppsv3")]
    public bool Press_ShowCtrlNoteOptions3 { get; set; }

    [JsonProperty(PropertyName = "i_p3")]
    public bool Press_ShowStateIcon3 { get; set; }

    [JsonProperty(PropertyName = "si_p3")]
    public bool Press_ShowStateIconButtons3 { get; set; }

    [JsonProperty(PropertyName = "ion_p3")]
    public string Press_OnIconPath3 { get; set; }

    [JsonProperty(PropertyName = "ioni_p3")]
    public string Press_OnIconImage3 { get; set; }

    [JsonProperty(PropertyName = "ionu_p3")]
    public bool Press_UseOnIcon3 { get; set; }

    [JsonProperty(PropertyName = "iof_p3")]
    public string Press_OffIconPath3 { get; set; }

    [JsonProperty(PropertyName = "iofi_p3")]
    public string Press_OffIconImage3 { get; set; }

    [JsonProperty(PropertyName = "iofu_p3")]
    public bool Press_UseOffIcon3 { get; set; }

    [JsonProperty(PropertyName = "j2_3")]
    public bool Press_ShowSection3 { get; set; }

    [JsonProperty(PropertyName = "j3_3")]
    public bool Press_ShowOverridden3 { get; set; }

    // Tap
    [DoNotSave]
    [JsonProperty(PropertyName = "mc_t3")]
    public List<DisplayMidiItem> Tap_Command_Type3 { get; set; }

    /// <summary>
    /// Slot 3 Tap keys end in _t3, except the shared-prefix flags stsh3 and stsv3.
    /// </summary>
    [JsonProperty(PropertyName = "smc_t3")]
    public string Tap_Selected_Command_Type3 { get; set; }

    [JsonProperty(PropertyName = "shp_t3")]
    public bool Tap_showNRPNParameterInfo3 { get; set; }

    [JsonProperty(PropertyName = "cn_t3")]
    public string Tap_CC_Number3 { get; set; }

    [JsonProperty(PropertyName = "ch_t3")]
    public string Tap_CC_Channel3 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "f_t3")]
    public List<DisplayMidiItem> Tap_buttonType3 { get; set; }

    [JsonProperty(PropertyName = "sf_t3")]
    public string Tap_Selected_ButtonType3 { get; set; }

    [JsonProperty(PropertyName = "on_t3")]
    public string Tap_onValue3 { get; set; }

    [JsonProperty(PropertyName = "of_t3")]
    public string Tap_offValue3 { get; set; }

    [JsonProperty(PropertyName = "ao_t3")]
    public bool Tap_AllAboveIsOn3 { get; set; }

    [JsonProperty(PropertyName = "stsh3")]
    public bool Tap_ShowProps3 { get; set; }

    [JsonProperty(PropertyName = "i_t3")]
    public bool Tap_ShowStateIcon3 { get; set; }

    [JsonProperty(PropertyName = "si_t3")]
    public bool Tap_ShowStateIconButtons3 { get; set; }

    [JsonProperty(PropertyName = "stsv3")]
    public bool Tap_ShowCtrlNoteOptions3 { get; set; }

    [JsonProperty(PropertyName = "ioni_t3")]
    public string Tap_OnIconImage3 { get; set; }

    [JsonProperty(PropertyName = "ionu_t3")]
    public bool Tap_UseOnIcon3 { get; set; }

    [JsonProperty(PropertyName = "iofi_t3")]
    public string Tap_OffIconImage3 { get; set; }

    [JsonProperty(PropertyName = "iofu_t3")]
    public bool Tap_UseOffIcon3 { get; set; }

    // Slot4 Rest
    [DoNotSave]
    [JsonProperty(PropertyName = "ra4")]
    public List<DisplayMidiItem> Rotate_Command_Type4 { get; set; }

    /// <summary>
    /// Slot 4 is the last repeat of the layout, with the digit 4. Its Rotate command starts as
    /// "None".
    /// </summary>
    [JsonProperty(PropertyName = "rsa4")]
    public string Rotate_Selected_Command_Type4 { get; set; }

    [JsonProperty(PropertyName = "shp4")]
    public bool Rotate_showNRPNParameterInfo4 { get; set; }

    [JsonProperty(PropertyName = "rcn4")]
    public string Rotate_CC_Number4 { get; set; }

    [JsonProperty(PropertyName = "rch4")]
    public string Rotate_CC_Channel4 { get; set; }

    [JsonProperty(PropertyName = "rcm4")]
    public string Rotate_CC_Min4 { get; set; }

    [JsonProperty(PropertyName = "rcx4")]
    public string Rotate_CC_Max4 { get; set; }

    [JsonProperty(PropertyName = "rcs4")]
    public string Rotate_CC_Step4 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "a19_4")]
    public List<DisplayMidiItem> Rotate_StepType4 { get; set; }

    [JsonProperty(PropertyName = "a20_4")]
    public string Rotate_SelectedStepType4 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rd4")]
    public List<DisplayMidiItem> Rotate_Display_Type4 { get; set; }

    [JsonProperty(PropertyName = "rsd4")]
    public string Rotate_Selected_Display_Type4 { get; set; }

    [JsonProperty(PropertyName = "rpsk4")]
    public bool Rotate_Knob_Show4 { get; set; }

    [JsonProperty(PropertyName = "rpsf4")]
    public bool Rotate_Fader_Show4 { get; set; }

    [JsonProperty(PropertyName = "rcsm4")]
    public bool Rotate_ShowControlChannel4 { get; set; }

    [JsonProperty(PropertyName = "rcsc4")]
    public bool Rotate_ShowCWCCW4 { get; set; }

    /// <summary>
    /// Under key rpsm4, this completes the rpsm1 to rpsm4 set.
    /// </summary>
    [JsonProperty(PropertyName = "rpsm4")]
    public bool RotateWP_ShowCtrlMMS4 { get; set; }

    [JsonProperty(PropertyName = "rcwc4")]
    public string Rotate_CW_Control4 { get; set; }

    [JsonProperty(PropertyName = "rcwv4")]
    public string Rotate_CW_Value4 { get; set; }

    [JsonProperty(PropertyName = "rcwh4")]
    public string Rotate_CW_Channel4 { get; set; }

    [JsonProperty(PropertyName = "rccc4")]
    public string Rotate_CCW_Control4 { get; set; }

    [JsonProperty(PropertyName = "rccv4")]
    public string Rotate_CCW_Value4 { get; set; }

    [JsonProperty(PropertyName = "rcch4")]
    public string Rotate_CCW_Channel4 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rcd4")]
    public List<DisplayMidiItem> Rotate_Knob_Type4 { get; set; }

    [JsonProperty(PropertyName = "rcsd4")]
    public string Rotate_Knob_Selected_Type4 { get; set; }

    [JsonProperty(PropertyName = "rcad4")]
    public string Rotate_Knob_AddDesign_Path4 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rci4")]
    public List<DisplayMidiItem> Rotate_Span4 { get; set; }

    [JsonProperty(PropertyName = "rcsi4")]
    public string Rotate_Knob_Selected_Span4 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rcf4")]
    public List<DisplayMidiItem> Rotate_Fader_Type4 { get; set; }

    /// <summary>
    /// Slot 4's fader default is built from Tools.PluginPath like the others.
    /// </summary>
    [JsonProperty(PropertyName = "rcsf4")]
    public string Rotate_Fader_Selected_Type4 { get; set; }

    [JsonProperty(PropertyName = "rcaf4")]
    public string Rotate_Fader_AddDesign_Path4 { get; set; }

    [JsonProperty(PropertyName = "rpsp4")]
    public bool Rotate_ShowProps4 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rt4")]
    public List<DisplayMidiItem> Rotate_Text4 { get; set; }

    [JsonProperty(PropertyName = "rst4")]
    public string Rotate_Selected_Text4 { get; set; }

    [JsonProperty(PropertyName = "rtx4")]
    public string Rotate_Value_Color4 { get; set; }

    [JsonProperty(PropertyName = "rty4")]
    public string Rotate_Value_Background4 { get; set; }

    [JsonProperty(PropertyName = "rn4")]
    public string Rotate_TitleText4 { get; set; }

    [JsonProperty(PropertyName = "rnx4")]
    public string Rotate_Title_Color4 { get; set; }

    [JsonProperty(PropertyName = "rny4")]
    public string Rotate_Title_Background4 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rm4")]
    public List<DisplayMidiItem> Rotate_AvoidCollision4 { get; set; }

    [JsonProperty(PropertyName = "rsm4")]
    public string Rotate_Selected_AvoidCollision4 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rf4")]
    public List<DisplayMidiItem> Rotate_Frame4 { get; set; }

    [JsonProperty(PropertyName = "rfs4")]
    public string Rotate_Selected_Frame4 { get; set; }

    /// <summary>
    /// This is the frame color for slot 4 under rc_4, defaulting to the same string as the other
    /// slots.
    /// </summary>
    [JsonProperty(PropertyName = "rc_4")]
    public string Rotate_Frame_Color4 { get; set; }

    [JsonProperty(PropertyName = "rsf4")]
    public bool Rotate_ShowTranslationFile4 { get; set; }

    [JsonProperty(PropertyName = "re4")]
    public string Rotate_TranslationFile4 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rff4")]
    public string Rotate_TranslationFileFilename4 { get; set; }

    [JsonProperty(PropertyName = "rfff4")]
    public string Rotate_TranslationFileFullPath4 { get; set; }

    // RotateWP
    [DoNotSave]
    [JsonProperty(PropertyName = "rpa4")]
    public List<DisplayMidiItem> RotateWP_Command_Type4 { get; set; }

    [JsonProperty(PropertyName = "rpsa4")]
    public string RotateWP_Selected_Command_Type4 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rpg4")]
    public List<DisplayMidiItem> RotateWP_Graphics4 { get; set; }

    [JsonProperty(PropertyName = "rpgs4")]
    public string RotateWP_Selected_Graphics4 { get; set; }

    [JsonProperty(PropertyName = "shp_wp4")]
    public bool RotateWP_showNRPNParameterInfo4 { get; set; }

    [JsonProperty(PropertyName = "rpcn4")]
    public string RotateWP_CC_Number4 { get; set; }

    [JsonProperty(PropertyName = "rpch4")]
    public string RotateWP_CC_Channel4 { get; set; }

    [JsonProperty(PropertyName = "rpcm4")]
    public string RotateWP_CC_Min4 { get; set; }

    [JsonProperty(PropertyName = "rpcx4")]
    public string RotateWP_CC_Max4 { get; set; }

    /// <summary>
    /// Completes the rpcs11 to rpcs14 series, with the default "1".
    /// </summary>
    [JsonProperty(PropertyName = "rpcs14")]
    public string RotateWP_CC_Step14 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "a21_4")]
    public List<DisplayMidiItem> RotateWP_StepType4 { get; set; }

    [JsonProperty(PropertyName = "a22_4")]
    public string RotateWP_SelectedStepType4 { get; set; }

    [JsonProperty(PropertyName = "rpsh4")]
    public bool RotateWP_ShowProps4 { get; set; }

    [JsonProperty(PropertyName = "rpsh24")]
    public bool RotateWP_ShowStepsSolo4 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rpt4")]
    public List<DisplayMidiItem> RotateWP_Text4 { get; set; }

    [JsonProperty(PropertyName = "rpst4")]
    public string RotateWP_Selected_Text4 { get; set; }

    [JsonProperty(PropertyName = "j0_4")]
    public bool RotateWP_ShowSection4 { get; set; }

    [JsonProperty(PropertyName = "j1_4")]
    public bool RotateWP_ShowOverridden4 { get; set; }

    [JsonProperty(PropertyName = "rpvc4")]
    public bool RotateWP_ShowCWCCW4 { get; set; }

    [JsonProperty(PropertyName = "rpwc4")]
    public string RotateWP_CW_Control4 { get; set; }

    [JsonProperty(PropertyName = "rpwv4")]
    public string RotateWP_CW_Value4 { get; set; }

    [JsonProperty(PropertyName = "rpwh4")]
    public string RotateWP_CW_Channel4 { get; set; }

    [JsonProperty(PropertyName = "rpcc4")]
    public string RotateWP_CCW_Control4 { get; set; }

    [JsonProperty(PropertyName = "rpcv4")]
    public string RotateWP_CCW_Value4 { get; set; }

    /// <summary>
    /// The key rpcy4, kept separate from rpch4.
    /// </summary>
    [JsonProperty(PropertyName = "rpcy4")]
    public string RotateWP_CCW_Channel4 { get; set; }

    [JsonProperty(PropertyName = "rwsf4")]
    public bool RotateWP_ShowTranslationFile4 { get; set; }

    [JsonProperty(PropertyName = "rwf4")]
    public string RotateWP_TranslationFile4 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "rwff4")]
    public string RotateWP_TranslationFileFilename4 { get; set; }

    [JsonProperty(PropertyName = "rwfff4")]
    public string RotateWP_TranslationFileFullPath4 { get; set; }

    // Press
    [DoNotSave]
    [JsonProperty(PropertyName = "ppa4")]
    public List<DisplayMidiItem> Press_Command_Type4 { get; set; }

    /// <summary>
    /// Slot 4 Press defaults match the other slots.
    /// </summary>
    [JsonProperty(PropertyName = "ppsa4")]
    public string Press_Selected_Command_Type4 { get; set; }

    [JsonProperty(PropertyName = "shp_p4")]
    public bool Press_showNRPNParameterInfo4 { get; set; }

    [JsonProperty(PropertyName = "ppcn4")]
    public string Press_CC_Number4 { get; set; }

    [JsonProperty(PropertyName = "ppch4")]
    public string Press_CC_Channel4 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "ppcf4")]
    public List<DisplayMidiItem> Press_ButtonType4 { get; set; }

    [JsonProperty(PropertyName = "ppscf4")]
    public string Press_Selected_ButtonType4 { get; set; }

    [JsonProperty(PropertyName = "ppcon4")]
    public string Press_onValue4 { get; set; }

    [JsonProperty(PropertyName = "ppcof4")]
    public string Press_offValue4 { get; set; }

    [JsonProperty(PropertyName = "ppcao4")]
    public bool Press_AllAboveIsOn4 { get; set; }

    [JsonProperty(PropertyName = "ppsh4")]
    public bool Press_ShowProps4 { get; set; }

    [JsonProperty(PropertyName = "ppsv4")]
    public bool Press_ShowCtrlNoteOptions4 { get; set; }

    [JsonProperty(PropertyName = "i_p4")]
    public bool Press_ShowStateIcon4 { get; set; }

    [JsonProperty(PropertyName = "si_p4")]
    public bool Press_ShowStateIconButtons4 { get; set; }

    [JsonProperty(PropertyName = "ion_p4")]
    public string Press_OnIconPath4 { get; set; }

    [JsonProperty(PropertyName = "ioni_p4")]
    public string Press_OnIconImage4 { get; set; }

    [JsonProperty(PropertyName = "ionu_p4")]
    public bool Press_UseOnIcon4 { get; set; }

    [JsonProperty(PropertyName = "iof_p4")]
    public string Press_OffIconPath4 { get; set; }

    [JsonProperty(PropertyName = "iofi_p4")]
    public string Press_OffIconImage4 { get; set; }

    [JsonProperty(PropertyName = "iofu_p4")]
    public bool Press_UseOffIcon4 { get; set; }

    [JsonProperty(PropertyName = "j2_4")]
    public bool Press_ShowSection4 { get; set; }

    [JsonProperty(PropertyName = "j3_4")]
    public bool Press_ShowOverridden4 { get; set; }

    // Tap
    [DoNotSave]
    [JsonProperty(PropertyName = "mc_t4")]
    public List<DisplayMidiItem> Tap_Command_Type4 { get; set; }

    /// <summary>
    /// Slot 4 Tap keys end in _t4.
    /// </summary>
    [JsonProperty(PropertyName = "smc_t4")]
    public string Tap_Selected_Command_Type4 { get; set; }

    [JsonProperty(PropertyName = "shp_t4")]
    public bool Tap_showNRPNParameterInfo4 { get; set; }

    [JsonProperty(PropertyName = "cn_t4")]
    public string Tap_CC_Number4 { get; set; }

    [JsonProperty(PropertyName = "ch_t4")]
    public string Tap_CC_Channel4 { get; set; }

    [DoNotSave]
    [JsonProperty(PropertyName = "f_t4")]
    public List<DisplayMidiItem> Tap_buttonType4 { get; set; }

    [JsonProperty(PropertyName = "sf_t4")]
    public string Tap_Selected_ButtonType4 { get; set; }

    [JsonProperty(PropertyName = "on_t4")]
    public string Tap_onValue4 { get; set; }

    [JsonProperty(PropertyName = "of_t4")]
    public string Tap_offValue4 { get; set; }

    [JsonProperty(PropertyName = "ao_t4")]
    public bool Tap_AllAboveIsOn4 { get; set; }

    [JsonProperty(PropertyName = "stsh4")]
    public bool Tap_ShowProps4 { get; set; }

    [JsonProperty(PropertyName = "i_t4")]
    public bool Tap_ShowStateIcon4 { get; set; }

    [JsonProperty(PropertyName = "si_t4")]
    public bool Tap_ShowStateIconButtons4 { get; set; }

    [JsonProperty(PropertyName = "stsv4")]
    public bool Tap_ShowCtrlNoteOptions4 { get; set; }

    [JsonProperty(PropertyName = "ioni_t4")]
    public string Tap_OnIconImage4 { get; set; }

    [JsonProperty(PropertyName = "ionu_t4")]
    public bool Tap_UseOnIcon4 { get; set; }

    [JsonProperty(PropertyName = "iofi_t4")]
    public string Tap_OffIconImage4 { get; set; }

    /// <summary>
    /// This is the last per-slot member. Everything below it has no slot digit and is shared by all
    /// four slots.
    /// </summary>
    [JsonProperty(PropertyName = "iofu_t4")]
    public bool Tap_UseOffIcon4 { get; set; }

    // Shared values across multi
    [DoNotSave]
    [JsonProperty(PropertyName = "mi")]
    public List<DisplayMidiItem> MidiInPort { get; set; }

    /// <summary>
    /// This list and MidiInPort above hold the port choices and are marked DoNotSave. The chosen
    /// ports are kept as strings in selectedMidiInPort and selectedMidiOutPort.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "mo")]
    public List<DisplayMidiItem> MidiOutPort { get; set; }

    /// <summary>
    /// The default is read from MidiController.MidiInDefaultPort at the moment
    /// CreateDefaultSettings runs. Later changes to that value do not affect an instance that has
    /// already been created.
    /// </summary>
    [JsonProperty(PropertyName = "smi")]
    public string selectedMidiInPort { get; set; }

    /// <summary>
    /// The output port default is read from MidiController.MidiOutDefaultPort in the same way, at
    /// creation.
    /// </summary>
    [JsonProperty(PropertyName = "smo")]
    public string selectedMidiOutPort { get; set; }

    /// <summary>
    /// Not set by the factory, so logging starts off in a fresh default.
    /// </summary>
    [JsonProperty(PropertyName = "el")]
    public bool enableLogging { get; set; }

    /// <summary>
    /// An int rather than a string, unlike most numeric fields here. It defaults to 1.
    /// </summary>
    [JsonProperty(PropertyName = "sfa")]
    public int selectedFader { get; set; }

    /// <summary>
    /// Defaults to false, while Display4PotJagged below defaults to true. The defaults pick the
    /// jagged form, but the class does not stop both from being true at once.
    /// </summary>
    [JsonProperty(PropertyName = "dos")]
    public bool Display4PotStraight { get; set; }

    [JsonProperty(PropertyName = "doj")]
    public bool Display4PotJagged { get; set; }

    /// <summary>
    /// An int with a default of 100. Together with ItemSelectionTime and selectedItemSelection, it
    /// forms the group marked as expert settings in the factory.
    /// </summary>
    [JsonProperty(PropertyName = "op")]
    public int NonSelectedItemsOpacity { get; set; }

    /// <summary>
    /// A string with a default of "700". Like the MIDI numbers, it is not parsed or range-checked
    /// here.
    /// </summary>
    [JsonProperty(PropertyName = "i19")]
    public string ItemSelectionTime { get; set; }

    /// <summary>
    /// This flag and showItemSelectionPressComment below are not set by the factory, so they start
    /// false.
    /// </summary>
    [JsonProperty(PropertyName = "i22")]
    public bool showItemSelectionTime { get; set; }

    [JsonProperty(PropertyName = "i23")]
    public bool showItemSelectionPressComment { get; set; }

    /// <summary>
    /// The choices for item selection, marked DoNotSave; the chosen entry is kept in
    /// selectedItemSelection.
    /// </summary>
    [DoNotSave]
    [JsonProperty(PropertyName = "i20")]
    public List<DisplayMidiItem> ItemSelection { get; set; }

    /// <summary>
    /// Defaults to "No". It is stored under si20, which follows the pattern of its option list's
    /// key i20.
    /// </summary>
    [JsonProperty(PropertyName = "si20")]
    public string selectedItemSelection { get; set; }

    // Generic values
    [JsonProperty(PropertyName = "id")]
    public string LogID { get; set; }
}
