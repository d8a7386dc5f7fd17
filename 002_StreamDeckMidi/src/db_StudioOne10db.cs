using System.Collections.Generic;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Ends at 16383 for +10 dB, with unity gain at 12451.
    /// </summary>
    class db_StudioOne10db : dbCurve
    {
        public override string Name { get; set; } = "Studio One";
        public override string InternalName { get; set; } = "db_StudioOne10db";

        /// <summary>
        /// Positions must rise entry by entry. Below 648, about 100 steps cover 10 to 13 dB, as
        /// from 563 at -71.8 to 648 at -60.9. Above that, the same distance covers about 1 dB, so
        /// small errors in the low entries show up as large readout jumps.
        /// </summary>
        public override List<dbPoint> Points { get; set; } = new List<dbPoint>()
        {
            new dbPoint(83, -133.2),
            new dbPoint(163, -123),
            new dbPoint(258, -110.9),
            new dbPoint(360, -97.9),
            new dbPoint(461, -84.9),
            new dbPoint(563, -71.8),
            new dbPoint(648, -60.9),
            new dbPoint(776, -58.8),
            new dbPoint(877, -57.7),
            new dbPoint(961, -56.9),
            new dbPoint(1046, -56),
            new dbPoint(1198, -54.5),
            new dbPoint(1282, -53.6),
            new dbPoint(1383, -52.6),
            new dbPoint(1468, -51.7),
            new dbPoint(1552, -50.9),
            new dbPoint(1722, -49.1),
            new dbPoint(1806, -48.3),
            new dbPoint(1975, -46.6),
            new dbPoint(2162, -44.7),
            new dbPoint(2400, -42.3),
            new dbPoint(2636, -39.9),
            new dbPoint(2906, -38.5),
            new dbPoint(3176, -37.2),
            new dbPoint(3396, -36.1),
            new dbPoint(3632, -34.9),
            new dbPoint(3868, -33.7),
            new dbPoint(4156, -32.2),
            new dbPoint(4428, -30.8),
            new dbPoint(4683, -29.5),
            new dbPoint(4904, -28.4),
            new dbPoint(5142, -27.2),
            new dbPoint(5311, -26.3),
            new dbPoint(5617, -24.8),
            new dbPoint(5820, -23.7),
            new dbPoint(6007, -22.8),
            new dbPoint(6211, -21.7),
            new dbPoint(6499, -20.3),
            new dbPoint(6769, -18.9),
            new dbPoint(7075, -17.3),
            new dbPoint(7312, -16.1),
            new dbPoint(7567, -14.8),
            new dbPoint(7924, -13),
            new dbPoint(8264, -11.3),
            new dbPoint(8586, -9.8),
            new dbPoint(9028, -8.7),
            new dbPoint(9436, -7.7),
            new dbPoint(10048, -6.1),
            new dbPoint(10490, -5),
            new dbPoint(11034, -3.6),
            new dbPoint(11561, -2.3),
            new dbPoint(12003, -1.1),
            new dbPoint(12156, -0.8),
            new dbPoint(12343, -0.3),
            new dbPoint(12451, 0),
            new dbPoint(12672, 0.6),
            new dbPoint(12842, 1),
            new dbPoint(13012, 1.4),
            new dbPoint(13199, 1.9),
            new dbPoint(13369, 2.3),
            new dbPoint(13539, 2.8),
            new dbPoint(13776, 3.4),
            new dbPoint(14235, 4.5),
            new dbPoint(14575, 5.4),
            new dbPoint(15034, 6.6),
            new dbPoint(15340, 7.3),
            new dbPoint(15442, 7.6),
            new dbPoint(15543, 7.9),
            new dbPoint(15645, 8.1),
            new dbPoint(15764, 8.4),
            new dbPoint(15985, 9),
            new dbPoint(16138, 9.4),
            new dbPoint(16257, 9.7),
            new dbPoint(16359, 9.9),
            new dbPoint(16383, 10)
        };
    }
}
