/*
 * Ties a Stream Deck dial's rotation, press and left/right touch taps to MIDI messages, and
 * redraws the dial when matching MIDI traffic passes through its connection. The constructor loads
 * or creates settings, migrates older ones, rewrites known paths, opens the MIDI connection and
 * starts a queue thread before it attaches the display and Stream Deck events. The MIDI handlers
 * only compare a message with the configured command type, channel and number, then call
 * TriggerQueue. TriggerQueue sets a flag and signals the queue thread, and that thread does the
 * redraw through ShowValue. The Send helpers turn 1-based channel strings into 0-based channels
 * and send through the same connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using BarRaider.SdTools;

namespace StreamDeck_Midi
{
    [PluginActionId("se.torrenia.midi.dial")]
    public partial class PluginActionDial : EncoderBase
    {
        #region Private Members
        /// <summary>
        /// The plugin version string, copied from the payload's device info at the start of the
        /// constructor.
        /// </summary>
        private string CurrentVersion;

        /// <summary>
        /// A random per-instance GUID in the "N" format: 32 hex digits with no hyphens.
        /// </summary>
        private string WPGuid = System.Guid.NewGuid().ToString("N");
        /// <summary>
        /// This dial's settings. The constructor passes this instance to Dial_Common and
        /// CollapsableBoxHandler, and MigrateSettings and HandleKnownPaths edit its fields.
        /// </summary>
        private PluginSettings_Dial settings;
        private DisplayController.Dial.Dial_DisplayObject displayObject = null;
        private Dial_Common dial_common;

        /// <summary>
        /// Tools.SetPosition fills these four fields from the payload. The constructor's start log
        /// uses ButtonPosition, so SetPosition has to run before that log line.
        /// </summary>
        private string ButtonPosition;
        private bool IsInMultiAction;
        private int Row;
        private int Column;
        /// <summary>
        /// True only while the constructor runs. It is cleared after the try/catch, so it also goes
        /// back to false when construction throws.
        /// </summary>
        private bool ConstructorRunning = false;
        /// <summary>
        /// True when the payload carried no settings and defaults were created instead of being
        /// deserialized.
        /// </summary>
        private bool NewInstance = false;

        /// <summary>
        /// Null whenever no connection is open. Each Send helper checks for that and returns false,
        /// and ConnectMidi replaces this connection after disconnecting the old one.
        /// </summary>
        private Midi.Connection midiConnection;
        private CollapsableBoxHandler collapsableHandler;
        private Thread QueueThread = null;
        /// <summary>
        /// Cancelling this token makes Queue_Processor return. StartQueues creates a fresh one each
        /// time it starts the thread.
        /// </summary>
        private CancellationTokenSource QueueToken;
        /// <summary>
        /// An auto-reset event that starts unsignaled. Each Set releases one wait, and several Sets
        /// made before the thread waits again collapse into a single wake-up.
        /// </summary>
        private AutoResetEvent QueueContinue = new(false);
        /// <summary>
        /// TriggerQueue sets this flag and the queue thread clears it before it calls ShowValue. A
        /// trigger that arrives during a redraw therefore schedules one more pass.
        /// </summary>
        private bool DoShow = false;
        /// <summary>
        /// True only while a Send helper is building and sending its message.
        /// </summary>
        private bool isSending = false;
        /// <summary>
        /// SendCC sets this to 100 ms ahead after a successful send. DateTime.MinValue means no
        /// window is active yet.
        /// </summary>
        private System.DateTime IgnoreUntil = System.DateTime.MinValue;

        private bool _isRotated = false;
        private bool _isPressed = false;
        private bool IsVisibleInPropertyInspector = false;
        private System.DateTime PressReleaseTime = System.DateTime.MinValue;
        private Thread RotateThread = null;
        CancellationTokenSource RotateThreadToken;

        /// <summary>
        /// An 80 x 80 icon area anchored at the origin.
        /// </summary>
        private SkiaSharp.SKRect IconRect = SkiaSharp.SKRect.Create(0f, 0f, 80f, 80f);
        /// <summary>
        /// Together with TapRightRectangle this splits a 200 x 100 area into two 100 x 100 halves:
        /// x from 0 to 100 on the left and x from 100 to 200 on the right.
        /// </summary>
        private SkiaSharp.SKRect TapLeftRectangle = SkiaSharp.SKRect.Create(0f, 0f, 100f, 100f);
        private SkiaSharp.SKRect TapRightRectangle = SkiaSharp.SKRect.Create(100f, 0f, 100f, 100f);
        private Thread SaveThread = null;
        private CancellationTokenSource SaveThreadToken;
        /// <summary>
        /// The command types, CC, CCW and NRPN, for which translation-file handling is enabled.
        /// </summary>
        private List<string> TranslationFileEnabledCommands = new List<string>() { "CC", "CCW", "NRPN" };

        private string SavedCycletranslationFileFilename = string.Empty;
        private string TextColor = string.Empty;
        private string TextFont = string.Empty;
        private List<DisplayMidiItem> SavedMidiInPort = null;
        private List<DisplayMidiItem> SavedMidiOutPort = null;
        private List<DisplayMidiItem> SavedHalfKnobDesign = null;
        private List<DisplayMidiItem> SavedRotateText = null;
        private List<DisplayMidiItem> SavedRotateWPText = null;
        private List<DisplayMidiItem> SavedFaderType = null;
        private List<DisplayMidiItem> SavedTitlePosition = null;
        private string SavedRotate_TranslationFileFilename = string.Empty;
        private string SavedRotateWP_TranslationFileFilename = string.Empty;
        /// <summary>
        /// The codes PC, CP and PB, which are the same codes the program change, channel pressure
        /// and pitch bend handlers compare against.
        /// </summary>
        private List<string> ChannelCommands = new List<string>() { "PC", "CP", "PB" };
        private readonly List<string> NondBEntries = new List<string>() { "0", "1" };
        private bool disposedValue;

        /// <summary>
        /// Read from settings on every access. A port change in settings only reaches the MIDI
        /// connection at the next ConnectMidi.
        /// </summary>
        private string MidiIn => Tools.GetPort(settings.selectedMidiInPort);
        private string MidiOut => Tools.GetPort(settings.selectedMidiOutPort);
        /// <summary>
        /// A null settings Version counts as 0, which sends such settings through the version 0
        /// branch of MigrateSettings.
        /// </summary>
        public int iVersion => settings.Version ?? 0;
        #endregion
        #region Constructors
        /// <summary>
        /// Setup order matters here. Settings must exist before Dial_Common, migration and path
        /// rewriting. The MIDI connection must exist before the queue starts and before the display
        /// is built, and the first TriggerQueue comes last so the first redraw sees the finished
        /// state.
        /// </summary>
        public PluginActionDial(SDConnection connection, InitialPayload payload)
            : base(connection, payload)
        {
            try
            {
                ConstructorRunning = true;

                // This reads payload.DeviceInfo.Plugin.Version. A missing part of that chain
                // throws here and ends up in the catch below.
                CurrentVersion = payload.DeviceInfo.Plugin.Version;

                StreamDeckLogger.MyLogger.LogFirstStart(payload, "Midi");

                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                sw.Start();
                
                Tools.SetPosition(payload, ref Row, ref Column, ref IsInMultiAction, ref ButtonPosition);

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:Constructor start [{connection.ContextId} {ButtonPosition}]");

                // Global settings are initialized before any settings are read, because the code
                // below reads GlobalSettings.IsReceived and subscribes to its events.
                GlobalSettings.Initialize(connection);

                // This is paired with ReportConstructorEnd at the end of the try block.
                Throttler.Throttle.ReportConstructor();

                dbCurveController.Initialize();

                FaderV2.FaderFileController.Initialize();
                VPotFileController.Initialize();

                VersionController.Initialize();

                Script.BackgroundScriptController.AddSDConnection(connection);

                // A null or empty settings object marks a newly placed dial and gets defaults. Any
                // other settings object is deserialized, reported to GlobalSettings as an existing
                // button, and migrated.
                if (payload.Settings == null || payload.Settings.Count == 0)
                {
                    this.settings = PluginSettings_Dial.CreateDefaultSettings();
                    dial_common = new Dial_Common(connection, this.settings, false);
                    NewInstance = true;
                }
                else
                {
                    this.settings = payload.Settings.ToObject<PluginSettings_Dial>();
                    dial_common = new Dial_Common(connection, this.settings, false);
                    GlobalSettings.SetExistingButtonsPresent();
                    // Migration runs only for settings that were loaded. Defaults from
                    // CreateDefaultSettings skip it.
                    MigrateSettings();
                }

                // If global settings arrived before this dial was created, they are applied once
                // right away. The subscription on the next line then covers later changes.
                if (GlobalSettings.IsReceived)
                    GlobalSettingsChanged(true);
                GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;

                collapsableHandler = new CollapsableBoxHandler(settings);

                // This runs after MigrateSettings. Version 0 migration copies the Press icon paths
                // into the Tap_Left fields, so those copies get rewritten here as well.
                HandleKnownPaths();

                LayoutFileController.AttachToLayoutFile(base.Connection.ContextId, GetLayout(), LayoutFileChanged);

                // Connecting before StartQueues is safe. A message that arrives first leaves
                // DoShow true and the auto-reset event signaled, so the thread's first pass still
                // handles it.
                ConnectMidi();

                StartQueues();

                // The file-change callbacks are attached after MIDI and the queue exist, because
                // the handlers they call may redraw.
                dial_common.HandleFaderVpotAttachement(FaderConfigFileChanged, VpotConfigFileChanged);
                dial_common.HandleTranslationAttachement(TranslationFileChanged);

                GetDisplayObject();

                AddStreamDeckEvents();

                ShowHideThings();
                // Requests the first redraw once setup has finished. The queue thread performs it.
                TriggerQueue();

                GlobalSettings.MidiStateRestoredEvent += MidiStateRestored;

                sw.Stop();
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:Constructor end [{connection.ContextId} Elapsed:{sw.Elapsed.TotalMilliseconds.ToString(CultureInfo.CurrentCulture)} ms]");
                Throttler.Throttle.ReportConstructorEnd();
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed. The object still exists, but any step
                // after the failing one never ran.
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Dial:Constructor [{base.Connection.ContextId}:Exception:{e.ToString()}]");
            }

            ConstructorRunning = false;
        }

        /// <summary>
        /// Only version 0 has a migration branch, and it fills in missing defaults. The step-type
        /// and title-position checks after the switch run for every version.
        /// </summary>
        void MigrateSettings()
        {
            switch (iVersion)
            {
                case 0:
                    // When neither the full nor the half knob display is chosen, the half display
                    // is turned on so that one display form is always selected.
                    if (!settings.Rotate_Knob_Display_Full &&
                        !settings.Rotate_Knob_Display_Half)
                        settings.Rotate_Knob_Display_Half = true;
                    if (string.IsNullOrWhiteSpace(settings.Rotate_Selected_Display_Type))
                        settings.Rotate_Selected_Display_Type = "knob";

                    if (string.IsNullOrWhiteSpace(settings.RotateWP_Selected_Display))
                        settings.RotateWP_Selected_Display = "None";
                    if (string.IsNullOrWhiteSpace(settings.Rotate_Selected_Text))
                        settings.Rotate_Selected_Text = "Number";
                    if (string.IsNullOrWhiteSpace(settings.RotateWP_Selected_Text))
                        settings.RotateWP_Selected_Text = "Number";
                    if (string.IsNullOrWhiteSpace(settings.Rotate_Value_Color))
                        settings.Rotate_Value_Color = "#ffffff";
                    if (settings.Rotate_TitleText == null)
                        settings.Rotate_TitleText = "";
                    if (string.IsNullOrWhiteSpace(settings.Rotate_Selected_AvoidCollision))
                        settings.Rotate_Selected_AvoidCollision = "Move";

                    // The right-tap block is filled only when its command type is empty. Otherwise
                    // the existing right-tap settings are kept as they are.
                    if (string.IsNullOrWhiteSpace(settings.Tap_Right_Selected_Command_Type))
                    {
                        settings.Tap_Right_Selected_ButtonType = "Toggle";
                        settings.Tap_Right_AllAboveIsOn = false;
                        settings.Tap_Right_onValue = "127";
                        settings.Tap_Right_offValue = "0";
                        settings.Tap_Right_Selected_Command_Type = "None";
                        settings.Tap_Right_CC_Channel = "1";
                        settings.Tap_Right_CC_Number = "0";
                        settings.Tap_Right_Section_Show = true;
                    }

                    // An empty image falls back to its path. The Tap_Left copies further down then
                    // receive a filled value.
                    if (string.IsNullOrWhiteSpace(settings.Press_OnIconImage))
                        settings.Press_OnIconImage = settings.Press_OnIconPath;
                    if (string.IsNullOrWhiteSpace(settings.Press_OffIconImage))
                        settings.Press_OffIconImage = settings.Press_OffIconPath;

                    // Inside the port name, "_::" becomes "Plugin-Internal Port ". For example,
                    // "_::1" becomes "Plugin-Internal Port 1". The null-conditional check treats a
                    // null port as not matching.
                    if (settings.selectedMidiOutPort?.Contains("_::") ?? false)
                    {
                        settings.selectedMidiOutPort = settings.selectedMidiOutPort.Replace("_::", "Plugin-Internal Port ");
                    }
                    if (settings.selectedMidiInPort?.Contains("_::") ?? false)
                    {
                        settings.selectedMidiInPort = settings.selectedMidiInPort.Replace("_::", "Plugin-Internal Port ");
                    }

                    // Unlike the right tap, every left-tap value is overwritten in version 0, with
                    // the command type set to "Same". Its icon settings are copied from the Press
                    // settings.
                    settings.Tap_Left_Selected_ButtonType = "Toggle";
                    settings.Tap_Left_AllAboveIsOn = false;
                    settings.Tap_Left_onValue = "127";
                    settings.Tap_Left_offValue = "0";
                    settings.Tap_Left_Selected_Command_Type = "Same";
                    settings.Tap_Left_CC_Channel = "1";
                    settings.Tap_Left_CC_Number = "0";
                    settings.Tap_Left_Section_Show = true;

                    settings.Tap_Left_ShowStateIcon = settings.Press_ShowStateIcon;
                    settings.Tap_Left_ShowStateIconButtons = settings.Press_ShowStateIcon;
                    settings.Tap_Left_OnIconPath = settings.Press_OnIconPath;
                    settings.Tap_Left_OnIconImage = settings.Press_OnIconImage;
                    settings.Tap_Left_OffIconPath = settings.Press_OffIconPath;
                    settings.Tap_Left_OffIconImage = settings.Press_OffIconImage;
                    settings.Tap_Left_ShowLargeIcons = settings.Press_ShowLargeIcons;

                    settings.Tap_Right_ShowLargeIcons = settings.Press_ShowLargeIcons;

                    // Copies each rotate channel into its matching PBPCCP channel field.
                    settings.Rotate_CC_Channel_PBPCCP = settings.Rotate_CC_Channel;
                    settings.RotateWP_CC_Channel_PBPCCP = settings.RotateWP_CC_Channel;
                    break;
            }

            // Missing title positions default to "Org", whatever the version.
            if (string.IsNullOrWhiteSpace(settings.Rotate_SelectedTitlePosition))
                settings.Rotate_SelectedTitlePosition = "Org";

            // An empty step type is derived from the stored step. A step of "0" means Variable,
            // and the step then becomes 1 when the max is 127 or less, or 128 otherwise. For
            // example, Max "16383" gives step "128". Any other step, including null, means Fixed.
            if (string.IsNullOrWhiteSpace(settings.Rotate_SelectedStepType))
            {
                if (settings.Rotate_CC_Step == "0")
                {
                    settings.Rotate_SelectedStepType = "Variable";
                    settings.Rotate_CC_Step = Tools.GetInt(settings.Rotate_CC_Max) <= 127 ? "1" : "128";
                }
                else
                {
                    settings.Rotate_SelectedStepType = "Fixed";
                }
            }
            // The same derivation for the RotateWP step. For example, step "0" with Max "127"
            // gives Variable with step "1".
            if (string.IsNullOrWhiteSpace(settings.RotateWP_SelectedStepType))
            {
                if (settings.RotateWP_CC_Step == "0")
                {
                    settings.RotateWP_SelectedStepType = "Variable";
                    settings.RotateWP_CC_Step = Tools.GetInt(settings.RotateWP_CC_Max) <= 127 ? "1" : "128";
                }
                else
                {
                    settings.RotateWP_SelectedStepType = "Fixed";
                }
            }
        }

        /// <summary>
        /// Every path-like setting goes through Tools.ReplaceKnownPaths with the flag true, and the
        /// result is written back into settings in place.
        /// </summary>
        void HandleKnownPaths()
        {
            settings.Press_OnIconPath = Tools.ReplaceKnownPaths(settings.Press_OnIconPath, true);
            settings.Press_OffIconPath = Tools.ReplaceKnownPaths(settings.Press_OffIconPath, true);
            settings.Press_OnIconImage = Tools.ReplaceKnownPaths(settings.Press_OnIconImage, true);
            settings.Press_OffIconImage = Tools.ReplaceKnownPaths(settings.Press_OffIconImage, true);

            settings.Tap_Left_OnIconPath = Tools.ReplaceKnownPaths(settings.Tap_Left_OnIconPath, true);
            settings.Tap_Left_OffIconPath = Tools.ReplaceKnownPaths(settings.Tap_Left_OffIconPath, true);
            settings.Tap_Left_OnIconImage = Tools.ReplaceKnownPaths(settings.Tap_Left_OnIconImage, true);
            settings.Tap_Left_OffIconImage = Tools.ReplaceKnownPaths(settings.Tap_Left_OffIconImage, true);

            settings.Tap_Right_OnIconPath = Tools.ReplaceKnownPaths(settings.Tap_Right_OnIconPath, true);
            settings.Tap_Right_OffIconPath = Tools.ReplaceKnownPaths(settings.Tap_Right_OffIconPath, true);
            settings.Tap_Right_OnIconImage = Tools.ReplaceKnownPaths(settings.Tap_Right_OnIconImage, true);
            settings.Tap_Right_OffIconImage = Tools.ReplaceKnownPaths(settings.Tap_Right_OffIconImage, true);

            settings.Rotate_Knob_Selected_Type = Tools.ReplaceKnownPaths(settings.Rotate_Knob_Selected_Type, true);
            settings.Rotate_Fader_Selected_Type = Tools.ReplaceKnownPaths(settings.Rotate_Fader_Selected_Type, true);
            settings.Rotate_TranslationFileFullPath = Tools.ReplaceKnownPaths(settings.Rotate_TranslationFileFullPath, true);
            settings.RotateWP_TranslationFileFullPath = Tools.ReplaceKnownPaths(settings.RotateWP_TranslationFileFullPath, true);
            settings.CustomLayout_Fullpath = Tools.ReplaceKnownPaths(settings.CustomLayout_Fullpath, true);
        }

        /// <summary>
        /// The token is handed to the new thread as its start argument, and Queue_Processor casts
        /// it back to a CancellationToken.
        /// </summary>
        void StartQueues()
        {
            QueueToken = new CancellationTokenSource();
            QueueThread = new Thread(Queue_Processor);
            QueueThread.Start(QueueToken.Token);
        }

        /// <summary>
        /// Any old connection is torn down first, so each handler is attached to one connection
        /// only. For every message type, both the received and the sent event go to the same
        /// handler, so traffic in either direction can trigger a redraw.
        /// </summary>
        void ConnectMidi()
        {
            if (midiConnection != null)
                DisconnectMidi();
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ConnectMidi [{base.Connection.ContextId} connecting {MidiIn}/{MidiOut}]");
            midiConnection = new Midi.Connection(base.Connection.ContextId, MidiIn, MidiOut, false);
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
            midiConnection.PitchBendReceivedEvent += MidiConnection_PitchBendReceivedEvent;
            midiConnection.PitchBendSentEvent += MidiConnection_PitchBendReceivedEvent;
            midiConnection.ChannelPressureReceivedEvent += MidiConnection_ChannelPressureReceivedEvent;
            midiConnection.ChannelPressureSentEvent += MidiConnection_ChannelPressureReceivedEvent;
            // A change in port state leads to PortChangedEvent, which refreshes the port lists
            // shown in the property inspector.
            midiConnection.MidiPorts_StateChangedEvent += PortChangedEvent;
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ConnectMidi [{base.Connection.ContextId} connected {MidiIn}/{MidiOut}]");
        }

        /// <summary>
        /// The port names are captured before Dispose so both log lines can still name them. Every
        /// handler attached in ConnectMidi is detached before the connection is disposed and set to
        /// null.
        /// </summary>
        void DisconnectMidi()
        {
            if (midiConnection != null)
            {
                var i1 = midiConnection.MidiIn;
                var i2 = midiConnection.MidiOut;
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:DisconnectMidi [{base.Connection.ContextId} disconnecting {i1}/{i2}]");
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
                midiConnection.PitchBendReceivedEvent -= MidiConnection_PitchBendReceivedEvent;
                midiConnection.PitchBendSentEvent -= MidiConnection_PitchBendReceivedEvent;
                midiConnection.ChannelPressureReceivedEvent -= MidiConnection_ChannelPressureReceivedEvent;
                midiConnection.ChannelPressureSentEvent -= MidiConnection_ChannelPressureReceivedEvent;
                midiConnection.MidiPorts_StateChangedEvent -= PortChangedEvent;
                midiConnection.Dispose();
                midiConnection = null;
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:DisconnectMidi [{base.Connection.ContextId} disconnected {i1}/{i2}]");
            }
        }

        /// <summary>
        /// Sections are checked in order: Rotate, RotateWP, Press, Tap_Right, Tap_Left. Because the
        /// chain is else-if, at most one match triggers per message. Incoming channels are 0-based
        /// and settings are 1-based, so a setting of "1" matches message channel 0.
        /// </summary>
        void MidiConnection_ControlChangeReceivedEvent(Midi.Messages.ControlChangeMessage message, List<string> eventChain)
        {
            if (settings.Rotate_Selected_Command_Type == "CC" &&
                message.Channel + 1 == Tools.GetInt(settings.Rotate_CC_Channel) &&
                message.Control == Tools.GetInt(settings.Rotate_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.RotateWP_Selected_Command_Type == "CC" &&
                message.Channel + 1 == Tools.GetInt(settings.RotateWP_CC_Channel) &&
                message.Control == Tools.GetInt(settings.RotateWP_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Press_Selected_Command_Type == "CC" &&
                message.Channel + 1 == Tools.GetInt(settings.Press_CC_Channel) &&
                message.Control == Tools.GetInt(settings.Press_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Right_Selected_Command_Type == "CC" &&
                message.Channel + 1 == Tools.GetInt(settings.Tap_Right_CC_Channel) &&
                message.Control == Tools.GetInt(settings.Tap_Right_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Left_Selected_Command_Type == "CC" &&
                message.Channel + 1 == Tools.GetInt(settings.Tap_Left_CC_Channel) &&
                message.Control == Tools.GetInt(settings.Tap_Left_CC_Number))
            {
                TriggerQueue();
            }
        }

        /// <summary>
        /// This matches NRPN traffic the same way the CC handler matches CC, comparing
        /// message.Control with each section's configured number.
        /// </summary>
        void MidiConnection_NRPNReceivedEvent(Midi.Messages.NRPNMessage message, List<string> eventChain)
        {
            if (settings.Rotate_Selected_Command_Type == "NRPN" &&
                message.Channel + 1 == Tools.GetInt(settings.Rotate_CC_Channel) &&
                message.Control == Tools.GetInt(settings.Rotate_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.RotateWP_Selected_Command_Type == "NRPN" &&
                message.Channel + 1 == Tools.GetInt(settings.RotateWP_CC_Channel) &&
                message.Control == Tools.GetInt(settings.RotateWP_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Press_Selected_Command_Type == "NRPN" &&
                message.Channel + 1 == Tools.GetInt(settings.Press_CC_Channel) &&
                message.Control == Tools.GetInt(settings.Press_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Right_Selected_Command_Type == "NRPN" &&
                message.Channel + 1 == Tools.GetInt(settings.Tap_Right_CC_Channel) &&
                message.Control == Tools.GetInt(settings.Tap_Right_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Left_Selected_Command_Type == "NRPN" &&
                message.Channel + 1 == Tools.GetInt(settings.Tap_Left_CC_Channel) &&
                message.Control == Tools.GetInt(settings.Tap_Left_CC_Number))
            {
                TriggerQueue();
            }
        }

        /// <summary>
        /// Program changes match on channel and on Program compared with the section's CC_Number.
        /// </summary>
        void MidiConnection_ProgramChangeReceivedEvent(Midi.Messages.ProgramChangeMessage message, List<string> eventChain)
        {
            if (settings.Rotate_Selected_Command_Type == "PC" &&
                message.Channel + 1 == Tools.GetInt(settings.Rotate_CC_Channel) &&
                message.Program == Tools.GetInt(settings.Rotate_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.RotateWP_Selected_Command_Type == "PC" &&
                message.Channel + 1 == Tools.GetInt(settings.RotateWP_CC_Channel) &&
                message.Program == Tools.GetInt(settings.RotateWP_CC_Number))
            {
                TriggerQueue();
            }

            if (settings.Press_Selected_Command_Type == "PC" &&
                message.Channel + 1 == Tools.GetInt(settings.Press_CC_Channel) &&
                message.Program == Tools.GetInt(settings.Press_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Right_Selected_Command_Type == "PC" &&
                message.Channel + 1 == Tools.GetInt(settings.Tap_Right_CC_Channel) &&
                message.Program == Tools.GetInt(settings.Tap_Right_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Left_Selected_Command_Type == "PC" &&
                message.Channel + 1 == Tools.GetInt(settings.Tap_Left_CC_Channel) &&
                message.Program == Tools.GetInt(settings.Tap_Left_CC_Number))
            {
                TriggerQueue();
            }
        }

        /// <summary>
        /// Note-on messages are matched only for the Press and tap sections, comparing the note key
        /// with the configured number. Rotation sections never react to notes.
        /// </summary>
        void MidiConnection_NoteOnReceivedEvent(Midi.Messages.NoteOnMessage message, List<string> eventChain)
        {
            if (settings.Press_Selected_Command_Type == "Note" &&
                message.Channel + 1 == Tools.GetInt(settings.Press_CC_Channel) &&
                message.Key == Tools.GetInt(settings.Press_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Right_Selected_Command_Type == "Note" &&
                message.Channel + 1 == Tools.GetInt(settings.Tap_Right_CC_Channel) &&
                message.Key == Tools.GetInt(settings.Tap_Right_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Left_Selected_Command_Type == "Note" &&
                message.Channel + 1 == Tools.GetInt(settings.Tap_Left_CC_Channel) &&
                message.Key == Tools.GetInt(settings.Tap_Left_CC_Number))
            {
                TriggerQueue();
            }
        }

        /// <summary>
        /// This mirrors the note-on handler, so both the press and the release of a matching note
        /// request a redraw.
        /// </summary>
        void MidiConnection_NoteOffReceivedEvent(Midi.Messages.NoteOffMessage message, List<string> eventChain)
        {
            if (settings.Press_Selected_Command_Type == "Note" &&
                message.Channel + 1 == Tools.GetInt(settings.Press_CC_Channel) &&
                message.Key == Tools.GetInt(settings.Press_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Right_Selected_Command_Type == "Note" &&
                message.Channel + 1 == Tools.GetInt(settings.Tap_Right_CC_Channel) &&
                message.Key == Tools.GetInt(settings.Tap_Right_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Left_Selected_Command_Type == "Note" &&
                message.Channel + 1 == Tools.GetInt(settings.Tap_Left_CC_Channel) &&
                message.Key == Tools.GetInt(settings.Tap_Left_CC_Number))
            {
                TriggerQueue();
            }
        }

        /// <summary>
        /// Channel pressure has no control number, so only the channel is compared, and only for
        /// the two rotation sections.
        /// </summary>
        void MidiConnection_ChannelPressureReceivedEvent(Midi.Messages.ChannelPressureMessage message, List<string> eventChain)
        {
            if (settings.Rotate_Selected_Command_Type == "CP" &&
                message.Channel + 1 == Tools.GetInt(settings.Rotate_CC_Channel))
            {
                TriggerQueue();
            }
            else if (settings.RotateWP_Selected_Command_Type == "CP" &&
                message.Channel + 1 == Tools.GetInt(settings.RotateWP_CC_Channel))
            {
                TriggerQueue();
            }
        }

        /// <summary>
        /// Pitch bend is matched on channel alone for the rotation sections, like channel pressure.
        /// </summary>
        void MidiConnection_PitchBendReceivedEvent(Midi.Messages.PitchBendMessage message, List<string> eventChain)
        {
            if (settings.Rotate_Selected_Command_Type == "PB" &&
                message.Channel + 1 == Tools.GetInt(settings.Rotate_CC_Channel))
            {
                TriggerQueue();
            }
            else if (settings.RotateWP_Selected_Command_Type == "PB" &&
                message.Channel + 1 == Tools.GetInt(settings.RotateWP_CC_Channel))
            {
                TriggerQueue();
            }
        }

        /// <summary>
        /// The port, direction and existence arguments are not used. Any port change calls
        /// PrepareMidiInPort, PrepareMidiOutPort and SendToPI.
        /// </summary>
        void PortChangedEvent(string port, bool isInput, bool portExists)
        {
            PrepareMidiInPort();
            PrepareMidiOutPort();
            SendToPI();
        }

        /// <summary>
        /// The flag is set before the event is signaled. When the woken thread checks DoShow, it
        /// therefore already sees true.
        /// </summary>
        void TriggerQueue()
        {
            DoShow = true;
            QueueContinue.Set();
        }

        /// <summary>
        /// Each pass redraws if DoShow is set, then waits up to 2 seconds for either cancellation
        /// or a trigger. The redraw comes before the first wait, so a trigger raised before the
        /// thread started is served at once.
        /// </summary>
        void Queue_Processor(object token)
        {
            CancellationToken ct = (CancellationToken)token;
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Dial:Queue_Processor2 [" + base.Connection.ContextId + " Thread start]");

            while (true)
            {
                try
                {
                    if (DoShow)
                    {
                        DoShow = false;
                        ShowValue(false, null, false);
                    }

                    // The result of WaitAny is not used. A timeout just starts the next pass, and
                    // cancellation is checked explicitly on the next line.
                    WaitHandle.WaitAny(new WaitHandle[] { ct.WaitHandle, QueueContinue }, System.TimeSpan.FromMilliseconds(2000));
                    if (ct.IsCancellationRequested)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Dial:Queue_Processor2 [" + base.Connection.ContextId + " Thread stop]");
                        return;
                    }
                }
                catch (ThreadAbortException)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Dial:Queue_Processor2 [" + base.Connection.ContextId + " Thread stop (tex)]");
                    return;
                }
                catch (InvalidOperationException)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Dial:Queue_Processor2 [" + base.Connection.ContextId + " Thread stop (iex)]");
                    return;
                }
                catch (Exception e)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"Dial:Queue_Processor2 [{base.Connection.ContextId} WaitAny.Exception: {e.ToString()}]");
                    if (ct.IsCancellationRequested)
                        return;
                }
            }
        }
        #endregion

        /// <summary>
        /// The channel string is treated as 1-based, so "1" becomes channel 0. NRPN values are
        /// clamped to 0 to 16383 (14 bits) and CC values to 0 to 127, so a CC value of 200 is sent
        /// as 127.
        /// </summary>
        bool SendCC(string channel, string control, int value, bool isNRPN)
        {
            if (midiConnection == null) return false;

            isSending = true;
            int myChannel = Tools.GetInt(channel) - 1;
            int myControl = Tools.GetInt(control);
            bool ret;
            if (isNRPN)
            {
                Midi.Messages.NRPNMessage msg = new Midi.Messages.NRPNMessage(base.Connection.ContextId, myChannel, myControl, Tools.LimitToIntRange(value, 0, 16383));
                ret = midiConnection.Send_NRPN(msg);
            }
            else
            {
                Midi.Messages.ControlChangeMessage msg = new Midi.Messages.ControlChangeMessage(base.Connection.ContextId, myChannel, myControl, Tools.LimitToIntRange(value, 0, 127));
                ret = midiConnection.Send_ControlChange(msg);
            }

            isSending = false;
            if (ret)
                IgnoreUntil = System.DateTime.Now.AddMilliseconds(100);
            return ret;
        }

        /// <summary>
        /// Converts the channel the same way as SendCC and passes the value as given. Unlike
        /// SendCC, it does not change IgnoreUntil.
        /// </summary>
        bool SendPB(string channel, int value)
        {
            if (midiConnection == null) return false;

            isSending = true;
            int myChannel = Tools.GetInt(channel) - 1;
            Midi.Messages.PitchBendMessage msg = new Midi.Messages.PitchBendMessage(base.Connection.ContextId, myChannel, value);
            var ret = midiConnection.Send_PitchBend(msg);

            isSending = false;
            return ret;
        }

        /// <summary>
        /// Builds a channel pressure message on the 0-based channel and returns the connection's
        /// send result, or false when there is no connection.
        /// </summary>
        bool SendCP(string channel, int value)
        {
            if (midiConnection == null) return false;

            isSending = true;
            int myChannel = Tools.GetInt(channel) - 1;
            Midi.Messages.ChannelPressureMessage msg = new Midi.Messages.ChannelPressureMessage(base.Connection.ContextId, myChannel, value);
            var ret = midiConnection.Send_ChannelPressure(msg);

            isSending = false;
            return ret;
        }
        /// <summary>
        /// Sends the program number on the 0-based channel. Like SendPB and SendCP, it leaves
        /// IgnoreUntil untouched.
        /// </summary>
        bool SendPC(string channel, int program)
        {
            if (midiConnection == null) return false;

            isSending = true;
            int myChannel = Tools.GetInt(channel) - 1;
            Midi.Messages.ProgramChangeMessage msg = new Midi.Messages.ProgramChangeMessage(base.Connection.ContextId, myChannel, program);
            var ret = midiConnection.Send_ProgramChange(msg);

            isSending = false;
            return ret;
        }
    }
}
