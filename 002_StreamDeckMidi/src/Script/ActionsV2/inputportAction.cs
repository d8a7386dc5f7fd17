using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.Text.RegularExpressions;

namespace StreamDeck_Midi.Script.ActionsV2
{
	/// <summary>
	/// Selects the MIDI input port; Execute returns the port name stored by Parse.
	/// </summary>
	internal class inputportAction : Script_Action,
									 IAction
	{
		// Regex to identify Global Port tokens: GP0..GP99 (case-insensitive)
		private readonly Regex s_GlobalPortRegex = new(
													   @"^GP(?<n>\d{1,2})$",
													   RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant );

		#region IScriptAction

		public ActionReturn Execute( string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null )
		{
			return new ActionReturn
				   {
					   ReturnType = ActionReturn.eReturnType.InputPort,
					   Path = Path,
				   };
		}

		public bool Parse( string ContextId, string actionString, List<string> messages, Script_Config config )
		{
			var parts = actionString.Split( ":".ToCharArray(),
											2,
											StringSplitOptions.RemoveEmptyEntries );

			if ( parts.Length != 2 )
			{
				ActionTools.Log( LogText,
								 messages,
								 "inputportAction:Parse",
								 "Wrong number of parameters in action {" + actionString + "}" );
				return false;
			}

			var extractedPort = parts[ 1 ].Trim();

			// A none port setting maps to the "no input" port; GP0..GP99 map to the global port names.
			if ( String.Compare( extractedPort,
								 "#none#",
								 StringComparison.InvariantCultureIgnoreCase ) == 0 )
			{
				extractedPort = MidiController.NoMidiInput;
			}

			ActionType = eAction_Type.InputPort;
			Path = MapGlobalPort( extractedPort );

			if ( StreamDeckLogger.MyLogger.ShouldILog )
				StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
											   $"inputportAction:Parse [{LogText} Found action {{{actionString}}}]" );
			return true;
		}

		private string MapGlobalPort( string port )
		{
			if ( String.IsNullOrEmpty( port ) )
				return port;

			Match m = s_GlobalPortRegex.Match( port );
			// For example gp7 becomes GlobalPort_7; a three-digit number does not match and is
			// kept as written.
			return m.Success ? $"GlobalPort_{m.Groups[ "n" ].Value}" : port;
		}

		#endregion
	}
}
