namespace StreamDeck_Midi
{
    /// <summary>
    /// Status result with an ok flag and a message text.
    /// </summary>
    internal class StatusItem
    {
        public bool   ok      { get; set; }
        public string message { get; set; }
    }
}
