namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Base class for all script events. Its default Parse fails, so a subclass that does not
    /// override it is never added by GetEvents.
    /// </summary>
    internal class IEvent: Script_Event
    {
        public virtual bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            return false;
        }

        public virtual void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
        }

        /// <summary>
        /// True for events that should fire only once, such as init.
        /// </summary>
        public virtual bool IsSingleTriggerEvent {  get { return false; } }
    }
}
