using StreamDeck_Midi.Script;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
    internal sealed class TimerApi
    {
        private readonly ScriptEngine_JavaScript se;

        public TimerApi(ScriptEngine_JavaScript se) => this.se = se;

        /// <summary>
        /// The script's isGlobal flag is passed on inverted, as a "local" flag. null stays null.
        /// The reference is registered before RunTimer so that it exists when the timer starts.
        /// </summary>
        public void run(string name, int callbacktime, bool? isGlobal = false)
        {
            ScriptTimerController.AddTimerReference(se.ContextId, name, callbacktime, isGlobal == null ? null : !isGlobal.Value);
            ScriptTimerController.RunTimer(se.ContextId, name, isGlobal == null ? null : !isGlobal.Value);
        }

        /// <summary>
        /// The timer is paused first, then its references are removed. The same inversion of
        /// isGlobal applies as in run.
        /// </summary>
        public void pause(string name, bool? isGlobal = false)
        {
            ScriptTimerController.PauseTimer(se.ContextId, name, isGlobal == null ? null : !isGlobal.Value);
            ScriptTimerController.RemoveTimerReferences(se.ContextId, name, isGlobal == null ? null : !isGlobal.Value);
        }

        /// <summary>
        /// The reference is added again with the new callbacktime before restarting, so the restart
        /// uses the updated interval.
        /// </summary>
        public void restart(string name, int callbacktime, bool? isGlobal = false)
        {
            ScriptTimerController.AddTimerReference(se.ContextId, name, callbacktime, isGlobal == null ? null : !isGlobal.Value);
            ScriptTimerController.RestartTimer(se.ContextId, name, isGlobal == null ? null : !isGlobal.Value);
        }

        public void reset(string name, bool? isGlobal = false)
        {
            ScriptTimerController.ResetTimer(se.ContextId, name, isGlobal == null ? null : !isGlobal.Value);
            ScriptTimerController.RemoveTimerReferences(se.ContextId, name, isGlobal == null ? null : !isGlobal.Value);
        }

        /// <summary>
        /// Unlike the other methods, this one takes isLocal and passes it through without inverting
        /// it.
        /// </summary>
        public int value(string name, bool? isLocal = true) => ScriptTimerController.GetTimerValue(se.ContextId, name, isLocal);
    }
}
