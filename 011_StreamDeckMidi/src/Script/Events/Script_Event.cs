/*
 * Holds one parsed script event: its type, the matched MIDI data in EventData, the text it was
 * parsed from, and the context and command it belongs to. ToString turns the type and data back
 * into a compact text form. For that, GetChannel, GetControl and GetValue each render one field as
 * a single number, a low-high range or a marker, and fall back to "null" when EventData is
 * missing.
 */
namespace StreamDeck_Midi.Script.Events
{
    public class Script_Event
    {
        public eEvent_Type EventType { get; set; }

        public int eventCounter {  get; set; }
        /// <summary>
        /// Starts at DateTime.MinValue so that any real receive time compares as later.
        /// </summary>
        public DateTime lastEventReceivedAt { get; set; } = DateTime.MinValue;
        public List<byte> Sysex { get; set; }

        /// <summary>
        /// Set once in the constructor; the private setter keeps it fixed for the object's life.
        /// </summary>
        public string ID { get; private set; }

        /// <summary>
        /// Starts non-null, so the "null" outputs of the helpers below only appear if it is later
        /// set to null.
        /// </summary>
        public Script_Action EventData { get; set; } = new Script_Action();
        public Script_Action lastEventData { get; set; } = new Script_Action();  

        public string OriginalString { get; set; }

        public bool IsInitPlus { get; set; }

        public bool IsBackgroundScript { get; set; }

        public string CommandID { get; set; }

        public string ContextID { get; set; }

        /// <summary>
        /// Prefix for log lines in the form "context:command"; a null part prints as empty.
        /// </summary>
        internal string LogText { get => ContextID + ":" + CommandID; }

        public Script_Event()
        {
            // The "N" format gives 32 hex digits without hyphens, so each instance gets its own
            // ID.
            ID = Guid.NewGuid().ToString("N");
        }

        public override string ToString()
        {
            // Any exception raised while formatting yields "Unknown", which differs in case from
            // the "unknown" returned for event types not listed below.
            try
            {
                switch (EventType)
                {
                    case eEvent_Type.CC:
                        return $"cc:{GetChannel()},{GetControl()},{GetValue()}";
                    case eEvent_Type.PC:
                        return $"pc:{GetChannel()},{GetControl()}";
                    case eEvent_Type.NoteOn:
                        return $"noteon:{GetChannel()},{GetControl()},{GetValue()}";
                    case eEvent_Type.NoteOff:
                        return $"noteoff:{GetChannel()},{GetControl()},{GetValue()}";
                    case eEvent_Type.State:
                        if (EventData != null)
                            return "state:" + Enum.GetName(typeof(eState), EventData.State);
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
                        return $"variable:{EventData?.Variable},{GetValue()}";
                    case eEvent_Type.NRPN:
                        return $"nrpn:{GetChannel()},{GetControl()},{GetValue()}";
                    case eEvent_Type.CP:
                        return $"cp:{GetChannel()},{GetValue()}";
                    case eEvent_Type.PB:
                        return $"pb:{GetChannel()},{GetValue()}";
                    case eEvent_Type.Sysex:
                        return $"sysex:" + EventData.Sysex;
                    case eEvent_Type.Fader:
                        return $"fader:{GetValue()}";
                     case eEvent_Type.VPot:
                        return $"vpot:{GetValue()}";
                    case eEvent_Type.Timer:
                        return $"timer:{EventData?.Variable},{GetValue()}";
                    case eEvent_Type.DeepLink:
                        // The as cast yields null when this instance is not a deeplinkEvent, so
                        // the three parts print empty instead of throwing.
                        deeplinkEvent dleevent = this as deeplinkEvent;
                        return $"deeplink:{dleevent?.Part1},{dleevent?.Part2},{dleevent?.Part3}";
                    case eEvent_Type.DeviceConnected:
                        return $"deviceconnected:{EventData?.StringValue}";
                    case eEvent_Type.DeviceDisConnected:
                        return $"devicedisconnected:{EventData?.StringValue}";
                    case eEvent_Type.Selection:
                        return $"selectedfromlist:{EventData?.StringValue}";
                    default:
                        return "unknown";
                }
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Prints a single channel when the low and high bounds match, otherwise "low-high";
        /// Channel 1 with HighChannel 4 gives "1-4". GetControl below follows the same rule.
        /// </summary>
        private object GetChannel()
        {
            if (EventData == null)
                return "null";
            return (EventData.Channel == EventData.HighChannel) ? $"{EventData.Channel}" : $"{EventData.Channel}-{EventData.HighChannel}";
        }
        private object GetControl()
        {
            if (EventData == null)
                return "null";
            return (EventData.Control == EventData.HighControl) ? $"{EventData.Control}" : $"{EventData.Control}-{EventData.HighControl}";
        }
        /// <summary>
        /// The checks run in order: a string value wins, then a downward transition printed as
        /// "&lt;v&lt;", then an upward one as "&gt;v&gt;", and only then the plain value or range.
        /// IsTransitionUp with Value 64 prints "&gt;64&gt;".
        /// </summary>
        private object GetValue()
        {
            if (EventData == null)
                return "null";
            if (EventData.HasStringValue)
                return $"'{EventData.StringValue}'";
            if (EventData.IsTransitionDown)
                return $"<{EventData.Value}<";
            if (EventData.IsTransitionUp)
                return $">{EventData.Value}>";
            // Equality is tested on the integer forms while Value and HighValue are what get
            // printed, so bounds 10 and 20 print "10-20".
            return (EventData.ValueInt == EventData.HighValueInt) ? $"{EventData.Value}" : $"{EventData.Value}-{EventData.HighValue}";
        }
    }
}
