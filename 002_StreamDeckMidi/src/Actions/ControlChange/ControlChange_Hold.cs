using BarRaider.SdTools;
using Midi;
using Midi.Messages;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Throttler;

namespace StreamDeck_Midi.Actions.ControlChange
{
	/// <summary>
	/// Sends the on value when pressed and the off value when released, and keeps the on value for
	/// at least the hold time.
	/// </summary>
	internal class ControlChange_Hold : IDisposable
	{
		#region Private Members

		private SDConnection Connection;
		private PluginActionControlChange.PluginSettings settings;
		private bool IsInMultiAction;
		private int Row;
		private int Column;
		private string position;
		private ImageThrottler imageThrottler;
		private TitleThrottler titleThrottler;
		private StateThrottler stateThrottler;
		private Connection midiConnection;

		private int setValueAtKeyRelease;

		private bool isNRPN => settings.selectedMidiCommand == "NRPN";
		private int iOffValue => int.TryParse(settings.offvalue, out var i) ? i : 0;
		private int iOnValue
		{
			get
			{
				if (int.TryParse(settings.onvalue, out int i))
				{
					return i;
				}
				return isNRPN ? 16383 : 127;
			}
		}
		private int Control
		{
			get
			{
				if (isNRPN)
				{
					return int.TryParse(settings.NRPNParameter, out var r) ? r : -1;
				}
				else
				{
					var parameter = settings.selectedMidiCommand;
					var idx = parameter.IndexOf('.');
					if (idx > -1) parameter = parameter.Substring(0, idx);
					return int.TryParse(parameter, out var r) ? r : -1;
				}
			}
		}

		private int Channel => int.TryParse(settings.selectedMidiChannel, out var r) ? r : 1;
		private int iHoldTime => int.TryParse(settings.holdtime, out var r) ? r : 100;

		#endregion

		#region Constructor

		private DateTime PressedTime = DateTime.MinValue;
		private List<string> IsButton = new List<string> { "Push", "Hold", "Toggle" };
		// ----------------------------------
		//  CONSTRUCTOR
		// ----------------------------------
		public ControlChange_Hold(
			PluginActionControlChange.PluginSettings _settings,
			bool isInMultiAction,
			SDConnection connection,
			int row,
			int column,
			ImageThrottler _imageThrottler,
			TitleThrottler _titleThrottler,
			StateThrottler _stateThrottler,
			Midi.Connection _midiConnection)
		{
			settings = _settings;
			IsInMultiAction = isInMultiAction;
			Connection = connection;
			Row = row;
			Column = column;
			imageThrottler = _imageThrottler;
			titleThrottler = _titleThrottler;
			midiConnection = _midiConnection;
            stateThrottler = _stateThrottler;
			position = IsInMultiAction ? "IsInMultiAction" : $"Row:{Row}, Column:{Column}";
		}
		#endregion

		internal void UpdateMidiConnection(Connection _midiConnection)
		{
			midiConnection = _midiConnection;
		}

		#region Button Events

		public bool KeyPressed(BarRaider.SdTools.KeyPayload payload)
		{
			PressedTime = DateTime.Now;
			bool success = isNRPN ? midiConnection.Send_NRPN(Channel, Control, iOnValue) : midiConnection.Send_ControlChange(Channel, Control, iOnValue);
			// A message sent while the key is down replaces this, so the state shown on release
			// follows that message.
			setValueAtKeyRelease = iOffValue;
			SetState(iOnValue, true);
			return success;
		}

        public void KeyReleased(BarRaider.SdTools.KeyPayload payload)
		{
			var diffTime = DateTime.Now - PressedTime;
			var olapsed = iHoldTime - (int)diffTime.TotalMilliseconds;
			// Blocks the calling thread until the hold time has passed since the press, e.g. a 100
			// ms hold released after 30 ms waits 70 ms.
			if (olapsed > 0) Thread.Sleep(olapsed);
			var succes = isNRPN ? midiConnection.Send_NRPN(Channel, Control, iOffValue) : midiConnection.Send_ControlChange(Channel, Control, iOffValue);
			if (!succes)
			{
                Connection?.ShowAlert();
			}
			SetState(setValueAtKeyRelease, true);
		}

		#endregion


		#region Internal Events

		internal void MessageSentEvent(Midi.Messages.IMessage message)
		{
			SetState(message.Value);
			setValueAtKeyRelease = message.Value;
		}

		internal void MessageReceivedEvent(Midi.Messages.IMessage message)
		{
			SetState(message.Value);
		}

		private void SetState(int value, bool forceState = false, uint? currentButtonState = null)
		{
            var state = GetState(value);
            if (state != null) stateThrottler.SetState(state.Value, state != ((currentButtonState != null) && (currentButtonState == 1)));
		}

		internal bool? GetState(int value)
		{
			bool? state = false;
			if (IsButton.Contains(settings.selectedButtonType))
			{
				switch (settings.selectedSetState)
				{
					case "0":
						state = (value >= iOnValue);
						break;
					case "1":
						state = (value == iOnValue);
						break;
					case "2":
						if (value == iOnValue) state = true;
						else if (value == iOffValue) state = false;
						else return null;
						break;
					default:
						break;
				}
			}
			else
			{
				// Button types that are not listed always use the at-or-above rule.
				state = value >= iOnValue;
			}
			return state;
		}

		#endregion

		#region Dispose

		private bool disposedValue;

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				disposedValue = true;
			}
		}

		public void Dispose()
		{
			// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
			Dispose(disposing: true);
			System.GC.SuppressFinalize(this);
		}

		#endregion
	}
}
