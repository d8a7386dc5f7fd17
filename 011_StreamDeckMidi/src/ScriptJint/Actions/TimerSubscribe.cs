/*
 * Registers the current context as a user of a named script timer, together with a millisecond
 * level, through AddTimerReference. The timer name is normalized first, so scripts can refer to a
 * global "t_" or local "lt_" timer with or without the prefix or a leading '@'.
 */
using StreamDeck_Midi.Script;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    /// <summary>
    /// C# implementation of ScriptTimerController.TimerSubscribe, used by JS scripts.
    /// </summary>
    internal sealed class TimerSubscribe : JintAction
    {
        private readonly string name;
        private readonly int levelMs;
        private readonly bool isGlobal;

        public TimerSubscribe(string name, int levelMs, bool isGlobal = false)
        {
            this.name = name ?? string.Empty;
            // levelMs is stored unchanged and passed as-is to AddTimerReference.
            this.levelMs = levelMs;
            this.isGlobal = isGlobal;
        }

        internal override object Execute()
        {
            ScriptTimerController.AddTimerReference(contextId, NormalizeTimerName(name, isGlobal), levelMs);
            return null;
        }

        private static string NormalizeTimerName(string name, bool isGlobal)
        {
            // Trimming and removing leading '@' happen before ShortName.
            name = ScriptTimerController.ShortName(name.Trim().TrimStart('@'));

            if (isGlobal)
            {
                // Global: a name IsLocalTimer accepts, such as "lt_c", becomes "t_c" by dropping
                // three characters. A name IsTimer rejects, such as "c", becomes "t_c".
                if (ScriptTimerController.IsLocalTimer(name))
                    name = "t_" + name.Substring("lt_".Length);

                if (!ScriptTimerController.IsTimer(name))
                    name = "t_" + name;
            }
            else
            {
                if (!ScriptTimerController.IsLocalTimer(name))
                {
                    // Local, for a name IsLocalTimer rejects: "t_c" (any case) becomes "lt_c", and
                    // "c" becomes "lt_c".
                    if (name.StartsWith("t_", System.StringComparison.InvariantCultureIgnoreCase))
                        name = "lt_" + name.Substring("t_".Length);
                    else
                        name = "lt_" + name;
                }
            }

            return name;
        }
    }
}
