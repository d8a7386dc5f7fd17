using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;

namespace StreamDeck_Midi.Script.ActionsV2
{
	/// <summary>
	/// Shows or removes the button image.
	/// </summary>
	internal class imageAction : Script_Action,
								 IAction
	{
		#region IScriptAction

		public ActionReturn Execute( string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null )
		{
			if ( IsBackgroundScript )
			{
				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"imageAction:Execute [{LogText} ignoring image action since script is run in background]" );
				return null!;
			}

			var actualPath = ReplaceReferences( ContextId,
												Path,
												this,
												scriptEvent.lastEventData?.Value );

			actualPath = Tools.ReplaceKnownPaths( actualPath );
			actualPath = Tools.FixSeparators( actualPath );

			// Double hash marks are stripped after reference resolution, so escaped hashes become
			// single hashes in the final path.
			actualPath = StripDoubleHash( actualPath );
			if ( NoneReferenced( Path,
								 true ) ||
				 NoneReferenced( actualPath,
								 true ) )
			{
				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"imageAction:Execute [{LogText} removing image]" );
				// Image removal returns only an empty Path, without the SetPath flag that the icon
				// actions use.
				return new ActionReturn
					   {
						   ReturnType = ActionReturn.eReturnType.Image,
						   Path = String.Empty,
					   };
			}
			else
			{
				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"imageAction:Execute [{LogText} showing image '{actualPath}']" );
				return new ActionReturn
					   {
						   ReturnType = ActionReturn.eReturnType.Image,
						   Path = actualPath,
					   };
			}
		}

		public bool Parse( string ContextId, string actionString, List<string> messages, Script_Config config )
		{
			var parts = actionString.Split( ":".ToCharArray(),
											2,
											StringSplitOptions.RemoveEmptyEntries );

			if ( parts.Length == 2 )
			{
				ActionType = eAction_Type.Image;

				Path = parts[ 1 ].Trim( '"' );

				Path = Tools.ReplaceKnownPaths( Path );
				Path = Tools.FixSeparators( Path );

				if ( NoneReferenced( Path,
									 true ) ||
					 ValueReferencedSyntax( Path,
											messages,
											actionString,
											false ) )
				{
					if ( StreamDeckLogger.MyLogger.ShouldILog )
						StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
													   $"imageAction:Parse [{LogText} Found action {{{actionString}}}]" );
					return true;
				}
				else
				{
					ActionTools.Log( LogText,
									 messages,
									 "imageAction:Parse",
									 "Something is wrong with the path in action {" + actionString + "}" );
					return false;
				}
			}
			else
			{
				ActionTools.Log( LogText,
								 messages,
								 "imageAction:Parse",
								 "Wrong number of parameters in action {" + actionString + "}" );
				return false;
			}
		}

		#endregion

		internal override bool AllowNoneWithoutHash => true;
	}
}
