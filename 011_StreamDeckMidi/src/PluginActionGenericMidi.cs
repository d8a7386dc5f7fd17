/*
 * Turns one Stream Deck key into a configurable MIDI control: push, hold, toggle, cycle, latch,
 * fader, VPot, scrub wheel or script button. The behaviour itself lives in a Button_Common_*
 * object chosen from the stored button type string. The constructor loads or creates settings,
 * migrates them, opens the MIDI connection, builds that button object and subscribes to Stream
 * Deck and global-settings events; Dispose tears the same pieces down. MIDI messages from the
 * connection are filtered by the button object's ShouldICare and put on a per-key message queue,
 * whose handler passes them back to the button object. Property Inspector edits arrive through
 * ReceivedSettings and OnSendToPlugin, which update the single shared settings object, rebuild
 * lists and visibility flags (PrepareThings, ShowHideThings) and persist through SaveSettings.
 * Script text edits are debounced for three seconds on a worker thread before they reach the
 * engine.
 */
using BarRaider.SdTools;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Wrappers;
using DisplayController.Button;
using Midi.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using StreamDeck_Midi.FaderV2;
using StreamDeck_Midi.Script;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace StreamDeck_Midi
{
    /***********************************************************************************/
    /***********************************************************************************/
    [PluginActionId("se.torrenia.midi.genericmidi")]
    public class PluginActionGenericMidi : KeypadBase
    {
        #region Data

        /********************************************/
        #region Dropdown data
        private class PluginDropdownSettings
        {
            /********************************************/
            public static PluginDropdownSettings CreateDefaultDropdownSettings()
            {
                // Returns an instance with no list filled; MidiCommand stays null until something
                // assigns it.
                PluginDropdownSettings instance = new PluginDropdownSettings();
                return instance;
            }


            /********************************************/
            #region PropertyInspector Dropdown handling

            /********************************************/
            [JsonProperty(PropertyName = "MidiCommand")]
            public List<DisplayMidiItem> MidiCommand { get; set; }
            #endregion
        }
        #endregion


        #region Variables


        /********************************************/
        private PluginSettings_GenericMidi settings;



        /********************************************/
        private Midi.Connection midiConnection;


        /********************************************/
        private string CurrentVersion;
        #endregion
        #endregion



        /********************************************/
        #region My Code
        #region MultiAction stuff
        /********************************************/
        private bool IsInMultiAction;


        /********************************************/
        private int Row;
        /// <summary>
        /// Row and Column are filled by Tools.SetPosition in the constructor, together with
        /// IsInMultiAction and ButtonPosition. They are then handed to every Button_Common_*
        /// constructor in AddButtonConnection.
        /// </summary>
        private int Column;
        #endregion

        /********************************************/
        private bool IsVisibleInPropertyInspector = false;
        /// <summary>
        /// IsSending is true only while a non-script KeyPressed is being handed to the button
        /// object.
        /// </summary>
        private bool IsSending = false;
        private bool IsNotifyingPeers = false;
        /// <summary>
        /// ConstructorRunning stays true for the whole constructor body, even when it throws. While
        /// it is set, the propertyInspectorPresent handling in OnSendToPlugin is skipped, so the PI
        /// cannot be prepared from half-built state.
        /// </summary>
        private bool ConstructorRunning;


        /********************************************/
        #region One time variables
        private int setValueAtKeyRelease = 0;



        /********************************************/
        #region Key pressed handling - Manual cycle, fader intensity, hold and push
        private DateTime PressedTime = DateTime.MinValue;
        /// <summary>
        /// KeyIsPressed is set at the start of KeyPressed and cleared at the end of KeyReleased.
        /// TriggerQueue copies it into each EventData, so the queued handler sees the key state
        /// from the moment the message was enqueued, not from when it is processed.
        /// </summary>
        private bool KeyIsPressed = false;
        private bool IsFirstDelay = false;
        private bool CycleHandled = false;
        private StepEntry currentCycleStep;


        /********************************************/
        private string ButtonPosition;



        /********************************************/
        private int EndlessPosition = 0;
        private int CyclePosition = 0;



        /********************************************/
        private TranslationFileEntry MyTranslationFile = null;
        #endregion
        #endregion


        /********************************************/
        #region Throttlers
        #region Declarations

        /********************************************/
        #region Image
        private Throttler.ImageThrottler imageThrottler;
        #endregion


        /********************************************/
        #region Titles
        private Throttler.TitleThrottler titleThrottler;

        private string fontName = "Tahoma";
        private double fontSize = 12;
        private SKColor fontColor = SKColors.White;
        private SKFontStyle fontStyle = SKFontStyle.Normal;
        private SKTextAlign sa = SKTextAlign.Center;
        #endregion


        /********************************************/
        #region State
        private Throttler.StateThrottler stateThrottler;
        #endregion
        #endregion


        /********************************************/
        #region Code
        private void InitilizeThrottlers()
        {
            // The old throttlers are disposed first, so the previous set is released before the
            // new button object receives replacements.
            imageThrottler?.Dispose();
            titleThrottler?.Dispose();
            stateThrottler?.Dispose();

            // Each throttler is bound to this key's connection and ButtonPosition. ButtonPosition
            // must therefore be set, by SetPosition in the constructor, before the first call.
            imageThrottler = new Throttler.ImageThrottler(Connection, ButtonPosition);
            titleThrottler = new Throttler.TitleThrottler(Connection, ButtonPosition);
            stateThrottler = new Throttler.StateThrottler(Connection, ButtonPosition);
        }
        #endregion
        #endregion
        #region Button variables


        /********************************************/
        private Button_Common_Base Button_Item;


        /********************************************/
        private bool NewInstance = false;
        #endregion


        /********************************************/
        #region Message queue
        private Throttler.MessageQueue<EventData> messageQueue;
        #endregion


        /********************************************/
        #region Misc
        private bool checkScript;
        private string shownImage = string.Empty;
        /// <summary>
        /// DynamicContentRemoved is true only inside SaveSettings, while dynamic content is
        /// stripped from settings. ReceivedSettings returns at once while it is set.
        /// </summary>
        private bool DynamicContentRemoved = false;


        /********************************************/
        private readonly List<string> NondBEntries = new List<string>() { "None", "Number", "Percent", "PercentMP", "P50", "P100", "TF", "Title" };
        /// <summary>
        /// buttonTypes are the on/off style keys. ShowHideThings and PrepareReceiveActionDropDown
        /// test membership to show the button-only options and build the receive behaviour list.
        /// </summary>
        private List<eButtonType> buttonTypes = new List<eButtonType>() { eButtonType.Push, eButtonType.Hold, eButtonType.Toggle, eButtonType.Cycle, eButtonType.Latch, eButtonType.ScriptButton };
        /// <summary>
        /// nonButtonTypes are the continuous controls. Only these can show a dB-curve value, and
        /// only when SelectedValueDisplay is not one of the fixed NondBEntries names.
        /// </summary>
        private List<eButtonType> nonButtonTypes = new List<eButtonType>() { eButtonType.Fader, eButtonType.VPot, eButtonType.ScrubWheel };
        #endregion


        /********************************************/
        #region Worker threads
        #region Declarations


        /********************************************/
        private CancellationTokenSource InitThreadToken = null;
        /// <summary>
        /// InitThread runs WaitForLoadedProfile once at construction, when a script declares an
        /// init event. Its InitThreadToken lets Dispose cancel the thread during its wait.
        /// </summary>
        private Thread InitThread = null;
        /// <summary>
        /// dontSendToPI is raised around SetScriptSource calls, so ScriptEngine_MessageChangedEvent
        /// updates settings without pushing each change to the PI. The caller saves or sends once
        /// afterwards.
        /// </summary>
        private bool dontSendToPI = false;


        /********************************************/
        #region Waiting thread handlers

        /********************************************/
        #region Script change stabilization
        private CancellationTokenSource WaitForScriptChangesToStabilizeToken = null;
        /// <summary>
        /// ScriptChangeLock serialises two operations: applying a debounced script in
        /// WaitForScriptChangesToStabilize, and cancelling the pending wait in
        /// DisposeWaitThreadToken.
        /// </summary>
        private object ScriptChangeLock = new object();
        /// <summary>
        /// WaitThread is replaced on every script text edit. Its IsAlive state decides whether
        /// DisposeWaitThreadToken cancels anything.
        /// </summary>
        private Thread WaitThread = null;
        #endregion


        /********************************************/
        #region Settings saving
        private CancellationTokenSource SaveThreadToken = null;
        /// <summary>
        /// SaveThread runs SaveHandler for a delayed save. The next ReceivedSettings or Dispose
        /// cancels it through SaveThreadToken.
        /// </summary>
        private Thread SaveThread = null;
        #endregion
        #endregion
        #endregion


        /********************************************/
        #region Init thread
        private void WaitForLoadedProfile(object token)
        {
            // Waits up to 200 ms, waking early if cancelled, before the script's init commands
            // run. A cancellation during the wait, from Dispose through DisposeInitThreadToken,
            // skips them.
            CancellationToken myToken = (CancellationToken)token;
            WaitHandle.WaitAny(new[] { myToken.WaitHandle }, new TimeSpan(0, 0, 0, 0, 200));
            if (myToken.IsCancellationRequested) return;


            // Button_Item or its engine may be null here, in which case nothing runs.
            Button_Item?.engine?.HandleInitCommands();
        }
        #endregion


        /********************************************/
        #region Wait thread
        private void WaitForScriptChangesToStabilize(object token)
        {
            // Debounce worker. Each script text edit in ReceivedSettings cancels the previous
            // worker and starts a new one, so only a text left unchanged for three seconds reaches
            // the engine.
            CancellationToken myToken = (CancellationToken)token;
            try
            {
                // WaitAny returns on timeout or when the token is signalled; the cancellation
                // check right after tells the two apart.
                WaitHandle.WaitAny(new[] { myToken.WaitHandle }, new TimeSpan(0, 0, 0, 3, 0));
                if (myToken.IsCancellationRequested)
                {
                    return;
                }

                // Holding ScriptChangeLock keeps DisposeWaitThreadToken from cancelling and
                // disposing this token while the script is being applied and saved.
                lock (ScriptChangeLock)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Script:ScriptStable [{Connection.ContextId} Delayed save of settings]");
                    // Message-change callbacks raised inside SetScriptSource must not push
                    // half-updated settings to the PI. The SaveSettings call below sends the final
                    // state once.
                    dontSendToPI = true;
                    Button_Item.engine?.SetScriptSource(settings.loadScriptFromFile, settings.scriptFileFullPath, settings.scriptText);
                    dontSendToPI = false;
                    // Visibility flags are refreshed before saving, because SaveSettings both
                    // persists and sends the whole settings object.
                    ShowHideThings();
                    SaveSettings();
                }
            }
            catch (Exception e)
            {
                // Any exception ends the worker after a debug-level log entry; nothing is retried.
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Script:ScriptStable [{Connection.ContextId} Exception: {e}]");
            }
        }
        #endregion


        /********************************************/
        #region Script messages
        private void ScriptEngine_MessageChangedEvent(int scriptNumber, string message, bool showMessage)
        {
            // Called by the script engine through the callback given in AttachToScriptEvents. The
            // message is stored in settings, and its visibility flag follows whether the message
            // is blank.
            settings.scriptMessage = message;
            settings.showScriptMessage = !string.IsNullOrWhiteSpace(message);
            // PrepareScriptFile refreshes the script file label. The PI push is skipped while
            // dontSendToPI is set around SetScriptSource.
            PrepareScriptFile();
            if (!dontSendToPI) SendToPI();
        }
        #endregion
        #endregion
        #endregion


        /********************************************/
        #region Settings derived values

        /********************************************/
        private int iHoldTime
        {
            get
            {
                // Falls back to 100 when MinHoldTime is null, empty or not an integer; for
                // example, "abc" gives 100.
                int value;
                if (int.TryParse(settings.MinHoldTime, out value)) return value; else return 100;
            }
        }


        /********************************************/
        private int Channel
        {
            get
            {
                // SelectedMidiChannel is stored zero-based by MigrateSettings. Unparseable text
                // yields channel 0.
                int value;
                if (int.TryParse(settings.SelectedMidiChannel, out value)) return value; else return 0;
            }
        }


        /********************************************/
        private int iSlowStepTime
        {
            get
            {
                int value;
                // Falls back to 700 when the slow scrub wheel speed text does not parse.
                if (int.TryParse(settings.ScrubWheelSendSpeedSlow, out value)) return value; else return 700;
            }
        }


        /********************************************/
        private int iFastStepTime
        {
            get
            {
                int value;
                // Falls back to 10 when the fast scrub wheel speed text does not parse.
                if (int.TryParse(settings.ScrubWheelSendSpeedFast, out value)) return value; else return 10;
            }
        }


        /********************************************/
        private string MidiIn
        {
            get
            {
                // Port names pass through Tools.GetPort, so the stored selection and the resolved
                // name can differ. GlobalSettingsChanged compares the resolved name with the port
                // of the open connection.
                return Tools.GetPort(settings.SelectedMidiInPort);
            }
        }


        /********************************************/
        private string MidiOut
        {
            get
            {
                return Tools.GetPort(settings.SelectedMidiOutPort);
            }
        }


        /********************************************/
        private bool Enabled_VU
        {
            get
            {
                // VU handling applies only to fader keys with ShowVUMeter set. The Handle* filters
                // test this before matching the VU channel and control.
                return ButtonType == eButtonType.Fader && settings.ShowVUMeter;
            }
        }


        /********************************************/
        private bool Enabled_SE
        {
            get
            {
                // The same rule holds for the secondary channel: fader type and ShowSecondary set.
                return ButtonType == eButtonType.Fader && settings.ShowSecondary;
            }
        }


        /********************************************/
        private bool isNRPN
        {
            get
            {
                return settings.SelectedMidiCommand == "NRPN";
            }
        }


        /********************************************/
        private bool IsControlledByScript
        {
            get
            {
                // This is a substring test: any button type string containing "Script" counts as
                // script-controlled. It is independent of which eButtonType GetButtonType returns
                // for the same string.
                return settings.SelectedButtonType.Contains("Script");
            }
        }


        /********************************************/
        private bool IsFader
        {
            get
            {
                // IsFader and IsVpot use the same substring tests as GetButtonType, so a type
                // string containing "Script" and "Fader" is both script-controlled and a fader.
                return settings.SelectedButtonType.Contains("Fader");
            }
        }


        /********************************************/
        private bool IsVpot
        {
            get
            {
                return settings.SelectedButtonType.Contains("Pot");
            }
        }


        /********************************************/
        private bool IsVPotOrFader
        {
            get
            {
                return IsFader || IsVpot;
            }
        }


        /********************************************/
        private enum eCommandType
        {
            /// <summary>
            /// These are the command selector values as parsed from the settings strings by
            /// GetCommandType.
            /// </summary>
            CC = 0,
            NRPN = 1,
            Note = 2,
            PB = 3,
            CP = 4,
            PC = 5,
            CC2 = 6
        }


        /********************************************/
        private eCommandType CommandType
        {
            get
            {
                return GetCommandType(settings.SelectedMidiCommand);
            }
        }


        /********************************************/
        private eCommandType CommandType_VU
        {
            get
            {
                return GetCommandType(settings.SelectedCommand_VU);
            }
        }


        /********************************************/
        private eCommandType CommandType_SE
        {
            get
            {
                return GetCommandType(settings.SelectedCommand_SE);
            }
        }


        /********************************************/
        private eCommandType GetCommandType(string command)
        {
            // Unknown or empty command strings map to CC. For example, the "-1" internal name of
            // the "Select..." entry that PrepareOptionsList inserts behaves as CC.
            return command switch
            {
                "CC" => eCommandType.CC,
                "CC2" => eCommandType.CC2,
                "NRPN" => eCommandType.NRPN,
                "Note" => eCommandType.Note,
                "PB" => eCommandType.PB,
                "CP" => eCommandType.CP,
                "PC" => eCommandType.PC,
                _ => eCommandType.CC,
            };
        }
        #endregion


        /********************************************/
        /// <summary>
        /// Contructor for new instances of the action
        /// </summary>
        /// <param name="connection">StreamDeckConnection</param>
        /// <param name="payload">Initial payload</param>
        public PluginActionGenericMidi(SDConnection connection, InitialPayload payload) : base(connection, payload)
        {
            try
            {
                // Set first, so OnSendToPlugin ignores propertyInspectorPresent until settings and
                // the button object exist.
                ConstructorRunning = true;

                // The running plugin version is kept for the update check in ShowHideThings and
                // the news popup in OnSendToPlugin.
                CurrentVersion = payload.DeviceInfo.Plugin.Version;
                StreamDeckLogger.MyLogger.LogFirstStart(payload, "Midi");

                var stopwatch = new Stopwatch();
                stopwatch.Start();

                // SetPosition fills Row, Column, IsInMultiAction and ButtonPosition from the
                // payload. The throttlers created just below and the log lines depend on
                // ButtonPosition.
                StreamDeck_Midi.Tools.SetPosition(payload, ref Row, ref Column, ref IsInMultiAction, ref ButtonPosition);

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:Constructor start [{connection.ContextId} {ButtonPosition}]");
                // ReportConstructor is paired with ReportConstructorEnd at the end of the try
                // block.
                Throttler.Throttle.ReportConstructor();
                InitilizeThrottlers();

                // Shared controllers are initialised by every instance; apart from the connection
                // given to GlobalSettings, the calls take no state from this key.
                GlobalSettings.Initialize(connection);
                UserSettings.Initialize();
                ListOptionsFileController.Initialize();
                dbCurveController.Initialize();
                VersionController.Initialize();

                // Registers this key's connection with the background script controller; Dispose
                // removes it again.
                StreamDeck_Midi.Script.BackgroundScriptController.AddSDConnection(connection);


                // No stored settings means a freshly created key. Defaults are used, and
                // NewInstance lets GlobalSettingsChanged copy in the globally chosen ports,
                // channel and VPot switch time.
                if ((payload.Settings == null) || (payload.Settings.Count == 0))
                {
                    settings = PluginSettings_GenericMidi.CreateDefaultSettings();
                    NewInstance = true;
                }
                else
                {
                    // Existing keys are deserialised, then upgraded by MigrateSettings, which
                    // fills values that are absent from the stored JSON.
                    settings = payload.Settings.ToObject<PluginSettings_GenericMidi>();
                    MigrateSettings();
                    GlobalSettings.SetExistingButtonsPresent();
                }


                // If global settings arrived before this key was created, they are applied now.
                // constructorcall=true stops the handler from reconnecting MIDI, because
                // ConnectMidi runs a few steps later anyway.
                if (GlobalSettings.IsReceived) GlobalSettingsChanged(true);
                GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;
                // Order matters here. The queue must exist before MIDI events can be raised. Paths
                // are normalised before the button object reads them. ConnectMidi must precede
                // AddButtonConnection, which passes midiConnection to the new button object.
                StartQueues();
                HandleKnownPaths();
                ConnectMidi();
                IntializeFilePaths();
                AddButtonConnection();
                // AttachToLatchGroup does nothing unless the button type is Latch.
                AttachToLatchGroup();
                // Fills the active-span, value-display, VPot, fader and VU-scale lists in settings
                // before any PI has opened.
                PreloadDisplayListsForScriptCommands();

                // Specials
                if (IsControlledByScript)
                {
                    // Script buttons pass the Stream Deck state from the payload to the engine, so
                    // the engine starts in step with the key.
                    Button_Item.engine?.SetButtonState(payload.State);

                    // Only scripts that declare an init event get the delayed init thread. With no
                    // engine, the ?? false skips it.
                    if (Button_Item.engine?.InitEventPresent() ?? false)
                    {
                        //Init command is not interactive with Stream Deck
                        InitThreadToken = new CancellationTokenSource();
                        // The thread waits 200 ms and then runs the init commands. Its token is
                        // cancelled in Dispose.
                        InitThread = new Thread(new ParameterizedThreadStart(WaitForLoadedProfile));
                        InitThread.Start(InitThreadToken.Token);
                    }
                }

                // dB-curve files are watched only while the key shows a dB curve. ReceivedSettings
                // attaches or detaches the watcher when connectionsChanged is set.
                if (IsShowingdBValue) dbCurveController.AttachTodBCurveController(dbCurveController_FilesChanged);

                AddStreamDeckEvents();

                // First draw, with forceDisplay and calledInConstructor both set.
                ShowValue(true, true);

                GlobalSettings.MidiStateRestoredEvent += MidiStateRestored;
                stopwatch.Stop();
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:Constructor end [{connection.ContextId} Elapsed:{stopwatch.Elapsed.TotalMilliseconds} ms]");
                Throttler.Throttle.ReportConstructorEnd();
            }
            catch (Exception e)
            {
                // A failure during construction is logged. The key keeps whatever was set up
                // before the exception, and ConstructorRunning is still cleared below.
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GenericMidi:Constructor [{Connection.ContextId}:Exception:{e}]");
            }

            // Reset outside the try, so a failed construction still lets propertyInspectorPresent
            // run later; that handler also checks that settings is not null.
            ConstructorRunning = false;
        }


        /********************************************/
        private void PreloadDisplayListsForScriptCommands()
        {
            // Each of these Prepare methods rebuilds one list in settings. The value-display and
            // fader versions can also rewrite the stored selection to the matching internal name.
            PrepareActiveSpanDropdown();
            PrepareValueDisplayDropdown();
            PrepareVpotDropdown();
            PrepareFaderDropdown();
            PrepareVUScaleDropdown();

        }


        /********************************************/
        #region Put back old filename -> Update to new

        /********************************************/
        private void HandleKnownPaths()
        {
            // Every stored file path goes through ReplaceKnownPaths with true. ReceivedSettings
            // applies the same helper with false to paths arriving from the PI, so stored and
            // incoming paths take opposite conversions.
            settings.OnIconPath = StreamDeck_Midi.Tools.ReplaceKnownPaths(settings.OnIconPath, true);
            settings.OffIconPath = StreamDeck_Midi.Tools.ReplaceKnownPaths(settings.OffIconPath, true);
            settings.OnIconImage = StreamDeck_Midi.Tools.ReplaceKnownPaths(settings.OnIconImage, true);
            settings.OffIconImage = StreamDeck_Midi.Tools.ReplaceKnownPaths(settings.OffIconImage, true);
            settings.SelectedFaderDesign = StreamDeck_Midi.Tools.ReplaceKnownPaths(settings.SelectedFaderDesign, true);
            settings.SelectedVPotDesign = StreamDeck_Midi.Tools.ReplaceKnownPaths(settings.SelectedVPotDesign, true);
            settings.CycleFilePath = StreamDeck_Midi.Tools.ReplaceKnownPaths(settings.CycleFilePath, true);
            settings.TranslationFilePath = StreamDeck_Midi.Tools.ReplaceKnownPaths(settings.TranslationFilePath, true);
        }
        #endregion


        /********************************************/
        #region Button comms setup and cleanup

        /********************************************/
        #region My activation type

        /********************************************/
        private eButtonType ButtonType
        {
            get
            {
                // Derived from SelectedButtonType on every access. Changing the setting therefore
                // changes ButtonType immediately, even before AddButtonConnection rebuilds
                // Button_Item.
                return GetButtonType(settings.SelectedButtonType);
            }
        }


        /********************************************/
        private eButtonType GetButtonType(string buttonType)
        {
            // Checks run in order and mix exact matches with substring matches. A string
            // containing both "Fader" and "Button" becomes Fader. Anything unmatched, such as an
            // empty string, falls back to Push.
            if (buttonType == "Push") return eButtonType.Push;
            if (buttonType == "Hold") return eButtonType.Hold;
            if (buttonType == "Toggle") return eButtonType.Toggle;
            if (buttonType.Contains("Fader")) return eButtonType.Fader;
            if (buttonType.Contains("Pot")) return eButtonType.VPot;
            if (buttonType == "Cycle") return eButtonType.Cycle;
            if (buttonType == "Scrub") return eButtonType.ScrubWheel;
            if (buttonType == "Latch") return eButtonType.Latch;
            if (buttonType.Contains("Button")) return eButtonType.ScriptButton;
            return eButtonType.Push;
        }


        /********************************************/
        private enum eButtonType
        {
            Push = 0,
            Hold = 1,
            Toggle = 2,
            VPot = 3,
            Fader = 4,
            Cycle = 5,
            ScrubWheel = 6,
            Latch = 7,
            ScriptButton = 8

        }


        /********************************************/
        /// <summary>
        /// Add to button list
        /// </summary>
        private void AddButtonConnection()
        {
            try
            {
                // The previous button object is detached and disposed first, together with its
                // fader or VPot file watcher, so only one button object serves this key.
                RemoveButtonConnection();


                // ScrubWheel reuses the VPot button class. Fader, VPot, ScrubWheel and script
                // buttons also receive SaveSettingsFromChild, so they can persist settings they
                // change themselves.
                switch(ButtonType)
                {
                    case eButtonType.Fader:
                        Button_Item = new Button_Common_Fader(GetTag(), settings, Connection, IsInMultiAction, Row, Column, imageThrottler, titleThrottler, stateThrottler, midiConnection, SaveSettingsFromChild);
                        break;

                    case eButtonType.VPot:
                        Button_Item = new Button_Common_Vpot(GetTag(), settings, Connection, IsInMultiAction, Row, Column, imageThrottler, titleThrottler, stateThrottler, midiConnection, SaveSettingsFromChild);
                        break;

                    case eButtonType.ScrubWheel:
                        Button_Item = new Button_Common_Vpot(GetTag(), settings, Connection, IsInMultiAction, Row, Column, imageThrottler, titleThrottler, stateThrottler, midiConnection, SaveSettingsFromChild);
                        break;

                    case eButtonType.Hold:
                        Button_Item = new Button_Common_Hold(GetTag(), settings, Connection, IsInMultiAction, Row, Column, imageThrottler, titleThrottler, stateThrottler, midiConnection);
                        break;

                    case eButtonType.Toggle:
                        Button_Item = new Button_Common_Toggle(GetTag(), settings, Connection, IsInMultiAction, Row, Column, imageThrottler, titleThrottler, stateThrottler, midiConnection);
                        break;

                    case eButtonType.Push:
                        Button_Item = new Button_Common_Push(GetTag(), settings, Connection, IsInMultiAction, Row, Column, imageThrottler, titleThrottler, stateThrottler, midiConnection);
                        break;

                    case eButtonType.Cycle:
                        Button_Item = new Button_Common_Cycle(GetTag(), settings, Connection, IsInMultiAction, Row, Column, imageThrottler, titleThrottler, stateThrottler, midiConnection);
                        break;

                    case eButtonType.Latch:
                        Button_Item = new Button_Common_Latch(GetTag(), settings, Connection, IsInMultiAction, Row, Column, imageThrottler, titleThrottler, stateThrottler, midiConnection);
                        break;

                    case eButtonType.ScriptButton:
                        Button_Item = new Button_Common_Script(GetTag(), settings, Connection, IsInMultiAction, Row, Column, imageThrottler, titleThrottler, stateThrottler, midiConnection, SaveSettingsFromChild);
                        break;
                }


                // A missing button object is logged as an error; the remaining steps use
                // null-conditional access.
                if (Button_Item == null)
                {
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GenericMidi:AddButtonConnection [{Connection.ContextId} Button_Item == null {ButtonType}]");
                }

                Button_Item?.AttachButtonItem();


                // Only fader buttons watch their design file. FaderConfigFileChanged redraws when
                // the selected design changes on disk.
                Button_Common_Fader b_Fader = Button_Item as Button_Common_Fader;
                if (b_Fader != null)
                {
                    FaderFileController.AttachToFaderFile(Connection.ContextId, settings.SelectedFaderDesign, FaderConfigFileChanged);
                }


                // VPot and ScrubWheel keys watch the VPot design file, matching the
                // Button_Common_Vpot instance created for both types.
                if ((ButtonType == eButtonType.VPot)||(ButtonType == eButtonType.ScrubWheel))
                {
                    VPotFileController.AttachToVPotFile(Connection.ContextId, settings.SelectedVPotDesign, VpotConfigFileChanged);
                }


                // Script callbacks are registered on the button object, so they have to be
                // attached again to each newly created one.
                AttachToScriptEvents();
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:AddButtonConnection [{Connection.ContextId} {LogSpec()} connection added for {ButtonType}]");
            }
            catch (Exception e)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"GenericMidi:AddButtonConnection [{Connection.ContextId}:Exception:{e}]");
            }
        }


        /********************************************/
        private void AttachToScriptEvents()
        {
            // Script handling

            // Fader
            Button_Common_Fader b_Fader = Button_Item as Button_Common_Fader;
            // Each script-capable button class gets the message callback and the current language
            // choice. Only fader and VPot also get a callback to re-attach their design file; the
            // script button gets null there.
            if (b_Fader != null)
            {
                b_Fader.AttachToScriptEvents(AttachFaderFileFromChild, ScriptEngine_MessageChangedEvent, IsJavascript());
            }

            // Vpot
            Button_Common_Vpot b_Vpot = Button_Item as Button_Common_Vpot;
            if (b_Vpot != null)
            {
                b_Vpot.AttachToScriptEvents(AttachVPotFileFromChild, ScriptEngine_MessageChangedEvent, IsJavascript());
            }


            // Script button
            Button_Common_Script b_Script = Button_Item as Button_Common_Script;
            if (b_Script != null)
            {
                b_Script.AttachToScriptEvents(null, ScriptEngine_MessageChangedEvent, IsJavascript());
            }
        }


        /********************************************/
        private bool IsJavascript()
        {
            // JavaScript is used only when both the global advanced option and this key's language
            // choice allow it.
            return GlobalSettings.advancedSettings.EnableJavascript && settings.scriptLanguageJavaScript;
        }


        /********************************************/
        private void EnsureEngineVersion()
        {
            Button_Item?.EnsureEngineVersion(IsJavascript());
        }


        /********************************************/
        private void AttachFaderFileFromChild()
        {
            // Called back from the button object. It watches whichever fader design is named in
            // settings at the moment of the call.
            FaderFileController.AttachToFaderFile(Connection.ContextId, settings.SelectedFaderDesign, FaderConfigFileChanged);
        }


        /********************************************/
        private void AttachVPotFileFromChild()
        {
            // Called back from the button object. It watches whichever VPot design is named in
            // settings at the moment of the call.
            VPotFileController.AttachToVPotFile(Connection.ContextId, settings.SelectedVPotDesign, VpotConfigFileChanged);
        }


        /********************************************/
        private void VpotConfigFileChanged(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            // File watcher callback. Only changes to the design this key uses rebuild the VPot
            // list and redraw the key.
            if (path == settings.SelectedVPotDesign)
            {
                PrepareVpotDropdown();
                ShowValue(false);
            }
        }


        /********************************************/
        private void FaderConfigFileChanged(WatcherChangeTypes ct, string file, string oldFile = "")
        {
            // File watcher callback. Only changes to the selected fader design rebuild the fader
            // list and redraw the key.
            if (file == settings.SelectedFaderDesign)
            {
                PrepareFaderDropdown();
                ShowValue(false);
            }
        }


        /********************************************/
        private void SaveSettingsFromChild()
        {
            // Lists are refreshed without sending, visibility is recomputed, then SaveSettings
            // persists and sends to the PI once.
            PrepareThings(false);
            ShowHideThings();
            SaveSettings();
        }


        /********************************************/
        private string GetTag()
        {
            // Every button object is created with an empty tag.
            return string.Empty;
        }


        /********************************************/
        /// <summary>
        /// Remove from button list
        /// </summary>
        private void RemoveButtonConnection(bool calledInDispose = false)
        {
            // Watchers are detached using the design path currently in settings. Code that changes
            // SelectedFaderDesign or SelectedVPotDesign must therefore detach the old path itself,
            // as the f10, f11, v11 and v12 cases in ReceivedSettings do.
            if (Button_Item != null)
            {
                // The runtime class, not ButtonType, picks the watcher to drop. This still works
                // after SelectedButtonType has already been changed to a different type.
                if (Button_Item is Button_Common_Fader)
                {
                    FaderFileController.DetachFromFaderFile(Connection.ContextId, settings.SelectedFaderDesign, FaderConfigFileChanged);
                }
                else if (Button_Item is Button_Common_Vpot)
                {
                    VPotFileController.DetachFromVPotFile(Connection.ContextId, settings.SelectedVPotDesign, VpotConfigFileChanged);
                }

                // calledInDispose is passed on to the button object; Dispose passes true.
                Button_Item?.DetachButtonItem(calledInDispose);
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:RemoveButtonConnection [{Connection.ContextId} {LogSpec()} connection removed for {ButtonType}]");

                Button_Item?.Dispose();
                Button_Item = null;
            }

        }
        #endregion


        /********************************************/
        #region MIDI connections - Setup

        /********************************************/
        /// <summary>
        /// Connect to MIDI In/Out
        /// </summary>
        private void ConnectMidi()
        {
            // Any existing connection is torn down first, so this method also serves as the
            // reconnect after port changes.
            if (midiConnection != null) DisconnectMidi();
            // Script-controlled keys get no connection of their own. midiConnection stays null,
            // and the engine receives port names through SetMidiPorts instead.
            if (IsControlledByScript) return;

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:ConnectMidi [{Connection.ContextId} connecting {MidiIn}/{MidiOut}]");

            midiConnection = new Midi.Connection(Connection.ContextId, MidiIn, MidiOut, false);
            // Each received/sent pair feeds the same filter-and-queue path. DisconnectMidi removes
            // exactly these handlers, so the two lists must be kept in step.
            midiConnection.ControlChangeReceivedEvent += MidiConnection_ControlChangeReceivedEvent;
            midiConnection.ControlChangeSentEvent += MidiConnection_ControlChangeSentEvent;
            midiConnection.NRPNReceivedEvent += MidiConnection_NRPNReceivedEvent;
            midiConnection.NRPNSentEvent += MidiConnection_NRPNSentEvent;

            midiConnection.ChannelPressureReceivedEvent += MidiConnection_ChannelPressureReceivedEvent;
            midiConnection.ChannelPressureSentEvent += MidiConnection_ChannelPressureSentEvent;

            midiConnection.NoteOffReceivedEvent += MidiConnection_NoteOffReceivedEvent;
            midiConnection.NoteOffSentEvent += MidiConnection_NoteOffSentEvent;

            midiConnection.NoteOnReceivedEvent += MidiConnection_NoteOnReceivedEvent;
            midiConnection.NoteOnSentEvent += MidiConnection_NoteOnSentEvent;

            midiConnection.PitchBendReceivedEvent += MidiConnection_PitchBendReceivedEvent;
            midiConnection.PitchBendSentEvent += MidiConnection_PitchBendSentEvent;

            midiConnection.ProgramChangeReceivedEvent += MidiConnection_ProgramChangeReceivedEvent;
            midiConnection.ProgramChangeSentEvent += MidiConnection_ProgramChangeSentEvent;

            // Port appear/disappear events rebuild both port lists and refresh the PI.
            midiConnection.MidiPorts_StateChangedEvent += PortChangedEvent;

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:ConnectMidi [{Connection.ContextId} connected {MidiIn}/{MidiOut}]");
        }


        /********************************************/
        private void PortChangedEvent(string port, bool isInput, bool portExists)
        {
            // Both lists are rebuilt whichever port changed. SendToPI does nothing while the PI is
            // closed.
            PrepareMidiInPort();
            PrepareMidiOutPort();
            SendToPI();
        }


        /********************************************/
        private void ShowValue(bool forceDisplay = false, bool calledInConstructor = false)
        {
            // Drawing is delegated to the button object; with no button object nothing is drawn.
            Button_Item?.ShowValue(forceDisplay, calledInConstructor);
        }


        /********************************************/
        /// <summary>
        /// Disconnect MIDI In / Out
        /// </summary>
        private void DisconnectMidi()
        {
            if (midiConnection != null)
            {
                // Port names are captured first, so the log line after Dispose can still report
                // them.
                string inp = midiConnection.MidiIn;
                string outp = midiConnection.MidiOut;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:DisconnectMidi [{Connection.ContextId} disconnecting {inp}/{outp}]");

                // Handlers are removed before disposal, so the disposed connection keeps no
                // delegates pointing at this key.
                midiConnection.ControlChangeReceivedEvent -= MidiConnection_ControlChangeReceivedEvent;
                midiConnection.ControlChangeSentEvent -= MidiConnection_ControlChangeSentEvent;
                midiConnection.NRPNReceivedEvent -= MidiConnection_NRPNReceivedEvent;
                midiConnection.NRPNSentEvent -= MidiConnection_NRPNSentEvent;

                midiConnection.ChannelPressureReceivedEvent -= MidiConnection_ChannelPressureReceivedEvent;
                midiConnection.ChannelPressureSentEvent -= MidiConnection_ChannelPressureSentEvent;

                midiConnection.NoteOffReceivedEvent -= MidiConnection_NoteOffReceivedEvent;
                midiConnection.NoteOffSentEvent -= MidiConnection_NoteOffSentEvent;

                midiConnection.NoteOnReceivedEvent -= MidiConnection_NoteOnReceivedEvent;
                midiConnection.NoteOnSentEvent -= MidiConnection_NoteOnSentEvent;

                midiConnection.PitchBendReceivedEvent -= MidiConnection_PitchBendReceivedEvent;
                midiConnection.PitchBendSentEvent -= MidiConnection_PitchBendSentEvent;

                midiConnection.ProgramChangeReceivedEvent -= MidiConnection_ProgramChangeReceivedEvent;
                midiConnection.ProgramChangeSentEvent -= MidiConnection_ProgramChangeSentEvent;

                midiConnection.MidiPorts_StateChangedEvent -= PortChangedEvent;

                // Zero memory
                midiConnection.Dispose();
                midiConnection = null;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:DisconnectMidi [{Connection.ContextId} disconnected {inp}/{outp}]");
            }
        }
        #endregion
        #endregion


        /********************************************/
        #region Settings storage

        /********************************************/
        /// <summary>
        /// Migrating the settings, prior to v1.8.x
        /// </summary>
        private void MigrateSettings()
        {
            // Each step writes only when its value is absent or in a disallowed combination.
            // Running the migration again on already migrated settings therefore changes nothing.
            try
            {
                #region VPot direction
                if (Missing(settings.SelectedVpotDirection)) settings.SelectedVpotDirection = "Auto";
                #endregion
                
                #region VU scale
                // The script VU scale starts as a copy of the plain VU scale selection.
                if (Missing(settings.SelectedVUScaleScript)) settings.SelectedVUScaleScript = settings.SelectedVUScale;
                #endregion

                #region Value position
                // At least one value position must be on; when none is, the middle one is chosen.
                if (!settings.ValuePosition0 && !settings.ValuePosition1 && !settings.ValuePosition2) settings.ValuePosition1 = true;
                #endregion
                
                #region Default sizes and postition
                // An IconSize of 0 is treated as unset and replaced by size 40 with pad offsets
                // -67 and 67.
                if (settings.IconSize == 0)
                {
                    settings.IconSize = 40;
                    settings.IconPositionPadX = -67;
                    settings.IconPositionPadY = 67;
                }
                #endregion
                
                #region Single button role in scripting
                // A scripted fader in single role cannot keep automatic direction, so it is
                // switched to fixed up. PrepareThings applies the same rule on every PI refresh.
                if (IsControlledByScript && ButtonType == eButtonType.Fader)
                {
                    if ((settings.ButtonRole_Single) && (settings.FaderDirectionAuto))
                    {
                        settings.FaderDirectionAuto = false;
                        settings.FaderDirectionUp = true;
                    }
                }
                #endregion
                
                #region MIDI channel
                // Converts the legacy Channel field to the zero-based SelectedMidiChannel: GetInt,
                // limit to 1..16 with LimitToIntRange, subtract one. For example, "10" becomes
                // "9".
                if (Missing(settings.SelectedMidiChannel)) settings.SelectedMidiChannel = (StreamDeck_Midi.Tools.LimitToIntRange(StreamDeck_Midi.Tools.GetInt(settings.Channel), 1, 16)-1).ToString();
                #endregion

                #region MIDI control
                // The legacy Control value is copied unchanged into SelectedMidiControl.
                if (Missing(settings.SelectedMidiControl) ) settings.SelectedMidiControl = settings.Control;
                #endregion

                #region MIDI channel (VU)
                // The same conversion is applied to the VU channel; for example, "1" becomes "0".
                if (Missing(settings.SelectedMidiChannel_VU)) settings.SelectedMidiChannel_VU = (StreamDeck_Midi.Tools.LimitToIntRange(StreamDeck_Midi.Tools.GetInt(settings.Channel_VU), 1, 16) - 1).ToString();
                #endregion
                
                #region MIDI control (VU)
                // The legacy VU control is copied unchanged.
                if (Missing(settings.SelectedMidiControl_VU)) settings.SelectedMidiControl_VU = settings.Control_VU;
                #endregion
                
                #region MIDI channel (Secondary)
                // The same one-based to zero-based conversion is applied to the secondary channel.
                if (Missing(settings.SelectedMidiChannel_SE)) settings.SelectedMidiChannel_SE = (StreamDeck_Midi.Tools.LimitToIntRange(StreamDeck_Midi.Tools.GetInt(settings.Channel_SE), 1, 16) - 1).ToString();
                #endregion
                
                #region MIDI control (Secondary)
                if (Missing(settings.SelectedMidiControl_SE)) settings.SelectedMidiControl_SE = settings.Control_SE;
                #endregion
                
                #region On-value
                // Default on and off values are 127 and 0, the 7-bit MIDI extremes. The second and
                // third on/off values inherit them in the steps after.
                if (Missing(settings.OnValue)) settings.OnValue = "127";
                #endregion

                #region Off-value
                if (Missing(settings.OffValue)) settings.OffValue = "0";
                #endregion
                
                #region On-value 2
                // Later value slots copy the first on or off value, so they start identical to it.
                if (Missing(settings.OnValue2)) settings.OnValue2 = settings.OnValue;
                #endregion
                
                #region On-value 3
                if (Missing(settings.OnValue3)) settings.OnValue3 = settings.OnValue;
                #endregion

                #region Off-value 2
                if (Missing(settings.OffValue2)) settings.OffValue2 = settings.OffValue;
                #endregion

                #region Off-value 3
                if (Missing(settings.OffValue3)) settings.OffValue3 = settings.OffValue;
                #endregion

                #region On-value 2 (Secondary)
                if (Missing(settings.OnValue2_SE)) settings.OnValue2_SE = settings.OnValue_SE;
                #endregion
                
                #region Off-value 2 (Secondary)
                if (Missing(settings.OffValue2_SE)) settings.OffValue2_SE = settings.OffValue_SE;
                #endregion
                
                #region Variable windows
                // If no variable window category is chosen, local and referenced global variables
                // are shown.
                if ((!settings.showVariableWindow_Local) && (!settings.showVariableWindow_RefGlobal) && (!settings.showVariableWindow_NonrefGlobal))
                {
                    settings.showVariableWindow_Local = true;
                    settings.showVariableWindow_RefGlobal = true;
                }
                #endregion
                
                #region Window sorting
                // Name sort is the default when neither sort is set; OnSendToPlugin keeps the two
                // mutually exclusive.
                if (!settings.sortName && !settings.sortValue)
                {
                    settings.sortName = true;
                }
                #endregion
                
                #region Variable window settings
                // Global variable window settings are used when neither global nor local is
                // chosen.
                if (!settings.useGlobalVariableWindowSettings && !settings.useLocalVariableWindowSettings)
                {
                    settings.useGlobalVariableWindowSettings = true;
                }
                #endregion

                #region Latch reset timing
                // This step uses IsNullOrEmpty rather than Missing, so a stored "true" or "false"
                // here is kept.
                if (string.IsNullOrEmpty(settings.LatchResetLastPressedTime))
                {
                    settings.LatchResetLastPressedTime = "700";
                }
                #endregion

                #region Behavior as receiver (Secondary)
                // The secondary receive behaviour defaults to option "0".
                if (Missing(settings.SelectedActionWhenReceived_SE))
                {
                    settings.SelectedActionWhenReceived_SE = "0";
                }
                #endregion

                #region Scripting language
                // MIDI script is the default language when neither language is chosen.
                if (!settings.scriptLanguageMidiScript && !settings.scriptLanguageJavaScript)
                {
                    settings.scriptLanguageMidiScript = true;
                }
                #endregion


                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:MigrateSettings [{Connection.ContextId} done]");
            }
            catch (Exception ev)
            {
                // A failure leaves the settings partly migrated and is logged as a warning;
                // construction continues.
                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"GenericMidi:MigrateSettings [{Connection.ContextId} exception: {ev}]");
            }
        }


        /********************************************/
        private bool Missing(string prop)
        {
            // Null, empty and whitespace count as missing. So does any text that parses as a
            // boolean, so a field holding "true" or "False" is replaced during migration.
            if (string.IsNullOrWhiteSpace(prop)) return true;
            if (bool.TryParse(prop, out bool dummy)) return true;
            return false;
        }


        #region First startup
        /********************************************/
        private void IntializeFilePaths()
        {
            // Normalises four file paths and saves to the profile only if at least one of them
            // changed. On the constructor path, HandleKnownPaths has already applied the same
            // conversion to these paths just before.
            bool doSave = false;

            string val = StreamDeck_Midi.Tools.ReplaceKnownPaths(settings.SelectedFaderDesign, true);
            if (val != settings.SelectedFaderDesign)
            {
                settings.SelectedFaderDesign = val;
                doSave = true;
            }

            val = StreamDeck_Midi.Tools.ReplaceKnownPaths(settings.CycleFilePath, true);
            if (val != settings.CycleFilePath)
            {
                settings.CycleFilePath = val;
                doSave = true;
            }

            val = StreamDeck_Midi.Tools.ReplaceKnownPaths(settings.TranslationFilePath, true);
            if (val != settings.TranslationFilePath)
            {
                settings.TranslationFilePath = val;
                doSave = true;
            }

            val = StreamDeck_Midi.Tools.ReplaceKnownPaths(settings.SelectedVPotDesign, true);
            if (val != settings.SelectedVPotDesign)
            {
                settings.SelectedVPotDesign = val;
                doSave = true;
            }

            if (doSave)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:IntializeFilePaths [{Connection.ContextId} Local paths updated, saving profile]");
                SaveSettings();
            }
        }
        #endregion
        #endregion


        /********************************************/
        /// <summary>
        /// Upon recieved new dB Curve files
        /// </summary>
        private void dbCurveController_FilesChanged(WatcherChangeTypes ct, string file, string oldFile = "")
        {
            // Curves are matched by file name without extension against SelectedValueDisplay,
            // which holds the curve name.
            if (IsShowingdBValue)
            {
                string filename = Path.GetFileNameWithoutExtension(file);
                if (filename == settings.SelectedValueDisplay)
                {
                    PrepareValueDisplayDropdown();

                    if (IsVisibleInPropertyInspector)
                    {
                        SendToPI();
                    }

                    ShowValue(true);
                }
            }
        }


        /********************************************/
        private void ListOptionsFileController_FilesChangedEvent(WatcherChangeTypes ct, string file, string oldFile = "")
        {
            // Renames are caught as well, because the old name is compared along with the new one.
            if ((file == ListOptionsFileController.CCListOptionsFileName) || (oldFile == ListOptionsFileController.CCListOptionsFileName))
            {
                PrepareOptionsList();
                SendToPI();
            }
        }


        /********************************************/
        #region Transaction communicaton - From global settings
        
        /********************************************/
        private void MidiStateRestored()
        {
            // Forces a redraw once GlobalSettings reports that the MIDI state was restored.
            ShowValue(true);
        }


        /********************************************/
        private void GlobalSettingsChanged(bool constructorcall=false)
        {
            // prepare means the PI port lists need rebuilding; connectMidi means the connection
            // must be reopened.
            bool prepare = false;
            bool connectMidi = false;

            // Only a freshly created key adopts the global choices, and only once: NewInstance is
            // cleared at the end. The smo and smi cases in ReceivedSettings and the v07 case write
            // the global values that new keys copy here.
            if (NewInstance)
            {
                // Copies only when DifferentButNotNull reports a difference worth taking over.
                if (StreamDeck_Midi.Tools.DifferentButNotNull(settings.SelectedMidiOutPort, GlobalSettings.globalSettings.selectedMidiOutPort))
                {
                    prepare = true;
                    connectMidi = true;
                    settings.SelectedMidiOutPort = GlobalSettings.globalSettings.selectedMidiOutPort;
                }

                if (StreamDeck_Midi.Tools.DifferentButNotNull(settings.SelectedMidiInPort, GlobalSettings.globalSettings.selectedMidiInPort))
                {
                    prepare = true;
                    connectMidi = true;
                    settings.SelectedMidiInPort = GlobalSettings.globalSettings.selectedMidiInPort;
                }

                if (StreamDeck_Midi.Tools.DifferentButNotNull(settings.SelectedMidiChannel, GlobalSettings.globalSettings.selectedMidiChannel))
                {
                    prepare = true;
                    settings.SelectedMidiChannel = GlobalSettings.globalSettings.selectedMidiChannel;
                }

                if (StreamDeck_Midi.Tools.DifferentButNotNull(settings.RotationDirectionSwitchTime, GlobalSettings.globalSettings.VpotDirectionSwitchTime))
                {
                    prepare = true;
                    settings.RotationDirectionSwitchTime = GlobalSettings.globalSettings.VpotDirectionSwitchTime;
                }
            }


            // A selection starting with GlobalPort_ is resolved through Tools.GetPort. If the
            // resolved name differs from the open connection's port, or there is no connection,
            // the key reconnects. This check runs for every key, not only new ones.
            if ((settings.SelectedMidiOutPort?.StartsWith("GlobalPort_") ?? false) && (MidiOut != midiConnection?.MidiOut))
            {
                connectMidi = true;
                prepare = true;
            }

            if ((settings.SelectedMidiInPort?.StartsWith("GlobalPort_") ?? false) && (MidiIn != midiConnection?.MidiIn)) 
            {
                connectMidi = true;
                prepare = true;
            }

            

            // Reconnecting is skipped during construction, because the constructor calls
            // ConnectMidi itself right after this handler.
            if (connectMidi && !constructorcall)
            {
                ConnectMidi();
                // The button object must get the new connection reference, since ConnectMidi
                // disposed the old one.
                Button_Item?.UpdateMidiConnection(midiConnection);

                // Scripted keys have no connection because ConnectMidi returns early for them, so
                // their engine is told the resolved port names instead.
                if (IsControlledByScript) Button_Item?.engine?.SetMidiPorts(MidiIn, MidiOut);
            }

            // Runs on every global change, so a toggled global JavaScript option reaches the
            // button object.
            Button_Item?.EnsureEngineVersion(IsJavascript());

            // Port dropdowns are rebuilt now only while the PI is open; otherwise PrepareThings
            // rebuilds them when it next opens.
            if (prepare && IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:GlobalSettingsChanged [{Connection.ContextId} {LogSpec()} - SelectedMidiOutPort({settings.SelectedMidiOutPort}) selectedMidiChannel({settings.SelectedMidiChannel})]");
                PrepareMidiOutPort();
                PrepareMidiInPort();
                SendToPI();
            }


            NewInstance = false;
        }
        #endregion


        /********************************************/
        #region Outbound API commmunication

        /********************************************/
        #region Input data and actions

        /********************************************/
        // User pressed the button on the deck
        public override void KeyPressed(KeyPayload payload)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:KeyPressed [{Connection.ContextId} {LogSpec()}, Payload state:{payload.State.ToString()}]");
            // Set before dispatch, so messages queued while the key is held carry KeyIsPressed
            // true.
            KeyIsPressed = true;

            // Scripted keys never send MIDI from here. Script buttons forward the Stream Deck
            // state to the engine. Scripted faders and pots either forward to the button object
            // or, as the lower key of a pair, notify the synchroniser.
            if (IsControlledByScript)
            {
                if (ButtonType == eButtonType.ScriptButton)
                {
                    Button_Item.engine?.KeyPressed(payload.State);
                }
                else
                {
                    Button_Common_Fader btnf = Button_Item as Button_Common_Fader;
                    if (btnf != null)
                    {
                        // When this fader's role is Lower and FaderSpeed is 0, the key does not
                        // act itself but notifies its neighbours. The last argument is true on
                        // press and false on release.
                        if ((btnf.MyActiveButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Lower) && (settings.FaderSpeed == 0))
                        {
                            Button_Fader_Synchronizer.NotifyNeighbors(btnf.MySyncItem, false, true, true);
                        }
                        else
                        {
                            Button_Item?.KeyPressed(payload);
                        }
                    }
                    else
                    {
                        Button_Common_Vpot btnv = Button_Item as Button_Common_Vpot;
                        if (btnv != null)
                        {
                            // The same rule applies to VPot pairs, using VPotSpeed.
                            if ((btnv.MyActiveButtonRole == Button_VPot_SynchronizerItem.eButtonRole.Lower) && (settings.VPotSpeed == 0))
                            {
                                Button_VPot_Synchronizer.NotifyNeighbors(btnv.MySyncItem, false, true, true);
                            }
                            else
                            {
                                Button_Item?.KeyPressed(payload);
                            }
                        }
                        else Button_Item.engine?.SetKeyPressedState(true);
                    }
                }
            }
            else
            {
                // IsSending brackets the synchronous send through the button object.
                IsSending = true;
                bool? sent = Button_Item?.KeyPressed(payload);
                IsSending = false;
                // A false or null result shows the Stream Deck alert on the key; null means there
                // was no button object.
                if (!(sent ?? false))
                {
                    Connection?.ShowAlert();
                }
            }
        }


        /********************************************/
        // User released the buttonon the deck
        public override void KeyReleased(KeyPayload payload)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:KeyReleased [{Connection.ContextId} {LogSpec()} Payload state:{payload.State.ToString()}]");
            // Release is routed the same way as press. Unlike KeyPressed, release raises no alert
            // when nothing is sent.
            if (IsControlledByScript)
            {
                if (ButtonType == eButtonType.ScriptButton)
                {
                    Button_Item.engine?.KeyReleased(payload.State);
                }
                else
                {
                    Button_Common_Fader btnf = Button_Item as Button_Common_Fader;
                    if (btnf != null)
                    {
                        if ((btnf.MyActiveButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Lower) && (settings.FaderSpeed == 0))
                        {
                            Button_Fader_Synchronizer.NotifyNeighbors(btnf.MySyncItem, false, true, false);
                        }
                        else
                        {
                            Button_Item?.KeyReleased(payload);
                        }
                    }
                    else
                    {
                        Button_Common_Vpot btnv = Button_Item as Button_Common_Vpot;
                        if (btnv != null)
                        {
                            if ((btnv.MyActiveButtonRole == Button_VPot_SynchronizerItem.eButtonRole.Lower) && (settings.VPotSpeed == 0))
                            {
                                Button_VPot_Synchronizer.NotifyNeighbors(btnv.MySyncItem, false, true, false);
                            }
                            else
                            {
                                Button_Item?.KeyReleased(payload);
                            }
                        }
                        else Button_Item.engine?.SetKeyPressedState(false);
                    }
                }
            }
            else
            {
                Button_Item?.KeyReleased(payload);
            }

            // Cleared after dispatch, so messages queued during release handling still report the
            // key as pressed.
            KeyIsPressed = false;
        }


        /********************************************/
        // Received when Property Inspector is visible
        public override void ReceivedSettings(ReceivedSettingsPayload payload)
        {
            // Any settings payload arriving while SaveSettings has the dynamic content stripped is
            // dropped.
            if (DynamicContentRemoved) return;

            // A pending delayed save is cancelled, because this call ends with its own save.
            SaveThreadToken?.Cancel();

            bool saveGlobal = false;
            bool connectionsChanged = false;
            bool loadedFromFile = false;
            // Receiving settings marks the PI as open, which lets SendToPI send again.
            IsVisibleInPropertyInspector = true;
            bool wasShowingVU = IsShowingVU;

            bool scaleScaleChanged = false;
            bool midiConnectionChanged = false;
            bool refreshButtonGraphics = false;
            bool refreshButtonText = false;
            bool changedFaderDesign = false;
            bool pathUpdated = false;
            bool changedVPOtDesign = false;
            bool refreshColors = false;
            checkScript = false;
            bool scriptTextChanged = false;
            bool scriptChanged = false;


            // Captured before the edits, so a language switch can be detected afterwards and the
            // script callbacks re-attached.
            bool wasJavascript = IsJavascript();


            #region Analyze
            // Only properties whose values differ from the current settings are processed. A
            // payload with no changes returns before anything is saved.
            var myProps = settings.EnumerateChangedProperties(payload.Settings);
            if (myProps.Count == 0) return;                                            // Why save that which has not changed anything?


            foreach (var prop in myProps)
            {
                string propName = prop.Name.ToString();
                // A null value becomes an empty string before the switch.
                string propValue = prop.Value.ToObject<string>();
                if (propValue == null) propValue = string.Empty;


                switch (propName)
                {
                    // g05, g15 and g04 share one handler. scaleScaleChanged records whether the
                    // out value from HandleSetting and the new value fall on different sides of
                    // IsHighRange, for example "CC" against "NRPN". The stored values are rescaled
                    // after the loop.
                    case "g05":
                    case "g15":
                    case "g04":
                        object dummy0;
                        if (settings.HandleSetting(propName, propValue, out dummy0))
                        {
                            scaleScaleChanged = (IsHighRange(dummy0 as string) != IsHighRange(propValue));
                        }
                        break;


                    // g02 changes the button type. The key updates its latch membership, clears
                    // the title or image when needed, rebuilds the throttlers and the button
                    // object, and marks connectionsChanged.
                    case "g02":
                        object dummy04;
                        if (settings.HandleSetting(propName, propValue, out dummy04))
                        {
                            #region Change midi command type
                            string newType = dummy04 as string;

                            if ((GetButtonType(newType) == eButtonType.VPot)||(GetButtonType(newType) == eButtonType.ScrubWheel)) VPotFileController.DetachFromVPotFile(Connection.ContextId, newType, VpotConfigFileChanged);

                            if (GetButtonType(newType) == eButtonType.Fader)  FaderFileController.DetachFromFaderFile(Connection.ContextId, newType, FaderConfigFileChanged);

                            // If the out value names the Latch type, the key leaves its selected
                            // group. If ButtonType, now read from the new setting, is Latch, the
                            // key joins it.
                            if (GetButtonType(newType) == eButtonType.Latch) DetachFromLatchGroup();
                            if (ButtonType == eButtonType.Latch) AttachToLatchGroup();

                            bool buttonGraphics1 = IsControllingButtonGraphics(newType);
                            bool buttonGraphics2 = IsControllingButtonGraphics(settings.SelectedButtonType);

                            bool buttonText1 = IsControllingText(newType);
                            bool buttonText2 = IsControllingText(settings.SelectedButtonType);

                            // Example: an out value of "Cycle" with "Push" now in settings gives
                            // IsControllingText true and then false, so the title is cleared. The
                            // image is handled the same way through IsControllingButtonGraphics.
                            if ((buttonText1 != buttonText2) && (!buttonText2)) ClearButtonText();
                            if ((buttonGraphics1 != buttonGraphics2) && (!buttonGraphics2)) ClearButtonImage();

                            // New throttlers must exist before AddButtonConnection, which hands
                            // them to the new button object.
                            InitilizeThrottlers();
                            AddButtonConnection();
                            connectionsChanged = true;
                            #endregion
                        }
                        break;


                    // Setting g37, g38 or g39 switches the key to a custom text position. A new
                    // fader design chosen through f10 or f11 turns it off again.
                    case "g37":
                    case "g38":
                    case "g39":
                        object dummy05;
                        if (settings.HandleSetting(propName, propValue, out dummy05))
                        {
                            settings.UseCustomTextPosition = true;
                        }
                        break;



                    case "b10":
                        // Browsers report picked files with the placeholder prefix C:\fakepath\.
                        // The URI-unescaped value has that prefix removed before it is stored.
                        string file3 = Uri.UnescapeDataString(propValue).Replace("C:\\fakepath\\", "");
                        object dummy8;
                        if (settings.HandleSetting(propName, file3, out dummy8))
                        {
                            PrepareTranslationFileName();
                        }
                        break;


                    // b12 only sets connectionsChanged, which re-evaluates the dB-curve file
                    // subscription after the loop.
                    case "b12":
                        object dummy00;
                        if (settings.HandleSetting(propName, propValue, out dummy00))
                        {
                            connectionsChanged = true;
                        }
                        break;


                    case "b14":
                        object dummyLG;
                        // Attaching moves a Latch key out of its old group into the chosen one.
                        if (settings.HandleSetting(propName, propValue, out dummyLG)) AttachToLatchGroup();
                        break;


                    // An empty b15b value is stored as "0" rather than left empty.
                    case "b15b":
                        if (string.IsNullOrEmpty(propValue))
                        {
                            propValue = "0";
                        }
                        object dummySA;
                        settings.HandleSetting(propName, propValue, out dummySA);
                        break;


                    // b24 and b26 go through HandleSetting while refreshColors is still false; the
                    // flag records that one of them changed.
                    case "b24":
                    case "b26":
                        object dummyRe0;
                        if (!refreshColors)
                        {
                            if (settings.HandleSetting(propName, propValue, out dummyRe0))
                            {
                                refreshColors = true;
                            }
                        }
                        break;


                    // For b01, the cycle button object, if there is one, receives the out value
                    // and the new CycleFilePath before the PI label is rebuilt.
                    case "b01":
                        string file7 = Uri.UnescapeDataString(propValue).Replace("C:\\fakepath\\", "");
                        object dummy17;
                        if (settings.HandleSetting(propName, file7, out dummy17))
                        {
                            (Button_Item as Button_Common_Cycle)?.UpdateCycleFile(dummy17 as string, settings.CycleFilePath);
                            PrepareCycleFileName();
                        }
                        break;


                    // A new output port causes one reconnect after the loop. It also becomes the
                    // global default, which keys created later copy (see NewInstance in
                    // GlobalSettingsChanged).
                    case "smo":
                        object dummy;
                        if (settings.HandleSetting(propName, propValue, out dummy))
                        {
                            PrepareMidiOutPort();
                            midiConnectionChanged = true;
                            if (propValue != GlobalSettings.globalSettings.selectedMidiOutPort)
                            {
                                GlobalSettings.globalSettings.selectedMidiOutPort = propValue;
                                saveGlobal = true;
                            }
                        }
                        break;


                    // A new input port is handled the same way as the output port.
                    case "smi":
                        object dummy1;
                        if (settings.HandleSetting(propName, propValue, out dummy1))
                        {
                            PrepareMidiInPort();
                            midiConnectionChanged = true;
                            if (propValue != GlobalSettings.globalSettings.selectedMidiInPort)
                            {
                                GlobalSettings.globalSettings.selectedMidiInPort = propValue;
                                saveGlobal = true;
                            }
                        }
                        break;


                    // The logging checkbox creates or deletes the logger's trigger file.
                    case "el":
                        object dummy15;
                        if (settings.HandleSetting(propName, propValue, out dummy15))
                        {
                            if (settings.EnableLogging) StreamDeckLogger.MyLogger.CreateLogTriggerFile();
                            else StreamDeckLogger.MyLogger.DeleteLogTriggerFile();
                        }
                        break;


                    // f10 picks a design from the list. The watcher moves from the old design to
                    // the new one and the custom text position is reset. The case is skipped once
                    // f11 has set a path in the same batch.
                    case "f10":
                        if (!pathUpdated)
                        {
                            if (!string.IsNullOrEmpty(propValue))
                            {
                                if (propValue != settings.SelectedFaderDesign)
                                {
                                    LogParameterChange("SelectedFaderDesign", settings.SelectedFaderDesign, propValue);
                                    FaderFileController.DetachFromFaderFile(Connection.ContextId, settings.SelectedFaderDesign, FaderConfigFileChanged);
                                    settings.SelectedFaderDesign = propValue;
                                    FaderFileController.AttachToFaderFile(Connection.ContextId, settings.SelectedFaderDesign, FaderConfigFileChanged);
                                    settings.UseCustomTextPosition = false;
                                    changedFaderDesign = true;
                                }
                            }
                        }
                        break;


                    // f11 is a file picked from disk. It is unescaped, stripped of C:\fakepath\
                    // and converted with ReplaceKnownPaths(false) before being compared with the
                    // current design. pathUpdated then blocks f10 and f11 for the rest of the
                    // batch.
                    case "f11":
                        if (!pathUpdated)
                        {
                            if (!string.IsNullOrWhiteSpace(propValue))
                            {
                                string file = StreamDeck_Midi.Tools.ReplaceKnownPaths(Uri.UnescapeDataString(propValue).Replace("C:\\fakepath\\", ""), false);
                                if (file != settings.SelectedFaderDesign)
                                {
                                    LogParameterChange("FaderDesignPath", settings.FaderDesignPath, file);
                                    FaderFileController.DetachFromFaderFile(Connection.ContextId, settings.SelectedFaderDesign, FaderConfigFileChanged);
                                    // FaderDesignPath is cleared, and the chosen file becomes the
                                    // selected design.
                                    settings.FaderDesignPath = string.Empty;
                                    settings.SelectedFaderDesign = file;
                                    FaderFileController.AttachToFaderFile(Connection.ContextId, settings.SelectedFaderDesign, FaderConfigFileChanged);
                                    settings.UseCustomTextPosition = false;
                                    pathUpdated = true;
                                }
                            }
                        }
                        break;



                    // f32 is applied only when no fader design change happened earlier in the same
                    // batch.
                    case "f32":
                        if (!changedFaderDesign)
                        {
                            object dummy53;
                            if (settings.HandleSetting(propName, propValue, out dummy53))
                            {
                                changedFaderDesign = true;
                            }
                        }
                        break;


                    // v11 selects a VPot design; the watcher is moved from the out value to the
                    // design now in settings.
                    case "v11":
                        if (!changedVPOtDesign)
                        {
                            object dummy54;

                            if (settings.HandleSetting(propName, propValue, out dummy54))
                            {
                                VPotFileController.DetachFromVPotFile(Connection.ContextId, dummy54 as string, VpotConfigFileChanged);
                                VPotFileController.AttachToVPotFile(Connection.ContextId, settings.SelectedVPotDesign, VpotConfigFileChanged);
                                changedVPOtDesign = true;
                            }
                        }
                        break;


                    // v12 is a VPot design file picked from disk. It is normalised like f11,
                    // stored through the v11 key, and the watcher then moves to the new file.
                    case "v12":
                        if (!changedVPOtDesign)
                        {
                            if (!string.IsNullOrWhiteSpace(propValue))
                            {
                                string file2 = StreamDeck_Midi.Tools.ReplaceKnownPaths(Uri.UnescapeDataString(propValue).Replace("C:\\fakepath\\", ""), false);

                                object dummy6;

                                if (settings.HandleSetting("v11", file2, out dummy6))
                                {
                                    VPotFileController.DetachFromVPotFile(Connection.ContextId, dummy6 as string, VpotConfigFileChanged);
                                    VPotFileEntry list = VPotFileController.AttachToVPotFile(Connection.ContextId, file2, VpotConfigFileChanged);
                                    changedVPOtDesign = true;
                                }
                            }
                        }
                        break;



                    // v07 is mirrored into the global VPot switch time and saved at once, so new
                    // keys adopt it.
                    case "v07":
                        object dummy01;
                        if (settings.HandleSetting(propName,propValue, out dummy01))
                        {
                            GlobalSettings.globalSettings.VpotDirectionSwitchTime = settings.RotationDirectionSwitchTime;
                            SaveGlobalSettings();
                        }
                        break;


                    // se09 and se10 only record, in their refresh flags, that a change was
                    // applied.
                    case "se09":
                        object dummy08;
                        if (!refreshButtonGraphics)
                        {
                            if (settings.HandleSetting(propName, propValue, out dummy08))
                            {
                                refreshButtonGraphics = true;
                            }
                        }
                        break;


                    case "se10":
                        object dummy09;
                        if (!refreshButtonText)
                        {
                            if (settings.HandleSetting(propName, propValue, out dummy09))
                            {
                                refreshButtonText = true;
                            }
                        }
                        break;


                    // se15 and se16 store a picked icon file. A successful store copies OnIconPath
                    // into OnIconImage; se16 copies OffIconPath into OffIconImage.
                    case "se15":
                        if (!string.IsNullOrWhiteSpace(propValue))
                        {
                            string file033 = Uri.UnescapeDataString(propValue).Replace("C:\\fakepath\\", "");

                            object dummy10;
                            if (settings.HandleSetting(propName, file033, out dummy10))
                            {
                                settings.OnIconImage = settings.OnIconPath;
                            }
                        }
                        break;


                    case "se16":
                        if (!string.IsNullOrWhiteSpace(propValue))
                        {
                            string file031 = Uri.UnescapeDataString(propValue).Replace("C:\\fakepath\\", "");
                            object dummy11;
                            if (settings.HandleSetting(propName, file031, out dummy11))
                            {
                                settings.OffIconImage = settings.OffIconPath;
                            }
                        }
                        break;




                    // When applied, se23 and se24 also write the incoming value into OnValue_SE.
                    case "se23":
                    case "se24":
                        object dummy12;
                        if (!refreshButtonGraphics)
                        {
                            if (settings.HandleSetting(propName, propValue, out dummy12))
                            {
                                settings.OnValue_SE = propValue;
                                refreshButtonGraphics = true;
                            }
                        }
                        break;


                    // The picked script file is stored under the key a2. PrepareScriptFile
                    // rebuilds its label, and scriptChanged reloads the engine after the loop.
                    case "c05":
                        if (!string.IsNullOrWhiteSpace(propValue))
                        {
                            string file08 = Uri.UnescapeDataString(propValue).Replace("C:\\fakepath\\", "");
                            object dummy13;
                            if (settings.HandleSetting("a2", file08, out dummy13))
                            {
                                PrepareScriptFile();
                                scriptChanged = true;
                            }
                        }
                        break;


                    // c01 marks scriptChanged, so the engine is reloaded once after the loop.
                    case "c01":
                        object dummy14;
                        if (settings.HandleSetting(propName, propValue, out dummy14))
                        {
                            scriptChanged = true;
                        }
                        break;

                    // c03 edits the script text. Instead of reloading on every change, the wait
                    // thread started after the loop debounces it.
                    case "c03":
                        object dummy16;
                        if (settings.HandleSetting(propName, propValue, out dummy16))
                        {
                            scriptTextChanged = true;
                        }
                        break;




                    // Any other key is stored with no extra side effects.
                    default:
                        object dummy19;
                        settings.HandleSetting(propName, propValue, out dummy19);
                        break;
                }
            }
            #endregion


            #region Post analyzing things
            // Stored values are rescaled between the 7-bit range 0..127 and the 14-bit range
            // 0..16383. Going up, OnValue 127 becomes 16383; going down, 16383 becomes 127. The
            // second and third on values and the second off value are reset to the rescaled first
            // ones.
            if (scaleScaleChanged)
            {
                if (IsHighRange(settings.SelectedMidiCommand))
                {
                    settings.OnValue = ScaleUp(settings.OnValue);
                    settings.OnValue2 = settings.OnValue;
                    settings.OnValue3 = settings.OnValue;

                    settings.OffValue = ScaleUp(settings.OffValue);
                    settings.OffValue2 = settings.OffValue;

                    settings.FaderMinValue = ScaleUp(settings.FaderMinValue);
                    settings.FaderMaxValue = ScaleUp(settings.FaderMaxValue);

                    settings.VPotMinValue = ScaleUp(settings.VPotMinValue);
                    settings.VPotMaxValue = ScaleUp(settings.VPotMaxValue);
                }
                else
                {
                    settings.OnValue = ScaleDown(settings.OnValue);
                    settings.OnValue2 = settings.OnValue;
                    settings.OnValue3 = settings.OnValue;

                    settings.OffValue = ScaleDown(settings.OffValue);
                    settings.OffValue2 = settings.OffValue;

                    settings.FaderMinValue = ScaleDown(settings.FaderMinValue);
                    settings.FaderMaxValue = ScaleDown(settings.FaderMaxValue);

                    settings.VPotMinValue = ScaleDown(settings.VPotMinValue);
                    settings.VPotMaxValue = ScaleDown(settings.VPotMaxValue);
                }
            }

            // updateButtonItem is read from settings after all HandleSetting calls; when it is
            // set, the button object is told to update.
            if (settings.updateButtonItem)
            {
                Button_Item?.UpdateButtonItem();
            }

            // Reconnects once after the whole batch, so changing both ports causes a single
            // reconnect.
            if (midiConnectionChanged)
            {
                ConnectMidi();
                Button_Item?.UpdateMidiConnection(midiConnection);
                if (IsControlledByScript) Button_Item.engine?.SetMidiPorts(MidiIn, MidiOut);
            }


            // dB-curve watching follows IsShowingdBValue once the new type or display is in place.
            if (connectionsChanged)
            {
                if (IsShowingdBValue) dbCurveController.AttachTodBCurveController(dbCurveController_FilesChanged);
                else dbCurveController.DetachFromdBCurveController(dbCurveController_FilesChanged);
            }
            #endregion


            #region Post storage things
            // The engine loads the new source once per batch. dontSendToPI holds back message
            // pushes until PrepareThings and the save below.
            if (scriptChanged)
            {
                dontSendToPI = true;
                Button_Item.engine?.SetScriptSource(settings.loadScriptFromFile, settings.scriptFileFullPath, settings.scriptText);
                dontSendToPI = false;
            }


            // A language switch needs the script callbacks wired again with the new language flag.
            if (wasJavascript != IsJavascript())
            {
                AttachToScriptEvents();
            }


            // Lists and visibility flags are rebuilt without sending; the save below sends once.
            PrepareThings(false);


            // A script text edit restarts the three-second debounce instead of saving now; the
            // wait thread later applies the script and saves.
            if (scriptTextChanged)
            {
                // Cancels any wait still running, without saving, before a new one starts.
                DisposeWaitThreadToken(false);
                WaitForScriptChangesToStabilizeToken = new CancellationTokenSource();
                WaitThread = new Thread(new ParameterizedThreadStart(WaitForScriptChangesToStabilize));
                WaitThread.Start(WaitForScriptChangesToStabilizeToken.Token);
            }
            else
            {
                // Otherwise settings are saved at once, or on the loadedFromFile path after a
                // cancellable 500 ms delay.
                if (!loadedFromFile)
                {
                    SaveSettings();
                }
                else
                {
                    SaveThreadToken = new CancellationTokenSource();
                    SaveThread = new Thread(new ParameterizedThreadStart(SaveHandler));
                    SaveThread.Start(SaveThreadToken.Token);
                }
            }


            // Global settings are saved after the key's own settings when a port edit changed the
            // global defaults.
            if (saveGlobal) SaveGlobalSettings();

            #endregion


            // Forced redraw, so the key reflects the new settings.
            ShowValue(true);
        }


        /********************************************/
        /// <summary>
        /// Dispose a running wait thread and possibly override file settings from Stream Deck
        /// </summary>
        private void DisposeWaitThreadToken(bool doSave)
        {
            // Runs under ScriptChangeLock, so the wait thread is either already applying its
            // script or is cancelled before it starts to.
            lock (ScriptChangeLock)
            {
                // Only the token of a running wait thread is cancelled and disposed; a finished
                // thread's token is left alone.
                if (WaitThread?.IsAlive ?? false)
                {
                    WaitForScriptChangesToStabilizeToken?.Cancel(); 
                    WaitForScriptChangesToStabilizeToken?.Dispose();
                    // Dispose passes doSave true, so settings are persisted when a script edit was
                    // still waiting.
                    if (doSave) SaveSettings();
                }
            }
        }


        /********************************************/
        private bool IsControllingText(string selectedButtonType)
        {
            // True for types that draw their own title: pot, cycle and script button types.
            // ReceivedSettings clears the title when a type change drops this.
            if (selectedButtonType == "Push") return false;
            if (selectedButtonType == "Hold") return false;
            if (selectedButtonType == "Toggle") return false;
            if (selectedButtonType.Contains("Fader")) return false;
            if (selectedButtonType.Contains("Pot")) return true;
            if (selectedButtonType == "Cycle") return true;
            if (selectedButtonType == "Scrub") return false;
            if (selectedButtonType == "Latch") return false;
            if (selectedButtonType.Contains("Button")) return true;
            return false;
        }


        /********************************************/
        private void ClearButtonImage()
        {
            // Resets the key image to its default.
            Connection.SetDefaultImageAsync();
        }


        /********************************************/
        private void ClearButtonText()
        {
            // Clears the title set through this connection.
            Connection.SetTitleAsync(null);
        }


        /********************************************/
        private bool IsControllingButtonGraphics(string selectedButtonType)
        {
            // True for fader, pot and scrub types; ReceivedSettings resets the image when a type
            // change drops this.
            if (selectedButtonType == "Push") return false;
            if (selectedButtonType == "Hold") return false;
            if (selectedButtonType == "Toggle") return false;
            if (selectedButtonType.Contains("Fader")) return true;
            if (selectedButtonType.Contains("Pot")) return true;
            if (selectedButtonType == "Cycle") return false;
            if (selectedButtonType == "Scrub") return true;
            if (selectedButtonType == "Latch") return false;
            if (selectedButtonType.Contains("Button")) return false;
            return false;
        }


        /********************************************/
        private void LogParameterChange(string prop, string oldValue, string newValue)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:ReceivedSettings [{Connection.ContextId} {prop} : {oldValue} => {newValue}]");
        }


        /********************************************/
        private bool IsHighRange(string value)
        {
            // NRPN, pitch bend and dual CC carry 14-bit values (0..16383); the other commands use
            // 0..127.
            if (value == "NRPN") return true;
            if (value == "PB") return true;
            if (value == "CC2") return true;
            return false;
        }


        /********************************************/
        private string ScaleDown(string value)
        {
            // Integer scaling from 0..16383 to 0..127, truncating. 8192 gives 8192*127/16383 = 63,
            // and 16383 gives 127. Results above 127 are capped.
            int tmp = Math.Min(Tools.GetInt(value) * 127 / 16383, 127);
            return tmp.ToString();
        }


        /********************************************/
        private string ScaleUp(string value)
        {
            // Reverse scaling. 64 gives 64*16383/127 = 8256, and 127 gives 16383. Results above
            // 16383 are capped.
            int tmp = Math.Min(Tools.GetInt(value) * 16383 / 127, 16383);
            return tmp.ToString();
        }


        /********************************************/
        /// <summary>
        /// Worker thread to save settings to profile
        /// </summary>
        private void SaveHandler(object token)
        {
            try
            {
                CancellationToken myToken = (CancellationToken)token;
                // Waits 500 ms unless cancelled; ReceivedSettings and Dispose cancel it through
                // SaveThreadToken.
                WaitHandle.WaitAny(new[] { myToken.WaitHandle }, new TimeSpan(0, 0, 0, 0, 500));
                if (myToken.IsCancellationRequested) return;


                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:SaveHandler [{Connection?.ContextId} saving settings]");
                // Visibility is recomputed before saving, because SaveSettings sends the full
                // settings to the PI.
                ShowHideThings();
                SaveSettings();
            }
            catch
            {
            }
        }
        #endregion


        /********************************************/
        /// <summary>
        /// Global settings have been changed elsewhere
        /// Usually global variables or midi out port
        /// </summary>
        public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload)
        {
            #region Global settings
            // Global settings are handed to the shared GlobalSettings class instead of being
            // handled per key.
            GlobalSettings.ReceivedGlobalSettings(payload);
            #endregion
        }
        #endregion


        /********************************************/
        #region Other PI handling
        /********************************************/
        #region Action methods


        /********************************************/
        #region Dropdowns

        /********************************************/
        /// <summary>
        /// PI is visible - Prepare dropdown data - Triggered from ReceivedSettings and GlobalSettingsChanged
        /// </summary>
        private void PrepareDropDowns()
        {
            // Rebuilds every PI list in settings. PrepareThings calls this on each PI refresh, so
            // the lists reflect current files, ports and button type.
            PrepareOptionsList();
            PrepareMidiInPort();
            PrepareMidiOutPort();
            PrepareFaderDropdown();
            PrepareValueDisplayDropdown();
            PrepareVUScaleDropdown();
            PrepareVpotDropdown();
            PrepareActiveSpanDropdown();
            PrepareReceiveActionDropDown();
            PrepareLatchGroup();
            PrepareVPotDirections();
            PrepareMidiControl();
            PrepareMidiControl_VU();
            PrepareMidiControl_SE();
            PrepareReceiveActionDropDown_SE();
        }


        /********************************************/
        private void PrepareVPotDirections()
        {
            // Only pot and scrub keys get a direction list. Auto is offered only without
            // scripting, and a scripted key holding Auto is moved to CW.
            if ((ButtonType == eButtonType.VPot)||(ButtonType == eButtonType.ScrubWheel))
            {
                settings.VpotDirection = new List<DisplayMidiItem>();
                settings.VpotDirection.Add(new DisplayMidiItem("CW", "Clockwise", ""));
                settings.VpotDirection.Add(new DisplayMidiItem("CCW", "Counterclockwise", ""));
                settings.VpotDirection.Add(new DisplayMidiItem("BW", "Both ways", ""));

                if (!IsControlledByScript)
                {
                    settings.VpotDirection.Add(new DisplayMidiItem("Auto", "Auto", ""));
                }
                else
                {
                    if (settings.SelectedVpotDirection == "Auto")
                    {
                        settings.SelectedVpotDirection = "CW";
                    }
                }
            }
        }


        /********************************************/
        private void PrepareMidiControl()
        {
            // NRPN, PB and CP have no control list, so the empty list is kept for them.
            List<DisplayMidiItem> items = new List<DisplayMidiItem>();

            switch (CommandType)
            {
                case eCommandType.CC:
                    items = Lists.CC;
                    break;

                case eCommandType.CC2:
                    items = Lists.CCDual;
                    break;

                case eCommandType.PC:
                    items = Lists.GeneralMidi;
                    break;


                case eCommandType.Note:
                    // The note list depends on which octave is named middle C; an unknown value
                    // uses the C3 list.
                    switch (settings.SelectedMiddleC)
                    {
                        case "C3":
                            items = Lists.KeyC3;
                            break;

                        case "C4":
                            items = Lists.KeyC4;
                            break;

                        case "C5":
                            items = Lists.KeyC5;
                            break;

                        default:
                            items = Lists.KeyC3;
                            break;
                    }
                    break;
            }


            // Keys with split on/off controls get the same list in both dropdowns.
            if (Button_Item?.HasSplitControls ?? false)
            {
                settings.MidiControlOn = items;
                settings.MidiControlOff = items;
            }
            else
            {
                settings.MidiControl = items;
            }
        }


        /********************************************/
        private void PrepareMidiControl_VU()
        {
            // Only fader keys have VU settings.
            if (ButtonType != eButtonType.Fader) return;

            List<DisplayMidiItem> items = new List<DisplayMidiItem>();

            switch (CommandType_VU)
            {
                case eCommandType.CC:
                    items = Lists.CC;
                    break;

                case eCommandType.CC2:
                    items = Lists.CCDual;
                    break;

                case eCommandType.PC:
                    items = Lists.GeneralMidi;
                    break;


                case eCommandType.Note:
                    switch (settings.SelectedMiddleC_VU)
                    {
                        case "C3":
                            items = Lists.KeyC3;
                            break;

                        case "C4":
                            items = Lists.KeyC4;
                            break;

                        case "C5":
                            items = Lists.KeyC5;
                            break;

                        default:
                            items = Lists.KeyC3;
                            break;
                    }
                    break;
            }


            settings.MidiControl_VU = items;
        }


        /********************************************/
        private void PrepareMidiControl_SE()
        {
            // PC fills the separate on/off program lists and leaves MidiControl_SE as it was.
            // NRPN, PB and CP get an empty list.
            if (ButtonType != eButtonType.Fader) return;

            switch (CommandType_SE)
            {
                case eCommandType.CC:
                    settings.MidiControl_SE = Lists.CC;
                    break;

                case eCommandType.CC2:
                    settings.MidiControl_SE = Lists.CCDual;
                    break;

                case eCommandType.PC:
                    settings.MidiControlOn_SE = Lists.GeneralMidi;
                    settings.MidiControlOff_SE = Lists.GeneralMidi;
                    break;


                case eCommandType.Note:
                    settings.MidiControl_SE = settings.SelectedMiddleC_SE switch
                    {
                        "C3" => Lists.KeyC3,
                        "C4" => Lists.KeyC4,
                        "C5" => Lists.KeyC5,
                        _ => Lists.KeyC3,
                    };
                    break;


                default:
                    settings.MidiControl_SE = new List<DisplayMidiItem>();
                    break;
            }
        }


        /********************************************/
        private void PrepareScriptFile()
        {
            // Builds the HTML label for the script file: a prompt when no path is set, the file
            // name with the full path as tooltip when the file exists, or a warning when it does
            // not.
            if (settings.loadScriptFromFile)
            {
                if (string.IsNullOrWhiteSpace(settings.scriptFileFullPath))
                {
                    settings.scriptFileFilename = "<span class='ts-selectfile'>Click to select a file...</span>";
                }
                else
                {
                    if (File.Exists(settings.scriptFileFullPath))
                    {
                        settings.scriptFileFilename = "<div class='tooltip-container'><b>" + Path.GetFileName(settings.scriptFileFullPath) + "</b><div class='tooltip-content'>" + settings.scriptFileFullPath + "</div></div>";
                    }
                    else
                    {
                        settings.scriptFileFilename = "<div class='tooltip-container-fast'><img class='tswarning'><b>" + Path.GetFileName(settings.scriptFileFullPath) + "</b><div class='tooltip-content'>File not found.<br/>" + settings.scriptFileFullPath + "</div></div>";
                    }
                }
            }
        }


        /********************************************/
        private void PrepareReceiveActionDropDown()
        {
            // Only on/off types get receive behaviours; each text quotes the button object's
            // current on and off values.
            if (buttonTypes.Contains(ButtonType))
            {
                List<DisplayMidiItem> behaviours = new List<DisplayMidiItem>();

                behaviours.Add(new DisplayMidiItem("0", $"Values {Button_Item?.OnValue} and above = On. Values below {Button_Item?.OnValue} = Off", ""));
                behaviours.Add(new DisplayMidiItem("1", $"Only value {Button_Item?.OnValue} = On. All other values = Off", ""));
                // The exact on/off option "2" is not offered for Note.
                if (CommandType != eCommandType.Note) behaviours.Add(new DisplayMidiItem("2", $"Value {Button_Item?.OnValue} = On. Value {Button_Item?.OffValue} = Off. Other values are ignored.", ""));

                settings.ActionWhenReceived = behaviours;
            }
        }


        /********************************************/
        private void PrepareReceiveActionDropDown_SE()
        {
            // Secondary receive behaviours exist only for fader keys and quote the fader's
            // secondary on/off values.
            Button_Common_Fader b = Button_Item as Button_Common_Fader;
            if (b != null)
            {
                List<DisplayMidiItem> behaviours = new List<DisplayMidiItem>();

                behaviours.Add(new DisplayMidiItem("0", $"Values {b.OnValue_SE} and above = On. Values below {b.OnValue_SE} = Off", ""));
                behaviours.Add(new DisplayMidiItem("1", $"Only value {b.OnValue_SE} = On. All other values = Off", ""));
                behaviours.Add(new DisplayMidiItem("2", $"Value {b.OnValue_SE} = On. Value {b.OffValue_SE} = Off. Other values are ignored.", ""));

                settings.ActionWhenReceived_SE = behaviours;
            }
        }


        /********************************************/
        private void PrepareVpotDropdown()
        {
            // Get lists
            settings.VPotDesign = VPotFileController.GetVpotItems();
            // A selection missing from the design files is appended as "(Not found)", so the PI
            // still shows it.
            var item = settings.VPotDesign.Where(m => m.InternalName == settings.SelectedVPotDesign).FirstOrDefault();

            if (item == null)
            {
                settings.VPotDesign.Add(new DisplayMidiItem(settings.SelectedVPotDesign, settings.SelectedVPotDesign + " (Not found)", ""));
            }
        }


        /********************************************/
        private void PrepareActiveSpanDropdown()
        {
            // This is a fixed list; None, Vol, Pan and Position are the internal names
            // SelectedActiveSpan is compared with.
            settings.ActiveSpan = new List<DisplayMidiItem>();

            settings.ActiveSpan.Add(new DisplayMidiItem("None", "None", ""));
            settings.ActiveSpan.Add(new DisplayMidiItem("Vol", "From min to max (e.g. volume)", ""));
            settings.ActiveSpan.Add(new DisplayMidiItem("Pan", "From midpoint (e.g. pan)", ""));
            settings.ActiveSpan.Add(new DisplayMidiItem("Position", "At current value", ""));

        }


        /********************************************/
        private void PrepareOptionsList()
        {
            // "Select..." with internal name "-1" goes first. A selected command not in the
            // options file is appended as "[name] Not found." so the PI keeps showing it.
            settings.MidiCommand = ListOptionsFileController.GetControlChangeOptions();

            settings.MidiCommand.Insert(0, new DisplayMidiItem("-1", "Select...", ""));


            if (settings.MidiCommand.Where(c => c.InternalName == settings.SelectedMidiCommand).Any() == false)
            {
                settings.MidiCommand.Add(new DisplayMidiItem(settings.SelectedMidiCommand, "[" + settings.SelectedMidiCommand + "] Not found.", ""));
            }
        }
        #endregion


        /********************************************/
        private void PrepareLoggingCheckbox()
        {
            // Mirrors the logger's current ShouldILog state rather than the stored flag.
            settings.EnableLogging = StreamDeckLogger.MyLogger.ShouldILog;
            settings.LogID = settings.LogID = "<span class='ts-highlight4'>" + GlobalSettings.globalSettings.LogID + "</span>";
        }


        /********************************************/
        private void PrepareValueDisplayDropdown()
        {
            settings.ValueDisplay = new List<DisplayMidiItem>();

            settings.ValueDisplay.Add(new DisplayMidiItem("None", "None", ""));
            settings.ValueDisplay.Add(new DisplayMidiItem("Number", "Number", ""));
            settings.ValueDisplay.Add(new DisplayMidiItem("Percent", "Percent", ""));
            settings.ValueDisplay.Add(new DisplayMidiItem("PercentMP", "Percent from midpoint", ""));
            settings.ValueDisplay.Add(new DisplayMidiItem("P50", "Panning L50-R50", ""));
            settings.ValueDisplay.Add(new DisplayMidiItem("P100", "Panning L100-R100", ""));
            // Title is offered only for faders, and Script only for scripted keys.
            if (ButtonType == eButtonType.Fader) settings.ValueDisplay.Add(new DisplayMidiItem("Title", "Title", ""));
            settings.ValueDisplay.Add(new DisplayMidiItem("TF", "Translation File", ""));
            if (IsControlledByScript) settings.ValueDisplay.Add(new DisplayMidiItem("Script", "Controlled by script", ""));

            string changedCurve;
            // dB curves are appended after the fixed entries. GetAllCurves can report a
            // replacement name for the selected curve through changedCurve, and that name is then
            // adopted.
            settings.ValueDisplay.AddRange(dbCurveController.GetAllCurves(IsHighRange(IsFader? settings.FaderMaxValue : settings.VPotMaxValue), settings.SelectedValueDisplay, out changedCurve));
            if (!string.IsNullOrWhiteSpace(changedCurve)) settings.SelectedValueDisplay = changedCurve;


            // A selection matching no entry is appended as "(Not found)"; a match re-stores the
            // entry's internal name.
            var item = settings.ValueDisplay.Where(m => m.InternalName == settings.SelectedValueDisplay).FirstOrDefault();
            if (item == null)
            {
                settings.ValueDisplay.Add(new DisplayMidiItem(settings.SelectedValueDisplay, settings.SelectedValueDisplay + " (Not found)", ""));
            }
            else
            {
                settings.SelectedValueDisplay = item.InternalName;
            }
        }


        /********************************************/
        private void PrepareVUScaleDropdown()
        {
            // None goes first, and a missing VU scale is appended as "(Not found)". The same list
            // object is assigned to both VUScaleScript and VUScale.
            var ar = dbCurveController.GetAvailableVUScales(true);
            ar.Insert(0, new DisplayMidiItem("None", "None", ""));
            var item = ar.Where(m => m.InternalName == settings.SelectedVUScale).FirstOrDefault();
            if (item == null)
            {
                ar.Add(new DisplayMidiItem(settings.SelectedVUScale, settings.SelectedVUScale + " (Not found)", ""));
            }

            settings.VUScaleScript = ar;


            settings.VUScale = ar;
        }


        /********************************************/
        private bool IsShowingdBValue
        {
            get
            {
                // A dB value is shown only by fader, pot and scrub keys whose value display is not
                // one of the fixed NondBEntries names.
                return nonButtonTypes.Contains(ButtonType) && !NondBEntries.Contains(settings.SelectedValueDisplay);
            }
        }


        /********************************************/
        private void PrepareFaderDropdown()
        {
            // Only designs usable on buttons are listed.
            List<DisplayMidiItem> result = FaderFileController.GetFaderItems(FaderFileController.eUsage.button);


            settings.FaderDesign = result;
            
            var item = settings.FaderDesign.Where(m => m.InternalName == settings.SelectedFaderDesign).FirstOrDefault();
            
            if (item == null)
            {
                // If the selected design exists but is not usable on buttons, it is listed with
                // that explanation instead of "(Not found)".
                FaderFileEntry selectedFader = FaderFileController.GetFaderItem(settings.SelectedFaderDesign);
                if (selectedFader != null)
                {
                    if (!selectedFader.Item.Usage_Button)
                    {
                        settings.FaderDesign.Add(new DisplayMidiItem(settings.SelectedFaderDesign, selectedFader.Name + " (This is a dial design and cannot be used with buttons)", ""));
                        return;
                    }
                }
                settings.FaderDesign.Add(new DisplayMidiItem(settings.SelectedFaderDesign, settings.SelectedFaderDesign + " (Not found)", ""));
            }
            else
            {
                settings.SelectedFaderDesign = item.InternalName;
            }
        }


        /********************************************/
        private void PrepareMidiOutPort()
        {
            List<DisplayMidiItem> outPorts;
            // GetOutPortList fills the list and returns the selection to keep, which may differ
            // from the stored one.
            settings.SelectedMidiOutPort = Tools.GetOutPortList(out outPorts, settings.SelectedMidiOutPort, true);
            settings.MidiOutPorts = outPorts;
        }


        /********************************************/
        private void PrepareMidiInPort()
        {
            List<DisplayMidiItem> inPorts;
            // The input port list is built the same way, and the returned selection replaces the
            // stored one.
            settings.SelectedMidiInPort = Tools.GetInPortList(out inPorts, settings.SelectedMidiInPort, true);
            settings.MidiInPorts = inPorts;
        }


        /********************************************/
        /// <summary>
        /// Here is where we hide what shall be hidden and show what shall be shown
        /// </summary>
        public void ShowHideThings()
        {
            // Recomputes every visibility flag and label from the current type and command. It
            // only writes settings, so callers save or send afterwards.
            settings.ScriptDesignActionsPresent = false;
            settings.showScriptMessage = !string.IsNullOrWhiteSpace(settings.scriptMessage);
            settings.showScriptLanguage = GlobalSettings.advancedSettings.EnableJavascript;



            SetMultiActionWarningVisibility();
            // SetLinkedState runs before SetVVUControls, which colours the VU labels when IsLinked
            // is set.
            SetLinkedState();



            #region Version message
            string nextVersion;
            // The version message is filled only when a newer version is reported; the ok key in
            // OnSendToPlugin clears it.
            settings.ShowNewVersionMessage = GlobalSettings.CheckIfUpdatedVersionIsAvailable(CurrentVersion, out nextVersion);
            settings.versionMessage = settings.ShowNewVersionMessage ? nextVersion : string.Empty;
            #endregion


            #region Visibility for the funcions handling the various button types
            settings.ShowButton = buttonTypes.Contains(ButtonType);
            settings.ShowFader = ButtonType == eButtonType.Fader;
            settings.ShowCycle = ButtonType == eButtonType.Cycle;
            settings.ShowVPot = ButtonType == eButtonType.VPot;
            settings.ShowHold = ButtonType == eButtonType.Hold;
            settings.ShowPush = ButtonType == eButtonType.Push;
            settings.ShowToggle = ButtonType == eButtonType.Toggle;
            settings.ShowScrubWheel = ButtonType == eButtonType.ScrubWheel;
            settings.ShowLatch = ButtonType == eButtonType.Latch;
            settings.ShowScript = IsControlledByScript;

            // CC2 shows the CC section even for scripted keys; every other command section is
            // hidden when the key is scripted.
            settings.ShowCC = ((!IsControlledByScript)&&(CommandType == eCommandType.CC)) || (CommandType == eCommandType.CC2);
            settings.ShowCP = (!IsControlledByScript) && (CommandType == eCommandType.CP);
            settings.ShowPC = (!IsControlledByScript) && (CommandType == eCommandType.PC);
            settings.ShowNRPN = (!IsControlledByScript) && (CommandType == eCommandType.NRPN);
            settings.ShowNote = (!IsControlledByScript) && (CommandType == eCommandType.Note);
            settings.ShowPB = (!IsControlledByScript) && (CommandType == eCommandType.PB);

            // SetSplitControl needs the Show* flags set above, and ShowActionWhenReceived below
            // needs ShowSplitControlsCheckbox from it.
            SetSplitControl();
            SetCtrlValueLabels();
            SetVVUControls();
            SetSecondaryControls();
            SetTranslationFileVisibility();
            SetFaderLabels();

            #region Behavior as receiver
            // Receive behaviour is shown for unscripted on/off keys other than Cycle, unless split
            // controls are shown and switched on.
            settings.ShowActionWhenReceived = (!IsControlledByScript) && settings.ShowButton && (!settings.ShowCycle) && ((!settings.ShowSplitControlsCheckbox) || (!settings.SplitControls)); // When to display ActionWhenReceived_SE: See "SetSecondaryControls"
            #endregion
            #endregion


            #region VPot
            // Both-ways properties need a pot or scrub key set to BW. The switch time also shows
            // for a single-role BW pot, or for a cycle key whose manual switch is not Never.
            settings.ShowVPotBothWaysProperties = (settings.ShowVPot || settings.ShowScrubWheel) && (settings.SelectedVpotDirection == "BW");
            settings.ShowDirectionSwitchTime = ((settings.ShowVPot || settings.ShowScrubWheel) && (settings.SelectedVpotDirection == "BW") && (settings.ButtonRole_Single)) || ((settings.ShowCycle) && (settings.SelectedCycleManualSwitch != "Never"));
            #endregion


            #region Fader
            settings.ShowTitleField = settings.ShowFader && (settings.SelectedValueDisplay == "Title");
            // Script properties show for scripted on/off keys, and for other scripted keys not
            // marked ButtonRole_Upper.
            settings.ShowScriptProperties = IsControlledByScript && (settings.ShowButton || !settings.ButtonRole_Upper);
            settings.ShowScrubWheelSingleStepTime = settings.ShowScrubWheel && settings.SelectedScrubWheelRepititionStart == "Later";
            #endregion
        }



        /********************************************/
        private void SetLinkedState()
        {
            // A key counts as linked when its fader or VPot button object reports a role other
            // than Neither.
            settings.IsLinked =
                        ((ButtonType == eButtonType.Fader) && (!((Button_Item as Button_Common_Fader) == null) && ((Button_Item as Button_Common_Fader).MyActiveButtonRole != Button_Fader_SynchronizerItem.eButtonRole.Neither))) ||
                        ((ButtonType == eButtonType.VPot) && (!((Button_Item as Button_Common_Vpot) == null) && ((Button_Item as Button_Common_Vpot).MyActiveButtonRole != Button_VPot_SynchronizerItem.eButtonRole.Neither))) ||
                        ((ButtonType == eButtonType.ScrubWheel) && (!((Button_Item as Button_Common_Vpot) == null) && ((Button_Item as Button_Common_Vpot).MyActiveButtonRole != Button_VPot_SynchronizerItem.eButtonRole.Neither)));


            if (settings.IsLinked)
            {
                Button_Common_Fader btnf = Button_Item as Button_Common_Fader;
                if (btnf != null)
                {
                    // The position describes where the companion sits. In the same row, a greater
                    // column for this key gives "to the left"; a smaller row for this key gives
                    // "below"; otherwise "above". For example, this key at row 1 column 2 with its
                    // companion at row 1 column 1 gives "to the left".
                    Button_Fader_SynchronizerItem companion = Button_Fader_Synchronizer.GetCompanion(btnf.MySyncItem);
                    if (companion != null)
                    {
                        string position = "above";
                        if (btnf.MySyncItem?.Row == companion.Row)
                        {
                            if (btnf.MySyncItem?.Column > companion.Column) position = "to the left"; else position = "to the right";
                        }
                        else if (btnf.MySyncItem?.Row < companion.Row)
                        {
                            position = "below";
                        }
                        settings.SynchMessage = "Properties with green labels are synced with the button " + position + ".";
                    }
                }

                // VPot pairs get the same wording.
                Button_Common_Vpot btnv = Button_Item as Button_Common_Vpot;
                if (btnv != null)
                {
                    Button_VPot_SynchronizerItem companion = Button_VPot_Synchronizer.GetCompanion(btnv.MySyncItem);
                    if (companion != null)
                    {
                        string position = "above";
                        if (btnv.MySyncItem?.Row == companion.Row)
                        {
                            if (btnv.MySyncItem?.Column > companion.Column) position = "to the left"; else position = "to the right";
                        }
                        else if (btnv.MySyncItem?.Row < companion.Row)
                        {
                            position = "below";
                        }
                        settings.SynchMessage = "Properties with green labels are synced with the button " + position + ".";
                    }
                }
            }
        }


        /********************************************/
        private void SetVVUControls()
        {
            // Scripted keys hide all VU control inputs.
            if (settings.ShowScript)
            {
                settings.ShowDropdown_VU = false;
                settings.ShowField_VU = false;
                settings.ShowVMiddleC_VU = false;
            }
            else
            {
                // Linked keys get labels wrapped in a green span, matching the sync message about
                // green labels.
                string sta = settings.IsLinked ? "<span style = 'color: #3ec195;'>" : string.Empty;
                string end = settings.IsLinked ? "</span>" : string.Empty;


                // Note, CC and CC2 pick the VU control from a dropdown; NRPN uses a free field.
                settings.ShowDropdown_VU = (settings.SelectedCommand_VU == "Note") || (settings.SelectedCommand_VU == "CC") || (settings.SelectedCommand_VU == "CC2");
                settings.ShowField_VU = settings.SelectedCommand_VU == "NRPN";
                settings.SingleRowValueLabel_VU = settings.SelectedCommand_VU == "Note" ? "Velocity" : "Value";
                if (settings.SelectedCommand_VU == "Note") settings.ControlLabel_VU = sta + "Note" + end; else if (settings.SelectedCommand_VU == "PC") settings.ControlLabel_VU = sta + "Program" + end; else settings.ControlLabel_VU = sta + "Control" + end;
                settings.ShowVMiddleC_VU = settings.SelectedCommand_VU == "Note";
 
            }
        }


        /********************************************/
        private void SetSecondaryControls()
        {
            // Each secondary command decides which rows and fields show and what they are called.
            // Any other value leaves the previous flags untouched.
            if (settings.SelectedCommand_SE == "PC")
            {
                settings.ShowVMiddleC_SE = false;

                settings.ShowControlRow_SE = false;
                settings.ShowControlRowDropdown_SE = true;
                settings.ShowControlRowField_SE = false;

                settings.ShowValuesOnSeparateRow_SE = false;
                settings.ShowTwoRowValues_SE = true;
                settings.ShowValuesOnControlRow_SE = false;
                settings.SingleRowValueLabel_SE = "Value";
                settings.ControlLabel_SE = "Program";
            }
            else if ((settings.SelectedCommand_SE == "CC") || (settings.SelectedCommand_SE == "CC2"))
            {
                settings.ShowVMiddleC_SE = false;

                settings.ShowControlRow_SE = true;
                settings.ShowControlRowDropdown_SE = true;
                settings.ShowControlRowField_SE = false;

                settings.ShowValuesOnSeparateRow_SE = true;
                settings.ShowTwoRowValues_SE = false;
                settings.ShowValuesOnControlRow_SE = false;
                settings.SingleRowValueLabel_SE = "Value";
                settings.ControlLabel_SE = "Control";
            }
            else if (settings.SelectedCommand_SE == "NRPN")
            {
                settings.ShowVMiddleC_SE = false;

                settings.ShowControlRow_SE = true;
                settings.ShowControlRowDropdown_SE = false;
                settings.ShowControlRowField_SE = true;

                settings.ShowValuesOnSeparateRow_SE = false;
                settings.ShowTwoRowValues_SE = false;
                settings.ShowValuesOnControlRow_SE = true;
                settings.SingleRowValueLabel_SE = "Value";
                settings.ControlLabel_SE = "Control";
            }
            else if (settings.SelectedCommand_SE == "PB")
            {
                settings.ShowVMiddleC_SE = false;

                settings.ShowControlRow_SE = false;
                settings.ShowControlRowDropdown_SE = false;
                settings.ShowControlRowField_SE = false;

                settings.ShowValuesOnSeparateRow_SE = true;
                settings.ShowTwoRowValues_SE = false;
                settings.ShowValuesOnControlRow_SE = false;
                settings.SingleRowValueLabel_SE = "Value";
                settings.ControlLabel_SE = "Control";
            }
            else if (settings.SelectedCommand_SE == "CP")
            {
                settings.ShowVMiddleC_SE = false;

                settings.ShowControlRow_SE = false;
                settings.ShowControlRowDropdown_SE = false;
                settings.ShowControlRowField_SE = false;

                settings.ShowValuesOnSeparateRow_SE = true;
                settings.ShowTwoRowValues_SE = false;
                settings.ShowValuesOnControlRow_SE = false;
                settings.SingleRowValueLabel_SE = "Value";
                settings.ControlLabel_SE = "Control";
            }
            else if (settings.SelectedCommand_SE == "Note")
            {
                settings.ShowVMiddleC_SE = true;

                settings.ShowControlRow_SE = true;
                settings.ShowControlRowDropdown_SE = true;
                settings.ShowControlRowField_SE = false;

                settings.ShowValuesOnSeparateRow_SE = true;
                settings.ShowTwoRowValues_SE = false;
                settings.ShowValuesOnControlRow_SE = false;
                settings.SingleRowValueLabel_SE = "Velocity";
                settings.ControlLabel_SE = "Note";
            }
        }


        /********************************************/
        private void SetCtrlValueLabels()
        {
            // Control value and value labels
            settings.OnValueLabel = ((settings.ShowScrubWheel) || (settings.ShowVPot)) ? "Clockwise" : "On";
            // Pot and scrub keys name their two values by rotation direction; other types use
            // on/off.
            settings.OffValueLabel = ((settings.ShowScrubWheel) || (settings.ShowVPot)) ? "Counterclockwise" : "Off";
            settings.OnValueLabel2 = ((settings.ShowScrubWheel) || (settings.ShowVPot)) ? "CW" : "On";
            settings.OffValueLabel2 = ((settings.ShowScrubWheel) || (settings.ShowVPot)) ? "CCW" : "Off";
            settings.OnCtrlLabel = settings.ShowNote ? "Note" : "Control";
            settings.OnCtrlLabel2 = settings.OnCtrlLabel;
            settings.OnValueVelocityLabel = settings.ShowNote ? "Velocity" : "Value";
            settings.SingleRowValueLabel = settings.ShowNote ? "Velocity" : "Value";
            settings.OnValueVelocityLabel2 = settings.OnValueVelocityLabel;


            // Note and PC rename the control field; every other command keeps "Control".
            settings.ControlLabel = settings.ShowNote ? "Note" : settings.ShowPC ? "Program" : "Control";
            settings.SplitControlLabel = settings.ShowNote ? "<span></span>Use separate notes for on/off" : settings.ShowPC ? "<span></span>Use separate programs for on/off" : "<span></span>Use separate controls for on/off";
        }


        /********************************************/
        private void SetFaderLabels()
        {
            // Scripting changes labels
            if (ButtonType == eButtonType.Fader)
            {
                // Scripted faders relabel the orientation options as plain horizontal and
                // vertical.
                if (IsControlledByScript)
                {
                    settings.Label_FaderOrientation_Horizontal = "<span></span>Horizontal";
                    settings.Label_FaderOrientation_Auto_Vertical = "<span></span>Vertical";

                }
                else
                {
                    settings.Label_FaderOrientation_Horizontal = "<span></span>Single horizontal";
                    settings.Label_FaderOrientation_Auto_Vertical = "<span></span>Auto";
                }
            }
        }


        /********************************************/
        private void SetSplitControl()
        {
            // Control visibility #1 - Should they be visible?
            if (IsControlledByScript)
            {
                // Scripted keys hide every control and value row.
                settings.ShowSplitControlsCheckbox = false;
                settings.ShowControlRow = false;
                settings.ShowValuesOnSeparateRow = false;

                settings.ShowTwoRowValues = false;
                settings.ShowTwoRowValueFields = false;
                settings.ShowValuesOnControlRow = false;
            }
            else if (settings.ShowButton)
            {
                // Program change uses two value rows, none for Cycle, and offers no split option.
                if (settings.ShowPC)
                {
                    settings.ShowSplitControlsCheckbox = false;
                    settings.ShowControlRow = false;
                    settings.ShowValuesOnSeparateRow = false;

                    settings.ShowTwoRowValues = !settings.ShowCycle;
                    settings.ShowTwoRowValueFields = false;
                    settings.ShowValuesOnControlRow = false;
                }
                else if (settings.ShowCC)
                {
                    // CC offers split controls except for Cycle. When split is switched on, two
                    // rows replace the single control row.
                    settings.ShowSplitControlsCheckbox = !settings.ShowCycle;
                    bool useSplitRows = (settings.ShowSplitControlsCheckbox && settings.SplitControls);

                    settings.ShowControlRow = !useSplitRows;
                    settings.ShowValuesOnSeparateRow = !useSplitRows && !settings.ShowCycle;
                    settings.ShowValuesOnControlRow = false;

                    settings.ShowTwoRowValues = useSplitRows;
                    settings.ShowTwoRowValueFields = true;
                }
                else if (settings.ShowNRPN)
                {
                    // NRPN puts its values on the control row unless split is on or the key is
                    // Cycle.
                    settings.ShowSplitControlsCheckbox = !settings.ShowCycle;
                    bool useSplitRows = (settings.ShowSplitControlsCheckbox && settings.SplitControls);

                    settings.ShowControlRow = !useSplitRows;
                    settings.ShowValuesOnSeparateRow = false;
                    settings.ShowValuesOnControlRow = !useSplitRows && !settings.ShowCycle;

                    settings.ShowTwoRowValues = useSplitRows && !settings.ShowCycle;
                    settings.ShowTwoRowValueFields = !settings.ShowCycle;
                }
                else if (settings.ShowPB)
                {
                    settings.ShowSplitControlsCheckbox = false;
                    settings.ShowControlRow = false;
                    settings.ShowValuesOnSeparateRow = !settings.ShowCycle;
                    settings.ShowValuesOnControlRow = false;

                    settings.ShowTwoRowValues = false;
                    settings.ShowTwoRowValueFields = false;
                }
                else if (settings.ShowCP)
                {
                    settings.ShowSplitControlsCheckbox = false;
                    settings.ShowControlRow = false;
                    settings.ShowValuesOnSeparateRow = !settings.ShowCycle;
                    settings.ShowValuesOnControlRow = false;

                    settings.ShowTwoRowValues = false;
                    settings.ShowTwoRowValueFields = false;
                }
                else if (settings.ShowNote)
                {
                    settings.ShowSplitControlsCheckbox = false;
                    settings.ShowControlRow = true;
                    settings.ShowValuesOnSeparateRow = !settings.ShowCycle;
                    settings.ShowValuesOnControlRow = false;

                    settings.ShowTwoRowValues = false;
                    settings.ShowTwoRowValueFields = !settings.ShowCycle;
                }
            }
            else
            {
                // Scrub keys show one value row for PB and CP and two rows for other commands;
                // value fields are hidden for PC.
                if (ButtonType == eButtonType.ScrubWheel)
                {
                    settings.ShowSplitControlsCheckbox = false;
                    settings.ShowControlRow = false;
                    settings.ShowValuesOnSeparateRow = settings.ShowPB || settings.ShowCP;

                    settings.ShowTwoRowValues = !settings.ShowPB && !settings.ShowCP;
                    settings.ShowTwoRowValueFields = !settings.ShowPC;
                    settings.ShowValuesOnControlRow = false; // Value field does not fit on the control row
                }
                else
                {
                    // Other continuous keys show only the control row, and only for commands that
                    // carry a control number.
                    settings.ShowSplitControlsCheckbox = false;
                    settings.ShowControlRow = !settings.ShowPB && !settings.ShowCP && !settings.ShowPC;
                    settings.ShowValuesOnSeparateRow = false;

                    settings.ShowTwoRowValues = false;
                    settings.ShowTwoRowValueFields = false;
                    settings.ShowValuesOnControlRow = false;
                }
            }
        }



        /********************************************/
        /// <summary>
        /// Offset value based on middle C setting (in terms of MIDI note)
        /// </summary>
        /// <param name="middleC">Middle C value</param>
        /// <returns>Offset depending on middle C</returns>
        private int GetMiddleC_Offset(string middleC="")
        {
            // An empty argument uses the key's own SelectedMiddleC.
            string nc = middleC == "" ? settings.SelectedMiddleC : middleC;             // SelectedMiddleC

            int offset = 0;
            // C3 adds 12 and C5 subtracts 12; C4 and any other value give 0.
            if (nc == "C3") offset += 12;
            else if (nc == "C5") offset -= 12;

            return offset;
        }


        /********************************************/
        private void PrepareTranslationFileName()
        {
            // Only the TF display uses a translation file. The label has four states: prompt, file
            // OK, file with problems (tooltip from the parsed steps) and file not found.
            if (settings.SelectedValueDisplay == "TF")
            {
                if (string.IsNullOrWhiteSpace(settings.TranslationFilePath)) settings.TranslationFileField = "<span class='ts-selectfile'>Click to select a file...</span>"; else
                {
                    // Attaching registers this key with the translation controller; Dispose
                    // detaches by the settings path.
                    MyTranslationFile = TranslationController.AttachToTranslationFile(Connection.ContextId, settings.TranslationFilePath, null);
                    if (MyTranslationFile.File.IsFound)
                    {
                        if (MyTranslationFile.Steps.FileOK)
                        {
                            settings.TranslationFileField = "<div class='tooltip-container'><img class='tsok'><b>" + Path.GetFileName(settings.TranslationFilePath) + "</b><div class='tooltip-content'>" + settings.TranslationFilePath + "</div></div>";
                        }
                        else
                        {
                            settings.TranslationFileField = "<div class='tooltip-container-fast'><img class='tswarning'><b>" + Path.GetFileName(settings.TranslationFilePath) + "</b><div class='tooltip-content'>" + MyTranslationFile.Steps.Tooltip + "</div></div>";
                        }
                    }
                    else
                    {
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"GenericMidi:TransactionFile [{Connection.ContextId} {ButtonPosition} Translation file '{settings.TranslationFilePath}' could not be found]");
                        settings.TranslationFileField = "<div class='tooltip-container-fast'><img class='tswarning'><b>" + Path.GetFileName(settings.TranslationFilePath) + "</b><div class='tooltip-content'>File not found.<br/>" + settings.TranslationFilePath + "</div></div>";
                    }
                }
            }
        }


        /********************************************/
        // For the translation file only
        private void SetTranslationFileVisibility()
        {
            // Only fader and VPot keys show the translation file; scrub keys do not, even with TF
            // selected.
            settings.ShowTranslationfile = ((ButtonType == eButtonType.Fader) || (ButtonType == eButtonType.VPot)) && (settings.SelectedValueDisplay == "TF");
        }


        /********************************************/
        private void PrepareCycleFileName()
        {
            if (ButtonType == eButtonType.Cycle)
            {
                if (string.IsNullOrWhiteSpace(settings.CycleFilePath)) settings.CycleFileField = "<span class='ts-selectfile'>Click to select a file...</span>"; else
                {
                    // Looks the file up without attaching. A null result or a file not found shows
                    // the not-found label.
                    var f = TranslationController.GetTranslationFile(settings.CycleFilePath);
                    if (f?.File?.IsFound == true)
                    {
                        if (f.Steps.FileOK)
                        {
                            settings.CycleFileField = "<div class='tooltip-container'><img class='tsok'><b>" + Path.GetFileName(settings.CycleFilePath) + "</b><div class='tooltip-content'>" + settings.CycleFilePath + "</div></div>";
                        }
                        else
                        {
                            settings.CycleFileField = "<div class='tooltip-container-fast'><img class='tswarning'><b>" + Path.GetFileName(settings.CycleFilePath) + "</b><div class='tooltip-content'>" + f.Steps.Tooltip + "</div></div>";
                        }
                    }
                    else
                    {
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"GenericMidi:CycleTranslationFile [{Connection.ContextId} {ButtonPosition} Cycle translation file '{settings.CycleFilePath}' could not be found]");
                        settings.CycleFileField = "<div class='tooltip-container-fast'><img class='tswarning'><b>" + Path.GetFileName(settings.CycleFilePath) + "</b><div class='tooltip-content'>File not found.<br/>" + settings.CycleFilePath + "</div></div>";
                    }
                }
            }
        }
        #endregion




        /********************************************/
        public bool IsShowingVU
        {
            get
            {
                return ButtonType == eButtonType.Fader && settings.ShowVUMeter;
            }
        }


        /********************************************/
        private void SetMultiActionWarningVisibility()
        {
            // Fader, hold, pot and scrub keys show a warning when they sit inside a multi action.
            settings.ShowMultiWarning = ((ButtonType == eButtonType.Fader) || (ButtonType == eButtonType.Hold) || (ButtonType == eButtonType.VPot) || (ButtonType == eButtonType.ScrubWheel)) && IsInMultiAction;
        }
        #endregion


        /********************************************/
        #region PI connection and data update
        /********************************************/
        #region MIDI Queue management

        /********************************************/
        private void StartQueues()
        {
            // Replaces any earlier queue. Each dequeued EventData goes to ProcessEventData, and
            // handler exceptions are logged as warnings.
            messageQueue?.Dispose();
            messageQueue = new Throttler.MessageQueue<EventData>((evt) => ProcessEventData(evt), true, "GenericMidiQueue-" + Connection.ContextId, (ex) => {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"GenericMidi:MessageQueue handler exception [{Connection.ContextId}] {ex}");
            });
        }


        /********************************************/
        private void TriggerQueue(IMessage message, bool isReceived)
        {
            // Does nothing once DisposeQueueToken has set the queue to null.
            messageQueue?.Enqueue(new EventData() { Message = message, IsReceived = isReceived, KeyIsPressed = KeyIsPressed });
        }


        /********************************************/
        private void ProcessEventData(EventData evt)
        {
            if (evt == null) return;
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:MessageQueue [{Connection.ContextId}] handling message ({evt.Message}), isReceived({evt.IsReceived})");
            // Received messages go to MessageReceivedEvent, and messages sent on this connection
            // go to MessageSentEvent.
            if (evt.IsReceived) Button_Item?.MessageReceivedEvent(evt.Message); else Button_Item?.MessageSentEvent(evt.Message);
        }


        /********************************************/
        /// <summary>
        /// Data shared with the message queue
        /// </summary>
        private class EventData
        {
            public IMessage Message { get; set; }
            public bool KeyIsPressed { get; set; }
            public bool IsReceived { get; set; }
        }


        /********************************************/
        private void DisposeQueueToken()
        {
            messageQueue?.Dispose();
            messageQueue = null;
        }
        #endregion


        /********************************************/
        private void MidiConnection_ControlChangeReceivedEvent(ControlChangeMessage message, List<string> eventChain)
        {
            // Incoming CC is queued only if the button object claims it; with no button object
            // nothing is queued.
            if (Button_Item?.ShouldICare(message) ?? false)
            {
                TriggerQueue(message, true);
            }
        }


        /********************************************/
        private void MidiConnection_ControlChangeSentEvent(ControlChangeMessage message, List<string> eventChain)
        {
            if (Button_Item?.ShouldICare(message) ?? false)
            {
                TriggerQueue(message, false);
            }
        }


        /********************************************/
        private void HandleControlChange(ControlChangeMessage message, bool isReceived)
        {
            // Collects whether the primary, VU or secondary setting matches this CC by channel and
            // control number.
            bool care = false;

            if (CommandType == eCommandType.CC)
            {
                if ((Channel == message.Channel) && (Tools.GetInt(settings.SelectedMidiControl)  == message.Control))
                {
                    care = true;
                }
            }

            if (Enabled_VU && GetCommandType(settings.SelectedCommand_VU) == eCommandType.CC)
            {
                if ((Tools.GetInt(settings.Channel_VU) == message.Channel) && (Tools.GetInt(settings.SelectedMidiControl_VU) == message.Control))
                {
                    care = true;
                }
            }

            if (Enabled_SE && GetCommandType(settings.SelectedCommand_SE) == eCommandType.CC)
            {
                if ((Tools.GetInt(settings.Channel_SE) == message.Channel) && (Tools.GetInt(settings.SelectedMidiControl_SE) == message.Control))
                {
                    care = true;
                }
            }

            if (CommandType == eCommandType.CC2)
            {
                if (Channel == message.Channel)
                {
                    // CC2 controls are stored offset by 128. The message may carry either the base
                    // control or base+32, the MIDI MSB/LSB pairing. For example, Control "135"
                    // matches controls 7 and 39.
                    int baseCtrl = Tools.GetInt(settings.Control) - 128;
                    int otherCtrl = baseCtrl + 32;
                    if ((baseCtrl == message.Control) || (otherCtrl == message.Control))
                    {
                        care = true;
                    }
                }
            }

            if (Enabled_VU && GetCommandType(settings.SelectedCommand_VU) == eCommandType.CC2)
            {
                if (Tools.GetInt(settings.Channel_VU) == message.Channel)
                {
                    int baseCtrl = Tools.GetInt(settings.Control_VU) - 128;
                    int otherCtrl = baseCtrl + 32;
                    if ((baseCtrl == message.Control) || (otherCtrl == message.Control))
                    {
                        care = true;
                    }
                }
            }

            if (Enabled_SE && GetCommandType(settings.SelectedCommand_SE) == eCommandType.CC2)
            {
                if (Tools.GetInt(settings.Channel_SE) == message.Channel)
                {
                    int baseCtrl = Tools.GetInt(settings.Control_SE) - 128;
                    int otherCtrl = baseCtrl + 32;
                    if ((baseCtrl == message.Control) || (otherCtrl == message.Control))
                    {
                        care = true;
                    }
                }
            }



            if (care) TriggerQueue(message, isReceived);



            if (Button_Item?.ShouldICare(message) ?? false)
            {
                TriggerQueue(message, isReceived);
            }
        }


        /********************************************/
        private void MidiConnection_NRPNReceivedEvent(NRPNMessage message, List<string> eventChain)
        {
            if (Button_Item?.ShouldICare(message) ?? false)
            {
                TriggerQueue(message, true);
            }
        }


        /********************************************/
        private void MidiConnection_NRPNSentEvent(NRPNMessage message, List<string> eventChain)
        {
            if (Button_Item?.ShouldICare(message) ?? false)
            {
                TriggerQueue(message, false);
            }
        }


        /********************************************/
        private void HandleNRPN(NRPNMessage message, bool isReceived)
        {
            bool care = false;


            // NRPN matching checks the channel only; parameter numbers are not compared here.
            if (settings.SelectedMidiCommand == "NRPN")
            {
                if (Channel == message.Channel)
                {
                    care = true;
                }
            }


            if (Enabled_VU && settings.SelectedCommand_VU == "NRPN")
            {
                if (Tools.GetInt(settings.Channel_VU) == message.Channel)
                {
                    care = true;
                }
            }


            if (Enabled_SE && settings.SelectedCommand_SE == "NRPN")
            {
                if (Tools.GetInt(settings.Channel_SE) == message.Channel) 
                {
                    care = true;
                }
            }


            if (care) TriggerQueue(message, isReceived);
        }


        /********************************************/
        private void MidiConnection_PitchBendReceivedEvent(PitchBendMessage message, List<string> eventChain)
        {
            if (Button_Item?.ShouldICare(message) ?? false)
            {
                TriggerQueue(message, true);
            }
        }


        /********************************************/
        private void MidiConnection_PitchBendSentEvent(PitchBendMessage message, List<string> eventChain)
        {
            if (Button_Item?.ShouldICare(message) ?? false)
            {
                TriggerQueue(message, false);
            }
        }


        /********************************************/
        private void HandlePitchBend(PitchBendMessage message, bool isReceived)
        {
            // Pitch bend has no control number, so a channel match on the primary, VU or secondary
            // setting is enough.
            bool care = false;


            // Primary
            if (settings.SelectedMidiCommand == "PB")
            {
                if (Channel == message.Channel)
                {
                    care = true;
                }
            }


            // VU
            if (Enabled_VU && settings.SelectedCommand_VU == "PB")
            {
                if (Tools.GetInt(settings.Channel_VU) == message.Channel)
                {
                    care = true;
                }
            }


            // Secondary
            if (Enabled_SE && settings.SelectedCommand_SE == "PB")
            {
                if (Tools.GetInt(settings.Channel_SE) == message.Channel)
                {
                    care = true;
                }
            }


            if (care) TriggerQueue(message, isReceived);
        }


        /********************************************/
        private void MidiConnection_NoteOnReceivedEvent(NoteOnMessage message, List<string> eventChain)
        {
            if (Button_Item?.ShouldICare(message) ?? false)
            {
                TriggerQueue(message, true);
            }
        }


        /********************************************/
        private void MidiConnection_NoteOnSentEvent(NoteOnMessage message, List<string> eventChain)
        {
            if (Button_Item?.ShouldICare(message) ?? false)
            {
                TriggerQueue(message, false);
            }
        }


        /********************************************/
        private void HandleNoteOn(NoteOnMessage message, bool isReceived)
        {
            bool care = false;


            // Notes match on both channel and key, using the raw Control settings.
            if (settings.SelectedMidiCommand == "Note")
            {
                if ((Channel == message.Channel) && (Tools.GetInt(settings.Control) == message.Key))
                {
                    care = true;
                }
            }


            // VU
            if (Enabled_VU && settings.SelectedCommand_VU == "Note")
            {
                if ((Tools.GetInt(settings.Channel_VU) == message.Channel) && (Tools.GetInt(settings.Control_VU) == message.Key))
                {
                    care = true;
                }
            }


            // Secondary
            if (Enabled_SE && settings.SelectedCommand_SE == "Note")
            {
                if ((Tools.GetInt(settings.Channel_SE) == message.Channel) && (Tools.GetInt(settings.Control_SE) == message.Key))
                {
                    care = true;
                }
            }


            if (care) TriggerQueue(message, isReceived);
        }


        /********************************************/
        private void MidiConnection_NoteOffReceivedEvent(NoteOffMessage message, List<string> eventChain)
        {
        }


        /********************************************/
        private void MidiConnection_NoteOffSentEvent(NoteOffMessage message, List<string> eventChain)
        {
        }


        /********************************************/
        private void MidiConnection_ChannelPressureReceivedEvent(ChannelPressureMessage message, List<string> eventChain)
        {
            if (Button_Item?.ShouldICare(message) ?? false)
            {
                TriggerQueue(message, true);
            }
        }


        /********************************************/
        private void MidiConnection_ChannelPressureSentEvent(ChannelPressureMessage message, List<string> eventChain)
        {
            if (Button_Item?.ShouldICare(message) ?? false)
            {
                TriggerQueue(message, false);
            }
        }


        /********************************************/
        private void HandleChannelPressure(ChannelPressureMessage message, bool isReceived)
        {
            // Channel pressure matches on channel only, like pitch bend.
            bool care = false;


            // Primary
            if (settings.SelectedMidiCommand == "CP")
            {
                if (Channel == message.Channel)
                {
                    care = true;
                }
            }



            // VU
            if (Enabled_VU && settings.SelectedCommand_VU == "CP")
            {
                if (Tools.GetInt(settings.Channel_VU) == message.Channel)
                {
                    care = true;
                }
            }



            // Secondary
            if (Enabled_SE && settings.SelectedCommand_SE == "CP")
            {
                if (Tools.GetInt(settings.Channel_SE) == message.Channel)
                {
                    care = true;
                }
            }


            if (care) TriggerQueue(message, isReceived);
        }


        /********************************************/
        private void MidiConnection_ProgramChangeReceivedEvent(ProgramChangeMessage message, List<string> eventChain)
        {
            if (Button_Item?.ShouldICare(message) ?? false)
            {
                TriggerQueue(message, true);
            }
        }


        /********************************************/
        private void MidiConnection_ProgramChangeSentEvent(ProgramChangeMessage message, List<string> eventChain)
        {
            if (Button_Item?.ShouldICare(message) ?? false)
            {
                TriggerQueue(message, false);
            }
        }


        /********************************************/
        private void HandleProgramChange(ProgramChangeMessage message, bool isReceived)
        {
            // Program change matches on channel only; the program number is not compared.
            bool care = false;


            // Primary
            if (settings.SelectedMidiCommand == "PC")
            {
                if (Channel == message.Channel)
                {
                    care = true;
                }
            }



            // VU
            if (Enabled_VU && settings.SelectedCommand_VU == "PC")
            {
                if (Tools.GetInt(settings.Channel_VU) == message.Channel)
                {
                    care = true;
                }
            }



            // Secondary
            if (Enabled_SE && settings.SelectedCommand_SE == "PC")
            {
                if (Tools.GetInt(settings.Channel_SE) == message.Channel)
                {
                    care = true;
                }
            }

            if (care) TriggerQueue(message, isReceived);
        }


        /********************************************/
        #region Push and pull

        /********************************************/
        private void SetImage(string path)
        {
            // The image comes from the shared cache, looked up by context, position and path, and
            // then goes through the image throttler.
            SKBitmap image = ImageCacheController2.ImageController.GetImage(Connection.ContextId, ButtonPosition, path, false);
            imageThrottler.SetImage(image, false);
        }


        /********************************************/
        private void SetImage(SKBitmap image)
        {
            imageThrottler.SetImage(image, false);
        }
        #endregion


        /********************************************/
        private string LogSpec()
        {
            // One-line summary of ports, channel and command for the debug logs.
            return $"OutPort({MidiOut}) InPort({MidiIn}) Channel({settings.SelectedMidiChannel}) Command({settings.SelectedMidiCommand})";
        }
        #endregion


        /********************************************/
        #region Disposal

        /********************************************/
        /// <summary>
        /// "Destructor"
        /// </summary>
        public override void Dispose()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:Dispose [{Connection.ContextId} {LogSpec()}]");

            // Settings are saved if a script edit was still waiting, before that wait is
            // cancelled.
            DisposeWaitThreadToken(true);
            DisposeInitThreadToken();
            // Translation and cycle files are detached by the paths currently in settings.
            TranslationController.DetachFromTranslationFile(Connection.ContextId, settings.TranslationFilePath, null);
            TranslationController.DetachFromTranslationFile(Connection.ContextId, settings.CycleFilePath, null);
            ListOptionsFileController.FilesChangedEvent -= ListOptionsFileController_FilesChangedEvent;
            dbCurveController.DetachFromdBCurveController(dbCurveController_FilesChanged);
            DetachFromLatchGroup();
            // Stream Deck and global events are unsubscribed before the button object and the MIDI
            // connection are torn down.
            RemoveStreamDeckEvents();
            StreamDeck_Midi.Script.BackgroundScriptController.RemoveSDConnection((SDConnection)Connection);
            GlobalSettings.MidiStateRestoredEvent -= MidiStateRestored;
            GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;
            StreamDeck_Midi.Script.VariableWindowController.CloseVariablesWindow(Connection);
            // calledInDispose=true is passed on to the button object.
            RemoveButtonConnection(true);
            imageThrottler?.Dispose();
            titleThrottler?.Dispose();
            stateThrottler?.Dispose();
            DisposeQueueToken();
            DisposeSaveThreadToken();
            // MIDI is disconnected once the button object is gone, and the Stream Deck connection
            // is disposed last.
            DisconnectMidi();
            ((IDisposable)Connection).Dispose();
        }
        #endregion


        /********************************************/
        #region Dispose token handling

        /********************************************/
        private void DisposeSaveThreadToken()
        {
            // Cancelling wakes SaveHandler from its wait, so it returns without saving.
            SaveThreadToken?.Cancel();
            SaveThreadToken?.Dispose();
        }


        /********************************************/
        private void DisposeInitThreadToken()
        {
            // Exceptions, for example from cancelling an already disposed source, are swallowed.
            try
            {
                InitThreadToken?.Cancel();
                InitThreadToken?.Dispose();
            }
            catch
            {
            }
        }


        /********************************************/
        private void DisposeImageThreadToken()
        {
            try
            {
                imageThrottler.Dispose();
            }
            catch
            {
            }
        }
        #endregion


        #region Helpers and public stuff


        /********************************************/
        #region Visual handling

        /********************************************/
        #region State button state

        /********************************************/
        /// <summary>
        /// Updates this button's visible (on/off) state
        /// </summary>
        /// <param name="isVisible"></param>
        private void SetState(int value, bool forceState=false, uint? currentButtonState = null)
        {
            // Any value at or above the button object's OnValue counts as on. With OnValue 64, 63
            // is off and 64 is on.
            int state = value < Button_Item.OnValue ? 0 : 1;
            bool state2 = state != 0;

            // forceState is passed through to the throttler; LatchGroup_Reset forces the key off.
            stateThrottler.SetState(state2, forceState);
        }
        #endregion
        #endregion


        #region Communication methods

        /********************************************/
        #region Outbound API commmunication
        /// <summary>
        /// Update settings
        /// </summary>
        /// <returns></returns>
        private Task SaveSettings()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:SaveSettings [{Connection.ContextId} {LogSpec()}]");


            #region Save settings to profile manually
            try
            {
                // Set before stripping and cleared in finally, so ReceivedSettings ignores
                // payloads during the save even if it throws.
                DynamicContentRemoved = true;
                // Dynamic content is removed from settings before serialising and kept in
                // savedItems for restoring.
                List<SavedItem> savedItems = ContentSaver.SaveDynamicContent(typeof(PluginSettings_GenericMidi), settings);

                // JObject.FromObject builds a separate JSON snapshot, so restoring the content
                // right after does not change what is saved.
                var res = Connection.SetSettingsAsync(JObject.FromObject(settings));

                ContentSaver.RestoreDynamicContent(typeof(PluginSettings_GenericMidi), settings, savedItems);
                // The PI receives the full settings, restored content included.
                SendToPI();

                // The save task is returned without being awaited; the callers in this class do
                // not wait on it.
                return res;
            }
            finally
            {
                DynamicContentRemoved = false;
            }
            #endregion
        }


        /********************************************/
        /// <summary>
        /// Send information to Property Inspector
        /// </summary>
        /// <returns></returns>
        private Task SendToPI()
        {
            // Sends nothing while the PI is closed and returns a completed task.
            if (IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:SendToPI [{Connection.ContextId} {LogSpec()}]");
                return Connection.SendToPropertyInspectorAsync(JObject.FromObject(settings));
            }
            return Task.CompletedTask;
        }


        /********************************************/
        private void SendPopupWindowToPI(string popupWindowPath)
        {
            if (IsVisibleInPropertyInspector && (!string.IsNullOrEmpty(popupWindowPath)))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:SendPopupWindowToPI [{Connection.ContextId} {popupWindowPath}]");


                // Popup command for the PI: action showPopupWindow together with the page path.
                JObject json = new JObject
                {
                    ["action"] = "showPopupWindow",
                    ["path"] = popupWindowPath,
                };


                Connection.SendToPropertyInspectorAsync(json);
            }
        }


        /********************************************/
        private Task SaveGlobalSettings()
        {
            return GlobalSettings.SaveGlobalSettings(Connection);
        }
        #endregion


        /********************************************/
        #region SDK/API commands

        /********************************************/
        #region Tick

        /********************************************/
        public override void OnTick()
        {
        }


        /********************************************/
        public override void SecondActivation()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:SecondActivation [{Connection.ContextId} {LogSpec()}]");
            // Redraws the key when the action is activated again.
            ShowValue(true);
        }
        #endregion
        #endregion
        #endregion


        #region Private methods - Stream Deck API events

        /********************************************/
        private void AddStreamDeckEvents()
        {
            // Unsubscribing first means repeated calls leave each handler subscribed once.
            RemoveStreamDeckEvents();

            #region API events
            Connection.OnPropertyInspectorDidDisappear += Connection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin += Connection_OnSendToPlugin;
            Connection.OnTitleParametersDidChange += Connection_OnTitleParametersDidChange;
            Connection.OnDeepLinkReceived += Connection_OnDeepLinkReceived;
            Connection.OnDeviceDidConnect += Connection_OnDeviceDidConnect;
            Connection.OnDeviceDidDisconnect += Connection_OnDeviceDidDisconnect;
            #endregion
        }


        /********************************************/
        private void RemoveStreamDeckEvents()
        {
            #region API events
            Connection.OnPropertyInspectorDidDisappear -= Connection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin -= Connection_OnSendToPlugin;
            Connection.OnTitleParametersDidChange -= Connection_OnTitleParametersDidChange;
            Connection.OnDeepLinkReceived -= Connection_OnDeepLinkReceived;
            Connection.OnDeviceDidConnect -= Connection_OnDeviceDidConnect;
            Connection.OnDeviceDidDisconnect -= Connection_OnDeviceDidDisconnect;
            #endregion
        }


        /********************************************/
        /// <summary>
        /// Title settings changed in Stream Deck
        /// </summary>
        private void Connection_OnTitleParametersDidChange(object sender, SDEventReceivedEventArgs<TitleParametersDidChange> e)
        {
            Button_Common_Fader btnf = Button_Item as Button_Common_Fader;
            if (btnf != null)
            {
                // Only fader keys follow the title font settings; the key is redrawn when the font
                // manager reports a change.
                if (btnf.fontManager.OnTitleParametersDidChange(e))
                {
                    ShowValue(true);
                }
            }
        }


        /********************************************/
        /// <summary>
        /// Upon closeing Property Inspector window
        /// </summary>
        private void Connection_OnPropertyInspectorDidDisappear(object sender, SDEventReceivedEventArgs<PropertyInspectorDidDisappear> e)
        {
            // Only this key's PI closing is handled; other contexts are ignored.
            if (e.Event.Context == Connection?.ContextId)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:OnPIDidDisappear [{Connection?.ContextId}]");
                IsVisibleInPropertyInspector = false;
                // A pending save flagged in settings is flushed when the PI closes.
                if (settings.pendingSave) SaveSettings();
                // The options file watcher is attached on propertyInspectorPresent and kept only
                // while the PI is open.
                ListOptionsFileController.FilesChangedEvent -= ListOptionsFileController_FilesChangedEvent;
                StreamDeck_Midi.Script.VariableWindowController.SetWindowClosed(Connection);
            }
        }


        /********************************************/
        /// <summary>
        /// Usually propagated to scripts
        /// Script will raise an exception if it does not have handler
        /// </summary>
        private void Connection_OnDeepLinkReceived(object sender, SDEventReceivedEventArgs<DidReceiveDeepLink> e)
        {
            // Forwarded to the script engine; keys without an engine do nothing.
            Button_Item.engine?.DeepLinkReceived(e.Event.Payload.Path, e.Event.Payload.Query, e.Event.Payload.Fragment);
        }


        /********************************************/
        /// <summary>
        /// Usually propagated to scripts
        /// Script will raise an exception if it does not have handler
        /// </summary>
        private void Connection_OnDeviceDidDisconnect(object sender, SDEventReceivedEventArgs<DeviceDidDisconnect> e)
        {
            Button_Item.engine?.DeviceDidDisConnect(e.Event.Device);
        }


        /********************************************/
        /// <summary>
        /// Usually propagated to scripts
        /// Script will raise an exception if it does not have handler
        /// </summary>
        private void Connection_OnDeviceDidConnect(object sender, SDEventReceivedEventArgs<DeviceDidConnect> e)
        {
            // The connected flag is set on the payload before it is forwarded to the engine.
            e.Event.DeviceInfo.IsConnected = true;
            Button_Item.engine?.DeviceDidConnect(e.Event.DeviceInfo);
        }


        /********************************************/
        /// <summary>
        /// Action communication from Property Inspector.
        /// </summary>
        private void Connection_OnSendToPlugin(object sender, SDEventReceivedEventArgs<SendToPlugin> e)
        {
            // Only messages for this key are handled. Each payload property is a command name with
            // a string value.
            if (e.Event.Context == Connection?.ContextId)
            {
                #region Communicate with plugin PI script
                List<JToken> children = ((JToken)e.Event.Payload).Children().ToList();

                foreach (var child in children)
                {
                    JProperty childProp = (JProperty)child;
                    string key = childProp.Name;
                    string value = childProp.Value.ToObject<string>();
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:OnSendToPlugin [{Connection?.ContextId} {key} : {value}]");

                    // The log commands also mark the PI as visible, so the later SendToPI calls
                    // reach it.
                    if (key == "ViewLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        StreamDeckLogger.MyLogger.OpenLogFile();
                    }
                    else if (key == "ClearLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        StreamDeckLogger.MyLogger.ClearLogFile();
                    }
                    else if (key == "UploadLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        // Blocks until the upload finishes; the upload receives SendToPI and
                        // SaveGlobalSettings as callbacks.
                        FileStorage.UploadLogFileAsync(Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait();
                    }
                    else if ((key == "eov") || (key == "ExplainOnValue"))
                    {
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("ExplainOnValue.html");
                    }
                    else if ((key == "LogFileInformation"))
                    {
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("LogFileInformation.html");
                    }
                    else if (key == "Show")
                    {
                        // Show and Hide open or collapse the VU, secondary and colour sections and
                        // save at once. PrepareSections collapses them again each time the PI
                        // opens.
                        switch (value)
                        {
                            case "VU": settings.ShowVUSection = true; break;
                            case "Secondary": settings.ShowSecondarySection = true; break;
                            case "Color": settings.ShowColorSection = true; break;
                        }
                        SaveSettings();
                    }
                    else if (key == "Hide")
                    {
                        switch (value)
                        {
                            case "VU": settings.ShowVUSection = false; break;
                            case "Secondary": settings.ShowSecondarySection = false; break;
                            case "Color": settings.ShowColorSection = false; break;
                        }
                        SaveSettings();
                    }
                    else if (key == "Copy")
                    {
                        // Copy puts the display name of the selected entry on the clipboard
                        // through TextCopy, building the list first if it was never built. An
                        // empty result copies nothing.
                        string copy = string.Empty;
                        switch (value)
                        {
                            case "f09":
                                if (settings.FaderDesign == null) PrepareFaderDropdown();
                                copy = settings.FaderDesign.FirstOrDefault(x => x.InternalName == settings.SelectedFaderDesign)?.Name;
                                break;

                            case "v10":
                                if (settings.VPotDesign == null) PrepareVpotDropdown();
                                copy = settings.VPotDesign.FirstOrDefault(x => x.InternalName == settings.SelectedVPotDesign)?.Name;
                                break;

                            case "b06":
                                if (settings.ValueDisplay == null) PrepareValueDisplayDropdown();
                                copy = settings.ValueDisplay.FirstOrDefault(x => x.InternalName == settings.SelectedValueDisplay)?.Name;
                                break;

                            case "v13":
                                if (settings.ActiveSpan == null) PrepareActiveSpanDropdown();
                                copy = settings.ActiveSpan.FirstOrDefault(x => x.InternalName == settings.SelectedActiveSpan)?.Name;
                                break;

                            case "b25":
                                if (settings.ActiveSpan == null) PrepareActiveSpanDropdown();
                                copy = settings.VUScale.FirstOrDefault(x => x.InternalName == settings.SelectedVUScale)?.Name;
                                break;

                            case "id":
                                copy = GlobalSettings.globalSettings.LogID;
                                break;
                        }


                        if (!string.IsNullOrEmpty(copy)) TextCopy.ClipboardService.SetText(copy);
                    }
                    else if (key == "f19")
                    {
                        // f19 carries either x|y pad offsets, such as "-67|67", or a single icon
                        // size; other part counts are ignored.
                        string[] clicks = value.Split('|');
                        if (clicks.Length == 2)
                        {
                            if (int.TryParse(clicks[0], out int valx) && int.TryParse(clicks[1], out int valy))
                            {
                                settings.IconPositionPadX = valx;
                                settings.IconPositionPadY = valy;
                                ShowValue();
                            }
                        }
                        else if (clicks.Length == 1)
                        {
                            settings.IconSize = int.Parse(clicks[0]);
                            ShowValue();
                        }
                    }
                    else if ((key == "f22"))
                    {
                        // f22 sets the icon size on its own.
                        settings.IconSize = int.Parse(value);
                        ShowValue();
                    }
                    else if (key == "DebugWindow")
                    {
                        // With DebugWindow, "Yes" opens and "No" closes the variables window;
                        // "Ready" sends the current variables using this key's display choices.
                        if (value == "Yes")
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:VariableWindow [{Connection?.ContextId} {value}]");
                            VariableWindowController.ShowVariablesWindow(Connection).Wait();
                        }
                        else if (value == "No")
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:VariableWindow [{Connection?.ContextId} {value}]");
                            VariableWindowController.CloseVariablesWindow(Connection).Wait();
                        }
                        else if (value == "Ready")
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:VariableWindow [{Connection?.ContextId} {value}]");
                            Button_Item?.GetGlobalSettingsForVariableWindow();
                            StreamDeck_Midi.Script.VariableWindowController.SendVariablesToPropertyInspector(Connection.ContextId, Button_Item?.engine, Connection, settings.showVariableWindow_Local, settings.showVariableWindow_RefGlobal, settings.showVariableWindow_NonrefGlobal, settings.showVariableType, settings.sortName, settings.sortValue, settings.sortType, settings.useGlobalVariableWindowSettings, settings.useLocalVariableWindowSettings, "button", "").Wait();
                        }
                        else if (value.StartsWith("checkBoxChanged"))
                        {
                            bool saveGlobal = false;
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:VariableWindow [{Connection?.ContextId} {value}]");

                            // The format is checkBoxChanged|cN|value. Empty parts are dropped, and
                            // exactly three must remain.
                            string[] clicks = value.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            if (clicks.Length == 3)
                            {
                                // c0 to c3 and c6 set one display option from the boolean. c4 and
                                // c5 choose name or value sort, setting one and clearing the
                                // other. c7 and c8 switch between global and local window
                                // settings. While global settings are in use, each change is
                                // mirrored into the global settings and saved.
                                if (clicks[1] == "c0")
                                {
                                    settings.showVariableType = bool.Parse(clicks[2]);
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_showType = settings.showVariableType;
                                        saveGlobal = true;
                                    }
                                }
                                if (clicks[1] == "c1")
                                {
                                    settings.showVariableWindow_Local = bool.Parse(clicks[2]);
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_Local = settings.showVariableWindow_Local;
                                        saveGlobal = true;
                                    }
                                }
                                if (clicks[1] == "c2")
                                {
                                    settings.showVariableWindow_RefGlobal = bool.Parse(clicks[2]);
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_RefGlobal = settings.showVariableWindow_RefGlobal;
                                        saveGlobal = true;
                                    }
                                }
                                if (clicks[1] == "c3")
                                {
                                    settings.showVariableWindow_NonrefGlobal = bool.Parse(clicks[2]);
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_NonrefGlobal = settings.showVariableWindow_NonrefGlobal;
                                        saveGlobal = true;
                                    }
                                }
                                if (clicks[1] == "c4")
                                {
                                    settings.sortName = true;
                                    settings.sortValue = false;
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_sortName = settings.sortName;
                                        GlobalSettings.globalSettings.vW_sortValue = settings.sortValue;
                                        saveGlobal = true;
                                    }
                                }
                                if (clicks[1] == "c5")
                                {
                                    settings.sortName = false;
                                    settings.sortValue = true;
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_sortName = settings.sortName;
                                        GlobalSettings.globalSettings.vW_sortValue = settings.sortValue;
                                        saveGlobal = true;
                                    }
                                }
                                if (clicks[1] == "c6")
                                {
                                    settings.sortType = bool.Parse(clicks[2]);
                                    if (settings.useGlobalVariableWindowSettings)
                                    {
                                        GlobalSettings.globalSettings.vW_sortType = settings.sortType;
                                        saveGlobal = true;
                                    }
                                }

                                if (clicks[1] == "c7")
                                {
                                    settings.useGlobalVariableWindowSettings = true;
                                    settings.useLocalVariableWindowSettings = false;
                                }
                                if (clicks[1] == "c8")
                                {
                                    settings.useGlobalVariableWindowSettings = false;
                                    settings.useLocalVariableWindowSettings = true;
                                }

                                if (saveGlobal)
                                {
                                    GlobalSettings.SaveGlobalSettings(Connection);
                                }

                                // After a change, the key's settings are saved and the variables
                                // are sent again, so the window reflects the new choices.
                                Button_Item?.GetGlobalSettingsForVariableWindow();

                                SaveSettings();
                                StreamDeck_Midi.Script.VariableWindowController.SendVariablesToPropertyInspector(Connection.ContextId, Button_Item?.engine, Connection, settings.showVariableWindow_Local, settings.showVariableWindow_RefGlobal, settings.showVariableWindow_NonrefGlobal, settings.showVariableType, settings.sortName, settings.sortValue, settings.sortType, settings.useGlobalVariableWindowSettings, settings.useLocalVariableWindowSettings, "button", "").Wait();
                            }
                        }
                    }
                    else if (key == "ok")
                    {
                        // ok acknowledges the new-version message, then clears and hides it.
                        GlobalSettings.SetAcknowledgedVersionNumber(Connection);
                        settings.versionMessage = string.Empty;
                        ShowHideThings();
                        SendToPI();
                    }
                    else if (value == "propertyInspectorPresent") // Every time, not just the first
                    {
                        #region Property inspector present
                        // Matched on the value and sent each time the PI opens. Nothing is
                        // prepared unless construction has finished, settings exist and global
                        // settings have been received.
                        if ((!ConstructorRunning) && (settings != null) && (GlobalSettings.IsReceived))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GenericMidi:OnSendToPlugin [{Connection?.ContextId} propertyInspectorPresent]");
                            IsVisibleInPropertyInspector = true;
                            // Shows the news popup when GlobalSettings has one for this version.
                            SendPopupWindowToPI(GlobalSettings.NewsToDisplay(CurrentVersion, Connection));
                            // Sections start collapsed, lists and flags are rebuilt, the options
                            // file is watched while the PI is open, and SaveSettings sends the
                            // result.
                            PrepareSections();
                            PrepareThings(false);
                            ListOptionsFileController.FilesChangedEvent += ListOptionsFileController_FilesChangedEvent;

                            SaveSettings();
                        }
                        #endregion
                    }
                    else if (key == "latchgroupadd")
                    {
                        // latchgroupadd creates a group from the typed name when it is non-blank
                        // and unused, selects it and clears the field; the group list is rebuilt
                        // either way.
                        IsVisibleInPropertyInspector = true;

                        if (!string.IsNullOrWhiteSpace(settings.LatchGroupField))
                        {
                            if (!LatchDataV2.NameUsed(settings.LatchGroupField))
                            {
                                LatchDataV2.AttachToLatchGroup(Connection?.ContextId, settings.LatchGroupField, LatchGroup_Reset, true);
                                settings.SelectedLatchGroup = settings.LatchGroupField;
                                settings.LatchGroupField = string.Empty;
                            }
                        }

                        PrepareLatchGroup();
                        SaveSettings();
                    }
                }
                #endregion
            }
        }
        #endregion


        /********************************************/
        private void AttachToLatchGroup()
        {
            // Only Latch keys join a group; LatchGroup_Reset is the callback for that group's
            // resets.
            if (ButtonType == eButtonType.Latch) LatchDataV2.AttachToLatchGroup(Connection.ContextId, settings.SelectedLatchGroup, LatchGroup_Reset, true);
        }


        /********************************************/
        private void DetachFromLatchGroup(string group = "")
        {
            // An empty group argument means the currently selected group.
            LatchDataV2.DetachFromLatchGroup(Connection.ContextId, string.IsNullOrEmpty(group) ? settings.SelectedLatchGroup : group, LatchGroup_Reset, true);
        }


        /********************************************/
        private void PrepareLatchGroup()
        {
            settings.LatchGroup = LatchDataV2.GetLatchGroups();
        }


        /********************************************/
        private void LatchGroup_Reset(string activeContextID)
        {
            // Each member other than the active context sends its OffValue and forces its state to
            // off.
            if (Connection.ContextId != activeContextID)
            {
                Button_Item?.Send(Button_Item.OffValue, false);
                SetState(0, true);
            }
        }


        /********************************************/
        private void PrepareSections()
        {
            // Sections start hidden each time the PI opens
            settings.ShowVUSection = false;
            settings.ShowColorSection = false;
            settings.ShowSecondarySection = false;
        }


        /********************************************/
        private void PrepareThings(bool sendtoPI=true)
        {
            // Applies the scripted-fader direction rule, then rebuilds lists, file labels and
            // flags. The callers in this class pass false and save afterwards.
            if (IsControlledByScript)
            {
                if (ButtonType == eButtonType.Fader)
                {
                    if ((settings.ButtonRole_Single) && (settings.FaderDirectionAuto))
                    {
                        settings.FaderDirectionAuto = false;
                        settings.FaderDirectionUp = true;
                    }
                }
            }

            PrepareDropDowns();
            PrepareScriptFile();
            PrepareTranslationFileName();
            PrepareCycleFileName();
            PrepareLoggingCheckbox();

            // Visibility is computed last, because it reads values the Prepare calls may have
            // changed, such as SelectedVpotDirection and SelectedValueDisplay.
            ShowHideThings();
            if (sendtoPI)
            {
                SendToPI();
            }
        }
        #endregion
    }
}
