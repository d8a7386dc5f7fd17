// Stands in for the Rug.Osc library (not served here): an OSC 1.0 bundle, read and enumerated as its packets.
using System.Buffers.Binary;
using System.Collections;

namespace Rug.Osc.Core
{
    public class OscBundle : OscPacket, IEnumerable<OscPacket>
    {
        private readonly List<OscPacket> packets = new();

        internal static OscBundle ReadBody(byte[] b, int count, int pos)
        {
            var bundle = new OscBundle();
            Take(b, count, ref pos, 8); // time tag: not applied by the callers
            while (pos < count)
            {
                int size = BinaryPrimitives.ReadInt32BigEndian(Take(b, count, ref pos, 4));
                byte[] element = Take(b, count, ref pos, size).ToArray();
                bundle.packets.Add(Read(element, size));
            }
            return bundle;
        }

        public IEnumerator<OscPacket> GetEnumerator() => packets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
