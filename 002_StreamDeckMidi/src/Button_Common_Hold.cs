using BarRaider.SdTools;
using Midi;
using Midi.Messages;
using System;
using System.Runtime;
using System.Threading;
using Throttler;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Button that sends the on value when pressed and the off value when released, keeping the on
    /// message active for at least iHoldTime milliseconds.
    /// </summary>
    internal class Button_Common_Hold : Button_Common_Base
    {
        public Button_Common_Hold(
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

        private DateTime PressedTime = DateTime.MinValue;

        public override bool KeyPressed(KeyPayload payload)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Hold:KeyPressed [{LogSpec()}]");

            // Press time is recorded before sending so the measured hold includes the time the
            // send itself takes.
            PressedTime = DateTime.Now;
            bool ret = Send(OnValue, true);
            if (settings.ShowState1IconWhilePressed) SetState(true, true);
            return ret;
        }

        public override void KeyReleased(KeyPayload payload)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Hold:KeyReleased [{LogSpec()}]");

            // If no press was recorded, PressedTime stays at DateTime.MinValue, so duration is
            // huge and no wait happens.
            TimeSpan duration = DateTime.Now - PressedTime;
            // Example: iHoldTime 200 and release after 150 ms gives toWait 50, so the off message
            // goes out 50 ms later. A release after 250 ms gives -50 and no wait.
            int toWait = iHoldTime - (int)duration.TotalMilliseconds;
            // Thread.Sleep blocks the thread delivering the release event until the minimum hold
            // time has passed.
            if (toWait > 0) Thread.Sleep(toWait);

            bool ret = Send(OffValue, false);

            // Only the release send raises an alert here. A failed press send is just returned to
            // the caller.
            if (!ret)
            {
                Connection?.ShowAlert();
            }

            if (settings.ShowState1IconWhilePressed) SetState(false, true);
        }
    }
}
