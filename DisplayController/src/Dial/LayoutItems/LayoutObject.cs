/*
 * Describes one element of a dial layout by key, item type, size and a list of layout properties,
 * and renders those properties as one JSON object. Each property renders its own fragment through
 * GetJsonText, which is given the item type. The fontsize and fontweight entries are pulled out
 * and rendered together as a single 'font' entry. Clone copies the property list element by
 * element, so a copy can be edited without touching the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BarRaider.SdTools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using StreamDeckLogger;

namespace DisplayController.Dial.LayoutItems
{
    public class LayoutObject : ICloneable
    {
        /// <summary>
        /// A null property list is replaced by an empty one, so JSONString and Clone can iterate
        /// without null checks.
        /// </summary>
        public LayoutObject(string key, string itemType, int width, int height, List<Properties.layoutProperty> layoutProperties)
        {
            Key = key;
            ItemType = itemType;

            Width = width;
            Height = height;

            LayoutProperties = layoutProperties ?? new List<Properties.layoutProperty>();
        }

        public LayoutObject(string key) 
        {
            Key = key;
            LayoutProperties = new List<Properties.layoutProperty>();
        }

        public string Key { get; set; }  
        public string ItemType { get; set;  }
        public SKRect Rect { get { return SKRect.Create(Width, Height); } }
        public int Width { get; set; }
        public int Height { get; set; }
        public List<Properties.layoutProperty> LayoutProperties { get; set; }
        /// <summary>
        /// Parses JSONString again on each read, so every call returns a separate JObject. Json.NET
        /// accepts the single-quoted strings that the fragments use.
        /// </summary>
        public JObject JSON
        {
            get
            {
                return JObject.Parse(JSONString);
            }
        }

        public string JSONString
        {
            get
            {
                StringBuilder json = new StringBuilder();
                json.Append("{ ");

                // Process non-font properties
                foreach (var layoutProperty in LayoutProperties.Where(p => !p.Key.ToLower().StartsWith("font")))
                {
                    AppendPropertyJson(json, layoutProperty);
                }

                // Process font-related properties
                AppendFontJson(json);

                // Remove trailing comma and space
                if (json.Length > 2)
                    json.Remove(json.Length - 2, 2);

                json.Append(" }");

                return json.ToString();
            }
        }

        /// <summary>
        /// When a property class yields no text (the base class returns an empty string), the raw
        /// key and value are written instead, each escaped and single-quoted as a string.
        /// </summary>
        private void AppendPropertyJson(StringBuilder sb, Properties.layoutProperty property)
        {
            string jsonText = property.GetJsonText(ItemType, property.Value);
            if (string.IsNullOrEmpty(jsonText))
            {
                if (MyLogger.ShouldILogLevel2)
                {
                    MyLogger.Log(TracingLevel.WARN, $"LayoutObject:JSONString [Missing JSON for '{ItemType}.{property.Key}' with value '{property.Value}']");
                }
                sb.Append($"{JsonConvert.ToString(property.Key, '\'')}:{JsonConvert.ToString(property.Value, '\'')}, ");
            }
            else
            {
                sb.Append(jsonText).Append(", ");
            }
        }

        /// <summary>
        /// Only the first fontsize entry and the first fontweight entry count, matched without
        /// regard to case. For example, size "14" and weight "600" become "14,600" for
        /// fontxProperty, which gives "'font': { 'size': 14, 'weight': 600}". When one of them is
        /// empty, only the other's own class is used.
        /// </summary>
        private void AppendFontJson(StringBuilder sb)
        {
            string fontSize = LayoutProperties.FirstOrDefault(p => p.Key.ToLower() == "fontsize")?.Value ?? string.Empty;
            string fontWeight = LayoutProperties.FirstOrDefault(p => p.Key.ToLower() == "fontweight")?.Value ?? string.Empty;

            if (string.IsNullOrEmpty(fontSize) && string.IsNullOrEmpty(fontWeight))
                return;

            string fontJson = string.Empty;

            if (string.IsNullOrEmpty(fontSize))
            {                
                var prop = Properties.layoutProperty.GetItemObject("fontweight");
                fontJson = prop.GetJsonText(ItemType, fontWeight);
            }
            else if (string.IsNullOrEmpty(fontWeight))
            {                
                var prop = Properties.layoutProperty.GetItemObject("fontsize");
                fontJson = prop.GetJsonText(ItemType, fontSize);
            }
            else
            {
                var prop = Properties.layoutProperty.GetItemObject("fontx");
                fontJson = prop.GetJsonText(ItemType, fontSize + "," + fontWeight);
            }

            if (!string.IsNullOrEmpty(fontJson))
            {
                sb.Append(fontJson).Append(", ");
            }
        }

        public override string ToString()
        {
            return $"{Key} ({ItemType}) {Width}/{Height}";
        }

        /// <summary>
        /// Each property is cloned into a new list, so changing a value on the copy, as
        /// AddCustomObjects does, leaves this object's properties intact.
        /// </summary>
        public object Clone()
        {
            var clone = this.MemberwiseClone() as LayoutObject;
            if (clone != null)
            {
                clone.LayoutProperties = new List<Properties.layoutProperty>();
                foreach (var property in LayoutProperties)
                {
                    clone.LayoutProperties.Add(property.Clone());
                }
            }
            return clone;
        }
    }
}
