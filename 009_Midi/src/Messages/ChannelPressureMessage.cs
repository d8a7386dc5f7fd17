/*
 * Models a MIDI channel pressure message with its channel, pressure and the ports it is bound to,
 * and converts it to the RtMidi type for sending. The pressure number is also split into two 4-bit
 * fields, Track and VU, which ToString prints next to the raw value. SameAs matches on input port
 * and channel only, so a newer pressure on the same channel counts as the same message.
 */
using System;
using StreamDeckTools;

namespace Midi.Messages
{
    public class ChannelPressureMessage : IMessage
    {
        public int Channel { get; }
        public int Pressure { get; }
        public int Value
        {
            get
            {
                return Pressure;
            }
            set { }
        }
        public int Track
        {
            get
            {
                // Upper four bits of Pressure shifted down: pressure 83 (0101 0011) gives Track 5.
                return (Pressure & 0b11110000) >> 4;
            }
        }
        public int VU
        {
            get
            {
                // Lower four bits of Pressure: pressure 83 gives VU 3.
                return Pressure & 0b1111;
            }
        }

        public string ID { get; set; }
        public string? MidiOut { get; set; }
        public string MidiIn { get; set; }

        public ChannelPressureMessage(string id, int channel, int pressure, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Pressure = pressure;
            ID = id;

            // Null, empty or whitespace ports are skipped, so MidiIn and MidiOut stay null.
            if (!String.IsNullOrWhiteSpace(midiIn))
                MidiIn = midiIn;

            if (!String.IsNullOrWhiteSpace(midiOut))
                MidiOut = midiOut;
        }

        internal RtMidi.Core.Messages.ChannelPressureMessage ToRtMidi()
        {
            return new RtMidi.Core.Messages.ChannelPressureMessage((RtMidi.Core.Enums.Channel)Channel, Pressure);
        }

        public override string ToString()
        {
            string id = String.IsNullOrEmpty(ID) ? "<incoming Midi>" : ID;
            return $"ChannelPressureMessage, ID:{id}, Port:{MidiIn}, Channel:{Channel}, Pressure:{Pressure}, Track:{Track}, VU:{VU}";
        }

        public bool SameAs(object? other)
        {
            if (other == null)
                return false;
            if (other is not ChannelPressureMessage otherMsg)
                return false;

            if (MidiIn == otherMsg.MidiIn && Channel == otherMsg.Channel)
            {
                return true;
            }
            else
                return false;
        }

        public ChannelPressureMessage Clone()
        {
            return (ChannelPressureMessage)this.MemberwiseClone();
        }
    }
}
