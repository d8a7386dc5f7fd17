using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Event bound to a single stored controller value per context; it tests that value against a
    /// threshold or an inclusive range.
    /// </summary>
    class vpotEvent : IButtonEvent
    {
        /// <summary>
        /// An upward transition fires only on the step that crosses the threshold, e.g. threshold
        /// 64 fires for 60 to 70 but not for 70 to 80; a downward transition mirrors this with the
        /// comparisons reversed.
        /// </summary>
        public bool WillTriggerCommand(string ContextId, int previousValue, int value)
        {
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
                // With no transition flag the check is an inclusive range from ValueInt to
                // HighValueInt, so equal bounds match exactly one value.
                if (value >= EventData.ValueInt && value <= EventData.HighValueInt)
                    return true;
            }
            return false;
        }

        public virtual bool IsFulfilled(string ContextId)
        {
            // No stored value for this context means nothing to compare, so the event is treated
            // as not fulfilled.
            ControllerValue controllerValue = ValueController.GetValue(ContextId);
            if (controllerValue != null)
            {
                return WillTriggerCommand(ContextId, controllerValue.PreviousValue, controllerValue.Value);
            }
            return false;
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            // Split limit 2 keeps any further colons inside the value part; an event string
            // without a value part yields one entry and is rejected.
            string[] commandTypePlusValues = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (commandTypePlusValues.Length == 2)
            {
                EventType = eEvent_Type.VPot;
                EventData.ActionType = eAction_Type.VpotValue;
                OriginalString = eventString;

                int channelInt, controlInt, valueInt;
                bool IsHigh;
                bool IsLow;
                string message;
                string strValue;
                bool isVariable;
                // The value limit 16383 is the largest 14-bit number, the range of a combined
                // high/low pair.
                EventTools.SplitEntry(commandTypePlusValues[1], 16383, out channelInt, out controlInt, out IsHigh, out IsLow, out strValue, out message, out isVariable);

                if (!string.IsNullOrEmpty(message))
                    messages.Add("Event " + eventString + " " + message);

                // The channel and control outputs of SplitEntry are stored as the low value and
                // the high value of the range that WillTriggerCommand checks.
                EventData.ValueInt = channelInt;
                EventData.HighValue = controlInt;
                EventData.IsTransitionDown = IsLow;
                EventData.IsTransitionUp = IsHigh;
                // A background script still parses the event successfully; only the log text
                // differs.
                if (IsBackgroundScript)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"vpotEvent:Parse [{LogText} Found event ({OriginalString}), but the event will not work since it is in a background script ({eventString})]");
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"vpotEvent:Parse [{LogText} Found event ({OriginalString})]");
                }
                return true;
            }
            else
            {
                EventTools.Log(LogText, messages, "vpotEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            }
            return false;
        }

        public void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            // This reads controllerValue.Value without a null check, unlike IsFulfilled, so a
            // stored value must exist for the context before this runs.
            ControllerValue controllerValue = ValueController.GetValue(ContextId);
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"vpotEvent:SetBuiltinVariables [{LogText} vpotvalue=({controllerValue.Value})]");
            // The same value is published under three variable names so scripts can use any of
            // them.
            VariableController.AddReferenceVariable(CommandId, "e_vpotvalue", controllerValue.Value);
            VariableController.AddReferenceVariable(CommandId, "e_value", controllerValue.Value);
            VariableController.AddReferenceVariable(CommandId, "e_vpot", controllerValue.Value);
        }
        
        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            ControllerValue controllerValue = ValueController.GetValue(ContextId);
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"vpotEvent:SetValueVariables [{LogText} value=({controllerValue.Value})]");
            VariableController.AddValueVariable(CommandId, VariableController.ValueValue, controllerValue.Value);
        }


        
    }
}
