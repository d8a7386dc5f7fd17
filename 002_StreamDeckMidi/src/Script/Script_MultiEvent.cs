using StreamDeck_Midi.Script.EventsV2;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script
{
    /// <summary>
    /// Groups the events and variable names parsed from one command string.
    /// </summary>
    public class Script_MultiEvent
    {
        public string CommandString { get; set; }
        public List<Script_Event> Events { get; set; } = new List<Script_Event>();
        public List<string> Variables { get; set; } = new List<string>();
    }
}
