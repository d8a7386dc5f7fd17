// Stand-in for SharpHook's EventSimulator (keyboard simulation): each simulated key event is printed as one line on standard output.
namespace SharpHook
{
	public class EventSimulator
	{
		public void SimulateKeyPress(Native.KeyCode keyCode) => Console.WriteLine($"SharpHook key press {keyCode}");

		public void SimulateKeyRelease(Native.KeyCode keyCode) => Console.WriteLine($"SharpHook key release {keyCode}");
	}
}
