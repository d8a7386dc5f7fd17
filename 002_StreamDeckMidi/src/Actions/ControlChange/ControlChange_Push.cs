using BarRaider.SdTools;
using DisplayController.Data;
using ImageCacheController2;
using Midi;
using Midi.Messages;
using Newtonsoft.Json;
using org.matheval;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using static PluginActionControlChange;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace StreamDeck_Midi.Actions.ControlChange
{
    /// <summary>
    /// Key behaviour for a push key: every press sends the on value once and nothing is sent on
    /// release.
    /// </summary>
    internal class ControlChange_Push : IDisposable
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
        /// The on value comes from settings and defaults to the top of the range when unset or
        /// unparsable, so 16383 (14 bits) for NRPN and 127 (7 bits) for a plain control change.
        /// </summary>
        private int iOnValue { get
            {
                if (int.TryParse(settings.onvalue, out int value))
                {
                    return value;
                }
                return isNRPN ? 16383 : 127;
            }
        }

        /// <summary>
        /// The off value defaults to 0 when the setting is unset or unparsable.
        /// </summary>
        private int iOffValue { get
            {
                if (int.TryParse(settings.offvalue, out int value))
                    return value;

                return 0;
            }
        }

        /// <summary>
        /// For NRPN the parameter number is read from its own setting. Otherwise the command string
        /// is cut at the first '.', so "7.Volume" gives control 7. Anything unparsable gives -1.
        /// </summary>
        private int Control { get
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
        /// This is the last value the connection knows for this channel and control. It reads 0
        /// when there is no connection.
        /// </summary>
        private int CurrentValue { get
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

        /// <summary>
        /// MIDI channels are taken as typed, and the default is 1 when the setting is unparsable.
        /// </summary>
        private int Channel { get
            {
                if (int.TryParse(settings.selectedMidiChannel, out int value))
                    return value;

                return 1;
            }
        }

        /// <summary>
        /// Only these button types use the selectable on/off rule in GetState. Every other type
        /// counts as on once the value is at or above the on value.
        /// </summary>
        private List<string> IsButton = new List<string> { "Push", "Hold", "Toggle" };

        public ControlChange_Push(PluginSettings _settings, bool isInMultiAction, SDConnection? connection, int row, int column, Throttler.ImageThrottler _imageThrottler, Throttler.TitleThrottler _titleThrottler, Throttler.StateThrottler _stateThrottler, Connection? _midiConnection)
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
        /// midiConnection is dereferenced without a null check here, so a connection must be set
        /// before keys are pressed.
        /// </summary>
        public bool KeyPressed(KeyPayload payload)
        {
            bool retVal;
            if (isNRPN)
            {
                retVal = midiConnection.Send_NRPN(Channel, Control, iOnValue);
            }
            else
            {
                retVal = midiConnection.Send_ControlChange(Channel, Control, iOnValue);
            }

            // The shown state is updated straight from the value sent, without waiting for a sent
            // or received event to echo it back.
            SetState(iOnValue, true);

            return retVal;
        }

        public void KeyReleased(KeyPayload payload)
        {
        }

        /// <summary>
        /// currentButtonState is null at every shown call site, so wasOn is false and the throttler
        /// is told to force the state whenever the new state is on.
        /// </summary>
        private void SetState(int value, bool forceState = false, uint? currentButtonState = null)
        {
            bool wasOn = (currentButtonState == 1);
            // A null result means the value matches neither the on nor the off value under rule
            // "2". In that case the displayed state is left as it was.
            bool? isOn = GetState(value);

            if (isOn.HasValue)
                stateThrottler.SetState(isOn.Value, isOn.Value != wasOn);

        }

        /// <summary>
        /// Rule "0" treats any value at or above on as on, rule "1" needs an exact match, and rule
        /// "2" needs an exact on or off match and otherwise returns null. An unknown rule string
        /// leaves the state false.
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
        /// Sent and received messages both drive the shown state, so changes made elsewhere on the
        /// same control are also reflected.
        /// </summary>
        internal void MessageSentEvent(IMessage message)
        {
            SetState(message.Value);
        }

        internal void MessageReceivedEvent(IMessage message, bool KeyIsPressed)
        {
            SetState(message.Value);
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
