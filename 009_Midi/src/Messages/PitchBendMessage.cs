/*
 * Models a MIDI pitch bend message carrying a channel and a settable bend value, with optional
 * input and output ports. It is created either from numbers or from an incoming RtMidi pitch bend,
 * and ToRtMidi builds the RtMidi form for sending. SameAs matches on input port and channel only,
 * so any two bend values on one channel compare as the same.
 */
using System;
using StreamDeckTools;

namespace Midi.Messages
{
    public class PitchBendMessage : IMessage
    {
        public int Channel { get; }
        public int Value { get; set; }

        public string ID { get; set; }
        public string? MidiOut { get; set; }
        public string MidiIn { get; set; }

        public PitchBendMessage(string id, int channel, int value, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Value = value;
            ID = id;

            // Empty or whitespace ports are skipped and stay null.
            if (!String.IsNullOrWhiteSpace(midiIn))
                MidiIn = midiIn;
            if (!String.IsNullOrWhiteSpace(midiOut))
                MidiOut = midiOut;
        }
        internal PitchBendMessage(RtMidi.Core.Messages.PitchBendMessage msg)
        {
            Channel = (int)msg.Channel;
            Value = msg.Value;
        }

        internal RtMidi.Core.Messages.PitchBendMessage ToRtMidi()
        {
            // Value is passed through as it is, with no clamping here.
            return new RtMidi.Core.Messages.PitchBendMessage((RtMidi.Core.Enums.Channel)Channel, Value);
        }
        public override string ToString()
        {
            string id = string.IsNullOrEmpty(ID) ? "<incoming Midi>" : ID;
            return $"PitchBendMessage, ID:{id}, InPort:{MidiIn}, OutPort:{MidiOut}, Channel:{Channel}, Value:{Value}";
        }
        public bool SameAs(object? other)
        {
            if (other == null)
                return false;
            if (other is not PitchBendMessage otherMsg)
                return false;

            if (MidiIn == otherMsg.MidiIn && Channel == otherMsg.Channel)
            {
                return true;
            }
            else
                return false;
        }

        public PitchBendMessage Clone()
        {
            return (PitchBendMessage)this.MemberwiseClone();
        }
    }
}
