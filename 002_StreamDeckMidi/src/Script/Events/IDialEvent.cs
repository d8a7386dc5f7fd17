namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Base class for dial events. Its defaults are never fulfilled, never trigger, and set no
    /// variables, so subclasses must override them.
    /// </summary>
    internal class IDialEvent : IEvent
    {
        public virtual bool IsFulfilled(string ContextId, bool isPressed, int tic, Int32 tapX, Int32 tapY)
        {
            return false;
        }

        public virtual bool WillTriggerCommand(string ContextId, bool isPressed, int value, Int32 tapX, Int32 tapY)
        {
            return false;
        }

        public virtual void SetBuiltinVariables(string ContextId, string CommandId)
        {
        }
    }
}
