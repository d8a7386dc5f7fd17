using System;
using System.Collections.Generic;
using System.Linq;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Fixed 128-point curve covering every MIDI value from 0 to 127, so lookups never need to
    /// interpolate. Value 0 maps to -1000, which stands below every real reading.
    /// </summary>
    class db127_StudioOne10db : dbCurve
    {
        public override string Name { get; set; } = "Studio One";
        public override string InternalName { get; set; } = "db_StudioOne10db";
        public override List<dbPoint> Points { get; set; } = new List<dbPoint>() {
            new dbPoint(   0, -1000 ),
            new dbPoint(   1, -127.5 ),
            new dbPoint(   2, -110.9 ),
            new dbPoint(   3,  -94.4 ),
            new dbPoint(   4,  -77.9 ),
            new dbPoint(   5,  -61.3 ),
            new dbPoint(   6,  -58.8 ),
            new dbPoint(   7,  -57.5 ),
            new dbPoint(   8,  -56.2 ),
            new dbPoint(   9,  -54.9 ),
            new dbPoint(  10,  -53.5 ),
            new dbPoint(  11,  -52.2 ),
            new dbPoint(  12,  -50.9 ),
            new dbPoint(  13,  -49.6 ),
            new dbPoint(  14,  -48.3 ),
            new dbPoint(  15,  -47 ),
            new dbPoint(  16,  -45.7 ),
            new dbPoint(  17,  -44.4 ),
            new dbPoint(  18,  -43 ),
            new dbPoint(  19,  -41.7 ),
            new dbPoint(  20,  -40.4 ),
            new dbPoint(  21,  -39.6 ),
            new dbPoint(  22,  -38.9 ),
            new dbPoint(  23,  -38.2 ),
            new dbPoint(  24,  -37.6 ),
            new dbPoint(  25,  -36.9 ),
            new dbPoint(  26,  -36.3 ),
            new dbPoint(  27,  -35.6 ),
            new dbPoint(  28,  -35 ),
            new dbPoint(  29,  -34.3 ),
            new dbPoint(  30,  -33.6 ),
            new dbPoint(  31,  -33 ),
            new dbPoint(  32,  -32.3 ),
            new dbPoint(  33,  -31.7 ),
            new dbPoint(  34,  -31 ),
            new dbPoint(  35,  -30.4 ),
            new dbPoint(  36,  -29.7 ),
            new dbPoint(  37,  -29.1 ),
            new dbPoint(  38,  -28.4 ),
            new dbPoint(  39,  -27.7 ),
            new dbPoint(  40,  -27.1 ),
            new dbPoint(  41,  -26.4 ),
            new dbPoint(  42,  -25.8 ),
            new dbPoint(  43,  -25.1 ),
            new dbPoint(  44,  -24.54 ),
            new dbPoint(  45,  -23.8 ),
            new dbPoint(  46,  -23.1 ),
            new dbPoint(  47,  -22.5 ),
            new dbPoint(  48,  -21.8 ),
            new dbPoint(  49,  -21.2 ),
            new dbPoint(  50,  -20.5 ),
            new dbPoint(  51,  -19.9 ),
            new dbPoint(  52,  -19.2 ),
            new dbPoint(  53,  -18.6 ),
            new dbPoint(  54,  -17.9 ),
            new dbPoint(  55,  -17.2 ),
            new dbPoint(  56,  -16.6 ),
            new dbPoint(  57,  -15.9 ),
            new dbPoint(  58,  -15.3 ),
            new dbPoint(  59,  -14.6 ),
            new dbPoint(  60,  -14 ),
            new dbPoint(  61,  -13.3 ),
            new dbPoint(  62,  -12.7 ),
            new dbPoint(  63,  -12 ),
            new dbPoint(  64,  -11.3 ),
            new dbPoint(  65,  -10.7 ),
            new dbPoint(  66,  -10 ),
            new dbPoint(  67,  -9.7 ),
            new dbPoint(  68,  -9.4 ),
            new dbPoint(  69,  -9 ),
            new dbPoint(  70,  -8.7 ),
            new dbPoint(  71,  -8.4 ),
            new dbPoint(  72,  -8 ),
            new dbPoint(  73,  -7.7 ),
            new dbPoint(  74,  -7.4 ),
            new dbPoint(  75,  -7.1 ),
            new dbPoint(  76,  -6.7 ),
            new dbPoint(  77,  -6.4 ),
            new dbPoint(  78,  -6.1 ),
            new dbPoint(  79,  -5.7 ),
            new dbPoint(  80,  -5.4 ),
            new dbPoint(  81,  -5.1 ),
            new dbPoint(  82,  -4.8 ),
            new dbPoint(  83,  -4.4 ),
            new dbPoint(  84,  -4.1 ),
            new dbPoint(  85,  -3.8 ),
            new dbPoint(  86,  -3.5 ),
            new dbPoint(  87,  -3.1 ),
            new dbPoint(  88,  -2.8 ),
            new dbPoint(  89,  -2.5 ),
            new dbPoint(  90,  -2.1 ),
            new dbPoint(  91,  -1.8 ),
            new dbPoint(  92,  -1.5 ),
            new dbPoint(  93,  -1.2 ),
            new dbPoint(  94,  -0.8 ),
            new dbPoint(  95,  -0.5 ),
            new dbPoint(  96,  -0.2 ),
            new dbPoint(  97,   0.2 ),
            new dbPoint(  98,   0.5 ),
            new dbPoint(  99,   0.8 ),
            new dbPoint( 100,   1.1 ),
            new dbPoint( 101,   1.5 ),
            new dbPoint( 102,   1.8 ),
            new dbPoint( 103,   2.1 ),
            new dbPoint( 104,   2.5 ),
            new dbPoint( 105,   2.8 ),
            new dbPoint( 106,   3.1 ),
            new dbPoint( 107,   3.4 ),
            new dbPoint( 108,   3.8 ),
            new dbPoint( 109,   4.1 ),
            new dbPoint( 110,   4.4 ),
            new dbPoint( 111,   4.8 ),
            new dbPoint( 112,   5.1 ),
            new dbPoint( 113,   5.4 ),
            new dbPoint( 114,   5.7 ),
            new dbPoint( 115,   6.1 ),
            new dbPoint( 116,   6.4 ),
            new dbPoint( 117,   6.7 ),
            new dbPoint( 118,   7 ),
            new dbPoint( 119,   7.4 ),
            new dbPoint( 120,   7.7 ),
            new dbPoint( 121,   8 ),
            new dbPoint( 122,   8.4 ),
            new dbPoint( 123,   8.7 ),
            new dbPoint( 124,   9 ),
            new dbPoint( 125,   9.3 ),
            new dbPoint( 126,   9.7 ),
            new dbPoint( 127,  10 ),
        };

    }

    /// <summary>
    /// Base curve: maps a MIDI value to a dB reading and, where points carry a VU percent, to a
    /// meter level. Points must be sorted by ascending MidiValue, since the range checks read the
    /// first and last entries as the bounds.
    /// </summary>
    internal class dbCurve
    {
        public const string MinTextDefault = "-oo";

        public virtual List<dbPoint> Points { get; set; } = new List<dbPoint>();

        public virtual string format_100 { get; set; } = "F1";
        public virtual string format_10 { get; set; } = "F1";
        public virtual string format_1 { get; set; } = "F2";

        public virtual string Name { get; set; }
        public virtual string InternalName { get; set; }

        public virtual string MinText { get; set; } = MinTextDefault;

        public virtual bool Is127 { get; set; } = false;

        /// <summary>
        /// Returns null for an empty curve or for a value below the first point. Values at or above
        /// the last point clamp to the last dB value.
        /// </summary>
        public double? GetdbValue(int midiValue)
        {
            if (Points == null || Points.Count == 0) return null;
            if (midiValue < Points[0].MidiValue) return null;
            if (midiValue >= Points[Points.Count - 1].MidiValue) return Points[Points.Count - 1].dbValue;

            dbPoint point = Points.Where(point => point.MidiValue == midiValue).FirstOrDefault();

            if (point != null) return point.dbValue;

            // Brackets the value with the nearest points on either side. This relies on Points
            // being sorted, because LastOrDefault and FirstOrDefault are taken in list order.
            dbPoint pLow = Points.Where(point => point.MidiValue < midiValue).LastOrDefault();
            dbPoint pHigh = Points.Where(point => point.MidiValue > midiValue).FirstOrDefault();

            if (pLow != null && pHigh != null)
            {
                double db = pHigh.dbValue - pLow.dbValue;
                int mv = pHigh.MidiValue - pLow.MidiValue;
                // Linear interpolation between the two points. For example, with points (10, -20)
                // and (20, -10) and an input of 15: fac = 5 / 10 = 0.5, so the result is -20 + 10
                // * 0.5 = -15.
                double fac = (Convert.ToDouble(midiValue) - Convert.ToDouble(pLow.MidiValue)) / (Convert.ToDouble(mv));
                return pLow.dbValue + (db * fac);
            }
            // Reached only if the bracketing fails, for example when the points are unsorted.
            return null;
        }

        public double? GetVUValue(int midiValue)
        {
            // Only points with a VU percent count, so the meter scale can be sparser than the dB
            // curve. The bounds come from this filtered list, not from all the points.
            List<dbPoint> vuPoints = Points.Where(x => x.VUPercent.HasValue).ToList();
            if (vuPoints == null || vuPoints.Count == 0) return null;
            if (midiValue < vuPoints[0].MidiValue) return null;
            if (midiValue >= vuPoints[vuPoints.Count - 1].MidiValue) return vuPoints[vuPoints.Count - 1].VUPercent.Value;

            dbPoint point = vuPoints.FirstOrDefault(x => x.MidiValue == midiValue);

            if (point != null) return point.VUPercent.Value;

            dbPoint pLow = vuPoints.LastOrDefault(x => x.MidiValue < midiValue);
            dbPoint pHigh = vuPoints.FirstOrDefault(x => x.MidiValue > midiValue);

            if (pLow != null && pHigh != null)
            {
                double db = pHigh.VUPercent.Value - pLow.VUPercent.Value;
                int mv = pHigh.MidiValue - pLow.MidiValue;
                double fac = (Convert.ToDouble(midiValue) - Convert.ToDouble(pLow.MidiValue)) / (Convert.ToDouble(mv));
                return pLow.VUPercent.Value + (db * fac);
            }
            return null;
        }

        public int GetdbPercent(int midiValue)
        {
            return 0;
        }

        /// <summary>
        /// Chooses the number format by how many integer digits the magnitude has. For example,
        /// -5.3 gives "5" (1 digit, format_1), -27.1 gives "27" (2 digits, format_10), and -127.5
        /// gives "128" (3 digits, format_100). With four or more digits it falls back to format_1.
        /// </summary>
        public string GetFormat(double dbValue)
        {
            // "F0" rounds, so 9.96 becomes "10" and is treated as two digits.
            switch (Math.Abs(dbValue).ToString("F0").Length)
            {
                case 0:
                case 1: return format_1;
                case 2: return format_10;
                case 3: return format_100;
            }
            return format_1;
        }
    }
}
