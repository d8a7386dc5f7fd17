/*
 * Turns a dial press or a tap on a Stream Deck encoder action into one MIDI message, built from
 * per-action settings. DialUp checks isRotated, which DialDown clears. If it is still false, the
 * Press command fires. Otherwise DialUp records the release time and may start RotateHandler on a
 * new thread. DoPress, DoTapLeft and DoTapRight each pick a settings prefix, and DoTapAndPress
 * reads the prefixed values through dial_common.GSV. It then dispatches to a CC/NRPN, Note, PC, PB
 * or CP sender and reports failure through ShowValue. The Send helpers hold isSending true around
 * the call on midiConnection.
 */
using BarRaider.SdTools;
using BarRaider.SdTools.Wrappers;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using se.torrenia.xyz;
using SharpHook;
using StreamDeck_Midi.Images;
using StreamDeckTools;
using System;
using System.Threading;

namespace StreamDeck_Midi
{
    public partial class PluginActionDial :
        EncoderBase
    {
        /// <summary>
        /// Returns false without sending when there is no MIDI connection; otherwise returns
        /// whatever Send_ProgramChange reports.
        /// </summary>
        private bool SendPC(string channel, string program)
        {
            if (midiConnection == null) return false;
            
            isSending = true;
            // The channel setting is 1-based while the message takes a 0-based channel, so "10"
            // becomes 9.
            int ch = Tools.GetInt(channel) - 1;
            int val = Tools.GetInt(program);
            Midi.Messages.ProgramChangeMessage programChangeMessage = new Midi.Messages.ProgramChangeMessage(Connection.ContextId, ch, val, "", "");
            bool success = midiConnection.Send_ProgramChange(programChangeMessage);
            isSending  = false;
            return success;
        }
        /// <summary>
        /// Follows the same pattern as SendPC, adding the velocity that DoTapAndPress takes from
        /// the onValue setting.
        /// </summary>
        private bool SendNoteOn(string channel, string key, int velocity)
        {
            if (midiConnection == null) return false;

            isSending = true;
            int ch = Tools.GetInt(channel) - 1;
            int val = Tools.GetInt(key);
            Midi.Messages.NoteOnMessage noteOnMessage = new Midi.Messages.NoteOnMessage(Connection.ContextId, ch, val, velocity, "", "");
            bool success = midiConnection.Send_NoteOn(noteOnMessage);
            isSending = false;
            return success;
        }

        /// <summary>
        /// Here velocity is the release velocity; DoTapAndPress passes the offValue setting.
        /// </summary>
        private bool SendNoteOff(string channel, string key, int velocity)
        {
            if (midiConnection == null) return false;

            isSending = true;
            int ch = Tools.GetInt(channel) - 1;
            int val = Tools.GetInt(key);
            Midi.Messages.NoteOffMessage noteOffMessage = new Midi.Messages.NoteOffMessage(Connection.ContextId, ch, val, velocity, "", "");
            bool success = midiConnection.Send_NoteOff(noteOffMessage);
            isSending = false;
            return success;
        }

        /// <summary>
        /// Every assignment is also pushed into dial_common; the null-conditional skips that while
        /// dial_common is not yet set.
        /// </summary>
        private bool isRotated
        {
            get
            {
                return _isRotated;
            }
            set
            {
                _isRotated = value;
                dial_common?.SetRotatedState(_isRotated);
            }
        }

        /// <summary>
        /// Mirrors the pressed state into dial_common in the same way as isRotated.
        /// </summary>
        private bool isPressed
        {
            get
            {
                return _isPressed;
            }
            set
            {
                _isPressed = value;
                dial_common?.SetPressedState(_isPressed);
            }
        }

        /// <summary>
        /// Clearing isRotated here means the following DialUp treats the gesture as a plain press
        /// unless isRotated becomes true again before release.
        /// </summary>
        public override void DialDown(DialPayload payload)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:DialDown [{Connection?.ContextId}]");

            isRotated = false;
        }

        /// <summary>
        /// Exceptions are caught and logged at ERROR level, so a failed send or thread start does
        /// not propagate to the SDK.
        /// </summary>
        public override void DialUp(DialPayload payload)
        {
            try
            {
                isPressed = false;
                // No rotation happened between down and up, so the release counts as a press and
                // the Press command is sent.
                if (!isRotated)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:DialUp [{Connection?.ContextId} NOT isRotated]");
                    DoPress();
                }
                else
                {
                    // Records when a rotate-while-pressed gesture ended.
                    PressReleaseTime = DateTime.Now;
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:DialUp [{Connection?.ContextId} isRotated]");
                    // The rotate handler thread only runs when the Rotate section is active; each
                    // run gets a fresh CancellationTokenSource whose token is passed to
                    // RotateHandler.
                    if (dial_common.IsSectionActive("Rotate"))
                    {
                        RotateThreadToken = new CancellationTokenSource();
                        RotateThread = new Thread(RotateHandler);
                        RotateThread.Start(RotateThreadToken.Token);
                    }
                    // Reset so the next press starts from the unrotated state.
                    isRotated = false;
                }
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Dial:DialUp [{Connection.ContextId}:Exception:{ex}]");
            }
        }

        private void DoPress()
        {
            string prefix = "Press";
            DoTapAndPress(prefix);
        }

        private void DoTapLeft()
        {
            // A left tap set to "Same" reuses the Press settings instead of its own Tap_Left ones.
            string prefix = (settings.Tap_Left_Selected_Command_Type == "Same") ? "Press" : "Tap_Left";
            DoTapAndPress(prefix);
        }

        private void DoTapRight()
        {
            // Same rule for a right tap, falling back to the Press settings.
            string prefix = (settings.Tap_Right_Selected_Command_Type == "Same") ? "Press" : "Tap_Right";
            DoTapAndPress(prefix);
        }

        

        /// <summary>
        /// Every setting is read as prefix plus a suffix, for example "Press_CC_Channel" or
        /// "Tap_Left_onValue". The command type is checked by separate if blocks in turn, and each
        /// matching block ends with ShowValue.
        /// </summary>
        private void DoTapAndPress(string prefix)
        {
            bool sendSuccess = true;

            // CC and NRPN share one path; the last SendCC argument is true only for NRPN.
            if (dial_common.GSV($"{prefix}_Selected_Command_Type") == "CC" ||
                    dial_common.GSV($"{prefix}_Selected_Command_Type") == "NRPN")
            {
                // CC/NRPN
                if (dial_common.GSV($"{prefix}_Selected_ButtonType") == "Push")
                {
                    // CC, Push
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:Do{prefix} [{Connection?.ContextId} CC, Push, sending value={dial_common.GSV($"{prefix}_onValue")}]");
                    // Push mode sends onValue on every press, whatever the current value is.
                    sendSuccess = SendCC(dial_common.GSV($"{prefix}_CC_Channel"), dial_common.GSV($"{prefix}_CC_Number"), (int)Tools.GetInt(dial_common.GSV($"{prefix}_onValue")), dial_common.GSV($"{prefix}_Selected_Command_Type") == "NRPN");
                }
                else
                {
                    // CC, Toggle
                    var value = GetValue(dial_common.GSV($"{prefix}_Selected_Command_Type"), dial_common.GSV($"{prefix}_CC_Number"), dial_common.GSV($"{prefix}_CC_Channel"));
                    // Toggle mode compares the current value with onValue. With onValue 127 and
                    // offValue 0, a current 0 is below 127 and counts as off, so 127 is sent; a
                    // current 127 counts as on, so 0 is sent.
                    if (value < Tools.GetInt(dial_common.GSV($"{prefix}_onValue")))
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:Do{prefix} [{Connection?.ContextId} CC, Toggle, current value={value} (off), sending value={dial_common.GSV($"{prefix}_onValue")}]");
                        sendSuccess = SendCC(dial_common.GSV($"{prefix}_CC_Channel"), dial_common.GSV($"{prefix}_CC_Number"), (int)Tools.GetInt(dial_common.GSV($"{prefix}_onValue")), dial_common.GSV($"{prefix}_Selected_Command_Type") == "NRPN");
                    }
                    else
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:Do{prefix} [{Connection?.ContextId} CC, Toggle, current value={value} (on), sending value={dial_common.GSV($"{prefix}_offValue")}]");
                        sendSuccess = SendCC(dial_common.GSV($"{prefix}_CC_Channel"), dial_common.GSV($"{prefix}_CC_Number"), (int)Tools.GetInt(dial_common.GSV($"{prefix}_offValue")), dial_common.GSV($"{prefix}_Selected_Command_Type") == "NRPN");
                    }
                }

                // The third argument is true when the send failed, so the display can show an
                // error state.
                ShowValue(false, null, !sendSuccess);
            }
            if (dial_common.GSV($"{prefix}_Selected_Command_Type") == "Note")
            {
                if (dial_common.GSV($"{prefix}_Selected_ButtonType") == "Push")
                {
                    // Note, Push
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:Do{prefix} [{Connection?.ContextId} Note, Push, sending value={dial_common.GSV($"{prefix}_onValue")}]");
                    // Push mode sends only a note on, with onValue as its velocity; no note off
                    // follows.
                    sendSuccess = SendNoteOn(dial_common.GSV($"{prefix}_CC_Channel"), dial_common.GSV($"{prefix}_CC_Number"), (int)Tools.GetInt(dial_common.GSV($"{prefix}_onValue")));
                }
                else
                {
                    // Note, Toggle
                    var value = GetValue(dial_common.GSV($"{prefix}_Selected_Command_Type"), dial_common.GSV($"{prefix}_CC_Number"), dial_common.GSV($"{prefix}_CC_Channel"));
                    // Same off/on test as CC toggle: when off it sends a note on with onValue
                    // velocity, when on it sends a note off with offValue velocity.
                    if (value < Tools.GetInt(dial_common.GSV($"{prefix}_onValue")))
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:Do{prefix} [{Connection?.ContextId} Note, Toggle, current value={value} (off), sending value={dial_common.GSV($"{prefix}_onValue")}]");
                        sendSuccess = SendNoteOn(dial_common.GSV($"{prefix}_CC_Channel"), dial_common.GSV($"{prefix}_CC_Number"), (int)Tools.GetInt(dial_common.GSV($"{prefix}_onValue")));
                    }
                    else
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:Do{prefix} [{Connection?.ContextId} Note, Toggle, current value={value} (on), sending value={dial_common.GSV($"{prefix}_offValue")}]");
                        sendSuccess = SendNoteOff(dial_common.GSV($"{prefix}_CC_Channel"), dial_common.GSV($"{prefix}_CC_Number"), (int)Tools.GetInt(dial_common.GSV($"{prefix}_offValue")));
                    }
                }
                ShowValue(false, null, !sendSuccess);
            }
            if (dial_common.GSV($"{prefix}_Selected_Command_Type") == "PC")
            {
                // PC
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:Do{prefix} [{Connection?.ContextId} PC, (Push), sending value={dial_common.GSV($"{prefix}_onValue")}]");
                // The program number is taken from the _CC_Number setting.
                sendSuccess = SendPC(dial_common.GSV($"{prefix}_CC_Channel"), dial_common.GSV($"{prefix}_CC_Number"));

                ShowValue(false, null, !sendSuccess);
            }
            if (dial_common.GSV($"{prefix}_Selected_Command_Type") == "PB")
            {
                // PB
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:Do{prefix} [{Connection?.ContextId} PB, (Push), sending value={dial_common.GSV($"{prefix}_onValue")}]");
                // The pitch bend value comes from the _CC_Number setting, converted to an int.
                sendSuccess = SendPB(dial_common.GSV($"{prefix}_CC_Channel"), (int)Tools.GetInt(dial_common.GSV($"{prefix}_CC_Number")));

                ShowValue(false, null, !sendSuccess);
            }
            if (dial_common.GSV($"{prefix}_Selected_Command_Type") == "CP")
            {
                // CP
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Dial:Do{prefix} [{Connection?.ContextId} CP, (Push), sending value={dial_common.GSV($"{prefix}_onValue")}]");
                // Channel pressure also takes its value from the _CC_Number setting.
                sendSuccess = SendCP(dial_common.GSV($"{prefix}_CC_Channel"), (int)Tools.GetInt(dial_common.GSV($"{prefix}_CC_Number")));

                ShowValue(false, null, !sendSuccess);
            }
        }
    }
}
