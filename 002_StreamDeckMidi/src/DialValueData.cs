using System;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Holds one dial value expressed two ways: in its real range, and folded to a 0-127 scale with
    /// percentages.
    /// </summary>
    internal class DialValueData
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

        /// <summary>
        /// The range defaults to 0-127, and a max above 127 marks the parameters as 14-bit.
        /// </summary>
        public DialValueData(MCUButtonCommand command,bool isMCU, int realMidiValue, int min = 0, int max = 127)
        {
            if (isMCU)
            {
                if (command?.ButtonType == MCUButtonCommand.eButtonType.Fader)
                {
                    // With max at 127 or below, the bounds are widened by 128 to match 14-bit
                    // fader values. For example, 0-127 becomes 0-16256.
                    ParametersUseHighRange = max > 127;

                    RealMin = ParametersUseHighRange ?min : min * 128;
                    RealMax = ParametersUseHighRange ? max : max * 128;
                    RealSteps = RealMax - RealMin;
                    LimitedRealVal = Tools.LimitToIntRange(realMidiValue, RealMin, RealMax);

                    Min127 = ParametersUseHighRange ? min / 128 : min;
                    Max127 = ParametersUseHighRange ? max / 128 : max;
                    Steps127 = Max127 - Min127;
                    // Fader values always arrive in the high range here, so dividing by 128 gives
                    // the 7-bit value. For example, 8192 becomes 64.
                    Midi127 = realMidiValue / 128;
                    Midpoint127 = Min127 + Steps127 / 2;
                    LimitedVal127 = Tools.LimitToIntRange(Midi127, Min127, Max127);
                    // Integer division truncates the percentage, and a zero-width range divides by
                    // 1 so it never throws.
                    MidiPercent127 = 100 * (LimitedVal127 - Min127) / (Steps127 == 0 ? 1 : Steps127);

                    RealPercent = 100f * (LimitedRealVal - RealMin) / (RealSteps == 0 ? 1 : RealSteps);
                }
                else if (command?.ButtonType == MCUButtonCommand.eButtonType.Rotary)
                {
                    RealMin = 0;
                    RealMax = 10;
                    RealSteps = 10;
                    // The value is shifted down by one before clamping, so an incoming 1 becomes 0
                    // and 11 becomes 10. This gives 11 positions, 0 to 10.
                    LimitedRealVal = Tools.LimitToIntRange(realMidiValue-1, 0, 10);

                    // Scales 0-10 onto 0-128, so 10 gives 128. The next line clamps that to 127.
                    Midi127 = 128 * LimitedRealVal / 10;
                    LimitedVal127 = Tools.LimitToIntRange(Midi127, 0, 127);
                    // Divides by 128, not 127, so the maximum of 127 reads as 99 percent.
                    MidiPercent127 = 100 * LimitedVal127 / 128;

                    RealPercent = 100f * (LimitedRealVal - RealMin) / (RealSteps == 0 ? 1 : RealSteps);
                }
                else
                {
                    RealMin = min;
                    RealMax = max;
                    RealSteps = RealMax - RealMin;
                    LimitedRealVal = Tools.LimitToIntRange(realMidiValue, RealMin, RealMax);

                    Min127 = min;
                    Max127 = max;
                    Steps127 = Max127 - Min127;
                    Midi127 = realMidiValue;
                    Midpoint127 = Min127 + Steps127 / 2;
                    LimitedVal127 = Tools.LimitToIntRange(Midi127, Min127, Max127);
                    MidiPercent127 = 100 * (LimitedVal127 - Min127) / (Steps127 == 0 ? 1 : Steps127);


                    RealPercent = 100f * (LimitedRealVal - RealMin) / (RealSteps == 0 ? 1 : RealSteps);
                }
            }
            else
            {
                ParametersUseHighRange = Math.Max(min, max) > 127;
                
                // Outside MCU, min and max may come in either order, so the real range is
                // normalised. The 127 bounds below still use the raw min and max.
                RealMin = Math.Min(min, max);
                RealMax = Math.Max(min, max);
                RealSteps = RealMax - RealMin;
                LimitedRealVal = Tools.LimitToIntRange(realMidiValue, RealMin, RealMax);

                RealPercent = 100f * (LimitedRealVal - RealMin) / (RealSteps == 0 ? 1 : RealSteps);

                // For 14-bit ranges both bounds and the value are divided by 128. For example,
                // 0-16383 becomes 0-127.
                Min127 = ParametersUseHighRange?min/128:min;
                Max127 = ParametersUseHighRange?max/128:max;
                Steps127 = Max127 - Min127;
                Midi127 = ParametersUseHighRange ? realMidiValue / 128 : realMidiValue;
                Midpoint127 = Min127 + Steps127 / 2;
                LimitedVal127 = Tools.LimitToIntRange(Midi127, Min127, Max127);
                MidiPercent127 = 100 * (LimitedVal127 - Min127) / (Steps127 == 0 ? 1 : Steps127);

            }
        }
    }
}
