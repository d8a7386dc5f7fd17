/*
 * Builds the per-key JSON updates for a dial layout. AddCustomObjects takes custom property
 * overrides and properties to reset and matches each against the base layout object with the same
 * key. It then merges the resulting JSON into a shared result dictionary through MergeJson. Resets
 * consult PropertyExists so that values already present in the result are kept. AddHashToColors
 * gives bare six-digit hex colours a leading '#' for the colour property classes.
 */
using BarRaider.SdTools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using System.Text.RegularExpressions;

namespace DisplayController.Dial.LayoutItems
{
    public class LayoutTools
    {
        // Regular expression patterns for hex colors
        private const string hexPatternWithoutHash = "^[0-9A-Fa-f]{6}$";
        /// <summary>
        /// Matches a six-digit hex value preceded by two '#' signs, which AddHashToColors collapses
        /// to one.
        /// </summary>
        private const string hexPatternWithHash = "^##[0-9A-Fa-f]{6}$";

        /// <summary>
        /// Runs two passes over the same result: custom overrides first, then resets, so a reset
        /// merged later wins over an earlier merge for that key. Objects whose key is not in
        /// layoutObjects are skipped. An exception on one object is logged and the remaining
        /// objects are still processed.
        /// </summary>
        internal static void AddCustomObjects(string contextID, Dictionary<string, object> result, List<LayoutObject> layoutObjects, List<LayoutObject> customObjects, List<LayoutObject> layoutObjectsToReset)
        {
            if (customObjects.Count == 0 && layoutObjectsToReset.Count == 0)
                return;

            foreach (var customObject in customObjects)
            {
                try
                {
                    var layoutObject = layoutObjects.Where(y => y.Key == customObject.Key).FirstOrDefault();
                    if (layoutObject == null)
                        continue;

                    var temp = customObject.Clone() as LayoutObject;
                    // The item type comes from the base layout object because the property text
                    // depends on it. For example, valueProperty quotes text values but not bar
                    // values.
                    temp.ItemType = layoutObject.ItemType;
                    foreach (var prop in customObject.LayoutProperties)
                    {
                        // A property that is also listed for reset under the same key is dropped
                        // from the override and left to the reset pass.
                        if (layoutObjectsToReset.Any(x => x.Key == customObject.Key && x.LayoutProperties.Any(y => y.Key == prop.Key)))
                        {
                            var remove = temp.LayoutProperties.FirstOrDefault(x => x.Key == prop.Key);
                            temp.LayoutProperties.Remove(remove);
                        }
                    }

                    // An override that has lost every property adds nothing to the result.
                    if (temp.LayoutProperties.Count > 0)
                    {
                        MergeJson(contextID, result, temp.Key, temp.JSON);
                    }
                }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"LayoutTools:AddCustomObjects [{contextID} Exception for key '{customObject.Key}': {ex}]");
                }
            }

            foreach (var resetObject in layoutObjectsToReset)
            {
                try
                {
                    var layoutObject = layoutObjects.Where(y => y.Key == resetObject.Key).FirstOrDefault();
                    if (layoutObject == null)
                        continue;

                    var temp = resetObject.Clone() as LayoutObject;
                    temp.ItemType = layoutObject.ItemType;

                    // For each property to reset there are three cases. If the result already
                    // holds that property for this key, it is left alone and dropped here.
                    // Otherwise its value is taken from the base layout object. If the base object
                    // lacks it too, the property is dropped.
                    foreach (var prop in resetObject.LayoutProperties)
                    {
                        // Remove from temp layoutProperties if in result
                        var remove = temp.LayoutProperties.FirstOrDefault(x => x.Key == prop.Key);
                        // The value "0" only gives GetJson something to build the property's key
                        // shape from, because PropertyExists compares names, not values. For
                        // example, fontsize probes {'font':{'size':0}}, which is true when
                        // result[key] has font.size. A null probe throws inside PropertyExists and
                        // counts as absent. The base class's empty probe counts as present
                        // whenever the key has an entry.
                        if (PropertyExists(contextID, result, resetObject.Key, prop.GetJson(layoutObject.ItemType, "0"))) // Dummy value "0"
                        {
                            temp.LayoutProperties.Remove(remove);
                        }
                        else
                        {
                            // Replace with value from layoutObject if not in result
                            var value = layoutObject.LayoutProperties.FirstOrDefault(x => x.Key == prop.Key)?.Value;
                            if (value != null)
                                remove.Value = value;
                            else
                                temp.LayoutProperties.Remove(remove);
                        }
                    }

                    if (temp.LayoutProperties.Count > 0)
                    {
                        MergeJson(contextID, result, temp.Key, temp.JSON);
                    }
                }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"LayoutTools:AddCustomObjects [{contextID} Exception for key '{resetObject.Key}': {ex}]");
                }
            }
        }

        private static bool LayoutObjectsPresent(List<LayoutObject> layoutObjects)
        {
            return layoutObjects != null && layoutObjects.Count > 0;
        }

        /// <summary>
        /// The existing entry is copied before merging, so the old JObject is not changed. New
        /// values overwrite old ones, nested objects merge, and arrays are replaced whole. A
        /// missing or non-JObject entry is simply replaced. On an exception the entry stays as it
        /// was.
        /// </summary>
        public static void MergeJson(string contextID, Dictionary<string, object> result, string key, JObject jval)
        {
            JObject tempResult;
            try
            {
                if (result.ContainsKey(key) && (tempResult = result[key] as JObject) != null)
                {
                    JObject update = new JObject(tempResult);
                    update.Merge(jval, new JsonMergeSettings
                    {
                        MergeArrayHandling = MergeArrayHandling.Replace
                    });
                    if (MyLogger.ShouldILogLevel3) MyLogger.Log(TracingLevel.DEBUG, $"LayoutTools:MergeJson [{contextID}] Merging '{key}' JSON object '{jval}' with existing JSON '{tempResult}', result '{update}'");
                    result[key] = update;
                }
                else
                {
                    if (MyLogger.ShouldILogLevel3) MyLogger.Log(TracingLevel.DEBUG, $"LayoutTools:MergeJson [{contextID}] Creating '{key}' JSON object '{jval}'");
                    result[key] = jval;
                }
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"LayoutTools:MergeJson [{contextID}] Exception: {ex}");
            }
        }

        /// <summary>
        /// Returns true only when result holds a JObject under key that contains every property
        /// name in jval. Errors are logged and give false.
        /// </summary>
        public static bool PropertyExists(string contextID, Dictionary<string, object> result, string key, JObject jval)
        {
            JObject tempResult;
            try
            {
                if (result.ContainsKey(key) && (tempResult = result[key] as JObject) != null)
                {
                    return ArePropertiesIncluded(tempResult, jval);                    
                }
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"LayoutTools:PropertyExists [{contextID}] Exception: {ex}");
            }
            return false;
        }

        /// <summary>
        /// Compares names only. Nested objects are compared recursively when both sides are
        /// objects; if the target holds a non-object value under that name, the name alone counts
        /// as a match. For example, source {font:{size:0}} against target
        /// {font:{size:14,weight:600}} is true, but against {color:'#fff'} it is false.
        /// </summary>
        private static bool ArePropertiesIncluded(JObject target, JObject source)
        {
            JObject targetSubObject;
            JObject sourceSubObject;

            foreach (var sourceProperty in source.Properties())
            {
                if (!target.ContainsKey(sourceProperty.Name))
                {
                    return false;
                }

                sourceSubObject = sourceProperty.Value as JObject;
                if (sourceSubObject != null)
                {
                    targetSubObject = target[sourceProperty.Name] as JObject;
                    if (targetSubObject != null)
                    {
                        if (!ArePropertiesIncluded(targetSubObject, sourceSubObject))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        // Regex-based approach to converting hexcodes to have leading '#', handling various cases including optional opacity value
        public static string AddHashToColors(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            else if (text.Contains(","))
            {
                // Split the string into pairs
                string[] pairs = text.Split(',');

                for (int i = 0; i < pairs.Length; i++)
                {
                    // Split each pair into name and hex value
                    string[] keyValue = pairs[i].Split(':');
                    if (keyValue.Length == 2)
                    {
                        string name = keyValue[0].Trim();
                        string hexValue = keyValue[1].Trim();

                        // Check if the hex value matches the pattern without '#' and add it if necessary
                        if (Regex.IsMatch(hexValue, hexPatternWithoutHash))
                        {
                            pairs[i] = name + ":#" + hexValue;
                        }
                        // Check if the hex value matches the pattern with '##' and replace with single '#'
                        else if (Regex.IsMatch(hexValue, hexPatternWithHash))
                        {
                            pairs[i] = name + ":" + hexValue.Replace("##", "#");
                        }
                    }
                }

                // Join the pairs back together
                return string.Join(", ", pairs);
            }
            else
            {
                if (Regex.IsMatch(text, hexPatternWithoutHash))
                {
                    return "#" + text;
                }
                else if (Regex.IsMatch(text, hexPatternWithHash))
                {
                    return text.Replace("##", "#");
                }
                else
                {
                    return text;
                }
            }
        }
    }
}
