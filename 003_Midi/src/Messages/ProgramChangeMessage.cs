/*
 * Wraps a MIDI program change with its port names and converts to and from RtMidi's message. Value
 * mirrors Program and drops writes.
 */
using RtMidi.Core.Messages;

namespace Midi.Messages
{
    public class ProgramChangeMessage : IMessage
    {
        public int Channel { get; }

        public int Program { get; }

        public int Value { get => Program; set { } }

        public string ID { get; set; }

        public string MidiOut { get; set; }

        public string MidiIn { get; set; }

        public ProgramChangeMessage(string id, int channel, int program, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Program = program;
            ID = id;
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            // A blank port name leaves that port null instead of empty.
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        /// <summary>
        /// Built from a received RtMidi message, leaving ID and both ports null.
        /// </summary>
        internal ProgramChangeMessage(RtMidi.Core.Messages.ProgramChangeMessage msg)
        {
            Channel = (int)msg.Channel;
            Program = msg.Program;
        }

        public RtMidi.Core.Messages.ProgramChangeMessage ToRtMidi()
        {
            // Channel is cast to the RtMidi enum without checking its range.
            return new RtMidi.Core.Messages.ProgramChangeMessage((RtMidi.Core.Enums.Channel)Channel, Program);
        }

        public override string ToString()
        {
            return $"ProgramChangeMessage, Port:{MidiIn}, Channel:{Channel}, Program:{Program}";
        }

        public bool SameAs(object other)
        {
            if (other == null) return false;

            ProgramChangeMessage odm = other as ProgramChangeMessage;

            if (odm == null) return false;

            // Program is ignored, so any program change on the same channel and port matches.
            if (MidiIn != odm.MidiIn || Channel != odm.Channel) return false;

            return true;
        }

        public ProgramChangeMessage Clone()
        {
            // Shallow copy of value and string members.
            return (ProgramChangeMessage)this.MemberwiseClone();
        }
    }
}
