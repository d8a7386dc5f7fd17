using BarRaider.SdTools;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Wrappers;
using StreamDeck_Midi.Script;
using StreamDeckLogger;
using System.IO;


namespace StreamDeck_Midi.Script
{
    /// <summary>
    /// This class manages the background scripts (handles, initialization etc)
    /// </summary>
    internal static class BackgroundScriptController
    {
        /// <summary>
        /// Index i holds the engine for backgroundScripts[i], and that engine carries script number
        /// i + 1.
        /// </summary>
        public static List<IScriptEngineBase> scripts = new List<IScriptEngineBase>();
        private static SDConnection? activeConnection = null;
        private static List<SDConnection> connections = new List<SDConnection>();
        private static object connectionLock = new object();

        public static event ScriptEngine_MessageChanged? ScriptEngine_MessageChangedEvent;
        public static event ScriptEngine_VariableChanged? ScriptEngine_VariableChangedEvent;
        public static event ScriptEngine_PortChanged? ScriptEngine_PortChangedEvent;

        // just to make sure we don't run initialization code again if the StreamDeck driver orders a reset of the settings
        public static bool IsInitialized = false;
        private static object InitLock = new object();

        // Port changes can happen during startup/import paths that should not be persisted back to
        // GlobalSettings (avoid writing stale or defaulted port names while reloading/reinitializing scripts).
        private static readonly object portSyncLock = new object();
        /// <summary>
        /// Holds 1-based script numbers whose port-change events must not be written back to
        /// GlobalSettings.
        /// </summary>
        private static readonly HashSet<int> suppressPortSaveForScripts = new HashSet<int>();

        private static bool IsPortSaveSuppressed(int scriptNumber)
        {
            lock (portSyncLock)
            {
                return suppressPortSaveForScripts.Contains(scriptNumber);
            }
        }

        private static void BeginSuppressPortSave(int scriptNumber)
        {
            lock (portSyncLock)
            {
                suppressPortSaveForScripts.Add(scriptNumber);
            }
        }

        private static void EndSuppressPortSave(int scriptNumber)
        {
            lock (portSyncLock)
            {
                suppressPortSaveForScripts.Remove(scriptNumber);
            }
        }


        static BackgroundScriptController()
        {
            // Runs on first use of the class; settings that have not arrived yet are picked up
            // later by AreGlobalSettingsChanged.
            Initialize();
        }

        public static void Initialize()
        {
            lock (InitLock)
            {

                // The lock plus flag make the import run at most once, even if Initialize is
                // called again or concurrently.
                if (!IsInitialized)
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.TRACE, $"BgScriptCtrl:Initialize []");

                    // this may still fail, because the globals are not read back just as this method is called
                    if (GlobalSettings.HasReceivedPersistedGlobalSettingsFromStreamDeck)
                    {
                        ImportGlobalSettings();
                    }

                    IsInitialized = true;
                }
            }
        }


        public static void AddSDConnection(SDConnection connectionToAdd)
        {
            lock (connectionLock)
            {
                // A connection already in the list is ignored, so adding the same one twice does
                // not register it twice.
                SDConnection? connectionToAddItem = connections.FirstOrDefault(x => (x == connectionToAdd));
                if (connectionToAddItem == null)
                {
                    connections.Add(connectionToAdd);
                    // Only the first connection becomes active and gets the device and deep-link
                    // handlers; later ones wait in the list.
                    if (activeConnection == null)
                    {
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.TRACE, $"BgScriptCtrl:AddSDConnection [Adding connection for {connectionToAdd.ContextId} to list and setting it as active connection]");
                        activeConnection = connectionToAdd;
                        AddStreamDeckEvents();
                    }
                    else
                    {
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.TRACE, $"BgScriptCtrl:AddSDConnection [Adding connection for {connectionToAdd.ContextId} to list. Active connection = {activeConnection.ContextId}]");
                    }
                }
            }
        }

        public static void RemoveSDConnection(SDConnection connectionToRemove)
        {
            lock (connectionLock)
            {
                SDConnection? connectionToRemoveItem = connections.FirstOrDefault(x => (x == connectionToRemove));
                if (connectionToRemoveItem != null)
                {
                    connections.Remove(connectionToRemoveItem);
                    // When the active connection goes away, the next one in the list takes over
                    // the handlers so events keep flowing.
                    if (activeConnection == connectionToRemoveItem)
                    {
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.TRACE, $"BgScriptCtrl:RemSDConnection [Removing connection for {connectionToRemove.ContextId} from list and removing it as active connection]");
                        RemoveStreamDeckEvents();
                        if (connections.Count > 0)
                        {
                            activeConnection = connections[0];
                            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.TRACE, $"BgScriptCtrl:RemSDConnection [Setting connection for {activeConnection.ContextId} as active connection]");
                            AddStreamDeckEvents();
                        }
                        else
                        {
                            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.TRACE, $"BgScriptCtrl:RemSDConnection [No more connections available]");
                            activeConnection = null;
                        }
                    }
                    else
                    {
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.TRACE, $"BgScriptCtrl:RemSDConnection [Removing connection for {connectionToRemove.ContextId} from list. Active connection = {activeConnection?.ContextId}]");
                    }
                }
            }
        }

        private static void AddStreamDeckEvents()
        {
            // Detaching first means a connection that is already subscribed never gets the same
            // handler twice.
            RemoveStreamDeckEvents();
            if (activeConnection != null)
            {
                activeConnection.OnDeepLinkReceived += Connection_OnDeepLinkReceived;
                activeConnection.OnDeviceDidConnect += Connection_OnDeviceDidConnect;
                activeConnection.OnDeviceDidDisconnect += Connection_OnDeviceDidDisconnect;
            }
        }

        private static void RemoveStreamDeckEvents()
        {
            if (activeConnection != null)
            {
                activeConnection.OnDeepLinkReceived -= Connection_OnDeepLinkReceived;
                activeConnection.OnDeviceDidConnect -= Connection_OnDeviceDidConnect;
                activeConnection.OnDeviceDidDisconnect -= Connection_OnDeviceDidDisconnect;
            }
        }

        private static void Connection_OnDeepLinkReceived(object? sender, SDEventReceivedEventArgs<DidReceiveDeepLink> e)
        {
            // to enable individual deeplink scripts to run
            for (int idx = 0; idx < GlobalSettings.globalSettings.backgroundScripts.Count; idx++)
            {
                try
                {
                    if (scripts.Count > idx)
                        scripts[idx].DeepLinkReceived(e.Event.Payload.Path, e.Event.Payload.Query, e.Event.Payload.Fragment);
                }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.ERROR, $"BgScriptCtrl:OnDeepLink [Exception: {ex}]");
                }
            }


        }

        private static void Connection_OnDeviceDidDisconnect(object? sender, SDEventReceivedEventArgs<DeviceDidDisconnect> e)
        {
            for (int idx = 0; idx < GlobalSettings.globalSettings.backgroundScripts.Count; idx++)
            {
                try
                {
                    if (scripts.Count > idx)
                        scripts[idx]?.DeviceDidDisConnect(e.Event.Device);
                }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.ERROR, $"BgScriptCtrl:OnDevDiscon [Exception: {ex}]");
                }
            }


        }

        private static void Connection_OnDeviceDidConnect(object? sender, SDEventReceivedEventArgs<DeviceDidConnect> e)
        {
            for (int idx = 0; idx < GlobalSettings.globalSettings.backgroundScripts.Count; idx++)
            {
                try
                {
                    if (scripts.Count > idx)
                        scripts[idx]?.DeviceDidConnect(e.Event.DeviceInfo);
                }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.ERROR, $"BgScriptCtrl:OnDevCon [Exception: {ex}]");
                }
            }
        }

        public static bool AreGlobalSettingsChanged()
        {
            bool result = false;
            List<string> diff = new List<string>();
            // Compares the running engines against the saved settings, logs every difference, and
            // applies them when any are found.
            int scriptCount = scripts?.Count ?? 0;
            int settingCount = GlobalSettings.globalSettings.backgroundScripts?.Count ?? 0;
            if (scriptCount != settingCount)
            {
                result = true;
                diff.Add($"count scripts=({scriptCount}) settings=({settingCount})");
            }

            // Only the shared range is compared item by item; a count mismatch alone already marks
            // the state as changed.
            int count = Math.Min(scriptCount, settingCount);
            for (int idx = 0; idx < count; idx++)
            {
                try
                {
                    string settingIn = Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[idx].InPort);
                    string settingOut = Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[idx].OutPort);
                    string settingPath = GlobalSettings.globalSettings.backgroundScripts[idx].ScriptPath;
                    bool settingIsActive = GlobalSettings.globalSettings.backgroundScripts[idx].IsActive;

                    if (scripts[idx].MidiIn != settingIn)
                    {
                        result = true;
                        diff.Add($"script {idx + 1} midiIn current=({scripts[idx].MidiIn}) settings=({settingIn})");
                    }
                    if (scripts[idx].MidiOut != settingOut)
                    {
                        result = true;
                        diff.Add($"script {idx + 1} midiOut current=({scripts[idx].MidiOut}) settings=({settingOut})");
                    }
                    if (scripts[idx].ScriptPath != settingPath)
                    {
                        result = true;
                        diff.Add($"script {idx + 1} scriptPath current=({scripts[idx].ScriptPath}) settings=({settingPath})");
                    }
                    if (scripts[idx].IsActive != settingIsActive)
                    {
                        result = true;
                        diff.Add($"script {idx + 1} isActive current=({scripts[idx].IsActive}) settings=({settingIsActive})");
                    }
                }
                catch (Exception ex)
                {
                    // A failure while comparing counts as a change, so the import below runs and
                    // can bring the engine back in line.
                    result = true;
                    diff.Add($"script {idx + 1} exception=({ex.GetType().Name}: {ex.Message})");
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.ERROR, $"BgScriptCtrl:GlblChanged [Exception: {ex}]");
                }
            }

            if (MyLogger.ShouldILogLevel2)
                MyLogger.Log(TracingLevel.TRACE, $"BgScriptCtrl:AreGlblChanged [changed=({result}) details=({(diff.Count == 0 ? "none" : string.Join("; ", diff))})]");

            // changes must actually be applied; otherwise the system stays in "changed" state forever
            if (result)
            {
                ImportGlobalSettings();
            }

            return result;
        }


        /// <summary>
        /// imports the background script settings from global settings 
        /// adds script engines: 
        ///   if the number of scripts doesnt match the number of script engines, new 
        ///   script engines are created and added as needed 
        ///   if the script type no longer matches the engine (javascript or c# script), the 
        ///   old engine is destroyed and a new one of the right type is created
        ///   inport, outport, script path and active state are then applied to the engine
        /// </summary>
        private static void ImportGlobalSettings()
        {
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.TRACE, $"BgScriptCtrl:GlblChanged []");

            // too many scripts downn -> set them to in active
            int settingCount = GlobalSettings.globalSettings.backgroundScripts.Count;
            // Extra engines are only deactivated, never removed, so indexes stay stable and the
            // engines can be reused if the count grows again.
            if (settingCount < (scripts?.Count ?? 0))
            {
                for (int idx = settingCount; idx < scripts.Count; idx++)
                {
                    try
                    {
                        scripts[idx].SetActiveState(false);
                    }
                    catch (Exception ex3)
                    {
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.ERROR, $"BgScriptCtrl:GlblChanged [Exception: {ex3}]");
                    }
                }
            }

            int count = Math.Min(settingCount, scripts.Count);

            // existing scripts either update or replace
            for (int idx = 0; idx < count; idx++)
            {
                try
                {
                    // Replaces the engine first if the file type changed, so the port, path and
                    // active updates below reach the right engine.
                    EnsureScriptEngine(idx);

                    if (scripts[idx].MidiIn != Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[idx].InPort) ||
                       scripts[idx].MidiOut != Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[idx].OutPort))
                    {
                        // Suppress port persistence while applying persisted settings into the engine.
                        // In rare cases (first launch/migration/race), Outport/Port enumeration may transiently fail and
                        // fall back to a backend default. Writing that fallback into GlobalSettings can wedge the system.
                        BeginSuppressPortSave(idx + 1);
                        try
                        {
                            scripts[idx].SetMidiPorts(
                                Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[idx].InPort),
                                Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[idx].OutPort));
                        }
                        finally
                        {
                            // The finally block lifts suppression even if SetMidiPorts throws, so
                            // later port changes from this script are saved again.
                            EndSuppressPortSave(idx + 1);
                        }
                    }

                    if (scripts[idx].ScriptPath != GlobalSettings.globalSettings.backgroundScripts[idx].ScriptPath)
                    {
                        scripts[idx].SetScriptSource(true, GlobalSettings.globalSettings.backgroundScripts[idx].ScriptPath, string.Empty);
                    }

                    if (scripts[idx].IsActive != GlobalSettings.globalSettings.backgroundScripts[idx].IsActive)
                    {
                        scripts[idx].SetActiveState(GlobalSettings.globalSettings.backgroundScripts[idx].IsActive);
                    }
                }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.ERROR, $"BgScriptCtrl:GlblChanged [Exception: {ex}]");
                }
            }

            // add new scripts as needed
            for (int idx = scripts.Count; idx < settingCount; idx++)
            {
                try
                {
                    scripts.Add(GetEngine(idx));
                    scripts[idx].HandleInitCommands(false);
                }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.ERROR, $"BgScriptCtrl:GlblChanged [Exception: {ex}]");
                    if (scripts.Count <= idx)
                        break;
                }
            }
        }


        private static void BackgroundScriptController_ScriptEngine_VariableChangedEvent(int scriptNumber, string name)
        {
            ScriptEngine_VariableChangedEvent?.Invoke(scriptNumber, name);
        }

        private static void BackgroundScriptController_ScriptEngine_GlobalVariableChangedEvent(int scriptNumber, string name)
        {
            ScriptEngine_VariableChangedEvent?.Invoke(scriptNumber, name);
        }

        // script port changed event handler from IScriptBase CLASSES
        // needs to persist the new settings value and notifiy PI
        private static void BackgroundScriptController_ScriptEngine_InputPortChangedEvent(int scriptNumber, string name)
        {
            // Script numbers start at 1; numbers outside the settings range are dropped without
            // saving or notifying.
            int idx = scriptNumber - 1;
            if (idx < 0 || idx >= (GlobalSettings.globalSettings.backgroundScripts?.Count ?? 0))
                return;

            // Saves only when not suppressed and the name really differs, but the property
            // inspector is notified either way.
            if (!IsPortSaveSuppressed(scriptNumber) && GlobalSettings.globalSettings.backgroundScripts[idx].InPort != name)
            {
                GlobalSettings.globalSettings.backgroundScripts[idx].InPort = name;
                if (activeConnection != null)
                {
                    GlobalSettings.SaveGlobalSettingsNoCallback(activeConnection);
                }
            }

            // An empty output name means only the input port changed.
            ScriptEngine_PortChangedEvent?.Invoke(scriptNumber, name, "");
        }

        // script port changed event handler from IScriptBase CLASSES
        // needs to persist the new settings value and notifiy PI
        private static void BackgroundScriptController_ScriptEngine_OutputPortChangedEvent(int scriptNumber, string name)
        {
            int idx = scriptNumber - 1;
            if (idx < 0 || idx >= (GlobalSettings.globalSettings.backgroundScripts?.Count ?? 0))
                return;

            if (!IsPortSaveSuppressed(scriptNumber) && GlobalSettings.globalSettings.backgroundScripts[idx].OutPort != name)
            {
                GlobalSettings.globalSettings.backgroundScripts[idx].OutPort = name;
                if (activeConnection != null)
                {
                    GlobalSettings.SaveGlobalSettingsNoCallback(activeConnection);
                }
            }
            // An empty input name means only the output port changed.
            ScriptEngine_PortChangedEvent?.Invoke(scriptNumber, "", name);
        }


        /// <summary>
        ///     Ensure the script engine at index idx supports the given script path.
        ///     Returns the (now) correct IScriptEngineBase instance for idx.
        /// </summary>
        private static IScriptEngineBase EnsureScriptEngine(int idx)
        {
            // The decision rests only on a ".js" extension in any letter case; every other path,
            // empty ones included, gets the C# engine.
            if (IsJavascript(GlobalSettings.globalSettings.backgroundScripts[idx].ScriptPath))
            {
                // JS script required
                if (scripts[idx] is not StreamDeck_Midi.ScriptJint.ScriptEngine_JavaScript)
                {
                    // Handlers are detached before disposing so the old engine can no longer send
                    // events for this slot.
                    DetachScriptEngineEvents(scripts[idx]);
                    scripts[idx]?.Dispose();
                    scripts[idx] = GetEngine(idx);
                    // A replaced engine gets the same init call as a newly added one.
                    scripts[idx].HandleInitCommands(false);
                }
            }
            else
            {
                // C# script required
                if (scripts[idx] is not ScriptEngine_midiScript)
                {
                    DetachScriptEngineEvents(scripts[idx]);
                    scripts[idx]?.Dispose();
                    scripts[idx] = GetEngine(idx);
                    scripts[idx].HandleInitCommands(false);
                }
            }

            return scripts[idx];
        }


        /// <summary>
        ///     Attaches all event handlers to the given script engine instance.
        ///     Called every time a new script engine is created or inserted.
        /// </summary>
        private static void AttachScriptEngineEvents(IScriptEngineBase script)
        {
            if (script != null)
            {
                script.ScriptEngine_MessageChangedEvent += BackgroundScriptController_ScriptEngine_MessageChangedEvent;
                script.ScriptEngine_InputPortChangedEvent += BackgroundScriptController_ScriptEngine_InputPortChangedEvent;
                script.ScriptEngine_OutputPortChangedEvent += BackgroundScriptController_ScriptEngine_OutputPortChangedEvent;
                script.ScriptEngine_GlobalVariableChangedEvent += BackgroundScriptController_ScriptEngine_GlobalVariableChangedEvent;
                script.ScriptEngine_VariableChangedEvent += BackgroundScriptController_ScriptEngine_VariableChangedEvent;
            }
            // This log line reads script.ScriptNumber outside the null check, so script must not
            // be null when level-2 logging is on.
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.TRACE, $"BgScriptCtrl:AttachScriptEngineEvents [attached for script: {script.ScriptNumber} ({script.GetType().Name})]");
        }


        /// <summary>
        ///     Detaches all event handlers from the given script engine instance.
        ///     Must be called before disposing a script engine to prevent memory leaks and dead callbacks.
        /// </summary>
        private static void DetachScriptEngineEvents(IScriptEngineBase script)
        {
            // important since the individual scripts can send events after they have closed, which leads to invalid events for the plugin
            // since the remove the scripts from the list, the events crash the plugin until it is restarted
            if (script != null)
            {
                script.ScriptEngine_MessageChangedEvent -= BackgroundScriptController_ScriptEngine_MessageChangedEvent;
                script.ScriptEngine_InputPortChangedEvent -= BackgroundScriptController_ScriptEngine_InputPortChangedEvent;
                script.ScriptEngine_OutputPortChangedEvent -= BackgroundScriptController_ScriptEngine_OutputPortChangedEvent;
                script.ScriptEngine_GlobalVariableChangedEvent -= BackgroundScriptController_ScriptEngine_GlobalVariableChangedEvent;
                script.ScriptEngine_VariableChangedEvent -= BackgroundScriptController_ScriptEngine_VariableChangedEvent;
            }
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.TRACE, $"BgScriptCtrl:DetachScriptEngineEvents [detached for script: {script.ScriptNumber} ({script.GetType().Name})]");
        }

        /// <summary>
        ///     Creates and returns the appropriate script engine for the given script index,
        ///     based on whether the script path is JavaScript or a C# script file.
        /// </summary>
        private static IScriptEngineBase GetEngine(int idx)
        {
            IScriptEngineBase result;
            // Both engine types get a 1-based number, the name "BackgroundScript" plus that
            // number, and the ports, path and active state from settings.
            if (IsJavascript(GlobalSettings.globalSettings.backgroundScripts[idx].ScriptPath))
            {
                result = new StreamDeck_Midi.ScriptJint.ScriptEngine_JavaScript(
                    idx + 1,
                    $"BackgroundScript{idx + 1}",
                    Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[idx].InPort),
                    Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[idx].OutPort),
                    true,
                    GlobalSettings.globalSettings.backgroundScripts[idx].ScriptPath,
                    string.Empty,
                    -1,
                    -1,
                    GlobalSettings.globalSettings.backgroundScripts[idx].IsActive,
                    true,
                    "",
                    "",
                    null
                );
            }
            else
            {
                result = new ScriptEngine_midiScript(
                    idx + 1,
                    $"BackgroundScript{idx + 1}",
                    Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[idx].InPort),
                    Tools.GetPort(GlobalSettings.globalSettings.backgroundScripts[idx].OutPort),
                    true,
                    GlobalSettings.globalSettings.backgroundScripts[idx].ScriptPath,
                    string.Empty,
                    -1,
                    -1,
                    GlobalSettings.globalSettings.backgroundScripts[idx].IsActive,
                    true,
                    ""
                );
            }


            // Every engine made here is wired to this controller, so callers must detach it before
            // they drop or dispose it.
            AttachScriptEngineEvents(result);

            return result;
        }

        private static bool IsJavascript(string path) =>
            string.Equals(Path.GetExtension(path), ".js", StringComparison.OrdinalIgnoreCase);


        /// <summary>
        ///     setters for port and active state, since active script may be c# or JS  (or maybe something else)
        ///     
        /// </summary>
        public static void SetMidiPorts(int idx, string midiIn, string midiOut)
        {
            // An index out of range or a failing engine is ignored without logging.
            try
            {
                scripts[idx].SetMidiPorts(midiIn, midiOut);
            }
            catch
            {
            }

        }

        public static void SetActiveState(int idx, bool isActive)
        {
            try
            {
                scripts[idx].SetActiveState(isActive);
            }
            catch
            {
            }

        }

        // used to inform the plugin of a new message from the code
        private static void BackgroundScriptController_ScriptEngine_MessageChangedEvent(int scriptNumber, string message, bool showMessage)
        {
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.TRACE, $"BgScriptCtrl:MsgChanged [scriptNumber=({scriptNumber}), showMessage=({showMessage}), message=({message})]");

            ScriptEngine_MessageChangedEvent?.Invoke(scriptNumber, message, showMessage);
        }


        // returns the present value of the message text in the script
        // used eg for init
        public static string GetMessage(int scriptNumber, out bool showMessage)
        {
            try
            {
                // Expects a 1-based number; an invalid one returns an empty message with
                // showMessage set to false instead of throwing.
                showMessage = scripts[scriptNumber - 1].ShowMessage;
                return scripts[scriptNumber - 1].ScriptMessage;
            }

            catch
            {
                showMessage = false;
                return string.Empty;
            }
        }
        public static List<string> GetAllReferencedVariables(string contextID, int ScriptNumber)
        {
            try
            {

                // Expects a 1-based number; on any failure an empty list is returned and the error
                // is logged.
                return scripts[ScriptNumber - 1].GetAllReferencedVariables(contextID);
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.ERROR, $"BgScriptCtrl:GetAllRefVars [Exception: {ex}]");
                return new List<string>();
            }

        }

        public static void Cleanup()
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.TRACE, $"BgScriptCtrl:CleanUp");


            // Stream Deck events are unhooked and engine handlers detached before disposing, so no
            // callback reaches an engine that is being torn down.
            RemoveStreamDeckEvents();

            for (int i = 0; i < scripts.Count; i++)
            {
                try { DetachScriptEngineEvents(scripts[i]); } catch { }
            }

            foreach (IScriptEngineBase script in scripts)
            {
                script.Dispose();
            }
            // activeConnection and IsInitialized are not reset here; only the lists are cleared.
            scripts.Clear();
            connections.Clear();
        }

        public delegate void ScriptEngine_MessageChanged(int scriptnumber, string message, bool showMessage);
        public delegate void ScriptEngine_PortChanged(int scriptnumber, string input, string output);
        public delegate void ScriptEngine_VariableChanged(int scriptnumber, string name);

    }

}
