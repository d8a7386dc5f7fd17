/*
 * Writes the property under the JSON key 'zOrder', while its class key is "zorder". The text goes
 * in unquoted, so "3" gives 'zOrder': 3. Null or empty input gives null.
 */
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;

namespace DisplayController.Dial.LayoutItems.Properties
{    
    class zorderProperty : layoutProperty
    {
        public override JObject GetJson(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return JObject.Parse("{  'zOrder': " + text + "}");
        }

        public override string GetJsonText(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return "'zOrder': " + text;
        }
    }
}
