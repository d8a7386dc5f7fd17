/*
 * Builds the property-inspector view for an MCU key: which settings controls are shown, the
 * dropdown lists and their selected entries, and the labels for image and folder pickers. It also
 * attaches the key to fader or rotary design files and detaches it again, and saves settings after
 * a short wait. Most methods read the shared settings object and write back into it.
 * SelectedCommand is the hub: it looks up the layout command for settings.selectedFunction, and
 * the visibility and dropdown code branches on its button type. Config-file callbacks rebuild the
 * matching dropdown and redraw the key when the file they report is the one currently selected.
 */
using BarRaider.SdTools;
using StreamDeck_Midi.FaderV2;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using StreamDeckLogger;
using static StreamDeck_Midi.FaderV2.FaderFileController;

namespace StreamDeck_Midi
{
    public partial class PluginActionMCU : KeypadBase
    {
        #region Private methods
        /// <summary>
        /// Callback passed to FaderFileController when attaching. The change type and old name are
        /// ignored; only a change to the currently selected fader display file rebuilds the fader
        /// dropdown and redraws the key.
        /// </summary>
        private void FaderConfigFileChanged(WatcherChangeTypes ct, string file, string oldFile = "")
        {
            if (file == settings.selectedfaderDisplay)
            {
                PrepareFaderDesignDropdown();
                ShowValue(false, 127);
            }
        }
        /// <summary>
        /// Moves the fader-file subscription from pathBefore to pathAfter. Equal paths return at
        /// once, whatever the flags say, so a key is never detached and re-attached to the same
        /// file. Detaching runs before attaching, so when both flags are set the key ends with only
        /// the new subscription.
        /// </summary>
        private void HandleFaderAttachement(bool before, bool after, string pathBefore, string pathAfter)
        {
            if (pathBefore == pathAfter)
                return;

            if (before)
            {
                FaderFileController.DetachFromFaderFile(Connection.ContextId, pathBefore, FaderConfigFileChanged);
            }

            if (after)
            {
                FaderFileController.AttachToFaderFile(Connection.ContextId, pathAfter, FaderConfigFileChanged);
            }
        }
        /// <summary>
        /// Registers the change callback for the current selection's design file. A fader attaches
        /// to its fader file and a vpot to its vpot file, and only when the selection names a
        /// design file rather than a built-in display. Reading SelectedCommand first also refreshes
        /// the selectedCommand field that the IsXMLDesigned checks read directly.
        /// </summary>
        private void HandleFaderRotaryAttachement()
        {
            if (SelectedCommand?.IsFader == true)
            {
                if (IsXMLDesignedFader())
                {
                    FaderFileController.AttachToFaderFile(Connection.ContextId, settings.selectedfaderDisplay, FaderConfigFileChanged);
                }
            }
            else if (SelectedCommand?.IsVpot == true)
            {
                if (IsXMLDesignedVPot())
                {
                    VPotFileController.AttachToVPotFile(Connection.ContextId, settings.selectedrotaryDisplay, VpotConfigFileChanged);
                }
            }

        }
        /// <summary>
        /// Mirror of HandleFaderRotaryAttachement. It must see the same selection and display
        /// settings that were in place at attach time, or the detach targets a different file than
        /// the one attached.
        /// </summary>
        private void HandleFaderRotaryDetachement()
        {
            if (SelectedCommand?.IsFader == true)
            {
                if (IsXMLDesignedFader())
                {
                    FaderFileController.DetachFromFaderFile(Connection.ContextId, settings.selectedfaderDisplay, FaderConfigFileChanged);
                }
            }
            else if (SelectedCommand?.IsVpot == true)
            {
                if (IsXMLDesignedVPot())
                {
                    VPotFileController.DetachFromVPotFile(Connection.ContextId, settings.selectedrotaryDisplay, VpotConfigFileChanged);
                }
            }
        }
        /// <summary>
        /// Reports whether a path names a fader design file. The command must be a fader and the
        /// path must not be one of nonDesignFaderOptions. A blank inPath falls back to
        /// settings.selectedfaderDisplay. On false, path is always string.Empty.
        /// </summary>
        private bool IsXMLDesignedFader(out string path, string inPath = "")
        {
            if (string.IsNullOrWhiteSpace(inPath))
                inPath = settings.selectedfaderDisplay;

            path = string.Empty;

            // Reads the cached field, not the SelectedCommand property, so the answer depends on
            // the last time SelectedCommand was evaluated.
            if (selectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Fader)
            {
                if (!nonDesignFaderOptions.Contains(inPath))
                {
                    path = inPath;
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Same test as the overload above, applied to settings.selectedfaderDisplay, without
        /// returning the path.
        /// </summary>
        private bool IsXMLDesignedFader()
        {
            if (selectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Fader)
            {
                if (!nonDesignFaderOptions.Contains(settings.selectedfaderDisplay))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Thread body for a delayed save that expects a CancellationToken as its argument. It
        /// waits up to 500 ms and returns without saving if cancellation arrives in that window. A
        /// caller that cancels the previous token on each change therefore gets only the last
        /// change saved.
        /// </summary>
        void SaveHandler(object token)
        {
            try
            {
                CancellationToken cancellationToken = (CancellationToken)token;

                // Returns early when the token is signalled; otherwise the 500 ms timeout ends the
                // wait.
                WaitHandle.WaitAny(new[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(500));

                // Here we skip if a cancellation was requested
                if (cancellationToken.IsCancellationRequested)
                    return;

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"MCU:SaveHandler [{Connection?.ContextId} saving settings]");

                // SaveLock keeps two handler threads that both pass the wait from calling
                // SaveSettings at the same time.
                lock (SaveLock)
                {
                    SaveSettings();
                }
            }
            catch
            { }
        }
        /// <summary>
        /// Rotary counterpart of HandleFaderAttachement. Equal paths do nothing, and the old
        /// subscription is dropped before the new one is made.
        /// </summary>
        private void HandleVPotAttachement(bool before, bool after, string pathBefore, string pathAfter)
        {
            if (pathBefore == pathAfter)
                return;

            if (before)
            {
                VPotFileController.DetachFromVPotFile(Connection.ContextId, pathBefore, VpotConfigFileChanged);
            }

            if (after)
            {
                // Attaching a new vpot design clears the image folder and background paths, so
                // leftover personal images are not carried into the design-file display.
                settings.ImageFolderFullPath = string.Empty;
                settings.backgroundImageFullPath = string.Empty;

                VPotFileEntry nvfe = VPotFileController.AttachToVPotFile(Connection.ContextId, pathAfter, VpotConfigFileChanged);
            }
        }

        /// <summary>
        /// Reports whether a path names a rotary design file. The command must be a Rotary and the
        /// path must not be in nonDesignOptions. A blank inPath falls back to
        /// settings.selectedrotaryDisplay. path is string.Empty whenever false is returned.
        /// </summary>
        private bool IsXMLDesignedVPot(out string path, string inPath = "")
        {
            if (string.IsNullOrWhiteSpace(inPath))
                inPath = settings.selectedrotaryDisplay;

            path = string.Empty;

            if (selectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Rotary)
            {
                if (!nonDesignOptions.Contains(inPath))
                {
                    path = inPath;
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Parameterless form of the check above for settings.selectedrotaryDisplay. Like the fader
        /// version, it reads the cached selectedCommand field.
        /// </summary>
        private bool IsXMLDesignedVPot()
        {
            if (selectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Rotary)
            {
                if (!nonDesignOptions.Contains(settings.selectedrotaryDisplay))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Callback for vpot file changes. It acts only when the reported path is the selected
        /// rotary display. The dropdown is rebuilt only while the inspector is visible, but the key
        /// is redrawn either way so the button picks up the edited design.
        /// </summary>
        private void VpotConfigFileChanged(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            if (path == settings.selectedrotaryDisplay)
            {
                if (IsVisibleInPropertyInspector == true)
                {
                    PrepareVpotDropdown();
                }
                ShowValue(false, 127);
            }
        }

        /// <summary>
        /// Delegates to ImageController with this key's context, position and fader image path.
        /// </summary>
        private bool IsPersonalfaderVertical()
        {
            return ImageController.IsfaderVertical(Connection.ContextId, ButtonPosition, settings.FaderImageFullPath);
        }
        /// <summary>
        /// Maps a built-in fader set name to its pair of images in Extras/FaderSets under the
        /// plugin folder. Dark or Light picks the background, the colour picks the fader image, and
        /// an H suffix picks the horizontal variants. For example, "Set_6dbLightRedH" gives
        /// Fader_RedH.png on LightFaderBackground6dbH.png. Any other name returns false and leaves
        /// both paths untouched.
        /// </summary>
        private bool HandleFaderSets()
        {

            switch (settings.selectedfaderDisplay)
            {
                case "Set_6dbDarkWhite":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_White.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "DarkFaderBackground6db.png");
                    return true;
                case "Set_6dbDarkRed":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_Red.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "DarkFaderBackground6db.png");
                    return true;
                case "Set_6dbDarkBlue":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_Blue.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "DarkFaderBackground6db.png");
                    return true;
                case "Set_6dbDarkGreen":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_Green.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "DarkFaderBackground6db.png");
                    return true;
                // The light sets use a dark fader image; no white fader is paired with a light
                // background.
                case "Set_6dbLightDark":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_Dark.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "LightFaderBackground6db.png");
                    return true;
                case "Set_6dbLightRed":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_Red.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "LightFaderBackground6db.png");
                    return true;
                case "Set_6dbLightBlue":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_Blue.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "LightFaderBackground6db.png");
                    return true;
                case "Set_6dbLightGreen":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_Green.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "LightFaderBackground6db.png");
                    return true;
                case "Set_6dbDarkWhiteH":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_WhiteH.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "DarkFaderBackground6dbH.png");
                    return true;
                case "Set_6dbDarkRedH":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_RedH.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "DarkFaderBackground6dbH.png");
                    return true;
                case "Set_6dbDarkBlueH":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_BlueH.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "DarkFaderBackground6dbH.png");
                    return true;
                case "Set_6dbDarkGreenH":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_GreenH.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "DarkFaderBackground6dbH.png");
                    return true;
                case "Set_6dbLightDarkH":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_DarkH.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "LightFaderBackground6dbH.png");
                    return true;
                case "Set_6dbLightRedH":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_RedH.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "LightFaderBackground6dbH.png");
                    return true;
                case "Set_6dbLightBlueH":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_BlueH.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "LightFaderBackground6dbH.png");
                    return true;
                case "Set_6dbLightGreenH":
                    settings.FaderImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "Fader_GreenH.png");
                    settings.backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Extras", "FaderSets", "LightFaderBackground6dbH.png");
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Sets every visibility flag the inspector reads, by button type of the selected command.
        /// Fader, rotary and other each get their own branch, and a missing command falls to the
        /// last. It also refreshes the update-available message on every call.
        /// </summary>
        public void ShowHideFaderRotaryThings()
        {
            // The version check runs on each call; the download URL is kept only when an update is
            // reported.
            settings.ShowNewVersionMessage = GlobalSettings.CheckIfUpdatedVersionIsAvailable(CurrentVersion, out string urlToDownload);
            settings.versionMessage = settings.ShowNewVersionMessage ? urlToDownload : string.Empty;

            if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Fader)
            {
                settings.showfader = true;
                settings.showrotary = false;

                // Background picker appears for the Personal, Horizontal and Vertical displays.
                // Each picker then shows either its file button (path set) or its explain button
                // (path empty), never both.
                settings.showBackgroundImageSelection = (new List<string> { "Personal", "Horizontal", "Vertical" }).Contains(settings.selectedfaderDisplay);
                settings.showbackgroundImageButton = !string.IsNullOrWhiteSpace(settings.backgroundImageFullPath);
                settings.showbackgroundImageExplainButton = !settings.showbackgroundImageButton;

                settings.showFaderImageSelection = settings.selectedfaderDisplay == "Personal";
                settings.showFaderImageButton = !string.IsNullOrWhiteSpace(settings.FaderImageFullPath);
                settings.showFaderImageExplainButton = !settings.showFaderImageButton;

                settings.showVUImageSelection = settings.selectedfaderDisplay == "Personal";
                settings.showVUImageButton = !string.IsNullOrWhiteSpace(settings.VUImageFullPath);
                settings.showVUImageExplainButton = !settings.showVUImageButton;

                settings.showfaderdesign = settings.selectedfaderDisplay == "Design";
                // Example: "Personal" shows the background, fader image, VU image and padding
                // controls, and also the button type, because only None, Vertical and Horizontal
                // hide it. "Vertical" shows the background picker but hides button type and
                // padding.
                settings.showfaderVUCheckbox = !NotDesignedFaderSelections.Contains(settings.selectedfaderDisplay);

                settings.showImageFolderSelection = false;

                settings.showButtonType = !(new List<string> { "None", "Vertical", "Horizontal" }).Contains(settings.selectedfaderDisplay);
                settings.showPadding = settings.selectedfaderDisplay == "Personal";
                // The touch-only message appears only when touch messages are sent and the fader
                // speed is zero.
                settings.showOnlyTouchMessage = settings.sendFaderTouch && settings.faderSpeed == 0;
                settings.faderOrientationLabel = NotDesignedFaderSelections.Contains(settings.selectedfaderDisplay) ? "Orientation/ scale" : "Orientation";
            }
            else if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Rotary)
            {
                settings.showfader = false;
                settings.showrotary = true;

                // For rotaries, the background picker follows NotDesignedPotSelections, and the
                // image-folder picker appears only for the Personal display.
                settings.showBackgroundImageSelection = NotDesignedPotSelections.Contains(settings.selectedrotaryDisplay);
                settings.showbackgroundImageButton = !string.IsNullOrWhiteSpace(settings.backgroundImageFullPath);
                settings.showbackgroundImageExplainButton = !settings.showbackgroundImageButton;

                settings.showImageFolderSelection = settings.selectedrotaryDisplay == "Personal";
                settings.showImageFolderButton = !string.IsNullOrWhiteSpace(settings.ImageFolderFullPath);
                settings.showImageFolderExplainButton = !settings.showImageFolderButton;

                settings.showFaderImageSelection = false;

                settings.showfaderdesign = false;
                settings.showPadding = false;
                settings.showButtonType = false;
                settings.showVUImageSelection = false;
                settings.showVUImageButton = false;
                settings.showVUImageExplainButton = false;
                settings.showOnlyTouchMessage = false;
                settings.showfaderVUCheckbox = false;
            }
            else
            {
                // Neither fader nor rotary, including no command found: every fader- and
                // rotary-specific control is hidden.
                settings.showfader = false;
                settings.showrotary = false;
                settings.showBackgroundImageSelection = false;
                settings.showfaderdesign = false;
                settings.showImageFolderSelection = false;
                settings.showFaderImageSelection = false;
                settings.showPadding = false;
                settings.showButtonType = false;
                settings.showVUImageSelection = false;
                settings.showVUImageButton = false;
                settings.showVUImageExplainButton = false;
                settings.showOnlyTouchMessage = false;
                settings.showfaderVUCheckbox = false;
            }
        }
        /// <summary>
        /// Runs the four visibility passes in turn; each writes its own flags in settings.
        /// </summary>
        private void ShowHideThings()
        {
            ShowHideSwitchMode();
            ShowHideFaderRotaryThings();
            ShowHideDeselectChannel();
            ShowHideTrackName();
        }
        /// <summary>
        /// Time commands take precedence over LCD commands. When hidden, switchmodelabel keeps its
        /// last value.
        /// </summary>
        private void ShowHideSwitchMode()
        {
            if (SelectedCommand?.IsTime == true)
            {
                settings.showswitchmode = true;
                settings.switchmodelabel = "Switch SMPTE/Beats when pressed";
            }
            else if (SelectedCommand?.IsLCD == true)
            {
                settings.showswitchmode = true;
                settings.switchmodelabel = "Switch Name/Value when pressed";

            }
            else
            {
                settings.showswitchmode = false;
            }
        }


        /// <summary>
        /// The deselect-previous-channel option appears only for command IDs listed in
        /// SelectionSwitches.
        /// </summary>
        private void ShowHideDeselectChannel()
        {
            settings.ShowDeselectPreviousChannel = SelectionSwitches.Contains(SelectedCommand?.ID);
        }

        /// <summary>
        /// Builds the HTML label for the image-folder picker. It has three states: a prompt when no
        /// folder is set, the folder name with the full path as tooltip when it exists, and a
        /// warning icon with "File not found." when it does not. Path.GetFileName returns the last
        /// segment, so a path ending in a separator shows an empty name.
        /// </summary>
        private void PrepareImageFolder()
        {
            if (string.IsNullOrWhiteSpace(settings.ImageFolderFullPath))
            {
                settings.ImageFolderFilename = "<span class='ts-highlight'>Select any file in folder...</span>";
            }
            else
            {
                if (Directory.Exists(settings.ImageFolderFullPath))
                {
                    settings.ImageFolderFilename = $"<div class='tooltip-container'><b>{Path.GetFileName(settings.ImageFolderFullPath)}</b><div class='tooltip-content'>{settings.ImageFolderFullPath}</div></div>";
                }
                else
                {
                    settings.ImageFolderFilename = $"<div class='tooltip-container-fast'><img class='tswarning'><b>{Path.GetFileName(settings.ImageFolderFullPath)}</b><div class='tooltip-content'>File not found.<br/>{settings.ImageFolderFullPath}</div></div>";
                }
            }
        }
        /// <summary>
        /// Same three-state label as the folder picker, but for the background image file and
        /// tested with File.Exists.
        /// </summary>
        private void PrepareBackgroundImage()
        {
            if (string.IsNullOrWhiteSpace(settings.backgroundImageFullPath))
            {
                settings.backgroundImageFilename = "<span class='ts-selectfile'>Click to select a file...</span>";
            }
            else
            {
                if (File.Exists(settings.backgroundImageFullPath))
                {
                    settings.backgroundImageFilename = $"<div class='tooltip-container'><b>{Path.GetFileName(settings.backgroundImageFullPath)}</b><div class='tooltip-content'>{settings.backgroundImageFullPath}</div></div>";
                }
                else
                {
                    settings.backgroundImageFilename = $"<div class='tooltip-container-fast'><img class='tswarning'><b>{Path.GetFileName(settings.backgroundImageFullPath)}</b><div class='tooltip-content'>File not found.<br/>{settings.backgroundImageFullPath}</div></div>";
                }
            }
        }
        /// <summary>
        /// Three-state label for the fader image file, built the same way as the background label.
        /// </summary>
        private void PrepareFaderImage()
        {
            if (string.IsNullOrWhiteSpace(settings.FaderImageFullPath))
            {
                settings.FaderImageFilename = "<span class='ts-selectfile'>Click to select a file...</span>";
            }
            else
            {
                if (File.Exists(settings.FaderImageFullPath))
                {
                    settings.FaderImageFilename = $"<div class='tooltip-container'><b>{Path.GetFileName(settings.FaderImageFullPath)}</b><div class='tooltip-content'>{settings.FaderImageFullPath}</div></div>";
                }
                else
                {
                    settings.FaderImageFilename = $"<div class='tooltip-container-fast'><img class='tswarning'><b>{Path.GetFileName(settings.FaderImageFullPath)}</b><div class='tooltip-content'>File not found.<br/>{settings.FaderImageFullPath}</div></div>";
                }
            }
        }
        /// <summary>
        /// Three-state label for the VU image file, built the same way as the background label.
        /// </summary>
        private void PrepareVUImage()
        {
            if (string.IsNullOrWhiteSpace(settings.VUImageFullPath))
            {
                settings.VUImageFilename = "<span class='ts-selectfile'>Click to select a file...</span>";
            }
            else
            {
                if (File.Exists(settings.VUImageFullPath))
                {
                    settings.VUImageFilename = $"<div class='tooltip-container'><b>{Path.GetFileName(settings.VUImageFullPath)}</b><div class='tooltip-content'>{settings.VUImageFullPath}</div></div>";
                }
                else
                {
                    settings.VUImageFilename = $"<div class='tooltip-container-fast'><img class='tswarning'><b>{Path.GetFileName(settings.VUImageFullPath)}</b><div class='tooltip-content'>File not found.<br/>{settings.VUImageFullPath}</div></div>";
                }
            }
        }

        /// <summary>
        /// Cached lookup of the layout command whose ID matches settings.selectedFunction. The
        /// cache is reused while selectedCommandbase still equals selectedFunction.
        /// </summary>
        private MCUButtonCommand SelectedCommand
        {
            get
            {
                // Use an internal cache variable, stored in the object
                if (selectedCommand == null || selectedCommandbase != settings.selectedFunction)
                {
                    // When a match is found, the key is recorded and the command's display name is
                    // copied into settings. When none is found, selectedCommand becomes null and
                    // selectedCommandbase is not updated, so the next read searches again.
                    if (SelectedLayoutFile != null)
                    {
                        selectedCommand = SelectedLayoutFile?.GetCommands().Where(m => m.ID == settings.selectedFunction).FirstOrDefault();
                        if (selectedCommand != null)
                        {
                            selectedCommandbase = settings.selectedFunction;
                            settings.selectedFunctionName = selectedCommand.Name;
                        }
                    }
                }
                return selectedCommand;
            }
        }
        /// <summary>
        /// Fills the layout dropdown from the loaded layouts. A saved layout that is not loaded is
        /// kept as an extra "(Not found)" entry, labelled with its stored name, so the user's
        /// choice is not silently replaced. A found layout refreshes the stored display name.
        /// </summary>
        private void PrepareLayoutDropdown()
        {
            List<DisplayMidiItem> layouts = MCUFileController.GetLoadedLayouts();
            DisplayMidiItem entry = layouts.Where(m => m.InternalName == settings.selectedMackieLayout).FirstOrDefault();
            if (entry == null)
            {
                layouts.Add(new DisplayMidiItem(settings.selectedMackieLayout, $"{settings.selectedLayoutName} (Not found)", ""));
            }
            else
            {
                settings.selectedLayoutName = entry.Name;
            }

            settings.layout = layouts;
        }
        /// <summary>
        /// True only for a fader whose text option is not in NondBEntries, i.e. one of the dB curve
        /// entries.
        /// </summary>
        private bool IsShowingdBValue
        {
            get
            {
                return SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Fader && !NondBEntries.Contains(settings.selectedfaderText);
            }
        }
        /// <summary>
        /// Rebuilds the fader text dropdown: None and Number, then the available dB curves wrapped
        /// in a pair of "start"/"end" marker entries. With two curves the list is None, Number,
        /// start, curve, curve, end. With no curves the markers are left out.
        /// </summary>
        private void PrepareStateTextDropdownInit()
        {

            settings.faderText = new List<DisplayMidiItem>() { new DisplayMidiItem("None", "None", "") };

            settings.faderText.Add(new DisplayMidiItem("Number", "Number", ""));

            List<DisplayMidiItem> curves = dbCurveController.GetAvailableCurves(false);
            if (curves.Count > 0)
            {
                settings.faderText.Add(new DisplayMidiItem("", "dB value", "start"));
                settings.faderText.AddRange(curves);
                settings.faderText.Add(new DisplayMidiItem("", "dB value", "end"));
            }


            // An unknown saved text option is appended as "(Not found)" so the selection survives.
            DisplayMidiItem entry = settings.faderText.Where(m => m.InternalName == settings.selectedfaderText).FirstOrDefault();
            if (entry == null)
            {
                settings.faderText.Add(new DisplayMidiItem(settings.selectedfaderText, $"{settings.selectedfaderText} (Not found)", ""));
            }
            else
            {
                settings.selectedfaderText = entry.InternalName;
            }
        }
        /// <summary>
        /// Design files come from FaderFileController. The five fixed options are inserted at
        /// indexes 0 to 4, in that order, so they always lead the list ahead of the file entries.
        /// </summary>
        private void PrepareFaderDesignDropdown()
        {
            settings.faderDisplay = FaderFileController.GetFaderItems(FaderFileController.eUsage.button);
            settings.faderDisplay.Insert(0, new DisplayMidiItem("None", "None", ""));
            settings.faderDisplay.Insert(1, new DisplayMidiItem("Vertical", "Vertical bar", ""));
            settings.faderDisplay.Insert(2, new DisplayMidiItem("Horizontal", "Horizontal bar", ""));
            settings.faderDisplay.Insert(3, new DisplayMidiItem("Design", "Mixer-like...", ""));
            settings.faderDisplay.Insert(4, new DisplayMidiItem("Personal", "My own...", ""));

            // A saved display not in the list is appended as "(Not found)"; otherwise the stored
            // value is reset to the entry's internal name.
            DisplayMidiItem entry = settings.faderDisplay.Where(m => m.InternalName == settings.selectedfaderDisplay).FirstOrDefault();
            if (entry == null)
            {
                settings.faderDisplay.Add(new DisplayMidiItem(settings.selectedfaderDisplay, $"{settings.selectedfaderDisplay} (Not found)", ""));
            }
            else
            {
                settings.selectedfaderDisplay = entry.InternalName;
            }
        }
        /// <summary>
        /// Builds the rotary display list from the vpot design files. SelectedCommand must be
        /// non-null, since its ID is read without a check. Each insert goes to index 0, so the
        /// fixed options end up first in the order None, Number, Ring, Horizontal, Personal.
        /// </summary>
        private void PrepareVpotDropdown()
        {
            settings.rotaryDisplay = VPotFileController.GetVpotItems();
            // The scrub wheel gets only the design-file entries, none of the built-in displays.
            if (SelectedCommand.ID != "TRA.ScrubWheel")
            {
                settings.rotaryDisplay.Insert(0, new DisplayMidiItem("Personal", "My own...", ""));
                settings.rotaryDisplay.Insert(0, new DisplayMidiItem("Horizontal", "Horizontal bar", ""));
                settings.rotaryDisplay.Insert(0, new DisplayMidiItem("Ring", "Ring", ""));
                settings.rotaryDisplay.Insert(0, new DisplayMidiItem("Number", "Number", ""));
                settings.rotaryDisplay.Insert(0, new DisplayMidiItem("None", "None", ""));
            }


            // Unlike the fader version, a found entry does not rewrite the stored selection; only
            // a missing one is appended as "(Not found)".
            string searchFor = settings.selectedrotaryDisplay;

            DisplayMidiItem entry = settings.rotaryDisplay.Where(m => m.InternalName == searchFor).FirstOrDefault();
            if (entry == null)
            {
                settings.rotaryDisplay.Add(new DisplayMidiItem(settings.selectedrotaryDisplay, $"{searchFor} (Not found)", ""));
            }
        }

        /// <summary>
        /// Resolves the section dropdown and the stored section. The stored selectedArea is tried
        /// first, then the area of the selected function's command.
        /// </summary>
        private void PrepareSectionDropdown()
        {
            List<DisplayMidiItem> areas = GetAreaItems();

            settings.Area = areas;
            DisplayMidiItem entry = areas.Where(m => m.InternalName == settings.selectedArea).FirstOrDefault();
            if (entry == null)
            {
                if (SelectedLayoutFile != null)
                {
                    MCUButtonCommand button = SelectedLayoutFile?.GetCommands().Where(m => m.ID == settings.selectedFunction).FirstOrDefault();
                    if (button != null)
                    {
                        // Example: selectedArea is blank and the function's command lives in
                        // "Ch.3". That entry is found here, so selectedArea becomes "Ch.3" and the
                        // section name becomes "Channel 3".
                        entry = areas.Where(m => m.InternalName == button.Area).FirstOrDefault();
                    }
                }
            }
            
            if (entry == null)
            {
                // With no match, a blank area defaults to "Generic", which is not added to the
                // list. A non-blank area is appended as "(Not found)" under its stored section
                // name.
                if (string.IsNullOrWhiteSpace(settings.selectedArea))
                    settings.selectedArea = "Generic";
                else
                    settings.Area.Add(new DisplayMidiItem(settings.selectedArea, $"{settings.selectedSectionName} (Not found)", ""));
            }
            else
            {
                settings.selectedSectionName = entry.Name;
                settings.selectedArea = entry.InternalName;

            }
        }

        /// <summary>
        /// Lists the layout's distinct command areas for the section dropdown. Returns an empty
        /// list when no layout file is selected.
        /// </summary>
        private List<DisplayMidiItem> GetAreaItems()
        {
            List<DisplayMidiItem> areas = new List<DisplayMidiItem>();

            if (SelectedLayoutFile != null)
            {
                List<string> uniques = SelectedLayoutFile?.GetCommands().Select(m => m.Area).Distinct().ToList();
                foreach (string unique in uniques)
                {
                    // Seeing "Ch.1" adds a fixed channel-strip group of 12 entries: the two
                    // markers, Ch.1 to Ch.8, Selected and Master. These appear whether or not the
                    // layout uses each one.
                    if (unique == "Ch.1")
                    {
                        areas.Add(new DisplayMidiItem("", $"Channel Strips", "start"));
                        areas.Add(new DisplayMidiItem("Ch.1", $"Channel 1", ""));
                        areas.Add(new DisplayMidiItem("Ch.2", $"Channel 2", ""));
                        areas.Add(new DisplayMidiItem("Ch.3", $"Channel 3", ""));
                        areas.Add(new DisplayMidiItem("Ch.4", $"Channel 4", ""));
                        areas.Add(new DisplayMidiItem("Ch.5", $"Channel 5", ""));
                        areas.Add(new DisplayMidiItem("Ch.6", $"Channel 6", ""));
                        areas.Add(new DisplayMidiItem("Ch.7", $"Channel 7", ""));
                        areas.Add(new DisplayMidiItem("Ch.8", $"Channel 8", ""));
                        areas.Add(new DisplayMidiItem("Ch.Selected", $"Selected channel", ""));
                        areas.Add(new DisplayMidiItem("Ch.Ma", $"Master channel", ""));
                        areas.Add(new DisplayMidiItem("", $"Channel Strips", "end"));
                    }
                    else if (unique.StartsWith("Ch."))
                    {
                        continue;
                    }
                    else
                    {
                        // Non-channel areas use the raw area name as both internal and display
                        // name.
                        areas.Add(new DisplayMidiItem(unique, unique, ""));
                    }
                }
            }

            return areas;
        }
        #endregion
    }
}
