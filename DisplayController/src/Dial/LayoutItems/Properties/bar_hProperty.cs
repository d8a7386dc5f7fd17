/*
 * Writes a bar height as an unquoted 'bar_h' entry, inserting the text as is, so "4" gives
 * 'bar_h': 4. Null or empty input gives null.
 */
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;

namespace DisplayController.Dial.LayoutItems.Properties
{    
    class bar_hProperty : layoutProperty
    {
        public override JObject GetJson(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return JObject.Parse("{  'bar_h': " + text + "}");
        }

        public override string GetJsonText(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return "'bar_h': " + text;
        }
    }
}
