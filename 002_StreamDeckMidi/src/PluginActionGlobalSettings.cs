using BarRaider.SdTools;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Payloads;
using BarRaider.SdTools.Wrappers;
using Midi;
using Midi.Transport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeck_Midi.FileController;
using StreamDeck_Midi.Script;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Throttler;
using File = System.IO.File;

namespace StreamDeck_Midi
{
    /// <summary>
    /// This action has no key behaviour. It only serves its settings pane and mirrors per-key
    /// settings into global settings, which all instances share.
    /// </summary>
    [PluginActionId("se.torrenia.midi.backgroundscript")]
    public class PluginActionGlobalSettings : KeypadBase
    {
        /// <summary>
        /// Per-key settings object, also sent whole to the property inspector. DoNotSave members
        /// are display lists rebuilt on every prepare and not stored.
        /// </summary>
        internal class PluginSettings : ILogSettings
        {
            public static PluginSettings CreateDefaultSettings()
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:PluginSettings");

                // Every script slot starts on the plugin's default in and out ports with no script
                // file.
                PluginSettings instance = new()
                {
                    //Script_1
                    selectedMidiInPort1 = "Daw2StreamDeck",
                    selectedMidiOutPort1 = "StreamDeck2Daw",
                    scriptFileFullPath1 = String.Empty,

                    //Script_2
                    selectedMidiInPort2 = "Daw2StreamDeck",
                    selectedMidiOutPort2 = "StreamDeck2Daw",
                    scriptFileFullPath2 = String.Empty,

                    //Script_3
                    selectedMidiInPort3 = "Daw2StreamDeck",
                    selectedMidiOutPort3 = "StreamDeck2Daw",
                    scriptFileFullPath3 = String.Empty,

                    //Script_4
                    selectedMidiInPort4 = "Daw2StreamDeck",
                    selectedMidiOutPort4 = "StreamDeck2Daw",
                    scriptFileFullPath4 = String.Empty,

                    //Script_5
                    selectedMidiInPort5 = "Daw2StreamDeck",
                    selectedMidiOutPort5 = "StreamDeck2Daw",
                    scriptFileFullPath5 = String.Empty,

                    //Script_6
                    selectedMidiInPort6 = "Daw2StreamDeck",
                    selectedMidiOutPort6 = "StreamDeck2Daw",
                    scriptFileFullPath6 = String.Empty,

                    //Script_7
                    selectedMidiInPort7 = "Daw2StreamDeck",
                    selectedMidiOutPort7 = "StreamDeck2Daw",
                    scriptFileFullPath7 = String.Empty,

                    //Script_8
                    selectedMidiInPort8 = "Daw2StreamDeck",
                    selectedMidiOutPort8 = "StreamDeck2Daw",
                    scriptFileFullPath8 = String.Empty,

                    // Variable window
                    showVariableWindow_Local = true,
                    showVariableType = true,
                    showVariableWindow_RefGlobal = true,
                    sortName = true,
                    useGlobalVariableWindowSettings = true,
                    SelectedTab = "tab4",
                    TabMarginWindows = "-1",
                    TabMarginMac = "-2",
                    useLegacyVariables = true,
                    useFloatingPointVariables = false
                    
                };

                // MIDI Driver
                if (Tools.IsMacOS)
                {
                    // On macOS only the legacy driver is selected. On Windows the MIDI service is
                    // the default. Exactly one flag is true.
                    instance.MidiDriver_Legacy = true;
                    instance.MidiDriver_WinRT = false;
                    instance.MidiDriver_MIDIService = false;
                }
                else // Windows
                {
                    instance.MidiDriver_Legacy = false;
                    instance.MidiDriver_WinRT = false;
                    instance.MidiDriver_MIDIService = true;
                }

                return instance;
            }

            //Script_1

            [DoNotSave]
            [JsonProperty(PropertyName = "mo1")]
            public List<DisplayMidiItem> MidiOutPort_1 { get; set; }

            [JsonProperty(PropertyName = "smo1")]
            public string selectedMidiOutPort1 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi1")]
            public List<DisplayMidiItem> MidiInPort_1 { get; set; }

            [JsonProperty(PropertyName = "smi1")]
            public string selectedMidiInPort1 { get; set; }

            [JsonProperty(PropertyName = "srs_bs1")]
            public bool showScriptSection1 { get; set; }

            [JsonProperty(PropertyName = "hrs_bs1")]
            public bool hideScriptSection1 { get; set; }

            [JsonProperty(PropertyName = "sf1")]
            public string scriptFile1 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sff1")]
            public string scriptFileFilename1 { get; set; }

            [JsonProperty(PropertyName = "a1")]
            public string scriptFileFullPath1 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sm1")]
            public string scriptMessage1 { get; set; }

            [JsonProperty(PropertyName = "ssm1")]
            public bool showScriptMessage1 { get; set; }

            [JsonProperty(PropertyName = "ia1")]
            public bool isActive1 { get; set; }

            [JsonProperty(PropertyName = "srb1")]
            public bool showRemoveButton1 { get; set; }

            [DoNotSave]
            [JsonProperty("sjb1")]
            public string runInitButtonText1 { get; set; }

            //Script_2

            [DoNotSave]
            [JsonProperty(PropertyName = "mo2")]
            public List<DisplayMidiItem> MidiOutPort_2 { get; set; }

            [JsonProperty(PropertyName = "smo2")]
            public string selectedMidiOutPort2 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi2")]
            public List<DisplayMidiItem> MidiInPort_2 { get; set; }

            [JsonProperty(PropertyName = "smi2")]
            public string selectedMidiInPort2 { get; set; }

            [JsonProperty(PropertyName = "srs_bs2")]
            public bool showScriptSection2 { get; set; }

            [JsonProperty(PropertyName = "hrs_bs2")]
            public bool hideScriptSection2 { get; set; }

            [JsonProperty(PropertyName = "sf2")]
            public string scriptFile2 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sff2")]
            public string scriptFileFilename2 { get; set; }

            [JsonProperty(PropertyName = "a2")]
            public string scriptFileFullPath2 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sm2")]
            public string scriptMessage2 { get; set; }

            [JsonProperty(PropertyName = "ssm2")]
            public bool showScriptMessage2 { get; set; }

            [JsonProperty(PropertyName = "ia2")]
            public bool isActive2 { get; set; }

            [JsonProperty(PropertyName = "srb2")]
            public bool showRemoveButton2 { get; set; }

            [DoNotSave]
            [JsonProperty("sjb2")]
            public string runInitButtonText2 { get; set; }

            //Script_3

            [DoNotSave]
            [JsonProperty(PropertyName = "mo3")]
            public List<DisplayMidiItem> MidiOutPort_3 { get; set; }

            [JsonProperty(PropertyName = "smo3")]
            public string selectedMidiOutPort3 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi3")]
            public List<DisplayMidiItem> MidiInPort_3 { get; set; }

            [JsonProperty(PropertyName = "smi3")]
            public string selectedMidiInPort3 { get; set; }

            [JsonProperty(PropertyName = "srs_bs3")]
            public bool showScriptSection3 { get; set; }

            [JsonProperty(PropertyName = "hrs_bs3")]
            public bool hideScriptSection3 { get; set; }

            [JsonProperty(PropertyName = "sf3")]
            public string scriptFile3 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sff3")]
            public string scriptFileFilename3 { get; set; }

            [JsonProperty(PropertyName = "a3")]
            public string scriptFileFullPath3 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sm3")]
            public string scriptMessage3 { get; set; }

            [JsonProperty(PropertyName = "ssm3")]
            public bool showScriptMessage3 { get; set; }

            [JsonProperty(PropertyName = "ia3")]
            public bool isActive3 { get; set; }

            [JsonProperty(PropertyName = "srb3")]
            public bool showRemoveButton3 { get; set; }

            [DoNotSave]
            [JsonProperty("sjb3")]
            public string runInitButtonText3 { get; set; }

            //Script_4

            [DoNotSave]
            [JsonProperty(PropertyName = "mo4")]
            public List<DisplayMidiItem> MidiOutPort_4 { get; set; }

            [JsonProperty(PropertyName = "smo4")]
            public string selectedMidiOutPort4 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi4")]
            public List<DisplayMidiItem> MidiInPort_4 { get; set; }

            [JsonProperty(PropertyName = "smi4")]
            public string selectedMidiInPort4 { get; set; }

            [JsonProperty(PropertyName = "srs_bs4")]
            public bool showScriptSection4 { get; set; }

            [JsonProperty(PropertyName = "hrs_bs4")]
            public bool hideScriptSection4 { get; set; }

            [JsonProperty(PropertyName = "sf4")]
            public string scriptFile4 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sff4")]
            public string scriptFileFilename4 { get; set; }

            [JsonProperty(PropertyName = "a4")]
            public string scriptFileFullPath4 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sm4")]
            public string scriptMessage4 { get; set; }

            [JsonProperty(PropertyName = "ssm4")]
            public bool showScriptMessage4 { get; set; }

            [JsonProperty(PropertyName = "ia4")]
            public bool isActive4 { get; set; }

            [JsonProperty(PropertyName = "srb4")]
            public bool showRemoveButton4 { get; set; }

            [DoNotSave]
            [JsonProperty("sjb4")]
            public string runInitButtonText4 { get; set; }

            //Script_5

            [DoNotSave]
            [JsonProperty(PropertyName = "mo5")]
            public List<DisplayMidiItem> MidiOutPort_5 { get; set; }

            [JsonProperty(PropertyName = "smo5")]
            public string selectedMidiOutPort5 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi5")]
            public List<DisplayMidiItem> MidiInPort_5 { get; set; }

            [JsonProperty(PropertyName = "smi5")]
            public string selectedMidiInPort5 { get; set; }

            [JsonProperty(PropertyName = "srs_bs5")]
            public bool showScriptSection5 { get; set; }

            [JsonProperty(PropertyName = "hrs_bs5")]
            public bool hideScriptSection5 { get; set; }

            [JsonProperty(PropertyName = "sf5")]
            public string scriptFile5 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sff5")]
            public string scriptFileFilename5 { get; set; }

            [JsonProperty(PropertyName = "a5")]
            public string scriptFileFullPath5 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sm5")]
            public string scriptMessage5 { get; set; }

            [JsonProperty(PropertyName = "ssm5")]
            public bool showScriptMessage5 { get; set; }

            [JsonProperty(PropertyName = "ia5")]
            public bool isActive5 { get; set; }

            [JsonProperty(PropertyName = "srb5")]
            public bool showRemoveButton5 { get; set; }

            [DoNotSave]
            [JsonProperty("sjb5")]
            public string runInitButtonText5 { get; set; }

            //Script_6

            [DoNotSave]
            [JsonProperty(PropertyName = "mo6")]
            public List<DisplayMidiItem> MidiOutPort_6 { get; set; }

            [JsonProperty(PropertyName = "smo6")]
            public string selectedMidiOutPort6 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi6")]
            public List<DisplayMidiItem> MidiInPort_6 { get; set; }

            [JsonProperty(PropertyName = "smi6")]
            public string selectedMidiInPort6 { get; set; }

            [JsonProperty(PropertyName = "srs_bs6")]
            public bool showScriptSection6 { get; set; }

            [JsonProperty(PropertyName = "hrs_bs6")]
            public bool hideScriptSection6 { get; set; }

            [JsonProperty(PropertyName = "sf6")]
            public string scriptFile6 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sff6")]
            public string scriptFileFilename6 { get; set; }

            [JsonProperty(PropertyName = "a6")]
            public string scriptFileFullPath6 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sm6")]
            public string scriptMessage6 { get; set; }

            [JsonProperty(PropertyName = "ssm6")]
            public bool showScriptMessage6 { get; set; }

            [JsonProperty(PropertyName = "ia6")]
            public bool isActive6 { get; set; }

            [JsonProperty(PropertyName = "srb6")]
            public bool showRemoveButton6 { get; set; }

            [DoNotSave]
            [JsonProperty("sjb6")]
            public string runInitButtonText6 { get; set; }

            //Script_7

            [DoNotSave]
            [JsonProperty(PropertyName = "mo7")]
            public List<DisplayMidiItem> MidiOutPort_7 { get; set; }

            [JsonProperty(PropertyName = "smo7")]
            public string selectedMidiOutPort7 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi7")]
            public List<DisplayMidiItem> MidiInPort_7 { get; set; }

            [JsonProperty(PropertyName = "smi7")]
            public string selectedMidiInPort7 { get; set; }

            [JsonProperty(PropertyName = "srs_bs7")]
            public bool showScriptSection7 { get; set; }

            [JsonProperty(PropertyName = "hrs_bs7")]
            public bool hideScriptSection7 { get; set; }

            [JsonProperty(PropertyName = "sf7")]
            public string scriptFile7 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sff7")]
            public string scriptFileFilename7 { get; set; }

            [JsonProperty(PropertyName = "a7")]
            public string scriptFileFullPath7 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sm7")]
            public string scriptMessage7 { get; set; }

            [JsonProperty(PropertyName = "ssm7")]
            public bool showScriptMessage7 { get; set; }

            [JsonProperty(PropertyName = "ia7")]
            public bool isActive7 { get; set; }

            [JsonProperty(PropertyName = "srb7")]
            public bool showRemoveButton7 { get; set; }

            [DoNotSave]
            [JsonProperty("sjb7")]
            public string runInitButtonText7 { get; set; }

            //Script_8

            [DoNotSave]
            [JsonProperty(PropertyName = "mo8")]
            public List<DisplayMidiItem> MidiOutPort_8 { get; set; }

            [JsonProperty(PropertyName = "smo8")]
            public string selectedMidiOutPort8 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi8")]
            public List<DisplayMidiItem> MidiInPort_8 { get; set; }

            [JsonProperty(PropertyName = "smi8")]
            public string selectedMidiInPort8 { get; set; }

            [JsonProperty(PropertyName = "srs_bs8")]
            public bool showScriptSection8 { get; set; }

            [JsonProperty(PropertyName = "hrs_bs8")]
            public bool hideScriptSection8 { get; set; }

            [JsonProperty(PropertyName = "sf8")]
            public string scriptFile8 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sff8")]
            public string scriptFileFilename8 { get; set; }

            [JsonProperty(PropertyName = "a8")]
            public string scriptFileFullPath8 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "sm8")]
            public string scriptMessage8 { get; set; }

            [JsonProperty(PropertyName = "ssm8")]
            public bool showScriptMessage8 { get; set; }

            [JsonProperty(PropertyName = "ia8")]
            public bool isActive8 { get; set; }

            [JsonProperty(PropertyName = "srb8")]
            public bool showRemoveButton8 { get; set; }

            [DoNotSave]
            [JsonProperty("sjb8")]
            public string runInitButtonText8 { get; set; }

            //Script_9

            [JsonProperty(PropertyName = "sis")]
            public bool showScriptSection9 { get; set; }

            [JsonProperty(PropertyName = "his")]
            public bool hideScriptSection9 { get; set; }

            // MIDI Driver

            [JsonProperty(PropertyName = "smd")]
            public bool showMidiDriverSection { get; set; }

            [JsonProperty(PropertyName = "hmd")]
            public bool hideMidiDriverSection { get; set; }

            [JsonProperty(PropertyName = "md_1")]
            public bool MidiDriver_Legacy { get; set; }

            [JsonProperty(PropertyName = "md_2")]
            public bool MidiDriver_WinRT { get; set; }

            [JsonProperty(PropertyName = "md_3")]
            public bool MidiDriver_MIDIService { get; set; }

            // MIDI probe port

            [DoNotSave]
            [JsonProperty(PropertyName = "pp")]
            public List<DisplayMidiItem> ProbePorts { get; set; }

            [JsonProperty(PropertyName = "spp")]
            public string selectedProbePort { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "ppi")]
            public string ProbeStatusIcon { get; set; }

            // Restore state

            [JsonProperty(PropertyName = "rs_1")]
            public bool Restore_Enable { get; set; }

            [JsonProperty(PropertyName = "rs_2")]
            public string Restore_Interval { get; set; }

            [JsonProperty(PropertyName = "rs_3")]
            public string Restore_MaxAge { get; set; }

            [JsonProperty(PropertyName = "srs_r")]
            public bool showRestoreSection { get; set; }

            [JsonProperty(PropertyName = "hrs_r")]
            public bool hideRestoreSection { get; set; }

            //Mackie_1

            [JsonProperty(PropertyName = "srsm_1")]
            public bool showMackieSection_m_1 { get; set; }

            [JsonProperty(PropertyName = "hrsm_1")]
            public bool hideMackieSection_m_1 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mo_1")]
            public List<DisplayMidiItem> MidiOutPort_m_1 { get; set; }

            [JsonProperty(PropertyName = "smo_1")]
            public string selectedMidiOutPort_m_1 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi_1")]
            public List<DisplayMidiItem> MidiInPort_m_1 { get; set; }

            [JsonProperty(PropertyName = "smi_1")]
            public string selectedMidiInPort_m_1 { get; set; }

            [JsonProperty(PropertyName = "dtm_1")]
            public bool DeviceTypeMain_m_1 { get; set; }

            [JsonProperty(PropertyName = "dte_1")]
            public bool DeviceTypeExtender_m_1 { get; set; }

            //Mackie_2

            [JsonProperty(PropertyName = "srsm_2")]
            public bool showMackieSection_m_2 { get; set; }

            [JsonProperty(PropertyName = "hrsm_2")]
            public bool hideMackieSection_m_2 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mo_2")]
            public List<DisplayMidiItem> MidiOutPort_m_2 { get; set; }

            [JsonProperty(PropertyName = "smo_2")]
            public string selectedMidiOutPort_m_2 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi_2")]
            public List<DisplayMidiItem> MidiInPort_m_2 { get; set; }

            [JsonProperty(PropertyName = "smi_2")]
            public string selectedMidiInPort_m_2 { get; set; }

            [JsonProperty(PropertyName = "dtm_2")]
            public bool DeviceTypeMain_m_2 { get; set; }

            [JsonProperty(PropertyName = "dte_2")]
            public bool DeviceTypeExtender_m_2 { get; set; }

            //Mackie_3

            [JsonProperty(PropertyName = "srsm_3")]
            public bool showMackieSection_m_3 { get; set; }

            [JsonProperty(PropertyName = "hrsm_3")]
            public bool hideMackieSection_m_3 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mo_3")]
            public List<DisplayMidiItem> MidiOutPort_m_3 { get; set; }

            [JsonProperty(PropertyName = "smo_3")]
            public string selectedMidiOutPort_m_3 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi_3")]
            public List<DisplayMidiItem> MidiInPort_m_3 { get; set; }

            [JsonProperty(PropertyName = "smi_3")]
            public string selectedMidiInPort_m_3 { get; set; }

            [JsonProperty(PropertyName = "dtm_3")]
            public bool DeviceTypeMain_m_3 { get; set; }

            [JsonProperty(PropertyName = "dte_3")]
            public bool DeviceTypeExtender_m_3 { get; set; }

            //Mackie_4

            [JsonProperty(PropertyName = "srsm_4")]
            public bool showMackieSection_m_4 { get; set; }

            [JsonProperty(PropertyName = "hrsm_4")]
            public bool hideMackieSection_m_4 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mo_4")]
            public List<DisplayMidiItem> MidiOutPort_m_4 { get; set; }

            [JsonProperty(PropertyName = "smo_4")]
            public string selectedMidiOutPort_m_4 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi_4")]
            public List<DisplayMidiItem> MidiInPort_m_4 { get; set; }

            [JsonProperty(PropertyName = "smi_4")]
            public string selectedMidiInPort_m_4 { get; set; }

            [JsonProperty(PropertyName = "dtm_4")]
            public bool DeviceTypeMain_m_4 { get; set; }

            [JsonProperty(PropertyName = "dte_4")]
            public bool DeviceTypeExtender_m_4 { get; set; }

            //Mackie_5

            [JsonProperty(PropertyName = "srsm_5")]
            public bool showMackieSection_m_5 { get; set; }

            [JsonProperty(PropertyName = "hrsm_5")]
            public bool hideMackieSection_m_5 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mo_5")]
            public List<DisplayMidiItem> MidiOutPort_m_5 { get; set; }

            [JsonProperty(PropertyName = "smo_5")]
            public string selectedMidiOutPort_m_5 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi_5")]
            public List<DisplayMidiItem> MidiInPort_m_5 { get; set; }

            [JsonProperty(PropertyName = "smi_5")]
            public string selectedMidiInPort_m_5 { get; set; }

            [JsonProperty(PropertyName = "dtm_5")]
            public bool DeviceTypeMain_m_5 { get; set; }

            [JsonProperty(PropertyName = "dte_5")]
            public bool DeviceTypeExtender_m_5 { get; set; }

            //Mackie_6

            [JsonProperty(PropertyName = "srsm_6")]
            public bool showMackieSection_m_6 { get; set; }

            [JsonProperty(PropertyName = "hrsm_6")]
            public bool hideMackieSection_m_6 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mo_6")]
            public List<DisplayMidiItem> MidiOutPort_m_6 { get; set; }

            [JsonProperty(PropertyName = "smo_6")]
            public string selectedMidiOutPort_m_6 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi_6")]
            public List<DisplayMidiItem> MidiInPort_m_6 { get; set; }

            [JsonProperty(PropertyName = "smi_6")]
            public string selectedMidiInPort_m_6 { get; set; }

            [JsonProperty(PropertyName = "dtm_6")]
            public bool DeviceTypeMain_m_6 { get; set; }

            [JsonProperty(PropertyName = "dte_6")]
            public bool DeviceTypeExtender_m_6 { get; set; }

            //Mackie_7

            [JsonProperty(PropertyName = "srsm_7")]
            public bool showMackieSection_m_7 { get; set; }

            [JsonProperty(PropertyName = "hrsm_7")]
            public bool hideMackieSection_m_7 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mo_7")]
            public List<DisplayMidiItem> MidiOutPort_m_7 { get; set; }

            [JsonProperty(PropertyName = "smo_7")]
            public string selectedMidiOutPort_m_7 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi_7")]
            public List<DisplayMidiItem> MidiInPort_m_7 { get; set; }

            [JsonProperty(PropertyName = "smi_7")]
            public string selectedMidiInPort_m_7 { get; set; }

            [JsonProperty(PropertyName = "dtm_7")]
            public bool DeviceTypeMain_m_7 { get; set; }

            [JsonProperty(PropertyName = "dte_7")]
            public bool DeviceTypeExtender_m_7 { get; set; }

            //Mackie_8

            [JsonProperty(PropertyName = "srsm_8")]
            public bool showMackieSection_m_8 { get; set; }

            [JsonProperty(PropertyName = "hrsm_8")]
            public bool hideMackieSection_m_8 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mo_8")]
            public List<DisplayMidiItem> MidiOutPort_m_8 { get; set; }

            [JsonProperty(PropertyName = "smo_8")]
            public string selectedMidiOutPort_m_8 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "mi_8")]
            public List<DisplayMidiItem> MidiInPort_m_8 { get; set; }

            [JsonProperty(PropertyName = "smi_8")]
            public string selectedMidiInPort_m_8 { get; set; }

            [JsonProperty(PropertyName = "dtm_8")]
            public bool DeviceTypeMain_m_8 { get; set; }

            [JsonProperty(PropertyName = "dte_8")]
            public bool DeviceTypeExtender_m_8 { get; set; }

            // GlobalPort

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_1")]
            public List<DisplayMidiItem> GlobalPort_1 { get; set; }

            [JsonProperty(PropertyName = "sgp_1")]
            public string selectedGlobalPort_1 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_2")]
            public List<DisplayMidiItem> GlobalPort_2 { get; set; }

            [JsonProperty(PropertyName = "sgp_2")]
            public string selectedGlobalPort_2 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_3")]
            public List<DisplayMidiItem> GlobalPort_3 { get; set; }

            [JsonProperty(PropertyName = "sgp_3")]
            public string selectedGlobalPort_3 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_4")]
            public List<DisplayMidiItem> GlobalPort_4 { get; set; }

            [JsonProperty(PropertyName = "sgp_4")]
            public string selectedGlobalPort_4 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_5")]
            public List<DisplayMidiItem> GlobalPort_5 { get; set; }

            [JsonProperty(PropertyName = "sgp_5")]
            public string selectedGlobalPort_5 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_6")]
            public List<DisplayMidiItem> GlobalPort_6 { get; set; }

            [JsonProperty(PropertyName = "sgp_6")]
            public string selectedGlobalPort_6 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_7")]
            public List<DisplayMidiItem> GlobalPort_7 { get; set; }

            [JsonProperty(PropertyName = "sgp_7")]
            public string selectedGlobalPort_7 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_8")]
            public List<DisplayMidiItem> GlobalPort_8 { get; set; }

            [JsonProperty(PropertyName = "sgp_8")]
            public string selectedGlobalPort_8 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_9")]
            public List<DisplayMidiItem> GlobalPort_9 { get; set; }

            [JsonProperty(PropertyName = "sgp_9")]
            public string selectedGlobalPort_9 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_10")]
            public List<DisplayMidiItem> GlobalPort_10 { get; set; }

            [JsonProperty(PropertyName = "sgp_10")]
            public string selectedGlobalPort_10 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_11")]
            public List<DisplayMidiItem> GlobalPort_11 { get; set; }

            [JsonProperty(PropertyName = "sgp_11")]
            public string selectedGlobalPort_11 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_12")]
            public List<DisplayMidiItem> GlobalPort_12 { get; set; }

            [JsonProperty(PropertyName = "sgp_12")]
            public string selectedGlobalPort_12 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_13")]
            public List<DisplayMidiItem> GlobalPort_13 { get; set; }

            [JsonProperty(PropertyName = "sgp_13")]
            public string selectedGlobalPort_13 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_14")]
            public List<DisplayMidiItem> GlobalPort_14 { get; set; }

            [JsonProperty(PropertyName = "sgp_14")]
            public string selectedGlobalPort_14 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_15")]
            public List<DisplayMidiItem> GlobalPort_15 { get; set; }

            [JsonProperty(PropertyName = "sgp_15")]
            public string selectedGlobalPort_15 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_16")]
            public List<DisplayMidiItem> GlobalPort_16 { get; set; }

            [JsonProperty(PropertyName = "sgp_16")]
            public string selectedGlobalPort_16 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_17")]
            public List<DisplayMidiItem> GlobalPort_17 { get; set; }

            [JsonProperty(PropertyName = "sgp_17")]
            public string selectedGlobalPort_17 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_18")]
            public List<DisplayMidiItem> GlobalPort_18 { get; set; }

            [JsonProperty(PropertyName = "sgp_18")]
            public string selectedGlobalPort_18 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_19")]
            public List<DisplayMidiItem> GlobalPort_19 { get; set; }

            [JsonProperty(PropertyName = "sgp_19")]
            public string selectedGlobalPort_19 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_20")]
            public List<DisplayMidiItem> GlobalPort_20 { get; set; }

            [JsonProperty(PropertyName = "sgp_20")]
            public string selectedGlobalPort_20 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_21")]
            public List<DisplayMidiItem> GlobalPort_21 { get; set; }

            [JsonProperty(PropertyName = "sgp_21")]
            public string selectedGlobalPort_21 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_22")]
            public List<DisplayMidiItem> GlobalPort_22 { get; set; }

            [JsonProperty(PropertyName = "sgp_22")]
            public string selectedGlobalPort_22 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_23")]
            public List<DisplayMidiItem> GlobalPort_23 { get; set; }

            [JsonProperty(PropertyName = "sgp_23")]
            public string selectedGlobalPort_23 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_24")]
            public List<DisplayMidiItem> GlobalPort_24 { get; set; }

            [JsonProperty(PropertyName = "sgp_24")]
            public string selectedGlobalPort_24 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_25")]
            public List<DisplayMidiItem> GlobalPort_25 { get; set; }

            [JsonProperty(PropertyName = "sgp_25")]
            public string selectedGlobalPort_25 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_26")]
            public List<DisplayMidiItem> GlobalPort_26 { get; set; }

            [JsonProperty(PropertyName = "sgp_26")]
            public string selectedGlobalPort_26 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_27")]
            public List<DisplayMidiItem> GlobalPort_27 { get; set; }

            [JsonProperty(PropertyName = "sgp_27")]
            public string selectedGlobalPort_27 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_28")]
            public List<DisplayMidiItem> GlobalPort_28 { get; set; }

            [JsonProperty(PropertyName = "sgp_28")]
            public string selectedGlobalPort_28 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_29")]
            public List<DisplayMidiItem> GlobalPort_29 { get; set; }

            [JsonProperty(PropertyName = "sgp_29")]
            public string selectedGlobalPort_29 { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "gp_30")]
            public List<DisplayMidiItem> GlobalPort_30 { get; set; }

            [JsonProperty(PropertyName = "sgp_30")]
            public string selectedGlobalPort_30 { get; set; }

            [JsonProperty(PropertyName = "sgp")]
            public bool showGlobalPortInfoSection { get; set; }

            [JsonProperty(PropertyName = "hgp")]
            public bool hideGlobalPortInfoSection { get; set; }

            [JsonProperty(PropertyName = "gpp_1")]
            public bool showGlobalPortsAtTop { get; set; }

            [JsonProperty(PropertyName = "gpp_2")]
            public bool showGlobalPortsAtBottom { get; set; }

            [JsonProperty(PropertyName = "gpp_3")]
            public bool showOnlyUsedPorts { get; set; }

            [JsonProperty(PropertyName = "gpp_4")]
            public bool showOnlyGlobalPorts { get; set; }

            [DoNotSave]
            [JsonProperty(PropertyName = "ngp")]
            public List<DisplayMidiItem> numberOfGlobalPorts { get; set; }

            [JsonProperty(PropertyName = "sngp")]
            public string selectednumberOfGlobalPorts { get; set; }

            // Functional Tab

            [JsonProperty(PropertyName = "stab")]
            public string SelectedTab { get; set; }

            [JsonProperty(PropertyName = "eptv")]
            public bool useTypedVariables { get; set; }

            [JsonProperty(PropertyName = "efpv")]
            public bool useFloatingPointVariables { get; set; }

            [JsonProperty(PropertyName = "elv")]
            public bool useLegacyVariables { get; set; }

            [JsonProperty(PropertyName = "svm")]
            public bool showVariableModeSection { get; set; }

            [JsonProperty(PropertyName = "hvm")]
            public bool hideVariableModeSection { get; set; }

            [JsonProperty(PropertyName = "svci")]
            public bool showVSCodeInitSection { get; set; }

            [JsonProperty(PropertyName = "hvci")]
            public bool hideVSCodeInitSection { get; set; }

            [JsonProperty(PropertyName = "vir")]
            public string VSCodeInitResult { get; set; }

            [JsonProperty(PropertyName = "i9")]
            public bool ShowNewVersionMessage { get; set; }

            [JsonProperty(PropertyName = "i9h")]
            public string versionMessage { get; set; }

            [JsonProperty(PropertyName = "nip")]
            public string numberOfInternalPorts { get; set; }

            [JsonProperty(PropertyName = "el")]
            public bool enableLogging { get; set; }

            [JsonProperty(PropertyName = "x98")]
            public bool showVariableWindow_Local { get; set; }

            [JsonProperty(PropertyName = "x97")]
            public bool showVariableWindow_RefGlobal { get; set; }

            [JsonProperty(PropertyName = "x96")]
            public bool showVariableWindow_NonrefGlobal { get; set; }

            [JsonProperty(PropertyName = "x95")]
            public bool showVariableType { get; set; }

            [JsonProperty(PropertyName = "x94")]
            public bool sortName { get; set; }

            [JsonProperty(PropertyName = "x93")]
            public bool sortValue { get; set; }

            [JsonProperty(PropertyName = "x92")]
            public bool sortType { get; set; }

            [JsonProperty(PropertyName = "x91")]
            public bool useGlobalVariableWindowSettings { get; set; }

            [JsonProperty(PropertyName = "x90")]
            public bool useLocalVariableWindowSettings { get; set; }

            [JsonProperty(PropertyName = "id")]
            public string LogID { get; set; }

            [JsonProperty(PropertyName = "OS")]
            public bool IsWindows { get; set; }

            [JsonProperty(PropertyName = "tfmw")]
            public string TabMarginWindows { get; set; }

            [JsonProperty(PropertyName = "tfmm")]
            public string TabMarginMac { get; set; }

            [JsonProperty(PropertyName = "fps")]
            public int Button_fps { get; set; }

            [JsonProperty(PropertyName = "fpso")]
            public string Button_fps_feedback { get; set; }

            [JsonProperty("sev")]
            public bool showExample { get; set; }

            [JsonProperty("hev")]
            public bool hideExample { get; set; }

            [JsonProperty("akw")]
            public string AdvancedKeywords { get; set; }
        }

        #region ivars

        /// <summary>
        /// Raised only while this instance itself saves global settings, to drop the resulting
        /// change event.
        /// </summary>
        bool IgnoreGlobalSettingsUpdate = false;

        int variableWindowOpenId = 0;
        int variableWindowToOpenId = 0;
        bool IsVisibleInPropertyInspector = false;

        /// <summary>
        /// Not read in this class.
        /// </summary>
        int CurrentButtonEventIndex = -1;

        private object keylock = new object();

        PluginSettings settings;
        string CurrentVersion;
        string ButtonPosition;
        uint state;
        int Row;
        int Column;
        bool IsInMultiAction = false;
        string ActiveScript;

        /// <summary>
        /// Set by keyword edits so the save thread also writes global settings after its delay.
        /// </summary>
        bool delayedGlobalSave = false;
        ImageThrottler imageThrottler;
        TitleThrottler titleThrottler;
        StateThrottler stateThrottler;
        Midi.Connection midiConnection;

        bool ConstructorRunning = false;

        bool KeyIsPressed;
        Script_Button PressedButton;
        CancellationTokenSource SaveThreadToken;
        Thread SaveThread = null;

        #endregion

        #region initialization

        public PluginActionGlobalSettings(SDConnection connection, InitialPayload payload) : base(connection, payload)
        {
            try
            {
                ConstructorRunning = true;

                state = payload.State;

                CurrentVersion = payload.DeviceInfo.Plugin.Version;
                Tools.SetPosition(payload, ref Row, ref Column, ref IsInMultiAction, ref ButtonPosition);

                StreamDeckLogger.MyLogger.LogFirstStart(payload, "Midi");
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:Constructor start [{connection.ContextId} {LogSpec()}]");
                Stopwatch sw = new ();
                sw.Start();

                Throttle.ReportConstructor();

                // global settings
                GlobalSettings.Initialize(connection);

                ScriptController.Initialize();
                VersionController.Initialize();
                BackgroundScriptController.AddSDConnection(connection);

                // With no per-key payload, defaults are used. A non-empty payload means an earlier
                // key already saved settings, so global settings hold real values.
                if (payload.Settings == null || payload.Settings.Count == 0)
                {
                    settings = PluginSettings.CreateDefaultSettings();
                }
                else
                {
                    settings = payload.Settings.ToObject<PluginSettings>(); //old payload-based

                    //tell global settings that another button is already present and global settings therefore has valid values
                    GlobalSettings.SetExistingButtonsPresent();
                }

                // Global settings can arrive before this key exists. In that case the current
                // state is pulled now, because the changed event hooked below would not fire for
                // it.
                if (GlobalSettings.IsReceived) GlobalSettingsChanged(true);

                GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;

                titleThrottler = new TitleThrottler(Connection, ButtonPosition);

                // Migration fills gaps in loaded settings. It must run after the settings object
                // exists and after global settings were applied above.
                MigrateSettings();

                IntializeFilePaths();

                AddStreamDeckEvents();

                AttachToScriptController();

                AddMidiControllerEvents();

                sw.Stop();

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:Constructor end [{connection.ContextId} {LogSpec()} Elapsed:{sw.Elapsed.TotalMilliseconds.ToString(CultureInfo.CurrentCulture)} ms]");
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GlblSettingsBtn:Constructor [{Connection.ContextId}:Exception:{ex.ToString()}]");
            }

            // This is reset outside the try, so a failed constructor does not leave the flag set
            // and keep "propertyInspectorPresent" ignored forever.
            ConstructorRunning = false;
        }

        private void AttachToScriptController()
        {
            BackgroundScriptController.ScriptEngine_MessageChangedEvent += BackgroundScriptController_ScriptEngine_MessageChangedEvent;
            BackgroundScriptController.ScriptEngine_VariableChangedEvent += BackgroundScriptController_ScriptEngine_VariableChangedEvent;
            BackgroundScriptController.ScriptEngine_PortChangedEvent += BackgroundScriptController_ScriptEngine_PortChangedEvent;
        }

        private void DetachFromScriptController()
        {
            BackgroundScriptController.ScriptEngine_MessageChangedEvent -= BackgroundScriptController_ScriptEngine_MessageChangedEvent;
            BackgroundScriptController.ScriptEngine_VariableChangedEvent -= BackgroundScriptController_ScriptEngine_VariableChangedEvent;
            BackgroundScriptController.ScriptEngine_PortChangedEvent -= BackgroundScriptController_ScriptEngine_PortChangedEvent;
        }

        private void MigrateSettings()
        {
            bool hadToSaveGlobal = false;

            // The thirty global port slots are named selectedGlobalPort_1 to
            // selectedGlobalPort_30, so this loop bound must match the properties declared above.
            for (int i = 1; i <= 30; i++)
            {
                // Empty global port slots get the "Not used" entry, which PrepareGlobalPorts
                // always puts at the top of each dropdown.
                if (string.IsNullOrEmpty(GSV("selectedGlobalPort_", i))) SSV("selectedGlobalPort_", i, "Not used");
            }

            // Each show/hide pair is false/false only when the key was missing from older saved
            // settings. This repairs such a pair to the collapsed state.
            if (!settings.showGlobalPortInfoSection && !settings.hideGlobalPortInfoSection)
            {
                settings.showGlobalPortInfoSection = false;
                settings.hideGlobalPortInfoSection = true;
            }

            // This runs first so the local flags already mirror global settings before the
            // both-false check below. The later check then only fires when the global side is also
            // unset.
            GetSettingsForVariableWindow();
            if (!settings.useGlobalVariableWindowSettings && !settings.useLocalVariableWindowSettings)
            {
                settings.useLocalVariableWindowSettings = false;
                settings.useGlobalVariableWindowSettings = true;
                GlobalSettings.globalSettings.vW_GS_useLocal = settings.useLocalVariableWindowSettings;
                GlobalSettings.globalSettings.vW_GS_useGlobal = settings.useGlobalVariableWindowSettings;
                GetSettingsForVariableWindow();
                hadToSaveGlobal = true;
            }

            if (!settings.showVariableWindow_Local && !settings.showVariableWindow_RefGlobal && !settings.showVariableWindow_NonrefGlobal)
            {
                settings.showVariableWindow_Local = true;
                settings.showVariableWindow_RefGlobal = true;
                if (GlobalSettings.globalSettings.vW_GS_useLocal)
                {
                    GlobalSettings.globalSettings.vW_GS_Local = settings.showVariableWindow_Local;
                    GlobalSettings.globalSettings.vW_GS_RefGlobal = settings.showVariableWindow_RefGlobal;
                }
                else
                {
                    GlobalSettings.globalSettings.vW_Local = settings.showVariableWindow_Local;
                    GlobalSettings.globalSettings.vW_RefGlobal = settings.showVariableWindow_RefGlobal;
                }
                hadToSaveGlobal = true;
            }

            if (!settings.sortName && !settings.sortValue)
            {
                settings.sortName = true;
                settings.sortValue = false;
                if (GlobalSettings.globalSettings.vW_GS_useLocal)
                {
                    GlobalSettings.globalSettings.vW_GS_sortName = settings.sortName;
                    GlobalSettings.globalSettings.vW_GS_sortValue = settings.sortValue;
                }
                else
                {
                    GlobalSettings.globalSettings.vW_sortName = settings.sortName;
                    GlobalSettings.globalSettings.vW_sortValue = settings.sortValue;
                }
                hadToSaveGlobal = true;
            }

            if (!settings.showExample && !settings.hideExample)
            {
                settings.showExample = false;
                settings.hideExample = true;
            }

            // Legacy and floating-point variables are kept as opposite choices, so with floating
            // point off, legacy must be on.
            if (!settings.useFloatingPointVariables) settings.useLegacyVariables = true;

            if (string.IsNullOrEmpty(settings.TabMarginWindows)) settings.TabMarginWindows = "-1";
            if (string.IsNullOrEmpty(settings.TabMarginMac)) settings.TabMarginMac = "-2";

            if (settings.AdvancedKeywords == null)
            {
                settings.AdvancedKeywords = String.Empty;
            }
        }

        #endregion

        #region ScriptController

        private void BackgroundScriptController_ScriptEngine_MessageChangedEvent(int scriptnumber, string message, bool showMessage)
        {
            if (IsVisibleInPropertyInspector)
            {
                PrepareMessages();
                SendToPI();
            }
        }

        private void BackgroundScriptController_ScriptEngine_VariableChangedEvent(int scriptnumber, string name)
        {
            if (variableWindowOpenId == scriptnumber) SendVariablesToPropertyInspector();
        }

        private void BackgroundScriptController_ScriptEngine_PortChangedEvent(int scriptnumber, string input, string output)
        {
            if (!string.IsNullOrEmpty(input))
            {
                SSV("selectedMidiInPort", scriptnumber, input);
            }
            if (!string.IsNullOrEmpty(output))
            {
                SSV("selectedMidiOutPort", scriptnumber, output);
            }

            if (!IsVisibleInPropertyInspector) return;

            PrepareScriptMidiInPorts();
            PrepareScriptMidiOutPorts();
            SendToPI();
        }

        #endregion


        #region Private Methods

        private void EnableSections()
        {
            int activeScriptCount = 0;

            // Script sections open exactly when their script is active. When none is active,
            // section 1 is forced open so the page is never blank.
            for (int i = 1; i <= 8; i++)
            {
                if (GBV("isActive", i))
                {
                    SBV("showScriptSection", i, true);
                    SBV("hideScriptSection", i, false);
                    activeScriptCount++;
                }
                else
                {
                    SBV("showScriptSection", i, false);
                    SBV("hideScriptSection", i, true);
                }
            }
            if (activeScriptCount == 0)
            {
                SBV("showScriptSection", 1, true);
                SBV("hideScriptSection", 1, false);
            }

            // Index 9 is a separate section keyed "sis"/"his" and is always collapsed here.
            SBV("showScriptSection", 9, false);
            SBV("hideScriptSection", 9, true);

            for (int i = 1; i < 9; i++)
            {
                // A surface device section opens only when at least one of its ports is set. Both
                // ports at the "no port" value collapse it.
                if (GSV("selectedMidiOutPort_m_",i) == MidiController.NoMidiOutput && GSV("selectedMidiInPort_m_", i) == MidiController.NoMidiInput)
                {
                    SBV("showMackieSection_m_", i, false);
                    SBV("hideMackieSection_m_", i, true);
                }
                else
                {
                    SBV("showMackieSection_m_", i, true);
                    SBV("hideMackieSection_m_", i, false);
                }
            }

            // On Windows the restore and driver sections are only initialised when both flags are
            // unset. After that the user's choice stands. Elsewhere restore is always shown and
            // the driver section is neither shown nor hidden.
            if (Tools.IsWindows)
            {
                if (!settings.showMidiDriverSection && !settings.hideMidiDriverSection)
                {
                    settings.showRestoreSection = false;
                    settings.hideRestoreSection = true;

                    settings.showMidiDriverSection = true;
                    settings.hideMidiDriverSection = false;
                }
            }
            else
            {
                settings.showRestoreSection = true;
                settings.hideRestoreSection = false;
                settings.showMidiDriverSection = false;
                settings.hideMidiDriverSection = false;
            }

            if (!settings.showVariableModeSection && !settings.hideVariableModeSection)
            {
                settings.showVariableModeSection = true;
                settings.hideVariableModeSection = false;
                settings.showVSCodeInitSection = false;
                settings.hideVSCodeInitSection = true;
            }

            if (!settings.showGlobalPortInfoSection && !settings.hideGlobalPortInfoSection)
            {
                settings.showGlobalPortInfoSection = false;
                settings.hideGlobalPortInfoSection = true;
            }
        }

        private void GlobalSettingsChanged(bool constructorcall = false)
        {
            // Set while this instance saves global settings itself, so its own save does not echo
            // back into this handler.
            if (IgnoreGlobalSettingsUpdate) return;

            bool GlobalSettingsSaveIsNeeded = false;
            bool PortsChanged = false;
            bool GlobalPortsChanged = false;
            bool active = false;
            bool scriptFileFullPath = false;

            // This checks whether all eight scripts are at defaults on both the global and the
            // local side. It decides which side wins when they differ.
            bool startPageGlobalHasDefaultValues = true;
            for (int i = 1; i <= 8; i++)
            {
                startPageGlobalHasDefaultValues &= GlobalHasDefaultValues(i);
            }

            bool startPageLocalHasDefaultValues = true;
            for (int i = 1; i <= 8; i++)
            {
                startPageLocalHasDefaultValues &= LocalHasDefaultValues(i);
            }

            if (GlobalSettings.globalSettings.backgroundScripts != null)
            {
                // Global is still at defaults but the per-key settings are not. The local values
                // are treated as older data and copied up into global settings, not overwritten by
                // defaults.
                if (startPageGlobalHasDefaultValues && !startPageLocalHasDefaultValues)
                {
                    for (int i = 1; i <= 8; i++)
                    {
                        // backgroundScripts is indexed from zero while script numbers run 1..8,
                        // hence i - 1. The array is assumed to hold at least eight entries.
                        GlobalSettings.globalSettings.backgroundScripts[i - 1].OutPort = GSV("selectedMidiOutPort", i);
                        GlobalSettings.globalSettings.backgroundScripts[i - 1].InPort = GSV("selectedMidiInPort", i);
                        GlobalSettings.globalSettings.backgroundScripts[i - 1].ScriptPath = GSV("scriptFileFullPath", i);
                        GlobalSettings.globalSettings.backgroundScripts[i - 1].IsActive = GBV("isActive", i);
                    }

                    // The save is awaited synchronously with the ignore flag raised, so the
                    // GlobalSettingsChanged event it triggers is dropped instead of re-entering
                    // this handler.
                    IgnoreGlobalSettingsUpdate = true;
                    GlobalSettings.SaveGlobalSettings(Connection).Wait();
                    IgnoreGlobalSettingsUpdate = false;
                }
                else
                {
                    for (int i = 1; i <= 8; i++)
                    {
                        if (GSV("selectedMidiOutPort", i) != GlobalSettings.globalSettings.backgroundScripts[i - 1].OutPort)
                        {
                            SSV("selectedMidiOutPort", i, GlobalSettings.globalSettings.backgroundScripts[i - 1].OutPort);
                            PortsChanged = true;
                        }
                        if (GSV("selectedMidiInPort", i) != GlobalSettings.globalSettings.backgroundScripts[i - 1].InPort)
                        {
                            SSV("selectedMidiInPort", i, GlobalSettings.globalSettings.backgroundScripts[i - 1].InPort);
                            PortsChanged = true;
                        }
                        if (GSV("scriptFileFullPath", i) != GlobalSettings.globalSettings.backgroundScripts[i - 1].ScriptPath)
                        {
                            SSV("scriptFileFullPath", i, GlobalSettings.globalSettings.backgroundScripts[i - 1].ScriptPath);
                            scriptFileFullPath = true;
                        }
                        if (GBV("isActive", i) != GlobalSettings.globalSettings.backgroundScripts[i - 1].IsActive)
                        {
                            SBV("isActive", i, GlobalSettings.globalSettings.backgroundScripts[i - 1].IsActive);
                            active = true;
                        }
                    }
                }
            }

            // The count is compared as text using the current culture, while
            // PrepareNumberOfGlobalPorts formats it with the invariant culture.
            if (GlobalSettings.globalSettings.numberOfGlobalPorts.ToString() != settings.selectednumberOfGlobalPorts)
            {
                settings.selectednumberOfGlobalPorts = GlobalSettings.globalSettings.numberOfGlobalPorts.ToString();
            }

            if (GlobalSettings.globalSettings.globalPorts != null)
            {
                for (int idx = 1; idx <= 30; idx++)
                {
                    // Global ports are matched by their fixed internal name "GlobalPort_N", not by
                    // position in the list. Slots with no entry keep their current local value.
                    DisplayMidiItem? item = GlobalSettings.globalSettings.globalPorts.FirstOrDefault(x => x.InternalName == $"GlobalPort_{idx}");
                    if (item != null)
                    {
                        if (GSV("selectedGlobalPort_", idx) != item.GlobalName)
                        {
                            SSV("selectedGlobalPort_", idx, item.GlobalName);
                            GlobalPortsChanged = true;
                        }
                    }
                }
            }

            // Script ports may be named after global ports, so renaming a global port requires
            // re-resolving the real ports of all eight scripts.
            if (GlobalPortsChanged)
            {
                for (int i = 1; i <= 8; i++)
                {
                    BackgroundScriptController.SetMidiPorts(i - 1, Tools.GetPort(GSV("selectedMidiInPort", i)), Tools.GetPort(GSV("selectedMidiOutPort", i)));
                }
            }

            if (active)
            {
                SetActiveState();
            }

            SetMackieDeviceOrder();

            if (IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:GlobalSettingsChanged [{Connection.ContextId} {LogSpec()}]");
                PrepareThings();
            }
        }

        private void SetActiveState()
        {
            for (int i = 1; i <= 8; i++)
            {
                BackgroundScriptController.SetActiveState(i - 1, GBV("isActive", i));
            }
        }

        private void SetMackieDeviceOrder()
        {
            List<int> deviceOrderList = new List<int>();

            for (int i = 0; i < GlobalSettings.globalSettings.selectedMCUMidiPorts.Count; i++)
            {
                // Only devices with both an input and an output port are passed on. A device with
                // just one side set is left out of the order.
                if (GlobalSettings.globalSettings.selectedMCUMidiPorts[i].InPort != MidiController.NoMidiInput && GlobalSettings.globalSettings.selectedMCUMidiPorts[i].OutPort != MidiController.NoMidiOutput)
                {
                    deviceOrderList.Add(GlobalSettings.globalSettings.selectedMCUMidiPorts[i].DeviceNr);
                }
            }

            //Order devices to Controller
            MCUDeviceController.Instance.SetDeviceOrder(deviceOrderList);
        }

        private bool GlobalHasDefaultValues(int idx)
        {
            // With no global script table yet, global never counts as default. This keeps the
            // local-to-global copy in GlobalSettingsChanged from running against a null array.
            if (GlobalSettings.globalSettings.backgroundScripts == null) return false;

            if (GlobalSettings.globalSettings.backgroundScripts[idx - 1].OutPort != MidiController.MidiOutDefaultPort) return false;
            if (GlobalSettings.globalSettings.backgroundScripts[idx - 1].InPort != MidiController.MidiInDefaultPort) return false;
            if (GlobalSettings.globalSettings.backgroundScripts[idx - 1].ScriptPath != string.Empty) return false;
            if (GlobalSettings.globalSettings.backgroundScripts[idx - 1].IsActive == true) return false;

            return true;
        }

        private bool LocalHasDefaultValues(int idx)
        {
            if (GSV("selectedMidiOutPort", idx) != MidiController.MidiOutDefaultPort) return false;
            if (GSV("selectedMidiInPort", idx) != MidiController.MidiInDefaultPort) return false;
            if (GSV("scriptFileFullPath", idx) != string.Empty) return false;
            if (GBV("isActive", idx)) return false;

            return true;
        }

        private void PrepareActiveFlags()
        {
            for (int i = 1; i <= 8; i++)
            {
                SBV("isActive", i, GlobalSettings.globalSettings.backgroundScripts[i - 1].IsActive);
            }
        }

        private void PrepareNumberOfGlobalPorts()
        {
            settings.selectednumberOfGlobalPorts = GlobalSettings.globalSettings.numberOfGlobalPorts.ToString(CultureInfo.InvariantCulture);
        }

        private void IntializeFilePaths()
        {
            for (int i = 1; i <= 8; i++)
            {
                SSV("scriptFileFullPath", i, Tools.ReplaceKnownPaths(GSV("scriptFileFullPath", i), true));
            }
        }

        #endregion

        #region MidiControllerEvents

        private void AddMidiControllerEvents()
        {
            MidiController.Instance.ProbeHealthChangedEvent += MidiController_ProbeHealthChangedEvent;
        }

        private void RemoveMidiControllerEvents()
        {
            MidiController.Instance.ProbeHealthChangedEvent -= MidiController_ProbeHealthChangedEvent;
        }

        private void MidiController_ProbeHealthChangedEvent(MidiController.ProbeHealthState state)
        {
            if (!IsVisibleInPropertyInspector) return;

            PrepareProbePortIcon();
            SendToPI();
        }

        #endregion

        #region StreamDeck Events

        void AddStreamDeckEvents()
        {
            RemoveStreamDeckEvents();

            Connection.OnPropertyInspectorDidDisappear += StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin += streamDeckConnection_OnSendToPlugin;
        }

        void RemoveStreamDeckEvents()
        {
            Connection.OnPropertyInspectorDidDisappear -= StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin -= streamDeckConnection_OnSendToPlugin;
        }

        private void streamDeckConnection_OnSendToPlugin(object sender, SDEventReceivedEventArgs<SendToPlugin> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "GlblSettingsBtn:OnSendToPlugin [" + Connection?.ContextId);

                // One message can carry several commands as separate JSON properties; each is
                // handled in order.
                List<JToken> tokens = e.Event.Payload.Children().ToList();

                foreach (JToken token in tokens)
                {
                    JProperty item = (JProperty)token;
                    string key = item.Name;
                    // Every value is read as a string. Numbers and bools from the property
                    // inspector are parsed per command below.
                    string value = item.Value.ToObject<string>();

                    if (key == "ViewLog")
                    {
                        IsVisibleInPropertyInspector = true; // The PI might not send this flag, in which case clear errors might break after pressing the log button.

                        StreamDeckLogger.MyLogger.OpenLogFile();
                    }
                    else if (key == "InitVSCode")
                    {
                        IsVisibleInPropertyInspector = true;
                        settings.VSCodeInitResult = JsFileController.PrepareVSCode();
                        SendToPI();
                    }
                    else if (key == "ClearLog")
                    {
                        IsVisibleInPropertyInspector = true; // The PI might not send this flag, in which case clear errors might break after pressing the log button.

                        StreamDeckLogger.MyLogger.ClearLogFile();
                    }
                    else if (key == "UploadLog")
                    {
                        IsVisibleInPropertyInspector = true; // The PI might not send this flag, in which case clear errors might break after pressing the log button.
                        FileStorage.UploadLogFileAsync(Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait();
                    }
                    else if (key == "Copy")
                    {
                        if (value == "id")
                        {
                            TextCopy.ClipboardService.SetText(GlobalSettings.globalSettings.LogID);
                        }
                    }
                    else if (key == "AllVariables" && value == "Delete")
                    {
                        VariableController.DeleteAllVariables();
                    }
                    else if (key == "ok")
                    {
                        GlobalSettings.SetAcknowledgedVersionNumber(Connection);
                        settings.versionMessage = string.Empty;
                        ShowHideThings();
                        SendToPI();
                    }
                    else if (key == "eev")
                    {
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("ExtendedVariableInfo.html");
                    }
                    else if (key == "ems")
                    {
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("MIDISystems.html");
                    }
                    else if (key == "RunInit")
                    {
                        // The script number is used from 1 with no range check, so only 1..8 map
                        // to an entry of scripts.
                        if (int.TryParse(value, out int script))
                        {
                            BackgroundScriptController.scripts[script - 1].HandleInitCommands(false);
                        }
                    }
                    else if (key == "Show")
                    {
                        
                        // "Dev_N" addresses surface device section N. A bare number addresses
                        // script section N.
                        if (value.StartsWith("Dev_"))
                        {
                            string js = value.Replace("Dev_", "");

                            if (int.TryParse(js, out int device))
                            {
                                SBV("showMackieSection_m_", device, true);
                                SBV("hideMackieSection_m_", device, false);
                            }
                        }
                        else if (value=="Restore")
                        {
                            // On Windows the restore and driver sections exclude each other:
                            // opening one collapses the other. Elsewhere restore stays always
                            // visible, so this is skipped.
                            if (Tools.IsWindows)
                            {
                                settings.showRestoreSection = true;
                                settings.hideRestoreSection = false;

                                settings.showMidiDriverSection = false;
                                settings.hideMidiDriverSection = true;
                            }
                        }
                        else if (value == "Driver")
                        {
                            settings.showMidiDriverSection = true;
                            settings.hideMidiDriverSection = false;

                            settings.showRestoreSection = false;
                            settings.hideRestoreSection = true;
                        }
                        else if (value=="GlobalPortsInfo")
                        {
                            settings.showGlobalPortInfoSection = true;
                            settings.hideGlobalPortInfoSection = false;
                        }
                        else if (value == "VarMode")     
                        {
                            settings.showVariableModeSection= true;
                            settings.hideVariableModeSection = false;
                            settings.showVSCodeInitSection=false;
                            settings.hideVSCodeInitSection = true;
                        }
                        else if (value == "VSCodeInit")
                        {
                            settings.showVSCodeInitSection = true;
                            settings.hideVSCodeInitSection = false;
                            settings.showVariableModeSection = false;
                            settings.hideVariableModeSection = true;
                        }
                        else if (value == "Example")     
                        {
                            settings.showExample = true;
                            settings.hideExample = false;

                        }
                        else
                        {
                            if (int.TryParse(value, out int script))
                            {
                                SBV("showScriptSection", script, true);
                                SBV("hideScriptSection", script, false);
                            }
                        }
                        SaveSettings();
                    }
                    else if (key == "Hide")
                    {
                        
                        if (value.StartsWith("Dev_"))
                        {
                            string js = value.Replace("Dev_", "");

                            if (int.TryParse(js, out int device))
                            {
                                SBV("showMackieSection_m_", device, false);
                                SBV("hideMackieSection_m_", device, true);
                            }
                        }
                        else if (value == "Restore")
                        {
                            if (Tools.IsWindows)
                            {
                                settings.showRestoreSection = false;
                                settings.hideRestoreSection = true;
                            }
                        }
                        else if (value == "Driver")
                        {
                            settings.showMidiDriverSection = false;
                            settings.hideMidiDriverSection = true;
                        }
                        else if (value == "GlobalPortsInfo")
                        {
                            settings.showGlobalPortInfoSection = false;
                            settings.hideGlobalPortInfoSection = true;
                        }
                        else if (value == "VarMode")     
                        {
                            // The variable-mode and VS Code init sections toggle as a pair, so
                            // hiding one shows the other.
                            settings.showVariableModeSection = false;
                            settings.hideVariableModeSection = true;
                            settings.showVSCodeInitSection = true;
                            settings.hideVSCodeInitSection = false;
                        }
                        else if (value == "VSCodeInit")     
                        {
                            settings.showVSCodeInitSection = false;
                            settings.hideVSCodeInitSection = true;
                            settings.showVariableModeSection = true;
                            settings.hideVariableModeSection = false;
                        }
                        else if (value == "Example")     
                        {
                            settings.showExample = false;
                            settings.hideExample = true;

                        }
                        else
                        {
                            if (int.TryParse(value, out int script))
                            {
                                SBV("showScriptSection", script, false);
                                SBV("hideScriptSection", script, true);
                            }
                        }
                        SaveSettings();
                    }
                    else if (key == "Drop")
                    {
                        // A drop arrives as "source>target", and only the last character of each
                        // side is read as the device number. For example "dev3>dev1" moves device
                        // 3 into slot 1. Only 1..8 are accepted, so a two-digit index is never
                        // read whole.
                        string[] kk = value.Split('>', StringSplitOptions.RemoveEmptyEntries);
                        if (kk.Length == 2)
                        {
                            string kk1 = kk[0];
                            int? kkr1 = Tools.GetNullableInt(kk1[kk1.Length - 1].ToString());
                            string kk2 = kk[1];
                            int? kkr2 = Tools.GetNullableInt(kk2[kk2.Length - 1].ToString());

                            if (kkr1.HasValue && kkr2.HasValue)
                            {
                                if (kkr1.Value > 0 && kkr1.Value < 9 && kkr2.Value > 0 && kkr2.Value < 9)
                                {
                                    // The target index is zero-based. Move shifts it down by one
                                    // when moving an item forward past its old slot.
                                    Move(GlobalSettings.globalSettings.selectedMCUMidiPorts, GlobalSettings.globalSettings.selectedMCUMidiPorts[kkr1.Value - 1], kkr2.Value - 1);

                                    for (int i = 0; i < GlobalSettings.globalSettings.selectedMCUMidiPorts.Count; i++)
                                    {
                                        // Device numbers are rewritten from list position after
                                        // the move, so DeviceNr always equals index + 1.
                                        GlobalSettings.globalSettings.selectedMCUMidiPorts[i].DeviceNr = i + 1; // Order by List-order
                                    }
                                    SaveGlobalSettings();
                                    GlobalSettings.NotifyAll();

                                    PrepareThings();

                                    SaveSettings();
                                }
                            }
                        }
                    }
                    else if (key == "Tab")
                    {
                        settings.SelectedTab = value;
                        GlobalSettings.globalSettings.GS_SelectedTab = value;
                        SaveGlobalSettings();

                        PrepareThings();
                        SaveSettings();
                    }
                    else if (key.Length == 3 && key.StartsWith("rb", StringComparison.Ordinal))
                    {
                        int scriptNumber = Tools.GetInt(key[key.Length - 1].ToString());
                        if (scriptNumber >= 1 && scriptNumber <= 8)
                        {
                            SSV("scriptFileFullPath", scriptNumber, string.Empty);
                            GlobalSettings.globalSettings.backgroundScripts[scriptNumber - 1].ScriptPath = string.Empty;
                            SaveGlobalSettings();
                            PrepareScriptPaths();
                            ShowHideThings();
                            SaveSettings();
                        }
                    }
                    else if (value == "propertyInspectorPresent")
                    {
                        //Skip first run.
                        if (!ConstructorRunning && settings != null && GlobalSettings.IsReceived)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:OnSendToPlugin [{Connection?.ContextId} {value}]");
                            IsVisibleInPropertyInspector = true;

                            SendPopupWindowToPI(GlobalSettings.NewsToDisplay(CurrentVersion, Connection));

                            // The VS Code init result is only shown until the pane is reopened.
                            settings.VSCodeInitResult = String.Empty;

                            PrepareThings();

                            SaveSettings();
                        }
                    }
                    else if (key == "DebugWindow")
                    {
                        if (int.TryParse(value, out int windowtoopen))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:OnSendToPlugin [{Connection?.ContextId} {value}]");

                            // value >0 : PI wants to open or move debug window to script nr
                            variableWindowToOpenId = windowtoopen;
                            ShowVariablesWindow().Wait();
                        }
                        else if (value == "No")
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:VariableWindow [{Connection?.ContextId} {value}]");

                            CloseVariablesWindow().Wait();
                        }
                        else if (value == "Ready")
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:VariableWindow [{Connection?.ContextId} {value}]");

                            SendVariablesToPropertyInspector().Wait();
                        }
                        else if (value.StartsWith("checkBoxChanged"))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:VariableWindow [{Connection?.ContextId} {value}]");

                            // Checkbox changes arrive as "checkBoxChanged|cN|bool". Parts other
                            // than three are ignored, but the variables are still re-sent below.
                            string[] kk = value.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            if (kk.Length == 3)
                            {
                                if (kk[1] == "c0")
                                {
                                    settings.showVariableType = bool.Parse(kk[2]);
                                    // With shared settings in use, vW_* is written; otherwise
                                    // vW_GS_* is written. GetSettingsForVariableWindow reads the
                                    // same split, so both sides must stay paired.
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_showType = settings.showVariableType;
                                    }
                                    else
                                    {
                                        GlobalSettings.globalSettings.vW_GS_showType = settings.showVariableType;
                                    }
                                }
                                if (kk[1] == "c1")
                                {
                                    settings.showVariableWindow_Local = bool.Parse(kk[2]);
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_Local = settings.showVariableWindow_Local;
                                    }
                                    else
                                    {
                                        GlobalSettings.globalSettings.vW_GS_Local = settings.showVariableWindow_Local;
                                    }
                                }
                                if (kk[1] == "c2")
                                {
                                    settings.showVariableWindow_RefGlobal = bool.Parse(kk[2]);
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_RefGlobal = settings.showVariableWindow_RefGlobal;
                                    }
                                    else
                                    {
                                        GlobalSettings.globalSettings.vW_GS_RefGlobal = settings.showVariableWindow_RefGlobal;
                                    }
                                }
                                if (kk[1] == "c3")
                                {
                                    settings.showVariableWindow_NonrefGlobal = bool.Parse(kk[2]);
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_NonrefGlobal = settings.showVariableWindow_NonrefGlobal;
                                    }
                                    else
                                    {
                                        GlobalSettings.globalSettings.vW_GS_NonrefGlobal = settings.showVariableWindow_NonrefGlobal;
                                    }
                                }
                                // c4 and c5 are radio choices: sorting by name and by value
                                // exclude each other, and the checkbox value is ignored.
                                if (kk[1] == "c4")
                                {
                                    settings.sortName = true;
                                    settings.sortValue = false;
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_sortName = settings.sortName;
                                        GlobalSettings.globalSettings.vW_sortValue = settings.sortValue;
                                    }
                                    else
                                    {
                                        GlobalSettings.globalSettings.vW_GS_sortName = settings.sortName;
                                        GlobalSettings.globalSettings.vW_GS_sortValue = settings.sortValue;
                                    }
                                }
                                if (kk[1] == "c5")
                                {
                                    settings.sortName = false;
                                    settings.sortValue = true;
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_sortName = settings.sortName;
                                        GlobalSettings.globalSettings.vW_sortValue = settings.sortValue;
                                    }
                                    else
                                    {
                                        GlobalSettings.globalSettings.vW_GS_sortName = settings.sortName;
                                        GlobalSettings.globalSettings.vW_GS_sortValue = settings.sortValue;
                                    }
                                }

                                if (kk[1] == "c6")
                                {
                                    settings.sortType = bool.Parse(kk[2]);
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_sortType = settings.sortType;
                                    }
                                    else
                                    {
                                        GlobalSettings.globalSettings.vW_GS_sortType = settings.sortType;
                                    }
                                }
                                // c7 and c8 pick which set of window options is used. The choice
                                // is always stored in the vW_GS_ flags.
                                if (kk[1] == "c7")
                                {
                                    settings.useGlobalVariableWindowSettings = true;
                                    settings.useLocalVariableWindowSettings = false;
                                    GlobalSettings.globalSettings.vW_GS_useLocal = settings.useLocalVariableWindowSettings;
                                    GlobalSettings.globalSettings.vW_GS_useGlobal = settings.useGlobalVariableWindowSettings;
                                }
                                if (kk[1] == "c8")
                                {
                                    settings.useGlobalVariableWindowSettings = false;
                                    settings.useLocalVariableWindowSettings = true;
                                    GlobalSettings.globalSettings.vW_GS_useLocal = settings.useLocalVariableWindowSettings;
                                    GlobalSettings.globalSettings.vW_GS_useGlobal = settings.useGlobalVariableWindowSettings;
                                }
                            }
                            GlobalSettings.SaveGlobalSettings(Connection);
                            GetSettingsForVariableWindow();
                            SaveSettings();

                            // This indexes with variableWindowOpenId - 1, so it expects a window
                            // to be open (id 1..8). With the id still 0 the index is -1.
                            VariableWindowController.SendVariablesToPropertyInspector(BackgroundScriptController.scripts[variableWindowOpenId - 1].ContextId,
                                                                                      BackgroundScriptController.scripts[variableWindowOpenId - 1],
                                                                                      Connection,
                                                                                      settings.showVariableWindow_Local,
                                                                                      settings.showVariableWindow_RefGlobal,
                                                                                      settings.showVariableWindow_NonrefGlobal,
                                                                                      settings.showVariableType,
                                                                                      settings.sortName,
                                                                                      settings.sortValue,
                                                                                      settings.sortType,
                                                                                      settings.useGlobalVariableWindowSettings,
                                                                                      settings.useLocalVariableWindowSettings,
                                                                                     "bg scripts",
                                                                                     "Script variables, Background script " + variableWindowOpenId.ToString());
                        }
                    }
                    else if (key == "LogFileInformation")
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:LogFileInfo [{Connection?.ContextId} {value}]");
                        IsVisibleInPropertyInspector = true;

                        SendPopupWindowToPI("LogFileInformation.html");
                    }
                }
            }

        }

        private void GetSettingsForVariableWindow()
        {
            // When neither window-setting mode is set in global settings, shared settings are
            // selected, keeping exactly one mode true.
            if (!GlobalSettings.globalSettings.vW_GS_useGlobal && !GlobalSettings.globalSettings.vW_GS_useLocal)
            {
                GlobalSettings.globalSettings.vW_GS_useGlobal = true;
                GlobalSettings.globalSettings.vW_GS_useLocal = false;
            }

            settings.useGlobalVariableWindowSettings = GlobalSettings.globalSettings.vW_GS_useGlobal;
            settings.useLocalVariableWindowSettings = GlobalSettings.globalSettings.vW_GS_useLocal;

            if (GlobalSettings.globalSettings.vW_GS_useGlobal)
            {
                settings.showVariableType = GlobalSettings.globalSettings.vW_showType;
                settings.showVariableWindow_Local = GlobalSettings.globalSettings.vW_Local;
                settings.showVariableWindow_RefGlobal = GlobalSettings.globalSettings.vW_RefGlobal;
                settings.showVariableWindow_NonrefGlobal = GlobalSettings.globalSettings.vW_NonrefGlobal;
                settings.sortName = GlobalSettings.globalSettings.vW_sortName;
                settings.sortType = GlobalSettings.globalSettings.vW_sortType;
                settings.sortValue = GlobalSettings.globalSettings.vW_sortValue;
            }
            else
            {
                settings.showVariableType = GlobalSettings.globalSettings.vW_GS_showType;
                settings.showVariableWindow_Local = GlobalSettings.globalSettings.vW_GS_Local;
                settings.showVariableWindow_RefGlobal = GlobalSettings.globalSettings.vW_GS_RefGlobal;
                settings.showVariableWindow_NonrefGlobal = GlobalSettings.globalSettings.vW_GS_NonrefGlobal;
                settings.sortName = GlobalSettings.globalSettings.vW_GS_sortName;
                settings.sortType = GlobalSettings.globalSettings.vW_GS_sortType;
                settings.sortValue = GlobalSettings.globalSettings.vW_GS_sortValue;
            }
        }

        private async Task ShowVariablesWindow()
        {
            // Already showing the requested script, so nothing is sent.
            if (variableWindowOpenId == variableWindowToOpenId) return;

            if (variableWindowOpenId == 0)
            {
                // No window open. Open one
                await VariableWindowController.ShowVariablesWindow(Connection);
                // The id is set only after the window was opened, so a failed open leaves the
                // state at "no window".
                variableWindowOpenId = variableWindowToOpenId;
            }
            else
            {
                // A window is already open. Send new context id, to move debug window to that scripts variables. 
                variableWindowOpenId = variableWindowToOpenId;
                await SendVariablesToPropertyInspector();
            }
        }

        private async Task CloseVariablesWindow()
        {
            if (variableWindowOpenId == 0) return;

            await VariableWindowController.CloseVariablesWindow(Connection);
            variableWindowOpenId = 0;
        }

        private async Task SendVariablesToPropertyInspector()
        {
            if (variableWindowOpenId == 0) return;

            GetSettingsForVariableWindow();
            await VariableWindowController.SendVariablesToPropertyInspector(BackgroundScriptController.scripts[variableWindowOpenId - 1].ContextId,
                                                                            BackgroundScriptController.scripts[variableWindowOpenId - 1],
                                                                            Connection,
                                                                            settings.showVariableWindow_Local,
                                                                            settings.showVariableWindow_RefGlobal,
                                                                            settings.showVariableWindow_NonrefGlobal,
                                                                            settings.showVariableType,
                                                                            settings.sortName,
                                                                            settings.sortValue,
                                                                            settings.sortType,
                                                                            settings.useGlobalVariableWindowSettings,
                                                                            settings.useLocalVariableWindowSettings,
                                                                            "bg scripts",
                                                                            "Script variables, Background script " + variableWindowOpenId.ToString());
        }

        /// <summary>
        /// Moves item to newIndex while keeping the other items in order. Example: moving index 0
        /// to index 2 in [A,B,C,D] removes A, lowers the target to 1, and gives [B,A,C,D].
        /// </summary>
        private static void Move(List<GlobalMCUItem> list, GlobalMCUItem item, int newIndex)
        {
            if (item != null)
            {
                var oldIndex = list.IndexOf(item);
                if (oldIndex > -1)
                {
                    list.RemoveAt(oldIndex);
                    // After RemoveAt the later elements shift down by one, so a forward target
                    // must shift too.
                    if (newIndex > oldIndex) newIndex--;
                    list.Insert(newIndex, item);
                }
            }
        }

        void ShowHideThings()
        {
            settings.ShowNewVersionMessage = GlobalSettings.CheckIfUpdatedVersionIsAvailable(CurrentVersion, out string versiondata);
            settings.versionMessage = settings.ShowNewVersionMessage ? versiondata : string.Empty;

            for (int i = 1; i <= 8; i++)
            {
                SBV("showRemoveButton", i, !string.IsNullOrWhiteSpace(GSV("scriptFileFullPath", i))); //srb
                // The init button label depends on the engine type of the script.
                SSV("runInitButtonText", i, BackgroundScriptController.scripts.ElementAtOrDefault(i - 1) is ScriptEngine_midiScript ? "Run (init) commands" : "Run OnInit()");
            }
        }

        private void StreamDeckConnection_OnPropertyInspectorDidDisappear(object sender, SDEventReceivedEventArgs<BarRaider.SdTools.Events.PropertyInspectorDidDisappear> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "GlblSettingsBtn:PIDidDisappear [" + Connection?.ContextId + "]");
                IsVisibleInPropertyInspector = false;
                VariableWindowController.SetWindowClosed(Connection);

                // -1 differs from every script number and from 0, so the next open request is
                // never mistaken for the current window.
                variableWindowOpenId = 0;
                variableWindowToOpenId = -1;
                // Saves deferred while the pane was open, such as keyword edits, are written when
                // it closes.
                DoPendingSave();
            }
        }

        bool pendingSave = false;
        bool pendingGlobalSave = false;
        void DoPendingSave()
        {
            // A not yet performed save, will be done when the window closes.
            if (pendingSave) SaveSettings();
            if (pendingGlobalSave) SaveGlobalSettings();
        }

        /// <summary>
        /// Each step reads global settings into the per-key object. EnableSections and
        /// ShowHideThings come last because they derive visibility from the values set before them.
        /// </summary>
        private void PrepareThings(bool sendToPI = true)
        {
            PrepareDropDowns();
            // Active flags are read straight from the global table, so the global values always
            // win on display.
            PrepareActiveFlags();

            PrepareScriptPaths();
            PrepareLoggingCheckbox();
            PrepareNumberOfInternalPorts();
            PrepareMessages();

            PrepareStateRestore();
            PrepareMidiDriver();
            PrepareScriptSettings();
            PrepareTabs();
            PrepareNumberOfGlobalPorts();

            PrepareMisc();

            EnableSections();
            ShowHideThings();

            if (sendToPI) SendToPI();
        }

        private void PrepareTabs()
        {
            settings.SelectedTab = GlobalSettings.globalSettings.GS_SelectedTab;
            settings.IsWindows = Tools.IsWindows;
        }

        private void PrepareStateRestore()
        {
            //Restore state on Stream Deck startup
            settings.Restore_Enable = GlobalSettings.globalSettings.Restore_Enable;
            settings.Restore_Interval = GlobalSettings.globalSettings.Restore_Interval.ToString();
            settings.Restore_MaxAge = GlobalSettings.globalSettings.Restore_MaxAge.ToString();
        }

        private void PrepareMidiDriver()
        {
            settings.MidiDriver_Legacy = GlobalSettings.globalSettings.MidiTransport == eMidiTransport.Legacy;
            settings.MidiDriver_WinRT = GlobalSettings.globalSettings.MidiTransport == eMidiTransport.WinRT;
            settings.MidiDriver_MIDIService = GlobalSettings.globalSettings.MidiTransport == eMidiTransport.MIDIService;
        }

        private void PrepareNumberOfInternalPorts()
        {
            settings.numberOfInternalPorts = GlobalSettings.globalSettings.numberOfInternalPorts.ToString();
        }

        private void DawController_PortChangedEvent()
        {
            PrepareScriptMidiInPorts();
            PrepareScriptMidiOutPorts();
            SendToPI();
        }
        #endregion

        #region Override Methods

        public override void KeyPressed(KeyPayload payload) 
        {
        }

        public override void KeyReleased(KeyPayload payload) 
        { 
        }

        public override void OnTick() 
        {
        }

        public override void ReceivedSettings(ReceivedSettingsPayload payload)
        {
            bool settingschanged = false;

            // Settings only arrive from an open property inspector, so this marks it visible.
            IsVisibleInPropertyInspector = true;

            bool mainExtenderChanged = false;
            bool settingSaveIsDelayed = false;
            bool saveGlobal = false;

            List<JToken> tokens = payload.Settings.Children().ToList();

            foreach (JToken token in tokens)
            {
                JProperty item = (JProperty)token;
                string key = item.Name;
                string value = item.Value.ToObject<string>();
                int idx;
                // Keys "sgp_N" can have two-digit indexes, so N is parsed whole. Every other key
                // uses only its last character, giving indexes 1..9.
                if(key.StartsWith("sgp_", StringComparison.Ordinal)&& int.TryParse( key.AsSpan(4), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out idx))
                {

                }
                else idx = Tools.GetInt(key[key.Length - 1].ToString());

                switch (key)
                {
                    case "smo1":
                    case "smo2":
                    case "smo3":
                    case "smo4":
                    case "smo5":
                    case "smo6":
                    case "smo7":
                    case "smo8":
                        //scriptsettings midiout
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (value != GSV("selectedMidiOutPort", idx))
                            {
                                LogChange("selectedMidiOutPort", idx, GSV("selectedMidiOutPort", idx), value);
                                SSV("selectedMidiOutPort", idx, value);
                                GlobalSettings.globalSettings.backgroundScripts[idx - 1].OutPort = value;
                                settingschanged = true;
                            }
                        }
                        break;
                    case "smi1":
                    case "smi2":
                    case "smi3":
                    case "smi4":
                    case "smi5":
                    case "smi6":
                    case "smi7":
                    case "smi8":
                        //scriptsettings midiin
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (value != GSV("selectedMidiInPort", idx))
                            {
                                LogChange("selectedMidiInPort", idx, GSV("selectedMidiInPort", idx), value);
                                SSV("selectedMidiInPort", idx, value);
                                GlobalSettings.globalSettings.backgroundScripts[idx - 1].InPort = value;
                                settingschanged = true;
                            }
                        }
                        break;
                    case "sf1":
                    case "sf2":
                    case "sf3":
                    case "sf4":
                    case "sf5":
                    case "sf6":
                    case "sf7":
                    case "sf8":
                        //scriptsettings scriptfile
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // Browsers report picked files as "C:\fakepath\name". The value is
                            // URL-decoded and that prefix is removed.
                            string valueFileName = Uri.UnescapeDataString(value).Replace("C:\\fakepath\\", "");
                            if (valueFileName != GSV("scriptFileFullPath", idx))
                            {
                                LogChange("scriptFileFullPath", idx, GSV("scriptFileFullPath", idx), valueFileName);
                                SSV("scriptFileFullPath", idx, valueFileName);
                                GlobalSettings.globalSettings.backgroundScripts[idx - 1].ScriptPath = valueFileName;
                                settingschanged = true;
                            }
                        }
                        break;
                    case "ia1":
                    case "ia2":
                    case "ia3":
                    case "ia4":
                    case "ia5":
                    case "ia6":
                    case "ia7":
                    case "ia8":
                        //scriptsettings isActive
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool isActive))
                            {
                                if (GBV("isActive", idx) != isActive)
                                {
                                    LogChange("isActive", idx, GSV("isActive", idx), isActive.ToString());
                                    SBV("isActive", idx, isActive);
                                    GlobalSettings.globalSettings.backgroundScripts[idx - 1].IsActive = isActive;
                                    settingschanged = true;
                                }
                            }
                        }
                        break;
                    case "nip":
                        //scriptsettings numberOfInternalPorts
                        if (!string.IsNullOrWhiteSpace(value) && settings.numberOfInternalPorts != value)
                        {
                            if (int.TryParse(value, out int noOfPorts))
                            {
                                LogChange("numberOfInternalPorts", null, settings.numberOfInternalPorts, value);
                                settings.numberOfInternalPorts = value;
                                GlobalSettings.globalSettings.numberOfInternalPorts = noOfPorts; // Save to global right away.
                                settingschanged = true;
                            }
                        }
                        break;
                    case "rs_1":
                        //statemanagement startup
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool enable))
                            {
                                if (enable != settings.Restore_Enable)
                                {
                                    LogChange("Restore_Enable", null, settings.Restore_Enable.ToString(), value);
                                    settings.Restore_Enable = enable;
                                    GlobalSettings.globalSettings.Restore_Enable = enable;
                                    MidiStateController.Instance.SetSaveState(GlobalSettings.globalSettings.Restore_Enable, Tools.MidiStateFilePath, GlobalSettings.globalSettings.Restore_Interval, GlobalSettings.globalSettings.Restore_MaxAge);
                                    settingschanged = true;
                                }
                            }
                        }
                        break;
                    case "rs_2":
                        //statemanagement restore interval
                        if (!string.IsNullOrWhiteSpace(value) && settings.Restore_Interval != value)
                        {
                            if (int.TryParse(value, out int ms))
                            {
                                LogChange("Restore_Interval", idx, settings.Restore_Interval, ms.ToString());
                                settings.Restore_Interval = value;
                                GlobalSettings.globalSettings.Restore_Interval = ms;
                                MidiStateController.Instance.SetSaveState(GlobalSettings.globalSettings.Restore_Enable, Tools.MidiStateFilePath, GlobalSettings.globalSettings.Restore_Interval, GlobalSettings.globalSettings.Restore_MaxAge);
                                settingschanged = true;
                            }
                        }
                        break;
                    case "rs_3":
                        //statemanagement max age
                        if (!string.IsNullOrWhiteSpace(value) && settings.Restore_MaxAge != value)
                        {
                            if (int.TryParse(value, out int ms))
                            {
                                LogChange("Restore_MaxAge", idx, settings.Restore_MaxAge, ms.ToString());
                                settings.Restore_MaxAge = value;
                                GlobalSettings.globalSettings.Restore_MaxAge = ms;
                                MidiStateController.Instance.SetSaveState(GlobalSettings.globalSettings.Restore_Enable, Tools.MidiStateFilePath, GlobalSettings.globalSettings.Restore_Interval, GlobalSettings.globalSettings.Restore_MaxAge);
                                settingschanged = true;
                            }
                        }
                        break;
                    case "smo_1":
                    case "smo_2":
                    case "smo_3":
                    case "smo_4":
                    case "smo_5":
                    case "smo_6":
                    case "smo_7":
                    case "smo_8":
                        //mackiesettings midiout
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (value != GSV("selectedMidiOutPort_m_", idx))
                            {
                                LogChange("selectedMidiOutPort_m_", idx, GSV("selectedMidiOutPort_m_", idx), value);
                                SSV("selectedMidiOutPort_m_",idx, value);
                                GlobalSettings.globalSettings.selectedMCUMidiPorts[idx - 1].OutPort = value;
                                GlobalSettings.NotifyAll();
                                settingschanged = true;
                            }
                        }
                        break;
                    case "smi_1":
                    case "smi_2":
                    case "smi_3":
                    case "smi_4":
                    case "smi_5":
                    case "smi_6":
                    case "smi_7":
                    case "smi_8":
                        //mackiesettings midiin
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (value != GSV("selectedMidiInPort_m_", idx))
                            {
                                LogChange("selectedMidiInPort_m_", idx, GSV("selectedMidiInPort_m_", idx), value);
                                SSV("selectedMidiInPort_m_", idx, value);
                                GlobalSettings.globalSettings.selectedMCUMidiPorts[idx - 1].InPort = value;
                                GlobalSettings.NotifyAll();
                                settingschanged = true;
                            }
                        }
                        break;
                    case "dtm_1":
                    case "dtm_2":
                    case "dtm_3":
                    case "dtm_4":
                    case "dtm_5":
                    case "dtm_6":
                    case "dtm_7":
                    case "dtm_8":
                        //mackiesettings main extender
                        if (!string.IsNullOrWhiteSpace(value) && !mainExtenderChanged)
                        {
                            if (bool.TryParse(value, out bool isMain))
                            {
                                if (isMain != GBV("DeviceTypeMain_m_", idx))
                                {
                                    LogChange("DeviceTypeMain_m_", idx, GBV("DeviceTypeMain_m_", idx).ToString(), value);
                                    LogChange("DeviceTypeExtender_m_", idx, GBV("DeviceTypeExtender_m_", idx).ToString(), (!isMain).ToString());

                                    SBV("DeviceTypeMain_m_", idx, isMain);
                                    SBV("DeviceTypeExtender_m_", idx, !isMain);

                                    GlobalSettings.globalSettings.selectedMCUMidiPorts[idx - 1].IsExtender = !isMain;
                                    settingschanged = true;
                                    mainExtenderChanged = true;
                                }
                            }
                        }
                        break;
                    case "dte_1":
                    case "dte_2":
                    case "dte_3":
                    case "dte_4":
                    case "dte_5":
                    case "dte_6":
                    case "dte_7":
                    case "dte_8":
                        //mackiesettings main extender
                        if (!string.IsNullOrWhiteSpace(value) && !mainExtenderChanged)
                        {
                            if (bool.TryParse(value, out bool isExtender))
                            {
                                if (isExtender != GBV("DeviceTypeExtender_m_", idx))
                                {
                                    LogChange("DeviceTypeMain_m_", idx, GBV("DeviceTypeMain_m_", idx).ToString(), (!isExtender).ToString());
                                    LogChange("DeviceTypeExtender_m_", idx, GBV("DeviceTypeExtender_m_", idx).ToString(), value);

                                    SBV("DeviceTypeExtender_m_", idx, isExtender);
                                    SBV("DeviceTypeMain_m_", idx, !isExtender);

                                    GlobalSettings.globalSettings.selectedMCUMidiPorts[idx - 1].IsExtender = isExtender;
                                    settingschanged = true;
                                    mainExtenderChanged = true;
                                }
                            }
                        }
                        break;
                    case "sngp":
                        if (!string.IsNullOrWhiteSpace(value) && settings.selectednumberOfGlobalPorts != value)
                        {
                            if (int.TryParse(value, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var noOfPorts))
                            {
                                LogChange("selectednumberOfGlobalPorts", null, settings.selectednumberOfGlobalPorts, noOfPorts.ToString(CultureInfo.InvariantCulture));
                                settings.selectednumberOfGlobalPorts = noOfPorts.ToString(CultureInfo.InvariantCulture); 
                                GlobalSettings.globalSettings.numberOfGlobalPorts = noOfPorts;
                                settingschanged = true;
                                PrepareGlobalPorts();
                            }
                        }
                        break;
                    case "sgp_1":
                    case "sgp_2":
                    case "sgp_3":
                    case "sgp_4":
                    case "sgp_5":
                    case "sgp_6":
                    case "sgp_7":
                    case "sgp_8":
                    case "sgp_9":
                    case "sgp_10":
                    case "sgp_11":
                    case "sgp_12":
                    case "sgp_13":
                    case "sgp_14":
                    case "sgp_15":
                    case "sgp_16":
                    case "sgp_17":
                    case "sgp_18":
                    case "sgp_19":
                    case "sgp_20":
                    case "sgp_21":
                    case "sgp_22":
                    case "sgp_23":
                    case "sgp_24":
                    case "sgp_25":
                    case "sgp_26":
                    case "sgp_27":
                    case "sgp_28":
                    case "sgp_29":
                    case "sgp_30":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            int portIdx = idx;
                            if (portIdx < 1 || portIdx > 30)
                            {
                                break;
                            }

                            if (value != GSV("selectedGlobalPort_", portIdx))
                            {
                                LogChange("selectedGlobalPort_", portIdx, GSV("selectedGlobalPort_", portIdx), value);
                                SSV("selectedGlobalPort_", portIdx, value);
                                GlobalSettings.globalSettings.SaveGlobalPort(value, portIdx);
                                settingschanged = true;
                            }
                        }
                        break;
                    case "gpp_1":
                        //globalports save top
                        bool.TryParse(value, out bool gpp_1);
                        if (gpp_1)
                        {
                            if (gpp_1 != settings.showGlobalPortsAtTop)
                            {
                                LogChange("showGlobalPortsAtTop", null, settings.showGlobalPortsAtTop.ToString(), value);
                                settings.showGlobalPortsAtTop = true;
                                settings.showGlobalPortsAtBottom = false;
                                settings.showOnlyGlobalPorts = false;
                                GlobalSettings.globalSettings.showGlobalPortsAtTop = true;
                                GlobalSettings.globalSettings.showOnlyGlobalPorts = false;
                                settingschanged = true;
                            }
                        }
                        break;
                    case "gpp_2":
                        //globalports save bottom
                        bool.TryParse(value, out bool gpp_2);
                        if (gpp_2)
                        {
                            // The ternary returns the comparison result unchanged, so this is a
                            // plain inequality test.
                            if (gpp_2 != settings.showGlobalPortsAtBottom? true:false)
                            {
                                LogChange("showGlobalPortsAtBottom", null, settings.showGlobalPortsAtBottom.ToString(), value);
                                settings.showGlobalPortsAtTop = false;
                                settings.showGlobalPortsAtBottom = true;
                                settings.showOnlyGlobalPorts = false;
                                GlobalSettings.globalSettings.showGlobalPortsAtTop = false;
                                GlobalSettings.globalSettings.showOnlyGlobalPorts = false;
                                settingschanged = true;
                            }
                        }
                        break;
                    case "gpp_4":
                        //globalports save only
                        bool.TryParse(value, out bool gpp_4);
                        if (gpp_4)
                        {
                            if (gpp_4 != settings.showOnlyGlobalPorts? true:false)
                            {
                                LogChange("showOnlyGlobalPorts", null, settings.showOnlyGlobalPorts.ToString(), value);
                                settings.showGlobalPortsAtTop = false;
                                settings.showGlobalPortsAtBottom = false;
                                settings.showOnlyGlobalPorts = true;
                                GlobalSettings.globalSettings.showGlobalPortsAtTop = false;
                                GlobalSettings.globalSettings.showOnlyGlobalPorts = true;
                                settingschanged = true;
                            }
                        }
                        break;
                    case "eptv":
                        //advanced tab typedvariables
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool useTypedVariables))
                            {
                                if (useTypedVariables != settings.useTypedVariables)
                                {
                                    LogChange("useTypedVariables", null, settings.useTypedVariables.ToString(), value);
                                    settings.useTypedVariables = useTypedVariables;
                                    GlobalSettings.globalSettings.useTypedVariables = useTypedVariables;
                                    settingschanged = true;
                                }
                            }
                        }
                        break;
                    case "efpv":
                        //advanced tab floatingpointvariables
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool useFloatingPointVariables))
                            {
                                if (useFloatingPointVariables != settings.useFloatingPointVariables)
                                {
                                    LogChange("useFloatingPointVariables", null, settings.useFloatingPointVariables.ToString(), value);
                                    settings.useFloatingPointVariables = useFloatingPointVariables;
                                    settings.useLegacyVariables = !useFloatingPointVariables;
                                    GlobalSettings.globalSettings.useFloatingPointVariables = useFloatingPointVariables;
                                    settingschanged = true;
                                }
                            }
                        }
                        break;
                    case "elv":
                        //advanced tab legacy variables
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool useLegacyVariables))
                            {
                                if (useLegacyVariables != settings.useLegacyVariables)
                                {
                                    LogChange("useLegacyVariables", null, settings.useLegacyVariables.ToString(), value);
                                    settings.useLegacyVariables = useLegacyVariables;
                                    settings.useFloatingPointVariables = !useLegacyVariables;
                                    settingschanged = true;
                                }
                            }
                        }
                        break;
                    case "md_1":
                        //midi legacy check box
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool isLegacy))
                            {
                                if (isLegacy != settings.MidiDriver_Legacy)
                                {
                                    LogChange("MidiDriver_Legacy", null, settings.MidiDriver_Legacy.ToString(), value);
                                    settings.MidiDriver_Legacy = isLegacy;

                                    // Each driver checkbox only selects its own transport when it
                                    // is ticked. Unticking one leaves the transport as it was.
                                    if (isLegacy) GlobalSettings.globalSettings.MidiTransport = eMidiTransport.Legacy;

                                    settingschanged = true;
                                }
                            }
                        }
                        break;
                    case "md_2":
                        //midi winrt check box
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool isWinRT))
                            {
                                if (isWinRT != settings.MidiDriver_WinRT)
                                {
                                    LogChange("MidiDriver_WinRT", null, settings.MidiDriver_WinRT.ToString(), value);
                                    settings.MidiDriver_WinRT = isWinRT;

                                    if (isWinRT) GlobalSettings.globalSettings.MidiTransport = eMidiTransport.WinRT;

                                    settingschanged = true;
                                }
                            }
                        }
                        break;
                    case "md_3":
                        //midi midiservice check box
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool isMIDIService))
                            {
                                if (isMIDIService != settings.MidiDriver_MIDIService)
                                {
                                    LogChange("MidiDriver_MIDIService", null, settings.MidiDriver_MIDIService.ToString(), value);
                                    settings.MidiDriver_MIDIService = isMIDIService;

                                    if (isMIDIService) GlobalSettings.globalSettings.MidiTransport = eMidiTransport.MIDIService;

                                    settingschanged = true;
                                }
                            }
                        }
                        break;
                    case "spp":
                        //global selectedProbePort
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (value != settings.selectedProbePort)
                            {
                                LogChange("SelectedProbePort", null, settings.selectedProbePort, value);
                                settings.selectedProbePort = value;
                                GlobalSettings.globalSettings.SelectedProbePort = value;
                                // The new probe port is handed to the MIDI controller directly so
                                // it applies without waiting for a restart.
                                MidiController.Instance.loopbackProbePort = value;
                                settingschanged = true;
                            }
                        }
                        break;
                    case "akw":
                        // Advanced tab Keywords. 
                        if (value != settings.AdvancedKeywords)
                        {
                            LogChange("AdvancedKeywords", null, settings.AdvancedKeywords, value);
                            settings.AdvancedKeywords = value;
                            GlobalSettings.globalSettings.Keywords = value;
                            GlobalSettings.DecipherAdvancedKeyWords();
                            settingschanged = true;
                            // Keyword edits arrive per keystroke. Both saves are deferred to the
                            // save thread or to the pane closing instead of saving each change.
                            settingSaveIsDelayed = true;
                            delayedGlobalSave = true;
                            pendingSave = true;
                            pendingGlobalSave = true;
                            saveGlobal = true;
                        }
                        break;
                    case "el":
                    case "enableLogging":
                        // bool.Parse throws on a malformed value, unlike the TryParse used for the
                        // other keys.
                        bool configEnableLogging = bool.Parse(value);
                        settings.enableLogging = configEnableLogging;
                        if (settings.enableLogging) StreamDeckLogger.MyLogger.CreateLogTriggerFile(); else StreamDeckLogger.MyLogger.DeleteLogTriggerFile();
                        break;

                    default:
                        break;
                }

            }

            // A delayed keyword save holds back the immediate global save for every change in this
            // message, not only the keyword one.
            if (settingschanged && !saveGlobal)
            {
                GlobalSettings.DecipherAdvancedKeyWords();
                SaveGlobalSettings();
                delayedGlobalSave = false;
                pendingGlobalSave = false;
            }

            PrepareThings();

            if (!settingSaveIsDelayed)
            {
                SaveSettings();
            }
        }

        void SaveHandler(object token)
        {
            try
            {
                CancellationToken cancellationToken = (CancellationToken)token;
                // Waits up to one second; a cancellation during the wait skips the save, which
                // debounces rapid edits.
                WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(1000));

                if (cancellationToken.IsCancellationRequested) return;
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:SaveHandler [{Connection?.ContextId} saving settings]");
                SaveSettings();

                if (delayedGlobalSave)
                {
                    GlobalSettings.DecipherAdvancedKeyWords();
                    SaveGlobalSettings();
                    delayedGlobalSave = false;
                }
            }
            catch
            {
            }

        }

        private void PrepareMisc()
        {
            settings.AdvancedKeywords = GlobalSettings.globalSettings.Keywords;
        }

        #region Log Methods

        void LogChange(string name, int? idx, string oldvalue, string value)
        {
            string idxItem = idx.HasValue ? idx.ToString() : string.Empty;
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:ReceivedSettings [{Connection.ContextId} '{name}{idxItem}' - '{oldvalue}' => '{value}']");
        }

        #endregion
        public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload)
        {
            GlobalSettings.ReceivedGlobalSettings(payload);
        }

        #endregion

        #region Prepare

        private void PrepareDropDowns()
        {
            PrepareScriptMidiOutPorts();
            PrepareScriptMidiInPorts();
            PrepareMackieMidiOutPorts();
            PrepareMackieMidiInPorts();
            PrepareMackieExtenders();
            PrepareGlobalPorts();
            PrepareProbePorts();
            PrepareProbePortIcon();
        }

        private void PrepareLoggingCheckbox()
        {
            settings.enableLogging = StreamDeckLogger.MyLogger.ShouldILog;
            // The ID is wrapped in markup for the pane. The raw ID used for copying comes from
            // global settings.
            settings.LogID = settings.LogID = $"<span class='ts-highlight4'>{GlobalSettings.globalSettings.LogID}</span>";
        }

        void PrepareMessages()
        {
            for (int i = 1; i <= 8; i++)
            {
                string message = BackgroundScriptController.GetMessage(i, out bool newmessage);
                SBV("showScriptMessage", i, newmessage);
                SSV("scriptMessage", i, message);
            }
        }

        private void PrepareScriptSettings()
        {
            settings.useFloatingPointVariables = GlobalSettings.globalSettings.useFloatingPointVariables;
            settings.useLegacyVariables = !GlobalSettings.globalSettings.useFloatingPointVariables;
        }

        private void PrepareGlobalPorts()
        {
            List<DisplayMidiItem> allOut = Tools.GetOutPortList(false);
            List<DisplayMidiItem> allIn = Tools.GetInPortList(false);
            // Inputs and outputs are merged into one list. Duplicate names keep the output entry,
            // which comes first in the concatenation.
            List<DisplayMidiItem> all = allOut.Concat(allIn)
                                             .GroupBy(item => item.Name)
                                             .Select(group => group.First())
                                             .OrderBy(item => item.Name)
                                             .ToList();

            all.Insert(0, new DisplayMidiItem(MidiController.NoMidiOutput, MidiController.NoMidiOutput));
            all.Insert(0, new DisplayMidiItem(MidiController.NoMidiInput, MidiController.NoMidiInput));
            // Inserted in reverse, so the final order is "Not used", no-input, no-output, then the
            // ports.
            all.Insert(0, new DisplayMidiItem("Not used", "Not used"));

            for (int idx = 1; idx <= GlobalSettings.globalSettings.numberOfGlobalPorts; idx++)
            {
                // Each slot gets its own copy, so a "(Not found)" entry added for one slot does
                // not appear in the others.
                List<DisplayMidiItem> displayList = all.ToList();
                string selected = GSV("selectedGlobalPort_", idx)?.Trim() ?? string.Empty;

                if (!string.IsNullOrEmpty(selected))
                {
                    bool exists = displayList.Any(x => string.Equals(x.InternalName?.Trim(), selected, StringComparison.Ordinal));

                    if (!exists)
                    {
                        displayList.Add(new DisplayMidiItem(selected, selected + " (Not found)"));
                    }
                }

                SL("GlobalPort", idx, displayList);
            }

            settings.showOnlyUsedPorts = GlobalSettings.globalSettings.showOnlyUsedPorts;
            settings.showGlobalPortsAtTop = GlobalSettings.globalSettings.showGlobalPortsAtTop && !GlobalSettings.globalSettings.showOnlyGlobalPorts;
            // When showing only global ports, neither the top nor the bottom option is set.
            // Otherwise the top and bottom options exclude each other.
            settings.showGlobalPortsAtBottom = !GlobalSettings.globalSettings.showGlobalPortsAtTop && !GlobalSettings.globalSettings.showOnlyGlobalPorts;
            settings.showOnlyGlobalPorts = GlobalSettings.globalSettings.showOnlyGlobalPorts;
        }

        private void PrepareProbePorts()
        {
            List<DisplayMidiItem> allIn = Tools.GetInPortList(false);
            List<DisplayMidiItem> allOut = Tools.GetOutPortList(false);

            // Only ports present as both an input and an output can serve as a loopback probe.
            HashSet<string> outputLookup = allOut
                .Select(x => x.InternalName?.Trim() ?? string.Empty)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToHashSet(StringComparer.Ordinal);

            List<DisplayMidiItem> probePorts = allIn
                .Where(x => !string.IsNullOrWhiteSpace(x.InternalName))
                .Where(x => outputLookup.Contains(x.InternalName.Trim()))
                .GroupBy(x => x.InternalName.Trim(), StringComparer.Ordinal)
                .Select(g => g.First())
                .OrderBy(x => x.Name, StringComparer.Ordinal)
                .ToList();

            probePorts.Insert(0, new DisplayMidiItem("None", "None"));
            settings.ProbePorts = probePorts;
            settings.selectedProbePort = GlobalSettings.globalSettings.SelectedProbePort;

            // An empty selection shows "None". A saved port that is missing now stays selectable
            // with a "(Not found)" label.
            if (string.IsNullOrWhiteSpace(settings.selectedProbePort))
            {
                settings.selectedProbePort = "None";
            }
            else if (!probePorts.Any(x => string.Equals(x.InternalName, settings.selectedProbePort, StringComparison.Ordinal)))
            {
                settings.ProbePorts.Add(new DisplayMidiItem(settings.selectedProbePort, settings.selectedProbePort + " (Not found)"));
            }
        }

        private void PrepareProbePortIcon()
        {
            // Both failure states show the same icon. Any other state shows no icon.
            settings.ProbeStatusIcon = MidiController.Instance.CurrentProbeHealthState switch
            {
                MidiController.ProbeHealthState.Ok => "../Images/checkmark2.png",
                MidiController.ProbeHealthState.LoopbackFailed => "../Images/Delete.png",
                MidiController.ProbeHealthState.StaleTransport => "../Images/Delete.png",
                _ => string.Empty,
            };
        }

        private void PrepareScriptPaths()
        {
            for (int i = 1; i <= 8; i++)
            {
                string value = GSV("scriptFileFullPath", i);
                // An empty path shows a prompt. Otherwise the file name is shown, with a warning
                // when the file is missing.
                string valueFileName = string.IsNullOrWhiteSpace(value) ? "<span class='ts-selectfile'>Click to select a file...</span>" : GetFormattedFileName(value);
                SSV("scriptFileFilename", i, valueFileName);
            }
        }

        private string GetFormattedFileName(string filePath)
        {
            if (System.IO.File.Exists(filePath))
            {
                return $"<div class='tooltip-container'><b>{System.IO.Path.GetFileName(filePath)}</b><div class='tooltip-content'>{filePath}</div></div>";
            }
            else
            {
                return $"<div class='tooltip-container-fast'><img class='tswarning'><b>{System.IO.Path.GetFileName(filePath)}</b><div class='tooltip-content'>File not found.<br/>{filePath}</div></div>";
            }
        }

        private void PrepareScriptMidiOutPorts()
        {
            for (int i = 1; i <= 8; i++)
            {
                string selport = Tools.GetOutPortList(out List<DisplayMidiItem> list, GSV("selectedMidiOutPort", i), true);
                SSV("selectedMidiOutPort", i, selport);
                SL("MidiOutPort", i, list);
            }
        }

        private void PrepareScriptMidiInPorts()
        {
            for (int i = 1; i <= 8; i++)
            {
                string selport = Tools.GetInPortList(out List<DisplayMidiItem> list, GSV("selectedMidiInPort", i), true);
                SSV("selectedMidiInPort",i, selport);

                string selectedPort = GSV("selectedMidiInPort", i)?.Trim() ?? string.Empty;

                if (!string.IsNullOrEmpty(selectedPort))
                {
                    bool exists = list.Any(x => string.Equals(x.InternalName?.Trim(), selectedPort, StringComparison.Ordinal));

                    if (!exists)
                    {
                        list.Add(new DisplayMidiItem(selectedPort, selectedPort + " (Not found)"));
                    }
                }

                SL("MidiInPort",i, list);
            }
        }

        private void PrepareMackieMidiOutPorts()
        {
            for (int i = 1; i <= 8; i++)
            {
                PrepareMackieMidiOutPort(i);
            }
        }

        private void PrepareMackieMidiOutPort(int DeviceNr)
        {
            List<DisplayMidiItem> all = MidiController.Instance.GetMidiOutPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim())).OrderBy(x => x.InternalName).ToList();
            all.Insert(0, new DisplayMidiItem(MidiController.NoMidiOutput, MidiController.NoMidiOutput));

            string selport = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr)?.OutPort;
            SSV("selectedMidiOutPort_m_", DeviceNr, selport);

            // Ports used by other surface devices are disabled here, so two devices cannot share a
            // port. Both in and out names are checked against this list.
            foreach (MCUDeviceItem devices in MCUDeviceController.Instance.Devices)
            {
                if (devices.DeviceNr != DeviceNr)
                {
                    GlobalMCUItem other = GlobalSettings.globalSettings.GetMCUPorts(devices.DeviceNr);

                    if (other.OutPort != MidiController.NoMidiOutput)
                    {
                        DisplayMidiItem? otherport1 = all.Where(l => l.InternalName == other.OutPort).FirstOrDefault();
                        if (otherport1 != null) otherport1.Disabled = true;
                    }

                    if (other.InPort != MidiController.NoMidiInput)
                    {
                        DisplayMidiItem? otherport2 = all.Where(l => l.InternalName == other.InPort).FirstOrDefault();
                        if (otherport2 != null) otherport2.Disabled = true;
                    }
                }
            }

            // A saved port that no longer exists is kept in the list with a suffix, so the
            // selection is not lost.
            if (!all.Where(m => m.InternalName.Trim() == selport?.Trim()).Any())
            {
                all.Add(new DisplayMidiItem(selport, selport + Tools.MissingPortSuffix(selport)));
            }

            SL("MidiOutPort_m", DeviceNr, all);
        }

        private void PrepareMackieMidiInPorts()
        {
            for (int i = 1; i <= 8; i++)
            {
                PrepareMackieMidiInPort(i);
            }
        }

        private void PrepareMackieExtenders()
        {
            for (int i = 0; i < 8; i++)
            {
                bool IsExtender = GlobalSettings.globalSettings.selectedMCUMidiPorts[i].IsExtender;
                SBV("DeviceTypeMain_m_", i + 1, !IsExtender);
                SBV("DeviceTypeExtender_m_", i + 1, IsExtender);
            }
        }

        private void PrepareMackieMidiInPort(int DeviceNr)
        {
            List<DisplayMidiItem> all = MidiController.Instance.GetMidiInPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim())).OrderBy(x => x.InternalName).ToList();
            all.Insert(0, new DisplayMidiItem(MidiController.NoMidiInput, MidiController.NoMidiInput));

            string selport = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr)?.InPort;
            SSV("selectedMidiInPort_m_", DeviceNr, selport);

            foreach (MCUDeviceItem devices in MCUDeviceController.Instance.Devices)
            {
                if (devices.DeviceNr != DeviceNr)
                {
                    GlobalMCUItem other = GlobalSettings.globalSettings.GetMCUPorts(devices.DeviceNr);

                    if (other.InPort != MidiController.NoMidiInput)
                    {
                        DisplayMidiItem? otherport1 = all.Where(l => l.InternalName == other.InPort).FirstOrDefault();
                        if (otherport1 != null) otherport1.Disabled = true;
                    }

                    if (other.OutPort != MidiController.NoMidiOutput)
                    {
                        DisplayMidiItem? otherport2 = all.Where(l => l.InternalName == other.OutPort).FirstOrDefault();
                        if (otherport2 != null) otherport2.Disabled = true;
                    }
                }
            }

            if (!all.Where(m => m.InternalName.Trim() == selport?.Trim()).Any())
            {
                all.Add(new DisplayMidiItem(selport, selport + Tools.MissingPortSuffix(selport)));
            }

            SL("MidiInPort_m", DeviceNr, all);
        }
        #endregion

        #region PI Settings Helpers

        /// <summary>
        /// Reads a string setting by reflection, naming the property as prop followed by idx, so
        /// ("selectedMidiOutPort", 3) reads selectedMidiOutPort3. Every failure, including a
        /// missing property, is logged and returns an empty string. A misspelled name therefore
        /// looks like an empty value instead of an error.
        /// </summary>
        private string GSV(string prop, int idx)
        {
            try
            {
                string prop_idx = $"{prop}{idx}";
                PropertyInfo propertyInfo = typeof(PluginSettings).GetProperty(prop_idx);
                return propertyInfo.GetValue(settings) as string;
            }
            catch (Exception)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GlblSettingsBtn:GSV [{Connection.ContextId} Unknown property: {prop}{idx}]");
                return string.Empty;
            }
        }

        /// <summary>
        /// Writes a string setting by reflection. It fails silently on an unknown name, for example
        /// an idx outside the range for which numbered properties exist.
        /// </summary>
        private void SSV(string prop, int idx, string value)
        {
            try
            {
                string prop_idx = $"{prop}{idx}";
                PropertyInfo propertyInfo = typeof(PluginSettings).GetProperty(prop_idx);
                propertyInfo.SetValue(settings, value);
            }
            catch (Exception)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GlblSettingsBtn:SSV [{Connection.ContextId} Unknown property: {prop}{idx}]");
            }
        }

        /// <summary>
        /// Reads a bool setting by reflection under the same prop+idx naming. A missing property,
        /// or a value that is not a bool, reads as false. A null idx leaves no suffix on the name.
        /// </summary>
        private bool GBV(string prop, int? idx = null)
        {
            try
            {
                string prop_idx = $"{prop}{idx}";
                PropertyInfo propertyInfo = typeof(PluginSettings).GetProperty(prop_idx);
                return (propertyInfo.GetValue(settings) as bool?).GetValueOrDefault();
            }
            catch (Exception)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GlblSettingsBtn:GBV [{Connection.ContextId} Unknown property: {prop}{idx}]");
                return false;
            }
        }

        /// <summary>
        /// Writes a bool setting by reflection. An unknown property name is only logged at level 2,
        /// so a misspelled prop silently does nothing.
        /// </summary>
        private void SBV(string prop, int? idx, bool value)
        {
            try
            {
                string prop_idx = $"{prop}{idx}";
                PropertyInfo propertyInfo = typeof(PluginSettings).GetProperty(prop_idx);
                propertyInfo.SetValue(settings, value);
            }
            catch (Exception)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GlblSettingsBtn:SBV [{Connection.ContextId} Unknown property: {prop}{idx}]");
            }
        }

        //wrapper for list-selections
        private List<DisplayMidiItem> GL(string prop, int idx)
        {
            try
            {
                // List properties put an underscore between name and index, so ("MidiOutPort", 2)
                // resolves to MidiOutPort_2. The scalar helpers add no underscore; callers pass
                // "selectedGlobalPort_" with the underscore already in the prefix.
                string prop_idx = $"{prop}_{idx}";
                PropertyInfo propertyInfo = typeof(PluginSettings).GetProperty(prop_idx);
                return propertyInfo.GetValue(settings) as List<DisplayMidiItem>;
            }
            catch (Exception)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GlblSettingsBtn:GSV [{Connection.ContextId} Unknown property: {prop}_{idx}]");
                return new List<DisplayMidiItem>();
            }
        }

        /// <summary>
        /// Writes a dropdown list by reflection under the prop_idx naming. For example
        /// ("MidiOutPort_m", 4) resolves to MidiOutPort_m_4.
        /// </summary>
        private void SL(string prop, int idx, List<DisplayMidiItem> value)
        {
            try
            {
                string prop_idx = $"{prop}_{idx}";
                PropertyInfo propertyInfo = typeof(PluginSettings).GetProperty(prop_idx);
                propertyInfo.SetValue(settings, value);
            }
            catch (Exception)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GlblSettingsBtn:GSV [{Connection.ContextId} Unknown property: {prop}_{idx}]");
            }
        }

        #endregion

        #region SaveSettings

        private Task SaveSettings()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:SaveSettings [{Connection.ContextId} {LogSpec()}]");

            // Lists marked DoNotSave are taken out before serialising, so the stored settings omit
            // them, then put back for the pane.
            List<SavedItem> savedLists = ContentSaver.SaveDynamicContent(typeof(PluginSettings), settings);

            Task result = Connection.SetSettingsAsync(JObject.FromObject(settings));

            ContentSaver.RestoreDynamicContent(typeof(PluginSettings), settings, savedLists);

            SendToPI();
            // Any direct save clears the pending flag, so DoPendingSave does not save the same
            // state again.
            pendingSave = false;

            return result;
        }

        private Task SendToPI()
        {
            if (IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:SendToPI [{Connection.ContextId} {LogSpec()}]");
                return Connection.SendToPropertyInspectorAsync(JObject.FromObject(settings));
            }
            else return Task.CompletedTask;
        }

        private void SendPopupWindowToPI(string popupWindowPath)
        {
            if (IsVisibleInPropertyInspector && !string.IsNullOrEmpty(popupWindowPath))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:SendPopupWindowToPI [{Connection.ContextId} {popupWindowPath}]");
                Connection.SendToPropertyInspectorAsync(new JObject() { ["action"] = "showPopupWindow", ["path"] = popupWindowPath });
            }
        }

        private Task SaveGlobalSettings()
        {
            // The flag is cleared before the save starts, so DoPendingSave will not retry if this
            // save fails.
            pendingGlobalSave = false;
            return GlobalSettings.SaveGlobalSettings(Connection);
        }

        #endregion

        #region Helpers

        private string LogSpec()
        {
            return ButtonPosition;
        }
        #endregion

        #region Dispose

        /// <summary>
        /// "Destructor"
        /// </summary>
        public override void Dispose()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:Dispose [{Connection.ContextId} {LogSpec()}]");

            titleThrottler?.Dispose();

            // Unhooking comes first, so no controller or settings event reaches this instance
            // while it is being torn down.
            BackgroundScriptController.RemoveSDConnection((SDConnection)Connection);

            DetachFromScriptController();

            GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;

            VariableWindowController.CloseVariablesWindow(Connection);
            // Deferred saves are written before the events are removed, because the pane-closed
            // handler will not run for a removed key.
            DoPendingSave();
            RemoveStreamDeckEvents();
            RemoveMidiControllerEvents();
        }
        #endregion

        #region IKeypadPlugin

        public override void SecondActivation()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"GlblSettingsBtn:SecondActivation [{Connection.ContextId} {LogSpec()}]");
        }
        #endregion
    }
}
