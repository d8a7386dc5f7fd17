/*
 * Stores a value under a variable name in VariableController's global scope and returns null to
 * the script.
 */
using StreamDeck_Midi.Script;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    /// <summary>
    /// C# implementation of VariableController.SetGlobal, used by JS scripts.
    /// </summary>
    internal sealed class SetGlobalVar : JintAction
    {
        private readonly string name;
        private readonly object value;

        public SetGlobalVar(string name, object value)
        {
            // A null name is turned into an empty string before ShortName is applied. The
            // shortening happens once at construction, not on each Execute.
            this.name = VariableController.ShortName(name ?? string.Empty);
            this.value = value;
        }

        internal override object Execute()
        {
            VariableController.SetVariable("global", name, value, null);
            return null;
        }
    }
}
