using System;
using System.Collections.Generic;
using System.Linq;
using BarRaider.SdTools;
using BarRaider.SdTools.Backend;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Wrappers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NWrench;
using SkiaSharp;
using StreamDeck_Midi.Data;
using StreamDeck_Midi.Data.DialPlugin;
using StreamDeck_Midi.Data.SettingsNS;
using StreamDeck_Midi.Properties;
using SharpHook;
using StreamDeck_Midi.Button2;
using StreamDeck_Midi.Commands;
using Throttler;
using static StreamDeckTools.PrintDialog;

namespace StreamDeck_Midi
{
    public partial class PluginActionMCU : KeypadBase
    {
        public bool IsShowingVU
        {
            get
            {
                if (SelectedCommand?.Name == "Fader")
                {
                    if (settings.selectedfaderDisplay == "Design")
                    {
                        return settings.VUDisplayOnButton;
                    }
                    else if (settings.selectedfaderDisplay == "Personal")
                    {
                        return !string.IsNullOrEmpty(settings.VUImageFullPath);
                    }
                }

                return false;
            }
        }

        private bool IsVertical => settings.selectedfaderOrientation == "Vertical";
        private bool IsHorizontal => !IsVertical;

        #region PI handling

        private void StreamDeckConnection_OnSendToPlugin(object sender, SDEventReceivedEventArgs<SendToPlugin> e)
        {
            try
            {
                // Send-to-plugin events reach every instance; only the one whose context matches
                // acts, otherwise all buttons would react to one inspector.
                if (e.Event.Context == Connection?.ContextId)
                {
                    var jObjects = e.Event.Payload.Children().ToList();
                    foreach (var jObject in jObjects)
                    {
                        var jProperty = (JProperty)jObject;
                        var key = jProperty.Name;
                        // Every payload value is read as a string; keys are matched first, and
                        // only when no key matches is the value checked for
                        // "propertyInspectorPresent".
                        var value = jProperty.Value.ToObject<string>();

                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:OnSendToPlugin [{Connection?.ContextId} {key} : {value}]");

                        if (key == "ViewLog")
                        {
                            IsVisibleInPropertyInspector = true;
                            StreamDeckLogger.MyLogger.OpenLogFile();
                        }
                        else if (key == "ClearLog")
                        {
                            IsVisibleInPropertyInspector = true;
                            StreamDeckLogger.MyLogger.ClearLogFile();
                        }
                        else if (key == "UploadLog")
                        {
                            IsVisibleInPropertyInspector = true;

                            // Blocks the event handler until the upload finishes, so later keys in
                            // the same payload are handled only afterwards.
                            FileStorage.UploadLogFileAsync(Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait();
                        }
                        else if (key == "Copy")
                        {
                            if (value == "id")
                            {
                                TextCopy.ClipboardService.SetText(GlobalSettings.globalSettings.LogID);
                            }
                        }
                        else if(key == "RemoveImageFolder")
                        {
                            IsVisibleInPropertyInspector = true;

                            // Clear the stored paths before preparing, so the prepare step falls
                            // back to defaults; redraw at full value 127 and persist so the
                            // removal survives a restart.
                            ClearImageFolderPaths();
                            PrepareImageFolder();
                            ShowValue(true, 127);
                            SaveSettings();
                        }
                        else if (key == "RemoveBackgroundImage")
                        {
                            IsVisibleInPropertyInspector = true;

                            ClearBackgroundImagePaths();
                            PrepareBackgroundImage();
                            ShowValue(true, 127);
                            SaveSettings();
                        }
                        else if (key == "RemoveFaderImage")
                        {
                            IsVisibleInPropertyInspector = true;

                            ClearFaderImagePaths();
                            PrepareFaderImage();
                            ShowValue(true, 127);
                            SaveSettings();
                        }
                        else if (key == "RemoveVUImage")
                        {
                            IsVisibleInPropertyInspector = true;

                            ClearVUImagePaths();
                            PrepareVUImage();
                            ShowValue(true, 127);
                            SaveSettings();
                        }
                        else if (key == "ExplainbackgroundImage")
                        {
                            IsVisibleInPropertyInspector = true;

                            if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Fader)
                            {
                                if (settings.selectedfaderDisplay == "Personal") SendPopupWindowToPI("ExplainOwnFaderBGImage.html");
                                else SendPopupWindowToPI("ExplainFaderBGImage.html");
                            }
                            else
                                SendPopupWindowToPI("ExplainRotaryBGImage.html");
                        }
                        else if (key == "ExplainImageFolder")
                        {
                            IsVisibleInPropertyInspector = true;

                            SendPopupWindowToPI("ExplainImageFolder.html");
                        }
                        else if (key == "ExplainFaderImage")
                        {
                            IsVisibleInPropertyInspector = true;

                            SendPopupWindowToPI("ExplainFaderImage.html");
                        }
                        else if (key == "ExplainVUImage")
                        {
                            IsVisibleInPropertyInspector = true;

                            SendPopupWindowToPI("ExplainVUImage.html");
                        }
                        else if (key == "LogFileInformation")
                        {
                            IsVisibleInPropertyInspector = true;

                            SendPopupWindowToPI("LogFileInformation.html");
                        }
                        else if (key == "ok")
                        {
                            GlobalSettings.SetAcknowledgedVersionNumber(Connection);

                            settings.versionMessage = string.Empty;
                            SendToPI();
                        }
                        else if (key == "portsok")
                        {
                            settings.showInit = false;

                            SendToPI();
                        }
                        else if (value == "propertyInspectorPresent")
                        {
                            // Settings and global settings must both be loaded before preparing
                            // the inspector, and nothing is done during construction, or
                            // PrepareThings would work on incomplete state.
                            if (!ConstructorRunning && settings != null && GlobalSettings.IsReceived)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:OnSendToPlugin [{Connection?.ContextId} propertyInspectorPresent]");
                                IsVisibleInPropertyInspector = true;
                                SendPopupWindowToPI(GlobalSettings.NewsToDisplay(CurrentVersion, Connection));
                                // PrepareThings is called without sending to the inspector because
                                // the popup was just sent; the inspector is refreshed by
                                // ShowHideThings after the loop.
                                PrepareThings(false);
                                SaveSettings();
                            }
                        }

                    }
                    // Runs once after all payload keys are handled, then clears the popup so it is
                    // shown only for this one request.
                    ShowHideThings();
                    settings.ShowPopupWindow = string.Empty;
                }
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MCU:OnSendToPlugin [{Connection?.ContextId} Exception: ({ex}) ]");
            }
        }
        #endregion

        #region PrepareThings and helpers

        void PrepareThings(bool sendToPI = true)
        {
            PrepareInitAndMain();
            SetMultiActionWarningVisibility();
            CheckImagePaths();

            if (sendToPI) SendToPI();
        }

        private void CheckImagePaths()
        {
            // Keeps only the image paths the selected display mode can use, so stale paths from
            // another mode are not saved or drawn.
            if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Fader)
            {
                settings.vPotAddDesign = string.Empty;

                ClearImageFolderPaths();

                // None and Design draw nothing of the user's own, so both background and fader
                // images are dropped.
                if (settings.selectedfaderDisplay == "None" || settings.selectedfaderDisplay == "Design")
                {
                    ClearBackgroundImagePaths();
                    ClearFaderImagePaths();
                }
                else if (settings.selectedfaderDisplay == "Vertical" || settings.selectedfaderDisplay == "Horizontal")
                {
                    ClearFaderImagePaths();
                    //Keep Background
                }
                else
                {
                    //Keep Background and Faderimage
                }
            }
            else if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Rotary)
            {
                ClearFaderImagePaths();

                // An XML-designed pot supplies its own images, so the user folder and background
                // are dropped.
                if (IsXMLDesignedVPot(out var xmlPath, ""))
                {
                    ClearImageFolderPaths();
                    ClearBackgroundImagePaths();
                }
                else if (new List<string> { "Horizontal", "Ring", "Number", "None" }.Contains(settings.selectedrotaryDisplay))
                {
                    ClearImageFolderPaths();
                    //Keep background
                }
                else
                {
                    //Keep background and image folder
                }
            }
            else
            {
                // Non-fader, non-rotary commands use no images at all.
                settings.vPotAddDesign = string.Empty;
                ClearFaderImagePaths();
                ClearBackgroundImagePaths();
                ClearImageFolderPaths();
            }
        }
        #endregion

        #region Show Values

        private void ShowValue_TimeCode()
        {
            string timeCode = string.Empty;
            switch(SelectedCommand?.ID)
            {
                case "Tc.All":
                    timeCode = midiConnection.GetTimeCodeAll();
                    break;
                case "Tc.grp1":
                    timeCode = midiConnection.GetTimeCodeGroup(1);
                    break;
                case "Tc.grp2":
                    timeCode = midiConnection.GetTimeCodeGroup(2);
                    break;
                case "Tc.grp3":
                    timeCode = midiConnection.GetTimeCodeGroup(3);
                    break;
                case "Tc.grp4":
                    timeCode = midiConnection.GetTimeCodeGroup(4);
                    break;
                case "Tc.grp12":
                    timeCode = midiConnection.GetTimeCodeGroup(12);
                    break;
                case "Tc.grp34":
                    timeCode = midiConnection.GetTimeCodeGroup(34);
                    break;
                default:
                    timeCode = midiConnection.GetTimeCodeAll();
                    break;
            }

            // An empty time code is not written while the constructor is running, so start-up does
            // not blank a title that may already be shown; after start-up an empty value clears
            // the title.
            if (!string.IsNullOrWhiteSpace(timeCode) || !ConstructorRunning) SetTitle(timeCode);
        }

        private void ShowValue_LCD()
        {
            var trackName = GetTrackName();
            SetTitle(trackName);
        }

        private void ShowValue_VPot(string trackName)
        {
            if (SelectedCommand == null) return;
            // Rotary rendering only; other button types leave the image untouched.
            if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Rotary)
            {
                imageDisplayed = true;

                var vPot = midiConnection.Get_Vpot(SelectedCommand.SendID);
               
                string Value2 = string.Empty;
                string vpotText = string.Empty; 
                switch (settings.selectedrotaryDisplay)
                {
                    case "None":
                        SetBackgroundImage();

                        if (!string.IsNullOrWhiteSpace(trackName) || !ConstructorRunning) SetTitle(trackName);
                        break;
                    case "Number":
                        SetBackgroundImage();

                        // With no track name only the position is shown, otherwise the name goes
                        // on the line above it.
                        string numberTitle = string.IsNullOrWhiteSpace(trackName) ? $"{vPot.Position}" : $"{trackName}\n{vPot.Position}";
                        if (!string.IsNullOrWhiteSpace(numberTitle) || !ConstructorRunning) SetTitle(numberTitle);
                        break;
                    case "Ring":
                        SetImage(DisplayController.Button.Button_VPot_ImageController.GetPotLedImage(Connection.ContextId, ButtonPosition,
                            settings.backgroundImageFullPath, GetImageFolderPath("Images\\RotaryRing"),
                            GetRingMode(vPot.LedRingMode), vPot.Position), imageOption.None);

                        if (!string.IsNullOrWhiteSpace(trackName) || !ConstructorRunning) SetTitle(trackName);
                        break;
                    case "Horizontal":
                        SetImage(DisplayController.Button.Button_VPot_ImageController.GetPotLedImage(Connection.ContextId, ButtonPosition,
                            settings.backgroundImageFullPath, GetImageFolderPath("Images\\RotaryHorizontal"),
                            GetRingMode(vPot.LedRingMode), vPot.Position), imageOption.None);

                        if (!string.IsNullOrWhiteSpace(trackName) || !ConstructorRunning) SetTitle(trackName);
                        break;
                    case "Personal":
                        SetImage(DisplayController.Button.Button_VPot_ImageController.GetPotLedImage(Connection.ContextId, ButtonPosition,
                            settings.backgroundImageFullPath, settings.ImageFolderFullPath,
                            GetRingMode(vPot.LedRingMode), vPot.Position), imageOption.None);

                        if (!string.IsNullOrWhiteSpace(trackName) || !ConstructorRunning) SetTitle(trackName);
                        break;
                    default://Designs
                        // A clone is taken so the shared design item from the controller is not
                        // changed; when the design is not found nothing is drawn.
                        var item = VPotFileController.GetItem(settings.selectedrotaryDisplay)?.Clone();
                        if (item != null)
                        {
                            var config = GetVPotConfiguration(vPot);
                            var state = GetVPotState(vPot, trackName);
                            SetImage(DisplayController.Button.Button_VPot_ImageController.GetImage(Connection.ContextId,
                                ButtonPosition, config, state), imageOption.None);

                            if (!string.IsNullOrWhiteSpace(trackName) || !ConstructorRunning) SetTitle(trackName);
                        }
                        break;
                }
            }
        }

        private DisplayController.Button.Button_VPot_ConfigurationItem GetVPotConfiguration(Midi.MCUVPot pot)
        {
            var ret = new DisplayController.Button.Button_VPot_ConfigurationItem();
            var item = VPotFileController.GetItem(settings.selectedrotaryDisplay);
            if(item != null)
            {
                ret.BackgroundImage = item.BackgroundImage;
                ret.RotaryImage = item.RotaryImage;
                ret.RingImage = item.RingImage;
                ret.PotType = GetPotType(pot);
                ret.FixedImageCCW = item.FixedImageCCW;
                ret.FixedImageCW = item.FixedImageCW;
                ret.RotatingImageCCW = item.RotatingImageCCW;
                ret.RotatingImageCW = item.RotatingImageCW;
                ret.showFixedDirection = settings.vPotShowDirectionOnBackground;
                ret.showRotatingDirection = settings.vPotShowDirectionOnKnob;
                ret.MinWidth = item.MinWidth;
                ret.MaxAngle = item.MaxAngle;
                // Track 9 uses the 0..127 range, so the knob sweep is capped at 180 degrees,
                // overriding the design's own MaxAngle.
                if (pot.Track == 9)
                {
                    ret.MaxAngle = 180;//Special case only 0-127 values possible and on the buttom
                }
            }

            return ret;
        }

        private DisplayController.Data.VPotItem.eType GetPotType(Midi.MCUVPot pot)
        {
            switch (pot.LedRingMode)
            {
                case Midi.MCUVPot.eMode.single:
                    return DisplayController.Data.VPotItem.eType.eDot;
                case Midi.MCUVPot.eMode.trim:
                    return DisplayController.Data.VPotItem.eType.eLine;
                case Midi.MCUVPot.eMode.spread:
                    return DisplayController.Data.VPotItem.eType.eFromCenter;
                case Midi.MCUVPot.eMode.wrap:
                    return DisplayController.Data.VPotItem.eType.eVolume;
                default:
                    return DisplayController.Data.VPotItem.eType.eNone;
            }
        }

        private DisplayController.Button.Button_VPot_StateItem GetVPotState(Midi.MCUVPot pot, string trackname)
        {
            var ret = new DisplayController.Button.Button_VPot_StateItem();
            // Track 9 is treated differently from channel strips: its value comes from the locally
            // held potPosition on a 0..127 range rather than the 0..12 ring position reported by
            // the connection.
            if(pot.Track == 9)
            {
                ret.Value = potPosition;
                ret.PositionPercent = Tools.GetPositionPercent(ret.Value, 0, 127);
            }
            else
            {
                ret.Value = pot.Position;
                ret.PositionPercent = Tools.GetPositionPercent(ret.Value, 0, 12);
            }
            ret.isCW = settings.currentVpotDirectionIsCW;
            return ret;
        }

        private Midi.MCUVPot.eMode GetRingMode(Midi.MCUVPot.eMode ledRingMode)
        {
            switch (ledRingMode)
            {
                case Midi.MCUVPot.eMode.none:
                case Midi.MCUVPot.eMode.single:
                    return Midi.MCUVPot.eMode.single;
                case Midi.MCUVPot.eMode.trim:
                    return Midi.MCUVPot.eMode.trim;
                case Midi.MCUVPot.eMode.spread:
                    return Midi.MCUVPot.eMode.spread;
                case Midi.MCUVPot.eMode.wrap:
                    return Midi.MCUVPot.eMode.wrap;
                default:
                    return Midi.MCUVPot.eMode.single;
            }
        }

        private void ShowValue_Fader(string trackName)
        {
            if (SelectedCommand == null) return;
            if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Fader)
            {
                imageDisplayed = true;

                var faderButtonType = GetFaderButtonType();
                // The design item is fetched for every mode because GetPaddings needs it; for
                // built-in modes it is simply null.
                var item = FaderV2.FaderFileController.GetItem(settings.selectedfaderDisplay)?.Clone();

                GetPaddings(item, out int paddingTop, out int paddingBottom);
                
                var fader = midiConnection.Get_Fader(SelectedCommand.SendID);
                var vuRaw = midiConnection.Get_VU(SelectedCommand.SendID);
                // VU meter levels run 0..12 and are mapped to a percentage; e.g. level 6 gives 6 *
                // 100 / 12 = 50, and a muted channel always shows 0 whatever its level.
                int vuVol = vuRaw.IsMuted ? 0 : vuRaw.VUValue * 100 / 12;
                var faderName = System.Enum.GetName(typeof(Midi.MCUProtocolItem.eFaderID), SelectedCommand?.SendID);

                // Fader value is 14-bit (0..16383) but is scaled to 0..100 here despite the name;
                // e.g. 8192 * 100 / 16383 = 50. Integer division truncates, so only the full value
                // 16383 reaches 100.
                int fader127 = fader.Value * 100 / 16383;

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:ShowValue_Fader [{Connection.ContextId}  Fader:({faderName}), Value:({fader.Value}), Volume:({vuVol}), trackName:({trackName})]");
                switch (settings.selectedfaderDisplay)
                {
                    case "None":
                        SetBackgroundImage();
                        break;
                    case "Vertical":
                        SetImage(ImageController.GetVerticalSliderImage(Connection.ContextId, ButtonPosition, settings.backgroundImageFullPath, 80, fader127), imageOption.None);
                        break;
                    case "Horizontal":
                        SetImage(ImageController.GetHorizontalSliderImage(Connection.ContextId, ButtonPosition,
                            settings.backgroundImageFullPath, 80, fader127, false), imageOption.None);
                        break;
                    case "Personal":
                        SetImage(ImageController.GetCustomSliderImage(Connection.ContextId, ButtonPosition, settings.backgroundImageFullPath,
                            settings.FaderImageFullPath, fader127, faderButtonType, paddingTop, paddingBottom, settings.VUImageFullPath, vuVol, false), imageOption.None);
                        break;
                    case "Design":
                        GetDesignPaths(out string backgroundImageFullPath, out string faderImageFullPath, out string vuImageFullPath);
                        SetImage(ImageController.GetCustomSliderImage(Connection.ContextId, ButtonPosition, backgroundImageFullPath,
                            faderImageFullPath, fader127, faderButtonType, paddingTop, paddingBottom, vuImageFullPath, vuVol, false), imageOption.None);
                        break;
                    default://Designs
                        if (item != null)
                        {
                            var config = GetFaderConfiguration(item, fader, paddingTop, paddingBottom);
                            var state = GetFaderState(item, fader, string.Empty, vuVol);
                            SetImage(DisplayController.Button.Button_Fader_ImageController.GetButtonFaderImage(Connection.ContextId, ButtonPosition,
                                config, state), imageOption.None);
                        }

                        break;
                }

                switch (settings.selectedfaderText)
                {
                    case "None":
                        if (!string.IsNullOrWhiteSpace(trackName) || !ConstructorRunning) SetTitle(trackName);
                        break;
                    case "Number":
                        // Number mode shows the raw 14-bit value, 0..16383, not the scaled one.
                        string textValue = string.IsNullOrWhiteSpace(trackName) ? $"{fader.Value}" : $"{fader.Value}\n{trackName}";
                        if (!string.IsNullOrWhiteSpace(textValue) || !ConstructorRunning) SetTitle(textValue);
                        break;
                    default:
                        var curve = dbCurveController.GetCurve(settings.selectedfaderText, false);
                        if (curve != null)
                        {
                            var db = curve.GetdbValue(fader.Value);

                            // A null dB value means below the curve's range and shows the curve's
                            // minimum text; the number format is invariant so the decimal
                            // separator does not depend on the system locale.
                            string dbTitle = db == null ? curve.MinText
                            : db.Value.ToString(curve.GetFormat(db.Value), System.Globalization.CultureInfo.InvariantCulture);

                            var t3 = string.IsNullOrWhiteSpace(trackName) ? dbTitle : dbTitle + "\n" + trackName;

                            if (!string.IsNullOrWhiteSpace(t3) || !ConstructorRunning) SetTitle(t3);
                        }
                        break;
                }
            }
        }

        private DisplayController.Button.Button_Fader_ConfigurationItem GetFaderConfiguration(DisplayController.Data.FaderItem item, Midi.MCUFader fader, int paddingTop, int paddingBottom)
        {
            var ret = new DisplayController.Button.Button_Fader_ConfigurationItem();
            
            try
            {
                ret.BackgroundImage = item.BackgroundImage_Button;
                ret.HandleImage = item.HandleImage;
                ret.HandleBarImage = item.HandleBarImage;
                ret.HandleImageVisualCenter = item.HandleImageVisualCenter;
                ret.VUImage = item.VUImage_Button;
                ret.VUImage_Front = item.VUImage_ButtonFront;
                ret.Show_Handle_Shadow = true;
                // Copies the padding records before the sizes are overwritten, so the shared
                // design item keeps its own sizes.
                ret.PaddingTop = item.PaddingTop with { };
                ret.PaddingBottom = item.PaddingBottom with { };
                ret.PaddingTop.Size = paddingTop;
                ret.PaddingBottom.Size = paddingBottom;
                // Upper is checked before lower here, while GetFaderButtonType checks lower first;
                // with both set the two disagree.
                if (settings.faderUpper) ret.FaderButtonType = DisplayController.Button.Button_Fader_ConfigurationItem.eFaderButtonType.SplitUpper;
                else if (settings.faderLower) ret.FaderButtonType = DisplayController.Button.Button_Fader_ConfigurationItem.eFaderButtonType.SplitLower;
                else ret.FaderButtonType = DisplayController.Button.Button_Fader_ConfigurationItem.eFaderButtonType.Single;

                ret.IsVertical = IsVertical;
                ret.TextColor = item.TextColor;
                ret.TextColorOnVU = item.TextColorOnVU;
                ret.TextFont = item.TextFont;
                ret.TextSize = item.TextSize;
                ret.Texts = item.Texts.ToList();
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Fader:GetFaderConfiguration [{Connection.ContextId} Exception: ({ex}) ]");
            }

            return ret;
        }
        private DisplayController.Button.Button_Fader_StateItem GetFaderState(DisplayController.Data.FaderItem item, Midi.MCUFader fader, string trackName, int VUvol)
        {
            var ret = new DisplayController.Button.Button_Fader_StateItem();
            // The design renderer uses a 0..127 scale instead of the 0..100 used by the image
            // controller; e.g. 8192 * 127 / 16383 = 63. Multiply before divide so small values are
            // not lost to integer truncation.
            ret.Value = fader.Value * 127 / 16383;
            ret.PositionPercent = Tools.GetPositionPercent(ret.Value, 0, 127);
            ret.ValueText = trackName;
            // VU values are set only when the VU is enabled; otherwise they stay at their
            // defaults.
            if (settings.VUDisplayOnButton)
            {
                ret.VUValue = VUvol;
                ret.VUPercent = VUvol;
            }
            return ret;
        }

        private void GetPaddings(DisplayController.Data.FaderItem item, out int paddingTop, out int paddingBottom)
        {
            var fbt = GetFaderButtonType();

            paddingTop = 0;
            paddingBottom = 0;
            switch (settings.selectedfaderDisplay)
            {
                case "None":
                    break;
                case "Personal":
                    if (fbt == ImageController.eFaderButtonType.SplitUpper)
                    {
                        // The user's padding strings are parsed with int.Parse, so a non-numeric
                        // value throws.
                        paddingTop = int.Parse(settings.selectedpaddingTop);
                        // The side facing the neighbouring half uses NeighborPadding so the two
                        // split buttons line up.
                        paddingBottom = NeighborPadding;
                    }
                    else if (fbt == ImageController.eFaderButtonType.SplitLower)
                    {
                        paddingTop = NeighborPadding;
                        paddingBottom = int.Parse(settings.selectedpaddingBottom);
                    }
                    break;
                case "Vertical":
                case "Design":
                case "Horizontal":
                    if (fbt == ImageController.eFaderButtonType.SplitUpper)
                    {
                        // 45 pixels are reserved for the text area unless both fader text and
                        // track name are off.
                        paddingTop = (settings.selectedfaderText == "None" && settings.selectedtrackNameDisplay == "No") ? 0 : 45;
                        paddingBottom = NeighborPadding;
                    }
                    else if (fbt == ImageController.eFaderButtonType.SplitLower)
                    {
                        paddingTop = NeighborPadding;
                        paddingBottom = (settings.selectedfaderText == "None" && settings.selectedtrackNameDisplay == "No") ? 0 : 45;
                    }
                    break;
                default:
                    if (fbt == ImageController.eFaderButtonType.SplitUpper)
                    {
                        // Horizontal split faders pad only the bottom, taking at least
                        // NeighborPadding.
                        if(IsHorizontal)
                        {
                            paddingTop = 0;
                            // The design's padding size is used unless noDisplay is set; a missing
                            // item counts as 0.
                            paddingBottom = Math.Max(NeighborPadding, noDisplay ? 0 : item?.PaddingBottom.Size ?? 0);
                        }
                        else
                        {
                            paddingTop = noDisplay ? 0 : item?.PaddingTop.Size ?? 0;
                            paddingBottom = NeighborPadding;
                        }
                    }
                    else if (fbt == ImageController.eFaderButtonType.SplitLower)
                    {
                        if(IsHorizontal)
                        {
                            paddingTop = 0;
                            paddingBottom = Math.Max(NeighborPadding, noDisplay ? 0 : item?.PaddingBottom.Size ?? 0);
                        }
                        else
                        {
                            paddingTop = NeighborPadding;
                            paddingBottom = noDisplay ? 0 : item?.PaddingBottom.Size ?? 0;
                        }
                    }
                    break;
            }
        }

        private ImageController.eFaderButtonType GetFaderButtonType()
        {
            // Lower wins when both flags are set.
            if (settings.faderLower) return ImageController.eFaderButtonType.SplitLower;
            else if (settings.faderUpper) return ImageController.eFaderButtonType.SplitUpper;
            else return ImageController.eFaderButtonType.Single;
        }

        private void GetDesignPaths(out string backgroundImageFullPath, out string faderImageFullPath, out string vuImageFullPath)
        {
            backgroundImageFullPath = string.Empty;
            faderImageFullPath = string.Empty;
            vuImageFullPath = string.Empty;

            var fbt = string.Empty;
            if (settings.faderUpper) fbt = "Upper";
            else if (settings.faderLower) fbt = "Lower";

            var extraPictureEnding = string.Empty;            
            // Only vertical split faders get a file-name suffix; e.g. upper with text and padding
            // gives "PP", lower without text and no padding gives "NN".
            if (settings.selectedfaderOrientation == "Vertical" && (settings.faderUpper || settings.faderLower))
            {
                extraPictureEnding = "N";// No neighbors
                if (settings.selectedfaderText != "None" || settings.selectedtrackNameDisplay != "No") extraPictureEnding = "P";//Paddings needed
                if (settings.faderUpper) extraPictureEnding += NeighborPadding > 0 ? "P" : "N";
                else extraPictureEnding = (NeighborPadding > 0 ? "P" : "N") + extraPictureEnding;
            }

            // The file name is built as orientation, half, scale and suffix; e.g.
            // "VerticalUpperNoScalePN.png".
            backgroundImageFullPath = System.IO.Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Backgrounds",
                settings.selectedfaderBackground, $"{settings.selectedfaderOrientation}{fbt}{settings.selectedfaderScale}{extraPictureEnding}.png");

            // Unscaled backgrounds use a centred handle image, scaled ones a side image.
            var faderimagepath = settings.selectedfaderScale == "NoScale" ? "Center" : "Side";
            faderImageFullPath = System.IO.Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Faders",
                settings.selectedfaderHandle, $"{settings.selectedfaderOrientation}{faderimagepath}.png");

            if (settings.VUDisplayOnButton)
            {
                vuImageFullPath = System.IO.Path.Combine(Tools.PluginPath, "Images", "FaderSets", "VUs",
                    "Side", $"{settings.selectedfaderOrientation}{fbt}{settings.selectedfaderScale}{extraPictureEnding}.png");
            }
        }

        #endregion

        #region Helpers

        private string GetTrackName()
        {
            if (SelectedCommand != null && ReferencesLCD())
            {
                // LCD commands read the whole strip; other channel strips read the row chosen in
                // the track-name setting.
                if (SelectedCommand.IsLCD) return midiConnection.GetLCDStrip(SelectedCommand.Track);
                else return midiConnection.GetLCDRow(SelectedCommand.Track, settings.selectedtrackNameDisplay);
            }
            else return string.Empty;
        }

        private bool ReferencesLCD()
        {
            if (SelectedCommand == null) return false;
            else
            {
                // Only channel strips can carry a track name; other commands never read the LCD.
                if (SelectedCommand?.IsChannelStrip ?? false)
                {
                    if (SelectedCommand?.IsLCD ?? false) return true;
                    if (settings.selectedtrackNameDisplay != "No") return true;
                }
            }
            return false;
        }
        #endregion

        #region Set Image and Title

        private void SetTitle(string title)
        {
            // Titles and images go through throttlers so rapid updates do not flood the device.
            titleThrottler.SetTitle(title);
        }

        private void SetImage(string path)
        {
            SKBitmap image = ImageCacheController2.ImageController.GetImage(Connection.ContextId, ButtonPosition, path, false);
            imageThrottler.SetImage(image, false);
        }
        #endregion
    }    
}
