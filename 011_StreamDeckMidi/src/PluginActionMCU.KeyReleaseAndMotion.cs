/*
 * Handles the release of an MCU-style key and runs the background loops that keep moving a fader
 * or V-pot while a key is held. KeyReleased first disposes the V-pot and fader thread tokens, then
 * routes by the selected command's button type to a release handler. HandleFader and HandleVpot
 * each take a CancellationToken, send one step, wait a computed delay or until cancelled, and
 * repeat. Step size and delay come from a speed setting, which is turned into a total move time
 * and split into steps. The loops share IsSending, potPosition and SelectedCommand with the rest
 * of the class.
 */
using BarRaider.SdTools;
using Midi;
using System;
using System.Threading;

namespace StreamDeck_Midi
{
	public partial class PluginActionMCU : KeypadBase
	{
		/// <summary>
		/// Records the modifier's on state in ModifierOriginalState (null when no switch is found),
		/// so release can tell whether this press turned it on. Nothing is sent when there is no
		/// modifier or it is already on.
		/// </summary>
		private bool HandleModifierAtKeyPress(string port = "")
		{
			var modifier = midiConnection.Get_Switch(SelectedCommand.ModifierID.Value);

			ModifierOriginalState = modifier?.IsOn;

			if (modifier == null) return true;
			if (modifier.IsOn) return true;
			return midiConnection.Send_Switch((int)modifier.ID, true);
		}
		/// <summary>
		/// Sends off only when the current state differs from the one recorded at press. For
		/// example, a modifier that was off at press and then switched on gives true != false, so
		/// off is sent; one already on at press gives true == true, and nothing is sent.
		/// </summary>
		private bool HandleModifierAtKeyrelease(string port = "")
		{
			var modifier = midiConnection.Get_Switch(SelectedCommand.ModifierID.Value);
			if (modifier == null) return true;
			if (modifier.IsOn == ModifierOriginalState) return true;

			return midiConnection.Send_Switch((int)modifier.ID, false);
		}

		public override void KeyReleased(KeyPayload payload)
		{
			CurrentState = (payload.State == 1);
			// While the constructor is still running, a release only alerts and clears
			// KeyIsPressed, and any exception from ShowAlert is swallowed.
			if (ConstructorRunning)
			{
				try
				{
					Connection.ShowAlert();
				}
				catch { }
				KeyIsPressed = false;
			}
			else
			{
				if (StreamDeckLogger.MyLogger.ShouldILog)
				{
					StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"MCU:KeyReleased [{Connection.ContextId} {LogSpec()} Payload state:{payload.State.ToString()}]");
				}
				// Disposal runs before the null-command check, so it happens even when no command
				// is selected.
				DisposeVpotThreadToken();
				DisposeFaderThreadToken();

				if (SelectedCommand == null) return;

				// Commands for the selected track, except the two selection-stepping ones, do
				// nothing when no track is selected; this return and the null-command return leave
				// KeyIsPressed unchanged.
				if ((SelectedCommand.IsForSelectedTrack && SelectedCommand?.ID != "Ch.SelectedSelPlus" && SelectedCommand?.ID != "Ch.SelectedSelMinus") && !SelectedChannelController.Instance.SelectedTrack.HasValue)
				{
					return;
				}

				// Hold, Fader and Rotary get their own release handler; any other button type only
				// clears KeyIsPressed.
				if (SelectedCommand.ButtonType == MCUButtonCommand.eButtonType.Hold) KeyReleased_Hold(payload);
				else if (SelectedCommand.ButtonType == MCUButtonCommand.eButtonType.Fader) KeyReleased_Fader(payload);
				else if (SelectedCommand.ButtonType == MCUButtonCommand.eButtonType.Rotary) KeyReleased_Vpot(payload);

				KeyIsPressed = false;
			}
		}

		private void KeyReleased_Vpot(KeyPayload payload)
		{
			DisposeVpotThreadToken();
		}

		/// <summary>
		/// With fader touch enabled, a release sends the touch switch off on SubItemReference and
		/// alerts if the send fails.
		/// </summary>
		private void KeyReleased_Fader(KeyPayload payload)
		{
			if (settings.sendFaderTouch)
			{
				bool result = true;
				if (settings.sendFaderTouch)
				{
					result = midiConnection.Send_Switch(SelectedCommand.SubItemReference, false);
				}
				if (!result)
				{
					Connection?.ShowAlert();
				}
			}
		}

		private void HandleFader(object token)
		{
			try
			{
				var cts = token as CancellationToken?;

				var TotalMoveTime = GetFaderTotalMoveTime();
				// The fader spans 0 to 16383, and a downward direction turns the step negative.
				var DelayBetweenUpdate = GetDelayAndStepsize(TotalMoveTime, 16383, out int stepSize);
				if (settings.faderDirectionDown) stepSize = -stepSize;

				// Iterations are 16383/|stepSize| plus 10; with a step of 656 that gives 24 + 10 =
				// 34 passes.
				for (int i = 0; i < Math.Abs(16383 / stepSize) + 10; i++)
				{
					IsSending = true;

					// The current fader value is read on every pass, so movement continues from
					// the connection's value rather than from a local counter.
					var fader = midiConnection.Get_Fader(SelectedCommand.SendID);
					int value = Tools.LimitToIntRange(fader.Value + stepSize, 0, 16383);

					if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"MCU:HandleFader [{Connection.ContextId} {LogSpec()} value({value}) stepSize({stepSize}) delay({DelayBetweenUpdate})]");
					bool result = midiConnection.Send_Fader(SelectedCommand.SendID, value);
					if (!result)
					{
						Connection?.ShowAlert();
					}

					IsSending = false;

					// The wait returns early when cancellation is signalled, and the check below
					// then ends the loop.
					WaitHandle.WaitAny(new[] { cts.Value.WaitHandle }, TimeSpan.FromMilliseconds(DelayBetweenUpdate));

					if (cts.Value.IsCancellationRequested)
					{
						if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"MCU:HandleFader [{Connection.ContextId} {LogSpec()} Cancel requested]");
						return;
					}
				}
			}
			catch (ObjectDisposedException)       //when fast pressing and releasing, this exception is fired.
			{

			}
			catch (Exception ex)
			{
				StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MCU:HandleFader [{Connection.ContextId} {LogSpec()} Exception:{ex}]");

				// If the midiout fails, we would likely stay there sending out values forever.
				// But have it so it will detect value beeing IsSending for so long and stop if sending ends up failing
				if (IsSending) ShowValue(false, 127);
			}
			finally
			{
				// Clears IsSending on every exit path, including cancellation and exceptions.
				IsSending = false;
			}
		}

		/// <summary>
		/// Worked example: a totalMoveTime of 250 gives 250/16383 ≈ 0.01526 ms per unit; 655 steps
		/// reach 9.995 and 656 reach 10.01, so stepsize is 656 and 10 is returned.
		/// </summary>
		static int GetFaderDelayAndStepsize(int totalMoveTime, out int stepsize)
		{
			int MaxValue = 16383;

			double estimatedDelayTime = Convert.ToDouble(totalMoveTime) / Convert.ToDouble(MaxValue);
			double estimatedDelayTimeRead = estimatedDelayTime;

			stepsize = 1;
			while (estimatedDelayTimeRead < 10)
			{
				stepsize++;
				estimatedDelayTimeRead = estimatedDelayTime * stepsize;
			}

			return Convert.ToInt32(estimatedDelayTimeRead);
		}
		/// <summary>
		/// Grows stepsize from 1 until one step's share of totalMoveTime reaches
		/// UserSettings.MinMidiStepTime, and returns that share rounded as the delay in
		/// milliseconds. If the first estimate already meets the minimum, stepsize stays 1.
		/// </summary>
		static int GetDelayAndStepsize(int totalMoveTime, int maxvalue, out int stepsize)
		{
			double estimatedDelayTime = Convert.ToDouble(totalMoveTime) / Convert.ToDouble(maxvalue);
			double estimatedDelayTimeRead = estimatedDelayTime;

			stepsize = 1;
			while (estimatedDelayTimeRead < UserSettings.MinMidiStepTime)
			{
				stepsize++;
				estimatedDelayTimeRead = estimatedDelayTime * stepsize;
			}

			return Convert.ToInt32(estimatedDelayTimeRead);
		}

		private int GetFaderTotalMoveTime()
		{
			// A speed of 100 gives 250 ms, 50 gives 250 + 2125 + 625 = 3000 ms, and 0 gives 250 +
			// 8500 + 1250 = 10000 ms.
			var inverseDelayFactor = 100 - this.settings.faderSpeed;

			var totalMoveTime = 250 + Convert.ToInt32(0.85 * (inverseDelayFactor * inverseDelayFactor)) + Convert.ToInt32(12.5 * inverseDelayFactor);

			return totalMoveTime;
		}

		private void HandleVpot(object token)
		{
			try
			{
				var cts = token as CancellationToken?;

				var Vpot = midiConnection.Get_Vpot(SelectedCommand.ItemReference);

				var TotalMoveTime = GetRotaryTotalMoveTime();
				// The rotary range is 127, so the same split is done over 127 units.
				var DelayBetweenUpdate = GetDelayAndStepsize(TotalMoveTime, 127, out int stepSize);

				if (Vpot != null)
				{
					// For track 9 the step is fixed at 1 and the delay is 110 minus rotarySpeed
					// (10 ms at speed 100). Each pass also moves potPosition by ±1 within the 127
					// range and calls ShowValue.
					if (Vpot.Track == 9)
					{
						TotalMoveTime = TotalMoveTime * 5;
						DelayBetweenUpdate = 100 - settings.rotarySpeed + 10;
						stepSize = 1;

						while (true)
						{
							IsSending = true;
							potPosition = Tools.LimitTo127Range(potPosition + (settings.currentVpotDirectionIsCW ? 1 : -1));

							if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"MCU:HandleRotary [{Connection?.ContextId} {LogSpec()} stepSize({stepSize}) delay({DelayBetweenUpdate})]");
							bool result = midiConnection.Send_Vpot(Vpot.Track, settings.currentVpotDirectionIsCW, stepSize);
							if (!result)
							{
								Connection?.ShowAlert();
							}
							ShowValue(false, 127);
							IsSending = false;

							WaitHandle.WaitAny(new[] { cts.Value.WaitHandle }, TimeSpan.FromMilliseconds(DelayBetweenUpdate));

							if (cts.Value.IsCancellationRequested) return;
						}
					}
					else
					{
						// Other tracks send the computed stepSize on each pass and do not touch
						// potPosition.
						while (true)
						{
							IsSending = true;
							if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"MCU:HandleRotary [{Connection?.ContextId} {LogSpec()} stepSize({stepSize}) delay({DelayBetweenUpdate})]");
							bool result = midiConnection.Send_Vpot(Vpot.Track, settings.currentVpotDirectionIsCW, stepSize);
							if (!result)
							{
								Connection?.ShowAlert();
							}
							IsSending = false;

							WaitHandle.WaitAny(new[] { cts.Value.WaitHandle }, TimeSpan.FromMilliseconds(DelayBetweenUpdate));

							if (cts.Value.IsCancellationRequested) return;
						}
					}
				}
			}
			catch (ObjectDisposedException)       //when fast pressing and releasing, this exception is fired.
			{
			}
			catch (Exception ex)
			{
				StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MCU:HandleRotary [{Connection?.ContextId} {LogSpec()} Exception:{ex}]");

				// If the midiout fails, we would likely stay there sending out values forever.
				// But have it so it will detect value beeing IsSending for so long and stop if sending ends up failing
				if (IsSending) ShowValue(false, 127);
			}
			finally
			{
				IsSending = false;
			}
		}

		/// <summary>
		/// Uses the same curve as the fader move time but is driven by rotarySpeed.
		/// </summary>
		private int GetRotaryTotalMoveTime()
		{
			var inverseDelayFactor = 100 - this.settings.rotarySpeed;

			var totalMoveTime = 250 + Convert.ToInt32(0.85 * (inverseDelayFactor * inverseDelayFactor)) + Convert.ToInt32(12.5 * inverseDelayFactor);

			return totalMoveTime;
		}
	}
}
