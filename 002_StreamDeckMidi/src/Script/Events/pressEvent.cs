using StreamDeckLogger;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Fires whenever the key is down; rotation and state are ignored.
    /// </summary>
    internal class pressEvent : IButtonEvent
    {
        internal override bool IsFulfilled(string contextID, bool keyIsPressed, bool? dialIsRotated = null, uint? state = null)
        {
            return keyIsPressed;
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            EventType = eEvent_Type.Press;
            OriginalString = eventString;
            // Background scripts still parse this event and return true, but only log a warning.
            if (IsBackgroundScript)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"pressEvent:Parse [{LogText} Found event ({OriginalString}), but the event will not work since it is in a background script.]");
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"pressEvent:Parse [{LogText} Found event ({eventString})]");
            }

            return true;
        }

        public override bool IsSingleTriggerEvent => true;
    }
}
