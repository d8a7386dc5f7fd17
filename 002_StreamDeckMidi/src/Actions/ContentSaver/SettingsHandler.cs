using BarRaider.SdTools;
using BarRaider.SdTools.Wrappers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeckLogger;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace StreamDeck_Midi.Actions.ContentSaver
{
    /// <summary>
    /// Base class for an action's stored settings. Public properties carrying a JsonProperty name
    /// are found by reflection, so a subclass only needs attributes to take part in change
    /// handling, aliasing and save control.
    /// </summary>
    public class SettingsHandler
    {
        [JsonIgnore]
        public bool ChangeMade { get; set; }
        [JsonIgnore]
        public string contextId { get; set; }
        [JsonIgnore] 
        public bool delayedSave = false;
        [JsonIgnore]
        public bool updateButtonItem = false;
        [JsonIgnore]
        public bool pendingSave = false;

        [JsonIgnore]
        private readonly Dictionary<string, PropertyInfo> jsonNameToProperty;
        [JsonIgnore]
        private HashSet<string> delayedSaveJsonNames;
        [JsonIgnore]
        private HashSet<string> canBeEmptyJsonNames;
        [JsonIgnore]
        private HashSet<string> updateButtonItemJsonNames;
        [JsonIgnore]
        private readonly Dictionary<string, string> aliasToCanonical;
        [JsonIgnore]
        private readonly Dictionary<string, List<string>> canonicalToAliases;
        private bool disposedValue;
        [JsonIgnore]
        private readonly List<SavedItem> savedItems = new List<SavedItem>();

        internal SettingsHandler()
        {
            var props = this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // The JSON name is the key used everywhere below. Properties without one are ignored,
            // and two properties with the same JSON name make ToDictionary throw in the
            // constructor.
            jsonNameToProperty = props.Select(p => new
            {
                Prop = p,
                JsonName = p.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName
            })
            .Where(x => !string.IsNullOrEmpty(x.JsonName))
            .ToDictionary(x => x.JsonName!, x => x.Prop, StringComparer.Ordinal);

            // These three sets hold JSON names, not property names, because they are matched
            // against incoming JSON property names in EnumerateChangedProperties.
            delayedSaveJsonNames = props.Where(p => Attribute.IsDefined(p, typeof(DelayedSaveAttribute))).Select(p => p.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName).Where(n => !string.IsNullOrEmpty(n)).Cast<string>().ToHashSet(StringComparer.Ordinal);
            canBeEmptyJsonNames = props.Where(p => Attribute.IsDefined(p, typeof(CanBeEmptyAttribute))).Select(p => p.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName).Where(n => !string.IsNullOrEmpty(n)).Cast<string>().ToHashSet(StringComparer.Ordinal);
            updateButtonItemJsonNames = props.Where(p => Attribute.IsDefined(p, typeof(UpdateButtonItemAttribute))).Select(p => p.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName).Where(n => !string.IsNullOrEmpty(n)).Cast<string>().ToHashSet(StringComparer.Ordinal);

            // Maps an alias property's JSON name to its canonical name, ignoring case. A JSON name
            // that differs from another only by case throws here.
            aliasToCanonical = this.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => new
            {
                Alias = p.GetCustomAttribute<AliasToAttribute>()?.CanonicalName,
                JsonName = p.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName
            })
            .Where(x => !string.IsNullOrEmpty(x.Alias) && !string.IsNullOrEmpty(x.JsonName))
            .ToDictionary(x => x.JsonName!, x => x.Alias, StringComparer.OrdinalIgnoreCase);

            // Reverse: canonical → alias names
            canonicalToAliases = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in aliasToCanonical)
            {
                if (!canonicalToAliases.TryGetValue(kv.Value, out var list))
                    canonicalToAliases[kv.Value] = list = new List<string>();
                list.Add(kv.Key);
            }

            // Every JSON name that is not already a canonical target maps to itself, so the lookup
            // in HandleSetting always yields at least the name itself.
            foreach (var prop in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                string canonical = prop.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName;
                if (!string.IsNullOrEmpty(canonical) && !canonicalToAliases.ContainsKey(canonical))
                    canonicalToAliases[canonical] = new List<string> { canonical };
            }
        }

        /// <summary>
        /// Equality used to decide whether an incoming setting really changed. A stored 5 and an
        /// incoming "5" count as equal, so editor values sent as strings do not mark everything as
        /// changed.
        /// </summary>
        private static bool SameJsonTypeAndValue(JToken? a, JToken? b)
        {
            if (a == null && b == null)
                return true;
            if (a == null || b == null)
                return false;

            if (a is JValue av && b is JValue bv)
            {
                if (Equals(av.Value, bv.Value))
                    return true;

                // Coerce an incoming string to the stored value's CLR type and compare by value.
                if (av.Value is not string &&
                    bv.Value is string s &&
                    av.Value != null && TryConvertStringToType(s, av.Value.GetType(), out var converted) &&
                    Equals(av.Value, converted))
                {
                    return true;
                }
            }

            // Past this point the string coercion has failed or does not apply, so differing JSON
            // types mean different values.
            if (a.Type != b.Type)
                return false;

            // Fast path for primitives
            if (a is JValue jvA && b is JValue jvB)
                return Equals(jvA.Value, jvB.Value);

            // Deep compare objects and arrays
            return JToken.DeepEquals(a, b);
        }

        /// <summary>
        /// Attempts to coerce a string to the target CLR type using Convert.ChangeType,
        /// Enum.Parse, or a no-op when target is string. Returns false on any failure;
        /// the caller should still rely on object.Equals as a pure-equality short-circuit
        /// before checking this.
        /// </summary>
        private static bool TryConvertStringToType(string value, Type targetType, out object? converted)
        {
            converted = null;
            try
            {
                if (targetType == typeof(string))
                {
                    converted = value;
                    return true;
                }
                // Nullable targets are unwrapped, because ChangeType cannot convert to Nullable<T>
                // directly.
                targetType = Nullable.GetUnderlyingType(targetType) ?? targetType;
                if (targetType.IsEnum)
                {
                    converted = Enum.Parse(targetType, value, ignoreCase: true);
                    return true;
                }
                // Invariant culture keeps "1.5" parsing the same on every machine locale.
                converted = Convert.ChangeType(value, targetType, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies one editor value to the property with this JSON name, or to the property its
        /// alias points to, and to every alias of it. Returns true only when the stored value
        /// changed. On false, oldValue holds the current value if the property was found.
        /// </summary>
        public bool HandleSetting(string? jsonPropertyName, string newValue, out object? oldValue)
        {
            // The caller's class and method are used only to tag log lines.
            var stack = new System.Diagnostics.StackTrace();
            var frame = stack?.GetFrame(1);
            string? callingClassName = frame?.GetMethod()?.DeclaringType?.Name?.Replace("PluginAction", "") ?? string.Empty;
            string? callingMethod = frame?.GetMethod()?.Name ?? string.Empty;

            oldValue = null;
            object? objNewValue = null;

            if (newValue == null)
                newValue = string.Empty;

            // Resolve alias → canonical name
            string canonical = aliasToCanonical.TryGetValue(jsonPropertyName, out var c)
                ? c
                : jsonPropertyName;
            // When the canonical name has no entry, the list holds just that name.
            List<string> names = canonicalToAliases.TryGetValue(canonical, out var list)
                ? list
                : new List<string> { canonical };

            Type type = GetType();
            PropertyInfo? prop = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(x => (x.GetCustomAttribute(typeof(JsonPropertyAttribute)) as JsonPropertyAttribute)?.PropertyName == canonical);
            if (prop != null)
            {
                // A null stored value is reported as an empty string.
                oldValue = prop.GetValue(this) ?? string.Empty;
                bool attrValue = prop.GetCustomAttribute<CanBeEmptyAttribute>() != null;

                // An empty value is refused unless the property is marked CanBeEmpty, so a cleared
                // editor field keeps the old setting.
                if (string.IsNullOrEmpty(newValue) && !attrValue)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"{callingClassName}:{callingMethod} [{contextId} {prop.Name}({jsonPropertyName}): Not allowed to be empty, keeping old value '{(oldValue as string)?.OnOneRow() ?? oldValue?.ToString()}']");
                    return false;
                }

                try
                {
                    // A bool or int that does not parse is refused, so the old value is kept.
                    if (prop.PropertyType == typeof(bool))
                    {
                        if (bool.TryParse(newValue, out var v)) objNewValue = v;
                        else return false;
                    }
                    else if (prop.PropertyType == typeof(bool?))
                    {
                        if (string.IsNullOrEmpty(newValue)) objNewValue = null;
                        else if (bool.TryParse(newValue, out var v)) objNewValue = v;
                        else return false;
                    }
                    else if (prop.PropertyType == typeof(int))
                    {
                        if (int.TryParse(newValue, out var v)) objNewValue = v;
                        else return false;
                    }
                    else if (prop.PropertyType == typeof(int?))
                    {
                        if (string.IsNullOrEmpty(newValue)) objNewValue = null;
                        else if (int.TryParse(newValue, out var v)) objNewValue = v;
                        else return false;
                    }
                    else if (prop.PropertyType == typeof(string))
                    {
                        objNewValue = newValue;
                    }
                    else
                    {
                        // Other types, including enums and nullables, use the invariant culture,
                        // as the comparison does.
                        if (!TryConvertStringToType(newValue, prop.PropertyType, out objNewValue))
                            return false;
                    }
                }
                catch
                {
                    return false;
                }

                // Equals on the boxed old value, so 5 and 5 compare equal, but an int and a long
                // do not.
                bool valueEqual = (oldValue == null && objNewValue == null) || (oldValue != null && oldValue.Equals(objNewValue));
                if (!valueEqual)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"{callingClassName}:{callingMethod} [{contextId} {prop.Name}({jsonPropertyName}): '{(oldValue as string)?.OnOneRow() ?? oldValue?.ToString()}' => '{newValue?.OnOneRow() ?? newValue.ToString()}']");

                    // A single value is written to every property sharing the canonical name, so
                    // aliases never drift apart.
                    List<PropertyInfo> propsToSet = new List<PropertyInfo>();
                    propsToSet.Add(prop);

                    // 1. Add the property for each name mapped to the canonical name
                    foreach (var name in names)
                    {
                        PropertyInfo? p = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                              .FirstOrDefault(x => (x.GetCustomAttribute(typeof(JsonPropertyAttribute)) as JsonPropertyAttribute)?.PropertyName == name);
                        if (p != null) propsToSet.Add(p);
                    }

                    // 2. Add all other properties in the class that share the same Canonical Name
                    foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    {
                        var alias = p.GetCustomAttribute<AliasToAttribute>();
                        var jsonAtt = p.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName;

                        // If this property points to our target canonical name and we haven't added it already
                        if (alias != null && alias.CanonicalName == canonical && jsonAtt != null && !names.Contains(jsonAtt))
                        {
                            propsToSet.Add(p);
                        }
                    }

                    // 3. Apply the new value to all discovered matching properties (preventing duplicates)
                    foreach (var p in propsToSet.Distinct())
                    {
                        p.SetValue(this, objNewValue);
                    }

                    this.ChangeMade = true;
                    return true;
                }
            }
            else
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"{callingClassName}:{callingMethod} [{contextId} {jsonPropertyName} not found]");
            }

            return false;
        }

        /// <summary>
        /// Returns the incoming properties whose value differs from the current serialized
        /// settings, or whose name is unknown. It also sets delayedSave, pendingSave and
        /// updateButtonItem for the caller.
        /// </summary>
        internal List<JProperty> EnumerateChangedProperties(JObject newSettings)
        {
            var stack = new System.Diagnostics.StackTrace();
            var frame = stack?.GetFrame(1);
            string? callingClassName = frame?.GetMethod()?.DeclaringType?.Name?.Replace("PluginAction", "") ?? string.Empty;
            string? callingMethod = frame?.GetMethod()?.Name ?? string.Empty;

            // Reset per-call flags; remember whether a save was already pending.
            delayedSave = false;
            // pendingSave is latched before it is reset, so a save that is still outstanding
            // survives a call in which nothing changed.
            bool latchedPending = pendingSave;
            pendingSave = false;

            var changedProps = new List<JProperty>();
            // Compare against the serialized current settings
            var curJson = JObject.FromObject(this);
            foreach (var prop in newSettings.Properties())
            {
                try
                {
                    // Skip known properties whose value is unchanged
                    if (curJson.TryGetValue(prop.Name, out var curVal))
                    {
                        if (SameJsonTypeAndValue(curVal, prop.Value))
                        {
                            continue;
                        }
                    }
                    changedProps.Add(prop);
                }
                catch
                {
                    // A comparison that throws is treated as a change, so a real edit is never
                    // lost.
                    changedProps.Add(prop);
                }
            }

            foreach (var prop in changedProps)
            {
                // Any changed value that is empty and not allowed to be empty cancels a delayed
                // save, even if an earlier property had requested one.
                if (string.IsNullOrEmpty(prop.Value?.ToString()) && !canBeEmptyJsonNames.Contains(prop.Name))
                {
                    delayedSave = false;
                    break;
                }

                if (delayedSaveJsonNames.Contains(prop.Name))
                {
                    delayedSave = true;
                }
            }

            // Pending if anything changed now or a save was already pending.
            pendingSave = changedProps.Any() || latchedPending;

            // updateButtonItem is only ever set here, never cleared; the caller is expected to
            // reset it.
            foreach (JProperty prop in changedProps)
            {
                if (updateButtonItemJsonNames.Contains(prop.Name))
                {
                    updateButtonItem = true;
                    break;
                }
            }

            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"{callingClassName}:{callingMethod} [{contextId} {GetChangedPropsLogText(changedProps)}]");

            return changedProps;
        }

        private string GetChangedPropsLogText(List<JProperty> changedProps)
        {
            if (changedProps.Count == 0)
                return "No changed properties";

            // The log lists at most 10 names. With 13 changes it shows 10 names and "(+3 more)".
            var names = changedProps.Select(p => p.Name).Take(10).ToList();
            var suffix = changedProps.Count > 10 ? $" (+{changedProps.Count - 10} more)" : string.Empty;
            return $"ChangedProps={changedProps.Count} Names=({string.Join(", ", names)}){suffix}, pendingSave={pendingSave}, delayedSave={delayedSave}";
        }

        /// <summary>
        /// Stashes and blanks every DoNotSave property, so they are left out when the settings are
        /// persisted. RestoreDynamicContent puts them back afterwards, so the two must be called as
        /// a pair.
        /// </summary>
        internal void SaveDynamicContent()
        {
            savedItems.Clear();
            var properties = this.GetType()
                                 .GetProperties()
                                 .Where(prop => Attribute.IsDefined(prop, typeof(DoNotSaveAttribute)));

            foreach (PropertyInfo property in properties)
            {
                // A property that fails is skipped silently. If it failed after being added, it is
                // still restored.
                try
                {
                    savedItems.Add(new SavedItem
                    {
                        Item = property.GetValue(this),
                        Name = property.Name
                    });

                    if (property.PropertyType == typeof(string))
                    {
                        property.SetValue(this, string.Empty);
                    }
                    else if (property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        Type listType = property.PropertyType.GetGenericArguments()[0];
                        // An empty list of the same element type is used instead of null, so code
                        // iterating the list after blanking does not hit null.
                        object emptyList = Activator.CreateInstance(typeof(List<>).MakeGenericType(listType));
                        property.SetValue(this, emptyList);
                    }
                    else
                    {
                        property.SetValue(this, null);
                    }
                }
                catch
                {

                }
            }
        }

        internal void RestoreDynamicContent()
        {
            Type type = GetType();
            foreach (var item in this.savedItems)
            {
                // The lookup is by CLR property name, matching what SaveDynamicContent stored.
                PropertyInfo? prop = type.GetProperty(item.Name);
                prop?.SetValue(this, item.Item);
            }

            savedItems.Clear();
            // The persisted state now matches, so no save is pending.
            pendingSave = false;
        }
    }
}
