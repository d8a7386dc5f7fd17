using System;
using System.IO;
using System.Threading;
using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi;
using StreamDeck_Midi.FaderV2;
using StreamDeck_Midi.Script;
using Throttler;

namespace StreamDeck_Midi
{
	internal class Program
	{
		/// <summary>
		///     Main Program. Reads command line args
		/// </summary>
		/// <param name="args"></param>
		private static void Main(string[] args)
		{
			try
			{
				// Failures here, including debugger wait, are swallowed so the plugin still
				// starts.
				StreamDeckLogger.MyLogger.LogFirstStart(null, "Midi");
				if (File.Exists(Path.Combine(Tools.PluginPath, "WaitForDebug.txt")))
				{
					StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, "Midi:Main [Waiting for debugger...]");
					// Polls every 100 ms with no timeout while the marker file exists.
					while (!System.Diagnostics.Debugger.IsAttached)
					{
						Thread.Sleep(100);
					}
				}
			}
			catch
			{
			}

			try
			{
				// Run returns only when the host disconnects, so cleanup runs afterwards.
				SDWrapper.Run(args);
				OnPluginDisconnect();
			}
			catch (Exception ex)
			{ 
				StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"{nameof(Program)}:{nameof(Main)} [Exception: {ex}]");
			}

			//Kill logger
			Logger.Instance.ShutDown();
		}

		/// <summary>
		/// Releases controllers and caches; MIDI output goes first, logging last, so later steps
		/// can still log.
		/// </summary>
		private static void OnPluginDisconnect()
        {
            try
            {
				if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"{nameof(Program)}:{nameof(OnPluginDisconnect)} [CleanUp starting]");

				// Cleanup Midi Output
				MidiController.Instance.Dispose();
				BackgroundScriptController.Cleanup();
				ScriptTimerController.CleanUp();

				MCUFileController.CleanUp();
				dbCurveFileController.CleanUp();

				ListOptionsFileController.CleanUp();
				TranslationController.CleanUp();
				VPotFileController.CleanUp();
				FaderFileController.CleanUp();

				UserSettings.CleanUp();

				PredefinedScriptFileController.CleanUp();

				Throttle.CleanUp();

				ImageCacheController2.ImageController.Cleanup();
				LayoutFileController.CleanUp();

				// Logging is cleaned up before the final INFO message, which still relies on Log
				// working afterwards.
				StreamDeckLogger.MyLogger.CleanUp();

				StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"{nameof(Program)}:{nameof(OnPluginDisconnect)} [CleanUp finished]");
			}
			catch (Exception ex)
            {
				// One failing step stops all later cleanup steps.
				if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"{nameof(Program)}:{nameof(OnPluginDisconnect)}. Exception {ex}");
			}

		}
    } //End of Class
}
