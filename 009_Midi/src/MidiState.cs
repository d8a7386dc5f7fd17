/*
 * Keeps the latest MIDI message and its time next to the previous pair.
 */
using Midi.Messages;

namespace Midi;

public class MidiState
{
    public IMessage? Message { get; set; }
    public IMessage? PreviousMessage { get; set; }
    /// <summary>
    /// Both times start at DateTime.MinValue.
    /// </summary>
    public DateTime EventTime { get; set; } = DateTime.MinValue;
    public DateTime PreviousEventTime { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Formats as message, comma, event time.
    /// </summary>
    public override string ToString()
    {
        return $"{Message},{EventTime}";
    }
}
