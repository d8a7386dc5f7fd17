using System.Collections.Generic;
using System.ComponentModel.Design;
using Midi;
using Midi.Messages;
using StreamDeck_Midi.Script;
using static StreamDeck_Midi.Script.EventsV2.EventTools;
using BarRaider.SdTools;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Press event: fires on any key press, with no parameters.
    /// </summary>
    internal class pressEvent: IButtonEvent
    {

        internal override bool IsFulfilled(string contextID, bool keyIsPressed, bool? dialIsRotated = null, uint? state = null)
        {
            // Rotation and dial state are ignored; only the pressed flag counts.
            return keyIsPressed;
        }


        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            EventType = eEvent_Type.Press;
            OriginalString = eventString;

            // A background script still parses successfully, and only a warning is logged that the
            // event will not work there.
            if(IsBackgroundScript)
            {
                if(StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"pressEvent:Parse [{LogText} Found event ({OriginalString}), but the event will not work since it is in a background script.]");
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"pressEvent:Parse [{LogText} Found event ({eventString})]");
            }
            return true;
        }

        /// <summary>
        /// The event fires once per press, not repeatedly.
        /// </summary>
        public override bool IsSingleTriggerEvent => true;
    }
}
