/*
 * Models a MIDI control change message, identified by channel and control number, with a settable
 * value and optional input and output ports. The internal constructor wraps an incoming RtMidi
 * message and ToRtMidi builds one for sending, copying the three numbers unchanged. SameAs ignores
 * Value, so two messages for the same port, channel and control match whatever their values.
 */
using System;
using StreamDeckTools;

namespace Midi.Messages
{
    public class ControlChangeMessage : IMessage
    {
        public int Channel { get; }
        public int Control { get; }
        public int Value { get; set; }

        public string ID { get; set; }
        public string? MidiOut { get; set; }
        public string MidiIn { get; set; }

        public ControlChangeMessage(string id, int channel, int control, int value, string midiIn = "", string midiOut = "")
        {
            this.Channel = channel;
            this.Control = control;
            this.Value = value;
            ID = id;

            // Ports that are null, empty or whitespace are skipped and stay null.
            if (!String.IsNullOrWhiteSpace(midiIn))
                MidiIn = midiIn;
            if (!String.IsNullOrWhiteSpace(midiOut))
                MidiOut = midiOut;
        }

        internal ControlChangeMessage(RtMidi.Core.Messages.ControlChangeMessage msg)
        {
            Channel = (int)msg.Channel;
            Control = msg.Control;
            Value = msg.Value;
        }

        internal RtMidi.Core.Messages.ControlChangeMessage ToRtMidi()
        {
            // Channel is cast straight to the RtMidi enum with no range check, so any int passes
            // through.
            return new RtMidi.Core.Messages.ControlChangeMessage((RtMidi.Core.Enums.Channel)Channel, Control, Value);
        }

        public override string ToString()
        {
            string id = String.IsNullOrEmpty(ID) ? "<incoming Midi>" : ID;
            return $"ControlChangeMessage, ID:{id}, MidiIn:{MidiIn}, MidiOut:{MidiOut}, Channel:{Channel}, Control,:{Control}, Value:{Value}";
        }

        public bool SameAs(object? other)
        {
            if (other == null)
                return false;
            if (other is not ControlChangeMessage otherMsg)
                return false;

            if (MidiIn == otherMsg.MidiIn && Channel == otherMsg.Channel && Control == otherMsg.Control)
            {
                return true;
            }
            else
                return false;
        }

        public ControlChangeMessage Clone()
        {
            return (ControlChangeMessage)this.MemberwiseClone();
        }
    }
}
