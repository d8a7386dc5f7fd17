using System;
using BarRaider.SdTools;
using Jint;
using Jint.Native;
using StreamDeckLogger;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
	/// <summary>
	/// Backs the script-side console object; each call goes to stdout or stderr and, depending on
	/// level, to the plugin log.
	/// </summary>
	internal sealed class ConsoleApi
	{
		private readonly ScriptEngine_JavaScript se;

		public ConsoleApi(ScriptEngine_JavaScript se) => this.se = se;

		public void log(params JsValue[] args) => Write(TracingLevel.INFO, "log", args, requireLoggingEnabled: true);
		public void info(params JsValue[] args) => Write(TracingLevel.INFO, "info", args, requireLoggingEnabled: true);
		public void debug(params JsValue[] args) => Write(TracingLevel.DEBUG, "debug", args, requireLoggingEnabled: true);
		public void warn(params JsValue[] args) => Write(TracingLevel.WARN, "warn", args, requireLoggingEnabled: false);
		public void error(params JsValue[] args) => Write(TracingLevel.ERROR, "error", args, requireLoggingEnabled: false);

		private void Write(TracingLevel level, string method, JsValue[] args, bool requireLoggingEnabled)
		{
			// Any failure while formatting or logging is swallowed so a script's console call can
			// never throw back into the script.
			try
			{
				string msg = BuildMessage(args);
				string line = $"ScriptEngine_JS:console.{method} [{se.ContextId} {msg}]";
				// Warnings and errors go to stderr, everything else to stdout, so both streams
				// always see every call.
				if (level == TracingLevel.ERROR || level == TracingLevel.WARN)
					Console.Error.WriteLine(line);
				else
					Console.Out.WriteLine(line);
				// The console write happens before this check, so log/info/debug still reach
				// stdout when plugin logging is off; warn and error are always logged.
				if (requireLoggingEnabled && !MyLogger.ShouldILog)
					return;
				MyLogger.Log(level, line);
			}
			catch
			{
			}
		}

		private static string BuildMessage(JsValue[] args)
		{
			if (args == null || args.Length == 0)
				return string.Empty;
			var sb = new System.Text.StringBuilder();
			for (int i = 0; i < args.Length; i++)
			{
				if (i > 0) sb.Append(' ');
				sb.Append(FormatArg(args[i]));
			}
			return sb.ToString();
		}

		private static string FormatArg(JsValue v)
		{
			if (v.IsNull()) return "null";
			if (v.IsUndefined()) return "undefined";
			if (v.IsString()) return v.AsString();
			if (v.IsBoolean()) return v.AsBoolean() ? "true" : "false";
			// Invariant culture keeps numbers like 1.5 from printing as "1,5" on comma-decimal
			// systems.
			if (v.IsNumber()) return v.AsNumber().ToString(System.Globalization.CultureInfo.InvariantCulture);
			return v.ToString();
		}
	}
}
