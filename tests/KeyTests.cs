/*
 * Tests the MIDI key actions end to end through one shared TestHost that runs the plugin over a
 * loopback WebSocket. The host sends willAppear, keyDown, keyUp, didReceiveSettings and
 * sendToPlugin events and records every message the plugin sends back. Each test makes a uniquely
 * named port with NewPort, places keys whose stored settings name it and waits with Ready until
 * the port is open. It then checks outgoing MIDI as hex lines or feeds incoming MIDI. Results are
 * awaited by polling: WaitFor fails after five seconds, while Sent returns whatever is there when
 * its wait ends.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using BarRaider.SdTools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeck_Midi;
using Xunit;

namespace Tests
{
    // The MIDI key actions, run in this process under the SDK stand-in and driven through TestHost the way the
    // host app does; their MIDI goes to virtual ports (the port's .out file), incoming MIDI is fed to its .in file.
    public class KeyTests
    {
        /// <summary>
        /// Every test shares one host and so one plugin; tests stay apart through fresh contexts
        /// and uniquely named ports.
        /// </summary>
        static TestHost Host => TestHost.Shared;

        /// <summary>
        /// Builds a genericmidi key's stored settings from the defaults: out and in port both set
        /// to port, then button type and command, then the test's own changes from set. The result
        /// is serialised with JObject.FromObject as the host would store it.
        /// </summary>
        static JObject Generic(string port, string type, string command, Action<PluginSettings_GenericMidi> set)
        {
            var s = PluginSettings_GenericMidi.CreateDefaultSettings();
            (s.SelectedMidiOutPort, s.SelectedMidiInPort, s.SelectedButtonType, s.SelectedMidiCommand) = (port, port, type, command);
            set(s);
            return JObject.FromObject(s);
        }

        [Fact]
        public void GenericKeySendsEachCommandAsPushHoldAndToggle()
        {
            // The random suffix means this test starts with an empty .out file.
            string port = TestHost.NewPort("Gen");
            // Global port 2 is pointed at the port, and the new global settings reach the plugin
            // before any key appears.
            Host.SetGlobalPort(2, port);
            // Worked values, on channel 0 unless set. CC2 control 135 is 128 + 7, giving coarse CC
            // 7 and fine CC 39 (0x27); 8197 = 64 x 128 + 5 gives 40 and 05. NRPN 300 = 2 x 128 +
            // 44 goes out as 63 02 and 62 2C, and value 1000 = 7 x 128 + 104 as 06 07 and 26 68,
            // all in one line. The split Toggle's off goes to control 301 (62 2D) with value 0.
            var keys = new (string Type, string Command, Action<PluginSettings_GenericMidi> Set, string[] Expected)[]
            {
                ("Push", "CC", s => { s.SelectedMidiControl = "7"; s.OnValue = "100"; }, ["B0 07 64"]),
                ("Push", "CC2", s => { s.SelectedMidiControl = "135"; s.OnValue = "8197"; }, ["B0 07 40", "B0 27 05"]),
                ("Push", "NRPN", s => { s.Control = "300"; s.OnValue = "1000"; }, ["B0 63 02 B0 62 2C B0 06 07 B0 26 68"]),
                ("Toggle", "NRPN", s => { s.SplitControls = true; s.Control = "300"; s.OffCtrl = "301"; s.OnValue = "1000"; },
                    ["B0 63 02 B0 62 2C B0 06 07 B0 26 68", "B0 63 02 B0 62 2D B0 06 00 B0 26 00"]),
                ("Push", "PB", s => { s.SelectedMidiChannel = "2"; s.OnValue = "8192"; }, ["E2 00 40"]),
                ("Push", "CP", s => s.OnValue = "50", ["D0 32"]),
                ("Hold", "Note", s => { s.SelectedMidiChannel = "1"; s.SelectedMidiControl = "60"; s.MinHoldTime = "0"; }, ["91 3C 7F", "81 3C 00"]),
                ("Toggle", "PC", s => { s.SendBankSelect = true; s.BankSelectCoarse = "1"; s.BankSelectFine = "2"; s.SelectedMidiControlOn = "5"; s.SelectedMidiControlOff = "6"; },
                    ["B0 00 01", "B0 20 02", "C0 05", "B0 00 01", "B0 20 02", "C0 06"]),
            };
            // More worked values. PB 8192 is 0x2000, sent as LSB 00 then MSB 40, and channel
            // setting 2 gives E2. CP 50 is D0 32. The Hold note 60 (3C) with channel setting 1
            // sends 91 with 7F on press and 81 with 00 on release. The PC Toggle sends bank select
            // CC 0 and CC 32 before each program change: program 5 on, program 6 off.
            foreach (var (type, command, set, expected) in keys)
            {
                // The key names its port as the global port 2, which points at the virtual port.
                string key = Host.Appear("genericmidi", Generic("GlobalPort_2", type, command, set));
                // Keys appear asynchronously, so this waits until the plugin has the port open for
                // both output and input.
                TestHost.Ready(port);
                // Earlier rows write to the same port, so their lines are skipped.
                int before = TestHost.Sent(port).Length;
                Host.Press(key);
                Host.Release(key);
                // A Toggle key is pressed a second time with state 1 as its reported state, to get
                // its off message.
                if (type == "Toggle") { Host.Press(key, 1); Host.Release(key, 1); }
                // Sent waits up to 5 s for the expected number of lines and returns every line
                // after before.
                Assert.Equal(expected, TestHost.Sent(port, before, expected.Length));
                // Removes the key before the next row places another key on the same port.
                Host.Disappear(key);
            }
        }

        [Fact]
        public void GenericKeyShowsIncomingValuesAsStateAndTitle()
        {
            string port = TestHost.NewPort("Fb");
            // Translation file mapping values 0, 64 and 127 to display text; the pot key with
            // SelectedValueDisplay TF shows the text for the value it receives.
            string tf = TestHost.File("levels.xml", """<MidiSteps><StepValues><Step value="0" display="Off"/><Step value="64" display="Half"/><Step value="127" display="Full"/></StepValues></MidiSteps>""");
            string toggle = Host.Appear("genericmidi", Generic(port, "Toggle", "CC", s => { s.SelectedMidiControl = "20"; s.OnValue = "100"; s.SelectedActionWhenReceived = "0"; }));
            // Each key gets its own column, so the host reports distinct coordinates.
            string pot = Host.Appear("genericmidi", Generic(port, "Pot", "CC", s => { s.SelectedMidiControl = "21"; s.SelectedValueDisplay = "TF"; s.TranslationFilePath = tf; }), 1);
            // On channel 2: a 14-bit CC key on CC 7 + CC 39 (control 135) and a pitch-bend key.
            string cc2 = Host.Appear("genericmidi", Generic(port, "Toggle", "CC2", s => { s.SelectedMidiChannel = "1"; s.SelectedMidiControl = "135"; s.OnValue = "8000"; s.SelectedActionWhenReceived = "0"; }), 2);
            string pb = Host.Appear("genericmidi", Generic(port, "Toggle", "PB", s => { s.SelectedMidiChannel = "1"; s.OnValue = "8192"; s.SelectedActionWhenReceived = "0"; }), 3);

            TestHost.Ready(port);
            // On status B0, CC 20 value 110 (6E) is expected to switch the toggle key on, and CC
            // 21 value 64 (40) makes the pot's title "Half" from the file.
            TestHost.Feed(port, "B0 14 6E", "B0 15 40");
            // Polls the recorded setState and setTitle payloads; Last is null before the first
            // such message, which the ?. chains turn into false.
            TestHost.WaitFor(() => Host.Last(toggle, "setState")?["state"]?.Value<uint>() == 1 && (string)Host.Last(pot, "setTitle")?["title"] == "Half");
            // Value 16 (0x10) on CC 20 turns the toggle key off again.
            TestHost.Feed(port, "B0 14 10");
            TestHost.WaitFor(() => Host.Last(toggle, "setState")?["state"]?.Value<uint>() == 0);

            // Coarse 63 then fine 0 make 8064; the CC messages leave the pitch-bend key on.
            TestHost.Feed(port, "E1 00 40");
            // E1 00 40 is pitch bend 8192 on status channel 1, equal to the key's OnValue, so the
            // pitch-bend key turns on.
            TestHost.WaitFor(() => Host.Last(pb, "setState")?["state"]?.Value<uint>() == 1);
            // Coarse CC 7 (value 63) and fine CC 39 (value 0) on channel 1 make the 14-bit value
            // 63 x 128 = 8064 for the CC2 key.
            TestHost.Feed(port, "B1 07 3F", "B1 27 00");
            TestHost.WaitFor(() => Host.Last(cc2, "setState")?["state"]?.Value<uint>() == 1);
            // Checked after the CC2 change, to show that CC messages on the same channel did not
            // turn the pitch-bend key off.
            Assert.Equal(1u, Host.Last(pb, "setState")["state"].Value<uint>());

            // Split controls turn off at the off value of the off control: CC 22 / 23 on channel 1, 14-bit CC 9 + 41 / 10 + 42
            // on channel 2. A press turns each on first.
            string split = Host.Appear("genericmidi", Generic(port, "Toggle", "CC", s => { s.SplitControls = true; s.SelectedMidiControl = "22"; s.SelectedMidiControlOff = "23"; s.OnValue = "127"; s.SelectedActionWhenReceived = "2"; }), 4);
            // Control 137 = 128 + 9 gives coarse CC 9 and fine CC 41 (0x29); off control 138 gives
            // CC 10 and CC 42.
            string split2 = Host.Appear("genericmidi", Generic(port, "Toggle", "CC2", s => { s.SelectedMidiChannel = "1"; s.SplitControls = true; s.SelectedMidiControl = "137"; s.SelectedMidiControlOff = "138"; s.OnValue = "8192"; s.SelectedActionWhenReceived = "2"; }), 4);
            // One press of each key sends only the on messages: 7F on CC 22, then 8192 split as 40
            // on CC 9 and 00 on CC 41.
            Assert.Equal(["B0 16 7F", "B1 09 40", "B1 29 00"], TestHost.SentBy(port, () => { Host.Press(split); Host.Release(split); Host.Press(split2); Host.Release(split2); }, 3));
            TestHost.WaitFor(() => Host.Last(split, "setState")?["state"]?.Value<uint>() == 1 && Host.Last(split2, "setState")?["state"]?.Value<uint>() == 1);
            // Only the coarse off control, CC 10 (0x0A), is fed for the 14-bit key.
            TestHost.Feed(port, "B0 17 00", "B1 0A 00");
            TestHost.WaitFor(() => Host.Last(split, "setState")?["state"]?.Value<uint>() == 0 && Host.Last(split2, "setState")?["state"]?.Value<uint>() == 0);
        }

        [Fact]
        public void LatchKeyResetsTheOtherMembersOfItsGroup()
        {
            string port = TestHost.NewPort("Latch");
            // Keys a and b share latch group Grp; c starts without a group.
            string a = Host.Appear("genericmidi", Generic(port, "Latch", "CC", s => { s.SelectedMidiControl = "1"; s.SelectedLatchGroup = "Grp"; }));
            string b = Host.Appear("genericmidi", Generic(port, "Latch", "CC", s => { s.SelectedMidiControl = "2"; s.SelectedLatchGroup = "Grp"; }), 1);
            string c = Host.Appear("genericmidi", Generic(port, "Latch", "CC", s => s.SelectedMidiControl = "3"), 2);
            // What the property inspector changes reaches the key as didReceiveSettings.
            void Inspector(string key, JObject changed) => Host.Send("didReceiveSettings", key, new JObject { ["settings"] = changed, ["isInMultiAction"] = false });

            TestHost.Ready(port);
            // After b14 is set to Grp, c acts as a member of Grp, as the off lines for CC 3 in the
            // expected list show.
            Inspector(c, new JObject { ["b14"] = "Grp" });
            Host.Press(a);
            // Pressing a latches it (state 1).
            TestHost.WaitFor(() => Host.Last(a, "setState")?["state"]?.Value<uint>() == 1);
            Host.Press(b);
            // Pressing b latches b and resets a to state 0.
            TestHost.WaitFor(() => Host.Last(a, "setState")?["state"]?.Value<uint>() == 0 && Host.Last(b, "setState")?["state"]?.Value<uint>() == 1);
            // A key that leaves Latch leaves its group too.
            Inspector(a, new JObject { ["g02"] = "Push" });
            // Trace of the eight lines: a sends 01 7F, then offs to b and c; b sends 02 7F, then
            // offs to a and c; c sends 03 7F, then an off only to b, because a has left the group.
            Host.Press(c);
            // Each press latches its key and makes the other members send their off value.
            Assert.Equal(["B0 01 7F", "B0 02 00", "B0 03 00", "B0 02 7F", "B0 01 00", "B0 03 00", "B0 03 7F", "B0 02 00"], TestHost.Sent(port, 0, 8));
        }

        [Fact]
        public void CycleKeyStepsThroughItsFileAndBouncesAtTheEnds()
        {
            string port = TestHost.NewPort("Cycle");
            // Steps 0, 50 and 100, displayed as A, B and C.
            string steps = TestHost.File("cycle.xml", """<MidiSteps><StepValues><Step value="0" display="A"/><Step value="50" display="B"/><Step value="100" display="C"/></StepValues></MidiSteps>""");
            string key = Host.Appear("genericmidi", Generic(port, "Cycle", "CC", s =>
            {
                // Direction up, with Bounce on and Stop off: starting from 0, the key goes to 50
                // and 100, then turns back to 50 and 0.
                s.SelectedMidiControl = "9"; s.CycleFilePath = steps; s.EndBehaviorStop = false; s.EndBehaviorBounce = true; s.currentcycleDirectionIsUp = true;
            }));

            TestHost.Ready(port);
            for (int i = 0; i < 4; i++)
            {
                Host.Press(key);
                Host.Release(key);
                // Each press is awaited before the next one, which fixes the order of the four
                // lines.
                TestHost.WaitFor(() => TestHost.Sent(port).Length > i);
            }
            // 0x32 is 50 and 0x64 is 100.
            Assert.Equal(["B0 09 32", "B0 09 64", "B0 09 32", "B0 09 00"], TestHost.Sent(port));
            // After landing on value 0, the title shows that step's "A".
            TestHost.WaitFor(() => (string)Host.Last(key, "setTitle")?["title"] == "A");
        }

        [Fact]
        public void CycleKeyGlideStopsWhenTheKeyDisappears()
        {
            string port = TestHost.NewPort("GlideOff");
            // The first step carries a glidetime of 2000 ms, so the press starts a glide that
            // sends several lines; the test waits for two of them.
            string steps = TestHost.File("glide.xml", """<MidiSteps><StepValues><Step value="0" glidetime="2000"/><Step value="100"/></StepValues></MidiSteps>""");
            string key = Host.Appear("genericmidi", Generic(port, "Cycle", "CC", s =>
            {
                s.SelectedMidiControl = "9"; s.CycleFilePath = steps; s.currentcycleDirectionIsUp = true;
            }));
            TestHost.Ready(port);

            Host.Press(key);
            Host.Release(key);
            TestHost.Sent(port, 0, 2);
            // After willDisappear, 300 ms are allowed for anything in flight; then the line count
            // must not grow over the next 500 ms.
            Host.Disappear(key);
            Thread.Sleep(300);
            int sent = TestHost.Sent(port).Length;
            Thread.Sleep(500);
            Assert.Equal(sent, TestHost.Sent(port).Length);
        }

        [Fact]
        public void LatchedKeyPressedAgainSendsOffOnlyOnALongPress()
        {
            string port = TestHost.NewPort("Relatch");
            string key = Host.Appear("genericmidi", Generic(port, "Latch", "CC", s =>
            {
                // LatchResetLastPressed with 150 ms makes a press held longer than that on the
                // already latched key send its off value.
                s.SelectedMidiControl = "3"; s.SelectedLatchGroup = "Solo"; s.LatchResetLastPressed = true; s.LatchResetLastPressedTime = "150";
            }));
            TestHost.Ready(port);

            // A short press on the latched key latches it again; holding it past the reset time sends off.
            Host.Press(key, 1);
            Host.Release(key, 1);
            // The short press, with state 1 as the reported state, sends on (7F) again.
            Assert.Equal(["B0 03 7F"], TestHost.Sent(port, 0, 1));
            Host.Press(key, 1);
            // Sent is read while the key is still down, so the off line comes from holding past
            // 150 ms, before the release.
            Assert.Equal(["B0 03 00"], TestHost.Sent(port, 1, 1));
            Host.Release(key, 1);
            // After the release the key shows off (state 0).
            TestHost.WaitFor(() => Host.Last(key, "setState")?["state"]?.Value<uint>() == 0);
        }

        [Fact]
        public void CycleKeyReversesOnADoublePress()
        {
            string port = TestHost.NewPort("CycleDir");
            string steps = TestHost.File("dir.xml", """<MidiSteps><StepValues><Step value="0"/><Step value="50"/><Step value="100"/></StepValues></MidiSteps>""");
            string key = Host.Appear("genericmidi", Generic(port, "Cycle", "CC", s =>
            {
                // Manual switch by press within 1000 ms: a second press inside that time reverses
                // the direction, so 50 is followed by 0 instead of 100.
                s.SelectedMidiControl = "9"; s.CycleFilePath = steps; s.SelectedCycleManualSwitch = "Press"; s.CycleManualSwitchTime = "1000"; s.currentcycleDirectionIsUp = true;
            }));
            TestHost.Ready(port);

            Host.Press(key);
            // Waits for the first line, so the second press is handled after it and still falls
            // within the 1000 ms.
            TestHost.Sent(port, 0, 1);
            Host.Press(key);
            Assert.Equal(["B0 09 32", "B0 09 00"], TestHost.Sent(port, 0, 2));
        }

        [Fact]
        public void FaderKeyRampsWithinItsLimitsWhileHeld()
        {
            string port = TestHost.NewPort("Fader");
            string key = Host.Appear("genericmidi", Generic(port, "Fader", "CC", s =>
            {
                // Speed 100, range 10 to 40 and direction fixed up: holding the key ramps it to 40
                // (0x28).
                s.SelectedMidiControl = "11"; s.FaderSpeed = 100; s.FaderMinValue = "10"; s.FaderMaxValue = "40"; s.FaderDirectionAuto = false; s.FaderDirectionUp = true;
                // A design whose padding names no font draws with the default one.
                s.SelectedFaderDesign = TestHost.File("fader.xml", """<Fader><Padding><Bottom size="30" background="dddddd"/></Padding></Fader>""");
            }));
            TestHost.Ready(port);
            // The key draws its design after it appears; the test waits for that before pressing.
            TestHost.WaitFor(() => Host.Last(key, "setImage") != null);
            Host.Press(key);
            TestHost.WaitFor(() => TestHost.Sent(port).LastOrDefault() == "B0 0B 28");
            Host.Release(key);
            // The last two hex characters of each line are the value byte.
            var values = TestHost.Sent(port).Select(l => Convert.ToInt32(l[^2..], 16)).ToList();
            // The values must never fall, must stay within 10 to 40 and must take more than one
            // step.
            Assert.Equal(values.Order(), values);
            Assert.All(values, v => Assert.InRange(v, 10, 40));
            Assert.True(values.Count > 1);

            // The property inspector's design list: each group's end marker carries its start marker's name.
            Host.Send("sendToPlugin", key, new JObject { ["property_inspector"] = "propertyInspectorPresent" });
            TestHost.WaitFor(() => Host.Last(key, "sendToPropertyInspector")?["f09"] is JArray);
            // Entries with an empty OptGroup are plain items and are dropped; start and end
            // markers must pair up by name, in the same order.
            var markers = ((JArray)Host.Last(key, "sendToPropertyInspector")["f09"]).Where(i => (string)i["OptGroup"] != "").ToList();
            Assert.Equal(markers.Where(i => (string)i["OptGroup"] == "start").Select(i => (string)i["Name"]), markers.Where(i => (string)i["OptGroup"] == "end").Select(i => (string)i["Name"]));

            // A design's Texts element gives the text size and the text scaling each from its own attribute.
            Assert.True(StreamDeck_Midi.FaderV2.FaderFileController.VerifyFaderFile(TestHost.File("texts.xml", """<Fader><Texts size="12" scale="true"/></Fader>"""), out var design));
            Assert.Equal((12, true), (design.TextSize, design.TextScale));

            // A design file edited while a key uses it gets its list preview drawn from the new content.
            string[] backgrounds = new[] { SkiaSharp.SKColors.Red, SkiaSharp.SKColors.Blue }.Select(c =>
            {
                using var bmp = new SkiaSharp.SKBitmap(20, 20);
                bmp.Erase(c);
                string png = Path.Combine(TestHost.Dir, Guid.NewGuid().ToString("N")[..6] + "bg.png");
                System.IO.File.WriteAllBytes(png, bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray());
                return png;
            }).ToArray();
            string edited = TestHost.File("edited.xml", $"""<Fader><Background image="{backgrounds[0]}"/></Fader>""");
            bool done = false;
            // The callback runs on file changes and sets done once the cached item shows the blue
            // background, which means the rewrite has been loaded.
            var entry = StreamDeck_Midi.FaderV2.FaderFileController.AttachToFaderFile("edit", edited, (ct, f, o) => done |= StreamDeck_Midi.FaderV2.FaderFileController.GetFaderItem(edited)?.Item?.BackgroundImage_Button == backgrounds[1]);
            System.IO.File.WriteAllText(edited, $"""<Fader><Background image="{backgrounds[1]}"/></Fader>""");
            TestHost.WaitFor(() => done);
            var fresh = new StreamDeck_Midi.FaderV2.FaderFileEntry { Item = entry.Item };
            fresh.UpdateThumbnails();
            // A fresh entry built from the same item gives the reference thumbnail; equality means
            // the attached entry redrew its preview from the new content.
            Assert.Equal(fresh.ButtonThumbnail, entry.ButtonThumbnail);
        }

        [Fact]
        public void VPotKeySendsTowardItsEndAndScrubKeyRepeats()
        {
            string port = TestHost.NewPort("Pot");
            string pot = Host.Appear("genericmidi", Generic(port, "Pot", "CC", s =>
            {
                // Speed 100, range 0 to 20 and direction CCW: holding walks the value down from
                // the current one.
                s.SelectedMidiControl = "12"; s.VPotSpeed = 100; s.VPotMinValue = "0"; s.VPotMaxValue = "20"; s.SelectedVpotDirection = "CCW"; s.SelectedValueDisplay = "Number";
            }));
            TestHost.Ready(port);
            // CC 12 value 10 sets the pot's current value, shown as the title "10" with Number
            // display.
            TestHost.Feed(port, "B0 0C 0A");
            TestHost.WaitFor(() => (string)Host.Last(pot, "setTitle")?["title"] == "10");
            Host.Press(pot);
            // The key is held until 0 is sent.
            TestHost.WaitFor(() => TestHost.Sent(port).LastOrDefault() == "B0 0C 00");
            Host.Release(pot);
            var values = TestHost.Sent(port).Select(l => Convert.ToInt32(l[^2..], 16)).ToList();
            Assert.Equal(values.OrderDescending(), values);
            // The first sent value is already below the fed 10, so the ramp starts from the
            // received value.
            Assert.True(values.Count > 1 && values[0] < 10);

            string scrub = Host.Appear("genericmidi", Generic(port, "Scrub", "CC", s =>
            {
                // Scrub with CW repeats the OnValue 1 on CC 13 (0x0D) while held; no line for CC
                // 14 may appear.
                s.SelectedMidiControl = "13"; s.SelectedMidiControlOff = "14"; s.OnValue = "1"; s.OffValue = "65"; s.SelectedVpotDirection = "CW"; s.ScrubWheelSendSpeedFast = "20"; s.VPotSpeed = 100;
            }), 2);
            int before = TestHost.Sent(port).Length;
            Host.Press(scrub);
            TestHost.WaitFor(() => TestHost.Sent(port).Length >= before + 3);
            Host.Release(scrub);
            // Every line since before must be the same CW step.
            Assert.All(TestHost.Sent(port)[before..], l => Assert.Equal("B0 0D 01", l));
        }

        [Fact]
        public void FaderAndVPotKeysDrawTheirDefaultDesignsForTheValue()
        {
            string port = TestHost.NewPort("Look");
            // Both keys use their default designs, on columns 0 and 1.
            string[] keys = [Host.Appear("genericmidi", Generic(port, "Fader", "CC", s => s.SelectedMidiControl = "11")),
                Host.Appear("genericmidi", Generic(port, "Pot", "CC", s => s.SelectedMidiControl = "12"), 1)];
            TestHost.Ready(port);
            // Latest setImage payload for each key, null until one has been sent.
            string[] Images() => keys.Select(k => (string)Host.Last(k, "setImage")?["image"]).ToArray();
            TestHost.WaitFor(() => Images().All(i => i != null));
            string[] zero = Images();
            TestHost.Feed(port, "B0 0B 60", "B0 0C 60");
            // Feeding 96 (0x60) to CC 11 and CC 12 must change each key's image from the first one
            // it sent.
            TestHost.WaitFor(() => Images().Zip(zero).All(p => p.First != p.Second));
        }

        [Fact]
        public void NoteOnKeyPlaysEveryListedNote()
        {
            string port = TestHost.NewPort("Notes");
            // Hold key on channel 2 with notes 60 and 64 (a dropdown value "64.E3"); the off velocity is the note's own.
            string key = Host.Appear("noteon", new JObject
            {
                ["smop"] = port, ["smip"] = port, ["smc"] = "1", ["btp"] = false, ["bth"] = true, ["sno"] = "same", ["snt"] = "C3",
                ["nl"] = new JArray(new JObject { ["sn"] = "60", ["sv"] = "100" }, new JObject { ["sn"] = "64.E3", ["sv"] = "90" }),
            });
            TestHost.Ready(port);
            Host.Press(key);
            TestHost.Sent(port, 0, 2);
            Host.Release(key);
            // Notes go on at press and off at release, in list order. Channel 1 gives 91 and 81,
            // note 60 is 3C and 64 is 40, velocities 100 and 90 are 64 and 5A, and each off
            // repeats its note's velocity.
            Assert.Equal(["91 3C 64", "91 40 5A", "81 3C 64", "81 40 5A"], TestHost.Sent(port, 0, 4));
        }

        [Fact]
        public void OneIconNoteToggleFollowsNotesFromOutside()
        {
            string port = TestHost.NewPort("NoteTgl");
            // Settings with btt set and a single note, 60 at velocity 100.
            string key = Host.Appear("noteon", new JObject
            {
                ["smop"] = port, ["smip"] = port, ["smc"] = "1", ["btp"] = false, ["btt"] = true, ["sno"] = "same", ["snt"] = "C3",
                ["nl"] = new JArray(new JObject { ["sn"] = "60", ["sv"] = "100" }),
            });
            TestHost.Ready(port);
            // An outside note on makes the next press send the off, an outside note off the next on.
            foreach (var (line, state, expected) in new[] { ("91 3C 7F", 127, "81 3C 64"), ("81 3C 00", 0, "91 3C 64") })
            {
                TestHost.Feed(port, line);
                // GetState_Note reports the velocity last seen for note 60 on channel 1: 127 after
                // the outside note on, 0 after the note off.
                TestHost.WaitFor(() => Midi.MidiStateController.Instance.GetState_Note(port, 1, 60) == state);
                // Gives the key 100 ms after the state change before pressing.
                Thread.Sleep(100);
                // Each press sends the opposite of the outside state, with the key's own velocity
                // 100 (0x64).
                Assert.Equal([expected], TestHost.SentBy(port, () => { Host.Press(key); Host.Release(key); }, 1));
            }
        }

        [Fact]
        public void ArticulationFilesOfBothFormatsGiveNamesAndKeySwitches()
        {
            string logic = TestHost.File("set.plist", """<plist><dict><key>Articulations</key><array><dict><key>ID</key><integer>1</integer><key>Name</key><string>Legato</string></dict><dict><key>ID</key><integer>2</integer><key>Name</key><string>Pizz</string></dict></array><key>Switches</key><array><dict><key>ID</key><integer>1</integer><key>MB1</key><integer>24</integer></dict></array></dict></plist>""");
            string cubase = TestHost.File("map.expressionmap", """<InstrumentMap><member name="slots"><list><obj class="PSoundSlot"><obj class="PSlotThruTrigger" ID="11"><int name="data1" value="36"/></obj><member name="name"><string name="s" value="Staccato"/></member></obj><obj class="PSoundSlot"><obj class="PSlotThruTrigger" ID="12"><int name="data1" value="-1"/></obj><member name="name"><string name="s" value="Tremolo"/></member></obj></list></member></InstrumentMap>""");

            // An articulation without a key switch is marked "[?]"; its key is "-1" in a Logic set and empty in an expression map.
            Assert.True(ExpressionMaps.VerifyFile("ALog", logic, out var set));
            // In the Logic set, IDs and names come from Articulations and key 24 from Switches for
            // ID 1. ID 2 has no switch, so it gets "-1" and the "[?]" mark.
            Assert.Equal([("1", "Legato", "24"), ("2", "[?] Pizz", "-1")], set.Select(i => (i.ID, i.Name, i.Key)));
            // In the expression map, IDs come from the trigger objects and keys from data1; data1
            // -1 gives an empty key and the "[?]" mark.
            Assert.True(ExpressionMaps.VerifyFile("ACub", cubase, out var map));
            Assert.Equal([("11", "Staccato", "36"), ("12", "[?] Tremolo", "")], map.Select(i => (i.ID, i.Name, i.Key)));
            // A Logic file read as ACub fails.
            Assert.False(ExpressionMaps.VerifyFile("ACub", logic, out _));
        }

        [Fact]
        public void ProgramChangeKeySendsBankSelectThenProgramAndCycles()
        {
            string port = TestHost.NewPort("Pc");
            string steps = TestHost.File("programs.xml", """<MidiSteps><StepValues><Step value="3" display="Three"/><Step value="7" display="Seven"/></StepValues></MidiSteps>""");
            // Push key: bank select CC 0 = 1 and CC 32 = 2, then program 12 (0C) from the dropdown
            // value "12.Piano".
            string push = Host.Appear("programchange", new JObject { ["smo"] = port, ["smc"] = "0", ["btp"] = true, ["btc"] = false, ["smp"] = "12.Piano", ["sebs"] = true, ["sbsc"] = "1", ["sbs"] = "2" });
            // Cycle key set to Loop over programs.xml: programs 3 and 7, then 3 again.
            string cycle = Host.Appear("programchange", new JObject { ["smo"] = port, ["smc"] = "0", ["btp"] = false, ["btc"] = true, ["smst"] = "Never", ["sct"] = "Loop", ["ctfu"] = steps, ["smp"] = "-1" }, 1);
            // true: these keys need only the output port.
            TestHost.Ready(port, true);
            Host.Press(push);
            for (int i = 0; i < 3; i++)
                Host.Press(cycle);
            Assert.Equal(["B0 00 01", "B0 20 02", "C0 0C", "C0 03", "C0 07", "C0 03"], TestHost.Sent(port, 0, 6));
        }

        [Fact]
        public void MscKeySendsItsShowControlMessage()
        {
            string port = TestHost.NewPort("Msc");
            JObject Msc(string command, JObject fields)
            {
                // Shared fields merged into each key's own; id 5 and scf 10 appear as bytes 05 and
                // 10 of each message.
                fields.Merge(new JObject { ["smo"] = port, ["id"] = "5", ["smc"] = "1", ["scf"] = "10", ["sco"] = command, ["mac"] = "0", ["qp"] = "" });
                return fields;
            }
            // GO (01) to device 5 in format 10 with cue number 1.5 and cue list 2; SET (06) control 300 to 1000 at
            // 1:02:03:04/05 in 25 fps: the numbers go as two 7-bit bytes, low first, and the rate sits in the hours byte.
            string go = Host.Appear("msc", Msc("01", new JObject { ["qn"] = "1.5", ["sqn"] = true, ["ql"] = "2", ["sql"] = true, ["sqp"] = true, ["tc"] = "0:00:00:00/00" }));
            string set = Host.Appear("msc", Msc("06", new JObject { ["cn"] = "300", ["cv"] = "1000", ["tc"] = "1:02:03:04/05", ["stcf"] = "01", ["setc"] = true, ["ql"] = "", ["qn"] = "" }), 1);
            TestHost.Ready(port, true);
            Host.Press(go);
            Host.Press(set);
            // GO line: F0 7F, device 05, 02, format 10, command 01, cue "1.5" as ASCII 31 2E 35,
            // 00, cue list "2" as 32, then F7. SET line: command 06, control 300 = 2 x 128 + 44 as
            // 2C 02, value 1000 = 7 x 128 + 104 as 68 07. The hours byte is 21, which is rate code
            // 01 shifted to 20 plus hour 1, followed by 02 03 04 05.
            Assert.Equal(["F0 7F 05 02 10 01 31 2E 35 00 32 F7", "F0 7F 05 02 10 06 2C 02 68 07 21 02 03 04 05 F7"], TestHost.Sent(port, 0, 2));
        }

        [Fact]
        public void SysexKeySendsItsHexTextAndTogglesBetweenTwoMessages()
        {
            string port = TestHost.NewPort("Sysex");
            // The push key sends xt once for each press.
            string push = Host.Appear("sysex", new JObject { ["smo"] = port, ["xt"] = "F0 7E 7F 06 01 F7", ["xto"] = "F0 F7", ["btp"] = true, ["btt"] = false });
            // The toggle key sends xt when pressed with state 0 and xto when pressed with state 1.
            string toggle = Host.Appear("sysex", new JObject { ["smo"] = port, ["xt"] = "F0 01 02 F7", ["xto"] = "F0 03 F7", ["btp"] = false, ["btt"] = true }, 1);
            // XY is not hex, so this key sends nothing and shows an alert instead.
            string bad = Host.Appear("sysex", new JObject { ["smo"] = port, ["xt"] = "F0 XY F7", ["btp"] = true, ["btt"] = false }, 2);

            TestHost.Ready(port, true);
            Host.Press(push);
            Host.Press(toggle, 0);
            Host.Press(toggle, 1);
            Host.Press(bad);
            // Waits for both the three good lines and the alert before comparing the whole file.
            TestHost.WaitFor(() => TestHost.Sent(port).Length >= 3 && Host.Last(bad, "showAlert") != null);
            Assert.Equal(["F0 7E 7F 06 01 F7", "F0 01 02 F7", "F0 03 F7"], TestHost.Sent(port));
        }
    }

    /// <summary>
    /// Host stand-in inside the test process: serves the plugin's loopback WebSocket, runs the plugin through the
    /// SDK stand-in's SDWrapper.Run on a background thread, answers the global-settings requests and records every
    /// message the plugin sends.
    /// </summary>
    public sealed class TestHost
    {
        /// <summary>
        /// Built on first use; its constructor starts the plugin, so the first test to touch Host
        /// or NewPort waits for the start-up.
        /// </summary>
        public static readonly TestHost Shared = new TestHost();

        readonly WebSocket socket;
        /// <summary>Every message the plugin sent, in order.</summary>
        public readonly ConcurrentQueue<JObject> Received = new();
        /// <summary>
        /// Allows one send at a time. Both the test thread and the receive thread, when answering
        /// getGlobalSettings, send on the socket, and a WebSocket allows only one send in progress.
        /// </summary>
        readonly SemaphoreSlim sendLock = new(1, 1);
        /// <summary>
        /// Four global port slots, none mapped at first. setGlobalSettings replaces the object and
        /// SetGlobalPort edits it, both under lock(this).
        /// </summary>
        JObject globalSettings = new JObject { ["numberOfGlobalPorts"] = 4, ["globalPorts"] = new JArray() };
        /// <summary>
        /// Counter that makes each context name unique.
        /// </summary>
        int nextKey;

        /// <summary>
        /// Read from the environment on each access, so the value the constructor sets takes effect
        /// everywhere.
        /// </summary>
        public static string Dir => Environment.GetEnvironmentVariable("VIRTUAL_MIDI_DIR");

        TestHost()
        {
            // When the variable is unset, a folder named after the process id is used, so parallel
            // test runs do not share port files.
            if (string.IsNullOrEmpty(Dir))
                Environment.SetEnvironmentVariable("VIRTUAL_MIDI_DIR", Path.Combine(Path.GetTempPath(), $"vmidi-{Environment.ProcessId}"));
            Directory.CreateDirectory(Dir);
            // The legacy MIDI transport is selected before the plugin starts.
            Midi.MidiController.Instance.EnsureMidiTransport(Midi.Transport.eMidiTransport.Legacy);

            var listener = Listen(out int port);

            // The action classes are found among the loaded assemblies, so the plugin's is loaded first.
            _ = typeof(PluginActionGenericMidi).Assembly;
            string info = """{"plugin":{"version":"1.0.0"},"devices":[{"id":"DEV1","name":"Keypad","size":{"columns":8,"rows":4},"type":0}]}""";
            // The same command-line arguments the host app would give, run on a background thread.
            new Thread(() => SDWrapper.Run(["-port", port.ToString(), "-pluginUUID", "TESTPLUGIN", "-registerEvent", "registerPlugin", "-info", info])) { IsBackground = true }.Start();

            // Waits up to 30 s for the plugin's connection, then completes the WebSocket upgrade;
            // the .Result calls block the first use of Shared until this is done.
            socket = listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result.AcceptWebSocketAsync(null).Result.WebSocket;
            new Thread(ReceiveLoop) { IsBackground = true }.Start();
        }

        /// <summary>A local HTTP listener on a free port, where a plugin connects its WebSocket.</summary>
        public static HttpListener Listen(out int port)
        {
            // A TcpListener on port 0 finds a free port and releases it; HttpListener then takes
            // it, because its prefix needs a concrete port number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            return listener;
        }

        /// <summary>The next message from the plugin; null once it closes the socket.</summary>
        public static JObject Receive(WebSocket socket, byte[] buffer)
        {
            // Frames are appended until EndOfMessage, so a message split across receives is parsed
            // whole.
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = socket.ReceiveAsync(buffer, CancellationToken.None).Result;
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            // A Close frame gives null, which ends ReceiveLoop.
            return result.MessageType == WebSocketMessageType.Close ? null : JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
        }

        void ReceiveLoop()
        {
            // A 1 MB buffer; larger messages still arrive in several receives and Receive joins
            // them.
            var buffer = new byte[1 << 20];
            while (socket.State == WebSocketState.Open && Receive(socket, buffer) is JObject msg)
            {
                switch ((string)msg["event"])
                {
                    case "setGlobalSettings":
                        // Keeps the plugin's saved global settings, so later getGlobalSettings
                        // replies return them.
                        lock (this) globalSettings = (JObject)msg["payload"];
                        break;
                    case "getGlobalSettings":
                        // Answered at once from this thread; Send's lock keeps the reply from
                        // overlapping a test's send.
                        SendGlobalSettings();
                        break;
                }
                // Every message is recorded after handling, the global-settings events included.
                Received.Enqueue(msg);
            }
        }

        /// <summary>Sends an event for the context, as the property inspector or the device does through the host.</summary>
        public void Send(string evt, string context, JObject payload) => Send(new JObject { ["event"] = evt, ["context"] = context, ["device"] = "DEV1", ["payload"] = payload });

        public void Send(JObject message)
        {
            sendLock.Wait();
            // Sends compact JSON and blocks until the frame is written.
            try { socket.SendAsync(Encoding.UTF8.GetBytes(message.ToString(Formatting.None)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(); }
            finally { sendLock.Release(); }
        }

        public void SendGlobalSettings()
        {
            JObject copy;
            // Cloned under the lock, so the copy sent cannot change while it is serialised.
            lock (this) copy = (JObject)globalSettings.DeepClone();
            Send(new JObject { ["event"] = "didReceiveGlobalSettings", ["payload"] = new JObject { ["settings"] = copy } });
        }

        /// <summary>Points global port n (GlobalPort_n) at the given port.</summary>
        public void SetGlobalPort(int n, string port)
        {
            lock (this)
            {
                var ports = (JArray)globalSettings["globalPorts"];
                // Any entries for the slot are removed first, so repeated calls keep one entry per
                // InternalName.
                ports.Where(p => (string)p["InternalName"] == $"GlobalPort_{n}").ToList().ForEach(p => p.Remove());
                ports.Add(new JObject { ["InternalName"] = $"GlobalPort_{n}", ["Name"] = port, ["GlobalName"] = port });
            }
            // Pushed to the plugin as didReceiveGlobalSettings, as the host does after a change.
            SendGlobalSettings();
        }

        /// <summary>Places a key (action se.torrenia.midi.&lt;action&gt;) with the given stored settings; returns its context.</summary>
        public string Appear(string action, JObject settings, int column = 0)
        {
            // Interlocked keeps contexts unique even if keys appear from several threads.
            string context = $"key{Interlocked.Increment(ref nextKey)}";
            Send(new JObject
            {
                ["event"] = "willAppear", ["action"] = "se.torrenia.midi." + action, ["context"] = context, ["device"] = "DEV1",
                ["payload"] = new JObject { ["settings"] = settings, ["coordinates"] = new JObject { ["column"] = column, ["row"] = nextKey % 4 }, ["state"] = 0, ["isInMultiAction"] = false },
            });
            return context;
        }

        public void Disappear(string context) => Send("willDisappear", context, new JObject());

        public void Press(string context, uint state = 0) => Key("keyDown", context, state);

        public void Release(string context, uint state = 0) => Key("keyUp", context, state);

        /// <summary>
        /// Each key event carries the given state and empty settings.
        /// </summary>
        void Key(string evt, string context, uint state) =>
            Send(evt, context, new JObject { ["state"] = state, ["isInMultiAction"] = false, ["settings"] = new JObject() });

        /// <summary>Payload of the last message of this event the plugin sent for the context (an empty object when it has none).</summary>
        public JObject Last(string context, string evt) =>
            Received.LastOrDefault(m => (string)m["context"] == context && (string)m["event"] == evt) is JObject m ? m["payload"] as JObject ?? new JObject() : null;

        public static string NewPort(string name)
        {
            // Touching Shared runs the constructor first, and the constructor sets Dir.
            _ = Shared;
            string port = name + Guid.NewGuid().ToString("N")[..6];
            // An empty .port file creates the port under that name.
            System.IO.File.WriteAllText(Path.Combine(Dir, port + ".port"), "");
            return port;
        }

        /// <summary>Waits until the keys' connections have opened the port (output, and input unless noInput).</summary>
        public static void Ready(string port, bool noInput = false) =>
            WaitFor(() => Midi.MidiController.Instance.IsOutPortConnected(port) && (noInput || Midi.MidiController.Instance.IsInPortConnected(port)));

        public static string File(string name, string content)
        {
            // A random prefix keeps files from different tests apart in the shared folder.
            string path = Path.Combine(Dir, Guid.NewGuid().ToString("N")[..6] + name);
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Appends the lines to the port's .in file, which the port reads as incoming MIDI.
        /// </summary>
        public static void Feed(string port, params string[] lines) => System.IO.File.AppendAllLines(Path.Combine(Dir, port + ".in"), lines);

        /// <summary>The lines sent after the first skip ones, once there are count of them (or after the wait times out).</summary>
        public static string[] Sent(string port, int skip, int count)
        {
            var sw = Stopwatch.StartNew();
            // Polls every 10 ms for up to 5 s. A timeout is not an error here; the caller's
            // assertion catches a short result.
            while (Sent(port).Length < skip + count && sw.ElapsedMilliseconds < 5000)
                Thread.Sleep(10);
            // Returns every line after skip, which can be more than count; Min keeps the range
            // valid when fewer than skip lines exist.
            return Sent(port)[Math.Min(skip, Sent(port).Length)..];
        }

        /// <summary>What is sent on the port while act runs.</summary>
        public static string[] SentBy(string port, Action act, int count)
        {
            int before = Sent(port).Length;
            act();
            // Waits for count lines, then 100 ms more, so stray extra lines appear in the result
            // and fail the caller's comparison.
            WaitFor(() => Sent(port).Length >= before + count);
            Thread.Sleep(100);
            return Sent(port)[before..];
        }

        /// <summary>
        /// The lines of the port's .out file, or none before the port has written anything.
        /// </summary>
        public static string[] Sent(string port) => System.IO.File.Exists(Path.Combine(Dir, port + ".out")) ? System.IO.File.ReadAllLines(Path.Combine(Dir, port + ".out")) : [];

        public static void WaitFor(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test once 5 s have passed.
                Assert.True(sw.ElapsedMilliseconds < 5000, "timed out");
                Thread.Sleep(10);
            }
        }
    }
}
