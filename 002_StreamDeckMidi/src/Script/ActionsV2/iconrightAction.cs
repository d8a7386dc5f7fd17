using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;

namespace StreamDeck_Midi.Script.ActionsV2
{
	/// <summary>
	/// Script action that sets or removes the right icon; Parse stores the raw path and Execute
	/// resolves references against the latest event value.
	/// </summary>
	internal class iconrightAction : Script_Action,
									 IAction
	{
		#region IScriptAction

		public ActionReturn Execute( string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null )
		{
			if ( IsBackgroundScript )
			{
				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"iconrightAction:Execute [{LogText} ignoring icon action since script is run in background]" );
				// A background script has no button to draw on, so no return object is built.
				return null!;
			}

			var actualPath = ReplaceReferences( ContextId,
												Path,
												this,
												scriptEvent.lastEventData?.Value );

			actualPath = Tools.ReplaceKnownPaths( actualPath );
			actualPath = Tools.FixSeparators( actualPath );

			// The raw path and the resolved path are both checked, so a reference that resolves to
			// none also removes the icon.
			if ( NoneReferenced( Path,
								 true ) ||
				 NoneReferenced( actualPath,
								 true ) )
			{
				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"iconrightAction:Execute [{LogText} removing icon]" );
				return new ActionReturn
					   {
						   ReturnType = ActionReturn.eReturnType.IconRight,
						   SetPath = true, Path = String.Empty,
					   };
			}
			else
			{
				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"iconrightAction:Execute [{LogText} showing image '{actualPath}']" );
				return new ActionReturn
					   {
						   ReturnType = ActionReturn.eReturnType.IconRight,
						   SetPath = true, Path = actualPath,
					   };
			}
		}

		public bool Parse( string ContextId, string actionString, List<string> messages, Script_Config config )
		{
			// Splitting at the first colon only keeps any later colons inside the path.
			var parts = actionString.Split( ":".ToCharArray(),
											2,
											StringSplitOptions.RemoveEmptyEntries );

			if ( parts.Length == 2 )
			{
				ActionType = eAction_Type.IconRight;

				// Surrounding quotes are stripped so a quoted path with spaces becomes a plain
				// path.
				Path = parts[ 1 ].Trim( '"' );

				Path = Tools.ReplaceKnownPaths( Path );
				Path = Tools.FixSeparators( Path );

				// A path is accepted either as none or as valid reference syntax; anything else
				// fails the parse.
				if ( NoneReferenced( Path,
									 true ) ||
					 ValueReferencedSyntax( Path,
											messages,
											actionString,
											false ) )
				{
					if ( StreamDeckLogger.MyLogger.ShouldILog )
						StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
													   $"iconrightAction:Parse [{LogText} Found action {{{actionString}}}]" );
					return true;
				}
				else
				{
					ActionTools.Log( LogText,
									 messages,
									 "iconrightAction:Parse",
									 "Something is wrong with the path in action {" + actionString + "}" );
					return false;
				}
			}
			else
			{
				ActionTools.Log( LogText,
								 messages,
								 "iconrightAction:Parse",
								 "Wrong number of parameters in action {" + actionString + "}" );
				return false;
			}
		}

		#endregion

		/// <summary>
		/// Lets none be written without surrounding hash marks for this action.
		/// </summary>
		internal override bool AllowNoneWithoutHash => true;
	}
}
