using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Clears marked properties before the settings are saved, then puts their values back
    /// afterwards.
    /// </summary>
    internal class ContentSaver
    {
        internal static List<SavedItem> SaveDynamicContent(Type t, object settings)
        {
            List<SavedItem> SavedItems = new List<SavedItem>();

            // Selects only the properties that carry DoNotSave. Their values are stored first and
            // then blanked.
            IEnumerable<PropertyInfo> props = from prop in t.GetProperties()
                                              where
                                              Attribute.IsDefined(prop, typeof(DoNotSaveAttribute))
                                              select prop;

            foreach (PropertyInfo prop in props)
            {
                try
                {
                    // The value is stored before the property is blanked, so if the reset throws,
                    // the value can still be restored.
                    SavedItems.Add(new SavedItem()
                    {
                        Item = prop.GetValue(settings),
                        Name = prop.Name
                    });

                    // Strings become empty and List<T> becomes a new empty list of the same
                    // element type. Every other type is set to null, so a non-nullable value type
                    // throws at this point.
                    if (prop.PropertyType == typeof(string))
                    {
                        prop.SetValue(settings, string.Empty);
                    }
                    else if (prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        Type elementType = prop.PropertyType.GetGenericArguments()[0];

                        // Create a new, empty list of the same type
                        object? emptyList = Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));

                        // Overwrite the item with the empty list
                        prop.SetValue(settings, emptyList);
                    }
                    else
                    {
                        prop.SetValue(settings, null);
                    }
                }
                catch { }
            }

            return SavedItems;
        }

        internal static void RestoreDynamicContent(Type t, object settings, List<SavedItem> SavedItems)
        {
            // Looks each property up by its public name. The list is cleared afterwards so the
            // same items cannot be restored twice.
            foreach (SavedItem item in SavedItems)
            {
                PropertyInfo? prop = t.GetProperty(item.Name);
                prop.SetValue(settings, item.Item);
            }

            SavedItems.Clear();
        }
    }
}
