using System;
using System.Linq;

namespace StreamDeck_Midi.VU
{
    /// <summary>
    /// Used by the dial to move VU image from -20 db to +3 db
    /// </summary>
    internal class VuMapper
    {
        /// <summary>
        /// Maps MIDI values onto a two-segment dB scale: MidiMinus20 to MidiZero covers -20..0 dB,
        /// MidiZero to MidiPlus3 covers 0..+3 dB. The three values must be strictly increasing, or
        /// a segment divides by zero.
        /// </summary>
        public int MidiMinus20 { get; set; } = 25;
        public int MidiZero { get; set; } = 70;
        public int MidiPlus3 { get; set; } = 127;

        /// <summary>
        /// Converts to a 0..127 position linear in dB. Example: MIDI 70 gives 0 dB, (0+20)/23*127 =
        /// 110.4, rounded to 110.
        /// </summary>
        public int Map(int midiValue)
        {
            double db = MapDb(midiValue);
            double normalized = (db + 20.0) / 23.0;

            int mapped = (int)Math.Round(normalized * 127.0, MidpointRounding.AwayFromZero);
            return Math.Clamp(mapped, 0, 127);
        }

        /// <summary>
        /// Values at or below MidiMinus20 clamp to -20, at or above MidiPlus3 to +3. Example: 47
        /// gives (47-25)/45*20-20 = -10.2 dB.
        /// </summary>
        public double MapDb(int midiValue)
        {
            if (midiValue <= MidiMinus20) return -20.0;
            if (midiValue >= MidiPlus3) return 3.0;

            if (midiValue <= MidiZero)
            {
                // segment 1
                double t1 = (double)(midiValue - MidiMinus20) / (double)(MidiZero - MidiMinus20); // 0..1
                return -20.0 + (t1 * 20.0);                                       // -20..0
            }
            else
            {
                // segment 2
                double t2 = (double)(midiValue - MidiZero) / (double)(MidiPlus3 - MidiZero);      // 0..1
                return t2 * 3.0;                                                  // 0..+3
            }
        }      
    }
}
