namespace StreamDeck_Midi
{
	/// <summary>
	/// A note event; OffVelocity stays null when no separate release velocity is given.
	/// </summary>
	internal class NoteData
	{
		public int Key;
		public int? OffVelocity;
		public int Velocity;
		public int Channel;
		public NoteData(int key, int velocity, int channel, int? offvelocity = null)
		{
			Key = key;
			Velocity = velocity;
			Channel = channel;
			OffVelocity = offvelocity;
		}
	}
}
