using Newtonsoft.Json;
using static StreamDeck_Midi.Tools;

namespace StreamDeck_Midi;

/// <summary>
/// One key's settings, serialized with Newtonsoft.Json under short property names. The JSON names
/// are the stored keys, so renaming one orphans values saved under the old name. Members marked
/// DoNotSave are display-only lists and labels, and they are never filled by CreateDefaultSettings.
/// </summary>
internal class PluginSettings_GenericMidi : Actions.ContentSaver.SettingsHandler, ILogSettings
{
    /// <summary>
    /// Builds the configuration for a newly placed key. Members it leaves out keep their C#
    /// defaults: false for bools, 0 for ints and null for strings. Some of those are Channel,
    /// Channel2, OffCtrl-related dropdowns, SynchMessage and the script file fields.
    /// </summary>
    internal static PluginSettings_GenericMidi CreateDefaultSettings()
    {
        // Initializers run in the order written, and several properties here share storage. That
        // makes the last write win. For example, OnValue, OnValue2 and OnValue3 all end up as
        // "127", and Control ends up as "0" because OnCtrl forwards to it.
        var instance = new PluginSettings_GenericMidi
        {
            Control = "0",
            SelectedMidiCommand = "CC",
            OnCtrl = "0",
            OffCtrl = "0",
            OnValue = "127",
            OnValue2 = "127",
            OnValue3 = "127",
            OffValue = "0",
            OffValue2 = "0",
            OffValue3 = "0",
            MinHoldTime = "0",
            TranslationFilePath = string.Empty,
            EndBehaviorStop = true,
            EndBehaviorLoop = false,
            EndBehaviorBounce = false,
            CycleFilePath = string.Empty,
            SelectedMidiInPort = Midi.MidiController.MidiInDefaultPort,
            SelectedMidiOutPort = Midi.MidiController.MidiOutDefaultPort,
            FaderSpeed = 50,
            VPotSpeed = 50,
            SelectedVpotDirection = "Auto",
            currentVpotDirectionIsCW = true,
            SelectedVPotDesign = Path.Combine(PluginPath, "VPot", "Black", "Black.xml"),
            SelectedActiveSpan = "Vol",
            CycleManualSwitchTime = "700",
            SelectedCycleManualSwitch = "Never",
            SelectedButtonType = "Push",
            ScrubWheelSendSpeedSlow = "700",
            ScrubWheelSendSpeedFast = "10",
            FaderMinValue = "0",
            FaderMaxValue = "127",
            VPotMinValue = "0",
            VPotMaxValue = "127",
            FaderOrientationAuto = true,
            FaderDirectionUp = false,
            FaderDirectionDown = false,
            FaderDirectionAuto = true,
            SelectedFaderDesign = Path.Combine(PluginPath, "Images", "FaderSets", "Buttons", "Blue", "Fader.xml"),
            SelectedMiddleC = "C3",
            SelectedScrubWheelRepititionStart = "Now",
            ScrubWheelSingleStepTime = "700",
            SelectedActionWhenReceived = "0",
            ShowState1IconWhilePressed = true,
            Control_VU = "0",
            Channel_VU = "1",
            SelectedMiddleC_VU = "C3",
            SelectedCommand_VU = "CC",
            Control_SE = "0",
            Channel_SE = "1",
            SelectedMiddleC_SE = "C3",
            SelectedCommand_SE = "CC",
            OffValue_SE = "0",
            OnValue_SE = "127",
            Handle_Shadow = true,
            SelectedVUScale = "None",
            SelectedVUScaleScript = "None",
            ButtonRole_Single = true,
            ValuePosition1 = true,
            IconSize = 40,
            IconPositionPadX = -67,
            IconPositionPadY = 67,
            SelectedMidiChannel = "0",
            SelectedMidiControl = "0",
            SelectedMidiChannel_VU = "0",
            SelectedMidiControl_VU = "0",
            SelectedMidiChannel_SE = "0",
            SelectedMidiControl_SE = "0",
            SelectedActionWhenReceived_SE = "0",
            OnValue2_SE = "127",
            OffValue2_SE = "0",
            Title = string.Empty,
            BankSelectCoarse = string.Empty,
            BankSelectFine = string.Empty,
            VPotSpeedVariable = string.Empty,
            SelectedValueDisplay = "None",
            SelectedLatchGroup = "Default group",
            LatchGroupField = string.Empty,
            scriptText = string.Empty,
            FaderSpeedVariable = string.Empty,
            showVariableWindow_Local = true,
            showVariableType = true,
            showVariableWindow_RefGlobal = true,
            sortName = true,
            useGlobalVariableWindowSettings = true,
            LatchResetLastPressedTime = "700",
            scriptLanguageMidiScript = true,
            ScriptTag = string.Empty,
        };

        // A new instance is returned on every call, so callers may change it without affecting
        // other keys.
        return instance;
    }

    [JsonProperty("s01")]
    public bool ShowNewVersionMessage { get; set; }

    [JsonProperty("vm")]
    public string versionMessage { get; set; }

    [JsonProperty("sf")]
    public bool ShowFader { get; set; }
    [JsonProperty("sv")]
    public bool ShowVPot { get; set; }
    [JsonProperty("sp")]
    public bool ShowPush { get; set; }
    [JsonProperty("st")]
    public bool ShowToggle { get; set; }
    [JsonProperty("sh")]
    public bool ShowHold { get; set; }
    [JsonProperty("sl")]
    public bool ShowLatch { get; set; }
    [JsonProperty("sc")]
    public bool ShowCycle { get; set; }
    [JsonProperty("ss")]
    public bool ShowScrubWheel { get; set; }
    [JsonProperty("sr")]
    public bool ShowScript { get; set; }
    [JsonProperty("sb")]
    public bool ShowButton { get; set; }
    [JsonProperty("stf")]
    public bool ShowTranslationfile { get; set; }
    [JsonProperty("snrpn")]
    public bool ShowNRPN { get; set; }
    [JsonProperty("spc")]
    public bool ShowPC { get; set; }
    [JsonProperty("scp")]
    public bool ShowCP { get; set; }
    [JsonProperty("scc")]
    public bool ShowCC { get; set; }
    [JsonProperty("spb")]
    public bool ShowPB { get; set; }
    [JsonProperty("snote")]
    public bool ShowNote { get; set; }

    [JsonProperty("s04")]
    public bool ShowMultiWarning { get; set; }

    [JsonProperty("s06")]
    public bool ShowNRPNValueRangeInfo { get; set; }
    [JsonProperty("s05")]
    public bool ShowValuesOnSeparateRow { get; set; }
    [JsonProperty("s07")]
    public bool ShowTwoRowValues { get; set; }

    [JsonProperty("s08")]
    public bool ShowTwoRowValueFields { get; set; }
    [JsonProperty("s09")]
    public bool ShowControlRow { get; set; }
    [JsonProperty("s10")]
    public bool ShowActionWhenReceived { get; set; }
    [JsonProperty("s11")]
    public bool ShowSplitControlsCheckbox { get; set; }
    [JsonProperty("s12")]
    public bool ShowSingleNoteTooltip { get; set; }
    [JsonProperty("s13")]
    public bool ShowSplitNoteOnTooltip { get; set; }
    [JsonProperty("s14")]
    public bool ShowSplitNoteOffTooltip { get; set; }
    [JsonProperty("s15")]
    public bool ShowTitleField { get; set; }
    [JsonProperty("s16")]
    public bool ShowDropdown_VU { get; set; }
    [JsonProperty("s17")]
    public bool ShowNote_SE { get; set; }
    [JsonProperty("s18")]
    public bool ShowField_VU { get; set; }
    [JsonProperty("s19")]
    public bool ShowControl_SE { get; set; }
    [JsonProperty("s21")]
    public bool ShowDirectionSwitchTime { get; set; }
    [JsonProperty("s22")]
    public bool ScriptDesignActionsPresent { get; set; }
    [JsonProperty("s23")]
    public bool ShowScriptProperties { get; set; }
    [JsonProperty("s24")]
    public bool ShowVPotBothWaysProperties { get; set; }
    [JsonProperty("s25")]
    public bool ShowValuesOnControlRow { get; set; }
    [JsonProperty("s26")]
    public bool ShowVMiddleC_VU { get; set; }
    [JsonProperty("s29")]
    public bool ShowVMiddleC_SE { get; set; }
    [JsonProperty("s30")]
    public bool ShowControlRow_SE { get; set; }
    [JsonProperty("s31")]
    public bool ShowValuesOnControlRow_SE { get; set; }
    [JsonProperty("s32")]
    public bool ShowValuesOnSeparateRow_SE { get; set; }
    [JsonProperty("s34")]
    public bool ShowControlRowDropdown_SE { get; set; }
    [JsonProperty("s35")]
    public bool ShowControlRowField_SE { get; set; }
    [JsonProperty("s36")]
    public bool ShowTwoRowValues_SE { get; set; }
    [JsonProperty("il")]
    public bool IsLinked { get; set; }

    /// <summary>
    /// Rebuilt for display and not stored. The same holds for every List&lt;DisplayMidiItem&gt;
    /// member below, which only feeds a dropdown or list whose chosen value lives in a separate
    /// Selected… property.
    /// </summary>
    [DoNotSave]
    [JsonProperty("x99")]
    public List<DisplayMidiItem> variables { get; set; }

    [JsonProperty("x98")]
    public bool showVariableWindow_Local { get; set; } /* Show Local variables */

    [JsonProperty("x97")]
    public bool showVariableWindow_RefGlobal { get; set; } /* Show Global variables */

    [JsonProperty("x96")]
    public bool showVariableWindow_NonrefGlobal { get; set; }

    [JsonProperty("x95")]
    public bool showVariableType { get; set; } /* Show type of variable */

    [JsonProperty("x94")]
    public bool sortName { get; set; } /* Show variables sorted on name */

    [JsonProperty("x93")]
    public bool sortValue { get; set; } /* Show variables sorted on value*/

    [JsonProperty("x92")]
    public bool sortType { get; set; }  /* Show variables sorted on type */

    [JsonProperty("x91")]
    public bool useGlobalVariableWindowSettings { get; set; }
    [JsonProperty("x90")]
    public bool useLocalVariableWindowSettings { get; set; }
    [JsonProperty("svu")]
    public bool ShowVUSection { get; set; }
    [JsonProperty("sco")]
    public bool ShowColorSection { get; set; }
    [JsonProperty("sse")]
    public bool ShowSecondarySection { get; set; }
    [DoNotSave]
    [JsonProperty("g03")]
    public List<DisplayMidiItem> MidiCommand { get; set; }
    [UpdateButtonItem]
    [JsonProperty("g04")]
    public string SelectedMidiCommand { get; set; }
    [JsonProperty("g05")]
    public string Control { get; set; }
    [JsonProperty("g06")]
    public string Channel { get; set; }
    [JsonProperty("g07")]
    public string Channel2 { get; set; }
    [DoNotSave]
    [JsonProperty("g01")]
    public List<DisplayMidiItem> ButtonType { get; set; }
    [UpdateButtonItem]
    [JsonProperty("g02")]
    public string SelectedButtonType { get; set; }
    [JsonProperty("g08")]
    public string OnValue { get; set; }
    [JsonProperty("g09")]
    public string OffValue { get; set; }
    [DoNotSave]
    [JsonProperty("g10")]
    public List<DisplayMidiItem> ActionWhenReceived { get; set; }
    [JsonProperty("g11")]
    public string SelectedActionWhenReceived { get; set; }
    /// <summary>
    /// Has no storage of its own; reads and writes OnValue. Setting OnValue2 or OnValue3 overwrites
    /// the primary on value, so these three can never differ.
    /// </summary>
    [JsonProperty("g13")]
    public string OnValue2
    {
        get => OnValue;
        set => OnValue = value;
    }
    /// <summary>
    /// Has no storage of its own; reads and writes OffValue, exactly as OffValue3 does.
    /// </summary>
    [JsonProperty("g14")]
    public string OffValue2
    {
        get => OffValue;
        set => OffValue = value;
    }
    /// <summary>
    /// Forwards to Control, so the "on" control and the single control are one value. OffCtrl below
    /// is stored separately.
    /// </summary>
    [JsonProperty("g15")]
    public string OnCtrl
    {
        get => Control;
        set => Control = value;
    }
    [UpdateButtonItem]
    [JsonProperty("g16")]
    public string OffCtrl { get; set; }
    [DoNotSave]
    [JsonProperty("g17")]
    public string OnValueLabel { get; set; }
    [DoNotSave]
    [JsonProperty("g18")]
    public string OffValueLabel { get; set; }
    [DoNotSave]
    [JsonProperty("g19")]
    public string OnValueLabel2 { get; set; }
    [DoNotSave]
    [JsonProperty("g20")]
    public string OffValueLabel2 { get; set; }
    [DoNotSave]
    [JsonProperty("g21")]
    public string OnCtrlLabel { get; set; }
    [DoNotSave]
    [JsonProperty("g22")]
    public string OnCtrlLabel2 { get; set; }
    [DoNotSave]
    [JsonProperty("g23")]
    public string OnValueVelocityLabel { get; set; }
    [DoNotSave]
    [JsonProperty("g24")]
    public string OnValueVelocityLabel2 { get; set; }
    [JsonProperty("g25")]
    public bool SplitControls { get; set; }
    [DoNotSave]
    [JsonProperty("g27")]
    public string ControlLabel { get; set; }
    [DoNotSave]
    [JsonProperty("g28")]
    public string SplitControlLabel { get; set; }
    [DoNotSave]
    [JsonProperty("g29")]
    public string SingleRowValueLabel { get; set; }
    [JsonProperty("g30")]
    public string SingleNoteTooltip { get; set; }
    [JsonProperty("g31")]
    public string SplitNoteOnTooltip { get; set; }
    [JsonProperty("g32")]
    public string SplitNoteOffTooltip { get; set; }

    [DoNotSave]
    [JsonProperty("g33")]
    public List<DisplayMidiItem> MiddleC { get; set; }
    [UpdateButtonItem]
    [JsonProperty("g34")]
    public string SelectedMiddleC { get; set; }

    /// <summary>
    /// CanBeEmpty marks values where an empty string is a valid saved state. CreateDefaultSettings
    /// sets these to string.Empty rather than leaving them null.
    /// </summary>
    [CanBeEmpty]
    [JsonProperty("g36")]
    public string Title { get; set; }

    [JsonProperty("g37")]
    public bool ValuePosition0 { get; set; }
    [JsonProperty("g38")]
    public bool ValuePosition1 { get; set; }
    [JsonProperty("g39")]
    public bool ValuePosition2 { get; set; }
    [JsonProperty("g40")]
    public string SynchMessage { get; set; }
    [JsonProperty("g41")]
    public bool SendBankSelect { get; set; }
    [CanBeEmpty]
    [JsonProperty("g42")]
    public string BankSelectCoarse { get; set; }
    [CanBeEmpty]
    [JsonProperty("g43")]
    public string BankSelectFine { get; set; }

    [DoNotSave]
    [JsonProperty("g44")]
    public List<DisplayMidiItem> MidiControl { get; set; }
    [UpdateButtonItem]
    [JsonProperty("g45")]
    public string SelectedMidiControl { get; set; }

    [DoNotSave]
    [JsonProperty("g46")]
    public List<DisplayMidiItem> MidiChannel { get; set; }
    [UpdateButtonItem]
    [JsonProperty("g47")]
    public string SelectedMidiChannel { get; set; }

    [DoNotSave]
    [JsonProperty("g48")]
    public List<DisplayMidiItem> MidiControlOn { get; set; }

    /// <summary>
    /// Forwards to SelectedMidiControl, and AliasTo names that property's key "g45". Both JSON keys
    /// therefore carry the same value, and writing either one changes both.
    /// </summary>
    [AliasTo("g45")]
    [UpdateButtonItem]
    [JsonProperty("g49")]
    public string SelectedMidiControlOn
    {
        get => SelectedMidiControl;
        set => SelectedMidiControl = value;
    }

    [DoNotSave]
    [JsonProperty("g50")]
    public List<DisplayMidiItem> MidiControlOff { get; set; }
    [UpdateButtonItem]
    [JsonProperty("g51")]
    public string SelectedMidiControlOff { get; set; }
    /// <summary>
    /// Third view of OnValue; see OnValue2.
    /// </summary>
    [JsonProperty("g52")]
    public string OnValue3
    {
        get => OnValue;
        set => OnValue = value;
    }

    /// <summary>
    /// Third view of OffValue; see OffValue2.
    /// </summary>
    [JsonProperty("g53")]
    public string OffValue3
    {
        get => OffValue;
        set => OffValue = value;
    }
    /// <summary>
    /// Percentage-style speed stored as an int, unlike the min/max values beside it, which are
    /// strings. Defaults to 50.
    /// </summary>
    [UpdateButtonItem]
    [JsonProperty("f01")]
    public int FaderSpeed { get; set; }
    /// <summary>
    /// Min/max are kept as strings, the form in which they are entered. Defaults are "0" to "127",
    /// the 7-bit MIDI data range.
    /// </summary>
    [UpdateButtonItem]
    [JsonProperty("f02")]
    public string FaderMinValue { get; set; }

    [UpdateButtonItem]
    [JsonProperty("f03")]
    public string FaderMaxValue { get; set; }

    /// <summary>
    /// FaderDirectionUp, FaderDirectionDown and FaderDirectionAuto act as one radio group. Defaults
    /// select only Auto.
    /// </summary>
    [JsonProperty("f04")]
    public bool FaderDirectionUp { get; set; }
    [JsonProperty("f05")]
    public bool FaderDirectionDown { get; set; }
    [JsonProperty("f06")]
    public bool FaderDirectionAuto { get; set; }

    [UpdateButtonItem]
    [JsonProperty("f07")]
    public bool FaderOrientationSingleHorizontal { get; set; }
    [UpdateButtonItem]
    [JsonProperty("f08")]
    public bool FaderOrientationAuto { get; set; }

    [DoNotSave]
    [JsonProperty("f09")]
    public List<DisplayMidiItem> FaderDesign { get; set; }
    [JsonProperty("f10")]
    public string SelectedFaderDesign { get; set; }
    [JsonProperty("f11")]
    public string FaderDesignPath { get; set; }
    [UpdateButtonItem]
    [JsonProperty("f12")]
    public bool Handle_Colorize { get; set; }
    [UpdateButtonItem]
    [JsonProperty("f13")]
    public bool Background_Colorize { get; set; }
    /// <summary>
    /// DelayedSave postpones storing this value after a change, which suits values edited
    /// continuously, such as colors and icon position.
    /// </summary>
    [UpdateButtonItem]
    [DelayedSave]
    [JsonProperty("f14")]
    public string Handle_Color { get; set; }
    [UpdateButtonItem]
    [DelayedSave]
    [JsonProperty("f15")]
    public string Background_Color { get; set; }
    [JsonProperty("f16")]
    public bool Padding_Colorize { get; set; }
    [UpdateButtonItem]
    [DelayedSave] [JsonProperty("f17")]
    public string Padding_Color { get; set; }
    [UpdateButtonItem] [JsonProperty("f18")]
    public bool Handle_Shadow { get; set; }
    [DelayedSave] [JsonProperty("f19")]
    public string IconPositionPad { get; set; }
    /// <summary>
    /// Offsets in pixels around the icon. Defaults are -67 and 67, with an icon size of 40.
    /// </summary>
    [DelayedSave] [JsonProperty("f20")]
    public int IconPositionPadX { get; set; }
    [DelayedSave] [JsonProperty("f21")]
    public int IconPositionPadY { get; set; }
    [DelayedSave] [JsonProperty("f22")]
    public int IconSize { get; set; }
    [DoNotSave]
    [JsonProperty("f23")]
    public string Label_FaderOrientation_Horizontal { get; set; }
    [DoNotSave]
    [JsonProperty("f24")]
    public string Label_FaderOrientation_Auto_Vertical { get; set; }
    [UpdateButtonItem]
    [CanBeEmpty] [JsonProperty("f30")]
    public string FaderSpeedVariable { get; set; }

    [DoNotSave]
    [JsonProperty("f31")]
    public List<DisplayMidiItem> MidiControlOn_SE { get; set; }

    [UpdateButtonItem]
    [JsonProperty("f32")]
    public string SelectedMidiControlOn_SE { get; set; }

    [DoNotSave]
    [JsonProperty("f33")]
    public List<DisplayMidiItem> MidiControlOff_SE { get; set; }
    [UpdateButtonItem]
    [JsonProperty("f34")]
    public string SelectedMidiControlOff_SE { get; set; }

    /// <summary>
    /// Unlike the other speed values, this one is both DelayedSave and UpdateButtonItem, so the key
    /// redraws before the value is stored.
    /// </summary>
    [UpdateButtonItem]
    [DelayedSave]
    [JsonProperty("v01")]
    public int VPotSpeed { get; set; }
    [UpdateButtonItem]
    [JsonProperty("v02")]
    public string VPotMinValue { get; set; }
    [UpdateButtonItem] [JsonProperty("v03")]
    public string VPotMaxValue { get; set; }
    [UpdateButtonItem] [JsonProperty("w01")]
    public string ScrubWheelSendSpeedSlow { get; set; }
    [UpdateButtonItem] [JsonProperty("w02")]
    public string ScrubWheelSendSpeedFast { get; set; }
    [JsonProperty("v07")]
    public string RotationDirectionSwitchTime { get; set; }
    [JsonProperty("v08")]
    public bool RotationDirectionOnKnob { get; set; }
    [JsonProperty("v09")]
    public bool RotationDirectionOnBG { get; set; }
    [DoNotSave]
    [JsonProperty("w05")]
    public List<DisplayMidiItem> ScrubWheelRepititionStart { get; set; }
    [UpdateButtonItem]
    [JsonProperty("w06")]
    public string SelectedScrubWheelRepititionStart { get; set; }
    [UpdateButtonItem]
    [JsonProperty("w07")]
    public string ScrubWheelSingleStepTime { get; set; }
    [JsonProperty("w07s")]
    public bool ShowScrubWheelSingleStepTime { get; set; }
    [DoNotSave]
    [JsonProperty("v10")]
    public List<DisplayMidiItem> VPotDesign { get; set; }
    [JsonProperty("v11")]
    public string SelectedVPotDesign { get; set; }
    [JsonProperty("v12")]
    public string VPotDesignPath { get; set; }
    [DoNotSave]
    [JsonProperty("v13")]
    public List<DisplayMidiItem> ActiveSpan { get; set; }
    [JsonProperty("v14")]
    public string SelectedActiveSpan { get; set; }
    [DoNotSave]
    [JsonProperty("v15")]
    public List<DisplayMidiItem> VpotDirection { get; set; }

    [JsonProperty("v16")]
    public string SelectedVpotDirection { get; set; }

    /// <summary>
    /// Only code inside this assembly can set it, but it still deserializes through its
    /// JsonProperty.
    /// </summary>
    [JsonProperty("v17")]
    public bool VpotWaitDoublePressTimeBeforeSend { get; internal set; }

    [JsonProperty("v18")]
    public bool VPotDontSendAfterDirectionSwitch { get; internal set; }

    [JsonProperty("v19")]
    public bool VPotAutoSwitchAtEnd { get; internal set; }
    [UpdateButtonItem]
    [DelayedSave]
    [CanBeEmpty]
    [JsonProperty("v20")]
    public string VPotSpeedVariable { get; set; }

    [JsonProperty("b01")]
    public string CycleFilePath { get; set; }

    [JsonProperty("b02")]
    public string CycleFileField { get; set; }

    [JsonProperty("b05")]
    public string MinHoldTime { get; set; }

    [DoNotSave]
    [JsonProperty("b06")]
    public List<DisplayMidiItem> ValueDisplay { get; set; }

    [JsonProperty("b12")]
    public string SelectedValueDisplay { get; set; }

    [DoNotSave]
    [JsonProperty("b07")]
    public List<DisplayMidiItem> CycleManualSwitch { get; set; }

    [JsonProperty("b08")]
    public string SelectedCycleManualSwitch { get; set; }

    [CanBeEmpty]
    [JsonProperty("b09")]
    public string CycleManualSwitchTime { get; set; }

    [JsonProperty("b10")]
    public string TranslationFilePath { get; set; }

    [JsonProperty("b11")]
    public string TranslationFileField { get; set; }

    [DoNotSave]
    [JsonProperty("b13")]
    public List<DisplayMidiItem> LatchGroup { get; set; }

    [JsonProperty("b14")]
    public string SelectedLatchGroup { get; set; }

    [CanBeEmpty]
    [JsonProperty("b15")]
    public string LatchGroupField { get; set; }

    [JsonProperty("b15a")]
    public bool LatchResetLastPressed { get; set; }

    [JsonProperty("b15b")]
    public string LatchResetLastPressedTime { get; set; }

    /// <summary>
    /// EndBehaviorStop, EndBehaviorLoop and EndBehaviorBounce form one choice. Defaults select Stop
    /// only.
    /// </summary>
    [JsonProperty("b16")]
    public bool EndBehaviorStop { get; set; }

    [JsonProperty("b17")]
    public bool EndBehaviorLoop { get; set; }

    [JsonProperty("b18")]
    public bool EndBehaviorBounce { get; set; }

    [JsonProperty("b19")]
    public bool ShowState1IconWhilePressed { get; set; }

    /// <summary>
    /// ButtonRole_Single, ButtonRole_Lower and ButtonRole_Upper form one choice. Defaults select
    /// Single only.
    /// </summary>
    [UpdateButtonItem]
    [JsonProperty("b20")]
    public bool ButtonRole_Single { get; set; }
    [UpdateButtonItem]
    [JsonProperty("b21")]
    public bool ButtonRole_Lower { get; set; }
    [UpdateButtonItem]
    [JsonProperty("b22")]
    public bool ButtonRole_Upper { get; set; }
    [DoNotSave]
    [JsonProperty("b23")]
    public List<DisplayMidiItem> VUScale { get; set; }
    [DoNotSave]
    [JsonProperty("b25")]
    public List<DisplayMidiItem> VUScaleScript { get; set; }
    [JsonProperty("b24")]
    public string SelectedVUScale { get; set; }
    /// <summary>
    /// Forwards to SelectedVUScale and is aliased to key "b24". The script and non-script VU scale
    /// selections are therefore one value; both default to "None".
    /// </summary>
    [AliasTo("b24")]
    [JsonProperty("b26")]
    public string SelectedVUScaleScript
    {
        get => SelectedVUScale;
        set => SelectedVUScale = value;
    }
    [JsonProperty("c01")]
    public bool loadScriptFromFile { get; set; }

    [CanBeEmpty]
    [JsonProperty("c03")]
    public string scriptText { get; set; }

    [JsonProperty("c05")]
    public string scriptFile { get; set; }

    [JsonProperty("c06")]
    public string scriptFileFilename { get; set; }


    /// <summary>
    /// Stored under "a2" rather than with the other c-prefixed script keys. Keep the key as it is
    /// so saved files still load.
    /// </summary>
    [JsonProperty("a2")]
    public string scriptFileFullPath { get; set; }

    [JsonProperty("c08")]
    public string scriptMessage { get; set; }

    [JsonProperty("c07")]
    public bool showScriptMessage { get; set; }
    /// <summary>
    /// scriptLanguageMidiScript and scriptLanguageJavaScript act as a pair. Defaults select
    /// MidiScript.
    /// </summary>
    [JsonProperty("sl01")]
    public bool scriptLanguageMidiScript { get; set; }
    [JsonProperty("sl02")]
    public bool scriptLanguageJavaScript { get; set; }
    [DoNotSave]
    [JsonProperty("sl03")]
    public bool showScriptLanguage { get; set; }
    [UpdateButtonItem]
    [JsonProperty("vu01")]
    public bool ShowVUMeter { get; set; }
    [DoNotSave]
    [JsonProperty("vu02")]
    public List<DisplayMidiItem> Command_VU { get; set; }
    [UpdateButtonItem]
    [JsonProperty("vu03")]
    public string SelectedCommand_VU { get; set; }
    [DoNotSave]
    [JsonProperty("vu04")]
    public List<DisplayMidiItem> MiddleC_VU { get; set; }
    [UpdateButtonItem]
    [JsonProperty("vu05")]
    public string SelectedMiddleC_VU { get; set; }
    [UpdateButtonItem]
    [JsonProperty("vu07")]
    public string Channel_VU { get; set; }
    [UpdateButtonItem]
    [JsonProperty("vu08")]
    public string Control_VU { get; set; }
    [DoNotSave]
    [JsonProperty("vu9")]
    public string Label_ShowVUMeter { get; set; }
    [DoNotSave]
    [JsonProperty("vu13")]
    public string ControlLabel_VU { get; set; }
    [DoNotSave]
    [JsonProperty("vu14")]
    public string SingleRowValueLabel_VU { get; set; }
    [DoNotSave]
    [JsonProperty("vu15")]
    public List<DisplayMidiItem> MidiControl_VU { get; set; }
    [UpdateButtonItem]
    [JsonProperty("vu16")]
    public string SelectedMidiControl_VU { get; set; }

    [DoNotSave]
    [JsonProperty("vu17")]
    public List<DisplayMidiItem> MidiChannel_VU { get; set; }
    [UpdateButtonItem]
    [JsonProperty("vu18")]
    public string SelectedMidiChannel_VU { get; set; }
    [JsonProperty("se01")]
    public bool ShowSecondary { get; set; }
    [DoNotSave]
    [JsonProperty("se02")]
    public List<DisplayMidiItem> Command_SE { get; set; }
    [JsonProperty("se03")]
    public string SelectedCommand_SE { get; set; }
    [DoNotSave]
    [JsonProperty("se04")]
    public List<DisplayMidiItem> MiddleC_SE { get; set; }
    [JsonProperty("se05")]
    public string SelectedMiddleC_SE { get; set; }
    [JsonProperty("se07")]
    public string Channel_SE { get; set; }
    [JsonProperty("se08")]
    public string Control_SE { get; set; }
    [JsonProperty("se09")]
    public string OnValue_SE { get; set; }
    [JsonProperty("se10")]
    public string OffValue_SE { get; set; }
    [JsonProperty("se11")]
    public bool ShowOnIcon { get; set; }
    [JsonProperty("se12")]
    public bool ShowOffIcon { get; set; }
    [DoNotSave]
    [JsonProperty("se13")]
    public string ControlLabel_SE { get; set; }
    [DoNotSave]
    [JsonProperty("se14")]
    public string SingleRowValueLabel_SE { get; set; }
    [JsonProperty("se15")]
    public string OnIconPath { get; set; }
    [JsonProperty("se16")]
    public string OffIconPath { get; set; }
    [JsonProperty("se17")]
    public string OnIconImage { get; set; }
    [JsonProperty("se18")]
    public string OffIconImage { get; set; }
    [DoNotSave]
    [JsonProperty("se19")]
    public List<DisplayMidiItem> MidiChannel_SE { get; set; }
    [UpdateButtonItem]
    [JsonProperty("se20")]
    public string SelectedMidiChannel_SE { get; set; }
    /// <summary>
    /// The list is keyed "se33" while its selection is "se22". The numbering does not follow the
    /// list/selection pairing used elsewhere, so check a key against its member before reusing it.
    /// </summary>
    [DoNotSave]
    [JsonProperty("se33")]
    public List<DisplayMidiItem> MidiControl_SE { get; set; }
    [UpdateButtonItem]
    [JsonProperty("se22")]
    public string SelectedMidiControl_SE { get; set; }

    /// <summary>
    /// Forwards to OnValue_SE, like OnValue2 does for the primary message.
    /// </summary>
    [JsonProperty("se23")]
    public string OnValue2_SE
    {
        get => OnValue_SE;
        set => OnValue_SE = value;
    }

    /// <summary>
    /// Forwards to OffValue_SE.
    /// </summary>
    [JsonProperty("se24")]
    public string OffValue2_SE
    {
        get => OffValue_SE;
        set => OffValue_SE = value;
    }
    [DoNotSave]
    [JsonProperty("se32")]
    public List<DisplayMidiItem> ActionWhenReceived_SE { get; set; }

    [JsonProperty("se30")]
    public string SelectedActionWhenReceived_SE { get; set; }
    [JsonProperty("sjc")]
    public bool showJavaScriptConversionButton { get; set; }
    [DoNotSave]
    [JsonProperty("sjb")]
    public string runInitButtonText { get; set; }

    [JsonProperty("tag")]
    public string ScriptTag { get; set; }
    [DoNotSave]
    [JsonProperty("mo")]
    public List<DisplayMidiItem> MidiOutPorts { get; set; }
    /// <summary>
    /// Ports default to Midi.MidiController's default in/out port names.
    /// </summary>
    [JsonProperty("smo")]
    public string SelectedMidiOutPort { get; set; }
    [DoNotSave]
    [JsonProperty("mi")]
    public List<DisplayMidiItem> MidiInPorts { get; set; }
    [JsonProperty("smi")]
    public string SelectedMidiInPort { get; set; }
    [JsonProperty("el")]
    public bool EnableLogging { get; set; }
    /// <summary>
    /// Remembers the current knob direction between sessions. New keys start clockwise.
    /// </summary>
    [JsonProperty("a0")]
    public bool currentVpotDirectionIsCW { get; set; }
    [JsonProperty("a1")]
    public bool currentcycleDirectionIsUp { get; set; }
    [JsonProperty("a3")]
    public bool UseCustomTextPosition { get; set; }
    /// <summary>
    /// Identifier used by the logging configuration from ILogSettings, together with EnableLogging.
    /// </summary>
    [JsonProperty("id")]
    public string LogID { get; set; }
}
