/*
 * Builds the dropdown lists and show/hide flags that the settings panel of an MCU dial action
 * reads from the shared settings object. Each Prepare method rebuilds one list from its file, port
 * or device controller. When the stored choice is missing or broken, it relabels or appends that
 * choice, so the panel still shows it with a reason. ShowHideThings sets the three-state section
 * markers first, then derives every Show flag from the selected areas and the commands held in
 * dial_common. SaveDynamicData moves the large lists into Saved fields and empties them in
 * settings; RestoreDynamicData copies back every saved list that is not null.
 */
using BarRaider.SdTools;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Wrappers;
using Newtonsoft.Json.Linq;
using Midi;
using SkiaSharp;
using StreamDeck_Midi.FaderV2;
using DisplayController.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.PortableExecutable;
using static StreamDeck_Midi.Tools;

namespace StreamDeck_Midi
{
    #region Plugin definition
    public partial class PluginActionDialMCU : EncoderBase
    {
        #region Variables and Startup/Shutdown

        #region Prepare ComboboxChoices
        private void PrepareVpotDisplayDropdown()
        {
            // The list is rebuilt from VPotFileController on every call, so any name changed below
            // lasts only until the next call.
            settings.Rotate_Knob_Type = VPotFileController.GetVpotItems();

            // Looked up before the blank check, so with no selection tempItem is simply unused.
            var tempItem = settings.Rotate_Knob_Type.Where(m => m.InternalName == settings.Rotate_Knob_Selected_Type).FirstOrDefault();

            if (!string.IsNullOrWhiteSpace(settings.Rotate_Knob_Selected_Type))
            {
                // A null entry means no design with that internal name is known, which is reported
                // below as "(Not found)", the same as a missing file.
                VPotFileEntry tempvpot = VPotFileController.GetVPotFileItem(settings.Rotate_Knob_Selected_Type);

                if (tempvpot != null)
                {
                    // A missing file is checked before a bad parse, so a design that is both
                    // missing and unreadable shows only "(Not found)".
                    if (tempvpot?.File.IsFound != true)
                    {
                        // Vi kunde inte hitta filen
                        if (tempItem != null)
                        {
                            tempItem.Name = settings.Rotate_Knob_Selected_Type + " (Not found)";
                        }
                        else
                        {
                            // Appending keeps the stored choice in the dropdown even though the
                            // controller did not list it; its empty third argument matches every
                            // other entry built here.
                            settings.Rotate_Knob_Type.Add(new DisplayMidiItem(settings.Rotate_Knob_Selected_Type, settings.Rotate_Knob_Selected_Type + " (Not found)", ""));
                        }
                    }
                    else if (tempvpot.Item?.Name == null)
                    {
                        // Vi kunde inte läsa in filen pga något syntax-konstigt
                        if (tempItem != null)
                        {
                            tempItem.Name = settings.Rotate_Knob_Selected_Type + " (Syntax error)";
                        }
                        else
                        {
                            settings.Rotate_Knob_Type.Add(new DisplayMidiItem(settings.Rotate_Knob_Selected_Type, settings.Rotate_Knob_Selected_Type + " (Syntax error)", ""));
                        }
                    }
                }
                else
                {
                    // Vi hittade inte designen
                    if (tempItem != null)
                    {
                        tempItem.Name = settings.Rotate_Knob_Selected_Type + " (Not found)";
                    }
                    else
                    {
                        settings.Rotate_Knob_Type.Add(new DisplayMidiItem(settings.Rotate_Knob_Selected_Type, settings.Rotate_Knob_Selected_Type + " (Not found)", ""));
                    }
                }
            }
        }

        private void PrepareFaderDisplayDropdown()
        {
            // Only designs returned for dial horizontal usage are listed, so a stored choice
            // outside that set is handled by the append branches below.
            settings.Rotate_Fader_Type = FaderFileController.GetFaderItems(FaderFileController.eUsage.dialhorizontal);

            if (!string.IsNullOrWhiteSpace(settings.Rotate_Fader_Selected_Type))
            {
                DisplayMidiItem tempItem = settings.Rotate_Fader_Type.Where(m => m.InternalName == settings.Rotate_Fader_Selected_Type).FirstOrDefault();


                // Fetched separately from the list entry because the checks below need the file
                // status and the parsed Item, not just the display name.
                FaderFileEntry tempfader = FaderFileController.GetFaderItem(settings.Rotate_Fader_Selected_Type);

                if (tempfader != null)
                {
                    // Checked before the file status, and the method returns here. A design not
                    // marked for horizontal dial use therefore never gets a "(Not found)" or
                    // "(Syntax error)" label, only this one.
                    if (tempfader.Item?.Usage_DialHorizontal == false)
                    {
                        // Detta är ett button-design som inte kan användas i en dial
                        if (tempItem != null)
                        {
                            // Unlike the other labels, this one uses the entry's own Name instead
                            // of the stored internal name.
                            tempItem.Name = tempfader.Name + " (This is a button design and cannot be used with dials)";
                        }
                        else
                        {
                            settings.Rotate_Fader_Type.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type, tempfader.Name + " (This is a button design and cannot be used with dials)", ""));
                        }
                        return;
                    }

                    // Same order as the V-pot list: a missing file is reported before a parse
                    // failure.
                    if (tempfader.File?.IsFound != true)
                    {
                        // Vi kunde inte hitta filen
                        if (tempItem != null)
                        {
                            tempItem.Name = settings.Rotate_Fader_Selected_Type + " (Not found)";
                        }
                        else
                        {
                            settings.Rotate_Fader_Type.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type, settings.Rotate_Fader_Selected_Type + " (Not found)", ""));
                        }
                    }
                    else if (tempfader.Item?.Name == null)
                    {
                        // Vi kunde inte läsa in filen pga något syntax-konstigt
                        if (tempItem != null)
                        {
                            tempItem.Name = settings.Rotate_Fader_Selected_Type + " (Syntax error)";
                        }
                        else
                        {
                            settings.Rotate_Fader_Type.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type, settings.Rotate_Fader_Selected_Type + " (Syntax error)", ""));
                        }
                    }
                }
                else
                {
                    // Vi hittade inte faderdesignen
                    if (tempItem != null)
                    {
                        tempItem.Name = settings.Rotate_Fader_Selected_Type + " (Not found)";
                    }
                    else
                    {
                        settings.Rotate_Fader_Type.Add(new DisplayMidiItem(settings.Rotate_Fader_Selected_Type, settings.Rotate_Fader_Selected_Type + " (Not found)", ""));
                    }
                }
            }
        }

        private void PrepareMidiInPort()
        {
            // Port names are trimmed and sorted by internal name with the default string ordering,
            // for example "Port B", "Port A" becomes "Port A", "Port B".
            List<DisplayMidiItem> midiPorts = Midi.MidiController.Instance.GetMidiInPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim(), "")).OrderBy(x => x.InternalName).ToList();
            // Inserted after sorting, so the no-input choice always stays first in the list.
            midiPorts.Insert(0, new DisplayMidiItem(MidiController.NoMidiInput, MidiController.NoMidiInput, ""));

            // The stored choice comes from the global per-slot port table, not from this action's
            // own settings, so all dials on the same device number share one in-port.
            settings.selectedMidiInPort = GlobalSettings.globalSettings.GetMCUPorts(dial_common.iDeviceNr)?.InPort;

            // Don't display the other slots
            foreach (var device in MCUDeviceController.Instance.Devices)
            {
                if (device.DeviceNr == dial_common.iDeviceNr)
                {
                    continue;
                }

                GlobalMCUItem otherMcu = GlobalSettings.globalSettings.GetMCUPorts(device.DeviceNr);
                // The port list is matched against both the in-port and out-port names of the
                // other slot, so a name used in either direction there is disabled here.
                if (otherMcu.InPort != MidiController.NoMidiInput)
                {
                    DisplayMidiItem temp = midiPorts.Where(l => l.InternalName == otherMcu.InPort).FirstOrDefault();
                    if (temp != null)
                    {
                        temp.Disabled = true;
                    }
                }

                if (otherMcu.OutPort != MidiController.NoMidiOutput)
                {
                    DisplayMidiItem temp = midiPorts.Where(l => l.InternalName == otherMcu.OutPort).FirstOrDefault();
                    if (temp != null)
                    {
                        temp.Disabled = true;
                    }
                }
            }

            // Both sides are trimmed before comparing, so a stored name with extra spaces still
            // matches the trimmed list entry.
            if (!midiPorts.Where(m => m.InternalName.Trim() == settings.selectedMidiInPort?.Trim()).Any())
            {
                // Vi hittade inte midiporten
                midiPorts.Add(new DisplayMidiItem(settings.selectedMidiInPort, settings.selectedMidiInPort + MissingPortSuffix(settings.selectedMidiInPort), ""));
            }

            // The finished list replaces the old one in a single step.
            settings.MidiInPort = midiPorts;
        }

        private void PrepareMidiOutPort()
        {
            // Mirrors PrepareMidiInPort with the output side: sorted trimmed names, with the
            // no-output choice forced to index 0.
            List<DisplayMidiItem> midiPorts = Midi.MidiController.Instance.GetMidiOutPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim(), "")).OrderBy(x => x.InternalName).ToList();
            midiPorts.Insert(0, new DisplayMidiItem(MidiController.NoMidiOutput, MidiController.NoMidiOutput, ""));

            // Read from the same global per-slot table as the in-port, so it is shared by every
            // action on this device number.
            settings.selectedMidiOutPort = GlobalSettings.globalSettings.GetMCUPorts(dial_common.iDeviceNr)?.OutPort;

            // Don't display the other slots
            foreach (var device in MCUDeviceController.Instance.Devices)
            {
                if (device.DeviceNr == dial_common.iDeviceNr)
                {
                    continue;
                }

                GlobalMCUItem otherMcu = GlobalSettings.globalSettings.GetMCUPorts(device.DeviceNr);
                // As for inputs, any name used as another slot's out-port or in-port is disabled.
                if (otherMcu.OutPort != MidiController.NoMidiOutput)
                {
                    DisplayMidiItem temp = midiPorts.Where(l => l.InternalName == otherMcu.OutPort).FirstOrDefault();
                    if (temp != null)
                    {
                        temp.Disabled = true;
                    }
                }

                if (otherMcu.InPort != MidiController.NoMidiInput)
                {
                    DisplayMidiItem temp = midiPorts.Where(l => l.InternalName == otherMcu.InPort).FirstOrDefault();
                    if (temp != null)
                    {
                        temp.Disabled = true;
                    }
                }
            }

            // If the stored out-port is not among the current ports, it is appended with the
            // MissingPortSuffix text.
            if (!midiPorts.Where(m => m.InternalName.Trim() == settings.selectedMidiOutPort?.Trim()).Any())
            {
                // Vi hittade inte midiporten
                midiPorts.Add(new DisplayMidiItem(settings.selectedMidiOutPort, settings.selectedMidiOutPort + MissingPortSuffix(settings.selectedMidiOutPort), ""));
            }

            settings.MidiOutPort = midiPorts;
        }

        private void PrepareLayoutDropdown()
        {
            // The loaded layouts are matched by internal name against the stored layout.
            List<DisplayMidiItem> layouts = MCUFileController.GetLoadedLayouts();

            var tempItem = layouts.Where(m => m.InternalName == settings.selectedMackieLayout).FirstOrDefault();
            // When the stored layout is absent, the last display name remembered in
            // selectedLayoutName is reused in the "(Not found)" label, because the internal name
            // alone is all that is left to show.
            if (tempItem == null)
            {
                // Vi hittade inte devicelayouten
                layouts.Add(new DisplayMidiItem(settings.selectedMackieLayout, settings.selectedLayoutName + " (Not found)", ""));
            }
            else
            {
                // Refreshing the remembered name here is what allows a later "(Not found)" label
                // to show the friendly name instead of the internal one.
                settings.selectedLayoutName = tempItem.Name;
            }

            settings.layout = layouts;
        }

        private void PrepareDeviceList()
        {
            // A fresh list is built on every call, so repeated calls do not add duplicates.
            settings.DeviceNumber = new List<DisplayMidiItem>();

            // Always eight slots, valued "1" to "8". When UserSettings.GetExtender(3) is true,
            // slot 3 reads "3 - Extender"; otherwise it reads "3 - Main device".
            for (int i = 1; i <= 8; i++)
            {
                string devicetype = UserSettings.GetExtender(i) ? "Extender" : "Main device";
                settings.DeviceNumber.Add(new DisplayMidiItem($"{i}", $"{i} - {devicetype}", ""));
            }
        }
        #endregion

        #region Prepare Visibility
        private void RestoreDynamicData()
        {
            // The debug line is formatted only when level-2 logging is on, which skips building
            // the string otherwise.
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"DialMCU:RestoreDynamicData [{Connection?.ContextId} {LogSpec()}]");

            // Each list is restored only when a saved copy exists. Before the first
            // SaveDynamicData call every Saved field is null, so this leaves settings untouched.
            if (SavedMidiInPort != null) settings.MidiInPort = SavedMidiInPort;
            if (SavedMidiOutPort != null) settings.MidiOutPort = SavedMidiOutPort;
            if (SavedHalfKnobDesign != null) settings.Rotate_Knob_Type = SavedHalfKnobDesign;
            if (SavedRotateText != null) settings.Rotate_Text = SavedRotateText;
            if (SavedRotateWPText != null) settings.RotateWP_Text = SavedRotateWPText;
            if (SavedFaderType != null) settings.Rotate_Fader_Type = SavedFaderType;
            if (SavedTitlePosition != null) settings.Rotate_TitlePosition = SavedTitlePosition;

            if (SavedPress_Area != null) settings.Press_Area = SavedPress_Area;
            if (SavedPress_Function != null) settings.Press_Function = SavedPress_Function;

            if (SavedDeviceNumber != null) settings.DeviceNumber = SavedDeviceNumber;

            if (SavedRotate_Function != null) settings.Rotate_Function = SavedRotate_Function;
            if (SavedRotate_Area != null) settings.Rotate_Area = SavedRotate_Area;

            if (SavedRotateWP_Area != null) settings.RotateWP_Area = SavedRotateWP_Area;
            if (SavedRotateWP_Function != null) settings.RotateWP_Function = SavedRotateWP_Function;
            if (Savedlayout != null) settings.layout = Savedlayout;

            if (SavedTap_Area != null) settings.Tap_Right_Area = SavedTap_Area;
            if (SavedTap_Function != null) settings.Tap_Right_Function = SavedTap_Function;

            if (SavedTap_Left_Area != null) settings.Tap_Left_Area = SavedTap_Left_Area;
            if (SavedTap_Left_Function != null) settings.Tap_Left_Function = SavedTap_Left_Function;

            // Filenames are restored only when not blank, so an empty saved name leaves the
            // current filename in place.
            if (!string.IsNullOrWhiteSpace(SavedRotate_TranslationFileFilename)) settings.Rotate_TranslationFileFilename = SavedRotate_TranslationFileFilename;
            if (!string.IsNullOrWhiteSpace(SavedRotateWP_TranslationFileFilename)) settings.RotateWP_TranslationFileFilename = SavedRotateWP_TranslationFileFilename;

            if (SavedTitlePosition != null) settings.Rotate_TitlePosition = SavedTitlePosition;
        }

        private void SaveDynamicData()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"DialMCU:SaveDynamicData [{Connection?.ContextId} {LogSpec()}]");

            // The Saved fields keep the same list references that settings held, and settings then
            // receives new empty lists. Restoring therefore hands back exactly the lists that were
            // there before.
            SavedMidiInPort = settings.MidiInPort;
            SavedMidiOutPort = settings.MidiOutPort;
            SavedHalfKnobDesign = settings.Rotate_Knob_Type;
            SavedRotateText = settings.Rotate_Text;
            SavedRotateWPText = settings.RotateWP_Text;
            SavedFaderType = settings.Rotate_Fader_Type;

            SavedRotate_TranslationFileFilename = settings.Rotate_TranslationFileFilename;
            SavedRotateWP_TranslationFileFilename = settings.RotateWP_TranslationFileFilename;

            SavedTitlePosition = settings.Rotate_TitlePosition;

            SavedPress_Area = settings.Press_Area;
            SavedPress_Function = settings.Press_Function;

            SavedDeviceNumber = settings.DeviceNumber;

            SavedRotate_Function = settings.Rotate_Function;
            SavedRotate_Area = settings.Rotate_Area;

            SavedRotateWP_Area = settings.RotateWP_Area;
            SavedRotateWP_Function = settings.RotateWP_Function;
            Savedlayout = settings.layout;

            SavedTap_Area = settings.Tap_Right_Area;
            SavedTap_Function = settings.Tap_Right_Function;

            SavedTap_Left_Area = settings.Tap_Left_Area;
            SavedTap_Left_Function = settings.Tap_Left_Function;

            // From here on settings carries empty lists and empty translation filenames until
            // RestoreDynamicData runs or the Prepare methods rebuild them.
            settings.MidiInPort = new List<DisplayMidiItem>();
            settings.MidiOutPort = new List<DisplayMidiItem>();
            settings.Rotate_Knob_Type = new List<DisplayMidiItem>();
            settings.Rotate_Text = new List<DisplayMidiItem>();
            settings.RotateWP_Text = new List<DisplayMidiItem>();
            settings.Rotate_Fader_Type = new List<DisplayMidiItem>();

            settings.Press_Area = new List<DisplayMidiItem>();
            settings.Press_Function = new List<DisplayMidiItem>();

            settings.DeviceNumber = new List<DisplayMidiItem>();

            settings.Rotate_Function = new List<DisplayMidiItem>();
            settings.Rotate_Area = new List<DisplayMidiItem>();

            settings.RotateWP_Area = new List<DisplayMidiItem>();
            settings.RotateWP_Function = new List<DisplayMidiItem>();
            settings.layout = new List<DisplayMidiItem>();

            settings.Tap_Right_Area = new List<DisplayMidiItem>();
            settings.Tap_Right_Function = new List<DisplayMidiItem>();
            settings.Tap_Left_Area = new List<DisplayMidiItem>();
            settings.Tap_Left_Function = new List<DisplayMidiItem>();

            settings.Rotate_TranslationFileFilename = string.Empty;
            settings.RotateWP_TranslationFileFilename = string.Empty;

            settings.Rotate_TitlePosition = new List<DisplayMidiItem>();
        }

        private void ShowHideThings()
        {
            // The version message is set only when CheckIfUpdatedVersionIsAvailable reports an
            // update; otherwise it is cleared to an empty string.
            settings.ShowNewVersionMessage = GlobalSettings.CheckIfUpdatedVersionIsAvailable(CurrentVersion, out string message);
            settings.versionMessage = settings.ShowNewVersionMessage ? message : string.Empty;

            // The expand button is shown only when sections are not limited to one open at a time.
            settings.ShowExpandButton = settings.KeepSingleSectionOpen == false;

            // Runs before the visibility logic and sets only the section markers, not any Show
            // flag.
            ShowActiveSectionMarkers();

            #region Show for encoders
            // When the area is "None", only Rotate_ShowProperties is changed, so the other Rotate
            // flags keep whatever values they had before.
            switch (settings.Rotate_selectedArea)
            {
                case "None":
                    settings.Rotate_ShowProperties = false;
                    break;
                default:
                    settings.Rotate_ShowProperties = true;
                    settings.Rotate_ShowSingleStep = dial_common.IsVPot("Rotate");
                    settings.Rotate_ShowSpanStep = dial_common.IsFader("Rotate");
                    settings.Rotate_Knob_Show = dial_common.IsVPot("Rotate");
                    settings.Rotate_Fader_Show = dial_common.IsFader("Rotate");
                    settings.Rotate_ShowTitle_Background = dial_common.IsFader("Rotate");
                    // Shown only for a fader whose title is placed apart from the bar, because
                    // with "Overlap" the text and the bar share the same space.
                    settings.Rotate_Fader_Show_AvoidCollision = dial_common.IsFader("Rotate") && settings.Rotate_SelectedTitlePosition != "Overlap";
                    settings.Rotate_ShowTranslationFile = settings.Rotate_Selected_Text == "TF";
                    // The value option is hidden for paired commands and for endless rotation.
                    settings.Rotate_ShowValue = !dial_common.IsPair(dial_common.RotateCommand) && !dial_common.IsEndless();
                    settings.Rotate_ShowDeselectTrack = dial_common.RotateCommand?.ID == "Ch.SelectedSelPlusMinus";
                    settings.Rotate_ShowVUCheckbox = CanShowVU();
                    settings.Rotate_ShowSendFaderTouch = dial_common.IsFader("Rotate");

                    if (dial_common.IsFader("Rotate"))
                    {
                        // The mute image options appear only for a fader with mute state display
                        // turned on. If the design cannot be loaded, both flags keep their earlier
                        // values.
                        if (settings.Rotate_MuteStateDisplay)
                        {
                            FaderItem faderItem = FaderFileController.GetItem(settings.Rotate_Fader_Selected_Type);
                            if (faderItem != null)
                            {
                                // Each option is shown only when the design defines a muted image
                                // that differs from the normal one. Identical images leave nothing
                                // to choose.
                                settings.Rotate_ShowMuteBackground = faderItem.BackgroundImage_Dial_Muted != faderItem.BackgroundImage_Dial;
                                settings.Rotate_ShowMuteHandle = faderItem.HandleImage_Dial_Muted != faderItem.HandleImage_Dial;
                            }
                        }
                    }

                    // The display type check comes after the fader check and overrides the title
                    // background flag set above whenever the type is "fader" or "knob".
                    if (settings.Rotate_Selected_Display_Type == "fader")
                    {
                        settings.Rotate_ShowTitle_Background = settings.Rotate_SelectedTitlePosition != "Overlap";
                        settings.Rotate_ShowTitle_Color = settings.Rotate_SelectedTitlePosition != "Overlap";
                        settings.Rotate_ShowValue_Color = true;
                        settings.Rotate_Title_Color_Label = "Fader text";
                        settings.Rotate_Value_Color_Label = "Top text";
                        settings.Rotate_Title_Background_Label = "Fader text bg";
                    }
                    else if (settings.Rotate_Selected_Display_Type == "knob")
                    {
                        settings.Rotate_ShowTitle_Background = false;
                        // For a knob, "Overlap" hides the title color unless the full display is
                        // used, and hides the value color when it is. For example, "Overlap" with
                        // Rotate_Knob_Display_Full true shows the title color, hides the value
                        // color and labels the value "Side text".
                        settings.Rotate_ShowTitle_Color = settings.Rotate_SelectedTitlePosition != "Overlap" || settings.Rotate_Knob_Display_Full == true;
                        settings.Rotate_ShowValue_Color = settings.Rotate_SelectedTitlePosition != "Overlap" || settings.Rotate_Knob_Display_Full == false;
                        settings.Rotate_Value_Color_Label = (settings.Rotate_Knob_Display_Full == true ? "Side text" : "Top text");
                        settings.Rotate_Title_Color_Label = "V-pot text";
                    }
                    break;
            }

            // Item selection fields depend on the primary rotate command being a channel or master
            // command, whatever RotateWP area is selected.
            settings.RotateWP_showItemSelectionFields = dial_common.IsChannelOrMaster("Rotate");
            // The select timer appears only when those fields are shown and a select option other
            // than "No" is chosen.
            settings.RotateWP_showSelectTimer = settings.RotateWP_showItemSelectionFields && settings.RotateWP_selectedSelectOption != "No";

            switch (settings.RotateWP_selectedArea)
            {
                case "Sel":
                    settings.RotateWP_ShowFunction = false;
                    settings.RotateWP_ShowSpanStep = false;
                    settings.RotateWP_ShowSingleStep = false;
                    settings.RotateWP_ShowDisplay = false;
                    settings.RotateWP_ShowValue = false;
                    settings.RotateWP_ShowSameWarning = false;
                    settings.RotateWP_ShowTranslationFile = false;
                    settings.RotateWP_ShowSendFaderTouch = false;
                    // ShowSameWarning was set to false just above, so in this case the result
                    // depends only on the RotateWP command ID.
                    settings.RotateWP_ShowDeselectTrack = !settings.RotateWP_ShowSameWarning && dial_common.RotateWPCommand?.ID == "Ch.SelectedSelPlusMinus";
                    break;
                case "None":
                    settings.RotateWP_ShowFunction = false;
                    settings.RotateWP_ShowSpanStep = false;
                    settings.RotateWP_ShowSingleStep = false;
                    settings.RotateWP_ShowDisplay = false;
                    settings.RotateWP_ShowValue = false;
                    settings.RotateWP_ShowSameWarning = false;
                    settings.RotateWP_ShowTranslationFile = false;
                    settings.RotateWP_ShowSendFaderTouch = false;
                    settings.RotateWP_ShowDeselectTrack = false;
                    break;
                case "Same":
                    settings.RotateWP_ShowFunction = false;
                    settings.RotateWP_ShowSpanStep = false;
                    settings.RotateWP_ShowDisplay = false;
                    // With "Same", the second rotation reuses the primary command, so only the
                    // single step option is offered, and only when the primary command is a V-pot
                    // or fader.
                    settings.RotateWP_ShowSingleStep = dial_common.IsVPotOrFader("Rotate");
                    settings.RotateWP_ShowValue = false;
                    settings.RotateWP_ShowSameWarning = false;
                    settings.RotateWP_ShowTranslationFile = false;
                    settings.RotateWP_ShowSendFaderTouch = false;
                    settings.RotateWP_ShowDeselectTrack = false;
                    break;
                default:
                    settings.RotateWP_ShowFunction = true;
                    // When IsUniqueWP returns false, the warning is shown and every option below
                    // is hidden. Only the function selector stays visible, so the duplicate can be
                    // changed.
                    settings.RotateWP_ShowSameWarning = !IsUniqueWP();
                    settings.RotateWP_ShowSpanStep = !settings.RotateWP_ShowSameWarning && dial_common.IsFader("RotateWP");
                    settings.RotateWP_ShowSingleStep = !settings.RotateWP_ShowSameWarning && dial_common.IsVPot("RotateWP");
                    settings.RotateWP_ShowDisplay = !settings.RotateWP_ShowSameWarning && !dial_common.IsPair(dial_common.RotateWPCommand);
                    settings.RotateWP_ShowValue = !settings.RotateWP_ShowSameWarning && !dial_common.IsPair(dial_common.RotateWPCommand);
                    settings.RotateWP_ShowTranslationFile = !settings.RotateWP_ShowSameWarning && settings.RotateWP_Selected_Text == "TF";
                    settings.RotateWP_ShowDeselectTrack = !settings.RotateWP_ShowSameWarning && dial_common.RotateWPCommand?.ID == "Ch.SelectedSelPlusMinus";
                    settings.RotateWP_ShowSendFaderTouch = !settings.RotateWP_ShowSameWarning && dial_common.IsFader("RotateWP");
                    break;
            }

            switch (settings.Press_selectedArea)
            {
                case "None":
                    settings.Press_ShowProperties = false;
                    break;
                default:
                    settings.Press_ShowProperties = true;
                    // The deselect option appears when the press command ID is one of
                    // SelectionSwitches. A null command passes null to Contains.
                    settings.Press_ShowDeselectTrack = SelectionSwitches.Contains(dial_common.PressCommand?.ID);
                    break;
            }
            #endregion

            #region Show for buttons
            switch (settings.Tap_Left_selectedArea)
            {
                case "None":
                    settings.Tap_Left_ShowProperties = false;
                    break;
                // "Same" keeps the icon options but hides function behavior and deselect, since no
                // separate function is chosen.
                case "Same":
                    settings.Tap_Left_ShowProperties = true;
                    settings.Tap_Left_ShowFunctionBehavior = false;
                    settings.Tap_Left_ShowIconOptions = true;
                    settings.Tap_Left_ShowStateIconButtons = settings.Tap_Left_ShowStateIcon;
                    settings.Tap_Left_ShowDeselectTrack = false;
                    break;
                default:
                    settings.Tap_Left_ShowProperties = true;
                    settings.Tap_Left_ShowFunctionBehavior = true;
                    settings.Tap_Left_ShowIconOptions = true;
                    settings.Tap_Left_ShowStateIconButtons = settings.Tap_Left_ShowStateIcon;
                    settings.Tap_Left_ShowDeselectTrack = SelectionSwitches.Contains(dial_common.TapLeftCommand?.ID);
                    break;
            }

            // Set again after the switch, so the state icon buttons follow Tap_Left_ShowStateIcon
            // even when the area is "None".
            settings.Tap_Left_ShowStateIconButtons = settings.Tap_Left_ShowStateIcon;

            switch (settings.Tap_Right_selectedArea)
            {
                case "None":
                    settings.Tap_Right_ShowProperties = false;
                    break;
                // Same handling as the left tap: icon options stay, while function behavior and
                // deselect are hidden.
                case "Same":
                    settings.Tap_Right_ShowProperties = true;
                    settings.Tap_Right_ShowFunctionBehavior = false;
                    settings.Tap_Right_ShowIconOptions = true;
                    settings.Tap_Right_ShowStateIconButtons = settings.Tap_Right_ShowStateIcon;
                    settings.Tap_Right_ShowDeselectTrack = false;
                    break;
                default:
                    settings.Tap_Right_ShowProperties = true;
                    settings.Tap_Right_ShowFunctionBehavior = true;
                    settings.Tap_Right_ShowIconOptions = true;
                    settings.Tap_Right_ShowStateIconButtons = settings.Tap_Right_ShowStateIcon;
                    settings.Tap_Right_ShowDeselectTrack = SelectionSwitches.Contains(dial_common.TapRightCommand?.ID);
                    break;
            }

            // As on the left side, this also applies when the right tap area is "None".
            settings.Tap_Right_ShowStateIconButtons = settings.Tap_Right_ShowStateIcon;
            #endregion
        }

        /// <summary>
        /// Each marker is three-state: null means the section is not in use, true means it is set
        /// up and its files were found, and false means it is in use but something it needs is
        /// missing or unreadable.
        /// </summary>
        private void ShowActiveSectionMarkers()
        {
            GetLayoutSectionMarker();
            GetRotateSectionMarker();
            GetRotateWPSectionMarker();
            GetPressSectionMarker();
            GetTapLeftSectionMarker();
            GetTapRightSectionMarker();
        }

        private void GetLayoutSectionMarker()
        {
            // With no custom layout the marker is null. Otherwise it is true only for a non-blank
            // path that LayoutFileController.LayoutFileFoundOK accepts.
            settings.Layout_ShowSectionActive = settings.CustomLayout_Use == false ? null : !string.IsNullOrWhiteSpace(settings.CustomLayout_Fullpath) && LayoutFileController.LayoutFileFoundOK(settings.CustomLayout_Fullpath);
        }

        private void GetRotateSectionMarker()
        {
            if (settings.Rotate_selectedArea == "None")
            {
                settings.Rotate_ShowSectionActive = null;
            }
            else
            {
                // Fader and V-pot checks match the labels in the Prepare dropdown methods, so a
                // choice shown as "(Not found)", "(Syntax error)" or as a button design turns the
                // marker false.
                if (dial_common.IsFader("Rotate"))
                {
                    FaderFileEntry temp = FaderFileController.GetFaderItem(settings.Rotate_Fader_Selected_Type);
                    // All three conditions must hold; a null entry makes each of them false.
                    bool displayFound = temp?.Item?.Usage_DialHorizontal == true;
                    bool foundOK = temp?.File?.IsFound == true;
                    bool namefound = temp?.Item?.Name != null;

                    settings.Rotate_ShowSectionActive = displayFound && foundOK && namefound;
                }
                else if (dial_common.IsVPot("Rotate"))
                {
                    VPotFileEntry temp = VPotFileController.GetVPotFileItem(settings.Rotate_Knob_Selected_Type);
                    bool foundOK = temp?.File?.IsFound == true;
                    bool namefound = temp?.Item?.Name != null;

                    settings.Rotate_ShowSectionActive = foundOK && namefound;
                }
                else
                {
                    // Commands that are neither V-pot nor fader need no design file, so any
                    // selected area counts as active.
                    settings.Rotate_ShowSectionActive = true;
                }
            }
        }

        private void GetRotateWPSectionMarker()
        {
            // The section is unused only when the area is "None" and no select option is chosen.
            // An area of "None" with a select option still marks it active.
            bool noRotateWP = settings.RotateWP_selectedArea == "None" && settings.RotateWP_selectedSelectOption == "No";
            if (noRotateWP)
            {
                settings.RotateWP_ShowSectionActive = null;
            }
            else
            {
                settings.RotateWP_ShowSectionActive = true;
            }
        }

        private void GetPressSectionMarker()
        {
            if (settings.Press_selectedArea == "None")
            {
                settings.Press_ShowSectionActive = null;
            }
            else
            {
                settings.Press_ShowSectionActive = true;
            }
        }

        private void GetTapLeftSectionMarker()
        {
            if (settings.Tap_Left_selectedArea == "None")
            {
                settings.Tap_Left_ShowSectionActive = null;
            }
            else
            {
                // Icon paths matter only when the state icon is on. If the on-icon path is set,
                // only that file is checked; the off-icon path is checked only when the on-icon
                // path is blank.
                if (settings.Tap_Left_ShowStateIcon == true)
                {
                    if (!string.IsNullOrWhiteSpace(settings.Tap_Left_OnIconPath))
                    {
                        if (!System.IO.File.Exists(settings.Tap_Left_OnIconPath))
                        {
                            settings.Tap_Left_ShowSectionActive = false;
                            return;
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(settings.Tap_Left_OffIconPath))
                    {
                        if (!System.IO.File.Exists(settings.Tap_Left_OffIconPath))
                        {
                            settings.Tap_Left_ShowSectionActive = false;
                            return;
                        }
                    }
                }

                // Reached when the state icon is off, when neither path is set, or when the
                // checked file exists.
                settings.Tap_Left_ShowSectionActive = true;
            }
        }
        #endregion

        #endregion
    }

    #endregion
}
