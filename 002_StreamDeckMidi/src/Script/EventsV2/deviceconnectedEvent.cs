using BarRaider.SdTools;
using BarRaider.SdTools.Backend;

using System;
using System.Collections.Generic;
using System.Linq;


namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Event that fires when a control device whose name matches the pattern connects; the pattern
    /// is taken from everything after the first colon.
    /// </summary>
    internal class deviceconnectedEvent : IDialEvent
    {
        private StreamDeckDeviceInfo? triggeringDevice = null;
        public override bool IsFulfilled(string ContextId, bool isPressed, int tic, int tapX, int tapY)
        {
            // If the pattern is '*', just say "yes"
            if (Characteristics_Value.isMatchAll)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"devconEvent:IsFulfilled [{LogText} ({this}) Event met, device not checked since '*' is defined]");
                return true;
            }

            // A null list is treated as empty, so the event is then simply not met.
            var devices = DeviceList.GetDevices() ?? new List<StreamDeckDeviceInfo>();


            // Find ALL devices matching the pattern (name)
            var matching = devices.Where(d => Are_Characteristics_Fulfilled(Characteristics_Value, null, d?.Name ?? string.Empty, false, false)).ToList();


            if (matching.Count == 0)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"devconEvent:IsFulfilled [{LogText} ({this}) Event not met, no device matched pattern ({EventData.StringValue})]");
                return false;
            }


            // Success if ANY matching device is connected
            var connected = matching.Where(d => d.IsConnected).ToList();

            // A single connected match is enough, even when other devices with the same name are
            // disconnected.
            if (connected.Count > 0)
            {
                if (MyLogger.ShouldILog)
                {
                    string names = string.Join(", ", connected.Select(d => d.Name));
                    MyLogger.Log(TracingLevel.INFO, $"devconEvent:IsFulfilled [{LogText} ({this}) Event met, connected device(s): ({names})]");
                }
                return true;
            }


            if (MyLogger.ShouldILogLevel2)
            {
                string names = string.Join(", ", matching.Select(d => d.Name));
                MyLogger.Log(TracingLevel.INFO, $"devconEvent:IsFulfilled [{LogText} ({this}) Event not met, matching device(s) found but none connected ({names})]");
            }

            return false;
        }

        public bool WillTriggerCommand(string ContextId, StreamDeckDeviceInfo deviceInfo)
        {
            // Pattern '*' -> match anything, no device validation
            if (Characteristics_Value.isMatchAll)
            {
                // With '*', the incoming device info is stored as given, even if the device is not
                // in the device list.
                triggeringDevice = deviceInfo;
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"devconEvent:WillTriggerCommand [{LogText} ({this}) Event met, device not checked since '*' is defined]");
                return true;
            }

            // Pattern doesn't match this device
            bool result = Are_Characteristics_Fulfilled(Characteristics_Value, null, deviceInfo?.Name ?? string.Empty, false, false);
            if (!result) return false;

            // Just to know if deviceInfo is also registered in device list.
            var dev = DeviceList.GetDevices()?.Where(x => x.Name == deviceInfo.Name).OrderByDescending(x => x.IsConnected).FirstOrDefault() ?? null;
            if (dev == null) return false;

            if (dev.IsConnected)
            {
                // Matching device found and is connected.
                // Store the event device info for the getDevice API call.
                triggeringDevice = deviceInfo;

                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"devconEvent:WillTriggerCommand [{LogText} ({this}) Event met, device found and connected ({EventData.StringValue})]");
                return true;
            }

            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"devconEvent:WillTriggerCommand [{LogText} ({this}) Event not met, device found but not connected ({EventData.StringValue})]");
            return false;
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            string[] parts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 2)
            {
                EventType = eEvent_Type.DeviceConnected;
                OriginalString = eventString;
                EventData.StringValue = parts[1]?.Trim() ?? string.Empty;
                
                // Unlike the disconnect event, the fourth argument here is false.
                Characteristics_Value = Validate_Characteristics(EventData.StringValue, 1, false, false, false);
                if (!String.IsNullOrEmpty(Characteristics_Value.message))
                {
                    EventTools.Log(LogText, messages, "devconEvent:Parse", Characteristics_Value.message);
                    return false;
                }
                else
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"devconEvent:Parse [{LogText} Found event ({OriginalString})]");
                    return true;
                }
            }
            else
            {
                EventTools.Log(LogText, messages, "devconEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            }

            return false;
        }
        public override void SetBuiltinVariables(string ContextId, string CommandId)
        {

            // No triggering device has been stored yet, so no variables are set and earlier values
            // stay as they were.
            if(this.triggeringDevice == null)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"devconEvent:SetBuiltinVariables [{LogText} No device found]");
                return;
            }


            if(MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"devconEvent:SetBuiltinVariables [{LogText} ID=({triggeringDevice.Id}), Name=({triggeringDevice.Name}), Type=({triggeringDevice.Type}), Size=({triggeringDevice.Size})]");
            VariableController.AddReferenceVariable(CommandId, "e_devicename", triggeringDevice.Name);
            // A null Id is exposed as an empty string.
            VariableController.AddReferenceVariable(CommandId, "e_deviceid", triggeringDevice.Id ?? string.Empty);
            VariableController.AddReferenceVariable(CommandId, "e_devicetype", triggeringDevice.Type.ToString());
            VariableController.AddReferenceVariable(CommandId, "e_devicesize", triggeringDevice.Size.ToString());

        }
    }
}
