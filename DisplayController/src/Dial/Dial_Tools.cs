using BarRaider.SdTools;
using DisplayController.Dial.LayoutItems;
using ImageCacheController2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DisplayController.Dial
{
    using DisplayController.Dial.LayoutItems;
    using Newtonsoft.Json.Linq;
    using System.Collections.Generic;

    public class Dial_Tools
    {
        /// <summary>
        /// returns a JSON that is safe to supply to the BackgroundLayer text background optimised for its rendering 
        /// </summary>
        /// <param name="hexColor">#RRGGBBAA format</param>
        /// <returns></returns>
        public static JObject GetTextBackgroundJson(string hexColor)
        {
            string value = string.IsNullOrWhiteSpace(hexColor) ? string.Empty : hexColor;

            int intAlphaValue = 255;
            // Only a nine-character "#RRGGBBAA" value carries alpha; "#RRGGBB" or anything else
            // stays fully opaque at 255.
            if (value.Length == 9 )
                intAlphaValue = int.Parse(value.Substring(value.Length - 2), System.Globalization.NumberStyles.HexNumber);

            // Alpha becomes a 0–1 opacity, e.g. "80" is 128, and 128/255 gives "0.502" with the
            // "0.0###" format.
            double dAlphaValue = (Convert.ToDouble(intAlphaValue)/255);
            // Alpha is sent separately as opacity, so only the first seven characters ("#RRGGBB")
            // go to background. The comma replace keeps the decimal point valid JSON under
            // cultures that format 0.5 as "0,5".
            string sTextBackgroundJson = "{ enabled: true, background: '" + (value.Length > 7 ? value.Substring(0, 7) : value) 
                + "', opacity: " + dAlphaValue.ToString("0.0###").Replace(",",".") + " }";

            return JObject.Parse(sTextBackgroundJson); 
        }


        /// <summary>
        /// returns a JSON that is safe to supply to the TextLayer. Sets the Weight based on the provided luminance value to calculate it based on the background color
        /// </summary>
        /// <param name="val"></param>
        /// <param name="hexColor">full hex containing RR GG BB AA.  A is ignored</param>
        /// <param name="luminance"></param>
        /// <param name="fontsize"></param>
        /// <returns></returns>
        public static JObject GetTextJson(string val, string hexColor, double? luminance = null, int? fontsize = null)
        {
            int intBaseFontWeight = 300; //  min 100
            // Weight rises with background luminance: 0 gives 300, 128 gives 450, and 255 gives
            // 599. A null luminance yields 300 here, but then no weight is emitted.
            int intCalculatedFontWeight = intBaseFontWeight + Convert.ToInt32((luminance / 256) * 300);

            string color = string.IsNullOrWhiteSpace(hexColor) ? string.Empty : ",  color: '" + hexColor + "'";
            // This string only records whether luminance was supplied; the font object below
            // carries the actual weight.
            string weight = luminance.HasValue ? " weight: " + intCalculatedFontWeight.ToString() + "," : string.Empty;
            string backgroundJson = string.Empty;

            // The four combinations produce a font object with weight, size or both, or no font
            // object at all.
            if (!fontsize.HasValue)
            {
                if (weight == string.Empty)
                    backgroundJson = string.Empty;
                else
                    backgroundJson = ", font: { weight: " + intCalculatedFontWeight.ToString() + "}";
            }
            else
            {
                if (weight == string.Empty)
                    backgroundJson = ", font: { size: " + fontsize.Value.ToString() + "}";
                else
                    backgroundJson = ", font: { weight: " + intCalculatedFontWeight.ToString() + ", size: " + fontsize.Value.ToString() + "}";
            }
            // Newtonsoft accepts unquoted property names and single-quoted strings, which is why
            // these snippets are built that way.
            return JObject.Parse("{ enabled: true, value: " + JsonConvert.ToString(val ?? string.Empty) + color + backgroundJson + " }"); 
        }

        /// <summary>
        /// returns a JSON that is safe to supply to the BarLayer
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static JObject GetBarJson(string val)
        {
            return JObject.Parse("{ enabled: true, value: '" + val + "'}");
        }


        /// <summary>
        /// returns a JSON that is safe to supply to the ImageLayer
        /// </summary>
        /// <returns></returns>
        public static JObject GetImageJson(string image)
        {
            return JObject.Parse("{ enabled: true, value: '" + image + "'}");
        }
        /// <summary>
        /// These are single shared instances, so any change made to one is seen by every caller.
        /// </summary>
        public static JObject DisabledJson = JObject.Parse("{ enabled: false }");
        public static JObject EnabledJson = JObject.Parse("{ enabled: true }");

        /// <summary>
        /// checks for a difference between the result and the previous result and logs any changes using 'Key:Value' pairs
        /// </summary>
        public static bool GetChangedJsonItems(string contextID, Dictionary<string, object> result, Dictionary<string, object> previousResult, out Dictionary<string, object> changedThisTime)
        {
            changedThisTime = new Dictionary<string, object>();
            bool isChanged= false;

            // An empty result compares nothing, leaves previousResult untouched and returns false.
            if (result.Count > 0 )
            {
                //populate changedThisTime with what is in result that has changed
                isChanged = ItemsChanged(result,previousResult, out changedThisTime);
                // Logging runs even when nothing changed, so the no-change case is reported too.
                LogJson(contextID, changedThisTime, isChanged);
            }
            else
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.DEBUG, $"Dial_Tools:GetChangedJsonItems [{contextID} final result = No values changed");
            }

            return isChanged;
        }

        /// <summary>
        /// The logged calling of changed result items
        /// </summary>
        /// <param name="contextID"></param>
        /// <param name="changedThisTime"></param>
        public static void LogJson(string contextID, Dictionary<string, object> changedThisTime, bool isChanged = true, bool isForced = false)
        {
            // Any logging failure is caught here and never reaches the caller.
            try
            {
                //see if we should log anything at all
                StringBuilder sb = new StringBuilder();
                // An empty change set is logged once as "no values changed", together with the
                // forced flag.
                if (changedThisTime.Count == 0)
                {
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"Dial_Tools:GetChangedJsonItems [{contextID} final result = (isForced:{isForced})  no values changed.");
                    return;
                }

                if (MyLogger.ShouldILogLevel2)
                {
                    foreach (KeyValuePair<string, object> item in changedThisTime)
                    {
                        sb.Append(item.Key).AppendFormat(":");

                        if (item.Value == null)
                            sb.Append("null");
                        else if (item.Value is string)
                            sb.Append(item.Value as string);
                        else if (item.Value is JObject)
                        {
                            string json = (((JObject)item.Value)).ToString(Newtonsoft.Json.Formatting.None);
                            // Short JSON, or any JSON when level 3 logging is on, is written in
                            // full. Otherwise only the first 50 characters are kept, followed by
                            // "...}".
                            if (json.Length < 100 || MyLogger.ShouldILogLevel3)
                                sb.Append(json );
                            else
                                sb.Append(json.Substring(0,50)).Append("...}");
                        }
                        else
                            sb.Append(item.Value.ToString());

                        sb.Append(", ");
                    }
                    MyLogger.Log(TracingLevel.DEBUG, $"Dial_Tools:GetChangedJsonItems [{contextID} final result = (isChanged:{isChanged}) isForced:{isForced}) (Json:{sb.ToString().Trim(',')})");
                }
                else if (MyLogger.ShouldILog)
                {
                    MyLogger.Log(TracingLevel.DEBUG, $"Dial_Tools:GetChangedJsonItems [{contextID} final result = (isChanged:{isChanged}) isForced:{isForced}) showing {changedThisTime.Count} items");
                }

            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.ERROR, $"Dial_Tools:GetChangedJsonItems [{contextID} Exception1: {ex}]");
            }

        }

        /// <summary>
        /// Layout may load after a display has started, therefore a new result will be forced to ensure that the forced items are appropriately updated
        /// If the result already contains the items, no need to load the last result, as it will have happened normally but not been sent to streamdeck
        /// this is only to resend the result the first time it exists if the layout is already loaded
        /// </summary>
        /// <param name="layoutLoaded"></param>
        /// <param name="lastResult"></param>
        /// <param name="layoutObjects"></param>
        public static void EnsureLastResultContents(bool layoutLoaded, ref Dictionary<string, object> lastResult, List<LayoutObject> layoutObjects)
        {
            // A loaded layout always triggers a reload. Otherwise a reload happens only when some
            // layout key is missing from lastResult.
            bool loadLastResult = layoutLoaded;
            if (!loadLastResult)
            {
                foreach (LayoutObject lo in layoutObjects)
                {
                    if(!lastResult.ContainsKey(lo.Key))
                    {
                        loadLastResult = true;
                        break;
                    }
                }
            }
            if (loadLastResult)
                PopulateLastResultFromLayout(lastResult, layoutObjects);
        }
        public static void PopulateLastResultFromLayout(Dictionary<string, object> lastResult, List<LayoutObject> layoutObjects)
        {
            // Clearing first drops keys that are not in the layout, so lastResult holds exactly
            // each layout item's JSON. The next comparison then reports everything that differs
            // from it.
            lastResult.Clear();
            foreach (LayoutObject item in layoutObjects)
                lastResult[item.Key] = item.JSON;
        }
        public static void RemoveItemsNotInLayout(Dictionary<string, object> result, List<LayoutObject> layoutObjects)
        {
            // A null or empty layout leaves result untouched instead of removing every item.
            if (layoutObjects == null || layoutObjects.Count == 0)
                return;

            foreach (var item in result.ToList()) // copy to avoid modifying while enumerating
            {
                if (!layoutObjects.Any(x => x.Key == item.Key))
                {
                    result.Remove(item.Key);
                }
            }
        }
        /// <summary>
        /// Assumes the same instance of the result is being compared each time. Therefore as soon as a different item is seen it adds the new value,
        /// if the result that was compared to was a Dictionary<string,string> it will never trip again. Therefore convert the Dictionary<string,object> 
        /// to JObject before calling on subsequent calculations
        /// </summary>
        private static bool ItemsChanged(Dictionary<string, object> newResult, Dictionary<string, object> previousResult,  out Dictionary<string, object> changedThisTime)
        {
            // previousResult is updated in place so the next call compares against the latest
            // values. Keys present only in previousResult are kept and never reported.
            changedThisTime = [];

            foreach (string key in newResult.Keys)
            {
                if (previousResult.ContainsKey(key))
                {
                    // If both values are JObject, compare them more granularly
                    if (newResult[key] is JObject newJObj && previousResult[key] is JObject prevJObj)
                    {
                        // Only the differing properties are recorded, but previousResult stores
                        // the whole new object. Example: {enabled:true,value:'50'} followed by
                        // {enabled:true,value:'60'} records {value:'60'}.
                        JObject changedProps = GetChangedJsonProperties(newJObj, prevJObj);
                        if (changedProps.Count > 0)
                        {
                            changedThisTime[key] = changedProps;
                            previousResult[key] = newJObj; // update to the new full object
                        }
                    }
                    else
                    {
                        // Fallback to general comparison
                        if (!Equals(newResult[key], previousResult[key]))
                        {
                            changedThisTime[key] = newResult[key];
                            previousResult[key] = newResult[key];
                        }
                    }
                }
                else
                {
                    changedThisTime[key] = newResult[key];
                    previousResult.Add(key, newResult[key]);
                }
            }

            return changedThisTime.Count > 0;
        }

        private static JObject GetChangedJsonProperties(JObject newJObject, JObject previousJObject)
        {
            JObject changes = new JObject();

            // Properties present in the previous object but absent from the new one are not
            // reported.
            foreach (var newProp in newJObject.Properties())
            {
                if (!previousJObject.TryGetValue(newProp.Name, out JToken prevValue))
                {
                    changes[newProp.Name] = newProp.Value; // New property
                }
                else if (!JToken.DeepEquals(newProp.Value, prevValue))
                {
                    changes[newProp.Name] = newProp.Value; // Changed value
                }
            }

            return changes;
        }


        public static double GetLuminance(string valueColor)
        {
            // An empty colour gives 1, a near-black luminance on the 0–255 scale.
            if (string.IsNullOrWhiteSpace(valueColor))
                return 1;

            //some color functions are not 100% and I couldn't find a FromHex() or Color.Parse(#FF0000FF)
            uint check = uint.Parse(valueColor.Replace("#", ""), System.Globalization.NumberStyles.HexNumber);
            SKColor scolor = ImageController.GetColorFromRGBA(valueColor); //SK color is a struct so its easier to pass in the single variable to help create smaller variables
            // The weights sum to 1, so the result stays within 0–255 and alpha is ignored. White
            // gives 255, and pure red FF0000 gives about 54.2.
            double luma = (0.2126 * scolor.Red + 0.7152 * scolor.Green + 0.0722 * scolor.Blue);

            return luma;
        }

        internal static SKRect GetTextRect(string key, List<LayoutObject> layoutProperties, int defaultWidth, int defaultHeight)
        {
            int width = defaultWidth;
            int height = defaultHeight;

            // The first layout item with a matching key wins. The defaults apply when the layout
            // is null or has no such key.
            LayoutObject layoutObject = layoutProperties == null? null : layoutProperties.FirstOrDefault(x => x.Key == key);
            if (layoutObject != null)
            {
                width = layoutObject.Width;
                height = layoutObject.Height;
            }
            // The rectangle is anchored at origin 0,0, with only width and height taken from the
            // layout.
            return SKRect.Create(width, height); //0 0

        }
    }
}
