/*
 * Base type for every layout property class. A subclass is found by name through GetItemObject,
 * its key comes from its class name, and it renders its value as a JObject or as a JSON text
 * fragment. The base class itself stands in for unknown names and renders nothing.
 */
using System;
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;
using StreamDeckLogger;

namespace DisplayController.Dial.LayoutItems.Properties
{
    public class layoutProperty
    {
        public string UndefinedKey { get; set; } = string.Empty;
        /// <summary>
        /// The key is the class name without its "Property" suffix, lowercased, so
        /// bar_fill_cProperty gives "bar_fill_c". Only the base class returns the stored
        /// UndefinedKey, which it lowercases; the setter has no effect on a subclass's key.
        /// </summary>
        public virtual string Key 
        {
            get
            {
                string name = GetType().Name;
                string baseName = name.EndsWith("Property", StringComparison.Ordinal) ? name.Substring(0, name.Length - "Property".Length) : name;
                if (baseName == "layout" && !string.IsNullOrEmpty(UndefinedKey))
                {
                    return UndefinedKey.ToLower();
                }
                else
                {
                    return baseName.ToLower();
                }
            }
            set
            {
                UndefinedKey = value;
            }
        }
        public virtual string Value { get; set; } = string.Empty;

        /// <summary>
        /// The name is lowercased and '-' becomes '_', so "text-overflow" finds
        /// text_overflowProperty. An unknown name makes Type.GetType throw, and a plain
        /// layoutProperty is returned instead; its GetJsonText gives an empty string and its
        /// GetJson an empty JObject.
        /// </summary>
        public static layoutProperty GetItemObject(string name)
        {
            string safeName = name.ToLower().Replace("-", "_");
            try
            {
                Type type = Type.GetType($"DisplayController.Dial.LayoutItems.Properties.{safeName}Property", true);
                return type != null ? (layoutProperty)Activator.CreateInstance(type) : new layoutProperty();
            }
            catch
            {
                return new layoutProperty();
            }
        }

        #region JSON
        /// <summary>
        /// Returns an empty string if creating the property or rendering it throws.
        /// </summary>
        public static string JSONString(string objectType, string propertyName, string text)
        {
            try
            {
                // propertyName picks the property class, objectType the item type.
                var jsonProperty = GetItemObject(propertyName);
                return jsonProperty.GetJsonText(objectType, text);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static JObject JSON(string objectType, string propertyName, string text)
        {
            try
            {
                var jsonProperty = GetItemObject(propertyName);
                return jsonProperty.GetJson(objectType, text);
            }
            catch (Exception)
            {
                return new JObject();
            }
        }

        public virtual JObject GetJson(string objectType, string text)
        {
            return new JObject();
        }
        public virtual string GetJsonText(string objectType, string text)
        {
            return string.Empty;
        }

        #endregion

        #region ToString

        public override string ToString()
        {
            return Key + ": " + Value;
        }

        #endregion

        /// <summary>
        /// A shallow copy, which is enough here because the fields of the shown property classes
        /// are strings.
        /// </summary>
        public layoutProperty Clone()
        {
            return this.MemberwiseClone() as layoutProperty;
        }
    }
}
