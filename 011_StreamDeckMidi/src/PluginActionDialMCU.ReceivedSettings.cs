/*
 * Merges one batch of property-inspector values into this dial action's settings, one JSON
 * property at a time. Each short key maps to one setting and, for most keys, is applied only when
 * the value is non-blank and differs from what is stored. Cases mostly record the kind of change
 * in local flags rather than acting at once. After the loop, the follow-up work (MCU layout
 * reload, layout-file reattachment, MIDI reconnect, fader and Vpot file reattachment, translation
 * reload, refresh and save) then runs at most once per payload. Some keys depend on JSON property
 * order: an area change suppresses later function keys, a device change suppresses later port
 * keys, and a custom image path suppresses later built-in knob or fader types. Chosen values are
 * also mirrored into GlobalSettings, which is written only when one of them differed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using BarRaider.SdTools;
using Midi;
using Newtonsoft.Json.Linq;

using StreamDeck_Midi.FaderV2;

using StreamDeckLogger;

namespace StreamDeck_Midi
{
    public partial class PluginActionDialMCU : EncoderBase
    {
        #region Settings

        /// <summary>
        /// Called with the full settings object, not a delta, so every key arrives each time and
        /// the per-key "differs from stored" checks are what keep unchanged values from causing
        /// work. A handful of cases still act immediately (layout file preparation, dropdown
        /// rebuilding, section collapsing, logging trigger file), but everything else waits for the
        /// flag-driven block after the loop.
        /// </summary>
        public override void ReceivedSettings(ReceivedSettingsPayload payload)
        {
            // Set by any case that copies a value into GlobalSettings.globalSettings, and also by
            // the port store result later on; checked once at the very end so the global file is
            // written at most once per call.
            bool saveGlobalSettings = false;
            // Master "something changed" flag. It is forced true if the computed layout differs
            // after the loop; if it stays false the method returns before any refresh, reconnect
            // or save.
            bool rotateChanged = false;
            // Set when a custom knob or fader image path is accepted (keys a8 or b4). While set,
            // the built-in type keys a7s and b3s are skipped for the rest of this payload, so a
            // file picked here is not overwritten by a dropdown value sent after it.
            bool CustomRotateImageNeedsReset = false;
            // Latch set when a step value is accepted. The step keys check it first and skip once
            // it is set, so a step is taken at most once per payload.
            bool rotateWPResetStep = false;
            bool translationChanged = false;
            // Set by any area key (g8s, h3s, sA, sA_tl, sA_t) that changes. Every function key
            // seen afterwards (g7s, h4s, sF, sF_tl, sF_t) is then skipped, because the area
            // handler already rebuilt the function dropdown. The flag is shared, so any area
            // change suppresses all later function keys, not only its own.
            bool setting_touched_rotate_fn = false;
            // Set by function and port changes; causes ConnectMidi and the selected-channel port
            // report after the loop.
            bool midiChanged = false;
            bool layoutChanged = false;
            bool deviceChanged = false;
            // True only when a port key was accepted without a device change in the same payload;
            // the device key forces it back to false because that path takes its ports from the
            // per-device store instead.
            bool midiPortsChanged = false;
            // Any colour change routes the final save through the background SaveHandler thread
            // instead of the direct SaveSettings call.
            bool colorChanged = false;
            // Set whenever the rotate type, area, knob/fader look or image changes; triggers
            // HandleFaderVpotAttachement after the loop.
            bool fadersettingschanged = false;

            IsVisibleInPropertyInspector = true;
            // The ports in use before this payload, captured so the selected-channel controller
            // can be told both the old and the new ports after a reconnect.
            string selectedInPort = MidiIn;
            string selectedOutPort = MidiOut;
            // Ensures only the first large-icon key in the payload (sli_tl or sli_t) is applied,
            // since each of them writes both the left and right setting.
            bool selectedLargeIconSetting = false;
            // Layout before any changes; compared with the layout computed after the loop to
            // decide whether to move the LayoutFileChanged subscription.
            var originalLayout = GetLayout();

            // The children are copied into a list first, so the iteration runs over a fixed
            // snapshot of the payload's properties.
            List<JToken> originalSettings = [.. ((JToken)payload.Settings).Children()];
            if (MyLogger.ShouldILogLevel2) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} payload items: {originalSettings.Count}]"); }
            foreach (JToken item0 in originalSettings)
            {
                // The children of a JSON object are JProperty tokens, which is what makes this
                // cast hold for a settings object payload.
                JProperty item = (JProperty)item0;

                string key = item.Name;
                // Every value is read as a string; JSON booleans come through as "True"/"False",
                // which bool.TryParse accepts case-insensitively, so boolean keys parse whether
                // the inspector sent true or "true".
                string val = item.Value.ToObject<string>();
                switch (key)
                {
                    // Keep-single-section-open is applied to the collapsible sections and
                    // visibility is recomputed right away, in addition to the general refresh
                    // later. The value is also mirrored into global settings only if it differs
                    // there.
                    case "ksso":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            if (bool.TryParse(val, out bool value))
                            {
                                if (!string.IsNullOrWhiteSpace(val) && value != settings.KeepSingleSectionOpen)
                                {
                                    if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} KeepSingleSectionOpen - '{settings.KeepSingleSectionOpen}' => '{val}']"); }
                                    settings.KeepSingleSectionOpen = value;
                                    rotateChanged = true;
                                    collapsableHandler.KeepSingleSectionOpen(string.Empty, settings.KeepSingleSectionOpen);
                                    ShowHideThings();
                                    if (value != GlobalSettings.globalSettings.keepSingleSectionOpen)
                                    {
                                        GlobalSettings.globalSettings.keepSingleSectionOpen = value;
                                        saveGlobalSettings = true;
                                    }
                                }
                            }
                        }
                        break;

                    // Switching custom layout use on or off prepares the layout file immediately;
                    // if l03 also changed in the same payload, PrepareLayoutFile runs once for
                    // each key.
                    case "l01":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            if (bool.TryParse(val, out bool value) && value != settings.CustomLayout_Use)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} CustomLayout_Use - '{settings.CustomLayout_Use}' => '{val}']"); }
                                settings.CustomLayout_Use = value;
                                rotateChanged = true;
                                PrepareLayoutFile();
                            }
                        }
                        break;

                    case "l03":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            // get actual fullpath
                            string fullpath = Uri.UnescapeDataString(val).Replace("C:\\fakepath\\", "");

                            // The compared path has been URL-unescaped and stripped of the
                            // browser's "C:\fakepath\" prefix that file inputs report, so an
                            // unchanged file does not count as a change just because of the
                            // encoding.
                            if (fullpath != settings.CustomLayout_Fullpath)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} CustomLayout_Fullpath - '{settings.CustomLayout_Fullpath}' => '{fullpath}']"); }
                                settings.CustomLayout_Fullpath = fullpath;
                                rotateChanged = true;
                                PrepareLayoutFile();
                            }
                        }
                        break;

                    // Rotate area change. The command that has the current rotate command's name
                    // in the new area is looked up in the selected layout file, and its ID is
                    // passed to the dropdown builder. For example, if the current command is "Pan"
                    // and the new area is "B", the entry named "Pan" with Area "B" supplies the
                    // ID; with no such entry, or no layout file, the ID is empty.
                    case "g8s":
                        if (!string.IsNullOrWhiteSpace(val) && val != settings.Rotate_selectedArea)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} {key} - '{settings.Rotate_selectedArea}' => '{val}']"); }
                            MCUButtonCommand sfc = dial_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.Name == dial_common.RotateCommand?.Name && x.Area == val).FirstOrDefault();
                            string realName = sfc?.ID ?? string.Empty;

                            settings.Rotate_selectedArea = val;
                            // The display name for the area comes from the same press-area list
                            // used by the press and tap keys; if no item matches, the name becomes
                            // null.
                            settings.Rotate_selectedAreaName = GetPressAreaItems().Where(m => m.InternalName == val).Select(m => m.Name).FirstOrDefault();
                            PrepareRotateFunctionDropdown(realName, true);

                            // The command type is read after the dropdown was rebuilt, so it
                            // reflects whatever that call left in settings. Any type ending in
                            // "Fader" selects the fader display and everything else the knob
                            // display; for example "VolumeFader" gives "fader" and "Pan" gives
                            // "knob". Only a change of display type rebuilds the dropdowns.
                            string setting_type = settings.Rotate_Selected_Command_Type.EndsWith("Fader") ? "fader" : "knob";
                            if (!string.IsNullOrWhiteSpace(setting_type) && setting_type != settings.Rotate_Selected_Display_Type)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_Selected_Display_Type - '{settings.Rotate_Selected_Display_Type}' => '{setting_type}']"); }
                                settings.Rotate_Selected_Display_Type = setting_type;
                                PrepareDropDowns();
                            }

                            // Marks the function as already handled, so a g7s value later in this
                            // payload, which still belongs to the previous area, is ignored.
                            setting_touched_rotate_fn = true;
                            fadersettingschanged = true;
                            rotateChanged = true;
                        }
                        break;

                    // Rotate function change, skipped entirely when an area key earlier in this
                    // payload already chose the function. The type name is stored from the current
                    // rotate command before the new type value. The type is also mirrored into the
                    // global selectedDialMCUCommandType.
                    case "g7s":
                        if (!setting_touched_rotate_fn)
                        {
                            if (val != settings.Rotate_Selected_Command_Type && !string.IsNullOrWhiteSpace(val))
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"MCU:ReceivedSettings [{Connection.ContextId} {key} - {settings.Rotate_Selected_Command_Type} => {val}]"); }
                                settings.Rotate_Selected_Command_TypeName = dial_common.RotateCommand?.Name;
                                settings.Rotate_Selected_Command_Type = val;

                                if (val != GlobalSettings.globalSettings.selectedDialMCUCommandType)
                                {
                                    GlobalSettings.globalSettings.selectedDialMCUCommandType = val;
                                    saveGlobalSettings = true;
                                }

                                setting_touched_rotate_fn = true;
                                fadersettingschanged = true;
                                rotateChanged = true;
                            }

                            // The display type is derived from the incoming value even when the
                            // command type itself did not change. A stored display type that is
                            // out of step with the stored command is therefore brought back in
                            // line here, with the same "Fader" suffix rule as above.
                            string setting_type = string.IsNullOrWhiteSpace(val) ? null : (val.EndsWith("Fader") ? "fader" : "knob");
                            if (!string.IsNullOrWhiteSpace(setting_type) && setting_type != settings.Rotate_Selected_Display_Type)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} {key} - '{settings.Rotate_Selected_Display_Type}' => '{setting_type}']"); }
                                settings.Rotate_Selected_Display_Type = setting_type;
                                PrepareDropDowns();
                                fadersettingschanged = true;
                                rotateChanged = true;
                            }
                        }
                        break;

                    // The minimum is stored as the raw string sent by the inspector; no parsing or
                    // range check happens here, and a blank value keeps the previous minimum.
                    case "a2":
                        if (!string.IsNullOrWhiteSpace(val) && val != settings.Rotate_CC_Min)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} {key} - '{settings.Rotate_CC_Min}' => '{val}']"); }
                            settings.Rotate_CC_Min = val;
                            rotateChanged = true;
                        }
                        break;

                    // Maximum, handled exactly like the minimum: raw string, blank ignored.
                    case "a3":
                        if (!string.IsNullOrWhiteSpace(val) && val != settings.Rotate_CC_Max)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId}  {key}  - '{settings.Rotate_CC_Max}' => '{val}']"); }
                            settings.Rotate_CC_Max = val;
                            rotateChanged = true;
                        }
                        break;

                    // Rotate step value. It is accepted only while the step latch is still clear,
                    // and accepting it sets the latch, so any later step key in this payload is
                    // skipped.
                    case "a4":
                        if (!string.IsNullOrWhiteSpace(val) && val != settings.Rotate_CC_Step && !rotateWPResetStep)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId}  {key}  - '{settings.Rotate_CC_Step}' => '{val}']"); }
                            rotateWPResetStep = true;
                            settings.Rotate_CC_Step = val;
                            rotateChanged = true;
                        }
                        break;

                    // The step type is stored as the raw selection string; it is not checked
                    // against the step value.
                    case "a20":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            if (val != settings.Rotate_SelectedStepType)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialScript:ReceivedSettings [{Connection.ContextId} Rotate_SelectedStepType - '{settings.Rotate_SelectedStepType}' => '{val}']"); }
                                settings.Rotate_SelectedStepType = val;
                                rotateChanged = true;
                            }
                        }
                        break;

                    // Built-in knob type from the dropdown. It is ignored if a custom image path
                    // was already accepted in this payload. The value is also copied into the
                    // global selectedDialMCUVpotType, the same global that a custom knob path (a8)
                    // writes.
                    case "a7s":
                        if (!CustomRotateImageNeedsReset && !string.IsNullOrWhiteSpace(val) && val != settings.Rotate_Knob_Selected_Type)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId}  {key}  - '{settings.Rotate_Knob_Selected_Type}' => '{val}']"); }
                            fadersettingschanged = true;

                            settings.Rotate_Knob_Selected_Type = val;
                            rotateChanged = true;
                            if (val != GlobalSettings.globalSettings.selectedDialMCUVpotType)
                            {
                                GlobalSettings.globalSettings.selectedDialMCUVpotType = val;
                                saveGlobalSettings = true;
                            }
                        }
                        break;

                    // Built-in fader type from the dropdown. Like a7s, it is blocked once any
                    // custom image path has been accepted earlier in the payload, whether that
                    // path was for the knob or the fader. It is mirrored to the global
                    // selectedDialMCUFaderType.
                    case "b3s":
                        if (!CustomRotateImageNeedsReset && !string.IsNullOrWhiteSpace(val) && val != settings.Rotate_Fader_Selected_Type)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId}  {key}  - '{settings.Rotate_Fader_Selected_Type}' => '{val}']"); }
                            settings.Rotate_Fader_Selected_Type = val;
                            fadersettingschanged = true;
                            rotateChanged = true;
                            if (val != GlobalSettings.globalSettings.selectedDialMCUFaderType)
                            {
                                GlobalSettings.globalSettings.selectedDialMCUFaderType = val;
                                saveGlobalSettings = true;
                            }
                        }
                        break;

                    // Fader-touch sending for the plain rotate function; changes only the stored
                    // flag and marks a refresh.
                    case "i15":
                        if (!string.IsNullOrWhiteSpace(val) && bool.TryParse(val, out bool rsf) && rsf != settings.Rotate_SendFaderTouch)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_SendFaderTouch - '{settings.Rotate_SendFaderTouch}' => '{val}']"); }
                            settings.Rotate_SendFaderTouch = rsf;
                            rotateChanged = true;
                        }
                        break;
                    // The knob span selection is stored as a raw string and only marks a refresh.
                    case "b1s":
                        if (!string.IsNullOrWhiteSpace(val) && val != settings.Rotate_Knob_Selected_Span)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId}  {key}  - '{settings.Rotate_Knob_Selected_Span}' => '{val}']"); }
                            settings.Rotate_Knob_Selected_Span = val;
                            rotateChanged = true;
                        }
                        break;
                    // A custom knob image path replaces the knob type setting itself, so
                    // Rotate_Knob_Selected_Type holds either a built-in type name or a file path.
                    // Separators are normalised after unescaping, so the same file picked twice
                    // compares equal.
                    case "a8":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            // get actual fullpath
                            string fullpath = Tools.FixSeparators(Uri.UnescapeDataString(val).Replace("C:\\fakepath\\", ""));

                            if (fullpath != settings.Rotate_Knob_Selected_Type)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_Knob_Selected_Type - '{settings.Rotate_Knob_Selected_Type}' => '{fullpath}']"); }
                                settings.Rotate_Knob_Selected_Type = fullpath;
                                CustomRotateImageNeedsReset = true;
                                fadersettingschanged = true;
                                rotateChanged = true;
                                // The extra design path is cleared whenever a new custom knob
                                // image is chosen. Setting the reset flag above makes any a7s or
                                // b3s key later in the payload be ignored.
                                settings.Rotate_Knob_AddDesign_Path = string.Empty;
                                if (fullpath != GlobalSettings.globalSettings.selectedDialMCUVpotType)
                                {
                                    GlobalSettings.globalSettings.selectedDialMCUVpotType = fullpath;
                                    saveGlobalSettings = true;
                                }
                            }
                        }
                        break;
                    // Custom fader image, the fader counterpart of a8. It writes
                    // Rotate_Fader_Selected_Type, clears the fader's extra design path and mirrors
                    // the path into the global fader type.
                    case "b4":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            // get actual fullpath
                            string fullpath = Tools.FixSeparators(Uri.UnescapeDataString(val).Replace("C:\\fakepath\\", ""));

                            if (fullpath != settings.Rotate_Fader_Selected_Type)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_Fader_Selected_Type - '{settings.Rotate_Fader_Selected_Type}' => '{fullpath}']"); }
                                settings.Rotate_Fader_Selected_Type = fullpath;
                                CustomRotateImageNeedsReset = true;
                                fadersettingschanged = true;
                                rotateChanged = true;
                                settings.Rotate_Fader_AddDesign_Path = string.Empty;
                                if (fullpath != GlobalSettings.globalSettings.selectedDialMCUFaderType)
                                {
                                    GlobalSettings.globalSettings.selectedDialMCUFaderType = fullpath;
                                    saveGlobalSettings = true;
                                }
                            }
                        }
                        break;
                    // Full-circle knob display; blank or non-boolean values leave the setting
                    // untouched.
                    case "a9":
                        if (!string.IsNullOrWhiteSpace(val) && bool.TryParse(val, out bool sdf) && sdf != settings.Rotate_Knob_Display_Full)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_Knob_Display_Full - '{settings.Rotate_Knob_Display_Full}' => '{val}']"); }
                            settings.Rotate_Knob_Display_Full = sdf;
                            rotateChanged = true;
                        }
                        break;
                    // Half knob display, parsed and applied the same way as the full-circle flag.
                    case "b0":
                        if (!string.IsNullOrWhiteSpace(val) && bool.TryParse(val, out bool shf) && shf != settings.Rotate_Knob_Display_Half)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_Knob_Display_Half - '{settings.Rotate_Knob_Display_Half}' => '{val}']"); }
                            settings.Rotate_Knob_Display_Half = shf;
                            rotateChanged = true;
                        }
                        break;

                    // Changing the rotate text selection sets translationChanged, so the
                    // translation attachment is redone and the translation file name refreshed
                    // after the loop.
                    case "c0s":
                        if (!string.IsNullOrWhiteSpace(val) && val != settings.Rotate_Selected_Text)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_Selected_Text - '{settings.Rotate_Selected_Text}' => '{val}']"); }
                            settings.Rotate_Selected_Text = val;
                            rotateChanged = true;
                            translationChanged = true;
                        }
                        break;

                    // Colour keys (c1, b6, b8, i11) ignore blank values, so a cleared colour field
                    // keeps the old colour. Each one sets colorChanged, which sends the final save
                    // through the background save thread.
                    case "c1":
                        if (val != settings.Rotate_Value_Color && !string.IsNullOrWhiteSpace(val))
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_Value_Color - '{settings.Rotate_Value_Color}' => '{val}']"); }
                            settings.Rotate_Value_Color = val;
                            colorChanged = true;
                            rotateChanged = true;
                        }
                        break;

                    // Unlike most keys, the title text has no blank check, so an empty string is
                    // stored and clears the title.
                    case "b5":
                        if (val != settings.Rotate_TitleText)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_TitleText - '{settings.Rotate_TitleText}' => '{val}']"); }
                            settings.Rotate_TitleText = val;
                            rotateChanged = true;
                        }
                        break;
                    // The title selection must be non-blank; it is stored as given.
                    case "h0s":
                        if (!string.IsNullOrWhiteSpace(val) && val != settings.Rotate_Selected_Title)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_Selected_Title - '{settings.Rotate_Selected_Title}' => '{val}']"); }
                            settings.Rotate_Selected_Title = val;
                            rotateChanged = true;
                        }
                        break;
                    case "b6":
                        if (val != settings.Rotate_Title_Color && !string.IsNullOrWhiteSpace(val))
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_Title_Color - '{settings.Rotate_Title_Color}' => '{val}']"); }
                            settings.Rotate_Title_Color = val;
                            colorChanged = true;
                            rotateChanged = true;
                        }
                        break;
                    case "b8":
                        if (val != settings.Rotate_Title_Background && !string.IsNullOrWhiteSpace(val))
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_Title_Background - '{settings.Rotate_Title_Background}' => '{val}']"); }
                            settings.Rotate_Title_Background = val;
                            colorChanged = true;
                            rotateChanged = true;
                        }
                        break;
                    // The collision-avoidance choice is stored as its raw option string.
                    case "c6s":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            if (val != settings.Rotate_Selected_AvoidCollision)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_Selected_AvoidCollision - '{settings.Rotate_Selected_AvoidCollision}' => '{val}']"); }
                                settings.Rotate_Selected_AvoidCollision = val;
                                rotateChanged = true;
                            }
                        }
                        break;
                    // Rotate translation file path, cleaned like the image paths. A change marks
                    // translationChanged so the new file is attached after the loop.
                    case "c4":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            // get actual fullpath
                            string fullpath = Tools.FixSeparators(Uri.UnescapeDataString(val).Replace("C:\\fakepath\\", ""));

                            if (fullpath != settings.Rotate_TranslationFileFullPath)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_TranslationFileFullPath - '{settings.Rotate_TranslationFileFullPath}' => '{fullpath}']"); }
                                settings.Rotate_TranslationFileFullPath = fullpath;
                                rotateChanged = true;
                                translationChanged = true;
                            }
                        }
                        break;

                    case "dp":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            if (bool.TryParse(val, out bool value) && value != settings.Rotate_DeselectTrack)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_DeselectTrack - '{settings.Rotate_DeselectTrack}' => '{val}']"); }
                                settings.Rotate_DeselectTrack = value;
                                rotateChanged = true;
                            }
                        }
                        break;

                    // VU meter display on or off; only a parsed boolean that differs is applied.
                    case "i0":
                        if (!string.IsNullOrWhiteSpace(val) && bool.TryParse(val, out bool x2) && x2 != settings.Rotate_VUMeterDisplay)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_VUMeterDisplay - '{settings.Rotate_VUMeterDisplay}' => '{val}']"); }
                            settings.Rotate_VUMeterDisplay = x2;
                            rotateChanged = true;
                        }
                        break;

                    // Mute-state display toggle. The mute keys i7, i8, i12 and i10 are all
                    // booleans that need a successful parse and a differing value; i11 below is
                    // the mute colour string.
                    case "i7":
                        if (!string.IsNullOrWhiteSpace(val) && bool.TryParse(val, out bool showMuteState) && showMuteState != settings.Rotate_MuteStateDisplay)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_MuteStateDisplay - '{settings.Rotate_MuteStateDisplay}' => '{val}']"); }
                            settings.Rotate_MuteStateDisplay = showMuteState;
                            rotateChanged = true;
                        }
                        break;

                    // Mute background flag, same boolean handling as the other mute toggles.
                    case "i8":
                        if (!string.IsNullOrWhiteSpace(val) && bool.TryParse(val, out bool mtb) && mtb != settings.Rotate_Mute_Background)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_Mute_Background - '{settings.Rotate_Mute_Background}' => '{val}']"); }
                            settings.Rotate_Mute_Background = mtb;
                            rotateChanged = true;
                        }
                        break;

                    // Mute handle flag, same boolean handling.
                    case "i12":
                        if (!string.IsNullOrWhiteSpace(val) && bool.TryParse(val, out bool hd) && hd != settings.Rotate_Mute_Handle)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_Mute_Handle - '{settings.Rotate_Mute_Handle}' => '{val}']"); }
                            settings.Rotate_Mute_Handle = hd;
                            rotateChanged = true;
                        }
                        break;

                    // Mute colourise flag, same boolean handling.
                    case "i10":
                        if (!string.IsNullOrWhiteSpace(val) && bool.TryParse(val, out bool fd) && fd != settings.Rotate_Mute_Colorize)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_Mute_Colorize - '{settings.Rotate_Mute_Colorize}' => '{val}']"); }
                            settings.Rotate_Mute_Colorize = fd;
                            rotateChanged = true;
                        }
                        break;

                    case "i11":
                        if (val != settings.Rotate_Mute_Color && !string.IsNullOrWhiteSpace(val))
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_Mute_Color - '{settings.Rotate_Mute_Color}' => '{val}']"); }
                            settings.Rotate_Mute_Color = val;
                            colorChanged = true;
                            rotateChanged = true;
                        }
                        break;
                    // The title position is stored as its raw option string.
                    case "srtp":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            if (val != settings.Rotate_SelectedTitlePosition)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Rotate_SelectedTitlePosition - '{settings.Rotate_SelectedTitlePosition}' => '{val}']"); }
                                settings.Rotate_SelectedTitlePosition = val;
                                rotateChanged = true;
                            }
                        }
                        break;

                    // Rotate-while-pressed area, handled like g8s but with the RotateWP command's
                    // name for the lookup and without deriving a display type. It also sets the
                    // shared function-touched flag, which suppresses later function keys for every
                    // area, not just this one.
                    case "h3s":
                        if (!string.IsNullOrWhiteSpace(val) && val != settings.RotateWP_selectedArea)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} {key} - '{settings.RotateWP_selectedArea}' => '{val}']"); }

                            MCUButtonCommand sfc = dial_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.Name == dial_common.RotateWPCommand?.Name && x.Area == val).FirstOrDefault();
                            string realName = sfc?.ID ?? string.Empty;

                            settings.RotateWP_selectedArea = val;
                            settings.RotateWP_selectedAreaName = GetPressAreaItems().Where(m => m.InternalName == val).Select(m => m.Name).FirstOrDefault();
                            PrepareRotateWPFunctionDropdown(realName, true);

                            setting_touched_rotate_fn = true;
                            fadersettingschanged = true;
                            rotateChanged = true;
                        }
                        break;
                    // Rotate-while-pressed function. Like g7s, it is skipped after any area change
                    // earlier in the payload. The command name is stored before the type value.
                    case "h4s":
                        if (!string.IsNullOrWhiteSpace(val) && !setting_touched_rotate_fn && val != settings.RotateWP_Selected_Command_Type)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"MCU:ReceivedSettings [{Connection.ContextId} RotateWP_Selected_Command_Type - {settings.RotateWP_Selected_Command_Type} => {val}]"); }
                            settings.RotateWP_Selected_Command_TypeName = dial_common.RotateWPCommand?.Name;
                            settings.RotateWP_Selected_Command_Type = val;

                            fadersettingschanged = true;
                            rotateChanged = true;
                        }
                        break;

                    // The minimum for rotate-while-pressed is stored as a raw string, with blank
                    // values ignored.
                    case "d2":
                        if (!string.IsNullOrWhiteSpace(val) && val != settings.RotateWP_CC_Min)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} RotateWP_CC_Min - '{settings.RotateWP_CC_Min}' => '{val}']"); }
                            settings.RotateWP_CC_Min = val;
                            rotateChanged = true;
                        }
                        break;

                    // The maximum for rotate-while-pressed is handled the same way as its minimum.
                    case "d3":
                        if (!string.IsNullOrWhiteSpace(val) && val != settings.RotateWP_CC_Max)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} RotateWP_CC_Max - '{settings.RotateWP_CC_Max}' => '{val}']"); }
                            settings.RotateWP_CC_Max = val;
                            rotateChanged = true;
                        }
                        break;

                    // The step for rotate-while-pressed checks and sets the same step latch as a4,
                    // so at most one step key per payload is accepted.
                    case "d4":
                        if (!rotateWPResetStep && !string.IsNullOrWhiteSpace(val) && val != settings.RotateWP_CC_Step)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} RotateWP_CC_Step - '{settings.RotateWP_CC_Step}' => '{val}']"); }
                            rotateWPResetStep = true;
                            settings.RotateWP_CC_Step = val;
                            rotateChanged = true;
                        }
                        break;
                    // The display choice for rotate-while-pressed is stored as its raw option
                    // string.
                    case "e6s":
                        if (!string.IsNullOrWhiteSpace(val) && val != settings.RotateWP_Selected_Display)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} RotateWP_Selected_Display - '{settings.RotateWP_Selected_Display}' => '{val}']"); }
                            settings.RotateWP_Selected_Display = val;
                            rotateChanged = true;
                        }
                        break;
                    // The text selection for rotate-while-pressed also sets translationChanged,
                    // like c0s.
                    case "e8s":
                        if (!string.IsNullOrWhiteSpace(val) && val != settings.RotateWP_Selected_Text)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} RotateWP_Selected_Text - '{settings.RotateWP_Selected_Text}' => '{val}']"); }
                            settings.RotateWP_Selected_Text = val;
                            rotateChanged = true;
                            translationChanged = true;
                        }
                        break;
                    // Translation file for rotate-while-pressed: unescaped, fakepath prefix
                    // removed, separators normalised, then compared with the stored path.
                    case "f1":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            // get actual fullpath
                            string fullpath = Tools.FixSeparators(Uri.UnescapeDataString(val).Replace("C:\\fakepath\\", ""));
                            if (fullpath != settings.RotateWP_TranslationFileFullPath)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} RotateWP_TranslationFileFullPath - '{settings.RotateWP_TranslationFileFullPath}' => '{fullpath}']"); }
                                settings.RotateWP_TranslationFileFullPath = fullpath;
                                rotateChanged = true;
                                translationChanged = true;
                            }
                        }
                        break;
                    // Deselect-track flag for rotate-while-pressed.
                    case "i4":
                        if (!string.IsNullOrWhiteSpace(val) && bool.TryParse(val, out bool bdwp) && bdwp != settings.RotateWP_DeselectTrack)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} RotateWP_ShowDeselectTrack - '{settings.RotateWP_DeselectTrack}' => '{val}']"); }
                            settings.RotateWP_DeselectTrack = bdwp;
                            rotateChanged = true;
                        }
                        break;
                    // Fader-touch flag for rotate-while-pressed, independent of the plain rotate's
                    // i15.
                    case "i16":
                        if (!string.IsNullOrWhiteSpace(val) && bool.TryParse(val, out bool rsf2) && rsf2 != settings.RotateWP_SendFaderTouch)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} RotateWP_SendFaderTouch - '{settings.RotateWP_SendFaderTouch}' => '{val}']"); }
                            settings.RotateWP_SendFaderTouch = rsf2;
                            rotateChanged = true;
                        }
                        break;

                    // Item selection time has no blank guard in its condition. A blank value that
                    // differs from the stored one is saved as "0": stored "500" with incoming ""
                    // becomes "0". A stored "0" with incoming "" still counts as a change, because
                    // "" differs from "0".
                    case "ist":
                        if (val != settings.RotateWP_showItemSelectionTime)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} RotateWP_showItemSelectionTime - {settings.RotateWP_showItemSelectionTime} => {val}]"); }
                            settings.RotateWP_showItemSelectionTime = string.IsNullOrWhiteSpace(val) ? "0" : val;
                            rotateChanged = true;
                        }
                        break;

                    // The selection option for rotate-while-pressed is stored as a raw string.
                    case "si20":
                        if (!string.IsNullOrWhiteSpace(val) && val != settings.RotateWP_selectedSelectOption)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} RotateWP_selectedSelectOption - '{settings.RotateWP_selectedSelectOption}' => '{val}']"); }
                            settings.RotateWP_selectedSelectOption = val;
                            rotateChanged = true;
                        }
                        break;

                    // Step type for rotate-while-pressed, counterpart of a20.
                    case "a22":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            if (val != settings.RotateWP_SelectedStepType)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialScript:ReceivedSettings [{Connection.ContextId} RotateWP_SelectedStepType - '{settings.RotateWP_SelectedStepType}' => '{val}']"); }
                                settings.RotateWP_SelectedStepType = val;
                                rotateChanged = true;
                            }
                        }
                        break;

                    // Press area change. As with the rotate area, the matching command with the
                    // press command's name in the new area supplies an ID, possibly empty, for
                    // rebuilding the press function dropdown. It also sets the shared
                    // function-touched flag.
                    case "sA":
                        if (val != settings.Press_selectedArea && !string.IsNullOrWhiteSpace(val))
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} {key} - {settings.Press_selectedArea} => {val}]"); }
                            MCUButtonCommand sfc = dial_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.Name == dial_common.PressCommand?.Name && x.Area == val).FirstOrDefault();
                            string realName = sfc?.ID ?? string.Empty;

                            settings.Press_selectedArea = val;
                            settings.Press_selectedAreaName = GetPressAreaItems().Where(m => m.InternalName == val).Select(m => m.Name).FirstOrDefault();
                            PreparePressFunctionDropdown(realName, true);

                            rotateChanged = true;
                            setting_touched_rotate_fn = true;
                        }
                        break;
                    // A press function change sets midiChanged as well as a refresh, so a new
                    // press function reconnects MIDI after the loop.
                    case "sF":
                        if (!string.IsNullOrWhiteSpace(val) && !setting_touched_rotate_fn)
                        {
                            if (val != settings.Press_Selected_Command_Type)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Press_Selected_Command_Type - {settings.Press_Selected_Command_Type} => {val}]"); }

                                settings.Press_Selected_Command_TypeName = dial_common.PressCommand?.Name;
                                settings.Press_Selected_Command_Type = val;

                                midiChanged = true;
                                rotateChanged = true;
                            }
                        }
                        break;
                    // The press deselect flag is only applied after a successful boolean parse.
                    case "i6":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            if (bool.TryParse(val, out bool value))
                            {
                                if (!string.IsNullOrWhiteSpace(val) && value != settings.Press_DeselectTrack)
                                {
                                    if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Press_DeselectTrack - '{settings.Press_DeselectTrack}' => '{val}']"); }
                                    settings.Press_DeselectTrack = value;
                                    rotateChanged = true;
                                }
                            }
                        }
                        break;


                    // Left-tap area. The command lookup uses the press command's name, the same as
                    // the sA case, before rebuilding the left-tap function dropdown.
                    case "sA_tl":
                        if (val != settings.Tap_Left_selectedArea && !string.IsNullOrWhiteSpace(val))
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Tap_Left_selectedArea - {settings.Tap_Left_selectedArea} => {val}]"); }
                            MCUButtonCommand sfc = dial_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.Name == dial_common.PressCommand?.Name && x.Area == val).FirstOrDefault();
                            string realName = sfc?.ID ?? string.Empty;

                            settings.Tap_Left_selectedArea = val;
                            settings.Tap_Left_selectedAreaName = GetPressAreaItems().Where(m => m.InternalName == val).Select(m => m.Name).FirstOrDefault();
                            PrepareTapLeftFunctionDropdown(realName, true);
                            rotateChanged = true;
                            setting_touched_rotate_fn = true;
                        }
                        break;
                    // Left-tap function; skipped after any area change in this payload, and it
                    // sets midiChanged like the press function.
                    case "sF_tl":
                        if (!string.IsNullOrWhiteSpace(val) && !setting_touched_rotate_fn)
                        {
                            if (val != settings.Tap_Left_Selected_Command_Type)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Tap_Left_Selected_Command_Type - {settings.Tap_Left_Selected_Command_Type} => {val}]"); }

                                settings.Tap_Left_Selected_Command_TypeName = dial_common.PressCommand?.Name;
                                settings.Tap_Left_Selected_Command_Type = val;

                                midiChanged = true;
                                rotateChanged = true;
                            }
                        }
                        break;
                    // State icon on or off for the left tap.
                    case "g3_tl":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            if (bool.TryParse(val, out bool value))
                            {
                                if (!string.IsNullOrWhiteSpace(val) && value != settings.Tap_Left_ShowStateIcon)
                                {
                                    if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Tap_Left_ShowStateIcon - '{settings.Tap_Left_ShowStateIcon}' => '{val}']"); }
                                    settings.Tap_Left_ShowStateIcon = value;
                                    rotateChanged = true;
                                }
                            }
                        }
                        break;
                    // The left-tap "on" icon path is stored in both the path and image fields. It
                    // is not separator-normalised, unlike the knob, fader and translation paths.
                    case "g6_tl":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            // get actual fullpath
                            string fullpath = Uri.UnescapeDataString(val).Replace("C:\\fakepath\\", "");

                            if (fullpath != settings.Tap_Left_OnIconPath)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Tap_Left_OnIconPath - '{settings.Tap_Left_OnIconPath}' => '{fullpath}']"); }
                                settings.Tap_Left_OnIconPath = fullpath;
                                settings.Tap_Left_OnIconImage = fullpath;
                                rotateChanged = true;
                            }
                        }
                        break;
                    // The left-tap "off" icon path is handled like the "on" icon.
                    case "g5_tl":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            // get actual fullpath
                            string fullpath = Uri.UnescapeDataString(val).Replace("C:\\fakepath\\", "");

                            if (fullpath != settings.Tap_Left_OffIconPath)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Tap_Left_OffIconPath - '{settings.Tap_Left_OffIconPath}' => '{fullpath}']"); }
                                settings.Tap_Left_OffIconPath = fullpath;
                                settings.Tap_Left_OffIconImage = fullpath;
                                rotateChanged = true;
                            }
                        }
                        break;
                    // Deselect-track flag for the left tap.
                    case "i6_tl":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            if (bool.TryParse(val, out bool value))
                            {
                                if (!string.IsNullOrWhiteSpace(val) && value != settings.Tap_Left_DeselectTrack)
                                {
                                    if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Tap_Left_DeselectTrack - '{settings.Tap_Left_DeselectTrack}' => '{val}']"); }
                                    settings.Tap_Left_DeselectTrack = value;
                                    rotateChanged = true;
                                }
                            }
                        }
                        break;

                    // Large icons are one shared option: this writes both the left and right
                    // settings and sets the latch, so a later sli_t in the same payload cannot
                    // override it.
                    case "sli_tl":
                        if (!selectedLargeIconSetting && !string.IsNullOrWhiteSpace(val))
                        {
                            if (bool.TryParse(val, out bool value))
                            {
                                if (!string.IsNullOrWhiteSpace(val) && value != settings.Tap_Left_ShowLargeIcons)
                                {
                                    if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Left_ShowLargeIcons - '{settings.Tap_Left_ShowLargeIcons}' => '{val}']"); }
                                    settings.Tap_Left_ShowLargeIcons = value;
                                    settings.Tap_Right_ShowLargeIcons = value;
                                    rotateChanged = true;
                                    selectedLargeIconSetting = true;
                                }
                            }
                        }
                        break;

                    // Right-tap area, handled the same way as the left tap, with the press
                    // command's name used for the lookup.
                    case "sA_t":
                        if (val != settings.Tap_Right_selectedArea && !string.IsNullOrWhiteSpace(val))
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Tap_Right_selectedArea - {settings.Tap_Right_selectedArea} => {val}]"); }
                            MCUButtonCommand sfc = dial_common.SelectedLayoutFile?.GetCommands()?.Where(x => x.Name == dial_common.PressCommand?.Name && x.Area == val).FirstOrDefault();
                            string realName = sfc?.ID ?? string.Empty;

                            settings.Tap_Right_selectedArea = val;
                            settings.Tap_Right_selectedAreaName = GetPressAreaItems().Where(m => m.InternalName == val).Select(m => m.Name).FirstOrDefault();
                            PrepareTapRightFunctionDropdown(realName, true);
                            rotateChanged = true;
                            setting_touched_rotate_fn = true;
                        }
                        break;

                    // Right-tap function; skipped after any area change, and it sets midiChanged.
                    case "sF_t":
                        if (!string.IsNullOrWhiteSpace(val) && !setting_touched_rotate_fn)
                        {
                            if (val != settings.Tap_Right_Selected_Command_Type)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Tap_Right_Selected_Command_Type - {settings.Tap_Right_Selected_Command_Type} => {val}]"); }

                                settings.Tap_Right_Selected_Command_TypeName = dial_common.PressCommand?.Name;
                                settings.Tap_Right_Selected_Command_Type = val;

                                midiChanged = true;
                                rotateChanged = true;
                            }
                        }
                        break;

                    // State icon on or off for the right tap.
                    case "g3_t":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            if (bool.TryParse(val, out bool value))
                            {
                                if (!string.IsNullOrWhiteSpace(val) && value != settings.Tap_Right_ShowStateIcon)
                                {
                                    if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Tap_Right_ShowStateIcon - '{settings.Tap_Right_ShowStateIcon}' => '{val}']"); }
                                    settings.Tap_Right_ShowStateIcon = value;
                                    rotateChanged = true;
                                }
                            }
                        }
                        break;
                    // The right-tap "on" icon path is stored in both the path and image fields,
                    // unnormalised.
                    case "g6_t":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            // get actual fullpath
                            string fullpath = Uri.UnescapeDataString(val).Replace("C:\\fakepath\\", "");

                            if (fullpath != settings.Tap_Right_OnIconPath)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Tap_Right_OnIconPath - '{settings.Tap_Right_OnIconPath}' => '{fullpath}']"); }
                                settings.Tap_Right_OnIconPath = fullpath;
                                settings.Tap_Right_OnIconImage = fullpath;
                                rotateChanged = true;
                            }
                        }
                        break;
                    // The right-tap "off" icon path is handled like its "on" icon.
                    case "g5_t":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            // get actual fullpath
                            string fullpath = Uri.UnescapeDataString(val).Replace("C:\\fakepath\\", "");

                            if (fullpath != settings.Tap_Right_OffIconPath)
                            {
                                if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Tap_Right_OffIconPath - '{settings.Tap_Right_OffIconPath}' => '{fullpath}']"); }
                                settings.Tap_Right_OffIconPath = fullpath;
                                settings.Tap_Right_OffIconImage = fullpath;
                                rotateChanged = true;
                            }
                        }
                        break;
                    // Deselect-track flag for the right tap.
                    case "i6_t":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            if (bool.TryParse(val, out bool value))
                            {
                                if (!string.IsNullOrWhiteSpace(val) && value != settings.Tap_Right_DeselectTrack)
                                {
                                    if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Tap_Right_DeselectTrack - '{settings.Tap_Right_DeselectTrack}' => '{val}']"); }
                                    settings.Tap_Right_DeselectTrack = value;
                                    rotateChanged = true;
                                }
                            }
                        }
                        break;

                    // Mirror of sli_tl. Whichever large-icon key comes first in the payload and
                    // differs from its stored side sets both sides; the other key is then skipped.
                    case "sli_t":
                        if (!selectedLargeIconSetting && !string.IsNullOrWhiteSpace(val))
                        {
                            if (bool.TryParse(val, out bool value))
                            {
                                if (!string.IsNullOrWhiteSpace(val) && value != settings.Tap_Right_ShowLargeIcons)
                                {
                                    if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"Dial:ReceivedSettings [{Connection.ContextId} Tap_Right_ShowLargeIcons - '{settings.Tap_Left_ShowLargeIcons}' => '{val}']"); }
                                    settings.Tap_Right_ShowLargeIcons = value;
                                    settings.Tap_Left_ShowLargeIcons = value;
                                    selectedLargeIconSetting = true;
                                    rotateChanged = true;
                                }
                            }
                        }
                        break;

                    // Logging is turned on or off by creating or deleting the logger's trigger
                    // file immediately. This key does not mark rotateChanged, so on its own it
                    // causes no refresh or save here.
                    case "el":
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            if (bool.TryParse(val, out bool value))
                            {
                                if (settings.enableLogging != value)
                                {
                                    if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} EnableLogging - '{settings.enableLogging}' => '{val}']"); }
                                    settings.enableLogging = value;

                                    if (settings.enableLogging)
                                        MyLogger.CreateLogTriggerFile();
                                    else
                                        MyLogger.DeleteLogTriggerFile();
                                }
                            }
                        }
                        break;
                    // A layout selection change is stored locally and globally. It sets
                    // layoutChanged so HandleMCULayout reloads the layout after the loop.
                    case "sly":
                        if (val != settings.selectedMackieLayout && !string.IsNullOrWhiteSpace(val))
                        {
                            settings.selectedMackieLayout = val;
                            if (val != GlobalSettings.globalSettings.selectedMackieLayout)
                            {
                                GlobalSettings.globalSettings.selectedMackieLayout = val;
                                saveGlobalSettings = true;
                            }
                            layoutChanged = true;
                            rotateChanged = true;
                        }
                        break;

                    // Device number change. The per-device port pair is read from global settings
                    // and copied into this action, replacing its current ports. A device that has
                    // no initialised entry is first registered with the "no input" and "no output"
                    // ports. Because deviceChanged is then set, any smi or smo key later in the
                    // payload is ignored.
                    case "sdn":
                        if (val != settings.SelectedDeviceNumber && !string.IsNullOrWhiteSpace(val))
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} SelectedDeviceNumber - {settings.SelectedDeviceNumber} => {val}]"); }
                            settings.SelectedDeviceNumber = val;
                            if (val != GlobalSettings.globalSettings.selectedMCUNr)
                            {
                                GlobalSettings.globalSettings.selectedMCUNr = val;
                                saveGlobalSettings = true;
                            }

                            // dial_common.iDeviceNr is read right after SelectedDeviceNumber was
                            // updated, so the ports returned belong to the device chosen in this
                            // payload.
                            GlobalMCUItem os = GlobalSettings.globalSettings.GetMCUPorts(dial_common.iDeviceNr);
                            if (!os.IsInitialized)
                            {
                                GlobalSettings.globalSettings.SetMCUPorts(dial_common.iDeviceNr, MidiController.NoMidiInput, MidiController.NoMidiOutput, false);
                            }
                            // reset values
                            settings.selectedMidiInPort = os.InPort;
                            settings.selectedMidiOutPort = os.OutPort;

                            midiChanged = true;
                            deviceChanged = true;
                            // Forced false so that the post-loop store does not write this
                            // action's ports back over the device entry they were just read from.
                            midiPortsChanged = false;
                            rotateChanged = true;
                        }
                        break;

                    // Manual MIDI input port choice; ignored when the device changed earlier in
                    // the same payload. It marks both a reconnect and a store of the ports for the
                    // current device.
                    case "smi":
                        if (!string.IsNullOrWhiteSpace(val) && val != settings.selectedMidiInPort && !deviceChanged)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} selectedMidiInPort - '{settings.selectedMidiInPort}' => '{val}']"); }
                            settings.selectedMidiInPort = val;
                            midiChanged = true;
                            midiPortsChanged = true;
                            rotateChanged = true;
                        }
                        break;

                    // Manual MIDI output port choice, with the same rules as the input port.
                    case "smo":
                        if (!string.IsNullOrWhiteSpace(val) && val != settings.selectedMidiOutPort && !deviceChanged)
                        {
                            if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} selectedMidiOutPort - '{settings.selectedMidiOutPort}' => '{val}']"); }
                            settings.selectedMidiOutPort = val;
                            midiChanged = true;
                            midiPortsChanged = true;
                            rotateChanged = true;
                        }
                        break;

                    // This key is accepted without doing anything, so it never appears in the
                    // unknown-property log.
                    case "c3":
                        break;

                    // Unknown keys are only logged; they never change settings or flags.
                    default:
                        if (MyLogger.ShouldILog) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} Unknown property: {key} - {val}]"); }
                        break;
                }
            }
            // Recomputed after all keys are applied. A layout change caused by any setting, even
            // one whose case did not set rotateChanged, still counts as a change.
            var desiredLayout = GetLayout();
            rotateChanged = rotateChanged || originalLayout != desiredLayout;

            // Nothing differed, so no refresh, reconnect or save is done for this payload.
            if (!rotateChanged)
            {
                if (MyLogger.ShouldILogLevel2) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} No changes made]"); }
                return;
            }
            // Any accepted change clears the first-run flag, and that is saved with the rest
            // below.
            if (settings.showInit) { settings.showInit = false; }

            // A save thread still pending from an earlier payload is cancelled before new work
            // starts. Only the colour path below starts a new thread.
            SaveThreadToken?.Cancel();
            if (MyLogger.ShouldILogLevel2) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} SaveThreadToken cancelled]"); }

            // Ports the user picked by hand are written to the per-device store. The result is
            // OR-ed in, so a true return makes the global settings be saved at the end.
            if (midiPortsChanged && !deviceChanged)
            {
                saveGlobalSettings |= GlobalSettings.globalSettings.SetMCUPorts(dial_common.iDeviceNr, settings.selectedMidiInPort, settings.selectedMidiOutPort, true);
            }

            // A new MCU layout selection is reloaded with MCUFileController_FilesChangedEvent as
            // its handler.
            if (layoutChanged)
            {
                dial_common.HandleMCULayout(MCUFileController_FilesChangedEvent);
            }
            // The LayoutFileChanged subscription is moved from the old layout to the new one.
            // Detaching first keeps the action subscribed to one layout at a time.
            if (desiredLayout != originalLayout)
            {
                LayoutFileController.DetachFromLayoutFile(Connection.ContextId, originalLayout, LayoutFileChanged);
                LayoutFileController.AttachToLayoutFile(Connection.ContextId, desiredLayout, LayoutFileChanged);
            }
            // ConnectMidi runs first, so MidiIn and MidiOut hold the new ports when the change is
            // reported, next to the ports captured before the loop.
            if (midiChanged)
            {
                ConnectMidi();
                SelectedChannelController.Instance.ReportSelectedChannelPortChanged(DeviceNr, selectedInPort, selectedOutPort, MidiIn, MidiOut);
            }
            // Commands are reattached on every applied change, whatever kind it was, after any
            // layout reload and reconnect above.
            dial_common.AttachCommands();
            // Fader and Vpot config files are reattached only when a look, type, area or image
            // setting changed.
            if (fadersettingschanged)
            {
                dial_common.HandleFaderVpotAttachement(FaderConfigFileChanged, VpotConfigFileChanged);
            }
            // Translation files are reattached and the displayed translation file name rebuilt
            // when a text selection or translation path changed.
            if (translationChanged)
            {
                dial_common.HandleTranslationAttachement(null);
                PrepareRotateTranslationFileName();
            }
            // The inspector contents and visibility are rebuilt, then the display object and
            // current value are redrawn, so the dial reflects the new settings before they are
            // saved.
            PrepareThings();
            ShowHideThings();
            GetDisplayObject();
            ShowValue();
            // Colour changes are saved through SaveHandler on a new thread, with a fresh token.
            // The cancellation at the start of this block lets a following payload cancel that
            // token before starting its own thread.
            if (colorChanged)
            {
                SaveThreadToken = new CancellationTokenSource();
                SaveThread = new Thread(SaveHandler);
                SaveThread.Start(SaveThreadToken.Token);
                if (MyLogger.ShouldILogLevel2) { MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:ReceivedSettings [{Connection.ContextId} SaveThreadToken created]"); }
            }
            else
            {
                // With no colour change, the settings are saved directly on the calling thread.
                SaveSettings();
            }
            // The global settings are written once, after the action's own settings, and only if
            // some mirrored value or the port store reported a difference.
            if (saveGlobalSettings)
                SaveGlobalSettings();
        }
        #endregion
    }
}
