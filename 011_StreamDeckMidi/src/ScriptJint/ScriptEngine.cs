/*
 * Runs one JavaScript script with Jint for a Stream Deck key, dial or background slot. It turns
 * key, dial, touch, list, timer, global-variable, OSC and MIDI events into calls of global JS
 * handler functions such as OnKeyPress or OnNoteOnReceived, matched by name without regard to
 * case. Each engine.Invoke and each script execution is queued to one worker thread per instance,
 * so callers return at once while Jint stays single-threaded. The host objects (ui, vars, midi, …)
 * and the action functions built from the Actions namespace call back into this class, whose Ui*
 * methods and HandleActionReturn raise the ScriptEngine_* events the owner renders. Activation
 * attaches variable and timer subscriptions, opens MIDI and parses the script, and deactivation or
 * Dispose undoes these. OnInit is started once both MIDI ports are open; when MIDI handlers exist
 * and the ports are not yet open, a helper thread waits up to 5 seconds for them.
 */
using BarRaider.SdTools;
using Acornima;
using Acornima.Ast;
using Jint.Native.Function;
using Jint.Native.Object;
using Jint.Runtime;
using Jint.Runtime.Descriptors;
using Jint;
using Midi;
using SkiaSharp;
using StreamDeck_Midi.Script;
using StreamDeck_Midi.ScriptJint.Actions;
using StreamDeck_Midi.ScriptJint.HostApis;
using StreamDeck_Midi;
using StreamDeckLogger;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Text.Json;
using static StreamDeck_Midi.Script.Actions.Returns.ActionReturn;
using static StreamDeck_Midi.Script.IScriptEngineBase;

namespace StreamDeck_Midi.ScriptJint
{
    /// <summary>
    /// Both constructors build their own Jint engine and register the host objects on it, so
    /// scripts of different instances never share JS globals. Only the full constructor sets ports
    /// and the script source and activates the script; neither constructor runs OnInit.
    /// </summary>
    internal class ScriptEngine_JavaScript : SingletonBase<ScriptEngine_JavaScript>, IScriptEngineBase, IDisposable
    {
        #region Events

        /// <summary>
        /// These events are raised synchronously on the thread that calls the raising method. For
        /// action functions and host calls made by a script, that is the JS worker thread, so
        /// subscribers hold up the queue for as long as they run.
        /// </summary>
        public event ScriptEngine_MessageChanged? ScriptEngine_MessageChangedEvent;
        public event ScriptEngine_SetState? ScriptEngine_SetStateEvent;
        public event ScriptEngine_ShowImage? ScriptEngine_ShowImageEvent;
        public event ScriptEngine_ShowText? ScriptEngine_ShowTextEvent;
        public event ScriptEngine_ShowTitle? ScriptEngine_ShowTitleEvent;
        public event ScriptEngine_ShowIcon? ScriptEngine_ShowIconEvent;
        public event ScriptEngine_ShowLeftIcon? ScriptEngine_ShowLeftIconEvent;
        public event ScriptEngine_ShowRightIcon? ScriptEngine_ShowRightIconEvent;
        public event ScriptEngine_ShowLargeIcons? ScriptEngine_ShowLargeIconsEvent;
        public event ScriptEngine_ShowValue? ScriptEngine_ShowValueEvent;
        public event ScriptEngine_ShowVU? ScriptEngine_ShowVUEvent;
        public event ScriptEngine_ShowDesign? ScriptEngine_ShowDesignEvent;
        public event ScriptEngine_ShowValueDisplay? ScriptEngine_ShowValueDisplayEvent;
        public event ScriptEngine_ShowDisplay? ScriptEngine_ShowDisplayEvent;
        public event ScriptEngine_SetSpeed? ScriptEngine_SetSpeedEvent;
        public event ScriptEngine_SetIconSize? ScriptEngine_SetIconSizeEvent;
        public event ScriptEngine_SetIconPosition? ScriptEngine_SetIconPositionEvent;
        public event ScriptEngine_SetMinMaxStepPosition? ScriptEngine_SetMinMaxStepPositionEvent;
        public event ScriptEngine_SetVpotEndless? ScriptEngine_SetVpotEndlessEvent;
        public event ScriptEngine_SetVpotSize? ScriptEngine_SetVpotSizeEvent;
        public event ScriptEngine_SetVpotSpan? ScriptEngine_SetVpotSpanEvent;
        public event ScriptEngine_SetTitlePosition? ScriptEngine_SetTitlePositionEvent;
        public event ScriptEngine_SetVUScale? ScriptEngine_SetVUScaleEvent;
        public event ScriptEngine_SetAvoidFader? ScriptEngine_SetAvoidFaderEvent;
        public event ScriptEngine_SetListOptions? ScriptEngine_SetListOptionsEvent;
        public event ScriptEngine_ShowList? ScriptEngine_ShowListEvent;
        public event ScriptEngine_HideList? ScriptEngine_HideListEvent;
        public event ScriptEngine_FocusList? ScriptEngine_FocusListEvent;
        public event ScriptEngine_CommandExecutionStartStop? ScriptEngine_CommandExecutionStartStopEvent;
        public event ScriptEngine_SetLayout? ScriptEngine_SetLayoutEvent;
        public event ScriptEngine_VariableChanged? ScriptEngine_VariableChangedEvent;
        public event ScriptEngine_GlobalVariableChanged? ScriptEngine_GlobalVariableChangedEvent;
        public event ScriptEngine_OutputPortChanged? ScriptEngine_OutputPortChangedEvent;
        public event ScriptEngine_InputPortChanged? ScriptEngine_InputPortChangedEvent;
        #endregion

        #region Host API methods

        /// <summary>
        /// The Ui* methods are thin forwarders for the host API objects: each raises one event with
        /// its arguments unchanged and does nothing when nobody subscribes.
        /// </summary>
        internal void UiShowText(string? text, bool upper = false) => ScriptEngine_ShowTextEvent?.Invoke(text, upper);
        internal void UiShowTitle(string? title) => ScriptEngine_ShowTitleEvent?.Invoke(title);
        internal void UiShowImage(string? path) => ScriptEngine_ShowImageEvent?.Invoke(path);
        internal void UiShowIcon(StreamDeck_Midi.Script.Actions.Returns.ActionReturn icon) => ScriptEngine_ShowIconEvent?.Invoke(icon);
        internal void UiShowLeftIcon(string? path) => ScriptEngine_ShowLeftIconEvent?.Invoke(path);
        internal void UiShowRightIcon(string? path) => ScriptEngine_ShowRightIconEvent?.Invoke(path);
        internal void UiShowLargeIcons(bool value) => ScriptEngine_ShowLargeIconsEvent?.Invoke(value);
        internal void UiSetState(uint newState) => ScriptEngine_SetStateEvent?.Invoke(newState);
        /// <summary>
        /// The second event argument is always null on this path; only the value and the
        /// while-pressed flag come from the script.
        /// </summary>
        internal void UiShowValue(int value, bool forWhilePressed = false) => ScriptEngine_ShowValueEvent?.Invoke(value, null, forWhilePressed);
        internal void UiShowVu(int value, string? text = null) => ScriptEngine_ShowVUEvent?.Invoke(value, text);
        internal void UiShowDesign(string? path) => ScriptEngine_ShowDesignEvent?.Invoke(path);
        internal void UiSetSpeed(int value) => ScriptEngine_SetSpeedEvent?.Invoke(value);
        internal void UiSetIconSize(int size, bool upper = false) => ScriptEngine_SetIconSizeEvent?.Invoke(size, upper);
        internal void UiSetIconPosition(int x, int y, bool upper = false) => ScriptEngine_SetIconPositionEvent?.Invoke(x, y, upper);
        /// <summary>
        /// Min/max and step share one event, and the parts that are not being set are passed as
        /// null. For example, UiSetMinMax(0, 127) raises (0, 127, null, null, false).
        /// </summary>
        internal void UiSetMinMax(int min, int max, bool forWhilePressed = false) => ScriptEngine_SetMinMaxStepPositionEvent?.Invoke(min, max, null, null, forWhilePressed);
        /// <summary>
        /// The mirror case of UiSetMinMax: UiSetStep("lin", 5) raises (null, null, 5, "lin",
        /// false), so a subscriber tells the two requests apart by which pair is null.
        /// </summary>
        internal void UiSetStep(string? type, int? size = null, bool forWhilePressed = false) => ScriptEngine_SetMinMaxStepPositionEvent?.Invoke(null, null, size, type, forWhilePressed);
        internal void UiSetVpotEndless(bool isEndless) => ScriptEngine_SetVpotEndlessEvent?.Invoke(isEndless);
        internal void UiSetVpotSize(bool isFull) => ScriptEngine_SetVpotSizeEvent?.Invoke(isFull);
        internal void UiSetVpotSpan(string? value) => ScriptEngine_SetVpotSpanEvent?.Invoke(value);
        internal void UiSetTitlePosition(string? value) => ScriptEngine_SetTitlePositionEvent?.Invoke(value);
        internal void UiSetVUScale(string? value) => ScriptEngine_SetVUScaleEvent?.Invoke(value);
        internal void UiSetAvoidFader(string? value) => ScriptEngine_SetAvoidFaderEvent?.Invoke(value);
        internal void UiSetValueDisplay(string? selectedValue, bool forWhilePressed = false) => ScriptEngine_ShowValueDisplayEvent?.Invoke(selectedValue, forWhilePressed);
        internal void UiShowDisplay(string selectedValue, bool forWhilePressed = false) => ScriptEngine_ShowDisplayEvent?.Invoke(selectedValue, forWhilePressed);
        internal void UiSetListOptions() => ScriptEngine_SetListOptionsEvent?.Invoke();
        internal void UiShowList() => ScriptEngine_ShowListEvent?.Invoke();
        internal void UiHideList() => ScriptEngine_HideListEvent?.Invoke();
        internal void UiFocusList() => ScriptEngine_FocusListEvent?.Invoke();
        internal void UiSetLayout(string path, bool isReset)
        {
            // Only a path that exists on disk is remembered for TryGetEditorLayoutPath, so a bad
            // path leaves the last good one in place. The event below is still raised for any
            // path.
            if (File.Exists(path)) editorLayoutPath = path;
            ScriptEngine_SetLayoutEvent?.Invoke(path, isReset);
        }
        /// <summary>
        /// ScriptNumber goes with the name so that an owner serving several scripts knows which one
        /// changed the variable.
        /// </summary>
        internal void UiNotifyVariableChanged(string name) => ScriptEngine_VariableChangedEvent?.Invoke(ScriptNumber, name);
        internal void UiNotifyGlobalVariableChanged(string name) => ScriptEngine_GlobalVariableChangedEvent?.Invoke(ScriptNumber, name);
        /// <summary>
        /// Ends the running handler's command bracket and opens it again, so the owner shows what
        /// the handler changed so far as it does at the handler's end.
        /// </summary>
        internal void UiRequestShowAfterCommand()
        {
            // The close must come before the reopen. The closing call at the end of
            // InvokeOnBusAsync then still pairs with the reopened bracket, so starts and stops
            // stay balanced.
            ScriptEngine_CommandExecutionStartStopEvent?.Invoke(false, null);
            ScriptEngine_CommandExecutionStartStopEvent?.Invoke(true, null);
        }
        /// <summary>
        /// The port is used at once and reported like the outputport/inputport actions, so the
        /// owner stores it.
        /// </summary>
        internal void SetMidiOutPort(string port)
        {
            // ConnectMidi keeps the current connection when both ports already match, so setting
            // the same port again does not reopen the device.
            MidiOut = port;
            ConnectMidi();
            ScriptEngine_OutputPortChangedEvent?.Invoke(ScriptNumber, port);
        }
        internal void SetMidiInPort(string port)
        {
            // Same sequence as SetMidiOutPort: store, reconnect if the pair differs, then report
            // so the owner can persist the choice.
            MidiIn = port;
            ConnectMidi();
            ScriptEngine_InputPortChangedEvent?.Invoke(ScriptNumber, port);
        }
        internal object? GetTimeInfoObject()
        {
            // The time data is looked up by the input port, because timecode and BPM are tracked
            // for incoming MIDI.
            var t = TimeCodeController.Instance.GetTimeData(MidiIn);
            // The anonymous object gives the script lowercase property names such as hour or bpm.
            // Null is returned when no time data exists yet for MidiIn.
            return t == null ? null : new { hour = t.Hour, minute = t.Minute, second = t.Second, frame = t.Frame, smpte = t.SMPTE, bpm = t.BPM };
        }
        /// <summary>
        /// Falls back to an empty string when there is no time data for the input port.
        /// </summary>
        internal string GetTimeText() => TimeCodeController.Instance.GetTimeData(MidiIn)?.ToStringAll() ?? string.Empty;
        /// <summary>
        /// Falls back to 0 when there is no time data for the input port.
        /// </summary>
        internal int GetBpm() => TimeCodeController.Instance.GetTimeData(MidiIn)?.BPM ?? 0;
        /// <summary>
        /// The layout last set through layout.load, which layout.load("") and layout.refresh index
        /// again.
        /// </summary>
        internal bool TryGetEditorLayoutPath(out string path)
        {
            path = editorLayoutPath;
            return !string.IsNullOrWhiteSpace(path);
        }
        /// <summary>
        /// Written only by UiSetLayout when the file exists, and null until then, in which case
        /// TryGetEditorLayoutPath returns false.
        /// </summary>
        private string editorLayoutPath;

        public string InvokeGetTag()
        {
            // Any exception from the owner's callback is swallowed, so scripts always receive a
            // string.
            try
            {
                // An unset callback and a callback that returns null both give an empty string.
                return GetTagCallback?.Invoke() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Stores the value under this script's ContextId as owner, which keeps it apart from the
        /// variables owned by other scripts and from "global" ones.
        /// </summary>
        internal void SetVar(string name, object? value) => VariableController.SetVariable(ContextId!, name, value, null);

        #endregion

        #region JS invoke wrapper

        /// <summary>
        /// Used for every non-MIDI event, so CurrentBusEventChain is null while those handlers run.
        /// </summary>
        private Task<Jint.Native.JsValue> InvokeCaseInsensitiveAsync(string functionName, params object?[] args) => InvokeOnBusAsync(null, functionName, args);

        /// <summary>
        /// As above, with the event chain of the MIDI event being handled as CurrentBusEventChain
        /// while the handler runs.
        /// </summary>
        private Task<Jint.Native.JsValue> InvokeOnBusAsync(List<string>? eventChain, string functionName, params object?[] args) => EnqueueJs(() =>
        {
            // The lambda runs on the JS worker thread, and the field is thread-static, so only
            // that thread sees this chain while the handler runs.
            CurrentBusEventChain = eventChain;
            // Opens the command bracket before the handler runs, so the owner can collect the UI
            // changes the handler makes and show them when the bracket closes.
            ScriptEngine_CommandExecutionStartStopEvent?.Invoke(true, null);
            try
            {
                // The name is resolved on every call, so a reparsed script that renamed a
                // handler's casing is still found. A missing handler returns undefined, but the
                // finally block below still reports and closes the bracket.
                var actual = ResolveGlobalFunctionNameCaseInsensitive(functionName);
                if (actual == null)
                    return Jint.Native.JsValue.Undefined;
                // Runs under the engine's 10-second timeout. A timeout or script error propagates
                // to EnqueueJs, which records it as a script message and faults the task.
                return engine.Invoke(actual, args);
            }
            finally
            {
                // Cleared even on failure, so the next queued job does not inherit this event's
                // chain.
                CurrentBusEventChain = null;
                // After every handler, including missing ones, the owner is told that script state
                // "js" may have changed.
                ScriptEngine_VariableChangedEvent?.Invoke(ScriptNumber, "js");
                // Closes the bracket opened above, also when the handler threw.
                ScriptEngine_CommandExecutionStartStopEvent?.Invoke(false, null);
            }
        });

        /// <summary>
        /// Created by the constructors and disposed in Dispose. Invoke and Execute go through the
        /// JS queue.
        /// </summary>
        internal Jint.Engine engine { get; set; }

        #endregion

        #region Variables
        private bool disposedValue;
        /// <summary>
        /// True when nothing has been parsed yet or ActiveScript differs from what was last
        /// executed. Example: ParsedText "a" with ActiveScript "a" gives false, and with "b" gives
        /// true. A blank ParsedText always counts as changed.
        /// </summary>
        private bool scriptChanged => string.IsNullOrWhiteSpace(ParsedText) ? true : ParsedText != ActiveScript ? true : false;
        /// <summary>
        /// Replaced by ConnectMidi when the ports change and set to null by DisconnectMidi, so
        /// action functions pick up the connection current at the time of the call.
        /// </summary>
        private Midi.Connection? midiConnection;
        public string? ContextId { get; set; }
        public string? MidiIn { get; set; }
        public string? MidiOut { get; set; }

        /// <summary>
        /// The text that is actually executed: either the watched file's content or ScriptText with
        /// an optional leading "JS" line removed and line endings normalized.
        /// </summary>
        public string? ActiveScript;
        public string? ScriptPath { get; set; }
        /// <summary>
        /// Starts as true. The full constructor and SetScriptSource overwrite it, and it decides
        /// whether SetActiveScript watches a file or uses ScriptText.
        /// </summary>
        private bool LoadScriptFromFile = true;
        /// <summary>
        /// Background scripts run OnInit when switched on or when their source is set again, which
        /// key scripts leave to their owner.
        /// </summary>
        private bool IsBackgroundScript;
        public bool IsActive { get; set; }
        public int ScriptNumber { get; set; }
        public string ScriptMessage { get; set; }
        public bool ShowMessage { get; set; }
        public string ButtonType;
        /// <summary>
        /// Row and Column stay at -1 unless the full constructor supplies them.
        /// </summary>
        internal int CurrentRow => Row;
        internal int CurrentColumn => Column;
        internal string CurrentDeviceId;
        internal StreamDeckDeviceInfo? CurrentDeviceInfo;
        /// <summary>
        /// Event chain of the MIDI event whose handler runs on this JS thread, so variables set by
        /// the handler carry it on.
        /// </summary>
        [ThreadStatic]
        internal static List<string>? CurrentBusEventChain;
        /// <summary>
        /// Supplied by the owner; InvokeGetTag calls it and turns a missing callback or a failure
        /// into an empty string.
        /// </summary>
        public Func<string> GetTagCallback { get; set; }
        public Script_Config Config { get; } = new Script_Config();
        /// <summary>
        /// Inline source, used only when LoadScriptFromFile is false.
        /// </summary>
        private string ScriptText;
        /// <summary>
        /// The text of the last Execute, set even when that execution failed, so a broken script is
        /// not run again until its text changes.
        /// </summary>
        private string? ParsedText;
        private int Row = -1;
        private int Column = -1;
        /// <summary>
        /// Error texts shown to the user. AddScriptError skips duplicates, ParseScriptIfNeeded
        /// clears the list before each parse, and PrepareScriptMessage renders it.
        /// </summary>
        private List<string> scriptMessages = new List<string>();
        private bool KeyIsPressed = false;
        private bool DialIsRotated = false;
        /// <summary>
        /// Set by SetButtonState and by actions that return a State result.
        /// </summary>
        private uint state;
        private Thread InitThread = null;
        /// <summary>
        /// Guards WaitingForOpenedPorts between the waiting helper thread and the port state
        /// callback, so OnInit is started by only one of them.
        /// </summary>
        private object InitLock = new object();
        /// <summary>
        /// Cancelled by the port state callback to wake the helper thread early once both ports are
        /// open.
        /// </summary>
        private CancellationTokenSource InitThreadToken;
        /// <summary>
        /// True while a deferred OnInit is pending. Whichever side, the timeout thread or the port
        /// callback, clears it first under InitLock runs OnInit.
        /// </summary>
        private bool WaitingForOpenedPorts;
        /// <summary>
        /// A one-shot timer that starts OnInit 50 ms after both ports report open, and disposes
        /// itself after firing.
        /// </summary>
        private Timer midiConnectionTimer;

        // JS execution queue (message-level free-run)
        // Jint Engine is not thread-safe, so all JS execution is serialized through a single worker thread.
        // Using a queue ensures we never block callers (free-run per message) while keeping Jint single-threaded.
        private BlockingCollection<Action>? jsQueue;
        /// <summary>
        /// A background thread, so it does not keep the process alive. Its name carries the
        /// ContextId.
        /// </summary>
        private Thread? jsThread;
        /// <summary>
        /// Set once the worker thread has started; volatile so that callers on other threads read
        /// the current value.
        /// </summary>
        private volatile bool jsRunnerStarted;

        // Centralized event subscription state (background scripts)
        private bool timerAttached;
        /// <summary>
        /// Together with timerAttached, this flag makes attach and detach idempotent, so repeated
        /// activation or deactivation never adds a second subscription or removes one twice.
        /// </summary>
        private bool variablesAttached;
        #endregion

        /// <summary>
        /// False when there is no connection as well as when it is not connected.
        /// </summary>
        public bool IsMidiConnected => midiConnection != null && midiConnection.IsConnected;
        /// <summary>
        /// Watches the script file in file mode and is null in inline mode; its change event
        /// reloads and reparses the script.
        /// </summary>
        internal TSFile ScriptFile;

        private Jint.Engine CreateEngine() => new Engine(options =>
        {
            // Script execution is limited to 10 seconds. One slow message may not block event dispatch.
            // We achieve that by executing engine.Invoke on a dedicated JS thread via jsQueue.
            options.TimeoutInterval(TimeSpan.FromSeconds(10));
        });

        /// <summary>
        /// This constructor takes an existing connection without subscribing to its events and
        /// without setting ports, script or activation. It only prepares an engine with the host
        /// objects.
        /// </summary>
        public ScriptEngine_JavaScript(string _contextId, Midi.Connection _connection)
        {
            ContextId = _contextId;
            midiConnection = _connection;
            engine = CreateEngine();
            RegisterHostApis();
        }

        public ScriptEngine_JavaScript(int scriptNumber, string contextId, string midiIn, string midiOut, bool loadScriptFromFile, string scriptPath, string scriptText, int row, int column, bool isActive = true, bool isBackgroundScript = false, string buttonType = "", string currentDeviceId = "", StreamDeckDeviceInfo? currentDeviceInfo = null)
        {
            // Logged before any state is set, so the log shows the arguments exactly as passed.
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"ScriptEngine_JS:Instance [{contextId} midiIn=({midiIn}), midiOut=({midiOut}), loadScriptFromFile=({loadScriptFromFile}), scriptPath=({scriptPath}), isActive=({isActive})]");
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
            CurrentDeviceId = currentDeviceId;
            CurrentDeviceInfo = currentDeviceInfo;

            // The engine and host objects exist before ActivateScript, because executing the
            // script's top-level code during the parse may already use ui, midi or the action
            // functions.
            engine = CreateEngine();
            RegisterHostApis();

            if (IsActive)
                ActivateScript();
        }

        private void RegisterHostApis()
        {
            // Each name below becomes a JS global bound to a host object that holds this instance
            // (or the engine) and calls back into it.
            engine.SetValue("ui", new UiApi(this));
            engine.SetValue("vars", new VarsApi(this));
            engine.SetValue("timer", new TimerApi(this));
            engine.SetValue("midi", new MidiApi(this));
            engine.SetValue("list", new ListApi(this));
            engine.SetValue("io", new IoApi(this));
            engine.SetValue("func", new FuncApi());
            engine.SetValue("layout", new LayoutApi(engine, this));
            engine.SetValue("console", new ConsoleApi(this));
            engine.SetValue("global", new GlobalApi(this));
            engine.SetValue("$vars", new VarsApiObject(engine, this));
            engine.SetValue("osc", new OscApi(this));
            engine.SetValue("path", new PathApi());
            engine.SetValue("sysex", new SysexApi(this));
            engine.SetValue("time", new TimeApi(this));
            engine.SetValue("Device", new Device(engine, this));
            // The action functions are registered after the host objects, so an action class named
            // like a host object would replace that host global.
            RegisterActions();
        }

        private void EnsureJsRunnerStarted()
        {
            // The queue is created lazily on first use and is not recreated here once the flag is
            // set.
            if (jsRunnerStarted)
                return;

            jsQueue = new BlockingCollection<Action>();
            jsThread = new Thread(JsRunnerLoop)
            {
                IsBackground = true,
                Name = "Jint-" + ContextId
            };

            jsThread.Start();
            // The flag is set only after Start, so a caller that sees true also finds jsQueue
            // assigned.
            jsRunnerStarted = true;
        }

        private void JsRunnerLoop()
        {
            // Blocks until a job arrives and ends once CompleteAdding has been called and the
            // queue is drained, which is how DisposeQueue stops the thread.
            foreach (var action in jsQueue!.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // The wrappers built by EnqueueJs already catch everything, so this only keeps
                    // the thread alive if a job throws outside them.
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"ScriptEngine_JS:JsRunnerLoop [{ContextId}] Exception: {ex}");
                }
            }
        }

        private Task<T> EnqueueJs<T>(Func<T> func)
        {
            EnsureJsRunnerStarted();
            // RunContinuationsAsynchronously keeps an awaiting caller's continuation off the JS
            // thread, so it cannot run inside, and delay, the queue.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

            jsQueue!.Add(() =>
            {
                try
                {
                    tcs.SetResult(func());
                }
                catch (Exception ex)
                {
                    // The error is recorded as a script message first. Fire-and-forget callers,
                    // which discard the task, see it only there.
                    AddScriptError(ex);
                    tcs.SetException(ex);
                }
            });

            return tcs.Task;
        }

        private Task EnqueueJs(Action action)
        {
            EnsureJsRunnerStarted();
            // Same scheme as the generic overload, with a null result standing for completion.
            var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);

            jsQueue!.Add(() =>
            {
                try
                {
                    action();
                    tcs.SetResult(null);
                }
                catch (Exception ex)
                {
                    AddScriptError(ex);
                    tcs.SetException(ex);
                }
            });

            return tcs.Task;
        }

        private void AddScriptError(Exception ex)
        {
            try
            {
                // A Jint JavaScriptException contributes its message plus the JS stack trace; any
                // other exception contributes only its message.
                var msg = ex is JavaScriptException je ? je.Message + System.Environment.NewLine + je.JavaScriptStackTrace : ex.Message;
                // Exact duplicates are skipped, so a handler that fails the same way on every
                // event adds one entry, not one per call.
                if (!scriptMessages.Any(x => x == msg))
                    scriptMessages.Add(msg);
                // Re-renders the message list and raises MessageChanged, so the error is shown at
                // once.
                PrepareScriptMessage(true);
            }
            catch
            {
            }
        }

        private void AttachTimerEvents()
        {
            if (timerAttached)
                return;
            // The flag is set before attaching, so a second call returns early even while the
            // first is inside AttachScript.
            timerAttached = true;

            ScriptTimerController.AttachScript(OnTimerElapsedFromController);
        }

        private void DetachTimerEvents()
        {
            if (!timerAttached)
                return;
            timerAttached = false;

            // Detaching passes ContextId along with the callback, while attaching passed only the
            // callback.
            ScriptTimerController.DetachScript(ContextId!, OnTimerElapsedFromController);
        }

        private void OnTimerElapsedFromController(string owner, string name, int time)
        {
            // Allow global broadcast (owner empty) and per-script ticks (owner = ContextId).
            if (owner != ContextId && owner != string.Empty)
                return;
            if (!IsActive)
                return;

            // The handler receives the timer's name and time. The call is queued and not awaited.
            _ = InvokeCaseInsensitiveAsync("OnTimerElapsed", name, time);
        }

        private void AttachVariableEvents()
        {
            if (variablesAttached)
                return;
            variablesAttached = true;

            // Registers both callbacks together; DetachVariableEvents removes the same pair.
            VariableController.AttachScript(OnVariableChangedFromController, OnVariablesDeletedFromController);
        }

        private void DetachVariableEvents()
        {
            if (!variablesAttached)
                return;
            variablesAttached = false;

            VariableController.DetachScript(OnVariableChangedFromController, OnVariablesDeletedFromController);
        }

        private void OnVariableChangedFromController(string owner, string name, object? previousValue, object? value, List<string> eventChain, string name_Original)
        {
            // Only global changes should trigger the script callback.
            if (!string.Equals(owner, "global", StringComparison.OrdinalIgnoreCase))
                return;
            if (!IsActive)
                return;

            // ShortName turns the stored name into the form scripts use. A null name becomes an
            // empty string first.
            var shortName = VariableController.ShortName(name ?? string.Empty);
            // The handler is only queued, so the event below is raised before the script has
            // actually seen the change.
            _ = InvokeCaseInsensitiveAsync("OnGlobalVariableChanged", shortName, value);
            ScriptEngine_GlobalVariableChangedEvent?.Invoke(ScriptNumber, shortName);
        }

        private void OnVariablesDeletedFromController()
        {
            // No script-callback for deletions currently.
        }

        /// <summary>
        /// Called directly instead of through the controller; this path invokes a handler named
        /// OnGlobalVarChanged, not OnGlobalVariableChanged.
        /// </summary>
        internal void RaiseGlobalVariableChanged(string name, object? value)
        {
            if (!IsActive)
                return;
            var shortName = VariableController.ShortName(name ?? string.Empty);
            _ = InvokeCaseInsensitiveAsync("OnGlobalVarChanged", shortName, value);
            ScriptEngine_GlobalVariableChangedEvent?.Invoke(ScriptNumber, shortName);
        }

        public List<DisplayMidiItem> GetVariablesWithValues(string contextId, IEnumerable<string>? variableNames)
        {
            if (variableNames == null)
                return new List<DisplayMidiItem>();

            // Blank names are dropped, the rest are trimmed, and case-insensitive duplicates are
            // removed, keeping the first. Example: [" a", "A", "", "b"] becomes ["a", "b"].
            var names = variableNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var res = new List<DisplayMidiItem>();

            EnsureJsRunnerStarted();

            List<DisplayMidiItem> jsItems;
            // When already on the JS thread, the read runs inline. Queuing it and waiting would
            // make the thread wait for its own job forever.
            if (Thread.CurrentThread == jsThread)
                jsItems = ReadJsVariablesOnJsThread(names);
            else
            {
                // Blocks the caller until the JS thread reaches this job, which can take as long
                // as a running handler, up to its timeout.
                jsItems = EnqueueJs(() => ReadJsVariablesOnJsThread(names)).GetAwaiter().GetResult();
            }
            res.AddRange(jsItems);

            List<DisplayMidiItem> globalItems;
            try
            {
                // Locks the list object itself, as TryGetGlobalVariable does, while it is filtered
                // and copied.
                lock (VariableController.Variables)
                {
                    globalItems = VariableController.Variables
                        .Where(v => v != null && string.Equals(v.Owner, "global", StringComparison.OrdinalIgnoreCase))
                        .Where(v => !string.IsNullOrWhiteSpace(v.Name))
                        .Select(v =>
                        {
                            var ct = GetVariableType(v.Value);
                            var valueText = Tools.GetString(v.Value);
                            // Global entries carry "G" plus the type code, while JS entries get
                            // "L" plus it as their OptGroup, so the two kinds stay apart when
                            // sorted.
                            return new DisplayMidiItem(v.Name!.Trim(), valueText, "G" + ct);
                        })
                        .ToList();
                }
            }
            catch
            {
                // A failure here drops only the global part; the JS values already collected are
                // still returned.
                globalItems = new List<DisplayMidiItem>();
            }
            res.AddRange(globalItems);

            // Sorted by group, then by name, both case-insensitively, so all values of one kind
            // and source are listed together.
            return res.OrderBy(x => x.OptGroup, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.InternalName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// runs on the JS thread
        private static object? ConvertArg(object? value, Type targetType)
        {
            if (value == null) return null;
            if (targetType.IsInstanceOfType(value)) return value;

            // Basic conversions
            var under = Nullable.GetUnderlyingType(targetType) ?? targetType;
            // Values of another type are converted with the invariant culture. JS numbers arrive
            // as double, so 3.0 becomes int 3 and 2.5 becomes 2, since Convert rounds halves to
            // even. A value that cannot be converted throws into the calling script.
            return Convert.ChangeType(value, under, CultureInfo.InvariantCulture);
        }

        private void RegisterActions()
        {
            // Every concrete class in the Actions namespace becomes a global JS function named
            // after the class.
            var actionTypes = Assembly.GetExecutingAssembly().GetTypes().Where(t => t.IsClass && !t.IsAbstract && t.Namespace == "StreamDeck_Midi.ScriptJint.Actions");

            foreach (var actionType in actionTypes)
            {
                // Only the constructor with the most parameters is used; any other constructors
                // are ignored.
                var ctor = actionType.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
                if (ctor == null) continue;
                var ps = ctor.GetParameters();

                // Classes whose constructor takes no arguments or more than five are not exposed,
                // since only delegates with one to five arguments are built below.
                if (ps.Length == 0 || ps.Length > 5)
                {
                    continue;
                }

                // Register overloads from 1 up to ps.Length arguments (only if skipped params are optional)
                for (int argCount = 1; argCount <= ps.Length; argCount++)
                {
                    // An argument count is used only when every parameter after it is optional.
                    // Example: for (int ch, int note, int vel = 100), count 1 is skipped, and
                    // counts 2 and 3 are registered.
                    if (ps.Skip(argCount).Any(p => !IsOptionalParam(p)))
                        continue;

                    switch (argCount)
                    {
                        case 1: engine.SetValue(actionType.Name, (Func<object?, object?>)(a0 => InvokeAction(MakeCtorArgs(a0)))); break;
                        case 2: engine.SetValue(actionType.Name, (Func<object?, object?, object?>)((a0, a1) => InvokeAction(MakeCtorArgs(a0, a1)))); break;
                        case 3: engine.SetValue(actionType.Name, (Func<object?, object?, object?, object?>)((a0, a1, a2) => InvokeAction(MakeCtorArgs(a0, a1, a2)))); break;
                        case 4: engine.SetValue(actionType.Name, (Func<object?, object?, object?, object?, object?>)((a0, a1, a2, a3) => InvokeAction(MakeCtorArgs(a0, a1, a2, a3)))); break;
                        case 5: engine.SetValue(actionType.Name, (Func<object?, object?, object?, object?, object?, object?>)((a0, a1, a2, a3, a4) => InvokeAction(MakeCtorArgs(a0, a1, a2, a3, a4)))); break;
                    }

                    // Builds the full argument array for the constructor. Example: provided (1.0,
                    // 60.0) for the constructor above gives [1, 60, Type.Missing].
                    object?[] MakeCtorArgs(params object?[] provided)
                    {
                        var ctorArgs = new object?[ps.Length];
                        for (int i = 0; i < ps.Length; i++)
                        {
                            if (i < provided.Length) ctorArgs[i] = ConvertArg(provided[i], ps[i].ParameterType);
                            else ctorArgs[i] = Type.Missing; // triggers optional param
                        }
                        return ctorArgs;
                    }

                    object? InvokeAction(object?[] args)
                    {
                        // A new instance is built for each call. A class that is not a JintAction
                        // is handed back to JS as the created object.
                        var action = Activator.CreateInstance(actionType, args);
                        if (action is not JintAction ja)
                            return action;

                        // Receives the connection current at the time of the call, so actions
                        // follow port changes made after registration.
                        ja.Initialize(this.ContextId!, this.midiConnection);
                        var result = ja.Execute();
                        // The result passes through HandleActionReturn, which raises the UI event
                        // and returns the same object, so JS still receives it.
                        var handled = HandleActionReturn(result);
                        // Reported under the action's class name, so the owner sees which action
                        // may have changed state.
                        ScriptEngine_VariableChangedEvent?.Invoke(ScriptNumber, actionType.Name);

                        return handled;
                    }
                }
            }
        }

        /// <summary>
        /// Maps an ActionReturn onto the matching ScriptEngine_* event. Every path returns the
        /// original object unchanged, and SendResult as well as any type not listed raise nothing.
        /// </summary>
        private object? HandleActionReturn(object? executionResult)
        {
            // If the action returned an ActionReturn object, raise the matching event
            if (executionResult is not StreamDeck_Midi.Script.Actions.Returns.ActionReturn ar)
            {
                // It must be a primitive or already some required type
                return executionResult;
            }
            // Handle it according to the return type
            switch (ar.ReturnType)
            {
                case eReturnType.Icon:
                    ScriptEngine_ShowIconEvent?.Invoke(ar);
                    break;
                case eReturnType.IconSize:
                    ScriptEngine_SetIconSizeEvent?.Invoke(ar.Size, ar.IsUpper);
                    break;
                case eReturnType.IconPosition:
                    ScriptEngine_SetIconPositionEvent?.Invoke(ar.X, ar.Y, ar.IsUpper);
                    break;
                case eReturnType.Design:
                    ScriptEngine_ShowDesignEvent?.Invoke(ar.Path);
                    break;
                case eReturnType.Image:
                    ScriptEngine_ShowImageEvent?.Invoke(ar.Path);
                    break;
                case eReturnType.Speed:
                    ScriptEngine_SetSpeedEvent?.Invoke(ar.Value);
                    break;
                case eReturnType.Value:
                    ScriptEngine_ShowValueEvent?.Invoke(ar.Value, null, ar.ForWhilePressed);
                    break;
                case eReturnType.State:
                    // Remembered here as well, so the engine's own state matches what the owner is
                    // told.
                    state = (uint)ar.Value;
                    ScriptEngine_SetStateEvent?.Invoke(state);
                    break;
                case eReturnType.Text:
                    ScriptEngine_ShowTextEvent?.Invoke(ar.Text, ar.IsUpper);
                    break;
                case eReturnType.Title:
                    ScriptEngine_ShowTitleEvent?.Invoke(ar.Text);
                    break;
                case eReturnType.VU:
                    ScriptEngine_ShowVUEvent?.Invoke(ar.Value, null);
                    break;
                case eReturnType.IconLeft:
                    ScriptEngine_ShowLeftIconEvent?.Invoke(ar.Path);
                    break;
                case eReturnType.IconRight:
                    ScriptEngine_ShowRightIconEvent?.Invoke(ar.Path);
                    break;
                case eReturnType.MinMax:
                    ScriptEngine_SetMinMaxStepPositionEvent?.Invoke(ar.Value, ar.HighValue, null, null, ar.ForWhilePressed);
                    break;
                case eReturnType.Step:
                    // The size is sent only when SetSize is true. Otherwise null is passed and
                    // only the step type in Text goes through.
                    ScriptEngine_SetMinMaxStepPositionEvent?.Invoke(null, null, ar.SetSize ? ar.Value : null, ar.Text, ar.ForWhilePressed);
                    break;
                case eReturnType.LargeIcons:
                    ScriptEngine_ShowLargeIconsEvent?.Invoke(ar.BoolValue);
                    break;
                case eReturnType.ValueDisplay:
                    ScriptEngine_ShowValueDisplayEvent?.Invoke(ar.Path, ar.ForWhilePressed);
                    break;
                case eReturnType.Display:
                    ScriptEngine_ShowDisplayEvent?.Invoke(ar.Path, ar.ForWhilePressed);
                    break;
                case eReturnType.VpotEndless:
                    ScriptEngine_SetVpotEndlessEvent?.Invoke(ar.BoolValue);
                    break;
                case eReturnType.VpotSize:
                    ScriptEngine_SetVpotSizeEvent?.Invoke(ar.BoolValue);
                    break;
                case eReturnType.VpotSpan:
                    ScriptEngine_SetVpotSpanEvent?.Invoke(ar.Path);
                    break;
                case eReturnType.TitlePos:
                    ScriptEngine_SetTitlePositionEvent?.Invoke(ar.Path);
                    break;
                case eReturnType.VUScale:
                    ScriptEngine_SetVUScaleEvent?.Invoke(ar.Path);
                    break;
                case eReturnType.AvoidFader:
                    ScriptEngine_SetAvoidFaderEvent?.Invoke(ar.Path);
                    break;
                case eReturnType.ListOptions:
                    ScriptEngine_SetListOptionsEvent?.Invoke();
                    break;
                case eReturnType.ShowList:
                    ScriptEngine_ShowListEvent?.Invoke();
                    break;
                case eReturnType.HideList:
                    ScriptEngine_HideListEvent?.Invoke();
                    break;
                case eReturnType.FocusList:
                    ScriptEngine_FocusListEvent?.Invoke();
                    break;
                case eReturnType.Layout:
                    ScriptEngine_SetLayoutEvent?.Invoke(ar.Path, ar.BoolValue);
                    break;
                case eReturnType.VariableChanged:
                    ScriptEngine_VariableChangedEvent?.Invoke(ScriptNumber, ar.Text);
                    break;
                case eReturnType.SendResult:
                    break;
            }

            return executionResult;
        }

        /// <summary>
        /// Matches the name exactly, while HandleInitCommands uses the case-insensitive lookup.
        /// </summary>
        public bool InitEventPresent() => DoesEventExist("OnInit");
        private bool DoesEventExist(string name)
        {
            // Jint throws from AsFunctionInstance for any value that is not a function, and that
            // throw is the existence test here.
            var value = engine.GetValue(name);
            try
            {
                var fn = value.AsFunctionInstance();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries the exact name first, then scans the global object's own properties. Example:
        /// "oninit" finds a function declared as OnInit.
        /// </summary>
        private bool DoesEventExistCaseInsensitive(string functionName)
        {
            // Try exact case first
            try
            {
                var fn = engine.GetValue(functionName).AsFunctionInstance();
                return true;
            }
            catch
            {
                // Fall back
            }

            // Try all property names on global object and match case-insensitively
            var g = engine.Global;
            var props = g.GetOwnProperties();
            foreach (var prop in props)
            {
                var key = prop.Key.ToString();
                // Keys that merely differ in case are tried in turn, and a match that is not a
                // function lets the scan go on.
                if (!key.Equals(functionName, StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    var fn = engine.GetValue(key).AsFunctionInstance();
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the name as actually declared, so engine.Invoke gets a key it can find.
        /// </summary>
        private string? ResolveGlobalFunctionNameCaseInsensitive(string? functionName)
        {
            if (string.IsNullOrWhiteSpace(functionName))
                return null;

            // Try exact case first
            try
            {
                var fn = engine.GetValue(functionName).AsFunctionInstance();
                return functionName;
            }
            catch
            {
                // Fall back
            }

            var g = engine.Global;
            var props = g.GetOwnProperties();
            foreach (var prop in props)
            {
                var key = prop.Key.ToString();
                if (!key.Equals(functionName, StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    var fn = engine.GetValue(key).AsFunctionInstance();
                    return key;
                }
                catch
                {
                    // Unlike DoesEventExistCaseInsensitive, the first case-insensitive match that
                    // is not a function ends the search with null.
                    return null;
                }
            }

            return null;
        }

        public void SetActiveState(bool isActive)
        {
            bool hasChanged = !(this.IsActive == isActive);
            // The new value is stored before the change check, so an unchanged call still leaves
            // IsActive as passed.
            IsActive = isActive;

            if (!hasChanged) return;

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"ScriptEngine_JS:SetActiveState [{ContextId} isActive=({isActive})]");
            if (IsActive)
            {
                // Activation may reparse the script, and only after that is OnInit looked up.
                ActivateScript();
                // Only background scripts run OnInit when switched on; a new engine's owner runs it.
                if (IsBackgroundScript)
                    HandleInitCommands();
            }
            else
                DeactivateScript();
        }

        /// <summary>
        /// Subscriptions and MIDI are set up before the script is parsed, so handlers defined by
        /// the parse receive events right away.
        /// </summary>
        private void ActivateScript()
        {
            AttachVariableEvents();
            AttachTimerEvents();
            ConnectMidi();
            SetActiveScript();
            // When SetActiveScript has just loaded and parsed the file, ActiveScript equals
            // ParsedText and this call returns at once.
            ParseScriptIfNeeded(true);
        }

        private void DeactivateScript()
        {
            // ParsedText and the engine's globals are kept. Reactivating with unchanged text
            // therefore does not run the script's top-level code again.
            DetachVariableEvents();
            DetachTimerEvents();
            DisconnectMidi();
            DisposeScriptFile();
            IsActive = false;
        }

        public void ListItemSelected(string internalName, string name)
        {
            if (!IsActive) return;
            // Reparses first when the text changed, so the handler comes from the latest script.
            ParseScriptIfNeeded(false);
            // The list item's internal name and its shown name are passed to the handler.
            _ = InvokeCaseInsensitiveAsync("OnSelectedfromlist", internalName, name);
        }

        public void SetButtonType(string buttonType)
        {
            ButtonType = buttonType;
        }

        public void SetValue(int _value, StreamDeck_Midi.Script.eEvent_Type buttonType)
        {
            if (!IsActive) return;
            // Only Fader and VPot are routed, to OnFaderMove and OnVpotMove; other event types are
            // ignored.
            if (buttonType == StreamDeck_Midi.Script.eEvent_Type.Fader) _ = InvokeCaseInsensitiveAsync("OnFaderMove", _value);
            else if (buttonType == StreamDeck_Midi.Script.eEvent_Type.VPot) _ = InvokeCaseInsensitiveAsync("OnVpotMove", _value);
        }

        public void SetButtonState(uint _state)
        {
            state = _state;
        }

        public void SetKeyPressedState(bool isPressed)
        {
            this.KeyIsPressed = isPressed;
        }

        public bool KeyPressed(uint _state)
        {
            // Returns true in every case, since the handler is only queued; the result does not
            // reflect what the script did.
            if (!IsActive) return true;
            _ = InvokeCaseInsensitiveAsync("OnKeyPress", _state);
            return true;
        }

        public bool KeyReleased(uint _state)
        {
            if (!IsActive) return true;
            _ = InvokeCaseInsensitiveAsync("OnKeyRelease", _state);
            return true;
        }

        public void TouchPress(SKPoint touchPoint, bool isLongPress)
        {
            if (!IsActive) return;
            // Only the coordinates reach the handler; isLongPress is not passed on.
            _ = InvokeCaseInsensitiveAsync("OnTouchPress", touchPoint.X, touchPoint.Y);
        }

        public void DialRotate(int ticks, int value)
        {
            if (!IsActive) return;
            // The handler gets the tick count of this rotation and the current value.
            _ = InvokeCaseInsensitiveAsync("OnDialRotate", ticks, value);
        }

        public bool DialPressed()
        {
            if (!IsActive) return true;
            _ = InvokeCaseInsensitiveAsync("OnDialPressed");
            return true;
        }

        public bool DialReleased(bool isRotated)
        {
            if (!IsActive) return true;
            // isRotated is not passed on, so the handler gets no arguments.
            _ = InvokeCaseInsensitiveAsync("OnDialReleased");
            return true;
        }

        public void DeepLinkReceived(string path, string query, string fragment)
        {
            if (!IsActive) return;
            // The handler is called without arguments; path, query and fragment are not passed.
            _ = InvokeCaseInsensitiveAsync("OnDeepLinkReceived");
        }

        public void DeviceDidConnect(StreamDeckDeviceInfo deviceInfo)
        {
            if (!IsActive) return;
            // The device info is not passed to the handler.
            _ = InvokeCaseInsensitiveAsync("OnDeviceDidConnect");
        }

        public void DeviceDidDisConnect(string device)
        {
            if (!IsActive) return;
            _ = InvokeCaseInsensitiveAsync("OnDeviceDidDisconnect");
        }

        public void SetMidiPorts(string midiIn, string midiOut)
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"ScriptEngine_JS:SetMidiPorts [{ContextId} midiIn=({midiIn}), midiOut=({midiOut})]");
            // Unlike SetMidiOutPort and SetMidiInPort, no port-changed event is raised, because
            // the owner supplied these ports itself.
            MidiIn = midiIn;
            MidiOut = midiOut;
            ConnectMidi();
        }
        public void SetScriptSource(bool loadScriptFromFile, string scriptPath, string scriptText)
        {
            // Both flags compare against the old values, so they must be computed before the
            // assignments below.
            bool sourceChanged = (ScriptText != scriptText || LoadScriptFromFile != loadScriptFromFile) || ScriptPath != scriptPath;
            // For a key script only a mode or path change reruns OnInit. Example: editing inline
            // text with the same path gives sourceChanged true and shouldRunInit false, so only
            // the top-level code runs again. A background script reruns OnInit on any change.
            bool shouldRunInit = (IsBackgroundScript || LoadScriptFromFile != loadScriptFromFile) || ScriptPath != scriptPath;

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"ScriptEngine_JS:SetScriptSource [{ContextId} loadScriptFromFile=({loadScriptFromFile}), scriptPath=({scriptPath}), changed=({sourceChanged}, runInit={shouldRunInit})]");
            ScriptText = scriptText;
            LoadScriptFromFile = loadScriptFromFile;
            ScriptPath = scriptPath;

            if (sourceChanged)
            {
                SetActiveScript();
                ParseScriptIfNeeded(true);
                // OnInit is skipped for an empty active script; HandleInitCommands also returns
                // when the script is inactive.
                if (shouldRunInit && !string.IsNullOrWhiteSpace(ActiveScript))
                    HandleInitCommands();
            }
        }

        public void HandleInitCommands(bool forcedWait = false)
        {
            if (!IsActive)
            {
                return;
            }

            // Nothing needs to wait for ports when the script has no OnInit.
            if (!DoesEventExistCaseInsensitive("OnInit"))
            {
                return;
            }

            try
            {
                // Waiting for ports makes sense only when the script handles MIDI; otherwise
                // OnInit runs at once.
                bool midiEventHandlerPresent = IsMidiEventPresent();

                if (midiEventHandlerPresent)
                {
                    // Wait for ports to be opened if somehow the setup has been delayed
                    if ((midiConnection?.IsInPortConnected ?? false) && (midiConnection?.IsOutPortConnected ?? false))
                    {
                        RunInitCommands(" (script loaded)");
                    }
                    else
                    {
                        // The helper thread waits up to 5 seconds. The port state callback can
                        // cancel the wait early, start OnInit itself and clear
                        // WaitingForOpenedPorts.
                        InitThreadToken = new CancellationTokenSource();
                        InitThread = new Thread(WaitForOpenedPorts);
                        InitThread.Start(InitThreadToken.Token);
                    }
                }
                else
                {
                    // No midi handlers are present, hence continue
                    RunInitCommands(" (script loaded, no midi actions present)");
                }
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"ScriptEngine_JS:HandleInitCommands [{ContextId} Exception {ex}]");
            }
        }

        /// <summary>
        /// Reads this script's list variable as comma-separated text; a missing variable gives an
        /// empty list. Example: "a, b" gives ["a", "b"].
        /// </summary>
        public List<string> GetList() => (VariableController.GetStringVariable(ContextId, "l_torrenia_list") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();

        /// <summary>
        /// The handlers of a script are its top-level function declarations.
        /// </summary>
        public int GetCommandCount()
        {
            try
            {
                // Counts only top-level function declarations; nested functions and functions
                // assigned to variables are not counted. The tolerant parser accepts some errors,
                // and a parse that still throws gives 0.
                return new Acornima.Parser(new Acornima.ParserOptions { Tolerant = true }).ParseScript(ActiveScript ?? string.Empty).Body.Count(x => x is FunctionDeclaration);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Always false in inline mode, where ScriptFile is null.
        /// </summary>
        public bool IsScriptFileFound() => ScriptFile?.IsFound ?? false;

        /// <summary>
        /// A script shows lists from its own handler code, there are no rotate commands.
        /// </summary>
        public bool IsRotateCommandWithShowlistActionPresent(int direction) => false;

        #region OSC
        /// <summary>
        /// Set by OscConnect and reset to 0 by OscDisconnect. Incoming messages are handled only
        /// when they arrived on this port.
        /// </summary>
        private int oscReceivePort;

        /// <summary>
        /// Incoming messages on this script's receive port call OnOscReceived(address, args).
        /// </summary>
        public void OscMessageReceived(string scriptId, System.Net.IPAddress remoteIp, int inPort, Rug.Osc.Core.OscMessage message)
        {
            if (!IsActive || scriptId != ContextId || inPort != oscReceivePort)
                return;
            // The message's arguments are copied into an array in order. A null message passes
            // null for both address and arguments.
            _ = InvokeCaseInsensitiveAsync("OnOscReceived", message?.Address, message == null ? null : Enumerable.Range(0, message.Count).Select(i => message[i]).ToArray());
        }

        /// <summary>
        /// Ports are parsed as the midiScript engine does; a blank local send port means none.
        /// </summary>
        public void OscConnect(string scriptId, string targetIp, string targetPort, string receivePort, string localSendPort)
        {
            if (scriptId != ContextId)
                return;
            try
            {
                // int.Parse throws on blank or non-numeric text; the catch below logs it and no
                // connection is made.
                oscReceivePort = int.Parse(receivePort);
                OSC.OscController.Instance.Connect(ContextId, targetIp, oscReceivePort, int.Parse(targetPort), string.IsNullOrWhiteSpace(localSendPort) ? null : int.Parse(localSendPort), OscMessageReceived);
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"ScriptEngine_JS:OscConnect [{ContextId} Exception {ex}]");
            }
        }

        public void OscDisconnect(string scriptId)
        {
            // Does nothing unless the controller reports a connection for this ContextId.
            if (scriptId != ContextId || !OSC.OscController.Instance.IsConnected(ContextId))
                return;
            oscReceivePort = 0;
            OSC.OscController.Instance.Disconnect(ContextId);
        }

        /// <summary>
        /// JS numbers arrive as doubles and are sent as OSC floats, as the midiScript engine does.
        /// </summary>
        public void OscSend(string scriptId, string address, params object[] arguments)
        {
            if (scriptId != ContextId)
                return;
            try
            {
                // Doubles become floats and int, float, string, bool and byte[] pass through;
                // anything else is sent as its text. Example: 1.5 becomes 1.5f, a long 5 becomes
                // "5", and null becomes "".
                var args = (arguments ?? Array.Empty<object>()).Select(a => a is double d ? (float)d : a is int or float or string or bool or byte[] ? a : (object)(a?.ToString() ?? string.Empty)).ToArray();
                OSC.OscController.Instance.SendAsync(ContextId, new Rug.Osc.Core.OscMessage(address, args));
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"ScriptEngine_JS:OscSend [{ContextId} Exception {ex}]");
            }
        }
        #endregion

        /// <summary>
        /// The only place that queues OnInit. It is reached directly, from the helper thread after
        /// its wait, or from the port-open timer.
        /// </summary>
        private void RunInitCommands(string delayed = "")
        {
            // Background scripts execute from dispatcher/demand-driven state, not from UI button state.
            // Do not block init execution here based on Row/Column (which are not used for background scripts).
            if (IsBackgroundScript && !IsActive)
                return;
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"ScriptEngine_JS:RunInitCommands [{ContextId} start]");
            // Only queued, so callers on the helper or timer thread return at once.
            _ = InvokeCaseInsensitiveAsync("OnInit");
        }

        private void WaitForOpenedPorts(object token)
        {
            // Set at the start of the wait, so the port state callback knows a deferred OnInit is
            // pending.
            WaitingForOpenedPorts = true;
            CancellationToken ct = (CancellationToken)token;
            // Returns when the token is cancelled or after 5 seconds, whichever comes first.
            WaitHandle.WaitAny(new WaitHandle[] { ct.WaitHandle }, TimeSpan.FromSeconds(5));

            // A cancelled token means the port callback has taken over OnInit.
            if (ct.IsCancellationRequested)
                return;

            // Same lock as the port callback, so exactly one of the two clears the flag and starts
            // OnInit. Example: ports open after 2 s, the callback cancels and clears the flag, and
            // the timer fires OnInit 50 ms later while this thread returns.
            lock (InitLock)
            {
                if (!WaitingForOpenedPorts)
                {
                    // ports have been opened since, already initted
                    return;
                }
                else
                {
                    WaitingForOpenedPorts = false;
                    if ((midiConnection?.IsInPortConnected ?? false) && (midiConnection?.IsOutPortConnected ?? false))
                    {
                        RunInitCommands(" (ports open)");
                    }
                    else
                    {
                        // After the timeout OnInit runs anyway, with an error logged, so a script
                        // is never left without its init.
                        RunInitCommands(" (ports not open)");
                        StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"ScriptEngine_JS:WaitForOpenedPorts [{ContextId}  (init) event run even though the midi ports ({MidiIn}/{MidiOut}) are not available)]");
                    }
                }
            }
        }

        /// <summary>
        /// Checks 14 names, a Sent and a Received handler each for note on, note off, program
        /// change, control change, channel pressure, NRPN and pitch bend. OnSysExReceived is not
        /// among them, so a script handling only SysEx does not wait for ports.
        /// </summary>
        private bool IsMidiEventPresent() => DoesEventExistCaseInsensitive("OnNoteOnSent") ||
                DoesEventExistCaseInsensitive("OnNoteOnReceived") ||
                DoesEventExistCaseInsensitive("OnNoteOffSent") ||
                DoesEventExistCaseInsensitive("OnNoteOffReceived") ||
                DoesEventExistCaseInsensitive("OnProgramChangeSent") ||
                DoesEventExistCaseInsensitive("OnProgramChangeReceived") ||
                DoesEventExistCaseInsensitive("OnControlChangeSent") ||
                DoesEventExistCaseInsensitive("OnControlChangeReceived") ||
                DoesEventExistCaseInsensitive("OnChannelPressureSent") ||
                DoesEventExistCaseInsensitive("OnChannelPressureReceived") ||
                DoesEventExistCaseInsensitive("OnNRPNSent") ||
                DoesEventExistCaseInsensitive("OnNRPNReceived") ||
                DoesEventExistCaseInsensitive("OnPitchBendSent") ||
                DoesEventExistCaseInsensitive("OnPitchBendReceived");

        public void ParseScriptIfNeeded(bool forse = false)
        {
            if (!scriptChanged)
                return;

            // Old messages are cleared, so the list shows only errors from this parse and the
            // handlers that run after it.
            bool scriptMessagesPresentBefore = scriptMessages?.Count > 0;
            scriptMessages.Clear();

            try
            {
                EnsureJsRunnerStarted();

                // Executes inline when already on the JS thread, since waiting on the queue from
                // there would never finish. Other callers block until the script has run.
                if (Thread.CurrentThread == jsThread)
                    engine.Execute(ActiveScript);
                else
                    EnqueueJs(() => { engine.Execute(ActiveScript); }).Wait();
            }
            catch (JavaScriptException ex)
            {
                scriptMessages.Add(ex.Message);
            }
            catch (Exception ex)
            {
                scriptMessages.Add(ex.Message);
            }

            PrepareScriptMessage(scriptMessagesPresentBefore);
            // Recorded even after a failure, so the same broken text is not run again on every
            // event.
            ParsedText = ActiveScript;
        }

        public void PrepareScriptMessage(bool scriptMessagesPresentBefore = false)
        {
            // Starts empty, so that an earlier error is cleared when the list is now empty.
            ScriptMessage = string.Empty;


            if (scriptMessages.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<ul style='color: yellow'>");
                foreach (string message in scriptMessages)
                {
                    // Each message is written into the HTML as it is, one list item per message.
                    sb.Append("<li>").Append(message).Append("</li>");
                }
                sb.Append("</ul>");
                ScriptMessage = sb.ToString();
            }
            else
            {

                // The not-found notice appears only in file mode with a file name set and no
                // errors listed.
                if (LoadScriptFromFile && ScriptFile != null && !string.IsNullOrEmpty(ScriptFile.Filename))
                {
                    if (!ScriptFile.IsFound)
                        ScriptMessage = "<span style='color: yellow'>Script file not found</span>";
                }
            }
            ShowMessage = !string.IsNullOrEmpty(ScriptMessage);
            // Raised even when the message is empty, so the owner can also clear a message it
            // shows.
            ScriptEngine_MessageChangedEvent?.Invoke(ScriptNumber, ScriptMessage, ShowMessage);
        }

        /// <summary>
        /// Subscribed in ConnectMidi with an empty body, so time messages call no JS handler.
        /// Scripts read time through GetTimeInfoObject, GetTimeText and GetBpm.
        /// </summary>
        public void MidiConnection_TimeReceivedEvent(Midi.Messages.TimeMessage message, List<string> eventChain)
        {
        }

        public void MidiConnection_BPMReceivedEvent(Midi.Messages.BPMMessage message, List<string> eventChain)
        {
        }

        /// <summary>
        /// Each MIDI handler is queued with the message's event chain, which becomes
        /// CurrentBusEventChain while the JS function runs. Note handlers get channel, key and
        /// velocity.
        /// </summary>
        public void MidiConnection_NoteOnSentEvent(Midi.Messages.NoteOnMessage message, List<string> eventChain) => _ = InvokeOnBusAsync(eventChain, "OnNoteOnSent", message.Channel, message.Key, message.Velocity);

        public void MidiConnection_NoteOnReceivedEvent(Midi.Messages.NoteOnMessage message, List<string> eventChain) => _ = InvokeOnBusAsync(eventChain, "OnNoteOnReceived", message.Channel, message.Key, message.Velocity);

        public void MidiConnection_NoteOffSentEvent(Midi.Messages.NoteOffMessage message, List<string> eventChain) => _ = InvokeOnBusAsync(eventChain, "OnNoteOffSent", message.Channel, message.Key, message.Velocity);

        public void MidiConnection_NoteOffReceivedEvent(Midi.Messages.NoteOffMessage message, List<string> eventChain) => _ = InvokeOnBusAsync(eventChain, "OnNoteOffReceived", message.Channel, message.Key, message.Velocity);

        /// <summary>
        /// Program change handlers get the channel and the program number.
        /// </summary>
        public void MidiConnection_ProgramChangeSentEvent(Midi.Messages.ProgramChangeMessage message, List<string> eventChain) => _ = InvokeOnBusAsync(eventChain, "OnProgramChangeSent", message.Channel, message.Program);

        public void MidiConnection_ProgramChangeReceivedEvent(Midi.Messages.ProgramChangeMessage message, List<string> eventChain) => _ = InvokeOnBusAsync(eventChain, "OnProgramChangeReceived", message.Channel, message.Program);

        /// <summary>
        /// Control change handlers get channel, controller number and value; the NRPN handlers
        /// below take the same three.
        /// </summary>
        public void MidiConnection_ControlChangeSentEvent(Midi.Messages.ControlChangeMessage message, List<string> eventChain) => _ = InvokeOnBusAsync(eventChain, "OnControlChangeSent", message.Channel, message.Control, message.Value);

        public void MidiConnection_ControlChangeReceivedEvent(Midi.Messages.ControlChangeMessage message, List<string> eventChain) => _ = InvokeOnBusAsync(eventChain, "OnControlChangeReceived", message.Channel, message.Control, message.Value);

        /// <summary>
        /// Channel pressure handlers get the channel and the pressure.
        /// </summary>
        public void MidiConnection_ChannelPressureReceivedEvent(Midi.Messages.ChannelPressureMessage message, List<string> eventChain) => _ = InvokeOnBusAsync(eventChain, "OnChannelPressureReceived", message.Channel, message.Pressure);

        public void MidiConnection_ChannelPressureSentEvent(Midi.Messages.ChannelPressureMessage message, List<string> eventChain) => _ = InvokeOnBusAsync(eventChain, "OnChannelPressureSent", message.Channel, message.Pressure);

        public void MidiConnection_NRPNReceivedEvent(Midi.Messages.NRPNMessage message, List<string> eventChain) => _ = InvokeOnBusAsync(eventChain, "OnNRPNReceived", message.Channel, message.Control, message.Value);

        public void MidiConnection_NRPNSentEvent(Midi.Messages.NRPNMessage message, List<string> eventChain) => _ = InvokeOnBusAsync(eventChain, "OnNRPNSent", message.Channel, message.Control, message.Value);

        /// <summary>
        /// Pitch bend handlers get the channel and the bend value.
        /// </summary>
        public void MidiConnection_PitchBendReceivedEvent(Midi.Messages.PitchBendMessage message, List<string> eventChain) => _ = InvokeOnBusAsync(eventChain, "OnPitchBendReceived", message.Channel, message.Value);

        public void MidiConnection_PitchBendSentEvent(Midi.Messages.PitchBendMessage message, List<string> eventChain) => _ = InvokeOnBusAsync(eventChain, "OnPitchBendSent", message.Channel, message.Value);

        /// <summary>
        /// The SysEx payload is passed to JS as the message's Data object.
        /// </summary>
        public void MidiConnection_SysExReceivedEvent(Midi.Messages.SysExMessage message, List<string> eventChain) => _ = InvokeOnBusAsync(eventChain, "OnSysExReceived", message.Channel, message.Data);

        public void MidiConnection_MidiPorts_StateChangedEvent(string port, bool isInput, bool portExists)
        {
            // Runs on whatever thread the connection raises port changes on; the lock pairs with
            // WaitForOpenedPorts.
            lock (InitLock)
            {
                // Once OnInit has started or no wait is pending, port changes have no effect here.
                if (!WaitingForOpenedPorts)
                    return; // script already executed

                // Only continue setup when both ports are present
                if (this.midiConnection.IsInPortConnected && this.midiConnection.IsOutPortConnected)
                {
                    // cancel the wait event
                    InitThreadToken?.Cancel();

                    // signal that the wait event thread is not running
                    WaitingForOpenedPorts = false;

                    // wait for a bit to avoid the init command to be called at the same time by the OpenInPort timer, likely causing double triggers
                    midiConnectionTimer = new System.Threading.Timer((obj) =>
                   {
                       // Runs once on a timer thread 50 ms after both ports opened.
                       // RunInitCommands only queues the handler, and the timer then disposes
                       // itself.
                       RunInitCommands(" (port opened)");
                       midiConnectionTimer?.Dispose();
                   }
    , null, 50, -1);
                }
            }
        }

        private void ConnectMidi()
        {
            // Reuses the connection when both port names match; null names count as equal.
            // Example: current ports "A"/"B" with MidiIn "A" and MidiOut "B" keep the connection
            // open.
            if (midiConnection != null)
            {
                // if the current midi connection is with the correct ports, don't touch it
                if (midiConnection.MidiIn == MidiIn && midiConnection.MidiOut == MidiOut)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"ScriptEngine_JS:ConnectMidi [{ContextId} ports already connected ({MidiIn}/{MidiOut})]");
                    return;
                }

                // The old connection is unsubscribed and disposed before a new one opens, so no
                // handler is attached to two connections.
                DisconnectMidi();
            }

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"ScriptEngine_JS:ConnectMidi [{ContextId} connecting ({MidiIn}/{MidiOut})]");
            // Every message type with a handler, plus the port state change, is subscribed on the
            // new connection; DisconnectMidi removes the same set.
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
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"ScriptEngine_JS:ConnectMidi [{ContextId} connected {MidiIn}/{MidiOut}]");
        }

        public void DisconnectMidi()
        {
            // remove connection to midi device
            if (midiConnection != null)
            {
                // The port names are read before disposal, so both log lines can still show them.
                string midiIn = midiConnection.MidiIn;
                string midiOut = midiConnection.MidiOut;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"ScriptEngine_JS:DisconnectMidi [{ContextId} disconnecting {midiIn}/{midiOut}]");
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
                // All handlers are removed before Dispose, so no late event reaches this engine
                // through the old connection.
                midiConnection.Dispose();
                midiConnection = null;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"ScriptEngine_JS:DisconnectMidi [{ContextId} disconnected {midiIn}/{midiOut}]");
            }
        }

        private void SetActiveScript()
        {
            // File mode delegates to LoadScriptFile, which may parse at once when the file exists.
            if (LoadScriptFromFile)
            {
                LoadScriptFile();
            }
            else
            {
                // Switching to inline mode stops watching any file first, so file changes no
                // longer replace the inline text.
                DisposeScriptFile();
                var text = ScriptText ?? string.Empty;

                // TS used to allow prefixing JS script with "JS" on the first row.
                // Keep supporting that mode (engine selection is already handled elsewhere).
                text = text.Replace("\r\n", "\n");
                var nl = text.IndexOf('\n');
                var firstLine = nl >= 0 ? text.Substring(0, nl) : text;
                // A first line of just "JS", in any case and with surrounding spaces, is dropped.
                // Example: "JS\r\nfunction OnInit(){}" becomes "function OnInit(){}", and a lone "
                // js " becomes an empty script.
                if (string.Equals(firstLine.Trim(), "JS", StringComparison.OrdinalIgnoreCase))
                {
                    text = nl >= 0 ? text.Substring(nl + 1) : string.Empty;
                }

                ActiveScript = text;
            }
        }
        private void LoadScriptFile()
        {
            if (!LoadScriptFromFile)
            {
                if (ScriptFile != null)
                {
                    DisposeScriptFile();
                }
            }
            else
            {
                if (ScriptFile != null)
                {
                    // Same path: the existing watcher stays, and the file is not read again here.
                    if (ScriptFile.Path == ScriptPath) return;
                    DisposeScriptFile();
                }
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"ScriptEngine_JS:LoadScriptFile [{ContextId} Attaching to file '{ScriptPath}']");
                // A new watcher per path; its change event keeps ActiveScript in step with the
                // file from now on.
                ScriptFile = new TSFile(ScriptPath, true, true, true);
                ScriptFile.FileChangedEvent += ScriptFile_FileChangedEvent;
                // A missing file leaves ActiveScript as it was until the watcher reports the file.
                if (ScriptFile.IsFound)
                {
                    ActiveScript = ScriptFile.Read();
                    // Parses right away, which makes the later ParseScriptIfNeeded in
                    // ActivateScript or SetScriptSource return without running the script again.
                    ParseScriptIfNeeded();
                }
            }
        }

        private void ScriptFile_FileChangedEvent(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            if (ScriptFile.IsFound)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"ScriptEngine_JS:FileChangedEvent [{ContextId} file exist '{ScriptFile.Path}']");
                // The whole file is reread on every change notification.
                ActiveScript = ScriptFile.Read();
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"ScriptEngine_JS:FileChangedEvent [{ContextId} file does not exist '{ScriptFile.Path}']");
                // A deleted file empties the script; the parse below then executes the empty text
                // and records it as parsed.
                ActiveScript = string.Empty;
            }
            // Blocks the notifying thread until the JS thread has executed the new text, unless
            // the text is unchanged.
            ParseScriptIfNeeded();
        }
        private void DisposeScriptFile()
        {
            if (ScriptFile != null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"ScriptEngine_JS:DisposeScriptFile [{ContextId} Disposing file '{ScriptFile.Path}']");
                // Unsubscribes before Dispose, so no change event arrives for a watcher being
                // discarded.
                ScriptFile.FileChangedEvent -= ScriptFile_FileChangedEvent;
                ScriptFile.Dispose();
                ScriptFile = null;
            }
        }

        private void DisposeInitThreadToken()
        {
            try
            {
                // Cancelling wakes a helper thread still waiting for ports, which then returns
                // without running OnInit.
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

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes a second Dispose do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Detach centralized subscriptions first so dispatcher threads can't invoke into a disposing engine.
                    DetachVariableEvents();
                    DetachTimerEvents();
                    DisposeScriptFile();
                    DisposeInitThreadToken();
                    DisposeMidiConnectionTimer();
                    // MIDI is closed before the queue, so no new MIDI handlers are queued while it
                    // drains.
                    DisconnectMidi();
                    // Stopping the queue before disposing the engine lets jobs already queued
                    // finish with a live engine, within the join's time limit.
                    DisposeQueue();
                    engine?.Dispose();
                    midiConnection = null;
                }

                disposedValue = true;
            }
        }

        private void DisposeQueue()
        {
            if (jsQueue != null)
            {
                // CompleteAdding lets JsRunnerLoop finish the queued jobs and end; Join then waits
                // at most 250 ms for that.
                try { jsQueue.CompleteAdding(); } catch { }
                try { jsThread?.Join(250); } catch { }
                try { jsQueue.Dispose(); } catch { }
                // The fields are cleared whether or not the thread ended within the join.
                jsQueue = null;
                jsThread = null;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public List<string> GetAllReferencedVariables(string contextId)
        {
            // Compile-time validation: parse the AST and collect variable declarators.
            var script = ActiveScript ?? string.Empty;
            // A blank script gives an empty list without parsing.
            if (string.IsNullOrWhiteSpace(script))
                return new List<string>();

            // Names of the action functions are excluded, since they are registered as globals and
            // are not user variables.
            var actionMethodNames = new HashSet<string>(Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && t.Namespace == "StreamDeck_Midi.ScriptJint.Actions")
                .Select(t => t.Name) // action methods
                , StringComparer.OrdinalIgnoreCase);

            Acornima.Ast.Script ast;
            try
            {
                var parser = new Acornima.Parser(new Acornima.ParserOptions { Tolerant = true });
                // The tolerant parser lets a script with some errors still give its declared
                // names.
                ast = parser.ParseScript(script);
            }
            catch
            {
                // Keep this hint-service resilient: invalid script simply yields no hint variables.
                return new List<string>();
            }

            // Case-insensitive, so "x" and "X" count as one name; the list is then sorted
            // case-insensitively.
            var results = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var visitor = new VariableDeclaratorCollectorVisitor(actionMethodNames, results);
            // Collects the names of var, let and const declarations anywhere in the tree. Example:
            // "var x = 1, y; const {z} = o;" gives ["x", "y"], since destructuring patterns are
            // not identifiers.
            visitor.Visit(ast);

            return results.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }

        private sealed class VariableDeclaratorCollectorVisitor : AstVisitor
        {
            /// <summary>
            /// Names to skip, matched with the comparer of the set passed in, which
            /// GetAllReferencedVariables makes case-insensitive.
            /// </summary>
            private readonly HashSet<string> excludedNames;
            /// <summary>
            /// The caller's set, filled in place; the visitor returns nothing itself.
            /// </summary>
            private readonly HashSet<string> results;
            public VariableDeclaratorCollectorVisitor(HashSet<string> excludedNames, HashSet<string> results)
            {
                this.excludedNames = excludedNames;
                this.results = results;
            }

            protected override object? VisitVariableDeclarator(VariableDeclarator variableDeclarator)
            {
                // Only plain identifiers are collected; destructured declarations are skipped.
                if (variableDeclarator.Id is Identifier id)
                {
                    AddName(id.Name);
                }

                // Still visit init expression (could contain nested declarations in theory).
                return base.VisitVariableDeclarator(variableDeclarator);
            }

            private void AddName(string? name)
            {
                if (string.IsNullOrWhiteSpace(name))
                    return;

                // Exclude action method names
                if (excludedNames.Contains(name))
                    return;

                results.Add(name);
            }
        }

        internal static bool TryGetGlobalVariable(string name, out object? value)
        {
            value = null;
            try
            {
                // Locks the list object, as GetVariablesWithValues does, while searching.
                lock (VariableController.Variables)
                {
                    // Owner and name are both compared case-insensitively against the stored name
                    // as it is.
                    var v = VariableController.Variables.FirstOrDefault(x => x != null && string.Equals(x.Owner, "global", StringComparison.OrdinalIgnoreCase) && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (v == null)
                        return false;
                    value = v.Value;
                    return true;
                }
            }
            catch
            {
                // Any failure while reading counts as not found.
                return false;
            }
        }

        internal static string GetJsValueType(Jint.Native.JsValue value)
        {
            // Order matters: dates and arrays are objects too, so IsDate and IsArray must come
            // before IsObject. Example: [1,2] gives "AR", not "OB".
            if (value.IsNull()) return "NU";
            if (value.IsUndefined()) return "UN";
            if (value.IsString()) return "ST";
            if (value.IsBoolean()) return "BL";
            if (value.IsNumber()) return "NM";
            if (value.IsBigInt()) return "BI";
            if (value.IsDate()) return "DT";
            if (value.IsArray()) return "AR";
            if (value.IsSymbol()) return "SY";
            if (value.IsObject()) return "OB";
            return "UK";
        }

        internal static string GetVariableType(object? value)
        {
            // Every CLR integer and floating type maps to "NM", the same code JS numbers get.
            // Example: 3.5m gives "NM".
            if (value == null) return "NU";
            if (value is string) return "ST";
            if (value is bool) return "BL";
            if (value is sbyte or byte or short or ushort or int or uint or long or ulong) return "NM";
            if (value is float or double or decimal) return "NM";

            var jsv = value as Jint.Native.JsValue;
            // Values already held as JsValue are classified by GetJsValueType.
            if (jsv != null) return GetJsValueType(jsv);

            // Unknown CLR object: keep it visible instead of hiding it
            return "OB";
        }

        internal static bool IsOptionalParam(ParameterInfo p)
        {
            // Used by RegisterActions to decide which argument counts are allowed.
            return p.IsOptional;
        }

        // runs on the JS thread

        private List<DisplayMidiItem> ReadJsVariablesOnJsThread(List<string> wantedNames)
        {
            // Must run on the JS thread because it reads engine globals; GetVariablesWithValues
            // makes sure of that.
            var items = new List<DisplayMidiItem>();

            foreach (var name in wantedNames)
            {
                Jint.Native.JsValue v;
                try
                {
                    // A failing lookup skips the name instead of ending the whole read.
                    v = engine.GetValue(name);
                }
                catch
                {
                    continue;
                }

                // Undefined names are left out, so names the script never declared do not appear.
                if (v.IsUndefined())
                    continue;

                try
                {
                    // If this succeeds the value is a function, and handlers are not shown as
                    // variables; the throw for non-functions falls through to the code below.
                    v.AsFunctionInstance();
                    continue;
                }
                catch { }

                var ct = GetJsValueType(v);
                // Null is shown as "null", and everything else uses its JS string form. Example: a
                // variable count holding 5 becomes the item ("count", "5", "NM") with OptGroup
                // "LNM".
                var valueText = v.IsNull() ? "null" : v.ToString();

                var item = new DisplayMidiItem(name, valueText, ct);
                item.OptGroup = "L" + ct;
                items.Add(item);
            }

            return items;
        }

    }
}
