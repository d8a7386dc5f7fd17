using System.Collections.Concurrent;
using BarRaider.SdTools;
using Midi.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeckLogger;

namespace Midi
{
	/// <summary>
	/// The MIDI state store singleton: the latest and the previous message of every message type
	/// sent or received, per input port (MidiIn of the message), channel and number (control or
	/// key; 0 for program change, channel pressure and pitch bend). It can be saved to a file at an
	/// interval and restored from it.
	/// </summary>
	public class MidiStateController : IDisposable
	{
		private static readonly object instanceLock = new object();
		private static MidiStateController instance = null;

		private readonly ConcurrentDictionary<string, MidiState> states = new ConcurrentDictionary<string, MidiState>();
		private readonly object saveLock = new object();
		private Timer saveTimer = null;
		private string saveFile = string.Empty;
		private int maxAgeHours = 24;
		private volatile bool changed = false;

		public static MidiStateController Instance
		{
			get
			{
				lock (instanceLock)
				{
					if (instance == null)
					{
						instance = new MidiStateController();
					}
				}
				return instance;
			}
		}

		#region Store
		private static string Key(string type, string port, int channel, int number) => $"{type}|{port}|{channel}|{number}";

		private static string Key(IMessage message) => message switch
		{
			ControlChangeMessage m => Key("CC", m.MidiIn, m.Channel, m.Control),
			NRPNMessage m => Key("NRPN", m.MidiIn, m.Channel, m.Control),
			NoteOnMessage m => Key("NoteOn", m.MidiIn, m.Channel, m.Key),
			NoteOffMessage m => Key("NoteOff", m.MidiIn, m.Channel, m.Key),
			PolyphonicKeyPressureMessage m => Key("PolyPressure", m.MidiIn, m.Channel, m.Key),
			ProgramChangeMessage m => Key("PC", m.MidiIn, m.Channel, 0),
			ChannelPressureMessage m => Key("CP", m.MidiIn, m.Channel, 0),
			PitchBendMessage m => Key("PB", m.MidiIn, m.Channel, 0),
			_ => null
		};

		/// <summary>
		/// Builds the message a saved key and value stand for (the inverse of Key).
		/// </summary>
		private static IMessage Create(string type, string port, int channel, int number, int value) => type switch
		{
			"CC" => new ControlChangeMessage(string.Empty, channel, number, value, port),
			"NRPN" => new NRPNMessage(string.Empty, channel, number, value, port),
			"NoteOn" => new NoteOnMessage(string.Empty, channel, number, value, port),
			"NoteOff" => new NoteOffMessage(string.Empty, channel, number, value, port),
			"PolyPressure" => new PolyphonicKeyPressureMessage(string.Empty, channel, number, value, port),
			"PC" => new ProgramChangeMessage(string.Empty, channel, value, port),
			"CP" => new ChannelPressureMessage(string.Empty, channel, value, port),
			"PB" => new PitchBendMessage(string.Empty, channel, value, port),
			_ => null
		};

		private void Store(IMessage message)
		{
			string key = Key(message);
			if (key == null) return;

			DateTime now = DateTime.Now;
			states.AddOrUpdate(key,
				_ => new MidiState { Message = message, EventTime = now },
				(_, old) => new MidiState { Message = message, EventTime = now, PreviousMessage = old.Message, PreviousEventTime = old.EventTime });
			changed = true;
		}

		public void ControlChangeSent(ControlChangeMessage message) => Store(message);
		public void ControlChangeReceived(ControlChangeMessage message) => Store(message);
		public void NRPNSent(NRPNMessage message) => Store(message);
		public void NRPNReceived(NRPNMessage message) => Store(message);
		public void ProgramChangeSent(ProgramChangeMessage message) => Store(message);
		public void ProgramChangeReceived(ProgramChangeMessage message) => Store(message);
		public void ChannelPressureSent(ChannelPressureMessage message) => Store(message);
		public void ChannelPressureReceived(ChannelPressureMessage message) => Store(message);
		public void NoteOnSent(NoteOnMessage message) => Store(message);
		public void NoteOnReceived(NoteOnMessage message) => Store(message);
		public void NoteOffSent(NoteOffMessage message) => Store(message);
		public void NoteOffReceived(NoteOffMessage message) => Store(message);
		public void PitchBendReceived(PitchBendMessage message) => Store(message);
		public void PolyphonicKeyPressureReceived(PolyphonicKeyPressureMessage message) => Store(message);
		#endregion

		#region Get state
		/// <summary>
		/// Controls 128-159 of a control change stand for a 14-bit pair (MSB on control - 128, LSB
		/// 32 above it); their state joins both halves, a missing half counting as 0.
		/// </summary>
		private MidiState Find(IMessage message)
		{
			if (message is ControlChangeMessage cc && cc.Control >= 128)
			{
				MidiState msb = Find(new ControlChangeMessage(cc.ID, cc.Channel, cc.Control - 128, 0, cc.MidiIn));
				MidiState lsb = Find(new ControlChangeMessage(cc.ID, cc.Channel, cc.Control - 96, 0, cc.MidiIn));
				if (msb == null && lsb == null) return null;
				return new MidiState
				{
					Message = new ControlChangeMessage(cc.ID, cc.Channel, cc.Control, (msb?.Message?.Value ?? 0) * 128 + (lsb?.Message?.Value ?? 0), cc.MidiIn, cc.MidiOut),
					EventTime = (msb?.EventTime ?? DateTime.MinValue) > (lsb?.EventTime ?? DateTime.MinValue) ? msb.EventTime : lsb.EventTime
				};
			}

			string key = Key(message);
			return key != null && states.TryGetValue(key, out MidiState state) ? state : null;
		}

		/// <summary>
		/// The state of the message's port, channel and number, or null when there is none or, unless
		/// ignoreRange is set, when its value lies outside min..max.
		/// </summary>
		public MidiState GetState(IMessage message, int min, int max, bool ignoreRange = false)
		{
			MidiState state = Find(message);
			if (state?.Message == null) return null;
			return ignoreRange || (state.Message.Value >= min && state.Message.Value <= max) ? state : null;
		}

		public MidiState GetState(IMessage message) => Find(message);

		/// <summary>
		/// Returns the current value (0 when unknown) and hands out the whole state.
		/// </summary>
		public int GetState(IMessage message, out MidiState state)
		{
			state = Find(message);
			return state?.Message?.Value ?? 0;
		}

		public int GetState_ControlChange(string port, int channel, int control) => GetState(new ControlChangeMessage(string.Empty, channel, control, 0, port), out _);
		public int GetState_NRPN(string port, int channel, int control) => GetState(new NRPNMessage(string.Empty, channel, control, 0, port), out _);
		public int GetState_ProgramChange(string port, int channel) => GetState(new ProgramChangeMessage(string.Empty, channel, 0, port), out _);
		public int GetState_ChannelPressure(string port, int channel) => GetState(new ChannelPressureMessage(string.Empty, channel, 0, port), out _);
		public int GetState_PitchBend(string port, int channel) => GetState(new PitchBendMessage(string.Empty, channel, 0, port), out _);

		/// <summary>
		/// The velocity of the last note on, or 0 when a note off came after it.
		/// </summary>
		public int GetState_Note(string port, int channel, int key)
		{
			int velocity = GetState(new NoteOnMessage(string.Empty, channel, key, 0, port), out MidiState noteOn);
			MidiState noteOff = Find(new NoteOffMessage(string.Empty, channel, key, 0, port));
			return noteOff?.EventTime >= noteOn?.EventTime ? 0 : velocity;
		}

		/// <summary>
		/// A mute button's LED is on at velocity 127.
		/// </summary>
		public bool GetState_Mute(string port, int channel, int note) => GetState_Note(port, channel, note) == 127;
		#endregion

		#region Save and restore
		/// <summary>
		/// While enabled, the state is written to filePath every interval seconds when it changed.
		/// maxAge (hours) limits what a later restore takes over.
		/// </summary>
		public void SetSaveState(bool enable, string filePath, int interval, int maxAge)
		{
			lock (saveLock)
			{
				saveTimer?.Dispose();
				saveTimer = null;
				saveFile = filePath;
				maxAgeHours = maxAge;
				if (enable && interval > 0)
					saveTimer = new Timer(_ => SaveState(), null, interval * 1000, interval * 1000);
			}
			if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiStateController:SetSaveState [enable={enable}, file={filePath}, interval={interval}s, maxAge={maxAge}h]");
		}

		/// <summary>
		/// Messages are written through their IMessage members; port, type and number are in the key.
		/// </summary>
		private void SaveState()
		{
			lock (saveLock)
			{
				if (!changed || string.IsNullOrEmpty(saveFile)) return;
				changed = false;
				try
				{
					string folder = Path.GetDirectoryName(saveFile);
					if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
					File.WriteAllText(saveFile, JsonConvert.SerializeObject(states, new JsonSerializerSettings { ContractResolver = new InterfaceContractResolver(typeof(IMessage)) }));
				}
				catch (Exception ex)
				{
					MyLogger.Log(TracingLevel.ERROR, $"MidiStateController:SaveState [{saveFile} Exception: {ex.Message}]");
				}
			}
		}

		/// <summary>
		/// Takes over the saved states not older than the max age, unless a newer state is already
		/// known.
		/// </summary>
		public void RestoreSavedState(string filePath)
		{
			try
			{
				if (!File.Exists(filePath)) return;

				var saved = JsonConvert.DeserializeObject<Dictionary<string, JObject>>(File.ReadAllText(filePath));
				DateTime oldest = DateTime.Now.AddHours(-maxAgeHours);
				int count = 0;
				foreach (var (key, entry) in saved)
				{
					string[] part = key.Split('|');
					DateTime eventTime = entry.Value<DateTime>(nameof(MidiState.EventTime));
					if (part.Length < 4 || eventTime < oldest) continue;

					string port = string.Join("|", part[1..^2]);
					IMessage Restore(string name) => entry[name] is JObject message
						? Create(part[0], port, int.Parse(part[^2]), int.Parse(part[^1]), message.Value<int>(nameof(IMessage.Value)))
						: null;

					MidiState state = new MidiState
					{
						Message = Restore(nameof(MidiState.Message)),
						EventTime = eventTime,
						PreviousMessage = Restore(nameof(MidiState.PreviousMessage)),
						PreviousEventTime = entry.Value<DateTime>(nameof(MidiState.PreviousEventTime))
					};
					if (state.Message == null) continue;
					states.AddOrUpdate(key, state, (_, known) => known.EventTime >= state.EventTime ? known : state);
					count++;
				}
				if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"MidiStateController:RestoreSavedState [{count} states restored from {filePath}]");
			}
			catch (Exception ex)
			{
				MyLogger.Log(TracingLevel.ERROR, $"MidiStateController:RestoreSavedState [{filePath} Exception: {ex.Message}]");
			}
		}
		#endregion

		/// <summary>
		/// Stops the save timer; while saving was enabled the state is written a last time.
		/// </summary>
		public void Dispose()
		{
			bool saving;
			lock (saveLock)
			{
				saving = saveTimer != null;
				saveTimer?.Dispose();
				saveTimer = null;
			}
			if (saving) SaveState();
		}
	}
}
