using BarRaider.SdTools;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Event that fires on the rotary control's value, in the range 0 to 16383, taken from the last
    /// value recorded for the context.
    /// </summary>
    internal class vpotEvent : IButtonEvent
    {
        public bool WillTriggerCommand(string ContextId, int previousValue, int value)
        {
            // Both the previous and the current value are passed, so specs that depend on movement
            // can compare them.
            return Are_Characteristics_Fulfilled(Characteristics_Value, previousValue, value, true, true);
        }

        public virtual bool IsFulfilled(string ContextId)
        {
            ControllerValue last_value = ValueController.GetValue(ContextId);
            if (last_value != null)
            {
                // With no value recorded for the context yet, the event is not met.
                return WillTriggerCommand(ContextId, last_value.PreviousValue, last_value.Value);
            }
            return false;
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            var split_str = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (split_str.Length == 2)
            {
                EventType = eEvent_Type.VPot;
                EventData.ActionType = eAction_Type.VpotValue;
                OriginalString = eventString;
                // The 16383 upper bound fits a 14-bit controller value.
                Characteristics_Value = Validate_Characteristics(split_str[1], 16383, true, true, true);
                if (!string.IsNullOrEmpty(Characteristics_Value.message))
                {
                    messages.Add("Event " + eventString + " " + Characteristics_Value.message);
                    return false;
                }
                // A background script has no control attached, so the event is accepted but can
                // never fire, and only a warning is logged.
                if (IsBackgroundScript)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"vpotEvent:Parse [{LogText} Found event ({OriginalString}), but the event will not work since it is in a background script ({eventString})]");
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"vpotEvent:Parse [{LogText} Found event ({OriginalString})]");
                }
                return true;
            }
            EventTools.Log(LogText,messages, "vpotEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            return false;
        }

        public void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            // The value must already be recorded for this context. Unlike IsFulfilled, a null here
            // is not checked.
            ControllerValue last_value = ValueController.GetValue(ContextId);
            if(StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"vpotEvent:SetBuiltinVariables [{LogText} vpotvalue=({last_value.Value})]");

            // The same value is published under three names, so scripts can use any of them.
            VariableController.AddReferenceVariable(CommandId, "e_vpotvalue", last_value.Value);
            VariableController.AddReferenceVariable(CommandId, "e_value", last_value.Value );
            VariableController.AddReferenceVariable(CommandId, "e_vpot", last_value.Value );
        }

        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            ControllerValue last_value = ValueController.GetValue(ContextId);
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"vpotEvent:SetValueVariables [{LogText} value=({last_value.Value})]");

            VariableController.AddValueVariable(CommandId, VariableController.ValueValue, last_value.Value);
        }
    }
}
