/*
 * Ties one action context to a named in port and out port of the shared MidiController singleton.
 * The constructor attaches the context to both ports and subscribes to every controller event;
 * Dispose undoes both. Send methods build messages stamped with the context ID and both port names
 * and hand them to the controller with an event chain. Incoming controller events are passed on
 * only when they concern this connection's port. They are also held back when the chain already
 * holds this context ID, unless echoes to the originator are allowed. State reads go to
 * MidiStateController keyed by the in port.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BarRaider.SdTools;
using Midi.Messages;
using StreamDeckLogger;

namespace Midi
{
	/// <summary>
	/// The MIDI connection of one action: attaches its context to an in and an out port of the
	/// MidiController, sends on them and passes on the controller's events for these ports.
	/// </summary>
	public class Connection : IDisposable
	{
		/// <summary>
		/// Time and BPM messages carry no chain from the controller. These delegates add one, so
		/// listeners get the same shape as the other events.
		/// </summary>
		public delegate void MidiReceived_Time(TimeMessage message, List<string> eventChain);
		public delegate void MidiReceived_BPM(BPMMessage message, List<string> eventChain);
		public delegate void MidiPorts_StateChanged(string port, bool isInput, bool portExists);

		public event MidiController.MidiReceived_ControlChange ControlChangeReceivedEvent;
		public event MidiController.MidiSent_ControlChange ControlChangeSentEvent;
		public event MidiController.MidiReceived_NRPN NRPNReceivedEvent;
		public event MidiController.MidiSent_NRPNe NRPNSentEvent;
		public event MidiController.MidiReceived_ProgramChange ProgramChangeReceivedEvent;
		public event MidiController.MidiSent_ProgramChange ProgramChangeSentEvent;
		public event MidiController.MidiReceived_NoteOn NoteOnReceivedEvent;
		public event MidiController.MidiSent_NoteOn NoteOnSentEvent;
		public event MidiController.MidiReceived_NoteOff NoteOffReceivedEvent;
		public event MidiController.MidiSent_NoteOff NoteOffSentEvent;
		public event MidiController.MidiReceived_PitchBend PitchBendReceivedEvent;
		public event MidiController.MidiSent_PitchBend PitchBendSentEvent;
		public event MidiController.MidiReceived_ChannelPressure ChannelPressureReceivedEvent;
		public event MidiController.MidiSent_ChannelPressure ChannelPressureSentEvent;
		public event MidiController.MidiReceived_SysEx SysExReceivedEvent;
		public event MidiReceived_Time TimeReceivedEvent;
		public event MidiReceived_BPM BPMReceivedEvent;
		public event MidiPorts_StateChanged MidiPorts_StateChangedEvent;

		/// <summary>
		/// Context ID placed on every sent message and into the chain, and checked by IsMine to
		/// spot this connection's own echoes.
		/// </summary>
		private readonly string ID;
		private readonly bool AllowEventToOriginator;
		private bool disposedValue;

		public string MidiIn { get; }
		public string MidiOut { get; }
		/// <summary>
		/// True only when both ports are connected; each property asks the controller on every
		/// read.
		/// </summary>
		public bool IsConnected { get { return IsInPortConnected && IsOutPortConnected; } }
		public bool IsInPortConnected { get { return MidiController.Instance.IsInPortConnected(MidiIn); } }
		public bool IsOutPortConnected { get { return MidiController.Instance.IsOutPortConnected(MidiOut); } }

		/// <summary>
		/// allowEventToOriginator false keeps back the events of messages this context sent itself.
		/// </summary>
		public Connection(string contextID, string inPort, string outPort, bool allowEventToOriginator)
		{
			ID = contextID;
			MidiIn = inPort;
			MidiOut = outPort;
			AllowEventToOriginator = allowEventToOriginator;

			MidiController.Instance.AttachToMidiOutput(ID, MidiOut, true);
			MidiController.Instance.AttachToMidiInput(ID, MidiIn, true);
			// Subscriptions go to the shared singleton, so Dispose must call this with false, or
			// the controller keeps this object alive and keeps calling it.
			AttachToMidiEvents(true);

			if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"Connection:Instance [{ID} created {MidiIn}/{MidiOut}]");
		}

		#region Send
		/// <summary>
		/// Controls 128-159 stand for a 14-bit control pair: the MSB goes to control - 128, the LSB
		/// to the control 32 above it (135 sends CC 7 and CC 39).
		/// </summary>
		public bool Send_ControlChange(int channel, int control, int value, List<string> eventChain = null, string commandID = null)
		{
			// Example: control 135 with value 1000 sends CC 7 with 1000 >> 7 = 7 and CC 39 (135 -
			// 96) with 1000 & 0x7F = 104. The single & runs both sends even when the first fails,
			// and returns true only if both succeed.
			if (control >= 128)
				return Send_ControlChange(channel, control - 128, value >> 7, eventChain, commandID) & Send_ControlChange(channel, control - 96, value & 0x7F, eventChain, commandID);
			return MidiController.Instance.Send_ControlChange(ID, new ControlChangeMessage(ID, channel, control, value, MidiIn, MidiOut), Chain(eventChain, commandID));
		}

		public bool Send_ControlChange(ControlChangeMessage message)
		{
			// Message overloads overwrite the message's ports with this connection's ports and
			// send with an empty chain; a commandID cannot be added here.
			message.MidiIn = MidiIn;
			message.MidiOut = MidiOut;
			return MidiController.Instance.Send_ControlChange(ID, message, new List<string>());
		}

		/// <summary>
		/// Uses the same pattern as the other parameter overloads: a new message stamped with ID
		/// and both ports, and a chain copied by Chain.
		/// </summary>
		public bool Send_NRPN(int channel, int control, int value, List<string> eventChain = null, string commandID = null)
			=> MidiController.Instance.Send_NRPN(ID, new NRPNMessage(ID, channel, control, value, MidiIn, MidiOut), Chain(eventChain, commandID));

		public bool Send_NRPN(NRPNMessage message)
		{
			message.MidiIn = MidiIn;
			message.MidiOut = MidiOut;
			return MidiController.Instance.Send_NRPN(ID, message, new List<string>());
		}

		public bool Send_NoteOn(int channel, int key, int velocity, List<string> eventChain = null, string commandID = null)
			=> MidiController.Instance.Send_NoteOn(ID, new NoteOnMessage(ID, channel, key, velocity, MidiIn, MidiOut), Chain(eventChain, commandID));

		public bool Send_NoteOn(NoteOnMessage message)
		{
			message.MidiIn = MidiIn;
			message.MidiOut = MidiOut;
			return MidiController.Instance.Send_NoteOn(ID, message, new List<string>());
		}

		public bool Send_NoteOff(int channel, int key, int velocity, List<string> eventChain = null, string commandID = null)
			=> MidiController.Instance.Send_NoteOff(ID, new NoteOffMessage(ID, channel, key, velocity, MidiIn, MidiOut), Chain(eventChain, commandID));

		public bool Send_NoteOff(NoteOffMessage message)
		{
			message.MidiIn = MidiIn;
			message.MidiOut = MidiOut;
			return MidiController.Instance.Send_NoteOff(ID, message, new List<string>());
		}

		public bool Send_ProgramChange(int channel, int program, List<string> eventChain = null, string commandID = null)
			=> MidiController.Instance.Send_ProgramChange(ID, new ProgramChangeMessage(ID, channel, program, MidiIn, MidiOut), Chain(eventChain, commandID));

		public bool Send_ProgramChange(ProgramChangeMessage message)
		{
			message.MidiIn = MidiIn;
			message.MidiOut = MidiOut;
			return MidiController.Instance.Send_ProgramChange(ID, message, new List<string>());
		}

		public bool Send_ChannelPressure(int channel, int pressure, List<string> eventChain = null, string commandID = null)
			=> MidiController.Instance.Send_ChannelPressure(ID, new ChannelPressureMessage(ID, channel, pressure, MidiIn, MidiOut), Chain(eventChain, commandID));

		public bool Send_ChannelPressure(ChannelPressureMessage message)
		{
			message.MidiIn = MidiIn;
			message.MidiOut = MidiOut;
			return MidiController.Instance.Send_ChannelPressure(ID, message, new List<string>());
		}

		public bool Send_PitchBend(int channel, int value, List<string> eventChain = null, string commandID = null)
			=> MidiController.Instance.Send_PitchBend(ID, new PitchBendMessage(ID, channel, value, MidiIn, MidiOut), Chain(eventChain, commandID));

		public bool Send_PitchBend(PitchBendMessage message)
		{
			message.MidiIn = MidiIn;
			message.MidiOut = MidiOut;
			return MidiController.Instance.Send_PitchBend(ID, message, new List<string>());
		}

		/// <summary>
		/// The text holds hex bytes separated by blanks ("F0 7F 7F 06 02 F7"); "quoted text" adds
		/// its ASCII bytes. Text that is neither sends nothing.
		/// </summary>
		public bool Send_SysEx(string sysex, List<string> eventChain = null, string commandID = null)
		{
			List<byte> data = new List<byte>();
			// Each match is either a double-quoted run, whose content is group 1, or any run of
			// non-blank characters. So "F0 \"hi\" F7" yields F0, 68, 69, F7.
			foreach (Match token in Regex.Matches(sysex ?? string.Empty, "\"([^\"]*)\"|\\S+"))
			{
				if (token.Groups[1].Success)
					data.AddRange(Encoding.ASCII.GetBytes(token.Groups[1].Value));
				else if (byte.TryParse(token.Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
					data.Add(b);
				else
				{
					MyLogger.Log(TracingLevel.WARN, $"Connection:Send_SysEx [{ID} not a hex byte: '{token.Value}' in '{sysex}']");
					return false;
				}
			}
			// Null or blank text gives no tokens, so an empty byte list is passed on.
			return Send_SysEx(data, eventChain, commandID);
		}

		/// <summary>
		/// SysEx messages carry the bytes between F0 and F7, so a leading F0 and a trailing F7 are
		/// taken off.
		/// </summary>
		public bool Send_SysEx(List<byte> sysex, List<string> eventChain = null, string commandID = null)
		{
			// Works on a copy, so the caller's list keeps its framing bytes. Only one leading F0
			// and one trailing F7 are removed: F0 F0 01 F7 leaves F0 01.
			List<byte> data = sysex.ToList();
			if (data.Count > 0 && data[0] == 0xF0) data.RemoveAt(0);
			if (data.Count > 0 && data[data.Count - 1] == 0xF7) data.RemoveAt(data.Count - 1);
			return MidiController.Instance.Send_SysEx(ID, new SysExMessage(ID, data, MidiIn, MidiOut), Chain(eventChain, commandID));
		}

		/// <summary>
		/// Script commands add their id to the chain, so they can tell their own messages coming back.
		/// </summary>
		private static List<string> Chain(List<string> eventChain, string commandID)
		{
			// Copies the chain so the caller's list is never changed; null starts an empty chain.
			// An empty or null commandID adds nothing.
			List<string> chain = eventChain?.ToList() ?? new List<string>();
			if (!string.IsNullOrEmpty(commandID)) chain.Add(commandID);
			return chain;
		}
		#endregion

		#region State
		/// <summary>
		/// GetState looks up the message as given, with min and max, while the getters below always
		/// read under this connection's in port.
		/// </summary>
		public MidiState GetState(IMessage message, int min, int max, bool ignoreRange = false) => MidiStateController.Instance.GetState(message, min, max, ignoreRange);
		public int GetState_ControlChange(int channel, int control) => MidiStateController.Instance.GetState_ControlChange(MidiIn, channel, control);
		public int GetState_NRPN(int channel, int control) => MidiStateController.Instance.GetState_NRPN(MidiIn, channel, control);
		public int GetState_Note(int channel, int key) => MidiStateController.Instance.GetState_Note(MidiIn, channel, key);
		public int GetState_ProgramChange(int channel) => MidiStateController.Instance.GetState_ProgramChange(MidiIn, channel);
		public int GetState_PitchBend(int channel) => MidiStateController.Instance.GetState_PitchBend(MidiIn, channel);
		public int GetState_ChannelPressure(int channel) => MidiStateController.Instance.GetState_ChannelPressure(MidiIn, channel);

		/// <summary>
		/// NRPN and the 14-bit control pairs (128 and up) reach 16383, plain controls 127.
		/// </summary>
		public int GetControlMaxValue(int control, bool isNRPN) => isNRPN || control >= 128 ? 16383 : 127;
		#endregion

		#region Events
		/// <summary>
		/// Both branches must list the same handlers; a handler added to one and not the other
		/// stays subscribed after Dispose. OnPortChanged serves both port existence and port
		/// connection events.
		/// </summary>
		private void AttachToMidiEvents(bool attach)
		{
			MidiController mc = MidiController.Instance;
			if (attach)
			{
				mc.ControlChangeReceivedEvent += OnControlChangeReceived;
				mc.ControlChangeSentEvent += OnControlChangeSent;
				mc.NRPNReceivedEvent += OnNRPNReceived;
				mc.NRPNSentEvent += OnNRPNSent;
				mc.ProgramChangeReceivedEvent += OnProgramChangeReceived;
				mc.ProgramChangeSentEvent += OnProgramChangeSent;
				mc.NoteOnReceivedEvent += OnNoteOnReceived;
				mc.NoteOnSentEvent += OnNoteOnSent;
				mc.NoteOffReceivedEvent += OnNoteOffReceived;
				mc.NoteOffSentEvent += OnNoteOffSent;
				mc.PitchBendReceivedEvent += OnPitchBendReceived;
				mc.PitchBendSentEvent += OnPitchBendSent;
				mc.ChannelPressureReceivedEvent += OnChannelPressureReceived;
				mc.ChannelPressureSentEvent += OnChannelPressureSent;
				mc.SysExReceivedEvent += OnSysExReceived;
				mc.TimeReceivedEvent += OnTimeReceived;
				mc.BPMReceivedEvent += OnBPMReceived;
				mc.PortExistenceChangedEvent += OnPortChanged;
				mc.PortConnectedEvent += OnPortChanged;
			}
			else
			{
				mc.ControlChangeReceivedEvent -= OnControlChangeReceived;
				mc.ControlChangeSentEvent -= OnControlChangeSent;
				mc.NRPNReceivedEvent -= OnNRPNReceived;
				mc.NRPNSentEvent -= OnNRPNSent;
				mc.ProgramChangeReceivedEvent -= OnProgramChangeReceived;
				mc.ProgramChangeSentEvent -= OnProgramChangeSent;
				mc.NoteOnReceivedEvent -= OnNoteOnReceived;
				mc.NoteOnSentEvent -= OnNoteOnSent;
				mc.NoteOffReceivedEvent -= OnNoteOffReceived;
				mc.NoteOffSentEvent -= OnNoteOffSent;
				mc.PitchBendReceivedEvent -= OnPitchBendReceived;
				mc.PitchBendSentEvent -= OnPitchBendSent;
				mc.ChannelPressureReceivedEvent -= OnChannelPressureReceived;
				mc.ChannelPressureSentEvent -= OnChannelPressureSent;
				mc.SysExReceivedEvent -= OnSysExReceived;
				mc.TimeReceivedEvent -= OnTimeReceived;
				mc.BPMReceivedEvent -= OnBPMReceived;
				mc.PortExistenceChangedEvent -= OnPortChanged;
				mc.PortConnectedEvent -= OnPortChanged;
			}
		}

		/// <summary>
		/// Received messages count on the in port, sent ones on the out port.
		/// </summary>
		private bool IsMine(string port, string myPort, List<string> eventChain)
			=> port == myPort && (AllowEventToOriginator || !(eventChain?.Contains(ID) ?? false));

		/// <summary>
		/// Received messages are matched on m.MidiIn and sent ones on m.MidiOut, so a connection
		/// hears what arrives on its in port and what goes out on its out port.
		/// </summary>
		private void OnControlChangeReceived(ControlChangeMessage m, List<string> c) { if (IsMine(m.MidiIn, MidiIn, c)) ControlChangeReceivedEvent?.Invoke(m, c); }
		private void OnControlChangeSent(ControlChangeMessage m, List<string> c) { if (IsMine(m.MidiOut, MidiOut, c)) ControlChangeSentEvent?.Invoke(m, c); }
		private void OnNRPNReceived(NRPNMessage m, List<string> c) { if (IsMine(m.MidiIn, MidiIn, c)) NRPNReceivedEvent?.Invoke(m, c); }
		private void OnNRPNSent(NRPNMessage m, List<string> c) { if (IsMine(m.MidiOut, MidiOut, c)) NRPNSentEvent?.Invoke(m, c); }
		private void OnProgramChangeReceived(ProgramChangeMessage m, List<string> c) { if (IsMine(m.MidiIn, MidiIn, c)) ProgramChangeReceivedEvent?.Invoke(m, c); }
		private void OnProgramChangeSent(ProgramChangeMessage m, List<string> c) { if (IsMine(m.MidiOut, MidiOut, c)) ProgramChangeSentEvent?.Invoke(m, c); }
		private void OnNoteOnReceived(NoteOnMessage m, List<string> c) { if (IsMine(m.MidiIn, MidiIn, c)) NoteOnReceivedEvent?.Invoke(m, c); }
		private void OnNoteOnSent(NoteOnMessage m, List<string> c) { if (IsMine(m.MidiOut, MidiOut, c)) NoteOnSentEvent?.Invoke(m, c); }
		private void OnNoteOffReceived(NoteOffMessage m, List<string> c) { if (IsMine(m.MidiIn, MidiIn, c)) NoteOffReceivedEvent?.Invoke(m, c); }
		private void OnNoteOffSent(NoteOffMessage m, List<string> c) { if (IsMine(m.MidiOut, MidiOut, c)) NoteOffSentEvent?.Invoke(m, c); }
		private void OnPitchBendReceived(PitchBendMessage m, List<string> c) { if (IsMine(m.MidiIn, MidiIn, c)) PitchBendReceivedEvent?.Invoke(m, c); }
		private void OnPitchBendSent(PitchBendMessage m, List<string> c) { if (IsMine(m.MidiOut, MidiOut, c)) PitchBendSentEvent?.Invoke(m, c); }
		private void OnChannelPressureReceived(ChannelPressureMessage m, List<string> c) { if (IsMine(m.MidiIn, MidiIn, c)) ChannelPressureReceivedEvent?.Invoke(m, c); }
		private void OnChannelPressureSent(ChannelPressureMessage m, List<string> c) { if (IsMine(m.MidiOut, MidiOut, c)) ChannelPressureSentEvent?.Invoke(m, c); }
		private void OnSysExReceived(SysExMessage m, List<string> c) { if (IsMine(m.MidiIn, MidiIn, c)) SysExReceivedEvent?.Invoke(m, c); }
		/// <summary>
		/// Time and BPM have no chain to filter, so only the in port is checked, and an empty chain
		/// is passed on.
		/// </summary>
		private void OnTimeReceived(TimeMessage m) { if (m.MidiIn == MidiIn) TimeReceivedEvent?.Invoke(m, new List<string>()); }
		private void OnBPMReceived(BPMMessage m) { if (m.MidiIn == MidiIn) BPMReceivedEvent?.Invoke(m, new List<string>()); }

		/// <summary>
		/// The ports stay attached while a device is away; the MidiController reopens them when it
		/// returns. Changes of other ports are not passed on.
		/// </summary>
		private void OnPortChanged(string port, bool isInput, bool portExists)
		{
			// Compares against the in or out port by isInput. So an in port and an out port with
			// the same name are still told apart.
			if (port == (isInput ? MidiIn : MidiOut))
				MidiPorts_StateChangedEvent?.Invoke(port, isInput, portExists);
		}
		#endregion

		#region Dispose
		protected virtual void Dispose(bool disposing)
		{
			// disposedValue makes a second Dispose call do nothing, so ports are not detached
			// twice.
			if (!disposedValue)
			{
				if (disposing)
				{
					// Unsubscribes before detaching, so no controller event reaches this object
					// while its ports are going away.
					AttachToMidiEvents(false);
					MidiController.Instance.DetachFromMidiInput(ID, MidiIn);
					MidiController.Instance.DetachFromMidiOutput(ID, MidiOut);
					if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"Connection:Dispose [{ID} disposed {MidiIn}/{MidiOut}]");
				}
				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			// There is no finalizer in this class; the call keeps derived types from running one
			// after Dispose.
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
