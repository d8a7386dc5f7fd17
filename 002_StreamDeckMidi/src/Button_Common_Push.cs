using BarRaider.SdTools;
using System;
using Midi;
using Midi.Messages;
using Throttler;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Momentary button: it sends the on value and shows state 1 on press, and sends nothing on
    /// release.
    /// </summary>
    internal class Button_Common_Push : Button_Common_Base
    {
        public Button_Common_Push(
            string tag,
            PluginSettings_GenericMidi _settings,
            ISDConnection connection,
            bool isInMultiAction,
            int row,
            int column,
            ImageThrottler _imageThrottler,
            TitleThrottler _titleThrottler,
            StateThrottler _stateThrottler,
            Connection _midiConnection)
        {
            settings = _settings;

            IsInMultiAction = isInMultiAction;
            Connection = connection;

            Row = row;
            Column = column;

            imageThrottler = _imageThrottler;
            titleThrottler = _titleThrottler;
            stateThrottler = _stateThrottler;

            Tag = tag;

            midiConnection = _midiConnection;

            ButtonPosition = IsInMultiAction ? "IsInMultiAction" : $"Row:{Row}, Column:{Column}";
        }

        /// <summary>
        /// Takes no action for this button type.
        /// </summary>
        public void NeighborsChanged(int row, int column, FaderButtonItem item, bool calledInDispose)
        {
        }

        public override bool KeyPressed(KeyPayload payload)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Push:KeyPressed [{LogSpec()}]");

            bool ret = Send(OnValue, true);
            // The state is set to on after every press. Nothing here sets it back to off.
            SetState(true, true);
            return ret;
        }

        /// <summary>
        /// The release is only logged. No off value is sent.
        /// </summary>
        public override void KeyReleased(KeyPayload payload)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Push:KeyReleased [{Connection.ContextId} {LogSpec()}]");
        }

        private string LogSpec() => $"OutPort({midiConnection?.MidiOut}) InPort({midiConnection?.MidiIn}) )";

        #region Cleanup

        private bool disposedValue;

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

        /// <summary>
        /// Standard dispose pattern. There are no owned resources to free, so this only marks the
        /// object as disposed.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
