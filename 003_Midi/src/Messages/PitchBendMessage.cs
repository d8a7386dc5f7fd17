/*
 * Wraps a MIDI pitch bend with its port names and converts to and from RtMidi's message. Value
 * holds the bend amount and can be rewritten.
 */
using RtMidi.Core.Messages;

namespace Midi.Messages
{
    public class PitchBendMessage : IMessage
    {
        public int Channel { get; }

        public int Value { get; set; }

        public string ID { get; set; }

        public string MidiOut { get; set; }

        public string MidiIn { get; set; }

        public PitchBendMessage(string id, int channel, int value, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Value = value;
            ID = id;
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            // Blank port names leave the port null.
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        /// <summary>
        /// ID and ports stay null when the message is built from a received one.
        /// </summary>
        internal PitchBendMessage(RtMidi.Core.Messages.PitchBendMessage msg)
        {
            Channel = (int)msg.Channel;
            Value = msg.Value;
        }

        public RtMidi.Core.Messages.PitchBendMessage ToRtMidi()
        {
            // Channel is cast to the RtMidi enum unchecked.
            return new RtMidi.Core.Messages.PitchBendMessage((RtMidi.Core.Enums.Channel)Channel, Value);
        }

        public override string ToString()
        {
            return $"PitchBendMessage, InPort:{MidiIn}, OutPort:{MidiOut}, Channel:{Channel}, Value:{Value}";
        }

        public bool SameAs(object other)
        {
            if (other == null) return false;

            PitchBendMessage odm = other as PitchBendMessage;

            if (odm == null) return false;

            // Only port and channel count, so bends of any amount on one channel match.
            if (MidiIn != odm.MidiIn || Channel != odm.Channel) return false;

            return true;
        }

        public PitchBendMessage Clone()
        {
            // Shallow copy of value and string members.
            return (PitchBendMessage)this.MemberwiseClone();
        }
    }
}
