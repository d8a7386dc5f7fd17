namespace StreamDeck_Midi
{
    /// <summary>
    /// Holds one device entry as three strings: a device number and the MIDI in and out port names.
    /// </summary>
    internal class MCUConnectionItem
    {
        public string DeviceNumber { get; set; }
        public string MidiIn { get; set; }
        public string MidiOut { get; set; }
    }
}
