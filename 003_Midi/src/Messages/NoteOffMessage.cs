/*
 * Wraps a MIDI note-off with its port names and converts to and from RtMidi's note-off message.
 * Value exposes the velocity read-only.
 */
using RtMidi.Core.Messages;



namespace Midi.Messages
{
    public class NoteOffMessage : IMessage
    {
        public int Channel { get; }

        public int Key { get; }

        public int Velocity { get; }

        public int Value { get => Velocity; set { } }

        public string ID { get; set; }

        public string MidiOut { get; set; }

        public string MidiIn { get; set; }

        public NoteOffMessage(string id, int channel, int key, int velocity, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Key = key;
            Velocity = velocity;
            ID = id;
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            // Blank port names leave MidiIn or MidiOut null instead of empty.
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        /// <summary>
        /// Building from a received message leaves ID and both ports null.
        /// </summary>
        internal NoteOffMessage(RtMidi.Core.Messages.NoteOffMessage msg)
        {
            Channel = (int)msg.Channel;
            // Takes the key enum's underlying integer.
            Key = (int)msg.Key;
            Velocity = msg.Velocity;
        }

        public RtMidi.Core.Messages.NoteOffMessage ToRtMidi()
        {
            // Both casts back to RtMidi enums skip any range check, so Channel and Key must
            // already be valid.
            return new RtMidi.Core.Messages.NoteOffMessage((RtMidi.Core.Enums.Channel)Channel, (RtMidi.Core.Enums.Key)Key, Velocity);
        }


        public override string ToString()
        {
            return $"NoteOffMessage, Port:{MidiIn}, Channel:{Channel}, Key:{Key}, Value:{Velocity}";
        }

        public bool SameAs(object other)
        {
            if (other == null) return false;

            NoteOffMessage odm = other as NoteOffMessage;

            if (odm == null) return false;

            // A note is identified by port, channel and key. Velocity is ignored.
            if (MidiIn != odm.MidiIn || Channel != odm.Channel || Key != odm.Key) return false;

            return true;
        }

        public NoteOffMessage Clone()
        {
            return (NoteOffMessage)this.MemberwiseClone();
        }
    }
}
