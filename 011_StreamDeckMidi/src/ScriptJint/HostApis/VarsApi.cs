/*
 * Script access to the "global" variable scope: get, set, remove and exists go to
 * VariableController, and only set also calls the engine's change notification.
 */
using StreamDeck_Midi.Script;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
	internal sealed class VarsApi
	{
		private readonly ScriptEngine se;
		public VarsApi(ScriptEngine se) => this.se = se;

		public object? get(string name) => StreamDeck_Midi.Script.VariableController.GetVariable("global", name, null);
		public void set(string name, object? value)
		{
			StreamDeck_Midi.Script.VariableController.SetVariable("global", name, value, null);
			// The notification comes after the store, so a handler that reads the variable gets
			// the new value.
			se.RaiseGlobalVariableChanged(name, value);
		}
		public void remove(string name) => StreamDeck_Midi.Script.VariableController.DeleteVariable("global", "global", name);
		public bool exists(string name) => StreamDeck_Midi.Script.VariableController.VariableExists("global", name);
	}
}
