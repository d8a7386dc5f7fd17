/*
 * Writes a font size as a nested 'font' object holding only 'size', for example "14" gives 'font':
 * { 'size': 14}. LayoutObject uses it when no font weight is set.
 */
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;

namespace DisplayController.Dial.LayoutItems.Properties
{    
    class fontsizeProperty : layoutProperty
    {
        public override JObject GetJson(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return JObject.Parse("{ 'font': { 'size': " + text + "}}");
        }

        public override string GetJsonText(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return "'font': { 'size': " + text + "}";
        }
    }
}
