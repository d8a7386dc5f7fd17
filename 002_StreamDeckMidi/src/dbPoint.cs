namespace StreamDeck_Midi
{
    /// <summary>
    /// One sample on a fader curve: a 14-bit MIDI value paired with the decibel level it maps to,
    /// plus an optional VU percentage.
    /// </summary>
    internal class dbPoint
    {
        public int MidiValue { get; set; }
        public double dbValue { get; set; }
        public double? VUPercent { get; set; }

        /// <summary>
        /// The constructor takes the VU value as an int?, so points built here only carry
        /// whole-number percentages, even though the property is a double?.
        /// </summary>
        public dbPoint(int midi, double db, int? _vu = null)
        {
            MidiValue = midi;
            dbValue = db;
            VUPercent = _vu;
        }

        /// <summary>
        /// With no VU value the last part is empty, e.g. "69/-137/".
        /// </summary>
        public override string ToString()
        {
            return $"{MidiValue}/{dbValue}/{VUPercent}";
        }
    }
}
