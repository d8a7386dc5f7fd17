/*
 * Wraps a MIDI polyphonic key pressure event with its port names and converts it to RtMidi's
 * message. Value mirrors Pressure and drops writes.
 */
using RtMidi.Core.Messages;

namespace Midi.Messages
{
    public class PolyphonicKeyPressureMessage : IMessage
    {
        public int Channel { get; }

        public int Key { get; }

        public int Pressure { get; }

        public int Value { get => Pressure; set { } }

        public string MidiOut { get; set; }

        public string MidiIn { get; set; }

        public string ID { get; set; }

        public PolyphonicKeyPressureMessage(string id, int channel, int key, int pressure, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Key = key;
            Pressure = pressure;
            ID = id;
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            // Whitespace-only port names leave the port null, and SameAs compares null like any
            // other port value.
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        public RtMidi.Core.Messages.PolyphonicKeyPressureMessage ToRtMidi()
        {
            // Channel and Key are cast to RtMidi enums with no range check.
            return new RtMidi.Core.Messages.PolyphonicKeyPressureMessage((RtMidi.Core.Enums.Channel)Channel, (RtMidi.Core.Enums.Key)Key, Pressure);
        }

        public override string ToString()
        {
            return $"PolyphonicKeyPressureMessage, Port:{MidiIn}, Channel:{Channel}, Pressure:{Pressure}";
        }

        public bool SameAs(object other)
        {
            if (other == null) return false;

            PolyphonicKeyPressureMessage odm = other as PolyphonicKeyPressureMessage;

            if (odm == null) return false;

            // Identity is port, channel and key, so pressure changes on one key match each other.
            if (MidiIn != odm.MidiIn || Channel != odm.Channel || Key != odm.Key) return false;

            return true;
        }

        public PolyphonicKeyPressureMessage Clone()
        {
            // Shallow copy. All members are values or strings.
            return (PolyphonicKeyPressureMessage)this.MemberwiseClone();
        }
    }
}
