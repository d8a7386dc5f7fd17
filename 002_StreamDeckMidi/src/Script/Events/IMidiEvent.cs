using Midi;
using Midi.Messages;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Base class for MIDI-driven events. By default it reports no state and never fires, and
    /// subclasses override what they support.
    /// </summary>
    internal class IMidiEvent : IEvent
    {
        public virtual bool GetLatestEventState(string ContextId, string MidiIn, string MidiOut, out ScriptMidiState? result)
        {
            result = null;
            return false;
        }

        public virtual bool GetDistinctEventState(string ContextId, string MidiIn, string MidiOut, int channel, int control, out ScriptMidiState? result)
        {
            result = null;
            return false;
        }

        public virtual bool IsFulfilled(string ContextId, string MidiIn, string MidiOut)
        {
            return false;
        }

        public virtual bool WillTriggerCommand(string ContextId, IMessage message)
        {
            return false;
        }

        public virtual void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
        }
    }
}
