/*
 * Starts a named script timer for the current context through ScriptTimerController.RunTimer. The
 * script's name is first rewritten into a "t_" global or "lt_" local form depending on isGlobal,
 * so any prefix or a leading '@' is accepted.
 */
using StreamDeck_Midi.Script;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    /// <summary>
    /// C# implementation of ScriptTimerController.TimerRun, used by JS scripts.
    /// </summary>
    internal sealed class TimerRun : JintAction
    {
        private readonly string name;
        private readonly bool isGlobal;

        public TimerRun(string name, bool isGlobal = false)
        {
            this.name = name ?? string.Empty;
            this.isGlobal = isGlobal;
        }

        internal override object Execute()
        {
            ScriptTimerController.RunTimer(contextId, NormalizeTimerName(name, isGlobal));
            return null;
        }

        private static string NormalizeTimerName(string name, bool isGlobal)
        {
            // Whitespace and leading '@' characters go first, then ShortName reduces the rest.
            name = ScriptTimerController.ShortName(name.Trim().TrimStart('@'));

            if (isGlobal)
            {
                // Global: if IsLocalTimer accepts the name, its first three characters are
                // replaced by "t_", so "lt_b" becomes "t_b". If IsTimer still rejects the name
                // afterwards, "t_" is put in front, so "b" becomes "t_b".
                if (ScriptTimerController.IsLocalTimer(name))
                    name = "t_" + name.Substring("lt_".Length);

                if (!ScriptTimerController.IsTimer(name))
                    name = "t_" + name;
            }
            else
            {
                if (!ScriptTimerController.IsLocalTimer(name))
                {
                    // Local: a name IsLocalTimer rejects has a leading "t_" (case ignored) turned
                    // into "lt_", so "t_b" becomes "lt_b". Any other such name gets "lt_"
                    // prepended.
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
