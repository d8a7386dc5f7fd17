using System.Collections.Generic;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Built-in curve spanning -68 dB at MIDI 82 up to +6 dB at exactly 16383, the 14-bit maximum.
    /// 0 dB lies at 13925, higher on the fader than in the other built-in curves. Points carry
    /// three decimals, yet the display format is "F2", so for example -64.642 would show as
    /// "-64.64". MIDI values ascend throughout, and new points must keep that order.
    /// </summary>
    internal class db_Live6db : dbCurve
    {
        /// <summary>
        /// Shows two decimals even though the stored values have three, so neighbouring points that
        /// differ by less than 0.005 dB would look the same.
        /// </summary>
        public override string format_1 { get; set; } = "F2";
        public override string Name { get; set; } = "Ableton Live";
        public override string InternalName { get; set; } = "db_Live6db";
        public override List<dbPoint> Points { get; set; } = new()
        {
new dbPoint(82, -68, null),
new dbPoint(252, -64.642, null),
new dbPoint(405, -62.129, null),
new dbPoint(422, -61.877, null),
new dbPoint(558, -60.107, null),
new dbPoint(609, -59.532, null),
new dbPoint(677, -58.773, null),
new dbPoint(813, -57.262, null),
new dbPoint(847, -56.866, null),
new dbPoint(1017, -55.004, null),
new dbPoint(1102, -54.087, null),
new dbPoint(1204, -53, null),
new dbPoint(1374, -51.231, null),
new dbPoint(1476, -50.223, null),
new dbPoint(1558, -49.355, null),
new dbPoint(1660, -48.37, null),
new dbPoint(1812, -46.887, null),
new dbPoint(1948, -45.598, null),
new dbPoint(2084, -44.319, null),
new dbPoint(2237, -42.923, null),
new dbPoint(2373, -41.712, null),
new dbPoint(2509, -40.535, null),
new dbPoint(2679, -39.096, null),
new dbPoint(2814, -37.984, null),
new dbPoint(2984, -36.63, null),
new dbPoint(3120, -35.581, null),
new dbPoint(3289, -34.295, null),
new dbPoint(3442, -33.188, null),
new dbPoint(3578, -32.216, null),
new dbPoint(3713, -31.274, null),
new dbPoint(3849, -30.37, null),
new dbPoint(3985, -29.489, null),
new dbPoint(4121, -28.638, null),
new dbPoint(4274, -27.711, null),
new dbPoint(4443, -26.719, null),
new dbPoint(4579, -25.964, null),
new dbPoint(4715, -25.226, null),
new dbPoint(4851, -24.518, null),
new dbPoint(5004, -23.756, null),
new dbPoint(5208, -22.795, null),
new dbPoint(5344, -22.187, null),
new dbPoint(5531, -21.398, null),
new dbPoint(5699, -20.733, null),
new dbPoint(5852, -20.164, null),
new dbPoint(6005, -19.63, null),
new dbPoint(6209, -18.971, null),
new dbPoint(6579, -17.933, null),
new dbPoint(6902, -17.147, null),
new dbPoint(7106, -16.648, null),
new dbPoint(7428, -15.86, null),
new dbPoint(7716, -15.16, null),
new dbPoint(7903, -14.703, null),
new dbPoint(8022, -14.414, null),
new dbPoint(8294, -13.748, null),
new dbPoint(8616, -12.959, null),
new dbPoint(8938, -12.173, null),
new dbPoint(9243, -11.43, null),
new dbPoint(9464, -10.891, null),
new dbPoint(9787, -10.103, null),
new dbPoint(9991, -9.606, null),
new dbPoint(10178, -9.149, null),
new dbPoint(10382, -8.65, null),
new dbPoint(10688, -7.903, null),
new dbPoint(11043, -7.036, null),
new dbPoint(11315, -6.373, null),
new dbPoint(11604, -5.667, null),
new dbPoint(11978, -4.754, null),
new dbPoint(12284, -4.008, null),
new dbPoint(12487, -3.508, null),
new dbPoint(12674, -3.054, null),
new dbPoint(12826, -2.68, null),
new dbPoint(13046, -2.145, null),
new dbPoint(13181, -1.813, null),
new dbPoint(13385, -1.318, null),
new dbPoint(13572, -0.862, null),
new dbPoint(13725, -0.488, null),
new dbPoint(13925, 0, null),
new dbPoint(14095, 0.414, null),
new dbPoint(14231, 0.747, null),
new dbPoint(14384, 1.121, null),
new dbPoint(14571, 1.576, null),
new dbPoint(14741, 1.991, null),
new dbPoint(14877, 2.324, null),
new dbPoint(15063, 2.78, null),
new dbPoint(15250, 3.234, null),
new dbPoint(15505, 3.858, null),
new dbPoint(15624, 4.149, null),
new dbPoint(15845, 4.688, null),
new dbPoint(15998, 5.062, null),
new dbPoint(16151, 5.436, null),
new dbPoint(16304, 5.809, null),
new dbPoint(16383, 6, null)
        };
    }
}
