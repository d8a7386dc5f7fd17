using Newtonsoft.Json.Linq;
using OSC;
using System.Linq;

namespace StreamDeck_Midi.Script.EventsV2
{
    // all buttons inherit from this class
    internal class IButtonEvent : IEvent
    {
        /// <summary>
        /// The base version never fires; each button event type overrides it.
        /// </summary>
        internal virtual bool IsFulfilled(string contextID, bool keyIsPressed, bool? dialIsRotated = null, uint? state = null)
        { return false; }

        public virtual void SetBuiltinVariables(string ContextId, string CommandId, bool isPressed, bool isRotated)
        { }
    }
}
