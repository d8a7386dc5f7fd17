using BarRaider.SdTools;
using Jint;
using Midi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Midi plugin for StreamDeck
    /// </summary>
    [PluginActionId("se.torrenia.midi.mcu")]
    public partial class PluginActionMCU : KeypadBase
    {
        PluginSettings settings;
        readonly string CurrentVersion;

        int Row;                                                // Button Row
        int Column;                                             // Button Column
        string ButtonPosition;                                  // Row:Column
        bool IsInMultiAction;                                   // True if this is a multiaction
        bool ConstructorRunning;                                // True only during constructor
        bool NewInstance;                                       // True if instance was created from scratch
        bool CurrentState;                                      // Current on/off state
        int NeighborPadding;                                    // padding since Ch.1 on midi is for control and not a button on the button panel like indicated
        bool IsVisibleInPropertyInspector;                      // True if our page is visible in the PI
        bool IsSending;                                         // True if sending midi signals (disable press)
        bool KeyIsPressed;		                                // True if button is already pressed
        bool? ModifierOriginalState;                            // State to restore low-latency to
        DateTime PressedTime;                                   // time pressed
        DateTime vPotPressedTime;
        DateTime vPotDirectionChangeTime;                       // storing time of direction change
        BaseMCUConnection midiConnection;
        Throttler.ImageThrottler imageThrottler;
        Throttler.TitleThrottler titleThrottler;
        Throttler.StateThrottler stateThrottler;
        Throttler.MessageQueue<bool> showQueue;                 // Queues show requests to maintain order
        Throttler.MessageQueue<MCUSwitch> stateQueue;           // Queues MCU switch/state events
        bool WaitingForNeighbor;
        CancellationTokenSource NeighborsChangedToken;
        Thread NBThread;
        int NBRow;
        int NBColumn;
        bool GlobalSettingsInitialized;
        bool IgnoreGlobalSettings;
        readonly object imageLock = new object();
        SKBitmap LastImageShown;
        bool isShowingWarningImage;
        bool imageDisplayed;
        bool isDisposing;
        CancellationTokenSource faderThreadToken;
        CancellationTokenSource VpotThreadToken;
        int potPosition;
        Thread FaderThread = null;
        Thread VpotThread = null;
        volatile bool DynamicContentRemoved;                      // Remembers if Dynamic Content was removed from memory and needs to be refreshed
        List<string> nonDesignFaderOptions = new List<string> { "None", "Vertical", "Horizontal", "Design", "Personal" };
        List<string> nonDesignVotOptions = new List<string> { "None", "Ring", "Horizontal", "Design", "Personal" };

        //Save Process variables
        Thread SaveThread = null;
        CancellationTokenSource SaveThreadToken;
        readonly object SaveLock = new object();
        readonly List<string> nonDesignOptions = new List<string> { "None", "Number", "Ring", "Personal", "Horizontal" };
        readonly List<string> NotDesignedPotSelections = new List<string> { "Ring", "Horizontal", "Number", "None", "Personal" };
        readonly List<string> NotDesignedFaderSelections = new List<string> { "Vertical", "Horizontal", "None", "Personal" };

        readonly List<string> SelectionSwitches = new List<string> { "Ch.1Sel", "Ch.2Sel", "Ch.3Sel", "Ch.4Sel", "Ch.5Sel", "Ch.6Sel", "Ch.7Sel", "Ch.8Sel", "Ch.SelectedSelPlus", "Ch.SelectedSelMinus" };
        string selectedCommandbase = string.Empty;
        MCUButtonCommand selectedCommand = null;
        MCUFileEntry SelectedLayoutFile = null;
        readonly object eventLock = new object();
        MCUProtocolItem usedSelectedItem = null;
        Thread ChannelUnknownThread = null;
        CancellationTokenSource ChannelUnknownThreadToken;

        readonly List<string> NondBEntries = new List<string> { "None", "Number" };

        /// <summary>
        /// Falls back to device 1 when the stored device number is missing or not a number, so
        /// every port lookup below always has a device to ask for.
        /// </summary>
        int DeviceNr => int.TryParse(settings.SelectedDeviceNumber, out int Result) ? Result : 1;
        string MidiIn
        {
            get
            {
                // This getter has a side effect: once the global port entry for this device is
                // initialized, it overwrites the per-button port, so the stored setting follows
                // the global choice.
                GlobalMCUItem g = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr);
                if (g?.IsInitialized ?? false)
                    settings.selectedMidiInPort = g.InPort;
                return settings.selectedMidiInPort;
            }
        }
        string MidiOut
        {
            get
            {
                // Same write-through as MidiIn: an initialized global entry replaces the
                // per-button out port.
                GlobalMCUItem g = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr);
                if (g?.IsInitialized ?? false)
                    settings.selectedMidiOutPort = g.OutPort;
                return settings.selectedMidiOutPort;
            }
        }

        /// <summary>
        /// "Ch.Selected" buttons follow whichever channel is selected instead of a fixed one. This
        /// flag decides which connection type ConnectMidi builds.
        /// </summary>
        private bool commandIsForSelectedArea => settings.selectedArea == "Ch.Selected";

        private bool noDisplay => (settings.selectedfaderText == "None" && settings.selectedtrackNameDisplay == "No");

        public PluginActionMCU(BarRaider.SdTools.SDConnection connection, BarRaider.SdTools.InitialPayload payload) : base(connection, payload)
        {
            try
            {
                ConstructorRunning = true;
                // Any state other than 1, including a missing payload state, starts the button as
                // off.
                CurrentState = payload?.State == 1;
                CurrentVersion = payload.DeviceInfo.Plugin.Version;
                StreamDeckLogger.MyLogger.LogFirstStart(payload, "Midi");
                Tools.SetPosition(payload, ref Row, ref Column, ref IsInMultiAction, ref ButtonPosition);
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:Constructor start [{connection.ContextId} {ButtonPosition}]");
                // Stopwatch to measure latency differences in the log
                Stopwatch sw = new Stopwatch();
                sw.Start();

                Throttler.Throttle.ReportConstructor();

                imageThrottler = new Throttler.ImageThrottler(connection, ButtonPosition);
                titleThrottler = new Throttler.TitleThrottler(connection, ButtonPosition);

                // Load global settings and track file collections
                GlobalSettings.Initialize(connection);
                MCUFileController.InitializeMCUFiles();
                FaderV2.FaderFileController.Initialize();
                VPotFileController.Initialize();
                dbCurveController.Initialize();
                VersionController.Initialize();
                Script.BackgroundScriptController.AddSDConnection(connection);

                // With no stored settings this is a freshly placed button. It gets defaults and is
                // marked as a new instance, and the existing-settings migration below is skipped.
                if (payload.Settings == null || payload.Settings.Count == 0)
                {
                    settings = PluginSettings.CreateDefaultSettings();
                    settings.pluginVersion = CurrentVersion;
                    NewInstance = true;
                }
                else
                {
                    bool save = false;
                    settings = payload.Settings.ToObject<PluginSettings>();
                    settings.pluginVersion = CurrentVersion;
                    // An empty selected area marks the older settings layout. Converting it may
                    // require saving the result back.
                    if (string.IsNullOrWhiteSpace(settings.selectedArea))
                        save = ConvertOldSettings(payload);
                    // Port names must be migrated before any MidiIn or MidiOut lookup uses them in
                    // ConnectMidi.
                    MigrateSettings();
                    GlobalSettings.SetExistingButtonsPresent();

                    if (ClearDropdowns())   // Handle v1.4.19 beta upgrade set to none
                        save = true;
                    // Settings are saved only when a conversion or dropdown reset actually changed
                    // something.
                    if (save)
                        SaveSettings();
                }

                // Initialize stored global settings, if any, and register for change event
                if (GlobalSettings.IsReceived)
                    GlobalSettingsChanged(false);
                // Stored global settings are applied first, then the handler is subscribed, so
                // later changes arrive through the event.
                GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;

                // Message queues for show + state
                StartQueues();

                // The queues must exist before anything below calls TriggerShow or TriggerState.
                // Otherwise those calls are dropped by their null checks.
                stateThrottler = new Throttler.StateThrottler(connection, ButtonPosition);

                // The connection is opened before UpdateState, which reads switch state from
                // midiConnection and would fail if it were null.
                ConnectMidi();
                settings.ShowPopupWindow = string.Empty;
                IntializeFilePaths();
                InitializeCommands();
                AttachButtonItem();
                HandleFaderRotaryAttachement();
                // This keeps the current vPot direction equal to the configured rotary direction
                // unless vPotBW is set.
                if (!settings.vPotBW)
                    settings.currentVpotDirectionIsCW = settings.rotaryDirectionCW;
                if (IsShowingdBValue)
                    dbCurveController.AttachTodBCurveController(dbCurveController_FilesChanged);

                AddStreamDeckEvents();
                UpdateState();
                // When a companion button is expected, the first paint is deferred and
                // WaitingForNeighbor marks that a show is still owed.
                if (ShouldIWaitForCompanion())
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:Constructor [{connection.ContextId} Button update delayed in wait for companion]");
                    WaitingForNeighbor = true;
                }
                else
                    TriggerShow();

                GlobalSettings.MidiStateRestoredEvent += MidiStateRestored;

                sw.Stop();
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:Constructor end [{connection.ContextId} Elapsed:{sw.Elapsed.TotalMilliseconds.ToString(CultureInfo.CurrentCulture)} ms]");
                Throttler.Throttle.ReportConstructorEnd();
                // ConstructorRunning is cleared on both the success and exception paths, so it
                // never stays true after construction.
                ConstructorRunning = false;

            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MCU:Constructor [{Connection.ContextId}:Exception:{ex}]");
                ConstructorRunning = false;
            }
        }

        private void MigrateSettings()
        {
            // Stored port names with the old "_::" prefix are rewritten to the current internal
            // port naming. Null port names are left untouched.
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
            if (SelectedCommand?.IsSwitch ?? false)
            {
                MCUSwitch sw = midiConnection.Get_Switch(SelectedCommand.SendID);
                if (sw != null)
                {
                    // A switch without button states has no lamp to mirror, so the current on/off
                    // state is kept.
                    if (!sw.HaveButtonStates)              // Don't update unsupported button state
                        return;
                    bool newState = sw.LedState == MCUSwitch.eLedState.on;
                    if (newState != CurrentState)
                    {
                        // The state change goes through the queue instead of being applied
                        // directly, so it stays ordered with later switch events.
                        TriggerState(sw);
                    }
                }
            }
        }

        private void StartQueues()
        {
            // Disposing any existing queues first means a restart never leaves two workers
            // painting the same key.
            showQueue?.Dispose();
            stateQueue?.Dispose();

            // keepOnlyLatest coalesces bursts: while a show is pending, further requests replace
            // it, because one repaint reflects the latest data. The bool payload is ignored.
            showQueue = new Throttler.MessageQueue<bool>(_ =>
            {
                // Exceptions are caught and logged inside the handler, so one failed paint does
                // not stop later paints.
                try { ShowValue(false, 127); }
                catch (Exception ex)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MCU:showQueue handler exception [{Connection.ContextId}] {ex}");
                }
            }, keepOnlyLatest: true, name: "MCU-ShowQueue-" + Connection.ContextId, onError: ex =>
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MCU:showQueue onError [{Connection.ContextId}] {ex}");
            });

            // A null switch passed to this queue means "look up the current switch", as
            // HandleState does.
            stateQueue = new Throttler.MessageQueue<MCUSwitch>(sw =>
            {
                try { HandleState(sw); }
                catch (Exception ex)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MCU:stateQueue handler exception [{Connection.ContextId}] {ex}");
                }
            }, keepOnlyLatest: true, name: "MCU-StateQueue-" + Connection.ContextId, onError: ex =>
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MCU:stateQueue onError [{Connection.ContextId}] {ex}");
            });
        }

        private void TriggerShow()
        {
            // After the queue has been disposed and set to null, show requests are silently
            // ignored.
            showQueue?.Enqueue(true);
        }

        private void TriggerState(MCUSwitch sw)
        {
            stateQueue?.Enqueue(sw);
        }

        /// <summary>
        /// Disposal errors are swallowed, and the field is cleared so later triggers become no-ops.
        /// </summary>
        private void DisposeShowThreadToken()
        {
            try
            {
                showQueue?.Dispose();
                showQueue = null;
            }
            catch
            {
                // Intentionally left blank
            }
        }

        private void DisposeStateThreadToken()
        {
            try
            {
                stateQueue?.Dispose();
                stateQueue = null;
            }
            catch
            {
                // Intentionally left blank
            }
        }

        ///<summary>
        /// Common routine to initially open midi ports
        ///</summary>
        private void ConnectMidi()
        {
            // A reconnect always tears down the old connection and its event handlers first, so no
            // button holds two connections.
            if (midiConnection != null)
                DisconnectMidi();
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:{nameof(ConnectMidi)} [{Connection.ContextId} connecting {MidiIn}/{MidiOut}]");
            // Selected-area buttons need the connection type that tracks the selected channel. All
            // others bind to their fixed channel.
            if (commandIsForSelectedArea)
                midiConnection = new SelectedMCUConnection(Connection.ContextId, DeviceNr, MidiIn, MidiOut, UserSettings.FaderTimeout, UserSettings.IsExtender, true);
            else
                midiConnection = new MCUConnection(Connection.ContextId, DeviceNr, MidiIn, MidiOut, UserSettings.FaderTimeout, UserSettings.IsExtender, true);
            midiConnection.LCDReceivedEvent += MidiConnection_LCDReceivedEvent;
            midiConnection.AssignmentReceivedEvent += MidiConnection_AssignmentReceivedEvent;
            midiConnection.FaderReceivedEvent += MidiConnection_FaderReceivedEvent;
            midiConnection.SwitchReceivedEvent += MidiConnection_SwitchReceivedEvent;
            midiConnection.TimeReceivedEvent += MidiConnection_TimeReceivedEvent;
            midiConnection.VUReceivedEvent += MidiConnection_VUReceivedEvent;
            midiConnection.VpotReceivedEvent += MidiConnection_VpotReceivedEvent;
            midiConnection.MidiPorts_StateChangedEvent += MidiConnection_MidiPorts_StateChangedEvent;
            midiConnection.SelectedChannel_StateChangedEvent += MidiConnection_SelectedChannel_StateChangedEvent;

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:{nameof(ConnectMidi)} [{Connection.ContextId} connected {MidiIn}/{MidiOut}]");
        }

        ///<summary>
        /// Common routine to close open midi ports
        ///</summary>
        private void DisconnectMidi()
        {
            if (midiConnection != null)
            {
                // The port names are captured before Dispose, so the closing log line can still
                // name them.
                string p1 = midiConnection.MidiIn;
                string p2 = midiConnection.MidiOut;
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:{nameof(DisconnectMidi)} [{Connection.ContextId} disconnecting {p1}/{p2}]");

                // Every handler is detached before disposal, so a late event from the closing
                // connection cannot reach this instance. Each event subscribed in ConnectMidi must
                // be removed here as well.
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
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:{nameof(DisconnectMidi)} [{Connection.ContextId} disconnected {p1}/{p2}]");
            }
        }

        private void MidiConnection_MidiPorts_StateChangedEvent(string port, bool isInput, bool portExists)
        {
            // Port lists are rebuilt and sent only while the property inspector shows this button.
            // Otherwise the change is ignored.
            if (IsVisibleInPropertyInspector)
            {
                PrepareMidiOutPort();
                PrepareMidiInPort();
                PrepareDeviceList();
                SendToPI();
            }
        }

        // For "Ch.Selected"
        private void MidiConnection_SelectedChannel_StateChangedEvent()
        {
            if (SelectedCommand == null)
                return;
            if (SelectedCommand?.IsForSelectedTrack ?? false)
            {
                if (SelectedCommand?.IsSwitch ?? false)
                    TriggerState(null);
                TriggerShow();
            }
        }

        private void MidiConnection_VpotReceivedEvent(MCUVPot pot)
        {
            if (SelectedCommand == null)
                return;
            if (SelectedCommand?.IsVpot ?? false)
            {
                // A pot event counts if it is for this button's track, or if the button follows
                // the selected track and the pot is on it.
                if (pot.Track == SelectedCommand?.Track || ((SelectedCommand?.IsForSelectedTrack ?? false) && pot.OnSelectedTrack))
                {
                    TriggerShow();
                }
            }
        }

        private void MidiConnection_VUReceivedEvent(MCUVU vu)
        {
            if (SelectedCommand == null)
                return;
            if (SelectedCommand?.IsFader ?? false)
            {
                if (vu.Track == SelectedCommand?.Track || ((SelectedCommand?.IsForSelectedTrack ?? false) && vu.OnSelectedTrack))
                {
                    TriggerShow();
                }
            }
        }

        private void MidiConnection_TimeReceivedEvent()
        {
            if (SelectedCommand == null)
                return;
            if (SelectedCommand?.IsTime ?? false)
            {
                TriggerShow();
            }
        }

        private void MidiConnection_SwitchReceivedEvent(MCUSwitch sw)
        {
            if (SelectedCommand == null)
                return;
            if (SelectedCommand?.IsSwitch ?? false)
            {
                // Fixed-channel switches must match the exact ID. Selected-track switches match by
                // group and must be on the selected track, because their ID differs per channel.
                if ((sw.ID == SelectedCommand?.SendID && !(SelectedCommand?.IsForSelectedTrack ?? false)) || ((SelectedCommand?.IsForSelectedTrack ?? false) && sw.OnSelectedTrack && sw.MatchGroup(SelectedCommand?.SendID)))
                {
                    TriggerState(sw);
                    TriggerShow();
                }
            }
        }

        // Triggering the action to paint the correct state based on data we already have
        // not to use SendCommands for polling.
        private void HandleState(MCUSwitch sw = null)
        {
            if (SelectedCommand == null)
                return;
            // LCD and time commands have no lamp state, so there is nothing to update.
            if (SelectedCommand.IsLCD || SelectedCommand.IsTime)
                return;
            if (sw == null)
            {
                // When no switch is given, the stored switch for this command's send ID is looked
                // up.
                sw = midiConnection.Get_Switch(SelectedCommand.SendID);
            }
            if (sw == null || !sw.HaveButtonStates)                         // Don't update unsupported button state
                return;
            bool newState = sw.LedState == MCUSwitch.eLedState.on;
            // Calling SetState only on a real change avoids redundant state writes to the key.
            if (newState != CurrentState)
                SetState(newState, true, null, 127);
        }

        private void MidiConnection_FaderReceivedEvent(MCUFader fader)
        {
            if (SelectedCommand == null)
                return;
            if (SelectedCommand?.IsFader ?? false)
            {
                // Faders are matched against FaderNr, not Track.
                if (fader.Track == SelectedCommand.FaderNr || (SelectedCommand.IsForSelectedTrack && fader.OnSelectedTrack))
                {
                    TriggerShow();
                }
            }
        }

        private void MidiConnection_AssignmentReceivedEvent(string data)
        {
            if (SelectedCommand == null)
                return;
            if (SelectedCommand?.IsAssignment ?? false)
            {
                TriggerShow();
            }
        }

        // case: Global LCD check if LCD is for track
        private void MidiConnection_LCDReceivedEvent(int trackNr, string upperRow, string lowerRow)
        {
            if (SelectedCommand == null)
                return;
            // A text update counts only if this button shows LCD content and its track equals the
            // updated LCD track.
            if (ReferencesLCD() && SelectedCommand?.Track == trackNr)
            {
                TriggerShow();
            }

        }
    }
}
