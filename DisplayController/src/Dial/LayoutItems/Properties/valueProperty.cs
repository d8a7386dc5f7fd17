/*
 * Writes a 'value' entry whose form depends on the item type: numbers for bar and gbar, strings
 * for pixmap and text. Any other type gives null, so LayoutObject falls back to the raw key and
 * value.
 */
using BarRaider.SdTools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DisplayController.Dial.LayoutItems.Properties
{    
    class valueProperty : layoutProperty
    {
        public override JObject GetJson(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
            {
                switch (objectType)
                {
                    case "bar":
                    case "gbar":
                        return JObject.Parse("{ 'value': " + text + "}");

                    case "pixmap":
                    case "text":
                        // JProperty stores the text as a string value, so any characters in it
                        // need no escaping.
                        return new JObject(new JProperty("value", text));

                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Only null is rejected here, so an empty text for a pixmap or text item still gives
        /// 'value': ''. Text values are escaped and single-quoted, so "it's" stays a valid string.
        /// </summary>
        public override string GetJsonText(string objectType, string text)
        {
            if (text == null)
                return null;
            else
            {
                switch (objectType)
                {
                    case "bar":
                    case "gbar":
                        return "'value': " + text;
                    case "pixmap":
                    case "text":
                        return "'value': " + JsonConvert.ToString(text, '\'');

                    default:
                        return null;
                }
            }
        }
    }
}
