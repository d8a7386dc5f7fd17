using System.Collections.Generic;
using System.Diagnostics;

namespace StreamDeck_Midi.Script
{
    class ScriptTimerItem
    {
        public string Name { get; set; }
        public string Owner { get; set; }
        /// <summary>
        /// Each item owns its own stopwatch, created stopped at 0.
        /// </summary>
        public Stopwatch Timer { get; set; } = new Stopwatch();
        public List<TimerReferenceItem> EventLevels { get; set; } = [];

        public override string ToString()
        {
            return $"{Name}:{Owner}:{Timer.ElapsedMilliseconds}";
        }
    }
    class TimerReferenceItem
    {
        public int Level { get; set; }
        /// <summary>
        /// Holds script context IDs; one entry per context, kept unique by AddTimerReference.
        /// </summary>
        public List<string> Subscribers { get; set; }
        public bool IsReported { get; set; }

    }
}
