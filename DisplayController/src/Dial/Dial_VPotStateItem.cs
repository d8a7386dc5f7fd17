using DisplayController.Dial.LayoutItems;
using System.Collections.Generic;

namespace DisplayController.Dial
{
    /// <summary>
    /// Record equality compares every property, but CustomVariables is a List and is compared by
    /// reference, so two states whose variables match in separate lists are not equal. A copy made
    /// with 'with' shares the same list, so changing its variables changes them in both.
    /// </summary>
    public record Dial_VPotStateItem
    {
        /// <summary>
        /// Percent of VPot position
        /// </summary>
        public float PositionPercent { get; set; }

        /// <summary>
        /// Left icon state
        /// </summary>
        public bool LeftIcon_StateIsOn { get; set; }
        /// <summary>
        /// Right icon state
        /// </summary>
        public bool RightIcon_StateIsOn { get; set; }

        /// <summary>
        /// Value to display
        /// </summary>
        public int Value { get; set; }
        /// <summary>
        /// Text to display on screen
        /// </summary>
        public string ValueText { get; set; }
        /// <summary>
        /// Show the pan/scroll/bar for volume
        /// </summary>
        public bool PanBar_Show { get; set; }
        /// <summary>
        /// % for the pan/scroll/bar = in percent float
        /// </summary>
        public float BarPercent { get; set; }
        /// <summary>
        /// Show the volume image
        /// </summary>
        public bool VolBar_Show { get; set; }

        /// <summary>
        /// Title Upper Plugin
        /// </summary>
        public string title_upper { get; set; }
        /// <summary>
        /// Title Lower Plugin
        /// </summary>
        public string title_lower { get; set; }
        /// <summary>
        /// Title Middle Plugin
        /// </summary>
        public string title_middle { get; set; }
        /// <summary>
        /// Custom Title
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Custom Variables (manipulated via layout files)
        /// </summary>
        public List<LayoutObject> CustomVariables { get; set; }
        = new List<LayoutObject>();
    }
}
