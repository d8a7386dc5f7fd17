using System;

namespace StreamDeck_Midi
{
	/// <summary>
	/// Marker only, with no data; behaviour depends on code that reads it by reflection.
	/// </summary>
	public class DelayedSaveAttribute : System.Attribute
	{
		public DelayedSaveAttribute() : base()
		{
		}
	}
}
