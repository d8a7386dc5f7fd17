// Stands in for the RtMidi.Core library (not served here): the MIDI message structs and enums the plugin uses.
namespace RtMidi.Core.Enums
{
    public enum Channel { Channel1, Channel2, Channel3, Channel4, Channel5, Channel6, Channel7, Channel8, Channel9, Channel10, Channel11, Channel12, Channel13, Channel14, Channel15, Channel16 }

    /// <summary>MIDI note number 0-127 (values are cast from int).</summary>
    public enum Key { }

    public enum ClockMessageType { Start, Stop, Continue, Tick }
}

namespace RtMidi.Core.Messages
{
    using RtMidi.Core.Enums;

    public readonly struct NoteOffMessage
    {
        public NoteOffMessage(Channel channel, Key key, int velocity) { Channel = channel; Key = key; Velocity = velocity; }
        public Channel Channel { get; }
        public Key Key { get; }
        public int Velocity { get; }
    }

    public readonly struct NoteOnMessage
    {
        public NoteOnMessage(Channel channel, Key key, int velocity) { Channel = channel; Key = key; Velocity = velocity; }
        public Channel Channel { get; }
        public Key Key { get; }
        public int Velocity { get; }
    }

    public readonly struct PolyphonicKeyPressureMessage
    {
        public PolyphonicKeyPressureMessage(Channel channel, Key key, int pressure) { Channel = channel; Key = key; Pressure = pressure; }
        public Channel Channel { get; }
        public Key Key { get; }
        public int Pressure { get; }
    }

    public readonly struct ControlChangeMessage
    {
        public ControlChangeMessage(Channel channel, int control, int value) { Channel = channel; Control = control; Value = value; }
        public Channel Channel { get; }
        public int Control { get; }
        public int Value { get; }
    }

    /// <summary>14-bit parameter and value, carried on the wire as CC 99/98 (parameter) and CC 6/38 (value).</summary>
    public readonly struct NrpnMessage
    {
        public NrpnMessage(Channel channel, int parameter, int value) { Channel = channel; Parameter = parameter; Value = value; }
        public Channel Channel { get; }
        public int Parameter { get; }
        public int Value { get; }
    }

    public readonly struct ProgramChangeMessage
    {
        public ProgramChangeMessage(Channel channel, int program) { Channel = channel; Program = program; }
        public Channel Channel { get; }
        public int Program { get; }
    }

    public readonly struct ChannelPressureMessage
    {
        public ChannelPressureMessage(Channel channel, int pressure) { Channel = channel; Pressure = pressure; }
        public Channel Channel { get; }
        public int Pressure { get; }
    }

    /// <summary>Value 0-16383, 8192 is the centre.</summary>
    public readonly struct PitchBendMessage
    {
        public PitchBendMessage(Channel channel, int value) { Channel = channel; Value = value; }
        public Channel Channel { get; }
        public int Value { get; }
    }

    /// <summary>Data holds the bytes between F0 and F7.</summary>
    public readonly struct SysExMessage
    {
        public SysExMessage(byte[] data) { Data = data; }
        public byte[] Data { get; }
    }

    public readonly struct MidiClockMessage
    {
        public MidiClockMessage(ClockMessageType type) { ClockMessageType = type; }
        public ClockMessageType ClockMessageType { get; }
    }

    /// <summary>MessageType is the piece number 0-7, Values its 4 data bits.</summary>
    public readonly struct MidiTimeCodeQuarterFrameMessage
    {
        public MidiTimeCodeQuarterFrameMessage(int messageType, int values) { MessageType = messageType; Values = values; }
        public int MessageType { get; }
        public int Values { get; }
    }
}
