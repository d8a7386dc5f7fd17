/*
 * Models an NRPNMessage as channel, control number and value with optional input and output ports,
 * and ToRtMidi turns it into an RtMidi NrpnMessage for sending. The internal constructor reads
 * channel, control and value from an RtMidi ControlChangeMessage. SameAs matches on input port,
 * channel and control, ignoring Value.
 */
using System;
using StreamDeckTools;

namespace Midi.Messages
{
    public class NRPNMessage : IMessage
    {
        public int Channel { get; }
        public int Control { get; }
        public int Value { get; set; }

        public string ID { get; set; }
        internal string? MidiOut { get; set; }
        internal string MidiIn { get; set; }

        public NRPNMessage(string id, int channel, int control, int value, string midiIn = "", string midiOut = "")
        {
            this.Channel = channel;
            this.Control = control;
            this.Value = value;
            ID = id;

            // Empty or whitespace-only ports are skipped, leaving the property null.
            if (!String.IsNullOrWhiteSpace(midiIn))
                MidiIn = midiIn;
            if (!String.IsNullOrWhiteSpace(midiOut))
                MidiOut = midiOut;
        }

        /// <summary>
        /// Copies the three numbers as they are; no ID is set, so ToString shows the ID as
        /// &lt;incoming Midi&gt;.
        /// </summary>
        internal NRPNMessage(RtMidi.Core.Messages.ControlChangeMessage msg)
        {
            Channel = (int)msg.Channel;
            Control = msg.Control;
            Value = msg.Value;
        }

        internal RtMidi.Core.Messages.NrpnMessage ToRtMidi()
        {
            // Control and Value pass through unchanged; Channel is cast to the RtMidi enum without
            // a range check.
            return new RtMidi.Core.Messages.NrpnMessage((RtMidi.Core.Enums.Channel)Channel, Control, Value);
        }

        public override string ToString()
        {
            string id = String.IsNullOrEmpty(ID) ? "<incoming Midi>" : ID;
            return $"NRPNMessage, ID:{id}, Port:{MidiIn}, Channel:{Channel}, Control,:{Control}, Value:{Value}";
        }

        public bool SameAs(object? other)
        {
            if (other == null)
                return false;
            if (other is not NRPNMessage otherMsg)
                return false;

            if (MidiIn == otherMsg.MidiIn && Channel == otherMsg.Channel && Control == otherMsg.Control)
            {
                return true;
            }
            else
                return false;
        }

        public NRPNMessage Clone()
        {
            return (NRPNMessage)this.MemberwiseClone();
        }
    }
}
