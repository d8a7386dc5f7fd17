/*
 * Keeps one process-wide MIDI hub between plugin actions and a swappable IMidiTransport. Actions
 * attach context ids to named input and output ports. A background connection thread polls the
 * transport every two seconds, or sooner when woken, and on each pass it records which known ports
 * exist, opens the ones in use, raises existence and connection events, and rebuilds the transport
 * when used ports keep failing or a configured loopback probe gets no reply. The Send_ methods
 * hand outgoing messages to the transport, or echo them back as received messages for ports with
 * the internal prefix. Incoming transport callbacks update MidiStateController and are re-raised
 * as typed events that carry an event chain. The device lists are shared by callers and the
 * connection thread and are guarded by MidiOutLock and MidiInLock, while the thread and its token
 * are guarded by initLock.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

using BarRaider.SdTools;

using Midi.Transport;
using Midi.Messages;

using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;


namespace Midi
{
	/// <summary>
	/// Implements IDisposable so that Dispose stops the connection thread, disposes the transport
	/// and then disposes the MIDI state, selected-channel and MCU device singletons.
	/// </summary>
	public class MidiController : IDisposable
	{
		/// <summary>
		/// Fixed first entry of the event chain built for every message that arrives from the
		/// transport, so subscribers can tell hardware input from messages looped back for an
		/// action context, whose chain holds that context's id instead.
		/// </summary>
		private const string MidiControllerID = "MidiController                  ";
		public static string MidiOutDefaultPort = "StreamDeck2Daw";
		public static string MidiInDefaultPort = "Daw2StreamDeck";
		/// <summary>
		/// Sentinel name passed to AttachToMidiInput that means detach only; that method never
		/// creates a port item for it.
		/// </summary>
		public static string NoMidiInput = "No MIDI Input";
		/// <summary>
		/// Sentinel name passed to AttachToMidiOutput that means detach only; that method never
		/// creates a port item for it.
		/// </summary>
		public static string NoMidiOutput = "No MIDI Output";
		public const string InternalPortPrefix_Old = "_::";
		/// <summary>
		/// Ports whose names start with this prefix never reach the transport: isInternal treats
		/// them as always existing and open, and the Send_ methods loop them back in-process
		/// instead of sending.
		/// </summary>
		public const string InternalPortPrefix = "Plugin-Internal Port ";

		#region events
		/// <summary>
		/// Received events carry the message plus an event chain, a list of ids that the Send_
		/// methods append their contextID to, so subscribers can see which contexts a message
		/// already passed through.
		/// </summary>
		public delegate void MidiReceived_ControlChange(ControlChangeMessage message, List<string> eventChain);
		public event MidiReceived_ControlChange ControlChangeReceivedEvent;

		public delegate void MidiReceived_NRPN(NRPNMessage message, List<string> eventChain);
		public event MidiReceived_NRPN NRPNReceivedEvent;

		public delegate void MidiReceived_ProgramChange(ProgramChangeMessage message, List<string> eventChain);
		public event MidiReceived_ProgramChange ProgramChangeReceivedEvent;

		public delegate void MidiReceived_NoteOn(NoteOnMessage message, List<string> eventChain);
		public event MidiReceived_NoteOn NoteOnReceivedEvent;

		public delegate void MidiReceived_NoteOff(NoteOffMessage message, List<string> eventChain);
		public event MidiReceived_NoteOff NoteOffReceivedEvent;

		public delegate void MidiReceived_SysEx(SysExMessage message, List<string> eventChain);
		public event MidiReceived_SysEx SysExReceivedEvent;

		public delegate void MidiReceived_PitchBend(PitchBendMessage message, List<string> eventChain);
		public event MidiReceived_PitchBend PitchBendReceivedEvent;

		public delegate void MidiReceived_ChannelPressure(ChannelPressureMessage message, List<string> eventChain);
		public event MidiReceived_ChannelPressure ChannelPressureReceivedEvent;

		public delegate void MidiReceived_PolyphonicKeyPressure(PolyphonicKeyPressureMessage message, List<string> eventChain);
		public event MidiReceived_PolyphonicKeyPressure PolyphonicKeyPressureReceivedEvent;



		/// <summary>
		/// Time and BPM events carry no event chain; they are raised from SysEx, quarter-frame and
		/// clock handling once TimeCodeController has taken the data.
		/// </summary>
		public delegate void MidiReceived_Time(TimeMessage message);
		public event MidiReceived_Time TimeReceivedEvent;

		public delegate void MidiReceived_BPM(BPMMessage message);
		public event MidiReceived_BPM BPMReceivedEvent;


		/// <summary>
		/// Sent events are raised after the transport accepted a message, or when the message was
		/// looped back on an internal port; for notes the transport path raises them only when
		/// saveState is set.
		/// </summary>
		public delegate void MidiSent_ControlChange(ControlChangeMessage message, List<string> eventChain);
		public event MidiSent_ControlChange ControlChangeSentEvent;

		public delegate void MidiSent_NRPNe(NRPNMessage message, List<string> eventChain);
		public event MidiSent_NRPNe NRPNSentEvent;

		public delegate void MidiSent_ProgramChange(ProgramChangeMessage message, List<string> eventChain);
		public event MidiSent_ProgramChange ProgramChangeSentEvent;

		public delegate void MidiSent_NoteOn(NoteOnMessage message, List<string> eventChain);
		public event MidiSent_NoteOn NoteOnSentEvent;

		public delegate void MidiSent_NoteOff(NoteOffMessage message, List<string> eventChain);
		public event MidiSent_NoteOff NoteOffSentEvent;

		public delegate void MidiSent_SysEx(SysExMessage message, List<string> eventChain);
		public event MidiSent_SysEx SysExSentEvent;

		public delegate void MidiSent_PitchBend(PitchBendMessage message, List<string> eventChain);
		public event MidiSent_PitchBend PitchBendSentEvent;

		public delegate void MidiSent_ChannelPressure(ChannelPressureMessage message, List<string> eventChain);
		public event MidiSent_ChannelPressure ChannelPressureSentEvent;

		public delegate void MidiSent_PolyphonicKeyPressure(PolyphonicKeyPressureMessage message, List<string> eventChain);
		public event MidiSent_PolyphonicKeyPressure PolyphonicKeyPressureSentEvent;


		/// <summary>
		/// isInport is true for inputs and false for outputs. PortExistenceChangedEvent fires when
		/// a known port appears or vanishes between two connection passes, and PortConnectedEvent
		/// fires when the connection thread opens a used port.
		/// </summary>
		public delegate void PortChanged(string port, bool isInport, bool portExists);
		public event PortChanged PortExistenceChangedEvent;
		public event PortChanged PortConnectedEvent;

		#endregion

		#region transport fields
		private bool _forceLegacyMidi;
		private bool _forceWinRTMidi;
		private bool _transportPreferenceSet;
		/// <summary>
		/// Active transport. EnsureMidiTransport and ReinitializeCurrentTransport replace it only
		/// after the connection thread has stopped and the old instance's events have been
		/// unhooked.
		/// </summary>
		private Midi.Transport.IMidiTransport transport;
		#endregion

		#region port/session fields
		/// <summary>
		/// One item per known output port, holding the ids of the contexts that use it and whether
		/// the port was present on the last pass; guarded by MidiOutLock.
		/// </summary>
		private List<MidiOutputDeviceItem> OutputDevices = new List<MidiOutputDeviceItem>();
		/// <summary>
		/// Input counterpart of OutputDevices, guarded by MidiInLock.
		/// </summary>
		private List<MidiInputDeviceItem> InputDevices = new List<MidiInputDeviceItem>();
		/// <summary>
		/// Guards ConnectionThread and connectionToken. It is held only briefly and is not held
		/// during the join in StopConnectionThread.
		/// </summary>
		private object initLock = new object();
		private readonly object transportResetLock = new object();
		private Thread ConnectionThread = null;
		private CancellationTokenSource connectionToken;
		/// <summary>
		/// Wakes the connection thread early from its two-second wait. As an AutoResetEvent it
		/// stays signalled until one wait consumes it, so a Set made while a pass is running cuts
		/// short the next wait.
		/// </summary>
		private AutoResetEvent connectionContinue = new AutoResetEvent(false);

		/// <summary>
		/// One-time delay before the first connection pass when the WinRT transport is active on
		/// Windows.
		/// </summary>
		private static readonly TimeSpan StartupConnectionDelay_Windows = TimeSpan.FromSeconds(10);
		/// <summary>
		/// Static, and cleared by the first HandleConnection run whatever the transport or
		/// platform, so threads started later never wait.
		/// </summary>
		private static volatile bool s_ApplyWinRtStartupDelayOnce = true;

		// Guards against repeated WinRT resets once the same dead session has
		// already been detected multiple times in a row. After a reset, we start
		// counting again from zero.
		private int consecutiveStaleTransportPasses = 0;
		#endregion

		#region private fields
		/// <summary>
		/// Lock for the lazy check in Instance.
		/// </summary>
		private static object instanceLock = new object();
		private static MidiController instance = null;
		private bool disposedValue;
		#endregion


		#region Instance Creation
		/// <summary>
		/// Runs before any static member is first used, so instance is already set when Instance is
		/// first read. It then touches the MidiStateController, MCUDeviceController and
		/// MCUProtocolController singletons so they are created together with this one.
		/// </summary>
		static MidiController()
		{
			instance = new MidiController();

			_ = MidiStateController.Instance;
			_ = MCUDeviceController.Instance;
			_ = MCUProtocolController.Instance;
		}

		public static MidiController Instance
		{
			get
			{
				lock (instanceLock)
				{
					if (instance == null)
					{
						instance = new MidiController();
					}
				}

				return instance;
			}
		}
		#endregion
		/// <summary>
		/// Acts only when transportType differs from the factory's current transport, so a call
		/// with the active type changes nothing and does not restart the thread. If the connection
		/// thread fails to exit within five seconds, the switch is abandoned and the old transport
		/// stays in place.
		/// </summary>
		public void EnsureMidiTransport(eMidiTransport transportType)
		{

			if (transportType != MidiTransportFactory.CurrentTransport)
			{
				if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:EnsureMidiTransport [changing transport, {Enum.GetName(typeof(eMidiTransport), MidiTransportFactory.CurrentTransport)} => {Enum.GetName(typeof(eMidiTransport), transportType)}]");

				// The thread must be stopped first so that no pass is still using the old
				// transport while it is swapped.
				if (!StopConnectionThread(waitForExit: true))
				{
					StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, "MidiController:EnsureMidiTransport [aborting transport change because ConnectionThread did not stop]");
					return;
				}

				// Unhooking before the swap keeps the old transport from raising into this class
				// once it is replaced.
				UnhookTransportEvents(this.transport);

				this.transport = MidiTransportFactory.EnsureMidiTransport(transportType);

				// Listing the ports here only feeds the level-2 log and runs against the new
				// transport before its events are hooked.
				if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
				{
					var inPorts = GetNormalizedPortList(this.transport.GetInputPorts());
					var outPorts = GetNormalizedPortList(this.transport.GetOutputPorts());

					StreamDeckLogger.MyLogger.Log(
						TracingLevel.DEBUG,
						$"MidiController:EnsureMidiTransport [transportInstance={this.transport.GetType().FullName}]");
					StreamDeckLogger.MyLogger.Log(
						TracingLevel.DEBUG,
						$"MidiController:EnsureMidiTransport [inputPorts={string.Join(',', inPorts.Select(n => $"'{n}'"))}]");
					StreamDeckLogger.MyLogger.Log(
						TracingLevel.DEBUG,
						$"MidiController:EnsureMidiTransport [outputPorts={string.Join(',', outPorts.Select(n => $"'{n}'"))}]");
				}

				HookTransportEvents(this.transport);

				// Starts a fresh connection thread, which reads the new transport on its first
				// pass.
				Start();
			}
		}

		/// <summary>
		/// Rebuilds a transport of the same type. HandleConnection calls it on the connection
		/// thread itself, and a thread cannot join itself, so that branch only drops the thread and
		/// token references; the caller returns right after, so the old thread ends. Called from
		/// any other thread, it stops and joins the connection thread first and gives up if that
		/// fails.
		/// </summary>
		private void ReinitializeCurrentTransport()
		{
			var active = MidiTransportFactory.CurrentTransport;
			// Compares against the stored thread object to find out whether it runs inside
			// HandleConnection.
			var calledFromConnectionThread = ReferenceEquals(Thread.CurrentThread, ConnectionThread);

			StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiController:ReinitializeCurrentTransport [active={active} calledFromConnectionThread={calledFromConnectionThread}]");

			if (calledFromConnectionThread)
			{
				lock (initLock)
				{
					// The old thread's token is disposed without being cancelled; the caller
					// returns from HandleConnection at once, so that token is not waited on again.
					CancellationTokenSource tokenToDispose = connectionToken;

					ConnectionThread = null;
					connectionToken = null;

					try
					{
						tokenToDispose?.Dispose();
					}
					catch
					{
					}
				}
			}
			else
			{
				// Other callers wait up to five seconds for the thread to exit before touching the
				// transport.
				bool threadStopped = StopConnectionThread(waitForExit: true);

				if (!threadStopped)
				{
					StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, "MidiController:ReinitializeCurrentTransport [aborted because ConnectionThread did not stop]");
					return;
				}
			}

			// Handlers are removed before the factory disconnects the transport, so callbacks from
			// the closing transport don't reach this class.
			UnhookTransportEvents(this.transport);
			MidiTransportFactory.DisconnectCurrentTransport_NoThrow();

			// Create builds a new instance of the type that was active before the disconnect.
			this.transport = MidiTransportFactory.Create(active);

			HookTransportEvents(this.transport);

			// Stale passes are counted from zero again for the new transport.
			this.consecutiveStaleTransportPasses = 0;

			Start();
		}

		/// <summary>
		/// Accepts null. Each call must be paired with UnhookTransportEvents on the same instance,
		/// because adding a handler twice makes a delegate invoke it twice and every message would
		/// be delivered twice.
		/// </summary>
		private void HookTransportEvents(IMidiTransport t)
		{
			if (t is null) return;

			t.ControlChangeReceived += Transport_ControlChangeReceived;
			t.NrpnReceived += Transport_NrpnReceived;
			t.ProgramChangeReceived += Transport_ProgramChangeReceived;
			t.NoteOnReceived += Transport_NoteOnReceived;
			t.NoteOffReceived += Transport_NoteOffReceived;
			t.SysExReceived += Transport_SysExReceived;
			t.PitchBendReceived += Transport_PitchBendReceived;
			t.ChannelPressureReceived += Transport_ChannelPressureReceived;
			t.PolyphonicKeyPressureReceived += Transport_PolyphonicKeyPressureReceived;

			t.MidiClockReceivedEvent += Transport_MidiClockReceived;
			t.MidiTimeCodeQuarterFrameReceivedEvent += Transport_TimeCodeQuarterFrameReceived;

			if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:HookTransportEvents [Done, transport {t.GetType()}]");
		}

		/// <summary>
		/// Removes every handler that HookTransportEvents added. Removing a handler that was never
		/// added has no effect, so this is harmless on a fresh transport.
		/// </summary>
		private void UnhookTransportEvents(IMidiTransport? t)
		{
			if (t is null) return;

			// Must remove BEFORE dispose to avoid callbacks during Shutdown.
			t.ControlChangeReceived -= Transport_ControlChangeReceived;
			t.NrpnReceived -= Transport_NrpnReceived;
			t.ProgramChangeReceived -= Transport_ProgramChangeReceived;
			t.NoteOnReceived -= Transport_NoteOnReceived;
			t.NoteOffReceived -= Transport_NoteOffReceived;
			t.SysExReceived -= Transport_SysExReceived;
			t.PitchBendReceived -= Transport_PitchBendReceived;
			t.ChannelPressureReceived -= Transport_ChannelPressureReceived;
			t.PolyphonicKeyPressureReceived -= Transport_PolyphonicKeyPressureReceived;
			t.MidiClockReceivedEvent -= Transport_MidiClockReceived;

			t.MidiTimeCodeQuarterFrameReceivedEvent -= Transport_TimeCodeQuarterFrameReceived;


			if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:UnhookTransportEvents [Done, transport {t.GetType()}]");
		}

		// When you change ports, sending can still try to use an old open ports
		// and you end up with "works once after a long delay".
		private void CloseAllOpenPorts(IMidiTransport t)
		{

			// Only ports that a context uses and that are not internal are considered, and only
			// the ones the given transport reports open are closed.
			lock (MidiOutLock)
			{
				foreach (MidiOutputDeviceItem item in OutputDevices)
				{
					if (item.contextId.Count == 0)
						continue;

					// Names are trimmed before use, so a stored ' A ' closes the transport port
					// 'A'.
					string port = item.port?.Trim() ?? string.Empty;
					if (string.IsNullOrEmpty(port) || isInternal(port))
					{
						continue;
					}

					try
					{
						// Errors are swallowed per port so that one failing port doesn't stop the
						// others from closing.
						if (t.IsOutputOpen(port)) t.CloseOutput(port);
					}
					catch
					{
						// ignore
					}
				}

			}

			lock (MidiInLock)
			{
				foreach (MidiInputDeviceItem item in InputDevices)
				{
					if (item.contextId.Count == 0)
						continue;

					string port = item.port?.Trim() ?? string.Empty;
					if (string.IsNullOrEmpty(port) || isInternal(port))
					{
						continue;
					}
					try
					{
						if (t.IsInputOpen(port)) t.CloseInput(port);
					}
					catch
					{
						// ignore
					}

				}
			}

			if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:CloseAllOpenPorts [Done, transport {t.GetType()}]");
		}

		/// <summary> Stops the connection thread, optionally waits for it to exit and releases it; returns whether it stopped </summary>
		private bool StopConnectionThread(bool waitForExit)
		{
			// References are copied under initLock, then cancel, wake and join happen outside it,
			// so the connection thread can still take initLock in ReinitializeCurrentTransport
			// while it is being joined.
			Thread? threadToJoin;
			CancellationTokenSource? cts;

			lock (initLock)
			{
				if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MidiController:Stop [Stopping ConnectionThread]");
				threadToJoin = ConnectionThread;
				cts = connectionToken;
			}

			try
			{
				// Cancelling signals the token's wait handle, so the thread's WaitAny returns and
				// the cancellation check after it ends the loop.
				cts?.Cancel();
			}
			catch
			{
			}

			try
			{
				// Also wakes a thread whose token is null, and stays signalled if the thread is
				// not waiting yet.
				connectionContinue.Set();
			}
			catch
			{
			}

			// Without waitForExit, or with no thread, the thread counts as stopped and its
			// references are released at once.
			bool threadStopped = true;

			if (waitForExit && threadToJoin != null)
			{
				try
				{
					// On timeout the thread and token are kept, so Start still sees a live
					// ConnectionThread and does not start a second one.
					if (!threadToJoin.Join(TimeSpan.FromSeconds(5)))
					{
						threadStopped = false;

						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(
							TracingLevel.WARN,
							$"MidiController:Stop [Join timeout managedId={threadToJoin.ManagedThreadId} state={threadToJoin.ThreadState}]");
					}
				}
				catch
				{
					threadStopped = false;
				}
			}

			lock (initLock)
			{
				if (threadStopped)
				{
					// Fields are cleared only while they still point at what was stopped, so a
					// thread that Start created in the meantime is not lost.
					if (ReferenceEquals(ConnectionThread, threadToJoin)) ConnectionThread = null;
					if (ReferenceEquals(connectionToken, cts)) connectionToken = null;

					try
					{
						cts?.Dispose();
					}
					catch
					{
					}
				}
				else
				{
					if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, "MidiController:Stop [ConnectionThread still running, keeping thread/token references]");
				}

				if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Stop [Done stopped={threadStopped}]");

				return threadStopped;
			}
		}

		/// <summary>
		/// Idempotent: a live thread is left alone and a dead one is replaced. Each new thread gets
		/// its own CancellationTokenSource, whose token is passed as the thread argument, so
		/// stopping one thread never cancels its successor.
		/// </summary>
		private void Start()
		{
			lock (initLock)
			{
				if (ConnectionThread is not null && !ConnectionThread.IsAlive) ConnectionThread = null;

				if (ConnectionThread is null)
				{
					if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MidiController:Start [Starting ConnectionThread]");
					connectionToken = new CancellationTokenSource();

					ConnectionThread = new Thread(new ParameterizedThreadStart(HandleConnection));
					ConnectionThread.Name = "MidiController.ConnectionThread";
					ConnectionThread.Start(connectionToken.Token);
				}
			}
		}

		/// <summary> Opens the ports the active transport can see and connect to. Needs to be run on a seperate Thread. Monitors ports asynchronously</summary>
		private void HandleConnection(object token)
		{
			if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MidiController:HandleConnection [started]");
			// The boxed argument is the token that Start created for this particular thread.
			CancellationToken ct = (CancellationToken)token;

			// Read and cleared without a lock; only the first connection thread of the process
			// sees it set.
			if (s_ApplyWinRtStartupDelayOnce)
			{
				s_ApplyWinRtStartupDelayOnce = false;

				if (OperatingSystem.IsWindows() && MidiTransportFactory.CurrentTransport == eMidiTransport.WinRT)
				{
					if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:HandleConnection [startup delay {StartupConnectionDelay_Windows.TotalSeconds:0}s for WinRT transport (one-shot)]");

					try
					{
						// WaitOne returns true when the token is cancelled, so a stop during the
						// delay ends the thread at once instead of after ten seconds.
						if (ct.WaitHandle.WaitOne(StartupConnectionDelay_Windows)) return;
					}
					catch
					{
						return;
					}
				}
			}

			// Each pass lists and normalizes ports, adds unseen ports to the data model, logs any
			// change, updates existence and opens used ports from snapshots, judges transport
			// health, prunes vanished unused ports, and then waits up to two seconds.
			while (true)
			{
				var newInPorts = new List<string>();
				var newOutPorts = new List<string>();

				// If listing throws, both lists stay empty and this pass marks every non-internal
				// port as vanished, closing the used ones.
				try
				{
					// get available ports
					newInPorts = GetNormalizedPortList(transport.GetInputPorts());
					newOutPorts = GetNormalizedPortList(transport.GetOutputPorts());
				}
				catch (Exception ex)
				{
					if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MidiController:HandleConnection [Exception when getting ports: {ex}]");
				}

				// Ports have to exist in the controller data model before the
				// existence pass below can mark them vanished or present. This
				// is especially important for WinRT, where controller devices
				// can be known before their first successful open pass.
				EnsureKnownOutputPorts(newOutPorts);
				EnsureKnownInputPorts(newInPorts);

				// Writes to the log only when a list differs from the one logged before.
				ListMidiPorts(newInPorts, newOutPorts);

				// Ordinal sets give exact, case-sensitive lookups for the existence checks below.
				var currentInPorts = newInPorts.ToHashSet(StringComparer.Ordinal);
				var currentOutPorts = newOutPorts.ToHashSet(StringComparer.Ordinal);

				List<MidiOutputDeviceItem> outputSnapshot;
				List<MidiInputDeviceItem> inputSnapshot;

				// Copying the lists lets the loops call the transport without holding the device
				// locks; the items themselves are shared, so the portExists writes below reach the
				// live lists.
				lock (MidiOutLock)
				{
					outputSnapshot = OutputDevices.ToList();
				}

				lock (MidiInLock)
				{
					inputSnapshot = InputDevices.ToList();
				}

				try
				{
					// per pass counters
					int usedCount = 0;
					int successCount = 0;
					int failCount = 0;

					foreach (var item in outputSnapshot)
					{
						// Items with a blank name are skipped and never count toward health.
						string port = item.port?.Trim() ?? string.Empty;
						if (string.IsNullOrEmpty(port)) continue;

						// A port counts as used while at least one context is attached to it.
						bool used = item.contextId.Count > 0;
						bool previousExists = item.portExists;
						// Internal ports count as existing whatever the transport lists, and the
						// open step below skips them.
						bool currentExists = isInternal(port) || currentOutPorts.Contains(port);
						item.portExists = currentExists;

						// Events fire only on a change. For example, a used port 'X' present last
						// pass and missing now raises ('X', false, false) and closes its output.
						if (previousExists != currentExists)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:HandleConnection [OutPort({item.port}) existence changed -> {currentExists}]");
							PortExistenceChangedEvent?.Invoke(item.port, false, currentExists);

							// Only used ports were opened by this loop, so only they are closed
							// when they vanish.
							if (!currentExists && used)
							{
								transport.CloseOutput(port);
							}
						}

						// Every used, existing, non-internal port adds one to usedCount and then
						// one to either successCount (already open or opened now) or failCount, so
						// success plus fail always equals used.
						if (currentExists && !isInternal(port) && used)
						{
							usedCount++;

							// Opening is retried on every pass while it fails, so a port that
							// appears later connects within about two seconds.
							if (!transport.IsOutputOpen(port))
							{
								if (transport.TryOpenOutput(port))
								{
									successCount++;
									if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:HandleConnection [OutPort({item.port}) opened]");
									// Raised only when this pass opened the port, not for ports
									// that were already open.
									PortConnectedEvent?.Invoke(item.port, false, true);
								}
								else
								{
									failCount++;
								}
							}
							else
							{
								successCount++;
							}
						}
					}

					// Same steps for inputs, with isInport true in the events.
					foreach (var item in inputSnapshot)
					{
						string port = item.port?.Trim() ?? string.Empty;
						if (string.IsNullOrEmpty(port)) continue;

						bool used = item.contextId.Count > 0;
						bool previousExists = item.portExists;
						bool currentExists = isInternal(port) || currentInPorts.Contains(port);
						item.portExists = currentExists;

						if (previousExists != currentExists)
						{
							if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:HandleConnection [InPort({item.port}) existence changed -> {currentExists}]");
							PortExistenceChangedEvent?.Invoke(item.port, true, currentExists);

							if (!currentExists && used)
							{
								transport.CloseInput(port);
							}
						}

						if (currentExists && !isInternal(port) && used)
						{
							usedCount++;

							if (!transport.IsInputOpen(port))
							{
								if (transport.TryOpenInput(port))
								{
									successCount++;
									if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:HandleConnection [InPort({item.port}) opened]");
									PortConnectedEvent?.Invoke(item.port, true, true);
								}
								else
								{
									failCount++;
								}
							}
							else
							{
								successCount++;
							}
						}
					}
					
					// Require at least two used ports
					bool likelyStaleTransport = usedCount >= 2 && failCount >= 2 && successCount == 0;
					
					// Stays true when no probe port is set. Example of the stale rule above: three
					// used ports that all fail give used=3, fail=3, success=0, which is a stale
					// pass, while one open port among them makes success=1 and the pass healthy.
					bool loopBackOK = true;
					// Blank and 'None' both mean no probe. ProbeDefaultLoopback returns true
					// without probing when it ran less than a minute ago, so most passes count as
					// OK here.
					if (!string.IsNullOrWhiteSpace(loopbackProbePort) && loopbackProbePort != "None")
					{
						// Note: to recover from a crashed DAW, we must check the
						//       transport instead of the used ports
						//
						// An explicit loopback probe is now the strongest signal.
						// If the configured loopback pair works, the active transport is alive and we
						// reset the stale counter. If it does not work, we reinitialize even when the
						// port lists still look healthy.
						loopBackOK = ProbeDefaultLoopback();
					}
					

					// A stale pass with a good loopback waits for a second stale pass in a row,
					// while a failed loopback resets at once. For example, used=2, fail=2,
					// success=0 on two passes in a row gives consecutive=2 and a reinitialize.
					if (likelyStaleTransport || !loopBackOK)
					{
						consecutiveStaleTransportPasses++;
						// StaleTransport is set only when the loopback is fine; a failed probe has
						// already set LoopbackFailed.
						if (likelyStaleTransport && loopBackOK) SetProbeHealthState( ProbeHealthState.StaleTransport );

						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(
							TracingLevel.WARN,
							$"MidiController:HandleConnection [stale transport pass used={usedCount} success={successCount} failed={failCount} consecutive={consecutiveStaleTransportPasses} loopBackOK={loopBackOK}]");

						if (!loopBackOK)
						{
							if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(
								TracingLevel.WARN,
								"MidiController:HandleConnection [reinitializing active transport after failed loopback test]");
							// ReinitializeCurrentTransport starts a new connection thread, so this
							// one must return instead of looping on the replaced transport.
							ReinitializeCurrentTransport();
							return;
						}

						// Give the controller one extra pass in case existence
						// changes settle on the next cycle.
						if (consecutiveStaleTransportPasses >= 2)
						{
							if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(
								TracingLevel.WARN,
								"MidiController:HandleConnection [reinitializing active transport after repeated stale passes]");
							// Same handoff as the loopback case: the new thread takes over and
							// this one returns.
							ReinitializeCurrentTransport();
							return;
						}
					}
					else
					{
						// A healthy pass resets the counter, so only stale passes that follow each
						// other reach the threshold; the probe state becomes Unknown without a
						// probe port and Ok with one.
						consecutiveStaleTransportPasses = 0;
						if (string.IsNullOrWhiteSpace(loopbackProbePort) || loopbackProbePort == "None"){
							SetProbeHealthState(ProbeHealthState.Unknown);
						}
						else{
							SetProbeHealthState(ProbeHealthState.Ok);
						}
					}

					// Runs after existence was updated, so ports that vanished on this pass are
					// removed in the same pass if no context uses them.
					CleanupStalePorts();
				}
				catch (ThreadAbortException)
				{
					// do nothing
				}
				catch (InvalidOperationException)
				{
					// Collections changed while iterating, ignore
				}
				catch (Exception ex)
				{
					// Any other error, including one rethrown by ProbeDefaultLoopback, ends only
					// this pass; the loop still waits and tries again.
					StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MidiController:HandleConnection [Exception: {ex}]");
				}

				try
				{
					// Returns on cancellation, when connectionContinue is set, or after two
					// seconds; only cancellation ends the loop.
					WaitHandle.WaitAny(
						new WaitHandle[] { ct.WaitHandle, connectionContinue },
						TimeSpan.FromMilliseconds(2000));

					if (ct.IsCancellationRequested)
					{
						if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MidiController:HandleConnection [Thread stop]");
						return;
					}
				}
				catch
				{
					// Any exception from the wait ends the thread.
					return;
				}
			}
		}

		/// <summary>
		/// Unknown means no probe is set or its port is missing; Ok means the probe reply matched
		/// or a pass was healthy with a probe set; LoopbackFailed means the probe could not open,
		/// send or get a reply; StaleTransport means used ports failed while the loopback was fine.
		/// </summary>
		public enum ProbeHealthState { Unknown, Ok, LoopbackFailed, StaleTransport }
		public event ProbeHealthChanged? ProbeHealthChangedEvent;
		public delegate void ProbeHealthChanged(ProbeHealthState state);

		public ProbeHealthState CurrentProbeHealthState { get; private set; } = ProbeHealthState.Unknown;

		/// <summary>
		/// Raises the event only on a change, so the same state reported on every pass is silent.
		/// It is called only from the connection thread's pass and probe, so subscribers run on
		/// that thread.
		/// </summary>
		private void SetProbeHealthState(ProbeHealthState state)
		{
			if (CurrentProbeHealthState == state) return;
			CurrentProbeHealthState = state;
			ProbeHealthChangedEvent?.Invoke(state);
		}

		/// <summary>
		/// Trims names, drops null and blank ones and removes exact, case-sensitive duplicates
		/// while keeping first order; for example [' A ', 'A', null, 'a'] gives ['A', 'a']. A null
		/// sequence gives an empty list.
		/// </summary>
		private static List<string> GetNormalizedPortList(IEnumerable<string> ports)
		{
			if (ports is null)
				return new List<string>();

			return ports
				.Select(p => p?.Trim() ?? string.Empty)
				.Where(p => !string.IsNullOrWhiteSpace(p))
				.Distinct(StringComparer.Ordinal)
				.ToList();
		}

		/// <summary>
		/// Adds an item without contexts for each listed port that is not known yet. Stored names
		/// are trimmed before comparing, so an item stored as ' A ' counts as known for 'A'.
		/// </summary>
		private void EnsureKnownOutputPorts(List<string> outPorts)
		{
			lock (MidiOutLock)
			{
				var knownPorts = OutputDevices
					.Select(d => d.port?.Trim() ?? string.Empty)
					.Where(p => !string.IsNullOrEmpty(p))
					.ToHashSet(StringComparer.Ordinal);

				foreach (string port in outPorts)
				{
					// The incoming list is already distinct, so one pass never adds the same port
					// twice.
					if (!knownPorts.Contains(port))
					{
						OutputDevices.Add(new MidiOutputDeviceItem
						{
							port = port
						});
					}
				}

			}
		}

		/// <summary>
		/// Input counterpart of EnsureKnownOutputPorts, under MidiInLock.
		/// </summary>
		private void EnsureKnownInputPorts(List<string> inPorts)
		{
			lock (MidiInLock)
			{
				var knownPorts = InputDevices
					.Select(d => d.port?.Trim() ?? string.Empty)
					.Where(p => !string.IsNullOrEmpty(p))
					.ToHashSet(StringComparer.Ordinal);

				foreach (string port in inPorts)
				{
					if (!knownPorts.Contains(port))
					{
						InputDevices.Add(new MidiInputDeviceItem
						{
							port = port
						});
					}
				}
			}
		}

		/// <summary>
		/// Removes items that were missing on the last pass, have no contexts and are not internal.
		/// Items that a context still uses are kept, so they reopen when their port comes back.
		/// </summary>
		private void CleanupStalePorts()
		{
			lock (MidiOutLock)
			{
				OutputDevices.RemoveAll(d =>
						!d.portExists &&
						d.contextId.Count == 0 &&
						!isInternal(d.port));
			}

			lock (MidiInLock)
			{
				InputDevices.RemoveAll(d =>
						!d.portExists &&
						d.contextId.Count == 0 &&
						!isInternal(d.port));
			}
		}

		/// <summary> logs available midi ports </summary>
		public void ListMidiPorts()
		{
			if (!StreamDeckLogger.MyLogger.ShouldILog)
				return;

			// Logs the transport's current lists through the overload, which writes a line only
			// when a list differs from the last one logged.
			ListMidiPorts(transport.GetInputPorts(), transport.GetOutputPorts());
		}

		/// <summary>
		/// Last logged lines, shared by both overloads, so an unchanged port list is logged only
		/// once.
		/// </summary>
		string loggedInputPorts = string.Empty;
		string loggedOutputPorts = string.Empty;

		/// <summary>
		/// Builds one quoted, comma-joined line per direction, for example 'A','B', and logs it
		/// only when it differs from the previous line.
		/// </summary>
		[SuppressMessage("Design", "CA1854:Verwenden Sie \"\"TryGetValue(TKey, out TValue)\"\"", Justification = "<Ausstehend>")]
		[SuppressMessage("Style", "IDE0057:Teilstring verwenden", Justification = "<Ausstehend>")]
		[SuppressMessage("Style", "IDE0305:Vereinfachen der Sammlungsinitialisierung", Justification = "<Ausstehend>")]
		private void ListMidiPorts(IEnumerable<string> iPortsRaw, IEnumerable<string> oPortsRaw)
		{
			if (!StreamDeckLogger.MyLogger.ShouldILog)
				return;

			var iPorts = GetNormalizedPortList(iPortsRaw);
			var oPorts = GetNormalizedPortList(oPortsRaw);

			string iPortsLine = string.Join(',', iPorts.Select(n => $"'{n}'"));
			if (iPortsLine != loggedInputPorts) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MidiController:ListMidiPorts [Input ports: " + iPortsLine + "]");
			// Stored even when unchanged, so the next comparison is against this pass.
			loggedInputPorts = iPortsLine;


			string oPortsLine = string.Join(',', oPorts.Select(n => $"'{n}'"));
			if (oPortsLine != loggedOutputPorts) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MidiController:ListMidiPorts [Output ports: " + oPortsLine + "]");
			loggedOutputPorts = oPortsLine;
		}
		#region Attach to/Detach from MIDI Ports

		/// <summary>
		/// MidiInLock guards InputDevices and MidiOutLock guards OutputDevices; this class never
		/// nests one inside the other.
		/// </summary>
		private object MidiInLock = new object();
		private object MidiOutLock = new object();

		/// <summary>
		/// Returns a new list of the input names marked present on the last pass, in list order.
		/// </summary>
		public List<string> GetMidiInPorts()
		{
			lock (MidiInLock)
			{
				return InputDevices
					.Where(x => x.portExists)
					.Select(x => x.port)
					.ToList();
			}
		}
		/// <summary>
		/// Returns a new list of the output names marked present on the last pass.
		/// </summary>
		public List<string> GetMidiOutPorts()
		{
			lock (MidiOutLock)
			{
				return OutputDevices
					.Where(x => x.portExists)
					.Select(x => x.port)
					.ToList();
			}
		}

		/// <summary>
		/// Ties a context to one input port. With checkDetach the context first leaves the port it
		/// used before, and asking for the port it already uses returns early; with checkDetach
		/// false a context can end up on several ports. The thread is woken only when the context
		/// set really changed.
		/// </summary>
		public void AttachToMidiInput(string contextID, string port, bool checkDetach = true)
		{
			if (port != NoMidiInput)
			{
				lock (MidiInLock)
				{
					// Names are matched exactly here, not trimmed.
					MidiInputDeviceItem inputDevice = InputDevices.Where(i => i.port == port).FirstOrDefault();
					if (inputDevice == null)
					{
						inputDevice = new MidiInputDeviceItem()
						{
							port = port
						};
						InputDevices.Add(inputDevice);
					}

					// The item is created even for a port the transport doesn't list, so a later
					// pass can open it once it appears.
					if (inputDevice != null)
					{
						// Detach from current input
						if (checkDetach)
						{
							// Finds the port this context used before, if any.
							MidiInputDeviceItem currentPort = InputDevices.Where(i => i.contextId.Contains(contextID)).FirstOrDefault();
							if (currentPort == inputDevice)
								return;
							// DetachFromMidiInput takes MidiInLock again; Monitor locks are
							// re-entrant, so this does not deadlock.
							if (currentPort != null)
								DetachFromMidiInput(contextID, currentPort.port);
						}


						// Attach to input
						bool areThereChanges = false;
						// Adding the same context twice is ignored, so repeat calls don't wake the
						// thread.
						if (!inputDevice.contextId.Contains(contextID))
						{
							inputDevice.contextId.Add(contextID);
							areThereChanges = true;
						}

						if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:AttachToMidiInput [{contextID} attached to InPort({port})]");
						if (areThereChanges)
							connectionContinue.Set();

					}
				}
			}
			else
			{
				// No MIDI Input
				if (checkDetach) // Detach if already attached
				{
					// Picking 'No MIDI Input' just detaches the context; with checkDetach false it
					// does nothing.
					lock (MidiInLock)
					{
						MidiInputDeviceItem currentPort = InputDevices.Where(i => i.contextId.Contains(contextID)).FirstOrDefault();
						if (currentPort != null)
							DetachFromMidiInput(contextID, currentPort.port);
					}
				}
			}
		}

		/// <summary>
		/// Removes contextID from the first port that holds it; the port argument is used only in
		/// the log. The thread is woken whenever a context was removed, even if the port is still
		/// used by others.
		/// </summary>
		public void DetachFromMidiInput(string contextID, string port)
		{
			lock (MidiInLock)
			{
				MidiInputDeviceItem inputPort = InputDevices.Where(i => i.contextId.Contains(contextID)).FirstOrDefault();
				if (inputPort != null)
				{
					inputPort.contextId.Remove(contextID);
					// Stamps the time of every detach.
					inputPort.latestDetachement = DateTime.Now;

					if (inputPort.contextId.Count == 0)
					{
						if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:DetachFromMidiInput [{contextID} detached from InPort({port}) - port is now unused]");
					}
					else
					{
						if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:DetachFromMidiInput [{contextID} detached from InPort({port})]");
					}
					// Waking the thread lets the next pass update the port at once instead of
					// after up to two seconds.
					connectionContinue.Set();

				}
			}
		}

		/// <summary>
		/// Same steps as AttachToMidiInput, applied to OutputDevices under MidiOutLock.
		/// </summary>
		public void AttachToMidiOutput(string contextID, string port, bool checkDetach = true)
		{
			if (port != NoMidiOutput)
			{
				lock (MidiOutLock)
				{
					MidiOutputDeviceItem outPort = OutputDevices.Where(i => i.port == port).FirstOrDefault();
					if (outPort == null)
					{
						outPort = new MidiOutputDeviceItem()
						{
							port = port
						};
						OutputDevices.Add(outPort);
					}

					if (outPort != null)
					{
						// Detach from current output
						if (checkDetach)
						{
							MidiOutputDeviceItem currentPort = OutputDevices.Where(i => i.contextId.Contains(contextID)).FirstOrDefault();
							if (currentPort == outPort)
								return;
							if (currentPort != null)
								DetachFromMidiOutput(contextID, currentPort.port);
						}


						// Attach to output
						bool areThereChanges = false;
						if (!outPort.contextId.Contains(contextID))
						{
							outPort.contextId.Add(contextID);
							areThereChanges = true;
						}

						if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:AttachToMidiOutput [{contextID} attached to OutPort({port})]");
						if (areThereChanges)
							connectionContinue.Set();

					}
				}
			}
			else
			{
				// No MIDI Output
				if (checkDetach) // Detach if already attached
				{
					lock (MidiOutLock)
					{
						MidiOutputDeviceItem currentPort = OutputDevices.Where(i => i.contextId.Contains(contextID)).FirstOrDefault();
						if (currentPort != null)
							DetachFromMidiOutput(contextID, currentPort.port);
					}
				}
			}
		}

		/// <summary>
		/// Same steps as DetachFromMidiInput, applied to OutputDevices under MidiOutLock.
		/// </summary>
		public void DetachFromMidiOutput(string contextID, string port)
		{
			lock (MidiOutLock)
			{
				MidiOutputDeviceItem outPort = OutputDevices.Where(i => i.contextId.Contains(contextID)).FirstOrDefault();
				if (outPort != null)
				{
					outPort.contextId.Remove(contextID);
					outPort.latestDetachement = DateTime.Now;

					if (outPort.contextId.Count == 0)
					{
						if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:DetachFromMidiOutput [{contextID} detached from OutPort({port}) - port is now unused]");
					}
					else
					{
						if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:DetachFromMidiOutput [{contextID} detached from OutPort({port})]");
					}
					connectionContinue.Set();
				}
			}
		}
		

		/// <summary>
		/// Internal ports report open without asking the transport.
		/// </summary>
		public bool IsInPortOpen(string port)
		{
			if (isInternal(port)) return true;
			return transport.IsInputOpen(port);
		}

		public bool IsOutPortOpen(string port)
		{
			if (isInternal(port)) return true;
			return transport.IsOutputOpen(port);
		}
		/// <summary>
		/// Builds numbered internal names from 1 to numberOfPorts; for example 2 gives
		/// 'Plugin-Internal Port 1' and 'Plugin-Internal Port 2', and zero or a negative count
		/// gives an empty list.
		/// </summary>
		public List<string> GetInternalPorts(int numberOfPorts)
		{
			List<string> internalPorts = new List<string>();
			for (int i = 1; i <= numberOfPorts; i++)
			{
				internalPorts.Add($"{InternalPortPrefix}{i}");
			}

			return internalPorts;
		}


		/// <summary>
		/// Gives the same result as IsInPortOpen, with the prefix test written inline.
		/// </summary>
		public bool IsInPortConnected(string port)
		{
			if (port?.StartsWith(InternalPortPrefix) ?? false)
				return true;

			return transport.IsInputOpen(port);
		}

		public bool IsOutPortConnected(string port)
		{
			if (port?.StartsWith(InternalPortPrefix) ?? false)
				return true;

			return transport.IsOutputOpen(port);
		}

		/// <summary>
		/// True if any item with exactly this name (ordinal, untrimmed) has at least one context.
		/// Blank names give false.
		/// </summary>
		public bool IsInPortUsed(string port)
		{
			if (string.IsNullOrWhiteSpace(port)) return false;
			lock (MidiInLock)
			{
				return InputDevices.Any(x => string.Equals(x.port, port, StringComparison.Ordinal)
														  && x.contextId.Count > 0);
			}
		}

		/// <summary>
		/// Output counterpart of IsInPortUsed, under MidiOutLock.
		/// </summary>
		public bool IsOutPortUsed(string port)
		{
			if (string.IsNullOrWhiteSpace(port)) return false;
			lock (MidiOutLock)
			{
				return OutputDevices.Any(x => string.Equals(x.port, port, StringComparison.Ordinal)
															 && x.contextId.Count > 0);
			}
		}
			/// <summary>
			/// Prefix test against InternalPortPrefix; null gives false.
			/// </summary>
			public bool isInternal(string port)
		{
			if (port?.StartsWith(InternalPortPrefix) ?? false)
				return true;
			
			return false;
		}

		#endregion

		#region Loopback-Test

		/// <summary>
		/// Incremented once per probe; its low seven bits become the payload byte, so each reply
		/// can be matched to its own probe.
		/// </summary>
		private int loopbackProbeCounter = 0;

		// Returns a value to know whether to keep the connection thread going:
		//   true -> Treat probe result as OK for connection-loop purposes.
		//          This includes "probe not configured", "probe port not present",
		//          and explicit probe success.
		//  false  -> Explicit probe failure. Reinitialize active transport.
		private DateTime lastLoopbackProbeAtUtc = DateTime.MinValue;

		/// <summary>
		/// Public and set from outside. Blank or 'None' turns the probe off. The same name is used
		/// for output and input, so the probe only succeeds if whatever is sent out on that port
		/// comes back in on it.
		/// </summary>
		public string loopbackProbePort = string.Empty;

		/// <summary>
		/// Payload byte of the last matching reply. The SysEx handler writes it on the transport's
		/// thread and the probe's polling loop reads it; -1 means no reply since the current probe
		/// was sent.
		/// </summary>
		private int lastLoopbackReply = -1;

		/// <summary>
		/// Fixed bytes that mark a SysEx as a probe; a reply must hold exactly these bytes followed
		/// by one payload byte.
		/// </summary>
		private static readonly byte[] LoopbackProbePrefix = { 0x7D, (byte)'S', (byte)'D', (byte)'M', (byte)'P' };

		/// <summary>
		/// Probes at most once a minute and reports OK in between. It opens the probe port's input
		/// and output if needed, sends a prefixed SysEx with a fresh payload byte, and polls every
		/// 10 ms for up to 250 ms for that byte to come back. No probe port, or a port the
		/// transport doesn't list, counts as OK; open, send or timeout failures give false.
		/// </summary>
		private bool ProbeDefaultLoopback()
		{
			// check only once a minute
			if (DateTime.UtcNow - lastLoopbackProbeAtUtc < TimeSpan.FromMinutes(1)) return true;

			// Stamped before the checks, so failed or missing-port probes also wait a full minute
			// before the next try.
			lastLoopbackProbeAtUtc = DateTime.UtcNow;

			// Trimmed here, while Transport_SysExReceived compares the raw field against the
			// trimmed incoming name.
			string port = loopbackProbePort?.Trim() ?? string.Empty;
			if (string.IsNullOrWhiteSpace(port) || port == "None")
			{
				SetProbeHealthState( ProbeHealthState.Unknown );
				return true;
			}

			var currentInPorts = GetNormalizedPortList(transport.GetInputPorts());
			var currentOutPorts = GetNormalizedPortList(transport.GetOutputPorts());

			// Both directions must be listed, because the probe sends and receives on the same
			// name.
			bool inFound = currentInPorts.Contains(port, StringComparer.Ordinal);
			bool outFound = currentOutPorts.Contains(port, StringComparer.Ordinal);

			if (!inFound || !outFound)
			{
				SetProbeHealthState(ProbeHealthState.Unknown); // Port not present?
				if (StreamDeckLogger.MyLogger.ShouldILogLevel4) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiController:HandleConnection [loopback probe port='{loopbackProbePort}' not found in input or output ports]");
				return true;
			}

			try
			{
				// checkExist: false is passed since presence was just confirmed from the
				// transport's own lists.
				if (!transport.IsInputOpen(port) && !transport.TryOpenInput(port, checkExist: false))
				{
					SetProbeHealthState(ProbeHealthState.LoopbackFailed);
					if (StreamDeckLogger.MyLogger.ShouldILogLevel4) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiController:HandleConnection [loopback probe port='{loopbackProbePort}' could not open input]");
					return false;
				}

				// The input is opened first so that it is ready before anything is sent.
				if (!transport.IsOutputOpen(port) && !transport.TryOpenOutput(port, checkExist: false))
				{
					SetProbeHealthState(ProbeHealthState.LoopbackFailed);
					if (StreamDeckLogger.MyLogger.ShouldILogLevel4) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiController:HandleConnection [loopback probe port='{loopbackProbePort}' could not open output]");
					return false;
				}

				// The low seven bits keep the byte in SysEx data range: for example, counter 128
				// gives 0, which becomes 1, and 129 gives 1 again.
				int probeValue = Interlocked.Increment(ref loopbackProbeCounter) & 0x7F;
				if (probeValue == 0)
					probeValue = 1; // avoid 0x00 data byte

				// Cleared before sending so that a reply stored by an earlier probe does not count
				// for this one.
				Volatile.Write(ref lastLoopbackReply, -1);

				var data = new List<byte>(LoopbackProbePrefix) { (byte)probeValue };
				// The message goes out and is expected back on the same port name.
				var msg = new SysExMessage("LoopbackProbe", data, port, port);

				// Passes forceSend: false, while Send_SysEx passes true.
				if (!transport.Send(msg, forceSend: false))
				{
					SetProbeHealthState(ProbeHealthState.LoopbackFailed);
					if (StreamDeckLogger.MyLogger.ShouldILogLevel4) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiController:HandleConnection [loopback probe port='{loopbackProbePort}' could not send message]");
					return false;
				}

				// Busy-polls on the connection thread, so a probe that times out delays that pass
				// by about 250 ms.
				DateTime until = DateTime.UtcNow.AddMilliseconds(250);

				while (DateTime.UtcNow < until)
				{
					// Only the byte of this probe counts; a reply carrying any other value keeps
					// the loop waiting.
					if (Volatile.Read(ref lastLoopbackReply) == probeValue)
					{
						SetProbeHealthState(ProbeHealthState.Ok);
						if (StreamDeckLogger.MyLogger.ShouldILogLevel4) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:HandleConnection [loopback probe port='{loopbackProbePort}' received reply, transport OK]");
						return true;
					}

					Thread.Sleep(10);
				}

				SetProbeHealthState(ProbeHealthState.LoopbackFailed);
				if (StreamDeckLogger.MyLogger.ShouldILogLevel4) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiController:HandleConnection [loopback probe port='{loopbackProbePort}' timeout waitiing for a reply]");
				return false;
			}
			catch
			{
				// The state is set before the exception is rethrown to HandleConnection, which
				// logs it and ends only that pass.
				SetProbeHealthState(ProbeHealthState.LoopbackFailed);
				throw;
			}
		}
		#endregion

		#region Send MIDI
		/// <summary>
		/// Appends contextID to the caller's eventChain, changing the list in place, then loops the
		/// message back for an internal port or sends it through the transport. Loopback records
		/// the message as sent, raises the sent event, then records and raises a clone whose MidiIn
		/// is the internal port, and always succeeds. A real port updates state and raises the
		/// event only when the transport accepted the message. Exceptions are logged and give
		/// false.
		/// </summary>
		public bool Send_ControlChange(string contextID, ControlChangeMessage message, List<string> eventChain)
		{
			bool result = false;
			try
			{
				// The chain is modified before the send, so the caller's list holds contextID even
				// when sending fails.
				eventChain.Add(contextID);
				if (isInternal(message.MidiOut))
				{
					// To MIDI controller
					MidiStateController.Instance.ControlChangeSent(message);
					ControlChangeSentEvent?.Invoke(message, eventChain);
					// The clone keeps the original message's ports unchanged for the sent-event
					// subscribers.
					var fakeMessage = message.Clone();
					fakeMessage.MidiIn = fakeMessage.MidiOut; // Reverse port to simulate receipt of message
					MidiStateController.Instance.ControlChangeReceived(fakeMessage);
					ControlChangeReceivedEvent?.Invoke(fakeMessage, eventChain);

					result = true;
				}
				else
				{
					// On failure nothing is recorded and no event is raised; the result is just
					// false.
					result = transport.Send(message);
					if (result)
					{
						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_ControlChange [{contextID} message successfully sent: {message}]");
						MidiStateController.Instance.ControlChangeSent(message);
						ControlChangeSentEvent?.Invoke(message, eventChain);
					}
					else
					{
						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_ControlChange [{contextID} message could not be sent: {message}]");
					}
				}

			}
			catch (Exception ex)
			{
				StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_ControlChange [{contextID} Exception: {ex}]");
			}
			return result;
		}

		/// <summary>
		/// Same flow as Send_ControlChange; success and failure are logged at the basic level
		/// instead of level 2.
		/// </summary>
		public bool Send_NRPN(string contextID, NRPNMessage message, List<string> eventChain)
		{
			bool result = false;
			try
			{
				eventChain.Add(contextID);
				if (isInternal(message.MidiOut))
				{
					// To MIDI controller
					MidiStateController.Instance.NRPNSent(message);
					NRPNSentEvent?.Invoke(message, eventChain);
					var fakeMessage = message.Clone();
					fakeMessage.MidiIn = fakeMessage.MidiOut; // Reverse port to simulate receipt of message
					MidiStateController.Instance.NRPNReceived(fakeMessage);
					NRPNReceivedEvent?.Invoke(fakeMessage, eventChain);

					result = true;
				}
				else
				{
					result = transport.Send(message);
					if (result)
					{
						if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_NRPN [{contextID} message successfully sent: {message}]");
						MidiStateController.Instance.NRPNSent(message);
						NRPNSentEvent?.Invoke(message, eventChain);
					}
					else
					{
						if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_NRPN [{contextID} message could not be sent: {message}]");
					}
				}

			}
			catch (Exception ex)
			{
				StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_NRPN [{contextID} Exception: {ex}]");
			}

			return result;
		}

		/// <summary>
		/// Same flow as Send_ControlChange, for program changes.
		/// </summary>
		public bool Send_ProgramChange(string contextID, ProgramChangeMessage message, List<string> eventChain)
		{
			bool result = false;
			try
			{
				eventChain.Add(contextID);
				if (isInternal(message.MidiOut))
				{
					// To MIDI controller
					MidiStateController.Instance.ProgramChangeSent(message);
					ProgramChangeSentEvent?.Invoke(message, eventChain);
					var fakeMessage = message.Clone();
					fakeMessage.MidiIn = fakeMessage.MidiOut; // Reverse port to simulate receipt of message
					MidiStateController.Instance.ProgramChangeReceived(fakeMessage);
					ProgramChangeReceivedEvent?.Invoke(fakeMessage, eventChain);

					result = true;
				}
				else
				{
					result = transport.Send(message);
					if (result)
					{
						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_ProgramChange [{contextID} message successfully sent: {message}]");
						MidiStateController.Instance.ProgramChangeSent(message);
						ProgramChangeSentEvent?.Invoke(message, eventChain);
					}
					else
					{
						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_ProgramChange [{contextID} message could not be sent: {message}]");
					}
				}

			}
			catch (Exception ex)
			{
				StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_ProgramChange [{contextID} Exception: {ex}]");
			}

			return result;
		}
		/// <summary>
		/// Same flow as Send_ControlChange, for channel pressure.
		/// </summary>
		public bool Send_ChannelPressure(string contextID, ChannelPressureMessage message, List<string> eventChain)
		{
			bool result = false;
			try
			{
				eventChain.Add(contextID);
				if (isInternal(message.MidiOut))
				{
					// To MIDI controller
					MidiStateController.Instance.ChannelPressureSent(message);
					ChannelPressureSentEvent?.Invoke(message, eventChain);
					var fakeMessage = message.Clone();
					fakeMessage.MidiIn = fakeMessage.MidiOut; // Reverse port to simulate receipt of message
					MidiStateController.Instance.ChannelPressureReceived(fakeMessage);
					ChannelPressureReceivedEvent?.Invoke(fakeMessage, eventChain);

					result = true;
				}
				else
				{
					result = transport.Send(message);
					if (result)
					{
						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_ChannelPressure [{contextID} message successfully sent: {message}]");
						MidiStateController.Instance.ChannelPressureSent(message);
						ChannelPressureSentEvent?.Invoke(message, eventChain);
					}
					else
					{
						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_ChannelPressure [{contextID} message could not be sent: {message}]");
					}
				}

			}
			catch (Exception ex)
			{
				StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_ChannelPressure [{contextID} Exception: {ex}]");
			}

			return result;
		}

		/// <summary>
		/// With saveState false, a successful transport send skips both the state update and the
		/// sent event; the internal loopback path ignores saveState.
		/// </summary>
		public bool Send_NoteOn(string contextID, NoteOnMessage message, List<string> eventChain, bool saveState = true)
		{
			bool result = false;
			try
			{
				eventChain.Add(contextID);
				if (isInternal(message.MidiOut))
				{
					// To MIDI controller
					MidiStateController.Instance.NoteOnSent(message);
					NoteOnSentEvent?.Invoke(message, eventChain);
					var fakeMessage = message.Clone();
					fakeMessage.MidiIn = fakeMessage.MidiOut; // Reverse port to simulate receipt of message
					MidiStateController.Instance.NoteOnReceived(fakeMessage);
					NoteOnReceivedEvent?.Invoke(fakeMessage, eventChain);

					result = true;
				}
				else
				{
					result = transport.Send(message);
					if (result)
					{
						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_NoteOn [{contextID} message successfully sent: {message}]");
						if (saveState)
						{
							MidiStateController.Instance.NoteOnSent(message);
							NoteOnSentEvent?.Invoke(message, eventChain);
						}
					}
					else
					{
						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_NoteOn [{contextID} message could not be sent: {message}]");
					}
				}

			}
			catch (Exception ex)
			{
				StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_NoteOn [{contextID} Exception: {ex}]");
			}

			return result;
		}

		/// <summary>
		/// Works like Send_NoteOn; with saveState false the success log is skipped as well.
		/// </summary>
		public bool Send_NoteOff(string contextID, NoteOffMessage message, List<string> eventChain, bool saveState = true)
		{
			bool result = false;
			try
			{
				eventChain.Add(contextID);
				if (isInternal(message.MidiOut))
				{
					// To MIDI controller
					MidiStateController.Instance.NoteOffSent(message);
					NoteOffSentEvent?.Invoke(message, eventChain);
					var fakeMessage = message.Clone();
					fakeMessage.MidiIn = fakeMessage.MidiOut; // Reverse port to simulate receipt of message
					MidiStateController.Instance.NoteOffReceived(fakeMessage);
					NoteOffReceivedEvent?.Invoke(fakeMessage, eventChain);

					result = true;
				}
				else
				{
					result = transport.Send(message);
					// Success without saveState takes neither branch, so nothing is logged or
					// recorded.
					if (result && saveState)
					{
						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_NoteOff [{contextID} message successfully sent: {message}]");
						MidiStateController.Instance.NoteOffSent(message);
						NoteOffSentEvent?.Invoke(message, eventChain);
					}
					else if (!result)
					{
						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_NoteOff [{contextID} message could not be sent: {message}]");
					}
				}

			}
			catch (Exception ex)
			{
				StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_NoteOff [{contextID} Exception: {ex}]");
			}

			return result;
		}
		/// <summary>
		/// Neither path touches MidiStateController; only the SysEx events are raised.
		/// </summary>
		public bool Send_SysEx(string contextID, SysExMessage message, List<string> eventChain)
		{
			bool result = false;
			try
			{
				eventChain.Add(contextID);
				if (isInternal(message.MidiOut))
				{
					// To MIDI controller
					SysExSentEvent?.Invoke(message, eventChain);
					var fakeMessage = message.Clone();
					fakeMessage.MidiIn = fakeMessage.MidiOut; // Reverse port to simulate receipt of message
					SysExReceivedEvent?.Invoke(fakeMessage, eventChain);

					result = true;
				}
				else
				{
					// forceSend: true is passed here, unlike the loopback probe.
					result = transport.Send(message, forceSend: true);
					if (result)
					{
						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_SysEx [{contextID} message successfully sent: {message}]");
						SysExSentEvent?.Invoke(message, eventChain);
					}
					else
					{
						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_SysEx [{contextID} message could not be sent: {message}]");
					}
				}

			}
			catch (Exception ex)
			{
				StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_SysEx [{contextID} Exception: {ex}]");
			}

			return result;
		}

		/// <summary>
		/// Same two paths as Send_ControlChange, for pitch bend.
		/// </summary>
		public bool Send_PitchBend(string contextID, PitchBendMessage message, List<string> eventChain)
		{
			bool result = false;
			try
			{
				eventChain.Add(contextID);
				if (isInternal(message.MidiOut))
				{
					// To MIDI controller
					MidiStateController.Instance.PitchBendReceived(message);
					PitchBendSentEvent?.Invoke(message, eventChain);
					var fakeMessage = message.Clone();
					fakeMessage.MidiIn = fakeMessage.MidiOut; // Reverse port to simulate receipt of message
					MidiStateController.Instance.PitchBendReceived(fakeMessage);
					PitchBendReceivedEvent?.Invoke(fakeMessage, eventChain);

					result = true;
				}
				else
				{
					result = transport.Send(message);
					if (result)
					{
						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_PitchBend [{contextID} message successfully sent: {message}]");
						MidiStateController.Instance.PitchBendReceived(message);
						PitchBendSentEvent?.Invoke(message, eventChain);
					}
					else
					{
						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_PitchBend [{contextID} message could not be sent: {message}]");
					}
				}

			}
			catch (Exception ex)
			{
				StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_PitchBend [{contextID} Exception: {ex}]");
			}

			return result;
		}
		#endregion

		#region Midi Received

		/// <summary>
		/// Called by the transport on its own thread. Every message gets a new event chain that
		/// starts with MidiControllerID, and state is updated before subscribers are called, so
		/// handlers see state that already includes the message.
		/// </summary>
		private void Transport_ControlChangeReceived(ControlChangeMessage msg)
		{
			var eventChain = new List<string> { MidiControllerID };
			if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:CC_Received [{MidiControllerID} message received: {msg}]");
			MidiStateController.Instance.ControlChangeReceived(msg);
			ControlChangeReceivedEvent?.Invoke(msg, eventChain);
		}

		private void Transport_NrpnReceived(NRPNMessage msg)
		{
			var eventChain = new List<string> { MidiControllerID };
			if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:NRPN_Received [{MidiControllerID} message received: {msg}]");
			MidiStateController.Instance.NRPNReceived(msg);
			NRPNReceivedEvent?.Invoke(msg, eventChain);

		}

		private void Transport_ProgramChangeReceived(ProgramChangeMessage msg)
		{
			var eventChain = new List<string> { MidiControllerID };
			if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:PC_Received [{MidiControllerID} message received: {msg}]");
			MidiStateController.Instance.ProgramChangeReceived(msg);
			ProgramChangeReceivedEvent?.Invoke(msg, eventChain);
		}

		private void Transport_NoteOnReceived(NoteOnMessage msg)
		{
			var eventChain = new List<string> { MidiControllerID };
			if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:NoteOn_Received [{MidiControllerID} message received: {msg}]");
			MidiStateController.Instance.NoteOnReceived(msg);
			NoteOnReceivedEvent?.Invoke(msg, eventChain);
		}

		private void Transport_NoteOffReceived(NoteOffMessage msg)
		{
			var eventChain = new List<string> { MidiControllerID };
			if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:NoteOff_Received [{MidiControllerID} message received: {msg}]");
			MidiStateController.Instance.NoteOffReceived(msg);
			NoteOffReceivedEvent?.Invoke(msg, eventChain);

		}

		/// <summary>
		/// Takes probe replies here: a message on the probe port made of exactly the prefix plus
		/// one byte stores that byte for ProbeDefaultLoopback and goes no further. Other messages
		/// that pass IsTimeCode first update TimeCodeController and raise TimeReceivedEvent, then
		/// every message that is not a probe reply is raised as SysExReceivedEvent.
		/// </summary>
		private void Transport_SysExReceived(SysExMessage msg)
		{
			// The trimmed name is used for both the probe match and the time-code lookup.
			var port = msg.MidiIn?.Trim() ?? string.Empty;

			if (StringComparer.Ordinal.Equals(port, loopbackProbePort) &&
				msg.Data.Count == LoopbackProbePrefix.Length + 1 &&
				msg.Data.Take(LoopbackProbePrefix.Length).SequenceEqual(LoopbackProbePrefix))
			{
				if (StreamDeckLogger.MyLogger.ShouldILogLevel4) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:SysEx_Received [{MidiControllerID} loopback message received: {msg}]");
				// The handler runs on the transport's thread while the probe polls on the
				// connection thread, hence the volatile write.
				Volatile.Write(ref lastLoopbackReply, msg.Data[LoopbackProbePrefix.Length]);
				return;
			}

			if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:SysEx_Received [{MidiControllerID} message received: {msg}]");

			// Time-code messages are still passed on as ordinary SysEx below.
			if (IsTimeCode(msg))
			{
				TimeCodeController.Instance.ReceiveFullTimeCode(port, msg.Data.ToArray());
				var timeData = TimeCodeController.Instance.GetTimeData(port);
				var timeMsg = new Messages.TimeMessage(port, timeData);

				TimeReceivedEvent?.Invoke(timeMsg);
			}

			var eventChain = new List<string> { MidiControllerID };
			SysExReceivedEvent?.Invoke(msg, eventChain);
		}

		/// <summary>
		/// Structural match only: exactly eight data bytes with fixed values at indexes 0, 2 and 3,
		/// while byte 1 may be anything.
		/// </summary>
		private bool IsTimeCode(SysExMessage msg)
		{
			if (msg.Data.Count != 8) return false;
			if (msg.Data[0] != 0x7F) return false;
			if (msg.Data[2] != 0x01) return false;
			if (msg.Data[3] != 0x01) return false;
			return true;
		}


		private void Transport_PitchBendReceived(PitchBendMessage msg)
		{
			var eventChain = new List<string> { MidiControllerID };
			if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:PB_Received [{MidiControllerID} message received: {msg}]");
			MidiStateController.Instance.PitchBendReceived(msg);
			PitchBendReceivedEvent?.Invoke(msg, eventChain);
		}

		private void Transport_ChannelPressureReceived(ChannelPressureMessage msg)
		{
			var eventChain = new List<string> { MidiControllerID };
			if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:CP_Received [{MidiControllerID} message received: {msg}]");
			MidiStateController.Instance.ChannelPressureReceived(msg);
			ChannelPressureReceivedEvent?.Invoke(msg, eventChain);
		}

		private void Transport_PolyphonicKeyPressureReceived(PolyphonicKeyPressureMessage msg)
		{
			var eventChain = new List<string> { MidiControllerID };
			if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MidiController:PolyPress_Received [{MidiControllerID} message received: {msg}]");
			MidiStateController.Instance.PolyphonicKeyPressureReceived(msg);
			PolyphonicKeyPressureReceivedEvent?.Invoke(msg, eventChain);
		}

		/// <summary>
		/// BPMReceivedEvent fires only when ReceiveMidiClock returns true for that port; clock
		/// messages are not raised as events otherwise.
		/// </summary>
		private void Transport_MidiClockReceived(MidiClockMessage msg)
		{
			var port = msg.MidiIn?.Trim() ?? string.Empty;

			if (TimeCodeController.Instance.ReceiveMidiClock(port, msg))
			{
				BPMReceivedEvent?.Invoke(new BPMMessage(TimeCodeController.Instance.GetTimeData(port), port));
			}
		}
		/// <summary>
		/// TimeReceivedEvent fires only when ReceiveQuarterFrame returns true, and then carries the
		/// port's current time data.
		/// </summary>
		private void Transport_TimeCodeQuarterFrameReceived(MidiTimeCodeQuarterFrameMessage msg)
		{
			var port = msg.MidiIn?.Trim() ?? string.Empty;

			if (TimeCodeController.Instance.ReceiveQuarterFrame(port, msg))
			{
				TimeReceivedEvent?.Invoke(new Messages.TimeMessage(port, TimeCodeController.Instance.GetTimeData(port)));
			}
		}

		#endregion

		#region General

		/// <summary>
		/// Stops and joins the connection thread for up to five seconds; the result is ignored, so
		/// Dispose goes on even if the thread is still running.
		/// </summary>
		private void DisposeConnectionToken()
		{
			StopConnectionThread(true);
		}

		/// <summary>
		/// disposedValue makes it run only once. The connection thread is asked to end before the
		/// transport is disposed, and transport errors are swallowed. The state, selected-channel
		/// and MCU device singletons disposed afterwards are shared by the whole process.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MidiController:Dispose [Disconnecting all ports]");

					DisposeConnectionToken();
					// Any exception here, from a null transport too, is swallowed so that the
					// singletons below are still disposed.
					try { transport.Dispose(); } catch { }

					MidiStateController.Instance.Dispose();
					SelectedChannelController.Instance.Dispose();
					MCUDeviceController.Instance.Dispose();

					if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MidiController:Dispose [Disposed]");

				}

				disposedValue = true;
			}
		}
		~MidiController()
		{
			Dispose(disposing: true);
		}

		/// <summary>
		/// SuppressFinalize stops the finalizer from running after an explicit dispose.
		/// </summary>
		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
