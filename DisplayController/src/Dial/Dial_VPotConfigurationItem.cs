using System;

namespace DisplayController.Dial
{
    /// <summary>
    /// Configuration for the Dial VPot
    /// </summary>
    public record Dial_VPotConfigurationItem
    {
        /// <summary>
        /// Determines if the VPot can rotate fully (270 degrees) or only halfway (135 degrees).
        /// </summary>
        public bool IsFullVPot { get; set; }
        /// <summary>
        /// Determines if the VPot can rotate fully (270 degrees) or only halfway (135 degrees).
        /// </summary>
        public bool IsHalfVPot { get { return IsFullVPot == false; } }

        /// <summary>
        /// Maximum angle
        /// </summary>
        public int MaxAngle { get; set; }
        /// <summary>
        /// Minimum width (in percent)
        /// </summary>
        public float MinWidth { get; set; }

        /// <summary>
        /// Background Image of the Dial
        /// </summary>
        public string BackgroundImage_Dial { get; set; }
        /// <summary>
        /// Rotary Image of the Dial
        /// </summary>
        public string RotaryImage { get; set; }
        /// <summary>
        /// Ring image of the Dial
        /// </summary>
        public string RingImage { get; set; }

        /// <summary>
        /// Image representation of value 0 (clockwise)
        /// </summary>
        public string FixedImageCW { get; set; }
        /// <summary>
        /// Image representation of value 0 (counter-clockwise)
        /// </summary>
        public string FixedImageCCW { get; set; }
        /// <summary>
        /// Image representation of all non-zero values (clockwise)
        /// </summary>
        public string RotatingImageCW { get; set; }
        /// <summary>
        /// Image representation of all non-zero values (counter-clockwise)
        /// </summary>
        public string RotatingImageCCW { get; set; }

        /// <summary>
        /// VPot rotation span (max left position to max right position) in angle
        /// </summary>
        public float Span
        {
            // Derived on every read from MaxAngle and has no setter, so MaxAngle is the only input
            // that changes it.
            get
            {
                // MaxAngle is the swing from centre to one end, so the full span is twice it:
                // MaxAngle 135 gives a Span of 270. The doubling is done in int arithmetic before
                // the conversion to float.
                return Convert.ToSingle(MaxAngle * 2);
            }
        }

        /// <summary>
        /// Degrees each percent increments
        /// </summary>
        public float DegreesPerPercent
        {
            // Also derived on every read, so it follows any change to MaxAngle.
            get
            {
                // Float division, so nothing is truncated: Span 270 gives 2.7 degrees per percent,
                // and 50 percent maps to 135 degrees. A MaxAngle of 0 gives 0 rather than an
                // error, because the divisor is a constant.
                return Span / 100;
            }
        }

        /// <summary>
        /// VPot Left Icon
        /// </summary>
        public bool LeftIcon_Show { get; set; }
        /// <summary>
        /// Path of Image for Onstate
        /// </summary>
        public string LeftIcon_OnPath { get; set; }
        /// <summary>
        /// Path of Image for Offstate
        /// </summary>
        public string LeftIcon_OffPath { get; set; }
        /// <summary>
        /// VPot Right Icon
        /// </summary>
        public bool RightIcon_Show { get; set; }
        /// <summary>
        /// Path of Image for Onstate
        /// </summary>
        public string RightIcon_OnPath { get; set; }
        /// <summary>
        /// Path of Image for Offstate
        /// </summary>
        public string RightIcon_OffPath{ get; set; }

        /// <summary>
        /// Hex color value
        /// </summary>
        public string ValueColor { get; set; }
        /// <summary>
        /// Hex color value
        /// </summary>
        public string TitleColor { get; set; }
        /// <summary>
        /// Hex color value
        /// </summary>
        public string TitleBackgroundColor { get; set; }

        /// <summary>
        /// Pot Type
        /// </summary>
        public Data.VPotItem.eType PotType { get; set; }

        /// <summary>
        /// Left Icon Checks All Above Sates if any are On state
        /// </summary>
        public bool LeftIcon_AllAboveIsOn { get; set; }
        /// <summary>
        /// Right Icon Checks All Above Sates if any are On state
        /// </summary>
        public bool RightIcon_AllAboveIsOn { get; set; }
    }
}
