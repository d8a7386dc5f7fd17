/*
 * Models a MIDI program change with channel and program number and optional input and output
 * ports. It can wrap an incoming RtMidi program change or be built from numbers, and ToRtMidi
 * produces the RtMidi form for sending. SameAs also compares Program, so a switch to a different
 * program on the same port and channel does not match.
 */
using StreamDeckTools;
using System;

namespace Midi.Messages
{
    public class ProgramChangeMessage : IMessage
    {
        public int Channel { get; }
        public int Program { get; }
        /// <summary>
        /// Reports Program, which only the constructors set; writes are dropped.
        /// </summary>
        public int Value
        {
            get
            {
                return Program;
            }
            set { } // ignored
        }

        public string ID { get; set; }
        internal string? MidiOut { get; set; }
        internal string MidiIn { get; set; }

        public ProgramChangeMessage(string id, int channel, int program, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Program = program;
            ID = id;

            // Empty or whitespace ports are skipped and stay null.
            if (!String.IsNullOrWhiteSpace(midiIn))
                MidiIn = midiIn;
            if (!String.IsNullOrWhiteSpace(midiOut))
                MidiOut = midiOut;
        }
        internal ProgramChangeMessage(RtMidi.Core.Messages.ProgramChangeMessage msg)
        {
            Channel = (int)msg.Channel;
            Program = msg.Program;
        }

        internal RtMidi.Core.Messages.ProgramChangeMessage ToRtMidi()
        {
            // Channel is cast to the RtMidi enum without a range check; Program passes unchanged.
            return new RtMidi.Core.Messages.ProgramChangeMessage((RtMidi.Core.Enums.Channel)Channel, Program);
        }

        public override string ToString()
        {
            string id = String.IsNullOrEmpty(ID) ? "<incoming Midi>" : ID;
            return $"ProgramChangeMessage, ID:{id}, Port:{MidiIn}, Channel:{Channel}, Program:{Program}";
        }

        public bool SameAs(object? other)
        {
            if (other == null)
                return false;
            if (other is not ProgramChangeMessage otherMsg)
                return false;

            if (MidiIn == otherMsg.MidiIn && Channel == otherMsg.Channel && Program == otherMsg.Program)
            {
                return true;
            }
            else
                return false;
        }

        public ProgramChangeMessage Clone()
        {
            return (ProgramChangeMessage)this.MemberwiseClone();
        }
    }
}
