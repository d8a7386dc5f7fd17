/*
 * Writes a font weight as a nested 'font' object holding only 'weight', for example "600" gives
 * 'font': { 'weight': 600}. LayoutObject uses it when no font size is set.
 */
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;

namespace DisplayController.Dial.LayoutItems.Properties
{    
    class fontweightProperty : layoutProperty
    {
        public override JObject GetJson(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return JObject.Parse("{ 'font': { 'weight': " + text + "}}");
        }

        public override string GetJsonText(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return "'font': { 'weight': " + text + "}";
        }
    }
}
