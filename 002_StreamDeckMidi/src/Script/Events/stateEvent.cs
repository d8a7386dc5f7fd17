using StreamDeckLogger;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Fires when the action's two-state value equals the configured 0 or 1.
    /// </summary>
    internal class stateEvent : IEvent
    {
        internal bool IsFulfilled(string ContextId, uint? state)
        {
            // A null state never equals an int, so it never fires.
            if (state == EventData.ValueInt)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"stateEvent:IsFulfilled [{LogText} ({this}) Event match, state=({state})]");
                return true;
            }

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"stateEvent:IsFulfilled [{LogText} ({this}) Event not met, state=({state}), event=({EventData.Value})]");
            return false;
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            string[] commands = eventString.Split(":".ToCharArray(), 2, System.StringSplitOptions.RemoveEmptyEntries);
            if (commands.Length == 2)
            {
                EventType = eEvent_Type.State;
                OriginalString = eventString;

                // Only a plain integer 0 or 1 is accepted; any other number or text fails with the
                // same message.
                if (int.TryParse(commands[1], out int value))
                {
                    if (value == 0 || value == 1)
                    {
                        EventData.Value = value;
                        EventData.HighValue = value;

                        if (IsBackgroundScript)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"stateEvent:Parse [{LogText} Found event ({OriginalString}), but the event will not work since it is in a background script.]");
                        }
                        else
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"stateEvent:Parse [{LogText} Found event ({OriginalString})]");
                        }
                        return true;
                    }
                    else
                    {
                        EventTools.Log(LogText, messages, "stateEvent:Parse", "The State parameter in event {" + eventString + "} must be 0 or 1");
                        return false;
                    }
                }

                EventTools.Log(LogText, messages, "stateEvent:Parse", "The State parameter in event {" + eventString + "} must be 0 or 1");
                return false;
            }

            EventTools.Log(LogText, messages, "stateEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            return false;
        }
    }
}
