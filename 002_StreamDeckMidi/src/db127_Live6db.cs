using System.Collections.Generic;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Maps each 0–127 controller value to the level shown on an Ableton Live mixer fader. There is
    /// one point per value, in ascending order. From about value 55 upward the levels climb in
    /// nearly even steps of about 0.31 dB, for example 100 is -2.50 and 101 is -2.19. Below that
    /// the steps grow wider toward the bottom of the range.
    /// </summary>
    class db127_Live6db : dbCurve
    {
        /// <summary>
        /// Two decimals, matching the hundredths stored in the table, for example -67.05.
        /// </summary>
        public override string format_1 { get; set; } = "F2";
        /// <summary>
        /// Display name shown to the user; only this text changes the menu label.
        /// </summary>
        public override string Name { get; set; } = "Ableton Live";
        /// <summary>
        /// Stable identifier for this curve, separate from the display name; changing it can break
        /// anything that refers to the curve by this string.
        /// </summary>
        public override string InternalName { get; set; } = "db_Live6db";
        /// <summary>
        /// Point 0 holds -1000 as the closed-fader level, below the -67.05 at value 1. The top
        /// point is 6.00 and 0 dB is crossed between values 107 (-0.30) and 108 (0.02).
        /// </summary>
        public override List<dbPoint> Points { get; set; } = new List<dbPoint>()
        {
            new dbPoint(0, -1000),
            new dbPoint(1,-67.05),
			new dbPoint(2, -64.53),
			new dbPoint(3, -62.40),
			new dbPoint(4, -60.61),
			new dbPoint(5, -59.15),
			new dbPoint(6, -57.67),
			new dbPoint(7, -56.23),
			new dbPoint(8, -54.83),
			new dbPoint(9, -53.48),
			new dbPoint(10, -52.12),
			new dbPoint(11, -50.77),
			new dbPoint(12, -49.47),
			new dbPoint(13, -48.19),
			new dbPoint(14, -47.00),
			new dbPoint(15, -45.71),
			new dbPoint(16, -44.50),
			new dbPoint(17, -43.32),
			new dbPoint(18, -42.17),
			new dbPoint(19, -41.10),
			new dbPoint(20, -39.93),
			new dbPoint(21, -38.84),
			new dbPoint(22, -37.79),
			new dbPoint(23, -36.80),
			new dbPoint(24, -35.76),
			new dbPoint(25, -34.77),
			new dbPoint(26, -33.81),
			new dbPoint(27, -32.88),
			new dbPoint(28, -31.98),
			new dbPoint(29, -31.10),
			new dbPoint(30, -30.23),
			new dbPoint(31, -29.40),
			new dbPoint(32, -28.59),
			new dbPoint(33, -27.81),
			new dbPoint(34, -27.05),
			new dbPoint(35, -26.31),
			new dbPoint(36, -25.60),
			new dbPoint(37, -24.92),
			new dbPoint(38, -24.26),
			new dbPoint(39, -23.63),
			new dbPoint(40, -23.01),
			new dbPoint(41, -22.43),
			new dbPoint(42, -21.87),
			new dbPoint(43, -21.33),
			new dbPoint(44, -20.82),
			new dbPoint(45, -20.33),
			new dbPoint(46, -19.87),
			new dbPoint(47, -19.44),
			new dbPoint(48, -19.02),
			new dbPoint(49, -18.64),
			new dbPoint(50, -18.27),
			new dbPoint(51, -17.94),
			new dbPoint(52, -17.62),
			new dbPoint(53, -17.30),
			new dbPoint(54, -17.00),
			new dbPoint(55, -16.67),
			new dbPoint(56, -16.36),
			new dbPoint(57, -16.05),
			new dbPoint(58, -15.73),
			new dbPoint(59, -15.41),
			new dbPoint(60, -15.10),
			new dbPoint(61, -14.79),
			new dbPoint(62, -14.47),
			new dbPoint(63, -14.15),
			new dbPoint(64, -13.84),
			new dbPoint(65, -13.53),
			new dbPoint(66, -13.21),
			new dbPoint(67, -12.90),
			new dbPoint(68, -12.58),
			new dbPoint(69, -12.27),
			new dbPoint(70, -11.95),
			new dbPoint(71, -11.64),
			new dbPoint(72, -11.32),
			new dbPoint(73, -11.01),
			new dbPoint(74, -10.69),
			new dbPoint(75, -10.38),
			new dbPoint(76, -10.06),
			new dbPoint(77, -9.75),
			new dbPoint(78, -9.43),
			new dbPoint(79, -9.12),
			new dbPoint(80, -8.80),
			new dbPoint(81, -8.45),
			new dbPoint(82, -8.17),
			new dbPoint(83, -7.86),
			new dbPoint(84, -7.54),
			new dbPoint(85, -7.23),
			new dbPoint(86, -6.91),
			new dbPoint(87, -6.60),
			new dbPoint(88, -6.28),
			new dbPoint(89, -5.97),
			new dbPoint(90, -5.65),
			new dbPoint(91, -5.34),
			new dbPoint(92, -5.02),
			new dbPoint(93, -4.71),
			new dbPoint(94, -4.39),
			new dbPoint(95, -4.08),
			new dbPoint(96, -3.76),
			new dbPoint(97, -3.45),
			new dbPoint(98, -3.13),
			new dbPoint(99, -2.82),
			new dbPoint(100, -2.50),
			new dbPoint(101, -2.19),
			new dbPoint(102, -1.87),
			new dbPoint(103, -1.56),
			new dbPoint(104, -1.24),
			new dbPoint(105, -0.93),
			new dbPoint(106, -0.61),
			new dbPoint(107, -0.30),
			new dbPoint(108, 0.02),
			new dbPoint(109, 0.33),
			new dbPoint(110, 0.65),
			new dbPoint(111, 0.96),
			new dbPoint(112, 1.28),
			new dbPoint(113, 1.59),
			new dbPoint(114, 1.91),
			new dbPoint(115, 2.22),
			new dbPoint(116, 2.54),
			new dbPoint(117, 2.85),
			new dbPoint(118, 3.17),
			new dbPoint(119, 3.48),
			new dbPoint(120, 3.80),
			new dbPoint(121, 4.11),
			new dbPoint(122, 4.43),
			new dbPoint(123, 4.74),
			new dbPoint(124, 5.06),
			new dbPoint(125, 5.37),
			new dbPoint(126, 5.69),
			new dbPoint(127, 6.00)
        };
    }
}
