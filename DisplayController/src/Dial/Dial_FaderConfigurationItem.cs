/*
 * Holds one fader or dial style as a settable record: image file paths for each layout, flags for
 * which control kinds may use it, handle, mute-state and icon settings, and text colors. Nothing
 * here loads or checks the values.
 */
using System;

namespace DisplayController.Dial
{
  /// <summary>
  /// Being a record, two items compare equal when every property matches, and a with-expression
  /// copies one while changing chosen properties.
  /// </summary>
  public record Dial_FaderConfigurationItem
  {
    public string? Name { get; set; }
    // Menu Files
    public string? BackgroundImage_Single { get; set; }
    public string? BackgroundImage_Lower { get; set; }
    public string? BackgroundImage_Upper { get; set; }
    public string? BackgroundImage_Dial { get; set; }
    public string? BackgroundImage_VerticalDial { get; set; }
    public string? VUImage_Single { get; set; }
    public string? VUImage_Lower { get; set; }
    public string? VUImage_Upper { get; set; }
    public string? VUImage_Dial { get; set; }
    public string? VUImage_DialFront { get; set; }
    public string? VUImage_VerticalDial { get; set; }

    // Usage Type
    public bool Usage_DialVertical { get; set; } = true;
    public bool Usage_DialHorizontal { get; set; } = true;
    public bool Usage_DialVU { get; set; } = true;
    public bool Usage_Button { get; set; } = true;

    // Handle
    public string? HandleImage { get; set; }
    /// <summary>
    /// Record equality compares this filter by reference, not by its effect.
    /// </summary>
    public SkiaSharp.SKImageFilter? HandleShadow_Dial { get; set; }
    public string? HandleImage_Dial { get; set; }
    public string? HandleBarImage_Dial { get; set; }
    public string? HandleImage_VerticalDial { get; set; }
    /// <summary>
    /// Null means no visual center was set.
    /// </summary>
    public int? HandleImageVisualCenter { get; set; }

    // Muted Config
    public string? BackgroundImage_Dial_Muted { get; set; }
    public string? HandleImage_Dial_Muted { get; set; }

    // Internal Plugin
    public bool IsBuiltIn { get; set; } = false;

    // MuteState
    public bool Fader_MuteState_Show { get; set; }
    public bool Fader_MuteState_Background { get; set; }
    public bool Fader_MuteState_Handle { get; set; }
    public bool Fader_MuteState_Colorize { get; set; }
    /// <summary>
    /// This is a value type, so it is never null even when left unset.
    /// </summary>
    public SkiaSharp.SKColor Fader_MuteState_Color { get; set; }

    // Icon
    public bool LeftIcon_Show { get; set; }
    public string? LeftIcon_OnPath { get; set; }
    public string? LeftIcon_OffPath { get; set; }
    public bool RightIcon_Show { get; set; }
    public string? RightIcon_OnPath { get; set; }
    public string? RightIcon_OffPath { get; set; }
    /// <summary>
    /// These colors are kept as strings, unlike the mute color above.
    /// </summary>
    public string? ValueColor { get; set; }
    public string? TitleColor { get; set; }
    public string? TitleBackgroundColor { get; set; }
  }
}
