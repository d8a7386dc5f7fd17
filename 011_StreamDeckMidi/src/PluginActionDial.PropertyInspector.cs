/*
 * Keeps a dial action's property inspector in step with its settings and with files on disk.
 * File-watcher callbacks, global-settings updates and messages from the inspector all flow into
 * the same steps: rebuild dropdown lists and HTML filename labels inside settings, then push them
 * out with SendToPI. PrepareThings is the full refresh. IsVisibleInPropertyInspector decides
 * whether that refresh work is done at all. Most paths end in ShowValue to redraw the dial. Event
 * handlers drop any event whose context id differs from this instance's connection.
 */
using BarRaider.SdTools;
using DisplayController.Dial;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace StreamDeck_Midi
{
    public partial class PluginActionDial : EncoderBase
    {
        /// <summary>
        /// Rebuilds the layout label and resends it only while the inspector is open. The
        /// layout-loaded flag is reset and the dial redrawn with ShowValue(true) in every case, so
        /// a changed layout reaches the dial even with the inspector closed.
        /// </summary>
        private void LayoutFileChanged(LayoutFile ef)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:LayoutFileChanged [{Connection.ContextId} Layout file '{ef.FullPath}'changed]");
            if (IsVisibleInPropertyInspector)
            {
                PrepareLayoutFile();
                SendToPI();
            }
            dial_common.ResetLayoutLoadedFlag();
            ShowValue(true);
        }

        /// <summary>
        /// A user-chosen custom layout path always wins. Otherwise a built-in layout under
        /// PluginPath/Layouts is chosen from the display kind of the Rotate section. The RotateWP
        /// section is looked at only when Rotate is not active, and only its bar kind maps to a
        /// file.
        /// </summary>
        private string GetLayout()
        {
            if (settings.CustomLayout_Use == true)
            {
                return settings.CustomLayout_Fullpath;
            }
            else
            {
                if (dial_common.IsSectionActive("Rotate"))
                {
                    if (dial_common.IsFader("Rotate"))
                    {
                        return Path.Combine(Tools.PluginPath, "Layouts", "ts_fader.json");
                    }
                    else if (dial_common.IsBar("Rotate"))
                    {
                        return Path.Combine(Tools.PluginPath, "Layouts", "ts_bar.json");
                    }
                    else if (dial_common.IsVPot("Rotate"))
                    {
                        return Path.Combine(Tools.PluginPath, "Layouts", "ts_vpot.json");
                    }
                }
                else if (dial_common.IsSectionActive("RotateWP"))
                {
                    if (dial_common.IsBar("RotateWP"))
                    {
                        return Path.Combine(Tools.PluginPath, "Layouts", "ts_bar.json");
                    }
                }
                // Reached when no case matched. For example, Rotate is active but is neither
                // fader, bar nor V-pot; the else-if means RotateWP is then not checked at all.
                return string.Empty;
            }
        }

        /// <summary>
        /// Thread entry that receives a boxed CancellationToken and acts as a delay before saving.
        /// It waits up to 500 ms on the token's wait handle. If cancellation was requested in that
        /// window, the save is skipped. Any exception, including an argument that is not a
        /// CancellationToken, ends the method without being reported.
        /// </summary>
        private void SaveHandler(object token)
        {
            try
            {
                CancellationToken cancellationToken = (CancellationToken)token;
                // WaitAny returns either on timeout or when the token is signalled, so the
                // cancellation flag below is what tells the two cases apart.
                WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(500));
                if (cancellationToken.IsCancellationRequested)
                    return;

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Dial:SaveHandler [" + Connection?.ContextId + " saving settings]");
                SaveSettings();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true if different
        /// </summary>
        /// <returns></returns>
        private bool GetDisplayObject()
        {
            // The target type comes only from the Rotate section's kind, with Dial_2Icons taking
            // over when large icons are shown and the dial is not rotated. If no kind matches,
            // newType stays null. Against an existing display object that null still counts as
            // different, so true is returned while displayObject is left unchanged. With no
            // display object, null equals null and false is returned.
            Type newType = null;
            if (dial_common.IsFader("Rotate"))
            {
                if (dial_common.AreLargeIconsShown && isRotated == false) newType = typeof(Dial_2Icons);
                else newType = typeof(Dial_Fader);
            }
            else if (dial_common.IsBar("Rotate"))
            {
                if (dial_common.AreLargeIconsShown && isRotated == false) newType = typeof(Dial_2Icons);
                else newType = typeof(Dial_Bar);
            }
            else if (dial_common.IsVPot("Rotate"))
            {
                if (dial_common.AreLargeIconsShown && isRotated == false) newType = typeof(Dial_2Icons);
                else newType = typeof(Dial_VPot);
            }

            // A new display object is built only when the wanted type changes. Repeated calls with
            // the same kind therefore keep the existing object and whatever state it holds.
            if (newType != displayObject?.GetType())
            {
                if (newType == typeof(Dial_2Icons)) displayObject = new Dial_2Icons(Connection, ButtonPosition);
                else if (newType == typeof(Dial_Fader)) displayObject = new Dial_Fader(Connection, ButtonPosition);
                else if (newType == typeof(Dial_Bar)) displayObject = new Dial_Bar(Connection, ButtonPosition);
                else if (newType == typeof(Dial_VPot)) displayObject = new Dial_VPot(Connection, ButtonPosition);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Produces the HTML label the inspector shows for each translation file. There are four
        /// states: an empty path gives a "select a file" prompt; a found file whose steps are OK
        /// gives an ok icon with the full path as tooltip; a found file with bad steps gives a
        /// warning icon with the steps' own tooltip; a missing file gives a "File not found"
        /// warning.
        /// </summary>
        private void PrepareTranslationFileNames()
        {
            if (settings.Rotate_Selected_Text == "TF")
            {
                if (string.IsNullOrWhiteSpace(settings.Rotate_TranslationFileFullPath))
                {
                    settings.Rotate_TranslationFileFilename = "<span class='ts-selectfile'>Click to select a file...</span>";
                }
                else
                {
                    // A null translation file object makes the ?? fall back to false, so it is
                    // treated the same as a file that was not found.
                    if (dial_common.Rotate_TranslationFile?.File.IsFound ?? false)
                    {
                        if (dial_common.Rotate_TranslationFile?.Steps.FileOK ?? false)
                        {
                            settings.Rotate_TranslationFileFilename = $"<div class='tooltip-container'><img class='tsok'><b>{Path.GetFileName(settings.Rotate_TranslationFileFullPath)}</b><div class='tooltip-content'>{settings.Rotate_TranslationFileFullPath}</div></div>";
                        }
                        else
                        {
                            // Reaching this branch means the null-conditional chain above
                            // succeeded, so the direct member access here is on a non-null object.
                            settings.Rotate_TranslationFileFilename = $"<div class='tooltip-container-fast'><img class='tswarning'><b>{Path.GetFileName(settings.Rotate_TranslationFileFullPath)}</b><div class='tooltip-content'>{dial_common.Rotate_TranslationFile.Steps.Tooltip}</div></div>";
                        }
                    }
                    else
                    {
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"Dial:TransactionFile [{Connection.ContextId} Translation file '{settings.Rotate_TranslationFileFilename}' could not be found]");
                        settings.Rotate_TranslationFileFilename = $"<div class='tooltip-container-fast'><img class='tswarning'><b>{Path.GetFileName(settings.Rotate_TranslationFileFullPath)}</b><div class='tooltip-content'>File not found.<br/>{settings.Rotate_TranslationFileFullPath}</div></div>";
                    }
                }
            }

            // The RotateWP label is built only when that section has its own distinct command, as
            // decided by IsUniqueWP.
            if (IsUniqueWP() && settings.RotateWP_Selected_Text == "TF")
            {
                if (string.IsNullOrWhiteSpace(settings.RotateWP_TranslationFileFullPath))
                {
                    settings.RotateWP_TranslationFileFilename = "<span class='ts-selectfile'>Click to select a file...</span>";
                }
                else
                {
                    if (dial_common.RotateWP_TranslationFile?.File.IsFound ?? false)
                    {
                        if (dial_common.RotateWP_TranslationFile?.Steps.FileOK ?? false)
                        {
                            settings.RotateWP_TranslationFileFilename = $"<div class='tooltip-container'><img class='tsok'><b>{Path.GetFileName(settings.RotateWP_TranslationFileFullPath)}</b><div class='tooltip-content'>{settings.RotateWP_TranslationFileFullPath}</div></div>";
                        }
                        else
                        {
                            settings.RotateWP_TranslationFileFilename = $"<div class='tooltip-container-fast'><img class='tswarning'><b>{Path.GetFileName(settings.RotateWP_TranslationFileFullPath)}</b><div class='tooltip-content'>{dial_common.RotateWP_TranslationFile.Steps.Tooltip}</div></div>";
                        }
                    }
                    else
                    {
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"Dial:TransactionFile [{Connection.ContextId} Translation file '{settings.RotateWP_TranslationFileFilename}' could not be found]");
                        settings.RotateWP_TranslationFileFilename = $"<div class='tooltip-container-fast'><img class='tswarning'><b>{Path.GetFileName(settings.RotateWP_TranslationFileFullPath)}</b><div class='tooltip-content'>File not found.<br/>{settings.RotateWP_TranslationFileFullPath}</div></div>";
                    }
                }
            }
        }

        /// <summary>
        /// Decides whether RotateWP sends something different from Rotate. "None" and "Same" return
        /// false, and "CCW" returns true. Any other value is a MIDI type: a type that differs from
        /// Rotate's returns true at once. Equal types fall through to compare CC number, then
        /// channel. For example, equal types and equal numbers with channels 1 and 2 return true;
        /// all three equal returns false.
        /// </summary>
        private bool IsUniqueWP()
        {
            switch (settings.RotateWP_Selected_Command_Type)
            {
                case "None": return false;
                case "Same": return false;
                case "CCW": return true;
                default:
                    // Both MIDI types have been selected, lets see if the values are different
                    if (settings.Rotate_Selected_Command_Type != settings.RotateWP_Selected_Command_Type) return true;
                    break;
            }

            if (settings.RotateWP_CC_Number != settings.Rotate_CC_Number) return true;
            else if (settings.RotateWP_CC_Channel != settings.Rotate_CC_Channel) return true;
            else return false;
        }

        /// <summary>
        /// Reacts only when the changed entry matches the currently selected knob type. The
        /// inspector is refreshed only if open, but the dial is redrawn either way.
        /// </summary>
        private void VpotConfigFileChanged(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            if (path == settings.Rotate_Knob_Selected_Type)
            {
                if (IsVisibleInPropertyInspector)
                {
                    PrepareThings();
                }
                ShowValue(false);
            }
        }
        /// <summary>
        /// Same pattern as the V-pot handler, matched against the selected fader type.
        /// </summary>
        private void FaderConfigFileChanged(WatcherChangeTypes ct, string file, string oldFile = "")
        {
            if (file == settings.Rotate_Fader_Selected_Type)
            {
                if (IsVisibleInPropertyInspector)
                {
                    PrepareThings();
                }
                ShowValue(false);
            }
        }

        /// <summary>
        /// A change matters if either section uses a translation file ("TF") and that section's
        /// path equals the changed file. One refresh covers both sections.
        /// </summary>
        private void TranslationFileChanged(WatcherChangeTypes ct, string file, string oldFile = "")
        {
            if ((settings.Rotate_Selected_Text == "TF" && file == settings.Rotate_TranslationFileFullPath) ||
                (settings.RotateWP_Selected_Text == "TF" && file == settings.RotateWP_TranslationFileFullPath))
            {
                if (IsVisibleInPropertyInspector)
                {
                    PrepareThings();
                }
                ShowValue(false);
            }
        }

        /// <summary>
        /// Forces a full redraw with ShowValue(true) once MIDI state has been restored.
        /// </summary>
        private void MidiStateRestored()
        {
            ShowValue(true);
        }

        /// <summary>
        /// Brings this action in line with global settings. Only on the first call (NewInstance)
        /// are the global MIDI ports and dial display defaults copied in, and only where
        /// Tools.DifferentButNotNull reports a difference. Each copied value marks the settings for
        /// sending and, for display-related values, for a redraw. The section-open option is synced
        /// on every call. Changes are collected in the three flags and acted on together at the
        /// end.
        /// </summary>
        private void GlobalSettingsChanged(bool calledFromConstructor = false)
        {
            bool sendSettings = false;
            bool updateDisplay = false;
            bool reconnectMidi = false;

            if (NewInstance)
            {
                // When the inspector is open, each copied value also has its dropdown rebuilt
                // immediately, so the list matches the new selection before SendToPI.
                if (Tools.DifferentButNotNull(settings.selectedMidiOutPort, GlobalSettings.globalSettings.selectedMidiOutPort))
                {
                    sendSettings = true;
                    settings.selectedMidiOutPort = GlobalSettings.globalSettings.selectedMidiOutPort;
                    if (IsVisibleInPropertyInspector) PrepareMidiOutPort();
                }
                if (Tools.DifferentButNotNull(settings.selectedMidiInPort, GlobalSettings.globalSettings.selectedMidiInPort))
                {
                    sendSettings = true;
                    settings.selectedMidiInPort = GlobalSettings.globalSettings.selectedMidiInPort;
                    if (IsVisibleInPropertyInspector) PrepareMidiInPort();
                }
                if (Tools.DifferentButNotNull(settings.Rotate_Selected_Display_Type, GlobalSettings.globalSettings.selectedDialDisplayType))
                {
                    sendSettings = true;
                    settings.Rotate_Selected_Display_Type = GlobalSettings.globalSettings.selectedDialDisplayType;
                    updateDisplay = true;
                }
                if (Tools.DifferentButNotNull(settings.Rotate_Knob_Selected_Type, GlobalSettings.globalSettings.selectedDialVpotType))
                {
                    sendSettings = true;
                    settings.Rotate_Knob_Selected_Type = GlobalSettings.globalSettings.selectedDialVpotType;
                    if (IsVisibleInPropertyInspector) PrepareVpotDisplayDropdown();
                    updateDisplay = true;

                }
                if (Tools.DifferentButNotNull(settings.Rotate_Fader_Selected_Type, GlobalSettings.globalSettings.selectedDialFaderType))
                {
                    sendSettings = true;
                    settings.Rotate_Fader_Selected_Type = GlobalSettings.globalSettings.selectedDialFaderType;
                    if (IsVisibleInPropertyInspector) PrepareFaderDisplayDropdown();
                    updateDisplay = true;
                }
            }
            // Runs on every call, not just for new instances. Settings are only marked for sending
            // when the inspector is open to receive them.
            if (GlobalSettings.globalSettings.keepSingleSectionOpen != settings.KeepSingleSectionOpen)
            {
                settings.KeepSingleSectionOpen = GlobalSettings.globalSettings.keepSingleSectionOpen;
                if (IsVisibleInPropertyInspector)
                {
                    collapsableHandler.KeepSingleSectionOpen(string.Empty, settings.KeepSingleSectionOpen);
                    sendSettings = true;
                }
            }

            // A port named with the GlobalPort_ prefix must use the shared connection's port. When
            // the port held by this instance differs from midiConnection's, a reconnect is
            // requested.
            if (settings.selectedMidiOutPort?.StartsWith("GlobalPort_") ?? false)
            {
                if (MidiOut != midiConnection?.MidiOut) reconnectMidi = true;
            }
            if (settings.selectedMidiInPort?.StartsWith("GlobalPort_") ?? false)
            {
                if (MidiIn != midiConnection?.MidiIn) reconnectMidi = true;
            }

            // During construction no reconnect is made here even if one is needed.
            if (reconnectMidi && !calledFromConstructor)
            {
                ConnectMidi();
            }
            if (sendSettings && IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:GlobalSettingsChanged [{Connection.ContextId} {LogSpec()} - selectedMidiOutPort({settings.selectedMidiOutPort}) selectedMidiChannel({settings.Rotate_CC_Channel})]");
                SendToPI();
            }
            if (updateDisplay && !NewInstance)
            {
                ShowValue(false);
            }
            // Cleared last, so the NewInstance checks above still see the first-call state and the
            // defaults are copied only once.
            NewInstance = false;
        }

        /// <summary>
        /// Removing first means repeated calls never leave a handler subscribed twice. In C#,
        /// removing a handler that was never added is a no-op.
        /// </summary>
        private void AddStreamDeckEvents()
        {
            RemoveStreamDeckEvents();

            Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear += StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin += streamDeckConnection_OnSendToPlugin;
        }

        private void RemoveStreamDeckEvents()
        {
            Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear -= StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin -= streamDeckConnection_OnSendToPlugin;
        }

        /// <summary>
        /// Only the disappear event for this action's own context marks the inspector as hidden and
        /// saves the settings.
        /// </summary>
        private void StreamDeckConnection_OnPropertyInspectorDidDisappear(object sender, BarRaider.SdTools.Wrappers.SDEventReceivedEventArgs<BarRaider.SdTools.Communication.SDEvents.PropertyInspectorDidDisappearEvent> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Dial:OnPIDidDisappear [" + Connection?.ContextId + "]");
                IsVisibleInPropertyInspector = false;
                SaveSettings();
            }
        }

        /// <summary>
        /// Full inspector refresh, in a fixed order: dropdowns and labels are filled first, then
        /// ShowHideThings sets visibility from the prepared data, and the result is sent last.
        /// Passing false skips the send so the caller can follow up differently, as the
        /// propertyInspectorPresent path does with SaveSettings.
        /// </summary>
        private void PrepareThings(bool sendToPI = true)
        {
            PrepareDropDowns();
            PrepareTranslationFileNames();
            PrepareLayoutFile();
            PrepareLoggingCheckbox();
            PrepareKeepSingleSectionOpen();
            ShowHideThings();
            if (sendToPI) SendToPI();
        }

        /// <summary>
        /// The global option is copied into settings and applied to the collapsable handler with an
        /// empty section name.
        /// </summary>
        private void	PrepareKeepSingleSectionOpen()
		{
			settings.KeepSingleSectionOpen = GlobalSettings.globalSettings.keepSingleSectionOpen;
			collapsableHandler.KeepSingleSectionOpen(string.Empty, settings.KeepSingleSectionOpen);
		}

		/// <summary>
		/// Treats each property of the payload JSON as a command name with a string value. The
		/// collapsable handler gets the first chance at every property and triggers a save if it
		/// handled it, but the if/else chain below still runs for the same property. Most branches
		/// set the visible flag, because a message from the inspector shows that it is open.
		/// </summary>
		private void streamDeckConnection_OnSendToPlugin(object sender, BarRaider.SdTools.Wrappers.SDEventReceivedEventArgs<BarRaider.SdTools.Events.SendToPlugin> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                var jsonObject = e.Event.Payload.Children().ToList();
                foreach (var pair in jsonObject)
                {
                    var jsonPair = (JProperty)pair;
                    string property = jsonPair.Name;
                    string value = jsonPair.Value.ToObject<string>();

                    if (collapsableHandler?.TryHandle(property, value, settings.KeepSingleSectionOpen) == true)
                    {
                        SaveSettings();
                    }

                    if (property == "ViewLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        StreamDeckLogger.MyLogger.OpenLogFile();
                    }
                    else if (property == "ClearLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        StreamDeckLogger.MyLogger.ClearLogFile();
                    }
                    else if (property == "UploadLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        // Blocks this handler until the upload task finishes. SendToPI and
                        // SaveGlobalSettings are handed in for the upload code to call.
                        FileStorage.UploadLogFileAsync(Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait();
                    }
                    else if (property == "eov" || property == "ExplainOnValue")
                    {
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("ExplainOnValue.html");
                    }
                    else if (property == "LogFileInformation")
                    {
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("LogFileInformation.html");
                    }
                    else if (property == "ok")
                    {
                        // Acknowledges the current version and clears the message text.
                        // ShowHideThings then recomputes visibility without the message, and the
                        // updated settings are sent.
                        GlobalSettings.SetAcknowledgedVersionNumber(Connection);
                        settings.versionMessage = string.Empty;
                        ShowHideThings();
                        SendToPI();
                    }
                    else if (property == "Eca")
                    {
                        collapsableHandler.OpenAllSections();
                        SendToPI();
                    }
                    else if (property == "Copy")
                    {
                        // Only the value "id" is handled; it puts the global LogID text on the
                        // clipboard.
                        if (value == "id")
                        {
                            TextCopy.ClipboardService.SetText(GlobalSettings.globalSettings.LogID);
                        }
                    }
                    else if (value == "propertyInspectorPresent")
                    {
                        // Matched on the value, not the property name, and only after every named
                        // property above has failed to match. It is ignored while the constructor
                        // runs, before settings exist, or before global settings arrive. Nothing
                        // in this method retries it later.
                        if (!ConstructorRunning && settings != null && GlobalSettings.IsReceived)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Dial:OnSendToPlugin [" + Connection?.ContextId + " propertyInspectorPresent]");
                            IsVisibleInPropertyInspector = true;
                            // Any news popup is sent first. Then everything is prepared without a
                            // send, and SaveSettings is called instead.
                            SendPopupWindowToPI(GlobalSettings.NewsToDisplay(CurrentVersion, Connection));
                            PrepareThings(false);
                            SaveSettings();
                        }
                    }
                    else if (property == "ExplainAlgorithms")
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ExplainAlgorithms [{Connection?.ContextId} {value}]");
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("ExplainAlgorithms.html");
                    }
                    else
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:OnSendToPlugin [{Connection?.ContextId} {value}]");
                    }
                }
            }
        }

                /// <summary>
                /// The count comes from the in-port list if it exists, otherwise the out-port list,
                /// otherwise 0. An existing but empty in-list wins over the out-list: in-list 0 and
                /// out-list 3 gives c = 0 and a false result. Both lists are then replaced with
                /// empty ones.
                /// </summary>
                private bool ClearDropdowns()
        {
            var c = settings.MidiInPort?.Count ?? settings.MidiOutPort?.Count ?? 0;
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ClearDropdowns [{Connection?.ContextId} {LogSpec()} count = {c}]");
            settings.MidiInPort = new List<DisplayMidiItem>();
            settings.MidiOutPort = new List<DisplayMidiItem>();
            return c > 0;
        }

        /// <summary>
        /// Rebuilds every dropdown list from current sources, starting with the MIDI ports and
        /// ending with title positions.
        /// </summary>
        private void PrepareDropDowns()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:PrepareDropDowns [{Connection?.ContextId} {LogSpec()}]");
            PrepareMidiOutPort();
            PrepareMidiInPort();
            PrepareVpotDisplayDropdown();
            PrepareFaderDisplayDropdown();
            PrepareTextDropdowns();
            PrepareTitlePositionDropdown();
        }

        /// <summary>
        /// The message is cleared first so an earlier error does not linger after the file is
        /// fixed. Label states follow the translation-file pattern, except that a file that fails
        /// verification also copies the layout's own message into settings. GetLayoutSectionMarker
        /// runs whether or not a custom layout is used.
        /// </summary>
        private void PrepareLayoutFile()
        {
            settings.CustomLayout_Message = string.Empty;
            if (settings.CustomLayout_Use == true)
            {
                if (string.IsNullOrWhiteSpace(settings.CustomLayout_Fullpath))
                {
                    settings.CustomLayout_Filename = "<span class='ts-selectfile'>Click to select a file...</span>";
                }
                else
                {
                    var layout = LayoutFileController.GetLayoutFileItem(settings.CustomLayout_Fullpath);
                    if (layout != null && layout.IsFound)
                    {
                        if (layout.IsVerifiedOK)
                            settings.CustomLayout_Filename = $"<div class='tooltip-container'><b>{Path.GetFileName(settings.CustomLayout_Fullpath)}</b><div class='tooltip-content'>{settings.CustomLayout_Fullpath}</div></div>";
                        else
                        {
                            settings.CustomLayout_Message = layout.Message;
                            settings.CustomLayout_Filename = $"<div class='tooltip-container-fast'><img class='tswarning'><b>{Path.GetFileName(settings.CustomLayout_Fullpath)}</b><div class='tooltip-content'>Syntax error.<br/>{settings.CustomLayout_Fullpath}</div></div>";
                        }
                    }
                    else
                    {
                        settings.CustomLayout_Filename = $"<div class='tooltip-container-fast'><img class='tswarning'><b>{Path.GetFileName(settings.CustomLayout_Fullpath)}</b><div class='tooltip-content'>File not found.<br/>{settings.CustomLayout_Fullpath}</div></div>";
                        settings.CustomLayout_Message = "File not found";
                    }
                }
            }

            GetLayoutSectionMarker();
            // The message is shown only when there is text and a custom layout is in use. With
            // custom layouts off, the message was cleared above, so this is always false.
            settings.CustomLayout_Message_Show = !string.IsNullOrWhiteSpace(settings.CustomLayout_Message) && settings.CustomLayout_Use;
        }

        /// <summary>
        /// The list is recreated on each call. Only "fader" and "knob" add entries, so any other
        /// display type leaves it empty. For knobs, the wording changes with
        /// Rotate_Knob_Display_Full, placing the value "at the side" instead of "at the top".
        /// </summary>
        private void PrepareTitlePositionDropdown()
        {
            settings.Rotate_TitlePosition = new List<DisplayMidiItem>();
            if (settings.Rotate_Selected_Display_Type == "fader")
            {
                settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Org", "Value at the top, Title on the fader", ""));
                settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Swap", "Title at the top, Value on the fader", ""));
                settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Overlap", "Title and Value at the top", ""));
            }
            else if (settings.Rotate_Selected_Display_Type == "knob")
            {
                if (settings.Rotate_Knob_Display_Full)
                {
                    settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Org", "Value at the side, Title on the V-pot", ""));
                    settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Swap", "Title at the side, Value on the V-pot", ""));
                    settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Overlap", "Title and Value on the V-pot", ""));
                }
                else
                {
                    settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Org", "Value at the top, Title on the V-pot", ""));
                    settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Swap", "Title at the top, Value on the V-pot", ""));
                    settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Overlap", "Title and Value at the top", ""));
                }
            }
        }

        /// <summary>
        /// The checkbox mirrors the logger's current state rather than a stored value, and the
        /// LogID is wrapped in a highlight span for display.
        /// </summary>
        private void PrepareLoggingCheckbox()
        {
            settings.enableLogging = StreamDeckLogger.MyLogger.ShouldILog;
            settings.LogID = settings.LogID = $"<span class='ts-highlight4'>{GlobalSettings.globalSettings.LogID}</span>";
        }
        /// <summary>
        /// The V-pot list is reloaded from the controller, then the current selection is checked. A
        /// missing file or a definition with no name gets a "(Not found)" or "(Syntax error)"
        /// suffix. If the selection is not in the list, an entry is appended so the dropdown can
        /// still show it. A null lookup result also counts as not found.
        /// </summary>
        private void PrepareVpotDisplayDropdown()
        {
            settings.Rotate_Knob_Type = VPotFileController.GetVpotItems();
            var item = settings.Rotate_Knob_Type.Where(m => m.InternalName == settings.Rotate_Knob_Selected_Type).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(settings.Rotate_Knob_Selected_Type))
            {
                var selectedItem = VPotFileController.GetVPotFileItem(settings.Rotate_Knob_Selected_Type);
                if (selectedItem != null)
                {
                    if (selectedItem?.File.IsFound == false)
                    {
                        if (item != null) item.Name = $"{settings.Rotate_Knob_Selected_Type} (Not found)";
                        else settings.Rotate_Knob_Type.Add(new DisplayMidiItem(settings.Rotate_Knob_Selected_Type, $"{settings.Rotate_Knob_Selected_Type} (Not found)", ""));
                        return;
                    }
                    else if (selectedItem.Item?.Name == null)
                    {
                        if (item != null) item.Name = $"{settings.Rotate_Knob_Selected_Type} (Syntax error)";
                        else settings.Rotate_Knob_Type.Add(new DisplayMidiItem(settings.Rotate_Knob_Selected_Type, $"{settings.Rotate_Knob_Selected_Type} (Syntax error)", ""));
                    }
                }
                else
                {
                    if (item != null) item.Name = $"{settings.Rotate_Knob_Selected_Type} (Not found)";
                    else settings.Rotate_Knob_Type.Add(new DisplayMidiItem(settings.Rotate_Knob_Selected_Type, $"{settings.Rotate_Knob_Selected_Type} (Not found)", ""));
                }
            }
        }

        /// <summary>
        /// Same idea as the V-pot list, with checks in this order: button-only designs first, then
        /// missing files, then definitions with no name. The usage check fires only when the
        /// definition loaded and its horizontal-dial flag is false; a null definition falls through
        /// to the later checks. The button-design label uses the item's name, while the others use
        /// the selected type.
        /// </summary>
        private void PrepareFaderDisplayDropdown()
        {
            settings.Rotate_Fader_Type = FaderV2.FaderFileController.GetFaderItems(FaderV2.FaderFileController.eUsage.dialhorizontal);
            if (!string.IsNullOrWhiteSpace(settings.Rotate_Fader_Selected_Type))
            {
                DisplayMidiItem item = settings.Rotate_Fader_Type.Where(m => m.InternalName == settings.Rotate_Fader_Selected_Type).FirstOrDefault();

                var selectedItem = FaderV2.FaderFileController.GetFaderItem(settings.Rotate_Fader_Selected_Type);
                if (selectedItem != null)
                {
                    if (selectedItem.Item?.Usage_DialHorizontal == false)
                    {
                        if (item != null) item.Name = $"{selectedItem.Name} (This is a button design and cannot be used with dials)";
                        else settings.Rotate_Fader_Type.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type, $"{selectedItem.Name} (This is a button design and cannot be used with dials)", ""));
                        return;
                    }
                    else if (!(selectedItem.File?.IsFound ?? false))
                    {
                        if (item != null) item.Name = $"{settings.Rotate_Fader_Selected_Type} (Not found)";
                        else settings.Rotate_Fader_Type.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type, $"{settings.Rotate_Fader_Selected_Type} (Not found)", ""));
                        return;
                    }
                    else if (selectedItem.Item?.Name == null)
                    {
                        if (item != null) item.Name = $"{settings.Rotate_Fader_Selected_Type} (Syntax error)";
                        else settings.Rotate_Fader_Type.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type, $"{settings.Rotate_Fader_Selected_Type} (Syntax error)", ""));
                    }
                }
                else
                {
                    if (item != null) item.Name = $"{settings.Rotate_Fader_Selected_Type} (Not found)";
                    else settings.Rotate_Fader_Type.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type, $"{settings.Rotate_Fader_Selected_Type} (Not found)", ""));
                }
            }
        }

        private void PrepareMidiOutPort()
        {
            // The tool fills the port list and returns the selection to keep, which replaces the
            // stored selection before the new list is stored.
            settings.selectedMidiOutPort = Tools.GetOutPortList(out List<DisplayMidiItem> midiOutPort, settings.selectedMidiOutPort, true);
            settings.MidiOutPort = midiOutPort;
        }

        private void PrepareMidiInPort()
        {
            settings.selectedMidiInPort = Tools.GetInPortList(out List<DisplayMidiItem> midiInPort, settings.selectedMidiInPort, true);
            settings.MidiInPort = midiInPort;
        }

        /// <summary>
        /// Puts back previously saved dropdown lists and filename labels. Each list is restored
        /// only if its saved copy is non-null. Labels are restored only if non-blank, so an empty
        /// saved value never overwrites the current label.
        /// </summary>
        private void RestoreDynamicData()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:RestoreDynamicData [{Connection?.ContextId} {LogSpec()}]");
            if (SavedMidiInPort != null) settings.MidiInPort = SavedMidiInPort;
            if (SavedMidiOutPort != null) settings.MidiOutPort = SavedMidiOutPort;
            if (SavedHalfKnobDesign != null) settings.Rotate_Knob_Type = SavedHalfKnobDesign;
            if (SavedRotateText != null) settings.Rotate_Text = SavedRotateText;
            if (SavedRotateWPText != null) settings.RotateWP_Text = SavedRotateWPText;
            if (SavedFaderType != null) settings.Rotate_Fader_Type = SavedFaderType;
            if (SavedTitlePosition != null) settings.Rotate_TitlePosition = SavedTitlePosition;
            if (!string.IsNullOrWhiteSpace(SavedRotate_TranslationFileFilename)) settings.Rotate_TranslationFileFilename = SavedRotate_TranslationFileFilename;
            if (!string.IsNullOrWhiteSpace(SavedRotateWP_TranslationFileFilename)) settings.RotateWP_TranslationFileFilename = SavedRotateWP_TranslationFileFilename;
        }
    }
}
