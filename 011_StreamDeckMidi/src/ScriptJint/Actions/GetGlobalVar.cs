/*
 * Script action that returns one variable from the "global" scope, looked up by the shortened form
 * of the name given at construction.
 */
using StreamDeck_Midi.Script;

namespace StreamDeck_Midi.ScriptJint.Actions
{
	internal sealed class GetGlobalVar : JintAction
	{
		private readonly string name;

		public GetGlobalVar(string name)
		{
			this.name = VariableController.ShortName(name ?? string.Empty);
		}

		internal override object? Execute()
		{
			return VariableController.GetVariable("global", name, null);
		}
	}
}
