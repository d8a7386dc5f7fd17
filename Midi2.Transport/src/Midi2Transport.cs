/*
 * Adapts the Windows MIDI 2.0 SDK to a transport addressed by port name. Port names are resolved
 * to endpoint device ids through a cache that is rebuilt from device enumeration, and each
 * endpoint gets one connection that input and output users share through two reference counts.
 * Outgoing MIDI 1.0 messages become single 32-bit type-2 UMP words, or lists of SysEx7 packets.
 * Incoming UMPs are first raised raw on UmpReceived, then converted back into MIDI 1.0 events,
 * with NRPN and multi-packet SysEx assembled in per-key byte buffers. Opening, closing, refreshing
 * and disposing hold _gate, while the receive callback reads the concurrent dictionaries without
 * it.
 */
using BarRaider.SdTools;
using Microsoft.Windows.Devices.Midi2;
using Microsoft.Windows.Devices.Midi2.Initialization;
using Microsoft.Windows.Devices.Midi2.Messages;
using Microsoft.Windows.Devices.Midi2.Utilities.SysExTransfer;
using Midi.Messages;
using Midi.Transport;
using StreamDeckLogger;
using System.Collections.Concurrent;

namespace Midi2.Transport
{
    /// <summary>
    /// MIDI 2.0 UMP transport exposed as an IMidiTransport.
    /// </summary>
    public sealed class Midi2Transport : IMidiTransport, IDisposable, IMidiUmpTransport
    {
        /// <summary>
        /// Created once, so every subscribe in TryGetOrOpenEndpoint and every unsubscribe in
        /// TryCloseEndpointIfUnused and Dispose uses the same delegate instance.
        /// </summary>
        private readonly Windows.Foundation.TypedEventHandler<Microsoft.Windows.Devices.Midi2.IMidiMessageReceivedEventSource, MidiMessageReceivedEventArgs>
            _messageReceivedHandler;

        /// <summary>
        /// Created in the constructor and disposed last in Dispose, after every connection and the
        /// session.
        /// </summary>
        MidiDesktopAppSdkInitializer initializer;
        /// <summary>
        /// Stays null when the runtime or service check fails or session creation throws; all
        /// endpoint connections are created and disconnected through it.
        /// </summary>
        private MidiSession _session;

        /// <summary>
        /// Set only in the constructor; it is true only when runtime initialization, the service
        /// check and session creation all succeeded.
        /// </summary>
        private readonly bool _isUsable;
        /// <summary>
        /// Serializes open, close, refresh and dispose. RefreshDevices takes it again from inside
        /// locked callers, which works because C# lock is reentrant on the same thread.
        /// </summary>
        private readonly object _gate = new();

        /// <summary>
        /// Display name to device info, case-insensitive, cleared and rebuilt by each
        /// RefreshDevices. When two endpoints share a name, the one enumerated last wins.
        /// </summary>
        private readonly ConcurrentDictionary<string, MidiEndpointDeviceInformation> _endpointsByName
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Device id to device info, rebuilt together with _endpointsByName; it lets a caller pass
        /// a raw endpoint id as a port name.
        /// </summary>
        private readonly ConcurrentDictionary<string, MidiEndpointDeviceInformation> _endpointsById
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One entry per connected endpoint id. Input and output opens share the same connection
        /// and only bump its counters.
        /// </summary>
        private readonly ConcurrentDictionary<string, OpenEndpoint> _openByEndpointId
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds partial SysEx7 payloads keyed by endpoint id, and also the NRPN state keyed by
        /// "__nrpn__:" plus input name and channel. The prefix keeps the two kinds of key apart.
        /// </summary>
        private readonly ConcurrentDictionary<string, System.Collections.Generic.List<byte>> _sysExBuffersByEndpointId
            = new(StringComparer.OrdinalIgnoreCase);

        public Midi2Transport()
        {
            // Initialization runs in three steps: SDK runtime, then service availability, then
            // session. Each later step runs only if the one before it succeeded.
            initializer = Microsoft.Windows.Devices.Midi2.Initialization.MidiDesktopAppSdkInitializer.Create();
            bool initOk = initializer.InitializeSdkRuntime();
            if (!initOk)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, "Midi2Transport:Ctor [InitializeSdkRuntime failed]");
            }

            // The && short-circuits, so EnsureServiceAvailable is not called when runtime
            // initialization has already failed.
            bool serviceOk = initOk && initializer.EnsureServiceAvailable();
            if (!serviceOk)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, "Midi2Transport:Ctor [EnsureServiceAvailable failed]");
            }

            // The MidiSession holds the client-side connection to the MIDI service,
            // which is what lets us discover and connect endpoints.
            if (serviceOk)
            {
                try
                {
                    // A null return and a thrown exception both leave the transport unusable
                    // without failing construction.
                    _session = MidiSession.Create("StreamDeck-Midi");
                    _isUsable = _session != null;
                }
                catch (Exception ex)
                {
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN,
                        "Midi2Transport:Ctor [MidiSession.Create failed: " + ex.Message + "]");
                    _isUsable = false;
                }
            }
            else
            {
                _isUsable = false;
            }

            // Assigned whether or not the session exists; no connection can be created without a
            // session, so the handler is then never attached.
            _messageReceivedHandler = OnMessageReceived;
        }

        /// <summary>
        /// Reports only the constructor's outcome; it is not rechecked later.
        /// </summary>
        public bool HealthCheck() => _isUsable;
        public event Action<ControlChangeMessage>? ControlChangeReceived;
        public event Action<NRPNMessage>? NrpnReceived;
        public event Action<ProgramChangeMessage>? ProgramChangeReceived;
        public event Action<NoteOnMessage>? NoteOnReceived;
        public event Action<NoteOffMessage>? NoteOffReceived;
        public event Action<SysExMessage>? SysExReceived;
        public event Action<PitchBendMessage>? PitchBendReceived;
        public event Action<ChannelPressureMessage>? ChannelPressureReceived;
        public event Action<PolyphonicKeyPressureMessage>? PolyphonicKeyPressureReceived;
        public event Action<UmpMessage>? UmpReceived;
        public event Action<MidiClockMessage>? MidiClockReceivedEvent;
        public event Action<MidiTimeCodeQuarterFrameMessage>? MidiTimeCodeQuarterFrameReceivedEvent;

        /// <summary>
        /// Refreshes the device cache on every call and returns the sorted names. Endpoints without
        /// a name are left out, and the input and output lists are identical.
        /// </summary>
        public IReadOnlyList<string> GetInputPorts()
        {
            RefreshDevices();
            return _endpointsByName.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        public IReadOnlyList<string> GetOutputPorts()
        {
            RefreshDevices();
            return _endpointsByName.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Refreshes, resolves the name, and reports true only when the shared connection is open
        /// and at least one input user holds it.
        /// </summary>
        public bool IsInputOpen(string port)
        {
            if (string.IsNullOrWhiteSpace(port))
                return false;

            RefreshDevices();
            if (!TryGetEndpointDeviceId(port, out var endpointId))
                return false;

            return _openByEndpointId.TryGetValue(endpointId, out var open) &&
                   open.Connection.IsOpen &&
                   open.InputRefs > 0;
        }

        /// <summary>
        /// Same check as IsInputOpen, but against the output count, so an endpoint opened only for
        /// input reports false here.
        /// </summary>
        public bool IsOutputOpen(string port)
        {
            if (string.IsNullOrWhiteSpace(port))
                return false;

            RefreshDevices();
            if (!TryGetEndpointDeviceId(port, out var endpointId))
                return false;

            return _openByEndpointId.TryGetValue(endpointId, out var open) &&
                   open.Connection.IsOpen &&
                   open.OutputRefs > 0;
        }

        /// <summary>
        /// Under _gate, resolves the port and reuses or creates the endpoint connection. Only a
        /// successful open increments InputRefs, so each true return must be matched by one
        /// CloseInput before the connection can close.
        /// </summary>
        public bool TryOpenInput(string port, bool log = true)
        {
            if (string.IsNullOrWhiteSpace(port))
                return false;

            lock (_gate)
            {
                if (!TryGetEndpointDeviceId(port, out var endpointId))
                    return false;

                if (!TryGetOrOpenEndpoint(endpointId, port, out var open, log))
                    return false;

                // Counted only after the connection is confirmed open; a failed open leaves the
                // counters untouched.
                open.InputRefs++;
                return true;
            }
        }

        /// <summary>
        /// Mirror of TryOpenInput for the output count. TryGetOpenConnectionForSend also calls it
        /// when a send finds no open connection.
        /// </summary>
        public bool TryOpenOutput(string port, bool log = true)
        {
            if (string.IsNullOrWhiteSpace(port))
                return false;

            lock (_gate)
            {
                if (!TryGetEndpointDeviceId(port, out var endpointId))
                    return false;

                if (!TryGetOrOpenEndpoint(endpointId, port, out var open, log))
                    return false;

                open.OutputRefs++;
                return true;
            }
        }

        /// <summary>
        /// Decrements the input count, never below zero, and disconnects the endpoint only when
        /// both counts are zero. An unknown or unopened port is ignored.
        /// </summary>
        public void CloseInput(string port)
        {
            if (string.IsNullOrWhiteSpace(port))
                return;

            lock (_gate)
            {
                if (!TryGetEndpointDeviceId(port, out var endpointId))
                    return;

                if (!_openByEndpointId.TryGetValue(endpointId, out var open))
                    return;

                // The floor at zero keeps an extra CloseInput from hiding a live output user;
                // TryCloseEndpointIfUnused then checks both counts.
                if (open.InputRefs > 0)
                    open.InputRefs--;

                TryCloseEndpointIfUnused(endpointId, open);
            }
        }

        /// <summary>
        /// Output counterpart of CloseInput. An endpoint still held for input stays connected.
        /// </summary>
        public void CloseOutput(string port)
        {
            if (string.IsNullOrWhiteSpace(port))
                return;

            lock (_gate)
            {
                if (!TryGetEndpointDeviceId(port, out var endpointId))
                    return;

                if (!_openByEndpointId.TryGetValue(endpointId, out var open))
                    return;

                if (open.OutputRefs > 0)
                    open.OutputRefs--;

                TryCloseEndpointIfUnused(endpointId, open);
            }
        }

        /// <summary>
        /// Every MIDI 1.0 Send overload ends up here. The connection is looked up or opened on
        /// demand, and then 1 to 4 words are sent with timestamp 0. Any other word count sends
        /// nothing.
        /// </summary>
        public bool Send(UmpMessage message)
        {
            if (string.IsNullOrWhiteSpace(message.MidiOut))
                return false;

            // May open the output port implicitly, and may raise OutputRefs to 1 on an endpoint
            // that was opened only for input.
            if (!TryGetOpenConnectionForSend(message.MidiOut, out var connection))
                return false;

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                    $"Midi2Transport:Send [Port({message.MidiOut}) ConnectionId({connection.ConnectionId}) WordCount({message.WordCount}) Word0(0x{message.Word0:X8})]");

            try
            {
                // WordCount picks the overload, so Word1..Word3 beyond the count are never
                // transmitted. For other counts, 0 is passed to SendMessageSucceeded.
                MidiSendMessageResults result = message.WordCount switch
                {
                    1 => connection.SendSingleMessageWords(0, message.Word0),
                    2 => connection.SendSingleMessageWords(0, message.Word0, message.Word1),
                    3 => connection.SendSingleMessageWords(0, message.Word0, message.Word1, message.Word2),
                    4 => connection.SendSingleMessageWords(0, message.Word0, message.Word1, message.Word2, message.Word3),
                    _ => 0
                };

                return MidiEndpointConnection.SendMessageSucceeded(result);
            }
            catch
            {
                // SDK exceptions become a false return, so callers only see success or failure.
                return false;
            }
        }

        /// <summary>
        /// Sends a classic MIDI 1.0 Control Change using MIDI 2.0 transport + UMP composition:
        /// Composed by Midi.Transport from ControlChangeMessage, then translated/sent by Midi2.Transport
        /// as a Channel Voice UMP (MessageType 0x2 / Status 0xB).
        /// </summary>
        public bool Send(ControlChangeMessage message)
        {
            if (message == null)
                return false;

            // The channel is masked to 4 bits, so channel 17 addresses channel 1. Control and
            // Value become data1 and data2 of the word.
            return SendMidi1ChannelVoice(
                message.MidiOut,
                (byte)(0xB0 | (message.Channel & 0x0F)),
                (byte)message.Control,
                (byte)message.Value);
        }

        /// <summary>
        /// Sends an NRPN using standard NRPN framing over MIDI 1.0 Control Change:
        /// NRPN Hi/Lo (CC99/CC98), then Data Entry Hi/Lo (CC6/CC38), on a single channel.
        /// </summary>
        public bool Send(NRPNMessage message)
        {
            if (message == null)
                return false;

            // A 14-bit parameter and a 14-bit value are each split into two 7-bit halves. For
            // example, Control 1000 gives MSB 7 and LSB 104 (7*128+104), and Value 8192 gives MSB
            // 64 and LSB 0.
            byte ch = (byte)(message.Channel & 0x0F);

            int nrpn = message.Control & 0x3FFF;
            byte nrpnMsb = (byte)((nrpn >> 7) & 0x7F);
            byte nrpnLsb = (byte)(nrpn & 0x7F);

            int value = message.Value & 0x3FFF;
            byte dataMsb = (byte)((value >> 7) & 0x7F);
            byte dataLsb = (byte)(value & 0x7F);

            // NRPN select
            if (!SendMidi1ChannelVoice(message.MidiOut, (byte)(0xB0 | ch), 99, nrpnMsb))
                return false;
            // CC98 carries the parameter LSB. ProcessNrpnFromControlChange on the receiving side
            // waits for both select bytes before it converts anything.
            if (!SendMidi1ChannelVoice(message.MidiOut, (byte)(0xB0 | ch), 98, nrpnLsb))
                return false;

            // Data entry
            if (!SendMidi1ChannelVoice(message.MidiOut, (byte)(0xB0 | ch), 6, dataMsb))
                return false;
            // CC38 completes the data entry. The receiver raises the NRPN only after both CC6 and
            // CC38 have arrived.
            if (!SendMidi1ChannelVoice(message.MidiOut, (byte)(0xB0 | ch), 38, dataLsb))
                return false;

            return true;
        }

        /// <summary>
        /// Sends a MIDI 1.0 Program Change via MIDI 2.0 UMP transport + UMP composition:
        /// Composed by Midi.Transport from ProgramChangeMessage, then translated/sent by Midi2.Transport
        /// as a Channel Voice UMP (MessageType 0x2 / Status 0xC). Data2 is always 0.
        /// </summary>
        public bool Send(ProgramChangeMessage message)
        {
            if (message == null)
                return false;

            // Program change uses status 0xC0 plus the channel, with the program number as data1.
            return SendMidi1ChannelVoice(
                message.MidiOut,
                (byte)(0xC0 | (message.Channel & 0x0F)),
                (byte)message.Program,
                0);
        }

        public bool Send(NoteOnMessage message)
        {
            if (message == null)
                return false;

            // Note-on uses status 0x90; a velocity of 0 is sent as-is, and incoming decoding turns
            // that into a note-off.
            return SendMidi1ChannelVoice(
                message.MidiOut,
                (byte)(0x90 | (message.Channel & 0x0F)),
                (byte)message.Key,
                (byte)message.Velocity);
        }

        public bool Send(NoteOffMessage message)
        {
            if (message == null)
                return false;

            // Note-off uses status 0x80 and keeps the release velocity.
            return SendMidi1ChannelVoice(
                message.MidiOut,
                (byte)(0x80 | (message.Channel & 0x0F)),
                (byte)message.Key,
                (byte)message.Velocity);
        }

        /// <summary>
        /// Sends a MIDI 1.0 SysEx message as one or more MIDI 2.0 SysEx7 UMPs (assert spec validity, transport compatibility).
        /// Resolves Message.Data (complete 0xF0..0xF7 SysEx frame bytes from Midi) into UMP-compatible payload:
        /// - Validates start/end framing
        /// - Validates payload bytes are 7-bit (0x00..0x7F)
        /// - Translates payload to MIDI 2.0 SysEx7 UMP framing (single or start/continue/end chunks)
        /// </summary>
        public bool Send(SysExMessage message, bool log = true)
        {
            // SysEx is handled apart from SendMidi1ChannelVoice because its payload spans several
            // 64-bit packets. Those packets go out as one packet list on the resolved connection.
            if (message == null)
                return false;

            if (string.IsNullOrWhiteSpace(message.MidiOut))
                return false;

            // The log flag is passed on, so SysEx sends can quiet the resolution traces that other
            // sends always emit at level 2.
            if (!TryGetOpenConnectionForSend(message.MidiOut, out var connection, log))
                return false;

            try
            {
                var data = message.Data;
                if (data == null || data.Count == 0)
                    return false;

                // The F0 and F7 frame bytes are stripped only when present; data without them is
                // treated entirely as payload. For example, F0 7E 7F 06 01 F7 gives start 1, end 5
                // and 4 payload bytes.
                int start = (data.Count > 0 && data[0] == 0xF0) ? 1 : 0;
                int end = (data.Count > start && data[^1] == 0xF7) ? data.Count - 1 : data.Count;
                int payloadCount = end - start;

                // A frame holding only F0 F7, or a lone F0, leaves no payload and is rejected.
                if (payloadCount <= 0)
                    return false;

                // Any byte at 0x80 or above inside the payload rejects the whole message before
                // anything is sent.
                for (int i = start; i < end; i++)
                    if (data[i] >= 0x80)
                        return false;

                // Every packet goes to group 0, matching the group bits left at 0 in
                // SendMidi1ChannelVoice.
                var group = new MidiGroup(0);
                var messages = new System.Collections.Generic.List<IMidiUniversalPacket>();
                int remaining = payloadCount;
                int offset = 0;

                while (remaining > 0)
                {
                    // Each SysEx7 packet carries at most 6 data bytes, so a payload of n bytes
                    // yields ceil(n/6) packets.
                    int chunkCount = Math.Min(6, remaining);

                    // The status is chosen per packet. For 14 bytes the chunks are 6, 6 and 2,
                    // with statuses start 1, continue 2 (8 remaining) and end 3 (2 remaining). For
                    // 12 bytes it is start then end. For 6 or fewer it is one complete packet,
                    // status 0.
                    byte status =
                        payloadCount <= 6 ? (byte)0 : // complete in one packet
                        offset == 0 ? (byte)1 :       // start
                        remaining <= 6 ? (byte)3 :    // end
                        (byte)2;                      // continue

                    // Slots beyond chunkCount are padded with 0; the count passed to the builder
                    // tells the receiver how many bytes are real.
                    byte b0 = chunkCount > 0 ? data[start + offset] : (byte)0;
                    byte b1 = chunkCount > 1 ? data[start + offset + 1] : (byte)0;
                    byte b2 = chunkCount > 2 ? data[start + offset + 2] : (byte)0;
                    byte b3 = chunkCount > 3 ? data[start + offset + 3] : (byte)0;
                    byte b4 = chunkCount > 4 ? data[start + offset + 4] : (byte)0;
                    byte b5 = chunkCount > 5 ? data[start + offset + 5] : (byte)0;

                    var umpMessage = MidiMessageBuilder.BuildSystemExclusive7Message(
                        0,
                        group,
                        status,
                        (byte)chunkCount,
                        b0, b1, b2, b3, b4, b5);

                    messages.Add(umpMessage);

                    // Advancing offset and remaining together keeps the status choice above
                    // consistent with the chunk position.
                    offset += chunkCount;
                    remaining -= chunkCount;
                }

                // Sending all packets in one list call submits the start, continue and end packets
                // together.
                var result = connection.SendMultipleMessagesPacketList(messages);
                return MidiEndpointConnection.SendMessageSucceeded(result);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a classic MIDI 1.0 Pitch Bend using MIDI 2.0 transport + UMP composition.
        /// Composed by Midi.Transport from PitchBendMessage, then translated/sent by Midi2.Transport
        /// as a Channel Voice UMP (MessageType 0x2 / Status 0xE).
        /// </summary>
        public bool Send(PitchBendMessage message)
        {
            // Pitch bend keeps the 14-bit range 0..16383 with 8192 as center; higher bits are
            // masked away.
            if (message == null)
                return false;

            // MIDI 1.0 14-bit pitch bend: LSB then MSB (LSB first on wire).
            int value = message.Value & 0x3FFF;
            // Example: Value 8192 gives lsb 0 and msb 64. The LSB is sent as data1, the reverse of
            // the decoding in DownmapMidi1ChannelVoiceUmp.
            byte lsb = (byte)(value & 0x7F);
            byte msb = (byte)((value >> 7) & 0x7F);

            return SendMidi1ChannelVoice(
                message.MidiOut,
                (byte)(0xE0 | (message.Channel & 0x0F)),
                lsb,
                msb);
        }

        /// <summary>
        /// Sends a classic MIDI 1.0 Channel Pressure using MIDI 2.0 transport + UMP composition.
        /// Composed by Midi.Transport from ChannelPressureMessage, then translated/sent by Midi2.Transport
        /// as a Channel Voice UMP (MessageType 0x2 / Status 0xD).
        /// </summary>
        public bool Send(ChannelPressureMessage message)
        {
            if (message == null)
                return false;

            // Channel pressure has one data byte; data2 is 0.
            return SendMidi1ChannelVoice(
                message.MidiOut,
                (byte)(0xD0 | (message.Channel & 0x0F)),
                (byte)message.Pressure,
                0);
        }

        /// <summary>
        /// Under _gate, each endpoint is torn down in order: unsubscribe, then disconnect, then
        /// remove from the map. The session and initializer are disposed after that. Each step has
        /// its own try, so one failing endpoint does not stop the rest.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                        $"Midi2Transport:Dispose [start, openEndpoints={_openByEndpointId.Count}]");

                // ToArray takes a snapshot, so removing entries inside the loop does not disturb
                // the enumeration.
                foreach (var kvp in _openByEndpointId.ToArray())
                {
                    var endpointId = kvp.Key;
                    var open = kvp.Value;

                    try
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                                $"Midi2Transport:Dispose [closing endpoint Name({open.Name}) EndpointId({endpointId}) InputRefs({open.InputRefs}) OutputRefs({open.OutputRefs}) IsOpen({open.Connection.IsOpen})]");

                        try
                        {
                            // Unsubscribing first keeps callbacks from running against connections
                            // that are being disconnected.
                            open.Connection.MessageReceived -= _messageReceivedHandler;
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                                    $"Midi2Transport:Dispose [MessageReceived unsubscribed for {open.Name}]");
                        }
                        catch (Exception ex)
                        {
                            StreamDeckLogger.MyLogger.Log(TracingLevel.WARN,
                                $"Midi2Transport:Dispose [failed to unsubscribe MessageReceived for {open.Name}: {ex.Message}]");
                        }

                        try
                        {
                            _session.DisconnectEndpointConnection(open.Connection.ConnectionId);
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Midi2Transport:Dispose [endpoint disconnected {open.Name}]");
                        }
                        catch (Exception ex)
                        {
                            StreamDeckLogger.MyLogger.Log(TracingLevel.WARN,
                                $"Midi2Transport:Dispose [failed to disconnect endpoint {open.Name}: {ex.Message}]");
                        }

                        // Removed even when unsubscribe or disconnect threw, since both failures
                        // are caught by their inner try blocks.
                        _openByEndpointId.TryRemove(endpointId, out _);
                    }
                    catch (Exception ex)
                    {
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN,
                            $"Midi2Transport:Dispose [unexpected endpoint dispose error for {endpointId}: {ex.Message}]");
                    }
                }

                try
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Midi2Transport:Dispose [disposing session]");
                    // The session is disposed only after all connections created through it have
                    // been disconnected.
                    _session?.Dispose();
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Midi2Transport:Dispose [session disposed]");
                }
                catch (Exception ex)
                {
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"Midi2Transport:Dispose [failed to dispose session: {ex.Message}]");
                }

                try
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Midi2Transport:Dispose [disposing initializer]");
                    // The initializer goes last, because the session and connections depend on the
                    // runtime it initialized.
                    initializer?.Dispose();
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Midi2Transport:Dispose [initializer disposed]");
                }
                catch (Exception ex)
                {
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"Midi2Transport:Dispose [failed to dispose initializer: {ex.Message}]");
                }

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Midi2Transport:Dispose [completed]");
            }
        }

        /// <summary>
        /// Packs a MIDI 1.0 channel voice message into one type-2 UMP word. The type goes in bits
        /// 28-31, the group (0) in bits 24-27, then status, data1 and data2. For example, CC 7 =
        /// 100 on channel 0 gives 0x20B00764.
        /// </summary>
        private bool SendMidi1ChannelVoice(
            string midiOut,
            byte status,
            byte data1,
            byte data2)
        {
            uint word =
                (2u << 28) |
                ((uint)status << 16) |
                ((uint)data1 << 8) |
                data2;

            // The port name goes in the position that Send(UmpMessage) reads as MidiOut; a null
            // port becomes empty and is rejected there.
            return Send(new UmpMessage(
                string.Empty,
                string.Empty,
                midiOut ?? string.Empty,
                1,   // 1 UMP word
                word,
                0, 0, 0));
        }

        /// <summary>
        /// Finds an open connection in three stages. It first treats the port string as an endpoint
        /// id key, then resolves it as a name and reuses an open connection. As a last resort it
        /// opens the output and looks it up again. Only the last stage takes _gate, through
        /// TryOpenOutput.
        /// </summary>
        private bool TryGetOpenConnectionForSend(string portName, out MidiEndpointConnection connection, bool log = true)
        {
            connection = null!;
            if (string.IsNullOrWhiteSpace(portName))
                return false;

            // An endpoint id passed as the port name finds the connection directly without a cache
            // lookup. OnMessageReceived reports an unnamed endpoint by its id, so such a name can
            // come back as a port string.
            if (_openByEndpointId.TryGetValue(portName, out var directOpen) && directOpen.Connection.IsOpen)
            {
                connection = directOpen.Connection;
                // Raising the output count to 1 means a later CloseInput on an input-only endpoint
                // will not disconnect it while it is being sent on.
                if (directOpen.OutputRefs <= 0)
                    directOpen.OutputRefs = 1;

                if (probeLog(log))
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                    $"Midi2Transport:TryGetOpenConnectionForSend [reuse-by-id Port({portName}) EndpointId({portName}) Name({directOpen.Name}) ConnectionId({directOpen.Connection.ConnectionId})]");

                return true;
            }

            // TryGetEndpointDeviceId already refreshes once on a miss, so an unknown name causes
            // two enumerations before this returns false.
            if (!TryGetEndpointDeviceId(portName, out var endpointId))
            {
                RefreshDevices();
                if (!TryGetEndpointDeviceId(portName, out endpointId))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, "Midi2Transport:TryGetOpenConnectionForSend [resolve failed Port(" + portName + ")]");
                    return false;
                }
            }

            if (probeLog(log))
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                $"Midi2Transport:TryGetOpenConnectionForSend [resolved Port({portName}) EndpointId({endpointId})]");

            if (_openByEndpointId.TryGetValue(endpointId, out var existing) && existing.Connection.IsOpen)
            {
                connection = existing.Connection;
                if (existing.OutputRefs <= 0)
                    existing.OutputRefs = 1;

                if (probeLog(log))
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                    $"Midi2Transport:TryGetOpenConnectionForSend [reuse Port({portName}) EndpointId({endpointId}) Name({existing.Name}) ConnectionId({existing.Connection.ConnectionId})]");
                
                return true;
            }

            // An open triggered by a send counts as one output user and stays open until
            // CloseOutput or Dispose.
            if (!TryOpenOutput(portName, true))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN,
                    $"Midi2Transport:TryGetOpenConnectionForSend [TryOpenOutput failed Port({portName}) EndpointId({endpointId})]");
                
                return false;
            }

            // Resolved again after opening, because a failed open inside TryGetOrOpenEndpoint
            // refreshes the caches.
            if (!TryGetEndpointDeviceId(portName, out endpointId))
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, "Midi2Transport:TryGetOpenConnectionForSend [resolve-after-open failed Port(" + portName + ")]");
                return false;
            }

            // The assignment inside the condition fills the out connection only when the entry
            // exists; success also requires the connection to still be open.
            var success = _openByEndpointId.TryGetValue(endpointId, out existing) &&
                   (connection = existing.Connection) != null &&
                   existing.Connection.IsOpen;

            if (probeLog(log))
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                    $"Midi2Transport:TryGetOpenConnectionForSend [post-open Port({portName}) EndpointId({endpointId}) Name({existing?.Name}) ConnectionId({existing?.Connection?.ConnectionId}) Success({success})]");

            return success;
        }

        /// <summary>
        /// With log true, traces need level 2. With log false, they need level 3, so quiet callers
        /// are traced only at the most verbose level.
        /// </summary>
        private bool probeLog(bool log)
        {
            // Level 3 enables these traces even for calls made with log == false.
            return (log && StreamDeckLogger.MyLogger.ShouldILogLevel2) ||
                   (!log && StreamDeckLogger.MyLogger.ShouldILogLevel3);
        }

        /// <summary>
        /// Called with _gate held by TryOpenInput or TryOpenOutput. An existing entry is returned
        /// as-is, and its IsOpen is the result, so a present but closed connection yields false
        /// without a reconnect. A new connection is registered only after Open succeeds.
        /// </summary>
        private bool TryGetOrOpenEndpoint(string endpointId, string port, out OpenEndpoint open, bool log = true)
        {
            open = null!;

            if (_openByEndpointId.TryGetValue(endpointId, out open))
            {
                if (probeLog(log))
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                        $"Midi2Transport:TryGetOrOpenEndpoint [reuse port({port}) EndpointId({endpointId}) Name({open.Name}) IsOpen({open.Connection.IsOpen}) InputRefs({open.InputRefs}) OutputRefs({open.OutputRefs})]");
   
                return open.Connection.IsOpen;
            }

            MidiEndpointConnection? connection = null;
            try
            {
                if (probeLog(log))
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Midi2Transport:TryGetOrOpenEndpoint [create port({port}) EndpointId({endpointId})]");

                connection = _session.CreateEndpointConnection(endpointId);
                // The handler is attached before Open, so messages that arrive as soon as the
                // connection opens are not missed.
                connection.MessageReceived += _messageReceivedHandler;

                if (probeLog(log))
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                    $"Midi2Transport:TryGetOrOpenEndpoint [opening port({port}) EndpointId({endpointId}) ConnectionId({connection.ConnectionId})]");

                if (!connection.Open())
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN,
                            $"Midi2Transport:TryGetOrOpenEndpoint [open failed port({port}) EndpointId({endpointId}) ConnectionId({connection.ConnectionId})]");

                    // On a failed open, the subscription and the session's connection are undone.
                    // Failures there are ignored, so the false return is what the caller sees.
                    try { connection.MessageReceived -= _messageReceivedHandler; }
                    catch { }

                    try { _session.DisconnectEndpointConnection(connection.ConnectionId); }
                    catch { }

                    // The device list is refreshed after a failure, so a removed or renamed
                    // endpoint drops out of the name caches.
                    RefreshDevices();
                    return false;
                }

                // The display name comes from the id cache and falls back to the id itself;
                // OnMessageReceived reports this name as the input port.
                open = new OpenEndpoint(connection, TryResolveEndpointName(endpointId));
                _openByEndpointId[endpointId] = open;

                if (probeLog(log))
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                    $"Midi2Transport:TryGetOrOpenEndpoint [open success port({port}) EndpointId({endpointId}) Name({open.Name}) ConnectionId({connection.ConnectionId})]");

                return true;
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN,
                    $"Midi2Transport:TryGetOrOpenEndpoint [exception port({port}) EndpointId({endpointId}) Message({ex.Message})]");

                // Cleanup runs only if the connection was never registered. An exception thrown
                // after registration leaves the entry in place, for CloseInput or CloseOutput or
                // Dispose to remove.
                if (connection != null && !_openByEndpointId.ContainsKey(endpointId))
                {
                    try { connection.MessageReceived -= _messageReceivedHandler; }
                    catch { }

                    try { _session.DisconnectEndpointConnection(connection.ConnectionId); }
                    catch { }
                }
                
                RefreshDevices();
                return false;
            }
        }

        /// <summary>
        /// Disconnects only when neither count is positive; otherwise the shared connection stays
        /// up for the remaining users.
        /// </summary>
        private void TryCloseEndpointIfUnused(string endpointId, OpenEndpoint open)
        {
            if (open.InputRefs > 0 || open.OutputRefs > 0)
                return;

            try { open.Connection.MessageReceived -= _messageReceivedHandler; }
            catch { }

            try { _session.DisconnectEndpointConnection(open.Connection.ConnectionId); }
            catch { }

            // Removing the entry after disconnecting lets the next TryGetOrOpenEndpoint create a
            // fresh connection instead of reusing a closed one.
            _openByEndpointId.TryRemove(endpointId, out _);
        }

        /// <summary>
        /// Runs on the SDK's callback thread without _gate. The source endpoint is found from the
        /// sender, and messages are dropped for unknown endpoints and for endpoints with no input
        /// users. An endpoint opened only for output is still subscribed, but its input is ignored
        /// here.
        /// </summary>
        private void OnMessageReceived(IMidiMessageReceivedEventSource sender, MidiMessageReceivedEventArgs args)
        {
            string endpointId = string.Empty;
            try
            {
                var source = sender.GetEndpointConnectionSource();
                endpointId = source.ConnectedEndpointDeviceId ?? string.Empty;
            }
            catch { }

            if (string.IsNullOrWhiteSpace(endpointId))
                return;

            if (!_openByEndpointId.TryGetValue(endpointId, out var open))
                return;

            if (open.InputRefs <= 0)
                return;

            // The registered display name is preferred; an empty name falls back to the endpoint
            // id, which TryGetOpenConnectionForSend also accepts as a port.
            var midiInName = string.IsNullOrWhiteSpace(open.Name) ? endpointId : open.Name;

            uint word0 = 0, word1 = 0, word2 = 0, word3 = 0;
            try
            {
                // FillWords always yields four words; wordCount below decides how many of them
                // count.
                args.FillWords(out word0, out word1, out word2, out word3);
            }
            catch
            {
                return;
            }

            // The UMP message type is the top nibble of word0, and it fixes the packet size:
            // 0x20B00764 is type 2 and 1 word, a SysEx7 word starting 0x3 is 2 words, and types
            // 0xD and 0xF are 4 words. Unlisted types default to 1.
            byte messageType = (byte)(word0 >> 28);
            byte wordCount = messageType switch
            {
                0x0 => 1, // utility (NOOP / JR clock / JR timestamp)
                0x1 => 1, // system effect message
                0x2 => 1, // channel voice
                0x3 => 2, // sysex7
                0x4 => 2, // channel voice (MIDI 2.0)
                0x5 => 4, // MIDI 2.0 sysex/data
                0x6 => 1, // reserved 32-bit packet
                0x7 => 1, // reserved 32-bit packet
                0xD => 4, // flex data
                0xF => 4, // UMP stream
                _ => 1
            };

            try
            {
                // Single UMP subscription path: always route the raw UMP through this action.
                UmpReceived?.Invoke(new UmpMessage(
                    string.Empty,
                    midiInName,
                    string.Empty,
                    wordCount,
                    word0, word1, word2, word3));
            }
            catch
            {
            }

            // Back-convert simple MIDI1 channel voice messages for classic MIDI1 consumers.
            try
            {

            // Only type 2 (MIDI 1.0 channel voice), type 1 (system) and type 3 packets that pass
            // the SysEx7 check are converted. MIDI 2.0 channel voice (type 4) reaches only
            // UmpReceived.
            if (messageType == 0x2)
            {
                DownmapMidi1ChannelVoiceUmp(midiInName, word0);
            }
            else if (messageType == 0x1)
            {
                // System messages are 32-bit: 
                // Status8
                // Data8
                // Data8
                // Data8
                DownmapMidi1SystemMessageUmp(midiInName, word0);
            }
            else if (messageType == 0x3 && MidiSystemExclusiveMessageHelper.MessageIsSystemExclusive7Message(word0))
            {
                // SysEx7 packets are collected per endpoint and delivered as one message when complete.
                DownmapSysEx7Ump(endpointId, midiInName, word0, word1);
            }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Supports such incoming MIDI 2.0 UMP mesages:
        /// - Converts incoming MIDI 2.0 channel-voice messages back to MIDI 1.0 classic messages
        ///   and dispatches them through the existing MIDI actions.
        /// </summary>
        private void DownmapMidi1ChannelVoiceUmp(string midiInName, uint word0)
        {
            // This is the reverse of SendMidi1ChannelVoice's packing. Example: 0x20903C00 gives
            // status 0x90, key 60 and velocity 0, which becomes a note-off.
            byte status = (byte)((word0 >> 16) & 0xFF);
            byte data1 = (byte)((word0 >> 8) & 0xFF);
            byte data2 = (byte)(word0 & 0xFF);

            int channel = status & 0x0F;
            int command = status & 0xF0;

            switch (command)
            {
                case 0x80:
                    NoteOffReceived?.Invoke(new NoteOffMessage(string.Empty, channel, data1, data2, midiInName, string.Empty));
                    break;

                case 0x90:
                    // A note-on with velocity 0 is reported as a note-off with velocity 0,
                    // following the MIDI 1.0 running-status convention.
                    if (data2 == 0)
                        NoteOffReceived?.Invoke(new NoteOffMessage(string.Empty, channel, data1, 0, midiInName, string.Empty));
                    else
                        NoteOnReceived?.Invoke(new NoteOnMessage(string.Empty, channel, data1, data2, midiInName, string.Empty));
                    break;

                case 0xA0:
                    PolyphonicKeyPressureReceived?.Invoke(new PolyphonicKeyPressureMessage(
                        string.Empty, channel, data1, data2, midiInName, string.Empty));
                    break;

                case 0xB0:
                    // Every CC feeds the NRPN state machine first and is then still raised as a
                    // plain CC, so CC 99, 98, 6 and 38 appear on both events.
                    ProcessNrpnFromControlChange(midiInName, channel, data1, data2);
                    ControlChangeReceived?.Invoke(new ControlChangeMessage(string.Empty, channel, data1, data2, midiInName, string.Empty));
                    break;

                case 0xC0:
                    ProgramChangeReceived?.Invoke(new ProgramChangeMessage(
                        string.Empty, channel, data1, midiInName, string.Empty));
                    break;

                case 0xD0:
                    ChannelPressureReceived?.Invoke(new ChannelPressureMessage(
                        string.Empty, channel, data1, midiInName, string.Empty));
                    break;

                case 0xE0:
                    // The 14-bit value is rebuilt with data2 as MSB. Example: data1 0 and data2 64
                    // give 8192, the center.
                    int value = ((data2 << 7) | data1);
                    PitchBendReceived?.Invoke(
                        new PitchBendMessage(
                            string.Empty, // MidiOut
                            channel,      // Channel
                            value,        // Value
                            midiInName,   // MidiIn
                            string.Empty  // Sender
                        )
                    );
                    break;

                case 0xF0:
                    // A system status inside a type-2 word is handled like a type-1 system
                    // message.
                    DownmapMidi1SystemMessage(midiInName, status, data1);
                    break;
            }
        }

        /// <summary>
        /// Type-1 system words use the same byte positions as channel voice words; only the first
        /// data byte is used afterwards.
        /// </summary>
        private void DownmapMidi1SystemMessageUmp(string midiInName, uint word0)
        {
            byte status = (byte)((word0 >> 16) & 0xFF);
            byte data1 = (byte)((word0 >> 8) & 0xFF);

            DownmapMidi1SystemMessage(midiInName, status, data1);
        }

        /// <summary>
        /// Handles only quarter frame (F1), clock tick (F8), start (FA), continue (FB) and stop
        /// (FC). Any other status falls through the switch without raising an event.
        /// </summary>
        private void DownmapMidi1SystemMessage(string midiInName, byte status, byte data1)
        {
            // This method is for MIDI1 system messages, which are mapped to UMP format 
            // in UMP Type 0x1: so 32-bit:
            // Status 8
            // Data 8
            // Data 8
            // Data 8

            switch (status)
            {
                case 0xF1: // MIDI TimeCode Quarter Frame
                    // The data byte holds the piece number in the high nibble and the value in the
                    // low nibble. Example: 0x35 gives piece 3 and value 5.
                    int messageType = (data1 >> 4) & 0x0F;
                    int messageData = data1 & 0x0F;
                    MidiTimeCodeQuarterFrameReceivedEvent?.Invoke(new MidiTimeCodeQuarterFrameMessage("", messageType, messageData, midiInName, ""));
                    break;
                case 0xF8: // MidiClock tick
                    MidiClockReceivedEvent?.Invoke(new MidiClockMessage(
                        string.Empty,
                        MidiClockMessage.eClockMessageType.Tick,
                        midiInName,
                        string.Empty
                    ));
                    break;
                case 0xFA: // MIDI Start Clock
                    MidiClockReceivedEvent?.Invoke(new MidiClockMessage(
                        string.Empty,
                        MidiClockMessage.eClockMessageType.Start,
                        midiInName,
                        string.Empty
                    ));
                    break;
                case 0xFB: // MIDI Continue Clock
                    MidiClockReceivedEvent?.Invoke(new MidiClockMessage(
                        string.Empty,
                        MidiClockMessage.eClockMessageType.Continue,
                        midiInName,
                        string.Empty
                    ));
                    break;
                case 0xFC: // MIDI Stop clock
                    MidiClockReceivedEvent?.Invoke(new MidiClockMessage(
                        string.Empty,
                        MidiClockMessage.eClockMessageType.Stop,
                        midiInName,
                        string.Empty
                    ));
                    break; 
                    // FD MIDI System undefined message
                    // FE MIDI Active sense
                    // FF MIDI Reset
            }
        }

        /// <summary>
        /// Rebuilds 14-bit NRPNs from incoming CCs, with state kept per input name and channel. The
        /// select bytes use 0xFF as "not yet received", which no 7-bit value can equal. The NRPN is
        /// raised once both select bytes are known and both data-entry flags are set.
        /// </summary>
        private void ProcessNrpnFromControlChange(string midiInName, int channel, int control, int value)
        {
            // Channels outside 0..15 and control or value bytes outside 7 bits are ignored and
            // leave the state untouched.
            if ((uint)channel > 15)
                return;

            if ((uint)control > 0x7F || (uint)value > 0x7F)
                return;

            // Input name and channel are part of the key, so interleaved NRPN streams from
            // different ports or channels do not mix.
            string key = $"__nrpn__:{midiInName}:{channel}";
            var buf = _sysExBuffersByEndpointId.GetOrAdd(key, _ => new System.Collections.Generic.List<byte>(6));

            // Locking the buffer itself serializes callbacks that update the same port and
            // channel.
            lock (buf)
            {
                // state machine entry format:
                // [0]=NRPN MSB, [1]=NRPN LSB, [2]=Entry MSB, [3]=Entry LSB, [4]=entry MSB flag, [5]=entry LSB flag

                if (buf.Count == 0)
                {
                    buf.Add(0xFF);
                    buf.Add(0xFF);
                    buf.Add(0x00);
                    buf.Add(0x00);
                    buf.Add(0x00);
                    buf.Add(0x00);
                }
                else if (buf.Count < 6)
                {
                    // guard against legacy/incomplete buffer shapes
                    while (buf.Count < 6) buf.Add(0x00);
                    // Zero select bytes in a padded buffer are reset to 0xFF, so such a buffer
                    // starts with no parameter selected.
                    if (buf[0] == 0x00) buf[0] = 0xFF;
                    if (buf[1] == 0x00) buf[1] = 0xFF;
                }

                switch (control)
                {
                    // Selecting a new parameter clears both entry flags, so data bytes received
                    // before the select are never combined with the new parameter.
                    case 99: // NRPN MSB
                        buf[0] = (byte)(value & 0x7F);
                        buf[4] = 0x00;
                        buf[5] = 0x00;
                        return;

                    case 98: // NRPN LSB
                        buf[1] = (byte)(value & 0x7F);
                        buf[4] = 0x00;
                        buf[5] = 0x00;
                        return;

                    case 6: // Data Entry MSB
                        buf[2] = (byte)(value & 0x7F);
                        buf[4] = 0x01; // entry MSB received
                        // The data bytes are kept after conversion; a later MSB alone sets only
                        // one flag and raises nothing until an LSB arrives as well.
                        break;

                    case 38: // Data Entry LSB
                        buf[3] = (byte)(value & 0x7F);
                        buf[5] = 0x01; // entry LSB received
                        break;

                    default:
                        return; // not an NRPN-related control change
                }

                // Need both NRPN select bytes first
                if (buf[0] == 0xFF || buf[1] == 0xFF)
                    return;

                // Need both entry flags before conversion
                if (buf[4] != 0x01 || buf[5] != 0x01)
                    return;

                // nrpnHi7 is the 14-bit parameter number and nrpnLo7 the 14-bit value. Example:
                // CC99=7, CC98=104, CC6=64, CC38=0 give 1000 and 8192, exactly the sequence
                // Send(NRPNMessage) emits for those numbers.
                int nrpnHi7 = ((buf[0] & 0x7F) << 7) | (buf[1] & 0x7F);
                int nrpnLo7 = ((buf[2] & 0x7F) << 7) | (buf[3] & 0x7F);

                // consume completed entry
                buf[4] = 0x00;
                // The flags are cleared before the event is raised, so a throwing subscriber
                // cannot make the same entry fire again.
                buf[5] = 0x00;

                try
                {
                    NrpnReceived?.Invoke(new NRPNMessage(
                        string.Empty,
                        channel,
                        nrpnHi7,
                        nrpnLo7,
                        midiInName,
                        string.Empty));
                }
                catch
                {
                    // ignore
                }
            }
        }


        /// <summary>
        /// Converts MIDI 2.0 SysEx7 UMP messages back to MIDI 1.0 semantic sysex bytes.
        /// - Single-packet sysex: delivered immediately
        /// - Multi-packet sysex: buffered per endpoint and delivered on END
        /// </summary>
        private void DownmapSysEx7Ump(string endpointId, string midiInName, uint word0, uint word1)
        {
            // The SysEx7 status nibble sits in bits 20-23, with the same codes Send(SysExMessage)
            // writes: 0 complete, 1 start, 2 continue, 3 end. Buffers are kept per endpoint id.
            byte status = (byte)((word0 >> 20) & 0x0F);
            var buf = _sysExBuffersByEndpointId.GetOrAdd(endpointId, _ => new System.Collections.Generic.List<byte>(256));

            lock (buf)
            {
                // A start or complete packet discards any unfinished data, so a stream that never
                // got its end packet does not leak into the next message.
                if (status == 0x0 || status == 0x1)
                    buf.Clear();

                // The helper appends this packet's data bytes to the endpoint's buffer.
                MidiSystemExclusiveMessageHelper.AppendDataBytesFromSingleSystemExclusive7Message(
                    word0,
                    word1,
                    buf);

                // A complete or end packet delivers the gathered bytes as one SysExMessage and
                // empties the buffer. The event is raised while the buffer lock is held.
                if (status == 0x0 || status == 0x3)
                {
                    byte[] bytes = buf.ToArray();
                    buf.Clear();

                    var sysExMessage = new SysExMessage(string.Empty, bytes.ToList()) { MidiIn = midiInName };

                    SysExReceived?.Invoke(sysExMessage);
                }
            }
        }

        /// <summary>
        /// Returns the cached display name and falls back to the id itself; it returns empty only
        /// for an empty id.
        /// </summary>
        private string TryResolveEndpointName(string endpointDeviceId)
        {
            if (string.IsNullOrWhiteSpace(endpointDeviceId))
                return string.Empty;

            if (_endpointsById.TryGetValue(endpointDeviceId, out var info) &&
                !string.IsNullOrWhiteSpace(info.Name))
            {
                return info.Name;
            }

            return endpointDeviceId;
        }

        /// <summary>
        /// Under _gate, enumerates all endpoints and rebuilds both caches. An exception leaves both
        /// empty until the next successful refresh. Callers that do not hold _gate may briefly see
        /// empty caches mid-rebuild.
        /// </summary>
        private void RefreshDevices()
        {
            lock (_gate)
            {
                try
                {
                    var devices = MidiEndpointDeviceInformation.FindAll();

                    _endpointsByName.Clear();
                    _endpointsById.Clear();

                    foreach (var endpoint in devices)
                    {
                        // Endpoints without an id or name are skipped only in the map that needs
                        // that key.
                        if (!string.IsNullOrWhiteSpace(endpoint.EndpointDeviceId))
                            _endpointsById[endpoint.EndpointDeviceId] = endpoint;

                        if (!string.IsNullOrWhiteSpace(endpoint.Name))
                            _endpointsByName[endpoint.Name] = endpoint;
                    }
                }
                catch
                {
                    _endpointsByName.Clear();
                    _endpointsById.Clear();
                }
            }
        }

        /// <summary>
        /// The port is trimmed, so " Synth " matches "Synth". It is tried first as a display name,
        /// then as a raw endpoint id, against the cache. On a miss the cache is refreshed once and
        /// both lookups are tried again.
        /// </summary>
        private bool TryGetEndpointDeviceId(string portName, out string endpointDeviceId)
        {
            endpointDeviceId = string.Empty;

            if (string.IsNullOrWhiteSpace(portName))
                return false;

            portName = portName.Trim();

            if (_endpointsByName.TryGetValue(portName, out var byName) &&
                !string.IsNullOrWhiteSpace(byName.EndpointDeviceId))
            {
                endpointDeviceId = byName.EndpointDeviceId;
                return true;
            }

            if (_endpointsById.ContainsKey(portName))
            {
                endpointDeviceId = portName;
                return true;
            }

            RefreshDevices();

            if (_endpointsByName.TryGetValue(portName, out byName) &&
                !string.IsNullOrWhiteSpace(byName.EndpointDeviceId))
            {
                endpointDeviceId = byName.EndpointDeviceId;
                return true;
            }

            if (_endpointsById.ContainsKey(portName))
            {
                endpointDeviceId = portName;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Holds one shared connection with its display name and separate input and output user
        /// counts. The counts are plain fields, changed by the open and close methods under _gate,
        /// and raised to 1 by TryGetOpenConnectionForSend.
        /// </summary>
        private sealed class OpenEndpoint
        {
            public OpenEndpoint(MidiEndpointConnection connection, string name)
            {
                Connection = connection;
                Name = name;
            }

            public MidiEndpointConnection Connection { get; }
            public string Name { get; set; }
            public int InputRefs;
            public int OutputRefs;
        }
    }
}
