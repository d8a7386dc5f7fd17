/*
 * Writes a border width as an unquoted 'border_w' entry, copying the text straight in, so "2"
 * gives 'border_w': 2. Null or empty input gives null.
 */
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;

namespace DisplayController.Dial.LayoutItems.Properties
{    
    class border_wProperty : layoutProperty
    {
        public override JObject GetJson(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return JObject.Parse("{ 'border_w': " + text + "}");
        }

        public override string GetJsonText(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return "'border_w': " + text;
        }
    }
}
