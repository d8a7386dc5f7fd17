namespace Midi.Transport
{
    /// <summary>
    /// Selects the MIDI backend. Unknown is 0 so that a default value means none was chosen.
    /// </summary>
    public enum eMidiTransport
    {
        Unknown = 0,
        Legacy = 1,
        WinRT = 2,
        Midi2 = 3,
        // Names used by the settings code for the same values.
        None = Unknown,
        WinMM = Legacy,
        MIDIService = Midi2
    }
}
