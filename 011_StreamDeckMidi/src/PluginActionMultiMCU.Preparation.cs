/*
 * Fills the property-inspector settings of a four-slot multi-encoder action with display data:
 * HTML labels for the translation files, MIDI in and out port dropdown lists, and show or hide
 * flags for each section and slot. Per-slot settings are reached by a property prefix plus a slot
 * index from 1 to 4, read through GSV and its companion helpers SSV, SBV and GBV. SaveDynamicData
 * moves the bulky dropdown lists into Saved* fields and leaves empty lists in settings.
 * RestoreDynamicData puts back every saved value that is not null, so a restore only brings data
 * back after a save has run. The port methods rebuild their lists from the ports currently
 * enumerated and from the global per-device port assignments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BarRaider.SdTools;
using DisplayController.Data;
using Midi;
using StreamDeckLogger;
using Throttler;

namespace StreamDeck_Midi {

    public partial class PluginActionMultiMCU: EncoderBase
    {
        /// <summary>
        /// For each slot 1 to 4, builds the HTML label shown for the translation file of the Rotate
        /// and RotateWP sections. A label is only written when that section is active and its
        /// selected text is "TF". There are four outcomes: a "Click to select" prompt when no path
        /// is stored, an OK icon with the file name when the file was found and its steps parsed
        /// OK, a warning icon with the parse tooltip when the file was found but its steps did not
        /// parse OK, and a warning saying "File not found" otherwise.
        /// </summary>
        private void PrepareTranslationFileNames() {
            // Slots run from 1 to 4 and index TranslationFiles and TranslationFilesWP directly, so
            // index 0 of those arrays is never read here.
            for (int i = 1; i < 5; i++) {
                if (multi_common.IsSectionActive("Rotate", i)) {
                    if (GSV("Rotate_Selected_Text", i) == "TF") {
                        string fullPath = GSV("Rotate_TranslationFileFullPath", i);
                        if (string.IsNullOrWhiteSpace(fullPath)) {
                            SSV("Rotate_TranslationFileFilename", i, "<span class='ts-selectfile'>Click to select a file...</span>");
                        } else {
                            // The null-conditional with "?? false" sends a slot that has no
                            // TranslationFiles entry to the not-found branch, not to an exception.
                            if (multi_common.TranslationFiles[i]?.File.IsFound ?? false) {
                                // File found but its parsed steps are not OK: the warning tooltip
                                // below shows Steps.Tooltip in place of the full path.
                                if (multi_common.TranslationFiles[i]?.Steps.FileOK ?? false) {
                                    SSV("Rotate_TranslationFileFilename", i, "<div class='tooltip-container'><img class='tsok'><b>" + System.IO.Path.GetFileName(fullPath) + "</b><div class='tooltip-content'>" + fullPath + "</div></div>");
                                } else {
                                    SSV("Rotate_TranslationFileFilename", i, "<div class='tooltip-container-fast'><img class='tswarning'><b>" + System.IO.Path.GetFileName(fullPath) + "</b><div class='tooltip-content'>" + multi_common.TranslationFiles[i]?.Steps.Tooltip + "</div></div>");
                                }
                            } else {
                                // The log message reads the current display label property, not
                                // the full path that the label below is built from.
                                MyLogger.Log(TracingLevel.WARN, $"MultiMCU:TransactionFile [{Connection.ContextId} Translation file '{GSV("Rotate_TranslationFileFilename", i)}' could not be found]");
                                SSV("Rotate_TranslationFileFilename", i, "<div class='tooltip-container-fast'><img class='tswarning'><b>" + System.IO.Path.GetFileName(fullPath) + "</b><div class='tooltip-content'>File not found.<br/>" + fullPath + "</div></div>");
                            }
                        }
                    }
                }
                // Checked separately from the Rotate block above, so one slot can get labels for
                // both sections in the same pass.
                if (multi_common.IsSectionActive("RotateWP", i)) {
                    if (GSV("RotateWP_Selected_Text", i) == "TF") {
                        string fullPath = GSV("RotateWP_TranslationFileFullPath", i);
                        if (string.IsNullOrWhiteSpace(fullPath)) {
                            SSV("RotateWP_TranslationFileFilename", i, "<span class='ts-selectfile'>Click to select a file...</span>");
                        } else {
                            if (multi_common.TranslationFilesWP[i]?.File.IsFound ?? false) {
                                if (multi_common.TranslationFilesWP[i]?.Steps.FileOK ?? false) {
                                    SSV("RotateWP_TranslationFileFilename", i, "<div class='tooltip-container'><img class='tsok'><b>" + System.IO.Path.GetFileName(fullPath) + "</b><div class='tooltip-content'>" + fullPath + "</div></div>");
                                } else {
                                    SSV("RotateWP_TranslationFileFilename", i, "<div class='tooltip-container-fast'><img class='tswarning'><b>" + System.IO.Path.GetFileName(fullPath) + "</b><div class='tooltip-content'>" + multi_common.TranslationFilesWP[i]?.Steps.Tooltip + "</div></div>");
                                }
                            } else {
                                MyLogger.Log(TracingLevel.WARN, $"MultiMCU:TransactionFile [{Connection.ContextId} Translation file '{GSV("Rotate_TranslationFileFilename", i)}' could not be found]");
                                SSV("RotateWP_TranslationFileFilename", i, "<div class='tooltip-container-fast'><img class='tswarning'><b>" + System.IO.Path.GetFileName(fullPath) + "</b><div class='tooltip-content'>File not found.<br/>" + fullPath + "</div></div>");
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Rebuilds the MIDI input dropdown for this device. Entries are the enumerated input port
        /// names, trimmed and sorted by name, with the NoMidiInput entry always first. Ports that
        /// another device already uses are marked disabled, not removed. The stored selection is
        /// appended as an extra entry when it is not among the enumerated ports.
        /// </summary>
        private void PrepareMidiInPort() {
            settings.MidiInPort = MidiController.Instance.GetMidiInPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim())).OrderBy(x => x.InternalName).ToList();
            // Inserted after sorting, so the no-input entry stays at index 0 whatever the port
            // names are.
            settings.MidiInPort.Insert(0, new DisplayMidiItem(MidiController.NoMidiInput, MidiController.NoMidiInput));
            // The selection comes from the global per-device port assignment for this device
            // number, not from the action's own settings.
            settings.selectedMidiInPort = GlobalSettings.globalSettings.GetMCUPorts(multi_common.iDeviceNr)?.InPort;

            // Every other MCU device disables the entries matching both its input and its output
            // port name. For example, if device 2 uses "X" as its output and "X" also appears
            // among the inputs, "X" is greyed out in this device's input list.
            foreach (var item in MCUDeviceController.Instance.Devices) {
                if (item.DeviceNr != multi_common.iDeviceNr) {
                    GlobalMCUItem g = GlobalSettings.globalSettings.GetMCUPorts(item.DeviceNr);
                    if (g.InPort != MidiController.NoMidiInput) {
                        DisplayMidiItem? di = settings.MidiInPort.Where(l => l.InternalName == g.InPort).FirstOrDefault();
                        if (di != null) di.Disabled = true;
                    }
                    if (g.OutPort != MidiController.NoMidiOutput) {
                        DisplayMidiItem? di = settings.MidiInPort.Where(l => l.InternalName == g.OutPort).FirstOrDefault();
                        if (di != null) di.Disabled = true;
                    }
                }
            }

            // Trimmed comparison, so a stored name that differs only by surrounding spaces still
            // counts as present. If it is absent, an entry with that name plus
            // Tools.MissingPortSuffix is added, so the saved choice stays visible in the dropdown
            // even though the port is not currently available.
            if (!settings.MidiInPort.Where(m => m.InternalName.Trim() == settings.selectedMidiInPort!.Trim())!.Any()) {
                settings.MidiInPort.Add(new DisplayMidiItem(settings.selectedMidiInPort!, settings.selectedMidiInPort! + Tools.MissingPortSuffix(settings.selectedMidiInPort!)));
            }
        }

        /// <summary>
        /// Output counterpart of PrepareMidiInPort. It builds the list from the enumerated output
        /// ports, puts NoMidiOutput first, disables ports that other devices use, and appends the
        /// stored output selection when it is missing.
        /// </summary>
        private void PrepareMidiOutPort() {
            settings.MidiOutPort = MidiController.Instance.GetMidiOutPorts().Select(x => new DisplayMidiItem(x.Trim(), x.Trim())).OrderBy(x => x.InternalName).ToList();
            settings.MidiOutPort.Insert(0, new DisplayMidiItem(MidiController.NoMidiOutput, MidiController.NoMidiOutput));
            settings.selectedMidiOutPort = GlobalSettings.globalSettings.GetMCUPorts(multi_common.iDeviceNr)?.OutPort;

            // The checks here mirror the input method: another device's output name and its input
            // name each disable a same-named output entry.
            foreach (var item in MCUDeviceController.Instance.Devices) {
                if (item.DeviceNr != multi_common.iDeviceNr) {
                    GlobalMCUItem g = GlobalSettings.globalSettings.GetMCUPorts(item.DeviceNr);
                    if (g.OutPort != MidiController.NoMidiOutput) {
                        DisplayMidiItem? di = settings.MidiOutPort.Where(l => l.InternalName == g.OutPort).FirstOrDefault();
                        if (di != null) di.Disabled = true;
                    }
                    if (g.InPort != MidiController.NoMidiInput) {
                        DisplayMidiItem? di = settings.MidiOutPort.Where(l => l.InternalName == g.InPort).FirstOrDefault();
                        if (di != null) di.Disabled = true;
                    }
                }
            }

            // Unlike the input method, this comparison is not trimmed, so a stored name with extra
            // spaces is treated as missing and gets appended with the suffix.
            if (!settings.MidiOutPort.Where(m => m.InternalName == settings.selectedMidiOutPort)!.Any()) {
                settings.MidiOutPort.Add(new DisplayMidiItem(settings.selectedMidiOutPort!, settings.selectedMidiOutPort! + Tools.MissingPortSuffix(settings.selectedMidiOutPort!)));
            }
        }

        /// <summary>
        /// Reverses SaveDynamicData. Each settings list is replaced only when its Saved* field is
        /// not null. A field that was never saved leaves whatever settings currently holds,
        /// including the empty lists SaveDynamicData put there.
        /// </summary>
        private void RestoreDynamicData() {
            if (SavedMidiInPort != null) settings.MidiInPort = SavedMidiInPort;
            if (SavedMidiOutPort != null) settings.MidiOutPort = SavedMidiOutPort;
            if (SavedDeviceNumber != null) settings.DeviceNumber = SavedDeviceNumber;
            if (SavedLayout != null) settings.layout = SavedLayout;
            if (SavedRotateText_1 != null) settings.Rotate_Text_1 = SavedRotateText_1;
            if (SavedRotateText_2 != null) settings.Rotate_Text_2 = SavedRotateText_2;
            if (SavedRotateText_3 != null) settings.Rotate_Text_3 = SavedRotateText_3;
            if (SavedRotateText_4 != null) settings.Rotate_Text_4 = SavedRotateText_4;
            if (SavedRotateFader1 != null) settings.Rotate_Fader_Type_1 = SavedRotateFader1;
            if (SavedRotateFader2 != null) settings.Rotate_Fader_Type_2 = SavedRotateFader2;
            if (SavedRotateFader3 != null) settings.Rotate_Fader_Type_3 = SavedRotateFader3;
            if (SavedRotateFader4 != null) settings.Rotate_Fader_Type_4 = SavedRotateFader4;
            if (SavedRotateVpot1 != null) settings.Rotate_Knob_Type_1 = SavedRotateVpot1;
            if (SavedRotateVpot2 != null) settings.Rotate_Knob_Type_2 = SavedRotateVpot2;
            if (SavedRotateVpot3 != null) settings.Rotate_Knob_Type_3 = SavedRotateVpot3;
            if (SavedRotateVpot4 != null) settings.Rotate_Knob_Type_4 = SavedRotateVpot4;
            if (SavedPressArea1 != null) settings.Press_Area_1 = SavedPressArea1;
            if (SavedPressArea2 != null) settings.Press_Area_2 = SavedPressArea2;
            if (SavedPressArea3 != null) settings.Press_Area_3 = SavedPressArea3;
            if (SavedPressArea4 != null) settings.Press_Area_4 = SavedPressArea4;
            if (SavedPressFunction1 != null) settings.Press_Function_1 = SavedPressFunction1;
            if (SavedPressFunction2 != null) settings.Press_Function_2 = SavedPressFunction2;
            if (SavedPressFunction3 != null) settings.Press_Function_3 = SavedPressFunction3;
            if (SavedPressFunction4 != null) settings.Press_Function_4 = SavedPressFunction4;
            if (SavedTapArea1 != null) settings.Tap_Area_1 = SavedTapArea1;
            if (SavedTapArea2 != null) settings.Tap_Area_2 = SavedTapArea2;
            if (SavedTapArea3 != null) settings.Tap_Area_3 = SavedTapArea3;
            if (SavedTapArea4 != null) settings.Tap_Area_4 = SavedTapArea4;
            if (SavedTapFunction1 != null) settings.Tap_Function_1 = SavedTapFunction1;
            if (SavedTapFunction2 != null) settings.Tap_Function_2 = SavedTapFunction2;
            if (SavedTapFunction3 != null) settings.Tap_Function_3 = SavedTapFunction3;
            if (SavedTapFunction4 != null) settings.Tap_Function_4 = SavedTapFunction4;
            if (SavedRotateArea1 != null) settings.Rotate_Area_1 = SavedRotateArea1;
            if (SavedRotateArea2 != null) settings.Rotate_Area_2 = SavedRotateArea2;
            if (SavedRotateArea3 != null) settings.Rotate_Area_3 = SavedRotateArea3;
            if (SavedRotateArea4 != null) settings.Rotate_Area_4 = SavedRotateArea4;
            if (SavedRotateFunction1 != null) settings.Rotate_Function_1 = SavedRotateFunction1;
            if (SavedRotateFunction2 != null) settings.Rotate_Function_2 = SavedRotateFunction2;
            if (SavedRotateFunction3 != null) settings.Rotate_Function_3 = SavedRotateFunction3;
            if (SavedRotateFunction4 != null) settings.Rotate_Function_4 = SavedRotateFunction4;
            if (SavedRotateWPArea1 != null) settings.RotateWP_Area_1 = SavedRotateWPArea1;
            if (SavedRotateWPArea2 != null) settings.RotateWP_Area_2 = SavedRotateWPArea2;
            if (SavedRotateWPArea3 != null) settings.RotateWP_Area_3 = SavedRotateWPArea3;
            if (SavedRotateWPArea4 != null) settings.RotateWP_Area_4 = SavedRotateWPArea4;
            if (SavedRotateWPFunction1 != null) settings.RotateWP_Function_1 = SavedRotateWPFunction1;
            if (SavedRotateWPFunction2 != null) settings.RotateWP_Function_2 = SavedRotateWPFunction2;
            if (SavedRotateWPFunction3 != null) settings.RotateWP_Function_3 = SavedRotateWPFunction3;
            if (SavedRotateWPFunction4 != null) settings.RotateWP_Function_4 = SavedRotateWPFunction4;
            if (SavedRotateWPText_1 != null) settings.RotateWP_Text_1 = SavedRotateWPText_1;
            if (SavedRotateWPText_2 != null) settings.RotateWP_Text_2 = SavedRotateWPText_2;
            if (SavedRotateWPText_3 != null) settings.RotateWP_Text_3 = SavedRotateWPText_3;
            if (SavedRotateWPText_4 != null) settings.RotateWP_Text_4 = SavedRotateWPText_4;

            // Translation-file labels are written back only when the saved label has text, so a
            // blank saved label keeps the current label.
            for (int i = 1; i < 5; i++) {
                if (!string.IsNullOrWhiteSpace(SavedTranslationFiles[i])) SSV("Rotate_TranslationFileFilename", i, SavedTranslationFiles[i]);
                if (!string.IsNullOrWhiteSpace(SavedTranslationFilesWP[i])) SSV("RotateWP_TranslationFileFilename", i, SavedTranslationFilesWP[i]);
            }
        }

        /// <summary>
        /// Moves every dropdown list reference from settings into its Saved* field, then gives
        /// settings new empty lists. Saving has to come first: if the lists were cleared first, the
        /// Saved* fields would capture the empty lists and RestoreDynamicData would have nothing to
        /// bring back. The translation-file labels are saved but are not cleared in settings.
        /// </summary>
        private void SaveDynamicData() {
            // The debug trace is only written when level-2 logging is enabled.
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:SaveDynamicData [{Connection?.ContextId} {LogSpec()}]");
            SavedMidiInPort = settings.MidiInPort;
            SavedMidiOutPort = settings.MidiOutPort;
            SavedDeviceNumber = settings.DeviceNumber;
            SavedLayout = settings.layout;
            // Labels for both sections in slots 1 to 4 go into the arrays that RestoreDynamicData
            // reads back by the same index.
            for (int i = 1; i < 5; i++) {
                SavedTranslationFiles[i] = GSV("Rotate_TranslationFileFilename", i);
                SavedTranslationFilesWP[i] = GSV("RotateWP_TranslationFileFilename", i);
            }
            SavedRotateText_1 = settings.Rotate_Text_1;
            SavedRotateText_2 = settings.Rotate_Text_2;
            SavedRotateText_3 = settings.Rotate_Text_3;
            SavedRotateText_4 = settings.Rotate_Text_4;
            SavedRotateFader1 = settings.Rotate_Fader_Type_1;
            SavedRotateFader2 = settings.Rotate_Fader_Type_2;
            SavedRotateFader3 = settings.Rotate_Fader_Type_3;
            SavedRotateFader4 = settings.Rotate_Fader_Type_4;
            SavedRotateVpot1 = settings.Rotate_Knob_Type_1;
            SavedRotateVpot2 = settings.Rotate_Knob_Type_2;
            SavedRotateVpot3 = settings.Rotate_Knob_Type_3;
            SavedRotateVpot4 = settings.Rotate_Knob_Type_4;
            SavedPressArea1 = settings.Press_Area_1;
            SavedPressArea2 = settings.Press_Area_2;
            SavedPressArea3 = settings.Press_Area_3;
            SavedPressArea4 = settings.Press_Area_4;
            SavedPressFunction1 = settings.Press_Function_1;
            SavedPressFunction2 = settings.Press_Function_2;
            SavedPressFunction3 = settings.Press_Function_3;
            SavedPressFunction4 = settings.Press_Function_4;
            SavedTapArea1 = settings.Tap_Area_1;
            SavedTapArea2 = settings.Tap_Area_2;
            SavedTapArea3 = settings.Tap_Area_3;
            SavedTapArea4 = settings.Tap_Area_4;
            SavedTapFunction1 = settings.Tap_Function_1;
            SavedTapFunction2 = settings.Tap_Function_2;
            SavedTapFunction3 = settings.Tap_Function_3;
            SavedTapFunction4 = settings.Tap_Function_4;
            SavedRotateArea1 = settings.Rotate_Area_1;
            SavedRotateArea2 = settings.Rotate_Area_2;
            SavedRotateArea3 = settings.Rotate_Area_3;
            SavedRotateArea4 = settings.Rotate_Area_4;
            SavedRotateFunction1 = settings.Rotate_Function_1;
            SavedRotateFunction2 = settings.Rotate_Function_2;
            SavedRotateFunction3 = settings.Rotate_Function_3;
            SavedRotateFunction4 = settings.Rotate_Function_4;
            SavedRotateWPArea1 = settings.RotateWP_Area_1;
            SavedRotateWPArea2 = settings.RotateWP_Area_2;
            SavedRotateWPArea3 = settings.RotateWP_Area_3;
            SavedRotateWPArea4 = settings.RotateWP_Area_4;
            SavedRotateWPFunction1 = settings.RotateWP_Function_1;
            SavedRotateWPFunction2 = settings.RotateWP_Function_2;
            SavedRotateWPFunction3 = settings.RotateWP_Function_3;
            SavedRotateWPFunction4 = settings.RotateWP_Function_4;
            SavedRotateWPText_1 = settings.RotateWP_Text_1;
            SavedRotateWPText_2 = settings.RotateWP_Text_2;
            SavedRotateWPText_3 = settings.RotateWP_Text_3;
            SavedRotateWPText_4 = settings.RotateWP_Text_4;
            // Assigning new lists breaks the link between settings and the saved lists, because
            // assigning a List copies the reference. The Saved* fields keep the original contents.
            settings.MidiInPort = new List<DisplayMidiItem>();
            settings.MidiOutPort = new List<DisplayMidiItem>();
            settings.DeviceNumber = new List<DisplayMidiItem>();
            settings.layout = new List<DisplayMidiItem>();
            settings.Rotate_Text_1 = new List<DisplayMidiItem>();
            settings.Rotate_Text_2 = new List<DisplayMidiItem>();
            settings.Rotate_Text_3 = new List<DisplayMidiItem>();
            settings.Rotate_Text_4 = new List<DisplayMidiItem>();
            settings.Rotate_Fader_Type_1 = new List<DisplayMidiItem>();
            settings.Rotate_Fader_Type_2 = new List<DisplayMidiItem>();
            settings.Rotate_Fader_Type_3 = new List<DisplayMidiItem>();
            settings.Rotate_Fader_Type_4 = new List<DisplayMidiItem>();
            settings.Rotate_Knob_Type_1 = new List<DisplayMidiItem>();
            settings.Rotate_Knob_Type_2 = new List<DisplayMidiItem>();
            settings.Rotate_Knob_Type_3 = new List<DisplayMidiItem>();
            settings.Rotate_Knob_Type_4 = new List<DisplayMidiItem>();
            settings.Press_Area_1 = new List<DisplayMidiItem>();
            settings.Press_Area_2 = new List<DisplayMidiItem>();
            settings.Press_Area_3 = new List<DisplayMidiItem>();
            settings.Press_Area_4 = new List<DisplayMidiItem>();
            settings.Press_Function_1 = new List<DisplayMidiItem>();
            settings.Press_Function_2 = new List<DisplayMidiItem>();
            settings.Press_Function_3 = new List<DisplayMidiItem>();
            settings.Press_Function_4 = new List<DisplayMidiItem>();
            settings.Tap_Area_1 = new List<DisplayMidiItem>();
            settings.Tap_Area_2 = new List<DisplayMidiItem>();
            settings.Tap_Area_3 = new List<DisplayMidiItem>();
            settings.Tap_Area_4 = new List<DisplayMidiItem>();
            settings.Tap_Function_1 = new List<DisplayMidiItem>();
            settings.Tap_Function_2 = new List<DisplayMidiItem>();
            settings.Tap_Function_3 = new List<DisplayMidiItem>();
            settings.Tap_Function_4 = new List<DisplayMidiItem>();
            settings.Rotate_Area_1 = new List<DisplayMidiItem>();
            settings.Rotate_Area_2 = new List<DisplayMidiItem>();
            settings.Rotate_Area_3 = new List<DisplayMidiItem>();
            settings.Rotate_Area_4 = new List<DisplayMidiItem>();
            settings.Rotate_Function_1 = new List<DisplayMidiItem>();
            settings.Rotate_Function_2 = new List<DisplayMidiItem>();
            settings.Rotate_Function_3 = new List<DisplayMidiItem>();
            settings.Rotate_Function_4 = new List<DisplayMidiItem>();
            settings.RotateWP_Area_1 = new List<DisplayMidiItem>();
            settings.RotateWP_Area_2 = new List<DisplayMidiItem>();
            settings.RotateWP_Area_3 = new List<DisplayMidiItem>();
            settings.RotateWP_Area_4 = new List<DisplayMidiItem>();
            settings.RotateWP_Function_1 = new List<DisplayMidiItem>();
            settings.RotateWP_Function_2 = new List<DisplayMidiItem>();
            settings.RotateWP_Function_3 = new List<DisplayMidiItem>();
            settings.RotateWP_Function_4 = new List<DisplayMidiItem>();
            settings.RotateWP_Text_1 = new List<DisplayMidiItem>();
            settings.RotateWP_Text_2 = new List<DisplayMidiItem>();
            settings.RotateWP_Text_3 = new List<DisplayMidiItem>();
            settings.RotateWP_Text_4 = new List<DisplayMidiItem>();
        }

        /// <summary>
        /// Computes every visibility flag the property inspector uses: the update notice,
        /// item-selection options, and per-slot flags for the Rotate, RotateWP, Press and Tap
        /// sections. A flag is only written in the branch that handles it. For example, choosing
        /// "None" for Rotate sets only Rotate_ShowProperties, and the other Rotate flags keep their
        /// earlier values.
        /// </summary>
        private void ShowHideThings() {
            settings.ShowNewVersionMessage = GlobalSettings.CheckIfUpdatedVersionIsAvailable(CurrentVersion, out string versionMessage);
            // When no update is available the message is cleared, so the text from an earlier
            // check is not shown.
            settings.versionMessage = settings.ShowNewVersionMessage ? versionMessage : string.Empty;

            settings.showItemSelectionTime = settings.selectedItemSelection == "Rotate";
            settings.showItemSelectionPressComment = settings.selectedItemSelection == "Press";
            settings.ShowExpandButton = !settings.KeepSingleSectionOpen;
            for (int i = 1; i < 5; i++) {
                // RotateWP counts as overridden only when item selection is "Rotate" and
                // ItemSelectionTime is 0. With a non-zero time the RotateWP section stays visible.
                SBV("RotateWP_ShowOverridden", i, (settings.selectedItemSelection == "Rotate") && (ItemSelectionTime == 0));
                // This reads back the flag set on the previous line, so the two calls must stay in
                // this order. The same holds for the Press pair below.
                SBV("RotateWP_ShowSection", i, !GBV("RotateWP_ShowOverridden", i));

                SBV("Press_ShowOverridden", i, settings.selectedItemSelection == "Press");
                SBV("Press_ShowSection", i, !GBV("Press_ShowOverridden", i));

                // Any area other than "None" shows the properties and sets the vpot or fader flags
                // from the type of the slot's Rotate section.
                switch (GSV("Rotate_selectedArea", i)) {
                    case "None":
                        SBV("Rotate_ShowProperties", i, false);
                        break;
                    default:
                        SBV("Rotate_ShowProperties", i, true);
                        SBV("Rotate_ShowSingleStep", i, multi_common.IsVPot("Rotate", i));
                        SBV("Rotate_ShowSpanStep", i, multi_common.IsFader("Rotate", i));
                        SBV("Rotate_Knob_Show", i, multi_common.IsVPot("Rotate", i));
                        SBV("Rotate_Fader_Show", i, multi_common.IsFader("Rotate", i));
                        SBV("Rotate_ShowTitle_Background", i, multi_common.IsFader("Rotate", i));
                        SBV("Rotate_ShowValue_Background", i, multi_common.IsFader("Rotate", i));
                        SBV("Rotate_Fader_Show_AvoidCollision", i, multi_common.IsFader("Rotate", i));
                        SBV("Rotate_ShowTranslationFile", i, GSV("Rotate_Selected_Text", i) == "TF");
                        // The value field is hidden when the slot's Rotate command is a pair.
                        SBV("Rotate_ShowValue", i, !multi_common.IsPair(multi_common.RotateCommand[i], i));
                        // The VU checkbox depends on the chosen fader's images as well as the
                        // section type; see CanShowVU.
                        SBV("Rotate_ShowVUCheckbox", i, CanShowVU(i));
                        SBV("Rotate_ShowSendFaderTouch", i, multi_common.IsFader("Rotate", i));
                        // Mute image options are set only for a fader with mute-state display on
                        // and a fader type that resolves. Otherwise these two flags keep their
                        // previous values.
                        if (multi_common.IsFader("Rotate", i)) {
                            if (GBV("Rotate_MuteStateDisplay", i)) {
                                var fader = FaderV2.FaderFileController.GetItem(GSV("Rotate_Fader_Selected_Type", i));
                                if (fader != null) {
                                    // Each option is offered only when the fader defines a muted
                                    // image that differs from its normal one. Two equal
                                    // references, for example the same file name in both fields,
                                    // hide the option.
                                    SBV("Rotate_ShowMuteBackground", i, fader.BackgroundImage_Dial_Muted != fader.BackgroundImage_Dial);
                                    SBV("Rotate_ShowMuteHandle", i, fader.HandleImage_Dial_Muted != fader.HandleImage_Dial);
                                }
                            }
                        }
                        break;
                }

                // "None" clears all eight RotateWP flags. "Same" shows only the single-step
                // option, and only when the slot's Rotate section is a vpot or a fader. Any other
                // area shows the function selector and derives the rest from the RotateWP command.
                switch (GSV("RotateWP_selectedArea", i)) {
                    case "None":
                        SBV("RotateWP_ShowFunction", i, false);
                        SBV("RotateWP_ShowSpanStep", i, false);
                        SBV("RotateWP_ShowSingleStep", i, false);
                        SBV("RotateWP_ShowValue", i, false);
                        SBV("RotateWP_ShowSameWarning", i, false);
                        SBV("RotateWP_ShowTranslationFile", i, false);
                        SBV("RotateWP_ShowDeselectTrack", i, false);
                        SBV("RotateWP_ShowSendFaderTouch", i, false);
                        break;
                    case "Same":
                        SBV("RotateWP_ShowFunction", i, false);
                        SBV("RotateWP_ShowSpanStep", i, false);
                        SBV("RotateWP_ShowSingleStep", i, multi_common.IsVPotOrFader("Rotate", i));
                        SBV("RotateWP_ShowValue", i, false);
                        SBV("RotateWP_ShowSameWarning", i, false);
                        SBV("RotateWP_ShowTranslationFile", i, false);
                        SBV("RotateWP_ShowDeselectTrack", i, false);
                        SBV("RotateWP_ShowSendFaderTouch", i, false);
                        break;
                    default:
                        SBV("RotateWP_ShowFunction", i, true);
                        // True when IsUniqueWP fails for the slot. The same-warning is then shown
                        // and every dependent option below is forced off.
                        bool isAfixedWithoutCondition = !multi_common.IsUniqueWP(i);
                        SBV("RotateWP_ShowSameWarning", i, isAfixedWithoutCondition);
                        SBV("RotateWP_ShowSpanStep", i, isAfixedWithoutCondition ? false : multi_common.IsFader("RotateWP", i));
                        SBV("RotateWP_ShowSingleStep", i, isAfixedWithoutCondition ? false : multi_common.IsVPot("RotateWP", i));
                        SBV("RotateWP_ShowValue", i, isAfixedWithoutCondition ? false : !multi_common.IsPair(multi_common.RotateWPCommand[i], i));
                        SBV("RotateWP_ShowTranslationFile", i, isAfixedWithoutCondition ? false : GSV("RotateWP_Selected_Text", i) == "TF");
                        // The deselect-track option appears only for the command ID
                        // "Ch.SelectedSelPlusMinus"; a null command hides it.
                        SBV("RotateWP_ShowDeselectTrack", i, isAfixedWithoutCondition ? false : multi_common.RotateWPCommand[i]?.ID == "Ch.SelectedSelPlusMinus");
                        // This flag is not gated by the same-warning condition, so a fader keeps
                        // its send-fader-touch option even while the warning is shown.
                        SBV("RotateWP_ShowSendFaderTouch", i, multi_common.IsFader("RotateWP", i));
                        break;
                }

                // For Press, "None" hides the properties. Otherwise the state-icon buttons follow
                // the Press_ShowStateIcon setting, and deselect-track shows when the command ID is
                // in SelectionSwitches. A null command passes null to Contains.
                switch (GSV("Press_selectedArea", i)) {
                    case "None":
                        SBV("Press_ShowProperties", i, false);
                        break;
                    default:
                        SBV("Press_ShowProperties", i, true);
                        SBV("Press_ShowStateIconButtons", i, GBV("Press_ShowStateIcon", i));
                        SBV("Press_ShowDeselectTrack", i, SelectionSwitches.Contains(multi_common.PressCommand[i]?.ID ?? null));
                        break;
                }
                // Same rules as the Press block, applied to the Tap section and TapCommand.
                switch (GSV("Tap_selectedArea", i)) {
                    case "None":
                        SBV("Tap_ShowProperties", i, false);
                        break;
                    default:
                        SBV("Tap_ShowProperties", i, true);
                        SBV("Tap_ShowStateIconButtons", i, GBV("Tap_ShowStateIcon", i));
                        SBV("Tap_ShowDeselectTrack", i, SelectionSwitches.Contains(multi_common.TapCommand[i]?.ID ?? null));
                        break;
                }
            }
        }
        /// <summary>
        /// The VU checkbox is offered only when the slot's Rotate section is a fader, its command
        /// is not "Ma.Fader", and the selected fader type resolves and has a non-blank
        /// VUImage_Dial. Each failing check returns false, and so does a fader type that is not
        /// found.
        /// </summary>
        private bool CanShowVU(int idx) {
            if (!multi_common.IsFader("Rotate", idx)) return false;
            if (multi_common.RotateCommand[idx]?.ID == "Ma.Fader") return false;
            FaderItem? fader = FaderV2.FaderFileController.GetItem(GSV("Rotate_Fader_Selected_Type", idx));
            if (fader != null)
            {
                return !string.IsNullOrWhiteSpace(fader.VUImage_Dial);
            }
            return false;
        }
        /// <summary>
        /// Reads the string setting named "{prop}_{idx}" by reflection. For example,
        /// GSV("Rotate_selectedArea", 3) returns the value of Rotate_selectedArea_3. For a name
        /// with no such property, GetProperty returns null and the following call throws; that
        /// exception is caught, logged, and an empty string is returned.
        /// </summary>
        private string GSV(string prop, int idx) {
            try {
                Type t = typeof(PluginSettings_MultiMCU);
                var propertyInfo = t.GetProperty($"{prop}_{idx}");
                // The "as string" cast yields null when the named property exists but is not a
                // string, such as one of the list properties. In that case null is returned rather
                // than an empty string.
                string? v = propertyInfo!.GetValue(settings, null) as string;
                return v!;
            } catch (Exception) {
                MyLogger.Log(TracingLevel.ERROR, $"MultiMCU:GSV [{connection.ContextId} Unknown property: {prop}_{idx}]");
                return string.Empty;
            }
        }
    }
}
