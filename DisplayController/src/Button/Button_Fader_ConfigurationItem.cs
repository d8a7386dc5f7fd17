/*
 * Holds the settings for one fader button: which part of a fader it draws, image paths for
 * background, VU and handle, colorize and padding options, text and icon placement, and an
 * optional dial fader companion. The three Is* flags are computed from FaderButtonType, so only
 * that one property needs setting.
 */
using DisplayController.Data;
using DisplayController.Dial;
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace DisplayController.Button
{
    /// <summary>
    /// Record describing the configuration entry for a fader button
    /// </summary>
    public record Button_Fader_ConfigurationItem
    {
        public string Name { get; set; }
        /// <summary>
        /// Defaults to Single, so an entry that never sets the type reads IsSingle true and IsUpper
        /// and IsLower false.
        /// </summary>
        public eFaderButtonType FaderButtonType { get; set; } = eFaderButtonType.Single;

        public bool IsSingle { get => FaderButtonType == eFaderButtonType.Single; }
        public bool IsUpper { get => FaderButtonType == eFaderButtonType.SplitUpper; }
        public bool IsLower { get => FaderButtonType == eFaderButtonType.SplitLower; }

        public string BackgroundImage { get; set; }
        public string VUImage { get; set; }
        public string HandleImage { get; set; }
        public int? HandleImageVisualCenter { get; set; }
        public bool IsBuiltIn { get; set; }
        public bool Handle_Colorize { get; set; }
        public bool Background_Colorize { get; set; }
        public bool Padding_Colorize { get; set; }
        public SKColor Handle_Color { get; set; }
        public SKColor Background_Color { get; set; }
        public string Padding_Color { get; set; }
        /// <summary>
        /// Both paddings start as new instances rather than null, so an entry without padding
        /// settings still has objects to read.
        /// </summary>
        public Padding PaddingTop { get; set; } = new Padding();
        public Padding PaddingBottom { get; set; } = new Padding();
        public bool Show_Handle_Shadow { get; set; }
        public bool IsVertical { get; set; }
        public string VUImage_Front { get; set; }
        public string HandleBarImage { get; set; }

        public string TextFont { get; set; }
        public string TextColor { get; set; }
        public string TextColorOnVU { get; set; }
        public int TextSize { get; set; }
        public bool TextScale { get; set; }

        /// <summary>
        /// Starts as an empty list, so an entry with no texts enumerates nothing instead of being
        /// null.
        /// </summary>
        public List<FaderTextItem> Texts { get; set; } = new List<FaderTextItem>();


        public Dial_FaderConfigurationItem Companion { get; set; }

        public string OnIconPath { get; set; }
        public string OffIconPath { get; set; }
        public int IconPosition { get; set; }
        public int IconPositionX { get; set; }
        public int IconPositionY { get; set; }
        public int IconSize { get; set; }
        public int HandlePercent { get; set; }
        public SKImageFilter HandleShadow { get; set; }


        public enum eFaderButtonType
        { 
            Single,
            SplitUpper,
            SplitLower,
            /// <summary>
            /// The aliases share values with the originals, for example Upper equals SplitUpper, so
            /// IsUpper is true whichever name set the type.
            /// </summary>
            Normal = Single, Upper = SplitUpper, Lower = SplitLower
        }
    }
}
