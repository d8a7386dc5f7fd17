namespace StreamDeck_Midi.Script {
    /// <summary>
    /// Event kinds a script can react to. Unkown is the default value.
    /// </summary>
    public enum eEvent_Type {
        Unkown,
        NoteOn,
        NoteOff,
        CC,
        PC,
        State,
        Init,
        TimeCode,
        Press,
        Release,
        Variable,
        NRPN,
        CP,
        PB,
        Sysex,
        Fader,
        VPot,
        Timer,
        /// <summary>
        /// Tap and Rotate come from the dial and touch surface; Press and Release come from keys.
        /// </summary>
        Tap,
        Rotate,
        Selection,
        DeepLink,
        DeviceConnected,
        DeviceDisConnected,
        Osc
    }
}
