// Stands in for the RtMidi.Core library (not served here): virtual MIDI devices kept as files in the folder named by
// VIRTUAL_MIDI_DIR. "<name>.port" makes an input and an output port called <name>; every message sent to the output is
// appended to "<name>.out" as one line of hex bytes; each line of hex bytes appended to "<name>.in" is received on the input.
using System.Globalization;
using System.Text;
using RtMidi.Core.Devices;
using RtMidi.Core.Devices.Infos;
using RtMidi.Core.Enums;
using RtMidi.Core.Messages;

namespace RtMidi.Core
{
    public sealed class MidiDeviceManager
    {
        public static MidiDeviceManager Default { get; } = new MidiDeviceManager();

        internal static string Folder => Environment.GetEnvironmentVariable("VIRTUAL_MIDI_DIR") ?? string.Empty;

        // The folder is read on every call, so ports that appear or vanish are seen at the next scan.
        private static List<VirtualPortInfo> Scan()
        {
            if (!Directory.Exists(Folder)) return new List<VirtualPortInfo>();
            return Directory.GetFiles(Folder, "*.port").Select(f => new VirtualPortInfo(Path.GetFileNameWithoutExtension(f))).ToList();
        }

        public IEnumerable<IMidiInputDeviceInfo> InputDevices => Scan();

        public IEnumerable<IMidiOutputDeviceInfo> OutputDevices => Scan();
    }

    internal sealed class VirtualPortInfo : IMidiInputDeviceInfo, IMidiOutputDeviceInfo
    {
        public VirtualPortInfo(string name) { Name = name; }

        public string Name { get; }

        IMidiInputDevice IMidiInputDeviceInfo.CreateDevice() => new VirtualInputDevice(Name, Path.Combine(MidiDeviceManager.Folder, Name + ".in"));

        IMidiOutputDevice IMidiOutputDeviceInfo.CreateDevice() => new VirtualOutputDevice(Name, Path.Combine(MidiDeviceManager.Folder, Name + ".out"));
    }

    internal sealed class VirtualOutputDevice : IMidiOutputDevice
    {
        private readonly string file;
        private readonly object gate = new object();

        public VirtualOutputDevice(string name, string file) { Name = name; this.file = file; }

        public string Name { get; }
        public bool IsOpen { get; private set; }
        public bool Open() => IsOpen = true;
        public void Close() => IsOpen = false;
        public void Dispose() => Close();

        public bool Send(in NoteOffMessage msg) => Write(Bytes(0x80, msg.Channel, (int)msg.Key, msg.Velocity));
        public bool Send(in NoteOnMessage msg) => Write(Bytes(0x90, msg.Channel, (int)msg.Key, msg.Velocity));
        public bool Send(in ControlChangeMessage msg) => Write(Bytes(0xB0, msg.Channel, msg.Control, msg.Value));
        public bool Send(in ProgramChangeMessage msg) => Write(Bytes(0xC0, msg.Channel, msg.Program));
        public bool Send(in ChannelPressureMessage msg) => Write(Bytes(0xD0, msg.Channel, msg.Pressure));
        public bool Send(in PitchBendMessage msg) => Write(Bytes(0xE0, msg.Channel, msg.Value, msg.Value >> 7));
        public bool Send(in SysExMessage msg) => Write(msg.Data.Select(b => (int)b).Prepend(0xF0).Append(0xF7));

        // NRPN goes out as four control changes: parameter MSB (99), parameter LSB (98), value MSB (6), value LSB (38).
        public bool Send(in NrpnMessage msg) => Write(Bytes(0xB0, msg.Channel, 99, msg.Parameter >> 7)
            .Concat(Bytes(0xB0, msg.Channel, 98, msg.Parameter))
            .Concat(Bytes(0xB0, msg.Channel, 6, msg.Value >> 7))
            .Concat(Bytes(0xB0, msg.Channel, 38, msg.Value)));

        private static IEnumerable<int> Bytes(int status, Channel channel, params int[] data)
            => data.Select(d => d & 0x7F).Prepend(status | ((int)channel & 0x0F));

        private bool Write(IEnumerable<int> bytes)
        {
            if (!IsOpen) return false;
            try
            {
                lock (gate) File.AppendAllText(file, string.Join(" ", bytes.Select(b => b.ToString("X2"))) + "\n");
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }

    internal sealed class VirtualInputDevice : IMidiInputDevice
    {
        private const int PollMilliseconds = 25;
        private readonly string file;
        private readonly object gate = new object();
        private readonly object pollGate = new object();
        private Timer timer;
        private long offset;
        private int runningStatus;
        // Per channel: the NRPN parameter selected by CC 99/98 (-1 = none) and the value MSB from CC 6.
        private readonly int[] nrpnMsb = Enumerable.Repeat(-1, 16).ToArray();
        private readonly int[] nrpnLsb = Enumerable.Repeat(-1, 16).ToArray();
        private readonly int[] dataMsb = new int[16];

        public VirtualInputDevice(string name, string file) { Name = name; this.file = file; }

        public event MessageHandler<NoteOffMessage> NoteOff;
        public event MessageHandler<NoteOnMessage> NoteOn;
        public event MessageHandler<PolyphonicKeyPressureMessage> PolyphonicKeyPressure;
        public event MessageHandler<ControlChangeMessage> ControlChange;
        public event MessageHandler<ProgramChangeMessage> ProgramChange;
        public event MessageHandler<ChannelPressureMessage> ChannelPressure;
        public event MessageHandler<PitchBendMessage> PitchBend;
        public event MessageHandler<NrpnMessage> Nrpn;
        public event MessageHandler<SysExMessage> SysEx;
        public event MessageHandler<MidiTimeCodeQuarterFrameMessage> MidiTimeCodeQuarterFrame;
        public event MessageHandler<MidiClockMessage> MidiClock;

        public string Name { get; }
        public bool IsOpen => timer != null;

        // Only lines appended after opening are received.
        public bool Open()
        {
            lock (gate)
            {
                if (timer != null) return true;
                offset = File.Exists(file) ? new FileInfo(file).Length : 0;
                timer = new Timer(_ => Poll(), null, PollMilliseconds, PollMilliseconds);
                return true;
            }
        }

        public void Close()
        {
            lock (gate)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        public void Dispose() => Close();

        private void Poll()
        {
            // A pass still running makes the next tick skip. Events are raised outside the open/close lock.
            if (!Monitor.TryEnter(pollGate)) return;
            try
            {
                if (timer == null || !File.Exists(file)) return;
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (stream.Length < offset) offset = 0;
                stream.Position = offset;
                string text = new StreamReader(stream, Encoding.Latin1).ReadToEnd();
                // A line counts once its newline is written.
                int end = text.LastIndexOf('\n');
                if (end < 0) return;
                offset += end + 1;
                foreach (string line in text.Substring(0, end).Split('\n'))
                    Parse(line);
            }
            catch (IOException)
            {
            }
            finally
            {
                Monitor.Exit(pollGate);
            }
        }

        private void Parse(string line)
        {
            var bytes = new List<int>();
            foreach (string token in line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!byte.TryParse(token, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b)) return;
                bytes.Add(b);
            }

            int i = 0;
            while (i < bytes.Count)
            {
                int b = bytes[i];
                if (b >= 0xF8)
                {
                    Realtime(b);
                    i++;
                }
                else if (b == 0xF0)
                {
                    int end = bytes.IndexOf(0xF7, i);
                    if (end < 0) end = bytes.Count;
                    SysEx?.Invoke(this, new SysExMessage(bytes.GetRange(i + 1, end - i - 1).Select(x => (byte)x).ToArray()));
                    runningStatus = 0;
                    i = end + 1;
                }
                else if (b > 0xF0)
                {
                    // System common messages; only the time code quarter frame (F1 0nnn dddd) is passed on.
                    if (b == 0xF1 && i + 1 < bytes.Count)
                        MidiTimeCodeQuarterFrame?.Invoke(this, new MidiTimeCodeQuarterFrameMessage((bytes[i + 1] >> 4) & 0x07, bytes[i + 1] & 0x0F));
                    runningStatus = 0;
                    i += b == 0xF2 ? 3 : b == 0xF1 || b == 0xF3 ? 2 : 1;
                }
                else
                {
                    // Channel message; a data byte first reuses the previous status (running status).
                    if (b >= 0x80)
                    {
                        runningStatus = b;
                        i++;
                    }
                    else if (runningStatus == 0)
                    {
                        i++;
                        continue;
                    }
                    int count = (runningStatus & 0xF0) is 0xC0 or 0xD0 ? 1 : 2;
                    if (i + count > bytes.Count) return;
                    Channel(runningStatus, bytes[i], count == 2 ? bytes[i + 1] : 0);
                    i += count;
                }
            }
        }

        private void Realtime(int b)
        {
            ClockMessageType? type = b switch
            {
                0xF8 => ClockMessageType.Tick,
                0xFA => ClockMessageType.Start,
                0xFB => ClockMessageType.Continue,
                0xFC => ClockMessageType.Stop,
                _ => null
            };
            if (type.HasValue) MidiClock?.Invoke(this, new MidiClockMessage(type.Value));
        }

        private void Channel(int status, int d1, int d2)
        {
            var channel = (Channel)(status & 0x0F);
            switch (status & 0xF0)
            {
                case 0x80: NoteOff?.Invoke(this, new NoteOffMessage(channel, (Key)d1, d2)); break;
                case 0x90: NoteOn?.Invoke(this, new NoteOnMessage(channel, (Key)d1, d2)); break;
                case 0xA0: PolyphonicKeyPressure?.Invoke(this, new PolyphonicKeyPressureMessage(channel, (Key)d1, d2)); break;
                case 0xB0: if (!NrpnPart(status & 0x0F, d1, d2)) ControlChange?.Invoke(this, new ControlChangeMessage(channel, d1, d2)); break;
                case 0xC0: ProgramChange?.Invoke(this, new ProgramChangeMessage(channel, d1)); break;
                case 0xD0: ChannelPressure?.Invoke(this, new ChannelPressureMessage(channel, d1)); break;
                case 0xE0: PitchBend?.Invoke(this, new PitchBendMessage(channel, d1 | (d2 << 7))); break;
            }
        }

        // CC 99/98 select an NRPN parameter; while one is selected, CC 6 and CC 38 carry its value and the NRPN
        // is raised on CC 38. CC 101/100 (RPN select) end the selection. Returns true when the CC was taken.
        private bool NrpnPart(int c, int control, int value)
        {
            bool selected = nrpnMsb[c] >= 0 && nrpnLsb[c] >= 0;
            switch (control)
            {
                case 99: nrpnMsb[c] = value; return true;
                case 98: nrpnLsb[c] = value; return true;
                case 101:
                case 100: nrpnMsb[c] = nrpnLsb[c] = -1; return false;
                case 6 when selected: dataMsb[c] = value; return true;
                case 38 when selected:
                    Nrpn?.Invoke(this, new NrpnMessage((Channel)c, (nrpnMsb[c] << 7) | nrpnLsb[c], (dataMsb[c] << 7) | value));
                    return true;
                default: return false;
            }
        }
    }
}
