/*
 * Tests the code that draws key and dial images, sets titles and states, and sends dial feedback,
 * with the host app played inside the test process. DisplayTestHost starts SDWrapper on a
 * background thread and completes its WebSocket handshake by hand over a raw TCP socket. It then
 * queues every JSON message the plugin sends. A test makes keys appear with willAppear and takes
 * each key's SDConnection from DisplayTestAction.Connections. It drives throttlers and dial
 * classes with that connection, then reads the resulting messages back through Next, decoding
 * data-URI images to check single pixels. The last three tests call static helpers directly,
 * without a host.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using BarRaider.SdTools;
using DisplayController.Button;
using DisplayController.Data;
using DisplayController.Dial;
using DisplayController.Dial.LayoutItems;
using ImageCacheController2;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Throttler;
using Xunit;

namespace Tests;

/// <summary>A key action of the test plugin: it only hands its connection to the test.</summary>
[PluginActionId("tests.display.key")]
public class DisplayTestAction : KeypadBase
{
	/// <summary>
	/// Filled by the constructor as the plugin creates each key and keyed by context, so a test can
	/// fetch the SDConnection the plugin itself built. It is static and concurrent because the
	/// plugin thread writes it while the test thread reads it.
	/// </summary>
	public static readonly ConcurrentDictionary<string, SDConnection> Connections = new();
	public DisplayTestAction(SDConnection connection, InitialPayload payload) : base(connection, payload) { Connections[connection.ContextId] = connection; }
	public override void KeyPressed(KeyPayload payload) { }
	public override void KeyReleased(KeyPayload payload) { }
	public override void ReceivedSettings(ReceivedSettingsPayload payload) { }
	public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload) { }
	public override void OnTick() { }
}

/// <summary>Plays the host app on 127.0.0.1: runs SDWrapper against its socket and collects what the plugin sends.</summary>
sealed class DisplayTestHost : IDisposable
{
	/// <summary>
	/// Port 0 lets the OS pick a free loopback port; the constructor reads the chosen number back
	/// from LocalEndpoint and hands it to the plugin.
	/// </summary>
	private readonly TcpListener listener = new(IPAddress.Loopback, 0);
	/// <summary>
	/// The receive task adds each complete message here and Next drains it; the blocking take is
	/// what lets Next wait for a message that is still on its way.
	/// </summary>
	private readonly BlockingCollection<JObject> received = new();
	private readonly Thread plugin;
	private readonly WebSocket ws;

	public DisplayTestHost()
	{
		// The listener must be started before its port is read and passed to the plugin, or the
		// plugin's connect would find nothing listening.
		listener.Start();
		string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
		string info = """{"plugin":{"version":"1.0"},"devices":[{"id":"DEV1","type":0,"size":{"columns":5,"rows":3}}]}""";
		// SDWrapper.Run gets the command-line arguments the host app would pass, including the
		// device list in the info JSON. The background thread keeps a still-running plugin from
		// holding the test process open.
		plugin = new Thread(() => SDWrapper.Run(["-port", port, "-pluginUUID", "TESTUUID", "-registerEvent", "registerPlugin", "-info", info])) { IsBackground = true };
		plugin.Start();
		// Blocks until the plugin connects; the plugin thread has to be started first or this wait
		// never ends.
		var stream = listener.AcceptTcpClient().GetStream();
		var request = new StringBuilder();
		var buffer = new byte[4096];
		// The HTTP upgrade request can arrive over several reads, so bytes are gathered until the
		// blank line that ends its headers.
		while (!request.ToString().Contains("\r\n\r\n"))
			request.Append(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer)));
		// Finds the header line case-insensitively, cuts off the 18 characters of
		// "Sec-WebSocket-Key:" and trims the spaces.
		string key = request.ToString().Split("\r\n").First(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))[18..].Trim();
		// The accept value is the Base64 SHA-1 of the client's key joined with the fixed GUID that
		// the WebSocket handshake defines; a client that gets a different value drops the
		// connection.
		string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
		stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
		// After the 101 reply the same stream carries WebSocket frames; true makes this end act as
		// the server side.
		ws = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
		// Runs for the life of the socket and reassembles messages split over several frames in
		// one MemoryStream. It reuses the handshake buffer, which is free because the handshake
		// loop has already finished.
		Task.Run(async () =>
		{
			var message = new MemoryStream();
			while (ws.State == WebSocketState.Open)
			{
				var result = await ws.ReceiveAsync(buffer, CancellationToken.None);
				if (result.MessageType == WebSocketMessageType.Close)
					break;
				message.Write(buffer, 0, result.Count);
				if (result.EndOfMessage)
				{
					received.Add(JObject.Parse(Encoding.UTF8.GetString(message.ToArray())));
					// Emptying the stream keeps the next message from starting with this one's
					// bytes.
					message.SetLength(0);
				}
			}
		});
		// The constructor returns only after the registration message, so each test starts against
		// a registered plugin; any other first message fails the test here.
		Assert.Equal("registerPlugin", (string)Next()["event"]);
	}

	public SDConnection Appear(string context)
	{
		// Mirrors the host's willAppear for the test action's UUID on DEV1, with empty settings.
		var message = new JObject { ["event"] = "willAppear", ["action"] = "tests.display.key", ["context"] = context, ["device"] = "DEV1", ["payload"] = new JObject { ["settings"] = new JObject() } };
		ws.SendAsync(Encoding.UTF8.GetBytes(message.ToString()), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
		// Waits up to 5 s for DisplayTestAction's constructor to record the context; if it never
		// does, the indexer below throws KeyNotFoundException.
		SpinWait.SpinUntil(() => DisplayTestAction.Connections.ContainsKey(context), 5000);
		return DisplayTestAction.Connections[context];
	}

	/// <summary>
	/// Messages of other events taken on the way are thrown away, so a test must ask for events in
	/// the order they arrive. Each take waits at most 5 s before the TimeoutException.
	/// </summary>
	public JObject Next(string evt = null)
	{
		while (received.TryTake(out JObject message, 5000))
			if (evt == null || (string)message["event"] == evt)
				return message;
		throw new TimeoutException("nothing sent: " + evt);
	}

	public void Dispose()
	{
		// Closing the output lets the plugin see the close and leave Run, so the join can end;
		// both waits are capped at 5 s.
		ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(5000);
		plugin.Join(5000);
		listener.Stop();
	}
}

public class DisplayTests : IDisposable
{
	/// <summary>
	/// xUnit builds a fresh instance for each test, so each test gets its own folder.
	/// </summary>
	private readonly string dir = Directory.CreateTempSubdirectory("displaytests-").FullName;

	public void Dispose() => Directory.Delete(dir, true);

	/// <summary>
	/// Writes a solid-colour PNG of the given size into the test folder and returns its path, the
	/// form in which the configuration items take their images.
	/// </summary>
	private string Png(string name, int width, int height, SKColor color)
	{
		string path = Path.Combine(dir, name);
		using var bmp = new SKBitmap(width, height);
		bmp.Erase(color);
		using (var file = File.Create(path))
			bmp.Encode(file, SKEncodedImageFormat.Png, 100);
		return path;
	}

	/// <summary>
	/// Cuts everything up to the first comma, such as the "data:image/png;base64," prefix, and
	/// decodes the rest as an image.
	/// </summary>
	private static SKBitmap Decode(string dataUri) => SKBitmap.Decode(Convert.FromBase64String(dataUri[(dataUri.IndexOf(',') + 1)..]));

	[Fact]
	public void FaderAndVPotKeysAreDrawnForTheirValueAndReachTheHostThroughTheThrottlers()
	{
		using var host = new DisplayTestHost();
		var faderKey = host.Appear("fader");
		var vpotKey = host.Appear("vpot");

		// Vertical single fader at 75%: a 20 px handle on a 144 px key has its top at 144 - 93 - 20 = 31.
		var faderCfg = new Button_Fader_ConfigurationItem { IsVertical = true, BackgroundImage = Png("bg.png", 144, 144, new SKColor(0x20, 0x20, 0x20)), HandleImage = Png("handle.png", 144, 20, SKColors.White) };
		// GetButtonFaderImage renders the bitmap; the throttler sends it to the host as setImage
		// for the fader context.
		new ImageThrottler(faderKey, "0,0").SetImage(Button_Fader_ImageController.GetButtonFaderImage("fader", "0,0", faderCfg, new Button_Fader_StateItem { PositionPercent = 75 }));
		// V-Pot of Volume type at 50%: the ring shows from 135 to 270 degrees (lower left round to the top).
		var vpotCfg = new Button_VPot_ConfigurationItem { RingImage = Png("ring.png", 144, 144, SKColors.Red), PotType = VPotItem.eType.Volume, MaxAngle = 135, MinWidth = 5 };
		new ImageThrottler(vpotKey, "0,1").SetImage(Button_VPot_ImageController.GetImage("vpot", "0,1", vpotCfg, new Button_VPot_StateItem { PositionPercent = 50 }));

		// The two setImage messages are keyed by context, so the checks do not depend on which
		// throttler's message arrives first.
		var images = new[] { host.Next("setImage"), host.Next("setImage") }.ToDictionary(m => (string)m["context"], m => Decode((string)m["payload"]["image"]));
		// Row 40 lies inside the handle rows 31 to 50; rows 100 and 25 lie below and above it and
		// show the dark background.
		Assert.Equal(SKColors.White, images["fader"].GetPixel(72, 40));
		Assert.Equal(new SKColor(0x20, 0x20, 0x20), images["fader"].GetPixel(72, 100));
		Assert.Equal(new SKColor(0x20, 0x20, 0x20), images["fader"].GetPixel(72, 25));
		// With an all-red ring image, red marks drawn ring. Left centre and upper left lie within
		// 135 to 270 degrees; right centre and bottom centre lie outside that range and stay
		// white.
		Assert.Equal(SKColors.Red, images["vpot"].GetPixel(15, 72));
		Assert.Equal(SKColors.Red, images["vpot"].GetPixel(50, 15));
		Assert.Equal(SKColors.White, images["vpot"].GetPixel(130, 72));
		Assert.Equal(SKColors.White, images["vpot"].GetPixel(72, 130));

		// The title text reaches setTitle unchanged.
		new TitleThrottler(faderKey, "0,0").SetTitle("-6.0 dB");
		Assert.Equal("-6.0 dB", (string)host.Next("setTitle")["payload"]["title"]);
		// SetState(true) is expected as state 1 for the vpot context.
		var stateThrottler = new StateThrottler(vpotKey, "0,1");
		stateThrottler.SetState(true);
		var state = host.Next("setState");
		Assert.Equal(("vpot", 1), ((string)state["context"], (int)state["payload"]["state"]));
		// A forced state is sent again even when it is the one shown.
		stateThrottler.SetState(true, true);
		Assert.Equal(1, (int)host.Next("setState")["payload"]["state"]);
	}

	[Fact]
	public void ImageThrottlerSendsOnlyTheNewestImageAtTheKeysFrameRate()
	{
		using var host = new DisplayTestHost();
		var key = host.Appear("rate");
		// Throttle settings are static, so the mode is saved and both values are reset in finally
		// to keep later tests unaffected.
		var mode = Throttle.ThrottleMode;
		Throttle.ThrottleMode = Throttle.eThrottleMode.Framerate;
		Throttle.FPSPerButton = 5;
		try
		{
			var throttler = new ImageThrottler(key, "0,0");
			// SVG text goes out as the image string unchanged, which lets the checks compare
			// strings instead of pixels.
			string Svg(string color) => $"<svg xmlns=\"http://www.w3.org/2000/svg\"><rect fill=\"{color}\"/></svg>";
			var start = DateTime.UtcNow;
			// The first image of a fresh throttler is sent without waiting for a frame slot.
			throttler.SetImageString(Svg("red"));
			Assert.Equal(Svg("red"), (string)host.Next("setImage")["payload"]["image"]);
			// Green is replaced by blue while the throttler waits for the next slot, so green is
			// never sent.
			throttler.SetImageString(Svg("green"));
			throttler.SetImageString(Svg("blue"));
			Assert.Equal(Svg("blue"), (string)host.Next("setImage")["payload"]["image"]);
			// 5 frames a second: the second image goes out one 200 ms slot after the first.
			Assert.True((DateTime.UtcNow - start).TotalMilliseconds >= 190);
			// Asking for the shown image again drops a reset queued before it.
			throttler.SetImageString(null);
			// Blue is already what the key shows, so the queued null is dropped and neither call
			// sends anything.
			throttler.SetImageString(Svg("blue"));
			Thread.Sleep(400);
			throttler.SetImageString(Svg("red"));
			// Next without a filter takes whatever comes first; getting red shows that nothing
			// went out for the null and blue calls during the 400 ms pause.
			Assert.Equal(Svg("red"), (string)host.Next()["payload"]["image"]);
		}
		finally
		{
			Throttle.ThrottleMode = mode;
			// Set back to 1000 frames a second, not to a saved value.
			Throttle.FPSPerButton = 1000;
		}
	}

	[Fact]
	public void DialsSendTheirFeedbackForTheValue()
	{
		using var host = new DisplayTestHost();
		var dial = host.Appear("dial");
		// Empty layout list passed to every Show below.
		var noLayout = new List<LayoutObject>();

		// Horizontal dial fader (190 x 50) at 50%: a 20 px handle travels 170 px, so it starts at x 85.
		var faderCfg = new Dial_FaderConfigurationItem { BackgroundImage_Dial = Png("dialbg.png", 190, 50, SKColors.Black), HandleImage_Dial = Png("dialhandle.png", 20, 50, SKColors.White) };
		// Show sends setFeedbackLayout before setFeedback, the order in which the next two Next
		// calls take them.
		new Dial_Fader(dial, "0,0").Show(faderCfg, new Dial_FaderStateItem { PositionPercent = 50, ValueText = "-10 dB" }, false, false, null, noLayout);
		Assert.EndsWith("ts_fader.json", (string)host.Next("setFeedbackLayout")["payload"]["layout"]);
		var faderFeedback = (JObject)host.Next("setFeedback")["payload"];
		Assert.Equal("-10 dB", (string)faderFeedback["l_toptext_full_width"]["value"]);
		// The handle covers x 85 to 104 on the middle row: 84 and 106 show the black background,
		// 86 and 104 the white handle.
		using (var fader = Decode((string)faderFeedback["l_fader"]["value"]))
			Assert.Equal((SKColors.Black, SKColors.White, SKColors.White, SKColors.Black), (fader.GetPixel(84, 25), fader.GetPixel(86, 25), fader.GetPixel(104, 25), fader.GetPixel(106, 25)));

		// Vertical dial fader (50 x 100) with its VU at 40%: the meter fills the lower 40 px and the front VU picture is drawn over it.
		var verticalItem = new FaderItem { BackgroundImage_Dial = Png("vbg.png", 50, 100, SKColors.Black), VUImage_Dial = Png("vu.png", 50, 100, SKColors.Green), VUImage_DialFront = Png("vufront.png", 50, 100, SKColors.Blue) };
		// On a 100 px tall image, 40% fills rows 60 to 99. Row 80 shows the blue front picture
		// drawn over the green meter; row 50 shows the black background.
		using (var vertical = StreamDeck_Midi.ImageController.GetVerticalDialFaderImage("dial", "0,0", verticalItem, new StreamDeck_Midi.DialShowStatus { VUValue = 40 }, 50))
			Assert.Equal((SKColors.Black, SKColors.Blue), (vertical.GetPixel(25, 50), vertical.GetPixel(25, 80)));

		var vpotCfg = new Dial_VPotConfigurationItem { IsFullVPot = true, MaxAngle = 135, MinWidth = 5, RingImage = Png("dialring.png", 144, 144, SKColors.Red), PotType = VPotItem.eType.Pan };
		new Dial_VPot(dial, "0,0").Show(vpotCfg, new Dial_VPotStateItem { PositionPercent = 100, ValueText = "R100" }, false, false, null, noLayout);
		var vpot = (JObject)host.Next("setFeedback")["payload"];
		// Pan at 100% draws the red ring on the right at x 130 and leaves x 15 on the left fully
		// transparent.
		using (var ring = Decode((string)vpot["l_vpot_full_size"]["value"]))
			Assert.Equal((SKColors.Red, (byte)0), (ring.GetPixel(130, 60), ring.GetPixel(15, 60).Alpha));
		Assert.Equal("R100", (string)vpot["l_text_beside_full_vpot"]["value"]);

		var vuCfg = new Dial_VUConfigurationItem { BackgroundImage = Png("vubg.png", 200, 100, SKColors.Black), NeedleImage = Png("needle.png", 200, 100, SKColors.Transparent), MinAngle = -50, MaxAngle = 50 };
		// The bar and the value text both carry RotateValue 64 rather than Percent 60, and the
		// full view arrives as a PNG data URI.
		new Dial_VU(dial, "0,0").Show(vuCfg, new Dial_VUStateItem { Percent = 60, RotateValue = 64, ShowBar = true, ShowValue = true }, false, false);
		var vu = (JObject)host.Next("setFeedback")["payload"];
		Assert.Equal(("64", "64", true), ((string)vu["l_bar"]["value"], (string)vu["l_valuetext"]["value"], vu["l_fullview"]["value"].ToString().StartsWith("data:image/png;base64,")));

		// MainBarPercent 42.6 is rounded to 43 for the bar, while the row text keeps "42.6 %" as
		// given.
		new Dial_Bar(dial, "0,0").Show(new Dial_BarConfigurationItem(), new Dial_BarStateItem { MainBar_Show = true, MainBarPercent = 42.6f, ValueText = "42.6 %" }, false, false, null, noLayout);
		var bar = (JObject)host.Next("setFeedback")["payload"];
		Assert.Equal(("43", "42.6 %"), ((string)bar["l_bar_main_vol"]["value"], (string)bar["l_row2text_below_toptext"]["value"]));

		// Text with an apostrophe is shown as it is, and a layout reset sends the layout again though nothing else changed.
		var again = new Dial_Fader(dial, "0,0");
		var quoted = new Dial_FaderStateItem { PositionPercent = 50, ValueText = "Don't" };
		// A new instance sends its layout first, which the next Next call takes and ignores.
		again.Show(faderCfg, quoted, false, false, null, noLayout);
		host.Next("setFeedbackLayout");
		Assert.Equal("Don't", (string)host.Next("setFeedback")["payload"]["l_toptext_full_width"]["value"]);
		// The fourth argument set to true asks for a layout reset, so setFeedbackLayout comes
		// again with the same layout file.
		again.Show(faderCfg, quoted, false, true, null, noLayout);
		Assert.EndsWith("ts_fader.json", (string)host.Next("setFeedbackLayout")["payload"]["layout"]);
	}

	[Fact]
	public void ColoursAreParsedFromTheSettingsStrings()
	{
		// RGBA puts alpha last and ARGB puts it first, so "#FF2D2D80" and "#80FF2D2D" give the
		// same colour. Six digits give an opaque colour, with or without the "#", and an empty or
		// unreadable string yields Transparent.
		Assert.Equal(new SKColor(0xFF, 0x2D, 0x2D, 0x80), ImageController.GetColorFromRGBA("#FF2D2D80"));
		Assert.Equal(new SKColor(0xFF, 0x2D, 0x2D, 0x80), ImageController.GetColorFromARGB("#80FF2D2D"));
		Assert.Equal(new SKColor(0xDD, 0xDD, 0xDD), ImageController.GetColorFromARGB("dddddd"));
		Assert.Equal(new SKColor(0x00, 0x00, 0x00), ImageController.GetColorFromRGBA("#000000"));
		Assert.Equal(SKColors.Transparent, ImageController.GetColorFromARGB(""));
		Assert.Equal(SKColors.Transparent, ImageController.GetColorFromRGBA("#XYZ"));
	}

	[Fact]
	public void LayoutPropertyJsonIsBuiltForTheNamedPropertyOfTheItemType()
	{
		// The fragment uses single quotes and an unquoted number; JSON builds an object in which
		// value reads back as the integer 42.
		Assert.Equal("'value': 42", DisplayController.Dial.LayoutItems.Properties.layoutProperty.JSONString("bar", "value", "42"));
		Assert.Equal(42, (int)DisplayController.Dial.LayoutItems.Properties.layoutProperty.JSON("bar", "value", "42")["value"]);
	}

	[Fact]
	public void CachedImageIsLoadedAgainWhenItsFileChanges()
	{
		string path = Png("icon.png", 10, 10, SKColors.Red);
		// For an unchanged file, GetImageShared returns the same cached bitmap each time, while
		// GetImage returns a copy. Erasing the copy to blue leaves the shared bitmap red.
		var shared = ImageController.GetImageShared("ctx", "0,0", path);
		Assert.Same(shared, ImageController.GetImageShared("ctx", "0,0", path));
		using (var copy = ImageController.GetImage("ctx", "0,0", path))
		{
			copy.Erase(SKColors.Blue);
			Assert.Equal(SKColors.Red, ImageController.GetImageShared("ctx", "0,0", path).GetPixel(5, 5));
		}

		// The file is rewritten at 12 x 12 and its write time is moved 5 s ahead, so the cache
		// surely sees a timestamp different from the one it stored.
		Png("icon.png", 12, 12, SKColors.Green);
		File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(5));
		using (var reloaded = ImageController.GetImage("ctx", "0,0", path))
			Assert.Equal((12, SKColors.Green), (reloaded.Width, reloaded.GetPixel(5, 5)));

		// Once the file is gone, GetImage returns null.
		File.Delete(path);
		Assert.Null(ImageController.GetImage("ctx", "0,0", path));
	}
}
