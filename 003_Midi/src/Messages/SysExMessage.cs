/*
 * Holds a system-exclusive message as a byte list with its port names. It converts to RtMidi's
 * form, renders the bytes as hex, and supplies an Equals and GetHashCode pair that counts two
 * messages as equal when port and bytes match.
 */
using RtMidi.Core.Messages;

using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;


using BarRaider.SdTools;
using StreamDeckLogger;
using System.Security.Cryptography;


namespace Midi.Messages
{
    public class SysExMessage : IMessage
    {
        public int Channel { get; }

        public List<byte> Data { get; }

        public string ID { get; set; }
        /// <summary>
        /// System-exclusive data has no single value, so Value always reads 0 and ignores writes.
        /// </summary>
        public int Value { get => 0; set { } }

        public string MidiOut { get; set; }

        public string MidiIn { get; set; }


        public SysExMessage(string id, List<byte> data)
        {
            // The caller's list is kept, not copied, so later changes to it show up here. MidiIn
            // and MidiOut stay null.
            Data = data;
            ID = id;
        }

        public SysExMessage(RtMidi.Core.Messages.SysExMessage msg, string midiIn)
        {
            // ToList copies the received bytes into a new list that belongs to this message.
            Data = msg.Data.ToList();
            MidiIn = midiIn;
            ID = string.Empty;
        }

        public SysExMessage(List<byte> data, string midiIn, string midiOut)
        {
            Data = data;
            MidiIn = midiIn;
            MidiOut = midiOut;
            ID = string.Empty;
        }

        public SysExMessage(string id, List<byte> data, string midiIn, string midiOut)
        {
            Data = data;
            MidiIn = midiIn;
            MidiOut = midiOut;
            ID = id;
        }

        public RtMidi.Core.Messages.SysExMessage ToRtMidi()
        {
            // ToArray copies the bytes, so the RtMidi message does not follow later edits to Data.
            return new RtMidi.Core.Messages.SysExMessage(Data.ToArray());
        }

        public override string ToString()
        {
            StringBuilder sb = new();

            for (int i = 0; i < Data.Count; i++)
            {
                // Each byte prints as two lowercase hex digits plus a space. For example, {10,
                // 255} gives "Data: 0a ff " with a trailing space.
                sb.Append(Data[i].ToString("x2")).Append(" ");
            }
            return "Data: " + sb.ToString();
        }

        public bool Equals(object x, object y)
        {
            // Two nulls are equal. One null, or an argument that is not a SysExMessage, is not.
            if (x == null && y == null) return true;
            if (x == null || y == null) return false;
            SysExMessage c1 = x as SysExMessage;
            if (c1 == null) return false;
            SysExMessage c2 = y as SysExMessage;
            if (c2 == null) return false;

            if ((c1.MidiIn == c2.MidiIn) && (c1.Data.SequenceEqual(c2.Data))) return true;

            return false;
        }

        public int GetHashCode(object obj)
        {
            if (obj == null) return 0;

            SysExMessage candy = obj as SysExMessage;

            if (candy == null) return 0;

            // Hashes the byte contents, so equal byte lists held in separate lists hash the same.
            HashCode hash = new();
            hash.Add(candy.MidiIn);
            foreach (byte b in candy.Data ?? Enumerable.Empty<byte>()) hash.Add(b);
            return hash.ToHashCode();
        }

        public SysExMessage Clone()
        {
            // Shallow copy. The clone shares the same Data list, so editing one message's bytes
            // changes the other's.
            return (SysExMessage)this.MemberwiseClone();
        }
    }
}
