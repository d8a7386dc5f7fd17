/*
 * Runs one parsed script for one Stream Deck context. The script text comes either from a watched
 * file or from inline text, and CommandController parses it again only when the text differs from
 * what was last parsed. Input arrives from several sources: MIDI connection callbacks, key and
 * dial presses, releases and rotations, touch taps, deep links, device connect and disconnect,
 * shared timers and variable changes. Each input is matched against every command's events and
 * then checked with AreAllEventsFulfilled. A matching command runs through ExecuteCommand2, which
 * takes a per-context command lock, publishes built-in variables, records the command in an event
 * chain to stop re-entry, and runs its actions. Action results become ScriptEngine_* events. All
 * of these paths share KeyIsPressed, DialIsRotated, state and the press/release cursors, and
 * activation must connect MIDI before the script is parsed and init commands run.
 */
using BarRaider.SdTools;
using org.matheval.Functions;
using org.matheval;
using StreamDeck_Midi.Helpers;
using StreamDeck_Midi.Script;
using StreamDeck_Midi.Script.Actions;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.ActionsV2;
using StreamDeck_Midi.Script.Commands;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using static BarRaider.SdTools.SDConnection;
using static StreamDeck_Midi.Script.IScriptEngineBase;
using static StreamDeck_Midi.StreamDeckMethods;

namespace StreamDeck_Midi.Script
{
    /// <summary>
    /// One instance exists per context. Dispose detaches it from the shared variable and timer
    /// controllers, so those stop calling back into a disposed engine.
    /// </summary>
    internal class ScriptEngineV2 : IScriptEngineBase, IDisposable
    {
        /// <summary>
        /// Created by ConnectMidi and set to null by DisconnectMidi. It is passed, possibly null,
        /// into every fulfilment check and action execution.
        /// </summary>
        private Midi.Connection midiConnection;

        /// <summary>
        /// Used as the owner key for variables, saved values and timers, and passed to every
        /// WillTriggerCommand. DialRotate alone adds "_main" or "_secondary" to it.
        /// </summary>
        public string ContextId;

        // Device settings
        public string MidiIn;
        /// <summary>
        /// MidiIn and MidiOut are compared with the live connection's ports in ConnectMidi to
        /// decide whether to reconnect. They are also copied into built-in variables and into each
        /// action.
        /// </summary>
        public string MidiOut;

        // Script settings
        public string ActiveScript;
        /// <summary>
        /// ScriptPath is only used when LoadScriptFromFile is true. ActiveScript holds the text to
        /// be parsed; it is set by SetActiveScript, LoadScriptFile and the file-change handler, and
        /// becomes empty when the file is missing.
        /// </summary>
        public string ScriptPath;
        /// <summary>
        /// When true, activation runs init commands immediately. Most dispatch paths (Event_Common,
        /// ExecuteCommand2, timers, variable changes) also do nothing when this is true and
        /// IsActive is false.
        /// </summary>
        private bool IsBackgroundScript;
        /// <summary>
        /// Toggled through SetActiveState. KeyPressed, KeyReleased, DialPressed, DialReleased,
        /// DeepLinkReceived, DeviceDidConnect and HandleInitCommands return early while it is
        /// false.
        /// </summary>
        public bool IsActive;
        /// <summary>
        /// Sent with each MessageChanged event so the receiver can tell which of several scripts
        /// the message belongs to.
        /// </summary>
        public int ScriptNumber;
        public event ScriptEngine_MessageChanged ScriptEngine_MessageChangedEvent;
        public event ScriptEngine_SetState ScriptEngine_SetStateEvent;
        public event ScriptEngine_ShowImage ScriptEngine_ShowImageEvent;
        public event ScriptEngine_ShowText ScriptEngine_ShowTextEvent;
        public event ScriptEngine_ShowTitle ScriptEngine_ShowTitleEvent;
        public event ScriptEngine_ShowIcon ScriptEngine_ShowIconEvent;
        public event ScriptEngine_ShowLeftIcon ScriptEngine_ShowLeftIconEvent;
        public event ScriptEngine_ShowRightIcon ScriptEngine_ShowRightIconEvent;
        public event ScriptEngine_ShowLargeIcons ScriptEngine_ShowLargeIconsEvent;
        public event ScriptEngine_ShowValue ScriptEngine_ShowValueEvent;
        public event ScriptEngine_ShowVU ScriptEngine_ShowVUEvent;
        public event ScriptEngine_ShowDesign ScriptEngine_ShowDesignEvent;
        public event ScriptEngine_ShowValueDisplay ScriptEngine_ShowValueDisplayEvent;
        public event ScriptEngine_ShowDisplay ScriptEngine_ShowDisplayEvent;
        public event ScriptEngine_SetSpeed ScriptEngine_SetSpeedEvent;
        public event ScriptEngine_SetIconSize ScriptEngine_SetIconSizeEvent;
        public event ScriptEngine_SetIconPosition ScriptEngine_SetIconPositionEvent;
        public event ScriptEngine_SetMinMaxStepPosition ScriptEngine_SetMinMaxStepPositionEvent;
        public event ScriptEngine_SetVpotEndless ScriptEngine_SetVpotEndlessEvent;
        public event ScriptEngine_SetVpotSize ScriptEngine_SetVpotSizeEvent;
        public event ScriptEngine_SetVpotSpan ScriptEngine_SetVpotSpanEvent;
        public event ScriptEngine_SetTitlePosition ScriptEngine_SetTitlePositionEvent;
        public event ScriptEngine_SetVUScale ScriptEngine_SetVUScaleEvent;
        public event ScriptEngine_SetAvoidFader ScriptEngine_SetAvoidFaderEvent;
        public event ScriptEngine_SetListOptions ScriptEngine_SetListOptionsEvent;
        public event ScriptEngine_ShowList ScriptEngine_ShowListEvent;
        public event ScriptEngine_HideList ScriptEngine_HideListEvent;
        public event ScriptEngine_FocusList ScriptEngine_FocusListEvent;
        public event ScriptEngine_CommandExecutionStartStop ScriptEngine_CommandExecutionStartStopEvent;
        public event ScriptEngine_SetLayout ScriptEngine_SetLayoutEvent;
        public event ScriptEngine_VariableChanged ScriptEngine_VariableChangedEvent;
        public event ScriptEngine_GlobalVariableChanged ScriptEngine_GlobalVariableChangedEvent;
        /// <summary>
        /// Returns true when ParsedText is null or whitespace, or when it differs from
        /// ActiveScript. For example, ActiveScript "a" with ParsedText "a" gives false. An empty
        /// ActiveScript with an empty ParsedText gives true, so an empty script is parsed again on
        /// each call.
        /// </summary>
        private bool scriptChanged { get
            {
                if(String.IsNullOrWhiteSpace(ParsedText))
                    return true;
                else if (ParsedText != ActiveScript)
                    return true;

                return false;
            } }

        /// <summary>
        /// If commandController were null, the lifted comparison null &gt; 0 yields false.
        /// Otherwise the result is true as soon as any command has an Init or InitPlus event.
        /// </summary>
        public bool InitEventPresent()
        {
            return commandController?.GetCommands().Where(x => x.HasInitEvent || x.HasInitPlusEvent).Count() > 0;
        }

        // Misc settings
        private bool LoadScriptFromFile = true;
        /// <summary>
        /// Row and Column stay -1 unless the constructor receives a position. They are published as
        /// e_row and e_column to every executing command.
        /// </summary>
        private int Row = -1;
        private int Column = -1;

        /// <summary>
        /// Holds the parsed commands and the config flags, such as TriggerOnLocalMidiEvents and
        /// TriggerOnUnchangedVariables, that change how events are dispatched. Parse replaces its
        /// commands in place.
        /// </summary>
        internal CommandController commandController = new CommandController();
        /// <summary>
        /// Script Handling
        /// </summary>
        internal TSFile ScriptFile = null;
        /// <summary>
        /// ScriptMessage and ShowMessage are both rewritten by PrepareScriptMessage after each
        /// parse. ShowMessage is true exactly when the message is non-empty.
        /// </summary>
        public string ScriptMessage;
        public bool ShowMessage;
        /// <summary>
        /// Copied onto every action just before it executes, so changes take effect from the next
        /// command run.
        /// </summary>
        public string ButtonType;
        private string ScriptText; // Used in LoadScriptFromFile = false, and when Property inspectors contents changes

        /// <summary>
        /// scriptChanged compares this against ActiveScript. VariablesDeletedEvent clears it to
        /// force a parse of unchanged text.
        /// </summary>
        private string ParsedText; // Used for logging and to determine if we need to reparse
        /// <summary>
        /// Cancelled by the port-state handler, so the 5-second wait in WaitForOpenedPorts ends
        /// early once both ports connect. HandleInitCommands replaces it each time it starts a wait
        /// thread.
        /// </summary>
        private System.Threading.CancellationTokenSource InitThreadToken;
        private System.Threading.Thread InitThread = null;
        /// <summary>
        /// Serialises WaitForOpenedPorts' timeout path and the port-state handler. Together with
        /// WaitingForOpenedPorts, this lets only one of them trigger the delayed init run.
        /// </summary>
        private object InitLock = new object();
        /// <summary>
        /// True only between the start of a wait thread and the moment either the timeout path or
        /// the port-state handler claims the delayed init run.
        /// </summary>
        private bool WaitingForOpenedPorts = false;
        /// <summary>
        /// One-shot timer that runs init commands 50 ms after both ports report connected. It
        /// disposes itself from its callback.
        /// </summary>
        private System.Threading.Timer midiConnectionTimer;
        /// <summary>
        /// Set by KeyPressed, DialPressed and SetKeyPressedState, and cleared by the release
        /// methods. It is passed to event matching and copied to actions, and it selects the
        /// "_secondary" dial id in DialRotate.
        /// </summary>
        private bool KeyIsPressed = false;
        /// <summary>
        /// Set by DialRotate and cleared only in DialReleased's finally block. It therefore stays
        /// true from the first rotation until the dial is released.
        /// </summary>
        private bool DialIsRotated = false;
        /// <summary>
        /// Button state sent to fulfilment checks and published as e_state. Actions see 0 as Off
        /// and any other value as On. A State action return overwrites it.
        /// </summary>
        private UInt32 state = 0;
        private int value = 0;
        /// <summary>
        /// Index into the filtered list of press commands, not into the full command list. At -1
        /// the first press advances it to 0. A NextPress action return can set it directly.
        /// </summary>
        private int CurrentPressCommandIndex = -1;
        /// <summary>
        /// Separate round-robin cursors into the release-command list for rotated and unrotated
        /// dial releases. KeyReleased uses only the unrotated one.
        /// </summary>
        private int CurrentReleaseRotatedCommandIndex = -1;
        private int CurrentReleaseCommandIndex = -1;
        /// <summary>
        /// True only while a press or release command is executing. Variable-change handling checks
        /// it so that a change caused by that command does not start another press or release
        /// command.
        /// </summary>
        private bool KeyPressedEventChain = false;
        /// <summary>
        /// Taken by the press and release methods so that a press and a release are never processed
        /// at the same time for this engine.
        /// </summary>
        private object keylock = new object();
        private bool disposedValue;

        private List<eEvent_Type> TypesNotAllowedWithInit = new List<eEvent_Type>() { eEvent_Type.Unkown, eEvent_Type.TimeCode, eEvent_Type.Press, eEvent_Type.Release };
        /// <summary>
        /// Filled by CommandController.Parse through its out parameter and rendered by
        /// PrepareScriptMessage.
        /// </summary>
        private List<string> scriptMessages = new List<string>();

        /// <summary>
        /// Behind LockScript and ReleaseScript. Enter can return false, which LockScript reports as
        /// a timeout.
        /// </summary>
        private QueuedLock2 queuedLock = new QueuedLock2();

        /// <summary>
        /// The engine parses and connects MIDI only when constructed active. An inactive engine
        /// leaves ActiveScript null until SetActiveState(true) or SetScriptSource sets it.
        /// </summary>
        public ScriptEngineV2(int scriptNumber, string contextId, string midiIn, string midiOut, bool loadScriptFromFile, string scriptPath, string scriptText, int row, int column, bool isActive = true, bool isBackgroundScript = false, string buttonType = "")
        {
            if(StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:Instance [{contextId} midiIn=({midiIn}), midiOut=({midiOut}), loadScriptFromFile=({loadScriptFromFile}), scriptPath=({scriptPath}), isActive=({isActive})]");
            ContextId = contextId;
            MidiIn = midiIn;
            MidiOut = midiOut;

            ScriptPath = scriptPath;
            ScriptText = scriptText;
            LoadScriptFromFile = loadScriptFromFile;
            IsActive = isActive;
            IsBackgroundScript = isBackgroundScript;
            ScriptNumber = scriptNumber;
            
                Row = row;
                Column = column;
            ButtonType = buttonType;

            ScriptController.Initialize();

            if (IsActive)
                ActivateScript();
        }

        /// <summary>
        /// MIDI is connected first so that HandleInitCommands can see whether both ports are open.
        /// Variable handlers are attached only after the script is parsed. Only background scripts
        /// run init commands here.
        /// </summary>
        private void ActivateScript()
        {
            ConnectMidi();
            SetActiveScript();
            ParseScriptIfNeeded(true);
            VariableController.AttachScript(VariableChangedEvent, VariablesDeletedEvent);
            if (IsBackgroundScript)
                HandleInitCommands();
        }

        /// <summary>
        /// Releases the MIDI ports and the file watcher and detaches from variable updates. The
        /// commands parsed last stay in commandController, so a later activation re-parses only if
        /// the script text changed.
        /// </summary>
        private void DeactivateScript()
        {
            DisconnectMidi();
            DisposeScriptFile();
            VariableController.DetachScript(VariableChangedEvent, VariablesDeletedEvent);
            IsActive = false;
            
        }

        /// <summary>
        /// Acts only on a real transition, so repeated calls with the same value neither reconnect
        /// MIDI nor re-run init commands.
        /// </summary>
        public void SetActiveState(bool isActive)
        {
            bool changed = IsActive != isActive;
            IsActive = isActive;
            if (changed)
            {
                if(StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:SetActiveState [{ContextId} isActive=({isActive})]");

                if (IsActive)
                    ActivateScript();
                else
                    DeactivateScript();
            }
        }

        /// <summary>
        /// Triggered when an item is picked from the shown list. The internal name is turned into
        /// an integer with Tools.GetInt before matching. Each matching selectedfromlist event whose
        /// other conditions hold runs the command synchronously.
        /// </summary>
        public void ListItemSelected (string internalName, string name)
        {
            ParseScriptIfNeeded();
            List<Command> commands = commandController.GetCommands();
            foreach (Command command in commands)
            {
                IEnumerable<selectedfromlistEvent> foundEvents = command.Events.OfType<selectedfromlistEvent>().Where(e => e.WillTriggerCommand(ContextId, Tools.GetInt(internalName), name, commandController.config));
                foreach (selectedfromlistEvent foundEvent in foundEvents)
                {
                    if (command.AreAllEventsFulfilled(ContextId, midiConnection, foundEvent, null, KeyIsPressed, DialIsRotated, state))
                    {
                        ExecuteCommand2("ListItemSelected", ContextId, command);
                    }
                }
            }
        }

        /// <summary>
        /// Reads this context's "l_torrenia_list" string variable and splits it on commas. For "a,
        /// b,,c ", the split removes only the empty entry, and trimming then gives a, b, c. A
        /// whitespace-only entry such as " " in "a, ,b" survives the split and becomes "" after
        /// trimming.
        /// </summary>
        internal List<string> GetList()
        {
            List<string> result = VariableController.GetStringVariable(ContextId, "l_torrenia_list").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            result = result.Select(s => s.Trim()).ToList();
            return result;
        }

        internal int GetCommandCount()
        {
            return commandController.GetCommandCount();
        }

        public void SetButtonType(string buttonType)
        {
            ButtonType = buttonType;
        }

        /// <summary>
        /// Called By both Dials and buttons when Visual Feedback is needed
        /// </summary>
        /// <param name="_value"></param>
        /// <param name="buttonType"></param>
        public void SetValue(int _value, eEvent_Type buttonType)
        {
            // Exits before the value is saved, so an inactive background script does not update
            // its stored value.
            if (IsBackgroundScript && !IsActive)
                return;
            value = _value;
            ParseScriptIfNeeded();
            // SaveValue returns the value stored before this one. Fader and vpot events need both
            // values to decide whether a transition, such as crossing a threshold, triggers them.
            int previousValue = ValueController.SaveValue(ContextId, value);
        
            List<Script_Event> faderEvents = new List<Script_Event>();
            List<Command> commands = commandController.GetCommands();
            foreach (Command command in commands)
            {
                // Only Fader and VPot inputs dispatch commands here. For any other button type the
                // value is only stored.
                if (buttonType == eEvent_Type.Fader)
                {
                    foreach (faderEvent foundEvent in command.Events.Where(x => { faderEvent e = x as faderEvent; return e != null && e.WillTriggerCommand(ContextId, previousValue, value); }))
                    {
                        if (command.AreAllEventsFulfilled(ContextId, midiConnection, foundEvent, null, KeyIsPressed, DialIsRotated, state))
                        {
                            ExecuteCommand2("SetValue", ContextId, command);
                        }
                    }
                }
                else if (buttonType == eEvent_Type.VPot)
                {
                    foreach (vpotEvent foundEvent in command.Events.Where(x => { vpotEvent e = x as vpotEvent; return e != null && e.WillTriggerCommand(ContextId, previousValue, value); }))
                    {
                        if (command.AreAllEventsFulfilled(ContextId, midiConnection, foundEvent, null, KeyIsPressed, DialIsRotated, state))
                        {
                            ExecuteCommand2("SetValue", ContextId, command);
                        }
                    }
                }
            }
        }

        // Perform EventChain as an async call to avoid MIDI thread is not receiving data for this script
        private async Task<bool> ExecuteCommand(string method, string contextId, Command command, List<string> eventChain = null)
        {
            return await Task.Run(() => ExecuteCommand2(method, contextId, command, eventChain));
        }

        /// <summary>
        /// This is the single path through which every command runs. It returns true without
        /// running anything for an inactive background script, and false when the command lock
        /// cannot be taken or an exception occurs. Otherwise it returns RunActionList's result. The
        /// lock is always released in the finally block, even when setup throws.
        /// </summary>
        private bool ExecuteCommand2(string method, string contextId, Command command, List<string> eventChain = null)
        {
            if (IsBackgroundScript && !IsActive)
                return true;
            bool rc = false;
            if (command.LockCommand(contextId))
            {
                try
                {
                    LogCommandExecution(method, contextId, command);

                    AddBuiltinVariables(command);

                    // The eventChain list is changed in place. When Event_Common passes one chain
                    // to several commands, each later command therefore sees the IDs of those that
                    // ran before it, and nested triggers skip any command already listed.
                    if (eventChain == null)
                        eventChain = new List<string>();
                    eventChain.Add(command.ID);

                    rc = RunActionList(command, eventChain);
                }
                catch (Exception e)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"ScriptEngine:ExecuteCommand [{ContextId}:{command.ID} Exception {e}]");
                }
                finally
                {
                    command.ReleaseCommand(contextId);
                }
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"ScriptEngine:ExecuteCommand [{ContextId}:{command.ID} Command lock could not be obtained.]");
                rc = false;
            }
            return rc;
        }

        private void LogCommandExecution(string function, string contextId, Command command)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:{function} [{ContextId}:{command.ID} Executing command {command}]");
        }

        /// <summary>
        /// Called from StreamDeckMethods.
        /// Needed for e_state variable to be valid
        /// </summary>
        /// <param name="_state"></param>
        public void SetButtonState(UInt32 _state)
        {
            state = _state;
        }

        /// <summary>
        /// Called when Key is pressed/released
        /// </summary>
        /// <param name="isPressed"></param>
        public void SetKeyPressedState (bool isPressed)
        {
            KeyIsPressed = isPressed;
        }

        /// <summary>
        /// Uses the last parsed commands without re-parsing. Convert.ToInt32 rounds each float
        /// coordinate to the nearest integer with ties going to the even value, so X 12.5 becomes
        /// 12 and 13.5 becomes 14.
        /// </summary>
        public void TouchPress (SkiaSharp.SKPoint touchPoint)
        {
            List<Script_Event> touchButtonEvents = new List<Script_Event>();
            List<Command> commands = commandController.GetCommands();
            foreach (Command command in commands)
            {
                foreach (tapEvent foundEvent in command.Events.Where(x => { tapEvent e = x as tapEvent; return e != null && e.WillTriggerCommand(ContextId, KeyIsPressed, 0, Convert.ToInt32(touchPoint.X), Convert.ToInt32(touchPoint.Y)); }))
                {
                    touchButtonEvents.Add(foundEvent);
                }
            }
            // The taps are dispatched with a fresh event chain, so none of the commands are
            // blocked by earlier chains.
            if (touchButtonEvents.Count > 0)
                Event_Common(touchButtonEvents, new List<string>());
        }

        /// <summary>
        /// The rotated flag set here stays true until DialReleased. That release path uses it to
        /// choose the rotated cursor and to match release events.
        /// </summary>
        public void DialRotate(int ticks)
        {
            DialIsRotated = true;
            // Rotate events are matched against a derived id, for example "abc_main", or
            // "abc_secondary" while the dial is held. This lets a script tell plain turns from
            // push-and-turn.
            string id = KeyIsPressed ? ContextId + "_secondary" : ContextId + "_main";
            List<Script_Event> dialRotationEvents = new List<Script_Event>();
            List<Command> commands = commandController.GetCommands();
            foreach (Command command in commands)
            {
                foreach (rotateEvent foundEvent in command.Events.Where(x => { rotateEvent e = x as rotateEvent; return e != null && e.WillTriggerCommand(id, KeyIsPressed, ticks); }))
                {
                    dialRotationEvents.Add(foundEvent);
                }
            }
            if (dialRotationEvents.Count > 0)
                Event_Common(dialRotationEvents, new List<string>());
        }

        /// <summary>
        /// Behaves like KeyPressed except that it does not change state. It passes null for the
        /// rotated flag when checking press commands.
        /// </summary>
        public bool DialPressed()
        {
            if (!IsActive)
                return true;
            lock(keylock)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:DialPressed [" + ContextId + " Start]");
                KeyIsPressed = true;
                bool returnVal = true;

                // Execute press commands with upcoming release commands
                ParseScriptIfNeeded();
                List<Command> pressCommands = commandController.GetCommands().Where(x => x.HasPressEvent).ToList();
                if (pressCommands.Count > 0)
                {
                    // The cursor advances before the loop, so successive presses cycle through
                    // press commands. With 3 commands and the cursor at -1, the first press tries
                    // command 0 and the second tries command 1.
                    CurrentPressCommandIndex++;
                    if (CurrentPressCommandIndex > pressCommands.Count - 1)
                        CurrentPressCommandIndex = 0;
                    int startCommandIndex = CurrentPressCommandIndex;
                    // Each press command is tried at most once. Starting at 1 with none fulfilled,
                    // the loop tries 1, 2 and 0, then stops when the cursor returns to 1. Only the
                    // first fulfilled command runs.
                    for (int i = 0; i < pressCommands.Count; i++)
                    {
                        Command pressCommand = pressCommands[CurrentPressCommandIndex];
                        IEvent pressEvent = pressCommand.Events.Where(x => x.EventType == eEvent_Type.Press).FirstOrDefault();
                        if (pressCommand.AreAllEventsFulfilled(ContextId, midiConnection, pressEvent, null, KeyIsPressed, null, state))
                        {
                            // This flag is raised only for the duration of the press command, so
                            // variable changes made by its actions cannot start other press or
                            // release commands.
                            KeyPressedEventChain = true;
                            returnVal = ExecuteCommand2("DialPressed", ContextId, pressCommand);
                            KeyPressedEventChain = false;
                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:DialPressed [" + ContextId + " End]");
                            return returnVal;
                        }
                        CurrentPressCommandIndex++;
                        if (CurrentPressCommandIndex > pressCommands.Count - 1)
                            CurrentPressCommandIndex = 0;
                        if (CurrentPressCommandIndex == startCommandIndex)
                            break; // One round of commands executed
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:DialPressed [" + ContextId + " End, no press commands with multi-event criteria met found]");
                    return false;
                }
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:DialPressed [" + ContextId + " End, no press commands found]");
                return false;
            }
        }

        /// <summary>
        /// Returns true when inactive or when the script has no release commands. Otherwise the
        /// result comes from the release command that ran, or true if none ran.
        /// </summary>
        public bool DialReleased(bool isRotated)
        {
            if (!IsActive)
                return true;
            bool returnVal = true;
            // Cleared before waiting on keylock, so the flag is already false while any press
            // handler still holding the lock finishes.
            KeyIsPressed = false;
            lock (keylock)
            {
                try
                {
                    List<Command> releaseCommands = commandController.GetCommands().Where(x => x.HasReleaseEvent).ToList();
                    if (releaseCommands.Count == 0)
                        return true;
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:DialReleased [" + ContextId + " Start]");
                    // Execute press commands with upcoming release commands
                    List<Command> pressCommands = commandController.GetCommands().Where(x => x.HasPressEvent).ToList();

                    // Without press commands, release commands cycle round-robin on their own.
                    // With press commands, only a release command that follows the most recent
                    // press command in the script can run.
                    if (pressCommands.Count == 0)
                    {
                        // Rotated and unrotated releases keep separate cursors, so turning the
                        // dial does not shift the rotation through plain-release commands.
                        if (isRotated) // Only run commands with upcoming release commands
                            returnVal = GetNextRelease(isRotated, ref returnVal, ref CurrentReleaseRotatedCommandIndex);
                        else
                            returnVal = GetNextRelease(isRotated, ref returnVal, ref CurrentReleaseCommandIndex);
                    }
                    else
                    {
                        returnVal = GetNextPress(isRotated, returnVal, pressCommands);
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:DialReleased [" + ContextId + " End]");
                }
                catch (Exception e)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:DialReleased [{ContextId} Exception: {e}]");
                }
                finally
                {
                    // Runs even on the early return for scripts without release commands, so
                    // DialIsRotated is always reset when the dial is released.
                    DialIsRotated = false;
                }
                return returnVal;
            }
        }

        // Searching for the release commands that comes before the next press one
        private bool GetNextPress(bool isRotated, bool sendResult, List<Command> pressCommands)
        {
            // Finds the current press command's position in the full command list. Math.Max maps a
            // -1 cursor to the first press command. For [P0, R1, R2, P3, R4] with the cursor at 1,
            // the start is P3, so only R4 is considered.
            int startPos = pressCommands.Count > 0 ? commandController.GetCommands().IndexOf(pressCommands[Math.Max(0, CurrentPressCommandIndex)]) : CurrentPressCommandIndex;
            for (int i = startPos + 1; i < commandController.GetCommands().Count; i++)
            {
                Command releaseCommand = commandController.GetCommands()[i];
                // The scan stops at the first fulfilled release command or at the next press
                // command, whichever comes first. A command that has both a press and a release
                // event is treated as a release command here.
                if (releaseCommand.HasReleaseEvent)
                {
                    Script_Event foundEvent = releaseCommand.Events.Where(x => x.EventType == eEvent_Type.Release).FirstOrDefault();
                    // The release event must also accept the current rotated flag, so a release
                    // tied to rotation does not fire on a plain release.
                    if (foundEvent is releaseEvent re && re.WillTriggerCommand(ContextId, isRotated) &&
                        releaseCommand.AreAllEventsFulfilled(ContextId, midiConnection, foundEvent, null, KeyIsPressed, DialIsRotated))
                    {
                        sendResult = ExecuteCommand2("GetNextPress", ContextId, releaseCommand);
                        if (pressCommands.Count == 0)
                            CurrentPressCommandIndex = i;
                        break;
                    }
                }
                else if (releaseCommand.HasPressEvent)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:DialReleased [" + ContextId + " No (release) command found before next (press) command]");
                    break;
                }
            }
            return sendResult;
        }

        /// <summary>
        /// Cycles through release commands like the press loop does, advancing the caller's cursor
        /// field through ref. It returns the executed command's result, or true when no release
        /// command was fulfilled.
        /// </summary>
        private bool GetNextRelease(bool isRotated, ref bool sendResult, ref int currentIndex)
        {
            List<Command> releaseCommands = commandController.GetCommands().Where(x => x.HasReleaseEvent).ToList();
            if (releaseCommands.Count > 0)
            {
                currentIndex++;
                if (currentIndex > releaseCommands.Count - 1)
                    currentIndex = 0;
                int startCommandIndex = currentIndex;
                for (int i = 0; i < releaseCommands.Count; i++)
                {
                    // A command whose first Release-typed event is not a releaseEvent is passed
                    // over, although the cursor still advances past it.
                    if (releaseCommands[currentIndex].Events.FirstOrDefault(x => x.EventType == eEvent_Type.Release) is releaseEvent releaseEvent)
                    {
                        if (releaseEvent.WillTriggerCommand(ContextId, isRotated))
                        {
                            Command command = releaseCommands[currentIndex];
                            if (command.AreAllEventsFulfilled(ContextId, midiConnection, releaseEvent, null, KeyIsPressed, DialIsRotated, state))
                            {
                                // Dont execute command Async -> message handling will stop...
                                KeyPressedEventChain = true;
                                sendResult = ExecuteCommand2("GetNextRelease", ContextId, command);
                                KeyPressedEventChain = false;

                                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:DialReleased [" + ContextId + " End]");
                                return sendResult;
                            }
                        }
                    }
                    currentIndex++;
                    if (currentIndex > releaseCommands.Count - 1)
                        currentIndex = 0;
                    if (currentIndex == startCommandIndex)
                        break; // One round of commands executed
                }
            }
            return true;
        }

        /// <summary>
        /// Called when Midi ports are set/changed
        /// </summary>
        /// <param name="midiIn"></param>
        /// <param name="midiOut"></param>
        public void SetMidiPorts(string midiIn, string midiOut)
        {
            if(StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:SetMidiPorts [{ContextId} midiIn=({midiIn}), midiOut=({midiOut})]");
            // ConnectMidi keeps the existing connection when both port names are unchanged. This
            // method does not check IsActive, so ports are opened even for an inactive engine.
            MidiIn = midiIn;
            MidiOut = midiOut;
            ConnectMidi();
        }

        /// <summary>
        /// Called to set the location of the script
        /// </summary>
        public void SetScriptSource(bool loadScriptFromFile, string scriptPath, string scriptText)
        {
            // Both flags are computed before the fields are overwritten. A foreground script whose
            // only change is edited text is parsed again without re-running init. Any change to a
            // background script, and any change of source mode or path, re-runs init.
            bool changed = (ScriptText != scriptText || LoadScriptFromFile != loadScriptFromFile) || ScriptPath != scriptPath;
            bool changedInit = (IsBackgroundScript || LoadScriptFromFile != loadScriptFromFile) || ScriptPath != scriptPath;
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:SetScriptSource [{ContextId} loadScriptFromFile=({loadScriptFromFile}), scriptPath=({scriptPath}), changed=({changed}, runInit={changedInit})]");
            
            ScriptText = scriptText;
            LoadScriptFromFile = loadScriptFromFile;
            ScriptPath = scriptPath;

            if (changed)
            {
                SetActiveScript();
                ParseScriptIfNeeded(true);
                // Init runs only when the new source produced non-blank text. A missing file,
                // which leaves ActiveScript empty, does not start init commands.
                if (changedInit && !String.IsNullOrWhiteSpace(ActiveScript))
                    HandleInitCommands();
            }
        }

        /// <summary>
        /// Called when keydown events from streamdeck is received (should not be relevant for Dials...)
        /// </summary>
        public bool KeyPressed(UInt32 _state)
        {
            if (!IsActive)
                return true;
            lock (keylock)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:KeyPressed [" + ContextId + " Start]");
                // The new state is stored before matching, so press events compare against the
                // state reported with this key press.
                state = _state;
                KeyIsPressed = true;
                bool returnVal = true;

                // Execute press commands with upcoming release commands
                ParseScriptIfNeeded();
                List<Command> pressCommands = commandController.GetCommands().Where(x => x.HasPressEvent).ToList();
                if (pressCommands.Count > 0)
                {
                    // The round-robin selection works the same way as in DialPressed. The first
                    // fulfilled press command at or after the advanced cursor runs, and only one
                    // runs per press.
                    CurrentPressCommandIndex++;
                    if (CurrentPressCommandIndex > pressCommands.Count - 1)
                        CurrentPressCommandIndex = 0;
                    int startCommandIndex = CurrentPressCommandIndex;
                    for (int i = 0; i < pressCommands.Count; i++)
                    {
                        Command pressCommand = pressCommands[CurrentPressCommandIndex];
                        IEvent pressEvent = pressCommand.Events.Where(x => x.EventType == eEvent_Type.Press).FirstOrDefault();
                        if (pressCommand.AreAllEventsFulfilled(ContextId, midiConnection, pressEvent, null, KeyIsPressed, null, state))
                        {
                            KeyPressedEventChain = true;
                            returnVal = ExecuteCommand2("KeyPressed", ContextId, pressCommand);
                            KeyPressedEventChain = false;
                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:KeyPressed [" + ContextId + " End]");
                            return returnVal;
                        }
                        CurrentPressCommandIndex++;
                        if (CurrentPressCommandIndex > pressCommands.Count - 1)
                            CurrentPressCommandIndex = 0;
                        if (CurrentPressCommandIndex == startCommandIndex)
                            break; // One round of commands executed
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:KeyPressed [" + ContextId + " End, no press commands with multi-event criteria met found]");
                    return false;
                }
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:KeyPressed [" + ContextId + " End, no press commands found]");
                return false;
            }
        }

        /// <summary>
        /// Called when keyup events from streamdeck is received (should not be relevant for Dials...)
        /// </summary>
        public bool KeyReleased(UInt32 _state)
        {
            if (!IsActive)
                return true;
            bool returnVal = true;
            // Cleared before waiting on keylock. Fulfilment checks for release commands therefore
            // always see the key as released.
            KeyIsPressed = false;
            lock (keylock)
            {
                try
                {
                    List<Command> commands = commandController.GetCommands();
                    // Scripts with no release commands return before state is updated.
                    if (!commands.Any(x => x.HasReleaseEvent))
                        return true;
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:KeyReleased [" + ContextId + " Start]");
                    state = _state;
                    // Execute press commands with upcoming release commands
                    List<Command> pressCommands = commandController.GetCommands().Where(x => x.HasPressEvent).ToList();
                    // Without press commands, release commands cycle on the unrotated cursor.
                    // currentCommandIndex is then -1 and the forward scan below is skipped.
                    if (pressCommands.Count == 0)
                        returnVal = GetNextRelease(false, ref returnVal, ref CurrentReleaseCommandIndex);
                    // With press commands, the scan starts just after the last pressed command in
                    // the full list. It runs the first fulfilled release command and stops early
                    // at the next press command.
                    int currentCommandIndex = pressCommands.Count == 0 ? -1 : commands.IndexOf(pressCommands[CurrentPressCommandIndex]);
                    if (currentCommandIndex != -1)
                    {
                        for (int i = currentCommandIndex + 1; i < commands.Count; i++)
                        {
                            Command releaseCommand = commands[i];
                            if (releaseCommand.HasReleaseEvent)
                            {
                                Script_Event foundEvent = releaseCommand.Events.Where(x => x.EventType == eEvent_Type.Release).FirstOrDefault();
                                if (releaseCommand.AreAllEventsFulfilled(ContextId, midiConnection, foundEvent, null, KeyIsPressed))
                                {
                                    // Dont execute command Async -> message handling will stop...
                                    returnVal = ExecuteCommand2("KeyReleased", ContextId, releaseCommand);
                                    break;
                                }
                            }
                            else if (releaseCommand.HasPressEvent)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:KeyReleased [" + ContextId + " No (release) command found before next (press) command]");
                                break;
                            }
                        }
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:KeyReleased [" + ContextId + " End]");
                }
                catch (Exception e)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:KeyReleased [{ContextId} Exception: {e}]");
                }
                return returnVal;
            }
        }

        /// <summary>
        /// Every deep-link event that accepts the path, query and fragment is collected, and the
        /// batch is dispatched through Event_Common with a fresh chain.
        /// </summary>
        public void DeepLinkReceived(string path, string query, string fragment)
        {
            if (!IsActive)
                return;

            ParseScriptIfNeeded();
            List<Script_Event> deeplinkEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (deeplinkEvent foundEvent in command.Events.Where(x => x.EventType == eEvent_Type.DeepLink))
                {
                    if (foundEvent.WillTriggerCommand(ContextId, path, query, fragment))
                        deeplinkEvents.Add(foundEvent);
                }
            }
            if (deeplinkEvents.Count > 0)
                Event_Common(deeplinkEvents, new List<string>());
        }

        /// <summary>
        /// Works the same way as DeepLinkReceived, matching device-connected events against the
        /// reported device info.
        /// </summary>
        public void DeviceDidConnect(StreamDeckDeviceInfo deviceInfo)
        {
            if (!IsActive)
                return;
            ParseScriptIfNeeded();
            List<Script_Event> deviceEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (deviceconnectedEvent foundEvent in command.Events.Where(x => x.EventType == eEvent_Type.DeviceConnected))
                {
                    if (foundEvent.WillTriggerCommand(ContextId, deviceInfo))
                        deviceEvents.Add(foundEvent);
                }
            }
            if (deviceEvents.Count > 0)
                Event_Common(deviceEvents, new List<string>());
        }

        /// <summary>
        /// Unlike DeviceDidConnect, this has no IsActive check. Event_Common still blocks inactive
        /// background scripts.
        /// </summary>
        public void DeviceDidDisConnect(string device)
        {
            ParseScriptIfNeeded();
            List<Script_Event> deviceEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (devicedisconnectedEvent foundEvent in command.Events.Where(x => x.EventType == eEvent_Type.DeviceDisConnected))
                {
                    if (foundEvent.WillTriggerCommand(ContextId, device))
                        deviceEvents.Add(foundEvent);
                }
            }
            if (deviceEvents.Count > 0)
                Event_Common(deviceEvents, new List<string>());
        }

        /// <summary>
        /// Init commands that send MIDI need open ports. If any init command has a MIDI action and
        /// either port is closed, the run is postponed to a wait thread. Otherwise it runs
        /// immediately on the caller's thread.
        /// </summary>
        public void HandleInitCommands()
        {
            if (!IsActive)
                return;
            try
            {
                bool midiActions = false;
                foreach (Command command in commandController.GetCommands().Where(x => x.HasInitEvent || x.HasInitPlusEvent))
                {
                    // The cast assumes every action is a Script_Action. The search stops at the
                    // first init command with a MIDI action.
                    if (command.Actions.Any(x => ((Script_Action)x).IsMidiAction))
                    {
                        midiActions = true;
                        break;
                    }
                }
                if (midiActions)
                {
                    if (midiConnection?.IsInPortConnected == true && midiConnection?.IsOutPortConnected == true)
                    {
                        RunInitCommands(" (script loaded)");
                    }
                    else
                    {
                        // The wait runs on its own thread so that the caller, which may be the
                        // constructor or a settings update, is not blocked for up to 5 seconds.
                        InitThreadToken = new CancellationTokenSource();
                        InitThread = new Thread(WaitForOpenedPorts);
                        InitThread.Start(InitThreadToken.Token);
                    }
                }
                else
                {
                    RunInitCommands(" (script loaded, no midi actions present)");
                }
            }
            catch (Exception e)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"ScriptEngine:HandleInitCommands [{ContextId} Exception {e}]");
            }

        }

        /// <summary>
        /// In inline mode the file watcher is dropped so that later file changes cannot overwrite
        /// the inline text.
        /// </summary>
        private void SetActiveScript()
        {
            if (LoadScriptFromFile)
            {
                LoadScriptFile();
            }
            else
            {
                DisposeScriptFile();
                ActiveScript = ScriptText;
            }
        }

        /// <summary>
        /// When the same path is already watched, nothing is re-read; updates come through
        /// FileChangedEvent. When the file does not exist, ActiveScript is cleared.
        /// </summary>
        private void LoadScriptFile()
        {
            // In inline mode any watcher is released and ActiveScript is left unchanged.
            if (!LoadScriptFromFile)
            {
                if (ScriptFile != null)
                {
                    DisposeScriptFile();
                }
                return;
            }

            if (ScriptFile != null)
            {
                // With the same path already watched, the method returns. ActiveScript keeps what
                // the watcher last delivered.
                if (ScriptFile.Path == ScriptPath)
                    return;
                DisposeScriptFile();
            }

            if(StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:LoadScriptFile [{ContextId} Attaching to file '{ScriptPath}']");
            ScriptFile = new TSFile(ScriptPath, true, true, true);
            // The handler is attached before the first read, so changes after this point are
            // picked up through FileChangedEvent.
            ScriptFile.FileChangedEvent += ScriptFile_FileChangedEvent;
            if (ScriptFile.IsFound)
            {
                ActiveScript = ScriptFile.Read();
                // Parses right away so the script is usable before the first file-change
                // notification arrives.
                ParseScriptIfNeeded(false);
            }
            else
            {
                ActiveScript = string.Empty;
            }
        }

        /// <summary>
        /// Called when the script file changes
        /// </summary>
        private void ScriptFile_FileChangedEvent(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            // Re-reads the file, or uses empty text when it has gone, and then parses.
            // scriptChanged skips the parse when the content matches what was last parsed.
            if (ScriptFile.IsFound)
            {
                if(StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:FileChangedEvent [{ContextId} file exist '{ScriptFile.Path}']");
                ActiveScript = ScriptFile.Read();
            }
            else
            {
                if(StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:FileChangedEvent [{ContextId} file does not exist '{ScriptFile.Path}']");
                ActiveScript = string.Empty;
            }
            ParseScriptIfNeeded();
        }

        /// <summary>
        /// The delayed text appears only in log messages. Init commands run in script order. A
        /// command whose other events are not fulfilled is skipped. The first command whose
        /// execution returns false cancels the rest.
        /// </summary>
        private void RunInitCommands(string delayed = "")
        {
            if (IsBackgroundScript && !IsActive)
                return;
            if(StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:RunInitCommands [" + ContextId + " start]");
            try
            {
                List<Command> initCommands = commandController.GetCommands().Where(x => x.HasInitEvent || x.HasInitPlusEvent).ToList();
                if (initCommands.Count == 0)
                {
                    if(StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:RunInitCommands [" + ContextId + " No (init) commands found]");
                }
                else 
                {
                    foreach (Command command in initCommands)
                    {
                        // The first Init-typed event is passed as the triggering event, together
                        // with the current key and button state.
                        if (command.AreAllEventsFulfilled(ContextId, midiConnection, command.Events.Where(x => x.EventType == eEvent_Type.Init).FirstOrDefault(), null, KeyIsPressed, null, state))
                        {
                            if (!ExecuteCommand2("RunInitCommands", ContextId, command))
                            {
                                if(StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:RunInitCommands [{ContextId} Execution of init commands cancelled due to problems executing ({command.OriginalString}) ({delayed})]");
                                break;
                            }
                        }
                        else
                        {
                            if(StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:RunInitCommands [{ContextId} not all events are fulfilled for (init) command ({command.OriginalString}) ({delayed})]");
                        }
                    }
                }
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptEngine:RunInitCommands [" + ContextId + " end]");
            }
            catch (Exception e)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"ScriptEngine:RunInitCommands [{ContextId} Exception {e}]");
            }
        }

        /// <summary>
        /// Runs on InitThread. It waits up to 5000 ms for cancellation, and a cancel means the
        /// port-state handler has taken over the init run. After a timeout it claims the run under
        /// InitLock and runs init even when the ports are still closed.
        /// </summary>
        private void WaitForOpenedPorts(object token)
        {
            WaitingForOpenedPorts = true;
            CancellationToken castToken = (CancellationToken)token;

            WaitHandle.WaitAny(new WaitHandle[] { castToken.WaitHandle }, TimeSpan.FromMilliseconds(5000));
            if (castToken.IsCancellationRequested)
                return;
            lock (InitLock)
            {
                // If the port-state handler cleared the flag between the timeout and this lock,
                // the run has already been scheduled and is not repeated here.
                if (!WaitingForOpenedPorts)
                    return;
                WaitingForOpenedPorts = false;
                if (midiConnection?.IsInPortConnected == true && midiConnection?.IsOutPortConnected == true)
                    RunInitCommands(" (ports open)");
                else
                {
                    RunInitCommands(" (ports not open)");
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"ScriptEngine:WaitForOpenedPorts [{ContextId}  (init) event run even though the midi ports ({MidiIn}/{MidiOut}) are not available)]");
                }
            }
        }

        /// <summary>
        /// Connect to MIDI in and output
        /// </summary>
        private void ConnectMidi()
        {
            // An existing connection to the same port names is kept. A different pair is torn down
            // first, so only one connection is ever subscribed.
            if (midiConnection != null)
            {
                if (midiConnection.MidiIn == MidiIn && midiConnection.MidiOut == MidiOut)
                {
                    if(StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:ConnectMidi [{ContextId} ports already connected ({MidiIn}/{MidiOut})]");
                    return;
                }
                DisconnectMidi();
            }
            if(StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:ConnectMidi [{ContextId} connecting ({MidiIn}/{MidiOut})]");
            // Each *Sent handler subscribed below feeds the message back into its received handler
            // when TriggerOnLocalMidiEvents is set. The set of subscriptions must stay identical
            // to the one removed in DisconnectMidi.
            midiConnection = new Midi.Connection(ContextId, MidiIn, MidiOut, true);
            midiConnection.ControlChangeReceivedEvent += MidiConnection_ControlChangeReceivedEvent;
            midiConnection.ControlChangeSentEvent += MidiConnection_ControlChangeSentEvent; ;
            midiConnection.NRPNReceivedEvent += MidiConnection_NRPNReceivedEvent; ;
            midiConnection.NRPNSentEvent += MidiConnection_NRPNSentEvent;
            midiConnection.ProgramChangeReceivedEvent += MidiConnection_ProgramChangeReceivedEvent; ;
            midiConnection.ProgramChangeSentEvent += MidiConnection_ProgramChangeSentEvent;
            midiConnection.NoteOffReceivedEvent += MidiConnection_NoteOffReceivedEvent; ;
            midiConnection.NoteOffSentEvent += MidiConnection_NoteOffSentEvent;
            midiConnection.NoteOnReceivedEvent += MidiConnection_NoteOnReceivedEvent; ;
            midiConnection.NoteOnSentEvent += MidiConnection_NoteOnSentEvent;
            midiConnection.TimeReceivedEvent += MidiConnection_TimeReceivedEvent; ;
            midiConnection.BPMReceivedEvent += MidiConnection_BPMReceivedEvent; ;
            midiConnection.ChannelPressureReceivedEvent += MidiConnection_ChannelPressureReceivedEvent; 
            midiConnection.ChannelPressureSentEvent += MidiConnection_ChannelPressureSentEvent;
            midiConnection.PitchBendSentEvent += MidiConnection_PitchBendSentEvent; ;
            midiConnection.PitchBendReceivedEvent += MidiConnection_PitchBendReceivedEvent;
            midiConnection.SysExReceivedEvent += MidiConnection_SysExReceivedEvent; ;
            midiConnection.MidiPorts_StateChangedEvent += MidiConnection_MidiPorts_StateChangedEvent;
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:ConnectMidi [{ContextId} connected {MidiIn}/{MidiOut}]");
        }

        public void DisconnectMidi()
        {
            // Every handler subscribed in ConnectMidi is removed before Dispose, so the old
            // connection cannot call back into this engine after it is replaced.
            if (midiConnection != null)
            {
                string oldMidiIn = midiConnection.MidiIn;
                string oldMidiOut = midiConnection.MidiOut;
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:DisconnectMidi [{ContextId} disconnecting {oldMidiIn}/{oldMidiOut}]");
                midiConnection.ControlChangeReceivedEvent -= MidiConnection_ControlChangeReceivedEvent;
                midiConnection.ControlChangeSentEvent -= MidiConnection_ControlChangeSentEvent;
                midiConnection.NRPNReceivedEvent -= MidiConnection_NRPNReceivedEvent;
                midiConnection.NRPNSentEvent -= MidiConnection_NRPNSentEvent;
                midiConnection.ProgramChangeReceivedEvent -= MidiConnection_ProgramChangeReceivedEvent;
                midiConnection.ProgramChangeSentEvent -= MidiConnection_ProgramChangeSentEvent;
                midiConnection.NoteOffReceivedEvent -= MidiConnection_NoteOffReceivedEvent;
                midiConnection.NoteOffSentEvent -= MidiConnection_NoteOffSentEvent;
                midiConnection.NoteOnReceivedEvent -= MidiConnection_NoteOnReceivedEvent;
                midiConnection.NoteOnSentEvent -= MidiConnection_NoteOnSentEvent;
                midiConnection.TimeReceivedEvent -= MidiConnection_TimeReceivedEvent;
                midiConnection.BPMReceivedEvent -= MidiConnection_BPMReceivedEvent;
                midiConnection.MidiPorts_StateChangedEvent -= MidiConnection_MidiPorts_StateChangedEvent;
                midiConnection.ChannelPressureReceivedEvent -= MidiConnection_ChannelPressureReceivedEvent;
                midiConnection.ChannelPressureSentEvent -= MidiConnection_ChannelPressureSentEvent;
                midiConnection.PitchBendSentEvent -= MidiConnection_PitchBendSentEvent;
                midiConnection.PitchBendReceivedEvent -= MidiConnection_PitchBendReceivedEvent;
                midiConnection.SysExReceivedEvent -= MidiConnection_SysExReceivedEvent;
                midiConnection.Dispose();
                midiConnection = null;
                if(StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:DisconnectMidi [{ContextId} disconnected {oldMidiIn}/{oldMidiOut}]");
            }
        }

        /// <summary>
        /// The message content is not inspected. Each TimeCode event decides from its own
        /// IsFulfilled check whether the current time matches.
        /// </summary>
        public void MidiConnection_TimeReceivedEvent(Midi.Messages.TimeMessage message, List<string> eventChain)
        {
            ParseScriptIfNeeded();
            List<Script_Event> timeEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (timeEvent foundEvent in command.Events.Where(x => x.EventType == eEvent_Type.TimeCode))
                {
                    if (foundEvent.IsFulfilled(ContextId))
                        timeEvents.Add(foundEvent);
                }
            }
            if (timeEvents.Count > 0)
                Event_Common(timeEvents, eventChain);
        }

        /// <summary>
        /// Only commands with a TimeCode event that also reference BPM are re-evaluated when the
        /// tempo changes.
        /// </summary>
        public void MidiConnection_BPMReceivedEvent (Midi.Messages.BPMMessage message, List<string> eventChain)
        {
            ParseScriptIfNeeded();
            List<Script_Event> timeEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands().Where(x => x.HasTimeCodeEvent && x.BPMReferenced))
            {
                foreach (timeEvent foundEvent in command.Events.Where(x => x.EventType == eEvent_Type.TimeCode))
                {
                    if (foundEvent.IsFulfilled(ContextId))
                        timeEvents.Add(foundEvent);
                }
            }
            if (timeEvents.Count > 0)
                Event_Common(timeEvents, eventChain);
        }

        /// <summary>
        /// The sent message's event chain is passed along, so Event_Common skips the command that
        /// sent it instead of retriggering it. The same applies to every *Sent handler.
        /// </summary>
        public void MidiConnection_NoteOnSentEvent(Midi.Messages.NoteOnMessage message, List<string> eventChain)
        {
            if (commandController.config.TriggerOnLocalMidiEvents)
                MidiConnection_NoteOnReceivedEvent(message, eventChain);
        }

        public void MidiConnection_NoteOnReceivedEvent(Midi.Messages.NoteOnMessage message, List<string> eventChain)
        {
            ParseScriptIfNeeded();
            List<Script_Event> noteOnEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (noteonEvent foundEvent in command.Events.Where(x => x.EventType == eEvent_Type.NoteOn))
                {
                    if (foundEvent.WillTriggerCommand(ContextId, message))
                        noteOnEvents.Add(foundEvent);
                }
            }
            if (noteOnEvents.Count > 0)
                Event_Common(noteOnEvents, eventChain);
        }

        public void MidiConnection_NoteOffSentEvent(Midi.Messages.NoteOffMessage message, List<string> eventChain)
        {
            if (commandController.config.TriggerOnLocalMidiEvents)
                MidiConnection_NoteOffReceivedEvent(message, eventChain);
        }

        public void MidiConnection_NoteOffReceivedEvent(Midi.Messages.NoteOffMessage message, List<string> eventChain)
        {
            ParseScriptIfNeeded();
            List<Script_Event> noteOffEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (noteoffEvent foundEvent in command.Events.Where(x => x.EventType == eEvent_Type.NoteOff))
                {
                    if (foundEvent.WillTriggerCommand(ContextId, message))
                        noteOffEvents.Add(foundEvent);
                }
            }
            if (noteOffEvents.Count > 0)
                Event_Common(noteOffEvents, eventChain);
        }

        public void MidiConnection_ProgramChangeSentEvent(Midi.Messages.ProgramChangeMessage message, List<string> eventChain)
        {
            if (commandController.config.TriggerOnLocalMidiEvents)
                MidiConnection_ProgramChangeReceivedEvent(message, eventChain);
        }

        public void MidiConnection_ProgramChangeReceivedEvent(Midi.Messages.ProgramChangeMessage message, List<string> eventChain)
        {
            ParseScriptIfNeeded();
            List<Script_Event> programChangeEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (pcEvent foundEvent in command.Events.Where(x => x.EventType == eEvent_Type.PC))
                {
                    if (foundEvent.WillTriggerCommand(ContextId, message))
                        programChangeEvents.Add(foundEvent);
                }
            }
            if (programChangeEvents.Count > 0)
                Event_Common(programChangeEvents, eventChain);
        }

        /// <summary>
        /// The port name and flags are not used. While a wait is pending and both ports are
        /// connected, the wait thread is cancelled, the flag is cleared and init is scheduled 50 ms
        /// later on a timer thread, all under InitLock.
        /// </summary>
        public void MidiConnection_MidiPorts_StateChangedEvent(string port, bool isInput, bool portExists)
        {
            lock (InitLock)
            {
                if (!WaitingForOpenedPorts)
                    return;
                // midiConnection is used without a null check here. This is reached only through
                // handlers subscribed on a live connection.
                if (midiConnection.IsInPortConnected == true && midiConnection.IsOutPortConnected == true)
                {
                    InitThreadToken?.Cancel();
                    WaitingForOpenedPorts = false;
                    midiConnectionTimer = new System.Threading.Timer((object obj) =>
                    {
                        RunInitCommands(" (port opened)");
                        midiConnectionTimer?.Dispose();
                    }, null, 50, Timeout.Infinite);
                }
            }
        }

        public void MidiConnection_ControlChangeSentEvent(Midi.Messages.ControlChangeMessage message, List<string> eventChain)
        {
            if (commandController.config.TriggerOnLocalMidiEvents)
                MidiConnection_ControlChangeReceivedEvent(message, eventChain);
        }

        public void MidiConnection_ControlChangeReceivedEvent(Midi.Messages.ControlChangeMessage message, List<string> eventChain)
        {
            ParseScriptIfNeeded();
            List<Script_Event> controlChangeEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (ccEvent foundEvent in command.Events.Where(x => x.EventType == eEvent_Type.CC))
                {
                    if (foundEvent.WillTriggerCommand(ContextId, message))
                        controlChangeEvents.Add(foundEvent);
                }
            }
            if (controlChangeEvents.Count > 0)
                Event_Common(controlChangeEvents, eventChain);
        }

        public void MidiConnection_ChannelPressureReceivedEvent(Midi.Messages.ChannelPressureMessage message, List<string> eventChain)
        {
            ParseScriptIfNeeded();
            List<Script_Event> channelPressureEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (cpEvent foundEvent in command.Events.Where(x => x.EventType == eEvent_Type.CP))
                {
                    if (foundEvent.WillTriggerCommand(ContextId, message))
                        channelPressureEvents.Add(foundEvent);
                }
            }
            if (channelPressureEvents.Count > 0)
                Event_Common(channelPressureEvents, eventChain);
        }

        public void MidiConnection_ChannelPressureSentEvent(Midi.Messages.ChannelPressureMessage message, List<string> eventChain)
        {
            if (commandController.config.TriggerOnLocalMidiEvents)
                MidiConnection_ChannelPressureReceivedEvent(message, eventChain);
        }


        public void MidiConnection_NRPNReceivedEvent(Midi.Messages.NRPNMessage message, List<string> eventChain)
        {
            ParseScriptIfNeeded();
            List<Script_Event> nrpnEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (nrpnEvent foundEvent in command.Events.Where(x => x.EventType == eEvent_Type.NRPN))
                {
                    if (foundEvent.WillTriggerCommand(ContextId, message))
                        nrpnEvents.Add(foundEvent);
                }
            }
            if (nrpnEvents.Count > 0)
                Event_Common(nrpnEvents, eventChain);
        }

        public void MidiConnection_NRPNSentEvent(Midi.Messages.NRPNMessage message, List<string> eventChain)
        {
            if (commandController.config.TriggerOnLocalMidiEvents)
                MidiConnection_NRPNReceivedEvent(message, eventChain);
        }


        public void MidiConnection_PitchBendReceivedEvent(Midi.Messages.PitchBendMessage message, List<string> eventChain)
        {
            ParseScriptIfNeeded();
            List<Script_Event> pbEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (pbEvent foundEvent in command.Events.Where(x => x.EventType == eEvent_Type.PB))
                {
                    if (foundEvent.WillTriggerCommand(ContextId, message))
                        pbEvents.Add(foundEvent);
                }
            }
            if (pbEvents.Count > 0)
                Event_Common(pbEvents, eventChain);
        }

        public void MidiConnection_PitchBendSentEvent(Midi.Messages.PitchBendMessage message, List<string> eventChain)
        {
            if (commandController.config.TriggerOnLocalMidiEvents)
                MidiConnection_PitchBendReceivedEvent(message, eventChain);
        }

        public void MidiConnection_SysExReceivedEvent(Midi.Messages.SysExMessage message, List<string> eventChain)
        {
            ParseScriptIfNeeded();
            List<Script_Event> sysExEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (sysexEvent foundEvent in command.Events.Where(x => x.EventType == eEvent_Type.Sysex))
                {
                    if (foundEvent.WillTriggerCommand(ContextId, message))
                        sysExEvents.Add(foundEvent);
                }
            }
            // Unlike the other handlers, this one calls Event_Common even with an empty list.
            // Event_Common does nothing in that case.
            Event_Common(sysExEvents, eventChain);
        }

        /// <summary>
        /// Every command is checked for fulfilment before any of them runs, so actions of earlier
        /// commands in the batch cannot change which commands were selected. The selected commands
        /// then run one after another on the calling thread.
        /// </summary>
        private void Event_Common(List<Script_Event> foundEvents, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;
            if (foundEvents != null && foundEvents.Count > 0)
            {
                List<Command> commandsToExecute = new List<Command>();
                foreach (Script_Event foundEvent in foundEvents)
                {
                    Command command = commandController.GetCommand(foundEvent);
                    if (command != null)
                    {
                        // A command already in the chain started this cascade and is not run
                        // again, which stops A-triggers-B-triggers-A loops.
                        if (eventChain?.Contains(command.ID) == true)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:Event_Common [{ContextId} Command {command} not executed since it is in the command chain]");
                        }
                        else if (command.AreAllEventsFulfilled(ContextId, midiConnection, foundEvent, null, KeyIsPressed, DialIsRotated))
                            commandsToExecute.Add(command);
                    }
                }
                foreach (Command command in commandsToExecute)
                {
                    // Dont execute command Async -> message handling will stop...
                    ExecuteCommand2("Event_Common", ContextId, command, eventChain);
                }
            }
        }

        /// <summary>
        /// Clears variables that are only valid during the execution of commands
        /// </summary>
        /// <param name="command"></param>
        private void ClearBuiltinVariables(Command command)
        {
            try
            {
                if(StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:ClearBuiltinVariables [{ContextId}:{command.ID} Reference variables removed]");
                // Called from RunActionList's finally block, so a command's built-in variables
                // exist only while its actions run.
                VariableController.ClearValueVariables(command.ID);
                VariableController.ClearReferenceVariables(command.ID);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Adds variables that are only valid during the execution of commands
        /// </summary>
        /// <param name="command"></param>
        private void AddBuiltinVariables(Command command)
        {
            try
            {
                if(StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:AddBuiltinVariables [{ContextId}:{command.ID} Adding reference variables]");
                // Clearing first removes values left from a previous run of the same command, so
                // each execution sees only the current event data.
                VariableController.ClearValueVariables(command.ID);
                VariableController.ClearReferenceVariables(command.ID);
                AddPositionVariables(command);

                // Only add builtin variables for the commands events present in the command...
                foreach (IEvent _event in command.Events)
                {
                    // Once any value variables exist for the command ID, later events do not set
                    // them. The first event in the command's list that writes them wins.
                    if (!VariableController.DoesValueVariablesExist(command.ID))
                    {
                        _event.SetValueVariables(ContextId,command.ID, MidiIn, MidiOut, commandController.config);
                    }
                    // MIDI events add their built-in variables outside the else-if chain below, so
                    // a MIDI event can also take one of those branches.
                    if (_event is IMidiEvent sgi)
                    {
                        sgi.SetBuiltinVariables(ContextId, command.ID, MidiIn, MidiOut, commandController.config);
                    }
                    // Each event takes at most one branch of this chain, and the branches are
                    // tested in order. A type that is both a faderEvent and an IDialEvent, for
                    // example, gets only the fader variables.
                    if (_event is stateEvent se)
                    {
                        VariableController.AddReferenceVariable(command.ID, "e_state", (int)state);
                    }
                    else if (_event is faderEvent fe)
                    {
                        fe.SetBuiltinVariables(ContextId, command.ID);
                    }
                    else if (_event is vpotEvent ve)
                    {
                        ve.SetBuiltinVariables(ContextId, command.ID);
                    }
                    else if (_event is IDialEvent vi)
                    {
                        vi.SetBuiltinVariables(ContextId, command.ID);
                    }
                    else if (_event is selectedfromlistEvent de) 
                    {
                        de.SetBuiltinVariables(ContextId);
                    }
                    else if (_event is IButtonEvent kr)
                    {
                        kr.SetBuiltinVariables(ContextId, command.ID, KeyIsPressed, DialIsRotated);
                    }
                    else if(_event is deeplinkEvent dl)
                    {
                        dl.SetBuiltinVariables(ContextId);
                    }
                }
            }
            catch(Exception e)
            {
                if(StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"ScriptEngine:AddBuiltinVariables [{ContextId}:{command.ID} Exception:{e}]");
            }
            finally
            {
            }
        }

        private void AddPositionVariables(Command command)
        {
            // Every command sees its key position and context id, whatever event triggered it. The
            // position is -1 when the constructor was not given one.
            VariableController.AddReferenceVariable(command.ID, "e_row", Row);
            VariableController.AddReferenceVariable(command.ID, "e_column", Column);
            VariableController.AddReferenceVariable(command.ID, "e_id", ContextId);
        }

        /// <summary>
        /// Parse Script if script has been changed/invalidated
        /// </summary>
        /// <param name="forse"></param>
        public void ParseScriptIfNeeded(bool forse = false)
        {
            // Whether parsing happens depends only on scriptChanged.
            if (!scriptChanged)
                return;

            // Save any previous timer status
            bool currentTimerReferences = TimerReferences(); 
            bool currenttScriptContainedParseMessage = scriptMessages?.Count > 0;
            
            // Parse replaces the command list and scriptMessages, so lists taken from GetCommands
            // before this call can be out of date.
            commandController.Parse(ContextId, ActiveScript, IsBackgroundScript, out scriptMessages);
            // Detach/Attach timers if needed
            bool timerReferences = TimerReferences();
            // No timers before and some after means attach and register. Some before and none
            // after means detach. Some on both sides means detach, attach and register again so
            // the new script's intervals are used.
            if (currentTimerReferences == false && timerReferences == true)
            {
                ScriptTimerController.AttachScript(Timer_Elapsed);
                RegisterTimers();
            }
            else if (currentTimerReferences == true && timerReferences == false)
            {
                ScriptTimerController.DetachScript(ContextId, Timer_Elapsed);
            }
            else if(currentTimerReferences == true && timerReferences == true)
            {
                ScriptTimerController.DetachScript(ContextId, Timer_Elapsed);
                ScriptTimerController.AttachScript(Timer_Elapsed);
                RegisterTimers();
            }
            // Raised after every parse, so a message that existed before the parse is replaced, or
            // cleared when the new parse has none.
            PrepareScriptMessage(currenttScriptContainedParseMessage);
            // ParsedText is recorded last, so a parse that throws leaves scriptChanged true and
            // the next call tries again.
            ParsedText = ActiveScript;
        }

        private void RegisterTimers()
        {
            foreach (Command command in commandController.GetCommands())
            {
                foreach (IEvent _event in command.Events)
                {
                    if (_event.EventType == eEvent_Type.Timer)
                    {
                        // Each timer event registers its name from the event's variable and its
                        // interval from the low value of the value characteristic.
                        ScriptTimerController.AddTimerReference(ContextId, _event.EventData.Variable, _event.Characteristics_Value.lowValue);
                    }
                }
            }
        }

        private void Timer_Elapsed(string owner, string name, int time)
        {
            // An empty owner reaches every engine. Any other owner reaches only the engine whose
            // ContextId matches.
            if (IsBackgroundScript && !IsActive)
                return;
            if (owner != string.Empty && owner != ContextId)
                return;
            string shortName = ScriptTimerController.ShortName(name);
            foreach (Command command in commandController.GetCommands())
            {
                // Timer events are matched on the short timer name and elapsed time. Each matching
                // event whose other conditions hold runs the command.
                List<Script_Event> timerEvents = command.Events?.Where(x => { timerEvent e = x as timerEvent; return e != null && e.WillTriggerCommand(ContextId, shortName, time); }).ToList();
                foreach (Script_Event foundEvent in timerEvents)
                {
                    if (command.AreAllEventsFulfilled(ContextId, midiConnection, foundEvent, null, KeyIsPressed, null, state))
                    {
                        ExecuteCommand2("Timer_Elapsed", ContextId, command);
                    }
                }
            }
        }

        private bool TimerReferences()
        {
            // Returns at the first command with a timer event, so the answer reflects the commands
            // currently held by commandController.
            foreach (Command command in commandController.GetCommands())
            {
                if (command.HasTimerEvent)
                    return true;
            }
            return false;
        }

        private void VariablesDeletedEvent()
        {
            // Clearing ParsedText makes scriptChanged true, so the same script text is parsed
            // again after variables are deleted.
            ParsedText = string.Empty;
            ParseScriptIfNeeded();
        }

        private void VariableChangedEvent(string owner, string name, object opreviousValue, object ovalue, List<string> eventChain)
        {
            // A change with no owner is only forwarded to listeners, with null, and never matched
            // against commands.
            if (owner == null)
            {
                ScriptEngine_VariableChangedEvent?.Invoke(null);
                return;
            }
            // Built-in variables are skipped, and only this context's own variables and "global"
            // ones reach command matching.
            if (VariableController.IsBuiltIn(name))
                return;
            if (owner != ContextId && owner != "global")
                return;

            VariableChangedEvent_Common(owner, name, opreviousValue, ovalue, eventChain);
            // The global notification is raised after the local commands have reacted, and only
            // when the value actually differs.
            if (!Equals(opreviousValue, ovalue) && owner == "global")
                ScriptEngine_GlobalVariableChangedEvent?.Invoke(name);
        }

        private void VariableChangedEvent_Common(string owner, string name, object previousValue, object value, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;
            // Equals compares boxed values, so an int 3 before and after counts as unchanged.
            // Unchanged writes are ignored unless TriggerOnUnchangedVariables is set.
            bool changed = !Equals(previousValue, value);
            if (changed == false && commandController.config.TriggerOnUnchangedVariables == false)
                return;
            string shortName = VariableController.ShortName(name);
            // Only commands whose referenced-variable list contains the short name are examined.
            foreach (Command command in commandController.GetCommands().Where(x => x.ReferencedVariables.Contains(shortName)))
            {
                // A string-valued change skips commands that have an Init event.
                if (previousValue is string && command.HasInitEvent)
                {
                    continue;
                }
                List<Script_Event> variableChangeEvents = command.Events?.Where(x => { variableEvent e = x as variableEvent; return e != null && e.WillTriggerCommand(ContextId, shortName, previousValue, value); }).ToList();
                // Besides explicit variable events, a trigger event fires when its channel,
                // control or value characteristic references this variable by name, for example a
                // CC event whose control is taken from a variable.
                List<Script_Event> variableEvents2 = command.Events?.Where(x =>
                {
                    ITrigger1 e = x as ITrigger1;
                    if (e != null && (
                    (x.Characteristics_Channel.isVariableReference && x.Characteristics_Channel.lowValue.ToString() == shortName) ||
                    (x.Characteristics_Control.isVariableReference && x.Characteristics_Control.lowValue.ToString() == shortName) ||
                    (x.Characteristics_Value.isVariableReference && x.Characteristics_Value.lowValue.ToString() == shortName)))
                        return true;
                    return false;
                }).ToList();
                List<Script_Event> allEvents = new List<Script_Event>();
                if (variableChangeEvents != null)
                    allEvents.AddRange(variableChangeEvents);
                if (variableEvents2 != null)
                    allEvents.AddRange(variableEvents2);
                foreach (Script_Event foundEvent in allEvents)
                {
                    if(foundEvent != null)
                    {
                        // Loop guard for repeated unchanged writes. The 500 ms window starts at
                        // lastEventReceivedAt and does not slide. After 50 repeats inside one
                        // window the event is ignored, and the log line appears only once, when
                        // the counter reaches 51.
                        if(!changed)
                        {
                            if (foundEvent.lastEventReceivedAt.AddMilliseconds(500) > DateTime.Now)
                            {
                                foundEvent.eventCounter++;
                                if (foundEvent.eventCounter > 50)
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILog && foundEvent.eventCounter < 52)
                                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:VariableChangedEvent_Common [{ContextId} Potential loop, event ignored. ({foundEvent}) ]");
                                    continue;
                                }
                            }
                            else
                            {
                                foundEvent.eventCounter = 0;
                                foundEvent.lastEventReceivedAt = DateTime.Now;
                            }
                        }
                        else
                        {
                            // A real change always restarts the window and the counter, so the
                            // guard never blocks genuine value changes.
                            foundEvent.eventCounter = 0;
                            foundEvent.lastEventReceivedAt = DateTime.Now;
                        }
                        if (command.AreAllEventsFulfilled(ContextId, midiConnection, foundEvent, null, KeyIsPressed, null, state))
                        {
                            // eventChain must not be null here, unlike in Event_Common, which uses
                            // ?. on it.
                            if (eventChain.Contains(command.ID))
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:VariableChangedEvent_Common [{ContextId} Command [{command.OriginalString}] not executed since it is in the command chain]");
                            }
                            else if ((command.HasPressEvent || command.HasReleaseEvent) && KeyPressedEventChain)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:VariableChangedEvent_Common [{ContextId} Command [{command.OriginalString}] not executed since it is in a press command, and the command chain started with a press command]");
                            }
                            else
                            {
                                // Dont execute command Async -> message handling will stop...
                                ExecuteCommand2("VariableChangedEvent", ContextId, command, eventChain);
                                // At most one event per command executes per variable change, even
                                // when several of its events match.
                                break;
                            }
                        }
                    }
                }
            }
        }

        private void VariableChangedEvent_Int(string name, int previousValue, int value, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;
            string shortName = VariableController.ShortName(name);
            foreach (Command command in commandController.GetCommands())
            {
                Script_Event foundEvent = command.Events?.Where(x => { variableEvent e = x as variableEvent; return e != null && e.WillTriggerCommand(ContextId, shortName, previousValue, value); }).FirstOrDefault();
                if (foundEvent != null)
                {
                    if (previousValue == value)
                    {
                        if (foundEvent.lastEventReceivedAt.AddMilliseconds(500) > DateTime.Now)
                        {
                            foundEvent.eventCounter++;
                            if (foundEvent.eventCounter > 50)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog && foundEvent.eventCounter < 52)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:VariableChangedEvent_Int [{ContextId} Potential loop, event ignored. ({foundEvent}) ]");
                                continue;
                            }
                        }
                        else
                        {
                            foundEvent.eventCounter = 0;
                            foundEvent.lastEventReceivedAt = DateTime.Now;
                        }
                    }
                    else
                    {
                        foundEvent.eventCounter = 0;
                        foundEvent.lastEventReceivedAt = DateTime.Now;
                    }

                    if (command.AreAllEventsFulfilled(ContextId, midiConnection, foundEvent, null, KeyIsPressed, null, state))
                    {
                        if (eventChain.Contains(command.ID))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:VariableChangedEvent_Int [{ContextId} Command [{command.OriginalString}] not executed since it is in the command chain]");
                        }
                        else if ((command.HasPressEvent || command.HasReleaseEvent) && KeyPressedEventChain)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:VariableChangedEvent_Int [{ContextId} Command [{command.OriginalString}] not executed since it is in a press command, and the command chain started with a press command]");
                        }
                        else
                            ExecuteCommand2("VariableChng_Int", ContextId, command, eventChain);
                    }
                }
            }
        }

        private void VariableChangedEvent_String(string owner, string name, string previousValue, string value, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            string shortName = VariableController.ShortName(name);
            foreach (Command command in commandController.GetCommands())
            {
                if (command.HasInitEvent == false)
                {
                    Script_Event foundEvent = command.Events?.Where(x => { variableEvent e = x as variableEvent; return e != null && e.WillTriggerCommand(ContextId, shortName, previousValue, value); }).FirstOrDefault();
                    if (foundEvent != null)
                    {
                        if (previousValue == value)
                        {
                            if (foundEvent.lastEventReceivedAt.AddMilliseconds(500) > DateTime.Now)
                            {
                                foundEvent.eventCounter++;
                                if (foundEvent.eventCounter > 50)
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILog && foundEvent.eventCounter < 52)
                                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:VariableChangedEvent_String [{ContextId} Potential loop, event ignored. ({foundEvent}) ]");
                                    continue;
                                }
                            }
                            else
                            {
                                foundEvent.eventCounter = 0;
                                foundEvent.lastEventReceivedAt = DateTime.Now;
                            }
                        }
                        else
                        {
                            foundEvent.eventCounter = 0;
                            foundEvent.lastEventReceivedAt = DateTime.Now;
                        }
                        if (command.AreAllEventsFulfilled(ContextId, midiConnection, foundEvent, null, KeyIsPressed, null, state))
                        {
                            if (eventChain.Contains(command.ID))
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:VariableChangedEvent_String [{ContextId} Command [{command.OriginalString}] not executed since it is in the command chain]");
                            }
                            else if ((command.HasPressEvent || command.HasReleaseEvent) && KeyPressedEventChain)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:VariableChangedEvent_String [{ContextId} Command [{command.OriginalString}] not executed since it is in a Press command, and the command chain started with a Press command]");
                            }
                            else
                                ExecuteCommand2("VariableChng_Str", ContextId, command, eventChain);
                        }
                    }
                }
            }
        }

        public void PrepareScriptMessage(bool scriptMessagesPresentBefore = false)
        {
            // Parse messages take precedence over the file-not-found notice. The message event is
            // raised even when the text is empty, so listeners can clear an old message.
            ScriptMessage = string.Empty;

            if (scriptMessages.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<ul style='color: yellow'>");
                foreach (string message in scriptMessages)
                {
                    // Each parser message becomes one list item in a yellow unordered list.
                    sb.Append("<li>").Append(message).Append("</li>");
                }
                sb.Append("</ul>");
                ScriptMessage = sb.ToString();
            }

            else if (LoadScriptFromFile && ScriptFile != null && !String.IsNullOrEmpty(ScriptFile.Filename) && !ScriptFile.IsFound)
            {
                ScriptMessage = "<span style='color: yellow'>Script file not found</span>";
            }

            ShowMessage = !String.IsNullOrEmpty(ScriptMessage);
            ScriptEngine_MessageChangedEvent?.Invoke(ScriptNumber, ScriptMessage, ShowMessage);
        }

        /// <summary>
        /// Returns true unless an action returns SendResult false or an exception occurs. For
        /// example, SendResult returns of true and then false give true &amp; false = false. A null
        /// result, or a type not handled below, changes nothing.
        /// </summary>
        private bool RunActionList(Command command, List<string> eventChain)
        {
            try
            {
                if(StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:RunActionList [{ContextId}:{command.ID} {command}]");
                bool sendResult = true;
                ScriptEngine_CommandExecutionStartStopEvent?.Invoke(true, command);

                foreach (Script_Action action in command.Actions)
                {
                    // Actions that do not implement IAction are passed over without running.
                    if (action is IAction actionV2)
                    {
                        // Context is copied onto the action object before each Execute, because
                        // actions read it from their own fields.
                        action.IsBackgroundScript = IsBackgroundScript;
                        // Any nonzero state counts as On for actions.
                        action.CurrentButtonState = state == 0 ? eState.Off : eState.On;
                        action.KeyIsPressed = KeyIsPressed;
                        action.ButtonType = ButtonType;
                        action.MidiIn = MidiIn;
                        action.command = command;
                        action.ContextID = ContextId;
                        // The command's first event is passed as the triggering event, whichever
                        // event actually fired.
                        ActionReturn result = actionV2.Execute(GetID(ContextId), midiConnection, command.Events[0], commandController.config, eventChain);
                        switch (result?.ReturnType)
                        {
                            case ActionReturn.eReturnType.Icon:
                                ScriptEngine_ShowIconEvent?.Invoke(result);
                                break;
                            case ActionReturn.eReturnType.IconSize:
                                ScriptEngine_SetIconSizeEvent?.Invoke(result.Size, result.IsUpper);
                                break;
                            case ActionReturn.eReturnType.IconPosition:
                                ScriptEngine_SetIconPositionEvent?.Invoke(result.X, result.Y, result.IsUpper);
                                break;
                            case ActionReturn.eReturnType.Design:
                                ScriptEngine_ShowDesignEvent?.Invoke(result.Path);
                                break;
                            case ActionReturn.eReturnType.Image:
                                ScriptEngine_ShowImageEvent?.Invoke(result.Path);
                                break;
                            case ActionReturn.eReturnType.NextPress:
                                // KeyPressed advances the cursor before using it. A returned value
                                // n therefore makes the next press start with press command n + 1,
                                // wrapping to 0 past the end.
                                CurrentPressCommandIndex = result.Value;
                                break;
                            case ActionReturn.eReturnType.SendResult:
                                // The results are combined with AND, so one false result from any
                                // action makes the whole command report false.
                                sendResult &= result.SendResult;
                                break;
                            case ActionReturn.eReturnType.Speed:
                                ScriptEngine_SetSpeedEvent?.Invoke(result.Value);
                                break;
                            case ActionReturn.eReturnType.Value:
                                ScriptEngine_ShowValueEvent?.Invoke(result.Value, forWhilePressed: result.ForWhilePressed);
                                break;
                            case ActionReturn.eReturnType.State:
                                // Stored before raising the event, so later actions in the same
                                // command see the new state.
                                state = (uint)result.Value;
                                ScriptEngine_SetStateEvent?.Invoke(state);
                                break;
                            case ActionReturn.eReturnType.Text:
                                ScriptEngine_ShowTextEvent?.Invoke(result.Text, result.IsUpper);
                                break;
                            case ActionReturn.eReturnType.Title:
                                ScriptEngine_ShowTitleEvent?.Invoke(result.Text);
                                break;
                            case ActionReturn.eReturnType.VU:
                                ScriptEngine_ShowVUEvent?.Invoke(result.Value);
                                break;
                            case ActionReturn.eReturnType.IconLeft:
                                ScriptEngine_ShowLeftIconEvent?.Invoke(result.Path);
                                break;
                            case ActionReturn.eReturnType.IconRight:
                                ScriptEngine_ShowRightIconEvent?.Invoke(result.Path);
                                break;
                            case ActionReturn.eReturnType.MinMax:
                                // Min and max are sent without a step. The step case below sends
                                // only the step size, and sends it only when SetSize is true.
                                ScriptEngine_SetMinMaxStepPositionEvent?.Invoke(result.Value, result.HighValue, null, forWhilePressed: result.ForWhilePressed);
                                break;
                            case ActionReturn.eReturnType.Step:
                                ScriptEngine_SetMinMaxStepPositionEvent?.Invoke(null, null, result.SetSize ? result.Value : null, result.Text, result.ForWhilePressed);
                                break;
                            case ActionReturn.eReturnType.LargeIcons:
                                ScriptEngine_ShowLargeIconsEvent?.Invoke(result.BoolValue);
                                break;
                            case ActionReturn.eReturnType.ValueDisplay:
                                ScriptEngine_ShowValueDisplayEvent?.Invoke(result.Path, result.ForWhilePressed);
                                break;
                            case ActionReturn.eReturnType.Display:
                                ScriptEngine_ShowDisplayEvent?.Invoke(result.Path, result.ForWhilePressed);
                                break;
                            case ActionReturn.eReturnType.VpotEndless:
                                ScriptEngine_SetVpotEndlessEvent?.Invoke(result.BoolValue);
                                break;
                            case ActionReturn.eReturnType.VpotSize:
                                ScriptEngine_SetVpotSizeEvent?.Invoke(result.BoolValue);
                                break;
                            case ActionReturn.eReturnType.VpotSpan:
                                ScriptEngine_SetVpotSpanEvent?.Invoke(result.Path);
                                break;
                            case ActionReturn.eReturnType.TitlePos:
                                ScriptEngine_SetTitlePositionEvent?.Invoke(result.Path);
                                break;
                            case ActionReturn.eReturnType.VUScale:
                                ScriptEngine_SetVUScaleEvent?.Invoke(result.Path);
                                break;
                            case ActionReturn.eReturnType.AvoidFader:
                                ScriptEngine_SetAvoidFaderEvent?.Invoke(result.Path);
                                break;
                            case ActionReturn.eReturnType.ListOptions:
                                ScriptEngine_SetListOptionsEvent?.Invoke();
                                break;
                            case ActionReturn.eReturnType.ShowList:
                                ScriptEngine_ShowListEvent?.Invoke();
                                break;
                            case ActionReturn.eReturnType.HideList:
                                ScriptEngine_HideListEvent?.Invoke();
                                break;
                            case ActionReturn.eReturnType.FocusList:
                                ScriptEngine_FocusListEvent?.Invoke();
                                break;
                            case ActionReturn.eReturnType.Layout:
                                ScriptEngine_SetLayoutEvent?.Invoke(result.Path, result.BoolValue);
                                break;
                            case ActionReturn.eReturnType.VariableChanged:
                                ScriptEngine_VariableChangedEvent?.Invoke(result.Text);
                                break;
                        }
                    }
                }
                return sendResult;
            }
            catch (Exception e)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"ScriptEngine:RunActionList [{ContextId}:{command.ID} Exception: {e}]");
                return false;
            }
            finally
            {
                // Exceptions from the stop event or variable clean-up are swallowed so the try or
                // catch result is still returned.
                try
                {
                    ScriptEngine_CommandExecutionStartStopEvent?.Invoke(false, command);
                    ClearBuiltinVariables(command);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// True when any rotate event that accepts the current press state and the given direction
        /// belongs to a command with a showlist action. The command's other events are not checked.
        /// </summary>
        internal bool IsRotateCommandWithShowlistActionPresent(int direction)
        {
            foreach (Command command in commandController.GetCommands())
            {
                foreach (IEvent _event in command.Events)
                {
                    if (_event is rotateEvent re)
                    {
                        if (re.PressAllowed(KeyIsPressed) && re.DirectionAllowed(direction))
                        {
                            if (command.Actions.Any(x => x is showlistAction))
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        

        public bool LockScript (Command command)
        {
            // Callers must call ReleaseScript only after this returns true.
            bool lockTaken = queuedLock.Enter();
            if (lockTaken == false)
            {
                if(StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"ScriptEngine:RunActionList [{command.ID} Script lock timeout, method ignored to break possible loop]");
                return false;
            } 
            else if(StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:RunActionList [{command.ID} Script locked]");
            return true;
        }

        public void ReleaseScript(Command command)
        {
            queuedLock.Exit();
            if(StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Command:RunActionList [{command.ID} Script lock released]");
        }

        private string GetID(string contextId)
        {
            return contextId;
        }

        /// <summary>
        /// Runs once. Callbacks from the variable and timer controllers and from the file watcher
        /// are removed before the commands, timer and MIDI connection are torn down.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    VariableController.DetachScript(VariableChangedEvent, VariablesDeletedEvent);
                    ScriptTimerController.DetachScript(ContextId, Timer_Elapsed);
                    DisposeScriptFile();
                    DisposeInitThreadToken();
                    commandController.Dispose();
                    DisposeMidiConnectionTimer();
                    DisconnectMidi();
                }
                disposedValue = true;
            }
        }

        private void DisposeScriptFile()
        {
            if (ScriptFile != null)
            {
                if(StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptEngine:DisposeScriptFile [{ContextId} Disposing file '{ScriptFile.Path}']");
                ScriptFile.FileChangedEvent -= ScriptFile_FileChangedEvent;
                ScriptFile.Dispose();
                ScriptFile = null;
            }
        }

        /// <summary>
        /// Errors during cancel or dispose are ignored so the rest of the clean-up still runs.
        /// </summary>
        private void DisposeInitThreadToken()
        {
            try
            {
                InitThreadToken?.Cancel();
                InitThreadToken?.Dispose();
            }
            catch { }
        }

        private void DisposeMidiConnectionTimer()
        {
            try
            {
                midiConnectionTimer?.Dispose();
            }
            catch { }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Delegates to the command controller, which reports the variables the current parsed
        /// commands reference for the given context.
        /// </summary>
        public List<string> GetAllReferencedVariables(string contextId)
        {
            return commandController.GetAllReferencedVariables(contextId);
        }
    }
}
