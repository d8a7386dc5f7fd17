using System.Collections.Generic;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Pairs one MIDI value with the text shown for it. The tables in Panning rely on MidiValue
    /// being equal to the entry's list index.
    /// </summary>
    internal class PanItem : Panning.PanningData
    {
        internal PanItem(int midiValue, string displayValue)
        {
            MidiValue = midiValue;
            DisplayValue = displayValue;
        }

        public int    MidiValue    { get; set; }
        public string DisplayValue { get; set; }
    }

    /// <summary>
    /// Lookup tables from MIDI pan value to display label. Within each table the list index equals
    /// MidiValue, so a value can be used directly as an index.
    /// </summary>
    internal class Panning
    {
        /// <summary>
        /// What a caller reads from an entry of the tables below.
        /// </summary>
        internal interface PanningData
        {
            string DisplayValue { get; }
        }

        public Panning()
        {
        }

        /// <summary>
        /// 128 entries covering MIDI 0..127, with 64 as the only "C". Each side spans 50 label
        /// steps over about 64 values, so some neighbouring values share a label. For example, 2
        /// and 3 are both "48L", and 66 and 67 are both "2R". A lookup by label is therefore not
        /// unique.
        /// </summary>
        public static List<PanItem> Pan50      { get; set; } = new List<PanItem>() { new PanItem(0, "50L"), new PanItem(1, "49L"), new PanItem(2, "48L"), new PanItem(3, "48L"), new PanItem(4, "47L"), new PanItem(5, "46L"), new PanItem(6, "45L"), new PanItem(7, "45L"), new PanItem(8, "44L"), new PanItem(9, "43L"), new PanItem(10, "42L"), new PanItem(11, "41L"), new PanItem(12, "41L"), new PanItem(13, "40L"), new PanItem(14, "39L"), new PanItem(15, "38L"), new PanItem(16, "38L"), new PanItem(17, "37L"), new PanItem(18, "36L"), new PanItem(19, "35L"), new PanItem(20, "34L"), new PanItem(21, "34L"), new PanItem(22, "33L"), new PanItem(23, "32L"), new PanItem(24, "31L"), new PanItem(25, "30L"), new PanItem(26, "30L"), new PanItem(27, "29L"), new PanItem(28, "28L"), new PanItem(29, "27L"), new PanItem(30, "27L"), new PanItem(31, "26L"), new PanItem(32, "25L"), new PanItem(33, "24L"), new PanItem(34, "23L"), new PanItem(35, "23L"), new PanItem(36, "22L"), new PanItem(37, "21L"), new PanItem(38, "20L"), new PanItem(39, "20L"), new PanItem(40, "19L"), new PanItem(41, "18L"), new PanItem(42, "17L"), new PanItem(43, "16L"), new PanItem(44, "16L"), new PanItem(45, "15L"), new PanItem(46, "14L"), new PanItem(47, "13L"), new PanItem(48, "13L"), new PanItem(49, "12L"), new PanItem(50, "11L"), new PanItem(51, "10L"), new PanItem(52, "9L"), new PanItem(53, "9L"), new PanItem(54, "8L"), new PanItem(55, "7L"), new PanItem(56, "6L"), new PanItem(57, "5L"), new PanItem(58, "5L"), new PanItem(59, "4L"), new PanItem(60, "3L"), new PanItem(61, "2L"), new PanItem(62, "2L"), new PanItem(63, "1L"), new PanItem(64, "C"), new PanItem(65, "1R"), new PanItem(66, "2R"), new PanItem(67, "2R"), new PanItem(68, "3R"), new PanItem(69, "4R"), new PanItem(70, "5R"), new PanItem(71, "6R"), new PanItem(72, "6R"), new PanItem(73, "7R"), new PanItem(74, "8R"), new PanItem(75, "9R"), new PanItem(76, "10R"), new PanItem(77, "10R"), new PanItem(78, "11R"), new PanItem(79, "12R"), new PanItem(80, "13R"), new PanItem(81, "13R"), new PanItem(82, "14R"), new PanItem(83, "15R"), new PanItem(84, "16R"), new PanItem(85, "17R"), new PanItem(86, "17R"), new PanItem(87, "18R"), new PanItem(88, "19R"), new PanItem(89, "20R"), new PanItem(90, "21R"), new PanItem(91, "21R"), new PanItem(92, "22R"), new PanItem(93, "23R"), new PanItem(94, "24R"), new PanItem(95, "25R"), new PanItem(96, "25R"), new PanItem(97, "26R"), new PanItem(98, "27R"), new PanItem(99, "28R"), new PanItem(100, "29R"), new PanItem(101, "29R"), new PanItem(102, "30R"), new PanItem(103, "31R"), new PanItem(104, "32R"), new PanItem(105, "33R"), new PanItem(106, "33R"), new PanItem(107, "34R"), new PanItem(108, "35R"), new PanItem(109, "36R"), new PanItem(110, "37R"), new PanItem(111, "37R"), new PanItem(112, "38R"), new PanItem(113, "39R"), new PanItem(114, "40R"), new PanItem(115, "40R"), new PanItem(116, "41R"), new PanItem(117, "42R"), new PanItem(118, "43R"), new PanItem(119, "44R"), new PanItem(120, "44R"), new PanItem(121, "45R"), new PanItem(122, "46R"), new PanItem(123, "47R"), new PanItem(124, "48R"), new PanItem(125, "48R"), new PanItem(126, "49R"), new PanItem(127, "50R"), };
        /// <summary>
        /// 128 entries covering MIDI 0..127. The ends are the bare "L" and "R" and 64 is "C". The
        /// letter comes before the number here, the reverse of Pan50. The sides are not mirror
        /// images: 63 is "L1" but 65 is "R2".
        /// </summary>
        public static List<PanItem> Pan100     { get; set; } = new List<PanItem>() { new PanItem(0, "L"), new PanItem(1, "L98"), new PanItem(2, "L97"), new PanItem(3, "L95"), new PanItem(4, "L94"), new PanItem(5, "L92"), new PanItem(6, "L91"), new PanItem(7, "L89"), new PanItem(8, "L87"), new PanItem(9, "L86"), new PanItem(10, "L84"), new PanItem(11, "L83"), new PanItem(12, "L81"), new PanItem(13, "L80"), new PanItem(14, "L78"), new PanItem(15, "L76"), new PanItem(16, "L75"), new PanItem(17, "L73"), new PanItem(18, "L72"), new PanItem(19, "L70"), new PanItem(20, "L69"), new PanItem(21, "L67"), new PanItem(22, "L65"), new PanItem(23, "L64"), new PanItem(24, "L62"), new PanItem(25, "L61"), new PanItem(26, "L59"), new PanItem(27, "L57"), new PanItem(28, "L56"), new PanItem(29, "L54"), new PanItem(30, "L53"), new PanItem(31, "L51"), new PanItem(32, "L50"), new PanItem(33, "L48"), new PanItem(34, "L46"), new PanItem(35, "L45"), new PanItem(36, "L43"), new PanItem(37, "L42"), new PanItem(38, "L40"), new PanItem(39, "L39"), new PanItem(40, "L37"), new PanItem(41, "L35"), new PanItem(42, "L34"), new PanItem(43, "L32"), new PanItem(44, "L31"), new PanItem(45, "L29"), new PanItem(46, "L28"), new PanItem(47, "L26"), new PanItem(48, "L24"), new PanItem(49, "L23"), new PanItem(50, "L21"), new PanItem(51, "L20"), new PanItem(52, "L18"), new PanItem(53, "L17"), new PanItem(54, "L15"), new PanItem(55, "L13"), new PanItem(56, "L12"), new PanItem(57, "L10"), new PanItem(58, "L9"), new PanItem(59, "L7"), new PanItem(60, "L6"), new PanItem(61, "L4"), new PanItem(62, "L2"), new PanItem(63, "L1"), new PanItem(64, "C"), new PanItem(65, "R2"), new PanItem(66, "R4"), new PanItem(67, "R6"), new PanItem(68, "R7"), new PanItem(69, "R9"), new PanItem(70, "R10"), new PanItem(71, "R12"), new PanItem(72, "R13"), new PanItem(73, "R15"), new PanItem(74, "R17"), new PanItem(75, "R18"), new PanItem(76, "R20"), new PanItem(77, "R21"), new PanItem(78, "R23"), new PanItem(79, "R24"), new PanItem(80, "R26"), new PanItem(81, "R28"), new PanItem(82, "R29"), new PanItem(83, "R31"), new PanItem(84, "R32"), new PanItem(85, "R34"), new PanItem(86, "R35"), new PanItem(87, "R37"), new PanItem(88, "R39"), new PanItem(89, "R40"), new PanItem(90, "R42"), new PanItem(91, "R43"), new PanItem(92, "R45"), new PanItem(93, "R46"), new PanItem(94, "R48"), new PanItem(95, "R50"), new PanItem(96, "R51"), new PanItem(97, "R53"), new PanItem(98, "R54"), new PanItem(99, "R56"), new PanItem(100, "R57"), new PanItem(101, "R59"), new PanItem(102, "R61"), new PanItem(103, "R62"), new PanItem(104, "R64"), new PanItem(105, "R65"), new PanItem(106, "R67"), new PanItem(107, "R68"), new PanItem(108, "R70"), new PanItem(109, "R72"), new PanItem(110, "R73"), new PanItem(111, "R75"), new PanItem(112, "R76"), new PanItem(113, "R78"), new PanItem(114, "R80"), new PanItem(115, "R81"), new PanItem(116, "R83"), new PanItem(117, "R84"), new PanItem(118, "R86"), new PanItem(119, "R87"), new PanItem(120, "R89"), new PanItem(121, "R91"), new PanItem(122, "R92"), new PanItem(123, "R94"), new PanItem(124, "R95"), new PanItem(125, "R97"), new PanItem(126, "R98"), new PanItem(127, "R"), };
        /// <summary>
        /// Only 11 entries, for values 0..10, so any value above 10 has no label in this table.
        /// There is no "C" entry: 5 is "L6" and 6 is "R26".
        /// </summary>
        public static List<PanItem> Pan100_12 { get; set; } = new List<PanItem>() { new PanItem(0, "L"), new PanItem(1, "L69"), new PanItem(2, "L53"), new PanItem(3, "L37"), new PanItem(4, "L21"), new PanItem(5, "L6"), new PanItem(6, "R26"), new PanItem(7, "R42"), new PanItem(8, "R57"), new PanItem(9, "R73"), new PanItem(10, "R"), };
    }
}
