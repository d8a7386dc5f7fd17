/*
 * Writes a combined font entry from a "size,weight" pair, which LayoutObject.AppendFontJson builds
 * when both values are set.
 */
using System;
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;

namespace DisplayController.Dial.LayoutItems.Properties
{    
    class fontxProperty : layoutProperty
    {
        public override JObject GetJson(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
            {
                // The text must split into exactly two parts. For example, "14,600" gives 'font':
                // { 'size': 14, 'weight': 600}, while "14" or "14,600,1" gives null.
                var pos = text.Split(',');
                if (pos.Length != 2)
                    return null; 
                else
                    return JObject.Parse("{ 'font': { 'size': " + pos[0] + ", 'weight': " + pos[1] + "}}");
            }
        }

        public override string GetJsonText(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
            {
                var pos = text.Split(',');
                if (pos.Length != 2)
                    return null;
                else
                    return "'font': { 'size': " + pos[0] + ", 'weight': " + pos[1] + "}";
            }
        }
    }
}
