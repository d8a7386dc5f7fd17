using BarRaider.SdTools;
using BarRaider.SdTools.Backend;
using BarRaider.SdTools.Wrappers;
using Midi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.JavaScript;
using System.Threading;
using TextCopy;

namespace StreamDeck_Midi
{
    public partial class PluginActionMultiMCU : EncoderBase
    {
        private void SaveHandler(object token)
        {
            try
            {
                var cancellationToken = (CancellationToken)token;
                // Waits up to 500 ms and then saves, unless the token is cancelled first. A newer
                // change can cancel a pending save, so a burst of edits leads to a single save.
                WaitHandle.WaitAny(new[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(500));
                if (cancellationToken.IsCancellationRequested)
                    return;

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MultiMCU:SaveHandler [" + Connection?.ContextId + " saving settings]");
                // Any exception from saving is swallowed by the empty catch below, so a failed
                // save leaves no trace and delayedGlobalSave stays set for the next run.
                SaveSettings();

                // The global save is folded into this delayed save. The flag is cleared only after
                // SaveGlobalSettings returns, so a throw leaves it set for the next run.
                if (delayedGlobalSave)
                {
                    SaveGlobalSettings();
                    delayedGlobalSave = false;
                }
            }
            catch
            { }
        }

        private void LogChange(string name, int? idx, string oldvalue, string value)
        {
            var idxs = idx is not null ? idx.ToString() : string.Empty;
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:ReceivedSettings [{Connection.ContextId} '{name}_{idxs}' - '{oldvalue}' => '{value}']");
        }

        private void VpotConfigFileChanged(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            if (IsVisibleInPropertyInspector)
            {
                PrepareVpotDisplayDropdowns();
            }
            ShowValue();
        }

        private void FaderConfigFileChanged(WatcherChangeTypes ct, string file, string oldFile = "")
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:FaderConfigFileChanged [{Connection.ContextId} {LogSpec()} Fader file '{file}' changed]");
            if (IsVisibleInPropertyInspector)
            {
                PrepareFaderDisplayDropdowns();
            }
            ShowValue();
        }

        private void MidiStateRestored()
        {
            ShowValue(true);
        }

        /// <summary>
        /// On a new dial that has never seen global settings, global values win wherever they exist
        /// and the dial's own values seed any global value that is still blank. Otherwise only the
        /// layout is seeded and the MIDI ports are synced. Returns at once while
        /// IgnoreGlobalSettings is set, so that writes made from here do not re-enter.
        /// </summary>
        private void GlobalSettingsChanged(bool calledFromContructor = false)
        {
            if (IgnoreGlobalSettings) return;

            bool update_from_global_settings = false;
            bool common_update_from_global_settings = false;
            bool common_update_vpot_changed = false;
            bool common_update_fader_changed = false;
            bool common_update_settings = false;
            bool common_update_midi = false;
            bool common_update_layouts = false;
            bool common_update_dialnr = false;
            bool common_update_gdialnr = false;
            bool common_update_glayout = false;


            // showInit is cleared on every call. It is set again below only when the global layout
            // or ports were missing, and the panel then asks the user to confirm ports.
            settings.showInit = false;

            if (!GlobalSettingsInitialized && NewInstance)
            {
                // The dial has four slots, numbered 1 to 4. The first slot whose value is
                // non-blank seeds the global value, and the later slots are then compared against
                // it.
                for (int idx = 1; idx < 5; idx++)
                {
                    if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedDialMCUCommandType))
                    {
                        GlobalSettings.globalSettings.selectedDialMCUCommandType = GSV("Rotate_Selected_Command_Type", idx);
                        common_update_settings = true;
                    }
                    else
                    {
                        if ((GSV("Rotate_Selected_Command_Type", idx) != GlobalSettings.globalSettings.selectedDialMCUCommandType))
                        {
                            update_from_global_settings = true;
                            SSV("Rotate_Selected_Command_Type", idx, GlobalSettings.globalSettings.selectedDialMCUCommandType);
                            common_update_vpot_changed = true;
                            common_update_from_global_settings = true;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedDialMCUVpotType))
                    {
                        GlobalSettings.globalSettings.selectedDialMCUVpotType = GSV("Rotate_Knob_Selected_Type", idx);
                        common_update_settings = true;
                    }
                    else
                    {
                        if ((GSV("Rotate_Knob_Selected_Type", idx) != GlobalSettings.globalSettings.selectedDialMCUVpotType))
                        {
                            update_from_global_settings = true;
                            SSV("Rotate_Knob_Selected_Type", idx, GlobalSettings.globalSettings.selectedDialMCUVpotType);
                            common_update_vpot_changed = true;
                            common_update_from_global_settings = true;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedDialMCUFaderType))
                    {
                        GlobalSettings.globalSettings.selectedDialMCUFaderType = GSV("Rotate_Fader_Selected_Type", idx);
                        common_update_settings = true;
                    }
                    else
                    {
                        if ((GSV("Rotate_Fader_Selected_Type", idx) != GlobalSettings.globalSettings.selectedDialMCUFaderType))
                        {
                            update_from_global_settings = true;
                            SSV("Rotate_Fader_Selected_Type", idx, GlobalSettings.globalSettings.selectedDialMCUFaderType);
                            common_update_fader_changed = true;
                            common_update_from_global_settings = true;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedDialFrame))
                    {
                        GlobalSettings.globalSettings.selectedDialFrame = GSV("Rotate_Selected_Frame", idx);
                        common_update_settings = true;
                    }
                    else
                    {
                        if ((GSV("Rotate_Selected_Frame", idx) != GlobalSettings.globalSettings.selectedDialFrame))
                        {
                            update_from_global_settings = true;
                            SSV("Rotate_Selected_Frame", idx, GlobalSettings.globalSettings.selectedDialFrame);
                            common_update_fader_changed = true;
                            common_update_from_global_settings = true;
                        }
                    }

                    if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedDialFrameColor))
                    {
                        GlobalSettings.globalSettings.selectedDialFrameColor = GSV("Rotate_Frame_Color", idx);
                        common_update_settings = true;
                    }
                    else
                    {
                        if ((GSV("Rotate_Frame_Color", idx) != GlobalSettings.globalSettings.selectedDialFrameColor))
                        {
                            update_from_global_settings = true;
                            SSV("Rotate_Frame_Color", idx, GlobalSettings.globalSettings.selectedDialFrameColor);
                            common_update_from_global_settings = true;
                        }
                    }

                    // Runs after the frame and colour sync for this slot, so a legacy frame code
                    // copied in from global settings is still converted for the slot.
                    FixFrameProperties(idx);
                }

                if (settings.NonSelectedItemsOpacity != GlobalSettings.globalSettings.selectedDialOpacity)
                {
                    update_from_global_settings = true;
                    settings.NonSelectedItemsOpacity = GlobalSettings.globalSettings.selectedDialOpacity;
                    common_update_from_global_settings = true;
                }
                if (settings.Display4PotJagged != GlobalSettings.globalSettings.selectedDialJagged)
                {
                    update_from_global_settings = true;
                    settings.Display4PotJagged = GlobalSettings.globalSettings.selectedDialJagged;
                    // Jagged and straight are kept as exact opposites, so one of them is always
                    // set.
                    settings.Display4PotStraight = !settings.Display4PotJagged;
                    common_update_from_global_settings = true;
                }

                if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedMCUNr))
                {
                    GlobalSettings.globalSettings.selectedMCUNr = settings.SelectedDeviceNumber;
                    common_update_settings = true;
                }
                else
                {
                    if ((settings.SelectedDeviceNumber != GlobalSettings.globalSettings.selectedMCUNr))
                    {
                        update_from_global_settings = true;
                        settings.SelectedDeviceNumber = GlobalSettings.globalSettings.selectedMCUNr;
                        common_update_from_global_settings = true;
                    }
                }

                // Layout handling
                if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedMackieLayout))
                {
                    GlobalSettings.globalSettings.selectedMackieLayout = settings.selectedMackieLayout;
                    common_update_glayout = true;
                    common_update_settings = true;
                    // A blank global layout means this is the first dial set up, so the port
                    // confirmation prompt is shown.
                    settings.showInit = true;
                    update_from_global_settings = true;
                }
                else
                {
                    if ((settings.selectedMackieLayout != GlobalSettings.globalSettings.selectedMackieLayout))
                    {
                        update_from_global_settings = true;
                        common_update_layouts = true;
                        settings.selectedMackieLayout = GlobalSettings.globalSettings.selectedMackieLayout;
                    }
                }


                // Ports are looked up by multi_common.iDeviceNr, but SetMCUPorts below writes them
                // under DeviceNr.
                var port = GlobalSettings.globalSettings.GetMCUPorts(multi_common.iDeviceNr);
                if (port.IsInitialized)
                {
                    // The MIDI reconnect further down is triggered only when a port actually
                    // differs. Copying identical values still counts as unchanged.
                    common_update_midi = settings.selectedMidiInPort != port.InPort || settings.selectedMidiOutPort != port.OutPort;
                    update_from_global_settings = update_from_global_settings || common_update_midi;
                    settings.selectedMidiInPort = port.InPort;
                    settings.selectedMidiOutPort = port.OutPort;

                    var msg = common_update_midi ? $" port info updated from global settings" : "port info unchanged";
                    if (common_update_gdialnr)
                        msg += $", device number updated";
                    if (common_update_dialnr)
                        msg += $", global device number updated";
                    if (common_update_layouts)
                        msg += $", layout updated";
                    if (common_update_glayout)
                        msg += $", global layout updated";

                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:GlobalSettingsChanged [{Connection.ContextId} New dial, {msg}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
                }
                else
                {
                    IgnoreGlobalSettings = true;
                    // IgnoreGlobalSettings is raised around SetMCUPorts so the global change this
                    // write raises is not handled by this same method while it is still running.
                    GlobalSettings.globalSettings.SetMCUPorts(DeviceNr, settings.selectedMidiInPort, settings.selectedMidiOutPort, false);
                    IgnoreGlobalSettings = false;
                    common_update_settings = true;
                    settings.showInit = true;
                    update_from_global_settings = true;

                    var msg = $" global port info missing, updated from button data";
                    if (common_update_gdialnr)
                        msg += $", device number updated";
                    if (common_update_dialnr)
                        msg += $", global device number updated";
                    if (common_update_layouts)
                        msg += $", layout updated";
                    if (common_update_glayout)
                        msg += $", global layout updated";



                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:GlobalSettingsChanged [{Connection.ContextId} New dial, {msg}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedMackieLayout))
                {
                    GlobalSettings.globalSettings.selectedMackieLayout = settings.selectedMackieLayout;
                    common_update_settings = true;
                    common_update_glayout = true;
                }

                var port = GlobalSettings.globalSettings.GetMCUPorts(multi_common.iDeviceNr);

                if (port.IsInitialized)
                {
                    common_update_midi = settings.selectedMidiInPort != port.InPort || settings.selectedMidiOutPort != port.OutPort;
                    update_from_global_settings = common_update_midi;
                    settings.selectedMidiInPort = port.InPort;
                    settings.selectedMidiOutPort = port.OutPort;

                    string msg = common_update_midi ? "port info updated from global settings" : "port info up to date";
                    if (common_update_glayout)
                        msg += ", global layout updated";


                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:GlobalSettingsChanged [{Connection.ContextId} Existing dial, {msg}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
                }
                else
                {
                    IgnoreGlobalSettings = true;
                    GlobalSettings.globalSettings.SetMCUPorts(DeviceNr, settings.selectedMidiInPort, settings.selectedMidiOutPort, false);
                    IgnoreGlobalSettings = false;
                    common_update_settings = true;

                    string msg = $" global port info missing, updated from button data";
                    if (common_update_glayout)
                        msg += ", global layout updated";

                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:GlobalSettingsChanged [{Connection.ContextId} Existing dial, {msg}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
                }
            }

            // Saved without a callback, so this dial's own write does not come back into this
            // method.
            if (common_update_settings) GlobalSettings.SaveGlobalSettingsNoCallback(Connection);

            // During construction the MIDI connection and the display are not touched here. The
            // constructor is expected to do those itself.
            if (common_update_midi && !calledFromContructor)
            {
                ConnectMidi();
                common_update_from_global_settings = true;
            }
            if (update_from_global_settings)
            {
                if (IsVisibleInPropertyInspector)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:GlobalSettingsChanged [{Connection.ContextId} {LogSpec()} - selectedMidiOutPort({settings.selectedMidiOutPort})]");
                    if (common_update_fader_changed && !calledFromContructor) PrepareFaderDisplayDropdowns();
                    if (common_update_vpot_changed && !calledFromContructor) PrepareVpotDisplayDropdowns();
                    if (common_update_layouts && !calledFromContructor)
                    {
                        PrepareAreaDropdowns();
                        PrepareFunctionDropDowns();
                    }
                    // When the ports changed, SaveSettings persists them. Otherwise SendToPI only
                    // refreshes the panel.
                    if (common_update_midi) SaveSettings(); else SendToPI();
                }
                else
                {
                    SaveSettings();
                }
            }
            if (common_update_from_global_settings && !calledFromContructor)
            {
                multi_common.ShowValue(isPressed, isRotating, ButtonPosition);
            }
            GlobalSettingsInitialized = true;
            NewInstance = false;
        }

        /// <summary>
        /// Migrates the old single-code frame styles into a frame type plus an RGBA colour. Codes
        /// ending in A map to "AT" and the rest map to "F". Any other code, including the new ones,
        /// is left unchanged, so running this again does nothing.
        /// </summary>
        void FixFrameProperties(int idx)
        {
            switch (GSV("Rotate_Selected_Frame", idx))
            {
                case "W":
                    SSV("Rotate_Selected_Frame", idx, "F");
                    SSV("Rotate_Frame_Color", idx, "#FFFFFFFF");
                    break;
                case "Y":
                    SSV("Rotate_Selected_Frame", idx, "F");
                    SSV("Rotate_Frame_Color", idx, "#FFF75CFF");
                    break;
                case "G":
                    SSV("Rotate_Selected_Frame", idx, "F");
                    SSV("Rotate_Frame_Color", idx, "#5FFF5DFF");
                    break;
                case "B":
                    SSV("Rotate_Selected_Frame", idx, "F");
                    SSV("Rotate_Frame_Color", idx, "#5C5DFFFF");
                    break;
                case "R":
                    SSV("Rotate_Selected_Frame", idx, "F");
                    SSV("Rotate_Frame_Color", idx, "#FF2D2DFF");
                    break;
                case "Bl":
                    SSV("Rotate_Selected_Frame", idx, "F");
                    SSV("Rotate_Frame_Color", idx, "#000000FF");
                    break;
                case "WA":
                    SSV("Rotate_Selected_Frame", idx, "AT");
                    SSV("Rotate_Frame_Color", idx, "#FFFFFFFF");
                    break;
                case "YA":
                    SSV("Rotate_Selected_Frame", idx, "AT");
                    SSV("Rotate_Frame_Color", idx, "#f9d903FF");
                    break;
                case "GA":
                    SSV("Rotate_Selected_Frame", idx, "AT");
                    SSV("Rotate_Frame_Color", idx, "#43f903FF");
                    break;
                case "BA":
                    SSV("Rotate_Selected_Frame", idx, "AT");
                    SSV("Rotate_Frame_Color", idx, "#0388f9FF");
                    break;
                case "RA":
                    SSV("Rotate_Selected_Frame", idx, "AT");
                    SSV("Rotate_Frame_Color", idx, "#f90309FF");
                    break;
            }
        }



        private void AddStreamDeckEvents()
        {
            // Unsubscribes first so that calling this twice never attaches the handlers twice.
            // Removing a handler that was never added is a no-op.
            RemoveStreamDeckEvents();

            Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear += StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin += streamDeckConnection_OnSendToPlugin;
        }

        private void RemoveStreamDeckEvents()
        {
            Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear -= StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin -= streamDeckConnection_OnSendToPlugin;
        }

        private void StreamDeckConnection_OnPropertyInspectorDidDisappear(object sender, SDEventReceivedEventArgs<BarRaider.SdTools.Communication.SDEvents.PropertyInspectorDidDisappearEvent> e)
        {
            // The event is raised for every action on the deck, so only this instance's context is
            // handled.
            if (e.Event.Context == Connection?.ContextId)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MultiMCU:OnPIDidDisappear [" + Connection?.ContextId + "]");
                IsVisibleInPropertyInspector = false;
                // Saves when the panel closes, so edits are not left waiting on the delayed save.
                SaveSettings();
            }
        }

        private void PrepareThings(bool sendToPI = false)
        {
            PrepareDropDowns();
            PrepareTranslationFileNames();
            PrepareLoggingCheckbox();
            PrepareKeepSingleSectionOpen();
            ShowHideThings();
            if (sendToPI) SendToPI();
        }

        private void PrepareKeepSingleSectionOpen()
        {
            settings.KeepSingleSectionOpen = GlobalSettings.globalSettings.keepSingleSectionOpen;
            collapsableHandler.KeepSingleSectionOpen(string.Empty, settings.KeepSingleSectionOpen);
        }

        private void DawController_PortChangedEvent()
        {
            PrepareMidiOutPort();
            PrepareMidiInPort();
            SendToPI();
        }


        private void streamDeckConnection_OnSendToPlugin(object sender, SDEventReceivedEventArgs<BarRaider.SdTools.Events.SendToPlugin> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                var jObject = e.Event.Payload;
                // Each property in the payload is one request from the panel. Several can arrive
                // together and are handled in order.
                var things = jObject.Children().ToList();
                foreach (var thing in things)
                {
                    var property = (JProperty)thing;
                    var name = property.Name;
                    var valu = property.Value.ToObject<string>();
                    // Section open and close messages are handled first. The name is then still
                    // checked against the cases below.
                    if (collapsableHandler?.TryHandle(name, valu, settings.KeepSingleSectionOpen) == true)
                    {
                        SaveSettings();
                    }
                    if (name == "ViewLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        StreamDeckLogger.MyLogger.OpenLogFile();
                    }
                    else if (name == "ClearLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        StreamDeckLogger.MyLogger.ClearLogFile();
                    }
                    else if (name == "UploadLog")
                    {
                        IsVisibleInPropertyInspector = true;
                        // Blocks the event thread until the upload finishes.
                        FileStorage.UploadLogFileAsync(Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait();
                    }
                    else if (name == "Copy")
                    {
                        if (valu == "id")
                        {
                            ClipboardService.SetText(GlobalSettings.globalSettings.LogID);
                        }
                    }
                    else if (name == "LogFileInformation")
                    {
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("LogFileInformation.html");
                    }
                    else if (name == "ok")
                    {
                        GlobalSettings.SetAcknowledgedVersionNumber(Connection);
                        settings.versionMessage = string.Empty;
                        ShowHideThings();
                        SendToPI();
                    }
                    else if (name == "Eca")
                    {
                        collapsableHandler.OpenAllSections();
                        SendToPI();
                    }
                    else if (name == "portsok")
                    {
                        settings.showInit = false;
                        SendToPI();
                    }
                    else if (valu == "propertyInspectorPresent")
                    {
                        // Ignored until the constructor has finished and global settings have
                        // arrived. Otherwise the dropdowns would be built from incomplete data.
                        if (!ConstructorRunning && settings != null && GlobalSettings.IsReceived)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MultiMCU:OnSendToPlugin [" + Connection?.ContextId + " propertyInspectorPresent]");
                            IsVisibleInPropertyInspector = true;
                            SendPopupWindowToPI(GlobalSettings.NewsToDisplay(CurrentVersion, Connection));
                            PrepareThings();
                            SaveSettings();
                        }
                    }
                    else if (name == "ExplainAlgorithms")
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"DialScript:ExplainAlgorithms [{Connection?.ContextId} {valu}]");
                        IsVisibleInPropertyInspector = true;
                        SendPopupWindowToPI("ExplainAlgorithms.html");
                    }
                }
            }
        }

        private bool ClearDropdowns()
        {
            // Both lists are counted. The return value reports whether there was anything to clear.
            int count = (settings.MidiInPort?.Count ?? 0) + (settings.MidiOutPort?.Count ?? 0);
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:ClearDropdowns [{Connection?.ContextId} {LogSpec()} count = {count}]");

            settings.MidiInPort = [];
            settings.MidiOutPort = [];
            return count > 0;
        }

        void PrepareLayoutDropdown()
        {
            var layouts = MCUFileController.GetLoadedLayouts();


            // Check for configured layout not in available layouts
            var layout = layouts.Where(m => m.InternalName == settings.selectedMackieLayout).FirstOrDefault();
            // A saved layout that is no longer loaded is kept as a "(Not found)" entry, so the
            // panel still shows it rather than silently changing the selection. Its display name
            // is the last known name plus the suffix.
            if (layout == null)
            {
                layouts.Add(new DisplayMidiItem(settings.selectedMackieLayout, settings.selectedLayoutName + " (Not found)", "", ""));
            }
            else
            {
                settings.selectedLayoutName = layout.Name;
            }

            settings.layout = layouts;
        }


        void PrepareDeviceList()
        {
            settings.DeviceNumber = [];
            // Offers device numbers 1 to 8. Each is labelled Extender or Main device from the user
            // settings.
            for (int i = 1; i < 9; i++)
            {
                var mainpart = (UserSettings.GetExtender(i) == true) ? "Extender" : "Main device";
                settings.DeviceNumber.Add(new DisplayMidiItem($"{i}", $"{i} - {mainpart}", "", ""));
            }
        }

        void PrepareRotateAreaDropdown()
        {
            var areaItems = GetRotateAreaItems();
            areaItems.Insert(0, new DisplayMidiItem("None", "None", "", ""));

            for (var i = 1; i < 5; i++)
            {
                var selItem = GSV("Rotate_selectedArea", i);
                var area = areaItems.Where(m => m.InternalName == selItem).FirstOrDefault();
                // If the saved value is not a section name, it is tried as a command ID from the
                // selected layout, and that command's section is used. This resolves selections
                // that were stored as a command.
                if (area == null)
                {
                    if (multi_common.SelectedLayoutFile != null)
                    {
                        var command = multi_common.SelectedLayoutFile?.GetCommands().Where(m => m.ID == selItem).FirstOrDefault();
                        if (command != null)
                        {
                            area = areaItems.Where(m => m.InternalName == command.Area).FirstOrDefault();
                        }
                    }
                }
                if (area == null)
                {
                    // An empty selection defaults to "Generic". A value that still cannot be
                    // resolved is kept as a "(Not found)" entry so it is not lost.
                    if (string.IsNullOrWhiteSpace(selItem))
                        SSV("Rotate_selectedArea", i, "Generic");
                    else
                        areaItems.Add(new DisplayMidiItem(selItem, $"{GSV("Rotate_selectedArea", i)} (Not found)", "", ""));
                }
                else
                {
                    // Both the resolved internal name and the display name are stored, so a
                    // selection stored as a command ID is rewritten to its section.
                    SSV("Rotate_selectedAreaName", i, area.Name);
                    SSV("Rotate_selectedArea", i, area.InternalName);
                }

                // Each slot gets the same list object, and that list can grow with "(Not found)"
                // entries from earlier slots.
                SL("Rotate_Area", i, areaItems);
            }
        }

        void PrepareRotateWPAreaDropdown()
        {
            var areaItems = GetRotateAreaItems(true);
            // The two inserts at index 0 leave "None" first and "Same" second.
            areaItems.Insert(0, new DisplayMidiItem("Same", "Same section and function as above", "", ""));
            areaItems.Insert(0, new DisplayMidiItem("None", "None", "", ""));
            for (var i = 1; i < 5; i++)
            {
                var selItem = GSV("RotateWP_selectedArea", i);
                var area = areaItems.Where(m => m.InternalName == selItem).FirstOrDefault();
                if (area == null)
                {
                    if (multi_common.SelectedLayoutFile != null)
                    {
                        var command = multi_common.SelectedLayoutFile?.GetCommands().Where(m => m.ID == selItem).FirstOrDefault();
                        if (command != null)
                        {
                            area = areaItems.Where(m => m.InternalName == command.Area).FirstOrDefault();
                        }
                    }
                }
                if (area == null)
                {
                    if (string.IsNullOrWhiteSpace(selItem))
                        SSV("RotateWP_selectedArea", i, "Generic");
                    else
                        areaItems.Add(new DisplayMidiItem(selItem, $"{GSV("RotateWP_selectedArea", i)} (Not found)", "", ""));
                }
                else
                {
                    SSV("RotateWP_selectedAreaName", i, area.Name);
                    SSV("RotateWP_selectedArea", i, area.InternalName);
                }

                SL("RotateWP_Area", i, areaItems);
            }

        }

        void PreparePressAreaDropdown()
        {
            var areaItems = GetPressAreaItems();
            areaItems.Insert(0, new DisplayMidiItem("None", "None", "", ""));
            for (var i = 1; i < 5; i++)
            {
                var selItem = GSV("Press_selectedArea", i);
                var area = areaItems.Where(m => m.InternalName == selItem).FirstOrDefault();

                if (area == null)
                {
                    if (multi_common.SelectedLayoutFile != null)
                    {
                        var command = multi_common.SelectedLayoutFile?.GetCommands().Where(m => m.ID == selItem).FirstOrDefault();
                        if (command != null)
                        {
                            area = areaItems.Where(m => m.InternalName == command.Area).FirstOrDefault();
                        }
                    }
                }
                if (area == null)
                {
                    if (string.IsNullOrWhiteSpace(selItem))
                        SSV("Press_selectedArea", i, "Generic");
                    else
                        areaItems.Add(new DisplayMidiItem(selItem, $"{GSV("Press_selectedArea", i)} (Not found)", "", ""));
                }
                else
                {
                    SSV("Press_selectedAreaName", i, area.Name);
                    SSV("Press_selectedArea", i, area.InternalName);
                }

                SL("Press_Area", i, areaItems);
            }
        }

        void PrepareTapAreaDropdown()
        {
            var areaItems = GetPressAreaItems();
            areaItems.Insert(0, new DisplayMidiItem("None", "None", "", ""));
            for (var i = 1; i < 5; i++)
            {
                var selItem = GSV("Tap_selectedArea", i);
                var area = areaItems.Where(m => m.InternalName == selItem).FirstOrDefault();

                if (area == null)
                {
                    if (multi_common.SelectedLayoutFile != null)
                    {
                        var command = multi_common.SelectedLayoutFile?.GetCommands().Where(m => m.ID == selItem).FirstOrDefault();
                        if (command != null)
                        {
                            area = areaItems.Where(m => m.InternalName == command.Area).FirstOrDefault();
                        }
                    }
                }
                if (area == null)
                {
                    if (string.IsNullOrWhiteSpace(selItem))
                        SSV("Tap_selectedArea", i, "Generic");
                    else
                        areaItems.Add(new DisplayMidiItem(selItem, $"{GSV("Tap_selectedArea", i)} (Not found)", "", ""));
                }
                else
                {
                    SSV("Tap_selectedAreaName", i, area.Name);
                    SSV("Tap_selectedArea", i, area.InternalName);
                }

                SL("Tap_Area", i, areaItems);
            }
        }

        void PrepareRotateFunctionDropdowns()
        {
            for (var i = 1; i < 5; i++)
            {
                var selItem = GSV("Rotate_selectedArea", i);
                // The slot's section is passed both as the section and as the current selection,
                // and the function list is built from it.
                PrepareRotateFunctionDropdown("", selItem, selItem, false, i);
            }
        }


    }
}
