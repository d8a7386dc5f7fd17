/*
 * Manages OSC over UDP for named clients, where each registration pairs a receive port, a remote
 * IP filter, a default target and an optional local send port. Connect records the registration,
 * then shares one InboundListener per receive port and one OutboundSender per local send port
 * among clients. Each of these tracks its users, so Disconnect disposes a socket once its last
 * user leaves. Received datagrams are parsed on a background loop, bundles are flattened, and each
 * message goes to every subscriber on that port whose filter matches the sender's address. Sends
 * look up the client's socket under the shared lock, then send outside it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rug.Osc.Core;

namespace OSC
{
    public class OscController : IDisposable
    {
        /// <summary>
        /// Guards _inboundListeners, _outboundSenders and _clients. The sends take it only to pick
        /// a socket and release it before awaiting the network call.
        /// </summary>
        private readonly object _lock = new();

        // Inbound: one UdpClient per registered inPort
        private readonly Dictionary<int, InboundListener> _inboundListeners = new();

        // Outbound: one shared sender per localSendPort (no local port = shared default sender)
        private readonly Dictionary<int, OutboundSender> _outboundSenders = new();
        /// <summary>
        /// Unbound client used by any registration without a local send port, or whose port has no
        /// sender entry; the operating system picks its source port on first send.
        /// </summary>
        private readonly UdpClient _defaultSender = new();

        /// <summary>
        /// Keyed by clientId, with at most one registration per id because Connect disconnects an
        /// existing one first.
        /// </summary>
        private readonly Dictionary<string, ClientRegistration> _clients = new();

        private static OscController instance;
        private static object instanceLock = new object();
        /// <summary>
        /// Lazily creates one shared controller under instanceLock, so concurrent first calls get
        /// the same object; the default constructor is still public, so separate instances can also
        /// be made.
        /// </summary>
        public static OscController Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if(instance == null)
                    {
                        instance = new OscController();
                    }
                }
                return instance;
            }
        }


        public delegate void OscMessageReceivedHandler(
            string clientId,
            IPAddress remoteIp,
            int inPort,
            OscMessage message);


        // -------------------------------------------------------
        // CONNECT
        // -------------------------------------------------------

        /// <summary>
        /// paraMeters:
        /// clientId          = Unikt id, t.ex "lyssnare1"
        /// targetIp          = RemoteIpFilter: Specifik IP som denna lyssnare tar emot ifrån (kan vara "*" för att ta emot från alla IP)
        /// receivePort       = Vilken port den socket ska lyssna på.
        /// targetPort        = default UDP port som meddelanden skickas till
        /// localSendPort     = Lokal port som avsändaren skickar ifrån. null = gemensam standard-UdpClient
        /// onMessageReceived = funktionen som används för att ta emot meddelanden
        /// </summary>
        public void Connect(
            string clientId, 
            string targetIp, 
            int receivePort, 
            int targetPort, 
            int? localSendPort, 
            OscMessageReceivedHandler onMessageReceived)
        {
            // Validation runs before the lock, so bad arguments change no state.
            ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
            ArgumentException.ThrowIfNullOrWhiteSpace(targetIp);
            ArgumentNullException.ThrowIfNull(onMessageReceived);

            lock (_lock)
            {
                // Reconnecting an id first releases its old ports; C# locks are reentrant, so
                // Disconnect can take _lock again here.
                if (_clients.ContainsKey(clientId))
                    Disconnect(clientId);

                var reg = new ClientRegistration(
                    clientId, 
                    targetIp.Trim(), 
                    receivePort, 
                    targetPort, 
                    localSendPort, 
                    onMessageReceived);

                // The registration is stored before any socket is opened so that the catch below
                // can roll everything back through Disconnect.
                _clients[clientId] = reg;
                try
                {

                // Inbound listener for this port
                if (!_inboundListeners.TryGetValue(receivePort, out var inbound))
                {
                    // Binding happens in this constructor, so a port already in use throws here
                    // and the catch removes the registration. Example: two clients on receivePort
                    // 9000 share this one listener, each added as a subscriber.
                    inbound = new InboundListener(receivePort);
                    _inboundListeners[receivePort] = inbound;
                }
                inbound.AddSubscriber(reg);

                // Outbound sender for this local port (or shared default)
                if (localSendPort.HasValue)
                {
                    // Clients naming the same local send port share one bound UdpClient; the
                    // sender keeps their ids so it can be closed when the last one leaves.
                    int key = localSendPort.Value;
                    if (!_outboundSenders.TryGetValue(key, out var sender))
                    {
                        sender = new OutboundSender(key);
                        _outboundSenders[key] = sender;
                    }
                    sender.AddUser(clientId);
                }
                }
                catch
                {
                    // A failed bind leaves nothing behind for this id.
                    Disconnect(clientId);
                    // Rethrows the original exception after cleanup so callers still see why
                    // binding failed.
                    throw;
                }
            }
        }
        public void Disconnect(string clientId)
        {
            lock (_lock)
            {
                // Unknown ids return without effect, so calling Disconnect twice is harmless.
                if (!_clients.Remove(clientId, out var reg)) return;

                // Remove from inbound listener
                if (_inboundListeners.TryGetValue(reg.InPort, out var inbound))
                {
                    inbound.RemoveSubscriber(clientId);
                    // The listener is disposed only when no subscribers remain, which stops its
                    // receive loop and frees the port for a later Connect.
                    if (!inbound.HasSubscribers)
                    {
                        inbound.Dispose();
                        _inboundListeners.Remove(reg.InPort);
                    }
                }

                // Remove from outbound sender
                if (reg.LocalSendPort.HasValue && _outboundSenders.TryGetValue(reg.LocalSendPort.Value, out var sender))
                {
                    sender.RemoveUser(clientId);
                    if (!sender.HasUsers)
                    {
                        sender.Dispose();
                        _outboundSenders.Remove(reg.LocalSendPort.Value);
                    }
                }
            }
        }
        public bool IsConnected(string clientId)
        {
            lock (_lock) return _clients.ContainsKey(clientId);
        }
        public async Task SendAsync(string clientId, string address, params object[] arguments)
        {
            // Builds the message from the address and arguments, then sends it to the registered
            // target.
            var message = new OscMessage(address, arguments);
            await SendAsync(clientId, message);
        }
        public async Task SendAsync(string clientId, OscMessage message)
        {
            string targetIp;
            int targetPort;

            lock (_lock)
            {
                if (!_clients.TryGetValue(clientId, out var reg))
                    throw new InvalidOperationException($"Klienten '{clientId}' är inte ansluten.");

                // A wildcard filter names no single destination, so this overload refuses it and
                // an explicit IP must go through SendToAsync.
                if (reg.RemoteIpFilter == "*")
                    throw new InvalidOperationException(
                        $"Klienten '{clientId}' är registrerad med '*' och måste anropa SendToAsync med en specifik destinations-IP.");

                // Values are copied out under the lock because the registration may be replaced or
                // removed once it is released.
                targetIp = reg.RemoteIpFilter;
                targetPort = reg.TargetPort;
            }

            // Återanvänd den generella metoden med registrerade värden
            await SendToAsync(clientId, targetIp, targetPort, message);
        }
        public async Task SendToAsync(string clientId, string targetIp, int targetPort, string address, params object[] arguments)
        {
            var message = new OscMessage(address, arguments);
            await SendToAsync(clientId, targetIp, targetPort, message);
        }
        /// <summary>
        /// Picks the socket under the lock, then serializes and sends without holding it, so slow
        /// sends do not block Connect or Disconnect.
        /// </summary>
        public async Task SendToAsync(string clientId, string targetIp, int targetPort, OscMessage message)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
            ArgumentException.ThrowIfNullOrWhiteSpace(targetIp);
            ArgumentNullException.ThrowIfNull(message);

            UdpClient senderClient;
            lock (_lock)
            {
                if (!_clients.TryGetValue(clientId, out var reg))
                    throw new InvalidOperationException($"Klienten '{clientId}' är inte ansluten.");

                // Använd klientens lokala sändarport om den finns i registret, annars används ett standard-UdpClient
                if (reg.LocalSendPort.HasValue &&
                    _outboundSenders.TryGetValue(reg.LocalSendPort.Value, out var sender))
                {
                    senderClient = sender.Client;
                }
                else
                {
                    senderClient = _defaultSender;
                }
            }

            // Serialization and address parsing happen outside the lock; IPAddress.Parse does no
            // DNS lookup, so a host name throws FormatException.
            byte[] bytes = message.ToByteArray();
            IPEndPoint endpoint = new(IPAddress.Parse(targetIp), targetPort);
            
            await senderClient.SendAsync(bytes, bytes.Length, endpoint);
        }
        // -------------------------------------------------------
        // DISPOSE
        // -------------------------------------------------------
 
        public void Dispose()
        {
            // Closing listeners cancels their loops; registrations are dropped here without going
            // through Disconnect.
            lock (_lock)
            {
                foreach (var l in _inboundListeners.Values) l.Dispose();
                _inboundListeners.Clear();

                foreach (var s in _outboundSenders.Values) s.Dispose();
                _outboundSenders.Clear();

                _clients.Clear();
            }
            _defaultSender.Dispose();
        }

        // -------------------------------------------------------
        // INNER TYPES
        // -------------------------------------------------------

        private record ClientRegistration(
            string ClientId,
            string RemoteIpFilter, // "*" for any IP
            int InPort,
            int TargetPort,
            int? LocalSendPort,
            OscMessageReceivedHandler Callback);

        /// <summary>
        /// Owns one UDP socket bound to all interfaces on a port and a background loop that parses
        /// datagrams and fans messages out to its subscribers.
        /// </summary>
        private sealed class InboundListener : IDisposable
        {
            public bool HasSubscribers => !_subscribers.IsEmpty;

            /// <summary>
            /// Concurrent because the receive loop enumerates it on a worker thread without the
            /// controller's lock while Connect and Disconnect change it.
            /// </summary>
            private readonly ConcurrentDictionary<string, ClientRegistration> _subscribers = new();
            private readonly CancellationTokenSource _cts = new();
            private readonly int _port;
            private readonly UdpClient _udpClient;

            public InboundListener(int port)
            {
                _port = port;
                _udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                // The loop runs on the thread pool and its task is discarded, so its ending is
                // observed only through the catches below.
                _ = Task.Run(ListenLoopAsync);
            }

            public void AddSubscriber(ClientRegistration reg) =>
                _subscribers[reg.ClientId] = reg;

            public void RemoveSubscriber(string clientId) =>
                _subscribers.TryRemove(clientId, out _);

            private async Task ListenLoopAsync()
            {
                try
                {
                    while (!_cts.Token.IsCancellationRequested)
                    {
                        // The token lets Dispose end a pending receive with
                        // OperationCanceledException; disposing the socket can instead raise
                        // ObjectDisposedException, and both end the loop quietly.
                        var result = await _udpClient.ReceiveAsync(_cts.Token);
                        var remoteIp = result.RemoteEndPoint.Address;

                        try
                        {
                            // A datagram that fails to parse or dispatch is dropped and the loop
                            // moves on to the next one.
                            OscPacket packet = OscPacket.Read(result.Buffer, result.Buffer.Length);
                            DispatchPacket(packet, remoteIp);
                        }
                        catch { /* ignore malformed packets */ }
                    }
                }
                catch (OperationCanceledException) { }
                catch (ObjectDisposedException) { }
            }

            private void DispatchPacket(OscPacket packet, IPAddress remoteIp)
            {
                // Bundles are flattened recursively, so messages in nested bundles are each
                // delivered with the same sender address; time tags are not used.
                if (packet is OscMessage msg)
                    Notify(msg, remoteIp);
                else if (packet is OscBundle bundle)
                    foreach (var inner in bundle)
                        DispatchPacket(inner, remoteIp);
            }

            private void Notify(OscMessage message, IPAddress remoteIp)
            {
                string remoteIpStr = remoteIp.ToString();

                // Enumerating a ConcurrentDictionary does not throw if subscribers change
                // meanwhile, so a client added or removed during dispatch may or may not be
                // called.
                foreach (var (_, reg) in _subscribers)
                {
                    bool ipMatch = reg.RemoteIpFilter == "*" || reg.RemoteIpFilter == remoteIpStr;
                    if (!ipMatch) continue;

                    // Callbacks run on the receive loop's thread, so a slow one delays later
                    // messages on this port; exceptions are swallowed per subscriber.
                    try { reg.Callback(reg.ClientId, remoteIp, _port, message); }
                    catch { /* don't let one callback block others */ }
                }
            }

            public void Dispose()
            {
                // Cancel comes first so the loop sees the request, then the socket is closed to
                // release the port.
                _cts.Cancel();
                _udpClient.Dispose();
                _cts.Dispose();
            }
        }

        /// <summary>
        /// Holds a UdpClient bound to a fixed local port plus the ids using it; it is only reached
        /// under the controller's lock, so a plain HashSet is enough.
        /// </summary>
        private sealed class OutboundSender : IDisposable
        {
            public UdpClient Client { get; }
            public bool HasUsers => _users.Count > 0;

            private readonly HashSet<string> _users = [];

            public OutboundSender(int port)
            {
                Client = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            }

            /// <summary>
            /// A duplicate id is ignored by the set, and Connect never adds one twice since it
            /// disconnects an existing id first.
            /// </summary>
            public void AddUser(string clientId) => _users.Add(clientId);
            public void RemoveUser(string clientId) => _users.Remove(clientId);

            public void Dispose() => Client.Dispose();
        }
    }
}
