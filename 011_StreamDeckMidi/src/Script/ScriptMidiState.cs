/*
 * Holds one MIDI event: its port, channel, controller, value and type, and its event time. It also
 * keeps the previous value and previous event time, plus sysex data as both a string and a text
 * form.
 */
using System;
using Midi;

namespace StreamDeck_Midi.Script
{
    internal class ScriptMidiState
    {
        public string Port { get; set; }

        public int Channel { get; set; }

        public int Controller { get; set; }

        public int Value { get; set; }

        public int PreviousValue { get; set; }
        
        /// <summary>
        /// PreviousPressure, PreviousKey, PreviousProgram and PreviousPitchBend all read and write
        /// PreviousValue, so setting any one of them changes the others.
        /// </summary>
        public int PreviousPressure
        {
            get => PreviousValue;
            set => PreviousValue = value;
        }
        
        public int PreviousKey
        {
            get => PreviousValue;
            set => PreviousValue = value;
        }
        
        public int PreviousProgram
        {
            get => PreviousValue;
            set => PreviousValue = value;
        }
        
        public int PreviousPitchBend
        {
            get => PreviousValue;
            set => PreviousValue = value;
        }
        
        
        public string SysexString { get; set; }
        
        public string SysexText { get; set; }

        public eEvent_Type MidiType { get; set; }

        /// <summary>
        /// Both time stamps default to DateTime.MinValue until set.
        /// </summary>
        public DateTime EventTime { get; set; } = DateTime.MinValue;

        public DateTime PreviousEventTime { get; set; } = DateTime.MinValue;

        public override string ToString()
        {
            // Gives a comma-joined line with the type written by its enum name: port A, channel 1,
            // controller 7 and value 64 give "A,1,7,64,<type name>,<time>".
            return $"{Port},{Channel},{Controller},{Value},{Enum.GetName(typeof(eEvent_Type), MidiType)},{EventTime}";
        }
    }
}
