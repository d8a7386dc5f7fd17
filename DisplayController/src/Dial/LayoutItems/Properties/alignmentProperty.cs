/*
 * Turns an alignment value into a quoted 'alignment' entry, both as a parsed JObject and as a text
 * fragment for LayoutObject. Null or empty input gives null from both.
 */
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;

namespace DisplayController.Dial.LayoutItems.Properties
{    
    class alignmentProperty : layoutProperty
    {
        public override JObject GetJson(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return JObject.Parse("{ 'alignment': '" + text + "'}");
        }

        public override string GetJsonText(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return "'alignment': '" + text + "'";
        }
    }
}
