using BarRaider.SdTools;
using BarRaider.SdTools.Communication.SDEvents;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Wrappers;
using DisplayController.Data;
using Midi;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using StreamDeck_Midi.FaderV2;
using StreamDeckLogger;
using System.Drawing;
using System.Linq;
using System.Resources;
using System.Text.Json.Serialization;
using System.Timers;
using Throttler;

namespace StreamDeck_Midi
{
    public partial class PluginActionMCU : KeypadBase
    {
        private bool ConvertOldSettings(InitialPayload payload)
        {
            bool isNew = false;
            PluginSettings_Old oldSettings = payload.Settings.ToObject<PluginSettings_Old>();
            // Settings count as old-format only when selectedArea is non-blank. Otherwise nothing
            // is converted and the method returns false, leaving settings untouched.
            if (!string.IsNullOrWhiteSpace(oldSettings.selectedArea))
            {
                // convert

                settings = PluginSettings.CreateDefaultSettings();
                settings.pluginVersion = CurrentVersion;

                // The list-valued fields are copied with ToList, so a null old list stays null
                // instead of throwing.
                settings.Area = oldSettings.Area?.ToList();
                settings.backgroundImage = oldSettings.backgroundImage;
                settings.backgroundImageFilename = oldSettings.backgroundImageFilename;
                settings.backgroundImageFullPath = oldSettings.backgroundImageFullPath;
                settings.enableLogging = oldSettings.enableLogging;
                settings.faderBackground = oldSettings.faderBackground;
                settings.faderDirectionDown = oldSettings.faderDirectionDown;
                settings.faderDirectionUp = oldSettings.faderDirectionUp;
                settings.faderDisplay = oldSettings.faderDisplay?.ToList();
                settings.faderFull = oldSettings.faderFull;
                settings.faderHandle = oldSettings.faderHandle?.ToList();
                settings.FaderImage = oldSettings.FaderImage;
                settings.FaderImageFilename = oldSettings.FaderImageFilename;
                settings.FaderImageFullPath = oldSettings.FaderImageFullPath;
                settings.faderLower = oldSettings.faderLower;
                settings.faderOrientation = oldSettings.faderOrientation?.ToList();
                settings.faderScale = oldSettings.faderScale?.ToList();
                settings.faderSpeed = oldSettings.faderSpeed;
                settings.faderText = oldSettings.faderText?.ToList();
                settings.faderUpper = oldSettings.faderUpper;
                settings.Function = oldSettings.Function?.ToList();
                settings.ImageFolder = oldSettings.ImageFolder;
                settings.ImageFolderFilename = oldSettings.ImageFolderFilename;
                settings.ImageFolderFullPath = oldSettings.ImageFolderFullPath;
                settings.layout = oldSettings.layout?.ToList();
                settings.MidiInPort = oldSettings.MidiInPort?.ToList();
                settings.MidiOutPort = oldSettings.MidiOutPort?.ToList();
                settings.paddingBottom = oldSettings.paddingBottom;
                settings.paddingTop = oldSettings.paddingTop;
                settings.PersonalFaderIsVertical = oldSettings.PersonalFaderIsVertical;
                settings.rotaryDirectionCCW = oldSettings.rotaryDirectionCCW;
                settings.rotaryDirectionCW = oldSettings.rotaryDirectionCW;
                settings.rotaryDisplay = oldSettings.rotaryDisplay?.ToList();
                settings.rotarySpeed = oldSettings.rotarySpeed;
                settings.selectedArea = oldSettings.selectedArea;
                settings.selectedfaderBackground = oldSettings.selectedfaderBackground;
                settings.selectedfaderDisplay = oldSettings.selectedfaderDisplay;
                settings.selectedfaderHandle = oldSettings.selectedfaderHandle;
                settings.selectedfaderOrientation = oldSettings.selectedfaderOrientation;
                settings.selectedfaderScale = oldSettings.selectedfaderScale;
                settings.selectedfaderText = oldSettings.selectedfaderText;
                settings.selectedFunction = oldSettings.selectedFunction;
                settings.selectedFunctionName = oldSettings.selectedFunctionName;
                // The old selectedLayout field maps onto selectedMackieLayout.
                settings.selectedMackieLayout = oldSettings.selectedLayout;
                settings.selectedLayoutName = oldSettings.selectedLayoutName;
                settings.selectedMidiInPort = oldSettings.selectedMidiInPort;
                settings.selectedMidiOutPort = oldSettings.selectedMidiOutPort;
                settings.selectedpaddingBottom = oldSettings.selectedpaddingBottom;
                settings.selectedpaddingTop = oldSettings.selectedpaddingTop;
                settings.selectedrotaryDisplay = oldSettings.selectedrotaryDisplay;
                settings.selectedSectionName = oldSettings.selectedSectionName;
                settings.selectedtrackNameDisplay = oldSettings.selectedtrackNameDisplay;
                settings.sendFaderTouch = oldSettings.sendFaderTouch;
                settings.showbackgroundImageButton = oldSettings.showbackgroundImageButton;
                settings.showbackgroundImageExplainButton = oldSettings.showbackgroundImageExplainButton;
                settings.showBackgroundImageSelection = oldSettings.showBackgroundImageSelection;
                settings.showButtonType = oldSettings.showButtonType;
                settings.showfader = oldSettings.showfader;
                settings.showfaderdesign = oldSettings.showfaderdesign;
                settings.showFaderImageButton = oldSettings.showFaderImageButton;
                settings.showFaderImageExplainButton = oldSettings.showFaderImageExplainButton;
                settings.showFaderImageSelection = oldSettings.showFaderImageSelection;
                settings.showImageFolderButton = oldSettings.showImageFolderButton;
                settings.showImageFolderExplainButton = oldSettings.showImageFolderExplainButton;
                settings.showImageFolderSelection = oldSettings.showImageFolderSelection;
                settings.showInit = oldSettings.showInit;
                settings.showMultiActionWarning = oldSettings.showMultiActionWarning;
                settings.showPadding = oldSettings.showPadding;
                settings.ShowPopupWindow = oldSettings.showPopupWindow;
                settings.showrotary = oldSettings.showrotary;
                settings.showswitchmode = oldSettings.showswitchmode;
                settings.showTrackNameBox = oldSettings.showTrackNameBox;
                settings.switchmode = oldSettings.switchmode;
                settings.switchmodelabel = oldSettings.switchmodelabel;
                settings.trackNameDisplay = oldSettings.trackNameDisplay?.ToList();

                // add default settings
                if (!settings.faderFull && !settings.faderLower && !settings.faderUpper)
                {
                    settings.faderFull = true;
                }
                if (string.IsNullOrEmpty(settings.selectedtrackNameDisplay))
                {
                    settings.selectedtrackNameDisplay = "No";
                    isNew = true;
                }
                if (!settings.PersonalFaderIsVertical.HasValue)
                {
                    settings.PersonalFaderIsVertical = true;
                    isNew = true;
                }
                if (string.IsNullOrEmpty(settings.selectedpaddingTop))
                {
                    settings.selectedpaddingTop = "0";
                    isNew = true;
                }
                if (string.IsNullOrEmpty(settings.selectedpaddingBottom))
                {
                    settings.selectedpaddingBottom = "0";
                    isNew = true;
                }

                // add new fields if they don't exist and set a default value
                if (string.IsNullOrWhiteSpace(settings.selectedfaderText))
                {
                    // Older settings stored the text mode in selectedfaderDisplay. Vertical and
                    // Horizontal were real display modes, so for those the text becomes None. Any
                    // other value is moved into selectedfaderText and the display is reset to
                    // None.
                    if (settings.selectedfaderDisplay == "Vertical" || settings.selectedfaderDisplay == "Horizontal")
                    {
                        settings.selectedfaderText = "None";
                    }
                    else
                    {
                        settings.selectedfaderText = settings.selectedfaderDisplay;
                        settings.selectedfaderDisplay = "None";
                    }
                }

                // A missing orientation is taken to mean that no fader design was ever saved, so
                // the background, handle, orientation and scale defaults are all applied together.
                if (string.IsNullOrWhiteSpace(settings.selectedfaderOrientation))
                {
                    settings.selectedfaderBackground = "Dark";
                    settings.selectedfaderHandle = "Blue";
                    settings.selectedfaderOrientation = "Vertical";
                    settings.selectedfaderScale = "10db";
                }

                if (string.IsNullOrWhiteSpace(settings.VpotDirectionSwitchTime))
                    settings.VpotDirectionSwitchTime = GlobalSettings.globalSettings.VpotDirectionSwitchTime;

                // Any conversion reports true, even when no default was filled in, so the caller
                // will treat the converted settings as new.
                isNew = true;
            }
            return isNew;
        }

        private int GetMyDesignedPadding()
        {
            // Buttons that are not faders never add padding. A null command also counts as not a
            // fader.
            if (SelectedCommand?.IsFader != true) return 0;

            // The built-in design uses a fixed 45 for either half. A full fader, or one with no
            // display area, gets 0 because nothing needs to join.
            if (settings.selectedfaderDisplay == "Design")
            {
                // Full fader, no padding
                if (settings.faderFull) return 0;

                // no display, means the whole thing is filled with images, no padding
                if (noDisplay) return 0;

                // Lower or Upper part, padding is needed so that they join together.
                return 45;
            }

            // a personal setting
            if (settings.selectedfaderDisplay == "Personal")
            {
                if (settings.faderLower)
                {
                    // Personal padding is stored as text. int.Parse throws on an empty or
                    // non-numeric value, which is why the conversion defaults both paddings to
                    // "0".
                    return int.Parse(settings.selectedpaddingBottom);
                }
                else if (settings.faderUpper)
                {
                    return int.Parse(settings.selectedpaddingTop);
                }

                // fallback, no padding
                return 0;
            }

            // xml designed 
            if (this.IsXMLDesignedFader())
            {
                // For XML designs the item may be missing, for example when its file was removed.
                // In that case the null-conditional chain yields 0 padding.
                FaderItem item = FaderFileController.GetItem(settings.selectedfaderDisplay);

                // no display, means the whole thing is filled with images, no padding
                if (noDisplay) return 0;

                // Lower takes precedence if both flags are set. A half that is neither Lower nor
                // Upper gets 0.
                if (settings.faderLower)
                {
                    return item?.PaddingBottom?.Size ?? 0;
                }
                else if (settings.faderUpper)
                {
                    return item?.PaddingTop?.Size ?? 0;
                }

                return 0;
            }

            // fallback, no padding
            return 0;
        }

        private void AttachButtonItem()
        {
            // Buttons inside a multi-action have no fixed position on the deck, so they are not
            // registered with the fader-pairing controller and get no neighbour padding.
            if (!IsInMultiAction)
            {
                // The padding of this half has to be computed before registration, so that the
                // companion can read it back through GetCompanionPadding.
                FaderButtonController.Attach(Connection.ContextId, Connection.DeviceId, DeviceNr, Connection.StreamDeckConnection.UUID, Row, Column, GetMyDesignedPadding(), settings.selectedFunction, settings.faderUpper, settings.faderLower, NeighborsChanged);

                NeighborPadding = FaderButtonController.GetCompanionPadding(Row, Column, Connection.StreamDeckConnection.UUID, Connection.DeviceId, DeviceNr);
            }
            else
            {
                // Inside a multi-action there is no companion, so the neighbour padding is forced
                // to zero.
                NeighborPadding = 0;
            }
        }
        private void DetachButtonItem()
        {
            if (!IsInMultiAction)
            {
                FaderButtonController.Detach(Connection.ContextId, Connection.DeviceId, DeviceNr, Row, Column, NeighborsChanged, true);
            }
        }
        private void UpdateButtonItem()
        {
            if (!IsInMultiAction)
            {
                FaderButtonController.Update(Connection.ContextId, Connection.DeviceId, Row, Column, GetMyDesignedPadding(), settings.selectedFunction, settings.faderUpper, settings.faderLower, DeviceNr);
            }
        }

        private bool ShouldIWaitForCompanion()
        {
            if (!AmIFlexibleFader()) return false;
            else            
            if (!IsInMultiAction)
            {
                // Only a split (Upper or Lower) fader waits, and only while no companion is
                // registered at its row and column. Buttons inside a multi-action never wait
                // because they are never attached.
                return !(FaderButtonController.IsCompanionPresent(Row, Column, Connection.DeviceId, DeviceNr));
            }
            return false;
        }

        public void NeighborsChanged(int row, int column, bool calledInDispose)
        {
            if (!AmIFlexibleFader()) return;

            NBRow = row;
            NBColumn = column;
            if (calledInDispose)
            {
                // When a neighbour is disposed, the update is moved to a new thread that waits up
                // to 50 ms before it re-reads the companion padding. The caller is still tearing
                // down, so the padding it reports at that moment may be stale.
                NeighborsChangedToken?.Cancel();
                NeighborsChangedToken = new System.Threading.CancellationTokenSource();
                NBThread = new System.Threading.Thread(UpdateNeighborsChanged);
                NBThread.Start(NeighborsChangedToken.Token);
            }
            else
            {
                int padding = FaderButtonController.GetCompanionPadding(Row, Column, Connection.StreamDeckConnection.UUID, Connection.DeviceId, DeviceNr);

                // No change and not waiting? nothing to do
                if (!WaitingForNeighbor && padding == NeighborPadding) return;

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:NeighborsChanged [{Connection.ContextId} DeviceId({Connection.DeviceId}) MCUnr({DeviceNr}) Row.me({Row}) Row.other({NBRow}) Column.me({Column}) Column.other({NBColumn}) NeighborPadding({padding}=>{NeighborPadding})]");

                NeighborPadding = padding;
                // The neighbour's padding changed the geometry of this half, so it is redrawn at
                // once. 16383 is passed in the same way in both neighbour handlers.
                ShowValue(false, 16383);
                // The flag is cleared only after the redraw. A button that was waiting for its
                // companion therefore redraws once even when the padding value did not change.
                WaitingForNeighbor = false;
            }
        }

        private void UpdateNeighborsChanged(object token)
        {
            try
            {
                CancellationToken ct = (CancellationToken)token;
                // The thread wakes early if the token is cancelled, and in that case it returns
                // without touching the padding or redrawing.
                WaitHandle.WaitAny([ct.WaitHandle], TimeSpan.FromMilliseconds(50));
                if (ct.IsCancellationRequested) return;

                int padding = FaderButtonController.GetCompanionPadding(Row, Column, Connection.StreamDeckConnection.UUID, Connection.DeviceId, DeviceNr);

                // No change and not waiting? nothing to do
                if (!WaitingForNeighbor && padding == NeighborPadding) return;

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:UpdateNeighborsChanged [{Connection.ContextId} DeviceId({Connection.DeviceId}) MCUnr({DeviceNr}) Row.me({Row}) Row.other({NBRow}) Column.me({Column}) Column.other({NBColumn}) NeighborPadding({padding}=>{NeighborPadding})]");
                NeighborPadding = padding;
                ShowValue(false, 16383);
                WaitingForNeighbor = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// A fader counts as flexible only when it is a graphical fader shown as an Upper or Lower
        /// half. Text-only faders, listed in NotDesignedFaderSelections, and full faders never pair
        /// with a neighbour.
        /// </summary>
        private bool AmIFlexibleFader()
        {
            // no fader isn't a fader at all
            if (SelectedCommand?.ButtonType != MCUButtonCommand.eButtonType.Fader) return false;

            // Custom faders
            if (settings.selectedfaderDisplay == "Design" || settings.selectedfaderDisplay == "Personal" || !NotDesignedFaderSelections.Contains(settings.selectedfaderDisplay))
            {
                // fader Full is not flexible
                if (settings.faderFull) return false;

                // But Lower or Upper is
                return true;

            }

            // Non-graphical faders, these will never have Up or Lower (they have no display),
            // so I can safeguard for that here
            return false;
        }

        private void InitializeCommands()
        {
            // The layout falls back to the shared global layout, or to Generic.xml before the
            // global settings have arrived.
            if (string.IsNullOrWhiteSpace(settings.selectedMackieLayout))
            {
                if (GlobalSettings.IsReceived)
                {
                    settings.selectedMackieLayout = GlobalSettings.globalSettings.selectedMackieLayout;
                }
                else
                {
                    settings.selectedMackieLayout = "Generic.xml";
                }
            }

            // Attaching registers the file-change callback for this context. The layout name is
            // copied only when the file was actually found, so a missing file keeps the previously
            // stored name.
            SelectedLayoutFile = MCUFileController.AttachToMCUFile(Connection.ContextId, settings.selectedMackieLayout, MCUFileController_FilesChangedEvent);
            if (SelectedLayoutFile?.File?.IsFound ?? false)
            {
                settings.selectedLayoutName = SelectedLayoutFile.Name;
            }
        }

        private void IntializeFilePaths()
        {
            // The paths are passed through ReplaceKnownPaths with true. The rotary and fader
            // display selections get the same treatment because they can hold file paths for
            // designed displays.
            settings.backgroundImageFullPath = Tools.ReplaceKnownPaths(settings.backgroundImageFullPath, true);

            settings.FaderImageFullPath = Tools.ReplaceKnownPaths(settings.FaderImageFullPath, true);

            settings.ImageFolderFullPath = Tools.ReplaceKnownPaths(settings.ImageFolderFullPath, true);

            settings.VUImageFullPath = Tools.ReplaceKnownPaths(settings.VUImageFullPath, true);

            settings.selectedrotaryDisplay = Tools.ReplaceKnownPaths(settings.selectedrotaryDisplay, true);

            settings.selectedfaderDisplay = Tools.ReplaceKnownPaths(settings.selectedfaderDisplay, true);
        }

        private void dbCurveController_FilesChanged(System.IO.WatcherChangeTypes ct, string file, string oldFile = "")
        {
            // A curve file change matters only when this button shows dB text that uses a curve
            // whose file name, without its extension, equals the selected fader text.
            if (IsShowingdBValue)
            {
                string curveFileName = System.IO.Path.GetFileNameWithoutExtension(file);
                if (curveFileName == settings.selectedfaderText)
                {
                    if (IsVisibleInPropertyInspector)
                    {
                        PrepareStateTextDropdownInit();
                        SendToPI();
                    }
                    ShowValue(true);
                }
            }
        }

        private void MCUFileController_FilesChangedEvent(System.IO.WatcherChangeTypes ct, string file, string oldFile)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:FileCtrl_ChangedEvent end [{ct} '{file}']");

            switch (ct)
            {
                // A created file could be any layout, so only the property inspector lists are
                // rebuilt. The commands are reloaded only while the inspector is open.
                case System.IO.WatcherChangeTypes.Created:
                    {
                        if (IsVisibleInPropertyInspector)
                        {
                            InitializeCommands();

                            // update the layout dropdown, but not neccesarily my selection, it could be a file in the background
                            PrepareLayoutDropdown();

                            // update myself
                            PrepareSectionDropdown(); // the Section-dropdown may be invalid
                            PrepareFunctionDropdown("", false); // the function-dropdown may be invalid

                            this.SendToPI();
                        }
                    }
                    break;
                case System.IO.WatcherChangeTypes.Deleted:
                    {
                        // only care about missing file if it is my
                        if (settings.selectedMackieLayout == file)
                        {
                            InitializeCommands();
                            if (IsVisibleInPropertyInspector)
                            {
                                // update the layout dropdown, but not neccesarily my selection, it could be a file in the background
                                PrepareLayoutDropdown();

                                // update myself
                                PrepareSectionDropdown(); // the Section-dropdown may be invalid
                                PrepareFunctionDropdown("", false); // the function-dropdown may be invalid

                                this.SendToPI();
                            }
                        }
                        else
                        {
                            if (IsVisibleInPropertyInspector)
                            {
                                // update the layout dropdown, but not neccesarily my selection, it could be a file in the background
                                PrepareLayoutDropdown();
                                SendToPI();
                            }
                        }
                    }
                    break;
                case System.IO.WatcherChangeTypes.Renamed:
                    // A rename affects this button when either the new or the old name matches its
                    // layout.
                    if (settings.selectedMackieLayout == file || settings.selectedMackieLayout == oldFile)
                    {
                        InitializeCommands();
                        // if my name, adjust myself
                        if (IsVisibleInPropertyInspector)
                        {
                            PrepareLayoutDropdown();

                            // update myself
                            PrepareSectionDropdown(); // the Section-dropdown may be invalid
                            PrepareFunctionDropdown("", false); // the function-dropdown may be invalid
                            this.SendToPI();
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
                case System.IO.WatcherChangeTypes.Changed:
                    {
                        // A changed file always reloads the commands, even with the inspector
                        // closed, because the functions inside the current layout may differ now.
                        InitializeCommands();
                        if (IsVisibleInPropertyInspector)
                        {
                            // update the layout dropdown, but not neccesarily my selection, it could be a file in the background
                            PrepareLayoutDropdown();

                            // update myself
                            PrepareSectionDropdown(); // the Section-dropdown may be invalid
                            PrepareFunctionDropdown("", false); // the function-dropdown may be invalid
                            this.SendToPI();
                        }
                    }
                    break;
            }

            // Read layout again
            ShowValue(true);
        }
        private void MidiStateRestored()
        {
            // Read MIDI state again
            ShowValue(true);
        }

        private void GlobalSettingsChanged(bool constructorcall = false)
        {
            // This guard blocks re-entry: SetMCUPorts below raises the global-settings change
            // again while IgnoreGlobalSettings is true.
            if (IgnoreGlobalSettings) return;

            bool refreshDropdowns = false;
            bool isConnectRequired = false;
            bool HasGlobalDeviceNrBeenUpdated = false;
            bool HasLocalDeviceNrBeenUpdated = false;
            bool HasGlobalLayoutBeenUpdated = false;
            bool HasLocalLayoutBeenUpdated = false;
            bool isChanged = false;
            settings.showInit = false;

            // The first global sync of a newly created button fills empty global values from this
            // button, and otherwise takes the global values. Existing buttons only fill gaps in
            // the global settings and pull ports from them.
            if (!GlobalSettingsInitialized && NewInstance)
            {
                // if global settings has no DeviceNr, then add mine (no conflict)
                if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedMCUNr))
                {
                    GlobalSettings.globalSettings.selectedMCUNr = settings.SelectedDeviceNumber;
                    isChanged = true;
                    HasGlobalDeviceNrBeenUpdated = true;
                }
                // else update my DeviceNr if different
                else if (settings.SelectedDeviceNumber != GlobalSettings.globalSettings.selectedMCUNr)
                {
                    refreshDropdowns = true;
                    settings.SelectedDeviceNumber = GlobalSettings.globalSettings.selectedMCUNr;
                    HasLocalDeviceNrBeenUpdated = true;
                }


                if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedMackieLayout))
                {
                    GlobalSettings.globalSettings.selectedMackieLayout = settings.selectedMackieLayout;
                    HasGlobalLayoutBeenUpdated = true;
                    isChanged = true;
                    settings.showInit = true;
                    refreshDropdowns = true;
                }
                else if (settings.selectedMackieLayout != GlobalSettings.globalSettings.selectedMackieLayout)
                {
                    refreshDropdowns = true;
                    HasLocalLayoutBeenUpdated = true;
                    settings.selectedMackieLayout = GlobalSettings.globalSettings.selectedMackieLayout;
                }

                // if mine has ports, and global settings doesn't they are added to global settings
                GlobalMCUItem globalMCU = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr);
                if (globalMCU.IsInitialized)
                {
                    // A reconnect is needed only when the global ports differ from this button's
                    // ports. The port lists in the inspector are refreshed in that case too.
                    isConnectRequired = settings.selectedMidiInPort != globalMCU.InPort || settings.selectedMidiOutPort != globalMCU.OutPort;
                    refreshDropdowns |= isConnectRequired;

                    settings.selectedMidiInPort = globalMCU.InPort;
                    settings.selectedMidiOutPort = globalMCU.OutPort;

                    string consoleLogMessage = isConnectRequired ? " port info updated from global settings" : "port info unchanged";
                    if (HasLocalDeviceNrBeenUpdated) consoleLogMessage += ", device number updated";
                    if (HasGlobalDeviceNrBeenUpdated) consoleLogMessage += ", global device number updated";
                    if (HasLocalLayoutBeenUpdated) consoleLogMessage += ", layout updated";
                    if (HasGlobalLayoutBeenUpdated) consoleLogMessage += ", global layout updated";
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:GlobalSettingsChanged [{Connection.ContextId} New button, {consoleLogMessage}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
                }
                else
                {
                    // The global port entry is written without a callback and with the guard
                    // raised. This keeps the write from looping back into this method.
                    IgnoreGlobalSettings = true;
                    GlobalSettings.globalSettings.SetMCUPorts(DeviceNr, settings.selectedMidiInPort, settings.selectedMidiOutPort, false);
                    IgnoreGlobalSettings = false;
                    isChanged = true;
                    settings.showInit = true;
                    refreshDropdowns = true;

                    string consoleLogMessage = " global port info missing, updated from button data";
                    if (HasLocalDeviceNrBeenUpdated) consoleLogMessage += ", device number updated";
                    if (HasGlobalDeviceNrBeenUpdated) consoleLogMessage += ", global device number updated";
                    if (HasLocalLayoutBeenUpdated) consoleLogMessage += ", layout updated";
                    if (HasGlobalLayoutBeenUpdated) consoleLogMessage += ", global layout updated";
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:GlobalSettingsChanged [{Connection.ContextId} New button, {consoleLogMessage}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
                }

                // New buttons always adopt the shared vpot direction switch time.
                settings.VpotDirectionSwitchTime = GlobalSettings.globalSettings.VpotDirectionSwitchTime;
            }
            else
            {
                // check if Global Settings contains a Layout setting
                // It may have been changed while plugin was not running
                if (string.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedMackieLayout))
                {
                    GlobalSettings.globalSettings.selectedMackieLayout = settings.selectedMackieLayout;
                    isChanged = true;
                    HasGlobalLayoutBeenUpdated = true;
                }

                // This is an existing button
                // Global settings may have changed in some way the ports

                // if global settings has info about ports, moves that into my settings, but only if it is not up to date
                GlobalMCUItem globalMCU = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr);
                if (globalMCU.IsInitialized)
                {
                    isConnectRequired = settings.selectedMidiInPort != globalMCU.InPort || settings.selectedMidiOutPort != globalMCU.OutPort;
                    refreshDropdowns = isConnectRequired;

                    settings.selectedMidiInPort = globalMCU.InPort;
                    settings.selectedMidiOutPort = globalMCU.OutPort;

                    string consoleLogMessage = isConnectRequired ? "port info updated from global settings" : "port info up to date";
                    if (HasGlobalLayoutBeenUpdated) consoleLogMessage += ", global layout updated";
                    if ((isConnectRequired || HasGlobalLayoutBeenUpdated) && StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:GlobalSettingsChanged [{Connection.ContextId} Existing button, {consoleLogMessage}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
                }
                else
                {
                    // if my settings has info about ports (may be the global settings was reset), move that into global settings (avoid loop)
                    IgnoreGlobalSettings = true;
                    GlobalSettings.globalSettings.SetMCUPorts(DeviceNr, settings.selectedMidiInPort, settings.selectedMidiOutPort, false);
                    IgnoreGlobalSettings = false;
                    isChanged = true;

                    string consoleLogMessage = " global port info missing, updated from button data";
                    if (HasGlobalLayoutBeenUpdated) consoleLogMessage += ", global layout updated";
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:GlobalSettingsChanged [{Connection.ContextId} Existing button, {consoleLogMessage}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
                }
            }

            // The global settings are saved without a callback, so the other buttons are not
            // re-triggered by a change that came from this sync.
            if (isChanged) GlobalSettings.SaveGlobalSettingsNoCallback(Connection);

            // The MIDI connection is made after the ports are copied into settings, so it uses the
            // new ports.
            if (isConnectRequired) ConnectMidi();

            if (refreshDropdowns)
            {
                // refresh PropertyInspector
                if (IsVisibleInPropertyInspector)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:GlobalSettingsChanged [{Connection.ContextId} {LogSpec()}]");

                    PrepareDropDowns();
                    // A port change is saved, which also updates the inspector. A change of device
                    // number or layout alone is only pushed to the inspector.
                    if (isConnectRequired)
                    {
                        SaveSettings();
                    }
                    else
                    {
                        SendToPI();
                    }
                }
                else
                {
                    SaveSettings();
                }
            }

            // Both flags are cleared only at the end. A run that returns early through
            // IgnoreGlobalSettings therefore leaves this button still treated as new.
            GlobalSettingsInitialized = true;
            NewInstance = false;
        }

        private void AddStreamDeckEvents()
        {
            // Handlers are removed before being added again, so calling this repeatedly never
            // subscribes twice.
            RemoveStreamDeckEvents();
            this.Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear += StreamDeckConnection_OnPropertyInspectorDidDisappear;
            this.Connection.OnSendToPlugin += StreamDeckConnection_OnSendToPlugin;
        }
        private void RemoveStreamDeckEvents()
        {
            this.Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear -= StreamDeckConnection_OnPropertyInspectorDidDisappear;
            this.Connection.OnSendToPlugin -= StreamDeckConnection_OnSendToPlugin;
        }

        private void StreamDeckConnection_OnPropertyInspectorDidDisappear(object sender, SDEventReceivedEventArgs<PropertyInspectorDidDisappearEvent> e)
        {
            // The disappear event fires for every button, so only this context reacts. Settings
            // are saved when the inspector closes so that edits made there persist.
            if (e.Event.Context == this.Connection?.ContextId)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:OnPIDidDisappear [{this.Connection?.ContextId}]");
                IsVisibleInPropertyInspector = false;
                SaveSettings();
            }
        }
    }
}
