using System;
using System.Collections.Generic;
using BarRaider.SdTools;

namespace StreamDeck_Midi.Script.EventsV2
{
    internal class selectedfromlistEvent : IEvent
    {
        public bool IsFulfilled(string ContextId)
        {
            return false;
        }
        public bool WillTriggerCommand(string ContextId,
                                       int index,
                                       string name,
                                       Script_Config config)
        {
            var ch = Characteristics_Value;
            if (ch == null)
                return false;

            if (ch.isMatchAll)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"selfromlistEvent:WillTriggerCommand [{LogText} match '*']");
                return true;
            }

            //Check accepted types
            bool IsNumeric =  (ch.lowValue is int || ch.lowValue is decimal) &&
                              (ch.highValue is int || ch.highValue is decimal) &&
                              !ch.isVariableReference;

            // The "use text" option forces name matching. In auto mode, numeric conditions use the
            // index and everything else uses the name. Otherwise the index is used.
            bool useIndex = !config.UseText && (config.UseAuto ? IsNumeric : true);

            bool isFulfilled;
            // In auto mode, a variable reference is type-unknown until it is resolved, so the
            // index is tried first and the name second.
            if (ch.isVariableReference && config.UseAuto)
            {
                isFulfilled = Are_Characteristics_Fulfilled(ch, null, index, transitionAllowed: false);
                if (!isFulfilled)
                {
                    isFulfilled = Are_Characteristics_Fulfilled(ch, null, name, transitionAllowed: false);
                }
            }
            else
            {
                // Index mode with a text condition can never match, so it returns false with a
                // warning instead of comparing.
                if (useIndex && !IsNumeric && !ch.isVariableReference)
                {
                    //Can not compare index with point in list
                    string cannotevaluatestring = $"Event {this.OriginalString} cannot be evaluated as numeric (listoptions say 'useindex')";
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"selfromlistEvent:WillTriggerCommand [{LogText} {cannotevaluatestring}]");
                    return false;
                }

                isFulfilled = useIndex ? Are_Characteristics_Fulfilled(ch, null, index, transitionAllowed: false) : Are_Characteristics_Fulfilled(ch, null, name, transitionAllowed: false);
            }

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
            {
                string mode = useIndex ? "index" : "name";
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"selfromlistEvent:WillTriggerCommand [{LogText} mode=({mode}) idx={index} name='{name}' ch=({Describe(ch)}) => {isFulfilled}]");
            }

            return isFulfilled;
        }

        private static string Describe(Event_characteristics ch)
        {
            //Debug helper to show characteristics to output in log
            if (ch == null) return "null";
            if (ch.isVariableReference) return $"@{ch.lowValue}";
            if (ch.isMatchAll) return "*";
            return ch.EventString;
        }

        //Compile event - validates and normalizes tokens
        public override bool Parse(string ContextId,
                                   string commandString,
                                   string eventString,
                                   List<string> messages,
                                   Script_Config config)
        {
            // The split limit of 2 keeps any further ':' inside the condition. For example,
            // "selectedfromlist:a:b" gives the condition "a:b".
            string[] eventStringArray = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (eventStringArray.Length != 2)
            {
                EventTools.Log(LogText,
                               messages,
                               "selfromlistEvent:Parse",
                               $"Wrong number of parameters in event {{{eventString}}}");
                return false;
            }

            //Set event type
            EventType = eEvent_Type.Selection;
            //Set action type
            EventData.ActionType = eAction_Type.Selection;
            OriginalString = eventString;

            //Validate tokens
            string parametersString = eventStringArray[1].Trim();
            Event_characteristics characteristics = Validate_Characteristics(parametersString,
                                                                              defaultHighValue: 100,
                                                                              transitionAllowed: false,
                                                                              intervalAllowed: true,
                                                                              mustBeNumeric: false);

            bool forceTextMatch = false;

            if (characteristics.isVariableReference)
            {
                if (string.IsNullOrEmpty(characteristics.message) == false)
                {
                    messages.Add($"Event {eventString} {characteristics.message}");
                    return false;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(characteristics.message) == false)
                {
                    messages.Add($"Event {eventString} {characteristics.message}");
                    return false;
                }

                // A value counts as numeric if either bound parsed as a number.
                bool isNumber = (characteristics.lowValue is int) || (characteristics.lowValue is decimal) ||
                                (characteristics.highValue is int) || (characteristics.highValue is decimal);

                if (!characteristics.isMatchAll &&
                    !characteristics.hasWildcard &&
                    !characteristics.isTransitionDown &&
                    !characteristics.isTransitionUp &&
                    !isNumber &&
                    !characteristics.isVariableReference)
                {
                    // A plain text condition is matched against the item name, which the
                    // index-only setting forbids.
                    forceTextMatch = true;
                }
            }

            if (forceTextMatch)
            {
                if (config.UseIndex)
                {
                    var message = $"Event {eventString} must be a numeric index because 'useindex' is set in the selection configuration";
                    EventTools.Log(LogText,
                                   messages,
                                   "selfromlistEvent:Parse",
                                   message);
                    return false;
                }
                // The untrimmed-quote text is stored as both bounds, overwriting any values set
                // during validation.
                characteristics.lowValue = parametersString;
                characteristics.highValue = parametersString;
            }
            Characteristics_Value = characteristics;
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"selfromlistEvent:Parse [{LogText} Found event ({OriginalString}) -> characteristics=({Describe(characteristics)})]");
            return true;
        }
        public void SetBuiltinVariables(string ContextId)
        {
            string index = VariableController.GetStringVariable(ContextId, "l_torrenia_selectedindex", null);
            string name = VariableController.GetStringVariable(ContextId, "l_torrenia_selectedname", null);
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"selfromlistEvent:SetBuiltinVariables [{LogText} index=({index}), name=({name})]");
            // The index is read back as a string variable and converted to an int for the event
            // variable.
            VariableController.AddReferenceVariable(CommandID, "e_selectedindex", Tools.GetInt(index));
            VariableController.AddReferenceVariable(CommandID, "e_selectedtext", name);
        }

        public override bool IsSingleTriggerEvent => true;
    }
}
