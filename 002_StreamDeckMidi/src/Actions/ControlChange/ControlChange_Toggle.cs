using BarRaider.SdTools;
using DisplayController.Data;
using ImageCacheController2;
using Midi;
using Midi.Messages;
using Newtonsoft.Json;
using org.matheval;
using SkiaSharp;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using static PluginActionControlChange;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace StreamDeck_Midi.Actions.ControlChange
{
    /// <summary>
    /// Key behaviour for a toggle key: each press sends whichever of the on and off values the
    /// control is not currently at.
    /// </summary>
    internal class ControlChange_Toggle : IDisposable
    {
        private SDConnection? Connection;
        private PluginSettings settings;
        private bool IsInMultiAction;
        private int Row;
        private int Column;
        private string position;

        private Throttler.ImageThrottler imageThrottler;
        private Throttler.TitleThrottler titleThrottler;
        private Throttler.StateThrottler stateThrottler;

        private Connection? midiConnection;

        private bool isNRPN { get => settings.selectedMidiCommand == "NRPN"; }

        /// <summary>
        /// The off value defaults to 0 when the setting is unset or unparsable.
        /// </summary>
        private int iOffValue
        {
            get
            {
                if (int.TryParse(settings.offvalue, out int value))
                    return value;

                return 0;
            }
        }

        /// <summary>
        /// The on value defaults to 16383 for NRPN or 127 for a control change when unset or
        /// unparsable.
        /// </summary>
        private int iOnValue
        {
            get
            {
                if (int.TryParse(settings.onvalue, out int value))
                {
                    return value;
                }
                return isNRPN ? 16383 : 127;
            }
        }

        /// <summary>
        /// The part of the command before the first '.' is the controller number, so "64.Sustain"
        /// gives 64. Unparsable input gives -1.
        /// </summary>
        private int Control
        {
            get
            {
                if (isNRPN)
                {
                    if (int.TryParse(settings.NRPNParameter, out int value))
                        return value;

                    return -1;
                }
                else
                {
                    string sControl = settings.selectedMidiCommand;
                    int i = sControl.IndexOf('.');
                    if (i > -1)
                        sControl = sControl.Substring(0, i);
                    if (int.TryParse(sControl, out int value))
                        return value;

                    return -1;
                }
            }
        }

        /// <summary>
        /// The toggle decision reads this tracked value, so it follows whatever the connection last
        /// recorded for the control. Without a connection it reads 0.
        /// </summary>
        private int CurrentValue
        {
            get
            {
                if (midiConnection != null)
                {
                    if (isNRPN)
                        return midiConnection.GetState_NRPN(Channel, Control);
                    else
                        return midiConnection.GetState_ControlChange(Channel, Control);
                }
                return 0;
            }
        }

        private int Channel
        {
            get
            {
                if (int.TryParse(settings.selectedMidiChannel, out int value))
                    return value;

                return 1;
            }
        }

        private List<string> IsButton = new List<string> { "Push", "Hold", "Toggle" };

        public ControlChange_Toggle(PluginSettings _settings, bool isInMultiAction, SDConnection? connection, int row, int column, Throttler.ImageThrottler _imageThrottler, Throttler.TitleThrottler _titleThrottler, Throttler.StateThrottler _stateThrottler, Connection? _midiConnection)
        {
            this.settings = _settings;
            this.IsInMultiAction = isInMultiAction;
            this.Connection = connection;
            this.Row = row;
            this.Column = column;
            imageThrottler = _imageThrottler;
            titleThrottler = _titleThrottler;
            midiConnection = _midiConnection;
            stateThrottler = _stateThrottler;

            position = IsInMultiAction ? $"IsInMultiAction" : $"Row:{Row}, Column:{Column}";

        }

        internal void UpdateMidiConnection(Connection? _midiConnection)
        {
            midiConnection = _midiConnection;
        }

        /// <summary>
        /// Only an exact match with the off value sends the on value. Any other current value,
        /// including one between off and on, sends the off value, so a control at 50 with off 0 and
        /// on 127 is turned off first.
        /// </summary>
        public bool KeyPressed(KeyPayload payload)
        {
            bool retVal = false;
            // Connection.ContextId in the log lines is read without a null check, so logging
            // expects an SDConnection to be present.
            if (CurrentValue == iOffValue)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CtrlChg_Toggle:KeyPressed [{Connection.ContextId} {LogSpec()} Setting state: 1]");
                if (isNRPN)
                {
                    retVal = midiConnection.Send_NRPN(Channel, Control, iOnValue);

                }
                else
                {
                    retVal = midiConnection.Send_ControlChange(Channel, Control, iOnValue);
                }
                // The state is set from the value just sent rather than waiting for the echo. A
                // later sent or received event can overwrite it.
                SetState(iOnValue);
            }
            else
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CtrlChg_Toggle:KeyPressed [{Connection.ContextId} {LogSpec()} Setting state: 0]");
                if (isNRPN)
                {
                    retVal = midiConnection.Send_NRPN(Channel, Control, iOffValue);

                }
                else
                {
                    retVal = midiConnection.Send_ControlChange(Channel, Control, iOffValue);
                }
                SetState(iOffValue);
            }

            return retVal;
        }

        public void KeyReleased(KeyPayload payload)
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CtrlChg_Toggle:KeyReleased [{Connection.ContextId} {LogSpec()}]");
        }

        /// <summary>
        /// With no currentButtonState passed, wasOn is false, so an "on" result is always pushed as
        /// forced.
        /// </summary>
        private void SetState(int value, bool forceState = false, uint? currentButtonState = null)
        {

            bool wasOn = (currentButtonState == 1);
            bool? isOn = GetState(value);

            if (isOn.HasValue)
                stateThrottler.SetState(isOn.Value, isOn.Value != wasOn);
        }

        /// <summary>
        /// This is the same on/off mapping as the push key. Rule "2" returns null for values that
        /// are neither on nor off, and SetState then leaves the display unchanged.
        /// </summary>
        internal bool? GetState(int value)
        {
            bool currentButtonState = false;
            if (IsButton.Contains(settings.selectedButtonType))
            {
                switch (settings.selectedSetState)
                {
                    case "0":
                        currentButtonState = value >= iOnValue;
                        break;
                    case "1":
                        currentButtonState = value == iOnValue;
                        break;
                    case "2":
                        if (value == iOnValue)
                            currentButtonState = true;
                        else if (value == iOffValue)
                            currentButtonState = false;
                        else
                            return null;
                        break;
                }
            }
            else
            {
                currentButtonState = value >= iOnValue;
            }
            return currentButtonState;
        }

        /// <summary>
        /// Messages sent to or received on this control keep the toggle display in step with the
        /// control's real value.
        /// </summary>
        internal void MessageSentEvent(IMessage message)
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CtrlChg_Toggle:ControlChangeSentEvent [{Connection.ContextId} {LogSpec()} Setting state: {message.Value}]");
            SetState(message.Value);
        }

        internal void MessageReceivedEvent(IMessage message, bool KeyIsPressed)
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"CtrlChg_Toggle:ControlChangeReceivedEvent [{Connection.ContextId} {LogSpec()} Setting state: {message.Value}]");
            SetState(message.Value);
        }

        private string LogSpec()
        {
            return $"OutPort({settings.selectedMidiOutPort}) InPort({settings.selectedMidiInPort}) Channel({settings.selectedMidiChannel}) Command({settings.selectedMidiCommand})";
        }

        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
