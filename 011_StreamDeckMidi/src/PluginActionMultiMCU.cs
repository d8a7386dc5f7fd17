/*
 * Implements a Stream Deck dial action that connects to a Mackie Control style MIDI device and
 * redraws itself when that device reports changes. The constructor sets everything up in a fixed
 * order: it restores or creates settings, applies global settings, migrates old values, starts the
 * show thread, opens MIDI, then wires commands, layout and Stream Deck events. `ConnectMidi` opens
 * two connections to the same ports with the same handlers, and `DisconnectMidi` detaches and
 * disposes them. The MIDI handlers loop over sections 1 to 4 through `multi_common`. The first
 * active section whose command matches the incoming data calls `TriggerShow` and ends the loop.
 */
using BarRaider.SdTools;
using BarRaider.SdTools.Backend;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Payloads;
using BarRaider.SdTools.Wrappers;
using DisplayController;
using DisplayController.Dial;
using Microsoft.Win32;
using Midi;
using org.matheval;
using SharpHook;
using SharpHook.Native;
using SkiaSharp;
using StreamDeck_Midi.FaderV2;
using StreamDeck_Midi.Script;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using Throttler;

namespace StreamDeck_Midi
{
    [PluginActionId("se.torrenia.midi.multimcu")]
    public partial class PluginActionMultiMCU : EncoderBase
    {
        /// <summary>
        /// Taken from the plugin version in the initial payload when the constructor runs.
        /// </summary>
        private string CurrentVersion;

        /// <summary>
        /// Either deserialized from the payload or created as defaults. The same instance is handed
        /// to `Multi_Common` and `CollapsableBoxHandler`, so their changes show up here as well.
        /// </summary>
        private PluginSettings_MultiMCU settings;

        /// <summary>
        /// Filled in by `Tools.SetPosition` through ref parameters, together with
        /// `IsInMultiAction`, `Row` and `Column`.
        /// </summary>
        private string ButtonPosition;
        private bool IsInMultiAction = false;
        private int Row;
        private int Column;

        private SDConnection connection;

        /// <summary>
        /// `ConnectMidi` always creates this connection and `midiSelectedConnection` together with
        /// the same ports, and `DisconnectMidi` always nulls them together. A null check on this
        /// field therefore stands for both connections.
        /// </summary>
        private MCUConnection midiConnection;
        private SelectedMCUConnection midiSelectedConnection;

        private Mackie_Common mackie_Common;
        private Multi_Common multi_common;

        /// <summary>
        /// Falls back to device 1 when `SelectedDeviceNumber` is null, empty or not an integer. For
        /// example, "3" gives 3 and "abc" gives 1.
        /// </summary>
        private int DeviceNr
        {
            get
            {
                if (int.TryParse(settings.SelectedDeviceNumber, out int ret))
                    return ret;
                else
                    return 1;
            }
        }
        /// <summary>
        /// Reading this property is not side-effect free. When the global port entry for `DeviceNr`
        /// is initialized, its input port overwrites `settings.selectedMidiInPort`. Otherwise the
        /// port already saved in the settings is returned.
        /// </summary>
        private string MidiIn
        {
            get
            {
                var item = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr);
                if (item?.IsInitialized ?? false)
                    settings.selectedMidiInPort = item.InPort;
                return settings.selectedMidiInPort;
            }
        }
        /// <summary>
        /// Works like `MidiIn`, but for the output port. It can likewise overwrite
        /// `settings.selectedMidiOutPort` when the global entry is initialized.
        /// </summary>
        private string MidiOut
        {
            get
            {
                var item = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr);
                if (item?.IsInitialized ?? false)
                    settings.selectedMidiOutPort = item.OutPort;
                return settings.selectedMidiOutPort;
            }
        }
        /// <summary>
        /// Set to true at the start of the constructor. It is cleared after the try/catch, so it
        /// returns to false even when construction throws.
        /// </summary>
        private bool ConstructorRunning;

        private CollapsableBoxHandler collapsableHandler;

        /// <summary>
        /// Its token is passed to `Queue_show_Processor2` when `StartQueues` starts `ShowThread`.
        /// </summary>
        private CancellationTokenSource ShowToken;
        private bool NewInstance = false;
        private Thread ShowThread = null;
        /// <summary>
        /// Created non-signaled, so the first `WaitOne` on it blocks until something calls `Set`.
        /// </summary>
        private AutoResetEvent ShowContinue = new AutoResetEvent(false);
        private object ShowLock = new();
        private bool DoShow = false;
        private bool ignoreMe = false;
        /// <summary>
        /// Both lists hold six entries. `ShownSelectedChannel` starts every entry at -1.
        /// </summary>
        private List<bool> selectedChannelShown = new List<bool>() { false, false, false, false, false, false };
        private List<int> ShownSelectedChannel = new List<int>() { -1, -1, -1, -1, -1, -1 };

        private bool IsVisibleInPropertyInspector = false;

        private bool isPressed = false;
        private bool isRotated = false;
        private bool isRotatedTouch = false;
        private bool isFirstRotatedTouch = false;
        private bool isSelector = false;
        private bool isRotating = false;
        private DateTime PressReleaseTime = DateTime.MinValue;

        private Dial_DisplayObject displayObject;

        private Thread SelectorThread = null;
        private CancellationTokenSource SelectorThreadToken;
        private double SelectorDelay = 700;
        /// <summary>
        /// Falls back to 700 when `ItemSelectionTime` cannot be parsed. This is the same value
        /// `MigrateSettings` writes when the setting is blank.
        /// </summary>
        private int ItemSelectionTime
        {
            get
            {
                if (int.TryParse(settings.ItemSelectionTime, out int ret))
                    return ret;
                else
                    return 700;
            }
        }
        /// <summary>
        /// Eleven switch names: the eight per-channel select switches plus three selected-channel
        /// variants.
        /// </summary>
        private List<string> SelectionSwitches = new List<string>()
        {
            "Ch.1Sel", "Ch.2Sel", "Ch.3Sel", "Ch.4Sel", "Ch.5Sel", "Ch.6Sel"
            , "Ch.7Sel", "Ch.8Sel", "Ch.SelectedSelPlus", "Ch.SelectedSelMinus"
            , "Ch.SelectedSelPlusMinus"
        };

        private Thread RotateThread = null;
        private CancellationTokenSource RotateThreadToken;
        /// <summary>
        /// `SKRect.Create` takes x, y, width and height, so this rectangle spans from 5,5 to 45,45.
        /// </summary>
        private SKRect IconRect = SKRect.Create(5, 5, 40, 40);

        private Thread FaderTouchThread = null;
        private CancellationTokenSource FaderTouchThreadToken;
        private int FaderTouchSwitch = 0;
        private bool FaderTouchOnSelectedChannel = false;
        private object FaderTouchLock = new object();

        private Thread SaveThread = null;
        private CancellationTokenSource SaveThreadToken;

        private bool delayedGlobalSave = false;
        private bool GlobalSettingsInitialized = false;
        private bool IgnoreGlobalSettings = false;

        private List<string> excluedAreas = new List<string>() { "Time Display", "Assignment Display" };

        private List<string> excludedFunctions = null;
        /// <summary>
        /// Three button types: Fader, Rotary and Pair.
        /// </summary>
        private List<MCUButtonCommand.eButtonType> Press_ExcludedButtonTypes = new List<MCUButtonCommand.eButtonType>() { MCUButtonCommand.eButtonType.Fader, MCUButtonCommand.eButtonType.Rotary, MCUButtonCommand.eButtonType.Pair };

        private List<string> TranslationFileEnabledCommands = new List<string>() { "CC", "CCW" };
        #region saved
        private List<DisplayMidiItem> SavedMidiInPort;
        private List<DisplayMidiItem> SavedMidiOutPort;
        private List<DisplayMidiItem> SavedRotateText_1;
        private List<DisplayMidiItem> SavedRotateText_2;
        private List<DisplayMidiItem> SavedRotateText_3;
        private List<DisplayMidiItem> SavedRotateText_4;
        private List<DisplayMidiItem> SavedRotateFader1;
        private List<DisplayMidiItem> SavedRotateFader2;
        private List<DisplayMidiItem> SavedRotateFader3;
        private List<DisplayMidiItem> SavedRotateFader4;
        private List<DisplayMidiItem> SavedRotateVpot1;
        private List<DisplayMidiItem> SavedRotateVpot2;
        private List<DisplayMidiItem> SavedRotateVpot3;
        private List<DisplayMidiItem> SavedRotateVpot4;
        private List<DisplayMidiItem> SavedRotateArea1;
        private List<DisplayMidiItem> SavedRotateArea2;
        private List<DisplayMidiItem> SavedRotateArea3;
        private List<DisplayMidiItem> SavedRotateArea4;
        private List<DisplayMidiItem> SavedRotateWPArea1;
        private List<DisplayMidiItem> SavedRotateWPArea2;
        private List<DisplayMidiItem> SavedRotateWPArea3;
        private List<DisplayMidiItem> SavedRotateWPArea4;
        private List<DisplayMidiItem> SavedPressArea1;
        private List<DisplayMidiItem> SavedPressArea2;
        private List<DisplayMidiItem> SavedPressArea3;
        private List<DisplayMidiItem> SavedPressArea4;
        private List<DisplayMidiItem> SavedRotateFunction1;
        private List<DisplayMidiItem> SavedRotateFunction2;
        private List<DisplayMidiItem> SavedRotateFunction3;
        private List<DisplayMidiItem> SavedRotateFunction4;
        private List<DisplayMidiItem> SavedRotateWPFunction1;
        private List<DisplayMidiItem> SavedRotateWPFunction2;
        private List<DisplayMidiItem> SavedRotateWPFunction3;
        private List<DisplayMidiItem> SavedRotateWPFunction4;
        private List<DisplayMidiItem> SavedPressFunction1;
        private List<DisplayMidiItem> SavedPressFunction2;
        private List<DisplayMidiItem> SavedPressFunction3;
        private List<DisplayMidiItem> SavedPressFunction4;
        private List<DisplayMidiItem> SavedDeviceNumber;
        private List<DisplayMidiItem> SavedLayout;
        private List<DisplayMidiItem> SavedRotateWPText_1;
        private List<DisplayMidiItem> SavedRotateWPText_2;
        private List<DisplayMidiItem> SavedRotateWPText_3;
        private List<DisplayMidiItem> SavedRotateWPText_4;
        private List<DisplayMidiItem> SavedTapArea1;
        private List<DisplayMidiItem> SavedTapArea2;
        private List<DisplayMidiItem> SavedTapArea3;
        private List<DisplayMidiItem> SavedTapArea4;
        private List<DisplayMidiItem> SavedTapFunction1;
        private List<DisplayMidiItem> SavedTapFunction2;
        private List<DisplayMidiItem> SavedTapFunction3;
        private List<DisplayMidiItem> SavedTapFunction4;

        /// <summary>
        /// Each of these lists starts with five empty strings. The section loops in this class run
        /// `s` from 1 to 4.
        /// </summary>
        private List<string> SavedTranslationFiles = new List<string>() { "", "", "", "", "" };
        private List<string> SavedTranslationFilesWP = new List<string>() { "", "", "", "", "" };
        #endregion
        /// <summary>
        /// The steps below depend on their order. `ConnectMidi` needs `mackie_Common` and
        /// `multi_common` to exist already, because it pushes the new connections into both. The
        /// MIDI port properties need `settings` to be loaded first.
        /// </summary>
        public PluginActionMultiMCU(SDConnection _connection, InitialPayload payload)
            : base(_connection, payload)
        {
            // Any exception is logged and swallowed, so the action object still exists afterwards
            // even if a later step never ran.
            try
            {
                ConstructorRunning = true;

                CurrentVersion = payload.DeviceInfo.Plugin.Version;
                connection = _connection;

                StreamDeckLogger.MyLogger.LogFirstStart(payload, "Midi");
                var watch = new Stopwatch();
                watch.Start();
                // This must run before the debug log below, because that log prints
                // `ButtonPosition`.
                Tools.SetPosition(payload, ref Row, ref Column, ref IsInMultiAction, ref ButtonPosition);

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:Constructor start [{_connection.ContextId} {ButtonPosition}]");

                // Runs before any `GlobalSettings.IsReceived` check below, because those checks
                // depend on it.
                GlobalSettings.Initialize(_connection);
                #region Initialize controllers
                Throttle.ReportConstructor();
                dbCurveController.Initialize();
                FaderV2.FaderFileController.Initialize();
                VPotFileController.Initialize();
                VersionController.Initialize();

                MCUFileController.InitializeMCUFiles();
                BackgroundScriptController.AddSDConnection(connection);
                #endregion
                #region Create settings
                // A missing or empty settings payload marks a newly placed action. It gets default
                // settings and sets `NewInstance`.
                if (payload.Settings == null || payload.Settings.Count == 0)
                {
                    settings = PluginSettings_MultiMCU.CreateDefaultSettings();

                    multi_common = new Multi_Common(connection, settings, true);

                    NewInstance = true;
                }
                else
                {
                    settings = payload.Settings.ToObject<PluginSettings_MultiMCU>();
                    // Only restored actions report this to `GlobalSettings`, because only they
                    // arrive with settings already present.
                    GlobalSettings.SetExistingButtonsPresent();

                    multi_common = new Multi_Common(connection, settings, true);
                }
                // The handler is built before `GlobalSettingsChanged` can run. If global settings
                // have already been received, they are applied right away with `true`. The
                // subscription that follows catches any later change.
                collapsableHandler = new CollapsableBoxHandler(settings);
                if (GlobalSettings.IsReceived)
                    GlobalSettingsChanged(true);
                GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;
                // Runs after the global settings have been applied, so it fills in only the values
                // that are still blank.
                MigrateSettings();
                #endregion
                // Must exist before `ConnectMidi`, which calls `mackie_Common.Update_Connections`.
                mackie_Common = new Mackie_Common(connection.ContextId);

                // Starts the show thread before `ConnectMidi` subscribes the MIDI handlers that
                // call `TriggerShow`.
                StartQueues();
                ConnectMidi();

                HandleKnownPaths();
                // Placed after the global settings are applied, so a blank layout can take the
                // global choice.
                InitializeMackieLayout();

                multi_common.HandleMCULayout(MCUFileController_FilesChangedEvent);
                multi_common.AttachCommands();

                multi_common.HandleFaderVpotAttachement(FaderConfigFileChanged, VpotConfigFileChanged);
                multi_common.HandleTranslationAttachement();

                multi_common.HandleStreamDeckLayout();
                ShowHideThings();
                ShowValue(true, 0, false, false);

                AddStreamDeckEvents();

                GlobalSettings.MidiStateRestoredEvent += MidiStateRestored;

                watch.Stop();
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:Constructor end [{_connection.ContextId} Elapsed:{watch.Elapsed.TotalMilliseconds.ToString(CultureInfo.CurrentCulture)} ms]");

                Throttle.ReportConstructorEnd();
            }
            catch (Exception ex)
            {
                // Uses the `Connection` property rather than the `connection` field. The field is
                // only assigned after several earlier steps.
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MultiMCU:Constructor [{Connection.ContextId}:Exception:{ex.ToString()}]");
            }
            ConstructorRunning = false;
        }
        /// <summary>
        /// Fills blank values for sections 1 to 4 and the item-selection fields. Each branch fires
        /// only while its setting is blank or its flag is unset, so running it again changes
        /// nothing.
        /// </summary>
        private void MigrateSettings()
        {
            for (int s = 1; s < 5; s++)
            {
                if (string.IsNullOrWhiteSpace(GSV("RotateWP_Selected_Graphics", s)))
                    SSV("RotateWP_Selected_Graphics", s, "None");
                if (string.IsNullOrWhiteSpace(GSV("Tap_selectedArea", s)))
                    SSV("Tap_selectedArea", s, "None");
                if (string.IsNullOrWhiteSpace(GSV("Rotate_SelectedStepType", s)))
                {
                    // A stored step of "0" becomes the Variable step type with a new step value.
                    // Any other value keeps the step and is marked Fixed.
                    if (GSV("Rotate_CC_Step", s) == "0")
                    {
                        SSV("Rotate_SelectedStepType", s, "Variable");
                        // The step is chosen from the maximum. For example, a Rotate_CC_Max of
                        // "127" gives step "1", and "16383" gives step "128".
                        string step = Tools.GetInt(GSV("Rotate_CC_Max", s)) <= 127 ? "1" : "128";
                        SSV("Rotate_CC_Step", s, step);
                    }
                    else
                    {
                        SSV("Rotate_SelectedStepType", s, "Fixed");
                    }
                }

                if (string.IsNullOrWhiteSpace(GSV("RotateWP_SelectedStepType", s)))
                {
                    if (GSV("RotateWP_CC_Step1", s) == "0")
                    {
                        SSV("RotateWP_SelectedStepType", s, "Variable");
                        // Uses the same rule as the Rotate section, but reads RotateWP_CC_Max and
                        // writes RotateWP_CC_Step1.
                        string step = Tools.GetInt(GSV("RotateWP_CC_Max", s)) <= 127 ? "1" : "128";
                        SSV("RotateWP_CC_Step1", s, step);
                    }
                    else
                    {
                        SSV("RotateWP_SelectedStepType", s, "Fixed");
                    }
                }
            }

            // A blank selection time means the item-selection setting was never saved. The time
            // gets "700" and the mode gets "No".
            if (string.IsNullOrWhiteSpace(settings.ItemSelectionTime))
            {
                settings.ItemSelectionTime = "700";
                settings.selectedItemSelection = "No";
            }
            // Handles the case where the time was already present but the mode was not.
            if (string.IsNullOrWhiteSpace(settings.selectedItemSelection))
            {
                settings.selectedItemSelection = "No";
            }
            // `IconsV2Used` is set before the loop, so this icon conversion runs only once per
            // settings object. A section gets each Use flag only when it already has a matching
            // icon path.
            if (!settings.IconsV2Used)
            {
                settings.IconsV2Used = true;
                for (int s = 1; s < 5; s++)
                {
                    if (!string.IsNullOrWhiteSpace(GSV("Press_OnIconImage", s)))
                        SBV("Press_UseOnIcon", s, true);
                    if (!string.IsNullOrWhiteSpace(GSV("Press_OffIconImage", s)))
                        SBV("Press_UseOffIcon", s, true);

                    if (!string.IsNullOrWhiteSpace(GSV("Tap_OnIconImage", s)))
                        SBV("Tap_UseOnIcon", s, true);
                    if (!string.IsNullOrWhiteSpace(GSV("Tap_OffIconImage", s)))
                        SBV("Tap_UseOffIcon", s, true);
                }
            }
        }

        /// <summary>
        /// `Queue_show_Processor2` receives `ShowToken`'s token as its thread start argument.
        /// </summary>
        private void StartQueues()
        {
            ShowToken = new CancellationTokenSource();
            ShowThread = new Thread(Queue_show_Processor2);
            ShowThread.Start(ShowToken.Token);
        }
        /// <summary>
        /// Any existing pair of connections is torn down first, so handlers are never attached
        /// twice. Both new connections get the same LCD, assignment, fader, switch, time, VU and
        /// vpot handlers. Only the selected-track connection reports selected-channel changes, and
        /// only the main connection reports port-state changes.
        /// </summary>
        private void ConnectMidi()
        {
            if (midiConnection != null)
                DisconnectMidi();

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:ConnectMidi [{Connection.ContextId} connecting {MidiIn}/{MidiOut}]");
            // Reading `MidiIn` and `MidiOut` here can overwrite the saved port names with the
            // global ports for `DeviceNr`.
            midiSelectedConnection = new SelectedMCUConnection(Connection.ContextId, DeviceNr, MidiIn, MidiOut, UserSettings.FaderTimeout, UserSettings.IsExtender, true);
            midiSelectedConnection.LCDReceivedEvent += MidiConnection_LCDReceivedEvent;
            midiSelectedConnection.AssignmentReceivedEvent += MidiConnection_AssignmentReceivedEvent;
            midiSelectedConnection.FaderReceivedEvent += MidiConnection_FaderReceivedEvent;
            midiSelectedConnection.SwitchReceivedEvent += MidiConnection_SwitchReceivedEvent;
            midiSelectedConnection.TimeReceivedEvent += MidiConnection_TimeReceivedEvent;
            midiSelectedConnection.VUReceivedEvent += MidiConnection_VUReceivedEvent;
            midiSelectedConnection.VpotReceivedEvent += MidiConnection_VpotReceivedEvent;
            midiSelectedConnection.SelectedChannel_StateChangedEvent += MidiConnection_SelectedChannel_StateChangedEvent;

            midiConnection = new MCUConnection(Connection.ContextId, DeviceNr, MidiIn, MidiOut, UserSettings.FaderTimeout, UserSettings.IsExtender, true);
            midiConnection.LCDReceivedEvent += MidiConnection_LCDReceivedEvent;
            midiConnection.AssignmentReceivedEvent += MidiConnection_AssignmentReceivedEvent;
            midiConnection.FaderReceivedEvent += MidiConnection_FaderReceivedEvent;
            midiConnection.SwitchReceivedEvent += MidiConnection_SwitchReceivedEvent;
            midiConnection.TimeReceivedEvent += MidiConnection_TimeReceivedEvent;
            midiConnection.VUReceivedEvent += MidiConnection_VUReceivedEvent;
            midiConnection.VpotReceivedEvent += MidiConnection_VpotReceivedEvent;
            midiConnection.MidiPorts_StateChangedEvent += MidiConnection_MidiPorts_StateChangedEvent;

            // Hands the new instances to the shared helpers so they stop using the disposed ones.
            mackie_Common.Update_Connections(midiConnection, midiSelectedConnection);
            multi_common.UpdateConnections(midiConnection, midiSelectedConnection);

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:ConnectMidi [{Connection.ContextId} connected {MidiIn}/{MidiOut}]");
        }
        /// <summary>
        /// Every handler is removed before its connection is disposed, and both fields are set to
        /// null so the next `ConnectMidi` sees no connection. The port names are captured first so
        /// the closing log can still print them after disposal.
        /// </summary>
        private void DisconnectMidi()
        {
            if (midiConnection != null)
            {
                var midiin = midiConnection.MidiIn;
                var midiout = midiConnection.MidiOut;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:DisconnectMidi [{Connection.ContextId} disconnecting {midiin}/{midiout}]");
                midiSelectedConnection.LCDReceivedEvent -= MidiConnection_LCDReceivedEvent;
                midiSelectedConnection.AssignmentReceivedEvent -= MidiConnection_AssignmentReceivedEvent;
                midiSelectedConnection.FaderReceivedEvent -= MidiConnection_FaderReceivedEvent;
                midiSelectedConnection.SwitchReceivedEvent -= MidiConnection_SwitchReceivedEvent;
                midiSelectedConnection.TimeReceivedEvent -= MidiConnection_TimeReceivedEvent;
                midiSelectedConnection.VUReceivedEvent -= MidiConnection_VUReceivedEvent;
                midiSelectedConnection.VpotReceivedEvent -= MidiConnection_VpotReceivedEvent;
                midiSelectedConnection.SelectedChannel_StateChangedEvent -= MidiConnection_SelectedChannel_StateChangedEvent;
                midiSelectedConnection.Dispose();
                midiSelectedConnection = null;
                midiConnection.LCDReceivedEvent -= MidiConnection_LCDReceivedEvent;
                midiConnection.AssignmentReceivedEvent -= MidiConnection_AssignmentReceivedEvent;
                midiConnection.FaderReceivedEvent -= MidiConnection_FaderReceivedEvent;
                midiConnection.SwitchReceivedEvent -= MidiConnection_SwitchReceivedEvent;
                midiConnection.TimeReceivedEvent -= MidiConnection_TimeReceivedEvent;
                midiConnection.VUReceivedEvent -= MidiConnection_VUReceivedEvent;
                midiConnection.VpotReceivedEvent -= MidiConnection_VpotReceivedEvent;
                midiConnection.MidiPorts_StateChangedEvent -= MidiConnection_MidiPorts_StateChangedEvent;
                midiConnection.Dispose();
                midiConnection = null;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:DisconnectMidi [{Connection.ContextId} disconnected {midiin}/{midiout}]");
            }
        }
        /// <summary>
        /// For each of sections 1 to 4, passes eight stored path settings through
        /// `Tools.ReplaceKnownPaths` with `true`. These are the fader and knob types, both
        /// translation files, and the on/off icons for Press and Tap. The results are stored back
        /// under the same keys.
        /// </summary>
        private void HandleKnownPaths()
        {
            for (int s = 1; s < 5; s++)
            {
                SSV("Rotate_Fader_Selected_Type", s, Tools.ReplaceKnownPaths(GSV("Rotate_Fader_Selected_Type", s), true));
                SSV("Rotate_Knob_Selected_Type", s, Tools.ReplaceKnownPaths(GSV("Rotate_Knob_Selected_Type", s), true));

                SSV("Rotate_TranslationFileFullPath", s, Tools.ReplaceKnownPaths(GSV("Rotate_TranslationFileFullPath", s), true));
                SSV("RotateWP_TranslationFileFullPath", s, Tools.ReplaceKnownPaths(GSV("RotateWP_TranslationFileFullPath", s), true));

                SSV("Press_OnIconImage", s, Tools.ReplaceKnownPaths(GSV("Press_OnIconImage", s), true));
                SSV("Press_OffIconImage", s, Tools.ReplaceKnownPaths(GSV("Press_OffIconImage", s), true));

                SSV("Tap_OnIconImage", s, Tools.ReplaceKnownPaths(GSV("Tap_OnIconImage", s), true));
                SSV("Tap_OffIconImage", s, Tools.ReplaceKnownPaths(GSV("Tap_OffIconImage", s), true));
            }
        }

        /// <summary>
        /// Only a blank layout is filled. It takes the global layout once global settings have been
        /// received, and "Generic.xml" otherwise.
        /// </summary>
        private void InitializeMackieLayout()
        {
            if (string.IsNullOrWhiteSpace(settings.selectedMackieLayout))
            {
                if (GlobalSettings.IsReceived)
                {
                    settings.selectedMackieLayout = GlobalSettings.globalSettings.selectedMackieLayout;
                }
                else
                {
                    settings.selectedMackieLayout = "Generic.xml";
                }
            }
        }


        /// <summary>
        /// Refreshes the port and device lists and sends them to the Property Inspector only while
        /// it is showing this action. Port changes arriving at other times are ignored here.
        /// </summary>
        private void MidiConnection_MidiPorts_StateChangedEvent(string port, bool isInput, bool portExists)
        {
            if (IsVisibleInPropertyInspector)
            {
                PrepareMidiOutPort();
                PrepareMidiInPort();
                PrepareDeviceList();

                SendToPI();
            }
        }

        /// <summary>
        /// Checks Rotate, then RotateWP, then Press for each section. The first active command
        /// bound to the selected track triggers a single redraw. Because `?.IsForSelectedTrack ==
        /// true` is used, a null command counts as no match.
        /// </summary>
        private void MidiConnection_SelectedChannel_StateChangedEvent()
        {
            for (int s = 1; s < 5; s++)
            {
                if (multi_common.IsSectionActive("Rotate", s) && multi_common.RotateCommand[s]?.IsForSelectedTrack == true)
                {
                    TriggerShow();
                    return;
                }
                if (multi_common.IsSectionActive("RotateWP", s) && multi_common.RotateWPCommand[s]?.IsForSelectedTrack == true)
                {
                    TriggerShow();
                    return;
                }
                if (multi_common.IsSectionActive("Press", s) && multi_common.PressCommand[s]?.IsForSelectedTrack == true)
                {
                    TriggerShow();
                    return;
                }
            }
        }

        /// <summary>
        /// A pot matches when its track equals the command's track, or when the command follows the
        /// selected track and the pot is on it. Only the first match redraws.
        /// </summary>
        private void MidiConnection_VpotReceivedEvent(MCUVPot pot)
        {
            for (int s = 1; s < 5; s++)
            {
                if (multi_common.IsSectionActive("Rotate", s) && multi_common.RotateCommand[s]?.IsVpot == true)
                {
                    // Reading `RotateCommand[s].Track` directly is fine here, because the `IsVpot
                    // == true` test above is false for a null command.
                    if (pot.Track == multi_common.RotateCommand[s].Track || (multi_common.RotateCommand[s].IsForSelectedTrack && pot.OnSelectedTrack))
                    {
                        TriggerShow();
                        return;
                    }
                }
                if (multi_common.IsSectionActive("RotateWP", s) && multi_common.RotateWPCommand[s]?.IsVpot == true)
                {
                    if (pot.Track == multi_common.RotateWPCommand[s].Track || (multi_common.RotateWPCommand[s].IsForSelectedTrack && pot.OnSelectedTrack))
                    {
                        TriggerShow();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Only Rotate sections react to VU data. The section needs a fader command and a true
        /// result from `GBV` for Rotate_VUMeterDisplay. `?? false` treats a missing command as not
        /// a fader.
        /// </summary>
        private void MidiConnection_VUReceivedEvent(MCUVU vu)
        {
            for (int s = 1; s < 5; s++)
            {
                if (multi_common.IsSectionActive("Rotate", s) && (multi_common.RotateCommand[s]?.IsFader ?? false) && GBV("Rotate_VUMeterDisplay", s))
                {
                    if (vu.Track == multi_common.RotateCommand[s].Track || (multi_common.RotateCommand[s].IsForSelectedTrack && vu.OnSelectedTrack))
                    {
                        TriggerShow();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// A time update redraws the action when any active Press section shows a time command. The
        /// redraw happens only once, even if several sections match.
        /// </summary>
        private void MidiConnection_TimeReceivedEvent()
        {
            for (int s = 1; s < 5; s++)
            {
                if (multi_common.IsSectionActive("Press", s) && multi_common.PressCommand[s]?.IsTime == true)
                {
                    TriggerShow();
                    return;
                }
            }
        }
    }
}
