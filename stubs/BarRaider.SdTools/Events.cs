// Stand-in for the host-connection SDK library (BarRaider.SdTools): the host events raised to the plugin, and the device list.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace BarRaider.SdTools.Wrappers
{
	public class SDEventReceivedEventArgs<T> : EventArgs
	{
		public T Event { get; }
		public SDEventReceivedEventArgs(T evt) { Event = evt; }
	}

	public enum TitleVerticalAlignment { Top, Middle, Bottom }

	public record TitleTypeface(string FamilyName);
	public record TitleFontFamily(TitleTypeface Typeface);

	/// <summary>The "titleParameters" object the host sends when the user edits a title.</summary>
	public class TitleParameters
	{
		public TitleFontFamily FontFamily { get; }
		public double FontSizeInPoints { get; }
		// Points at 96 dpi; the default key image is drawn at twice the 72 px key size.
		public double FontSizeInPixels => Math.Round(FontSizeInPoints * 96 / 72);
		public double FontSizeInPixelsScaledToDefaultImage => FontSizeInPixels * 2;
		public SKFontStyle FontStyle { get; }
		public SKColor TitleColor { get; }
		public TitleVerticalAlignment VerticalAlignment { get; }

		public TitleParameters(JObject p)
		{
			FontFamily = new TitleFontFamily(new TitleTypeface((string)p["fontFamily"] ?? ""));
			FontSizeInPoints = (double?)p["fontSize"] ?? 0;
			var style = ((string)p["fontStyle"] ?? "").ToLowerInvariant();
			FontStyle = style.Contains("bold") ? (style.Contains("italic") ? SKFontStyle.BoldItalic : SKFontStyle.Bold) : style.Contains("italic") ? SKFontStyle.Italic : SKFontStyle.Normal;
			TitleColor = SKColor.TryParse((string)p["titleColor"] ?? "", out var color) ? color : SKColors.White;
			Enum.TryParse((string)p["titleAlignment"], true, out TitleVerticalAlignment align);
			VerticalAlignment = align;
		}
	}
}

namespace BarRaider.SdTools.Events
{
	/// <summary>Fields every event message carries.</summary>
	public class SDEvent
	{
		public string Action { get; set; }
		public string Context { get; set; }
		public string Device { get; set; }
	}

	public class SendToPlugin : SDEvent
	{
		public JObject Payload { get; set; }
	}

	public class PropertyInspectorDidDisappear : SDEvent { }

	public class TitleParametersPayload
	{
		public uint State { get; set; }
		public BarRaider.SdTools.Wrappers.TitleParameters TitleParameters { get; set; }
	}

	public class TitleParametersDidChange : SDEvent
	{
		[JsonIgnore] public TitleParametersPayload Payload { get; set; }
	}

	public class DeviceDidConnect : SDEvent
	{
		public StreamDeckDeviceInfo DeviceInfo { get; set; }
	}

	public class DeviceDidDisconnect : SDEvent { }

	/// <summary>The deep link's "url" payload cut into its path, query (after '?') and fragment (after '#').</summary>
	public class DeepLinkPayload
	{
		public string Path { get; }
		public string Query { get; }
		public string Fragment { get; }

		public DeepLinkPayload(string url)
		{
			url ??= "";
			int hash = url.IndexOf('#');
			Fragment = hash >= 0 ? url.Substring(hash + 1) : "";
			if (hash >= 0) url = url.Substring(0, hash);
			int q = url.IndexOf('?');
			Query = q >= 0 ? url.Substring(q + 1) : "";
			Path = q >= 0 ? url.Substring(0, q) : url;
		}
	}

	public class DidReceiveDeepLink : SDEvent
	{
		[JsonIgnore] public DeepLinkPayload Payload { get; set; }
	}
}

namespace BarRaider.SdTools.Communication.SDEvents
{
	public class PropertyInspectorDidDisappearEvent : BarRaider.SdTools.Events.SDEvent { }
}

namespace BarRaider.SdTools.Backend
{
	/// <summary>Devices named at start (-info) and by deviceDidConnect; a disconnected device stays listed with IsConnected false.</summary>
	public static class DeviceList
	{
		private static readonly List<StreamDeckDeviceInfo> devices = new List<StreamDeckDeviceInfo>();

		public static List<StreamDeckDeviceInfo> GetDevices()
		{
			lock (devices)
				return devices.ToList();
		}

		/// <summary>The device's type name, or the id itself when the device is unknown.</summary>
		public static string GetDevice(string deviceId) => GetDevices().FirstOrDefault(d => d.Id == deviceId)?.Type.ToString() ?? deviceId;

		internal static void Connected(StreamDeckDeviceInfo device)
		{
			device.IsConnected = true;
			lock (devices)
			{
				int i = devices.FindIndex(d => d.Id == device.Id);
				if (i >= 0) devices[i] = device; else devices.Add(device);
			}
		}

		internal static void Disconnected(string deviceId)
		{
			lock (devices)
				foreach (var d in devices.Where(d => d.Id == deviceId))
					d.IsConnected = false;
		}
	}
}
