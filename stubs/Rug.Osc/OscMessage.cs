// Stands in for the Rug.Osc library (not served here): an OSC 1.0 message (address, type tags, big-endian arguments).
using System.Buffers.Binary;
using System.Text;

namespace Rug.Osc.Core
{
    public class OscMessage : OscPacket
    {
        private readonly object[] arguments;

        public string Address { get; }
        public int Count => arguments.Length;
        public object this[int index] => arguments[index];

        public OscMessage(string address, params object[] args)
        {
            Address = address;
            arguments = args ?? Array.Empty<object>();
        }

        public byte[] ToByteArray()
        {
            var ms = new MemoryStream();
            WriteString(ms, Address);
            var tags = new StringBuilder(",");
            // Only int, float, string, blob, long, double, bool and null are written. Rug.Osc also
            // carries types such as char, time tags, colours, MIDI messages and arrays; this stub
            // throws ArgumentException for them here and FormatException when reading their tags.
            foreach (var a in arguments)
                tags.Append(a switch
                {
                    int => 'i', float => 'f', string => 's', byte[] => 'b', long => 'h', double => 'd',
                    bool v => v ? 'T' : 'F', null => 'N',
                    _ => throw new ArgumentException($"OSC cannot carry {a.GetType().Name}")
                });
            WriteString(ms, tags.ToString());
            Span<byte> buf = stackalloc byte[8];
            foreach (var a in arguments)
            {
                switch (a)
                {
                    case int i: BinaryPrimitives.WriteInt32BigEndian(buf, i); ms.Write(buf[..4]); break;
                    case float f: BinaryPrimitives.WriteSingleBigEndian(buf, f); ms.Write(buf[..4]); break;
                    case long h: BinaryPrimitives.WriteInt64BigEndian(buf, h); ms.Write(buf); break;
                    case double d: BinaryPrimitives.WriteDoubleBigEndian(buf, d); ms.Write(buf); break;
                    case string s: WriteString(ms, s); break;
                    case byte[] b:
                        BinaryPrimitives.WriteInt32BigEndian(buf, b.Length);
                        ms.Write(buf[..4]);
                        ms.Write(b);
                        ms.Write(new byte[Pad(b.Length) - b.Length]);
                        break;
                }
            }
            return ms.ToArray();
        }

        internal static OscMessage ReadBody(string address, byte[] b, int count, int pos)
        {
            // OSC 1.0 lets old senders omit the type tag string: then there are no arguments.
            if (pos >= count)
                return new OscMessage(address);
            string tags = ReadString(b, count, ref pos);
            if (!tags.StartsWith(','))
                throw new FormatException("Missing OSC type tags");
            var args = new object[tags.Length - 1];
            for (int i = 1; i < tags.Length; i++)
            {
                args[i - 1] = tags[i] switch
                {
                    'i' => BinaryPrimitives.ReadInt32BigEndian(Take(b, count, ref pos, 4)),
                    'f' => BinaryPrimitives.ReadSingleBigEndian(Take(b, count, ref pos, 4)),
                    'h' => BinaryPrimitives.ReadInt64BigEndian(Take(b, count, ref pos, 8)),
                    'd' => BinaryPrimitives.ReadDoubleBigEndian(Take(b, count, ref pos, 8)),
                    's' or 'S' => ReadString(b, count, ref pos),
                    'b' => ReadBlob(b, count, ref pos),
                    'T' => true,
                    'F' => false,
                    'N' => null,
                    _ => throw new FormatException($"Unknown OSC type tag '{tags[i]}'")
                };
            }
            return new OscMessage(address, args);
        }

        private static byte[] ReadBlob(byte[] b, int count, ref int pos)
        {
            int n = BinaryPrimitives.ReadInt32BigEndian(Take(b, count, ref pos, 4));
            byte[] data = Take(b, count, ref pos, n).ToArray();
            pos = Pad(pos);
            return data;
        }

        public override string ToString() => Count == 0 ? Address : Address + ", " + string.Join(", ", arguments.Select(a => a is string s ? $"\"{s}\"" : Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture)));
    }
}
