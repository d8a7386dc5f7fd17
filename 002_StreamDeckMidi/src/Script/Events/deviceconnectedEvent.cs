using System;
using System.Collections.Generic;
using System.Linq;
using BarRaider.SdTools;
using BarRaider.SdTools.Backend;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Device-connected event: the definition is a device name, or "*" for any device.
    /// </summary>
    internal class deviceconnectedEvent : IDialEvent
    {
        #region Private Members
        private StreamDeckDeviceInfo triggeringDevice = null;
        #endregion
        public override bool IsFulfilled(string ContextId, bool isPressed, int tic, int tapX, int tapY)
        {
            // With "*" the event counts as met without looking at any device.
            if (EventData.StringValue == "*")
            {
                if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devconEvent:IsFulfilled [{LogText} ({this}) Event met, device not checked since '*' is defined]");
                return true;
            }

            // Devices are matched by name and the first match is used, so devices sharing a name
            // cannot be told apart.
            StreamDeckDeviceInfo deviceInfo = DeviceList.GetDevices()?.FirstOrDefault(x => x.Name == EventData.StringValue);
            if (deviceInfo == null)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devconEvent:IsFulfilled [{LogText} ({this}) Event not met, device not found ({EventData.StringValue})]");
                return false;
            }

            if (deviceInfo.IsConnected)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devconEvent:IsFulfilled [{LogText} ({this}) Event met, device found and connected ({EventData.StringValue})]");
                return true;
            }
            else
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devconEvent:IsFulfilled [{LogText} ({this}) Event not met, device found but not connected ({EventData.StringValue})]");
                return false;
            }
        }
        /// <summary>
        /// Fires only when the reported device has the configured name and the device list shows it
        /// as connected; with "*" any reported device fires.
        /// </summary>
        public bool WillTriggerCommand(string ContextId, StreamDeckDeviceInfo deviceInfo)
        {
            if (EventData.StringValue == "*")
            {
                // The reported device is kept so SetBuiltinVariables can publish its details after
                // the trigger.
                triggeringDevice = deviceInfo;
                if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devconEvent:WillTriggerCommand [{LogText} ({this}) Event met, device not checked since '*' is defined]");
                return true;
            }

            StreamDeckDeviceInfo sdDevice = DeviceList.GetDevices()?.Where(x => x.Name == EventData.StringValue).OrderByDescending(x => x.IsConnected).FirstOrDefault();
            if (sdDevice == null) return false;

            if (sdDevice.Name == deviceInfo.Name)
            {
                if (sdDevice.IsConnected)
                {
                    triggeringDevice = deviceInfo;
                    if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devconEvent:WillTriggerCommand [{LogText} ({this}) Event met, device found and connected ({EventData.StringValue})]");
                    return true;
                }
                else
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devconEvent:WillTriggerCommand [{LogText} ({this}) Event not met, device found but not connected ({EventData.StringValue})]");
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
                EventType = eEvent_Type.DeviceConnected;
                OriginalString = eventString;

                // Everything after the first colon, spaces included, is the device name compared
                // exactly.
                EventData.StringValue = eventParts[1];

                if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"devconEvent:Parse [{LogText} Found event ({OriginalString})]");
                return true;
            }
            EventTools.Log(LogText, messages, "devconEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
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
