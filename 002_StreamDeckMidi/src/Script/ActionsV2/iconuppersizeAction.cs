using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;

namespace StreamDeck_Midi.Script.ActionsV2
{
	/// <summary>
	/// Sets the upper icon size on a fader button; this matches iconsizeAction except that IsUpper
	/// is true.
	/// </summary>
	internal class iconuppersizeAction : Script_Action,
										 IAction
	{
		#region IScriptAction

		public ActionReturn Execute( string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null )
		{
			if ( IsBackgroundScript )
			{
				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"iconupsizeAction:Execute [{LogText} ignoring icon action since script is run in background]" );
				return null!;
			}

			if ( !( ButtonType?.ToLower().Contains( "fader" ) ?? false ) )
			{
				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"iconupsizeAction:Execute [{LogText} ignoring icon action since it is not a fader button]" );
				return null!;
			}

			var actualSize = Size;
			if ( IsExpressionOrValueReference( SizeText,
											   out string expression,
											   "value" ) )
			{
				// Size is clamped to 10..144, for example 8 becomes 10.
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
					   IsUpper = true,
				   };
		}

		public bool Parse( string ContextId, string actionString, List<string> messages, Script_Config config )
		{
			var parts = actionString.Split( ":".ToCharArray(),
											2,
											StringSplitOptions.RemoveEmptyEntries );

			// ActionType is set before validation, so it stays set even when the parse fails.
			ActionType = eAction_Type.IconUpperSize;

			if ( parts.Length == 2 )
			{
				if ( Int32.TryParse( parts[ 1 ],
									 out int size ) )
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
										 "iconupsizeAction:Parse",
										 "Wrong icon size in action {" + actionString + "}" );
						return false;
					}
				}

				if ( StreamDeckLogger.MyLogger.ShouldILog )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"iconupsizeAction:Parse [{LogText} Found action {{{actionString}}}]" );
				return true;
			}
			else
			{
				ActionTools.Log( LogText,
								 messages,
								 "iconupsizeAction:Parse",
								 "Wrong number of parameters in action {" + actionString + "}" );
				return false;
			}
		}

		#endregion
	}
}
