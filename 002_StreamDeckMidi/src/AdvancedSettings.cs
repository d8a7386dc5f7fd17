using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BarRaider.SdTools;
using Throttler;

namespace StreamDeck_Midi
{
    class AdvancedSettings
    {
        internal int Button_fps { get; set; }

        internal bool FPS_Legacy { get; set; }
        internal bool FPS_Unlimited { get; set; }
        internal bool FPS_Framerate { get; set; }

        internal List<string> Keywords { get; set; } = new List<string>();
        internal bool HashNotNeeded { get; set; }
        internal bool CCDualByteSeparate { get; set; }
        internal bool CCDualByteLSBTriggerOnly { get; set; }
        internal bool AlwaysPressEventsForFaders { get; set; }
        internal bool EnableJavascript { get; set; }

        internal AdvancedSettings()
        {
            SetDefaultSettings();
        }

        /// <summary>
        /// Also resets the static Throttle state, so every settings object shares the same throttle
        /// values.
        /// </summary>
        internal void SetDefaultSettings()
        {
            HashNotNeeded = false;
            Button_fps = 300;
            FPS_Legacy = false;
            FPS_Unlimited = true;
            FPS_Framerate = false;
            CCDualByteSeparate = false;
            CCDualByteLSBTriggerOnly = false;
            EnableJavascript = true;
            AlwaysPressEventsForFaders = false;

            Throttle.fps = 300;
            Throttle.ThrottleMode = Throttle.eThrottleMode.Unlimited;
        }

        internal bool IsKeywordPresent(string keyword)
        {
            return Keywords.Any(k => string.Equals(k, keyword, StringComparison.OrdinalIgnoreCase));
        }

        public void DecipherKeyWords(string _keywords)
        {
            // Starts from defaults each time, so a keyword removed from the text stops applying.
            SetDefaultSettings();
            var text = _keywords ?? string.Empty;
            // Accepts commas and both line endings, so "A,\r\nB" yields ["A","B"] after trimming
            // and dropping blanks.
            Keywords = text.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => k.Trim())
                .Where(k => k.Length > 0)
                .ToList();

            // With no keywords, the defaults set above stay in effect.
            if (Keywords.Count == 0) return;

            // Keywords apply in order, so a later refresh keyword overrides an earlier one.
            // Matching ignores case.
            foreach (var keyword in Keywords)
            {
                if (string.Equals(keyword, "HashNotNeeded", StringComparison.OrdinalIgnoreCase))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "GlobalSettings:DecipherKeyWords [Found HashNotNeeded]");
                    HashNotNeeded = true;
                    continue;
                }
                if (string.Equals(keyword, "ButtonUpdateUnlimited", StringComparison.OrdinalIgnoreCase))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "GlobalSettings:DecipherKeyWords [Found ButtonUpdateUnlimited]");
                    FPS_Unlimited = true;
                    FPS_Legacy = false;
                    FPS_Framerate = false;
                    Throttle.ThrottleMode = Throttle.eThrottleMode.Unlimited;
                    continue;
                }
                if (string.Equals(keyword, "ButtonUpdateLegacy", StringComparison.OrdinalIgnoreCase))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "GlobalSettings:DecipherKeyWords [Found ButtonUpdateLegacy]");
                    FPS_Unlimited = false;
                    FPS_Legacy = true;
                    FPS_Framerate = false;
                    Throttle.ThrottleMode = Throttle.eThrottleMode.Legacy;
                    continue;
                }
                // Checked after the Unlimited and Legacy keywords, which also start with
                // "ButtonUpdate" and would otherwise reach this branch.
                if (keyword.StartsWith("ButtonUpdate", StringComparison.OrdinalIgnoreCase))
                {
                    var suffix = keyword.Substring("ButtonUpdate".Length);
                    // "ButtonUpdate60" sets 60 fps. A suffix that is missing, not numeric or not
                    // above zero is ignored and leaves the current mode.
                    if (int.TryParse(suffix, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fps) && fps > 0)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlobalSettings:DecipherKeyWords [Found ButtonUpdate {fps}]");
                        // FPS_Unlimited and FPS_Legacy are cleared here, so only this flag is
                        // true; the throttle mode follows the last keyword.
                        FPS_Unlimited = false;
                        FPS_Legacy = false;
                        FPS_Framerate = true;
                        Button_fps = fps;
                        Throttle.fps = fps;
                        Throttle.ThrottleMode = Throttle.eThrottleMode.Framerate;
                    }
                    continue;
                }
                if (string.Equals(keyword, "CCDualByteSeparate", StringComparison.OrdinalIgnoreCase))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "GlobalSettings:DecipherKeyWords [Found CCDualByteSeparate]");
                    CCDualByteSeparate = true;
                    continue;
                }
                if (string.Equals(keyword, "CCDualByteLSBTriggerOnly", StringComparison.OrdinalIgnoreCase))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "GlobalSettings:DecipherKeyWords [Found CCDualByteLSBTriggerOnly]");
                    CCDualByteLSBTriggerOnly = true;
                    continue;
                }
                if (string.Equals(keyword, "AlwaysPressEventsForFaders", StringComparison.OrdinalIgnoreCase))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "GlobalSettings:DecipherKeyWords [Found AlwaysPressEventsForFaders]");
                    AlwaysPressEventsForFaders = true;
                    continue;
                }
                if (string.Equals(keyword, "DisableJavascript", StringComparison.OrdinalIgnoreCase))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "GlobalSettings:DecipherKeyWords [Found DisableJavascript]");
                    EnableJavascript = false;
                    continue;
                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"GlobalSettings:DecipherKeyWords [Unknown keyword '{keyword}']");
            }
        }
    }
}
