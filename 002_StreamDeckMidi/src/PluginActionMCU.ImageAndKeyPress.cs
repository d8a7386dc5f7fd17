using BarRaider.SdTools;
using BarRaider.SdTools.Backend;
using BarRaider.SdTools.Wrappers;
using System.ComponentModel.DataAnnotations;
using StreamDeck_Midi.Script;
using Throttler;
using Midi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using ImageCacheController2;
using System.Threading.Channels;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using static System.Net.Mime.MediaTypeNames;
using System.Reflection.PortableExecutable;

namespace StreamDeck_Midi
{
    public partial class PluginActionMCU : KeypadBase
    {
        private void SetImage(SKBitmap srcImage, imageOption iOption = imageOption.None)
        {
            try
            {
                lock (imageLock)
                {
                    // Each call works on its own copy, so the caller may dispose or reuse its
                    // bitmap after this returns; the copy is what gets stored as LastImageShown.
                    SKBitmap src = srcImage.Copy();

                    string Hash = ImageCacheController2.Tools.ImageToSHA512(src);

                    // While a warning image is up, ordinary images only update LastImageShown, so
                    // that RestoreAfterWarning can put back the most recent one rather than the
                    // one from before the warning.
                    if (iOption == imageOption.ShowWarning)
                    {
                        // A second warning while one is already showing is ignored, so it does not
                        // send the same image through the throttler again.
                        if (!isShowingWarningImage)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:SetImage [{Connection.ContextId} Showing warning image]");

                            isShowingWarningImage = true;
                            imageThrottler.SetImage(src);
                        }
                    }
                    else if (iOption == imageOption.RestoreAfterWarning)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:SetImage [{Connection.ContextId} restoring after warning image]");

                        isShowingWarningImage = false;
                        // Whatever was last stored is shown again here, which may be an image that
                        // arrived while the warning was up. If no image was stored, LastImageShown
                        // is null when it is passed on.
                        imageThrottler.SetImage(LastImageShown);
                    }
                    else
                    {
                        // The flag and LastImageShown are changed only under imageLock, so a
                        // warning, a restore and a normal update cannot interleave.
                        if (isShowingWarningImage)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:SetImage [{Connection.ContextId} set image to show after warning image]");

                            LastImageShown = src;
                        }
                        else
                        {
                            imageThrottler.SetImage(src);
                            LastImageShown = src;
                        }

                    }
                }
            }
            catch (System.Exception e)
            {
                // Any failure, including a null srcImage at Copy, is logged and swallowed, so the
                // key keeps its previous image.
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MCU:SetImage [Exception: {e}]");
            }
        }
        private void SetBackgroundImage()
        {
            // A background path that is only whitespace counts as unset and falls back to the
            // default background.
            if (!string.IsNullOrWhiteSpace(settings.backgroundImageFullPath))
                SetImage(settings.backgroundImageFullPath);
            else
                SetImage(ImageController.DefaultBackgroundImage);
        }

        private string GetImageFolderPath(string part = "")
        {
            // When a subfolder is given, the result is relative to the plugin folder. When it is
            // not, the folder the user configured is returned instead.
            if (!string.IsNullOrWhiteSpace(part))
            {
                string ret = Path.Combine(Tools.PluginPath, part);
                // Outside Windows, backslashes from Windows-style relative parts are turned into
                // forward slashes so the path resolves.
                if (!Tools.IsWindows)
                    ret = ret.Replace("\\", "/");
                return ret;
            }
            else
                return settings.ImageFolderFullPath;
        }

        private void PrepareDropDowns()
        {
            // The dropdowns are filled in this order. Any exception stops the remaining dropdowns
            // from being filled and is only logged.
            try
            {
                PrepareMidiInPort();
                PrepareMidiOutPort();
                PrepareDeviceList();
                PrepareLayoutDropdown();
                PrepareSectionDropdown();
                PrepareFunctionDropdown();
                PrepareFaderDesignDropdown();
                PrepareStateTextDropdownInit();
                PrepareVpotDropdown();
            }
            catch (System.Exception ee)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MCU:PrepareDropDowns [{Connection?.ContextId} {LogSpec()} Exception:{ee}]");
            }
        }
        
        private bool ClearDropdowns()
        {
            // This is the total of all lists, so it returns true if any list had entries.
            int delReasult = (settings.layout?.Count ?? 0) +
                (settings.Area?.Count ?? 0) +
                (settings.MidiInPort?.Count ?? 0) +
                (settings.MidiOutPort?.Count ?? 0) +
                (settings.Function?.Count ?? 0) +
                (settings.faderDisplay?.Count ?? 0) +
                (settings.rotaryDisplay?.Count ?? 0) +
                (settings.faderText?.Count ?? 0);

            settings.layout = new System.Collections.Generic.List<DisplayMidiItem>();
            settings.Area = new System.Collections.Generic.List<DisplayMidiItem>();
            settings.MidiInPort = new System.Collections.Generic.List<DisplayMidiItem>();
            settings.MidiOutPort = new System.Collections.Generic.List<DisplayMidiItem>();
            settings.Function = new System.Collections.Generic.List<DisplayMidiItem>();
            settings.faderDisplay = new System.Collections.Generic.List<DisplayMidiItem>();
            settings.faderText = new System.Collections.Generic.List<DisplayMidiItem>();
            settings.rotaryDisplay = new System.Collections.Generic.List<DisplayMidiItem>();
            return delReasult > 0;
        }

        private void SetMultiActionWarningVisibility()
        {
            // The multi-action warning is shown only for Fader and Rotary commands inside a
            // multi-action. KeyPressed_Fader and KeyPressed_Vpot start no worker thread when the
            // press comes from a multi-action.
            settings.showMultiActionWarning = (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Fader || SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Rotary) ? IsInMultiAction : false;
        }
        private void PrepareInitAndMain()
        {
            ShowHideFaderRotaryThings();
            PrepareImagePathFields();
            PrepareLoggingCheckbox();
            PrepareDropDowns();
        }
        private void PrepareImagePathFields()
        {
            CheckImagePaths();
            PrepareBackgroundImage();
            PrepareImageFolder();
            PrepareFaderImage();
            PrepareVUImage();
            ShowHideFaderRotaryThings();
        }

        private void ClearVUImagePaths()
        {
            settings.VUImage = string.Empty;
            settings.VUImageFilename = string.Empty;
            settings.VUImageFullPath = string.Empty;
        }
        private void ClearImageFolderPaths()
        {
            settings.ImageFolder = string.Empty;
            settings.ImageFolderFilename = string.Empty;
            settings.ImageFolderFullPath = string.Empty;
        }
        private void ClearBackgroundImagePaths()
        {
            settings.backgroundImage = string.Empty;
            settings.backgroundImageFilename = string.Empty;
            settings.backgroundImageFullPath = string.Empty;
        }
        private void ClearFaderImagePaths()
        {
            settings.FaderImage = string.Empty;
            settings.FaderImageFilename = string.Empty;
            settings.FaderImageFullPath = string.Empty;
        }
        private void PrepareLoggingCheckbox()
        {
            settings.enableLogging = StreamDeckLogger.MyLogger.ShouldILog;
            // The value is wrapped in a span with a CSS class for the property inspector.
            settings.LogID = settings.LogID = $"<span class='ts-highlight4'>{GlobalSettings.globalSettings.LogID}</span>";
        }
        private void ShowValue(
            bool forceDisplay = false,
            int iOn = 127)
        {
            // Nothing is shown until a command has been resolved from the layout.
            if (SelectedCommand == null) return;

            string trackName = GetTrackName();

            // A fader or rotary image is cleared once the command becomes a type that does not
            // draw an image.
            if (imageDisplayed
                && SelectedCommand.ButtonType != MCUButtonCommand.eButtonType.Fader && SelectedCommand.ButtonType != MCUButtonCommand.eButtonType.Rotary)
            {
                SetImage((string)null);
                imageDisplayed = false;
            }

            if (SelectedCommand.ButtonType == MCUButtonCommand.eButtonType.Fader)
            {
                ShowValue_Fader(trackName);
            }
            else if (SelectedCommand.ButtonType == MCUButtonCommand.eButtonType.Rotary)
            {
                ShowValue_VPot(trackName);
            }
            else if (SelectedCommand.IsLCD)
            {
                ShowValue_LCD();
            }
            else if (SelectedCommand.IsTime)
            {
                ShowValue_TimeCode();
            }
            else if (SelectedCommand.IsAssignment)
            {
                ShowValue_Assignment();
            }
            else if (SelectedCommand.IsChannelStrip)
            {
                // While the constructor runs, an empty track name does not overwrite the existing
                // title. After construction, even an empty name is applied so stale titles are
                // cleared.
                if (!string.IsNullOrWhiteSpace(trackName) || !ConstructorRunning) SetTitle(trackName);

                // Switch commands also refresh their on/off state image.
                if (SelectedCommand?.IsSwitch ?? false)
                    TriggerState(null);
            }
            else if (SelectedCommand.IsForSelectedTrack)
            {
                if (!string.IsNullOrWhiteSpace(trackName) || !ConstructorRunning) SetTitle(trackName);

                if (SelectedCommand?.IsSwitch ?? false)
                    TriggerState(null);
            }
        }

        private void ShowValue_Assignment()
        {
            string assignment = midiConnection.GetAssignment();
            // Same rule as for track names: an empty assignment is applied only after
            // construction.
            if (!string.IsNullOrWhiteSpace(assignment) || !ConstructorRunning) SetTitle(assignment);
        }

        private void PrepareMidiOutPort()
        {

            System.Collections.Generic.List<DisplayMidiItem> lst = Midi.MidiController.Instance.GetMidiOutPorts()
                .Select(x => new DisplayMidiItem(x.Trim(), x.Trim(), "", ""))
                .OrderBy(x => x.InternalName)
                .ToList();
            // The "no output" entry always sits first, ahead of the alphabetically sorted ports.
            lst.Insert(0, new DisplayMidiItem(MidiController.NoMidiOutput, MidiController.NoMidiOutput, "", ""));
            settings.selectedMidiOutPort = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr)?.OutPort;
            // Ports already used by other MCU devices, as input or output, are disabled so two
            // devices cannot share a port. A port name used as an input elsewhere is disabled here
            // too.
            foreach (MCUDeviceItem item in MCUDeviceController.Instance.Devices)
            {
                if (item.DeviceNr == DeviceNr) continue;

                GlobalMCUItem gItem = GlobalSettings.globalSettings.GetMCUPorts(item.DeviceNr);
                // GetMCUPorts is dereferenced without a null check for the other devices, unlike
                // the call for this device above.
                if (gItem.OutPort != MidiController.NoMidiOutput)
                {
                    DisplayMidiItem lstItem = lst.Where(l => l.InternalName == gItem.OutPort).FirstOrDefault();
                    if (lstItem != null)
                        lstItem.Disabled = true;
                }

                if (gItem.InPort != MidiController.NoMidiInput)
                {
                    DisplayMidiItem lstItem = lst.Where(l => l.InternalName == gItem.InPort).FirstOrDefault();
                    if (lstItem != null)
                        lstItem.Disabled = true;
                }
            }
            // A saved port that is currently absent is kept in the list with a suffix, so the
            // setting is not lost when the device is unplugged.
            if (!lst.Where(m => m.InternalName.Trim() == settings.selectedMidiOutPort?.Trim()).Any())
            {
                // Found existing entry in settings, but not present in list of devices...

                lst.Add(new DisplayMidiItem(
                    settings.selectedMidiOutPort, settings.selectedMidiOutPort + Tools.MissingPortSuffix(settings.selectedMidiOutPort), "", ""));
            }
            settings.MidiOutPort = lst;
        }

        private void PrepareMidiInPort()
        {
            System.Collections.Generic.List<DisplayMidiItem> lst = Midi.MidiController.Instance.GetMidiInPorts()
                .Select(x => new DisplayMidiItem(x.Trim(), x.Trim(), "", ""))
                .OrderBy(x => x.InternalName)
                .ToList();
            // The "no input" entry always sits first, ahead of the alphabetically sorted ports.
            lst.Insert(0, new DisplayMidiItem(MidiController.NoMidiInput, MidiController.NoMidiInput, "", ""));
            settings.selectedMidiInPort = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr)?.InPort;
            // Ports already used by other MCU devices, as input or output, are disabled for this
            // device.
            foreach (MCUDeviceItem item in MCUDeviceController.Instance.Devices)
            {
                if (item.DeviceNr == DeviceNr) continue;

                GlobalMCUItem gItem = GlobalSettings.globalSettings.GetMCUPorts(item.DeviceNr);
                if (gItem.InPort != MidiController.NoMidiInput)
                {
                    DisplayMidiItem lstItem = lst.Where(l => l.InternalName == gItem.InPort).FirstOrDefault();
                    if (lstItem != null)
                        lstItem.Disabled = true;
                }

                if (gItem.OutPort != MidiController.NoMidiOutput)
                {
                    DisplayMidiItem lstItem = lst.Where(l => l.InternalName == gItem.OutPort).FirstOrDefault();
                    if (lstItem != null)
                        lstItem.Disabled = true;
                }
            }
            // A saved port that is currently absent is kept in the list with a suffix, so the
            // setting is not lost when the device is unplugged.
            if (!lst.Where(m => m.InternalName.Trim() == settings.selectedMidiInPort?.Trim()).Any())
            {
                // Found existing entry in settings, but not present in list of devices...

                lst.Add(new DisplayMidiItem(
                    settings.selectedMidiInPort, settings.selectedMidiInPort + Tools.MissingPortSuffix(settings.selectedMidiInPort), "", ""));
            }
            settings.MidiInPort = lst;
        }

        private void PrepareDeviceList()
        {
            settings.DeviceNumber = new System.Collections.Generic.List<DisplayMidiItem>();
            // Devices are numbered 1 to 8. The value sent is the number only, and the label adds
            // whether the device is an extender.
            for (int dev = 1; dev < 9; dev++)
            {
                string extender = UserSettings.GetExtender(dev) ? "Extender" : "Main device";
                settings.DeviceNumber.Add(new DisplayMidiItem($"{dev}", $"{dev} - {extender}", "", ""));
            }
        }
        private string LogSpec()
        {
            // The channel and command are only logged during disposal.
            if (isDisposing)
                return $"Device({Connection?.DeviceId}) MCU({settings.SelectedDeviceNumber}) OutPort({settings.selectedMidiOutPort}) InPort({settings.selectedMidiInPort}) Layout({settings.selectedMackieLayout}) Channel({SelectedCommand?.MidiChannel}) Command({SelectedCommand?.Name})";
            else
                return $"Device({Connection?.DeviceId}) MCU({settings.SelectedDeviceNumber}) OutPort({settings.selectedMidiOutPort}) InPort({settings.selectedMidiInPort}) Layout({settings.selectedMackieLayout})";
        }
        public override void Dispose()
        {
            // The flag is set first so that LogSpec includes the channel and command in the
            // dispose log lines.
            isDisposing = true;
            if (settings != null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:Dispose start [{Connection.ContextId} {LogSpec()}]");

                // Event handlers are detached before tokens and throttlers are disposed, so no
                // callback arrives on a half-disposed instance.
                MCUFileController.DetachFromMCUFile(Connection.ContextId, settings.selectedMackieLayout, MCUFileController_FilesChangedEvent);
                GlobalSettings.GlobalSettingsChangedEvent -= GlobalSettingsChanged;
                GlobalSettings.MidiStateRestoredEvent -= MidiStateRestored;
                BackgroundScriptController.RemoveSDConnection((SDConnection)Connection);

                HandleFaderRotaryDetachement();
                DisposeNeighborsChangedToken();
                DetachButtonItem();
                DisposeVpotThreadToken();
                DisposeFaderThreadToken();
                // This call also disposes LastImageShown.
                DisposeChannelUnknownThreadToken();
                DisposeShowThreadToken();
                DisposeStateThreadToken();
                RemoveStreamDeckEvents();

                imageThrottler?.Dispose();
                stateThrottler?.Dispose();
                imageThrottler?.Dispose();

                dbCurveController.DetachFromdBCurveController(dbCurveController_FilesChanged);

                if (selectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Rotary)
                    VPotFileController.DetachFromVPotFile(Connection.ContextId, settings.selectedrotaryDisplay, VpotConfigFileChanged);


                // The MIDI connection is closed after all threads are cancelled. The context ID is
                // captured before Connection is disposed so it can still be logged at the end.
                DisconnectMidi();
                string ce = Connection.ContextId;
                Connection.Dispose();
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:Dispose end [{ce}]");
            }
        }

        private void DisposeChannelUnknownThreadToken()
        {
            try
            {
                ChannelUnknownThreadToken?.Cancel();
                ChannelUnknownThreadToken?.Dispose();
                // LastImageShown is shared with the image throttler, so it is disposed here during
                // shutdown.
                LastImageShown?.Dispose();
            }
            catch { }
        }

        private void DisposeNeighborsChangedToken()
        {
            try
            {
                NeighborsChangedToken?.Cancel();
                NeighborsChangedToken?.Dispose();
            }
            catch { }
        }
        private void DisposeVpotThreadToken()
        {
            try
            {
                VpotThreadToken?.Cancel();
                VpotThreadToken?.Dispose();
            }
            catch { }
        }
        private void DisposeFaderThreadToken()
        {
            try
            {
                faderThreadToken?.Cancel();
                faderThreadToken?.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// The value is in milliseconds, and 700 ms is used when the setting is not an integer.
        /// Both properties currently read the same setting.
        /// </summary>
        private TimeSpan vPotDirectionChangePressTimespan =>
            int.TryParse(settings.VpotDirectionSwitchTime, out int num)
            ? TimeSpan.FromMilliseconds(num)
            : TimeSpan.FromMilliseconds(700);

        private TimeSpan vPotDirectionChangeAvoidDoublePressTimespan =>
            int.TryParse(settings.VpotDirectionSwitchTime, out int num)
            ? TimeSpan.FromMilliseconds(num)
            : TimeSpan.FromMilliseconds(700);

        public override void KeyPressed(KeyPayload payload)
        {
            // In the payload, state 1 means the key is on.
            CurrentState = (payload.State == 1);
            // Presses during construction only flash the alert, because settings and the
            // connection are not ready yet.
            if (ConstructorRunning)
            {
                try
                {
                    Connection.ShowAlert();
                }
                catch { }
                return;
            }

            if (SelectedCommand == null)
                return;

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:KeyPressed [{Connection.ContextId} {LogSpec()}, Payload state:{payload.State.ToString()}]");
            KeyIsPressed = true;

            bool retVal = false;

            if (SelectedCommand.IsForSelectedTrack)
            {
                // Commands for the selected track need a known selected channel. Hold commands
                // only flash the alert here, while other commands show the "channel unknown"
                // image.
                if (!SelectedChannelController.Instance.SelectedTrack.HasValue)
                {
                    if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Hold)
                    {
                        Connection?.ShowAlert();
                    }
                    else
                        ShowSelectedChannelNotKnown();
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:KeyPressed [{Connection.ContextId} {LogSpec()}, Selected channel not known]");
                    return;
                }
            }
            // IsSending is true only while the press handler below runs.
            IsSending = true;
            if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Push)
            {
                retVal = KeyPressed_Push(payload);
            }
            else if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Toggle)
            {
                retVal = KeyPressed_Toggle(payload);
            }
            else if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Hold)
            {
                retVal = KeyPressed_Hold(payload);
            }
            else if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Fader)
            {
                retVal = KeyPressed_Fader(payload);
            }
            else if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Rotary)
            {
                retVal = KeyPressed_Vpot(payload);
            }
            IsSending = false;

            // An alert is shown when the handler fails, and also for Toggle and Push, which always
            // return false.
            if (!retVal)
            {
                Connection?.ShowAlert();
            }
        }

        private bool KeyPressed_Vpot(KeyPayload payload)
        {
            bool retVal = false;
            if (settings.vPotBW)
            {
                // Check time difference between presses to detect changing direction
                if (DateTime.Now - vPotPressedTime < vPotDirectionChangePressTimespan)
                {
                    // This second check stops one double press from flipping the direction twice
                    // in a row.
                    if (DateTime.Now - vPotDirectionChangeTime > vPotDirectionChangeAvoidDoublePressTimespan)
                    {
                        string direction = settings.currentVpotDirectionIsCW ? "CCW" : "CW";
                        settings.currentVpotDirectionIsCW = !settings.currentVpotDirectionIsCW;
                        vPotDirectionChangeTime = DateTime.Now;
                        ShowValue(false, 127);
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:KeyPressed [{Connection.ContextId} {LogSpec()}, Changing Vpot direction to {direction}]");
                    }
                }
                vPotPressedTime = DateTime.Now;
            }
            retVal = true;
            // In a multi-action there is no key release, so no repeating worker thread is started.
            if (!payload.IsInMultiAction)
            {
                VpotThreadToken = new CancellationTokenSource();
                VpotThread = new Thread(HandleVpot);
                VpotThread.Start(VpotThreadToken.Token);
            }
            return retVal;
        }

        private bool KeyPressed_Fader(KeyPayload payload)
        {
            bool retVal = false;
            // When fader touch is on, pressing the key sends a touch-on switch before the fader
            // moves.
            if (settings.sendFaderTouch)
            {
                MCUSwitch mS = midiConnection.Get_Switch(SelectedCommand.SubItemReference);
                retVal = midiConnection.Send_Switch(SelectedCommand.SubItemReference, true);
            }
            else
            {
                retVal = true;
            }

            // No thread is started when touch is on and the speed is 0, which means touch only.
            if (!payload.IsInMultiAction && (settings.faderSpeed != 0 || !settings.sendFaderTouch))
            {
                faderThreadToken = new CancellationTokenSource();
                FaderThread = new Thread(HandleFader);
                FaderThread.Start(faderThreadToken.Token);
            }

            return retVal;
        }

        private bool KeyPressed_Hold(KeyPayload payload)
        {
            if (SelectedCommand == null) return false;

            bool retVal = true;

            // Selected plus and minus are handed to the channel controller. The previous channel
            // is deselected first when that is configured.
            if (SelectedCommand?.ID == "Ch.SelectedSelPlus" || SelectedCommand?.ID == "Ch.SelectedSelMinus")
            {
                retVal = DeselectPreviousChannel();

                retVal &= KeyPressed_SelectedPlusMinus(payload);
            }
            else
            {
                int? sendID = GetHoldSwitchID();
                if (sendID != null)
                {
                    // Check if there is a modifier to turn on first...
                    if (SelectedCommand.ModifierID != null)
                    {
                        // The modifier switch is turned on before the main switch, and on release
                        // it is turned off after it.
                        retVal &= HandleModifierAtKeyPress();
                    }

                    retVal &= midiConnection.Send_Switch(sendID.Value, true);
                }
            }

            return retVal;
        }

        private void KeyReleased_Hold(KeyPayload payload)
        {
            if (SelectedCommand == null)
                return;

            if (SelectedCommand?.ID == "Ch.SelectedSelPlus" || SelectedCommand?.ID == "Ch.SelectedSelMinus")
            {
                KeyReleased_SelectedPlusMinus(payload);
                return;
            }
            // The release must use the same switch ID as the press so that the switch that was
            // turned on gets turned off.
            int? sendID = GetHoldSwitchID();
            if (sendID != null)
            {
                midiConnection.Send_Switch(sendID.Value, false);

                // Check if there is a modifier to turn off after...
                if (SelectedCommand.ModifierID != null)
                {
                    HandleModifierAtKeyrelease();
                }

            }

        }

        private int? GetHoldSwitchID()
        {
            int? sendID = SelectedCommand.ItemReference;
            if (SelectedCommand.SendID != 0 && SelectedCommand.SendID != SelectedCommand.ItemReference)
            {
                sendID = SelectedCommand.SendID;
            }

            // LCD and time commands send a switch only in switch mode. Otherwise they return null
            // and nothing is sent.
            if (SelectedCommand.IsLCD || SelectedCommand.IsTime)
                sendID = settings.switchmode ? SelectedCommand.SubItemReference : null;
            return sendID;
        }
        private bool DeselectPreviousChannel()
        {
            // Deselection applies only to selection switches and only when the setting is enabled.
            // In every other case it counts as success.
            if (!SelectionSwitches.Contains(SelectedCommand?.ID))
                return true;

            if (!settings.DeselectPreviousChannel)
                return true;

            bool ret = SelectedChannelController.Instance.DeselectPreviousChannel(Connection.ContextId);

            return ret;
        }
        private bool KeyPressed_SelectedPlusMinus(KeyPayload payload)
        {
            bool? sendResult = true;
            if (SelectedCommand?.ID == "Ch.SelectedSelPlus")
            {
                // Selected plus uses the command with switch number 49 from the layout, and
                // selected minus uses switch number 48. Their modifier state is passed on.
                MCUButtonCommand btnCmd = SelectedLayoutFile?.GetCommands().Where(m => m.SwitchNr == 49).FirstOrDefault();
                if (btnCmd != null)
                {
                    MCUSwitch modifier = btnCmd?.ModifierID == null ? null : midiConnection.Get_Switch(btnCmd.ModifierID.Value);

                    sendResult = SelectedChannelController.Instance.KeyPressed_SelectedPlus(Connection.ContextId,
                                                                        DeviceNr,
                                                                        btnCmd.SendID,
                                                                        btnCmd.ModifierID,
                                                                        modifier?.IsOn ?? false,
                                                                        UserSettings.BankStepDelay);
                    // A null result means no channel is selected.
                    if (sendResult == null)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:KeyPressed_SelPlusMinus [{Connection.ContextId}, no selected channel]");
                        Connection?.ShowAlert();
                        return false;
                    }
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MCU:KeyPressed_SelPlusMinus [{Connection.ContextId}, can't find Select switch for selected channel ({DeviceNr})]");
                    Connection?.ShowAlert();
                    return false;
                }
            }
            else if (SelectedCommand?.ID == "Ch.SelectedSelMinus")
            {
                MCUButtonCommand btnCmd = SelectedLayoutFile?.GetCommands().Where(m => m.SwitchNr == 48).FirstOrDefault();
                if (btnCmd != null)
                {
                    MCUSwitch modifier = btnCmd?.ModifierID == null ? null : midiConnection.Get_Switch(btnCmd.ModifierID.Value);
                    sendResult = SelectedChannelController.Instance.KeyPressed_SelectedMinus(Connection.ContextId,
                                                                        DeviceNr,
                                                                        btnCmd.SendID,
                                                                        btnCmd.ModifierID,
                                                                        modifier?.IsOn ?? false,
                                                                        UserSettings.BankStepDelay);
                    if (sendResult == null)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:KeyPressed_SelPlusMinus [{Connection.ContextId}, no selected channel]");
                        Connection?.ShowAlert();
                        return false;
                    }
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MCU:KeyPressed_SelPlusMinus [{Connection.ContextId}, can't find Select switch for selected channel ({DeviceNr})]");
                    Connection?.ShowAlert();
                    return false;
                }
            }
            if (sendResult == null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MCU:KeyPressed_SelPlusMinus [{Connection.ContextId}, no assigned value]");
                return false;
            }
            else
                return (bool)sendResult;
        }

        private void KeyReleased_SelectedPlusMinus(KeyPayload payload)
        {
            SelectedChannelController.Instance.KeyReleased_SelectedPlusMinus(Connection.ContextId);

            string trackName = GetTrackName();
            // After releasing, the title shows the newly selected track.
            SetTitle(trackName);
        }

        private bool KeyPressed_Toggle(KeyPayload payload)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MCU:KeyPressed [{Connection.ContextId} {LogSpec()}, Toggle buttons are not supported any more]");
            return false;

        }
        private bool KeyPressed_Push(KeyPayload payload)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MCU:KeyPressed [{Connection.ContextId} {LogSpec()}, Push buttons are not supported any more]");
            return false;
        }
    }
}
