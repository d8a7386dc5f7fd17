using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;

namespace StreamDeck_Midi.Script.ActionsV2
{
	/// <summary>
	/// Shows or removes the upper icon on a fader button, optionally with size and position:
	/// path[,size[,x,y]].
	/// </summary>
	internal class iconupperAction : Script_Action,
									 IAction
	{
		#region IScriptAction

		public ActionReturn Execute( string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null )
		{
			if ( IsBackgroundScript )
			{
				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"iconupperAction:Execute [{LogText} ignoring icon action since script is run in background]" );
				return null!;
			}

			if ( !( ButtonType?.ToLower().Contains( "fader" ) ?? false ) )
			{
				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"iconupperAction:Execute [{LogText} ignoring icon action since it is not a fader button]" );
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
												   $"iconupperAction:Execute [{LogText} removing icon]" );
				return new ActionReturn
					   {
						   ReturnType = ActionReturn.eReturnType.Icon,
						   SetPath = true, Path = String.Empty,
						   IsUpper = true,
					   };
			}

			// Defaults are the parsed literals; only expression or value texts are evaluated and
			// clamped below.
			var actualSize = Size;
			var actualX = XPosition;
			var actualY = YPosition;

			if ( SetIconSize )
			{
				if ( IsExpressionOrValueReference( SizeText,
												   out string expression,
												   "value" ) )
				{
					// Size is clamped to 10..144, the same range as the size-only actions.
					actualSize = Tools.LimitToIntRange( GetIntValueFromExpression( ContextId,
																				   expression,
																				   scriptEvent?.lastEventData?.Size ?? actualSize ),
														10,
														144 );
				}
			}

			if ( SetIconPosition )
			{
				if ( IsExpressionOrValueReference( XPositionText,
												   out string expression,
												   "value" ) )
				{
					// Positions are clamped to 0..144, so -5 becomes 0.
					actualX = Tools.LimitToIntRange( GetIntValueFromExpression( ContextId,
																				expression,
																				scriptEvent?.lastEventData?.XPosition ?? actualX ),
													 0,
													 144 );
				}

				if ( IsExpressionOrValueReference( YPositionText,
												   out expression,
												   "value" ) )
				{
					actualY = Tools.LimitToIntRange( GetIntValueFromExpression( ContextId,
																				expression,
																				scriptEvent?.lastEventData?.YPosition ?? actualY ),
													 0,
													 144 );
				}
			}

			if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
				StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
											   $"iconupperAction:Execute [{LogText} showing image '{actualPath}']" );
			return new ActionReturn
				   {
					   ReturnType = ActionReturn.eReturnType.Icon,
					   SetPath = true, Path = actualPath,
					   SetPosition = SetIconPosition,
					   X = actualX, Y = actualY,
					   SetSize = SetIconSize, Size = actualSize,
					   IsUpper = true,
				   };
		}

		public bool Parse( string ContextId, string actionString, List<string> messages, Script_Config config )
		{
			// The split is limited to two parts, so only the first colon or comma separates the
			// action name from its parameters.
			var parts = actionString.Split( ":,".ToCharArray(),
											2,
											StringSplitOptions.RemoveEmptyEntries );

			if ( parts.Length != 2 )
			{
				ActionTools.Log( LogText,
								 messages,
								 "iconupperAction:Parse",
								 "Wrong number of parameters in action {" + actionString + "}" );
				return false;
			}

			parts = GetParts( parts[ 1 ] );

			ActionType = eAction_Type.Icon;

			// Part 0 is always the path; the following parts are size, then x and y.
			Path = parts[ 0 ].Trim( '"' );

			Path = Tools.ReplaceKnownPaths( Path );
			Path = Tools.FixSeparators( Path );

			if ( !NoneReferenced( Path,
								  false ) &&
				 !ValueReferencedSyntax( Path,
										 messages,
										 actionString,
										 false ) )
			{
				ActionTools.Log( LogText,
								 messages,
								 "iconupperAction:Parse",
								 "Something is wrong with the path in action {" + actionString + "}" );
				return false;
			}

			// The flags are reset so that a reparse without size or position does not keep earlier
			// settings.
			SetIconSize = false;
			SetIconPosition = false;

			int size;
			int x;
			int y;

			// Size is taken whenever there are two or more parts, so three parts give a size but
			// no position.
			if ( parts.Length >= 2 )
			{
				if ( Int32.TryParse( parts[ 1 ],
									 out size ) )
				{
					Size = size;
				}
				else
				{
					if ( IsExpressionOrValueReference( parts[ 1 ].Trim(),
													   out _,
													   "value" ) )
					{
						SizeText = parts[ 1 ];
					}
					else
					{
						ActionTools.Log( LogText,
										 messages,
										 "iconupperAction:Parse",
										 "Wrong icon size in action {" + actionString + "}" );
						return false;
					}
				}

				SetIconSize = true;
			}

			// Position needs exactly four parts; any other count leaves position unset without an
			// error.
			if ( parts.Length == 4 )
			{
				if ( Int32.TryParse( parts[ 2 ],
									 out x ) )
				{
					XPosition = x;
				}
				else
				{
					if ( IsExpressionOrValueReference( parts[ 2 ].Trim(),
													   out _,
													   "value" ) )
					{
						XPositionText = parts[ 2 ];
					}
					else
					{
						ActionTools.Log( LogText,
										 messages,
										 "iconupperAction:Parse",
										 "Wrong x coordinate in action {" + actionString + "}" );
						return false;
					}
				}

				if ( Int32.TryParse( parts[ 3 ],
									 out y ) )
				{
					YPosition = y;
				}
				else
				{
					if ( IsExpressionOrValueReference( parts[ 3 ].Trim(),
													   out _,
													   "value" ) )
					{
						YPositionText = parts[ 3 ];
					}
					else
					{
						ActionTools.Log( LogText,
										 messages,
										 "iconupperAction:Parse",
										 "Wrong y coordinate in action {" + actionString + "}" );
						return false;
					}
				}

				SetIconPosition = true;
			}

			if ( StreamDeckLogger.MyLogger.ShouldILog )
				StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
											   $"iconupperAction:Parse [{LogText} Found action {{{actionString}}}]" );
			return true;
		}

		#endregion

		/// <summary>
		/// Lets none be written without surrounding hash marks for this action.
		/// </summary>
		internal override bool AllowNoneWithoutHash => true;
	}
}
