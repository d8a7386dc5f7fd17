using BarRaider.SdTools;
using BarRaider.SdTools.Backend;

using System;
using System.Collections.Generic;
using System.Linq;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Event that fires when a control device whose name matches the pattern disconnects; the
    /// incoming event carries only an ID, so the name comes from the device list.
    /// </summary>
    internal class devicedisconnectedEvent : IDialEvent
    {
        private StreamDeckDeviceInfo? triggeringDevice = null;
        public override bool IsFulfilled(string ContextId, bool isPressed, int tic, int tapX, int tapY)
        {
            // If the pattern is '*', just say "yes"
            if (Characteristics_Value.isMatchAll)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"devdisconEvent:IsFulfilled [{LogText} ({this}) Event met, device not checked since '*' is defined]");
                return true;
            }

            var devices = DeviceList.GetDevices() ?? new List<StreamDeckDeviceInfo>();

            // Find ALL devices matching the pattern (name)
            var matching = devices.Where(d => Are_Characteristics_Fulfilled(Characteristics_Value, null, d?.Name ?? string.Empty, intervalAllowed: false)).ToList();


            if (matching.Count == 0)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"devdisconEvent:IsFulfilled [{LogText} ({this}) Event not met, no device matched pattern ({EventData.StringValue})]");
                return false;
            }


            // Success if ANY matching device is disconnected
            var disconnded = matching.Where(d => !d.IsConnected).ToList();

            // A single disconnected match is enough, even when another device with the same name
            // is still connected.
            if (disconnded.Count > 0)
            {
                if (MyLogger.ShouldILog)
                {
                    string names = string.Join(", ", disconnded.Select(d => d.Name));
                    MyLogger.Log(TracingLevel.INFO, $"devdisconEvent:IsFulfilled [{LogText} ({this}) Event met, disconnected device(s): ({names})]");
                }
                return true;
            }


            if (MyLogger.ShouldILogLevel2)
            {
                string names = string.Join(", ", matching.Select(d => d.Name));
                MyLogger.Log(TracingLevel.INFO, $"devdisconEvent:IsFulfilled [{LogText} ({this}) Event not met, matching device(s) found but all are connected ({names})]");
            }

            return false;
        }
        public bool WillTriggerCommand(string ContextId, string deviceId)
        {
            // Pattern '*' -> match anything, no device validation
            if (Characteristics_Value.isMatchAll)
            {
                // Under '*' the event is met even when the ID is unknown; triggeringDevice may
                // then be null and SetBuiltinVariables sets nothing.
                triggeringDevice = DeviceList.GetDevices()?.FirstOrDefault(x => x.Id == deviceId) ?? null;
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"devdisconEvent:WillTriggerCommand [{LogText} ({this}) Event met, device not checked since '*' is defined]");
                return true;
            }

            var devices = DeviceList.GetDevices() ?? new List<StreamDeckDeviceInfo>();

            // Find the device by ID
            var dev = devices.FirstOrDefault(x => x.Id == deviceId) ?? null;
            // The event has only an ID, so a device missing from the list cannot be name-checked
            // and never triggers.
            if (dev == null) return false;

            // Check the patten against the device name.
            bool result = Are_Characteristics_Fulfilled(Characteristics_Value, null, dev.Name ?? string.Empty, intervalAllowed: false);
            if (result == false) return false;

            // The list must already show the device as disconnected; if it still shows connected,
            // the event is not met.
            if(dev.IsConnected == false)
            {
                // Matching device found and is not connected.
                // Store the event device info for the getDevice API call.
                triggeringDevice = dev;

                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"devdisconEvent:WillTriggerCommand [{LogText} ({this}) Event met, device found and is disconnected ({dev.Name})]");
                return true;
            }

            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"devdisconEvent:WillTriggerCommand [{LogText} ({this}) Event not met, device found but still connected ({dev.Name})]");
            return false;
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            string[] parts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 2)
            {
                EventType = eEvent_Type.DeviceDisConnected;
                OriginalString = eventString;
                EventData.StringValue = parts[1]?.Trim() ?? string.Empty;
                
                Characteristics_Value = Validate_Characteristics(EventData.StringValue, 1, false, true, false);
                if (!String.IsNullOrEmpty(Characteristics_Value.message))
                {
                    EventTools.Log(LogText, messages, "devdisconEvent:Parse", Characteristics_Value.message);
                    return false;
                }
                else
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"devdisconEvent:Parse [{LogText} Found event ({OriginalString})]");
                    return true;
                }
            }
            else
            {
                EventTools.Log(LogText, messages, "devdisconEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            }

            return false;
        }
        public override void SetBuiltinVariables(string ContextId, string CommandId)
        {

            if (this.triggeringDevice == null)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"devdisconEvent:SetBuiltinVariables [{LogText} No device found]");
                return;
            }

            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"devdisconEvent:SetBuiltinVariables [{LogText} ID=({triggeringDevice.Id}), Name=({triggeringDevice.Name}), Type=({triggeringDevice.Type}), Size=({triggeringDevice.Size})]");
            VariableController.AddReferenceVariable(CommandId, "e_devicename", triggeringDevice.Name);
            // Unlike the connect event, Id is passed without an empty-string fallback.
            VariableController.AddReferenceVariable(CommandId, "e_deviceid", triggeringDevice.Id);
            VariableController.AddReferenceVariable(CommandId, "e_devicetype", triggeringDevice.Type.ToString());
            VariableController.AddReferenceVariable(CommandId, "e_devicesize", triggeringDevice.Size.ToString());

        }
    }
}
