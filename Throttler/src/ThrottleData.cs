/*
 * Holds the tunable throttling settings, each starting at the matching Default constant. These
 * cover image update rate, minimum delays, three thresholds with their multipliers, a flag for not
 * delaying until the rate is maxed, and the button and title delays. Clone gives a caller its own
 * copy to change without touching the original's value fields.
 */
using System.Collections.Generic;
using BarRaider.SdTools;

namespace Throttler
{
    public class ThrottleData
    {
        public const int DefaultMinDelay = 50;

        public const int DefaultMaxImageUpdatesPerSecond = 120;

        public const double DefaultThreshold1 = 0.3f;

        public const double DefaultThreshold2 = 0.5f;

        public const double DefaultThreshold3 = 0.75f;

        public const double DefaultThreshold1Multiplier = 37.5f;

        public const double DefaultThreshold2Multiplier = 60.0f;

        public const double DefaultThreshold3Multiplier = 85.0f;

        public const bool DefaultNoDelayUntilMaxed = true;

        public const int DefaultMinButtonDelay = 50;

        public const int DefaultTitleDelay = 100;

        public int MaxImageUpdatesPerSecond { get; set; } = DefaultMaxImageUpdatesPerSecond;

        public int MinDelay { get; set; } = DefaultMinDelay;

        public double Threshold1 { get; set; } = DefaultThreshold1;

        public double Threshold2 { get; set; } = DefaultThreshold2;

        public double Threshold3 { get; set; } = DefaultThreshold3;

        public double Threshold1Multiplier { get; set; } = DefaultThreshold1Multiplier;

        public double Threshold2Multiplier { get; set; } = DefaultThreshold2Multiplier;

        public double Threshold3Multiplier { get; set; } = DefaultThreshold3Multiplier;

        public bool NoDelayUntilMaxed { get; set; } = DefaultNoDelayUntilMaxed;

        public int MinButtonDelay { get; set; } = DefaultMinButtonDelay;

        public int TitleDelay { get; set; } = DefaultTitleDelay;

        /// <summary>
        /// Has no initializer, so it stays null until a caller assigns a list.
        /// </summary>
        public List<bool> IsExtender { get; set; }
        /// <summary>
        /// MemberwiseClone makes a shallow copy: the clone and the original share the same
        /// IsExtender list instance.
        /// </summary>
        public ThrottleData Clone()
        {
            return (ThrottleData)this.MemberwiseClone();
        }
    }
}
