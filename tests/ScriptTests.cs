using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Rug.Osc.Core;
using StreamDeck_Midi.Script;
using StreamDeck_Midi.Script.Commands;
using StreamDeck_Midi.ScriptJint;
using Xunit;

namespace Tests
{
    // The MidiScript and JavaScript engines as the script key, the background-script slots and the script-driven keys
    // join them; MIDI goes through the virtual ports of TestHost's folder.
    public class ScriptTests
    {
        static TestHost Host => TestHost.Shared;

        // The property inspector's messages to an action (didReceiveSettings, sendToPlugin) go through the host's socket.
        static void ToPlugin(string evt, string action, string context, JObject payload) =>
            Host.Send(new JObject
            {
                ["event"] = evt, ["action"] = "se.torrenia.midi." + action, ["context"] = context, ["device"] = "DEV1",
                ["payload"] = evt == "sendToPlugin" ? payload : new JObject { ["settings"] = payload, ["isInMultiAction"] = false },
            });

        // The slots reach the engines when the host echoes the saved global settings; an echo that comes within 500 ms
        // of another one is dropped by the plugin, so the host sends them again after a quiet moment, as on a request.
        static void UntilApplied(Func<bool> applied)
        {
            for (int i = 0; i < 10; i++)
            {
                Thread.Sleep(600);
                if (applied()) return;
                Host.SendGlobalSettings();
            }
            Assert.True(applied());
        }

        static ScriptEngine_midiScript MidiScript(string port, string script, bool background = false) =>
            new(1, "ctx" + Guid.NewGuid().ToString("N")[..6], port, port, false, string.Empty, script, 0, 0, true, background, "");

        static ScriptEngine_JavaScript JavaScript(string port, string script) =>
            new(1, "js" + Guid.NewGuid().ToString("N")[..6], port, port, false, string.Empty, script, 0, 0, true, false, "", "", null);

        static void Expect(string port, params string[] lines)
        {
            for (int i = 0; i < 500 && TestHost.Sent(port).Length < lines.Length; i++) Thread.Sleep(10);
            Assert.Equal(lines, TestHost.Sent(port));
        }

        [Fact]
        public void ScriptKeySendsItsPressAndReleaseCommandsAndShowsItsVariables()
        {
            string port = TestHost.NewPort("Key");
            string key = Host.Appear("script", new JObject
            {
                ["xt"] = "[(press){@l_n:#@l_n+1#}{cc:1,7,#@l_n#}] [(release){noteon:2,60,100}]", ["smi"] = port, ["smo"] = port,
            });
            TestHost.Ready(port);
            Host.Press(key);
            Host.Release(key);
            Host.Press(key);
            Expect(port, "B0 07 01", "91 3C 64", "B0 07 02");
            // A script with release commands only runs them on a release, with no press before it.
            using var releaseOnly = MidiScript(port, "[(release){cc:1,8,1}]");
            releaseOnly.KeyReleased(0);
            Expect(port, "B0 07 01", "91 3C 64", "B0 07 02", "B0 08 01");
            // A program change on channel 16 reaches a command whose channel range comes from a variable.
            string pcPort = TestHost.NewPort("Pc");
            using var pc = MidiScript(pcPort, "[(init){@l_ch:\"1-16\"}] [(pc:@l_ch,*){cc:1,9,#value#}]");
            TestHost.Ready(pcPort);
            pc.HandleInitCommands();
            TestHost.Feed(pcPort, "CF 05");
            Expect(pcPort, "B0 09 05");
            // A toggle state action flips the key's state.
            using var toggle = MidiScript("none", "[(press){state:toggle}]");
            var states = new List<uint>();
            toggle.ScriptEngine_SetStateEvent += s => states.Add(s);
            toggle.KeyPressed(0);
            toggle.KeyPressed(1);
            TestHost.WaitFor(() => states.Count == 2);
            Assert.Equal(new uint[] { 1, 0 }, states);
            // A SysEx pattern with two wildcards fires only when the bytes between them match too.
            string sxPort = TestHost.NewPort("Sx");
            using var sx = MidiScript(sxPort, "[(sysex:F0 43 XX 10 XX F7){cc:1,2,#@e_sysexvalue#}]");
            TestHost.Ready(sxPort);
            TestHost.Feed(sxPort, "F0 43 01 10 02 F7", "F0 43 05 11 06 F7", "F0 43 07 10 08 F7");
            Expect(sxPort, "B0 02 01", "B0 02 07");
            // A formula that names the value twice gets the value in both places.
            string sqPort = TestHost.NewPort("Sq");
            using var square = MidiScript(sqPort, "[(cc:1,20,*){cc:1,21,#value*value#}]");
            TestHost.Ready(sqPort);
            TestHost.Feed(sqPort, "B0 14 05");
            Expect(sqPort, "B0 15 19");

            ToPlugin("sendToPlugin", "script", key, new JObject { ["DebugWindow"] = "Yes" });
            TestHost.WaitFor(() => (string)Host.Last(key, "sendToPropertyInspector")?["action"] == "showVariablesWindow");
            ToPlugin("sendToPlugin", "script", key, new JObject { ["DebugWindow"] = "Ready" });
            TestHost.WaitFor(() => Host.Last(key, "sendToPropertyInspector")?["variables"]?.Any(v => (string)v["InternalName"] == "l_n") == true);
            ToPlugin("sendToPlugin", "script", key, new JObject { ["DebugWindow"] = "No" });
        }

        // A shell script that adds its first argument as a line to the file "<name>.txt" beside it.
        static string Writer(string dir, string name)
        {
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, $"#!/bin/sh\necho \"$1\" >> \"{path}.txt\"\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }

        [Fact]
        public void ScriptKeyShowsTitlesAndItsStoredErrorsLaunchesAndReadsOscArguments()
        {
            int inPort;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) inPort = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
            string tool = Writer(Path.Combine(TestHost.Dir, Guid.NewGuid().ToString("N")), "tool.sh");
            string key = Host.Appear("script", new JObject
            {
                ["xt"] = $"[(init){{oscconnect:127.0.0.1,9,{inPort}}}] [(press){{title:Hello #@l_x+3#}}{{launch:{tool},arg}}] [(release){{title:Bye #if(@l_x>0,@l_x,null)#now}}] [(osc:/reply){{text:#@e_oscarg1#}}]",
            });
            string broken = Host.Appear("script", new JObject { ["xt"] = "[(press){cc:1,2}{nosuch:1}] [(prss){cc:1,3,4}]" }, 1);
            ToPlugin("sendToPlugin", "script", broken, new JObject { ["property_inspector"] = "propertyInspectorPresent" });
            TestHost.WaitFor(() => Host.Last(broken, "sendToPropertyInspector")?["sm"]?.ToString().Contains("Unknown action {nosuch:1}") == true);

            Host.Press(key);
            TestHost.WaitFor(() => (string)Host.Last(key, "setTitle")?["title"] == "Hello 3" && File.Exists(tool + ".txt"));
            Assert.Equal("arg\n", File.ReadAllText(tool + ".txt"));
            // A formula that gives nothing leaves the text around it.
            Host.Release(key);
            TestHost.WaitFor(() => (string)Host.Last(key, "setTitle")?["title"] == "Bye now");
            using var peer = new UdpClient();
            byte[] reply = new OscMessage("/reply", 9).ToByteArray();
            TestHost.WaitFor(() => peer.Send(reply, reply.Length, new IPEndPoint(IPAddress.Loopback, inPort)) > 0 && (string)Host.Last(key, "setTitle")?["title"] == "9");
        }

        [Fact]
        public void JavaScriptOnAGenericScriptKeyShowsTitlesSendsSysExAndOpensTheInputPage()
        {
            string port = TestHost.NewPort("JsKey"), opener = Writer(Path.Combine(TestHost.Dir, Guid.NewGuid().ToString("N")), "xdg-open");
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(opener) + ":" + path);
            try
            {
                string key = Host.Appear("genericmidi", new JObject
                {
                    ["g02"] = "Script Button", ["sl01"] = false, ["sl02"] = true, ["smi"] = port, ["smo"] = port,
                    ["c03"] = "function OnKeyPress(state) { ui.title('Hi ' + state); midi.sendSysEx([0xF0, 0x7D, 5, 0xF7]); io.requestInput('Name'); }",
                });
                TestHost.Ready(port);
                Host.Press(key);
                Expect(port, "F0 7D 05 F7");
                TestHost.WaitFor(() => (string)Host.Last(key, "setTitle")?["title"] == "Hi 0" && File.Exists(opener + ".txt"));
                // The MidiScript input action opens the same page.
                using var ms = MidiScript("none", "[(press){input:Name}]");
                ms.KeyPressed(0);
                TestHost.WaitFor(() => File.ReadAllLines(opener + ".txt").Length == 2);
                Assert.Single(File.ReadAllLines(opener + ".txt").Distinct());
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public void BackgroundSlotsRunMidiScriptAndJavaScriptOnTheirOwnPortsWhileActive()
        {
            string a = TestHost.NewPort("BgA"), b = TestHost.NewPort("BgB");
            string ms = TestHost.File("answer.txt", "[(init){cc:1,22,1}] [(cc:1,20,*){@l_v:#value#}{cc:1,21,#@l_v#}]");
            string js = TestHost.File("answer.js", "function OnInit() { midi.sendCC(1, 32, 1); } function OnControlChangeReceived(ch, cc, v) { if (cc == 30) midi.sendCC(ch + 1, 31, v); }");
            string slots = Host.Appear("backgroundscript", new JObject());
            ToPlugin("didReceiveSettings", "backgroundscript", slots, new JObject
            {
                ["sf7"] = ms, ["smi7"] = a, ["smo7"] = a, ["ia7"] = "true", ["sf8"] = js, ["smi8"] = b, ["smo8"] = b, ["ia8"] = "true",
            });
            UntilApplied(() => BackgroundScriptController.scripts.Count == 8 && BackgroundScriptController.scripts[6].IsActive
                && BackgroundScriptController.scripts[7] is ScriptEngine_JavaScript { IsActive: true });
            Assert.IsType<ScriptEngine_midiScript>(BackgroundScriptController.scripts[6]);
            TestHost.Ready(a);
            TestHost.Ready(b);
            // Switched on, each slot runs its init once.
            Expect(a, "B0 16 01");
            Expect(b, "B0 20 01");
            TestHost.Feed(a, "B0 14 40");
            TestHost.Feed(b, "B0 1E 22");
            Expect(a, "B0 16 01", "B0 15 40");
            Expect(b, "B0 20 01", "B0 1F 22");

            ToPlugin("didReceiveSettings", "backgroundscript", slots, new JObject { ["ia7"] = "false" });
            UntilApplied(() => !BackgroundScriptController.scripts[6].IsActive);
            TestHost.Feed(a, "B0 14 41");
            Thread.Sleep(300);
            Assert.Equal(2, TestHost.Sent(a).Length);

            // A script whose ports appear only after the 5 s wait runs its init once, at the timeout.
            string late = "Late" + Guid.NewGuid().ToString("N")[..6];
            using var lateJs = JavaScript(late, "var n = 0; function OnInit() { n++; } function OnControlChangeReceived() {} function OnKeyPress() { midi.sendCC(1, 33, n); }");
            lateJs.HandleInitCommands();
            Thread.Sleep(5500);
            File.WriteAllText(Path.Combine(TestHost.Dir, late + ".port"), "");
            TestHost.Ready(late);
            Thread.Sleep(300);
            lateJs.KeyPressed(0);
            Expect(late, "B0 21 01");
        }

        [Fact]
        public void JavaScriptHandlersCallTheMidiAndUiApis()
        {
            string port = TestHost.NewPort("Js");
            using var engine = JavaScript(port, "function OnKeyPress(state) { midi.sendCC(1, 9, 33); ui.text('pressed ' + state); ui.state(1); } function OnKeyRelease() { SendCC(1, 9, 34); SetText('released'); }");
            var shown = new List<string>();
            uint? state = null;
            engine.ScriptEngine_ShowTextEvent += (text, upper) => shown.Add(text);
            engine.ScriptEngine_SetStateEvent += s => state = s;
            TestHost.Ready(port);
            engine.KeyPressed(0);
            Expect(port, "B0 09 21");
            TestHost.WaitFor(() => state == 1);
            Assert.Equal(["pressed 0"], shown);
            // The action functions are globals too.
            engine.KeyReleased(0);
            Expect(port, "B0 09 21", "B0 09 22");
            TestHost.WaitFor(() => shown.Count == 2);
            Assert.Equal(["pressed 0", "released"], shown);
            // The layout object serializes like a plain object.
            using var layoutJs = JavaScript("none", "function OnKeyPress() { ui.text(JSON.stringify(layout)); }");
            layoutJs.ScriptEngine_ShowTextEvent += (text, upper) => shown.Add(text);
            layoutJs.KeyPressed(0);
            TestHost.WaitFor(() => shown.Count == 3);
            Assert.Equal("{}", shown[2]);
        }

        [Fact]
        public void FloatingPointVariableKeepsAWholeValueBeyondTheIntRange()
        {
            string port = TestHost.NewPort("Float");
            var settings = StreamDeck_Midi.GlobalSettings.globalSettings;
            bool was = settings.useFloatingPointVariables;
            settings.useFloatingPointVariables = true;
            try
            {
                using var engine = MidiScript(port, "[(press){@l_big:#3000000000#}{cc:1,9,#@l_big/100000000#}]");
                TestHost.Ready(port);
                engine.KeyPressed(0);
                Expect(port, "B0 09 1E");
                // A value with a fraction, or a text, is used as it is.
                Assert.Equal("5", new Script_Action().ReplaceReferences("ctx", "#value*2#", null, 2.5m));
                Assert.Equal("on", new Script_Action().ReplaceReferences("ctx", "#value#", null, "on"));
            }
            finally { settings.useFloatingPointVariables = was; }
        }

        [Fact]
        public void TimerFiresItsCommandAfterItsTimeInBothEngines()
        {
            string port = TestHost.NewPort("Timer");
            using var ms = MidiScript(port, "[(init){@t_sh1:run}] [(@t_sh1:50){cc:1,5,1}]");
            using var js = JavaScript(port, "function OnInit() { timer.run('sh2', 80, true); } function OnTimerElapsed(name, time) { if (name == 'sh2') midi.sendCC(1, 5, 2); }");
            TestHost.Ready(port);
            ms.HandleInitCommands();
            js.HandleInitCommands();
            TestHost.WaitFor(() => TestHost.Sent(port).Length >= 2);
            Assert.Equal(["B0 05 01", "B0 05 02"], TestHost.Sent(port).Order());
        }

        [Fact]
        public void VariableEventFiresOnTheValueSetByAnotherEngine()
        {
            string port = TestHost.NewPort("Var");
            using var ms = MidiScript(port, "[(@shvar:5){cc:1,6,#@shvar#}]", true);
            using var js = JavaScript(port, "function OnKeyPress() { vars.set('shvar', 5); } function OnKeyRelease() { vars.set('shvar', 6); }");
            TestHost.Ready(port);
            js.KeyPressed(0);
            js.KeyReleased(0);
            Expect(port, "B0 06 05");
            Thread.Sleep(200);
            Assert.Single(TestHost.Sent(port));
        }

        [Fact]
        public async Task OscMessageGoesOutAndOneComingBackTriggersACommand()
        {
            using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int peerPort = ((IPEndPoint)peer.Client.LocalEndPoint!).Port;
            int inPort;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) inPort = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
            string port = TestHost.NewPort("Osc");
            using var engine = MidiScript(port, $"[(init){{oscconnect:127.0.0.1,{peerPort},{inPort}}}] [(press){{oscsend:/fader,3,\"on\"}}] [(osc:/reply){{cc:1,4,#@e_oscarg1#}}]");
            TestHost.Ready(port);
            engine.HandleInitCommands();
            engine.KeyPressed(0);
            var sent = (OscMessage)OscPacket.Read((await peer.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer is var buf ? buf : [], buf.Length);
            Assert.Equal(("/fader", 2, 3, "on"), (sent.Address, sent.Count, sent[0], sent[1]));

            byte[] reply = new OscMessage("/reply", 9).ToByteArray();
            await peer.SendAsync(reply, reply.Length, new IPEndPoint(IPAddress.Loopback, inPort));
            Expect(port, "B0 04 09");
        }

        [Fact]
        public void SideEffectActionsWriteFilesLaunchProgramsAndAnswerDeepLinksAndDevices()
        {
            string port = TestHost.NewPort("Side");
            string file = Path.Combine(TestHost.Dir, Guid.NewGuid().ToString("N") + ".txt");
            using var engine = MidiScript(port, $"[(press){{savetofile:a,{file},first}}{{savetofile:a,{file},second}}] [(deeplink:*,*,*){{cc:1,2,1}}] [(deviceconnected:*){{cc:1,3,1}}]");
            TestHost.Ready(port);
            engine.KeyPressed(0);
            TestHost.WaitFor(() => File.Exists(file) && File.ReadAllText(file).Contains("second"));
            Assert.Equal("firstsecond", File.ReadAllText(file));

            engine.DeepLinkReceived("/input", "part1=x", "");
            engine.DeviceDidConnect(new BarRaider.SdTools.StreamDeckDeviceInfo { Id = "DEV9", Name = "Keypad" });
            Expect(port, "B0 02 01", "B0 03 01");
            // loadfile reads the file whose name joins a folder variable and a quoted name.
            string name = Guid.NewGuid().ToString("N") + ".txt";
            File.WriteAllText(Path.Combine(TestHost.Dir, name), "7");
            using var loader = MidiScript(port, $"[(press){{@l_dir:\"{TestHost.Dir}/\"}}{{cc:1,4,#loadfile(@l_dir + \"{name}\")#}}]");
            loader.KeyPressed(0);
            Expect(port, "B0 02 01", "B0 03 01", "B0 04 07");

            var run = StreamDeck_Midi.Script.ActionsV2.ActionTools.LaunchFileSilent("/bin/sh", "-c \"echo hi; exit 3\"", "ctx", "test", true);
            Assert.Equal((3, "hi"), (run.ExitCode, run.StandardOutput.Trim()));
        }

        [Fact]
        public void JavaScriptErrorsBecomeTheScriptMessage()
        {
            using var broken = JavaScript("none", "function OnInit( {");
            Assert.True(broken.ShowMessage);
            using var throwing = JavaScript("none", "function OnKeyPress() { throw new Error('bad key'); }");
            throwing.KeyPressed(0);
            TestHost.WaitFor(() => throwing.ScriptMessage.Contains("bad key"));
        }

        [Fact]
        public void KeyActionTypesItsChordThroughTheKeyboard()
        {
            var typed = new StringWriter();
            var console = Console.Out;
            Console.SetOut(typed);
            try
            {
                using var engine = MidiScript("none", "[(press){key:ctrl+a}]");
                engine.KeyPressed(0);
                TestHost.WaitFor(() => typed.ToString().Contains("release VcLeftControl"));
            }
            finally { Console.SetOut(console); }
            Assert.Equal(["press VcLeftControl", "press VcA", "release VcA", "release VcLeftControl"],
                typed.ToString().Split('\n').Where(l => l.StartsWith("SharpHook key")).Select(l => l["SharpHook key ".Length..].Trim()));
        }

        [Fact]
        public void PredefinedScriptFileGivesItsScriptsByCategory()
        {
            string good = TestHost.File("scripts.xml", """<Scripts><Category name="Mixer"><Script name="Mute">[(press){cc:1,7,0}]</Script></Category></Scripts>""");
            Assert.True(PredefinedScriptFileController.VerifyScriptFile(good, out _, out var items));
            Assert.Equal(("Mixer", "Mute", "[(press){cc:1,7,0}]"), (items[0].Category, items[0].Name, items[0].Script));
            Assert.False(PredefinedScriptFileController.VerifyScriptFile(TestHost.File("bad.xml", "<Other/>"), out _, out _));
        }

        [Fact]
        public void EveryEventAndActionClassIsFoundByItsScriptName()
        {
            var types = typeof(ScriptEngine_midiScript).Assembly.GetTypes().Where(t => !t.IsAbstract && char.IsLower(t.Name[0])).ToList();
            var actions = types.Where(t => t.Namespace == "StreamDeck_Midi.Script.ActionsV2" && t.Name.EndsWith("Action")).ToList();
            // (config) is not an event of a command: CommandController reads it apart.
            var events = types.Where(t => t.Namespace == "StreamDeck_Midi.Script.EventsV2" && t.Name.EndsWith("Event") && t.Name != "configEvent").ToList();
            Assert.True(actions.Count > 60 && events.Count > 25);
            Assert.All(actions, t => Assert.IsType(t, StreamDeck_Midi.Script.ActionsV2.ActionTools.GetActionObject(t.Name[..^6])));
            Assert.All(events, t => Assert.IsType(t, StreamDeck_Midi.Script.EventsV2.EventTools.GetEventObject(t.Name[..^5])));
        }

        [Theory]
        [InlineData("[(press){cc:1,7,100}{hidelist}]", 2, "")]
        [InlineData("[(press){title:#@event_cp# #@event_pcvalue#}]", 1, "")]
        [InlineData("[(press){nosuchthing:1}]", 0, "Unknown action {nosuchthing:1}")]
        [InlineData("[(press){cc}]", 0, "A parameter is missing in action {cc}")]
        [InlineData("[(press){cc:17,7,100}]", 0, "Channel number out of range in action {cc:17,7,100}")]
        [InlineData("[(init)(press){cc:1,7,1}]", 1, "The (press) event is ignored since it cannot be part of an (init) command")]
        [InlineData("[(press){cc:1,7,1}", 0, "The number of '[' does not match the number of ']'")]
        [InlineData("[(press){@t_sh3: run}]", 1, "")]
        [InlineData("[(press){title:#value*value#}]", 1, "")]
        [InlineData("[(press){step,f}]", 0, "Wrong number of parameters in action {step,f}")]
        public void ParserKeepsValidActionsAndReportsErrors(string script, int actions, string message)
        {
            var controller = new CommandController();
            controller.Parse("ctx", script, false, out var messages);
            Assert.True(actions == controller.GetCommands().Sum(c => c.Actions.Count), string.Join("|", messages));
            if (message == "") Assert.Empty(messages);
            else Assert.Contains(messages, m => m.Contains(message));
        }
    }
}
