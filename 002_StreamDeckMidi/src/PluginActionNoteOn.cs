using BarRaider.SdTools;
using Midi.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeck_Midi.Script;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using static StreamDeck_Midi.LatchDataV2;
using static System.Net.Mime.MediaTypeNames;

namespace StreamDeck_Midi
{
    [PluginActionId("se.torrenia.midi.noteon")]
    public class PluginActionNoteOn : KeypadBase
    {
        #region Private member variables

        private PluginSettings settings;
        private string CurrentVersion;

        private Midi.Connection midiConnection;
        private ExpressionFile MyExpressionFile;
        
        private string ButtonPosition;
        private bool IsInMultiAction;
        private int Row;
        private int Column;
        private bool NewInstance = false;
        private bool ConstructorRunning;
        private TranslationFileEntry MyCycleTranslationFile = null;
        /// <summary>
        /// Falls back to 1 when the channel text does not parse. Defaults store "0", which parses
        /// and is used as 0.
        /// </summary>
        private int Channel
        {
            get
            {
                if (int.TryParse(settings.selectedMidiChannel,out var result))
                    return result;
                else
                    return 1;
            }
        }
        /// <summary>
        /// Maps the note-off velocity setting: a number is used as is, "on" gives -1 (send note on
        /// with velocity 0), anything else gives null (reuse the note's velocity).
        /// </summary>
        private int? offVelocity
        {
            get
            {
                if (int.TryParse(settings.selectedNoteOffVelocity, out var result))
                    return result;
                else if (settings.selectedNoteOffVelocity == "on")
                    return -1;
                else        
                    return null;    
            }
        }
        /// <summary>
        /// 0 or 1; mirrors the on/off look of the key and decides whether a toggle press sends on
        /// or off.
        /// </summary>
        private int state = 0;
        private int setValueAtKeyRelease = 0;
        private DateTime PressedTime = DateTime.MinValue;
        private bool KeyIsPressed = false;
        private bool IsSending = false;
        /// <summary>
        /// Starts at 999, above the two key states, so it matches no real state.
        /// </summary>
        private uint LatestState = 999;


        private Throttler.ImageThrottler imageThrottler;
        private Throttler.TitleThrottler titleThrottler;
        private Throttler.StateThrottler stateThrottler;
        Throttler.MessageQueue<EventData> messageQueue;

        private string savedTranslationFileFilename = null;
        private string savedIconText = null;
        private List<DisplayMidiItem> SavedNoteDropdownType = null;
        private List<DisplayMidiItem> SavedMidiInPort = null;
        private List<DisplayMidiItem> SavedMidiOutPort = null;
        private List<DisplayMidiItem> SavedNoteListNotes = null;
        private List<DisplayMidiItem> SavedlatchGroup = null;

        private bool IsVisibleInPropertyInspector;
        private string MidiIn => Tools.GetPort(settings.selectedMidiInPort);
        private string MidiOut => Tools.GetPort(settings.selectedMidiOutPort);
        private List<string> ArticulationTypesWithFileField = new List<string>() { "ACub", "ALog" };
        private class EventData
        {
            public object Message { get; set; }
            public List<string> EventChain { get; set; }
        }

        #endregion


        #region Public Methods
        /// <summary>
        /// If anything throws, the error is logged and ConstructorRunning is cleared so key presses
        /// are not blocked forever; later steps may not have run.
        /// </summary>
        public PluginActionNoteOn(SDConnection connection, InitialPayload payload) : base(connection, payload)
        {
            try
            {
                ConstructorRunning = true;
                this.CurrentVersion = payload.DeviceInfo.Plugin.Version;
                StreamDeckLogger.MyLogger.LogFirstStart(payload, "Midi"); 
                Tools.SetPosition(payload, ref Row, ref Column, ref IsInMultiAction, ref ButtonPosition);
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:Constructor start [{connection?.ContextId} {ButtonPosition}]");
                Stopwatch sw = new Stopwatch();
                sw.Start();
                Throttler.Throttle.ReportConstructor();
            
                imageThrottler = new Throttler.ImageThrottler(connection, ButtonPosition);
                titleThrottler = new Throttler.TitleThrottler(connection, ButtonPosition);

                GlobalSettings.Initialize(connection);
                ListOptionsFileController.Initialize();
                VersionController.Initialize();

                BackgroundScriptController.AddSDConnection(connection);

                if (payload.Settings == null || payload.Settings.Count == 0)
                {
                    settings = PluginSettings.CreateDefaultSettings();
                    settings.pluginVersion = CurrentVersion;
                    this.SetSelectedButton("buttonTypePush");
                    settings.button1icon = false;
                    settings.button2icons = true;
                    NewInstance = true;
                }
                else
                {
                    settings = payload.Settings.ToObject<PluginSettings>();
                    settings.pluginVersion = CurrentVersion;

                    if (string.IsNullOrWhiteSpace(settings.selectedMidiChannel))
                    {
                        // A missing channel marks settings from the earlier long-named format;
                        // they are converted, migrated and saved once so later starts skip this.
                        ConvertOldSettings(payload); 
                        MigrateSettings();
                        SaveSettings();
                    }

                    GlobalSettings.SetExistingButtonsPresent();
                }

                // Global settings that arrive before this key subscribes would be missed, so they
                // are applied now. The constructor flag stops ConnectMidi, which runs a few lines
                // later anyway.
                if (GlobalSettings.IsReceived) GlobalSettingsChanged(true);
                GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;

                // The queue and MIDI connection must exist before SetInitState, which reads note
                // state from the connection.
                stateThrottler = new Throttler.StateThrottler(connection, ButtonPosition);
                StartQueues();
                ConnectMidi();

                IntializeFilePaths();
                PrepareTranslationFileName();
                HandleAttachementToLatchGroup();
                HandleAttachementToExpressionMaps();
                // Saves only when the loaded profile still held stored dropdown lists.
                if (ClearDropdowns()) SaveSettings();

                AddStreamDeckEvents();
                // Compares the first note's current MIDI state with the state Stream Deck shows
                // and corrects the key if they differ.
                SetInitState(payload.State);

                GlobalSettings.MidiStateRestoredEvent += MidiStateRestored;

                sw.Stop();
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:Constructor end [{connection.ContextId} {LogSpec()} - {ButtonPosition} Elapsed:{sw.Elapsed.TotalMilliseconds.ToString(Thread.CurrentThread.CurrentCulture)} ms]");
                Throttler.Throttle.ReportConstructorEnd();
                ConstructorRunning = false;
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"NoteOn:Constructor [{Connection.ContextId}:Exception:{ex.ToString()}]");
                ConstructorRunning = false;
            }
        }

        /// <summary>
        /// Replaces the "_::" prefix in stored port names with "Plugin-Internal Port " so those
        /// ports can be found again.
        /// </summary>
        private void MigrateSettings()
        {
            // Some older versions have a weird name for the Ouput Port, causing it not to start
            if (settings.selectedMidiOutPort?.Contains("_::") ?? false)
            {
                settings.selectedMidiOutPort = settings.selectedMidiOutPort.Replace("_::", "Plugin-Internal Port ");
            }
            if (settings.selectedMidiInPort?.Contains("_::") ?? false)
            {
                settings.selectedMidiInPort = settings.selectedMidiInPort.Replace("_::", "Plugin-Internal Port ");
            }
        }

        /// <summary>
        /// Only the first note is used: any non-zero stored value counts as on. With an empty
        /// NoteList the state stays 0.
        /// </summary>
        private void SetInitState(uint buttonState)
        {
            // Multiple notes not really handled here, only look at 1st one
            List<NoteData> myNodeData = GetNoteData2();
            if (myNodeData.Count > 0)
            {
                int res = midiConnection.GetState_Note(Channel, myNodeData[0].Key);
                state = res == 0 ? 0 : 1;
            }
               
            if (state != buttonState)
                SetState(state, true);
        }

        /// <summary>
        /// Copies the old long-named settings into the new short-named class. It only runs when the
        /// old channel is set, so an empty old record keeps the defaults already loaded.
        /// </summary>
        private void ConvertOldSettings(InitialPayload payload)
        {
            PluginSettings_Old oldSetting = payload.Settings.ToObject<PluginSettings_Old>();
            if (!string.IsNullOrWhiteSpace(oldSetting.selectedMidiChannel))
            {
                settings = PluginSettings.CreateDefaultSettings();
                settings.pluginVersion = CurrentVersion;
                settings.articulationFile = oldSetting.articulationFile;
                settings.articulationFileFilename = oldSetting.articulationFileFilename;
                settings.articulationFileFullPath = oldSetting.articulationFileFullPath;
                settings.button1icon = oldSetting.button1icon;
                settings.button2icons = oldSetting.button2icons;
                settings.buttonTypeCycle = oldSetting.buttonTypeCycle;
                settings.buttonTypeHold = oldSetting.buttonTypeHold;
                settings.buttonTypeLatch = oldSetting.buttonTypeLatch;
                settings.buttonTypePush = oldSetting.buttonTypePush;
                settings.buttonTypeToggle = oldSetting.buttonTypeToggle;
                settings.currentCycleStep = oldSetting.currentCycleStep;
                settings.cycletranslationFile = oldSetting.cycletranslationFile;
                settings.CycleType = oldSetting.CycleType;
                settings.enableLogging = oldSetting.enableLogging;
                settings.latchGroup = oldSetting.latchGroup?.ToList();  
                settings.latchgroupnew = oldSetting.latchgroupnew;
                settings.MidiInPort = oldSetting.MidiInPort?.ToList();
                settings.MidiOutPort = oldSetting.MidiOutPort?.ToList();
                settings.noIconText = oldSetting.noIconText;
                settings.NoteDropdownType = oldSetting.NoteDropdownType?.ToList();
                settings.removeButton = oldSetting.removeButton.GetValueOrDefault();
                settings.selectedCycleType = oldSetting.selectedCycleType;
                settings.selectedLatchGroup = oldSetting.selectedLatchGroup;
                settings.selectedMidiChannel = oldSetting.selectedMidiChannel;
                settings.selectedMidiInPort = oldSetting.selectedMidiInPort;
                settings.selectedMidiOutPort = oldSetting.selectedMidiOutPort;
                settings.selectedNoteDropdownType = oldSetting.selectedNoteDropdownType;
                settings.selectedNoteOffVelocity = oldSetting.selectedNoteOffVelocity;
                settings.showArticulation = oldSetting.showArticulation;
                settings.showCycle = oldSetting.showCycle;
                settings.showIconSelection = oldSetting.showIconSelection;
                settings.showLatchGroup = oldSetting.showLatchGroup;
                settings.showMidiIn = oldSetting.showMidiIn;
                settings.showNoIconSelection = oldSetting.showNoIconSelection;
                settings.showNonCycle = oldSetting.showNonCycle;
                settings.showTranslationFile = oldSetting.showTranslationFile;
                settings.translationFile = oldSetting.translationFile;
                settings.translationFileFilename = oldSetting.translationFileFilename;
                settings.translationFileFullPath = oldSetting.translationFileFullPath;

                if (string.IsNullOrWhiteSpace(settings.selectedMidiInPort))
                    settings.selectedMidiInPort = Midi.MidiController.NoMidiInput;

                // With no middle-C option and no articulation flag, C3 is assumed so the chain
                // below always picks a type.
                if (!oldSetting.middleC3 && !oldSetting.middleC4 && !oldSetting.middleC5 && !oldSetting.articulation)
                    oldSetting.middleC3 = true;

                if (string.IsNullOrWhiteSpace(settings.selectedNoteDropdownType))
                {
                    if (oldSetting.articulation) // Was this one
                        settings.selectedNoteDropdownType = "AGen";
                    else if (oldSetting.middleC4)
                        settings.selectedNoteDropdownType = "C4";
                    else if (oldSetting.middleC5)
                        settings.selectedNoteDropdownType = "C5";
                    else
                        settings.selectedNoteDropdownType = "C3";

                }
                if (string.IsNullOrWhiteSpace(settings.selectedCycleType))
                    settings.selectedCycleType = "Stop";

                if (string.IsNullOrWhiteSpace(settings.selectedLatchGroup))
                    settings.selectedLatchGroup = LatchDataV2.DefaultGroupName;

                // At least one icon mode must be set; with neither, one icon is chosen.
                if (!settings.button1icon && !settings.button2icons)
                {
                    settings.button1icon = true;
                    settings.button2icons = false;
                }

                if (string.IsNullOrWhiteSpace(settings.selectedNoteOffVelocity))
                    settings.selectedNoteOffVelocity = "same";

                // Older records kept up to five fixed key slots; these become NoteList rows. The
                // first slot is always taken, the rest only when shown.
                if (oldSetting.NoteList != null && oldSetting.NoteList.Count > 0)
                {
                    settings.NoteList = oldSetting.NoteList.ToList();
                }
                else
                {
                    settings.NoteList = new List<NoteEntry>();  
                    settings.NoteList.Add(new NoteEntry() { SelectedNote = oldSetting.selectedMidiKey, SelectedVelocity = oldSetting.selectedMidiVelocity } );
                    if (oldSetting.showMidiKey2)
                        settings.NoteList.Add(new NoteEntry() { SelectedNote = oldSetting.selectedMidiKey2, SelectedVelocity = oldSetting.selectedMidiVelocity2 });
                    if (oldSetting.showMidiKey3)
                        settings.NoteList.Add(new NoteEntry() { SelectedNote = oldSetting.selectedMidiKey3, SelectedVelocity = oldSetting.selectedMidiVelocity3 });
                    if (oldSetting.showMidiKey4)
                        settings.NoteList.Add(new NoteEntry() { SelectedNote = oldSetting.selectedMidiKey4, SelectedVelocity = oldSetting.selectedMidiVelocity4 });
                    if (oldSetting.showMidiKey5)
                        settings.NoteList.Add(new NoteEntry() { SelectedNote = oldSetting.selectedMidiKey5, SelectedVelocity = oldSetting.selectedMidiVelocity5 });
                }
            }
        }

        private void IntializeFilePaths()
        {
            bool ShouldSave = false;
            string myFull = Tools.ReplaceKnownPaths(settings.articulationFileFullPath, true); // StreamDeck-* expression files are allowed to be moved by the user
            if (myFull != settings.articulationFileFullPath)
            {
                settings.articulationFileFullPath = myFull;
                ShouldSave = true;
            }

            myFull = Tools.ReplaceKnownPaths(settings.translationFileFullPath, true); // StreamDeck-* translation files are allowed to be moved by the user
            if (myFull != settings.translationFileFullPath)
            {
                settings.translationFileFullPath = myFull;
                ShouldSave = true;
            }

            if (ShouldSave)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "NoteOn:IntializeFilePaths [" + Connection.ContextId + " Local paths updated, saving profile]");
                SaveSettings();
            }
        }

        /// <summary>
        /// Any earlier connection is closed and its handlers removed first, so a reconnect never
        /// leaves two connections feeding this key.
        /// </summary>
        private void ConnectMidi()
        {
            if (midiConnection != null)
            {
                DisconnectMidi();
            }  
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:ConnectMidi [{Connection.ContextId} connecting {this.MidiIn}/{this.MidiOut}]");
            midiConnection = new Midi.Connection(Connection.ContextId, this.MidiIn, this.MidiOut, true);
            midiConnection.NoteOnReceivedEvent += MidiConnection_NoteOnReceivedEvent;
            midiConnection.NoteOffReceivedEvent += MidiConnection_NoteOffReceivedEvent;
            midiConnection.MidiPorts_StateChangedEvent += PortChangedEvent;
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:ConnectMidi [{Connection.ContextId} connected {this.MidiIn}/{this.MidiOut}]");
        }

        private void DisconnectMidi()
        {
            if (midiConnection != null)
            {
                var MidiInOwn = midiConnection.MidiIn;
                var MidiOutOwn = midiConnection.MidiOut;
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:DisconnectMidi [{Connection.ContextId} disconnecting {MidiInOwn}/{MidiOutOwn}]");
                midiConnection.NoteOnReceivedEvent -= MidiConnection_NoteOnReceivedEvent;
                midiConnection.NoteOffReceivedEvent -= MidiConnection_NoteOffReceivedEvent;
                midiConnection.MidiPorts_StateChangedEvent -= PortChangedEvent;
                midiConnection.Dispose();
                midiConnection = null;
                
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:DisconnectMidi [{Connection.ContextId} disconnected {MidiInOwn}/{MidiOutOwn}]");
            }
        }
        /// <summary>
        /// Incoming notes are handled on this queue rather than on the MIDI thread; exceptions from
        /// a handler are logged and do not stop the queue.
        /// </summary>
        private void StartQueues()
        {
            messageQueue?.Dispose();
            messageQueue = new Throttler.MessageQueue<EventData>
                (
                    (evt) => 
                    {
                        try
                        {
                            if (evt?.Message is NoteOnMessage noteOn)
                            {
                                HandleNoteOnEvent(evt);
                            }
                            else if (evt?.Message is NoteOffMessage noteOff)
                            {
                                HandleNoteOffEvent(evt);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"NoteOn:MessageQueue handler [{Connection.ContextId}] Exception: {ex}");
                        }
                    }, 
                    false,
                    "NO-EventQueue-" + Connection.ContextId,
                    
                    (ex) => {
                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"NoteOn:MessageQueue onError [{Connection.ContextId}] {ex}");   
                         }
                ); 
        }

        private void HandleNoteOnEvent(EventData data)
        {
            try
            {
                if (!(data.Message is NoteOnMessage noteOn)) return;
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:HandleNoteOnEvent [{Connection.ContextId} InPort({MidiIn}) Channel({Channel}) Key({noteOn.Key}) Velocity({noteOn.Velocity})]");
                // When a translation file is active, incoming notes only select and show its
                // closest step; toggle and latch mirroring is skipped.
                if (settings.showTranslationFile && MyCycleTranslationFile != null)
                {
                    var step = MyCycleTranslationFile?.Steps.GetClosestStepOnReceive(noteOn.Key);
                    if (step != null)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:NoteOnReceivedEvent [{Connection.ContextId} InPort({MidiIn}) Channel({Channel}) Key({noteOn.Key}) Velocity({noteOn.Velocity}) StepEntry found ]");
                        settings.currentCycleStep = step;
                        ShowValue();
                    }
                } 
                
                else if (noteOn.Key == GetKey(settings.NoteList[0].SelectedNote) )
                {
                    if (settings.buttonTypeToggle)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:NoteOnReceivedEvent [{Connection.ContextId} IInPort({MidiIn}) Channel({Channel}) Key({noteOn.Key}) Velocity({noteOn.Velocity}) Togglebutton Note On ]");
                        if (KeyIsPressed) // Middle of the press, save the incomming value and set it after release is done (otherwise it will be overwritten by release)
                            setValueAtKeyRelease = noteOn.Velocity;
                        else
                        if (settings.button2icons)
                            SetState(noteOn.Velocity, true);
                        else
                            state = noteOn.Velocity > 0 ? 1 : 0;
                    } else if (settings.buttonTypeLatch)
                    {
                        // A latch whose first velocity is "0" is an off-only key and never lights
                        // up from incoming notes.
                        if (settings.NoteList.Count > 0 && settings.NoteList[0]?.SelectedVelocity != "0")
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:NoteOnReceivedEvent [{Connection.ContextId} InPort({MidiIn}) Channel({Channel}) Key({noteOn.Key}) Velocity({noteOn.Velocity}) Latchbutton Note On ]");
                            if (KeyIsPressed) // Middle of the press, save the incomming value and set it after release is done (otherwise it will be overwritten by release)
                                setValueAtKeyRelease = noteOn.Velocity;
                            else
                            {
                                // Mirrors a press: the rest of the group is reset before this key
                                // shows on.
                                LatchDataV2.ResetGroupState(settings.selectedLatchGroup, Connection.ContextId);
                                SetState(noteOn.Velocity, true);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) 
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:HandleNoteOnEvent [{Connection.ContextId} Exception: {ex}]");

            }

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "NoteOn:HandleNoteOnEvent [" + Connection.ContextId + " ended]");
        }
        private void HandleNoteOffEvent(EventData data)
        {

            if (!(data.Message is NoteOffMessage noteOff)) return;
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:HandleNoteOffEvent [{Connection.ContextId} InPort({MidiIn}) Channel({Channel}) Key({noteOff.Key}) Velocity({noteOff.Velocity})]");
            if (settings.buttonTypeToggle)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:NoteOffReceivedEvent [{Connection.ContextId} InPort({MidiIn}) Channel({Channel}) Key({noteOff.Key}) Velocity({noteOff.Velocity}) Togglebutton Note Off ]");
                // While the key is down the off is parked, because KeyReleased would overwrite a
                // state set now.
                if (KeyIsPressed) // Middle of the press, save the incomming value and set it after release is done (otherwise it will be overwritten by release)
                    setValueAtKeyRelease = 0;
                else
                {
                    SetState(0, true);
                }
            }
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:HandleNoteOffEvent [{Connection.ContextId} InPort({MidiIn}) Channel({Channel}) Key({noteOff.Key}) Velocity({noteOff.Velocity}) ended]");
        }
        private void MidiConnection_NoteOffSentEvent(NoteOffMessage message)
        {
        }
        private void MidiConnection_NoteOnSentEvent(NoteOnMessage message)
        {
        }
        /// <summary>
        /// Only note offs for the first configured note on this channel are queued; other keys in
        /// the list are ignored.
        /// </summary>
        private void MidiConnection_NoteOffReceivedEvent(NoteOffMessage message, List<string> eventChain)
        {
            if (message.Channel == Channel && message.Key == GetKey(settings.NoteList[0].SelectedNote))
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:NoteOffReceivedEvent [{Connection.ContextId} InPort({MidiIn}) Channel({Channel}) Key({message.Key}) Velocity({message.Velocity})]");
                // The event chain is copied so later changes by the sender do not affect the
                // queued item.
                messageQueue?.Enqueue(new EventData() { Message = message, EventChain = eventChain.ToList() });
            }
        }

        /// <summary>
        /// Note ons for any configured note on this channel are queued, and the handler narrows it
        /// down again.
        /// </summary>
        private void MidiConnection_NoteOnReceivedEvent(NoteOnMessage message, List<string> eventChain)
        {
            if (message.Channel == Channel && GetNoteList().Any(x => x == message.Key))
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:NoteOnReceivedEvent [{Connection.ContextId} InPort({MidiIn}) Channel({Channel}) Key({message.Key}) Velocity({message.Velocity})]");
                messageQueue?.Enqueue(new EventData() { Message = message, EventChain = eventChain.ToList() });
            }
        }

        /// <summary>
        /// Only Cubase and Logic types use an expression file; other types detach from any file
        /// still attached.
        /// </summary>
        private void HandleAttachementToExpressionMaps()
        {
            if (ArticulationTypesWithFileField.Contains(settings.selectedNoteDropdownType))
            {
                MyExpressionFile = ExpressionFileController.AttachToExpressionFile(Connection.ContextId, settings.selectedNoteDropdownType, settings.articulationFileFullPath, ExpressionFile_FileChanged);
            } else
            {
                if (MyExpressionFile != null)
                {
                    ExpressionFileController.DetachFromExpressionFile(Connection.ContextId, settings.articulationFileFullPath, ExpressionFile_FileChanged);
                    MyExpressionFile = null;    
                }
            }
        }

        /// <summary>
        /// Only rebuilds the note list when the inspector is open, since the list is not stored
        /// otherwise.
        /// </summary>
        public void ExpressionFile_FileChanged(ExpressionFile ef)
        {
            if (IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                     StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,$"NoteOn:ExpressionFile_Changed [{Connection.ContextId} '{ef?.FullPath}']");
                PrepareKeyDropdown(true);
                SendToPI();
            }    
        }
        
        private void HandleAttachementToLatchGroup()
        {
            if (settings.buttonTypeLatch)
                LatchDataV2.AttachToLatchGroup(Connection.ContextId, settings.selectedLatchGroup, LatchGroup_Reset, true);

        }

        /// <summary>
        /// Called for every member when any member resets the group; every key except the one
        /// passed in sends its offs and shows state 0.
        /// </summary>
        private void LatchGroup_Reset(string activeContextID)
        {
            if (Connection.ContextId != activeContextID)
            {
                // Some other instance got activated, shut me down
                SendAllOff2();
                SetState(0, true);
            }
        }

        /// <summary>
        /// showMidiIn is set from showCycle and then forced to true, so only the last assignment
        /// counts.
        /// </summary>
        private void ShowHideSection()
        {
            settings.ShowNewVersionMessage = GlobalSettings.CheckIfUpdatedVersionIsAvailable(CurrentVersion, out string message);
            settings.versionMessage = settings.ShowNewVersionMessage ? message : string.Empty;
            settings.showCycle = settings.buttonTypeCycle;
            settings.showMidiIn = settings.showCycle;
            settings.showNonCycle = !settings.showCycle;
            settings.showLatchGroup = settings.buttonTypeLatch;
            settings.showTranslationFile = MidiIn != Midi.MidiController.NoMidiInput;
            settings.showMidiIn = true;
        }

        /// <summary>
        /// true if something has changed
        /// </summary>
        /// <returns></returns>
        private bool ShowHideIconSelection()
        {
            bool oldValue = settings.showIconSelection;
            settings.showIconSelection = (settings.buttonTypeHold ||
                                         settings.buttonTypeLatch ||
                                         settings.buttonTypeToggle) &&
                                         (!settings.showTranslationFile || MyCycleTranslationFile == null);
            settings.showNoIconSelection = !settings.showIconSelection;
            if (settings.showNoIconSelection)
            {
                if (settings.showTranslationFile && MyCycleTranslationFile != null)
                    settings.noIconText = "Icons are controlled by the translation file.";
                else
                    settings.noIconText = "For Push buttons, only 1 icon is used"; 
            }
            return (oldValue != settings.showIconSelection);
        }
        /// <summary>
        /// Articulation types start at full velocity: only rows still at the 64 default move to
        /// 127, chosen values are kept.
        /// </summary>
        private void SetArticulationVelocity2()
        {
            if (settings.selectedNoteDropdownType.StartsWith("A"))
            {
                foreach (var e in settings.NoteList)
                {
                    if (e.SelectedVelocity == "64")
                    {
                        e.SelectedVelocity = "127";
                    }
                }
            } 
            
        }

        private void RemoveKey2(int idxToRemove)
        {
            settings.NoteList.RemoveAt(idxToRemove);   
        }

        /// <summary>
        /// Adds a row only when the "+" comes from the last row; any other index does nothing.
        /// </summary>
        private void AddKey2(int idxToAdd)
        {
            if (idxToAdd == settings.NoteList.Count-1) 
            {
                settings.NoteList.Add(new NoteEntry(){ SelectedNote = "60", SelectedVelocity = "64" } );
            }
           
        }
        /// <summary>
        /// Builds the HTML shown in the inspector. It re-attaches only when the path changed, so
        /// repeated calls keep the same file entry.
        /// </summary>
        private void PrepareTranslationFileName()
        {
            if (string.IsNullOrWhiteSpace(settings.translationFileFullPath))
            {
                settings.translationFileFilename = "<span class='ts-selectfile'>Click to select a file...</span>";
            }
            else
            {
                if (MyCycleTranslationFile == null || MyCycleTranslationFile.File.Filename != settings.translationFileFullPath)
                {
                    MyCycleTranslationFile = TranslationController.AttachToTranslationFile(Connection.ContextId, settings.translationFileFullPath);
                }
                if (MyCycleTranslationFile.File.IsFound)
                {
                    if (MyCycleTranslationFile.Steps.FileOK)
                    {
                        settings.translationFileFilename = "<div class='tooltip-container'><img class='tsok'><b>" +
                                                     Path.GetFileName(settings.translationFileFullPath) +
                                                     "</b><div class='tooltip-content'>" +
                                                     settings.translationFileFullPath + "</div></div>";
                    } else
                    {
                        settings.translationFileFilename = "<div class='tooltip-container-fast'><img class='tswarning'><b>" +
                                                     Path.GetFileName(settings.translationFileFullPath) +
                                                     "</b><div class='tooltip-content'>" +
                                                     MyCycleTranslationFile.Steps.Tooltip +
                                                     "</div></div>";
                    }

                }
                else
                {
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"NoteOn:TransactionFile [{Connection.ContextId} Translation file '{settings.translationFileFilename}' could not be found]");
                    settings.translationFileFilename = "<div class='tooltip-container-fast'><img class='tswarning'><b>" +
                                                     Path.GetFileName(settings.translationFileFullPath) +
                                                     "</b><div class='tooltip-content'>File not found.<br/>" +
                                                     settings.translationFileFullPath + "</div></div>";
                }
            }
        }

        /// <summary>
        /// Without MIDI input nothing is drawn unless forceDisplay is set, which clears title and
        /// image. A missing step shows the raw MIDI value as title.
        /// </summary>
        private void ShowValue(bool threaded = false, bool forceDisplay = false )
        {
            if (MidiIn != Midi.MidiController.NoMidiInput)
            {
                if (MyCycleTranslationFile != null)
                {
                    StepEntry myStep = MyCycleTranslationFile.Steps.GetStep(settings.currentCycleStep?.MidiValue);

                    if (myStep != null)
                    {
                        SetTitle(myStep.DisplayValue, threaded);
                        var imageString = myStep.HasImage ? myStep.Image : string.Empty;
                        SetImage(imageString);
                    }
                    else
                    {
                        SetTitle(settings.currentCycleStep?.MidiValue.ToString(), threaded);
                        SetImage(string.Empty); 
                    }
                }
                else
                {
                    SetTitle(settings.currentCycleStep?.MidiValue.ToString(), threaded);
                    SetImage(string.Empty);
                }
            } 
            else
                if (forceDisplay) 
                {
                    SetTitle(string.Empty, threaded);
                    SetImage(string.Empty);
                }    
        }

        private void PrepareDropDowns()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:PrepareDropDowns [{Connection?.ContextId} {LogSpec()}]");
            PrepareMidiOutPort();
            PrepareMidiInPort();
            PrepareNoteDropdownType();
            PrepareKeyDropdown(true);
            PrepareLatchGroup(settings);
            if (!string.IsNullOrWhiteSpace(savedTranslationFileFilename))
                settings.translationFileFilename = savedTranslationFileFilename;
            if (!string.IsNullOrWhiteSpace(savedIconText))
                settings.noIconText = savedIconText;
        }

        
        /// <summary>
        /// Return true if something is cleared
        /// </summary>
        /// <returns></returns>
        private bool ClearDropdowns()
        {
            var count = (settings.NoteDropdownType?.Count ?? 0) +
                (settings.MidiInPort?.Count ?? 0) +
                (settings.MidiOutPort?.Count ?? 0) +
                (settings.NoteListNotes?.Count ?? 0) +
                (settings.latchGroup?.Count ?? 0);

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:ClearDropdowns [{Connection?.ContextId} {LogSpec()} count = {count}]");

            settings.NoteDropdownType = new List<DisplayMidiItem>();
            settings.MidiInPort = new List<DisplayMidiItem>();
            settings.MidiOutPort = new List<DisplayMidiItem>();
            settings.NoteListNotes = new List<DisplayMidiItem>();
            settings.latchGroup = new List<DisplayMidiItem>();
            
            savedIconText = settings.noIconText;
            savedTranslationFileFilename = settings.translationFileFilename;
            settings.noIconText = string.Empty;
            settings.translationFileFilename = string.Empty;
            return count > 0;
        }

        /// <summary>
        /// Keeps the display lists in fields and blanks them in settings so the stored profile
        /// stays small; RestoreDynamicContent puts them back.
        /// </summary>
        private void SaveDynamicContent()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:SaveDynamicContent [{Connection?.ContextId} {LogSpec()}]");
            SavedNoteDropdownType = settings.NoteDropdownType;
            SavedMidiInPort = settings.MidiInPort;
            SavedMidiOutPort = settings.MidiOutPort;
            SavedNoteListNotes = settings.NoteListNotes; 
            SavedlatchGroup = settings.latchGroup;

            savedIconText = settings.noIconText;
            savedTranslationFileFilename = settings.translationFileFilename;

            settings.NoteDropdownType = new List<DisplayMidiItem>();
            settings.MidiInPort = new List<DisplayMidiItem>();
            settings.MidiOutPort = new List<DisplayMidiItem>();
            settings.NoteListNotes = new List<DisplayMidiItem>();
            settings.latchGroup = new List<DisplayMidiItem>();

            settings.noIconText = string.Empty;
            settings.translationFileFilename = string.Empty;
        }

        /// <summary>
        /// Null fields are skipped so a restore before any save leaves the current lists; blank
        /// saved texts are skipped too.
        /// </summary>
        private void RestoreDynamicContent()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:RestoreDynamicContent [{Connection?.ContextId} {LogSpec()}]");
            if (SavedNoteDropdownType != null) settings.NoteDropdownType = SavedNoteDropdownType;
            if (SavedMidiInPort != null) settings.MidiInPort = SavedMidiInPort;
            if (SavedMidiOutPort != null) settings.MidiOutPort = SavedMidiOutPort;
            if (SavedNoteListNotes != null) settings.NoteListNotes = SavedNoteListNotes;
            if (SavedlatchGroup != null) settings.latchGroup = SavedlatchGroup;
            if (!string.IsNullOrWhiteSpace(savedTranslationFileFilename))
                settings.translationFileFilename = savedTranslationFileFilename;
            if (!string.IsNullOrWhiteSpace(savedIconText))
                settings.noIconText = savedIconText;

        }


        private void ListOptionsFileController_FilesChangedEvent(WatcherChangeTypes ct, string file, string oldFile = "")
        {
            if (settings.selectedNoteDropdownType == "AGen" &&
                (file == ListOptionsFileController.ArticulationListOptionsFileName ||
                 oldFile == ListOptionsFileController.ArticulationListOptionsFileName))
            {
                PrepareKeyDropdown(true);
                SendToPI();
            }
        }
        private void PrepareRemoveButton()
        {
            settings.removeButton = MyCycleTranslationFile != null;
        }

        private void PrepareLoggingCheckbox()
        {
            settings.enableLogging = StreamDeckLogger.MyLogger.ShouldILog;
            settings.LogID = settings.LogID = "<span class='ts-highlight4'>" + GlobalSettings.globalSettings.LogID + "</span>";
        }

        private void PrepareNoteDropdownType()
        {
            settings.NoteDropdownType = new List<DisplayMidiItem>()    
            {
                new DisplayMidiItem("C3", "Notes, middle C = C3", "",""),
                new DisplayMidiItem("C4", "Notes, middle C = C4", "",""),
                new DisplayMidiItem("C5", "Notes, middle C = C5", "",""),
                new DisplayMidiItem("AGen", "Articulation, Generic", "",""),
                new DisplayMidiItem("ACub", "Cubase/Nuendo Expression Map", "",""),
                new DisplayMidiItem("ALog", "Logic Pro Articulation Set", "","")
            };
        }

        private void PrepareArticulationFile()
        {
            if (ArticulationTypesWithFileField.Contains(settings.selectedNoteDropdownType))
            {
                settings.showArticulation = true;
                settings.articulationFileFilename = string.IsNullOrWhiteSpace(settings.articulationFileFullPath) ?
                "<span class='ts-selectfile'>Click to select a file...</span>" :
                    Path.GetFileName(settings.articulationFileFullPath);
            } else
            {
                settings.showArticulation = false;
            }
         }

        private void PrepareLatchGroup(PluginSettings instance)
        {
            instance.latchGroup = GetLatchGroups();
            instance.latchgroupnew = string.Empty;
            instance.showLatchGroup = settings.buttonTypeLatch;
        }

        private void PrepareMidiOutPort()
        {
            settings.selectedMidiOutPort = Tools.GetOutPortList(out var portList, settings.selectedMidiOutPort, true);
            settings.MidiOutPort = portList;
        }

        private void PrepareMidiInPort()
        {
            settings.selectedMidiInPort = Tools.GetInPortList(out var portList, settings.selectedMidiInPort, true);
            settings.MidiInPort = portList;
        }

        /// <summary>
        /// Unknown types leave the note list unchanged.
        /// </summary>
        private void PrepareKeyDropdown(bool force = false)
        {
            switch (settings.selectedNoteDropdownType)
            {
                case "C3":
                    SetKeyList(Lists.KeyC3, force);
                    break;
                case "C4":
                    SetKeyList(Lists.KeyC4, force);
                    break;
                case "C5":
                    SetKeyList(Lists.KeyC5, force);
                    break;
                case "AGen":
                    var myList = ListOptionsFileController.GetArticulationOptions();
                    SetKeyList(myList ?? new List<DisplayMidiItem>(), force);
                    break;


                case "ACub":
                case "ALog":
                    SetKeyList(MyExpressionFile != null?MyExpressionFile.GetDisplayItems(settings.selectedNoteDropdownType):new List<DisplayMidiItem>(), force);
                    break;

            }
        }

        private void SetKeyList(List<DisplayMidiItem> list, bool force = false)
        {
            settings.NoteListNotes = list;
        }

        /// <summary>
        /// A selected key missing from the list is added as a "not found" entry so the dropdown can
        /// still show it.
        /// </summary>
        private string SetSelectedArticulationOnKey(List<DisplayMidiItem> list, string selectedKey)
        {
            if (!list.Where(a => a.InternalName == selectedKey).Any())
            {
                list.Add(new DisplayMidiItem(selectedKey, "[" + selectedKey + "] not found", "", ""));
            }
            return selectedKey;
        }

   
        /// <summary>
        /// Exactly one button type ends up true; a name that matches none clears all four.
        /// </summary>
        private void SetSelectedButton(string button)
        {
            settings.buttonTypeHold = button == nameof(settings.buttonTypeHold);
            settings.buttonTypePush = button == nameof(settings.buttonTypePush);
            settings.buttonTypeToggle = button == nameof(settings.buttonTypeToggle);
            settings.buttonTypeLatch = button == nameof(settings.buttonTypeLatch);
        }

        private void SetTitle(string title,  bool threaded)
        {
            Connection.SetTitleAsync(title);
        }

        private void SetImage(string path)
        {
            var image = ImageCacheController2.ImageController.GetImage(Connection.ContextId, this.ButtonPosition, path);
            imageThrottler.SetImage(image);
        }
        private void SetImage(SkiaSharp.SKBitmap image)
        {
            imageThrottler.SetImage(image);
        }

        private void MidiStateRestored()
        {
            ShowValue(true);
        }

        /// <summary>
        /// Global port, channel and note type are copied only on the first call after a new key is
        /// created; later calls only handle global ports whose target changed.
        /// </summary>
        private void GlobalSettingsChanged(bool constructorcall = false)
        {
            bool somethingChanged = false;
            bool somethingRequiringReConnect = false;
            if (NewInstance)
            {
                if (Tools.DifferentButNotNull(settings.selectedMidiOutPort, GlobalSettings.globalSettings.selectedNOMidiOutPort))
                {
                    somethingChanged = true;
                    settings.selectedMidiOutPort = GlobalSettings.globalSettings.selectedNOMidiOutPort; // Only apply global to new buttons
                    if (IsVisibleInPropertyInspector)
                        PrepareMidiOutPort();
                }

                if (Tools.DifferentButNotNull(settings.selectedMidiInPort, GlobalSettings.globalSettings.selectedNOMidiInPort))
                {
                    somethingChanged = true;
                    settings.selectedMidiInPort = GlobalSettings.globalSettings.selectedNOMidiInPort; // Only apply global to new buttons
                    if (IsVisibleInPropertyInspector)
                        PrepareMidiInPort();
                }
                if (Tools.DifferentButNotNull(settings.selectedMidiChannel, GlobalSettings.globalSettings.selectedNOMidiChannel))
                {
                    somethingChanged = true;
                    settings.selectedMidiChannel = GlobalSettings.globalSettings.selectedNOMidiChannel; // Only apply global to new buttons
                }

                if (Tools.DifferentButNotNull(settings.selectedNoteDropdownType, GlobalSettings.globalSettings.middleC))
                {
                    settings.selectedNoteDropdownType = GlobalSettings.globalSettings.middleC == "articulation" ? "AGen" : GlobalSettings.globalSettings.middleC; // Only apply global to new buttons

                    if (ArticulationTypesWithFileField.Contains(settings.selectedNoteDropdownType))
                    {
                        settings.articulationFileFullPath = GlobalSettings.globalSettings.articulationFileFullPath; // Only apply global to new buttons
                    }
                    SetArticulationVelocity2();
                    if (IsVisibleInPropertyInspector)
                    {
                        PrepareNoteDropdownType();
                        PrepareArticulationFile();
                        PrepareKeyDropdown(true);
                    }
                    somethingChanged = true;
                }
            }
            if (settings.selectedMidiOutPort?.StartsWith("GlobalPort_") == true &&
                MidiOut != midiConnection?.MidiOut)
            { 
                somethingRequiringReConnect = true;
                somethingChanged = true;
            }
            if (settings.selectedMidiInPort?.StartsWith("GlobalPort_") == true &&
                MidiIn != midiConnection?.MidiIn)
            {
                somethingRequiringReConnect = true;
                somethingChanged = true;
            }
            // The constructor connects right after this, so reconnecting here would be done twice.
            if (somethingRequiringReConnect && !constructorcall)
            {
                ConnectMidi();
            }
            if (somethingChanged && IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:GlobalSettingsChanged [{Connection.ContextId} {LogSpec()} - selectedMidiOutPort({settings.selectedMidiOutPort}) selectedMidiInPort({settings.selectedMidiInPort})  selectedMidiChannel({settings.selectedMidiChannel})]");
                SendToPI();
            }
            // Cleared on every call, so the global defaults are applied at most once per new key.
            NewInstance = false;
        }

        
        #region StreamDeck things
        private void AddStreamDeckEvents()
        {
            RemoveStreamDeckEvents();
            Connection.OnPropertyInspectorDidDisappear += StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin += StreamDeckConnection_OnSendToPlugin;
        }

        private void RemoveStreamDeckEvents()
        {
            Connection.OnPropertyInspectorDidDisappear -= StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin -= StreamDeckConnection_OnSendToPlugin;
        }

        /// <summary>
        /// Events come from all keys on the connection, hence the context check. The list-file
        /// watch is dropped because it only matters while the inspector is open.
        /// </summary>
        private void StreamDeckConnection_OnPropertyInspectorDidDisappear(object sender, BarRaider.SdTools.Wrappers.SDEventReceivedEventArgs<BarRaider.SdTools.Events.PropertyInspectorDidDisappear> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:OnPIDidDisAppear [{Connection?.ContextId} {LogSpec()}]");
                IsVisibleInPropertyInspector = false;
                SaveSettings();
                ListOptionsFileController.FilesChangedEvent -= ListOptionsFileController_FilesChangedEvent;
            }
        }

 

        private void PrepareThings(bool sendToPI = true)
        {
            PrepareDropDowns();
            PrepareArticulationFile();
            PrepareTranslationFileName();
            PrepareLoggingCheckbox();
            ShowHideSection();
            ShowHideIconSelection();
            PrepareRemoveButton();
            if (sendToPI)
                SendToPI();
        }

        /// <summary>
        /// Each property in the payload is handled in turn; several may arrive together.
        /// </summary>
        private void StreamDeckConnection_OnSendToPlugin(object sender, BarRaider.SdTools.Wrappers.SDEventReceivedEventArgs<BarRaider.SdTools.Events.SendToPlugin> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                var payload = e.Event.Payload.Children();
                var mcList = payload.ToList();

                foreach (var itm in mcList)
                {
                    var item = (JProperty)itm;
                    string key = item.Name;
                    string value = item.Value.ToObject<string>();
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:OnSendToPlugin [{Connection?.ContextId} {key} : {value}]");
                    // nkey = Note key (name, like "Add key")
                    if (key.StartsWith("nkey"))
                    {
                        IsVisibleInPropertyInspector = true; 
                        // The digits after the prefix give the row index, e.g. "nkey2" is row 2.
                        // "+" adds a row after the last one; any other value removes that row.
                        if (int.TryParse(key.Replace("nkey", string.Empty), out int idx))
                        {
                            if (value == "+")
                            {
                                AddKey2(idx);
                            }
                            else
                            {
                                RemoveKey2(idx);
                            }
                            SaveSettings();
                        }
                    }
                    // Notedropdown = Note key selector dropdown in each row
                    else if (key.StartsWith("notedropdown"))
                    {
                        IsVisibleInPropertyInspector = true;
                        if (int.TryParse(key.Replace("notedropdown", ""), out int idx))
                        {
                            settings.NoteList[idx].SelectedNote = item.Value.ToObject<string>();
                            SaveSettings();
                        }
                    }
                    // velocity = velocity selector dropdown in each row
                    else if (key.StartsWith("velocitydropdown"))
                    {
                        IsVisibleInPropertyInspector = true;
                        if (int.TryParse(key.Replace("velocitydropdown", ""), out int idx))
                        {
                            settings.NoteList[idx].SelectedVelocity = item.Value.ToObject<string>();
                            SaveSettings();
                        }
                    }

                    else if (key == "latchgroupadd")
                    {
                        IsVisibleInPropertyInspector = true;
                        // An already used name is ignored, but the group list is still rebuilt so
                        // the inspector is refreshed.
                        if (!LatchDataV2.NameUsed(settings.latchgroupnew))
                        {
                            LatchDataV2.AttachToLatchGroup(Connection?.ContextId, settings.latchgroupnew, LatchGroup_Reset, true);
                            settings.selectedLatchGroup = settings.latchgroupnew;
                        }
                        PrepareLatchGroup(settings);
                        SaveSettings();
                    }
                    // Open logfile request
                    if (key == "ViewLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        StreamDeckLogger.MyLogger.OpenLogFile();
                    }

                    // Clear logfile request
                    else if (key == "ClearLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        StreamDeckLogger.MyLogger.ClearLogFile();
                    }

                    else if (key == "UploadLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        // Blocks this handler until the upload finishes.
                        FileStorage.UploadLogFileAsync(Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait();
                    }

                    else if (key == "Copy")
                    {
                        if (value == "id")
                        {
                            TextCopy.ClipboardService.SetText(GlobalSettings.globalSettings.LogID);
                        }
                    }
                    
                    else if (key == "RemoveTranslationFile")
                    {
                        IsVisibleInPropertyInspector = true;
                        TranslationController.DetachFromTranslationFile(Connection?.ContextId, settings.translationFileFullPath);
                        settings.translationFileFullPath = string.Empty;
                        PrepareTranslationFileName();
                        MyCycleTranslationFile = null;
                        PrepareRemoveButton();
                        ShowHideIconSelection();
                        ShowValue();
                        SaveSettings();
                    }
                    else if (key == "LogFileInformation")
                    {
                        IsVisibleInPropertyInspector= true;
                        SendPopupWindowToPI("LogFileInformation.html");
                    }

                    else if (key == "ok")
                    {
                        GlobalSettings.SetAcknowledgedVersionNumber(Connection);
                        settings.versionMessage = string.Empty;
                        ShowHideSection();
                        SendToPI();
                    }

                    else if (value == "propertyInspectorPresent")
                    {
                        // Ignored while the constructor runs or before global settings arrive,
                        // since the preparation reads both.
                        if (!ConstructorRunning && settings != null && GlobalSettings.IsReceived)  // Some reports of Settings not being set.
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "NoteOn:OnSendToPlugin [" + Connection?.ContextId + " propertyInspectorPresent]");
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
        /// Any port change rebuilds both port lists, whichever side changed.
        /// </summary>
        private void PortChangedEvent(string port, bool isInput, bool portExists) 
        {
            PrepareMidiInPort();
            PrepareMidiOutPort();
            SendToPI();
        }
        #endregion
        
        #region KeyPresses
        public override void KeyPressed(KeyPayload payload)
        {
            // Settings and MIDI are not ready until the constructor finishes, so a press during
            // construction only shows an alert.
            if (ConstructorRunning)
            {
                try
                {
                    Connection.ShowAlert();
                }
                catch
                {
                }

                return;
            }
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:KeyPressed [{Connection.ContextId} {LogSpec()}]"); 
            // While this is true, incoming notes for toggle and latch buttons are parked in
            // setValueAtKeyRelease instead of being drawn, because KeyReleased applies that value
            // and would overwrite any state set in between.
            KeyIsPressed = true;
            bool RetVal = true;
            if (settings.buttonTypeLatch)
            {
                // Resetting the group first makes every other member turn its notes off and drop
                // to state 0 before this key sends its own notes.
                LatchDataV2.ResetGroupState(settings.selectedLatchGroup, Connection.ContextId);
            } 

            // Set around the send so the key knows it is the source of the traffic; cleared again
            // at the end of the method.
            IsSending = true;  // Make sure not to listen to self

            List<NoteData> myNoteData = GetNoteData2();
            for (int i = 0; i < myNoteData.Count; i++)
            {
                NoteData n = myNoteData[i];
                // GetKey returns -1 for an unparsable note value; such rows are skipped and only
                // mark the press as failed so an alert is shown.
                if (n.Key != -1)
                {
                    if (settings.buttonTypePush)
                    {
                        if (n.Velocity > 0)
                        {
                            RetVal = midiConnection.Send_NoteOn(Channel, n.Key, n.Velocity);
                            // Only the first note drives the key's visual state; the other notes
                            // are sent without touching it.
                            if (i==0)
                            {
                                setValueAtKeyRelease = 0; // Push releases always switch to off state
                                SetState(setValueAtKeyRelease, true);
                            }
                        }
                        else
                        {
                            // offVelocity of -1 comes from the "on" setting: the release is sent
                            // as note on with velocity 0 instead of a note off message.
                            if (offVelocity == -1) // send noteonoff velocity 0
                                RetVal = midiConnection.Send_NoteOn(Channel, n.Key, 0);
                            else
                                RetVal = midiConnection.Send_NoteOff(Channel, n.Key, offVelocity ?? n.Velocity);

                            if (i == 0)
                            {
                                setValueAtKeyRelease = 0; // Push releases always switch to off state
                                SetState(setValueAtKeyRelease, true);
                            }
                        }
                    }
                    else if (settings.buttonTypeLatch)
                    {
                        // Latch buttons send nothing inside this loop; all latch MIDI goes out in
                        // the block after it, once the group has been reset.
                        if (i==0)
                        {
                            setValueAtKeyRelease = n.Velocity;
                            SetState(setValueAtKeyRelease, true);
                        }
                    }
                    else if (settings.buttonTypeToggle)
                    {
                        if (state == 0)
                        {
                            RetVal &= midiConnection.Send_NoteOn(Channel, n.Key, n.Velocity);
                            if (i == 0)
                            {
                                setValueAtKeyRelease = n.Velocity;
                            }
                        }
                        else
                        {
                            if (offVelocity == -1)
                                RetVal &= midiConnection.Send_NoteOn(Channel, n.Key, 0);
                            else
                                RetVal &= midiConnection.Send_NoteOff(Channel, n.Key, offVelocity ?? n.Velocity);
                            if (i == 0)
                                if (i == 0)
                                {
                                    setValueAtKeyRelease = 0; 
                                }
                                    
                        }

                    }
                    else if (settings.buttonTypeHold)
                    {
                        RetVal &= midiConnection.Send_NoteOn(Channel, n.Key, n.Velocity);
                        if (i == 0)
                        {
                            // With two icons the key shows the "on" icon while held; release
                            // always returns it to 0.
                            SetState(Use2Icons() ? 1 : 0, true);
                            setValueAtKeyRelease = 0;
                        }
                    }
                }
                else
                {
                    RetVal = false;
                }
            }

            if (settings.buttonTypeLatch)
            {
                // Only the first note's velocity decides the group action: if it is above zero
                // every note is sent as on (or off where its own velocity is zero); otherwise
                // every note gets note off. This reads index 0 without a count check, so an empty
                // NoteList throws here.
                if (myNoteData[0].Velocity > 0)
                {
                    try
                    {
                        foreach (var n in myNoteData)
                        {
                            if (n.Velocity > 0)
                                RetVal &= midiConnection.Send_NoteOn(n.Channel, n.Key, n.Velocity);
                            else
                                RetVal &= midiConnection.Send_NoteOff(n.Channel, n.Key, n.Velocity);
                        }
                    }
                    catch (Exception ex)
                    {
                        RetVal = false;
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"NoteOn:KeyPressed [{Connection.ContextId} Exception: {ex}]");
                    }
                }
                else
                {
                    try
                    {
                        foreach (var n in myNoteData)
                        {
                            RetVal &= midiConnection.Send_NoteOff(n.Channel, n.Key, n.OffVelocity ?? n.Velocity);
                        }
                    }
                    catch (Exception ex)
                    {
                        RetVal = false;
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"NoteOn:KeyPressed [{Connection.ContextId} Exception: {ex}]");
                    }
                }
            }
            // Toggle state is flipped right after sending rather than waiting for the echoed MIDI,
            // so a second quick press sees the new state. SetState later overwrites it from
            // setValueAtKeyRelease on release.
            if (settings.buttonTypeToggle)  // Reset back to expected state IMMEDITATELY after sending to avoid raceconditions/timeouts
                state = state == 0 ? 1 : 0;

            if (!RetVal)
            {
                Connection?.ShowAlert();
            }

            IsSending = false;
        }
        
        public override void KeyReleased(KeyPayload payload)
        {
            if (ConstructorRunning)
            {
                try
                {
                    Connection.ShowAlert();
                }
                catch
                {
                }
                // Cleared even on this early return so a press that started during construction
                // does not leave incoming notes parked forever.
                KeyIsPressed = false;
                return;
            }


            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:KeyReleased [{Connection.ContextId} {LogSpec()}]");
            IsSending = true;
            if (settings.buttonTypeHold)
            {
                // Hold buttons only sound while the key is down, so every configured note is
                // released here.
                SendAllOff2();
            }
            // Applies the state decided during the press, or one received from MIDI while the key
            // was down. For a toggle this is the velocity sent on (non-zero gives state 1) or 0
            // after an off.
            SetState(setValueAtKeyRelease, true);
            if (settings.showTranslationFile && MyCycleTranslationFile != null)
            {
                // Looks up the step for the first configured note so the title only changes when
                // that step asks to be shown on send.
                var step = MyCycleTranslationFile?.Steps.GetStep( GetKey(settings.NoteList[0].SelectedNote) );
                if (step != null)
                {
                    if (step.DisplayOnSend)
                        ShowValue();
                }
            }
            IsSending = false;
            KeyIsPressed = false;
        }
        #endregion


        #endregion

        public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload)
        {
            GlobalSettings.ReceivedGlobalSettings(payload);
        }
         
        public override void OnTick() { }

        /// <summary>
        /// Called when the user changes something in Settings window
        /// </summary>
        /// <param name="payload"></param>
        public override void ReceivedSettings(ReceivedSettingsPayload payload)
        {
            // Get current stage (other variables in the streamdeck may be changed in relation to these
            // For examples changing from button 2 icons to 1 icon changes rules etc

            bool Is_buttonTypeCycle = false; 
            bool globalSettingsChanged = false;
            bool somethingChanged = false;
            bool somethingRequiringReConnect = false;
            // Latch state before the update; it decides below whether to attach to or detach from
            // the group.
            bool _buttonTypeLatch = settings.buttonTypeLatch;

            IsVisibleInPropertyInspector = true;
            var payloadvalues = payload.Settings.Children();
            var mcList = payloadvalues.ToList();

            foreach (var itm in mcList)
            {
                var item = (JProperty)itm;
                string key = item.Name;
                string value = item.Value.ToObject<string>();
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:ReceivedSettings [{Connection.ContextId} {key} - {value}]");
                switch (key)
                {
                    case nameof(settings.selectedNoteOffVelocity):
                    case "sno":
                        if (value != settings.selectedNoteOffVelocity)
                        {
                            settings.selectedNoteOffVelocity = value;
                        }
                        break;  
                    case nameof(settings.selectedMidiChannel):
                    case "smc":
                        if (value != settings.selectedMidiChannel)
                        {
                            settings.selectedMidiChannel = value;
                            if (value != GlobalSettings.globalSettings.selectedNOMidiChannel)
                            {
                                GlobalSettings.globalSettings.selectedNOMidiChannel = value;
                                globalSettingsChanged = true;
                            }
                        }
                        break;
                    case nameof(settings.buttonTypePush):
                    case "btp":
                        settings.buttonTypePush = bool.Parse(value); 
                        break;
                    case nameof(settings.buttonTypeHold):
                    case "bth":
                        settings.buttonTypeHold = bool.Parse(value);
                        break;
                    case nameof(settings.buttonTypeToggle):
                    case "btt":
                        settings.buttonTypeToggle = bool.Parse(value);
                        break;
                    case nameof(settings.buttonTypeLatch):
                    case "btl":
                        settings.buttonTypeLatch = bool.Parse(value);
                        break;
                    case nameof(settings.button1icon):
                    case "b1i":
                        settings.button1icon = bool.Parse(value);
                        break;
                    case nameof(settings.button2icons):
                    case "b2i":
                        settings.button2icons = bool.Parse(value);
                        break;
                    case nameof(settings.selectedMidiOutPort):
                    case "smop":
                        if (value != settings.selectedMidiOutPort)
                        {
                            settings.selectedMidiOutPort = value;
                            // Reconnect to MIDI if the port changed
                            somethingRequiringReConnect = true;
                            if (value != GlobalSettings.globalSettings.selectedNOMidiOutPort)
                            {
                                GlobalSettings.globalSettings.selectedNOMidiOutPort = value;
                                globalSettingsChanged = true;
                            }
                        }
                        break;
                    case nameof(settings.selectedMidiInPort):
                    case "smip":
                        if (value != settings.selectedMidiInPort)
                        {
                            somethingRequiringReConnect = true;
                            somethingChanged = true;    
                            settings.selectedMidiInPort = value;
                            if (value != Midi.MidiController.NoMidiInput)
                            {
                                settings.showTranslationFile = true;
                                PrepareTranslationFileName();
                            }
                            else
                            {
                                TranslationController.DetachFromTranslationFile(Connection.ContextId, settings.translationFileFullPath);
                                MyCycleTranslationFile = null;
                                settings.translationFile = string.Empty;
                                settings.translationFileFilename = string.Empty;
                                settings.translationFileFullPath = string.Empty;
                                settings.showTranslationFile = false;
                            }

                            if (value != GlobalSettings.globalSettings.selectedNOMidiInPort)
                            {
                                GlobalSettings.globalSettings.selectedNOMidiInPort = value;
                                globalSettingsChanged = true;
                            }
                        }
                        break;
                    case nameof(settings.translationFile):
                    case "tf":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // Browsers hand file inputs over as "C:\fakepath\name", so that prefix
                            // is removed after unescaping.
                            string fileName = Uri.UnescapeDataString(value).Replace("C:\\fakepath\\", "");
                            if (fileName != settings.translationFileFullPath)
                            {
                                settings.translationFileFullPath = fileName;
                                PrepareTranslationFileName();
                                PrepareRemoveButton();
                                ShowHideIconSelection();
                                somethingChanged = true;
                            }
                        }
                        break;
                    case nameof(settings.buttonTypeCycle):
                    case "btc":
                        var newVal = bool.Parse(value);
                        if (newVal!= settings.buttonTypeCycle)   
                        {
                            // Choosing cycle clears hold, push and toggle but leaves latch
                            // unchanged.
                            if (newVal && !Is_buttonTypeCycle)
                            {
                                settings.buttonTypeHold = false;
                                settings.buttonTypePush = false;
                                settings.buttonTypeToggle = false;
                                settings.buttonTypeCycle = true;
                                Is_buttonTypeCycle = true;
                                PrepareTranslationFileName();
                                ShowHideSection();
                                somethingChanged= true;
                            }
                        }
                        break;
                    case nameof(settings.selectedCycleType):
                    case "sct":
                        if (value != settings.selectedCycleType)
                        {
                            settings.selectedCycleType = value;
                        }
                        break;
                    case nameof(settings.cycletranslationFile):
                    case "cf":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            string fileName = Uri.UnescapeDataString(value).Replace("C:\\fakepath\\", "");
                            if (fileName != settings.translationFileFullPath)
                            {
                                settings.translationFileFullPath = fileName;
                                PrepareTranslationFileName();
                                somethingChanged = true;
                            }
                        }
                        break;

                    case nameof(settings.selectedNoteDropdownType):
                    case "snt":
                        if (value != settings.selectedNoteDropdownType)
                        {
                            // Velocities are only raised when switching from a note type to an
                            // articulation type, not between articulation types.
                            bool IsArticulationNow = settings.selectedNoteDropdownType.StartsWith("C") && value.StartsWith("A");
                            // Leaving Cubase or Logic clears the expression file path, since other
                            // types do not use it.
                            bool IsArticulationWithPath = ((settings.selectedNoteDropdownType == "ACub" || settings.selectedNoteDropdownType == "ALog") && (value != "ACub" && value != "ALog"));
                            settings.selectedNoteDropdownType = value;
                            if (IsArticulationWithPath)
                            {
                                HandleAttachementToExpressionMaps();
                                settings.articulationFileFullPath = string.Empty;
                                settings.articulationFileFilename = string.Empty;
                            }    
                            if (IsArticulationNow)
                                SetArticulationVelocity2();
                            HandleAttachementToExpressionMaps();
                            PrepareNoteDropdownType();
                            PrepareArticulationFile();
                            PrepareKeyDropdown(true);
                            somethingChanged = true;
                            if (GlobalSettings.globalSettings.middleC != settings.selectedNoteDropdownType)
                            {
                                GlobalSettings.globalSettings.middleC = settings.selectedNoteDropdownType;
                                globalSettingsChanged = true;
                            }
                        }
                        break;
                    case nameof(settings.articulationFile):
                    case "af":
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            string fileName = Uri.UnescapeDataString(value).Replace("C:\\fakepath\\", "");
                            if (fileName != settings.articulationFileFullPath)
                            {
                                settings.articulationFileFullPath = fileName;
                                HandleAttachementToExpressionMaps();
                                PrepareArticulationFile();
                                PrepareKeyDropdown(true);
                                somethingChanged = true;
                                if (GlobalSettings.globalSettings.articulationFileFullPath != settings.articulationFileFullPath)
                                {
                                    GlobalSettings.globalSettings.articulationFileFullPath = settings.articulationFileFullPath;
                                    globalSettingsChanged = true;
                                }
                            }
                        }

                        break;
                    case nameof(settings.selectedLatchGroup):
                    case "selg":
                        if (value != settings.selectedLatchGroup)
                        {
                            settings.selectedLatchGroup = value;
                            LatchDataV2.AttachToLatchGroup(Connection.ContextId, value, LatchGroup_Reset, true);
                        }
                        break;
                    case nameof(settings.latchgroupnew):
                    case "lgn":
                        if (value != settings.latchgroupnew)
                        {
                            settings.latchgroupnew = value;
                        }
                        break;
                    case nameof(settings.enableLogging):
                    case "el":
                        bool isOn = bool.Parse(value);
                        settings.enableLogging = isOn;
                        if (settings.enableLogging)
                            StreamDeckLogger.MyLogger.CreateLogTriggerFile();
                        else
                            StreamDeckLogger.MyLogger.DeleteLogTriggerFile();
                        break;
                    default:
                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:ReceivedSettings [{Connection.ContextId} Unknown property: {key} - {value}]");
                        break;

                    
                }      
            }
            // Group membership follows the latch flag only when it changes during this update.
            if (settings.buttonTypeLatch != _buttonTypeLatch)
            {
                if (settings.buttonTypeLatch)
                    LatchDataV2.AttachToLatchGroup(Connection.ContextId, settings.selectedLatchGroup, LatchGroup_Reset, true);
                else
                    LatchDataV2.DetachFromLatchGroup(Connection.ContextId, settings.selectedLatchGroup, LatchGroup_Reset, true);
                settings.showLatchGroup = settings.buttonTypeLatch;
            }
            ShowHideIconSelection();
            // Reconnect after all fields are read so a single connection uses both new ports.
            if (somethingRequiringReConnect)
            {
                ConnectMidi();
                somethingChanged = true;
            }
            SaveSettings();
            if (globalSettingsChanged)
                SaveGlobalSettings();
            if (somethingChanged)
                ShowValue(false, true);
        }

        #region Private Methods
        /// <summary>
        /// Takes the whole-number part before the first '.', so "60.2" gives 60; anything that does
        /// not parse gives -1. A null key throws.
        /// </summary>
        private int GetKey(string key)
        {
            string mykey = key;
            int idx = mykey.IndexOf('.');
            if (idx > -1)
                mykey = mykey.Substring(0, idx);

            if (int.TryParse(mykey, out var result))
                return result;
            else 
                return -1;  
        }
        private bool Use2Icons()
        {
            return (settings.buttonTypeHold ||
                    settings.buttonTypeLatch ||
                    settings.buttonTypeToggle) &&
                    (!settings.showTranslationFile || MyCycleTranslationFile == null) &&
                    settings.button2icons;

        }

        /// <summary>
        /// One entry per NoteList row in the same order, so index 0 is the first row. Velocity uses
        /// int.Parse and throws on non-numeric text.
        /// </summary>
        private List<NoteData> GetNoteData2()
        {
            List<NoteData> RetVal = new List<NoteData>();  
            for (int i =0; i<settings.NoteList.Count; i++)
            {
                RetVal.Add(new NoteData(GetKey(settings.NoteList[i].SelectedNote), int.Parse(settings.NoteList[i].SelectedVelocity), Channel, offVelocity));
            }
            return RetVal;  
        }
        private List<int> GetNoteList()
        {
            List<int> RetVal = new List<int>();
            for (int i = 0; i < settings.NoteList.Count; i++)
            {
                RetVal.Add(GetKey(settings.NoteList[i].SelectedNote));
            }
            return RetVal;
        }

        /// <summary>
        /// Sends an off for every valid note using the same offVelocity rules as a press; each
        /// failed send or unparsable note shows an alert.
        /// </summary>
        private void SendAllOff2()
        {
            List<Tuple<int,int>> send = new List<Tuple<int,int>>();
            for (int i=0; i<settings.NoteList.Count; i++)
            {
                send.Add(new Tuple<int, int>( GetKey(settings.NoteList[i].SelectedNote), int.Parse(settings.NoteList[i].SelectedVelocity) ));
            }
            foreach (var n in send)
            {
                if (n.Item1 != -1)
                {
                    bool RetVal = false;
                    if (offVelocity == -1)
                        RetVal = midiConnection.Send_NoteOn(Channel, n.Item1, 0);
                    else
                        RetVal = midiConnection.Send_NoteOff(Channel, n.Item1, offVelocity ?? n.Item2);
                    
                    if (!RetVal)
                    {
                        Connection?.ShowAlert();
                    }
                }
                else
                {
                    Connection?.ShowAlert();
                }
            }
        }

        /// <summary>
        /// Builds the spec part of log lines and returns an empty string if anything in it throws.
        /// </summary>
        private string LogSpec()
        {
            try
            {
                if (settings?.NoteList == null || settings?.NoteList.Count == 0)
                    return $"Port({settings?.selectedMidiOutPort}) Channel({settings?.selectedMidiChannel}))";
                else
                    return $"Port({settings?.selectedMidiOutPort}) Channel({settings?.selectedMidiChannel}) - Key({settings?.NoteList[0].SelectedNote}) - Velocity({settings?.NoteList[0].SelectedVelocity})";
            }
            catch
            {
                return String.Empty;
            }
        }
        #endregion


        #region Dispose Pattern
        /// <summary>
        /// Unsubscribes from shared global events first so nothing calls into this key while its
        /// throttlers and queue are disposed.
        /// </summary>
        public override void Dispose()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:Dispose [{Connection.ContextId} {LogSpec()}]");

            GlobalSettings.MidiStateRestoredEvent -= MidiStateRestored;
            GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;
            BackgroundScriptController.RemoveSDConnection((SDConnection)Connection);

            imageThrottler.Dispose();
            titleThrottler.Dispose();
            stateThrottler.Dispose();
            DisposeQueuecancelToken();

            if (settings.buttonTypeLatch)
                LatchDataV2.DetachFromLatchGroup(Connection.ContextId, settings.selectedLatchGroup, LatchGroup_Reset, true);
            TranslationController.DetachFromTranslationFile(Connection.ContextId, settings.translationFileFullPath);
            if (MyExpressionFile != null)
            {
                ExpressionFileController.DetachFromExpressionFile(Connection.ContextId, settings.articulationFileFullPath, ExpressionFile_FileChanged);
                MyExpressionFile = null;    
            }
               

            ListOptionsFileController.FilesChangedEvent -= ListOptionsFileController_FilesChangedEvent;
            
            DisconnectMidi();
            RemoveStreamDeckEvents();
        }
        private void DisposeQueuecancelToken()
        {
            try
            {
                messageQueue?.Dispose();
                messageQueue = null;
            }
            catch { }
        }
        #endregion

        #region Messages
        /// <summary>
        /// Push, one-icon and cycle keys always stay in the first state. Otherwise any value above
        /// zero becomes state 1, e.g. velocity 64 gives 1 and 0 gives 0.
        /// </summary>
        private void SetState(int value, bool forceState = false, uint? currentButtonState = null)
        {
            if ((settings.button1icon || settings.buttonTypeCycle) || settings.buttonTypePush)
            {
                stateThrottler.SetState(false);
                state = value > 0 ? 1 : 0;
            }
            else
            {

                bool  newState = value > 0;
                

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:SetState [{Connection.ContextId} {LogSpec()} State({newState.ToString()}) Value({value.ToString()})]");
              
                stateThrottler.SetState(newState);
                state = newState ? 1 : 0;
            }
        }

        
        /// <summary>
        /// The dropdown lists are moved out before the save so they are not stored in the profile,
        /// then put back for the property inspector. The order matters: restoring before
        /// serialising would store them.
        /// </summary>
        private Task SaveSettings()
        {
            SaveDynamicContent();
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:SaveSettings [{Connection.ContextId} {LogSpec()}]");
            var RetVal = Connection.SetSettingsAsync(JObject.FromObject(settings));
            RestoreDynamicContent();
            SendToPI();
            return RetVal;
        }

        /// <summary>
        /// Only sends while the inspector is open for this key; otherwise returns a finished task.
        /// </summary>
        private Task SendToPI()
        {
            if (IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:SendToPI [{Connection.ContextId} {LogSpec()}]");
                return Connection.SendToPropertyInspectorAsync(JObject.FromObject(settings));
            }
            return Task.CompletedTask;
        }

        private void SendPopupWindowToPI(string popupWindowPath)
        {
            if (IsVisibleInPropertyInspector && !String.IsNullOrEmpty(popupWindowPath))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:SendPopupWindowToPI [{Connection.ContextId} {popupWindowPath}]");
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

        public override void SecondActivation()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"NoteOn:SecondActivation [{Connection.ContextId} {LogSpec()}]");
            ShowValue(true);
        }

        #region Settings Classes
        //Settings for Plugin Action. The instance of this class will be loaded by Stream Deck each time it requires.
        public class PluginSettings : ILogSettings
        {
            public static PluginSettings CreateDefaultSettings()
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "NoteOn:PluginSettings");
                // Defaults: push button, note 60 at velocity 64, no MIDI input and note-off
                // velocity "same".
                var instance = new PluginSettings
                {
                  selectedMidiChannel = "0",
                  selectedMidiOutPort = Midi.MidiController.MidiOutDefaultPort,
                  selectedCycleType = "Stop",
                  cycletranslationFile = string.Empty,
                  selectedMidiInPort = Midi.MidiController.NoMidiInput,
                  buttonTypePush = true,
                  buttonTypeCycle = false,
                  buttonTypeHold = false,
                  buttonTypeLatch = false,
                  buttonTypeToggle = false,
                  selectedLatchGroup = LatchDataV2.DefaultGroupName,
                  removeButton = false,
                  selectedNoteOffVelocity = "same",
                  selectedNoteDropdownType = "C3",
                  articulationFile = string.Empty,
                  NoteList = new List<NoteEntry>()
                   {
                      new NoteEntry()
                      {
                       SelectedNote = "60",
                       SelectedVelocity = "64"
                      }
                   }

                };

                return instance;
            }

            [JsonProperty(PropertyName = "i9")]
            public bool ShowNewVersionMessage { get; set; }

            [JsonProperty(PropertyName = "i9h")]
            public string versionMessage { get; set; }

            [JsonProperty(PropertyName = "mc")]
            public List<DisplayMidiItem> MidiChannel { get; set; }

            [JsonProperty(PropertyName = "smc")]
            public string selectedMidiChannel { get; set; }

            [JsonProperty(PropertyName = "btp")]
            public bool buttonTypePush { get; set; }

            [JsonProperty(PropertyName = "bth")]
            public bool buttonTypeHold { get; set; }

            [JsonProperty(PropertyName = "btt")]
            public bool buttonTypeToggle { get; set; }

            [JsonProperty(PropertyName = "btl")]
            public bool buttonTypeLatch { get; set; }

            [JsonProperty(PropertyName = "btc")]
            public bool buttonTypeCycle { get; set; }

            [JsonProperty(PropertyName = "mop")]
            public List<DisplayMidiItem> MidiOutPort { get; set; }

            [JsonProperty(PropertyName = "smop")]
            public string selectedMidiOutPort { get; set; }

            [JsonProperty(PropertyName = "stf")]
            public bool showTranslationFile { get; set; }

            [JsonProperty(PropertyName = "cf")]
            public string cycletranslationFile { get; set; }

            [JsonProperty(PropertyName = "ctf")]
            public string cycletranslationFileFilename { get; set; }

            [JsonProperty(PropertyName = "tf")]
            public string translationFile { get; set; }

            [JsonProperty(PropertyName = "tff")]
            public string translationFileFilename { get; set; }

            [JsonProperty(PropertyName = "tfp")]
            public string translationFileFullPath { get; set; }

            [JsonProperty(PropertyName = "mip")]
            public List<DisplayMidiItem> MidiInPort { get; set; }

            [JsonProperty(PropertyName = "smip")]
            public string selectedMidiInPort { get; set; }

            [JsonProperty(PropertyName = "sc")]
            public bool showCycle { get; set; }

            [JsonProperty(PropertyName = "snc")]
            public bool showNonCycle { get; set; }

            [JsonProperty(PropertyName = "smi")]
            public bool showMidiIn { get; set; }

            [JsonProperty(PropertyName = "ct")]
            public List<DisplayMidiItem> CycleType { get; set; }

            [JsonProperty(PropertyName = "sct")]
            public string selectedCycleType { get; set; }

            [JsonProperty(PropertyName = "ccs")]
            public StepEntry currentCycleStep { get; set; } 

            [JsonProperty(PropertyName = "slg")]
            public bool showLatchGroup { get; set; }

            [JsonProperty(PropertyName = "lg")]
            public List<DisplayMidiItem> latchGroup { get; set; }

            [JsonProperty(PropertyName = "selg")]
            public string selectedLatchGroup { get; set; }

            [JsonProperty(PropertyName = "lgn")]
            public string latchgroupnew { get; set; }

            [JsonProperty(PropertyName = "el")]
            public bool enableLogging { get; set; }

            [JsonProperty(PropertyName = "b1i")]
            public bool button1icon { get; set; }

            [JsonProperty(PropertyName = "b2i")]
            public bool button2icons { get; set; }

            [JsonProperty(PropertyName = "sis")]
            public bool showIconSelection { get; set; }

            [JsonProperty(PropertyName = "sni")]
            public bool showNoIconSelection { get; set; }

            [JsonProperty(PropertyName = "nit")]
            public string noIconText { get; set; }

            [JsonProperty(PropertyName = "rb")]
            public bool? removeButton { get; set; }

            [JsonProperty(PropertyName = "sno")]
            public string selectedNoteOffVelocity { get; set; }

            [JsonProperty(PropertyName = "nov")]
            public List<DisplayMidiItem> NoteOffVelocity { get; set; }

            [JsonProperty(PropertyName = "sa")]
            public bool showArticulation { get; set; }

            [JsonProperty(PropertyName = "snt")]
            public string selectedNoteDropdownType { get; set; }

            [JsonProperty(PropertyName = "ndt")]
            public List<DisplayMidiItem> NoteDropdownType { get; set; }

            [JsonProperty(PropertyName = "af")]
            public string articulationFile { get; set; }

            [JsonProperty(PropertyName = "aff")]
            public string articulationFileFilename { get; set; }

            [JsonProperty(PropertyName = "afu")]
            public string articulationFileFullPath { get; set; }

            [JsonProperty(PropertyName = "nl")]
            public List<NoteEntry> NoteList {  get; set; }

            [JsonProperty(PropertyName = "nln")]
            public List<DisplayMidiItem> NoteListNotes { get; set; }

            [JsonProperty(PropertyName = "pv")]
            public string pluginVersion { get; set; }

            [JsonProperty(PropertyName = "id")]
            public string LogID { get; set; }
        }


        /// <summary>
        /// Reads records in the earlier long-named format; it is only used for conversion.
        /// </summary>
        private class PluginSettings_Old
        {
            public static PluginSettings_Old CreateDefaultSettings()
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "NoteOn:PluginSettings_Old");
                var instance = new PluginSettings_Old
                {
                    selectedMidiChannel = "0",
                    selectedCycleType = "Stop",
                    cycletranslationFile = string.Empty,
                    selectedMidiInPort = Midi.MidiController.NoMidiInput,
                    middleC3 = true,
                    middleC4 = false,
                    middleC5 = false,
                    articulation = false,
                    buttonTypePush = true,
                    buttonTypeCycle = false,
                    buttonTypeHold = false,
                    buttonTypeLatch = false,
                    buttonTypeToggle = false,
                    selectedLatchGroup = LatchDataV2.DefaultGroupName,
                    removeButton = false,
                    selectedNoteOffVelocity = "same",
                    selectedNoteDropdownType = "C3",
                    articulationFile = string.Empty,
                    NoteList = new List<NoteEntry>()
                   {
                      new NoteEntry()
                      {
                       SelectedNote = "60",
                       SelectedVelocity = "64"
                      }
                   }

                };

                return instance;
            }

            [JsonProperty(PropertyName = "selectedMidiVelocity")]
            public string selectedMidiVelocity { get; set; }

            [JsonProperty(PropertyName = "MidiVelocity")]
            public List<DisplayMidiItem> MidiVelocity { get; set; }

            [JsonProperty(PropertyName = "MidiChannel")]
            public List<DisplayMidiItem> MidiChannel { get; set; }

            [JsonProperty(PropertyName = "selectedMidiChannel")]
            public string selectedMidiChannel { get; set; }

            [JsonProperty(PropertyName = "buttonTypePush")]
            public bool buttonTypePush { get; set; }

            [JsonProperty(PropertyName = "buttonTypeHold")]
            public bool buttonTypeHold { get; set; }

            [JsonProperty(PropertyName = "buttonTypeToggle")]
            public bool buttonTypeToggle { get; set; }

            [JsonProperty(PropertyName = "MidiOutPort")]
            public List<DisplayMidiItem> MidiOutPort { get; set; }

            [JsonProperty(PropertyName = "selectedMidiOutPort")]
            public string selectedMidiOutPort { get; set; }

            [JsonProperty(PropertyName = "selectedMidiKey")]
            public string selectedMidiKey { get; set; }

            [JsonProperty(PropertyName = "MidiKey")]
            public List<DisplayMidiItem> MidiKey { get; set; }

            [JsonProperty(PropertyName = "showMidiKey1Add")]
            public bool showMidiKey1Add { get; set; }

            [JsonProperty(PropertyName = "showMidiKey1Remove")]
            public bool showMidiKey1Remove { get; set; }

            [JsonProperty(PropertyName = "selectedMidiKey2")]
            public string selectedMidiKey2 { get; set; }

            [JsonProperty(PropertyName = "MidiKey2")]
            public List<DisplayMidiItem> MidiKey2 { get; set; }

            [JsonProperty(PropertyName = "selectedMidiVelocity2")]
            public string selectedMidiVelocity2 { get; set; }

            [JsonProperty(PropertyName = "MidiVelocity2")]
            public List<DisplayMidiItem> MidiVelocity2 { get; set; }

            [JsonProperty(PropertyName = "showMidiKey2")]
            public bool showMidiKey2 { get; set; }

            [JsonProperty(PropertyName = "showMidiKey2Add")]
            public bool showMidiKey2Add { get; set; }

            [JsonProperty(PropertyName = "showMidiKey2Remove")]
            public bool showMidiKey2Remove { get; set; }

            [JsonProperty(PropertyName = "selectedMidiKey3")]
            public string selectedMidiKey3 { get; set; }

            [JsonProperty(PropertyName = "MidiKey3")]
            public List<DisplayMidiItem> MidiKey3 { get; set; }

            [JsonProperty(PropertyName = "selectedMidiVelocity3")]
            public string selectedMidiVelocity3 { get; set; }

            [JsonProperty(PropertyName = "MidiVelocity3")]
            public List<DisplayMidiItem> MidiVelocity3 { get; set; }

            [JsonProperty(PropertyName = "showMidiKey3")]
            public bool showMidiKey3 { get; set; }

            [JsonProperty(PropertyName = "showMidiKey3Add")]
            public bool showMidiKey3Add { get; set; }

            [JsonProperty(PropertyName = "showMidiKey3Remove")]
            public bool showMidiKey3Remove { get; set; }

            [JsonProperty(PropertyName = "selectedMidiKey4")]
            public string selectedMidiKey4 { get; set; }

            [JsonProperty(PropertyName = "MidiKey4")]
            public List<DisplayMidiItem> MidiKey4 { get; set; }

            [JsonProperty(PropertyName = "selectedMidiVelocity4")]
            public string selectedMidiVelocity4 { get; set; }

            [JsonProperty(PropertyName = "MidiVelocity4")]
            public List<DisplayMidiItem> MidiVelocity4 { get; set; }

            [JsonProperty(PropertyName = "showMidiKey4")]
            public bool showMidiKey4 { get; set; }

            [JsonProperty(PropertyName = "showMidiKey4Add")]
            public bool showMidiKey4Add { get; set; }

            [JsonProperty(PropertyName = "showMidiKey4Remove")]
            public bool showMidiKey4Remove { get; set; }

            [JsonProperty(PropertyName = "selectedMidiKey5")]
            public string selectedMidiKey5 { get; set; }

            [JsonProperty(PropertyName = "MidiKey5")]
            public List<DisplayMidiItem> MidiKey5 { get; set; }

            [JsonProperty(PropertyName = "selectedMidiVelocity5")]
            public string selectedMidiVelocity5 { get; set; }

            [JsonProperty(PropertyName = "MidiVelocity5")]
            public List<DisplayMidiItem> MidiVelocity5 { get; set; }

            [JsonProperty(PropertyName = "showMidiKey5")]
            public bool showMidiKey5 { get; set; }

            [JsonProperty(PropertyName = "showMidiKey5Remove")]
            public bool showMidiKey5Remove { get; set; }


            [JsonProperty(PropertyName = "showTranslationFile")]
            public bool showTranslationFile { get; set; }

            [JsonProperty(PropertyName = "cycletranslationFile")]
            public string cycletranslationFile { get; set; }

            [JsonProperty(PropertyName = "cycletranslationFileFilename")]
            public string cycletranslationFileFilename { get; set; }

            [JsonProperty(PropertyName = "translationFile")]
            public string translationFile { get; set; }

            [JsonProperty(PropertyName = "translationFileFilename")]
            public string translationFileFilename { get; set; }

            public string translationFileFullPath { get; set; }

            public int currentNoteValue { get; set; }
            [JsonProperty(PropertyName = "MidiInPort")]
            public List<DisplayMidiItem> MidiInPort { get; set; }

            [JsonProperty(PropertyName = "selectedMidiInPort")]
            public string selectedMidiInPort { get; set; }

            [JsonProperty(PropertyName = "middleC3")]
            public bool middleC3 { get; set; }

            [JsonProperty(PropertyName = "middleC4")]
            public bool middleC4 { get; set; }

            [JsonProperty(PropertyName = "middleC5")]
            public bool middleC5 { get; set; }

            [JsonProperty(PropertyName = "buttonTypeCycle")]
            public bool buttonTypeCycle { get; set; }

            [JsonProperty(PropertyName = "showCycle")]
            public bool showCycle { get; set; }

            [JsonProperty(PropertyName = "showNonCycle")]
            public bool showNonCycle { get; set; }

            [JsonProperty(PropertyName = "showMidiIn")]
            public bool showMidiIn { get; set; }

            public int? currentStep { get; set; }

            [JsonProperty(PropertyName = "CycleType")]
            public List<DisplayMidiItem> CycleType { get; set; }

            [JsonProperty(PropertyName = "selectedCycleType")]
            public string selectedCycleType { get; set; }

            public StepConverter.eCycleDirection cycleDirection { get; set; }
            public StepEntry currentCycleStep { get; set; } 

            [JsonProperty(PropertyName = "buttonTypeLatch")]
            public bool buttonTypeLatch { get; set; }

            [JsonProperty(PropertyName = "showLatchGroup")]
            public bool showLatchGroup { get; set; }

            [JsonProperty(PropertyName = "latchGroup")]
            public List<DisplayMidiItem> latchGroup { get; set; }

            [JsonProperty(PropertyName = "selectedLatchGroup")]
            public string selectedLatchGroup { get; set; }

            [JsonProperty(PropertyName = "latchgroupnew")]
            public string latchgroupnew { get; set; }

            [JsonProperty(PropertyName = "enableLogging")]
            public bool enableLogging { get; set; }

            [JsonProperty(PropertyName = "button1icon")]
            public bool button1icon { get; set; }

            [JsonProperty(PropertyName = "button2icons")]
            public bool button2icons { get; set; }

            [JsonProperty(PropertyName = "showIconSelection")]
            public bool showIconSelection { get; set; }

            [JsonProperty(PropertyName = "showNoIconSelection")]
            public bool showNoIconSelection { get; set; }

            [JsonProperty(PropertyName = "noIconText")]
            public string noIconText { get; set; }

            [JsonProperty(PropertyName = "removeButton")]
            public bool? removeButton { get; set; }

            [JsonProperty(PropertyName = "showPopupWindow")]
            public string showPopupWindow { get; set; }

            [JsonProperty(PropertyName = "selectedNoteOffVelocity")]
            public string selectedNoteOffVelocity { get; set; }

            [JsonProperty(PropertyName = "NoteOffVelocity")]
            public List<DisplayMidiItem> NoteOffVelocity { get; set; }

            [JsonProperty(PropertyName = "showArticulation")]
            public bool showArticulation { get; set; }

            [JsonProperty(PropertyName = "articulation")]
            public bool articulation { get; set; }

            [JsonProperty(PropertyName = "selectedNoteDropdownType")]
            public string selectedNoteDropdownType { get; set; }

            [JsonProperty(PropertyName = "NoteDropdownType")]
            public List<DisplayMidiItem> NoteDropdownType { get; set; }

            [JsonProperty(PropertyName = "articulationFile")]
            public string articulationFile { get; set; }

            [JsonProperty(PropertyName = "articulationFileFilename")]
            public string articulationFileFilename { get; set; }

            public string articulationFileFullPath { get; set; }

            [JsonProperty(PropertyName = "NoteList")]
            public List<NoteEntry> NoteList { get; set; }

            [JsonProperty(PropertyName = "NoteListNotes")]
            public List<DisplayMidiItem> NoteListNotes { get; set; }

            [JsonProperty(PropertyName = "pv")]
            public string pluginVersion { get; set; }
        }


        #endregion
    }
}
