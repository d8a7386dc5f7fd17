/*
 * Draws two on/off state icons on a dial touch display and sends only the layout values that
 * changed through the Stream Deck connection. ShowForFader, ShowForVPot and the bar overload of
 * Show copy the icon fields of their own configuration and state types into two-icon items, and
 * each then calls the core Show. The core Show returns early when the items match the last used
 * copies and neither flag is set. Otherwise it loads the layout file when needed, builds the
 * property dictionary in PrepareLayoutProperties, sends what changed against LastResult, and
 * records what it sent. The current and last used items are kept as separate copies, so later
 * changes by callers do not affect them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BarRaider.SdTools;

namespace DisplayController.Dial
{
    public class Dial_2Icons : Dial_DisplayObject
    {
        #region Members
        /// <summary>
        /// Layout file taken from the Layouts folder under the plugin path. Show sends it when no
        /// layout is loaded yet or when a reset is requested.
        /// </summary>
        private string layout = Path.Combine(Tools.PluginPath, "Layouts", "ts_2icons.json");

        /// <summary>
        /// Values for the update in progress. PrepareLayoutProperties reads these fields, not its
        /// caller's arguments.
        /// </summary>
        Dial_TwoIconsConfigurationItem TwoIconsConfiguration = new();
        /// <summary>
        /// Copy of the configuration from the last completed Show. The next call compares against
        /// it to decide whether it can skip the update.
        /// </summary>
        Dial_TwoIconsConfigurationItem TwoIconsConfiguration_lastused = new();

        /// <summary>
        /// State counterpart of TwoIconsConfiguration, read by PrepareLayoutProperties to choose
        /// between the on and off paths.
        /// </summary>
        Dial_TwoIconsStateItem TwoIconsState = new();
        /// <summary>
        /// Copy of the state from the last completed Show, used together with
        /// TwoIconsConfiguration_lastused in the skip check.
        /// </summary>
        Dial_TwoIconsStateItem TwoIconsState_lastused = new();
        #endregion
        #region Constructors

        /// <summary>
        /// Only stores the connection and position. The layout file is sent later by the first
        /// Show, not here.
        /// </summary>
        public Dial_2Icons(ISDConnection connection, string buttonPosition)
        {
            this.Connection = connection;
            this.ButtonPosition = buttonPosition;

            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Dial_2Icons:Constructor [" + Connection.ContextId + " Initialized");
        }
        #endregion

        #region Internal
        /// <summary>
        /// Maps the fader's six icon fields and two on-states onto new two-icon items. No other
        /// fader data reaches the icon drawing.
        /// </summary>
        public void ShowForFader(Dial_FaderConfigurationItem configuration, Dial_FaderStateItem state, bool forceupdate, bool resetLayout)
        {
            var iconsConfiguration = new Dial_TwoIconsConfigurationItem()
            {
                LeftIcon_Show = configuration.LeftIcon_Show,
                LeftIcon_OffPath = configuration.LeftIcon_OffPath,
                LeftIcon_OnPath = configuration.LeftIcon_OnPath,
                RightIcon_Show = configuration.RightIcon_Show,
                RightIcon_OffPath = configuration.RightIcon_OffPath,
                RightIcon_OnPath = configuration.RightIcon_OnPath
            };
            var iconsState = new Dial_TwoIconsStateItem()
            {
                LeftIcon_StateIsOn = state.LeftIcon_StateIsOn,
                RightIcon_StateIsOn = state.RightIcon_StateIsOn
            };
            Show(iconsConfiguration, iconsState, forceupdate, resetLayout);
        }

        /// <summary>
        /// Creates a copy of the current <see cref="Dial_2Icons"/> instance, with its own copies
        /// of the configuration, the state and the last sent layout values.
        /// </summary>
        /// <returns>A cloned <see cref="Dial_2Icons"/> instance that is a copy of the current instance.</returns>
        public override object Clone()
        {
            // Each item is copied with an empty with expression, and LastResult is rebuilt as a
            // new dictionary, so updates on the clone replace its own references. The dictionary
            // values themselves are the same objects in both instances.
            var newIcon = new Dial_2Icons(Connection, ButtonPosition)
            {
                TwoIconsState = TwoIconsState with { },
                LastResult = LastResult.ToDictionary(entry => entry.Key, entry => entry.Value),
                TwoIconsConfiguration = TwoIconsConfiguration with { },
                TwoIconsConfiguration_lastused = TwoIconsConfiguration_lastused with { },
                TwoIconsState_lastused = TwoIconsState_lastused with { }
            };
            return newIcon;
        }


        /// <summary>
        /// Same mapping as ShowForFader, taken from the V-Pot configuration and state.
        /// </summary>
        public void ShowForVPot(Dial_VPotConfigurationItem configuration, Dial_VPotStateItem state, bool forceupdate, bool resetLayout)
        {
            var iconsConfiguration = new Dial_TwoIconsConfigurationItem()
            {
                LeftIcon_Show = configuration.LeftIcon_Show,
                LeftIcon_OffPath = configuration.LeftIcon_OffPath,
                LeftIcon_OnPath = configuration.LeftIcon_OnPath,
                RightIcon_Show = configuration.RightIcon_Show,
                RightIcon_OffPath = configuration.RightIcon_OffPath,
                RightIcon_OnPath = configuration.RightIcon_OnPath
            };
            var iconsState = new Dial_TwoIconsStateItem()
            {
                LeftIcon_StateIsOn = state.LeftIcon_StateIsOn,
                RightIcon_StateIsOn = state.RightIcon_StateIsOn
            };
            Show(iconsConfiguration, iconsState, forceupdate, resetLayout);
        }
        /// <summary>
        /// Same mapping again for the bar types. This overload forwards to the Show that takes
        /// two-icon items.
        /// </summary>
        public void Show(Dial_BarConfigurationItem barConfiguration, Dial_BarStateItem barState, bool forceupdate, bool resetLayout)
        {
            var iconsConfiguration = new Dial_TwoIconsConfigurationItem()
            {
                LeftIcon_Show = barConfiguration.LeftIcon_Show,
                LeftIcon_OffPath = barConfiguration.LeftIcon_OffPath,
                LeftIcon_OnPath = barConfiguration.LeftIcon_OnPath,
                RightIcon_Show = barConfiguration.RightIcon_Show,
                RightIcon_OffPath = barConfiguration.RightIcon_OffPath,
                RightIcon_OnPath = barConfiguration.RightIcon_OnPath
            };
            var iconsState = new Dial_TwoIconsStateItem()
            {
                LeftIcon_StateIsOn = barState.LeftIcon_StateIsOn,
                RightIcon_StateIsOn = barState.RightIcon_StateIsOn
            };
            Show(iconsConfiguration, iconsState, forceupdate, resetLayout);
        }
        /// <summary>
        /// Example: a second call with identical items and both flags false returns at once.
        /// Setting forceupdate resends every property, and resetLayout sends the layout file again
        /// before the properties.
        /// </summary>
        public void Show(Dial_TwoIconsConfigurationItem iconsConfiguration, Dial_TwoIconsStateItem iconsState, bool forceupdate, bool resetLayout)
        {
            // The incoming items are compared with the last used copies. Either flag bypasses the
            // early return.
            if (iconsConfiguration == TwoIconsConfiguration_lastused && iconsState == TwoIconsState_lastused && !forceupdate && !resetLayout)
            {
                //Everything has the same, we don't need to update the screen
                return;
            }
            // Stored before the properties are built, because PrepareLayoutProperties reads these
            // fields rather than the parameters.
            TwoIconsConfiguration = iconsConfiguration with { };
            TwoIconsState = iconsState with { };

            if (!layout_is_loaded || resetLayout)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial_2Icons:Show [{Connection.ContextId} loading layout = ({Path.GetFileName(layout)})");
                SendLayoutToStreamDeck(layout);
            }

            var intent = PrepareLayoutProperties();
            // Emptying the baseline leaves the change check no earlier values to match against.
            if (forceupdate) LastResult = new Dictionary<string, object>();

            // Feedback is sent only when the change check returns true, using the properties it
            // hands back.
            if (Dial_Tools.GetChangedJsonItems(Connection?.ContextId, intent, LastResult, out var currentProperties))
            {
                Connection?.SetFeedbackAsync(currentProperties);
            }

            //Update our changes
            LastResult = new Dictionary<string, object>(intent);
            // The baseline and the last used copies are updated even when nothing was sent, so the
            // next call compares against this call's values.
            TwoIconsConfiguration_lastused = iconsConfiguration with { };
            TwoIconsState_lastused = iconsState with { };
        }

        /// <summary>
        /// Both icon keys start as disabled entries, so a hidden icon is cleared explicitly. A
        /// shown icon is replaced by the image for its on or off path, chosen by its state. The
        /// bitmap is disposed as soon as it has been encoded to Base64.
        /// </summary>
        private Dictionary<string, object> PrepareLayoutProperties()
        {
            var intent = new Dictionary<string, object>
            {
                    { "stateiconleft", Dial_Tools.DisabledJson },
                    { "stateiconright", Dial_Tools.DisabledJson }
                };

            if (TwoIconsConfiguration.LeftIcon_Show)
            {
                using var leftIcon = ImageCacheController2.ImageController.GetImage(Connection.ContextId, ButtonPosition, TwoIconsState.LeftIcon_StateIsOn ? TwoIconsConfiguration.LeftIcon_OnPath : TwoIconsConfiguration.LeftIcon_OffPath);
                intent["stateiconleft"] = Dial_Tools.GetImageJson(Tools.ImageToBase64(leftIcon, true));
            }

            if (TwoIconsConfiguration.RightIcon_Show)
            {
                using var rightIcon = ImageCacheController2.ImageController.GetImage(Connection.ContextId, ButtonPosition, TwoIconsState.RightIcon_StateIsOn ? TwoIconsConfiguration.RightIcon_OnPath : TwoIconsConfiguration.RightIcon_OffPath);
                intent["stateiconright"] = Dial_Tools.GetImageJson(Tools.ImageToBase64(rightIcon, true));
            }
            return intent;
        }
        #endregion

    }
}
