/*
 * Holds the settings for how one fader button is drawn as a record with settable properties:
 * images for a single button or each split half, muted variants, padding bands, text styling and
 * an optional dial companion.
 */
using DisplayController.Data;
using DisplayController.Dial;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace DisplayController.Button;

public record Button_FaderConfigurationItem
{
	/// <summary>
	/// The int values follow declaration order, so Single is 0, SplitUpper 1 and SplitLower 2.
	/// </summary>
	public enum eFaderButtonType : int
	{
		Single,
		SplitUpper,
		SplitLower
	}
	public string Name { get; set; }
	public eFaderButtonType FaderButtonType { get; set; } = eFaderButtonType.Single;
	/// <summary>
	/// Each of these flags compares FaderButtonType against one member, so for any named value
	/// exactly one is true, and a new item reports IsSingle because of the default.
	/// </summary>
	public bool IsSingle => FaderButtonType == eFaderButtonType.Single;
	public bool IsUpper => FaderButtonType == eFaderButtonType.SplitUpper;
	public bool IsLower => FaderButtonType == eFaderButtonType.SplitLower;

	/// <summary>
	/// The image paths start as null until assigned.
	/// </summary>
	public string BackgroundImage_Single { get; set; } = null;
	public string BackgroundImage_Lower { get; set; } = null;
	public string BackgroundImage_Upper { get; set; } = null;
	public string BackgroundImage_Muted_Single { get; set; } = null;
	public string BackgroundImage_Muted_Lower { get; set; } = null;
	public string BackgroundImage_Muted_Upper { get; set; } = null;
	public string VUImage_Single { get; set; } = null;
	public string VUImage_Lower { get; set; } = null;
	public string VUImage_Upper { get; set; } = null;
	public string HandleImage { get; set; } = null;
	public string HandleImage_Muted { get; set; } = null;
	/// <summary>
	/// Being nullable keeps an unset value apart from a center of 0.
	/// </summary>
	public int? HandleImageVisualCenter { get; set; }
	public bool IsBuiltIn { get; set; } = false;

	#region Mute effect
	public bool Fader_MuteState_Show { get; set; } = false;
	public bool Fader_MuteState_Background { get; set; } = false;
	public bool Fader_MuteState_Handle { get; set; } = false;
	public bool Fader_MuteState_Colorize { get; set; } = false;
	public Color Fader_MuteState_Color { get; set; } = Color.Transparent;
	#endregion

	public int PaddingTop { get; set; }
	public int PaddingBottom { get; set; }

	public string PaddingBottomBackgroundColor { get; set; } = null;
	public string PaddingTopBackgroundColor { get; set; } = null;
	public bool IsVertical { get; set; } = false;
	public string VUImage_Front { get; set; } = null;
	public string HandleBarImage { get; set; } = null;

	public bool Usage_Button { get; set; } = false;

	public string TextFont { get; set; }
	public string TextColor { get; set; }
	public int TextSize { get; set; }
	public bool TextScale { get; set; } = false;
	/// <summary>
	/// Record equality and with-expressions treat this list by reference: items holding equal texts
	/// in separate lists are not equal, and a copy made with a with-expression shares the same
	/// list.
	/// </summary>
	public List<FaderTextItem> Texts { get; set; } = new List<FaderTextItem>();
	public Dial_FaderConfigurationItem Companion { get; set; } = null;

	public int PaddingMinTextSize { get; set; }
	/// <summary>
	/// The padding text colours and font default to empty strings, while the padding background
	/// colours above default to null.
	/// </summary>
	public string PaddingTopTextColor { get; set; } = "";
	public string PaddingTextFont { get; set; } = "";
	public string PaddingBottomTextColor { get; set; } = "";
	public int PaddingMaxTextSize { get; set; } = 0;
	public FontStyle PaddingFontStyle { get; set; } = FontStyle.Regular;
	public StringAlignment PaddingHorizontalAlignment { get; set; } = StringAlignment.Center;
}
