using System;
using System.Linq;
using System.Globalization;
using BarRaider.SdTools;
using BarRaider.SdTools.Backend;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
	/// <summary>
	/// Script-visible device object whose properties are resolved on each read rather than stored.
	/// </summary>
	internal sealed class Device : ObjectInstance
	{
		private readonly ScriptEngine_JavaScript se;

		public Device(Engine engine, ScriptEngine_JavaScript se)
			: base(engine)
		{
			this.se = se;
		}

		public override JsValue Get(JsValue property, JsValue receiver)
		{
			if (property.IsSymbol())
				return base.Get(property, receiver);

			// Real properties take precedence, so a defined property named "devices" or "0"
			// shadows the computed ones.
			if (base.HasProperty(property))
				return base.Get(property, receiver);

			string key = TypeConverter.ToString(property);

			// Names are matched case-insensitively, so "Devices" and "CURRENT" also work.
			if (string.Equals(key, "devices", StringComparison.OrdinalIgnoreCase))
				return JsValue.FromObject(Engine, new Func<JsValue, object>(GetDevices));

			if (string.Equals(key, "current", StringComparison.OrdinalIgnoreCase))
				return ToCurrentJsValue(GetCurrent());

			// Numeric keys index the device list; an out-of-range index yields null rather than
			// undefined.
			if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index))
				return ToDeviceJsValue(GetByIndex(index));

			return base.Get(property, receiver);
		}

		public override bool HasProperty(JsValue property)
		{
			if (property.IsSymbol() || base.HasProperty(property))
				return true;

			string key = TypeConverter.ToString(property);
			if (string.Equals(key, "devices", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(key, "current", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			// Must agree with Get: indexes count only while inside the current device list, so
			// "in" checks change as devices connect.
			return int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) &&
				   index >= 0 &&
				   index < DeviceList.GetDevices().Count;
		}

		private object GetDevices(JsValue name)
		{
			// With no name, or a blank one, the function returns every device; otherwise the first
			// case-insensitive name match, or null.
			if (name == null || name.IsUndefined() || name.IsNull())
				return GetAll();

			string deviceName = name.ToString()?.Trim() ?? string.Empty;
			if (string.IsNullOrWhiteSpace(deviceName))
				return GetAll();

			var device = DeviceList.GetDevices()
				.FirstOrDefault(d => string.Equals(d.Name, deviceName, StringComparison.OrdinalIgnoreCase));
			return device == null ? null : ToDeviceDto(device);
		}

		private object[] GetAll() => DeviceList.GetDevices().Select(ToDeviceDto).Cast<object>().ToArray();

		private StreamDeckDeviceInfo GetCurrent()
		{
			var byId = DeviceList.GetDevices().FirstOrDefault(d => string.Equals(d.Id, se.CurrentDeviceId, StringComparison.Ordinal));
			// Falls back to the engine's stored device info when the current id is no longer in
			// the device list.
			return byId ?? se.CurrentDeviceInfo;
		}

		private StreamDeckDeviceInfo GetByIndex(int index)
		{
			var devices = DeviceList.GetDevices();
			return index >= 0 && index < devices.Count ? devices[index] : null;
		}

		private JsValue ToDeviceJsValue(StreamDeckDeviceInfo device) => device == null ? JsValue.Null : JsValue.FromObject(Engine, ToDeviceDto(device));
		private JsValue ToCurrentJsValue(StreamDeckDeviceInfo device) => device == null ? JsValue.Null : JsValue.FromObject(Engine, ToCurrentDto(device));

		/// <summary>
		/// Size is reported as 0x0 when the device has no size information.
		/// </summary>
		private static object ToDeviceDto(StreamDeckDeviceInfo device) => new
		{
			id = device.Id,
			name = device.Name,
			type = device.Type.ToString(),
			typeId = (int)device.Type,
			connected = device.IsConnected,
			size = new
			{
				rows = device.Size?.Rows ?? 0,
				columns = device.Size?.Cols ?? 0
			}
		};

		/// <summary>
		/// Same shape as the device object plus the current row and column, so it needs the
		/// instance and cannot be static.
		/// </summary>
		private object ToCurrentDto(StreamDeckDeviceInfo device) => new
		{
			id = device.Id,
			name = device.Name,
			type = device.Type.ToString(),
			typeId = (int)device.Type,
			connected = device.IsConnected,
			size = new
			{
				rows = device.Size?.Rows ?? 0,
				columns = device.Size?.Cols ?? 0
			},
			row = se.CurrentRow,
			column = se.CurrentColumn
		};
	}
}
