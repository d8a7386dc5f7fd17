/*
 * Lets scripts run, pause, restart, reset and read named timers; each call passes the engine's
 * context id together with the name to ScriptTimerController, and value returns the count as an
 * int.
 */
namespace StreamDeck_Midi.ScriptJint.HostApis
{
	internal sealed class TimerApi
	{
		private readonly ScriptEngine se;
		public TimerApi(ScriptEngine se) => this.se = se;

		public void run(string name) => StreamDeck_Midi.Script.ScriptTimerController.RunTimer(se.ContextId, name);
		public void pause(string name) => StreamDeck_Midi.Script.ScriptTimerController.PauseTimer(se.ContextId, name);
		public void restart(string name) => StreamDeck_Midi.Script.ScriptTimerController.RestartTimer(se.ContextId, name);
		public void reset(string name) => StreamDeck_Midi.Script.ScriptTimerController.ResetTimer(se.ContextId, name);
		public int value(string name) => StreamDeck_Midi.Script.ScriptTimerController.GetTimerValue(se.ContextId, name);
	}
}
