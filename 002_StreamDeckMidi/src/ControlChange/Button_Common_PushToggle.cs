using BarRaider.SdTools;
using Midi;
using Midi.Messages;
using StreamDeckLogger;
using Throttler;

// The string constant for parameter argument "messages" is duplicated in this code. Replace with a declared constant.
#pragma warning disable S1192 

namespace StreamDeck_Midi.ControlChange
{
    /// <summary>
    /// Push/toggle button whose on state follows incoming messages on its channel.
    /// </summary>
    internal class Button_Common_PushToggle : Button_Common_Base
    {
        #region Private Members

        private uint buttonState = 0;

        #endregion

        #region constructor, destructor

        public Button_Common_PushToggle(string tag, PluginSettings_GenericMidi _settings, ISDConnection connection, bool isInMultiAction, int row, int column,
            ImageThrottler _imageThrottler, TitleThrottler _titleThrottler, StateThrottler _stateThrottler, Connection _midiConnection)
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
            ButtonPosition = IsInMultiAction ? "IsInMultiAction" : $"Row:{Row}, Column:{Column}";
        }

        #endregion

        #region State machine Actions

        /// <summary>
        /// Always reports the press as not handled and sends nothing.
        /// </summary>
        public override bool KeyPressed(KeyPayload payload)
        {
            bool ret = false;

            return ret;
        }

        public override void KeyReleased(KeyPayload payload)
        {
            if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"Button_PushToggle:KeyReleased [{Connection.ContextId} {LogSpec()}]");
        }

        #endregion

        #region Value Change Actions / Display

        internal override void MessageSentEvent(IMessage message)
        {
        }

        internal override void MessageReceivedEvent(IMessage message)
        {
            // Messages on other channels belong to other buttons and are ignored.
            if (message.Channel != Channel)
            {
                // Not my event.
                return;
            }

            if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"Button_PushToggle:MessageReceivedEvent [{Connection.ContextId} {LogSpec()} Setting state: {message.Value}]");
            // Any value other than OnValue shows as off.
            SetState(message.Value == OnValue);
            buttonState = (uint)(message.Value == OnValue ? 1 : 0);
        }

        /// <summary>
        /// Only the on/off flag is used; forceState and currentButtonState are ignored here.
        /// </summary>
        private void SetState(bool value, bool forceState = false, uint? currentButtonState = null)
        {
            stateThrottler?.SetState(value);
        }

        private string LogSpec()
        {
            return string.Empty;
        }
        #endregion

        #region IDisposable Support
        protected override void Dispose(bool disposing)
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
