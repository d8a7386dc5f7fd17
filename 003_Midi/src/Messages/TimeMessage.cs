/*
 * Snapshots an SMPTE time position with its input port, either from individual fields or by
 * copying the current values out of a TimeCodeData.
 */
using Midi;

namespace Midi.Messages
{
    public class TimeMessage : IMessage
    {
        public int Channel { get; }

        public int Hour { get; set; }
        public int Minute { get; set; }
        public int Second { get; set; }
        public int Frame { get; set; }
        public int SMPTEtype { get; set; }

        /// <summary>
        /// Value reads Hour and ignores writes.
        /// </summary>
        public int Value { get => Hour; set { } }

        public string ID { get; set; }

        public string MidiOut { get; set; }

        public string MidiIn { get; set; }

        public TimeMessage(string inPort, int hour, int minute, int second, int frame, int smpteType)
        {
            MidiIn = inPort;
            ID = string.Empty;
            Hour = hour;
            Minute = minute;
            Second = second;
            Frame = frame;
            SMPTEtype = smpteType;
        }

        /// <summary>
        /// Copies the values at call time, so later updates to timeData do not reach this message.
        /// MidiOut stays null.
        /// </summary>
        public TimeMessage(string inPort, TimeCodeData timeData)
        {
            MidiIn = inPort;
            ID = string.Empty;
            Hour = timeData.Hour;
            Minute = timeData.Minute;
            Second = timeData.Second;
            Frame = timeData.Frame;
            SMPTEtype = timeData.SMPTEtype;
        }

        public override string ToString()
        {
            // Prints two lines. For example, hour 1, minute 2, second 3, frame 4 gives "01.02"
            // then "03.04". SMPTEtype is not shown.
            return $"TimeMessage, Port:{MidiIn}, {Hour:D2}.{Minute:D2}\n{Second:D2}.{Frame:D2}";
        }

        public bool SameAs(object other)
        {
            if (other == null) return false;

            TimeMessage tm = other as TimeMessage;

            if (tm == null) return false;

            // Only the port is compared, so any two times from one input match.
            if (MidiIn != tm.MidiIn) return false;

            return true;
        }

        public TimeMessage Clone()
        {
            return (TimeMessage)this.MemberwiseClone();
        }
    }
}
