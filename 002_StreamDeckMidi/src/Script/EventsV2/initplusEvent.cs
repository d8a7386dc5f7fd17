using StreamDeck_Midi.Script;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.EventsV2
{
    internal class initplusEvent : IEvent
    {
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            EventType = eEvent_Type.Init;
            OriginalString = eventString;
            // This shares the Init event type with initEvent; only the flag tells the two apart,
            // and it does not override IsSingleTriggerEvent.
            IsInitPlus = true;

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"initplusEvent:Parse [{LogText} Found event ({eventString})]");

            return true;
        }
    }
}
