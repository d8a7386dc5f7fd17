using System.Collections.Generic;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Built-in curve topping out near +12 dB. The last point is 16369, not 16383, at 10.33 dB, so
    /// the listed range does not reach the full 14-bit span. 0 dB is at 12864. MIDI values are
    /// listed in ascending order. The gap between 212 and 317 is wider than the roughly 26-step
    /// spacing around it.
    /// </summary>
    internal class db_Cubase12db : dbCurve
    {
        /// <summary>
        /// "F2" is the .NET fixed-point format with two decimals. It matches the precision of
        /// points such as -9.29, which would show as "-9.29" rather than being rounded to one
        /// place.
        /// </summary>
        public override string format_1 { get; set; } = "F2";
        public override string Name { get; set; } = "Cubase/Nuendo, 12dB";
        public override string InternalName { get; set; } = "db_Cubase12db";
        public override List<dbPoint> Points { get; set; } = new()
{
new dbPoint(26, -104, null),
new dbPoint(53, -98, null),
new dbPoint(79, -94.5, null),
new dbPoint(106, -92, null),
new dbPoint(132, -90, null),
new dbPoint(158, -88.1, null),
new dbPoint(185, -86.3, null),
new dbPoint(212, -84.5, null),
new dbPoint(317, -78.1, null),
new dbPoint(343, -76.6, null),
new dbPoint(370, -75.2, null),
new dbPoint(396, -73.9, null),
new dbPoint(423, -72.6, null),
new dbPoint(449, -71.3, null),
new dbPoint(475, -70.1, null),
new dbPoint(502, -68.9, null),
new dbPoint(528, -67.8, null),
new dbPoint(555, -66.7, null),
new dbPoint(581, -65.6, null),
new dbPoint(607, -64.6, null),
new dbPoint(634, -63.6, null),
new dbPoint(661, -62.6, null),
new dbPoint(686, -61.7, null),
new dbPoint(713, -60.8, null),
new dbPoint(747, -59.9, null),
new dbPoint(822, -59, null),
new dbPoint(895, -58.2, null),
new dbPoint(970, -57.4, null),
new dbPoint(1045, -56.6, null),
new dbPoint(1120, -55.8, null),
new dbPoint(1195, -55.1, null),
new dbPoint(1268, -54.4, null),
new dbPoint(1343, -53.6, null),
new dbPoint(1493, -52.3, null),
new dbPoint(1641, -51, null),
new dbPoint(1781, -49.8, null),
new dbPoint(2034, -46.9, null),
new dbPoint(2286, -44.4, null),
new dbPoint(2539, -42.1, null),
new dbPoint(2792, -40.1, null),
new dbPoint(3083, -38.2, null),
new dbPoint(3375, -36.5, null),
new dbPoint(3665, -35, null),
new dbPoint(3957, -33.5, null),
new dbPoint(4249, -32.2, null),
new dbPoint(4817, -29.9, null),
new dbPoint(5110, -27.9, null),
new dbPoint(5404, -26.1, null),
new dbPoint(5699, -24.5, null),
new dbPoint(6140, -22.5, null),
new dbPoint(6581, -20.8, null),
new dbPoint(7049, -18.9, null),
new dbPoint(7438, -16.9, null),
new dbPoint(7827, -15, null),
new dbPoint(8118, -13.6, null),
new dbPoint(8410, -12.2, null),
new dbPoint(8701, -10.7, null),
new dbPoint(9134, -9.29, null),
new dbPoint(9707, -7.85, null),
new dbPoint(10281, -6.42, null),
new dbPoint(10855, -4.98, null),
new dbPoint(11625, -3.07, null),
new dbPoint(12204, -1.64, null),
new dbPoint(12590, -0.68, null),
new dbPoint(12782, -0.2, null),
new dbPoint(12821, -0.11, null),
new dbPoint(12864, 0, null),
new dbPoint(12980, 0.29, null),
new dbPoint(13057, 0.48, null),
new dbPoint(13173, 0.77, null),
new dbPoint(13558, 1.72, null),
new dbPoint(13944, 2.68, null),
new dbPoint(14523, 4.11, null),
new dbPoint(15043, 5.55, null),
new dbPoint(15612, 7.46, null),
new dbPoint(16039, 8.9, null),
new dbPoint(16369, 10.33, null)
        };
    }
}
