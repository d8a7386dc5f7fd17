using BarRaider.SdTools;
using BarRaider.SdTools.Communication.SDEvents;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Payloads;
using BarRaider.SdTools.Wrappers;
using DisplayController.Dial;
using Midi;
using Newtonsoft.Json.Linq;
using org.matheval;
using Rug.Osc;
using SharpHook;
using StreamDeck_Midi.FaderV2;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using static Midi.Connection;

namespace StreamDeck_Midi
{
    public partial class PluginActionDial : EncoderBase
    {
        /// <summary>
        /// Runs when a layout file on disk changes. The panel labels are rebuilt only while the
        /// panel is open. The loaded-layout flag is always reset first so the next ShowValue
        /// reloads the file instead of using the cached layout.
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
            ShowValue(true, null, false);
        }

        /// <summary>
        /// Returns the layout file for the touch strip. A custom layout wins whenever it is
        /// enabled, even when its path is empty. With no active rotate section, or no matching
        /// design, this returns an empty string.
        /// </summary>
        private string GetLayout()
        {
            if (settings.CustomLayout_Use) return settings.CustomLayout_Fullpath;
            if (dial_common.IsSectionActive("Rotate"))
            {
                if (dial_common.IsFader("Rotate")) return Path.Combine(Tools.PluginPath, "Layouts", "ts_fader.json");
                if (dial_common.IsBar("Rotate")) return Path.Combine(Tools.PluginPath, "Layouts", "ts_bar.json");
                if (dial_common.IsVPot("Rotate")) return Path.Combine(Tools.PluginPath, "Layouts", "ts_vpot.json");
            }
            else if (dial_common.IsSectionActive("RotateWP"))
            {
                if (dial_common.IsBar("RotateWP")) return Path.Combine(Tools.PluginPath, "Layouts", "ts_bar.json");
            }
            return string.Empty;
        }

        /// <summary>
        /// Runs on its own thread with a cancellation token boxed as object. It waits up to 500 ms
        /// so that a burst of changes ends in one save: a newer request cancels the token, and this
        /// save is then dropped instead of written.
        /// </summary>
        private void SaveHandler(object token)
        {
            try
            {
                CancellationToken tk = ((CancellationToken)token);
                // The wait ends early when the token is cancelled. The check on the next line
                // tells a cancel apart from a timeout, so only a wait that ran its full 500 ms
                // goes on to save.
                WaitHandle.WaitAny(new WaitHandle[] { tk.WaitHandle }, TimeSpan.FromMilliseconds(500));
                if (tk.IsCancellationRequested) return;

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:SaveHandler [{Connection?.ContextId} saving settings]");
                this.SaveSettings();
            }
            catch { }
        }

        /// <summary>
        /// Picks the dial design class for the current settings. It builds a new display object
        /// only when the type differs from the current one, which keeps an unchanged design and its
        /// state. Returns true when the object was replaced. If no rule matches, type stays null:
        /// an existing object is then kept as it is, but with none yet, the null type equals the
        /// missing object's type and nothing is created.
        /// </summary>
        private bool GetDisplayObject()
        {
            Type type = null;
            // The VU meter takes over only when large icons are off. While the dial is being
            // rotated, a VU design set to "switch" gives way to the normal rotate design.
            if (!dial_common.AreLargeIconsShown && dial_common.IsVUShown)
            {
                if (!isRotated || settings.VU_Selected_WhileRotate != "switch") type = typeof(Dial_VU);
            }
            if (type == null)
            {
                if (dial_common.IsFader("Rotate"))
                {
                    // The two large icons are shown only while idle. During rotation the value
                    // display takes over, so the user sees the value change.
                    if (dial_common.AreLargeIconsShown && !isRotated) type = typeof(Dial_2Icons);
                    else type = typeof(Dial_Fader);
                }
                else if (dial_common.IsBar("Rotate"))
                {
                    if (dial_common.AreLargeIconsShown && !isRotated) type = typeof(Dial_2Icons);
                    else type = typeof(Dial_Bar);
                }
                else if (dial_common.IsVPot("Rotate"))
                {
                    if (dial_common.AreLargeIconsShown && !isRotated) type = typeof(Dial_2Icons);
                    else type = typeof(Dial_VPot);
                }
            }
            // Compared by exact runtime type. A null displayObject never matches a non-null type,
            // so the first call with a match always creates one.
            if (type != displayObject?.GetType())
            {
                if (type == typeof(Dial_2Icons)) displayObject = new Dial_2Icons(Connection, ButtonPosition);
                else if (type == typeof(Dial_VU)) displayObject = new Dial_VU(Connection, ButtonPosition);
                else if (type == typeof(Dial_Fader)) displayObject = new Dial_Fader(Connection, ButtonPosition);
                else if (type == typeof(Dial_Bar)) displayObject = new Dial_Bar(Connection, ButtonPosition);
                else if (type == typeof(Dial_VPot)) displayObject = new Dial_VPot(Connection, ButtonPosition);
                return true;
            }
            else return false;

        }

        /// <summary>
        /// Builds the HTML status label the panel shows for each translation file. It shows a
        /// file-picker prompt, an OK icon with the full path as tooltip, a warning with the
        /// parser's tooltip, or "File not found". This only runs when the text mode is "TF".
        /// </summary>
        private void PrepareTranslationFileNames()
        {
            if (settings.Rotate_Selected_Text == "TF")
            {
                if (string.IsNullOrWhiteSpace(settings.Rotate_TranslationFileFullPath))
                {
                    settings.Rotate_TranslationFileFilename = $"<span class='ts-selectfile'>Click to select a file...</span>";
                }
                else
                {
                    if (dial_common.Rotate_TranslationFile?.File.IsFound ?? false)
                    {
                        if (dial_common.Rotate_TranslationFile?.Steps.FileOK ?? false)
                        {
                            settings.Rotate_TranslationFileFilename = $"<div class='tooltip-container'><img class='tsok'><b>{Path.GetFileName(settings.Rotate_TranslationFileFullPath)}</b><div class='tooltip-content'>{settings.Rotate_TranslationFileFullPath}</div></div>";
                        }
                        else
                        {
                            settings.Rotate_TranslationFileFilename = $"<div class='tooltip-container-fast'><img class='tswarning'><b>{Path.GetFileName(settings.Rotate_TranslationFileFullPath)}</b><div class='tooltip-content'>{dial_common.Rotate_TranslationFile.Steps.Tooltip}</div></div>";
                        }
                    }
                    else
                    {
                        // Logs the old label, which is HTML from the last run, not the path. The
                        // label is replaced on the next line.
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"Dial:TransactionFile [{Connection.ContextId} Translation file '{settings.Rotate_TranslationFileFilename}' could not be found]");
                        settings.Rotate_TranslationFileFilename = $"<div class='tooltip-container-fast'><img class='tswarning'><b>{Path.GetFileName(settings.Rotate_TranslationFileFullPath)}</b><div class='tooltip-content'>File not found.<br/>{settings.Rotate_TranslationFileFullPath}</div></div>";
                    }
                }
            }

            // The pressed-rotate label is refreshed only when that section is unique. Otherwise
            // its label is left as it was.
            if (IsUniqueWP() && settings.RotateWP_Selected_Text == "TF")
            {
                if (string.IsNullOrWhiteSpace(settings.RotateWP_TranslationFileFullPath))
                {
                    settings.RotateWP_TranslationFileFilename = $"<span class='ts-selectfile'>Click to select a file...</span>";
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
        /// True when the rotate-while-pressed section sends something other than the plain rotate
        /// section. Only then does it need its own translation-file label. "None" and "Same" never
        /// count as unique, and "CCW" always does.
        /// </summary>
        private bool IsUniqueWP()
        {
            switch (settings.RotateWP_Selected_Command_Type)
            {
                case "None": return false;
                case "Same": return false;
                case "CCW": return true;
                default:
                    // For any other type, a different command type is enough. With the same type,
                    // the CC number or channel has to differ.
                    if (settings.Rotate_Selected_Command_Type != settings.RotateWP_Selected_Command_Type) return true;
                    break;
            }

            if (settings.RotateWP_CC_Number != settings.Rotate_CC_Number) return true;
            else if (settings.RotateWP_CC_Channel != settings.Rotate_CC_Channel) return true;
            else return false;
        }

        /// <summary>
        /// File watcher callbacks. Each reacts only when the changed file is the one this action
        /// has selected, and always redraws the dial without forcing a layout reload. The panel is
        /// rebuilt and sent only while it is open.
        /// </summary>
        private void VpotConfigFileChanged(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            if (path == settings.Rotate_Knob_Selected_Type)
            {
                if (IsVisibleInPropertyInspector)
                {
                    PrepareThings(true);
                }
                ShowValue(false, null, false);
            }
        }

        private void FaderConfigFileChanged(WatcherChangeTypes ct, string file, string oldFile = "")
        {
            if (file == settings.Rotate_Fader_Selected_Type)
            {
                if (IsVisibleInPropertyInspector)
                {
                    PrepareThings(true);
                }
                ShowValue(false, null, false);
            }
        }

        private void VUConfigFileChanged(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            if (path == settings.VU_Selected_Design)
            {
                if (IsVisibleInPropertyInspector)
                {
                    PrepareThings(true);
                }
                ShowValue(false, null, false);
            }
        }

        /// <summary>
        /// Either section may use the changed translation file. One change refreshes both sections
        /// once.
        /// </summary>
        private void TranslationFileChanged(WatcherChangeTypes ct, string file, string oldFile = "")
        {
            if ((settings.Rotate_Selected_Text == "TF" && file == settings.Rotate_TranslationFileFullPath) ||
                (settings.RotateWP_Selected_Text == "TF" && file == settings.RotateWP_TranslationFileFullPath))
            {
                if (IsVisibleInPropertyInspector)
                {
                    PrepareThings(true);
                }
                ShowValue(false, null, false);
            }
        }


        private void MidiStateRestored()
        {
            ShowValue(true, null, false);
        }

        /// <summary>
        /// Copies global defaults into this action and decides what needs redrawing. Port, display
        /// type, V-pot type and fader type are adopted only on the first call for a new instance,
        /// and only when the global value is set and differs. After that, per-action choices are
        /// never overwritten by later global changes.
        /// </summary>
        private void GlobalSettingsChanged(bool calledFromConstructor = false)
        {
            bool change = false;
            bool changeShowValue = false;

            bool reopenMidi = false;
            // NewInstance is cleared at the end of this method. Only the first call takes this
            // branch, and that same call also skips the ShowValue below.
            if (NewInstance)
            {
                if (Tools.DifferentButNotNull(settings.selectedMidiOutPort, GlobalSettings.globalSettings.selectedMidiOutPort))
                {
                    change = true;
                    settings.selectedMidiOutPort = GlobalSettings.globalSettings.selectedMidiOutPort;
                    if (IsVisibleInPropertyInspector) PrepareMidiOutPort();
                }
                if (Tools.DifferentButNotNull(settings.selectedMidiInPort, GlobalSettings.globalSettings.selectedMidiInPort))
                {
                    change = true;
                    settings.selectedMidiInPort = GlobalSettings.globalSettings.selectedMidiInPort;
                    if (IsVisibleInPropertyInspector) PrepareMidiInPort();
                }
                if (Tools.DifferentButNotNull(settings.Rotate_Selected_Display_Type, GlobalSettings.globalSettings.selectedDialDisplayType))
                {
                    change = true;
                    settings.Rotate_Selected_Display_Type = GlobalSettings.globalSettings.selectedDialDisplayType;
                    changeShowValue = true;
                }
                if (Tools.DifferentButNotNull(settings.Rotate_Knob_Selected_Type, GlobalSettings.globalSettings.selectedDialVpotType))
                {
                    change = true;
                    settings.Rotate_Knob_Selected_Type = GlobalSettings.globalSettings.selectedDialVpotType;
                    if (IsVisibleInPropertyInspector)  PrepareVpotDisplayDropdown();
                    changeShowValue = true;
                }
                if (Tools.DifferentButNotNull(settings.Rotate_Fader_Selected_Type, GlobalSettings.globalSettings.selectedDialFaderType))
                {
                    change = true;
                    settings.Rotate_Fader_Selected_Type = GlobalSettings.globalSettings.selectedDialFaderType;
                    if (IsVisibleInPropertyInspector) PrepareFaderDisplayDropdown();
                    changeShowValue = true;
                }
            }
            // The keep-single-section-open choice is always mirrored from global, new instance or
            // not. It is pushed to the panel only when the panel is open.
            if (GlobalSettings.globalSettings.keepSingleSectionOpen != settings.KeepSingleSectionOpen)
            {
                settings.KeepSingleSectionOpen = GlobalSettings.globalSettings.keepSingleSectionOpen;
                if (IsVisibleInPropertyInspector)
                {
                    collapsableHandler.KeepSingleSectionOpen(string.Empty, settings.KeepSingleSectionOpen);
                    change = true;
                }
            }

            // Ports named "GlobalPort_..." resolve through the global settings. When the MIDI
            // object for such a port no longer matches the live connection, the port mapping has
            // changed and MIDI is reopened. The same check runs for both directions, and both feed
            // one reopen.
            if (settings.selectedMidiOutPort?.StartsWith("GlobalPort_") ?? false)
            {
                if (MidiOut != midiConnection?.MidiOut) reopenMidi = true;
            }
            if (settings.selectedMidiInPort?.StartsWith("GlobalPort_") ?? false)
            {
                if (MidiIn != midiConnection?.MidiIn) reopenMidi = true;
            }
            // The reopen is left out during construction, where the connection is presumably
            // opened later by the constructor itself. Opening it here too would connect twice.
            if (reopenMidi && !calledFromConstructor)
            {
                ConnectMidi();
            }

            if (change && IsVisibleInPropertyInspector)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:GlobalSettingsChanged [{Connection.ContextId} {LogSpec()} - selectedMidiOutPort({settings.selectedMidiOutPort}) selectedMidiChannel({settings.Rotate_CC_Channel})]");
                SendToPI();
            }

            // A new instance has not been drawn yet, so redrawing on its first call would be
            // wasted. Later calls redraw when a display-related setting changed.
            if (changeShowValue && !NewInstance)
            {
                ShowValue(false, null, false);
            }
            NewInstance = false;
        }

        /// <summary>
        /// Removes the handlers first so a repeated call never subscribes twice, which would run
        /// each event twice.
        /// </summary>
        private void AddStreamDeckEvents()
        {
            RemoveStreamDeckEvents();
            // Stream Deck connection handling
            Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear += StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin += streamDeckConnection_OnSendToPlugin;
        }

        private void RemoveStreamDeckEvents()
        {
            Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear -= StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin -= streamDeckConnection_OnSendToPlugin;
        }

        /// <summary>
        /// The Stream Deck connection is shared by all actions, so events are filtered by context
        /// id. Closing the panel saves the settings, so edits made there are kept.
        /// </summary>
        private void StreamDeckConnection_OnPropertyInspectorDidDisappear(object sender, SDEventReceivedEventArgs<PropertyInspectorDidDisappearEvent> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:OnPIDidDisappear [{Connection?.ContextId}]");
                IsVisibleInPropertyInspector = false;
                SaveSettings();
            }
        }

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
        private void PrepareKeepSingleSectionOpen()
        {
            settings.KeepSingleSectionOpen = GlobalSettings.globalSettings.keepSingleSectionOpen;
            collapsableHandler.KeepSingleSectionOpen(string.Empty,settings.KeepSingleSectionOpen);
        }
        /// <summary>
        /// Handles messages from this action's panel. Every property in the payload is handled in
        /// turn, so one message may carry several commands. Values are read as strings, and any
        /// other type is converted with ToObject.
        /// </summary>
        private void streamDeckConnection_OnSendToPlugin(object sender, SDEventReceivedEventArgs<SendToPlugin> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                var result = ((JToken)e.Event.Payload).Children().ToList();
                foreach (JToken t in result)
                {
                    JProperty jp = (JProperty)t;
                    string key = jp.Name;
                    string value = jp.Value.ToObject<string>();

                    // A collapse or expand of a section is saved at once. The key still goes on
                    // through the checks below, which can also match it.
                    if (collapsableHandler?.TryHandle(key,value,settings.KeepSingleSectionOpen)??false)
                    {
                        SaveSettings();
                    }
                    if (key == "ViewLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        StreamDeckLogger.MyLogger.OpenLogFile();
                    }
                    else if (key == "ClearLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        StreamDeckLogger.MyLogger.ClearLogFile();
                    }
                    else if (key == "UploadLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        // Blocks the event thread until the upload finishes. The panel is updated
                        // through the SendToPI callback.
                        FileStorage.UploadLogFileAsync(Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait();
                    }
                    else if (key == "eov" || key=="ExplainOnValue")
                    {
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("ExplainOnValue.html");
                    }
                    else if (key == "LogFileInformation")
                    {
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("LogFileInformation.html");
                    }
                    else if (key == "ok")
                    {
                        // Acknowledges the version message globally, then clears it here and hides
                        // it in the panel.
                        GlobalSettings.SetAcknowledgedVersionNumber(Connection);
                        settings.versionMessage = string.Empty;
                        ShowHideThings();
                        SendToPI();
                    }
                    else if (key == "Eca")
                    {
                        collapsableHandler.OpenAllSections();
                        SendToPI();
                    }
                    else if (key == "Copy")
                    {
                        if (value == "id")
                        {
                            TextCopy.ClipboardService.SetText(GlobalSettings.globalSettings.LogID);
                        }
                    }
                    else if (value == "propertyInspectorPresent")
                    {
                        // PI Connected
                        if (!ConstructorRunning && settings != null && GlobalSettings.IsReceived)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:OnSendToPlugin [{Connection?.ContextId} propertyInspectorPresent]");
                            IsVisibleInPropertyInspector = true;
                            SendPopupWindowToPI(GlobalSettings.NewsToDisplay(CurrentVersion, Connection));
                            // False here because SaveSettings follows, and this presumably pushes
                            // the state to the panel anyway. That avoids a second send.
                            PrepareThings(false);
                            SaveSettings();
                        }
                    }
                    else if (key== "ExplainAlgorithms")
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ExplainAlgorithms [{Connection?.ContextId} {value}]");
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("ExplainAlgorithms.html");
                    }
                    else if (key == "VUCurveEditor")
                    {
                        IsVisibleInPropertyInspector = true;
                        HandleVUCurveEditorMessage(value);
                    }
                    else if (key == "vucalibrate")
                    {
                        IsVisibleInPropertyInspector = true;
                        OpenVUCalibration();
                    }
                    else
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:OnSendToPlugin [{Connection?.ContextId} {value}]");
                    }

                }
            }
        }

        /// <summary>
        /// Empties both port lists. Returns true when there was something to clear in either.
        /// </summary>
        private bool ClearDropdowns()
        {
            int? s1 = (settings.MidiInPort?.Count ?? 0) + (settings.MidiOutPort?.Count ?? 0);

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ClearDropdowns [{Connection?.ContextId} {LogSpec()} count = {s1 ?? 0}]");

            settings.MidiInPort = new List<DisplayMidiItem>();
            settings.MidiOutPort = new List<DisplayMidiItem>();
            return (s1 ?? 0) > 0;
        }

        private void PrepareDropDowns()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:PrepareDropDowns [{Connection?.ContextId} {LogSpec()}]");

            PrepareMidiOutPort();
            PrepareMidiInPort();
            PrepareVpotDisplayDropdown();
            PrepareFaderDisplayDropdown();
            PrepareVUDisplayDropdown();
            PrepareTextDropdowns();
            PrepareTitlePositionDropdown();
            PrepareVUScaleDropdown();

        }

        /// <summary>
        /// Builds the VU curve dropdown with "None" (Linear) first. A saved choice that no longer
        /// exists is added as "(Not found)" so the panel still shows it and does not quietly switch
        /// to another entry.
        /// </summary>
        private void PrepareVUScaleDropdown()
        {
            List<DisplayMidiItem> list = VUCurveFileController.GetLoadedVUCurves(true);
            list.Insert(0, new DisplayMidiItem("None", "Linear"));
            var temp = list.Where(m => m.InternalName == settings.VU_Selected_Scale).FirstOrDefault();
            if (temp == null)
            {
                list.Add(new DisplayMidiItem(settings.VU_Selected_Scale, settings.VU_Selected_Scale + " (Not found)"));
            }
            settings.VU_Scale = list;

            PrepareVUScaleDropdown_Int();
        }

        private void PrepareVUScaleDropdown_Int()
        {
            List<DisplayMidiItem> list = dbCurveController.GetAvailableVUScales(true);
            
            list.Insert(0, new DisplayMidiItem("None", "None"));
            var temp = list.Where(m => m.InternalName == settings.VU_Selected_Scale_Int).FirstOrDefault();
            if (temp == null) list.Add(new DisplayMidiItem(settings.VU_Selected_Scale_Int, settings.VU_Selected_Scale_Int + " (Not found)"));
            settings.VU_Scale_Int = list;

        }

        /// <summary>
        /// Sets the custom layout label and message. The message is cleared first so a fixed file
        /// no longer shows the old error. The message box is shown only when a custom layout is in
        /// use and there is a message.
        /// </summary>
        private void PrepareLayoutFile()
        {
            settings.CustomLayout_Message = string.Empty;
            if (settings.CustomLayout_Use)
            {
                if (string.IsNullOrWhiteSpace(settings.CustomLayout_Fullpath))
                {
                    settings.CustomLayout_Filename = $"<span class='ts-selectfile'>Click to select a file...</span>";
                }
                else
                {
                    LayoutFile ef = LayoutFileController.GetLayoutFileItem(settings.CustomLayout_Fullpath);
                    if (ef != null && ef.IsFound)
                    {
                        if (ef.IsVerifiedOK) settings.CustomLayout_Filename = $"<div class='tooltip-container'><b>{Path.GetFileName(settings.CustomLayout_Fullpath)}</b><div class='tooltip-content'>{settings.CustomLayout_Fullpath}</div></div>";
                        else
                        {
                            settings.CustomLayout_Message = ef.Message;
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
            settings.CustomLayout_Message_Show = (!string.IsNullOrWhiteSpace(settings.CustomLayout_Message) && settings.CustomLayout_Use);

        }

        /// <summary>
        /// The title-position choices depend on the display type and, for knobs, on full or compact
        /// drawing. Any other type leaves the list empty.
        /// </summary>
        private void PrepareTitlePositionDropdown()
        {
            settings.Rotate_TitlePosition = new();
            if (settings.Rotate_Selected_Display_Type == "fader")
            {
                settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Org", "Value at the top, Title on the fader"));
                settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Swap", "Title at the top, Value on the fader"));
                settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Overlap", "Title and Value at the top"));
            }
            else if (settings.Rotate_Selected_Display_Type == "knob")
            {
                if (settings.Rotate_Knob_Display_Full)
                {
                    settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Org", "Value at the side, Title on the V-pot"));
                    settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Swap", "Title at the side, Value on the V-pot"));
                    settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Overlap", "Title and Value on the V-pot"));
                }
                else
                {
                    settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Org", "Value at the top, Title on the V-pot"));
                    settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Swap", "Title at the top, Value on the V-pot"));
                    settings.Rotate_TitlePosition.Add(new DisplayMidiItem("Overlap", "Title and Value at the top"));
                }
            }
        }
        private void PrepareLoggingCheckbox()
        {
            settings.enableLogging = StreamDeckLogger.MyLogger.ShouldILog;
            settings.LogID = settings.LogID = $"<span class='ts-highlight4'>{GlobalSettings.globalSettings.LogID}</span>";
        }

        /// <summary>
        /// The selected V-pot stays in the list even when it is missing or broken, with its name
        /// changed to say why. An existing entry is renamed in place, or a new entry is added when
        /// the list has none.
        /// </summary>
        private void PrepareVpotDisplayDropdown()
        {
            settings.Rotate_Knob_Type = VPotFileController.GetVpotItems();

            var temp = settings.Rotate_Knob_Type.FirstOrDefault(m => m.InternalName == settings.Rotate_Knob_Selected_Type);
            if (!string.IsNullOrWhiteSpace(settings.Rotate_Knob_Selected_Type))
            {
                var vp = VPotFileController.GetVPotFileItem(settings.Rotate_Knob_Selected_Type);
                if (vp != null)
                {
                    if (!(vp?.File.IsFound ?? false))
                    {
                        if (temp != null) temp.Name = settings.Rotate_Knob_Selected_Type + " (Not found)";
                        else settings.Rotate_Knob_Type.Add(new DisplayMidiItem(settings.Rotate_Knob_Selected_Type, settings.Rotate_Knob_Selected_Type + " (Not found)"));
                    }
                    else if (vp.Item?.Name==null)
                    {
                        if (temp != null) temp.Name = settings.Rotate_Knob_Selected_Type + " (Syntax error)";
                        else settings.Rotate_Knob_Type.Add(new DisplayMidiItem(settings.Rotate_Knob_Selected_Type, settings.Rotate_Knob_Selected_Type + " (Syntax error)"));
                    }
    
                }
                else
                {
                    if (temp != null) temp.Name = settings.Rotate_Knob_Selected_Type + " (Not found)";
                    else settings.Rotate_Knob_Type.Add(new DisplayMidiItem(settings.Rotate_Knob_Selected_Type, settings.Rotate_Knob_Selected_Type + " (Not found)"));
                }
            }

        }

        private void PrepareFaderDisplayDropdown()
        {
            // Only designs usable on a horizontal dial are listed. A selected button-only design
            // is shown as unusable, not dropped.
            settings.Rotate_Fader_Type = FaderFileController.GetFaderItems(FaderFileController.eUsage.dialhorizontal);

            if (!string.IsNullOrWhiteSpace(settings.Rotate_Fader_Selected_Type)) 
            {
                var temp = settings.Rotate_Fader_Type.FirstOrDefault(m => m.InternalName == settings.Rotate_Fader_Selected_Type);
                var vp = FaderFileController.GetFaderItem(settings.Rotate_Fader_Selected_Type);
                if (vp != null)
                {
                    // Checked before the file state. A design that did not load has no item and
                    // falls through to the not-found and syntax-error checks below.
                    if (vp.Item != null && !vp.Item.Usage_DialHorizontal)
                    {
                        if (temp != null) temp.Name = vp.Name + " (This is a button design and cannot be used with dials)";
                        else settings.Rotate_Fader_Type.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type, vp.Name + " (This is a button design and cannot be used with dials)"));

                    } else if (!(vp.File?.IsFound??false))
                    {
                        if (temp != null)  temp.Name = settings.Rotate_Fader_Selected_Type + " (Not found)";
                        else settings.Rotate_Fader_Type.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type, settings.Rotate_Fader_Selected_Type + " (Not found)"));
                    }
                    else if (vp.Item?.Name == null)
                    {
                        if (temp != null)  temp.Name = settings.Rotate_Fader_Selected_Type + " (Syntax error)";
                        else settings.Rotate_Fader_Type.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type, settings.Rotate_Fader_Selected_Type + " (Syntax error)"));
                    }

                }
                else
                {
                    if (temp != null)  temp.Name = settings.Rotate_Fader_Selected_Type + " (Not found)";
                    else settings.Rotate_Fader_Type.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type, settings.Rotate_Fader_Selected_Type + " (Not found)"));
                }
            }

        }

        private void PrepareVUDisplayDropdown()
        {
            // Like the fader list, a selected design that is missing or broken stays listed with its name saying why.
            settings.VU_Design = VUFileController.GetVUItems(VUFileController.eUsage.dialhorizontal);
            if (!string.IsNullOrWhiteSpace(settings.VU_Selected_Design))
            {
                var temp = settings.VU_Design.FirstOrDefault(m => m.InternalName == settings.VU_Selected_Design);
                var vu = VUFileController.GetVUItem(settings.VU_Selected_Design);
                string reason = !(vu?.File?.IsFound ?? false) ? " (Not found)" : vu.Item?.Name == null ? " (Syntax error)" : null;
                if (reason == null) return;
                if (temp != null) temp.Name = settings.VU_Selected_Design + reason;
                else settings.VU_Design.Add(new DisplayMidiItem(settings.VU_Selected_Design, settings.VU_Selected_Design + reason));
            }
        }

        private void PrepareMidiOutPort()
        {
            settings.selectedMidiOutPort = Tools.GetOutPortList(out List<DisplayMidiItem> midiOutPort, settings.selectedMidiOutPort, true);
            settings.MidiOutPort = midiOutPort;
        }

        private void PrepareMidiInPort()
        {
            settings.selectedMidiInPort = Tools.GetInPortList(out List<DisplayMidiItem> midiInPort, settings.selectedMidiInPort, true);
            settings.MidiInPort = midiInPort;
        }

        /// <summary>
        /// Puts back what SaveDynamicData set aside; saved lists only when non-null, file labels only when non-blank.
        /// </summary>
        private void RestoreDynamicData()
        {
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

        /// <summary>
        /// Messages from the VU curve editor window: "open" starts streaming the incoming VU values to it
        /// (TrySendVuValueToCurveEditor) after sending it the selected curve file, "close" stops the stream.
        /// </summary>
        private void HandleVUCurveEditorMessage(string value)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:VUCurveEditor [{Connection?.ContextId} {value}]");
            if (value == "open")
            {
                vuCurveEditorOpen = true;
                vuCurveEditorLastValue = null;
                Connection.SendToPropertyInspectorAsync(new JObject { ["action"] = "vuCurveEditorCurve", ["curve"] = VUCurveFileController.GetXMLContent(settings.VU_Selected_Scale) ?? string.Empty });
            }
            else if (value == "close")
            {
                vuCurveEditorOpen = false;
            }
        }

        private void OpenVUCalibration()
        {
            SendPopupWindowToPI("VUCurveEditor.html");
        }

        private void SendDataToVUCalibration(int value)
        {
            Connection.SendToPropertyInspectorAsync(new JObject { ["action"] = "vuCurveEditorValue", ["value"] = value });
        }

    }
}
