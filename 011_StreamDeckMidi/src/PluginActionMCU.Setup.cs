/*
 * Sets up one MCU key action: it migrates old-format settings, works out fader padding, loads the
 * selected layout file and keeps the key's settings in step with the global settings. Faders that
 * are not full height are registered with FaderButtonController together with their padding and
 * the NeighborsChanged callback. The controller then reports the companion key's padding, which is
 * stored in NeighborPadding, and the key is redrawn through ShowValue. InitializeCommands attaches
 * the layout through MCUFileController, and file-change events re-run it and refresh the property
 * inspector when IsVisibleInPropertyInspector is set. GlobalSettingsChanged reconciles the device
 * number, layout and MIDI ports, using IgnoreGlobalSettings to block re-entry while it writes
 * global port data.
 */
using System;
using System.Linq;
using BarRaider.SdTools;
using BarRaider.SdTools.Payloads;
using BarRaider.SdTools.Wrappers;
using DisplayController.Data;
using ImageController;
using StreamDeck_Midi.FaderV2;
using StreamDeck_Midi.Helpers;
using StreamDeckLogger;

namespace StreamDeck_Midi
{
    public partial class PluginActionMCU : KeypadBase
    {
        /// <summary>
        /// Entry returned by MCUFileController.AttachToMCUFile for the current layout; its Name is
        /// copied into settings.selectedLayoutName only when the entry's File reports IsFound.
        /// </summary>
        private MCUFileEntry SelectedLayoutFile;

        /// <summary>
        /// Returns true only when the payload is in the old format, which is detected by a
        /// non-blank selectedArea; in that case settings is replaced entirely. Otherwise settings
        /// is left untouched and false is returned.
        /// </summary>
        private bool ConvertOldSettings(InitialPayload payload)
        {
            bool result = false;
            // The same JSON payload is read as PluginSettings_Old; if selectedArea is blank, the
            // result is discarded.
            var OldSettings = payload.Settings.ToObject<PluginSettings_Old>();
            if (!String.IsNullOrWhiteSpace(OldSettings.selectedArea))
            {
                // Starting from the defaults gives fields that the old format lacks (for example
                // VUImageFullPath) their default values before the old fields are copied over
                // them.
                settings = PluginSettings.CreateDefaultSettings();
                settings.pluginVersion = CurrentVersion;

                // Each collection is copied with ToList, so the new settings get their own list; a
                // null collection stays null instead of becoming empty.
                settings.Area = OldSettings.Area == null ? null : OldSettings.Area.ToList();
                settings.backgroundImage = OldSettings.backgroundImage;
                settings.backgroundImageFilename = OldSettings.backgroundImageFilename;
                settings.backgroundImageFullPath = OldSettings.backgroundImageFullPath;
                settings.enableLogging = OldSettings.enableLogging;
                settings.faderBackground = OldSettings.faderBackground;
                settings.faderDirectionDown = OldSettings.faderDirectionDown;
                settings.faderDirectionUp = OldSettings.faderDirectionUp;
                settings.faderDisplay = OldSettings.faderDisplay == null ? null : OldSettings.faderDisplay.ToList();
                settings.faderFull = OldSettings.faderFull;
                settings.faderHandle = OldSettings.faderHandle == null ? null : OldSettings.faderHandle.ToList();
                settings.FaderImage = OldSettings.FaderImage;
                settings.FaderImageFilename = OldSettings.FaderImageFilename;
                settings.FaderImageFullPath = OldSettings.FaderImageFullPath;
                settings.faderLower = OldSettings.faderLower;
                settings.faderOrientation = OldSettings.faderOrientation == null ? null : OldSettings.faderOrientation.ToList();
                settings.faderScale = OldSettings.faderScale == null ? null : OldSettings.faderScale.ToList();
                settings.faderSpeed = OldSettings.faderSpeed;
                settings.faderText = OldSettings.faderText == null ? null : OldSettings.faderText.ToList();
                settings.faderUpper = OldSettings.faderUpper;
                settings.Function = OldSettings.Function == null ? null : OldSettings.Function.ToList();
                settings.ImageFolder = OldSettings.ImageFolder;
                settings.ImageFolderFilename = OldSettings.ImageFolderFilename;
                settings.ImageFolderFullPath = OldSettings.ImageFolderFullPath;
                settings.layout = OldSettings.layout == null ? null : OldSettings.layout.ToList();
                settings.MidiInPort = OldSettings.MidiInPort == null ? null : OldSettings.MidiInPort.ToList();
                settings.MidiOutPort = OldSettings.MidiOutPort == null ? null : OldSettings.MidiOutPort.ToList();
                settings.paddingBottom = OldSettings.paddingBottom;
                settings.paddingTop = OldSettings.paddingTop;
                settings.PersonalFaderIsVertical = OldSettings.PersonalFaderIsVertical;
                settings.rotaryDirectionCCW = OldSettings.rotaryDirectionCCW;
                settings.rotaryDirectionCW = OldSettings.rotaryDirectionCW;
                settings.rotaryDisplay = OldSettings.rotaryDisplay == null ? null : OldSettings.rotaryDisplay.ToList();
                settings.rotarySpeed = OldSettings.rotarySpeed;
                settings.selectedArea = OldSettings.selectedArea;
                settings.selectedfaderBackground = OldSettings.selectedfaderBackground;
                settings.selectedfaderDisplay = OldSettings.selectedfaderDisplay;
                settings.selectedfaderHandle = OldSettings.selectedfaderHandle;
                settings.selectedfaderOrientation = OldSettings.selectedfaderOrientation;
                settings.selectedfaderScale = OldSettings.selectedfaderScale;
                settings.selectedfaderText = OldSettings.selectedfaderText;
                settings.selectedFunction = OldSettings.selectedFunction;
                settings.selectedFunctionName = OldSettings.selectedFunctionName;
                // The old selectedLayout field maps to selectedMackieLayout, the name
                // InitializeCommands and GlobalSettingsChanged read.
                settings.selectedMackieLayout = OldSettings.selectedLayout;
                settings.selectedLayoutName = OldSettings.selectedLayoutName;
                settings.selectedMidiInPort = OldSettings.selectedMidiInPort;
                settings.selectedMidiOutPort = OldSettings.selectedMidiOutPort;
                settings.selectedpaddingBottom = OldSettings.selectedpaddingBottom;
                settings.selectedpaddingTop = OldSettings.selectedpaddingTop;
                settings.selectedrotaryDisplay = OldSettings.selectedrotaryDisplay;
                settings.selectedSectionName = OldSettings.selectedSectionName;
                settings.selectedtrackNameDisplay = OldSettings.selectedtrackNameDisplay;
                settings.sendFaderTouch = OldSettings.sendFaderTouch ;
                settings.showbackgroundImageButton = OldSettings.showbackgroundImageButton;
                settings.showbackgroundImageExplainButton = OldSettings.showbackgroundImageExplainButton;
                settings.showBackgroundImageSelection = OldSettings.showBackgroundImageSelection;
                settings.showButtonType = OldSettings.showButtonType;
                settings.showfader = OldSettings.showfader;
                settings.showfaderdesign = OldSettings.showfaderdesign;
                settings.showFaderImageButton = OldSettings.showFaderImageButton;
                settings.showFaderImageExplainButton = OldSettings.showFaderImageExplainButton;
                settings.showFaderImageSelection = OldSettings.showFaderImageSelection;
                settings.showImageFolderButton = OldSettings.showImageFolderButton;
                settings.showImageFolderExplainButton = OldSettings.showImageFolderExplainButton;
                settings.showImageFolderSelection = OldSettings.showImageFolderSelection;
                settings.showInit = OldSettings.showInit;
                settings.showMultiActionWarning = OldSettings.showMultiActionWarning;
                settings.showPadding = OldSettings.showPadding;
                // The old lower-case showPopupWindow maps to ShowPopupWindow.
                settings.ShowPopupWindow=OldSettings.showPopupWindow;
                settings.showrotary = OldSettings.showrotary;
                settings.showswitchmode = OldSettings.showswitchmode;
                settings.showTrackNameBox = OldSettings.showTrackNameBox;
                settings.switchmode = OldSettings.switchmode;
                settings.switchmodelabel = OldSettings.switchmodelabel;
                settings.trackNameDisplay = OldSettings.trackNameDisplay == null ? null : OldSettings.trackNameDisplay.ToList();
                // At least one of the full, lower and upper flags must hold; when none is set, the
                // fader is treated as full height, which makes AmIFlexibleFader return false.
                if (!settings.faderFull && !settings.faderLower && !settings.faderUpper) settings.faderFull = true;
                // Old settings can lack the newer fields, so each gap is filled with a fixed
                // default: no track name display, vertical personal fader and zero top and bottom
                // padding.
                if (String.IsNullOrEmpty(settings.selectedtrackNameDisplay))
                {
                    settings.selectedtrackNameDisplay = "No";
                    result = true;
                }
                if (!settings.PersonalFaderIsVertical.HasValue)
                {
                    settings.PersonalFaderIsVertical = true;
                    result = true;
                }
                if (String.IsNullOrEmpty(settings.selectedpaddingTop))
                {
                    settings.selectedpaddingTop = "0";
                    result = true;
                }
                if (String.IsNullOrEmpty(settings.selectedpaddingBottom))
                {
                    settings.selectedpaddingBottom = "0";
                    result = true;
                }
                // The old format kept text choices in selectedfaderDisplay. When no text is
                // stored, "Vertical" and "Horizontal" stay as the display and the text becomes
                // "None". Any other value, for example "dB", is moved into selectedfaderText, and
                // the display becomes "None".
                if (String.IsNullOrWhiteSpace(settings.selectedfaderText))
                {
                    if (settings.selectedfaderDisplay == "Vertical" || settings.selectedfaderDisplay == "Horizontal")
                    {
                        //no changes
                        settings.selectedfaderText = "None";
                    }
                    else
                    {
                        settings.selectedfaderText = settings.selectedfaderDisplay;
                        settings.selectedfaderDisplay = "None";
                    }
                }
                // A missing orientation means no fader design was ever stored, so the whole
                // default design is applied together: Dark background, Blue handle, Vertical
                // orientation and the 10db scale.
                if (String.IsNullOrWhiteSpace(settings.selectedfaderOrientation))
                {
                    settings.selectedfaderBackground = "Dark";
                    settings.selectedfaderHandle = "Blue";
                    settings.selectedfaderOrientation = "Vertical";
                    settings.selectedfaderScale = "10db";
                }
                // The V-Pot switch time comes from the global settings whenever the migrated value
                // is blank.
                if (String.IsNullOrWhiteSpace(settings.VpotDirectionSwitchTime)) settings.VpotDirectionSwitchTime = GlobalSettings.globalSettings.VpotDirectionSwitchTime;
                // Any converted payload reports true, so the caller sees a change even when none
                // of the defaults above were needed.
                result = true;
            }
            return result;
        }

        #region Attach/Detach/Update

        /// <summary>
        /// Gets the number of pixels needed to not display at that position.
        /// </summary>
        /// <returns>Number of pixels not to show</returns>
        private int GetMyDesignedPadding()
        {
            // A null SelectedCommand also yields 0 here, because the null-conditional result is
            // not true.
            if (SelectedCommand?.IsFader != true) return 0;
            else if (settings.selectedfaderDisplay == "Design")
            {
                // Set large padding for next/prev buttons so that they dont disturb the display
                if (settings.faderFull) return 0;
                else if (noDisplay) return 0;
                else return 45; // 72 - 27(half display)
            }
            else if (settings.selectedfaderDisplay == "Personal")
            {
                // Send padding from global settings, send 0 for upper fader
                if (settings.faderLower) return int.Parse(settings.selectedpaddingBottom);
                else if (settings.faderUpper) return int.Parse(settings.selectedpaddingTop);
                // Reached when a personal fader is neither lower nor upper. Lower is tested first,
                // so a lower fader uses the bottom padding even if the upper flag is also set.
                // int.Parse throws on a non-numeric padding string, but migration and defaults
                // store "0".
                return 0;
            }
            else if (IsXMLDesignedFader())
            {
                // If this is me, send the padding found in the current design, if neighbour
                // send the padding from my design Stuff in here adds padding later on in the other
                // part of the StreamDeck, it is doubled. What the XML says minus the padding I already
                // have on my side. Should have been negative but Stream Deck doesnt accept widths < 0.
                FaderItem FI = FaderFileController.GetItem(settings.selectedfaderDisplay);
                // A missing design item, or one without the padding entry, falls back to 0 through
                // the null-conditional chain.
                if (noDisplay) return 0;
                else if (settings.faderLower) return FI?.PaddingBottom?.Size ?? 0;
                else if (settings.faderUpper) return FI?.PaddingTop?.Size ?? 0;
                return 0;
            }

            return 0;
        }

        /// <summary>
        /// Outside a multi action, the key registers its device, position, padding, function and
        /// upper/lower flags, and hands over NeighborsChanged so the controller can call back when
        /// a companion appears or leaves.
        /// </summary>
        private void AttachButtonItem()
        {
            if (!IsInMultiAction)
            {
                FaderButtonController.Attach(Connection.ContextId, Connection.DeviceId, DeviceNr, Connection.StreamDeckConnection.UUID, Row, Column, GetMyDesignedPadding(), settings.selectedFunction, settings.faderUpper, settings.faderLower, NeighborsChanged);
                // The companion's padding is read right after registering, so the first draw can
                // already use it; it stays at the controller's answer until NeighborsChanged
                // reports a change.
                NeighborPadding = FaderButtonController.GetCompanionPadding(Row, Column, Connection.StreamDeckConnection.UUID, Connection.DeviceId, DeviceNr);
            }
            else
            {
                // Keys inside a multi action never register, so they have no companion and no
                // neighbour padding.
                NeighborPadding = 0;
            }
        }

        /// <summary>
        /// Unregisters with the same callback and device identity used when attaching; multi-action
        /// keys were never registered and are skipped.
        /// </summary>
        private void DetachButtonItem()
        {
            if (!IsInMultiAction)
            {
                FaderButtonController.Detach(Connection.ContextId, Connection.DeviceId, DeviceNr, Row, Column, NeighborsChanged, true);
            }
        }

        /// <summary>
        /// Re-sends the padding and upper/lower flags after the settings change, so the companion
        /// can read the new padding; no callback is passed because the registration already holds
        /// it.
        /// </summary>
        private void UpdateButtonItem()
        {
            if (!IsInMultiAction)
            {
                FaderButtonController.Update(Connection.ContextId, Connection.DeviceId, Row, Column, GetMyDesignedPadding(), settings.selectedFunction, settings.faderUpper, settings.faderLower, DeviceNr);
            }
        }

        #endregion

        #region Neighbor position check

        /// <summary>
        /// True only for a flexible fader outside a multi action whose companion key is not yet
        /// registered with the controller; full faders and other buttons never wait.
        /// </summary>
        private bool ShouldIWaitForCompanion()
        {
            if (!AmIFlexibleFader()) return false;
            else if (!IsInMultiAction)
            {
                return !FaderButtonController.IsCompanionPresent(Row, Column, Connection.DeviceId, DeviceNr);
            }
            else return false;
        }

        /// <summary>
        /// Callback from FaderButtonController that receives the companion's row and column. It
        /// stores them in NBRow/NBColumn for logging, then refreshes NeighborPadding, either at
        /// once or on a worker thread when the call comes from a dispose.
        /// </summary>
        public void NeighborsChanged(int row, int column, bool calledInDispose)
        {
            if (!AmIFlexibleFader()) return; //strangely enough this gets called while MCU is being disposed

            NBRow = row;
            NBColumn = column;
            // During a dispose the padding lookup is moved to a separate thread that waits 50 ms
            // first, so it does not run inside the disposing caller.
            if (calledInDispose) //fix for #263
            {
                // Each call creates a new token source, and its token is what the worker thread
                // polls; cancelling NeighborsChangedToken during the wait makes the worker return
                // without touching NeighborPadding.
                NeighborsChangedToken = new System.Threading.CancellationTokenSource();
                NBThread = new System.Threading.Thread(UpdateNeighborsChanged);
                NBThread.Start(NeighborsChangedToken.Token);
            }
            else
            {
                // The key is redrawn only when it was still waiting for its companion or the
                // padding really changed. For example, a padding of 45 reported again as 45 causes
                // no redraw.
                var np = FaderButtonController.GetCompanionPadding(Row, Column, Connection.StreamDeckConnection.UUID, Connection.DeviceId, DeviceNr);
                if ((WaitingForNeighbor) || (np != NeighborPadding))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:NeighborsChanged [{Connection.ContextId} DeviceId({Connection.DeviceId}) MCUnr({DeviceNr}) Row.me({Row}) Row.other({NBRow}) Column.me({Column}) Column.other({NBColumn}) NeighborPadding({np}=>{NeighborPadding})]");
                    NeighborPadding = np;
                    // Redraws with the same arguments as the deferred path and then clears
                    // WaitingForNeighbor, so later calls with unchanged padding are ignored.
                    ShowValue(false, 16383);
                    WaitingForNeighbor = false;
                }
            }
        }

        /// <summary>
        /// Thread body started by NeighborsChanged, which receives the cancellation token as an
        /// object. It repeats the immediate path's padding comparison after the delay, and any
        /// exception is swallowed.
        /// </summary>
        private void UpdateNeighborsChanged(object token)
        {
            try // as most of this might be none functional, I dont want to clutter with stuff
            {
                System.Threading.CancellationToken cancellationToken = (System.Threading.CancellationToken)token;
                // Returns after 50 ms, or earlier if the token is cancelled; the cancellation
                // check that follows tells the two cases apart.
                System.Threading.WaitHandle.WaitAny(new System.Threading.WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(50));
                if (cancellationToken.IsCancellationRequested) return;
                var np = FaderButtonController.GetCompanionPadding(Row, Column, Connection.StreamDeckConnection.UUID, Connection.DeviceId, DeviceNr);
                if ((WaitingForNeighbor) || (np != NeighborPadding))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:UpdateNeighborsChanged [{Connection.ContextId} DeviceId({Connection.DeviceId}) MCUnr({DeviceNr}) Row.me({Row}) Row.other({NBRow}) Column.me({Column}) Column.other({NBColumn}) NeighborPadding({np}=>{NeighborPadding})]");
                    NeighborPadding = np;
                    ShowValue(false, 16383);
                    WaitingForNeighbor = false;
                }
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// Checks if this button is a fader where padding settings apply
        /// </summary>
        /// <returns>True if fader where padding settings should be applied</returns>
        private bool AmIFlexibleFader()
        {
            // A null SelectedCommand also gives false, because null is not equal to Fader.
            if (SelectedCommand?.ButtonType != MCUButtonCommand.eButtonType.Fader) return false;
            else if ((settings.selectedfaderDisplay != "Design" && settings.selectedfaderDisplay != "Personal")
                 && NotDesignedFaderSelections.Contains(settings.selectedfaderDisplay))
            {
                // 1 - Not designed design ever to be developed
                return false;
            }
            else
            {
                // 2 - Personal
                // 3 - Global XML Design file
                // 4 - Old design from MackieControl.m4i (hopefully will not exist in future releases)
                if (settings.faderFull) return false;
                return true;
            }
        }

        /// <summary>
        /// Picks a layout when the key has none: the global layout once global settings have
        /// arrived, otherwise "Generic.xml". It then attaches to that file and registers the
        /// file-change handler under this key's context id.
        /// </summary>
        private void InitializeCommands()
        {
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
            SelectedLayoutFile = MCUFileController.AttachToMCUFile(Connection.ContextId, settings.selectedMackieLayout, MCUFileController_FilesChangedEvent);
            // The layout name is copied only when the file exists; otherwise the previously stored
            // name is kept.
            if (SelectedLayoutFile?.File?.IsFound ?? false) settings.selectedLayoutName = SelectedLayoutFile.Name;
            // The SelectedCommand getter is evaluated and its value discarded; it runs after the
            // layout file has been attached.
            _ = SelectedCommand;
        }

        /// <summary>
        /// Passes each stored path through Tools.ReplaceKnownPaths with true. The rotary and fader
        /// display selections are passed too, since they can hold a design path as well as a plain
        /// name.
        /// </summary>
        private void IntializeFilePaths()
        {
            settings.backgroundImageFullPath = Tools.ReplaceKnownPaths(settings.backgroundImageFullPath, true);
            settings.FaderImageFullPath = Tools.ReplaceKnownPaths(settings.FaderImageFullPath, true);
            settings.ImageFolderFullPath = Tools.ReplaceKnownPaths(settings.ImageFolderFullPath, true);
            settings.VUImageFullPath = Tools.ReplaceKnownPaths(settings.VUImageFullPath, true);
            settings.selectedrotaryDisplay = Tools.ReplaceKnownPaths(settings.selectedrotaryDisplay, true);
            settings.selectedfaderDisplay = Tools.ReplaceKnownPaths(settings.selectedfaderDisplay, true);
        }

        /// <summary>
        /// Acts only while a dB value is shown and the changed file's name, without extension,
        /// equals the selected fader text. For example, a change to "Curve.xml" matters only when
        /// selectedfaderText is "Curve". The text dropdown is refreshed if the inspector is open,
        /// and the key is redrawn.
        /// </summary>
        private void dbCurveController_FilesChanged(System.IO.WatcherChangeTypes ct, string file, string oldFile="")
        {
            if (IsShowingdBValue)
            {
                string dbName = System.IO.Path.GetFileNameWithoutExtension(file);
                if (dbName == settings.selectedfaderText)
                {

                    if (IsVisibleInPropertyInspector)
                    {
                        PrepareStateTextDropdownInit();
                        SendToPI();
                    }
                    ShowValue(true, 127);
                }
            }
        }

        /// <summary>
        /// Handles layout file changes reported by MCUFileController. The key re-attaches and
        /// rebuilds its dropdowns only when the change touches its own layout or could alter the
        /// list shown in an open inspector, and every event ends with a redraw.
        /// </summary>
        private void MCUFileController_FilesChangedEvent(System.IO.WatcherChangeTypes ct, string file, string oldFile)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:FileCtrl_ChangedEvent end [{ct} '{file}']");
            switch (ct)
            {
                case System.IO.WatcherChangeTypes.Renamed:
                    // A rename matters when either the new or the old name equals the selected
                    // layout, so both renaming away from it and renaming to it are caught.
                    if (settings.selectedMackieLayout == file || settings.selectedMackieLayout == oldFile)
                    {
                        InitializeCommands();
                        if (IsVisibleInPropertyInspector)
                        {
                            PrepareLayoutDropdown();
                            PrepareSectionDropdown();
                            PrepareFunctionDropdown("", false);
                            SendToPI();
                        }
                    }
                    break;
                case System.IO.WatcherChangeTypes.Created:
                    // A new file only changes the layout list, so nothing is done unless the
                    // inspector is open.
                    if (IsVisibleInPropertyInspector)
                    {
                        InitializeCommands();
                        PrepareLayoutDropdown();
                        PrepareSectionDropdown();
                        PrepareFunctionDropdown("", false);
                        SendToPI();
                    }
                    break;
                case System.IO.WatcherChangeTypes.Deleted:
                    // When the key's own layout is deleted, InitializeCommands attaches again
                    // under the same name, and selectedLayoutName is kept because the file is no
                    // longer found.
                    if (settings.selectedMackieLayout == file)
                    {
                        InitializeCommands();
                        if (IsVisibleInPropertyInspector)
                        {
                            PrepareLayoutDropdown();
                            PrepareSectionDropdown();
                            PrepareFunctionDropdown("", false);
                            SendToPI();
                        }
                    }
                    else if (IsVisibleInPropertyInspector)
                    {
                        PrepareLayoutDropdown();
                        SendToPI();
                    }
                    break;
                case System.IO.WatcherChangeTypes.Changed:
                    // just refresh everything
                    InitializeCommands();
                    if (IsVisibleInPropertyInspector)
                    {
                        PrepareLayoutDropdown();
                        PrepareSectionDropdown();
                        PrepareFunctionDropdown("", false);
                        SendToPI();
                    }
                    break;
                default:
                    break;
            }
            // The redraw runs for every change type, including those that changed nothing above.
            ShowValue(true, 127);
        }

        /// <summary>
        /// MIDI state was restored, so the key is redrawn with the same arguments used after file
        /// changes.
        /// </summary>
        private void MidiStateRestored()
        {
            ShowValue(true, 127);
        }

        /// <summary>
        /// Reconciles the key with the global settings. A new instance on its first call syncs
        /// device number, layout and ports both ways, while later calls only fill gaps in the
        /// global data and take the global ports. It then saves, reconnects MIDI or refreshes the
        /// inspector as the flags require.
        /// </summary>
        private void GlobalSettingsChanged(bool constructorcall = false)
        {
            // Set while this method writes global port data, so a nested call triggered by that
            // write returns at once.
            if (IgnoreGlobalSettings) return;
            bool globalChanged = false, portsChanged = false, saveRequested = false, globalLayoutChanged = false;
            bool layoutChanged = false, globalNrChanged = false, nrChanged = false;

            // showInit is cleared on every call and set again only when a new instance finds
            // global data missing.
            settings.showInit = false;

            // First call for a new instance: global values win where present, and the key's values
            // seed the global settings where they are missing. For example, a blank global device
            // number with "2" on the key makes the global number "2" and requests a save, while
            // "1" on the key against a global "2" changes the key to "2".
            if ((!GlobalSettingsInitialized) && (NewInstance))
            {
                if (String.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedMCUNr))
                {
                    GlobalSettings.globalSettings.selectedMCUNr = settings.SelectedDeviceNumber;
                    globalNrChanged = true;
                    saveRequested = true;
                }
                else if (settings.SelectedDeviceNumber != GlobalSettings.globalSettings.selectedMCUNr)
                {
                    globalChanged = true;
                    settings.SelectedDeviceNumber = GlobalSettings.globalSettings.selectedMCUNr;
                    nrChanged = true;
                }
                if (String.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedMackieLayout))
                {
                    //Global layout is missing
                    GlobalSettings.globalSettings.selectedMackieLayout = settings.selectedMackieLayout;
                    globalLayoutChanged = true;
                    saveRequested = true;
                    settings.showInit = true;
                    globalChanged = true;
                }
                else if (settings.selectedMackieLayout != GlobalSettings.globalSettings.selectedMackieLayout)
                {
                    //Global layout does not match button data
                    globalChanged = true;
                    layoutChanged = true;
                    settings.selectedMackieLayout = GlobalSettings.globalSettings.selectedMackieLayout;
                }
                // Port data is looked up by DeviceNr and compared before it is copied, so
                // portsChanged reflects a real difference.
                GlobalMCUItem gmi = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr);
                if (gmi.IsInitialized)
                {
                    portsChanged = settings.selectedMidiInPort != gmi.InPort || settings.selectedMidiOutPort != gmi.OutPort;
                    // Combined with OR so a device number or layout change found earlier is not
                    // lost.
                    globalChanged |= portsChanged;
                    settings.selectedMidiInPort = gmi.InPort;
                    settings.selectedMidiOutPort = gmi.OutPort;
                    string sLogStr = (portsChanged) ? " port info updated from global settings" : "port info unchanged";
                    if (nrChanged) sLogStr += ", device number updated";
                    if (globalNrChanged) sLogStr += ", global device number updated";
                    if (layoutChanged) sLogStr += ", layout updated";
                    if (globalLayoutChanged) sLogStr += ", global layout updated";
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:GlobalSettingsChanged [{Connection.ContextId} New button, {sLogStr}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
                }
                else
                {
                    // The key's ports become the global ports for this device; the last argument
                    // is passed as false.
                    IgnoreGlobalSettings = true;
                    GlobalSettings.globalSettings.SetMCUPorts(DeviceNr, settings.selectedMidiInPort, settings.selectedMidiOutPort, false);
                    IgnoreGlobalSettings = false;


                    saveRequested = true;
                    settings.showInit = true;
                    globalChanged = true;
                    string sLogStr = " global port info missing, updated from button data";
                    if (nrChanged) sLogStr += ", device number updated";
                    if (globalNrChanged) sLogStr += ", global device number updated";
                    if (layoutChanged) sLogStr += ", layout updated";
                    if (globalLayoutChanged) sLogStr += ", global layout updated";
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:GlobalSettingsChanged [{Connection.ContextId} New button, {sLogStr}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
                }
                // New instances always take the global V-Pot switch time.
                settings.VpotDirectionSwitchTime = GlobalSettings.globalSettings.VpotDirectionSwitchTime;
            }
            else
            {
                // Later calls: the key's own layout is never overwritten, and only a missing
                // global layout is filled from it. The device number is not compared here.
                if (String.IsNullOrWhiteSpace(GlobalSettings.globalSettings.selectedMackieLayout))
                {
                    //Global layout is missing
                    GlobalSettings.globalSettings.selectedMackieLayout = settings.selectedMackieLayout;
                    saveRequested = true;
                    globalLayoutChanged = true;
                }
                GlobalMCUItem gmi = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr);
                if (gmi.IsInitialized)
                {
                    portsChanged = settings.selectedMidiInPort != gmi.InPort || settings.selectedMidiOutPort != gmi.OutPort;
                    // Plain assignment, since only port changes can set globalChanged on this
                    // path.
                    globalChanged = portsChanged;
                    settings.selectedMidiInPort = gmi.InPort;
                    settings.selectedMidiOutPort = gmi.OutPort;
                    string sLogStr = (portsChanged) ? "port info updated from global settings" : "port info up to date";
                    if (globalLayoutChanged) sLogStr += ", global layout updated";
                    if ((StreamDeckLogger.MyLogger.ShouldILogLevel2) && (portsChanged | globalLayoutChanged)) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:GlobalSettingsChanged [{Connection.ContextId} Existing button, {sLogStr}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
                }
                else
                {
                    IgnoreGlobalSettings = true;
                    GlobalSettings.globalSettings.SetMCUPorts(DeviceNr, settings.selectedMidiInPort, settings.selectedMidiOutPort, false);
                    IgnoreGlobalSettings = false;
                    saveRequested = true;
                    string sLogStr = " global port info missing, updated from button data";
                    if (globalLayoutChanged) sLogStr += ", global layout updated";
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:GlobalSettingsChanged [{Connection.ContextId} Existing button, {sLogStr}, DeviceNumber='{settings.SelectedDeviceNumber}', InPort='{settings.selectedMidiInPort}', OutPort='{settings.selectedMidiOutPort}', Layout='{settings.selectedMackieLayout}']");
                }
            }

            // The global save happens before any reconnect or key save.
            if (saveRequested)
            {
                GlobalSettings.SaveGlobalSettingsNoCallback(Connection);
            }
            if (portsChanged)
            {
                // MIDI is reconnected only when the in or out port really differs from the
                // previous value.
                ConnectMidi();
            }
            if (globalChanged)
            {
                // With the inspector open, the dropdowns are rebuilt; port changes are saved,
                // while other changes are only sent to the inspector. A hidden inspector always
                // gets a save.
                if (IsVisibleInPropertyInspector)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:GlobalSettingsChanged [{Connection.ContextId} {LogSpec()}]");
                    PrepareDropDowns();
                    if (portsChanged) SaveSettings();
                    else SendToPI();
                }
                else
                {
                    SaveSettings();
                }
            }
            // These flags make every later call take the existing-button path.
            GlobalSettingsInitialized = true;
            NewInstance = false;
        }

        //---------------------------------------------------
        //  Add/Remove StreamDeck events

        private void AddStreamDeckEvents()
        {
            // Unsubscribing first keeps a repeated call from subscribing the handlers twice.
            RemoveStreamDeckEvents(); // Just in case
            Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear += StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin += StreamDeckConnection_OnSendToPlugin;
        }

        private void RemoveStreamDeckEvents()
        {
            Connection.StreamDeckConnection.OnPropertyInspectorDidDisappear -= StreamDeckConnection_OnPropertyInspectorDidDisappear;
            Connection.OnSendToPlugin -= StreamDeckConnection_OnSendToPlugin;
        }

        /// <summary>
        /// The event fires for every action on the connection, so only this key's context is
        /// handled. The key is marked hidden, so later file events skip inspector updates, and its
        /// settings are saved.
        /// </summary>
        private void StreamDeckConnection_OnPropertyInspectorDidDisappear(object sender, SDEventReceivedEventArgs<BarRaider.SdTools.Communication.SDEvents.PropertyInspectorDidDisappearEvent> e)
        {
            if (e.Event.Context == Connection?.ContextId)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MCU:OnPIDidDisappear [" + Connection?.ContextId + "]");
                IsVisibleInPropertyInspector = false;
                SaveSettings();
            }
        }
    }
}
