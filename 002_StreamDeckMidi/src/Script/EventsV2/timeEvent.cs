namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Time trigger; any non-empty event text parses, and it is always fulfilled when checked.
    /// </summary>
    internal class timeEvent : IEvent
    {
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            if (string.IsNullOrWhiteSpace(eventString)) return false;

            EventType = eEvent_Type.TimeCode;
            OriginalString = eventString;

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"{nameof(timeEvent)}:{nameof(Parse)} [{LogText} Found event ({eventString})]");

            return true;
        }

        internal bool IsFulfilled(string contextID)
        {
            return true;
        }

        public override bool IsSingleTriggerEvent { get { return true; } }
    }
}
