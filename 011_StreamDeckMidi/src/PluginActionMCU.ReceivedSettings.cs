/*
 * Applies a settings payload from the Stream Deck property inspector to this MCU action. Each JSON
 * property is matched by its short key, compared with the stored settings, and copied in only when
 * it differs and parses. Accepted changes set local flags instead of acting at once, so one pass
 * over the payload leads to a single reconnect, global save, settings save and redraw at the end.
 * Some branches read flags set by earlier ones (AreaUpdateHandled, refreshMidiPorts,
 * refreshNewFile), so the order of properties in the payload decides which of two related keys
 * wins. Fader and V-Pot design changes swap watched design files through HandleFaderAttachement
 * and HandleVPotAttachement, and saving goes through SaveLock, either at once or on a cancellable
 * background thread.
 */
using BarRaider.SdTools;
using BarRaider.SdTools.Wrappers;
using DisplayController;
using Midi;
using Newtonsoft.Json.Linq;
using StreamDeck_Midi.FaderV2;
using StreamDeckLogger;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static StreamDeck_Midi.FaderV2.FaderFileController;

namespace StreamDeck_Midi
{
    public partial class PluginActionMCU : KeypadBase
    {
        //**********************************************************************************
        // Plugin functions and methods
        //**********************************************************************************
        #region Plugin functions and methods
        #region ReceivedSettings
        public override void ReceivedSettings(ReceivedSettingsPayload payload)
        {
            // Once the action's dynamic content has been removed, a payload is ignored entirely:
            // no setting is changed, saved or redrawn.
            if (DynamicContentRemoved) return;
            // Each flag below records a follow-up that a branch asks for while the payload is
            // walked. They are acted on only after the loop, so several changed keys in one
            // payload still give one reconnect, one save and one redraw.
            bool showValue = false;
            bool refreshDisplayData = false;
            bool recreateLedData = false;
            bool sendGlobalSettings = false;
            bool delaySettingSave = false;
            bool refreshNewFile = false;
            // Set by the smo and smi branches. After the loop it leads to storing the ports
            // globally, reconnecting and reporting the port change, unless a device change already
            // forces a reconnect.
            bool midiPortChanged = false;
            // Set when the area changes, so that an sF value later in the same payload cannot
            // override the function that the area branch derived.
            bool AreaUpdateHandled = false;
            bool sendAllGlobalSettings = false;
            // Set by the device-number branch. Any smo or smi value that comes after it in the
            // payload is ignored, so the ports loaded for the new device are kept.
            bool refreshMidiPorts = false;
            // True when the area moves into or out of "Ch.Selected". After the loop this forces a
            // MIDI reconnect, just as a device change does.
            bool bothAreChannelSectionTypes = false;
            // The dB display state before any change. It is compared with IsShowingdBValue after
            // the loop, so the dB-curve watcher is attached or detached only on a real transition.
            bool wasShowingdBValue = IsShowingdBValue;
            // Set by every branch that accepts a change. If it stays false, the only thing that
            // runs after the loop is a log line.
            bool SaveAllSettings = false;

            // Cleared here and again before saving, so no popup request from earlier settings is
            // carried into this save.
            settings.ShowPopupWindow = string.Empty;

            // Store the current values before making changes
            IsVisibleInPropertyInspector = true;
            // Ports as they were before any change. They are passed with the new ones to
            // SelectedChannelController when the port selection changes.
            string PreviousMidiIn = MidiIn;
            string PreviousMidiOut = MidiOut;
            // The settings object's children are copied into a list and each is treated as a
            // JProperty, since a JObject holds only properties. PropVal is the value converted to
            // text, so booleans and numbers are parsed again below with bool.TryParse and
            // int.TryParse. A null value gives a null string, which the whitespace checks reject.
            List<JToken> react_nativeToken = [.. ((JToken)payload.Settings).Children()];
            foreach (JProperty property in react_nativeToken)
            {
                string PropName = property.Name;
                string PropVal = property.Value.ToObject<string>();
                switch (PropName)
                {
                    #region First line dropdowns
                    // Layout: an empty value or the current one is ignored. The new layout is also
                    // written to the global settings when it differs there, and the command set
                    // and both dropdowns are rebuilt with no function preselected.
                    case "sly":
                        if (!string.IsNullOrWhiteSpace(PropVal) && PropVal != settings.selectedMackieLayout)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedLayout - {settings.selectedMackieLayout} => {PropVal}]");
                            settings.selectedMackieLayout = PropVal;
                            if (PropVal != GlobalSettings.globalSettings.selectedMackieLayout)
                            {
                                GlobalSettings.globalSettings.selectedMackieLayout = PropVal;
                                sendGlobalSettings = true;
                            }
                            // Commands are initialised again before the section and function
                            // dropdowns are rebuilt.
                            InitializeCommands();
                            PrepareSectionDropdown();
                            PrepareFunctionDropdown("", false);
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // Area change: the XML V-Pot state is taken before and after the area and
                    // function switch so the watched design file can be swapped. The image path
                    // fields and visibility are refreshed afterwards.
                    case "sA":
                        if (!string.IsNullOrWhiteSpace(PropVal) && PropVal != settings.selectedArea)
                        {
                            string oldSelectedArea = settings.selectedArea;

                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedArea - {settings.selectedArea} => {PropVal}]");
                            string selectedFunction = string.Empty;

                            // Read while the old area and function are still set, so it must stay
                            // before settings.selectedArea is replaced.
                            bool oldIsVPot = IsXMLDesignedVPot(out string oldFileName);
                            if (!string.IsNullOrWhiteSpace(settings.selectedArea))
                            {
                                // The old area text inside the function is swapped for the new
                                // one. Example: area "Ch.1" with function "Ch.1.Fader" and new
                                // area "Ch.2" gives "Ch.2.Fader". If the function does not contain
                                // the old area text, Replace leaves it unchanged and an empty
                                // preselection is passed instead.
                                selectedFunction = settings.selectedFunction.Replace(settings.selectedArea, PropVal);
                                if (selectedFunction == settings.selectedFunction) selectedFunction = string.Empty;
                            }
                            settings.selectedArea = PropVal;
                            // The display name is looked up by internal name among the area items.
                            // If none matches, FirstOrDefault leaves it null.
                            settings.selectedSectionName = GetAreaItems().Where(m => m.InternalName == PropVal).Select(m => m.Name).FirstOrDefault();

                            // Rebuilds the function list for the new area, preselecting the
                            // carried-over function or nothing. The V-Pot check that follows sees
                            // the function that results.
                            PrepareFunctionDropdown(selectedFunction, true);


                            var oldFunction = SelectedCommand;
                            // Taken after the new area and function are in place. Compared with
                            // the earlier result, it tells HandleVPotAttachement whether to detach
                            // the old design file, attach the new one, or both.
                            bool newIsVPot = IsXMLDesignedVPot(out string newFileName);

                            // Detach old file and atach new one if needed
                            HandleVPotAttachement(oldIsVPot, newIsVPot, oldFileName, newFileName);

                            PrepareImagePathFields();
                            ShowHideThings();

                            AreaUpdateHandled = true;
                            // Inside this branch the old and new areas always differ, so this is
                            // true exactly when one of them is "Ch.Selected". Example: "Ch.1" to
                            // "Ch.Selected" gives true, while "Ch.1" to "Ch.2" gives false.
                            bothAreChannelSectionTypes = (oldSelectedArea == "Ch.Selected" || PropVal == "Ch.Selected") && oldSelectedArea != PropVal;
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // Function: skipped when the area already changed earlier in this payload,
                    // because the area branch chose the function itself. If sF arrives before sA,
                    // it is applied first and the area branch then derives its preselection from
                    // it.
                    case "sF":
                        if (!AreaUpdateHandled)
                        {
                            if (!string.IsNullOrWhiteSpace(PropVal) && PropVal != settings.selectedFunction)
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedFunction - {settings.selectedFunction} => {PropVal}]");
                                // The old V-Pot state must be read before selectedFunction changes
                                // and the new one after it, or HandleVPotAttachement would compare
                                // the same file twice.
                                bool oldIsVPot = IsXMLDesignedVPot(out string oldFileName);
                                settings.selectedFunction = PropVal;
                                var oldFunction = SelectedCommand;
                                bool newIsVPot = IsXMLDesignedVPot(out string newFileName);

                                // Detach old file and atach new one if needed
                                HandleVPotAttachement(oldIsVPot, newIsVPot, oldFileName, newFileName);

                                PrepareImagePathFields();
                                ShowHideThings();
                                // A function change also asks for UpdateButtonItem after the loop;
                                // an area change does not.
                                refreshDisplayData = true;
                                showValue = true;
                                SaveAllSettings = true;
                            }
                        }
                        break;
                    // Device number: stored on the action and mirrored to the global settings when
                    // it differs there. The ports stored globally for that device replace the
                    // action's ports, and both port dropdowns are rebuilt.
                    case "sdn":
                        if (PropVal != settings.SelectedDeviceNumber && !string.IsNullOrWhiteSpace(PropVal))
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} SelectedDeviceNumber - {settings.SelectedDeviceNumber} => {PropVal}]");

                            settings.SelectedDeviceNumber = PropVal;
                            if (PropVal != GlobalSettings.globalSettings.selectedMCUNr)
                            {
                                GlobalSettings.globalSettings.selectedMCUNr = PropVal;
                                sendGlobalSettings = true;
                            }

                            // Port entry for this device. An entry not yet initialised is given
                            // the no-input and no-output ports with the flag false before sg's
                            // ports are copied into the action settings.
                            GlobalMCUItem sg = GlobalSettings.globalSettings.GetMCUPorts(DeviceNr);
                            if (!sg.IsInitialized)
                            {
                                GlobalSettings.globalSettings.SetMCUPorts(DeviceNr, MidiController.NoMidiInput, MidiController.NoMidiOutput, false);
                            }
                            settings.selectedMidiInPort = sg.InPort;
                            settings.selectedMidiOutPort = sg.OutPort;

                            PrepareMidiInPort();
                            PrepareMidiOutPort();

                            // The stored command belongs to the previous device number, so it is
                            // cleared and SelectedCommand is read again.
                            selectedCommand = null;
                            var tempCommand = SelectedCommand;

                            // recreateLedData makes the code after the loop reconnect MIDI.
                            // refreshMidiPorts blocks any smo or smi value later in this payload.
                            recreateLedData = true;
                            refreshMidiPorts = true;
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // MIDI out port: an empty value, the current port, or any value after a device
                    // change in this payload is ignored. The port is only stored here; the global
                    // entry, the reconnect and the report happen after the loop.
                    case "smo":
                        if (!string.IsNullOrWhiteSpace(PropVal) &&
                            PropVal != settings.selectedMidiOutPort &&
                            !refreshMidiPorts)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedMidiOutPort - {settings.selectedMidiOutPort} => {PropVal}]");
                            settings.selectedMidiOutPort = PropVal;
                            midiPortChanged = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // Same rule as the out port: the in port is stored now and connected after the
                    // loop.
                    case "smi":
                        if (!string.IsNullOrWhiteSpace(PropVal) &&
                            PropVal != settings.selectedMidiInPort &&
                            !refreshMidiPorts)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedMidiInPort - {settings.selectedMidiInPort} => {PropVal}]");
                            settings.selectedMidiInPort = PropVal;
                            midiPortChanged = true;
                            SaveAllSettings = true;
                        }
                        break;
                    #endregion

                    #region Second line settings
                    // Fader speed as an integer; text that does not parse is ignored.
                    // delaySettingSave moves the save after the loop onto a background thread.
                    case "fas":
                        if (!string.IsNullOrWhiteSpace(PropVal) && int.TryParse(PropVal, out int fasInc) &&
                           fasInc != settings.faderSpeed)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} faderSpeed - {settings.faderSpeed} => {PropVal}]");
                            settings.faderSpeed = fasInc;
                            int totalMoveTime = GetFaderTotalMoveTime();
                            GetFaderDelayAndStepsize(totalMoveTime, out int stepSize);
                            delaySettingSave = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // Rotary speed follows the fader speed rule, including the delayed save.
                    case "ros":
                        if (!string.IsNullOrWhiteSpace(PropVal) && int.TryParse(PropVal, out int rosInc) &&
                           rosInc != settings.rotarySpeed)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} rotarySpeed - {settings.rotarySpeed} => {PropVal}]");
                            settings.rotarySpeed = rosInc;
                            delaySettingSave = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // Logging switch: applied and saved whenever the text parses, even if the
                    // value is unchanged. True creates the logger's trigger file and false deletes
                    // it.
                    case "el":
                        if (!string.IsNullOrWhiteSpace(PropVal) && bool.TryParse(PropVal, out bool el))
                        {
                            settings.enableLogging = el;
                            if (settings.enableLogging) MyLogger.CreateLogTriggerFile();
                            else MyLogger.DeleteLogTriggerFile();
                            SaveAllSettings = true;
                        }
                        break;
                    // The popup field is only cleared here. This key alone does not mark the
                    // settings as changed.
                    case "swp":
                        settings.ShowPopupWindow = string.Empty;
                        break;
                    #endregion
                    #region Settings for fader and rotary direction and speed
                    // The fdu and fdd fader direction flags are stored independently of each other
                    // and cause no redraw.
                    case "fdu":
                        if (!string.IsNullOrWhiteSpace(PropVal) &&
                            bool.TryParse(PropVal, out bool faderDirectionUp) &&
                            settings.faderDirectionUp != faderDirectionUp)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} faderDirectionUp - {settings.faderDirectionUp} => {PropVal}]");
                            settings.faderDirectionUp = faderDirectionUp;
                            SaveAllSettings = true;
                        }
                        break;
                    case "fdd":
                        if (!string.IsNullOrWhiteSpace(PropVal) && bool.TryParse(PropVal, out bool faderDirectionDown) &&
                            settings.faderDirectionDown != faderDirectionDown)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} faderDirectionDown - {settings.faderDirectionDown} => {PropVal}]");
                            settings.faderDirectionDown = faderDirectionDown;
                            SaveAllSettings = true;
                        }
                        break;
                    // Turning clockwise on forces the current V-Pot direction to clockwise and
                    // sets showVpotDirectionSwitchTime to false. Turning it off leaves the current
                    // direction as it is.
                    case "rcw":
                        if (!string.IsNullOrWhiteSpace(PropVal) && bool.TryParse(PropVal, out bool rcw) &&
                            settings.rotaryDirectionCW != rcw)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} rotaryDirectionCW - {settings.rotaryDirectionCW} => {PropVal}]");
                            settings.rotaryDirectionCW = rcw;
                            if (settings.rotaryDirectionCW)
                            {
                                settings.currentVpotDirectionIsCW = true;
                                settings.showVpotDirectionSwitchTime = false;
                            }
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // Mirror of rcw: turning counter-clockwise on sets the current direction to
                    // counter-clockwise and sets showVpotDirectionSwitchTime to false.
                    case "rccw":
                        if (!string.IsNullOrWhiteSpace(PropVal) && bool.TryParse(PropVal, out bool rccw) &&
                            settings.rotaryDirectionCCW != rccw)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} rotaryDirectionCCW - {settings.rotaryDirectionCCW} => {PropVal}]");
                            settings.rotaryDirectionCCW = rccw;
                            if (settings.rotaryDirectionCCW)
                            {
                                settings.currentVpotDirectionIsCW = false;
                                settings.showVpotDirectionSwitchTime = false;
                            }
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // Any change of vPotBW, whether to true or to false, sets
                    // showVpotDirectionSwitchTime to true.
                    case "rcbw":
                        if (!string.IsNullOrWhiteSpace(PropVal) && bool.TryParse(PropVal, out bool rcbw) &&
                            settings.vPotBW != rcbw)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} vPotBW - {settings.vPotBW} => {PropVal}]");
                            settings.vPotBW = rcbw;
                            settings.showVpotDirectionSwitchTime = true;
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // Showing the direction on the background (here) or on the knob (sdk below)
                    // only affects drawing, so a redraw is requested.
                    case "sdb":
                        if (!string.IsNullOrWhiteSpace(PropVal) && bool.TryParse(PropVal, out bool sdb) &&
                            settings.vPotShowDirectionOnBackground != sdb)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} vPotShowDirectionOnBackground - {settings.vPotShowDirectionOnBackground} => {PropVal}]");
                            settings.vPotShowDirectionOnBackground = sdb;
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    case "sdk":
                        if (!string.IsNullOrWhiteSpace(PropVal) && bool.TryParse(PropVal, out bool sdk) &&
                            settings.vPotShowDirectionOnKnob != sdk)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} vPotShowDirectionOnKnob - {settings.vPotShowDirectionOnKnob} => {PropVal}]");
                            settings.vPotShowDirectionOnKnob = sdk;
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // Switch time is taken as text with no empty check, so an empty value replaces
                    // a set one. It is copied into the global settings and saved globally at once,
                    // separately from sendGlobalSettings.
                    case "dst":
                        if (PropVal != settings.VpotDirectionSwitchTime)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} VpotDirectionSwitchTime - {settings.VpotDirectionSwitchTime} => {PropVal}]");
                            settings.VpotDirectionSwitchTime = PropVal;
                            GlobalSettings.globalSettings.VpotDirectionSwitchTime = settings.VpotDirectionSwitchTime;
                            SaveGlobalSettings();
                            SaveAllSettings = true;
                        }
                        break;
                    #endregion
                    #region Dynamic images
                    // File inputs deliver a URI-escaped path that browsers prefix with
                    // C:\fakepath\. Unescaping and removing that prefix gives the path that is
                    // compared. Example: "C%3A%5Cfakepath%5Cbg.png" becomes "C:\fakepath\bg.png"
                    // and then "bg.png".
                    case "bi":
                        if (!string.IsNullOrWhiteSpace(PropVal))
                        {
                            string newBGpath = Uri.UnescapeDataString(PropVal).Replace(@"C:\fakepath\", "");
                            if (newBGpath != settings.backgroundImageFullPath)
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} backgroundImageFullPath - {settings.backgroundImageFullPath} => {newBGpath}]");
                                settings.backgroundImageFullPath = newBGpath;
                                // The short image name is emptied before PrepareBackgroundImage
                                // runs with the new full path.
                                settings.backgroundImage = string.Empty;
                                PrepareBackgroundImage();
                                ShowHideFaderRotaryThings();
                                showValue = true;
                                SaveAllSettings = true;
                            }
                        }
                        break;
                    // Image folder: only the directory of the chosen file is kept. Example:
                    // "D:\imgs\knob01.png" gives "D:\imgs". A bare file name gives an empty
                    // directory, which still counts as a change if it differs from the stored one.
                    case "if":
                        if (!string.IsNullOrWhiteSpace(PropVal))
                        {
                            string newIF = Path.GetDirectoryName(Uri.UnescapeDataString(PropVal).Replace(@"C:\fakepath\", ""));
                            if (newIF != settings.ImageFolderFullPath)
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} ImageFolderFullPath - {settings.ImageFolderFullPath} => {newIF}]");
                                settings.ImageFolderFullPath = newIF;
                                settings.ImageFolder = string.Empty;
                                PrepareImageFolder();
                                ShowHideFaderRotaryThings();
                                showValue = true;
                                SaveAllSettings = true;
                            }
                        }
                        break;
                    case "fai":
                        if (!string.IsNullOrWhiteSpace(PropVal))
                        {
                            string newFader = Uri.UnescapeDataString(PropVal).Replace(@"C:\fakepath\", "");
                            if (newFader != settings.FaderImageFullPath)
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} FaderImageFullPath - {settings.FaderImageFullPath} => {newFader}]");
                                settings.FaderImageFullPath = newFader;
                                settings.FaderImage = string.Empty;
                                // Orientation of the personal fader image is evaluated again for
                                // the new path, before PrepareFaderImage runs.
                                settings.PersonalFaderIsVertical = IsPersonalfaderVertical();
                                PrepareFaderImage();
                                ShowHideFaderRotaryThings();
                                showValue = true;
                                SaveAllSettings = true;
                            }
                        }
                        break;
                    // The VU image follows the same unescape, compare and clear steps as the
                    // background image.
                    case "vui":
                        if (!string.IsNullOrWhiteSpace(PropVal))
                        {
                            string newVU = Uri.UnescapeDataString(PropVal).Replace(@"C:\fakepath\", "");
                            if (newVU != settings.VUImageFullPath)
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} VUImageFullPath - {settings.VUImageFullPath} => {newVU}]");
                                settings.VUImageFullPath = newVU;
                                settings.VUImage = string.Empty;
                                PrepareVUImage();
                                ShowHideFaderRotaryThings();
                                showValue = true;
                                SaveAllSettings = true;
                            }
                        }
                        break;
                    #endregion

                    #region Dynamic images
                    // Fader design chosen from the dropdown. The action first detaches from the
                    // fader file named by the current selection. It then compares the XML-design
                    // state of the current and new values before storing the new one.
                    // refreshNewFile stops an fpc value later in this payload from overwriting
                    // this choice.
                    case "sfd":
                        if (!refreshNewFile && !string.IsNullOrWhiteSpace(PropVal) && PropVal != settings.selectedfaderDisplay)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedfaderDisplay - {settings.selectedfaderDisplay} => {PropVal}]");

                            FaderFileController.DetachFromFaderFile(Connection.ContextId, settings.selectedfaderDisplay, FaderConfigFileChanged);

                            bool oldIsXMLFader = IsXMLDesignedFader(out string oldFileName);
                            bool newIsXMLFader = IsXMLDesignedFader(out string newFileName, PropVal);

                            settings.selectedfaderDisplay = PropVal;
                            // Image path fields are prepared only when the new design is not an
                            // XML design.
                            if (!newIsXMLFader) PrepareImagePathFields();

                            // Detaches from or attaches to design files according to the old and
                            // new XML states and file names.
                            HandleFaderAttachement(oldIsXMLFader, newIsXMLFader, oldFileName, newFileName);

                            ShowHideFaderRotaryThings();

                            PrepareFaderDesignDropdown();
                            refreshNewFile = true;
                            refreshDisplayData = true;
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // Fader design chosen as a file: the unescaped path goes through
                    // Tools.ReplaceKnownPaths before the comparison. It is skipped when sfd
                    // already handled the design in this payload, and it sets refreshNewFile so
                    // that a later sfd is skipped too. Any added design name is cleared.
                    case "fpc":
                        if (!string.IsNullOrWhiteSpace(PropVal))
                        {
                            string newFaderFile = Tools.ReplaceKnownPaths(Uri.UnescapeDataString(PropVal).Replace(@"C:\fakepath\", ""), true);
                            if (!refreshNewFile && newFaderFile != settings.selectedfaderDisplay)
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedfaderDisplay - {settings.selectedfaderDisplay} => {newFaderFile}]");

                                bool oldIsXMLFader = IsXMLDesignedFader(out string oldFileName);
                                bool newIsXMLFader = IsXMLDesignedFader(out string newFileName, newFaderFile);

                                settings.selectedfaderDisplay = newFaderFile;
                                settings.faderAddDesign = string.Empty;
                                if (!newIsXMLFader) PrepareImagePathFields();

                                HandleFaderAttachement(oldIsXMLFader, newIsXMLFader, oldFileName, newFileName);

                                ShowHideFaderRotaryThings();

                                PrepareFaderDesignDropdown();
                                refreshNewFile = true;
                                showValue = true;
                                SaveAllSettings = true;
                                refreshDisplayData = true;
                            }
                        }
                        break;
                    // Fader background, together with handle, orientation and scale below, only
                    // changes what is shown. Each refreshes visibility and requests a redraw.
                    case "sfb":
                        if (!string.IsNullOrWhiteSpace(PropVal) && PropVal != settings.selectedfaderBackground)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedfaderBackground - {settings.selectedfaderBackground} => {PropVal}]");
                            settings.selectedfaderBackground = PropVal;
                            ShowHideFaderRotaryThings();
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    case "sfh":
                        if (!string.IsNullOrWhiteSpace(PropVal) && PropVal != settings.selectedfaderHandle)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedfaderHandle - {settings.selectedfaderHandle} => {PropVal}]");
                            settings.selectedfaderHandle = PropVal;
                            ShowHideFaderRotaryThings();
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    case "sfo":
                        if (!string.IsNullOrWhiteSpace(PropVal) && PropVal != settings.selectedfaderOrientation)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedfaderOrientation - {settings.selectedfaderOrientation} => {PropVal}]");
                            settings.selectedfaderOrientation = PropVal;
                            ShowHideFaderRotaryThings();
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    case "sfs":
                        if (!string.IsNullOrWhiteSpace(PropVal) && PropVal != settings.selectedfaderScale)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedfaderScale - {settings.selectedfaderScale} => {PropVal}]");
                            settings.selectedfaderScale = PropVal;
                            ShowHideFaderRotaryThings();
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // Fader text changes the button's display data, so UpdateButtonItem runs after
                    // the loop.
                    case "sft":
                        if (!string.IsNullOrWhiteSpace(PropVal) && PropVal != settings.selectedfaderText)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedfaderText - {settings.selectedfaderText} => {PropVal}]");
                            settings.selectedfaderText = PropVal;
                            refreshDisplayData = true;
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // Top padding, like the bottom padding below, refreshes fader visibility and
                    // also changes the display data.
                    case "spt":
                        if (!string.IsNullOrWhiteSpace(PropVal) && PropVal != settings.selectedpaddingTop)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedpaddingTop - {settings.selectedpaddingTop} => {PropVal}]");
                            settings.selectedpaddingTop = PropVal;
                            ShowHideFaderRotaryThings();
                            refreshDisplayData = true;
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    case "spb":
                        if (!string.IsNullOrWhiteSpace(PropVal) && PropVal != settings.selectedpaddingBottom)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedpaddingBottom - {settings.selectedpaddingBottom} => {PropVal}]");
                            settings.selectedpaddingBottom = PropVal;
                            ShowHideFaderRotaryThings();
                            refreshDisplayData = true;
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // Rotary display from the dropdown. Switching to "Personal" from another value
                    // empties the image folder path first. The XML V-Pot state is read before and
                    // after storing the value so the design file can be swapped.
                    case "srd":
                        if (!string.IsNullOrWhiteSpace(PropVal) && PropVal != settings.selectedrotaryDisplay)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedrotaryDisplay - {settings.selectedrotaryDisplay} => {PropVal}]");
                            if (PropVal == "Personal" && settings.selectedrotaryDisplay != "Personal")
                            {
                                settings.ImageFolderFullPath = string.Empty;
                                PrepareImageFolder();
                            }
                            string oldFileName;
                            bool oldIsVPot = IsXMLDesignedVPot(out oldFileName);
                            settings.selectedrotaryDisplay = PropVal;
                            string newFileName;
                            bool newIsVPot = IsXMLDesignedVPot(out newFileName);

                            // Detach old file and atach new one if needed
                            HandleVPotAttachement(oldIsVPot, newIsVPot, oldFileName, newFileName);

                            PrepareImagePathFields();
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // Switch mode, like fader-touch sending below, is stored with no redraw.
                    case "swm":
                        if (!string.IsNullOrWhiteSpace(PropVal) &&
                            bool.TryParse(PropVal, out bool swm) &&
                            swm != settings.switchmode)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} switchmode - {settings.switchmode} => {PropVal}]");
                            settings.switchmode = swm;
                            SaveAllSettings = true;
                        }
                        break;
                    case "sfat":
                        if (!string.IsNullOrWhiteSpace(PropVal) &&
                            bool.TryParse(PropVal, out bool sfat) &&
                            sfat != settings.sendFaderTouch)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} sendFaderTouch - {settings.sendFaderTouch} => {PropVal}]");
                            settings.sendFaderTouch = sfat;
                            SaveAllSettings = true;
                        }
                        break;
                    // Track-name display changes the display data and requests a redraw.
                    case "std":
                        if (!string.IsNullOrWhiteSpace(PropVal) && PropVal != settings.selectedtrackNameDisplay)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedtrackNameDisplay - {settings.selectedtrackNameDisplay} => {PropVal}]");
                            settings.selectedtrackNameDisplay = PropVal;
                            refreshDisplayData = true;
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // The fader full, lower and upper flags each change the display data and
                    // trigger UpdateButtonItem.
                    case "ff":
                        if (!string.IsNullOrWhiteSpace(PropVal) && bool.TryParse(PropVal, out bool ff) && ff != settings.faderFull)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} faderFull - {settings.faderFull} => {PropVal}]");
                            settings.faderFull = ff;
                            refreshDisplayData = true;
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    case "fl":
                        if (!string.IsNullOrWhiteSpace(PropVal) && bool.TryParse(PropVal, out bool fl) && fl != settings.faderLower)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} faderLower - {settings.faderLower} => {PropVal}]");
                            settings.faderLower = fl;
                            refreshDisplayData = true;
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    case "fu":
                        if (!string.IsNullOrWhiteSpace(PropVal) && bool.TryParse(PropVal, out bool fu) && fu != settings.faderUpper)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} faderUpper - {settings.faderUpper} => {PropVal}]");
                            settings.faderUpper = fu;
                            refreshDisplayData = true;
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    // V-Pot design chosen as a file: same path handling as fpc, stored in
                    // selectedrotaryDisplay. The V-Pot dropdown is rebuilt and any added V-Pot
                    // design name is cleared.
                    case "vpc":
                        if (!string.IsNullOrWhiteSpace(PropVal))
                        {
                            string newVPot = Tools.ReplaceKnownPaths(Uri.UnescapeDataString(PropVal).Replace(@"C:\fakepath\", ""), true);
                            if (newVPot != settings.selectedrotaryDisplay)
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedrotaryDisplay - {settings.selectedrotaryDisplay} => {newVPot}]");

                                bool oldIsXMLVPot = IsXMLDesignedVPot(out string oldFileName);
                                bool newIsXMLVPot = IsXMLDesignedVPot(out string newFileName, newVPot);

                                settings.selectedrotaryDisplay = newVPot;

                                HandleVPotAttachement(oldIsXMLVPot, newIsXMLVPot, oldFileName, newFileName);
                                ShowHideFaderRotaryThings();
                                PrepareVpotDropdown();
                                settings.vPotAddDesign = string.Empty;
                                showValue = true;
                                SaveAllSettings = true;
                            }
                        }
                        break;
                    // Handled exactly like vpc, and also writes selectedrotaryDisplay.
                    case "fdc":
                        if (!string.IsNullOrWhiteSpace(PropVal))
                        {
                            string newVPot = Tools.ReplaceKnownPaths(Uri.UnescapeDataString(PropVal).Replace(@"C:\fakepath\", ""), true);
                            if (newVPot != settings.selectedrotaryDisplay)
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} selectedrotaryDisplay - {settings.selectedrotaryDisplay} => {newVPot}]");

                                bool oldIsXMLVPot = IsXMLDesignedVPot(out string oldFileName);
                                bool newIsXMLVPot = IsXMLDesignedVPot(out string newFileName, newVPot);

                                settings.selectedrotaryDisplay = newVPot;

                                HandleVPotAttachement(oldIsXMLVPot, newIsXMLVPot, oldFileName, newFileName);
                                ShowHideFaderRotaryThings();
                                PrepareVpotDropdown();
                                settings.vPotAddDesign = string.Empty;
                                showValue = true;
                                SaveAllSettings = true;
                            }
                        }
                        break;
                    #endregion

                    #region 3rd line
                    // VU display on the button only affects drawing.
                    case "dvu":
                        if (!string.IsNullOrWhiteSpace(PropVal) &&
                            bool.TryParse(PropVal, out bool dvu) && dvu != settings.VUDisplayOnButton)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} VUDisplayOnButton - {settings.VUDisplayOnButton} => {PropVal}]");
                            settings.VUDisplayOnButton = dvu;
                            showValue = true;
                            SaveAllSettings = true;
                        }
                        break;
                    #endregion
                    // The deselect-previous-channel flag is stored with no redraw.
                    case "dp":
                        if (!string.IsNullOrWhiteSpace(PropVal) &&
                            bool.TryParse(PropVal, out bool dp) && dp != settings.DeselectPreviousChannel)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} DeselectPreviousChannel - {settings.DeselectPreviousChannel} => {PropVal}]");
                            settings.DeselectPreviousChannel = dp;
                            SaveAllSettings = true;
                        }
                        break;
                    // Known keys that need no handling here. Listing them keeps them out of the
                    // unknown-property log.
                    case "sli":
                    case "smoi":
                    case "smii":
                    case "sdp":
                        break;
                    // Any other key is only logged.
                    default:
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} Unknown property: {PropName} - {PropVal}]");
                        break;
                }
            }
            // Nothing changed, so nothing is saved, reconnected or redrawn.
            if (!SaveAllSettings)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} No changes made]");
            }
            else
            {
                // A delayed save still pending from an earlier payload is cancelled first, so it
                // cannot write after the settings saved below.
                SaveThreadToken?.Cancel();
                settings.ShowPopupWindow = string.Empty;
                // A device change, or a move into or out of "Ch.Selected", reconnects MIDI. This
                // takes precedence over midiPortChanged, which can be set together with a device
                // change only if smo or smi came before sdn in the payload.
                if (recreateLedData || bothAreChannelSectionTypes)
                {
                    ConnectMidi();
                    showValue = true;
                }
                else if (midiPortChanged)
                {
                    // SetMCUPorts stores the action's ports for its device with the flag true. Its
                    // result is OR-ed into sendGlobalSettings, so the global save runs when either
                    // this call or an earlier branch asks for it.
                    sendGlobalSettings |= GlobalSettings.globalSettings.SetMCUPorts(DeviceNr,
                                                            settings.selectedMidiInPort,
                                                            settings.selectedMidiOutPort,
                                                            true);
                    ConnectMidi();
                    // MidiIn and MidiOut are read after ConnectMidi, so the controller gets the
                    // ports captured at the start alongside the current ones.
                    SelectedChannelController.Instance.ReportSelectedChannelPortChanged(DeviceNr,
                        PreviousMidiIn, PreviousMidiOut,
                        MidiIn, MidiOut);
                    showValue = true;
                }

                SetMultiActionWarningVisibility();

                // Attach and detach happen only on a transition of IsShowingdBValue, so the
                // handler is never registered twice and never removed when it was not added.
                if (!wasShowingdBValue && IsShowingdBValue)
                    dbCurveController.AttachTodBCurveController(dbCurveController_FilesChanged);
                else if (wasShowingdBValue && !IsShowingdBValue)
                    dbCurveController.DetachFromdBCurveController(dbCurveController_FilesChanged);


                // Image paths are checked and visibility refreshed once for all accepted changes.
                CheckImagePaths();
                ShowHideThings();

                // Any accepted change ends the initial state.
                if (settings.showInit)
                {
                    settings.showInit = false;
                }

                #region Save settings
                // SaveLock serialises the immediate save and the start of a delayed save thread. A
                // delayed save gets a new token, which the next accepted payload cancels at
                // SaveThreadToken?.Cancel() above.
                lock (SaveLock)
                {
                    if (!delaySettingSave) SaveSettings();
                    else
                    {
                        SaveThreadToken = new();
                        SaveThread = new(SaveHandler);
                        SaveThread.Start(SaveThreadToken.Token);
                    }
                }
                #endregion
                #region Send Global Settings
                // Global settings are saved once here, even if the layout, device and port
                // branches all asked for it.
                if (sendGlobalSettings)
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.VERBOSE, $"MCU:ReceivedSettings [{Connection.ContextId} Savig global settings]");
                    SaveGlobalSettings();
                    if (sendAllGlobalSettings) GlobalSettings.NotifyAll();
                }
                #endregion
                // Display data is rebuilt first and the value shown after, each only if some
                // branch asked for it.
                if (refreshDisplayData) UpdateButtonItem();
                if (showValue) ShowValue();
            }
        }
        #endregion
        #endregion
    }
}
