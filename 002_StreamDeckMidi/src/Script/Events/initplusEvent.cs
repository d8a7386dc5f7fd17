namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// The "init+" event shares the Init type and differs only by IsInitPlus. Unlike initEvent, it
    /// does not override IsSingleTriggerEvent, so the value stays false.
    /// </summary>
    internal class initplusEvent: IEvent
    {
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            this.EventType = eEvent_Type.Init;
            this.OriginalString = eventString;
            this.IsInitPlus = true;

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"initplusEvent:Parse [{LogText} Found event ({eventString})]");
            return true;
        }
    }
}
