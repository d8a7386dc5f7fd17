/*
 * Holds the settings for one fader style: image paths for the button, dial, vertical dial and VU
 * variants, muted alternatives, SkiaSharp shadow filters, paddings, text styling and a list of
 * text items. Clone gives a copy whose Texts list can be changed without touching the original.
 */
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace DisplayController.Data
{
    public class FaderItem
    {
        public string Name { get; set; }
        public string BackgroundImage_Button { get; set; }
        public string BackgroundImage_Dial { get; set; }
        public string BackgroundImage_VerticalDial { get; set; }
        public string VUImage_Button { get; set; }
        public string VUImage_Dial { get; set; }
        public string VUImage_DialFront { get; set; }
        public string VUImage_VerticalDial { get; set; }
        public string VUImage_ButtonFront { get; set; }
        public string HandleImage { get; set; }
        public SKImageFilter HandleShadow_Dial { get; set; }
        public string HandleImage_Dial { get; set; }
        public string HandleBarImage_Dial { get; set; }
        public string HandleImage_VerticalDial { get; set; }
        /// <summary>
        /// Nullable, so an unset centre can be told apart from a centre of zero.
        /// </summary>
        public int? HandleImageVisualCenter { get; set; }
        public string HandleBarImage { get; set; }
        public string HandleImage_Muted { get; set; }
        public string BackgroundImage_Dial_Muted { get; set; }
        public string HandleImage_Dial_Muted { get; set; }
        public bool IsBuiltIn { get; set; }
        /// <summary>
        /// The four Usage flags start true, so a new style is offered for every control kind until
        /// one is switched off.
        /// </summary>
        public bool Usage_DialVertical { get; set; } = true;
        public bool Usage_DialHorizontal { get; set; } = true;
        public bool Usage_DialVU { get; set; } = true;
        public bool Usage_Button { get; set; } = true;
        public Padding PaddingBottom { get; set; } = new Padding();
        public Padding PaddingTop { get; set; } = new Padding();
        public string TextFont { get; set; }
        public string TextColor { get; set; }
        public string TextColorOnVU { get; set; }
        public int TextSize { get; set; }
        public bool TextScale { get; set; }
        public int HandleShadow_DialOffsetX { get; set; }
        public SKImageFilter HandleShadow { get; set; }
        public List<FaderTextItem> Texts { get; set; } = new List<FaderTextItem>();

        /// <summary>
        /// MemberwiseClone copies every property value. Texts then gets a fresh list that holds the
        /// same FaderTextItem instances. Adding or removing entries on the clone leaves the
        /// original alone, but a change inside a shared item shows in both. The SKImageFilter
        /// shadows stay shared as well. If Texts is null, ToList throws.
        /// </summary>
        public FaderItem Clone()
        {
            var clone = (FaderItem)this.MemberwiseClone();
            clone.Texts = this.Texts.ToList();
            return clone;
        }
    }
}
