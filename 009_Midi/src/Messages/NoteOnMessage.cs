/*
 * Models a MIDI note-on message with channel, key, velocity and optional input and output ports.
 * Incoming RtMidi note-ons are wrapped by the internal constructor, and ToRtMidi builds the RtMidi
 * form for sending. SameAs matches by input port, channel and key alone, so a later note-on for
 * the same key on the same port counts as the same message.
 */
using StreamDeckTools;
using System;

namespace Midi.Messages
{
    public class NoteOnMessage : IMessage
    {
        public int Channel { get; }
        public int Key { get; }
        public int Velocity { get; }
        /// <summary>
        /// Reports Velocity, which is fixed at construction, so IMessage writes have no effect.
        /// </summary>
        public int Value
        {
            get
            {
                return Velocity;
            }
            set { }     // ignored
        }

        public string ID { get; set; }
        public string? MidiOut { get; set; }
        public string MidiIn { get; set; }

        public NoteOnMessage(string id, int channel, int key, int velocity, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Key = key;
            Velocity = velocity;
            ID = id;

            // Blank or whitespace ports are skipped, leaving the property null.
            if (!String.IsNullOrWhiteSpace(midiIn))
                MidiIn = midiIn;
            if (!String.IsNullOrWhiteSpace(midiOut))
                MidiOut = midiOut;
        }

        internal NoteOnMessage(RtMidi.Core.Messages.NoteOnMessage msg)
        {
            Channel = (int)msg.Channel;
            Key = (int)msg.Key;
            Velocity = msg.Velocity;
        }

        internal RtMidi.Core.Messages.NoteOnMessage ToRtMidi()
        {
            // The ints are cast straight to the RtMidi Channel and Key enums with no range check.
            return new RtMidi.Core.Messages.NoteOnMessage((RtMidi.Core.Enums.Channel)Channel, (RtMidi.Core.Enums.Key)Key, Velocity);
        }

        public override string ToString()
        {
            string id = String.IsNullOrEmpty(ID) ? "<incoming Midi>" : ID;
            return $"NoteOnMessage, ID:{id}, InPort:{MidiIn}, OutPort:{MidiOut}, Channel:{Channel}, Key:{Key}, Value:{Velocity}";
        }

        public bool SameAs(object? other)
        {
            if (other == null)
                return false;
            if (other is not NoteOnMessage otherMsg)
                return false;

            if (MidiIn == otherMsg.MidiIn && Channel == otherMsg.Channel && Key == otherMsg.Key)
            {
                return true;
            }
            else
                return false;
        }

        public NoteOnMessage Clone()
        {
            return (NoteOnMessage)this.MemberwiseClone();
        }
    }
}
