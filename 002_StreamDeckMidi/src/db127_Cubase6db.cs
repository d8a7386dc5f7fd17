using System.Collections.Generic;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Maps each 0–127 controller value to the level shown on a Cubase/Nuendo fader with a +6 dB
    /// ceiling. The table has one point per controller value, in ascending order, so point N is the
    /// level for value N. Levels rise strictly from -1000 at 0 to 6.02 at 127, and 0 dB falls
    /// between 100 (-0.03) and 101 (0.25).
    /// </summary>
    class db127_Cubase6db : dbCurve
    {
        /// <summary>
        /// Shows levels with two decimals, for example -9.88 or 0.25, because the values above 57
        /// carry hundredths.
        /// </summary>
        public override string format_1 { get; set; } = "F2";
        /// <summary>
        /// Text shown to the user when picking a curve; it can be edited freely.
        /// </summary>
        public override string Name { get; set; } = "Cubase/Nuendo - 6db";
        /// <summary>
        /// Stable identifier for this curve, kept apart from the display name. Renaming it can
        /// break anything that refers to the curve by this string.
        /// </summary>
        public override string InternalName { get; set; } = "db_Cubase6db";
        /// <summary>
        /// Point 0 holds -1000 instead of a real level to mark a fully closed fader, far below the
        /// -80.40 at value 1.
        /// </summary>
        public override List<dbPoint> Points { get; set; } = new List<dbPoint>()
        {
            new dbPoint(0, -1000),
            new dbPoint(1, -80.40),
			new dbPoint(2, -68.40),
			new dbPoint(3, -61.30),
			new dbPoint(4, -56.30),
			new dbPoint(5, -52.50),
			new dbPoint(6, -49.30),
			new dbPoint(7, -46.60),
			new dbPoint(8, -44.30),
			new dbPoint(9, -42.20),
			new dbPoint(10, -40.40),
			new dbPoint(11, -38.80),
			new dbPoint(12, -37.30),
			new dbPoint(13, -35.90),
			new dbPoint(14, -34.60),
			new dbPoint(15, -33.40),
			new dbPoint(16, -32.30),
			new dbPoint(17, -31.20),
			new dbPoint(18, -30.20),
			new dbPoint(19, -29.30),
			new dbPoint(20, -28.40),
			new dbPoint(21, -27.50),
			new dbPoint(22, -26.70),
			new dbPoint(23, -25.90),
			new dbPoint(24, -25.20),
			new dbPoint(25, -24.50),
			new dbPoint(26, -23.80),
			new dbPoint(27, -23.20),
			new dbPoint(28, -22.50),
			new dbPoint(29, -21.90),
			new dbPoint(30, -21.30),
			new dbPoint(31, -20.80),
			new dbPoint(32, -20.20),
			new dbPoint(33, -19.70),
			new dbPoint(34, -19.20),
			new dbPoint(35, -18.70),
			new dbPoint(36, -18.20),
			new dbPoint(37, -17.70),
			new dbPoint(38, -17.20),
			new dbPoint(39, -16.80),
			new dbPoint(40, -16.30),
			new dbPoint(41, -15.90),
			new dbPoint(42, -15.50),
			new dbPoint(43, -15.10),
			new dbPoint(44, -14.70),
			new dbPoint(45, -14.30),
			new dbPoint(46, -13.90),
			new dbPoint(47, -13.50),
			new dbPoint(48, -13.20),
			new dbPoint(49, -12.80),
			new dbPoint(50, -12.50),
			new dbPoint(51, -12.10),
			new dbPoint(52, -11.80),
			new dbPoint(53, -11.40),
			new dbPoint(54, -11.10),
			new dbPoint(55, -10.80),
			new dbPoint(56, -10.50),
			new dbPoint(57, -10.20),
			new dbPoint(58, -9.88),
			new dbPoint(59, -9.58),
			new dbPoint(60, -9.29),
			new dbPoint(61, -9.01),
			new dbPoint(62, -8.72),
			new dbPoint(63, -8.44),
			new dbPoint(64, -8.17),
			new dbPoint(65, -7.90),
			new dbPoint(66, -7.64),
			new dbPoint(67, -7.38),
			new dbPoint(68, -7.12),
			new dbPoint(69, -6.86),
			new dbPoint(70, -6.61),
			new dbPoint(71, -6.37),
			new dbPoint(72, -6.13),
			new dbPoint(73, -5.85),
			new dbPoint(74, -5.54),
			new dbPoint(75, -5.25),
			new dbPoint(76, -4.97),
			new dbPoint(77, -4.70),
			new dbPoint(78, -4.43),
			new dbPoint(79, -4.18),
			new dbPoint(80, -3.93),
			new dbPoint(81, -3.69),
			new dbPoint(82, -3.45),
			new dbPoint(83, -3.22),
			new dbPoint(84, -3.00),
			new dbPoint(85, -2.78),
			new dbPoint(86, -2.57),
			new dbPoint(87, -2.36),
			new dbPoint(88, -2.16),
			new dbPoint(89, -1.96),
			new dbPoint(90, -1.76),
			new dbPoint(91, -1.58),
			new dbPoint(92, -1.39),
			new dbPoint(93, -1.21),
			new dbPoint(94, -1.03),
			new dbPoint(95, -0.86),
			new dbPoint(96, -0.69),
			new dbPoint(97, -0.52),
			new dbPoint(98, -0.35),
			new dbPoint(99, -0.19),
			new dbPoint(100, -0.03),
			new dbPoint(101, 0.25),
			new dbPoint(102, 0.56),
			new dbPoint(103, 0.86),
			new dbPoint(104, 1.15),
			new dbPoint(105, 1.43),
			new dbPoint(106, 1.70),
			new dbPoint(107, 1.96),
			new dbPoint(108, 2.22),
			new dbPoint(109, 2.46),
			new dbPoint(110, 2.70),
			new dbPoint(111, 2.94),
			new dbPoint(112, 3.17),
			new dbPoint(113, 3.39),
			new dbPoint(114, 3.61),
			new dbPoint(115, 3.82),
			new dbPoint(116, 4.02),
			new dbPoint(117, 4.23),
			new dbPoint(118, 4.42),
			new dbPoint(119, 4.62),
			new dbPoint(120, 4.80),
			new dbPoint(121, 4.99),
			new dbPoint(122, 5.17),
			new dbPoint(123, 5.35),
			new dbPoint(124, 5.52),
			new dbPoint(125, 5.69),
			new dbPoint(126, 5.86),
			new dbPoint(127, 6.02)
        };
    }
}
