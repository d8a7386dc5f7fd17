using BarRaider.SdTools;
using DisplayController.Dial.LayoutItems;
using DisplayController.Dial.LayoutItems.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayController.Dial
{
    /// <summary>
    /// Holds the elements needed for a standard Stream Deck Dial plugin DisplayObject.
    /// </summary>
    public class Dial_DisplayObject : IDisposable, ICloneable
    {
        internal string loaded_layout = String.Empty;
        internal bool layout_is_loaded = false;

        /// <summary>
        /// Used to send to the SD app the layout in question.
        /// </summary>
        internal ISDConnection Connection = null;

        /// <summary>
        /// Used to send the correct Vertical (1..3), and Horizontal (1..5), Stream Deck "button position" id to use for image writing to the keys.
        /// </summary>
        internal String ButtonPosition = String.Empty;

        /// <summary>
        /// keeps track of the last result sent
        /// </summary>
        internal Dictionary<string, object> LastResult = new Dictionary<string, object>();

        /// <summary>
        /// On Layout reset (e.g. during overlay hide), the layout item's properties will be reset as described in the precedence:
        /// 1. PI Defined Degault Layouts
        /// 2. LayoutItemProp Defaults
        /// </summary>
        public List<LayoutObject> LayoutObjectsToResetAtNextShow = new List<LayoutObject>();

        /// <summary>
        /// Triggers the reloading of the last loaded layout
        /// </summary>
        public void ReloadLayout()
        {
            // Does nothing without a Connection. Wait blocks the caller until the device call
            // finishes and rethrows any failure wrapped in an AggregateException.
            Connection?.SetFeedbackLayoutAsync(loaded_layout).Wait();
        }
        /// <summary>
        /// Only the flag is cleared; loaded_layout is kept, so ReloadLayout still resends it.
        /// </summary>
        public void ResetLayoutLoadedFlag()
        {
            layout_is_loaded = false;
        }

        /// <summary>
        /// Sends a new layout (in JSON) to the Stream Deck and saves it so that it can be reloaded using <see cref="ReloadLayout"/>.
        /// </summary>
        /// <param name="layout"></param>
        public void SendLayoutToStreamDeck(String layout)
        {
            // If the send throws, the saved layout and flag stay unchanged. With no Connection,
            // the layout is still recorded as loaded though nothing was sent.
            Connection?.SetFeedbackLayoutAsync(layout).Wait();
            loaded_layout = layout;
            layout_is_loaded = true;
        }

        /// <summary>
        /// ## Overlays
        /// 
        /// This will store the reset properties for the layout objects
        /// used at a future point in time e.g. <see cref="ReloadLayout"/>.
        /// 
        /// </summary>
        /// <param name="deletedObjects">The baseline properties for the layout</param>
        /// <param name="layoutObjects">The altered properties for the layout at the time the logic is run.</param>
        public void SaveLayoutObjectsToReset(List<LayoutObject> deletedObjects, List<LayoutObject> layoutObjects)
        {
            // Each call replaces the whole reset list.
            LayoutObjectsToResetAtNextShow.Clear();

            foreach (LayoutObject layoutObject in layoutObjects)
            {
                // Objects found only in deletedObjects are skipped; with duplicate keys the first
                // match is used.
                LayoutObject deletedObject = deletedObjects.FirstOrDefault(w => w.Key == layoutObject.Key);
                if (deletedObject != null)
                {
                    foreach (layoutProperty layoutProp in layoutObject.LayoutProperties)
                    {
                        layoutProperty originalLayoutValue = deletedObject.LayoutProperties.FirstOrDefault(x => x.Key == layoutProp.Key);
                        if (originalLayoutValue != null)
                        {
                            // A property already at its baseline needs no reset, so it is removed
                            // from the passed-in object, which changes the caller's list.
                            if (originalLayoutValue.Value == layoutProp.Value)
                            {
                                deletedObject.LayoutProperties.Remove(originalLayoutValue);
                                continue;
                            }

                            originalLayoutValue.Value = layoutProp.Value;
                        }
                    }
                    // Baseline properties with no current counterpart stay, so the object is
                    // queued if any property remains.
                    if (deletedObject.LayoutProperties.Count > 0)
                    {
                        LayoutObjectsToResetAtNextShow.Add(deletedObject);
                    }
                }
            }
        }

        /// <summary>
        /// Removes a specific layout property from the reset list:
        /// 
        ///   This allows the ability to execute Overlay logic, while preventing individual 
        ///   properties from being reset, plugin layout properties such as a touchScreen text in focus (e.g.)
        ///    
        /// </summary>
        /// <param name="key"></param>
        /// <param name="propName"></param>
        public void RemoveResetForLayoutProperty(string key, string propName)
        {

            // Null or blank arguments are ignored rather than thrown.
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(propName)) return;

            // find object with matching Key
            LayoutObject targetObject = LayoutObjectsToResetAtNextShow
                .FirstOrDefault(x => x?.Key == key);

            if (targetObject == null) return;

            // find property with matching name
            layoutProperty targetProp = targetObject.LayoutProperties?
                .FirstOrDefault(x => x?.Key == propName);

            if (targetProp == null) return;

            // remove it
            targetObject.LayoutProperties.Remove(targetProp);

            // clean up empty object
            if (targetObject.LayoutProperties.Count == 0)
            {
                // Empty objects are dropped so the list only holds objects with something to
                // reset, as SaveLayoutObjectsToReset leaves it.
                LayoutObjectsToResetAtNextShow.Remove(targetObject);
            }
        }

        public virtual object Clone()
        {
            return new Dial_DisplayObject();
        }

        public virtual void Dispose()
        {
           
        }
    }
}
