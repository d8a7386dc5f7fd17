using System;
using System.Collections.Generic;
using System.Linq;
using DisplayController.Dial.LayoutItems;
using DisplayController.Dial.LayoutItems.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeck_Midi.Script;

namespace StreamDeck_Midi
{
    static class LayoutFileController
    {
        public static List<LayoutFile> Items = new List<LayoutFile>();
        private static DateTime latestEvent = DateTime.MinValue;
        private static object usageLock = new object();
        /// <summary>
        /// Shared instance returned for empty text, so callers get the same JObject each time.
        /// </summary>
        public static JObject DisabledJson = JObject.Parse($"{{ enabled: false }}");

        /// <summary>
        /// Each context is attached to at most one file at a time: any previous attachment is
        /// dropped first, even when the new path is empty. Files are cached once per full path and
        /// shared by all contexts that use them.
        /// </summary>
        public static List<LayoutObject> AttachToLayoutFile(string contextID, string fullPath, LayoutFile.FileChanged changedEvent)
        {
            lock (usageLock)
            {
                DetachFromPreviousFile(contextID, changedEvent);
                if (string.IsNullOrWhiteSpace(fullPath))
                {
                    return new List<LayoutObject>();
                }
                // Path matching is an exact, case-sensitive string comparison.
                LayoutFile item = Items.Where(t => t.FullPath == fullPath)?.FirstOrDefault();
                if (item == null)
                {
                    item = new LayoutFile(fullPath);
                    Items.Add(item);
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG,
                        $"LayoutFileCtrl:AttachToLayoutFile [{contextID} File '{fullPath}' added to Layout file cache, {item.LayoutObjects.Count} objects]");
                }
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG,
                    $"LayoutFileCtrl:AttachToLayoutFile [{contextID} Attached to layout file '{fullPath}']");
                item.Attach(contextID, changedEvent);
                return item.LayoutObjects;
            }
        }

        private static void DetachFromPreviousFile(string contextID, LayoutFile.FileChanged changedEvent)
        {
            lock (usageLock)
            {
                // Only the first file that lists this context is detached; the attach rule keeps a
                // context in at most one file.
                LayoutFile item = Items.Where(t => t.Subscribers.Contains(contextID))?.FirstOrDefault();
                if (item != null)
                {
                    item.Detach(contextID, changedEvent);
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG,
                        $"LayoutFileCtrl:DetachFromPrevFile [{contextID} Detached from layout file '{item.FullPath}']");
                }
            }
        }

        public static void DetachFromLayoutFile(string contextID, string fullPath, LayoutFile.FileChanged changedEvent)
        {
            lock (usageLock)
            {
                LayoutFile item = Items.Where(t => t.FullPath == fullPath)?.FirstOrDefault();
                if (item != null)
                {
                    item.Detach(contextID, changedEvent);
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG,
                        $"LayoutFileCtrl:DetachFromLayoutFile [{contextID} Detached from layout file '{item.FullPath}']");
                }
            }
        }

        public static bool LayoutFileFoundOK(string layoutFilePath)
        {
            lock (usageLock)
            {
                LayoutFile item = Items.Where(t => t.FullPath == layoutFilePath)?.FirstOrDefault();
                // True only when the file is cached, was found and passed verification. An unknown
                // path returns false.
                return item?.IsFound == true && item?.IsVerifiedOK == true;
            }
        }

        public static LayoutFile GetLayoutFileItem(string layoutFilePath)
        {
            lock (usageLock)
            {
                return Items.Where(t => t.FullPath == layoutFilePath)?.FirstOrDefault();
            }
        }

        public static List<LayoutObject> GetLayoutObjects(string layoutFilePath)
        {
            // Reads Items under usageLock.
            LayoutFile item;
            lock (usageLock)
            {
                item = Items.Where(t => t.FullPath == layoutFilePath)?.FirstOrDefault();
            }
            if (item != null)
            {
                return item.LayoutObjects;
            }
            return new List<LayoutObject>();
        }

        /// <summary>
        /// Returns the object for the variables that are in use
        /// </summary>
        public static List<LayoutObject> GetCustomLayoutVariables(string contextID, string layoutFilePath, List<LayoutObject> layoutObjectsToResetAtNextShow)
        {
            List<LayoutObject> result = new List<LayoutObject>();
            if (string.IsNullOrEmpty(layoutFilePath))
                return result;
            try
            {
                List<LayoutObject> fileLayoutObjects = GetLayoutObjects(layoutFilePath);
                if (fileLayoutObjects.Count == 0)
                    return result;
                // Order matters: the main variable is applied first and dotted variables after, so
                // a dotted "value" overrides the main value. Font sizing runs last so it sees the
                // final text.
                foreach (LayoutObject fileLayoutObject in fileLayoutObjects)
                {
                    GetMainVariable(contextID, result, fileLayoutObjects, fileLayoutObject, layoutObjectsToResetAtNextShow);
                    GetDottedVariables(contextID, result, fileLayoutObjects, fileLayoutObject, layoutObjectsToResetAtNextShow);
                    CalculateFontSizeIfNecessary(contextID, fileLayoutObject, result, fileLayoutObjects, layoutObjectsToResetAtNextShow);
                }
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2 && result.Count > 0)
                {
                    System.Text.StringBuilder properties = new System.Text.StringBuilder();
                    foreach (LayoutObject resultItem in result) properties.Append($"{resultItem})|");
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG,
                       $"LayoutFileCtrl:GetCustomLayoutVars [{contextID} LayoutVariables: {properties.ToString().Trim('|')}]");
                }
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR,
                  $"LayoutFileCtrl:GetCustomLayoutVars [{contextID} Exception: {ex}]");
            }
            return result;
        }

        /// <summary>
        /// Main variable is the object name, and its whole value is used
        /// </summary>
        /// <returns>True: The variable has been reset</returns>
        private static bool GetMainVariable(string contextID, List<LayoutObject> result, List<LayoutObject> fileLayoutObjects, LayoutObject fileLayoutObject, List<LayoutObject> layoutObjectsToResetAtNextShow)
        {
            bool hasBeenChanged = false;
            // A missing variable returns null and leaves the object untouched, which is different
            // from an explicit none.
            string value = VariableController.GetVariableValueIfExists(contextID, fileLayoutObject.Key)?.ToString().Trim();
            if (value is null)
                return hasBeenChanged;

            // "none" or "#none#" (any case) clears the displayed value to an empty string instead
            // of leaving the layout default.
            if (IsNone(value))
            {
                AddProperty(contextID, result, fileLayoutObject.Key, string.Empty, "value", fileLayoutObjects);
            }
            else if (IsReset(value))
            {
                LayoutObject deletedObject = DeleteAllVariablesForObject(contextID, fileLayoutObject.Key);
                if (deletedObject != null)
                {
                    hasBeenChanged = true;
                    deletedObject.ItemType = fileLayoutObject.ItemType;
                    foreach (var deletedObjectLayoutProperty in deletedObject.LayoutProperties)
                    {
                        var resetToProperty = fileLayoutObject.LayoutProperties.Where(z => z.Key == deletedObjectLayoutProperty.Key)?.FirstOrDefault();
                        if (resetToProperty != null && resetToProperty.Value != value)
                        {
                            AddProperty(contextID, result, fileLayoutObject.Key, resetToProperty.Value, deletedObjectLayoutProperty.Key, fileLayoutObjects);
                        }
                    }
                    layoutObjectsToResetAtNextShow.Add(deletedObject);
                }
            }
            else
            {
                // Main variable is the value
                if (fileLayoutObject.ItemType == "pixmap")
                {
                    Script_Action scriptObject = new Script_Action();
                    string image = scriptObject.ReplaceReferences(contextID, value, scriptObject, null);
                    image = Tools.ReplaceKnownPaths(image);
                    image = Tools.FixSeparators(image);
                    image = Script_Action.StripDoubleHash(image);
                    AddProperty(contextID, result, fileLayoutObject.Key, image, "value", fileLayoutObjects);
                }
                else
                {
                    AddProperty(contextID, result, fileLayoutObject.Key, value, "value", fileLayoutObjects);
                }
            }
            return hasBeenChanged;
        }

        /// <summary>
        /// If there are predefined variables using the XX.YY syntax, these will be what we are looking for
        /// </summary>
        /// <returns>True: The variable has been reset</returns>
        private static bool GetDottedVariables(string contextID, List<LayoutObject> result, List<LayoutObject> fileLayoutObjects, LayoutObject fileLayoutObject, List<LayoutObject> layoutObjectsToResetAtNextShow)
        {
            bool hasBeenChanged = false;
            List<ExtendedVariableItem> extendedVariables = VariableController.GetExtendedVariables(contextID, fileLayoutObject.Key);
            if (extendedVariables == null || extendedVariables.Count == 0)
                return false;
            foreach (ExtendedVariableItem item in extendedVariables)
            {
                if (IsNone(item.Value))
                {
                    AddProperty(contextID, result, fileLayoutObject.Key, string.Empty, item.PropertyName, fileLayoutObjects);
                    continue;
                }

                // A dotted reset removes only that single "Variable.Property" entry and restores
                // that property from the layout file.
                if (IsReset(item.Value))
                {
                    // RESET statement, reset to value from the profile
                    hasBeenChanged = true;
                    LayoutObject deletedObject = DeleteDottedVariable(contextID, item);
                    deletedObject.ItemType = fileLayoutObject.ItemType;
                    foreach (var deletedObjectLayoutProperty in deletedObject?.LayoutProperties)
                    {
                        var resetToProperty = fileLayoutObject.LayoutProperties.Where(z => z.Key == deletedObjectLayoutProperty.Key)?.FirstOrDefault();
                        if (resetToProperty != null && resetToProperty.Value != deletedObjectLayoutProperty.Value)
                        {
                            AddProperty(contextID, result, fileLayoutObject.Key, resetToProperty.Value, deletedObjectLayoutProperty.Key, fileLayoutObjects);
                        }
                    }
                    layoutObjectsToResetAtNextShow.Add(deletedObject);
                }
                else
                {
                    string its = item.Value.ToString();
                    if (fileLayoutObject.ItemType == "pixmap" && item.PropertyName == "value")
                    {
                        Script_Action scriptObject = new Script_Action();
                        its = scriptObject.ReplaceReferences(contextID, its, scriptObject, null);
                        its = Script_Action.StripDoubleHash(its);

                        // For dotted image values, path expansion is applied only when the value
                        // is a disk path, so other image sources pass through unchanged.
                        if (Throttler.ImageThrottler.IsHardDiskPath(its))
                        {
                            its = Tools.ReplaceKnownPaths(its);
                            its = Tools.FixSeparators(its);
                        }
                    }
                    AddProperty(contextID, result, fileLayoutObject.Key, its, item.PropertyName, fileLayoutObjects);
                }
            }
            return hasBeenChanged;
        }

        /// <summary>
        /// Calculate and add a font size parameter if the text is too long to fit in its box
        /// </summary>
        private static void CalculateFontSizeIfNecessary(string contextID, LayoutObject fileLayoutObject, List<LayoutObject> result,
            List<LayoutObject> fileLayoutObjects, List<LayoutObject> layoutObjectsToResetAtNextShow)
        {
            // Only text objects get sizing, and only when the user set a non-empty value and
            // neither "font" nor "fontsize" was given, so an explicit size is never overridden.
            if (fileLayoutObject.ItemType != "text")
                return;

            LayoutObject resultLayoutObject = result.FirstOrDefault(x => x.Key == fileLayoutObject.Key);

            if (resultLayoutObject == null)
                return;

            if (resultLayoutObject.LayoutProperties.Any(x => x.Key == "font" || x.Key == "fontsize"))
                return;
            if (!resultLayoutObject.LayoutProperties.Any(x => x.Key == "value"))
                return;

            string nextTextValue = resultLayoutObject.LayoutProperties.FirstOrDefault(x => x.Key == "value")?.Value;
            if (string.IsNullOrEmpty(nextTextValue))
                return;

            // 25 and 12 are passed as the size bounds for the fit calculation.
            int fontSize = DisplayController.Tools.GetAdjustedFontSizeForDial(contextID, nextTextValue, resultLayoutObject.Rect, 25, 12);
            AddProperty(contextID, result, fileLayoutObject.Key, fontSize.ToString(), "fontsize", fileLayoutObjects);
        }

        #region Private methods

        private static bool IsNone(string value)
        {
            return value.ToLower() == "#none#" || value.ToLower() == "none";
        }

        private static bool IsReset(string value)
        {
            return value.ToLower() == "#reset#" || value.ToLower() == "reset";
        }

        private static string EnsureNoIllegalJSONCharacters(string value)
        {
            // Layout version v4 cannot contain certain characters that aren't supported by JSON
            return value.Replace("\\", "/").Replace("{", "(").Replace("}", ")");
        }

        /// <summary>
        /// Deletes a dotted variable like XX.YY
        /// </summary>
        private static LayoutObject DeleteDottedVariable(string contextID, ExtendedVariableItem item)
        {
            return VariableController.DeleteVariable(contextID, contextID, item.VariableName + "." + item.PropertyName);
        }

        /// <summary>
        /// Deletes all the dotted variables that are associated with an object
        /// </summary>
        /// <param name="key">The object key to delete</param>
        private static LayoutObject DeleteAllVariablesForObject(string contextID, string key)
        {
            // Both the dotted and the plain variables are deleted. If both exist, the dotted
            // result is returned.
            LayoutObject resultdoted = VariableController.DeleteAllDottedVariables(contextID, contextID, key);
            LayoutObject resultnodoted = VariableController.DeleteVariable(contextID, contextID, key);
            return resultdoted ?? resultnodoted;
        }

        /// <summary>
        /// Merges one property into the result list, creating the result object for objectName the
        /// first time it is seen and copying type and size from the file's object (size 0 when that
        /// object is absent). If the property already exists its value is overwritten, so when a
        /// property is set more than once in one pass, the last write wins.
        /// </summary>
        public static void AddProperty(string contextID, List<LayoutObject> result, string objectName, string propertyValue, string propertyName, List<LayoutObject> layoutObjects)
        {
            // The value is sanitized before use: backslashes become slashes and braces become
            // parentheses, so a path like "C:\img\a.png" is stored as "C:/img/a.png".
            string orgPropValue = EnsureNoIllegalJSONCharacters(propertyValue);
            LayoutObject originalLayoutObject = layoutObjects.FirstOrDefault(x => x.Key == objectName);
            LayoutObject resultLayoutObject = result.FirstOrDefault(x => x.Key == objectName);

            if (resultLayoutObject == null)
            {
                resultLayoutObject = new LayoutObject(objectName);
                resultLayoutObject.ItemType = originalLayoutObject?.ItemType;
                resultLayoutObject.Width = originalLayoutObject?.Width ?? 0;
                resultLayoutObject.Height = originalLayoutObject?.Height ?? 0;
                result.Add(resultLayoutObject);
            }
            layoutProperty resultLayoutObjectLayoutProperty = resultLayoutObject.LayoutProperties.FirstOrDefault(x => x.Key == propertyName);
            if (resultLayoutObjectLayoutProperty != null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG,
                    $"LayoutFileCtrl:AddProperty [{contextID} Changing property for layout property '{objectName}.{propertyName}', Value = '{resultLayoutObjectLayoutProperty.Value}' => '{orgPropValue}']");
                resultLayoutObjectLayoutProperty.Value = orgPropValue;
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG,
                    $"LayoutFileCtrl:AddProperty [{contextID} Creating property for layout property '{objectName}.{propertyName}', Value = '{orgPropValue}']");
                // ItemType, Width and Height are refreshed here again, so an object made earlier
                // without a matching file object still picks up its type once a later call finds
                // one.
                layoutProperty property = layoutProperty.GetItemObject(propertyName);
                property.Value = orgPropValue;
                resultLayoutObject.ItemType = originalLayoutObject?.ItemType;
                resultLayoutObject.Width = originalLayoutObject?.Width ?? 0;
                resultLayoutObject.Height = originalLayoutObject?.Height ?? 0;

                resultLayoutObject.LayoutProperties.Add(property);
            }
        }
        #endregion

        #region StreamDeck Data handling

        /// <summary>
        /// An 8-digit color with alpha such as "#RRGGBBAA" (9 chars) sends its last two hex digits
        /// as opacity, e.g. "80" gives 128/255 = 0.502, and only the first 7 chars go out as the
        /// color. Any other length keeps full opacity, and an empty or whitespace color gives
        /// background '' with opacity 1.0.
        /// </summary>
        public static JObject GetTextBackgroundJson(string hexColor)
        {
            string hexFourteen = string.IsNullOrWhiteSpace(hexColor) ? string.Empty : hexColor;
            int alpha = 0xff;
            if (hexFourteen.Length == 9)
                alpha = int.Parse(hexFourteen.Substring(hexFourteen.Length - 2), System.Globalization.NumberStyles.HexNumber);
            double opacity = System.Convert.ToDouble(alpha) / 255.0;
            string json = "{ enabled: true, background: '" +
                (hexFourteen.Length > 7 ? hexFourteen.Substring(0, 7) : hexFourteen) +
                "', opacity: " + opacity.ToString("0.0###").Replace(",", ".") + " }";

            return JObject.Parse(json);
        }

        public static JObject GetTextJson(string text)
        {
            if (string.IsNullOrEmpty(text))
                return DisabledJson;
            // JsonConvert.ToString with a single-quote delimiter escapes quotes and backslashes in
            // the text, so user text cannot break the JSON being parsed.
            return JObject.Parse($"{{ enabled: true, value: {JsonConvert.ToString(text, '\'')}}}");
        }

        /// <summary>
        /// Maps luminance 0..255 onto font weight 300..600: luminance 128 gives 300 +
        /// round(128/256*300) = 300 + 150 = 450, and 255 gives 300 + 299 = 599, so 600 is never
        /// reached.
        /// </summary>
        public static JObject GetTextJson(string val, string hexColor, double luminance, int? fontsize = null)
        {
            // luminance 0 to 255. StreamDeck => font weight 300 to 600. 
            int fontWeight = 300 + (System.Convert.ToInt32(luminance / 256.0 * 300.0));
            if (fontsize != null)
                return JObject.Parse($"{{ enabled: true, value: {JsonConvert.ToString(val, '\'')},  color: '{hexColor}', font: {{ weight: {fontWeight.ToString()}, size: {fontsize.Value.ToString()}}} }}");
            else
                return JObject.Parse($"{{ enabled: true, value: {JsonConvert.ToString(val, '\'')},  color: '{hexColor}', font: {{ weight: {fontWeight.ToString()}}} }}");
        }

        public static JObject GetBarJson(string val)
        {
            return JObject.Parse($"{{ enabled: true, value: {JsonConvert.ToString(val, '\'')}}}");
        }

        public static JObject GetImageJson(string image)
        {
            return JObject.Parse($"{{ enabled: true, value: {JsonConvert.ToString(image, '\'')}}}");
        }
        #endregion
        #region Cleanup
        /// <summary>
        /// Disposes every cached file and empties the cache. Later attaches reload files from disk.
        /// </summary>
        public static void CleanUp()
        {
            lock (usageLock)
            {
                foreach (LayoutFile key in Items)
                {
                    key.Dispose();
                }
                Items.Clear();
            }

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"LayoutFileCtrl:CleanUp");
        }


        #endregion
    }
}
