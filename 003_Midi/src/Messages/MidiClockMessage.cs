/*
 * Holds one MIDI real-time clock event (Start, Stop, Continue or Tick) with its port names, for
 * TimeCodeData.MidiClockReceived to time.
 */
namespace Midi.Messages
{
    public class MidiClockMessage : IMessage
    {
        public enum eClockMessageType
        {
            Start,
            Stop,
            Continue,
            Tick
        }

        private readonly eClockMessageType clockMessageType;
        public eClockMessageType ClockMessageType { get => clockMessageType; }

        public int Value { get; set; }

        public int Channel { get; set; }

        public string ID { get; set; }

        public string MidiOut { get; set; }

        public string MidiIn { get; set; }


        public MidiClockMessage(string id, eClockMessageType eType, string midiIn = "", string midiOut = "")
        {
            clockMessageType = eType;
            ID = id;
            // Ports are stored as given, so the defaults leave them empty rather than null, unlike
            // the other message constructors.
            MidiIn = midiIn;
            MidiOut = midiOut;
        }

    }
}
