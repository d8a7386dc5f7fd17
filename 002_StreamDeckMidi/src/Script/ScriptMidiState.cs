using System;

namespace StreamDeck_Midi.Script
{
    internal class ScriptMidiState
    {
        public string Port { get; set; }
        public int Channel { get; set; }
        public int Controller { get; set; }
        public int Value { get; set; }
        public string SysexString { get; set; }
        public string SysexText { get; set; }
        public eEvent_Type MidiType { get; set; }
        public int PreviousValue { get; set; }
        /// <summary>
        /// PreviousPressure, PreviousKey, PreviousProgram and PreviousPitchBend all alias
        /// PreviousValue, so writing any one of them overwrites the others; only one previous value
        /// is held, whatever the event type.
        /// </summary>
        public int PreviousPressure { get { return PreviousValue; } set { PreviousValue = value; } }
        public int PreviousKey { get { return PreviousValue; } set { PreviousValue = value; } }
        public int PreviousProgram { get { return PreviousValue; } set { PreviousValue = value; } }
        public int PreviousPitchBend { get { return PreviousValue; } set { PreviousValue = value; } }
        public DateTime EventTime { get; set; } = DateTime.MinValue;
        public DateTime PreviousEventTime { get; set; } = DateTime.MinValue;
        public override string ToString()
        {
            // MidiType is shown by enum name; an undefined value gives null from GetName and
            // prints as an empty field.
            return $"{Port},{Channel},{Controller},{Value},{Enum.GetName(typeof(eEvent_Type), MidiType)},{EventTime}";
        }
    }
}
