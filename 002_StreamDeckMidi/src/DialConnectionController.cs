namespace StreamDeck_Midi
{
    /// <summary>
    /// Reads the stored state for one control, chosen by a message type string.
    /// </summary>
    internal class DialConnectionController
    {
        /// <summary>
        /// Channel arrives as a 1-based string and is shifted to a 0-based index, so "1" reads
        /// channel 0. "None" and unknown types both give 0. "CC" and "CCW" read the same
        /// control-change state.
        /// </summary>
        internal static int GetValue(string cType, string control,string port, string channel)
        {
            switch (cType)
            {
                case "None":
                    return 0;
                case "CC":
                case "CCW":
                    return Midi.MidiStateController.Instance.GetState_ControlChange(port, Tools.GetInt(channel) - 1, Tools.GetInt(control));
                case "NRPN":
                    return Midi.MidiStateController.Instance.GetState_NRPN(port, Tools.GetInt(channel) - 1, Tools.GetInt(control));
                case "PC":
                    return Midi.MidiStateController.Instance.GetState_ProgramChange(port, Tools.GetInt(channel) - 1);
                case "Note":
                    return Midi.MidiStateController.Instance.GetState_Note(port, Tools.GetInt(channel) - 1, Tools.GetInt(control));
                case "PB":
                    return Midi.MidiStateController.Instance.GetState_PitchBend(port, Tools.GetInt(channel) - 1);
                case "CP":
                    return Midi.MidiStateController.Instance.GetState_ChannelPressure(port, Tools.GetInt(channel) - 1);
                default:
                    return 0;
            }
        }
    }
}
