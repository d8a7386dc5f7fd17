namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Base class for events driven by button or dial input. Its defaults are never fulfilled and
    /// set no variables.
    /// </summary>
    internal class IButtonEvent: IEvent
    {
        internal virtual bool IsFulfilled(string contextID, bool keyIsPressed, bool? dialIsRotated = null, uint? state = null)
        {
            return false;
        }

        public virtual void SetBuiltinVariables(string ContextId, string CommandId, bool isPressed, bool isRotated)
        {
        }
    }
}
