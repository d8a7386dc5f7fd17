using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BarRaider.SdTools;
using BarRaider.SdTools.Communication.SDEvents;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Wrappers;
using Midi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using StreamDeck_Midi.Script;
using StreamDeckLogger;
using Throttler;

namespace StreamDeck_Midi
{
    [PluginActionId("se.torrenia.midi.msc")]
    public class PluginActionMSC : KeypadBase
    {
        #region PluginSettings

        private class PluginSettings : ILogSettings
        {
            public static PluginSettings CreateDefaultSettings()
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, "MSC:PluginSettings");
                PluginSettings instance = new PluginSettings
                {
                    deviceID = "0",
                    selectedCommand = "01",
                    selectedCommandFormat = "10",
                    selectedTimecodeFormat = "11",
                    macro = "0",
                    controlNumber = "0",
                    controlValue = "0",
                    timeCode = "0:00:00:00/00",
                    qNumber = "",
                    qPath = "",
                    qList = "",
                    selectedMidiOutPort = Midi.MidiController.MidiOutDefaultPort,
                    selectedMidiChannel = "1",
                };
                return instance;
            }

            [JsonProperty(PropertyName = "i9")]
            public bool ShowNewVersionMessage { get; set; }

            [JsonProperty(PropertyName = "i9h")]
            public string versionMessage { get; set; }

            [JsonProperty(PropertyName = "id")]
            public string deviceID { get; set; }

            [JsonProperty(PropertyName = "mc")]
            public List<DisplayMidiItem> MidiChannel { get; set; }

            [JsonProperty(PropertyName = "smc")]
            public string selectedMidiChannel { get; set; }

            [JsonProperty(PropertyName = "scf")]
            public string selectedCommandFormat { get; set; }

            [JsonProperty(PropertyName = "cf")]
            public List<DisplayMidiItem> CommandFormat { get; set; }

            [JsonProperty(PropertyName = "co")]
            public List<DisplayMidiItem> Command { get; set; }

            [JsonProperty(PropertyName = "sco")]
            public string selectedCommand { get; set; }

            [JsonProperty(PropertyName = "tcf")]
            public List<DisplayMidiItem> TimecodeFormat { get; set; }

            [JsonProperty(PropertyName = "stcf")]
            public string selectedTimecodeFormat { get; set; }

            [JsonProperty(PropertyName = "mo")]
            public List<DisplayMidiItem> MidiOutPort { get; set; }

            [JsonProperty(PropertyName = "smo")]
            public string selectedMidiOutPort { get; set; }

            [JsonProperty(PropertyName = "el")]
            public bool enableLogging { get; set; }

            [JsonProperty(PropertyName = "shc")]
            public bool showcontrol { get; set; }

            [JsonProperty(PropertyName = "cv")]
            public string controlValue { get; set; }

            [JsonProperty(PropertyName = "cn")]
            public string controlNumber { get; set; }

            [JsonProperty(PropertyName = "sq")]
            public bool showq { get; set; }

            [JsonProperty(PropertyName = "qp")]
            public string qPath { get; set; }

            [JsonProperty(PropertyName = "sqp")]
            public bool showqPath { get; set; }

            /// <summary>
            /// Computed inverses let the panel bind "not available" labels without separate state.
            /// They are serialized but never read back.
            /// </summary>
            [JsonProperty(PropertyName = "sqpna")]
            public bool showqPathNA { get { return !showqPath; } }

            [JsonProperty(PropertyName = "ql")]
            public string qList { get; set; }

            [JsonProperty(PropertyName = "sql")]
            public bool showqList { get; set; }

            [JsonProperty(PropertyName = "sqlna")]
            public bool showqListNA { get { return !showqList; } }

            [JsonProperty(PropertyName = "qn")]
            public string qNumber { get; set; }

            [JsonProperty(PropertyName = "sqn")]
            public bool showqNumber { get; set; }

            [JsonProperty(PropertyName = "sqnna")]
            public bool showqNumberNA { get { return !showqNumber; } }

            [JsonProperty(PropertyName = "tc")]
            public string timeCode { get; set; }

            [JsonProperty(PropertyName = "shtc")]
            public bool showtimeCode { get; set; }

            [JsonProperty(PropertyName = "setc")]
            public bool sendTimeCode { get; set; }

            [JsonProperty(PropertyName = "sstc")]
            public bool showsendTimeCode { get; set; }

            [JsonProperty(PropertyName = "mac")]
            public string macro { get; set; }

            [JsonProperty(PropertyName = "smac")]
            public bool showmacro { get; set; }

            [JsonProperty(PropertyName = "qlna")]
            public string qListNA { get; set; }

            [JsonProperty(PropertyName = "qpna")]
            public string qPathNA { get; set; }

            [JsonProperty(PropertyName = "pv")]
            public string pluginVersion { get; set; }

            [JsonProperty(PropertyName = "lid")]
            public string LogID { get; set; }
        }

        private class PluginSettings_Old
        {
            public static PluginSettings_Old CreateDefaultSettings()
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, "MSC:PluginSettings_Old");
                PluginSettings_Old instance = new PluginSettings_Old
                {
                    deviceID = "0",
                    selectedCommand = "01",
                    selectedCommandFormat = "10",
                    selectedTimecodeFormat = "11",
                    macro = "0",
                    controlNumber = "0",
                    controlValue = "0",
                    timeCode = "0:00:00:00/00",
                    qNumber = "",
                    qPath = "",
                    qList = ""
                };
                return instance;
            }

            [JsonProperty(PropertyName = "deviceID")]
            public string deviceID { get; set; }

            [JsonProperty(PropertyName = "MidiChannel")]
            public List<DisplayMidiItem> MidiChannel { get; set; }

            [JsonProperty(PropertyName = "selectedMidiChannel")]
            public string selectedMidiChannel { get; set; }

            [JsonProperty(PropertyName = "selectedCommandFormat")]
            public string selectedCommandFormat { get; set; }

            [JsonProperty(PropertyName = "CommandFormat")]
            public List<DisplayMidiItem> CommandFormat { get; set; }

            [JsonProperty(PropertyName = "Command")]
            public List<DisplayMidiItem> Command { get; set; }

            [JsonProperty(PropertyName = "selectedCommand")]
            public string selectedCommand { get; set; }

            [JsonProperty(PropertyName = "TimecodeFormat")]
            public List<DisplayMidiItem> TimecodeFormat { get; set; }

            [JsonProperty(PropertyName = "selectedTimecodeFormat")]
            public string selectedTimecodeFormat { get; set; }

            [JsonProperty(PropertyName = "MidiOutPort")]
            public List<DisplayMidiItem> MidiOutPort { get; set; }

            [JsonProperty(PropertyName = "selectedMidiOutPort")]
            public string selectedMidiOutPort { get; set; }

            [JsonProperty(PropertyName = "MidiInPort")]
            public List<DisplayMidiItem> MidiInPort { get; set; }

            [JsonProperty(PropertyName = "selectedMidiInPort")]
            public string selectedMidiInPort { get; set; }

            [JsonProperty(PropertyName = "showMidiIn")]
            public bool showMidiIn { get; set; }

            [JsonProperty(PropertyName = "enableLogging")]
            public bool enableLogging { get; set; }

            [JsonProperty(PropertyName = "showcontrol")]
            public bool showcontrol { get; set; }

            [JsonProperty(PropertyName = "controlValue")]
            public string controlValue { get; set; }

            [JsonProperty(PropertyName = "controlNumber")]
            public string controlNumber { get; set; }

            [JsonProperty(PropertyName = "showq")]
            public bool showq { get; set; }

            [JsonProperty(PropertyName = "qPath")]
            public string qPath { get; set; }

            [JsonProperty(PropertyName = "showqPath")]
            public bool showqPath { get; set; }

            [JsonProperty(PropertyName = "showqPathNA")]
            public bool showqPathNA { get { return !showqPath; } }

            [JsonProperty(PropertyName = "qList")]
            public string qList { get; set; }

            [JsonProperty(PropertyName = "showqList")]
            public bool showqList { get; set; }

            [JsonProperty(PropertyName = "showqListNA")]
            public bool showqListNA { get { return !showqList; } }

            [JsonProperty(PropertyName = "qNumber")]
            public string qNumber { get; set; }

            [JsonProperty(PropertyName = "showqNumber")]
            public bool showqNumber { get; set; }

            [JsonProperty(PropertyName = "showqNumberNA")]
            public bool showqNumberNA { get { return !showqNumber; } }

            [JsonProperty(PropertyName = "timeCode")]
            public string timeCode { get; set; }

            [JsonProperty(PropertyName = "showtimeCode")]
            public bool showtimeCode { get; set; }

            [JsonProperty(PropertyName = "sendTimeCode")]
            public bool sendTimeCode { get; set; }

            [JsonProperty(PropertyName = "showsendTimeCode")]
            public bool showsendTimeCode { get; set; }

            [JsonProperty(PropertyName = "macro")]
            public string macro { get; set; }

            [JsonProperty(PropertyName = "showmacro")]
            public bool showmacro { get; set; }

            [JsonProperty(PropertyName = "qListNA")]
            public string qListNA { get; set; }

            [JsonProperty(PropertyName = "qPathNA")]
            public string qPathNA { get; set; }

            [JsonProperty(PropertyName = "showPopupWindow")]
            public string showPopupWindow { get; set; }

            [JsonProperty(PropertyName = "pv")]
            public string pluginVersion { get; set; }
        }
        #endregion

        #region Private Variables

        // Connection stuff
        private PluginSettings settings;
        private string CurrentVersion = null;

        // Button holding information
        private string ButtonPosition = null;
        private bool IsVisibleInPropertyInspector = false;
        private bool IsInMultiAction = false;
        private bool NewInstance = false;
        private int Row = 0;
        private int Column = 0;
        private bool ConstructorRunning = true;

        string shownImage = string.Empty;

        private static string NumbersColonAndSlash = ":/0123456789";
        private static string NumbersAndDot = ".0123456789";
        private static string Numbers = "0123456789";

        private ImageThrottler imageThrottler;
        private TitleThrottler titleThrottler;

        private Midi.Connection midiConnection = null;

        /// <summary>
        /// Falls back to channel 1 when the stored channel is not numeric.
        /// </summary>
        private int iChannel { get { if (int.TryParse(settings.selectedMidiChannel, out int i)) return i; else return 1; } }

        private string MidiIn { get { return MidiController.NoMidiInput; } } // Since we never use the MIDI In, this prevents an error msg

        private string MidiOut { get { return Tools.GetPort(settings.selectedMidiOutPort); } }

        #endregion

        #region constructor, destructor

        public PluginActionMSC(SDConnection connection, InitialPayload payload) : base(connection, payload)
        {
            try
            {
                ConstructorRunning = true;
                MyLogger.LogFirstStart(payload, "Midi");

                CurrentVersion = payload.DeviceInfo.Plugin.Version;

                Stopwatch sw0 = new Stopwatch();
                sw0.Start();

                Tools.SetPosition(payload, ref Row, ref Column, ref IsInMultiAction, ref ButtonPosition);

                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:Constructor start [{connection.ContextId} {ButtonPosition}]");

                GlobalSettings.Initialize(connection);

                Throttle.ReportConstructor();

                imageThrottler = new ImageThrottler(connection, ButtonPosition);
                titleThrottler = new TitleThrottler(connection, ButtonPosition);

                VersionController.Initialize();
                BackgroundScriptController.AddSDConnection(connection);

                bool convertedOldSettings = false;
                if ((payload.Settings == null) || (payload.Settings.Count == 0))
                { // New instance

                    settings = PluginSettings.CreateDefaultSettings();
                    settings.pluginVersion = CurrentVersion;
                    NewInstance = true;
                }
                else
                { // Existing
                    // Settings saved under the old long JSON names deserialize here with
                    // selectedMidiChannel empty. That is the signal used to try the old-format
                    // conversion.
                    settings = payload.Settings.ToObject<PluginSettings>();
                    settings.pluginVersion = CurrentVersion;

                    if (string.IsNullOrEmpty(settings.selectedMidiChannel))
                        convertedOldSettings = ConvertOldSettings(payload);

                    MigrateSettings();

                    GlobalSettings.SetExistingButtonsPresent();
                }

                if (GlobalSettings.IsReceived)
                    GlobalSettingsChanged(true);

                GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;

                ConnectMidi();

                // Single '|' so ClearDropdowns always runs, even when conversion already requires
                // a save.
                if (ClearDropdowns() | convertedOldSettings)
                    SaveSettings();

                AddStreamDeckEvents();

                GlobalSettings.MidiStateRestoredEvent += MidiStateRestored;

                sw0.Stop();

                if (MyLogger.ShouldILog)
                {
                    TracingLevel tl = TracingLevel.INFO;
                    MyLogger.Log(tl, $"MSC:Constructor end [{connection.ContextId} {LogSpec()} - {ButtonPosition} Elapsed:{sw0.Elapsed.TotalMilliseconds.ToString(CultureInfo.CurrentCulture)} ms]");
                }

                Throttle.ReportConstructorEnd();
            }
            catch (Exception e)
            {
                MyLogger.Log(TracingLevel.FATAL, $"MSC:Constructor [{Connection.ContextId}:Exception:{e.ToString()}]");
            }
            ConstructorRunning = false;
        }

        #endregion

        /// <summary>
        /// Rewrites the older "_::" port prefix into the current port naming so the saved port
        /// still resolves.
        /// </summary>
        private void MigrateSettings()
        {
            if (settings.selectedMidiOutPort?.Contains("_::") == true)
            {
                settings.selectedMidiOutPort = settings.selectedMidiOutPort.Replace("_::", "Plugin-Internal Port ");
            }
        }

        /// <summary>
        /// Always disposes any open connection first, so at most one connection per key exists and
        /// the port-change handler is subscribed once.
        /// </summary>
        private void ConnectMidi()
        {
            if (midiConnection != null)
                DisconnectMidi();

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:ConnectMidi [{Connection.ContextId} connecting {MidiOut}]");
            // MIDI In is fixed to "no input", as noted on the MidiIn property.
            midiConnection = new Midi.Connection(Connection.ContextId, MidiIn, MidiOut, true);
            midiConnection.MidiPorts_StateChangedEvent += PortChangedEvent;
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:ConnectMidi [{Connection.ContextId} connected {MidiOut}]");
        }

        private void DisconnectMidi()
        {
            if (midiConnection != null)
            {
                string cIn = midiConnection.MidiIn;
                string cOut = midiConnection.MidiOut;
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:DisconnectMidi [{Connection.ContextId} disconnecting {cIn}/{cOut}]");
                midiConnection.MidiPorts_StateChangedEvent -= PortChangedEvent;
                midiConnection.Dispose();
                midiConnection = null;
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:DisconnectMidi [{Connection.ContextId} disconnected {cIn}/{cOut}]");
            }
        }

        /// <summary>
        /// Copies every field from the old long-name format into a fresh default instance. Returns
        /// false, leaving settings untouched, when the old data has no channel either.
        /// </summary>
        private bool ConvertOldSettings(InitialPayload payload)
        {
            bool foundsomething = false;

            PluginSettings_Old settings_old = payload.Settings.ToObject<PluginSettings_Old>();

            if (!string.IsNullOrEmpty(settings_old.selectedMidiChannel))
            {
                settings = PluginSettings.CreateDefaultSettings();
                settings.pluginVersion = CurrentVersion;
                settings.Command = settings_old.Command;
                settings.CommandFormat = settings_old.CommandFormat?.ToList();
                settings.controlNumber = settings_old.controlNumber;
                settings.controlValue = settings_old.controlValue;
                settings.deviceID = settings_old.deviceID;
                settings.enableLogging = settings_old.enableLogging;
                settings.macro = settings_old.macro;
                settings.MidiChannel = settings_old.MidiChannel?.ToList();
                settings.MidiOutPort = settings_old.MidiOutPort?.ToList();
                settings.qList = settings_old.qList;
                settings.qListNA = settings_old.qListNA;
                settings.qNumber = settings_old.qNumber;
                settings.qPath = settings_old.qPath;
                settings.qPathNA = settings_old.qPathNA;
                settings.selectedCommand = settings_old.selectedCommand;
                settings.selectedCommandFormat = settings_old.selectedCommandFormat;
                settings.selectedMidiChannel = settings_old.selectedMidiChannel;
                settings.selectedMidiOutPort = settings_old.selectedMidiOutPort;
                settings.selectedTimecodeFormat = settings_old.selectedTimecodeFormat;
                settings.sendTimeCode = settings_old.sendTimeCode;
                settings.showcontrol = settings_old.showcontrol;
                settings.showmacro = settings_old.showmacro;
                settings.showq = settings_old.showq;
                settings.showqList = settings_old.showqList;
                settings.showqNumber = settings_old.showqNumber;
                settings.showqPath = settings_old.showqPath;
                settings.showsendTimeCode = settings_old.showsendTimeCode;
                settings.showtimeCode = settings_old.showtimeCode;
                settings.timeCode = settings_old.timeCode;
                settings.TimecodeFormat = settings_old.TimecodeFormat?.ToList();

                foundsomething = true;
            }


            return foundsomething;

        }

        /// <summary>
        /// Only forceDisplay does anything: it clears title and image. This key shows no value of
        /// its own.
        /// </summary>
        private void ShowValue(bool threaded = false, bool forceDisplay = false, uint? state = null)
        {
            if (forceDisplay)
            { // Clean everything
                SetTitle(string.Empty);
                SetImage(string.Empty);
            }
        }

        private void SetImage(string path)
        {
            SKBitmap image = ImageCacheController2.ImageController.GetImage(Connection.ContextId, ButtonPosition, path);
            imageThrottler.SetImage(image);
        }

        private void SetImage(SKBitmap image)
        {
            imageThrottler.SetImage(image);
        }

        private void SetTitle(string title)
        {
            titleThrottler.SetTitle(title);
        }

        #region StreamDeck event handlers

        private void AddStreamDeckEvents()
        {
            RemoveStreamDeckEvents();

            Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear += StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin += StreamDeckConnection_OnSendToPlugin;
        }

        private void RemoveStreamDeckEvents()
        {
            Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear -= StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin -= StreamDeckConnection_OnSendToPlugin;
        }

        #endregion

        private void MidiStateRestored()
        {
            ShowValue(threaded: true, forceDisplay: false);
        }

        /// <summary>
        /// Runs from the constructor when global settings are already received, and on every later
        /// global change. For a brand-new key only, it adopts the shared MSC port and channel as
        /// defaults before NewInstance is cleared at the end.
        /// </summary>
        private void GlobalSettingsChanged(bool constructorcall = false)
        {
            bool globalsettingschanged = false;
            bool midisettingschanged = false;

            if (NewInstance) // Only do this once before first loading
            {
                if (settings.selectedMidiOutPort != GlobalSettings.globalSettings.selectedMSCMidiOutPort)
                {
                    globalsettingschanged = true;
                    settings.selectedMidiOutPort = GlobalSettings.globalSettings.selectedMSCMidiOutPort;
                    if (IsVisibleInPropertyInspector)
                        PrepareMidiOutPort();
                }
                if (settings.selectedMidiChannel != GlobalSettings.globalSettings.selectedMSCMidiChannel)
                {
                    globalsettingschanged = true;
                    settings.selectedMidiChannel = GlobalSettings.globalSettings.selectedMSCMidiChannel;
                }
            }

            // Ports prefixed "GlobalPort_" resolve through shared settings, so a global change can
            // move the actual output. Reconnect when the resolved port differs from the open one.
            if(settings.selectedMidiOutPort?.StartsWith("GlobalPort_") == true)
            { // We use the Global settings as well
                if(MidiOut != midiConnection?.MidiOut)
                {
                    midisettingschanged = true;
                    globalsettingschanged = true;
                }
            }

            // During construction ConnectMidi is called right after, so reconnecting here would
            // open the port twice.
            if (midisettingschanged && !constructorcall)
            {
                ConnectMidi();
            }

            if (globalsettingschanged && IsVisibleInPropertyInspector)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:GlobalSettingsChanged [{Connection.ContextId} {LogSpec()} - selectedMidiOutPort({settings.selectedMidiOutPort}) selectedMidiChannel({settings.selectedMidiChannel})]");
                SendToPI();
            }
            NewInstance = false;
        }

        private void StreamDeckConnection_OnSendToPlugin(object sender, SDEventReceivedEventArgs<SendToPlugin> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                var obj = e.Event.Payload.Children().ToList();

                foreach (var child in obj)
                {

                    JProperty prop = (JProperty)child;
                    string param = prop.Name;
                    string value = prop.Value.ToObject<string>();

                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"MSC:OnSendToPlugin [{Connection?.ContextId} {param} : {value}]");

                    if (param == "ViewLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        MyLogger.OpenLogFile();
                    }
                    else if (param == "ClearLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        MyLogger.ClearLogFile();
                    }
                    else if (param == "UploadLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        // Blocks this handler until the upload finishes.
                        FileStorage.UploadLogFileAsync(Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait();
                    }
                    else if (param == "Copy")
                    {
                        if (value == "lid")
                        {
                            TextCopy.ClipboardService.SetText(GlobalSettings.globalSettings.LogID);
                        }
                    }
                    else if (param.StartsWith("num_"))
                    {
                        IsVisibleInPropertyInspector = true;
                        string plminus = prop.Value.ToObject<string>();

                        if (param == "num_deviceID") settings.deviceID = AddSubtractNum(plminus, settings.deviceID, 0, 127);
                        else if (param == "num_controlNumber") settings.controlNumber = AddSubtractNum(plminus, settings.controlNumber, 0, 16383);
                        else if (param == "num_controlValue") settings.controlValue = AddSubtractNum(plminus, settings.controlValue, 0, 16383);
                        else if (param == "num_macro") settings.macro = AddSubtractNum(plminus, settings.macro, 0, 127);

                        SaveSettings();
                    }
                    else if (param == "LogFileInformation")
                    {
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("LogFileInformation.html");
                    }
                    else if (param == "ok")
                    {
                        GlobalSettings.SetAcknowledgedVersionNumber(Connection);
                        settings.versionMessage = string.Empty;
                        ShowHideSection();
                        SendToPI();
                    }
                    else if (value == "propertyInspectorPresent")
                    {
                        // The panel can announce itself before construction or global settings are
                        // done. Filling it then would send incomplete data.
                        if (!ConstructorRunning && settings != null && GlobalSettings.IsReceived)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, "MSC:OnSendToPlugin [" + Connection?.ContextId + " propertyInspectorPresent]");
                            IsVisibleInPropertyInspector = true;
                            SendPopupWindowToPI(GlobalSettings.NewsToDisplay(CurrentVersion, Connection));

                            PrepareThings(false);

                            SaveSettings();
                        }
                    }
                }
            }
        }

        private void ShowHideSection()
        {
            settings.ShowNewVersionMessage = GlobalSettings.CheckIfUpdatedVersionIsAvailable(CurrentVersion, out string versionMessage);
            settings.versionMessage = (settings.ShowNewVersionMessage) ? versionMessage : string.Empty;
        }

        private void StreamDeckConnection_OnPropertyInspectorDidDisappear(object sender, SDEventReceivedEventArgs<PropertyInspectorDidDisappearEvent> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, "MSC:OnPIDidDisappear [" + Connection?.ContextId + "]");
                IsVisibleInPropertyInspector = false;
                SaveSettings();
            }
        }

        private void PrepareThings(bool sendToPI = true)
        {
            PrepareLoggingCheckbox();
            PrepareDropDowns();
            PrepareQfields();
            ShowHideSection();
            if (sendToPI)
                SendToPI();
        }

        private void PortChangedEvent(string port, bool isInput, bool portExists)
        {
            PrepareMidiOutPort();
            SendToPI();
        }

        #region PI methods

        /// <summary>
        /// Steps a numeric field with wraparound. "-" on minValue gives maxValue, and "+" on
        /// maxValue gives minValue. Unparseable text counts as 0, so "+" on it gives 1. Any value
        /// other than "+" decrements.
        /// </summary>
        private string AddSubtractNum(string pluminus, string field, int minValue, int maxValue)
        {
            int.TryParse(field, out int value);

            if (pluminus == "+") value++; else value--;
            if (value < minValue) value = maxValue;
            if (value > maxValue) value = minValue;

            return value.ToString();
        }

        private void PrepareDropDowns()
        {
            PrepareMidiOutPort();
        }

        /// <summary>
        /// Port lists are rebuilt on demand. Returns true if a stored list was dropped, so the
        /// caller saves the cleaned settings.
        /// </summary>
        private bool ClearDropdowns()
        {
            bool r = (settings.MidiOutPort?.Count ?? 0) > 0;
            settings.MidiOutPort = new List<DisplayMidiItem>();
            return r;
        }

        List<DisplayMidiItem> SavedMidiOutPort = null;

        private void SaveDynamicData()
        {
            SavedMidiOutPort = settings.MidiOutPort;
            settings.MidiOutPort = new List<DisplayMidiItem>();
        }

        private void RestoreDynamicData()
        {
            if (SavedMidiOutPort != null)
                settings.MidiOutPort = SavedMidiOutPort;
        }

        private void PrepareLoggingCheckbox()
        {
            settings.enableLogging = MyLogger.ShouldILog;
            // Wraps the shared log ID in markup for display in the panel.
            settings.LogID = settings.LogID = "<span class='ts-highlight4'>" + GlobalSettings.globalSettings.LogID + "</span>";
        }

        private void PrepareMidiOutPort()
        {
            settings.selectedMidiOutPort = Tools.GetOutPortList(out List<DisplayMidiItem> res, settings.selectedMidiOutPort, false);
            settings.MidiOutPort = res;
        }

        /// <summary>
        /// Decides which inputs the panel shows for the selected command. Cue list appears only
        /// after a cue number is entered, and path only after a list, when those fields exist. "--"
        /// marks a field that is waiting on the previous one, and "N/A" or "NA" marks a field the
        /// command lacks.
        /// </summary>
        private void PrepareQfields()
        {
            var mscCommandValue = MSCCommand.Commands.Where(c => c.MidiCommand == settings.selectedCommand).FirstOrDefault();

            if (mscCommandValue != null)
            {
                settings.showq = (mscCommandValue.QNumberPresent || mscCommandValue.QPathPresent || mscCommandValue.QListPresent);
                settings.showqNumber = mscCommandValue.QNumberPresent;

                if (mscCommandValue.QListPresent)
                {
                    if (mscCommandValue.QNumberPresent)
                    {
                        if (string.IsNullOrWhiteSpace(settings.qNumber))
                        {
                            settings.showqList = false;
                            settings.qListNA = "--";
                        }
                        else
                        {
                            settings.showqList = true;
                        }
                    }
                    else
                    {
                        settings.showqList = true;
                    }
                }
                else
                {
                    settings.showqList = false;
                    settings.qListNA = "N/A";
                }

                if (mscCommandValue.QPathPresent)
                {
                    if (mscCommandValue.QListPresent)
                    {
                        if ((settings.showqList && string.IsNullOrWhiteSpace(settings.qList)) || // q list is shown but has no value
                            !settings.showqList) // q list is not shown
                        { // Hide q path
                            settings.showqPath = false;
                            settings.qPathNA = "--";
                        }
                        else
                        { // Show q path
                            settings.showqPath = true;
                        }
                    }
                    else
                    {
                        settings.showqPath = true;
                    }
                }
                else
                {
                    settings.showqPath = false;
                    settings.qPathNA = "NA";
                }

                settings.showcontrol = mscCommandValue.ControlNumberPresent || mscCommandValue.ControlValuePresent;
                settings.showmacro = mscCommandValue.MacroPresent;
                settings.showsendTimeCode = mscCommandValue.SendTimeCodePresent;
                settings.showtimeCode = mscCommandValue.TimeCodePresent;

            }
        }

        #endregion

        #region Utility methods

        private string LogSpec()
        {
            return $"Port({settings.selectedMidiOutPort}) Channel({settings.selectedMidiChannel}))";
        }

        /// <summary>
        /// Blank counts as valid here and in the timecode check, allowing a field to be cleared.
        /// OnlyNumbers treats blank as invalid.
        /// </summary>
        private bool OnlyNumbersAndDots(string value)
        { // Used for validation

            if (string.IsNullOrWhiteSpace(value)) return true;

            for (int i = 0; i < value.Length; i++)
            {
                if (!NumbersAndDot.Contains(value.Substring(i, 1))) return false;
            }
            return true;
        }

        private bool OnlyNumbers(string value)
        { // Used for validation

            if (string.IsNullOrWhiteSpace(value)) return false;

            for (int i = 0; i < value.Length; i++)
            {
                if (!Numbers.Contains(value.Substring(i, 1))) return false;
            }
            return true;
        }

        private bool OnlyNumbersColonAndSlash(string value)
        { // Used for validation

            if (string.IsNullOrWhiteSpace(value)) return true;

            for (int i = 0; i < value.Length; i++)
            {
                if (!NumbersColonAndSlash.Contains(value.Substring(i, 1))) return false;
            }
            return true;
        }

        #endregion

        #region Building sysex

        /// <summary>
        /// Frame layout: F0 7F &lt;device&gt; 02 &lt;command format&gt; &lt;command&gt; [macro]
        /// [control number, control value] [timecode] [cue number 00 list 00 path] F7. If the
        /// selected command is not found in MSCCommand.Commands, an empty list is returned and
        /// nothing framed is sent.
        /// </summary>
        private List<byte> BuildSysex()
        {
            List<byte> sysex = new List<byte>();
            var mscCommandValue = MSCCommand.Commands.Where(c => c.MidiCommand == settings.selectedCommand).FirstOrDefault();

            if (mscCommandValue != null)
            {
                sysex.Add((byte)0xF0); // SysEx start-byte   
                sysex.Add((byte)0x7F); // SysEx realtime

                // When deviceID does not parse as a byte it stays 0. The property panel steps it
                // only within 0..127 through num_deviceID.
                byte.TryParse(settings.deviceID, out byte deviceID);
                sysex.Add(deviceID);     // DeviceID   
                sysex.Add((byte)0x02); // MSC

                // Command format and command are stored as hex text. For example "10" parses to
                // 0x10 and "01" to 0x01, while deviceID above is parsed as decimal.
                byte.TryParse(settings.selectedCommandFormat, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte selectedCommandFormat);
                sysex.Add(selectedCommandFormat);   // Command Format Commands

                byte.TryParse(settings.selectedCommand, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte selectedCommand);
                sysex.Add(selectedCommand);         // Command

                // The append order is macro, control, timecode, then cue fields. Each builder
                // returns an empty list when its field does not apply to the command, so
                // reordering these calls changes the byte layout the receiver expects.
                sysex.AddRange(BuildMacro(mscCommandValue));
                sysex.AddRange(BuildControl(mscCommandValue));
                sysex.AddRange(BuildTimeCode(mscCommandValue));
                sysex.AddRange(BuildQNumbers(mscCommandValue));

                sysex.Add((byte)0xF7); // SysEx end-byte   
            }

            return sysex;
        }

        private List<byte> BuildMacro(MSCCommand command)
        {
            List<byte> sysex = new List<byte>();
            if (command.MacroPresent)
            {
                sysex.Add(GetByteFromField(settings.macro));
            }
            return sysex;
        }

        private static byte GetByteFromField(string field)
        {
            if (string.IsNullOrWhiteSpace(field)) return 0x00;

            try
            {
                return Convert.ToByte(field.Trim());
            }
            catch
            {
                return 0x00;
            }
        }

        /// <summary>
        /// Each present value is written as two 7-bit bytes, low byte first. For example 300
        /// becomes 2C 02. Typed values are checked only to be digits, so bits above the 14th are
        /// dropped.
        /// </summary>
        private List<byte> BuildControl(MSCCommand command)
        {
            List<byte> sysex = new List<byte>();
            if (command.ControlNumberPresent)
            {
                // Trim would throw on a null controlNumber. Defaults and the migration path
                // normally supply a string.
                if (int.TryParse(settings.controlNumber.Trim(), out int controlnumber))
                {
                    sysex.Add((byte)((controlnumber >> 0) & 0x7F));
                    sysex.Add((byte)((controlnumber >> 7) & 0x7F));
                }
                else
                { // Fell back to 0
                    sysex.Add((byte)0x00);
                    sysex.Add((byte)0x00);
                }
            }

            if (command.ControlValuePresent)
            {
                if (int.TryParse(settings.controlValue.Trim(), out int controlvalue))
                {
                    sysex.Add((byte)((controlvalue >> 0) & 0x7F));
                    sysex.Add((byte)((controlvalue >> 7) & 0x7F));
                }
                else
                { // Fell back to 0
                    sysex.Add((byte)0x00);
                    sysex.Add((byte)0x00);
                }
            }

            return sysex;
        }

        /// <summary>
        /// Cue number, list and path are sent as ASCII text, each separated by a single 0x00 byte.
        /// A separator is added only when the following field is shown and non-blank, so a trailing
        /// empty field adds no byte. For example, number "1.5" with list "2" gives 31 2E 35 00 32.
        /// </summary>
        private List<byte> BuildQNumbers(MSCCommand command)
        {
            List<byte> sysex = new List<byte>();
            if (command.QPresent)
            {
                if (settings.showqNumber)
                {
                    // Null from GetQBytes, meaning the field is blank or conversion failed, simply
                    // appends nothing.
                    var bytes = GetQBytes(settings.qNumber);
                    if (bytes != null)
                        sysex.AddRange(bytes);

                    if (settings.showqList && !string.IsNullOrWhiteSpace(settings.qList)) sysex.Add(0x00);
                }

                if (settings.showqList)
                {
                    var bytes = GetQBytes(settings.qList);
                    if (bytes != null)
                        sysex.AddRange(bytes);

                    if (settings.showqPath && !string.IsNullOrWhiteSpace(settings.qPath)) sysex.Add(0x00);
                }

                if (settings.showqPath)
                {
                    var bytes = GetQBytes(settings.qPath);
                    if (bytes != null)
                        sysex.AddRange(bytes);
                }
            }
            return sysex;
        }

        /// <summary>
        /// Converts UTF-16 text to ASCII bytes, so characters outside ASCII become the encoder's
        /// replacement byte. Input validation only lets digits and dots through. The inner "0"
        /// fallback is never reached because blank input already returns null above.
        /// </summary>
        private static List<byte> GetQBytes(string unicodeString)
        {
            if (string.IsNullOrWhiteSpace(unicodeString)) return null;
            try
            {
                var ascii = Encoding.ASCII;
                var unicode = Encoding.Unicode;

                var s = string.IsNullOrWhiteSpace(unicodeString) ? "0" : unicodeString;

                var unicodeBytes = unicode.GetBytes(s);
                var asciiBytes = Encoding.Convert(unicode, ascii, unicodeBytes);

                return asciiBytes.ToList();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Timecode text is split on ':' and '/', so "1:02:03:04/05" gives hours 1, minutes 2,
        /// seconds 3, frames 4 and subframes 5. Missing parts become 0, as does any part that fails
        /// to parse as a byte. The frame-rate code is ORed into bits 5-6 of the hours byte.
        /// </summary>
        private List<byte> BuildTimeCode(MSCCommand command)
        {
            List<byte> sysex = new List<byte>();
            if (command.TimeCodePresent)
            {
                // Commands without a send-timecode option always carry timecode. Commands that
                // have the option include it only when sendTimeCode is ticked.
                if ((command.SendTimeCodePresent && settings.sendTimeCode) || !command.SendTimeCodePresent)
                {
                    var token = settings.timeCode.Split(":/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    string hour = token.Length > 0 ? token[0] : "0";
                    string minute = token.Length > 1 ? token[1] : "0";
                    string second = token.Length > 2 ? token[2] : "0";
                    string frame = token.Length > 3 ? token[3] : "0";
                    string subframe = token.Length > 4 ? token[4] : "0";

                    byte.TryParse(hour, out byte hours);
                    byte.TryParse(minute, out byte minutes);
                    byte.TryParse(second, out byte seconds);
                    byte.TryParse(frame, out byte frames);
                    byte.TryParse(subframe, out byte subframes);

                    // For example, format "01" with hour 1 gives 0x21. An unknown format code
                    // leaves hours unchanged, which is the same as format "00".
                    switch (settings.selectedTimecodeFormat)
                    {
                        case "00":
                            { // 24 FPS (Film, or TC converted from Film)
                                break;
                            }
                        case "01":
                            { // 25 FPS (PAL, SECAM, or TC converted from PAL)
                                hours |= 0x20;
                                break;
                            }
                        case "10":
                            { // 30 FPS DROP
                                hours |= 0x40;
                                break;
                            }
                        case "11":
                            { // 30 FPS NDROP
                                hours |= 0x60;
                                break;
                            }
                    }
                    sysex.Add(hours);
                    sysex.Add(minutes);
                    sysex.Add(seconds);
                    sysex.Add(frames);
                    sysex.Add(subframes);
                }
            }
            return sysex;
        }

        #endregion

        #region Saving Settings and SendToPI

        /// <summary>
        /// The MidiOutPort list is blanked while persisting so the port dropdown is not stored in
        /// the key settings, then restored for the panel. SetSettingsAsync is given an object
        /// serialized before the restore, so the order of these three steps matters.
        /// </summary>
        private Task SaveSettings()
        {
            SaveDynamicData();
            Task t = Connection.SetSettingsAsync(JObject.FromObject(settings));
            RestoreDynamicData();
            SendToPI();
            return t;
        }

        private Task SendToPI()
        {
            if (IsVisibleInPropertyInspector)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:SendToPI [{Connection.ContextId} {LogSpec()}]");
                return Connection.SendToPropertyInspectorAsync(JObject.FromObject(settings));
            }
            else
                return Task.CompletedTask;
        }

        private void SendPopupWindowToPI(string popupWindowPath)
        {
            if (IsVisibleInPropertyInspector && !string.IsNullOrEmpty(popupWindowPath))
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"MSC:SendPopupWindowToPI [{Connection.ContextId} {popupWindowPath}]");
                Connection.SendToPropertyInspectorAsync(new JObject
                {
                    ["action"] = "showPopupWindow",
                    ["path"] = popupWindowPath
                });
            }
        }

        private Task SaveGlobalSettings()
        {
            return GlobalSettings.SaveGlobalSettings(Connection);
        }

        #endregion

        #region PluginActionMSC events

        #region KeypressStuff

        public override void SecondActivation()
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:SecondActivation [{Connection.ContextId} {LogSpec()}]");
            ShowValue(threaded: true, forceDisplay: false);
        }

        #endregion

        #endregion

        #region BAse methods

        /// <summary>
        /// Unsubscribes from static events before disposing so global changes no longer reach this
        /// key.
        /// </summary>
        public override void Dispose()
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:Dispose [{Connection.ContextId} {LogSpec()}]");

            GlobalSettings.MidiStateRestoredEvent -= MidiStateRestored;
            GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;
            BackgroundScriptController.RemoveSDConnection((SDConnection)Connection);

            imageThrottler?.Dispose();
            titleThrottler?.Dispose();
            DisconnectMidi();
            RemoveStreamDeckEvents();
        }

        public override void KeyPressed(KeyPayload payload)
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:KeyPressed [{Connection.ContextId} {LogSpec()}]");
            // Builds the whole SysEx frame on every press, so edits in the property panel take
            // effect on the next press without reconnecting. When Send_SysEx reports failure the
            // key shows the standard alert. This relies on midiConnection being non-null, which
            // ConnectMidi in the constructor provides.
            if (!midiConnection.Send_SysEx(BuildSysex()))
            {
                Connection?.ShowAlert();
            }
        }

        public override void KeyReleased(KeyPayload payload)
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:KeyReleased [{Connection.ContextId} {LogSpec()}]");
        }

        public override void OnTick()
        {
        }

        #endregion

        /// <summary>
        /// Property names arrive in either the short JSON keys or the old long names, so both are
        /// matched. Channel and port edits are also written to the shared defaults that new keys
        /// pick up. Values that fail validation are ignored, leaving the previous setting in place.
        /// </summary>
        public override void ReceivedSettings(ReceivedSettingsPayload payload)
        {
            bool globalsettingschanged = false;
            bool midisettingschanged = false;
            bool saveglobalsettings = false;

            IsVisibleInPropertyInspector = true;

            var obj = payload.Settings.Children().ToList();
            foreach (var child in obj)
            {
                JProperty c = (JProperty)child;
                string prop = c.Name;
                string value = c.Value.ToObject<string>();
                switch (prop)
                {
                    case "scf":
                    case "selectedCommandFormat":
                        {
                            if (value != settings.selectedCommandFormat)
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:ReceivedSettings [{Connection.ContextId} {prop} - {settings.selectedCommandFormat} => {value}]");
                                settings.selectedCommandFormat = value;
                            }
                            break;
                        }
                    case "sco":
                    case "selectedCommand":
                        {
                            if (value != settings.selectedCommand)
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:ReceivedSettings [{Connection.ContextId} {prop} - {settings.selectedCommand} => {value}]");
                                settings.selectedCommand = value;
                                PrepareQfields();
                            }
                            break;
                        }
                    case "id":
                    case "deviceID":
                        {
                            if (value != settings.deviceID)
                            {
                                // OnlyNumbers rejects blank text, so the "0" fallback below does
                                // not trigger for blank input, and an emptied field keeps its old
                                // value.
                                if (OnlyNumbers(value))
                                {
                                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:ReceivedSettings [{Connection.ContextId} {prop} - {settings.deviceID} => {value}]");
                                    settings.deviceID = (string.IsNullOrWhiteSpace(value)) ? "0" : value;
                                }
                            }
                            break;
                        }
                    case "qn":
                    case "qNumber":
                        {
                            if (value != settings.qNumber)
                            {
                                // Blank is accepted for cue fields, which is how a field is
                                // cleared. Clearing the number hides list and path in
                                // PrepareQfields.
                                if (OnlyNumbersAndDots(value))
                                {
                                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:ReceivedSettings [{Connection.ContextId} {prop} - {settings.qNumber} => {value}]");
                                    settings.qNumber = value;
                                    PrepareQfields();
                                }
                            }
                            break;
                        }
                    case "ql":
                    case "qList":
                        {
                            if (value != settings.qList)
                            {
                                if (OnlyNumbersAndDots(value))
                                {
                                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:ReceivedSettings [{Connection.ContextId} {prop} - {settings.qList} => {value}]");
                                    settings.qList = value; ;
                                    PrepareQfields();
                                }
                            }
                            break;
                        }
                    case "qp":
                    case "qPath":
                        {
                            if (value != settings.qPath)
                            {
                                if (OnlyNumbersAndDots(value))
                                {
                                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:ReceivedSettings [{Connection.ContextId} {prop} - {settings.qPath} => {value}]");
                                    settings.qPath = value;
                                }
                            }
                            break;
                        }
                    case "cn":
                    case "controlNumber":
                        {
                            if (value != settings.controlNumber)
                            {
                                if (OnlyNumbers(value))
                                {
                                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:ReceivedSettings [{Connection.ContextId} {prop} - {settings.controlNumber} => {value}]");
                                    settings.controlNumber = value;
                                }
                            }
                            break;
                        }
                    case "cv":
                    case "controlValue":
                        {
                            if (value != settings.controlValue)
                            {
                                if (OnlyNumbers(value))
                                {
                                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:ReceivedSettings [{Connection.ContextId} {prop} - {settings.controlValue} => {value}]");
                                    settings.controlValue = value;
                                }
                            }
                            break;
                        }
                    case "mac":
                    case "macro":
                        {
                            if (value != settings.macro)
                            {
                                if (OnlyNumbers(value))
                                {
                                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:ReceivedSettings [{Connection.ContextId} {prop} - {settings.macro} => {value}]");
                                    settings.macro = value;
                                }
                            }
                            break;
                        }
                    case "tc":
                    case "timeCode":
                        {
                            if (value != settings.timeCode)
                            {
                                if (OnlyNumbersColonAndSlash(value))
                                {
                                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:ReceivedSettings [{Connection.ContextId} {prop} - {settings.timeCode} => {value}]");
                                    settings.timeCode = value;
                                }
                            }
                            break;
                        }
                    case "stcf":
                    case "selectedTimecodeFormat":
                        {
                            if (value != settings.selectedTimecodeFormat)
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:ReceivedSettings [{Connection.ContextId} {prop} - {settings.selectedTimecodeFormat} => {value}]");
                                settings.selectedTimecodeFormat = value;
                            }
                            break;
                        }
                    case "setc":
                    case "sendTimeCode":
                        {
                            // bool.Parse throws on anything other than true/false text, which
                            // aborts the rest of this update.
                            bool bit = bool.Parse(value);
                            if (bit != settings.sendTimeCode)
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:ReceivedSettings [{Connection.ContextId} {prop} - {settings.sendTimeCode} => {bit}]");
                                settings.sendTimeCode = bit;
                            }
                            break;
                        }
                    case "smc":
                    case "selectedMidiChannel":
                        {
                            if (value != settings.selectedMidiChannel)
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MSC:ReceivedSettings [{Connection.ContextId} {prop} - {settings.selectedMidiChannel} => {value}]");
                                settings.selectedMidiChannel = value;
                                globalsettingschanged = true;
                                if (value != GlobalSettings.globalSettings.selectedMSCMidiChannel)
                                {
                                    GlobalSettings.globalSettings.selectedMSCMidiChannel = value;
                                    saveglobalsettings = true;
                                }
                            }
                            break;
                        }
                    case "smo":
                    case "selectedMidiOutPort":
                        {
                            if (value != settings.selectedMidiOutPort)
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"ControlChange:ReceivedSettings [{Connection.ContextId} {prop} - {settings.selectedMidiOutPort} => {value}]");
                                settings.selectedMidiOutPort = value;
                                midisettingschanged = true;
                                if (value != GlobalSettings.globalSettings.selectedMSCMidiOutPort)
                                {
                                    GlobalSettings.globalSettings.selectedMSCMidiOutPort = value;
                                    saveglobalsettings = true;
                                }
                            }
                            break;
                        }
                    case "el":
                    case "enableLogging":
                        {
                            bool bit = bool.Parse(value);
                            settings.enableLogging = bit;
                            if (settings.enableLogging)
                                MyLogger.CreateLogTriggerFile();
                            else
                                MyLogger.DeleteLogTriggerFile();
                            break;
                        }
                }
            }

            // Save before reconnecting so the persisted port matches the one being opened.
            SaveSettings();
            if (midisettingschanged)
                ConnectMidi();

            if (saveglobalsettings)
                SaveGlobalSettings();

            if (globalsettingschanged)
                ShowValue(threaded: false, forceDisplay: true);
        }

        public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload)
        {
            GlobalSettings.ReceivedGlobalSettings(payload);
        }
    }
}
