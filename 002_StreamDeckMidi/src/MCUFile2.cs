using System.Collections.Generic;

namespace StreamDeck_Midi
{
	/// <summary>
	/// Holds a named command list and its path; ToString reports the command count rather than the
	/// commands.
	/// </summary>
	internal class MCUFile2
	{
		public string Name { get; set; }
		public string Path { get; set; }

		public List<MCUButtonCommand> Commands { get; set; } = new List<MCUButtonCommand>();

		public override string ToString()
		{
			return $"{Name} | {Path} | {Commands.Count}";
		}
	} //End of Class
}
