/*
 * Turns a bar background colour into a quoted 'bar_bg_c' entry. Only the text fragment adds a
 * missing '#' through AddHashToColors, so "00FF00" becomes "#00FF00"; GetJson keeps the raw value.
 * Empty input gives null.
 */
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;

namespace DisplayController.Dial.LayoutItems.Properties
{    
    class bar_bg_cProperty : layoutProperty
    {
        public override JObject GetJson(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return JObject.Parse("{ 'bar_bg_c': '" + text + "'}");
        }

        public override string GetJsonText(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
            {
                string finalText = LayoutTools.AddHashToColors(text);
                return "'bar_bg_c': '" + finalText + "'";
            }
        }
    }
}
