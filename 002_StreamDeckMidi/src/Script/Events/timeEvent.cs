namespace StreamDeck_Midi.Script.Events {
    /// <summary>
    /// Time code event. It accepts any non-blank text and is always fulfilled when asked, so the
    /// caller decides when it fires.
    /// </summary>
    class timeEvent : IEvent {
        /* ------------------------------------------------------------------------------- */
        /* Interfaces to other classes                                                     */
        /* ------------------------------------------------------------------------------- */

        /* ------------------------------------------------------------------------------- */
        /* Interfaces with Script_Action_Event                                             */
        /* ------------------------------------------------------------------------------- */

        public override bool Parse(String ContextId, String commandString, String eventString, List<string> messages, Script_Config config) {
            // Blank text is rejected without adding a message.
            if (string.IsNullOrWhiteSpace(eventString)) {
                return false;
            }

            this.EventType = eEvent_Type.TimeCode;
            this.OriginalString = eventString;

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"timeEvent:Parse [{LogText} Found event ({eventString})]");
            return true;
        }

        internal bool IsFulfilled(string contextID) {
            return true;
        }

        /// <summary>
        /// This event is one time only. It will not respond to something being true
        /// </summary>
        public override bool IsSingleTriggerEvent { get { return true; } }
    }
}
