using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;

namespace StreamDeck_Midi.Script.ActionsV2
{
	/// <summary>
	/// Sets the size of the lower icon on a fader button; IsUpper is false, unlike
	/// iconuppersizeAction.
	/// </summary>
	internal class iconsizeAction : Script_Action,
									IAction
	{
		#region IScriptAction

		public ActionReturn Execute( string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null )
		{
			if ( IsBackgroundScript )
			{
				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"iconsizeAction:Execute [{LogText} ignoring icon action since script is run in background]" );
				return null!;
			}

			// A null ButtonType counts as not a fader, so the action does nothing.
			if ( !( ButtonType?.ToLower().Contains( "fader" ) ?? false ) )
			{
				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"iconsizeAction:Execute [{LogText} ignoring icon action since it is not a fader button]" );
				return null!;
			}

			var actualSize = Size;
			if ( IsExpressionOrValueReference( SizeText,
											   out string expression,
											   "value" ) )
			{
				// The event's size is used when present, otherwise the parsed size; the result is
				// clamped to 10..144, so 200 becomes 144.
				actualSize = Tools.LimitToIntRange( GetIntValueFromExpression( ContextId,
																			   expression,
																			   scriptEvent?.lastEventData?.Size ?? actualSize ),
													10,
													144 );
			}

			return new ActionReturn
				   {
					   ReturnType = ActionReturn.eReturnType.IconSize,
					   SetSize = true, Size = actualSize,
					   IsUpper = false,
				   };
		}

		public bool Parse( string ContextId, string actionString, List<string> messages, Script_Config config )
		{
			// Unlike the other actions, the split has no limit, so any extra colon gives more than
			// two parts and fails the parse.
			var parts = actionString.Split( ":".ToCharArray(),
											StringSplitOptions.RemoveEmptyEntries );

			ActionType = eAction_Type.IconSize;

			int size;
			if ( parts.Length == 2 )
			{
				// A literal number is stored as is and is not clamped, so an out-of-range literal
				// such as 5 passes unchanged.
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
										 "iconsizeAction:Parse",
										 "Wrong icon size in action {" + actionString + "}" );
						return false;
					}
				}

				if ( StreamDeckLogger.MyLogger.ShouldILog )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"iconsizeAction:Parse [{LogText} Found action {{{actionString}}}]" );
				return true;
			}
			else
			{
				ActionTools.Log( LogText,
								 messages,
								 "iconsizeAction:Parse",
								 "Wrong number of parameters in action {" + actionString + "}" );
				return false;
			}
		}

		#endregion
	}
}
