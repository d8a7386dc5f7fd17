using BarRaider.SdTools;
using Midi;
using Midi.Messages;
using Throttler;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Toggle button: the state reported by the deck at press time decides whether the on or the
    /// off value is sent.
    /// </summary>
    internal class Button_Common_Toggle : Button_Common_Base
    {
        public Button_Common_Toggle(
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

        uint buttonState = 0;

        public override bool KeyPressed(KeyPayload payload)
        {
            bool OK = false;

            // payload.State is the state the deck shows before this press, so 0 means off and this
            // press turns the button on.
            if (payload.State == 0)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Toggle:KeyPressed [{Connection.ContextId} {LogSpec()} Setting state: 1]");
                OK = Send(OnValue, true);
                SetState(true, true);
                // buttonState only mirrors the last press. The branch choice comes from
                // payload.State, so incoming changes to the deck state are still followed.
                buttonState = 1;
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Toggle:KeyPressed [{Connection.ContextId} {LogSpec()} Setting state: 0]");
                // The off message passes false as the second argument, as in the release path of
                // the hold button.
                OK = Send(OffValue, false);
                SetState(false, true);
                buttonState = 0;
            }

            // The return value is the send result, so a failed send on either branch is reported
            // to the caller.
            return OK;
        }

        public override void KeyReleased(KeyPayload payload)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Toggle:KeyReleased [{Connection.ContextId} {LogSpec()}]");
        }

        public override void ShowValue(bool forceDisplay = false, bool calledInConstructor = false)
        {
        }

        private string LogSpec() => $"OutPort({midiConnection?.MidiOut}) InPort({midiConnection?.MidiIn}) )";

        #region Cleanup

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

        #endregion
    }
}
