// Stands in for the Rug.Osc library (not served here): the OSC 1.0 packet base, parsing messages and bundles.
using System.Buffers.Binary;
using System.Text;

namespace Rug.Osc.Core
{
    public abstract class OscPacket
    {
        public static OscPacket Read(byte[] bytes, int count)
        {
            int pos = 0;
            string head = ReadString(bytes, count, ref pos);
            if (head == "#bundle")
                return OscBundle.ReadBody(bytes, count, pos);
            if (!head.StartsWith('/'))
                throw new FormatException("Not an OSC packet");
            return OscMessage.ReadBody(head, bytes, count, pos);
        }

        internal static int Pad(int n) => (n + 3) & ~3;

        internal static ReadOnlySpan<byte> Take(byte[] b, int count, ref int pos, int n)
        {
            if (n < 0 || pos + n > count)
                throw new FormatException("OSC packet too short");
            var span = new ReadOnlySpan<byte>(b, pos, n);
            pos += n;
            return span;
        }

        internal static string ReadString(byte[] b, int count, ref int pos)
        {
            int end = pos < count ? Array.IndexOf(b, (byte)0, pos, count - pos) : -1;
            if (end < 0)
                throw new FormatException("Unterminated OSC string");
            string s = Encoding.UTF8.GetString(b, pos, end - pos);
            pos = Pad(end + 1);
            return s;
        }

        internal static void WriteString(Stream s, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            s.Write(b);
            s.Write(new byte[Pad(b.Length + 1) - b.Length]);
        }
    }
}
