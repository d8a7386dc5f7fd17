using System.Collections.Generic;

namespace StreamDeck_Midi
{
	/// <summary>
	/// Describes one MIDI Show Control command: its hex command byte and which fields the user may
	/// fill in for it.
	/// </summary>
	internal class MSCCommand
	{
		private static List<MSCCommand> commands;

		public string DisplayCommand { get; set; }
		public string MidiCommand { get; set; }
		public bool QNumberPresent { get; set; }
		public bool QListPresent { get; set; }
		public bool QPathPresent { get; set; }
		public bool TimeCodePresent { get; set; }
		public bool TimeCodeFormatPresent { get; set; }
		public bool SendTimeCodePresent { get; set; }
		public bool ControlNumberPresent { get; set; }
		public bool ControlValuePresent { get; set; }
		public bool MacroPresent { get; set; }

		/// <summary>
		/// True when any cue field applies; commands that take only a list or only a path still
		/// count.
		/// </summary>
		public bool QPresent => QNumberPresent | QListPresent | QPathPresent;

		/// <summary>
		/// Built lazily on first access and then shared; the check is not locked, so two threads
		/// arriving first could each build a list.
		/// </summary>
		public static List<MSCCommand> Commands
		{
			get
			{
				// Entries must stay unique by MidiCommand, since that hex string is what is sent.
				if (commands == null)
				{
					commands = new List<MSCCommand>();
					commands.Add(new MSCCommand
					{
						MidiCommand = "01", DisplayCommand = "GO", QNumberPresent = true, QListPresent = true,
						QPathPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "02", DisplayCommand = "STOP", QNumberPresent = true, QListPresent = true,
						QPathPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "03", DisplayCommand = "RESUME", QNumberPresent = true, QListPresent = true,
						QPathPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "04", DisplayCommand = "TIMED_GO", QNumberPresent = true, QListPresent = true,
						QPathPresent = true, TimeCodeFormatPresent = true, TimeCodePresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "05", DisplayCommand = "LOAD", QNumberPresent = true, QListPresent = true,
						QPathPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "06", DisplayCommand = "SET",
						ControlNumberPresent = true, ControlValuePresent = true, TimeCodePresent = true,
						TimeCodeFormatPresent = true, SendTimeCodePresent = true
					});
					// FIRE takes only a macro number, no cue fields.
					commands.Add(new MSCCommand
					{
						MidiCommand = "07", DisplayCommand = "FIRE",
						MacroPresent = true
					});
					// These three take no arguments at all.
					commands.Add(new MSCCommand
					{
						MidiCommand = "08", DisplayCommand = "ALL_OFF"
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "09", DisplayCommand = "RESTORE"
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "0A", DisplayCommand = "RESET"
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "0B", DisplayCommand = "GO_OFF", QNumberPresent = true, QListPresent = true,
						QPathPresent = true
					});
					// Codes jump from 0B to 10; values 0C to 0F are not listed.
					commands.Add(new MSCCommand
					{
						MidiCommand = "10", DisplayCommand = "GO/JAM_CLOCK", QNumberPresent = true,
						QListPresent = true, QPathPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "11", DisplayCommand = "STANDBY_+", QListPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "12", DisplayCommand = "STANDBY_-", QListPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "13", DisplayCommand = "SEQUENCE_+", QListPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "14", DisplayCommand = "SEQUENCE_-", QListPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "15", DisplayCommand = "START_CLOCK", QListPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "16", DisplayCommand = "STOP_CLOCK", QListPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "17", DisplayCommand = "ZERO_CLOCK", QListPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "18", DisplayCommand = "SET_CLOCK", QListPresent = true,
						TimeCodePresent = true, TimeCodeFormatPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "19", DisplayCommand = "MTC_CHASE_ON", QListPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "1A", DisplayCommand = "MTC_CHASE_OFF", QListPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "1B", DisplayCommand = "OPEN_CUE_LIST", QListPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "1C", DisplayCommand = "CLOSE_CUE_LIST", QListPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "1D", DisplayCommand = "OPEN_CUE_PATH", QPathPresent = true
					});
					commands.Add(new MSCCommand
					{
						MidiCommand = "1E", DisplayCommand = "CLOSE_CUE_PATH", QPathPresent = true
					});
				}

				return commands;
			}
		}
	}
}
