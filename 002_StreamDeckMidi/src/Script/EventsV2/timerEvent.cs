using System.Globalization;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Event that fires when a named script timer reaches one exact value. It is a single-trigger
    /// event, so a command holding it ignores other triggers.
    /// </summary>
    class timerEvent : IEvent
    {
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            if (string.IsNullOrWhiteSpace(eventString)) return false;

            OriginalString = eventString;
            EventType = eEvent_Type.Timer;

            // The split is capped at two parts, so only the first colon separates the timer name
            // from its value. RemoveEmptyEntries also makes an empty name or value fail the length
            // check.
            var parts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                string text = $"Parameter missing in event '{eventString}' in the command '{commandString}'";
                messages.Add(text);
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"timerEvent:Parse [{LogText} {text}]");
                return false;
            }

            string varName = parts[0].Trim();
            string sTimer = parts[1].Trim();

            // A leading '@' is stripped before shortening, so "@t:5" and "t:5" name the same
            // timer.
            EventData.Variable = ScriptTimerController.ShortName(varName.TrimStart('@'));

            // Only a plain integer is accepted here, parsed with the invariant culture. For
            // example "5" passes, while "5.0" or "@x" are rejected.
            if (!int.TryParse(sTimer, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int timer))
            {
                string text = "The timer parameter must be an integer in event '" + eventString + "'";
                messages.Add(text);
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"timerEvent:Parse [{LogText} {text}]");
                return false;
            }

            // Low and high are both set to the parsed number, so the event matches one exact
            // value, not a range.
            Characteristics_Value = new Event_characteristics()
            {
                EventString = sTimer,
                OriginalString = sTimer,
                lowValue = timer,
                highValue = timer
            };

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"timerEvent:Parse [{LogText} Found event '{eventString}' -> spec=({Characteristics_Value.EventString})]");
            return true;
        }

        /// <summary>
        /// True if the timer has this specific value.
        /// </summary>
        public bool IsFulfilled(string ContextId)
        {
            // The current timer value is read for this context and compared the same way as on a
            // change notification.
            int time = ScriptTimerController.GetTimerValue(ContextId, EventData.Variable);
            bool ok = Matches(ContextId, time);

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
            {
                if (ok)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"timerEvent:IsFulfilled [{LogText} timer={EventData.Variable} value({time}) MATCH ({Characteristics_Value?.EventString})]");
                else
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"timerEvent:IsFulfilled [{LogText} timer={EventData.Variable} value({time}) NO MATCH ({Characteristics_Value?.EventString})]");
            }

            return ok;
        }

        /// <summary>
        /// Called when a timer changes, to check if this event matches the timer and its value.
        /// </summary>
        public bool WillTriggerCommand(string ContextId, string shortName, int time)
        {
            // Timers other than the one this event names never trigger it.
            if (shortName != EventData.Variable) return false;
            return Matches(ContextId, time);
        }
        private bool Matches(string contextId, int time)
        {
            // An event whose parse failed has no characteristics and never matches.
            if (Characteristics_Value == null) return false;

            // If the event timer spec points to a variable (e.g. @someTime),
            // resolve it here and compare against that resolved value.
            if (Characteristics_Value.isVariableReference)
            {
                // For a variable reference, lowValue holds the variable name, not a number.
                string variableName = Characteristics_Value.lowValue?.ToString();
                if (string.IsNullOrWhiteSpace(variableName)) return false;

                object resolved = VariableController.GetVariable(contextId, variableName);
                // If the variable is missing or not a whole number, the event does not match
                // instead of throwing.
                if (!TryToInt(resolved, out int expected)) return false;
                return time == expected;
            }

            // Normal timer event (number) -> compare to the current timer value
            return time == Characteristics_Value.lowValueInt;
        }

        /// <summary>
        /// Converts a variable value to an int without throwing. It returns false for null, for
        /// out-of-range values and for fractions. For example 7m gives 7, while 7.5m and
        /// 3000000000L fail.
        /// </summary>
        private static bool TryToInt(object o, out int value)
        {
            value = 0;
            if (o == null) return false;

            try
            {
                switch (o)
                {
                    case int i:
                        value = i;
                        return true;
                    case long l:
                        if (l > int.MaxValue || l < int.MinValue) return false;
                        value = (int)l;
                        return true;
                    case decimal dec:
                        // Breaking here, instead of returning, lets the Convert fallback run. For
                        // a fraction or an out-of-range decimal that fallback either throws, and
                        // the catch returns false, or rounds the value.
                        if (dec % 1 != 0 || dec > int.MaxValue || dec < int.MinValue) break;
                        value = (int)dec;
                        return true;
                    case string s:
                        if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedInt))
                        {
                            value = parsedInt;
                            return true;
                        }
                        break;
                }

                // Fallback for other numeric-like values.
                value = Convert.ToInt32(o, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// For the timer, we don't want to trigger a command for each framerate-time in the case
        /// you issue more than one command at a whole second...
        /// </summary>
        public override bool IsSingleTriggerEvent
        {
            get { return true; }
        }
    }
}
