/*
 * Backs a keypad action whose only job is its property inspector, where the user edits plugin-wide
 * settings: eight background script slots (MIDI in and out port, script file, active flag), eight
 * MCU device slots with port pairs and a main or extender type, ten global port names, state
 * restore, variable-window options and advanced keywords. Each edit arrives in ReceivedSettings or
 * the SendToPlugin handler. It is written both into the per-action PluginSettings and into the
 * shared GlobalSettings.globalSettings, and is then saved. GlobalSettingsChanged runs the other
 * way: it copies shared values changed elsewhere back into the local copy and pushes ports and
 * active flags into BackgroundScriptController. The Prepare methods rebuild derived display fields
 * and dropdown lists before SendToPI serializes the whole settings object to the inspector, and
 * numbered fields are reached by name through reflection helpers that join a prefix with an index.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using Midi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeck_Midi.Script;
using Throttler;
using BarRaider.SdTools;
using TextCopy;
namespace StreamDeck_Midi
{
    /// <summary>
    /// Registers the class as a plugin action under this id. KeyPressed, KeyReleased and OnTick are
    /// empty, so all behavior comes from the constructor, the settings callbacks, the inspector
    /// events and the shared-settings event.
    /// </summary>
    [PluginActionId("se.torrenia.midi.backgroundscript")]
    public class PluginActionGlobalSettings : KeypadBase
    {
        #region PluginSettings Helper Methods

        /// <summary>
        /// Per-action settings object, serialized to and from the inspector with Newtonsoft.Json.
        /// The JsonProperty names are the keys ReceivedSettings switches on. The C# property names
        /// are what GSV, SSV, GBV, SBV, GL and SL build by joining a prefix and an index. Renaming
        /// either side therefore breaks one of those paths, and a failed reflection lookup only
        /// logs an error. The object is also handed to FileStorage.UploadLogFileAsync as its
        /// ILogSettings.
        /// </summary>
        internal class PluginSettings: ILogSettings
        {
            /// <summary>
            /// Builds the settings used when the action's payload carries no settings at all. Only
            /// script slots 1 to 4 get port names and an empty path. Slots 5 to 8, the MCU device
            /// fields and the global port names stay at their type defaults (null strings, false
            /// flags) until MigrateSettings, GlobalSettingsChanged or the Prepare methods fill
            /// them.
            /// </summary>
            public static PluginSettings CreateDefaultSettings()
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:PluginSettings");

                // The tab margins are kept as strings, and MigrateSettings writes the same two
                // values back whenever they are found empty. Setting useLegacyVariables true with
                // useFloatingPointVariables false matches the rule kept elsewhere that these two
                // are opposites.
                PluginSettings instance = new PluginSettings
                {
                    selectedMidiInPort1 = "Daw2StreamDeck",
                    selectedMidiOutPort1 = "StreamDeck2Daw",
                    scriptFileFullPath1 = string.Empty,

                    selectedMidiInPort2 = "Daw2StreamDeck",
                    selectedMidiOutPort2 = "StreamDeck2Daw",
                    scriptFileFullPath2 = string.Empty,

                    selectedMidiInPort3 = "Daw2StreamDeck",
                    selectedMidiOutPort3 = "StreamDeck2Daw",
                    scriptFileFullPath3 = string.Empty,

                    selectedMidiInPort4 = "Daw2StreamDeck",
                    selectedMidiOutPort4 = "StreamDeck2Daw",
                    scriptFileFullPath4 = string.Empty,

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
                return instance;
            }

            /// <summary>
            /// Dropdown contents for slot 1, rebuilt by PrepareScriptMidiOutPorts through SL and
            /// sent to the inspector with the rest of the object. DoNotSave marks the list for
            /// ContentSaver, which SaveSettings calls around SetSettingsAsync. As a result the list
            /// is not persisted but is present again for the next SendToPI.
            /// </summary>
            [DoNotSave]
            [JsonProperty(PropertyName = "mo1")]
            public List<DisplayMidiItem> MidiOutPort_1 { get; set; }
            /// <summary>
            /// Selected output port name of script slot 1. ReceivedSettings writes an accepted
            /// value here and into globalSettings.backgroundScripts[0].OutPort together.
            /// GlobalSettingsChanged copies the shared value back whenever they differ, so the
            /// shared entry is the one that wins.
            /// </summary>
            [JsonProperty(PropertyName = "smo1")]
            public string selectedMidiOutPort1 { get; set; }
            [DoNotSave]
            [JsonProperty(PropertyName = "mi1")]
            public List<DisplayMidiItem> MidiInPort_1 { get; set; }
            /// <summary>
            /// Input counterpart of selectedMidiOutPort1, kept in step with
            /// backgroundScripts[0].InPort in the same way.
            /// </summary>
            [JsonProperty(PropertyName = "smi1")]
            public string selectedMidiInPort1 { get; set; }
            /// <summary>
            /// Show and hide flags come in pairs, and every writer in this class sets the two to
            /// opposite values. A pair that is false on both sides, as in older saves, is the case
            /// MigrateSettings repairs for the sections it handles.
            /// </summary>
            [JsonProperty(PropertyName = "srs_bs1")]
            public bool showScriptSection1 { get; set; }
            [JsonProperty(PropertyName = "hrs_bs1")]
            public bool hideScriptSection1 { get; set; }
            /// <summary>
            /// Key the inspector uses for the file picker. ReceivedSettings reads the sf1 value,
            /// unescapes it and stores the result in scriptFileFullPath1, not here.
            /// </summary>
            [JsonProperty(PropertyName = "sf1")]
            public string scriptFile1 { get; set; }
            /// <summary>
            /// HTML shown in place of the path, built by PrepareScriptPaths. It is a prompt when no
            /// path is set, otherwise the file name with a tooltip, or a warning variant when the
            /// file does not exist.
            /// </summary>
            [DoNotSave]
            [JsonProperty(PropertyName = "sff1")]
            public string scriptFileFilename1 { get; set; }
            /// <summary>
            /// Persisted script path for slot 1, mirrored in backgroundScripts[0].ScriptPath. At
            /// construction it is passed through Tools.ReplaceKnownPaths, and the rb1 message
            /// clears it in both places.
            /// </summary>
            [JsonProperty(PropertyName = "a1")]
            public string scriptFileFullPath1 { get; set; }
            /// <summary>
            /// Text and visibility of the slot's engine message, copied from
            /// BackgroundScriptController.GetMessage by PrepareMessages. The text is not saved.
            /// </summary>
            [DoNotSave]
            [JsonProperty(PropertyName = "sm1")]
            public string scriptMessage1 { get; set; }
            [JsonProperty(PropertyName = "ssm1")]
            public bool showScriptMessage1 { get; set; }
            /// <summary>
            /// Active flag of slot 1, mirrored in backgroundScripts[0].IsActive. SetActiveState
            /// pushes it to the engine using index 0, and EnableSections opens the slot's section
            /// when the flag is set.
            /// </summary>
            [JsonProperty(PropertyName = "ia1")]
            public bool isActive1 { get; set; }
            /// <summary>
            /// Set by ShowHideThings whenever scriptFileFullPath1 holds non-blank text, so the
            /// inspector offers removal only for slots that have a path.
            /// </summary>
            [JsonProperty(PropertyName = "srb1")]
            public bool showRemoveButton1 { get; set; }

            /// <summary>
            /// Slots 2 to 8 repeat slot 1's layout. The digit ending each C# name must match the
            /// digit ending its JSON key, because ReceivedSettings takes the index from the key and
            /// the reflection helpers rebuild the C# name from that index.
            /// </summary>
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

            /// <summary>
            /// From slot 5 on, CreateDefaultSettings sets nothing, so a fresh action starts these
            /// slots with null port names and a null path.
            /// </summary>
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

            /// <summary>
            /// Flags for a ninth section that EnableSections always collapses. Their keys do not
            /// follow the srs_bs pattern. That does not matter to the reflection helpers, because
            /// they use the C# names showScriptSection9 and hideScriptSection9.
            /// </summary>
            [JsonProperty(PropertyName = "sis")]
            public bool showScriptSection9 { get; set; }
            [JsonProperty(PropertyName = "his")]
            public bool hideScriptSection9 { get; set; }

            //state
            [JsonProperty(PropertyName = "rs_1")]
            public bool Restore_Enable { get; set; }
            /// <summary>
            /// Restore interval and maximum age are held as text for the inspector.
            /// ReceivedSettings accepts a new value only if int.TryParse succeeds, and stores the
            /// parsed number in the shared settings. PrepareStateRestore turns the shared numbers
            /// back into text.
            /// </summary>
            [JsonProperty(PropertyName = "rs_2")]
            public string Restore_Interval { get; set; }
            [JsonProperty(PropertyName = "rs_3")]
            public string Restore_MaxAge { get; set; }

            /// <summary>
            /// EnableSections collapses this panel again on every PrepareThings, so reopening the
            /// inspector closes it even if a Show message had opened it.
            /// </summary>
            [JsonProperty(PropertyName = "srs_r")]
            public bool showRestoreInfo { get; set; }
            [JsonProperty(PropertyName = "hrs_r")]
            public bool hideRestoreInfo { get; set; }

            //mackie settings
            [JsonProperty(PropertyName = "srsm_1")]
            public bool showMackieSection_m_1 { get; set; }
            /// <summary>
            /// Section flags for MCU device slot 1. EnableSections opens the section when either
            /// selected port differs from its no-port marker, and the inspector's Show and Hide
            /// messages with Dev_1 toggle it.
            /// </summary>
            [JsonProperty(PropertyName = "hrsm_1")]
            public bool hideMackieSection_m_1 { get; set; }
            [DoNotSave]
            [JsonProperty(PropertyName = "mo_1")]
            public List<DisplayMidiItem> MidiOutPort_m_1 { get; set; }
            /// <summary>
            /// Output port of MCU device slot 1, mirrored in
            /// globalSettings.selectedMCUMidiPorts[0].OutPort. PrepareMackieMidiOutPort reloads it
            /// from GetMCUPorts(1) each time the dropdowns are prepared, so the shared list is the
            /// source of truth.
            /// </summary>
            [JsonProperty(PropertyName = "smo_1")]
            public string selectedMidiOutPort_m_1 { get; set; }
            [DoNotSave]
            [JsonProperty(PropertyName = "mi_1")]
            public List<DisplayMidiItem> MidiInPort_m_1 { get; set; }
            [JsonProperty(PropertyName = "smi_1")]
            public string selectedMidiInPort_m_1 { get; set; }
            /// <summary>
            /// Radio pair for the device type. ReceivedSettings keeps the two flags opposite and
            /// stores only IsExtender in the shared entry, from which PrepareMackieExtenders
            /// rebuilds both.
            /// </summary>
            [JsonProperty(PropertyName = "dtm_1")]
            public bool DeviceTypeMain_m_1 { get; set; }
            [JsonProperty(PropertyName = "dte_1")]
            public bool DeviceTypeExtender_m_1 { get; set; }

            /// <summary>
            /// MCU device slots 2 to 8 follow slot 1. Their JSON keys end in the slot digit after
            /// an underscore. Their C# names end in _m_ plus the digit, which is the form GSV and
            /// SBV build from prefixes such as selectedMidiOutPort_m_.
            /// </summary>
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

            /// <summary>
            /// Dropdown lists for the ten global port names, each filled with a copy of one
            /// combined list by PrepareGlobalPorts. GL and SL insert an underscore between prefix
            /// and index, so SL("GlobalPort", 3, list) sets GlobalPort_3. GSV adds no underscore
            /// and needs it inside its prefix.
            /// </summary>
            [DoNotSave]
            [JsonProperty(PropertyName = "gp_1")]
            public List<DisplayMidiItem> GlobalPort_1 { get; set; }
            /// <summary>
            /// Name chosen for global port 1. MigrateSettings sets it to Not used when empty, which
            /// matches the first entry PrepareGlobalPorts puts in the list. GlobalSettingsChanged
            /// replaces it with the GlobalName of the shared entry whose InternalName is
            /// GlobalPort_1.
            /// </summary>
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
            /// <summary>
            /// Slot 10's key ends in 0. ReceivedSettings takes the index from the last character
            /// only, so it gets 0 here and maps it to 10.
            /// </summary>
            [JsonProperty(PropertyName = "sgp_10")]
            public string selectedGlobalPort_10 { get; set; }

            /// <summary>
            /// Collapsed state for the global port and script settings info panels. MigrateSettings
            /// sets them to hidden when both flags of a pair are false.
            /// </summary>
            [JsonProperty(PropertyName = "sgp")]
            public bool showGlobalPortInfoSection { get; set; }
            [JsonProperty(PropertyName = "hgp")]
            public bool hideGlobalPortInfoSection { get; set; }

            [JsonProperty(PropertyName = "sss")]
            public bool showScriptSettingsSection { get; set; }
            [JsonProperty(PropertyName = "hss")]
            public bool hideScriptSettingsSection { get; set; }

            /// <summary>
            /// Placement options for global ports. The shared settings hold only
            /// showGlobalPortsAtTop and showOnlyGlobalPorts, and PrepareGlobalPorts derives the
            /// bottom option as neither of those, so the three are exclusive. showOnlyUsedPorts is
            /// copied from the shared settings and is not among the keys ReceivedSettings handles.
            /// </summary>
            [JsonProperty(PropertyName = "gpp_1")]
            public bool showGlobalPortsAtTop { get; set; }
            [JsonProperty(PropertyName = "gpp_2")]
            public bool showGlobalPortsAtBottom { get; set; }
            [JsonProperty(PropertyName = "gpp_3")]
            public bool showOnlyUsedPorts { get; set; }
            [JsonProperty(PropertyName = "gpp_4")]
            public bool showOnlyGlobalPorts { get; set; }
            
            /// <summary>
            /// PrepareTabs overwrites this with the shared GS_SelectedTab, and the Tab message
            /// writes both. Every instance therefore opens on the last tab chosen in any of them.
            /// </summary>
            [JsonProperty(PropertyName = "stab")]
            public string SelectedTab { get; set; }
            /// <summary>
            /// Both are recomputed by ShowHideThings from
            /// GlobalSettings.CheckIfUpdatedVersionIsAvailable, and versionMessage is empty
            /// whenever the flag is false.
            /// </summary>
            [JsonProperty(PropertyName = "i9")]
            public bool ShowNewVersionMessage { get; set; }
            [JsonProperty(PropertyName = "i9h")]
            public string versionMessage { get; set; }

            /// <summary>
            /// Text copy of the shared internal port count, refreshed by
            /// PrepareNumberOfInternalPorts. ReceivedSettings stores the incoming text as typed and
            /// the parsed int in the shared settings. For example, 08 stays 08 here while the
            /// shared value becomes 8.
            /// </summary>
            [JsonProperty(PropertyName = "nip")]
            public string numberOfInternalPorts { get; set; }

            /// <summary>
            /// Reflects the logger's ShouldILog when PrepareLoggingCheckbox runs. Toggling it
            /// creates or deletes the log trigger file.
            /// </summary>
            [JsonProperty(PropertyName = "el")]
            public bool enableLogging { get; set; }

            /// <summary>
            /// Variable window options. The shared settings keep two sets, vW_ and vW_GS_.
            /// GetSettingsForVariableWindow copies the vW_ set here when vW_GS_useGlobal is true
            /// and the vW_GS_ set otherwise, and the checkbox handler writes back into the same set
            /// it reads.
            /// </summary>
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

            /// <summary>
            /// Display form of the log id: PrepareLoggingCheckbox wraps the shared id in a
            /// highlight span. The Copy message puts the raw shared id on the clipboard, not this
            /// value.
            /// </summary>
            [JsonProperty(PropertyName = "id")]
            public string LogID { get; set; }

            /// <summary>
            /// Set from Tools.IsWindows by PrepareTabs.
            /// </summary>
            [JsonProperty(PropertyName = "OS")]
            public bool OS { get; set; }

            [JsonProperty(PropertyName = "tfmw")]
            public string TabMarginWindows { get; set; }
            [JsonProperty(PropertyName = "tfmm")]
            public string TabMarginMac { get; set; }
            /// <summary>
            /// Stored as an int, unlike the other numeric settings here, which travel as text.
            /// </summary>
            [JsonProperty(PropertyName = "fps")]
            public int Button_fps { get; set; }

            [JsonProperty(PropertyName = "fpso")]
            public string Button_fps_feedback { get; set; }

            /// <summary>
            /// useFloatingPointVariables and useLegacyVariables are written as opposites by
            /// MigrateSettings, ReceivedSettings and PrepareScriptSettings. Only the floating-point
            /// flag is kept in the shared settings.
            /// </summary>
            [JsonProperty(PropertyName = "eptv")]
            public bool useTypedVariables { get; set; }
            [JsonProperty(PropertyName = "efpv")]
            public bool useFloatingPointVariables { get; set; }
            [JsonProperty(PropertyName = "elv")]
            public bool useLegacyVariables { get; set; }

            /// <summary>
            /// The Example and FPS panels use the same show and hide pairing. EnableSections
            /// collapses FPS on every PrepareThings, while Example keeps its state until a Show or
            /// Hide message arrives.
            /// </summary>
            [JsonProperty(PropertyName = "sev")]
            public bool showExample { get; set; }
            [JsonProperty(PropertyName = "hev")]
            public bool hideExample { get; set; }

            [JsonProperty(PropertyName = "sfps")]
            public bool showFPS { get; set; }
            [JsonProperty(PropertyName = "hfps")]
            public bool hideFPS { get; set; }

            /// <summary>
            /// Mirrors the shared Keywords string through PrepareMisc. Edits are decoded at once
            /// with GlobalSettings.DecipherAdvancedKeyWords, but saved by SaveHandler after a
            /// one-second pause.
            /// </summary>
            [JsonProperty(PropertyName = "akw")]
            public string AdvancedKeywords { get; set; }
        }

        #endregion
        /// <summary>
        /// The one settings object of this action. The reflection helpers read and write it,
        /// SaveSettings persists it, and SendToPI serializes it as a whole.
        /// </summary>
        private PluginSettings settings;

        /// <summary>
        /// Plugin version from the initial payload, passed to the news popup and to the update
        /// check.
        /// </summary>
        private string CurrentVersion;
        /// <summary>
        /// Position text filled by Tools.SetPosition together with Row, Column and IsInMultiAction.
        /// LogSpec returns it for log lines.
        /// </summary>
        private string ButtonPosition;
        private uint state;
        private int Row;
        private int Column;
        private bool IsInMultiAction = false;
        private string ActiveScript;

        private ImageThrottler imageThrottler;
        /// <summary>
        /// titleThrottler is created in the constructor with the connection and ButtonPosition, and
        /// disposed in Dispose.
        /// </summary>
        private TitleThrottler titleThrottler;
        private StateThrottler stateThrottler;

        Connection midiConnection;

        /// <summary>
        /// True only while GlobalSettingsChanged is saving the shared settings itself. Any
        /// GlobalSettingsChanged call on this instance in the meantime returns at once.
        /// </summary>
        private bool IgnoreGlobalSettingsUpdate = false;
        /// <summary>
        /// True for the length of the constructor. The propertyInspectorPresent message is ignored
        /// while it is set.
        /// </summary>
        private bool ConstructorRunning;

        /// <summary>
        /// Number of the background script whose variables the window shows, or 0 when no window is
        /// open. It is used as scripts[variableWindowOpenId - 1], so it is 1-based.
        /// </summary>
        private int variableWindowOpenId = 0;
        /// <summary>
        /// Window number last requested by the inspector, set to -1 when the inspector disappears.
        /// ShowVariablesWindow does nothing when it equals variableWindowOpenId.
        /// </summary>
        private int variableWindowToOpenId = 0;
        /// <summary>
        /// Whether the inspector is believed to be open. SendToPI and SendPopupWindowToPI send
        /// nothing while it is false, and GlobalSettingsChanged skips rebuilding display data.
        /// ReceivedSettings and several inspector messages set it true, and the disappear event
        /// sets it false.
        /// </summary>
        private bool IsVisibleInPropertyInspector = false;

        private bool KeyIsPressed = false;
        private Script_Button PressedButton = null;
        private int CurrentButtonEventIndex = -1;
        private object keylock = new object();

        /// <summary>
        /// Deferred-save state. A keyword edit sets all three flags. SaveSettings and
        /// SaveGlobalSettings each clear their matching pending flag, and DoPendingSave flushes
        /// whatever is still pending when the inspector closes or the action is disposed.
        /// </summary>
        private bool delayedGlobalSave = false;
        /// <summary>
        /// Thread and token of the latest delayed save. Each keyword edit cancels the previous
        /// token before starting a new thread.
        /// </summary>
        private Thread SaveThread = null;
        private bool pendingSave = false;
        private bool pendingGlobalSave = false;
        private CancellationTokenSource SaveThreadToken;

        /// <summary>
        /// Order matters here. The shared singletons are initialized before any settings are read.
        /// The local settings are then loaded or defaulted, and synced from the shared settings if
        /// those have already arrived. Only after that are they migrated, path-normalized and wired
        /// to events. Any exception is logged and swallowed, so the action can exist with part of
        /// this setup missing, which is why the propertyInspectorPresent handler still checks
        /// settings for null.
        /// </summary>
        public PluginActionGlobalSettings(SDConnection connection, InitialPayload payload) : base(connection, payload)
        {
            try
            {
                ConstructorRunning = true;

                state = payload.State;

                CurrentVersion = payload.DeviceInfo.Plugin.Version;

                Tools.SetPosition(payload, ref Row, ref Column, ref IsInMultiAction, ref ButtonPosition);

                StreamDeckLogger.MyLogger.LogFirstStart(payload, "Midi");

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:Constructor start [{connection.ContextId} {LogSpec()}]");

                Stopwatch sw = new Stopwatch();
                sw.Start();

                Throttle.ReportConstructor();
                GlobalSettings.Initialize(connection);
                ScriptController.Initialize();
                VersionController.Initialize();
                // Registers this connection with BackgroundScriptController; Dispose undoes this
                // with RemoveSDConnection.
                BackgroundScriptController.AddSDConnection(connection);

                // A payload with no settings, or an empty object, means a new action. Otherwise
                // the stored JSON is mapped back through the JsonProperty keys, leaving absent
                // keys at their type defaults.
                if (payload.Settings == null || payload.Settings.Count == 0)
                {
                    settings = PluginSettings.CreateDefaultSettings();
                }
                else
                {
                    settings = payload.Settings.ToObject<PluginSettings>();
                }

                // If the shared settings were already received, syncs now, before subscribing
                // below, so the local copy starts from the shared values.
                // IsVisibleInPropertyInspector is still false at this point, so nothing is sent to
                // the inspector yet.
                if (GlobalSettings.IsReceived) GlobalSettingsChanged(true);

                // Later shared changes reach this instance only through this event, which Dispose
                // unsubscribes.
                GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;
                titleThrottler = new TitleThrottler(Connection, ButtonPosition);
                // MigrateSettings runs after the sync above, so its defaults fill only what
                // neither source supplied.
                MigrateSettings();
                IntializeFilePaths();
                AddStreamDeckEvents();
                // Engine message and variable events from BackgroundScriptController. Both
                // handlers return early unless the inspector or the variable window can show the
                // result.
                BackgroundScriptController.ScriptEngine_MessageChangedEvent += BackgroundScriptController_ScriptEngine_MessageChangedEvent;
                BackgroundScriptController.ScriptEngine_VariableChangedEvent += BackgroundScriptController_ScriptEngine_VariableChangedEvent;

                sw.Stop();
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:Constructor end [{connection.ContextId} {LogSpec()} Elapsed:{sw.Elapsed.TotalMilliseconds.ToString(CultureInfo.CurrentCulture)} ms]");

            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GlblSettingsBtn:Constructor [{Connection.ContextId}:Exception:{ex.ToString()}]");
            }

            // Cleared outside the try, so a failed constructor does not leave inspector handling
            // blocked.
            ConstructorRunning = false;
        }

        /// <summary>
        /// Repairs settings loaded from older saves where a flag pair or a text field is missing.
        /// Each check fires only when both flags of a pair are false or a string is empty, so
        /// settings that are already consistent pass through unchanged. The variable-window checks
        /// also write their repaired values into whichever shared set is active, so every instance
        /// sees them.
        /// </summary>
        private void MigrateSettings()
        {
            bool globalhaschanged = false;

            for (int i = 1; i < 11; i++)
            {
                // Covers the ten global port names; an empty one becomes Not used, the first entry
                // PrepareGlobalPorts offers.
                if (string.IsNullOrEmpty(GSV("selectedGlobalPort_", i))) SSV("selectedGlobalPort_", i, "Not used");
            }
            if (!settings.showGlobalPortInfoSection && !settings.hideGlobalPortInfoSection)
            {
                settings.showGlobalPortInfoSection = false;
                settings.hideGlobalPortInfoSection = true;
            }
            if (!settings.showScriptSettingsSection && !settings.hideScriptSettingsSection)
            {
                settings.showScriptSettingsSection = false;
                settings.hideScriptSettingsSection = true;
            }
            // Copies the shared variable-window options into the local settings first, so the
            // checks below test the shared values rather than whatever was saved locally.
            GetSettingsForVariableWindow();//synchronize
            if (!settings.useGlobalVariableWindowSettings && !settings.useLocalVariableWindowSettings)
            {
                settings.useLocalVariableWindowSettings = false;
                settings.useGlobalVariableWindowSettings = true;
                GlobalSettings.globalSettings.vW_GS_useLocal = settings.useLocalVariableWindowSettings;
                GlobalSettings.globalSettings.vW_GS_useGlobal = settings.useGlobalVariableWindowSettings;
                GetSettingsForVariableWindow();//synchronize
                globalhaschanged = true;
            }
            // With all three variable kinds hidden, the window would show nothing. Local and
            // referenced global variables are therefore turned back on, in the vW_GS_ set when
            // vW_GS_useLocal is true and in the vW_ set otherwise.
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
                globalhaschanged = true;
            }
            // Sort by name is the fallback when neither name nor value ordering is selected.
            // sortType is independent and left alone.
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
                globalhaschanged = true;
            }
            if (!settings.showExample && !settings.hideExample)
            {
                settings.showExample = false;
                settings.hideExample = true;
            }
            // Keeps the variable-type pair opposite when only the floating-point flag was stored.
            if (!settings.useFloatingPointVariables) settings.useLegacyVariables = true;

            if (string.IsNullOrEmpty(settings.TabMarginWindows)) settings.TabMarginWindows = "-1";
            if (string.IsNullOrEmpty(settings.TabMarginMac)) settings.TabMarginMac = "-2";

            // A null keyword string becomes empty, so later comparisons and PrepareMisc work on
            // text.
            if (settings.AdvancedKeywords == null)
            {
                settings.AdvancedKeywords = string.Empty;
            }
        }
        /// <summary>
        /// Any script's message change rebuilds the messages of all eight slots and resends the
        /// whole settings object. The event arguments are not used, and nothing happens while the
        /// inspector is closed.
        /// </summary>
        private void BackgroundScriptController_ScriptEngine_MessageChangedEvent(int scriptnumber, string message, bool showMessage)
        {
            if (IsVisibleInPropertyInspector)
            {
                PrepareMessages();
                SendToPI();
            }
        }
        /// <summary>
        /// Refreshes the variable window only when the changed script's number equals
        /// variableWindowOpenId, which is 0 when no window is open.
        /// </summary>
        private void BackgroundScriptController_ScriptEngine_VariableChangedEvent(int scriptnumber, string name)
        {
            if (variableWindowOpenId == scriptnumber) SendVariablesToPropertyInspector();
        }
        /// <summary>
        /// Decides which sections the inspector shows expanded. It reads isActive and the MCU port
        /// selections, so PrepareThings calls it after PrepareActiveFlags and PrepareDropDowns have
        /// refreshed those. For example, only slots 3 and 5 active gives count 2 and opens sections
        /// 3 and 5. No active slot opens section 1, so at least one of sections 1 to 8 is open.
        /// </summary>
        private void EnableSections()
        {
            int count = 0;
            for (int i = 1; i <= 8; i++)
            {
                if (GBV("isActive", i))
                {
                    SBV("showScriptSection", i, true);
                    SBV("hideScriptSection", i, false);
                    count++;
                }
                else
                {
                    SBV("showScriptSection", i, false);
                    SBV("hideScriptSection", i, true);
                }
            }
            if (count == 0)
            {
                SBV("showScriptSection", 1, true);
                SBV("hideScriptSection", 1, false);
            }
            //script 9 is always hidden
            SBV("showScriptSection", 9, false);
            SBV("hideScriptSection", 9, true);

            for (int i = 1; i < 9; i++)
            {
                // An MCU section stays collapsed only when both ports hold the no-port markers;
                // one selected port is enough to open it. SetMackieDeviceOrder, by contrast, needs
                // both ports set before it counts a device.
                if (GSV("selectedMidiOutPort_m_", i) == MidiController.NoMidiOutput && GSV("selectedMidiInPort_m_", i) == MidiController.NoMidiInput)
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
            // The restore and FPS info panels are collapsed on each call, regardless of their
            // stored state.
            settings.showRestoreInfo = false;
            settings.hideRestoreInfo = true;
            settings.showFPS = false;
            settings.hideFPS = true;
        }

        /// <summary>
        /// Syncs this instance with the shared settings after they change. Script slots move one
        /// way or the other. If every shared slot still has default values while some local slot
        /// does not, the local values are copied into the shared entries and saved. Otherwise each
        /// differing shared value overwrites the local one. Global port names, engine ports and
        /// active states follow, and the inspector gets one update covering only the parts that
        /// changed.
        /// </summary>
        private void GlobalSettingsChanged(bool constructorcall = false)
        {
            if (IgnoreGlobalSettingsUpdate) return;
            bool sendToPIchanged = false;
            bool portchanged = false;
            bool globalportchanged = false;
            bool scriptpathchanged = false;
            bool activestatechanged = false;
            bool globalHasDefaultValues = true;
            bool localHasDefaultValues = true;

            // Both flags are ANDs over slots 1 to 8, so one slot away from the defaults turns a
            // flag false. GlobalHasDefaultValues also returns false when backgroundScripts is
            // null.
            for (int i = 1; i <= 8; i++)
            {
                globalHasDefaultValues &= GlobalHasDefaultValues(i);
            }
            for (int i = 1; i <= 8; i++)
            {
                localHasDefaultValues &= LocalHasDefaultValues(i);
            }
            if (GlobalSettings.globalSettings.backgroundScripts != null)
            {
                // Example: an action saved before scripts were shared has slot 2 active locally
                // while every shared slot is default. Its local values are pushed to the shared
                // list instead of being overwritten by the shared defaults.
                if (globalHasDefaultValues && !localHasDefaultValues)
                {
                    for (int i = 1; i <= 8; i++)
                    {
                        GlobalSettings.globalSettings.backgroundScripts[i - 1].OutPort = GSV("selectedMidiOutPort", i);
                        GlobalSettings.globalSettings.backgroundScripts[i - 1].InPort = GSV("selectedMidiInPort", i);
                        GlobalSettings.globalSettings.backgroundScripts[i - 1].ScriptPath = GSV("scriptFileFullPath", i);
                        GlobalSettings.globalSettings.backgroundScripts[i - 1].IsActive = GBV("isActive", i);
                    }
                    // Wait blocks until the save finishes, so the ignore flag stays set for the
                    // whole save.
                    IgnoreGlobalSettingsUpdate = true;
                    GlobalSettings.SaveGlobalSettings(Connection).Wait();
                    IgnoreGlobalSettingsUpdate = false;
                }
                else
                {
                    // Shared values win here. Each field that differs is copied in and noted, so
                    // later steps refresh only the matching inspector data.
                    for (int i = 1; i <= 8; i++)
                    {
                        if (GSV("selectedMidiOutPort", i) != GlobalSettings.globalSettings.backgroundScripts[i - 1].OutPort)
                        {
                            SSV("selectedMidiOutPort", i, GlobalSettings.globalSettings.backgroundScripts[i - 1].OutPort);
                            portchanged = true;
                        }
                        if (GSV("selectedMidiInPort", i) != GlobalSettings.globalSettings.backgroundScripts[i - 1].InPort)
                        {
                            SSV("selectedMidiInPort", i, GlobalSettings.globalSettings.backgroundScripts[i - 1].InPort);
                            portchanged = true;
                        }
                        if (GSV("scriptFileFullPath", i) != GlobalSettings.globalSettings.backgroundScripts[i - 1].ScriptPath)
                        {
                            SSV("scriptFileFullPath", i, GlobalSettings.globalSettings.backgroundScripts[i - 1].ScriptPath);
                            scriptpathchanged = true;
                        }
                        if (GBV("isActive", i) != GlobalSettings.globalSettings.backgroundScripts[i - 1].IsActive)
                        {
                            SBV("isActive", i, GlobalSettings.globalSettings.backgroundScripts[i - 1].IsActive);
                            activestatechanged = true;
                        }
                    }
                }
            }

            if (GlobalSettings.globalSettings.globalPorts != null)
            {
                for (int i = 1; i < 11; i++)
                {
                    // Shared global ports are matched by InternalName, GlobalPort_1 to
                    // GlobalPort_10. A missing entry leaves the local name as it is.
                    DisplayMidiItem globalport = GlobalSettings.globalSettings.globalPorts.FirstOrDefault(x => x.InternalName == "GlobalPort_" + i);
                    if (globalport != null)
                    {
                        if (GSV("selectedGlobalPort_", i) != globalport.GlobalName)
                        {
                            SSV("selectedGlobalPort_", i, globalport.GlobalName);
                            globalportchanged = true;
                        }
                    }
                }
                if (globalportchanged)
                {
                    for (int i = 1; i < 5; i++)
                    {
                        BackgroundScriptController.SetMidiPorts(i, Tools.GetPort(GSV("selectedMidiInPort", i)), Tools.GetPort(GSV("selectedMidiOutPort", i)));
                    }
                }
            }
            if (globalportchanged)
            {
                // The engine gets the ports of all eight slots using the zero-based index i - 1,
                // with each stored name passed through Tools.GetPort.
                for (int i = 1; i <= 8; i++)
                {
                    BackgroundScriptController.SetMidiPorts(i - 1, Tools.GetPort(GSV("selectedMidiInPort", i)), Tools.GetPort(GSV("selectedMidiOutPort", i)));
                }
            }
            // Inspector parts are rebuilt only while the inspector is open. A global name change
            // also affects the script port lists, so both blocks run for it.
            if (IsVisibleInPropertyInspector && globalportchanged)
            {
                PrepareGlobalPorts();
                sendToPIchanged = true;
            }
            if (IsVisibleInPropertyInspector && (portchanged | globalportchanged))
            {
                PrepareScriptMidiOutPorts();
                PrepareScriptMidiInPorts();
                sendToPIchanged = true;
            }
            if (IsVisibleInPropertyInspector && scriptpathchanged)
            {
                PrepareScriptPaths();
                sendToPIchanged = true;
            }
            // Active states go to the engine whether or not the inspector is open.
            if (activestatechanged)
            {
                SetActiveState();
                if (IsVisibleInPropertyInspector)
                {
                    PrepareActiveFlags();
                    sendToPIchanged = true;
                }
            }
            if (sendToPIchanged && IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:GlobalSettingsChanged [{Connection.ContextId} {LogSpec()}]");
                SendToPI();
            }
            // Recomputes the MCU device order on every call, even when nothing above changed.
            SetMackieDeviceOrder();
        }
        /// <summary>
        /// Pushes each slot's isActive to the engine, converting the 1-based slot number to the
        /// engine's zero-based index.
        /// </summary>
        private void SetActiveState()
        {
            for (int i = 1; i <= 8; i++)
            {
                BackgroundScriptController.SetActiveState(i - 1, GBV("isActive", i));
            }
        }
        /// <summary>
        /// Collects the DeviceNr of each MCU entry whose input and output are both set, in list
        /// order, and hands the list to MCUDeviceController. Example: with entries numbered 1 to 8
        /// where only 2 and 5 have both ports, the order is [2, 5]. An entry with only an output
        /// set is left out.
        /// </summary>
        private void SetMackieDeviceOrder()
        {
            List<int> deviceorder = new List<int>();
            for (int i = 0; i < GlobalSettings.globalSettings.selectedMCUMidiPorts.Count; i++)
            {
                if (GlobalSettings.globalSettings.selectedMCUMidiPorts[i].InPort != Midi.MidiController.NoMidiInput && GlobalSettings.globalSettings.selectedMCUMidiPorts[i].OutPort != Midi.MidiController.NoMidiOutput)
                {
                    deviceorder.Add(GlobalSettings.globalSettings.selectedMCUMidiPorts[i].DeviceNr);
                }
            }
            MCUDeviceController.Instance.SetDeviceOrder(deviceorder);
        }
        /// <summary>
        /// True when shared slot idx (1-based) still has the default out and in ports, an empty
        /// path and is inactive. A null path does not equal string.Empty, so it counts as
        /// non-default.
        /// </summary>
        private bool GlobalHasDefaultValues(int idx)
        {
            if (GlobalSettings.globalSettings.backgroundScripts == null) return false;
            if (GlobalSettings.globalSettings.backgroundScripts[idx - 1].OutPort != MidiController.MidiOutDefaultPort) return false;
            if (GlobalSettings.globalSettings.backgroundScripts[idx - 1].InPort != MidiController.MidiInDefaultPort) return false;
            if (GlobalSettings.globalSettings.backgroundScripts[idx - 1].ScriptPath != string.Empty) return false;
            if (GlobalSettings.globalSettings.backgroundScripts[idx - 1].IsActive) return false;
            return true;
        }
        /// <summary>
        /// Same test on the local copy, reading the values through GSV and GBV; string comparisons
        /// are exact and ordinal.
        /// </summary>
        private bool LocalHasDefaultValues(int idx)
        {
            if (GSV("selectedMidiOutPort", idx) != MidiController.MidiOutDefaultPort) return false;
            if (GSV("selectedMidiInPort", idx) != MidiController.MidiInDefaultPort) return false;
            if (GSV("scriptFileFullPath", idx) != string.Empty) return false;
            if (GBV("isActive", idx)) return false;
            return true;
        }
        /// <summary>
        /// Copies all eight shared active flags into the local settings without comparing them.
        /// </summary>
        private void PrepareActiveFlags()
        {
            for (int i = 1; i <= 8; i++)
            {
                SBV("isActive", i, GlobalSettings.globalSettings.backgroundScripts[i - 1].IsActive);
            }
        }
        /// <summary>
        /// Rewrites each stored path with Tools.ReplaceKnownPaths(path, true) and stores the result
        /// back. It runs once, in the constructor.
        /// </summary>
        private void IntializeFilePaths()
        {
            for (int i = 1; i <= 8; i++)
            {
                SSV("scriptFileFullPath", i, Tools.ReplaceKnownPaths(GSV("scriptFileFullPath", i), true));
            }
        }
        #region Add/Remove Stream Deck events

        /// <summary>
        /// Subscribes to the inspector-closed and send-to-plugin events on this action's
        /// connection. The removal first keeps a single subscription, since removing a handler that
        /// was never added does nothing.
        /// </summary>
        private void AddStreamDeckEvents()
        {
            RemoveStreamDeckEvents();
            Connection.OnPropertyInspectorDidDisappear += StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin += streamDeckConnection_OnSendToPlugin;
        }

        private void RemoveStreamDeckEvents()
        {
            Connection.OnPropertyInspectorDidDisappear -= StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin -= streamDeckConnection_OnSendToPlugin;
        }
        #endregion

        /// <summary>
        /// Handles messages the inspector sends to the plugin, processing only payloads for this
        /// action's context. Each top-level property is handled in turn, by name and in some cases
        /// by value, so one payload can trigger several actions. Values are read as strings, so
        /// numbers and flags arrive as text and are parsed where needed.
        /// </summary>
        private void streamDeckConnection_OnSendToPlugin(object sender, BarRaider.SdTools.Wrappers.SDEventReceivedEventArgs<BarRaider.SdTools.Events.SendToPlugin> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "GlblSettingsBtn:OnSendToPlugin [" + Connection?.ContextId);

                List<JToken> ptems = e.Event.Payload.Children().ToList();

                foreach (JToken t in ptems)
                {
                    JProperty prop = (JProperty)t;
                    string name = prop.Name;
                    string value = prop.Value.ToObject<string>();

                    #region button handling

                    // A button click proves the inspector is open, so the log buttons set the
                    // visibility flag before acting.
                    if (name == "ViewLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        StreamDeckLogger.MyLogger.OpenLogFile();
                    }
                    else if (name == "ClearLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        StreamDeckLogger.MyLogger.ClearLogFile();
                    }
                    else if (name == "UploadLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        // Blocks until the upload finishes, passing SendToPI and
                        // SaveGlobalSettings for the upload code to call.
                        FileStorage.UploadLogFileAsync(Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait();
                    }
                    else if (name == "Copy")
                    {
                        // Copies the raw shared log id, not the span-wrapped LogID shown in the
                        // inspector.
                        if (value == "id")
                        {
                            ClipboardService.SetText(GlobalSettings.globalSettings.LogID);
                        }
                    }
                    else if (name == "AllVariables" && value == "Delete")
                    {
                        VariableController.DeleteAllVariables();
                    }

                    else if (name == "ok") //clicked the continue button to indicate I acknowledge that the version has changed
                    {
                        // After the acknowledgment is recorded, ShowHideThings sets versionMessage
                        // again from GlobalSettings.CheckIfUpdatedVersionIsAvailable, so what the
                        // inspector shows next depends on that check.
                        GlobalSettings.SetAcknowledgedVersionNumber(Connection);
                        settings.versionMessage = string.Empty;
                        ShowHideThings();
                        SendToPI();
                    }
                    else if (name == "eev") //Show info about extended variables
                    {
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("ExtendedVariableInfo.html");
                    }
                    else if (name == "Show")
                    {
                        // Show and Hide carry the section in the value: Dev_ plus a device number,
                        // one of the fixed panel names, or a bare script number. Dev_3 opens
                        // showMackieSection_m_3. A number with no matching property, such as
                        // Dev_12, makes the reflection lookup fail, which SBV logs and otherwise
                        // ignores.
                        if (value.StartsWith("Dev_"))
                        {
                            string idxs = value.Replace("Dev_", "");
                            if (int.TryParse(idxs, out int idx))
                            {
                                SBV("showMackieSection_m_", idx, true);
                                SBV("hideMackieSection_m_", idx, false);
                            }
                        }
                        else if (value == "Restore")
                        {
                            settings.showRestoreInfo = true;
                            settings.hideRestoreInfo = false;
                        }
                        else if (value == "GlobalPortsInfo")
                        {
                            settings.showGlobalPortInfoSection = true;
                            settings.hideGlobalPortInfoSection = false;
                        }
                        else if (value == "ScriptSettingsInfo")
                        {
                            settings.showScriptSettingsSection = true;
                            settings.hideScriptSettingsSection = false;
                        }
                        else if (value == "Example")
                        {
                            settings.showExample = true;
                            settings.hideExample = false;
                        }
                        else if (value == "FPS")
                        {
                            settings.showFPS = true;
                            settings.hideFPS = false;
                        }
                        else
                        {
                            // A bare number n opens showScriptSection n. The value 9 is accepted
                            // because those flags exist, though EnableSections collapses that
                            // section again.
                            if (int.TryParse(value, out int idx))
                            {
                                SBV("showScriptSection", idx, true);
                                SBV("hideScriptSection", idx, false);
                            }
                        }
                        // Saving also sends the object to the inspector, so the section change
                        // shows at once.
                        SaveSettings();
                    }
                    else if (name == "Hide")
                    {
                        // Mirror of Show with the flags reversed; the same value forms apply.
                        if (value.StartsWith("Dev_"))
                        {
                            string idxs = value.Replace("Dev_", "");
                            if (int.TryParse(idxs, out int idx))
                            {
                                SBV("showMackieSection_m_", idx, false);
                                SBV("hideMackieSection_m_", idx, true);
                            }
                        }
                        else if (value == "Restore")
                        {
                            settings.showRestoreInfo = false;
                            settings.hideRestoreInfo = true;
                        }
                        else if (value == "GlobalPortsInfo")
                        {
                            settings.showGlobalPortInfoSection = false;
                            settings.hideGlobalPortInfoSection = true;
                        }
                        else if (value == "ScriptSettingsInfo")
                        {
                            settings.showScriptSettingsSection = false;
                            settings.hideScriptSettingsSection = true;
                        }
                        else if (value == "Example")
                        {
                            settings.showExample = false;
                            settings.hideExample = true;
                        }
                        else if (value == "FPS")
                        {
                            settings.showFPS = false;
                            settings.hideFPS = true;
                        }
                        else
                        {
                            if (int.TryParse(value, out int idx))
                            {
                                SBV("showScriptSection", idx, false);
                                SBV("hideScriptSection", idx, true);
                            }
                        }
                        SaveSettings();
                    }
                    else if (name == "Drop")//a device has been moved
                    {
                        // The value names a source and a target separated by >, and only the last
                        // character of each part is read, so device numbers 1 to 8 are single
                        // digits. Example: parts ending in 4 and 1 move the entry at index 3 to
                        // index 0. The loop below then renumbers DeviceNr so that list order
                        // becomes the device numbers.
                        string[] items = value.Split(new char[] { '>' }, StringSplitOptions.RemoveEmptyEntries);
                        if (items.Length == 2)
                        {
                            string source = items[0];
                            int? sourceId = Tools.GetNullableInt(source[source.Length - 1].ToString());
                            string target = items[1];
                            int? targetId = Tools.GetNullableInt(target[target.Length - 1].ToString());
                            if (sourceId.HasValue && targetId.HasValue)
                            {
                                if (sourceId.Value > 0 && sourceId.Value < 9 && targetId.Value > 0 && targetId.Value < 9)
                                {
                                    // The source entry is looked up by position, so
                                    // selectedMCUMidiPorts must hold at least eight entries.
                                    Move(GlobalSettings.globalSettings.selectedMCUMidiPorts, GlobalSettings.globalSettings.selectedMCUMidiPorts[sourceId.Value - 1], targetId.Value - 1);

                                    for (int i = 0; i < GlobalSettings.globalSettings.selectedMCUMidiPorts.Count; i++)
                                    {
                                        //renumber the devices in their new order
                                        GlobalSettings.globalSettings.selectedMCUMidiPorts[i].DeviceNr = i + 1;
                                    }

                                    //save the new configuration and then update the GUI from it
                                    SaveGlobalSettings();
                                    // PrepareThings rebuilds every list from the reordered shared
                                    // entries before the local save sends the result.
                                    PrepareThings(true);
                                    SaveSettings();
                                }
                            }
                        }
                    }

                    else if (name == "Tab")
                    {
                        // Stored both locally and in the shared settings, which PrepareTabs reads
                        // for every instance.
                        settings.SelectedTab = value;
                        GlobalSettings.globalSettings.GS_SelectedTab = value;
                        SaveGlobalSettings();
                    }
                    else if (name.Length == 3 && name.StartsWith("rb", StringComparison.Ordinal))//remove script button has been clicked
                    {
                        int buttonnumber = Tools.GetInt(name[name.Length - 1].ToString());
                        if (buttonnumber >= 1 && buttonnumber <= 8)//a valid button for this switch is 1,2,...,8
                        {
                            // Clears the path locally and in the shared slot and saves the shared
                            // settings. It then rebuilds the display text and the remove flag
                            // before the local save sends them.
                            SSV("scriptFileFullPath", buttonnumber, string.Empty);
                            GlobalSettings.globalSettings.backgroundScripts[buttonnumber - 1].ScriptPath = string.Empty;
                            SaveGlobalSettings();
                            PrepareScriptPaths();
                            ShowHideThings();
                            SaveSettings();
                        }
                    }

                    else if (value == "propertyInspectorPresent")
                    {
                        // This branch tests the value rather than the name, and is reached only
                        // when no name above matched. It is the inspector's announcement that it
                        // has opened. Once construction is done and the shared settings are
                        // available, it shows any news popup and sends a full rebuild; otherwise
                        // the message is dropped.
                        if (!ConstructorRunning && settings != null && GlobalSettings.IsReceived)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:OnSendToPlugin [{Connection?.ContextId} {value}]");
                            IsVisibleInPropertyInspector = true;
                            SendPopupWindowToPI(GlobalSettings.NewsToDisplay(CurrentVersion, Connection));
                            PrepareThings(true);
                            SaveSettings();
                        }
                    }
                    else if (name == "DebugWindow")
                    {
                        // DebugWindow drives the variable window. A number selects which script's
                        // variables to show, No closes the window, Ready asks for the data, and
                        // checkBoxChanged carries an option change.
                        if (Int32.TryParse(value, out int windownumber))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:OnSendToPlugin [{Connection?.ContextId} {value}]");
                            variableWindowToOpenId = windownumber;
                            ShowVariablesWindow().Wait();
                        }
                        else if (value == "No")
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:VariableWindow [{Connection?.ContextId} {value}]");
                            //received when the tab is deselected
                            CloseVariablesWindow().Wait();
                        }
                        else if (value == "Ready")
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:VariableWindow [{Connection?.ContextId} {value}]");
                            //Indicates that the window is present and can take the data
                            SendVariablesToPropertyInspector().Wait();
                        }
                        else if (value.StartsWith("checkBoxChanged"))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:VariableWindow [{Connection?.ContextId} {value}]");
                            // The expected form is checkBoxChanged|cN|true or false. Example:
                            // checkBoxChanged|c2|false hides referenced globals and writes false
                            // to vW_RefGlobal when global window settings are in use, or to
                            // vW_GS_RefGlobal otherwise. c4 and c5 are radio choices that ignore
                            // the third part, and c7 and c8 switch which shared set is used.
                            string[] parts = value.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length == 3)
                            {
                                if (parts[1] == "c0")
                                {
                                    settings.showVariableType = bool.Parse(parts[2]);
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_showType = settings.showVariableType;
                                    }
                                    else
                                    {
                                        GlobalSettings.globalSettings.vW_GS_showType = settings.showVariableType;
                                    }
                                }
                                if (parts[1] == "c1")
                                {
                                    settings.showVariableWindow_Local = bool.Parse(parts[2]);
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_Local = settings.showVariableWindow_Local;
                                    }
                                    else
                                    {
                                        GlobalSettings.globalSettings.vW_GS_Local = settings.showVariableWindow_Local;
                                    }
                                }
                                if (parts[1] == "c2")
                                {
                                    settings.showVariableWindow_RefGlobal = bool.Parse(parts[2]);
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_RefGlobal = settings.showVariableWindow_RefGlobal;
                                    }
                                    else
                                    {
                                        GlobalSettings.globalSettings.vW_GS_RefGlobal = settings.showVariableWindow_RefGlobal;
                                    }
                                }
                                if (parts[1] == "c3")
                                {
                                    settings.showVariableWindow_NonrefGlobal = bool.Parse(parts[2]);
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_NonrefGlobal = settings.showVariableWindow_NonrefGlobal;
                                    }
                                    else
                                    {
                                        GlobalSettings.globalSettings.vW_GS_NonrefGlobal = settings.showVariableWindow_NonrefGlobal;
                                    }
                                }
                                if (parts[1] == "c4")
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
                                if (parts[1] == "c5")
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
                                if (parts[1] == "c6")
                                {
                                    settings.sortType = bool.Parse(parts[2]);
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_sortType = settings.sortType;
                                    }
                                    else
                                    {
                                        GlobalSettings.globalSettings.vW_GS_sortType = settings.sortType;
                                    }
                                }
                                if (parts[1] == "c7")
                                {
                                    settings.useGlobalVariableWindowSettings = true;
                                    settings.useLocalVariableWindowSettings = false;
                                    GlobalSettings.globalSettings.vW_GS_useLocal = settings.useLocalVariableWindowSettings;
                                    GlobalSettings.globalSettings.vW_GS_useGlobal = settings.useGlobalVariableWindowSettings;
                                }
                                if (parts[1] == "c8")
                                {
                                    settings.useGlobalVariableWindowSettings = false;
                                    settings.useLocalVariableWindowSettings = true;
                                    GlobalSettings.globalSettings.vW_GS_useLocal = settings.useLocalVariableWindowSettings;
                                    GlobalSettings.globalSettings.vW_GS_useGlobal = settings.useGlobalVariableWindowSettings;
                                }
                            }
                            // After saving, the local options are reloaded from the shared set now
                            // in use. Switching with c7 or c8 therefore brings in that set's
                            // stored choices before the window is refreshed.
                            GlobalSettings.SaveGlobalSettings(Connection);
                            GetSettingsForVariableWindow();
                            SaveSettings();


                            // Refreshes the open window from the updated settings, using script
                            // index variableWindowOpenId - 1.
                            VariableWindowController.SendVariablesToPropertyInspector(BackgroundScriptController.scripts[variableWindowOpenId - 1].ContextId, BackgroundScriptController.scripts[variableWindowOpenId - 1], Connection, settings.showVariableWindow_Local, settings.showVariableWindow_RefGlobal, settings.showVariableWindow_NonrefGlobal, settings.showVariableType, settings.sortName, settings.sortValue, settings.sortType, settings.useGlobalVariableWindowSettings, settings.useLocalVariableWindowSettings, "bg scripts", "Script variables, Background script " + variableWindowOpenId.ToString());
                        }
                    }

                    else if (name == "LogFileInformation")
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:LogFileInfo [{Connection?.ContextId} {value}]");

                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("LogFileInformation.html");
                    }
                    #endregion //button handling
                }

            }
        }

        /// <summary>
        /// Loads the variable window options from the shared settings into the local copy, so
        /// shared values always override local ones. If neither mode flag is set, global mode is
        /// selected and written back to the shared settings first.
        /// </summary>
        private void GetSettingsForVariableWindow()
        {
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

        /// <summary>
        /// Opens the window when none is open, then records the requested id. If another script's
        /// window is already open, it only switches the id and resends the variables. The id is
        /// stored after the awaited open, so events arriving in the meantime still see 0.
        /// </summary>
        private async Task ShowVariablesWindow()
        {
            if (variableWindowOpenId == variableWindowToOpenId) return;//no changes
            if (variableWindowOpenId == 0)
            {
                await VariableWindowController.ShowVariablesWindow(Connection);
                variableWindowOpenId = variableWindowToOpenId;
            }
            else
            {
                variableWindowOpenId = variableWindowToOpenId;
                await SendVariablesToPropertyInspector();
            }
        }

        /// <summary>
        /// Closes the window if one is open and resets the id to 0.
        /// </summary>
        private async Task CloseVariablesWindow()
        {
            if (variableWindowOpenId == 0) return;//already closed
            await VariableWindowController.CloseVariablesWindow(Connection);
            variableWindowOpenId = 0;
        }

        /// <summary>
        /// Reloads the options from the shared settings before each send, so the window follows
        /// changes made by any instance.
        /// </summary>
        private async Task SendVariablesToPropertyInspector()
        {
            if (variableWindowOpenId == 0) return;//nothing to see here
            GetSettingsForVariableWindow();

            await VariableWindowController.SendVariablesToPropertyInspector(BackgroundScriptController.scripts[variableWindowOpenId - 1].ContextId, BackgroundScriptController.scripts[variableWindowOpenId - 1], Connection, settings.showVariableWindow_Local, settings.showVariableWindow_RefGlobal, settings.showVariableWindow_NonrefGlobal, settings.showVariableType, settings.sortName, settings.sortValue, settings.sortType, settings.useGlobalVariableWindowSettings, settings.useLocalVariableWindowSettings, "bg scripts", "Script variables, Background script " + variableWindowOpenId.ToString());
        }

        /// <summary>
        /// Moves item to newIndex within the list, where it ends up just before the entry that was
        /// at newIndex. Example: moving A in [A,B,C,D,E] to 3 removes A, lowers 3 to 2 and inserts,
        /// giving [B,C,A,D,E]. Moving D to 0 gives [D,A,B,C,E]. An item that is null or not in the
        /// list leaves the list unchanged.
        /// </summary>
        static void Move(List<GlobalMCUItem> list, GlobalMCUItem item, int newIndex)
        {
            if (item != null)
            {
                var oldIndex = list.IndexOf(item);
                if (oldIndex > -1)
                {
                    list.RemoveAt(oldIndex);

                    if (newIndex > oldIndex) newIndex--;// the actual index could have shifted due to the removal
                    // insert
                    list.Insert(newIndex, item);
                }
            }
        }
        /// <summary>
        /// Refreshes the update notice and the per-slot remove buttons. A slot offers removal
        /// exactly when its stored path contains non-whitespace text.
        /// </summary>
        private void ShowHideThings()
        {
            string newversionmessage;
            settings.ShowNewVersionMessage = GlobalSettings.CheckIfUpdatedVersionIsAvailable(CurrentVersion, out newversionmessage);
            settings.versionMessage = settings.ShowNewVersionMessage ? newversionmessage : string.Empty;

            //allow to remove
            for (int i = 1; i <= 8; i++)
            {
                SBV("showRemoveButton", i, !string.IsNullOrWhiteSpace(GSV("scriptFileFullPath", i)));
            }
        }

        /// <summary>
        /// Runs when this action's inspector closes. It stops sending, tells the window controller
        /// its window is gone, and resets both window ids so the next request opens a fresh window.
        /// It then flushes saves still waiting on the keyword timer. SendToPI inside that save
        /// sends nothing now that visibility is false.
        /// </summary>
        private void StreamDeckConnection_OnPropertyInspectorDidDisappear(object sender, BarRaider.SdTools.Wrappers.SDEventReceivedEventArgs<BarRaider.SdTools.Events.PropertyInspectorDidDisappear> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "GlblSettingsBtn:PIDidDisappear [" + Connection?.ContextId + "]");
                IsVisibleInPropertyInspector = false;
                VariableWindowController.SetWindowClosed(Connection);
                variableWindowOpenId = 0;
                variableWindowToOpenId = -1;
                DoPendingSave();
            }
        }
        /// <summary>
        /// Runs whichever saves are still marked pending; each save clears its own flag.
        /// </summary>
        private void DoPendingSave()
        {
            if (pendingSave) SaveSettings();
            if (pendingGlobalSave) SaveGlobalSettings();
        }
        /// <summary>
        /// Full rebuild of every derived field. EnableSections reads the active flags and MCU port
        /// selections set by the calls before it, and ShowHideThings reads the paths, so this order
        /// must be kept. With sendToPI false, the caller sends or saves the result itself.
        /// </summary>
        private void PrepareThings(bool sendToPI = true)
        {
            PrepareDropDowns();
            PrepareActiveFlags();
            PrepareScriptPaths();
            PrepareLoggingCheckbox();
            PrepareNumberOfInternalPorts();
            PrepareMessages();
            PrepareStateRestore();
            PrepareScriptSettings();
            PrepareTabs();
            PrepareMisc();
            EnableSections();
            ShowHideThings();
            if (sendToPI) SendToPI();
        }
        private void PrepareTabs()
        {
            settings.SelectedTab = GlobalSettings.globalSettings.GS_SelectedTab;
            settings.OS = Tools.IsWindows;
        }
        /// <summary>
        /// The shared restore numbers become text through ToString, the form ReceivedSettings
        /// compares incoming inspector values against.
        /// </summary>
        private void PrepareStateRestore()
        {
            settings.Restore_Enable = GlobalSettings.globalSettings.Restore_Enable;
            settings.Restore_Interval = GlobalSettings.globalSettings.Restore_Interval.ToString();
            settings.Restore_MaxAge = GlobalSettings.globalSettings.Restore_MaxAge.ToString();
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
        /// <summary>
        /// Pressing the key has no effect; this action does its work through its settings and its
        /// inspector.
        /// </summary>
        public override void KeyPressed(KeyPayload payload)
        {

        }

        public override void KeyReleased(KeyPayload payload)
        {

        }

        public override void OnTick()
        {

        }

        /// <summary>
        /// Handles the whole settings object the inspector sends after an edit. Each known key is
        /// compared with the current local value, and a changed, parseable value is logged and
        /// written both locally and into the shared settings. Afterwards the shared settings are
        /// saved at once unless a delayed save is pending, and the derived fields are rebuilt. The
        /// local save then runs unless a keyword edit has left it to SaveHandler.
        /// </summary>
        public override void ReceivedSettings(ReceivedSettingsPayload payload)
        {
            bool settingschanged = false;
            IsVisibleInPropertyInspector = true;// IsVisibleInPropertyInspector is not correct at start
            bool change_DeviceTypeMain = false;
            bool globalhaschanged = false;
            List<JToken> ptems = payload.Settings.Children().ToList();
            foreach (JToken t in ptems)
            {
                JProperty prop = (JProperty)t;
                string name = prop.Name;
                string value = prop.Value.ToObject<string>();
                // Only the final character gives the index: smo3 gives 3 and sgp_10 gives 0. Keys
                // whose last character is not a digit get whatever Tools.GetInt returns, and their
                // cases either ignore idx or use it only in the log text.
                int idx = Tools.GetInt(name[name.Length - 1].ToString());//works for values between 0 and 9
                switch (name)
                {
                    //background scripts
                    case "smo1":
                    case "smo2":
                    case "smo3":
                    case "smo4":
                    case "smo5":
                    case "smo6":
                    case "smo7":
                    case "smo8":
                        // Blank values and values equal to the current one are skipped, so the
                        // inspector cannot clear a port to empty through this path.
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("selectedMidiOutPort", idx))
                        {
                            LogChange("selectedMidiOutPort", idx, GSV("selectedMidiOutPort", idx), value);
                            SSV("selectedMidiOutPort", idx, value);
                            GlobalSettings.globalSettings.backgroundScripts[idx - 1].OutPort = value;
                            settingschanged = true;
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
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("selectedMidiInPort", idx))
                        {
                            LogChange("selectedMidiInPort", idx, GSV("selectedMidiInPort", idx), value);
                            SSV("selectedMidiInPort", idx, value);
                            GlobalSettings.globalSettings.backgroundScripts[idx - 1].InPort = value;
                            settingschanged = true;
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
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // The value arrives URI-escaped, and browsers report picked files with
                            // a C:\fakepath\ prefix, which is removed. Example:
                            // D%3A%5Cscripts%5Ca.txt becomes D:\scripts\a.txt, while
                            // C:\fakepath\a.txt becomes just a.txt.
                            string uriValue = Uri.UnescapeDataString(value).Replace("C:\\fakepath\\", "");
                            if (uriValue != GSV("scriptFileFullPath", idx))
                            {
                                LogChange("scriptFileFullPath", idx, GSV("scriptFileFullPath", idx), uriValue);
                                SSV("scriptFileFullPath", idx, uriValue);
                                GlobalSettings.globalSettings.backgroundScripts[idx - 1].ScriptPath = uriValue;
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
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // Text that does not parse as a bool is ignored, as is a value equal
                            // to the current flag.
                            if (bool.TryParse(value, out bool newActiveState) && GBV("isActive", idx) != newActiveState)
                            {
                                LogChange("isActive", idx, GSV("isActive", idx), newActiveState.ToString());
                                SBV("isActive", idx, newActiveState);
                                GlobalSettings.globalSettings.backgroundScripts[idx - 1].IsActive = newActiveState;
                                settingschanged = true;
                            }
                        }
                        break;
                    //internal ports
                    case "nip":
                        if (!string.IsNullOrWhiteSpace(value) && settings.numberOfInternalPorts != value)
                        {
                            if (int.TryParse(value, out int newNumberOfPorts))
                            {
                                LogChange("numberOfInternalPorts", null, settings.numberOfInternalPorts, value);
                                settings.numberOfInternalPorts = value;
                                GlobalSettings.globalSettings.numberOfInternalPorts = newNumberOfPorts;
                                settingschanged = true;
                            }
                        }
                        break;
                    //state Restore
                    case "rs_1":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // Restore enable follows the same rule: parse, compare, then write
                            // locally and to the shared settings.
                            if (bool.TryParse(value, out bool newState) && newState != settings.Restore_Enable)
                            {
                                LogChange("Restore_Enable", null, settings.Restore_Enable.ToString(), value);
                                settings.Restore_Enable = newState;
                                GlobalSettings.globalSettings.Restore_Enable = newState;
                                settingschanged = true;
                            }
                        }
                        break;
                    case "rs_2":
                        if (!string.IsNullOrWhiteSpace(value) && value != settings.Restore_Interval)
                        {
                            if (int.TryParse(value, out int newInterval))
                            {
                                // idx here comes from the key's last digit, so the log shows the
                                // name with 2 or 3 appended.
                                LogChange("Restore_Interval", idx, settings.Restore_Interval, newInterval.ToString());
                                settings.Restore_Interval = value;
                                GlobalSettings.globalSettings.Restore_Interval = newInterval;
                                settingschanged = true;
                            }
                        }
                        break;
                    case "rs_3":
                        if (!string.IsNullOrWhiteSpace(value) && value != settings.Restore_MaxAge)
                        {
                            if (int.TryParse(value, out int newMaxAge))
                            {
                                LogChange("Restore_MaxAge", idx, settings.Restore_MaxAge, newMaxAge.ToString());
                                settings.Restore_MaxAge = value;
                                GlobalSettings.globalSettings.Restore_MaxAge = newMaxAge;
                                settingschanged = true;
                            }
                        }
                        break;
                    //mackie settings

                    case "smo_1":
                    case "smo_2":
                    case "smo_3":
                    case "smo_4":
                    case "smo_5":
                    case "smo_6":
                    case "smo_7":
                    case "smo_8":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // MCU port choices go straight into selectedMCUMidiPorts by the
                            // 1-based slot number. SetMackieDeviceOrder recomputes the order from
                            // these entries the next time GlobalSettingsChanged runs.
                            if (value != GSV("selectedMidiOutPort_m_", idx))
                            {
                                LogChange("selectedMidiOutPort_m_", idx, GSV("selectedMidiOutPort_m_", idx), value);
                                SSV("selectedMidiOutPort_m_", idx, value);
                                GlobalSettings.globalSettings.selectedMCUMidiPorts[idx - 1].OutPort = value;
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
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (value != GSV("selectedMidiInPort_m_", idx))
                            {
                                LogChange("selectedMidiInPort_m_", idx, GSV("selectedMidiInPort_m_", idx), value);
                                SSV("selectedMidiInPort_m_", idx, value);
                                GlobalSettings.globalSettings.selectedMCUMidiPorts[idx - 1].InPort = value;
                                settingschanged = true;
                            }
                        }
                        break;
                    //only one device type change is handled per update
                    case "dtm_1":
                    case "dtm_2":
                    case "dtm_3":
                    case "dtm_4":
                    case "dtm_5":
                    case "dtm_6":
                    case "dtm_7":
                    case "dtm_8":
                        // The inspector sends both keys of a device's radio pair, so the flag lets
                        // one change through and skips every later dtm or dte key in the same
                        // payload. Example: switching device 3 to extender sends dtm_3 false and
                        // dte_3 true. Whichever comes first sets Main false, Extender true and
                        // IsExtender true, and the other is skipped. A change to a second device
                        // in the same payload is skipped too.
                        if (!string.IsNullOrWhiteSpace(value) && !change_DeviceTypeMain)
                        {
                            if (bool.TryParse(value, out bool newState) && newState != GBV("DeviceTypeMain_m_", idx))
                            {
                                LogChange("DeviceTypeMain_m_", idx, GBV("DeviceTypeMain_m_", idx).ToString(), value);
                                LogChange("DeviceTypeExtender_m_", idx, GBV("DeviceTypeExtender_m_", idx).ToString(), (!newState).ToString());
                                SBV("DeviceTypeMain_m_", idx, newState);
                                SBV("DeviceTypeExtender_m_", idx, !newState);
                                GlobalSettings.globalSettings.selectedMCUMidiPorts[idx - 1].IsExtender = !newState;
                                settingschanged = true;
                                change_DeviceTypeMain = true;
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
                        if (!string.IsNullOrWhiteSpace(value) && !change_DeviceTypeMain)
                        {
                            if (bool.TryParse(value, out bool newState) && newState != GBV("DeviceTypeExtender_m_", idx))
                            {
                                LogChange("DeviceTypeMain_m_", idx, GBV("DeviceTypeMain_m_", idx).ToString(), (!newState).ToString());
                                LogChange("DeviceTypeExtender_m_", idx, GBV("DeviceTypeExtender_m_", idx).ToString(), value);
                                SBV("DeviceTypeExtender_m_", idx, newState);
                                SBV("DeviceTypeMain_m_", idx, !newState);
                                GlobalSettings.globalSettings.selectedMCUMidiPorts[idx - 1].IsExtender = newState;
                                settingschanged = true;
                                change_DeviceTypeMain = true;
                            }
                        }
                        break;

                    //global port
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
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            int newidx = idx == 0 ? 10 : idx;
                            if (value != GSV("selectedGlobalPort_", newidx))
                            {
                                LogChange("selectedGlobalPort_", newidx, GSV("selectedGlobalPort_", newidx), value);
                                SSV("selectedGlobalPort_", newidx, value);
                                // The name goes to the shared settings through SaveGlobalPort,
                                // with the 1-based port number.
                                GlobalSettings.globalSettings.SaveGlobalPort(value, newidx);
                                settingschanged = true;
                            }
                        }
                        break;

                    //port location
                    case "gpp_1":
                        // A placement choice acts only on a true value that differs from the
                        // current one. The radio button being switched off sends false, which is
                        // ignored, because the one switched on has already set all three flags.
                        bool Gpp1;
                        if (bool.TryParse(value, out Gpp1))
                        {
                            if (Gpp1 && Gpp1 != settings.showGlobalPortsAtTop)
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
                        bool Gpp2;
                        if (bool.TryParse(value, out Gpp2))
                        {
                            if (Gpp2 && Gpp2 != settings.showGlobalPortsAtBottom)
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
                    //port usage
                    case "gpp_4":
                        bool Gpp4;
                        if (bool.TryParse(value, out Gpp4))
                        {
                            if (Gpp4 && Gpp4 != settings.showOnlyGlobalPorts)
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
                        // Typed-variable flag: parsed, compared, and written locally and to the
                        // shared settings.
                        if (!string.IsNullOrWhiteSpace(value) && bool.TryParse(value, out bool newBool) && newBool != settings.useTypedVariables)
                        {
                            LogChange("useTypedVariables", null, settings.useTypedVariables.ToString(), value);
                            settings.useTypedVariables = newBool;
                            GlobalSettings.globalSettings.useTypedVariables = newBool;
                            settingschanged = true;
                        }
                        break;
                    case "efpv":
                        // The floating-point and legacy flags are kept opposite, and only the
                        // floating-point flag goes to the shared settings.
                        if (!string.IsNullOrWhiteSpace(value) && bool.TryParse(value, out bool fpState) && fpState != settings.useFloatingPointVariables)
                        {
                            LogChange("useFloatingPointVariables", null, settings.useFloatingPointVariables.ToString(), value);
                            settings.useFloatingPointVariables = fpState;
                            settings.useLegacyVariables = !fpState;
                            GlobalSettings.globalSettings.useFloatingPointVariables = fpState;
                            settingschanged = true;
                        }
                        break;
                    case "elv":
                        if (!string.IsNullOrWhiteSpace(value) && bool.TryParse(value, out bool elvState) && elvState != settings.useLegacyVariables)
                        {
                            LogChange("useLegacyVariables", null, settings.useLegacyVariables.ToString(), value);
                            settings.useLegacyVariables = elvState;
                            settings.useFloatingPointVariables = !elvState;
                            settingschanged = true;
                        }
                        break;
                    case "akw"://advanced keywords
                        // Keyword edits are decoded into the shared settings at once but saved
                        // later. Each edit cancels the previous save thread's token and starts a
                        // new thread, and SaveHandler saves only if it waits a full second without
                        // being cancelled. Example: three keystrokes within a second start three
                        // threads; the first two return on cancellation and the third performs
                        // both saves.
                        if (value != settings.AdvancedKeywords)
                        {
                            LogChange("AdvancedKeywords", null, settings.AdvancedKeywords, value);
                            settings.AdvancedKeywords = value;
                            GlobalSettings.globalSettings.Keywords = value;
                            GlobalSettings.DecipherAdvancedKeyWords();
                            settingschanged = true;
                            globalhaschanged = true;
                            delayedGlobalSave = true;
                            pendingSave = true;
                            pendingGlobalSave = true;
                            SaveThreadToken?.Cancel();
                            SaveThreadToken = new CancellationTokenSource();
                            SaveThread = new Thread(SaveHandler);
                            SaveThread.Start(SaveThreadToken.Token);
                        }
                        break;
                    //enable logging
                    case "el":
                    case "enableLogging":
                        // Both key spellings toggle logging by creating or deleting the logger's
                        // trigger file. The value is read with bool.Parse.
                        bool logging = bool.Parse(value);
                        settings.enableLogging = logging;
                        if (settings.enableLogging) StreamDeckLogger.MyLogger.CreateLogTriggerFile(); else StreamDeckLogger.MyLogger.DeleteLogTriggerFile();
                        break;
                    default:
                        break;
                }

            }
            // When a keyword edit is pending, SaveHandler runs DecipherAdvancedKeyWords and the
            // shared save itself, so the immediate save is skipped.
            if (settingschanged && !delayedGlobalSave)
            {
                GlobalSettings.DecipherAdvancedKeyWords();
                SaveGlobalSettings();
            }
            // Rebuilds the derived fields after every settings message, changed or not, so the
            // next send carries current lists and display text.
            PrepareScriptPaths();
            PrepareDropDowns();
            ShowHideThings();
            PrepareMessages();
            PrepareScriptSettings();
            PrepareMisc();
            // A keyword edit leaves the local save to SaveHandler's delay.
            if (!globalhaschanged)
            {
                SaveSettings();
            }
        }
        /// <summary>
        /// Runs on the thread started for a keyword edit, with that edit's token. WaitAny returns
        /// when the token is cancelled or after one second, and on cancellation a newer edit owns
        /// the save. Otherwise the local settings are saved, then the shared settings if a delayed
        /// global save was requested.
        /// </summary>
        private void SaveHandler(object token)
        {
            try
            {
                CancellationToken tok = (CancellationToken)token;

                WaitHandle.WaitAny(new WaitHandle[] { tok.WaitHandle }, TimeSpan.FromMilliseconds(1000));

                if (tok.IsCancellationRequested) return;
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "GlblSettingsBtn:SaveHandler [" + Connection?.ContextId + " saving settings]");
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
                //may throw exception when trying to save to an invalid Connection (already closed window).
                //ignore
            }
        }
        private void PrepareMisc()
        {
            // Copies the shared keyword string into the local settings, overwriting the local
            // text.
            settings.AdvancedKeywords = GlobalSettings.globalSettings.Keywords;
        }
        /// <summary>
        /// Logs a change as name plus index, for example selectedMidiOutPort3, or as the bare name
        /// when idx is null.
        /// </summary>
        private void LogChange(string name, int? idx, string oldvalue, string value)
        {
            string idxs = idx.HasValue ? idx.ToString() : string.Empty;
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:ReceivedSettings [{Connection.ContextId} '{name}{idxs}' - '{oldvalue}' => '{value}']");
        }

        public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload)
        {
            // Shared settings received from the platform go to the static GlobalSettings. This
            // instance reacts to them through GlobalSettingsChangedEvent, not here.
            GlobalSettings.ReceivedGlobalSettings(payload);
        }

        /// <summary>
        /// Builds every dropdown: script ports, MCU ports, MCU device types and global ports. The
        /// MCU port methods also reload the selected MCU ports from the shared settings.
        /// </summary>
        private void PrepareDropDowns()
        {
            PrepareScriptMidiOutPorts();
            PrepareScriptMidiInPorts();
            PrepareMackieMidiOutPorts();
            PrepareMackieMidiInPorts();
            PrepareMackieExtenders();
            PrepareGlobalPorts();
        }
        private void PrepareLoggingCheckbox()
        {
            // The checkbox shows the logger's current state, not the value saved with the action.
            settings.enableLogging = StreamDeckLogger.MyLogger.ShouldILog;
            settings.LogID = settings.LogID = $"<span class='ts-highlight4'>" + GlobalSettings.globalSettings.LogID + "</span>";
        }
        private void PrepareMessages()
        {
            for (int i = 1; i <= 8; i++)
            {
                string message;
                bool visible;
                // GetMessage is called with the 1-based slot number, whereas SetActiveState passes
                // i - 1.
                message = BackgroundScriptController.GetMessage(i, out visible);
                SBV("showScriptMessage", i, visible);
                SSV("scriptMessage", i, message);
            }
        }
        private void PrepareScriptSettings()
        {
            // The shared floating-point flag decides both local variable-type flags, replacing any
            // local values.
            settings.useFloatingPointVariables = GlobalSettings.globalSettings.useFloatingPointVariables;
            settings.useLegacyVariables = !GlobalSettings.globalSettings.useFloatingPointVariables;
        }
        /// <summary>
        /// Builds one list of all MIDI port names for the ten global port dropdowns. Outputs and
        /// inputs are joined, and a name appearing in both is kept once (the output entry, since
        /// outputs come first). The list is sorted by name, then Not used, the no-input marker and
        /// the no-output marker are put in front, in that order. Each dropdown gets its own copy of
        /// the list.
        /// </summary>
        private void PrepareGlobalPorts()
        {
            List<DisplayMidiItem> mos = Tools.GetOutPortList(false);
            List<DisplayMidiItem> mis = Tools.GetInPortList(false);
            List<DisplayMidiItem> fullss = mos.Concat(mis).GroupBy(item => item.Name).Select(group => group.First()).OrderBy(item => item.Name).ToList();
            //Always allow to drop stuff here
            fullss.Insert(0, new DisplayMidiItem(MidiController.NoMidiOutput, MidiController.NoMidiOutput, ""));
            fullss.Insert(0, new DisplayMidiItem(MidiController.NoMidiInput, MidiController.NoMidiInput, ""));
            fullss.Insert(0, new DisplayMidiItem("Not used", "Not used", ""));
            for (int idx = 1; idx < 11; idx++)
            {
                SL("GlobalPort", idx, fullss.ToList());
            }
            // Bottom is true exactly when neither top nor only-global is set in the shared
            // settings, so the three placement flags sent to the inspector are exclusive.
            settings.showOnlyUsedPorts = GlobalSettings.globalSettings.showOnlyUsedPorts;
            settings.showGlobalPortsAtTop = GlobalSettings.globalSettings.showGlobalPortsAtTop && !GlobalSettings.globalSettings.showOnlyGlobalPorts;
            settings.showGlobalPortsAtBottom = !GlobalSettings.globalSettings.showGlobalPortsAtTop && !GlobalSettings.globalSettings.showOnlyGlobalPorts;
            settings.showOnlyGlobalPorts = GlobalSettings.globalSettings.showOnlyGlobalPorts;
        }
        private void PrepareScriptPaths()
        {
            for (int i = 1; i <= 8; i++)
            {
                string currentPath = GSV("scriptFileFullPath", i);
                // A blank path shows a prompt to select a file; otherwise the formatted file name
                // is shown.
                string display = string.IsNullOrWhiteSpace(currentPath) ? $"<span class='ts-selectfile'>Click to select a file...</span>" : GetFormattedFileName(currentPath);
                SSV("scriptFileFilename", i, display);
            }
        }
        private string GetFormattedFileName(string filePath)
        {
            // File.Exists is checked on every rebuild. A script deleted or moved since it was
            // chosen therefore shows the warning variant, with the full path in its tooltip.
            if (File.Exists(filePath))
            {
                return $"<div class='tooltip-container'><b>{Path.GetFileName(filePath)}</b><div class='tooltip-content'>{filePath}</div></div>";
            }
            else
            {
                return $"<div class='tooltip-container-fast'><img class='tswarning'><b>{Path.GetFileName(filePath)}</b><div class='tooltip-content'>File not found.<br/>{filePath}</div></div>";
            }
        }
        private void PrepareScriptMidiOutPorts()
        {
            for (int idx = 1; idx <= 8; idx++)
            {
                string selval;
                List<DisplayMidiItem> list;
                // For each slot, Tools.GetOutPortList fills the dropdown list and returns the
                // value to select. That value is written back into the slot's selected port before
                // SL attaches the list.
                selval = Tools.GetOutPortList(out list, GSV("selectedMidiOutPort", idx), true);
                SSV("selectedMidiOutPort", idx, selval);
                SL("MidiOutPort", idx, list);
            }
        }
        private void PrepareScriptMidiInPorts()
        {
            for (int idx = 1; idx <= 8; idx++)
            {
                string selval;
                List<DisplayMidiItem> list;
                selval = Tools.GetInPortList(out list, GSV("selectedMidiInPort", idx), true);
                SSV("selectedMidiInPort", idx, selval);
                SL("MidiInPort", idx, list);
            }
        }

        private void PrepareMackieMidiOutPorts()
        {
            for (int i = 1; i <= 8; i++)
            {
                PrepareMackieMidiOutPort(i);
            }
        }
        /// <summary>
        /// Builds the output dropdown of one MCU device. System ports are trimmed and sorted, with
        /// the no-output marker first. Any port already chosen, as input or output, by another
        /// device known to MCUDeviceController is disabled, so two devices cannot pick the same
        /// one. If the current choice is not among the system ports, it is appended with
        /// Tools.MissingPortSuffix so the selection still shows.
        /// </summary>
        private void PrepareMackieMidiOutPort(int DeviceNr)
        {
            List<DisplayMidiItem> items = MidiController.Instance.GetMidiOutPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim(), "")).OrderBy(x => x.InternalName).ToList();
            items.Insert(0, new DisplayMidiItem(MidiController.NoMidiOutput, MidiController.NoMidiOutput, ""));
            string selport = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr)?.OutPort;
            SSV("selectedMidiOutPort_m_", DeviceNr, selport);
            foreach (var item in MCUDeviceController.Instance.Devices)
            {
                if (item.DeviceNr != DeviceNr)
                {
                    GlobalMCUItem selectedModi = GlobalSettings.globalSettings.GetMCUPorts(item.DeviceNr);
                    if (selectedModi.OutPort != Midi.MidiController.NoMidiOutput)
                    {
                        DisplayMidiItem thing = items.Where(l => l.InternalName == selectedModi.OutPort).FirstOrDefault();
                        if (thing != null) thing.Disabled = true;
                    }
                    if (selectedModi.InPort != Midi.MidiController.NoMidiInput)
                    {
                        DisplayMidiItem thing = items.Where(l => l.InternalName == selectedModi.InPort).FirstOrDefault();
                        if (thing != null) thing.Disabled = true;
                    }
                }
            }
            if (!items.Where(m => m.InternalName.Trim() == selport?.Trim()).Any())
            {
                items.Add(new DisplayMidiItem(selport, selport + Tools.MissingPortSuffix(selport), ""));
            }
            SL("MidiOutPort_m", DeviceNr, items);
        }
        private void PrepareMackieMidiInPorts()
        {
            for (int i = 1; i <= 8; i++)
            {
                PrepareMackieMidiInPort(i);
            }
        }
        /// <summary>
        /// Loop index 0 to 7 reads the shared entries, so eight must exist; i + 1 is the 1-based
        /// slot of the radio pair.
        /// </summary>
        private void PrepareMackieExtenders()
        {
            for (int i = 0; i < 8; i++)
            {
                bool isextender = GlobalSettings.globalSettings.selectedMCUMidiPorts[i].IsExtender;
                SBV("DeviceTypeMain_m_", i + 1, !isextender);//select the other
                SBV("DeviceTypeExtender_m_", i + 1, isextender);//select the other
            }
        }
        /// <summary>
        /// Input counterpart of PrepareMackieMidiOutPort, with the no-input marker first and the
        /// same disabling of ports used by other devices.
        /// </summary>
        private void PrepareMackieMidiInPort(int DeviceNr)
        {
            List<DisplayMidiItem> items = MidiController.Instance.GetMidiInPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim(), "")).OrderBy(x => x.InternalName).ToList();
            items.Insert(0, new DisplayMidiItem(MidiController.NoMidiInput, MidiController.NoMidiInput, ""));
            string selport = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr)?.InPort;
            SSV("selectedMidiInPort_m_", DeviceNr, selport);
            foreach (var item in MCUDeviceController.Instance.Devices)
            {
                if (item.DeviceNr != DeviceNr)
                {
                    GlobalMCUItem selectedModi = GlobalSettings.globalSettings.GetMCUPorts(item.DeviceNr);
                    if (selectedModi.InPort != Midi.MidiController.NoMidiInput)
                    {
                        DisplayMidiItem thing = items.Where(l => l.InternalName == selectedModi.InPort).FirstOrDefault();
                        if (thing != null) thing.Disabled = true;
                    }
                    if (selectedModi.OutPort != Midi.MidiController.NoMidiOutput)
                    {
                        DisplayMidiItem thing = items.Where(l => l.InternalName == selectedModi.OutPort).FirstOrDefault();
                        if (thing != null) thing.Disabled = true;
                    }
                }
            }
            if (!items.Where(m => m.InternalName.Trim() == selport?.Trim()).Any())
            {
                items.Add(new DisplayMidiItem(selport, selport + Tools.MissingPortSuffix(selport), ""));
            }
            SL("MidiInPort_m", DeviceNr, items);
        }

        /// <summary>
        /// Reads a string setting by joining prop and idx with nothing between them, so callers
        /// include any underscore themselves: GSV("selectedMidiOutPort_m_", 3) reads
        /// selectedMidiOutPort_m_3. An unknown name makes GetProperty return null and the call
        /// throw, which is logged and answered with an empty string. A property that is not a
        /// string yields null.
        /// </summary>
        private string GSV(string prop, int idx)
        {
            try
            {
                string propertyName = $"{prop}{idx}";
                PropertyInfo propertyInfo = typeof(PluginSettings).GetProperty(propertyName);
                return propertyInfo.GetValue(settings) as string;
            }
            catch (Exception)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GlblSettingsBtn:GSV [{Connection.ContextId} Unknown property: {prop}{idx}]");
                return string.Empty;
            }
        }
        /// <summary>
        /// Writes a string setting using the same name rule. An unknown name or a wrong type is
        /// logged and the write is skipped.
        /// </summary>
        private void SSV(string prop, int idx, string value)
        {
            try
            {
                string propertyName = $"{prop}{idx}";
                PropertyInfo propertyInfo = typeof(PluginSettings).GetProperty(propertyName);
                propertyInfo.SetValue(settings, value);
            }
            catch (Exception)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GlblSettingsBtn:SSV [{Connection.ContextId} Unknown property: {prop}{idx}]");
            }
        }
        /// <summary>
        /// Reads a bool setting, and with idx null the name is prop alone. A non-bool property
        /// reads as false, and an unknown name is logged and also read as false.
        /// </summary>
        private bool GBV(string prop, int? idx = null)
        {
            try
            {
                string propertyName = $"{prop}{idx}";
                PropertyInfo propertyInfo = typeof(PluginSettings).GetProperty(propertyName);
                return propertyInfo.GetValue(settings) as bool? ?? false;
            }
            catch (Exception)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GlblSettingsBtn:GBV [{Connection.ContextId} Unknown property: {prop}{idx}]");
                return false;
            }
        }
        /// <summary>
        /// Bool counterpart of SSV, with the same name rule and failure handling.
        /// </summary>
        private void SBV(string prop, int? idx, bool value)
        {
            try
            {
                string propertyName = $"{prop}{idx}";
                PropertyInfo propertyInfo = typeof(PluginSettings).GetProperty(propertyName);
                propertyInfo.SetValue(settings, value);
            }
            catch (Exception)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GlblSettingsBtn:SBV [{Connection.ContextId} Unknown property: {prop}{idx}]");
            }
        }
        /// <summary>
        /// List reader. Unlike the scalar helpers, it puts an underscore between prop and idx, so
        /// GL("MidiOutPort_m", 2) reads MidiOutPort_m_2. On failure it logs and returns a new empty
        /// list.
        /// </summary>
        private List<DisplayMidiItem> GL(string prop, int idx)
        {
            // Use reflection to access the property by its name at runtime
            try
            {
                string propertyName = $"{prop}_{idx}";
                PropertyInfo propertyInfo = typeof(PluginSettings).GetProperty(propertyName);
                return propertyInfo.GetValue(settings) as List<DisplayMidiItem>;
            }
            catch (Exception)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GlblSettingsBtn:GSV [{Connection.ContextId} Unknown property: {prop}_{idx}]");
                return new List<DisplayMidiItem>();
            }
        }
        /// <summary>
        /// List writer with the same underscore rule, used by all the dropdown builders. An unknown
        /// name is logged and the list is dropped.
        /// </summary>
        private void SL(string prop, int idx, List<DisplayMidiItem> value)
        {
            // Use reflection to access the property by its name at runtime
            try
            {
                string propertyName = $"{prop}_{idx}";
                PropertyInfo propertyInfo = typeof(PluginSettings).GetProperty(propertyName);
                propertyInfo.SetValue(settings, value);
            }
            catch (Exception)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GlblSettingsBtn:GSV [{Connection.ContextId} Unknown property: {prop}_{idx}]");
            }
        }

        /// <summary>
        /// Persists the settings and then sends them to the inspector. SendToPI must follow
        /// RestoreDynamicContent, or the inspector would receive the object without its lists. The
        /// method clears pendingSave, and the returned task is the save itself, which most callers
        /// do not await.
        /// </summary>
        private Task SaveSettings()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:SaveSettings [{Connection.ContextId} {LogSpec()}]");

            //this will delete Lists and initialize other to null
            List<SavedItem> savedContent = ContentSaver.SaveDynamicContent(typeof(PluginSettings), settings);
            //may raise an exception that cannot be ignored.
            Task settingsTask = Connection.SetSettingsAsync(JObject.FromObject(settings));
            //restore! the dropdown lists are needing this data!
            ContentSaver.RestoreDynamicContent(typeof(PluginSettings), settings, savedContent);
            SendToPI();
            pendingSave = false;
            return settingsTask;
        }
        /// <summary>
        /// Sends the complete settings object, lists included, only while the inspector is open;
        /// otherwise it returns a completed task.
        /// </summary>
        private Task SendToPI()
        {
            if (IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:SendToPI [{Connection.ContextId} {LogSpec()}]");
                return Connection.SendToPropertyInspectorAsync(JObject.FromObject(settings));
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Asks the inspector to show the page at popupWindowPath in a popup. An empty path sends
        /// nothing, and the send is not awaited.
        /// </summary>
        private void SendPopupWindowToPI(string popupWindowPath)
        {
            if (IsVisibleInPropertyInspector && !string.IsNullOrEmpty(popupWindowPath))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:SendPopupWindowToPI [{Connection.ContextId} {popupWindowPath}]");
                Connection.SendToPropertyInspectorAsync(new JObject
                {
                    ["action"] = "showPopupWindow",
                    ["path"] = popupWindowPath
                });
            }
        }

        /// <summary>
        /// Clears pendingGlobalSave before saving, so DoPendingSave will not repeat this save.
        /// </summary>
        private Task SaveGlobalSettings()
        {
            pendingGlobalSave = false;
            return GlobalSettings.SaveGlobalSettings(Connection);
        }
        private string LogSpec()
        {
            return ButtonPosition;
        }
        /// <summary>
        /// Unsubscribes from every static event so the controllers stop calling this instance. It
        /// then closes the variable window, flushes pending saves and finally detaches the
        /// connection handlers.
        /// </summary>
        public override void Dispose()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:Dispose [{Connection.ContextId} {LogSpec()}]");

            titleThrottler?.Dispose();

            BackgroundScriptController.RemoveSDConnection((SDConnection)Connection);
            BackgroundScriptController.ScriptEngine_MessageChangedEvent -= BackgroundScriptController_ScriptEngine_MessageChangedEvent;
            BackgroundScriptController.ScriptEngine_VariableChangedEvent -= BackgroundScriptController_ScriptEngine_VariableChangedEvent;
            GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;
            VariableWindowController.CloseVariablesWindow(Connection);
            DoPendingSave();
            RemoveStreamDeckEvents();
        }
        /// <summary>
        /// A second activation only logs.
        /// </summary>
        public override void SecondActivation()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlblSettingsBtn:SecondActivation [{Connection.ContextId} {LogSpec()}]");
        }
    }
}
