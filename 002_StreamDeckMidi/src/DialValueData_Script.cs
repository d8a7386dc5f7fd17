using System;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Mirrors the non-MCU path of DialValueData for script use, with the same folding and
    /// percentage rules.
    /// </summary>
    internal class DialValueData_Script
    {
        public bool ParametersUseHighRange { get; set; }

        public int RealMin { get; set; }
        int RealMax { get; set; }
        public int RealSteps { get; set; }
        public int LimitedRealVal { get; set; }

        public float RealPercent { get; set; }

        int Min127 { get; set; }
        int Max127 { get; set; }
        public int Steps127 { get; set; }
        int Midi127 { get; set; }
        int Midpoint127 { get; set; }
        public int LimitedVal127 { get; set; }

        public int MidiPercent127 { get; set; }

        public DialValueData_Script(int realMidiValue, int min = 0, int max = 127)
        {

            // A bound above 127 is taken as a 14-bit range.
            ParametersUseHighRange = Math.Max(min, max) > 127;

            // Swapped min and max still give an ordered real range. The 127 scale below uses the
            // raw values.
            RealMin = Math.Min(min, max);
            RealMax = Math.Max(min, max);
            RealSteps = RealMax - RealMin;
            LimitedRealVal = Tools.LimitToIntRange(realMidiValue, RealMin, RealMax);

            // RealPercent stays fractional, while MidiPercent127 below is truncated to an integer.
            RealPercent = 100f * (LimitedRealVal - RealMin) / (RealSteps == 0 ? 1 : RealSteps);

            Min127 = ParametersUseHighRange ? min / 128 : min;
            Max127 = ParametersUseHighRange ? max / 128 : max;
            Steps127 = Max127 - Min127;
            // For example, 8192 in the range 0-16383 gives 64, and MidiPercent127 then reads 50.
            Midi127 = ParametersUseHighRange ? realMidiValue / 128 : realMidiValue;
            Midpoint127 = Min127 + Steps127 / 2;
            LimitedVal127 = Tools.LimitToIntRange(Midi127, Min127, Max127);
            MidiPercent127 = 100 * (LimitedVal127 - Min127) / (Steps127 == 0 ? 1 : Steps127);
        }
    }
}
