/*
 * Runs a Stream Deck dial action that drives up to four MIDI items, numbered 1 to 4, each with
 * settings for turning, turning while pressed, pressing and tapping the touch strip. Per-item
 * settings are read and written by reflection through GSV, SSV, GBV and SBV, which append the item
 * number to a property name. The constructor loads and migrates settings, connects MIDI and starts
 * a queue thread that redraws through multi_common whenever a matching MIDI message arrives. Dial
 * and touch events send MIDI and redraw, while ReceivedSettings applies property inspector edits,
 * rescales values on CC/NRPN switches and saves. Short-lived threads with cancellation tokens
 * handle the selector delay, layout restore and delayed saving.
 */
using BarRaider.SdTools;
using BarRaider.SdTools.Communication.SDEvents;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Payloads;
using BarRaider.SdTools.Wrappers;
using DisplayController.Dial;
using Midi;
using Midi.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeck_Midi.FaderV2;
using StreamDeck_Midi.Script;
using TextCopy;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static StreamDeck_Midi.FaderV2.FaderFileController;

namespace StreamDeck_Midi
{
    /// <summary>
    /// The attribute links this class to the action identifier the host uses when it creates
    /// instances; EncoderBase supplies the dial, touch and settings callbacks that are overridden
    /// below.
    /// </summary>
    [PluginActionId("se.torrenia.midi.mixer")]
    public class PluginActionMulti : EncoderBase
    {
        #region Properties

        /// <summary>
        /// Plugin version from the initial payload, compared against update and news information in
        /// ShowHideThings and in the propertyInspectorPresent handler.
        /// </summary>
        string CurrentVersion;
        /// <summary>
        /// Per-instance settings; most per-item values are properties with a 1 to 4 suffix, reached
        /// through GSV, SSV, GBV and SBV rather than by name.
        /// </summary>
        private PluginSettings_Multi settings;
        /// <summary>
        /// Position text filled by Tools.SetPosition and passed to every multi_common.ShowValue
        /// call and to the constructor log.
        /// </summary>
        private string ButtonPosition;
        private bool IsInMultiAction;
        private int Row;
        private int Column;
        /// <summary>
        /// Kept alongside the base Connection property; the reflection helpers use it for their
        /// error log lines.
        /// </summary>
        private SDConnection connection;
        /// <summary>
        /// Shared display helper: it owns the translation files, the item count, the fader width
        /// and the drawing that ShowValue delegates to.
        /// </summary>
        private Multi_Common multi_common;
        /// <summary>
        /// Current MIDI connection, replaced by ConnectMidi and set to null by DisconnectMidi; the
        /// send helpers return false while it is null.
        /// </summary>
        private Connection midiConnection;
        /// <summary>
        /// Port names are resolved through Tools.GetPort on each read, so a stored selection such
        /// as a global port reference can resolve to a different port after global settings change.
        /// </summary>
        private string MidiIn { get => Tools.GetPort(settings.selectedMidiInPort); }
        private string MidiOut { get => Tools.GetPort(settings.selectedMidiOutPort); }
        /// <summary>
        /// Selector hold time in milliseconds; an unparsable value falls back to 700, while the "0"
        /// stored for an empty field parses to 0.
        /// </summary>
        private int ItemSelectionTime { get => int.TryParse(settings.ItemSelectionTime, out var time) ? time : 700; }
        /// <summary>
        /// True while the constructor runs; the propertyInspectorPresent handler ignores requests
        /// during this time.
        /// </summary>
        private bool ConstructorRunning;
        /// <summary>
        /// Handles opening and closing of property inspector sections; built only after
        /// MigrateSettings so it sees migrated settings.
        /// </summary>
        private CollapsableBoxHandler collapsableHandler;
        /// <summary>
        /// Cancels the queue thread started by StartQueues; cancelled and disposed in Dispose.
        /// </summary>
        CancellationTokenSource QueueToken = null;
        /// <summary>
        /// Cancels the selector timer started in DialDown; DialUp and DialRotate cancel it, so a
        /// quick release or a turn never opens the selector.
        /// </summary>
        CancellationTokenSource SelectorThreadToken = null;
        /// <summary>
        /// Dial pressed state seen by the last handled rotation; RotateHandler skips restoring the
        /// layout while it is true.
        /// </summary>
        bool isPressed = false;
        /// <summary>
        /// Set when the dial turned between DialDown and DialUp, which makes DialUp skip the press
        /// action.
        /// </summary>
        bool isRotated = false;
        /// <summary>
        /// True from a handled rotation until RotateHandler restores the layout; passed to every
        /// ShowValue call.
        /// </summary>
        bool isRotating = false;
        Dial_DisplayObject displayObject;
        /// <summary>
        /// Cancels a pending RotateHandler; each new rotation or release cancels the previous one,
        /// so only the last wait restores the layout.
        /// </summary>
        CancellationTokenSource RotateThreadToken = null;
        bool isSending = false;
        /// <summary>
        /// Cancels a pending SaveHandler, so a burst of edits ends in a single delayed save.
        /// </summary>
        CancellationTokenSource SaveThreadToken = null;
        /// <summary>
        /// True when the action was created with empty settings; GlobalSettingsChanged copies
        /// global defaults while it is set and then clears it.
        /// </summary>
        private bool NewInstance = false;
        Thread QueueThread = null;
        /// <summary>
        /// Auto-reset event that wakes Queue_Processor; several Set calls before the thread waits
        /// collapse into one wake-up.
        /// </summary>
        AutoResetEvent QueueContinue = new AutoResetEvent(false);
        /// <summary>
        /// Set when the property inspector sends settings or commands and cleared when it closes;
        /// SendToPI and popup sends do nothing while it is false.
        /// </summary>
        bool IsVisibleInPropertyInspector = false;
        Thread SelectorThread = null;
        /// <summary>
        /// Time of the last release after a press-and-turn; DialRotate drops turns within 200 ms of
        /// it.
        /// </summary>
        DateTime PressReleaseTime = DateTime.MinValue;
        List<string> CCorNRPN = new List<string>() { "CC", "NRPN" };
        List<string> SameCCorNRPN = new List<string>() { "Same", "CC", "NRPN" };
        Thread RotateThread = null;
        SkiaSharp.SKRect IconRect = SkiaSharp.SKRect.Create(5f, 5f, 40f, 40f);
        /// <summary>
        /// Set when a frame colour edit also changed the global value; SaveHandler then saves
        /// global settings and clears it.
        /// </summary>
        bool delayedGlobalSave = false;
        #endregion

        #region Constructor

        /// <summary>
        /// Builds the instance in a fixed order: position and shared controllers, then settings
        /// (defaults for a new action), migration, global defaults, path expansion, MIDI, the queue
        /// thread, file attachments, layout and event wiring. Any exception is logged and the
        /// instance keeps whatever state was reached by then.
        /// </summary>
        public PluginActionMulti(SDConnection _connection, InitialPayload payload) : base(_connection, payload)
        {
            try
            {
                ConstructorRunning = true;
                CurrentVersion = payload.DeviceInfo.Plugin.Version;
                connection = _connection;

                StreamDeckLogger.MyLogger.LogFirstStart(payload, "Midi");

                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                sw.Start();


                // Fills Row, Column, IsInMultiAction and ButtonPosition from the payload through
                // ref parameters.
                Tools.SetPosition(payload, ref Row, ref Column, ref IsInMultiAction, ref ButtonPosition);
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:Constructor start [{_connection.ContextId} {ButtonPosition}]");
                // Shared controllers are initialised before any settings are read, because the
                // global settings, design lookups and script handling used further down depend on
                // them.
                GlobalSettings.Initialize(_connection);
                Throttler.Throttle.ReportConstructor();
                dbCurveController.Initialize();
                FaderFileController.Initialize();
                VPotFileController.Initialize();
                VersionController.Initialize();
                BackgroundScriptController.AddSDConnection(connection);

                // Load settings
                if (payload.Settings == null || payload.Settings.Count == 0)
                {
                    // A freshly placed action has no stored settings; it starts from defaults and
                    // is marked new so GlobalSettingsChanged copies the global choices into it.
                    settings = PluginSettings_Multi.CreateDefaultSettings();
                    multi_common = new Multi_Common(connection, settings, false);
                    NewInstance = true;
                }
                else
                {
                    // Stored settings are deserialised; SetExistingButtonsPresent tells the shared
                    // global state that configured actions already exist.
                    settings = payload.Settings.ToObject<PluginSettings_Multi>();
                    GlobalSettings.SetExistingButtonsPresent();
                    multi_common = new Multi_Common(connection, settings, false);
                }

                // Migration has to run before anything reads per-item settings, since it fills
                // blank fields and converts legacy frame, step and icon values.
                MigrateSettings();

                // Created after migration so section state comes from the final settings.
                collapsableHandler = new CollapsableBoxHandler(settings);

                // When global settings already arrived, they are applied now with the constructor
                // flag, leaving dropdowns, connection and redraw to the steps below; otherwise the
                // event subscription applies them when they arrive.
                if (GlobalSettings.IsReceived)
                {
                    GlobalSettingsChanged(true);
                }
                GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;

                // Paths are expanded before MIDI and file attachments, so the attachment calls
                // below work with the rewritten paths.
                HandleKnownPaths();

                // Connecting after the global settings step lets a new instance connect to the
                // globally chosen ports.
                ConnectMidi();

                // Thread handling the displays
                StartQueues();

                // Design files are attached with callbacks that refresh dropdowns and redraw when
                // a file changes; translation files and the layout follow.
                multi_common.HandleFaderVpotAttachement(FaderConfigFileChanged, VpotConfigFileChanged);
                multi_common.HandleTranslationAttachement();
                multi_common.HandleStreamDeckLayout();
                AddStreamDeckEvents();
                ShowHideThings();
                // The first redraw is queued only after the thread is running and attachments are
                // in place.
                TriggerQueue();
                // A restored shared MIDI state triggers a full redraw through MidiStateRestored.
                GlobalSettings.MidiStateRestoredEvent += MidiStateRestored;

                sw.Stop();
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:Constructor end [{_connection.ContextId} Elapsed:{sw.Elapsed.TotalMilliseconds.ToString(System.Globalization.CultureInfo.CurrentCulture)} ms]");
                Throttler.Throttle.ReportConstructorEnd();
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Multi:Constructor [{Connection.ContextId}:Exception:{ex.ToString()}]");
            }

            // Cleared outside the try block, so a failed constructor still lets later property
            // inspector requests through.
            ConstructorRunning = false;
        }

        /// <summary>
        /// Brings stored settings up to the current layout for items 1 to 4: blank CW/CCW fields
        /// get defaults, an untouched tap section gets a complete default set, legacy frame codes
        /// are converted and old step values become an explicit step type. Icon flags are migrated
        /// once, guarded by IconsV2Used. Only blank or legacy fields change, so running it on
        /// migrated settings changes nothing further.
        /// </summary>
        private void MigrateSettings()
        {
            // idx runs 1 to 4, matching the numeric suffix of the per-item properties.
            for (int idx = 1; idx < 5; idx++)
            {
                // Blank CW/CCW controls and values default to 0 and channels to 1, since channels
                // are stored one-based.
                if (string.IsNullOrWhiteSpace(GSV("Rotate_CW_Control", idx))) SSV("Rotate_CW_Control", idx, "0");
                if (string.IsNullOrWhiteSpace(GSV("Rotate_CW_Value", idx))) SSV("Rotate_CW_Value", idx, "0");
                if (string.IsNullOrWhiteSpace(GSV("Rotate_CW_Channel", idx))) SSV("Rotate_CW_Channel", idx, "1");
                if (string.IsNullOrWhiteSpace(GSV("Rotate_CCW_Control", idx))) SSV("Rotate_CCW_Control", idx, "0");
                if (string.IsNullOrWhiteSpace(GSV("Rotate_CCW_Value", idx))) SSV("Rotate_CCW_Value", idx, "0");
                if (string.IsNullOrWhiteSpace(GSV("Rotate_CCW_Channel", idx))) SSV("Rotate_CCW_Channel", idx, "1");
                if (string.IsNullOrWhiteSpace(GSV("RotateWP_CW_Control", idx))) SSV("RotateWP_CW_Control", idx, "0");
                if (string.IsNullOrWhiteSpace(GSV("RotateWP_CW_Value", idx))) SSV("RotateWP_CW_Value", idx, "0");
                if (string.IsNullOrWhiteSpace(GSV("RotateWP_CW_Channel", idx))) SSV("RotateWP_CW_Channel", idx, "1");
                if (string.IsNullOrWhiteSpace(GSV("RotateWP_CCW_Control", idx))) SSV("RotateWP_CCW_Control", idx, "0");
                if (string.IsNullOrWhiteSpace(GSV("RotateWP_CCW_Value", idx))) SSV("RotateWP_CCW_Value", idx, "0");
                if (string.IsNullOrWhiteSpace(GSV("RotateWP_CCW_Channel", idx))) SSV("RotateWP_CCW_Channel", idx, "1");
                if (string.IsNullOrWhiteSpace(GSV("RotateWP_Selected_Graphics", idx))) SSV("RotateWP_Selected_Graphics", idx, "None");

                // A blank tap command type marks a tap section that was never set up, so all tap
                // fields are written together; a configured section keeps its values.
                if (string.IsNullOrWhiteSpace(GSV("Tap_Selected_Command_Type", idx)))
                {
                    SSV("Tap_Selected_ButtonType", idx, "Toggle");
                    SSV("Tap_onValue", idx, "127");
                    SSV("Tap_offValue", idx, "0");
                    SSV("Tap_Selected_Command_Type", idx, "None");
                    SSV("Tap_CC_Channel", idx, "1");
                    SSV("Tap_CC_Number", idx, "0");
                    SBV("Tap_AllAboveIsOn", idx, false);
                }

                // Legacy frame codes are converted for each item on every load.
                FixFrameProperties(idx);

                // Checked inside the loop but only acts on the first pass, because the value is no
                // longer blank afterwards.
                if (string.IsNullOrWhiteSpace(settings.ItemSelectionTime))
                {
                    // Not migrated
                    settings.ItemSelectionTime = "700";
                    settings.selectedItemSelection = "No";
                }

                if (string.IsNullOrWhiteSpace(settings.selectedItemSelection))
                {
                    settings.selectedItemSelection = "No";
                }

                // Old settings used a step of 0 for a tick-driven step. Such items become
                // "Variable" with a step derived from the range: a maximum of 127 or less gives
                // "1", a larger one such as 16383 gives "128". Any other step stays as it is and
                // the type becomes "Fixed".
                if (string.IsNullOrWhiteSpace(GSV("Rotate_SelectedStepType", idx)))
                {
                    if (GSV("Rotate_CC_Step", idx) == "0")
                    {
                        SSV("Rotate_SelectedStepType", idx, "Variable");
                        var d = Tools.GetInt(GSV("Rotate_CC_Max", idx)) <= 127 ? "1" : "128";
                        SSV("Rotate_CC_Step", idx, d);
                    }
                    else
                    {
                        SSV("Rotate_SelectedStepType", idx, "Fixed");
                    }
                }

                // The same conversion for turning while pressed, which keeps its step in
                // RotateWP_CC_Step1 and its range in RotateWP_CC_Max.
                if (string.IsNullOrWhiteSpace(GSV("RotateWP_SelectedStepType", idx)))
                {
                    if (GSV("RotateWP_CC_Step1", idx) == "0")
                    {
                        SSV("RotateWP_SelectedStepType", idx, "Variable");
                        var d = Tools.GetInt(GSV("RotateWP_CC_Max", idx)) <= 127 ? "1" : "128";
                        SSV("RotateWP_CC_Step1", idx, d);
                    }
                    else
                    {
                        SSV("RotateWP_SelectedStepType", idx, "Fixed");
                    }
                }
            }

            // Runs once per settings object: an icon image that is already set switches on its
            // use-icon flag, so images chosen before the flags existed keep showing.
            if (!settings.IconsV2Used)
            {
                // Migrating from v1 to v2
                settings.IconsV2Used = true;

                for (int idx = 1; idx < 5; idx++)
                {
                    if (!String.IsNullOrWhiteSpace(GSV("Press_OnIconImage", idx))) SBV("Press_UseOnIcon", idx, true);
                    if (!String.IsNullOrWhiteSpace(GSV("Press_OffIconImage", idx))) SBV("Press_UseOffIcon", idx, true);
                    if (!String.IsNullOrWhiteSpace(GSV("Tap_OnIconImage", idx))) SBV("Tap_UseOnIcon", idx, true);
                    if (!String.IsNullOrWhiteSpace(GSV("Tap_OffIconImage", idx))) SBV("Tap_UseOffIcon", idx, true);
                }
            }

        }

        /// <summary>
        /// Maps legacy frame codes to the frame kind "F" or "AT" plus an explicit colour string in
        /// Rotate_Frame_Color. A value not in the list, including an already converted "F" or "AT",
        /// is left unchanged, so repeated calls change nothing further.
        /// </summary>
        private void FixFrameProperties(int idx)
        {
            switch (GSV("Rotate_Selected_Frame", idx))
            {
                case "W":
                    SSV("Rotate_Selected_Frame", idx, "F");
                    SSV("Rotate_Frame_Color", idx, "#FFFFFFFF");
                    break;
                case "Y":
                    SSV("Rotate_Selected_Frame", idx, "F");
                    SSV("Rotate_Frame_Color", idx, "#FFF75CFF");
                    break;
                case "G":
                    SSV("Rotate_Selected_Frame", idx, "F");
                    SSV("Rotate_Frame_Color", idx, "#5FFF5DFF");
                    break;
                case "B":
                    SSV("Rotate_Selected_Frame", idx, "F");
                    SSV("Rotate_Frame_Color", idx, "#5C5DFFFF");
                    break;
                case "R":
                    SSV("Rotate_Selected_Frame", idx, "F");
                    SSV("Rotate_Frame_Color", idx, "#FF2D2DFF");
                    break;
                case "Bl":
                    SSV("Rotate_Selected_Frame", idx, "F");
                    SSV("Rotate_Frame_Color", idx, "#000000FF");
                    break;
                case "WA":
                    SSV("Rotate_Selected_Frame", idx, "AT");
                    SSV("Rotate_Frame_Color", idx, "#FFFFFFFF");
                    break;
                case "YA":
                    SSV("Rotate_Selected_Frame", idx, "AT");
                    SSV("Rotate_Frame_Color", idx, "#f9d903FF");
                    break;
                case "GA":
                    SSV("Rotate_Selected_Frame", idx, "AT");
                    SSV("Rotate_Frame_Color", idx, "#43f903FF");
                    break;
                case "BA":
                    SSV("Rotate_Selected_Frame", idx, "AT");
                    SSV("Rotate_Frame_Color", idx, "#0388f9FF");
                    break;
                case "RA":
                    SSV("Rotate_Selected_Frame", idx, "AT");
                    SSV("Rotate_Frame_Color", idx, "#f90309FF");
                    break;
            }
        }

        /// <summary>
        /// Process file entries that contain environment variables
        /// </summary>
        private void HandleKnownPaths()
        {
            // Each path setting of items 1 to 4 is read, passed through Tools.ReplaceKnownPaths
            // and written back, covering knob and fader designs, both translation files and the
            // four icon images.
            for (int n = 1; n < 5; n++)
            {
                SSV("Rotate_Fader_Selected_Type", n, Tools.ReplaceKnownPaths(GSV("Rotate_Fader_Selected_Type", n), true));
                SSV("Rotate_Knob_Selected_Type", n, Tools.ReplaceKnownPaths(GSV("Rotate_Knob_Selected_Type", n), true));
                SSV("Rotate_TranslationFileFullPath", n, Tools.ReplaceKnownPaths(GSV("Rotate_TranslationFileFullPath", n), true));
                SSV("RotateWP_TranslationFileFullPath", n, Tools.ReplaceKnownPaths(GSV("RotateWP_TranslationFileFullPath", n), true));
                SSV("Press_OnIconImage", n, Tools.ReplaceKnownPaths(GSV("Press_OnIconImage", n), true));
                SSV("Press_OffIconImage", n, Tools.ReplaceKnownPaths(GSV("Press_OffIconImage", n), true));
                SSV("Tap_OnIconImage", n, Tools.ReplaceKnownPaths(GSV("Tap_OnIconImage", n), true));
                SSV("Tap_OffIconImage", n, Tools.ReplaceKnownPaths(GSV("Tap_OffIconImage", n), true));
            }
        }

        /// <summary>
        /// Starts the display queue thread with a fresh token; Dispose cancels it through
        /// DisposeQueueToken.
        /// </summary>
        private void StartQueues()
        {
            QueueToken = new CancellationTokenSource();

            QueueThread = new Thread(Queue_Processor);
            QueueThread.Start(QueueToken.Token);
        }

        /// <summary>
        /// Opens a connection for the resolved in and out ports under this context id and hooks
        /// every message handler.
        /// </summary>
        private void ConnectMidi()
        {
            // An existing connection is torn down first, so handlers are never attached twice and
            // the old ports are released.
            if (midiConnection != null) DisconnectMidi();

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ConnectMidi [{Connection.ContextId} connecting {MidiIn}/{MidiOut}]");
            midiConnection = new Connection(Connection.ContextId, MidiIn, MidiOut, true);
            // Sent events use the same handlers as received ones, so outgoing messages go through
            // the same matching and can also trigger a redraw.
            midiConnection.ControlChangeReceivedEvent += MidiConnection_ControlChangeReceivedEvent;
            midiConnection.ControlChangeSentEvent += MidiConnection_ControlChangeReceivedEvent;
            midiConnection.NRPNReceivedEvent += MidiConnection_NRPNReceivedEvent;
            midiConnection.NRPNSentEvent += MidiConnection_NRPNReceivedEvent;
            midiConnection.NoteOnReceivedEvent += MidiConnection_NoteOnReceivedEvent;
            midiConnection.NoteOnSentEvent += MidiConnection_NoteOnReceivedEvent;
            midiConnection.NoteOffReceivedEvent += MidiConnection_NoteOffReceivedEvent;
            midiConnection.NoteOffSentEvent += MidiConnection_NoteOffReceivedEvent;
            midiConnection.ProgramChangeReceivedEvent += MidiConnection_ProgramChangeReceivedEvent;
            midiConnection.ProgramChangeSentEvent += MidiConnection_ProgramChangeReceivedEvent;
            // A port appearing or disappearing rebuilds the port lists for the property inspector.
            midiConnection.MidiPorts_StateChangedEvent += PortChangedEvent;
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ConnectMidi [{Connection.ContextId} connected {MidiIn}/{MidiOut}]");
        }

        /// <summary>
        /// Unhooks every handler ConnectMidi added before disposing, then clears the field so the
        /// send helpers and the GlobalSettingsChanged port checks see no connection.
        /// </summary>
        private void DisconnectMidi()
        {
            if (midiConnection != null)
            {
                // Port names are copied before Dispose so the closing log line can still show
                // them.
                var midiIn = midiConnection.MidiIn;
                var midiOut = midiConnection.MidiOut;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:DisconnectMidi [{Connection.ContextId} disconnecting {midiIn}/{midiOut}]");
                midiConnection.ControlChangeReceivedEvent -= MidiConnection_ControlChangeReceivedEvent;
                midiConnection.ControlChangeSentEvent -= MidiConnection_ControlChangeReceivedEvent;
                midiConnection.NRPNReceivedEvent -= MidiConnection_NRPNReceivedEvent;
                midiConnection.NRPNSentEvent -= MidiConnection_NRPNReceivedEvent;
                midiConnection.NoteOnReceivedEvent -= MidiConnection_NoteOnReceivedEvent;
                midiConnection.NoteOnSentEvent -= MidiConnection_NoteOnReceivedEvent;
                midiConnection.NoteOffReceivedEvent -= MidiConnection_NoteOffReceivedEvent;
                midiConnection.NoteOffSentEvent -= MidiConnection_NoteOffReceivedEvent;
                midiConnection.ProgramChangeReceivedEvent -= MidiConnection_ProgramChangeReceivedEvent;
                midiConnection.ProgramChangeSentEvent -= MidiConnection_ProgramChangeReceivedEvent;
                midiConnection.MidiPorts_StateChangedEvent -= PortChangedEvent;
                midiConnection.Dispose();
                midiConnection = null;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:DisconnectMidi [{Connection.ContextId} disconnected {midiIn}/{midiOut}]");
            }
        }

        /// <summary>
        /// Redraws when a control change matches the CC settings of any item's Rotate, RotateWP or
        /// Press section. The message channel is zero-based and the stored channel one-based, hence
        /// the +1: channel 0 matches a stored "1". The first match returns, since one queued redraw
        /// covers all items.
        /// </summary>
        private void MidiConnection_ControlChangeReceivedEvent(ControlChangeMessage message, List<string> eventChain)
        {
            for (int n = 1; n < 5; n++)
            {
                if (GSV("Rotate_Selected_Command_Type", n) == "CC" && (message.Channel + 1) == Tools.GetInt(GSV("Rotate_CC_Channel", n)) && message.Control == Tools.GetInt(GSV("Rotate_CC_Number", n)))
                {
                    TriggerQueue();
                    return;
                }

                if (GSV("RotateWP_Selected_Command_Type", n) == "CC" && (message.Channel + 1) == Tools.GetInt(GSV("RotateWP_CC_Channel", n)) && message.Control == Tools.GetInt(GSV("RotateWP_CC_Number", n)))
                {
                    TriggerQueue();
                    return;
                }

                if (GSV("Press_Selected_Command_Type", n) == "CC" && (message.Channel + 1) == Tools.GetInt(GSV("Press_CC_Channel", n)) && message.Control == Tools.GetInt(GSV("Press_CC_Number", n)))
                {
                    TriggerQueue();
                    return;
                }
            }
        }

        /// <summary>
        /// Same matching for NRPN messages against sections of type NRPN; NRPN settings reuse the
        /// CC channel and number fields.
        /// </summary>
        private void MidiConnection_NRPNReceivedEvent(NRPNMessage message, List<string> eventChain)
        {
            for (int n = 1; n < 5; n++)
            {
                if (GSV("Rotate_Selected_Command_Type", n) == "NRPN" && (message.Channel + 1) == Tools.GetInt(GSV("Rotate_CC_Channel", n)) && message.Control == Tools.GetInt(GSV("Rotate_CC_Number", n)))
                {
                    TriggerQueue();
                    return;
                }

                if (GSV("RotateWP_Selected_Command_Type", n) == "NRPN" && (message.Channel + 1) == Tools.GetInt(GSV("RotateWP_CC_Channel", n)) && message.Control == Tools.GetInt(GSV("RotateWP_CC_Number", n)))
                {
                    TriggerQueue();
                    return;
                }

                if (GSV("Press_Selected_Command_Type", n) == "NRPN" && (message.Channel + 1) == Tools.GetInt(GSV("Press_CC_Channel", n)) && message.Control == Tools.GetInt(GSV("Press_CC_Number", n)))
                {
                    TriggerQueue();
                    return;
                }
            }
        }

        /// <summary>
        /// Program changes only matter to Press sections of type PC, where the stored number is the
        /// program.
        /// </summary>
        private void MidiConnection_ProgramChangeReceivedEvent(ProgramChangeMessage message, List<string> eventChain)
        {
            for (int n = 1; n < 5; n++)
            {
                if (GSV("Press_Selected_Command_Type", n) == "PC" && (message.Channel + 1) == Tools.GetInt(GSV("Press_CC_Channel", n)) && message.Program == Tools.GetInt(GSV("Press_CC_Number", n)))
                {
                    TriggerQueue();
                    return;
                }
            }
        }

        /// <summary>
        /// Note on here and note off below both match Press sections of type Note on channel and
        /// key, so either edge of a toggled note redraws.
        /// </summary>
        private void MidiConnection_NoteOnReceivedEvent(NoteOnMessage message, List<string> eventChain)
        {
            for (int n = 1; n < 5; n++)
            {
                if (GSV("Press_Selected_Command_Type", n) == "Note" && (message.Channel + 1) == Tools.GetInt(GSV("Press_CC_Channel", n)) && message.Key == Tools.GetInt(GSV("Press_CC_Number", n)))
                {
                    TriggerQueue();
                    return;
                }
            }
        }

        private void MidiConnection_NoteOffReceivedEvent(NoteOffMessage message, List<string> eventChain)
        {
            for (int n = 1; n < 5; n++)
            {
                if (GSV("Press_Selected_Command_Type", n) == "Note" && (message.Channel + 1) == Tools.GetInt(GSV("Press_CC_Channel", n)) && message.Key == Tools.GetInt(GSV("Press_CC_Number", n)))
                {
                    TriggerQueue();
                    return;
                }
            }
        }

        /// <summary>
        /// Port state changes are not filtered by port; both lists are rebuilt and sent, and
        /// SendToPI does nothing while the inspector is closed.
        /// </summary>
        private void PortChangedEvent(string port, bool isInput, bool portExists)
        {
            PrepareMidiInPort();
            PrepareMidiOutPort();

            SendToPI();
        }
        #endregion

        #region Script

        /// <summary>
        /// Pending-redraw flag read by Queue_Processor; it is set before the event is signalled so
        /// the woken thread sees it.
        /// </summary>
        bool DoShow = false;
        /// <summary>
        /// Requests a redraw on the queue thread from any thread; calls arriving while a redraw
        /// runs merge into one further redraw.
        /// </summary>
        private void TriggerQueue()
        {
            DoShow = true;
            QueueContinue.Set();
        }

        /// <summary>
        /// Loop of the display thread: draw if requested, then block until a trigger, cancellation
        /// or a 2 second timeout. The timeout only bounds the wait; with no pending request nothing
        /// is drawn. Any exception ends the thread, after which TriggerQueue calls no longer lead
        /// to a redraw.
        /// </summary>
        private void Queue_Processor(object? token)
        {
            CancellationToken ct = (CancellationToken)token;

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Dial:Queue_Processor2 [" + Connection.ContextId + " Thread start]");

            while (true)
            {
                try
                {
                    if (DoShow == true)
                    {
                        // The flag is cleared before drawing, so a trigger that arrives during
                        // ShowValue leads to another pass.
                        DoShow = false;
                        ShowValue();
                    }

                    // Waiting on the token's handle as well lets Dispose end the thread without
                    // waiting for the timeout.
                    WaitHandle.WaitAny(new[] { ct.WaitHandle, QueueContinue }, TimeSpan.FromMilliseconds(2000));

                    if (ct.IsCancellationRequested)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Dial:Queue_Processor2 [" + Connection.ContextId + " Thread stop]");
                        return;
                    }
                }
                catch (ThreadAbortException)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Dial:Queue_Processor2 [" + Connection.ContextId + " Thread stop (tex)]");
                    return;
                }
                catch (InvalidOperationException)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Dial:Queue_Processor2 [" + Connection.ContextId + " Thread stop (iex)]");
                    return;
                }
                catch (Exception ex)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"Dial:Queue_Processor2 [{Connection.ContextId} WaitAny.Exception: {ex.ToString()}]");
                    return;
                }
            }
        }


        /// <summary>
        /// True while the selector overlay is shown; dial turns then move the selection instead of
        /// sending MIDI.
        /// </summary>
        bool isSelector = false;
        /// <summary>
        /// Selector delay in milliseconds, copied from ItemSelectionTime on each press.
        /// </summary>
        double SelectorDelay = 700;

        /// <summary>
        /// Starts a press. With item selection set to "Rotate", a timer thread opens the selector
        /// if the dial is held for SelectorDelay without turning. isRotated is reset so DialUp can
        /// tell a plain press from a press-and-turn.
        /// </summary>
        public override void DialDown(DialPayload payload)
        {
            // Any selector left from the last press is forgotten at the start of a new one.
            isSelector = false;

            if (settings.selectedItemSelection == "Rotate")
            {
                SelectorDelay = ItemSelectionTime;

                SelectorThreadToken = new CancellationTokenSource();

                SelectorThread = new Thread(SelectorHandler);
                SelectorThread.Start(SelectorThreadToken.Token);
            }

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Multi:DialDown [" + Connection?.ContextId + "]");

            isRotated = false;
        }

        /// <summary>
        /// Timer thread for the selector: waits SelectorDelay, then shows the selector unless
        /// DialUp or DialRotate cancelled the token first. With a delay of 0 the wait returns at
        /// once and the selector opens immediately. Exceptions are swallowed so the thread never
        /// takes the process down.
        /// </summary>
        private void SelectorHandler(object? token)
        {
            try
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "DialMCU:SelectorHandler [" + Connection?.ContextId + " start]");

                CancellationToken ct = (CancellationToken)token;

                WaitHandle.WaitAny(new[] { ct.WaitHandle }, TimeSpan.FromMilliseconds(SelectorDelay));

                if (ct.IsCancellationRequested)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "DialMCU:SelectorHandler [" + Connection?.ContextId + " cancelled]");
                    return;
                }

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "DialMCU:SelectorHandler [" + Connection?.ContextId + " showing selector]");
                isSelector = true;
                ShowValue(true);
            }
            catch
            { }
        }

        /// <summary>
        /// Ends a press. Without a turn it closes an open selector, advances the item in "Press"
        /// selection mode or runs the press action; after a turn it either saves the item chosen in
        /// the selector or schedules the layout restore.
        /// </summary>
        public override void DialUp(DialPayload payload)
        {
            // Cancelling the timer here means a release before SelectorDelay never opens the
            // selector.
            SelectorThreadToken?.Cancel();

            // The dial is up, so RotateHandler may restore the layout when it fires.
            isPressed = false;
            if (!isRotated)
            {
                // A release after the selector appeared, with no turn, only closes the selector.
                // The press action does not run.
                if (isSelector)
                {
                    isSelector = false;
                    ShowValue(true);
                    return;
                }
                else if (settings.selectedItemSelection == "Press")
                {
                    // Press selection mode cycles through the items: with 4 items, 1 goes to 2 and
                    // 4 wraps to 1. The selection is saved and redrawn, and no MIDI is sent.
                    if (settings.selectedFader < multi_common.currentItems) settings.selectedFader++;
                    else settings.selectedFader = 1;
                    SaveSettings();
                    ShowValue(true);
                    return;
                }

                // Item 0 means nothing is selected, which a touch in the lower part of the strip
                // sets; there is then no press action to run.
                if (settings.selectedFader == 0) return;

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Multi:DialUp [" + Connection?.ContextId + " NOT isRotated]");
                DoPress();
            }
            else
            {

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Multi:DialUp [" + Connection?.ContextId + " isRotated]");
                if (isSelector)
                {
                    isSelector = false;
                    ShowValue(true);
                    // The selector changed selectedFader on each turn without saving; the choice
                    // is stored now.
                    SaveSettings();
                }
                else
                {
                    // With no item selected there is no rotate view to restore.
                    if (settings.selectedFader == 0) return;

                    RotateThreadToken?.Cancel();
                    // The release time arms the 200 ms guard in DialRotate.
                    PressReleaseTime = DateTime.Now;
                    RotateThreadToken = new CancellationTokenSource();

                    // After a press-and-turn the layout is restored 1.5 s later unless another
                    // turn cancels it.
                    RotateThread = new Thread(RotateHandler);
                    RotateThread.Start(RotateThreadToken.Token);
                }
            }
        }

        /// <summary>
        /// Runs the Press section of the selected item. Push sends only the on value and skips the
        /// redraw. Toggle reads the current value and sends on when it is below the on value,
        /// otherwise off: with on 127 and off 0, a current 0 sends 127 and a current 127 sends 0.
        /// Note toggles use note on and note off, and PC sends the program. A failed send redraws
        /// with the failure marker.
        /// </summary>
        private void DoPress()
        {
            bool success = false;
            bool doValues = true;

            if (GSV("Press_Selected_Command_Type", settings.selectedFader) == "CC" || GSV("Press_Selected_Command_Type", settings.selectedFader) == "NRPN")
            {
                if (GSV("Press_Selected_ButtonType", settings.selectedFader) == "Push")
                {
                    success = SendCC(GSV("Press_CC_Channel", settings.selectedFader), GSV("Press_CC_Number", settings.selectedFader), Tools.GetInt(GSV("Press_onValue", settings.selectedFader)), GSV("Press_Selected_Command_Type", settings.selectedFader) == "NRPN");
                    doValues = false;
                }
                else
                {
                    // DialConnectionController.GetValue supplies the value it holds for this type,
                    // number, input port and channel, which decides between the on and off branch.
                    int val = DialConnectionController.GetValue(GSV("Press_Selected_Command_Type", settings.selectedFader), GSV("Press_CC_Number", settings.selectedFader), MidiIn, GSV("Press_CC_Channel", settings.selectedFader));
                    if (val < Tools.GetInt(GSV("Press_onValue", settings.selectedFader)))
                    {
                        success = SendCC(GSV("Press_CC_Channel", settings.selectedFader), GSV("Press_CC_Number", settings.selectedFader), Tools.GetInt(GSV("Press_onValue", settings.selectedFader)), GSV("Press_Selected_Command_Type", settings.selectedFader) == "NRPN");
                    }
                    else
                    {
                        success = SendCC(GSV("Press_CC_Channel", settings.selectedFader), GSV("Press_CC_Number", settings.selectedFader), Tools.GetInt(GSV("Press_offValue", settings.selectedFader)), GSV("Press_Selected_Command_Type", settings.selectedFader) == "NRPN");
                    }
                }
            }

            if (GSV("Press_Selected_Command_Type", settings.selectedFader) == "Note")
            {
                if (GSV("Press_Selected_ButtonType", settings.selectedFader) == "Push")
                {
                    success = SendNoteOn(GSV("Press_CC_Channel", settings.selectedFader), GSV("Press_CC_Number", settings.selectedFader), Tools.GetInt(GSV("Press_onValue", settings.selectedFader)));
                    doValues = false;
                }
                else
                {
                    int val = DialConnectionController.GetValue(GSV("Press_Selected_Command_Type", settings.selectedFader), GSV("Press_CC_Number", settings.selectedFader), MidiIn, GSV("Press_CC_Channel", settings.selectedFader));
                    if (val < Tools.GetInt(GSV("Press_onValue", settings.selectedFader)))
                    {
                        success = SendNoteOn(GSV("Press_CC_Channel", settings.selectedFader), GSV("Press_CC_Number", settings.selectedFader), Tools.GetInt(GSV("Press_onValue", settings.selectedFader)));
                    }
                    else
                    {
                        // Switching a note toggle off uses a note off message with the off value
                        // as velocity.
                        success = SendNoteOff(GSV("Press_CC_Channel", settings.selectedFader), GSV("Press_CC_Number", settings.selectedFader), Tools.GetInt(GSV("Press_offValue", settings.selectedFader)));
                    }
                }
            }

            if (GSV("Press_Selected_Command_Type", settings.selectedFader) == "PC")
            {
                // A program change has no on or off state; it sends the stored number as the
                // program.
                success = SendPC(GSV("Press_CC_Channel", settings.selectedFader), GSV("Press_CC_Number", settings.selectedFader));
            }

            // A false result from the send helpers, such as with no MIDI connection, redraws with
            // sendFailed set.
            if (!success)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, "Multi:DoPress [" + Connection?.ContextId + "] Sending command failed");
                ShowValue(false, 0, true);
            }
            else
            {
                // The state icon appears only if it is enabled and at least one of the on or off
                // icons is in use.
                if (GBV("Press_ShowStateIcon", settings.selectedFader) && (GBV("Press_UseOnIcon", settings.selectedFader) || GBV("Press_UseOffIcon", settings.selectedFader))) multi_common.ShowIcon(true, false);
                // Push sends skip this redraw; toggles and program changes redraw to show the new
                // state.
                if (doValues) ShowValue();
            }
        }


        /// <summary>
        /// Handles dial turns. In selector mode each event moves the selection by one item
        /// regardless of the tick count. Otherwise the section for the pressed or released state
        /// has to be active, turns within 200 ms of a release are dropped, and the value is
        /// stepped, limited and sent, or CW/CCW messages are sent per tick.
        /// </summary>
        public override async void DialRotate(DialRotatePayload payload)
        {
            // A turn cancels the selector timer, so a press-and-turn never opens the selector.
            SelectorThreadToken?.Cancel();

            if (isSelector)
            {

                // Positive ticks move towards the last item and stop at multi_common.currentItems;
                // negative ticks stop at item 1.
                if (payload.Ticks > 0)
                {
                    if (settings.selectedFader < multi_common.currentItems)
                    {
                        settings.selectedFader++;
                        ShowValue(true);
                    }
                }
                else
                {
                    if (settings.selectedFader > 1)
                    {
                        settings.selectedFader--;
                        ShowValue(true);
                    }
                }
                // Marked as rotated so the following DialUp saves the selection instead of running
                // the press action.
                isRotated = true;
                return;
            }

            // Without a selected item there is nothing to change.
            if (settings.selectedFader == 0) return;

            // Released turns need an active Rotate section and pressed turns an active RotateWP
            // section, checked through multi_common.IsSectionActive.
            if (!payload.IsDialPressed && !multi_common.IsSectionActive("Rotate", settings.selectedFader)) return;
            if (payload.IsDialPressed && !multi_common.IsSectionActive("RotateWP", settings.selectedFader)) return;
            // Guards against turns right after a press-and-turn release; PressReleaseTime is only
            // set in DialUp.
            if (PressReleaseTime.AddMilliseconds(200) > DateTime.Now)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Multi:DialRotate [" + Connection?.ContextId + " Dial rotation too close to press release, ignoring]");
                return;
            }
            // Any pending layout restore is cancelled; a new one is started below where needed.
            RotateThreadToken?.Cancel();

            // Recorded so ShowValue and RotateHandler know whether this turn happened with the
            // dial held.
            isPressed = payload.IsDialPressed;
            isRotating = true;

            if (payload.IsDialPressed)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:DialRotate [{Connection?.ContextId} IsDialPressed. tics={payload.Ticks}]");

                // "Same" reuses the Rotate control, channel, range and command type but takes the
                // RotateWP step and step type, so turning while pressed moves the same parameter
                // in other increments.
                if (GSV("RotateWP_Selected_Command_Type", settings.selectedFader) == "Same" && (GSV("Rotate_Selected_Command_Type", settings.selectedFader) == "CC" || GSV("Rotate_Selected_Command_Type", settings.selectedFader) == "NRPN"))
                {
                    var step = GSV("RotateWP_CC_Step1", settings.selectedFader);
                    // A stored step of "0" is passed as "1"; Tools.GetStep works out the increment
                    // from ticks, step, range and step type.
                    var useStep = Tools.GetStep(payload.Ticks, step == "0" ? "1" : step, GSV("Rotate_CC_Min", settings.selectedFader), GSV("Rotate_CC_Max", settings.selectedFader), GSV("RotateWP_SelectedStepType", settings.selectedFader));

                    // A range with minimum above maximum inverts the direction: min 127 and max 0
                    // give -1, so a clockwise turn lowers the value.
                    var direction = Tools.GetInt(GSV("Rotate_CC_Min", settings.selectedFader)) < Tools.GetInt(GSV("Rotate_CC_Max", settings.selectedFader)) ? 1 : -1;

                    int value = DialConnectionController.GetValue(GSV("Rotate_Selected_Command_Type", settings.selectedFader), GSV("Rotate_CC_Number", settings.selectedFader), MidiIn, GSV("Rotate_CC_Channel", settings.selectedFader));
                    int orgValue = value;
                    // The current value is first brought into the range, then moved and limited
                    // again. With range 0 to 127, current 126 and an increment of 5, the sum 131
                    // is limited back into the range.
                    value = Tools.LimitToIntRange(value, Tools.GetInt(GSV("Rotate_CC_Min", settings.selectedFader)), Tools.GetInt(GSV("Rotate_CC_Max", settings.selectedFader)));
                    value = value + (useStep * direction);
                    value = Tools.LimitToIntRange(value, Tools.GetInt(GSV("Rotate_CC_Min", settings.selectedFader)), Tools.GetInt(GSV("Rotate_CC_Max", settings.selectedFader)));

                    // Only a changed value is sent, so turning against the end of the range sends
                    // nothing.
                    if (value != orgValue)
                    {
                        SendCC(GSV("Rotate_CC_Channel", settings.selectedFader), GSV("Rotate_CC_Number", settings.selectedFader), value, GSV("Rotate_Selected_Command_Type", settings.selectedFader) == "NRPN");
                        ShowValue();
                    }
                }
                else if (GSV("RotateWP_Selected_Command_Type", settings.selectedFader) == "CC" || GSV("RotateWP_Selected_Command_Type", settings.selectedFader) == "NRPN")
                {
                    var step = GSV("RotateWP_CC_Step1", settings.selectedFader);
                    // Here turning while pressed has its own control, channel, range, step and
                    // step type, all taken from the RotateWP fields.
                    var useStep = Tools.GetStep(payload.Ticks, step == "0" ? "1" : step, GSV("RotateWP_CC_Min", settings.selectedFader), GSV("RotateWP_CC_Max", settings.selectedFader), GSV("RotateWP_SelectedStepType", settings.selectedFader));

                    var direction = Tools.GetInt(GSV("RotateWP_CC_Min", settings.selectedFader)) < Tools.GetInt(GSV("RotateWP_CC_Max", settings.selectedFader)) ? 1 : -1;

                    int value = DialConnectionController.GetValue(GSV("RotateWP_Selected_Command_Type", settings.selectedFader), GSV("RotateWP_CC_Number", settings.selectedFader), MidiIn, GSV("RotateWP_CC_Channel", settings.selectedFader));
                    int orgValue = value;
                    value = Tools.LimitToIntRange(value, Tools.GetInt(GSV("RotateWP_CC_Min", settings.selectedFader)), Tools.GetInt(GSV("RotateWP_CC_Max", settings.selectedFader)));
                    value = value + (useStep * direction);
                    value = Tools.LimitToIntRange(value, Tools.GetInt(GSV("RotateWP_CC_Min", settings.selectedFader)), Tools.GetInt(GSV("RotateWP_CC_Max", settings.selectedFader)));

                    if (value != orgValue)
                    {
                        // The message type follows the RotateWP command type: NRPN sends an NRPN,
                        // CC a control change.
                        SendCC(GSV("RotateWP_CC_Channel", settings.selectedFader), GSV("RotateWP_CC_Number", settings.selectedFader), value, GSV("RotateWP_Selected_Command_Type", settings.selectedFader) == "NRPN");
                        ShowValue();
                    }
                }
                else if (GSV("RotateWP_Selected_Command_Type", settings.selectedFader) == "CCW")
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:DialRotate [{Connection?.ContextId} RotateWP, CCW, tics={payload.Ticks}]");
                    // CW/CCW mode sends one fixed message per tick: ticks -3 send the CCW control
                    // and value three times, ticks 2 send the CW pair twice. Values are neither
                    // read back nor limited.
                    for (int x = 0; x < Math.Abs(payload.Ticks); x++)
                    {
                        if (payload.Ticks < 0) SendCC(GSV("RotateWP_CCW_Channel", settings.selectedFader), GSV("RotateWP_CCW_Control", settings.selectedFader), Tools.GetInt(GSV("RotateWP_CCW_Value", settings.selectedFader)));
                        else SendCC(GSV("RotateWP_CW_Channel", settings.selectedFader), GSV("RotateWP_CW_Control", settings.selectedFader), Tools.GetInt(GSV("RotateWP_CW_Value", settings.selectedFader)));
                    }

                    ShowValue(false, payload.Ticks);

                }

                // Every press-and-turn schedules a layout restore 1.5 s later; the next turn
                // cancels and replaces it.
                RotateThreadToken = new CancellationTokenSource();
                RotateThread = new Thread(RotateHandler);
                RotateThread.Start(RotateThreadToken.Token);

                isRotated = true;
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:DialRotate [{Connection?.ContextId} NOT IsDialPressed. tics={payload.Ticks}]");

                if (GSV("Rotate_Selected_Command_Type", settings.selectedFader) == "CC" || GSV("Rotate_Selected_Command_Type", settings.selectedFader) == "NRPN")
                {
                    // Released turns use the Rotate step and step type, with "0" again passed as
                    // "1".
                    var step = GSV("Rotate_CC_Step", settings.selectedFader);
                    var useStep = Tools.GetStep(payload.Ticks, step == "0" ? "1" : step, GSV("Rotate_CC_Min", settings.selectedFader), GSV("Rotate_CC_Max", settings.selectedFader), GSV("Rotate_SelectedStepType", settings.selectedFader));
                    var direction = Tools.GetInt(GSV("Rotate_CC_Min", settings.selectedFader)) < Tools.GetInt(GSV("Rotate_CC_Max", settings.selectedFader)) ? 1 : -1;

                    int value = DialConnectionController.GetValue(GSV("Rotate_Selected_Command_Type", settings.selectedFader), GSV("Rotate_CC_Number", settings.selectedFader), MidiIn, GSV("Rotate_CC_Channel", settings.selectedFader));
                    int orgValue = value;
                    value = Tools.LimitToIntRange(value, Tools.GetInt(GSV("Rotate_CC_Min", settings.selectedFader)), Tools.GetInt(GSV("Rotate_CC_Max", settings.selectedFader)));
                    value = value + (useStep * direction);
                    value = Tools.LimitToIntRange(value, Tools.GetInt(GSV("Rotate_CC_Min", settings.selectedFader)), Tools.GetInt(GSV("Rotate_CC_Max", settings.selectedFader)));

                    // With a translation file as text, the new value snaps to a step of the file:
                    // moving towards the maximum takes the closest step at or above, moving
                    // towards the minimum the closest at or below. Multiplying ticks by direction
                    // keeps this right for inverted ranges. A null Steps or no matching step keeps
                    // the computed value.
                    if (GSV("Rotate_Selected_Text", settings.selectedFader) == "TF" && multi_common.TranslationFiles[settings.selectedFader] != null)
                    {
                        var entry = payload.Ticks * direction > 0 ? multi_common.TranslationFiles[settings.selectedFader].Steps?.GetClosestStepOnOrAbove(value) : multi_common.TranslationFiles[settings.selectedFader].Steps?.GetClosestStepOnOrBelow(value);
                        if (entry != null)
                        {
                            value = entry.MidiValue;
                        }
                    }

                    if (value != orgValue)
                    {
                        // Sent only when the snapped or stepped value differs from the value read
                        // before the turn.
                        SendCC(GSV("Rotate_CC_Channel", settings.selectedFader), GSV("Rotate_CC_Number", settings.selectedFader), value, GSV("Rotate_Selected_Command_Type", settings.selectedFader) == "NRPN");
                        ShowValue();
                    }
                }
                else if (GSV("Rotate_Selected_Command_Type", settings.selectedFader) == "CCW")
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:DialRotate [{Connection?.ContextId} Rotate, CCW, tics={payload.Ticks}]");
                    // Same per-tick CW/CCW sending as above, using the Rotate fields.
                    for (int x = 0; x < Math.Abs(payload.Ticks); x++)
                    {
                        if (payload.Ticks < 0) SendCC(GSV("Rotate_CCW_Channel", settings.selectedFader), GSV("Rotate_CCW_Control", settings.selectedFader), Tools.GetInt(GSV("Rotate_CCW_Value", settings.selectedFader)));
                        else SendCC(GSV("Rotate_CW_Channel", settings.selectedFader), GSV("Rotate_CW_Control", settings.selectedFader), Tools.GetInt(GSV("Rotate_CW_Value", settings.selectedFader)));
                    }

                    ShowValue(false, payload.Ticks);
                }

                // A released turn only schedules a layout restore in the jagged layout with four
                // items and pot4 set in multi_common.
                if (settings.Display4PotJagged && multi_common.currentItems == 4 && multi_common.pot4)
                {
                    RotateThreadToken = new CancellationTokenSource();
                    RotateThread = new Thread(RotateHandler);
                    RotateThread.Start(RotateThreadToken.Token);
                }
            }
        }


        /// <summary>
        /// For step 0 the tick count is squared with its sign kept, so faster turns move further:
        /// ticks 3 give 9, ticks -2 give -4, and NRPN multiplies by 127, so ticks 3 give 1143. Any
        /// other step is multiplied by the ticks.
        /// </summary>
        private int GetStep(int step, int ticks, bool isNRPN)
        {
            // Step of 0 means take actual ticks and convert it into a step
            if (step == 0)
            {
                return Math.Abs(ticks) * (ticks) * (isNRPN ? 127 : 1);
            }

            return ticks * step;
        }

        /// <summary>
        /// Waits 1.5 s after the last turn or release, then clears isRotating, lets multi_common
        /// restore the layout and redraws fully. A cancelled token or a dial still held ends it
        /// without change. Exceptions are swallowed.
        /// </summary>
        private void RotateHandler(object? token)
        {
            try
            {
                CancellationToken ct = (CancellationToken)token;
                WaitHandle.WaitAny(new[] { ct.WaitHandle }, TimeSpan.FromMilliseconds(1500));

                if (ct.IsCancellationRequested) return;
                // While the dial is held the rotate view stays; the release path in DialUp starts
                // a new wait.
                if (isPressed) return;

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Multi:RotateHandler [" + Connection?.ContextId + " restoring layout]");

                isRotating = false;

                // Layout restore has to happen before the forced redraw so the redraw uses the
                // restored layout.
                multi_common.HandleStreamDeckLayout();

                ShowValue(true);
            }
            catch
            { }
        }

        /// <summary>
        /// Sends a CC or, when isNRPN is set, an NRPN message; returns false when no connection
        /// exists, otherwise the connection's result. Values are passed on as given, without range
        /// checks.
        /// </summary>
        private bool SendCC(string channel, string control, int value, bool isNRPN = false)
        {
            if (midiConnection == null) return false;

            isSending = true;

            // The stored channel is one-based and sent zero-based: "1" becomes 0, "16" becomes 15.
            var nChannel = Tools.GetInt(channel) - 1;
            var nControl = Tools.GetInt(control);

            bool bRet;
            if (isNRPN)
            {
                var m = new NRPNMessage(Connection.ContextId, nChannel, nControl, value);
                bRet = midiConnection.Send_NRPN(m);
            }
            else
            {
                var m = new ControlChangeMessage(Connection.ContextId, nChannel, nControl, value);
                bRet = midiConnection.Send_ControlChange(m);
            }

            isSending = false;
            return bRet;
        }

        /// <summary>
        /// Program change version of SendCC, with the same null check and channel conversion.
        /// </summary>
        private bool SendPC(string channel, string program)
        {
            if (midiConnection == null) return false;

            isSending = true;

            var nChannel = Tools.GetInt(channel) - 1;
            var nProgram = Tools.GetInt(program);

            var m = new ProgramChangeMessage(Connection.ContextId, nChannel, nProgram);
            bool bRet = midiConnection.Send_ProgramChange(m);

            isSending = false;
            return bRet;
        }

        /// <summary>
        /// Note on with the given velocity; same null check and one-based channel conversion as
        /// SendCC.
        /// </summary>
        private bool SendNoteOn(string channel, string key, int velocity)
        {
            if (midiConnection == null) return false;

            isSending = true;

            var nChannel = Tools.GetInt(channel) - 1;
            var nkey = Tools.GetInt(key);

            var m = new NoteOnMessage(Connection.ContextId, nChannel, nkey, velocity);
            bool bRet = midiConnection.Send_NoteOn(m);

            isSending = false;
            return bRet;
        }

        /// <summary>
        /// Note off counterpart, used by toggles to switch a note off with the off value as
        /// velocity.
        /// </summary>
        private bool SendNoteOff(string channel, string key, int velocity)
        {
            if (midiConnection == null) return false;

            isSending = true;

            var nChannel = Tools.GetInt(channel) - 1;
            var nkey = Tools.GetInt(key);

            var m = new NoteOffMessage(Connection.ContextId, nChannel, nkey, velocity);
            bool bRet = midiConnection.Send_NoteOff(m);

            isSending = false;
            return bRet;
        }

        /// <summary>
        /// Handles taps on the touch strip. The item comes from the X position: with a width of 50,
        /// X 120 gives floor(2.4) + 1 = 3. A tap with Y above 90 selects no item. Y below 30 on an
        /// item with an active Tap section runs the tap action, and a new selection is saved and
        /// redrawn.
        /// </summary>
        public override async void TouchPress(TouchpadPressPayload payload)
        {
            var touchPoint = new SkiaSharp.SKPoint(payload.TapPosition[0], payload.TapPosition[1]);

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:TouchPress [{Connection?.ContextId}  touchPoint={touchPoint}]");

            // The width comes from multi_common, which knows how many items share the strip.
            var width = multi_common.GetFaderWidth();
            var tp = Convert.ToInt32(Math.Floor((double)(touchPoint.X / width)) + 1);

            // Taps with Y greater than 90 clear the selection; item 0 also blocks dial actions
            // until an item is selected again.
            if (touchPoint.Y > 90) tp = 0;

            if (tp != 0)
            {
                bool changed = false;

                if (tp != settings.selectedFader)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Multi:TouchPress [" + Connection?.ContextId + " select item ]");
                    settings.selectedFader = tp;
                    changed = true;
                }

                // The top band is the tap zone; the item is selected first, so tapping an
                // unselected item both selects it and runs its action.
                if (touchPoint.Y < 30 && multi_common.IsSectionActive("Tap", settings.selectedFader))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Multi:TouchPress [" + Connection?.ContextId + " run action ]");
                    // The icon rule matches DoPress: the state icon needs to be enabled and an on
                    // or off icon in use.
                    if (GBV("Tap_ShowStateIcon", settings.selectedFader) && (GBV("Tap_UseOnIcon", settings.selectedFader) || GBV("Tap_UseOffIcon", settings.selectedFader))) multi_common.ShowIcon(false, true);
                    ShowValue();
                    DoTap();
                }

                // A changed selection is saved once, after any tap action has run.
                if (changed)
                {
                    SaveSettings();
                    ShowValue();
                }
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Multi:TouchPress [" + Connection?.ContextId + " unselect all ]");
                // Clearing the selection is saved so it survives a restart.
                settings.selectedFader = 0;
                SaveSettings();
                ShowValue();
            }
        }


        /// <summary>
        /// Runs the Tap section of the selected item with the same Push and Toggle rules as
        /// DoPress, using the Tap fields. Send results are discarded, so a failed tap shows no
        /// failure marker.
        /// </summary>
        private void DoTap()
        {
            if (GSV("Tap_Selected_Command_Type", settings.selectedFader) == "CC" || GSV("Tap_Selected_Command_Type", settings.selectedFader) == "NRPN")
            {
                if (GSV("Tap_Selected_ButtonType", settings.selectedFader) == "Push")
                {
                    var success = SendCC(GSV("Tap_CC_Channel", settings.selectedFader), GSV("Tap_CC_Number", settings.selectedFader), Tools.GetInt(GSV("Tap_onValue", settings.selectedFader)), GSV("Tap_Selected_Command_Type", settings.selectedFader) == "NRPN");
                }
                else
                {
                    int val = DialConnectionController.GetValue(GSV("Tap_Selected_Command_Type", settings.selectedFader), GSV("Tap_CC_Number", settings.selectedFader), MidiIn, GSV("Tap_CC_Channel", settings.selectedFader));
                    if (val < Tools.GetInt(GSV("Tap_onValue", settings.selectedFader)))
                    {
                        var success = SendCC(GSV("Tap_CC_Channel", settings.selectedFader), GSV("Tap_CC_Number", settings.selectedFader), Tools.GetInt(GSV("Tap_onValue", settings.selectedFader)), GSV("Tap_Selected_Command_Type", settings.selectedFader) == "NRPN");
                    }
                    else
                    {
                        var success = SendCC(GSV("Tap_CC_Channel", settings.selectedFader), GSV("Tap_CC_Number", settings.selectedFader), Tools.GetInt(GSV("Tap_offValue", settings.selectedFader)), GSV("Tap_Selected_Command_Type", settings.selectedFader) == "NRPN");
                    }
                }
            }

            if (GSV("Tap_Selected_Command_Type", settings.selectedFader) == "Note")
            {
                if (GSV("Tap_Selected_ButtonType", settings.selectedFader) == "Push")
                {
                    var success = SendNoteOn(GSV("Tap_CC_Channel", settings.selectedFader), GSV("Tap_CC_Number", settings.selectedFader), Tools.GetInt(GSV("Tap_onValue", settings.selectedFader)));
                }
                else
                {
                    int val = DialConnectionController.GetValue(GSV("Tap_Selected_Command_Type", settings.selectedFader), GSV("Tap_CC_Number", settings.selectedFader), MidiIn, GSV("Tap_CC_Channel", settings.selectedFader));
                    if (val < Tools.GetInt(GSV("Tap_onValue", settings.selectedFader)))
                    {
                        var success = SendNoteOn(GSV("Tap_CC_Channel", settings.selectedFader), GSV("Tap_CC_Number", settings.selectedFader), Tools.GetInt(GSV("Tap_onValue", settings.selectedFader)));
                    }
                    else
                    {
                        var success = SendNoteOff(GSV("Tap_CC_Channel", settings.selectedFader), GSV("Tap_CC_Number", settings.selectedFader), Tools.GetInt(GSV("Tap_offValue", settings.selectedFader)));
                    }
                }
            }

            if (GSV("Tap_Selected_Command_Type", settings.selectedFader) == "PC")
            {
                var success = SendPC(GSV("Tap_CC_Channel", settings.selectedFader), GSV("Tap_CC_Number", settings.selectedFader));

            }
        }

        /// <summary>
        /// No periodic work; redraws are driven by events and the queue thread.
        /// </summary>
        public override void OnTick()
        {
        }

        /// <summary>
        /// Global settings go to the static GlobalSettings handler; GlobalSettingsChanged reacts
        /// through its event subscription.
        /// </summary>
        public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload)
        {
            GlobalSettings.ReceivedGlobalSettings(payload);
        }

        #endregion

        #region Midi

        private class EventData
        {
            public ControlChangeMessage Message { get; set; }
            public bool KeyIsPressed { get; set; }
            public bool IsReceived { get; set; }
        }

        /// <summary>
        /// Process data property changes. 
        /// </summary>
        /// <param name="payload"></param>
        public override void ReceivedSettings(ReceivedSettingsPayload payload)
        {
            // Each flag collects one kind of follow-up work, so the switch only records changes
            // and the costly steps (reconnecting, reattaching files, rebuilding dropdowns, layout,
            // redraw, save) run once after the loop.
            bool setChanged = false;
            bool receivedGlobalsettings = false;
            bool receivedSettings = false;
            bool receivedFaderSettings = false;
            bool receivedStepSettings = false;
            bool displaySettings = false;
            bool layoutChanged = false;
            bool doMidiConnect = false;
            bool textSettingsChanged = false;
            bool valuesChanged = false;
            bool delayedSave = false;
            // Item numbers whose command type switched to or from NRPN, -1 for none; a later
            // switch in the same section in one payload overwrites an earlier one.
            int nrpnRotate = -1;

            int nrpnWP = -1;
            int nrpnPress = -1;
            int nrpnTap = -1;
            // Settings arrive from the property inspector, so it is treated as open from now on.
            IsVisibleInPropertyInspector = true;
            // Every property in the payload is compared with the current value and unchanged ones
            // are skipped, so receiving the full settings back causes no work.
            var items = ((JObject)payload.Settings).Children().ToList();
            foreach (var item in items)
            {
                var property = (JProperty)item;
                var name = property.Name;
                var value = property.Value.ToObject<string>();
                // The item number is the last character of the key: "rsa3" gives 3, "a20_1" gives
                // 1 and "rpcs12" gives 2.
                var nSuffix = Tools.GetInt(name[^1].ToString());

                switch (name)
                {
                    // Keep-single-section-open is shared with global settings; a change is applied
                    // here, to the section handler and to the global copy.
                    case "ksso":
                        if (!string.IsNullOrWhiteSpace(value) && (bool.TryParse(value, out var vk)))
                        {
                            if (!string.IsNullOrWhiteSpace(value) && vk != settings.KeepSingleSectionOpen)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:ReceivedSettings [{Connection.ContextId} KeepSingleSectionOpen - '{settings.KeepSingleSectionOpen}' => '{value}']");
                                settings.KeepSingleSectionOpen = vk;
                                setChanged = true;
                                collapsableHandler.KeepSingleSectionOpen(string.Empty, settings.KeepSingleSectionOpen);

                                ShowHideThings();
                                if (vk != GlobalSettings.globalSettings.keepSingleSectionOpen)
                                {
                                    GlobalSettings.globalSettings.keepSingleSectionOpen = vk;
                                    receivedGlobalsettings = true;
                                }
                            }
                        }
                        break;
                    case "rsa1":
                    case "rsa2":
                    case "rsa3":
                    case "rsa4":
                        // Empty values are ignored here and in most cases, so an empty field keeps
                        // the old value; titles and the selection time below accept empty input.
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Selected_Command_Type", nSuffix))
                        {
                            LogChange("Rotate_Selected_Command_Type", nSuffix, GSV("Rotate_Selected_Command_Type", nSuffix), value);
                            // The old type is read before it is overwritten, so both a change to
                            // NRPN and a change away from it are recorded for rescaling.
                            if (value == "NRPN" || GSV("Rotate_Selected_Command_Type", nSuffix) == "NRPN") nrpnRotate = nSuffix;
                            SSV("Rotate_Selected_Command_Type", nSuffix, value);
                            // Visibility depends on the command type, so the flags are rebuilt
                            // before later keys in the payload are handled.
                            ShowHideThings();
                            textSettingsChanged = true;
                            valuesChanged = true;
                            displaySettings = true;
                            layoutChanged = true;
                            setChanged = true;
                        }
                        break;
                    case "rcn1":
                    case "rcn2":
                    case "rcn3":
                    case "rcn4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_CC_Number", nSuffix))
                        {
                            // CC number, channel, range and step changes only take effect on the
                            // next turn or message, so they only mark the settings as changed.
                            LogChange("Rotate_CC_Number", nSuffix, GSV("Rotate_CC_Number", nSuffix), value);
                            SSV("Rotate_CC_Number", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rch1":
                    case "rch2":
                    case "rch3":
                    case "rch4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_CC_Channel", nSuffix))
                        {
                            LogChange("Rotate_CC_Channel", nSuffix, GSV("Rotate_CC_Channel", nSuffix), value);
                            SSV("Rotate_CC_Channel", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rcm1":
                    case "rcm2":
                    case "rcm3":
                    case "rcm4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_CC_Min", nSuffix))
                        {
                            LogChange("Rotate_CC_Min", nSuffix, GSV("Rotate_CC_Min", nSuffix), value);
                            SSV("Rotate_CC_Min", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rcx1":
                    case "rcx2":
                    case "rcx3":
                    case "rcx4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_CC_Max", nSuffix))
                        {
                            LogChange("Rotate_CC_Max", nSuffix, GSV("Rotate_CC_Max", nSuffix), value);
                            SSV("Rotate_CC_Max", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rcs1":
                    case "rcs2":
                    case "rcs3":
                    case "rcs4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_CC_Step", nSuffix))
                        {
                            LogChange("Rotate_CC_Step", nSuffix, GSV("Rotate_CC_Step", nSuffix), value);
                            SSV("Rotate_CC_Step", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "a20_1":
                    case "a20_2":
                    case "a20_3":
                    case "a20_4":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // The step type changes how Tools.GetStep computes increments and is
                            // redrawn.
                            if (value != GSV("Rotate_SelectedStepType", nSuffix))
                            {
                                LogChange("Rotate_SelectedStepType", nSuffix, GSV("Rotate_SelectedStepType", nSuffix), value);
                                SSV("Rotate_SelectedStepType", nSuffix, value);
                                valuesChanged = true;
                                setChanged = true;
                            }
                        }
                        break;
                    case "rsd1":
                    case "rsd2":
                    case "rsd3":
                    case "rsd4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Selected_Display_Type", nSuffix))
                        {
                            LogChange("Rotate_Selected_Display_Type", nSuffix, GSV("Rotate_Selected_Display_Type", nSuffix), value);
                            SSV("Rotate_Selected_Display_Type", nSuffix, value);
                            displaySettings = true;
                            // The display type switches between knob and fader; dropdowns and
                            // visibility are rebuilt at once, and the choice becomes the global
                            // default copied into new actions.
                            PrepareDropDowns();
                            ShowHideThings();
                            layoutChanged = true;
                            valuesChanged = true;
                            setChanged = true;
                            if (value != GlobalSettings.globalSettings.selectedDialDisplayType)
                            {
                                GlobalSettings.globalSettings.selectedDialDisplayType = value;
                                receivedGlobalsettings = true;
                            }
                        }
                        break;
                    case "rcwc1":
                    case "rcwc2":
                    case "rcwc3":
                    case "rcwc4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_CW_Control", nSuffix))
                        {
                            LogChange("Rotate_CW_Control", nSuffix, GSV("Rotate_CW_Control", nSuffix), value);
                            SSV("Rotate_CW_Control", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rcwv1":
                    case "rcwv2":
                    case "rcwv3":
                    case "rcwv4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_CW_Value", nSuffix))
                        {
                            LogChange("Rotate_CW_Value", nSuffix, GSV("Rotate_CW_Value", nSuffix), value);
                            SSV("Rotate_CW_Value", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rcwh1":
                    case "rcwh2":
                    case "rcwh3":
                    case "rcwh4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_CW_Channel", nSuffix))
                        {
                            LogChange("Rotate_CW_Channel", nSuffix, GSV("Rotate_CW_Channel", nSuffix), value);
                            SSV("Rotate_CW_Channel", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rccc1":
                    case "rccc2":
                    case "rccc3":
                    case "rccc4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_CCW_Control", nSuffix))
                        {
                            LogChange("Rotate_CCW_Control", nSuffix, GSV("Rotate_CCW_Control", nSuffix), value);
                            SSV("Rotate_CCW_Control", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rccv1":
                    case "rccv2":
                    case "rccv3":
                    case "rccv4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_CCW_Value", nSuffix))
                        {
                            LogChange("Rotate_CCW_Value", nSuffix, GSV("Rotate_CCW_Value", nSuffix), value);
                            SSV("Rotate_CCW_Value", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rcch1":
                    case "rcch2":
                    case "rcch3":
                    case "rcch4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_CCW_Channel", nSuffix))
                        {
                            LogChange("Rotate_CCW_Channel", nSuffix, GSV("Rotate_CCW_Channel", nSuffix), value);
                            SSV("Rotate_CCW_Channel", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rcsd1":
                    case "rcsd2":
                    case "rcsd3":
                    case "rcsd4":
                        // A design chosen by file (rcad) in the same payload takes precedence:
                        // once it sets receivedSettings, later rcsd entries in this payload are
                        // skipped.
                        if (!receivedSettings)
                        {
                            if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Knob_Selected_Type", nSuffix))
                            {
                                LogChange("Rotate_Knob_Selected_Type", nSuffix, GSV("Rotate_Knob_Selected_Type", nSuffix), value);
                                SSV("Rotate_Knob_Selected_Type", nSuffix, value);
                                valuesChanged = true;
                                displaySettings = true;
                                setChanged = true;
                                // The chosen knob design also becomes the global default for new
                                // actions.
                                if (value != GlobalSettings.globalSettings.selectedDialVpotType)
                                {
                                    GlobalSettings.globalSettings.selectedDialVpotType = value;
                                    receivedGlobalsettings = true;
                                }
                            }
                        }
                        break;
                    case "rcad1":
                    case "rcad2":
                    case "rcad3":
                    case "rcad4":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // File inputs report paths with a C:\fakepath\ prefix; the value is
                            // unescaped, the prefix removed and separators normalised before
                            // comparing.
                            var tvalue = Tools.FixSeparators(Uri.UnescapeDataString(value).Replace("C:\\fakepath\\", ""));
                            if (tvalue != GSV("Rotate_Knob_Selected_Type", nSuffix))
                            {
                                LogChange("Rotate_Knob_Selected_Type", nSuffix, GSV("Rotate_Knob_Selected_Type", nSuffix), tvalue);
                                SSV("Rotate_Knob_Selected_Type", nSuffix, tvalue);
                                valuesChanged = true;
                                receivedSettings = true;
                                displaySettings = true;
                                setChanged = true;
                                // A newly chosen design file clears the add-design path field for
                                // this item.
                                SSV("Rotate_Knob_AddDesign_Path", nSuffix, string.Empty);
                                if (tvalue != GlobalSettings.globalSettings.selectedDialVpotType)
                                {
                                    GlobalSettings.globalSettings.selectedDialVpotType = tvalue;
                                    receivedGlobalsettings = true;
                                }
                            }
                        }
                        break;
                    case "rcsi1":
                    case "rcsi2":
                    case "rcsi3":
                    case "rcsi4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Knob_Selected_Span", nSuffix))
                        {
                            LogChange("Rotate_Knob_Selected_Span", nSuffix, GSV("Rotate_Knob_Selected_Span", nSuffix), value);
                            SSV("Rotate_Knob_Selected_Span", nSuffix, value);
                            valuesChanged = true;
                            setChanged = true;
                        }
                        break;
                    case "rcsf1":
                    case "rcsf2":
                    case "rcsf3":
                    case "rcsf4":
                        // Same precedence rule for fader designs: a file chosen through rcaf sets
                        // receivedFaderSettings and blocks later rcsf entries in this payload.
                        if (!receivedFaderSettings)
                        {
                            if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Fader_Selected_Type", nSuffix))
                            {
                                LogChange("Rotate_Fader_Selected_Type", nSuffix, GSV("Rotate_Fader_Selected_Type", nSuffix), value);
                                SSV("Rotate_Fader_Selected_Type", nSuffix, value);
                                valuesChanged = true;
                                displaySettings = true;
                                setChanged = true;
                                if (value != GlobalSettings.globalSettings.selectedDialFaderType)
                                {
                                    GlobalSettings.globalSettings.selectedDialFaderType = value;
                                    receivedGlobalsettings = true;
                                }
                            }
                        }
                        break;
                    case "rcaf1":
                    case "rcaf2":
                    case "rcaf3":
                    case "rcaf4":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            var tvalue = Tools.FixSeparators(Uri.UnescapeDataString(value).Replace("C:\\fakepath\\", ""));
                            if (tvalue != GSV("Rotate_Fader_Selected_Type", nSuffix))
                            {
                                LogChange("Rotate_Fader_Selected_Type", nSuffix, GSV("Rotate_Fader_Selected_Type", nSuffix), tvalue);
                                SSV("Rotate_Fader_Selected_Type", nSuffix, tvalue);
                                valuesChanged = true;
                                receivedFaderSettings = true;
                                displaySettings = true;
                                setChanged = true;
                                // A newly chosen fader file clears the fader add-design path for
                                // this item.
                                SSV("Rotate_Fader_AddDesign_Path", nSuffix, string.Empty);
                                if (tvalue != GlobalSettings.globalSettings.selectedDialFaderType)
                                {
                                    GlobalSettings.globalSettings.selectedDialFaderType = tvalue;
                                    receivedGlobalsettings = true;
                                }
                            }
                        }
                        break;
                    case "rst1":
                    case "rst2":
                    case "rst3":
                    case "rst4":
                        // Text mode changes visibility, translation file labels and the redraw.
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Selected_Text", nSuffix))
                        {
                            LogChange("Rotate_Selected_Text", nSuffix, GSV("Rotate_Selected_Text", nSuffix), value);
                            SSV("Rotate_Selected_Text", nSuffix, value);
                            textSettingsChanged = true;
                            ShowHideThings();
                            valuesChanged = true;
                            setChanged = true;
                        }
                        break;
                    case "rtx1":
                    case "rtx2":
                    case "rtx3":
                    case "rtx4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Value_Color", nSuffix))
                        {
                            LogChange("Rotate_Value_Color", nSuffix, GSV("Rotate_Value_Color", nSuffix), value);
                            SSV("Rotate_Value_Color", nSuffix, value);
                            valuesChanged = true;
                            setChanged = true;
                            // Colour pickers can send many values in a row; delayedSave moves the
                            // save into SaveHandler, which each further change restarts.
                            delayedSave = true;
                        }
                        break;
                    case "rty1":
                    case "rty2":
                    case "rty3":
                    case "rty4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Value_Background", nSuffix))
                        {
                            LogChange("Rotate_Value_Background", nSuffix, GSV("Rotate_Value_Background", nSuffix), value);
                            SSV("Rotate_Value_Background", nSuffix, value);
                            valuesChanged = true;
                            setChanged = true;
                            delayedSave = true;
                        }
                        break;
                    case "rn1":
                    case "rn2":
                    case "rn3":
                    case "rn4":
                        // Titles accept an empty value so a title can be cleared.
                        if (value != GSV("Rotate_TitleText", nSuffix))
                        {
                            LogChange("Rotate_TitleText", nSuffix, GSV("Rotate_TitleText", nSuffix), value);
                            SSV("Rotate_TitleText", nSuffix, value);
                            valuesChanged = true;
                            setChanged = true;
                        }
                        break;
                    case "rnx1":
                    case "rnx2":
                    case "rnx3":
                    case "rnx4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Title_Color", nSuffix))
                        {
                            LogChange("Rotate_Title_Color", nSuffix, GSV("Rotate_Title_Color", nSuffix), value);
                            SSV("Rotate_Title_Color", nSuffix, value);
                            valuesChanged = true;
                            setChanged = true;
                            delayedSave = true;
                        }
                        break;
                    case "rny1":
                    case "rny2":
                    case "rny3":
                    case "rny4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Title_Background", nSuffix))
                        {
                            LogChange("Rotate_Title_Background", nSuffix, GSV("Rotate_Title_Background", nSuffix), value);
                            SSV("Rotate_Title_Background", nSuffix, value);
                            valuesChanged = true;
                            setChanged = true;
                            delayedSave = true;
                        }
                        break;
                    case "rsm1":
                    case "rsm2":
                    case "rsm3":
                    case "rsm4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Selected_AvoidCollision", nSuffix))
                        {
                            LogChange("Rotate_Selected_AvoidCollision", nSuffix, GSV("Rotate_Selected_AvoidCollision", nSuffix), value);
                            SSV("Rotate_Selected_AvoidCollision", nSuffix, value);
                            valuesChanged = true;
                            setChanged = true;
                        }
                        break;
                    case "rfs1":
                    case "rfs2":
                    case "rfs3":
                    case "rfs4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Selected_Frame", nSuffix))
                        {
                            LogChange("Rotate_Selected_Frame", nSuffix, GSV("Rotate_Selected_Frame", nSuffix), value);
                            SSV("Rotate_Selected_Frame", nSuffix, value);
                            valuesChanged = true;
                            setChanged = true;
                            // The frame kind also becomes the global default for new actions and
                            // is saved at the end.
                            if (value != GlobalSettings.globalSettings.selectedDialFrame)
                            {
                                GlobalSettings.globalSettings.selectedDialFrame = value;
                                receivedGlobalsettings = true;
                            }
                        }
                        break;
                    case "rc_1":
                    case "rc_2":
                    case "rc_3":
                    case "rc_4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Frame_Color", nSuffix))
                        {
                            LogChange("Rotate_Frame_Color", nSuffix, GSV("Rotate_Frame_Color", nSuffix), value);
                            SSV("Rotate_Frame_Color", nSuffix, value);
                            valuesChanged = true;
                            setChanged = true;
                            delayedSave = true;
                            // The global frame colour is saved later by SaveHandler through
                            // delayedGlobalSave, not by the immediate global save at the end.
                            if (value != GlobalSettings.globalSettings.selectedDialFrameColor)
                            {
                                GlobalSettings.globalSettings.selectedDialFrameColor = value;
                                delayedGlobalSave = true;
                            }
                        }
                        break;
                    case "re1":
                    case "re2":
                    case "re3":
                    case "re4":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            var idx = nSuffix;
                            // Translation file paths are unescaped and stripped of the prefix but
                            // not passed through FixSeparators, unlike design paths.
                            var tvalue = Uri.UnescapeDataString(value).Replace("C:\\fakepath\\", "");
                            if (tvalue != GSV("Rotate_TranslationFileFullPath", idx))
                            {
                                LogChange("Rotate_TranslationFileFullPath", idx, GSV("Rotate_TranslationFileFullPath", idx), tvalue);
                                SSV("Rotate_TranslationFileFullPath", idx, tvalue);
                                textSettingsChanged = true;
                                valuesChanged = true;
                                setChanged = true;
                            }
                        }
                        break;
                    case "rpsa1":
                    case "rpsa2":
                    case "rpsa3":
                    case "rpsa4":
                        // prevType is captured before the write so a switch in either direction
                        // involving NRPN is recorded.
                        var prevType = GSV("RotateWP_Selected_Command_Type", nSuffix);
                        if (!string.IsNullOrWhiteSpace(value) && value != prevType)
                        {
                            LogChange("RotateWP_Selected_Command_Type", nSuffix, prevType, value);
                            if (value == "NRPN" || prevType == "NRPN") nrpnWP = nSuffix;
                            SSV("RotateWP_Selected_Command_Type", nSuffix, value);
                            // Same or CCW types show different fields, so visibility is rebuilt.
                            ShowHideThings();
                            textSettingsChanged = true;
                            setChanged = true;
                        }
                        break;
                    case "rpcn1":
                    case "rpcn2":
                    case "rpcn3":
                    case "rpcn4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_CC_Number", nSuffix))
                        {
                            LogChange("RotateWP_CC_Number", nSuffix, GSV("RotateWP_CC_Number", nSuffix), value);
                            SSV("RotateWP_CC_Number", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rpch1":
                    case "rpch2":
                    case "rpch3":
                    case "rpch4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_CC_Channel", nSuffix))
                        {
                            LogChange("RotateWP_CC_Channel", nSuffix, GSV("RotateWP_CC_Channel", nSuffix), value);
                            SSV("RotateWP_CC_Channel", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rpcm1":
                    case "rpcm2":
                    case "rpcm3":
                    case "rpcm4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_CC_Min", nSuffix))
                        {
                            LogChange("RotateWP_CC_Min", nSuffix, GSV("RotateWP_CC_Min", nSuffix), value);
                            SSV("RotateWP_CC_Min", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rpcx1":
                    case "rpcx2":
                    case "rpcx3":
                    case "rpcx4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_CC_Max", nSuffix))
                        {
                            LogChange("RotateWP_CC_Max", nSuffix, GSV("RotateWP_CC_Max", nSuffix), value);
                            SSV("RotateWP_CC_Max", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rpcs11":
                    case "rpcs12":
                    case "rpcs13":
                    case "rpcs14":
                        // Only the first changed step key in a payload is applied;
                        // receivedStepSettings blocks the rest.
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_CC_Step1", nSuffix) && !receivedStepSettings)
                        {
                            LogChange("RotateWP_CC_Step1", nSuffix, GSV("RotateWP_CC_Step1", nSuffix), value);
                            SSV("RotateWP_CC_Step1", nSuffix, value);
                            receivedStepSettings = true;
                            setChanged = true;
                        }
                        break;
                    case "a22_1":
                    case "a22_2":
                    case "a22_3":
                    case "a22_4":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // A changed RotateWP step type is redrawn like the Rotate one.
                            if (value != GSV("RotateWP_SelectedStepType", nSuffix))
                            {
                                LogChange("RotateWP_SelectedStepType", nSuffix, GSV("RotateWP_SelectedStepType", nSuffix), value);
                                SSV("RotateWP_SelectedStepType", nSuffix, value);
                                valuesChanged = true;
                                setChanged = true;
                            }
                        }
                        break;
                    case "rpwc1":
                    case "rpwc2":
                    case "rpwc3":
                    case "rpwc4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_CW_Control", nSuffix))
                        {
                            LogChange("RotateWP_CW_Control", nSuffix, GSV("RotateWP_CW_Control", nSuffix), value);
                            SSV("RotateWP_CW_Control", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rpwv1":
                    case "rpwv2":
                    case "rpwv3":
                    case "rpwv4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_CW_Value", nSuffix))
                        {
                            LogChange("RotateWP_CW_Value", nSuffix, GSV("RotateWP_CW_Value", nSuffix), value);
                            SSV("RotateWP_CW_Value", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rpwh1":
                    case "rpwh2":
                    case "rpwh3":
                    case "rpwh4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_CW_Channel", nSuffix))
                        {
                            LogChange("RotateWP_CW_Channel", nSuffix, GSV("RotateWP_CW_Channel", nSuffix), value);
                            SSV("RotateWP_CW_Channel", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rpcc1":
                    case "rpcc2":
                    case "rpcc3":
                    case "rpcc4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_CCW_Control", nSuffix))
                        {
                            LogChange("RotateWP_CCW_Control", nSuffix, GSV("RotateWP_CCW_Control", nSuffix), value);
                            SSV("RotateWP_CCW_Control", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rpcv1":
                    case "rpcv2":
                    case "rpcv3":
                    case "rpcv4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_CCW_Value", nSuffix))
                        {
                            LogChange("RotateWP_CCW_Value", nSuffix, GSV("RotateWP_CCW_Value", nSuffix), value);
                            SSV("RotateWP_CCW_Value", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rpcy1":
                    case "rpcy2":
                    case "rpcy3":
                    case "rpcy4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_CCW_Channel", nSuffix))
                        {
                            LogChange("RotateWP_CCW_Channel", nSuffix, GSV("RotateWP_CCW_Channel", nSuffix), value);
                            SSV("RotateWP_CCW_Channel", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "rpst1":
                    case "rpst2":
                    case "rpst3":
                    case "rpst4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_Selected_Text", nSuffix))
                        {
                            LogChange("RotateWP_Selected_Text", nSuffix, GSV("RotateWP_Selected_Text", nSuffix), value);
                            SSV("RotateWP_Selected_Text", nSuffix, value);
                            ShowHideThings();
                            textSettingsChanged = true;
                            valuesChanged = true;
                            setChanged = true;
                        }
                        break;
                    case "rpgs1":
                    case "rpgs2":
                    case "rpgs3":
                    case "rpgs4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_Selected_Graphics", nSuffix))
                        {
                            LogChange("RotateWP_Selected_Graphics", nSuffix, GSV("RotateWP_Selected_Graphics", nSuffix), value);
                            SSV("RotateWP_Selected_Graphics", nSuffix, value);
                            valuesChanged = true;
                            setChanged = true;
                        }
                        break;
                    case "rwf1":
                    case "rwf2":
                    case "rwf3":
                    case "rwf4":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            var tvalue = Uri.UnescapeDataString(value).Replace("C:\\fakepath\\", "");
                            if (tvalue != GSV("RotateWP_TranslationFileFullPath", nSuffix))
                            {
                                LogChange("RotateWP_TranslationFileFullPath", nSuffix, GSV("RotateWP_TranslationFileFullPath", nSuffix), tvalue);
                                SSV("RotateWP_TranslationFileFullPath", nSuffix, tvalue);
                                textSettingsChanged = true;
                                valuesChanged = true;
                                setChanged = true;
                            }
                        }
                        break;
                    case "ppsa1":
                    case "ppsa2":
                    case "ppsa3":
                    case "ppsa4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Press_Selected_Command_Type", nSuffix))
                        {
                            LogChange("Press_Selected_Command_Type", nSuffix, GSV("Press_Selected_Command_Type", nSuffix), value);
                            // Press on and off values are rescaled after the loop when the type
                            // moves to or from NRPN.
                            if (value == "NRPN" || GSV("Press_Selected_Command_Type", nSuffix) == "NRPN") nrpnPress = nSuffix;
                            SSV("Press_Selected_Command_Type", nSuffix, value);
                            valuesChanged = true;
                            setChanged = true;
                            ShowHideThings();
                        }
                        break;
                    case "ppcn1":
                    case "ppcn2":
                    case "ppcn3":
                    case "ppcn4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Press_CC_Number", nSuffix))
                        {
                            LogChange("Press_CC_Number", nSuffix, GSV("Press_CC_Number", nSuffix), value);
                            SSV("Press_CC_Number", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "ppch1":
                    case "ppch2":
                    case "ppch3":
                    case "ppch4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Press_CC_Channel", nSuffix))
                        {
                            LogChange("Press_CC_Channel", nSuffix, GSV("Press_CC_Channel", nSuffix), value);
                            SSV("Press_CC_Channel", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "ppscf1":
                    case "ppscf2":
                    case "ppscf3":
                    case "ppscf4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Press_Selected_ButtonType", nSuffix))
                        {
                            LogChange("Press_Selected_ButtonType", nSuffix, GSV("Press_Selected_ButtonType", nSuffix), value);
                            SSV("Press_Selected_ButtonType", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "ppcon1":
                    case "ppcon2":
                    case "ppcon3":
                    case "ppcon4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Press_onValue", nSuffix))
                        {
                            LogChange("Press_onValue", nSuffix, GSV("Press_onValue", nSuffix), value);
                            SSV("Press_onValue", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "ppcof1":
                    case "ppcof2":
                    case "ppcof3":
                    case "ppcof4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Press_offValue", nSuffix))
                        {
                            LogChange("Press_offValue", nSuffix, GSV("Press_offValue", nSuffix), value);
                            SSV("Press_offValue", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "ppcao1":
                    case "ppcao2":
                    case "ppcao3":
                    case "ppcao4":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if ((bool.TryParse(value, out var v1)))
                            {
                                // Boolean keys are parsed first; a value that is not "true" or
                                // "false" is ignored.
                                if (!string.IsNullOrWhiteSpace(value) && v1 != GBV("Press_AllAboveIsOn", nSuffix))
                                {
                                    LogChange("Press_AllAboveIsOn", nSuffix, GSV("Press_AllAboveIsOn", nSuffix), value);
                                    SBV("Press_AllAboveIsOn", nSuffix, v1);
                                    setChanged = true;
                                }
                            }
                        }
                        break;
                    case "i_p1":
                    case "i_p2":
                    case "i_p3":
                    case "i_p4":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if ((bool.TryParse(value, out var v1)))
                            {
                                if (!string.IsNullOrWhiteSpace(value) && v1 != GBV("Press_ShowStateIcon", nSuffix))
                                {
                                    // The state icon flag changes what the press shows, so it also
                                    // redraws.
                                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Press_ShowStateIcon - '{GBV("Press_ShowStateIcon", nSuffix)}' => '{value}']");
                                    SBV("Press_ShowStateIcon", nSuffix, v1);
                                    valuesChanged = true;
                                    setChanged = true;
                                }
                            }
                        }
                        break;
                    case "ionu_p1":
                    case "ionu_p2":
                    case "ionu_p3":
                    case "ionu_p4":
                    case "ionfu_p1":
                    case "ionfu_p2":
                    case "ionfu_p3":
                    case "ionfu_p4":
                        // Icon use flags go through the shared Tools.HandleSetting; its result is
                        // ORed in so a change still triggers a save.
                        setChanged |= Tools.HandleSetting(Connection.ContextId, settings, name, value, out var _dummy);
                        break;
                    case "ion_p1":
                    case "ion_p2":
                    case "ion_p3":
                    case "ion_p4":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            var tvalue = Uri.UnescapeDataString(value).Replace("C:\\fakepath\\", "");
                            if (tvalue != GSV("Press_OnIconImage", nSuffix))
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Press_OnIconImage - '{GSV("Press_OnIconImage", nSuffix)}' => '{tvalue}']");
                                // The stored icon path is cleared when a new image is picked,
                                // leaving the image entry as the only source.
                                SSV("Press_OnIconPath", nSuffix, string.Empty);
                                SSV("Press_OnIconImage", nSuffix, tvalue);
                                valuesChanged = true;
                                setChanged = true;
                            }
                        }
                        break;
                    case "iof_p1":
                    case "iof_p2":
                    case "iof_p3":
                    case "iof_p4":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            var tvalue = Uri.UnescapeDataString(value).Replace("C:\\fakepath\\", "");
                            if (tvalue != GSV("Press_OffIconImage", nSuffix))
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Press_OffIconImage - '{GSV("Press_OffIconImage", nSuffix)}' => '{tvalue}']");
                                // Same clearing for the off icon path.
                                SSV("Press_OffIconPath", nSuffix, string.Empty);
                                SSV("Press_OffIconImage", nSuffix, tvalue);
                                valuesChanged = true;
                                setChanged = true;
                            }
                        }
                        break;
                    case "smc_t1":
                    case "smc_t2":
                    case "smc_t3":
                    case "smc_t4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Tap_Selected_Command_Type", nSuffix))
                        {
                            LogChange("Tap_Selected_Command_Type", nSuffix, GSV("Tap_Selected_Command_Type", nSuffix), value);
                            // A tap type change is recorded in its own slot. The rescaling after
                            // the loop acts on the tap values of that item.
                            if (value == "NRPN" || GSV("Tap_Selected_Command_Type", nSuffix) == "NRPN") nrpnTap = nSuffix;
                            SSV("Tap_Selected_Command_Type", nSuffix, value);
                            valuesChanged = true;
                            setChanged = true;
                            ShowHideThings();
                        }
                        break;
                    case "cn_t1":
                    case "cn_t2":
                    case "cn_t3":
                    case "cn_t4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Tap_CC_Number", nSuffix))
                        {
                            LogChange("Tap_CC_Number", nSuffix, GSV("Tap_CC_Number", nSuffix), value);
                            SSV("Tap_CC_Number", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "ch_t1":
                    case "ch_t2":
                    case "ch_t3":
                    case "ch_t4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Tap_CC_Channel", nSuffix))
                        {
                            LogChange("Tap_CC_Channel", nSuffix, GSV("Tap_CC_Channel", nSuffix), value);
                            SSV("Tap_CC_Channel", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "sf_t1":
                    case "sf_t2":
                    case "sf_t3":
                    case "sf_t4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Tap_Selected_ButtonType", nSuffix))
                        {
                            LogChange("Tap_Selected_ButtonType", nSuffix, GSV("Tap_Selected_ButtonType", nSuffix), value);
                            SSV("Tap_Selected_ButtonType", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "on_t1":
                    case "on_t2":
                    case "on_t3":
                    case "on_t4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Tap_onValue", nSuffix))
                        {
                            LogChange("Tap_onValue", nSuffix, GSV("Tap_onValue", nSuffix), value);
                            SSV("Tap_onValue", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "of_t1":
                    case "of_t2":
                    case "of_t3":
                    case "of_t4":
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Tap_offValue", nSuffix))
                        {
                            LogChange("Tap_offValue", nSuffix, GSV("Tap_offValue", nSuffix), value);
                            SSV("Tap_offValue", nSuffix, value);
                            setChanged = true;
                        }
                        break;
                    case "ao_t1":
                    case "ao_t2":
                    case "ao_t3":
                    case "ao_t4":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if ((bool.TryParse(value, out var v1)))
                            {
                                // Unlike the press flag, this comparison runs only after a
                                // successful parse, which gives the same result.
                                if (v1 != GBV("Tap_AllAboveIsOn", nSuffix))
                                {
                                    LogChange("Tap_AllAboveIsOn", nSuffix, GSV("Tap_AllAboveIsOn", nSuffix), value);
                                    SBV("Tap_AllAboveIsOn", nSuffix, v1);
                                    setChanged = true;
                                }
                            }
                        }
                        break;
                    case "i_t1":
                    case "i_t2":
                    case "i_t3":
                    case "i_t4":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if ((bool.TryParse(value, out var v1)))
                            {
                                if (v1 != GBV("Tap_ShowStateIcon", nSuffix))
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_ShowStateIcon - '{GBV("Tap_ShowStateIcon", nSuffix)}' => '{value}']");
                                    SBV("Tap_ShowStateIcon", nSuffix, v1);
                                    valuesChanged = true;
                                    setChanged = true;
                                }
                            }
                        }
                        break;
                    case "ion_t1":
                    case "ion_t2":
                    case "ion_t3":
                    case "ion_t4":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            var tvalue = Uri.UnescapeDataString(value).Replace("C:\\fakepath\\", "");
                            if (tvalue != GSV("Tap_OnIconImage", nSuffix))
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_OnIconImage - '{GSV("Tap_OnIconImage", nSuffix)}' => '{tvalue}']");
                                // Tap icons follow the same rule: a new image clears the stored
                                // path.
                                SSV("Tap_OnIconPath", nSuffix, string.Empty);
                                SSV("Tap_OnIconImage", nSuffix, tvalue);
                                valuesChanged = true;
                                setChanged = true;
                            }
                        }
                        break;
                    case "iof_t1":
                    case "iof_t2":
                    case "iof_t3":
                    case "iof_t4":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            var tvalue = Uri.UnescapeDataString(value).Replace("C:\\fakepath\\", "");
                            if (tvalue != GSV("Tap_OffIconImage", nSuffix))
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_OffIconImage - '{GSV("Tap_OffIconImage", nSuffix)}' => '{tvalue}']");
                                SSV("Tap_OffIconPath", nSuffix, string.Empty);
                                SSV("Tap_OffIconImage", nSuffix, tvalue);
                                valuesChanged = true;
                                setChanged = true;
                            }
                        }
                        break;
                    case "dos":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if ((bool.TryParse(value, out var v)))
                            {
                                // Straight and jagged layouts change the strip layout, so
                                // layoutChanged makes multi_common rebuild it after the loop.
                                if (v != settings.Display4PotStraight)
                                {
                                    LogChange("Display4PotStraight", null, settings.Display4PotStraight.ToString(), v.ToString());
                                    settings.Display4PotStraight = v;
                                    valuesChanged = true;
                                    layoutChanged = true;
                                    setChanged = true;
                                }
                            }
                        }
                        break;
                    case "doj":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if ((bool.TryParse(value, out var v)))
                            {
                                if (v != settings.Display4PotJagged)
                                {
                                    LogChange("Display4PotJagged", null, settings.Display4PotJagged.ToString(), v.ToString());
                                    settings.Display4PotJagged = v;
                                    valuesChanged = true;
                                    layoutChanged = true;
                                    setChanged = true;
                                    // The jagged choice also becomes the global default for new
                                    // actions.
                                    if (v != GlobalSettings.globalSettings.selectedDialJagged)
                                    {
                                        GlobalSettings.globalSettings.selectedDialJagged = v;
                                        receivedGlobalsettings = true;
                                    }
                                }
                            }
                        }
                        break;
                    case "si20":
                        // The item selection mode decides what press and hold do in DialDown and
                        // DialUp; visibility follows through the ShowHideThings call after the
                        // loop.
                        if (!string.IsNullOrWhiteSpace(value) && value != settings.selectedItemSelection)
                        {
                            LogChange("selectedItemSelection", null, settings.selectedItemSelection, value);
                            settings.selectedItemSelection = value;
                            setChanged = true;
                        }

                        break;
                    case "i19":
                        if (value != settings.ItemSelectionTime)
                        {
                            // An empty selection time is stored as "0", which with Rotate
                            // selection opens the selector at once and marks the RotateWP section
                            // as overridden in ShowHideThings.
                            settings.ItemSelectionTime = string.IsNullOrWhiteSpace(value) ? "0" : value;
                            setChanged = true;
                        }

                        break;
                    case "el":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if ((bool.TryParse(value, out var v)))
                            {
                                if (v != settings.enableLogging)
                                {
                                    LogChange("enableLogging", null, settings.enableLogging.ToString(), v.ToString());
                                    settings.enableLogging = v;
                                    // Logging only creates or deletes the trigger file and does
                                    // not set setChanged, so on its own it saves nothing.
                                    if (settings.enableLogging) StreamDeckLogger.MyLogger.CreateLogTriggerFile(); else StreamDeckLogger.MyLogger.DeleteLogTriggerFile();
                                }
                            }
                        }
                        break;
                    case "smi":
                        if (!string.IsNullOrWhiteSpace(value) && value != settings.selectedMidiInPort)
                        {
                            LogChange("selectedMidiInPort", null, settings.selectedMidiInPort, value);
                            settings.selectedMidiInPort = value;
                            // The port list is rebuilt at once; the reconnect waits until after
                            // the loop.
                            PrepareMidiInPort();
                            doMidiConnect = true;
                            setChanged = true;
                            if (value != GlobalSettings.globalSettings.selectedMidiInPort)
                            {
                                GlobalSettings.globalSettings.selectedMidiInPort = value;
                                receivedGlobalsettings = true;
                            }
                        }
                        break;
                    case "smo":
                        if (!string.IsNullOrWhiteSpace(value) && value != settings.selectedMidiOutPort)
                        {
                            LogChange("selectedMidiOutPort", null, settings.selectedMidiOutPort, value);
                            settings.selectedMidiOutPort = value;
                            PrepareMidiOutPort();
                            doMidiConnect = true;
                            setChanged = true;
                            if (value != GlobalSettings.globalSettings.selectedMidiOutPort)
                            {
                                GlobalSettings.globalSettings.selectedMidiOutPort = value;
                                receivedGlobalsettings = true;
                            }
                        }
                        break;
                    case "op":
                        // Opacity of non-selected items; a non-numeric value is ignored.
                        if (int.TryParse(value, out var opacity))
                        {
                            if (opacity != settings.NonSelectedItemsOpacity)
                            {
                                LogChange("selectedMidiOutPort", null, settings.NonSelectedItemsOpacity.ToString(), value);
                                settings.NonSelectedItemsOpacity = opacity;
                                valuesChanged = true;
                                setChanged = true;
                                delayedSave = true;
                                if (opacity != GlobalSettings.globalSettings.selectedDialOpacity)
                                {
                                    GlobalSettings.globalSettings.selectedDialOpacity = opacity;
                                    receivedGlobalsettings = true;
                                }
                            }
                        }

                        break;
                    default:
                        // Keys not listed here are passed to Tools.HandleSetting, which reports
                        // whether it changed anything.
                        setChanged |= Tools.HandleSetting(Connection.ContextId, settings, name, value, out _);
                        break;
                }
            }

            // No effective change: nothing is saved, redrawn or reconnected.
            if (!setChanged)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MultiMCU:ReceivedSettings [" + Connection.ContextId + " No changes made]");
                return;
            }

            // A pending delayed save is cancelled here; the code below either starts a new one or
            // saves at once, and both cover the earlier change.
            SaveThreadToken?.Cancel();

            // Changing from NRPN to CC
            if (nrpnRotate > -1)
            {
                // Values are scaled between 0 to 127 and 0 to 16383 with integer maths and capped;
                // 16383 is exactly 127 * 129. On the way to NRPN 64 becomes 8256 and a step of 1
                // becomes 129; on the way back 8256 becomes 64 and a step of 100 becomes 0.
                if (GSV("Rotate_Selected_Command_Type", nrpnRotate) == "NRPN")
                {
                    SSV("Rotate_CC_Max", nrpnRotate, Math.Min(Tools.GetInt(GSV("Rotate_CC_Max", nrpnRotate)) * 16383 / 127, 16383).ToString());
                    SSV("Rotate_CC_Min", nrpnRotate, Math.Min(Tools.GetInt(GSV("Rotate_CC_Min", nrpnRotate)) * 16383 / 127, 16383).ToString());
                    SSV("Rotate_CC_Step", nrpnRotate, Math.Min(Tools.GetInt(GSV("Rotate_CC_Step", nrpnRotate)) * 16383 / 127, 16383).ToString());
                }
                else
                {
                    SSV("Rotate_CC_Max", nrpnRotate, Math.Min(Tools.GetInt(GSV("Rotate_CC_Max", nrpnRotate)) * 127 / 16383, 127).ToString());
                    SSV("Rotate_CC_Min", nrpnRotate, Math.Min(Tools.GetInt(GSV("Rotate_CC_Min", nrpnRotate)) * 127 / 16383, 127).ToString());
                    SSV("Rotate_CC_Step", nrpnRotate, Math.Min(Tools.GetInt(GSV("Rotate_CC_Step", nrpnRotate)) * 127 / 16383, 127).ToString());
                }
            }

            // RotateWP range and step are rescaled the same way when its own type moves to or from
            // NRPN.
            if (nrpnWP > -1)
            {
                if (GSV("RotateWP_Selected_Command_Type", nrpnWP) == "NRPN")
                {
                    SSV("RotateWP_CC_Max", nrpnWP, Math.Min(Tools.GetInt(GSV("RotateWP_CC_Max", nrpnWP)) * 16383 / 127, 16383).ToString());
                    SSV("RotateWP_CC_Min", nrpnWP, Math.Min(Tools.GetInt(GSV("RotateWP_CC_Min", nrpnWP)) * 16383 / 127, 16383).ToString());
                    SSV("RotateWP_CC_Step1", nrpnWP, Math.Min(Tools.GetInt(GSV("RotateWP_CC_Step1", nrpnWP)) * 16383 / 127, 16383).ToString());
                }
                else
                {
                    SSV("RotateWP_CC_Max", nrpnWP, Math.Min(Tools.GetInt(GSV("RotateWP_CC_Max", nrpnWP)) * 127 / 16383, 127).ToString());
                    SSV("RotateWP_CC_Min", nrpnWP, Math.Min(Tools.GetInt(GSV("RotateWP_CC_Min", nrpnWP)) * 127 / 16383, 127).ToString());
                    SSV("RotateWP_CC_Step1", nrpnWP, Math.Min(Tools.GetInt(GSV("RotateWP_CC_Step1", nrpnWP)) * 127 / 16383, 127).ToString());
                }
            }

            // Press on and off values use the same scaling, so an on value of 127 becomes 16383
            // and back.
            if (nrpnPress > -1)
            {
                if (GSV("Press_Selected_Command_Type", nrpnPress) == "NRPN")
                {
                    SSV("Press_onValue", nrpnPress, Math.Min(Tools.GetInt(GSV("Press_onValue", nrpnPress)) * 16383 / 127, 16383).ToString());
                    SSV("Press_offValue", nrpnPress, Math.Min(Tools.GetInt(GSV("Press_offValue", nrpnPress)) * 16383 / 127, 16383).ToString());
                }
                else
                {
                    SSV("Press_onValue", nrpnPress, Math.Min(Tools.GetInt(GSV("Press_onValue", nrpnPress)) * 127 / 16383, 127).ToString());
                    SSV("Press_offValue", nrpnPress, Math.Min(Tools.GetInt(GSV("Press_offValue", nrpnPress)) * 127 / 16383, 127).ToString());
                }
            }

            // Tap on and off values follow the same scaling for the recorded tap item.
            if (nrpnTap > -1)
            {
                if (GSV("Tap_Selected_Command_Type", nrpnTap) == "NRPN")
                {
                    SSV("Tap_onValue", nrpnTap, Math.Min(Tools.GetInt(GSV("Tap_onValue", nrpnTap)) * 16383 / 127, 16383).ToString());
                    SSV("Tap_offValue", nrpnTap, Math.Min(Tools.GetInt(GSV("Tap_offValue", nrpnTap)) * 16383 / 127, 16383).ToString());
                }
                else
                {
                    SSV("Tap_onValue", nrpnTap, Math.Min(Tools.GetInt(GSV("Tap_onValue", nrpnTap)) * 127 / 16383, 127).ToString());
                    SSV("Tap_offValue", nrpnTap, Math.Min(Tools.GetInt(GSV("Tap_offValue", nrpnTap)) * 127 / 16383, 127).ToString());
                }
            }

            // Set when the layout handler reports a change and passed to ShowValue to force a full
            // redraw.
            bool setTouchPanel = false;

            // Port changes reconnect here, so in and out port edits in one payload cause a single
            // reconnect.
            if (doMidiConnect)
            {
                ConnectMidi();
                valuesChanged = true;
            }

            if (displaySettings)
            {
                // New design selections are reattached with the same change callbacks as in the
                // constructor, and the design dropdowns are rebuilt.
                multi_common.HandleFaderVpotAttachement(FaderConfigFileChanged, VpotConfigFileChanged);

                PrepareFaderDisplayDropdowns();
                PrepareVpotDisplayDropdowns();
            }

            if (textSettingsChanged)
            {
                // Translation files are reattached before the labels are built, since the labels
                // read the attached files.
                multi_common.HandleTranslationAttachement();
                PrepareTranslationFileNames();
            }

            if (layoutChanged)
            {
                setTouchPanel = multi_common.HandleStreamDeckLayout();
            }

            // Visibility flags are rebuilt once more after rescaling and reattachment.
            ShowHideThings();

            // The redraw happens before saving so the dial shows the change without waiting for
            // the save.
            if (valuesChanged) ShowValue(setTouchPanel);

            if (delayedSave)
            {
                SaveThreadToken = new CancellationTokenSource();
                SaveThread = new Thread(SaveHandler);
                SaveThread.Start(SaveThreadToken.Token);
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "DialMCU:ReceivedSettings [" + Connection.ContextId + " SaveThreadToken created]");
            }
            else
            {
                // Settings without colour or opacity edits are saved at once; SaveSettings also
                // pushes them back to the inspector.
                SaveSettings();
            }

            // Global values changed in the loop are saved now; the frame colour follows later
            // through SaveHandler.
            if (receivedGlobalsettings)
            {
                SaveGlobalSettings();
            }
        }
        Thread SaveThread;

        /// <summary>
        /// Waits 500 ms; a cancel from a newer change ends it, otherwise settings are saved and, if
        /// a frame colour changed, global settings too. Exceptions are swallowed.
        /// </summary>
        private void SaveHandler(object? token)
        {
            try
            {
                CancellationToken ct = (CancellationToken)token;
                WaitHandle.WaitAny(new[] { ct.WaitHandle }, TimeSpan.FromMilliseconds(500));

                if (ct.IsCancellationRequested) return;

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Multi:SaveHandler [" + Connection?.ContextId + " saving settings]");

                SaveSettings();
                if (delayedGlobalSave)
                {
                    SaveGlobalSettings();
                    delayedGlobalSave = false;
                }
            }
            catch
            { }
        }
        /// <summary>
        /// Logs a setting change as name plus item number with old and new value; a null idx logs
        /// the bare name.
        /// </summary>
        private void LogChange(string name, int? idx, string oldvalue, string value)
        {
            var sidx = idx.HasValue ? idx.ToString() : string.Empty;
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:ReceivedSettings [{Connection.ContextId} '{name}{sidx}' - '{oldvalue}' => '{value}']");
        }

        /// <summary>
        /// Called when a knob design file changes: dropdowns are rebuilt only while the inspector
        /// is open, but the dial always redraws.
        /// </summary>
        private void VpotConfigFileChanged(System.IO.WatcherChangeTypes ct, string path, string oldFile = "")
        {
            if (IsVisibleInPropertyInspector)
            {
                PrepareVpotDisplayDropdowns();
            }
            ShowValue();
        }

        /// <summary>
        /// Fader design counterpart of VpotConfigFileChanged, with a log line naming the file.
        /// </summary>
        private void FaderConfigFileChanged(System.IO.WatcherChangeTypes ct, string file, string oldFile = "")
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:FaderConfigFileChanged [{Connection.ContextId} {LogSpec()} Fader file '{file}' changed]");
            if (IsVisibleInPropertyInspector)
            {
                PrepareFaderDisplayDropdowns();
            }
            ShowValue();
        }

        /// <summary>
        /// Redraws fully once the shared MIDI state has been restored, since stored values may have
        /// changed.
        /// </summary>
        private void MidiStateRestored()
        {
            ShowValue(true);
        }

        /// <summary>
        /// Indicates that global settings were changed.
        /// </summary>
        private void GlobalSettingsChanged(bool contructorcall = false)
        {
            // A new instance copies global defaults once (ports, display type, designs, frame,
            // colour, opacity, jagged layout); NewInstance is cleared at the end, so later calls
            // only sync the section setting and global port references.
            var settingsChanged = false;
            var displaySettings = false;
            var valuesChanged = false;
            var textsChanged = false;
            var doMidiConnect = false;
            if (NewInstance)
            {
                if (settings.selectedMidiOutPort != GlobalSettings.globalSettings.selectedMidiOutPort)
                {
                    settingsChanged = true;
                    doMidiConnect = true;
                    settings.selectedMidiOutPort = GlobalSettings.globalSettings.selectedMidiOutPort;
                }

                if (settings.selectedMidiInPort != GlobalSettings.globalSettings.selectedMidiInPort)
                {
                    settingsChanged = true;
                    doMidiConnect = true;
                    settings.selectedMidiInPort = GlobalSettings.globalSettings.selectedMidiInPort;
                }

                for (int n = 1; n < 5; n++)
                {
                    // The display type is taken only when it is one of validDisplayTypes, so an
                    // unknown global value cannot change the display.
                    if (!string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedDialDisplayType) && GSV("Rotate_Selected_Display_Type", n) != GlobalSettings.globalSettings.selectedDialDisplayType && validDisplayTypes.Contains(GlobalSettings.globalSettings.selectedDialDisplayType))
                    {
                        settingsChanged = true;
                        SSV("Rotate_Selected_Display_Type", n, GlobalSettings.globalSettings.selectedDialDisplayType);
                        displaySettings = true;
                        textsChanged = true;
                        valuesChanged = true;
                    }

                    // Tools.DifferentButNotNull decides whether the global design differs and
                    // replaces the item's value.
                    if (Tools.DifferentButNotNull(GSV("Rotate_Knob_Selected_Type", n), GlobalSettings.globalSettings.selectedDialVpotType))
                    {
                        settingsChanged = true;
                        SSV("Rotate_Knob_Selected_Type", n, GlobalSettings.globalSettings.selectedDialVpotType);
                        displaySettings = true;
                        valuesChanged = true;
                    }

                    if (Tools.DifferentButNotNull(GSV("Rotate_Fader_Selected_Type", n), GlobalSettings.globalSettings.selectedDialFaderType))
                    {
                        settingsChanged = true;
                        SSV("Rotate_Fader_Selected_Type", n, GlobalSettings.globalSettings.selectedDialFaderType);
                        textsChanged = true;
                        valuesChanged = true;
                    }

                    if (Tools.DifferentButNotNull(GSV("Rotate_Selected_Frame", n), GlobalSettings.globalSettings.selectedDialFrame))
                    {
                        settingsChanged = true;
                        SSV("Rotate_Selected_Frame", n, GlobalSettings.globalSettings.selectedDialFrame);
                        textsChanged = true;
                        valuesChanged = true;
                    }

                    if (Tools.DifferentButNotNull(GSV("Rotate_Frame_Color", n), GlobalSettings.globalSettings.selectedDialFrameColor))
                    {
                        settingsChanged = true;
                        SSV("Rotate_Frame_Color", n, GlobalSettings.globalSettings.selectedDialFrameColor);
                        valuesChanged = true;
                    }

                    // Global frame values may hold legacy codes, so each item is converted after
                    // copying.
                    FixFrameProperties(n);
                }

                if (settings.NonSelectedItemsOpacity != GlobalSettings.globalSettings.selectedDialOpacity)
                {
                    settingsChanged = true;
                    settings.NonSelectedItemsOpacity = GlobalSettings.globalSettings.selectedDialOpacity;
                }

                if (settings.Display4PotJagged != GlobalSettings.globalSettings.selectedDialJagged)
                {
                    settingsChanged = true;
                    settings.Display4PotJagged = GlobalSettings.globalSettings.selectedDialJagged;
                    // Straight and jagged are kept opposite to each other.
                    settings.Display4PotStraight = !settings.Display4PotJagged;
                }
            }

            // Section behaviour follows global settings for every instance; the section handler is
            // only updated and a change only reported while the inspector is open.
            if (GlobalSettings.globalSettings.keepSingleSectionOpen != settings.KeepSingleSectionOpen)
            {
                settings.KeepSingleSectionOpen = GlobalSettings.globalSettings.keepSingleSectionOpen;
                if (IsVisibleInPropertyInspector)
                {
                    collapsableHandler.KeepSingleSectionOpen(string.Empty, settings.KeepSingleSectionOpen);
                    settingsChanged = true;
                }
            }

            // A port stored as a "GlobalPort_" reference resolves through Tools.GetPort; when that
            // differs from the connected port, or there is no connection, a reconnect is needed.
            if ((settings.selectedMidiOutPort?.StartsWith("GlobalPort_") ?? false) && MidiOut != midiConnection?.MidiOut)
            {
                doMidiConnect = true;
                settingsChanged = true;
            }

            if ((settings.selectedMidiInPort?.StartsWith("GlobalPort_") ?? false) && MidiIn != midiConnection?.MidiIn)
            {
                doMidiConnect = true;
                settingsChanged = true;
            }

            if (settingsChanged && IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:GlobalSettingsChanged [{Connection.ContextId} {LogSpec()} - selectedMidiOutPort({settings.selectedMidiOutPort}) selectedMidiChannel({settings.Rotate_CC_Channel1})]");
                // During the constructor call dropdown rebuilds, connection and redraw are
                // skipped; the constructor connects and queues a redraw right after.
                if (textsChanged && !contructorcall) PrepareVpotDisplayDropdowns();
                if (displaySettings && !contructorcall) PrepareFaderDisplayDropdowns();
                PrepareMidiOutPort();
                PrepareMidiInPort();
                SendToPI();
            }

            if (doMidiConnect && !contructorcall)
            {
                ConnectMidi();
                valuesChanged = true;
            }

            if (valuesChanged && !contructorcall)
            {
                // Calls multi_common directly, without the forced-update, tick and selector
                // arguments that ShowValue passes.
                multi_common.ShowValue(isPressed, isRotating, ButtonPosition);
            }

            NewInstance = false;
        }

        /// <summary>
        /// Removing first makes the call repeatable without adding duplicate handlers.
        /// </summary>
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

        /// <summary>
        /// The event carries a context id, and only a match marks this instance's inspector as
        /// closed.
        /// </summary>
        private void StreamDeckConnection_OnPropertyInspectorDidDisappear(object sender, SDEventReceivedEventArgs<PropertyInspectorDidDisappearEvent> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:OnPIDidDisappear [{Connection?.ContextId} {LogSpec()}]");
                IsVisibleInPropertyInspector = false;
            }
        }

        /// <summary>
        /// Rebuilds all inspector data: dropdowns, translation file labels, the logging checkbox,
        /// section behaviour and visibility flags, optionally sending the result.
        /// </summary>
        private void PrepareThings(bool sendToPI = false)
        {
            PrepareDropDowns();
            PrepareTranslationFileNames();
            PrepareLoggingCheckbox();
            PrepareKeepSingleSectionOpen();
            ShowHideThings();
            if (sendToPI) SendToPI();
        }

        /// <summary>
        /// Takes the global section setting and applies it to the section handler.
        /// </summary>
        private void PrepareKeepSingleSectionOpen()
        {
            settings.KeepSingleSectionOpen = GlobalSettings.globalSettings.keepSingleSectionOpen;
            collapsableHandler.KeepSingleSectionOpen(string.Empty, settings.KeepSingleSectionOpen);
        }

        /// <summary>
        /// Rebuilds both port lists and sends them to the inspector.
        /// </summary>
        private void DawController_PortChangedEvent()
        {
            PrepareMidiOutPort();
            PrepareMidiInPort();
            SendToPI();
        }

        /// <summary>
        /// Handles commands from this instance's property inspector; each payload property is a
        /// command, keyed by name or, for propertyInspectorPresent, by value.
        /// </summary>
        private void streamDeckConnection_OnSendToPlugin(object sender, SDEventReceivedEventArgs<SendToPlugin> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                var items = ((JObject)e.Event.Payload).Children().ToList();
                foreach (var item in items)
                {
                    var property = (JProperty)item;
                    var name = property.Name;
                    var value = property.Value.ToObject<string>();

                    // Section clicks handled by collapsableHandler are saved at once; the name is
                    // still checked against the commands below.
                    if (collapsableHandler?.TryHandle(name, value, settings.KeepSingleSectionOpen) ?? false)
                    {
                        SaveSettings();
                    }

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
                        // Wait() blocks this handler until the upload finishes; SendToPI and
                        // SaveGlobalSettings are handed over as callbacks.
                        FileStorage.UploadLogFileAsync(Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait();
                    }
                    else if (name == "Copy")
                    {
                        if (value == "id")
                        {
                            ClipboardService.SetText(GlobalSettings.globalSettings.LogID);
                        }
                    }
                    else if (name == "eov" || name == "ExplainOnValue")
                    {
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("ExplainOnValue.html");
                    }
                    else if (name == "LogFileInformation")
                    {
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("LogFileInformation.html");
                    }
                    else if (name == "ok")
                    {
                        // Acknowledging the version message stores the version globally and hides
                        // the message.
                        GlobalSettings.SetAcknowledgedVersionNumber(Connection);
                        settings.versionMessage = string.Empty;
                        ShowHideThings();
                        SendToPI();
                    }
                    else if (name == "Eca")
                    {
                        // Opens every section and sends the new state without saving it.
                        collapsableHandler.OpenAllSections();
                        SendToPI();
                    }
                    else if (value == "propertyInspectorPresent")
                    {
                        // Exception can occur before settings are initialized
                        if (!ConstructorRunning && settings != null && GlobalSettings.IsReceived)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Multi:OnSendToPlugin [" + Connection?.ContextId + " propertyInspectorPresent]");
                            IsVisibleInPropertyInspector = true;
                            // Opening the inspector may show news for the current version, then
                            // rebuilds all dropdowns and saves, which also sends the data.
                            SendPopupWindowToPI(GlobalSettings.NewsToDisplay(CurrentVersion, Connection));
                            PrepareThings();
                            SaveSettings();
                        }
                    }
                    else if (name == "ExplainAlgorithms")
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:ExplainAlgorithms [{Connection?.ContextId} {value}]");
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("ExplainAlgorithms.html");
                    }
                }
            }
        }

        /// <summary>
        /// Counts the in-port list, or the out-port list if the first is null, then replaces both
        /// with empty lists; returns true when the counted list had entries.
        /// </summary>
        private bool ClearDropdowns()
        {
            var count = settings.MidiInPort?.Count ?? settings.MidiOutPort?.Count ?? 0;

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:ClearDropdowns [{Connection?.ContextId} {LogSpec()} count = {count}]");

            settings.MidiInPort = new List<DisplayMidiItem>();
            settings.MidiOutPort = new List<DisplayMidiItem>();
            return count > 0;
        }

        /// <summary>
        /// Rebuilds every dropdown list: ports, fader and knob designs, and text modes.
        /// </summary>
        private void PrepareDropDowns()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:PrepareDropDowns [{Connection?.ContextId} {LogSpec()}]");

            PrepareMidiOutPort();
            PrepareMidiInPort();
            PrepareFaderDisplayDropdowns();
            PrepareVpotDisplayDropdowns();
            PrepareTextDropdowns();
        }

        private void PrepareVpotDisplayDropdowns()
        {
            PrepareVpotDisplayDropdown1();
            PrepareVpotDisplayDropdown2();
            PrepareVpotDisplayDropdown3();
            PrepareVpotDisplayDropdown4();
        }

        /// <summary>
        /// Loads the available knob designs for item 1; a stored selection missing from the list is
        /// appended with a "(Not found)" label so the inspector still shows it.
        /// </summary>
        private void PrepareVpotDisplayDropdown1()
        {
            settings.Rotate_Knob_Type1 = VPotFileController.GetVpotItems();

            if (!string.IsNullOrWhiteSpace(settings.Rotate_Knob_Selected_Type1))
            {
                var selected = settings.Rotate_Knob_Type1.Where(m => m.InternalName == settings.Rotate_Knob_Selected_Type1).FirstOrDefault();
                if (selected == null)
                {
                    settings.Rotate_Knob_Type1.Add(new DisplayMidiItem(settings.Rotate_Knob_Selected_Type1, $"{ settings.Rotate_Knob_Selected_Type1} (Not found)", ""));
                }
            }
        }

        /// <summary>
        /// Item 2 version of PrepareVpotDisplayDropdown1.
        /// </summary>
        private void PrepareVpotDisplayDropdown2()
        {
            settings.Rotate_Knob_Type2 = VPotFileController.GetVpotItems();

            if (!string.IsNullOrWhiteSpace(settings.Rotate_Knob_Selected_Type2))
            {
                var selected = settings.Rotate_Knob_Type2.Where(m => m.InternalName == settings.Rotate_Knob_Selected_Type2).FirstOrDefault();
                if (selected == null)
                {
                    settings.Rotate_Knob_Type2.Add(new DisplayMidiItem(settings.Rotate_Knob_Selected_Type2, $"{settings.Rotate_Knob_Selected_Type2} (Not found)", ""));
                }
            }
        }
        /// <summary>
        /// Item 3 version of PrepareVpotDisplayDropdown1.
        /// </summary>
        private void PrepareVpotDisplayDropdown3()
        {
            settings.Rotate_Knob_Type3 = VPotFileController.GetVpotItems();

            if (!string.IsNullOrWhiteSpace(settings.Rotate_Knob_Selected_Type3))
            {
                var selected = settings.Rotate_Knob_Type3.Where(m => m.InternalName == settings.Rotate_Knob_Selected_Type3).FirstOrDefault();
                if (selected == null)
                {
                    settings.Rotate_Knob_Type3.Add(new DisplayMidiItem(settings.Rotate_Knob_Selected_Type3, $"{settings.Rotate_Knob_Selected_Type3} (Not found)", ""));
                }
            }
        }

        /// <summary>
        /// Item 4 version of PrepareVpotDisplayDropdown1.
        /// </summary>
        private void PrepareVpotDisplayDropdown4()
        {
            settings.Rotate_Knob_Type4 = VPotFileController.GetVpotItems();

            if (!string.IsNullOrWhiteSpace(settings.Rotate_Knob_Selected_Type4))
            {
                var selected = settings.Rotate_Knob_Type4.Where(m => m.InternalName == settings.Rotate_Knob_Selected_Type4).FirstOrDefault();
                if (selected == null)
                {
                    settings.Rotate_Knob_Type4.Add(new DisplayMidiItem(settings.Rotate_Knob_Selected_Type4, $"{settings.Rotate_Knob_Selected_Type4} (Not found)", ""));
                }
            }
        }


        /// <summary>
        /// Fills the fader design lists of all four items.
        /// </summary>
        private void PrepareFaderDisplayDropdowns()
        {
            PrepareFaderDisplayDropdown1();
            PrepareFaderDisplayDropdown2();
            PrepareFaderDisplayDropdown3();
            PrepareFaderDisplayDropdown4();
        }

        /// <summary>
        /// Fills the text mode lists of all four items, for both Rotate and RotateWP.
        /// </summary>
        private void PrepareTextDropdowns()
        {
            PrepareTextDropdowns1();
            PrepareTextDropdowns2();
            PrepareTextDropdowns3();
            PrepareTextDropdowns4();
        }


        /// <summary>
        /// Mirrors the logger state into the checkbox and wraps the global log id in a highlight
        /// span for display.
        /// </summary>
        private void PrepareLoggingCheckbox()
        {
            settings.enableLogging = StreamDeckLogger.MyLogger.ShouldILog;
            settings.LogID = settings.LogID = "<span class='ts-highlight4'>" + GlobalSettings.globalSettings.LogID + "</span>";
        }


        /// <summary>
        /// Builds the HTML label for each item's translation file: a prompt when no path is set,
        /// the file name with a tick when the file loaded, a warning with the file's tooltip when
        /// it is found but not OK, and a not-found warning otherwise. RotateWP labels are built
        /// only when IsUniqueWP says its MIDI target differs.
        /// </summary>
        private void PrepareTranslationFileNames()
        {
            for (var n = 1; n < 5; n++)
            {
                if (TranslationFileEnabledCommands.Contains(GSV("Rotate_Selected_Command_Type", n)) && GSV("Rotate_Selected_Text", n) == "TF")
                {
                    var path = GSV("Rotate_TranslationFileFullPath", n);
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        SSV("Rotate_TranslationFileFilename", n, "<span class='ts-selectfile'>Click to select a file...</span>");
                    }
                    else
                    {
                        // The null-conditional checks make a missing file entry count as not
                        // found.
                        if (multi_common.TranslationFiles[n]?.File.IsFound ?? false)
                        {
                            if (multi_common.TranslationFiles[n]?.Steps.FileOK ?? false)
                            {
                                SSV("Rotate_TranslationFileFilename", n, @$"<div class='tooltip-container'><img class='tsok'><b>{System.IO.Path.GetFileName(path)}</b><div class='tooltip-content'>{path}</div></div>");
                            }
                            else
                            {
                                SSV("Rotate_TranslationFileFilename", n, @$"<div class='tooltip-container-fast'><img class='tswarning'><b>{System.IO.Path.GetFileName(path)}</b><div class='tooltip-content'>{multi_common.TranslationFiles[n]?.Steps.Tooltip}</div></div>");
                            }
                        }
                        else
                        {
                            StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"Dial:TransactionFile [{Connection.ContextId} Translation file '{GSV("Rotate_TranslationFileFilename", n)}' could not be found]");
                            SSV("Rotate_TranslationFileFilename", n, @$"<div class='tooltip-container-fast'><img class='tswarning'><b>{System.IO.Path.GetFileName(path)}</b><div class='tooltip-content'>File not found.<br/>{path}</div></div>");
                        }
                    }
                }

                if (IsUniqueWP(n) && TranslationFileEnabledCommands.Contains(GSV("RotateWP_Selected_Command_Type", n)) && GSV("RotateWP_Selected_Text", n) == "TF")
                {
                    var path = GSV("RotateWP_TranslationFileFullPath", n);
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        SSV("RotateWP_TranslationFileFilename", n, "<span class='ts-selectfile'>Click to select a file...</span>");
                    }
                    else
                    {
                        if (multi_common.TranslationFilesWP[n]?.File.IsFound ?? false)
                        {
                            if (multi_common.TranslationFilesWP[n]?.Steps.FileOK ?? false)
                            {
                                SSV("RotateWP_TranslationFileFilename", n, @$"<div class='tooltip-container'><img class='tsok'><b>{System.IO.Path.GetFileName(path)}</b><div class='tooltip-content'>{path}</div></div>");
                            }
                            else
                            {
                                SSV("RotateWP_TranslationFileFilename", n, @$"<div class='tooltip-container-fast'><img class='tswarning'><b>{System.IO.Path.GetFileName(path)}</b><div class='tooltip-content'>{multi_common.TranslationFilesWP[n]?.Steps.Tooltip}</div></div>");
                            }
                        }
                        else
                        {
                            StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"Dial:TransactionFile [{Connection.ContextId} Translation file '{GSV("Rotate_TranslationFileFilename", n)}' could not be found]");
                            SSV("RotateWP_TranslationFileFilename", n, @$"<div class='tooltip-container-fast'><img class='tswarning'><b>{System.IO.Path.GetFileName(path)}</b><div class='tooltip-content'>File not found.<br/>{path}</div></div>");
                        }
                    }
                }

            }
        }


        /// <summary>
        /// Tells whether turning while pressed targets other MIDI than turning: None and Same never
        /// do, CCW always does, and other types do when the type, number or channel differs. For
        /// example RotateWP CC 7 on channel 1 next to Rotate CC 7 on channel 1 gives false.
        /// </summary>
        private bool IsUniqueWP(int idx)
        {
            switch (GSV("RotateWP_Selected_Command_Type", idx))
            {
                case "None":
                    return false;
                case "Same":
                    return false;
                case "CCW":
                    return true;
                default:
                    if (GSV("RotateWP_Selected_Command_Type", idx) != GSV("Rotate_Selected_Command_Type", idx)) return true;
                    break;
            }

            if (GSV("RotateWP_CC_Number", idx) != GSV("Rotate_CC_Number", idx)) return true;
            else if (GSV("RotateWP_CC_Channel", idx) != GSV("Rotate_CC_Channel", idx)) return true;
            else return false;
        }

        /// <summary>
        /// Loads dial fader designs for item 1. A stored design missing from the list is appended,
        /// labelled as a button design when GetFaderItem finds it with Usage_DialHorizontal false,
        /// otherwise labelled not found.
        /// </summary>
        private void PrepareFaderDisplayDropdown1()
        {
            settings.Rotate_Fader_Type1 = FaderFileController.GetFaderItems(FaderFileController.eUsage.dialvertical);

            if (!string.IsNullOrWhiteSpace(settings.Rotate_Fader_Selected_Type1))
            {
                var selected = settings.Rotate_Fader_Type1.Where(m => m.InternalName == settings.Rotate_Fader_Selected_Type1).FirstOrDefault();
                if (selected == null)
                {
                    var fader = FaderFileController.GetFaderItem(settings.Rotate_Fader_Selected_Type1);
                    if (fader != null)
                    {
                        if (!fader.Item.Usage_DialHorizontal)
                        {
                            settings.Rotate_Fader_Type1.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type1, $"{fader.Name} (This is a button design and cannot be used with dials)", ""));
                            return;
                        }
                    }
                    settings.Rotate_Fader_Type1.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type1, $"{settings.Rotate_Fader_Selected_Type1} (Not found)", ""));
                }
            }
        }

        /// <summary>
        /// Item 2 version of PrepareFaderDisplayDropdown1.
        /// </summary>
        private void PrepareFaderDisplayDropdown2()
        {
            settings.Rotate_Fader_Type2 = FaderFileController.GetFaderItems(FaderFileController.eUsage.dialvertical);

            if (!string.IsNullOrWhiteSpace(settings.Rotate_Fader_Selected_Type2))
            {
                var selected = settings.Rotate_Fader_Type2.Where(m => m.InternalName == settings.Rotate_Fader_Selected_Type2).FirstOrDefault();
                if (selected == null)
                {
                    var fader = FaderFileController.GetFaderItem(settings.Rotate_Fader_Selected_Type2);
                    if (fader != null)
                    {
                        if (!fader.Item.Usage_DialHorizontal)
                        {
                            settings.Rotate_Fader_Type2.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type2, $"{fader.Name} (This is a button design and cannot be used with dials)", ""));
                            return;
                        }
                    }
                    settings.Rotate_Fader_Type2.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type2, $"{settings.Rotate_Fader_Selected_Type2} (Not found)", ""));
                }
            }
        }

        /// <summary>
        /// Item 3 version of PrepareFaderDisplayDropdown1.
        /// </summary>
        private void PrepareFaderDisplayDropdown3()
        {
            settings.Rotate_Fader_Type3 = FaderFileController.GetFaderItems(FaderFileController.eUsage.dialvertical);

            if (!string.IsNullOrWhiteSpace(settings.Rotate_Fader_Selected_Type3))
            {
                var selected = settings.Rotate_Fader_Type3.Where(m => m.InternalName == settings.Rotate_Fader_Selected_Type3).FirstOrDefault();
                if (selected == null)
                {
                    var fader = FaderFileController.GetFaderItem(settings.Rotate_Fader_Selected_Type3);
                    if (fader != null)
                    {
                        if (!fader.Item.Usage_DialHorizontal)
                        {
                            settings.Rotate_Fader_Type3.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type3, $"{fader.Name} (This is a button design and cannot be used with dials)", ""));
                            return;
                        }
                    }

                    settings.Rotate_Fader_Type3.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type3, $"{settings.Rotate_Fader_Selected_Type3} (Not found)", ""));
                }
            }
        }

        /// <summary>
        /// Item 4 version of PrepareFaderDisplayDropdown1.
        /// </summary>
        private void PrepareFaderDisplayDropdown4()
        {
            settings.Rotate_Fader_Type4 = FaderFileController.GetFaderItems(FaderFileController.eUsage.dialvertical);

            if (!string.IsNullOrWhiteSpace(settings.Rotate_Fader_Selected_Type4))
            {
                var selected = settings.Rotate_Fader_Type4.Where(m => m.InternalName == settings.Rotate_Fader_Selected_Type4).FirstOrDefault();
                if (selected == null)
                {
                    var fader = FaderFileController.GetFaderItem(settings.Rotate_Fader_Selected_Type4);
                    if (fader != null)
                    {
                        if (!fader.Item.Usage_DialHorizontal)
                        {
                            settings.Rotate_Fader_Type4.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type4, $"{fader.Name} (This is a button design and cannot be used with dials)", ""));
                            return;
                        }
                    }

                    settings.Rotate_Fader_Type4.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type4, $"{settings.Rotate_Fader_Selected_Type4} (Not found)", ""));
                }
            }
        }


        /// <summary>
        /// Builds the text mode list for item 1 from seven fixed modes plus curves from
        /// dbCurveController, asking for high-range curves when the maximum exceeds 127. A key
        /// returned in firstKey replaces the selection, and a selection still missing is appended
        /// as not found. The RotateWP list is built the same way from its own maximum.
        /// </summary>
        private void PrepareTextDropdowns1()
        {
            var fixedTypes = new List<DisplayMidiItem>()
            {
                new DisplayMidiItem("None", "None", ""),
                new DisplayMidiItem("Number", "Number", ""),
                new DisplayMidiItem("Percent", "Percent", ""),
                new DisplayMidiItem("PercentMP", "Percent from midpoint", ""),
                new DisplayMidiItem("P50", "Panning L50-R50", ""),
                new DisplayMidiItem("P100", "Panning L100-R100", ""),
                new DisplayMidiItem("TF", "Translation file", ""),
            };

            // ToList copies the fixed list so Rotate and RotateWP get separate lists.
            settings.Rotate_Text1 = fixedTypes.ToList();
            settings.Rotate_Text1.AddRange(dbCurveController.GetAllCurves(IsHighRange(settings.Rotate_CC_Max1), settings.Rotate_Selected_Text1, out var firstKey));
            if (!string.IsNullOrWhiteSpace(firstKey)) settings.Rotate_Selected_Text1 = firstKey;

            var selected = settings.Rotate_Text1.Where(m => m.InternalName == settings.Rotate_Selected_Text1).FirstOrDefault();
            if (selected == null)
            {
                settings.Rotate_Text1.Add(new DisplayMidiItem(settings.Rotate_Selected_Text1, $"{settings.Rotate_Selected_Text1} (Not found)", ""));
            }
            else
            {
                settings.Rotate_Selected_Text1 = selected.InternalName;
            }

            settings.RotateWP_Text1 = fixedTypes.ToList();
            settings.RotateWP_Text1.AddRange(dbCurveController.GetAllCurves(IsHighRange(settings.RotateWP_CC_Max1), settings.RotateWP_Selected_Text1, out var firstKeyWP));
            if (!string.IsNullOrWhiteSpace(firstKeyWP)) settings.RotateWP_Selected_Text1 = firstKeyWP;

            selected = settings.RotateWP_Text1.Where(m => m.InternalName == settings.RotateWP_Selected_Text1).FirstOrDefault();
            if (selected == null)
            {
                settings.RotateWP_Text1.Add(new DisplayMidiItem(settings.RotateWP_Selected_Text1, $"{settings.RotateWP_Selected_Text1} (Not found)", ""));
            }
            else
            {
                settings.RotateWP_Selected_Text1 = selected.InternalName;
            }
        }

        /// <summary>
        /// "16383" gives true, "127" or a non-number gives false.
        /// </summary>
        private bool IsHighRange(string value)
        {
            if (int.TryParse(value, out var v) && v > 127) return true; else return false;
        }

        /// <summary>
        /// Item 2 version of PrepareTextDropdowns1.
        /// </summary>
        private void PrepareTextDropdowns2()
        {
            var fixedTypes = new List<DisplayMidiItem>()
            {
                new DisplayMidiItem("None", "None", ""),
                new DisplayMidiItem("Number", "Number", ""),
                new DisplayMidiItem("Percent", "Percent", ""),
                new DisplayMidiItem("PercentMP", "Percent from midpoint", ""),
                new DisplayMidiItem("P50", "Panning L50-R50", ""),
                new DisplayMidiItem("P100", "Panning L100-R100", ""),
                new DisplayMidiItem("TF", "Translation file", ""),
            };

            settings.Rotate_Text2 = fixedTypes.ToList();
            settings.Rotate_Text2.AddRange(dbCurveController.GetAllCurves(IsHighRange(settings.Rotate_CC_Max2), settings.Rotate_Selected_Text2, out var firstKey));
            if (!string.IsNullOrWhiteSpace(firstKey)) settings.Rotate_Selected_Text2 = firstKey;

            var selected = settings.Rotate_Text2.Where(m => m.InternalName == settings.Rotate_Selected_Text2).FirstOrDefault();
            if (selected == null)
            {
                settings.Rotate_Text2.Add(new DisplayMidiItem(settings.Rotate_Selected_Text2, $"{settings.Rotate_Selected_Text2} (Not found)", ""));
            }
            else
            {
                settings.Rotate_Selected_Text2 = selected.InternalName;
            }

            settings.RotateWP_Text2 = fixedTypes.ToList();
            settings.RotateWP_Text2.AddRange(dbCurveController.GetAllCurves(IsHighRange(settings.RotateWP_CC_Max2), settings.RotateWP_Selected_Text2, out var firstKeyWP));
            if (!string.IsNullOrWhiteSpace(firstKeyWP)) settings.RotateWP_Selected_Text2 = firstKeyWP;

            selected = settings.RotateWP_Text2.Where(m => m.InternalName == settings.RotateWP_Selected_Text2).FirstOrDefault();
            if (selected == null)
            {
                settings.RotateWP_Text2.Add(new DisplayMidiItem(settings.RotateWP_Selected_Text2, $"{settings.RotateWP_Selected_Text2} (Not found)", ""));
            }
            else
            {
                settings.RotateWP_Selected_Text2 = selected.InternalName;
            }
        }

        /// <summary>
        /// Item 3 version of PrepareTextDropdowns1.
        /// </summary>
        private void PrepareTextDropdowns3()
        {
            var fixedTypes = new List<DisplayMidiItem>()
            {
                new DisplayMidiItem("None", "None", ""),
                new DisplayMidiItem("Number", "Number", ""),
                new DisplayMidiItem("Percent", "Percent", ""),
                new DisplayMidiItem("PercentMP", "Percent from midpoint", ""),
                new DisplayMidiItem("P50", "Panning L50-R50", ""),
                new DisplayMidiItem("P100", "Panning L100-R100", ""),
                new DisplayMidiItem("TF", "Translation file", ""),
            };
            settings.Rotate_Text3 = fixedTypes.ToList();
            settings.Rotate_Text3.AddRange(dbCurveController.GetAllCurves(IsHighRange(settings.Rotate_CC_Max3), settings.Rotate_Selected_Text3, out var firstKey));
            if (!string.IsNullOrWhiteSpace(firstKey)) settings.Rotate_Selected_Text3 = firstKey;

            var selected = settings.Rotate_Text3.Where(m => m.InternalName == settings.Rotate_Selected_Text3).FirstOrDefault();
            if (selected == null)
            {
                settings.Rotate_Text3.Add(new DisplayMidiItem(settings.Rotate_Selected_Text3, $"{settings.Rotate_Selected_Text3} (Not found)", ""));
            }
            else
            {
                settings.Rotate_Selected_Text3 = selected.InternalName;
            }

            settings.RotateWP_Text3 = fixedTypes.ToList();
            settings.RotateWP_Text3.AddRange(dbCurveController.GetAllCurves(IsHighRange(settings.RotateWP_CC_Max3), settings.RotateWP_Selected_Text3, out var firstKeyWP));
            if (!string.IsNullOrWhiteSpace(firstKeyWP)) settings.RotateWP_Selected_Text3 = firstKeyWP;

            selected = settings.RotateWP_Text3.Where(m => m.InternalName == settings.RotateWP_Selected_Text3).FirstOrDefault();
            if (selected == null)
            {
                settings.RotateWP_Text3.Add(new DisplayMidiItem(settings.RotateWP_Selected_Text3, $"{settings.RotateWP_Selected_Text3} (Not found)", ""));
            }
            else
            {
                settings.RotateWP_Selected_Text3 = selected.InternalName;
            }
        }

        /// <summary>
        /// Item 4 version of PrepareTextDropdowns1.
        /// </summary>
        private void PrepareTextDropdowns4()
        {
            var fixedTypes = new List<DisplayMidiItem>()
            {
                new DisplayMidiItem("None", "None", ""),
                new DisplayMidiItem("Number", "Number", ""),
                new DisplayMidiItem("Percent", "Percent", ""),
                new DisplayMidiItem("PercentMP", "Percent from midpoint", ""),
                new DisplayMidiItem("P50", "Panning L50-R50", ""),
                new DisplayMidiItem("P100", "Panning L100-R100", ""),
                new DisplayMidiItem("TF", "Translation file", ""),
            };
            settings.Rotate_Text4 = fixedTypes.ToList();
            settings.Rotate_Text4.AddRange(dbCurveController.GetAllCurves(IsHighRange(settings.Rotate_CC_Max4), settings.Rotate_Selected_Text4, out var firstKey));
            if (!string.IsNullOrWhiteSpace(firstKey)) settings.Rotate_Selected_Text4 = firstKey;

            var selected = settings.Rotate_Text4.Where(m => m.InternalName == settings.Rotate_Selected_Text4).FirstOrDefault();
            if (selected == null)
            {
                settings.Rotate_Text4.Add(new DisplayMidiItem(settings.Rotate_Selected_Text4, $"{settings.Rotate_Selected_Text4} (Not found)", ""));
            }
            else
            {
                settings.Rotate_Selected_Text4 = selected.InternalName;
            }

            settings.RotateWP_Text4 = fixedTypes.ToList();
            settings.RotateWP_Text4.AddRange(dbCurveController.GetAllCurves(IsHighRange(settings.RotateWP_CC_Max4), settings.RotateWP_Selected_Text4, out var firstKeyWP));
            if (!string.IsNullOrWhiteSpace(firstKeyWP)) settings.RotateWP_Selected_Text4 = firstKeyWP;

            selected = settings.RotateWP_Text4.Where(m => m.InternalName == settings.RotateWP_Selected_Text4).FirstOrDefault();
            if (selected == null)
            {
                settings.RotateWP_Text4.Add(new DisplayMidiItem(settings.RotateWP_Selected_Text4, $"{settings.RotateWP_Selected_Text4} (Not found)", ""));
            }
            else
            {
                settings.RotateWP_Selected_Text4 = selected.InternalName;
            }
        }

        /// <summary>
        /// Tools.GetOutPortList fills the port list and returns the selection to keep, which
        /// replaces the stored one.
        /// </summary>
        private void PrepareMidiOutPort()
        {
            settings.selectedMidiOutPort = Tools.GetOutPortList(out var midiports, settings.selectedMidiOutPort, true);
            settings.MidiOutPort = midiports;
        }
        /// <summary>
        /// Input port counterpart of PrepareMidiOutPort.
        /// </summary>
        private void PrepareMidiInPort()
        {
            settings.selectedMidiInPort = Tools.GetInPortList(out var midiports, settings.selectedMidiInPort, true);
            settings.MidiInPort = midiports;
        }

        /// <summary>
        /// Holders for dropdown lists moved out of settings by SaveDynamicData and put back by
        /// RestoreDynamicData.
        /// </summary>
        List<DisplayMidiItem> SavedMidiInPort = null;
        List<DisplayMidiItem> SavedMidiOutPort = null;
        List<DisplayMidiItem> SavedRotateText1 = null;
        List<DisplayMidiItem> SavedRotateText2 = null;
        List<DisplayMidiItem> SavedRotateText3 = null;
        List<DisplayMidiItem> SavedRotateText4 = null;
        List<DisplayMidiItem> SavedRotateFader1 = null;
        List<DisplayMidiItem> SavedRotateFader2 = null;
        List<DisplayMidiItem> SavedRotateFader3 = null;
        List<DisplayMidiItem> SavedRotateFader4 = null;
        List<DisplayMidiItem> SavedRotateVpot1 = null;
        List<DisplayMidiItem> SavedRotateVpot2 = null;
        List<DisplayMidiItem> SavedRotateVpot3 = null;
        List<DisplayMidiItem> SavedRotateVpot4 = null;
        List<DisplayMidiItem> SavedRotateWPText1 = null;
        List<DisplayMidiItem> SavedRotateWPText2 = null;
        List<DisplayMidiItem> SavedRotateWPText3 = null;
        List<DisplayMidiItem> SavedRotateWPText4 = null;

        /// <summary>
        /// Five entries so items 1 to 4 index directly; entry 0 is not used.
        /// </summary>
        List<string> SavedTranslationFiles = new List<string>() { "", "", "", "", "" };
        List<string> SavedTranslationFilesWP = new List<string>() { "", "", "", "", "" };

        /// <summary>
        /// Puts saved lists and translation labels back into settings; null holders and blank
        /// labels leave the current values.
        /// </summary>
        private void RestoreDynamicData()
        {
            // Restore dynamic settings

            if (SavedMidiInPort != null) settings.MidiInPort = SavedMidiInPort;
            if (SavedMidiOutPort != null) settings.MidiOutPort = SavedMidiOutPort;
            if (SavedRotateText1 != null) settings.Rotate_Text1 = SavedRotateText1;
            if (SavedRotateText2 != null) settings.Rotate_Text2 = SavedRotateText2;
            if (SavedRotateText3 != null) settings.Rotate_Text3 = SavedRotateText3;
            if (SavedRotateText4 != null) settings.Rotate_Text4 = SavedRotateText4;

            if (SavedRotateFader1 != null) settings.Rotate_Fader_Type1 = SavedRotateFader1;
            if (SavedRotateFader2 != null) settings.Rotate_Fader_Type2 = SavedRotateFader2;
            if (SavedRotateFader3 != null) settings.Rotate_Fader_Type3 = SavedRotateFader3;
            if (SavedRotateFader4 != null) settings.Rotate_Fader_Type4 = SavedRotateFader4;

            if (SavedRotateVpot1 != null) settings.Rotate_Knob_Type1 = SavedRotateVpot1;
            if (SavedRotateVpot2 != null) settings.Rotate_Knob_Type2 = SavedRotateVpot2;
            if (SavedRotateVpot3 != null) settings.Rotate_Knob_Type3 = SavedRotateVpot3;
            if (SavedRotateVpot4 != null) settings.Rotate_Knob_Type4 = SavedRotateVpot4;

            if (SavedRotateWPText1 != null) settings.RotateWP_Text1 = SavedRotateWPText1;
            if (SavedRotateWPText2 != null) settings.RotateWP_Text2 = SavedRotateWPText2;
            if (SavedRotateWPText3 != null) settings.RotateWP_Text3 = SavedRotateWPText3;
            if (SavedRotateWPText4 != null) settings.RotateWP_Text4 = SavedRotateWPText4;

            for (var n = 1; n < 5; n++)
            {
                if (!string.IsNullOrWhiteSpace(SavedTranslationFiles[n])) SSV("Rotate_TranslationFileFilename", n, SavedTranslationFiles[n]);

                if (!string.IsNullOrWhiteSpace(SavedTranslationFilesWP[n])) SSV("RotateWP_TranslationFileFilename", n, SavedTranslationFilesWP[n]);
            }
        }

        /// <summary>
        /// Moves all dropdown lists and translation labels out of settings into the holder fields
        /// and leaves empty lists behind; RestoreDynamicData reverses it.
        /// </summary>
        private void SaveDynamicData()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:SaveDynamicData [{Connection?.ContextId} {LogSpec()}]");

            // Save dynamic lists
            SavedMidiInPort = settings.MidiInPort;
            SavedMidiOutPort = settings.MidiOutPort;

            for (var n = 1; n < 5; n++)
            {
                SavedTranslationFiles[n] = GSV("Rotate_TranslationFileFilename", n);
                SavedTranslationFilesWP[n] = GSV("RotateWP_TranslationFileFilename", n);
            }

            SavedRotateText1 = settings.Rotate_Text1;
            SavedRotateText2 = settings.Rotate_Text2;
            SavedRotateText3 = settings.Rotate_Text3;
            SavedRotateText4 = settings.Rotate_Text4;

            SavedRotateFader1 = settings.Rotate_Fader_Type1;
            SavedRotateFader2 = settings.Rotate_Fader_Type2;
            SavedRotateFader3 = settings.Rotate_Fader_Type3;
            SavedRotateFader4 = settings.Rotate_Fader_Type4;

            SavedRotateVpot1 = settings.Rotate_Knob_Type1;
            SavedRotateVpot2 = settings.Rotate_Knob_Type2;
            SavedRotateVpot3 = settings.Rotate_Knob_Type3;
            SavedRotateVpot4 = settings.Rotate_Knob_Type4;

            SavedRotateWPText1 = settings.RotateWP_Text1;
            SavedRotateWPText2 = settings.RotateWP_Text2;
            SavedRotateWPText3 = settings.RotateWP_Text3;
            SavedRotateWPText4 = settings.RotateWP_Text4;

            settings.MidiInPort = new List<DisplayMidiItem>();
            settings.MidiOutPort = new List<DisplayMidiItem>();
            settings.Rotate_Text1 = new List<DisplayMidiItem>();
            settings.Rotate_Text2 = new List<DisplayMidiItem>();
            settings.Rotate_Text3 = new List<DisplayMidiItem>();
            settings.Rotate_Text4 = new List<DisplayMidiItem>();

            settings.Rotate_Fader_Type1 = new List<DisplayMidiItem>();
            settings.Rotate_Fader_Type2 = new List<DisplayMidiItem>();
            settings.Rotate_Fader_Type3 = new List<DisplayMidiItem>();
            settings.Rotate_Fader_Type4 = new List<DisplayMidiItem>();

            settings.Rotate_Knob_Type1 = new List<DisplayMidiItem>();
            settings.Rotate_Knob_Type2 = new List<DisplayMidiItem>();
            settings.Rotate_Knob_Type3 = new List<DisplayMidiItem>();
            settings.Rotate_Knob_Type4 = new List<DisplayMidiItem>();

            settings.RotateWP_Text1 = new List<DisplayMidiItem>();
            settings.RotateWP_Text2 = new List<DisplayMidiItem>();
            settings.RotateWP_Text3 = new List<DisplayMidiItem>();
            settings.RotateWP_Text4 = new List<DisplayMidiItem>();
        }


        /// <summary>
        /// Display types a new instance may copy from global settings.
        /// </summary>
        List<string> validDisplayTypes = new List<string>
            {
                "knob",
                "fader"
            };

        /// <summary>
        /// Command types for which a translation file label is built.
        /// </summary>
        List<string> TranslationFileEnabledCommands = new List<string>
            {
                "CC",
                "CCW",
                "NRPN"
            };


        /// <summary>
        /// Recomputes the flags the property inspector uses to show or hide fields for each item
        /// and section, from command types, display types and the selection mode. Order matters
        /// inside the loop: each ShowSection flag reads the ShowOverridden flag written just before
        /// it.
        /// </summary>
        private void ShowHideThings()
        {
            settings.ShowNewVersionMessage = GlobalSettings.CheckIfUpdatedVersionIsAvailable(CurrentVersion, out var message);
            settings.versionMessage = settings.ShowNewVersionMessage ? message : string.Empty;
            settings.ShowExpandButton = !settings.KeepSingleSectionOpen;

            for (int n = 1; n < 5; n++)
            {
                SBV("Rotate_ShowProps", n, GSV("Rotate_Selected_Command_Type", n) != "None");
                SBV("Rotate_Knob_Show", n, (GSV("Rotate_Selected_Display_Type", n) == "knob"));
                SBV("Rotate_Fader_Show", n, (GSV("Rotate_Selected_Display_Type", n) == "fader"));

                SBV("Rotate_ShowCWCCW", n, GSV("Rotate_Selected_Command_Type", n) == "CCW");
                SBV("Rotate_ShowControlChannel", n, GSV("Rotate_Selected_Command_Type", n) == "CC" || GSV("Rotate_Selected_Command_Type", n) == "NRPN");
                SBV("Rotate_ShowTranslationFile", n, GSV("Rotate_Selected_Text", n) == "TF");
                SBV("Rotate_showNRPNParameterInfo", n, GSV("Rotate_Selected_Command_Type", n) == "NRPN");

                // Turning while pressed shows its own fields unless it is None or Same; Same shows
                // only the step fields.
                SBV("RotateWP_ShowProps", n, !(new[] { "None", "Same" }.Contains(GSV("RotateWP_Selected_Command_Type", n))));
                SBV("RotateWP_ShowStepsSolo", n, GSV("RotateWP_Selected_Command_Type", n) == "Same");
                SBV("RotateWP_ShowCWCCW", n, GSV("RotateWP_Selected_Command_Type", n) == "CCW");
                SBV("RotateWP_ShowCtrlMMS", n, GSV("RotateWP_Selected_Command_Type", n) == "CC" || GSV("RotateWP_Selected_Command_Type", n) == "NRPN");
                SBV("RotateWP_ShowTranslationFile", n, GSV("RotateWP_Selected_Text", n) == "TF");
                SBV("RotateWP_showNRPNParameterInfo", n, GSV("RotateWP_Selected_Command_Type", n) == "NRPN");
                // With Rotate selection and a hold time of 0 the selector opens on every press, so
                // the turning-while-pressed section is marked overridden.
                SBV("RotateWP_ShowOverridden", n, (settings.selectedItemSelection == "Rotate" && ItemSelectionTime == 0));
                SBV("RotateWP_ShowSection", n, !GBV("RotateWP_ShowOverridden", n));

                SBV("Press_ShowProps", n, GSV("Press_Selected_Command_Type", n) != "None");
                SBV("Press_ShowCtrlNoteOptions", n, (GSV("Press_Selected_Command_Type", n) == "Note" || GSV("Press_Selected_Command_Type", n) == "CC") || GSV("Press_Selected_Command_Type", n) == "NRPN");
                SBV("Press_showNRPNParameterInfo", n, GSV("Press_Selected_Command_Type", n) == "NRPN");

                SBV("Press_ShowStateIconButtons", n, GBV("Press_ShowStateIcon", n));

                // Press selection mode uses the press for cycling items, so the press section is
                // marked overridden.
                SBV("Press_ShowOverridden", n, settings.selectedItemSelection == "Press");
                SBV("Press_ShowSection", n, !GBV("Press_ShowOverridden", n));

                SBV("Tap_ShowProps", n, GSV("Tap_Selected_Command_Type", n) != "None");
                SBV("Tap_ShowCtrlNoteOptions", n, (GSV("Tap_Selected_Command_Type", n) == "Note" || GSV("Tap_Selected_Command_Type", n) == "CC") || GSV("Tap_Selected_Command_Type", n) == "NRPN");
                SBV("Tap_showNRPNParameterInfo", n, GSV("Tap_Selected_Command_Type", n) == "NRPN");

                SBV("Tap_ShowStateIconButtons", n, GBV("Tap_ShowStateIcon", n));

                // These two flags get the same values on every pass of the loop.
                settings.showItemSelectionTime = settings.selectedItemSelection == "Rotate";
                settings.showItemSelectionPressComment = settings.selectedItemSelection == "Press";
            }
        }

        /// <summary>
        /// Get setting value
        /// </summary>
        /// <param name="prop"></param>
        /// <param name="idx"></param>
        /// <returns></returns>
        string GSV(string prop, int idx)
        {
            // Reads the string property named prop plus idx: ("Rotate_CC_Number", 2) reads
            // Rotate_CC_Number2. An unknown name makes GetProperty return null and the call throw,
            // which is logged and gives an empty string; a property of another type gives null
            // through the as cast.
            try
            {
                Type stype = typeof(PluginSettings_Multi);
                PropertyInfo pinfo = stype.GetProperty($"{prop}{idx}");
                string value = pinfo.GetValue(settings) as string;
                return value;
            }
            catch (Exception)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Multi:GSV [{connection.ContextId} Unknown property: {prop}{idx}]");
                return string.Empty;
            }
        }

        /// <summary>
        /// Set setting value
        /// </summary>
        /// <param name="prop">Property name</param>
        /// <param name="idx">Index</param>
        /// <param name="value">Value</param>
        void SSV(string prop, int idx, string value)
        {
            // Writes the string property prop plus idx; an unknown name or a non-string property
            // throws inside and is only logged, so nothing is written.
            try
            {
                Type stype = typeof(PluginSettings_Multi);
                PropertyInfo pinfo = stype.GetProperty($"{prop}{idx}");
                pinfo.SetValue(settings, value);
            }
            catch (Exception)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Multi:SSV [{connection.ContextId} Unknown property: {prop}{idx}]");
            }
        }

        /// <summary>
        /// Get boolean setting value
        /// </summary>
        /// <param name="prop"></param>
        /// <param name="idx"></param>
        /// <returns></returns>
        bool GBV(string prop, int? idx = null)
        {
            // Reads a bool property; a null idx adds nothing to the name. Unknown names log and
            // give false, and a non-bool property also gives false.
            try
            {
                Type stype = typeof(PluginSettings_Multi);
                PropertyInfo pinfo = stype.GetProperty($"{prop}{idx}");
                bool? value = pinfo.GetValue(settings) as bool?;
                return value.GetValueOrDefault();
            }
            catch (Exception)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Multi:GBV [{connection.ContextId} Unknown property: {prop}{idx}]");
                return false;
            }
        }

        /// <summary>
        /// Set boolean setting value
        /// </summary>
        /// <param name="prop">Property name</param>
        /// <param name="idx">Index</param>
        /// <param name="value">Value</param>
        void SBV(string prop, int? idx, bool value)
        {
            // Writes a bool property prop plus idx; a null idx addresses the bare name and
            // failures are only logged.
            try
            {
                Type stype = typeof(PluginSettings_Multi);
                PropertyInfo pinfo = stype.GetProperty($"{prop}{idx}");
                pinfo.SetValue(settings, value);
            }
            catch (Exception)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Multi:SBV [{connection.ContextId} Unknown property: {prop}{idx}]");
            }
        }

        /// <summary>
        /// Shows a value in the dial
        /// </summary>
        private void ShowValue(bool forceupdate = false, int ticks = 0, bool sendFailed = false)
        {
            // Passes the current press, rotation and selector state with the position to
            // multi_common, which draws the dial.
            multi_common.ShowValue(isPressed, isRotating, ButtonPosition, forceupdate, ticks, sendFailed, false, isSelector);
        }

        /// <summary>
        /// Cleanup the instance
        /// </summary>
        public override void Dispose()
        {
            // Teardown order: global events are unhooked first so no callback reaches a
            // half-disposed instance, then every timer and queue token is cancelled, files
            // detached, MIDI disconnected and host events removed before the connection is
            // disposed.
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:Dispose [{Connection.ContextId} {LogSpec()}]");

            BackgroundScriptController.RemoveSDConnection((SDConnection)Connection);

            GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;
            GlobalSettings.MidiStateRestoredEvent -= MidiStateRestored;

            DisposeQueueToken();
            DisposeRotateThreadToken();
            DisposeSaveThreadToken();
            DisposeSelectorThreadToken();

            multi_common.DetachAllVpotFaderFiles();
            multi_common.DetachAllTranslationFiles();

            DisconnectMidi();
            RemoveStreamDeckEvents();

            Connection.Dispose();
        }

        /// <summary>
        /// Cancelling signals the token's wait handle, which wakes Queue_Processor so the thread
        /// exits.
        /// </summary>
        private void DisposeQueueToken()
        {
            QueueToken?.Cancel();
            QueueToken?.Dispose();
        }

        /// <summary>
        /// Cancels a pending selector timer before disposing its token.
        /// </summary>
        private void DisposeSelectorThreadToken()
        {
            SelectorThreadToken?.Cancel();
            SelectorThreadToken?.Dispose();
        }

        /// <summary>
        /// Cancels a pending layout restore before disposing its token.
        /// </summary>
        private void DisposeRotateThreadToken()
        {
            RotateThreadToken?.Cancel();
            RotateThreadToken?.Dispose();
        }

        /// <summary>
        /// Cancels a pending delayed save, so unsaved edits from the last 500 ms are not written.
        /// </summary>
        private void DisposeSaveThreadToken()
        {
            SaveThreadToken?.Cancel();
            SaveThreadToken?.Dispose();
        }

        /// <summary>
        /// Returns an empty string, so log lines carry nothing in this slot.
        /// </summary>
        private string LogSpec()
        {
            return string.Empty;
        }

        /// <summary>
        /// Save the global settings.
        /// </summary>
        /// <returns></returns>
        private Task SaveGlobalSettings()
        {
            // Saves the shared global settings through this instance's connection.
            return GlobalSettings.SaveGlobalSettings(Connection);
        }

        /// <summary>
        /// Save the settings.
        /// </summary>
        /// <returns></returns>
        private Task SaveSettings()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:SaveSettings [{Connection.ContextId} {LogSpec()}]");

            // The settings are serialised between SaveDynamicContent and RestoreDynamicContent;
            // JObject.FromObject runs before the send call starts, so the stored copy reflects the
            // reduced state while SendToPI below sends the restored one.
            var cs = ContentSaver.SaveDynamicContent(typeof(PluginSettings_Multi), settings);

            var ret = Connection.SetSettingsAsync(JObject.FromObject(settings));

            ContentSaver.RestoreDynamicContent(typeof(PluginSettings_Multi), settings, cs);

            // Every save also refreshes an open inspector.
            SendToPI();
            return ret;
        }

        /// <summary>
        /// Send the settings to the PI
        /// </summary>
        /// <returns></returns>
        private Task SendToPI()
        {
            // Nothing is sent while the inspector is closed; a completed task is returned instead.
            if (IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:SendToPI [{Connection.ContextId} {LogSpec()}]");
                return Connection.SendToPropertyInspectorAsync(JObject.FromObject(settings));
            }
            else return Task.CompletedTask;
        }

        private void SendPopupWindowToPI(string popupWindowPath)
        {
            // A null or empty path sends nothing.
            if (IsVisibleInPropertyInspector && !string.IsNullOrEmpty(popupWindowPath))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:SendPopupWindowToPI [{Connection.ContextId} {popupWindowPath}]");
                // The inspector receives an action object naming the popup page to show.
                Connection.SendToPropertyInspectorAsync(new JObject
                {
                    ["action"] = "showPopupWindow",
                    ["path"] = popupWindowPath
                });
            }
        }

        /// <summary>
        /// Forces a full redraw of the dial.
        /// </summary>
        public override void SecondActivation()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Multi:SecondActivation [{Connection.ContextId} {LogSpec()}]");
            ShowValue(true);
        }
        #endregion
    }
}
