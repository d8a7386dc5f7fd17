/*
 * Holds the settings for one VU dial: image paths for the background, foreground, needle and
 * peak-hold marker, the needle's angle range and pivot point, optional left and right icons with
 * on and off images, and text font, colour, size and text items. Every property has a public
 * setter, so the record is filled in after construction rather than through the constructor.
 */
namespace DisplayController.Dial
{
    public record Dial_VUConfigurationItem
    {
        public string Name { get; set; }
        public string BackgroundImage { get; set; }
        public string ForgroundImage { get; set; }
        public string NeedleImage { get; set; }
        public SkiaSharp.SKImageFilter NeedleShadow { get; set; }
        public string PeakHoldImage { get; set; }
        public int PeakHoldTime { get; set; }
        public bool ShowPeakHold { get; set; }
        public bool ShowFrame { get; set; }
        public bool IsBuiltIn { get; set; }

        public int MinAngle { get; set; }
        public int MaxAngle { get; set; }
        public int PivotX { get; set; }
        public int PivotY { get; set; }

        // ICON
        public bool LeftIcon_Show { get; set; }
        public string LeftIcon_OnPath { get; set; }
        public string LeftIcon_OffPath { get; set; }

        // ICON
        public bool RightIcon_Show { get; set; }
        public string RightIcon_OnPath { get; set; }
        public string RightIcon_OffPath { get; set; }

        public string TextFont { get; set; }
        public string TextColor { get; set; }
        public int TextSize { get; set; }

        public System.Collections.Generic.List<Data.VUTextItem> Texts { get; set; }
        
        /// <summary>
        /// Texts starts as an empty list so callers can add items without a null check; every other
        /// reference-type property stays null until it is set.
        /// </summary>
        public Dial_VUConfigurationItem() 
        {
            Texts = new();
        }
    }
}
