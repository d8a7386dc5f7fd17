using System;

namespace DisplayController.Button
{
    /// <summary>
    /// Drawing settings of a V-Pot key: its images and the ring sweep. MaxAngle is the swing from the
    /// centre to one end, so 0% to 100% covers twice MaxAngle.
    /// </summary>
    public class Button_VPot_ConfigurationItem
    {
        public string? BackgroundImage { get; set; }
        public string? RotaryImage { get; set; }
        public string? RingImage { get; set; }
        public Data.VPotItem.eType PotType { get; set; }
        public int MaxAngle { get; set; }
        public float MinWidth { get; set; }
        public float DegreesPerPercent { get { return Convert.ToSingle(MaxAngle * 2) / 100; } }

        public bool showFixedDirection { get; set; }
        public string FixedImageCW { get; set; }
        public string FixedImageCCW { get; set; }
        public bool showRotatingDirection { get; set; }
        public string RotatingImageCW { get; set; }
        public string RotatingImageCCW { get; set; }
    }
}
