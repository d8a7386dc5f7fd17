/*
 * Shows a three-row scrolling list of items on a dial's touch display and tracks which item is
 * selected. Each constructor copies the item list, stores the options, loads the selector layout,
 * and draws the list at once. MoveUp, MoveDown and SetSelectedItem change SelectedIndex and
 * redraw. Each redraw goes through PrepareLayoutProperties, which clamps the index and then picks
 * one of three arrangements. In wrap-around mode the list loops. In padded mode the selection
 * stays in the middle row with blanks at the ends. In edge-pinned mode the selection moves to the
 * top or bottom row at the list's ends.
 */
using BarRaider.SdTools;
using DisplayController.Data;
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
using Point = System.Drawing.Point;
using TracingLevel = BarRaider.SdTools.TracingLevel;

namespace DisplayController.Dial;

public class Dial_Selector : Dial_DisplayObject
{
    /// <summary>
    /// Item names in the selector layout. They are used as the keys of every feedback dictionary
    /// this class sends.
    /// </summary>
    public const string selector_background = "l_selector_background";
    public const string selector_toptext = "l_selector_toptext";
    public const string selector_middletext = "l_selector_middletext";
    public const string selector_bottomtext = "l_selector_bottomtext";

    /// <summary>
    /// Private copy of the caller's list, so later changes to the caller's list are not displayed.
    /// </summary>
    List<DisplayMidiItem> Items = new List<DisplayMidiItem>();
    internal int SelectedIndex { get; private set; } = 0;
    /// <summary>
    /// Background for the middle-selected arrangement. The top and bottom paths are used only when
    /// the first or last item is pinned in the edge-pinned arrangement.
    /// </summary>
    private string BackgroundImagePath = null;
    private string BackgroundImageTopPath = null;
    private string BackgroundImageBottomPath = null;

    private string layout = Path.Combine(Tools.PluginPath, "Layouts", "ts_selector.json");
    /// <summary>
    /// WrapAround makes movement and neighbors loop around the list. When it is false, ShowPadding
    /// chooses the padded arrangement over the edge-pinned one.
    /// </summary>
    private bool WrapAround = false;
    private bool ShowPadding = true;

    /// <summary>
    /// Leaves ShowPadding true and the top and bottom backgrounds null. Without wrap-around,
    /// drawing then always takes the padded branch, which needs only BackgroundImagePath.
    /// </summary>
    public Dial_Selector(ISDConnection connection, List<DisplayMidiItem> items, int selectedIndex, string backgroundImagePath, bool wrapAround)
    {
        Items = items.ToList();
        SelectedIndex = selectedIndex;
        BackgroundImagePath = backgroundImagePath;
        this.Connection = connection;
        this.WrapAround = wrapAround;
        MyLogger.Log(TracingLevel.DEBUG,
            $"Dial_Selector:Show [{Connection.ContextId} loading layout = ({Path.GetFileName(layout)})");
        Connection?.SetFeedbackLayoutAsync(layout).Wait();

        ShowProperties();
    }

    /// <summary>
    /// backgroundImagePaths must hold at least three entries, in the order top-pinned, middle,
    /// bottom-pinned.
    /// </summary>
    public Dial_Selector(ISDConnection connection, List<DisplayMidiItem> items, int selectedIndex, List<string> backgroundImagePaths, bool wrapAround, bool showPadding)
    {
        Items = items.ToList();
        SelectedIndex = selectedIndex;
        BackgroundImageTopPath = backgroundImagePaths[0];
        BackgroundImagePath = backgroundImagePaths[1];
        BackgroundImageBottomPath = backgroundImagePaths[2];
        this.Connection = connection;
        this.WrapAround = wrapAround;
        this.ShowPadding = showPadding;
        MyLogger.Log(TracingLevel.DEBUG,
            $"Dial_Selector:Show [{Connection.ContextId} loading layout = ({Path.GetFileName(layout)})");
        Connection?.SetFeedbackLayoutAsync(layout).Wait();

        ShowProperties();
    }

    /// <summary>
    /// Builds the payload, logs it and sends it without waiting for the result.
    /// </summary>
    private void ShowProperties()
    {
        var result = PrepareLayoutProperties();
        Dial_Tools.LogJson(Connection.ContextId, result);
        Connection?.SetFeedbackAsync(result);
    }

    private Dictionary<string, object> PrepareLayoutProperties()
    {
        // Keeps the index between the first and the last item. With an empty list the index
        // becomes 0 and the selector is shown disabled.
        SelectedIndex = Math.Max(0, Math.Min(Items.Count - 1, SelectedIndex));
        // A disabled payload replaces all four items, so no stale names remain on screen.
        if (Items.Count == 0)
            return GetDisabledSelector();

        Dictionary<string, object> result = new Dictionary<string, object>();
        // Neighbors loop around the list. For example, with 5 items and index 0, the top row shows
        // item 4 and the bottom row shows item 1. With a single item, both neighbors resolve to
        // index 0, so all three rows show the same name.
        if (WrapAround)
        {
            result.Add(selector_background, BackgroundImagePath);
            result.Add(selector_middletext, Selected(Items[SelectedIndex].Name));
            int topIndex = SelectedIndex - 1;
            if (topIndex < 0)
                topIndex = Items.Count - 1;
            if (topIndex < 0)
                result.Add(selector_toptext, string.Empty);
            else
                result.Add(selector_toptext, NotSelected(Items[topIndex].Name));
            int bottomIndex = SelectedIndex + 1;
            if (bottomIndex > Items.Count - 1)
                bottomIndex = 0;
            if (bottomIndex >= Items.Count)
                result.Add(selector_bottomtext, string.Empty);
            else
                result.Add(selector_bottomtext, NotSelected(Items[bottomIndex].Name));
            return result;
        }
        else if (ShowPadding || Items.Count < 3)
        {
            // The selection stays in the middle row. A missing neighbor becomes empty text,
            // because the bottom index is pushed to Count, which is out of range. For example,
            // with 3 items and index 2, the top row shows item 1 and the bottom row is blank.
            // Lists shorter than three always land here, even when ShowPadding is false.
            result.Add(selector_background, BackgroundImagePath);
            result.Add(selector_middletext, Selected(Items[SelectedIndex].Name));
            int topIndex = SelectedIndex - 1;
            if (topIndex < 0)
                result.Add(selector_toptext, string.Empty);
            else
                result.Add(selector_toptext, NotSelected(Items[topIndex].Name));
            int bottomIndex = SelectedIndex + 1;
            if (bottomIndex > Items.Count - 1)
                bottomIndex = Items.Count;
            if (bottomIndex >= Items.Count)
                result.Add(selector_bottomtext, string.Empty);
            else
                result.Add(selector_bottomtext, NotSelected(Items[bottomIndex].Name));
            return result;
        }

        else
        {
            // This branch is reached only with at least 3 items and no padding. With 5 items and
            // index 0, rows show items 0, 1 and 2, with the selected item on the top row and the
            // top background.
            if (SelectedIndex == 0)
            {
                result.Add(selector_background, BackgroundImageTopPath);
                result.Add(selector_toptext, Selected(Items[0].Name));
                result.Add(selector_middletext, (Items.Count >= 2)
                    ? NotSelected(Items[1].Name) : string.Empty);
                result.Add(selector_bottomtext, (Items.Count >= 3)
                    ? NotSelected(Items[2].Name) : string.Empty);
                return result;
            }
            else if (SelectedIndex == Items.Count - 1)
            {
                // With 5 items and index 4, the rows show items 2, 3 and 4, with the selected item
                // on the bottom row and the bottom background.
                result.Add(selector_background, BackgroundImageBottomPath);
                result.Add(selector_toptext, (Items.Count >= 3)
                    ? NotSelected(Items[Items.Count - 3].Name) : string.Empty);
                result.Add(selector_middletext, (Items.Count >= 2)
                    ? NotSelected(Items[Items.Count - 2].Name) : string.Empty);
                result.Add(selector_bottomtext, Selected(Items[Items.Count - 1].Name));
                return result;
            }
            else
            {
                // An inner index has both neighbors, so all three rows are filled around the
                // centered selection.
                result.Add(selector_background, BackgroundImagePath);
                result.Add(selector_middletext, Selected(Items[SelectedIndex].Name));
                int topIndex = SelectedIndex - 1;
                if (topIndex < 0)
                    result.Add(selector_toptext, string.Empty);
                else
                    result.Add(selector_toptext, NotSelected(Items[topIndex].Name));

                int bottomIndex = SelectedIndex + 1;
                if (bottomIndex > Items.Count - 1)
                    bottomIndex = Items.Count;
                if (bottomIndex >= Items.Count)
                    result.Add(selector_bottomtext, string.Empty);
                else
                    result.Add(selector_bottomtext, NotSelected(Items[bottomIndex].Name));
                return result;
            }
        }
    }

    private object Selected(string name)
    {
        return GetTextJson(name, "White", 600);
    }

    private object NotSelected(string name)
    {
        return GetTextJson(name, "Black", 100);
    }

    /// <summary>
    /// Opacity is 1.0 only for weight 600, the selected style, and 0.5 for any other weight. Null
    /// value or color becomes an empty string.
    /// </summary>
    internal static JObject GetTextJson(string val, string color, int weight)
    {
        double trans = (weight == 600) ? 1.0 : 0.5;
        return new JObject
        {
            ["enabled"] = true,
            ["value"] = val ?? string.Empty,
            ["color"] = color ?? string.Empty,
            ["font"] = new JObject { ["weight"] = weight },
            ["opacity"] = trans
        };
    }

    /// <summary>
    /// With wrap-around, stepping above item 0 goes to the last item. Without it, the index stays
    /// at 0. On an empty list the index may become -1, and the clamp in PrepareLayoutProperties
    /// resets it to 0 and shows the disabled selector.
    /// </summary>
    public void MoveUp()
    {
        SelectedIndex -= 1;
        if (SelectedIndex < 0)
        {
            if (WrapAround)
                SelectedIndex = Items.Count - 1;
            else
                SelectedIndex = 0;
        }

        ShowProperties();
    }

    /// <summary>
    /// With wrap-around, stepping past the last item returns to 0. Without it, the index stays on
    /// the last item.
    /// </summary>
    public void MoveDown()
    {
        SelectedIndex += 1;
        if (SelectedIndex > Items.Count - 1)
        {
            if (WrapAround)
                SelectedIndex = 0;
            else
                SelectedIndex = Items.Count - 1;
        }

        ShowProperties();
    }

    /// <summary>
    /// Requires a non-empty list. An empty list leaves SelectedIndex at 0, which is out of range.
    /// </summary>
    public DisplayMidiItem GetSelectedItem()
    {
        return Items[SelectedIndex];
    }

    /// <summary>
    /// A non-null name takes priority. Otherwise selectedIndex is compared as a string with
    /// InternalName. If names repeat, the first match wins. If nothing matches, the index and
    /// display stay unchanged.
    /// </summary>
    public void SetSelectedItem(string selectedIndex, string selectedName)
    {
        DisplayMidiItem item = null;
        if (selectedName != null)
            item = Items.FirstOrDefault(x => x.Name == selectedName);
        else
            item = Items.FirstOrDefault(x => x.InternalName == selectedIndex);

        if (item != null)
        {
            SelectedIndex = Items.IndexOf(item);
            ShowProperties();
        }
    }

    /// <summary>
    /// Static, so it can be used without an instance. Each of the four layout items is set to the
    /// shared disabled JSON.
    /// </summary>
    public static Dictionary<string, object> GetDisabledSelector()
    {
        return new Dictionary<string, object>()
        {
            { selector_background, Dial_Tools.DisabledJson },
            { selector_middletext, Dial_Tools.DisabledJson },
            { selector_toptext, Dial_Tools.DisabledJson },
            { selector_bottomtext, Dial_Tools.DisabledJson }
        };
    }
}
