using System;
using System.Collections.Generic;
using System.Linq;
using BarRaider.SdTools;
using BarRaider.SdTools.Backend;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Device-disconnected event: the definition is a device name, or "*" for any device.
    /// </summary>
    internal class devicedisconnectedEvent : IDialEvent
    {
        #region Private Members
        private StreamDeckDeviceInfo triggeringDevice = null;
        #endregion
        public override bool IsFulfilled(string ContextId, bool isPressed, int tic, int tapX, int tapY)
        {
            if (EventData.StringValue == "*")
            {
                if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devdisconEvent:IsFulfilled [{LogText} ({this}) Event met, device not checked since '*' is defined]");
                return true;
            }

            // Devices are matched by name and the first match is used, so devices sharing a name
            // cannot be told apart.
            StreamDeckDeviceInfo deviceInfo = DeviceList.GetDevices()?.FirstOrDefault(x => x.Name == EventData.StringValue);
            if (deviceInfo == null)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devdisconEvent:IsFulfilled [{LogText} ({this}) Event not met, device not found ({EventData.StringValue})]");
                return false;
            }

            // The event is met while the named device is listed but not connected; a device
            // missing from the list does not count.
            if (!deviceInfo.IsConnected)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devdisconEvent:IsFulfilled [{LogText} ({this}) Event met, device found and is disconnected ({EventData.StringValue})]");
                return true;
            }
            else
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devdisconEvent:IsFulfilled [{LogText} ({this}) Event not met, device found but not disconnected ({EventData.StringValue})]");
                return false;
            }
        }
        /// <summary>
        /// Unlike the connected event, the trigger reports a device id, which is compared with the
        /// id of the device found by name.
        /// </summary>
        public bool WillTriggerCommand(string ContextId, string deviceId)
        {
            if (EventData.StringValue == "*")
            {
                // With "*" the device is looked up by id and may be null if it is no longer
                // listed; SetBuiltinVariables then publishes nothing.
                triggeringDevice = DeviceList.GetDevices()?.FirstOrDefault(x => x.Id == deviceId);
                if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devdisconEvent:IsFulfilled [{LogText} ({this}) Event met, device not checked since '*' is defined]");
                return true;
            }

            StreamDeckDeviceInfo deviceInfo = DeviceList.GetDevices()?.FirstOrDefault(x => x.Name == EventData.StringValue);
            if (deviceInfo == null) return false;

            if (deviceInfo.Id == deviceId)
            {
                // The device list must already show the device as disconnected for the trigger to
                // fire.
                if (!deviceInfo.IsConnected)
                {
                    triggeringDevice = deviceInfo;
                    if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devdisconEvent:IsFulfilled [{LogText} ({this}) Event met, device found and is disconnected ({EventData.StringValue})]");
                    return true;
                }
                else
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devdisconEvent:IsFulfilled [{LogText} ({this}) Event not met, device found but not disconnected ({EventData.StringValue})]");
                    return false;
                }
            }
            return false;
        }
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            string[] eventParts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (eventParts.Length == 2)
            {
                EventType = eEvent_Type.DeviceDisConnected;
                OriginalString = eventString;

                // Everything after the first colon, spaces included, is the device name compared
                // exactly.
                EventData.StringValue = eventParts[1];

                if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devdisconEvent:Parse [{LogText} Found event ({OriginalString})]");
                return true;
            }
            EventTools.Log(LogText, messages, "devdisconEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            return false;
        }
        public override void SetBuiltinVariables(string ContextId, string CommandId)
        {
            // Nothing is published until a trigger has recorded a device.
            if (triggeringDevice == null)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "devconEvent:SetBuiltinVariables [" + LogText + " No device found]");
                return;
            }

            if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devconEvent:SetBuiltinVariables [{LogText} ID=({triggeringDevice.Id}), Name=({triggeringDevice.Name}), Type=({triggeringDevice.Type}), Size=({triggeringDevice.Size})]");

            VariableController.AddReferenceVariable(CommandId, "e_devicename", triggeringDevice.Name);
            VariableController.AddReferenceVariable(CommandId, "e_deviceid", triggeringDevice.Id);
            VariableController.AddReferenceVariable(CommandId, "e_devicetype", triggeringDevice.Type.ToString());
            VariableController.AddReferenceVariable(CommandId, "e_devicesize", triggeringDevice.Size.ToString());
        }

    }
}
