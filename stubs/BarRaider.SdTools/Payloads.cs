// Stand-in for the host-connection SDK library (BarRaider.SdTools): payloads of the host's events, read from their JSON.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BarRaider.SdTools
{
	public class KeyCoordinates
	{
		public int Column { get; set; }
		public int Row { get; set; }
	}

	/// <summary>Common part of the per-action payloads ("settings", "coordinates").</summary>
	public class ActionPayload
	{
		public JObject Settings { get; set; } = new JObject();
		public KeyCoordinates Coordinates { get; set; }
	}

	public class KeyPayload : ActionPayload
	{
		public uint State { get; set; }
		public bool IsInMultiAction { get; set; }
	}

	public class ReceivedSettingsPayload : ActionPayload { }

	public class ReceivedGlobalSettingsPayload
	{
		public JObject Settings { get; set; } = new JObject();
	}

	/// <summary>The willAppear payload, plus the -info start data and the device id of the event.</summary>
	public class InitialPayload : ActionPayload
	{
		public uint State { get; set; }
		public bool IsInMultiAction { get; set; }
		[JsonIgnore] public StreamDeckInfo DeviceInfo { get; set; }
		[JsonIgnore] public string Device { get; set; }
	}

	/// <summary>The -info argument.</summary>
	public class StreamDeckInfo
	{
		public PluginInfo Plugin { get; set; }
		public List<StreamDeckDeviceInfo> Devices { get; set; } = new List<StreamDeckDeviceInfo>();
	}

	public class PluginInfo
	{
		public string Version { get; set; }
	}

	public enum DeviceType { StreamDeckClassic, StreamDeckMini, StreamDeckXL, StreamDeckMobile, CorsairGKeys, StreamDeckPedal, CorsairVoyager, StreamDeckPlus, SCUFController, StreamDeckNeo }

	public class DeviceSize
	{
		[JsonProperty("columns")] public int Cols { get; set; }
		public int Rows { get; set; }
		public override string ToString() => $"{Cols}x{Rows}";
	}

	public class StreamDeckDeviceInfo
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public DeviceType Type { get; set; }
		public DeviceSize Size { get; set; }
		public bool IsConnected { get; set; }
	}
}

namespace BarRaider.SdTools.Payloads
{
	public class DialRotatePayload : ActionPayload
	{
		public int Ticks { get; set; }
		[JsonProperty("pressed")] public bool IsDialPressed { get; set; }
	}

	public class DialPayload : ActionPayload { }

	public class TouchpadPressPayload : ActionPayload
	{
		[JsonProperty("tapPos")] public int[] TapPosition { get; set; }
	}
}
