/*
 * Carries one MIDI time code quarter frame. MessageType (0–7) picks which nibble of the position
 * it updates, and Values holds that 4-bit nibble; TimeCodeData.QuarterFrameReceived applies both.
 */
namespace Midi.Messages
{
    public class MidiTimeCodeQuarterFrameMessage : IMessage
    {
        public MidiTimeCodeQuarterFrameMessage(string id, int messageType, int values, string midiIn = "", string midiOut = "")
        {
            MessageType = messageType;
            Values = values;
            ID = id;
            MidiIn = midiIn;
            MidiOut = midiOut;
        }

        public int MessageType { get; }
        public int Values { get; }

        public int Value { get; set; }

        public int Channel { get; set; }

        public string ID { get; set; }

        public string MidiOut { get; set; }

        public string MidiIn { get; set; }


    }
}
