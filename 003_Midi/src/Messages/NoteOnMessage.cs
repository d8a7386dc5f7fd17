/*
 * Wraps a MIDI note-on with its port names and converts to and from RtMidi's note-on. Value
 * mirrors Velocity and ignores writes.
 */
using RtMidi.Core.Messages;

namespace Midi.Messages
{
    public class NoteOnMessage : IMessage
    {
        public int Channel { get; }

        public int Key { get; }

        public int Velocity { get; }

        public int Value { get => Velocity; set { } }

        public string ID { get; set; }

        public string MidiOut { get; set; }

        public string MidiIn { get; set; }

        public NoteOnMessage(string id, int channel, int key, int velocity, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Key = key;
            Velocity = velocity;
            ID = id;
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            // Only non-blank port names are stored; otherwise the port stays null.
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        /// <summary>
        /// ID and both ports stay null when the message is built from an RtMidi message.
        /// </summary>
        internal NoteOnMessage(RtMidi.Core.Messages.NoteOnMessage msg)
        {
            Channel = (int)msg.Channel;
            Key = (int)msg.Key;
            Velocity = msg.Velocity;
        }

        public RtMidi.Core.Messages.NoteOnMessage ToRtMidi()
        {
            // The int-to-enum casts for Channel and Key do not validate their range.
            return new RtMidi.Core.Messages.NoteOnMessage((RtMidi.Core.Enums.Channel)Channel, (RtMidi.Core.Enums.Key)Key, Velocity);
        }

        public override string ToString()
        {
            return $"NoteOnMessage, InPort:{MidiIn}, OutPort:{MidiOut}, Channel:{Channel}, Key:{Key}, Value:{Velocity}";
        }

        public bool SameAs(object other)
        {
            if (other == null) return false;

            NoteOnMessage odm = other as NoteOnMessage;

            if (odm == null) return false;

            // Velocity is ignored, so a note-on for the same key, channel and port matches
            // whatever its velocity.
            if (MidiIn != odm.MidiIn || Channel != odm.Channel || Key != odm.Key) return false;

            return true;
        }

        public NoteOnMessage Clone()
        {
            // Shallow copy. Members are values or strings, so the copy can be changed
            // independently.
            return (NoteOnMessage)this.MemberwiseClone();
        }
    }
}
