/*
 * Drives the Mackie Control key, dial and 4-channel dial actions through the shared TestHost. Each
 * test checks the MIDI bytes the actions send and what they draw for messages fed in as the DAW.
 * The static constructor runs once before any test: it picks the Legacy transport and assigns the
 * two virtual ports to devices 1 and 2 through global settings. Key and Dial create an action
 * bound to a device's port and wait with TestHost.Ready before returning. The host and ports are
 * shared, so state such as the selected channel carries over between tests.
 */
using Newtonsoft.Json.Linq;
using StreamDeck_Midi;
using Xunit;

namespace Tests
{
    // The Mackie Control key and dials under the SDK stand-in (TestHost); device 1 and 2 are virtual ports that
    // play the DAW: what the actions send is in the port's .out file, what the DAW answers is fed to its .in file.
    public class MCUActionTests
    {
        static TestHost Host => TestHost.Shared;
        /// <summary>
        /// Both ports are created once, when the class is first used, and reused by every test.
        /// </summary>
        static readonly string Port1 = TestHost.NewPort("Mcu1"), Port2 = TestHost.NewPort("Mcu2");

        // Devices 1 and 2 get their ports in the global settings action, as a user sets them there.
        static MCUActionTests()
        {
            // The Legacy transport is set before any port is named in settings.
            Midi.MidiController.Instance.EnsureMidiTransport(Midi.Transport.eMidiTransport.Legacy);
            string global = Host.Appear("backgroundscript", new JObject());
            Host.Send("didReceiveSettings", global, new JObject { ["settings"] = new JObject { ["smi_1"] = Port1, ["smo_1"] = Port1, ["smi_2"] = Port2, ["smo_2"] = Port2 } });
            // Tests wait until device 1's in port and device 2's out port appear in the global
            // settings, so no action starts before its device has a port.
            TestHost.WaitFor(() => GlobalSettings.globalSettings.GetMCUPorts(1).InPort == Port1 && GlobalSettings.globalSettings.GetMCUPorts(2).OutPort == Port2);
        }

        /// <summary>
        /// Positive ticks turn clockwise: one tick on the Ch.2 pot sends B0 11 01 and minus one
        /// sends B0 11 41.
        /// </summary>
        static void Rotate(string dial, int ticks) => Host.Send("dialRotate", dial, new JObject { ["ticks"] = ticks, ["pressed"] = false });

        static string Key(string area, string function, int device = 1)
        {
            // Starts from default settings, then sets the area, function and device. Both in and
            // out ports are set to the device's own port.
            var s = PluginActionMCU.PluginSettings.CreateDefaultSettings();
            (s.selectedArea, s.selectedFunction, s.SelectedDeviceNumber) = (area, function, device.ToString());
            s.selectedMidiInPort = s.selectedMidiOutPort = device == 1 ? Port1 : Port2;
            string key = Host.Appear("mcu", JObject.FromObject(s));
            TestHost.Ready(s.selectedMidiOutPort);
            return key;
        }

        static string Dial(string action, object s, int device = 1)
        {
            // The properties are set by name through reflection, so any settings object with these
            // three properties works. A missing property makes GetProperty return null and the
            // call throw.
            foreach (var (name, value) in new[] { ("SelectedDeviceNumber", device.ToString()), ("selectedMidiInPort", device == 1 ? Port1 : Port2), ("selectedMidiOutPort", device == 1 ? Port1 : Port2) })
                s.GetType().GetProperty(name)!.SetValue(s, value);
            string dial = Host.Appear(action, JObject.FromObject(s));
            TestHost.Ready(device == 1 ? Port1 : Port2);
            return dial;
        }

        [Fact]
        public void KeySendsItsSwitchAndHoldsTheModifierAroundIt()
        {
            string play = Key("Transport", "TRA.Play"), redo = Key("Utilities", "UTL.Redo");
            // Press sends switch 0x5E at 7F and release sends it at 00, so two messages are
            // awaited.
            Assert.Equal(["90 5E 7F", "90 5E 00"], TestHost.SentBy(Port1, () => { Host.Press(play); Host.Release(play); }, 2));
            // Redo is Undo with Shift: Shift goes down first and up last.
            Assert.Equal(["90 46 7F", "90 51 7F", "90 51 00", "90 46 00"], TestHost.SentBy(Port1, () => { Host.Press(redo); Host.Release(redo); }, 4));
        }

        [Fact]
        public void KeyShowsTheDawsLedAndLcd()
        {
            string stop = Key("Transport", "TRA.Stop"), lcd = Key("Ch.3", "Ch.3LCD");
            // The note-on lights the Stop switch's LED, and the SysEx message carries channel LCD
            // text. The wait passes once the Stop key shows state 1 and the Ch.3 LCD key's title
            // starts with Drums.
            TestHost.Feed(Port1, "90 5D 7F", "F0 00 00 66 14 12 0E 44 72 75 6D 73 F7");
            TestHost.WaitFor(() => (uint?)Host.Last(stop, "setState")?["state"] == 1 && ((string)Host.Last(lcd, "setTitle")?["title"])?.StartsWith("Drums") == true);
        }

        [Fact]
        public void FaderAndVPotKeysDrawTheirBuiltInPicturesForTheValue()
        {
            // The fader keeps its default design; the V-Pots are shown as Ring and Horizontal bar.
            string[] keys = [Key("Ch.5", "Ch.5Fader"), Key("Ch.3", "Ch.3Pot"), Key("Ch.4", "Ch.4Pot")];
            foreach (var (key, display) in keys.Skip(1).Zip(["Ring", "Horizontal"]))
            {
                Host.Send("didReceiveSettings", key, new JObject { ["settings"] = new JObject { ["srd"] = display } });
                // Each design change is awaited as a setSettings echo, so it is stored before any
                // value arrives.
                TestHost.WaitFor(() => (string)Host.Last(key, "setSettings")?["srd"] == display);
            }
            string[] Images() => keys.Select(k => (string)Host.Last(k, "setImage")?["image"]).ToArray();
            // The fader's first image is the baseline, since it keeps its default design.
            TestHost.WaitFor(() => Images()[0] != null);
            string[] before = Images();
            // E4 is a pitch bend on MIDI channel 5, which drives the Ch.5 fader. CC 0x32 and 0x33
            // go to the Ch.3 and Ch.4 pots.
            TestHost.Feed(Port1, "E4 10 10", "B0 32 02", "B0 33 02");
            TestHost.WaitFor(() => Images().Zip(before).All(p => p.First != p.Second));
            string[] two = Images();
            // A second set of values must change every picture again, so drawing follows each new
            // value.
            TestHost.Feed(Port1, "E4 70 70", "B0 32 09", "B0 33 09");
            TestHost.WaitFor(() => Images().Zip(two).All(p => p.First != p.Second));
        }

        [Fact]
        public void DialTurnsItsVPotAndDrawsTheStrip()
        {
            var s = PluginSettings_DialMCU.CreateDefaultSettings();
            (s.Rotate_selectedArea, s.Rotate_Selected_Command_Type) = ("Ch.2", "Ch.2Pot");
            string dial = Dial("dialmcu", s);
            // CC 0x11 is 0x10 plus 1, the Ch.2 pot.
            Assert.Equal(["B0 11 01"], TestHost.SentBy(Port1, () => Rotate(dial, 1), 1));
            Assert.Equal(["B0 11 41"], TestHost.SentBy(Port1, () => Rotate(dial, -1), 1));
            Assert.NotNull(Host.Last(dial, "setFeedback"));

            // A channel dial with the meter on whose function the layout lacks still draws its strip.
            var lost = PluginSettings_DialMCU.CreateDefaultSettings();
            (lost.Rotate_selectedArea, lost.Rotate_Selected_Command_Type, lost.Rotate_VUMeterDisplay) = ("Ch.3", "Ch.3Meter", true);
            string none = Dial("dialmcu", lost);
            TestHost.WaitFor(() => Host.Last(none, "setFeedback") != null);
        }

        [Fact]
        public void DialSavesTheDeselectTrackOption()
        {
            var s = PluginSettings_DialMCU.CreateDefaultSettings();
            (s.Rotate_selectedArea, s.Rotate_Selected_Command_Type) = ("Ch.Selected", "Ch.SelectedSelPlusMinus");
            string dial = Dial("dialmcu", s);
            // The option arrives as the string true. The wait passes once setSettings carries it
            // back as true.
            Host.Send("didReceiveSettings", dial, new JObject { ["settings"] = new JObject { ["dp"] = "true" } });
            TestHost.WaitFor(() => (bool?)Host.Last(dial, "setSettings")?["dp"] == true);
        }

        [Fact]
        public void MultiDialTurnsTheChannelTouchedLast()
        {
            var s = PluginSettings_MultiMCU.CreateDefaultSettings();
            // Items 1 to 4 are bound to the Ch.5 to Ch.8 pots.
            for (int i = 1; i < 5; i++)
            {
                s.GetType().GetProperty($"Rotate_selectedArea_{i}")!.SetValue(s, $"Ch.{i + 4}");
                s.GetType().GetProperty($"Rotate_Selected_Command_Type_{i}")!.SetValue(s, $"Ch.{i + 4}Pot");
            }
            string dial = Dial("multimcu", s);
            Host.Send("touchTap", dial, new JObject { ["tapPos"] = new JArray(120, 50) });
            // CC 0x16 is 0x10 plus 6, the Ch.7 pot on item 3. So a tap at x 120 selects the third
            // of the four items.
            Assert.Equal(["B0 16 01"], TestHost.SentBy(Port1, () => Rotate(dial, 1), 1));
            // A colour change is saved even when a payload with nothing new follows it at once.
            Host.Send("didReceiveSettings", dial, new JObject { ["settings"] = new JObject { ["rc_1"] = "#00FF00FF" } });
            Host.Send("didReceiveSettings", dial, new JObject { ["settings"] = new JObject { ["rc_1"] = "#00FF00FF" } });
            TestHost.WaitFor(() => (string)Host.Last(dial, "setSettings")?["rc_1"] == "#00FF00FF");
            // A fader design picked on an item is the one the next new 4-channel dial starts with.
            string blue = Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Dials", "Blue", "Fader.xml");
            Host.Send("didReceiveSettings", dial, new JObject { ["settings"] = new JObject { ["b3s_1"] = blue } });
            TestHost.WaitFor(() => (string)Host.Last(dial, "setSettings")?["b3s_1"] == blue);
            // The new dial appears with empty settings, so b3s_1 can only come from the earlier
            // pick.
            string fresh = Host.Appear("multimcu", new JObject());
            TestHost.WaitFor(() => (string)Host.Last(fresh, "setSettings")?["b3s_1"] == blue);
        }

        [Fact]
        public void LayoutFileGivesEachFunctionItsMidiNumbers()
        {
            // The layout is written to a file, since ReadLayout takes a path.
            string path = TestHost.File("Layout.xml", """
                <MackieLayout Name="Mine">
                  <Area Name="Ch.4" Track="3"><Command ID="Ch.4Fader" Type="Fader" Fader="3" /><Command ID="Ch.4Redo" Name="Redo" Switch="81" Modifier="70" /></Area>
                  <Area Name="Nav"><Command ID="N.Bank" Type="Pair" CW="47" CCW="46" /><Command ID="N.Time" Switch="53" Display="Time" /></Area>
                </MackieLayout>
                """);
            var layout = MCUFileController.ReadLayout(path);
            var c = layout.Commands.ToDictionary(x => x.ID);
            Assert.Equal("Mine", layout.Name);
            // A fader's touch switch is 104 + its number; channel areas give the track.
            Assert.Equal((3, 3, 107, true, -1), (c["Ch.4Fader"].FaderNr, c["Ch.4Fader"].Track, c["Ch.4Fader"].SubItemReference, c["Ch.4Fader"].IsChannelStrip, c["Ch.4Fader"].SwitchNr));
            Assert.Equal((81, 70, true), (c["Ch.4Redo"].SwitchNr, c["Ch.4Redo"].ModifierID, c["Ch.4Redo"].IsSwitch));
            // A Pair keeps CW as ItemReference and CCW as SubItemReference.
            Assert.Equal((MCUButtonCommand.eButtonType.Pair, 47, 46), (c["N.Bank"].ButtonType, c["N.Bank"].ItemReference, c["N.Bank"].SubItemReference));
            // With Display="Time" the command is a time display, not a switch, and its Switch
            // value 53 goes to SubItemReference.
            Assert.Equal((true, false, -1, 53), (c["N.Time"].IsTime, c["N.Time"].IsSwitch, c["N.Time"].SwitchNr, c["N.Time"].SubItemReference));
            // A truncated file gives null instead of an exception.
            Assert.Null(MCUFileController.ReadLayout(TestHost.File("Bad.xml", "<MackieLayout")));
        }

        [Fact]
        public void SelectedChannelStepsAcrossDevicesAndBanksAtTheFirstChannel()
        {
            // A key on device 2 makes port 2 ready, so the dial can send there.
            Key("Ch.1", "Ch.1Sel", 2);
            var s = PluginSettings_DialMCU.CreateDefaultSettings();
            (s.Rotate_selectedArea, s.Rotate_Selected_Command_Type) = ("Ch.Selected", "Ch.SelectedSelPlusMinus");
            string dial = Dial("dialmcu", s);
            // Select feeds a select-LED message from the DAW and waits until the controller
            // reports that device and track.
            void Select(string port, string led, int device, int track)
            {
                TestHost.Feed(port, led);
                TestHost.WaitFor(() => Midi.SelectedChannelController.Instance.SelectedDeviceNr == device && Midi.SelectedChannelController.Instance.SelectedTrack == track);
            }

            // The DAW has the last channel of device 1 selected: the next one is the first of device 2.
            Select(Port1, "90 1F 7F", 1, 7);
            // One tick forward presses and releases select switch 0x18 on port 2, the first
            // channel of device 2.
            Assert.Equal(["90 18 7F", "90 18 00"], TestHost.SentBy(Port2, () => Rotate(dial, 1), 2));
            Select(Port2, "90 18 7F", 2, 0);
            Assert.Equal(["90 1F 7F", "90 1F 00"], TestHost.SentBy(Port1, () => Rotate(dial, -1), 2));
            // Before the first channel of the first device the DAW's channels move left (switch 48), then it is selected again.
            Select(Port1, "90 18 7F", 1, 0);
            // 0x30 is switch 48.
            Assert.Equal(["90 30 7F", "90 30 00", "90 18 7F", "90 18 00"], TestHost.SentBy(Port1, () => Rotate(dial, -1), 4));
        }
    }
}
