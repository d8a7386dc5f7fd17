/*
 * Exercises Connection and MidiStateController through a virtual port whose .in and .out files
 * live in a fresh folder for each test. The constructor points VIRTUAL_MIDI_DIR at that folder and
 * writes the port file before ensuring the legacy transport. Dispose restores the previous value
 * and deletes the folder, so tests in this class must not run side by side. Tests either send and
 * then read .out, feed .in and wait on events, or call the state store directly.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Midi;
using Midi.Messages;
using Midi.Transport;
using Xunit;

namespace Tests
{
    // VIRTUAL_MIDI_DIR is process-wide, so these tests run alone, one after the other.
    [CollectionDefinition("Virtual MIDI folder", DisableParallelization = true)]
    public class VirtualMidiFolderCollection { }

    // Midi.Connection and the MIDI state store on a virtual port of stubs/RtMidi.Core: the device's side is the
    // port's .in/.out file in the test's own folder.
    [Collection("Virtual MIDI folder")]
    public class MidiTests : IDisposable
    {
        /// <summary>
        /// Captured at construction so Dispose can put back whatever value was there before,
        /// including null.
        /// </summary>
        readonly string previousDir = Environment.GetEnvironmentVariable("VIRTUAL_MIDI_DIR");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder from a full
        /// GUID.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "vmidi-" + Guid.NewGuid().ToString("N"));
        readonly string port = "Port" + Guid.NewGuid().ToString("N")[..6];

        public MidiTests()
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("VIRTUAL_MIDI_DIR", dir);
            File.WriteAllText(Path.Combine(dir, port + ".port"), "");
            MidiController.Instance.EnsureMidiTransport(eMidiTransport.Legacy);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("VIRTUAL_MIDI_DIR", previousDir);
            // The recursive delete also removes the .in, .out and state files the test wrote.
            Directory.Delete(dir, true);
        }

        string[] Out() => File.Exists(Path.Combine(dir, port + ".out")) ? File.ReadAllLines(Path.Combine(dir, port + ".out")) : [];

        void Feed(params string[] lines) => File.AppendAllLines(Path.Combine(dir, port + ".in"), lines);

        static void WaitFor(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.ElapsedMilliseconds < 5000, "timed out");
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void SendsReachThePortAsMidiBytes()
        {
            // Input and output both use the same port.
            using var c = new Connection("ctx-send", port, port, false);

            // & runs every send. Channel 15 program change becomes CF, and pitch bend 8192 becomes
            // LSB 00, MSB 40. The quoted "AB" in the SysEx string is written as ASCII 41 42.
            Assert.True(c.Send_NoteOn(0, 60, 127) & c.Send_NoteOff(0, 60, 0) & c.Send_ControlChange(2, 7, 100) & c.Send_ProgramChange(15, 5)
                & c.Send_ChannelPressure(1, 64) & c.Send_PitchBend(0, 8192) & c.Send_SysEx("F0 7F 01 \"AB\" F7"));
            // A token that isn't hex makes Send_SysEx return false, and nothing from that call
            // shows up in .out.
            Assert.False(c.Send_SysEx("F0 XY F7"));

            Assert.Equal(["90 3C 7F", "80 3C 00", "B2 07 64", "CF 05", "D1 40", "E0 00 40", "F0 7F 01 41 42 F7"], Out());
        }

        [Fact]
        public void LinesOnTheInPortRaiseReceivedEvents()
        {
            using var c = new Connection("ctx-recv", port, port, false);
            // A connection on another port whose handler must never fire: the expected list holds
            // no "other port".
            using var other = new Connection("ctx-other", "Elsewhere", "Elsewhere", false);
            var got = new ConcurrentQueue<string>();
            c.ControlChangeReceivedEvent += (m, _) => got.Enqueue($"CC {m.Channel} {m.Control} {m.Value}");
            c.NoteOnReceivedEvent += (m, _) => got.Enqueue($"On {m.Channel} {m.Key} {m.Velocity}");
            c.PitchBendReceivedEvent += (m, _) => got.Enqueue($"PB {m.Channel} {m.Value}");
            c.SysExReceivedEvent += (m, _) => got.Enqueue("SysEx " + string.Join(" ", m.Data.Select(b => b.ToString("X2"))));
            other.ControlChangeReceivedEvent += (m, _) => got.Enqueue("other port");
            WaitFor(() => c.IsInPortConnected);

            // The second CC uses running status.
            Feed("B3 07 64 0A 40", "91 3C 7F", "E2 00 40", "F0 7D 01 F7");
            // Five events are expected: two CCs, a note on, a pitch bend and a SysEx.
            WaitFor(() => got.Count >= 5);

            // The status nibble is the channel, so B3 gives channel 3; 0x0A is control 10 and 0x40
            // is value 64. The SysEx data excludes F0 and F7.
            Assert.Equal(["CC 3 7 100", "CC 3 10 64", "On 1 60 127", "PB 2 8192", "SysEx 7D 01"], got);
            // Received values also update the connection's stored state.
            Assert.Equal(100, c.GetState_ControlChange(3, 7));
        }

        [Fact]
        public void InternalPortSendComesBackAsReceived()
        {
            // Ports named with InternalPortPrefix stay inside the process: messages loop back to
            // the connections listening on them, and Out() stays empty.
            string internalPort = MidiController.InternalPortPrefix + "1";
            using var sender = new Connection("ctx-a", port, internalPort, false);
            using var receiver = new Connection("ctx-b", internalPort, port, false);
            using var self = new Connection("ctx-c", internalPort, internalPort, false);
            var got = new List<string>();
            // chain is logged joined with commas; it is expected to hold the sending context's
            // name, for example ctx-a.
            receiver.NoteOnReceivedEvent += (m, chain) => got.Add($"{m.MidiIn} {m.Channel} {m.Key} {m.Velocity} {string.Join(",", chain)}");
            self.NoteOnReceivedEvent += (m, _) => got.Add($"self {m.Key}");

            // got is checked right after sending, with no waiting, so delivery on internal ports
            // is expected to happen during the send call.
            Assert.True(sender.Send_NoteOn(4, 64, 90) & self.Send_NoteOn(4, 65, 1));

            // self hears the other context, but not its own message.
            Assert.Equal([$"{internalPort} 4 64 90 ctx-a", "self 64", $"{internalPort} 4 65 1 ctx-c"], got);
            Assert.Equal(90, receiver.GetState_Note(4, 64));
            Assert.Empty(Out());
        }

        [Fact]
        public void StateStoreKeepsLastValuesAndSurvivesSaveAndRestore()
        {
            // A process-wide singleton; the per-test port name keeps these entries apart from
            // those of other tests.
            var store = MidiStateController.Instance;
            store.ControlChangeReceived(new ControlChangeMessage("t", 2, 7, 10, port));
            // A sent value replaces a received one for the same channel and control: 20 after 10.
            store.ControlChangeSent(new ControlChangeMessage("t", 2, 7, 20, port));
            store.ControlChangeReceived(new ControlChangeMessage("t", 3, 7, 30, port));
            store.NoteOnReceived(new NoteOnMessage("t", 0, 60, 127, port));
            // Note off leaves a stored note value of 0, even with velocity 64.
            store.NoteOffReceived(new NoteOffMessage("t", 0, 60, 64, port));

            // An unknown control or an unknown port reads as 0.
            Assert.Equal((20, 30, 0, 0), (store.GetState_ControlChange(port, 2, 7), store.GetState_ControlChange(port, 3, 7),
                store.GetState_ControlChange(port, 2, 8), store.GetState_ControlChange(port + "x", 2, 7)));
            Assert.Equal(0, store.GetState_Note(port, 0, 60));
            // With a 0..15 range this returns null; with ignoreRange: true it returns the entry,
            // whose PreviousMessage holds the earlier value 10.
            Assert.Null(store.GetState(new ControlChangeMessage("t", 2, 7, 0, port), 0, 15));
            Assert.Equal(10, store.GetState(new ControlChangeMessage("t", 2, 7, 0, port), 0, 15, ignoreRange: true).PreviousMessage.Value);

            // Kept under the test folder, so Dispose of the test removes it.
            string file = Path.Combine(dir, "state", "MidiState.json");
            store.SetSaveState(true, file, 3600, 24);
            // The file is expected to exist after Dispose, because the next step reads it.
            store.Dispose();
            // This run's state is still in memory, so the saved one is restored under another port name.
            string restored = port + "R";
            // Keys in the saved file begin with the port name and "|", so renaming that prefix
            // moves every entry to the restored port.
            File.WriteAllText(file, File.ReadAllText(file).Replace(port + "|", restored + "|"));
            store.RestoreSavedState(file);

            Assert.Equal((20, 30), (store.GetState_ControlChange(restored, 2, 7), store.GetState_ControlChange(restored, 3, 7)));
            Assert.Equal(10, store.GetState(new ControlChangeMessage("t", 2, 7, 0, restored)).PreviousMessage.Value);
        }

        [Fact]
        public void NrpnAnd14BitValuesSplitAndJoin()
        {
            using var c = new Connection("ctx-14", port, port, false);
            var got = new ConcurrentQueue<string>();
            c.NRPNReceivedEvent += (m, _) => got.Enqueue($"NRPN {m.Channel} {m.Control} {m.Value}");
            c.ControlChangeReceivedEvent += (m, _) => got.Enqueue("CC " + m.Control);

            // Control 135 is the 14-bit pair CC 7 (MSB) / CC 39 (LSB).
            Assert.True(c.Send_NRPN(1, 258, 1000) & c.Send_ControlChange(0, 135, 1000));
            // NRPN 258 = 2 × 128 + 2 becomes CC 0x63 = 02 and CC 0x62 = 02. Value 1000 = 7 × 128 +
            // 104 becomes CC 6 = 07 and CC 0x26 = 0x68. Control 135 sends the same 07 and 0x68 on
            // CC 7 and CC 39.
            Assert.Equal(["B1 63 02 B1 62 02 B1 06 07 B1 26 68", "B0 07 07", "B0 27 68"], Out());
            // The 14-bit control 135 tops out at 16383, while plain CC 7 tops out at 127.
            Assert.Equal((1000, 16383, 127), (c.GetState_ControlChange(0, 135), c.GetControlMaxValue(135, false), c.GetControlMaxValue(7, false)));

            WaitFor(() => c.IsInPortConnected);
            // Feeding the four-CC NRPN line back is expected to produce one NRPN event and no CC
            // events.
            Feed(Out()[0]);
            WaitFor(() => !got.IsEmpty);

            Assert.Equal(["NRPN 1 258 1000"], got);
        }
    }
}
