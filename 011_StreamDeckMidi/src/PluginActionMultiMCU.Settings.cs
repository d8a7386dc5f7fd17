/*
 * Provides the settings accessors and lifecycle plumbing for the multi-MCU encoder action. A set
 * of reflection helpers reads and writes indexed settings properties named "{prop}_{idx}" on
 * PluginSettings_MultiMCU; when such a property cannot be used, they log an error, and the getters
 * fall back to an empty list or false. Changes to Mackie layout files rebuild the property
 * inspector dropdowns while the inspector is open, then force a display refresh. Dispose detaches
 * the action from shared controllers and events, cancels its background tokens and disconnects
 * MIDI before disposing the connection. SaveSettings sets dynamic content aside while serializing,
 * restores it afterwards and pushes the settings to the property inspector.
 */
using Newtonsoft.Json.Linq;
using StreamDeckLogger;
using System.IO;
using System.Reflection;

namespace StreamDeck_Midi
{
    public partial class PluginActionMultiMCU : BarRaider.SdTools.EncoderBase
    {
        /// <summary>
        /// Builds the property name from both arguments, so prop "Area" with idx 3 reads "Area_3"
        /// from the current settings. A missing property makes GetProperty return null, and the
        /// GetValue call then throws; the catch logs this and returns an empty list. A property
        /// that exists but does not hold a List&lt;DisplayMidiItem&gt; gives null through the "as"
        /// cast, without any log entry.
        /// </summary>
        private List<DisplayMidiItem>? GL(string prop, int idx)
        {
            try
            {
                Type settingsType = typeof(PluginSettings_MultiMCU);
                PropertyInfo propertyInfo = settingsType.GetProperty($"{prop}_{idx}");
                return propertyInfo.GetValue(settings) as List<DisplayMidiItem>;
            }
            catch (Exception)
            {
                MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"MultiMCU:GSV [{connection.ContextId} Unknown property: {prop}_{idx}]");
                return [];
            }
        }

        /// <summary>
        /// Uses the same "{prop}_{idx}" lookup as GL. A missing property, or one whose type does
        /// not accept the list, throws; the catch logs it, and settings stays unchanged.
        /// </summary>
        private void SL(string prop, int idx, List<DisplayMidiItem> value)
        {
            try
            {
                Type settingsType = typeof(PluginSettings_MultiMCU);
                PropertyInfo propertyInfo = settingsType.GetProperty($"{prop}_{idx}");
                propertyInfo.SetValue(settings, value);
            }
            catch (Exception)
            {
                MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"MultiMCU:GSV [{connection.ContextId} Unknown property: {prop}_{idx}]");
            }
        }

        /// <summary>
        /// String counterpart of SL. The value is only assignable to a string-typed property; any
        /// other failure is logged and ignored.
        /// </summary>
        private void SSV(string prop, int idx, string value)
        {
            try
            {
                Type settingsType = typeof(PluginSettings_MultiMCU);
                PropertyInfo propertyInfo = settingsType.GetProperty($"{prop}_{idx}");
                propertyInfo.SetValue(settings, value);
            }
            catch (Exception)
            {
                MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"MultiMCU:SSV [{connection.ContextId} Unknown property: {prop}_{idx}]");
            }
        }

        /// <summary>
        /// The "as bool?" cast unboxes a stored bool. A null or non-bool value becomes false
        /// through GetValueOrDefault, and a missing property also yields false through the catch,
        /// so callers cannot tell these cases apart.
        /// </summary>
        private bool GBV(string prop, int idx)
        {
            try
            {
                Type settingsType = typeof(PluginSettings_MultiMCU);
                PropertyInfo propertyInfo = settingsType.GetProperty($"{prop}_{idx}");
                return (propertyInfo.GetValue(settings) as bool?).GetValueOrDefault();
            }
            catch (Exception)
            {
                MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"MultiMCU:GBV [{connection.ContextId} Unknown property: {prop}_{idx}]");
                return false;
            }
        }

        /// <summary>
        /// Boolean counterpart of SSV. Failures are logged and leave settings unchanged.
        /// </summary>
        private void SBV(string prop, int idx, bool value)
        {
            try
            {
                Type settingsType = typeof(PluginSettings_MultiMCU);
                PropertyInfo propertyInfo = settingsType.GetProperty($"{prop}_{idx}");
                propertyInfo.SetValue(settings, value);
            }
            catch (Exception)
            {
                MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"MultiMCU:SBV [{connection.ContextId} Unknown property: {prop}_{idx}]");
            }
        }

        /// <summary>
        /// Here is where we get the current value of the MIDI controller to display
        /// </summary>
        private void ShowValue(bool forceupdate = false, int ticks = 0, bool sendFailed = false, bool selectedChannelUnknown = false)
        {
            // Passes the action's pressed, rotating, position and selector state, together with
            // the call flags, to multi_common, which does the actual display work.
            multi_common.ShowValue(isPressed, isRotating, ButtonPosition, forceupdate, ticks, sendFailed, selectedChannelUnknown, isSelector);
        }

        /// <inheritdoc cref="MCUFileController.FilesChanged" />
        private void MCUFileController_FilesChangedEvent(WatcherChangeTypes ct, string file, string? oldFile)
        {
            if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:FileCtrl_ChangedEvent end [{ct} '{file}']");

            // Update state of controller
            switch (ct)
            {
                case WatcherChangeTypes.Created:
                    if (IsVisibleInPropertyInspector)
                    {
                        PrepareLayoutDropdown();
                        PreparePressAreaDropdown();
                        PrepareTapAreaDropdown();
                        PreparePressFunctionDropdowns();
                        PrepareTapFunctionDropdowns();
                        SendToPI();
                    }
                    break;

                case WatcherChangeTypes.Deleted:
                    if (settings.selectedMackieLayout == file)
                    {
                        if (IsVisibleInPropertyInspector)
                        {
                            PrepareLayoutDropdown();
                            PreparePressAreaDropdown();
                            PrepareTapAreaDropdown();
                            PreparePressFunctionDropdowns();
                            PrepareTapFunctionDropdowns();
                            SendToPI();
                        }
                    }
                    else
                    {
                        if (IsVisibleInPropertyInspector)
                        {
                            PrepareLayoutDropdown();
                            SendToPI();
                        }
                    }
                    break;

                case WatcherChangeTypes.Renamed:
                    if (settings.selectedMackieLayout == file || settings.selectedMackieLayout == oldFile)
                    {
                        if (IsVisibleInPropertyInspector)
                        {
                            PrepareLayoutDropdown();
                            PreparePressAreaDropdown();
                            PrepareTapAreaDropdown();
                            PreparePressFunctionDropdowns();
                            PrepareTapFunctionDropdowns();
                            SendToPI();
                        }
                    }
                    else
                    {
                        if (IsVisibleInPropertyInspector)
                        {
                            PrepareLayoutDropdown();
                            SendToPI();
                        }
                    }
                    break;

                case WatcherChangeTypes.Changed:
                    if (IsVisibleInPropertyInspector)
                    {
                        PrepareLayoutDropdown();
                        PreparePressAreaDropdown();
                        PrepareTapAreaDropdown();
                        PreparePressFunctionDropdowns();
                        PrepareTapFunctionDropdowns();
                        SendToPI();
                    }
                    break;
            }
            // Runs for every change type, whether or not the inspector is visible, so the key
            // redraws against the new file state.
            ShowValue(true);
        }

        public override void Dispose()
        {
            if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:Dispose [{base.Connection.ContextId} {LogSpec()}]");
            // Removes this connection from the background script controller first, while
            // Connection is still usable.
            StreamDeck_Midi.Script.BackgroundScriptController.RemoveSDConnection((BarRaider.SdTools.SDConnection)Connection);

            // Clear dynamic file controller
            MCUFileController.DetachFromMCUFile(Connection.ContextId, settings.selectedMackieLayout, MCUFileController_FilesChangedEvent);
            GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;
            GlobalSettings.MidiStateRestoredEvent -= MidiStateRestored;

            // The background tokens are cancelled before MIDI is disconnected and multi_common is
            // disposed.
            DisposeRotateThreadToken();
            DisposeSaveThreadToken();
            DisposeShowToken();
            DisposeSelectorThreadToken();
            DisposeFaderTouchThreadToken();

            DisconnectMidi();
            multi_common.Dispose();
            RemoveStreamDeckEvents();

            // Disposed last, because the steps above still read Connection and its ContextId.
            Connection.Dispose();
        }

        /// <summary>
        /// Cancel is called before Dispose so that work waiting on the token is signalled. The
        /// null-conditional calls cover tokens that were never created. This pattern is repeated in
        /// the four methods below.
        /// </summary>
        private void DisposeFaderTouchThreadToken()
        {
            FaderTouchThreadToken?.Cancel();
            FaderTouchThreadToken?.Dispose();
        }

        private void DisposeSelectorThreadToken()
        {
            SelectorThreadToken?.Cancel();
            SelectorThreadToken?.Dispose();
        }

        private void DisposeRotateThreadToken()
        {
            RotateThreadToken?.Cancel();
            RotateThreadToken?.Dispose();
        }

        private void DisposeShowToken()
        {
            ShowToken?.Cancel();
            ShowToken?.Dispose();
        }

        private void DisposeSaveThreadToken()
        {
            SaveThreadToken?.Cancel();
            SaveThreadToken?.Dispose();
        }

        /// <summary>
        /// Returns an empty string, so log lines that append it carry only the context id.
        /// </summary>
        private string LogSpec()
        {
            return string.Empty;
        }

        private Task SaveGlobalSettings()
        {
            // Hands the save to GlobalSettings together with this action's connection.
            return GlobalSettings.SaveGlobalSettings(Connection);
        }

        private Task SaveSettings()
        {
            // Maintain dynamic content data that is not stored in settings while saving it
            List<SavedItem> savedContent = ContentSaver.SaveDynamicContent(typeof(PluginSettings_MultiMCU), settings);
            // JObject.FromObject serializes synchronously here, so the stored JSON reflects
            // settings before RestoreDynamicContent runs. The returned task is not awaited before
            // the restore or the SendToPI call.
            Task? retVal = Connection.SetSettingsAsync(JObject.FromObject(settings));
            // Restore latest values in case settings serialized the values in settings as well as saved it separately
            ContentSaver.RestoreDynamicContent(typeof(PluginSettings_MultiMCU), settings, savedContent);
            // Sends the restored settings, dynamic content included, so the inspector sees the
            // live values rather than the saved snapshot.
            SendToPI();
            return retVal;
        }

        private Task SendToPI()
        {
            // Returns a completed task while the inspector is hidden, so callers can await either
            // way.
            if (IsVisibleInPropertyInspector)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:SendToPI [{Connection.ContextId} {LogSpec()}]");
                return Connection.SendToPropertyInspectorAsync(JObject.FromObject(settings));
            }
            return Task.CompletedTask;
        }

        private void SendPopupWindowToPI(string popupWindowPath)
        {
            // Does nothing when the inspector is hidden or the path is null or empty. The send
            // task is not awaited.
            if (IsVisibleInPropertyInspector && !string.IsNullOrEmpty(popupWindowPath))
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"GenericMidi:SendPopupWindowToPI [{Connection.ContextId} {popupWindowPath}]");
                Connection.SendToPropertyInspectorAsync(new JObject {
                    { "action", "showPopupWindow" },
                    { "path", popupWindowPath }
                });
            }
        }

        public override void SecondActivation()
        {
            if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"MultiMCU:SecondActivation [{Connection.ContextId} {LogSpec()}]");
            // Forces a full redraw whenever the action is activated again.
            ShowValue(true);
        }
    }
}
