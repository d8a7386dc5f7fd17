/*
 * Captures a timecode position from a TimeCodeData snapshot as a message tied to its input port:
 * hours, minutes, seconds, frames and SMPTEtype. IMessage.Value reports only Hour, and SameAs
 * matches any two time messages from the same port, whatever position they hold.
 */
using StreamDeckTools;
using System;

namespace Midi.Messages
{
    public class TimeMessage : IMessage
    {
        public int Hour { get; set; }
        public int Minute { get; set; }
        public int Second { get; set; }
        public int Frame { get; set; }
        public int SMPTEtype { get; set; }
        public int Value
        {
            get
            {
                return Hour;
            }
            set { }     // ignored
        }

        public string ID { get; set; }
        internal string? MidiOut { get; set; }
        internal string MidiIn { get; set; }


        internal TimeMessage(TimeCodeData timeData, string inPort)
        {
            MidiIn = inPort;
            // An empty ID marks the message as incoming, shown as <incoming Midi> by ToString.
            ID = string.Empty;
            Hour = timeData.Hour;
            Minute = timeData.Minute;
            Second = timeData.Second;
            Frame = timeData.Frame;
            SMPTEtype = timeData.SMPTEtype;
        }

        public override string ToString()
        {
            string id = String.IsNullOrEmpty(ID) ? "<incoming Midi>" : ID;
            // Two-digit zero-padded fields split by a line break: hour 1, minute 5, second 9,
            // frame 3 print "01.05" then "09.03".
            return $"TimeMessage, ID:{id}, Port:{MidiIn}, {Hour:D2}.{Minute:D2}\n{Second:D2}.{Frame:D2}";
        }

        public bool SameAs(object? other)
        {
            if (other == null)
                return false;
            if (other is not TimeMessage otherTime)
                return false;

            if (MidiIn == otherTime.MidiIn)
            {
                return true;
            }
            else
                return false;
        }

        public TimeMessage Clone()
        {
            return (TimeMessage)this.MemberwiseClone();
        }
    }
}
