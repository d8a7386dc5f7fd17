/*
 * Represents a non-registered parameter change with its port names. It can be built from an RtMidi
 * control change and converts to RtMidi's NrpnMessage.
 */
using RtMidi.Core.Messages;

namespace Midi.Messages
{
    public class NRPNMessage : IMessage
    {
        public int Channel { get; }

        public int Control { get; }

        public int Value { get; set; }

        public string ID { get; set; }

        public string MidiOut { get; set; }

        public string MidiIn { get; set; }

        public NRPNMessage(string id, int channel, int control, int value, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Control = control;
            Value = value;
            ID = id;
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            // Whitespace-only port names leave the port null.
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        /// <summary>
        /// Copies Channel, Control and Value straight from a control change message. ID and both
        /// ports stay null.
        /// </summary>
        internal NRPNMessage(RtMidi.Core.Messages.ControlChangeMessage msg)
        {
            Channel = (int)msg.Channel;
            Control = msg.Control;
            Value = msg.Value;
        }

        public RtMidi.Core.Messages.NrpnMessage ToRtMidi()
        {
            // Channel is cast to the RtMidi enum without a range check.
            return new NrpnMessage((RtMidi.Core.Enums.Channel)Channel, Control, Value);
        }

        public override string ToString()
        {
            return $"NRPNMessage, Port:{MidiIn}, Channel:{Channel}, Control,:{Control}, Value:{Value}";
        }

        public bool SameAs(object other)
        {
            if (other == null) return false;

            NRPNMessage odm = other as NRPNMessage;

            if (odm == null) return false;

            // Matches on port, channel and parameter number, ignoring Value.
            if (MidiIn != odm.MidiIn || Channel != odm.Channel || Control != odm.Control) return false;

            return true;
        }

        public NRPNMessage Clone()
        {
            // Shallow copy. Every member is a value or a string.
            return (NRPNMessage)this.MemberwiseClone();
        }
    }
}
