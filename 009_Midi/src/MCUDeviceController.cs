using BarRaider.SdTools;
using StreamDeckLogger;

namespace Midi
{
    /// <summary>
    /// One Mackie Control device (1 to 8): a main unit or an extender, with its ports.
    /// </summary>
    public class MCUDeviceItem
    {
        public int DeviceNr { get; set; }
        public string MidiIn { get; set; }
        public string MidiOut { get; set; }
        public bool IsExtender { get; set; }
    }

    /// <summary>
    /// The Mackie Control devices and their order from left to right. Keeps every device's ports attached, so the
    /// DAW sees the surfaces and their feedback is received even without a button on them.
    /// </summary>
    public class MCUDeviceController : IDisposable
    {
        private static readonly MCUDeviceController instance = new MCUDeviceController();
        private readonly List<MCUDeviceItem> devices = new List<MCUDeviceItem>();
        private List<int> deviceOrder = new List<int>();
        private readonly object devicesLock = new object();

        public static MCUDeviceController Instance { get { return instance; } }

        /// <summary>
        /// All devices, in the set order; devices not in it follow by number.
        /// </summary>
        public List<MCUDeviceItem> Devices
        {
            get
            {
                lock (devicesLock)
                    return devices.OrderBy(d => deviceOrder.Contains(d.DeviceNr) ? deviceOrder.IndexOf(d.DeviceNr) : 100 + d.DeviceNr).ToList();
            }
        }

        // Devices with both ports, which the channels run across.
        private List<MCUDeviceItem> LinkedDevices
        {
            get { return Devices.Where(d => d.MidiIn != MidiController.NoMidiInput && d.MidiOut != MidiController.NoMidiOutput).ToList(); }
        }

        private static string ContextID(int deviceNr) => $"MCUDevice{deviceNr}";

        public void AttachToMCUPorts(int deviceNr, string inPort, string outPort, bool isExtender)
        {
            lock (devicesLock)
            {
                MCUDeviceItem item = devices.FirstOrDefault(d => d.DeviceNr == deviceNr);
                if (item == null)
                    devices.Add(item = new MCUDeviceItem() { DeviceNr = deviceNr });
                item.MidiIn = inPort;
                item.MidiOut = outPort;
                item.IsExtender = isExtender;
            }
            // The selected channel is followed from the moment a device is known.
            _ = SelectedChannelController.Instance;
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MCUDeviceCtrl:AttachToMCUPorts [device {deviceNr} '{inPort}'/'{outPort}' extender({isExtender})]");

            MidiController.Instance.AttachToMidiOutput(ContextID(deviceNr), outPort, true);
            MidiController.Instance.AttachToMidiInput(ContextID(deviceNr), inPort, true);
        }

        public void SetDeviceOrder(List<int> order)
        {
            lock (devicesLock)
                deviceOrder = order.ToList();
        }

        public MCUDeviceItem GetMCUDevice(int deviceNr)
        {
            lock (devicesLock)
                return devices.FirstOrDefault(d => d.DeviceNr == deviceNr);
        }

        public MCUDeviceItem GetMainDevice()
        {
            List<MCUDeviceItem> linked = LinkedDevices;
            return linked.FirstOrDefault(d => !d.IsExtender) ?? linked.FirstOrDefault();
        }

        public MCUDeviceItem GetNextMCUDevice(int deviceNr)
        {
            List<MCUDeviceItem> linked = LinkedDevices;
            int idx = linked.FindIndex(d => d.DeviceNr == deviceNr);
            return idx >= 0 && idx + 1 < linked.Count ? linked[idx + 1] : null;
        }

        public MCUDeviceItem GetPreviousMCUDevice(int deviceNr)
        {
            List<MCUDeviceItem> linked = LinkedDevices;
            int idx = linked.FindIndex(d => d.DeviceNr == deviceNr);
            return idx > 0 ? linked[idx - 1] : null;
        }

        public void Dispose()
        {
            foreach (MCUDeviceItem item in Devices)
            {
                MidiController.Instance.DetachFromMidiInput(ContextID(item.DeviceNr), item.MidiIn);
                MidiController.Instance.DetachFromMidiOutput(ContextID(item.DeviceNr), item.MidiOut);
            }
            lock (devicesLock)
                devices.Clear();
        }
    }
}
