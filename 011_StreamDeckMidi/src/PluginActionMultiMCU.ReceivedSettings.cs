/*
 * Turns a settings message into changes on a four-slot MCU dial action, one JSON property at a
 * time: each known key is compared with the stored value and written only when it differs. Slot
 * values go through the GSV/SSV and GBV/SBV pairs with the slot number, while unnumbered keys
 * write fields of settings directly. Many cases also copy the new value into
 * GlobalSettings.globalSettings as a default, and the global settings are saved after the action's
 * own settings only when such a default or a port entry really changed. Colour and opacity edits
 * are saved on a background thread and every other change synchronously. A payload that changes
 * nothing returns before any of that work.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StreamDeck_Midi
{
    public partial class PluginActionMultiMCU : BarRaider.SdTools.EncoderBase
    {
        /// <summary>
        /// This applies every property the configuration panel sends. Keys ending in _1.._4 address
        /// one of four slots. Most follow-up work (MIDI reconnect, layout, translation, redraw,
        /// save) is only flagged inside the loop and done once afterwards in a fixed order.
        /// </summary>
        public override void ReceivedSettings(BarRaider.SdTools.ReceivedSettingsPayload payload)
        {
            // The entry is logged with the context id before any key is read, so it also appears
            // for payloads that turn out to change nothing.
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "MultiMCU:ReceivedSettings [" + Connection.ContextId + "]");
            // SendToPlugin means at least one value changed. Without it the method returns before
            // saving anything.
            bool saveGlobalSettings = false;
            bool SendToPlugin = false;
            // Only smi and smo set this, and sdn sets it back to false. A device switch later in
            // the payload therefore cancels a port edit made earlier in it. After the loop this
            // flag decides whether the per-device global port entry is rewritten.
            bool FixPortNames = false;
            // Every colour change and the opacity change raise this. After the loop it chooses the
            // background save thread instead of the synchronous SaveSettings call.
            bool MakeButtonNonDirty = false;
            // Rotate and rotate-with-press area changes, rotate command type changes and the two
            // 4-pot display switches (dos, doj) raise this. After the loop it leads to
            // HandleStreamDeckLayout, whose result is OR'd into CommandHandled.
            bool MakeScreenNonDirty = false;
            // Area or command type changes of rotate or rotate-with-press and layout, device or
            // port changes raise this. After the loop it runs ConnectMidi, reports the port names
            // and rebuilds both port lists.
            bool InitMidi = false;
            // Most visible changes raise this. InitMidi also forces it to true after the loop, so
            // a reconnect always ends in a redraw even when no case in the loop asked for one.
            bool UpdateDisplay = false;
            // Area and command type changes of rotate, the rotate-with-press area change and the
            // knob and fader design keys raise this. After the loop it re-attaches the fader and
            // vpot design files and rebuilds their display dropdowns.
            bool UpdateButton = false;
            // Selected text, translation file, area and command type changes raise this. After the
            // loop it re-attaches translation and rebuilds the translation file name list.
            bool InitTranslation = false;
            // Only the layout key sly raises this, and it reloads the layout file before MIDI is
            // reconnected.
            bool MakeMCULayoutNonDirty = false;
            // One flag covers all slots and the three area keys h3s, sA and sA_t. It both guards
            // later command type keys in the loop and is otherwise not read after the loop.
            bool MakePressTapNonDirty = false;
            // Only sdn raises this. It makes later smi and smo keys in the same payload be skipped
            // and keeps the end-of-method port write from running.
            bool DeviceChanged = false;
            // The rotate step (a4) and the rotate-with-press step (d4) share this flag across all
            // four slots, so at most one step value is stored per payload. Example: a4_1="2"
            // followed by d4_3="5", both different from what is stored, stores only a4_1. d4_3 is
            // skipped. An a4 key that is blank or unchanged does not raise the flag.
            bool StepChanged = false;
            // An a8 upload that is actually stored raises this. From then on every a7s key in the
            // payload is skipped, in any slot, so the uploaded file stays the selected knob type.
            bool KnobDesignAdded = false;
            // A b4 upload that is actually stored raises this. Any b3s key later in the payload is
            // then skipped, whatever its slot, so the uploaded fader design is not overwritten by
            // a dropdown value.
            bool FaderDesignAdded = false;

#pragma warning disable IDE0059 // Unnecessary assignment of a value
            // CommandHandled is passed to ShowValue. It ends up true when a rotate slot switches
            // between fader and non-fader, or when HandleStreamDeckLayout returns true.
            bool CommandHandled = false;
#pragma warning restore IDE0059 // Unnecessary assignment of a value

            // Set on every call, before any key is handled and also when the payload changes
            // nothing.
            IsVisibleInPropertyInspector = true;

            // The port names are captured before any case runs. After ConnectMidi they are
            // reported together with the new ones.
            string oldMidiIn = MidiIn;
            string oldMidiOut = MidiOut;
            //Getting a list of all items sent and requesting handling of them

            var children = payload.Settings.Children().ToList();
            // The order of properties in the payload matters. The guard flags StepChanged,
            // KnobDesignAdded, FaderDesignAdded, MakePressTapNonDirty and DeviceChanged only block
            // keys handled after the key that set them. A key that comes earlier in the same
            // payload is still applied.
            foreach (var t in children)
            {
                // The settings object's children are its properties, so each one is cast to
                // JProperty to read its name and value.
                JProperty item = (JProperty)t;
                // The key is the property name as sent and is used unchanged both for the switch
                // and for the slot digit.
                string key = item.Name;
                // Every value is read as a string, and booleans are parsed with bool.TryParse.
                // Blank values are ignored by every case except the title text (b5_x) and
                // ItemSelectionTime (i19).
                string value = item.Value.ToObject<string>();




                // This is the slot number taken from the last character of the key, e.g. "g6u_t_2"
                // gives 2 and "a4_3" gives 3. It is computed for every key. Unnumbered keys such
                // as "sly" or "op" never pass it on.
                int keyPostfix = Tools.GetInt(key[^1].ToString());

                // Keys are matched exactly and case-sensitively. Any key that is not listed falls
                // to the default branch, which only logs it and sets no flag.
                switch (key)
                {
                    // The whole action is affected here, not one slot, so keyPostfix is not used.
                    case "ksso":
                        // A value that is not "true" or "false" is ignored. On a change the new
                        // state is applied to the collapsible sections at once and mirrored into
                        // the global default.
                        if (!string.IsNullOrWhiteSpace(value) && bool.TryParse(value, out bool kssoValue))
                        {
                            if (!string.IsNullOrWhiteSpace(value) && kssoValue != settings.KeepSingleSectionOpen)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"{"MultiMCU:ReceivedSettings"} [{Connection.ContextId} KeepSingleSectionOpen - '{settings.KeepSingleSectionOpen}' => '{value}']");

                                settings.KeepSingleSectionOpen = kssoValue;
                                SendToPlugin = true;
                                // The section handler gets an empty section name together with the
                                // new state. ShowHideThings runs here at once and, since this case
                                // also sets SendToPlugin, runs again after the loop.
                                collapsableHandler.KeepSingleSectionOpen(string.Empty, settings.KeepSingleSectionOpen);
                                ShowHideThings();
                                if (kssoValue != GlobalSettings.globalSettings.keepSingleSectionOpen)
                                {
                                    GlobalSettings.globalSettings.keepSingleSectionOpen = kssoValue;
                                    saveGlobalSettings = true;
                                }

                            }
                        }
                        break;

                    // All four slot keys share one body. The slot comes only from keyPostfix, so
                    // g8s_3 reads and writes slot 3 through GSV and SSV.
                    case "g8s_1":
                    case "g8s_2":
                    case "g8s_3":
                    case "g8s_4":

                        // selectedArea
                        string oldSelectedAreaRotate = GSV("Rotate_selectedArea", keyPostfix);
                        // The old area is held in a local because it is still passed on after SSV
                        // has already replaced the stored value. A blank value or the same area
                        // leaves everything untouched.
                        if (!string.IsNullOrWhiteSpace(value) && value != oldSelectedAreaRotate)
                        {
                            LogChange("Rotate_selectedArea", keyPostfix, oldSelectedAreaRotate, value);
                            // The fader state is read before the area is stored and again after
                            // the dropdowns are rebuilt. CommandHandled becomes true only when the
                            // slot switches between fader and non-fader, and ShowValue then gets
                            // that as its first argument.
                            bool oldRotWasFader = multi_common.IsFader("Rotate", keyPostfix);
                            SSV("Rotate_selectedArea", keyPostfix, value);
                            // This must run after SSV so the stored area is already the new one.
                            // It receives both the old and new area, and the value dropdown is
                            // rebuilt after it because it depends on the chosen function.
                            PrepareRotateFunctionDropdown(GSV("Rotate_Selected_Command_Type", keyPostfix), oldSelectedAreaRotate, value, true, keyPostfix);
                            PrepareRotateValueDropdown(keyPostfix);
                            // This is read after both dropdown rebuilds, so any change they make
                            // to the slot's stored settings is counted in the fader comparison.
                            bool newRotIsFader = multi_common.IsFader("Rotate", keyPostfix);
                            // An area change raises MakeScreenNonDirty, UpdateDisplay,
                            // UpdateButton, InitMidi and InitTranslation. After the loop this
                            // leads to a layout rebuild, a MIDI reconnect, re-attached designs and
                            // translation, and a redraw.
                            MakeScreenNonDirty = true;
                            UpdateDisplay = true;
                            UpdateButton = true;
                            InitMidi = true;
                            InitTranslation = true;
                            // This assignment overwrites rather than ORs. With several area or
                            // command type changes in one payload, only the last one decides,
                            // until HandleStreamDeckLayout is OR'd in after the loop.
                            CommandHandled = oldRotWasFader != newRotIsFader;
                            SendToPlugin = true;
                        }
                        break;

                    // Unlike the rotate-with-press, press and tap command types, this key is not
                    // skipped after an area change in the same payload. A g8s key and a g7s key
                    // for one slot are therefore both applied, in payload order.
                    case "g7s_1":
                    case "g7s_2":
                    case "g7s_3":
                    case "g7s_4":
                        //R_Comm_Type
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Selected_Command_Type", keyPostfix))
                        {
                            LogChange("Rotate_Selected_Command_Type", keyPostfix, GSV("Rotate_Selected_Command_Type", keyPostfix), value);
                            // rot and rot2 bracket only the SSV call. The value dropdown is
                            // rebuilt after rot2 is read, so it cannot affect the fader comparison
                            // here.
                            var rot = multi_common.IsFader("Rotate", keyPostfix);
                            SSV("Rotate_Selected_Command_Type", keyPostfix, value);

                            var rot2 = multi_common.IsFader("Rotate", keyPostfix);
                            // Only the value dropdown is rebuilt. The function dropdown for the
                            // current area is not touched by this case.
                            PrepareRotateValueDropdown(keyPostfix);
                            MakeScreenNonDirty = true;
                            UpdateDisplay = true;
                            UpdateButton = true;
                            InitMidi = true;
                            InitTranslation = true;
                            // As with the area change, the fader state is compared before and
                            // after storing the type. The last such key in the payload decides
                            // CommandHandled.
                            CommandHandled = rot != rot2;
                            SendToPlugin = true;

                            // The last chosen value is kept as the global default. The global
                            // settings are marked for saving only when that default actually
                            // changes.
                            if (value != GlobalSettings.globalSettings.selectedDialMCUCommandType)
                            {
                                GlobalSettings.globalSettings.selectedDialMCUCommandType = value;
                                saveGlobalSettings = true;
                            }
                        }
                        break;

                    // The minimum is stored as the received string and is not parsed here. Only
                    // SendToPlugin is raised, so the change is saved synchronously, but no
                    // reconnect or redraw is requested by this key.
                    case "a2_1":
                    case "a2_2":
                    case "a2_3":
                    case "a2_4":
                        //R_CC_Min
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_CC_Min", keyPostfix))
                        {
                            LogChange("Rotate_CC_Min", keyPostfix, GSV("Rotate_CC_Min", keyPostfix), value);
                            SSV("Rotate_CC_Min", keyPostfix, value);
                            SendToPlugin = true;
                        }
                        break;

                    // This works like the minimum: a non-blank value that differs is stored as a
                    // string, and only a save follows.
                    case "a3_1":
                    case "a3_2":
                    case "a3_3":
                    case "a3_4":

                        // R_CC_Max
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_CC_Max", keyPostfix))
                        {
                            LogChange("Rotate_CC_Max", keyPostfix, GSV("Rotate_CC_Max", keyPostfix), value);
                            SSV("Rotate_CC_Max", keyPostfix, value);
                            SendToPlugin = true;
                        }
                        break;

                    // The StepChanged guard is tested first. Once any step key has stored a change
                    // in this payload, this key is ignored for every slot.
                    case "a4_1":
                    case "a4_2":
                    case "a4_3":
                    case "a4_4":

                        // R_Step
                        if (!StepChanged && !string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_CC_Step", keyPostfix))
                        {
                            LogChange("Rotate_CC_Step", keyPostfix, GSV("Rotate_CC_Step", keyPostfix), value);
                            SSV("Rotate_CC_Step", keyPostfix, value);
                            // The flag is raised only after a step was actually stored, so an
                            // unchanged a4 key does not block a later d4 key.
                            StepChanged = true;
                            SendToPlugin = true;
                        }
                        break;

                    // The step type raises only UpdateDisplay and SendToPlugin. The result is a
                    // redraw and a synchronous save, with no reconnect.
                    case "a20_1":
                    case "a20_2":
                    case "a20_3":
                    case "a20_4":

                        // Rotate_SelectedStepType
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_SelectedStepType", keyPostfix))
                        {
                            LogChange("Rotate_SelectedStepType", keyPostfix, GSV("Rotate_SelectedStepType", keyPostfix), value);
                            SSV("Rotate_SelectedStepType", keyPostfix, value);
                            UpdateDisplay = true;
                            SendToPlugin = true;
                        }
                        break;

                    // The frame is stored per slot and also becomes the global default frame.
                    case "rfs_1":
                    case "rfs_2":
                    case "rfs_3":
                    case "rfs_4":

                        // Rotate_Selected_Frame
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Selected_Frame", keyPostfix))
                        {
                            LogChange("Rotate_Selected_Frame", keyPostfix, GSV("Rotate_Selected_Frame", keyPostfix), value);
                            SSV("Rotate_Selected_Frame", keyPostfix, value);
                            UpdateDisplay = true;
                            SendToPlugin = true;

                            // Example: the default frame is already the value chosen for slot 2.
                            // The frame is then stored in the slot only, and saveGlobalSettings
                            // stays as it was.
                            if (value != GlobalSettings.globalSettings.selectedDialFrame)
                            {
                                GlobalSettings.globalSettings.selectedDialFrame = value;
                                saveGlobalSettings = true;
                            }
                        }
                        break;

                    // Frame colour is one of the colour keys that raise MakeButtonNonDirty, so its
                    // save runs on the background thread.
                    case "rc_1":
                    case "rc_2":
                    case "rc_3":
                    case "rc_4":

                        // Rotate_Frame_Color
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Frame_Color", keyPostfix))
                        {
                            LogChange("Rotate_Frame_Color", keyPostfix, GSV("Rotate_Frame_Color", keyPostfix), value);
                            SSV("Rotate_Frame_Color", keyPostfix, value);
                            UpdateDisplay = true;
                            SendToPlugin = true;
                            MakeButtonNonDirty = true;

                            if (value != GlobalSettings.globalSettings.selectedDialFrameColor)
                            {
                                GlobalSettings.globalSettings.selectedDialFrameColor = value;
                                // The frame colour default only sets the delayedGlobalSave field.
                                // It does not set saveGlobalSettings, so this change alone does
                                // not save the global settings here.
                                delayedGlobalSave = true;
                            }
                        }
                        break;

                    // Example for slot 1: a8_1 uploads knob.png and is followed by a7s_1 naming
                    // another design, and knob.png is kept. With the order reversed, a7s_1 is
                    // stored first and the upload then replaces it.
                    case "a7s_1":
                    case "a7s_2":
                    case "a7s_3":
                    case "a7s_4":

                        // Rotate_Knob_Selected_Type
                        if (!KnobDesignAdded && !string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Knob_Selected_Type", keyPostfix))
                        {
                            LogChange("Rotate_Knob_Selected_Type", keyPostfix, GSV("Rotate_Knob_Selected_Type", keyPostfix), value);
                            SSV("Rotate_Knob_Selected_Type", keyPostfix, value);
                            UpdateButton = true;
                            UpdateDisplay = true;
                            SendToPlugin = true;

                            if (value != GlobalSettings.globalSettings.selectedDialMCUVpotType)
                            {
                                GlobalSettings.globalSettings.selectedDialMCUVpotType = value;
                                saveGlobalSettings = true;
                            }
                        }
                        break;

                    case "a8_1":
                    case "a8_2":
                    case "a8_3":
                    case "a8_4":

                        // Rotate_Kob_AddDesign
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // The uploaded file name is unescaped and the "C:\fakepath\" prefix
                            // added by browser file inputs is removed. For example,
                            // "C%3A%5Cfakepath%5Cknob.png" becomes "knob.png" before FixSeparators
                            // runs.
                            string newFile = Tools.FixSeparators(System.Uri.UnescapeDataString(value).Replace(@"C:\fakepath\", ""), false);
                            // The cleaned name is compared with the selected knob type, not with
                            // the upload field. Sending the same file again therefore changes
                            // nothing and leaves the upload field as it is.
                            if (newFile != GSV("Rotate_Knob_Selected_Type", keyPostfix))
                            {
                                LogChange("Rotate_Knob_Selected_Type", keyPostfix, GSV("Rotate_Knob_Selected_Type", keyPostfix), newFile);
                                SSV("Rotate_Knob_Selected_Type", keyPostfix, newFile);
                                UpdateButton = true;
                                KnobDesignAdded = true;
                                UpdateDisplay = true;
                                SendToPlugin = true;

                                // The upload field is emptied once its file has become the
                                // selected knob type. Only Rotate_Knob_Selected_Type keeps the
                                // file.
                                SSV("Rotate_Knob_AddDesign_Path", keyPostfix, string.Empty);

                                if (newFile != GlobalSettings.globalSettings.selectedDialMCUVpotType)
                                {
                                    GlobalSettings.globalSettings.selectedDialMCUVpotType = newFile;
                                    saveGlobalSettings = true;
                                }
                            }
                        }
                        break;

                    // Once FaderDesignAdded is set, the fader type dropdown value is ignored for
                    // all slots. As with the knob, a fader upload handled earlier in the payload
                    // wins over a dropdown value.
                    case "b3s_1":
                    case "b3s_2":
                    case "b3s_3":
                    case "b3s_4":

                        // Rotate_Fader_Selected_Type
                        if (!FaderDesignAdded && !string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Fader_Selected_Type", keyPostfix))
                        {
                            LogChange("Rotate_Fader_Selected_Type", keyPostfix, GSV("Rotate_Fader_Selected_Type", keyPostfix), value);
                            SSV("Rotate_Fader_Selected_Type", keyPostfix, value);
                            UpdateButton = true;
                            UpdateDisplay = true;
                            SendToPlugin = true;

                            if (value != GlobalSettings.globalSettings.selectedDialMCUFaderType)
                            {
                                GlobalSettings.globalSettings.selectedDialMCUFaderType = value;
                                saveGlobalSettings = true;
                            }
                        }
                        break;

                    // A change needs a value that bool.TryParse accepts and that differs from the
                    // stored one. No redraw flag is raised, so only a synchronous save follows.
                    case "i15_1":
                    case "i15_2":
                    case "i15_3":
                    case "i15_4":
                        // Rotate_SendFaderTouch
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool on))
                            {
                                if (on != GBV("Rotate_SendFaderTouch", keyPostfix))
                                {
                                    LogChange("Rotate_SendFaderTouch", keyPostfix, GBV("Rotate_SendFaderTouch", keyPostfix).ToString(), on.ToString());
                                    SBV("Rotate_SendFaderTouch", keyPostfix, on);
                                    SendToPlugin = true;
                                }
                            }
                        }

                        break;

                    case "b4_1":
                    case "b4_2":
                    case "b4_3":
                    case "b4_4":

                        // Rotate_Fader_AddDesign
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // This is the same cleaning as the knob upload: the value is
                            // unescaped, the fakepath prefix is dropped, and FixSeparators is
                            // applied with false.
                            string newFile = Tools.FixSeparators(System.Uri.UnescapeDataString(value).Replace(@"C:\fakepath\", ""), false);
                            // As with the knob, the comparison is against the selected fader type,
                            // so uploading the file that is already selected is a no-op.
                            if (newFile != GSV("Rotate_Fader_Selected_Type", keyPostfix))
                            {
                                LogChange("Rotate_Fader_Selected_Type", keyPostfix, GSV("Rotate_Fader_Selected_Type", keyPostfix), newFile);
                                SSV("Rotate_Fader_Selected_Type", keyPostfix, newFile);
                                UpdateButton = true;
                                FaderDesignAdded = true;
                                UpdateDisplay = true;
                                SendToPlugin = true;
                                // The upload field is emptied once its file has become the
                                // selected fader type.
                                SSV("Rotate_Fader_AddDesign_Path", keyPostfix, string.Empty);

                                if (newFile != GlobalSettings.globalSettings.selectedDialMCUFaderType)
                                {
                                    GlobalSettings.globalSettings.selectedDialMCUFaderType = newFile;
                                    saveGlobalSettings = true;
                                }
                            }
                        }
                        break;

                    // Changing the selected text raises InitTranslation as well as UpdateDisplay.
                    // After the loop HandleTranslationAttachement and PrepareTranslationFileNames
                    // run before the redraw.
                    case "c0s_1":
                    case "c0s_2":
                    case "c0s_3":
                    case "c0s_4":

                        // Rotate_Selected_Text
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Selected_Text", keyPostfix))
                        {
                            LogChange("Rotate_Selected_Text", keyPostfix, GSV("Rotate_Selected_Text", keyPostfix), value);
                            SSV("Rotate_Selected_Text", keyPostfix, value);
                            InitTranslation = true;
                            UpdateDisplay = true;
                            SendToPlugin = true;
                        }
                        break;

                    // Value, title, mute and frame colours and both backgrounds raise
                    // MakeButtonNonDirty. Each colour edit that changes something therefore starts
                    // a background save after cancelling the token of the previous one.
                    case "c1_1":
                    case "c1_2":
                    case "c1_3":
                    case "c1_4":

                        // Rotate_Value_Color
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Value_Color", keyPostfix))
                        {
                            LogChange("Rotate_Value_Color", keyPostfix, GSV("Rotate_Value_Color", keyPostfix), value);
                            SSV("Rotate_Value_Color", keyPostfix, value);
                            UpdateDisplay = true;
                            SendToPlugin = true;
                            MakeButtonNonDirty = true;
                        }
                        break;

                    // Background colour follows the colour pattern: a non-blank differing string
                    // is stored, a redraw is requested and the save goes to the background thread.
                    case "a5_1":
                    case "a5_2":
                    case "a5_3":
                    case "a5_4":

                        // Rotate_Value_Background
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Value_Background", keyPostfix))
                        {
                            LogChange("Rotate_Value_Background", keyPostfix, GSV("Rotate_Value_Background", keyPostfix), value);
                            SSV("Rotate_Value_Background", keyPostfix, value);
                            UpdateDisplay = true;
                            SendToPlugin = true;
                            MakeButtonNonDirty = true;
                        }
                        break;

                    // Example: the stored title is "Vol" and the value is "", which differ, so ""
                    // is stored and a redraw follows. A whitespace title is also stored exactly as
                    // sent.
                    case "b5_1":
                    case "b5_2":
                    case "b5_3":
                    case "b5_4":

                        // Rotate_TitleText
                        if (value != GSV("Rotate_TitleText", keyPostfix))
                        {
                            LogChange("Rotate_TitleText", keyPostfix, GSV("Rotate_TitleText", keyPostfix), value);
                            SSV("Rotate_TitleText", keyPostfix, value);
                            UpdateDisplay = true;
                            SendToPlugin = true;
                        }
                        break;

                    // Title colour also raises MakeButtonNonDirty, so its save is done on the
                    // background thread.
                    case "b6_1":
                    case "b6_2":
                    case "b6_3":
                    case "b6_4":

                        // Rotate_Title_Color
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Title_Color", keyPostfix))
                        {
                            LogChange("Rotate_Title_Color", keyPostfix, GSV("Rotate_Title_Color", keyPostfix), value);
                            SSV("Rotate_Title_Color", keyPostfix, value);
                            UpdateDisplay = true;
                            SendToPlugin = true;
                            MakeButtonNonDirty = true;
                        }
                        break;

                    case "b8_1":
                    case "b8_2":
                    case "b8_3":
                    case "b8_4":

                        // Rotate_Title_Background
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Title_Background", keyPostfix))
                        {
                            LogChange("Rotate_Title_Background", keyPostfix, GSV("Rotate_Title_Background", keyPostfix), value);
                            SSV("Rotate_Title_Background", keyPostfix, value);
                            UpdateDisplay = true;
                            SendToPlugin = true;
                            MakeButtonNonDirty = true;
                        }
                        break;

                    // The collision setting raises only a redraw and a save. MIDI is not
                    // reconnected for this key.
                    case "c6s_1":
                    case "c6s_2":
                    case "c6s_3":
                    case "c6s_4":

                        //R_Func_Avoid
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Selected_AvoidCollision", keyPostfix))
                        {
                            LogChange("Rotate_Selected_AvoidCollision", keyPostfix, GSV("Rotate_Selected_AvoidCollision", keyPostfix), value);
                            SSV("Rotate_Selected_AvoidCollision", keyPostfix, value);
                            UpdateDisplay = true;
                            SendToPlugin = true;
                        }
                        break;

                    case "c3_1":
                    case "c3_2":
                    case "c3_3":
                    case "c3_4":

                        // Rotate_TranslationFileFullPath
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // Translation and icon paths are only unescaped and stripped of the
                            // fakepath prefix. Only design paths also pass through FixSeparators.
                            string newFile = System.Uri.UnescapeDataString(value).Replace(@"C:\fakepath\", "");
                            // The comparison is made after cleaning, so picking the same file
                            // again, with the fakepath prefix, does not count as a change.
                            if (newFile != GSV("Rotate_TranslationFileFullPath", keyPostfix))
                            {
                                LogChange("Rotate_TranslationFileFullPath", keyPostfix, GSV("Rotate_TranslationFileFullPath", keyPostfix), newFile);
                                SSV("Rotate_TranslationFileFullPath", keyPostfix, newFile);
                                InitTranslation = true;
                                UpdateDisplay = true;
                                SendToPlugin = true;
                            }
                        }
                        break;

                    // A value such as "yes" fails bool.TryParse and is ignored without logging.
                    // Only a valid boolean that differs from the slot's value is stored, and it
                    // requests a redraw.
                    case "i0_1":
                    case "i0_2":
                    case "i0_3":
                    case "i0_4":

                        // Rotate_VUMeterDisplay
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool newValue))
                            {
                                bool oldValue = GBV("Rotate_VUMeterDisplay", keyPostfix);
                                if (newValue != oldValue)
                                {
                                    LogChange("Rotate_VUMeterDisplay", keyPostfix, oldValue.ToString(), newValue.ToString());
                                    SBV("Rotate_VUMeterDisplay", keyPostfix, newValue);
                                    UpdateDisplay = true;
                                    SendToPlugin = true;
                                }
                            }
                        }
                        break;

                    // The mute display switches i7, i8, i12 and i10 share one pattern. A valid
                    // boolean that differs from the slot value is stored and a redraw is
                    // requested, with no MIDI or save-thread flag.
                    case "i7_1":
                    case "i7_2":
                    case "i7_3":
                    case "i7_4":

                        // Rotate_MuteStateDisplay
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            bool oldValue = GBV("Rotate_MuteStateDisplay", keyPostfix);
                            if (bool.TryParse(value, out bool newValue) && newValue != oldValue)
                            {
                                LogChange("Rotate_MuteStateDisplay", keyPostfix, oldValue.ToString(), newValue.ToString());
                                SBV("Rotate_MuteStateDisplay", keyPostfix, newValue);
                                UpdateDisplay = true;
                                SendToPlugin = true;
                            }
                        }
                        break;

                    case "i8_1":
                    case "i8_2":
                    case "i8_3":
                    case "i8_4":

                        // Rotate_Mute_Background
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            bool oldValue = GBV("Rotate_Mute_Background", keyPostfix);
                            if (bool.TryParse(value, out bool newValue) && newValue != oldValue)
                            {
                                LogChange("Rotate_Mute_Background", keyPostfix, oldValue.ToString(), newValue.ToString());
                                SBV("Rotate_Mute_Background", keyPostfix, newValue);
                                UpdateDisplay = true;
                                SendToPlugin = true;
                            }
                        }
                        break;

                    case "i12_1":
                    case "i12_2":
                    case "i12_3":
                    case "i12_4":

                        // Rotate_Mute_Handle
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            bool oldValue = GBV("Rotate_Mute_Handle", keyPostfix);
                            if (bool.TryParse(value, out bool newValue) && newValue != oldValue)
                            {
                                LogChange("Rotate_Mute_Handle", keyPostfix, oldValue.ToString(), newValue.ToString());
                                SBV("Rotate_Mute_Handle", keyPostfix, newValue);
                                UpdateDisplay = true;
                                SendToPlugin = true;
                            }
                        }
                        break;

                    case "i10_1":
                    case "i10_2":
                    case "i10_3":
                    case "i10_4":

                        // Rotate_Mute_Colorize
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            bool oldValue = GBV("Rotate_Mute_Colorize", keyPostfix);
                            if (bool.TryParse(value, out bool newValue) && newValue != oldValue)
                            {
                                LogChange("Rotate_Mute_Colorize", keyPostfix, oldValue.ToString(), newValue.ToString());
                                SBV("Rotate_Mute_Colorize", keyPostfix, newValue);
                                UpdateDisplay = true;
                                SendToPlugin = true;
                            }
                        }
                        break;

                    // The mute colour is a string rather than a boolean. Like the other colours it
                    // raises MakeButtonNonDirty, so it is saved on the background thread.
                    case "i11_1":
                    case "i11_2":
                    case "i11_3":
                    case "i11_4":

                        // Rotate_Mute_Color
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("Rotate_Mute_Color", keyPostfix))
                        {
                            LogChange("Rotate_Mute_Color", keyPostfix, GSV("Rotate_Mute_Color", keyPostfix), value);
                            SSV("Rotate_Mute_Color", keyPostfix, value);
                            UpdateDisplay = true; ;
                            SendToPlugin = true;
                            MakeButtonNonDirty = true;
                        }
                        break;

                    // Unlike the rotate area, this case also raises MakePressTapNonDirty. Later
                    // rotate-with-press, press and tap command type keys in the same payload are
                    // then skipped in every slot.
                    case "h3s_1":
                    case "h3s_2":
                    case "h3s_3":
                    case "h3s_4":

                        // RotateWP_selectedArea
                        string oldSelectedAreaRotateWP = GSV("RotateWP_selectedArea", keyPostfix);
                        if (!string.IsNullOrWhiteSpace(value) && value != oldSelectedAreaRotateWP)
                        {
                            LogChange("RotateWP_selectedArea", keyPostfix, oldSelectedAreaRotateWP, value);
                            SSV("RotateWP_selectedArea", keyPostfix, value);
                            // The old area comes from the local read before SSV, while the new one
                            // has already been stored when the function dropdown is rebuilt.
                            PrepareRotateWPFunctionDropdown(GSV("RotateWP_Selected_Command_Type", keyPostfix), oldSelectedAreaRotateWP, value, true, keyPostfix);
                            PrepareRotateWPValueDropdown(keyPostfix);
                            MakeScreenNonDirty = true;
                            UpdateDisplay = true;
                            UpdateButton = true;
                            InitMidi = true;
                            InitTranslation = true;
                            MakePressTapNonDirty = true;
                            SendToPlugin = true;
                        }
                        break;

                    case "h4s_1":
                    case "h4s_2":
                    case "h4s_3":
                    case "h4s_4":

                        // RotateWP_Selected_Command_Type
                        string oldComType = GSV("RotateWP_Selected_Command_Type", keyPostfix);
                        // MakePressTapNonDirty is set by any area change: rotate-with-press, press
                        // or tap, in any slot. Once an area change has been handled in this
                        // payload, the command type sent alongside it is ignored. The area handler
                        // has already rebuilt the function dropdown for the new area.
                        if (!MakePressTapNonDirty && !string.IsNullOrWhiteSpace(value) && value != oldComType)
                        {
                            LogChange("RotateWP_Selected_Command_Type", keyPostfix, oldComType, value);
                            SSV("RotateWP_Selected_Command_Type", keyPostfix, value);
                            // Unlike the rotate command type, this rebuilds every value dropdown
                            // through PrepareValueDropdowns, raises neither UpdateDisplay nor
                            // UpdateButton and makes no fader comparison. A redraw still follows,
                            // because InitMidi forces UpdateDisplay after the loop.
                            PrepareValueDropdowns();
                            InitMidi = true;
                            InitTranslation = true;
                            SendToPlugin = true;
                        }
                        break;

                    // The minimum is stored as a string and is not parsed here, and only a save
                    // follows.
                    case "d2_1":
                    case "d2_2":
                    case "d2_3":
                    case "d2_4":

                        // RotateWP_CC_Min
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_CC_Min", keyPostfix))
                        {
                            LogChange("RotateWP_CC_Min", keyPostfix, GSV("RotateWP_CC_Min", keyPostfix), value);
                            SSV("RotateWP_CC_Min", keyPostfix, value);
                            SendToPlugin = true;
                        }
                        break;

                    // The maximum is handled like the minimum: a differing string is stored and
                    // only SendToPlugin is raised.
                    case "d3_1":
                    case "d3_2":
                    case "d3_3":
                    case "d3_4":

                        // RotateWP_CC_Max
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_CC_Max", keyPostfix))
                        {
                            LogChange("RotateWP_CC_Max", keyPostfix, GSV("RotateWP_CC_Max", keyPostfix), value);
                            SSV("RotateWP_CC_Max", keyPostfix, value);
                            SendToPlugin = true;
                        }
                        break;

                    // The StepChanged test is the last condition here, but the result matches a4:
                    // whichever step key first stores a change blocks every later one, in any
                    // slot.
                    case "d4_1":
                    case "d4_2":
                    case "d4_3":
                    case "d4_4":

                        // RotateWP_CC_Step1

                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_CC_Step1", keyPostfix) && !StepChanged)
                        {
                            LogChange("RotateWP_CC_Step1", keyPostfix, GSV("RotateWP_CC_Step1", keyPostfix), value);
                            SSV("RotateWP_CC_Step1", keyPostfix, value);
                            StepChanged = true;
                            SendToPlugin = true;
                        }
                        break;

                    case "a22_1":
                    case "a22_2":
                    case "a22_3":
                    case "a22_4":

                        // RotateWP_SelectedStepType
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_SelectedStepType", keyPostfix))
                        {
                            LogChange("RotateWP_SelectedStepType", keyPostfix, GSV("RotateWP_SelectedStepType", keyPostfix), value);
                            SSV("RotateWP_SelectedStepType", keyPostfix, value);
                            UpdateDisplay = true;
                            SendToPlugin = true;
                        }
                        break;

                    // Selected text raises InitTranslation and UpdateDisplay, so translation is
                    // re-attached before the redraw.
                    case "e8s_1":
                    case "e8s_2":
                    case "e8s_3":
                    case "e8s_4":

                        // RotateWP_Selected_Text
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_Selected_Text", keyPostfix))
                        {
                            LogChange("RotateWP_Selected_Text", keyPostfix, GSV("RotateWP_Selected_Text", keyPostfix), value);
                            SSV("RotateWP_Selected_Text", keyPostfix, value);
                            InitTranslation = true;
                            UpdateDisplay = true;
                            SendToPlugin = true;
                        }
                        break;

                    // The graphics choice only requests a redraw. UpdateButton is not raised, so
                    // the design files are not re-attached for it.
                    case "rpgs_1":
                    case "rpgs_2":
                    case "rpgs_3":
                    case "rpgs_4":

                        // RotateWP_Selected_Graphics
                        if (!string.IsNullOrWhiteSpace(value) && value != GSV("RotateWP_Selected_Graphics", keyPostfix))
                        {
                            LogChange("RotateWP_Selected_Graphics", keyPostfix, GSV("RotateWP_Selected_Graphics", keyPostfix), value);
                            SSV("RotateWP_Selected_Graphics", keyPostfix, value);
                            UpdateDisplay = true;
                            SendToPlugin = true;
                        }
                        break;

                    // The translation path is unescaped and stripped of the fakepath prefix but
                    // not passed through FixSeparators. The cleaned path is compared with the
                    // stored one before anything is written.
                    case "f1_1":
                    case "f1_2":
                    case "f1_3":
                    case "f1_4":

                        // RotateWP_TranslationFileFullPath
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            string newFile = System.Uri.UnescapeDataString(value).Replace(@"C:\fakepath\", "");
                            if (newFile != GSV("RotateWP_TranslationFileFullPath", keyPostfix))
                            {
                                LogChange("RotateWP_TranslationFileFullPath", keyPostfix, GSV("RotateWP_TranslationFileFullPath", keyPostfix), newFile);
                                SSV("RotateWP_TranslationFileFullPath", keyPostfix, newFile);
                                InitTranslation = true;
                                UpdateDisplay = true;
                                SendToPlugin = true;
                            }
                        }
                        break;

                    // A valid boolean that differs is stored for the slot given by keyPostfix and
                    // requests a redraw.
                    case "i4_1":
                    case "i4_2":
                    case "i4_3":
                    case "i4_4":

                        // RotateWP_DeselectTrack
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool newValue))
                            {
                                bool oldValue = GBV("RotateWP_DeselectTrack", keyPostfix);
                                if (newValue != oldValue)
                                {
                                    LogChange("RotateWP_DeselectTrack", null, oldValue.ToString(), newValue.ToString());
                                    SBV("RotateWP_DeselectTrack", keyPostfix, newValue);
                                    UpdateDisplay = true;
                                    SendToPlugin = true;
                                }
                            }
                        }

                        break;

                    // This is handled like the rotate fader touch: a valid differing boolean is
                    // stored, and only a save follows.
                    case "i16_1":
                    case "i16_2":
                    case "i16_3":
                    case "i16_4":
                        // RotateWP_SendFaderTouch
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool on))
                            {
                                if (on != GBV("RotateWP_SendFaderTouch", keyPostfix))
                                {
                                    LogChange("RotateWP_SendFaderTouch", keyPostfix, GBV("RotateWP_SendFaderTouch", keyPostfix).ToString(), on.ToString());
                                    SBV("RotateWP_SendFaderTouch", keyPostfix, on);
                                    SendToPlugin = true;
                                }
                            }
                        }

                        break;

                    // A press area change rebuilds only the press function dropdown and raises no
                    // redraw, MIDI or design flag. It also sets MakePressTapNonDirty, which blocks
                    // later command type keys for press, tap and rotate-with-press.
                    case "sA_1":
                    case "sA_2":
                    case "sA_3":
                    case "sA_4":

                        // selectedArea
                        string oldSelectedAreaPress = GSV("Press_selectedArea", keyPostfix);
                        if (!string.IsNullOrWhiteSpace(value) && value != oldSelectedAreaPress)
                        {
                            LogChange("Press_selectedArea", keyPostfix, oldSelectedAreaPress, value);
                            SSV("Press_selectedArea", keyPostfix, value);
                            PreparePressFunctionDropdown(GSV("Press_Selected_Command_Type", keyPostfix), oldSelectedAreaPress, value, true, keyPostfix);
                            SendToPlugin = true;
                            MakePressTapNonDirty = true;
                        }
                        break;

                    // Example: sA_1 changed followed by sF_1 changed stores only the area, and the
                    // sF_1 value is dropped. With sF_1 first, both are stored.
                    case "sF_1":
                    case "sF_2":
                    case "sF_3":
                    case "sF_4":

                        // Press_Selected_Command_Type
                        if (!MakePressTapNonDirty && !string.IsNullOrWhiteSpace(value) && value != GSV("Press_Selected_Command_Type", keyPostfix))
                        {
                            LogChange("Press_Selected_Command_Type", keyPostfix, GSV("Press_Selected_Command_Type", keyPostfix), value);
                            SSV("Press_Selected_Command_Type", keyPostfix, value);
                            SendToPlugin = true;
                        }
                        break;

                    // Only SendToPlugin is raised, so the change is saved but no redraw is
                    // requested by this key. The log shows the raw string that was sent as the new
                    // value.
                    case "g3_1":
                    case "g3_2":
                    case "g3_3":
                    case "g3_4":

                        // Press_ShowStateIcon
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool displayState))
                            {
                                if (!string.IsNullOrWhiteSpace(value) && displayState != GBV("Press_ShowStateIcon", keyPostfix))
                                {
                                    LogChange("Press_ShowStateIcon", keyPostfix, GBV("Press_ShowStateIcon", keyPostfix).ToString(), value);
                                    SBV("Press_ShowStateIcon", keyPostfix, displayState);
                                    SendToPlugin = true;
                                }
                            }
                        }
                        break;

                    case "g6u_1":
                    case "g6u_2":
                    case "g6u_3":
                    case "g6u_4":
                    case "g6u_t_1":
                    case "g6u_t_2":
                    case "g6u_t_3":
                    case "g6u_t_4":
                        // These keys are handled generically by Tools.HandleSetting. The result is
                        // OR'd so a false here does not clear a change found earlier in the
                        // payload.
                        SendToPlugin |= Tools.HandleSetting(connection.ContextId, settings, key, value, out object dummy6, false);
                        break;

                    case "g6_1":
                    case "g6_2":
                    case "g6_3":
                    case "g6_4":

                        // Press_OnIconPath
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            // Example: "C%3A%5Cfakepath%5Con.png" becomes "on.png". Unlike the
                            // design uploads, FixSeparators is not applied to icon paths.
                            string newValue = System.Uri.UnescapeDataString(value).Replace(@"C:\fakepath\", "");
                            // This is compared with the stored image rather than with the path.
                            // The path field is emptied and the image holds the chosen file.
                            if (newValue != GSV("Press_OnIconImage", keyPostfix))
                            {
                                LogChange("Press_OnIconImage", keyPostfix, GSV("Press_OnIconImage", keyPostfix), newValue);
                                SSV("Press_OnIconPath", keyPostfix, string.Empty);
                                SSV("Press_OnIconImage", keyPostfix, newValue);
                                SendToPlugin = true;
                            }
                        }
                        break;

                    // The off icon follows the on icon exactly: it is compared with the stored off
                    // image, then the path field is emptied and the image set.
                    case "g5_1":
                    case "g5_2":
                    case "g5_3":
                    case "g5_4":

                        // Press_OffIconPath
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            string newValue = System.Uri.UnescapeDataString(value).Replace(@"C:\fakepath\", "");
                            if (newValue != GSV("Press_OffIconImage", keyPostfix))
                            {
                                LogChange("Press_OffIconImage", keyPostfix, GSV("Press_OffIconImage", keyPostfix), newValue);
                                SSV("Press_OffIconPath", keyPostfix, string.Empty);
                                SSV("Press_OffIconImage", keyPostfix, newValue);
                                SendToPlugin = true;
                            }
                        }
                        break;

                    case "g5u_1":
                    case "g5u_2":
                    case "g5u_3":
                    case "g5u_4":
                    case "g5u_t_1":
                    case "g5u_t_2":
                    case "g5u_t_3":
                    case "g5u_t_4":
                        // This is the same generic handler as the g6u keys, and its result is also
                        // OR'd into SendToPlugin.
                        SendToPlugin |= Tools.HandleSetting(connection.ContextId, settings, key, value, out object dummy5, false);
                        break;

                    // Press deselect stores a valid differing boolean and raises only
                    // SendToPlugin.
                    case "i6_1":
                    case "i6_2":
                    case "i6_3":
                    case "i6_4":

                        // Press_DeselectTrack

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool newValue))
                            {
                                bool oldValue = GBV("Press_DeselectTrack", keyPostfix);
                                if (newValue != oldValue)
                                {
                                    LogChange("Press_DeselectTrack", null, oldValue.ToString(), newValue.ToString());
                                    SBV("Press_DeselectTrack", keyPostfix, newValue);
                                    SendToPlugin = true;
                                }
                            }
                        }
                        break;

                    // This mirrors the press area. The tap function dropdown is rebuilt with the
                    // old and new area, no redraw or MIDI flag is raised, and MakePressTapNonDirty
                    // blocks later command type keys.
                    case "sA_t_1":
                    case "sA_t_2":
                    case "sA_t_3":
                    case "sA_t_4":

                        // tapselectedArea
                        string oldSelectedAreaTap = GSV("Tap_selectedArea", keyPostfix);
                        if (!string.IsNullOrWhiteSpace(value) && value != oldSelectedAreaTap)
                        {
                            LogChange("Tap_selectedArea", keyPostfix, oldSelectedAreaTap, value);
                            SSV("Tap_selectedArea", keyPostfix, value);
                            PrepareTapFunctionDropdown(GSV("Tap_Selected_Command_Type", keyPostfix), oldSelectedAreaTap, value, true, keyPostfix);
                            SendToPlugin = true;
                            MakePressTapNonDirty = true;
                        }
                        break;

                    // The tap command type is skipped once any area change was stored earlier in
                    // the payload, in any slot.
                    case "sF_t_1":
                    case "sF_t_2":
                    case "sF_t_3":
                    case "sF_t_4":

                        // Tap_Selected_Command_Type

                        if (!MakePressTapNonDirty && !string.IsNullOrWhiteSpace(value) && value != GSV("Tap_Selected_Command_Type", keyPostfix))
                        {
                            LogChange("Tap_Selected_Command_Type", keyPostfix, GSV("Tap_Selected_Command_Type", keyPostfix), value);
                            SSV("Tap_Selected_Command_Type", keyPostfix, value);
                            SendToPlugin = true;
                        }
                        break;

                    // This works like the press state icon: a valid differing boolean is stored
                    // and only a save follows.
                    case "g3_t_1":
                    case "g3_t_2":
                    case "g3_t_3":
                    case "g3_t_4":


                        //tapShowStateIcon

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool displayState))
                            {
                                if (!string.IsNullOrWhiteSpace(value) && displayState != GBV("Tap_ShowStateIcon", keyPostfix))
                                {
                                    LogChange("Tap_ShowStateIcon", keyPostfix, GBV("Tap_ShowStateIcon", keyPostfix).ToString(), value);
                                    SBV("Tap_ShowStateIcon", keyPostfix, displayState);
                                    SendToPlugin = true;
                                }
                            }
                        }
                        break;

                    case "g6_t_1":
                    case "g6_t_2":
                    case "g6_t_3":
                    case "g6_t_4":

                        // Tap_OnIconPath

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            string newValue = System.Uri.UnescapeDataString(value).Replace(@"C:\fakepath\", "");
                            // As with the press icons, the tap icon path is emptied and the image
                            // keeps the file.
                            if (newValue != GSV("Tap_OnIconImage", keyPostfix))
                            {
                                LogChange("Tap_OnIconImage", keyPostfix, GSV("Tap_OnIconImage", keyPostfix), newValue);

                                SSV("Tap_OnIconPath", keyPostfix, string.Empty);
                                SSV("Tap_OnIconImage", keyPostfix, newValue);
                                SendToPlugin = true;
                            }
                        }
                        break;

                    // The tap off icon follows the tap on icon: it is compared with the stored
                    // image, the path is emptied and the image set.
                    case "g5_t_1":
                    case "g5_t_2":
                    case "g5_t_3":
                    case "g5_t_4":

                        // Tap_OffIconPath

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            string newValue = System.Uri.UnescapeDataString(value).Replace(@"C:\fakepath\", "");
                            if (newValue != GSV("Tap_OffIconImage", keyPostfix))
                            {
                                LogChange("Tap_OffIconImage", keyPostfix, GSV("Tap_OffIconImage", keyPostfix), newValue);
                                SSV("Tap_OffIconPath", keyPostfix, string.Empty);
                                SSV("Tap_OffIconImage", keyPostfix, newValue);
                                SendToPlugin = true;
                            }
                        }
                        break;

                    // Tap deselect stores a valid differing boolean and requests only a save.
                    case "i6_t_1":
                    case "i6_t_2":
                    case "i6_t_3":
                    case "i6_t_4":
                        // tapDeselectTrack
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool newValue))
                            {
                                bool oldValue = GBV("Tap_DeselectTrack", keyPostfix);
                                if (newValue != oldValue)
                                {
                                    LogChange("Tap_DeselectTrack", null, oldValue.ToString(), newValue.ToString());
                                    SBV("Tap_DeselectTrack", keyPostfix, newValue);
                                    SendToPlugin = true;
                                }
                            }
                        }
                        break;

                    // This switch applies to the whole action, not a slot. It rebuilds the screen
                    // layout and redraws, and unlike doj it is not copied into the global
                    // defaults.
                    case "dos":
                        // Display4PotStraight

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out var newValue))
                            {
                                if (newValue != settings.Display4PotStraight)
                                {
                                    LogChange("Display4PotStraight", null, settings.Display4PotStraight.ToString(), newValue.ToString());
                                    settings.Display4PotStraight = newValue;
                                    MakeScreenNonDirty = true;
                                    UpdateDisplay = true;
                                    SendToPlugin = true;
                                }
                            }
                        }
                        break;

                    // The jagged 4-pot display is stored on the action and also copied to
                    // selectedDialJagged, which marks the global settings for saving only when the
                    // default differs.
                    case "doj":
                        // Display4PotJagged
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool newValue))
                            {
                                if (newValue != settings.Display4PotJagged)
                                {
                                    LogChange("Display4PotJagged", null, settings.Display4PotJagged.ToString(), newValue.ToString());
                                    settings.Display4PotJagged = newValue;
                                    MakeScreenNonDirty = true;
                                    UpdateDisplay = true;
                                    SendToPlugin = true;
                                    if (newValue != GlobalSettings.globalSettings.selectedDialJagged)
                                    {
                                        GlobalSettings.globalSettings.selectedDialJagged = newValue;
                                        saveGlobalSettings = true;
                                    }
                                }
                            }
                        }
                        break;

                    // Showing the item selection time only changes the saved setting. No redraw
                    // flag is raised.
                    case "is":

                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool newValue))
                            {
                                if (newValue != settings.showItemSelectionTime)
                                {
                                    LogChange("showItemSelection", null, settings.showItemSelectionTime.ToString(), newValue.ToString());
                                    settings.showItemSelectionTime = newValue;
                                    SendToPlugin = true;
                                }
                            }
                        }
                        break;

                    // The selected item selection is stored as the received string when it is
                    // non-blank and different.
                    case "si20":
                        // selectedItemSelection
                        if (!string.IsNullOrWhiteSpace(value) && value != settings.selectedItemSelection)
                        {
                            LogChange("selectedItemSelection", null, settings.selectedItemSelection, value);
                            settings.selectedItemSelection = value;
                            SendToPlugin = true;
                        }
                        break;

                    case "i19":
                        // ItemSelectionTime
                        if (value != settings.ItemSelectionTime)
                        {
                            // A blank time is stored as "0". The comparison uses the raw value, so
                            // a blank value still counts as a change while "0" is stored.
                            settings.ItemSelectionTime = string.IsNullOrWhiteSpace(value) ? "0" : value;
                            // Example: stored "0" and value "" differ, so "0" is written again and
                            // SendToPlugin still becomes true, which leads to a save. Stored "0"
                            // and value "0" change nothing.
                            SendToPlugin = true;
                        }
                        break;

                    case "el":
                        // enableLogging
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            if (bool.TryParse(value, out bool newValue))
                            {
                                if (newValue != settings.enableLogging)
                                {
                                    // The flag is stored first, and the trigger file below is
                                    // chosen from the stored value.
                                    LogChange("enableLogging", null, settings.enableLogging.ToString(), newValue.ToString());
                                    settings.enableLogging = newValue;
                                    // The logger is switched by creating or deleting its trigger
                                    // file, in addition to storing the flag.
                                    if (settings.enableLogging)
                                        StreamDeckLogger.MyLogger.CreateLogTriggerFile();
                                    else
                                        StreamDeckLogger.MyLogger.DeleteLogTriggerFile();
                                    SendToPlugin = true;
                                }
                            }
                        }
                        break;

                    case "sly":
                        // selectedMackieLayout

                        if (value != settings.selectedMackieLayout && !string.IsNullOrWhiteSpace(value))
                        {
                            // The area and function dropdowns are rebuilt after the new layout is
                            // stored. The layout file itself is reloaded after the loop through
                            // MakeMCULayoutNonDirty.
                            settings.selectedMackieLayout = value;
                            if (value != GlobalSettings.globalSettings.selectedMackieLayout)
                            {
                                GlobalSettings.globalSettings.selectedMackieLayout = value;
                                saveGlobalSettings = true;
                            }

                            // InitMidi makes the reconnect run after HandleMCULayout, in that
                            // order, so MIDI is connected only after the new layout has been
                            // loaded.
                            InitMidi = true;
                            MakeMCULayoutNonDirty = true;
                            UpdateDisplay = true;
                            SendToPlugin = true;
                            PrepareAreaDropdowns();
                            PrepareFunctionDropDowns();
                        }
                        break;

                    case "sdn":
                        // SelectedDeviceNumber
                        if (value != settings.SelectedDeviceNumber && !string.IsNullOrWhiteSpace(value))
                        {
                            LogChange("SelectedDeviceNumber", null, settings.SelectedDeviceNumber.ToString(), value.ToString());
                            settings.SelectedDeviceNumber = value;
                            if (value != GlobalSettings.globalSettings.selectedMCUNr)
                            {
                                GlobalSettings.globalSettings.selectedMCUNr = value;
                                saveGlobalSettings = true;
                            }

                            // The ports come from the global per-device entry, so switching device
                            // replaces the action's port choice. If that entry has never been set,
                            // it is first filled with the "no input/no output" ports.
                            GlobalMCUItem thisGlobalOutSetting = GlobalSettings.globalSettings.GetMCUPorts(multi_common.iDeviceNr);
                            if (!thisGlobalOutSetting.IsInitialized)
                            {
                                GlobalSettings.globalSettings.SetMCUPorts(multi_common.iDeviceNr, Midi.MidiController.NoMidiInput, Midi.MidiController.NoMidiOutput, false);
                            }

                            settings.selectedMidiInPort = thisGlobalOutSetting.InPort;
                            settings.selectedMidiOutPort = thisGlobalOutSetting.OutPort;

                            UpdateDisplay = true;
                            InitMidi = true;
                            // DeviceChanged makes smi and smo keys later in the payload be
                            // ignored. Port keys handled earlier were already stored and have now
                            // been replaced by the device's ports.
                            DeviceChanged = true;
                            SendToPlugin = true;
                            // The ports just loaded for the device must not be written back as a
                            // user change. The global update at the end also requires
                            // !DeviceChanged.
                            FixPortNames = false;
                        }
                        break;

                    // Example: {sdn:"2", smi:"X"} loads device 2's ports and skips X. {smi:"X",
                    // sdn:"2"} first stores X, then sdn replaces it and clears FixPortNames, so
                    // the device entry is not rewritten.
                    case "smi":
                        // selectedMidiInPort

                        if (!DeviceChanged && !string.IsNullOrWhiteSpace(value) && value != settings.selectedMidiInPort)
                        {
                            LogChange("selectedMidiInPort", null, settings.selectedMidiInPort, value);
                            settings.selectedMidiInPort = value;
                            FixPortNames = true;
                            InitMidi = true;
                            SendToPlugin = true;
                        }
                        break;

                    // The output port uses the same guard and flags as the input port, including
                    // the DeviceChanged skip.
                    case "smo":
                        // selectedMidiOutPort

                        if (!DeviceChanged && !string.IsNullOrWhiteSpace(value) && value != settings.selectedMidiOutPort)
                        {
                            LogChange("selectedMidiOutPort", null, settings.selectedMidiOutPort, value);
                            settings.selectedMidiOutPort = value;
                            FixPortNames = true;
                            InitMidi = true;
                            SendToPlugin = true;
                        }
                        break;

                    // Opacity must parse as an int, so a value such as "50%" is ignored. A
                    // different number is stored on the action, copied to the global default when
                    // that differs, and saved on the background thread.
                    case "op":
                        // NonSelectedItemsOpacity
                        if (!string.IsNullOrWhiteSpace(value) && int.TryParse(value, out int opacity) && opacity != settings.NonSelectedItemsOpacity)
                        {
                            LogChange("NonSelectedItemsOpacity", null, settings.NonSelectedItemsOpacity.ToString(), value);
                            settings.NonSelectedItemsOpacity = opacity;
                            UpdateDisplay = true;
                            SendToPlugin = true;
                            MakeButtonNonDirty = true;
                            if (opacity != GlobalSettings.globalSettings.selectedDialOpacity)
                            {
                                GlobalSettings.globalSettings.selectedDialOpacity = opacity;
                                saveGlobalSettings = true;
                            }
                        }

                        break;

                    // Keys with a slot digit above 4, such as "a2_5", also land here, since only
                    // the _1 to _4 forms are listed.
                    default:
                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"{"MultiMCU:ReceivedSettings"} [{Connection.ContextId} Unknown property: {key} - {value}]");
                        break;
                }
            }

            // Nothing is saved or redrawn when no key changed a value. This also covers a payload
            // of only unknown keys, invalid booleans or blank values, and ShowHideThings is
            // skipped as well.
            if (!SendToPlugin)
            {
                // This message is gated by ShouldILogLevel2, not by the ShouldILog check used for
                // the entry log.
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "MultiMCU:ReceivedSettings [" + Connection.ContextId + " No changes made]");
                return;
            }

            // showInit is cleared once the first real change is applied.
            if (settings.showInit) settings.showInit = false;

            // Any background save started by an earlier call is cancelled before the new state is
            // processed. The null-conditional covers the case where no save thread has been
            // started yet.
            SaveThreadToken?.Cancel();

            // The global per-device entry is updated only for an explicit smi/smo change.
            // SetMCUPorts reports whether anything changed, and that is OR'd in so an unchanged
            // entry does not force a global save.
            if (FixPortNames && !DeviceChanged)
            {
                saveGlobalSettings |= GlobalSettings.globalSettings.SetMCUPorts(multi_common.iDeviceNr, settings.selectedMidiInPort, settings.selectedMidiOutPort, true);
            }

            // The MCU layout is reloaded before MIDI is reconnected and commands are re-attached.
            // The area and function dropdowns were already rebuilt inside the loop.
            if (MakeMCULayoutNonDirty)
            {
                multi_common.HandleMCULayout(new MCUFileController.FilesChanged(MCUFileController_FilesChangedEvent));
            }

            // A reconnect also reports the old and new port names captured before the loop,
            // rebuilds both port lists and always forces a redraw.
            if (InitMidi)
            {
                // MidiIn and MidiOut are read after ConnectMidi, so the report pairs the names
                // captured before the loop with the names after reconnecting.
                ConnectMidi();
                Midi.SelectedChannelController.Instance.ReportSelectedChannelPortChanged(DeviceNr, oldMidiIn, oldMidiOut, MidiIn, MidiOut);
                PrepareMidiInPort();
                PrepareMidiOutPort();
                UpdateDisplay = true;
            }

            // Commands are re-attached on every change, after the MIDI connection may have been
            // rebuilt and before the fader/vpot, translation and layout handlers run.
            multi_common.AttachCommands();

            if (UpdateButton)
            {
                // The fader and vpot design files are attached with FaderConfigFileChanged and
                // VpotConfigFileChanged as change callbacks, and then both display dropdowns are
                // rebuilt.
                multi_common.HandleFaderVpotAttachement(
                    new StreamDeck_Midi.FaderV2.FaderFileController.FileChanged(FaderConfigFileChanged),
                    new VPotFileController.FileChanged(VpotConfigFileChanged));
                PrepareFaderDisplayDropdowns();
                PrepareVpotDisplayDropdowns();
            }

            if (InitTranslation)
            {
                // Translation is attached before its file name list is rebuilt.
                multi_common.HandleTranslationAttachement();
                PrepareTranslationFileNames();
            }

            if (MakeScreenNonDirty)
            {
                // This is OR'd so that a fader/non-fader switch detected in the loop is kept even
                // when the layout handler returns false.
                CommandHandled |= multi_common.HandleStreamDeckLayout();
            }

            // This runs on every applied change, not only for ksso, so visibility follows the new
            // area, command and layout choices.
            ShowHideThings();

            if (UpdateDisplay)
            {
                // ShowValue gets CommandHandled as its first argument. The other arguments are
                // fixed at 0, false and false for every settings change.
                ShowValue(CommandHandled, 0, false, false);
            }

            // Colour and opacity changes are saved from a background thread. The thread receives a
            // token that the next call with a change cancels. All other changes are saved
            // synchronously.
            if (MakeButtonNonDirty)
            {
                // A new token source is created for each background save and kept in
                // SaveThreadToken, where the cancel call before the post-loop work of the next
                // changing call finds it.
                SaveThreadToken = new System.Threading.CancellationTokenSource();
                SaveThread = new System.Threading.Thread(SaveHandler);
                // The thread's start argument is the token itself, passed as object to
                // SaveHandler.
                SaveThread.Start(SaveThreadToken.Token);
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "MultiMCU:ReceivedSettings [" + Connection.ContextId + " SaveThreadToken created]");
            }
            else
            {
                // SaveSettings runs on the calling thread and finishes before the global settings
                // are saved below.
                SaveSettings();
            }

            // Global settings are written after the action's own settings and only when a global
            // default or the port entry changed.
            if (saveGlobalSettings)
            {
                SaveGlobalSettings();
            }
        }
    }

}
