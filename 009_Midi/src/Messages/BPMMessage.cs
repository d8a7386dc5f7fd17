/*
 * Wraps a tempo reading taken from a TimeCodeData snapshot as a message tied to the input port it
 * arrived on. The tempo is copied once at construction and read back both as BPM and through
 * IMessage.Value. SameAs treats two readings as matching only when port and tempo agree.
 */
using System;
using StreamDeckTools;

namespace Midi.Messages
{
    public class BPMMessage : IMessage
    {
        public int BPM { get; set; }
        public int Value
        {
            get
            {
                return BPM;
            }
            // Writes through IMessage are discarded, so Value always mirrors the current BPM.
            set { } // ignored
        }
        public string ID { get; set; }
        internal string? MidiOut { get; set; }
        internal string MidiIn { get; set; }
        internal BPMMessage(TimeCodeData timeData, string inPort)
        {
            MidiIn = inPort;
            // An empty ID marks the message as incoming, which ToString prints as <incoming Midi>.
            ID = string.Empty;
            BPM = timeData.BPM;
        }

        public override string ToString()
        {
            string id = String.IsNullOrEmpty(ID) ? "<incoming Midi>" : ID;
            return $"BPMMessage, ID:{id}, Port:{MidiIn}, BPM{BPM}";
        }

        public bool SameAs(object? other)
        {
            if (other == null)
                return false;
            if (other is not BPMMessage otherBPM)
                return false;

            if (MidiIn == otherBPM.MidiIn && BPM == otherBPM.BPM)
            {
                return true;
            }
            else
                return false;
        }

        public BPMMessage Clone()
        {
            return (BPMMessage)this.MemberwiseClone();
        }
    }
}
