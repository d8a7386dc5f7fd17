/*
 * Handles turning the encoder, tapping its touch strip and receiving global settings for a Stream
 * Deck Plus dial action. DialRotate picks the unpressed (Rotate) or pressed (RotateWP) settings
 * section and reads the current value with GetValue. It adds a step from Tools.GetStep with a sign
 * taken from the min/max order, clamps the result to the range, and sends a MIDI message when the
 * value changed; the CCW mode instead sends fixed values once per tick. When large icons or the
 * "Overlap" title position are in use, each rotation restarts a background RotateHandler thread.
 * After 1.5 seconds without further rotation, that thread clears isPressed and isRotated and
 * redraws the normal layout. rotateRestoreLock keeps the rotation bookkeeping in DialRotate and
 * the restore in RotateHandler from interleaving.
 */
using System;
using System.Threading;
using BarRaider.SdTools;
using BarRaider.SdTools.Payloads;
using BarRaider.SdTools.Wrappers;
using SkiaSharp;

namespace StreamDeck_Midi
{
	/// <summary>
	/// Encoder (dial) Action for StreamDeck-Plus
	/// </summary>
	public partial class PluginActionDial : EncoderBase
	{
		/// <summary>
		/// Guards isRotated, the swap of RotateThreadToken and RotateThread, and the restore step,
		/// so a restore thread cannot clear isRotated between DialRotate's check and its restart of
		/// the timer.
		/// </summary>
		private readonly object rotateRestoreLock = new object();

		/// <summary>
		/// Called when turning the dial, with or without pressing it
		/// </summary>
		/// <param name="payload">Payload that includes the current tics and dial pressed states</param>
		public override async void DialRotate( DialRotatePayload payload )
		{
			try
			{
				// Unpressed turns need the "Rotate" section active, and turns while pressed need
				// "RotateWP"; otherwise the event is dropped before any state changes.
				if( payload.IsDialPressed == false && dial_common.IsSectionActive( "Rotate" ) == false ) return;
				if( payload.IsDialPressed == true && dial_common.IsSectionActive( "RotateWP" ) == false ) return;

				// Rotation reported less than 150 ms after PressReleaseTime is ignored; for
				// example, with a release at t=1000 ms, a turn at t=1100 ms is dropped and one at
				// t=1160 ms is handled.
				if( PressReleaseTime.AddMilliseconds( 150 ) > DateTime.Now )
				{
					if( StreamDeckLogger.MyLogger.ShouldILog ) StreamDeckLogger.MyLogger.Log( TracingLevel.INFO, "Dial" + ":" + nameof( DialRotate ) + " [" + Connection?.ContextId + " Dial rotation too close to press release, ignoring]" );
					return;
				}
				// Stays false when nothing is sent; ShowValue receives sendResult == false as its
				// third argument, so a failed or skipped send is passed on as true.
				bool sendResult = false;
				lock( rotateRestoreLock )
				{
				// Only the first rotation of a burst sets isRotated and, with large icons,
				// refreshes the display object; later events skip this until isRotated is cleared
				// again.
				if( isRotated == false )
				{
					isRotated = true;
					if( dial_common.AreLargeIconsShown ) { GetDisplayObject(); }
				}
				
				// Cancelling the previous token and starting a fresh thread on each rotation
				// restarts the 1500 ms timer, so turns at t=0 and t=1000 ms lead to one restore at
				// about t=2500 ms.
				if( dial_common.AreLargeIconsShown || settings.Rotate_SelectedTitlePosition == "Overlap" )
				{
					RotateThreadToken?.Cancel();
					RotateThreadToken = new CancellationTokenSource();
					RotateThread = new Thread( RotateHandler );
					RotateThread.Start( RotateThreadToken.Token );
				}
				}

				// Records the pressed state for this event; RotateHandler resets it to false when
				// the layout is restored.
				isPressed = payload.IsDialPressed;
				if( payload.IsDialPressed == true )
				{
					// Pressed state
					if( settings.RotateWP_Selected_Command_Type == "Same" &&
						settings.Rotate_Selected_Command_Type != "None" &&
						settings.Rotate_Selected_Command_Type != "CCW" )
					{
						// In "Same" mode a pressed turn drives the unpressed command, number,
						// channel, min and max, but uses the pressed step and step type; "None"
						// and "CCW" are excluded because they have no value to step.
						int useStep = Tools.GetStep( payload.Ticks,
													// User Values
													settings.RotateWP_CC_Step,
													// Existing fixed Values
													settings.Rotate_CC_Min,
													settings.Rotate_CC_Max,
													// Remaining
													settings.RotateWP_SelectedStepType
													);
						if( StreamDeckLogger.MyLogger.ShouldILog ) StreamDeckLogger.MyLogger.Log( TracingLevel.INFO, "Dial" + ":" + nameof( DialRotate ) + $" [{Connection?.ContextId} RotateWP, Same, tics={payload.Ticks}, useStep={useStep}]" );
						// Direction is +1 when min is below max and -1 otherwise, so with min 127
						// and max 0 a clockwise turn lowers the value.
						int direction = Tools.GetInt( settings.Rotate_CC_Min ) < Tools.GetInt( settings.Rotate_CC_Max ) ? 1 : -1;
						int value = GetValue(	settings.Rotate_Selected_Command_Type, 
										settings.Rotate_CC_Number,
										settings.Rotate_CC_Channel
										);

						int orgValue = value;
						value += useStep * direction;

						// Example with min 0, max 127, current 126, step 5: 131 is clamped to 127,
						// which differs from 126 and is sent; starting from 127, the result equals
						// orgValue and nothing is sent or shown.
						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.Rotate_CC_Min ), Tools.GetInt( settings.Rotate_CC_Max ) );
						if( value != orgValue )
						{
							// NRPN goes through SendCC with its last flag set to true; a command
							// type matching no case sends nothing, yet ShowValue still runs with
							// the error flag true.
							switch( settings.Rotate_Selected_Command_Type )
							{
								case "CC":
								case "NRPN":
									sendResult = SendCC(
											settings.Rotate_CC_Channel,
											settings.Rotate_CC_Number,
											value,
											settings.Rotate_Selected_Command_Type == "NRPN"
											);
									break;
								case "PB":
									sendResult = 
											SendPB( 
												settings.Rotate_CC_Channel, 
												value
											);
									break;
								case "CP":
									sendResult = 
											SendCP( 
												settings.Rotate_CC_Channel, 
												value 
											);
									break;
								case "PC":
									sendResult = 
											SendPC( 
												settings.Rotate_CC_Channel, 
												value 
											);
									break;
							}
							// Only this path and the CC and CCW paths hand the tick count to
							// ShowValue; the PB, CP and PC paths pass null.
							ShowValue( false, payload.Ticks, sendResult == false );
						}
					}
					else if( settings.RotateWP_Selected_Command_Type == "CC" ||
							settings.RotateWP_Selected_Command_Type == "NRPN" )
					{
						// Pressed CC or NRPN uses the pressed section's own number, channel, min
						// and max instead of the unpressed ones.
						int useStep = Tools.GetStep( payload.Ticks,
													// User Values
													settings.RotateWP_CC_Step,
													// Existing fixed Values
													settings.RotateWP_CC_Min,
													settings.RotateWP_CC_Max,
													// Remaining
													settings.RotateWP_SelectedStepType
													);
						if( StreamDeckLogger.MyLogger.ShouldILog ) StreamDeckLogger.MyLogger.Log( TracingLevel.INFO, "Dial" + ":" + nameof( DialRotate ) + $" [{Connection?.ContextId} RotateWP, CC, tics={payload.Ticks}, useStep={useStep}]" );
						int direction = Tools.GetInt( settings.RotateWP_CC_Min ) < Tools.GetInt( settings.RotateWP_CC_Max ) ? 1 : -1;
						int value = GetValue( 	settings.RotateWP_Selected_Command_Type, 
										settings.RotateWP_CC_Number,
										settings.RotateWP_CC_Channel
										);

						int orgValue = value;
						// The read value is clamped before stepping, while orgValue keeps the raw
						// read, so a clamp alone can cause a send; with range 0–100, a stored
						// value of 120 and a step of +1, the result is 100, which differs from 120
						// and is sent.
						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.RotateWP_CC_Min ), Tools.GetInt( settings.RotateWP_CC_Max ) );
						value += useStep * direction;

						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.RotateWP_CC_Min ), Tools.GetInt( settings.RotateWP_CC_Max ) );
						if( value != orgValue )
						{
							sendResult = SendCC(
									settings.RotateWP_CC_Channel,
									settings.RotateWP_CC_Number,
									value,
									settings.RotateWP_Selected_Command_Type == "NRPN"
									);
							ShowValue( false, payload.Ticks, sendResult == false );
						}
					}
					else if( settings.RotateWP_Selected_Command_Type == "CCW" )
					{
						if( StreamDeckLogger.MyLogger.ShouldILog ) StreamDeckLogger.MyLogger.Log( TracingLevel.INFO, "Dial" + ":" + nameof( DialRotate ) + $" [{Connection?.ContextId} RotateWP, CCW, tics={payload.Ticks}]" );

						// Sends the configured fixed value once per tick, using the CCW settings
						// for negative ticks and the CW settings otherwise; Ticks = -3 sends three
						// CCW messages, and sendResult reflects only the last one.
						for( int idx = 0; idx < Math.Abs(payload.Ticks); idx++ )
						{
							if( payload.Ticks < 0 ) 
								sendResult = SendCC( 
														settings.RotateWP_CCW_Channel, 
														settings.RotateWP_CCW_Control, 
														Tools.GetInt( settings.RotateWP_CCW_Value ),
														false
													);
							else 
								sendResult = SendCC( 
														settings.RotateWP_CW_Channel, 
														settings.RotateWP_CW_Control, 
														Tools.GetInt( settings.RotateWP_CW_Value ),
														false
													);
						}

						// With zero ticks the loop sends nothing, sendResult stays false, and
						// ShowValue is called with the error flag true.
						ShowValue( false, payload.Ticks, sendResult == false );
					}
					else if( settings.RotateWP_Selected_Command_Type == "PB" )
					{
						// Pitch bend follows the same clamp, step and clamp scheme, but SendPB
						// takes only a channel and the value.
						int useStep = Tools.GetStep( payload.Ticks,
													// User Values
													settings.RotateWP_CC_Step,
													// Existing fixed Values
													settings.RotateWP_CC_Min,
													settings.RotateWP_CC_Max,
													// Remaining
													settings.RotateWP_SelectedStepType
													);
						if( StreamDeckLogger.MyLogger.ShouldILog ) StreamDeckLogger.MyLogger.Log( TracingLevel.INFO, "Dial" + ":" + nameof( DialRotate ) + $" [{Connection?.ContextId} RotateWP, PB, tics={payload.Ticks}, useStep={useStep}]" );
						int direction = Tools.GetInt( settings.RotateWP_CC_Min ) < Tools.GetInt( settings.RotateWP_CC_Max ) ? 1 : -1;
						int value = GetValue(	settings.RotateWP_Selected_Command_Type, 
										settings.RotateWP_CC_Number,
										settings.RotateWP_CC_Channel
										);

						int orgValue = value;
						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.RotateWP_CC_Min ), Tools.GetInt( settings.RotateWP_CC_Max ) );
						value += useStep * direction;

						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.RotateWP_CC_Min ), Tools.GetInt( settings.RotateWP_CC_Max ) );
						if( value != orgValue )
						{
							sendResult = SendPB(
									settings.RotateWP_CC_Channel,
									value
									);
							ShowValue( false, null, sendResult == false );
						}
					}
					else if( settings.RotateWP_Selected_Command_Type == "CP" )
					{
						int useStep = Tools.GetStep( payload.Ticks,
													// User Values
													settings.RotateWP_CC_Step,
													// Existing fixed Values
													settings.RotateWP_CC_Min,
													settings.RotateWP_CC_Max,
													// Remaining
													settings.RotateWP_SelectedStepType
													);
						if( StreamDeckLogger.MyLogger.ShouldILog ) StreamDeckLogger.MyLogger.Log( TracingLevel.INFO, "Dial" + ":" + nameof( DialRotate ) + $" [{Connection?.ContextId} RotateWP, CP, tics={payload.Ticks}, useStep={useStep}]" );
						int direction = Tools.GetInt( settings.RotateWP_CC_Min ) < Tools.GetInt( settings.RotateWP_CC_Max ) ? 1 : -1;
						int value = GetValue(	settings.RotateWP_Selected_Command_Type, 
										settings.RotateWP_CC_Number,
										settings.RotateWP_CC_Channel
										);

						int orgValue = value;
						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.RotateWP_CC_Min ), Tools.GetInt( settings.RotateWP_CC_Max ) );
						value += useStep * direction;
						
						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.RotateWP_CC_Min ), Tools.GetInt( settings.RotateWP_CC_Max ) );
						if( value != orgValue )
						{
							sendResult = SendCP(
									settings.RotateWP_CC_Channel,
									value
									);
							ShowValue( false, null, sendResult == false );
						}
					}
					else if( settings.RotateWP_Selected_Command_Type == "PC" )
					{
						int useStep = Tools.GetStep( payload.Ticks,
													// User Values
													settings.RotateWP_CC_Step,
													// Existing fixed Values
													settings.RotateWP_CC_Min,
													settings.RotateWP_CC_Max,
													// Remaining
													settings.RotateWP_SelectedStepType
													);
						if( StreamDeckLogger.MyLogger.ShouldILog ) StreamDeckLogger.MyLogger.Log( TracingLevel.INFO, "Dial" + ":" + nameof( DialRotate ) + $" [{Connection?.ContextId} RotateWP, PC, tics={payload.Ticks}, useStep={useStep}]" );
						int direction = Tools.GetInt( settings.RotateWP_CC_Min ) < Tools.GetInt( settings.RotateWP_CC_Max ) ? 1 : -1;
						// Program change has no controller number, so an empty string stands in
						// for the number argument of GetValue.
						int value = GetValue(	settings.RotateWP_Selected_Command_Type, 
										string.Empty,
										settings.RotateWP_CC_Channel
										);

						int orgValue = value;
						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.RotateWP_CC_Min ), Tools.GetInt( settings.RotateWP_CC_Max ) );
						value += useStep * direction;
						
						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.RotateWP_CC_Min ), Tools.GetInt( settings.RotateWP_CC_Max ) );
						if( value != orgValue )
						{
							sendResult = SendPC(
									settings.RotateWP_CC_Channel,
									value
									);
							ShowValue( false, null, sendResult == false );
						}
					}
				}
				else
				{
					// The unpressed branch mirrors the pressed one with the Rotate_* settings; it
					// has no "Same" option.
					if( settings.Rotate_Selected_Command_Type == "CC" ||
						settings.Rotate_Selected_Command_Type == "NRPN" )
					{
						int useStep = Tools.GetStep( payload.Ticks,
													// User Values
													settings.Rotate_CC_Step,
													// Existing fixed Values
													settings.Rotate_CC_Min,
													settings.Rotate_CC_Max,
													// Remaining
													settings.Rotate_SelectedStepType
													);
						if( StreamDeckLogger.MyLogger.ShouldILog ) StreamDeckLogger.MyLogger.Log( TracingLevel.INFO, "Dial" + ":" + nameof( DialRotate ) + $" [{Connection?.ContextId} Rotate, CC, tics={payload.Ticks}, useStep={useStep}]" );
						int direction = Tools.GetInt( settings.Rotate_CC_Min ) < Tools.GetInt( settings.Rotate_CC_Max ) ? 1 : -1;
						int value = GetValue( 	settings.Rotate_Selected_Command_Type, 
										settings.Rotate_CC_Number,
										settings.Rotate_CC_Channel
										);

						int orgValue = value;
						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.Rotate_CC_Min ), Tools.GetInt( settings.Rotate_CC_Max ) );
						value += useStep * direction;

						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.Rotate_CC_Min ), Tools.GetInt( settings.Rotate_CC_Max ) );
						if( value != orgValue )
						{
							sendResult = SendCC(
									settings.Rotate_CC_Channel,
									settings.Rotate_CC_Number,
									value,
									settings.Rotate_Selected_Command_Type == "NRPN"
									);
							ShowValue( false, null, sendResult == false );
						}
					}
					else if( settings.Rotate_Selected_Command_Type == "CCW" )
					{
						if( StreamDeckLogger.MyLogger.ShouldILog ) StreamDeckLogger.MyLogger.Log( TracingLevel.INFO, "Dial" + ":" + nameof( DialRotate ) + $" [{Connection?.ContextId} Rotate, CCW, tics={payload.Ticks}]" );

						for( int idx = 0; idx < Math.Abs(payload.Ticks); idx++ )
						{
							if( payload.Ticks < 0 ) 
								sendResult = SendCC( 
															settings.Rotate_CCW_Channel, 
															settings.Rotate_CCW_Control, 
															Tools.GetInt( settings.Rotate_CCW_Value ),
															false
														);
							else 
								sendResult = SendCC( 
															settings.Rotate_CW_Channel, 
															settings.Rotate_CW_Control, 
															Tools.GetInt( settings.Rotate_CW_Value ),
															false
														);
						}

						ShowValue( false, payload.Ticks, sendResult == false );
					}
					else if( settings.Rotate_Selected_Command_Type == "PB" )
					{
						int useStep = Tools.GetStep( payload.Ticks,
													// User Values
													settings.Rotate_CC_Step,
													// Existing fixed Values
													settings.Rotate_CC_Min,
													settings.Rotate_CC_Max,
													// Remaining
													settings.Rotate_SelectedStepType
													);
						if( StreamDeckLogger.MyLogger.ShouldILog ) StreamDeckLogger.MyLogger.Log( TracingLevel.INFO, "Dial" + ":" + nameof( DialRotate ) + $" [{Connection?.ContextId} Rotate, PB, tics={payload.Ticks}, useStep={useStep}]" );
						int direction = Tools.GetInt( settings.Rotate_CC_Min ) < Tools.GetInt( settings.Rotate_CC_Max ) ? 1 : -1;
						int value = GetValue(	settings.Rotate_Selected_Command_Type, 
										settings.Rotate_CC_Number,
										settings.Rotate_CC_Channel
										);

						int orgValue = value;
						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.Rotate_CC_Min ), Tools.GetInt( settings.Rotate_CC_Max ) );
						value += useStep * direction;

						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.Rotate_CC_Min ), Tools.GetInt( settings.Rotate_CC_Max ) );
						if( value != orgValue )
						{
							sendResult = SendPB(
									settings.Rotate_CC_Channel,
									value
									);
							ShowValue( false, null, sendResult == false );
						}
					}
					else if( settings.Rotate_Selected_Command_Type == "CP" )
					{
						int useStep = Tools.GetStep( payload.Ticks,
													// User Values
													settings.Rotate_CC_Step,
													// Existing fixed Values
													settings.Rotate_CC_Min,
													settings.Rotate_CC_Max,
													// Remaining
													settings.Rotate_SelectedStepType
													);
						if( StreamDeckLogger.MyLogger.ShouldILog ) StreamDeckLogger.MyLogger.Log( TracingLevel.INFO, "Dial" + ":" + nameof( DialRotate ) + $" [{Connection?.ContextId} Rotate, CP, tics={payload.Ticks}, useStep={useStep}]" );
						int direction = Tools.GetInt( settings.Rotate_CC_Min ) < Tools.GetInt( settings.Rotate_CC_Max ) ? 1 : -1;
						int value = GetValue(	settings.Rotate_Selected_Command_Type, 
										settings.Rotate_CC_Number,
										settings.Rotate_CC_Channel
										);

						int orgValue = value;
						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.Rotate_CC_Min ), Tools.GetInt( settings.Rotate_CC_Max ) );
						value += useStep * direction;
						
						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.Rotate_CC_Min ), Tools.GetInt( settings.Rotate_CC_Max ) );
						if( value != orgValue )
						{
							sendResult = SendCP(
									settings.Rotate_CC_Channel,
									value
									);
							ShowValue( false, null, sendResult == false );
						}
					}
					else if( settings.Rotate_Selected_Command_Type == "PC" )
					{
						int useStep = Tools.GetStep( payload.Ticks,
													// User Values
													settings.Rotate_CC_Step,
													// Existing fixed Values
													settings.Rotate_CC_Min,
													settings.Rotate_CC_Max,
													// Remaining
													settings.Rotate_SelectedStepType
													);
						if( StreamDeckLogger.MyLogger.ShouldILog ) StreamDeckLogger.MyLogger.Log( TracingLevel.INFO, "Dial" + ":" + nameof( DialRotate ) + $" [{Connection?.ContextId} Rotate, PC, tics={payload.Ticks}, useStep={useStep}]" );
						int direction = Tools.GetInt( settings.Rotate_CC_Min ) < Tools.GetInt( settings.Rotate_CC_Max ) ? 1 : -1;
						int value = GetValue( 	settings.Rotate_Selected_Command_Type, 
										string.Empty,
										settings.Rotate_CC_Channel
										);

						int orgValue = value;
						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.Rotate_CC_Min ), Tools.GetInt( settings.Rotate_CC_Max ) );
						value += useStep * direction;
						
						value = Tools.LimitToIntRange( value, Tools.GetInt( settings.Rotate_CC_Min ), Tools.GetInt( settings.Rotate_CC_Max ) );
						if( value != orgValue )
						{
							sendResult = SendPC(
									settings.Rotate_CC_Channel,
									value
									);
							ShowValue( false, null, sendResult == false );
						}
					}
					// Only on this unpressed path, and only without large icons, is isRotated
					// cleared right away; otherwise it stays set until RotateHandler restores the
					// layout.
					if( dial_common.AreLargeIconsShown == false ) isRotated = false;
				}
			}
			catch( Exception ex )
			{
				// Catching here matters because an exception escaping an async void method cannot
				// be observed by its caller.
				StreamDeckLogger.MyLogger.Log( TracingLevel.ERROR, "Dial" + ":" + nameof( DialRotate ) + $" [{Connection.ContextId}:Exception:{ex}]" );
			}
		}

		/// <summary>
		/// A step of 0 scales the step by the square of the tick count, keeping its sign: ticks = 2
		/// gives 4, and ticks = -3 with isHighRange gives 3 * -3 * 127 = -1143. Any other step
		/// returns ticks * step, so ticks = -2 with step 5 gives -10.
		/// </summary>
		private int GetStep( int step, int ticks, bool isHighRange )
		{
			if( step == 0 )
			{
				return Math.Abs( ticks ) * ticks * ( isHighRange == true ? 127 : 1 );
			}
			else
			{
				return ticks * step;
			}
		}

		/// <summary>
		/// Runs on the thread started by DialRotate; it waits up to 1500 ms, or less if that
		/// rotation's token is cancelled by a newer turn.
		/// </summary>
		private void RotateHandler( object? token )
		{
			try
			{
				// Thread.Start passes the token as an object, so it is unboxed back to a
				// CancellationToken here.
				CancellationToken cancelToken = (CancellationToken)token;
				WaitHandle.WaitAny( new[] { cancelToken.WaitHandle }, TimeSpan.FromMilliseconds(1500) );
				lock( rotateRestoreLock )
				{
				// The cancellation is checked again inside the lock, so a rotation that cancelled
				// this token while the wait was ending keeps its state instead of having it reset.
				if( cancelToken.IsCancellationRequested ) return;

				if( StreamDeckLogger.MyLogger.ShouldILog ) StreamDeckLogger.MyLogger.Log( TracingLevel.INFO, "Dial" + ":" + nameof( RotateHandler ) + " [" + Connection?.ContextId + " restoring layout]" );
				isPressed = false;
				isRotated = false;

				// Get back to normal mode and update  
				bool displayObjValidated = GetDisplayObject();
				ShowValue( displayObjValidated, null, false );
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Called when the touch display is tapped
		/// </summary>
		/// <param name="payload">Payload - Which action contains which touch state etc.</param>
		public override async void TouchPress( TouchpadPressPayload payload )
		{
			// TapPosition supplies x at index 0 and y at index 1; the left rectangle is tested
			// first, so a point inside both triggers only DoTapLeft.
			var touchPoint = new SKPoint( payload.TapPosition[0], payload.TapPosition[1] );
			if( dial_common.IsSectionActive( "Tap_Left" ) == true && TapLeftRectangle.Contains( touchPoint ) )
			{
				if( StreamDeckLogger.MyLogger.ShouldILog ) StreamDeckLogger.MyLogger.Log( TracingLevel.INFO, "Dial" + ":" + nameof( TouchPress ) + $" [{Connection?.ContextId} touchPoint={touchPoint}, press]" );
				DoTapLeft();
			}
			else if( dial_common.IsSectionActive( "Tap_Right" ) == true && TapRightRectangle.Contains( touchPoint ) )
			{
				// Both branches only log when ShouldILog is set; a tap outside both rectangles, or
				// in an inactive section, does nothing.
				if( StreamDeckLogger.MyLogger.ShouldILog ) StreamDeckLogger.MyLogger.Log( TracingLevel.INFO, "Dial" + ":" + nameof( TouchPress ) + $" [{Connection?.ContextId} touchPoint={touchPoint}, tap]" );
				DoTapRight();
			}
		}

		/// <summary>
		/// Part of base actions class for handling SD events, this handler is not used in this plugin
		/// </summary>
		public override void OnTick()
		{
		}

		/// <summary>
		/// Passes received global settings on to the shared global settings
		/// </summary>
		/// <param name="payload"></param>
		public override void ReceivedGlobalSettings( ReceivedGlobalSettingsPayload payload )
		{
			// Passes the payload on to the shared GlobalSettings handler, which every action
			// instance reads from.
			GlobalSettings.ReceivedGlobalSettings( payload );
		}

		/// <summary>
		/// Returns true for "NRPN" and "PB" and false for any other string, including null, since
		/// the comparisons are plain string equality.
		/// </summary>
		private bool IsHighValue( string command )
		{
			if( command == "NRPN" ) return true;
			else if( command == "PB" ) return true;

			return false;
		}
	}
}
