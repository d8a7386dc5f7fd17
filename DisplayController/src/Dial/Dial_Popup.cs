/*
 * Builds and sends a pop-up message to a dial's touch display. The constructor loads a popup
 * layout onto the connection. Show then fills that layout's items by name: a background image, an
 * icon image picked from eIcon, and two text lines. The finished dictionary goes through
 * ShowProperties, which logs it and sends it as feedback. Clone copies only the connection and
 * button position and does not reload the layout.
 */
using BarRaider.SdTools;
using ImageCacheController2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;
using TracingLevel = BarRaider.SdTools.TracingLevel;

namespace DisplayController.Dial;

/// <summary>
/// Data-only record of a fader's display state: position, mute, VU levels, icon on/off flags, bar
/// visibility, corner texts, a title and custom layout objects. Numeric and bool members default to
/// zero or false, and CustomVariables starts as an empty list.
/// </summary>
public record Dial_FaderStateItem
{
    public float PositionPercent { get; set; } = 0;
    public bool IsMuted { get; set; } = false;
    public int VUValue { get; set; } = 0;
    public int VUPercent { get; set; } = 0;
    public bool LeftIcon_StateIsOn { get; set; } = false;
    public bool RightIcon_StateIsOn { get; set; } = false;
    public int Value { get; set; } = 0;
    public string ValueText { get; set; }
    public bool PanBar_Show { get; set; } = false;
    public float BarPercent { get; set; } = 0;
    public bool VolBar_Show { get; set; } = false;
    public string fadertext_left_upper { get; set; }
    public string fadertext_left_lower { get; set; }
    public string fadertext_right_upper { get; set; }
    public string fadertext_right_lower { get; set; }
    public string Title { get; set; }
    public List<LayoutItems.LayoutObject> CustomVariables { get; set; } = new List<LayoutItems.LayoutObject>();
    public bool IsCustomLayout { get; set; } = false;
}

public class Dial_Popup : Dial_DisplayObject
{
    /// <summary>
    /// Chooses which icon image Show places in the popup's icon item.
    /// </summary>
    public enum eIcon
    {
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Layout file that the connection is given in the constructor. The keys that Show sends must
    /// match item names in this layout.
    /// </summary>
    private string layout = Path.Combine(Tools.PluginPath, "Layouts", "ts_popup.json");
    private string background = Path.Combine(Tools.PluginPath, "Images", "DialPopupBackground.png");
    private string icon_info = Path.Combine(Tools.PluginPath, "Images", "warning3.png");
    private string icon_warning = Path.Combine(Tools.PluginPath, "Images", "warning3.png");
    private string icon_error = Path.Combine(Tools.PluginPath, "Images", "warning3.png");


    public Dial_Popup()
    {
    }

    /// <summary>
    /// Loads the layout and blocks until that request completes, so that a later Show updates items
    /// that already exist on the device.
    /// </summary>
    public Dial_Popup(ISDConnection connection, string buttonPosition)
    {
        this.Connection = connection;
        this.ButtonPosition = buttonPosition;
        MyLogger.Log(TracingLevel.DEBUG,
            $"Dial_Popup:Constructor [{connection.ContextId} loading layout = ({Path.GetFileName(layout)})");
        Connection?.SetFeedbackLayoutAsync(layout).Wait();
    }

    /// <summary>
    /// Each image is fetched through ImageController for this context and button position, then
    /// converted to base64 and wrapped as image JSON. Any eIcon value not matched by the switch
    /// falls back to the warning image. Null text becomes an empty string in GetTextJson.
    /// </summary>
    public void Show(eIcon icon, string text1, string text2)
    {
        var result = new Dictionary<string, object>();
        SKBitmap bitmap = ImageController.GetImageShared(Connection.ContextId, this.ButtonPosition, background);
        AddResult(ref result, "my_background", Tools.GetImageJson(Tools.ImageToBase64(bitmap, true)));

        string path;
        switch (icon)
        {
            case eIcon.Info: path = icon_info; break;
            case eIcon.Warning: path = icon_warning; break;
            case eIcon.Error: path = icon_error; break;
            default: path = icon_warning; break;
        }

        bitmap = ImageController.GetImageShared(Connection.ContextId, this.ButtonPosition, path);
        AddResult(ref result, "my_icon", Tools.GetImageJson(Tools.ImageToBase64(bitmap, true)));
        AddResult(ref result, "my_text1", GetTextJson(text1));
        AddResult(ref result, "my_text2", GetTextJson(text2));
        ShowProperties(result);
    }

    /// <summary>
    /// Logs the payload before sending it. The send is not awaited, so Show returns before the
    /// device has the update.
    /// </summary>
    private void ShowProperties(Dictionary<string, object> result)
    {
        Dial_Tools.LogJson(Connection.ContextId, result);
        Connection?.SetFeedbackAsync(result);
    }

    /// <summary>
    /// Stores a value under a key and overwrites any earlier entry, so repeated keys keep the last
    /// value.
    /// </summary>
    private void AddResult(ref Dictionary<string, object> result, string key, JObject value)
    {
        try
        {
            if (result.Keys.Contains(key))
                result[key] = value;
            else
                result.Add(key, value);
        }
        catch (KeyNotFoundException)
        {
            result.Add(key, value);
        }
    }

    /// <summary>
    /// Text item JSON that turns the item on and sets its text, with no color or font.
    /// </summary>
    private JObject GetTextJson(string text)
    {
        return new JObject
        {
            ["enabled"] = true,
            ["value"] = text ?? string.Empty
        };
    }

    /// <summary>
    /// Uses the parameterless constructor, so the copy sends no layout request of its own.
    /// </summary>
    public override object Clone()
    {
        var cp = new Dial_Popup
        {
            Connection = Connection,
            ButtonPosition = ButtonPosition
        };

        return cp;
    }
}
