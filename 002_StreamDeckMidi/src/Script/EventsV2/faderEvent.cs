using System;
using System.Collections.Generic;
using static StreamDeck_Midi.Script.ScriptController;
using StreamDeck_Midi.Script.EventsV2;
using OSC;



namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Fader value event. Its condition is checked against both the previous and the current fader
    /// value, so transition conditions like "&gt;40" can fire on a crossing.
    /// </summary>
    internal class faderEvent : IButtonEvent
    {
        public bool WillTriggerCommand(string ContextId, int previousValue, int value)
        {
            // The two true flags are passed straight to the shared characteristics check; their
            // meaning is defined there.
            return Are_Characteristics_Fulfilled(this.Characteristics_Value, previousValue, value, true, true);
        }
        public virtual bool IsFulfilled(string ContextId)
        {
            // Without a stored value for this context the event never fires.
            var x = ValueController.GetValue(ContextId);
            if (x != null)
            {
                return WillTriggerCommand(ContextId, x.PreviousValue, x.Value);
            }
            return false;
        }

        /// <summary>
        /// Expects "fader:&lt;condition&gt;". The condition may be a wildcard, number, interval or
        /// transition within a default range of up to 16383.
        /// </summary>
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            var cp = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (cp.Length == 2)
            {
                EventType = eEvent_Type.Fader;
                EventData.ActionType = eAction_Type.FaderValue;
                OriginalString = eventString;

                Characteristics_Value = Validate_Characteristics(cp[1], 16383, true, true, true);



                if (!string.IsNullOrEmpty(Characteristics_Value.message))
                {
                    messages.Add("Event " + eventString + " " + Characteristics_Value.message);
                    return false;
                }

                // A background script has no fader, so parsing still succeeds and only a warning
                // is logged.
                if (IsBackgroundScript)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN,
                        $"faderEvent:Parse [{LogText} Found event ({OriginalString}), but the event will not work since it is in a background script.]");
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"faderEvent:Parse [{LogText} Found event ({OriginalString})]");

                }
                return true;
            }
            else
            {
                EventTools.Log(this.LogText, messages, "faderEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
                return false;
            }
        }
        /// <summary>
        /// Three variable names hold the same value, so scripts can use any of them. Unlike
        /// IsFulfilled, this assumes a stored value exists for the context.
        /// </summary>
        public void SetBuiltinVariables(String ContextId, String CommandId, String MidiIn, String MidiOut, Script_Config config)
        {
            var v = ValueController.GetValue(ContextId);
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"faderEvent:SetBuiltinVariables [{LogText} fadervalue=({v.Value})]");

            VariableController.AddReferenceVariable(CommandId, "e_fadervalue", v.Value);
            VariableController.AddReferenceVariable(CommandId, "e_value", v.Value);
            VariableController.AddReferenceVariable(CommandId, "e_fader", v.Value);
        }
        public override void SetValueVariables(String ContextId, String CommandId, String MidiIn, String MidiOut, Script_Config config)
        {
            var v = ValueController.GetValue(ContextId);
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"faderEvent:SetValueVariables [{LogText} value=({v.Value})]");

            VariableController.AddValueVariable(CommandId, VariableController.ValueValue, v.Value);
        }
    }
}
