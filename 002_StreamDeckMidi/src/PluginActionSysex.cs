using BarRaider.SdTools;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Wrappers;
using Midi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeck_Midi.Actions.ContentSaver;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Throttler;

namespace StreamDeck_Midi
{
  [PluginActionId("se.torrenia.midi.sysex")]
  public class PluginActionSysex : KeypadBase
  {
    private class PluginSettings
    : SettingsHandler
    , ILogSettings
    {
      public static PluginSettings CreateDefaultSettings()
      {
        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, "Sysex:PluginSettings");
        PluginSettings instance = new PluginSettings
        {
          selectedMidiOutPort = MidiController.MidiOutDefaultPort,
          sysextextarea = "F0 F7",
          sysextextareaoff = "F0 F7",
          buttonTypePush = true,
          buttonTypeToggle = false,
          showoffsysex = false
        };
        return instance;
      }

      [JsonProperty(PropertyName = "i9")]
      public bool ShowNewVersionMessage { get; set; }
      [JsonProperty(PropertyName = "i9h")]
      public string versionMessage { get; set; }

      [CanBeEmpty]
      [DelayedSave]
      [JsonProperty(PropertyName = "xt")]
      public string sysextextarea { get; set; }
      [DoNotSave]
      [JsonProperty(PropertyName = "mo")]
      public List<DisplayMidiItem> MidiOutPort { get; set; }
      [JsonProperty(PropertyName = "smo")]
      public string selectedMidiOutPort { get; set; }
      [JsonProperty(PropertyName = "sox")]
      public bool showoffsysex { get; set; }
      [JsonProperty(PropertyName = "btp")]
      public bool buttonTypePush { get; set; }
      [JsonProperty(PropertyName = "btt")]
      public bool buttonTypeToggle { get; set; }
      [CanBeEmpty]
      [DelayedSave]
      [JsonProperty(PropertyName = "xto")]
      public string sysextextareaoff { get; set; }
      [DoNotSave]
      [JsonProperty(PropertyName = "xl")]
      public string sysexlabel1 { get; set; }

      [JsonProperty(PropertyName = "el")]
      public bool enableLogging { get; set; }
      [DoNotSave]
      [JsonProperty(PropertyName = "id")]
      public string LogID { get; set; }
    }

    private class PluginSettings_Old
    {
      public static PluginSettings_Old CreateDefaultSettings()
      {
        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, "Sysex:PluginSettings_Old");
        PluginSettings_Old instance = new PluginSettings_Old
        {
          selectedMidiOutPort = MidiController.MidiOutDefaultPort,
          sysextextarea = "F0 F7",
          sysextextareaoff = "F0 F7",
          buttonTypePush = true,
          buttonTypeToggle = false,
          showoffsysex = false
        };
        return instance;
      }

      [DelayedSave]
      [CanBeEmpty]
      [JsonProperty(PropertyName = "sysextextarea")]
      public string sysextextarea { get; set; }
      [JsonProperty(PropertyName = "MidiOutPort")]
      public List<DisplayMidiItem> MidiOutPort { get; set; }
      [JsonProperty(PropertyName = "selectedMidiOutPort")]
      public string selectedMidiOutPort { get; set; }
      [JsonProperty(PropertyName = "showoffsysex")]
      public bool showoffsysex { get; set; }
      [JsonProperty(PropertyName = "buttonTypePush")]
      public bool buttonTypePush { get; set; }
      [JsonProperty(PropertyName = "buttonTypeToggle")]
      public bool buttonTypeToggle { get; set; }
      [DelayedSave]
      [CanBeEmpty]
      [JsonProperty(PropertyName = "sysextextareaoff")]
      public string sysextextareaoff { get; set; }
      [JsonProperty(PropertyName = "sysexlabel1")]
      public string sysexlabel1 { get; set; }
      [JsonProperty(PropertyName = "enableLogging")]
      public bool enableLogging { get; set; }
      [CanBeEmpty]
      [JsonProperty(PropertyName = "showPopupWindow")]
      public string showPopupWindow { get; set; }
    }

    private PluginSettings settings;
    private string CurrentVersion;

    private int Row;
    private int Column;
    private string ButtonPosition;
    private bool IsInMultiAction;

    bool NewInstance = false;
    bool IsVisibleInPropertyInspector = false;
    bool ConstructorRunning = false;

    private Throttler.StateThrottler stateThrottler;
    private Midi.Connection midiConnection;
    private SettingsTools settingsTools;
    private string MidiIn
    {
      get
      {
        return MidiController.NoMidiInput;
      }
    }
    private string MidiOut
    {
      get
      {
        return Tools.GetPort(settings.selectedMidiOutPort!);
      }
    }

    #region Public Methods

    public PluginActionSysex(SDConnection connection, InitialPayload payload)
    : base(connection, payload)
    {
      try
      {
        ConstructorRunning = true;
        CurrentVersion = payload.DeviceInfo.Plugin.Version;
        MyLogger.LogFirstStart(payload, "Midi");

        Tools.SetPosition(payload, ref Row, ref Column, ref IsInMultiAction, ref ButtonPosition);

        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Sysex:Constructor start [{connection.ContextId} {ButtonPosition}");

        var stopwatch = new Stopwatch();
        stopwatch.Start();

        GlobalSettings.Initialize(connection);
        Throttle.ReportConstructor();
        VersionController.Initialize();
        StreamDeck_Midi.Script.BackgroundScriptController.AddSDConnection(connection);

        bool needsToSaveSettings = false;
        if (payload.Settings == null || payload.Settings.Count == 0)
        {
          settings = PluginSettings.CreateDefaultSettings();
          settings.contextId = connection.ContextId;
          NewInstance = true;
        }
        else
        {
          settings = payload.Settings.ToObject<PluginSettings>();
          settings.contextId = connection.ContextId;
          // A null selectedMidiOutPort after reading the short keys means the payload was stored
          // under the long property names of PluginSettings_Old, so conversion is tried.
          if (settings.selectedMidiOutPort == null)
          {
            needsToSaveSettings = ConvertOldSettings(payload);
          }

          // Stored settings with neither button type set fall back to push mode, with the off
          // message reset to "F0 F7" and hidden.
          if (!settings.buttonTypePush && !settings.buttonTypeToggle)
          {
            settings.buttonTypePush = true;
            settings.sysextextareaoff = "F0 F7";
            settings.showoffsysex = false;
          }
          GlobalSettings.SetExistingButtonsPresent();
        }
        // Global settings that arrived before this instance was built are applied once here,
        // before subscribing. constructorcall is true, so no reconnect happens yet; ConnectMidi
        // below opens the port once, after migration.
        if (GlobalSettings.IsReceived) GlobalSettingsChanged(true);
        GlobalSettings.GlobalSettingsChangedEvent += GlobalSettingsChanged;
        stateThrottler = new StateThrottler(connection, ButtonPosition);
        // This must run before ConnectMidi, because MidiOut resolves the port from
        // selectedMidiOutPort and the old "_::" prefix has to be rewritten first.
        MigrateSettings();
        ConnectMidi();
        settingsTools = new SettingsTools(settings, Connection.ContextId, "Sysex");
        // The push button has one message, and the toggle has two. This label keeps the panel text
        // in line with the mode.
        settings.sysexlabel1 = settings.buttonTypePush ? "Sysex message" : "Sysex message 1";
        if (needsToSaveSettings) SaveSettings();
        AddStreamDeckEvents();

        stopwatch.Stop();
        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Sysex:Constructor end [{connection.ContextId} - {ButtonPosition} Elapsed:{stopwatch.Elapsed.TotalMilliseconds.ToString(CultureInfo.CurrentCulture)} ms]");
        Throttle.ReportConstructorEnd();
      }
      catch (Exception e)
      {
        MyLogger.Log(TracingLevel.FATAL, $"Sysex:Constructor [{Connection.ContextId}:Exception:{e}]");
      }
      // This is outside the try, so the flag is cleared even when the constructor throws.
      // Otherwise, propertyInspectorPresent requests would be ignored from then on.
      ConstructorRunning = false;
    }

    private void MigrateSettings()
    {
      // A port name containing "_::" is rewritten to the "Plugin-Internal Port " form. Names
      // without it, or a null name, are left unchanged.
      if (settings.selectedMidiOutPort?.Contains("_::") ?? false
      )
      {
        settings.selectedMidiOutPort = settings.selectedMidiOutPort.Replace("_::", "Plugin-Internal Port ");
      }
    }

    private void ConnectMidi()
    {
      // Any existing connection is released first, so re-selecting a port never leaves two
      // connections or two PortChangedEvent subscriptions alive.
      if (midiConnection != null) DisconnectMidi();
      if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Sysex:ConnectMidi [{Connection.ContextId} connecting {MidiIn}/{MidiOut}]");
      midiConnection = new Connection(Connection.ContextId, MidiIn, MidiOut, true);
      midiConnection.MidiPorts_StateChangedEvent += PortChangedEvent;
      if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Sysex:ConnectMidi [{Connection.ContextId} connected {MidiIn}/{MidiOut}]");
    }

    private void DisconnectMidi()
    {
      if (midiConnection != null)
      {
        string oldMidiIn = midiConnection.MidiIn;
        string oldMidiOut = midiConnection.MidiOut;
        // Unsubscribe before Dispose so a port change raised during teardown does not reach this
        // instance.
        midiConnection.MidiPorts_StateChangedEvent -= PortChangedEvent;
        midiConnection.Dispose();
        midiConnection = null;
        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Sysex:DisconnectMidi [{Connection.ContextId} disconnected {oldMidiIn}/{oldMidiOut}]");
      }
    }

    /// <summary>
    /// Returns true only when the old layout held a port. The caller then saves, so the short keys
    /// replace the long ones in storage.
    /// </summary>
    private bool ConvertOldSettings(InitialPayload payload)
    {
      bool needsToSaveSettings = false;
      PluginSettings_Old oldSettings = payload.Settings.ToObject<PluginSettings_Old>();
      if (oldSettings.selectedMidiOutPort != null)
      {
        // Start from defaults so values the old layout lacks (version message, log ID) get default
        // values. Old fields with no counterpart, such as showPopupWindow, are dropped.
        settings = PluginSettings.CreateDefaultSettings();
        settings.contextId = Connection.ContextId;
        settings.buttonTypePush = oldSettings.buttonTypePush;
        settings.buttonTypeToggle = oldSettings.buttonTypeToggle;
        settings.enableLogging = oldSettings.enableLogging;
        // ToList gives the new settings their own list instead of sharing the old one. A null old
        // list stays null.
        settings.MidiOutPort = oldSettings.MidiOutPort?.ToList();
        settings.selectedMidiOutPort = oldSettings.selectedMidiOutPort;
        settings.showoffsysex = oldSettings.showoffsysex;
        settings.sysexlabel1 = oldSettings.sysexlabel1;
        settings.sysextextarea = oldSettings.sysextextarea;
        settings.sysextextareaoff = oldSettings.sysextextareaoff;
        needsToSaveSettings = true;
      }
      return needsToSaveSettings;
    }

    private void AddStreamDeckEvents()
    {
      // Removing first makes this idempotent, so calling it twice never attaches a handler twice.
      RemoveStreamDeckEvents();
      Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear += StreamDeckConnection_OnPropertyInspectorDidDisappear;
      Connection.OnSendToPlugin += streamDeckConnection_OnSendToPlugin;
    }

    private void RemoveStreamDeckEvents()
    {
      Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear -= StreamDeckConnection_OnPropertyInspectorDidDisappear;
      Connection.OnSendToPlugin -= streamDeckConnection_OnSendToPlugin;
    }

    private void GlobalSettingsChanged(bool constructorcall = false)
    {
      bool somethingChanged = false;
      bool midiConnectionChanged = false;
      // Only a freshly created key adopts the port last chosen on any sysex key. NewInstance is
      // cleared at the end, so this happens at most once per instance.
      if (NewInstance)
      {
        if (settings.selectedMidiOutPort != GlobalSettings.globalSettings.selectedSysexMidiOutPort)
        {
          somethingChanged = true;
          midiConnectionChanged = true;
          settings.selectedMidiOutPort = GlobalSettings.globalSettings.selectedSysexMidiOutPort;
          if (IsVisibleInPropertyInspector) PrepareMidiOutPort();
        }
      }
      // A "GlobalPort_" selection resolves through Tools.GetPort to a concrete port that global
      // settings can change. A reconnect is needed only when that resolution differs from the port
      // in use.
      if ((settings.selectedMidiOutPort?.StartsWith("GlobalPort_") ?? false)
      && MidiOut != midiConnection?.MidiOut)
      {
        midiConnectionChanged = true;
        somethingChanged = true;
      }
      // During construction the reconnect is skipped, because the constructor opens the connection
      // itself right after.
      if (midiConnectionChanged && !constructorcall)
      {
        ConnectMidi();
      }
      if (somethingChanged && IsVisibleInPropertyInspector)
      {
        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Sysex:GlobalSettingsChanged [{Connection.ContextId} - selectedMidiOutPort({settings.selectedMidiOutPort})]");
        SendToPI();
      }
      NewInstance = false;
    }

    private void streamDeckConnection_OnSendToPlugin(object sender, SDEventReceivedEventArgs<SendToPlugin> e)
    {
      // Plugin messages reach every instance on the connection, so only those addressed to this
      // key's context are handled.
      if (e.Event.Context == Connection?.ContextId)
      {
        var List = e.Event.Payload.Children().ToList();
        foreach (JToken t in List)
        {
          var jp = (JProperty)t;
          string FunctionName = jp.Name;
          string Value = jp.Value.ToObject<string>();

          if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Sysex:OnSendToPlugin [{Connection?.ContextId} {Value}]");
          if (FunctionName == "ViewLog")
          {
            IsVisibleInPropertyInspector = true;
            MyLogger.OpenLogFile();
          }
          else if (FunctionName == "ClearLog")
          {
            IsVisibleInPropertyInspector = true;
            MyLogger.ClearLogFile();
          }
          else if (FunctionName == "UploadLog")
          {
            IsVisibleInPropertyInspector = true;
            // This blocks the event handler until the upload finishes and its callbacks have run.
            FileStorage.UploadLogFileAsync(Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait();
          }
          else if (FunctionName == "Copy")
          {
            if (Value == "id")
            {
              TextCopy.ClipboardService.SetText(GlobalSettings.globalSettings.LogID!);
            }
          }
          else if (FunctionName == "LogFileInformation")
          {
            IsVisibleInPropertyInspector = true;
            SendPopupWindowToPI("LogFileInformation.html");
          }
          else if (FunctionName == "ok")
          {
            GlobalSettings.SetAcknowledgedVersionNumber(Connection!);
            settings.versionMessage = string.Empty;
            ShowHideThings();
            SendToPI();
          }
          else if (Value == "propertyInspectorPresent")
          {
            // Requests that arrive before the constructor ends or before global settings are
            // received are ignored. Sending then would push incomplete data to the panel.
            if (!ConstructorRunning && settings != null && GlobalSettings.IsReceived)
            {
              if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Sysex:OnSendToPlugin [{Connection?.ContextId} propertyInspectorPresent, sending data]");
              IsVisibleInPropertyInspector = true;
              // NewsToDisplay may yield an empty path. SendPopupWindowToPI ignores that case.
              SendPopupWindowToPI(GlobalSettings.NewsToDisplay(CurrentVersion, Connection));
              PrepareThings();
              SaveSettings();
            }
          }
        }
      }
    }

    private void ShowHideThings()
    {
      settings.ShowNewVersionMessage = GlobalSettings.CheckIfUpdatedVersionIsAvailable(CurrentVersion, out string newVersionMessage);
      settings.versionMessage = settings.ShowNewVersionMessage ? newVersionMessage : string.Empty;
      settings.sysexlabel1 = settings.buttonTypePush ? "Sysex message" : "Sysex message 1";
      // The off-message field is shown exactly when the key is a toggle.
      settings.showoffsysex = settings.buttonTypeToggle;
    }

    private void StreamDeckConnection_OnPropertyInspectorDidDisappear(object sender, SDEventReceivedEventArgs<BarRaider.SdTools.Communication.SDEvents.PropertyInspectorDidDisappearEvent> e)
    {
      if (e.Event.Context == Connection?.ContextId)
      {
        MyLogger.Log(TracingLevel.DEBUG, $"Sysex:OnPIDidDisappear [{Connection?.ContextId}]");
        IsVisibleInPropertyInspector = false;

        // Edits held back by DelayedSave (the message text areas) are written when the panel
        // closes.
        if (settingsTools.PendingSave()) SaveSettings();
      }
    }

    private void PrepareThings(bool sendToPI = false)
    {
      PrepareDropDowns();
      PrepareLoggingCheckbox();
      ShowHideThings();
      if (sendToPI) SendToPI();
    }

    private void PortChangedEvent(string port, bool isInput, bool portExists)
    {
      if (IsVisibleInPropertyInspector)
      {
        PrepareMidiOutPort();
        SendToPI();
      }
    }

    public override void KeyPressed(KeyPayload payload)
    {
      if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Sysex:KeyPressed [{Connection.ContextId}]");
      bool Success = false;
      if (settings.buttonTypePush)
      {
        // In push mode, the off message is never sent. The state is forced to 0 on both press and
        // release.
        Success = midiConnection.Send_SysEx(settings.sysextextarea!);
        stateThrottler.SetState(false);
      }
      else
      {
        // State 0 means the toggle is currently off. The press sends the on message and moves to
        // state 1; a press in state 1 sends the off message.
        if (payload.State == 0)
        {
          Success = midiConnection.Send_SysEx(settings.sysextextarea!);
          stateThrottler.SetState(true);
        }
        else
        {
          Success = midiConnection.Send_SysEx(settings.sysextextareaoff!);
          stateThrottler.SetState(false);
        }
      }

      // Send failures, for example a bad hex string or a missing port, only show the alert icon on
      // the key. Nothing is retried.
      if (!Success)
      {
        Connection?.ShowAlert();
      }
    }

    public override void KeyReleased(KeyPayload payload)
    {
      if (settings.buttonTypePush)
      {
        stateThrottler.SetState(false);
      }
    }

    public override void OnTick() { }

    public override void ReceivedSettings(ReceivedSettingsPayload payload)
    {
      bool saveGlobalSettings = false;
      bool midiOutPortChanged = false;
      IsVisibleInPropertyInspector = true;
      var changedProperties = settings.EnumerateChangedProperties(payload.Settings);
      // If nothing differs from the current settings, there is nothing to save or reconnect.
      if (changedProperties.Count == 0) return;

      foreach (var property in changedProperties)
      {
        var name = property.Name;
        var value = property.Value.ToObject<string>();

        switch (name)
        {
          case "smo":
            {
              if (settings.HandleSetting(name, value, out _))
              {
                midiOutPortChanged = true;
                // The chosen port is also stored globally, so the next newly added sysex key
                // starts with it. Global settings are saved only when the value actually differs.
                if (value != GlobalSettings.globalSettings.selectedSysexMidiOutPort)
                {
                  GlobalSettings.globalSettings.selectedSysexMidiOutPort = value;
                  saveGlobalSettings = true;
                }
              }
            }
            break;
          case "el":
            {
              if (settings.HandleSetting(name, value, out _))
              {
                // Logging is switched through a trigger file on disk rather than only in memory.
                if (settings.enableLogging)
                {
                  MyLogger.CreateLogTriggerFile();
                }
                else
                {
                  MyLogger.DeleteLogTriggerFile();
                }
              }
            }
            break;
          default:
            {
              // When HandleSetting returns false, delayedSave is cleared, so a pending save below
              // is not held back.
              if (!settings.HandleSetting(name, value, out _)) settings.delayedSave = false;
            }
            break;
        }
      }
      // The reconnect happens once, after all changes are applied, so the new port uses the
      // settings as they end up.
      if (midiOutPortChanged) ConnectMidi();
      if (settings.pendingSave)
      {
        // Only do the below if there isn't delayed changes
        if (!settings.delayedSave)
        {
          ShowHideThings();
          SaveSettings();
        }
      }
      if (saveGlobalSettings) SaveGlobalSettings();
    }

    public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload)
    {
      GlobalSettings.ReceivedGlobalSettings(payload);
    }

    private void PrepareDropDowns()
    {
      PrepareMidiOutPort();
    }

    private void PrepareLoggingCheckbox()
    {
      // The checkbox always mirrors the logger's actual state, not the stored value, so an
      // external change to logging shows up correctly.
      settings.enableLogging = MyLogger.ShouldILog;
      // LogID is HTML for display only. It is marked DoNotSave, so it is not kept in stored
      // settings.
      settings.LogID = settings.LogID = $"<span class='ts-highlight4'>{GlobalSettings.globalSettings.LogID}</span>";
    }

    private void PrepareMidiOutPort()
    {
      // GetOutPortList may return a different selection than the one passed in, for example when
      // the saved port is no longer listed. The returned value replaces it.
      settings.selectedMidiOutPort = Tools.GetOutPortList(out List<DisplayMidiItem> ports, settings.selectedMidiOutPort, false);
      settings.MidiOutPort = ports;
    }

    private Task SaveSettings()
    {
      if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"Sysex:SaveSettings [{Connection.ContextId} saving settings]");
      try
      {
        // Dynamic, display-only content is removed before serialization and restored afterwards.
        // The stored settings then exclude it, while the copy sent to the panel still has it.
        settings.SaveDynamicContent();
        var t = Connection.SetSettingsAsync(JObject.FromObject(settings));
        settings.RestoreDynamicContent();
        SendToPI();
        return t;
      }
      catch { }
      return Task.CompletedTask;
    }

    private Task SendToPI()
    {
      if (IsVisibleInPropertyInspector)
      {
        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Sysex:SendToPI [{Connection.ContextId} sending settings]");
        return Connection.SendToPropertyInspectorAsync(JObject.FromObject(settings));
      }
      else return Task.CompletedTask;
    }

    private void SendPopupWindowToPI(string popupWindowPath)
    {
      // An empty or null path means there is no popup. The popup is also skipped when the panel is
      // not open.
      if (IsVisibleInPropertyInspector && !string.IsNullOrEmpty(popupWindowPath))
      {
        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"Sysex:SendPopupWindowToPI [{Connection.ContextId} {popupWindowPath}]");
        Connection.SendToPropertyInspectorAsync(new JObject {
  { "action", "showPopupWindow" },
  { "path", popupWindowPath }
});
      }
    }

    private Task SaveGlobalSettings()
    {
      return GlobalSettings.SaveGlobalSettings(Connection);
    }

    public override void SecondActivation()
    {
      if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Sysex:SecondActivation [{Connection.ContextId}]");
    }

    public override void Dispose()
    {
      if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"Sysex:Dispose [{Connection.ContextId}]");
      // This is cleared first so no later step in teardown pushes data to a panel.
      IsVisibleInPropertyInspector = false;
      StreamDeck_Midi.Script.BackgroundScriptController.RemoveSDConnection((SDConnection)Connection);
      GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;
      // The wait ensures any delayed edits are written before the MIDI connection and throttler
      // are disposed.
      if (settingsTools.PendingSave()) SaveSettings().Wait();
      midiConnection.Dispose();
      stateThrottler.Dispose();
      RemoveStreamDeckEvents();
    }
    #endregion
  }
}
