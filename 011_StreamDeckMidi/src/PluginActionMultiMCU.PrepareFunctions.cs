/*
 * Builds the option lists behind the action's property dropdowns and reconciles every stored
 * selection with the list it belongs to. PrepareDropDowns is the entry point: after the port,
 * display, value, device and layout lists it fills the area lists and then the function lists for
 * the Rotate, RotateWP, Press and Tap sections. Area and function lists are derived from the
 * commands of multi_common.SelectedLayoutFile, filtered by button type, by area and by the
 * excluded sets. Each builder reads stored values with GSV for a section key and slot index,
 * writes corrected values back with SSV, and hands the finished list to SL. When a stored
 * selection is not in the new list, a "(Not found)" entry is appended so the selection stays
 * visible instead of being dropped.
 */
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;
using StreamDeck_Midi.FaderV2;
using StreamDeckLogger;
using System.Collections.Generic;
using System.Linq;

namespace StreamDeck_Midi
{
    public partial class PluginActionMultiMCU : EncoderBase
    {
        /// <summary>
        /// Fills slot idx's Rotate function list with the Fader and Rotary commands whose Area
        /// equals newArea, sorted by display name. The stored selection is then resolved in three
        /// steps: exact ID match, then the same ID rewritten from oldArea to newArea, then either
        /// the first list entry (forceFirstAvailable) or a "(Not found)" placeholder.
        /// </summary>
        private void PrepareRotateFunctionDropdown(string selectedItem, string oldArea, string newArea, bool forceFirstAvailable, int idx)
        {
            // With no layout file selected the list stays empty, so any stored selection falls
            // through to the fallback branch below.
            List<DisplayMidiItem> items = new List<DisplayMidiItem>();
            if (multi_common.SelectedLayoutFile != null)
            {
                // The area filter runs after the type filter, so only Fader and Rotary commands of
                // the chosen area remain.
                var commands = multi_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.ButtonType == MCUButtonCommand.eButtonType.Fader || x.ButtonType == MCUButtonCommand.eButtonType.Rotary).ToList().Where(m => m.Area == newArea).ToList();
                // The command ID becomes the internal name that is stored, and the command Name
                // becomes the label; sorting by Name decides which entry counts as first further
                // down.
                items = commands.Select(c => new DisplayMidiItem(c.ID, c.Name, "")).OrderBy(x => x.Name).ToList();
            }

            // Exact match of the stored command ID against the freshly built list; FirstOrDefault
            // yields null when the area changed or the layout no longer has that command.
            var item = items.Where(m => m.InternalName == this.GSV("Rotate_Selected_Command_Type", idx)).FirstOrDefault();
            if (item == null)
            {
                /* Try to find a match with the same command in a new area name */
                if (!string.IsNullOrWhiteSpace(oldArea) && !string.IsNullOrWhiteSpace(newArea) && !string.IsNullOrWhiteSpace(selectedItem))
                {
                    // Replace rewrites every occurrence of the old area text, e.g. selectedItem
                    // "Ch.1LCD" with oldArea "Ch.1" and newArea "Ch.2" becomes "Ch.2LCD", which
                    // lets the same function follow the user to another channel strip.
                    string newsel = selectedItem.Replace(oldArea, newArea);
                    item = items.Where(m => m.InternalName == newsel).FirstOrDefault();
                }
            }
            if (item == null)
            {
                if (forceFirstAvailable)
                {
                    // Picks the alphabetically first command name, because the list was ordered by
                    // Name.
                    item = items.FirstOrDefault();
                    if (item != null)
                    {
                        // Both the ID and its label are stored so the label can be shown later
                        // even if the command is missing from a future list.
                        this.SSV("Rotate_Selected_Command_Type", idx, item.InternalName);
                        this.SSV("Rotate_Selected_Command_TypeName", idx, item.Name);
                    }
                    else this.SSV("Rotate_Selected_Command_Type", idx, "");
                }
                else
                {
                    // Keeps the stored ID as a selectable entry, appended after the sorted items,
                    // and labels it with the stored name plus "(Not found)", so nothing is
                    // overwritten when the layout or area does not offer it.
                    items.Add(new DisplayMidiItem(this.GSV("Rotate_Selected_Command_Type", idx), this.GSV("Rotate_Selected_Command_TypeName", idx) + " (Not found)", ""));
                }
            }
            else
            {
                // Re-storing a matched item persists the result of the area rewrite and refreshes
                // the label from the layout.
                this.SSV("Rotate_Selected_Command_Type", idx, item.InternalName);
                this.SSV("Rotate_Selected_Command_TypeName", idx, item.Name);
            }

            this.SL("Rotate_Function", idx, items);
        }

        /// <summary>
        /// Rebuilds the RotateWP function list of slots 1 to 4, each against the area currently
        /// stored for that slot, so oldArea and newArea are the same and no fallback to the first
        /// entry is forced.
        /// </summary>
        private void PrepareRotateWPFunctionDropdowns(string selectedItem = "", bool forceFirstAvailable = false)
        {
            for (int i = 1; i < 5; i++)
            {
                string olrarea = this.GSV("RotateWP_selectedArea", i);
                PrepareRotateWPFunctionDropdown("", olrarea, olrarea, false, i);
            }
        }

        /// <summary>
        /// Same resolution as the Rotate builder, under the RotateWP keys, except that commands of
        /// type Pair are accepted besides Fader and Rotary.
        /// </summary>
        private void PrepareRotateWPFunctionDropdown(string selectedItem, string oldArea, string newArea, bool forceFirstAvailable, int idx)
        {
            List<DisplayMidiItem> items = new List<DisplayMidiItem>();
            if (multi_common.SelectedLayoutFile != null)
            {
                // The Pair type is what separates this list from the plain Rotate list;
                // GetRotateAreaItems(true) offers the matching areas.
                var commands = multi_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.ButtonType == MCUButtonCommand.eButtonType.Fader || x.ButtonType == MCUButtonCommand.eButtonType.Rotary || x.ButtonType == MCUButtonCommand.eButtonType.Pair).ToList().Where(m => m.Area == newArea).ToList();
                items = commands.Select(c => new DisplayMidiItem(c.ID, c.Name, "")).OrderBy(x => x.Name).ToList();
            }

            // Matches on the stored RotateWP command ID; the Rotate keys are never consulted here.
            var item = items.Where(m => m.InternalName == this.GSV("RotateWP_Selected_Command_Type", idx)).FirstOrDefault();
            if (item == null)
            {
                /* Try to find a match with the same command in a new area name */
                if (!string.IsNullOrWhiteSpace(oldArea) && !string.IsNullOrWhiteSpace(newArea) && !string.IsNullOrWhiteSpace(selectedItem))
                {
                    // Same area rewrite as in the Rotate builder, e.g. "Ch.3LCD" moved from "Ch.3"
                    // to "Ch.5" becomes "Ch.5LCD".
                    string newsel = selectedItem.Replace(oldArea, newArea);
                    item = items.Where(m => m.InternalName == newsel).FirstOrDefault();
                }
            }
            if (item == null)
            {
                if (forceFirstAvailable)
                {
                    // The first entry by display name, since the list was sorted before the
                    // lookup.
                    item = items.FirstOrDefault();
                    if (item != null)
                    {
                        this.SSV("RotateWP_Selected_Command_Type", idx, item.InternalName);
                        this.SSV("RotateWP_Selected_Command_TypeName", idx, item.Name);
                    }
                    else this.SSV("RotateWP_Selected_Command_Type", idx, "");
                }
                else
                {
                    // The placeholder keeps the stored ID and label visible with a "(Not found)"
                    // suffix instead of clearing the setting.
                    items.Add(new DisplayMidiItem(this.GSV("RotateWP_Selected_Command_Type", idx), this.GSV("RotateWP_Selected_Command_TypeName", idx) + " (Not found)", ""));
                }
            }
            else
            {
                this.SSV("RotateWP_Selected_Command_Type", idx, item.InternalName);
                this.SSV("RotateWP_Selected_Command_TypeName", idx, item.Name);
            }

            this.SL("RotateWP_Function", idx, items);
        }


        /// <summary>
        /// Refreshes the Press function list for slots 1 to 4, passing each slot's stored command
        /// and stored area so the existing selection is kept where possible.
        /// </summary>
        private void PreparePressFunctionDropdowns()
        {
            for (int i = 1; i < 5; i++)
            {
                string olrarea = this.GSV("Press_selectedArea", i);
                PreparePressFunctionDropdown(this.GSV("Press_Selected_Command_Type", i), olrarea, olrarea, false, i);
            }
        }

        /// <summary>
        /// Same refresh for the Tap section, using the Tap keys for both the stored area and the
        /// stored command.
        /// </summary>
        private void PrepareTapFunctionDropdowns()
        {
            for (int i = 1; i < 5; i++)
            {
                string olrarea = this.GSV("Tap_selectedArea", i);
                PrepareTapFunctionDropdown(this.GSV("Tap_Selected_Command_Type", i), olrarea, olrarea, false, i);
            }
        }

        /// <summary>
        /// Press lists accept any button type of the chosen area except those in
        /// Press_ExcludedButtonTypes, and any command except the IDs in Press_ExcludedFunctions;
        /// the selection is then resolved with the same exact, rewritten-area, first-entry or "(Not
        /// found)" steps as the rotate builders.
        /// </summary>
        private void PreparePressFunctionDropdown(string selectedItem, string oldArea, string newArea, bool forceFirstAvailable, int idx)
        {
            List<DisplayMidiItem> items = new List<DisplayMidiItem>();
            if (multi_common.SelectedLayoutFile != null)
            {
                // Unlike the rotate lists, the type filter here is an exclusion list, so command
                // types that are not named in it are offered.
                var commands = multi_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.Area == newArea && !Press_ExcludedButtonTypes.Contains(x.ButtonType) && !Press_ExcludedFunctions.Contains(x.ID)).ToList();
                items = commands.Select(c => new DisplayMidiItem(c.ID, c.Name, "")).OrderBy(x => x.Name).ToList();
            }


            // Stored Press selection for slot idx looked up by ID in the filtered list.
            var item = items.Where(m => m.InternalName == this.GSV("Press_Selected_Command_Type", idx)).FirstOrDefault();

            if (item == null)
            {
                /* Try to find a match with the same command in a new area name */
                if (!string.IsNullOrWhiteSpace(oldArea) && !string.IsNullOrWhiteSpace(newArea) && !string.IsNullOrWhiteSpace(selectedItem))
                {
                    // With identical old and new areas, as passed by
                    // PreparePressFunctionDropdowns, the rewrite leaves the ID unchanged.
                    string newsel = selectedItem.Replace(oldArea, newArea);
                    item = items.Where(m => m.InternalName == newsel).FirstOrDefault();
                }
            }
            if (item == null)
            {
                if (forceFirstAvailable)
                {
                    // Only reached when forceFirstAvailable is set; an empty list stores an empty
                    // command ID and leaves the stored name as it was.
                    item = items.FirstOrDefault();
                    if (item != null)
                    {
                        this.SSV("Press_Selected_Command_Type", idx, item.InternalName);
                        this.SSV("Press_Selected_Command_TypeName", idx, item.Name);
                    }
                    else this.SSV("Press_Selected_Command_Type", idx, "");
                }
                else
                {
                    // The unresolved selection is appended as its own entry so the dropdown still
                    // shows what was chosen.
                    items.Add(new DisplayMidiItem(this.GSV("Press_Selected_Command_Type", idx), this.GSV("Press_Selected_Command_TypeName", idx) + " (Not found)", ""));
                }
            }
            else
            {
                this.SSV("Press_Selected_Command_Type", idx, item.InternalName);
                this.SSV("Press_Selected_Command_TypeName", idx, item.Name);
            }

            this.SL("Press_Function", idx, items);
        }

        /// <summary>
        /// Tap lists use exactly the same filters as Press lists, including the Press exclusion
        /// sets, and differ only in the setting keys they read and write.
        /// </summary>
        private void PrepareTapFunctionDropdown(string selectedItem, string oldArea, string newArea, bool forceFirstAvailable, int idx)
        {
            List<DisplayMidiItem> items = new List<DisplayMidiItem>();
            if (multi_common.SelectedLayoutFile != null)
            {
                // Shares Press_ExcludedButtonTypes and Press_ExcludedFunctions with the Press
                // list, so changing those sets changes both sections.
                var commands = multi_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.Area == newArea && !Press_ExcludedButtonTypes.Contains(x.ButtonType) && !Press_ExcludedFunctions.Contains(x.ID)).ToList();
                items = commands.Select(c => new DisplayMidiItem(c.ID, c.Name, "")).OrderBy(x => x.Name).ToList();
            }


            // Stored Tap command ID for slot idx, matched against the Tap list.
            var item = items.Where(m => m.InternalName == this.GSV("Tap_Selected_Command_Type", idx)).FirstOrDefault();

            if (item == null)
            {
                /* Try to find a match with the same command in a new area name */
                if (!string.IsNullOrWhiteSpace(oldArea) && !string.IsNullOrWhiteSpace(newArea) && !string.IsNullOrWhiteSpace(selectedItem))
                {
                    // Maps a command ID from the previous area to the new one, e.g. "Ch.7LCD" from
                    // "Ch.7" to "Ch.Selected" gives "Ch.SelectedLCD".
                    string newsel = selectedItem.Replace(oldArea, newArea);
                    item = items.Where(m => m.InternalName == newsel).FirstOrDefault();
                }
            }
            if (item == null)
            {
                if (forceFirstAvailable)
                {
                    // The alphabetically first command of the area becomes the selection when
                    // forcing is requested.
                    item = items.FirstOrDefault();
                    if (item != null)
                    {
                        this.SSV("Tap_Selected_Command_Type", idx, item.InternalName);
                        this.SSV("Tap_Selected_Command_TypeName", idx, item.Name);
                    }
                    else this.SSV("Tap_Selected_Command_Type", idx, "");
                }
                else
                {
                    // Placeholder entry built from the stored Tap ID and name with a "(Not found)"
                    // suffix.
                    items.Add(new DisplayMidiItem(this.GSV("Tap_Selected_Command_Type", idx), this.GSV("Tap_Selected_Command_TypeName", idx) + " (Not found)", ""));
                }
            }
            else
            {
                this.SSV("Tap_Selected_Command_Type", idx, item.InternalName);
                this.SSV("Tap_Selected_Command_TypeName", idx, item.Name);
            }

            this.SL("Tap_Function", idx, items);
        }

        /// <summary>
        /// Builds the Press area list from the distinct command areas of the layout, in order of
        /// first appearance. Channel areas are collapsed into one fixed group emitted where "Ch.1"
        /// appears; every other "Ch." area and every area in excluedAreas is skipped.
        /// </summary>
        private List<DisplayMidiItem> GetPressAreaItems()
        {
            List<DisplayMidiItem> ret = new List<DisplayMidiItem>();
            List<string> items;

            if (multi_common.SelectedLayoutFile != null)
            {
                // Distinct keeps first-occurrence order, so the layout file's command order
                // decides where the channel group lands in the list.
                items = (multi_common.SelectedLayoutFile?.GetCommands()?.Select(m => m.Area))?.Distinct()?.ToList();
                foreach (string item in items)
                {
                    // The fixed group always holds Ch.1 to Ch.8, Ch.Selected and Ch.Ma, whatever
                    // channel areas the layout actually contains; a layout without a "Ch.1" area
                    // shows no channel areas at all.
                    if (item == "Ch.1")
                    {
                        // The group is bracketed by two entries with an empty internal name and
                        // "start" and "end" as third argument.
                        ret.Add(new DisplayMidiItem("", "Channel Strips", "start"));
                        ret.Add(new DisplayMidiItem("Ch.1", "Channel 1", ""));
                        ret.Add(new DisplayMidiItem("Ch.2", "Channel 2", ""));
                        ret.Add(new DisplayMidiItem("Ch.3", "Channel 3", ""));
                        ret.Add(new DisplayMidiItem("Ch.4", "Channel 4", ""));
                        ret.Add(new DisplayMidiItem("Ch.5", "Channel 5", ""));
                        ret.Add(new DisplayMidiItem("Ch.6", "Channel 6", ""));
                        ret.Add(new DisplayMidiItem("Ch.7", "Channel 7", ""));
                        ret.Add(new DisplayMidiItem("Ch.8", "Channel 8", ""));
                        ret.Add(new DisplayMidiItem("Ch.Selected", "Selected channel", ""));
                        ret.Add(new DisplayMidiItem("Ch.Ma", "Master channel", ""));
                        ret.Add(new DisplayMidiItem("", "Channel Strips", "end"));

                    }
                    else
                    {
                        // Skipping every other "Ch." area avoids listing channels a second time
                        // after the fixed group.
                        if (item.StartsWith("Ch.") || this.excluedAreas.Contains(item)) continue;
                        ret.Add(new DisplayMidiItem(item, item, ""));
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Same grouping as GetPressAreaItems, but only areas that hold Fader or Rotary commands,
        /// plus Pair commands when includePairs is true, are considered.
        /// </summary>
        private List<DisplayMidiItem> GetRotateAreaItems(bool includePairs = false)
        {
            List<DisplayMidiItem> ret = new List<DisplayMidiItem>();
            List<string> items;

            if (multi_common.SelectedLayoutFile != null)
            {
                if (includePairs)
                    items = (multi_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.ButtonType == MCUButtonCommand.eButtonType.Fader || x.ButtonType == MCUButtonCommand.eButtonType.Rotary || x.ButtonType == MCUButtonCommand.eButtonType.Pair)?.Select(m => m.Area))?.Distinct()?.ToList();
                else
                    items = (multi_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.ButtonType == MCUButtonCommand.eButtonType.Fader || x.ButtonType == MCUButtonCommand.eButtonType.Rotary)?.Select(m => m.Area))?.Distinct()?.ToList();

                // A layout without rotary-capable commands in the channel strips produces no
                // channel group here, even if it has one in the Press list.
                foreach (string item in items)
                {
                    if (item == "Ch.1")
                    {
                        ret.Add(new DisplayMidiItem("", "Channel Strips", "start"));
                        ret.Add(new DisplayMidiItem("Ch.1", "Channel 1", ""));
                        ret.Add(new DisplayMidiItem("Ch.2", "Channel 2", ""));
                        ret.Add(new DisplayMidiItem("Ch.3", "Channel 3", ""));
                        ret.Add(new DisplayMidiItem("Ch.4", "Channel 4", ""));
                        ret.Add(new DisplayMidiItem("Ch.5", "Channel 5", ""));
                        ret.Add(new DisplayMidiItem("Ch.6", "Channel 6", ""));
                        ret.Add(new DisplayMidiItem("Ch.7", "Channel 7", ""));
                        ret.Add(new DisplayMidiItem("Ch.8", "Channel 8", ""));
                        ret.Add(new DisplayMidiItem("Ch.Selected", "Selected channel", ""));
                        ret.Add(new DisplayMidiItem("Ch.Ma", "Master channel", ""));
                        ret.Add(new DisplayMidiItem("", "Channel Strips", "end"));

                    }
                    else
                    {
                        if (item.StartsWith("Ch.") || this.excluedAreas.Contains(item)) continue;
                        ret.Add(new DisplayMidiItem(item, item, ""));
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Lazily builds and caches in excludedFunctions the command IDs that Press and Tap lists
        /// never offer: Ch.SelectedLCD, Ch.1LCD to Ch.8LCD, TRA.ScrubWheel and Ma.Fader, 11 IDs in
        /// total.
        /// </summary>
        private List<string> Press_ExcludedFunctions
        {
            get
            {
                if (excludedFunctions == null)
                {
                    excludedFunctions = new List<string>
                    {
                        "Ch.SelectedLCD"
                    };
                    // The loop runs for i from 1 to 8, adding one LCD ID per numbered channel
                    // strip.
                    for (int i = 1; i < 9; i++)
                    {
                        excludedFunctions.Add($"Ch.{i}LCD");
                    }
                    excludedFunctions.Add("TRA.ScrubWheel");
                    excludedFunctions.Add("Ma.Fader");
                }
                return excludedFunctions;
            }
        }

        /// <summary>
        /// Rebuilds every dropdown of the action. Area lists are filled before the function lists,
        /// and each function builder filters by the area stored for its slot.
        /// </summary>
        private void PrepareDropDowns()
        {
            // Debug trace emitted only when level-2 logging is enabled, tagged with the
            // connection's context ID.
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"MultiMCU:PrepareDropDowns [{Connection?.ContextId} {this.LogSpec()}]");
            this.PrepareMidiOutPort();
            this.PrepareMidiInPort();
            this.PrepareFaderDisplayDropdowns();
            this.PrepareVpotDisplayDropdowns();
            this.PrepareValueDropdowns();
            this.PrepareDeviceList();
            this.PrepareLayoutDropdown();
            this.PrepareAreaDropdowns();
            this.PrepareFunctionDropDowns();
        }

        private void PrepareAreaDropdowns()
        {
            PrepareRotateAreaDropdown();
            PrepareRotateWPAreaDropdown();
            PreparePressAreaDropdown();
            PrepareTapAreaDropdown();
        }

        private void PrepareFunctionDropDowns()
        {
            PrepareRotateFunctionDropdowns();
            PrepareRotateWPFunctionDropdowns();
            PreparePressFunctionDropdowns();
            PrepareTapFunctionDropdowns();
        }

        /// <summary>
        /// Refreshes the vpot display list for slots 1 to 4.
        /// </summary>
        private void PrepareVpotDisplayDropdowns()
        {
            for (int i = 1; i < 5; i++)
            {
                PrepareVpotDisplayDropdown(i);
            }
        }

        /// <summary>
        /// Offers the vpot items from VPotFileController and keeps an unknown stored type visible
        /// as a "(Not found)" entry; a blank stored type adds nothing.
        /// </summary>
        private void PrepareVpotDisplayDropdown(int idx)
        {
            /* Prepare the vpot display items */
            List<DisplayMidiItem> items = VPotFileController.GetVpotItems();
            string selItem = this.GSV("Rotate_Knob_Selected_Type", idx);
            if (!string.IsNullOrWhiteSpace(selItem))
            {
                var item = items.Where(m => m.InternalName == selItem).FirstOrDefault();
                if (item == null)
                {
                    items.Add(new DisplayMidiItem(selItem, selItem + " (Not found)", ""));
                }

            }
            this.SL("Rotate_Knob_Type", idx, items);
        }

        /// <summary>
        /// Refreshes the fader display list for slots 1 to 4.
        /// </summary>
        private void PrepareFaderDisplayDropdowns()
        {
            for (int i = 1; i < 5; i++)
            {
                PrepareFaderDisplayDropdown(i);
            }
        }

        /// <summary>
        /// Offers the fader designs returned for the dialvertical usage. A stored design missing
        /// from that list gets an explanatory label: if the design exists but has
        /// Usage_DialHorizontal false, it is marked as a button design that cannot be used with
        /// dials, otherwise as "(Not found)".
        /// </summary>
        private void PrepareFaderDisplayDropdown(int idx)
        {
            /* Prepare the fader display items */
            List<DisplayMidiItem> items = FaderFileController.GetFaderItems(FaderFileController.eUsage.dialvertical);
            string selItem = this.GSV("Rotate_Fader_Selected_Type", idx);
            if (!string.IsNullOrWhiteSpace(selItem))
            {
                var item = items.Where(m => m.InternalName == selItem).FirstOrDefault();
                if (item == null)
                {
                    // A null definition means the stored name matches no fader file at all, which
                    // leads to the plain "(Not found)" label.
                    FaderFileEntry faderDef = FaderFileController.GetFaderItem(selItem);
                    if (faderDef != null && !faderDef.Item.Usage_DialHorizontal)
                    {
                        items.Add(new DisplayMidiItem(selItem, faderDef.Name + " (This is a button design and cannot be used with dials)", ""));
                    }
                    else items.Add(new DisplayMidiItem(selItem, selItem + " (Not found)", ""));
                }

            }
            this.SL("Rotate_Fader_Type", idx, items);
        }

        /// <summary>
        /// Refreshes both the Rotate and RotateWP value-format lists for slots 1 to 4.
        /// </summary>
        private void PrepareValueDropdowns()
        {
            for (int i = 1; i < 5; i++)
            {
                PrepareRotateValueDropdown(i);
                PrepareRotateWPValueDropdown(i);
            }
        }

        /// <summary>
        /// Builds the value-format list for a Rotate slot: six fixed formats, optionally
        /// "Translation file", then the curves from dbCurveController for the slot's range.
        /// GetAllCurves may return a corrected selection through fixSelText, which is stored and
        /// used before the lookup.
        /// </summary>
        private void PrepareRotateValueDropdown(int idx)
        {
            List<DisplayMidiItem> items = new List<DisplayMidiItem>()
             { new DisplayMidiItem("None", "None", ""),
                 new DisplayMidiItem("Number", "Number", ""),
                 new DisplayMidiItem("Percent", "Percent", ""),
                 new DisplayMidiItem("PercentMP", "Percent from midpoint", ""),
                 new DisplayMidiItem("P50", "Panning L50-R50", ""),
                 new DisplayMidiItem("P100", "Panning L100-R100", "")
             };
            if (CanHaveTranslationFile("Rotate", idx)) items.Add(new DisplayMidiItem("TF", "Translation file", ""));
            string selText = this.GSV("Rotate_Selected_Text", idx);
            // The range flag comes from the slot's CC maximum, so a maximum above 127 asks for the
            // high-range curves.
            items.AddRange(dbCurveController.GetAllCurves(IsHighRange(this.GSV("Rotate_CC_Max", idx)), selText, out string fixSelText));
            if (!string.IsNullOrWhiteSpace(fixSelText))
            {
                SSV("Rotate_Selected_Text", idx, fixSelText);
                selText = fixSelText;
            }
            // An unknown selection, including an empty one, is appended as a "(Not found)" entry;
            // a known one is written back unchanged.
            var item = items.Where(m => m.InternalName == selText).FirstOrDefault();
            if (item == null)
            {
                items.Add(new DisplayMidiItem(selText, selText + " (Not found)", ""));
            }
            else
            {
                SSV("Rotate_Selected_Text", idx, item.InternalName);
            }

            this.SL("Rotate_Text", idx, items);
        }

        /// <summary>
        /// True only when value parses as an integer above 127: "200" gives true, while "127",
        /// "abc" or null give false because the comparison or TryParse fails.
        /// </summary>
        private bool IsHighRange(string value)
        {
            if (int.TryParse(value, out var retValue) && retValue > 127) return true;
            else return false;
        }

        /// <summary>
        /// RotateWP counterpart of PrepareRotateValueDropdown, reading the RotateWP CC maximum and
        /// storing under RotateWP_Selected_Text.
        /// </summary>
        private void PrepareRotateWPValueDropdown(int idx)
        {
            List<DisplayMidiItem> items = new List<DisplayMidiItem>()
             { new DisplayMidiItem("None", "None", ""),
                 new DisplayMidiItem("Number", "Number", ""),
                 new DisplayMidiItem("Percent", "Percent", ""),
                 new DisplayMidiItem("PercentMP", "Percent from midpoint", ""),
                 new DisplayMidiItem("P50", "Panning L50-R50", ""),
                 new DisplayMidiItem("P100", "Panning L100-R100", "")
             };
            if (CanHaveTranslationFile("RotateWP", idx)) items.Add(new DisplayMidiItem("TF", "Translation file", ""));
            string selText = this.GSV("RotateWP_Selected_Text", idx);
            // The curve selection may be corrected by GetAllCurves; the corrected value replaces
            // the stored one before matching.
            items.AddRange(dbCurveController.GetAllCurves(IsHighRange(this.GSV("RotateWP_CC_Max", idx)), selText, out string fixSelText));
            if (!string.IsNullOrWhiteSpace(fixSelText))
            {
                SSV("RotateWP_Selected_Text", idx, fixSelText);
                selText = fixSelText;
            }
            var item = items.Where(m => m.InternalName == selText).FirstOrDefault();
            if (item == null)
            {
                items.Add(new DisplayMidiItem(selText, selText + " (Not found)", ""));
            }
            else
            {
                SSV("RotateWP_Selected_Text", idx, item.InternalName);
            }

            this.SL("RotateWP_Text", idx, items);
        }

        private bool CanHaveTranslationFile(string section, int idx)
        {

            return false;
        }

        /// <summary>
        /// Mirrors the logger's current state into the checkbox setting and shows the global LogID
        /// wrapped in a span with the ts-highlight4 class.
        /// </summary>
        private void PrepareLoggingCheckbox()
        {
            settings.enableLogging = MyLogger.ShouldILog;
            settings.LogID = settings.LogID = "<span class='ts-highlight4'>" + GlobalSettings.globalSettings.LogID + "</span>";
        }
    }
}
