namespace DisplayController.Button
{
/// <summary>
/// Shown state of one fader. Title shows "---" until a real title is set.
/// </summary>
public record Button_Fader_StateItem
{
    public float PositionPercent { get; set; }
    public bool IsMuted { get; set; }
    public int VUValue { get; set; }
    public int VUPercent { get; set; }
    public bool? SEState  { get; set; } // Stream Engine State of status button. Null if not supported by script.
    public int Value { get; set; }
    public string ValueText { get; set; } = string.Empty;
    public string Title { get; set; } = "---";
}
}
