using Midi;
using Midi.Messages;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.Threading;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Sends Mackie switch presses for dial keys and moves the selected mixer channel across linked
    /// MCU devices.
    /// </summary>
    internal class Mackie_Common
    {
        MCUConnection? midiConnection;
        SelectedMCUConnection? midiSelectedConnection;
        bool ModifierOriginalState = false;
        string ID;

        public Mackie_Common(string _id)
        {
            ID = _id;
        }

        /// <summary>
        /// Must be called before any method that uses the connections, because they are
        /// dereferenced without a null check.
        /// </summary>
        public void Update_Connections(MCUConnection _midiConnection, SelectedMCUConnection _midiSelectedConnection)
        {
            midiConnection = _midiConnection;
            midiSelectedConnection = _midiSelectedConnection;
        }

        /// <summary>
        /// Sends the modifier down, a switch press, a 10 ms gap, the switch release, then the
        /// modifier up. Each step uses &amp;= so later steps still run after a failure, and the
        /// result is false if any step failed.
        /// </summary>
        public bool Dial_SendSwitch(int switchID, int? modifierID, bool isForSelectedTrack)
        {
            var retVal = true;
            if (isForSelectedTrack)
            {
                retVal &= HandleModifierAtKeyPress(modifierID, true);
                retVal &= midiSelectedConnection!.Send_Switch(switchID, true);
                Thread.Sleep(10);
                retVal &= midiSelectedConnection!.Send_Switch(switchID, false);
                retVal &= HandleModifierAtKeyrelease(modifierID, true);
            }
            else
            {
                retVal &= HandleModifierAtKeyPress(modifierID, false);
                retVal &= midiConnection!.Send_Switch(switchID, true);
                Thread.Sleep(10);
                retVal &= midiConnection!.Send_Switch(switchID, false);
                retVal &= HandleModifierAtKeyrelease(modifierID, false);
            }
            return retVal;
        }

        /// <summary>
        /// This variant addresses the ports directly. It uses note-on on channel 0 with velocity
        /// 127 for press and velocity 0 for release.
        /// </summary>
        public bool Dial_SendSwitch(int switchID, int? modifierID, string midiIn, string midiOut)
        {
            var retVal = true;
            retVal &= HandleModifierAtKeyPress(modifierID, false, midiIn, midiOut);
            var item = new NoteOnMessage(ID, 0, switchID, 127, midiIn, midiOut);
            retVal &= MidiController.Instance.Send_NoteOn(ID, item, new List<string>(), false);
            Thread.Sleep(10);
            item = new NoteOnMessage(ID, 0, switchID, 0, midiIn, midiOut);
            retVal &= MidiController.Instance.Send_NoteOn(ID, item, new List<string>(), false);
            retVal &= HandleModifierAtKeyrelease(modifierID, false, midiIn, midiOut);
            return retVal;
        }

        /// <summary>
        /// A null modifier means nothing to press and counts as success. With no midiOut the
        /// connection objects are used; otherwise a raw note-on is sent to the given ports.
        /// </summary>
        public bool HandleModifierAtKeyPress(int? modifierID, bool isForSelectedTrack, string? midiIn = null, string? midiOut = null)
        {
            if (!modifierID.HasValue)
                return true;
            else 
            if (string.IsNullOrWhiteSpace(midiOut))
            {
                if (isForSelectedTrack)
                    return midiSelectedConnection!.Send_Switch(modifierID.Value, true);
                else
                    return midiConnection!.Send_Switch(modifierID.Value, true);
            }
            else
            {
                var item = new NoteOnMessage(ID, 0, modifierID.Value, 127, midiIn!, midiOut);
                return MidiController.Instance.Send_NoteOn(ID, item, new List<string>(), false);
            }
        }

        /// <summary>
        /// Mirror of HandleModifierAtKeyPress with velocity 0 or switch up, so it releases the same
        /// modifier that was pressed.
        /// </summary>
        public bool HandleModifierAtKeyrelease(int? modifierID, bool isForSelectedTrack, string? midiIn = null, string? midiOut = null)
        {
            if (!modifierID.HasValue)
                return true;
            if (string.IsNullOrWhiteSpace(midiOut))
            {
                if (isForSelectedTrack)
                    return midiSelectedConnection!.Send_Switch(modifierID.Value, false);
                else
                    return midiConnection!.Send_Switch(modifierID.Value, false);
            }
            else
            {
                var item = new NoteOnMessage(ID, 0, modifierID.Value, 0, midiIn!, midiOut);
                return MidiController.Instance.Send_NoteOn(ID, item, new List<string>(), false);
            }
        }

        /// <summary>
        /// Tracks run from 0 to 7 on each device, and a track is selected by switch 24 + track. For
        /// example, track 7 plus 1 tick moves to track 0 on the next device and sends switch 24.
        /// The result is false only when no channel is selected; in that case
        /// selectedChannelUnknown is set to true.
        /// </summary>
        public bool SelectedChannelPlusMinus(MCUButtonCommand? leftCommand, MCUButtonCommand? rightCommand, int ticks, out bool selectedChannelUnknown)
        {
            var retVal = true;
            selectedChannelUnknown = false;
            int? trackNr;
            MCUDeviceItem? mcuDevice, tmpMcuDevice;
            if (SelectedChannelController.Instance.SelectedTrack == null)
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"DialMCU:DialRotate_SelPM [{ID}, no selected channel]");
                selectedChannelUnknown = true;
                return false;
            }
            trackNr = SelectedChannelController.Instance.SelectedTrack;
            mcuDevice = MCUDeviceController.Instance.GetMCUDevice(SelectedChannelController.Instance.SelectedDeviceNr!.Value);
            if (ticks > 0)
            {
                for (var i = ticks - 1; i >= 0; i--)
                {
                    // Past track 7 the selection spills onto the next linked device. If there is
                    // none, the bank-right command goes to the main device and the track stays at
                    // 7.
                    if (++trackNr > 7)
                    {
                        tmpMcuDevice = MCUDeviceController.Instance.GetNextMCUDevice(mcuDevice!.DeviceNr);
                        if (tmpMcuDevice == null)
                        {
                            // No next item, roll around to the first track on the first device
                            if (MyLogger.ShouldILogLevel2)
                                MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"SelChanCtrl:KeyPressed_SelPlus [{ID}, last track on last device ({SelectedChannelController.Instance.SelectedDeviceNr}), bank track right]");
                            var tmp = MCUDeviceController.Instance.GetMainDevice();
                            Dial_SendSwitch(rightCommand!.SendID, rightCommand.ModifierID, tmp.MidiIn, tmp.MidiOut);
                            trackNr = 7;
                            // Gives the bank switch time to take effect before the select switch
                            // is sent.
                            Thread.Sleep(10);
                        }
                        else
                        {
                            if (MyLogger.ShouldILogLevel2)
                                MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"SelChanCtrl:KeyPressed_SelPlus [{ID}, last track on device ({SelectedChannelController.Instance.SelectedDeviceNr}), switch to track 0 on device ({mcuDevice?.DeviceNr})]");
                            mcuDevice = tmpMcuDevice;
                            trackNr = 0;
                        }
                    }
                }
                var t = 24 + trackNr;
                Dial_SendSwitch(t!.Value, null, mcuDevice!.MidiIn, mcuDevice.MidiOut);
            }
            else
            {
                // With ticks == 0 this loop does not run, and the current track's select switch is
                // sent again.
                for (var i = Math.Abs(ticks) - 1; i >= 0; i--)
                {
                    if (trackNr == 0)
                    {
                        tmpMcuDevice = MCUDeviceController.Instance.GetPreviousMCUDevice(mcuDevice!.DeviceNr);
                        if (tmpMcuDevice == null)
                        {
                            // No previous item, staying on first item (and no need to click the device manually either...)
                            if (MyLogger.ShouldILogLevel2)
                                MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"DialMCU:DialRotated_SelPM [{ID}, first channel on first device ({mcuDevice.DeviceNr}), staying on channel 0]");
                            var tmp = MCUDeviceController.Instance.GetMainDevice();
                            Dial_SendSwitch(leftCommand!.SendID, leftCommand.ModifierID, tmp.MidiIn, tmp.MidiOut);
                            // At the first track of the first device, bank-left is sent once and
                            // the remaining ticks are dropped.
                            break; // Break instead of continue
                        }
                        else
                        {
                            if (MyLogger.ShouldILogLevel2)
                                MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"DialMCU:DialRotate_SelPM [{ID}, first channel on device ({mcuDevice.DeviceNr}), switch to channel 7 on device ({tmpMcuDevice.DeviceNr})]");
                            mcuDevice = tmpMcuDevice;
                            trackNr = 7;
                        }
                    }
                    else
                    {
                        --trackNr;
                    }
                }
                Dial_SendSwitch(24 + trackNr!.Value, null, mcuDevice!.MidiIn, mcuDevice.MidiOut);
            }
            return retVal;
        }

        /// <summary>
        /// Sends the select switch for the currently selected track again. With no selection there
        /// is nothing to send, and it reports success.
        /// </summary>
        public bool DeselectPreviousChannel(MCUButtonCommand? command)
        {
            int? trackNr;
            MCUDeviceItem? mcuDevice;
            if (SelectedChannelController.Instance.SelectedTrack == null)
                return true;
            trackNr = SelectedChannelController.Instance.SelectedTrack;
            mcuDevice = MCUDeviceController.Instance.GetMCUDevice(SelectedChannelController.Instance.SelectedDeviceNr!.Value);
            return Dial_SendSwitch(24 + trackNr!.Value, null, mcuDevice.MidiIn, mcuDevice.MidiOut);
        }
    }
}
