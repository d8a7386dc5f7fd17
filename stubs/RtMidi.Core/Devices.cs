// Stands in for the RtMidi.Core library (not served here): the device interfaces the plugin uses.
using RtMidi.Core.Messages;

namespace RtMidi.Core.Devices
{
    public delegate void MessageHandler<T>(IMidiInputDevice sender, in T msg) where T : struct;

    public interface IMidiDevice : IDisposable
    {
        string Name { get; }
        bool IsOpen { get; }
        bool Open();
        void Close();
    }

    public interface IMidiInputDevice : IMidiDevice
    {
        event MessageHandler<NoteOffMessage> NoteOff;
        event MessageHandler<NoteOnMessage> NoteOn;
        event MessageHandler<PolyphonicKeyPressureMessage> PolyphonicKeyPressure;
        event MessageHandler<ControlChangeMessage> ControlChange;
        event MessageHandler<ProgramChangeMessage> ProgramChange;
        event MessageHandler<ChannelPressureMessage> ChannelPressure;
        event MessageHandler<PitchBendMessage> PitchBend;
        event MessageHandler<NrpnMessage> Nrpn;
        event MessageHandler<SysExMessage> SysEx;
        event MessageHandler<MidiTimeCodeQuarterFrameMessage> MidiTimeCodeQuarterFrame;
        event MessageHandler<MidiClockMessage> MidiClock;
    }

    public interface IMidiOutputDevice : IMidiDevice
    {
        bool Send(in NoteOffMessage msg);
        bool Send(in NoteOnMessage msg);
        bool Send(in ControlChangeMessage msg);
        bool Send(in NrpnMessage msg);
        bool Send(in ProgramChangeMessage msg);
        bool Send(in ChannelPressureMessage msg);
        bool Send(in PitchBendMessage msg);
        bool Send(in SysExMessage msg);
    }
}

namespace RtMidi.Core.Devices.Infos
{
    public interface IMidiInputDeviceInfo
    {
        string Name { get; }
        IMidiInputDevice CreateDevice();
    }

    public interface IMidiOutputDeviceInfo
    {
        string Name { get; }
        IMidiOutputDevice CreateDevice();
    }
}
