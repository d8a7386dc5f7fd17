/*
 * Holds a SysEx message as a list of raw bytes with an ID and optional ports. It is built from
 * bytes, from an incoming RtMidi message, or from bytes plus both ports, and ToRtMidi copies the
 * bytes to an array for sending. Equals and GetHashCode both key on input port and the exact byte
 * sequence, so equal messages hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Midi.Messages
{
    public class SysExMessage : IMessage
    {
        public List<byte> Data { get; }

        public string ID { get; set; }
        public int Value { get { return 0; } set { } }

        internal string? MidiOut { get; set; }
        internal string MidiIn { get; set; }

        public SysExMessage(string id, List<byte> data)
        {
            Data = data;
            ID = id;
        }
        internal SysExMessage(RtMidi.Core.Messages.SysExMessage msg, string midiIn)
        {
            Data = msg.Data.ToList();
            MidiIn = midiIn;
            ID = string.Empty;
        }
        internal SysExMessage(List<byte> data, string midiIn, string midiOut)
        {
            Data = data;
            MidiIn = midiIn;
            MidiOut = midiOut;
            ID = string.Empty;
        }

        internal RtMidi.Core.Messages.SysExMessage ToRtMidi()
        {
            return new RtMidi.Core.Messages.SysExMessage(Data.ToArray());
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Data.Count; i++)
            {
                // Lowercase two-digit hex, each followed by a space: bytes F0 7E give "Data: f0 7e
                // ".
                sb.Append(Data[i].ToString("x2")).Append(" ");
            }

            return "Data: " + sb.ToString();
        }

        public bool Equals(object? x, object? y)
        {
            if (x == null && y == null)
                return true;
            if (x == null || y == null)
                return false;

            if (x is not SysExMessage xMsg)
                return false;
            if (y is not SysExMessage yMsg)
                return false;

            if (xMsg.MidiIn == yMsg.MidiIn && xMsg.Data.SequenceEqual(yMsg.Data))
                return true;
            else
                return false;
        }
        public int GetHashCode(object? obj)
        {
            if (obj == null)
                return 0;
            if (obj is not SysExMessage xMsg)
                return 0;

            // Folds the bytes one by one into a hash starting from 0, then combines that with
            // MidiIn.
            return HashCode.Combine(xMsg.MidiIn, xMsg.Data.Aggregate(0, (h, b) => HashCode.Combine(h, b)));
        }

        public SysExMessage Clone()
        {
            // Shallow copy: the clone shares the same Data list, so changing its bytes changes the
            // original's too.
            return (SysExMessage)this.MemberwiseClone();
        }
    }
}
