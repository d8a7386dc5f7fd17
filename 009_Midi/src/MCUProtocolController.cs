/*
 * Keeps a text copy of the Mackie Control LCD for each in port, filled from SysEx messages that
 * the shared MidiController receives. Each LCD update writes characters at an offset into a
 * 112-character buffer. Then LCDChangedEvent is raised once for each strip touched, with that
 * strip's upper and lower row. Time code messages are passed on as TimeCodeChangedEvent. Readers
 * take rows or a two-line strip, and each buffer is locked while it is read or written.
 */
using System.Collections.Concurrent;
using BarRaider.SdTools;
using Midi.Messages;
using StreamDeckLogger;

namespace Midi
{
    /// <summary>
    /// Keeps the LCD of every Mackie Control input port: 2 rows of 56 characters, 7 per channel strip, written by
    /// SysEx 00 00 66 14 (15 on an extender) 12 offset chars.
    /// </summary>
    public class MCUProtocolController
    {
        private const int RowLength = 56;
        /// <summary>
        /// 56 / 7 = 8 strips per row, numbered 0 to 7.
        /// </summary>
        private const int StripWidth = 7;
        private static readonly MCUProtocolController instance = new MCUProtocolController();
        /// <summary>
        /// One buffer per in port. A null port is keyed under the empty string, and a new buffer
        /// starts as 112 spaces.
        /// </summary>
        private readonly ConcurrentDictionary<string, char[]> lcds = new ConcurrentDictionary<string, char[]>();

        public delegate void LCDChanged(string midiIn, int track, string upperRow, string lowerRow);
        public event LCDChanged LCDChangedEvent;
        public delegate void TimeCodeChanged(string midiIn);
        public event TimeCodeChanged TimeCodeChangedEvent;

        public static MCUProtocolController Instance { get { return instance; } }

        /// <summary>
        /// Private: the singleton subscribes once, when the type's static instance is created.
        /// </summary>
        private MCUProtocolController()
        {
            MidiController.Instance.SysExReceivedEvent += SysExReceived;
            MidiController.Instance.TimeReceivedEvent += message => TimeCodeChangedEvent?.Invoke(message.MidiIn);
        }

        private void SysExReceived(SysExMessage message, List<string> eventChain)
        {
            // Only LCD writes are handled: after the header, byte 0 must be 0x12 and byte 1 holds
            // the offset. Shorter payloads are ignored.
            if (!Tools.GetSysexWithoutHeader(message.Data, out List<byte> data) || data.Count < 2 || data[0] != 0x12)
                return;

            int offset = data[1];
            // Takes text bytes up to the first byte with the high bit set.
            List<byte> chars = data.Skip(2).TakeWhile(b => b < 0x80).ToList();
            char[] lcd = lcds.GetOrAdd(message.MidiIn ?? string.Empty, _ => new string(' ', 2 * RowLength).ToCharArray());
            lock (lcd)
            {
                // Characters past position 111 are dropped instead of wrapping.
                for (int i = 0; i < chars.Count && offset + i < lcd.Length; i++)
                    lcd[offset + i] = chars[i] < 0x20 ? ' ' : (char)chars[i];
            }

            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"MCUProtocolCtrl:LCD [{message.MidiIn} offset({offset}) text({new string(chars.Select(b => (char)b).ToArray())})]");

            // Example: offset 60 with 10 characters covers positions 60..69. p % 56 gives 4..13,
            // and dividing by 7 gives strips 0 and 1, so two events are raised, each with both
            // rows of its strip.
            foreach (int track in Enumerable.Range(offset, chars.Count).Where(p => p < lcd.Length).Select(p => (p % RowLength) / StripWidth).Distinct())
                LCDChangedEvent?.Invoke(message.MidiIn, track, GetLCDRow(message.MidiIn, track, "Upper"), GetLCDRow(message.MidiIn, track, "Lower"));
        }

        /// <summary>
        /// The 7 characters of strip nr (0 to 7) in row "Upper" or "Lower"; empty for anything else.
        /// </summary>
        public string GetLCDRow(string midiIn, int nr, string row)
        {
            // Upper starts at 0 and Lower at 56. Any other text gives -1 and an empty result.
            int start = row == "Upper" ? 0 : row == "Lower" ? RowLength : -1;
            if (start < 0 || nr < 0 || nr > 7 || !lcds.TryGetValue(midiIn ?? string.Empty, out char[] lcd))
                return string.Empty;
            // Example: nr 3 in the lower row reads positions 56 + 21 = 77 to 83. An unknown port
            // returns empty instead of a blank row.
            lock (lcd) return new string(lcd, start + nr * StripWidth, StripWidth);
        }

        public string GetLCDStrip(string midiIn, int nr)
        {
            // Joins the trimmed rows with a newline; a strip blank in both rows gives an empty
            // string.
            return $"{GetLCDRow(midiIn, nr, "Upper").Trim()}\n{GetLCDRow(midiIn, nr, "Lower").Trim()}".Trim();
        }
    }
}
