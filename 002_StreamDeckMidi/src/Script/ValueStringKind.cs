namespace StreamDeck_Midi.Script {
    /// <summary>
    /// How a value string in a script is read; NeedsRuntimeResolution marks text that can only be
    /// resolved while running.
    /// </summary>
    public enum ValueStringKind {
        Int,
        Decimal,
        String,
        NeedsRuntimeResolution,
        /// <summary>
        /// A bare @name reference, resolved from the variable store when used.
        /// </summary>
        CustomMidiValueReference
    }
}
