// Stand-in for the host-connection SDK library (BarRaider.SdTools): the WebSocket to the host and each action's connection.
using System.Net.WebSockets;
using System.Text;
using BarRaider.SdTools.Communication;
using BarRaider.SdTools.Communication.SDEvents;
using BarRaider.SdTools.Events;
using BarRaider.SdTools.Wrappers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BarRaider.SdTools.Communication
{
	/// <summary>The plugin's one socket to the host (UUID = the plugin's registration id). Its events are raw: every context's.</summary>
	public class StreamDeckConnection
	{
		private readonly ClientWebSocket socket = new ClientWebSocket();
		private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

		public string UUID { get; }

		public event EventHandler<SDEventReceivedEventArgs<PropertyInspectorDidDisappearEvent>> OnPropertyInspectorDidDisappear;

		internal StreamDeckConnection(string uuid) { UUID = uuid; }

		internal async Task ConnectAsync(int port, string registerEvent)
		{
			await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), CancellationToken.None);
			await SendAsync(new JObject { ["event"] = registerEvent, ["uuid"] = UUID });
		}

		/// <summary>Next whole text message, or null once the host has closed the socket.</summary>
		internal async Task<JObject> ReceiveAsync()
		{
			var buffer = new byte[65536];
			using var message = new MemoryStream();
			try
			{
				while (true)
				{
					var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
					if (result.MessageType == WebSocketMessageType.Close)
					{
						await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
						return null;
					}
					message.Write(buffer, 0, result.Count);
					if (result.EndOfMessage)
						return JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
				}
			}
			catch (WebSocketException)
			{
				return null;
			}
		}

		/// <summary>A send that fails (socket gone) is logged, not thrown, so fire-and-forget callers never fault.</summary>
		internal async Task SendAsync(JObject message)
		{
			await sendLock.WaitAsync();
			try
			{
				await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToString(Formatting.None)), WebSocketMessageType.Text, true, CancellationToken.None);
			}
			catch (Exception ex) when (ex is WebSocketException || ex is InvalidOperationException || ex is ObjectDisposedException)
			{
				Logger.Instance.Log(TracingLevel.ERROR, $"StreamDeckConnection:Send [{message["event"]} failed: {ex.Message}]");
			}
			finally
			{
				sendLock.Release();
			}
		}

		internal void PropertyInspectorDidDisappear(PropertyInspectorDidDisappearEvent e) => OnPropertyInspectorDidDisappear?.Invoke(this, new(e));
	}
}

namespace BarRaider.SdTools
{
	public interface ISDConnection
	{
		string ContextId { get; }
		string DeviceId { get; }
		StreamDeckConnection StreamDeckConnection { get; }
		event EventHandler<SDEventReceivedEventArgs<SendToPlugin>> OnSendToPlugin;
		event EventHandler<SDEventReceivedEventArgs<PropertyInspectorDidDisappear>> OnPropertyInspectorDidDisappear;
		event EventHandler<SDEventReceivedEventArgs<TitleParametersDidChange>> OnTitleParametersDidChange;
		event EventHandler<SDEventReceivedEventArgs<DidReceiveDeepLink>> OnDeepLinkReceived;
		event EventHandler<SDEventReceivedEventArgs<DeviceDidConnect>> OnDeviceDidConnect;
		event EventHandler<SDEventReceivedEventArgs<DeviceDidDisconnect>> OnDeviceDidDisconnect;
		Task SetTitleAsync(string title);
		Task SetImageAsync(string image);
		Task SetDefaultImageAsync();
		Task SetStateAsync(uint state);
		Task SetSettingsAsync(JObject settings);
		Task SetGlobalSettingsAsync(JObject settings, bool triggerDidReceiveGlobalSettings = true);
		Task GetGlobalSettingsAsync();
		Task SendToPropertyInspectorAsync(JObject payload);
		Task SetFeedbackAsync(Dictionary<string, object> feedback);
		Task SetFeedbackLayoutAsync(string layout);
		Task ShowAlert();
		void Dispose();
	}

	/// <summary>One action context's view of the host: what it sends goes out with its context; the events are those of its context (device and deep-link events reach every context).</summary>
	public class SDConnection : ISDConnection, IDisposable
	{
		private readonly string actionId;
		private bool disposed;

		public string ContextId { get; }
		public string DeviceId { get; }
		public StreamDeckConnection StreamDeckConnection { get; }

		public event EventHandler<SDEventReceivedEventArgs<SendToPlugin>> OnSendToPlugin;
		public event EventHandler<SDEventReceivedEventArgs<PropertyInspectorDidDisappear>> OnPropertyInspectorDidDisappear;
		public event EventHandler<SDEventReceivedEventArgs<TitleParametersDidChange>> OnTitleParametersDidChange;
		public event EventHandler<SDEventReceivedEventArgs<DidReceiveDeepLink>> OnDeepLinkReceived;
		public event EventHandler<SDEventReceivedEventArgs<DeviceDidConnect>> OnDeviceDidConnect;
		public event EventHandler<SDEventReceivedEventArgs<DeviceDidDisconnect>> OnDeviceDidDisconnect;

		internal SDConnection(StreamDeckConnection streamDeckConnection, string contextId, string actionId, string deviceId)
		{
			StreamDeckConnection = streamDeckConnection;
			ContextId = contextId;
			this.actionId = actionId;
			DeviceId = deviceId;
		}

		private Task Send(string evt, JObject payload = null, string context = null)
		{
			var message = new JObject { ["event"] = evt, ["context"] = context ?? ContextId };
			if (payload != null)
				message["payload"] = payload;
			return StreamDeckConnection.SendAsync(message);
		}

		/// <summary>
		/// The title always goes out with target 0 and no state, while the library's SetTitleAsync
		/// also takes an optional state and target to pass on.
		/// </summary>
		public Task SetTitleAsync(string title) => Send("setTitle", new JObject { ["title"] = title, ["target"] = 0 });
		/// <summary>null resets the key to the image of the manifest.</summary>
		public Task SetImageAsync(string image) => Send("setImage", new JObject { ["image"] = image, ["target"] = 0 });
		public Task SetDefaultImageAsync() => SetImageAsync(null);
		public Task SetStateAsync(uint state) => Send("setState", new JObject { ["state"] = state });
		public Task SetSettingsAsync(JObject settings) => Send("setSettings", settings);

		/// <summary>With triggerDidReceiveGlobalSettings the settings are asked back, so the host answers with didReceiveGlobalSettings.</summary>
		public async Task SetGlobalSettingsAsync(JObject settings, bool triggerDidReceiveGlobalSettings = true)
		{
			await Send("setGlobalSettings", settings, StreamDeckConnection.UUID);
			if (triggerDidReceiveGlobalSettings)
				await GetGlobalSettingsAsync();
		}

		public Task GetGlobalSettingsAsync() => Send("getGlobalSettings", null, StreamDeckConnection.UUID);

		public Task SendToPropertyInspectorAsync(JObject payload) =>
			StreamDeckConnection.SendAsync(new JObject { ["event"] = "sendToPropertyInspector", ["context"] = ContextId, ["action"] = actionId, ["payload"] = payload });

		public Task SetFeedbackAsync(Dictionary<string, object> feedback) => Send("setFeedback", JObject.FromObject(feedback));
		public Task SetFeedbackLayoutAsync(string layout) => Send("setFeedbackLayout", new JObject { ["layout"] = layout });
		public Task ShowAlert() => Send("showAlert");

		/// <summary>Stops this connection's events; sending still works.</summary>
		public void Dispose() => disposed = true;

		internal void SendToPluginReceived(SendToPlugin e) { if (!disposed) OnSendToPlugin?.Invoke(this, new(e)); }
		internal void PropertyInspectorDidDisappear(PropertyInspectorDidDisappear e) { if (!disposed) OnPropertyInspectorDidDisappear?.Invoke(this, new(e)); }
		internal void TitleParametersDidChange(TitleParametersDidChange e) { if (!disposed) OnTitleParametersDidChange?.Invoke(this, new(e)); }
		internal void DeepLinkReceived(DidReceiveDeepLink e) { if (!disposed) OnDeepLinkReceived?.Invoke(this, new(e)); }
		internal void DeviceDidConnect(DeviceDidConnect e) { if (!disposed) OnDeviceDidConnect?.Invoke(this, new(e)); }
		internal void DeviceDidDisconnect(DeviceDidDisconnect e) { if (!disposed) OnDeviceDidDisconnect?.Invoke(this, new(e)); }
	}
}
