/*
 * Restarts a named script timer for the current context. Before calling ScriptTimerController, the
 * name is normalized to a "t_" global or "lt_" local form, so scripts may omit the prefix or use
 * the other scope's prefix.
 */
using StreamDeck_Midi.Script;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    /// <summary>
    /// C# implementation of ScriptTimerController.TimerRestart, used by JS scripts.
    /// </summary>
    internal sealed class TimerRestart : JintAction
    {
        private readonly string name;
        private readonly bool isGlobal;

        public TimerRestart(string name, bool isGlobal = false)
        {
            this.name = name ?? string.Empty;
            this.isGlobal = isGlobal;
        }

        internal override object Execute()
        {
            ScriptTimerController.RestartTimer(contextId, NormalizeTimerName(name, isGlobal));
            return null;
        }

        private static string NormalizeTimerName(string name, bool isGlobal)
        {
            // The name is trimmed and stripped of leading '@' before ShortName, so "  @x " is
            // shortened as "x".
            name = ScriptTimerController.ShortName(name.Trim().TrimStart('@'));

            if (isGlobal)
            {
                // Global: a local-style name that IsLocalTimer accepts, such as "lt_x", becomes
                // "t_x". A name IsTimer then still rejects gets "t_" prepended, so "x" becomes
                // "t_x".
                if (ScriptTimerController.IsLocalTimer(name))
                    name = "t_" + name.Substring("lt_".Length);

                if (!ScriptTimerController.IsTimer(name))
                    name = "t_" + name;
            }
            else
            {
                if (!ScriptTimerController.IsLocalTimer(name))
                {
                    // Local: unless IsLocalTimer already accepts it, a "t_" or "T_" prefix becomes
                    // "lt_", and a name without that prefix gets "lt_" added in front.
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
