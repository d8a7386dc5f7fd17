/*
 * Resets a named script timer for the current context. The name is first rewritten so a script can
 * pass a global "t_" or local "lt_" name, with or without a prefix or a leading '@'.
 */
using StreamDeck_Midi.Script;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    /// <summary>
    /// C# implementation of ScriptTimerController.TimerReset, used by JS scripts.
    /// </summary>
    internal sealed class TimerReset : JintAction
    {
        private readonly string name;
        private readonly bool isGlobal;

        public TimerReset(string name, bool isGlobal = false)
        {
            this.name = name ?? string.Empty;
            this.isGlobal = isGlobal;
        }

        internal override object Execute()
        {
            ScriptTimerController.ResetTimer(contextId, NormalizeTimerName(name, isGlobal));
            return null;
        }

        private static string NormalizeTimerName(string name, bool isGlobal)
        {
            // Whitespace and leading '@' are stripped first, then ShortName is applied to what
            // remains.
            name = ScriptTimerController.ShortName(name.Trim().TrimStart('@'));

            if (isGlobal)
            {
                // For a global timer, a name IsLocalTimer accepts has its three-character prefix
                // swapped for "t_". For example, "lt_x" becomes "t_x", and a name IsTimer still
                // rejects, such as "x", gets "t_" in front.
                if (ScriptTimerController.IsLocalTimer(name))
                    name = "t_" + name.Substring("lt_".Length);

                if (!ScriptTimerController.IsTimer(name))
                    name = "t_" + name;
            }
            else
            {
                if (!ScriptTimerController.IsLocalTimer(name))
                {
                    // For a local timer that IsLocalTimer rejects, a "t_" prefix in any case is
                    // replaced with "lt_". Any other name is simply prefixed, so "x" becomes
                    // "lt_x".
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
