/*
 * Pauses a script timer for the current context after normalizing the name the script passed.
 * NormalizeTimerName maps the name onto a "t_" form when global or an "lt_" form when local. This
 * lets a script write either prefix, a leading '@', or no prefix at all.
 */
using StreamDeck_Midi.Script;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    /// <summary>
    /// C# implementation of ScriptTimerController.TimerPause, used by JS scripts.
    /// </summary>
    internal sealed class TimerPause : JintAction
    {
        private readonly string name;
        private readonly bool isGlobal;

        public TimerPause(string name, bool isGlobal = false)
        {
            this.name = name ?? string.Empty;
            this.isGlobal = isGlobal;
        }

        internal override object Execute()
        {
            ScriptTimerController.PauseTimer(contextId, NormalizeTimerName(name, isGlobal));
            return null;
        }

        private static string NormalizeTimerName(string name, bool isGlobal)
        {
            // Surrounding whitespace and any leading '@' characters are removed before ShortName
            // is applied.
            name = ScriptTimerController.ShortName(name.Trim().TrimStart('@'));

            if (isGlobal)
            {
                // Global case: a name IsLocalTimer accepts, such as "lt_a", loses its first three
                // characters and gains "t_", giving "t_a". A bare "a" that IsTimer rejects also
                // becomes "t_a".
                if (ScriptTimerController.IsLocalTimer(name))
                    name = "t_" + name.Substring("lt_".Length);

                if (!ScriptTimerController.IsTimer(name))
                    name = "t_" + name;
            }
            else
            {
                if (!ScriptTimerController.IsLocalTimer(name))
                {
                    // Local case, when IsLocalTimer rejects the name: "t_a" or "T_a" becomes
                    // "lt_a" (the prefix check ignores case), and "a" becomes "lt_a".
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
