/*
 * Holds the plugin's advanced options, parsed from a free-form keyword string. DecipherKeyWords
 * first resets everything to defaults and then applies each recognised keyword in order, so a
 * later button-update keyword overrides an earlier one. Besides its own properties, it writes fps
 * and ThrottleMode, the static state imported from Throttler.Throttle, so parsing also
 * reconfigures that shared throttle. Unknown or malformed keywords change nothing and are at most
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using StreamDeckLogger;
using static Throttler.Throttle;

namespace StreamDeck_Midi
{
    internal class AdvancedSettings
    {
        /// <summary>
        /// Starts at 300 and changes only through a "ButtonUpdateN" keyword whose N parses to a
        /// value above zero.
        /// </summary>
        internal int Button_fps { get; set; }
        /// <summary>
        /// SetDefaultSettings and each button-update branch leave exactly one of these three flags
        /// true.
        /// </summary>
        internal bool FPS_Legacy { get; set; }
        internal bool FPS_Unlimited { get; set; }
        internal bool FPS_Framerate { get; set; }
        internal bool HashNotNeeded { get; set; }
        internal bool CCDualByteSeparate { get; set; }
        internal bool CCDualByteLSBTriggerOnly { get; set; }
        internal bool AlwaysPressEventsForFaders { get; set; }
        internal bool EnableJavascript { get; set; }

        /// <summary>
        /// A new instance also resets the shared throttle to NoThrottle at 300 fps, because fps and
        /// ThrottleMode are static.
        /// </summary>
        internal AdvancedSettings() { SetDefaultSettings(); }

        internal void SetDefaultSettings()
        {
            HashNotNeeded = false;
            Button_fps = 300;
            FPS_Legacy = false;
            FPS_Unlimited = true;
            FPS_Framerate = false;
            CCDualByteSeparate = false;
            CCDualByteLSBTriggerOnly = false;
            EnableJavascript = false;
            AlwaysPressEventsForFaders = false;
            // Kept equal to Button_fps, so the throttle and the stored setting agree.
            fps = 300;
            ThrottleMode = eThrottleMode.NoThrottle;
        }

        public void DecipherKeyWords(string Keywords)
        {
            // Resetting first means a keyword dropped from the string reverts its option, and a
            // null or empty string yields the defaults.
            SetDefaultSettings();
            // Normalize: split on commas or newlines (including \r), trim each, ignore empties
            string input = Keywords ?? string.Empty;
            // For example, "HashNotNeeded,\r\n ButtonUpdate30" splits into "HashNotNeeded" and "
            // ButtonUpdate30", which trim to ["HashNotNeeded", "ButtonUpdate30"]. Whitespace-only
            // pieces are removed by the Where.
            List<string> items = input
                .Split(new char[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => k.Trim())
                .Where(k => k.Length > 0)
                .ToList();
            // Defaults are already applied at this point, so returning early is correct.
            if (items.Count == 0) return;
            foreach (var keyword in items)
            {
                // All matches are ordinal and case-insensitive, so repeating a keyword just sets
                // the same flag again.
                if (keyword.Equals("HashNotNeeded", StringComparison.OrdinalIgnoreCase))
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"GlobalSettings:DecipherKeyWords [Found HashNotNeeded]");
                    HashNotNeeded = true;
                }
                else if (keyword.Equals("ButtonUpdateUnlimited", StringComparison.OrdinalIgnoreCase))
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"GlobalSettings:DecipherKeyWords [Found ButtonUpdateUnlimited]");
                    FPS_Unlimited = true;
                    FPS_Legacy = false;
                    FPS_Framerate = false;
                    ThrottleMode = eThrottleMode.NoThrottle;
                }
                else if (keyword.Equals("ButtonUpdateLegacy", StringComparison.OrdinalIgnoreCase))
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"GlobalSettings:DecipherKeyWords [Found ButtonUpdateLegacy]");
                    FPS_Unlimited = false;
                    FPS_Legacy = true;
                    FPS_Framerate = false;
                    ThrottleMode = eThrottleMode.ThrottleLegacy;
                }
                else if (keyword.StartsWith("ButtonUpdate", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, "ButtonUpdate30" leaves "30". A bare "ButtonUpdate",
                    // non-numeric text or an overflowing number fails TryParse, and the earlier
                    // mode is kept without any log entry.
                    string fpsPart = keyword.Substring("ButtonUpdate".Length);
                    if (int.TryParse(fpsPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
                    {
                        // NumberStyles.Integer accepts a sign, so "ButtonUpdate-5" parses to -5
                        // and is rejected here, like 0.
                        if (parsed > 0)
                        {
                            if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"GlobalSettings:DecipherKeyWords [Found ButtonUpdate {parsed}]");
                            // FPS_Unlimited and FPS_Legacy are cleared here, so after
                            // "ButtonUpdateLegacy, ButtonUpdate30" only FPS_Framerate
                            // is true while ThrottleMode is FPSThrottle.
                            FPS_Unlimited = false;
                            FPS_Legacy = false;
                            FPS_Framerate = true;
                            Button_fps = parsed;
                            fps = parsed;
                            ThrottleMode = eThrottleMode.FPSThrottle;
                        }
                    }
                }
                else if (keyword.Equals("CCDualByteSeparate", StringComparison.OrdinalIgnoreCase))
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"GlobalSettings:DecipherKeyWords [Found CCDualByteSeparate]");
                    CCDualByteSeparate = true;
                }
                else if (keyword.Equals("CCDualByteLSBTriggerOnly", StringComparison.OrdinalIgnoreCase))
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"GlobalSettings:DecipherKeyWords [Found CCDualByteLSBTriggerOnly]");
                    CCDualByteLSBTriggerOnly = true;
                }
                else if (keyword.Equals("AlwaysPressEventsForFaders", StringComparison.OrdinalIgnoreCase))
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"GlobalSettings:DecipherKeyWords [Found AlwaysPressEventsForFaders]");
                    AlwaysPressEventsForFaders = true;
                }
                else if (keyword.Equals("EnableJavascript", StringComparison.OrdinalIgnoreCase))
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"GlobalSettings:DecipherKeyWords [Found EnableJavascript]");
                    EnableJavascript = true;
                }
                else
                {
                    // Unrecognised keywords are only logged, so a typo never aborts parsing of the
                    // remaining items.
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"GlobalSettings:DecipherKeyWords [Unknown keyword '{keyword}']");
                }
            }
        }
    }
}
