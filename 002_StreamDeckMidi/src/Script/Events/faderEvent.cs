namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// A fader event is fulfilled by the deck's own fader value for the context, not by MIDI input.
    /// Its values range over 0-16383.
    /// </summary>
    internal class faderEvent : IButtonEvent
    {
        public bool WillTriggerCommand(string ContextId, int previousValue, int value)
        {
            // A transition fires only when the value crosses the threshold between the previous
            // value and the current one. For example, with "> 100 >", a move from 90 to 120 fires,
            // but a move from 120 to 130 does not.
            if (this.EventData.IsTransitionUp)
            {
                if (previousValue < this.EventData.ValueInt && value >= this.EventData.ValueInt)
                    return true;
            }
            else if (this.EventData.IsTransitionDown)
            {
                if (previousValue > this.EventData.ValueInt && value <= this.EventData.ValueInt)
                    return true;
            }
            else if (value >= this.EventData.ValueInt && value <= this.EventData.HighValueInt)
                return true;

            return false;
        }

        public virtual bool IsFulfilled(string ContextId)
        {
            // With no stored value for the context, the event is never fulfilled.
            ControllerValue value = ValueController.GetValue(ContextId);
            if (value != null)
            {
                return WillTriggerCommand(ContextId, value.PreviousValue, value.Value);
            }
            else
                return false;
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            string[] p = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 2)
            {
                this.EventType = eEvent_Type.Fader;
                this.EventData.ActionType = eAction_Type.FaderValue;
                this.OriginalString = eventString;

                // A fader event takes a single parameter, split on the first ':'. The wildcard "*"
                // spans 0-16383.
                EventTools.SplitEntry(p[1], 16383, out int lowValue, out int highValue, out bool isTransitionUp, out bool isTransitionDown, out _, out string message, out _);

                // A parse error is reported but does not reject the event, which is still returned
                // as parsed with the defaults.
                if (!string.IsNullOrEmpty(message))
                    messages.Add("Event " + eventString + " " + message);

                this.EventData.ValueInt = lowValue;
                this.EventData.HighValue = highValue;
                this.EventData.IsTransitionDown = isTransitionDown;
                this.EventData.IsTransitionUp = isTransitionUp;

                // In a background script the event is still accepted, but it is only logged as not
                // working.
                if (IsBackgroundScript)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"faderEvent:Parse [{LogText} Found event ({OriginalString}), but the event will not work since it is in a background script.]");
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"faderEvent:Parse [{LogText} Found event ({OriginalString})]");
                }
                return true;
            }

            EventTools.Log(LogText, messages, "faderEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            return false;
        }

        public void SetBuiltinVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            // This assumes a stored value exists, because value is dereferenced without a null
            // check.
            ControllerValue value = ValueController.GetValue(ContextId);

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"faderEvent:SetBuiltinVariables [{LogText} fadervalue=({value.Value})]");
            // All three names hold the same fader value, so scripts can use any of them.
            VariableController.AddReferenceVariable(CommandId, "e_fadervalue", value.Value);
            VariableController.AddReferenceVariable(CommandId, "e_value", value.Value);
            VariableController.AddReferenceVariable(CommandId, "e_fader", value.Value);
        }

        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            ControllerValue value = ValueController.GetValue(ContextId);

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"faderEvent:SetValueVariables [{LogText} value=({value.Value})]");
            VariableController.AddValueVariable(CommandId, VariableController.ValueValue, value.Value);
        }
    }
}
