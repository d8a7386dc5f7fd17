/*
 * Writes a quoted 'text-overflow' entry. The JSON key is hyphenated, while the class key, and the
 * name GetItemObject looks up, uses an underscore. Null or empty input gives null.
 */
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;

namespace DisplayController.Dial.LayoutItems.Properties
{    
    class text_overflowProperty : layoutProperty
    {
        public override JObject GetJson(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return JObject.Parse("{ 'text-overflow': '" + text + "'}");
        }

        public override string GetJsonText(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return "'text-overflow': '" + text + "'";
        }
    }
}
