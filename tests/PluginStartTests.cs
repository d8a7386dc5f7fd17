/*
 * Starts the built plugin as a separate dotnet process and plays the host over a WebSocket opened
 * by the test. The tests cover registration, storage of global and action settings, MIDI state
 * saving, global device assignment for mcu actions, and TSFile change notices. PluginProcess owns
 * the process and the socket: a background thread reads every plugin message, answers
 * getGlobalSettings from what the plugin last stored, and queues all messages for WaitFor. HOME
 * and VIRTUAL_MIDI_DIR both point at a fresh temp folder, so each test's backup, state and
 * .port/.in/.out files live there.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeck_Midi;
using Xunit;

namespace Tests
{
    // The built plugin (out/*.sdPlugin) started as its own process against a host socket opened here.
    public class PluginStartTests
    {
        [Fact]
        public void StartsRegistersCreatesTheActionAndExitsWhenTheHostCloses()
        {
            // Disposal kills the process if a failed assertion left it running.
            using var plugin = new PluginProcess(NewHome());
            // The uuid reported at registration is the -pluginUUID argument given at start.
            Assert.Equal("TESTPLUGIN", (string)plugin.Registration["uuid"]);
            plugin.Appear();
            plugin.Send(PropertyInspectorPresent);
            // Sending propertyInspectorPresent for GS1 should make the plugin answer for that same
            // context.
            var pi = plugin.WaitFor(m => (string)m["event"] == "sendToPropertyInspector" && (string)m["context"] == "GS1");
            Assert.Equal("se.torrenia.midi.backgroundscript", (string)pi["action"]);
            // Exit code 0 is expected once the host closes its side of the socket.
            Assert.Equal(0, plugin.CloseAndWaitForExit());
        }

        [Fact]
        public void GlobalPortNameIsStoredAndReadBackAfterARestart()
        {
            string home = NewHome();
            // The first process stores the port name; the second one, sharing the same home, must
            // read it back.
            using (var plugin = new PluginProcess(home))
            {
                plugin.Appear();
                // Global settings arriving within 500 ms of the previous ones are dropped.
                Thread.Sleep(600);
                // sgp_1 is expected to become GlobalPort_1 with the global name Synth.
                plugin.Send(new JObject { ["event"] = "didReceiveSettings", ["action"] = Action, ["context"] = "GS1", ["device"] = "DEV1",
                    ["payload"] = new JObject { ["settings"] = new JObject { ["sgp_1"] = "Synth" } } });
                var stored = plugin.WaitFor(m => (string)m["event"] == "setGlobalSettings");
                Assert.Equal("Synth", (string)stored["payload"]["globalPorts"].First(p => (string)p["InternalName"] == "GlobalPort_1")["GlobalName"]);
                // The plugin asks for what it stored and writes that to its backup file.
                string backup = Path.Combine(home, "Library", "Application Support", "se.torrenia.midi.sdPlugin", "StreamDeckMidiGlobalSettings.json");
                // SpinUntil polls for up to 10 s, because the backup is written after the plugin
                // reads its stored settings back.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(backup) && File.ReadAllText(backup).Contains("\"GlobalName\":\"Synth\""), 10000));
                Assert.Equal(0, plugin.CloseAndWaitForExit());
            }

            // A new host that has no global settings: the plugin falls back to its backup file.
            using (var plugin = new PluginProcess(home))
            {
                plugin.Appear();
                plugin.Send(PropertyInspectorPresent);
                // The new PluginProcess starts with empty global settings, so "Synth" can only
                // come from the backup file.
                plugin.WaitFor(m => (string)m["event"] == "sendToPropertyInspector" && (string)m["payload"]?["sgp_1"] == "Synth");
                plugin.CloseAndWaitForExit();
            }
        }

        [Fact]
        public void SettingsChangedBeforeTheGlobalSettingsArriveAreStored()
        {
            using var plugin = new PluginProcess(NewHome());
            // Sent with the appearance, this reaches the action before the global settings (and the background script slots) do.
            plugin.Appear(new JObject { ["event"] = "didReceiveSettings", ["action"] = Action, ["context"] = "GS1", ["device"] = "DEV1",
                ["payload"] = new JObject { ["settings"] = new JObject { ["sgp_1"] = "Synth" } } });
            plugin.WaitFor(m => (string)m["event"] == "setSettings" && (string)m["payload"]?["sgp_1"] == "Synth");
            plugin.CloseAndWaitForExit();
        }

        [Fact]
        public void MidiStateSavingTurnedOnInTheActionOrTheUserSettingsFileStartsInThatSession()
        {
            // Case one: the first action is the background script, and saving is turned on by the
            // settings sent afterwards.
            AssertMidiStateSaved(NewHome(), Appearing("backgroundscript", "GS1", new JObject(), 0), Settings(new JObject { ["rs_1"] = true, ["rs_2"] = "1", ["rs_3"] = "5" }));

            // The user settings file is taken over when a MIDI dial is the first action.
            string home = NewHome();
            Directory.CreateDirectory(Path.Combine(home, "Documents", "TorreNia"));
            File.WriteAllText(Path.Combine(home, "Documents", "TorreNia", "StreamDeckMidiUserSettings.xml"), """<Settings><MidiState RestoreAtStart="true" SaveInterval="1" MaxAge="5"/></Settings>""");
            // Case two: the first action is a dial placed in column 1, and no further settings are
            // sent.
            AssertMidiStateSaved(home, Appearing("dial", "D1", new JObject(), 1));
        }

        // After the first action (and the first global settings), a key listens on Synth, which gets CC 40 until the plugin has saved the MIDI state.
        static void AssertMidiStateSaved(string home, JObject first, JObject then = null)
        {
            // The home folder is also VIRTUAL_MIDI_DIR for the plugin, so this creates the Synth
            // port.
            File.WriteAllText(Path.Combine(home, "Synth.port"), "");
            using var plugin = new PluginProcess(home);
            plugin.Send(first);
            // The first action makes the plugin ask for global settings; the 600 ms wait keeps the
            // following settings from being dropped as too soon.
            plugin.WaitFor(m => (string)m["event"] == "getGlobalSettings");
            Thread.Sleep(600);
            if (then != null)
                plugin.Send(then);
            // A Push key set up for CC 40 with value 100, listening and sending on Synth, in
            // column 2.
            plugin.Send(Appearing("genericmidi", "CC", new JObject { ["smi"] = "Synth", ["smo"] = "Synth", ["g02"] = "Push", ["g04"] = "CC", ["g45"] = "40", ["g08"] = "100" }, 2));
            string state = Path.Combine(home, "Library", "Application Support", "se.torrenia.midi.sdPlugin", "StreamDeckMidiState.json");
            // Feeds "B0 28 70" (CC 0x28 = 40, value 0x70) every 300 ms until the state file
            // appears, so an early line read before the key listens isn't the only one sent.
            Assert.True(SpinWait.SpinUntil(() => { File.AppendAllText(Path.Combine(home, "Synth.in"), "B0 28 70\n"); Thread.Sleep(300); return File.Exists(state); }, 10000));
            plugin.CloseAndWaitForExit();
        }

        [Fact]
        public void MackieDevicesAndDialDesignsSetGloballyReachTheActionsPlaced()
        {
            string home = NewHome();
            foreach (string port in new[] { "MainA", "ExtB", "MainC" })
                File.WriteAllText(Path.Combine(home, port + ".port"), "");
            using var plugin = new PluginProcess(home);
            plugin.Appear();
            // Once the first global settings have been taken in.
            Thread.Sleep(600);
            // Global device 1 uses MainA for input and output, and device 2 uses ExtB.
            plugin.Send(Settings(new JObject { ["smi_1"] = "MainA", ["smo_1"] = "MainA", ["smi_2"] = "ExtB", ["smo_2"] = "ExtB" }));
            plugin.WaitFor(m => (string)m["event"] == "setGlobalSettings");
            for (int n = 1; n <= 2; n++)
                plugin.Send(Appearing("mcu", $"K{n}", new JObject { ["sly"] = "Generic.xml", ["sA"] = "Transport", ["sF"] = "TRA.Play", ["sdn"] = n.ToString() }, n));
            // A new 4-channel dial gives items 2-4 the designs of item 1.
            plugin.Send(Appearing("multimcu", "M", new JObject(), 3));
            var dial = plugin.WaitFor(m => (string)m["event"] == "setSettings" && (string)m["context"] == "M")["payload"];
            // Item 1's two design settings must be filled in before they are compared with items 2
            // to 4.
            Assert.DoesNotContain("", new[] { (string)dial["a7s_1"], (string)dial["b3s_1"] });
            for (int i = 2; i <= 4; i++)
                Assert.Equal(((string)dial["a7s_1"], (string)dial["b3s_1"]), ((string)dial[$"a7s_{i}"], (string)dial[$"b3s_{i}"]));

            // Waits for a setSettings message from the given context whose output port equals the
            // one given.
            void PortOf(string key, string port) => plugin.WaitFor(m => (string)m["event"] == "setSettings" && (string)m["context"] == key && (string)m["payload"]["smo"] == port);
            // The drop is expected to swap devices 1 and 2: K1 moves to ExtB and K2 to MainA.
            plugin.Send(new JObject { ["event"] = "sendToPlugin", ["action"] = Action, ["context"] = "GS1", ["payload"] = new JObject { ["Drop"] = "dev2>dev1" } });
            PortOf("K1", "ExtB");
            PortOf("K2", "MainA");
            // Changing device 2's ports to MainC moves K2, which is set to device 2.
            plugin.Send(Settings(new JObject { ["smi_2"] = "MainC", ["smo_2"] = "MainC" }));
            PortOf("K2", "MainC");
            plugin.Send(new JObject { ["event"] = "keyDown", ["action"] = "se.torrenia.midi.mcu", ["context"] = "K2", ["device"] = "DEV1", ["payload"] = new JObject { ["settings"] = new JObject(), ["state"] = 0, ["isInMultiAction"] = false } });
            // Pressing K2 must write its switch note to MainC.out, which shows the key now sends
            // on the reassigned port.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(home, "MainC.out")) && File.ReadAllText(Path.Combine(home, "MainC.out")).Contains("90 5E 7F"), 5000));
            plugin.CloseAndWaitForExit();
        }

        [Fact]
        public void WatchedFileReportsChangesAndDeletionToItsListeners()
        {
            string path = Path.Combine(NewHome(), "steps.txt");
            using var file = new TSFile(path, true, true, true);
            var events = new System.Collections.Concurrent.BlockingCollection<(WatcherChangeTypes, bool, string)>();
            // The handler reads IsFound and FileContent at the moment each event fires.
            file.FileChangedEvent += (ct, p, old) => events.Add((ct, file.IsFound, file.FileContent));
            Assert.False(file.IsFound);

            File.WriteAllText(path, "one");
            // The first event is Created, with the file already found.
            Assert.True(events.TryTake(out var created, 5000));
            Assert.Equal((WatcherChangeTypes.Created, true), (created.Item1, created.Item2));
            // Drains further events, waiting up to 1 s for each, until one shows the content
            // "one"; FileSystemWatcher can raise several Changed events for one write.
            while (events.TryTake(out var more, 1000) && more.Item3 != "one") { }
            Assert.Equal("one", file.FileContent);

            File.Delete(path);
            (WatcherChangeTypes, bool, string) deleted;
            // Skips any leftover Changed events until Deleted arrives.
            do Assert.True(events.TryTake(out deleted, 5000)); while (deleted.Item1 != WatcherChangeTypes.Deleted);
            Assert.False(deleted.Item2);
            // After deletion the file is no longer found and its content is null.
            Assert.Null(deleted.Item3);
        }

        const string Action = "se.torrenia.midi.backgroundscript";
        /// <summary>
        /// Sending this makes the plugin push property inspector data for GS1.
        /// </summary>
        static readonly JObject PropertyInspectorPresent = new JObject { ["event"] = "sendToPlugin", ["action"] = Action, ["context"] = "GS1",
            ["payload"] = new JObject { ["property_inspector"] = "propertyInspectorPresent" } };

        static JObject Settings(JObject settings) => new JObject { ["event"] = "didReceiveSettings", ["action"] = Action, ["context"] = "GS1", ["device"] = "DEV1",
            ["payload"] = new JObject { ["settings"] = settings } };

        /// <summary>
        /// The column in coordinates places each action on its own key of the device.
        /// </summary>
        static JObject Appearing(string action, string context, JObject settings, int column) => new JObject { ["event"] = "willAppear", ["action"] = "se.torrenia.midi." + action,
            ["context"] = context, ["device"] = "DEV1", ["payload"] = new JObject { ["settings"] = settings, ["coordinates"] = new JObject { ["column"] = column, ["row"] = 0 }, ["state"] = 0, ["isInMultiAction"] = false } };

        static string NewHome()
        {
            // CreateTempSubdirectory adds a random suffix to the prefix, so each call gets a new
            // home folder.
            string home = Directory.CreateTempSubdirectory("plugin-home-").FullName;
            // Documents is created up front; the user-settings test writes its file beneath it.
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            return home;
        }

        sealed class PluginProcess : IDisposable
        {
            readonly Process process;
            readonly WebSocket socket;
            /// <summary>
            /// Filled by ReceiveLoop and marked complete when the socket ends; seen keeps messages
            /// that WaitFor took but didn't match, so later calls can still find them.
            /// </summary>
            readonly System.Collections.Concurrent.BlockingCollection<JObject> received = new();
            readonly List<JObject> seen = new();
            /// <summary>
            /// Starts empty, matching a host that has nothing stored.
            /// </summary>
            JObject globalSettings = new JObject();
            public JObject Registration { get; }

            public PluginProcess(string home)
            {
                string folder = PluginFolder();
                // The plugin connects back to this listener on the port passed as -port.
                var listener = TestHost.Listen(out int port);

                var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var a in new[] { Path.Combine(folder, "StreamDeckMidi.dll"), "-port", port.ToString(), "-pluginUUID", "TESTPLUGIN", "-registerEvent", "registerPlugin",
                    "-info", """{"plugin":{"uuid":"se.torrenia.midi","version":"1.0.0"},"devices":[{"id":"DEV1","name":"Keypad","size":{"columns":5,"rows":3},"type":0}]}""" })
                    psi.ArgumentList.Add(a);
                // Redirecting HOME places the plugin's Documents and Library folders inside the
                // test folder.
                psi.Environment["HOME"] = home;
                psi.Environment["VIRTUAL_MIDI_DIR"] = home;
                process = Process.Start(psi);
                // Both output streams are read and thrown away so the child process can't block on
                // a full pipe.
                process.OutputDataReceived += (_, _) => { };
                process.ErrorDataReceived += (_, _) => { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // Blocks for up to 30 s until the plugin connects, then accepts the WebSocket
                // upgrade.
                socket = listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result.AcceptWebSocketAsync(null).Result.WebSocket;
                new Thread(ReceiveLoop) { IsBackground = true }.Start();
                // The constructor only returns after the registerPlugin message has arrived.
                Registration = WaitFor(m => (string)m["event"] == "registerPlugin");
            }

            static string PluginFolder()
            {
                // Walks up from the test binaries' folder to the first parent holding the built
                // plugin; throws if none does.
                for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                {
                    string folder = Path.Combine(dir.FullName, "out", "se.torrenia.midi.sdPlugin");
                    if (File.Exists(Path.Combine(folder, "StreamDeckMidi.dll")))
                        return folder;
                }
                throw new FileNotFoundException("the built plugin folder out/se.torrenia.midi.sdPlugin");
            }

            void ReceiveLoop()
            {
                // A 1 MiB receive buffer.
                var buffer = new byte[1 << 20];
                try
                {
                    // Loops while Receive yields a JSON object; anything else, or an exception,
                    // ends the loop.
                    while (TestHost.Receive(socket, buffer) is JObject msg)
                    {
                        // Like the host, this keeps what the plugin stores (nothing at first) and answers requests with it.
                        if ((string)msg["event"] == "setGlobalSettings")
                            globalSettings = (JObject)msg["payload"];
                        if ((string)msg["event"] == "getGlobalSettings")
                            Send(new JObject { ["event"] = "didReceiveGlobalSettings", ["payload"] = new JObject { ["settings"] = globalSettings.DeepClone() } });
                        received.Add(msg);
                    }
                }
                catch (Exception) { }
                // Once adding is complete, a pending TryTake in WaitFor returns false at once
                // instead of waiting out its timeout.
                received.CompleteAdding();
            }

            public void Send(JObject message)
            {
                // The lock keeps sends from the test thread and from ReceiveLoop apart, because a
                // WebSocket allows only one send at a time.
                lock (socket)
                    socket.SendAsync(Encoding.UTF8.GetBytes(message.ToString(Formatting.None)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }

            public void Appear(JObject then = null)
            {
                Send(new JObject { ["event"] = "willAppear", ["action"] = Action, ["context"] = "GS1", ["device"] = "DEV1",
                    ["payload"] = new JObject { ["settings"] = new JObject(), ["coordinates"] = new JObject { ["column"] = 0, ["row"] = 0 }, ["state"] = 0, ["isInMultiAction"] = false, ["controller"] = "Keypad" } });
                if (then != null)
                    Send(then);
                // By the time this returns, ReceiveLoop has already answered that request with the
                // stored global settings.
                WaitFor(m => (string)m["event"] == "getGlobalSettings");
            }

            public JObject WaitFor(Func<JObject, bool> match)
            {
                // Leftover messages are searched first, then new ones until 30 s have passed.
                var found = seen.FirstOrDefault(match);
                var until = DateTime.Now.AddSeconds(30);
                // The remaining time is clamped at zero, so TryTake never gets a negative timeout.
                while (found == null && received.TryTake(out var msg, until - DateTime.Now > TimeSpan.Zero ? until - DateTime.Now : TimeSpan.Zero))
                {
                    seen.Add(msg);
                    if (match(msg))
                        found = msg;
                }
                Assert.True(found != null, "message not received; got: " + string.Join(", ", seen.Select(m => (string)m["event"])));
                // Removed so the same message can't satisfy a later WaitFor.
                seen.Remove(found);
                return found;
            }

            public int CloseAndWaitForExit()
            {
                lock (socket)
                    socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "host closing", CancellationToken.None).Wait(5000);
                Assert.True(process.WaitForExit(20000), "the plugin did not exit after the host closed");
                return process.ExitCode;
            }

            public void Dispose()
            {
                // Kill(true) also ends any child processes of the plugin.
                if (!process.HasExited)
                    process.Kill(true);
                process.Dispose();
            }
        }
    }
}
