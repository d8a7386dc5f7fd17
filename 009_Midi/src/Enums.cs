namespace Midi.Enums
{
	// Option names that the dial settings store as text (Name.ToString()).
	public enum StepType { Variable }

	public enum WheelMode { None }

	public enum PressMode { None }

	public enum TapMode { None }

	public enum PresentationType { knob }

	public static class DeviceOptions
	{
		public enum MidiInPort { Daw2Mackie }

		public enum MidiOutPort { Mackie2Daw }
	}
}
