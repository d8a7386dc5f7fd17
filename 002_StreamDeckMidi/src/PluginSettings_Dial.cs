using System;
using System.Collections.Generic;
namespace StreamDeck_Midi
{
    internal class PluginSettings_Dial : PluginSettings_DialBase, ILogSettings
    {
        /// <summary>
        /// Written into Version by CreateDefaultSettings, so any stored settings whose "ver" value
        /// differs from this constant were created under a different value.
        /// </summary>
        internal const int PropertyVersion = 1;

        /// <summary>
        /// Builds a fresh settings object for a newly placed dial. Anything not set here keeps the
        /// C# default (false, null or 0). VU_Section_Show, KeepSingleSectionOpen and all the list
        /// properties therefore start as false or null.
        /// </summary>
        public static PluginSettings_Dial CreateDefaultSettings()
        {
            // The ShouldILog check skips the Log call entirely when logging is off.
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, "Dial:PluginSettings");
            // Most numeric settings are stored as strings: channels, controller numbers, min/max,
            // steps and times. Code that reads them has to parse them and cope with text that is
            // not a number. Channel defaults are "1" and value ranges run from "0" to "127", which
            // is the 7-bit MIDI data range.
            PluginSettings_Dial instance = new PluginSettings_Dial
            {
                Rotate_Selected_Command_Type = "CC",

                Rotate_CC_Channel = "1",
                Rotate_CC_Max = "127",
                Rotate_CC_Min = "0",
                Rotate_CC_Number = "0",
                Rotate_CC_Step = "1",

                Rotate_CC_Channel_PBPCCP = "1",

                Rotate_Knob_Selected_Span = "Vol",
                Rotate_Knob_Display_Full = false,
                Rotate_Knob_Display_Half = true,

                Rotate_Knob_Selected_Type = System.IO.Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
                Rotate_Selected_Text = "Number",
                Rotate_Fader_Selected_Type = System.IO.Path.Combine([Tools.PluginPath, "Images", "FaderSets", "Dials", "Gradient", "Fader.xml"]),
                Rotate_Selected_AvoidCollision = "Move",

                Rotate_Title_Color = "#ffffff",
                Rotate_Title_Background = "#00000077",
                Rotate_Value_Color = "#ffffff",

                Rotate_TitleText = "",


                Rotate_CW_Channel = "1",
                Rotate_CW_Control = "0",
                Rotate_CW_Value = "127",
                Rotate_CCW_Channel = "1",
                Rotate_CCW_Control = "0",
                Rotate_CCW_Value = "127",

                Rotate_Section_Show = true,
                Rotate_SelectedTitlePosition = "Overlap",
                Rotate_SelectedStepType = "Variable",




                RotateWP_Selected_Command_Type = "None",

                RotateWP_CC_Channel = "1",
                RotateWP_CC_Max = "127",
                RotateWP_CC_Min = "0",
                RotateWP_CC_Number = "0",
                RotateWP_CC_Step = "1",

                RotateWP_CC_Channel_PBPCCP = "1",

                RotateWP_Selected_Display = "None",
                RotateWP_Selected_Text = "Number",

                RotateWP_CW_Channel = "1",
                RotateWP_CW_Control = "0",
                RotateWP_CW_Value = "127",
                RotateWP_CCW_Channel = "1",
                RotateWP_CCW_Control = "0",
                RotateWP_CCW_Value = "127",

                RotateWP_Section_Show = true,
                RotateWP_SelectedStepType = "Variable",






                Press_Selected_ButtonType = "Toggle",
                Press_AllAboveIsOn = false,

                Press_onValue = "127",
                Press_offValue = "0",

                Press_Selected_Command_Type = "None",
                Press_CC_Channel = "1",
                Press_CC_Number = "0",

                Press_Section_Show = true,



                Tap_Right_Selected_ButtonType = "Toggle",
                Tap_Right_AllAboveIsOn = false,

                Tap_Right_onValue = "127",
                Tap_Right_offValue = "0",

                Tap_Right_Selected_Command_Type = "None",
                Tap_Right_CC_Channel = "1",
                Tap_Right_CC_Number = "0",

                Tap_Right_Section_Show = true,
                Tap_Right_ShowLargeIcons = false,



                Tap_Left_Selected_ButtonType = "Toggle",
                Tap_Left_AllAboveIsOn = false,

                Tap_Left_onValue = "127",
                Tap_Left_offValue = "0",

                Tap_Left_Selected_Command_Type = "None",
                Tap_Left_CC_Channel = "1",
                Tap_Left_CC_Number = "0",

                Tap_Left_Section_Show = true,
                Tap_Left_ShowLargeIcons = false,




                VU_Selected_Command_Type = "CC",
                VU_CC_Channel = "1",
                VU_CC_Max = "127",
                VU_CC_Min = "0",
                VU_CC_Number = "0",

                VU_Selected_Display = "None",
                VU_Selected_Design = System.IO.Path.Combine([Tools.PluginPath, "Images", "VUSets", "Dials", "Yellow", "vu.xml"]),

                VU_CC_Channel_PBPCCP = "1",

                VU_Selected_Scale = "None",
                VU_Selected_Scale_Int = "None",

                VU_Selected_WhileRotate = "switch",
                VU_PeakHoldTime = "2000",
                VU_PeakHold = true,

                VU_SmoothingTime = "300",
                VU_Smoothing = true,
                VU_ShowFrame = true,



                CustomLayout_Section_Show = false,

                selectedMidiInPort = Midi.MidiController.MidiInDefaultPort,
                selectedMidiOutPort = Midi.MidiController.MidiOutDefaultPort,
                Rotate_Selected_Display_Type = "knob",
                Version = PropertyVersion,
                Rotate_CCW_StepMigrated = true,
            };

            // The caller gets a new instance on every call, so changing it never alters the
            // defaults handed to other dials.
            return instance;
        }

        /// <summary>
        /// Stays null when the stored JSON has no "ver" key, so settings saved without a version
        /// can be told apart from version 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ver")]
        public int? Version { get; set; } = null;


        #region Action save
        /// <summary>
        /// Every JsonProperty name in this class is the key under which the value is stored.
        /// Renaming a key orphans values already saved under the old one, and the property then
        /// falls back to its C# default on load. Two properties sharing a key would also collide,
        /// so each key must stay unique.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ksso")]
        public bool KeepSingleSectionOpen { get; set; }

        [Newtonsoft.Json.JsonProperty("ecas")]
        public bool ShowExpandButton { get; set; }


        /// <summary>
        /// The *_Section_Show flags all default to true in CreateDefaultSettings, except
        /// CustomLayout_Section_Show, which is false, and VU_Section_Show, which is left unset.
        /// </summary>
        [CollapsableBox]
        [Newtonsoft.Json.JsonProperty("srs")]
        public bool Rotate_Section_Show { get; set; }

        [CollapsableBox]
        [Newtonsoft.Json.JsonProperty("swps")]
        public bool RotateWP_Section_Show { get; set; }

        [CollapsableBox]
        [Newtonsoft.Json.JsonProperty("sps")]
        public bool Press_Section_Show { get; set; }

        [CollapsableBox]
        [Newtonsoft.Json.JsonProperty("sss")]
        public bool Tap_Right_Section_Show { get; set; }

        [CollapsableBox]
        [Newtonsoft.Json.JsonProperty("sss_tl")]
        public bool Tap_Left_Section_Show { get; set; }

        [CollapsableBox]
        [Newtonsoft.Json.JsonProperty("s15")]
        public bool CustomLayout_Section_Show { get; set; }

        [CollapsableBox]
        [Newtonsoft.Json.JsonProperty("svus")]
        public bool VU_Section_Show { get; set; }

        [Newtonsoft.Json.JsonProperty("i9")]
        public bool ShowNewVersionMessage { get; set; }

        [Newtonsoft.Json.JsonProperty("i9h")]
        public string versionMessage { get; set; }
        #endregion


        [Newtonsoft.Json.JsonProperty("l01")]
        public bool CustomLayout_Use { get; set; }

        [Newtonsoft.Json.JsonProperty("l02")]
        public string CustomLayout_Filename { get; set; }

        [Newtonsoft.Json.JsonProperty("l03")]
        public string CustomLayout_Fullpath { get; set; }

        [Newtonsoft.Json.JsonProperty("l04")]
        public string CustomLayout_Message { get; set; }

        [Newtonsoft.Json.JsonProperty("l04s")]
        public bool CustomLayout_Message_Show { get; set; }




        /// <summary>
        /// The List&lt;DisplayMidiItem&gt; properties hold the choices offered in a picker. The
        /// matching Selected_* string holds the chosen entry, for example "CC" here and "None" for
        /// push-turn, press and taps.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ra")]
        public List<DisplayMidiItem> Rotate_Command_Type { get; set; }

        /// <summary>
        /// Turning the dial defaults to "CC", while RotateWP, Press and both taps default to
        /// "None". A new dial therefore acts on plain rotation only.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("rsa")]
        public string Rotate_Selected_Command_Type { get; set; }


        [Newtonsoft.Json.JsonProperty("shp")]
        public bool Rotate_showNRPNParameterInfo { get; set; }

        [Newtonsoft.Json.JsonProperty("shp1")]
        public bool Rotate_showHigValueParameterInfo { get; set; }





        /// <summary>
        /// Controller number, channel, min, max and step default to "0", "1", "0", "127" and "1".
        /// With these defaults, one step per detent covers the 0 to 127 range in 127 steps.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("rcn")]
        public string Rotate_CC_Number { get; set; }

        [Newtonsoft.Json.JsonProperty("rch")]
        public string Rotate_CC_Channel { get; set; }

        /// <summary>
        /// Holds a channel separate from Rotate_CC_Channel; both default to "1".
        /// </summary>
        [Newtonsoft.Json.JsonProperty("rch1")]
        public string Rotate_CC_Channel_PBPCCP { get; set; }


        [Newtonsoft.Json.JsonProperty("rcm")]
        public string Rotate_CC_Min { get; set; }

        [Newtonsoft.Json.JsonProperty("rcx")]
        public string Rotate_CC_Max { get; set; }

        [Newtonsoft.Json.JsonProperty("rcs")]
        public string Rotate_CC_Step { get; set; }




        /// <summary>
        /// Defaults to "knob" in CreateDefaultSettings, so the knob design in
        /// Rotate_Knob_Selected_Type is used rather than the fader design.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("rd")]
        public List<DisplayMidiItem> Rotate_Display_Type { get; set; }

        [Newtonsoft.Json.JsonProperty("rsd")]
        public string Rotate_Selected_Display_Type { get; set; }





        [Newtonsoft.Json.JsonProperty("rt")]
        public List<DisplayMidiItem> Rotate_Text { get; set; }

        [Newtonsoft.Json.JsonProperty("rtx1")]
        public string Rotate_Value_Color { get; set; }

        [Newtonsoft.Json.JsonProperty("rst")]
        public string Rotate_Selected_Text { get; set; }





        /// <summary>
        /// Defaults to the empty string, not null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("rn1")]
        public string Rotate_TitleText { get; set; }

        [Newtonsoft.Json.JsonProperty("rnx1")]
        public string Rotate_Title_Color { get; set; }

        /// <summary>
        /// Default "#00000077" carries an alpha byte after the RGB part, unlike the six-digit
        /// "#ffffff" defaults.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("rny1")]
        public string Rotate_Title_Background { get; set; }


        [Newtonsoft.Json.JsonProperty("rtp")]
        public List<DisplayMidiItem> Rotate_TitlePosition { get; set; }

        [Newtonsoft.Json.JsonProperty("srtp")]
        public string Rotate_SelectedTitlePosition { get; set; }




        [Newtonsoft.Json.JsonProperty("rtx1l")]
        public string Rotate_Value_Color_Label { get; set; }

        [Newtonsoft.Json.JsonProperty("rnx1l")]
        public string Rotate_Title_Color_Label { get; set; }

        [Newtonsoft.Json.JsonProperty("rny1l")]
        public string Rotate_Title_Background_Label { get; set; }




        /// <summary>
        /// Rotate_StepType carries [DoNotSave] while Rotate_SelectedStepType beside it does not.
        /// Only the selected value, defaulting to "Variable", has that attribute absent.
        /// </summary>
        [DoNotSave]
        [Newtonsoft.Json.JsonProperty("a19")]
        public List<DisplayMidiItem> Rotate_StepType { get; set; }

        [Newtonsoft.Json.JsonProperty("a20")]
        public string Rotate_SelectedStepType { get; set; }




        //Property inspector action
        //Actions Rotate
        [Newtonsoft.Json.JsonProperty("rcs0")]
        public bool Rotate_ShowProperties { get; set; }

        [Newtonsoft.Json.JsonProperty("rcs1")]
        public bool Rotate_ShowControlChannel { get; set; }

        [Newtonsoft.Json.JsonProperty("rnys1")]
        public bool Rotate_ShowTitle_Background { get; set; }

        [Newtonsoft.Json.JsonProperty("rnys2")]
        public bool Rotate_ShowTitle_Color { get; set; }

        [Newtonsoft.Json.JsonProperty("rnys3")]
        public bool Rotate_ShowValue_Color { get; set; }

        [Newtonsoft.Json.JsonProperty("rcs2")]
        public bool Rotate_ShowSpanStep { get; set; }

        [Newtonsoft.Json.JsonProperty("rcs3")]
        public bool Rotate_ShowCWCCW { get; set; }

        [Newtonsoft.Json.JsonProperty("rcs4")]
        public bool Rotate_ShowDisplayOptions { get; set; }


        [Newtonsoft.Json.JsonProperty("rpsk")]
        public bool Rotate_Knob_Show { get; set; }

        [Newtonsoft.Json.JsonProperty("rpsf")]
        public bool Rotate_Fader_Show { get; set; }

        [Newtonsoft.Json.JsonProperty("rms1")]
        public bool Rotate_Fader_Show_AvoidCollision { get; set; }

        [Newtonsoft.Json.JsonProperty("rms2")]
        public bool Rotate_Fader_Show_TitlePosition { get; set; }

        [Newtonsoft.Json.JsonProperty("rcs5")]
        public bool Rotate_ShowChannel { get; set; }

        /// <summary>
        /// These section flags are nullable, so null means the key was absent from the stored JSON.
        /// Code reading them must handle null as well as true and false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("sc1")]
        public bool? Layout_ShowSectionActive { get; set; }

        [Newtonsoft.Json.JsonProperty("sc2")]
        public bool? Rotate_ShowSectionActive { get; set; }

        [Newtonsoft.Json.JsonProperty("sc3")]
        public bool? RotateWP_ShowSectionActive { get; set; }

        [Newtonsoft.Json.JsonProperty("sc4")]
        public bool? Press_ShowSectionActive { get; set; }

        [Newtonsoft.Json.JsonProperty("sc5")]
        public bool? Tap_Left_ShowSectionActive { get; set; }

        [Newtonsoft.Json.JsonProperty("sc6")]
        public bool? Tap_Right_ShowSectionActive { get; set; }

        [Newtonsoft.Json.JsonProperty("sc7")]
        public bool? VU_ShowSectionActive { get; set; }




        [Newtonsoft.Json.JsonProperty("rsf")]
        public bool Rotate_ShowTranslationFile { get; set; }

        [Newtonsoft.Json.JsonProperty("rf")]
        public string Rotate_TranslationFile { get; set; }

        [Newtonsoft.Json.JsonProperty("rff")]
        public string Rotate_TranslationFileFilename { get; set; }

        [Newtonsoft.Json.JsonProperty("rfff")]
        public string Rotate_TranslationFileFullPath { get; set; }




        /// <summary>
        /// CW and CCW both default to channel "1", controller "0" and value "127". The same values
        /// are used for the push-turn (RotateWP) pairs.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("rcwc")]
        public string Rotate_CW_Control { get; set; }

        [Newtonsoft.Json.JsonProperty("rcwv")]
        public string Rotate_CW_Value { get; set; }

        [Newtonsoft.Json.JsonProperty("rcwh")]
        public string Rotate_CW_Channel { get; set; }






        [Newtonsoft.Json.JsonProperty("rccc")]
        public string Rotate_CCW_Control { get; set; }

        [Newtonsoft.Json.JsonProperty("rccv")]
        public string Rotate_CCW_Value { get; set; }

        [Newtonsoft.Json.JsonProperty("rcch")]
        public string Rotate_CCW_Channel { get; set; }

        /// <summary>
        /// True in CreateDefaultSettings, so every freshly created dial already carries this flag
        /// set. Settings loaded without the "rcsm" key get false instead.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("rcsm")]
        public bool Rotate_CCW_StepMigrated { get; set; }







        [Newtonsoft.Json.JsonProperty("rcd")]
        public List<DisplayMidiItem> Rotate_Knob_Type { get; set; }

        /// <summary>
        /// The default design is a full path built from Tools.PluginPath. It is therefore resolved
        /// when the defaults are created, and the stored value depends on where the plugin lives at
        /// that time.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("rcsd")]
        public string Rotate_Knob_Selected_Type { get; set; }

        [Newtonsoft.Json.JsonProperty("rcad")]
        public string Rotate_Knob_AddDesign_Path { get; set; }





        [Newtonsoft.Json.JsonProperty("rci")]
        public List<DisplayMidiItem> Rotate_Span { get; set; }

        /// <summary>
        /// Defaults to "Vol", with the half display on and the full display off.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("rcsi")]
        public string Rotate_Knob_Selected_Span { get; set; }

        [Newtonsoft.Json.JsonProperty("rckf")]
        public bool Rotate_Knob_Display_Full { get; set; }

        [Newtonsoft.Json.JsonProperty("rckh")]
        public bool Rotate_Knob_Display_Half { get; set; }





        [Newtonsoft.Json.JsonProperty("rcf")]
        public List<DisplayMidiItem> Rotate_Fader_Type { get; set; }

        /// <summary>
        /// Built with Path.Combine over a collection expression. The result is the same as passing
        /// the parts as separate arguments.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("rcsf")]
        public string Rotate_Fader_Selected_Type { get; set; }

        [Newtonsoft.Json.JsonProperty("rcaf")]
        public string Rotate_Fader_AddDesign_Path { get; set; }






        [Newtonsoft.Json.JsonProperty("rm1")]
        public List<DisplayMidiItem> Rotate_AvoidCollision { get; set; }

        /// <summary>
        /// Defaults to "Move".
        /// </summary>
        [Newtonsoft.Json.JsonProperty("rsm1")]
        public string Rotate_Selected_AvoidCollision { get; set; }






        //Property inspector action
        //Actions Rotate With Push
        [Newtonsoft.Json.JsonProperty("rpa")]
        public List<DisplayMidiItem> RotateWP_Command_Type { get; set; }

        /// <summary>
        /// Push-turn keeps its own full set of CC, range, step and CW/CCW fields under
        /// "rp"-prefixed keys. Changing a rotate default does not change its push-turn counterpart.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("rpsa")]
        public string RotateWP_Selected_Command_Type { get; set; }


        [Newtonsoft.Json.JsonProperty("shp_wp")]
        public bool RotateWP_showNRPNParameterInfo { get; set; }

        [Newtonsoft.Json.JsonProperty("shp_wp1")]
        public bool RotateWP_showHigValueParameterInfo { get; set; }





        [Newtonsoft.Json.JsonProperty("rpcn")]
        public string RotateWP_CC_Number { get; set; }

        [Newtonsoft.Json.JsonProperty("rpch")]
        public string RotateWP_CC_Channel { get; set; }

        [Newtonsoft.Json.JsonProperty("rpch1")]
        public string RotateWP_CC_Channel_PBPCCP { get; set; }


        [Newtonsoft.Json.JsonProperty("rpcm")]
        public string RotateWP_CC_Min { get; set; }

        [Newtonsoft.Json.JsonProperty("rpcx")]
        public string RotateWP_CC_Max { get; set; }

        [Newtonsoft.Json.JsonProperty("rpcs")]
        public string RotateWP_CC_Step { get; set; }





        [Newtonsoft.Json.JsonProperty("rpsh0")]
        public bool RotateWP_ShowProperties { get; set; }

        [Newtonsoft.Json.JsonProperty("rpsh1")]
        public bool RotateWP_ShowControlChannel { get; set; }

        [Newtonsoft.Json.JsonProperty("rpsh6")]
        public bool RotateWP_ShowChannel { get; set; }

        [Newtonsoft.Json.JsonProperty("rpsh")]
        public bool RotateWP_ShowMms { get; set; }

        [Newtonsoft.Json.JsonProperty("rpsh2")]
        public bool RotateWP_ShowStepsSolo { get; set; }

        [Newtonsoft.Json.JsonProperty("rpsh3")]
        public bool RotateWP_ShowDisplay { get; set; }





        [Newtonsoft.Json.JsonProperty("rdi")]
        public List<DisplayMidiItem> RotateWP_Display { get; set; }

        [Newtonsoft.Json.JsonProperty("rsdi")]
        public string RotateWP_Selected_Display { get; set; }




        [Newtonsoft.Json.JsonProperty("rpt")]
        public List<DisplayMidiItem> RotateWP_Text { get; set; }

        [Newtonsoft.Json.JsonProperty("rpst")]
        public string RotateWP_Selected_Text { get; set; }


        [Newtonsoft.Json.JsonProperty("rpsh4")]
        public bool RotateWP_ShowText { get; set; }

        [Newtonsoft.Json.JsonProperty("rpsh5")]
        public bool RotateWP_ShowSameWarning { get; set; }




        /// <summary>
        /// Carries [DoNotSave] like Rotate_StepType; its selected value defaults to "Variable".
        /// </summary>
        [DoNotSave]
        [Newtonsoft.Json.JsonProperty("a21")]
        public List<DisplayMidiItem> RotateWP_StepType { get; set; }

        [Newtonsoft.Json.JsonProperty("a22")]
        public string RotateWP_SelectedStepType { get; set; }




        [Newtonsoft.Json.JsonProperty("rspf")]
        public bool RotateWP_ShowTranslationFile { get; set; }

        [Newtonsoft.Json.JsonProperty("rpf")]
        public string RotateWP_TranslationFile { get; set; }

        [Newtonsoft.Json.JsonProperty("rpff")]
        public string RotateWP_TranslationFileFilename { get; set; }

        [Newtonsoft.Json.JsonProperty("rpfff")]
        public string RotateWP_TranslationFileFullPath { get; set; }





        [Newtonsoft.Json.JsonProperty("rpvc")]
        public bool RotateWP_ShowCWCCW { get; set; }

        [Newtonsoft.Json.JsonProperty("rpwc")]
        public string RotateWP_CW_Control { get; set; }

        [Newtonsoft.Json.JsonProperty("rpwv")]
        public string RotateWP_CW_Value { get; set; }

        [Newtonsoft.Json.JsonProperty("rpwh")]
        public string RotateWP_CW_Channel { get; set; }






        [Newtonsoft.Json.JsonProperty("rpcc")]
        public string RotateWP_CCW_Control { get; set; }




        [Newtonsoft.Json.JsonProperty("rpcv")]
        public string RotateWP_CCW_Value { get; set; }

        [Newtonsoft.Json.JsonProperty("rpcy")]
        public string RotateWP_CCW_Channel { get; set; }








        //Property inspector action
        //Actions Actions Press

        [Newtonsoft.Json.JsonProperty("ppa")]
        public List<DisplayMidiItem> Press_Command_Type { get; set; }

        [Newtonsoft.Json.JsonProperty("ppsa")]
        public string Press_Selected_Command_Type { get; set; }




        [Newtonsoft.Json.JsonProperty("shp_p")]
        public bool Press_showNRPNParameterInfo { get; set; }




        [Newtonsoft.Json.JsonProperty("ppcn")]
        public string Press_CC_Number { get; set; }

        [Newtonsoft.Json.JsonProperty("ppch")]
        public string Press_CC_Channel { get; set; }






        [Newtonsoft.Json.JsonProperty("ppcf")]
        public List<DisplayMidiItem> Press_buttonType { get; set; }

        /// <summary>
        /// Press and both taps default to "Toggle" with on "127", off "0" and AllAboveIsOn false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ppscf")]
        public string Press_Selected_ButtonType { get; set; }





        [Newtonsoft.Json.JsonProperty("ppcon")]
        public string Press_onValue { get; set; }

        [Newtonsoft.Json.JsonProperty("ppcof")]
        public string Press_offValue { get; set; }


        /// <summary>
        /// Stored as a plain bool, so a missing "ppcao" key loads as false, matching the default.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ppcao")]
        public bool Press_AllAboveIsOn { get; set; }




        [Newtonsoft.Json.JsonProperty("ppsh")]
        public bool Press_ShowProps { get; set; }

        [Newtonsoft.Json.JsonProperty("ppsc")]
        public bool Press_ShowControlChannel { get; set; }

        [Newtonsoft.Json.JsonProperty("ppi")]
        public bool Press_ShowStateIcon { get; set; }


        [Newtonsoft.Json.JsonProperty("ppsi")]
        public bool Press_ShowStateIconButtons { get; set; }

        [Newtonsoft.Json.JsonProperty("ppsv")]
        public bool Press_ShowValues { get; set; }

        [Newtonsoft.Json.JsonProperty("ppil")]
        public bool Press_ShowLargeIcons { get; set; }


        [Newtonsoft.Json.JsonProperty("ppin")]
        public string Press_OnIconPath { get; set; }

        [Newtonsoft.Json.JsonProperty("ppini")]
        public string Press_OnIconImage { get; set; }

        [Newtonsoft.Json.JsonProperty("ppif")]
        public string Press_OffIconPath { get; set; }

        [Newtonsoft.Json.JsonProperty("ppifi")]
        public string Press_OffIconImage { get; set; }







        //Property inspector action
        //Actions Actions TapLeft

        [Newtonsoft.Json.JsonProperty("mc_tl")]
        public List<DisplayMidiItem> Tap_Left_Command_Type { get; set; }

        [Newtonsoft.Json.JsonProperty("smc_tl")]
        public string Tap_Left_Selected_Command_Type { get; set; }




        [Newtonsoft.Json.JsonProperty("shp_tl")]
        public bool Tap_Left_showNRPNParameterInfo { get; set; }




        [Newtonsoft.Json.JsonProperty("cn_tl")]
        public string Tap_Left_CC_Number { get; set; }

        [Newtonsoft.Json.JsonProperty("ch_tl")]
        public string Tap_Left_CC_Channel { get; set; }





        [Newtonsoft.Json.JsonProperty("f_tl")]
        public List<DisplayMidiItem> Tap_Left_buttonType { get; set; }

        [Newtonsoft.Json.JsonProperty("sf_tl")]
        public string Tap_Left_Selected_ButtonType { get; set; }





        [Newtonsoft.Json.JsonProperty("on_tl")]
        public string Tap_Left_onValue { get; set; }

        [Newtonsoft.Json.JsonProperty("of_tl")]
        public string Tap_Left_offValue { get; set; }


        [Newtonsoft.Json.JsonProperty("ao_tl")]
        public bool Tap_Left_AllAboveIsOn { get; set; }




        [Newtonsoft.Json.JsonProperty("stsh_tl")]
        public bool Tap_Left_ShowProps { get; set; }

        [Newtonsoft.Json.JsonProperty("stsc_tl")]
        public bool Tap_Left_ShowControl { get; set; }

        [Newtonsoft.Json.JsonProperty("i_tl")]
        public bool Tap_Left_ShowStateIcon { get; set; }

        [Newtonsoft.Json.JsonProperty("si_tl")]
        public bool Tap_Left_ShowStateIconButtons { get; set; }

        [Newtonsoft.Json.JsonProperty("stsv_tl")]
        public bool Tap_Left_ShowValues { get; set; }


        [Newtonsoft.Json.JsonProperty("ion_tl")]
        public string Tap_Left_OnIconPath { get; set; }

        [Newtonsoft.Json.JsonProperty("ioni_tl")]
        public string Tap_Left_OnIconImage { get; set; }

        [Newtonsoft.Json.JsonProperty("iof_tl")]
        public string Tap_Left_OffIconPath { get; set; }

        [Newtonsoft.Json.JsonProperty("iofi_tl")]
        public string Tap_Left_OffIconImage { get; set; }

        /// <summary>
        /// Both taps default ShowLargeIcons to false. Press_ShowLargeIcons is not set in the
        /// defaults, so it also starts as false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("sli_tl")]
        public bool Tap_Left_ShowLargeIcons { get; set; }









        //Property inspector action
        //Actions Actions TapRight

        [Newtonsoft.Json.JsonProperty("mc_t")]
        public List<DisplayMidiItem> Tap_Right_Command_Type { get; set; }

        [Newtonsoft.Json.JsonProperty("smc_t")]
        public string Tap_Right_Selected_Command_Type { get; set; }




        [Newtonsoft.Json.JsonProperty("shp_t")]
        public bool Tap_Right_showNRPNParameterInfo { get; set; }




        [Newtonsoft.Json.JsonProperty("cn_t")]
        public string Tap_Right_CC_Number { get; set; }

        [Newtonsoft.Json.JsonProperty("ch_t")]
        public string Tap_Right_CC_Channel { get; set; }





        [Newtonsoft.Json.JsonProperty("f_t")]
        public List<DisplayMidiItem> Tap_Right_buttonType { get; set; }

        [Newtonsoft.Json.JsonProperty("sf_t")]
        public string Tap_Right_Selected_ButtonType { get; set; }





        [Newtonsoft.Json.JsonProperty("on_t")]
        public string Tap_Right_onValue { get; set; }

        [Newtonsoft.Json.JsonProperty("of_t")]
        public string Tap_Right_offValue { get; set; }


        [Newtonsoft.Json.JsonProperty("ao_t")]
        public bool Tap_Right_AllAboveIsOn { get; set; }




        [Newtonsoft.Json.JsonProperty("stsh")]
        public bool Tap_Right_ShowProps { get; set; }

        [Newtonsoft.Json.JsonProperty("stsc")]
        public bool Tap_Right_ShowControlChannel { get; set; }

        [Newtonsoft.Json.JsonProperty("i_t")]
        public bool Tap_Right_ShowStateIcon { get; set; }

        [Newtonsoft.Json.JsonProperty("si_t")]
        public bool Tap_Right_ShowStateIconButtons { get; set; }

        [Newtonsoft.Json.JsonProperty("stsv")]
        public bool Tap_Right_ShowValues { get; set; }


        [Newtonsoft.Json.JsonProperty("ion_t")]
        public string Tap_Right_OnIconPath { get; set; }

        [Newtonsoft.Json.JsonProperty("ioni_t")]
        public string Tap_Right_OnIconImage { get; set; }

        [Newtonsoft.Json.JsonProperty("iof_t")]
        public string Tap_Right_OffIconPath { get; set; }

        [Newtonsoft.Json.JsonProperty("iofi_t")]
        public string Tap_Right_OffIconImage { get; set; }

        [Newtonsoft.Json.JsonProperty("sli_t")]
        public bool Tap_Right_ShowLargeIcons { get; set; }

















        //Property inspector action
        //VU-Meter

        [Newtonsoft.Json.JsonProperty("vud")]
        public List<DisplayMidiItem> VU_Display { get; set; }

        [Newtonsoft.Json.JsonProperty("vusd")]
        public string VU_Selected_Display { get; set; }





        [Newtonsoft.Json.JsonProperty("vude")]
        public List<DisplayMidiItem> VU_Design { get; set; }

        /// <summary>
        /// The default design is a full path under Tools.PluginPath, like the knob and fader
        /// designs.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("vusde")]
        public string VU_Selected_Design { get; set; }

        [Newtonsoft.Json.JsonProperty("vusdf")]
        public string VU_Selected_Design_File { get; set; }





        [Newtonsoft.Json.JsonProperty("vua")]
        public List<DisplayMidiItem> VU_Command_Type { get; set; }

        [Newtonsoft.Json.JsonProperty("vusa")]
        public string VU_Selected_Command_Type { get; set; }



        [Newtonsoft.Json.JsonProperty("vucn")]
        public string VU_CC_Number { get; set; }

        [Newtonsoft.Json.JsonProperty("vuch")]
        public string VU_CC_Channel { get; set; }

        [Newtonsoft.Json.JsonProperty("vuch1")]
        public string VU_CC_Channel_PBPCCP { get; set; }


        [Newtonsoft.Json.JsonProperty("vucm")]
        public string VU_CC_Min { get; set; }

        [Newtonsoft.Json.JsonProperty("vucx")]
        public string VU_CC_Max { get; set; }





        [Newtonsoft.Json.JsonProperty("vush0")]
        public bool VU_ShowProperties { get; set; }

        [Newtonsoft.Json.JsonProperty("vush1")]
        public bool VU_ShowControlChannel { get; set; }

        [Newtonsoft.Json.JsonProperty("vush2")]
        public bool VU_ShowDesign { get; set; }

        [Newtonsoft.Json.JsonProperty("vush6")]
        public bool VU_ShowChannel { get; set; }




        [Newtonsoft.Json.JsonProperty("vuc")]
        public List<DisplayMidiItem> VU_Scale { get; set; }

        [Newtonsoft.Json.JsonProperty("vusc")]
        public string VU_Selected_Scale { get; set; }





        [Newtonsoft.Json.JsonProperty("vuc2")]
        public List<DisplayMidiItem> VU_Scale_Int { get; set; }

        [Newtonsoft.Json.JsonProperty("vusc2")]
        public string VU_Selected_Scale_Int { get; set; }




        [Newtonsoft.Json.JsonProperty("vum")]
        public bool VU_Smoothing { get; set; }

        /// <summary>
        /// Stored as text with default "300", alongside VU_Smoothing true. Reading code has to
        /// parse it.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("vusm")]
        public string VU_SmoothingTime { get; set; }




        [Newtonsoft.Json.JsonProperty("vur")]
        public List<DisplayMidiItem> VU_WhileRotate { get; set; }

        /// <summary>
        /// Defaults to "switch", in lower case, unlike most other option defaults, which are
        /// capitalised. Comparisons against it must match that case.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("vusr")]
        public string VU_Selected_WhileRotate { get; set; }




        [Newtonsoft.Json.JsonProperty("vuh")]
        public bool VU_PeakHold { get; set; }

        /// <summary>
        /// Default "2000", with VU_PeakHold true.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("vuht")]
        public string VU_PeakHoldTime { get; set; }


        /// <summary>
        /// Defaults to true.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("vuf")]
        public bool VU_ShowFrame { get; set; }

        [Newtonsoft.Json.JsonProperty("vush7")]
        public bool VU_ShowScale_Full { get; set; }

        [Newtonsoft.Json.JsonProperty("vush8")]
        public bool VU_ShowScale_Int { get; set; }






        [Newtonsoft.Json.JsonProperty("mi")]
        public List<DisplayMidiItem> MidiInPort { get; set; }

        [Newtonsoft.Json.JsonProperty("mo")]
        public List<DisplayMidiItem> MidiOutPort { get; set; }


        /// <summary>
        /// Defaults come from Midi.MidiController.MidiInDefaultPort and MidiOutDefaultPort at the
        /// moment CreateDefaultSettings runs. They are not re-read later for settings already
        /// created.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("smi")]
        public string selectedMidiInPort { get; set; }

        [Newtonsoft.Json.JsonProperty("smo")]
        public string selectedMidiOutPort { get; set; }




        /// <summary>
        /// Not set in the defaults, so logging starts off and LogID starts null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("el")]
        public bool enableLogging { get; set; }

        [Newtonsoft.Json.JsonProperty("id")]
        public string LogID { get; set; }
    }
}
