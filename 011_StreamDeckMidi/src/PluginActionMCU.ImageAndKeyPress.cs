/*
 * Drives one keypad button of a Mackie-style MIDI controller. It draws the key image with a
 * warning overlay, fills the property-inspector dropdowns and image-path fields, tears the button
 * down, and turns key presses into MIDI switch sends by button type. SetImage keeps the warning
 * flag and LastImageShown consistent under imageLock, so a warning can cover the key and the
 * latest normal image can be brought back afterwards. ShowValue routes display updates by command
 * kind. KeyPressed checks construction state and selected-track availability, then dispatches to
 * the Hold, Fader or Vpot handlers. Dispose detaches every subscription and token, then
 * disconnects MIDI and disposes the connection last.
 */
using BarRaider.SdTools;
using Jint.Native.Array;
using Midi;
using ImageController;
using Newtonsoft.Json;
using NaturalSort.Extension;
using org.matheval;
using SkiaSharp;
using StreamDeckLogger;
using StreamDeckTools;
using StreamDeck_Midi.Script;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Net.Http;
using System.Text.Json;
using System.ComponentModel.Design;
using static StreamDeck_Midi.PluginActionMCU;

namespace StreamDeck_Midi
{
    public partial class PluginActionMCU : KeypadBase
    {
        /// <summary>
        /// Updates the image on the button - Remember last image shown
        /// </summary>
        /// <param name="srcImage">Image to display</param>
        /// <param name="iOption">How the image relates to the warning image</param>
        private void SetImage(SKBitmap srcImage, imageOption iOption = imageOption.None)
        {
            // Any exception is logged and swallowed, so a failed update leaves whatever image the
            // throttler last received on the key.
            try
            {
                // The warning flag and LastImageShown are checked and written as a pair; the lock
                // stops a concurrent call from changing one of them between the check and the
                // write.
                lock (imageLock)
                {
                    // Create a copy of the image
                    SKBitmap bImage = srcImage.Copy();

                    string mSHA512 = ImageCacheController2.Tools.ImageToSHA512(bImage);

                    // Three cases. ShowWarning draws without touching LastImageShown.
                    // RestoreAfterWarning redraws LastImageShown. Every other option draws the
                    // image and remembers it, or only remembers it while a warning is up.
                    switch (iOption)
                    {
                        case imageOption.ShowWarning:
                            // A repeated ShowWarning while a warning is already visible draws
                            // nothing, so the throttler is not fed the same warning again.
                            if (!isShowingWarningImage)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:SetImage [{Connection.ContextId} Showing warning image]");
                                isShowingWarningImage = true;
                                imageThrottler.SetImage(bImage);
                            }
                            // Returning here skips the LastImageShown assignment at the end, which
                            // keeps the pre-warning image available for RestoreAfterWarning.
                            return;
                        case imageOption.RestoreAfterWarning:
                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:SetImage [{Connection.ContextId} restoring after warning image]");
                            isShowingWarningImage = false;
                            // LastImageShown may have been replaced by the default branch while
                            // the warning was up, so the restore shows the newest normal image,
                            // not necessarily the one that was covered.
                            imageThrottler.SetImage(LastImageShown);
                            return;
                        default:
                            // While a warning is visible, normal updates are only recorded and not
                            // drawn, so the warning stays until an explicit restore.
                            if (isShowingWarningImage)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:SetImage [{Connection.ContextId} set image to show after warning image]");
                                LastImageShown = bImage;
                                return;
                            }
                            break;
                    }

                    // Normal path: hand the copy to the throttler and remember it as the image to
                    // restore after a later warning.
                    imageThrottler.SetImage(bImage);
                    LastImageShown = bImage;
                }
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MCU:SetImage [Exception: {ex}]");
            }
        }

        /// <summary>
        /// Sets the background image on the button
        /// </summary>
        private void SetBackgroundImage()
        {
            // A configured full path takes priority; an empty or whitespace path falls back to the
            // default background bitmap.
            if (!string.IsNullOrWhiteSpace(settings.backgroundImageFullPath))
            {
                SetImage(settings.backgroundImageFullPath);
            }
            else
            {
                SetImage((SKBitmap)ImageController.DefaultBackgroundImage);
            }
        }

        /// <summary>
        /// With a non-blank part the result is relative to the plugin folder, and on macOS
        /// backslashes become forward slashes (for example a part of Images\Faders ends in
        /// Images/Faders). With no part the configured image folder is returned unchanged.
        /// </summary>
        private string GetImageFolderPath(string part = "")
        {
            if (!string.IsNullOrWhiteSpace(part))
            {
                string mPath = Path.Combine(Tools.PluginPath, part);
                if (Tools.IsMacOS) mPath = mPath.Replace( "\\", "/" );
                return mPath;
            }
            else
            {
                return settings.ImageFolderFullPath;
            }
        }

        /// <summary>
        /// One try block covers every step, so an exception in an early step skips all the
        /// dropdowns after it. The error is logged only at the second logging level.
        /// </summary>
        private void PrepareDropDowns()
        {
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
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MCU:PrepareDropDowns [{Connection?.ContextId} {LogSpec()} Exception:{ex}]");
            }
        }

        private bool ClearDropdowns()
        {
            // Every list is counted, so the result reports whether any list had entries.
            int mCount = (settings.layout?.Count ?? 0) +
            (settings.Area?.Count ?? 0) +
            (settings.MidiInPort?.Count ?? 0) +
            (settings.MidiOutPort?.Count ?? 0) +
            (settings.Function?.Count ?? 0) +
            (settings.faderDisplay?.Count ?? 0) +
            (settings.rotaryDisplay?.Count ?? 0) +
            (settings.faderText?.Count ?? 0);

            // Each list is replaced with a new empty list rather than set to null, so later
            // Prepare calls can fill them without null checks. DeviceNumber is not reset here.
            settings.layout = new List<DisplayMidiItem>();
            settings.Area = new List<DisplayMidiItem>();
            settings.MidiInPort = new List<DisplayMidiItem>();
            settings.MidiOutPort = new List<DisplayMidiItem>();
            settings.Function = new List<DisplayMidiItem>();
            settings.faderDisplay = new List<DisplayMidiItem>();
            settings.faderText = new List<DisplayMidiItem>();
            settings.rotaryDisplay = new List<DisplayMidiItem>();
            return mCount > 0;
        }

        /// <summary>
        /// The warning is true only for fader or rotary commands placed inside a multi-action. A
        /// null SelectedCommand yields false.
        /// </summary>
        private void SetMultiActionWarningVisibility()
        {
            settings.showMultiActionWarning = (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Fader || SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Rotary) && IsInMultiAction;
        }

        /// <summary>
        /// Visibility is updated first, then image paths and the logging checkbox, and the
        /// dropdowns are filled last.
        /// </summary>
        private void PrepareInitAndMain()
        {
            ShowHideFaderRotaryThings();
            PrepareImagePathFields();
            PrepareLoggingCheckbox();

            PrepareDropDowns();
        }

        /// <summary>
        /// PrepareInitAndMain has already called ShowHideFaderRotaryThings before this method, so
        /// on that path it runs twice, the second time after the image paths are prepared.
        /// </summary>
        private void PrepareImagePathFields()
        {
            CheckImagePaths();      // Make sure image paths are correct
            PrepareBackgroundImage();
            PrepareImageFolder();
            PrepareFaderImage();
            PrepareVUImage();

            ShowHideFaderRotaryThings();
        }

        /// <summary>
        /// Each Clear method empties the setting, filename and full-path fields of one image
        /// together, so none of them keeps a stale value; an empty full path is what
        /// SetBackgroundImage treats as no custom image.
        /// </summary>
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
            // The checkbox mirrors the logger's current state instead of a stored setting.
            settings.enableLogging = StreamDeckLogger.MyLogger.ShouldILog;
            // The global log ID is wrapped in a span with a highlight class for display as HTML.
            settings.LogID = settings.LogID = "<span class='ts-highlight4'>" + GlobalSettings.globalSettings.LogID + "</span>";
        }
        private void ShowValue(bool forceDisplay = false, int iOn = 127)
        {
            // Without a selected command nothing is drawn or titled.
            if (SelectedCommand == null) return;

            string mitemName = GetTrackName();

            // For any command that is neither fader nor rotary, a previously displayed image is
            // cleared through the path overload with null, and the flag is reset so this runs only
            // once.
            if (imageDisplayed && SelectedCommand.ButtonType != MCUButtonCommand.eButtonType.Fader && SelectedCommand.ButtonType != MCUButtonCommand.eButtonType.Rotary)
            {
                SetImage((string)null);
                imageDisplayed = false;
            }


            // Checks run in priority order: fader, rotary, LCD, time code, assignment, channel
            // strip, selected track. The first match handles the update; a command matching none
            // of them leaves the key as it is.
            if (SelectedCommand.ButtonType == MCUButtonCommand.eButtonType.Fader)
            {
                ShowValue_Fader(mitemName);
                return;
            }
            if (SelectedCommand.ButtonType == MCUButtonCommand.eButtonType.Rotary)
            {
                ShowValue_VPot(mitemName);
                return;
            }

            if (SelectedCommand.IsLCD)
            {
                ShowValue_LCD();
                return;
            }
            if (SelectedCommand.IsTime)
            {
                ShowValue_TimeCode();
                return;
            }
            if (SelectedCommand.IsAssignment)
            {
                ShowValue_Assignment();
                return;
            }

            if (SelectedCommand.IsChannelStrip)
            {
                // During construction an empty name does not overwrite the title. Once
                // construction has finished, even an empty name is written, which clears the
                // title.
                if (!string.IsNullOrWhiteSpace(mitemName) || !ConstructorRunning)
                {
                    SetTitle(mitemName);
                }
                // Switch commands also refresh their on/off state after the title.
                if (SelectedCommand?.IsSwitch ?? false)
                {
                    TriggerState(null);
                }
                return;
            }
            if (SelectedCommand.IsForSelectedTrack)
            {
                // Same title rule as the channel-strip branch: blank names are skipped only while
                // the constructor runs.
                if (!string.IsNullOrWhiteSpace(mitemName) || !ConstructorRunning)
                {
                    SetTitle(mitemName);
                }
                if (SelectedCommand?.IsSwitch ?? false)
                {
                    TriggerState(null);
                }
                return;
            }
        }

        private void ShowValue_Assignment()
        {
            string aName = midiConnection.GetAssignment();
            // Same rule as for track names: a blank assignment name only updates the title after
            // construction.
            if (!string.IsNullOrWhiteSpace(aName) || !ConstructorRunning)
            {
                SetTitle(aName);
            }
        }

        private void PrepareMidiOutPort()
        {
            // Port names are trimmed and sorted by name, and the no-output placeholder is inserted
            // at index 0 so it always heads the list.
            var portList = MidiController.Instance.GetMidiOutPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim())).OrderBy(x => x.InternalName).ToList();
            portList.Insert(0, new DisplayMidiItem(MidiController.NoMidiOutput, MidiController.NoMidiOutput));
            settings.selectedMidiOutPort = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr)?.OutPort;

            // Ports claimed by other MCU devices are disabled, not removed. Both their output and
            // input names are checked, because an output port can share a name with another
            // device's input port.
            foreach (MCUDeviceItem item in MCUDeviceController.Instance.Devices)
            {
                if (item.DeviceNr == DeviceNr) continue;
                GlobalMCUItem globalItem = GlobalSettings.globalSettings.GetMCUPorts(item.DeviceNr);

                if (globalItem.OutPort != MidiController.NoMidiOutput)
                {
                    DisplayMidiItem usedPort = portList.Where(l => l.InternalName == globalItem.OutPort).FirstOrDefault();
                    if (usedPort != null) usedPort.Disabled = true;
                }

                if (globalItem.InPort != MidiController.NoMidiInput)
                {
                    DisplayMidiItem usedPort = portList.Where(l => l.InternalName == globalItem.InPort).FirstOrDefault();
                    if (usedPort != null) usedPort.Disabled = true;
                }
            }

            // If the stored selection is not among the current ports (unplugged, renamed, or null
            // when nothing is stored), it is appended with the missing-port suffix so the saved
            // choice stays visible.
            if (!portList.Where(m => m.InternalName.Trim() == settings.selectedMidiOutPort?.Trim()).Any())
            {
                portList.Add(new DisplayMidiItem(settings.selectedMidiOutPort, settings.selectedMidiOutPort + Tools.MissingPortSuffix(settings.selectedMidiOutPort)));
            }

            settings.MidiOutPort = portList;
        }

        private void PrepareMidiInPort()
        {
            // Mirror of PrepareMidiOutPort for input ports: the same sorting, placeholder,
            // disabling of other devices' ports and missing-port entry.
            var portList = MidiController.Instance.GetMidiInPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim())).OrderBy(x => x.InternalName).ToList();
            portList.Insert(0, new DisplayMidiItem(MidiController.NoMidiInput, MidiController.NoMidiInput));
            settings.selectedMidiInPort = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr)?.InPort;

            foreach (MCUDeviceItem item in MCUDeviceController.Instance.Devices)
            {
                if (item.DeviceNr == DeviceNr) continue;
                GlobalMCUItem globalItem = GlobalSettings.globalSettings.GetMCUPorts(item.DeviceNr);

                if (globalItem.InPort != MidiController.NoMidiInput)
                {
                    DisplayMidiItem usedPort = portList.Where(l => l.InternalName == globalItem.InPort).FirstOrDefault();
                    if (usedPort != null) usedPort.Disabled = true;
                }

                if (globalItem.OutPort != MidiController.NoMidiOutput)
                {
                    DisplayMidiItem usedPort = portList.Where(l => l.InternalName == globalItem.OutPort).FirstOrDefault();
                    if (usedPort != null) usedPort.Disabled = true;
                }
            }

            if (!portList.Where(m => m.InternalName.Trim() == settings.selectedMidiInPort?.Trim()).Any())
            {
                portList.Add(new DisplayMidiItem(settings.selectedMidiInPort, settings.selectedMidiInPort + Tools.MissingPortSuffix(settings.selectedMidiInPort)));
            }

            settings.MidiInPort = portList;
        }

        private void PrepareDeviceList()
        {
            settings.DeviceNumber = new List<DisplayMidiItem>();
            // Device numbers run from 1 to 8. The internal value is the number as text, and the
            // label names its role, for example "3 - Extender" when device 3 is flagged as an
            // extender.
            for (int deviceNr = 1; deviceNr < 9; deviceNr++)
            {
                string deviceType = UserSettings.GetExtender(deviceNr) ? "Extender" : "Main device";

                settings.DeviceNumber.Add(new DisplayMidiItem($"{deviceNr}", $"{deviceNr} - {deviceType}"));
            }
        }
        private string LogSpec()
        {
            // While disposing, the channel and command name are appended as well, so the teardown
            // log lines identify the command being removed.
            if (isDisposing)
                return $"Device({Connection?.DeviceId}) MCU({settings.SelectedDeviceNumber}) OutPort({settings.selectedMidiOutPort}) InPort({settings.selectedMidiInPort}) Layout({settings.selectedMackieLayout}) Channel({SelectedCommand?.MidiChannel}) Command({SelectedCommand?.Name})";
            else
                return $"Device({Connection?.DeviceId}) MCU({settings.SelectedDeviceNumber}) OutPort({settings.selectedMidiOutPort}) InPort({settings.selectedMidiInPort}) Layout({settings.selectedMackieLayout})";

        }

        public override void Dispose()
        {
            // Set first so every log line written during teardown uses the longer LogSpec. When
            // settings is null, nothing else happens.
            isDisposing = true;
            if (settings != null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:Dispose start [{Connection.ContextId} {LogSpec()}]");

                // Detaches with the current layout and rotary display names so the same
                // registrations made for them are removed.
                MCUFileController.DetachFromMCUFile(Connection.ContextId, settings.selectedMackieLayout, this.MCUFileController_FilesChangedEvent);
                GlobalSettings.GlobalSettingsChangedEvent -= this.GlobalSettingsChanged;
                GlobalSettings.MidiStateRestoredEvent -= this.MidiStateRestored;
                BackgroundScriptController.RemoveSDConnection((SDConnection)Connection);
                HandleFaderRotaryDetachement();
                DisposeNeighborsChangedToken();
                DetachButtonItem();
                DisposeVpotThreadToken();
                DisposeFaderThreadToken();
                DisposeChannelUnknownThreadToken();
                DisposeShowThreadToken();
                DisposeStateThreadToken();
                RemoveStreamDeckEvents();
                imageThrottler?.Dispose();
                stateThrottler?.Dispose();
                imageThrottler?.Dispose();
                dbCurveController.DetachFromdBCurveController(this.dbCurveController_FilesChanged);
                // The VPot file handler is detached only when the current command is rotary.
                if (selectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Rotary) VPotFileController.DetachFromVPotFile(Connection.ContextId, settings.selectedrotaryDisplay, this.VpotConfigFileChanged);

                // Needs to be last
                DisconnectMidi();
                // The context ID is read before Connection.Dispose so the final log line can still
                // print it.
                String mContextId = Connection.ContextId;
                Connection.Dispose();   // Needed to update connection status - Don't delete!

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:Dispose end [{mContextId}]");

            }
        }

        private void DisposeChannelUnknownThreadToken()
        {
            try
            {
                // Cancel comes before Dispose so code watching the token sees the cancellation.
                // Any exception is swallowed so teardown continues. This method also disposes the
                // remembered last image.
                ChannelUnknownThreadToken?.Cancel();
                ChannelUnknownThreadToken?.Dispose();
                LastImageShown?.Dispose();
            }
            catch { }
        }

        private void DisposeNeighborsChangedToken()
        {
            try
            {
                // Same cancel-then-dispose pattern, with exceptions swallowed so Dispose can move
                // on to the next step.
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

        private TimeSpan vPotDirectionChangePressTimespan
        {
            get
            {
                // The setting is read as milliseconds; text that does not parse as an integer,
                // including an empty string, falls back to 700 ms. For example, "500" gives 500
                // ms.
                if (int.TryParse(settings.VpotDirectionSwitchTime, out int mValue))
                {
                    return TimeSpan.FromMilliseconds(mValue);
                }
                else
                {
                    return TimeSpan.FromMilliseconds(700);
                }
            }
        }

        private TimeSpan vPotDirectionChangeAvoidDoublePressTimespan
        {
            get
            {
                // Reads the same setting with the same 700 ms fallback, so this window always
                // equals the press window above.
                if (int.TryParse(settings.VpotDirectionSwitchTime, out int mValue))
                {
                    return TimeSpan.FromMilliseconds(mValue);
                }
                else
                {
                    return TimeSpan.FromMilliseconds(700);
                }
            }
        }

        public override void KeyPressed(KeyPayload payload)
        {
            // Payload state 1 is treated as on and state 0 as off.
            CurrentState = payload.State == 1; // State 0 and 1 for keypad

            // Presses during construction only flash an alert and send nothing.
            if (ConstructorRunning)
            {
                try
                {
                    Connection.ShowAlert();
                }
                catch { }
                return;
            }

            if (SelectedCommand == null) return;
            if ( StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:KeyPressed [{Connection.ContextId} {LogSpec()}, Payload state:{payload.State.ToString()}]");
            KeyIsPressed = true;
            bool mPressed = false;
            if (SelectedCommand.IsForSelectedTrack)
            {
                // A selected-track command cannot act without a known selected channel. Hold
                // buttons only flash an alert, while the others show the not-known indication.
                if (!SelectedChannelController.Instance.SelectedTrack.HasValue)
                {
                    if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Hold)
                    {
                        Connection?.ShowAlert();
                    }
                    else
                    {
                        ShowSelectedChannelNotKnown();
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:KeyPressed [{Connection.ContextId} {LogSpec()}, Selected channel not known]");
                    return;
                }
            }

            // IsSending stays true for the duration of the type-specific handler.
            IsSending = true;
            // Button types: Push, Toggle, Hold, Pulse, Fader, Rotary
            if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Push)
            {
                mPressed = KeyPressed_Push(payload);
            }
            else if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Toggle)
            {
                mPressed = KeyPressed_Toggle(payload);
            }
            else if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Hold)
            {
                mPressed = KeyPressed_Hold(payload);
            }
            else if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Fader)
            {
                mPressed = KeyPressed_Fader(payload);
            }
            else if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Rotary)
            {
                mPressed = KeyPressed_Vpot(payload);
            }
            IsSending = false;
            // A handler result of false flashes an alert. This includes Push and Toggle, and any
            // button type not matched above, since mPressed stays false.
            if (!mPressed)
            {
                Connection?.ShowAlert();
            }
        }

        private bool KeyPressed_Vpot(KeyPayload payload)
        {
            bool mPressed = false;
            // With the bidirectional option, a second press within the window flips the direction,
            // but only if the last flip was longer ago than the avoid-double window. With 700 ms:
            // presses at 0 and 400 ms flip at 400; a third at 800 ms is within 700 ms of the
            // second but only 400 ms after the flip, so no flip.
            if (settings.vPotBW)
            {
                if ((DateTime.Now - vPotPressedTime) < vPotDirectionChangePressTimespan)
                {
                    if ((DateTime.Now - vPotDirectionChangeTime) > vPotDirectionChangeAvoidDoublePressTimespan)
                    {
                        // mDirection holds the new direction, used only in the log message.
                        string mDirection = settings.currentVpotDirectionIsCW ? "CCW" : "CW";
                        settings.currentVpotDirectionIsCW = !settings.currentVpotDirectionIsCW;
                        vPotDirectionChangeTime = DateTime.Now;
                        ShowValue(false);
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:KeyPressed [{Connection.ContextId} {LogSpec()}, Changing Vpot direction to {mDirection}]");
                    }
                }
                // Updated on every press, flip or not, so the window always measures from the
                // previous press.
                vPotPressedTime = DateTime.Now;
            }

            mPressed = true;
            // Inside a multi-action no thread is started, but the press still counts as handled.
            // Otherwise each press gets a new token source, kept in a field so
            // DisposeVpotThreadToken can cancel it.
            if (!payload.IsInMultiAction)
            {
                VpotThreadToken = new CancellationTokenSource();
                VpotThread = new Thread(HandleVpot);
                VpotThread.Start(VpotThreadToken.Token);
            }
            return mPressed;
        }

        private bool KeyPressed_Fader(KeyPayload payload)
        {
            bool mPressed = false;
            // With fader touch enabled, the result depends on sending the touch switch on;
            // otherwise the press succeeds without any MIDI.
            if (settings.sendFaderTouch)
            {
                Midi.MCUSwitch mSwitch = midiConnection.Get_Switch(SelectedCommand.SubItemReference);
                mPressed = midiConnection.Send_Switch(SelectedCommand.SubItemReference, true);
            }
            else
            {
                mPressed = true;
            }
            // The fader thread is skipped in multi-actions, and also when touch is enabled with
            // speed 0, in which case the press only sends the touch.
            if (!payload.IsInMultiAction && (settings.faderSpeed != 0 || !settings.sendFaderTouch))
            {
                faderThreadToken = new CancellationTokenSource();
                FaderThread = new Thread(HandleFader);
                FaderThread.Start(faderThreadToken.Token);
            }
            return mPressed;
        }

        private bool KeyPressed_Hold(KeyPayload payload)
        {
            if (SelectedCommand == null) return false;
            bool mSend = true;
            // Selected plus/minus first deselects the previous channel, then steps. The &= keeps
            // the result false if either fails, yet both calls still run.
            if (SelectedCommand?.ID == "Ch.SelectedSelPlus" || SelectedCommand?.ID == "Ch.SelectedSelMinus")
            {
                mSend = DeselectPreviousChannel();
                mSend &= KeyPressed_SelectedPlusMinus(payload);
            }
            else
            {
                int? mSwitchID = GetHoldSwitchID();
                // A null switch ID, such as an LCD button with switch mode off, sends nothing and
                // still returns true.
                if (mSwitchID != null)
                {
                    if (SelectedCommand.ModifierID != null)
                    {
                        // The modifier is handled before the switch-on is sent.
                        mSend &= HandleModifierAtKeyPress();
                    }
                    mSend &= midiConnection.Send_Switch(mSwitchID ?? 0, true);
                }
            }
            return mSend;
        }

        private void KeyReleased_Hold(KeyPayload payload)
        {
            if (SelectedCommand == null) return;
            if (SelectedCommand?.ID == "Ch.SelectedSelPlus" || SelectedCommand?.ID == "Ch.SelectedSelMinus")
            {
                KeyReleased_SelectedPlusMinus(payload);
            }
            else
            {
                int? mSwitchID = GetHoldSwitchID();
                if (mSwitchID != null)
                {
                    // The release sends switch-off before handling the modifier, the reverse of
                    // the press order.
                    midiConnection.Send_Switch(mSwitchID ?? 0, false);
                    if (SelectedCommand.ModifierID != null)
                    {
                        HandleModifierAtKeyrelease();
                    }
                }
            }
        }

        private int? GetHoldSwitchID()
        {
            // regular button
            int? mSwitchID = SelectedCommand.ItemReference;
            if (SelectedCommand.SendID != 0 && SelectedCommand.SendID != SelectedCommand.ItemReference)
            {
                mSwitchID = SelectedCommand.SendID;
            }
            // button with LCD
            if (SelectedCommand.IsLCD || SelectedCommand.IsTime)
            {
                // LCD and time-code buttons ignore the values above and use SubItemReference only
                // in switch mode, otherwise null.
                mSwitchID = settings.switchmode ? SelectedCommand.SubItemReference : null;
            }

            return mSwitchID;
        }

        private bool DeselectPreviousChannel()
        {
            // A command outside the selection switches, or a disabled setting, returns true so the
            // caller's &= chain is not broken.
            if (!SelectionSwitches.Contains(SelectedCommand?.ID)) return true;
            if (!settings.DeselectPreviousChannel) return true;
            bool mDeselectPreviousChannel = SelectedChannelController.Instance.DeselectPreviousChannel(Connection.ContextId);
            return mDeselectPreviousChannel;
        }

        private bool KeyPressed_SelectedPlusMinus(KeyPayload payload)
        {
            bool? mResult = true;
            if (SelectedCommand?.ID == "Ch.SelectedSelPlus")
            {
                // Plus uses the layout command on switch 49 and minus the one on switch 48. That
                // command supplies the send ID and modifier, and the modifier switch's current on
                // state is passed along.
                MCUButtonCommand mCommand = SelectedLayoutFile?.GetCommands().Where(m => m.SwitchNr == 49).FirstOrDefault();
                if (mCommand != null)
                {
                    MCUSwitch mModifierSwitch = (mCommand == null || mCommand.ModifierID == null ? null : midiConnection.Get_Switch((int)mCommand.ModifierID));
                    mResult = SelectedChannelController.Instance.KeyPressed_SelectedPlus(Connection.ContextId, DeviceNr, mCommand.SendID, mCommand.ModifierID, mModifierSwitch?.IsOn ?? false, UserSettings.BankStepDelay);
                    // A null result from the controller means no channel is selected, so an alert
                    // is shown and the press fails.
                    if (mResult == null)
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
                MCUButtonCommand mCommand = SelectedLayoutFile?.GetCommands().Where(m => m.SwitchNr == 48).FirstOrDefault();
                if (mCommand != null)
                {
                    MCUSwitch mModifierSwitch = (mCommand == null || mCommand.ModifierID == null ? null : midiConnection.Get_Switch((int)mCommand.ModifierID));
                    mResult = SelectedChannelController.Instance.KeyPressed_SelectedMinus(Connection.ContextId, DeviceNr, mCommand.SendID, mCommand.ModifierID, mModifierSwitch?.IsOn ?? false, UserSettings.BankStepDelay);
                    if (mResult == null)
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
            if (mResult == null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MCU:KeyPressed_SelPlusMinus [{Connection.ContextId}, no assigned value]");
                return false;
            }
            return ((bool)mResult);
        }

        private void KeyReleased_SelectedPlusMinus(KeyPayload payload)
        {
            // The controller is told about the release first, then the title is set to the current
            // track name, even when that name is empty.
            SelectedChannelController.Instance.KeyReleased_SelectedPlusMinus(Connection.ContextId);

            string mTrackName = GetTrackName();
            SetTitle(mTrackName);
        }

        private bool KeyPressed_Toggle(KeyPayload payload)
        {
            // Toggle always logs a warning and returns false, which makes KeyPressed flash an
            // alert.
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MCU:KeyPressed [{Connection.ContextId} {LogSpec()}, Toggle buttons are not supported any more]");
            return false;
        }

        private bool KeyPressed_Push(KeyPayload payload)
        {
            // Push behaves like Toggle: it logs a warning, returns false, and KeyPressed flashes
            // an alert.
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MCU:KeyPressed [{Connection.ContextId} {LogSpec()}, Push buttons are not supported any more]");
            return false;
        }
    }
}
