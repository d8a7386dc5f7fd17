/*
 * Follows the DAW's selected channel strip by watching received note on and note off messages for
 * the eight Select notes on ports that belong to a known Mackie Control device. It keeps the strip
 * and device number, checks and changes them under a lock, and raises SelectedChannelChangedEvent
 * after each change. Callers use that selection to read LCD rows, to deselect the channel, or to
 * step to the neighbouring strip. A plus/minus press sends only the Select press and remembers it,
 * so KeyReleased_SelectedPlusMinus must follow to send the matching release. The constructor
 * subscribes to MidiController's events and Dispose unsubscribes.
 */
using BarRaider.SdTools;
using Midi.Messages;
using StreamDeckLogger;

namespace Midi
{
    /// <summary>
    /// Follows the channel the DAW has selected: the lit Select LED (notes 0x18 to 0x1F) on one of the Mackie
    /// Control devices. Steps it to the next or previous channel, across the devices in their order.
    /// </summary>
    public class SelectedChannelController : IDisposable
    {
        /// <summary>
        /// First Select note; strip n's Select switch is 0x18 + n, so strip 3 is 0x1B.
        /// </summary>
        private const int SelectSwitch = 0x18;
        /// <summary>
        /// Created in the static initializer, so the first use of the class runs the constructor
        /// and subscribes to MidiController's events.
        /// </summary>
        private static readonly SelectedChannelController instance = new SelectedChannelController();
        /// <summary>
        /// Guards the check-and-set of SelectedTrack and SelectedDeviceNr between the note handlers
        /// and ReportSelectedChannelPortChanged.
        /// </summary>
        private readonly object selectLock = new object();
        /// <summary>
        /// The device and Select switch of a press sent by plus/minus that still awaits its
        /// release; null means no release is pending.
        /// </summary>
        private MCUDeviceItem pressedDevice = null;
        private int pressedSwitch;

        public delegate void SelectedChannelChanged();
        public event SelectedChannelChanged SelectedChannelChangedEvent;

        public static SelectedChannelController Instance { get { return instance; } }
        public int? SelectedTrack { get; private set; }
        public int? SelectedDeviceNr { get; private set; }

        private SelectedChannelController()
        {
            MidiController.Instance.NoteOnReceivedEvent += NoteOnReceived;
            MidiController.Instance.NoteOffReceivedEvent += NoteOffReceived;
        }

        /// <summary>
        /// The note on velocity is taken as the LED state.
        /// </summary>
        private void NoteOnReceived(NoteOnMessage message, List<string> eventChain) => SelectLedReceived(message.MidiIn, message.Key, message.Velocity);

        /// <summary>
        /// A note off counts as velocity 0, an unlit LED.
        /// </summary>
        private void NoteOffReceived(NoteOffMessage message, List<string> eventChain) => SelectLedReceived(message.MidiIn, message.Key, 0);

        private void SelectLedReceived(string midiIn, int key, int velocity)
        {
            if (key < SelectSwitch || key >= SelectSwitch + 8)
                return;
            // Messages from ports that match no device's MidiIn are ignored; the first matching
            // device wins.
            MCUDeviceItem device = MCUDeviceController.Instance.Devices.FirstOrDefault(d => d.MidiIn == midiIn);
            if (device == null)
                return;

            int track = key - SelectSwitch;
            lock (selectLock)
            {
                // A lit LED on another strip or device becomes the selection; an unlit LED clears
                // it only when it is the selected strip. Example: device 1 strip 2 is selected,
                // strip 5 lights, and the selection becomes strip 5; a later off for strip 2
                // changes nothing. Every other case returns without raising the event.
                if (velocity > 0 && (SelectedTrack != track || SelectedDeviceNr != device.DeviceNr))
                    SetSelected(track, device.DeviceNr);
                else if (velocity == 0 && SelectedTrack == track && SelectedDeviceNr == device.DeviceNr)
                    SetSelected(null, null);
                else
                    return;
            }
            // Raised outside the lock, and only after the selection actually changed.
            SelectedChannelChangedEvent?.Invoke();
        }

        private void SetSelected(int? track, int? deviceNr)
        {
            SelectedTrack = track;
            SelectedDeviceNr = deviceNr;
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:Selected [track({track}) device({deviceNr})]");
        }

        /// <summary>
        /// Resolved by number on each use, so the device's current ports are used.
        /// </summary>
        private MCUDeviceItem SelectedDevice => SelectedDeviceNr == null ? null : MCUDeviceController.Instance.GetMCUDevice(SelectedDeviceNr.Value);

        public string GetLCDRow(string row)
        {
            MCUDeviceItem device = SelectedDevice;
            if (device == null || SelectedTrack == null)
                return string.Empty;
            // Reads the row for the selected strip from the selected device's input port.
            return MCUProtocolController.Instance.GetLCDRow(device.MidiIn, SelectedTrack.Value, row);
        }

        /// <summary>
        /// Presses and releases the Select switch of the selected channel, so the DAW deselects it.
        /// </summary>
        public bool DeselectPreviousChannel(string id)
        {
            MCUDeviceItem device = SelectedDevice;
            if (device == null || SelectedTrack == null)
                return true;
            int key = SelectSwitch + SelectedTrack.Value;
            bool retVal = SendSwitch(id, device, key, true);
            // Press and release are 10 ms apart; the result is true only when both sends succeed.
            Thread.Sleep(10);
            return SendSwitch(id, device, key, false) && retVal;
        }

        public bool? KeyPressed_SelectedPlus(string id, int deviceNr, int sendID, int? modifierID, bool modifierIsOn, int bankStepDelay)
        {
            return KeyPressed_SelectedPlusMinus(id, deviceNr, 1, sendID, modifierID, modifierIsOn, bankStepDelay);
        }

        public bool? KeyPressed_SelectedMinus(string id, int deviceNr, int sendID, int? modifierID, bool modifierIsOn, int bankStepDelay)
        {
            return KeyPressed_SelectedPlusMinus(id, deviceNr, -1, sendID, modifierID, modifierIsOn, bankStepDelay);
        }

        /// <summary>
        /// Presses the Select switch of the neighbouring channel; past the outer strip of the outer device the
        /// channel switch (sendID, with its modifier unless that is on already) moves the DAW's channels by one on
        /// the main device, and the outer strip is selected again. Null when no channel is selected.
        /// </summary>
        private bool? KeyPressed_SelectedPlusMinus(string id, int deviceNr, int step, int sendID, int? modifierID, bool modifierIsOn, int bankStepDelay)
        {
            MCUDeviceItem device = SelectedDevice;
            if (device == null || SelectedTrack == null)
                return null;

            bool retVal = true;
            int track = SelectedTrack.Value + step;
            // Example for step +1 from strip 7: with a next device the press goes to its strip 0;
            // without one, strip 7 of the same device is pressed again after the bank step. Step
            // -1 from strip 0 goes to the previous device's strip 7, or stays at strip 0.
            if (track < 0 || track > 7)
            {
                MCUDeviceItem other = step > 0 ? MCUDeviceController.Instance.GetNextMCUDevice(device.DeviceNr) : MCUDeviceController.Instance.GetPreviousMCUDevice(device.DeviceNr);
                track = step > 0 ? (other == null ? 7 : 0) : (other == null ? 0 : 7);
                if (other != null)
                    device = other;
                else
                {
                    // Falls back to the current device when there is no main device.
                    MCUDeviceItem main = MCUDeviceController.Instance.GetMainDevice() ?? device;
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:KeyPressed_SelPlusMinus [{id} button device({deviceNr}), outer channel reached, switch {sendID} on device {main.DeviceNr}]");
                    // The modifier is pressed and released around the switch only when one is
                    // given and not held already.
                    bool pressModifier = modifierID != null && !modifierIsOn;
                    if (pressModifier) retVal &= SendSwitch(id, main, modifierID.Value, true);
                    retVal &= SendSwitch(id, main, sendID, true);
                    retVal &= SendSwitch(id, main, sendID, false);
                    if (pressModifier) retVal &= SendSwitch(id, main, modifierID.Value, false);
                    // Waits before the Select press so the DAW has the delay to move its channels
                    // first.
                    Thread.Sleep(bankStepDelay);
                }
            }
            // Only the press is sent here; the release goes out in KeyReleased_SelectedPlusMinus
            // on the same device and switch.
            pressedDevice = device;
            pressedSwitch = SelectSwitch + track;
            return SendSwitch(id, device, pressedSwitch, true) && retVal;
        }

        public void KeyReleased_SelectedPlusMinus(string id)
        {
            if (pressedDevice == null)
                return;
            // Sends the release for the remembered press, then clears it so a second release sends
            // nothing.
            SendSwitch(id, pressedDevice, pressedSwitch, false);
            pressedDevice = null;
        }

        /// <summary>
        /// The Select LED came from the device's old ports; on other ports the selected channel is not known.
        /// </summary>
        public void ReportSelectedChannelPortChanged(int deviceNr, string oldMidiIn, string oldMidiOut, string newMidiIn, string newMidiOut)
        {
            lock (selectLock)
            {
                // Only the selected device counts, and only when its input or output port really
                // changed.
                if (deviceNr != SelectedDeviceNr || (oldMidiIn == newMidiIn && oldMidiOut == newMidiOut))
                    return;
                SetSelected(null, null);
            }
            SelectedChannelChangedEvent?.Invoke();
        }

        private static bool SendSwitch(string id, MCUDeviceItem device, int key, bool isOn)
        {
            // Sent on channel 0 through both ports of the device, velocity 127 for the press and 0
            // for the release.
            NoteOnMessage message = new NoteOnMessage(id, 0, key, isOn ? 127 : 0, device.MidiIn, device.MidiOut);
            return MidiController.Instance.Send_NoteOn(id, message, new List<string>(), false);
        }

        public void Dispose()
        {
            // Detaches the handlers the constructor attached.
            MidiController.Instance.NoteOnReceivedEvent -= NoteOnReceived;
            MidiController.Instance.NoteOffReceivedEvent -= NoteOffReceived;
        }
    }
}
