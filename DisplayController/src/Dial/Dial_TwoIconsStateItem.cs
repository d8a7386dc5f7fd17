/*
 * Records describing a two-icon display: which of the left and right icons show, with an on and an
 * off image path each, and each icon's current state.
 */
namespace DisplayController.Dial
{
    public record Dial_TwoIconsConfigurationItem
    {
        public bool LeftIcon_Show { get; set; }
        public string LeftIcon_OnPath { get; set; }
        public string LeftIcon_OffPath { get; set; }
        public bool RightIcon_Show { get; set; }
        public string RightIcon_OnPath { get; set; }
        public string RightIcon_OffPath { get; set; }
    }

    /// <summary>
    /// As a record, two instances with the same flags compare equal.
    /// </summary>
    public record Dial_TwoIconsStateItem
    {
        public bool LeftIcon_StateIsOn { get; set; }
        public bool RightIcon_StateIsOn { get; set; }
    }
}
