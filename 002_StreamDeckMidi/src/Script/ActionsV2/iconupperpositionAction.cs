using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;

namespace StreamDeck_Midi.Script.ActionsV2
{
	/// <summary>
	/// Sets only the x,y position of the upper icon on a fader button.
	/// </summary>
	internal class iconupperpositionAction : Script_Action,
											 IAction
	{
		#region IScriptAction

		public ActionReturn Execute( string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null )
		{
			if ( IsBackgroundScript )
			{
				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"iconupposAction:Execute [{LogText} ignoring icon action since script is run in background]" );
				return null!;
			}

			if ( !( ButtonType?.ToLower().Contains( "fader" ) ?? false ) )
			{
				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"iconupposAction:Execute [{LogText} ignoring icon action since it is not a fader button]" );
				return null!;
			}

			var actualX = XPosition;
			if ( IsExpressionOrValueReference( XPositionText,
											   out string expression,
											   "value" ) )
			{
				// The event's X is used when present, otherwise the parsed X; the result is
				// clamped to 0..144.
				actualX = Tools.LimitToIntRange( GetIntValueFromExpression( ContextId,
																			expression,
																			scriptEvent?.lastEventData?.XPosition ?? actualX ),
												 0,
												 144 );
			}

			var actualY = YPosition;
			if ( IsExpressionOrValueReference( YPositionText,
											   out expression,
											   "value" ) )
			{
				// The Y value is resolved and clamped to 0..144 the same way as X.
				actualY = Tools.LimitToIntRange( GetIntValueFromExpression( ContextId,
																			expression,
																			scriptEvent?.lastEventData?.YPosition ?? actualY ),
												 0,
												 144 );
			}

			if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
				StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
											   $"iconupposAction:Execute [{LogText} setting position {actualX},{actualY}]" );
			return new ActionReturn
				   {
					   ReturnType = ActionReturn.eReturnType.IconPosition,
					   SetPosition = true, X = actualX, Y = actualY,
					   IsUpper = true,
				   };
		}

		public bool Parse( string ContextId, string actionString, List<string> messages, Script_Config config )
		{
			var parts = actionString.Split( ":".ToCharArray(),
											2,
											StringSplitOptions.RemoveEmptyEntries );
			if ( parts.Length == 2 )
			{
				parts = GetParts( parts[ 1 ] );
				// Exactly two coordinates are required; any other count falls through to the
				// parameter-count error.
				if ( parts.Length == 2 )
				{
					ActionType = eAction_Type.IconUpperPosition;

					if ( Int32.TryParse( parts[ 0 ],
										 out int x ) )
					{
						XPosition = x;
					}
					else
					{
						// Unlike the size parsing, these parts are passed without trimming.
						if ( IsExpressionOrValueReference( parts[ 0 ],
														   out _,
														   "value" ) )
						{
							XPositionText = parts[ 0 ];
						}
						else
						{
							ActionTools.Log( LogText,
											 messages,
											 "iconupposAction:Parse",
											 "Wrong x coordinate in action {" + actionString + "}" );
							return false;
						}
					}

					if ( Int32.TryParse( parts[ 1 ],
										 out int y ) )
					{
						YPosition = y;
					}
					else
					{
						if ( IsExpressionOrValueReference( parts[ 1 ],
														   out _,
														   "value" ) )
						{
							YPositionText = parts[ 1 ];
						}
						else
						{
							ActionTools.Log( LogText,
											 messages,
											 "iconupposAction:Parse",
											 "Wrong y coordinate in action {" + actionString + "}" );
							return false;
						}
					}

					if ( StreamDeckLogger.MyLogger.ShouldILog )
						StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
													   $"iconupposAction:Parse [{LogText} Found action {{{actionString}}}]" );
					return true;
				}
			}

			ActionTools.Log( LogText,
							 messages,
							 "iconupposAction:Parse",
							 "Wrong number of parameters in action {" + actionString + "}" );
			return false;
		}

		#endregion
	}
}
