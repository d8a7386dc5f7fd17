/*
 * Handles the vpot script event, which matches a rotary controller's value for a context. Parse
 * reads "vpot:<value spec>", with values up to 16383, into EventData as a single value, a range,
 * or an up or down threshold. IsFulfilled fetches the context's current and previous rotary values
 * from ValueController and hands them to WillTriggerCommand for the comparison.
 * SetBuiltinVariables and SetValueVariables publish the current value as command variables.
 */
using BarRaider.SdTools;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.Events
{
    class vpotEvent : IButtonEvent
    {
        /// <summary>
        /// Determines if the given rotary state is fulfilled the previous instance to now
        /// </summary>
        public bool WillTriggerCommand(string ContextId, int previousValue, int value)
        {
            // A transition fires only on the step that crosses the threshold. With ValueInt 8000,
            // going from 7990 to 8010 returns true, while 8010 to 8020 returns false because the
            // previous value was already at or above it.
            if (EventData.IsTransitionUp)
            {
                if (previousValue < EventData.ValueInt && value >= EventData.ValueInt)
                    return true;
            }
            else if (EventData.IsTransitionDown)
            {
                if (previousValue > EventData.ValueInt && value <= EventData.ValueInt)
                    return true;
            }
            else
            {
                // Without a transition, the current value must lie in the inclusive range: 100-200
                // accepts 100 and 200 but not 201.
                if (value >= EventData.ValueInt && value <= EventData.HighValueInt)
                    return true;
            }
            return false;
        }
        public virtual bool IsFulfilled(string ContextId)
        {
            // The current and previous values both come from this one ControllerValue, so a
            // transition is judged against the context's last two readings.
            ControllerValue cvalue = ValueController.GetValue(ContextId);
            // With no stored value for the context, the event counts as not fulfilled.
            if (cvalue is not null)
                return WillTriggerCommand(ContextId, cvalue.PreviousValue ,cvalue.Value);
            return false;
        }


        /// <summary>
        /// Parse the message and fill the event
        /// </summary>
        /// <param name="commandString">Command string</param>
        /// <param name="eventString">Event string</param>
        /// <param name="messages">List of messages to be shown to user</param>
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            // Splits at the first colon only, so any colons inside the value spec stay in
            // parts[1]. An empty spec such as "vpot:" leaves a single part and takes the failure
            // branch.
            string[] parts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                // Correct number of parameters
                EventType = eEvent_Type.VPot;
                EventData.ActionType = eAction_Type.VpotValue;
                OriginalString = eventString;

                int value;
                int highvalue;
                bool transitionUp;
                bool transitionDown;
                string message;
                string stringvalue;
                bool var;

                // 16383 is passed as the upper bound for the value spec. A non-empty message from
                // the split is reported, but it does not stop the parse from returning true.
                EventTools.SplitEntry(parts[1], 16383, out value, out highvalue, out transitionUp, out transitionDown, out stringvalue, out message, out var);
                if (!string.IsNullOrEmpty(message))
                    messages.Add($"Event {eventString} {message}");

                EventData.ValueInt = value;
                EventData.HighValue = highvalue;
                EventData.IsTransitionDown = transitionDown;
                EventData.IsTransitionUp = transitionUp;

                // Both branches only log; the event is still accepted when it sits in a background
                // script.
                if (IsBackgroundScript)
                {
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"vpotEvent:Parse [{LogText} Found event ({OriginalString}), but the event will not work since it is in a background script ({eventString})]");
                }
                else
                {
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"vpotEvent:Parse [{LogText} Found event ({OriginalString})]");
                }

                return true;
            }
            else
            {
                EventTools.Log(LogText, messages, "vpotEvent:Parse", $"Wrong number of parameters in event {{{eventString}}}");
                return false;
            }
        }

        public void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            ControllerValue cvalue = ValueController.GetValue(ContextId);
            if (MyLogger.ShouldILogLevel2)
                MyLogger.Log(TracingLevel.DEBUG, $"vpotEvent:SetBuiltinVariables [{LogText} vpotvalue=({cvalue.Value})]");
            // The same current value is published under three names, so scripts can refer to it by
            // any of them.
            VariableController.AddReferenceVariable(CommandId, "e_vpotvalue", cvalue.Value);
            VariableController.AddReferenceVariable(CommandId, "e_value", cvalue.Value);
            VariableController.AddReferenceVariable(CommandId, "e_vpot", cvalue.Value);
        }
        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            ControllerValue cvalue = ValueController.GetValue(ContextId);
            if (MyLogger.ShouldILogLevel2)
                MyLogger.Log(TracingLevel.DEBUG, $"vpotEvent:SetValueVariables [{LogText} value=({cvalue.Value})]");
            // Only the value is published here, as a vpot has no channel or control.
            VariableController.AddValueVariable(CommandId, VariableController.ValueValue, cvalue.Value);
        }
    }
}
