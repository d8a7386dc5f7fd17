using BarRaider.SdTools;
using Midi;
using Newtonsoft.Json;
using org.matheval;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.IO;
using System.Runtime.CompilerServices;
using static StreamDeck_Midi.MidiTasks;

namespace StreamDeck_Midi
{
	/// <summary>
	/// Settings for one four-channel mixer action. Every persisted member maps to a short JSON key,
	/// so renaming a key makes settings already stored under the old key load as defaults.
	/// </summary>
	internal class PluginSettings_Multi : PluginSettings_MultiBase, ILogSettings
	{
		/// <summary>
		/// Version number of this property layout. Raise it only with code that can read both the
		/// old and the new layout.
		/// </summary>
		internal const int PropertyVersion = 1;
		/// <summary>
		/// Builds the values for a newly placed action. Stored settings that lack a key keep the
		/// property default instead, which is false, 0 or null, not these values.
		/// </summary>
		public static PluginSettings_Multi CreateDefaultSettings()
		{
			// ShouldILog is checked first so no log call is made when logging is off.
			if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Mixer:PluginSettings");
			// Numbers are kept as strings because the property inspector edits them as text.
			// Channel defaults to "1" and the MIDI ranges to 0..127. Only channel 1 turns with CC
			// by default; channels 2 to 4 start with "None".
			PluginSettings_Multi instance = new PluginSettings_Multi
			{
				Rotate_Selected_Command_Type1 = Rotate_ControlDestination.CC.ToString(),
				Rotate_CC_Channel1 = "1",
				Rotate_CC_Max1 = "127",
				Rotate_CC_Min1 = "0",
				Rotate_CC_Number1 = "0",
				Rotate_CC_Step1 = "1",
				Rotate_Selected_AvoidCollision1 = Rotate_Avoid_Collision.Move.ToString(),
				Rotate_Title_Color1 = "#FFFFFF",
				Rotate_Title_Background1 = "#00000000",
				Rotate_Value_Color1 = "#FFFFFF",
				Rotate_Value_Background1 = "#00000000",
				Rotate_Fader_Selected_Type1 = Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Blue", "Fader.xml"),
				Rotate_Selected_Text1 = Rotate_DisplaySetting.None.ToString(),
				Rotate_Selected_Frame1 = Rotate_DisplaySetting.F.ToString(),
				Rotate_Frame_Color1 = "#FF2D2DFF",
				Rotate_Knob_Selected_Span1 = VPot_Spans.Vol.ToString(),
				Rotate_Knob_Selected_Type1 = Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
				Rotate_Selected_Display_Type1 = Rotate_DisplayRotationType.fader.ToString(),
				Rotate_SelectedStepType1 = RotateButtonComand_Stepwise.Variable.ToString(),
				Rotate_CW_Channel1 = "1",
				Rotate_CW_Value1 = "0",
				Rotate_CW_Control1 = "0",
				Rotate_CCW_Channel1 = "1",
				Rotate_CCW_Value1 = "0",
				Rotate_CCW_Control1 = "0",
				Rotate_Section_Show = true,
				RotateWP_Selected_Command_Type1 = RotateWP_ControlDestination.None.ToString(),
				RotateWP_CC_Channel1 = "1",
				RotateWP_CC_Max1 = "127",
				RotateWP_CC_Min1 = "0",
				RotateWP_CC_Number1 = "0",
				RotateWP_CC_Step11 = "1",
				RotateWP_Selected_Text1 = WP_Rotate_DisplaySetting.None.ToString(),
				RotateWP_CW_Channel1 = "1",
				RotateWP_CW_Value1 = "0",
				RotateWP_CW_Control1 = "0",
				RotateWP_CCW_Channel1 = "1",
				RotateWP_CCW_Value1 = "0",
				RotateWP_CCW_Control1 = "0",
				RotateWP_Section_Show = true,
				RotateWP_Selected_Graphics1 = RotateWP_DisplaySetting.None.ToString(),
				Press_Selected_ButtonType1 = Press_ButtonType.Toggle.ToString(),
				Press_AllAboveIsOn1 = false,
				Press_onValue1 = "127",
				Press_offValue1 = "0",
				Press_Selected_Command_Type1 = Press_ControlDestination.None.ToString(),
				Press_CC_Channel1 = "1",
				Press_CC_Number1 = "0",
				Press_Section_Show = true,
				Tap_Selected_ButtonType1 = Tap_ButtonType.Toggle.ToString(),
				Tap_AllAboveIsOn1 = false,
				Tap_onValue1 = "127",
				Tap_offValue1 = "0",
				Tap_Selected_Command_Type1 = Tap_ControlDestination.None.ToString(),
				Tap_CC_Channel1 = "1",
				Tap_CC_Number1 = "0",
				Tap_Section_Show = true,
				Rotate_Selected_Command_Type2 = "None",
				Rotate_CC_Channel2 = "1",
				Rotate_CC_Max2 = "127",
				Rotate_CC_Min2 = "0",
				Rotate_CC_Number2 = "0",
				Rotate_CC_Step2 = "1",
				Rotate_Selected_AvoidCollision2 = Rotate_Avoid_Collision.Move.ToString(),
				Rotate_Title_Color2 = "#FFFFFF",
				Rotate_Title_Background2 = "#00000000",
				Rotate_Value_Color2 = "#FFFFFF",
				Rotate_Value_Background2 = "#00000000",
				Rotate_Fader_Selected_Type2 = Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Blue", "Fader.xml"),
				Rotate_Selected_Text2 = Rotate_DisplaySetting.None.ToString(),
				Rotate_Selected_Frame2 = Rotate_DisplaySetting.F.ToString(),
				Rotate_Frame_Color2 = "#FF2D2DFF",
				Rotate_Knob_Selected_Span2 = VPot_Spans.Vol.ToString(),
				Rotate_Knob_Selected_Type2 = Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
				Rotate_Selected_Display_Type2 = Rotate_DisplayRotationType.fader.ToString(),
				Rotate_SelectedStepType2 = RotateButtonComand_Stepwise.Variable.ToString(),
				Rotate_CW_Channel2 = "1",
				Rotate_CW_Value2 = "0",
				Rotate_CW_Control2 = "0",
				Rotate_CCW_Channel2 = "1",
				Rotate_CCW_Value2 = "0",
				Rotate_CCW_Control2 = "0",
				RotateWP_Selected_Command_Type2 = RotateWP_ControlDestination.None.ToString(),
				RotateWP_CC_Channel2 = "1",
				RotateWP_CC_Max2 = "127",
				RotateWP_CC_Min2 = "0",
				RotateWP_CC_Number2 = "0",
				RotateWP_CC_Step12 = "1",
				RotateWP_Selected_Text2 = WP_Rotate_DisplaySetting.None.ToString(),
				RotateWP_CW_Channel2 = "1",
				RotateWP_CW_Value2 = "0",
				RotateWP_CW_Control2 = "0",
				RotateWP_CCW_Channel2 = "1",
				RotateWP_CCW_Value2 = "0",
				RotateWP_CCW_Control2 = "0",
				RotateWP_Selected_Graphics2 = RotateWP_DisplaySetting.None.ToString(),
				Press_Selected_ButtonType2 = Press_ButtonType.Toggle.ToString(),
				Press_AllAboveIsOn2 = false,
				Press_onValue2 = "127",
				Press_offValue2 = "0",
				Press_Selected_Command_Type2 = Press_ControlDestination.None.ToString(),
				Press_CC_Channel2 = "1",
				Press_CC_Number2 = "0",
				Tap_Selected_ButtonType2 = Tap_ButtonType.Toggle.ToString(),
				Tap_AllAboveIsOn2 = false,
				Tap_onValue2 = "127",
				Tap_offValue2 = "0",
				Tap_Selected_Command_Type2 = Tap_ControlDestination.None.ToString(),
				Tap_CC_Channel2 = "1",
				Tap_CC_Number2 = "0",
				Rotate_Selected_Command_Type3 = "None",
				Rotate_CC_Channel3 = "1",
				Rotate_CC_Max3 = "127",
				Rotate_CC_Min3 = "0",
				Rotate_CC_Number3 = "0",
				Rotate_CC_Step3 = "1",
				Rotate_Selected_AvoidCollision3 = Rotate_Avoid_Collision.Move.ToString(),
				Rotate_Title_Color3 = "#FFFFFF",
				Rotate_Title_Background3 = "#00000000",
				Rotate_Value_Color3 = "#FFFFFF",
				Rotate_Value_Background3 = "#00000000",
				Rotate_Fader_Selected_Type3 = Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Blue", "Fader.xml"),
				Rotate_Selected_Text3 = Rotate_DisplaySetting.None.ToString(),
				Rotate_Selected_Frame3 = Rotate_DisplaySetting.F.ToString(),
				Rotate_Frame_Color3 = "#FF2D2DFF",
				Rotate_Knob_Selected_Span3 = VPot_Spans.Vol.ToString(),
				Rotate_Knob_Selected_Type3 = Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
				Rotate_Selected_Display_Type3 = Rotate_DisplayRotationType.fader.ToString(),
				Rotate_SelectedStepType3 = RotateButtonComand_Stepwise.Variable.ToString(),
				Rotate_CW_Channel3 = "1",
				Rotate_CW_Value3 = "0",
				Rotate_CW_Control3 = "0",
				Rotate_CCW_Channel3 = "1",
				Rotate_CCW_Value3 = "0",
				Rotate_CCW_Control3 = "0",
				RotateWP_Selected_Command_Type3 = RotateWP_ControlDestination.None.ToString(),
				RotateWP_CC_Channel3 = "1",
				RotateWP_CC_Max3 = "127",
				RotateWP_CC_Min3 = "0",
				RotateWP_CC_Number3 = "0",
				RotateWP_CC_Step13 = "1",
				RotateWP_Selected_Text3 = WP_Rotate_DisplaySetting.None.ToString(),
				RotateWP_CW_Channel3 = "1",
				RotateWP_CW_Value3 = "0",
				RotateWP_CW_Control3 = "0",
				RotateWP_CCW_Channel3 = "1",
				RotateWP_CCW_Value3 = "0",
				RotateWP_CCW_Control3 = "0",
				RotateWP_Selected_Graphics3 = RotateWP_DisplaySetting.None.ToString(),
				Press_Selected_ButtonType3 = Press_ButtonType.Toggle.ToString(),
				Press_AllAboveIsOn3 = false,
				Press_onValue3 = "127",
				Press_offValue3 = "0",
				Press_Selected_Command_Type3 = Press_ControlDestination.None.ToString(),
				Press_CC_Channel3 = "1",
				Press_CC_Number3 = "0",
				Tap_Selected_ButtonType3 = Tap_ButtonType.Toggle.ToString(),
				Tap_AllAboveIsOn3 = false,
				Tap_onValue3 = "127",
				Tap_offValue3 = "0",
				Tap_Selected_Command_Type3 = Tap_ControlDestination.None.ToString(),
				Tap_CC_Channel3 = "1",
				Tap_CC_Number3 = "0",
				Rotate_Selected_Command_Type4 = "None",
				Rotate_CC_Channel4 = "1",
				Rotate_CC_Max4 = "127",
				Rotate_CC_Min4 = "0",
				Rotate_CC_Number4 = "0",
				Rotate_CC_Step4 = "1",
				Rotate_Selected_AvoidCollision4 = Rotate_Avoid_Collision.Move.ToString(),
				Rotate_Title_Color4 = "#FFFFFF",
				Rotate_Title_Background4 = "#00000000",
				Rotate_Value_Color4 = "#FFFFFF",
				Rotate_Value_Background4 = "#00000000",
				Rotate_Fader_Selected_Type4 = Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Blue", "Fader.xml"),
				Rotate_Selected_Text4 = Rotate_DisplaySetting.None.ToString(),
				Rotate_Selected_Frame4 = Rotate_DisplaySetting.F.ToString(),
				Rotate_Frame_Color4 = "#FF2D2DFF",
				Rotate_Knob_Selected_Span4 = VPot_Spans.Vol.ToString(),
				Rotate_Knob_Selected_Type4 = Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
				Rotate_Selected_Display_Type4 = Rotate_DisplayRotationType.fader.ToString(),
				Rotate_SelectedStepType4 = RotateButtonComand_Stepwise.Variable.ToString(),
				Rotate_CW_Channel4 = "1",
				Rotate_CW_Value4 = "0",
				Rotate_CW_Control4 = "0",
				Rotate_CCW_Channel4 = "1",
				Rotate_CCW_Value4 = "0",
				Rotate_CCW_Control4 = "0",
				RotateWP_Selected_Command_Type4 = RotateWP_ControlDestination.None.ToString(),
				RotateWP_CC_Channel4 = "1",
				RotateWP_CC_Max4 = "127",
				RotateWP_CC_Min4 = "0",
				RotateWP_CC_Number4 = "0",
				RotateWP_CC_Step14 = "1",
				RotateWP_Selected_Text4 = WP_Rotate_DisplaySetting.None.ToString(),
				RotateWP_CW_Channel4 = "1",
				RotateWP_CW_Value4 = "0",
				RotateWP_CW_Control4 = "0",
				RotateWP_CCW_Channel4 = "1",
				RotateWP_CCW_Value4 = "0",
				RotateWP_CCW_Control4 = "0",
				RotateWP_Selected_Graphics4 = RotateWP_DisplaySetting.None.ToString(),
				Press_Selected_ButtonType4 = Press_ButtonType.Toggle.ToString(),
				Press_AllAboveIsOn4 = false,
				Press_onValue4 = "127",
				Press_offValue4 = "0",
				Press_Selected_Command_Type4 = Press_ControlDestination.None.ToString(),
				Press_CC_Channel4 = "1",
				Press_CC_Number4 = "0",
				Tap_Selected_ButtonType4 = Tap_ButtonType.Toggle.ToString(),
				Tap_AllAboveIsOn4 = false,
				Tap_onValue4 = "127",
				Tap_offValue4 = "0",
				Tap_Selected_Command_Type4 = Tap_ControlDestination.None.ToString(),
				Tap_CC_Channel4 = "1",
				Tap_CC_Number4 = "0",
				selectedMidiInPort = MidiController.MidiInDefaultPort,
				selectedMidiOutPort = MidiController.MidiOutDefaultPort,
				selectedFader = 1,
				Display4PotJagged = true,
				Display4PotStraight = false,
				NonSelectedItemsOpacity = 100,
				ItemSelectionTime = "700",
				selectedItemSelection = ActiveButtonsWhileWaiting.No.ToString(),
				IconsV2Used = true,
				Rotate_CCW_StepMigrated = true,
			};
			// The instance has no Stored choice lists. The DoNotSave lists are filled elsewhere
			// before they are shown.
			return instance;
		}

		/// <summary>
		/// New instances are set to true, while stored settings without this key read as false.
		/// Code that branches on it can therefore tell new settings from older stored ones.
		/// </summary>
		[JsonProperty(PropertyName = "iv2")]
		public bool IconsV2Used { get; set; }

		/// <summary>
		/// Key "ksso". Unlike the section flags below, it is not set in the defaults, so it starts
		/// false.
		/// </summary>
		[JsonProperty(PropertyName = "ksso")]
		public bool KeepSingleSectionOpen { get; set; }
		/// <summary>
		/// The property name differs from the key "ecas". Search for the key, not the name, when
		/// tracing it through the property inspector.
		/// </summary>
		[JsonProperty(PropertyName = "ecas")]
		public bool ShowExpandButton { get; set; }

		/// <summary>
		/// The four Section_Show flags are shared by all channels and carry no channel digit. The
		/// defaults set all four to true so every section starts open.
		/// </summary>
		[CollapsableBox()]
		[JsonProperty(PropertyName = "srs")]
		public bool Rotate_Section_Show { get; set; }
		/// <summary>
		/// Shared across channels like Rotate_Section_Show.
		/// </summary>
		[CollapsableBox()]
		[JsonProperty(PropertyName = "swps")]
		public bool RotateWP_Section_Show { get; set; }
		/// <summary>
		/// Shared across channels like Rotate_Section_Show.
		/// </summary>
		[CollapsableBox()]
		[JsonProperty(PropertyName = "sps")]
		public bool Press_Section_Show { get; set; }
		/// <summary>
		/// Shared across channels like Rotate_Section_Show.
		/// </summary>
		[CollapsableBox()]
		[JsonProperty(PropertyName = "sss")]
		public bool Tap_Section_Show { get; set; }

		/// <summary>
		/// Key "i9" is never set in the defaults, so it starts false.
		/// </summary>
		[JsonProperty(PropertyName = "i9")]
		public bool ShowNewVersionMessage { get; set; }
		/// <summary>
		/// Text shown together with ShowNewVersionMessage. Null until something sets it.
		/// </summary>
		[JsonProperty(PropertyName = "i9h")]
		public string versionMessage { get; set; }

		/* === Rotate 1 === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "ra1")]
		public List<DisplayMidiItem> Rotate_Command_Type1 { get; set; }

		/// <summary>
		/// Holds the chosen entry of Rotate_Command_Type1 as an enum name. Channel 1 defaults to
		/// Rotate_ControlDestination.CC. Channels 2 to 4 use the literal "None", which must keep
		/// matching an enum name.
		/// </summary>
		[JsonProperty(PropertyName = "rsa1")]
		public string Rotate_Selected_Command_Type1 { get; set; }

		/// <summary>
		/// Every channel-specific key ends in the channel digit (1 to 4). Copying a block to
		/// another channel means changing both the property name and the key.
		/// </summary>
		[JsonProperty(PropertyName = "shp1")]
		public bool Rotate_showNRPNParameterInfo1 { get; set; }
		[JsonProperty(PropertyName = "rcn1")]
		public string Rotate_CC_Number1 { get; set; }
		[JsonProperty(PropertyName = "rch1")]
		public string Rotate_CC_Channel1 { get; set; }
		/// <summary>
		/// Min and Max are strings defaulting to "0" and "127". Nothing here checks that Min is not
		/// above Max.
		/// </summary>
		[JsonProperty(PropertyName = "rcm1")]
		public string Rotate_CC_Min1 { get; set; }
		[JsonProperty(PropertyName = "rcx1")]
		public string Rotate_CC_Max1 { get; set; }
		/// <summary>
		/// Defaults to "1". It is read together with Rotate_SelectedStepType1, which defaults to
		/// Variable.
		/// </summary>
		[JsonProperty(PropertyName = "rcs1")]
		public string Rotate_CC_Step1 { get; set; }

		/// <summary>
		/// The lists keyed "a19_n" and "a21_n" break the letter-prefix naming. Keep their keys as
		/// they are.
		/// </summary>
		[DoNotSave()]
		[JsonProperty(PropertyName = "a19_1")]
		public List<DisplayMidiItem> Rotate_StepType1 { get; set; }
		[JsonProperty(PropertyName = "a20_1")]
		public string Rotate_SelectedStepType1 { get; set; }

		/// <summary>
		/// The lists marked DoNotSave hold choices for the property inspector. The matching
		/// Selected string holds what was picked.
		/// </summary>
		[DoNotSave()]
		[JsonProperty(PropertyName = "rd1")]
		public List<DisplayMidiItem> Rotate_Display_Type1 { get; set; }
		/// <summary>
		/// Defaults to the fader entry. That matches the default Rotate_Fader_Selected_Type1 design
		/// path.
		/// </summary>
		[JsonProperty(PropertyName = "rsd1")]
		public string Rotate_Selected_Display_Type1 { get; set; }
		[JsonProperty(PropertyName = "rpsk1")]
		public bool Rotate_Knob_Show1 { get; set; }
		[JsonProperty(PropertyName = "rpsf1")]
		public bool Rotate_Fader_Show1 { get; set; }

		/// <summary>
		/// Visibility flags like this are not in the defaults, so they start false.
		/// </summary>
		[JsonProperty(PropertyName = "rcsm1")]
		public bool Rotate_ShowControlChannel1 { get; set; }
		[JsonProperty(PropertyName = "rcsc1")]
		public bool Rotate_ShowCWCCW1 { get; set; }

		/// <summary>
		/// The CW and CCW sets each hold their own control, value and channel. All default to
		/// channel "1" with control and value "0".
		/// </summary>
		[JsonProperty(PropertyName = "rcwc1")]
		public string Rotate_CW_Control1 { get; set; }
		[JsonProperty(PropertyName = "rcwv1")]
		public string Rotate_CW_Value1 { get; set; }
		[JsonProperty(PropertyName = "rcwh1")]
		public string Rotate_CW_Channel1 { get; set; }
		[JsonProperty(PropertyName = "rccc1")]
		public string Rotate_CCW_Control1 { get; set; }
		[JsonProperty(PropertyName = "rccv1")]
		public string Rotate_CCW_Value1 { get; set; }
		[JsonProperty(PropertyName = "rcch1")]
		public string Rotate_CCW_Channel1 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rcd1")]
		public List<DisplayMidiItem> Rotate_Knob_Type1 { get; set; }
		/// <summary>
		/// Defaults to an absolute path under Tools.PluginPath. Settings saved before the plugin
		/// folder moved keep pointing at the old location.
		/// </summary>
		[JsonProperty(PropertyName = "rcsd1")]
		public string Rotate_Knob_Selected_Type1 { get; set; }
		/// <summary>
		/// Not set in the defaults, so it is null until a design is added.
		/// </summary>
		[JsonProperty(PropertyName = "rcad1")]
		public string Rotate_Knob_AddDesign_Path1 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rci1")]
		public List<DisplayMidiItem> Rotate_Span1 { get; set; }
		/// <summary>
		/// Holds a VPot_Spans name and defaults to Vol.
		/// </summary>
		[JsonProperty(PropertyName = "rcsi1")]
		public string Rotate_Knob_Selected_Span1 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rcf1")]
		public List<DisplayMidiItem> Rotate_Fader_Type1 { get; set; }
		/// <summary>
		/// Absolute path under Tools.PluginPath, like Rotate_Knob_Selected_Type1.
		/// </summary>
		[JsonProperty(PropertyName = "rcsf1")]
		public string Rotate_Fader_Selected_Type1 { get; set; }
		[JsonProperty(PropertyName = "rcaf1")]
		public string Rotate_Fader_AddDesign_Path1 { get; set; }

		[JsonProperty(PropertyName = "rpsp1")]
		public bool Rotate_ShowProps1 { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "rt1")]
		public List<DisplayMidiItem> Rotate_Text1 { get; set; }
		/// <summary>
		/// Defaults to Rotate_DisplaySetting.None.
		/// </summary>
		[JsonProperty(PropertyName = "rst1")]
		public string Rotate_Selected_Text1 { get; set; }
		/// <summary>
		/// Colours are kept as hex strings. The text defaults to "#FFFFFF" on the background
		/// "#00000000".
		/// </summary>
		[JsonProperty(PropertyName = "rtx1")]
		public string Rotate_Value_Color1 { get; set; }
		[JsonProperty(PropertyName = "rty1")]
		public string Rotate_Value_Background1 { get; set; }
		/// <summary>
		/// Not set in the defaults, so it is null until edited.
		/// </summary>
		[JsonProperty(PropertyName = "rn1")]
		public string Rotate_TitleText1 { get; set; }
		[JsonProperty(PropertyName = "rnx1")]
		public string Rotate_Title_Color1 { get; set; }
		[JsonProperty(PropertyName = "rny1")]
		public string Rotate_Title_Background1 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rm1")]
		public List<DisplayMidiItem> Rotate_AvoidCollision1 { get; set; }
		/// <summary>
		/// Defaults to Rotate_Avoid_Collision.Move.
		/// </summary>
		[JsonProperty(PropertyName = "rsm1")]
		public string Rotate_Selected_AvoidCollision1 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rf1")]
		public List<DisplayMidiItem> Rotate_Frame1 { get; set; }  // Framestyle
		[JsonProperty(PropertyName = "rfs1")]
		public string Rotate_Selected_Frame1 { get; set; }
		/// <summary>
		/// Key "rc_n" differs from "rcn", which is the CC number. The two are easy to confuse.
		/// </summary>
		[JsonProperty(PropertyName = "rc_1")]
		public string Rotate_Frame_Color1 { get; set; }

		/* Translations */
		[JsonProperty(PropertyName = "rsf1")]
		public bool Rotate_ShowTranslationFile1 { get; set; }
		/// <summary>
		/// Only the file name marked DoNotSave is skipped. TranslationFile and the full path are
		/// both kept.
		/// </summary>
		[JsonProperty(PropertyName = "re1")]
		public string Rotate_TranslationFile1 { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "rff1")]
		public string Rotate_TranslationFileFilename1 { get; set; }
		/// <summary>
		/// Persisted as a full path, so moving the file breaks the link.
		/// </summary>
		[JsonProperty(PropertyName = "rfff1")]
		public string Rotate_TranslationFileFullPath1 { get; set; }

		/* === RotateWP === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "rpa1")]
		public List<DisplayMidiItem> RotateWP_Command_Type1 { get; set; }
		/// <summary>
		/// Defaults to RotateWP_ControlDestination.None on every channel, so this part sends
		/// nothing until chosen.
		/// </summary>
		[JsonProperty(PropertyName = "rpsa1")]
		public string RotateWP_Selected_Command_Type1 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rpg1")]
		public List<DisplayMidiItem> RotateWP_Graphics1 { get; set; }
		/// <summary>
		/// Defaults to RotateWP_DisplaySetting.None. RotateWP_Selected_Text1 uses the separate
		/// WP_Rotate_DisplaySetting enum instead.
		/// </summary>
		[JsonProperty(PropertyName = "rpgs1")]
		public string RotateWP_Selected_Graphics1 { get; set; }

		[JsonProperty(PropertyName = "shp_wp1")]
		public bool RotateWP_showNRPNParameterInfo1 { get; set; }
		[JsonProperty(PropertyName = "rpcn1")]
		public string RotateWP_CC_Number1 { get; set; }
		[JsonProperty(PropertyName = "rpch1")]
		public string RotateWP_CC_Channel1 { get; set; }
		[JsonProperty(PropertyName = "rpcm1")]
		public string RotateWP_CC_Min1 { get; set; }
		[JsonProperty(PropertyName = "rpcx1")]
		public string RotateWP_CC_Max1 { get; set; }
		/// <summary>
		/// The name and key carry an extra "1" before the channel digit: Step11/"rpcs11" for
		/// channel 1, up to Step14/"rpcs14". The final digit is the channel.
		/// </summary>
		[JsonProperty(PropertyName = "rpcs11")]
		public string RotateWP_CC_Step11 { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "a21_1")]
		public List<DisplayMidiItem> RotateWP_StepType1 { get; set; }
		/// <summary>
		/// Not set in the defaults, unlike Rotate_SelectedStepType1, so it starts null.
		/// </summary>
		[JsonProperty(PropertyName = "a22_1")]
		public string RotateWP_SelectedStepType1 { get; set; }

		[JsonProperty(PropertyName = "rpsh1")]
		public bool RotateWP_ShowProps1 { get; set; }
		/// <summary>
		/// Key "rpsh2n" shares its prefix with "rpshn", which belongs to RotateWP_ShowProps. The
		/// final digit is still the channel.
		/// </summary>
		[JsonProperty(PropertyName = "rpsh21")]
		public bool RotateWP_ShowStepsSolo1 { get; set; }
		/// <summary>
		/// Channel 1 declares this flag inside its RotateWP block. Channels 2 to 4 declare it
		/// inside their Rotate blocks. The key "rpsmn" is the same pattern in both places.
		/// </summary>
		[JsonProperty(PropertyName = "rpsm1")]
		public bool RotateWP_ShowCtrlMMS1 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rpt1")]
		public List<DisplayMidiItem> RotateWP_Text1 { get; set; }
		[JsonProperty(PropertyName = "rpst1")]
		public string RotateWP_Selected_Text1 { get; set; }

		/// <summary>
		/// The "j" keys number the sections: j0 and j1 for RotateWP, j2 and j3 for Press. The
		/// suffix after the underscore is the channel.
		/// </summary>
		[JsonProperty(PropertyName = "j0_1")]
		public bool RotateWP_ShowSection1 { get; set; }
		[JsonProperty(PropertyName = "j1_1")]
		public bool RotateWP_ShowOverridden1 { get; set; }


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
		/// The CCW channel key ends in "y" ("rpcy") because "rpcc" is already taken by the CCW
		/// control.
		/// </summary>
		[JsonProperty(PropertyName = "rpcy1")]
		public string RotateWP_CCW_Channel1 { get; set; }

		/* Translations */
		[JsonProperty(PropertyName = "rwsf1")]
		public bool RotateWP_ShowTranslationFile1 { get; set; }
		[JsonProperty(PropertyName = "rwf1")]
		public string RotateWP_TranslationFile1 { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "rwff1")]
		public string RotateWP_TranslationFileFilename1 { get; set; }
		/// <summary>
		/// Persisted full path, as with Rotate_TranslationFileFullPath1.
		/// </summary>
		[JsonProperty(PropertyName = "rwfff1")]
		public string RotateWP_TranslationFileFullPath1 { get; set; }

		/* === Press1 === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "ppa1")]
		public List<DisplayMidiItem> Press_Command_Type1 { get; set; }
		/// <summary>
		/// Defaults to Press_ControlDestination.None, so pressing sends nothing until a destination
		/// is chosen.
		/// </summary>
		[JsonProperty(PropertyName = "ppsa1")]
		public string Press_Selected_Command_Type1 { get; set; }

		[JsonProperty(PropertyName = "shp_p1")]
		public bool Press_showNRPNParameterInfo1 { get; set; }
		[JsonProperty(PropertyName = "ppcn1")]
		public string Press_CC_Number1 { get; set; }
		[JsonProperty(PropertyName = "ppch1")]
		public string Press_CC_Channel1 { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "ppcf1")]
		public List<DisplayMidiItem> Press_ButtonType1 { get; set; }
		/// <summary>
		/// Defaults to Toggle, which alternates between Press_onValue1 "127" and Press_offValue1
		/// "0".
		/// </summary>
		[JsonProperty(PropertyName = "ppscf1")]
		public string Press_Selected_ButtonType1 { get; set; }
		[JsonProperty(PropertyName = "ppcon1")]
		public string Press_onValue1 { get; set; }
		[JsonProperty(PropertyName = "ppcof1")]
		public string Press_offValue1 { get; set; }

		/// <summary>
		/// Defaults to false. The name suggests any value above the off value counts as on, but
		/// that behaviour is not shown here.
		/// </summary>
		[JsonProperty(PropertyName = "ppcao1")]
		public bool Press_AllAboveIsOn1 { get; set; }

		[JsonProperty(PropertyName = "ppsh1")]
		public bool Press_ShowProps1 { get; set; }
		[JsonProperty(PropertyName = "ppsv1")]
		public bool Press_ShowCtrlNoteOptions1 { get; set; }

		[JsonProperty(PropertyName = "i_p1")]
		public bool Press_ShowStateIcon1 { get; set; }
		[JsonProperty(PropertyName = "si_p1")]
		public bool Press_ShowStateIconButtons1 { get; set; }

		/// <summary>
		/// Each state has both a path and an image string, with a Use flag that defaults to false.
		/// The Tap blocks have no path keys, only images.
		/// </summary>
		[JsonProperty(PropertyName = "ion_p1")]
		public string Press_OnIconPath1 { get; set; }
		[JsonProperty(PropertyName = "ioni_p1")]
		public string Press_OnIconImage1 { get; set; }
		[JsonProperty(PropertyName = "ionu_p1")]
		public bool Press_UseOnIcon1 { get; set; }
		[JsonProperty(PropertyName = "iof_p1")]
		public string Press_OffIconPath1 { get; set; }
		[JsonProperty(PropertyName = "iofi_p1")]
		public string Press_OffIconImage1 { get; set; }
		[JsonProperty(PropertyName = "iofu_p1")]
		public bool Press_UseOffIcon1 { get; set; }

		[JsonProperty(PropertyName = "j2_1")]
		public bool Press_ShowSection1 { get; set; }
		[JsonProperty(PropertyName = "j3_1")]
		public bool Press_ShowOverridden1 { get; set; }

		/* === Tap1 === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "mc_t1")]
		public List<DisplayMidiItem> Tap_Command_Type1 { get; set; }
		/// <summary>
		/// The Tap keys use a "_t" suffix before the channel digit, where the Press keys use a "pp"
		/// prefix.
		/// </summary>
		[JsonProperty(PropertyName = "smc_t1")]
		public string Tap_Selected_Command_Type1 { get; set; }

		[JsonProperty(PropertyName = "shp_t1")]
		public bool Tap_showNRPNParameterInfo1 { get; set; }
		[JsonProperty(PropertyName = "cn_t1")]
		public string Tap_CC_Number1 { get; set; }
		[JsonProperty(PropertyName = "ch_t1")]
		public string Tap_CC_Channel1 { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "f_t1")]
		public List<DisplayMidiItem> Tap_buttonType1 { get; set; }
		/// <summary>
		/// Defaults to Toggle with on "127" and off "0", the same as Press.
		/// </summary>
		[JsonProperty(PropertyName = "sf_t1")]
		public string Tap_Selected_ButtonType1 { get; set; }
		[JsonProperty(PropertyName = "on_t1")]
		public string Tap_onValue1 { get; set; }
		[JsonProperty(PropertyName = "of_t1")]
		public string Tap_offValue1 { get; set; }
		[JsonProperty(PropertyName = "ao_t1")]
		public bool Tap_AllAboveIsOn1 { get; set; }

		[JsonProperty(PropertyName = "stsh1")]
		public bool Tap_ShowProps1 { get; set; }
		[JsonProperty(PropertyName = "i_t1")]
		public bool Tap_ShowStateIcon1 { get; set; }
		[JsonProperty(PropertyName = "si_t1")]
		public bool Tap_ShowStateIconButtons1 { get; set; }
		[JsonProperty(PropertyName = "stsv1")]
		public bool Tap_ShowCtrlNoteOptions1 { get; set; }

		[JsonProperty(PropertyName = "ioni_t1")]
		public string Tap_OnIconImage1 { get; set; }
		[JsonProperty(PropertyName = "ionu_t1")]
		public bool Tap_UseOnIcon1 { get; set; }
		[JsonProperty(PropertyName = "iofi_t1")]
		public string Tap_OffIconImage1 { get; set; }
		[JsonProperty(PropertyName = "iofu_t1")]
		public bool Tap_UseOffIcon1 { get; set; }

		/* === Rotate2 === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "ra2")]
		public List<DisplayMidiItem> Rotate_Command_Type2 { get; set; }

		/// <summary>
		/// "None" is a literal here, while channel 1 uses the enum. It must stay spelled like the
		/// enum entry.
		/// </summary>
		[JsonProperty(PropertyName = "rsa2")]
		public string Rotate_Selected_Command_Type2 { get; set; }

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

		[DoNotSave()]
		[JsonProperty(PropertyName = "a19_2")]
		public List<DisplayMidiItem> Rotate_StepType2 { get; set; }
		[JsonProperty(PropertyName = "a20_2")]
		public string Rotate_SelectedStepType2 { get; set; }

		[DoNotSave()]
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
		/// Belongs to RotateWP even though it sits in the Rotate block. Key "rpsm2" follows the
		/// channel-1 pattern.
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

		[DoNotSave()]
		[JsonProperty(PropertyName = "rcd2")]
		public List<DisplayMidiItem> Rotate_Knob_Type2 { get; set; }
		[JsonProperty(PropertyName = "rcsd2")]
		public string Rotate_Knob_Selected_Type2 { get; set; }
		[JsonProperty(PropertyName = "rcad2")]
		public string Rotate_Knob_AddDesign_Path2 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rci2")]
		public List<DisplayMidiItem> Rotate_Span2 { get; set; }
		[JsonProperty(PropertyName = "rcsi2")]
		public string Rotate_Knob_Selected_Span2 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rcf2")]
		public List<DisplayMidiItem> Rotate_Fader_Type2 { get; set; }
		[JsonProperty(PropertyName = "rcsf2")]
		public string Rotate_Fader_Selected_Type2 { get; set; }
		[JsonProperty(PropertyName = "rcaf2")]
		public string Rotate_Fader_AddDesign_Path2 { get; set; }

		[JsonProperty(PropertyName = "rpsp2")]
		public bool Rotate_ShowProps2 { get; set; }

		[DoNotSave()]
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

		[DoNotSave()]
		[JsonProperty(PropertyName = "rm2")]
		public List<DisplayMidiItem> Rotate_AvoidCollision2 { get; set; }
		[JsonProperty(PropertyName = "rsm2")]
		public string Rotate_Selected_AvoidCollision2 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rf2")]
		public List<DisplayMidiItem> Rotate_Frame2 { get; set; }  // Framestyle
		[JsonProperty(PropertyName = "rfs2")]
		public string Rotate_Selected_Frame2 { get; set; }
		[JsonProperty(PropertyName = "rc_2")]
		public string Rotate_Frame_Color2 { get; set; }

		/* Translations */
		[JsonProperty(PropertyName = "rsf2")]
		public bool Rotate_ShowTranslationFile2 { get; set; }
		[JsonProperty(PropertyName = "re2")]
		public string Rotate_TranslationFile2 { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "rff2")]
		public string Rotate_TranslationFileFilename2 { get; set; }
		[JsonProperty(PropertyName = "rfff2")]
		public string Rotate_TranslationFileFullPath2 { get; set; }

		/* === RotateWP === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "rpa2")]
		public List<DisplayMidiItem> RotateWP_Command_Type2 { get; set; }
		[JsonProperty(PropertyName = "rpsa2")]
		public string RotateWP_Selected_Command_Type2 { get; set; }

		[DoNotSave()]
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
		/// The extra "1" in the name and key is not the channel. The channel is the final digit, so
		/// this is channel 2.
		/// </summary>
		[JsonProperty(PropertyName = "rpcs12")]
		public string RotateWP_CC_Step12 { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "a21_2")]
		public List<DisplayMidiItem> RotateWP_StepType2 { get; set; }
		[JsonProperty(PropertyName = "a22_2")]
		public string RotateWP_SelectedStepType2 { get; set; }

		[JsonProperty(PropertyName = "rpsh2")]
		public bool RotateWP_ShowProps2 { get; set; }
		[JsonProperty(PropertyName = "rpsh22")]
		public bool RotateWP_ShowStepsSolo2 { get; set; }

		[DoNotSave()]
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
		[JsonProperty(PropertyName = "rpcy2")]
		public string RotateWP_CCW_Channel2 { get; set; }

		/* Translations */
		[JsonProperty(PropertyName = "rwsf2")]
		public bool RotateWP_ShowTranslationFile2 { get; set; }
		[JsonProperty(PropertyName = "rwf2")]
		public string RotateWP_TranslationFile2 { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "rwff2")]
		public string RotateWP_TranslationFileFilename2 { get; set; }
		[JsonProperty(PropertyName = "rwfff2")]
		public string RotateWP_TranslationFileFullPath2 { get; set; }

		/* === Press2 === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "ppa2")]
		public List<DisplayMidiItem> Press_Command_Type2 { get; set; }
		[JsonProperty(PropertyName = "ppsa2")]
		public string Press_Selected_Command_Type2 { get; set; }

		[JsonProperty(PropertyName = "shp_p2")]
		public bool Press_showNRPNParameterInfo2 { get; set; }
		[JsonProperty(PropertyName = "ppcn2")]
		public string Press_CC_Number2 { get; set; }
		[JsonProperty(PropertyName = "ppch2")]
		public string Press_CC_Channel2 { get; set; }
		[DoNotSave()]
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

		[JsonProperty(PropertyName = "j2_2")]
		public bool Press_ShowSection2 { get; set; }
		[JsonProperty(PropertyName = "j3_2")]
		public bool Press_ShowOverridden2 { get; set; }

		/* === Tap2 === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "mc_t2")]
		public List<DisplayMidiItem> Tap_Command_Type2 { get; set; }
		[JsonProperty(PropertyName = "smc_t2")]
		public string Tap_Selected_Command_Type2 { get; set; }

		[JsonProperty(PropertyName = "shp_t2")]
		public bool Tap_showNRPNParameterInfo2 { get; set; }
		[JsonProperty(PropertyName = "cn_t2")]
		public string Tap_CC_Number2 { get; set; }
		[JsonProperty(PropertyName = "ch_t2")]
		public string Tap_CC_Channel2 { get; set; }
		[DoNotSave()]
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
		[JsonProperty(PropertyName = "iofu_t2")]
		public bool Tap_UseOffIcon2 { get; set; }

		/* === Rotate3 === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "ra3")]
		public List<DisplayMidiItem> Rotate_Command_Type3 { get; set; }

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

		[DoNotSave()]
		[JsonProperty(PropertyName = "a19_3")]
		public List<DisplayMidiItem> Rotate_StepType3 { get; set; }
		[JsonProperty(PropertyName = "a20_3")]
		public string Rotate_SelectedStepType3 { get; set; }

		[DoNotSave()]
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
		/// Belongs to RotateWP. See RotateWP_ShowCtrlMMS2.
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

		[DoNotSave()]
		[JsonProperty(PropertyName = "rcd3")]
		public List<DisplayMidiItem> Rotate_Knob_Type3 { get; set; }
		[JsonProperty(PropertyName = "rcsd3")]
		public string Rotate_Knob_Selected_Type3 { get; set; }
		[JsonProperty(PropertyName = "rcad3")]
		public string Rotate_Knob_AddDesign_Path3 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rci3")]
		public List<DisplayMidiItem> Rotate_Span3 { get; set; }
		[JsonProperty(PropertyName = "rcsi3")]
		public string Rotate_Knob_Selected_Span3 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rcf3")]
		public List<DisplayMidiItem> Rotate_Fader_Type3 { get; set; }
		[JsonProperty(PropertyName = "rcsf3")]
		public string Rotate_Fader_Selected_Type3 { get; set; }
		[JsonProperty(PropertyName = "rcaf3")]
		public string Rotate_Fader_AddDesign_Path3 { get; set; }

		[JsonProperty(PropertyName = "rpsp3")]
		public bool Rotate_ShowProps3 { get; set; }

		[DoNotSave()]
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

		[DoNotSave()]
		[JsonProperty(PropertyName = "rm3")]
		public List<DisplayMidiItem> Rotate_AvoidCollision3 { get; set; }
		[JsonProperty(PropertyName = "rsm3")]
		public string Rotate_Selected_AvoidCollision3 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rf3")]
		public List<DisplayMidiItem> Rotate_Frame3 { get; set; }  // Framestyle
		[JsonProperty(PropertyName = "rfs3")]
		public string Rotate_Selected_Frame3 { get; set; }
		[JsonProperty(PropertyName = "rc_3")]
		public string Rotate_Frame_Color3 { get; set; }

		/* Translations */
		[JsonProperty(PropertyName = "rsf3")]
		public bool Rotate_ShowTranslationFile3 { get; set; }
		[JsonProperty(PropertyName = "re3")]
		public string Rotate_TranslationFile3 { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "rff3")]
		public string Rotate_TranslationFileFilename3 { get; set; }
		[JsonProperty(PropertyName = "rfff3")]
		public string Rotate_TranslationFileFullPath3 { get; set; }

		/* === RotateWP === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "rpa3")]
		public List<DisplayMidiItem> RotateWP_Command_Type3 { get; set; }
		[JsonProperty(PropertyName = "rpsa3")]
		public string RotateWP_Selected_Command_Type3 { get; set; }

		[DoNotSave()]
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
		/// The channel is the final digit "3".
		/// </summary>
		[JsonProperty(PropertyName = "rpcs13")]
		public string RotateWP_CC_Step13 { get; set; }
		/// <summary>
		/// Declared before the step list on this channel, unlike channels 1 and 2. Declaration
		/// order does not change the keys.
		/// </summary>
		[JsonProperty(PropertyName = "rpsh3")]
		public bool RotateWP_ShowProps3 { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "a21_3")]
		public List<DisplayMidiItem> RotateWP_StepType3 { get; set; }
		[JsonProperty(PropertyName = "a22_3")]
		public string RotateWP_SelectedStepType3 { get; set; }

		[JsonProperty(PropertyName = "rpsh23")]
		public bool RotateWP_ShowStepsSolo3 { get; set; }
		[DoNotSave()]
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
		[JsonProperty(PropertyName = "rpcy3")]
		public string RotateWP_CCW_Channel3 { get; set; }

		/* Translations */
		[JsonProperty(PropertyName = "rwsf3")]
		public bool RotateWP_ShowTranslationFile3 { get; set; }
		[JsonProperty(PropertyName = "rwf3")]
		public string RotateWP_TranslationFile3 { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "rwff3")]
		public string RotateWP_TranslationFileFilename3 { get; set; }
		[JsonProperty(PropertyName = "rwfff3")]
		public string RotateWP_TranslationFileFullPath3 { get; set; }

		/* === Press3 === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "ppa3")]
		public List<DisplayMidiItem> Press_Command_Type3 { get; set; }
		[JsonProperty(PropertyName = "ppsa3")]
		public string Press_Selected_Command_Type3 { get; set; }


		[JsonProperty(PropertyName = "shp_p3")]
		public bool Press_showNRPNParameterInfo3 { get; set; }
		[JsonProperty(PropertyName = "ppcn3")]
		public string Press_CC_Number3 { get; set; }
		[JsonProperty(PropertyName = "ppch3")]
		public string Press_CC_Channel3 { get; set; }
		[DoNotSave()]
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

		/* === Tap3 === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "mc_t3")]
		public List<DisplayMidiItem> Tap_Command_Type3 { get; set; }
		[JsonProperty(PropertyName = "smc_t3")]
		public string Tap_Selected_Command_Type3 { get; set; }

		[JsonProperty(PropertyName = "shp_t3")]
		public bool Tap_showNRPNParameterInfo3 { get; set; }
		[JsonProperty(PropertyName = "cn_t3")]
		public string Tap_CC_Number3 { get; set; }
		[JsonProperty(PropertyName = "ch_t3")]
		public string Tap_CC_Channel3 { get; set; }
		[DoNotSave()]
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

		/* === Rotate4 === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "ra4")]
		public List<DisplayMidiItem> Rotate_Command_Type4 { get; set; }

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

		[DoNotSave()]
		[JsonProperty(PropertyName = "a19_4")]
		public List<DisplayMidiItem> Rotate_StepType4 { get; set; }
		[JsonProperty(PropertyName = "a20_4")]
		public string Rotate_SelectedStepType4 { get; set; }

		[DoNotSave()]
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
		/// Belongs to RotateWP. See RotateWP_ShowCtrlMMS2.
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

		[DoNotSave()]
		[JsonProperty(PropertyName = "rcd4")]
		public List<DisplayMidiItem> Rotate_Knob_Type4 { get; set; }
		[JsonProperty(PropertyName = "rcsd4")]
		public string Rotate_Knob_Selected_Type4 { get; set; }
		[JsonProperty(PropertyName = "rcad4")]
		public string Rotate_Knob_AddDesign_Path4 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rci4")]
		public List<DisplayMidiItem> Rotate_Span4 { get; set; }
		[JsonProperty(PropertyName = "rcsi4")]
		public string Rotate_Knob_Selected_Span4 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rcf4")]
		public List<DisplayMidiItem> Rotate_Fader_Type4 { get; set; }
		[JsonProperty(PropertyName = "rcsf4")]
		public string Rotate_Fader_Selected_Type4 { get; set; }
		[JsonProperty(PropertyName = "rcaf4")]
		public string Rotate_Fader_AddDesign_Path4 { get; set; }

		[JsonProperty(PropertyName = "rpsp4")]
		public bool Rotate_ShowProps4 { get; set; }

		[DoNotSave()]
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

		[DoNotSave()]
		[JsonProperty(PropertyName = "rm4")]
		public List<DisplayMidiItem> Rotate_AvoidCollision4 { get; set; }
		[JsonProperty(PropertyName = "rsm4")]
		public string Rotate_Selected_AvoidCollision4 { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "rf4")]
		public List<DisplayMidiItem> Rotate_Frame4 { get; set; }  // Framestyle
		[JsonProperty(PropertyName = "rfs4")]
		public string Rotate_Selected_Frame4 { get; set; }
		[JsonProperty(PropertyName = "rc_4")]
		public string Rotate_Frame_Color4 { get; set; }

		/* Translations */
		[JsonProperty(PropertyName = "rsf4")]
		public bool Rotate_ShowTranslationFile4 { get; set; }
		[JsonProperty(PropertyName = "re4")]
		public string Rotate_TranslationFile4 { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "rff4")]
		public string Rotate_TranslationFileFilename4 { get; set; }
		[JsonProperty(PropertyName = "rfff4")]
		public string Rotate_TranslationFileFullPath4 { get; set; }

		/* === RotateWP === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "rpa4")]
		public List<DisplayMidiItem> RotateWP_Command_Type4 { get; set; }
		[JsonProperty(PropertyName = "rpsa4")]
		public string RotateWP_Selected_Command_Type4 { get; set; }

		[DoNotSave()]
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
		/// The channel is the final digit "4".
		/// </summary>
		[JsonProperty(PropertyName = "rpcs14")]
		public string RotateWP_CC_Step14 { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "a21_4")]
		public List<DisplayMidiItem> RotateWP_StepType4 { get; set; }
		[JsonProperty(PropertyName = "a22_4")]
		public string RotateWP_SelectedStepType4 { get; set; }

		[JsonProperty(PropertyName = "rpsh4")]
		public bool RotateWP_ShowProps4 { get; set; }
		[JsonProperty(PropertyName = "rpsh24")]
		public bool RotateWP_ShowStepsSolo4 { get; set; }
		[DoNotSave()]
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
		[JsonProperty(PropertyName = "rpcy4")]
		public string RotateWP_CCW_Channel4 { get; set; }

		/* Translations */
		[JsonProperty(PropertyName = "rwsf4")]
		public bool RotateWP_ShowTranslationFile4 { get; set; }
		[JsonProperty(PropertyName = "rwf4")]
		public string RotateWP_TranslationFile4 { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "rwff4")]
		public string RotateWP_TranslationFileFilename4 { get; set; }
		[JsonProperty(PropertyName = "rwfff4")]
		public string RotateWP_TranslationFileFullPath4 { get; set; }

		/* === Press4 === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "ppa4")]
		public List<DisplayMidiItem> Press_Command_Type4 { get; set; }
		[JsonProperty(PropertyName = "ppsa4")]
		public string Press_Selected_Command_Type4 { get; set; }


		[JsonProperty(PropertyName = "shp_p4")]
		public bool Press_showNRPNParameterInfo4 { get; set; }
		[JsonProperty(PropertyName = "ppcn4")]
		public string Press_CC_Number4 { get; set; }
		[JsonProperty(PropertyName = "ppch4")]
		public string Press_CC_Channel4 { get; set; }
		[DoNotSave()]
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

		/* === Tap4 === */
		[DoNotSave()]
		[JsonProperty(PropertyName = "mc_t4")]
		public List<DisplayMidiItem> Tap_Command_Type4 { get; set; }
		[JsonProperty(PropertyName = "smc_t4")]
		public string Tap_Selected_Command_Type4 { get; set; }

		[JsonProperty(PropertyName = "shp_t4")]
		public bool Tap_showNRPNParameterInfo4 { get; set; }
		[JsonProperty(PropertyName = "cn_t4")]
		public string Tap_CC_Number4 { get; set; }
		[JsonProperty(PropertyName = "ch_t4")]
		public string Tap_CC_Channel4 { get; set; }
		[DoNotSave()]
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
		[JsonProperty(PropertyName = "iofu_t4")]
		public bool Tap_UseOffIcon4 { get; set; }

		/// <summary>
		/// The port lists are rebuilt at runtime and marked DoNotSave. The chosen port names are
		/// kept in selectedMidiInPort and selectedMidiOutPort.
		/// </summary>
		[DoNotSave()]
		[JsonProperty(PropertyName = "mi")]
		public List<DisplayMidiItem> MidiInPort { get; set; }
		[DoNotSave()]
		[JsonProperty(PropertyName = "mo")]
		public List<DisplayMidiItem> MidiOutPort { get; set; }
		/// <summary>
		/// Defaults to MidiController.MidiInDefaultPort as it is at the moment the defaults are
		/// built. Stored names are not revalidated here.
		/// </summary>
		[JsonProperty(PropertyName = "smi")]
		public string selectedMidiInPort { get; set; }
		[JsonProperty(PropertyName = "smo")]
		public string selectedMidiOutPort { get; set; }
		/// <summary>
		/// Not set in the defaults, so logging starts off.
		/// </summary>
		[JsonProperty(PropertyName = "el")]
		public bool enableLogging { get; set; }
		/// <summary>
		/// Holds the channel number 1 to 4 that is currently selected, not an index from 0. It
		/// defaults to 1.
		/// </summary>
		[JsonProperty(PropertyName = "sfa")]
		public int selectedFader { get; set; }

		/// <summary>
		/// The defaults turn Jagged on and Straight off. The two flags are independent booleans, so
		/// nothing here stops both being set.
		/// </summary>
		[JsonProperty(PropertyName = "dos")]
		public bool Display4PotStraight { get; set; }
		[JsonProperty(PropertyName = "doj")]
		public bool Display4PotJagged { get; set; }
		/// <summary>
		/// An integer that defaults to 100. The shown code sets no range for it.
		/// </summary>
		[JsonProperty(PropertyName = "op")]
		public int NonSelectedItemsOpacity { get; set; }
		/// <summary>
		/// A string that defaults to "700". Whatever reads it has to parse it and cope with text
		/// that is not a number.
		/// </summary>
		[JsonProperty(PropertyName = "i19")]
		public string ItemSelectionTime { get; set; }

		[JsonProperty(PropertyName = "i22")]
		public bool showItemSelectionTime { get; set; }
		[JsonProperty(PropertyName = "i23")]
		public bool showItemSelectionPressComment { get; set; }

		[DoNotSave()]
		[JsonProperty(PropertyName = "i20")]
		public List<DisplayMidiItem> ItemSelection { get; set; }
		/// <summary>
		/// Defaults to ActiveButtonsWhileWaiting.No.
		/// </summary>
		[JsonProperty(PropertyName = "si20")]
		public string selectedItemSelection { get; set; }

		/// <summary>
		/// Key "id". Not set in the defaults, so it starts null. It is part of ILogSettings
		/// together with enableLogging.
		/// </summary>
		[JsonProperty(PropertyName = "id")]
		public string LogID { get; set; }

		/// <summary>
		/// New instances are marked as already migrated. Stored settings without the key "rcsm"
		/// read as false, which lets those older settings be told apart from new ones.
		/// </summary>
		[JsonProperty(PropertyName = "rcsm")]
		public bool Rotate_CCW_StepMigrated { get; set; }

		/// <summary>
		/// A public parameterless constructor, so the JSON serializer can create an instance before
		/// filling it. It sets nothing, which is why CreateDefaultSettings exists.
		/// </summary>
		public PluginSettings_Multi() { }
	}
}
