/*
 * Carries a tempo reading as a message. The constructor copies TimeCodeData.BPM at that moment, so
 * a later tempo needs a new BPMMessage.
 */
using RtMidi.Core.Messages;

using Midi;
using System.Security.Cryptography;

namespace Midi.Messages
{
    public class BPMMessage : IMessage
    {
        public int Channel { get; }

        public int BPM { get; set; }

        /// <summary>
        /// Reads BPM. Writes through Value are discarded.
        /// </summary>
        public int Value { get => BPM; set { } }

        public string ID { get; set; }

        public string MidiOut { get; set; }

        public string MidiIn { get; set; }

        public BPMMessage(TimeCodeData timeData, string inPort)
        {
            MidiIn = inPort;
            ID = string.Empty;
            BPM = timeData.BPM;
        }

        public override string ToString()
        {
            return $"BPMMessage, Port:{MidiIn}, BPM{BPM}";
        }

        public bool SameAs(object other)
        {
            if (other == null) return false;

            BPMMessage odm = other as BPMMessage;

            if (odm == null) return false;

            // Unlike most message types here, the value itself is compared, so the same port with
            // a different BPM is not the same message.
            if (MidiIn != odm.MidiIn || BPM != odm.BPM) return false;

            return true;
        }

        public BPMMessage Clone()
        {
            return (BPMMessage)this.MemberwiseClone();
        }
    }
}
