using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Tool class to handle label settings from plugin and PI, especially 
    /// the delayed save feature since the PI updates quite frequently.
    /// </summary>
    internal sealed class SettingsTools : IDisposable
    {
        private readonly string contextId;
        private readonly string caller;

        private object                    settings;
        private JObject                   lastPiSettings;
        private HashSet<string>           delayedSaveJsonNames;

        private readonly Dictionary<string, PropertyInfo> jsonNameToProperty;

        private bool pendingSave = false;
        private bool disposed    = false;

        /// <summary>
        /// Reflection runs once here, so lookups during frequent PI updates stay cheap.
        /// </summary>
        internal SettingsTools(object _settingsObject, string _contextID, string _caller)
        {
            contextId = _contextID;
            caller    = _caller;
            settings  = _settingsObject;

            // Cache properties and JSON names once at construction
            var props = _settingsObject.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            // Only public instance properties with a non-empty JsonProperty name can be set by
            // name. ToDictionary throws if two properties share the same JSON name.
            jsonNameToProperty = props
                .Select(p => new
                {
                    Prop     = p,
                    JsonName = p.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName
                })
                .Where(x => !string.IsNullOrEmpty(x.JsonName))
                .ToDictionary(x => x.JsonName!, x => x.Prop, StringComparer.Ordinal);

            // Mark members with DelayedSaveAttribute
            delayedSaveJsonNames = props
                .Where(p => Attribute.IsDefined(p, typeof(DelayedSaveAttribute)))
                .Select(p => p.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName)
                .Where(n => !string.IsNullOrEmpty(n))
                .ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns the top-level properties that are new or differ from the previous call. A
        /// property missing from newSettings is never reported as changed. delayedSave is true only
        /// when a changed property is marked DelayedSave.
        /// </summary>
        internal List<JProperty> EnumerateChangedProperties(JObject newSettings, out bool delayedSave)
        {
            delayedSave = false;

            // The first call reports every property but never asks for a delayed save. It also
            // clears any pending flag.
            if (lastPiSettings == null)
            {
                //
                // No "lastPiSettings" means this is the first update received. 
                // DeepClone means that all properties are new compared to null
                //
                lastPiSettings = (JObject)newSettings.DeepClone();

                Log("First receive, all properties are new.");

                pendingSave = false;

                return newSettings.Properties().ToList();
            }
            else
            {
                //
                // There are updates, get what has changed since the previous update.
                //
                List<JProperty> changedProps = new();

                foreach (var prop in newSettings.Properties())
                {
                    // DeepEquals compares nested objects and arrays by value, not by reference.
                    if (!lastPiSettings.TryGetValue(prop.Name, out var oldToken) ||
                        !JToken.DeepEquals(oldToken, prop.Value))
                    {
                        changedProps.Add(prop);
                    }
                }

                delayedSave = changedProps.Any(p => delayedSaveJsonNames.Contains(p.Name));

                // Store the settings we just received for the next compare
                lastPiSettings = (JObject)newSettings.DeepClone();
                // This only sets a flag. The owner must poll PendingSave() and do the actual save.
                if (delayedSave)
                    StartSaveThread();

                Log(GetLogText(changedProps, delayedSave));

                return changedProps;
            }
        }

        /// <summary>
        /// Handle settings from property inspector, but allow an empty value for the setting (needed for TEXT SAY setting). 
        /// </summary>
        public bool HandleSettingAllowEmpty(string jsonPropertyName, string newValue, out object oldValue)
        {
            // An empty or null value passes the first check here, so a string property can be
            // cleared.
            return HandleSetting(jsonPropertyName, newValue, out oldValue, true);
        }

        /// <summary>
        /// Handle settings from property inspector
        /// </summary>
        public bool HandleSetting(string jsonPropertyName, string newValue, out object oldValue, bool allowEmpty = false)
        {
            oldValue = null;

            // Without allowEmpty, an empty value is ignored and reported as "no change".
            if (string.IsNullOrEmpty(newValue) && !allowEmpty)
                return false;

            // The name must match a JsonProperty name exactly, including case, because the lookup
            // is ordinal.
            if (!jsonNameToProperty.TryGetValue(jsonPropertyName, out var prop))
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN,
                                                  $"{caller}:ReceivedSettings [{contextId} {jsonPropertyName} not found]");

                return false;
            }

            // oldValue is the boxed value read before conversion. It is returned even when the
            // method later returns false because of a failed conversion or an equal value.
            oldValue = prop.GetValue(settings);

            // Convert string from PI to the right type
            object typedValue;
            // A bool or int text that does not parse falls through to Convert.ChangeType, which
            // throws. Bad bool? or int? text makes Parse throw. In all of these cases the catch
            // returns false and the setting is left untouched.
            try
            {
                var propType = prop.PropertyType;

                // Common cases without TypeConverter/JsonConvert
                if (propType == typeof(string))
                    typedValue = newValue;
                else if (propType == typeof(bool) && bool.TryParse(newValue, out var b))
                    typedValue = b;
                else if (propType == typeof(bool?))
                    typedValue = string.IsNullOrEmpty(newValue) ? (bool?)null : bool.Parse(newValue);
                else if (propType == typeof(int) && int.TryParse(newValue, out var i))
                    typedValue = i;
                else if (propType == typeof(int?))
                    typedValue = string.IsNullOrEmpty(newValue) ? (int?)null : int.Parse(newValue);
                else
                    // Fallback; will be slower
                    typedValue = Convert.ChangeType(newValue, propType);
            }
            catch
            {
                return false;
            }

            // Avoid accidental assignment and avoid unnecessary logging
            bool same = (oldValue == null && typedValue == null) ||
                        (oldValue != null && oldValue.Equals(typedValue));

            // Values are compared as boxed objects. An int 5 equals a parsed "5", so re-sending
            // the same value returns false.
            if (same)
                return false;

            // Logs the raw PI string rather than the converted value.
            Log($"{prop.Name}({jsonPropertyName}): '{oldValue}' => '{newValue}'");

            prop.SetValue(settings, typedValue);

            return true;
        }

        internal void StartSaveThread()
        {
            pendingSave = true;
        }

        /// <summary>
        /// Reads the flag and clears it, so only the first caller after a delayed change sees true.
        /// </summary>
        internal bool PendingSave()
        {
            bool returnValue = pendingSave;
            pendingSave = false;
            return returnValue;
        }

        /// <summary>
        /// Creates log text of changed properties
        /// </summary>
        private string GetLogText(List<JProperty> changedProps, bool delayedSave)
        {
            if (changedProps.Count == 0)
                return "No changed properties";

            // At most 10 names are logged. For example, 13 changes log 10 names plus " (+3 more)".
            var names = changedProps.Select(p => p.Name).Take(10).ToList();
            string extra = changedProps.Count > 10 ? $" (+{changedProps.Count - 10} more)" : string.Empty;

            return $"ChangedProps={changedProps.Count} Names=({string.Join(", ", names)}){extra}, DelayedSave={delayedSave}";
        }

        /// <summary>
        /// Helper to log only when needed
        /// </summary>
        private void Log(string text)
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG,
                                              $"{caller}:ReceivedSettings [{contextId} {text}]");
        }

        /// <summary>Release resources should the user call.</summary>
        internal bool MyDispose()
        {
            if (disposed)
                return false;

            // Reads the pending flag before disposing, so the caller can still save once. Calling
            // again after disposal returns false.
            bool returnValue = PendingSave();

            Dispose();

            return returnValue;
        }

        /// <summary>Release resources should the framework call.</summary>
        public void Dispose()
        {
            if (disposed)
                return;

            // After this, settings is null and the lookup table is empty. Any later HandleSetting
            // call therefore returns false as "not found".
            settings             = null;
            lastPiSettings       = null;
            delayedSaveJsonNames = null;
            jsonNameToProperty.Clear();

            disposed = true;
            GC.SuppressFinalize(this);
        }
    }
}
