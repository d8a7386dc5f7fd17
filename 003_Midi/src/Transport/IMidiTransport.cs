using System;
using System.Collections.Generic;
using Midi.Messages;

namespace Midi.Transport;

public interface IMidiTransport : IDisposable
{
    IReadOnlyList<string> GetInputPorts();
    IReadOnlyList<string> GetOutputPorts();

    bool IsInputOpen(string port);
    bool IsOutputOpen(string port);

    /// <summary>
    /// The result reports whether the port opened; checkExist false is passed when the caller has
    /// just seen the port in the port lists.
    /// </summary>
    bool TryOpenInput(string port, bool checkExist = true);
    bool TryOpenOutput(string port, bool checkExist = true);

    void CloseInput(string port);
    void CloseOutput(string port);

    event Action<ControlChangeMessage> ControlChangeReceived;
    event Action<NRPNMessage> NrpnReceived;
    event Action<ProgramChangeMessage> ProgramChangeReceived;
    event Action<NoteOnMessage> NoteOnReceived;
    event Action<NoteOffMessage> NoteOffReceived;
    event Action<SysExMessage> SysExReceived;
    event Action<PitchBendMessage> PitchBendReceived;
    event Action<ChannelPressureMessage> ChannelPressureReceived;
    event Action<PolyphonicKeyPressureMessage> PolyphonicKeyPressureReceived;
    event Action<MidiClockMessage> MidiClockReceivedEvent;
    event Action<MidiTimeCodeQuarterFrameMessage> MidiTimeCodeQuarterFrameReceivedEvent;

    /// <summary>
    /// Sending covers fewer types than receiving: no polyphonic pressure, clock or timecode output.
    /// </summary>
    bool Send(ControlChangeMessage message);
    bool Send(NRPNMessage message);
    bool Send(ProgramChangeMessage message);
    bool Send(NoteOnMessage message);
    bool Send(NoteOffMessage message);
    /// <summary>
    /// SysEx is the only send taking a flag (forceSend).
    /// </summary>
    bool Send(SysExMessage message, bool forceSend = true);
    bool Send(PitchBendMessage message);
    bool Send(ChannelPressureMessage message);

    bool HealthCheck();
}
