/*
 * Per-pot state; the image code reads PositionPercent for angles and isCW to pick direction
 * images.
 */
namespace DisplayController.Button
{
    public record Button_VPot_StateItem
    {
        public float PositionPercent { get; set; }
        public int Value { get; set; }
        public string ValueText { get; set; }
        public bool isCW { get; set; }

    }
}
