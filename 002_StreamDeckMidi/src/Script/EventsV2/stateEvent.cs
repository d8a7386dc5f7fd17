namespace StreamDeck_Midi.Script.EventsV2
{
    class stateEvent : IEvent
    {
        internal bool IsFulfilled(string ContextId, uint? state)
        {
            if (state == null) return false;

            // A match-all covering 0..1 accepts every state, so it returns before the variable
            // lookup or range check.
            if (Characteristics_Value?.isMatchAll == true &&
                Characteristics_Value.lowValueDecimal == 0 &&
                Characteristics_Value.highValueDecimal == 1)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG,
                        $"{nameof(stateEvent)}:{nameof(IsFulfilled)} [{LogText} ({this}) match ANY state={state}]");
                return true;
            }

            bool isMatch;

            // A variable reference is read at check time, so a script can change the expected
            // state between events.
            if (Characteristics_Value?.isVariableReference == true)
            {
                // Variable-backed state (0/1)
                var varName = Characteristics_Value.lowValue?.ToString();
                object v = VariableController.GetVariable(ContextId, varName);

                // Values outside 0..1 or not convertible never match, so a variable holding 2
                // gives false, not a truncated 0.
                if (TryToInt01(v, out int value01))
                    isMatch = value01 == state;
                else
                    isMatch = false;
            }
            else
            {
                // The cast is safe for stored states of 0 or 1; values above int.MaxValue would
                // wrap negative.
                isMatch = Are_Characteristics_Fulfilled(Characteristics_Value, null, (int)state.Value, false, true);
            }

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
            {
                if (isMatch)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG,
                        $"{nameof(stateEvent)}:{nameof(IsFulfilled)} [{LogText} ({this}) Event match, state=({state})]");
                else
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG,
                        $"{nameof(stateEvent)}:{nameof(IsFulfilled)} [{LogText} ({this}) Event NOT met, state=({state}), expected=({Characteristics_Value?.EventString})]");
            }

            return isMatch;
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            string[] eventParts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (eventParts.Length != 2)
            {
                EventTools.Log(LogText, messages, $"{nameof(stateEvent)}:{nameof(Parse)}", "Wrong number of parameters in event {" + eventString + "}");
                return false;
            }

            EventType = eEvent_Type.State;
            OriginalString = eventString;

            string valueToken = eventParts[1].Trim();
            // Missing or empty tokens are not read as on or off here; anything other than 0, 1,
            // '*' or @var is rejected below.
            var parsed = Validate_Characteristics(valueToken, 1, false, false, false);

            if (parsed.isVariableReference)
            {
                // Allow @var
                Characteristics_Value = parsed;
            }
            else if (parsed.isMatchAll && parsed.lowValueDecimal == 0 && parsed.highValueDecimal == 1)
            {
                Characteristics_Value = parsed;
            }
            else if (string.IsNullOrEmpty(parsed.message) && !parsed.isMatchAll && !parsed.hasWildcard)
            {
                // A literal such as 2 passes the generic check but is refused, since state is only
                // 0 or 1.
                if (parsed.lowValueDecimal is < 0 or > 1)
                {
                    EventTools.Log(LogText, messages, $"{nameof(stateEvent)}:{nameof(Parse)}", "The State parameter in event {" + eventString + "} must be 0 or 1");
                    return false;
                }
                Characteristics_Value = parsed;
            }
            else
            {
                EventTools.Log(LogText, messages, $"{nameof(stateEvent)}:{nameof(Parse)}", "The State parameter in event {" + eventString + "} must be 0, 1, '*', or @variable");
                return false;
            }

            // Parsing still succeeds for background scripts; only a warning is logged.
            if (IsBackgroundScript)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"{nameof(stateEvent)}:{nameof(Parse)} [{LogText} Found event ({OriginalString}), but the event will not work since it is in a background script.]");
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"{nameof(stateEvent)}:{nameof(Parse)} [{LogText} Found event ({OriginalString}) -> characteristics=({Characteristics_Value.EventString})]");
            }

            return true;
        }

        /// <summary>
        /// Accepts int, uint, numeric strings, then anything Convert.ToInt32 handles; any throw or
        /// out-of-range result yields false with value 0.
        /// </summary>
        private static bool TryToInt01(object o, out int value)
        {
            value = 0;
            if (o == null) return false;

            try
            {
                if (o is int ii)
                {
                    if (ii is < 0 or > 1) return false;
                    value = ii;
                    return true;
                }

                if (o is uint uu)
                {
                    if (uu > 1) return false;
                    value = (int)uu;
                    return true;
                }

                if (o is string s && int.TryParse(s.Trim(), out int parsed))
                {
                    if (parsed is < 0 or > 1) return false;
                    value = parsed;
                    return true;
                }

                int converted = Convert.ToInt32(o);
                if (converted is < 0 or > 1) return false;
                value = converted;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
