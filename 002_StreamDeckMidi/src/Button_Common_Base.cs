using BarRaider.SdTools;
using Midi;
using Midi.Messages;
using Newtonsoft.Json;
using SkiaSharp;
using StreamDeck_Midi.Script;
using StreamDeck_Midi.Script.Actions.Returns;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Throttler;

namespace StreamDeck_Midi
{
    internal abstract class Button_Common_Base : IDisposable
    {
        #region Variables

        internal eCommandType CommandType
        {
            get
            {
                return GetCommandType(settings.SelectedMidiCommand);
            }
        }
        /// <summary>
        /// Unknown or null command strings, including "CC2", map to CC.
        /// </summary>
        internal eCommandType GetCommandType(string command)
        {
            switch (command)
            {
                case "CC":
                    return eCommandType.CC;

                case "NRPN":
                    return eCommandType.NRPN;

                case "Note":
                    return eCommandType.Note;

                case "PB":
                    return eCommandType.PB;

                case "CP":
                    return eCommandType.CP;

                case "PC":
                    return eCommandType.PC;

                default:
                    return eCommandType.CC;
            }
        }
        /// <summary>
        /// Messages with only one data value (channel pressure, program change, pitch bend) report
        /// it as both control and value, so comparisons on either field work. Unknown message types
        /// give (0, 0).
        /// </summary>
        internal void GetInfoFromMessage(IMessage message, out int control, out int value)
        {
            (control, value) = message switch
            {
                ControlChangeMessage cc => (cc.Control, cc.Value),
                ChannelPressureMessage cp => (cp.Pressure, cp.Pressure),
                NoteOnMessage non => (non.Key, non.Velocity),
                NoteOffMessage noff => (noff.Key, noff.Velocity),
                ProgramChangeMessage pc => (pc.Program, pc.Program),
                NRPNMessage nrpn => (nrpn.Control, nrpn.Value),
                PitchBendMessage pb => (pb.Value, pb.Value),
                _ => (0, 0)
            };
        }
        /// <summary>
        /// Builds a zero-value template message for state lookups. Explicit ctrl/chnl arguments
        /// win; otherwise the VU or SE settings override the button's own channel and control when
        /// they parse as integers, with SE applied after VU.
        /// </summary>
        internal IMessage GetBaseMessage(string command, bool isVU = false, bool isSE = false, int? ctrl = null, int? chnl = null)
        {
            int channel = chnl ?? Channel;
            int controlCC = ctrl ?? OnControl;
            if (isVU)
            {
                if (!chnl.HasValue && int.TryParse(settings.SelectedMidiChannel_VU, out int val)) 
                    channel = val;

                if (!ctrl.HasValue && int.TryParse(settings.SelectedMidiControl_VU, out int val2)) 
                    controlCC = val2;
            }
            if (isSE)
            {
                if (!chnl.HasValue && int.TryParse(settings.SelectedMidiChannel_SE, out int val))
                    channel = val;

                if (!ctrl.HasValue && int.TryParse(settings.SelectedMidiControl_SE, out int val2))
                    controlCC = val2;
            }

            eCommandType _command = GetCommandType(command);
            IMessage message = _command switch 
            {
                eCommandType.CC => new ControlChangeMessage(Connection.ContextId, channel, controlCC, 0, MidiIn, MidiOut),
                eCommandType.NRPN => new NRPNMessage(Connection.ContextId, channel, controlCC, 0, MidiIn, MidiOut),
                eCommandType.PB => new PitchBendMessage(Connection.ContextId, channel, 0, MidiIn, MidiOut),
                eCommandType.CP => new ChannelPressureMessage(Connection.ContextId, channel, 0, MidiIn, MidiOut),
                eCommandType.PC => new ProgramChangeMessage(Connection.ContextId, channel, controlCC, MidiIn, MidiOut),
                eCommandType.Note => new NoteOnMessage(Connection.ContextId, channel, controlCC, 0, MidiIn, MidiOut),
                _ => new ControlChangeMessage(Connection.ContextId, channel, controlCC, 0, MidiIn, MidiOut),
            };
            return message;
        }
        internal string CurrentDeviceId { get; set; } // to pass to scripts - much easier than static
        internal StreamDeckDeviceInfo? CurrentDeviceInfo { get; set; } // to pass to scripts - much easier than static
        internal PluginSettings_GenericMidi settings = null;
        internal bool IsInMultiAction = false;
        internal int Row = 0;
        internal int Column = 0;
        internal string ButtonPosition = string.Empty; // needed for frame controller
        internal ImageThrottler? imageThrottler = null;
        internal TitleThrottler? titleThrottler = null;
        internal StateThrottler? stateThrottler = null;
        internal ISDConnection Connection;
        public abstract bool KeyPressed(KeyPayload payload);
        public abstract void KeyReleased(KeyPayload payload);
        internal bool SetState(bool state, bool forceState = false, uint? currentButtonState = null)
        {
            return stateThrottler?.SetState(state, forceState) ?? false;
        }
        /// <summary>
        /// Derives the state from a raw value using the configured received-action mode. In mode
        /// "2", values equal to neither OnValue nor OffValue return early and leave the state as it
        /// is.
        /// </summary>
        internal void SetState(int value, bool forceState = false, uint? currentButtonState = null)
        {
            bool state = false;
            if (buttonTypes.Contains(ButtonType))
            {
                switch (settings.SelectedActionWhenReceived)
                {
                    case "0": // Higher or Equal
                        state = value < OnValue ? false : true;
                        break;

                    case "1": // Equal
                        state = value == OnValue ? true : false;
                        break;

                    case "2": // Equal off/On (other values are ignored)
                        if (value == OnValue) state = true;
                        else if (value == OffValue) state = false;
                        else return;
                        break;
                }
            }
            else // When Type is "Cycle", use GT/GE always
            {
                state = value < OnValue ? false : true;
            }
            stateThrottler?.SetState(state, forceState);
        }
        internal void SetImage(SKBitmap image)
        {
            imageThrottler.SetImage(image);
        }
        internal void SetImage(string path)
        {
            SKBitmap image = ImageCacheController2.ImageController.GetImage(Connection.ContextId, ButtonPosition, path);
            imageThrottler.SetImage(image);
        }
        internal void SetTitle(string title)
        {
            titleThrottler.SetTitle(title);
        }
        public string Tag { get; set; } = null;
        public delegate void ValueChanged(int value);
        public event ValueChanged ValueChangedEvent = null;
        /// <summary>
        /// Only script-driven buttons react. A speed setting of 0 makes the value act as a key
        /// press on the engine instead of a value update.
        /// </summary>
        internal void TriggerValueChangedEvent(int value)
        {
            if (IsControlledByScript)
            {
                Script.eEvent_Type type = ButtonType switch
                {
                    eButtonType.Fader => eEvent_Type.Fader,
                    eButtonType.VPot => eEvent_Type.VPot,
                    _ => eEvent_Type.Fader,
                };
                int delayMs = ButtonType switch
                {
                    eButtonType.Fader => settings.FaderSpeed,
                    eButtonType.VPot => settings.VPotSpeed,
                    _ => settings.FaderSpeed,
                };
                if (delayMs == 0) engine?.KeyPressed(0);
                else engine?.SetValue(value, type);
            }
        }
        internal Connection midiConnection = null;
        internal bool Send(int value, bool isOn = false)
        {
            // Script-driven buttons never send MIDI directly here; the value goes to
            // ValueChangedEvent subscribers instead.
            if (IsControlledByScript)
            {
                ValueChangedEvent?.Invoke(value);
                return true;
            }
            else if (midiConnection is null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                {
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"Button_C_Base:Send [{Connection?.ContextId} {LogSpec()}] midiConnection is null, dropping message");
                }
                // Returning true while the connection is missing keeps script command chains
                // running until the MIDI connection is restored.
                return true; // fake success so scripts don't break during midi reconnect
            }
            switch (settings.SelectedMidiCommand)
            {
                case "CC":
                case "CC2":
                    return midiConnection.Send_ControlChange(Channel, isOn ? OnControl : OffControl, value);

                case "PC":
                    bool res = true;
                    // Bank select goes out before the program change: CC 0 carries the coarse
                    // bank, CC 32 the fine bank. Either is skipped if its setting does not parse
                    // as an integer.
                    if (settings.SendBankSelect)
                    {
                        if (int.TryParse(settings.BankSelectCoarse, out int coarse))
                            res &= midiConnection.Send_ControlChange(Channel, 0, coarse);

                        if (int.TryParse(settings.BankSelectFine, out int fine))
                            res &= midiConnection.Send_ControlChange(Channel, 32, fine);
                    }
                    // Program change is sent only if every bank select send succeeded.
                    return res && midiConnection.Send_ProgramChange(Channel, value);

                case "CP":
                    return midiConnection.Send_ChannelPressure(Channel, value);

                case "PB":
                    return midiConnection.Send_PitchBend(Channel, value);

                case "NRPN":
                    return midiConnection.Send_NRPN(Channel, isOn ? OnControl : OffControl, value);

                case "Note":
                    // Note on uses OnControl as the key, note off uses OffControl, so split
                    // controls can end a different key than the one started.
                    if (isOn)
                    {
                        return midiConnection.Send_NoteOn(Channel, OnControl, value);
                    }
                    else
                    {
                        return midiConnection.Send_NoteOff(Channel, OffControl, value);
                    }

            }
            // Unknown command strings send nothing and still report success.
            return true;
        }
        internal virtual void MessageReceivedEvent(IMessage message)
        {
            // Check if this message applies to this button
            if (message.Channel != Channel)
                return;


            bool? state = null;
            // CC2 has to combine both halves before comparing to On/Off values, so it cannot use
            // the single-message path below.
            if (settings.SelectedMidiCommand == "CC2")
            {
                // dual byte can split also - each half can be on or off - but values are joined
                if (HasSplitControls)
                {
                    if (GetDualByteValue(settings.SelectedMidiCommand, message, OnControl, out int combinedTopValue))
                    {
                        // The combined value is passed with OnControl as the message control so
                        // the on-control comparison inside always matches for this half.
                        state = GetStateBasedOnActionWhenReceived(settings.SelectedActionWhenReceived,
                            OnControl, combinedTopValue,
                            OnControl, OffControl, OnValue, OffValue);
                    }
                    else if (GetDualByteValue(settings.SelectedMidiCommand, message, OffControl, out int combinedBottomValue))
                    {
                        // Passing OffControl as the message control means modes "0" and "1" yield
                        // false for the bottom half; only mode "2" can switch off via the off
                        // value.
                        state = GetStateBasedOnActionWhenReceived(settings.SelectedActionWhenReceived,
                            OffControl, combinedBottomValue,
                            OnControl, OffControl, OnValue, OffValue);
                    }
                }
                else if (GetDualByteValue(settings.SelectedMidiCommand, message, OnControl, out int combinedValue))
                {
                    state = GetStateBasedOnActionWhenReceived(settings.SelectedActionWhenReceived,
                        OnControl, combinedValue,
                        OnControl, OffControl, OnValue, OffValue);
                }
            }
            else
            {
                // Normal processing

                // get info from messages
                GetInfoFromMessage(message, out int messageControl, out int messageValue);


                if (HasControl(settings.SelectedMidiCommand))
                {
                    if (HasSplitControls)
                    {
                        state = GetStateBasedOnActionWhenReceived(settings.SelectedActionWhenReceived,
                            messageControl, messageValue,
                            OnControl, OffControl, OnValue, OffValue);
                    }
                    else
                    {
                        // Without split controls the same control serves as both on and off, so
                        // mode "2" toggles on OnValue and off on OffValue of one control.
                        state = GetStateBasedOnActionWhenReceived(settings.SelectedActionWhenReceived,
                            messageControl, messageValue,
                            OnControl, OnControl, OnValue, OffValue);
                    }
                }
                else
                {
                    state = GetStateBasedOnActionWhenReceivedWithoutControl(settings.SelectedActionWhenReceived,
                            messageValue, OnValue, OffValue);
                }
            }

            // A null state means the message matched neither the on nor the off rule, so the
            // current state is left unchanged.
            if (state.HasValue)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Base:MessageReceivedEvent [{Connection.ContextId} {LogSpec()} Setting state: {state}]");
                SetState(state.Value);
            }
        }
        internal virtual bool ShouldICare(IMessage message)
        {
            // Decides whether an incoming message is relevant: same channel, and for controlled
            // commands the on or the off control. Commands without a control accept any message of
            // their own type on the channel.
            bool shouldCare = false;
            if (message.Channel == Channel)
            {
                if (!HasControl(settings.SelectedMidiCommand))
                    shouldCare = message.GetType() == GetBaseMessage(settings.SelectedMidiCommand).GetType();
                else
                {
                    // CC2 matches either half of the coarse/fine pair rather than the raw control
                    // number.
                    if (settings.SelectedMidiCommand == "CC2")
                    {
                        if (IsThisDualControl(message, OnControl) || IsThisDualControl(message, OffControl))
                            shouldCare = true;
                    }
                    else
                    {
                        GetInfoFromMessage(message, out int messageControl, out int messageValue);
                        if (messageControl == OnControl || messageControl == OffControl)
                            shouldCare = true;
                    }
                }
            }
            return shouldCare;
        }
        internal bool IsThisDualControl(IMessage message, int buttonControl)
        {
            GetInfoFromMessage(message, out int messageControl, out int _);
            // Same mapping as GetDualByteValue: control 135 matches incoming CC 7 or CC 39; any
            // other control number is not this button's pair.
            int lowerByteHigher = buttonControl - 128;
            int lowerByteLower = lowerByteHigher + 0x20;

            // CC ranges are 0-127 lower half, 128-255 higher half
            // CC2 pairs control 0-31 with 32-63 so in the 7bit range are 0-31 lower half, 128-159 higher half

            if (lowerByteHigher == messageControl || lowerByteLower == messageControl)
                return true;
            return false;
        }
        /// <summary>
        /// Mode "0": on when the value is at or above OnValue on the on control. Mode "1": on only
        /// at exactly OnValue. Mode "2": on at OnValue on the on control, off at OffValue on the
        /// off control, null otherwise. Unknown modes return null.
        /// </summary>
        internal bool? GetStateBasedOnActionWhenReceived(string selectedActionWhenReceived, int messageControl, int messageValue, int onControl, int offControl, int onValue, int offValue)
        {
            return selectedActionWhenReceived switch
            {
                "0" => (messageControl == onControl) ? messageValue >= onValue : false,
                "1" => (messageControl == onControl) ? messageValue == onValue : false,
                "2" => (messageControl == onControl && messageValue == onValue) ? true : (messageControl == offControl && messageValue == offValue) ? false : null,
                _ => null
            };
        }
        /// <summary>
        /// Same rules as GetStateBasedOnActionWhenReceived, but mode "2" answers whether the
        /// message matches either the on or the off rule instead of giving the state.
        /// </summary>
        internal bool? ShouldBeHandledWhenReceived(string selectedActionWhenReceived, int messageControl, int messageValue, int onControl, int offControl, int onValue, int offValue)
        {
            return selectedActionWhenReceived switch
            {
                "0" => (messageControl == onControl) ? messageValue >= onValue : false,
                "1" => (messageControl == onControl) ? messageValue == onValue : false,
                "2" => (messageControl == onControl && messageValue == onValue) || (messageControl == offControl && messageValue == offValue),
                _ => null
            };
        }
        /// <summary>
        /// Used for commands without a control number (PC, PB, CP), where only the value is
        /// compared.
        /// </summary>
        internal bool? GetStateBasedOnActionWhenReceivedWithoutControl(string selectedActionWhenReceived, int messageValue, int onValue, int offValue)
        {
            return selectedActionWhenReceived switch
            {
                "0" => messageValue >= onValue,
                "1" => messageValue == onValue,
                "2" => messageValue == onValue ? true : messageValue == offValue ? false : null,
                _ => null // unknown, play safe
            };
        }
        internal bool GetDualByteValue(string selectedMidiCommand, IMessage message, int dualByteControl, out int result)
        {
            GetInfoFromMessage(message, out int messageControl, out int messageValue);

            // The button control for CC2 is kept in a 128+ range for the high half; subtracting
            // 128 gives the coarse CC number, and the paired fine CC is 32 above it. Example:
            // control 135 maps to CC 7 (coarse) and CC 39 (fine).
            int lowerByteHigher = dualByteControl - 128;
            int lowerByteLower = lowerByteHigher + 0x20;
            // When the message is neither half, result keeps the raw message value and the method
            // returns false.
            result = messageValue; // in case we have not found any pairs return current value

            if (lowerByteHigher == messageControl || lowerByteLower == messageControl)
            {
                int otherHalfCC = (lowerByteHigher == messageControl) ? lowerByteLower : lowerByteHigher;
                IMessage msg = GetBaseMessage(selectedMidiCommand, ctrl: otherHalfCC);
                // Looks up the last known value of the other half from the shared state store, so
                // both halves can be combined even though they arrive as separate messages.
                MidiState res = MidiStateController.Instance.GetState(msg, 0, MaxValue(selectedMidiCommand), false);
                if (res is not null)
                {
                    // The 14-bit value is built as coarse*128 + fine from the two 7-bit halves.
                    // Example: high half 64 and low half 5 give 64*128 + 5 = 8197; if the incoming
                    // message is the low half, the stored high half supplies the coarse part.
                    result = lowerByteHigher == messageControl ? messageValue * 128 + res.Message.Value : res.Message.Value * 128 + messageValue;
                }
                else
                {
                    // With no stored partner half, the missing half counts as zero: a high-half
                    // message of 64 gives 8192, a low-half message of 5 gives 5.
                    result = lowerByteHigher == messageControl ? messageValue * 128 : messageValue;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Sends a fake message into the system to drive updates for button with control echo 0ff
        /// </summary>
        /// <param name="message"></param>
        internal virtual void MessageSentEvent(IMessage message)
        {
            // Reuses the receive path so a sent value updates this button's state as if it had
            // been echoed back.
            MessageReceivedEvent(message);
        }
        public virtual void AttachButtonItem()
        {
            // override only if needed
        }
        public virtual void DetachButtonItem(bool calledInDispose = false)
        {
            // override only if needed
        }
        public virtual void HandleInitSync()
        {
            // override only if needed
        }
        public delegate void SaveSettingsFromChild();
        public SaveSettingsFromChild saveSettingsFromChild;
        public void UpdateMidiConnection(Connection _midiConnection)
        {
            midiConnection = _midiConnection;
        }
        public virtual void UpdateButtonItem()
        {
            // override only if needed
        }
        public virtual void ShowValue(bool forceDisplay = false, bool calledInConstructor = false)
        {
            // override only if needed
        }
        public delegate void AttachFileFromChild();
        public AttachFileFromChild attachFaderFileFromChild;

        public delegate void ScriptMessageChangedFromChild(int scriptNumber, string message, bool showMessage);
        public ScriptMessageChangedFromChild scriptMessageChangedFromChild;

        public delegate void OutputPortChangedFromChild(int scriptNumber, string port);
        public OutputPortChangedFromChild outputPortChangedFromChild;
        public delegate void InputPortChangedFromChild(int scriptNumber, string port);
        public InputPortChangedFromChild inputPortChangedFromChild;

        private bool variableWindowOpen = false;

        internal string Text_Script = string.Empty;

        internal string MidiIn
        {
            get
            {
                return Tools.GetPort(settings.SelectedMidiInPort);
            }
        }

        internal string MidiOut
        {
            get
            {
                return Tools.GetPort(settings.SelectedMidiOutPort);
            }
        }

        /// <summary>
        /// PC buttons may have a separate off program; otherwise the shared OffValue is used,
        /// defaulting to 0 when it does not parse.
        /// </summary>
        internal int OffValue
        {
            get
            {
                if (CommandType == eCommandType.PC)
                {
                    if (int.TryParse(settings.SelectedMidiControlOff, out int val)) // individual OFF programs
                        return val;
                }
                if (int.TryParse(settings.OffValue, out int defaultVal))
                    return defaultVal;
                else
                    return 0;
            }
        }

        /// <summary>
        /// An unparsable OnValue defaults to the command's maximum, so with mode "0" the button
        /// turns on only at full scale (127 or 16383).
        /// </summary>
        internal int OnValue
        {
            get
            {
                if (CommandType == eCommandType.PC)
                {
                    if (int.TryParse(settings.SelectedMidiControlOn, out int val)) // individual ON programs
                        return val;
                }

                if (int.TryParse(settings.OnValue, out int defaultVal))
                    return defaultVal;
                else
                    return MaxValue(settings.SelectedMidiCommand);
            }
        }
        internal bool IsControlledByScript => settings.SelectedButtonType.Contains("Script");
        /// <summary>
        /// Script buttons decide range from their configured maximum: a fader or pot max above 127
        /// means 14-bit. Otherwise NRPN, PB and CC2 are 14-bit and everything else 7-bit.
        /// </summary>
        internal bool IsHighRange(string commandType)
        {
            if (IsControlledByScript)
            {
                string button = settings.SelectedButtonType;
                if (button.Contains("Fader") && int.TryParse(settings.FaderMaxValue, out int valFader) && valFader > 127)
                {
                    return true;
                }

                if (button.Contains("Pot") && int.TryParse(settings.VPotMaxValue, out int valPot) && valPot > 127)
                {
                    return true;
                }

                return false;
            }
            return commandType switch
            {
                "NRPN" => true,
                "PB" => true,
                "CC2" => true,
                _ => false
            };
        }
        internal int MaxValue(string commandType)
        {
            return IsHighRange(commandType) ? 16383 : 127; // max14 == 16383, max7 = 127
        }
        private int GetMiddleC_Offset()
        {
            return settings.SelectedMiddleC switch
            {
                "C3" => 12,
                "C5" => -12,
                _ => 0,
            };
        }
        internal int OnControl
        {
            get
            {
                if (int.TryParse(UsesControlDropdown ? settings.SelectedMidiControl : settings.Control, out int val))
                    return val;
                else
                    return 0;
            }
        }
        internal int OffControl
        {
            get
            {
                if (HasSplitControls)
                {
                    if (int.TryParse(UsesControlDropdown ? settings.SelectedMidiControlOff : settings.OffCtrl, out int val))
                        return val;
                    else
                        return 0;
                }
                else
                {
                    if (int.TryParse(UsesControlDropdown ? settings.SelectedMidiControl : settings.Control, out int val))
                        return val;
                    else
                        return 0;
                }
            }
        }
        /// <summary>
        /// Fader, VPot and Cycle never split; ScrubWheel and PC always do; CC and NRPN follow the
        /// SplitControls setting.
        /// </summary>
        internal bool HasSplitControls
        {
            // PC can ahve different ON and OFF programs but the others not
            get
            {
                if (ButtonType is eButtonType.ScrubWheel)
                    return true;
                else if (ButtonType is eButtonType.Fader)
                    return false;
                else if (ButtonType is eButtonType.VPot)
                    return false;
                else if (ButtonType is eButtonType.Cycle) 
                    return false;
                else
                    switch (CommandType)
                {
                    case eCommandType.CC:
                    case eCommandType.NRPN:
                        return settings.SplitControls;

                    case eCommandType.PC:
                        return true;

                    default:
                        return false;
                }
            }
        }
        /// <summary>
        /// PC, Note and CC read their control from the dropdown settings; other commands read the
        /// free-text control fields.
        /// </summary>
        internal bool UsesControlDropdown
        {
            get
            {
                switch (CommandType)
                {
                    case eCommandType.PC:
                    case eCommandType.Note:
                    case eCommandType.CC:
                        return true;

                    default:
                        return false;
                }
            }
        }
        /// <summary>
        /// ScrubWheel never has a control, whatever the command; unknown commands count as having
        /// none.
        /// </summary>
        internal bool HasControl(string command = null)
        {
            if (ButtonType == eButtonType.ScrubWheel)
                return false;
            string c = command ?? settings.SelectedMidiCommand;
            switch (c)
            {
                case "CC":
                case "CC2":
                case "NRPN":
                case "Note":
                    return true;
                case "PC":
                case "PB":
                case "CP":
                    return false;
            }
            return false;
        }
        internal bool IsDualByte(string command)
        {
            return command == "CC2";
        }

        internal int Channel
        {
            get
            {
                if (int.TryParse(settings.SelectedMidiChannel, out int _channel))
                    return _channel;
                else
                    return 0;
            }
        }

        internal int iHoldTime
        {
            get
            {
                if (int.TryParse(settings.MinHoldTime, out int _holdTime))
                    return _holdTime;
                else
                    return 100; // default to 100ms
            }
        }
        /// <summary>
        /// Fader and Pot are matched by substring so script variants of those types are recognised
        /// too; unknown types fall back to Push.
        /// </summary>
        private eButtonType ButtonType
        { 
            get
            {
                if (settings.SelectedButtonType == "Push")
                    return eButtonType.Push;
                else if (settings.SelectedButtonType == "Hold")
                    return eButtonType.Hold;
                else if (settings.SelectedButtonType == "Toggle")
                    return eButtonType.Toggle;
                else if (settings.SelectedButtonType.Contains("Fader"))
                    return eButtonType.Fader;
                else if (settings.SelectedButtonType.Contains("Pot"))
                    return eButtonType.VPot;
                else if (settings.SelectedButtonType == "Cycle")
                    return eButtonType.Cycle;
                else if (settings.SelectedButtonType == "Scrub")
                    return eButtonType.ScrubWheel;
                else
                    return eButtonType.Push;
            }
        }

        internal bool disposedValue;

        private enum eButtonType
        {
            Push,
            Hold,
            Toggle,
            VPot,
            Fader,
            Cycle,
            ScrubWheel,
        }

        internal enum eCommandType
        {
            CC,
            NRPN,
            Note,
            PB,
            CP,
            PC,
        }

        private List<eButtonType> buttonTypes = new List<eButtonType>() { eButtonType.Push, eButtonType.Hold, eButtonType.Toggle, eButtonType.Cycle };
        #endregion

        #region Scripting variables
        internal IScriptEngineBase? engine = null;
        internal bool saveAfterCommand = false;
        internal bool showAfterCommand = false;
        internal bool updateButtonItemAfterCommand = false;
        internal bool syncAfterCommand = false;
        // Start with 0 = off, number ticks up for each ongoing command. Used to decide when to show values after command is finished
        // Make sure to always decrement or it will be stuck on >0 forever
        private int commandCount = 0;
        #endregion

        #region Scripting

        /// <summary>
        /// For the panning displays a 14-bit value is divided by 128 to index the 0-127 tables,
        /// e.g. 8192 becomes 64.
        /// </summary>
        internal string GetValueText(int value, float percent)
        {
            if (string.IsNullOrWhiteSpace(settings.SelectedValueDisplay) || settings.SelectedValueDisplay == "None")
                return string.Empty;

            return settings.SelectedValueDisplay switch
            {
                "Number" => value.ToString(),
                "Percent" => $"{Convert.ToInt32(percent)}%",
                "PercentMP" => $"{Convert.ToInt32(percent - 50)}%", // minus-plus percent
                "Title" => settings.Title,
                "P50" => Panning.Pan50[Tools.LimitTo127Range(IsHighRange(settings.SelectedMidiCommand) ? value / 128 : value)].DisplayValue,
                "P100" => Panning.Pan100[Tools.LimitTo127Range(IsHighRange(settings.SelectedMidiCommand) ? value / 128 : value)].DisplayValue,
                "TF" => GetTranslationFileValue(value) ?? value.ToString(), // if step not found in file use raw value
                _ => GetCurveValue(value) ?? value.ToString() // if curve not found use raw value
            };
        }

        private string GetTranslationFileValue(int value)
        {
            TranslationFileEntry? entry = TranslationController.AttachToTranslationFile(Connection.ContextId, settings.TranslationFilePath);
            StepEntry? step = entry?.Steps.GetStep(value);
            // When no step matches the value exactly, the nearest step at or above it is shown;
            // null falls back to the raw value in the caller.
            if (step is null)
                step = entry?.Steps.GetClosestStepOnOrAbove(value);

            return step?.DisplayValue;
        }
        private string GetCurveValue(int value)
        {
            var curve = dbCurveController.GetCurve(settings.SelectedValueDisplay) ?? dbCurveController.GetCurve(settings.SelectedValueDisplay, false);
            if (curve == null) return null;

            int val = value;
            bool highRange = IsHighRange(settings.SelectedMidiCommand);
            // The curve and the value must share a range before lookup, so the value is scaled
            // between 7-bit and 14-bit as needed.
            if (curve.Is127 & highRange)
                val = Tools.ConvertToLowRange(val); // curve is in 127 range but fader is in 16k range, convert value to 127
            if (!curve.Is127 && !highRange)
                val = Tools.ConvertToHighRange(val); // curve is in 16k range but fader is in 127 range, convert value to 16k

            double? dbVal = curve.GetdbValue(val);
            // Invariant culture keeps the decimal separator stable across system locales; a value
            // outside the curve shows the curve's MinText.
            return dbVal != null ? ((double)dbVal).ToString(curve.GetFormat((double)dbVal), System.Globalization.CultureInfo.InvariantCulture) : curve.MinText;
        }
        // since textfader (engine) is constructed before currentOutput is known, its version is wrong
        // so if user changed the script from JavaScript to Midi script, it will be in whatever version it was loaded in!
        internal virtual void EnsureEngineVersion(bool isJavascript)
        {
            // Keeps the engine if it already matches the requested script language; otherwise
            // detaches it so the next attach creates the right kind.
            if (engine is not null)
            {
                if (!isJavascript && engine is Script.ScriptEngine_midiScript) return;
                if (isJavascript && engine is ScriptJint.ScriptEngine_JavaScript) return;
                DetachFromScriptEvents();
            }
        }
        internal virtual void AttachToScriptEvents(AttachFileFromChild _attachFileFromChild, ScriptMessageChangedFromChild _scriptMessageChangedFromChild, bool isJavascript)
        {
            // Any existing engine is detached and disposed first so handlers are never subscribed
            // twice.
            if (engine is not null)
                DetachFromScriptEvents();

            attachFaderFileFromChild = _attachFileFromChild;
            scriptMessageChangedFromChild = _scriptMessageChangedFromChild;
            if (IsControlledByScript)
            {
                if (!isJavascript)
                    engine = new Script.ScriptEngine_midiScript(
                        1,
                        Connection.ContextId,
                        MidiIn,
                        MidiOut,
                        settings.loadScriptFromFile,
                        settings.scriptFileFullPath,
                        settings.scriptText,
                        Row, Column,
                        true, false, settings.SelectedButtonType);
                else
                    engine = new ScriptJint.ScriptEngine_JavaScript(
                        1,
                        Connection.ContextId,
                        MidiIn,
                        MidiOut,
                        settings.loadScriptFromFile,
                        settings.scriptFileFullPath,
                        settings.scriptText,
                        Row, Column,
                        true, false, settings.SelectedButtonType, CurrentDeviceId, CurrentDeviceInfo);

                if (engine is not null)
                {
                    engine.ScriptEngine_MessageChangedEvent += ScriptEngine_MessageChangedEvent;
                    engine.ScriptEngine_ShowTextEvent += ScriptEngine_ShowTitleEvent;
                    engine.ScriptEngine_ShowTitleEvent += ScriptEngine_ShowTitleEvent;
                    engine.ScriptEngine_SetStateEvent += ScriptEngine_SetStateEvent;
                    engine.ScriptEngine_ShowImageEvent += ScriptEngine_ShowImageEvent;
                    engine.ScriptEngine_ShowIconEvent += ScriptEngine_ShowIconEvent;
                    engine.ScriptEngine_ShowLeftIconEvent += ScriptEngine_ShowLeftIconEvent;
                    engine.ScriptEngine_ShowRightIconEvent += ScriptEngine_ShowRightIconEvent;
                    engine.ScriptEngine_ShowValueEvent += ScriptEngine_ShowValueEvent;
                    engine.ScriptEngine_ShowVUEvent += ScriptEngine_ShowVUEvent;
                    engine.ScriptEngine_ShowDesignEvent += ScriptEngine_ShowDesignEvent;
                    engine.ScriptEngine_SetSpeedEvent += ScriptEngine_SetSpeedEvent;
                    engine.ScriptEngine_SetIconPositionEvent += ScriptEngine_SetIconPositionEvent;
                    engine.ScriptEngine_SetIconSizeEvent += ScriptEngine_SetIconSizeEvent;
                    engine.ScriptEngine_ShowValueDisplayEvent += ScriptEngine_ShowValueDisplayEvent;
                    engine.ScriptEngine_SetMinMaxStepPositionEvent += ScriptEngine_SetMinMaxEvent;
                    engine.ScriptEngine_SetVpotSpanEvent += ScriptEngine_SetVpotSpanEvent;
                    engine.ScriptEngine_SetVUScaleEvent += ScriptEngine_SetVUScaleEvent;
                    engine.ScriptEngine_CommandExecutionStartStopEvent += ScriptEngine_CommandExecutionStartStopEvent;
                    engine.ScriptEngine_VariableChangedEvent += ScriptEngine_VariableChangedEvent;
                    engine.ScriptEngine_GlobalVariableChangedEvent += ScriptEngine_GlobalVariableChangedEvent;
                    engine.ScriptEngine_OutputPortChangedEvent += ScriptEngine_OutputPortChangedEvent;
                    engine.ScriptEngine_InputPortChangedEvent += ScriptEngine_InputPortChangedEvent;

                    // The tag is read at call time so later settings changes reach the script.
                    engine.GetTagCallback = () => settings?.ScriptTag ?? string.Empty;
                    // The engine is built only for script-driven buttons; for others engine stays
                    // null after any earlier one was detached.
                    engine.PrepareScriptMessage(true);
                }
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Base:AttachToScriptEvents [{Connection.ContextId} {LogSpec()}]");
            }
        }
        internal virtual void DetachFromScriptEvents()
        {
            if (engine != null)
            {
                engine.ScriptEngine_MessageChangedEvent -= ScriptEngine_MessageChangedEvent;
                engine.ScriptEngine_ShowTextEvent -= ScriptEngine_ShowTitleEvent;
                engine.ScriptEngine_SetStateEvent -= ScriptEngine_SetStateEvent;
                engine.ScriptEngine_ShowImageEvent -= ScriptEngine_ShowImageEvent;
                engine.ScriptEngine_ShowIconEvent -= ScriptEngine_ShowIconEvent;
                engine.ScriptEngine_ShowLeftIconEvent -= ScriptEngine_ShowLeftIconEvent;
                engine.ScriptEngine_ShowRightIconEvent -= ScriptEngine_ShowRightIconEvent;
                engine.ScriptEngine_ShowValueEvent -= ScriptEngine_ShowValueEvent;
                engine.ScriptEngine_ShowVUEvent -= ScriptEngine_ShowVUEvent;
                engine.ScriptEngine_ShowDesignEvent -= ScriptEngine_ShowDesignEvent;
                engine.ScriptEngine_SetSpeedEvent -= ScriptEngine_SetSpeedEvent;
                engine.ScriptEngine_SetIconPositionEvent -= ScriptEngine_SetIconPositionEvent;
                engine.ScriptEngine_SetIconSizeEvent -= ScriptEngine_SetIconSizeEvent;
                engine.ScriptEngine_ShowValueDisplayEvent -= ScriptEngine_ShowValueDisplayEvent;
                engine.ScriptEngine_SetMinMaxStepPositionEvent -= ScriptEngine_SetMinMaxEvent;
                engine.ScriptEngine_SetVpotSpanEvent -= ScriptEngine_SetVpotSpanEvent;
                engine.ScriptEngine_SetVUScaleEvent -= ScriptEngine_SetVUScaleEvent;
                engine.ScriptEngine_CommandExecutionStartStopEvent -= ScriptEngine_CommandExecutionStartStopEvent;
                engine.ScriptEngine_VariableChangedEvent -= ScriptEngine_VariableChangedEvent;
                engine.ScriptEngine_GlobalVariableChangedEvent -= ScriptEngine_GlobalVariableChangedEvent;
                engine.ScriptEngine_OutputPortChangedEvent -= ScriptEngine_OutputPortChangedEvent;
                engine.ScriptEngine_InputPortChangedEvent -= ScriptEngine_InputPortChangedEvent;
                engine.GetTagCallback = null;
                
                // The engine is disposed and cleared here, so callers must reattach before using
                // it again.
                engine.Dispose();
                engine = null;
                attachFaderFileFromChild = null;
                scriptMessageChangedFromChild = null;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Base:DetachFromScriptEvents [{Connection.ContextId} {LogSpec()}]");
            }
        }
        /// <summary>
        /// When syncing with next buttons, show values and save settings after each command that changed value
        /// This event can run from multiple threads simultaneously, make it safe
        /// </summary>
        /// <param name="isStart"></param>
        /// <param name="command"></param>
        private void ScriptEngine_CommandExecutionStartStopEvent(bool isStart, Script.Commands.Command? command = null)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Base:CmddExStartStop [{Connection.ContextId}:{command?.ID} isStart={isStart}, commandCount={commandCount}]");

            // The first of overlapping commands clears the save and show flags; actions run only
            // when the last command finishes and the count returns to 0. Every start needs a
            // matching stop or follow-up actions never run.
            if (isStart)
            {
                if (Interlocked.Increment(ref commandCount) == 1)
                {
                    saveAfterCommand = false;
                    showAfterCommand = false;
                }
            }
            else
            {
                if (Interlocked.Decrement(ref commandCount) == 0)
                {
                    if (showAfterCommand)
                    {
                        ShowValue();
                    }
                    if (saveAfterCommand)
                    {
                        saveSettingsFromChild?.Invoke();
                    }
                    if (updateButtonItemAfterCommand)
                    {
                        UpdateButtonItem();
                    }
                    if (syncAfterCommand)
                    {
                        NotifyNeighbors();
                    }
                }
            }
        }
        internal void GetGlobalSettingsForVariableWindow()
        {
            // Global variable-window settings overwrite the button's own only when the button opts
            // in.
            if (!settings.useGlobalVariableWindowSettings)
                return;
            settings.showVariableType = GlobalSettings.globalSettings.vW_showType;
            settings.showVariableWindow_Local = GlobalSettings.globalSettings.vW_Local;
            settings.showVariableWindow_RefGlobal = GlobalSettings.globalSettings.vW_RefGlobal;
            settings.showVariableWindow_NonrefGlobal = GlobalSettings.globalSettings.vW_NonrefGlobal;
            settings.sortName = GlobalSettings.globalSettings.vW_sortName;
            settings.sortType = GlobalSettings.globalSettings.vW_sortType;
            settings.sortValue = GlobalSettings.globalSettings.vW_sortValue;
        }
        internal void ScriptEngine_VariableChangedEvent(int nr, string name)
        {
            GetGlobalSettingsForVariableWindow();
            VariableWindowController.SendVariablesToPropertyInspector(Connection.ContextId,
                engine,
                Connection,
                settings.showVariableWindow_Local,
                settings.showVariableWindow_RefGlobal,
                settings.showVariableWindow_NonrefGlobal,
                settings.showVariableType,
                settings.sortName,
                settings.sortValue,
                settings.sortType,
                settings.useGlobalVariableWindowSettings,
                settings.useLocalVariableWindowSettings,
                "button", "");
        }

        internal virtual void ScriptEngine_OutputPortChangedEvent(int nr, string name)
        {
            // Port changes mark settings for saving once the running command finishes; script
            // number 1 is used because this button runs a single engine.
            saveAfterCommand = true;
            outputPortChangedFromChild?.Invoke(1, name);
        }

        internal virtual void ScriptEngine_InputPortChangedEvent(int nr, string name)
        {
            saveAfterCommand = true;
            inputPortChangedFromChild?.Invoke(1, name);
        }

        internal void ScriptEngine_GlobalVariableChangedEvent(int nr, string name)
        {
            GetGlobalSettingsForVariableWindow();
            VariableWindowController.SendVariablesToPropertyInspector(Connection.ContextId,
                engine,
                Connection,
                settings.showVariableWindow_Local,
                settings.showVariableWindow_RefGlobal,
                settings.showVariableWindow_NonrefGlobal,
                settings.showVariableType,
                settings.sortName,
                settings.sortValue,
                settings.sortType,
                settings.useGlobalVariableWindowSettings,
                settings.useLocalVariableWindowSettings,
                "button", "");
        }

        internal virtual void NotifyNeighbors()
        {
        }
        internal virtual void ScriptEngine_SetSpeedEvent(int value)
        {
        }
        internal virtual void ScriptEngine_ShowDesignEvent(string path)
        {
        }
        internal virtual void ScriptEngine_SetVUScaleEvent(string selectedValue)
        {
        }
        internal virtual void ScriptEngine_ShowValueDisplayEvent(string selectedValue, bool forWhilePressed)
        {
        }
        internal virtual void ScriptEngine_ShowVUEvent(int? value, string text)
        {
        }
        internal virtual void ScriptEngine_ShowValueEvent(int? value, string text, bool isSecondary)
        {
        }
        internal virtual void ScriptEngine_ShowRightIconEvent(string path)
        {
        }
        internal virtual void ScriptEngine_ShowLeftIconEvent(string path)
        {
        }
        internal virtual void ScriptEngine_ShowIconEvent(ActionReturn result)
        {
        }
        internal virtual void ScriptEngine_SetIconSizeEvent(int size, bool isUpper = false)
        {
        }
        internal virtual void ScriptEngine_SetIconPositionEvent(int x, int y, bool isUpper = false)
        {
        }
        internal virtual void ScriptEngine_ShowImageEvent(string path)
        {
        }
        internal virtual void ScriptEngine_SetStateEvent(uint state)
        {
        }
        internal virtual void ScriptEngine_ShowTitleEvent(string title, bool isUpper)
        {
        }
        internal virtual void ScriptEngine_ShowTitleEvent(string title)
        {
            ScriptEngine_ShowTitleEvent(title, false);
        }
        internal virtual void ScriptEngine_SetMinMaxEvent(int? min, int? max, int? step, string algorithm, bool isForWhilePressed)
        {
        }
        internal virtual void ScriptEngine_SetVpotSpanEvent(string selectedValue)
        {
        }
        internal virtual void ScriptEngine_MessageChangedEvent(int scriptnumber, string message, bool showMessage)
        {
            scriptMessageChangedFromChild?.Invoke(scriptnumber, message, showMessage);
        }


        #endregion
        internal string LogSpec()
        {
            return $"{Connection.ContextId} OutPort({midiConnection?.MidiOut}) InPort({midiConnection?.MidiIn}) Command({settings.SelectedMidiCommand}))";
        }
        /// <summary>
        /// Guarded by disposedValue so repeated Dispose calls detach the engine only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DetachFromScriptEvents();
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Button_C_Base:Dispose [{LogSpec()} disposed]");
                }
                disposedValue = true;
            }
        }
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


    }
}
