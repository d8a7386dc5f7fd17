using System;
using System.Collections.Generic;
using BarRaider.SdTools;

namespace StreamDeck_Midi
{
	/// <summary>
	/// Wraps one named entry; disposing it also disposes the referenced MCUFile, so the entry owns
	/// that file.
	/// </summary>
	internal class MCUFileEntry : IDisposable
	{
		private bool disposedValue;

		// stores a single button item
		public MCUFileEntry()
		{
		}

		public MCUFile File { get; set; }
		public string Name { get; set; }
		/// <summary>
		/// MinValue means the commands have not been read yet.
		/// </summary>
		public DateTime CommandReadAt { get; set; } = DateTime.MinValue;

		internal List<MCUButtonCommand> Commands { get; set; } = new List<MCUButtonCommand>();

		/// <summary>
		///     get a list of commands
		/// </summary>
		/// <returns></returns>
		internal List<MCUButtonCommand> GetCommands()
		{
			// Returns the live list, not a copy, so callers' changes alter this entry.
			return Commands;
		}

		#region disposable

		protected virtual void Dispose(bool disposing)
		{
			// Guard makes repeated Dispose calls harmless.
			if (!disposedValue)
			{
				if (disposing)
				{
					File?.Dispose();
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public override string ToString()
		{
			return Name;
		}

		#endregion disposable
	} //end of class
}
