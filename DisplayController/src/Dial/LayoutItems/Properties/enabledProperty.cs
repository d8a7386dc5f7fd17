/*
 * Writes an 'enabled' entry with the value unquoted, so it has to read as a JSON literal. Null or
 * empty input gives null.
 */
using System;
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;

namespace DisplayController.Dial.LayoutItems.Properties
{    
    class enabledProperty : layoutProperty
    {
        string val = string.Empty;
        public override JObject GetJson(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return JObject.Parse("{  'enabled': " + text + "}");
        }

        public override string GetJsonText(string objectType, string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            else
                return "'enabled': " + text;
        }

        /// <summary>
        /// The getter lowercases the stored text, so "True" reads as "true", a valid JSON literal.
        /// The JSON methods use the text they are passed, so the lowercasing applies when
        /// LayoutObject passes property.Value.
        /// </summary>
        public override string Value
        {
            get
            {
                return val.ToLower();
            }
            set
            {
                val = value;
            }
        }
    }
}
