/*
 * Declares a check that decides whether a change from a previous value fires a command.
 */
using System;

namespace StreamDeck_Midi.Script.EventsV2
{
    interface ITrigger1
    {
        public bool WillTriggerCommand(string ContextId, String shortName, object previousValue, object value); 
    }
}
