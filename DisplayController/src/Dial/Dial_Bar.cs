/*
 * Draws a bar-style display on a Stream Deck dial's touch strip. Show is the entry point: it skips
 * the call when configuration, state and layout match the previous call, sends the layout when
 * needed, then builds a feedback dictionary for every element (bars, state icons, title, value
 * text, selectors, custom objects). Only the entries that differ from the inherited LastResult are
 * sent to the device. The last-used configuration and state copies and LastResult are the state
 * shared between calls. Dial_BarConfigurationItem holds the icon paths, icon visibility and
 * colours, while the state item carries the values that change.
 */
using BarRaider.SdTools;
using BarRaider.SdTools.Wrappers;
using DisplayController.Dial.LayoutItems;
using DisplayController.Dial.LayoutItems.Properties;
using ImageCacheController2;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DisplayController.Dial
{
    public class Dial_Bar : Dial_DisplayObject, ICloneable
    {
        /// <summary>
        /// Keys of the feedback dictionary; each names an element of the loaded layout that
        /// receives its own JSON entry.
        /// </summary>
        const string layoutName_barMainPan = "l_bar_main_pan";
        const string layoutName_barMainVol = "l_bar_main_vol";
        const string layoutName_barSecondaryPan = "l_bar_secondary_pan";
        const string layoutName_barSecondaryVol = "l_bar_secondary_vol";
        const string layoutName_leftStateIcon = "l_state_icon_left";
        const string layoutName_rightStateIcon = "l_state_icon_right";

        const string layoutName_topTextFullWidth = "l_toptext_full_width";
        const string layoutName_topTextLeftIconPresent = "l_toptext_left_icon_present";
        const string layoutName_topTextRightIconPresent = "l_toptext_right_icon_present";
        const string layoutName_topTextBothIconsPresent = "l_toptext_both_icons_present";
        const string layoutName_textRow2 = "l_row2text_below_toptext";

        /// <summary>
        /// Default layout under the plugin folder, used whenever Show gets a blank customLayout.
        /// </summary>
        string layout = Path.Combine(Tools.PluginPath, "Layouts", "ts_bar.json");

        /// <summary>
        /// Each current value has a matching last-used copy; Show compares against the last-used
        /// copies to decide whether anything needs redrawing.
        /// </summary>
        Dial_BarConfigurationItem BarConfiguration = new Dial_BarConfigurationItem();
        Dial_BarConfigurationItem BarConfiguration_lastused = new Dial_BarConfigurationItem();

        Dial_BarStateItem BarState = new Dial_BarStateItem();
        Dial_BarStateItem BarState_lastused = new Dial_BarStateItem();

        readonly List<string> defaultTextObjects = new List<string>()
        {
            layoutName_topTextFullWidth,
            layoutName_topTextLeftIconPresent,
            layoutName_topTextRightIconPresent,
            layoutName_topTextBothIconsPresent,
            layoutName_textRow2,
        };

        public Dial_Bar(ISDConnection connection, string buttonPosition)
        {
            Connection = connection;
            ButtonPosition = buttonPosition;
            MyLogger.Log(TracingLevel.DEBUG, $"Dial_Bar:Constructor [{Connection.ContextId} Initialized");
        }

        /// <summary>
        /// <para>Shows the bar in the Dial background.</para>
        /// </summary>
        public void Show(Dial_BarConfigurationItem barConfiguration, Dial_BarStateItem barStateItem, bool force, bool resetLayout, string customLayout, List<LayoutObject> layoutObjects)
        {
            // With a blank customLayout the default file is loaded and only its file name is
            // logged; otherwise the custom value serves as both file and log name.
            string layoutFile = string.IsNullOrWhiteSpace(customLayout) ? this.layout : customLayout;
            string layoutName = string.IsNullOrWhiteSpace(customLayout) ? Path.GetFileName(layoutFile) : layoutFile;

            // Returns only when configuration (record value equality), state, layout file and both
            // flags all show no change.
            if (barConfiguration == BarConfiguration_lastused && IsStateUnchanged(barStateItem, BarState_lastused) && layoutFile == loaded_layout && !force && !resetLayout) return;

            // The with expressions store copies, so later changes the caller makes to its own
            // records do not alter this object's state; the copies are shallow, so lists such as
            // CustomVariables stay shared.
            BarConfiguration = barConfiguration with { };
            BarState = barStateItem with { };

            // After a layout is sent, LastResult is rebuilt from layoutObjects before
            // ShowProperties diffs against it.
            if (!layout_is_loaded || resetLayout || layoutFile != loaded_layout)
            {
                MyLogger.Log(TracingLevel.DEBUG, $"Dial_Bar:Show [{Connection.ContextId} loading layout = ({layoutName})");
                SendLayoutToStreamDeck(layoutFile);
                Dial_Tools.PopulateLastResultFromLayout(LastResult, layoutObjects);
            }

            ShowProperties(force, layoutObjects);

            // The last-used copies are updated only after the properties have been sent, so the
            // next call compares against what was actually shown.
            BarConfiguration_lastused = barConfiguration with { };
            BarState_lastused = barStateItem with { };
        }

        /// <summary>
        /// Any field difference returns false, which makes Show redraw. A null on either side
        /// counts as changed, and a null ValueText or title equals an empty one.
        /// </summary>
        private bool IsStateUnchanged(Dial_BarStateItem state_new, Dial_BarStateItem state_lastused)
        {
            if (state_new is null || state_lastused is null) return false;
            if (state_new.MainBarPercent != state_lastused.MainBarPercent) return false;
            if (state_new.LeftIcon_StateIsOn != state_lastused.LeftIcon_StateIsOn) return false;
            if (state_new.RightIcon_StateIsOn != state_lastused.RightIcon_StateIsOn) return false;
            if (state_new.Value != state_lastused.Value) return false;
            if ((state_new.ValueText ?? string.Empty) != (state_lastused.ValueText ?? string.Empty)) return false;
            if (state_new.PanBar_Show != state_lastused.PanBar_Show) return false;
            if (state_new.SubBarPercent != state_lastused.SubBarPercent) return false;
            if (state_new.VolBar_Show != state_lastused.VolBar_Show) return false;
            if (state_new.MainBar_Show != state_lastused.MainBar_Show) return false;
            if (state_new.MainPanBar_Show != state_lastused.MainPanBar_Show) return false;
            if ((state_new.title ?? string.Empty) != (state_lastused.title ?? string.Empty)) return false;

            // A null CustomVariables list counts as empty, so null and an empty list compare as
            // unchanged.
            var newItems = state_new.CustomVariables ?? new List<LayoutObject>();
            var lastItems = state_lastused.CustomVariables ?? new List<LayoutObject>();
            if (newItems.Count != lastItems.Count) return false;

            // Items are paired by Key, taking the first match in the last list; every property of
            // the new item must then find a key in the last item with an equal Value.
            return newItems.All(newItem =>
            {
                var lastItem = lastItems.FirstOrDefault(lastItem => lastItem.Key == newItem.Key);
                if (lastItem is null) return false;
                var newProps = newItem.LayoutProperties?.ToList() ?? [];
                var lastProps = lastItem.LayoutProperties?.ToList() ?? [];
                if (newProps.Count != lastProps.Count) return false;
                return newProps.All(newProp =>
                {
                    var lastProp = lastProps.FirstOrDefault(p => p.Key == newProp.Key);
                    return lastProp is not null && lastProp.Value == newProp.Value;
                });
            });
        }

        public override object Clone()
        {
            // The clone gets its own LastResult dictionary and its own record copies, so diffing
            // and updating one instance leaves the other unchanged.
            Dial_Bar dialTextCopy = new(Connection, ButtonPosition)
            {
                LastResult = LastResult.ToDictionary(entry => entry.Key, entry => entry.Value),
                layout = this.layout,
                BarConfiguration = BarConfiguration with { },
                BarConfiguration_lastused = BarConfiguration_lastused with { },
                BarState = BarState with { },
                BarState_lastused = BarState_lastused with { },
            };
            return dialTextCopy;
        }

        /// <summary>
        /// Builds the complete desired state, drops entries the layout lacks, and sends only the
        /// changed entries; the whole filtered result then becomes the baseline for the next diff.
        /// </summary>
        private void ShowProperties(bool force, List<LayoutObject> layoutProperties)
        {
            Dictionary<string, object> result = PrepareLayoutProperties(layoutProperties);
            Dial_Tools.RemoveItemsNotInLayout(result, layoutProperties);

            if (Dial_Tools.GetChangedJsonItems(Connection.ContextId, result, LastResult, out var changes))
            {
                Connection?.SetFeedbackAsync(changes);
            }

            LastResult = new Dictionary<string, object>(result);
        }

        /// <summary>
        /// Order matters: everything starts disabled, each later step overwrites only the entries
        /// it turns on, and custom objects are applied last.
        /// </summary>
        private Dictionary<string, object> PrepareLayoutProperties(List<LayoutObject> layoutProperties)
        {
            var result = InitializeDefaultProperties();

            AddDisabledSelectors(result);
            AddMainBars(result);
            AddIcons(result);
            AddRow2Text(result, layoutProperties);
            AddTopText(result, layoutProperties);
            LayoutTools.AddCustomObjects(Connection.ContextId, result, layoutProperties, BarState.CustomVariables, LayoutObjectsToResetAtNextShow);
            // Cleared after use, so a requested reset affects only one Show.
            LayoutObjectsToResetAtNextShow.Clear();

            return result;
        }

        /// <summary>
        /// Starting every element disabled means an element switched off since the last call
        /// differs from LastResult and is sent as disabled.
        /// </summary>
        private Dictionary<string, object> InitializeDefaultProperties() => new Dictionary<string, object>
            {
                { layoutName_leftStateIcon, Dial_Tools.DisabledJson },
                { layoutName_rightStateIcon, Dial_Tools.DisabledJson },
                { layoutName_textRow2, Dial_Tools.DisabledJson },
                { layoutName_barSecondaryPan, Dial_Tools.DisabledJson },
                { layoutName_barSecondaryVol, Dial_Tools.DisabledJson },
                { layoutName_topTextFullWidth, Dial_Tools.DisabledJson },
                { layoutName_topTextLeftIconPresent, Dial_Tools.DisabledJson },
                { layoutName_topTextRightIconPresent, Dial_Tools.DisabledJson },
                { layoutName_topTextBothIconsPresent, Dial_Tools.DisabledJson },
                { layoutName_barMainVol, Dial_Tools.DisabledJson },
                { layoutName_barMainPan, Dial_Tools.DisabledJson }
            };

            /// <summary>
            /// Uses Add rather than the indexer, so a selector key equal to one of the default keys
            /// throws instead of overwriting it.
            /// </summary>
            private void AddDisabledSelectors(Dictionary<string, object> result)
            {
                foreach (var item in Dial_Selector.GetDisabledSelector())
                {
                    result.Add(item.Key, item.Value);
                }
            }

        /// <summary>
        /// Both main bars use MainBarPercent and both secondary bars use SubBarPercent. Math.Round
        /// defaults to banker's rounding, so 42.5 becomes "42" and 43.5 becomes "44".
        /// </summary>
        private void AddMainBars(Dictionary<string, object> result)
        {
            if (BarState.MainBar_Show)
            {
                result[layoutName_barMainVol] = Dial_Tools.GetBarJson(Convert.ToInt32(Math.Round((double)BarState.MainBarPercent)).ToString());
            }
            if (BarState.MainPanBar_Show)
            {
                result[layoutName_barMainPan] = Dial_Tools.GetBarJson(Convert.ToInt32(Math.Round((double)BarState.MainBarPercent)).ToString());
            }
            if (BarState.PanBar_Show)
            {
                result[layoutName_barSecondaryPan] = Dial_Tools.GetBarJson(Convert.ToInt32(Math.Round((double)BarState.SubBarPercent)).ToString());
            }
            if (BarState.VolBar_Show)
            {
                result[layoutName_barSecondaryVol] = Dial_Tools.GetBarJson(Convert.ToInt32(Math.Round((double)BarState.SubBarPercent)).ToString());
            }
        }

        private void AddIcons(Dictionary<string, object> result)
        {
            // A hidden icon keeps its disabled default; a shown one uses the on or off path chosen
            // by the matching state flag.
            if (BarConfiguration.LeftIcon_Show) // icons are loaded from the same path irrespective of the action.
            {
                // The image is disposed when the block ends, after it has been converted to
                // base64.
                using var image = ImageController.GetImage(Connection.ContextId, ButtonPosition, BarState.LeftIcon_StateIsOn ? BarConfiguration.LeftIcon_OnPath : BarConfiguration.LeftIcon_OffPath, false);
                result[layoutName_leftStateIcon] = Dial_Tools.GetImageJson(Tools.ImageToBase64(image, true));
            }
            if (BarConfiguration.RightIcon_Show) // icons are loaded from the same path irrespective of the action.
            {
                using var image = ImageController.GetImage(Connection.ContextId, ButtonPosition, BarState.RightIcon_StateIsOn ? BarConfiguration.RightIcon_OnPath : BarConfiguration.RightIcon_OffPath, false);
                result[layoutName_rightStateIcon] = Dial_Tools.GetImageJson(Tools.ImageToBase64(image, true));
            }
        }

        /// <summary>
        /// Row 2 is written on every call, even for empty ValueText, so it never stays at the
        /// disabled default.
        /// </summary>
        private void AddRow2Text(Dictionary<string, object> result, List<LayoutObject> layoutProperties)
        {
            var fontNameForText = Tools.IsWindows ? "Segoe UI" : "SF Pro";
            var rect_row2 = Dial_Tools.GetTextRect(layoutName_textRow2, layoutProperties, 115, 22);
            // The same luminance is used both to size the font and to build the text JSON.
            double? valueLuminance = Dial_Tools.GetLuminance(BarConfiguration.ValueColor);
            int adjustedFontSize_valueText = Tools.GetAdjustedFontSizeForDial(Connection.ContextId, BarState.ValueText, rect_row2, 22, 10, valueLuminance, fontNameForText);
            result[layoutName_textRow2] = Dial_Tools.GetTextJson(BarState.ValueText, BarConfiguration.ValueColor, valueLuminance, adjustedFontSize_valueText);
        }

        /// <summary>
        /// With no title every top-text element keeps its disabled default. Otherwise exactly one
        /// of the four is filled and the other three stay disabled, so turning an icon on or off
        /// moves the title to another element and the diff disables the old one.
        /// </summary>
        private void AddTopText(Dictionary<string, object> result, List<LayoutObject> layoutProperties)
        {
            if (!string.IsNullOrWhiteSpace(BarState.title))
            {
                var fontNameForText = Tools.IsWindows ? "Segoe UI" : "SF Pro";
                double? titleLuminance = Dial_Tools.GetLuminance(BarConfiguration.TitleColor);
                string topTextLayoutName = layoutName_topTextFullWidth;
                // Each shown icon takes 45 from the 200 width: no icons 200, one icon 155, both
                // icons 110.
                int topTextWidth = 200;
                if (BarConfiguration.LeftIcon_Show && BarConfiguration.RightIcon_Show)
                {
                    topTextLayoutName = layoutName_topTextBothIconsPresent;
                    topTextWidth -= 90;
                }
                else if (BarConfiguration.LeftIcon_Show)
                {
                    topTextLayoutName = layoutName_topTextLeftIconPresent;
                    topTextWidth -= 45;
                }
                else if (BarConfiguration.RightIcon_Show)
                {
                    topTextLayoutName = layoutName_topTextRightIconPresent;
                    topTextWidth -= 45;
                }
                var rect_top = Dial_Tools.GetTextRect(topTextLayoutName, layoutProperties, topTextWidth, 25);
                int adjustedTitleFontSize = Tools.GetAdjustedFontSizeForDial(Connection.ContextId, BarState.title, rect_top, 25, 10, titleLuminance, fontNameForText);
                JObject titleObj = Dial_Tools.GetTextJson(BarState.title, BarConfiguration.TitleColor, titleLuminance, adjustedTitleFontSize);
                result[topTextLayoutName] = titleObj;
            }
        }
    }

    /// <summary>
    /// As a record it compares by value, which lets Show detect an unchanged configuration with ==,
    /// and it supports the with copies used throughout Dial_Bar.
    /// </summary>
    public record Dial_BarConfigurationItem
    {
        public bool LeftIcon_Show { get; set; }
        public string LeftIcon_OnPath { get; set; }
        public string LeftIcon_OffPath { get; set; }
        public bool RightIcon_Show { get; set; }
        public string RightIcon_OnPath { get; set; }
        public string RightIcon_OffPath { get; set; }
        public string ValueColor { get; set; }
        public string TitleColor { get; set; }
    }
}
