/*
 * Mutable record of one MIDI input port, holding its RtMidi device and info (both nullable),
 * context ids and whether the port exists.
 */
using RtMidi.Core.Devices;
using RtMidi.Core.Devices.Infos;

namespace Midi;

internal class MidiInputDeviceItem
{
    public string port;
    public IMidiInputDevice? midiInputDevice = null;
    public IMidiInputDeviceInfo? midiInputDeviceInfo = null;
    public List<string> contextId = [];
    /// <summary>
    /// Starts at DateTime.MaxValue, later than any real time.
    /// </summary>
    public DateTime latestDetachement = DateTime.MaxValue;
    public bool portExists = false;
}
