/*
 * Runs one user script for one key, dial or background context and turns its inputs into script
 * commands. The script text comes either inline or from a watched file, and the command controller
 * parses it into commands. Each command has events and actions. Every input source is matched
 * against those events and then checked with AreAllEventsFulfilled. The inputs are key and dial
 * presses, fader and vpot values, touches, MIDI on the engine's own connection, OSC, timers,
 * variable changes, deep links and device changes. Matching commands run through ExecuteCommand2
 * and RunActionList, whose action results are raised as the ScriptEngine_ events for the host to
 * render. Pressed, rotated and button state, the press/release cursors and the pending-init timer
 * are shared by all these paths. Init commands run only after a parse and once the MIDI ports are
 * ready or a timeout passes.
 */
using BarRaider.SdTools.Wrappers;
using DisplayController;
using Midi.Messages;
using Newtonsoft.Json;
using OSC;
using Rug.Osc.Core;
using SkiaSharp;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.ActionsV2;
using StreamDeck_Midi.Script.Commands;
using StreamDeck_Midi.Script.EventsV2;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection.Metadata;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace StreamDeck_Midi.Script
{

    /// <summary>
    /// Script engine class
    /// </summary>
    class ScriptEngine_midiScript : IScriptEngineBase, IDisposable
    {
        /// <summary>
        /// How long HandleInitCommands waits for both MIDI ports before its one-shot timer runs the
        /// init commands anyway and logs an error.
        /// </summary>
        private static readonly TimeSpan PendingInitTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Scope key for this engine: variables, position values, OSC routing, timer ownership and
        /// command locks are all keyed by it.
        /// </summary>
        public string ContextId { get; set; }
        /// <summary>
        /// Input and output port names; ConnectMidi compares them with the open connection's names
        /// to decide whether to reconnect.
        /// </summary>
        public string MidiIn { get; set; }
        public string MidiOut { get; set; }
        public string ScriptPath { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Identifies this engine in the host notifications for messages, variable changes and port
        /// changes.
        /// </summary>
        public int ScriptNumber { get; set; }
        /// <summary>
        /// HTML text built by PrepareScriptMessage from parser messages or a missing-file notice;
        /// ShowMessage is true whenever it is non-empty.
        /// </summary>
        public string ScriptMessage { get; set; }
        public bool ShowMessage { get; set; }

        /// <summary>
        /// True when nothing has been parsed yet (blank ParsedText) or when ActiveScript differs
        /// from the last parsed text, so ParseScriptIfNeeded reparses only on change. A blank
        /// script keeps ParsedText blank, so it reparses on every call.
        /// </summary>
        private bool scriptChanged
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ParsedText))
                    return true;
                else if (ParsedText != ActiveScript)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Configuration produced by the last parse, read live from the command controller rather
        /// than copied.
        /// </summary>
        public Script_Config Config
        {
            get { return commandController.config; }
        }

        /// <summary>
        /// Hook for retrieving the current tag from the runner host.
        /// </summary>
        public Func<string> GetTagCallback { get; set; }

        /// <summary>
        /// Invoke the registered GetTag callback (if present) and return its value or empty string.
        /// </summary>
        public string InvokeGetTag()
        {
            // Any exception thrown by the host callback is swallowed and a null result becomes
            // empty, so AddScriptTagVariable always gets a string for e_tag.
            try
            {
                if (GetTagCallback != null)
                {
                    var t = GetTagCallback();
                    return t ?? string.Empty;
                }
            }
            catch
            {
                // swallow and return empty
            }
            return string.Empty;
        }

        /// <summary>
        /// Lets the owner decide whether to call HandleInitCommands; it is true when any parsed
        /// command carries an Init or InitPlus event.
        /// </summary>
        public bool InitEventPresent()
        {
            if (commandController == null)
                return false;

            return commandController.GetCommands().Where(x => x.HasInitEvent || x.HasInitPlusEvent).Count() > 0;
        }

        /// <summary>
        /// Host-facing notifications. Most are raised from RunActionList according to the return
        /// type of each action. MessageChanged comes from PrepareScriptMessage, and the variable
        /// events also come from VariableChangedEvent.
        /// </summary>
        public event IScriptEngineBase.ScriptEngine_MessageChanged ScriptEngine_MessageChangedEvent;
        public event IScriptEngineBase.ScriptEngine_SetState ScriptEngine_SetStateEvent;
        public event IScriptEngineBase.ScriptEngine_ShowImage ScriptEngine_ShowImageEvent;
        public event IScriptEngineBase.ScriptEngine_ShowText ScriptEngine_ShowTextEvent;
        public event IScriptEngineBase.ScriptEngine_ShowTitle ScriptEngine_ShowTitleEvent;
        public event IScriptEngineBase.ScriptEngine_ShowIcon ScriptEngine_ShowIconEvent;
        public event IScriptEngineBase.ScriptEngine_ShowLeftIcon ScriptEngine_ShowLeftIconEvent;
        public event IScriptEngineBase.ScriptEngine_ShowRightIcon ScriptEngine_ShowRightIconEvent;
        public event IScriptEngineBase.ScriptEngine_ShowLargeIcons ScriptEngine_ShowLargeIconsEvent;
        public event IScriptEngineBase.ScriptEngine_ShowValue ScriptEngine_ShowValueEvent;
        public event IScriptEngineBase.ScriptEngine_ShowVU ScriptEngine_ShowVUEvent;
        public event IScriptEngineBase.ScriptEngine_ShowDesign ScriptEngine_ShowDesignEvent;
        public event IScriptEngineBase.ScriptEngine_ShowValueDisplay ScriptEngine_ShowValueDisplayEvent;
        public event IScriptEngineBase.ScriptEngine_ShowDisplay ScriptEngine_ShowDisplayEvent;
        public event IScriptEngineBase.ScriptEngine_SetSpeed ScriptEngine_SetSpeedEvent;
        public event IScriptEngineBase.ScriptEngine_SetIconSize ScriptEngine_SetIconSizeEvent;
        public event IScriptEngineBase.ScriptEngine_SetIconPosition ScriptEngine_SetIconPositionEvent;
        public event IScriptEngineBase.ScriptEngine_SetMinMaxStepPosition ScriptEngine_SetMinMaxStepPositionEvent;
        public event IScriptEngineBase.ScriptEngine_SetVpotEndless ScriptEngine_SetVpotEndlessEvent;
        public event IScriptEngineBase.ScriptEngine_SetVpotSize ScriptEngine_SetVpotSizeEvent;
        public event IScriptEngineBase.ScriptEngine_SetVpotSpan ScriptEngine_SetVpotSpanEvent;
        public event IScriptEngineBase.ScriptEngine_SetTitlePosition ScriptEngine_SetTitlePositionEvent;
        public event IScriptEngineBase.ScriptEngine_SetVUScale ScriptEngine_SetVUScaleEvent;
        public event IScriptEngineBase.ScriptEngine_SetAvoidFader ScriptEngine_SetAvoidFaderEvent;
        public event IScriptEngineBase.ScriptEngine_SetListOptions ScriptEngine_SetListOptionsEvent;
        public event IScriptEngineBase.ScriptEngine_ShowList ScriptEngine_ShowListEvent;
        public event IScriptEngineBase.ScriptEngine_HideList ScriptEngine_HideListEvent;
        public event IScriptEngineBase.ScriptEngine_FocusList ScriptEngine_FocusListEvent;
        public event IScriptEngineBase.ScriptEngine_CommandExecutionStartStop ScriptEngine_CommandExecutionStartStopEvent;
        public event IScriptEngineBase.ScriptEngine_SetLayout ScriptEngine_SetLayoutEvent;
        public event IScriptEngineBase.ScriptEngine_VariableChanged ScriptEngine_VariableChangedEvent;
        public event IScriptEngineBase.ScriptEngine_GlobalVariableChanged ScriptEngine_GlobalVariableChangedEvent;
        public event IScriptEngineBase.ScriptEngine_OutputPortChanged ScriptEngine_OutputPortChangedEvent;
        public event IScriptEngineBase.ScriptEngine_InputPortChanged ScriptEngine_InputPortChangedEvent;

        #region Private Members

        /// <summary>
        /// Chooses between a watched file (ScriptPath) and the inline ScriptText in
        /// SetActiveScript.
        /// </summary>
        private bool LoadScriptFromFile = true;
        /// <summary>
        /// Grid position published as e_row and e_column by AddPositionVariables; -1 when no
        /// position was given.
        /// </summary>
        private int Row = -1;
        private int Column = -1;

        /// <summary>
        /// Holds the parsed commands; every input handler reads its command list, which is replaced
        /// whenever ParseScriptIfNeeded reparses.
        /// </summary>
        internal CommandController commandController = new CommandController();
        /// <summary>
        /// Null while inactive or after DisconnectMidi; it is passed to every AreAllEventsFulfilled
        /// and action call, and HandleInitCommands treats null as ports not ready.
        /// </summary>
        private Midi.Connection midiConnection;
        /// <summary>
        /// Script text currently in force, from the file or inline; ParseScriptIfNeeded compares it
        /// with ParsedText.
        /// </summary>
        public string ActiveScript;
        /// <summary>
        /// When true and IsActive is false, most entry points return at once, so a switched-off
        /// background script ignores all inputs.
        /// </summary>
        private bool IsBackgroundScript = false;
        public string ButtonType = "";
        private string ScriptText;
        /// <summary>
        /// Text of the last parse; clearing it forces the next ParseScriptIfNeeded to reparse even
        /// if the text is unchanged.
        /// </summary>
        private string ParsedText;
        /// <summary>
        /// Guards pendingInitUntilMidiReady, pendingInitSinceUtc and midiConnectionTimer across the
        /// timer thread, the port-state callback and callers.
        /// </summary>
        private object InitLock = new object();
        /// <summary>
        /// Set while init commands wait for MIDI ports. The first path that clears it under
        /// InitLock runs init: the port-ready callback, the timeout timer, RunInitCommands itself,
        /// or a source change or deactivation. That keeps the waiting init from running twice.
        /// </summary>
        private bool pendingInitUntilMidiReady = false;
        private DateTime pendingInitSinceUtc = DateTime.MinValue;
        /// <summary>
        /// Tracks whether the key or dial is held; it is set by press handlers, cleared at the
        /// start of release handlers, and passed to event checks and actions.
        /// </summary>
        private bool KeyIsPressed = false;
        /// <summary>
        /// Set by DialRotate and cleared only in the finally block of DialReleased, so release
        /// commands can tell a press-rotate-release from a plain press-release.
        /// </summary>
        private bool DialIsRotated = false;
        /// <summary>
        /// Button state. KeyPressed and KeyReleased store the host value here, and a State action
        /// result overwrites it. RunActionList maps 0 to Off and any other value to On.
        /// </summary>
        private uint state = 0;
        /// <summary>
        /// Last fader or vpot value handed to SetValue; ValueController keeps the previous one for
        /// change detection.
        /// </summary>
        private int value = 0;
        /// <summary>
        /// Round-robin cursor into the list of press commands; -1 means the next press starts at
        /// index 0, and a NextPress action result can set it directly.
        /// </summary>
        private int CurrentPressCommandIndex = -1;
        /// <summary>
        /// Separate round-robin cursors for release commands, used only when the script has no
        /// press commands, one for rotated and one for plain releases.
        /// </summary>
        private int CurrentReleaseRotatedCommandIndex = -1;
        private int CurrentReleaseCommandIndex = -1;
        /// <summary>
        /// True while a press or release command runs from the key/dial handlers; variable-change
        /// handlers then refuse to start other press or release commands from that chain.
        /// </summary>
        private bool KeyPressedEventChain = false;
        /// <summary>
        /// Serializes press and release handling so the cursors and KeyPressedEventChain are not
        /// changed by two key events at once.
        /// </summary>
        private object keylock = new object();
        /// <summary>
        /// Watcher for the script file; its change event rereads ActiveScript. DisposeScriptFile
        /// unsubscribes and releases it.
        /// </summary>
        internal TSFile ScriptFile;

        private List<eEvent_Type> TypesNotAllowedWithInit = new List<eEvent_Type>()
        {
            eEvent_Type.Unkown,
            eEvent_Type.TimeCode,
            eEvent_Type.Press,
            eEvent_Type.Release
        };

        /// <summary>
        /// Parser warnings from the last parse; PrepareScriptMessage turns them into the HTML list
        /// in ScriptMessage.
        /// </summary>
        private List<string> scriptMessages = new List<string>();
        /// <summary>
        /// Script-wide lock behind LockScript and ReleaseScript; a false Enter is logged as a
        /// timeout and the caller's method is skipped.
        /// </summary>
        private QueuedLock2 queuedLock = new QueuedLock2();


        /// <summary>
        /// Single one-shot timer shared by two paths: the 5 s fallback from HandleInitCommands and
        /// the 50 ms start after ports become ready. Each path disposes any earlier timer under
        /// InitLock before creating its own.
        /// </summary>
        private System.Threading.Timer midiConnectionTimer = null;
        #endregion
        /// <summary>
        /// Stores the settings and, only for an active engine, connects MIDI, loads and parses the
        /// script and attaches to variables. Init commands are not run here; the owner calls
        /// HandleInitCommands.
        /// </summary>
        public ScriptEngine_midiScript(int scriptNumber, string contextId, string midiIn, string midiOut, bool loadScriptFromFile, string scriptPath, string scriptText, int row, int column, bool isActive = true, bool isBackgroundScript = false, string buttonType = "")
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:Instance [{contextId} midiIn=({midiIn}), midiOut=({midiOut}), loadScriptFromFile=({loadScriptFromFile}), scriptPath=({scriptPath}), isActive=({isActive})]");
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

            // Called on every construction before activation, so the script controller is ready
            // before any parse.
            ScriptController.Initialize();

            // An inactive engine stays without a MIDI connection, script file or variable hooks
            // until SetActiveState(true).
            if (IsActive)
                ActivateScript();
        }
        /// <summary>
        /// Order matters. MIDI is connected first so later init checks find a connection, and the
        /// text is then loaded and force-parsed. Variable handlers are attached last, so variable
        /// changes always meet a parsed command list.
        /// </summary>
        private void ActivateScript()
        {
            ConnectMidi();
            SetActiveScript();
            ParseScriptIfNeeded(true);
            
            VariableController.AttachScript(VariableChangedEvent, VariablesDeletedEvent);
        }
        /// <summary>
        /// Cancels any waiting init under InitLock before tearing down, so a timeout callback that
        /// fires later finds the flag cleared and does nothing. It then closes MIDI, drops the file
        /// watcher and the variable hooks, and marks the engine inactive.
        /// </summary>
        private void DeactivateScript()
        {
            lock (InitLock)
            {
                pendingInitUntilMidiReady = false;
                pendingInitSinceUtc = DateTime.MinValue;

                try
                {
                    midiConnectionTimer?.Dispose();
                }
                catch
                {
                }
                midiConnectionTimer = null;
            }
            DisconnectMidi();
            DisposeScriptFile();


            VariableController.DetachScript(VariableChangedEvent, VariablesDeletedEvent);

            IsActive = false;
        }
        /// <summary>
        /// Acts only on a real transition; a repeated call with the same value does nothing.
        /// </summary>
        public void SetActiveState(bool isActive)
        {
            bool update = IsActive != isActive;

            // IsActive must be true before ActivateScript and HandleInitCommands run, because
            // HandleInitCommands returns at once for an inactive engine.
            IsActive = isActive;

            if (update)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:SetActiveState [{ContextId} isActive=({isActive})]");

                if (IsActive)
                {
                    ActivateScript();
                    // Only background scripts run init when switched on; a new engine's owner runs it.
                    if (IsBackgroundScript)
                        HandleInitCommands(false);
                }
                else
                    DeactivateScript();
            }
        }

        /// <summary>
        /// Runs every command that has a selectedfromlist event matching the chosen item.
        /// internalName is converted with Tools.GetInt, and both it and the display name go to the
        /// event check.
        /// </summary>
        public void ListItemSelected(string internalName, string name)
        {
            ParseScriptIfNeeded();

            List<Command> commands = commandController.GetCommands();
            foreach (var c in commands)
            {
                AddPreValidationVariables();
                // A command with two matching list events runs once per matching event, since each
                // passes through the inner loop on its own.
                var selectedCmds = c.Events.OfType<selectedfromlistEvent>().Where(e => e.WillTriggerCommand(ContextId, Tools.GetInt(internalName), name, commandController.config));

                foreach (var e in selectedCmds)
                {
                    if (c.AreAllEventsFulfilled(ContextId, midiConnection, e, null, KeyIsPressed, DialIsRotated, state))
                    {
                        ExecuteCommand2("ListItemSelected", ContextId, c );
                    }   
                }
            }
        }

        /// <summary>
        /// Reads the comma-separated string variable l_torrenia_list in this context's scope. For
        /// example "a, b,,c" gives a, b and c; empty entries are dropped before trimming, so "a,
        /// ,b" still yields an empty middle item.
        /// </summary>
        public List<string> GetList()
        {
            var list = VariableController.GetStringVariable(ContextId, "l_torrenia_list").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            for (int i = 0; i < list.Count; i++)
                list[i] = list[i].Trim();
            return list;
        }

        

        public int GetCommandCount()
        {
            return commandController.GetCommandCount();
        }
        public void SetButtonType(string buttonType)
        {
            ButtonType = buttonType;
        }
        /// <summary>
        /// Handles fader and vpot movement; any other event type does nothing. SaveValue stores the
        /// new value and returns the previous one, and each event gets both, so it can react to the
        /// move, for example from 40 to 60.
        /// </summary>
        public void SetValue(int _value, eEvent_Type buttonType)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            value = _value;
            ParseScriptIfNeeded(); 
            int previousValue = ValueController.SaveValue(ContextId, value);
            List<Script_Event> foundEvents = new List<Script_Event>();

            List<Command> commands = commandController.GetCommands();
            foreach (Command c in commands)
            {
                AddPreValidationVariables();
                // Pre-validation variables are refreshed before each command's checks so e_tag and
                // position values are current for every event test.
                if (buttonType == eEvent_Type.Fader)
                {
                    var faderCmds = c.Events.Where(x => x is faderEvent faderEvent && faderEvent.WillTriggerCommand(ContextId, previousValue, value)).Cast<faderEvent>();

                    foreach (var faderEvent in faderCmds)
                    {
                        if (c.AreAllEventsFulfilled(ContextId, midiConnection, faderEvent, null, KeyIsPressed, DialIsRotated, state))
                        {
                            ExecuteCommand2("SetValue", ContextId, c);
                        }
                    }
                }
                else if (buttonType == eEvent_Type.VPot)
                {
                    var vpotCmds = c.Events.Where(x => x is vpotEvent vpotEvent && vpotEvent.WillTriggerCommand(ContextId, previousValue, value)).Cast<vpotEvent>();

                    foreach (var vpotEvent in vpotCmds)
                    {
                        if (c.AreAllEventsFulfilled(ContextId, midiConnection, vpotEvent, null, KeyIsPressed, DialIsRotated, state))
                        {
                            ExecuteCommand2("SetValue", ContextId, c);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Thread-pool wrapper that awaits ExecuteCommand2 and returns its result.
        /// </summary>
        private async Task<bool> ExecuteCommand(string method, string contextId, Command command, List<string> eventChain = null)
        {
            return await Task.Run<bool>(() => ExecuteCommand2(method, contextId, command, eventChain));
        }

        /// <summary>
        /// Common path for running one command. A switched-off background script reports success
        /// without running anything. A command already locked for this context is skipped and
        /// reported as failure. Otherwise the builtin variables are set, the command ID is appended
        /// to the chain and the actions run; exceptions are logged and yield false, and the lock is
        /// always released.
        /// </summary>
        private bool ExecuteCommand2(string method, string contextId, Command command, List<string> eventChain = null)
        {
            if (IsBackgroundScript && !IsActive)
                return true;

            var success = false;
            if (command.LockCommand(contextId))
            {
                try
                {
                    LogCommandExecution(method, contextId, command);
                    AddBuiltinVariables(command);
                    // Every handler downstream shares this list instance. The ID appended here
                    // lets Event_Common and the variable handlers refuse to retrigger this command
                    // from changes it causes itself.
                    eventChain = eventChain ?? new List<string>();
                    eventChain.Add(command.ID);

                    success = RunActionList(command, eventChain); // Must wait for command completion to ensure variables are cleared
                }
                catch (Exception ex)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"midiScript:ExecuteCommand [{ContextId}:{command.ID} Exception {ex}]");
                }
                finally
                {
                    command.ReleaseCommand(contextId);
                }
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"midiScript:ExecuteCommand [{ContextId}:{command.ID} Command lock could not be obtained.]");
                success = false;
            }
            return success;
        }

        private void LogCommandExecution(string function,  string contextId, Command command)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:{function} [{ContextId}:{command.ID} Executing command {command}]");
        }
        public void SetButtonState(uint _state)
        {
            state = _state;
        }
        /// <summary>
        /// Only records the flag for later event checks and actions; no command runs here.
        /// </summary>
        public void SetKeyPressedState(bool isPressed)
        {
            KeyIsPressed = isPressed;
        }

        /// <summary>
        /// Collects tap events that accept the touch point and hands them to Event_Common with a
        /// fresh chain. The coordinates are rounded to int with Convert.ToInt32, which rounds
        /// halves to even: 10.5 becomes 10 and 11.5 becomes 12.
        /// </summary>
        public void TouchPress(SKPoint touchPoint, bool isLongPress)
        {
            if (!IsActive)
                return;

            List<Script_Event> foundEvents = new List<Script_Event>();
            foreach (Command c in commandController.GetCommands())
            {
                foreach (var touchEv in c.Events.Where(x => x is tapEvent touchEvent && touchEvent.WillTriggerCommand(ContextId, KeyIsPressed, 0, Convert.ToInt32(touchPoint.X), Convert.ToInt32(touchPoint.Y)))
                    .Cast<tapEvent>())
                {
                    foundEvents.Add(touchEv);
                }
            }

            if(foundEvents.Count > 0)
                Event_Common(foundEvents, new List<string>());
        }


        /// <summary>
        /// Marks the dial as rotated and collects rotate events that accept the tick count. While
        /// the key is held the event id is the context plus "_secondary", otherwise plus "_main";
        /// context "abc" pressed gives "abc_secondary".
        /// </summary>
        public void DialRotate(int ticks, int value)
        {
            if (!IsActive)
                return;

            DialIsRotated = true;
            var id = KeyIsPressed ? $"{ContextId}_secondary" : $"{ContextId}_main";
            List<Script_Event> foundEvents = new List<Script_Event>();
            foreach (Command c in commandController.GetCommands())
            {
                foreach (var rotEvent in c.Events.Where(x => x is rotateEvent rotEvent && rotEvent.WillTriggerCommand(id, KeyIsPressed, ticks, 0, 0))
                    .Cast<rotateEvent>())
                {
                    foundEvents.Add(rotEvent);
                }
            }

            if(foundEvents.Count > 0)
                Event_Common(foundEvents, new List<string>());
        }

        /// <summary>
        /// Runs at most one press command per press, choosing round-robin. With three press
        /// commands and the cursor at -1, the first press tries index 0. If its events are not all
        /// fulfilled it tries 1, then 2. It stops when the cursor comes back to where it started,
        /// and returns false if none ran.
        /// </summary>
        public bool DialPressed()
        {
            if (!IsActive)
                return true;

            lock (keylock)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:DialPressed [" + ContextId + " Start]");

                KeyIsPressed = true;
                bool success = true;
                ParseScriptIfNeeded();
                var pressCommands = commandController.GetCommands().Where(x => x.HasPressEvent).ToList();

                if (pressCommands.Count > 0)
                {
                    // The cursor advances before the first test, so successive presses cycle 0, 1,
                    // 2, 0 when every command's events pass.
                    CurrentPressCommandIndex++;
                    if (CurrentPressCommandIndex > pressCommands.Count - 1)
                        CurrentPressCommandIndex = 0;
                    
                    var start = CurrentPressCommandIndex;

                    for (int i = 0; i < pressCommands.Count; i++)
                    {
                        var command = pressCommands[CurrentPressCommandIndex];
                        var scriptEvent = command.Events.Where(x => x.EventType == eEvent_Type.Press).FirstOrDefault();
                      
                        AddPreValidationVariables();

                        // Press commands are checked with a null rotated flag and the current
                        // button state; on success the cursor stays on the command that ran, so
                        // the release handlers can find the release commands that follow it.
                        if (command.AreAllEventsFulfilled(ContextId, midiConnection, scriptEvent, null, KeyIsPressed, null, state))
                        {
                            KeyPressedEventChain = true;
                            success = ExecuteCommand2("DialPressed", ContextId, command); // All commands must be executed to properly clear variables
                            KeyPressedEventChain = false;

                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:DialPressed [" + ContextId + " End]");
                            return success;
                        }
                        CurrentPressCommandIndex++;
                        if (CurrentPressCommandIndex > pressCommands.Count - 1)
                            CurrentPressCommandIndex = 0;

                        // If we have checked all commands, skip them (this snippet should really not be needed since executed twice
                        // in the main code)
                        if (CurrentPressCommandIndex == start)
                            break;
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:DialPressed [" + ContextId + " End, no press commands with multi-event criteria met found]");
                    return false;
                }

                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:DialPressed [" + ContextId + " End, no press commands found]");

                    return false;
                }
            }
        }

        /// <summary>
        /// Handles the Dial released event
        /// </summary>
        /// <param name="isRotated"></param>
        /// <returns></returns>
        public bool DialReleased(bool isRotated)
        {
            if (!IsActive)
                return true;

            bool success = true;
            KeyIsPressed = false;

            lock (keylock)
            {
                try
                {
                    if (!commandController.GetCommands().Any(x => x.HasReleaseEvent))
                        return true;

                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:DialReleased [" + ContextId + " Start]");
                    var pressCommands = commandController.GetCommands().Where(x => x.HasPressEvent).ToList();
                    if (pressCommands.Count == 0)
                    {
                        // No press commands present, use release commands (e.g. old type ignoring next press command)
                        if (isRotated)
                            success = GetNextRelease(isRotated, ref success, ref CurrentReleaseRotatedCommandIndex);
                        else
                            success = GetNextRelease(isRotated, ref success, ref CurrentReleaseCommandIndex);
                    }
                    else
                    {
                        // Press commands present, softkey release should not have any effect (e.g. new type ignoring next press command)
                        success = GetNextPress(isRotated, success, pressCommands);
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:DialReleased [" + ContextId + " End]");
                }
                catch (Exception ex)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:DialReleased [{ContextId} Exception: {ex}]");
                }
                finally
                {
                    // Runs on every exit from the try, including the early return, so a rotation
                    // never carries into the next press-release cycle.
                    DialIsRotated = false;
                }
            }
            
            return success;
        }

        /// <summary>
        /// Finds the command list position of the current press command; Math.Max turns cursor -1
        /// into the first press command. From there it scans forward for the first release command
        /// whose release event accepts isRotated and whose events are all fulfilled, and runs it.
        /// The scan stops at the next command that has a press event.
        /// </summary>
        private bool GetNextPress(bool isRotated, bool sendResult, List<Command> pressCommands)
        {
            int cmdIndex = pressCommands.Count > 0 ? commandController.GetCommands().IndexOf(pressCommands[Math.Max(0,CurrentPressCommandIndex)]) : CurrentPressCommandIndex;
            // Example: commands P1, R1, R2, P2, R3 with the cursor on P1; R1 is tried, then R2,
            // and the scan ends at P2 without reaching R3.
            for (int i = cmdIndex + 1; i < commandController.GetCommands().Count; i++)
            {
                var command = commandController.GetCommands()[i];
                // A command with both a release and a press event is treated as a release here
                // because that test comes first.
                if (command.HasReleaseEvent)
                {
                    var scriptEvent = command.Events.Where(x => x.EventType == eEvent_Type.Release).FirstOrDefault() as releaseEvent;

                    if ((scriptEvent != null) && (scriptEvent.WillTriggerCommand(ContextId, isRotated)))
                    {
                        AddPreValidationVariables();     
                        if (command.AreAllEventsFulfilled(ContextId, midiConnection, scriptEvent, null, KeyIsPressed, DialIsRotated))
                        {
                            sendResult = ExecuteCommand2("GetNextPress", ContextId, command); // All commands must be executed to properly clear variables

                            if (pressCommands.Count == 0)
                                CurrentPressCommandIndex = i;
                            break;
                        }
                    }
                }
                else if (command.HasPressEvent)
                {
                    // Don't try next release setting when the next press command is reached
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:DialReleased [" + ContextId + " No (release) command found before next (press) command]");
                    break;
                }
            }

            return sendResult;
        }
        /// <summary>
        /// Round-robin over release commands, used when the script has no press commands. The ref
        /// cursor advances once before testing, and then once per command whose release event
        /// rejects isRotated or whose events are not all fulfilled. It gives up after one full
        /// cycle. With two release commands and the cursor at -1, index 0 is tried first, then 1.
        /// The result is true when nothing ran.
        /// </summary>
        private bool GetNextRelease(bool isRotated, ref bool sendResult, ref int currentIndex)
        {
            var releaseCommands = commandController.GetCommands().Where(x => x.HasReleaseEvent).ToList();
            if (releaseCommands.Count > 0)
            {
                currentIndex++;
                if (currentIndex > releaseCommands.Count - 1)
                    currentIndex = 0;

                var start = currentIndex;
                for (int i = 0; i < releaseCommands.Count; i++)
                {
                    var scriptEvent = releaseCommands[currentIndex].Events.FirstOrDefault(x => x.EventType == eEvent_Type.Release) as releaseEvent;
                    if (scriptEvent != null)
                    {
                        if (scriptEvent.WillTriggerCommand(ContextId, isRotated))
                        {
                            var command = releaseCommands[currentIndex];     
                            AddPreValidationVariables();                           
                            if (command.AreAllEventsFulfilled(ContextId, midiConnection, scriptEvent, null, KeyIsPressed, DialIsRotated, state))
                            {
                                KeyPressedEventChain = true;                           
                                sendResult = ExecuteCommand2("GetNextRelease", ContextId, command); // All commands must be executed to properly clear variables
                                KeyPressedEventChain = false;
                                
                                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:DialReleased [" + ContextId + " End]");

                                return sendResult;
                            }
                        }
                    } 
                    currentIndex++;
                    if (currentIndex > releaseCommands.Count - 1)
                        currentIndex = 0;

                    // If we have checked all commands, skip them
                    if (currentIndex == start)
                        break;
                }
            }
            return true;
        }

     
        /// <summary>
        /// Updates the port names and reconnects; ConnectMidi keeps the existing connection when
        /// both names are unchanged.
        /// </summary>
        public void SetMidiPorts(string midiIn, string midiOut)
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:SetMidiPorts [{ContextId} midiIn=({midiIn}), midiOut=({midiOut})]");

            MidiIn = midiIn;
            MidiOut = midiOut;
            ConnectMidi();
        }
        /// <summary>
        /// Applies a new script source. Any change to the text, mode or path reloads and reparses.
        /// Init is rerun only for background scripts or when the mode or path changed, so editing
        /// inline text on a normal key reparses without rerunning init.
        /// </summary>
        public void SetScriptSource(bool loadScriptFromFile, string scriptPath, string scriptText)
        {
            bool changeDetected = ((ScriptText != scriptText) || (LoadScriptFromFile != loadScriptFromFile) || (ScriptPath != scriptPath));

            // Init rules based on all isn't right, sure there might be cases where changeDetected and LoadScriptFromFile stays the same
            // and we want to reexecute init, but we need to get around the fact that this is called when 
            // moving dials as well for settings.
            bool changeDetectedForInitPurpose = ((IsBackgroundScript || LoadScriptFromFile != loadScriptFromFile) || (ScriptPath != scriptPath));

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:SetScriptSource [{ContextId} loadScriptFromFile=({loadScriptFromFile}), scriptPath=({scriptPath}), changed=({changeDetected}, runInit={changeDetectedForInitPurpose})]");
            ScriptText = scriptText;
            LoadScriptFromFile = loadScriptFromFile;
            ScriptPath = scriptPath;

            if (changeDetected)
            {
                SetActiveScript();
                ParseScriptIfNeeded(true); // Must be parsed since HandleInitCommands may be allowed to run

                // Any init still waiting for ports belongs to the old script, so its flag and
                // timer are cleared before init may be started again for the new one.
                lock (InitLock)
                {
                    pendingInitUntilMidiReady = false;
                    pendingInitSinceUtc = DateTime.MinValue;

                    try
                    {
                        midiConnectionTimer?.Dispose();
                    }
                    catch
                    {
                    }
                    midiConnectionTimer = null;
                }


                // A blank script is not initialised even when the source changed.
                if (changeDetectedForInitPurpose && !string.IsNullOrWhiteSpace(ActiveScript))
                    HandleInitCommands(false);
            }
        }

        /// <summary>
        /// Same round-robin press selection as DialPressed, except that the host's button state is
        /// stored first so the event checks and actions see it.
        /// </summary>
        public bool KeyPressed(uint _state)
        {
            if (!IsActive)
                return true;

            lock (keylock)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:KeyPressed [" + ContextId + " Start]");
               
                state = _state;
                KeyIsPressed = true;
                bool success = true;
                ParseScriptIfNeeded();

                // Any press commands available?
                var pressCommands = commandController.GetCommands().Where(x => x.HasPressEvent).ToList();

                if (pressCommands.Count > 0)
                {
                    CurrentPressCommandIndex++;
                    if (CurrentPressCommandIndex > pressCommands.Count - 1)
                        CurrentPressCommandIndex = 0;   
                    
                    var start = CurrentPressCommandIndex;
                    for (int i = 0; i < pressCommands.Count; i++)
                    {
                        
                        var command = pressCommands[CurrentPressCommandIndex];
                        var scriptEvent = command.Events.Where(x => x.EventType == eEvent_Type.Press).FirstOrDefault();
                        AddPreValidationVariables();
                      
                        if (command.AreAllEventsFulfilled(ContextId, midiConnection, scriptEvent, null, KeyIsPressed, null, state))
                        {
                            KeyPressedEventChain = true;
                            success = ExecuteCommand2("KeyPressed", ContextId, command); // All commands must be executed to properly clear variables
                            KeyPressedEventChain = false;

                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:KeyPressed [" + ContextId + " End]");
                            return success;
                        }
                        CurrentPressCommandIndex++;
                        if (CurrentPressCommandIndex > pressCommands.Count - 1)
                            CurrentPressCommandIndex = 0;

                        // If we have checked all commands, skip them (this snippet should really not be needed since executed twice
                        // in the main code)
                        if (CurrentPressCommandIndex == start)
                            break;
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:KeyPressed [" + ContextId + " End, no press commands with multi-event criteria met found]");
                    return false;
                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:KeyPressed [" + ContextId + " End, no press commands found]");
                return false;
            }
        }

        /// <summary>
        /// When the softkey is released, but not because if the dial is released (same event), an arbitrary
        /// release event is executed 
        /// </summary>
        /// <param name="_state"></param>
        /// <returns></returns>
        public bool KeyReleased(uint _state)
        {
            if (!IsActive)
                return true;

            var success = true;
            KeyIsPressed = false;
            lock (keylock)
            {
                try
                {
                    var commands = commandController.GetCommands();
                    // The stored state is updated only when the script has release commands,
                    // because of this early return.
                    if (!commands.Any(x => x.HasReleaseEvent))
                        return true;

                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:KeyReleased [" + ContextId + " Start]");
                    state = _state;
                    var pressCommands = commands.Where(x => x.HasPressEvent).ToList();
                    // Math.Max maps cursor -1 to the first press command; without press commands
                    // the scan starts at -1, that is at the first command.
                    int cmdIndex = pressCommands.Count > 0 ? commands.IndexOf(pressCommands[Math.Max(0, CurrentPressCommandIndex)]) : -1;
                    if (cmdIndex != -1 || pressCommands.Count == 0)
                    {
                        // A new press should have occured, so we should be positioned at a press command.
                        // Let's take the next - which is a release command, and execute that instead.
                        for (int i = cmdIndex + 1; i < commands.Count; i++)
                        {
                            var command = commands[i];
                            if (command.HasReleaseEvent)
                            {
                                var scriptEvent = command.Events.Where(x => x.EventType == eEvent_Type.Release).FirstOrDefault();

                                AddPreValidationVariables();
                                // Only the command's events are checked here, without the button
                                // state and without the release event's rotation filter used by
                                // the dial path.
                                if (command.AreAllEventsFulfilled(ContextId, midiConnection, scriptEvent, null, KeyIsPressed))
                                {
                                    success = ExecuteCommand2("KeyReleased", ContextId, command);
                                    break;
                                }
                            }
                            else if (command.HasPressEvent)
                            {
                                // Don't try next release setting when the next press command is reached
                                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:KeyReleased [" + ContextId + " No (release) command found before next (press) command]");

                                break;
                            }
                        }
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:KeyReleased [" + ContextId + " End]");
                }
                catch (Exception ex)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:KeyReleased [{ContextId} Exception: {ex}]");
                }
            }
            return success;
        }

        /// <summary>
        /// Collects deep-link events accepting the path, query and fragment and runs them through
        /// Event_Common with a fresh chain.
        /// </summary>
        public void DeepLinkReceived(string path, string query, string fragment)
        {
            if (!IsActive) return;

            ParseScriptIfNeeded();
            List<Script_Event> foundEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (deeplinkEvent loopEvent in command.Events.Where(x => x.EventType == eEvent_Type.DeepLink))
                {
                    if (loopEvent.WillTriggerCommand(ContextId, path, query, fragment))
                        foundEvents.Add(loopEvent);
                }
            }
            if(foundEvents.Count > 0)
                Event_Common(foundEvents, new List<string>());
        }

        /// <summary>
        /// Same collection pattern for device-connected events, which test the device info.
        /// </summary>
        public void DeviceDidConnect(BarRaider.SdTools.StreamDeckDeviceInfo deviceInfo)
        {
            if (!IsActive)
                return;

            ParseScriptIfNeeded();
            List<Script_Event> foundEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (deviceconnectedEvent loopEvent in command.Events.Where(x => x.EventType == eEvent_Type.DeviceConnected))
                {
                    if (loopEvent.WillTriggerCommand(ContextId, deviceInfo))
                        foundEvents.Add(loopEvent);
                }
            }
            if(foundEvents.Count > 0)
                Event_Common(foundEvents, new List<string>());
        }

        /// <summary>
        /// Has no IsActive check of its own; only Event_Common's check stops a switched-off
        /// background script.
        /// </summary>
        public void DeviceDidDisConnect(string device)
        {
            ParseScriptIfNeeded();
            List<Script_Event> foundEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (devicedisconnectedEvent loopEvent in command.Events.Where(x => x.EventType == eEvent_Type.DeviceDisConnected))
                {
                    if (loopEvent.WillTriggerCommand(ContextId, device ))
                        foundEvents.Add(loopEvent);
                }
            }
            if(foundEvents.Count > 0)
                Event_Common(foundEvents, new List<string>());
        }

        /// <summary>
        /// Decides when init commands run. Without init commands it returns. If no init command has
        /// a MIDI action, or both ports are ready, init runs now, or 5 ms later on the thread pool
        /// when forcedWait is set. Otherwise init waits for the port-state callback, with a
        /// PendingInitTimeout fallback.
        /// </summary>
        public void HandleInitCommands(bool forcedWait = false)
        {
            if (!IsActive)
                return;

            try
            {
                bool midiActionsPresent = false;
                var initCommands = commandController.GetCommands().Where(x => x.HasInitEvent || x.HasInitPlusEvent).ToList();
                if (initCommands.Count == 0)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:HandleInitCommands [" + ContextId + " No Init commands available]");
                    return;
                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:HandleInitCommands [" + ContextId + " Evaluating Init run conditions]");

                foreach (var command in initCommands)
                {
                    // Only MIDI actions need open ports, so an init list without them never waits.
                    if (command.Actions.Any(x => ((Script_Action)x).IsMidiAction))
                    {
                        midiActionsPresent = true;
                        break;
                    }
                }

                if (!midiActionsPresent)
                {
                    if (forcedWait)
                        RunInitCommandsDelayed();
                    else
                        RunInitCommands(" (script loaded, no midi actions present)");
                    return;
                }

                // A port counts as ready when it is connected or when it is set to the "no MIDI"
                // choice. With no connection both tests are false, so init waits.
                var inOk = (midiConnection?.IsInPortConnected ?? false) || (midiConnection?.MidiIn == Midi.MidiController.NoMidiInput);
                var outOk = (midiConnection?.IsOutPortConnected ?? false) || (midiConnection?.MidiOut == Midi.MidiController.NoMidiOutput);

                if (inOk && outOk)
                {
                    if (forcedWait)
                        RunInitCommandsDelayed();
                    else
                        RunInitCommands(" (ports already open)");
                    return;
                }

                lock (InitLock)
                {
                    pendingInitUntilMidiReady = true;
                    pendingInitSinceUtc = DateTime.UtcNow;

                    try
                    {
                        midiConnectionTimer?.Dispose();
                    }
                    catch
                    {
                    }

                    // The callback re-checks the flag under InitLock, so if the port-ready path or
                    // a source change got there first the timeout does nothing.
                    midiConnectionTimer = new System.Threading.Timer(obj =>
                    {
                        bool runInit = false;
                        lock (InitLock)
                        {
                            if (!pendingInitUntilMidiReady)
                                return;

                            pendingInitUntilMidiReady = false;
                            pendingInitSinceUtc = DateTime.MinValue;
                            runInit = true;
                        }

                        // Init runs after leaving InitLock, so command execution does not hold the
                        // lock; RunInitCommands takes it again only briefly to clear the pending
                        // state.
                        if (runInit)
                        {
                            RunInitCommands(" (timeout waiting for ports)");
                            StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"midiScript:HandleInitCommands [{ContextId} Init commands run after timeout while waiting for midi ports ({MidiIn}/{MidiOut})]");
                        }
                    },
                    null, PendingInitTimeout, Timeout.InfiniteTimeSpan);
                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:HandleInitCommands [" + ContextId + " Delaying init commands until midi ports are ready]");
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"midiScript:HandleInitCommands [{ContextId} Exception {ex}]");
            }
        }

        /// <summary>
        /// Returns to the caller at once and runs init about 5 ms later on the thread pool.
        /// </summary>
        private void RunInitCommandsDelayed()
        {
            Task.Run(async () =>
            {
                await Task.Delay(5).ConfigureAwait(false);
                RunInitCommands(" (script loaded, delayed +5ms)");
            });
        }

        /// <summary>
        /// File mode attaches the watcher and reads the file; inline mode drops any watcher and
        /// takes ScriptText as is.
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
        /// False when no file is attached, as in inline mode.
        /// </summary>
        public bool IsScriptFileFound() => ScriptFile?.IsFound ?? false;

        /// <summary>
        /// Keeps the existing watcher when the path is unchanged, so no re-read happens. Otherwise
        /// it replaces the watcher, subscribes to changes and reads and parses the file if it
        /// exists. If the file is missing, ActiveScript keeps whatever text it held before.
        /// </summary>
        private void LoadScriptFile()
        {
            if (!LoadScriptFromFile)
            {
                if (ScriptFile != null)
                    DisposeScriptFile();
            }
            else
            {
                if (ScriptFile != null)
                {
                    if (ScriptFile.Path == ScriptPath)
                        return;

                    DisposeScriptFile();
                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:LoadScriptFile [{ContextId} Attaching to file '{ScriptPath}']");

                ScriptFile = new TSFile(ScriptPath, true, true, true);
                ScriptFile.FileChangedEvent += ScriptFile_FileChangedEvent;
                if (ScriptFile.IsFound)
                {
                    ActiveScript = ScriptFile.Read();
                    ParseScriptIfNeeded();
                }
            }
        }

        /// <summary>
        /// Rereads the file on every watcher notification and reparses. A file that no longer
        /// exists sets ActiveScript to empty. Init commands are not rerun from here.
        /// </summary>
        private void ScriptFile_FileChangedEvent(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            if (ScriptFile.IsFound)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:FileChangedEvent [{ContextId} file exist '{ScriptFile.Path}']");
                ActiveScript = ScriptFile.Read();
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:FileChangedEvent [{ContextId} file does not exist '{ScriptFile.Path}']");
                ActiveScript = string.Empty;
            }
            ParseScriptIfNeeded();
        }

        /// <summary>
        /// Clears any waiting init and its timer first, so the timeout or port-ready path cannot
        /// run init a second time. It then runs the init commands in script order. A command whose
        /// events are not all fulfilled is skipped. A failed command stops the rest of the list.
        /// </summary>
        private void RunInitCommands(string delayed = "")
        {
            if (IsBackgroundScript && !IsActive)
                return;

            lock (InitLock)
            {
                pendingInitUntilMidiReady = false;
                pendingInitSinceUtc = DateTime.MinValue;

                try
                {
                    midiConnectionTimer?.Dispose();
                }
                catch
                {
                }
                midiConnectionTimer = null;
            }

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:RunInitCommands [{ContextId} start ({delayed})]");

            try
            {
                var initCommands = commandController.GetCommands().Where(x => x.HasInitEvent || x.HasInitPlusEvent).ToList();
                if (initCommands.Count == 0)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:RunInitCommands [" + ContextId + " No (init) commands found]");
                }
                else
                {
                    foreach (var command in initCommands)
                    {
                        AddPreValidationVariables();
                        // Only the Init event is looked up, so a command that has only an InitPlus
                        // event passes null as the triggering event.
                        var initEvent = command.Events.FirstOrDefault(x => x.EventType == eEvent_Type.Init);
                        if (command.AreAllEventsFulfilled(ContextId, midiConnection, initEvent, null, KeyIsPressed, null, state))
                        {
                            if (!ExecuteCommand2("RunInitCommands", ContextId, command))
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:RunInitCommands [{ContextId} Execution of init commands cancelled due to problems executing ({command.OriginalString}) ({delayed})]");
                                break;
                            }
                        }
                        else
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:RunInitCommands [{ContextId} not all events are fulfilled for (init) command ({command.OriginalString}) ({delayed})]");
                        }
                    }
                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "midiScript:RunInitCommands [" + ContextId + " end]");
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"midiScript:RunInitCommands [{ContextId} Exception {ex}]");
            }
        }
        
        
        /// <summary>
        /// Keeps the current connection when both port names match. Otherwise it closes the old one
        /// and opens a new one, subscribing the same handlers that DisconnectMidi later removes, so
        /// the two lists must stay in step.
        /// </summary>
        private void ConnectMidi()
        {
            if (midiConnection != null)
            {
                if (midiConnection.MidiIn == this.MidiIn && midiConnection.MidiOut == this.MidiOut)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:ConnectMidi [{ContextId} ports already connected ({MidiIn}/{MidiOut})]");
                    return;
                }   
                    
                DisconnectMidi();
            }

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:ConnectMidi [{ContextId} connecting ({MidiIn}/{MidiOut})]");

            midiConnection = new Midi.Connection(ContextId, MidiIn, MidiOut, true);
            midiConnection.ControlChangeReceivedEvent += MidiConnection_ControlChangeReceivedEvent;
            midiConnection.ControlChangeSentEvent += MidiConnection_ControlChangeSentEvent;
            midiConnection.NRPNReceivedEvent += MidiConnection_NRPNReceivedEvent;
            midiConnection.NRPNSentEvent += MidiConnection_NRPNSentEvent;
            midiConnection.ProgramChangeReceivedEvent += MidiConnection_ProgramChangeReceivedEvent;
            midiConnection.ProgramChangeSentEvent += MidiConnection_ProgramChangeSentEvent;
            midiConnection.NoteOffReceivedEvent += MidiConnection_NoteOffReceivedEvent;
            midiConnection.NoteOffSentEvent += MidiConnection_NoteOffSentEvent;
            midiConnection.NoteOnReceivedEvent += MidiConnection_NoteOnReceivedEvent;
            midiConnection.NoteOnSentEvent += MidiConnection_NoteOnSentEvent;
            midiConnection.TimeReceivedEvent += MidiConnection_TimeReceivedEvent;   
            midiConnection.BPMReceivedEvent += MidiConnection_BPMReceivedEvent;         
            midiConnection.ChannelPressureReceivedEvent += MidiConnection_ChannelPressureReceivedEvent;
            midiConnection.ChannelPressureSentEvent += MidiConnection_ChannelPressureSentEvent;
            midiConnection.PitchBendSentEvent += MidiConnection_PitchBendSentEvent;
            midiConnection.PitchBendReceivedEvent += MidiConnection_PitchBendReceivedEvent;
            midiConnection.SysExReceivedEvent += MidiConnection_SysExReceivedEvent;
            
            midiConnection.MidiPorts_StateChangedEvent += MidiConnection_MidiPorts_StateChangedEvent;

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:ConnectMidi [{ContextId} connected {MidiIn}/{MidiOut}]");


        }

        

        /// <summary>
        /// Unsubscribes every handler before disposing the connection and clears the field, so
        /// later code sees no connection and the ports count as not ready.
        /// </summary>
        public void DisconnectMidi()
        {
            if (midiConnection != null)
            {
                var midiIn = midiConnection.MidiIn;
                var midiOut = midiConnection.MidiOut;
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:DisconnectMidi [{ContextId} disconnecting {midiIn}/{midiOut}]");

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

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:DisconnectMidi [{ContextId} disconnected {midiIn}/{midiOut}]");


            }
        }

        /// <summary>
        /// The message content is not used; each time event decides from its own stored state
        /// whether it is fulfilled for this context.
        /// </summary>
        public void MidiConnection_TimeReceivedEvent(TimeMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            ParseScriptIfNeeded();
            List<Script_Event> foundEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (timeEvent loopEvent in command.Events.Where(x => x.EventType == eEvent_Type.TimeCode))
                {
                    if (loopEvent.IsFulfilled(ContextId))
                        foundEvents.Add(loopEvent as Script_Event);
                }
            }
            if(foundEvents.Count > 0)
                Event_Common(foundEvents, eventChain);
        }
        /// <summary>
        /// Same as the time handler but limited to commands with time-code events that reference
        /// BPM.
        /// </summary>
        public void MidiConnection_BPMReceivedEvent(BPMMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            ParseScriptIfNeeded();
            List<Script_Event> foundEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands().Where(x => x.HasTimeCodeEvent && x.BPMReferenced))
            {
                foreach (timeEvent loopEvent in command.Events.Where(x => x.EventType == eEvent_Type.TimeCode))
                {
                    if (loopEvent.IsFulfilled(ContextId))
                        foundEvents.Add(loopEvent as Script_Event);
                }
            }
            if(foundEvents.Count > 0)
                Event_Common(foundEvents, eventChain);
        }
        /// <summary>
        /// Messages this engine sent count as received ones only when TriggerOnLocalMidiEvents is
        /// set. The incoming chain is passed on, so commands already in it are not retriggered by
        /// their own output.
        /// </summary>
        public void MidiConnection_NoteOnSentEvent(NoteOnMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            if (commandController.config.TriggerOnLocalMidiEvents)
                MidiConnection_NoteOnReceivedEvent(message, eventChain);
        }
        /// <summary>
        /// Collects note-on events that accept the message and runs their commands through
        /// Event_Common with the chain from the connection.
        /// </summary>
        public void MidiConnection_NoteOnReceivedEvent(NoteOnMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            ParseScriptIfNeeded();
            List<Script_Event> foundEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (noteonEvent loopEvent in command.Events.Where(x => x.EventType == eEvent_Type.NoteOn))
                {
                    if (loopEvent.WillTriggerCommand(ContextId, message))
                        foundEvents.Add(loopEvent as Script_Event);
                }
            }
            if(foundEvents.Count > 0)
                Event_Common(foundEvents, eventChain);
        }
        public void MidiConnection_NoteOffSentEvent(NoteOffMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            if (commandController.config.TriggerOnLocalMidiEvents)
                MidiConnection_NoteOffReceivedEvent(message, eventChain);
        }
        /// <summary>
        /// Same pattern for note-off messages.
        /// </summary>
        public void MidiConnection_NoteOffReceivedEvent(NoteOffMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            ParseScriptIfNeeded();
            List<Script_Event> foundEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (noteoffEvent loopEvent in command.Events.Where(x => x.EventType == eEvent_Type.NoteOff))
                {
                    if (loopEvent.WillTriggerCommand(ContextId, message))
                        foundEvents.Add(loopEvent as Script_Event);
                }
            }
            if(foundEvents.Count > 0)
                Event_Common(foundEvents, eventChain);
        }

        public void MidiConnection_ProgramChangeSentEvent(ProgramChangeMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            if (commandController.config.TriggerOnLocalMidiEvents)
                MidiConnection_ProgramChangeReceivedEvent(message, eventChain);
        }

        /// <summary>
        /// Same pattern for program-change messages.
        /// </summary>
        public void MidiConnection_ProgramChangeReceivedEvent(ProgramChangeMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            ParseScriptIfNeeded();
            List<Script_Event> foundEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (pcEvent loopEvent in command.Events.Where(x => x.EventType == eEvent_Type.PC))
                {
                    if (loopEvent.WillTriggerCommand(ContextId, message))
                        foundEvents.Add(loopEvent as Script_Event);
                }
            }
            if(foundEvents.Count > 0)
                Event_Common(foundEvents, eventChain);
        }

        /// <summary>
        /// The port and flags passed in are not read; the handler acts only while init waits. It
        /// re-tests both ports under InitLock, and once both are ready it clears the wait. It then
        /// replaces the 5 s fallback timer with a 50 ms one-shot timer that runs init, so it runs
        /// once.
        /// </summary>
        public void MidiConnection_MidiPorts_StateChangedEvent(string port, bool isInput, bool portExists)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            lock (InitLock)
            {
                if (!pendingInitUntilMidiReady)
                    return;

                var inOk = (midiConnection?.IsInPortConnected ?? false) || (midiConnection?.MidiIn == Midi.MidiController.NoMidiInput);
                var outOk = (midiConnection?.IsOutPortConnected ?? false) || (midiConnection?.MidiOut == Midi.MidiController.NoMidiOutput);

                if (!inOk || !outOk)
                    return;

                pendingInitUntilMidiReady = false;
                pendingInitSinceUtc = DateTime.MinValue;

                try
                {
                    midiConnectionTimer?.Dispose();
                }
                catch
                {
                }

                midiConnectionTimer = new System.Threading.Timer(obj =>
                {
                    RunInitCommands(" (port opened)");
                },
                  null, dueTime: 50, period: Timeout.Infinite);
            }
        }

        public void MidiConnection_ControlChangeSentEvent(ControlChangeMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            if (commandController.config.TriggerOnLocalMidiEvents)
                MidiConnection_ControlChangeReceivedEvent(message, eventChain);
        }
        /// <summary>
        /// Collects control-change events that accept the message; the parse check first makes sure
        /// edits to the script are seen.
        /// </summary>
        public void MidiConnection_ControlChangeReceivedEvent(ControlChangeMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            // Check if we need to call parse on script
            ParseScriptIfNeeded();                 


            List<Script_Event> foundEvents = new List<Script_Event>();
            
            foreach (Command command in commandController.GetCommands())
            {
                foreach (ccEvent loopEvent in command.Events.Where(x => x.EventType == eEvent_Type.CC))
                {
                    if (loopEvent.WillTriggerCommand(ContextId, message))
                        foundEvents.Add(loopEvent as Script_Event);
                }
            }
            if(foundEvents.Count > 0)
                Event_Common(foundEvents, eventChain);
        }

        /// <summary>
        /// Same pattern for channel pressure.
        /// </summary>
        public void MidiConnection_ChannelPressureReceivedEvent(ChannelPressureMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            ParseScriptIfNeeded();
            List<Script_Event> foundEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (cpEvent loopEvent in command.Events.Where(x => x.EventType == eEvent_Type.CP))
                {
                    if (loopEvent.WillTriggerCommand(ContextId, message))
                        foundEvents.Add(loopEvent as Script_Event);
                }
            }
            if(foundEvents.Count > 0)
                Event_Common(foundEvents, eventChain);
        }

        public void MidiConnection_ChannelPressureSentEvent(ChannelPressureMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            if (commandController.config.TriggerOnLocalMidiEvents)
                MidiConnection_ChannelPressureReceivedEvent(message, eventChain);
        }

        /// <summary>
        /// Same pattern for NRPN messages.
        /// </summary>
        public void MidiConnection_NRPNReceivedEvent(NRPNMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            ParseScriptIfNeeded();
            List<Script_Event> foundEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (nrpnEvent loopEvent in command.Events.Where(x => x.EventType == eEvent_Type.NRPN))
                {
                    if (loopEvent.WillTriggerCommand(ContextId, message))
                        foundEvents.Add(loopEvent as Script_Event);
                }
            }
            if(foundEvents.Count > 0)
                Event_Common(foundEvents, eventChain);
        }

        public void MidiConnection_NRPNSentEvent(NRPNMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            if (commandController.config.TriggerOnLocalMidiEvents)
                MidiConnection_NRPNReceivedEvent(message, eventChain);
        }

        /// <summary>
        /// Same pattern for pitch bend.
        /// </summary>
        public void MidiConnection_PitchBendReceivedEvent(PitchBendMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            ParseScriptIfNeeded();
            List<Script_Event> foundEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (pbEvent loopEvent in command.Events.Where(x => x.EventType == eEvent_Type.PB))
                {
                    if (loopEvent.WillTriggerCommand(ContextId, message))
                        foundEvents.Add(loopEvent as Script_Event);
                }
            }
            if(foundEvents.Count > 0)
                Event_Common(foundEvents, eventChain);
        }

        public void MidiConnection_PitchBendSentEvent(PitchBendMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            if (commandController.config.TriggerOnLocalMidiEvents)
                MidiConnection_PitchBendReceivedEvent(message, eventChain);
        }

        /// <summary>
        /// Same pattern for SysEx; Event_Common is called even with an empty list and returns at
        /// once in that case.
        /// </summary>
        public void MidiConnection_SysExReceivedEvent(SysExMessage message, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            ParseScriptIfNeeded();
            List<Script_Event> foundEvents = new List<Script_Event>();
            foreach (Command command in commandController.GetCommands())
            {
                foreach (sysexEvent loopEvent in command.Events.Where(x => x.EventType == eEvent_Type.Sysex))
                {
                    if (loopEvent.WillTriggerCommand(ContextId, message))
                        foundEvents.Add(loopEvent as Script_Event);
                }
            }
            Event_Common(foundEvents, eventChain);
        }


        /// <summary>
        /// Works in two phases. First it checks every found event, with the pre-validation
        /// variables set, and collects the commands whose events are all fulfilled. Only then does
        /// it run them, so actions of an earlier command cannot change variables that a later check
        /// depends on.
        /// </summary>
        private void Event_Common(List<Script_Event> foundEvents, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            if ((foundEvents != null) && (foundEvents.Count > 0))
            {
                List<Command> commands = new List<Command>();
                // Start by deciding what events to execute, to ensure variables are not executed during the check commands.

                foreach (var foundEvent in foundEvents)
                {
                    // Maps the event back to its owning command; an event without one is ignored.
                    var commandById = commandController.GetCommand(foundEvent);
                    if (commandById != null)
                    {
                        // A command already in the chain is skipped; this stops a command from
                        // being retriggered by MIDI or variable changes it caused itself.
                        bool preventLoop = (eventChain?.Contains(commandById.ID) ?? false);
                        if (preventLoop)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:Event_Common [{ContextId} Command {commandById} not executed since it is in the command chain]");
                        }
                        else
                        {
                            AddPreValidationVariables();
                            if (commandById.AreAllEventsFulfilled(ContextId, midiConnection, foundEvent, null, KeyIsPressed, DialIsRotated))
                                commands.Add(commandById);
                        }
                    }
                }

                // Commands run in the order their events were found. A command matched by two
                // events is listed twice and runs twice. All runs share one chain, so later
                // commands also see the IDs added earlier.
                foreach (var command in commands)
                {
                    ExecuteCommand2("Event_Common", ContextId, command, eventChain);
                }  
            }
        }

        /// <summary>
        /// Removes the value and reference variables scoped to the command's ID after it has run.
        /// </summary>
        private void ClearBuiltinVariables(Command command)
        {
            try
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:ClearBuiltinVariables [{ContextId}:{command.ID} Reference variables removed]");

                VariableController.ClearValueVariables(command.ID);
                VariableController.ClearReferenceVariables(command.ID);
            }
            finally
            {

            }
        }

        /// <summary>
        /// Adds variables from the current event
        /// </summary>
        /// <param name="command">Command about to be executed</param>
        private void AddBuiltinVariables(Command command )
        {
            try
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:AddBuiltinVariables [{ContextId}:{command.ID} Adding reference variables]");

                VariableController.ClearValueVariables(command.ID);
                VariableController.ClearReferenceVariables(command.ID);

                AddPositionVariables(command);
                AddScriptTagVariable(command);

                foreach (IEvent loopEvent in command.Events)
                {

                    if (!VariableController.DoesValueVariablesExist(command.ID))
                    {
                        // Add builtin variables
                        loopEvent.SetValueVariables(ContextId, command.ID, MidiIn, MidiOut, commandController.config); // Only fetch value variables if not done previously since precision filter wants to filter once per command
                    }

                    var midiEvent = loopEvent as IMidiEvent;
                    if (midiEvent != null)
                    {
                        // Add builtin variables
                        midiEvent.SetBuiltinVariables(ContextId, command.ID, MidiIn, MidiOut, commandController.config);
                    }


                    // The first matching branch wins, so the order of these type tests decides
                    // which SetBuiltinVariables call an event gets when it matches several types.
                    if (loopEvent is stateEvent)
                        VariableController.AddReferenceVariable(command.ID, "e_state", (int)state);
                    else if (loopEvent is faderEvent)
                    {
                        var evt = loopEvent as faderEvent;
                        evt.SetBuiltinVariables(ContextId, command.ID, MidiIn, MidiOut, commandController.config);
                    }
                    else if (loopEvent is vpotEvent)
                    {
                        var evt = loopEvent as vpotEvent;
                        evt.SetBuiltinVariables(ContextId, command.ID, MidiIn, MidiOut, commandController.config);
                    }
                     else if (loopEvent is IDialEvent)
                    {
                        var evt = loopEvent as IDialEvent;
                        evt.SetBuiltinVariables(ContextId, command.ID);
                    }
                    else if (loopEvent is selectedfromlistEvent)
                    {
                        var evt = loopEvent as selectedfromlistEvent;
                        evt.SetBuiltinVariables(ContextId);
                    }
                    else if (loopEvent is IButtonEvent)
                    {
                        var evt = loopEvent as IButtonEvent;
                        evt.SetBuiltinVariables(ContextId, command.ID, KeyIsPressed, DialIsRotated);
                    }
                    else if (loopEvent is deeplinkEvent)
                    {
                        var evt = loopEvent as deeplinkEvent;
                        evt.SetBuiltinVariables(ContextId);
                    }
                    else if (loopEvent is oscEvent)
                    {
                        var evt = loopEvent as oscEvent;
                        evt.SetBuiltinVariables(ContextId);
                    }
                }
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                     StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"midiScript:AddBuiltinVariables [{ContextId}:{command.ID} Exception:{ex}]");
            }
            finally
                {

                }
        }        

        /// <summary>
        /// Scope is the command ID, or this context when no command is given; the context scope
        /// lets event checks read e_row, e_column and e_id before any command variables exist.
        /// </summary>
        private void AddPositionVariables(Command command = null)
        {
            // Add builtin variables
            VariableController.AddReferenceVariable(command?.ID ?? this.ContextId, "e_row", Row);
            VariableController.AddReferenceVariable(command?.ID ?? this.ContextId, "e_column", Column);
            VariableController.AddReferenceVariable(command?.ID ?? this.ContextId, "e_id", ContextId);
        }

        private void AddScriptTagVariable(Command command = null)
        {
            // The tag is fetched fresh through the host callback on every call, so each check sees
            // the current tag.
            VariableController.SetStringVariable(command?.ID ?? this.ContextId, "e_tag", InvokeGetTag());
        }

        /// <summary>
        /// Called before each AreAllEventsFulfilled so conditions that use the tag or position are
        /// evaluated against current values in the context scope.
        /// </summary>
        private void AddPreValidationVariables(Command command = null)
        {
            AddScriptTagVariable();
            AddPositionVariables();
        }

        #region OSC Methods
        /// <summary>
        /// Connection values recorded by OscConnect and reset by OscDisconnect; receivePort also
        /// filters incoming messages.
        /// </summary>
        private string targetIP { get; set; }
        private int receivePort { get; set; }
        private int targetPort { get; set; }      
        private int? localSendPort { get; set; }

        /// <summary>
        /// Ignores messages for another script or another port. For each command with OSC events it
        /// collects those that accept the message address and runs them through Event_Common with a
        /// fresh chain. Errors are logged.
        /// </summary>
        public void OscMessageReceived(string scriptId, IPAddress remoteIp, int inPort, OscMessage message)
        {
            if (IsBackgroundScript && !IsActive)
                return;
            
            if (scriptId != ContextId)
                return;

            if (inPort != receivePort)
                return;

            try
            {
                 if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:OscMessageReceived [{ContextId} OSC received on {inPort} from {remoteIp}: {message}]");


                ParseScriptIfNeeded();

                List<Script_Event> foundEvents = new List<Script_Event>();
                AddPreValidationVariables();
                foreach (Command command in commandController.GetCommands())
                {
                    var oscEvents = command.Events.Where(x => x.EventType == eEvent_Type.Osc).ToList() ;                   

                    if (oscEvents.Count == 0)
                    {
                        // Command does not contain any osc events - skip
                        continue;
                    }

                    foreach (oscEvent loopEvent in oscEvents)
                    {
                        // The event is tested with the command's ID, not the context ID, as its
                        // scope.
                        if (loopEvent.WillTriggerCommand(command.ID, message?.Address, message))
                            foundEvents.Add(loopEvent);
                    }
                }

                if (foundEvents.Count > 0)
                    Event_Common(foundEvents, new List<string>());
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"midiScript:OscMessageReceived [{ContextId} Exception {ex}]");
            }
            finally
            {

            }
        }
        /// <summary>
        /// The string overload takes the receive port before the target port and reorders them for
        /// the int overload. Ports must be integer strings, or int.Parse throws to the caller. A
        /// blank local send port becomes null.
        /// </summary>
        public void OscConnect(string scriptId, string oscTargetIp, string oscReceivePort, string oscTargetPort, string oscLocalSendPort)
        {
            OscConnect(scriptId, oscTargetIp, int.Parse(oscTargetPort), int.Parse(oscReceivePort), !string.IsNullOrWhiteSpace(oscLocalSendPort) ? int.Parse(oscLocalSendPort) : (int?)null);
        }

        /// <summary>
        /// Ignored unless the call is meant for this engine; it records the endpoints and registers
        /// OscMessageReceived as the callback for this context. Errors are logged.
        /// </summary>
        public void OscConnect(string scriptId, string oscTargetIp, int oscTargetPort, int oscReceivePort, int? oscLocalSendPort)
        {
            if (scriptId != ContextId)
                return;

            try
            {
                targetIP = oscTargetIp;
                receivePort = oscReceivePort;
                targetPort = oscTargetPort;
                localSendPort = oscLocalSendPort;

                OscController.Instance.Connect(ContextId, targetIP, receivePort, targetPort, localSendPort, OscMessageReceived);

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:OscConnect [{ContextId} Connected to {targetIP}, receivePort={receivePort}, targetPort={targetPort}, localSendPort={localSendPort}]");
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"midiScript:OscConnect [{ContextId} Exception {ex}]");
            }
            finally
            {

            }
        }

        /// <summary>
        /// Acts only when the controller reports a connection for this context; the stored
        /// endpoints are cleared before disconnecting, so the receive-port filter then rejects
        /// further messages.
        /// </summary>
        public void OscDisconnect(string scriptId)
        {
            if (scriptId != ContextId)
                return;

            try
            {
                if (OscController.Instance.IsConnected(ContextId))
                {
                    var oldIP = targetIP;
                    targetIP = string.Empty;
                    receivePort = 0;
                    localSendPort = null;
                    targetPort = 0;
                    OscController.Instance.Disconnect(ContextId);
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:OscDisconnect [{ContextId} Disconnected from {oldIP}]");
                }
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"midiScript:OscDisconnect [{ContextId} Exception {ex}]");
            }
            finally
            {

            }
        }
        

        /// <summary>
        /// Sends only for this engine's ID. Arguments are normalized before sending: ints, floats,
        /// strings, bools and byte arrays pass through and doubles become floats. Anything else
        /// becomes its ToString text, and null becomes an empty string. For example 1, 0.5 as a
        /// double and the char 'x' are sent as 1, 0.5f and "x".
        /// </summary>
        public void OscSend(string scriptId, string OscAddress, params object[] arguments)
        {
            if (scriptId == ContextId)
            {
                try
                {
                    object[] sendArgs = new object[arguments?.Length ?? 0];
                    for (int i = 0; i < arguments.Length; i++)
                    {
                        var arg = arguments[i];
                        if (arg is int intValue)
                            sendArgs[i] = intValue; 
                        else if (arg is double doubleValue) // doubles internally in VoiceMeeter appeared as floats on debug, these calls casted them to float. 
                            sendArgs[i] = (float)doubleValue;
                        else if (arg is float floatValue)
                            sendArgs[i] = floatValue;
                        else if (arg is string stringValue)
                            sendArgs[i] = stringValue;
                        else if( arg is bool boolValue)
                            sendArgs[i] = boolValue;
                        else if (arg is byte[] byteValue)
                            sendArgs[i] = byteValue;
                        else
                            sendArgs[i] = arg?.ToString() ?? String.Empty;
                    }

                    OscMessage sendMessage = new OscMessage(OscAddress, sendArgs);

                    OscController.Instance.SendAsync(ContextId, sendMessage);

                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"JavaScript:OscSend [{ContextId} Successful send. {targetIP}:{sendMessage}]");
                }
                catch (Exception ex)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"JavaScript:OscSend [{ContextId} Exception {ex}]");
                }
                finally
                {

                }
            }
        }
        #endregion OSC Methods


        /// <summary>
        /// Reparses only when scriptChanged is true. It then brings the timer registrations in line
        /// with the new commands: attaching when timer events appear, detaching when they vanish,
        /// and detaching and reattaching when they remain. It rebuilds the script message and
        /// records the parsed text last.
        /// </summary>
        public void ParseScriptIfNeeded(bool forse = false)
        {
            if (!scriptChanged)
                return;

            bool timerReferencesPresentBefore = TimerReferences();
            bool scriptMessagesPresentBefore = scriptMessages?.Count > 0;
            // The parser's message list replaces the old one, and PrepareScriptMessage reads it
            // afterwards.
            commandController.Parse(ContextId, ActiveScript, IsBackgroundScript, out var localScriptMessages); // Generates a lot of logs
            scriptMessages = localScriptMessages;
            bool timerReferencesPresentNow = TimerReferences();
            if (!timerReferencesPresentBefore && timerReferencesPresentNow)
            {
                ScriptTimerController.AttachScript(Timer_Elapsed);
                RegisterTimers();
            }
            else if (timerReferencesPresentBefore && !timerReferencesPresentNow)
            {
                ScriptTimerController.DetachScript(ContextId, Timer_Elapsed);
            }
            else if (timerReferencesPresentBefore && timerReferencesPresentNow)
            {
                ScriptTimerController.DetachScript(ContextId, Timer_Elapsed);
                ScriptTimerController.AttachScript(Timer_Elapsed);
                RegisterTimers();
            }

            PrepareScriptMessage(scriptMessagesPresentBefore); // Must be called after parser
            
            ParsedText = ActiveScript;
        }

        /// <summary>
        /// Registers each Timer event with the timer controller, using the event's variable name
        /// and the low value of its value characteristic.
        /// </summary>
        private void RegisterTimers()
        {
            foreach (Command command in commandController.GetCommands())
            {
                foreach (var timerEvent in command.Events)
                {
                    if (timerEvent.EventType == eEvent_Type.Timer)
                    {
                        ScriptTimerController.AddTimerReference(ContextId, timerEvent.EventData.Variable, timerEvent.Characteristics_Value.lowValue);
                    }
                }
            }
        }

        /// <summary>
        /// An empty owner reaches every engine; otherwise only the engine whose context matches.
        /// Each command runs once for each of its timer events that accepts the short name and time
        /// and whose events are all fulfilled.
        /// </summary>
        private void Timer_Elapsed(string owner, string name, int time)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            if (owner != String.Empty && owner != this.ContextId)
                return;

            string shortName = ScriptTimerController.ShortName(name);
            foreach (Command loopCommand in commandController.GetCommands())
            {
                AddPreValidationVariables();
                var foundEvents = loopCommand.Events?.Where(x => x is timerEvent timerEvent && timerEvent.WillTriggerCommand(ContextId, shortName, time)).ToList();
                foreach (var foundEvent in foundEvents)
                {
                    if (loopCommand.AreAllEventsFulfilled(ContextId, midiConnection, foundEvent, null, KeyIsPressed, null, state))
                    {
                        ExecuteCommand2("Timer_Elapsed", ContextId, loopCommand);
                    }
                }
                
            }
        }

        /// <summary>
        /// True when any parsed command has a timer event; ParseScriptIfNeeded compares it before
        /// and after a parse.
        /// </summary>
        private bool TimerReferences()
        {
            foreach (Command loopCommand in commandController.GetCommands())
            {
                if (loopCommand.HasTimerEvent)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Clearing ParsedText makes scriptChanged true, so the same text is parsed again.
        /// </summary>
        private void VariablesDeletedEvent()
        {
            ParsedText = string.Empty;
            ParseScriptIfNeeded();
        }

        /// <summary>
        /// Handles the variable changed event. Variables are filtered to ensure the "change to" event is triggererd.
        /// Some commands may reset or change the variable to the same value, which should not cause an loop.
        /// </summary>
        /// <param name="owner">Owner of variable event, if this</param>
        /// <param name="name">Name of variable</param>
        /// <param name="opreviousValue">Previous value (as object)</param>
        /// <param name="ovalue">Current value (as object)</param>
        /// <param name="eventChain">Event chain</param>
        /// <param name="name_Original">Name of variable including the keyword e_ if the variable is a builtin variable.</param>
        private void VariableChangedEvent(string owner, string name, object opreviousValue, object ovalue, List<string> eventChain, string name_Original)
        {
            if (owner == null)
            {
                ScriptEngine_VariableChangedEvent?.Invoke(ScriptNumber, null);
                return;
            }

            if ((VariableController.IsBuiltIn(name)))
                return;

            if ((owner != ContextId) && (owner != "global"))
                return;

            VariableChangedEvent_Common(owner, name, opreviousValue, ovalue, eventChain);

            if (!Equals(opreviousValue, ovalue) && owner == "global")
                ScriptEngine_GlobalVariableChangedEvent?.Invoke(ScriptNumber, name);
        }

        /// <summary>
        /// Unchanged values are dropped unless TriggerOnUnchangedVariables is set. The candidates
        /// are commands that reference the variable's short name. Their variable events are
        /// matched, and so are MIDI trigger events whose channel, control or value refers to the
        /// variable. Each command runs at most once, for the first event that passes all checks.
        /// </summary>
        private void VariableChangedEvent_Common(string owner, string name, object previousValue, object value, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            bool variablesAreEqual = Equals(previousValue, value);

            if (variablesAreEqual && !commandController.config.TriggerOnUnchangedVariables)
                return;

            string shortName = VariableController.ShortName(name, true);

            var check = commandController.GetCommands().Where(x => x.ReferencedVariables.Contains(shortName));
            foreach (Command loopCommand in check)
            {
                // A string previous value never triggers a command that has an Init event.
                if ((previousValue is string ) && loopCommand.HasInitEvent)
                    continue;

                var foundEvents = loopCommand.Events?.Where(x => x is variableEvent varEvent && varEvent.WillTriggerCommand(ContextId, shortName, previousValue, value)).Cast<variableEvent>().ToList();
                var foundMidiEvents = loopCommand.Events?.Where(x => x is ITrigger1 varEvent && (
                      (x.Characteristics_Channel.isVariableReference && x.Characteristics_Channel.lowValue.ToString() == shortName) ||
                      (x.Characteristics_Control.isVariableReference && x.Characteristics_Control.lowValue.ToString() == shortName) ||
                      (x.Characteristics_Value.isVariableReference && x.Characteristics_Value.lowValue.ToString() == shortName)
                      )).Cast<ITrigger1>().ToList();

                List<Script_Event> combinedEvents = new List<Script_Event>();
                if (foundEvents != null) combinedEvents.AddRange(foundEvents);
                if (foundMidiEvents != null) combinedEvents.AddRange(foundMidiEvents.Cast<Script_Event>());

                foreach (var foundEvent in combinedEvents)
                {
                    if (foundEvent != null)
                    {
                        // The loop guard counts unchanged updates inside a 500 ms window that
                        // starts at the last reset and does not slide. After a reset at t0,
                        // updates 2 to 51 raise the count to 50 and still run. From update 52 the
                        // count exceeds 50 and the event is skipped until an update arrives after
                        // t0 plus 500 ms. The log is written only once, at count 51.
                        if (variablesAreEqual) // Loop protection for unchanged variables
                        {
                            if (foundEvent.lastEventReceivedAt.AddMilliseconds(500) > DateTime.Now)
                            {
                                foundEvent.eventCounter++;
                                if (foundEvent.eventCounter > 50)
                                {
                                    // Prevent loop
                                    if (StreamDeckLogger.MyLogger.ShouldILog && foundEvent.eventCounter < 52)
                                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:VariableChangedEvent_Common [{ContextId} Potential loop, event ignored. ({foundEvent}) ]");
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
                            // A real change always resets the guard, so steady value movement is
                            // never throttled.
                            foundEvent.eventCounter = 0;
                            foundEvent.lastEventReceivedAt = DateTime.Now;
                        }

                        AddPreValidationVariables();
                        if (loopCommand.AreAllEventsFulfilled(ContextId, midiConnection, foundEvent, null, KeyIsPressed, null, state))
                        {
                            // Skips commands already in this chain so a command does not retrigger
                            // itself through the variables it sets.
                            if (eventChain.Contains(loopCommand.ID))
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog)
                                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:VariableChangedEvent_Common [{ContextId} Command [{loopCommand.OriginalString}] not executed since it is in the command chain]");
                                continue;
                            }
                            // While a press or release command is running, other press or release
                            // commands are not started by its variable changes.
                            if ((loopCommand.HasPressEvent || loopCommand.HasReleaseEvent) && KeyPressedEventChain)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog)
                                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:VariableChangedEvent_Common [{ContextId} Command [{loopCommand.OriginalString}] not executed since it is in a press command, and the command chain started with a press command]");
                                continue;
                            }

                            ExecuteCommand2("VariableChangedEvent", ContextId, loopCommand, eventChain);

                            // We found an even that was fulfilled - we need to break out of the foundEvents loop since an event calling an
                            // active command BEFORE events that would trigger the command must not loop.
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Integer form of the variable handler: per command only the first matching variable event
        /// is used, with the same 500 ms and 50-update loop guard and the same chain and
        /// press-chain checks; init commands are not skipped here.
        /// </summary>
        private void VariableChangedEvent_Int(string name, int previousValue, int value, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            string shortName = VariableController.ShortName(name, true);
            foreach (Command loopCommand in commandController.GetCommands())
            {
                var foundEvent = loopCommand.Events?.Where(x => x is variableEvent varEvent && varEvent.WillTriggerCommand(ContextId, shortName, previousValue, value)).Cast<variableEvent>().FirstOrDefault();               
                if (foundEvent != null)
                {
                    AddPreValidationVariables();
                    if (previousValue == value)
                    {
                        if (foundEvent.lastEventReceivedAt.AddMilliseconds(500) > DateTime.Now)
                        {
                            foundEvent.eventCounter++;
                            if (foundEvent.eventCounter > 50)
                            {
                                // Prevent loop
                                if (StreamDeckLogger.MyLogger.ShouldILog && foundEvent.eventCounter < 52)
                                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:VariableChangedEvent_Int [{ContextId} Potential loop, event ignored. ({foundEvent}) ]");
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

                    if (loopCommand.AreAllEventsFulfilled(ContextId, midiConnection, foundEvent, null, KeyIsPressed, null, state))
                    {
                        if (eventChain.Contains(loopCommand.ID))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:VariableChangedEvent_Int [{ContextId} Command [{loopCommand.OriginalString}] not executed since it is in the command chain]");
                            continue;
                        }
                        if ((loopCommand.HasPressEvent || loopCommand.HasReleaseEvent)  && KeyPressedEventChain)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:VariableChangedEvent_Int [{ContextId} Command [{loopCommand.OriginalString}] not executed since it is in a press command, and the command chain started with a press command]");
                            continue;
                        }
                        
                        ExecuteCommand2("VariableChng_Int", ContextId, loopCommand, eventChain);
                    }
                    
                }               
            }
        }
        /// <summary>
        /// String form of the variable handler, matching the integer form except that commands with
        /// an Init event are always skipped.
        /// </summary>
        private void VariableChangedEvent_String(string owner, string name, string previousValue, string value, List<string> eventChain)
        {
            if (IsBackgroundScript && !IsActive)
                return;

            string shortName = VariableController.ShortName(name, true);
            foreach (Command loopCommand in commandController.GetCommands())
            {
                
                if (loopCommand.HasInitEvent)
                {
                    // Never trigger init commands on variables updates -> this could cause cross talk between button AND generate lots of unwanted
                    // executions, as well as render commands like UPDATE2VM returning unexpected values on different contexts
                    continue;
                }
                var foundEvent = loopCommand.Events?.Where(x => x is variableEvent varEvent && varEvent.WillTriggerCommand(ContextId, shortName, previousValue, value)).Cast<variableEvent>().FirstOrDefault();
                
                if (foundEvent != null)
                {
                    AddPreValidationVariables();
                    // Uses string value equality, so setting "on" to "on" counts as unchanged for
                    // the loop guard.
                    if (previousValue == value)
                    {
                        if (foundEvent.lastEventReceivedAt.AddMilliseconds(500) > DateTime.Now)
                        {
                            foundEvent.eventCounter++;
                            if (foundEvent.eventCounter > 50)
                            {
                                // Prevent loop
                                if (StreamDeckLogger.MyLogger.ShouldILog && foundEvent.eventCounter < 52)
                                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:VariableChangedEvent_String [{ContextId} Potential loop, event ignored. ({foundEvent}) ]");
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
               
                    if (loopCommand.AreAllEventsFulfilled(ContextId, midiConnection, foundEvent, null, KeyIsPressed, null, state))
                    {
                        if (eventChain.Contains(loopCommand.ID))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:VariableChangedEvent_String [{ContextId} Command [{loopCommand.OriginalString}] not executed since it is in the command chain]");
                            continue;
                        }
                        if ((loopCommand.HasPressEvent || loopCommand.HasReleaseEvent) && KeyPressedEventChain)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:VariableChangedEvent_String [{ContextId} Command [{loopCommand.OriginalString}] not executed since it is in a Press command, and the command chain started with a Press command]");
                            continue;
                        }
                        ExecuteCommand2("VariableChng_Str", ContextId, loopCommand, eventChain);
                    }
                }
            }
        }     
        /// <summary>
        /// Builds the message shown to the user. Parser messages take precedence and become a
        /// yellow HTML list, for example messages x and y give a list with two items. Only when
        /// there are none is a missing script file reported. The host is notified every time, even
        /// if the text is unchanged.
        /// </summary>
        public void PrepareScriptMessage(bool scriptMessagesPresentBefore = false)
        {
            ScriptMessage = string.Empty;
            if (scriptMessages.Count > 0)
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("<ul style='color: yellow'>");
                                
                foreach (var scriptWarning in scriptMessages)
                {
                    sb.Append($"<li>{scriptWarning}</li>");
                }
                sb.Append("</ul>");
                ScriptMessage = sb.ToString();
            }
            else if (LoadScriptFromFile && ScriptFile != null && !string.IsNullOrEmpty(ScriptFile.Filename) && !ScriptFile.IsFound)
            {
                ScriptMessage += $"<span style='color: yellow'>Script file not found</span>";
            }

            ShowMessage = !string.IsNullOrEmpty(ScriptMessage);
            ScriptEngine_MessageChangedEvent?.Invoke(ScriptNumber, ScriptMessage, ShowMessage);
        }

        /// <summary>
        /// Raises the start notification, then runs the command's IAction actions in order and
        /// turns each result into host notifications or engine state. The result is the AND of all
        /// SendResult values, and true when there are none. An exception logs and returns false.
        /// The stop notification and variable cleanup always run.
        /// </summary>
        private bool RunActionList(Command command, List<string> eventChain)
        {
            try
            {           
                if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:RunActionList [{ContextId}:{command.ID} {command}]");    

                bool sendResult = true;           
                ScriptEngine_CommandExecutionStartStopEvent?.Invoke(true, command);
                foreach (Script_Action loopAction in command.Actions)
                {               
                    if (loopAction is IAction action)
                    {
                        // Each action gets the engine's current context before running: background
                        // flag, On or Off state, pressed flag, button type, input port, owning
                        // command and context ID.
                        loopAction.IsBackgroundScript = this.IsBackgroundScript;
                        // State 0 maps to OFF and any other state maps to ON.
                        loopAction.CurrentButtonState = state == 0 ? eState.Off : eState.On;
                        loopAction.KeyIsPressed = this.KeyIsPressed;
                        loopAction.ButtonType = this.ButtonType;
                        loopAction.MidiIn = this.MidiIn;
                        loopAction.command = command;
                        loopAction.ContextID = this.ContextId;
                                               
                        // The first event of the command is passed as the triggering event,
                        // whichever event actually caused the run.
                        var result = action.Execute(GetID(ContextId), midiConnection, command.Events[0], commandController.config, eventChain);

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
                                // Sets the press cursor directly; KeyPressed and DialPressed
                                // advance it before testing, so a value of 2 makes the next press
                                // start with press command 3, wrapping to 0 past the end.
                                CurrentPressCommandIndex = result.Value;
                                break;

                            case ActionReturn.eReturnType.SendResult:
                                // Results combine with AND: true then false gives false, and it
                                // stays false for the rest of the list.
                                sendResult &= result.SendResult;
                                break;

                            case ActionReturn.eReturnType.Speed:
                                ScriptEngine_SetSpeedEvent?.Invoke(result.Value);
                                break;

                            case ActionReturn.eReturnType.Value:
                                ScriptEngine_ShowValueEvent?.Invoke(result.Value, null,  result.ForWhilePressed);
                                break;

                            case ActionReturn.eReturnType.State:
                                // Stores the new state before telling the host, so later actions
                                // and event checks in this engine use it.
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
                                ScriptEngine_ShowVUEvent?.Invoke(result.Value, null);
                                break;

                            case ActionReturn.eReturnType.IconLeft:
                                ScriptEngine_ShowLeftIconEvent?.Invoke(result.Path);
                                break;

                            case ActionReturn.eReturnType.IconRight:
                                ScriptEngine_ShowRightIconEvent?.Invoke(result.Path);
                                break;

                            case ActionReturn.eReturnType.MinMax:
                                ScriptEngine_SetMinMaxStepPositionEvent?.Invoke(result.Value, result.HighValue, null, null, result.ForWhilePressed);
                                break;
                                
                            case ActionReturn.eReturnType.Step:
                                // A Step result sends a size only when SetSize is set, otherwise
                                // null, together with its text.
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
                                ScriptEngine_VariableChangedEvent?.Invoke(ScriptNumber, result.Text);
                                break;
                            case ActionReturn.eReturnType.OutputPort:
                                ScriptEngine_OutputPortChangedEvent?.Invoke(ScriptNumber, result.Path);
                                break;
                            case ActionReturn.eReturnType.InputPort:
                                ScriptEngine_InputPortChangedEvent?.Invoke(ScriptNumber, result.Path);
                                break;
                                
                            case ActionReturn.eReturnType.OscConnect:
                                // Results can open or close this engine's OSC link, using the
                                // endpoints carried in the result.
                                OscConnect(ContextId, result.OscTargetIp, result.OscTargetPort, result.OscReceivePort, result.OscLocalSendPort);                              
                                break;

                            case ActionReturn.eReturnType.OscDisconnect:
                                OscDisconnect(ContextId);
                                    break;
                        }
                    }
                }
                return sendResult;
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.FATAL, $"midiScript:RunActionList [{ContextId}:{command.ID} Exception: {ex}]");
                return false;
            }
            finally
            {
                // Errors while signalling the end or clearing variables are swallowed so they
                // cannot replace the result or an exception from the actions.
                try
                {
                    ScriptEngine_CommandExecutionStartStopEvent?.Invoke(false, command);
                    ClearBuiltinVariables(command);
                }
                catch {
                  
                }                
            }
        }

        /// <summary>
        /// Check if the provided direction is set to send a showlist action, if present as single action
        /// such commands should be executed on a direct call to DialRotate
        /// </summary>
        /// <param name="direction">Rotation direction</param>
        /// <returns>True if an rotateEvent is found that is fulfilled with an showlistAction.</returns>
        public bool IsRotateCommandWithShowlistActionPresent(int direction)
        {
            foreach(var command in commandController.GetCommands())
            {
                foreach (var ev in command.Events)
                {
                    if ((ev is rotateEvent rotateEvent))
                    {
                        if (rotateEvent.PressAllowed(KeyIsPressed) && rotateEvent.DirectionAllowed(direction))
                        {
                            if (command.Actions.Any(x => x is showlistAction))
                                return true;
                        }
                    }
                }
            }

            return false;
        }



        /// <summary>
        /// Enter on the queued lock; when it returns false the caller's method must be skipped and
        /// ReleaseScript must not be called.
        /// </summary>
        public bool LockScript(Command command)
        {
            if (!queuedLock.Enter())
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"midiScript:RunActionList [{command.ID} Script lock timeout, method ignored to break possible loop]");
                return false;
            }
            else
            {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:RunActionList [{command.ID} Script locked]");
                
                return true;
            }
        }

        /// <summary>
        /// Must follow only a successful LockScript; it releases the queued lock unconditionally.
        /// </summary>
        public void ReleaseScript(Command command)
        {
            queuedLock.Exit();

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"Command:RunActionList [{command.ID} Script lock released]");
        }


        /// <summary>
        /// Returns the context ID unchanged; RunActionList passes its result to every action as the
        /// execution ID.
        /// </summary>
        private string GetID(string contextId)
        {
            return contextId;
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Runs once. It detaches the variable and timer hooks, the file watcher, the command
        /// controller, the init timer, OSC and the MIDI connection.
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
                    OscDisconnect(ContextId);



                    DisconnectMidi();
                }

                disposedValue = true;
            }
        }       

        /// <summary>
        /// Unsubscribes before disposing the watcher and clears the field, so IsScriptFileFound
        /// then reports false.
        /// </summary>
        private void DisposeScriptFile()
        {
            if (ScriptFile != null)
            {

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"midiScript:DisposeScriptFile [{ContextId} Disposing file '{ScriptFile.Path}']");
                    
                ScriptFile.FileChangedEvent -= ScriptFile_FileChangedEvent;
                ScriptFile.Dispose();
                ScriptFile = null;
            }
        }

        private void DisposeInitThreadToken()
        {
        }

        /// <summary>
        /// Any error while disposing the timer is ignored so disposal continues.
        /// </summary>
        private void DisposeMidiConnectionTimer()
        {
            try
            {
                midiConnectionTimer?.Dispose();
            }
            catch
            {
                // Ignore
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// Delegates to the command controller for the variables the parsed commands reference in
        /// the given context.
        /// </summary>
        public List<string> GetAllReferencedVariables(string contextId)
        {
            return commandController.GetAllReferencedVariables(contextId);
        }

    }
}
