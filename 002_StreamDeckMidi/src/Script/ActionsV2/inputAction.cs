using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.Web;

namespace StreamDeck_Midi.Script.ActionsV2
{
	/// <summary>
	/// Opens a web page and passes up to three user values as query parameters.
	/// </summary>
	internal class inputAction : Script_Action,
								 IAction
	{
		/// <summary>
		/// These are kept unencoded; URL encoding happens only in Execute.
		/// </summary>
		internal string? part1;
		internal string? part2;
		internal string? part3;

		/// <summary>
		/// Open the deep link page with the given parts as query parameters.
		/// </summary>
		/// <param name="eventChain">Not used.</param>
		public ActionReturn Execute( string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null )
		{
			if ( IsBackgroundScript )
			{
				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"inputAction:Execute [{LogText} ignoring input action since script is run in background]" );
				return null!;
			}

			try
			{
				const string Url = @"https://torrenia.se/streamdeck/midi/SendDeepLink.html";

				var part1Value = String.IsNullOrEmpty( part1 ) ? "" : "part1=" + HttpUtility.UrlEncode( part1 );
				var part2Value = String.IsNullOrEmpty( part2 ) ? "" : "part2=" + HttpUtility.UrlEncode( part2 );
				var part3Value = String.IsNullOrEmpty( part3 ) ? "" : "part3=" + HttpUtility.UrlEncode( part3 );

				// The first non-empty part takes '?' and later ones take '&', so with only part2
				// and part3 the query is ?part2=..&part3=...
				var separator = "?";
				if ( !String.IsNullOrEmpty( part1 ) )
				{
					part1Value = separator + part1Value;
					separator = "&";
				}

				if ( !String.IsNullOrEmpty( part2 ) )
				{
					part2Value = separator + part2Value;
					separator = "&";
				}

				if ( !String.IsNullOrEmpty( part3 ) )
				{
					part3Value = separator + part3Value;
				}

				var param = part1Value + part2Value + part3Value;
				var URLToOpen = Url + param;

				if ( StreamDeckLogger.MyLogger.ShouldILogLevel2 )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
												   $"inputAction:Execute [{LogText} launching file '{URLToOpen}']" );
				// Failure to launch shows up as SendResult false and does not throw.
				bool isOk = ActionTools.LaunchFile( URLToOpen,
													string.Empty,
													LogText,
													"inputAction:LaunchFile" );

				return new ActionReturn
					   {
						   ReturnType = ActionReturn.eReturnType.SendResult, SendResult = isOk,
					   };
			}
			catch ( Exception ex )
			{
				if ( StreamDeckLogger.MyLogger.ShouldILog )
					StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.WARN,
												   $"inputAction:Execute [{LogText} Exception '{ex}']" );
			}

			// This return is reached only when an exception was caught above.
			return new ActionReturn
				   {
					   ReturnType = ActionReturn.eReturnType.SendResult, SendResult = false,
				   };
		}

		public bool Parse( string ContextId, string actionString, List<string> messages, Script_Config config )
		{
			try
			{
				var parts = actionString.Split( ":".ToCharArray(),
												2,
												StringSplitOptions.RemoveEmptyEntries );

				if ( parts.Length == 2 )
				{
					ActionType = eAction_Type.Input;

					// Empty entries are dropped, so "a,,b" gives part1=a and part2=b; a comma
					// inside a value splits it.
					parts = parts[ 1 ].Split( ",".ToCharArray(),
											  StringSplitOptions.RemoveEmptyEntries );
					if ( parts.Length >= 1 )
						part1 = parts[ 0 ].Trim();
					if ( parts.Length > 1 )
						part2 = parts[ 1 ].Trim();
					if ( parts.Length > 2 )
						part3 = parts[ 2 ].Trim();

					// Two double quotes as a value stand for an explicitly empty part, which is
					// then left out of the URL.
					if ( part1 == "\"\"" )
						part1 = String.Empty;
					if ( part2 == "\"\"" )
						part2 = String.Empty;
					if ( part3 == "\"\"" )
						part3 = String.Empty;

					if ( StreamDeckLogger.MyLogger.ShouldILog )
						StreamDeckLogger.MyLogger.Log( BarRaider.SdTools.TracingLevel.DEBUG,
													   $"inputAction:Parse [{LogText} Found action {{{actionString}}}]" );
					return true;
				}
				else
				{
					ActionTools.Log( LogText,
									 messages,
									 "inputAction:Parse",
									 "Wrong number of parameters in action {" + actionString + "}" );
					return false;
				}
			}
			catch
			{
				return false;
			}
		}
	}
}
