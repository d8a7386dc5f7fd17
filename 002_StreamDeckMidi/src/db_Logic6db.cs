using System.Collections.Generic;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Maps a fader position to a decibel readout through the table below, which tops out at 14843
    /// for +6 dB rather than at the 14-bit limit 16383.
    /// </summary>
    class db_Logic6db : dbCurve
    {
        public override string Name { get; set; } = "Logic";
        public override string InternalName { get; set; } = "db_Logic6db";

        /// <summary>
        /// Points must stay in ascending position order; the first entry, 38 at -129 dB, is the
        /// floor of the table. Spacing is uneven, so 1 dB near unity takes about 400 steps, as from
        /// 12042 at -1 to 12441 at 0.
        /// </summary>
        public override List<dbPoint> Points { get; set; } = new List<dbPoint>()
        {
            new dbPoint(38, -129),
            new dbPoint(127, -95),
            new dbPoint(140, -90),
            new dbPoint(153, -85),
            new dbPoint(166, -80),
            new dbPoint(179, -75),
            new dbPoint(192, -70),
            new dbPoint(324, -65),
            new dbPoint(457, -60),
            new dbPoint(647, -58),
            new dbPoint(874, -56),
            new dbPoint(1090, -54),
            new dbPoint(1276, -52),
            new dbPoint(1446, -50),
            new dbPoint(1691, -48),
            new dbPoint(1917, -46),
            new dbPoint(2130, -44),
            new dbPoint(2340, -42),
            new dbPoint(2564, -40),
            new dbPoint(2750, -38),
            new dbPoint(2953, -36),
            new dbPoint(3261, -34),
            new dbPoint(3651, -32),
            new dbPoint(3990, -30),
            new dbPoint(4245, -28),
            new dbPoint(4515, -26),
            new dbPoint(4812, -24),
            new dbPoint(5064, -22),
            new dbPoint(5293, -20),
            new dbPoint(5532, -19),
            new dbPoint(5771, -18),
            new dbPoint(6013, -17),
            new dbPoint(6256, -16),
            new dbPoint(6478, -15),
            new dbPoint(6701, -14),
            new dbPoint(6939, -13),
            new dbPoint(7177, -12),
            new dbPoint(7389, -11),
            new dbPoint(7602, -10),
            new dbPoint(8177, -9),
            new dbPoint(8738, -8),
            new dbPoint(9297, -7),
            new dbPoint(9873, -6),
            new dbPoint(10450, -5),
            new dbPoint(10848, -4),
            new dbPoint(11246, -3),
            new dbPoint(11644, -2),
            new dbPoint(12042, -1),
            new dbPoint(12441, 0),
            new dbPoint(12844, 1),
            new dbPoint(13248, 2),
            new dbPoint(13651, 3),
            new dbPoint(14055, 4),
            new dbPoint(14459, 5),
            new dbPoint(14843, 6)
        };
    }
}
