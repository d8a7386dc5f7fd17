using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Base type for parsed script events; ToString rebuilds a readable event line from EventType
    /// and EventData.
    /// </summary>
    public class Script_Event
    {
        public eEvent_Type EventType { get; set; }
        public String ID { get; private set; }
        public String OriginalString { get; set; }
        public bool IsInitPlus { get; set; }
        public bool IsBackgroundScript { get; set; }
        public String CommandID { get; set; }
        public String ContextID { get; set; }
        
        internal string LogText { get { return ContextID + ":" + CommandID; } }
        public Script_Action EventData { get; set; } = new Script_Action();
        public int eventCounter { get; set; }

        public DateTime lastEventReceivedAt { get; set; } = DateTime.MinValue;
        public Script_Action lastEventData { get; set; } = new Script_Action();
        public List<byte> Sysex { get; set; }

        public Script_Event()
        {
            // Each event instance gets its own ID, so two events parsed from identical text still
            // have different IDs.
            ID = Guid.NewGuid().ToString("N");
        }

        public override string ToString()
        {
            // Any exception while formatting becomes "Unknown", so ToString never throws.
            try
            {
                switch (EventType)
                {
                    case eEvent_Type.CC:
                        return "cc:" + GetChannel() + "," + GetControl() + "," + GetValue();
                    case eEvent_Type.PC:
                        return "pc:" + GetChannel() + "," + GetControl();
                    case eEvent_Type.NoteOn:
                        return "noteon:" + GetChannel() + "," + GetControl() + "," + GetValue();
                    case eEvent_Type.NoteOff:
                        return "noteoff:" + GetChannel() + "," + GetControl() + "," + GetValue();
                    case eEvent_Type.State:
                        if (EventData != null) return "state:" + Enum.GetName(typeof(eState), EventData.State);
                        return "state:unknown";
                    case eEvent_Type.Init:
                        return "init";
                    case eEvent_Type.TimeCode:
                        return "timecode";
                    case eEvent_Type.Press:
                        return "press";
                    case eEvent_Type.Release:
                        return "release";
                    case eEvent_Type.Variable:
                        return "variable:" + EventData?.Variable + "," + GetValue();
                    case eEvent_Type.NRPN:
                        return "nrpn:" + GetChannel() + "," + GetControl() + "," + GetValue();
                    case eEvent_Type.CP:
                        return "cp:" + GetChannel() + "," + GetValue();
                    case eEvent_Type.PB:
                        return "pb:" + GetChannel() + "," + GetValue();
                    case eEvent_Type.Sysex:
                        // This case reads EventData without a null check, unlike Variable and
                        // Timer, so a null EventData ends in the catch block.
                        return "sysex:" + EventData.Sysex;
                    case eEvent_Type.Fader:
                        return "fader:" + GetValue();
                    case eEvent_Type.VPot:
                        return "vpot:" + GetValue();
                    case eEvent_Type.Timer:
                        return "timer:" + EventData?.Variable + "," + GetValue();
                    case eEvent_Type.DeepLink:
                        // If the instance is not a deeplinkEvent, devent is null and the three
                        // parts print as empty text.
                        deeplinkEvent devent = this as deeplinkEvent;
                        return "deeplink:" + devent?.Part1 + "," + devent?.Part2 + "," + devent?.Part3;
                    case eEvent_Type.DeviceConnected:
                        return "deviceconnected:" + EventData?.StringValue;
                    case eEvent_Type.DeviceDisConnected:
                        return "devicedisconnected:" + EventData?.StringValue;
                    case eEvent_Type.Selection:
                        return "selectedfromlist:" + EventData?.StringValue;
                    default:
                        return "unknown";
                }
            } catch
            {
                return "Unknown";
            }
        }

        private object GetChannel()
        {
            if (EventData == null) return "null";

            // A range whose ends are equal prints as one number, e.g. channel 3 to 3 gives "3" and
            // 3 to 5 gives "3-5".
            return EventData.Channel == EventData.HighChannel ? $"{EventData.Channel}" : $"{EventData.Channel}-{EventData.HighChannel}";
        }

        private object GetControl()
        {
            if (EventData == null) return "null";

            return EventData.Control == EventData.HighControl ? $"{EventData.Control}" : $"{EventData.Control}-{EventData.HighControl}";
        }
        private object GetValue()
        {
            if (EventData == null) return "null";

            // A string value takes priority over transition and range formatting.
            if (EventData.HasStringValue) return "'" + EventData.StringValue + "'";

            // Transition markers follow the script syntax: "<v<" for a downward crossing and ">v>"
            // for an upward one.
            if (EventData.IsTransitionDown) return $"<{EventData.Value}<";
            if (EventData.IsTransitionUp) return $">{EventData.Value}>";

            return EventData.ValueInt == EventData.HighValueInt ? $"{EventData.Value}" : $"{EventData.Value}-{EventData.HighValue}";
        }


    }
}
