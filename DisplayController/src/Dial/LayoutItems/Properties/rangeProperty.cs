/*
 * Writes a 'range' object from a "min-max" text.
 */
using System;
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;

namespace DisplayController.Dial.LayoutItems.Properties
{    
    class rangeProperty : layoutProperty
    {
        public override JObject GetJson(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
            {
                // The text is split on '-' and must give exactly two parts, so "0-100" gives
                // 'range': { 'max': 100, 'min': 0}. A negative bound adds another '-' and yields
                // more than two parts, which gives null.
                var pos = text.Split('-');
                if (pos.Length != 2)
                    return null;
                else
                    return JObject.Parse("{ 'range': { 'max': " + pos[1] + ", 'min': " + pos[0] + "}}");
            }
        }

        public override string GetJsonText(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
            {
                var pos = text.Split('-');
                if (pos.Length != 2)
                    return null;
                else
                    return "'range': { 'max': " + pos[1] + ", 'min': " + pos[0] + "}";
            }
        }
    }
}
