using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;

namespace StreamDeck_Midi.Script.ActionsV2
{
	/// <summary>
	/// Types text into the window that has keyboard focus.
	/// </summary>
	internal class keyAction : Script_Action,
							  IAction
	{
		/// <summary>
		/// Write text to any active keyboard window.
		/// </summary>
		/// <param name="eventChain">Not used.</param>
		public ActionReturn Execute( string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null )
		{
			// lastEventData is dereferenced without a null check, unlike in the icon actions.
			string textToWrite = ReplaceReferences( ContextId,
													ValueText,
													this,
													scriptEvent.lastEventData.Value );

			textToWrite = StripDoubleHash( textToWrite );

			if ( StreamDeckLogger.MyLogger.ShouldILog )
				StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
											   $"keyAction:Execute [{LogText} Displaying text '{Tools.OnOneRow( textToWrite )}']" );
			// The action has no visual result, so it returns null after typing.
			KeyboardController.Instance.TypeText( textToWrite );

			return null!;
		}

		public bool Parse( string ContextId, string actionString, List<string> messages, Script_Config config )
		{
			var parts = actionString.Split( ":".ToCharArray(),
											2,
											StringSplitOptions.RemoveEmptyEntries );

			if ( parts.Length == 2 )
			{
				ActionType = eAction_Type.Key;

				ValueText = parts[ 1 ].Trim( '"' );

				// A literal backslash-n in the script becomes a platform newline.
				ValueText = ValueText.Replace( "\\n",
											   Environment.NewLine );

				if ( ValueReferencedSyntax( ValueText,
											messages,
											actionString,
											IsTimeCommand ) )
				{
					if ( StreamDeckLogger.MyLogger.ShouldILog )
						StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
													   $"keyAction:GetActions [{LogText} Found action {{{actionString}}}]" );
					return true;
				}
				else
				{
					ActionTools.Log( LogText,
									 messages,
									 "keyAction:Parse",
									 "Something is wrong with the text field in action {" + actionString + "}" );
					return false;
				}
			}
			else
			{
				ActionTools.Log( LogText,
								 messages,
								 "keyAction:Parse",
								 "Wrong number of parameters in action {" + actionString + "}" );
				return false;
			}
		}
	}
}
