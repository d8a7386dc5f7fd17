using Midi.Messages;
using OSC;
using System;
using System.Linq;

namespace StreamDeck_Midi.Script.EventsV2
{
    // all MIDI events inherit from this class
    internal class IMidiEvent : IEvent
    {
        /// <summary>
        /// The defaults report no state and no trigger; each MIDI event type overrides them.
        /// </summary>
        public virtual bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState result)
        {
            result = null;
            return false;
        }
        public virtual bool GetDistinctEventState(String ContextId, String MidiIn, String MidiOut, int channel, int control, out ScriptMidiState result)
        {
            result = null;
            return false;
        }
        public virtual bool IsFulfilled(String ContextId, String MidiIn, String MidiOut)
        {
            return false;
        }

        public virtual bool WillTriggerCommand(String ContextId, IMessage message)
        {
            return false;
        }

        public virtual void SetBuiltinVariables(String ContextId, String CommandId, String MidiIn, String MidiOut, Script_Config config)
        { }
    }
}
