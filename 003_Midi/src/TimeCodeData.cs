/*
 * Keeps the timing state for one MIDI input. It estimates tempo from the arrival times of clock
 * ticks, and it assembles an SMPTE position from either a full time code byte array or eight
 * quarter-frame pieces. MidiClockReceived records each clock message in a rolling pulse list and
 * restarts the list after a long gap or a non-tick message. It recalculates BPM at most once per
 * DisplayPeriod and returns true only when the value changes. QuarterFrameReceived updates one
 * nibble per call, while FullTimeCodeReceived sets the whole position at once.
 */
using BarRaider.SdTools;
using Microsoft.VisualBasic;
using Midi.Messages;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;


namespace Midi
{
    public class TimeCodeData
    {
        /// <summary>
        /// Time of the last recorded pulse. Starting at MinValue makes the first tick take the
        /// reset path.
        /// </summary>
        private DateTime LatestClockReceivedAt = DateTime.MinValue;

        private DateTime LastDisplayAt = DateTime.MinValue;
        private const double DisplayPeriod = 200.0; // display every BPM every 200 mS 
        /// <summary>
        /// Recent clock messages. The list is trimmed to savedPulses only when BPM is recalculated.
        /// </summary>
        private List<PulseData> Pulses = new();
        private const int savedPulses = 50;


        // If ResetTime milliseconds laspses since last tick message then reset list of received tick messages
        // 500mS  is 120 beats per minute
        // 510mS is approximatly 118 beats per minute
        private const double ResetTime = 510.0;  

        private bool StartStopUsed = false;
        public string Port { get; set; }

        public int Hour { get; set; }
        public int Minute { get; set; }
        public int Second { get; set; }
        public int Frame { get; set; }
        public int SMPTEtype { get; set; }

        public int BPM { get; set; }

        /// <summary>
        /// Maps the 2-bit rate code to text. Codes outside 0–3 give "?? fps".
        /// </summary>
        public string SMPTE => SMPTEtype switch
        {
            0 => "24 fps",
            1 => "25 fps",
            2 => "30 fps(df)",
            3 => "30 fps",
            _ => "?? fps"
        };

        public bool MidiClockReceived(MidiClockMessage msg)
        {
            if (MyLogger.ShouldILogLevel2)
                MyLogger.Log(TracingLevel.DEBUG, $"TimeCodeData:MidiClockReceived [Received {Enum.GetName(typeof(MidiClockMessage.eClockMessageType), msg.ClockMessageType)}, port ({Port}) ]");
            // If Start or Stop Then do not reat the clock ticks
            if (msg.ClockMessageType != MidiClockMessage.eClockMessageType.Tick)
            {
                // A Start, Stop or Continue empties the list and then falls through, so it is
                // itself added below. Because each one clears the list first, the list holds at
                // most one non-tick entry.
                StartStopUsed = true;
                Pulses = new List<PulseData>();
            }
            // if ResetTime milliseconds laspses since last tick message then reset list of received tick messages
            else if (((DateTime)DateTime.Now) > LatestClockReceivedAt.AddMilliseconds(ResetTime))
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.DEBUG, $"TimeCodeData:MidiClockReceived [Count reset, port ({Port})]");
                // A gap longer than ResetTime since the last pulse starts the list over with this
                // tick alone and leaves BPM unchanged.
                Pulses = new List<PulseData>();
                Pulses.Add(new PulseData() { ReceivedAt = DateTime.Now, ClockMessageType = msg.ClockMessageType });
                LatestClockReceivedAt = DateTime.Now;
                return false;
            }

            var MaybeBPMChanged = false;
            if (((DateTime)DateTime.Now) > LastDisplayAt.AddMilliseconds(DisplayPeriod))
            {
                int newBPM = BPM;
                // At least 13 pulses are needed, so a fresh list keeps the previous BPM.
                if (Pulses.Count > 12)
                {
                    // With at most one non-tick entry filtered out, at least 12 ticks remain, so
                    // both ends of the list exist.
                    List<PulseData> aList = Pulses.Where(x => x.ClockMessageType == MidiClockMessage.eClockMessageType.Tick).ToList();
                    int totalCount = Math.Max(1, aList.Count - 1);
                    // Mean spacing is the span from the first tick to the last, divided by the
                    // number of gaps between them.
                    double mean = (aList[aList.Count - 1].ReceivedAt - aList[0].ReceivedAt).TotalMilliseconds / totalCount;

                    // mean is zero when all timestamps are equal. Skipping that case keeps the old
                    // BPM rather than dividing by zero.
                    if (mean != 0)
                    {
                        // MIDI clock sends 24 ticks per quarter note, so 24 tick spacings make one
                        // beat.
                        double tickPeriod = 24 * mean; // crochet aka beat aka beat period in mS
                        // For example, ticks 20.83 ms apart give a 500 ms beat, and 60000 / 500 =
                        // 120 BPM.
                        newBPM = Convert.ToInt32(Math.Round(60000.0 / tickPeriod));
                    }
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(TracingLevel.DEBUG, $"TimeCodeData:MidiClockReceived [BPM calculated totalCount=({totalCount}), mean=({mean}), BPM=({newBPM}), port ({Port})]");
                }

                LatestClockReceivedAt = DateTime.Now;
                LastDisplayAt = DateTime.Now;
                Pulses.Add(new PulseData() { ReceivedAt = DateTime.Now, ClockMessageType = msg.ClockMessageType });
                // The oldest pulses drop off first, keeping a window of the last 50.
                while (Pulses.Count > savedPulses)
                    Pulses.RemoveAt(0);
                // True only when the rounded value differs. BPM starts at 0, so the first nonzero
                // estimate reports true.
                MaybeBPMChanged = (newBPM != BPM);
                BPM = newBPM;
                return MaybeBPMChanged;
            }
            else
            {
                // Between recalculations pulses are only recorded, so the list can exceed
                // savedPulses until the next trim.
                Pulses.Add(new PulseData() { ReceivedAt = DateTime.Now, ClockMessageType = msg.ClockMessageType });
                LatestClockReceivedAt = DateTime.Now;
                return false;
            }
        }

        public void FullTimeCodeReceived(byte[] data)
        {
            // Needs at least 8 bytes. Byte 4 packs the rate code in bits 5–6 and the hour in bits
            // 0–4; for example, 0x61 gives SMPTEtype 3 and Hour 1.
            SMPTEtype = (data[4] & 0x60) >> 5;
            Hour = data[4] & 0x1F;
            Minute = data[5];
            Second = data[6];
            Frame = data[7];
            if (MyLogger.ShouldILogLevel2)
                MyLogger.Log(TracingLevel.DEBUG, $"TimeCodeData:FullTimeCodeReceived [Port:'{Port}' {Hour:D2}:{Minute:D2}:{Second:D2}.{Frame:D2} - {SMPTE}]");
        }

        public bool QuarterFrameReceived(MidiTimeCodeQuarterFrameMessage msg)
        {
            // Each call replaces one nibble and keeps the other, so Values must be 0–15. For
            // example, starting from Frame 0, piece 0 with 5 gives 5, then piece 1 with 1 gives
            // 21.
            switch (msg.MessageType)
            {
                case 0: // LSB of frame nibble
                    Frame = (Frame & 0x70) | msg.Values;
                    break;
                case 1: // MSB of frame nibble
                    Frame = (Frame & 0x0F) | (msg.Values << 4);
                    break;
                case 2: // LSB of seconds nibble
                    Second = (Second & 0x70) | msg.Values;
                    break;
                case 3: // MSB of seconds nibble
                    Second = (Second & 0x0F) | (msg.Values << 4);
                    break;
                case 4: // LSB of minutes nibble
                    Minute = (Minute & 0x70) | msg.Values;
                    break;
                case 5: // MSB of minutes nibble
                    Minute = (Minute & 0x0F) | (msg.Values << 4);
                    break;
                case 6: // LSB of hours nibble
                    Hour = (Hour & 0x70) | msg.Values;
                    break;
                case 7: // MSB of SMPTE type and Hours
                    // Bits 1–2 of Values hold the rate code and bit 0 is hour bit 4. For example,
                    // Values 7 gives SMPTEtype 3 and adds 16 to the hour.
                    SMPTEtype = (msg.Values & 0x06) >> 1;
                    Hour = (Hour & 0x0F) | ((msg.Values & 0x01) << 4);
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(TracingLevel.DEBUG, $"TimeCodeData:QuarterFrameReceived [{Hour:D2}:{Minute:D2}:{Second:D2}.{Frame:D2} - {SMPTE}]");
                    // Only piece 7 returns true. Other pieces, and any MessageType outside 0–7,
                    // return false.
                    return true;
            }
            return false;
        }

        public string ToStringAll()
        {
            // Same two-line layout as TimeMessage.ToString, without the port.
            return $"{Hour:D2}.{Minute:D2}\n{Second:D2}.{Frame:D2}";
        }
    }

    /// <summary>
    /// One recorded clock message: when it arrived and its type, which the BPM estimate uses to
    /// keep only ticks.
    /// </summary>
    class PulseData
    {
        public DateTime ReceivedAt { get; set; }
        public MidiClockMessage.eClockMessageType ClockMessageType { get; set; }
    }

    class DiffData
    {
        public int Count { get; set; }
        public double diff { get; set; }

    }
}
