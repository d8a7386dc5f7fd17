/*
 * Handles commands that the Stream Deck property inspector sends to this MCU action, and draws the
 * button from the MIDI connection's current state. OnSendToPlugin reads each property of the
 * payload and runs log, clipboard, image-removal, popup and acknowledgement commands, then
 * refreshes visibility once for the whole message. The ShowValue_* methods read time code, LCD
 * text, V-Pot state or fader and VU state from midiConnection. They choose a drawing path from the
 * display settings, building configuration and state objects for the design renderers. Every title
 * and image reaches the device through titleThrottler and imageThrottler, by way of SetTitle and
 * SetImage.
 */
using BarRaider.SdTools;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Wrappers;
using DisplayController;
using DisplayController.Button;
using DisplayController.Data;
using Midi;
using Newtonsoft.Json.Linq;
using SharpHook.Native;
using SkiaSharp;
using StreamDeck_Midi.FaderV2;
using StreamDeckLogger;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.XPath;
using BarRaider.SdTools.Payloads;
using org.matheval;
using PluginActionMCU = StreamDeck_Midi.PluginActionMCU;

namespace StreamDeck_Midi
{
    public partial class PluginActionMCU : KeypadBase
    {
        /// <summary>
        /// Events whose context differs from this action's connection are ignored, so messages for
        /// other instances of the action are dropped. Each property of the JSON payload is handled
        /// on its own as a name and a string value. An exception in any handler is logged at error
        /// level and ends processing of the rest of the message, including the final visibility
        /// refresh.
        /// </summary>
        private void StreamDeckConnection_OnSendToPlugin(object sender, SDEventReceivedEventArgs<BarRaider.SdTools.Events.SendToPlugin> e)
        {
            try
            {
                if (e.Event.Context == Connection?.ContextId)
                {
                    var children = ((JToken)e.Event.Payload).Children().ToList();
                    foreach (var child in children)
                    {
                        // The cast assumes the payload is a JSON object whose children are all
                        // properties; any other shape throws and lands in the catch below.
                        var pair = (JProperty)child;
                        var key = pair.Name;
                        var value = pair.Value.ToObject<string>();

                        if ((MyLogger.ShouldILogLevel2))
                        {
                            MyLogger.Log(TracingLevel.INFO, $"MCU:OnSendToPlugin [{Connection?.ContextId} {key} : {value}]");
                        }

                        if (key == "ViewLog")
                        {
                            // Every command from the inspector marks the action as visible there
                            // before it acts, so later updates know the inspector is open.
                            IsVisibleInPropertyInspector = true;
                            MyLogger.OpenLogFile();
                        }
                        else if (key == "ClearLog")
                        {
                            IsVisibleInPropertyInspector = true;
                            MyLogger.ClearLogFile();
                        }
                        else if (key == "UploadLog")
                        {
                            IsVisibleInPropertyInspector = true;
                            // Wait() blocks this handler until the upload task ends. SendToPI and
                            // SaveGlobalSettings are passed in so the uploader can report back to
                            // the inspector and store global settings.
                            FileStorage.UploadLogFileAsync(Connection.ContextId, settings, SendToPI, SaveGlobalSettings).Wait();
                        }
                        else if (key == "Copy")
                        {
                            // Only the value "id" is acted on; a Copy key with any other value
                            // does nothing.
                            if (value == "id")
                            {
                                TextCopy.ClipboardService.SetText(GlobalSettings.globalSettings.LogID);
                            }
                        }
                        else if (key == "RemoveImageFolder")
                        {
                            IsVisibleInPropertyInspector = true;
                            // The steps run in this order: clear the stored paths, rebuild the
                            // image state, redraw, then persist. The button then shows without the
                            // removed image, and the cleared path is not restored from saved
                            // settings.
                            ClearImageFolderPaths();
                            PrepareImageFolder();
                            ShowValue(true);
                            SaveSettings();
                        }
                        else if (key == "RemoveBackgroundImage")
                        {
                            IsVisibleInPropertyInspector = true;
                            ClearBackgroundImagePaths();
                            PrepareBackgroundImage();
                            ShowValue(true);
                            SaveSettings();
                        }
                        else if (key == "RemoveFaderImage")
                        {
                            IsVisibleInPropertyInspector = true;
                            ClearFaderImagePaths();
                            PrepareFaderImage();
                            ShowValue(true);
                            SaveSettings();
                        }
                        else if (key == "RemoveVUImage")
                        {
                            IsVisibleInPropertyInspector = true;
                            ClearVUImagePaths();
                            PrepareVUImage();
                            ShowValue(true);
                            SaveSettings();
                        }
                        else if (key == "ExplainbackgroundImage")
                        {
                            IsVisibleInPropertyInspector = true;
                            // The help page depends on the button type. Fader buttons get the
                            // personal-image page when the Personal display is selected and the
                            // general fader page otherwise. Every other type, including no
                            // selected command, gets the rotary page.
                            if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Fader)
                            {
                                if (settings.selectedfaderDisplay == "Personal")
                                    SendPopupWindowToPI("ExplainOwnFaderBGImage.html");
                                else
                                    SendPopupWindowToPI("ExplainFaderBGImage.html");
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
                            // Acknowledging the version also empties the message, so the refresh
                            // sent next no longer shows it.
                            GlobalSettings.SetAcknowledgedVersionNumber(Connection);
                            settings.versionMessage = string.Empty;
                            SendToPI();
                        }
                        else if (key == "portsok")
                        {
                            // Dismissing the ports notice turns off the init screen flag before
                            // settings are resent.
                            settings.showInit = false;
                            SendToPI();
                        }
                        else if (value == "propertyInspectorPresent")
                        {
                            // This branch matches on the value, not the key, so any key that
                            // carries "propertyInspectorPresent" arrives here. Nothing happens
                            // while the constructor is still running, or before both settings and
                            // global settings exist. Otherwise news is shown, state is prepared
                            // without its own send to the inspector, and settings are saved.
                            if (ConstructorRunning == false)
                            {
                                if ((settings != null) && (GlobalSettings.IsReceived))
                                {
                                    if (MyLogger.ShouldILog)
                                        MyLogger.Log(TracingLevel.INFO, $"MCU:OnSendToPlugin [" + Connection?.ContextId + " propertyInspectorPresent]");
                                    IsVisibleInPropertyInspector = true;
                                    SendPopupWindowToPI(GlobalSettings.NewsToDisplay(CurrentVersion, Connection));
                                    PrepareThings(false);
                                    SaveSettings();
                                }
                            }
                        }
                    }
                    // ShowHideThings runs once per matching message, after all of its properties,
                    // not once per property. The pending popup name is then emptied.
                    ShowHideThings();
                    settings.ShowPopupWindow = string.Empty;
                }
            }
            catch (Exception ex)
            {
                MyLogger.Log(TracingLevel.ERROR, $"MCU:OnSendToPlugin [{Connection?.ContextId} Exception: ({ex}) ]");
            }
        }

        /// <summary>
        /// Rebuilds init and main state, the multi-action warning and the stored image paths, then
        /// optionally pushes settings to the inspector. A caller that sends or saves on its own
        /// passes false.
        /// </summary>
        private void PrepareThings(bool sendToPI = true)
        {
            PrepareInitAndMain();
            SetMultiActionWarningVisibility();
            CheckImagePaths();
            if (sendToPI)
                SendToPI();
        }

        /// <summary>
        /// Drops stored image paths that the current button type and display mode cannot use. Fader
        /// buttons never keep an image folder or a V-Pot design: None and Design also drop
        /// background and fader images, and Vertical and Horizontal drop only the fader image.
        /// Rotary buttons never keep a fader image, and XML-designed V-Pots also lose folder and
        /// background and return early. Any other type, including no selected command, clears all
        /// four.
        /// </summary>
        private void CheckImagePaths()
        {
            if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Fader)
            {
                settings.vPotAddDesign = string.Empty;
                ClearImageFolderPaths();

                if ((settings.selectedfaderDisplay == "None") || (settings.selectedfaderDisplay == "Design"))
                {
                    ClearBackgroundImagePaths();
                    ClearFaderImagePaths();
                }
                else if ((settings.selectedfaderDisplay == "Vertical") || (settings.selectedfaderDisplay == "Horizontal"))
                {
                    ClearFaderImagePaths();
                }
            }
            else if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Rotary)
            {
                ClearFaderImagePaths();

                if (IsXMLDesignedVPot(out _))
                {
                    ClearImageFolderPaths();
                    ClearBackgroundImagePaths();
                    return;
                }

                List<string> noteffected = new List<string>() { "Horizontal", "Ring", "Number", "None"};
                if (noteffected.Contains(settings.selectedrotaryDisplay))
                {
                    ClearFaderImagePaths();
                }
            }
            else
            {
                settings.vPotAddDesign = string.Empty;
                ClearFaderImagePaths();
                ClearBackgroundImagePaths();
                ClearImageFolderPaths();
            }
        }

        // *** Showing Values Functions ***
        private void ShowValue_TimeCode()
        {
            // The default label shares its branch with Tc.All, so an unknown or null command ID
            // shows the full time code. The combined groups are requested as the numbers 12 and
            // 34, exactly as written.
            string timeCodeString = string.Empty;
            switch (SelectedCommand?.ID)
            {
                default:
                case "Tc.All":
                    timeCodeString = midiConnection.GetTimeCodeAll();
                    break;
                case "Tc.grp1":
                    timeCodeString = midiConnection.GetTimeCodeGroup(1);
                    break;
                case "Tc.grp2":
                    timeCodeString = midiConnection.GetTimeCodeGroup(2);
                    break;
                case "Tc.grp3":
                    timeCodeString = midiConnection.GetTimeCodeGroup(3);
                    break;
                case "Tc.grp4":
                    timeCodeString = midiConnection.GetTimeCodeGroup(4);
                    break;
                case "Tc.grp12":
                    timeCodeString = midiConnection.GetTimeCodeGroup(12);
                    break;
                case "Tc.grp34":
                    timeCodeString = midiConnection.GetTimeCodeGroup(34);
                    break;
            }
            // With an empty string while ConstructorRunning is true, the title is left as it is. A
            // non-empty string, or any call after construction, sets it.
            if (!string.IsNullOrWhiteSpace(timeCodeString) || !ConstructorRunning)
                SetTitle(timeCodeString);
        }

        /// <summary>
        /// The track name is empty unless the command references the LCD. Unlike the other paths,
        /// this one sets an empty title even during construction.
        /// </summary>
        private void ShowValue_LCD()
        {
            string trackName = GetTrackName();
            SetTitle(trackName);
        }

        /// <summary>
        /// Draws a Rotary button from the V-Pot state stored for SelectedCommand.SendID. None and
        /// Number keep the background image and put text in the title. Ring and Horizontal draw LED
        /// images from the plugin's own image folders, and Personal draws them from the user's
        /// folder. Any other display name is looked up as a V-Pot design, and an unknown design
        /// draws nothing. Non-rotary commands return without drawing.
        /// </summary>
        private void ShowValue_VPot(string trackName)
        {
            if (SelectedCommand == null)
                return;

            if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Rotary)
            {
                imageDisplayed = true;
                MCUVPot potValue = midiConnection.Get_Vpot(SelectedCommand.SendID);
                switch (settings.selectedrotaryDisplay)
                {
                    case "None":
                        SetBackgroundImage();
                        if (!string.IsNullOrWhiteSpace(trackName) || !ConstructorRunning)
                            SetTitle(trackName);
                        return;
                    case "Number":
                        SetBackgroundImage();
                        // Example: track name "Bass" and position 7 give "Bass\n7"; with no track
                        // name the title is just "7".
                        var numberText = string.IsNullOrWhiteSpace(trackName) ? $"{potValue.Position}" : $"{trackName}\n{potValue.Position}";
                        if (!string.IsNullOrWhiteSpace(numberText) || !ConstructorRunning)
                            SetTitle(numberText);
                        return;
                    case "Ring":
                        SetImage(Button_VPot_ImageController.GetPotLedImage(
                                Connection.ContextId,
                                ButtonPosition,
                                settings.backgroundImageFullPath,
                                GetImageFolderPath(@"Images\RotaryRing"),
                                GetRingMode(potValue.LedRingMode),
                                potValue.Position));
                        if (!string.IsNullOrWhiteSpace(trackName) || !ConstructorRunning)
                            SetTitle(trackName);
                        return;
                    case "Horizontal":
                        SetImage(Button_VPot_ImageController.GetPotLedImage(
                                Connection.ContextId,
                                ButtonPosition,
                                settings.backgroundImageFullPath,
                                GetImageFolderPath(@"Images\RotaryHorizontal"),
                                GetRingMode(potValue.LedRingMode),
                                potValue.Position));
                        if (!string.IsNullOrWhiteSpace(trackName) || !ConstructorRunning)
                            SetTitle(trackName);
                        return;
                    case "Personal":
                        SetImage(Button_VPot_ImageController.GetPotLedImage(
                                Connection.ContextId,
                                ButtonPosition,
                                settings.backgroundImageFullPath,
                                settings.ImageFolderFullPath,
                                GetRingMode(potValue.LedRingMode),
                                potValue.Position));
                        if (!string.IsNullOrWhiteSpace(trackName) || !ConstructorRunning)
                            SetTitle(trackName);
                        return;
                    default:
                        // The clone is only checked for null here. GetVPotConfiguration looks the
                        // design up again by name and reads that item.
                        VPotItem? vPotItem = VPotFileController.GetItem(settings.selectedrotaryDisplay)?.Clone();
                        if (vPotItem != null)
                        {
                            var vPotConfiguration = GetVPotConfiguration(potValue);
                            var vPotState = GetVPotState(potValue, trackName);

                            SetImage(Button_VPot_ImageController.GetImage(Connection.ContextId, ButtonPosition, vPotConfiguration, vPotState));

                            if (string.IsNullOrWhiteSpace(trackName) == false || !ConstructorRunning)
                                SetTitle(trackName);
                        }
                        return;
                }
            }
        }

        /// <summary>
        /// Copies the selected design's image names and geometry into a new configuration. If the
        /// design is not found, every field keeps its default. The pot type comes from the live LED
        /// ring mode, and both direction flags come from settings.
        /// </summary>
        private Button_VPot_ConfigurationItem GetVPotConfiguration(MCUVPot pot)
        {
            Button_VPot_ConfigurationItem vPotConfiguration = new Button_VPot_ConfigurationItem();
            VPotItem? item = VPotFileController.GetItem(settings.selectedrotaryDisplay);
            if (item != null)
            {
                vPotConfiguration.BackgroundImage = item.BackgroundImage;
                vPotConfiguration.RotaryImage = item.RotaryImage;
                vPotConfiguration.RingImage = item.RingImage;
                vPotConfiguration.PotType = GetPotType(pot);
                vPotConfiguration.FixedImageCCW = item.FixedImageCCW;
                vPotConfiguration.FixedImageCW = item.FixedImageCW;
                vPotConfiguration.RotatingImageCCW = item.RotatingImageCCW;
                vPotConfiguration.RotatingImageCW = item.RotatingImageCW;
                vPotConfiguration.showFixedDirection = settings.vPotShowDirectionOnBackground;
                vPotConfiguration.showRotatingDirection = settings.vPotShowDirectionOnKnob;
                vPotConfiguration.MinWidth = item.MinWidth;
                vPotConfiguration.MaxAngle = item.MaxAngle;

                //if its Panner
                if (pot.Track == 9)
                {
                    // For track 9 the design's own maximum angle is replaced with 180.
                    vPotConfiguration.MaxAngle = 180;
                }
            }
            return vPotConfiguration;
        }

        /// <summary>
        /// Maps the raw ring-mode values 0 to 3 to design pot types, with mode 1 as the only
        /// single-sided type. Any other mode value falls back to Dual_BoostCut.
        /// </summary>
        private VPotItem.eType GetPotType(MCUVPot pot)
        {
            VPotItem.eType retuType = pot.LedRingMode switch
            {
                (MCUVPot.eMode)(1) => VPotItem.eType.Single_SingleLed,
                (MCUVPot.eMode)(0) => VPotItem.eType.Dual_Fan,
                (MCUVPot.eMode)(2) => VPotItem.eType.Dual_SpreadNumberLeds,
                (MCUVPot.eMode)(3) => VPotItem.eType.Dual_DnCtonDbl,
                _ => VPotItem.eType.Dual_BoostCut,
            };
            return retuType;
        }

        /// <summary>
        /// Track 9 takes its value from the potPosition field on a 0 to 127 range. Other tracks use
        /// the pot's own position on a 0 to 12 range. Either way, the bounds are passed to
        /// GetPositionPercent so both become a percentage. The turning direction comes from
        /// settings.currentVpotDirectionIsCW, not from the MIDI state.
        /// </summary>
        private Button_VPot_StateItem GetVPotState(MCUVPot pot, string trackname)
        {
            Button_VPot_StateItem vPotState = new Button_VPot_StateItem();
            if (pot.Track == 9)
            {
                vPotState.Value = potPosition;
                vPotState.PositionPercent = Tools.GetPositionPercent(vPotState.Value, 0, 127);
            }
            else
            {
                vPotState.Value = pot.Position;
                vPotState.PositionPercent = Tools.GetPositionPercent(vPotState.Value, 0, 12);
            }
            vPotState.isCW = settings.currentVpotDirectionIsCW;
            return vPotState;
        }

        /// <summary>
        /// Spread, Fan, Trim and Spread2 pass through unchanged, and every other mode becomes Fan,
        /// so the LED image builder only ever receives these four.
        /// </summary>
        private MCUVPot.eMode GetRingMode(MCUVPot.eMode ledRingMode)
        {
            switch(ledRingMode)
            {
                case MCUVPot.eMode.Spread:
                    return MCUVPot.eMode.Spread;
                case MCUVPot.eMode.Fan:
                    return MCUVPot.eMode.Fan;
                case MCUVPot.eMode.Trim:
                    return MCUVPot.eMode.Trim;
                case MCUVPot.eMode.Spread2:
                    return MCUVPot.eMode.Spread2;
            }
            return MCUVPot.eMode.Fan;
        }

        /// <summary>
        /// Draws a Fader button in two separate passes. First it sets the image chosen by
        /// selectedfaderDisplay, then the title chosen by selectedfaderText. Non-fader commands
        /// return without drawing.
        /// </summary>
        private void ShowValue_Fader(string trackName)
        {
            if (SelectedCommand == null)
                return;

            if (SelectedCommand?.ButtonType == MCUButtonCommand.eButtonType.Fader)
            {
                imageDisplayed = true;

                ImageController.eFaderButtonType ef = GetFaderButtonType();

                // The design item may be null. It is looked up before the switch because
                // GetPaddings needs it, and both GetPaddings and the default branch accept null.
                FaderItem? item = FaderFileController.GetItem(settings.selectedfaderDisplay)?.Clone();

                GetPaddings(item, out int paddingTop, out int paddingBottom);
               
                MCUFader fader = midiConnection.Get_Fader(SelectedCommand.SendID);
                MCUVU vu = midiConnection.Get_VU(SelectedCommand.SendID);
                // The VU level is scaled against 12 to a percentage with integer division, and a
                // muted strip shows 0. Example: VU 9 gives 9*100/12 = 75.
                int VUvol = vu.IsMuted ? 0 : (vu.VUValue * 100 / 12);

                string faderName = Enum.GetName(typeof(MCUProtocolItem.eFaderID), SelectedCommand?.SendID);
                // The fader value is scaled against 16383 as full scale to a 0 to 100 volume,
                // truncating. Example: 8192 gives 819200/16383 = 50.
                int faderVol = fader.Value * 100 / 16383;
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.INFO, $"MCU:ShowValue_Fader [{Connection.ContextId}  Fader:({faderName}), Value:({fader.Value}), Volume:({VUvol}), trackName:({trackName})]");

                switch (settings.selectedfaderDisplay)
                {
                    case "None":
                        SetBackgroundImage();
                        break;
                    case "Vertical":
                        SetImage(ImageController.GetVerticalSliderImage(
                                Connection.ContextId,
                                ButtonPosition,
                                settings.backgroundImageFullPath,
                                80,
                                faderVol));
                        break;
                    case "Horizontal":
                        SetImage(ImageController.GetHorizontalSliderImage(
                                Connection.ContextId,
                                ButtonPosition,
                                settings.backgroundImageFullPath,
                                80,
                                faderVol,
                                false));
                        break;
                    case "Personal":
                        SetImage(ImageController.GetCustomSliderImage(
                                Connection.ContextId,
                                ButtonPosition,
                                settings.backgroundImageFullPath,
                                settings.FaderImageFullPath,
                                faderVol,
                                ef,
                                paddingTop,
                                paddingBottom,
                                settings.VUImageFullPath,
                                VUvol,
                                false));
                        break;
                    case "Design":
                        // Design mode builds its three image paths from the background, handle,
                        // orientation and scale choices instead of user files.
                        GetDesignPaths(out string backgroundImageFullPath, out string faderImageFullPath, out string vuImageFullPath);

                        SetImage(ImageController.GetCustomSliderImage(
                                Connection.ContextId,
                                ButtonPosition,
                                backgroundImageFullPath,
                                faderImageFullPath,
                                faderVol,
                                ef,
                                paddingTop,
                                paddingBottom,
                                vuImageFullPath,
                                VUvol,
                                false));
                        break;
                    default:
                        // Any other display name is treated as a fader design. With no matching
                        // design, no image is sent for this update.
                        if (item != null)
                        {
                            var faderConfiguration = GetFaderConfiguration(item, fader, paddingTop, paddingBottom);
                            // The value text is passed as empty, so the design draws no text of
                            // its own; the track name goes into the title below.
                            var faderState = GetFaderState(item, fader, string.Empty, VUvol);

                            SetImage(Button_Fader_ImageController.GetButtonFaderImage(Connection.ContextId, ButtonPosition, faderConfiguration, faderState));
                        }
                        break;
                }

                // The default label is written first but still handles every name other than None
                // and Number, looking it up as a dB curve. If the curve is unknown, no title is
                // set.
                switch (settings.selectedfaderText)
                {
                    default:
                        var curve = dbCurveController.GetCurve(settings.selectedfaderText);
                        if (curve != null)
                        {
                            double? dbValue = curve.GetdbValue(fader.Value);
                            // When the curve gives no dB value for this fader position, the
                            // curve's MinText is shown. Otherwise the number uses the curve's own
                            // format in invariant culture, so the decimal separator does not
                            // follow the system locale.
                            var titleDBText = dbValue is not null ? dbValue.Value.ToString(curve.GetFormat(dbValue.Value), CultureInfo.InvariantCulture) : curve.MinText;
                            // The dB text comes first and the track name second, which is the
                            // reverse of the V-Pot Number title.
                            String midiDBText = string.IsNullOrWhiteSpace(trackName) ? titleDBText : titleDBText + "\n" + trackName;
                            if (!string.IsNullOrWhiteSpace(midiDBText) || !ConstructorRunning)
                                SetTitle(midiDBText);
                        }
                        break;
                    case "None":
                        if (!string.IsNullOrWhiteSpace(trackName) || !ConstructorRunning)
                            SetTitle(trackName);
                        break;
                    case "Number":
                        var numberText = string.IsNullOrWhiteSpace(trackName) ? $"{fader.Value}" : $"{fader.Value}\n{trackName}";
                        if (!string.IsNullOrWhiteSpace(numberText) || !ConstructorRunning)
                            SetTitle(numberText);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the renderer configuration from the design item plus the padding sizes that
        /// GetPaddings computed. Any exception while copying is logged, and the partly filled
        /// configuration is still returned.
        /// </summary>
        private Button_Fader_ConfigurationItem GetFaderConfiguration(FaderItem item, MCUFader fader, int paddingTop, int paddingBottom)
        {
            Button_Fader_ConfigurationItem faderConfiguration = new Button_Fader_ConfigurationItem();
            try
            {
                faderConfiguration.BackgroundImage = item.BackgroundImage_Button;
                faderConfiguration.HandleImage = item.HandleImage;
                faderConfiguration.HandleBarImage = item.HandleBarImage;
                faderConfiguration.HandleImageVisualCenter = item.HandleImageVisualCenter;
                faderConfiguration.VUImage = item.VUImage_Button;
                faderConfiguration.VUImage_Front = item.VUImage_ButtonFront;

                faderConfiguration.Show_Handle_Shadow = true;

                // The with expression copies each padding object, so setting Size below changes
                // only this configuration and not the item's padding.
                faderConfiguration.PaddingTop = item.PaddingTop with { };
                faderConfiguration.PaddingBottom = item.PaddingBottom with { };
                faderConfiguration.PaddingTop.Size = paddingTop;
                faderConfiguration.PaddingBottom.Size = paddingBottom;

                // Upper is tested before lower here, while GetFaderButtonType tests lower first.
                if (settings.faderUpper)
                    faderConfiguration.FaderButtonType = Button_Fader_ConfigurationItem.eFaderButtonType.Upper;
                else if (settings.faderLower)
                    faderConfiguration.FaderButtonType = Button_Fader_ConfigurationItem.eFaderButtonType.Lower;
                else
                    faderConfiguration.FaderButtonType = Button_Fader_ConfigurationItem.eFaderButtonType.Single;

                faderConfiguration.IsVertical = IsVertical;

                faderConfiguration.TextColor = item.TextColor;
                faderConfiguration.TextColorOnVU = item.TextColorOnVU;
                faderConfiguration.TextFont = item.TextFont;
                faderConfiguration.TextSize = item.TextSize;
                // ToList gives the configuration its own list of texts.
                faderConfiguration.Texts = item.Texts.ToList();
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.INFO, $"Button_C_Fader:GetFaderConfiguration [{Connection.ContextId} Exception: ({ex}) ]");
            }
            return faderConfiguration;
        }

        private bool IsVertical
        {
            get
            {
                return settings.selectedfaderOrientation == "Vertical";
            }
        }
        /// <summary>
        /// This is the exact complement of IsVertical. Any orientation other than "Vertical",
        /// including null or empty, counts as horizontal.
        /// </summary>
        private bool IsHorizontal
        {
            get
            {
                return settings.selectedfaderOrientation != "Vertical";
            }
        }

        /// <summary>
        /// The fader value is rescaled from a full scale of 16383 to 0 to 127 with integer division
        /// before the percentage is taken. Example: 8192 gives 8192*127/16383 = 63. The VU fields
        /// keep their defaults unless VU display on the button is enabled; then both get the same 0
        /// to 100 level.
        /// </summary>
        private Button_Fader_StateItem GetFaderState(FaderItem item, MCUFader fader, string trackName, int VUvol)
        {
            Button_Fader_StateItem faderState = new Button_Fader_StateItem();
            faderState.Value = fader.Value * 127 / 16383;
            faderState.PositionPercent = Tools.GetPositionPercent(faderState.Value, 0, 127);
            faderState.ValueText = trackName;
            if (settings.VUDisplayOnButton)
            {
                faderState.VUValue = VUvol;
                faderState.VUPercent = VUvol;
            }
            return faderState;
        }

        /// <summary>
        /// Computes top and bottom image padding for split fader buttons. Single buttons and the
        /// None display get 0 on both sides. For Personal and the built-in displays, the side
        /// facing the other half gets NeighborPadding, and the outer side gets the user's value or
        /// the built-in one. Fader designs take their sizes from the design item.
        /// </summary>
        private void GetPaddings(FaderItem? item, out int paddingTop, out int paddingBottom)
        {
            ImageController.eFaderButtonType faderType = GetFaderButtonType();
            paddingTop = 0;
            paddingBottom = 0;
            switch (settings.selectedfaderDisplay)
            {
                case "None":
                    return;
                case "Personal":
                    {
                        if (faderType == ImageController.eFaderButtonType.SplitUpper)
                        {
                            // int.Parse throws on empty or non-numeric padding text, and the
                            // exception passes to the caller.
                            paddingTop = int.Parse(settings.selectedpaddingTop);
                            paddingBottom = NeighborPadding;
                        }
                        else if (faderType == ImageController.eFaderButtonType.SplitLower)
                        {
                            paddingTop = NeighborPadding;
                            paddingBottom = int.Parse(settings.selectedpaddingBottom);
                        }
                        return;
                    }
                case "Vertical":
                case "Design":
                case "Horizontal":
                    {
                        if (faderType == ImageController.eFaderButtonType.SplitUpper)
                        {
                            // Example: with fader text None and track name display No, the outer
                            // padding is 0; showing either text reserves 45.
                            paddingTop = (settings.selectedfaderText == "None") && (settings.selectedtrackNameDisplay == "No") ? 0 : 45;
                            paddingBottom = NeighborPadding;
                        }
                        else if (faderType == ImageController.eFaderButtonType.SplitLower)
                        {
                            paddingTop = NeighborPadding;
                            paddingBottom = (settings.selectedfaderText == "None") && (settings.selectedtrackNameDisplay == "No") ? 0 : 45;
                        }
                        return;
                    }
                default:
                    {
                        if (faderType == ImageController.eFaderButtonType.SplitUpper)
                        {
                            if (IsHorizontal)
                            {
                                paddingTop = 0;
                                // Horizontal designs put all padding below for both halves, never
                                // less than NeighborPadding. noDisplay drops the design's own
                                // padding.
                                paddingBottom = Math.Max(NeighborPadding, noDisplay ? 0 : (item?.PaddingBottom.Size ?? 0));
                            }
                            else
                            {
                                // A vertical upper half takes the design's top padding on its
                                // outer edge, or 0 when noDisplay is set.
                                paddingTop = noDisplay ? 0 : (item?.PaddingTop.Size ?? 0);
                                paddingBottom = NeighborPadding;
                            }
                        }
                        else if (faderType == ImageController.eFaderButtonType.SplitLower)
                        {
                            if (IsHorizontal)
                            {
                                paddingTop = 0;
                                paddingBottom = Math.Max(NeighborPadding, noDisplay ? 0 : (item?.PaddingBottom.Size ?? 0));
                            }
                            else
                            {
                                paddingTop = NeighborPadding;
                                paddingBottom = noDisplay ? 0 : (item?.PaddingBottom.Size ?? 0);
                            }
                        }
                        return;
                    }
            }
        }

        /// <summary>
        /// Lower is tested first, so a button with both flags set counts as SplitLower.
        /// </summary>
        private ImageController.eFaderButtonType GetFaderButtonType()
        {
            if (settings.faderLower)
                return ImageController.eFaderButtonType.SplitLower;
            else if (settings.faderUpper)
                return ImageController.eFaderButtonType.SplitUpper;
            else
                return ImageController.eFaderButtonType.Single;
        }

        /// <summary>
        /// True only for a command named "Fader". In Design mode it follows the VU-on-button
        /// setting, and in Personal mode it is true when a VU image path is set. Every other mode
        /// returns false, including fader designs that draw a VU.
        /// </summary>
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

        /// <summary>
        /// Builds the background, handle and optional VU image paths under Images\FaderSets from
        /// the chosen background, handle, orientation, scale and split half. A padding suffix is
        /// added only for vertical split buttons. It joins N or P for whether text is shown on the
        /// outer side with P or N for whether NeighborPadding is positive. The neighbour letter
        /// goes after for upper and before for lower. Example: vertical, text shown,
        /// NeighborPadding 0 gives "PN" for upper and "NP" for lower.
        /// </summary>
        private void GetDesignPaths(out string backgroundImageFullPath, out string faderImageFullPath, out string vuImageFullPath)
        {
            backgroundImageFullPath = string.Empty;
            faderImageFullPath = string.Empty;
            vuImageFullPath = string.Empty;
            string faderUpperLowerPath = string.Empty;
            if (settings.faderUpper)
                faderUpperLowerPath = "Upper";
            else if (settings.faderLower)
                faderUpperLowerPath = "Lower";

            string paddingStringPath = string.Empty;
            if ((settings.selectedfaderOrientation == "Vertical") &&
                ((settings.faderUpper) || (settings.faderLower)))
            {
                paddingStringPath = "N";
                if ((settings.selectedfaderText != "None") || (settings.selectedtrackNameDisplay != "No"))
                    paddingStringPath = "P";
                if (settings.faderUpper)
                    paddingStringPath += (NeighborPadding > 0) ? "P" : "N";
                else
                    paddingStringPath = ((NeighborPadding > 0) ? "P" : "N") + paddingStringPath;
            }

            //Background
            backgroundImageFullPath = Path.Combine(new String[] {Tools.PluginPath,
                                                                "Images",
                                                                "FaderSets",
                                                                "Backgrounds",
                                                                settings.selectedfaderBackground,
                                                                $"{settings.selectedfaderOrientation}{faderUpperLowerPath}{settings.selectedfaderScale}{paddingStringPath}.png"});

            //Fader
            string faderPart = (settings.selectedfaderScale == "NoScale") ? "Center" : "Side";
            // The handle image uses the Center variant only for NoScale and Side otherwise. It
            // does not depend on the split half or the padding.
            faderImageFullPath = Path.Combine(new String[] {Tools.PluginPath,
                                                            "Images",
                                                            "FaderSets",
                                                            "Faders",
                                                            settings.selectedfaderHandle,
                                                            $"{settings.selectedfaderOrientation}{faderPart}.png"});

            // Without VU on the button, the VU path stays empty.
            if (settings.VUDisplayOnButton)
            {
                //VU
                vuImageFullPath = Path.Combine(new String[] {Tools.PluginPath,
                                                            "Images",
                                                            "FaderSets",
                                                            "VUs",
                                                            "Side",
                                                            $"{settings.selectedfaderOrientation}{faderUpperLowerPath}{settings.selectedfaderScale}{paddingStringPath}.png"});
            }
        }

        /// <summary>
        /// LCD commands read the whole LCD strip for their track. Other channel-strip commands read
        /// the LCD row that selectedtrackNameDisplay selects. Commands that don't reference the LCD
        /// get an empty string.
        /// </summary>
        private string GetTrackName()
        {
            if ((SelectedCommand != null) && (ReferencesLCD()))
            {
                if (SelectedCommand.IsLCD)
                    return midiConnection.GetLCDStrip(SelectedCommand.Track);
                else
                    return midiConnection.GetLCDRow(SelectedCommand.Track, settings.selectedtrackNameDisplay);

            }
            return string.Empty;
        }

        /// <summary>
        /// True for channel-strip commands that are either LCD commands or have a track name
        /// display other than "No". Commands outside the channel strip are always false, whatever
        /// the settings.
        /// </summary>
        private bool ReferencesLCD()
        {
            if (SelectedCommand == null)
                return false;
            else
            {
                if (SelectedCommand?.IsChannelStrip ?? false)
                {
                    if (SelectedCommand?.IsLCD ?? false)
                        return true;

                    if (settings.selectedtrackNameDisplay != "No")
                        return true;
                }
            }
            return false;
        }

        private void SetTitle(string title)
        {
            titleThrottler.SetTitle(title);

        }

        /// <summary>
        /// The string is resolved to a bitmap for this context and button position through the
        /// image cache, and the bitmap is handed to the image throttler instead of being sent
        /// directly.
        /// </summary>
        private void SetImage(string path)
        {
            SKBitmap image = ImageCacheController2.ImageController.GetImage(Connection.ContextId, ButtonPosition, path);
            imageThrottler.SetImage(image);
        }
    }
}
