/*
 * Writes an 'opacity' entry with the text inserted unquoted, so "0.5" gives 'opacity': 0.5. Null
 * or empty input gives null.
 */
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;

namespace DisplayController.Dial.LayoutItems.Properties
{    
    class opacityProperty : layoutProperty
    {
        public override JObject GetJson(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return JObject.Parse("{ 'opacity': " + text + "}");
        }

        public override string GetJsonText(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return "'opacity': " + text;
        }
    }
}
