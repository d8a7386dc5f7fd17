using System.Collections.Generic;
using StreamDeck_Midi.Script;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
	/// <summary>
	/// Reads and writes variables in the "global" scope.
	/// </summary>
	internal sealed class GlobalApi
	{
		private readonly ScriptEngine_JavaScript se;
		public GlobalApi(ScriptEngine_JavaScript se) => this.se = se;

		public object get(string name) => VariableController.GetVariable("global", name, null);
		public void set(string name, object value)
		{
			// Copies the current bus event chain so the setter gets its own list; with no chain an
			// empty list is passed.
			var chain = ScriptEngine_JavaScript.CurrentBusEventChain == null
				? new List<string>()
				: new List<string>(ScriptEngine_JavaScript.CurrentBusEventChain);
			VariableController.SetVariable("global", name, value, chain);
		}
		public void remove(string name) => VariableController.DeleteVariable("global", "global", name);
		public bool exists(string name) => VariableController.VariableExists("global", name);
	}
}
