using System.Collections.Generic;

namespace StreamDeck_Midi
{
    /// <summary>
    /// One cached step file, the loaded steps, and the buttons using it.
    /// </summary>
    internal class TranslationFileEntry
    {
        // The translation step file
        public TSFile File;
        // The list is copied to this one if valid
        public StepConverter Steps;
        // Context IDs that have subscribed to this step file
        public List<string> Subscribers;

        public TranslationFileEntry()
        {
            Subscribers = new List<string>();
        }
    }
}
