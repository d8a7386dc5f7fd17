using StreamDeck_Midi.Script.EventsV2;
using System.Reflection.Metadata;

namespace StreamDeck_Midi.Script
{
    /// <summary>
    /// Holds the script events for one button, one run on press and one on release.
    /// </summary>
    public class Script_Button
    {
        public Script_Event Pressed { get; set; }
        public Script_Event Released { get; set; }
    }
}
