/*
 * Turns dial rotations, presses and touch-strip taps into Mackie control messages for one dial
 * action. DialRotate_Vpot, DialRotate_Fader and DialRotate_Pair handle rotation. Switches go
 * through Dial_Switch, which may first deselect the previous channel. While a fader turns, a touch
 * switch is held: SendFaderTouch presses it once, then restarts a 500 ms FaderTouchHandler thread
 * on every tick, so the touch is released only after turning stops. FaderTouchLock guards that
 * shared touch state, and SelectorHandler and RotateHandler are delayed worker threads that act
 * only if they are not cancelled.
 */
using System;
using System.Linq;
using Midi;
using System.Threading;
using SkiaSharp;
using StreamDeckLogger;
using BarRaider.SdTools;

namespace StreamDeck_Midi
{
	public partial class PluginActionDialMCU : EncoderBase
	{
		/// <summary>
		/// Maps one rotation to a switch. The selection plus/minus command is passed on with its
		/// ticks. Otherwise a clockwise tick (ticks &gt; 0) picks the Hold command whose SwitchNr
		/// equals ItemReference, and a counter-clockwise tick picks SubItemReference. A missing
		/// layout file or matching command sends nothing.
		/// </summary>
		private void DialRotate_Pair(MCUButtonCommand command, int ticks)
		{
			if (command.ID == "Ch.SelectedSelPlusMinus")
				Dial_Switch(command, "RotateWP", ticks);
			else
			{
				MCUButtonCommand bcommand =
					dial_common.SelectedLayoutFile
					?.GetCommands()
					?.Where(x => x.ButtonType == MCUButtonCommand.eButtonType.Hold &&
								x.SwitchNr == (ticks > 0 ? command.ItemReference : command.SubItemReference))
					.FirstOrDefault();

				if (bcommand != null)
					Dial_Switch(bcommand, "RotateWP", ticks);
			}

		}

		/// <summary>
		/// Sends one switch command, after DeselectPreviousChannel when settings ask for it. The
		/// three selection IDs step the selected channel through SelectedChannelPlusMinus, using
		/// the layout's commands with SwitchNr 48 and 49, and then show the outcome. The error flag
		/// is set if the deselect or the step failed. Every other command is sent as a plain switch
		/// with its modifier.
		/// </summary>
		private void Dial_Switch(MCUButtonCommand command, string section, int ticks)
		{
			// Select new channel
			bool ok = DeselectPreviousChannel(command, section);

			if (command.ID == "Ch.SelectedSelPlusMinus")
			{
				MCUButtonCommand cmd = dial_common.SelectedLayoutFile?.GetCommands()?.Where(m => m.SwitchNr == 49).FirstOrDefault();
				MCUButtonCommand inc = dial_common.SelectedLayoutFile?.GetCommands()?.Where(m => m.SwitchNr == 48).FirstOrDefault();
				// Here ticks carries both direction and count, while the Plus and Minus variants
				// below always step by exactly +1 or -1, whatever ticks is.
				ok &= mackie_Common.SelectedChannelPlusMinus(inc, cmd, ticks, out bool foundtrack);
				ShowValue(false, ticks, !ok, foundtrack);
			}
			else if (command?.ID == "Ch.SelectedSelPlus")
			{
				MCUButtonCommand inc = dial_common.SelectedLayoutFile?.GetCommands()?.Where(m => m.SwitchNr == 49).FirstOrDefault();
				MCUButtonCommand sel = dial_common.SelectedLayoutFile?.GetCommands()?.Where(m => m.SwitchNr == 48).FirstOrDefault();
				ok &= mackie_Common.SelectedChannelPlusMinus(sel, inc, 1, out bool foundtrack);
				ShowValue(false, ticks, !ok, foundtrack);
			}
			else if (command?.ID == "Ch.SelectedSelMinus")
			{
				MCUButtonCommand dec = dial_common.SelectedLayoutFile?.GetCommands()?.Where(m => m.SwitchNr == 49).FirstOrDefault();
				MCUButtonCommand sel = dial_common.SelectedLayoutFile?.GetCommands()?.Where(m => m.SwitchNr == 48).FirstOrDefault();
				ok &= mackie_Common.SelectedChannelPlusMinus(sel, dec, -1, out bool foundtrack);
				ShowValue(false, ticks, !ok, foundtrack);
			}
			else
			{
				ok &= mackie_Common.Dial_SendSwitch(command.SendID, command.ModifierID, command.IsForSelectedTrack);
			}
		}

		/// <summary>
		/// Returns true without sending anything when the command is not a selection switch, or
		/// when the setting for the given section turns deselecting off. A section name not listed
		/// here falls through to the Mackie deselect, whose result is returned.
		/// </summary>
		private bool DeselectPreviousChannel(MCUButtonCommand command, string section)
		{
			if (!SelectionSwitches.Contains(command?.ID))
				return true;

			// Check settings
			if (section == "Rotate" && !this.settings.Rotate_DeselectTrack)
				return true;

			if (section == "RotateWP" && !this.settings.RotateWP_DeselectTrack)
				return true;

			if (section == "Press" && !this.settings.Press_DeselectTrack)
				return true;

			if (section == "Tap_Left" && !this.settings.Tap_Left_DeselectTrack)
				return true;

			if (section == "Tap_Right" && !this.settings.Tap_Right_DeselectTrack)
				return true;

			return mackie_Common.DeselectPreviousChannel(command);
		}

		/// <summary>
		/// Steps a V-Pot. The step is computed against a 0..63 range for endless dials or 0..127
		/// otherwise, made positive and capped at 63, and the direction is sent separately as cw.
		/// The displayed steps is half the step, at least 1, carrying the tick sign: a step of 7
		/// with ticks -2 shows -3.
		/// </summary>
		private void DialRotate_Vpot(MCUButtonCommand command, int ticks, string min, string max, string step, string selectedStepType)
		{
			int istep = Math.Abs(Tools.GetStep(ticks, step, "0", dial_common.IsEndless() ? "63" : "127", selectedStepType));
			istep = Math.Min(istep, 63);

			int steps = Math.Max(istep / 2, 1) * Math.Sign(ticks);
			if (command.Area == "Ch.Selected")
			{
				// With no known selected track nothing is sent; only the value display is updated.
				if (!midiSelectedConnection.SelectedTrackKnown)
				{
					ShowValue(false, ticks, false,true);
				}
				else
				{
					bool cw = ticks > 0;
					bool ok = midiSelectedConnection.Send_Vpot(0, cw, istep);
					// The display is refreshed only for endless dials or after a failed send; a
					// failed send sets the error flag.
					if (dial_common.IsEndless() || !ok)
						ShowValue(false, steps, !ok, false);
				}
			}
			else
			{
				bool cw = ticks > 0;
				bool ok = midiConnection.Send_Vpot(command.VpotNr, cw, istep);
				if (dial_common.IsEndless() || !ok)
					ShowValue(false, steps, !ok, false);
			}
		}

		/// <summary>
		/// Moves a fader by the computed step. When min is below max the step adds, otherwise it
		/// subtracts, so a reversed range inverts the dial. Unless the full fader value is shown,
		/// the step is in 7-bit units and multiplied by 129. For example, a step of 2 on a fader at
		/// 1000 with range 0..127 gives 1000 + 258 = 1258, which is then clamped to 0..16383.
		/// </summary>
		private void DialRotate_Fader(MCUButtonCommand command, int ticks, string min, string max, string step, bool sendFaderTouch, string selectedStepType)
		{
			int istep = Tools.GetStep(ticks, step, min, max, selectedStepType);

			// Selected channel controls
			if (command.Area == "Ch.Selected")
			{
				if (!midiSelectedConnection.SelectedTrackKnown)
				{
					ShowValue(false, ticks, false, true);
				}
				else
				{
					bool ok = false;
					SendFaderTouch(command, true, sendFaderTouch);

					// The selected-channel connection always uses fader 0.
					MCUFader fader = midiSelectedConnection.Get_Fader(0);

					int sign = (Tools.GetInt(min) < Tools.GetInt(max)) ? 1 : -1;
					int newvalue = fader.Value + istep * sign * (dial_common.IsShowingFullFaderValue() ? 1 : 129);
					newvalue = LimitToFaderRange(newvalue, min, max);

					ok = midiSelectedConnection.Send_Fader(0, newvalue);

					if (!ok)
						ShowValue(false, ticks, !ok, false);
				}
			}

			// Normal controls
			else
			{
				SendFaderTouch(command, false, sendFaderTouch);

				MCUFader fader = midiConnection.Get_Fader(command.FaderNr);

				int sign = (Tools.GetInt(min) < Tools.GetInt(max)) ? 1 : -1;
				int newvalue = fader.Value + istep * sign * (dial_common.IsShowingFullFaderValue() ? 1 : 129);
				newvalue = LimitToFaderRange(newvalue, min, max);

				bool ok = midiConnection.Send_Fader(command.FaderNr, newvalue);
				if (!ok)
					ShowValue(false, ticks, !ok, false);
			}
		}

		/// <summary>
		/// Holds a fader touch while the dial turns. Only the first call of a turn
		/// (isFirstRotatedTouch) releases any earlier touch and presses a new one. That is switch
		/// 123 on the selected channel, or else FaderNr + 104, so fader 2 uses 106. Every call then
		/// replaces the pending release thread, so the release comes 500 ms after the last tick.
		/// </summary>
		private void SendFaderTouch(MCUButtonCommand command, bool isSelectedChannel, bool sendFaderTouch)
		{
			if (sendFaderTouch == true)
			{
				lock (FaderTouchLock)
				{
					if (isFirstRotatedTouch)
					{
						SendFaderTouchOff();

						FaderTouchOnSelectedChannel = isSelectedChannel;
						FaderTouchSwitch = isSelectedChannel ? 123 : command.FaderNr + 104;
						if (isSelectedChannel)
							midiSelectedConnection.Send_Switch(FaderTouchSwitch, true);
						else
							midiConnection.Send_Switch(FaderTouchSwitch, true);


						isFirstRotatedTouch = false;
					}

					// Cancelling wakes the previous FaderTouchHandler, which then returns without
					// releasing the touch.
					FaderTouchThreadToken?.Cancel();
					FaderTouchThreadToken = new CancellationTokenSource();
					FaderTouchThread = new Thread(new ParameterizedThreadStart(FaderTouchHandler));
					FaderTouchThread.Start(FaderTouchThreadToken.Token);
				}
			}
		}

		private void SendFaderTouchOffWithLock()
		{
			lock (FaderTouchLock)
			{
				SendFaderTouchOff();
			}
		}

		/// <summary>
		/// Runs with FaderTouchLock held, called from SendFaderTouch and SendFaderTouchOffWithLock.
		/// FaderTouchSwitch 0 means no touch is held, so a repeated call sends nothing. The release
		/// goes out on the same connection that pressed the switch.
		/// </summary>
		private void SendFaderTouchOff()
		{
			if (FaderTouchSwitch == 0)
				return;

			if (FaderTouchOnSelectedChannel)
				midiSelectedConnection.Send_Switch(FaderTouchSwitch, false);
			else
				midiConnection.Send_Switch(FaderTouchSwitch, false);

			FaderTouchSwitch = 0;
			isFirstRotatedTouch = false;
			isRotatedTouch = false;
		}

		/// <summary>
		/// Limit value to the fader range. A range given in 7-bit values (max 127 or less) is scaled by 129 to the full fader range.
		/// </summary>
		private int LimitToFaderRange(int value, string smin, string smax)
		{
			int min, max;
			// If either bound is not an integer, the result is 0 whatever value was passed.
			if (int.TryParse(smin, out min) && int.TryParse(smax, out max))
			{
				// Only max decides the scale: bounds 0 and 100 become 0 and 12900, while bounds 0
				// and 16383 are used as given.
				if (max <= 127) // Range given in 7-bit values
				{
					min = min * 129;
					max = max * 129;
				}

				int newvalue = Tools.LimitToIntRange(value, min, max);

				return newvalue;
			}
			return 0;
		}


		/// <summary>
		/// Runs on its own thread and waits SelectorDelay milliseconds or until cancelled. Only if
		/// the wait ran out does it set isSelector and rebuild the display. Any exception ends the
		/// thread silently.
		/// </summary>
		private void SelectorHandler(object token)
		{
			try
			{
				if (MyLogger.ShouldILogLevel2)
					MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:SelectorHandler [{this.Connection?.ContextId} start]");

				var tok = (CancellationToken)token;
				WaitHandle.WaitAny([tok.WaitHandle], TimeSpan.FromMilliseconds(SelectorDelay));

				if (tok.IsCancellationRequested)
				{
					if (MyLogger.ShouldILogLevel2)
						MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:SelectorHandler [{this.Connection?.ContextId} cancelled]");

					return;
				}

				if (MyLogger.ShouldILog)
					MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:SelectorHandler [{this.Connection?.ContextId} showing selector]");

				isSelector = true;
				GetDisplayObject();
			}
			catch
			{
				// ignored
			}
		}

		/// <summary>
		/// Uses the same wait-then-act pattern with a fixed 1500 ms. After that quiet period it
		/// clears isPressed and isRotated, then redraws the layout and its value.
		/// </summary>
		private void RotateHandler(object token)
		{
			try
			{
				if (MyLogger.ShouldILogLevel2)
					MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:RotateHandler [{this.Connection?.ContextId} start]");

				var tok = (CancellationToken)token;

				WaitHandle.WaitAny([tok.WaitHandle], TimeSpan.FromMilliseconds(1500));

				if (tok.IsCancellationRequested)
				{
					if (MyLogger.ShouldILogLevel2)
						MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:RotateHandler [{this.Connection?.ContextId} cancelled]");

					return;
				}

				if (MyLogger.ShouldILog)
					MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:RotateHandler [{this.Connection?.ContextId} restoring layout]");

				isPressed = false;
				isRotated = false;
				GetDisplayObject();
				ShowValue(true);
			}
			catch
			{
				// ignored
			}
		}

		/// <summary>
		/// Releases the held fader touch 500 ms after this thread started, unless a newer rotation
		/// cancelled its token first.
		/// </summary>
		private void FaderTouchHandler(object token)
		{
			try
			{
				if (MyLogger.ShouldILogLevel2)
					MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:FaderTouchHandler [{this.Connection?.ContextId} start]");

				var tok = (CancellationToken)token;

				WaitHandle.WaitAny([tok.WaitHandle], TimeSpan.FromMilliseconds(500));

				if (tok.IsCancellationRequested)
				{
					if (MyLogger.ShouldILogLevel2)
						MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:FaderTouchHandler [{this.Connection?.ContextId} cancelled]");

					return;
				}

				if (MyLogger.ShouldILog)
					MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:FaderTouchHandler [{this.Connection?.ContextId} restoring layout]");

				SendFaderTouchOffWithLock();
			}
			catch
			{
				// ignored
			}
		}

		public override async void TouchPress(BarRaider.SdTools.Payloads.TouchpadPressPayload payload)
		{
			// Taps inside LeftIconRectangle count as left taps; taps anywhere else count as right
			// taps.
			SKPoint touchPoint = new SKPoint(payload.TapPosition[0], payload.TapPosition[1]);

			if (LeftIconRectangle.Contains(touchPoint))
			{
				if (MyLogger.ShouldILog)
					MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:TouchPress [{this.Connection?.ContextId} touchPoint={touchPoint}, press]");

				DoTapLeft();
			}
			else
			{
				if (MyLogger.ShouldILog)
					MyLogger.Log(TracingLevel.DEBUG, $"DialMCU:TouchPress [{this.Connection?.ContextId} touchPoint={touchPoint}, tap]");

				DoTapRight();
			}
		}

		/// <summary>
		/// Does nothing while the Tap_Right section is inactive. With area Same it acts as a press.
		/// Otherwise it sends TapRightCommand with ticks 0, but only when that command is a switch.
		/// </summary>
		private void DoTapRight()
		{
			if (dial_common.IsSectionActive("Tap_Right"))
			{
				if (settings.Tap_Right_selectedArea == "Same")
					DoPress();
				else
				{
					if (dial_common?.TapRightCommand?.IsSwitch == true)
					{
						Dial_Switch(dial_common?.TapRightCommand, "Tap_Right", 0);
					}
				}
			}
		}

		/// <summary>
		/// Mirrors DoTapRight for the left tap, using its own section and deselect setting.
		/// </summary>
		private void DoTapLeft()
		{
			if (dial_common.IsSectionActive("Tap_Left"))
			{
				if (settings.Tap_Left_selectedArea == "Same")
					DoPress();
				else
				{
					if (dial_common?.TapLeftCommand?.IsSwitch == true)
					{
						Dial_Switch(dial_common?.TapLeftCommand, "Tap_Left", 0);
					}
				}
			}
		}

		/// <summary>
		/// Sends PressCommand only when the Press section is active and the command is a switch.
		/// </summary>
		private void DoPress()
		{
			if (dial_common.IsSectionActive("Press") && dial_common?.PressCommand?.IsSwitch == true)
			{
				Dial_Switch(dial_common?.PressCommand, "Press", 0);
			}
		}

		/// <summary>
		/// Nothing happens per tick; timed work runs on the handler threads.
		/// </summary>
		public override void OnTick()
		{
		}

		public override void ReceivedGlobalSettings(ReceivedGlobalSettingsPayload payload)
		{
			GlobalSettings.ReceivedGlobalSettings(payload);
		}
	}
}
