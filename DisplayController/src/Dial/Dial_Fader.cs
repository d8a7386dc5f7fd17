/*
 * Renders a fader control on a Stream Deck dial touch display. It builds a dictionary that maps
 * layout item keys to JSON payloads and sends only the entries that changed since the last send.
 * Show is the entry point: it returns early when the configuration, state and layout all match the
 * last call, sends the layout when needed, and then calls ShowProperties. PrepareLayoutProperties
 * starts with every fader item disabled, and later steps fill in the slots that the current
 * configuration and state enable. LastResult holds what was last sent and is the base for the
 * diff, while the *_lastused copies hold the inputs for the skip check.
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
using System.Linq;
using static StreamDeckLogger.MyLogger;

namespace DisplayController.Dial
{
    /// <summary>
    /// Keeps rendering inputs and the last sent feedback per dial so repeated Show calls with the
    /// same data send nothing.
    /// </summary>
    public class Dial_Fader : Dial_DisplayObject
    {
        #region Declarations

        /// <summary>
        /// Item keys used in the feedback dictionary; each key addresses one item of the loaded
        /// layout, so a name must match the layout file to have any effect.
        /// </summary>
        const string layoutName_fader = "l_fader";
        const string layoutName_leftStateIcon = "l_state_icon_left";
        const string layoutName_rightStateIcon = "l_state_icon_right";

        /// <summary>
        /// Four variants of the pan bar, one per state-icon combination (none, left, right, both);
        /// AddBars writes exactly one of them and the rest stay disabled.
        /// </summary>
        const string layoutName_barPanFullWidth = "l_bar_pan_full_width";
        const string layoutName_barPanLeftIconPresent = "l_bar_pan_left_icon_present";
        const string layoutName_barPanRightIconPresent = "l_bar_pan_right_icon_present";
        const string layoutName_barPanBothIconsPresent = "l_bar_pan_both_icons_present";

        /// <summary>
        /// Volume bar variants, chosen by the same icon combination rule as the pan bar.
        /// </summary>
        const string layoutName_barVolFullWidth = "l_bar_vol_full_width";
        const string layoutName_barVolLeftIconPresent = "l_bar_vol_left_icon_present";
        const string layoutName_barVolRightIconPresent = "l_bar_vol_right_icon_present";
        const string layoutName_barVolBothIconsPresent = "l_bar_vol_both_icons_present";

        /// <summary>
        /// Top value text variants; AddTopText picks one and narrows its width by 45 per visible
        /// icon.
        /// </summary>
        const string layoutName_topTextFullWidth = "l_toptext_full_width";
        const string layoutName_topTextLeftIconPresent = "l_toptext_left_icon_present";
        const string layoutName_topTextRightIconPresent = "l_toptext_right_icon_present";
        const string layoutName_topTextBothIconsPresent = "l_toptext_both_icons_present";

        /// <summary>
        /// Four text rows drawn over the fader image, each written only when its text is non-blank.
        /// </summary>
        const string layoutName_faderTextLeftUpper = "l_fadertext_left_side_upper_row";
        const string layoutName_faderTextLeftLower = "l_fadertext_left_side_lower_row";
        const string layoutName_faderTextRightUpper = "l_fadertext_right_side_upper_row";
        const string layoutName_faderTextRightLower = "l_fadertext_right_side_lower_row";

        /// <summary>
        /// Background items paired with the four fader text rows; each is filled together with its
        /// row so text and background appear or stay disabled as a pair.
        /// </summary>
        const string layoutName_faderTextLeftUpperBg = "l_fadertext_left_side_upper_row_background";
        const string layoutName_faderTextLeftLowerBg = "l_fadertext_left_side_lower_row_background";
        const string layoutName_faderTextRightUpperBg = "l_fadertext_right_side_upper_row_background";
        const string layoutName_faderTextRightLowerBg = "l_fadertext_right_side_lower_row_background";

        /// <summary>
        /// Default layout under the plugin folder, used whenever Show gets a blank customLayout.
        /// </summary>
        string layout = System.IO.Path.Combine(Tools.PluginPath, "Layouts", "ts_fader.json");
        /// <summary>
        /// FaderConfiguration and FaderState are what the Add methods render; the *_lastused pair
        /// holds copies of the last inputs that Show compares against to skip redundant work.
        /// </summary>
        Dial_FaderConfigurationItem FaderConfiguration = new Dial_FaderConfigurationItem();
        Dial_FaderConfigurationItem FaderConfiguration_lastused = new Dial_FaderConfigurationItem();
        Dial_FaderStateItem FaderState = new Dial_FaderStateItem();
        Dial_FaderStateItem FaderState_lastused = new Dial_FaderStateItem();

        List<string> defaultTextObjects = new List<string>() { layoutName_topTextFullWidth, layoutName_topTextBothIconsPresent, layoutName_topTextLeftIconPresent, layoutName_topTextRightIconPresent, layoutName_faderTextLeftUpper, layoutName_faderTextLeftLower, layoutName_faderTextRightUpper, layoutName_faderTextRightLower };

        #endregion

        #region Constructor
        /// <summary>
        /// Only stores the connection and position; nothing is sent to the device until the first
        /// Show call.
        /// </summary>
        public Dial_Fader(ISDConnection connection, string buttonPosition)
        {
            Connection = connection;
            ButtonPosition = buttonPosition;
            MyLogger.Log(TracingLevel.DEBUG, $"Dial_Fader:Constructor [{Connection.ContextId} Initialized");
        }

        #endregion

        #region Public

        /// <summary>
        /// Static path that renders the same horizontal image as AddFaderImage from the given
        /// inputs and scales it to 32 by 16; it reads no instance state, and the bitmap is disposed
        /// once the scaled result exists.
        /// </summary>
        public static string GetThumbnail(string contextId, string buttonPosition, Dial_FaderConfigurationItem faderConfiguration, Dial_FaderStateItem faderState)
        {
            using (SKBitmap horiImage = Dial_Fader_ImageController.GetHorizontalImage(contextId, buttonPosition, faderConfiguration, faderState))
            {
                return ImageCacheController2.ImageController.ScaleDownImage(horiImage, 32, 16);
            }
        }

        /// <summary>
        /// Shows the Fader with optional parsed layout objects for strongly-typed encoder definitions
        /// </summary>
        /// <param name="faderConfiguration">Fader configuration (Colors, Icons)</param>
        /// <param name="faderState">Fader state (Values, process Mute state, etc)</param>
        /// <param name="force">Force a refresh</param>
        /// <param name="resetLayout">Reset the layout</param>
        /// <param name="customLayout">Path to a custom layout file relative to the plugin path. Leave it null for default layout</param>
        /// <param name="layoutObjects">Parsed layout objects with strongly-typed layout definitions</param>
        public void Show(Dial_FaderConfigurationItem faderConfiguration, Dial_FaderStateItem faderState, bool force, bool resetLayout, string customLayout, List<LayoutObject> layoutObjects = null)
        {
            // A null or whitespace custom layout falls back to the default path, so blank and
            // missing values behave the same.
            string newLayout = string.IsNullOrWhiteSpace(customLayout) ? layout : customLayout;
            // Used only for logging: the default path is shortened to its file name, a custom path
            // is logged as given.
            string newLayoutFileName = string.IsNullOrWhiteSpace(customLayout) ? System.IO.Path.GetFileName(newLayout) : newLayout;
                        
            // Skips everything only when the configuration compares equal with ==, the state
            // passes the field-by-field check, the layout path is unchanged, and neither force nor
            // resetLayout is set.
            if (faderConfiguration == FaderConfiguration_lastused && IsStateUnchanged(faderState, FaderState_lastused) && newLayout == loaded_layout && !force && !resetLayout)
                return;

            // The Add methods read these fields rather than the parameters, so the copies must be
            // taken before ShowProperties runs.
            FaderConfiguration = faderConfiguration with { };
            FaderState = faderState with { };

            // Sends a layout when none is loaded yet, when a reset is asked for, or when the
            // requested path differs from the loaded one.
            if (!layout_is_loaded | resetLayout || newLayout != loaded_layout)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"Dial_Fader:Show [{Connection.ContextId} loading layout = ({newLayoutFileName})");
                SendLayoutToStreamDeck(newLayout);
                // after a new layout was set on the streamdeck, we have to write all the items on it
                force = true;

                // Pre-populate LastResult with the default layout to ensure we never send empty objects
                Dial_Tools.PopulateLastResultFromLayout(LastResult, layoutObjects);
            }

            // Builds the full item set, diffs it against LastResult and sends only the changes.
            ShowProperties(force, layoutObjects);

            // Stored only after rendering, so if ShowProperties throws, the next call with the
            // same inputs is not skipped by the check above.
            FaderConfiguration_lastused = faderConfiguration with { };
            FaderState_lastused = faderState with { };

        }

        /// <summary>
        /// Checks if the new state is identical to the last used state (only State, not Configuration)
        /// </summary>
        /// <param name="state_new">New State Item</param>
        /// <param name="state_lastused">Last Used State Item</param>
        /// <returns>True when they are identical or false if they are different</returns>
        private bool IsStateUnchanged(Dial_FaderStateItem state_new, Dial_FaderStateItem state_lastused)
        {
            // A null on either side counts as a change, which forces a redraw rather than an
            // exception.
            if (state_new == null || state_lastused == null)
                return false;
            if (state_new.PositionPercent != state_lastused.PositionPercent)
                return false;
            if (state_new.IsMuted != state_lastused.IsMuted)
                return false;
            if (state_new.VUValue != state_lastused.VUValue)
                return false;
            if (state_new.VUPercent != state_lastused.VUPercent)
                return false;
            if (state_new.LeftIcon_StateIsOn != state_lastused.LeftIcon_StateIsOn)
                return false;
            if (state_new.RightIcon_StateIsOn != state_lastused.RightIcon_StateIsOn)
                return false;
            if (state_new.Value != state_lastused.Value)
                return false;
            // Null and empty text are treated as equal here and in the later text checks, so
            // switching between them causes no redraw.
            if ((state_new.ValueText ?? string.Empty) != (state_lastused.ValueText ?? string.Empty))
                return false;
            if (state_new.PanBar_Show != state_lastused.PanBar_Show)
                return false;
            if (state_new.BarPercent != state_lastused.BarPercent)
                return false;
            if (state_new.VolBar_Show != state_lastused.VolBar_Show)
                return false;

            // Check all fader text fields
            if ((state_new.fadertext_left_upper ?? string.Empty) != (state_lastused.fadertext_left_upper ?? string.Empty))
                return false;
            if ((state_new.fadertext_left_lower ?? string.Empty) != (state_lastused.fadertext_left_lower ?? string.Empty))
                return false;
            if ((state_new.fadertext_right_upper ?? string.Empty) != (state_lastused.fadertext_right_upper ?? string.Empty))
                return false;
            if ((state_new.fadertext_right_lower ?? string.Empty) != (state_lastused.fadertext_right_lower ?? string.Empty))
                return false;

            // Check title fields
            if ((state_new.Title ?? string.Empty) != (state_lastused.Title ?? string.Empty))
                return false;

            // Check CustomLayoutActive flag
            if (state_new.IsCustomLayout != state_lastused.IsCustomLayout)
                return false;
            // Check CustomVariables
            var newVars = state_new.CustomVariables ?? new List<LayoutObject>();
            // Missing lists count as empty, so null versus an empty list is unchanged.
            var lastVars = state_lastused.CustomVariables ?? new List<LayoutObject>();

            // A different number of custom variables is a change; this early exit avoids the
            // per-item lookups below.
            if (newVars.Count != lastVars.Count)
                return false;

            // Verify each item has identical values
            var areEqual = newVars.All(newItem =>
            {
                // Items are matched by Key, not position, so the same items in a different order
                // count as unchanged; for example new [A,B] against last [B,A] with equal
                // properties returns true.
                var lastItem = lastVars.FirstOrDefault(lastItem => lastItem.Key == newItem.Key);
                if (lastItem == null)
                    return false;

                // Compare properties within the matching items
                var newProps = newItem.LayoutProperties?.ToList() ?? new List<layoutProperty>();
                // Properties are matched the same way: equal counts first, then a lookup by Key
                // for each new property.
                var lastProps = lastItem.LayoutProperties?.ToList() ?? new List<layoutProperty>();
                if (newProps.Count != lastProps.Count)
                    return false;

                return newProps.All(newProp =>
                {
                    var lastProp = lastProps.FirstOrDefault(p => p.Key == newProp.Key);
                    // A property missing on the last side counts as a change, as does any value
                    // that differs under ==.
                    return lastProp != null && lastProp.Value == newProp.Value;
                });
            });

            // True only when every field check above passed and every custom variable matched.
            return areEqual;
        }

        #endregion

        #region Overrides 

        /// <summary>
        /// Produces a separate instance on the same connection and position; LastResult goes into a
        /// new dictionary, so later diffs on the clone do not change the source's dictionary.
        /// </summary>
        public override object Clone()
        {
            Dial_Fader clone = new Dial_Fader(Connection, ButtonPosition)
            {
                LastResult = LastResult.ToDictionary(entry => entry.Key, entry => entry.Value),
                FaderConfiguration = FaderConfiguration with { },
                FaderConfiguration_lastused = FaderConfiguration_lastused with { },
                FaderState = FaderState with { },
                FaderState_lastused = FaderState_lastused with { }
            };
            return clone;
        }

        /// <summary>
        /// Takes the full render, drops keys the layout lacks, and sends only entries that differ
        /// from LastResult.
        /// </summary>
        private void ShowProperties(bool force, List<LayoutObject> layoutProperties)
        {
            Dictionary<string, object> result = PrepareLayoutProperties(layoutProperties);

            // remove items that are not in the layout anymore
            Dial_Tools.RemoveItemsNotInLayout(result, layoutProperties);

            // Returns true only when something changed; changedItems then holds just those
            // entries, keeping feedback messages small.
            if (Dial_Tools.GetChangedJsonItems(Connection.ContextId, result, LastResult, out Dictionary<string, object> changedItems))
            {
                Connection?.SetFeedbackAsync(changedItems);
            }

            // LastResult becomes the full result, not only the changed part, so the next diff
            // compares against everything the display is meant to show.
            LastResult = new Dictionary<string, object>(result);
        }

        /// <summary>
        /// Order matters: defaults come first so that every later step overwrites a disabled entry,
        /// and anything left unfilled is sent disabled.
        /// </summary>
        private Dictionary<string, object> PrepareLayoutProperties(List<LayoutObject>? layoutProperties)
        {
            Dictionary<string, object> result = InitializeDefaultProperties();

            // selector background layers with status
            AddDisabledSelectors(result);
            // add fader image
            AddFaderImage(result);
            // add status icons
            AddIcons(result);
            // add top text part
            AddTopText(result, layoutProperties);
            // add text in the fader
            AddTextOnFader(result, layoutProperties);
            // add bars (pan und volume pedestal)
            AddBars(result);

            // add custom encoder defined values 
            LayoutTools.AddCustomObjects(Connection.ContextId, result, layoutProperties, FaderState.CustomVariables, LayoutObjectsToResetAtNextShow);
            // Cleared right after use so the reset list applies to one render only.
            LayoutObjectsToResetAtNextShow.Clear();

            return result;
        }
        /// <summary>
        /// Every fader item starts disabled. An item the current state does not fill, such as a
        /// hidden icon or an empty text row, is then sent disabled and does not keep showing old
        /// content.
        /// </summary>
        private Dictionary<string, object> InitializeDefaultProperties()
        {
            return new Dictionary<string, object>
            {
                { layoutName_fader, Dial_Tools.DisabledJson},
                { layoutName_leftStateIcon, Dial_Tools.DisabledJson},
                { layoutName_rightStateIcon, Dial_Tools.DisabledJson},
                { layoutName_topTextBothIconsPresent, Dial_Tools.DisabledJson},
                { layoutName_topTextFullWidth, Dial_Tools.DisabledJson},
                { layoutName_topTextLeftIconPresent, Dial_Tools.DisabledJson},
                { layoutName_topTextRightIconPresent, Dial_Tools.DisabledJson},
                { layoutName_barPanFullWidth, Dial_Tools.DisabledJson},
                { layoutName_barPanLeftIconPresent, Dial_Tools.DisabledJson},
                { layoutName_barPanRightIconPresent, Dial_Tools.DisabledJson},
                { layoutName_barPanBothIconsPresent, Dial_Tools.DisabledJson},
                { layoutName_barVolFullWidth, Dial_Tools.DisabledJson},
                { layoutName_barVolLeftIconPresent, Dial_Tools.DisabledJson},
                { layoutName_barVolRightIconPresent, Dial_Tools.DisabledJson},
                { layoutName_barVolBothIconsPresent, Dial_Tools.DisabledJson},
                { layoutName_faderTextLeftUpper, Dial_Tools.DisabledJson},
                { layoutName_faderTextLeftUpperBg, Dial_Tools.DisabledJson},
                { layoutName_faderTextLeftLower, Dial_Tools.DisabledJson},
                { layoutName_faderTextLeftLowerBg, Dial_Tools.DisabledJson},
                { layoutName_faderTextRightUpper, Dial_Tools.DisabledJson},
                { layoutName_faderTextRightUpperBg, Dial_Tools.DisabledJson},
                { layoutName_faderTextRightLower, Dial_Tools.DisabledJson},
                { layoutName_faderTextRightLowerBg, Dial_Tools.DisabledJson},

            };
        }
        /// <summary>
        /// Adds the selector layer's items in their disabled form so they take part in the diff
        /// like the fader's own items.
        /// </summary>
        private void AddDisabledSelectors(Dictionary<string, object> result)
        {
            Dictionary<string, object> disabled = Dial_Selector.GetDisabledSelector();
            foreach (KeyValuePair<string, object> kvp in disabled)
            {
                // Dictionary.Add throws on a duplicate key, so selector item keys must never match
                // any of the fader keys set in InitializeDefaultProperties.
                result.Add(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Renders the fader as a horizontal bitmap from the current configuration and state,
        /// encodes it as base64 and stores it as the fader item's image JSON; the bitmap is
        /// disposed after encoding.
        /// </summary>
        private void AddFaderImage(Dictionary<string, object> result)
        {
            if (MyLogger.ShouldILogLevel3) MyLogger.Log(MyTracingLevel.DEBUG, $"Dial_Fader:AddFaderImage [{Connection.ContextId} {ButtonPosition} start]");
            using (SKBitmap horiImage = Dial_Fader_ImageController.GetHorizontalImage(Connection.ContextId, ButtonPosition, FaderConfiguration, FaderState))
            {
                string imgBase64 = Tools.ImageToBase64(horiImage, true);
                if (MyLogger.ShouldILogLevel3) MyLogger.Log(MyTracingLevel.DEBUG, $"Dial_Fader:AddFaderImage [{Connection.ContextId} {ButtonPosition} base64 done]");
                result[layoutName_fader] = Dial_Tools.GetImageJson(imgBase64);
            }
            if (MyLogger.ShouldILogLevel3) MyLogger.Log(MyTracingLevel.DEBUG, $"Dial_Fader:AddFaderImage [{Connection.ContextId} {ButtonPosition} end]");
        }

        /// <summary>
        /// For each side with its icon enabled, picks the On or Off path from the matching state
        /// flag; a hidden side keeps its disabled default.
        /// </summary>
        private void AddIcons(Dictionary<string, object> result)
        {
            if (MyLogger.ShouldILogLevel3) MyLogger.Log(MyTracingLevel.DEBUG, $"Dial_Fader:AddIcons [{Connection.ContextId} {ButtonPosition} start]");
            if (FaderConfiguration.LeftIcon_Show)
            {
                using (SKBitmap bm = ImageCacheController2.ImageController.GetImage(Connection.ContextId, ButtonPosition, FaderState.LeftIcon_StateIsOn ? FaderConfiguration.LeftIcon_OnPath : FaderConfiguration.LeftIcon_OffPath, false))
                {
                    result[layoutName_leftStateIcon] = Dial_Tools.GetImageJson(Tools.ImageToBase64(bm, true));
                }
            }

            if (FaderConfiguration.RightIcon_Show)
            {
                using (SKBitmap bm = ImageCacheController2.ImageController.GetImage(Connection.ContextId, ButtonPosition, FaderState.RightIcon_StateIsOn ? FaderConfiguration.RightIcon_OnPath : FaderConfiguration.RightIcon_OffPath, false))
                {
                    result[layoutName_rightStateIcon] = Dial_Tools.GetImageJson(Tools.ImageToBase64(bm, true));
                }
            }
            if (MyLogger.ShouldILogLevel3) MyLogger.Log(MyTracingLevel.DEBUG, $"Dial_Fader:AddIcons [{Connection.ContextId} {ButtonPosition} end]");
        }

        /// <summary>
        /// Width budget is 200 minus 45 per visible icon: 110 with both icons, 155 with one, 200
        /// with none, always at height 33.
        /// </summary>
        private void AddTopText(Dictionary<string, object> result, List<LayoutObject> layoutProperties)
        {
            if (MyLogger.ShouldILogLevel3) MyLogger.Log(MyTracingLevel.DEBUG, $"Dial_Fader:AddTopText [{Connection.ContextId} {ButtonPosition} start]");
            // Font name depends only on the platform.
            string font = Tools.IsWindows ? "Segoe UI" : "SF Pro";
            string layoutName = layoutName_topTextFullWidth;
            int boundWidth = 200;
            if (FaderConfiguration.LeftIcon_Show && FaderConfiguration.RightIcon_Show)
            {
                layoutName = layoutName_topTextBothIconsPresent;
                boundWidth -= 90;
            }
            else if (FaderConfiguration.LeftIcon_Show)
            {
                layoutName = layoutName_topTextLeftIconPresent;
                boundWidth -= 45;
            }
            else if (FaderConfiguration.RightIcon_Show)
            {
                layoutName = layoutName_topTextRightIconPresent;
                boundWidth -= 45;
            }

            // The chosen variant name and the width budget go into GetTextRect together with the
            // parsed layout objects.
            SKRect bounds = Dial_Tools.GetTextRect(layoutName, layoutProperties, boundWidth, 33);
            double luminance = Dial_Tools.GetLuminance(FaderConfiguration.ValueColor);
            // ValueText can hold several lines; only the first one is shown at the top.
            string[] parts = Tools.SplitLines(FaderState.ValueText!);
            // If splitting yields no parts, the unsplit ValueText is used as it stands.
            var textToShow = parts.Length > 0 ? parts[0] : FaderState.ValueText;       // The first part is the text, the second part is the secondary text
            // The font size is fitted to the bounds, with 25 and 12 passed as the size limits.
            int fontSize = Tools.GetAdjustedFontSizeForDial(Connection.ContextId, textToShow, bounds, 25, 12, luminance, font);

            JObject jsonTop = Dial_Tools.GetTextJson(textToShow, FaderConfiguration.ValueColor, Dial_Tools.GetLuminance(FaderConfiguration.ValueColor), fontSize);

            // Only the chosen variant gets the text; the other three top text items stay disabled.
            result[layoutName] = jsonTop;
            if (MyLogger.ShouldILogLevel3) MyLogger.Log(MyTracingLevel.DEBUG, $"Dial_Fader:AddTopText [{Connection.ContextId} {ButtonPosition} end]");
        }
        /// <summary>
        /// Each of the four rows uses a fixed 100 by 33 bounds budget and the title colors.
        /// </summary>
        private void AddTextOnFader(Dictionary<string, object> result, List<LayoutObject> layoutProperties)
        {
            if (MyLogger.ShouldILogLevel3) MyLogger.Log(MyTracingLevel.DEBUG, $"Dial_Fader:AddTextOnFader [{Connection.ContextId} {ButtonPosition} start]");
            string font = Tools.IsWindows ? "Segoe UI" : "SF Pro";
            // This starting value is always replaced inside a branch before it is used.
            int fontSize = 22;
            double luminance = Dial_Tools.GetLuminance(FaderConfiguration.TitleColor);
            // A whitespace-only row is skipped, leaving both its text and background disabled.
            if (!string.IsNullOrWhiteSpace(FaderState.fadertext_left_upper))
            {
                SKRect bounds = Dial_Tools.GetTextRect(layoutName_faderTextLeftUpper, layoutProperties, 100, 33);
                fontSize = Tools.GetAdjustedFontSizeForDial(Connection.ContextId, FaderState.fadertext_left_upper, bounds, 22, 12, luminance, font);
                result[layoutName_faderTextLeftUpper] = Dial_Tools.GetTextJson(FaderState.fadertext_left_upper, FaderConfiguration.TitleColor, luminance, fontSize);
                result[layoutName_faderTextLeftUpperBg] = Dial_Tools.GetTextBackgroundJson(FaderConfiguration.TitleBackgroundColor);
            }
            if (!string.IsNullOrWhiteSpace(FaderState.fadertext_left_lower))
            {
                SKRect bounds = Dial_Tools.GetTextRect(layoutName_faderTextLeftLower, layoutProperties, 100, 33);
                fontSize = Tools.GetAdjustedFontSizeForDial(Connection.ContextId, FaderState.fadertext_left_lower, bounds, 22, 12, luminance, font);
                result[layoutName_faderTextLeftLower] = Dial_Tools.GetTextJson(FaderState.fadertext_left_lower, FaderConfiguration.TitleColor, Dial_Tools.GetLuminance(FaderConfiguration.TitleColor), fontSize);
                result[layoutName_faderTextLeftLowerBg] = Dial_Tools.GetTextBackgroundJson(FaderConfiguration.TitleBackgroundColor);
            }
            if (!string.IsNullOrWhiteSpace(FaderState.fadertext_right_upper))
            {
                SKRect bounds = Dial_Tools.GetTextRect(layoutName_faderTextRightUpper, layoutProperties, 100, 33);
                fontSize = Tools.GetAdjustedFontSizeForDial(Connection.ContextId, FaderState.fadertext_right_upper, bounds, 22, 12, luminance, font);
                result[layoutName_faderTextRightUpper] = Dial_Tools.GetTextJson(FaderState.fadertext_right_upper, FaderConfiguration.TitleColor, Dial_Tools.GetLuminance(FaderConfiguration.TitleColor), fontSize);
                result[layoutName_faderTextRightUpperBg] = Dial_Tools.GetTextBackgroundJson(FaderConfiguration.TitleBackgroundColor);
            }
            if (!string.IsNullOrWhiteSpace(FaderState.fadertext_right_lower))
            {
                SKRect bounds = Dial_Tools.GetTextRect(layoutName_faderTextRightLower, layoutProperties, 100, 33);
                fontSize = Tools.GetAdjustedFontSizeForDial(Connection.ContextId, FaderState.fadertext_right_lower, bounds, 22, 12, luminance, font);
                result[layoutName_faderTextRightLower] = Dial_Tools.GetTextJson(FaderState.fadertext_right_lower, FaderConfiguration.TitleColor, Dial_Tools.GetLuminance(FaderConfiguration.TitleColor), fontSize);
                result[layoutName_faderTextRightLowerBg] = Dial_Tools.GetTextBackgroundJson(FaderConfiguration.TitleBackgroundColor);
            }
            if (MyLogger.ShouldILogLevel3) MyLogger.Log(MyTracingLevel.DEBUG, $"Dial_Fader:AddTextOnFader [{Connection.ContextId} {ButtonPosition} end]");
        }

        /// <summary>
        /// Pan and volume bars both take their value from BarPercent. If both flags are set, each
        /// bar shows the same value in its own slot.
        /// </summary>
        private void AddBars(Dictionary<string, object> result)
        {
            if (MyLogger.ShouldILogLevel3) MyLogger.Log(MyTracingLevel.DEBUG, $"Dial_Fader:AddBars [{Connection.ContextId} {ButtonPosition} start]");
            if (FaderState.PanBar_Show)
            {
                // Rounds with Math.Round's default to-even rule, so 50.5 becomes 50 and 51.5
                // becomes 52, then passes the integer as a string.
                JObject json = Dial_Tools.GetBarJson(Convert.ToInt32(Math.Round(FaderState.BarPercent)).ToString());
                // The slot is chosen by the same icon combination rule as the top text, so the bar
                // width matches the space left by the icons.
                if (FaderConfiguration.LeftIcon_Show && FaderConfiguration.RightIcon_Show)
                    result[layoutName_barPanBothIconsPresent] = json;
                else if (FaderConfiguration.LeftIcon_Show)
                    result[layoutName_barPanLeftIconPresent] = json;
                else if (FaderConfiguration.RightIcon_Show)
                    result[layoutName_barPanRightIconPresent] = json;
                else
                    result[layoutName_barPanFullWidth] = json;
            }

            if (FaderState.VolBar_Show)
            {
                // Same rounding as the pan bar.
                JObject json = Dial_Tools.GetBarJson(Convert.ToInt32(Math.Round(FaderState.BarPercent)).ToString());
                // Same slot selection as the pan bar, using the volume bar variants.
                if (FaderConfiguration.LeftIcon_Show && FaderConfiguration.RightIcon_Show)
                    result[layoutName_barVolBothIconsPresent] = json;
                else if (FaderConfiguration.LeftIcon_Show)
                    result[layoutName_barVolLeftIconPresent] = json;
                else if (FaderConfiguration.RightIcon_Show)
                    result[layoutName_barVolRightIconPresent] = json;
                else
                    result[layoutName_barVolFullWidth] = json;
            }
            if (MyLogger.ShouldILogLevel3) MyLogger.Log(MyTracingLevel.DEBUG, $"Dial_Fader:AddBars [{Connection.ContextId} {ButtonPosition} end]");
        }
        #endregion
    }
}
