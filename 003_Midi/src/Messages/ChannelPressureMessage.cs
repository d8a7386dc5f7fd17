/*
 * Wraps a MIDI channel pressure event with its port names and converts it to RtMidi's form. It
 * also splits the pressure byte into two 4-bit fields, Track and VU.
 */
using RtMidi.Core.Messages;

namespace Midi.Messages
{
    public class ChannelPressureMessage : IMessage
    {
        public int Channel { get; }

        public int Pressure { get; }

        public int Value { get => Pressure; set { } }

        public int Track
        {
            // Upper nibble of Pressure. For example, Pressure 0x35 (53) gives Track 3, and any
            // 0–127 pressure gives 0–7.
            get { return (Pressure & 0xF0) >> 4; }
        }

        public int VU
        {
            // Lower nibble of Pressure, so 0x35 gives VU 5.
            get { return (Pressure & 0x0F); }
        }

        public string ID { get; set; }

        public string MidiOut { get; set; }

        public string MidiIn { get; set; }

        public ChannelPressureMessage(string id, int channel, int pressure, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Pressure = pressure;
            ID = id;
            // Blank or whitespace port names leave MidiIn and MidiOut null rather than empty, and
            // null ports compare equal to each other in SameAs.
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        public RtMidi.Core.Messages.ChannelPressureMessage ToRtMidi()
        {
            return new RtMidi.Core.Messages.ChannelPressureMessage((RtMidi.Core.Enums.Channel)Channel, Pressure);
        }

        public override string ToString()
        {
            return $"ChannelPressureMessage, Port:{MidiIn}, Channel:{Channel}, Pressure:{Pressure}, Track:{Track}, VU:{VU}";
        }

        public bool SameAs(object other)
        {
            if (other == null) return false;

            ChannelPressureMessage odm = other as ChannelPressureMessage;

            if (odm == null) return false;

            // Pressure is ignored, so two readings on one channel and port match.
            if (MidiIn != odm.MidiIn || Channel != odm.Channel) return false;

            return true;
        }

        public ChannelPressureMessage Clone()
        {
            return (ChannelPressureMessage)this.MemberwiseClone();
        }
    }
}
