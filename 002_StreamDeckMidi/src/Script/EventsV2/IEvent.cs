using System.Collections.Generic;

namespace StreamDeck_Midi.Script.EventsV2
{
    // This is the super class for all event classes. Note event, not button. All events is subclasses of this class
    internal class IEvent : Script_Event
    {
        /// <summary>
        /// Unknown or unimplemented event types fail to parse by default, so GetEvents drops them.
        /// </summary>
        public virtual bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            return false;
        }
        public virtual void SetValueVariables(System.String ContextId, System.String CommandId, System.String MidiIn, System.String MidiOut, Script_Config config)
        {
        }
        /// <summary>
        /// Only events that override this to true, such as init, are meant to fire once instead of
        /// on every change.
        /// </summary>
        public virtual bool IsSingleTriggerEvent
        { get { return false; } }
    }
}
