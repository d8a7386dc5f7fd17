using System.Collections.Generic;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Built-in curve whose points run in ascending MidiValue order. It ends exactly at 16383, the
    /// 14-bit maximum (2^14 - 1), where it reaches +6 dB. 0 dB sits at 12999, about 79% of full
    /// travel. The lowest listed point is 69 at -137 dB, so nothing is listed for the range below
    /// it. A new point must go at the position that keeps the MIDI values ascending. The fader
    /// gives fine resolution near unity: from 12500 to 12999 only 1 dB changes.
    /// </summary>
    internal class db_Bitwig6db : dbCurve
    {
        public override string Name { get; set; } = "Bitwig";
        public override string InternalName { get; set; } = "db_Bitwig6db";
        public override List<dbPoint> Points { get; set; } = new List<dbPoint>
        {
new dbPoint(69, -137, null),
new dbPoint(85, -131, null),
new dbPoint(136, -119, null),
new dbPoint(240, -104, null),
new dbPoint(324, -96.2, null),
new dbPoint(414, -89.8, null),
new dbPoint(505, -84.6, null),
new dbPoint(619, -79.3, null),
new dbPoint(719, -75.4, null),
new dbPoint(816, -72.1, null),
new dbPoint(903, -69.5, null),
new dbPoint(1019, -66.3, null),
new dbPoint(1136, -63.5, null),
new dbPoint(1248, -61.1, null),
new dbPoint(1390, -58.2, null),
new dbPoint(1531, -55.7, null),
new dbPoint(1635, -54, null),
new dbPoint(1742, -52.4, null),
new dbPoint(1851, -50.8, null),
new dbPoint(1980, -49, null),
new dbPoint(2060, -48, null),
new dbPoint(2142, -47, null),
new dbPoint(2261, -45.6, null),
new dbPoint(2387, -44.2, null),
new dbPoint(2494, -43, null),
new dbPoint(2628, -41.7, null),
new dbPoint(2779, -40.2, null),
new dbPoint(2911, -39, null),
new dbPoint(3065, -37.7, null),
new dbPoint(3206, -36.5, null),
new dbPoint(3344, -35.4, null),
new dbPoint(3451, -34.6, null),
new dbPoint(3608, -33.4, null),
new dbPoint(3790, -32.1, null),
new dbPoint(3948, -31.1, null),
new dbPoint(4113, -30, null),
new dbPoint(4246, -29.2, null),
new dbPoint(4398, -28.2, null),
new dbPoint(4587, -27.1, null),
new dbPoint(4801, -26, null),
new dbPoint(4983, -25, null),
new dbPoint(5186, -24, null),
new dbPoint(5394, -22.9, null),
new dbPoint(5590, -22, null),
new dbPoint(5836, -20.9, null),
new dbPoint(6077, -19.8, null),
new dbPoint(6307, -18.9, null),
new dbPoint(6542, -17.9, null),
new dbPoint(6765, -17, null),
new dbPoint(7066, -15.9, null),
new dbPoint(7337, -14.9, null),
new dbPoint(7614, -13.9, null),
new dbPoint(8016, -12.6, null),
new dbPoint(8309, -11.7, null),
new dbPoint(8574, -10.9, null),
new dbPoint(8904, -9.9, null),
new dbPoint(9284, -8.8, null),
new dbPoint(9573, -8, null),
new dbPoint(9851, -7.2, null),
new dbPoint(10108, -6.6, null),
new dbPoint(10416, -5.8, null),
new dbPoint(10833, -4.8, null),
new dbPoint(11264, -3.7, null),
new dbPoint(11779, -2.6, null),
new dbPoint(12127, -1.8, null),
new dbPoint(12500, -1, null),
new dbPoint(12782, -0.4, null),
new dbPoint(12999, 0, null),
new dbPoint(13163, 0.3, null),
new dbPoint(13430, 0.8, null),
new dbPoint(13594, 1.2, null),
new dbPoint(13977, 1.9, null),
new dbPoint(14250, 2.4, null),
new dbPoint(14523, 2.9, null),
new dbPoint(14741, 3.3, null),
new dbPoint(15069, 3.8, null),
new dbPoint(15287, 4.2, null),
new dbPoint(15615, 4.8, null),
new dbPoint(15997, 5.4, null),
new dbPoint(16383, 6.0, null)
        };

    }
}
