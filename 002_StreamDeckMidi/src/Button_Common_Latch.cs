using BarRaider.SdTools;
using Midi;
using Midi.Messages;
using System;
using System.Threading;
using Throttler;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Button latched within a group: turning it on resets the other members of SelectedLatchGroup.
    /// With LatchResetLastPressed set, pressing it while it is already on sends the off value
    /// instead, either at once or only after a long press.
    /// </summary>
    internal class Button_Common_Latch : Button_Common_Base
    {
        public Button_Common_Latch(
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
        /// Unused here; the long-press timing is done by the wait in WaitForButtonRelease.
        /// </summary>
        DateTime pressTime = DateTime.MaxValue;

        Thread ButtonReleaseThread = null;
        CancellationTokenSource ButtonReleaseThreadToken = null;


        public override bool KeyPressed(KeyPayload payload)
        {
            bool OK = true;

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Latch:KeyPressed [{Connection.ContextId} {LogSpec()} Setting state: 1]");
            // payload.State == 1 means this button is already latched on, so the press is treated
            // as a possible reset.
            if (settings.LatchResetLastPressed && payload.State == 1)
            {
                // A positive reset time makes the reset a long press. A zero or non-numeric time
                // makes any press on an already latched button reset it at once.
                if (Tools.GetInt(settings.LatchResetLastPressedTime) > 0)
                {
                    // Any earlier wait is cancelled first so only one release thread can act on
                    // this button.
                    DisposeButtonReleaseThreadToken();
                    ButtonReleaseThreadToken = new CancellationTokenSource();
                    ButtonReleaseThread = new Thread(WaitForButtonRelease);
                    ButtonReleaseThread.Start(ButtonReleaseThreadToken.Token);
                    // The outcome is decided later. A release before the timeout sends on in
                    // KeyReleased, and a timeout sends off in the thread.
                    return true; // Nothing will be sent until return from thread
                }
                else
                {
                    bool ret1 = Send(OffValue, true);
                    SetState(false, true);
                    return ret1;
                }
            }

            OK = Send(OnValue, true);
            // The group reset is given this button's context id so that this button is not
            // cleared.
            LatchDataV2.ResetGroupState(settings.SelectedLatchGroup, Connection.ContextId);
            SetState(true, true);
            return OK;
        }

        public override void KeyReleased(KeyPayload payload)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Latch:KeyReleased [{Connection.ContextId} {LogSpec()}]");

            // A live thread means the release came before the long-press time ran out, so this is
            // a short press and the button latches on again.
            bool threadIsActive = ButtonReleaseThread != null && ButtonReleaseThread.IsAlive;
            if (threadIsActive) 
            {
                // Cancelling here wakes the waiting thread, which then returns without sending
                // off.
                DisposeButtonReleaseThreadToken();
                bool ret = Send(OnValue, true);
                LatchDataV2.ResetGroupState(settings.SelectedLatchGroup, Connection.ContextId);
                SetState(true, true);
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Latch:KeyReleased [{Connection.ContextId} Thread active -> MIDI sent (result={ret})]");
            }
            else
            {
                // If no thread is alive, the off value was already sent, or no wait was started,
                // so the release sends nothing.
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Latch:KeyReleased [{Connection.ContextId} Thread not active -> no send]");
            }
        }

        /// <summary>
        /// Runs on its own thread. It waits up to LatchResetLastPressedTime milliseconds for
        /// cancellation and sends off only if the full time passes.
        /// </summary>
        void WaitForButtonRelease(object? token)
        {
            CancellationToken ct = (CancellationToken)token;
            WaitHandle.WaitAny(new WaitHandle[] { ct.WaitHandle }, TimeSpan.FromMilliseconds(Tools.GetInt(settings.LatchResetLastPressedTime)));
            // Cancellation before the timeout means KeyReleased has already sent the on value.
            if (ct.IsCancellationRequested) return;

            bool ret = Send(OffValue, true);
            SetState(false, true);
        }

        internal override void MessageSentEvent(IMessage message) { }

        /// <summary>
        /// Incoming messages on this button's channel set its shown state without sending anything.
        /// </summary>
        internal override void MessageReceivedEvent(IMessage message)
        {
            if (message.Channel != Channel) return;
            bool IsOn = false;

            GetInfoFromMessage(message, out int control, out int value);

            // Control and value must match for CC, NRPN and note messages. A message that matches
            // neither the on nor the off pair also sets the state to off, because IsOn starts
            // false.
            if (settings.SelectedMidiCommand == "CC" && message is ControlChangeMessage ||
                settings.SelectedMidiCommand == "CC2" && message is ControlChangeMessage ||
                settings.SelectedMidiCommand == "NRPN" && message is NRPNMessage ||
                settings.SelectedMidiCommand == "Note" && (message is NoteOnMessage || message is NoteOffMessage))
            {

                if (control == OnControl && value == OnValue) IsOn = true;
                else if (control == OffControl && value == OffValue) IsOn = false;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Latch:MessageReceivedEvent [{Connection.ContextId} {LogSpec()} Setting state: {IsOn}]");
                // The group is reset only when the state actually changes to on, so a repeated on
                // message does not clear the other buttons again.
                if (SetState(IsOn, false))
                {
                    if (IsOn) LatchDataV2.ResetGroupState(settings.SelectedLatchGroup, Connection.ContextId);
                };
            }
            else if (settings.SelectedMidiCommand == "PB" && message is PitchBendMessage ||
                     settings.SelectedMidiCommand == "CP" && message is ChannelPressureMessage ||
                     settings.SelectedMidiCommand == "PC" && message is ProgramChangeMessage)
            {
                // value can't be tested for PC, dunno how data can look for CP/PB

                if (control == OnControl) IsOn = true;
                else if (control == OffControl) IsOn = false;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Latch:MessageReceivedEvent [{Connection.ContextId} {LogSpec()} Setting state: {IsOn}]");
                if (SetState(IsOn, false))
                {
                    if (IsOn) LatchDataV2.ResetGroupState(settings.SelectedLatchGroup, Connection.ContextId);
                };
            }
        }

        public override void ShowValue(bool forceDisplay = false, bool calledInConstructor = false) { }

        private string LogSpec() => $"OutPort({midiConnection?.MidiOut}) InPort({midiConnection?.MidiIn}) )";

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
        /// Cancel comes before Dispose so a waiting thread is woken. Errors are swallowed so a
        /// token that was already disposed cannot stop a press or release.
        /// </summary>
        void DisposeButtonReleaseThreadToken()
        {
            try
            {
                ButtonReleaseThreadToken?.Cancel();
                ButtonReleaseThreadToken?.Dispose();
                ButtonReleaseThread = null;
            }
            catch { }
        }
    }
}
