using StreamDeck_Midi.Script;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Init has no parameters, so any text after the name is ignored and parsing always succeeds.
    /// </summary>
    internal class initEvent : IEvent
    {
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            EventType = eEvent_Type.Init;
            OriginalString = eventString;
            IsInitPlus = false;

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"initEvent:Parse [{LogText} Found event ({eventString})]");

            return true;
        }
        public override bool IsSingleTriggerEvent
        {
            get { return true; }
        }
    }
}
