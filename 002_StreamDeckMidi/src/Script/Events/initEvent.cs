namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// The start-up event. It takes no parameters, so any text after the keyword is ignored and
    /// parsing always succeeds.
    /// </summary>
    internal class initEvent: IEvent
    {
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            this.EventType = eEvent_Type.Init;
            this.OriginalString = eventString;
            this.IsInitPlus = false;

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"initEvent:Parse [{LogText} Found event ({eventString})]");
            return true;
        }

        /// <summary>
        /// The init event is a single-trigger event.
        /// </summary>
        public override bool IsSingleTriggerEvent { 
            get { return true; } 
        }
    }
}
