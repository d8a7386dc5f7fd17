namespace StreamDeck_Midi.Script.EventsV2 {
    /// <summary>
    /// Decides whether a variable change should run the command.
    /// </summary>
    internal interface ITrigger1 {
        /// <summary>
        /// Both old and new values are given so that unchanged values can be ignored.
        /// </summary>
        bool WillTriggerCommand(string ContextId, string shortName, object previousValue, object value);
    }
}
