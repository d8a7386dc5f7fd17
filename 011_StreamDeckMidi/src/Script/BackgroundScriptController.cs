/*
 * Keeps one ScriptEngineV2 per background-script entry in the global settings, matched by list
 * position, and re-raises their message and variable-change events as static events. Initialize,
 * run from the static constructor, and AreGlobalSettingsChanged both lead into
 * ImportGlobalSettings, which disables surplus engines, brings matching engines in line with their
 * entries and creates engines for new entries. Stream Deck connections are kept in a list under a
 * lock, and only the active one has the deep-link and device connect/disconnect handlers attached;
 * those handlers pass each event to every engine. Cleanup detaches the handlers, disposes every
 * engine and empties the lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StreamDeck_Midi.Script {
    /// <summary>
    /// Static, so there is a single engine list and a single active connection for the whole
    /// plugin.
    /// </summary>
    internal static class BackgroundScriptController {
        /// <summary>
        /// Message notifications are passed on with the script number the engine itself reports.
        /// </summary>
        public delegate void ScriptEngine_MessageChanged(int scriptnumber, String message, bool showMessage);
        public static event ScriptEngine_MessageChanged ScriptEngine_MessageChangedEvent;

        /// <summary>
        /// Engines report only the variable name, so ImportGlobalSettings wraps each engine's event
        /// in a lambda that adds the 1-based position i + 1 before raising this event.
        /// </summary>
        public delegate void ScriptEngine_VariableChanged(int scriptnumber, String name);

        public static event ScriptEngine_VariableChanged ScriptEngine_VariableChangedEvent;

        /// <summary>
        /// Index i belongs to backgroundScripts[i] in the global settings, and its script number is
        /// i + 1. Engines past the settings count are kept but deactivated rather than removed.
        /// </summary>
        public static List<ScriptEngineV2> scripts = new List<ScriptEngineV2>();

        /// <summary>
        /// The only connection whose Stream Deck events are subscribed; it is null while the
        /// connection list is empty.
        /// </summary>
        private static BarRaider.SdTools.SDConnection activeConnection = null;
        private static List<BarRaider.SdTools.SDConnection> connections = new List<BarRaider.SdTools.SDConnection>();
        /// <summary>
        /// Held by AddSDConnection and RemoveSDConnection while they change the connection list and
        /// the active connection.
        /// </summary>
        private static readonly object connectionLock = new object();

        /// <summary>
        /// Becomes true after the first Initialize call even if the settings had not arrived yet; a
        /// later import then comes through AreGlobalSettingsChanged.
        /// </summary>
        public static bool IsInitialized = false;
        private static readonly object InitLock = new object();
        /// <summary>
        /// The lambdas are stored because a new lambda would not match on -=; entry i is the
        /// handler subscribed to scripts[i], and Cleanup uses it to unsubscribe.
        /// </summary>
        private static readonly List<IScriptEngineBase.ScriptEngine_VariableChanged> scriptVariableChangedHandlers = new();

        /// <summary>
        /// Runs once, on first use of the class, so the engines exist as soon as settings are
        /// available.
        /// </summary>
        static BackgroundScriptController() {
            Initialize();
        }

        /// <summary>
        /// Guarded by InitLock so concurrent first calls import at most once; without received
        /// settings it does nothing except set the flag.
        /// </summary>
        public static void Initialize() {
            lock (InitLock) {
                if (!IsInitialized) {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"BgScriptCtrl:Initialize []");
                    if (GlobalSettings.IsReceived) {
                        ImportGlobalSettings();
                    } 
                    IsInitialized = true;                    
                }
            }
        }

        /// <summary>
        /// A connection already in the list (compared with ==) is ignored. Only the first
        /// connection added while none is active gets the event handlers; later ones wait in the
        /// list as replacements.
        /// </summary>
        public static void AddSDConnection(BarRaider.SdTools.SDConnection connectionToAdd) {
            lock (connectionLock) {
                BarRaider.SdTools.SDConnection f = connections.FirstOrDefault(x => x == connectionToAdd);
                if (f == null) {
                    connections.Add(connectionToAdd);

                    if (activeConnection == null) {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                            StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"BgScriptCtrl:AddSDConnection [Adding connection for {connectionToAdd.ContextId} to list and setting it as active connection]");
                        activeConnection = connectionToAdd;
                        AddStreamDeckEvents();
                    }
                    else {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                            StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"BgScriptCtrl:AddSDConnection [Adding connection for {connectionToAdd.ContextId} to list. Active connection = {activeConnection.ContextId}]");
                    }
                }
            }
        }

        /// <summary>
        /// Removing a non-active connection only shortens the list. Removing the active one moves
        /// the handlers to the first remaining entry; for example with [A, B, C] and A active,
        /// removing A makes B active and subscribed, and removing the last one leaves
        /// activeConnection null.
        /// </summary>
        public static void RemoveSDConnection(BarRaider.SdTools.SDConnection connectionToRemove) {
            lock (connectionLock) {
                BarRaider.SdTools.SDConnection f = connections.FirstOrDefault(x => x == connectionToRemove);

                if (f != null) {
                    connections.Remove(f);
                    if (activeConnection == f) { 
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                            StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"BgScriptCtrl:RemSDConnection [Removing connection for {connectionToRemove.ContextId} from list and removing it as active connection]");
                        // Must run before activeConnection is reassigned, because it detaches from
                        // whatever connection the field holds at that moment.
                        RemoveStreamDeckEvents();
                        if (connections.Count > 0) {
                            activeConnection = connections[0];
                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"BgScriptCtrl:RemSDConnection [Setting connection for {activeConnection.ContextId} as active connection]");
                            AddStreamDeckEvents();
                        }
                        else {
                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"BgScriptCtrl:RemSDConnection [No more connections available]");
                            activeConnection = null;
                        }
                    }
                    else {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                            StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"BgScriptCtrl:RemSDConnection [Removing connection for {connectionToRemove.ContextId} from list. Active connection = {activeConnection?.ContextId}]");
                    }
                }
            }
        }

        #region Streamdeck event registration

        /// <summary>
        /// Detaching first means a repeated call on the same connection does not subscribe the
        /// handlers twice, since += on an event adds another copy of the same delegate.
        /// </summary>
        private static void AddStreamDeckEvents() {
            RemoveStreamDeckEvents();
            if (activeConnection != null) {
                activeConnection.OnDeepLinkReceived += Connection_OnDeepLinkReceived;
                activeConnection.OnDeviceDidConnect += Connection_OnDeviceDidConnect;
                activeConnection.OnDeviceDidDisconnect += Connection_OnDeviceDidDisconnect;
            }
        }

        private static void RemoveStreamDeckEvents() {
            if (activeConnection != null) {
                activeConnection.OnDeepLinkReceived -= Connection_OnDeepLinkReceived;
                activeConnection.OnDeviceDidConnect -= Connection_OnDeviceDidConnect;
                activeConnection.OnDeviceDidDisconnect -= Connection_OnDeviceDidDisconnect;
            }
        }

        /// <summary>
        /// The loop runs over the settings count but skips positions with no engine yet. Each
        /// engine call has its own try, so an exception in one script is logged and the remaining
        /// scripts still receive the deep link's path, query and fragment.
        /// </summary>
        private static void Connection_OnDeepLinkReceived(object sender, BarRaider.SdTools.Wrappers.SDEventReceivedEventArgs<BarRaider.SdTools.Events.DidReceiveDeepLink> e) {
            for (int i = 0; i < GlobalSettings.globalSettings.backgroundScripts.Count; i++) {
                try {
                    if (scripts.Count > i)
                        scripts[i].DeepLinkReceived(e.Event.Payload.Path, e.Event.Payload.Query, e.Event.Payload.Fragment);
                }
                catch (Exception ex) {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"BgScriptCtrl:OnDeepLink [Exception: {ex}]");
                }
            }
        }

        /// <summary>
        /// Same per-engine loop as the deep-link handler; a null engine slot is skipped by the
        /// null-conditional call.
        /// </summary>
        private static void Connection_OnDeviceDidDisconnect(object sender, BarRaider.SdTools.Wrappers.SDEventReceivedEventArgs<BarRaider.SdTools.Events.DeviceDidDisconnect> e) {
            for (int i = 0; i < GlobalSettings.globalSettings.backgroundScripts.Count; i++) {
                try {
                    if (scripts.Count > i)
                        scripts[i]?.DeviceDidDisConnect(e.Event.Device);
                }
                catch (Exception ex) {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"BgScriptCtrl:OnDevDiscon [Exception: {ex}]");
                }
            }
        }

        /// <summary>
        /// Passes the connected device's info to each engine; failures are logged per engine and do
        /// not stop the loop.
        /// </summary>
        private static void Connection_OnDeviceDidConnect(object sender, BarRaider.SdTools.Wrappers.SDEventReceivedEventArgs<BarRaider.SdTools.Events.DeviceDidConnect> e) {
            for (int i = 0; i < GlobalSettings.globalSettings.backgroundScripts.Count; i++) {
                try {
                    if (scripts.Count > i)
                        scripts[i]?.DeviceDidConnect(e.Event.DeviceInfo);
                }
                catch (Exception ex) {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"BgScriptCtrl:OnDevCon [Exception: {ex}]");
                }
            }
        }
        #endregion Streamdeck event registration

        /// <summary>
        /// Compares the engines with the current settings and, when they differ, imports the
        /// settings before returning true. Example: with 2 settings entries and 3 engines, only an
        /// active third engine makes the result true; an inactive one is ignored.
        /// </summary>
        public static bool AreGlobalSettingsChanged() {
            bool changed = false;

            // A null backgroundScripts list counts as changed, as do settings with more entries than
            // engines; surplus engines only count as changed while still active.
            if (GlobalSettings.globalSettings.backgroundScripts == null || scripts.Count < GlobalSettings.globalSettings.backgroundScripts.Count) {
                changed = true;
            }
            else {
                for (int i = 0; i < GlobalSettings.globalSettings.backgroundScripts.Count; i++) {
                    try {
                        // Settings hold port values that Tools.GetPort turns into what the engine
                        // stores, so both sides are compared in the same form. An exception on one
                        // entry is logged and that entry counts as unchanged.
                        if (scripts[i].MidiIn != Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[i].InPort) ||
                            scripts[i].MidiOut != Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[i].OutPort) ||
                            scripts[i].ScriptPath != GlobalSettings.globalSettings.backgroundScripts[i].ScriptPath ||
                            scripts[i].IsActive != GlobalSettings.globalSettings.backgroundScripts[i].IsActive) {
                            changed = true;
                            break;
                        }
                    }
                    catch (Exception ex) {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                            StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"BgScriptCtrl:GlblChanged [Exception: {ex}]");
                    }
                }
                // Starts where the settings end and stops as soon as a change is found.
                for (int i = GlobalSettings.globalSettings.backgroundScripts.Count; !changed && i < scripts.Count; i++) {
                    if (scripts[i].IsActive)
                        changed = true;
                }
            }
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"BgScriptCtrl:AreGlblChanged [{changed}]");
            if (changed)
                ImportGlobalSettings();

            return changed;
        }

        /// <summary>
        /// Order matters: surplus engines are disabled first, then existing engines are updated,
        /// then missing engines are created, and last any engine without a stored variable handler
        /// gets one.
        /// </summary>
        private static void ImportGlobalSettings() {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"BgScriptCtrl:GlblChanged []");
            // A null settings list counts as zero entries, so every existing engine is then
            // disabled.
            int globalSettingScriptCount = GlobalSettings.globalSettings.backgroundScripts?.Count ?? 0;
            // First disable the unused scripts
            if (globalSettingScriptCount < scripts.Count) {
                for (int i = globalSettingScriptCount; i < scripts.Count; i++) {
                    try {
                        // Engines are deactivated but neither removed nor disposed, so positions
                        // and script numbers stay stable and the engine is reused if the entry
                        // returns.
                        scripts[i].SetActiveState(false);
                    }
                    catch (Exception ex) {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                            StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"BgScriptCtrl:GlblChanged [Exception: {ex}]");
                    }

                }
            }
            // Only positions present on both sides are updated; for example 3 settings entries and
            // 2 engines update indexes 0 and 1, and the next loop creates index 2.
            int count = Math.Min(globalSettingScriptCount, scripts.Count);
            // Update existing scripts
            for (int i = 0; i < count; i++) {
                try {
                    if (scripts[i].MidiIn != Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[i].InPort) ||
                        scripts[i].MidiOut != Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[i].OutPort)) {
                        // Both ports are set together whenever either of them differs.
                        scripts[i].SetMidiPorts(Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[i].InPort),
                            Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[i].OutPort));
                    }
                    if (scripts[i].ScriptPath != GlobalSettings.globalSettings.backgroundScripts[i].ScriptPath) {
                        scripts[i].SetScriptSource(true, GlobalSettings.globalSettings.backgroundScripts[i].ScriptPath, string.Empty);
                    }
                    if (scripts[i].IsActive != GlobalSettings.globalSettings.backgroundScripts[i].IsActive) {
                        // The active state is applied last, after ports and script source have
                        // been brought up to date.
                        scripts[i].SetActiveState(GlobalSettings.globalSettings.backgroundScripts[i].IsActive);
                    }
                }
                catch (Exception ex) {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"BgScriptCtrl:GlblChanged [Exception: {ex}]");
                }
            }

            // Create new scripts if needed
            for (int i = scripts.Count; i < globalSettingScriptCount; i++) {
                try {
                    // The new engine gets script number i + 1 and the name BackgroundScript
                    // followed by that number; it is appended, so its index equals i.
                    scripts.Add(new ScriptEngineV2(i + 1, $"BackgroundScript{i + 1}", Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[i].InPort),
                        Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[i].OutPort), true, GlobalSettings.globalSettings.backgroundScripts[i].ScriptPath,
                        string.Empty, -1, -1, GlobalSettings.globalSettings.backgroundScripts[i].IsActive, true, ""));
                    scripts[i].ScriptEngine_MessageChangedEvent += BackgroundScriptController_ScriptEngine_MessageChangedEvent;
                    // Copied into a local so each lambda captures its own number and not the loop
                    // variable.
                    var scriptNumber = i + 1;
                    var del = new IScriptEngineBase.ScriptEngine_VariableChanged((name) => {
                        ScriptEngine_VariableChangedEvent?.Invoke(scriptNumber, name);
                    });
                    // Added at the same index as the engine, which Cleanup relies on to
                    // unsubscribe the right delegate.
                    scriptVariableChangedHandlers.Add(del);
                    scripts[i].ScriptEngine_VariableChangedEvent += del;
                }
                catch (Exception ex) {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"BgScriptCtrl:GlblChanged [Exception: {ex}]");
                }
            }

            // Ensure existing scripts have registered variable change handlers
            for (int i = 0; i < scripts.Count; i++) {
                // Only positions past the end of the handler list get a new handler, so each
                // engine is subscribed at most once through this path.
                if (i >= scriptVariableChangedHandlers.Count) {
                    var scriptNumber = i + 1;
                    var del = new IScriptEngineBase.ScriptEngine_VariableChanged((name) => {
                        ScriptEngine_VariableChangedEvent?.Invoke(scriptNumber, name);
                    });
                    scriptVariableChangedHandlers.Add(del);
                    scripts[i].ScriptEngine_VariableChangedEvent += del;
                }
            }
        }


        /// <summary>
        /// idx is 0-based, unlike the 1-based script numbers; any exception, including an index out
        /// of range, is ignored.
        /// </summary>
        public static void SetMidiPorts(int idx, string midiIn, string midiOut) {
            try {
                scripts[idx].SetMidiPorts(midiIn, midiOut);
            }
            catch { }
        }

        /// <summary>
        /// 0-based like SetMidiPorts; an invalid index is ignored without logging.
        /// </summary>
        public static void SetActiveState(int idx, bool isActive) {
            try {
                scripts[idx].SetActiveState(isActive);
            }
            catch { }
        }

        /// <summary>
        /// Logs the message and re-raises it unchanged for subscribers of the static event.
        /// </summary>
        private static void BackgroundScriptController_ScriptEngine_MessageChangedEvent(int scriptNumber, string message, bool showMessage) {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"BgScriptCtrl:MsgChanged [scriptNumber=({scriptNumber}), showMessage=({showMessage}), message=({message})]");

            ScriptEngine_MessageChangedEvent?.Invoke(scriptNumber, message, showMessage);
        }

        /// <summary>
        /// scriptNumber is 1-based; for example number 1 reads scripts[0]. A number with no engine
        /// yields an empty string and showMessage false.
        /// </summary>
        public static string GetMessage(int scriptNumber, out bool showMessage) {
            try {
                showMessage = scripts[scriptNumber - 1].ShowMessage;
                return scripts[scriptNumber - 1].ScriptMessage;
            }
            catch {
                showMessage = false;
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses the 1-based script number; on any failure it logs and returns a new empty list,
        /// never null.
        /// </summary>
        public static List<string> GetAllReferencedVariables(String contextID, int ScriptNumber) {
            try {
                return scripts[ScriptNumber - 1].commandController.GetAllReferencedVariables(contextID);
            }
            catch (Exception ex) {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"BgScriptCtrl:GetAllRefVars [Exception: {ex}]");
                return new List<string>();
            }
        }

        /// <summary>
        /// Detaches the connection handlers before disposing, then unsubscribes both events from
        /// each engine so disposed engines are no longer referenced by these handlers, and finally
        /// empties all lists.
        /// </summary>
        public static void Cleanup() {
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, "BgScriptCtrl:CleanUp");
            RemoveStreamDeckEvents();
            for (int i = 0; i < scripts.Count; i++) {
                try {
                    scripts[i].ScriptEngine_MessageChangedEvent -= BackgroundScriptController_ScriptEngine_MessageChangedEvent;
                    if (i < scriptVariableChangedHandlers.Count) {
                        scripts[i].ScriptEngine_VariableChangedEvent -= scriptVariableChangedHandlers[i];
                    }
                }
                catch { }
            }
            foreach (var script in scripts) {
                script.Dispose();
            }
            scripts.Clear();
            scriptVariableChangedHandlers.Clear();
            connections.Clear();
        }
    }
}
