/*
 * Applies a settings payload from the property inspector to one Stream Deck dial. Each JSON
 * property is matched by its short key and compared as a string with the stored setting; if it
 * differs, it is stored, logged and marked in one or more local flags. A few cases act at once
 * (rebuilding dropdowns, preparing the layout file, opening MIDI ports, changing smoothing),
 * because later keys or the running dial rely on them. After the loop the flags drive the
 * follow-up work in a fixed order: value rescaling, layout reattachment, MIDI reconnection, file
 * reattachments, redraw and then a save. The save runs at once, or on a cancellable background
 * thread when a colour changed, and global defaults are written only when a case copied a choice
 * into GlobalSettings.globalSettings.
 */
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Web;
using System.Threading;
using StreamDeck_Midi.FaderV2;
using StreamDeck_Midi.VU;


namespace StreamDeck_Midi
{
    public partial class PluginActionDial : BarRaider.SdTools.EncoderBase
    {
        /// <summary>
        /// This applies settings sent by the configuration panel. Each key changes at most one
        /// field, or a pair of fields, and raises flags. The expensive work (rescaling, reattaching
        /// files, reconnecting MIDI, redrawing and saving) runs once after the loop, and only if
        /// something changed.
        /// </summary>
        public override void ReceivedSettings(ReceivedSettingsPayload payload)
        {
            // Raised only by the cases that copy a value into GlobalSettings.globalSettings
            // ("ksso", "rsd", "rcsd", "rcsf", "rcad", "rcaf", "smi", "smo"). It decides whether
            // SaveGlobalSettings runs at the very end, so a change that touches only this dial
            // never rewrites the shared defaults.
            bool saveGlobalSettings = false;
            // This is the master flag for all post-loop work. If it is still false after the loop
            // and the layout key is unchanged, none of the rescaling, reattaching, redrawing or
            // saving runs; only the "No changes made" debug line is written.
            bool pollNeeded = false;
            // Raised by "vusd", "vusde" and "vusdf" only. It gates HandleVUAttachement, so a VU
            // design or display change reattaches the VU config file even if nothing else about
            // the VU moved.
            bool forceUpdateDisplay = false;
            // Raised by "rsd", "rsa", "rcsd", "rcsf", "rcad" and "rcaf". It gates the single
            // HandleFaderVpotAttachement call after the loop, which reattaches the fader and vpot
            // config files.
            bool commonChanged = false;
            // Raised by "rsa", "rst", "rf", "rpsa", "rpst" and "rpf". After the loop it reattaches
            // the translation file and then rebuilds the translation file names, in that order.
            bool translationChanged = false;
            // Raised only by the three colour keys "rtx1", "rnx1" and "rny1". When set, the save
            // is sent to a background thread instead of running on this call.
            bool swapTextColors = false;
            // This is the widest flag: most display-related keys raise it, and the post-loop code
            // also forces it on a layout change or a MIDI port change. When set, the display
            // object is rebuilt and the value is redrawn.
            bool vUChanged = false;
            // Raised by both "smi" and "smo", even though its name mentions only the input port.
            // Either way, ConnectMidi runs once after the loop.
            bool midiInPortChanged = false;
            // Raised by "rcad", "rcaf" and "vusdf". It is one flag shared by three design kinds,
            // so a vpot design file set earlier in the payload also blocks a later fader or VU
            // dropdown key ("rcsf", "vusde"), not only "rcsd".
            bool clearSelectedVpotAddDesign = false;
            // Set by "rsa" to whether the old and new rotate command types give different
            // IsHighValue results. A later "rsa" change in the same loop would overwrite it with
            // its own comparison.
            bool onlyOneNRPN = false;
            // Set by "ppsa" when either the old or the new press command type is exactly "NRPN".
            // It gates the rescale of Press_onValue and Press_offValue.
            bool pressNRPNChanged = false;
            // Set by "smc_tl" with the same "NRPN" test on the left tap command type. It gates the
            // rescale of the left tap on and off values.
            bool tapLeftNRPNChanged = false;
            // Set by "smc_t" with the same "NRPN" test on the right tap command type. It gates the
            // rescale of the right tap on and off values.
            bool tapRightNRPNChanged = false;
            // Set by "rpsa" when the RotateWP command type crosses the IsHighValue boundary. It
            // works independently of onlyOneNRPN, so one payload can rescale both the rotate set
            // and the RotateWP set.
            bool onlybitChanged = false;
            // Guards the "rch"/"rch1" alias pair. Once either key has changed the channel, the
            // other is ignored for the rest of this loop.
            bool rotateCCChannelChanged = false;
            // Guards the "rpch"/"rpch1" alias pair in the same way as rotateCCChannelChanged.
            bool rotateWPCCChannelChanged = false;
            // Read and set only by the "rpcs" case.
            bool longPressCCStepChanged = false;
            // Shared by "sli_tl" and "sli_t". Whichever of them changes the flag first sets both
            // the left and right large-icon settings, and the other key is then skipped.
            bool largeIconStateChanged = false;
            // Guards the "vuch"/"vuch1" alias pair. The first changed key sets both VU channel
            // fields.
            bool vUCCChannelChanged = false;
            // Capture the layout key before any settings change. After the loop it is compared
            // with the new one, so the old layout file can be detached and the new one attached.
            // Without this snapshot, a change of layout alone would go unnoticed.
            string midiInPortCurrent = GetLayout();
            // Stays unassigned until after the loop, when it receives the layout key computed from
            // the updated settings.
            string setting;
            // Set on every call, before any key is examined, so even a payload that changes
            // nothing marks the inspector as visible.
            IsVisibleInPropertyInspector = true;
            // The children are copied with ToList before iterating. Each property is handled
            // independently, so the order of keys in the payload decides which alias wins for
            // paired keys.
            foreach (var child in ((JObject)payload.Settings).Children().ToList())
            {
                // A JObject's children are its properties, so this cast holds for each item
                // produced by the loop.
                var childProperty = ((JProperty)child);
                // The switch compares this name with ordinal, case-sensitive matching. A key
                // spelled with different case, such as "RSD", falls to the default case and is
                // only logged.
                var childName = childProperty.Name;
                // Every value is read as a string, including booleans. Cases that need a bool
                // parse it with TryParse, and a failed parse leaves the setting unchanged.
                var childValueText = childProperty.Value.ToObject<string>();
                // Most cases first test for blank text and then compare the string with the stored
                // field. Equal strings cause no flag, so resending the current value costs
                // nothing.
                switch (childName)
                {
                    case "ksso":
                        if (System.Boolean.TryParse(childValueText, out bool KeepSingleSectionOpenChange))
                        {
                            // The whitespace test here is always true, because TryParse has
                            // already succeeded. The value is applied only when it differs from
                            // the current one.
                            if (!String.IsNullOrWhiteSpace(childValueText) && (KeepSingleSectionOpenChange != settings.KeepSingleSectionOpen))
                            {
                                // Every log call is guarded by ShouldILog, so the interpolated
                                // message, with its old and new values, is only built when logging
                                // is enabled.
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} KeepSingleSectionOpen - '{settings.KeepSingleSectionOpen}' => '{childValueText}']");
                                settings.KeepSingleSectionOpen = KeepSingleSectionOpenChange;
                                // Only pollNeeded is raised here, not vUChanged. Toggling the
                                // single-section mode is saved but does not redraw the dial.
                                pollNeeded = true;
                                // KeepSingleSectionOpen is passed an empty section name.
                                collapsableHandler.KeepSingleSectionOpen(string.Empty, settings.KeepSingleSectionOpen);
                                // Runs straight after the collapsable handler has been updated, so
                                // the shown and hidden sections are recomputed under the new mode
                                // within this call.
                                ShowHideThings();
                                // The global default follows this control, so the choice also
                                // applies to other instances.
                                if (KeepSingleSectionOpenChange != GlobalSettings.globalSettings.keepSingleSectionOpen)
                                {
                                    GlobalSettings.globalSettings.keepSingleSectionOpen = KeepSingleSectionOpenChange;
                                    saveGlobalSettings = true;
                                }
                            }
                        }
                        break;

                    // Each typical case ignores blank values and values equal to the current one.
                    // A change is logged, stored and flagged for the later refresh and save.
                    case "rsd":
                        // The comparison is against the value stored before this payload, so a
                        // repeated "rsd" key with the same text as the first is skipped.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_Selected_Display_Type))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Selected_Display_Type - '{settings.Rotate_Selected_Display_Type}' => '{childValueText}']");
                            settings.Rotate_Selected_Display_Type = childValueText;
                            // The dropdowns are rebuilt as soon as the display type changes,
                            // because the later cases in the same payload may depend on the new
                            // lists.
                            PrepareDropDowns();

                            // vUChanged redraws the dial, and commonChanged reattaches the fader
                            // and vpot files, because a new display type can need a different
                            // config file.
                            vUChanged = true;
                            commonChanged = true;
                            pollNeeded = true;
                            // The selected display type becomes the global default for new dials.
                            if (childValueText != GlobalSettings.globalSettings.selectedDialDisplayType)
                            {
                                GlobalSettings.globalSettings.selectedDialDisplayType = childValueText;
                                saveGlobalSettings = true;
                            }
                        }
                        break;

                    case "rsa":
                        // A new command type is only recorded here. The conversion of Min, Max and
                        // Step to the matching range waits until after the loop.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_Selected_Command_Type))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Selected_Command_Type - '{settings.Rotate_Selected_Command_Type}' => '{childValueText}']");

                            // Record whether the new and old command types differ in IsHighValue.
                            // This must be computed before the old value is overwritten on the
                            // next line, or the comparison would always be equal.
                            onlyOneNRPN = (((IsHighValue(childValueText)) != (IsHighValue(settings.Rotate_Selected_Command_Type))));

                            // Because the rescale runs after the loop, a Min, Max or Step sent in
                            // this same payload is rescaled too, whatever its key order relative
                            // to "rsa". For example, "rcx" = "127" arriving with a switch to a
                            // high type ends up stored as "16383".
                            settings.Rotate_Selected_Command_Type = childValueText;
                            // commonChanged and translationChanged reattach the fader/vpot files
                            // and the translation file after the loop, since both are chosen with
                            // the command type in view.
                            commonChanged = true;
                            translationChanged = true;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "rcn":
                        // The CC number only needs a redraw and a save; it does not affect
                        // rescaling or attachments.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_CC_Number))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CC_Number - '{settings.Rotate_CC_Number}' => '{childValueText}']");
                            settings.Rotate_CC_Number = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    // "rch" and "rch1" set the same channel. Once one of them changes it,
                    // rotateCCChannelChanged makes the other key in the same payload be ignored,
                    // so the first changed key wins.
                    case "rch":
                    case "rch1":
                        // The alias guard is checked first, so once one alias has changed the
                        // channel the other is skipped without even comparing its value.
                        if ((!rotateCCChannelChanged) && (!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_CC_Channel))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CC_Channel - '{settings.Rotate_CC_Channel}' => '{childValueText}']");
                            // Both channel fields receive the same text, so any code reading
                            // either of them sees the same channel after this payload.
                            settings.Rotate_CC_Channel = childValueText;
                            // The PBPCCP channel is kept equal to the CC channel whenever either
                            // alias sets it.
                            settings.Rotate_CC_Channel_PBPCCP = childValueText;
                            rotateCCChannelChanged = true;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "rcm":
                        // Only blank text is rejected; the text is stored as given, with no
                        // numeric check at this point.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_CC_Min))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CC_Min - '{settings.Rotate_CC_Min}' => '{childValueText}']");
                            settings.Rotate_CC_Min = childValueText;
                            // Rotate Min, Max and Step raise only pollNeeded. They are saved, and
                            // rescaled when the command type crosses the boundary, but they do not
                            // by themselves rebuild the display.
                            pollNeeded = true;
                        }
                        break;

                    case "rcx":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_CC_Max))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CC_Max - '{settings.Rotate_CC_Max}' => '{childValueText}']");
                            settings.Rotate_CC_Max = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    case "rcs":
                        // The step is kept as text, like Min and Max. Tools.GetInt reads it as a
                        // number only during the post-loop rescale.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_CC_Step))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CC_Step - '{settings.Rotate_CC_Step}' => '{childValueText}']");
                            settings.Rotate_CC_Step = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    // The six clockwise and counter-clockwise keys ("rcwc", "rcwv", "rcwh",
                    // "rccc", "rccv", "rcch") all follow the typical rule and raise only
                    // pollNeeded, so they are saved but not redrawn.
                    case "rcwc":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_CW_Control))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CW_Control - '{settings.Rotate_CW_Control}' => '{childValueText}']");
                            settings.Rotate_CW_Control = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    // The clockwise value is stored as text and is not part of any rescale below,
                    // unlike Rotate_CC_Min, Max and Step.
                    case "rcwv":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_CW_Value))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CW_Value - '{settings.Rotate_CW_Value}' => '{childValueText}']");
                            settings.Rotate_CW_Value = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    // The clockwise channel has no alias and no mirror field, unlike
                    // Rotate_CC_Channel.
                    case "rcwh":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_CW_Channel))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CW_Channel - '{settings.Rotate_CW_Channel}' => '{childValueText}']");
                            settings.Rotate_CW_Channel = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    // Counter-clockwise control, stored as text with only the blank and equality
                    // checks.
                    case "rccc":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_CCW_Control))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CCW_Control - '{settings.Rotate_CCW_Control}' => '{childValueText}']");
                            settings.Rotate_CCW_Control = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    // The counter-clockwise value is likewise left out of the post-loop rescale.
                    case "rccv":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_CCW_Value))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CCW_Value - '{settings.Rotate_CCW_Value}' => '{childValueText}']");
                            settings.Rotate_CCW_Value = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    // The counter-clockwise channel has no alias key.
                    case "rcch":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_CCW_Channel))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_CCW_Channel - '{settings.Rotate_CCW_Channel}' => '{childValueText}']");
                            settings.Rotate_CCW_Channel = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    // If "rcad", "rcaf" or "vusdf" already applied a file-based design earlier in
                    // this payload, clearSelectedVpotAddDesign is set. In that case a plain
                    // selection from the dropdown is skipped, so the file choice is not
                    // overwritten. This depends on key order: a dropdown key that comes before the
                    // file key still applies first.
                    case "rcsd":
                        // The three conditions are checked left to right: first the design-file
                        // guard, then the blank test, then the equality test against the stored
                        // type.
                        if ((!clearSelectedVpotAddDesign) && !(String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_Knob_Selected_Type))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Knob_Selected_Type - '{settings.Rotate_Knob_Selected_Type}' => '{childValueText}']");
                            vUChanged = true;
                            // Rotate_Knob_Selected_Type is the same field that "rcad" writes, so
                            // the dropdown and the file chooser both store into one place.
                            settings.Rotate_Knob_Selected_Type = childValueText;
                            commonChanged = true;
                            pollNeeded = true;
                            // The global vpot default is updated only when it differs, so
                            // reselecting the current default does not force a global save.
                            if (childValueText != GlobalSettings.globalSettings.selectedDialVpotType)
                            {
                                GlobalSettings.globalSettings.selectedDialVpotType = childValueText;
                                saveGlobalSettings = true;
                            }
                        }
                        break;

                    // The same rule applies to the fader type: a file design set earlier in this
                    // payload takes priority over the dropdown value.
                    case "rcsf":
                        if ((!clearSelectedVpotAddDesign) && !(String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_Fader_Selected_Type))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Fader_Selected_Type - '{settings.Rotate_Fader_Selected_Type}' => '{childValueText}']");
                            // Rotate_Fader_Selected_Type is shared with "rcaf" in the same way
                            // that the vpot type is shared with "rcad".
                            settings.Rotate_Fader_Selected_Type = childValueText;
                            vUChanged = true;
                            commonChanged = true;
                            pollNeeded = true;
                            if (childValueText != GlobalSettings.globalSettings.selectedDialFaderType)
                            {
                                GlobalSettings.globalSettings.selectedDialFaderType = childValueText;
                                saveGlobalSettings = true;
                            }
                        }
                        break;

                    case "rcsi":
                        // The span setting only needs a redraw and a save.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_Knob_Selected_Span))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Knob_Selected_Span - '{settings.Rotate_Knob_Selected_Span}' => '{childValueText}']");
                            settings.Rotate_Knob_Selected_Span = childValueText;
                            pollNeeded = true;
                            vUChanged = true;
                        }
                        break;

                    case "rcad":
                        // The blank test is made on the raw, still-escaped text, before unescaping
                        // and stripping.
                        if (!string.IsNullOrWhiteSpace(childValueText))
                        {
                            // The file path is URL-unescaped, the "C:\fakepath\" prefix is
                            // stripped and separators are normalised before comparison. This way
                            // the stored value and the incoming value compare in the same form.
                            string _childValueText = Tools.FixSeparators(Uri.UnescapeDataString(childValueText).Replace("C:\\fakepath\\", ""), false);
                            // The equality test uses the normalised text, so an incoming escaped
                            // path that matches the stored path after normalisation is treated as
                            // unchanged.
                            if (_childValueText != settings.Rotate_Knob_Selected_Type)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Knob_Selected_Type - '{settings.Rotate_Knob_Selected_Type}' => '{_childValueText}']");
                                settings.Rotate_Knob_Selected_Type = _childValueText;
                                // Later dropdown keys for vpot, fader and VU design are ignored
                                // for the rest of this payload.
                                clearSelectedVpotAddDesign = true;
                                commonChanged = true;
                                vUChanged = true;
                                pollNeeded = true;
                                // The AddDesign path is cleared when a design file is chosen
                                // directly.
                                settings.Rotate_Knob_AddDesign_Path = string.Empty;
                                // The file choice also becomes the global vpot default, just as a
                                // dropdown choice does in "rcsd".
                                if (_childValueText != GlobalSettings.globalSettings.selectedDialVpotType)
                                {
                                    GlobalSettings.globalSettings.selectedDialVpotType = _childValueText;
                                    saveGlobalSettings = true;
                                }
                            }
                        }
                        break;

                    case "rcaf":
                        if (!string.IsNullOrWhiteSpace(childValueText))
                        {
                            // This handles a fader design file in the same way as "rcad",
                            // including clearing the fader AddDesign path.
                            string _childValueText = Tools.FixSeparators(Uri.UnescapeDataString(childValueText).Replace("C:\\fakepath\\", ""), false);
                            // The comparison is made after normalisation, as in "rcad".
                            if (_childValueText != settings.Rotate_Fader_Selected_Type)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Fader_Selected_Type - '{settings.Rotate_Fader_Selected_Type}' => '{_childValueText}']");
                                settings.Rotate_Fader_Selected_Type = _childValueText;
                                vUChanged = true;
                                // Setting this flag here also blocks a later "rcsd" or "vusde" in
                                // the same payload, not only "rcsf".
                                clearSelectedVpotAddDesign = true;
                                commonChanged = true;
                                pollNeeded = true;
                                settings.Rotate_Fader_AddDesign_Path = string.Empty;
                                // The global fader default follows the chosen file.
                                if (_childValueText != GlobalSettings.globalSettings.selectedDialFaderType)
                                {
                                    GlobalSettings.globalSettings.selectedDialFaderType = _childValueText;
                                    saveGlobalSettings = true;
                                }
                            }
                        }
                        break;

                    // For boolean keys, a blank value or one that is not "true" or "false" leaves
                    // the setting as it is.
                    case "rckf":
                        if (!string.IsNullOrWhiteSpace(childValueText))
                        {
                            // Boolean.TryParse accepts "true" or "false" in any letter case, with
                            // surrounding white space allowed. Any other text leaves
                            // Rotate_Knob_Display_Full unchanged.
                            if ((System.Boolean.TryParse(childValueText, out bool rckf)) && (rckf != settings.Rotate_Knob_Display_Full))
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Knob_Display_Full - '{settings.Rotate_Knob_Display_Full}' => '{childValueText}']");
                                // A change to the full-display flag raises vUChanged so the knob
                                // is redrawn with the new style.
                                settings.Rotate_Knob_Display_Full = rckf;
                                vUChanged = true;
                                pollNeeded = true;
                            }
                        }
                        break;

                    case "rckh":
                        if (!string.IsNullOrWhiteSpace(childValueText))
                        {
                            // The same parse-and-compare rule applies to the half-display flag.
                            if ((System.Boolean.TryParse(childValueText, out bool rckh)) && (rckh != settings.Rotate_Knob_Display_Half))
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Knob_Display_Half - '{settings.Rotate_Knob_Display_Half}' => '{childValueText}']");
                                settings.Rotate_Knob_Display_Half = rckh;
                                vUChanged = true;
                                pollNeeded = true;
                            }
                        }
                        break;
                    case "rst":
                        // The selected text raises translationChanged as well as a redraw, so the
                        // translation attachment and names are refreshed with it.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Rotate_Selected_Text))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Selected_Text - '{settings.Rotate_Selected_Text}' => '{childValueText}']");
                            settings.Rotate_Selected_Text = childValueText;
                            translationChanged = true;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;
                    case "rtx1":
                        // A colour change sets swapTextColors, which sends the save to the
                        // cancellable background thread below.
                        if ((childValueText != settings.Rotate_Value_Color) && (!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Value_Color - '{settings.Rotate_Value_Color}' => '{childValueText}']");
                            settings.Rotate_Value_Color = childValueText;
                            vUChanged = true;
                            // swapTextColors affects only how the save is run; the redraw itself
                            // is driven by vUChanged.
                            swapTextColors = true;
                            pollNeeded = true;
                        }
                        break;
                    case "rn1":
                        // The title text has no blank check, so an empty string can clear the
                        // title.
                        if (childValueText != settings.Rotate_TitleText)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_TitleText - '{settings.Rotate_TitleText}' => '{childValueText}']");
                            settings.Rotate_TitleText = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "rnx1":
                        // The title colour follows the same path as the value colour: it is
                        // stored, the redraw is flagged, and the save is deferred to the
                        // background thread.
                        if ((childValueText != settings.Rotate_Title_Color) && (!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Title_Color - '{settings.Rotate_Title_Color}' => '{childValueText}']");
                            settings.Rotate_Title_Color = childValueText;
                            vUChanged = true;
                            swapTextColors = true;
                            pollNeeded = true;
                        }
                        break;
                    case "rny1":
                        // The title background is the third key that sends the save to the
                        // background thread.
                        if (childValueText != settings.Rotate_Title_Background && (!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Title_Background - '{settings.Rotate_Title_Background}' => '{childValueText}']");
                            settings.Rotate_Title_Background = childValueText;
                            vUChanged = true;
                            swapTextColors = true;
                            pollNeeded = true;
                        }
                        break;
                    case "rsm1":
                        // The nested ifs behave like the single combined condition used by the
                        // typical cases.
                        if ((!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            if (childValueText != settings.Rotate_Selected_AvoidCollision)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_Selected_AvoidCollision - '{settings.Rotate_Selected_AvoidCollision}' => '{childValueText}']");
                                // The collision setting only needs a redraw and a save.
                                settings.Rotate_Selected_AvoidCollision = childValueText;
                                vUChanged = true;
                                pollNeeded = true;
                            }
                        }
                        break;
                    case "rf":
                        if ((!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            // Translation paths are unescaped and the "fakepath" prefix is
                            // stripped, but FixSeparators is not applied, unlike the design files.
                            string _childValueText = Uri.UnescapeDataString(childValueText).Replace("C:\\fakepath\\", "");
                            // The comparison uses the unescaped and stripped text, so an equal
                            // path sent in escaped form is not treated as a change.
                            if (_childValueText != settings.Rotate_TranslationFileFullPath)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_TranslationFileFullPath - '{settings.Rotate_TranslationFileFullPath}' => '{_childValueText}']");
                                settings.Rotate_TranslationFileFullPath = _childValueText;
                                // This raises both pollNeeded and translationChanged, so the
                                // translation file is reattached after the loop.
                                pollNeeded = translationChanged = true;
                                vUChanged = true;
                                pollNeeded = true;
                            }
                        }
                        break;

                    case "srtp":
                        if ((!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            // Title position is compared and stored as raw text, with no
                            // normalisation.
                            if (childValueText != settings.Rotate_SelectedTitlePosition)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_SelectedTitlePosition - '{settings.Rotate_Selected_AvoidCollision}' => '{childValueText}']");
                                // The title position only needs a redraw and a save.
                                settings.Rotate_SelectedTitlePosition = childValueText;
                                vUChanged = true;
                                pollNeeded = true;
                            }
                        }
                        break;

                    case "a20":
                        if ((!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            // The step type is stored as text; nothing in this method reads it
                            // back.
                            if (childValueText != settings.Rotate_SelectedStepType)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Rotate_SelectedStepType - '{settings.Rotate_SelectedStepType}' => '{childValueText}']");
                                settings.Rotate_SelectedStepType = childValueText;
                                vUChanged = true;
                                pollNeeded = true;
                            }
                        }
                        break;

                    // The layout file is prepared immediately, while the layout key is compared
                    // after the loop to reattach it.
                    case "l01":
                        if (!string.IsNullOrWhiteSpace(childValueText))
                        {
                            // A failed parse, or an equal value, skips the case entirely,
                            // including the PrepareLayoutFile call.
                            if ((System.Boolean.TryParse(childValueText, out bool l01)) && (l01 != settings.CustomLayout_Use))
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} CustomLayout_Use - '{settings.CustomLayout_Use}' => '{childValueText}']");
                                settings.CustomLayout_Use = l01;
                                vUChanged = true;
                                pollNeeded = true;
                                // This is called after the new flag is stored, so it works with
                                // the updated CustomLayout_Use. Whether the layout key itself
                                // moved is decided only after the loop.
                                PrepareLayoutFile();
                            }
                        }
                        break;

                    // The layout path is normalised as for translation files. PrepareLayoutFile
                    // then runs with the new path.
                    case "l03":
                        if ((!System.String.IsNullOrWhiteSpace(childValueText)))
                        {
                            // The custom layout path gets the same unescape and strip as "rf",
                            // without FixSeparators.
                            string _childValueText = Uri.UnescapeDataString(childValueText).Replace("C:\\fakepath\\", "");
                            if (_childValueText != settings.CustomLayout_Fullpath)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} CustomLayout_Fullpath - '{settings.CustomLayout_Fullpath}' => '{_childValueText}']");
                                settings.CustomLayout_Fullpath = _childValueText;
                                vUChanged = true;
                                pollNeeded = true;
                                // This runs per key, so a payload that changes both "l01" and
                                // "l03" prepares the layout file twice, once with each partial
                                // update.
                                PrepareLayoutFile();
                            }
                        }
                        break;

                    case "rpsa":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.RotateWP_Selected_Command_Type))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_Selected_Command_Type - '{settings.RotateWP_Selected_Command_Type}' => '{childValueText}']");
                            // As with "rsa", compare the old and new type before overwriting. The
                            // flag later triggers rescaling of the RotateWP Min, Max and Step
                            // values.
                            onlybitChanged = IsHighValue(childValueText) != IsHighValue(settings.RotateWP_Selected_Command_Type);
                            // The new type is stored only after onlybitChanged has been computed
                            // from the old one.
                            settings.RotateWP_Selected_Command_Type = childValueText;
                            // translationChanged is raised here as it is for "rsa".
                            translationChanged = true;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "rpcn":
                        // The RotateWP CC number follows the typical rule and redraws.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.RotateWP_CC_Number))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CC_Number - '{settings.RotateWP_CC_Number}' => '{childValueText}']");
                            settings.RotateWP_CC_Number = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    // This is the same alias rule as "rch": the first changed key of "rpch" and
                    // "rpch1" wins, and both channel fields are kept equal.
                    case "rpch":
                    case "rpch1":
                        // The guard and the mirroring match the rotate channel pair, but use their
                        // own flag, so the two pairs never block each other.
                        if ((!rotateWPCCChannelChanged) && (!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.RotateWP_CC_Channel))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CC_Channel - '{settings.RotateWP_CC_Channel}' => '{childValueText}']");
                            settings.RotateWP_CC_Channel = childValueText;
                            // The PBPCCP field mirrors the RotateWP channel so that both always
                            // hold the same text.
                            settings.RotateWP_CC_Channel_PBPCCP = childValueText;
                            rotateWPCCChannelChanged = true;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "rpcm":
                        // Like the rotate Min, this is stored as text, raises only pollNeeded, and
                        // is rescaled after the loop if onlybitChanged is set.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.RotateWP_CC_Min))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CC_Min - '{settings.RotateWP_CC_Min}' => '{childValueText}']");
                            settings.RotateWP_CC_Min = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    case "rpcx":
                        // The RotateWP Max is also rescaled after the loop when the RotateWP
                        // command type crosses the boundary.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.RotateWP_CC_Max))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CC_Max - '{settings.RotateWP_CC_Max}' => '{childValueText}']");
                            settings.RotateWP_CC_Max = childValueText;
                            pollNeeded = true;
                        }
                        break;
                    // longPressCCStepChanged lets only the first change to the RotateWP step apply
                    // within one payload.
                    case "rpcs":
                        if ((!longPressCCStepChanged) && (!string.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.RotateWP_CC_Step))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CC_Step - '{settings.RotateWP_CC_Step}' => '{childValueText}']");
                            // The guard flag is set before the value is stored; both happen inside
                            // the same branch, so the order does not matter.
                            longPressCCStepChanged = true;
                            settings.RotateWP_CC_Step = childValueText;
                            pollNeeded = true;
                        }

                        break;
                    // The six RotateWP clockwise and counter-clockwise keys ("rpwc", "rpwv",
                    // "rpwh", "rpcc", "rpcv", "rpcy") follow the typical rule and raise only
                    // pollNeeded.
                    case "rpwc":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.RotateWP_CW_Control))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CW_Control - '{settings.RotateWP_CW_Control}' => '{childValueText}']");
                            settings.RotateWP_CW_Control = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    // The RotateWP clockwise value is left out of the post-loop rescale.
                    case "rpwv":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.RotateWP_CW_Value))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CW_Value - '{settings.RotateWP_CW_Value}' => '{childValueText}']");
                            settings.RotateWP_CW_Value = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    // The RotateWP clockwise channel has no alias key and no mirror field.
                    case "rpwh":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.RotateWP_CW_Channel))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CW_Channel - '{settings.RotateWP_CW_Channel}' => '{childValueText}']");
                            settings.RotateWP_CW_Channel = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    // RotateWP counter-clockwise control, with only the blank and equality checks.
                    case "rpcc":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.RotateWP_CCW_Control))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CCW_Control - '{settings.RotateWP_CCW_Control}' => '{childValueText}']");
                            settings.RotateWP_CCW_Control = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    // The RotateWP counter-clockwise value is stored as text and is not rescaled.
                    case "rpcv":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.RotateWP_CCW_Value))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CCW_Value - '{settings.RotateWP_CCW_Value}' => '{childValueText}']");
                            settings.RotateWP_CCW_Value = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    // The RotateWP counter-clockwise channel has no alias key.
                    case "rpcy":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.RotateWP_CCW_Channel))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_CCW_Channel - '{settings.RotateWP_CCW_Channel}' => '{childValueText}']");
                            settings.RotateWP_CCW_Channel = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    case "rsdi":
                        // The RotateWP display choice triggers a redraw, unlike the RotateWP CW
                        // and CCW settings.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.RotateWP_Selected_Display))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_Selected_Display - '{settings.RotateWP_Selected_Display}' => '{childValueText}']");
                            settings.RotateWP_Selected_Display = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "rpst":
                        // As with "rst", the RotateWP text also raises translationChanged.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.RotateWP_Selected_Text))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_Selected_Text - '{settings.RotateWP_Selected_Text}' => '{childValueText}']");
                            settings.RotateWP_Selected_Text = childValueText;
                            translationChanged = true;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "rpf":
                        if ((!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            // The RotateWP translation path is normalised the same way as "rf":
                            // unescaped, prefix stripped, separators left as sent.
                            string _childValueText = Uri.UnescapeDataString(childValueText).Replace("C:\\fakepath\\", "");
                            if (_childValueText != settings.RotateWP_TranslationFileFullPath)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_TranslationFileFullPath - '{settings.RotateWP_TranslationFileFullPath}' => '{_childValueText}']");
                                settings.RotateWP_TranslationFileFullPath = _childValueText;
                                vUChanged = true;
                                // translationChanged leads to both the reattachment and the
                                // rebuild of the translation names after the loop.
                                translationChanged = true;
                                pollNeeded = true;
                            }
                        }
                        break;

                    case "a22":
                        if ((!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            // The RotateWP step type is stored as raw text, like "a20".
                            if (childValueText != settings.RotateWP_SelectedStepType)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} RotateWP_SelectedStepType - '{settings.RotateWP_SelectedStepType}' => '{childValueText}']");
                                settings.RotateWP_SelectedStepType = childValueText;
                                vUChanged = true;
                                pollNeeded = true;
                            }
                        }
                        break;
                    // --------------------------------------------- PRESSED

                    case "ppsa":
                        // The flag computed inside decides only whether a rescale is due. After
                        // the loop, the direction is taken from IsHighValue of the new press type,
                        // not from the "NRPN" test.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Press_Selected_Command_Type))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Press_Selected_Command_Type - '{settings.Press_Selected_Command_Type}' => '{childValueText}']");
                            // The old type is read before the assignment below. The flag is true
                            // if either the old or the new type is "NRPN", so a change from NRPN
                            // to something else also triggers the rescale.
                            pressNRPNChanged = (childValueText == "NRPN") | (settings.Press_Selected_Command_Type == "NRPN");
                            settings.Press_Selected_Command_Type = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "ppcn":
                        // The press CC number follows the typical rule and redraws.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Press_CC_Number))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Press_CC_Number - '{settings.Press_CC_Number}' => '{childValueText}']");
                            settings.Press_CC_Number = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "ppch":
                        // Unlike the rotate channel, the press channel has no alias key and no
                        // mirror field.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Press_CC_Channel))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Press_CC_Channel - '{settings.Press_CC_Channel}' => '{childValueText}']");
                            settings.Press_CC_Channel = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "ppscf":
                        // The press button type raises only pollNeeded, so it is saved but not
                        // redrawn.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Press_Selected_ButtonType))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Press_Selected_ButtonType - '{settings.Press_Selected_ButtonType}' => '{childValueText}']");
                            settings.Press_Selected_ButtonType = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    case "ppcon":
                        // The press on value is stored as text. If "ppsa" crosses the NRPN test in
                        // the same payload, it is rescaled after the loop whatever the key order.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Press_onValue))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Press_onValue - '{settings.Press_onValue}' => '{childValueText}']");
                            settings.Press_onValue = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    case "ppcof":
                        // The press off value is rescaled together with the on value under
                        // pressNRPNChanged.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Press_offValue))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Press_offValue - '{settings.Press_offValue}' => '{childValueText}']");
                            settings.Press_offValue = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    case "ppcao":
                        // The nested whitespace test always passes once TryParse has succeeded.
                        // Only a parsed value that differs is stored.
                        if ((!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            // A value other than "true" or "false", in any case, makes TryParse
                            // fail, and the setting is left as it is.
                            if (System.Boolean.TryParse(childValueText, out bool setValue))
                            {
                                if ((!String.IsNullOrWhiteSpace(childValueText)) && setValue != (settings.Press_AllAboveIsOn))
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Press_AllAboveIsOn - '{settings.Press_AllAboveIsOn}' => '{childValueText}']");
                                    // AllAboveIsOn raises only pollNeeded; it changes behaviour
                                    // but not the drawn dial.
                                    settings.Press_AllAboveIsOn = setValue;
                                    pollNeeded = true;
                                }
                            }
                        }
                        break;

                    // --------------------------------------------- TAP
                    case "smc_tl":
                        // Before the assignment inside, tapLeftNRPNChanged is computed from the
                        // left tap type as stored so far.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Tap_Left_Selected_Command_Type))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_Selected_Command_Type - '{settings.Tap_Left_Selected_Command_Type}' => '{childValueText}']");
                            // The old left-tap type is read before it is overwritten on the next
                            // line.
                            tapLeftNRPNChanged = (childValueText == "NRPN") | (settings.Tap_Left_Selected_Command_Type == "NRPN");
                            settings.Tap_Left_Selected_Command_Type = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "cn_tl":
                        // The left tap CC number follows the typical rule and redraws.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Tap_Left_CC_Number))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_CC_Number - '{settings.Tap_Left_CC_Number}' => '{childValueText}']");
                            settings.Tap_Left_CC_Number = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "ch_tl":
                        // The left tap channel has no alias key.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Tap_Left_CC_Channel))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_CC_Channel - '{settings.Tap_Left_CC_Channel}' => '{childValueText}']");
                            settings.Tap_Left_CC_Channel = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "sf_tl":
                        // The left tap button type is saved without a redraw.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Tap_Left_Selected_ButtonType))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_Selected_ButtonType - '{settings.Tap_Left_Selected_ButtonType}' => '{childValueText}']");
                            settings.Tap_Left_Selected_ButtonType = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    case "on_tl":
                        // The left tap on value is rescaled after the loop when tapLeftNRPNChanged
                        // is set, even if this key came earlier in the payload.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Tap_Left_onValue))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_onValue - '{settings.Tap_Left_onValue}' => '{childValueText}']");
                            settings.Tap_Left_onValue = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    case "of_tl":
                        // The left tap off value is rescaled together with the on value.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Tap_Left_offValue))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_offValue - '{settings.Tap_Left_offValue}' => '{childValueText}']");
                            settings.Tap_Left_offValue = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    case "ao_tl":
                        if ((!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            // Same shape as "ppcao": blank and unparsable text are ignored, and
                            // only a differing parsed value is stored.
                            if (System.Boolean.TryParse(childValueText, out bool setValue))
                            {
                                if ((!String.IsNullOrWhiteSpace(childValueText)) && setValue != (settings.Tap_Left_AllAboveIsOn))
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_AllAboveIsOn - '{settings.Tap_Left_AllAboveIsOn}' => '{childValueText}']");
                                    settings.Tap_Left_AllAboveIsOn = setValue;
                                    pollNeeded = true;
                                }
                            }
                        }
                        break;

                    case "i_tl":
                        if ((!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            if (System.Boolean.TryParse(childValueText, out bool setValue))
                            {
                                // Unlike AllAboveIsOn, the state-icon flag raises vUChanged,
                                // because it changes what is drawn.
                                if ((!String.IsNullOrWhiteSpace(childValueText)) && setValue != (settings.Tap_Left_ShowStateIcon))
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_ShowStateIcon - '{settings.Tap_Left_ShowStateIcon}' => '{childValueText}']");
                                    settings.Tap_Left_ShowStateIcon = setValue;
                                    vUChanged = true;
                                    pollNeeded = true;
                                }
                            }
                        }
                        break;

                    case "ion_tl":
                        if (!System.String.IsNullOrWhiteSpace(childValueText))
                        {
                            // The icon path is unescaped and stripped but not passed through
                            // FixSeparators.
                            string _childValueText = Uri.UnescapeDataString(childValueText).Replace("C:\\fakepath\\", "");
                            if (_childValueText != settings.Tap_Left_OnIconPath)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_OnIconPath - '{settings.Tap_Left_OnIconPath}' => '{_childValueText}']");
                                settings.Tap_Left_OnIconPath = _childValueText;
                                // The icon path and icon image field are given the same unescaped
                                // string.
                                settings.Tap_Left_OnIconImage = _childValueText;
                                vUChanged = true;
                                pollNeeded = true;
                            }
                        }
                        break;

                    case "iof_tl":
                        if (!System.String.IsNullOrWhiteSpace(childValueText))
                        {
                            // The off icon is handled the same way as the on icon, with both the
                            // path and the image field set.
                            string _childValueText = Uri.UnescapeDataString(childValueText).Replace("C:\\fakepath\\", "");
                            if (_childValueText != settings.Tap_Left_OffIconPath)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_OffIconPath - '{settings.Tap_Left_OffIconPath}' => '{_childValueText}']");
                                settings.Tap_Left_OffIconPath = _childValueText;
                                settings.Tap_Left_OffIconImage = _childValueText;
                                vUChanged = true;
                                pollNeeded = true;
                            }
                        }
                        break;

                    // The large-icon flag is shared by both taps. Whichever of "sli_tl" and
                    // "sli_t" changes first sets both sides, and largeIconStateChanged makes the
                    // other key be ignored.
                    case "sli_tl":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (!largeIconStateChanged))
                        {
                            // The large-icon guard is checked before parsing, so once one alias
                            // has changed the value, the other alias is skipped even if it holds
                            // different text.
                            if (System.Boolean.TryParse(childValueText, out bool setValue))
                            {
                                if ((!String.IsNullOrWhiteSpace(childValueText)) && setValue != (settings.Tap_Left_ShowLargeIcons))
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_ShowLargeIcons - '{settings.Tap_Left_ShowLargeIcons}' => '{childValueText}']");
                                    // Both sides are written, so the left and right tap settings
                                    // never disagree after this case runs.
                                    settings.Tap_Left_ShowLargeIcons = setValue;
                                    settings.Tap_Right_ShowLargeIcons = setValue;

                                    largeIconStateChanged = true;
                                    vUChanged = true;
                                    pollNeeded = true;
                                }
                            }
                        }
                        break;

                    // ------------------------------- Right
                    case "smc_t":
                        // For the right tap command type, the NRPN check uses the old right-tap
                        // type before overwriting it.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Tap_Right_Selected_Command_Type))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_Selected_Command_Type - '{settings.Tap_Right_Selected_Command_Type}' => '{childValueText}']");
                            tapRightNRPNChanged = (childValueText == "NRPN") | (settings.Tap_Right_Selected_Command_Type == "NRPN");
                            settings.Tap_Right_Selected_Command_Type = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "cn_t":
                        // The right tap CC number follows the typical rule and redraws.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Tap_Right_CC_Number))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_CC_Number - '{settings.Tap_Right_CC_Number}' => '{childValueText}']");
                            settings.Tap_Right_CC_Number = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "ch_t":
                        // The right tap channel has no alias key.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Tap_Right_CC_Channel))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_CC_Channel - '{settings.Tap_Right_CC_Channel}' => '{childValueText}']");
                            settings.Tap_Right_CC_Channel = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "sf_t":
                        // The right tap button type is saved without a redraw.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Tap_Right_Selected_ButtonType))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_Selected_ButtonType - '{settings.Tap_Right_Selected_ButtonType}' => '{childValueText}']");
                            settings.Tap_Right_Selected_ButtonType = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    case "on_t":
                        // The right tap on value is rescaled after the loop when
                        // tapRightNRPNChanged is set.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Tap_Right_onValue))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_onValue - '{settings.Tap_Right_onValue}' => '{childValueText}']");
                            settings.Tap_Right_onValue = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    case "of_t":
                        // The right tap off value is rescaled together with the right tap on
                        // value.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.Tap_Right_offValue))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_offValue - '{settings.Tap_Right_offValue}' => '{childValueText}']");
                            settings.Tap_Right_offValue = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    case "ao_t":
                        if ((!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            // The right tap AllAboveIsOn setting follows the same
                            // parse-and-compare rule as the left one and raises no redraw.
                            if (System.Boolean.TryParse(childValueText, out bool setValue))
                            {
                                if ((!String.IsNullOrWhiteSpace(childValueText)) && setValue != (settings.Tap_Right_AllAboveIsOn))
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_AllAboveIsOn - '{settings.Tap_Right_AllAboveIsOn}' => '{childValueText}']");
                                    settings.Tap_Right_AllAboveIsOn = setValue;
                                    pollNeeded = true;
                                }
                            }
                        }
                        break;

                    case "i_t":
                        if ((!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            if (System.Boolean.TryParse(childValueText, out bool setValue))
                            {
                                // The right tap state-icon flag, like the left one, raises
                                // vUChanged.
                                if ((!String.IsNullOrWhiteSpace(childValueText)) && setValue != (settings.Tap_Right_ShowStateIcon))
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_ShowStateIcon - '{settings.Tap_Right_ShowStateIcon}' => '{childValueText}']");
                                    settings.Tap_Right_ShowStateIcon = setValue;
                                    vUChanged = true;
                                    pollNeeded = true;
                                }
                            }
                        }
                        break;

                    case "ion_t":
                        if (!System.String.IsNullOrWhiteSpace(childValueText))
                        {
                            // The right tap icon paths get the same unescape and strip as the left
                            // ones.
                            string _childValueText = Uri.UnescapeDataString(childValueText).Replace("C:\\fakepath\\", "");
                            if (_childValueText != settings.Tap_Right_OnIconPath)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_OnIconPath - '{settings.Tap_Right_OnIconPath}' => '{_childValueText}']");
                                settings.Tap_Right_OnIconPath = _childValueText;
                                settings.Tap_Right_OnIconImage = _childValueText;
                                vUChanged = true;
                                pollNeeded = true;
                            }
                        }
                        break;

                    case "iof_t":
                        if (!System.String.IsNullOrWhiteSpace(childValueText))
                        {
                            // The right off icon path and image fields are set together.
                            string _childValueText = Uri.UnescapeDataString(childValueText).Replace("C:\\fakepath\\", "");
                            if (_childValueText != settings.Tap_Right_OffIconPath)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_OffIconPath - '{settings.Tap_Right_OffIconPath}' => '{_childValueText}']");
                                settings.Tap_Right_OffIconPath = _childValueText;
                                settings.Tap_Right_OffIconImage = _childValueText;
                                vUChanged = true;
                                pollNeeded = true;
                            }
                        }
                        break;

                    // This mirrors "sli_tl": the first changed key sets both left and right, and
                    // the second key is skipped.
                    case "sli_t":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (!largeIconStateChanged))
                        {
                            if (System.Boolean.TryParse(childValueText, out bool setValue))
                            {
                                // The equality test is made against the right-side value. Since
                                // both sides are kept equal by these two cases, that is also the
                                // left value.
                                if ((!String.IsNullOrWhiteSpace(childValueText)) && setValue != (settings.Tap_Right_ShowLargeIcons))
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_ShowLargeIcons - '{settings.Tap_Left_ShowLargeIcons}' => '{childValueText}']");
                                    settings.Tap_Right_ShowLargeIcons = setValue;
                                    settings.Tap_Left_ShowLargeIcons = setValue;

                                    largeIconStateChanged = true;
                                    vUChanged = true;
                                    pollNeeded = true;
                                }
                            }
                        }
                        break;
                    // ------------------------------------------------ VU

                    case "vusd":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.VU_Selected_Display))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_Selected_Display - '{settings.VU_Selected_Display}' => '{childValueText}']");
                            settings.VU_Selected_Display = childValueText;
                            forceUpdateDisplay = true;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "vusa":
                        // Unlike "rsa", the VU command type causes no rescale and no translation
                        // refresh; it only redraws and saves.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.VU_Selected_Command_Type))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_Selected_Command_Type - '{settings.VU_Selected_Command_Type}' => '{childValueText}']");
                            settings.VU_Selected_Command_Type = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "vucn":
                        // The VU CC number follows the typical rule and redraws.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.VU_CC_Number))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_CC_Number - '{settings.VU_CC_Number}' => '{childValueText}']");
                            settings.VU_CC_Number = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    // This is the same alias rule for the VU channel: the first changed key of
                    // "vuch" and "vuch1" wins, and both VU channel fields are kept equal.
                    case "vuch":
                    case "vuch1":
                        if ((!vUCCChannelChanged) && (!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.VU_CC_Channel))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_CC_Channel - '{settings.VU_CC_Channel}' => '{childValueText}']");
                            settings.VU_CC_Channel = childValueText;
                            // Both VU channel fields receive the same text.
                            settings.VU_CC_Channel_PBPCCP = childValueText;
                            vUCCChannelChanged = true;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "vucm":
                        // VU Min and Max raise vUChanged, unlike the rotate Min and Max, so the
                        // meter is redrawn at once. They are not part of any rescale.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.VU_CC_Min))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_CC_Min - '{settings.VU_CC_Min}' => '{childValueText}']");
                            settings.VU_CC_Min = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "vucx":
                        // The VU Max follows the same rule as the VU Min.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.VU_CC_Max))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_CC_Max - '{settings.VU_CC_Max}' => '{childValueText}']");
                            settings.VU_CC_Max = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    // A VU dropdown design is skipped when a file design was applied earlier in
                    // this payload.
                    case "vusde":
                        // The order of the checks matches "rcsd": design-file guard, then blank
                        // test, then equality.
                        if ((!clearSelectedVpotAddDesign) && !(String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.VU_Selected_Design))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_Selected_Design - '{settings.VU_Selected_Design}' => '{childValueText}']");
                            settings.VU_Selected_Design = childValueText;
                            forceUpdateDisplay = true;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "vusdf":
                        if (!string.IsNullOrWhiteSpace(childValueText))
                        {
                            // A VU design file is normalised like the vpot and fader files. The
                            // stored design file field is then cleared, and forceUpdateDisplay
                            // reattaches the VU files.
                            string _childValueText = Tools.FixSeparators(Uri.UnescapeDataString(childValueText).Replace("C:\\fakepath\\", ""), false);

                            // The comparison uses the normalised text, so a resent path with a
                            // different form of the same name is not treated as a change.
                            if (_childValueText != settings.VU_Selected_Design)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_Selected_Design - '{settings.VU_Selected_Design}' => '{_childValueText}']");
                                settings.VU_Selected_Design = _childValueText;
                                forceUpdateDisplay = true;
                                clearSelectedVpotAddDesign = true;
                                vUChanged = true;
                                pollNeeded = true;
                                settings.VU_Selected_Design_File = string.Empty;
                            }
                        }
                        break;

                    case "vusc":
                        // The VU scale is stored as text and redrawn.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.VU_Selected_Scale))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_Selected_Scale - '{settings.VU_Selected_Scale}' => '{childValueText}']");
                            settings.VU_Selected_Scale = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "vusc2":
                        // The second scale field is independent of "vusc", and each is compared
                        // with its own stored value.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.VU_Selected_Scale_Int))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_Selected_Scale_Int - '{settings.VU_Selected_Scale_Int}' => '{childValueText}']");
                            settings.VU_Selected_Scale_Int = childValueText;
                            vUChanged = true;
                            pollNeeded = true;
                        }
                        break;

                    case "vum":
                        if ((!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            // The comparison is written with the stored value first; the effect is
                            // the same as in the other boolean cases.
                            if (System.Boolean.TryParse(childValueText, out bool vuSetting) && (settings.VU_Smoothing != vuSetting))
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_Smoothing - '{settings.VU_Smoothing}' => '{childValueText}']");
                                // The flag is stored before SetSmoothing reads it back from
                                // settings on the next line.
                                settings.VU_Smoothing = vuSetting;
                                // Smoothing is applied at once, using the stored smoothing time
                                // converted with Tools.ToInt.
                                dial_common.SetSmoothing(settings.VU_Smoothing, Tools.ToInt(settings.VU_SmoothingTime));
                                pollNeeded = true;
                            }
                        }
                        break;

                    case "vusm":
                        // There is no blank check here, so an empty time is stored and passed to
                        // Tools.ToInt.
                        if ((childValueText != settings.VU_SmoothingTime))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_Smoothing - '{settings.VU_SmoothingTime}' => '{childValueText}']");
                            settings.VU_SmoothingTime = childValueText;
                            // SetSmoothing is called with the current smoothing flag, so changing
                            // the time applies at once whether smoothing is on or off.
                            dial_common.SetSmoothing(settings.VU_Smoothing, Tools.ToInt(childValueText));
                            pollNeeded = true;
                        }
                        break;

                    case "vusr":
                        // The while-rotate choice is saved but not redrawn.
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.VU_Selected_WhileRotate))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_Selected_WhileRotate - '{settings.VU_Selected_WhileRotate}' => '{childValueText}']");
                            settings.VU_Selected_WhileRotate = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    case "vuht":
                        // The peak hold time accepts any value that differs, including an empty
                        // string.
                        if (childValueText != settings.VU_PeakHoldTime)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_PeakHoldTime - '{settings.VU_PeakHoldTime}' => '{childValueText}']");
                            settings.VU_PeakHoldTime = childValueText;
                            pollNeeded = true;
                        }
                        break;

                    case "vuh":
                        if ((!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            // Peak hold raises only pollNeeded. It is saved and applied without
                            // forcing a redraw.
                            if (System.Boolean.TryParse(childValueText, out bool vuSetting) && (settings.VU_PeakHold != vuSetting))
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_PeakHold - '{settings.VU_PeakHold}' => '{childValueText}']");
                                settings.VU_PeakHold = vuSetting;
                                pollNeeded = true;
                            }
                        }
                        break;

                    case "vuf":
                        if ((!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            // Showing or hiding the frame changes the drawing, so vUChanged is
                            // raised.
                            if (System.Boolean.TryParse(childValueText, out bool vuSetting) && (settings.VU_ShowFrame != vuSetting))
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} VU_ShowFrame - '{settings.VU_ShowFrame}' => '{childValueText}']");
                                settings.VU_ShowFrame = vuSetting;
                                vUChanged = true;
                                pollNeeded = true;
                            }
                        }
                        break;

                    case "el":
                        if ((!String.IsNullOrWhiteSpace(childValueText)))
                        {
                            // The logging flag is applied only when the parsed value differs from
                            // the stored one, so the trigger file is not recreated on every
                            // payload.
                            if (System.Boolean.TryParse(childValueText, out bool el) && (settings.enableLogging != el))
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} EnableLogging - '{settings.enableLogging}' => '{childValueText}']");
                                settings.enableLogging = el;
                                // The log trigger file is created or deleted to match the new
                                // setting.
                                if (settings.enableLogging) StreamDeckLogger.MyLogger.CreateLogTriggerFile(); else StreamDeckLogger.MyLogger.DeleteLogTriggerFile();
                                pollNeeded = true;
                            }
                        }
                        break;

                    case "smi":
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.selectedMidiInPort))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} selectedMidiInPort - '{settings.selectedMidiInPort}' => '{childValueText}']");
                            // The port is stored before PrepareMidiInPort runs, so it opens the
                            // newly chosen port.
                            settings.selectedMidiInPort = childValueText;
                            // The input port is reopened at once. midiInPortChanged also triggers
                            // ConnectMidi after the loop.
                            PrepareMidiInPort();
                            midiInPortChanged = true;
                            pollNeeded = true;
                            // The port chosen here becomes the global default.
                            if (childValueText != GlobalSettings.globalSettings.selectedMidiInPort)
                            {
                                GlobalSettings.globalSettings.selectedMidiInPort = childValueText;
                                saveGlobalSettings = true;
                            }
                        }
                        break;

                    case "smo":
                        // The output port is stored and reopened at once, just as the input port
                        // is in "smi".
                        if ((!String.IsNullOrWhiteSpace(childValueText)) && (childValueText != settings.selectedMidiOutPort))
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} selectedMidiOutPort - '{settings.selectedMidiOutPort}' => '{childValueText}']");
                            settings.selectedMidiOutPort = childValueText;
                            PrepareMidiOutPort();
                            // The output port reuses the input-port flag, so a change to either
                            // port leads to one ConnectMidi call after the loop.
                            midiInPortChanged = true;
                            pollNeeded = true;
                            // The chosen output port also becomes the global default.
                            if (childValueText != GlobalSettings.globalSettings.selectedMidiOutPort)
                            {
                                GlobalSettings.globalSettings.selectedMidiOutPort = childValueText;
                                saveGlobalSettings = true;
                            }
                        }
                        break;

                    // Unknown keys are only logged. They do not raise pollNeeded and cause no
                    // save.
                    default:
                        // Unknown keys are logged with their value, which helps match new
                        // inspector fields to cases.
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Unknown property: {childName} - {childValueText}]");
                        break;
                }
            }
            // Read the layout key again now that every setting has been applied.
            setting = GetLayout();
            // A layout change forces the save and refresh path even when no individual case raised
            // pollNeeded.
            pollNeeded = pollNeeded || midiInPortCurrent != setting;
            // Everything below runs in a fixed order: rescales, layout, MIDI, fader/vpot files, VU
            // files, translation, redraw, then saves. Reordering it could, for example, save
            // values before they are rescaled or redraw before files are reattached.
            if (pollNeeded)
            {
                // Cancel any save thread still pending from an earlier call before starting new
                // work. This keeps an older delayed save from writing over settings changed here.
                SaveThreadToken?.Cancel();

                // The resolution rescale runs only when the rotate command type moved across the
                // IsHighValue boundary. A change between two types on the same side leaves Min,
                // Max and Step as they are. It must run before SaveSettings below so the stored
                // values match the new command type.
                if (onlyOneNRPN)
                {
                    // The direction comes from the type now stored: if it counts as high, the
                    // values are scaled up, otherwise they are scaled down. Math.Min caps only the
                    // upper end; a negative value stays negative.
                    if (IsHighValue(settings.Rotate_Selected_Command_Type))
                    {
                        // Scaling up multiplies by 16383 and then divides by 127, which works out
                        // to exactly ×129 because 16383 = 127 × 129. For example, a Max of 127
                        // becomes 16383, 64 becomes 8256, and a Step of 1 becomes 129. Math.Min
                        // keeps the result at or below 16383.
                        settings.Rotate_CC_Max = Math.Min((Tools.GetInt(settings.Rotate_CC_Max) * 16383) / 127, 16383).ToString();
                        // Min uses the same ×129 factor. For example, a Min of 0 stays 0 and a Min
                        // of 10 becomes 1290.
                        settings.Rotate_CC_Min = Math.Min((Tools.GetInt(settings.Rotate_CC_Min) * 16383) / 127, 16383).ToString();
                        // A Step of 1 becomes 129. A Step above 127 is capped, since, for example,
                        // 200 × 129 = 25800, which Math.Min lowers to 16383.
                        settings.Rotate_CC_Step = Math.Min((Tools.GetInt(settings.Rotate_CC_Step) * 16383) / 127, 16383).ToString();
                    }
                    else
                    {
                        // Scaling down is integer division by 129, so the result is always rounded
                        // down. For example, 16383 becomes 127, 8256 becomes 64 and 1000 becomes
                        // 7. Any Step below 129 becomes 0, so a round trip up and back down is
                        // lossless only for values that started in the 0..127 range.
                        settings.Rotate_CC_Max = Math.Min((Tools.GetInt(settings.Rotate_CC_Max) * 127) / 16383, 127).ToString();
                        // For example, a Min of 129 becomes 1, and a Min of 128 becomes 0 because
                        // of the integer division.
                        settings.Rotate_CC_Min = Math.Min((Tools.GetInt(settings.Rotate_CC_Min) * 127) / 16383, 127).ToString();
                        // For example, a Step of 129 becomes 1, a Step of 258 becomes 2, and any
                        // Step from 1 to 128 becomes 0.
                        settings.Rotate_CC_Step = Math.Min((Tools.GetInt(settings.Rotate_CC_Step) * 127) / 16383, 127).ToString();
                    }
                }
                // This is the same rescale for the RotateWP set, driven by onlybitChanged from
                // "rpsa". It is independent of the rotate set, so one payload can rescale both.
                if (onlybitChanged)
                {
                    // The RotateWP set uses the same factors. For example, Min 0, Max 127 and Step
                    // 1 become 0, 16383 and 129 when the new RotateWP type counts as high.
                    if (IsHighValue(settings.RotateWP_Selected_Command_Type))
                    {
                        settings.RotateWP_CC_Max = Math.Min((Tools.GetInt(settings.RotateWP_CC_Max) * 16383) / 127, 16383).ToString();
                        settings.RotateWP_CC_Min = Math.Min((Tools.GetInt(settings.RotateWP_CC_Min) * 16383) / 127, 16383).ToString();
                        settings.RotateWP_CC_Step = Math.Min((Tools.GetInt(settings.RotateWP_CC_Step) * 16383) / 127, 16383).ToString();
                    }
                    else
                    {
                        // Going down, the RotateWP values are divided by 129 with the result
                        // rounded down. For example, Max 16383 becomes 127 and Step 129 becomes 1.
                        settings.RotateWP_CC_Max = Math.Min((Tools.GetInt(settings.RotateWP_CC_Max) * 127) / 16383, 127).ToString();
                        settings.RotateWP_CC_Min = Math.Min((Tools.GetInt(settings.RotateWP_CC_Min) * 127) / 16383, 127).ToString();
                        settings.RotateWP_CC_Step = Math.Min((Tools.GetInt(settings.RotateWP_CC_Step) * 127) / 16383, 127).ToString();
                    }
                }
                // The press on and off values rescale when pressNRPNChanged is set by "ppsa". The
                // direction is then chosen from Press_Selected_Command_Type only, not from the tap
                // types.
                if (pressNRPNChanged)
                {
                    if (IsHighValue(settings.Press_Selected_Command_Type))
                    {
                        // The numbers match the rotate rescale: ×129 going up and integer division
                        // by 129 going down. For example, 100 becomes 12900, and 12900 becomes
                        // 100.
                        settings.Press_onValue = Math.Min((Tools.GetInt(settings.Press_onValue) * 16383) / 127, 16383).ToString();
                        // The off value is scaled with the same ×129 factor. For example, an off
                        // value of 0 stays 0 and 127 becomes 16383.
                        settings.Press_offValue = Math.Min((Tools.GetInt(settings.Press_offValue) * 16383) / 127, 16383).ToString();
                    }
                    else
                    {
                        // Going down, 16383 becomes 127 and any on value under 129 becomes 0.
                        settings.Press_onValue = Math.Min((Tools.GetInt(settings.Press_onValue) * 127) / 16383, 127).ToString();
                        settings.Press_offValue = Math.Min((Tools.GetInt(settings.Press_offValue) * 127) / 16383, 127).ToString();
                    }
                }
                // The left tap on and off values rescale from the left tap command type.
                if (tapLeftNRPNChanged)
                {
                    // The direction is taken from IsHighValue of the new left tap type, while the
                    // flag itself came from the "NRPN" test. For example, on 127 and off 0 become
                    // 16383 and 0.
                    if (IsHighValue(settings.Tap_Left_Selected_Command_Type))
                    {
                        settings.Tap_Left_onValue = Math.Min((Tools.GetInt(settings.Tap_Left_onValue) * 16383) / 127, 16383).ToString();
                        settings.Tap_Left_offValue = Math.Min((Tools.GetInt(settings.Tap_Left_offValue) * 16383) / 127, 16383).ToString();
                    }
                    else
                    {
                        // Going down, for example, an on value of 12900 becomes 100, and 16383
                        // becomes 127.
                        settings.Tap_Left_onValue = Math.Min((Tools.GetInt(settings.Tap_Left_onValue) * 127) / 16383, 127).ToString();
                        settings.Tap_Left_offValue = Math.Min((Tools.GetInt(settings.Tap_Left_offValue) * 127) / 16383, 127).ToString();
                    }
                }
                // The right tap on and off values rescale from the right tap command type.
                if (tapRightNRPNChanged)
                {
                    // The right tap rescale mirrors the left one but is driven only by the right
                    // tap type.
                    if (IsHighValue(settings.Tap_Right_Selected_Command_Type))
                    {
                        settings.Tap_Right_onValue = Math.Min((Tools.GetInt(settings.Tap_Right_onValue) * 16383) / 127, 16383).ToString();
                        settings.Tap_Right_offValue = Math.Min((Tools.GetInt(settings.Tap_Right_offValue) * 16383) / 127, 16383).ToString();
                    }
                    else
                    {
                        // Going down, the right tap values are divided by 129 with the result
                        // rounded down, as for the left tap.
                        settings.Tap_Right_onValue = Math.Min((Tools.GetInt(settings.Tap_Right_onValue) * 127) / 16383, 127).ToString();
                        settings.Tap_Right_offValue = Math.Min((Tools.GetInt(settings.Tap_Right_offValue) * 127) / 16383, 127).ToString();
                    }
                }

                // The detach uses the old key and the attach uses the new one, in that order, so
                // LayoutFileChanged stays registered for exactly one layout file per context.
                if (setting != midiInPortCurrent)
                {
                    LayoutFileController.DetachFromLayoutFile(Connection.ContextId, midiInPortCurrent, LayoutFileChanged);
                    LayoutFileController.AttachToLayoutFile(Connection.ContextId, setting, LayoutFileChanged);
                    // A new layout changes what the dial draws, so a redraw is forced even when no
                    // display case raised vUChanged.
                    vUChanged = true;
                }
                // This flag is raised by both the "smi" and "smo" cases. Either port change
                // reconnects MIDI once, after the whole payload has been applied, rather than once
                // per property.
                if (midiInPortChanged)
                {
                    // ConnectMidi runs after both "smi" and "smo" have been applied, so a payload
                    // that changes both ports reconnects only once.
                    ConnectMidi();
                    // A reconnect forces a redraw, so the shown value reflects the new connection.
                    vUChanged = true;
                }
                // Fader and vpot config files are reattached only once per payload, after all
                // design and type changes, so they pick up the final selections.
                if (commonChanged)
                {
                    // The two handler methods are passed so that later changes to those files
                    // reach this dial.
                    dial_common.HandleFaderVpotAttachement(FaderConfigFileChanged, VpotConfigFileChanged);
                }
                // VU design files are reattached only when the VU display or design changed
                // ("vusd", "vusde", "vusdf").
                if (forceUpdateDisplay)
                {
                    // VUConfigFileChanged is passed as the handler, so edits to the new VU file
                    // reach this dial.
                    dial_common.HandleVUAttachement(VUConfigFileChanged);
                }
                // The translation file is reattached before PrepareTranslationFileNames, so the
                // names are rebuilt from the current attachment.
                if (translationChanged)
                {
                    dial_common.HandleTranslationAttachement(TranslationFileChanged);
                    // This runs only after the reattachment above, so the rebuilt names come from
                    // the new attachment.
                    PrepareTranslationFileNames();
                }
                // The display object is rebuilt before ShowValue, so the redraw uses the updated
                // layout, design and colours.
                if (vUChanged)
                {
                    // Every flag that feeds this redraw (layout, MIDI, display cases) has been
                    // handled above, so the display object is built once from the final state.
                    GetDisplayObject();
                    // ShowValue is called after GetDisplayObject so the value is drawn with the
                    // new display object.
                    ShowValue(false, null, false);
                }

                // PrepareThings runs on every change, even when nothing visual changed.
                PrepareThings(false);

                // When colours changed, the save goes to a background thread that SaveThreadToken
                // can cancel. Otherwise the save happens at once on this thread. The token is
                // recreated on each call, so only the latest thread can be cancelled by the next
                // call.
                if (swapTextColors)
                {
                    // The previous token was cancelled earlier in this branch; this new source
                    // belongs only to the thread started below.
                    SaveThreadToken = new System.Threading.CancellationTokenSource();
                    // The token is passed as the thread's start argument, so SaveHandler receives
                    // it as an object parameter.
                    SaveThread = new System.Threading.Thread(SaveHandler);
                    // This call returns at once, and the save finishes on the new thread unless a
                    // later call cancels the token first.
                    SaveThread.Start(SaveThreadToken.Token);
                }
                else
                {
                    // Without a colour change, the settings are saved on the calling thread before
                    // any global save.
                    SaveSettings();
                }
                // Global settings are written only when at least one case copied a value into
                // GlobalSettings.globalSettings. Many changes touch only this control's settings.
                if (saveGlobalSettings)
                    SaveGlobalSettings();
            }
            else
            {
                // No setting changed and the layout is the same, so nothing is refreshed or saved.
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} No changes made]");
            }
        }
    }
}
