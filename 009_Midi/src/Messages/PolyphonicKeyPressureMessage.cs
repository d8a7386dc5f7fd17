/*
 * Models a MIDI polyphonic key pressure message holding channel, key and pressure, with optional
 * input and output ports. Messages are built only from plain numbers, and ToRtMidi turns them into
 * the RtMidi form for sending. SameAs matches on input port, channel and key, ignoring pressure.
 */
using System;
using StreamDeckTools;

namespace Midi.Messages
{
    public class PolyphonicKeyPressureMessage : IMessage
    {
        public int Channel { get; }
        public int Key { get; }
        public int Pressure { get; }
        /// <summary>
        /// Reports Pressure; writes through IMessage are dropped, since Pressure is set only in the
        /// constructor.
        /// </summary>
        public int Value
        {
            get
            {
                return Pressure;
            }
            set { }
        }

        internal string? MidiOut { get; set; }
        internal string MidiIn { get; set; }
        public string ID { get; set; }

        public PolyphonicKeyPressureMessage(string id, int channel, int key, int pressure, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Key = key;
            Pressure = pressure;
            ID = id;

            // Whitespace or empty ports are skipped, leaving the property null.
            if (!String.IsNullOrWhiteSpace(midiIn))
                MidiIn = midiIn;
            if (!String.IsNullOrWhiteSpace(midiOut))
                MidiOut = midiOut;
        }

        internal RtMidi.Core.Messages.PolyphonicKeyPressureMessage ToRtMidi()
        {
            // Channel and Key are cast to the RtMidi enums without a range check.
            return new RtMidi.Core.Messages.PolyphonicKeyPressureMessage((RtMidi.Core.Enums.Channel)Channel, (RtMidi.Core.Enums.Key)Key, Pressure);
        }

        public override string ToString()
        {
            string id = String.IsNullOrEmpty(ID) ? "<incoming Midi>" : ID;
            return $"PolyphonicKeyPressureMessage, ID:{id}, Port:{MidiIn}, Channel:{Channel}, Pressure:{Pressure}";
        }

        public bool SameAs(object? other)
        {
            if (other == null)
                return false;
            if (other is not PolyphonicKeyPressureMessage otherMsg)
                return false;

            // Example: pressure 40 and pressure 90 on the same port, channel and key return true.
            if (MidiIn == otherMsg.MidiIn && Channel == otherMsg.Channel && Key == otherMsg.Key)
            {
                return true;
            }
            else
                return false;
        }

        public PolyphonicKeyPressureMessage Clone()
        {
            return (PolyphonicKeyPressureMessage)this.MemberwiseClone();
        }
    }
}
