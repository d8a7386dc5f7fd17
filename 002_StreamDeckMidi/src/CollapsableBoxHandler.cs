using Newtonsoft.Json;
using System;
using System.Linq;
using System.Reflection;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Opens and closes settings sections by writing the bool or nullable bool properties that
    /// carry both CollapsableBox and JsonProperty attributes, finding each one by its JSON name.
    /// </summary>
    internal class CollapsableBoxHandler
    {
        private readonly object settingsInstance;
        private PropertyInfo[]? cachedProps = null;
        private Type? cachedType = null;
        private readonly object cacheLock = new();

        public CollapsableBoxHandler(object settingsInstance)
        {
            this.settingsInstance = settingsInstance ?? throw new ArgumentNullException(nameof(settingsInstance));
            this.BuildCache();
        }

        /// <summary>
        /// Rebuilds the property list only when the settings type has changed. The check is
        /// repeated inside the lock so that two callers racing past the first check scan the type
        /// only once.
        /// </summary>
        private void BuildCache()
        {
            Type t = this.settingsInstance.GetType();
            if (this.cachedProps != null && this.cachedType == t) return;

            lock (this.cacheLock)
            {
                if (this.cachedProps != null && this.cachedType == t) return;
                this.cachedType = t;
                // Properties must be readable and writable, because the handlers below both read
                // and set them. Non-public properties are included as well.
                this.cachedProps = t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(p => Attribute.IsDefined(p, typeof(CollapsableBoxAttribute))
                                && Attribute.IsDefined(p, typeof(JsonPropertyAttribute))
                                && (p.PropertyType == typeof(bool) || p.PropertyType == typeof(bool?))
                                && p.CanWrite && p.CanRead)
                    .ToArray();
            }
        }

        /// <summary>
        /// Attempt to set the property identified by its Json property name to the provided raw string value.
        /// Returns true if the property was found and set.
        /// </summary>
        public bool TryHandle(string jsonName, string rawValue, bool keepSingleSectionOpen)
        {
            // The cache is built in the constructor and never cleared, so a null or empty cache
            // means the settings type has no collapsible sections.
            if (string.IsNullOrWhiteSpace(jsonName) || this.cachedProps == null || this.cachedProps.Length == 0)
                return false;

            // Properties are matched on the JSON name from the attribute, not on the C# property
            // name.
            PropertyInfo prop = this.cachedProps.FirstOrDefault(p =>
            {
                JsonPropertyAttribute? attr = p.GetCustomAttribute<JsonPropertyAttribute>();
                return attr?.PropertyName == jsonName;
            });

            if (prop == null) return false;

            bool parsed = false;
            // Accepts "true" or "false" in any letter case, and also "1" or "0". Any other value
            // leaves parsed false, so an unreadable value closes the section.
            if (!bool.TryParse(rawValue, out parsed))
            {
                if (rawValue == "1") parsed = true;
                else if (rawValue == "0") parsed = false;
            }

            // When only one section may be open, every other section is closed before this one
            // opens. A request to close never touches the other sections.
            if (parsed && keepSingleSectionOpen)
            {
                foreach (PropertyInfo p in this.cachedProps)
                {
                    if (p == prop) continue;
                    p.SetValue(this.settingsInstance, false);
                }
            }

            // Returns true even when rawValue could not be parsed, because a matching property was
            // still written.
            prop.SetValue(this.settingsInstance, parsed);
            return true;
        }

        /// <summary>
        /// Open all sections by setting all CollapsableBox-annotated bool props to true.
        /// </summary>
        public void OpenAllSections()
        {
            // Takes the lock only around the writes. The cache check runs before the lock is
            // taken.
            this.BuildCache();
            if (this.cachedProps == null || this.cachedProps.Length == 0) return;

            lock (this.cacheLock)
            {
                foreach (PropertyInfo p in this.cachedProps)
                {
                    if (p.PropertyType == typeof(bool))
                    {
                        p.SetValue(this.settingsInstance, true);
                    }
                    else if (p.PropertyType == typeof(bool?))
                    {
                        p.SetValue(this.settingsInstance, true);
                    }
                }
            }
        }

        /// <summary>
        /// If requested, keep only one section open. Attempts to find property by JSON name; if not found,
        /// finds currently active section; if none found, opens the first section.
        /// </summary>
        public void KeepSingleSectionOpen(string jsonName, bool keepSingleSectionOpen)
        {
            // Does nothing unless single-section mode is requested, so existing open states are
            // kept.
            if (!keepSingleSectionOpen) return;

            this.BuildCache();
            if (this.cachedProps == null || this.cachedProps.Length == 0) return;

            lock (this.cacheLock)
            {
                PropertyInfo? active = null;
                // Picks the section to keep open in this order: the one named by jsonName, then
                // the first one already open, then the first section in the cache.
                if (!string.IsNullOrWhiteSpace(jsonName))
                {
                    active = this.cachedProps.FirstOrDefault(p =>
                    {
                        JsonPropertyAttribute? attr = p.GetCustomAttribute<JsonPropertyAttribute>();
                        return attr?.PropertyName == jsonName;
                    });
                }

                if (active == null)
                {
                    active = this.cachedProps.FirstOrDefault(p =>
                    {
                        object? v = p.GetValue(this.settingsInstance);
                        bool b = false;
                        // Only a stored true counts as open. A nullable property holding null or
                        // false is treated as closed.
                        return (v is bool && (bool)v) || (b);
                    });

                    if (active == null)
                    {
                        active = this.cachedProps[0];
                        active.SetValue(this.settingsInstance, true);
                    }
                }
                else
                {
                    active.SetValue(this.settingsInstance, true);
                }

                // Runs after the active section is chosen, so exactly one section ends up true.
                foreach (PropertyInfo p in this.cachedProps)
                {
                    if (p == active) continue;
                    p.SetValue(this.settingsInstance, false);
                }
            }
        }
    }
}
