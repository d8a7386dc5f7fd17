/*
 * Runs the plugin's MIDI dial and mixer dial through the shared TestHost. Each test opens its own
 * virtual port and makes a dial appear with settings built from the defaults plus a few overrides.
 * It then sends dial events and compares the hex lines the port sends with the expected MIDI
 * bytes. Where a step has to start from a known value, the test first feeds an incoming line and
 * waits until MidiStateController.Instance reports it, and only then turns or presses. Touch-strip
 * results are read back from the newest setFeedback and setFeedbackLayout messages in
 * Host.Received.
 */
using Midi;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using StreamDeck_Midi;
using Xunit;

namespace Tests
{
    // The MIDI dial (se.torrenia.midi.dial) and the mixer dial (se.torrenia.midi.mixer) under the SDK stand-in (TestHost):
    // dial events in, bytes on the virtual port's .out file and setFeedback messages out.
    public class DialTests
    {
        /// <summary>
        /// Every test uses this one TestHost instance, so old contexts and received messages from
        /// earlier tests stay around; helpers therefore filter by context and take the newest
        /// message.
        /// </summary>
        static TestHost Host => TestHost.Shared;
        /// <summary>
        /// The VU test passes this full path as VU_Selected_Scale, and the curve editor check
        /// expects the name DialTest in the curve text sent back.
        /// </summary>
        static readonly string Curve = Path.Combine(StreamDeck_Midi.Tools.PluginPath, "VUCurves", "DialTestCurve.xml");

        static DialTests()
        {
            // Curves are read when the first dial starts: this one lifts 64 and up to full scale.
            Directory.CreateDirectory(Path.GetDirectoryName(Curve));
            // With points only at 0 and 64, the VU test checks that an incoming 64 draws the same
            // picture as 127.
            File.WriteAllText(Curve, """<VUCurve name="DialTest"><Values><Value midivalue="0" vuvalue="0"/><Value midivalue="64" vuvalue="127"/></Values></VUCurve>""");
        }

        /// <summary>
        /// Ticks are signed: the tests step down with -1, for example 100 − 4 = 96 in the clamp
        /// test.
        /// </summary>
        static void Rotate(string dial, int ticks, bool pressed = false) => Host.Send("dialRotate", dial, new JObject { ["ticks"] = ticks, ["pressed"] = pressed });

        /// <summary>
        /// Down and up go back to back, so this is a short press; the selector test holds for 800
        /// ms instead.
        /// </summary>
        static void Press(string dial)
        {
            Host.Send("dialDown", dial, new JObject());
            Host.Send("dialUp", dial, new JObject());
        }

        /// <summary>
        /// The tests tap at x = 20 for the left half and x = 180 for the right, and the mixer test
        /// taps at x = 150, which falls in its second column of 95 (95 to 189).
        /// </summary>
        static void Tap(string dial, int x, int y) => Host.Send("touchTap", dial, new JObject { ["tapPos"] = new JArray(x, y), ["hold"] = false });

        /// <summary>
        /// Both the in and the out port are set to the new port, so fed lines and sent lines meet
        /// on the same virtual port; TestHost.Ready is called after the appear, before the caller
        /// sends any event.
        /// </summary>
        static string Dial(string port, Action<PluginSettings_Dial> set)
        {
            var s = PluginSettings_Dial.CreateDefaultSettings();
            s.selectedMidiInPort = s.selectedMidiOutPort = port;
            // The expected bytes count on each tick moving by exactly Rotate_CC_Step, for example
            // 96 + 4 = 100, so every dial uses the Fixed step type.
            s.Rotate_SelectedStepType = "Fixed";
            set(s);
            string dial = Host.Appear("dial", JObject.FromObject(s));
            TestHost.Ready(port);
            return dial;
        }

        /// <summary>
        /// Waiting for the stored value means the next turn or press starts from the fed value and
        /// not from a line that is still on its way.
        /// </summary>
        static void Stored(string port, string line, Func<int> value, int expected)
        {
            TestHost.Feed(port, line);
            TestHost.WaitFor(() => value() == expected);
        }

        // The last value the dial set on a touch-strip item.
        static JToken Feedback(string dial, string key)
        {
            // Only messages that carry the key count, so updates to other touch-strip items are
            // skipped; the result is null until one arrives.
            return Host.Received.LastOrDefault(m => (string)m["context"] == dial && (string)m["event"] == "setFeedback" && m["payload"]?[key] != null)?["payload"]?[key];
        }

        [Fact]
        public void RotateSendsEachCommandTypeFromTheStoredValue()
        {
            // The bytes come from stored value 0 and one tick. For CC 7 that gives B0 07 01. NRPN
            // 300 = 2·128 + 44 gives CC 99 = 02 and CC 98 = 2C, then data value 1 as 00 on CC 6
            // and 01 on CC 38. PB on channel 2 with step 128 gives E1, LSB 00, MSB 01. CCW sends
            // the fixed value 1 once per tick.
            var dials = new (string Type, Action<PluginSettings_Dial> Set, string[] Expected)[]
            {
                ("CC", s => s.Rotate_CC_Number = "7", ["B0 07 01"]),
                ("NRPN", s => { s.Rotate_CC_Number = "300"; s.Rotate_CC_Max = "16383"; }, ["B0 63 02 B0 62 2C B0 06 00 B0 26 01"]),
                ("PB", s => { s.Rotate_CC_Channel = "2"; s.Rotate_CC_Max = "16383"; s.Rotate_CC_Step = "128"; }, ["E1 00 01"]),
                ("CP", s => { }, ["D0 01"]),
                ("PC", s => { }, ["C0 01"]),
                ("CCW", s => { s.Rotate_CW_Control = "10"; s.Rotate_CW_Value = "1"; }, ["B0 0A 01", "B0 0A 01"]),
            };
            foreach (var (type, set, expected) in dials)
            {
                // Each type gets a new port, so bytes left over from the previous type cannot be
                // counted.
                string port = TestHost.NewPort("Rot");
                string dial = Dial(port, s => { s.Rotate_Selected_Command_Type = type; set(s); });
                // The count passed to SentBy equals the number of expected lines: 2 for CCW, whose
                // two ticks each send a line, and 1 otherwise.
                Assert.Equal(expected, TestHost.SentBy(port, () => Rotate(dial, type == "CCW" ? 2 : 1), expected.Length));
                Host.Disappear(dial);
            }
        }

        [Fact]
        public void RotateStepsFromIncomingValuesAndStopsAtItsLimits()
        {
            string port = TestHost.NewPort("Clamp");
            string dial = Dial(port, s => { s.Rotate_CC_Number = "7"; s.Rotate_CC_Step = "4"; s.Rotate_CC_Max = "100"; });
            // 0x60 is 96. The step of 4 then gives 100 (0x64), which is the configured maximum.
            Stored(port, "B0 07 60", () => MidiStateController.Instance.GetState_ControlChange(port, 0, 7), 96);
            Assert.Equal(["B0 07 64"], TestHost.SentBy(port, () => Rotate(dial, 1), 1));
            // At the limit another turn sends nothing.
            Rotate(dial, 1);
            // The turn that sent nothing left the value at 100, so one step down gives 100 − 4 =
            // 96 (0x60).
            Assert.Equal(["B0 07 60"], TestHost.SentBy(port, () => Rotate(dial, -1), 1));

            // With min above max the value runs up on a counter-clockwise turn.
            string down = Dial(port, s => { s.Rotate_CC_Number = "8"; s.Rotate_CC_Min = "127"; s.Rotate_CC_Max = "0"; });
            // Controller 8 has had no incoming value, so it starts from 0, and the default step of
            // 1 gives 01.
            Assert.Equal(["B0 08 01"], TestHost.SentBy(port, () => Rotate(down, -1), 1));
        }

        [Fact]
        public void FourteenBitValuesStepAsWholeValues()
        {
            string port = TestHost.NewPort("Wide");
            string nrpn = Dial(port, s => { s.Rotate_Selected_Command_Type = "NRPN"; s.Rotate_CC_Number = "300"; s.Rotate_CC_Max = "16383"; });
            string pb = Dial(port, s => { s.Rotate_Selected_Command_Type = "PB"; s.Rotate_CC_Max = "16383"; s.Rotate_CC_Step = "100"; });
            // CC 99 = 02 and CC 98 = 2C select NRPN 300; data MSB 0x40 and LSB 0x7F give 64·128 +
            // 127 = 8319.
            TestHost.Feed(port, "B0 63 02", "B0 62 2C", "B0 06 40", "B0 26 7F");
            TestHost.WaitFor(() => MidiStateController.Instance.GetState_NRPN(port, 0, 300) == 8319);
            // 8319 + 1 = 8320 = 65·128 + 0, so the LSB wraps from 7F to 00 and the MSB carries
            // from 40 to 41.
            Assert.Equal(["B0 63 02 B0 62 2C B0 06 41 B0 26 00"], TestHost.SentBy(port, () => Rotate(nrpn, 1), 1));
            // Pitch bend sends the LSB first: 00 then 40 gives 64·128 = 8192.
            Stored(port, "E0 00 40", () => MidiStateController.Instance.GetState_PitchBend(port, 0), 8192);
            // 8192 + 100 = 8292 = 64·128 + 100, so the LSB becomes 0x64 and the MSB stays 0x40.
            Assert.Equal(["E0 64 40"], TestHost.SentBy(port, () => Rotate(pb, 1), 1));
        }

        [Fact]
        public void PressAndTapsSendTheirCommands()
        {
            string port = TestHost.NewPort("Press");
            string dial = Dial(port, s =>
            {
                (s.Press_Selected_Command_Type, s.Press_Selected_ButtonType, s.Press_CC_Number, s.Press_onValue) = ("CC", "Push", "5", "100");
                (s.Tap_Left_Selected_Command_Type, s.Tap_Left_Selected_ButtonType, s.Tap_Left_CC_Number) = ("Note", "Push", "60");
                s.Tap_Right_Selected_Command_Type = "Same";
            });
            // Controller 5 at the on value 100 gives B0 05 64.
            Assert.Equal(["B0 05 64"], TestHost.SentBy(port, () => Press(dial), 1));
            // The left tap sends a note on for note 60 (0x3C) on channel 1 with velocity 7F.
            Assert.Equal(["90 3C 7F"], TestHost.SentBy(port, () => Tap(dial, 20, 50), 1));
            // "Same" sends what a press sends.
            Assert.Equal(["B0 05 64"], TestHost.SentBy(port, () => Tap(dial, 180, 50), 1));
        }

        [Fact]
        public void TapTypeChangeKeepsThePressValues()
        {
            string port = TestHost.NewPort("TapType");
            // The press fields are set to a CC push on controller 5 with on value 100.
            string dial = Dial(port, s => (s.Press_Selected_Command_Type, s.Press_Selected_ButtonType, s.Press_CC_Number, s.Press_onValue) = ("CC", "Push", "5", "100"));
            // The property inspector turns both taps to NRPN; only the tap values rescale.
            Host.Send("didReceiveSettings", dial, new JObject { ["settings"] = new JObject { ["smc_tl"] = "NRPN", ["smc_t"] = "NRPN" }, ["isInMultiAction"] = false });
            // The settings sent held only the two tap type keys; a press that still sends
            // controller 5 at 100 shows the press values were neither reset nor rescaled.
            Assert.Equal(["B0 05 64"], TestHost.SentBy(port, () => Press(dial), 1));
        }

        [Fact]
        public void ToggleSendsOffWhileTheStoredValueIsOn()
        {
            string port = TestHost.NewPort("Toggle");
            string dial = Dial(port, s =>
            {
                (s.Press_Selected_Command_Type, s.Press_CC_Number, s.Press_onValue, s.Press_offValue) = ("CC", "20", "100", "10");
                (s.Tap_Left_Selected_Command_Type, s.Tap_Left_CC_Number) = ("Note", "61");
            });
            // With controller 20 (0x14) stored at 127, the next press counts as switching off.
            Stored(port, "B0 14 7F", () => MidiStateController.Instance.GetState_ControlChange(port, 0, 20), 127);
            // The first press sends the off value 10 (0x0A), the second the on value 100 (0x64),
            // so each press flips the state.
            Assert.Equal(["B0 14 0A"], TestHost.SentBy(port, () => Press(dial), 1));
            Assert.Equal(["B0 14 64"], TestHost.SentBy(port, () => Press(dial), 1));
            // The left tap toggles note 61 (0x3D) the same way: a note on with 7F first, then a
            // note off 80 3D 00.
            Assert.Equal(["90 3D 7F"], TestHost.SentBy(port, () => Tap(dial, 20, 50), 1));
            Assert.Equal(["80 3D 00"], TestHost.SentBy(port, () => Tap(dial, 20, 50), 1));
        }

        [Fact]
        public void TouchStripShowsTheLayoutAndIncomingValues()
        {
            string port = TestHost.NewPort("Show");
            string dial = Dial(port, s => { s.Rotate_CC_Number = "9"; s.Rotate_Selected_Display_Type = "horizontal"; });
            // The horizontal display type is drawn with the ts_bar.json layout.
            TestHost.WaitFor(() => ((string)Host.Last(dial, "setFeedbackLayout")?["layout"])?.EndsWith("ts_bar.json") == true);
            TestHost.Feed(port, "B0 09 40");
            // An incoming 64 (0x40) shows as 50 on this bar.
            TestHost.WaitFor(() => (string)Feedback(dial, "l_bar_main_vol")?["value"] == "50");

            // A volume bar dial beside a knob dial is drawn with the bar layout: its value text shows.
            string knob = Dial(port, s => s.Rotate_CC_Number = "11");
            TestHost.WaitFor(() => ((string)Host.Last(knob, "setFeedbackLayout")?["layout"])?.EndsWith("ts_vpot.json") == true);
            string vol = Dial(port, s => { s.Rotate_CC_Number = "10"; s.Rotate_Selected_Display_Type = "vol"; });
            TestHost.Feed(port, "B0 0A 40");
            // The vol dial shows the same incoming 64 as the raw 64, unlike the 50 of the
            // horizontal bar.
            TestHost.WaitFor(() => (string)Feedback(vol, "l_row2text_below_toptext")?["value"] == "64");
        }

        [Fact]
        public void VUMeterShowsIncomingValuesThroughItsCurve()
        {
            string port = TestHost.NewPort("VU");
            // A meter design of plain images; the needle's angle is all that changes in the picture.
            string folder = Path.Combine(TestHost.Dir, "vu" + Guid.NewGuid().ToString("N")[..6]);
            Directory.CreateDirectory(folder);
            // A 200 by 100 black background and a 4 by 80 white needle are written as PNGs; vu.xml
            // names them and swings the needle from −45° to 45° around the point 100,95.
            foreach (var (name, w, h, color) in new[] { ("bg.png", 200, 100, SKColors.Black), ("needle.png", 4, 80, SKColors.White) })
            {
                using var bitmap = new SKBitmap(w, h);
                bitmap.Erase(color);
                using var file = File.Create(Path.Combine(folder, name));
                bitmap.Encode(SKEncodedImageFormat.Png, 100).SaveTo(file);
            }
            File.WriteAllText(Path.Combine(folder, "vu.xml"), """<VU><Background image="bg.png"/><Needle image="needle.png" minangle="-45" maxangle="45" pivotpoint="100,95"/></VU>""");

            string dial = Dial(port, s =>
            {
                (s.VU_Selected_Display, s.VU_CC_Number, s.VU_Selected_Design, s.VU_Selected_Scale) = ("Full", "11", Path.Combine(folder, "vu.xml"), Curve);
                (s.VU_Smoothing, s.VU_PeakHold) = (false, false);
            });
            string View() => (string)Feedback(dial, "l_fullview")?["value"];
            TestHost.WaitFor(() => View() != null);
            // Pictures are compared as whole strings, so each wait checks which earlier picture
            // returns, not single pixels.
            string zero = View();
            TestHost.Feed(port, "B0 0B 7F");
            TestHost.WaitFor(() => View() != zero);
            string full = View();
            TestHost.Feed(port, "B0 0B 00");
            TestHost.WaitFor(() => View() == zero);
            // The curve puts 64 at full scale.
            TestHost.Feed(port, "B0 0B 40");
            TestHost.WaitFor(() => View() == full);

            // The open curve editor gets the curve file, then each incoming value.
            Host.Send("sendToPlugin", dial, new JObject { ["VUCurveEditor"] = "open" });
            TestHost.WaitFor(() => ((string)Host.Last(dial, "sendToPropertyInspector")?["curve"])?.Contains("DialTest") == true);
            TestHost.Feed(port, "B0 0B 20");
            // The value expected is the raw 32 (0x20), not a curve output.
            TestHost.WaitFor(() => (int?)Host.Last(dial, "sendToPropertyInspector")?["value"] == 32);
        }

        [Fact]
        public void DefaultDesignsDrawAFaderAKnobAndAMeterThatFollowTheValue()
        {
            string port = TestHost.NewPort("Look");
            var views = new (string Dial, string Key)[]
            {
                (Dial(port, s => (s.Rotate_CC_Number, s.Rotate_Selected_Display_Type) = ("7", "fader")), "l_fader"),
                (Dial(port, s => (s.Rotate_CC_Number, s.Rotate_Selected_Display_Type) = ("8", "knob")), "l_vpot_half_size"),
                (Dial(port, s => { (s.VU_Selected_Display, s.VU_CC_Number) = ("Full", "9"); (s.VU_Smoothing, s.VU_PeakHold) = (false, false); }), "l_fullview"),
            };
            string[] Views() => views.Select(v => (string)Feedback(v.Dial, v.Key)?["value"]).ToArray();
            TestHost.WaitFor(() => Views().All(v => v != null));
            string[] zero = Views();
            TestHost.Feed(port, "B0 07 60", "B0 08 60", "B0 09 60");
            // Zip pairs each dial's new picture with its picture at 0, and the wait ends only when
            // all three have changed after the 96 (0x60) fed to each.
            TestHost.WaitFor(() => Views().Zip(zero).All(p => p.First != p.Second));
        }

        [Fact]
        public void MixerDialSendsTheCommandsOfTheTouchedColumn()
        {
            string port = TestHost.NewPort("Mix");
            var s = PluginSettings_Multi.CreateDefaultSettings();
            s.selectedMidiInPort = s.selectedMidiOutPort = port;
            (s.Rotate_Selected_Command_Type2, s.Rotate_CC_Number2, s.Rotate_SelectedStepType2, s.Rotate_Selected_Display_Type2) = ("CC", "2", "Fixed", "fader");
            (s.Tap_Selected_Command_Type2, s.Tap_Selected_ButtonType2, s.Tap_CC_Number2, s.Tap_onValue2) = ("CC", "Push", "30", "127");
            // The mixer's column 2 has CC 2 for turning with a fader display and a CC 30 push tap
            // with on value 127.
            string mixer = Host.Appear("mixer", JObject.FromObject(s));
            TestHost.Ready(port);
            TestHost.WaitFor(() => ((string)Host.Last(mixer, "setFeedbackLayout")?["layout"])?.EndsWith("ts_mixer2.json") == true);

            // Two columns of 95: a touch at the top of the second one selects it and runs its tap.
            Assert.Equal(["B0 1E 7F"], TestHost.SentBy(port, () => Tap(mixer, 150, 10), 1));
            // After the tap, a turn goes to column 2's controller 2, giving 01 from 0.
            Assert.Equal(["B0 02 01"], TestHost.SentBy(port, () => Rotate(mixer, 1), 1));
            TestHost.WaitFor(() => Feedback(mixer, "fader2")?["enabled"]?.Value<bool>() == true);
        }

        [Fact]
        public void MixerTapTypeChangeRescalesTheTapValuesOnly()
        {
            var s = PluginSettings_Multi.CreateDefaultSettings();
            (s.Press_Selected_Command_Type1, s.Tap_Selected_Command_Type1) = ("CC", "CC");
            // No port is set and Ready is not called, because the test only checks the setSettings
            // messages the plugin sends back.
            string mixer = Host.Appear("mixer", JObject.FromObject(s));
            Host.Send("didReceiveSettings", mixer, new JObject { ["settings"] = new JObject { ["smc_t1"] = "NRPN" } });
            TestHost.WaitFor(() => (string)Host.Last(mixer, "setSettings")?["smc_t1"] == "NRPN");
            var saved = Host.Last(mixer, "setSettings");
            // ppcon1 stays 127, while on_t1 becomes 16383, the 14-bit maximum for NRPN.
            Assert.Equal(("127", "16383"), ((string)saved["ppcon1"], (string)saved["on_t1"]));
        }

        [Fact]
        public void MixerReleaseThatClosesTheSelectorSendsNoPress()
        {
            string port = TestHost.NewPort("Sel");
            var s = PluginSettings_Multi.CreateDefaultSettings();
            s.selectedMidiInPort = s.selectedMidiOutPort = port;
            (s.selectedItemSelection, s.ItemSelectionTime) = ("Rotate", "300");
            (s.Press_Selected_Command_Type1, s.Press_Selected_ButtonType1, s.Press_CC_Number1, s.Press_onValue1) = ("CC", "Push", "40", "100");
            string mixer = Host.Appear("mixer", JObject.FromObject(s));
            TestHost.Ready(port);

            // Held past the selection time the selector opens; its release only closes it.
            Host.Send("dialDown", mixer, new JObject());
            // The 800 ms hold is well past the 300 ms ItemSelectionTime.
            Thread.Sleep(800);
            Host.Send("dialUp", mixer, new JObject());
            // The short press afterwards must still send controller 40 (0x28) at 100 (0x64).
            Assert.Equal(["B0 28 64"], TestHost.SentBy(port, () => Press(mixer), 1));
        }

        [Fact]
        public void MixerDialShowsATitleWithAnApostrophe()
        {
            string port = TestHost.NewPort("MixTitle");
            var s = PluginSettings_Multi.CreateDefaultSettings();
            s.selectedMidiInPort = s.selectedMidiOutPort = port;
            (s.Rotate_Selected_Command_Type2, s.Rotate_CC_Number2, s.Rotate_Selected_Display_Type2, s.Rotate_TitleText2) = ("CC", "2", "fader", "Bob's bass");
            string mixer = Host.Appear("mixer", JObject.FromObject(s));
            TestHost.Ready(port);
            // The title must come back with the apostrophe intact.
            TestHost.WaitFor(() => (string)Feedback(mixer, "title2u")?["value"] == "Bob's bass");
        }
    }
}
