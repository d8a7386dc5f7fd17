using BarRaider.SdTools;
using Midi;
using Midi.Messages;
using org.matheval;
using SkiaSharp;
using StreamDeckLogger;
using StreamDeckTools;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Throttler;

namespace StreamDeck_Midi.Actions.ControlChange
{
	/// <summary>
	/// Drives one control-change fader button: while the key is held a worker thread steps the
	/// controller value, and every sent or received message redraws the title and slider image.
	/// </summary>
	internal class ControlChange_Fader : IDisposable
	{
		#region Private Members

		private SDConnection Connection;
		private PluginActionControlChange.PluginSettings settings;
		private bool IsInMultiAction;
		private bool IsFirstDelay = false;
		private int Row;
		private int Column;
		private string position;
		private ImageThrottler imageThrottler;
		private TitleThrottler titleThrottler;
		private StateThrottler stateThrottler;
		private Connection midiConnection;

		private string shownImage;

		// Timer for remote fader changed, to check if Neighbors have changed in the Station
		private int NeighborPadding;
		public CancellationTokenSource NeighborsChangedToken;
		private bool WaitingForNeighbor = false;
		private Thread NBThread;
		private int NBRow;
		private int NBColumn;

		private Thread FaderThread = null;
		public CancellationTokenSource faderThreadToken;

		// Thread management for moving fader
		private bool IsSending;

		private bool isNRPN => settings.selectedMidiCommand == "NRPN";
		private int iStepTime => int.TryParse(settings.steptimevalue, out int i) ? i : 100;
		private int iStepSize => int.TryParse(settings.stepsizevalue, out int i) ? i : 1;
		private int iFirstDelay => int.TryParse(settings.firstdelayvalue, out int i) ? i : 0;
		private int Channel => int.TryParse(settings.selectedMidiChannel, out var r) ? r : 1;
		private int Control
		{
			get
			{
				if (isNRPN)
				{
					// An NRPN parameter that is missing or not a number becomes -1.
					return int.TryParse(settings.NRPNParameter, out var r) ? r : -1;
				}
				else
				{
					// The command text may carry a suffix after the first dot; only the leading
					// number is the controller, so "7.Volume" gives 7 and a command with no number
					// gives -1.
					var parameter = settings.selectedMidiCommand;
					var idx = parameter.IndexOf('.');
					if (idx > -1) parameter = parameter.Substring(0, idx);
					return int.TryParse(parameter, out var r) ? r : -1;
				}
			}
		}

		/// <summary>
		/// Reads the value the MIDI connection last tracked for this controller, not a value kept
		/// here, so a fader step always starts from what was last sent or received; with no
		/// connection it is 0.
		/// </summary>
		private int CurrentValue => midiConnection != null ? isNRPN ? midiConnection.GetState_NRPN(Channel, Control) : midiConnection.GetState_ControlChange(Channel, Control) : 0;

		private string MidiIn => Tools.GetPort(settings.selectedMidiInPort);
		private string MidiOut => Tools.GetPort(settings.selectedMidiOutPort);

		#endregion

		#region Constructor

		// ----------------------------------
		//  CONSTRUCTOR
		// ----------------------------------
		public ControlChange_Fader(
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
			if (!payload.IsInMultiAction)
			{
				// only react when not in Multi-Action selector mode
				IsFirstDelay = true;
				// A fresh token per press lets the key release cancel only the thread started by
				// this press.
				faderThreadToken = new CancellationTokenSource();
				FaderThread = new Thread(new ParameterizedThreadStart(HandleFader));
				FaderThread.Start(faderThreadToken.Token);
			}
			return true;
		}

		public void KeyReleased(BarRaider.SdTools.KeyPayload payload)
		{
			DisposeFaderThreadToken();
		}
		private int GetCurrentPadding()
		{
			// Padding that a split Design fader reserves for the text line: none when the fader
			// fills the key or no text is shown, otherwise 45.
			if (settings.selectedButtonType != "Fader") return 0;
			if (settings.selectedfaderDisplay == "Design")
			{
				if (settings.faderFull) return 0;
				if (settings.selectedShowOnButton == "0") return 0;
				return 45;
			}
			if (settings.selectedfaderDisplay == "Personal")
			{
				// Personal padding values are parsed with int.Parse, so a non-numeric setting
				// throws here.
				if (settings.faderLower) return int.Parse(settings.selectedpaddingBottom);
				if (settings.faderUpper) return int.Parse(settings.selectedpaddingTop);
				return 0;
			}
			return 0;
		}

		#endregion

		#region FaderButton Controller

		public void AttachButtonItem()
		{
			if (!IsInMultiAction)
			{
				var port = $"{MidiIn}.{settings.selectedMidiChannel}.{settings.selectedMidiCommand}";
				if (isNRPN) port = port + $".{settings.NRPNParameter}";
				// The port key joins input port, channel and command, plus the NRPN parameter, so
				// that split buttons bound to the same controller are matched as companions.
				FaderButtonController.Attach(Connection.ContextId, Connection.DeviceId, 0, Connection.StreamDeckConnection.UUID, Row, Column, GetCurrentPadding(), port, settings.faderUpper, settings.faderLower, NeighborsChanged);
				NeighborPadding = FaderButtonController.GetCompanionPadding(Row, Column, Connection.StreamDeckConnection.UUID, Connection.DeviceId, 0);
			}
			else
			{
				NeighborPadding = 0;
			}
		}

		public void DetachButtonItem()
		{
			if (!IsInMultiAction)
			{
				FaderButtonController.Detach(Connection.ContextId, Connection.DeviceId, 0, Row, Column, NeighborsChanged, true);
			}
		}

		public void UpdateButtonItem()
		{
			if (!IsInMultiAction)
			{
				var port = $"{MidiIn}.{settings.selectedMidiChannel}.{settings.selectedMidiCommand}";
				if (isNRPN) port = port + $".{settings.NRPNParameter}";
				FaderButtonController.Update(Connection.ContextId, Connection.DeviceId, Row, Column, GetCurrentPadding(), port, settings.faderUpper, settings.faderLower, 0);
			}
		}
		private bool IsCompanionButtonPresent()
		{
			if (!IsInMultiAction)
			{
				return FaderButtonController.IsCompanionPresent(Row, Column, Connection.DeviceId, 0);
			}
			return false;
		}
		/// <summary>
		/// Called when a neighbouring button is attached, updated or detached; only split faders
		/// react, by redrawing when the companion's padding differs or a draw was put off while no
		/// companion was present.
		/// </summary>
		public void NeighborsChanged(int row, int column, bool calledInDispose)
		{
			if (!AmIFlexibleFader()) return;
			NBRow = row;
			NBColumn = column;
			if (calledInDispose)
			{
				// While the neighbour is being disposed the padding is read again on a separate
				// thread after a short wait, so the value comes from after the detach.
				DisposeNeighborsChangedToken();
				NeighborsChangedToken = new CancellationTokenSource();
				NBThread = new Thread(new ParameterizedThreadStart(UpdateNeighborsChanged));
				NBThread.Start(NeighborsChangedToken.Token);
				return;
			}
			var np = FaderButtonController.GetCompanionPadding(Row, Column, Connection.StreamDeckConnection.UUID, Connection.DeviceId, 0);
			if (WaitingForNeighbor || (np != NeighborPadding))
			{
				if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ALL, $"ControlChange:NeighborsChanged [{Connection.ContextId} DeviceId({Connection.DeviceId}) Row.me({Row}) Row.other({row}) Column.me({Column} Column.other({column}) NeighborPadding({np}=>{NeighborPadding})]");
				NeighborPadding = np;
				ShowValue();
				WaitingForNeighbor = false;
			}
		}

		private void UpdateNeighborsChanged(object token)
		{
			try
			{
				var t = (CancellationToken)token;
				var WaitHandles = new WaitHandle[] { t.WaitHandle };
				// Waits up to 50 ms, and stops early if the token is cancelled.
				WaitHandle.WaitAny(WaitHandles, TimeSpan.FromMilliseconds(50));
				if (t.IsCancellationRequested) return;
				var np = FaderButtonController.GetCompanionPadding(Row, Column, Connection.StreamDeckConnection.UUID, Connection.DeviceId, 0);
				if (WaitingForNeighbor || (np != NeighborPadding))
				{
					if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ALL, $"ControlChange:NeighborsChanged [{Connection.ContextId} DeviceId({Connection.DeviceId}) Row.me({Row}) Row.other({NBRow}) Column.me({Column} Column.other({NBColumn}) NeighborPadding({np}=>{NeighborPadding})]");
					NeighborPadding = np;
					ShowValue();
					WaitingForNeighbor = false;
				}
			}
			catch
			{ }
		}

		#endregion

		#region Fader

		private bool disposedValue;

		public void ConvertFaderSpeed()
		{
			// Total time of the old step-based settings for a full 0..127 sweep, e.g. 100 ms per
			// step and step size 1 with no first delay gives 12700 ms.
			var iTotalMoveTime = Math.Abs((iStepTime * 127 / iStepSize)) + iFirstDelay;
			// Walks the speed from 100 downward until the simple-mode move time first exceeds the
			// old total, then keeps the speed one above that point, at most 100.
			for (var iTest = 100; iTest >= 0; iTest--)
			{
				settings.faderSpeed = iTest;
				var testTotalMoveTime = GetFaderTotalMoveTime();
				if (testTotalMoveTime > iTotalMoveTime)
				{
					break;
				}
			}
			if (GetFaderTotalMoveTime() > iTotalMoveTime) settings.faderSpeed = Math.Min(settings.faderSpeed + 1, 100);
		}

		// Calc Movement Time
		private int GetFaderTotalMoveTime()
		{
			// Move Time every step
			var iPercent = 100 - settings.faderSpeed;
			// Quadratic in the distance from full speed: speed 100 gives 250 ms and speed 0 gives
			// 250 + 8500 + 1250 = 10000 ms.
			var iTotalMoveTime = 250 + Convert.ToInt32(0.85 * iPercent * iPercent) + Convert.ToInt32(12.5 * iPercent);
			return iTotalMoveTime;
		}

		private void DisposeFaderThreadToken()
		{
			try
			{
				faderThreadToken?.Cancel();
				faderThreadToken?.Dispose();
			}
			catch
			{ }
		}

		private void DisposeNeighborsChangedToken()
		{
			try
			{
				NeighborsChangedToken?.Cancel();
				NeighborsChangedToken?.Dispose();
			}
			catch
			{ }
		}

		private void HandleFader(object token)
		{
			try
			{
				var t = (CancellationToken)token;

				int iMin, iMax;
				GetMinMax(out iMin, out iMax);
				var dest = iMax;
				var delay = 100;
				var firstDelay = 0;

				if (settings.faderconfigurationSimple)
				{
					var totalMoveTime = GetFaderTotalMoveTime();
					delay = GetDelayAndStepsize(totalMoveTime, iMin, iMax, out var stepsize);
					if (settings.faderDirectionDown) dest = -stepsize; else dest = stepsize;
				}
				else
				{
					dest = iStepSize;
					delay = iStepTime;
					firstDelay = iFirstDelay;
				}

				// The count of iMax + 1 caps the number of steps; normally the loop ends at a
				// range edge or on cancellation.
				for (int count = 0; count < iMax + 1; count++)
				{
					IsSending = true;

					// In simple mode the step is signed by direction; in custom mode it is the
					// step size as configured, so a down move there needs a negative step size.
					var Value = (CurrentValue + dest);
					if (Value < iMin) Value = iMin;
					if (Value > iMax) Value = iMax;

					if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ALL, $"ControlChange:HandleFader [{Connection.ContextId} {LogSpec()} Value({CurrentValue.ToString()})]");
					var success = isNRPN ? midiConnection.Send_NRPN(Channel, Control, Value) : midiConnection.Send_ControlChange(Channel, Control, Value);
					if (!success)
					{
						Connection?.ShowAlert();
					}
					ShowValue();
					IsSending = false;

					var stepDelay = delay;
					if (IsFirstDelay)
					{
						IsFirstDelay = false;
						// The first-delay setting only replaces the wait after the first step of a
						// press.
						if (firstDelay > 0) stepDelay = firstDelay;
					}
					// The move stops at iMin when going down or at iMax in either direction, so a
					// move down ends at the configured minimum.
					if ((settings.faderDirectionDown && CurrentValue == iMin) || CurrentValue == iMax) return;
					var WaitHandles = new WaitHandle[] { t.WaitHandle };
					WaitHandle.WaitAny(WaitHandles, TimeSpan.FromMilliseconds(stepDelay));
					if (t.IsCancellationRequested) return;
				}
			}
			catch
			{
				// If the send failed partway, the button is redrawn so it matches the tracked
				// value.
				if (IsSending) ShowValue();
			}
		}

		/// <summary>
		/// Spreads the total move time over the range, and grows the step while the per-step wait
		/// is under the minimum MIDI step time, e.g. 1000 ms over 127 steps is about 7.9 ms per
		/// step, and a 20 ms minimum makes it step 3 every 24 ms.
		/// </summary>
		private int GetDelayAndStepsize(int totalMoveTime, int minValue, int maxValue, out int stepsize)
		{
			var Steps = Math.Max(1, maxValue - minValue);
			var delay = Convert.ToDouble(totalMoveTime) / Steps;
			var actuatDelay = delay;
            stepsize = 1;
            while (actuatDelay < UserSettings.MinMidiStepTime)
			{
				stepsize = stepsize + 1;
                actuatDelay = delay * stepsize;
			}
			return Convert.ToInt32(actuatDelay);
		}

		#endregion

		#region Internal Events

		internal void MessageSentEvent(Midi.Messages.IMessage message)
		{
			ShowValue();
		}

		internal void MessageReceivedEvent(Midi.Messages.IMessage message)
		{
			ShowValue();
		}

		public void ShowValue(bool forceDisplay = false)
		{
			// If in "Only Big" mode and no companion button, we do not show anything
			// However we indicate it in a way that we state another Neighbours change knows this
			if (AmIFlexibleFader() && !IsCompanionButtonPresent())
			{
				// A split fader with no companion draws nothing; the flag makes the next neighbour
				// change redraw it even if the padding did not change.
				WaitingForNeighbor = true;
				return;
			}
			int min; int max;
			GetMinMax(out min, out max);
			var range = max - min;
			if (range < 1) range = 1;
			var displayValue = Tools.LimitToIntRange(CurrentValue, min, max) - min;
			// Integer percent of the current value within the fader range; the range is kept at
			// least 1 so min == max cannot divide by zero.
			var percent = (displayValue * 100) / range;

			// Set Regional Title
			switch (settings.selectedShowOnButton)
			{
				case "0":
					if (forceDisplay) SetTitle(string.Empty);
					break;
				case "1":
					SetTitle(CurrentValue.ToString());
					break;
				case "2":
					// Usually 0-127
					var translationFile = TranslationController.AttachToTranslationFile(Connection.ContextId, settings.translationFileFullPath);
					if (translationFile != null)
					{
						var step = translationFile.Steps.GetStep(CurrentValue);
						if (step != null)
						{
							SetTitle(step.DisplayValue);
							var img = step.HasImage ? step.Image : string.Empty;
							// The image is only sent again when it differs from the one last
							// shown.
							if (img != shownImage)
							{
								SetImage(img);
								shownImage = img;
							}
						}
						else
						{
							SetTitle(CurrentValue.ToString());
							if (!string.IsNullOrWhiteSpace(shownImage))
							{
								SetImage(string.Empty);
								shownImage = string.Empty;
							}
						}
					}
					else
					{
						SetTitle(CurrentValue.ToString());
						if (!string.IsNullOrWhiteSpace(shownImage))
						{
							SetImage(string.Empty);
							shownImage = string.Empty;
						}
					}
					break;
				default:
					// Assume it is a custom dB curve
					var curve = dbCurveController.GetCurve(settings.selectedShowOnButton, true);
					if (curve != null)
					{
						var ocurve = curve;
						// For values above the 7-bit range the index is scaled down by dividing by
						// 127, so a 14-bit value of 16383 becomes 129.
						var dbIndex = (max <= 127) ? CurrentValue : CurrentValue / 127;
						var db = ocurve.GetdbValue(dbIndex);
						var sdb = db == null ? curve.MinText : db.Value.ToString(curve.GetFormat(db.Value), CultureInfo.InvariantCulture);
						SetTitle(sdb);
					}
					break;
			}

			// Set Regional Image
			ImageController.eFaderButtonType btnType;
			switch (settings.selectedfaderDisplay) {
				case "Personal":
					btnType = GetFaderButtonType();
					int paddingUpper = 0, paddingLower = 0;
					if (btnType == ImageController.eFaderButtonType.SplitUpper)
					{
						paddingUpper = int.Parse(settings.selectedpaddingTop);
						paddingLower = NeighborPadding;
					}
					else if (btnType == ImageController.eFaderButtonType.SplitLower) { 
						paddingUpper = NeighborPadding;
						paddingLower = int.Parse(settings.selectedpaddingBottom);
					}
					var pimg = ImageController.GetCustomSliderImage(Connection.ContextId, position, settings.backgroundImageFullPath, settings.FaderImageFullPath, percent, GetFaderButtonType(),
						paddingUpper, paddingLower);
					SetImage(pimg);
					break;
				case "Design":
					btnType = GetFaderButtonType();
					int DpaddingUpper = 0, DpaddingLower = 0;
					if (btnType == ImageController.eFaderButtonType.SplitUpper)
					{
						DpaddingUpper = settings.selectedShowOnButton == "0" ? 0 : 45;
						DpaddingLower = NeighborPadding;
					}
					else if (btnType == ImageController.eFaderButtonType.SplitLower)
					{
						DpaddingUpper = NeighborPadding;
						DpaddingLower = settings.selectedShowOnButton == "0" ? 0 : 45;
					}
					GetDesignPaths(out var backgroundImageFullPath, out var faderImageFullPath, out var vuImageFullPath);
					var dbcurve = dbCurveController.GetCurve("db127_Cubase6db", true);
					var clipLevel = dbcurve != null ? dbcurve.GetdbPercent(CurrentValue) : 0;
					var dimg = ImageController.GetCustomSliderImage(Connection.ContextId, position, backgroundImageFullPath, faderImageFullPath, percent, btnType, DpaddingUpper, DpaddingLower, vuImageFullPath, clipLevel);
					SetImage(dimg);
					break;
				case "None":
					SetBackgroundImage();
					break;
				default:
					break;
			}

		}

		/// <summary>
		/// The configured min and max are kept within 0..device max, and max is never below min; a
		/// missing value falls back to the full device range.
		/// </summary>
		private void GetMinMax(out int min, out int max)
		{
			var deviceMax = midiConnection.GetControlMaxValue(Control, isNRPN);
			var minInt = (int.TryParse(settings.fader_minValue, out var v)) ? v : 0;
			min = Tools.LimitToIntRange(minInt, 0, deviceMax);
			var maxInt = (int.TryParse(settings.fader_maxValue, out v)) ? v : deviceMax;
			max = Tools.LimitToIntRange(maxInt, min, deviceMax);
		}

		private void GetDesignPaths(out string backgroundImageFullPath, out string faderImageFullPath, out string vuImageFullPath)
		{
			backgroundImageFullPath = faderImageFullPath = vuImageFullPath = string.Empty;
			var position = string.Empty;
			if (settings.faderUpper) position = "Upper";
			else if (settings.faderLower) position = "Lower";
			var neighbors = string.Empty;
			if (settings.selectedfaderOrientation == "Vertical" && (settings.faderUpper || settings.faderLower))
			{
				neighbors = "N"; if (settings.selectedShowOnButton != "0") neighbors = "P";
				// The file name suffix marks with P or N whether this button and its neighbour
				// hold padding; the upper part puts its own letter first.
				if (settings.faderUpper) neighbors = neighbors + ((NeighborPadding > 0) ? "P" : "N");
				else neighbors =((NeighborPadding > 0) ? "P" : "N") + neighbors;
			}
			backgroundImageFullPath = Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Backgrounds", settings.selectedfaderBackground, $"{settings.selectedfaderOrientation}{position}{settings.selectedfaderScale}{neighbors}.png");
			var CenterOrSide = settings.selectedfaderScale == "NoScale" ? "Center" : "Side";
			faderImageFullPath = Path.Combine(Tools.PluginPath, "Images", "FaderSets", "Faders", settings.selectedfaderHandle, $"{settings.selectedfaderOrientation}{CenterOrSide}.png");
        }

		private void SetBackgroundImage()
		{
			if (!string.IsNullOrWhiteSpace(settings.backgroundImageFullPath))
				SetImage(settings.backgroundImageFullPath);
			else
				SetImage(ImageController.DefaultBackgroundImage);
		}

		private void SetImage(SKBitmap image)
		{
			imageThrottler.SetImage(image);
		}
		private void SetImage(string path)
		{
			var img = ImageCacheController2.ImageController.GetImage(Connection.ContextId, position, path);
			imageThrottler.SetImage(img);
		}

		private void SetTitle(string title)
		{
			titleThrottler.SetTitle(title);
		}

		private ImageController.eFaderButtonType GetFaderButtonType()
		{
			if (settings.faderLower) return ImageController.eFaderButtonType.SplitLower;
			if (settings.faderUpper) return ImageController.eFaderButtonType.SplitUpper;
			return ImageController.eFaderButtonType.Single;
		}

		private bool AmIFlexibleFader()
		{
			if (settings.selectedButtonType != "Fader") return false;
			if (settings.selectedfaderDisplay == "Design" || settings.selectedfaderDisplay == "Personal")
			{
				if (settings.faderFull) return false;
				return true;
			}
			return false;
		}

		private string LogSpec()
		{
			return $"OutPort({settings.selectedMidiOutPort}) InPort({settings.selectedMidiInPort}) Channel({settings.selectedMidiChannel}) Command({settings.selectedMidiCommand})";
		}
		#endregion

		#region Dispose

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					DetachButtonItem();
					DisposeFaderThreadToken();
					DisposeNeighborsChangedToken();
				}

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
