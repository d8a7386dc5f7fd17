using BarRaider.SdTools;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StreamDeck_Midi.Script
{
    /// <summary>
    /// Process-wide store of each control's current and previous value, keyed by context id; every
    /// list access happens under listLock.
    /// </summary>
    class ValueController
    {
        static List<ControllerValue> buttons = new List<ControllerValue>();
        static Object listLock = new Object();


        /// <summary>
        /// Returns the value held before this call. The first save for a context sets both values
        /// to the new one, so saving 5 first returns 5, then saving 8 returns 5.
        /// </summary>
        public static int SaveValue(string ContextId, int value)
        {
            lock (listLock)
            {
                ControllerValue? button = buttons.Where(x => x.ContextId == ContextId).FirstOrDefault();

                if (button == null) {
                    button = new ControllerValue() { ContextId = ContextId, Value = value, PreviousValue = value };

                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"{nameof(ValueController)}:{nameof(SaveValue)} [{ContextId} saving new value({value})]");

                    buttons.Add(button);
                } else
                {
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"{nameof(ValueController)}:{nameof(SaveValue)} [{ContextId} updating previous value({button.Value})  new value({value})]");

                    // Previous must be copied before Value is overwritten, or both would end up
                    // equal.
                    button.PreviousValue = button.Value;
                    button.Value = value;  
                }


                return button.PreviousValue;
            }
        }

        /// <summary>
        /// An unknown context yields a detached zero entry that is not added to the list; changing
        /// it has no effect on stored values.
        /// </summary>
        public static ControllerValue GetValue(string ContextId)
        {
            lock (listLock)
            {
                ControllerValue? result = buttons.Where(x => x.ContextId == ContextId).FirstOrDefault();
                if (result == null) result = new ControllerValue() { ContextId = ContextId, PreviousValue = 0, Value = 0 };
                // A stored entry is returned by reference and is read or changed outside the lock.
                return result;
            }
        }

        public static int GetPreviousValue(string ContextId)
        {
           return GetValue(ContextId).PreviousValue;
        }
        /// <summary>
        /// Removing an unknown context does nothing.
        /// </summary>
        public static void ClearValue(string ContextId)
        {
            lock (listLock)
            {
                ControllerValue? result = buttons.Where(x => x.ContextId == ContextId).FirstOrDefault();
                if (result != null)
                    buttons.Remove(result);
            }
        }
    }

    public class ControllerValue
    {
        public string ContextId { get; set; }
        public int Value { get; set; }
        public int PreviousValue { get; set; }
    }


}
