namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Event that fires when the named timer reaches an exact integer value.
    /// </summary>
    class timerEvent : IEvent
    {
        /* ------------------------------------------------------------------------------- */
        /* Interfaces to other classes                                                     */
        /* ------------------------------------------------------------------------------- */

        /* ------------------------------------------------------------------------------- */
        /* Interfaces with Script_Action_Event                                             */
        /* ------------------------------------------------------------------------------- */

        public override bool Parse(String ContextId, String commandString, String eventString, List<string> messages, Script_Config config)
        {
            if (string.IsNullOrWhiteSpace(eventString))
            {
                return false;
            }

            // The limit of 2 keeps later colons in the value part, where int.TryParse then rejects
            // them.
            string[] list = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (list.Length < 2)
            {
                string message = $"Parameter missing in event '{eventString}' in the command '{commandString}'";
                messages.Add(message);
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"timerEvent:Parse [{LogText} {message}]");
                return false;
            }

            if (list.Length == 2)
            {
                // '@' is not allowed in timer names, and that is the only character not allowed in time events.
                // Remove @ if it is present, and we do not check if it is fault anyway
                string shortName = ScriptTimerController.ShortName(list[0]?.Trim().TrimStart('@'));
                this.EventType = eEvent_Type.Timer;
                if (int.TryParse(list[1], out int time))
                {
                    EventData.StringValue = string.Empty;
                    // Value and HighValue are equal, so the event is an exact match and never a
                    // range.
                    EventData.Value = time;
                    EventData.HighValue = time;
                    EventData.IsTransitionDown = false;
                    EventData.IsTransitionUp = false;
                    EventData.Variable = shortName;
                    OriginalString = eventString;
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"timerEvent:Parse [{LogText} Found event '{eventString}']");
                    return true;
                }
                else
                {
                    string message = $"The timer parameter must be an integer in event '{eventString}' in the command '{commandString}'";
                    messages.Add(message);
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"timerEvent:Parse [{LogText} {message}]");
                    return false;
                }
            }
            {
                string message = $"Wrong number of parameters in event '{eventString}' in the command '{commandString}'";
                messages.Add(message);
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"timerEvent:Parse [{LogText} {message}]");
                return false;
            }
        }

        public bool IsFulfilled(string ContextId)
        {
            int eventValue = ScriptTimerController.GetTimerValue(ContextId, this.EventData.Variable, null);
            // Equality only: a timer that skips over the value never matches.
            if (eventValue == EventData.ValueInt)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"timerEvent:IsFulfilled [{LogText} ({this}) Event match for timer ({this.EventData.Variable}), value({eventValue}).]");
                return true;
            }
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"timerEvent:IsFulfilled [{LogText} ({this}) Event not met for timer ({this.EventData.Variable}), Variable value({eventValue}), Event value({EventData.Value})]");
            return false;
        }

        public bool WillTriggerCommand(string ContextId, string shortName, int time)
        {
            if (shortName != this.EventData.Variable)
            {
                return false;
            }

            return time == EventData.ValueInt;
        }


        /// <summary>
        /// This event is one time only. It will not respond to something being true
        /// </summary>
        public override bool IsSingleTriggerEvent { get { return true; } }
    }
}
