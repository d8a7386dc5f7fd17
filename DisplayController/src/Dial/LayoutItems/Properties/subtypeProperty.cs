/*
 * Writes a 'subtype' entry with the text inserted unquoted, so "2" gives 'subtype': 2. Null or
 * empty input gives null.
 */
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;

namespace DisplayController.Dial.LayoutItems.Properties
{    
    class subtypeProperty : layoutProperty
    {
        public override JObject GetJson(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return JObject.Parse("{  'subtype': " + text + "}");
        }

        public override string GetJsonText(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return "'subtype': " + text;
        }
    }
}
