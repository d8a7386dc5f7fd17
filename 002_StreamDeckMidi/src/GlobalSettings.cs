using BarRaider.SdTools;
using BarRaider.SdTools.Wrappers;
using Midi;
using Midi.Transport;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeck_Midi.Script;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using static Midi.MidiController;
using static Midi.MidiStateController;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace StreamDeck_Midi
{
    internal class GlobalSettings
    {
        [JsonProperty("Comment")]
        public string Comment { get; set; }

        [JsonProperty("selectedMidiInPort")]
        public string selectedMidiInPort { get; set; }


        [JsonProperty("selectedMidiOutPort")]
        public string selectedMidiOutPort { get; set; }


        [JsonProperty("selectedMidiChannel")]
        public string selectedMidiChannel { get; set; }


        [JsonProperty("newsDisplayedForVersion")]
        public string newsDisplayedForVersion { get; set; }


        [JsonProperty("VersionNumberAcknowledged")]
        public string VersionNumberAcknowledged { get; set; }


        [JsonProperty("middleC")]
        public string middleC { get; set; }


        [JsonProperty("selectedMCUMidiInPort")]
        public string selectedMCUMidiInPort { get; set; }


        [JsonProperty("selectedMCUMidiOutPort")]
        public string selectedMCUMidiOutPort { get; set; }

        [JsonProperty("selectedMackieLayout")]
        public string selectedMackieLayout { get; set; }

        [JsonProperty("selectedMCUMidiPorts")]
        public List<GlobalMCUItem> selectedMCUMidiPorts { get; set; }


        [JsonProperty("selectedMCUNr")]
        public string selectedMCUNr { get; set; }


        [JsonProperty("articulationFileFullPath")]
        public string articulationFileFullPath { get; set; }


        [JsonProperty("selectedNOMidiInPort")]
        public string selectedNOMidiInPort { get; set; }


        [JsonProperty("selectedNOMidiOutPort")]
        public string selectedNOMidiOutPort { get; set; }


        [JsonProperty("selectedNOMidiChannel")]
        public string selectedNOMidiChannel { get; set; }


        [JsonProperty("selectedPCMidiInPort")]
        public string selectedPCMidiInPort { get; set; }


        [JsonProperty("selectedPCMidiOutPort")]
        public string selectedPCMidiOutPort { get; set; }


        [JsonProperty("selectedPCMidiChannel")]
        public string selectedPCMidiChannel { get; set; }


        [JsonProperty("selectedMSCMidiOutPort")]
        public string selectedMSCMidiOutPort { get; set; }


        [JsonProperty("selectedMSCMidiChannel")]
        public string selectedMSCMidiChannel { get; set; }


        [JsonProperty("selectedSysexMidiOutPort")]
        public string selectedSysexMidiOutPort { get; set; }


        [JsonProperty("VpotDirectionSwitchTime")]
        public string VpotDirectionSwitchTime { get; set; }


        [JsonProperty("selectedScriptMidiOutPort")]
        public string selectedScriptMidiOutPort { get; set; }


        [JsonProperty("selectedScriptMidiInPort")]
        public string selectedScriptMidiInPort { get; set; }


        [JsonProperty("selectedDialDisplayType")]
        public string selectedDialDisplayType { get; set; }


        [JsonProperty("selectedDialFaderType")]
        public string selectedDialFaderType { get; set; }


        [JsonProperty("selectedDialVpotType")]
        public string selectedDialVpotType { get; set; }


        [JsonProperty("selectedDialOpacity")]
        public int selectedDialOpacity { get; set; }


        [JsonProperty("selectedDialJagged")]
        public bool selectedDialJagged { get; set; }


        [JsonProperty("selectedDialFrame")]
        public string selectedDialFrame { get; set; }


        [JsonProperty("selectedDialFrameColor")]
        public string selectedDialFrameColor { get; set; }


        [JsonProperty("selectedDialMCUCommandType")]
        public string selectedDialMCUCommandType { get; set; }


        [JsonProperty("selectedDialMCUFaderType")]
        public string selectedDialMCUFaderType { get; set; }


        [JsonProperty("selectedDialMCUVpotType")]
        public string selectedDialMCUVpotType { get; set; }


        [JsonProperty("backgroundScripts")]
        public List<GlobalScriptItem> backgroundScripts { get; set; }


        [JsonProperty("numberOfInternalPorts")]
        public int? numberOfInternalPorts { get; set; }


        [JsonProperty("keepSingleSectionOpen")]
        public bool keepSingleSectionOpen { get; set; }


        [JsonProperty("globalPorts")]
        public List<DisplayMidiItem> globalPorts { get; set; }


        [JsonProperty("numberOfGlobalPorts")]
        public int numberOfGlobalPorts { get; set; }


        [JsonProperty("showGlobalPortsAtTop")]
        public bool showGlobalPortsAtTop { get; set; }


        [JsonProperty("showOnlyUsedPorts")]
        public bool showOnlyUsedPorts { get; set; }


        [JsonProperty("showOnlyGlobalPorts")]
        public bool showOnlyGlobalPorts { get; set; }


        [JsonProperty("keepSingleSectionOpenScript")]
        public bool keepSingleSectionOpenScript { get; set; }


        [JsonProperty("LogID")]
        public string LogID { get; set; }


        [JsonProperty("GS_SelectedTab")]
        public string GS_SelectedTab { get; set; }


        [JsonProperty("useTypedVariables")]
        public bool useTypedVariables { get; set; }


        [JsonProperty("useFloatingPointVariables")]
        public bool useFloatingPointVariables { get; set; }


        [JsonProperty("vW_showType")]
        public bool vW_showType { get; set; }


        [JsonProperty("vW_Local")]
        public bool vW_Local { get; set; }


        [JsonProperty("vW_RefGlobal")]
        public bool vW_RefGlobal { get; set; }


        [JsonProperty("vW_NonrefGlobal")]
        public bool vW_NonrefGlobal { get; set; }


        [JsonProperty("vW_sortName")]
        public bool vW_sortName { get; set; }


        [JsonProperty("vW_sortValue")]
        public bool vW_sortValue { get; set; }


        [JsonProperty("vW_sortType")]
        public bool vW_sortType { get; set; }


        [JsonProperty("vW_GS_showType")]
        public bool vW_GS_showType { get; set; }


        [JsonProperty("vW_GS_Local")]
        public bool vW_GS_Local { get; set; }


        [JsonProperty("vW_GS_RefGlobal")]
        public bool vW_GS_RefGlobal { get; set; }

        [JsonProperty("vW_GS_NonrefGlobal")]
        public bool vW_GS_NonrefGlobal { get; set; }


        [JsonProperty("vW_GS_sortName")]
        public bool vW_GS_sortName { get; set; }


        [JsonProperty("vW_GS_sortValue")]
        public bool vW_GS_sortValue { get; set; }


        [JsonProperty("vW_GS_sortType")]
        public bool vW_GS_sortType { get; set; }


        [JsonProperty("vW_GS_useGlobal")]
        public bool vW_GS_useGlobal { get; set; }

        [JsonProperty("vW_GS_useLocal")]
        public bool vW_GS_useLocal { get; set; }


        [JsonProperty("Keywords")]
        public string Keywords { get; set; }


        [JsonProperty("MidiTransport")]
        public eMidiTransport MidiTransport { get; set; }


        [JsonProperty("SelectedProbePort")]
        public string SelectedProbePort { get; internal set; }


        [JsonProperty("Restore_Enable")]
        public bool Restore_Enable { get; set; }


        [JsonProperty("Restore_Interval")]
        public int Restore_Interval { get; set; }


        [JsonProperty("Restore_MaxAge")]
        public int Restore_MaxAge { get; set; }


        [JsonProperty("UserSettings_Migrated")]
        public bool UserSettings_Migrated { get; set; }


        internal const string UnusedGlobalPort = "Not used";
        internal const string GlobalPortInternalPrefix = "GlobalPort_";
        internal const string GlobalPortNamePrefix = "GP";
        internal const int NumberOfBackgroundScripts = 8;
        internal const int MaxNumberOfGlobalPorts = 30;
        internal static GlobalSettings globalSettings = new GlobalSettings();
        internal static AdvancedSettings advancedSettings = new AdvancedSettings();
        /// <summary>
        /// The formula functions a script may call (the same set the JavaScript func API offers);
        /// their calls are only checked when they run.
        /// </summary>
        internal static List<string> libraryFunctions = new List<string> { "abs", "round", "bitget", "today", "datetime", "filesafe", "loadfile", "replace", "str" };
        public static int numberOfInternalPortsDefault = 0;
        private static bool NewsDisplayed = false;
        private static object MCULock = new object();
        internal static bool GlobalSettingsAreInitialized = false;

        internal static bool IsReceived = false;
        private static bool IgnoreReceivedSettings = false;

        internal static bool HasReceivedPersistedGlobalSettingsFromStreamDeck = false;
        private static bool ExistingButtonsPresent;
        private static string LastLoggedSettings;
        private static bool SaveStateSet = false;

        public delegate void GlobalSettingsChanged(bool constructorcall = false);
        public delegate void MidiStateRestored();

        public static event GlobalSettingsChanged GlobalSettingsChangedEvent;
        public static event MidiStateRestored MidiStateRestoredEvent;



        /// <summary>
        /// This always returns an empty string, whatever the arguments.
        /// </summary>
        public static string NewsToDisplay(string current, ISDConnection connection)
        {
            return string.Empty;
        }

        public static void SetExistingButtonsPresent()
        {
            ExistingButtonsPresent = true;
        }

        public static bool CheckIfUpdatedVersionIsAvailable(string current, out string message)
        {
            message = string.Empty;
            try
            {
                VersionController.Initialize();

                if (!GlobalSettingsAreInitialized)
                    return false;

                System.Version currentVersion = new System.Version(current);
                // Missing site version information is treated as 1.0.0, so no update is reported.
                // A malformed version string throws and results in false.
                System.Version webVersion = string.IsNullOrWhiteSpace(VersionController.SiteVersion) ?
                                                                    new System.Version(1, 0, 0) : new System.Version(VersionController.SiteVersion);
                System.Version ackVersionNumber = string.IsNullOrWhiteSpace(globalSettings.VersionNumberAcknowledged) ?
                                                                    new System.Version(current) : new System.Version(globalSettings.VersionNumberAcknowledged);

                // A release that is at least the site version never shows the message, and it
                // seeds the acknowledged version with the current one if none is stored yet.
                if (currentVersion >= webVersion)
                {
                    if (string.IsNullOrWhiteSpace(globalSettings.VersionNumberAcknowledged))
                        globalSettings.VersionNumberAcknowledged = current;
                    return false;
                }

                if (ackVersionNumber >= webVersion)
                    return false;

                message = VersionController.VersionMessage;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void SetAcknowledgedVersionNumber(ISDConnection connection)
        {
            try
            {
                System.Version webVersion = string.IsNullOrWhiteSpace(VersionController.SiteVersion) ?
                                                                    new System.Version(1, 0, 0) : new System.Version(VersionController.SiteVersion);
                System.Version ackVersionNumber = string.IsNullOrWhiteSpace(globalSettings.VersionNumberAcknowledged) ?
                                                                    new System.Version(1, 0, 0) : new System.Version(globalSettings.VersionNumberAcknowledged);

                // The acknowledged version only moves forward, and it is saved without triggering
                // the echo callback.
                if (webVersion > ackVersionNumber)
                {
                    globalSettings.VersionNumberAcknowledged = VersionController.SiteVersion;
                    SaveGlobalSettingsNoCallback(connection);
                }
            }
            catch
            {
                // no op
            }
        }

        internal static void GetDefaultValues()
        {
            InitializeNonMCUMidiChannels();

            InitializeNonMCUMidiports();

            InitializeMCUMidiPorts();

            InitializeGlobalMidiPorts();

            InitializeBackgroundScripts();

            InitializeStateRestore();

            InitializeMidiDriver();

            InitializeScriptSettings();

            InitializeVariableWindowSettings();

            InitializeMisc();

            // Advanced settings are reset together with the rest, so the caller gets a complete
            // default state.
            advancedSettings.SetDefaultSettings();
        }

        private static void InitializeMidiDriver()
        {
            globalSettings.MidiTransport = eMidiTransport.WinMM;
            globalSettings.SelectedProbePort = "None";
            // The probe port in the MIDI controller is cleared together with the setting, so the
            // two stay consistent.
            MidiController.Instance.loopbackProbePort = string.Empty;
        }

        private static void InitializeVariableWindowSettings()
        {
            globalSettings.vW_showType = true;
            globalSettings.vW_Local = true;
            globalSettings.vW_RefGlobal = true;
            globalSettings.vW_NonrefGlobal = false;
            globalSettings.vW_sortName = true;
            globalSettings.vW_sortType = false;
            globalSettings.vW_sortValue = false;


            globalSettings.vW_GS_showType = true;
            globalSettings.vW_GS_Local = true;
            globalSettings.vW_GS_RefGlobal = true;
            globalSettings.vW_GS_NonrefGlobal = false;
            globalSettings.vW_GS_sortName = true;
            globalSettings.vW_GS_sortType = false;
            globalSettings.vW_GS_sortValue = false;
            globalSettings.vW_GS_useGlobal = true;
            globalSettings.vW_GS_useLocal = false;

        }

        private static void InitializeMisc()
        {
            globalSettings.selectedMackieLayout = string.Empty;

            globalSettings.middleC = "C4";
            globalSettings.VpotDirectionSwitchTime = "700";
            globalSettings.selectedDialOpacity = 100;
            globalSettings.selectedDialJagged = true;
            globalSettings.numberOfInternalPorts = numberOfInternalPortsDefault;
            globalSettings.keepSingleSectionOpen = true;
            globalSettings.keepSingleSectionOpenScript = true;
            globalSettings.selectedDialDisplayType = string.Empty;
            globalSettings.selectedDialFaderType = string.Empty;
            globalSettings.selectedDialVpotType = string.Empty;
            globalSettings.selectedDialFrame = string.Empty;
            globalSettings.selectedDialFrameColor = string.Empty;
            globalSettings.selectedDialMCUCommandType = string.Empty;
            globalSettings.selectedDialMCUFaderType = string.Empty;
            globalSettings.selectedDialMCUVpotType = string.Empty;

            globalSettings.newsDisplayedForVersion = string.Empty;
            globalSettings.VersionNumberAcknowledged = string.Empty;
            globalSettings.articulationFileFullPath = string.Empty;

            globalSettings.GS_SelectedTab = "tab4";

            globalSettings.selectedMCUMidiInPort = NoMidiInput;
            globalSettings.selectedMCUMidiOutPort = NoMidiOutput;
        }
        private static void InitializeNonMCUMidiChannels()
        {
            globalSettings.selectedMidiChannel = "0";
            globalSettings.selectedNOMidiChannel = "0";
            globalSettings.selectedPCMidiChannel = "0";
            globalSettings.selectedMSCMidiChannel = "0";
        }

        private static void InitializeNonMCUMidiports()
        {
        globalSettings.selectedMidiInPort = MidiInDefaultPort;
            globalSettings.selectedMidiOutPort = MidiOutDefaultPort;
            globalSettings.selectedScriptMidiInPort = MidiInDefaultPort;
            globalSettings.selectedScriptMidiOutPort = MidiOutDefaultPort;
            globalSettings.selectedNOMidiInPort = MidiInDefaultPort;
            globalSettings.selectedNOMidiOutPort = MidiOutDefaultPort;
            globalSettings.selectedPCMidiInPort = MidiInDefaultPort;
            globalSettings.selectedPCMidiOutPort = MidiOutDefaultPort;
            globalSettings.selectedSysexMidiOutPort = MidiOutDefaultPort;
            globalSettings.selectedMSCMidiOutPort = MidiOutDefaultPort;

           
        }

        private static void InitializeScriptSettings()
        {
        }
        private static void InitializeMCUMidiPorts()
        {
            globalSettings.selectedMCUMidiPorts = new List<GlobalMCUItem>();
            // Eight devices are created, numbered 1 to 8. Device 1 is the main unit, and devices 2
            // to 8 start as extenders.
            for (int i = 0; i < 8; i++)
            {
                globalSettings.selectedMCUMidiPorts.Add(new GlobalMCUItem 
                {
                    DeviceNr = i + 1,
                    IsInitialized = false,
                    IsExtender = (i > 0),  // 1 and higher is extenders
                    InPort = NoMidiInput,
                    OutPort = NoMidiOutput
                });
            }
            globalSettings.selectedMCUNr = "1";
        }

        private static void InitializeStateRestore()
        {
            globalSettings.Restore_Enable = false;
            globalSettings.Restore_Interval = 60;
            globalSettings.Restore_MaxAge = 24;
        }

        private static void InitializeBackgroundScripts()
        {
            globalSettings.backgroundScripts = new List<GlobalScriptItem>();
            // The list starts with NumberOfBackgroundScripts inactive entries. DecipherJson
            // updates them by index.
            for (int i = 0; i < NumberOfBackgroundScripts; i++)
            {
                globalSettings.backgroundScripts.Add(new GlobalScriptItem 
                { 
                    IsActive = false,
                    ScriptPath = string.Empty,
                    InPort = NoMidiInput,
                    OutPort = NoMidiOutput
                });
            }
        }

        public static void DecipherAdvancedKeyWords()
        {
            advancedSettings.DecipherKeyWords(globalSettings.Keywords);

            EnsureMidiTransport();
        }

        /// <summary>
        /// Computes a deterministic canonical SHA-256 hash of any JSON token.
        /// Object properties are sorted while array elements keep their order, so two payloads
        /// that only differ in property ordering produce the same hash.
        /// </summary>
        private static string ComputeSettingsHash(JObject obj)
        {
            // Array items keep their order in the canonical text, so reordered lists do not count
            // as duplicates.
            string canonical = Canonicalize(obj);
            using var sha = SHA256.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(canonical);
            byte[] hash = sha.ComputeHash(bytes);
            return BitConverter.ToString(hash).Replace("-", "", StringComparison.Ordinal);
        }

        /// <summary>
        /// Recursively produces a compact, deterministic JSON string:
        ///  - JObject: properties sorted by name (ordinal), {}
        ///  - JArray: canonicalized children in original order, []
        ///  - JValue: standard compact JSON value
        /// </summary>
        private static string Canonicalize(JToken token)
        {
            switch (token)
            {
                case JObject obj:
                    var props = obj.Properties()
                                   .OrderBy(p => p.Name, StringComparer.Ordinal)
                                   .Select(p => "\"" + p.Name + "\":" + Canonicalize(p.Value));
                    return "{" + string.Join(",", props) + "}";

                case JArray arr:
                    var items = arr.Select(Canonicalize);
                    return "[" + string.Join(",", items) + "]";

                case JValue val:
                    if (val.Type == JTokenType.String)      return JsonConvert.SerializeObject(val.Value);
                    if (val.Type == JTokenType.Null)        return "null";
                    if (val.Type == JTokenType.Boolean)     return (bool)val.Value ? "true" : "false";
                    // Numbers are formatted with the invariant culture so that the hash does not
                    // depend on the locale.
                    return Convert.ToString(val.Value, System.Globalization.CultureInfo.InvariantCulture);

                default:
                    return token.ToString(Formatting.None);
            }
        }

        private static bool HasPersistedGlobalSettings(JObject settings)
        {
            if (settings == null)
                return false;

            // The property name is compared case-insensitively, so "comment" in any casing is also
            // ignored.
            return settings.Properties()
                .Any(p => !string.Equals(p.Name, "Comment", StringComparison.OrdinalIgnoreCase));
        }

        private static DateTime ReceivedGlobalSettingsAt = DateTime.MinValue;
        private static bool SaveStateTriggered = false;

        // Duplicate-payload guard: track a hash of the last accepted settings payload.
        // If the next payload's hash matches, processing is skipped.
        private static string LastSettingsHash = null;

        // Snapshot of the last accepted payload.
        private static JObject LastSettingsSnapshot = null;

        private static bool LegacyMidiAppliedIsSet = false;
        private static bool LegacyMidiAppliedValue = false;
        private static bool WinRTMidiAppliedValue = false;
        private static eMidiTransport CurrentAppliedDriverVersion = eMidiTransport.None;

        internal static void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload)
        {
            if (IgnoreReceivedSettings)
                return;

            // Payloads arriving within 500 ms of the last accepted or skipped one are dropped
            // outright; this also swallows the echo that the host sends back right after this
            // plugin saves.
            if (DateTime.Now - ReceivedGlobalSettingsAt <= TimeSpan.FromMilliseconds(500))
                return;

            // Duplicate-payload guard: a payload identical in content to the last accepted one is skipped.
            if (payload?.Settings != null)
            {
                // The hash is built over a canonical form, so a payload whose properties only
                // differ in order counts as a duplicate.
                string hash = ComputeSettingsHash(payload.Settings);
                if (string.Equals(hash, LastSettingsHash, StringComparison.Ordinal))
                {
                    // The timestamp is refreshed even on a skipped duplicate, so a burst of
                    // identical payloads keeps extending the 500 ms quiet window.
                    ReceivedGlobalSettingsAt = DateTime.Now;
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(TracingLevel.INFO, "GlobalSettings:ReceivedGlobalSettings [duplicate payload skipped]");
                    return;
                }
                LastSettingsHash = hash;
                // Update the snapshot only on accepted (non-duplicate) payloads.
                LastSettingsSnapshot = (JObject)payload.Settings.DeepClone();
            }

            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.INFO, "GlobalSettings:ReceivedGlobalSettings [start]");

            bool settingsChanged = false;

            bool old_restore_Enable = globalSettings.Restore_Enable;
            int old_restore_Interval = globalSettings.Restore_Interval;
            int old_restore_MaxAge = globalSettings.Restore_MaxAge;

            // A payload whose only property is "Comment" counts as empty, and the backup file is
            // used instead.
            bool settingsPresent = HasPersistedGlobalSettings(payload?.Settings);

            List<JToken> x = payload?.Settings?.Children().ToList() ?? new List<JToken>();

            if (settingsPresent)
            {
                // DecipherJson runs before the migrations, so each migration sees the values that
                // were just received rather than the defaults.
                settingsChanged = DecipherJson(x);
                HasReceivedPersistedGlobalSettingsFromStreamDeck = true;
                settingsChanged |= MigrateUserSettings();

                settingsChanged |= MigrateInternalPorts();

                // The backup file is rewritten from the freshly received settings so that a later
                // start with an empty host payload can still recover them.
                WriteGlobalSettingsFile();
            }
            else
            {
                // When Stream Deck passes us no global settings, we read the file instead
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.INFO, "GlobalSettings:ReceivedGlobalSettings [No persisted global settings in payload, reading settings file]");

                // With no host settings, ReadGlobalSettingsFile falls back to defaults when the
                // file is missing, empty or unreadable, and it then reports a change.
                settingsChanged = ReadGlobalSettingsFile(out _);

                settingsChanged |= MigrateUserSettings();

                settingsChanged |= MigrateInternalPorts();

                // In the file branch DecipherJson may not have seen an MCU array, so the MCU
                // devices are attached explicitly here.
                globalSettings.UpdateMCUDeviceController();
            }

            // Device 1 mirrors its ports into the single-MCU fields, but only once it has been
            // marked initialized.
            var init = globalSettings.selectedMCUMidiPorts?.Where(x => x.DeviceNr == 1 && x.IsInitialized).FirstOrDefault();
            if (init != null)
            {
                globalSettings.selectedMCUMidiInPort = init.InPort;
                globalSettings.selectedMCUMidiOutPort = init.OutPort;
            }
            ReceivedGlobalSettingsAt = DateTime.Now;

            LogSettings("ReceivedGlobalSettings");

            settingsChanged |= BackgroundScriptController.AreGlobalSettingsChanged();

            TriggerMidiStateSave(old_restore_Enable, old_restore_Interval, old_restore_MaxAge);

            EnsureMidiTransport();

            // Listeners are notified on the first receive, on any change, or when SaveGlobalPort
            // asked for it. After the first receive, an unchanged payload raises no event.
            if (!(!settingsChanged && IsReceived) || triggerEventAtNextReceive)
            {
                GlobalSettingsChangedEvent?.Invoke(false);
                // The restore event fires only on the very first receive, never on later updates.
                if (!IsReceived && globalSettings.Restore_Enable)
                {
                    MidiStateRestoredEvent?.Invoke();
                }
            }
            // The flag is cleared after every receive, whether or not an event was raised, so it
            // lasts for exactly one receive.
            triggerEventAtNextReceive = false;

            IsReceived = true;
            GlobalSettingsAreInitialized = true;

            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.INFO, "GlobalSettings:ReceivedGlobalSettings [end]");
        }

        private static void TriggerMidiStateSave(bool old_restore_Enable, int old_restore_Interval, int old_restore_MaxAge)
        {
            // The first call sets up the state saving and, if enabled, restores the saved MIDI
            // state once. Later calls only re-apply the settings when one of the three restore
            // values changed.
            if (!SaveStateSet)
            {
                MidiStateController.Instance.SetSaveState(globalSettings.Restore_Enable, Tools.MidiStateFilePath, globalSettings.Restore_Interval, globalSettings.Restore_MaxAge);

                if (globalSettings.Restore_Enable)
                {
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.INFO, $"GlobalSettings:TriggerStateSave [Initiating Midi state restore]");
                    MidiStateController.Instance.RestoreSavedState(Tools.MidiStateFilePath);
                }

                SaveStateSet = true;
            } 
            else
            {
                if (globalSettings.Restore_Enable != old_restore_Enable || 
                    globalSettings.Restore_Interval != old_restore_Interval ||
                    globalSettings.Restore_MaxAge != old_restore_MaxAge ||
                    !SaveStateSet)
                {
                    // On later calls no restore is attempted; only the save parameters are
                    // updated.
                    MidiStateController.Instance.SetSaveState(globalSettings.Restore_Enable, Tools.MidiStateFilePath, globalSettings.Restore_Interval, globalSettings.Restore_MaxAge);
                    SaveStateSet = true;
                }
            }
        }

        /// <summary>
        /// This runs once. The flag is set even when no user settings file was read, so a later
        /// read of that file will not be migrated.
        /// </summary>
        private static bool MigrateUserSettings()
        {
            if (globalSettings.UserSettings_Migrated)
                return false;

            if (UserSettings.SettingsFileRead)
            {
                globalSettings.Restore_Enable = UserSettings.RestoreMidiStateOnStart;
                globalSettings.Restore_Interval = UserSettings.SaveMidiStatePeriod;
                globalSettings.Restore_MaxAge = UserSettings.MidiStateMaxAge;

                for (int i = 0; i < globalSettings.selectedMCUMidiPorts.Count; i++)
                {
                    // This assumes UserSettings.IsExtender has at least as many entries as there
                    // are MCU items. A longer MCU list throws here.
                    globalSettings.selectedMCUMidiPorts[i].IsExtender = UserSettings.IsExtender[i];
                }
            }

            globalSettings.UserSettings_Migrated = true;

            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.INFO, $"GlobalSettings:MigrateUserSettings [UserSettings migrated]");

            return true;
        }

        /// <summary>
        /// Port names that use the old "_::" marker are rewritten to the "Plugin-Internal Port "
        /// form. Names without the marker are left as they are, so running this again does nothing.
        /// </summary>
        private static bool MigrateInternalPorts()
        {
            bool changed = false;
            globalSettings.selectedMCUMidiInPort = SetNewInternalName(globalSettings.selectedMCUMidiInPort, ref changed);
            globalSettings.selectedMCUMidiOutPort = SetNewInternalName(globalSettings.selectedMCUMidiOutPort, ref changed);

            globalSettings.selectedMidiInPort = SetNewInternalName(globalSettings.selectedMidiInPort, ref changed);
            globalSettings.selectedMidiOutPort = SetNewInternalName(globalSettings.selectedMidiOutPort, ref changed);

            globalSettings.selectedMSCMidiOutPort = SetNewInternalName(globalSettings.selectedMSCMidiOutPort, ref changed);
            globalSettings.selectedNOMidiInPort = SetNewInternalName(globalSettings.selectedNOMidiInPort, ref changed);
            globalSettings.selectedNOMidiOutPort = SetNewInternalName(globalSettings.selectedNOMidiOutPort, ref changed);
            globalSettings.selectedPCMidiInPort = SetNewInternalName(globalSettings.selectedPCMidiInPort, ref changed);
            globalSettings.selectedPCMidiOutPort = SetNewInternalName(globalSettings.selectedPCMidiOutPort, ref changed);

            globalSettings.selectedScriptMidiOutPort = SetNewInternalName(globalSettings.selectedScriptMidiOutPort, ref changed);
            globalSettings.selectedScriptMidiInPort = SetNewInternalName(globalSettings.selectedScriptMidiInPort, ref changed);

            globalSettings.selectedSysexMidiOutPort = SetNewInternalName(globalSettings.selectedSysexMidiOutPort, ref changed);

            // This assumes both lists are non-null. They are always non-null after
            // GetDefaultValues.
            for (int i = 0; i < globalSettings.selectedMCUMidiPorts.Count; i++)
            {
                globalSettings.selectedMCUMidiPorts[i].OutPort = SetNewInternalName(globalSettings.selectedMCUMidiPorts[i].OutPort, ref changed);
                globalSettings.selectedMCUMidiPorts[i].InPort = SetNewInternalName(globalSettings.selectedMCUMidiPorts[i].InPort, ref changed);
            }
            for (int i = 0; i < globalSettings.backgroundScripts.Count; i++)
            {
                globalSettings.backgroundScripts[i].OutPort = SetNewInternalName(globalSettings.backgroundScripts[i].OutPort, ref changed);
                globalSettings.backgroundScripts[i].InPort = SetNewInternalName(globalSettings.backgroundScripts[i].InPort, ref changed);
            }

            return changed;
        }

        private static string SetNewInternalName(string midiPort, ref bool changed)
        {
            // Every occurrence is replaced, and null passes through unchanged without marking a
            // change.
            if (midiPort?.Contains("_::") ?? false)
            {
                changed = true;
                return midiPort.Replace("_::", "Plugin-Internal Port ");
            }
            else
                return midiPort;
        }
        private static bool triggerEventAtNextReceive = false;

        private static object initLock = new object();
        public static void Initialize(SDConnection connection)
        {
            // Only the first caller initializes. Later callers return immediately once
            // GlobalSettingsAreInitialized is set, whether here or in ReceivedGlobalSettings.
            lock (initLock) // make sure no other instance is doing this simultanously
            {
                if (!GlobalSettingsAreInitialized)
                {
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.INFO, "GlobalSettings:Initialize [start]");


                    LogFolderPaths();

                    if (MyLogger.ShouldILogLevel3)
                        Test.TestReplacePaths();

                    // Defaults are set first, so any property missing from the backup file keeps
                    // its default value.
                    GetDefaultValues();

                    ReadGlobalSettingsFile(out bool isFoundAndVerified);
                    // A verified backup file counts as a receive. After that, an unchanged host
                    // payload raises no change event and does not trigger the first-receive
                    // restore.
                    IsReceived = isFoundAndVerified;

                    if (IsReceived)
                    {
                        // The current values are passed as the "old" ones. On the first call
                        // SaveStateSet is false, so setup and restore still happen.
                        TriggerMidiStateSave(globalSettings.Restore_Enable, globalSettings.Restore_Interval, globalSettings.Restore_MaxAge);
                    }

                    // Request Stream Deck to send the saved global settings back.
                    Task.Run(() => connection.GetGlobalSettingsAsync());  // This will trigger the receive callback

                    // On non-Windows systems, any copy of the settings file left in the Windows
                    // folder location is deleted so that it cannot be picked up.
                    RemoveOldGlobalSettingsFile();

                    LogSettings("Initialize");

                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.INFO, "GlobalSettings:Initialize [end]");

                    GlobalSettingsAreInitialized = true;
                }
            }
        }

        private static void LogSettings(string method)
        {
            if (MyLogger.ShouldILog)
            {
                string logString = GetLogString();
                // Identical settings are logged only once, whichever method logs them.
                if (logString != LastLoggedSettings)
                {
                    MyLogger.Log(TracingLevel.INFO, $"GlobalSettings:{method} [{logString}]");
                    LastLoggedSettings = logString;
                }
            }
        }

        private static void LogFolderPaths()
        {
            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.INFO, $"GlobalSettings:FolderPath [PluginPath:'{Tools.PluginPath}']");

            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.INFO, $"GlobalSettings:FolderPath [DocumentsPath:'{Tools.DocumentsPath}']");

            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.INFO, $"GlobalSettings:FolderPath [TorreNiaPath:'{Tools.TorreNiaPath}']");

            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.INFO, $"GlobalSettings:FolderPath [MusicPath:'{Tools.MusicPath}']");
        }

        public static string ToGlobalPortString()
        {
            string GlobalMidiItemStr = string.Empty;
            string separator = string.Empty;
            // This throws if globalPorts is null. The null-conditional operator does not guard the
            // foreach.
            foreach (DisplayMidiItem item in globalSettings?.globalPorts)
            {
                GlobalMidiItemStr += separator + $"({item.Name})";
                separator = ",";
            }
            // The separator here is "," only when at least one port was listed. With no ports, the
            // two flags are concatenated with no separator between them.
            GlobalMidiItemStr += $"{separator}({globalSettings.showGlobalPortsAtTop})";
            GlobalMidiItemStr += $"{separator}({globalSettings.showOnlyGlobalPorts})";

            return GlobalMidiItemStr;
        }

        private static string GetLogString()
        {
            string inOutSettings = $"(InOut:{globalSettings.selectedMidiInPort}/{globalSettings.selectedMidiOutPort}/{globalSettings.selectedMidiChannel}){Environment.NewLine}";
            string noInOutSettings = $"(NOInOut:{globalSettings.selectedNOMidiInPort}/{globalSettings.selectedNOMidiOutPort}/{globalSettings.selectedNOMidiChannel}/{globalSettings.middleC}){Environment.NewLine}";
            string pcInOutSettings = $"(PCInOut:{globalSettings.selectedPCMidiInPort}/{globalSettings.selectedPCMidiOutPort}/{globalSettings.selectedPCMidiChannel}){Environment.NewLine}";
            string mscInOutSettings = $"(MSCInOut:{globalSettings.selectedMSCMidiOutPort}/{globalSettings.selectedMSCMidiChannel}){Environment.NewLine}";
            string sysexInOutSettings = "(SXInOut:" + globalSettings.selectedSysexMidiOutPort + ")" + Environment.NewLine;
            string scriptMidiSettings = $"(SCInOut:{globalSettings.selectedScriptMidiInPort}/{globalSettings.selectedScriptMidiOutPort}){Environment.NewLine}";
            string switchTime = "(VPOTTime:" + globalSettings.VpotDirectionSwitchTime + ")";
            string articulationFile = "(Art:" + globalSettings.articulationFileFullPath + ")" + Environment.NewLine;
            string mcuSettings = $"(MCUInOut:{globalSettings.selectedMCUMidiInPort}/{globalSettings.selectedMCUMidiOutPort}/{globalSettings.selectedMCUNr}/{globalSettings.selectedMackieLayout}){Environment.NewLine}";
            string mcusSettings = "(MCUs:" + GlobalMCUItem.ToMyString(globalSettings.selectedMCUMidiPorts) + ")" + Environment.NewLine;
            string layout = "(Layout:" + globalSettings.selectedMackieLayout + ")" + Environment.NewLine;
            string news = "(news:" + globalSettings.newsDisplayedForVersion + ")" + Environment.NewLine;
            string dialSettings = $"(dial:{globalSettings.selectedDialDisplayType}/{(Path.GetFileName(globalSettings.selectedDialFaderType) ?? "null")}/{(Path.GetFileName(globalSettings.selectedDialVpotType) ?? "null")}/{globalSettings.selectedDialFrame}/{globalSettings.selectedDialJagged}/{globalSettings.selectedDialOpacity}{Environment.NewLine}";
            string backgroundScripts = "(BGScripts:" + GlobalScriptItem.ToMyString(globalSettings.backgroundScripts) + ")" + Environment.NewLine;
            string internalPorts = $"(InternalPorts:{globalSettings.numberOfInternalPorts}){Environment.NewLine}";
            string keepSSOpen = $"(keepSSOpen:{globalSettings.keepSingleSectionOpen}){Environment.NewLine}";
            string stateRestore = $"(MidiStateRestore:{globalSettings.Restore_Enable}/{globalSettings.Restore_Interval}/{globalSettings.Restore_MaxAge}){Environment.NewLine}";
            string globalPorts = "(GlobalPorts:" + ToGlobalPortString() + Environment.NewLine;

            string dialFrameCol = "(DialFrameColor:" + globalSettings.selectedDialFrameColor + ")" + Environment.NewLine;
            string dialftCommandType = "(DialMCUCommandType:" + globalSettings.selectedDialMCUCommandType + ")" + Environment.NewLine;
            string dialftFaderType = "(DialMCUFaderType:" + globalSettings.selectedDialMCUFaderType + ")" + Environment.NewLine;
            string dialVpotType = "(DialMCUVpotType:" + globalSettings.selectedDialMCUVpotType + ")" + Environment.NewLine;

            string showOnlyUsedPorts = $"(showOnlyUsedPorts:{globalSettings.showOnlyUsedPorts}){Environment.NewLine}";
            string keepSSOpenScript = $"(keepSingleSectionOpenScript:{globalSettings.keepSingleSectionOpenScript}){Environment.NewLine}";

            string LogID = "(LogID:" + globalSettings.LogID + ")" + Environment.NewLine;
            string variableWindow = $"(VariableWindow:{globalSettings.vW_Local}/{globalSettings.vW_RefGlobal}/{globalSettings.vW_NonrefGlobal}/{globalSettings.vW_showType}/{globalSettings.vW_sortName}/{globalSettings.vW_sortValue}/{globalSettings.vW_sortType}){Environment.NewLine}";
            string variableWindowGS = $"(VariableWindow_GS:{globalSettings.vW_GS_Local}/{globalSettings.vW_GS_RefGlobal}/{globalSettings.vW_GS_NonrefGlobal}/{globalSettings.vW_GS_showType}/{globalSettings.vW_GS_sortName}/{globalSettings.vW_GS_sortValue}/{globalSettings.vW_GS_sortType}/{globalSettings.vW_GS_useGlobal}/{globalSettings.vW_GS_useLocal}){Environment.NewLine}";


            string kws = $"(Keywords:{Tools.OnOneRow(globalSettings.Keywords)}){Environment.NewLine}";

            string midiDriver = "(MidiDriver:" + System.Enum.GetName(typeof(Midi.Transport.eMidiTransport), globalSettings.MidiTransport) + ")" + Environment.NewLine;
            string probePort = "(ProbePort:" + globalSettings.SelectedProbePort + ")" + Environment.NewLine;

            string logString = $"{Environment.NewLine}{inOutSettings}{noInOutSettings}{pcInOutSettings}{mscInOutSettings}{sysexInOutSettings}{scriptMidiSettings}{mcuSettings}{mcusSettings}{layout}{switchTime}{articulationFile}{news}{dialSettings}{backgroundScripts}{internalPorts}";
                              logString += $"{keepSSOpen}{globalPorts}{dialFrameCol}{dialftCommandType}{dialftFaderType}{dialVpotType}{showOnlyUsedPorts}{keepSSOpenScript}{LogID}{variableWindow}{variableWindowGS}{kws}{midiDriver}{probePort}";
            return logString;
        }

        public static void NotifyAll()
        {
            GlobalSettingsChangedEvent?.Invoke(false);
        }

        private static void EnsureMidiTransport()
        {
            try
            {
                // Always keep macOS on WinMM regardless of stored setting.
                if (System.OperatingSystem.IsMacOS())
                {
                    MidiController.Instance.EnsureMidiTransport(
                        Midi.Transport.eMidiTransport.WinMM);
                    return;
                }

                MidiController.Instance.EnsureMidiTransport(globalSettings.MidiTransport);
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.WARN,
                        $"GlobalSettings:ApplyLegacyMidiIfChanged [Exception:{ex}]");
            }
        }

        internal static Task SaveGlobalSettings(ISDConnection connection)
        {
            EnsureMidiTransport();
            LogSettings("SaveGlobalSettings");
            // Unlike the no-callback variant, this one lets the host echo the settings back into
            // ReceivedGlobalSettings.
            return connection.SetGlobalSettingsAsync(JObject.FromObject(globalSettings), true);
        }

        internal static Task SaveGlobalSettingsNoCallback(ISDConnection connection)
        {
            LogSettings("SaveGlobalSettingsNC");

            // Received settings are ignored until the host has acknowledged this save, so that the
            // echo does not overwrite the values in memory. The call blocks the caller.
            IgnoreReceivedSettings = true;
            var task = connection.SetGlobalSettingsAsync(JObject.FromObject(globalSettings), false);
            WriteGlobalSettingsFile();
            task.Wait();

            IgnoreReceivedSettings = false;
            return task;
        }

        internal bool SetMCUPorts(int deviceNr, string inPort, string outPort, bool notify = true)
        {
            if (MyLogger.ShouldILogLevel2)
                MyLogger.Log(TracingLevel.INFO, $"GlobalSettings:SetMCUPorts [midiin:'{inPort}', midiout:'{outPort}', devicenr:'{deviceNr}']");

            // A null in-port means "no update" and is rejected. A null out-port is accepted as it
            // is.
            if (inPort == null)
                return false;

            if (selectedMCUMidiPorts == null)
                selectedMCUMidiPorts = new List<GlobalMCUItem>();

            // Device 1 also drives the single-MCU fields of the shared instance, even when this
            // method is called on another instance.
            if (deviceNr == 1)
            {
                globalSettings.selectedMCUMidiInPort = inPort;
                globalSettings.selectedMCUMidiOutPort = outPort;
            }

            lock (MCULock)
            {
                // The lookup and the update run under MCULock because DecipherJson rewrites the
                // same list under the same lock.
                var target = selectedMCUMidiPorts.Where(m => m.DeviceNr == deviceNr).FirstOrDefault();

                if (target == null)
                {
                    target = new GlobalMCUItem();
                    target.DeviceNr = deviceNr;
                    target.InPort = inPort;
                    target.OutPort = outPort;
                    target.IsInitialized = true;
                    selectedMCUMidiPorts.Add(target);

                    if (notify)
                    {
                        UpdateMCUDeviceController();
                        NotifyAll();
                    }

                    return true;
                }
                else
                {
                    if (target.InPort != inPort || target.OutPort != outPort)
                    {
                        target.InPort = inPort;
                        target.OutPort = outPort;
                        target.IsInitialized = true;

                        if (notify)
                        {
                            UpdateMCUDeviceController();
                            NotifyAll();
                        }

                        return true;
                    }

                }
            }
            return false;
        }
        internal GlobalMCUItem GetMCUPorts(int deviceNr)
        {
            lock (MCULock)
            {
                if (selectedMCUMidiPorts == null)
                    selectedMCUMidiPorts = new List<GlobalMCUItem>();

                // An unknown device is created but not initialized, so DeviceNr stays unique
                // within the list.
                var target = selectedMCUMidiPorts.Where(m => m.DeviceNr == deviceNr).FirstOrDefault();

                if (target == null)
                {
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(TracingLevel.INFO, $"GlobalSettings:GetMCUPorts [devicenr:'{deviceNr}' is created]");

                    target = new GlobalMCUItem();
                    target.DeviceNr = deviceNr;
                    target.IsInitialized = false;
                    selectedMCUMidiPorts.Add(target);
                }

                return target;
            }
        }

        private static void InitializeGlobalMidiPorts()
        {
            globalSettings.globalPorts = new List<DisplayMidiItem>();
            for (int i = 1; i <= MaxNumberOfGlobalPorts; i++)
            {
                // Each default port has the internal name "GlobalPort_n" and the display name
                // "GPn: Not used". For example, n = 3 gives "GlobalPort_3" and "GP3: Not used".
                DisplayMidiItem item = new DisplayMidiItem($"{GlobalPortInternalPrefix}{i}", $"{GlobalPortNamePrefix}{i}: {UnusedGlobalPort}", "", "");
                item.GlobalName = UnusedGlobalPort;

                globalSettings.globalPorts.Add(item);
            }

            globalSettings.showGlobalPortsAtTop = false;
            globalSettings.showOnlyUsedPorts = false;
            globalSettings.showOnlyGlobalPorts = false;

        }

        internal static bool AreGlobalPortsUsed()
        {
            try
            {
                if (globalSettings.globalPorts == null)
                    return false;

                // This assumes numberOfGlobalPorts is no larger than the list. An out-of-range
                // index throws and is caught, and the result is then false.
                for (int n = 0; n < globalSettings.numberOfGlobalPorts; n++)
                {
                    if (globalSettings.globalPorts[n].GlobalName != UnusedGlobalPort)
                        return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }


        internal List<DisplayMidiItem> GetGlobalPorts(bool onlyUsedPorts = true)
        {
            var result = new List<DisplayMidiItem>();

            foreach (DisplayMidiItem bestOne in globalSettings?.globalPorts ?? new List<DisplayMidiItem>())
            {
                int idx = 0;
                try
                {
                    if (!string.IsNullOrWhiteSpace(bestOne?.InternalName) &&
                        bestOne.InternalName.StartsWith(GlobalPortInternalPrefix, StringComparison.Ordinal))
                    {
                        // An internal name that does not parse leaves idx at 0, and that port is
                        // always kept.
                        int.TryParse(
                            bestOne.InternalName.Substring(GlobalPortInternalPrefix.Length),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out idx);
                    }
                }
                catch
                {
                    idx = 0;
                }

                // Ports numbered above numberOfGlobalPorts are hidden. For example, with 10 ports,
                // "GlobalPort_12" is skipped.
                if (idx > 0 && idx > globalSettings.numberOfGlobalPorts)
                    continue;

                if (!onlyUsedPorts || bestOne.GlobalName != UnusedGlobalPort)
                    result.Add(bestOne);
            }

            return result;
        }

        internal void SaveGlobalPort(string name, int idx)
        {
            string internalName = $"{GlobalPortInternalPrefix}{idx}";
            DisplayMidiItem bestOne = globalSettings.globalPorts.FirstOrDefault(x => x.InternalName == internalName);
            if (bestOne == null)
            {
                bestOne = new DisplayMidiItem(internalName, $"{GlobalPortNamePrefix}{idx}: {name}", "", "");

                globalSettings.globalPorts.Add(bestOne);

                bestOne.GlobalName = name;
                // No event is raised here. Instead, the next received settings payload will notify
                // listeners even if nothing else changed.
                triggerEventAtNextReceive = true;
            }
            else
            {
                triggerEventAtNextReceive = bestOne.Name != $"{GlobalPortNamePrefix}{idx}: {name}";

                bestOne.Name = $"{GlobalPortNamePrefix}{idx}: {name}";
                bestOne.GlobalName = name;
            }
        }

        private void UpdateMCUDeviceController()
        {
            foreach (var mcu in selectedMCUMidiPorts)
            {
                // The extender flag stored on each MCU item is used.
                MCUDeviceController.Instance.AttachToMCUPorts(mcu.DeviceNr, mcu.InPort, mcu.OutPort, mcu.IsExtender);
            }
        }


        /// <summary>
        /// This is used on Windows. On other systems it is only used by
        /// RemoveOldGlobalSettingsFile.
        /// </summary>
        private static string GlobalSettingsFilePath_Win => Path.Combine(Tools.TorreNiaPath, "StreamDeckMidiGlobalSettings.json");

        /// <summary>
        /// On macOS this resolves under the user profile's Library folder.
        /// </summary>
        private static string GlobalSettingsFilePath_Mac => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), // macOS → /Users/<user> (Win returns "")
            "Library",
            "Application Support",
            "se.torrenia.midi.sdPlugin",
            "StreamDeckMidiGlobalSettings.json"
        );

        /// <summary>
        /// Manually writes the global settings file (necessary since the plugin is restarted on installation).
        /// </summary>
        private static void WriteGlobalSettingsFile()
        {
            try
            {
                string filepath = GlobalSettingsFilePath_Win;

                if (Tools.IsWindows)
                {
                    if (!Directory.Exists(Tools.TorreNiaPath))
                    {
                        Directory.CreateDirectory(Tools.TorreNiaPath);
                        if (MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.INFO, $"GlobalSettings:WriteGlobalSettingsFile ['Trevliga Spel' folder created]");
                    }
                }
                else
                {
                    if (!Directory.Exists(Path.GetDirectoryName(GlobalSettingsFilePath_Mac)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(GlobalSettingsFilePath_Mac));
                        if (MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.INFO, $"GlobalSettings:WriteGlobalSettingsFile ['se.torrenia.midi.sdPlugin' folder created]");
                    }
                    filepath = GlobalSettingsFilePath_Mac;
                }

                // The comment is set only while the file is written and then cleared, so it never
                // reaches the host. If serialization throws, the comment stays set.
                globalSettings.Comment = $"This file stores global data for the Stream Deck Midi plugin and is for the plugin's internal use only. Do not delete, move or edit this file in any way. Doing so will have a (probably bad) impact on your Midi plugin.";

                using (StreamWriter sw = File.CreateText(filepath))
                {
                    JsonSerializer serializer = new JsonSerializer();
                    serializer.Serialize(sw, globalSettings);
                }

                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.INFO, "GlobalSettings:WriteGlobalSettingsFile [file updated]");

                globalSettings.Comment = string.Empty;
            }
            catch (Exception ex)
            {
                // Failures are logged when logging is enabled, and otherwise at most once per day.
                if (MyLogger.ShouldILog || GlobalSettingsFileFailTime.Date < DateTime.Today)
                {
                    MyLogger.Log(TracingLevel.WARN, $"GlobalSettings:WriteGlobalSettingsFile [Exception:{ex}]");
                    GlobalSettingsFileFailTime = DateTime.Now;
                }
            }
        }

        private static DateTime GlobalSettingsFileFailTime = DateTime.MinValue;

        private static void RemoveOldGlobalSettingsFile()
        {
            // On Windows this path is the live backup file, so it must never be deleted there.
            if (Tools.IsWindows)
                return;

            try
            {
                if (Directory.Exists(Tools.TorreNiaPath))
                {
                    if (File.Exists(GlobalSettingsFilePath_Win))
                    {
                        File.Delete(GlobalSettingsFilePath_Win);
                        if (MyLogger.ShouldILogLevel2)
                            MyLogger.Log(TracingLevel.INFO, $"GlobalSettings:RemoveOldGlobalSettingsFile [backup file removed from the 'Trevliga Spel' folder]");
                    }
                }
            }
            catch
            {
                // no op
            }
        }
        /// <summary>
        /// This is normally read after DidReceiveGlobalSettings but in case that is not called when installing the plugin, we do it explicitly.
        /// </summary>
        private static bool ReadGlobalSettingsFile(out bool isFoundAndVerified)
        {
            isFoundAndVerified = false;
            bool settingsChanged = false;
            try
            {
                string filepath = Tools.IsWindows ? GlobalSettingsFilePath_Win : GlobalSettingsFilePath_Mac;

                if (!File.Exists(filepath))
                {
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.WARN, "GlobalSettings:ReadGlobalSettingsFile [file not found]");
                    GetDefaultValues();
                    return true;
                }

                using (StreamReader file = File.OpenText(filepath))
                {
                    JToken content = JToken.Parse(file.ReadToEnd());
                    // A file that is not a JSON object, or whose only property is "Comment", is
                    // treated like a missing file.
                    if (!(content is JObject settingsObject) || !HasPersistedGlobalSettings(settingsObject))
                    {
                        if (MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.WARN, "GlobalSettings:ReadGlobalSettingsFile [file has no persisted settings]");

                        GetDefaultValues();
                        return true;
                    }

                    List<JToken> x = settingsObject.Children().ToList();
                    settingsChanged = DecipherJson(x);

                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(TracingLevel.INFO, "GlobalSettings:ReadGlobalSettingsFile [file read]");

                    isFoundAndVerified = true;
                    return settingsChanged;
                }
            }
            catch (Exception ex)
            {
                MyLogger.Log(TracingLevel.FATAL, $"GlobalSettings:ReadGlobalSettingsFile [Exception:'{ex}']");
            }
            // Reached only after an exception. All values are reset to defaults, overwriting
            // anything decoded earlier in this method.
            GetDefaultValues();
            return true;
        }

        private static bool DecipherJson(List<JToken> x)
        {
            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.INFO, $"GlobalSettings:DecipherJson [Global settings item count={x.Count}]");
            bool settingsChanged = false;
            bool numberOfGlobalPortsChecked = false;
            bool newMidiTransportDecoded = false;

            foreach (var item in x)
            {
                try
                {
                    // An item that is not a property, or a value that cannot be converted, is
                    // skipped silently by the catch below, and decoding continues.
                    var property = (JProperty)item;
                    string name = property.Name;
                    string value = string.Empty;
                    JArray jarray = null;

                    // Note! Do not use Set..() in any of these logic handling branches!
                    // Since ReceivedGlobalSettings is not called in a predictable ordering we cannot control this.
                    // Use only Get..()

                    if (property.Value.Type == JTokenType.Array)
                    {
                        jarray = (JArray)property.Value;
                    }
                    else
                    {
                        value = property.Value.ToObject<string>();
                    }

                    switch (name)
                    {
                        case "selectedMidiOutPort":
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                if (globalSettings.selectedMidiOutPort != value)
                                {
                                    globalSettings.selectedMidiOutPort = value;
                                    settingsChanged = true;
                                }
                                // Empty per-feature ports inherit the general port. For example, a
                                // blank MSC out-port takes the value of selectedMidiOutPort.
                                if (string.IsNullOrWhiteSpace(globalSettings.selectedMSCMidiOutPort))
                                {
                                    globalSettings.selectedMSCMidiOutPort = value;
                                    settingsChanged = true;
                                }
                                if (string.IsNullOrWhiteSpace(globalSettings.selectedNOMidiOutPort))
                                {
                                    globalSettings.selectedNOMidiOutPort = value;
                                    settingsChanged = true;
                                }
                                if (string.IsNullOrWhiteSpace(globalSettings.selectedPCMidiOutPort))
                                {
                                    globalSettings.selectedPCMidiOutPort = value;
                                    settingsChanged = true;
                                }
                                if (string.IsNullOrWhiteSpace(globalSettings.selectedSysexMidiOutPort))
                                {
                                    globalSettings.selectedSysexMidiOutPort = value;
                                    settingsChanged = true;
                                }
                            }
                            break;
                        case "selectedMidiInPort":
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                if (globalSettings.selectedMidiInPort != value)
                                {
                                    globalSettings.selectedMidiInPort = value;
                                    settingsChanged = true;
                                }

                                if (string.IsNullOrWhiteSpace(globalSettings.selectedNOMidiInPort))
                                {
                                    globalSettings.selectedNOMidiInPort = value;
                                    settingsChanged = true;
                                }
                                if (string.IsNullOrWhiteSpace(globalSettings.selectedPCMidiInPort))
                                {
                                    globalSettings.selectedPCMidiInPort = value;
                                    settingsChanged = true;
                                }
                            }
                            break;
                        case "selectedMidiChannel":
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                settingsChanged |= Tools.HandleSetting(nameof(GlobalSettings), globalSettings, name, value, out _, false);

                                if (string.IsNullOrWhiteSpace(globalSettings.selectedMSCMidiChannel))
                                {
                                    globalSettings.selectedMSCMidiChannel = value;
                                    settingsChanged = true;
                                }
                                if (string.IsNullOrWhiteSpace(globalSettings.selectedNOMidiChannel))
                                {
                                    globalSettings.selectedNOMidiChannel = value;
                                    settingsChanged = true;
                                }
                                if (string.IsNullOrWhiteSpace(globalSettings.selectedPCMidiChannel))
                                {
                                    globalSettings.selectedPCMidiChannel = value;
                                    settingsChanged = true;
                                }
                            }
                            break;
                        case "selectedMCUMidiPorts":
                            if (jarray != null)
                            {
                                lock (MCULock)
                                {
                                    // Deserialize a temporary list 
                                    var tmp = new List<GlobalMCUItem>();
                                    var deserializedList = jarray.Children().ToList();
                                    foreach (var item2 in deserializedList)
                                    {
                                        var seriObj = item2.ToObject<GlobalMCUItem>();
                                        tmp.Add(seriObj);
                                    }

                                    // For saved items set the data from the json list
                                    foreach (GlobalMCUItem itemFromJson in tmp)
                                    {
                                        // Saved MCU items without an in-port are ignored. Only
                                        // devices that are already in the list are updated; new
                                        // DeviceNr values are never added here.
                                        if (itemFromJson.InPort == null)
                                            continue;

                                        var target = globalSettings.selectedMCUMidiPorts.Where(g => g.DeviceNr == itemFromJson.DeviceNr).FirstOrDefault();
                                        if (target != null)
                                        {
                                            if (target.InPort != itemFromJson.InPort)
                                            {
                                                target.InPort = itemFromJson.InPort;
                                                settingsChanged = true;
                                            }
                                            if (target.OutPort != itemFromJson.OutPort)
                                            {
                                                target.OutPort = itemFromJson.OutPort;
                                                settingsChanged = true;
                                            }
                                            if (target.IsExtender != itemFromJson.IsExtender)
                                            {
                                                target.IsExtender = itemFromJson.IsExtender;
                                                settingsChanged = true;
                                            }
                                            target.IsInitialized = true;
                                        }
                                    }

                                    // Make sure all others are set to where they are supposed to end up
                                    for (int idx = 1; idx < 9; idx++)
                                    {
                                        var target = globalSettings.selectedMCUMidiPorts.Where(g => g.DeviceNr == idx).FirstOrDefault();
                                        if (target != null)
                                        {
                                            if (target.InPort == null)
                                            {
                                                target.InPort = NoMidiInput;
                                                settingsChanged = true;
                                            }
                                            if (target.OutPort == null)
                                            {
                                                target.OutPort = NoMidiOutput;
                                                settingsChanged = true;
                                            }
                                            target.IsInitialized = true;
                                        }
                                    }
                                    globalSettings.UpdateMCUDeviceController();
                                }


                            }
                            break;
                        case "numberOfGlobalPorts":
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                numberOfGlobalPortsChecked = true;
                                // The value is clamped to 1 to MaxNumberOfGlobalPorts. For
                                // example, 0 becomes 1 and 50 becomes 30, though any value below 5
                                // is then reset to 10 after the loop.
                                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tmp))
                                {
                                    tmp = Math.Max(1, Math.Min(MaxNumberOfGlobalPorts, tmp));
                                    if (globalSettings.numberOfGlobalPorts != tmp)
                                    {
                                        globalSettings.numberOfGlobalPorts = tmp;
                                        settingsChanged = true;
                                    }
                                }
                            }
                            break;
                        case "globalPorts":
                            if (jarray != null)
                            {
                                var tmp = new List<DisplayMidiItem>();
                                var deserializedList = jarray.Children().ToList();
                                foreach (var item2 in deserializedList)
                                {
                                    var seriObj = item2.ToObject<DisplayMidiItem>();
                                    tmp.Add(seriObj);
                                }

                                foreach (DisplayMidiItem itemFromJson in tmp)
                                {
                                    if (itemFromJson.InternalName == null)
                                        continue;

                                    var target = globalSettings.globalPorts.Where(g => g.InternalName == itemFromJson.InternalName).FirstOrDefault();
                                    if (target != null)
                                    {
                                        if (target.Name != itemFromJson.Name)
                                        {
                                            target.Name = itemFromJson.Name;
                                            settingsChanged = true;
                                        }
                                        if (target.GlobalName != itemFromJson.GlobalName)
                                        {
                                            target.GlobalName = itemFromJson.GlobalName;
                                            settingsChanged = true;
                                        }
                                        // Old names that start with "Global Port " are shortened
                                        // to the "GP" prefix. For example, "Global Port 3: X"
                                        // becomes "GP3: X".
                                        if (target.Name.StartsWith("Global Port "))
                                        {
                                            target.Name = target.Name.Replace("Global Port ", GlobalPortNamePrefix);
                                            settingsChanged = true;
                                        }
                                    }
                                }
                            }
                            break;
                        case "backgroundScripts":
                            if (jarray != null)
                            {
                                var tmp = new List<GlobalScriptItem>();
                                var deserializedList = jarray.Children().ToList();
                                foreach (var item2 in deserializedList)
                                {
                                    var seriObj = item2.ToObject<GlobalScriptItem>();
                                    tmp.Add(seriObj);
                                }

                                // Entries with an empty in-port are skipped but keep their index.
                                // Items beyond the default eight are appended.
                                for (int n = 0; n < tmp.Count; n++)
                                {
                                    if (string.IsNullOrWhiteSpace(tmp[n].InPort))
                                        continue;

                                    if (n < globalSettings.backgroundScripts.Count)
                                    {
                                        settingsChanged |= globalSettings.backgroundScripts[n].IsActive != tmp[n].IsActive;
                                        settingsChanged |= globalSettings.backgroundScripts[n].ScriptPath != tmp[n].ScriptPath;
                                        settingsChanged |= globalSettings.backgroundScripts[n].InPort != tmp[n].InPort;
                                        settingsChanged |= globalSettings.backgroundScripts[n].OutPort != tmp[n].OutPort;
                                        globalSettings.backgroundScripts[n].IsActive = tmp[n].IsActive;
                                        globalSettings.backgroundScripts[n].ScriptPath = tmp[n].ScriptPath;
                                        globalSettings.backgroundScripts[n].InPort = tmp[n].InPort;
                                        globalSettings.backgroundScripts[n].OutPort = tmp[n].OutPort;
                                    }
                                    else
                                    {
                                        settingsChanged = true;
                                        globalSettings.backgroundScripts.Add(tmp[n]);
                                    }
                                }
                            }
                            break;
                        case "numberOfInternalPorts":
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                // This flag records that numberOfInternalPorts was present. If it
                                // is missing, the count is reset to its default after the loop.
                                newMidiTransportDecoded = true;
                                if (int.TryParse(value, out int convertedValue))
                                {
                                    if (globalSettings.numberOfInternalPorts != convertedValue)
                                    {
                                        globalSettings.numberOfInternalPorts = convertedValue;
                                        settingsChanged = true;
                                    }
                                }
                            }
                            break;
                        case "MidiTransport":
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                var midiTransport = globalSettings.MidiTransport;

                                // Parse numerically
                                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int numericTransport) &&
                                    Enum.IsDefined(typeof(eMidiTransport), numericTransport))
                                {
                                    midiTransport = (eMidiTransport)numericTransport;
                                }
                                else
                                {
                                    // Parse textual value (fallback)
                                    if (Enum.TryParse<eMidiTransport>(value, true, out eMidiTransport parsedTransport))
                                    {
                                        midiTransport = parsedTransport;
                                    }
                                }

                                // If still invalid, choose the default
                                if (midiTransport == eMidiTransport.None)
                                {
                                    midiTransport = Tools.IsWindows
                                        ? eMidiTransport.WinMM
                                        : eMidiTransport.WinMM;
                                }

                                if (globalSettings.MidiTransport != midiTransport)
                                {
                                    globalSettings.MidiTransport = midiTransport;
                                    settingsChanged = true;
                                }
                            }
                            break;
                        case "UserSettings_Migrated":
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                if (bool.TryParse(value, out bool convertedValue))
                                {
                                    if (globalSettings.UserSettings_Migrated != convertedValue)
                                    {
                                        // Migration may only move from false to true. A stored
                                        // false never undoes a completed migration.
                                        if (convertedValue)
                                        {
                                            globalSettings.UserSettings_Migrated = convertedValue;
                                            settingsChanged = true;
                                        }
                                    }
                                }
                            }
                            break;
                        case "Keywords":
                            settingsChanged |= Tools.HandleSetting(nameof(GlobalSettings), globalSettings, name, value, out _, true);
                            break;
                        case "newsDisplayedForVersion":
                        case "middleC":
                        case "articulationFileFullPath":
                            // Changes to these three values are deliberately not counted, so they
                            // never raise the change event.
                            Tools.HandleSetting(nameof(GlobalSettings), globalSettings, name, value, out _, true);
                            break;
                        case "Comment":
                            // Nothing to do for the comment
                            break;
                        case "SelectedProbePort":
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                if (globalSettings.SelectedProbePort != value)
                                {
                                    globalSettings.SelectedProbePort = value;
                                    MidiController.Instance.loopbackProbePort = value;
                                    settingsChanged = true;
                                }
                            }
                            break;
                        default:
                            settingsChanged |= Tools.HandleSetting(nameof(GlobalSettings), globalSettings, name, value, out _, false);
                            break;
                    }
                }
                catch
                {
                    // No op
                }
            }

            // Any payload that lacks numberOfInternalPorts sets it back to the default and reports
            // a change.
            if (!newMidiTransportDecoded || (globalSettings.numberOfInternalPorts == null))
            {
                globalSettings.numberOfInternalPorts = numberOfInternalPortsDefault;
                settingsChanged = true;
            }

            // A missing count, or one below 5, becomes 10.
            if (!numberOfGlobalPortsChecked || globalSettings.numberOfGlobalPorts < 5)
            {
                globalSettings.numberOfGlobalPorts = 10; // Arbitrarily chosen as default
                settingsChanged = true;
            }

            // Keywords are decoded and the transport applied after every decode, even when nothing
            // changed.
            DecipherAdvancedKeyWords();

            return settingsChanged;
        }
    }
}
