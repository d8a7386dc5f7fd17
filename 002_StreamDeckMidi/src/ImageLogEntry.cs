using System;

namespace StreamDeck_Midi
{
    /// <summary>
    /// One logged image message with how often it occurred and when.
    /// </summary>
    internal class ImageLogEntry
    {
        public DateTime TimeLogged { get; set; }
        public int Count { get; set; }
        public string Message { get; set; }
    }
}
