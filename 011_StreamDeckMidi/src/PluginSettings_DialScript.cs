using BarRaider.SdTools;
using Midi;
using Newtonsoft.Json;
using StreamDeckLogger;
using System.Collections.Generic;
using System.Numerics;
using static StreamDeck_Midi.PluginSettings_FaderScript;
#pragma warning disable 8618

namespace StreamDeck_Midi;

/// <summary>
/// Stored JSON is matched to properties by the PropertyName key, not by the C# name. Renaming a
/// property is therefore harmless, but changing or reusing a key means values saved under the old
/// key are no longer read back, and the property keeps its default instead.
/// </summary>
internal class PluginSettings_DialScript : PluginSettings_DialBase, ILogSettings
{
	internal const int PropertyVersion = 1;

	/// <summary>
	/// Returns a new instance on every call, so callers can change it without affecting other
	/// dials. Any property not named in the initializer keeps its type default: false for bool, and
	/// null for strings, lists and bool?.
	/// </summary>
	public static PluginSettings_DialScript CreateDefaultSettings()
	{
		// The ShouldILog check comes first, so the Log call only runs when logging is turned on.
		if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "Dial:PluginSettings");

		// The knob and fader design paths are built with Path.Combine from Tools.PluginPath each
		// time this runs. The defaults therefore point inside wherever the plugin is installed.
		// Min 0, Max 127 and Step 1 are stored as text, so this class does not check that they are
		// numbers or that Min is below Max.
		PluginSettings_DialScript instance = new()
		{
			Rotate_Max = "127",
			Rotate_Min = "0",
			Rotate_Step = "1",
			Rotate_Knob_Selected_Span = "Vol",
			Rotate_Knob_Display_Full = false,
			Rotate_Knob_Display_Half = true,
			Rotate_Knob_Selected_Type = System.IO.Path.Combine(Tools.PluginPath, "VPot", "Black", "Black.xml"),
			Rotate_Selected_Text = "Number",
			Rotate_Fader_Selected_Type = System.IO.Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Gradient", "Fader.xml"),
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

		return instance;
	}

	[JsonProperty(PropertyName = "i9")]
	public bool ShowNewVersionMessage { get; set; }

	[JsonProperty(PropertyName = "i9h")]
	public string versionMessage { get; set; }

	/// <summary>
	/// These four are nullable and are not set by CreateDefaultSettings, so a new instance carries
	/// null, which is distinct from an explicit false, until a value is saved.
	/// </summary>
	[JsonProperty(PropertyName = "sc1")]
	public bool? Script_ShowSectionActive { get; set; }
	
	[JsonProperty(PropertyName = "sc2")]
	public bool? Layout_ShowSectionActive { get; set; }

	[JsonProperty(PropertyName = "sc3")]
	public bool? Rotate_ShowSectionActive { get; set; }

	[JsonProperty(PropertyName = "sc4")]
	public bool? RotateWP_ShowSectionActive { get; set; }

	[JsonProperty(PropertyName = "ksso")]
	public bool KeepSingleSectionOpen { get; set; }

	[JsonProperty(PropertyName = "ecas")]
	public bool ShowExpandButton { get; set; }

	#region script

	[JsonProperty(PropertyName = "c03")]
	public string scriptText { get; set; }
	
	[JsonProperty(PropertyName = "c01")]
	public bool loadScriptFromFile { get; set; }

	[JsonProperty(PropertyName = "ss")]
	public bool showScript { get; set; }

	/// <summary>
	/// Path to Script file that we'll execute!
	/// </summary>
	[JsonProperty(PropertyName = "c06"), DoNotSave]
	public string scriptFileFilename { get; set; }
	
	/// <summary>
	/// Has its own key, c05X, separate from c05 on scriptFileFullPath below, so the two values are
	/// stored and read independently.
	/// </summary>
	[JsonProperty(PropertyName = "c05X"), DoNotSave]
	public string scriptFileFullPathField { get; set; }

	[JsonProperty(PropertyName = "c05")]
	public string scriptFileFullPath { get; set; }

	[JsonProperty(PropertyName = "c08")]
	public string scriptMessage { get; set; }

	[JsonProperty(PropertyName = "c07")]
	public bool showScriptMessage { get; set; }

	#endregion script

	/// <summary>
	/// Only Rotate_Selected_Display_Type, under key a1, gets a default ("knob"). This list stays
	/// null in a fresh instance.
	/// </summary>
	[JsonProperty(PropertyName = "a0"), DoNotSave]
	public List<DisplayMidiItem> Rotate_Display_Type { get; set; }

	[JsonProperty(PropertyName = "a1")]
	public string Rotate_Selected_Display_Type { get; set; }

	/// <summary>
	/// Min, Max and Step are strings. For example, the defaults give "0", "127" and "1", and any
	/// conversion to numbers is left to the code that reads them.
	/// </summary>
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

	[JsonProperty(PropertyName = "a11")]
	public string Rotate_Title_Background { get; set; }

	[JsonProperty(PropertyName = "a13"), DoNotSave]
	public List<DisplayMidiItem> Rotate_TitlePosition { get; set; }

	[JsonProperty(PropertyName = "a14")]
	public string Rotate_SelectedTitlePosition { get; set; }

	/// <summary>
	/// CreateDefaultSettings sets Rotate_SelectedStepType to "Variable" but leaves this flag and
	/// Rotate_FixedStep at false. Nothing in this class keeps the string and the two flags in
	/// agreement.
	/// </summary>
	[JsonProperty(PropertyName = "a18")]
	public bool Rotate_VariableStep { get; set; }

	[JsonProperty(PropertyName = "a16")]
	public bool Rotate_FixedStep { get; set; }

	[JsonProperty(PropertyName = "a17")]
	public bool Rotate_IsEndless { get; set; }

	[JsonProperty(PropertyName = "a19"), DoNotSave]
	public List<DisplayMidiItem> Rotate_StepType { get; set; }

	[JsonProperty(PropertyName = "a20")]
	public string Rotate_SelectedStepType { get; set; }

	#region Custom Layout

	[JsonProperty(PropertyName = "l01")]
	public bool CustomLayout_Use { get; set; }
	
	[JsonProperty(PropertyName = "l02"), DoNotSave]
	public string CustomLayout_Filename { get; set; }

	/// <summary>
	/// Paired with CustomLayout_FullpathField under key l03X. Like the script path, the field and
	/// the full path use separate keys.
	/// </summary>
	[JsonProperty(PropertyName = "l03")]
	public string CustomLayout_Fullpath { get; set; }

	[JsonProperty(PropertyName = "l03X"), DoNotSave]
	public string CustomLayout_FullpathField { get; set; }

	[JsonProperty(PropertyName = "l04")]
	public string CustomLayout_Message { get; set; }

	[JsonProperty(PropertyName = "l04s")]
	public bool CustomLayout_Message_Show { get; set; }

	#endregion Custom Layout

	#region show sections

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

	[CollapsableBox, JsonProperty(PropertyName = "s5")]
	public bool Main_Section_Show { get; set; }

	[CollapsableBox, JsonProperty(PropertyName = "s7")]
	public bool Secondary_Section_Show { get; set; }

	[CollapsableBox, JsonProperty(PropertyName = "s9")]
	public bool Script_Section_Show { get; set; }

	[JsonProperty(PropertyName = "s11")]
	public bool Rotate_ShowStepField { get; set; }
	
	[JsonProperty(PropertyName = "s12")]
	public bool Rotate_ShowTitleValuePositionDropdown { get; set; }

	[JsonProperty(PropertyName = "s13")]
	public bool RotateWP_ShowStepField { get; set; }

	[JsonProperty(PropertyName = "s14")]
	public bool Rotate_ShowCollisionAvoid { get; set; }

	[CollapsableBox, JsonProperty(PropertyName = "s15")]
	public bool CustomLayout_Section_Show { get; set; }

	[JsonProperty(PropertyName = "rsf")]
	public bool Rotate_ShowTranslationFile { get; set; }

	#endregion show sections

	/// <summary>
	/// None of the three translation-file values gets a default, so all are null in a fresh
	/// instance.
	/// </summary>
	[JsonProperty(PropertyName = "rf")]
	public string Rotate_TranslationFile { get; set; }

	[JsonProperty(PropertyName = "rff"), DoNotSave]
	public string Rotate_TranslationFileFilename { get; set; }

	[JsonProperty(PropertyName = "rfff")]
	public string Rotate_TranslationFileFullPath { get; set; }

	#region KNOB
	[JsonProperty(PropertyName = "v1"), DoNotSave]
	public List<DisplayMidiItem> Rotate_Knob_Type { get; set; }

	/// <summary>
	/// Defaults to the Black.xml design under the plugin's VPot folder. Rotate_Fader_Selected_Type
	/// below defaults to a Fader.xml under Images/FaderSets/Dials/Gradient.
	/// </summary>
	[JsonProperty(PropertyName = "v2")]
	public string Rotate_Knob_Selected_Type { get; set; }

	[JsonProperty(PropertyName = "v5")]
	public string Rotate_Knob_AddDesign_Path { get; set; }

	[JsonProperty(PropertyName = "v3"), DoNotSave]
	public List<DisplayMidiItem> Rotate_Span { get; set; }

	[JsonProperty(PropertyName = "v4")]
	public string Rotate_Knob_Selected_Span { get; set; }

	/// <summary>
	/// Defaults are Full false and Half true. Nothing here prevents both being set at once.
	/// </summary>
	[JsonProperty(PropertyName = "v6")]
	public bool Rotate_Knob_Display_Full { get; set; }

	[JsonProperty(PropertyName = "v7")]
	public bool Rotate_Knob_Display_Half { get; set; }
	#endregion KNOB
	#region FADER BAR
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
	#endregion FADER BAR
	#region CMD ROTATE WITH PUSH

	/// <summary>
	/// The rotate-with-push range has its own defaults, "0", "127" and "1" as text, separate from
	/// the Rotate_ values.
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

	/// <summary>
	/// Uses keys a21 and a22 from the a-series even though it sits in the rotate-with-push group. A
	/// new key must not collide with any key already used in this class.
	/// </summary>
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

	[JsonProperty(PropertyName = "rpfff")]
	public string RotateWP_TranslationFileFullPath { get; set; }
	#endregion CMD ROTATE WITH PUSH
	#region Midi PORT


	[JsonProperty(PropertyName = "mi"), DoNotSave]
	public List<DisplayMidiItem> MidiInPort { get; set; }

	[JsonProperty(PropertyName = "mo"), DoNotSave]
	public List<DisplayMidiItem> MidiOutPort { get; set; }

	/// <summary>
	/// Both port names default to MidiController.MidiInDefaultPort and MidiOutDefaultPort when
	/// CreateDefaultSettings runs, so they take whatever those hold at that moment.
	/// </summary>
	[JsonProperty(PropertyName = "smi")]
	public string selectedMidiInPort { get; set; }

	[JsonProperty(PropertyName = "smo")]
	public string selectedMidiOutPort { get; set; }
	#endregion Midi PORT

	#region logging
	[JsonProperty(PropertyName = "el")]
	public bool enableLogging { get; set; }
	#endregion logging

	#region variables
	/// <summary>
	/// A string, held apart from the three showVariableWindow_ flags below, and given no default.
	/// </summary>
	[JsonProperty(PropertyName = "svw")]
	public string showVariableWindow { get; set; }

	[JsonProperty(PropertyName = "x99"), DoNotSave]
	public List<DisplayMidiItem> variables { get; set; }

	/// <summary>
	/// Defaults show local and referenced global variables, and hide non-referenced globals.
	/// </summary>
	[JsonProperty(PropertyName = "x98")]
	public bool showVariableWindow_Local { get; set; }

	[JsonProperty(PropertyName = "x97")]
	public bool showVariableWindow_RefGlobal { get; set; }

	[JsonProperty(PropertyName = "x96")]
	public bool showVariableWindow_NonrefGlobal { get; set; }

	[JsonProperty(PropertyName = "x95")]
	public bool showVariableType { get; set; }

	/// <summary>
	/// Only sortName defaults to true. This class does not stop several sort flags from being true
	/// at once.
	/// </summary>
	[JsonProperty(PropertyName = "x94")]
	public bool sortName { get; set; }

	[JsonProperty(PropertyName = "x93")]
	public bool sortValue { get; set; }

	[JsonProperty(PropertyName = "x92")]
	public bool sortType { get; set; }

	/// <summary>
	/// Defaults are global true and local false. No code here keeps the two from both being true or
	/// both false.
	/// </summary>
	[JsonProperty(PropertyName = "x91")]
	public bool useGlobalVariableWindowSettings { get; set; }

	[JsonProperty(PropertyName = "x90")]
	public bool useLocalVariableWindowSettings { get; set; }
	#endregion variables
	#region logging command
	/// <summary>
	/// Not set by CreateDefaultSettings, so it is null until a saved value supplies it.
	/// </summary>
	[JsonProperty(PropertyName = "id")]
	public string LogID { get; set; }
	#endregion logging command
}
