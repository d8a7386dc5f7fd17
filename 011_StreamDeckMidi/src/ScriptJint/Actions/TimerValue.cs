/*
 * Reads the current value of a named script timer for this context and hands it straight back to
 * the script. Unlike the other timer actions, it returns something other than null. The name goes
 * through the same global "t_" or local "lt_" normalization first.
 */
using StreamDeck_Midi.Script;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    /// <summary>
    /// C# implementation of ScriptTimerController.TimerValue, used by JS scripts.
    /// </summary>
    internal sealed class TimerValue : JintAction
    {
        private readonly string name;
        private readonly bool isGlobal;

        public TimerValue(string name, bool isGlobal = false)
        {
            this.name = name ?? string.Empty;
            this.isGlobal = isGlobal;
        }

        internal override object Execute()
        {
            return ScriptTimerController.GetTimerValue(contextId, NormalizeTimerName(name, isGlobal));
        }

        private static string NormalizeTimerName(string name, bool isGlobal)
        {
            // Whitespace and leading '@' are removed before ShortName.
            name = ScriptTimerController.ShortName(name.Trim().TrimStart('@'));

            if (isGlobal)
            {
                // Global: a name IsLocalTimer accepts swaps its three-character prefix for "t_",
                // so "lt_d" becomes "t_d". A name IsTimer still rejects gets "t_" added in front.
                if (ScriptTimerController.IsLocalTimer(name))
                    name = "t_" + name.Substring("lt_".Length);

                if (!ScriptTimerController.IsTimer(name))
                    name = "t_" + name;
            }
            else
            {
                if (!ScriptTimerController.IsLocalTimer(name))
                {
                    // Local, when IsLocalTimer rejects the name: "t_d" or "T_d" becomes "lt_d",
                    // and "d" becomes "lt_d".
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
