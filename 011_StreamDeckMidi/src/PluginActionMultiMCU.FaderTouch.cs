/*
 * Waits up to 500 ms on a thread that is handed a CancellationToken and, unless the token is
 * cancelled first, sends the fader touch-off with a lock; global settings are passed to
 * GlobalSettings.
 */
using BarRaider.SdTools;
using BarRaider.SdTools.Events;
using StreamDeckLogger;
using System;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace StreamDeck_Midi
{
	public partial class PluginActionMultiMCU : EncoderBase
	{
		private void FaderTouchHandler(object token)
		{
			try { 
				if(MyLogger.ShouldILogLevel2)
					StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MultiMCU:FaderTouchHandler [" + Connection?.ContextId + " start]");
									
				// The thread argument arrives as object, so it must be unboxed as a
				// CancellationToken.
				CancellationToken cancellationToken = (CancellationToken)token;
				// Cancelling the token ends this wait at once rather than after the full 500 ms.
				WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(500));
				// WaitAny also returns on timeout, so the token is checked to tell cancellation
				// apart from the timeout.
				if (cancellationToken.IsCancellationRequested)
				{
					if(MyLogger.ShouldILogLevel2)
						StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MultiMCU:FaderTouchHandler [" + Connection?.ContextId + " cancelled]");
					
					return;
				}
				
				if(MyLogger.ShouldILog)
					StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "MultiMCU:FaderTouchHandler [" + Connection?.ContextId + " restoring layout]");
				
				SendFaderTouchOffWithLock();
			} 
			catch { }
		}

		public override void OnTick() { }
		

		public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload) { GlobalSettings.ReceivedGlobalSettings(payload); }
	}
}
