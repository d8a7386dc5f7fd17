using BarRaider.SdTools;
using Midi.Messages;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Event that fires on the value of a named script variable, either as a state check or as a
    /// change between a previous and a current value.
    /// </summary>
    class variableEvent : IEvent, ITrigger1
    {
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            if (string.IsNullOrWhiteSpace(eventString)) return false;

            EventType = eEvent_Type.Variable;

            // Names starting with "@e_" are the per-command built-in variables set at execution
            // time, so they are rejected as event sources.
            if (eventString.StartsWith("@e_",StringComparison.InvariantCultureIgnoreCase))
            {
                string text = "Built-in variables cannot be used in events, event (" + eventString + ") is ignored";
                messages.Add(text);
                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"variableEvent:Parse [{LogText} {text}]");
                return false;
            }

            // At most two parts are produced, so the value spec may itself contain colons. An
            // empty name or spec fails the check below.
            var parts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                string text = $"Parameter missing in event '{eventString}' in the command '{commandString}'";
                messages.Add(text);
                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"variableEvent:Parse [{LogText} {text}]");
                return false;
            }

            if (parts.Length == 2)
            {
                // The name is shortened after the '@' is removed, so it compares equal to the
                // short name passed to WillTriggerCommand.
                string variableName = VariableController.ShortName(parts[0]?.Trim().TrimStart('@'), true);
                EventType = eEvent_Type.Variable;
                // int.MaxValue is the upper bound for the value spec. A non-empty message from
                // validation means the spec was rejected.
                Characteristics_Value = Validate_Characteristics(parts[1], int.MaxValue, true, true, false);
                if (!string.IsNullOrEmpty(Characteristics_Value.message))
                {
                    messages.Add("Event " + eventString + " " + Characteristics_Value.message);
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"variableEvent:Parse [{LogText} EventString validation failed: {Characteristics_Value.message}]");
                    return false;
                }
                // The variable and the original string are assigned only after validation
                // succeeds.
                EventData.Variable = variableName;
                OriginalString = eventString;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"variableEvent:Parse [{LogText} Found event ({eventString})]");

                return true;

            }

            // This is reached only if the split returns more than two parts, which the count limit
            // of 2 rules out.
            string text2 = $"Wrong number of parameters in event '{eventString}' in the command ({commandString})";
            messages.Add(text2);
            StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"variableEvent:Parse [{LogText} {text2}]");
            return false;
        }

        public bool IsFulfilled(string ContextId)
        {
            object value = VariableController.GetVariable(ContextId, EventData.Variable);
            // With no previous value passed in, a transition spec is judged on the current value
            // alone.
            bool ok = Are_Characteristics_Fulfilled(Characteristics_Value, null, value, true, true);
            if(StreamDeckLogger.MyLogger.ShouldILogLevel2)
            {
                if (ok) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"variableEvent:IsFulfilled [{LogText} ({this}) Event match for variable ({EventData.Variable}), value({value})]");
                else StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"variableEvent:IsFulfilled [{LogText} ({this}) Event not met for variable ({EventData.Variable}), value({value}), characteristics({Characteristics_Value?.EventString})]");
            }
            return ok;
        }

        public bool WillTriggerCommand(string ContextId, string shortName, object previousValue, object value)
        {
            // Changes to other variables never trigger this event.
            if (shortName != EventData.Variable) return false;
            bool result = Are_Characteristics_Fulfilled(Characteristics_Value, previousValue, value, true, true);
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
            {
                if (result) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"variableEvent:WillTriggerCommand [{LogText} ({this}) Triggered for variable ({shortName}), prev({previousValue}), curr({value}), characteristics({Characteristics_Value})]");
                else StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"variableEvent:WillTriggerCommand [{LogText} ({this}) Not triggered for variable ({shortName}), prev({previousValue}), curr({value}), characteristics({Characteristics_Value})]");
            }
            return result;
        }
    }
}
