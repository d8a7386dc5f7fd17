// Stand-in for WindowsInput's InputSimulator and keyboard simulator: each simulated key event is printed as one line on standard output.
using WindowsInput.Native;

namespace WindowsInput
{
	public class InputSimulator
	{
		public KeyboardSimulator Keyboard { get; } = new KeyboardSimulator();
	}

	public class KeyboardSimulator
	{
		public KeyboardSimulator KeyDown(VirtualKeyCode keyCode)
		{
			Console.WriteLine($"WindowsInput key down {keyCode}");
			return this;
		}

		public KeyboardSimulator KeyUp(VirtualKeyCode keyCode)
		{
			Console.WriteLine($"WindowsInput key up {keyCode}");
			return this;
		}

		public KeyboardSimulator KeyPress(VirtualKeyCode keyCode) => KeyDown(keyCode).KeyUp(keyCode);
	}
}
