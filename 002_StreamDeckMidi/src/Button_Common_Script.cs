using BarRaider.SdTools;
using System;
using Midi;
using Midi.Messages;
using Throttler;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Button driven entirely by a script engine. Key presses and MIDI traffic are ignored, and the
    /// title, state and image come only from script events.
    /// </summary>
    internal class Button_Common_Script : Button_Common_Base
    {
        public Button_Common_Script(
            string tag,
            PluginSettings_GenericMidi _settings,
            ISDConnection connection, 
            bool isInMultiAction,
            int row, 
            int column,
            ImageThrottler _imageThrottler,
            TitleThrottler _titleThrottler,
            StateThrottler _stateThrottler,
            Connection _midiConnection,
            SaveSettingsFromChild _saveSettingsFromChild)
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
            saveSettingsFromChild = _saveSettingsFromChild;

            ButtonPosition = IsInMultiAction ? "IsInMultiAction" : $"Row:{Row}, Column:{Column}";
        }
    
        /// <summary>
        /// Returns true so that pressing the key never raises a failure, because nothing is sent.
        /// </summary>
        public override bool KeyPressed(KeyPayload payload) { return true; }

        public override void KeyReleased(KeyPayload payload) { }

        internal override void MessageReceivedEvent(IMessage message) { }
        internal override void MessageSentEvent(IMessage message) { }

        /// <summary>
        /// isUpper is ignored; every title goes to the same title throttler.
        /// </summary>
        internal override void ScriptEngine_ShowTitleEvent(string title, bool isUpper = false)
        {
            titleThrottler?.SetTitle(title); 
        }

        internal override void ScriptEngine_SetStateEvent(uint state)
        { 
            // Only script state 1 counts as on. Any other value, such as 2, shows state 0.
            stateThrottler?.SetState(state == 1, false); 
        }

        internal override void ScriptEngine_ShowImageEvent(string path)
        {
            imageThrottler?.SetImage(path);
        }

        /// <summary>
        /// Only the text is displayed. The value argument is not used.
        /// </summary>
        internal void SetValueAndText(int? value, string text)
        {
            // Null-conditional calls make display updates silently do nothing when no throttler
            // was supplied.
            titleThrottler?.SetTitle(text);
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

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
