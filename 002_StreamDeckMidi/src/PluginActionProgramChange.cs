namespace StreamDeck_Midi
{
    using BarRaider.SdTools;
    using BarRaider.SdTools.Events;
    using BarRaider.SdTools.Wrappers;
    using BarRaider.SdTools.Communication.SDEvents;
    using Midi;
    using Midi.Messages;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using StreamDeck_Midi;
    using StreamDeck_Midi.Script;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Resources;
    using System.Threading;
    using System.Threading.Tasks;
    using TextCopy;
    using ImageCacheController2;
    using Throttler;
    using SkiaSharp;

    [PluginActionId("se.torrenia.midi.programchange")]
    public class PluginActionProgramChange : KeypadBase
    {
        private readonly string CurrentVersion;

        private class PluginSettings : ILogSettings
        {
            public static PluginActionProgramChange.PluginSettings CreateDefaultSettings()
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ProgramChange:PluginSettings");
                PluginSettings instance = new PluginSettings
                {
                    selectedMidiChannel = "0", // Must always be "0", since it is not sent around in the down state. Only in the up state...
                    selectedMidiProgramChange = "-1",
                    selectedCycleType = "Stop",
                    cycleDirection = StepConverter.eCycleDirection.Up,
                    cycletranslationFile = string.Empty,
                    showCycle = false,
                    showProgram = true,
                    buttonTypeCycle = false,
                    buttonTypePush = true,
                    selectedMidiInPort = Midi.MidiController.NoMidiInput,
                    selectedMidiOutPort = Midi.MidiController.MidiOutDefaultPort,
                    selectedBankSelect = "0",
                    selectedBankSelectCoarse = "0",
                    ShowCycleDirectionSwitchTime = false,
                    selectedCycleManualSwitchType = "Never",
                    CycleDirectionSwitchTime = "700",
                    ShowBankSelect = false,
                    SendBankSelect = false,
                };
                return instance;
            }

            [JsonProperty(PropertyName = "i9")]
            public bool ShowNewVersionMessage { get; set; }

            [JsonProperty(PropertyName = "i9h")]
            public string versionMessage { get; set; }

            #region Button type

            [JsonProperty(PropertyName = "btc")]
            public bool buttonTypeCycle { get; set; }

            [JsonProperty(PropertyName = "btp")]
            public bool buttonTypePush { get; set; }
            #endregion

            [JsonProperty(PropertyName = "ccs")]
            public StepEntry currentCycleStep { get; set; }

            [JsonProperty(PropertyName = "cid")]
            public StepConverter.eCycleDirection cycleDirection { get; set; }

            [JsonProperty(PropertyName = "ctf")]
            public string cycletranslationFile { get; set; }

            [JsonProperty(PropertyName = "ctff")]
            public string cycletranslationFileFilename { get; set; }

            [JsonProperty(PropertyName = "ctfu")]
            public string cycletranslationFileFullPath { get; set; }

            [JsonProperty(PropertyName = "ct")]
            public List<DisplayMidiItem> CycleType { get; set; }

            [JsonProperty(PropertyName = "el")]
            public bool enableLogging { get; set; }

            [JsonProperty(PropertyName = "mc")]
            public List<DisplayMidiItem> MidiChannel { get; set; }

            [JsonProperty(PropertyName = "mi")]
            public List<DisplayMidiItem> MidiInPort { get; set; }

            [JsonProperty(PropertyName = "mo")]
            public List<DisplayMidiItem> MidiOutPort { get; set; }

            [JsonProperty(PropertyName = "mp")]
            public List<DisplayMidiItem> MidiProgramChange { get; set; }

            [JsonProperty(PropertyName = "pv")]
            public string pluginVersion { get; set; }

            [JsonProperty(PropertyName = "sct")]
            public string selectedCycleType { get; set; }

            [JsonProperty(PropertyName = "smc")]
            public string selectedMidiChannel { get; set; }

            [JsonProperty(PropertyName = "smi")]
            public string selectedMidiInPort { get; set; }

            [JsonProperty(PropertyName = "smo")]
            public string selectedMidiOutPort { get; set; }

            [JsonProperty(PropertyName = "smp")]
            public string selectedMidiProgramChange { get; set; }

            [JsonProperty(PropertyName = "sc")]
            public bool showCycle { get; set; }

            [JsonProperty(PropertyName = "shmi")]
            public bool showMidiIn { get; set; }

            [JsonProperty(PropertyName = "sp")]
            public bool showProgram { get; set; }

            [JsonProperty(PropertyName = "bs")]
            public List<DisplayMidiItem> BankSelect { get; set; }

            [JsonProperty(PropertyName = "sbs")]
            public string selectedBankSelect { get; set; } // Fine selection, CC 32, 0-127

            [JsonProperty(PropertyName = "bsc")]
            public List<DisplayMidiItem> BankSelectCoarse { get; set; }

            [JsonProperty(PropertyName = "sbsc")]
            public string selectedBankSelectCoarse { get; set; } // Coarse selection, CC 0, 0-127

            [JsonProperty(PropertyName = "shbs")]
            public bool ShowBankSelect { get; set; }

            [JsonProperty(PropertyName = "sebs")]
            public bool? SendBankSelect { get; set; } // Checkbox yes/no

            [JsonProperty(PropertyName = "mst")]
            public List<DisplayMidiItem> CycleManualSwitchType { get; set; }

            [JsonProperty(PropertyName = "smst")]
            public string selectedCycleManualSwitchType { get; set; } // Never, Press, Hold

            [JsonProperty(PropertyName = "cdst")]
            public string CycleDirectionSwitchTime { get; set; }

            [JsonProperty(PropertyName = "scdst")]
            public bool ShowCycleDirectionSwitchTime { get; set; }

            [JsonProperty(PropertyName = "id")]
            public string LogID { get; set; }
        }

        private class PluginSettings_Old
        {
            #region Button type
            [JsonProperty(PropertyName = "buttonTypeCycle")]
            public bool buttonTypeCycle { get; set; }

            [JsonProperty(PropertyName = "buttonTypePush")]
            public bool buttonTypePush { get; set; }
            #endregion
            public StepEntry currentCycleStep { get; set; }
            public StepConverter.eCycleDirection cycleDirection { get; set; }

            [JsonProperty(PropertyName = "cycletranslationFile")]
            public string cycletranslationFile { get; set; }

            [JsonProperty(PropertyName = "cycletranslationFileFilename")]
            public string cycletranslationFileFilename { get; set; }

            public string cycletranslationFileFullPath { get; set; }

            [JsonProperty(PropertyName = "CycleType")]
            public List<DisplayMidiItem> CycleType { get; set; }

            [JsonProperty(PropertyName = "detailsdetails")]
            public string detailsdetails { get; set; }

            [JsonProperty(PropertyName = "detailssummary")]
            public string detailssummary { get; set; }

            [JsonProperty(PropertyName = "enableLogging")]
            public bool enableLogging { get; set; }

            [JsonProperty(PropertyName = "MidiChannel")]
            public List<DisplayMidiItem> MidiChannel { get; set; }

            [JsonProperty(PropertyName = "MidiInPort")]
            public List<DisplayMidiItem> MidiInPort { get; set; }

            [JsonProperty(PropertyName = "MidiOutPort")]
            public List<DisplayMidiItem> MidiOutPort { get; set; }

            [JsonProperty(PropertyName = "MidiProgramChange")]
            public List<DisplayMidiItem> MidiProgramChange { get; set; }

            [JsonProperty(PropertyName = "pv")]
            public string pluginVersion { get; set; }

            [JsonProperty(PropertyName = "selectedCycleType")]
            public string selectedCycleType { get; set; }

            [JsonProperty(PropertyName = "selectedMidiChannel")]
            public string selectedMidiChannel { get; set; }

            [JsonProperty(PropertyName = "selectedMidiInPort")]
            public string selectedMidiInPort { get; set; }

            [JsonProperty(PropertyName = "selectedMidiOutPort")]
            public string selectedMidiOutPort { get; set; }

            [JsonProperty(PropertyName = "selectedMidiProgramChange")]
            public string selectedMidiProgramChange { get; set; }

            [JsonProperty(PropertyName = "showCycle")]
            public bool showCycle { get; set; }

            [JsonProperty(PropertyName = "showMidiIn")]
            public bool showMidiIn { get; set; }

            [JsonProperty(PropertyName = "showPopupWindow")]
            public string showPopupWindow { get; set; }

            [JsonProperty(PropertyName = "showProgram")]
            public bool showProgram { get; set; }

            public static PluginActionProgramChange.PluginSettings_Old CreateDefaultSettings()
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ProgramChange:PluginSettings_Old");
                PluginSettings_Old instance = new PluginSettings_Old
                {
                    selectedMidiChannel = "0",
                    selectedMidiProgramChange = "-1",
                    selectedCycleType = "Stop",
                    cycleDirection = StepConverter.eCycleDirection.Up,
                    cycletranslationFile = string.Empty,
                    showCycle = false,
                    showProgram = true,
                    buttonTypeCycle = false,
                    buttonTypePush = true,
                    selectedMidiInPort = Midi.MidiController.NoMidiInput,
                    selectedMidiOutPort = Midi.MidiController.MidiOutDefaultPort,
                };
                return instance;
            }
        }

        private Throttler.ImageThrottler imageThrottler;
        private Throttler.TitleThrottler titleThrottler;

        #region Private Members
        private bool ConstructorRunning = false;
        private PluginSettings settings;
        private string ButtonPosition;
        private bool IsInMultiAction;
        private int Row;
        private int Column;
        private TranslationFileEntry MyCycleTranslationFile = null;
        private Midi.Connection midiConnection = null;
        private bool NewInstance = false;
        private bool IsVisibleInPropertyInspector = false;
        /// <summary>
        /// This is the last program seen on the connection for this channel, or 0 when there is no
        /// connection.
        /// </summary>
        private int CurrentValue => midiConnection?.GetState_ProgramChange(Channel) ?? 0;
        private DateTime PressedTime = DateTime.MinValue;
        private DateTime CycleDirectionChangeTime = DateTime.MinValue;
        private string SavedCycletranslationFileFilename = null;
        private List<DisplayMidiItem> SavedMidiInPort = null;
        private List<DisplayMidiItem> SavedMidiOutPort = null;
        private List<DisplayMidiItem> SavedMidiProgramChange = null;

        private int Channel
        {
            get
            {
                // If the stored channel does not parse as an integer, channel 1 is used.
                if (int.TryParse(settings.selectedMidiChannel, out int channel))
                    return channel;
                return 1; // Fallback
            }
        }

        private int Program
        {
            get
            {
                // Program entries may carry text after a dot; only the part before the first dot
                // is parsed. For example, "12.Piano" gives 12, and an unparsable value gives -1.
                string program = settings.selectedMidiProgramChange;
                int programPos = program.IndexOf('.');
                if (programPos > -1)
                    program = program.Substring(0, programPos);
                if (int.TryParse(program, out int programNum))
                    return programNum;
                return -1;
            }
        }

        private string MidiIn => Tools.GetPort(settings.selectedMidiInPort);
        private string MidiOut => Tools.GetPort(settings.selectedMidiOutPort);

        private System.Threading.Thread CycleThread = null;
        private CancellationTokenSource cycleThreadToken;
        private bool CycleHandled = false;
        #endregion

        #region Public Methods
        public PluginActionProgramChange(SDConnection connection, InitialPayload payload) : base(connection, payload)
        {
            try
            {
                ConstructorRunning = true;
                CurrentVersion = payload.DeviceInfo.Plugin.Version;

                StreamDeckLogger.MyLogger.LogFirstStart(payload, "Midi");

                // For logging constructor start and end times
                Stopwatch myStopwatch = new Stopwatch();
                myStopwatch.Start();

                Tools.SetPosition(payload, ref Row, ref Column, ref IsInMultiAction, ref ButtonPosition);
                // This must stay after SetPosition, because ButtonPosition is empty before that
                // call.
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:Constructor start [{connection.ContextId} {ButtonPosition}]"); // Do not move this line

                GlobalSettings.Initialize(connection); // Makes sure the GlobalSettings is loaded
                Throttler.Throttle.ReportConstructor();

                imageThrottler = new Throttler.ImageThrottler(connection, ButtonPosition);
                titleThrottler = new Throttler.TitleThrottler(connection, ButtonPosition);

                ListOptionsFileController.Initialize();
                VersionController.Initialize(); // Creates list of plugin versions to report back

                BackgroundScriptController.AddSDConnection(connection);

                bool SaveRequest = false;
                if (payload.Settings == null || payload.Settings.Count == 0)
                {
                    settings = PluginSettings.CreateDefaultSettings();
                    settings.pluginVersion = CurrentVersion;
                    NewInstance = true;
                }
                else
                {
                    settings = payload.Settings.ToObject<PluginSettings>();
                    settings.pluginVersion = CurrentVersion;

                    if (string.IsNullOrWhiteSpace(settings.selectedMidiChannel))
                    {
                        // An empty channel under the short property names marks settings saved in
                        // the old long-name format.
                        SaveRequest = ConvertOldSettings(payload);
                    }

                    MigrateSettings();

                    // A missing SendBankSelect marks settings from before bank select existed; all
                    // bank select values are reset and the profile is saved.
                    if (!settings.SendBankSelect.HasValue)
                    {
                        settings.selectedBankSelectCoarse = "0";
                        settings.selectedBankSelect = "0";
                        settings.SendBankSelect = false;
                        settings.ShowBankSelect = false;
                        SaveRequest = true;
                    }

                    // New settings
                    if (string.IsNullOrWhiteSpace(settings.selectedCycleManualSwitchType)) settings.selectedCycleManualSwitchType = "Hold";
                    if (string.IsNullOrWhiteSpace(settings.CycleDirectionSwitchTime)) settings.CycleDirectionSwitchTime = "700";
                    GlobalSettings.SetExistingButtonsPresent();
                }

                // If global settings arrived before this button was built, they are applied now.
                // The constructor flag suppresses the MIDI reconnect, because ConnectMidi runs
                // further down anyway.
                if (GlobalSettings.IsReceived)
                    GlobalSettingsChanged(true);
                GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;

                ConnectMidi();

                IntializeFilePaths();

                AttachToCycleFile();

                ShowHidehings();

                // This saves when any stored dropdown list was non-empty, which keeps the lists
                // out of the persisted profile, or when a conversion asked for a save.
                if (ClearDropdowns() || SaveRequest) SaveSettings(); // Save old settings if needed
                AddStreamDeckEvents();

                if (settings.buttonTypeCycle)
                {
                    ShowValue(true, true);
                }

                myStopwatch.Stop();
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:Constructor end [{connection.ContextId} Elapsed:{myStopwatch.Elapsed.TotalMilliseconds.ToString(CultureInfo.CurrentCulture)} ms]");
                Throttler.Throttle.ReportConstructorEnd();

                GlobalSettings.MidiStateRestoredEvent += MidiStateRestored;
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"ProgramChange:Constructor [{Connection.ContextId}:Exception:{ex.ToString()}]");
            }
            // This is reset outside the try, so an exception in the constructor cannot leave the
            // panel handshake blocked for good.
            ConstructorRunning = false;
        }

        private void MigrateSettings()
        {
            if (settings.selectedMidiOutPort?.Contains("_::") ?? false)
            {
                // Old setting format
                settings.selectedMidiOutPort = settings.selectedMidiOutPort.Replace("_::", "Plugin-Internal Port ");
            }
            if (settings.selectedMidiInPort?.Contains("_::") ?? false)
            {
                // Old setting format
                settings.selectedMidiInPort = settings.selectedMidiInPort.Replace("_::", "Plugin-Internal Port ");
            }
            // Cycle and push are exclusive; if both flags are equal, the button becomes a cycle
            // button here.
            if (settings.buttonTypeCycle == settings.buttonTypePush) // Must not both be true
            {
                settings.buttonTypeCycle = true;
                settings.buttonTypePush = false;
            }
        }
        private bool ConvertOldSettings(InitialPayload payload)
        {
            bool SaveRequest = false;
            PluginSettings_Old oldSettings = payload.Settings.ToObject<PluginSettings_Old>();

            // Old profiles stored their values under long property names. A non-empty old channel
            // shows this is such a profile, and the settings are rebuilt from defaults plus the
            // old values.
            if (!string.IsNullOrWhiteSpace(oldSettings.selectedMidiChannel))
            {
                settings = PluginSettings.CreateDefaultSettings();
                settings.pluginVersion = CurrentVersion;

                settings.buttonTypeCycle = oldSettings.buttonTypeCycle;
                settings.buttonTypePush = oldSettings.buttonTypePush;

                settings.currentCycleStep = oldSettings.currentCycleStep;
                settings.cycleDirection = oldSettings.cycleDirection;
                settings.cycletranslationFile = oldSettings.cycletranslationFile;
                settings.cycletranslationFileFilename = oldSettings.cycletranslationFileFilename;
                settings.cycletranslationFileFullPath = oldSettings.cycletranslationFileFullPath;
                // The lists are copied so the new settings do not share list instances with the
                // old object.
                settings.CycleType = oldSettings.CycleType?.ToList();
                settings.enableLogging = oldSettings.enableLogging;

                settings.MidiChannel = oldSettings.MidiChannel?.ToList();
                settings.MidiInPort = oldSettings.MidiInPort?.ToList();
                settings.MidiOutPort = oldSettings.MidiOutPort?.ToList();
                settings.MidiProgramChange = oldSettings.MidiProgramChange?.ToList();
                settings.selectedCycleType = oldSettings.selectedCycleType;
                settings.selectedMidiChannel = oldSettings.selectedMidiChannel;
                settings.selectedMidiInPort = oldSettings.selectedMidiInPort;
                settings.selectedMidiOutPort = oldSettings.selectedMidiOutPort;
                settings.selectedMidiProgramChange = oldSettings.selectedMidiProgramChange;
                settings.showCycle = oldSettings.showCycle;
                settings.showMidiIn = oldSettings.showMidiIn;
                settings.showProgram = oldSettings.showProgram;

                SaveRequest = true;
            }
            if (string.IsNullOrWhiteSpace(settings.selectedCycleType))
                settings.selectedCycleType = "Stop";
            // On the conversion path an equal pair of flags resolves to push instead, and
            // MigrateSettings runs afterwards and may turn it back into cycle.
            if (settings.buttonTypeCycle == settings.buttonTypePush) // Must not both be true
            {
                settings.buttonTypePush = true;
                settings.buttonTypeCycle = false;
            }
            if (string.IsNullOrWhiteSpace(settings.selectedMidiInPort)) settings.selectedMidiInPort = Midi.MidiController.NoMidiInput;

            return SaveRequest;
        }

        private void ConnectMidi()
        {
            // Any existing connection is torn down first, so a reconnect never leaves two
            // connections subscribed to this button.
            if (midiConnection != null)
                DisconnectMidi();
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(ConnectMidi)} [{Connection.ContextId} connecting {MidiIn}/{MidiOut}]");
            midiConnection = new Midi.Connection(Connection.ContextId, MidiIn, MidiOut, true);
            midiConnection.ProgramChangeReceivedEvent += MidiConnection_ProgramChangeReceivedEvent;
            midiConnection.ProgramChangeSentEvent += MidiConnection_ProgramChangeSentEvent;
            midiConnection.MidiPorts_StateChangedEvent += PortChangedEvent;
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(ConnectMidi)} [{Connection.ContextId} connected {MidiIn}/{MidiOut}]");
        }

        private void DisconnectMidi()
        {
            if (midiConnection != null)
            {
                string MyMidiIn = midiConnection.MidiIn;
                string MyMidiOut = midiConnection.MidiOut;

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(DisconnectMidi)} [{Connection.ContextId} disconnecting {MyMidiIn}/{MyMidiOut}]");
                // Handlers are removed before Dispose so that messages arriving during shutdown do
                // not call into this instance.
                midiConnection.ProgramChangeReceivedEvent -= MidiConnection_ProgramChangeReceivedEvent;
                midiConnection.ProgramChangeSentEvent -= MidiConnection_ProgramChangeSentEvent;
                midiConnection.MidiPorts_StateChangedEvent -= PortChangedEvent;
                midiConnection.Dispose();
                midiConnection = null;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(DisconnectMidi)} [{Connection.ContextId} disconnected {MyMidiIn}/{MyMidiOut}]");
            }
        }

        // --- VALUE RECEIVED ---
        private void MidiConnection_ProgramChangeReceivedEvent(ProgramChangeMessage message, List<string> eventChain)
        {
            // Only messages matching this button's channel are followed. A cycle button then looks
            // up the received program among its receive steps.
            if (message.Channel == Channel)
            {
                if (settings.buttonTypeCycle)
                {
                    // GetClosestStepOnReceive returns null for programs not defined as receive
                    // steps, and such messages leave the display unchanged.
                    StepEntry Step = MyCycleTranslationFile?.Steps.GetClosestStepOnReceive(message.Program);
                    if (Step != null)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:MidiReceivedEvent [{Connection.ContextId} InPort({MidiIn}) Channel({message.Channel}) Program({message.Program})]");
                        settings.currentCycleStep = Step;
                        ShowValue();
                    }
                    else
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:MidiReceivedEvent [{Connection.ContextId} InPort({MidiIn}) Channel({message.Channel}) Program({message.Program}) Ignored since it's not defined as receive program]");
                    }
                }
            }
        }

        // --- VALUE SENT ---
        private void MidiConnection_ProgramChangeSentEvent(ProgramChangeMessage message, List<string> eventChain)
        {
        }

        // --- Keyboard events ---
        #region Keyboard events
        public override void KeyPressed(KeyPayload payload = null) // Key DOWN
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(KeyPressed)} [{Connection.ContextId} {LogSpec()}]");
            bool Ok = true;
            if (settings.buttonTypePush)
            {
                // "-1" is the "Select..." placeholder added first in the program list, so nothing
                // is sent until a real program is chosen.
                if (settings.selectedMidiProgramChange != "-1")
                {
                    // Bank select goes out before the program change, coarse (CC 0) first and then
                    // fine (CC 32), because the receiver applies the bank to the program change
                    // that follows. A value that does not parse as an integer is skipped without
                    // affecting Ok.
                    if (settings.SendBankSelect ?? false)
                    {
                        if (int.TryParse(settings.selectedBankSelectCoarse, out int bankCoarse)) Ok &= midiConnection.Send_ControlChange(Channel, 0, bankCoarse, null, null);
                        if (int.TryParse(settings.selectedBankSelect, out int bankFine)) Ok &= midiConnection.Send_ControlChange(Channel, 32, bankFine, null, null);
                    }
                    Ok &= midiConnection.Send_ProgramChange(Channel, Program);
                }
            }
            else if (settings.buttonTypeCycle)
            {
                switch (settings.selectedCycleManualSwitchType)
                {
                    case "Press":
                        {
                            // Two presses closer together than the switch time count as a double
                            // press. For example, with "700", a second press 500 ms after the
                            // first flips the direction before the step is sent.
                            if (DateTime.Now - PressedTime < CycleDirectionChangePressTimespan)
                            {
                                // It was a double click = change Cycle direction
                                if (DateTime.Now - CycleDirectionChangeTime > CycleDirectionChangePressTimespan)
                                {
                                    // Change direction
                                    string NewDirection = settings.cycleDirection == StepConverter.eCycleDirection.Up ? "Up" : "Down";
                                    // The logged NewDirection holds the direction from before the
                                    // flip, because it is read before the assignment.
                                    settings.cycleDirection = settings.cycleDirection == StepConverter.eCycleDirection.Up ? StepConverter.eCycleDirection.Down : StepConverter.eCycleDirection.Up;
                                    CycleDirectionChangeTime = DateTime.Now;
                                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(KeyPressed)} [{Connection.ContextId} {LogSpec()}, Changing Cycle direction to {NewDirection}]");
                                }
                            }
                            // Send next step
                            SendCycleStep();
                            // PressedTime is taken after the step is sent, so the double-press
                            // window is measured from the end of the previous press.
                            PressedTime = DateTime.Now;
                            break;
                        }
                    case "Hold":
                        {
                            CycleHandled = false;
                            // Inside a multi-action no delay thread is started, and CycleHandled
                            // stays false, so the step is sent on key release without direction
                            // switching.
                            if (payload != null && !payload.IsInMultiAction)
                            {
                                cycleThreadToken = new CancellationTokenSource();
                                CycleThread = new System.Threading.Thread(HandleCycleDelay);
                                CycleThread.Start(cycleThreadToken.Token);
                            }
                            break;
                        }
                    case "Never":
                        {
                            SendCycleStep();
                            break;
                        }
                }
                // Cycle sends report failures themselves through ShowAlert in SendCycleStep, so
                // the shared alert below is suppressed for cycle buttons.
                Ok = true;
            }

            if (!Ok)
            {
                Connection?.ShowAlert();
            }
        }

        public override void KeyReleased(KeyPayload payload) // Key UP
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(KeyReleased)} [{Connection.ContextId} {LogSpec()}]");

            if (settings.buttonTypeCycle)
            {
                if (settings.selectedCycleManualSwitchType == "Hold")
                {
                    DisposeCycleThreadToken();
                    if (!CycleHandled)
                    {
                        SendCycleStep();
                        // If CycleHandled, then the delay thread already sent a message <+inverted direction> <send>
                    }
                }
            }
        }
        #endregion

        public override void OnTick() { /* Never called, but must be here - abstract class */ }

        public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload)
        {
            GlobalSettings.ReceivedGlobalSettings(payload);
        }

        public override void ReceivedSettings(ReceivedSettingsPayload payload)
        {
            bool Saved = false;
            bool GlobalSettingsSaved = false;
            bool RebuildConnection = false;
            IsVisibleInPropertyInspector = true;

            var jsonProperties = payload.Settings.Children().ToList();
            foreach (var jToken in jsonProperties)
            {
                var jp = (JProperty)jToken;
                string Name = jp.Name;
                string Value = jp.Value.ToObject<string>();

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(ReceivedSettings)} [{Connection.ContextId} {Name} - {Value}]");
                switch (Name)
                {
                    case "smc": // selectedMidiChannel
                    case "selectedMidiChannel":
                        if (!string.IsNullOrWhiteSpace(Value) && (Value != settings.selectedMidiChannel))
                        {
                            settings.selectedMidiChannel = Value;

                            // Global settings
                            if (Value != GlobalSettings.globalSettings.selectedPCMidiChannel)
                            {
                                GlobalSettings.globalSettings.selectedPCMidiChannel = Value;
                                GlobalSettingsSaved = true;
                            }
                        }
                        break;
                    case "smp": // selectedMidiProgramChange
                    case "selectedMidiProgramChange":
                        if (!string.IsNullOrWhiteSpace(Value) && (Value != settings.selectedMidiProgramChange))
                        {
                            settings.selectedMidiProgramChange = Value;
                            // Choosing a program in the panel sends it at once, along with bank
                            // select when enabled. The same happens for the fine and coarse bank
                            // values below.
                            KeyPressed(); // Send the program change message instantly if set
                        }
                        break;
                    case "smo": // selectedMidiOutPort
                    case "selectedMidiOutPort":
                        if (!string.IsNullOrWhiteSpace(Value) && (Value != settings.selectedMidiOutPort))
                        {
                            settings.selectedMidiOutPort = Value;
                            RebuildConnection = true;

                            // Global settings
                            if (Value != GlobalSettings.globalSettings.selectedPCMidiOutPort)
                            {
                                GlobalSettings.globalSettings.selectedPCMidiOutPort = Value;
                                GlobalSettingsSaved = true;
                            }
                        }
                        break;
                    case "smi": // selectedMidiInPort
                    case "selectedMidiInPort":
                        if (!string.IsNullOrWhiteSpace(Value) && (Value != settings.selectedMidiInPort))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(ReceivedSettings)} [{Connection.ContextId} {Name} - {settings.selectedMidiInPort} => {Value}]");
                            settings.selectedMidiInPort = Value;
                            RebuildConnection = true;

                            // Global settings
                            if (Value != GlobalSettings.globalSettings.selectedPCMidiInPort)
                            {
                                GlobalSettings.globalSettings.selectedPCMidiInPort = Value;
                                GlobalSettingsSaved = true;
                            }
                        }
                        break;
                    #region Button type
                    case "btp":
                    case "buttonTypePush":
                        // bool.Parse throws on a value other than true or false; that exception is
                        // not caught in this method.
                        var newButtonTypePush = bool.Parse(Value);
                        if (newButtonTypePush != settings.buttonTypePush)
                        {
                            // Only a change to true is acted on, and only once per payload. The
                            // panel sends both flags together, already in the right state, so the
                            // matching false for the other flag needs no handling.
                            if (newButtonTypePush && !Saved)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(ReceivedSettings)} [{Connection.ContextId} {Name} - {settings.buttonTypePush} => {Value}]");
                                settings.buttonTypePush = true;
                                settings.buttonTypeCycle = false;
                                Saved = true; // Only save one time. Simulation has already set both to right state.
                                // A push button has no cycle file to follow, so the reference held
                                // on the shared translation file is released.
                                DetachFromCycleFile();

                                ShowHidehings();
                                ShowValue(false, true);
                            }
                        }
                        break;
                    case "btc":
                    case "buttonTypeCycle":
                        var newButtonTypeCycle = bool.Parse(Value);
                        if (newButtonTypeCycle != settings.buttonTypeCycle)
                        {
                            if (newButtonTypeCycle && !Saved)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(ReceivedSettings)} [{Connection.ContextId} {Name} - {settings.buttonTypeCycle} => {Value}]");
                                settings.buttonTypePush = false;
                                settings.buttonTypeCycle = true;
                                Saved = true; // only save one time. Simulation has already set both to right state.
                                AttachToCycleFile();
                                SetCycleTranslationFileName();

                                ShowHidehings();
                                ShowValue(false, true);
                            }
                        }
                        break;
                    #endregion
                    case "sct": // selectedCycleType
                    case "selectedCycleType":
                        if (!string.IsNullOrWhiteSpace(Value) && (Value != settings.selectedCycleType))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(ReceivedSettings)} [{Connection.ContextId} {Name} - {settings.selectedCycleType} => {Value}]");
                            settings.selectedCycleType = Value;
                        }
                        break;
                    case "ctf":
                    case "cycletranslationFile":
                        if (!string.IsNullOrWhiteSpace(Value))
                        {
                            // The panel's file input may prefix the file name with the browser's
                            // fake path, which is stripped before comparing and storing.
                            var newFile = Uri.UnescapeDataString(Value).Replace("C:\\fakepath\\", "");
                            if (newFile != settings.cycletranslationFileFullPath)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(ReceivedSettings)} [{Connection.ContextId} {Name} - {settings.cycletranslationFileFullPath} => {newFile}]");
                                settings.cycletranslationFileFullPath = newFile;
                                AttachToCycleFile();
                                SetCycleTranslationFileName();
                                ShowValue(false, true);
                            }
                        }
                        break;
                    case "el": // enableLogging
                        if (bool.TryParse(Value, out bool newEnableLogging))
                        {
                            settings.enableLogging = newEnableLogging;
                            if (settings.enableLogging) StreamDeckLogger.MyLogger.CreateLogTriggerFile();
                            else StreamDeckLogger.MyLogger.DeleteLogTriggerFile();
                        }
                        break;

                    case "sbs": // selectedBankSelect
                        if (Value != settings.selectedBankSelect)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(ReceivedSettings)} [{Connection.ContextId} {Name} - {settings.selectedBankSelect} => {Value}]");
                            settings.selectedBankSelect = Value;
                            KeyPressed(); // Send the program change message instantly if set
                        }
                        break;
                    case "sbsc": // selectedBankSelectCoarse
                        if (Value != settings.selectedBankSelectCoarse)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(ReceivedSettings)} [{Connection.ContextId} {Name} - {settings.selectedBankSelectCoarse} => {Value}]");
                            settings.selectedBankSelectCoarse = Value;
                            KeyPressed(); // Send the program change message instantly if set
                        }
                        break;
                    case "sebs": // SendBankSelect
                        if (!string.IsNullOrWhiteSpace(Value) && bool.TryParse(Value, out bool boolValue)
                            && boolValue != settings.SendBankSelect
                            )
                        {
                            settings.SendBankSelect = boolValue;
                            PrepareBankSelect();
                        }
                        break;

                    case "cdst": // CycleDirectionSwitchTime
                        if (Value != settings.CycleDirectionSwitchTime)
                        {
                            settings.CycleDirectionSwitchTime = Value;
                        }
                        break;
                    case "smst": // selectedCycleManualSwitchType
                        if (!string.IsNullOrWhiteSpace(Value) && (Value != settings.selectedCycleManualSwitchType))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(ReceivedSettings)} [{Connection.ContextId} {Name} - {settings.selectedCycleManualSwitchType} => {Value}]");
                            settings.selectedCycleManualSwitchType = Value;
                            ShowHidehings();
                        }
                        break;

                    default:
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(ReceivedSettings)} [{Connection.ContextId} Unknown property: {Name} - {Value}]");
                        break;
                }
            }

            // The connection is rebuilt once after all properties are applied, even if both the in
            // and out ports changed in the same payload.
            if (RebuildConnection)
            {
                ConnectMidi();
                ShowValue();
            }

            SaveSettings();
            if (GlobalSettingsSaved)
                SaveGlobalSettings();
        }

        private void MidiStateRestored()
        {
            ShowValue(true);
        }

        private void GlobalSettingsChanged(bool constructorcall = false)
        {
            bool SaveProfile = false;
            bool RebuildConnections = false;
            // Only a freshly created button takes the port and channel last used on another
            // program change button; NewInstance is cleared at the end, so this happens once.
            if (NewInstance)
            {
                if (Tools.DifferentButNotNull(settings.selectedMidiOutPort, GlobalSettings.globalSettings.selectedPCMidiOutPort))
                {
                    SaveProfile = true;
                    settings.selectedMidiOutPort = GlobalSettings.globalSettings.selectedPCMidiOutPort;
                    if (IsVisibleInPropertyInspector) PrepareMidiOutPort();
                }
                if (Tools.DifferentButNotNull(settings.selectedMidiInPort, GlobalSettings.globalSettings.selectedPCMidiInPort))
                {
                    SaveProfile = true;
                    settings.selectedMidiInPort = GlobalSettings.globalSettings.selectedPCMidiInPort;
                    if (IsVisibleInPropertyInspector) PrepareMidiInPort();
                }
                if (Tools.DifferentButNotNull(settings.selectedMidiChannel, GlobalSettings.globalSettings.selectedPCMidiChannel))
                {
                    SaveProfile = true;
                    settings.selectedMidiChannel = GlobalSettings.globalSettings.selectedPCMidiChannel;
                }
            }
            // Ports named "GlobalPort_" resolve through global settings, so a change in those
            // settings can point them at a different device; the connection is rebuilt when the
            // resolved name differs.
            if ((settings.selectedMidiOutPort?.StartsWith("GlobalPort_") ?? false) && MidiOut != midiConnection?.MidiOut)
            {
                RebuildConnections = true;
                SaveProfile = true;
            }
            if ((settings.selectedMidiInPort?.StartsWith("GlobalPort_") ?? false) && MidiIn != midiConnection?.MidiIn)
            {
                RebuildConnections = true;
                SaveProfile = true;
            }
            if (RebuildConnections && !constructorcall) // Don't rebuild connections on first call, during constructor
            {
                ConnectMidi();
            }
            if (SaveProfile && IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(GlobalSettingsChanged)} [{Connection.ContextId} {LogSpec()} - {nameof(settings.selectedMidiOutPort)}({settings.selectedMidiOutPort}) {nameof(settings.selectedMidiChannel)}({settings.selectedMidiChannel})]");
                SendToPI();
            }
            NewInstance = false;
        }
        #endregion

        #region Stream Deck events
        private void AddStreamDeckEvents()
        {
            RemoveStreamDeckEvents();
            Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear += StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin += streamDeckConnection_OnSendToPlugin;
        }

        private void RemoveStreamDeckEvents()
        {
            Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear -= StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin -= streamDeckConnection_OnSendToPlugin;
        }

        private void StreamDeckConnection_OnPropertyInspectorDidDisappear(object sender, SDEventReceivedEventArgs<PropertyInspectorDidDisappearEvent> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:OnPIDidDisappear [{Connection?.ContextId}]");
                IsVisibleInPropertyInspector = false;
                SaveSettings();
                // The options file watcher is only needed while the panel is open; it is attached
                // again on the next "propertyInspectorPresent".
                ListOptionsFileController.FilesChangedEvent -= ListOptionsFileController_FilesChangedEvent;
            }
        }
        #endregion

        #region Private Methods

        private void PrepareThings(bool sendToPI = true)
        {
            PrepareDropDowns();
            SetCycleTranslationFileName();
            PrepareLoggingCheckbox();
            ShowHidehings();
            if (sendToPI) SendToPI(); // OBS async
        }

        private void PortChangedEvent(string port, bool isInput, bool portExists)
        {
            PrepareMidiOutPort();
            PrepareMidiInPort();
            SendToPI(); // OBS async
        }

        private void streamDeckConnection_OnSendToPlugin(object sender, SDEventReceivedEventArgs<SendToPlugin> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                var jsonPayload = e.Event.Payload.Children().ToList();
                foreach (var jToken in jsonPayload)
                {
                    var jp = (JProperty)jToken;
                    string Name = jp.Name;
                    string Value = jp.Value.ToObject<string>();
                    if (Name == "ViewLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        StreamDeckLogger.MyLogger.OpenLogFile();
                    }
                    else if (Name == "ClearLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        StreamDeckLogger.MyLogger.ClearLogFile();
                    }
                    else if (Name == "UploadLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        // The upload is waited on synchronously, so this event handler blocks
                        // until it finishes.
                        FileStorage.UploadLogFileAsync(Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait();
                    }
                    else if (Name == "Copy")
                    {
                        if (Value == "id")
                        {
                            ClipboardService.SetText(GlobalSettings.globalSettings.LogID);
                        }
                    }
                    else if (Name == "LogFileInformation")
                    {
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("LogFileInformation.html");
                    }
                    else if (Name == "ok")
                    {
                        // OK from version message
                        GlobalSettings.SetAcknowledgedVersionNumber(Connection);
                        settings.versionMessage = string.Empty;
                        ShowHidehings();
                        SendToPI();
                    }
                    else if (Value == "propertyInspectorPresent")
                    {
                        // Requests from the panel during construction, or before global settings
                        // arrive, are ignored, because the settings and dropdowns are not ready
                        // yet.
                        if (!ConstructorRunning && settings != null && GlobalSettings.IsReceived)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:OnSendToPlugin [{Connection?.ContextId} propertyInspectorPresent]");
                            IsVisibleInPropertyInspector = true;
                            SendPopupWindowToPI(GlobalSettings.NewsToDisplay(CurrentVersion, Connection));
                            PrepareThings(false);
                            ListOptionsFileController.FilesChangedEvent += ListOptionsFileController_FilesChangedEvent;
                            SaveSettings();
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Since static variables are not released after some time (Bug) it is best to clear out dynamic dropdown lists
        /// when this plugin isn't used anymore
        /// </summary>
        private bool ClearDropdowns()
        {
            // All three lists are counted, so any non-empty list still counts, whether the others
            // are null or empty.
            var Count = (settings.MidiProgramChange?.Count ?? 0) + (settings.MidiInPort?.Count ?? 0) + (settings.MidiOutPort?.Count ?? 0);
            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(ClearDropdowns)} [{Connection?.ContextId} {LogSpec()} count = {Count}]");

            settings.MidiProgramChange = new List<DisplayMidiItem>();
            settings.MidiInPort = new List<DisplayMidiItem>();
            settings.MidiOutPort = new List<DisplayMidiItem>();

            return Count > 0;
        }

        private void PrepareDropDowns()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(PrepareDropDowns)} [{Connection?.ContextId} {LogSpec()}]");
            PrepareOptionsList();
            PrepareMidiOutPort();
            PrepareMidiInPort();
            PrepareBankSelect();
        }

        private void PrepareBankSelect()
        {
            // The bank select fields in the panel are shown only while sending bank select is
            // enabled.
            settings.ShowBankSelect = settings.SendBankSelect ?? false;
        }

        private void PrepareLoggingCheckbox()
        {
            settings.enableLogging = StreamDeckLogger.MyLogger.ShouldILog;
            // LogID holds markup for display in the panel, not the raw id; the raw id is read from
            // global settings when copying.
            settings.LogID = settings.LogID = "<span class='ts-highlight4'>" + GlobalSettings.globalSettings.LogID + "</span>";
        }

        private void PrepareMidiOutPort()
        {
            settings.selectedMidiOutPort = Tools.GetOutPortList(out List<DisplayMidiItem> MyList, settings.selectedMidiOutPort, true);
            settings.MidiOutPort = MyList;
        }

        private void PrepareMidiInPort()
        {
            settings.selectedMidiInPort = Tools.GetInPortList(out List<DisplayMidiItem> MyList, settings.selectedMidiInPort, true);
            settings.MidiInPort = MyList;
        }

        private void PrepareOptionsList()
        {
            settings.MidiProgramChange = ListOptionsFileController.GetProgramChangeOptions();
            settings.MidiProgramChange.Insert(0, new DisplayMidiItem("-1", "Select...")); // Add blank item first in the list
            // If the selected program is missing from the options file, it is appended as a "Not
            // found." entry so the panel can still show the selection.
            if (!settings.MidiProgramChange.Where(c => c.InternalName == settings.selectedMidiProgramChange).Any())
            {
                // Insert the selected item if not found
                settings.MidiProgramChange.Add(new DisplayMidiItem(settings.selectedMidiProgramChange, $"[{settings.selectedMidiProgramChange}] Not found."));
            }
        }

        // Dropdowns and some file stats must for dynamic so we don't want to save that
        private void RestoreDynamicData()
        {
            if (SavedMidiProgramChange != null) settings.MidiProgramChange = SavedMidiProgramChange;
            if (SavedMidiInPort != null) settings.MidiInPort = SavedMidiInPort;
            if (SavedMidiOutPort != null) settings.MidiOutPort = SavedMidiOutPort;
            if (!string.IsNullOrWhiteSpace(SavedCycletranslationFileFilename)) settings.cycletranslationFileFilename = SavedCycletranslationFileFilename;
        }

        private void SaveDynamicData()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(SaveDynamicData)} [{Connection?.ContextId} {LogSpec()}]");
            SavedMidiProgramChange = settings.MidiProgramChange;
            SavedMidiInPort = settings.MidiInPort;
            SavedMidiOutPort = settings.MidiOutPort;
            SavedCycletranslationFileFilename = settings.cycletranslationFileFilename;

            settings.MidiProgramChange = new List<DisplayMidiItem>();
            settings.MidiInPort = new List<DisplayMidiItem>();
            settings.MidiOutPort = new List<DisplayMidiItem>();
            settings.cycletranslationFileFilename = string.Empty;
        }

        private void SetCycleTranslationFileName()
        {
            if (settings.buttonTypeCycle)
            {
                if (string.IsNullOrWhiteSpace(settings.cycletranslationFileFullPath))
                    settings.cycletranslationFileFilename = "<span class='ts-selectfile'>Click to select a file...</span>";
                else
                {
                    // MyCycleTranslationFile is set by AttachToCycleFile whenever a cycle button
                    // has a path, which must run before this method for cycle buttons.
                    if (MyCycleTranslationFile.File.IsFound)
                    {
                        if(MyCycleTranslationFile.Steps.FileOK)
                        {
                            settings.cycletranslationFileFilename = "<div class='tooltip-container'><img class='tsok'><b>" + Path.GetFileName(settings.cycletranslationFileFullPath) + "</b><div class='tooltip-content'>" + settings.cycletranslationFileFullPath + "</div></div>";
                        }
                        else
                        {
                            settings.cycletranslationFileFilename = "<div class='tooltip-container-fast'><img class='tswarning'><b>" + Path.GetFileName(settings.cycletranslationFileFullPath) + "</b><div class='tooltip-content'>" + MyCycleTranslationFile.Steps.Tooltip + "</div></div>";
                        }
                    }
                    else
                    {
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"ControlChange:CycleTranslationFile [{Connection.ContextId} Cycle translation file '{settings.cycletranslationFileFilename}' could not be found]");
                        settings.cycletranslationFileFilename = "<div class='tooltip-container-fast'><img class='tswarning'><b>" + Path.GetFileName(settings.cycletranslationFileFullPath) + "</b><div class='tooltip-content'>File not found.<br/>" + settings.cycletranslationFileFullPath + "</div></div>";
                    }
                }
            }
        }

        private void ShowHidehings()
        {
            settings.ShowNewVersionMessage = GlobalSettings.CheckIfUpdatedVersionIsAvailable(CurrentVersion, out string versionMsg);
            settings.versionMessage = settings.ShowNewVersionMessage ? versionMsg : string.Empty;

            settings.showCycle = settings.buttonTypeCycle;
            settings.showProgram = settings.buttonTypePush;
            // The switch time matters for both "Press" and "Hold"; it is hidden only for "Never".
            settings.ShowCycleDirectionSwitchTime = settings.selectedCycleManualSwitchType != "Never";

            // Cycle buttons show the in port because they follow received program changes to track
            // the current step.
            settings.showMidiIn = settings.buttonTypeCycle; // Useful for Cyclde types to inform which chanel is used (since it doesn't support changing Value)
        }

        private void ShowValue(bool threaded = false, bool forceDisplay = false, uint? state = null)
        {
            // Show state in title
            // Set key image

            if (settings.buttonTypeCycle)
            {                
                if (MyCycleTranslationFile != null)
                {
                    // A stored step is looked up again in the current file by its MIDI value, so a
                    // step saved against an older version of the file picks up that file's current
                    // image and title.
                    var Step = MyCycleTranslationFile.Steps.GetStep(settings.currentCycleStep?.MidiValue);
                    if (Step != null)
                    {
                        // In Bounce mode, reaching the first send entry forces the direction Up
                        // and reaching the last forces it Down. The arrow image then shows where
                        // the next press will go.
                        if (settings.selectedCycleType == "Bounce")
                        {
                            if (MyCycleTranslationFile.Steps.IsFirstSendEntry(Step)) // Adjust direction for Bounce
                                settings.cycleDirection = StepConverter.eCycleDirection.Up;
                            if (MyCycleTranslationFile.Steps.IsLastSendEntry(Step)) // Adjust direction for Bounce
                                settings.cycleDirection = StepConverter.eCycleDirection.Down;
                        }

                        var previewImage = ImageController.GetCycleImage(Connection.ContextId, ButtonPosition, Step.Image, MyCycleTranslationFile.Steps.DirectionUpImage, MyCycleTranslationFile.Steps.DirectionDownImage, settings.cycleDirection == StepConverter.eCycleDirection.Up);
                        SetTitle(Step.DisplayValue);
                        SetImage(previewImage);
                    }
                    else
                    {
                        SetTitle(settings.currentCycleStep?.MidiValue.ToString());
                        // Without a stored step, the image is taken from the step nearest to the
                        // last received program, searching behind the current direction first. For
                        // Up this is the nearest step at or below; the opposite side is used only
                        // when nothing lies there.
                        Step = settings.cycleDirection == StepConverter.eCycleDirection.Up ? MyCycleTranslationFile.Steps?.GetClosestStepOnOrBelow(CurrentValue) : MyCycleTranslationFile.Steps?.GetClosestStepOnOrAbove(CurrentValue);
                        if (Step == null) // Should only happen when current value is same as first/last step
                            Step = settings.cycleDirection == StepConverter.eCycleDirection.Up ? MyCycleTranslationFile.Steps?.GetClosestStepOnOrAbove(CurrentValue) : MyCycleTranslationFile.Steps?.GetClosestStepOnOrBelow(CurrentValue);
                        if (Step != null)
                        {
                            if (MyCycleTranslationFile.Steps.IsFirstSendEntry(Step) && settings.selectedCycleType == "Bounce") // Adjust direction for Bounce
                                settings.cycleDirection = StepConverter.eCycleDirection.Up;
                            if (MyCycleTranslationFile.Steps.IsLastSendEntry(Step) && settings.selectedCycleType == "Bounce") // Adjust direction for Bounce
                                settings.cycleDirection = StepConverter.eCycleDirection.Down;

                            var previewImage = ImageController.GetCycleImage(Connection.ContextId, ButtonPosition, Step.Image, MyCycleTranslationFile.Steps.DirectionUpImage, MyCycleTranslationFile.Steps.DirectionDownImage, settings.cycleDirection == StepConverter.eCycleDirection.Up);
                            SetImage(previewImage);
                        }
                    }
                }
                else
                {
                    SetTitle(settings.currentCycleStep?.MidiValue.ToString());
                    // The image is cleared only once, tracked through shownImage, to avoid
                    // repeated empty image updates.
                    if (!string.IsNullOrWhiteSpace(shownImage))
                    {
                        SetImage(string.Empty);
                        shownImage = string.Empty;
                    }
                }
            }
            else
            {
                // Push buttons leave the title and image alone unless a clear is forced, for
                // example right after switching away from cycle mode.
                if (forceDisplay)
                {
                    SetTitle(string.Empty);
                    SetImage(string.Empty);
                    shownImage = string.Empty;
                }
            }
        }

        private string shownImage = string.Empty;

        private void AttachToCycleFile()
        {
            if (settings.buttonTypeCycle && !string.IsNullOrWhiteSpace(settings.cycletranslationFileFullPath))
            {
                MyCycleTranslationFile = TranslationController.AttachToTranslationFile(Connection.ContextId, settings.cycletranslationFileFullPath, null);
            }
        }

        private void DetachFromCycleFile()
        {
            if (!string.IsNullOrWhiteSpace(settings.cycletranslationFileFullPath))
            {
                TranslationController.DetachFromTranslationFile(Connection.ContextId, settings.cycletranslationFileFullPath, null);
            }
        }

        private void IntializeFilePaths()
        {
            // Only updates if this computer knows about this remote path
            string NewPath = Tools.ReplaceKnownPaths(settings.cycletranslationFileFullPath, true);
            if (NewPath != settings.cycletranslationFileFullPath)
            {
                settings.cycletranslationFileFullPath = NewPath;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(IntializeFilePaths)} [{Connection.ContextId} Local paths updated, saving profile]");
                SaveSettings();
            }
        }

        private void ListOptionsFileController_FilesChangedEvent(WatcherChangeTypes notifyFilters, string file, string oldFile = "")
        {
            // A rename reports the former name in oldFile, so renaming the program options file to
            // or from its name also refreshes the list.
            if (file == ListOptionsFileController.PCListOptionsFileName || oldFile == ListOptionsFileController.PCListOptionsFileName)
            {
                PrepareOptionsList();
                SendToPI();
            }
        }
        private TimeSpan CycleDirectionChangePressTimespan
        {
            get
            {
                // An unparsable switch time falls back to 700 ms, which is also the default for
                // new buttons.
                if (int.TryParse(settings.CycleDirectionSwitchTime, out int intValue))
                    return TimeSpan.FromMilliseconds(intValue);
                return TimeSpan.FromMilliseconds(700);
            }
        }
        private void HandleCycleDelay(object token)
        {
            try
            {
                CancellationToken ct = (CancellationToken)token;
                // The wait ends either when the key is released, because KeyReleased cancels the
                // token, or when the switch time runs out. Only a timeout reaches the direction
                // flip below.
                System.Threading.WaitHandle.WaitAny(new[] { ct.WaitHandle }, CycleDirectionChangePressTimespan);

                if (ct.IsCancellationRequested)
                {
                    return;
                }

                // This is set before sending so that KeyReleased, running on another thread, sees
                // the hold as already handled and does not send a second step.
                CycleHandled = true;
                // Holding the key past the switch time reverses direction and sends one step in
                // the new direction; a short press sends a normal step on release instead.
                settings.cycleDirection = settings.cycleDirection == StepConverter.eCycleDirection.Up ? StepConverter.eCycleDirection.Down : StepConverter.eCycleDirection.Up;
                SendCycleStep();
            }
            catch (ThreadAbortException) // Ignore
            { }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"ProgramChange:{nameof(HandleCycleDelay)} [{Connection.ContextId} {LogSpec()} Exception:{ex.ToString()}]");
            }
        }

        private void SendCycleStep()
        {
            // The cycle type string is mapped to the behaviour enum with "Stop" and "Loop" matched
            // by name and every other value, including unexpected ones, treated as Bounce.
            // CurrentValue is passed so the next step can be found from the last program seen on
            // the connection when no current step is stored.
            var NextStepPackage = MyCycleTranslationFile?.Steps.GetNextStepToSend(settings.currentCycleStep, settings.selectedCycleType == "Stop" ? StepConverter.eCyclebehavoiur.Stop : settings.selectedCycleType == "Loop" ? StepConverter.eCyclebehavoiur.Loop : StepConverter.eCyclebehavoiur.Bounce, settings.cycleDirection, CurrentValue);
            // A null package or a null step means the list is already at its start or end under
            // the Stop behaviour, so nothing is sent and the key keeps its image.
            if (NextStepPackage?.Item1 != null)
            {
                settings.currentCycleStep = NextStepPackage.Item1;
                settings.cycleDirection = NextStepPackage.Item2;
                // The current step and direction are stored before sending, so a failed send still
                // leaves the cycle advanced; only the alert signals the failure.
                if (midiConnection.Send_ProgramChange(Channel, settings.currentCycleStep.MidiValue))
                {
                    ShowValue();
                }
                else
                {
                    Connection?.ShowAlert();
                }
            }
            // Else no change at all since we're already on end or start of list
        }

        private void SetImage(string path)
        {
            var Image = ImageCacheController2.ImageController.GetImage(Connection.ContextId, ButtonPosition, path, addBorder: false);
            imageThrottler.SetImage(Image, false);
        }

        private void SetImage(SKBitmap image)
        {
            imageThrottler.SetImage(image, false);
        }

        private void SetTitle(string title)
        {
            titleThrottler.SetTitle(title);
        }

        /// <summary>
        /// Clears current cycle-delay thread, if any is running.
        /// </summary>
        private void DisposeCycleThreadToken()
        {
            try
            {
                // The delay thread exits on cancel before touching the direction, so a release
                // always wins over a pending timeout that has not yet fired.
                cycleThreadToken?.Cancel();
                cycleThreadToken?.Dispose();
            }
            catch
            { }
        }

        /// <summary>
        /// Stream Deck button is removed
        /// </summary>
        public override void Dispose()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(Dispose)} [{Connection.ContextId} {LogSpec()}]");

            GlobalSettings.MidiStateRestoredEvent -= MidiStateRestored;
            GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;

            BackgroundScriptController.RemoveSDConnection((SDConnection)Connection);

            imageThrottler?.Dispose();
            titleThrottler?.Dispose();
            DisposeCycleThreadToken();

            // The translation file reference for this context is released on removal whatever the
            // button type.
            TranslationController.DetachFromTranslationFile(Connection.ContextId, settings.cycletranslationFileFullPath, null);
            ListOptionsFileController.FilesChangedEvent -= ListOptionsFileController_FilesChangedEvent;

            RemoveStreamDeckEvents();
            // The MIDI event handlers are unhooked inside DisconnectMidi before the connection is
            // disposed, so no late message reaches a removed button.
            DisconnectMidi();
            ((IDisposable)Connection).Dispose();
        }

        private string LogSpec()
        {
            try
            {
                if (MyCycleTranslationFile == null)
                    return $"Port({settings.selectedMidiOutPort}) Channel({settings.selectedMidiChannel}) Program({settings.selectedMidiProgramChange})";
                else
                {
                    var value = settings.currentCycleStep == null ? string.Empty : settings.currentCycleStep.MidiValue.ToString();
                    return $"Port({settings.selectedMidiOutPort}) Channel({settings.selectedMidiChannel}) Program({value})";
                }
            }
            catch
            { }
            return string.Empty;
        }

        private Task SaveGlobalSettings()
        {
            return GlobalSettings.SaveGlobalSettings(Connection);
        }

        private Task SaveSettings()
        {
            SaveDynamicData();
            // The dropdown lists and the rendered file-name markup are moved aside before
            // serializing, so the stored profile never carries them, and they are put back at once
            // so the editing panel still receives full lists. Keep SaveDynamicData, the serialize
            // call and RestoreDynamicData in this order: restoring before serializing would
            // persist the lists, and skipping the restore would send empty dropdowns to the panel.
            var task = Connection.SetSettingsAsync(JObject.FromObject(settings));
            RestoreDynamicData();
            SendToPI();
            return task;
        }

        private Task SendToPI()
        {
            // Nothing is sent while the panel for this button is closed; the panel receives the
            // full settings, dropdown lists included.
            if (IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(SendToPI)} [{Connection.ContextId} {LogSpec()}]");
                return Connection.SendToPropertyInspectorAsync(JObject.FromObject(settings));
            }
            return Task.CompletedTask;
        }

        private void SendPopupWindowToPI(string popupWindowPath)
        {
            // An empty path means there is no popup to show.
            if (IsVisibleInPropertyInspector && !string.IsNullOrEmpty(popupWindowPath))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(SendPopupWindowToPI)} [{Connection.ContextId} {popupWindowPath}]");
                Connection.SendToPropertyInspectorAsync(new JObject
                {
                    ["action"] = "showPopupWindow",
                    ["path"] = popupWindowPath,
                });
            }
        }

        /// <summary>
        /// User pressed Shift with the button
        /// </summary>
        public override void SecondActivation()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ProgramChange:{nameof(SecondActivation)} [{Connection.ContextId} {LogSpec()}]");
            ShowValue(true);
        }
        #endregion
    }
}
