using System.Diagnostics;
using BarRaider.SdTools;
using BarRaider.SdTools.Wrappers;
using Midi;
using Midi.Messages;
using Newtonsoft.Json.Linq;
using SharpHook.Native;
using SkiaSharp;
using StreamDeck_Midi.FaderV2;
using StreamDeckLogger;
using Throttler;
using static DisplayController.Dial.Dial_DisplayObject;

namespace StreamDeck_Midi
{
    [PluginActionId("se.torrenia.midi.dial")]
    public partial class PluginActionDial : EncoderBase
    {
        private string CurrentVersion = null;

        private PluginSettings_Dial settings;
        private Dial_Common dial_common;

        private string ButtonPosition = null;
        private bool IsInMultiAction = false;
        private int Row = 0;
        private int Column = 0;
        private bool ConstructorRunning = false;

        private string MidiIn => Tools.GetPort(settings.selectedMidiInPort);

        private string MidiOut => Tools.GetPort(settings.selectedMidiOutPort);

        private Midi.Connection midiConnection = null;
        private CollapsableBoxHandler collapsableHandler = null;


        public int iVersion => settings.Version ?? 0;

        private string WPGuid = Guid.NewGuid().ToString("N");

        private DisplayController.Dial.Dial_DisplayObject displayObject = null;

        private bool NewInstance = false;

        private DateTime vuCurveEditorLastSentAt = DateTime.MinValue;

        private int? vuCurveEditorLastValue;

        private bool vuCurveEditorOpen = false;

        private bool disposedValue;

        public PluginActionDial(SDConnection connection, InitialPayload payload) : base(connection, payload)
        {
            try
            {
                // Marks that construction is in progress; it is cleared after the try/catch so it
                // is reset even when construction fails.
                ConstructorRunning = true;
                CurrentVersion = payload.DeviceInfo.Plugin.Version;

                StreamDeckLogger.MyLogger.LogFirstStart(payload, "Midi");

                var sw = new Stopwatch();
                sw.Start();

                Tools.SetPosition(payload, ref Row, ref Column, ref IsInMultiAction, ref ButtonPosition);

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:Constructor start [{connection.ContextId} {ButtonPosition}]");
                // Global settings are initialized before any settings are read, since
                // GlobalSettings.IsReceived and the change event are used further down.
                GlobalSettings.Initialize(connection);

                Throttle.ReportConstructor();

                dbCurveController.Initialize();
                VUCurveFileController.Initialize();
                FaderFileController.Initialize();
                VPotFileController.Initialize();
                VersionController.Initialize();

                Script.BackgroundScriptController.AddSDConnection(connection);

                // No saved settings means a new action: defaults are created and no migration
                // runs.
                if (payload.Settings == null || payload.Settings.Count == 0)
                {
                    this.settings = PluginSettings_Dial.CreateDefaultSettings();
                    this.dial_common = new Dial_Common(connection, this.settings, new Action(TriggerQueue), false);

                    NewInstance = true;
                }
                else
                {
                    this.settings = payload.Settings.ToObject<PluginSettings_Dial>();
                    this.dial_common = new Dial_Common(connection, this.settings, new Action(TriggerQueue), false);

                    // Existing settings are migrated before anything reads them, so the rest of
                    // the constructor works on the migrated values.
                    GlobalSettings.SetExistingButtonsPresent();

                    MigrateSettings();
                }

                // If global settings arrived before this action was created, they are applied now,
                // because the event subscribed just below would never fire for them.
                if (GlobalSettings.IsReceived)
                    GlobalSettingsChanged(true);

                GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;

                collapsableHandler = new CollapsableBoxHandler(this.settings);

                // Known paths are replaced before the layout, fader, VU and translation files are
                // attached, since those use the resulting paths.
                HandleKnownPaths();

                LayoutFileController.AttachToLayoutFile(Connection.ContextId, GetLayout(), LayoutFileChanged);

                // MIDI is connected before the queue thread starts, so messages that come in early
                // find a running queue soon after.
                ConnectMidi();

                StartQueues();

                dial_common.HandleFaderVpotAttachement(FaderConfigFileChanged, VpotConfigFileChanged);
                dial_common.HandleVUAttachement(VUConfigFileChanged);
                dial_common.HandleTranslationAttachement(TranslationFileChanged);

                dial_common.SetSmoothing(settings.VU_Smoothing == true, Tools.ToInt(settings.VU_SmoothingTime));

                GetDisplayObject();
                AddStreamDeckEvents();
                ShowHideThings();

                // An initial refresh draws the display before any MIDI arrives.
                TriggerQueue();

                GlobalSettings.MidiStateRestoredEvent += MidiStateRestored;

                sw.Stop();

                if (StreamDeckLogger.MyLogger.ShouldILog)
                {
                    var logLevel = TracingLevel.DEBUG;

                    StreamDeckLogger.MyLogger.Log(logLevel, $"Dial:Constructor end [{connection.ContextId} Elapsed:{sw.Elapsed.TotalMilliseconds.ToString()} ms]");
                }

                Throttle.ReportConstructorEnd();
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.FATAL, $"Dial:Constructor [{Connection.ContextId}:Exception:{ex.ToString()}]");
            }

            ConstructorRunning = false;
        }

        private void MigrateSettings()
        {
            // Version 0 gets a full upgrade; the checks after the switch run for every version and
            // only fill in values that are blank or unset.
            switch (iVersion)
            {
                case 0:

                    if (!settings.Rotate_Knob_Display_Full && !settings.Rotate_Knob_Display_Half)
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

                    // The tap-right defaults are written only when no command type is set, so a
                    // configured tap-right section is kept.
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

                    if (string.IsNullOrWhiteSpace(settings.Press_OnIconImage))
                        settings.Press_OnIconImage = settings.Press_OnIconPath;

                    if (string.IsNullOrWhiteSpace(settings.Press_OffIconImage))
                        settings.Press_OffIconImage = settings.Press_OffIconPath;

                    // Bug with release before 1.8.2
                    if (settings.selectedMidiOutPort?.Contains("_::") == true)
                    {
                        settings.selectedMidiOutPort = settings.selectedMidiOutPort.Replace("_::", "Plugin-Internal Port ");
                    }
                    if (settings.selectedMidiInPort?.Contains("_::") == true)
                    {
                        settings.selectedMidiInPort = settings.selectedMidiInPort.Replace("_::", "Plugin-Internal Port ");
                    }

                    // The tap-left section is always reset on version 0 and copies its icons and
                    // flags from the Press section, so it starts out as the old press behaviour.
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

                    // The PBPCCP channels start from the existing rotate channels, so channel-only
                    // commands keep the same channel.
                    settings.Rotate_CC_Channel_PBPCCP = settings.Rotate_CC_Channel;
                    settings.RotateWP_CC_Channel_PBPCCP = settings.RotateWP_CC_Channel;
                    break;
            }

            if (string.IsNullOrWhiteSpace(settings.Rotate_SelectedTitlePosition))
                settings.Rotate_SelectedTitlePosition = "Org";

            if (string.IsNullOrWhiteSpace(settings.Rotate_SelectedStepType))
            {
                // A step of "0" meant variable stepping; it becomes "Variable" with a step of 1
                // when the maximum fits in 7 bits (127 or less), otherwise 128.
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

            // VU MIGRATION
            if (string.IsNullOrEmpty(settings.VU_Selected_Display))
            {
                settings.VU_Selected_Display = "None";

                settings.VU_Selected_Command_Type = "CC";
                settings.VU_CC_Channel = "1";
                settings.VU_CC_Max = "127";
                settings.VU_CC_Min = "0";
                settings.VU_CC_Number = "0";

                settings.VU_Selected_Display = "None";
                settings.VU_Selected_Design = Path.Combine(Tools.PluginPath, "Images", "VUSets", "Dials", "Yellow", "vu.xml");
                settings.VU_CC_Channel_PBPCCP = "1";

                settings.VU_Selected_Scale = "None";
            }

            if (string.IsNullOrEmpty(settings.VU_Selected_WhileRotate))
            {
                settings.VU_Selected_WhileRotate = "switch";
            }

            if (settings.VU_PeakHoldTime == null)
            {
                settings.VU_PeakHoldTime = "2000";
                settings.VU_PeakHold = true;
            }

            if (settings.VU_SmoothingTime == null)
            {
                settings.VU_SmoothingTime = "300";
                settings.VU_Smoothing = true;
            }

            if (string.IsNullOrEmpty(settings.VU_Selected_Scale))
            {
                settings.VU_Selected_Scale = "None";
            }

            if (string.IsNullOrEmpty(settings.VU_Selected_Scale_Int))
            {
                settings.VU_Selected_Scale_Int = "None";
            }

            // This flag makes the CCW step reset run only once, so a step chosen later is not
            // overwritten on the next load.
            if (settings.Rotate_CCW_StepMigrated == false)
            {
                if (settings.Rotate_Selected_Command_Type == "CCW")
                {
                    settings.Rotate_SelectedStepType = "Fixed";
                    settings.Rotate_CC_Step = "1";
                }
                if (settings.RotateWP_Selected_Command_Type == "CCW")
                {
                    settings.RotateWP_SelectedStepType = "Fixed";
                    settings.RotateWP_CC_Step = "1";
                }

                settings.Rotate_CCW_StepMigrated = true;
            }
        }

        private void HandleKnownPaths()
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
            settings.VU_Selected_Design = Tools.ReplaceKnownPaths(settings.VU_Selected_Design, true);
        }

        private void StartQueues()
        {
            // Each start gets a fresh token, and the thread gets it as its start argument so it
            // can be cancelled separately.
            QueueToken = new CancellationTokenSource();
            QueueThread = new Thread(Queue_Processor);
            QueueThread.Start(QueueToken.Token);
        }

        private void ConnectMidi()
        {
            // Any earlier connection is torn down first, so handlers are never attached twice and
            // the old connection is disposed before it is replaced.
            if (midiConnection != null) DisconnectMidi();

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ConnectMidi [{Connection.ContextId} connecting {MidiIn}/{MidiOut}]");

            midiConnection = new Midi.Connection(Connection.ContextId, MidiIn, MidiOut, false);
            midiConnection.ControlChangeReceivedEvent += MidiConnection_ControlChangeReceivedEvent;

            // Sent events use the same handler as received ones, so MIDI that this action sends
            // itself also refreshes its display, as incoming MIDI does.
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

            midiConnection.MidiPorts_StateChangedEvent += PortChangedEvent;

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ConnectMidi [{Connection.ContextId} connected {MidiIn}/{MidiOut}]");
        }

        private void DisconnectMidi()
        {
            if (midiConnection != null)
            {
                var midiIn = midiConnection.MidiIn;
                var midiOut = midiConnection.MidiOut;

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:DisconnectMidi [{Connection.ContextId} disconnecting {midiIn}/{midiOut}]");

                // Every handler attached in ConnectMidi is detached here, before Dispose, so a
                // disposed connection cannot call back into this action.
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
                // Clearing the field lets ConnectMidi and a second DisconnectMidi call see that no
                // connection is active.
                midiConnection = null;

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:DisconnectMidi [{Connection.ContextId} disconnected {midiIn}/{midiOut}]");
            }
        }

        private void TrySendVuValueToCurveEditor(int rawValue, bool is14Bit)
        {
            // Values are forwarded only while the curve editor is open and the property inspector
            // is showing this action; otherwise nothing is sent and the throttle state stays as it
            // was.
            if (!vuCurveEditorOpen) return;
            if (!IsVisibleInPropertyInspector) return;

            // A 14-bit value is scaled onto 0..127 with midpoint rounding away from zero, so 16383
            // maps to 127 and 8192 maps to 64 (8192 * 127 / 16383 is about 63.5, which rounds up).
            int value7 = is14Bit
                ? (int)Math.Round(rawValue * 127.0 / 16383.0, MidpointRounding.AwayFromZero)
                : rawValue;

            // The clamp keeps values outside 0..127 from reaching the curve editor, since 7-bit
            // input is passed through unscaled.
            value7 = Math.Clamp(value7, 0, 127);

            // An unchanged value is resent only after 25 ms have passed since the last send, so a
            // steady stream of one value does not flood the curve editor, while any change goes
            // out at once.
            if (vuCurveEditorLastValue == value7 && vuCurveEditorLastSentAt.AddMilliseconds(25) > DateTime.Now)
                return;

            vuCurveEditorLastValue = value7;
            vuCurveEditorLastSentAt = DateTime.Now;

            SendDataToVUCalibration(value7);
        }

        private void MidiConnection_ControlChangeReceivedEvent(ControlChangeMessage message, List<string> eventChain)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:CCReceived [{Connection.ContextId} ch={message.Channel + 1} control={message.Control} value={message.Value} vuType={settings.VU_Selected_Command_Type} vuCh={settings.VU_CC_Channel} vuCc={settings.VU_CC_Number}]");

            // Rotate, RotateWP, Press, Tap_Right and Tap_Left are checked in that order as one
            // else-if chain, so one message triggers at most one queue refresh even if several
            // sections match it.
            if (settings.Rotate_Selected_Command_Type == "CC" && message.Channel + 1 == Tools.GetInt(settings.Rotate_CC_Channel) && message.Control == Tools.GetInt(settings.Rotate_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.RotateWP_Selected_Command_Type == "CC" && message.Channel + 1 == Tools.GetInt(settings.RotateWP_CC_Channel) && message.Control == Tools.GetInt(settings.RotateWP_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Press_Selected_Command_Type == "CC" && message.Channel + 1 == Tools.GetInt(settings.Press_CC_Channel) && message.Control == Tools.GetInt(settings.Press_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Right_Selected_Command_Type == "CC" && message.Channel + 1 == Tools.GetInt(settings.Tap_Right_CC_Channel) && message.Control == Tools.GetInt(settings.Tap_Right_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Left_Selected_Command_Type == "CC" && message.Channel + 1 == Tools.GetInt(settings.Tap_Left_CC_Channel) && message.Control == Tools.GetInt(settings.Tap_Left_CC_Number))
            {
                TriggerQueue();
            }

            // The VU check stands apart from the chain above, so a message can refresh a section
            // and feed the meter at the same time.
            if (settings.VU_Selected_Display != "None" && settings.VU_Selected_Command_Type == "CC"
                && message.Channel + 1 == Tools.GetInt(settings.VU_CC_Channel)
                && message.Control == Tools.GetInt(settings.VU_CC_Number))
            {
                TrySendVuValueToCurveEditor(message.Value, is14Bit: false);
                TriggerQueueOrPushSmoothing(message.Value);
            }
        }

        private void MidiConnection_NRPNReceivedEvent(NRPNMessage message, List<string> eventChain)
        {
            // Same rule as for CC: the first matching section triggers the queue and the rest are
            // skipped.
            if (settings.Rotate_Selected_Command_Type == "NRPN" && message.Channel + 1 == Tools.GetInt(settings.Rotate_CC_Channel) && message.Control == Tools.GetInt(settings.Rotate_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.RotateWP_Selected_Command_Type == "NRPN" && message.Channel + 1 == Tools.GetInt(settings.RotateWP_CC_Channel) && message.Control == Tools.GetInt(settings.RotateWP_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Press_Selected_Command_Type == "NRPN" && message.Channel + 1 == Tools.GetInt(settings.Press_CC_Channel) && message.Control == Tools.GetInt(settings.Press_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Right_Selected_Command_Type == "NRPN" && message.Channel + 1 == Tools.GetInt(settings.Tap_Right_CC_Channel) && message.Control == Tools.GetInt(settings.Tap_Right_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Left_Selected_Command_Type == "NRPN" && message.Channel + 1 == Tools.GetInt(settings.Tap_Left_CC_Channel) && message.Control == Tools.GetInt(settings.Tap_Left_CC_Number))
            {
                TriggerQueue();
            }

            if (settings.VU_Selected_Display != "None" && settings.VU_Selected_Command_Type == "NRPN"
                && message.Channel + 1 == Tools.GetInt(settings.VU_CC_Channel)
                && message.Control == Tools.GetInt(settings.VU_CC_Number))
            {
                // NRPN values are 14-bit, so the curve editor gets them scaled down to 0..127,
                // while the smoothing gets the raw value.
                TrySendVuValueToCurveEditor(message.Value, is14Bit: true);
                TriggerQueueOrPushSmoothing(message.Value);
            }
        }

        private void MidiConnection_ProgramChangeReceivedEvent(ProgramChangeMessage message, List<string> eventChain)
        {
            // Rotate sections match a program change on channel alone, with no program number, so
            // any program on that channel triggers a refresh.
            if (settings.Rotate_Selected_Command_Type == "PC" && message.Channel + 1 == Tools.GetInt(settings.Rotate_CC_Channel))
            {
                TriggerQueue();
            }
            else if (settings.RotateWP_Selected_Command_Type == "PC" && message.Channel + 1 == Tools.GetInt(settings.RotateWP_CC_Channel))
            {
                TriggerQueue();
            }

            // Press and tap sections form their own chain and also match the program number, so
            // one program change can trigger both a rotate refresh and a press or tap refresh.
            if (settings.Press_Selected_Command_Type == "PC" && message.Channel + 1 == Tools.GetInt(settings.Press_CC_Channel) && message.Program == Tools.GetInt(settings.Press_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Right_Selected_Command_Type == "PC" && message.Channel + 1 == Tools.GetInt(settings.Tap_Right_CC_Channel) && message.Program == Tools.GetInt(settings.Tap_Right_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Left_Selected_Command_Type == "PC" && message.Channel + 1 == Tools.GetInt(settings.Tap_Left_CC_Channel) && message.Program == Tools.GetInt(settings.Tap_Left_CC_Number))
            {
                TriggerQueue();
            }

            // For the VU meter the program number itself is the level.
            if (settings.VU_Selected_Display != "None" && settings.VU_Selected_Command_Type == "PC"
                && message.Channel + 1 == Tools.GetInt(settings.VU_CC_Channel))
            {
                TrySendVuValueToCurveEditor(message.Program, is14Bit: false);
                TriggerQueueOrPushSmoothing(message.Program);
            }
        }

        private void MidiConnection_NoteOnReceivedEvent(NoteOnMessage message, List<string> eventChain)
        {
            if (settings.Press_Selected_Command_Type == "Note" && message.Channel + 1 == Tools.GetInt(settings.Press_CC_Channel) && message.Key == Tools.GetInt(settings.Press_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Right_Selected_Command_Type == "Note" && message.Channel + 1 == Tools.GetInt(settings.Tap_Right_CC_Channel) && message.Key == Tools.GetInt(settings.Tap_Right_CC_Number))
            {
                TriggerQueue();
            }
            else if (settings.Tap_Left_Selected_Command_Type == "Note" && message.Channel + 1 == Tools.GetInt(settings.Tap_Left_CC_Channel) && message.Key == Tools.GetInt(settings.Tap_Left_CC_Number))
            {
                TriggerQueue();
            }

            if (settings.VU_Selected_Display != "None" && settings.VU_Selected_Command_Type == "Note"
                && message.Channel + 1 == Tools.GetInt(settings.VU_CC_Channel)
                && message.Key == Tools.GetInt(settings.VU_CC_Number))
            {
                // For the VU meter a note's velocity is the level.
                TrySendVuValueToCurveEditor(message.Velocity, is14Bit: false);
                TriggerQueueOrPushSmoothing(message.Velocity);
            }
        }

        private CancellationTokenSource? QueueToken = null;
        private Thread QueueThread = null;
        private AutoResetEvent QueueContinue = new AutoResetEvent(false);

        private bool isSending = false;
        private bool DoShow = false;
        private DateTime IgnoreUntil = DateTime.MinValue;
        private bool IsVisibleInPropertyInspector = false;

        private DateTime PressReleaseTime = DateTime.MinValue;

        private bool _isRotated = false;
        private bool _isPressed = false;

        private CancellationTokenSource? RotateThreadToken = null;
        private Thread RotateThread = null;

        private SKRect IconRect = SKRect.Create(0, 0, 80, 80);
        private SKRect TapLeftRectangle = SKRect.Create(0, 0, 100, 100);
        private SKRect TapRightRectangle = SKRect.Create(100, 0, 100, 100);

        private CancellationTokenSource? SaveThreadToken = null;
        private Thread SaveThread = null;

        private string? SavedCycletranslationFileFilename;
        private List<DisplayMidiItem> SavedMidiInPort;
        private List<DisplayMidiItem> SavedMidiOutPort;
        private List<DisplayMidiItem> SavedHalfKnobDesign;
        private List<DisplayMidiItem> SavedRotateText;
        private List<DisplayMidiItem> SavedRotateWPText;

        private List<DisplayMidiItem> SavedFaderType;
        private List<DisplayMidiItem> SavedTitlePosition;

        private string? SavedRotate_TranslationFileFilename;
        private string? SavedRotateWP_TranslationFileFilename;

        private List<string> TranslationFileEnabledCommands = ["CC", "CCW", "NRPN"];
        private string TextColor = string.Empty;
        private string TextFont = string.Empty;

        private List<string> ChannelCommands = ["PC", "CP", "PB"];

        private readonly List<string> NondBEntries = new List<string>() { "0", "1" };
    }
}
