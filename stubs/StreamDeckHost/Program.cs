// Stands in for the control-surface desktop app that hosts the plugin: it serves the plugin's WebSocket on
// 127.0.0.1, starts the plugin from its .sdPlugin folder, keeps the settings it stores, sends the events of a file
// and prints every message the plugin sends on one line.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length != 2 && !(args.Length == 4 && args[2] == "--png"))
{
	Console.Error.WriteLine("usage: StreamDeckHost <plugin.sdPlugin folder> <events file> [--png DIR]");
	return 2;
}
string folder = Path.GetFullPath(args[0]);
string[] lines = File.ReadAllLines(args[1]);
string pngDir = args.Length == 4 ? Directory.CreateDirectory(args[3]).FullName : null;
var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")));
var encoderActions = (manifest["Actions"]?.AsArray() ?? new JsonArray())
	.Where(a => a?["Controllers"]?.AsArray().Any(c => (string)c == "Encoder") == true)
	.Select(a => (string)a["UUID"]).ToHashSet();
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
string pluginUuid = Guid.NewGuid().ToString("N").ToUpperInvariant();
// The info is fixed here: application version 6.8.0 on platform linux, plugin uuid
// se.torrenia.midi, a 5 by 3 keypad DEV1 and a 4 by 2 dial device DEV2. The desktop app sends its
// own version, mac or windows as the platform, the UUID from the manifest and the devices actually
// connected.
string info = $$"""{"application":{"version":"6.8.0","platform":"linux","language":"en"},"plugin":{"uuid":"se.torrenia.midi","version":{{JsonValue.Create((string)manifest["Version"]).ToJsonString()}}},"devicePixelRatio":1,"devices":[{"id":"DEV1","name":"Keypad","size":{"columns":5,"rows":3},"type":0},{"id":"DEV2","name":"Dials","size":{"columns":4,"rows":2},"type":7}]}""";
var columns = new Dictionary<string, int> { ["DEV1"] = 5, ["DEV2"] = 4 };
var placed = new Dictionary<string, int> { ["DEV1"] = 0, ["DEV2"] = 0 };
var contexts = new Dictionary<string, Ctx>();
JsonNode globalSettings = new JsonObject();
int imageNr = 0;
WebSocket ws = null;
var sendLock = new SemaphoreSlim(1);

var temps = new List<string>();
string home = Directory.CreateTempSubdirectory("sdhost-home-").FullName;
temps.Add(home);
Directory.CreateDirectory(Path.Combine(home, "Documents"));
Directory.CreateDirectory(Path.Combine(home, "Music"));
string midiDir = Environment.GetEnvironmentVariable("VIRTUAL_MIDI_DIR");
if (string.IsNullOrEmpty(midiDir))
	temps.Add(midiDir = Directory.CreateTempSubdirectory("sdhost-midi-").FullName);

var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
int port = ((IPEndPoint)listener.LocalEndpoint).Port;
string exe = Path.Combine(folder, (string)manifest["CodePath"]);
string dll = exe.EndsWith(".dll") ? exe : exe + ".dll";
var psi = new ProcessStartInfo(File.Exists(dll) ? "dotnet" : exe) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
if (File.Exists(dll))
	psi.ArgumentList.Add(dll);
foreach (var a in new[] { "-port", port.ToString(), "-pluginUUID", pluginUuid, "-registerEvent", "registerPlugin", "-info", info })
	psi.ArgumentList.Add(a);
psi.Environment["HOME"] = home;
psi.Environment["VIRTUAL_MIDI_DIR"] = midiDir;

int exitCode = 1;
Process proc = null;
try
{
	proc = Process.Start(psi);
	proc.OutputDataReceived += (_, e) => { if (e.Data != null) Console.WriteLine("plugin| " + e.Data); };
	proc.ErrorDataReceived += (_, e) => { if (e.Data != null) Console.WriteLine("plugin| " + e.Data); };
	proc.BeginOutputReadLine();
	proc.BeginErrorReadLine();
	Console.WriteLine($"host: started {Path.GetFileName(File.Exists(dll) ? dll : exe)} on port {port}, HOME={home}, VIRTUAL_MIDI_DIR={midiDir}");
	var exited = proc.WaitForExitAsync();
	var accept = listener.AcceptTcpClientAsync();
	if (await Task.WhenAny(accept, exited, Task.Delay(30000)) != accept)
		throw new Exception("the plugin did not connect");
	ws = await Handshake(accept.Result.GetStream());
	var register = await Receive().WaitAsync(TimeSpan.FromSeconds(30));
	if ((string)register?["event"] != "registerPlugin" || (string)register["uuid"] != pluginUuid)
		throw new Exception("the plugin did not register: " + register?.ToJsonString());
	Print(register);
	var receiving = Task.Run(ReceiveLoop);

	for (int i = 0; i < lines.Length && !proc.HasExited; i++)
	{
		string line = lines[i].Trim();
		if (line.Length == 0 || line.StartsWith('#'))
			continue;
		if (line.StartsWith("wait "))
		{
			await Task.Delay(int.Parse(line[5..].Trim()));
			continue;
		}
		JsonObject ev;
		try { ev = JsonNode.Parse(line).AsObject(); }
		catch (Exception ex) { Console.WriteLine($"host: line {i + 1} skipped: {ex.Message}"); continue; }
		await Send(Fill(ev));
	}
	await Task.Delay(1000);
	Console.WriteLine("host: closing");
	await sendLock.WaitAsync();
	try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "host closing", new CancellationTokenSource(5000).Token); }
	catch (Exception ex) { Console.WriteLine("host: close failed: " + ex.Message); }
	await Task.WhenAny(receiving, Task.Delay(5000));
	if (await Task.WhenAny(exited, Task.Delay(20000)) != exited)
	{
		Console.WriteLine("host: the plugin did not exit in 20 s, killing it");
		proc.Kill(true);
		await proc.WaitForExitAsync();
	}
	exitCode = proc.ExitCode;
	Console.WriteLine($"host: plugin exited with code {exitCode}");
}
catch (Exception ex)
{
	Console.WriteLine("host: error: " + ex.Message);
	if (proc != null && !proc.HasExited)
	{
		proc.Kill(true);
		proc.WaitForExit();
	}
}
finally
{
	listener.Stop();
	foreach (var dir in temps)
		try { Directory.Delete(dir, true); } catch (Exception ex) { Console.WriteLine("host: " + ex.Message); }
}
return exitCode;

// Fills what an events line leaves out: action, device, coordinates and the stored settings of its context.
JsonObject Fill(JsonObject e)
{
	string ev = (string)e["event"], ctx = (string)e["context"];
	if (ctx == null)
	{
		if (ev == "didReceiveGlobalSettings")
		{
			var gp = (e["payload"] ??= new JsonObject()).AsObject();
			if (gp["settings"] != null)
				globalSettings = gp["settings"].DeepClone();
			else
				gp["settings"] = globalSettings.DeepClone();
		}
		return e;
	}
	if (!contexts.TryGetValue(ctx, out var c))
		contexts[ctx] = c = new Ctx();
	c.Action = (string)e["action"] ?? c.Action;
	c.Device = (string)e["device"] ?? c.Device ?? (encoderActions.Contains(c.Action ?? "") || ev is "dialRotate" or "dialDown" or "dialUp" or "touchTap" ? "DEV2" : "DEV1");
	// Positions are handed out per device in order of first use, filling rows left to right. With
	// 4 columns on DEV2, the third context gets column 2, row 0, and the fifth gets column 0, row
	// 1. The desktop app reports where each action actually sits.
	if (c.Coordinates == null)
	{
		int n = placed.TryGetValue(c.Device, out int p) ? p : 0;
		placed[c.Device] = n + 1;
		int cols = columns.GetValueOrDefault(c.Device, 5);
		c.Coordinates = new JsonObject { ["column"] = n % cols, ["row"] = n / cols };
	}
	if (c.Action != null)
		e["action"] ??= c.Action;
	e["device"] ??= c.Device;
	if (ev is "willAppear" or "willDisappear" or "keyDown" or "keyUp" or "dialRotate" or "dialDown" or "dialUp" or "touchTap" or "didReceiveSettings" or "titleParametersDidChange")
	{
		var pl = (e["payload"] ??= new JsonObject()).AsObject();
		if (pl["settings"] != null)
			c.Settings = pl["settings"].DeepClone();
		else
			pl["settings"] = c.Settings?.DeepClone() ?? new JsonObject();
		pl["coordinates"] ??= c.Coordinates.DeepClone();
		// This defaults to false for every event, whereas the desktop app sets it to true for an
		// action inside a multi action.
		pl["isInMultiAction"] ??= false;
		bool dial = c.Device == "DEV2";
		if (ev is "willAppear" or "willDisappear" or "dialRotate" or "dialDown" or "dialUp" or "touchTap")
			pl["controller"] ??= dial ? "Encoder" : "Keypad";
		if (!dial)
			pl["state"] ??= 0;
		if (ev == "dialRotate")
		{
			pl["ticks"] ??= 1;
			pl["pressed"] ??= false;
		}
		if (ev == "touchTap")
		{
			pl["tapPos"] ??= new JsonArray(0, 0);
			pl["hold"] ??= false;
		}
	}
	return e;
}

async Task ReceiveLoop()
{
	try
	{
		while (await Receive() is JsonObject msg)
		{
			try { await Handle(msg); }
			catch (Exception ex) { Console.WriteLine("host: could not handle a message: " + ex.Message); }
		}
	}
	catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or JsonException)
	{
		Console.WriteLine("host: receive ended: " + ex.Message);
	}
}

async Task Handle(JsonObject msg)
{
	string ev = (string)msg["event"], ctx = (string)msg["context"];
	if (ev == "setSettings" && ctx != null)
	{
		if (!contexts.TryGetValue(ctx, out var c))
			contexts[ctx] = c = new Ctx();
		// Settings live only in memory for this run and are lost when the host exits, whereas the
		// desktop app keeps them with the profile.
		c.Settings = msg["payload"]?.DeepClone();
	}
	else if (ev == "setGlobalSettings")
		globalSettings = msg["payload"]?.DeepClone() ?? new JsonObject();
	Print(msg);
	if (ev == "getSettings" && ctx != null)
		await Send(Fill(new JsonObject { ["event"] = "didReceiveSettings", ["context"] = ctx }));
	else if (ev == "getGlobalSettings")
		await Send(new JsonObject { ["event"] = "didReceiveGlobalSettings", ["payload"] = new JsonObject { ["settings"] = globalSettings.DeepClone() } });
}

void Print(JsonObject m)
{
	string ev = (string)m["event"], ctx = (string)m["context"] ?? (string)m["uuid"];
	if (ctx == pluginUuid)
		ctx = "plugin";
	var rest = m.DeepClone().AsObject();
	rest.Remove("event");
	rest.Remove("context");
	if (ev == "registerPlugin")
		rest.Remove("uuid");
	Shrink(rest, ctx);
	JsonNode shown = rest.Count == 1 && rest["payload"] != null ? rest["payload"] : rest;
	Console.WriteLine($"<- {ev}{(ctx != null ? " " + ctx : "")}{(shown is JsonObject { Count: 0 } ? "" : " " + shown.ToJsonString(json))}");
}

// Replaces data-URL images by their type, size and a short hash (and with --png saves PNGs).
void Shrink(JsonNode node, string ctx)
{
	if (node is not JsonObject o)
		return;
	foreach (var (key, value) in o.ToList())
	{
		if (value is JsonValue v && v.TryGetValue<string>(out var s) && s.StartsWith("data:image/") && s.IndexOf(',') is int comma and > 0)
		{
			string head = s[..comma], mime = head[5..].Split(';')[0];
			byte[] data = head.EndsWith(";base64") ? Convert.FromBase64String(s[(comma + 1)..]) : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(s[(comma + 1)..]));
			string hash = Convert.ToHexStringLower(SHA256.HashData(data))[..12];
			if (pngDir != null && mime == "image/png")
				File.WriteAllBytes(Path.Combine(pngDir, $"{++imageNr:D3}-{ctx}-{key}.png"), data);
			o[key] = $"{mime} {data.Length} bytes sha256:{hash}";
		}
		else
			Shrink(value, ctx);
	}
}

async Task Send(JsonObject m)
{
	string ctx = (string)m["context"];
	Console.WriteLine($"-> {m["event"]}{(ctx != null ? " " + ctx : "")}");
	await sendLock.WaitAsync();
	try { await ws.SendAsync(Encoding.UTF8.GetBytes(m.ToJsonString()), WebSocketMessageType.Text, true, default); }
	finally { sendLock.Release(); }
}

async Task<JsonObject> Receive()
{
	var buffer = new byte[65536];
	var ms = new MemoryStream();
	WebSocketReceiveResult r;
	do
	{
		r = await ws.ReceiveAsync(buffer, default);
		if (r.MessageType == WebSocketMessageType.Close)
			return null;
		ms.Write(buffer, 0, r.Count);
	} while (!r.EndOfMessage);
	return JsonNode.Parse(ms.ToArray())?.AsObject();
}

// A minimal server side of the WebSocket opening handshake (RFC 6455), then the framework's WebSocket on the stream.
static async Task<WebSocket> Handshake(NetworkStream s)
{
	var head = new List<byte>();
	var one = new byte[1];
	while (head.Count < 4 || head[^4] != '\r' || head[^3] != '\n' || head[^2] != '\r' || head[^1] != '\n')
	{
		if (await s.ReadAsync(one) == 0)
			throw new IOException("connection closed during the handshake");
		head.Add(one[0]);
	}
	string key = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n").Select(l => l.Split(':', 2))
		.First(p => p.Length == 2 && p[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))[1].Trim();
	string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
	await s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
	return WebSocket.CreateFromStream(s, new WebSocketCreationOptions { IsServer = true });
}

class Ctx
{
	public string Action, Device;
	public JsonNode Coordinates, Settings;
}
