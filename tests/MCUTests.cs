/*
 * Drives MCUConnection and SelectedMCUConnection through file-backed virtual MIDI ports. Each test
 * creates a uniquely named port and writes MIDI lines into its .in file as the DAW would. It then
 * waits for the connection to decode them, and reads whatever the connection sent back from the
 * .out file. NewPort prepares the folder, the port file and the legacy transport before any
 * connection is built. WaitFor polls because decoding happens away from the test thread.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Midi;
using Midi.Transport;
using Xunit;

namespace Tests
{
    // Mackie Control through MCUConnection on virtual MIDI ports: the DAW's side is the port's .in/.out file.
    public class MCUTests
    {
        /// <summary>
        /// Eight false entries, passed as they are to every connection built in this class.
        /// </summary>
        static readonly List<bool> Extenders = Enumerable.Repeat(false, 8).ToList();

        /// <summary>
        /// Read on each access, so it reflects the value once NewPort has set it.
        /// </summary>
        static string Dir => Environment.GetEnvironmentVariable("VIRTUAL_MIDI_DIR");

        static string NewPort(string name)
        {
            // The folder is only set when the variable is unset, and its name carries the process
            // id, so later calls reuse it and separate test runs don't share port files.
            if (string.IsNullOrEmpty(Dir))
                Environment.SetEnvironmentVariable("VIRTUAL_MIDI_DIR", Path.Combine(Path.GetTempPath(), $"vmidi-{Environment.ProcessId}"));
            Directory.CreateDirectory(Dir);
            // Six hex characters of a fresh GUID keep ports from separate tests apart, so "McuIn"
            // becomes "McuIn" followed by six characters.
            string port = name + Guid.NewGuid().ToString("N")[..6];
            // The empty .port file announces the port in the folder; its content is not used here.
            File.WriteAllText(Path.Combine(Dir, port + ".port"), "");
            MidiController.Instance.EnsureMidiTransport(eMidiTransport.Legacy);
            return port;
        }

        /// <summary>
        /// Appends, so earlier lines stay in the file; each string is one line of space-separated
        /// hex bytes.
        /// </summary>
        static void Feed(string port, params string[] lines) => File.AppendAllLines(Path.Combine(Dir, port + ".in"), lines);

        /// <summary>
        /// Empty until the connection has written something to the port.
        /// </summary>
        static string[] Sent(string port) => File.Exists(Path.Combine(Dir, port + ".out")) ? File.ReadAllLines(Path.Combine(Dir, port + ".out")) : [];

        /// <summary>
        /// Produces the spaced uppercase hex form the port files use, so "AB" becomes "41 42".
        /// </summary>
        static string Hex(string text) => string.Join(" ", Encoding.ASCII.GetBytes(text).Select(b => b.ToString("X2")));

        /// <summary>
        /// Polls every 10 ms and fails the test once 5 s have passed.
        /// </summary>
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
        public void DecodesDawFeedback()
        {
            string port = NewPort("McuIn");
            using var mcu = new MCUConnection("mcu-in", 8, port, port, 30, Extenders, true);
            var lcdTracks = new ConcurrentQueue<int>();
            var meter = new ConcurrentQueue<int>();
            mcu.LCDReceivedEvent += (track, upper, lower) => lcdTracks.Enqueue(track);
            mcu.VUReceivedEvent += vu => { if (vu.Track == 2) meter.Enqueue(vu.VUValue); };
            // Nothing is fed until the connection reports itself connected.
            WaitFor(() => mcu.IsConnected);

            // Time digits come right to left on CC 0x40..0x49: "1234567890".
            var time = "1234567890".Select((c, i) => $"B0 {0x49 - i:X2} {(int)c:X2}");
            Feed(port, [
                "F0 00 00 66 14 12 07 " + Hex("Vocals ") + " F7",
                "F0 00 00 66 14 12 3F " + Hex("-6.0dB ") + " F7",
                "90 5E 7F", "90 5D 01", "E2 00 40", "B0 33 25", .. time, "B0 4B 01", "B0 4A 31",
                "D0 2B", "D0 2E"]);
            // The meter queue only keeps track 2; twelve entries are the full run from 11 down to
            // 0 that is checked below.
            WaitFor(() => meter.Count >= 12);

            Assert.Equal(("Vocals", "-6.0dB"), (mcu.GetLCDRow(1, "Upper").Trim(), mcu.GetLCDRow(1, "Lower").Trim()));
            // The strip is the trimmed upper row and the trimmed lower row joined by a newline.
            Assert.Equal("Vocals\n-6.0dB", mcu.GetLCDStrip(1));
            // Both SysEx lines land on strip 1, so the event fires once per row.
            Assert.Equal(new[] { 1, 1 }, lcdTracks);
            Assert.Equal((MCUSwitch.eLedState.on, MCUSwitch.eLedState.flash, MCUSwitch.eLedState.off),
                (mcu.Get_Switch(0x5E).LedState, mcu.Get_Switch(0x5D).LedState, mcu.Get_Switch(0x5F).LedState));
            // "E2 00 40" is pitch bend on channel 2 with LSB 0 and MSB 0x40: 0x40 × 128 = 8192.
            Assert.Equal(8192, mcu.Get_Fader(2).Value);
            var pot = mcu.Get_Vpot(3);
            // CC 0x33 reaches pot 3 (0x30 + 3); its value 0x25 is expected to give wrap mode at
            // position 5.
            Assert.Equal((MCUVPot.eMode.Wrap_Mode, 5), (pot.LedRingMode, pot.Position));
            // The ten digits are read back grouped 3:2:2:3.
            Assert.Equal(("123:45:67:890", "67:890"), (mcu.GetTimeCodeAll(), mcu.GetTimeCodeGroup(34)));
            // The left character comes on CC 0x4B and the right one on CC 0x4A, where 0x31 is the
            // character "1".
            Assert.Equal("A1", mcu.GetAssignment());
            // Level 11, the overload code leaves it, then it decays one step per timeout.
            Assert.Equal(Enumerable.Range(0, 12).Reverse(), meter);
            // Bit 0x40 on the right assignment character is its dot: 0x75 is "5.".
            Feed(port, "B0 4A 75");
            WaitFor(() => mcu.GetAssignment() == "A5.");
        }

        [Fact]
        public void EncodesSwitchFaderAndVPot()
        {
            string port = NewPort("McuOut");
            using var mcu = new MCUConnection("mcu-out", 8, port, port, 30, Extenders, true);
            WaitFor(() => mcu.IsConnected);

            // Uses & instead of && so every send runs, even after one of them returns false.
            Assert.True(mcu.Send_Switch(0x5E, true) & mcu.Send_Switch(0x5E, false) & mcu.Send_Fader(3, 16383)
                & mcu.Send_Vpot(2, false, 3) & mcu.Send_Vpot(9, true, 1));

            // Send_Fader(3, 16383) is split into two 7-bit bytes, 0x7F and 0x7F, on pitch bend
            // channel 3 (E3).
            Assert.Equal(new[] { "90 5E 7F", "90 5E 00", "E3 7F 7F", "B0 12 43", "B0 3C 01" }, Sent(port));
        }

        [Fact]
        public void SelectedConnectionFollowsTheSelectedChannel()
        {
            string port = NewPort("McuSel");
            using var sel = new SelectedMCUConnection("mcu-sel", 7, port, port, 30, Extenders, true);
            int changes = 0;
            // Counts selection changes; the check below expects exactly one.
            sel.SelectedChannel_StateChangedEvent += () => changes++;
            // A channel selected by an earlier test lends its device's ports: wait for this one's own input too.
            WaitFor(() => sel.IsConnected && MidiController.Instance.IsInPortConnected(port));

            // Once track 2 is selected, group switch 0x10 is translated to 0x12 in both
            // directions.
            Feed(port, "90 1A 7F", "90 12 7F");
            WaitFor(() => sel.SelectedTrackKnown && sel.Get_Switch(0x10).IsOn);
            Assert.Equal((2, 7, 1), (sel.SelectedTrack, SelectedChannelController.Instance.SelectedDeviceNr, changes));
            Assert.True(sel.Get_Switch(0x10).MatchGroup(0x10));

            // Strip 0 and the group's first switch stand for the selected strip; 123 is its fader touch.
            sel.Send_Switch(0x10, true);
            sel.Send_Switch(123, true);
            sel.Send_Fader(0, 0);
            // The key press and release below are expected to write "90 1B 7F" and "90 1B 00".
            SelectedChannelController.Instance.KeyPressed_SelectedPlus("mcu-sel", 7, 0x31, null, false, 0);
            SelectedChannelController.Instance.KeyReleased_SelectedPlusMinus("mcu-sel");
            Assert.Equal(new[] { "90 12 7F", "90 6A 7F", "E2 00 00", "90 1B 7F", "90 1B 00" }, Sent(port));

            // Releasing the select note that was fed above clears the known track.
            Feed(port, "90 1A 00");
            WaitFor(() => !sel.SelectedTrackKnown);
        }
    }
}
