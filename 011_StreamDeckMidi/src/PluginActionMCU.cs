/*
 * Drives one Stream Deck key that mirrors and controls a single MCU element (switch, fader, V-Pot,
 * LCD, time or assignment display) over MIDI. The constructor loads or creates the key's settings,
 * initializes the shared controllers, starts two background message queues and then opens a MIDI
 * connection. Incoming MIDI events are filtered against the selected command. Matches become
 * queued redraw requests (ShowValue) or LED-state checks (HandleState), so drawing and state
 * changes run off the MIDI callback threads. DeviceNr, MidiIn and MidiOut resolve ports from the
 * global per-device assignment and write the result back into the key's settings.
 */
using BarRaider.SdTools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using KeyboardInput;
using Midi;
using StreamDeck_Midi.FaderV2;
using StreamDeck_Midi.Script;
using StreamDeckTools;
using Throttler;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using static KeyboardInput.Keyboard;
using StreamDeckLogger;
using System.Diagnostics.CodeAnalysis;
using ImageController;

namespace StreamDeck_Midi {
    [PluginActionId("se.torrenia.midi.mcu")]
    public partial class PluginActionMCU : KeypadBase {


        #region [Private member variables]

        /// <summary>
        /// Per-key settings, either created as defaults or deserialized from the payload; the
        /// MidiIn and MidiOut getters overwrite its port fields as a side effect.
        /// </summary>
        private readonly PluginSettings settings;
        private readonly string CurrentVersion;
        private bool IsVisibleInPropertyInspector = false;
        private int Row;
        private int Column;
        private bool IsInMultiAction;
        private int NeighborPadding;
        private bool IsSending = false;
        private bool KeyIsPressed = false;
        private bool? ModifierOriginalState;
        private DateTime PressedTime = DateTime.MinValue;
        private DateTime vPotPressedTime = DateTime.MinValue;
        private DateTime vPotDirectionChangeTime = DateTime.MinValue;
        /// <summary>
        /// Created by ConnectMidi and released by DisconnectMidi; its concrete type depends on
        /// commandIsForSelectedArea at connect time.
        /// </summary>
        private BaseMCUConnection midiConnection;

        private ImageThrottler imageThrottler;
        private TitleThrottler titleThrottler;
        private StateThrottler stateThrottler;
        private readonly string ButtonPosition;
        private bool ConstructorRunning = false;
        private bool NewInstance = false;

        /// <summary>
        /// Last on/off state shown on the key; seeded from payload.State == 1 and compared with the
        /// switch LED state in UpdateState and HandleState.
        /// </summary>
        private bool CurrentState = false;
        /// <summary>
        /// The bool carried by showQueue is never read; each entry only asks for one ShowValue run.
        /// stateQueue carries the switch that changed, or null to make HandleState look it up.
        /// </summary>
        private MessageQueue<bool> showQueue = null;
        private MessageQueue<MCUSwitch> stateQueue = null;

        // Used for establishing teh pairs between the encoder and the fader
        private bool WaitingForNeighbor = false;
        /// <summary>
        /// Companion pairing state; WaitingForNeighbor is set in the constructor when
        /// ShouldIWaitForCompanion holds, and the first redraw is then skipped.
        /// </summary>
        private CancellationTokenSource NeighborsChangedToken = null;
        private Thread NBThread = null;
        private int NBRow;
        private int NBColumn;

        private bool GlobalSettingsInitialized = false;
        private bool IgnoreGlobalSettings = false;

        private readonly object imageLock = new object();
        private SKBitmap LastImageShown;
        private bool isShowingWarningImage = false;

        private bool imageDisplayed = false;
        private bool isDisposing = false;

        // fader V2
        private CancellationTokenSource faderThreadToken = null;
        private CancellationTokenSource VpotThreadToken = null;
        private int potPosition = 0;

        private Thread FaderThread = null;
        private Thread VpotThread = null;
        private bool DynamicContentRemoved = false;

        List<string> nonDesignFaderOptions = new List<string>() { "None", "Vertical", "Horizontal", "Design", "Personal" };
        List<string> nonDesignVotOptions = new List<string>() { "None", "Ring", "Horizontal", "Design", "Personal" };

        // Saving settings for next start

        Thread SaveThread = null;
        CancellationTokenSource SaveThreadToken = null;
        object SaveLock = new object();

        private List<string> nonDesignOptions = new List<string>() { "None", "Number", "Ring", "Personal", "Horizontal" };
        private List<string> NotDesignedPotSelections = new List<string>() { "Ring", "Horizontal", "Number", "None", "Personal" };
        private List<string> NotDesignedFaderSelections = new List<string>() { "Vertical", "Horizontal", "None", "Personal" };
        /// <summary>
        /// Ten selection switch IDs: channels 1 to 8 plus the selected-channel plus and minus
        /// entries.
        /// </summary>
        private List<string> SelectionSwitches = new List<string>() { "Ch.1Sel", "Ch.2Sel", "Ch.3Sel", "Ch.4Sel", "Ch.5Sel", "Ch.6Sel", "Ch.7Sel", "Ch.8Sel", "Ch.SelectedSelPlus", "Ch.SelectedSelMinus" };


        string selectedCommandbase = string.Empty;
        MCUButtonCommand selectedCommand = null;
        MCUFileEntry SelectedLayoutFile = null;
        object eventLock = new object();
        // A copy of this item's state, so that we have a safe copy when it's used for displaying the LCds. This way we don't get nulls in the display function.
        MCUProtocolItem usedSelectedItem = null;

        private List<string> NondBEntries = new List<string>() { "None", "Number" };

        private Thread ChannelUnknownThread = null;
        private CancellationTokenSource ChannelUnknownThreadToken;
        #endregion



        /// <summary>
        /// True if the command is meant to be sent to the controller, for function that currently selected track has.
        /// </summary>
        private bool commandIsForSelectedArea
        {
            get
            {
                // Only the exact string "Ch.Selected" counts; null or any other value yields
                // false, and ConnectMidi then builds a plain MCUConnection.
                return settings.selectedArea == "Ch.Selected";
            }
        }

        private int DeviceNr
        {
            get
            {
                // A setting of "2" gives device 2; null, empty or non-numeric text falls back to
                // 1, while "0" or "-1" parse and are returned unchanged.
                if (int.TryParse(settings.SelectedDeviceNumber, out int res)) return res; else return 1;
            }
        }

        private string MidiIn
        {
            get
            {
                // When the global settings hold an initialized entry for this device, its input
                // port replaces the one stored on the key, so the global assignment wins;
                // otherwise the last saved per-key port is used.
                GlobalMCUItem item = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr);
                if (item?.IsInitialized ?? false) settings.selectedMidiInPort = item.InPort;
                return settings.selectedMidiInPort;
            }
        }

        private string MidiOut
        {
            get
            {
                GlobalMCUItem item = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr);
                // Same precedence as MidiIn: an initialized global entry for DeviceNr overwrites
                // the stored output port before it is returned.
                if (item?.IsInitialized ?? false) settings.selectedMidiOutPort = item.OutPort;
                return settings.selectedMidiOutPort;
            }
        }

        // Gets if there's really any display to show. If this is false, there's no need to show any image.
        private bool noDisplay { get { return settings.selectedfaderText == "None" && settings.selectedtrackNameDisplay == "No"; } }


        #region Public Methods

        public PluginActionMCU(SDConnection connection, InitialPayload payload) : base(connection, payload)
        {
            try
            {
                ConstructorRunning = true;
                // Payload state 1 means the key starts in its "on" state; every other value starts
                // it "off".
                CurrentState = payload != null ? payload.State == 1 : false;
                CurrentVersion = payload.DeviceInfo.Plugin.Version;
                MyLogger.LogFirstStart(payload, "Midi");

                // Fills Row, Column, IsInMultiAction and the readonly ButtonPosition; a readonly
                // field can only be passed by ref here, inside the constructor.
                Tools.SetPosition(payload, ref Row, ref Column, ref IsInMultiAction, ref ButtonPosition);
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MCU:Constructor start [{connection.ContextId} {ButtonPosition}]");

                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                Throttle.ReportConstructor();

                // The throttlers take ButtonPosition, so they must be built after SetPosition has
                // filled it.
                imageThrottler = new ImageThrottler(connection, ButtonPosition);
                titleThrottler = new TitleThrottler(connection, ButtonPosition);

                GlobalSettings.Initialize(connection);


                // Shared file and version controllers; every key instance calls these on
                // construction.
                MCUFileController.InitializeMCUFiles();
                FaderFileController.Initialize();
                VPotFileController.Initialize();
                dbCurveController.Initialize();
                VersionController.Initialize();

                BackgroundScriptController.AddSDConnection(connection);
                // A missing or empty settings object marks a freshly placed key: defaults are
                // used, and NewInstance records this for later handling.
                if (payload.Settings == null || payload.Settings.Count == 0)
                {
                    settings = PluginSettings.CreateDefaultSettings();
                    settings.pluginVersion = CurrentVersion;
                    NewInstance = true;
                }
                else
                {
                    bool ShouldSave = false;
                    settings = payload.Settings.ToObject<PluginSettings>();
                    settings.pluginVersion = CurrentVersion;

                    // An empty or whitespace selectedArea sends the settings through
                    // ConvertOldSettings, whose result decides whether a save is needed.
                    if (String.IsNullOrWhiteSpace(settings.selectedArea)) ShouldSave = ConvertOldSettings(payload);
                    MigrateSettings();

                    GlobalSettings.SetExistingButtonsPresent();
                    // ClearDropdowns returning true also requests a save; the settings are saved
                    // at most once, even when both steps report changes.
                    if (ClearDropdowns()) ShouldSave = true;
                    if (ShouldSave) SaveSettings();
                }

                // If the global settings have already arrived they are applied now; the handler
                // subscribed next applies any that arrive later.
                if (GlobalSettings.IsReceived) GlobalSettingsChanged(false);
                GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;
                // The queues must exist before ConnectMidi, because MIDI handlers enqueue through
                // null-conditional calls that silently do nothing while a queue is null.
                StartQueues();

                stateThrottler = new StateThrottler(connection, ButtonPosition);

                ConnectMidi();

                settings.ShowPopupWindow = string.Empty;
                IntializeFilePaths();

                // Needs initialized file paths:
                InitializeCommands();
                // Attaching the button item and the fader/rotary handling depends on the commands
                // that InitializeCommands has just loaded.
                AttachButtonItem();
                HandleFaderRotaryAttachement();

                // Without vPotBW, the current V-Pot direction is reset to the configured rotary
                // direction on every construction.
                if (!settings.vPotBW) settings.currentVpotDirectionIsCW = settings.rotaryDirectionCW;

                // The dB curve file watcher is attached only for keys that display a dB value.
                if (IsShowingdBValue) dbCurveController.AttachTodBCurveController(new dbCurveFileController.FilesChanged(dbCurveController_FilesChanged));

                AddStreamDeckEvents();
                // Syncs the key with any switch state the connection already holds, before the
                // first redraw is queued.
                UpdateState();

                if (ShouldIWaitForCompanion())
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MCU:Constructor [{connection.ContextId} Button update delayed in wait for companion]");
                    this.WaitingForNeighbor = true;
                }
                else TriggerShow();

                GlobalSettings.MidiStateRestoredEvent += MidiStateRestored;
                stopWatch.Stop();
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MCU:Constructor end [{connection.ContextId} Elapsed:{stopWatch.Elapsed.TotalMilliseconds.ToString(System.Globalization.CultureInfo.CurrentCulture)} ms]");
                Throttle.ReportConstructorEnd();
                ConstructorRunning = false;
            }
            catch (Exception ex)
            {
                // Need to set this here, so that constructors on other plugin instance objects will not pause
                ConstructorRunning = false;
                // Any step that throws leaves the fields after it at their defaults (for example,
                // no MIDI connection); the exception is only logged.
                MyLogger.Log(TracingLevel.ERROR, $"MCU:Constructor [{this.Connection.ContextId}:Exception:{ex}]");
            }
        }

        /// <summary>
        /// Called if there is any need to change settings. Messy, but hopefully short-lived.
        /// </summary>
        private void MigrateSettings()
        {
            // Replaces the "_::" marker anywhere in the port name, so "_::1" becomes
            // "Plugin-Internal Port 1"; null ports are skipped by the null-conditional check.
            if (settings.selectedMidiOutPort?.Contains("_::") ?? false)
            {
                settings.selectedMidiOutPort = settings.selectedMidiOutPort.Replace("_::", "Plugin-Internal Port ");
            }
            if (settings.selectedMidiInPort?.Contains("_::") ?? false)
            {
                settings.selectedMidiInPort = settings.selectedMidiInPort.Replace("_::", "Plugin-Internal Port ");
            }
        }

        private void UpdateState()
        {
            // Only switch commands carry an LED state. The cached switch is read from the
            // connection, and a state update is queued only when it differs from CurrentState.
            if (SelectedCommand?.IsSwitch ?? false)
            {
                MCUSwitch state = midiConnection.Get_Switch(SelectedCommand.SendID);
                if (state != null)
                {
                    if (!state.HaveButtonStates) return;
                    // An LED state equal to 127 counts as on; any other value counts as off.
                    bool CheckState = state.LedState == (MCUSwitch.eLedState)127;
                    if (CheckState != CurrentState) TriggerState(state);
                }
            }
        }

        private void StartQueues()
        {
            // Disposing the previous queues first lets StartQueues run again without leaving
            // earlier workers alive.
            showQueue?.Dispose();
            stateQueue?.Dispose();

            // Exceptions from ShowValue are caught and logged inside the handler, so one failed
            // redraw does not reach the queue's own error callback.
            showQueue = new MessageQueue<bool>((data) =>
            {
                try
                {
                    ShowValue();
                }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"MCU:showQueue handler exception [{this.Connection.ContextId}] {ex}");
                }
            }, true, "MCU-ShowQueue-" + this.Connection.ContextId, (ex) =>
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"MCU:showQueue onError [{this.Connection.ContextId}] {ex}");
            });

            // HandleState receives the switch from the event, or null, in which case it reads the
            // switch from the connection itself.
            stateQueue = new MessageQueue<MCUSwitch>((sw) =>
            {
                try
                {
                    HandleState(sw);
                }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"MCU:stateQueue handler exception [{this.Connection.ContextId}] {ex}");
                }
            }, true, "MCU-StateQueue-" + this.Connection.ContextId, (ex) =>
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"MCU:stateQueue onError [{this.Connection.ContextId}] {ex}");
            });
        }

        private void TriggerShow()
        {
            // After DisposeShowThreadToken sets the queue to null, redraw requests are dropped
            // without error.
            showQueue?.Enqueue(true);
        }

        private void TriggerState(MCUSwitch sw)
        {
            stateQueue?.Enqueue(sw);
        }

        private void DisposeShowThreadToken()
        {
            try
            {
                // Exceptions during disposal are swallowed, and the field is cleared so later
                // TriggerShow calls become no-ops.
                showQueue?.Dispose();
                showQueue = null;
            }
            catch { }
        }

        private void DisposeStateThreadToken()
        {
            try
            {
                // Clearing stateQueue makes later TriggerState calls no-ops.
                stateQueue?.Dispose();
                stateQueue = null;
            }
            catch { }
        }

        private void ConnectMidi()
        {
            if (midiConnection != null) DisconnectMidi(); // This should not happen, but it does and that's a problem.
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MCU:ConnectMidi [{this.Connection.ContextId} connecting {MidiIn}/{MidiOut}]");
            // The selected-area variant is used when the key follows the selected channel; both
            // variants receive the same device, ports, fader timeout and extender flag.
            if (commandIsForSelectedArea) midiConnection = new SelectedMCUConnection(this.Connection.ContextId, this.DeviceNr, MidiIn, MidiOut, UserSettings.FaderTimeout, UserSettings.IsExtender, true);
            else midiConnection = new MCUConnection(this.Connection.ContextId, this.DeviceNr, MidiIn, MidiOut, UserSettings.FaderTimeout, UserSettings.IsExtender, true);
            // These nine subscriptions must match the nine removals in DisconnectMidi; a handler
            // left attached would keep the disposed connection calling into this key.
            midiConnection.LCDReceivedEvent += MidiConnection_LCDReceivedEvent;
            midiConnection.AssignmentReceivedEvent += MidiConnection_AssignmentReceivedEvent;
            midiConnection.FaderReceivedEvent += MidiConnection_FaderReceivedEvent;
            midiConnection.SwitchReceivedEvent += MidiConnection_SwitchReceivedEvent;
            midiConnection.TimeReceivedEvent += MidiConnection_TimeReceivedEvent;
            midiConnection.VUReceivedEvent += MidiConnection_VUReceivedEvent;
            midiConnection.VpotReceivedEvent += MidiConnection_VpotReceivedEvent;
            midiConnection.MidiPorts_StateChangedEvent += MidiConnection_MidiPorts_StateChangedEvent;
            midiConnection.SelectedChannel_StateChangedEvent += MidiConnection_SelectedChannel_StateChangedEvent;
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MCU:ConnectMidi [{this.Connection.ContextId} connected {MidiIn}/{MidiOut}]");
        }



        private void DisconnectMidi()
        {
            if (midiConnection != null)
            {
                // Port names are captured before Dispose and the null assignment, so the final log
                // line can still report them.
                string ClosingIn = midiConnection.MidiIn;
                string ClosingOut = midiConnection.MidiOut;
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MCU:DisconnectMidi [{this.Connection.ContextId} disconnecting {ClosingIn}/{ClosingOut}]");
                // Handlers are removed before Dispose, so no event from the closing connection
                // reaches this key.
                midiConnection.LCDReceivedEvent -= MidiConnection_LCDReceivedEvent;
                midiConnection.AssignmentReceivedEvent -= MidiConnection_AssignmentReceivedEvent;
                midiConnection.FaderReceivedEvent -= MidiConnection_FaderReceivedEvent;
                midiConnection.SwitchReceivedEvent -= MidiConnection_SwitchReceivedEvent;
                midiConnection.TimeReceivedEvent -= MidiConnection_TimeReceivedEvent;
                midiConnection.VUReceivedEvent -= MidiConnection_VUReceivedEvent;
                midiConnection.VpotReceivedEvent -= MidiConnection_VpotReceivedEvent;
                midiConnection.MidiPorts_StateChangedEvent -= MidiConnection_MidiPorts_StateChangedEvent;
                midiConnection.SelectedChannel_StateChangedEvent -= MidiConnection_SelectedChannel_StateChangedEvent;
                midiConnection.Dispose();
                midiConnection = null;
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MCU:DisconnectMidi [{this.Connection.ContextId} disconnected {ClosingIn}/{ClosingOut}]");
            }
        }

        private void MidiConnection_MidiPorts_StateChangedEvent(string port, bool isInput, bool portExists)
        {
            // The port and direction arguments are ignored; any port change rebuilds the
            // inspector's port and device lists, but only while the inspector shows this key.
            if (IsVisibleInPropertyInspector)
            {
                PrepareMidiOutPort();
                PrepareMidiInPort();
                PrepareDeviceList();
                SendToPI();
            }
        }

        private void MidiConnection_SelectedChannel_StateChangedEvent()
        {
            if (SelectedCommand == null) return;
            // Only commands that follow the selected track react. TriggerState(null) makes
            // HandleState re-read the switch for the new channel before the redraw.
            if (SelectedCommand?.IsForSelectedTrack ?? false)
            {
                if (SelectedCommand?.IsSwitch ?? false) TriggerState(null);
                TriggerShow();
            }
        }

        private void MidiConnection_VpotReceivedEvent(MCUVPot pot)
        {
            if (SelectedCommand == null) return;
            if (SelectedCommand?.IsVpot ?? false)
            {
                // Since && binds tighter than ||, this matches either the command's own track, or
                // any pot on the selected track when the command follows the selected track.
                if (pot.Track == SelectedCommand?.Track || (SelectedCommand?.IsForSelectedTrack ?? false) && pot.OnSelectedTrack)
                {
                    TriggerShow();
                }
            }
        }

        private void MidiConnection_VUReceivedEvent(MCUVU vu)
        {
            if (SelectedCommand == null) return;
            if (SelectedCommand?.IsFader ?? false)
            {
                // VU levels are shown only for fader commands, using the same track or
                // selected-track rule as the V-Pot handler.
                if (vu.Track == SelectedCommand?.Track || (SelectedCommand?.IsForSelectedTrack ?? false) && vu.OnSelectedTrack)
                {
                    TriggerShow();
                }
            }
        }

        private void MidiConnection_TimeReceivedEvent()
        {
            if (SelectedCommand == null) return;
            if (SelectedCommand?.IsTime ?? false)
            {
                TriggerShow();
            }
        }

        private void MidiConnection_SwitchReceivedEvent(MCUSwitch sw)
        {
            if (SelectedCommand == null) return;
            if (SelectedCommand?.IsSwitch ?? false)
            {
                // A direct ID match counts only for commands bound to a fixed track;
                // selected-track commands instead match any switch on the selected track whose
                // group fits the command's SendID.
                if (sw.ID == SelectedCommand?.SendID && !(SelectedCommand?.IsForSelectedTrack ?? false)
                    || ((SelectedCommand?.IsForSelectedTrack ?? false) && sw.OnSelectedTrack && sw.MatchGroup(SelectedCommand?.SendID)))
                {
                    TriggerState(sw);
                    TriggerShow();
                }
            }
        }

        private void HandleState(MCUSwitch sw=null)
        {
            if (SelectedCommand == null) return;
            // LCD and time commands have no on/off state, so they never change the key state.
            if (SelectedCommand.IsLCD || SelectedCommand.IsTime) return;
            if (sw == null)
            {
                sw = midiConnection.Get_Switch(SelectedCommand.SendID);
            }
            // A switch the connection does not know, or one without button states, leaves the key
            // state unchanged.
            if (sw == null || !sw.HaveButtonStates) return;
            bool CheckState = sw.LedState == (MCUSwitch.eLedState)127;
            // Only a real change calls SetState, so repeated identical LED messages cause no extra
            // state updates.
            if (CheckState != CurrentState) SetState(CheckState, true);
        }

        private void MidiConnection_FaderReceivedEvent(MCUFader fader)
        {
            if (SelectedCommand == null) return;
            if (SelectedCommand?.IsFader ?? false)
            {
                // Faders are matched by FaderNr rather than Track, or by being on the selected
                // track for selected-track commands.
                if (fader.Track == SelectedCommand.FaderNr || (SelectedCommand.IsForSelectedTrack && fader.OnSelectedTrack))
                {
                    TriggerShow();
                }
            }
        }

        private void MidiConnection_AssignmentReceivedEvent(string data)
        {
            if (SelectedCommand == null) return;
            // The assignment text is not inspected; any assignment message redraws an assignment
            // key.
            if (SelectedCommand?.IsAssignment ?? false)
            {
                TriggerShow();
            }
        }

        private void MidiConnection_LCDReceivedEvent(int trackNr, string upperRow, string lowerRow)
        {
            if (SelectedCommand == null) return;
            // Redraws only when this key shows LCD content and the LCD update is for its own track
            // number.
            if (ReferencesLCD() && SelectedCommand?.Track == trackNr)
            {
                TriggerShow();
            }

        }
        #endregion
    }
}
