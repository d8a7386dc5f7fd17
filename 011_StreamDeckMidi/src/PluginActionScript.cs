/*
 * Runs a MIDI script behind one Stream Deck key. The constructor builds a script engine from the
 * key's stored settings. Key presses, deep links and device events go to that engine, and its
 * image, title and state events come back as throttled key updates. Settings move both ways with
 * the property inspector: ReceivedSettings applies edits, SaveSettings stores them and SendToPI
 * pushes them back, and port and variable-window choices are mirrored into shared global settings.
 * Inline script edits are debounced on a worker thread for three seconds before the engine gets
 * the new source; file, predefined-script and port changes apply at once. Dispose unhooks events
 * before releasing the throttlers and the engine.
 */
using BarRaider.SdTools;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Wrappers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Throttle = Throttler.Throttle;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Binds this class to the script action's identifier, so the SdTools runtime creates one
    /// instance per placed key.
    /// </summary>
    [PluginActionIdAttribute("se.torrenia.midi.script")]
    public class PluginActionScript : KeypadBase
    {
        /// <summary>
        /// Per-key settings that are serialized under short JSON names. They also carry
        /// display-only data for the property inspector, such as port lists, the predefined script
        /// list and HTML snippets. SaveDynamicData blanks that data before storing and
        /// RestoreDynamicData puts it back afterwards.
        /// </summary>
        private class PluginSettings : ILogSettings
        {
            /// <summary>
            /// Used only when a key arrives with no stored settings. Its option defaults match what
            /// MigrateSettings enforces as fallbacks for older keys: local and referenced-global
            /// variables shown, sorted by name, with the type column and global variable-window
            /// options.
            /// </summary>
            public static PluginSettings CreateDefaultSettings()
            {
                if(StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "Script:PluginSettings");

                PluginSettings instance = new PluginSettings
                {
                    selectedMidiInPort = "Daw2StreamDeck",
                    selectedMidiOutPort = "StreamDeck2Daw",

                    showVariableWindow_Local = true,
                    showVariableWindow_RefGlobal = true,
                    showVariableWindow_NonrefGlobal = false,

                    sortName = true,
                    showVariableType = true,
                    useGlobalVariableWindowSettings = true,
                };
                return instance;
            }

            /// <summary>
            /// Set by ShowHideSection from the update check. It is cleared together with
            /// versionMessage when the inspector sends "ok".
            /// </summary>
            [JsonProperty(PropertyName = "i9")]
            public bool ShowNewVersionMessage { get; set; }

            [JsonProperty(PropertyName = "i9h")]
            public string versionMessage { get; set; }

            /// <summary>
            /// Inline source handed to the engine whenever loadScriptFromFile is false. Picking a
            /// predefined script replaces it wholesale.
            /// </summary>
            [JsonProperty(PropertyName = "xt")]
            public string scriptText { get; set; }
            /// <summary>
            /// Filled by PrepareMidiOutPort only for display in the inspector. It is replaced by an
            /// empty list in the stored copy.
            /// </summary>
            [JsonProperty(PropertyName = "mo")]
            public List<DisplayMidiItem> MidiOutPort { get; set; }

            /// <summary>
            /// Resolved through Tools.GetPort into MidiOut each time that property is read. Values
            /// with the "GlobalPort_" prefix are checked again whenever global settings change.
            /// </summary>
            [JsonProperty(PropertyName = "smo")]
            public string selectedMidiOutPort { get; set; }
            [JsonProperty(PropertyName = "mi")]
            public List<DisplayMidiItem> MidiInPort { get; set; }
            [JsonProperty(PropertyName = "smi")]
            public string selectedMidiInPort { get; set; }
            /// <summary>
            /// Reflects the logger's current state. PrepareLoggingCheckbox overwrites it before
            /// each inspector refresh, so a stored value does not persist on its own.
            /// </summary>
            [JsonProperty(PropertyName = "el")]
            public bool enableLogging { get; set; }
            /// <summary>
            /// Always overwritten with the running version in the constructor and in PrepareThings.
            /// </summary>
            [JsonProperty(PropertyName = "pv")]
            public string pluginVersion { get; set; }

            /// <summary>
            /// Chooses which source the engine loads, scriptFileFullPath or scriptText. It also
            /// drives which sections PrepareVisibleSections shows.
            /// </summary>
            [JsonProperty(PropertyName = "lf")]
            public bool loadScriptFromFile { get; set; }

            /// <summary>
            /// Derived flags: showScript and showPredefinedScripts are always the inverse of
            /// showScriptFile.
            /// </summary>
            [JsonProperty(PropertyName = "ss")]
            public bool showScript { get; set; }
            [JsonProperty(PropertyName = "shf")]
            public bool showScriptFile { get; set; }

            /// <summary>
            /// ReceivedSettings decodes the value arriving under this key into scriptFileFullPath
            /// rather than into this property.
            /// </summary>
            [JsonProperty(PropertyName = "sf")]
            public string scriptFile { get; set; }
            /// <summary>
            /// HTML snippet built by PrepareScriptFile for display. It is emptied in the stored
            /// copy.
            /// </summary>
            [JsonProperty(PropertyName = "sff")]
            public string scriptFileFilename { get; set; }
            /// <summary>
            /// Path given to the engine. IntializeFilePaths rewrites it through
            /// Tools.ReplaceKnownPaths and saves if the result differs.
            /// </summary>
            [JsonProperty(PropertyName = "a1")]
            public string scriptFileFullPath { get; set; }
            /// <summary>
            /// Filled from the engine's message event for display. Like the other dynamic fields,
            /// it is blanked in the stored copy.
            /// </summary>
            [JsonProperty(PropertyName = "sm")]
            public string scriptMessage { get; set; }
            [JsonProperty(PropertyName = "ssm")]
            public bool showScriptMessage { get; set; }

            /// <summary>
            /// Select entry first, then each category wrapped in start and end marker items, as
            /// built by PreparePredefinedScripts.
            /// </summary>
            [JsonProperty(PropertyName = "pds")]
            public List<DisplayMidiItem> predefinedScripts { get; set; }

            /// <summary>
            /// Reset to "Select" on every prepare. Choosing a script therefore always arrives as a
            /// value other than the placeholder.
            /// </summary>
            [JsonProperty(PropertyName = "spds")]
            public string selectedPredefinedScript { get; set; }

            [JsonProperty(PropertyName = "sds")]
            public bool showPredefinedScripts { get; set; }

            // Variables Window
            [JsonProperty(PropertyName = "x98")]
            public bool showVariableWindow_Local { get; set; }
            /// <summary>
            /// The three visibility options and the sort options are mirrored into GlobalSettings
            /// vW_* fields while useGlobalVariableWindowSettings is on.
            /// </summary>
            [JsonProperty(PropertyName = "x97")]
            public bool showVariableWindow_RefGlobal { get; set; }
            [JsonProperty(PropertyName = "x96")]
            public bool showVariableWindow_NonrefGlobal { get; set; }

            [JsonProperty(PropertyName = "x95")]
            public bool showVariableType { get; set; }

            [JsonProperty(PropertyName = "x94")]
            public bool sortName { get; set; }
            /// <summary>
            /// Kept mutually exclusive with sortName by the c4 and c5 checkbox codes.
            /// </summary>
            [JsonProperty(PropertyName = "x93")]
            public bool sortValue { get; set; }
            [JsonProperty(PropertyName = "x92")]
            public bool sortType { get; set; }

            /// <summary>
            /// This pair is switched together by codes c7 and c8. MigrateSettings turns global on
            /// if a stored key has both off.
            /// </summary>
            [JsonProperty(PropertyName = "x91")]
            public bool useGlobalVariableWindowSettings { get; set; }
            [JsonProperty(PropertyName = "x90")]
            public bool useLocalVariableWindowSettings { get; set; }

            /// <summary>
            /// Replaced by PrepareLoggingCheckbox with the global log id wrapped in a highlight
            /// span.
            /// </summary>
            [JsonProperty(PropertyName = "id")]
            public string LogID { get; set; }
        }
        #region Private Members
        /// <summary>
        /// The single settings instance. It is read and changed from Stream Deck event callbacks,
        /// the debounce thread and engine event handlers.
        /// </summary>
        private PluginSettings settings;
        private string CurrentVersion;
        /// <summary>
        /// Filled by Tools.SetPosition. It tags every log line through LogSpec and is passed to the
        /// throttlers and the image cache.
        /// </summary>
        private string ButtonPosition;
        /// <summary>
        /// Key state from the creation payload. The constructor pushes it into the engine.
        /// </summary>
        private uint state = 0;
        private int Row;
        private int Column;
        private bool IsInMultiAction = false;

        /// <summary>
        /// All key visuals (image, title, state) go through these throttlers rather than directly
        /// to the connection.
        /// </summary>
        private Throttler.ImageThrottler imageThrottler = null;
        private Throttler.TitleThrottler titleThrottler = null;
        private Throttler.StateThrottler stateThrottler = null;

        /// <summary>
        /// Created once in the constructor. Later script edits swap its source through
        /// SetScriptSource instead of building a new engine.
        /// </summary>
        private StreamDeck_Midi.Script.ScriptEngine_midiScript engine = null;
        private Midi.Connection midiConnection = null;
        /// <summary>
        /// True until PrepareThings has asked the engine to parse; script edits set it again.
        /// </summary>
        private bool scriptChanged = true;
        /// <summary>
        /// True only for a key created without stored settings. It lets the first
        /// GlobalSettingsChanged call adopt the global port choices, and that call then clears it.
        /// </summary>
        private bool NewInstance = false;

        /// <summary>
        /// Started only when the script declares an init event. InitThreadToken lets Dispose stop
        /// it before the init commands run.
        /// </summary>
        private Thread InitThread = null;
        /// <summary>
        /// While true, the "propertyInspectorPresent" message is ignored. The inspector has to
        /// announce itself again after construction ends.
        /// </summary>
        private bool ConstructorRunning = false;

        private CancellationTokenSource InitThreadToken;

        private bool KeyIsPressed = false;
        private StreamDeck_Midi.Script.Script_Button PressedButton;
        private bool KeyPressedEventChain = false;

        /// <summary>
        /// Debounce thread for inline script edits. Each new edit cancels the pending token and
        /// starts a fresh thread.
        /// </summary>
        private Thread WaitThread = null;
        private CancellationTokenSource WaitForScriptChangesToStabilizeToken;

        private int CurrentButtonEventIndex = -1;
        private object keylock = new object();

        /// <summary>
        /// Serializes the debounced apply in WaitForScriptChangesToStabilize with
        /// DisposeWaitThreadToken, so a cancel-and-save never interleaves with a delayed apply.
        /// </summary>
        private object ScriptChangeLock = new object();

        private string shownImage = string.Empty;
        /// <summary>
        /// Gate for SendToPI and popups. Inspector messages and ReceivedSettings set it true, and
        /// the disappear event sets it false.
        /// </summary>
        private bool IsVisibleInPropertyInspector = false;

        /// <summary>
        /// Suppresses the SendToPI in ScriptEngine_MessageChangedEvent while the engine parses or
        /// loads a source. Each caller clears it and sends or saves once afterwards.
        /// </summary>
        private bool dontSendToPI = false;

        #endregion
        /// <summary>
        /// Order matters here. Settings are settled and paths normalized before the engine is built
        /// from them, and engine handlers are attached only after the engine exists. Any exception
        /// is logged and swallowed, leaving the key with whatever was set up so far.
        /// ConstructorRunning is cleared afterwards in every case.
        /// </summary>
        public PluginActionScript(SDConnection connection, InitialPayload payload) : base(connection, payload)
        {
            try
            {
                ConstructorRunning = true;
                state = payload.State;
                CurrentVersion = payload.DeviceInfo.Plugin.Version;
                // Fills Row, Column, IsInMultiAction and ButtonPosition by reference from the
                // payload coordinates.
                Tools.SetPosition(payload, ref Row, ref Column, ref IsInMultiAction, ref ButtonPosition);
                StreamDeckLogger.MyLogger.LogFirstStart(payload, "Midi");

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Script:Constructor start [{connection.ContextId} {LogSpec()}]");

                Stopwatch sw = new Stopwatch();
                sw.Start();
                Throttle.ReportConstructor();
                GlobalSettings.Initialize(connection);

                // The throttlers are created before the engine, because AttachToEngineEvents
                // replays the engine's message straight away and later events draw on the key.
                imageThrottler = new Throttler.ImageThrottler(connection, ButtonPosition);
                titleThrottler = new Throttler.TitleThrottler(connection, ButtonPosition);
                stateThrottler = new Throttler.StateThrottler(connection, ButtonPosition);
                StreamDeck_Midi.Script.ScriptController.Initialize();
                VersionController.Initialize();
                // Registers this connection with the background script controller; Dispose removes
                // it again.
                StreamDeck_Midi.Script.BackgroundScriptController.AddSDConnection(connection);

                // A missing or empty settings object makes this a new key. It gets defaults, and
                // NewInstance is set so global port choices can be adopted.
                if ((payload.Settings == null) || (payload.Settings.Count == 0))
                {
                    settings = PluginSettings.CreateDefaultSettings();
                    settings.pluginVersion = CurrentVersion;
                    NewInstance = true;
                }
                else
                {
                    // Properties absent from the stored JSON come back as false or null.
                    // MigrateSettings then repairs the option combinations that this leaves
                    // invalid.
                    settings = payload.Settings.ToObject<PluginSettings>();
                    settings.pluginVersion = CurrentVersion;
                    // Only the input port gets this fallback, the same name the defaults use; a
                    // blank output port is kept as is.
                    if (String.IsNullOrWhiteSpace(settings.selectedMidiInPort))
                        settings.selectedMidiInPort = "Daw2StreamDeck";

                    MigrateSettings();

                    GlobalSettings.SetExistingButtonsPresent();
                }

                // If global settings already arrived before this key, they are applied now.
                // constructorcall keeps the call away from the engine, which does not exist yet.
                // Otherwise the subscription below applies them when they arrive.
                if (GlobalSettings.IsReceived)
                    GlobalSettingsChanged(true);

                GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;
                // Forces the first PrepareThings call to have the engine parse the script.
                scriptChanged = true;
                // Runs before the engine is built, so the engine receives the rewritten path.
                IntializeFilePaths();
                // Ports are the names MidiIn and MidiOut resolve to at this moment, and the source
                // choice, file path, text and key row and column come from the settled settings.
                // The remaining literal arguments are passed as they stand.
                engine = new StreamDeck_Midi.Script.ScriptEngine_midiScript(1, connection.ContextId, MidiIn, MidiOut, settings.loadScriptFromFile, settings.scriptFileFullPath, settings.scriptText, Row, Column, true, false, "");
                AttachToEngineEvents();
                // Gives the script the state the key was created in.
                engine?.SetButtonState(state);

                AddStreamDeckEvents();

                // Init commands are deferred to a thread so they run after a short wait rather
                // than inside the constructor.
                if (engine.InitEventPresent())
                {
                    InitThreadToken = new CancellationTokenSource();
                    InitThread = new Thread(WaitForLoadedProfile);
                    InitThread.Start(InitThreadToken.Token);
                }
                sw.Stop();

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Script:Constructor end [{connection.ContextId} {LogSpec()} Elapsed:{sw.Elapsed.TotalMilliseconds.ToString(System.Globalization.CultureInfo.CurrentCulture)} ms]");
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Script:Constructor [{base.Connection.ContextId}:Exception:{ex.ToString()}]");
            }
            ConstructorRunning = false;
        }
        /// <summary>
        /// Repairs stored settings in place. Port names carrying the "_::" token are renamed, and
        /// the variable-window options are forced into a valid combination: at least one category
        /// shown, one sort order and one settings source.
        /// </summary>
        private void MigrateSettings()
        {
            // If the port contains _:: it probably came from an exception on AddOutput function and needs a fix. (11/2024)
            if (settings.selectedMidiOutPort?.Contains("_::") ?? false)
            {
                settings.selectedMidiOutPort = settings.selectedMidiOutPort.Replace("_::", "Plugin-Internal Port ");
            }
            if (settings.selectedMidiInPort?.Contains("_::") ?? false)
            {
                settings.selectedMidiInPort = settings.selectedMidiInPort.Replace("_::", "Plugin-Internal Port ");
            }

            // Example: a stored key with all three categories off gets local and referenced-global
            // turned on while non-referenced global stays off, matching the defaults.
            if (!settings.showVariableWindow_Local && !settings.showVariableWindow_RefGlobal && !settings.showVariableWindow_NonrefGlobal)
            {
                settings.showVariableWindow_Local = true;
                settings.showVariableWindow_RefGlobal = true;
            }
            // sortType is left alone here; only the name and value pair needs one option set.
            if (!settings.sortName && !settings.sortValue)
            {
                settings.sortName = true;
            }

            if (!settings.useGlobalVariableWindowSettings && !settings.useLocalVariableWindowSettings)
            {
                settings.useGlobalVariableWindowSettings = true;
            }
        }

        /// <summary>
        /// Both the text and title events end up in SetTitle, so the key shows whichever arrived
        /// last. DetachFromEngineEvents mirrors this list, so the two lists must be changed
        /// together.
        /// </summary>
        private void AttachToEngineEvents()
        {
            if (engine != null)
            {
                engine.ScriptEngine_MessageChangedEvent += ScriptEngine_MessageChangedEvent;
                engine.ScriptEngine_ShowTextEvent += ScriptEngine_ShowTitleEvent;
                engine.ScriptEngine_ShowTitleEvent += ScriptEngine_ShowTitleEvent;
                engine.ScriptEngine_SetStateEvent += ScriptEngine_SetStateEvent;
                engine.ScriptEngine_ShowImageEvent += ScriptEngine_ShowImageEvent;
                engine.ScriptEngine_VariableChangedEvent += ScriptEngine_VariableChangedEvent;
                engine.ScriptEngine_GlobalVariableChangedEvent += ScriptEngine_GlobalVariableChangedEvent;
                // The engine parsed in its constructor, before these handlers were attached.
                ScriptEngine_MessageChangedEvent(engine.ScriptNumber, engine.ScriptMessage, engine.ShowMessage);
            }
        }
        private void DetachFromEngineEvents()
        {
            if (engine != null)
            {
                engine.ScriptEngine_MessageChangedEvent -= ScriptEngine_MessageChangedEvent;
                engine.ScriptEngine_ShowTextEvent -= ScriptEngine_ShowTitleEvent;
                engine.ScriptEngine_ShowTitleEvent -= ScriptEngine_ShowTitleEvent;
                engine.ScriptEngine_SetStateEvent -= ScriptEngine_SetStateEvent;
                engine.ScriptEngine_ShowImageEvent -= ScriptEngine_ShowImageEvent;
                engine.ScriptEngine_VariableChangedEvent -= ScriptEngine_VariableChangedEvent;
                engine.ScriptEngine_GlobalVariableChangedEvent -= ScriptEngine_GlobalVariableChangedEvent;
            }
        }

        /// <summary>
        /// Re-reads the shared options first when in global mode, then sends the whole filtered and
        /// sorted variable list for this key. The returned task is not awaited.
        /// </summary>
        internal void ScriptEngine_VariableChangedEvent(int scriptNumber, string name)
        {
            GetGlobalSettingsForVariableWindow();
            StreamDeck_Midi.Script.VariableWindowController.SendVariablesToPropertyInspector(Connection.ContextId, engine, Connection, settings.showVariableWindow_Local, settings.showVariableWindow_RefGlobal, settings.showVariableWindow_NonrefGlobal, settings.showVariableType, settings.sortName, settings.sortValue, settings.sortType, settings.useGlobalVariableWindowSettings, settings.useLocalVariableWindowSettings, "button", "");
        }
        /// <summary>
        /// Same refresh as for local variables, triggered when a global variable changes.
        /// </summary>
        private void ScriptEngine_GlobalVariableChangedEvent(int scriptNumber, string name)
        {
            GetGlobalSettingsForVariableWindow();
            StreamDeck_Midi.Script.VariableWindowController.SendVariablesToPropertyInspector(Connection.ContextId, engine, Connection, settings.showVariableWindow_Local, settings.showVariableWindow_RefGlobal, settings.showVariableWindow_NonrefGlobal, settings.showVariableType, settings.sortName, settings.sortValue, settings.sortType, settings.useGlobalVariableWindowSettings, settings.useLocalVariableWindowSettings, "button", "");
        }

        private void ScriptEngine_ShowImageEvent(string path)
        {
            SetImage(path);
        }

        /// <summary>
        /// Only the value 1 selects the second key state; 0 or any other number selects the first.
        /// </summary>
        private void ScriptEngine_SetStateEvent(uint state)
        {
            stateThrottler.SetState(state == 1, false);
        }

        /// <summary>
        /// Extra parameter is ignored; both overloads only set the title.
        /// </summary>
        private void ScriptEngine_ShowTitleEvent(string title, bool isUpper = false)
        {
            SetTitle(title);
        }
        private void ScriptEngine_ShowTitleEvent(string title) => SetTitle(title);

        /// <summary>
        /// Stores the message for display even when dontSendToPI holds back the send. The
        /// suppressing caller sends or saves the whole settings object afterwards.
        /// </summary>
        private void ScriptEngine_MessageChangedEvent(int scriptNumber, string message, bool showMessage)
        {
            settings.scriptMessage = message;
            settings.showScriptMessage = showMessage;
            if (!dontSendToPI)
                SendToPI();
        }

        /// <summary>
        /// Runs on InitThread and waits up to 200 ms, or less if cancelled, before running the
        /// engine's init commands. Example: if Dispose cancels after 50 ms, WaitAny returns early,
        /// IsCancellationRequested is true, and the init commands never run.
        /// </summary>
        private void WaitForLoadedProfile(object token)
        {
            //WaitABit
            CancellationToken cancellationToken = (CancellationToken)token;
            WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(200));
            if (cancellationToken.IsCancellationRequested)
                return;


            // At this point, the profile should be loaded and available.
            engine?.HandleInitCommands();
        }
        /// <summary>
        /// Passes the stored path through Tools.ReplaceKnownPaths. Settings are saved only when the
        /// rewritten path differs, so an unchanged path causes no write.
        /// </summary>
        private void IntializeFilePaths()
        {
            string newCurrentValue = Tools.ReplaceKnownPaths(settings.scriptFileFullPath, true);

            if (newCurrentValue != settings.scriptFileFullPath)
            {
                settings.scriptFileFullPath = newCurrentValue;
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "Script:IntializeFilePaths [" + base.Connection.ContextId + " Local paths updated, saving profile]");
                SaveSettings();
            }
        }

        /// <summary>
        /// Removing first means repeated calls never subscribe a handler twice.
        /// </summary>
        private void AddStreamDeckEvents()
        {
            RemoveStreamDeckEvents();
            Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear += StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin += streamDeckConnection_OnSendToPlugin;
            Connection.OnDeepLinkReceived += Connection_OnDeepLinkReceived;
            Connection.OnDeviceDidConnect += Connection_OnDeviceDidConnect;
            Connection.OnDeviceDidDisconnect += Connection_OnDeviceDidDisconnect;
        }
        private void RemoveStreamDeckEvents()
        {
            Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear -= StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin -= streamDeckConnection_OnSendToPlugin;
            Connection.OnDeepLinkReceived -= Connection_OnDeepLinkReceived;
            Connection.OnDeviceDidConnect -= Connection_OnDeviceDidConnect;
            Connection.OnDeviceDidDisconnect -= Connection_OnDeviceDidDisconnect;
        }

        /// <summary>
        /// Runs once from the constructor when global settings were already received, and again
        /// each time GlobalSettingsChangedEvent fires. A new key first takes over the global port
        /// choices; NewInstance is cleared at the end, so later global changes no longer override
        /// this key's own picks.
        /// </summary>
        private void GlobalSettingsChanged(bool constructorcall = false)
        {
            bool sendToPI = false;
            bool engineChangesNeeded = false;
            if (NewInstance)
            {
                if (Tools.DifferentButNotNull(settings.selectedMidiOutPort, GlobalSettings.globalSettings.selectedScriptMidiOutPort))
                {
                    sendToPI = true;
                    settings.selectedMidiOutPort = GlobalSettings.globalSettings.selectedScriptMidiOutPort;
                    if (IsVisibleInPropertyInspector)
                        PrepareMidiOutPort();
                }
                if (Tools.DifferentButNotNull(settings.selectedMidiInPort, GlobalSettings.globalSettings.selectedScriptMidiInPort))
                {
                    sendToPI = true;
                    settings.selectedMidiInPort = GlobalSettings.globalSettings.selectedScriptMidiInPort;
                    if (IsVisibleInPropertyInspector)
                        PrepareMidiInPort();
                }
            }
            // A selection with the "GlobalPort_" prefix resolves through Tools.GetPort, and that
            // result can change with global settings. When the resolved name differs from the one
            // held by midiConnection, the engine is re-pointed and the inspector refreshed.
            if ((settings.selectedMidiOutPort?.StartsWith("GlobalPort_") ?? false) && MidiOut != midiConnection?.MidiOut)
            {
                engineChangesNeeded = true;
                sendToPI = true;
            }
            if ((settings.selectedMidiInPort?.StartsWith("GlobalPort_") ?? false) && MidiIn != midiConnection?.MidiIn)
            {
                engineChangesNeeded = true;
                sendToPI = true;
            }

            // During the constructor the engine is not built yet; it is created afterwards with
            // the current MidiIn and MidiOut.
            if (engineChangesNeeded && !constructorcall)
            {
                engine?.SetMidiPorts(MidiIn, MidiOut);
            }

            if (sendToPI && IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Script:GlobalSettingsChanged [{base.Connection.ContextId} {LogSpec()} - selectedMidiOutPort({settings.selectedMidiOutPort})]");
                SendToPI();
            }

            NewInstance = false;
        }
        #region StreamDeck Events

        #region On-events from the plugin

        /// <summary>
        /// Catches events that're sent from the plugin's html code (control or settings page).
        /// </summary>
        private void streamDeckConnection_OnSendToPlugin(object sender, SDEventReceivedEventArgs<SendToPlugin> e)
        {
            // Every action instance receives this event, so messages for other keys are dropped
            // here.
            if (e.Event.Context != Connection?.ContextId)
            {
                return;
            }

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "Script:OnSendToPlugin [" + base.Connection?.ContextId);

            // The payload is read as an object whose property names are commands and whose values
            // are strings. Each property is handled in turn, so one message can carry several
            // commands.
            var itemList = ((JToken)e.Event.Payload).Children().ToList();
            foreach (var child in itemList)
            {
                JProperty item = (JProperty)child;
                string command = item.Name;
                string value = item.Value.ToObject<string>();

                if (command == "ViewLog")
                {
                    IsVisibleInPropertyInspector = true;
                    StreamDeckLogger.MyLogger.OpenLogFile();
                }
                else if (command == "ClearLog")
                {
                    IsVisibleInPropertyInspector = true;
                    StreamDeckLogger.MyLogger.ClearLogFile();
                }
                else if (command == "UploadLog")
                {
                    IsVisibleInPropertyInspector = true;
                    // Blocks this handler until the upload finishes. SendToPI and
                    // SaveGlobalSettings are handed over as callbacks for the upload code to use.
                    FileStorage.UploadLogFileAsync(base.Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait();
                }
                else if (command == "Copy")
                {
                    // Only the value "id" copies anything: the plain global log id, not the
                    // HTML-wrapped LogID shown in the inspector.
                    if (value == "id")
                    {
                        TextCopy.ClipboardService.SetText(GlobalSettings.globalSettings.LogID);
                    }
                }
                else if (command == "LogFileInformation")
                {
                    IsVisibleInPropertyInspector = true;
                    SendPopupWindowToPI("LogFileInformation.html");
                }
                else if (command == "ok")
                {
                    // Acknowledges the current version globally, then recomputes the update
                    // message so an available update can still show.
                    GlobalSettings.SetAcknowledgedVersionNumber(base.Connection);
                    settings.versionMessage = string.Empty;
                    ShowHideSection();
                    SendToPI();
                }
                else if (value == "propertyInspectorPresent")
                {
                    if (!ConstructorRunning && settings != null && GlobalSettings.IsReceived)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "Script:OnSendToPlugin [" + base.Connection?.ContextId + " propertyInspectorPresent]");

                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI(GlobalSettings.NewsToDisplay(CurrentVersion, base.Connection));

                        PrepareThings(false);
                        SaveSettings();
                    }
                }
                else if (command == "DebugWindow")
                {
                    if (value == "Yes")
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Script:VariableWindow [{base.Connection?.ContextId} {value}]");

                        // The Yes, No and Ready values open the window, close it and fill it with
                        // the current variables. Each call blocks until its task completes.
                        ShowVariablesWindow().Wait();
                    }
                    else if (value == "No")
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Script:VariableWindow [{base.Connection?.ContextId} {value}]");

                        CloseVariablesWindow().Wait();
                    }
                    else if (value == "Ready")
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Script:VariableWindow [{base.Connection?.ContextId} {value}]");
                        SendVariablesToPropertyInspector().Wait();
                    }
                    else if (value.StartsWith("checkBoxChanged"))
                    {
                        bool saveGlobals = false;

                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Script:VariableWindow [{base.Connection?.ContextId} {value}]");

                        string[] parts = value.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 3)
                        {
                            if (parts[1] == "c0")
                            {
                                settings.showVariableType = bool.Parse(parts[2]);

                                if (settings.useGlobalVariableWindowSettings)
                                {
                                    GlobalSettings.globalSettings.vW_showType = settings.showVariableType;
                                    saveGlobals = true;
                                }
                            }
                            if (parts[1] == "c1")
                            {
                                settings.showVariableWindow_Local = bool.Parse(parts[2]);

                                if (settings.useGlobalVariableWindowSettings)
                                {
                                    GlobalSettings.globalSettings.vW_Local = settings.showVariableWindow_Local;
                                    saveGlobals = true;
                                }
                            }
                            if (parts[1] == "c2")
                            {
                                settings.showVariableWindow_RefGlobal = bool.Parse(parts[2]);
                                if (settings.useGlobalVariableWindowSettings)
                                {
                                    GlobalSettings.globalSettings.vW_RefGlobal = settings.showVariableWindow_RefGlobal;
                                    saveGlobals = true;
                                }
                            }
                            if (parts[1] == "c3")
                            {
                                settings.showVariableWindow_NonrefGlobal = bool.Parse(parts[2]);
                                if (settings.useGlobalVariableWindowSettings)
                                {
                                    GlobalSettings.globalSettings.vW_NonrefGlobal = settings.showVariableWindow_NonrefGlobal;
                                    saveGlobals = true;
                                }
                            }
                            // c4 and c5 act as a radio pair for name or value sorting, so the
                            // third piece is not parsed.
                            if (parts[1] == "c4")
                            {
                                settings.sortName = true;
                                settings.sortValue = false;
                                if (settings.useGlobalVariableWindowSettings)
                                {
                                    GlobalSettings.globalSettings.vW_sortName = settings.sortName;
                                    GlobalSettings.globalSettings.vW_sortValue = settings.sortValue;
                                    saveGlobals = true;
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
                                    saveGlobals = true;
                                }
                            }
                            if (parts[1] == "c6")
                            {
                                settings.sortType = bool.Parse(parts[2]);
                                if (settings.useGlobalVariableWindowSettings)
                                {
                                    GlobalSettings.globalSettings.vW_sortType = settings.sortType;
                                    saveGlobals = true;
                                }
                            }
                            // Switching source does not write globals. When switched to global,
                            // the GetGlobalSettingsForVariableWindow call below pulls in the
                            // shared values.
                            if (parts[1] == "c7")
                            {
                                settings.useGlobalVariableWindowSettings = true;
                                settings.useLocalVariableWindowSettings = false;
                            }
                            if (parts[1] == "c8")
                            {
                                settings.useGlobalVariableWindowSettings = false;
                                settings.useLocalVariableWindowSettings = true;
                            }
                            if (saveGlobals)
                            {
                                GlobalSettings.SaveGlobalSettings(base.Connection);
                            }

                            // In global mode this reads back the values just written; in local
                            // mode it returns at once. The key's settings are then saved and the
                            // refreshed list is sent, blocking until it completes.
                            GetGlobalSettingsForVariableWindow();
                            SaveSettings();
                            StreamDeck_Midi.Script.VariableWindowController.SendVariablesToPropertyInspector(Connection.ContextId, engine, Connection, settings.showVariableWindow_Local, settings.showVariableWindow_RefGlobal, settings.showVariableWindow_NonrefGlobal, settings.showVariableType, settings.sortName, settings.sortValue, settings.sortType, settings.useGlobalVariableWindowSettings, settings.useLocalVariableWindowSettings, "button", "").Wait();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// In local mode the per-key values are kept. In global mode all seven options are
        /// overwritten from the shared settings, so every caller must run this before reading them.
        /// </summary>
        private void GetGlobalSettingsForVariableWindow()
        {
            if (!settings.useGlobalVariableWindowSettings)
                return;

            settings.showVariableType = GlobalSettings.globalSettings.vW_showType;
            settings.showVariableWindow_Local = GlobalSettings.globalSettings.vW_Local;
            settings.showVariableWindow_RefGlobal = GlobalSettings.globalSettings.vW_RefGlobal;
            settings.showVariableWindow_NonrefGlobal = GlobalSettings.globalSettings.vW_NonrefGlobal;
            settings.sortName = GlobalSettings.globalSettings.vW_sortName;
            settings.sortType = GlobalSettings.globalSettings.vW_sortType;
            settings.sortValue = GlobalSettings.globalSettings.vW_sortValue;
        }
        private async Task ShowVariablesWindow()
        {
            await StreamDeck_Midi.Script.VariableWindowController.ShowVariablesWindow(base.Connection);
        }
        private async Task CloseVariablesWindow()
        {
            await StreamDeck_Midi.Script.VariableWindowController.CloseVariablesWindow(base.Connection);
        }
        /// <summary>
        /// The same refresh the engine events trigger, but awaited so the Ready request can block
        /// until it is sent.
        /// </summary>
        private async Task SendVariablesToPropertyInspector()
        {
            GetGlobalSettingsForVariableWindow();
            await StreamDeck_Midi.Script.VariableWindowController.SendVariablesToPropertyInspector(Connection.ContextId, engine, Connection, settings.showVariableWindow_Local, settings.showVariableWindow_RefGlobal, settings.showVariableWindow_NonrefGlobal, settings.showVariableType, settings.sortName, settings.sortValue, settings.sortType, settings.useGlobalVariableWindowSettings, settings.useLocalVariableWindowSettings, "button", "");
        }
        /// <summary>
        /// The version message is kept only while an update is reported; otherwise it is emptied.
        /// </summary>
        private void ShowHideSection()
        {
            settings.ShowNewVersionMessage = GlobalSettings.CheckIfUpdatedVersionIsAvailable(CurrentVersion, out string text);
            settings.versionMessage = settings.ShowNewVersionMessage ? text : string.Empty;
        }

        #endregion

        /// <summary>
        /// Triggered when the property inspector (html) disconnects from the plugin. We add this so we can call ShowAlert() in case
        /// of an error - since those can only be executed when the html is shown.
        /// </summary>
        private void StreamDeckConnection_OnPropertyInspectorDidDisappear(object sender, SDEventReceivedEventArgs<BarRaider.SdTools.Communication.SDEvents.PropertyInspectorDidDisappearEvent> e)
        {
            // Filters out other keys' inspectors, as the send-to-plugin handler does.
            if (e.Event.Context != Connection?.ContextId)
            {
                return;
            }

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "Script:PIDidDisappear [" + base.Connection?.ContextId + "]");

            // Cleared first, so the SaveSettings below stores without also sending to the
            // now-hidden inspector.
            IsVisibleInPropertyInspector = false;
            StreamDeck_Midi.Script.VariableWindowController.SetWindowClosed(base.Connection);
            SaveSettings();
        }

        private void Connection_OnDeepLinkReceived(object sender, SDEventReceivedEventArgs<DidReceiveDeepLink> e)
        {
            // Path, query and fragment are forwarded separately; the engine decides what to do
            // with them.
            engine?.DeepLinkReceived(e.Event.Payload.Path, e.Event.Payload.Query, e.Event.Payload.Fragment);
        }
        private void Connection_OnDeviceDidDisconnect(object sender, SDEventReceivedEventArgs<DeviceDidDisconnect> e)
        {
            engine?.DeviceDidDisConnect(e.Event.Device);
        }
        private void Connection_OnDeviceDidConnect(object sender, SDEventReceivedEventArgs<DeviceDidConnect> e)
        {
            engine?.DeviceDidConnect(e.Event.DeviceInfo);
        }

        #endregion

        /// <summary>
        /// Fills all display data and lets the engine parse only when scriptChanged is set, with
        /// dontSendToPI holding back message sends during the parse. Clearing scriptChanged stops
        /// later calls from parsing again until the script is edited. The propertyInspectorPresent
        /// path passes false because its SaveSettings call sends anyway.
        /// </summary>
        private void PrepareThings(bool sendToPI = true)
        {
            settings.pluginVersion = CurrentVersion;

            PrepareDropDowns();
            PrepareVisibleSections();
            PrepareScriptFile();
            PrepareLoggingCheckbox();

            dontSendToPI = true;
            engine?.ParseScriptIfNeeded(scriptChanged);
            scriptChanged = false;
            dontSendToPI = false;

            ShowHideSection();
            if (sendToPI)
                SendToPI();
        }

        /// <summary>
        /// Rebuilds both port lists, which may change the selected ports, and sends the result.
        /// </summary>
        private void DawController_PortChangedEvent()
        {
            PrepareMidiInPort();
            PrepareMidiOutPort();
            SendToPI();
        }

        public override void KeyPressed(KeyPayload payload)
        {
            // Comparing with true treats a missing engine (null) the same as a false result, and
            // both show the alert.
            if (engine?.KeyPressed(payload.State) != true)
            {
                Connection?.ShowAlert();
            }
        }

        public override void KeyReleased(KeyPayload payload)
        {
            if (engine?.KeyReleased(payload.State) != true)
            {
                Connection?.ShowAlert();
            }
        }

        public override void OnTick() { }

        /// <summary>
        /// Each property of the inspector's settings is applied in order while flags record what
        /// kind of change happened. After the loop the ports are re-pointed once, the source is
        /// applied (debounced or at once), and global settings are saved if a port choice became
        /// the new global default.
        /// </summary>
        public override void ReceivedSettings(ReceivedSettingsPayload payload)
        {
            bool SavePayload = false;
            bool command1 = false;
            bool fileChanged = false;
            bool scriptListChanged = false;
            bool changedScript = false;

            // Settings only come from an open inspector, so the key is treated as visible.
            IsVisibleInPropertyInspector = true;

            var itemList = ((JToken)payload.Settings).Children().ToList();
            foreach (var child in itemList)
            {
                JProperty item = (JProperty)child;
                string command = item.Name;
                string value = item.Value.ToObject<string>();

                switch (command)
                {
                    case "xt":
                        // If "spds" was handled earlier in the same payload, the incoming text is
                        // ignored so it cannot overwrite the chosen predefined script.
                        if (value != settings.scriptText && !scriptListChanged)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Script:ReceivedSettings [{base.Connection.ContextId} {command} - '{settings.scriptText}' => '{value}']");

                            settings.scriptText = value;
                            scriptChanged = true;
                            command1 = true;
                        }
                        break;

                    case "smo":
                        // Blank values are ignored. A new choice also becomes the global default,
                        // which new keys adopt through GlobalSettingsChanged.
                        if (!string.IsNullOrWhiteSpace(value) && value != settings.selectedMidiOutPort)
                        {
                            settings.selectedMidiOutPort = value;
                            changedScript = true;
                            if (value != GlobalSettings.globalSettings.selectedScriptMidiOutPort)
                            {
                                GlobalSettings.globalSettings.selectedScriptMidiOutPort = value;
                                SavePayload = true;
                            }
                        }
                        break;
                    case "smi":
                        if (!string.IsNullOrWhiteSpace(value) && value != settings.selectedMidiInPort)
                        {
                            settings.selectedMidiInPort = value;
                            changedScript = true;
                            if (value != GlobalSettings.globalSettings.selectedScriptMidiInPort)
                            {
                                GlobalSettings.globalSettings.selectedScriptMidiInPort = value;
                                SavePayload = true;
                            }
                        }
                        break;


                    case "sf":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // A browser file input reports the name under a fake "C:\fakepath\"
                            // folder. The value is unescaped and that prefix dropped. Example:
                            // "C%3A%5Cfakepath%5Cx.txt" becomes "C:\fakepath\x.txt" and then
                            // "x.txt". A value without the prefix stays whole.
                            string newFile = System.Uri.UnescapeDataString(value).Replace(@"C:\fakepath\", "");
                            if (newFile != settings.scriptFileFullPath)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Script:ReceivedSettings [{base.Connection.ContextId} {command} - {settings.scriptFileFullPath} => {newFile}]");

                                settings.scriptFileFullPath = newFile;
                                PrepareScriptFile();
                                scriptChanged = true;
                            }
                        }
                        break;

                    case "lf":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // fileChanged makes the new source apply at once instead of after the
                            // text debounce.
                            bool newValue = bool.Parse(value);
                            if (newValue != settings.loadScriptFromFile)
                            {
                                settings.loadScriptFromFile = newValue;
                                PrepareVisibleSections();
                                PrepareScriptFile();
                                scriptChanged = true;
                                fileChanged = true;
                            }
                        }
                        break;


                    case "el":
                    case "enableLogging":
                        // Applied on every receive without comparing to the old value. The trigger
                        // file is created or deleted each time.
                        bool enableLogging = bool.Parse(value);
                        settings.enableLogging = enableLogging;
                        if (settings.enableLogging)
                            StreamDeckLogger.MyLogger.CreateLogTriggerFile();
                        else
                            StreamDeckLogger.MyLogger.DeleteLogTriggerFile();

                        break;

                    case "spds":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // The "Select" placeholder and unknown names leave everything as it
                            // was. A found script replaces the text and forces immediate
                            // application.
                            if (value != "Select")
                            {
                                StreamDeck_Midi.Script.Script_Item si = StreamDeck_Midi.Script.ScriptController.GetScript(value);
                                if (si != null)
                                {
                                    settings.scriptText = si.Script;
                                    scriptChanged = true;
                                    fileChanged = true;
                                    scriptListChanged = true;
                                }
                            }
                        }
                        break;
                }
            }
            if (changedScript)
                engine?.SetMidiPorts(MidiIn, MidiOut);

            // Debounces only inline text edits. The pending thread is cancelled without saving and
            // a new three-second wait starts. Example: edits at 0 s, 1 s and 2 s each cancel the
            // previous wait, so the engine gets the text at about 5 s. Every other payload, even
            // one that changed nothing, applies the source and saves straight away.
            if (command1 && !fileChanged)
            {

                DisposeWaitThreadToken(false);
                WaitForScriptChangesToStabilizeToken = new CancellationTokenSource();
                WaitThread = new Thread(WaitForScriptChangesToStabilize);
                WaitThread.Start(WaitForScriptChangesToStabilizeToken.Token);
            }
            else
            {
                dontSendToPI = true;
                engine?.SetScriptSource(settings.loadScriptFromFile, settings.scriptFileFullPath, settings.scriptText);
                dontSendToPI = false;
                SaveSettings();
            }

            if (SavePayload)
                SaveGlobalSettings();
        }

        /// <summary>
        /// Waits up to three seconds unless a newer edit or Dispose cancels the token first. Under
        /// ScriptChangeLock it then gives the engine the current source and saves. Exceptions are
        /// logged at INFO level and dropped, so the thread always ends quietly.
        /// </summary>
        private void WaitForScriptChangesToStabilize(object token)
        {
            CancellationToken cancellationToken = (CancellationToken)token;
            try
            {
                WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(3000));
                if(cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                lock (ScriptChangeLock)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "Script:ScriptStable [" + base.Connection.ContextId + " Delayed save of settings]");

                    dontSendToPI = true;
                    engine?.SetScriptSource(settings.loadScriptFromFile, settings.scriptFileFullPath, settings.scriptText);
                    dontSendToPI = false;

                    SaveSettings();
                }
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Script:ScriptStable [{base.Connection.ContextId} Exception: {ex}]");
            }
        }

        /// <summary>
        /// Hands the payload to the shared GlobalSettings store; this key reacts through the
        /// handler subscribed in the constructor.
        /// </summary>
        public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload)
        {
            GlobalSettings.ReceivedGlobalSettings(payload);
        }

        /// <summary>
        /// Loads the bitmap through the image cache, keyed by this key's context and position, and
        /// passes it to the throttler.
        /// </summary>
        private void SetImage(string path)
        {
            SkiaSharp.SKBitmap d = ImageCacheController2.ImageController.GetImage(this.Connection.ContextId, this.ButtonPosition, path, false);
            imageThrottler.SetImage(d, false);
        }
        private void SetImage(SkiaSharp.SKBitmap image)
        {
            imageThrottler.SetImage(image, false);
        }
        private void SetTitle(string title)
        {
            titleThrottler.SetTitle(title);
        }

        private void PrepareDropDowns()
        {
            PrepareMidiOutPort();
            PrepareMidiInPort();
            PreparePredefinedScripts();
        }

        /// <summary>
        /// Example: items in categories "B" and "A" give Select, a start marker for A, A's items,
        /// an end marker for A, then the same for B, because categories are distinct and ordered.
        /// Markers carry an empty value so they cannot be chosen as a script. With no items there
        /// is only a Select entry saying none were found.
        /// </summary>
        private void PreparePredefinedScripts()
        {
            List<DisplayMidiItem> items = StreamDeck_Midi.Script.ScriptController.GetScriptItems();
            if (items.Count > 0)
            {
                settings.predefinedScripts = new List<DisplayMidiItem>() { new DisplayMidiItem("Select", "Select a script...") };

                List<string> categories = (from item in items select item.OptGroup).Distinct().OrderBy(x => x).ToList();
                foreach (string cat in categories)
                {
                    settings.predefinedScripts.Add(new DisplayMidiItem("", cat, "start"));
                    settings.predefinedScripts.AddRange(items.Where(x => x.OptGroup == cat));
                    settings.predefinedScripts.Add(new DisplayMidiItem("", cat, "end"));
                }
            }
            else
            {
                settings.predefinedScripts = new List<DisplayMidiItem>() { new DisplayMidiItem("Select", "No predefined scripts found") };
            }
            settings.selectedPredefinedScript = "Select";
        }

        /// <summary>
        /// Clears only the output port list and returns whether it had entries before clearing.
        /// </summary>
        private bool ClearDropdowns()
        {
            int n = settings.MidiOutPort?.Count ?? 0;
            settings.MidiOutPort = new List<DisplayMidiItem>();
            return n > 0;
        }

        /// <summary>
        /// Holding fields for the display data that SaveDynamicData removes around a store. They
        /// are valid only between the paired calls.
        /// </summary>
        private List<DisplayMidiItem> SavedMidiOutPort = null;
        private List<DisplayMidiItem> SavedMidiInPort = null;
        private List<DisplayMidiItem> SavedPredefinedScript = null;
        private string Savedsff = null;
        private string savedsm = null;
        /// <summary>
        /// Swaps the display-only lists and HTML strings out of settings, so the stored JSON stays
        /// small and free of data rebuilt on each inspector visit. It must always be followed by
        /// RestoreDynamicData.
        /// </summary>
        private void SaveDynamicData()
        {
            SavedMidiOutPort = settings.MidiOutPort;
            SavedMidiInPort = settings.MidiInPort;
            SavedPredefinedScript = settings.predefinedScripts;
            Savedsff = settings.scriptFileFilename;
            savedsm = settings.scriptMessage;

            settings.MidiOutPort = new List<DisplayMidiItem>();
            settings.MidiInPort = new List<DisplayMidiItem>();
            settings.predefinedScripts = new List<DisplayMidiItem>();
            settings.scriptFileFilename = string.Empty;
            settings.scriptMessage = string.Empty;
        }
        private void RestoreDynamicData()
        {
            // The lists are restored only when something was saved; the two strings are restored
            // unconditionally, even when null.
            if (SavedMidiOutPort != null)
                settings.MidiOutPort = SavedMidiOutPort;
            if (SavedMidiInPort != null)
                settings.MidiInPort = SavedMidiInPort;
            if (SavedPredefinedScript != null)
                settings.predefinedScripts = SavedPredefinedScript;
            settings.scriptFileFilename = Savedsff;
            settings.scriptMessage = savedsm;
        }

        private void PrepareLoggingCheckbox()
        {
            settings.enableLogging = StreamDeckLogger.MyLogger.ShouldILog;
            settings.LogID = settings.LogID = $"<span class='ts-highlight4'>" + GlobalSettings.globalSettings.LogID + "</span>";
        }

        private void PrepareVisibleSections()
        {
            // File mode shows the file picker and hides the inline editor and predefined list;
            // inline mode does the reverse.
            settings.showScriptFile = settings.loadScriptFromFile;
            settings.showScript = !settings.showScriptFile;
            settings.showPredefinedScripts = !settings.showScriptFile;
        }

        private void PrepareScriptFile()
        {
            // Outside file mode the filename snippet is left as it was. In file mode there are
            // three cases: no path gives a select prompt, an existing file shows its name with the
            // full path as a tooltip, and a missing file adds a warning icon and "File not found".
            if (settings.loadScriptFromFile)
            {
                if (String.IsNullOrWhiteSpace(settings.scriptFileFullPath))
                {
                    settings.scriptFileFilename = "<span class='ts-selectfile'>Click to select a file...</span>";
                }
                else
                {
                    if (System.IO.File.Exists(settings.scriptFileFullPath))
                    {
                        settings.scriptFileFilename = $"<div class='tooltip-container'><b>{System.IO.Path.GetFileName(settings.scriptFileFullPath)}</b><div class='tooltip-content'>{settings.scriptFileFullPath}</div></div>";
                    }
                    else
                    {
                        settings.scriptFileFilename = $"<div class='tooltip-container-fast'><img class='tswarning'><b>{System.IO.Path.GetFileName(settings.scriptFileFullPath)}</b><div class='tooltip-content'>File not found.<br/>{settings.scriptFileFullPath}</div></div>";
                    }
                }
            }
        }
        private void PrepareMidiOutPort()
        {
            // GetOutPortList returns the display list through the out parameter and gives back the
            // selection to keep, which replaces the stored choice.
            settings.selectedMidiOutPort = Tools.GetOutPortList(out List<DisplayMidiItem> MidiOutPort, settings.selectedMidiOutPort, true);
            settings.MidiOutPort = MidiOutPort;
        }
        private void PrepareMidiInPort()
        {
            settings.selectedMidiInPort = Tools.GetInPortList(out List<DisplayMidiItem> MidiInPort, settings.selectedMidiInPort, true);
            settings.MidiInPort = MidiInPort;
        }

        /// <summary>
        /// JObject.FromObject takes its snapshot before SetSettingsAsync is called, so restoring
        /// the display data right afterwards does not touch what is stored. The full settings,
        /// display data included, are then sent to the inspector. The returned task covers only the
        /// store.
        /// </summary>
        private Task SaveSettings()
        {
            SaveDynamicData();
            Task ret = Connection.SetSettingsAsync(JObject.FromObject(settings));
            RestoreDynamicData();
            SendToPI();
            return ret;
        }

        private Task SendToPI()
        {
            // When the inspector is hidden this does nothing and returns a completed task, so
            // callers can send unconditionally.
            if (IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Script:SendToPI [{base.Connection.ContextId} {LogSpec()}]");

                return Connection.SendToPropertyInspectorAsync(JObject.FromObject(settings));
            }
            else
                return Task.CompletedTask;
        }

        private void SendPopupWindowToPI(string popupWindowPath)
        {
            // Empty paths come from NewsToDisplay when there is nothing to show, and nothing is
            // sent then.
            if (IsVisibleInPropertyInspector && !string.IsNullOrEmpty(popupWindowPath))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Script:SendPopupWindowToPI [{base.Connection.ContextId} {popupWindowPath}]");

                Connection.SendToPropertyInspectorAsync(new JObject
                {
                    ["action"] = "showPopupWindow",
                    ["path"] = popupWindowPath,
                });
            }
        }

        private Task SaveGlobalSettings()
        {
            return GlobalSettings.SaveGlobalSettings(Connection);
        }

        private string LogSpec()
        {
            return ButtonPosition;
        }

        /// <summary>
        /// Unsubscribes from global events first, then cancels any pending script edit while saving
        /// it. Engine events are detached before the throttlers and the engine are disposed, so no
        /// callback reaches the disposed throttlers.
        /// </summary>
        public override void Dispose()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Script:Dispose [{base.Connection.ContextId} {LogSpec()}]");

            StreamDeck_Midi.Script.BackgroundScriptController.RemoveSDConnection(Connection);
            GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;

            CloseVariablesWindow();
            // Passing true stores the settings of a still-pending text edit before its thread is
            // cancelled.
            DisposeWaitThreadToken(true);
            // Stops WaitForLoadedProfile early, so init commands do not run for a disposed key.
            InitThreadToken?.Cancel();

            DetachFromEngineEvents();
            imageThrottler?.Dispose();
            titleThrottler?.Dispose();
            stateThrottler?.Dispose();

            engine?.Dispose();
            RemoveStreamDeckEvents();
        }

        /// <summary>
        /// Acts only while a debounce thread is alive, and holds ScriptChangeLock so it cannot
        /// overlap that thread's apply. ReceivedSettings passes false because the new thread will
        /// save. Dispose passes true, which stores the edited text in settings even though the
        /// engine never receives it.
        /// </summary>
        private void DisposeWaitThreadToken(bool doSave)
        {
            lock (ScriptChangeLock)
            {
                if (WaitThread?.IsAlive ?? false)
                {
                    WaitForScriptChangesToStabilizeToken?.Cancel();
                    WaitForScriptChangesToStabilizeToken?.Dispose();

                    if (doSave)
                        SaveSettings();
                }
            }
        }

        /// <summary>
        /// This is called when the key is clicked twice within a small timespan.
        /// </summary>
        public override void SecondActivation()
        {
            // A double press is only logged; the engine is not told about it.
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"Script:SecondActivation [{base.Connection.ContextId} {LogSpec()}]");
        }

        /// <summary>
        /// Recomputed on every read from the current selections, so a changed selection or global
        /// port mapping shows up at the next use.
        /// </summary>
        private string MidiIn => Tools.GetPort(settings.selectedMidiInPort);
        private string MidiOut => Tools.GetPort(settings.selectedMidiOutPort);
    }


}
