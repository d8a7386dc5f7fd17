/*
 * Carries the changing state of one VU dial: needle position, value, percent, rotation and
 * peak-hold value, the on/off flags for both icons, bar and value visibility, and layout objects
 * for a custom layout.
 */
using DisplayController.Dial.LayoutItems;
using System.Collections.Generic;

namespace DisplayController.Dial
{
    public record Dial_VUStateItem
    {
        public float PositionPercent { get; set; }
        public int Value { get; set; }
        public int Percent { get; set; }
        public bool LeftIcon_StateIsOn { get; set; }
        public bool RightIcon_StateIsOn { get; set; }
        public int RotateValue { get; set; }
        public int PeakHoldValue { get; set; }

        public bool ShowBar { get; set; }
        public bool ShowValue { get; set; }

        public List<LayoutObject> CustomVariables { get; set; }
        public bool IsCustomLayout { get; set; }


        /// <summary>
        /// CustomVariables starts empty so layout objects can be added without a null check.
        /// </summary>
        public Dial_VUStateItem() 
        { 
            CustomVariables = new();
        }
    }
}
