/*
 * Builds a ready-to-use MCU connection: it stores the port names, ID and options in the base
 * class, registers the device with MCUDeviceController, then attaches ports and event handlers.
 */
using BarRaider.SdTools;
using StreamDeckLogger;

namespace Midi
{
    public class MCUConnection : BaseMCUConnection
    {
        #region Constructor
        /// <summary>
        /// deviceNr counts from 1, since isExtender is indexed with deviceNr - 1; deviceNr 0 would
        /// index -1.
        /// </summary>
        public MCUConnection(string contextID, int deviceNr, string inPort, string outPort, int vutimeout, List<bool> isExtender, bool allowEventToOriginator)
        {
            MidiIn = inPort;
            MidiOut = outPort;
            ID = contextID;
            AllowEventToOriginator = allowEventToOriginator;
            VUTimeout = vutimeout;
            IsExtender = isExtender;

            //Needs to be called before attaching to port!!
            MCUDeviceController.Instance.AttachToMCUPorts(deviceNr, inPort, outPort, isExtender[deviceNr-1]);
            AttachToMidiPorts();
            AttachToMidiEvents();

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, "MCUConnection:Instance [" + ID + " Instance created]");
        }
        #endregion
    }
}
