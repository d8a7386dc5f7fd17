/*
 * Represents a MIDI control change with its port names and converts to and from RtMidi's message.
 * Value is settable, so a held message can be given a new value before ToRtMidi builds the
 * outgoing message.
 */
using RtMidi.Core.Messages;

namespace Midi.Messages
{
    public class ControlChangeMessage : IMessage
    {
        public int Channel { get; }

        public int Control { get; }

        public int Value { get; set; }

        public string ID { get; set; }

        public string MidiOut { get; set; }

        public string MidiIn { get; set; }

        public ControlChangeMessage(string id, int channel, int control, int value, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Control = control;
            Value = value;
            ID = id;
            // Whitespace-only port names leave the port null rather than empty.
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        /// <summary>
        /// Built from a received RtMidi message, so ID, MidiIn and MidiOut stay null until
        /// assigned.
        /// </summary>
        internal ControlChangeMessage(RtMidi.Core.Messages.ControlChangeMessage msg)
        {
            Channel = (int)msg.Channel;
            Control = msg.Control;
            Value = msg.Value;
        }

       public RtMidi.Core.Messages.ControlChangeMessage ToRtMidi()
        {
            // The int-to-enum cast does not range-check Channel.
            return new RtMidi.Core.Messages.ControlChangeMessage((RtMidi.Core.Enums.Channel)Channel, Control, Value);
        }

        public override string ToString()
        {
            return $"ControlChangeMessage, MidiIn:{MidiIn}, MidiOut:{MidiOut}, Channel:{Channel}, Control,:{Control}, Value:{Value}";
        }

        public bool SameAs(object other)
        {
            if (other == null) return false;

            ControlChangeMessage odm = other as ControlChangeMessage;

            if (odm == null) return false;

            // Identity is port, channel and controller number. Value is ignored.
            if (MidiIn != odm.MidiIn || Channel != odm.Channel || Control != odm.Control) return false;

            return true;
        }

        public ControlChangeMessage Clone()
        {
            // Shallow copy. All members are values or immutable strings, so the copy can be
            // changed independently.
            return (ControlChangeMessage)this.MemberwiseClone();
        }
    }
}
