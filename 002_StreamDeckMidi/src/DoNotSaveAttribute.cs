using System;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Marks properties that ContentSaver empties before a save and restores after it.
    /// </summary>
    public class DoNotSaveAttribute : Attribute
    {
        public DoNotSaveAttribute()
        {
        }
    }
}
