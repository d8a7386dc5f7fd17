/*
 * Models a MIDI note-off message with channel, key and velocity, plus optional input and output
 * ports. It can be built from an incoming RtMidi note-off and converted back with ToRtMidi for
 * sending. SameAs identifies a note by input port, channel and key, so velocity does not affect
 * matching.
 */
using StreamDeckTools;
using System;

namespace Midi.Messages
{
    public class NoteOffMessage : IMessage
    {
        public int Channel { get; }
        public int Key { get; }
        public int Velocity { get; }
        public int Value
        {
            get
            {
                return Velocity;
            }
            // Reports Velocity, which only the constructors set; writes through IMessage are
            // dropped.
            set { }
        }

        public string ID { get; set; }
        public string? MidiOut { get; set; }
        public string MidiIn { get; set; }

        public NoteOffMessage(string id, int channel, int key, int velocity, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Key = key;
            Velocity = velocity;
            ID = id;

            // Empty or whitespace ports are skipped and remain null.
            if (!String.IsNullOrWhiteSpace(midiIn))
                MidiIn = midiIn;
            if (!String.IsNullOrWhiteSpace(midiOut))
                MidiOut = midiOut;
        }
        internal NoteOffMessage(RtMidi.Core.Messages.NoteOffMessage msg)
        {
            Channel = (int)msg.Channel;
            Key = (int)msg.Key;
            Velocity = msg.Velocity;
        }

        internal RtMidi.Core.Messages.NoteOffMessage ToRtMidi()
        {
            // Channel and Key ints are cast straight to the RtMidi enums, so out-of-range numbers
            // are not rejected here.
            return new RtMidi.Core.Messages.NoteOffMessage((RtMidi.Core.Enums.Channel)Channel, (RtMidi.Core.Enums.Key)Key, Velocity);
        }

        public override string ToString()
        {
            string id = String.IsNullOrEmpty(ID) ? "<incoming Midi>" : ID;
            // Velocity is printed under the label Value.
            return $"NoteOffMessage, ID:{id}, Port:{MidiIn}, Channel:{Channel}, Key:{Key}, Value:{Velocity}";
        }

        public bool SameAs(object? other)
        {
            if (other == null)
                return false;
            if (other is not NoteOffMessage otherMsg)
                return false;

            if (MidiIn == otherMsg.MidiIn && Channel == otherMsg.Channel && Key == otherMsg.Key)
            {
                return true;
            }
            else
                return false;
        }
        public NoteOffMessage Clone()
        {
            return (NoteOffMessage)this.MemberwiseClone();
        }
    }
}
