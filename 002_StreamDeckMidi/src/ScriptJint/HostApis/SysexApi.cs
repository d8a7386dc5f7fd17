using System;
using System.Collections.Generic;
using System.Linq;
using Jint;
using Jint.Native;
using StreamDeck_Midi.Script.EventsV2;
using Midi.Messages;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
    /// <summary>
    /// Script-facing sysex helpers. Each accessor takes either raw bytes or a script value, and
    /// returns null (or JS null) when the message does not match the filter.
    /// </summary>
    internal class SysexApi
    {
        private readonly ScriptEngine_JavaScript se;

        public SysexApi(ScriptEngine_JavaScript se)
        {
            this.se = se;
        }

        public bool match(byte[] incomingSysex, string filter)
        {
            return TryMatch(incomingSysex, filter, out _);
        }

        public bool match(JsValue incomingSysex, string filter)
        {
            return TryMatch(ToByteArray(incomingSysex), filter, out _);
        }

        public string text(byte[] incomingSysex, string filter)
        {
            return TryMatch(incomingSysex, filter, out var bytes) ? Tools.GetASCIIString(bytes) : null;
        }

        public string text(JsValue incomingSysex, string filter)
        {
            return TryMatch(ToByteArray(incomingSysex), filter, out var bytes) ? Tools.GetASCIIString(bytes) : null;
        }

        public JsValue part(byte[] incomingSysex, string filter)
        {
            return TryMatch(incomingSysex, filter, out var bytes) ? JsValue.FromObject(se.engine, bytes.ToArray()) : JsValue.Null;
        }

        public JsValue part(JsValue incomingSysex, string filter)
        {
            return TryMatch(ToByteArray(incomingSysex), filter, out var bytes) ? JsValue.FromObject(se.engine, bytes.ToArray()) : JsValue.Null;
        }

        public string hex(byte[] incomingSysex, string filter)
        {
            return TryMatch(incomingSysex, filter, out var bytes) ? Tools.GetHexString(bytes) : null;
        }

        public string hex(JsValue incomingSysex, string filter)
        {
            return TryMatch(ToByteArray(incomingSysex), filter, out var bytes) ? Tools.GetHexString(bytes) : null;
        }

        /// <summary>
        /// Returns a slice of the hex string for the matched part. start is 1-based and raised to
        /// 1, len is floored at 0, and the slice is cut at the end of the string. Example: hex
        /// "F04110" with start 3 and len 10 gives "4110".
        /// </summary>
        public string midHex(byte[] incomingSysex, string filter, int start, int len)
        {
            string fullHex = hex(incomingSysex, filter);

            // A failed match and a match that extracted no bytes both end up here as null.
            if (string.IsNullOrEmpty(fullHex))
            {
                return null;
            }

            start = Math.Max(1, start);
            len = Math.Max(0, len);

            int zeroBasedStart = start - 1;

            // A start past the end gives an empty string rather than an exception from Substring.
            if (zeroBasedStart >= fullHex.Length)
            {
                return string.Empty;
            }

            int actualLen = Math.Min(len, fullHex.Length - zeroBasedStart);

            return fullHex.Substring(zeroBasedStart, actualLen);
        }

        public string midHex(JsValue incomingSysex, string filter, int start, int len)
        {
            return midHex(ToByteArray(incomingSysex), filter, start, len);
        }

        /// <summary>
        /// Converts whatever the script passed into a byte array. Returns null for null, undefined
        /// or unknown shapes, and TryMatch treats that null as no match.
        /// </summary>
        private byte[] ToByteArray(JsValue incomingSysex)
        {
            if (incomingSysex.IsNull() || incomingSysex.IsUndefined())
            {
                return null;
            }

            // This check comes before the JS array branch so that a host byte[] passed back from
            // part() is returned as it is, without copying element by element.
            if (incomingSysex.IsObject() &&
                incomingSysex.ToObject() is byte[] rawBytes)
            {
                return rawBytes;
            }

            if (incomingSysex.IsArray())
            {
                var arr = incomingSysex.AsArray();
                uint length = arr.Length;
                byte[] result = new byte[length];

                for (uint i = 0; i < length; i++)
                {
                    JsValue item = arr.Get(i);

                    // JS numbers are truncated toward zero and clamped to 0..255, so 300 becomes
                    // 255 and -1 becomes 0. Non-numeric entries become 0, which keeps the length
                    // and positions of the input.
                    if (item.IsNumber())
                    {
                        int val = (int)item.AsNumber();
                        result[i] = (byte)Math.Clamp(val, 0, 255);
                    }
                    else
                    {
                        result[i] = 0;
                    }
                }
                return result;
            }

            // Host arrays of other numeric element types are clamped the same way. Unknown element
            // types become 0, so the length is still kept.
            if (incomingSysex.IsObject() &&
                incomingSysex.ToObject() is Array array)
            {
                byte[] result = new byte[array.Length];
                for (int i = 0; i < array.Length; i++)
                {
                    object item = array.GetValue(i);
                    if (item is byte b) result[i] = b;
                    else if (item is sbyte sb) result[i] = (byte)Math.Clamp((int)sb, 0, 255);
                    else if (item is short s) result[i] = (byte)Math.Clamp((int)s, 0, 255);
                    else if (item is ushort us) result[i] = (byte)Math.Clamp((int)us, 0, 255);
                    else if (item is int ii) result[i] = (byte)Math.Clamp(ii, 0, 255);
                    else if (item is uint ui) result[i] = (byte)Math.Clamp((int)ui, 0, 255);
                    else if (item is long l) result[i] = (byte)Math.Clamp((int)l, 0, 255);
                    else if (item is ulong ul) result[i] = (byte)Math.Clamp((int)ul, 0, 255);
                    else if (item is double d) result[i] = (byte)Math.Clamp((int)d, 0, 255);
                    else result[i] = 0;
                }
                return result;
            }

            if (incomingSysex.IsObject() &&
                incomingSysex.ToObject() is IEnumerable<byte> list)
            {
                return list.ToArray();
            }

            // Mixed enumerables only recognise byte, int, long and double. Anything else becomes
            // 0.
            if (incomingSysex.IsObject() &&
                incomingSysex.ToObject() is IEnumerable<object> mixedEnumerable)
            {
                var byteList = new List<byte>();
                foreach (var item in mixedEnumerable)
                {
                    if (item is byte b) byteList.Add(b);
                    else if (item is int i) byteList.Add((byte)Math.Clamp(i, 0, 255));
                    else if (item is long l) byteList.Add((byte)Math.Clamp((int)l, 0, 255));
                    else if (item is double d) byteList.Add((byte)Math.Clamp((int)d, 0, 255));
                    else byteList.Add(0);
                }
                return byteList.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Runs the filter by setting up a sysexEvent with the filter as lowValue. highValue starts
        /// as null and is read back afterwards, so this relies on WillTriggerCommand storing the
        /// extracted bytes in highValue.
        /// </summary>
        private static bool TryMatch(byte[] incomingSyex, string filter, out List<byte> extracted)
        {
            extracted = null;

            // Empty input and a blank filter are never a match. These checks run before any event
            // object is built.
            if (incomingSyex == null || incomingSyex.Length == 0) return false;
            if (string.IsNullOrWhiteSpace(filter)) return false;

            var checker = new sysexEvent
            {
                Characteristics_Value = new Event_characteristics
                {
                    lowValue = filter,
                    highValue = null
                }
            };

            var message = new SysExMessage(incomingSyex.ToList(), string.Empty, string.Empty);

            if (!checker.WillTriggerCommand(string.Empty, message)) return false;

            extracted = checker.Characteristics_Value?.highValue as List<byte>;
            // A match that extracted nothing still returns true with an empty list. Callers can
            // therefore tell this case apart from no match.
            if (extracted == null) extracted = new List<byte>();

            return true;
        }
    }
}
