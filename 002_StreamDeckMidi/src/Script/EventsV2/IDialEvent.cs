using Rug.Osc.Core;
using System;
using System.Linq;

namespace StreamDeck_Midi.Script.EventsV2
{
    // all dials inherit from this class
    internal class IDialEvent : IEvent
    {
        /// <summary>
        /// The base versions never fire; each dial event type overrides them.
        /// </summary>
        public virtual bool IsFulfilled(String ContextId, bool isPressed, int tic, int tapX, int tapY)
        { return false; }
        public virtual bool WillTriggerCommand(String ContextId, bool isPressed, int value, int tapX, int tapY)
        { return false; }

        public virtual void SetBuiltinVariables(String ContextId, String CommandId)
        { }


    }
}
