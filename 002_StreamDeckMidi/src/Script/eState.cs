namespace StreamDeck_Midi.Script {
    /// <summary>
    /// Target state for a state action; Toggle flips the current one.
    /// </summary>
    public enum eState {
        On,
        Off,
        Toggle
    }
}
