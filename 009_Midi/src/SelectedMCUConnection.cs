/*
 * Points a Mackie Control connection at the channel the DAW has selected. MidiIn and MidiOut
 * resolve to the selected device's ports on each read, falling back to the configured ports, and
 * strip numbers are replaced by the selected strip before the base implementation runs. On every
 * selection change it reattaches to the ports and then raises its own SelectedChannelChangedEvent.
 */
using BarRaider.SdTools;
using StreamDeckLogger;

namespace Midi
{
    /// <summary>
    /// A Mackie Control connection to the channel the DAW has selected: it uses the ports of the selected device
    /// and puts the selected strip in place of the strip number (channel strip switches keep their group).
    /// While no channel is selected it works like a connection on its own ports.
    /// </summary>
    public class SelectedMCUConnection : BaseMCUConnection
    {
        public SelectedMCUConnection(string contextID, int deviceNr, string inPort, string outPort, int vutimeout, List<bool> isExtender, bool allowEventToOriginator)
        {
            MidiIn = inPort;
            MidiOut = outPort;
            ID = contextID;
            DeviceNr = deviceNr;
            AllowEventToOriginator = allowEventToOriginator;
            VUTimeout = vutimeout;
            // The properties are set before attaching, so the attach calls below see this
            // connection's ports and settings.
            IsExtender = isExtender;

            // deviceNr counts from 1 into isExtender, so it must be between 1 and the list's count
            // or the indexer throws.
            MCUDeviceController.Instance.AttachToMCUPorts(deviceNr, inPort, outPort, isExtender[deviceNr - 1]);
            AttachToMidiPorts();
            AttachToMidiEvents();

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, "SelectedMCUConnection:Instance [" + ID + " Instance created]");
        }

        private MCUDeviceItem SelectedDevice
        {
            get
            {
                int? deviceNr = SelectedChannelController.Instance.SelectedDeviceNr;
                return deviceNr == null ? null : MCUDeviceController.Instance.GetMCUDevice(deviceNr.Value);
            }
        }

        /// <summary>
        /// The setter stores the configured port, which the getter returns while no channel is
        /// selected or the selected device number is not known.
        /// </summary>
        public override string MidiIn { get { return SelectedDevice?.MidiIn ?? base.MidiIn; } protected set { base.MidiIn = value; } }
        public override string MidiOut { get { return SelectedDevice?.MidiOut ?? base.MidiOut; } protected set { base.MidiOut = value; } }

        public int? SelectedTrack { get { return SelectedChannelController.Instance.SelectedTrack; } }
        public bool SelectedTrackKnown { get { return SelectedTrack.HasValue; } }

        protected override bool onSelectedTrack { get { return SelectedTrackKnown; } }

        /// <summary>
        /// Every number is replaced while a channel is selected, 8 included; e.g. with strip 3
        /// selected, fader 8 becomes fader 3.
        /// </summary>
        private int Strip(int nr) => SelectedTrack ?? nr;

        private int Switch(int switchNr)
        {
            int group = MCUProtocolItem.SwitchGroup(switchNr);
            // Strip switches keep their group and take the selected strip: with strip 5 selected,
            // mute 0x10 becomes 0x15 and 123 becomes 0x6D. Other switches such as 0x5E pass
            // unchanged.
            return SelectedTrack != null && MCUProtocolItem.IsStripGroup(group) ? group + SelectedTrack.Value : switchNr;
        }

        public override bool Send_Fader(int faderNr, int value) => base.Send_Fader(Strip(faderNr), value);
        public override bool Send_Vpot(int vpotNr, bool isClockwise, int stepSize) => base.Send_Vpot(Strip(vpotNr), isClockwise, stepSize);
        public override bool Send_Switch(int switchNr, bool isOn) => base.Send_Switch(Switch(switchNr), isOn);
        public override MCUFader Get_Fader(int faderNr) => base.Get_Fader(Strip(faderNr));
        public override MCUVPot Get_Vpot(int VpotNr) => base.Get_Vpot(Strip(VpotNr));
        public override MCUSwitch Get_Switch(int switchNr) => base.Get_Switch(Switch(switchNr));
        public override MCUVU Get_VU(int track) => base.Get_VU(Strip(track));
        public override bool GetState_Mute(int track = 0) => base.GetState_Mute(Strip(track));
        public override string GetLCDStrip(int nr) => base.GetLCDStrip(Strip(nr));
        public override string GetLCDRow(int nr, string row) => base.GetLCDRow(Strip(nr), row);

        protected override void AttachToMidiEvents()
        {
            base.AttachToMidiEvents();
            SelectedChannelController.Instance.SelectedChannelChangedEvent += SelectedChannelController_Changed;
        }

        protected override void DetachFromMidiEvents()
        {
            // Detached before the base events, the reverse of the attach order.
            SelectedChannelController.Instance.SelectedChannelChangedEvent -= SelectedChannelController_Changed;
            base.DetachFromMidiEvents();
        }

        private void SelectedChannelController_Changed()
        {
            // The selected channel may sit on another device: follow its ports.
            AttachToMidiPorts();
            // Raised after reattaching, so listeners already see the new ports.
            SelectedChannelChangedEvent();
        }
    }
}
