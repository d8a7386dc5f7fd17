/*
 * Renders one dial's touch-strip display for a V-Pot and sends it to the Stream Deck as feedback
 * items keyed by layout item name. Show is the entry point. It returns early when configuration,
 * state and layout all match the last call. Otherwise it takes copies of configuration and state,
 * loads the layout if needed, and calls ShowProperties. PrepareLayoutProperties starts with every
 * item disabled, then fills in the V-Pot image, icons, value text, titles, bars and custom
 * objects. The result is diffed against LastResult so only changed items are sent, and the
 * last-used configuration and state are kept for the next early-return check.
 */
using BarRaider.SdTools;
using DisplayController.Dial.LayoutItems;
using DisplayController.Dial.LayoutItems.Properties;
using DisplayController.Dial2;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static DisplayController.Dial.Dial_VPotConfigurationItem;
using static DisplayController.Dial.LayoutItems.LayoutTools;

namespace DisplayController.Dial
{
    /// <summary>
    /// Keeps two pairs of configuration and state: the working copies read by the Add* methods, and
    /// the copies from the last finished Show that decide whether the next call can be skipped.
    /// </summary>
    public class Dial_VPot : Dial_DisplayObject
    {
        #region braces


        public Dial_VPot(ISDConnection connection, string buttonPosition)
        {
            Connection = connection;
            ButtonPosition = buttonPosition;
            MyLogger.Log(TracingLevel.DEBUG, "Dial_VPot:Constructor [" + Connection.ContextId + " Initialized");
        }

        /// <summary>
        /// Builds the full-size V-Pot image from the given configuration and state and returns it
        /// scaled down to 16x16; the full image is disposed once scaling is done.
        /// </summary>
        public static string GetThumbnail(string contextId, string buttonPosition, Dial_VPotConfigurationItem vPotConfiguration, Dial_VPotStateItem vPotState)
        {
            using (var image = Dial_VPot_ImageController.GetImage(contextId, buttonPosition, vPotConfiguration, vPotState))
            {
                return ImageCacheController2.ImageController.ScaleDownImage(image, 16, 16);
            }
        }
        #endregion

        private const string layoutName_vpot_half = "l_vpot_half_size";
        private const string layoutName_vpot_full = "l_vpot_full_size";

        private const string layoutName_leftStateIcon = "l_state_icon_left";
        private const string layoutName_rightStateIcon = "l_state_icon_right";

        private const string layoutName_bar_panfullwidth = "l_bar_pan";
        private const string layoutName_bar_volfullwidth = "l_bar_vol";

        private const string layoutName_topTextFullWidth = "l_toptext_full_width";
        private const string layoutName_topTextLeftIconPresent = "l_toptext_left_icon_present";
        private const string layoutName_topTextRightIconPresent = "l_toptext_right_icon_present";
        private const string layoutName_topTextBothIconsPresent = "l_toptext_both_icons_present";

        private const string layoutName_textOnHalfVpot_upper = "l_text_on_half_vpot_upper";
        private const string layoutName_textOnHalfVpot_middle = "l_text_on_half_vpot_middle";
        private const string layoutName_textOnHalfVpot_lower = "l_text_on_half_vpot_lower";

        private const string layoutName_textOnFullVpot_upper = "l_text_on_full_vpot_upper";
        private const string layoutName_textOnFullVpot_middle = "l_text_on_full_vpot_middle";
        private const string layoutName_textOnFullVpot_lower = "l_text_on_full_vpot_lower";

        private const string layoutName_leftText = "l_text_beside_full_vpot";
        /// <summary>
        /// Layout used whenever Show gets a blank customLayout; it is compared against
        /// loaded_layout to decide whether the layout must be sent again.
        /// </summary>
        private string layout = Path.Combine(Tools.PluginPath, "Layouts", "ts_vpot.json");

        /// <summary>
        /// Both start as default instances, so the first Show compares against empty values; the
        /// layout check usually forces that first render anyway.
        /// </summary>
        private Dial_VPotConfigurationItem VPotConfiguration = new Dial_VPotConfigurationItem();
        private Dial_VPotConfigurationItem VPotConfiguration_lastused = new Dial_VPotConfigurationItem();
        private Dial_VPotStateItem VPotState = new Dial_VPotStateItem();
        private Dial_VPotStateItem VPotState_lastused = new Dial_VPotStateItem();

        private List<string> defaultTextObjects = new List<string>()
        {
            layoutName_topTextFullWidth,
            layoutName_topTextBothIconsPresent,
            layoutName_topTextLeftIconPresent,
            layoutName_topTextRightIconPresent,
            layoutName_textOnHalfVpot_upper,
            layoutName_textOnHalfVpot_middle,
            layoutName_textOnHalfVpot_lower,
            layoutName_leftText,
            layoutName_textOnFullVpot_upper,
            layoutName_textOnFullVpot_middle,
            layoutName_textOnFullVpot_lower
        };



        public void Show(Dial_VPotConfigurationItem vPotConfiguration, Dial_VPotStateItem vPotState,
            bool force, bool resetLayout, string customLayout, List<LayoutObject> layoutObjects)
        {
            // layout_new_name only feeds the log line: the bare file name for the default layout,
            // or the custom value unchanged.
            string layout_new = string.IsNullOrWhiteSpace(customLayout) ? layout : customLayout;
            string layout_new_name = string.IsNullOrWhiteSpace(customLayout) ? Path.GetFileName(layout) : layout_new;

            // Configuration uses == equality, while state is compared field by field through
            // IsStateUnchanged, which also looks inside CustomVariables. A layout change, force or
            // resetLayout always causes a render.
            if (vPotConfiguration == VPotConfiguration_lastused &&
                IsStateUnchanged(vPotState, VPotState_lastused) &&
                layout_new == loaded_layout && !force && !resetLayout
            )
            {
                //nothing to change
                return;
            }

            // A with-expression makes a shallow copy, so reference members such as CustomVariables
            // still point at the caller's list.
            this.VPotConfiguration = vPotConfiguration with { }; //Edit to the local click cfg should not be changed on the real item. So copy and set.
            this.VPotState = vPotState with { };        //Edit to the local state should not be changed on the real item. So copy and set.

            // The single | evaluates both sides but gives the same result as ||: load when nothing
            // is loaded yet, a reset is requested, or the layout path changed.
            if (!layout_is_loaded | resetLayout || layout_new != loaded_layout)
            {
                MyLogger.Log(TracingLevel.DEBUG, $"Dial_VPot:Show [{Connection.ContextId} loading layout = ({layout_new_name})");
                // Must run before ShowProperties: LastResult is rebuilt from the fresh layout, so
                // the following diff is made against what the newly loaded layout actually shows
                // rather than against the old layout.
                SendLayoutToStreamDeck(layout_new);
                //make sure the last result corresponds with the (empty) layout
                Dial_Tools.PopulateLastResultFromLayout(LastResult, layoutObjects);
            }

            ShowProperties(force, layoutObjects);

            // Stored only after ShowProperties returns. If rendering throws, the last-used values
            // stay old and the next identical call renders again instead of being skipped.
            VPotConfiguration_lastused = vPotConfiguration with { };
            VPotState_lastused = vPotState with { };

        }

        /// <summary>
        /// Returns true if the new state is equal to the state last time displayed.
        /// This prevents unnecesarry rendering of the images.
        /// </summary>
        private bool IsStateUnchanged(Dial_VPotStateItem state_new, Dial_VPotStateItem state_lastused)
        {
            // A missing state on either side counts as changed, so Show renders rather than
            // skipping.
            if (state_new == null || state_lastused == null)
                return false;
            if (state_new.PositionPercent != state_lastused.PositionPercent)
                return false;
            if (state_new.LeftIcon_StateIsOn != state_lastused.LeftIcon_StateIsOn)
                return false;
            if (state_new.RightIcon_StateIsOn != state_lastused.RightIcon_StateIsOn)
                return false;
            if (state_new.Value != state_lastused.Value)
                return false;
            if (!string.Equals(state_new.ValueText, state_lastused.ValueText, StringComparison.Ordinal))
                return false;
            if (state_new.PanBar_Show != state_lastused.PanBar_Show)
                return false;
            if (state_new.BarPercent != state_lastused.BarPercent)
                return false;
            if (state_new.VolBar_Show != state_lastused.VolBar_Show)
                return false;
            if (!string.Equals(state_new.title_upper, state_lastused.title_upper, StringComparison.Ordinal))
                return false;
            if (!string.Equals(state_new.title_lower, state_lastused.title_lower, StringComparison.Ordinal))
                return false;
            if (!string.Equals(state_new.title_middle, state_lastused.title_middle, StringComparison.Ordinal))
                return false;
            if (!string.Equals(state_new.Title, state_lastused.Title, StringComparison.Ordinal))
                return false;

            // A null CustomVariables list is treated as empty, so null and an empty list compare
            // equal.
            List<LayoutObject> items1 = state_new.CustomVariables ?? new List<LayoutObject>();
            List<LayoutObject> lastItems = state_lastused.CustomVariables ?? new List<LayoutObject>();
            if (items1.Count != lastItems.Count)
                return false;
            // Items are matched by Key, not by position. For example, [A, B] and [B, A] with the
            // same properties compare equal. Each property is then matched by Key and its Value
            // compared ordinally.
            bool custom_is_equal = items1.All(newItem =>
            {
                var lastItem = lastItems.FirstOrDefault(lastItem => string.Equals(lastItem.Key, newItem.Key, StringComparison.Ordinal));
                if (lastItem == null)
                    return false;
                var newProps = newItem.LayoutProperties?.ToList() ?? new List<layoutProperty>();
                var lastProps = lastItem.LayoutProperties?.ToList() ?? new List<layoutProperty>();
                if (newProps.Count != lastProps.Count)
                    return false;

                return newProps.All(newProp =>
                {
                    var lastProp = lastProps.FirstOrDefault(p => string.Equals(p.Key, newProp.Key, StringComparison.Ordinal));
                    return lastProp != null && string.Equals(lastProp.Value, newProp.Value, StringComparison.Ordinal);
                });
            });
            return custom_is_equal;
        }

        /// <summary>
        /// The clone gets its own LastResult dictionary and its own record copies, so later Show
        /// calls on either object do not change the other's skip or diff state. The dictionary
        /// values themselves are not copied.
        /// </summary>
        public override object Clone()
        {
            Dial_VPot clone = new Dial_VPot(Connection, ButtonPosition)
            {
                LastResult = LastResult.ToDictionary(entry => entry.Key, entry => entry.Value),
                VPotConfiguration = this.VPotConfiguration with { },
                VPotConfiguration_lastused = this.VPotConfiguration_lastused with { },
                VPotState = this.VPotState with { },
                VPotState_lastused = this.VPotState_lastused with { },
            };
            return clone;
        }

        /// <summary>
        /// Order matters: build the full result, drop keys the layout lacks, diff against
        /// LastResult, send only the changes, then store the whole result as the new baseline.
        /// </summary>
        private void ShowProperties(bool force, List<LayoutObject> layoutProperties = null)
        {
            //New result to send back
            var result = PrepareLayoutProperties(layoutProperties);

            //Make sure only properties from the layout are sent 
            Dial_Tools.RemoveItemsNotInLayout(result, layoutProperties);

            if ((Dial_Tools.GetChangedJsonItems(Connection.ContextId, result, LastResult, out var changedItems)))
            {
                // SetFeedbackAsync is not awaited, and LastResult is replaced immediately
                // afterwards whether or not the send succeeds.
                Connection?.SetFeedbackAsync(changedItems);
            }
            //Store last result
            LastResult = new Dictionary<string, object>(result);
        }

        /// <summary>
        /// Every built-in item starts disabled, so any item the Add* steps leave alone is sent as
        /// disabled. For example, a hidden icon or a blank title clears whatever was shown before.
        /// </summary>
        private Dictionary<string, object> PrepareLayoutProperties(List<LayoutObject> layoutProperties)
        {
            var result = InitializeDefaultProperties();

            // The selector keys are merged with Add rather than the indexer, so a selector key
            // equal to one of the V-Pot keys throws instead of overwriting.
            AddDisabledSelectors(result);
            AddVPotImage(result);
            AddIcons(result);
            AddTopOrLeftText(result, layoutProperties);
            AddTextOnVpot(result, layoutProperties);
            AddBars(result);
            // Custom objects are applied after all built-in items. The reset list is cleared right
            // after use, so each requested reset affects only this one Show.
            LayoutTools.AddCustomObjects(Connection.ContextId, result, layoutProperties, VPotState.CustomVariables, LayoutObjectsToResetAtNextShow);
            LayoutObjectsToResetAtNextShow.Clear();
            return result;
        }



        private Dictionary<string, object> InitializeDefaultProperties()
        {
            return new Dictionary<string, object>
            {
                { layoutName_vpot_half, Dial_Tools.DisabledJson },
                { layoutName_vpot_full, Dial_Tools.DisabledJson},
                { layoutName_leftStateIcon, Dial_Tools.DisabledJson },
                { layoutName_rightStateIcon, Dial_Tools.DisabledJson },
                { layoutName_bar_panfullwidth, Dial_Tools.DisabledJson },
                { layoutName_bar_volfullwidth, Dial_Tools.DisabledJson },

                { layoutName_topTextFullWidth, Dial_Tools.DisabledJson },
                { layoutName_topTextLeftIconPresent, Dial_Tools.DisabledJson },
                { layoutName_topTextRightIconPresent, Dial_Tools.DisabledJson },
                { layoutName_topTextBothIconsPresent, Dial_Tools.DisabledJson },

                { layoutName_textOnHalfVpot_upper, Dial_Tools.DisabledJson },
                { layoutName_textOnHalfVpot_middle, Dial_Tools.DisabledJson },
                { layoutName_textOnHalfVpot_lower, Dial_Tools.DisabledJson },

                { layoutName_textOnFullVpot_upper, Dial_Tools.DisabledJson },
                { layoutName_textOnFullVpot_middle, Dial_Tools.DisabledJson },
                { layoutName_textOnFullVpot_lower, Dial_Tools.DisabledJson },

                { layoutName_leftText, Dial_Tools.DisabledJson },
            };
        }



        private void AddDisabledSelectors(Dictionary<string, object> result)
        {
            foreach (var entry in Dial_Selector.GetDisabledSelector())
            {
                result.Add(entry.Key, entry.Value);
            }
        }

        /// <summary>
        /// The full V-Pot goes to the full-size item. A half V-Pot sends only the upper half of the
        /// same rendered image to the half-size item. Both the rendered image and the cropped half
        /// are disposed.
        /// </summary>
        private void AddVPotImage(Dictionary<string, object> result)
        {
            using (var image = Dial_VPot_ImageController.GetImage(Connection.ContextId, ButtonPosition, VPotConfiguration!, VPotState))
            {
                if (VPotConfiguration.IsFullVPot)
                {
                    result[layoutName_vpot_full] = Dial_Tools.GetImageJson(Tools.ImageToBase64(image, true));
                }
                else
                {
                    using (var halfImage = ImageCacheController2.ImageController.GetUpperHalf(image))
                    {
                        result[layoutName_vpot_half] = Dial_Tools.GetImageJson(Tools.ImageToBase64(halfImage, true));
                    }
                }
            }
        }

        /// <summary>
        /// The on or off path is picked from the matching state flag. These icons come from the
        /// shared image call and are not disposed here, unlike the images from GetImage.
        /// </summary>
        private void AddIcons(Dictionary<string, object> result)
        {
            if (VPotConfiguration.LeftIcon_Show)
            {
                var icon = ImageCacheController2.ImageController.GetImageShared(Connection.ContextId,
                    ButtonPosition,
                    VPotState.LeftIcon_StateIsOn ? VPotConfiguration.LeftIcon_OnPath : VPotConfiguration.LeftIcon_OffPath, false);
                result[layoutName_leftStateIcon] = Dial_Tools.GetImageJson(Tools.ImageToBase64(icon, true));
            }

            if (VPotConfiguration.RightIcon_Show)
            {
                var icon = ImageCacheController2.ImageController.GetImageShared(Connection.ContextId, ButtonPosition,
                    VPotState.RightIcon_StateIsOn ? VPotConfiguration.RightIcon_OnPath : VPotConfiguration.RightIcon_OffPath, false);
                result[layoutName_rightStateIcon] = Dial_Tools.GetImageJson(Tools.ImageToBase64(icon, true));
            }
        }

        /// <summary>
        /// Picks the value text item and its width. A full V-Pot uses the left text item at width
        /// 70. A half V-Pot uses the top text item that matches the visible icons, starting from
        /// width 200. With only the left icon the width is 200 − 45 = 155. With both icons or no
        /// icons it stays 200.
        /// </summary>
        private void AddTopOrLeftText(Dictionary<string, object> result, List<LayoutObject> layoutProperties)
        {
            string fontName = Tools.IsWindows ? "Segoe UI" : "SF Pro";
            string _layoutName_topText = layoutName_leftText; //default
            int width = 200;
            if (!VPotConfiguration.IsFullVPot)
            {
                if (VPotConfiguration.LeftIcon_Show && VPotConfiguration.RightIcon_Show)
                    _layoutName_topText = layoutName_topTextBothIconsPresent;
                else if (VPotConfiguration.LeftIcon_Show)
                {
                    _layoutName_topText = layoutName_topTextLeftIconPresent;
                    width -= 45;
                }
                else if (VPotConfiguration.RightIcon_Show)
                {
                    _layoutName_topText = layoutName_topTextRightIconPresent;
                    width -= 45;
                }
                else _layoutName_topText = layoutName_topTextFullWidth;
            }
            else
            {
                width = 70;
            }
            // The chosen item name, the layout objects, the width and the height 22 go to
            // GetTextRect. The font size is then capped at 20 for a full V-Pot or 23 for a half
            // V-Pot, and also by the rectangle height. For example, a half V-Pot with a rectangle
            // 18 high gets min(23, 18) = 18.
            var rectangle = Dial_Tools.GetTextRect(_layoutName_topText, layoutProperties, width, 22);
            int maxFontSize = VPotConfiguration.IsFullVPot ? 20 : 23;
            maxFontSize = Math.Min(maxFontSize, (int)rectangle.Height);
            // The luminance comes from ValueColor and is used both when fitting the font and when
            // building the text JSON, so size and styling come from the same color.
            double? luminance = Dial_Tools.GetLuminance(VPotConfiguration.ValueColor!);
            int fontSize = Tools.GetAdjustedFontSizeForDial(Connection.ContextId, VPotState.ValueText!, rectangle, maxFontSize, minSize: 12, luminance: luminance, fontName: fontName);
            JObject topOrLeftTextJson = Dial_Tools.GetTextJson(VPotState.ValueText!, VPotConfiguration.ValueColor, luminance, fontSize);
            result[_layoutName_topText] = topOrLeftTextJson;
        }



        private void AddTextOnVpot(Dictionary<string, object> result, List<LayoutObject> layoutProperties)
        {
            if (VPotConfiguration.IsFullVPot)
            {
                AddTextOnFullVpot(result, layoutProperties);
            }
            else
            {
                AddTextOnHalfVpot(result, layoutProperties);
            }
        }

        /// <summary>
        /// All three title lines share one font size so they render at the same size. The half
        /// V-Pot variant below does the same with its own items and width.
        /// </summary>
        private void AddTextOnFullVpot(Dictionary<string, object> result, List<LayoutObject> layoutProperties)
        {
            int fontsize = GetMinimumFontSizeForFull(layoutProperties);
            AddTitle(result, layoutName_textOnFullVpot_upper, VPotState.title_upper, fontsize);
            AddTitle(result, layoutName_textOnFullVpot_middle, VPotState.title_middle, fontsize);
            AddTitle(result, layoutName_textOnFullVpot_lower, VPotState.title_lower, fontsize);
        }

        private void AddTextOnHalfVpot(Dictionary<string, object> result, List<LayoutObject> layoutProperties)
        {
            int fontsize = GetMinimumFontSizeForHalf(layoutProperties);
            AddTitle(result, layoutName_textOnHalfVpot_upper, VPotState.title_upper, fontsize);
            AddTitle(result, layoutName_textOnHalfVpot_middle, VPotState.title_middle, fontsize);
            AddTitle(result, layoutName_textOnHalfVpot_lower, VPotState.title_lower, fontsize);
        }

        /// <summary>
        /// Each line is fitted into its own rectangle, built from width 60 and height 20, and the
        /// smallest size wins. For example, sizes 18, 20 (blank middle) and 15 give 15 for every
        /// line. The half V-Pot variant uses width 76.
        /// </summary>
        private int GetMinimumFontSizeForFull(List<LayoutObject> layoutProperties)
        {
            string fontName = Tools.IsWindows ? "Segoe UI" : "SF Pro";
            var fontsize_upper = GetFontSize(VPotState.title_upper, Dial_Tools.GetTextRect(layoutName_textOnFullVpot_upper, layoutProperties, 60, 20), fontName);
            var fontsize_middle = GetFontSize(VPotState.title_middle, Dial_Tools.GetTextRect(layoutName_textOnFullVpot_middle, layoutProperties, 60, 20), fontName);
            var fontsize_lower = GetFontSize(VPotState.title_lower, Dial_Tools.GetTextRect(layoutName_textOnFullVpot_lower, layoutProperties, 60, 20), fontName);
            return Math.Min(Math.Min(fontsize_upper, fontsize_middle), fontsize_lower);
        }

        private int GetMinimumFontSizeForHalf(List<LayoutObject> layoutProperties)
        {
            string fontName = Tools.IsWindows ? "Segoe UI" : "SF Pro";
            var fontsize_upper = GetFontSize(VPotState.title_upper, Dial_Tools.GetTextRect(layoutName_textOnHalfVpot_upper, layoutProperties, 76, 20), fontName);
            var fontsize_middle = GetFontSize(VPotState.title_middle, Dial_Tools.GetTextRect(layoutName_textOnHalfVpot_middle, layoutProperties, 76, 20), fontName);
            var fontsize_lower = GetFontSize(VPotState.title_lower, Dial_Tools.GetTextRect(layoutName_textOnHalfVpot_lower, layoutProperties, 76, 20), fontName);
            return Math.Min(Math.Min(fontsize_upper, fontsize_middle), fontsize_lower);
        }

        /// <summary>
        /// Blank text returns the cap, min(20, rectangle height), so an empty line never pulls the
        /// shared size down. Non-blank text is fitted between 12 and that cap.
        /// </summary>
        private int GetFontSize(string text, SKRect rectangle, string fontName)
        {
            int defaultMaxFontSize = Math.Min(20, (int)rectangle.Height);
            return string.IsNullOrWhiteSpace(text)
                ? defaultMaxFontSize
                : Tools.GetAdjustedFontSizeForDial(Connection.ContextId, text, rectangle, defaultMaxFontSize, minSize: 12, fontName: fontName);
        }

        /// <summary>
        /// Blank text writes nothing, so the item keeps the disabled value set in
        /// InitializeDefaultProperties.
        /// </summary>
        private void AddTitle(Dictionary<string, object> result, string key, string text, int fontsize)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                result[key] = Dial_Tools.GetTextJson(text, VPotConfiguration.TitleColor, luminance: Dial_Tools.GetLuminance(VPotConfiguration.TitleColor!), fontsize: fontsize);
            }
        }

        /// <summary>
        /// Both bars read the same BarPercent, so if both flags are set they show the same value.
        /// Math.Round uses banker's rounding, so 42.5 becomes 42 and 43.5 becomes 44 before the
        /// number is sent as a string.
        /// </summary>
        private void AddBars(Dictionary<string, object> result)
        {
            if (VPotState.PanBar_Show)
            {
                result[layoutName_bar_panfullwidth] = Dial_Tools.GetBarJson(Convert.ToInt32(Math.Round(VPotState.BarPercent)).ToString());
            }

            if (VPotState.VolBar_Show)
            {
                result[layoutName_bar_volfullwidth] = Dial_Tools.GetBarJson(Convert.ToInt32(Math.Round(VPotState.BarPercent)).ToString());
            }
        }

    }
}
