namespace StreamDeck_Midi.Script.Actions.MultiMidi
{
    /// <summary>
    /// Path and display name of a file attached to a script.
    /// </summary>
    internal class AttachedFileItem
    {
        public string Path { get; set; }
        public string Name { get; set; }
    }
}
