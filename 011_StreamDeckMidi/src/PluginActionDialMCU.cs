/*
 * Drives one rotary dial that sends and shows mixing-console control commands. The constructor
 * loads saved settings (building defaults for a new instance or migrating older ones), builds the
 * shared helpers, starts a background redraw thread and opens two MIDI connections for the chosen
 * device number: a plain one and one that follows the selected channel. Incoming console events
 * (vpot, meter, time, channel selection, port changes) are filtered against the active dial
 * sections and end in TriggerShow or a property-inspector refresh. ConnectMidi and DisconnectMidi
 * always create, wire, unwire and dispose both connections together, and the helpers are handed
 * the new pair after each connect.
 */
using BarRaider.SdTools;
using DisplayController.Dial;
using Midi;
using StreamDeck_Midi.FaderV2;
using StreamDeck_Midi.Script;
using SkiaSharp;
using System.Diagnostics;
using System.Globalization;
using PluginSettings_DialMCU = StreamDeck_Midi.PluginSettings_DialMCU;

namespace StreamDeck_Midi
{
    [PluginActionId("se.torrenia.midi.dialmcu")]
    public partial class PluginActionDialMCU : EncoderBase
    {
        /// <summary>
        /// Holds the plugin version taken from the start-up payload in the constructor.
        /// </summary>
        private string CurrentVersion;

        // Put Task and token as outer attributes to maintain thread
        CancellationTokenSource ShowToken;

        #region private members

        /// <summary>
        /// A fresh 32-digit hex identifier without hyphens ("N" format), created once per instance
        /// and never shared between dials.
        /// </summary>
        private string WPGuid = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Reads the item selection time from the settings string; "1200" gives 1200, while an
        /// empty or non-numeric value gives the 700 ms default.
        /// </summary>
        private int ItemSelectionTime
        {
            get
            {
                if (int.TryParse(settings.RotateWP_showItemSelectionTime, out int ItemSelectionTimeResult))
                    return ItemSelectionTimeResult;
                return 700;
            }
        }

        /// <summary>
        /// Holds the current settings object, built from defaults or deserialized from the payload;
        /// the port properties below also write back into it.
        /// </summary>
        private PluginSettings_DialMCU settings;

        private Dial_Common dial_common;

        private Midi.MCUConnection midiConnection = null;

        private Midi.SelectedMCUConnection midiSelectedConnection = null;

        private Dial_DisplayObject displayObject = null;

        private Mackie_Common mackie_Common;

        private string ButtonPosition;

        /// <summary>
        /// Set only when the payload carried no settings, so later steps can tell a brand-new dial
        /// from a restored one.
        /// </summary>
        private bool NewInstance = false;

        private Thread ShowThread = null;

        /// <summary>
        /// Starts unsignalled, so any thread waiting on it blocks until Set is called; each Set
        /// releases just one waiter.
        /// </summary>
        private AutoResetEvent ShowContinue = new(false);

        private object ShowLock = new();

        private bool DoShow = false;

        /// <summary>
        /// Parses the selected device number from the settings and falls back to device 1 when it
        /// is empty or not an integer.
        /// </summary>
        private int DeviceNr
        {
            get
            {
                if (int.TryParse(settings.SelectedDeviceNumber, out int result))
                    return result;
                return 1;
            }
        }

        private bool IsInMultiAction;

        /// <summary>
        /// Reading this property has a side effect: once the global entry for this device is
        /// initialized, its input port replaces the saved port in settings before the name is
        /// resolved through Tools.GetPort.
        /// </summary>
        private string MidiIn
        {
            get
            {
                // If our device is connected already, it knows the ports best
                GlobalMCUItem item = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr);
                if (item?.IsInitialized ?? false)
                    settings.selectedMidiInPort = item.InPort;
                return Tools.GetPort(settings.selectedMidiInPort);
            }
        }

        /// <summary>
        /// Same pattern as MidiIn for the output port, again overwriting the saved output port when
        /// the device entry is initialized.
        /// </summary>
        private string MidiOut
        {
            get
            {
                // If our device is connected already, it knows the ports best
                GlobalMCUItem item = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr);
                if (item?.IsInitialized ?? false)
                    settings.selectedMidiOutPort = item.OutPort;
                return Tools.GetPort(settings.selectedMidiOutPort);
            }
        }

        // line, button
        private int Row;
        /// <summary>
        /// Filled together with Row by Tools.SetPosition in the constructor from the payload's
        /// position data.
        /// </summary>
        private int Column;

        /// <summary>
        /// Gates port-change handling, so the port and device lists are rebuilt and sent only while
        /// this flag is true.
        /// </summary>
        private bool IsVisibleInPropertyInspector = false;

        // What time was the key released
        private DateTime PressReleaseTime = DateTime.MinValue;

        /// <summary>
        /// True only while the constructor body runs; it is reset after the try/catch, so it is
        /// cleared even when construction throws.
        /// </summary>
        private bool ConstructorRunning = false;

        private bool disposedValue;

        #region CollapsableBoxes

        private CollapsableBoxHandler collapsableHandler;

        #endregion

        #region Selector (Pan/Select/Trim, that is not volume/fader)

        private bool _isRotated = false;

        /// <summary>
        /// Switch names that count as channel selection for the selector logic; the entries are
        /// matched as exact strings.
        /// </summary>
        private List<string> SelectionSwitches = new()
        {
            "Ch.1Sel","Ch.2Sel","Ch.3Sel","Ch.4Sel","Ch.5Sel","Ch.6Sel","Ch.7Sel","Ch.8Sel","Ch.SelectedSelPlus","Ch.SelectedSelMinus","Ch.SelectedSelPlusMinus"
        };

        private bool isSelector = false;

        private bool _isPressed = false;

        private Thread SelectorThread = null;

        private CancellationTokenSource SelectorThreadToken = null;

        /// <summary>
        /// Selector delay in milliseconds, matching the 700 ms default used for ItemSelectionTime.
        /// </summary>
        private double SelectorDelay = 700;

        #endregion

        #region RotateWP (Pan/Select/Trim, that is not volume/fader)

        private Thread RotateThread = null;
        private CancellationTokenSource RotateThreadToken = null;

        #endregion

        #region Touch_Fader

        private bool isRotatedTouch = false;

        private bool isFirstRotatedTouch;

        private Thread FaderTouchThread = null;

        private CancellationTokenSource FaderTouchThreadToken = null;

        private int FaderTouchSwitch = 0;

        private bool FaderTouchOnSelectedChannel = false;

        private object FaderTouchLock = new object();

        #endregion

        /// <summary>
        /// A 100 by 100 square anchored at the top-left corner of the canvas.
        /// </summary>
        private SKRect LeftIconRectangle = SKRect.Create(0, 0, 100, 100);

        #region SaveThread

        private Thread SaveThread = null;

        private CancellationTokenSource SaveThreadToken = null;

        /// <summary>
        /// These Saved lists and strings cache the option lists and values last prepared for the
        /// property inspector, one list per dropdown.
        /// </summary>
        private List<DisplayMidiItem> SavedMidiInPort = new();
        private List<DisplayMidiItem> SavedMidiOutPort = new();
        private List<DisplayMidiItem> SavedHalfKnobDesign = new();
        private List<DisplayMidiItem> SavedRotateText = new();
        private List<DisplayMidiItem> SavedRotateWPText = new();
        private List<DisplayMidiItem> SavedFaderType = new();
        private List<DisplayMidiItem> SavedPress_Area = new();
        private List<DisplayMidiItem> SavedPress_Function = new();
        private List<DisplayMidiItem> SavedDeviceNumber = new();
        private List<DisplayMidiItem> SavedRotate_Function = new();
        private List<DisplayMidiItem> SavedRotate_Area = new();
        private List<DisplayMidiItem> SavedRotateWP_Area = new();
        private List<DisplayMidiItem> SavedRotateWP_Function = new();
        private List<DisplayMidiItem> Savedlayout = new();
        private string SavedRotate_TranslationFileFilename = null;
        private string SavedRotateWP_TranslationFileFilename = null;
        private List<DisplayMidiItem> SavedTap_Area = new();
        private List<DisplayMidiItem> SavedTap_Function = new();
        private List<DisplayMidiItem> SavedTap_Left_Area = new();
        private List<DisplayMidiItem> SavedTap_Left_Function = new();
        private List<DisplayMidiItem> SavedTitlePosition = new();


        private string TextColor = string.Empty;
        private string TextFont = string.Empty;

        #endregion

        #region Global settings

        private bool GlobalSettingsInitialized = false;

        private bool IgnoreGlobalSettings = false;

        #endregion

        /// <summary>
        /// Area names listed here are left out of the selectable areas for this dial.
        /// </summary>
        private List<string> excluedAreas = new()
        {
            "Time Display",
            "Assignment Display"
        };

        private List<string> excludedFunctions = null;

        /// <summary>
        /// Fader, rotary and pair button types are excluded from the press action, because a press
        /// sends a single button event.
        /// </summary>
        private List<MCUButtonCommand.eButtonType> Press_ExcludedButtonTypes = new()
        {
            MCUButtonCommand.eButtonType.Fader,
            MCUButtonCommand.eButtonType.Rotary,
            MCUButtonCommand.eButtonType.Pair
        };

        /// <summary>
        /// The two string values "0" and "1" are treated as entries that are not dB values.
        /// </summary>
        private readonly List<string> NondBEntries = new() { "0", "1" };

        private bool selectedChannelShown = false;
        /// <summary>
        /// -1 means no selected channel has been shown yet.
        /// </summary>
        private int ShownSelectedChannel = -1;

        #endregion private members

        //---------------------------------------------------
        //          Constructor
        //---------------------------------------------------
        public PluginActionDialMCU(SDConnection connection, InitialPayload payload) : base(connection, payload)
        {
            // Any exception is logged with the context id and swallowed, so a failing step leaves
            // the instance only partly set up.
            try
            {
                ConstructorRunning = true;

                CurrentVersion = payload.DeviceInfo.Plugin.Version;

                StreamDeckLogger.MyLogger.LogFirstStart(payload, "Midi");

                Stopwatch sw = new Stopwatch();
                sw.Start();

                // Fills Row, Column, the multi-action flag and the position text through ref
                // parameters; the logging below already uses ButtonPosition.
                Tools.SetPosition(payload, ref Row, ref Column, ref IsInMultiAction, ref ButtonPosition);
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:Constructor start [{connection.ContextId} {ButtonPosition}]");

                // Global settings are set up first, because the device number, port lookup and the
                // IsReceived check below depend on them.
                GlobalSettings.Initialize(connection);

                // Every start reported here is paired with ReportConstructorEnd at the end of a
                // successful run.
                Throttler.Throttle.ReportConstructor();
                MCUFileController.InitializeMCUFiles();
                dbCurveController.Initialize();
                FaderFileController.Initialize();
                VPotFileController.Initialize();
                VersionController.Initialize();

                BackgroundScriptController.AddSDConnection(connection);

                //---------------------------------------------------
                //          Settings loading
                //---------------------------------------------------
                if ((payload.Settings == null) || (payload.Settings.Count == 0))
                {
                    // New instance
                    settings = PluginSettings_DialMCU.CreateDefaultSettings();
                    // A new instance gets default settings, and Dial_Common is built with those
                    // same defaults.
                    dial_common = new Dial_Common(connection, settings, new Action(TriggerShow), true);
                    NewInstance = true;
                }
                else
                {
                    // Settings for existance
                    settings = payload.Settings.ToObject<PluginSettings_DialMCU>();
                    dial_common = new Dial_Common(connection, settings, new Action(TriggerShow), true);
                    // Marks that dials with stored settings exist before the stored values are
                    // migrated.
                    GlobalSettings.SetExistingButtonsPresent();

                    // Migration runs before anything reads the settings, so ports, step types and
                    // icons are already in their current form.
                    MigrateSettings();
                }

                // If global settings have already been received, we need to handle them now. 
                if (GlobalSettings.IsReceived)
                    GlobalSettingsChanged(true);
                // The handler is called directly first when global settings already arrived,
                // because subscribing alone would miss that earlier event.
                GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;

                collapsableHandler = new CollapsableBoxHandler(settings);

                // Must exist before ConnectMidi, which passes the new connections to it through
                // Update_Connections.
                mackie_Common = new Mackie_Common(connection.ContextId);


                // The redraw thread has to be running before the first TriggerShow below.
                StartQueues();

                // Registers this context with the layout file, and LayoutFileChanged is called
                // when that file changes.
                LayoutFileController.AttachToLayoutFile(Connection.ContextId, GetLayout(), LayoutFileChanged);

                // Opens both MIDI connections from the resolved ports for DeviceNr and passes them
                // to mackie_Common and dial_common.
                ConnectMidi();
                HandleKnownPaths();
                InitializeMackieLayout();

                // Layout and commands are attached only after the connections exist, and the
                // fader/vpot and translation files follow them.
                dial_common.HandleMCULayout(MCUFileController_FilesChangedEvent);
                dial_common.AttachCommands();

                dial_common.HandleFaderVpotAttachement(FaderConfigFileChanged, VpotConfigFileChanged);
                dial_common.HandleTranslationAttachement(null);


                GetDisplayObject();

                AddStreamDeckEvents();

                // Visibility is set up first, then one redraw is queued so the dial shows its
                // initial state.
                ShowHideThings();
                TriggerShow();

                // Subscribed last, so a restore event cannot reach a half-built instance.
                GlobalSettings.MidiStateRestoredEvent += MidiStateRestored;

                sw.Stop();
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:Constructor end [{connection.ContextId} Elapsed:{sw.Elapsed.TotalMilliseconds.ToString(CultureInfo.CurrentCulture)} ms]");
                Throttler.Throttle.ReportConstructorEnd();
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"DialMCU:Constructor [{Connection.ContextId}:Exception:{ex.ToString()}]");
            }

            ConstructorRunning = false;
        }

        /// <summary>
        /// A missing version in stored settings counts as 0, which MigrateSettings treats as the
        /// oldest layout.
        /// </summary>
        public int iVersion => settings.Version ?? 0;

        private void MigrateSettings()
        {
            // Only settings stored without a version get these fills; each one applies only where
            // the field is empty, so values the user already set are kept.
            if (iVersion == 0)
            {
                if (string.IsNullOrWhiteSpace(settings.Tap_Right_selectedArea)) settings.Tap_Right_selectedArea = "None";
                if (string.IsNullOrWhiteSpace(settings.Press_OnIconImage)) settings.Press_OnIconImage = settings.Press_OnIconPath;
                if (string.IsNullOrWhiteSpace(settings.Press_OffIconImage)) settings.Press_OffIconImage = settings.Press_OffIconPath;
                if (string.IsNullOrWhiteSpace(settings.RotateWP_showItemSelectionTime))
                {
                    settings.RotateWP_showItemSelectionTime = "700";
                }

                if (string.IsNullOrWhiteSpace(settings.RotateWP_selectedSelectOption)) settings.RotateWP_selectedSelectOption = "No";

                // Saved port names that contain "_::" have that part replaced with
                // "Plugin-Internal Port ", so the names match the port names used now.
                if (settings.selectedMidiOutPort?.Contains("_::") ?? false)
                {
                    settings.selectedMidiOutPort = settings.selectedMidiOutPort.Replace("_::", "Plugin-Internal Port ");
                }

                if (settings.selectedMidiInPort?.Contains("_::") ?? false)
                {
                    settings.selectedMidiInPort = settings.selectedMidiInPort.Replace("_::", "Plugin-Internal Port ");
                }

                // An empty left-tap area becomes "Same" and takes over the press icons and icon
                // flags; the right tap's large-icon flag is copied from press as well.
                if (string.IsNullOrWhiteSpace(settings.Tap_Left_selectedArea))
                {
                    settings.Tap_Left_selectedArea = "Same";
                    settings.Tap_Left_OffIconImage = settings.Press_OffIconImage;
                    settings.Tap_Left_OffIconPath = settings.Press_OffIconPath;
                    settings.Tap_Left_OnIconImage = settings.Press_OnIconImage;
                    settings.Tap_Left_OnIconPath = settings.Press_OnIconPath;
                    settings.Tap_Left_ShowStateIcon = settings.Press_ShowStateIcon;
                    settings.Tap_Left_ShowLargeIcons = settings.Press_ShowLargeIcons;
                    settings.Tap_Right_ShowLargeIcons = settings.Press_ShowLargeIcons;
                }
            }

            // This fill and the two step-type fills below run for every version, but only when the
            // field is empty.
            if (string.IsNullOrWhiteSpace(settings.Rotate_SelectedTitlePosition)) settings.Rotate_SelectedTitlePosition = "Org";

            // A stored step of "0" means variable steps: with a maximum of 127 the step becomes
            // "1", and with a maximum of 16383 it becomes "128". Any other stored step keeps its
            // value and is marked Fixed.
            if (string.IsNullOrWhiteSpace(settings.Rotate_SelectedStepType))
            {
                if (settings.Rotate_CC_Step == "0")
                {
                    settings.Rotate_SelectedStepType = "Variable";
                    settings.Rotate_CC_Step = (Tools.GetInt(settings.Rotate_CC_Max) <= 127) ? "1" : "128";
                }
                else
                {
                    settings.Rotate_SelectedStepType = "Fixed";
                }
            }

            // Same rule for the with-press rotation settings, using the RotateWP maximum.
            if (string.IsNullOrWhiteSpace(settings.RotateWP_SelectedStepType))
            {
                if (settings.RotateWP_CC_Step == "0")
                {
                    settings.RotateWP_SelectedStepType = "Variable";
                    settings.RotateWP_CC_Step = (Tools.GetInt(settings.RotateWP_CC_Max) <= 127) ? "1" : "128";
                }
                else
                {
                    settings.RotateWP_SelectedStepType = "Fixed";
                }
            }


        }

        private void StartQueues()
        {
            // The token is passed in as the thread start parameter, and the source is kept in
            // ShowToken so the show loop can be cancelled later.
            ShowToken = new CancellationTokenSource();
            ShowThread = new Thread(Queue_show_Processor2);
            ShowThread.Start(ShowToken.Token);
        }

        private void DisconnectMidi()
        {
            // Both connections are created together in ConnectMidi, so one null check covers both.
            if (midiConnection != null)
            {
                // These locals hide the MidiIn/MidiOut properties, so the log lines do not run the
                // property getters that rewrite settings.
                string MidiIn = midiConnection.MidiIn;
                string MidiOut = midiConnection.MidiOut;
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:DisconnectMidi [{Connection.ContextId} disconnecting {MidiIn}/{MidiOut}]");

                // Handlers are removed before Dispose so that no event from the old connection
                // reaches this instance afterwards.
                midiSelectedConnection.LCDReceivedEvent -= MidiConnection_SelectedLCDReceivedEvent;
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

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:DisconnectMidi [{Connection.ContextId} disconnected {MidiIn}/{MidiOut}]");
            }
        }

        private void ConnectMidi()
        {

            // Reconnecting always tears down the old pair first, so handlers are never attached
            // twice.
            if (midiConnection != null)
                DisconnectMidi();

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:ConnectMidi [{Connection.ContextId} connecting {MidiIn}/{MidiOut}]");

            // Each mention of MidiIn/MidiOut runs the getter again and may refresh the saved ports
            // from the global device entry. The selected-channel connection gets its own LCD
            // handler and the selected-channel state event.
            midiSelectedConnection = new(Connection.ContextId, DeviceNr, MidiIn, MidiOut, UserSettings.FaderTimeout, UserSettings.IsExtender, true);
            midiSelectedConnection.LCDReceivedEvent += MidiConnection_SelectedLCDReceivedEvent;
            midiSelectedConnection.AssignmentReceivedEvent += MidiConnection_AssignmentReceivedEvent;
            midiSelectedConnection.FaderReceivedEvent += MidiConnection_FaderReceivedEvent;
            midiSelectedConnection.SwitchReceivedEvent += MidiConnection_SwitchReceivedEvent;
            midiSelectedConnection.TimeReceivedEvent += MidiConnection_TimeReceivedEvent;
            midiSelectedConnection.VUReceivedEvent += MidiConnection_VUReceivedEvent;
            midiSelectedConnection.VpotReceivedEvent += MidiConnection_VpotReceivedEvent;
            midiSelectedConnection.SelectedChannel_StateChangedEvent += MidiConnection_SelectedChannel_StateChangedEvent;

            // The plain connection shares most handlers with the selected one, but uses its own
            // LCD handler and the port-state event instead of the selected-channel event.
            midiConnection = new(Connection.ContextId, DeviceNr, MidiIn, MidiOut, UserSettings.FaderTimeout, UserSettings.IsExtender, true);
            midiConnection.LCDReceivedEvent += MidiConnection_LCDReceivedEvent;
            midiConnection.AssignmentReceivedEvent += MidiConnection_AssignmentReceivedEvent;
            midiConnection.FaderReceivedEvent += MidiConnection_FaderReceivedEvent;
            midiConnection.SwitchReceivedEvent += MidiConnection_SwitchReceivedEvent;
            midiConnection.TimeReceivedEvent += MidiConnection_TimeReceivedEvent;
            midiConnection.VUReceivedEvent += MidiConnection_VUReceivedEvent;
            midiConnection.VpotReceivedEvent += MidiConnection_VpotReceivedEvent;
            midiConnection.MidiPorts_StateChangedEvent += MidiConnection_MidiPorts_StateChangedEvent;

            // The helpers must be given the new pair, or they would keep using the connections
            // that were just disposed.
            mackie_Common.Update_Connections(midiConnection, midiSelectedConnection);
            dial_common.UpdateConnections(midiConnection, midiSelectedConnection);

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:ConnectMidi [{Connection.ContextId} connected {MidiIn}/{MidiOut}]");
        }

        /// <summary>
        /// The port, direction and existence arguments are not used; any port change rebuilds all
        /// lists while the inspector is shown.
        /// </summary>
        private void MidiConnection_MidiPorts_StateChangedEvent(string port, bool isInput, bool portExists)
        {
            if (IsVisibleInPropertyInspector)
            {
                // This way the visual state of the settings will be correct
                PrepareMidiOutPort();
                PrepareMidiInPort();
                PrepareDeviceList();

                SendToPI();
            }
        }

        private void MidiConnection_SelectedChannel_StateChangedEvent()
        {
            // The else-if chain stops at the first active section bound to the selected track, so
            // a selection change causes at most one redraw.
            if (dial_common.IsSectionActive("Rotate") && (dial_common.RotateCommand?.IsForSelectedTrack ?? false))
            {
                TriggerShow();
            }
            else if (dial_common.IsSectionActive("RotateWP") && (dial_common.RotateWPCommand?.IsForSelectedTrack ?? false))
            {
                TriggerShow();
            }
            else if (dial_common.IsSectionActive("Press") && (dial_common.PressCommand?.IsForSelectedTrack ?? false))
            {
                TriggerShow();
            }
            else if (dial_common.IsSectionActive("Tap_Left") && (dial_common.TapLeftCommand?.IsForSelectedTrack ?? false))
            {
                TriggerShow();
            }
            else if (dial_common.IsSectionActive("Tap_Right") && (dial_common.TapRightCommand?.IsForSelectedTrack ?? false))
            {
                TriggerShow();
            }
        }

        private void MidiConnection_VpotReceivedEvent(MCUVPot pot)
        {
            if (dial_common.IsSectionActive("Rotate") && (dial_common.RotateCommand?.IsVpot ?? false))
            {
                // A vpot redraws the dial when its track matches the command's track, or when the
                // command follows the selected track and the vpot is on it.
                if ((pot.Track == dial_common.RotateCommand?.Track) || ((dial_common.RotateCommand?.IsForSelectedTrack ?? false) && pot.OnSelectedTrack))
                {
                    TriggerShow();
                    // The return makes sure a vpot that matches both Rotate and RotateWP triggers
                    // only one redraw.
                    return;
                }
            }

            if (dial_common.IsSectionActive("RotateWP") && (dial_common.RotateWPCommand?.IsVpot ?? false))
            {
                if ((pot.Track == dial_common.RotateWPCommand?.Track) || ((dial_common.RotateWPCommand?.IsForSelectedTrack ?? false) && pot.OnSelectedTrack))
                {
                    TriggerShow();
                    return;
                }
            }
        }

        private void MidiConnection_VUReceivedEvent(MCUVU vu)
        {
            // Meter updates redraw only when Rotate is active, drives a fader and VU meter display
            // is turned on; other sections ignore meters.
            if ((dial_common.IsSectionActive("Rotate") && (dial_common.RotateCommand?.IsFader ?? false)) && settings.Rotate_VUMeterDisplay)
            {
                if ((vu.Track == dial_common.RotateCommand?.Track) || ((dial_common.RotateCommand?.IsForSelectedTrack ?? false) && vu.OnSelectedTrack))
                {
                    TriggerShow();
                }
            }
        }

        private void MidiConnection_TimeReceivedEvent()
        {
            // Time updates redraw only when the press command shows time; unlike the other
            // handlers, no section-active check is made here.
            if (dial_common.PressCommand?.IsTime ?? false)
            {
                TriggerShow();
            }
        }
    }
}
