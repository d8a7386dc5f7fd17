using Newtonsoft.Json.Linq;
using SkiaSharp;
using System;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Holds a snapshot of everything drawn on a dial. The static Equal methods compare two
    /// snapshots one display part at a time, so only the parts that changed get redrawn.
    /// </summary>
    internal class DialShowStatus : ICloneable
    {
        public string Layout { get; set; }
        public int MidiValue { get; set; }
        public int VUValue { get; set; }
        public int MidiValueWP { get; set; }
        public int MidiValuePress { get; set; }
        public int MidiValueTap { get; set; }
        public bool isWP { get; set; }
        public int PositionPercent { get; set; }
        public int PositionValue { get; set; }
        public string? CommandType { get; set; }
        public string? DisplayValue { get; set; }
        public string? DisplayValueWP { get; set; }
        public string? DisplayType { get; set; }
        public int PositionPercentWP { get; set; }
        public int PositionValueWP { get; set; }
        public bool IsMuted { get; set; }

        public DialValueData? RotateValues { get; set; }
        public DialValueData? RotateWPValues { get; set; }

        public JObject? BarTitle { get; set; }
        public JObject? KnobTitle_l { get; set; }
        public JObject? KnobTitle_u { get; set; }
        public JObject? KnobTitle_m { get; set; }
        public JObject? KnobTitle { get; set; }

        public JObject? FaderTitle_u { get; set; }
        public JObject? FaderTitle_ul { get; set; }
        public JObject? FaderTitle_l { get; set; }
        public JObject? FaderTitle_ll { get; set; }

        public JObject? FaderTitle_bu { get; set; }
        public JObject? FaderTitle_bul { get; set; }
        public JObject? FaderTitle_bl { get; set; }
        public JObject? FaderTitle_bll { get; set; }

        public JObject? FaderTitle { get; set; }


        public JObject? ValueText { get; set; }

        public bool SendFailed { get; set; }

        public bool SelectedChannelUnknown { get; set; }

        public int PressStateIconValue { get; set; }
        public string? PressStateIcon_Image { get; set; }

        public string? PressStateIcon_OnPath { get; set; }
        public string? PressStateIcon_OffPath { get; set; }

        public bool ShowPressStateIcon { get; set; }
        public bool PressAllAboveIsOn { get; set; }

        public int TapStateIconValue { get; set; }
        public string? TapStateIcon_Image { get; set; }

        public string? TapStateIcon_OnPath { get; set; }
        public string? TapStateIcon_OffPath { get; set; }

        public bool ShowTapStateIcon { get; set; }
        public bool TapAllAboveIsOn { get; set; }


        public string? Knob_BackgroundImage { get; set; }
        public string? Knob_RotaryImage { get; set; }
        public string? Knob_RingImage { get; set; }
        public string? Knob_Selected_Span { get; set; }

        public bool Knob_Display_Half { get; set; }

        public string? Knob_Image { get; set; }


        public string? Fader_Image { get; set; }
        public string? Fader_BackgroundImage { get; set; }
        public string? Fader_VUImage { get; set; }
        public string? Fader_HandleImage { get; set; }
        public bool Fader_MuteState_Show { get; set; }
        public bool Fader_MuteState_Background { get; set; }
        public bool Fader_MuteState_Handle { get; set; }
        public bool Fader_MuteState_Colorize { get; set; }
        public SKColor Fader_MuteState_Color { get; set; }

        public SKColor FrameColor { get; internal set; }
        public string? Frame_Image { get; internal set; }
        public string? SelectedFrame { get; internal set; }
        public int MidiSteps { get; internal set; }
        public int Step { get; internal set; }


        /// <summary>
        /// Does not check its arguments for null, even though they are declared nullable. Passing
        /// null throws here, unlike the other Equal methods.
        /// </summary>
        public static bool BaseEqual(DialShowStatus? item1, DialShowStatus? item2)
        {
            if (item1.isWP != item2.isWP)
            {
                return false;
            }
            if (item1.Layout != item2.Layout)
            {
                return false;
            }
            if (item1.DisplayType != item2.DisplayType)
            {
                return false;
            }
            if (item1.CommandType != item2.CommandType)
            {
                return false;
            }
            if (item1.SendFailed != item2.SendFailed)
            {
                return false;
            }
            if (item1.DisplayValue != item2.DisplayValue)
            {
                return false;
            }
            if (item1.DisplayValueWP != item2.DisplayValueWP)
            {
                return false;
            }
            if (item1.MidiValue != item2.MidiValue)
            {
                return false;
            }
            if (item1.MidiValueWP != item2.MidiValueWP)
            {
                return false;
            }
            if (item1.PositionPercent != item2.PositionPercent)
            {
                return false;
            }
            if (item1.PositionPercentWP != item2.PositionPercentWP)
            {
                return false;
            }
            if (item1.PositionValue != item2.PositionValue)
            {
                return false;
            }
            if (item1.PositionValueWP != item2.PositionValueWP)
            {
                return false;
            }
            if (item1.SelectedChannelUnknown != item2.SelectedChannelUnknown)
            {
                return false;
            }
            if (item1.SendFailed != item2.SendFailed)
            {
                return false;
            }
            if (item1.PressStateIconValue != item2.PressStateIconValue)
            {
                return false;
            }
            // JObject titles are compared by content with DeepEquals, so a rebuilt but identical
            // title does not count as a change.
            if (!JToken.DeepEquals(item1.BarTitle, item2.BarTitle))
            {
                return false;
            }
            if (!JToken.DeepEquals(item1.FaderTitle_bl, item2.FaderTitle_bl))
            {
                return false;
            }
            if (!JToken.DeepEquals(item1.FaderTitle_bll, item2.FaderTitle_bll))
            {
                return false;
            }
            if (!JToken.DeepEquals(item1.FaderTitle_bu, item2.FaderTitle_bu))
            {
                return false;
            }
            if (!JToken.DeepEquals(item1.FaderTitle_bul, item2.FaderTitle_bul))
            {
                return false;
            }
            if (!JToken.DeepEquals(item1.FaderTitle_l, item2.FaderTitle_l))
            {
                return false;
            }
            if (!JToken.DeepEquals(item1.FaderTitle_ll, item2.FaderTitle_ll))
            {
                return false;
            }
            if (!JToken.DeepEquals(item1.FaderTitle_u, item2.FaderTitle_u))
            {
                return false;
            }
            if (!JToken.DeepEquals(item1.FaderTitle_ul, item2.FaderTitle_ul))
            {
                return false;
            }
            if (!JToken.DeepEquals(item1.KnobTitle_l, item2.KnobTitle_l))
            {
                return false;
            }
            if (!JToken.DeepEquals(item1.KnobTitle_m, item2.KnobTitle_m))
            {
                return false;
            }
            if (!JToken.DeepEquals(item1.KnobTitle_u, item2.KnobTitle_u))
            {
                return false;
            }
            if (!JToken.DeepEquals(item1.KnobTitle, item2.KnobTitle))
            {
                return false;
            }
            if (!JToken.DeepEquals(item1.FaderTitle, item2.FaderTitle))
            {
                return false;
            }
            if (!JToken.DeepEquals(item1.ValueText, item2.ValueText))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// The WP position is compared only when isUniqueWP is true. Otherwise a change in
        /// PositionPercentWP alone does not trigger a redraw.
        /// </summary>
        internal static bool BarEqual(DialShowStatus item1, DialShowStatus item2, bool isUniqueWP)
        {
            if (item1 == null && item2 == null) return true;
            if (item1 == null || item2 == null) return false;

            if (item1.Layout != item2.Layout)
            {
                return false;
            }
            if (item1.DisplayType != item2.DisplayType)
            {
                return false;
            }
            if (item1.PositionPercent != item2.PositionPercent)
            {
                return false;
            }
            // BarTitle is compared by reference here, so a new JObject with the same content still
            // counts as a change.
            if (item1.BarTitle != item2.BarTitle)
            {
                return false;
            }
            if (isUniqueWP)
            {
                if (item1.PositionPercentWP != item2.PositionPercentWP)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Compares only the values the fader part is drawn from. Titles and text are left to
        /// BaseEqual.
        /// </summary>
        internal static bool FaderEqual(DialShowStatus item1, DialShowStatus item2)
        {
            if (item1 == null && item2 == null) return true;
            if (item1 == null || item2 == null) return false;

            if (item1.Layout != item2.Layout)
            {
                return false;
            }
            if (item1.DisplayType != item2.DisplayType)
            {
                return false;
            }
            if (item1.VUValue != item2.VUValue)
            {
                return false;
            }
            if (item1.IsMuted != item2.IsMuted)
            {
                return false;
            }
            if (item1.PositionPercent != item2.PositionPercent)
            {
                return false;
            }
            if (item1.Fader_BackgroundImage != item2.Fader_BackgroundImage)
            {
                return false;
            }
            if (item1.Fader_VUImage != item2.Fader_VUImage)
            {
                return false;
            }
            if (item1.Fader_HandleImage != item2.Fader_HandleImage)
            {
                return false;
            }
            if (item1.Fader_MuteState_Show != item2.Fader_MuteState_Show)
            {
                return false;
            }
            if (item1.Fader_MuteState_Background != item2.Fader_MuteState_Background)
            {
                return false;
            }
            if (item1.Fader_MuteState_Handle != item2.Fader_MuteState_Handle)
            {
                return false;
            }
            if (item1.Fader_MuteState_Colorize != item2.Fader_MuteState_Colorize)
            {
                return false;
            }
            if (item1.Fader_MuteState_Color != item2.Fader_MuteState_Color)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Compares press and tap icon state together, so a change in either one marks the state
        /// icon part as changed.
        /// </summary>
        internal static bool StateIconEqual(DialShowStatus item1, DialShowStatus item2)
        {
            if (item1 == null && item2 == null) return true;
            if (item1 == null || item2 == null) return false;

            if (item1.Layout != item2.Layout)
            {
                return false;
            }
            if (item1.DisplayType != item2.DisplayType)
            {
                return false;
            }
            if (item1.ShowPressStateIcon != item2.ShowPressStateIcon)
            {
                return false;
            }
            if (item1.PressStateIconValue != item2.PressStateIconValue)
            {
                return false;
            }
            if (item1.PressStateIcon_Image != item2.PressStateIcon_Image)
            {
                return false;
            }
            if (item1.PressStateIcon_OnPath != item2.PressStateIcon_OnPath)
            {
                return false;
            }
            if (item1.PressStateIcon_OffPath != item2.PressStateIcon_OffPath)
            {
                return false;
            }
            if (item1.PressAllAboveIsOn != item2.PressAllAboveIsOn)
            {
                return false;
            }

            if (item1.TapStateIconValue != item2.TapStateIconValue)
            {
                return false;
            }
            if (item1.TapStateIcon_Image != item2.TapStateIcon_Image)
            {
                return false;
            }
            if (item1.TapStateIcon_OnPath != item2.TapStateIcon_OnPath)
            {
                return false;
            }
            if (item1.TapStateIcon_OffPath != item2.TapStateIcon_OffPath)
            {
                return false;
            }
            if (item1.TapAllAboveIsOn != item2.TapAllAboveIsOn)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Compares only the frame selection and colour. Frame_Image is not part of the comparison.
        /// </summary>
        internal static bool FrameEqual(DialShowStatus item1, DialShowStatus item2)
        {
            if (item1 == null && item2 == null) return true;
            if (item1 == null || item2 == null) return false;

            if (item1.Layout != item2.Layout)
            {
                return false;
            }
            if (item1.DisplayType != item2.DisplayType)
            {
                return false;
            }
            if (item1.SelectedFrame != item2.SelectedFrame)
            {
                return false;
            }
            if (item1.FrameColor != item2.FrameColor)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Compares the step count and current step in addition to the images. Knob_Image is not
        /// part of the comparison.
        /// </summary>
        internal static bool KnobEqual(DialShowStatus item1, DialShowStatus item2)
        {
            if (item1 == null && item2 == null) return true;
            if (item1 == null || item2 == null) return false;
            if (item1.Layout != item2.Layout)
            {
                return false;
            }
            if (item1.DisplayType != item2.DisplayType)
            {
                return false;
            }
            if (item1.MidiSteps != item2.MidiSteps)
            {
                return false;
            }

            if (item1.Step != item2.Step)
            {
                return false;
            }

            if (item1.Knob_BackgroundImage != item2.Knob_BackgroundImage)
            {
                return false;
            }
            if (item1.Knob_RotaryImage != item2.Knob_RotaryImage)
            {
                return false;
            }
            if (item1.Knob_RingImage != item2.Knob_RingImage)
            {
                return false;
            }
            if (item1.Knob_Display_Half != item2.Knob_Display_Half)
            {
                return false;
            }
            if (item1.Knob_Selected_Span != item2.Knob_Selected_Span)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Makes a shallow copy. JObject titles and other reference members are shared with the
        /// original, so changing one in place changes both snapshots.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
