using System.Globalization;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Event that fires when a variable enters a value range, crosses a threshold, or equals a
    /// string.
    /// </summary>
    class variableEvent : IEvent
    {
        /* ------------------------------------------------------------------------------- */
        /* Interfaces to other classes                                                     */
        /* ------------------------------------------------------------------------------- */

        /* ------------------------------------------------------------------------------- */
        /* Interfaces with Script_Action_Event                                             */
        /* ------------------------------------------------------------------------------- */

        /// <summary>
        /// Read the event parameters - no check with actual filenames or variables
        /// </summary>
        /// <param name="eventString">The parameter list in this event</param>
        /// <returns>True if the event is valid. False if not</returns>
        public override bool Parse(string ContextId, string commandString, String eventString, List<string> messages, Script_Config config)
        {
            if (string.IsNullOrWhiteSpace(eventString))
            {
                return false;
            }

            EventType = eEvent_Type.Variable;

            // Variables with the "@e_" prefix are refused with a message, and false is returned at
            // the end of the method.
            if (eventString.StartsWith("@e_", StringComparison.InvariantCultureIgnoreCase))
            {
                string message = "Built-in variables cannot be used in events, event (" + eventString + ") is ignored";
                messages.Add(message);
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"variableEvent:Parse [{LogText} {message}]");
            }
            else
            {
                string[] list = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
                if (list.Length < 2)
                {
                    string message = $"Parameter missing in event '{eventString}' in the command '{commandString}'";
                    messages.Add(message);
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"variableEvent:Parse [{LogText} {message}]");
                    return false;
                }

                if (list.Length == 2)
                {
                    // '@' is not allowed in event names, and that is the only character not allowed in time events.
                    // Remove @ if it is present, and we do not check if it is fault anyway
                    string shortName = VariableController.ShortName(list[0]?.Trim().TrimStart('@'), true);
                    this.EventType = eEvent_Type.Variable;
                    // The parser matches the variable mode, so decimal values are parsed only when
                    // floating-point variables are on.
                    if (GlobalSettings.globalSettings.useFloatingPointVariables)
                    {
                        // Int32.MaxValue is the upper limit passed to the entry parser.
                        EventTools.SplitDecEntry(list[1], Int32.MaxValue, out decimal newValue, out decimal newHighValue, out bool newTransitionUp, out bool newTransitionDown, out string newStringValue, out string newError, out bool hasWildcard);
                        if (false == string.IsNullOrEmpty(newError)) { messages.Add("Event " + eventString + " " + newError); }

                        EventData.StringValue = newStringValue;
                        EventData.Value = newValue;
                        EventData.HighValue = newHighValue;
                        EventData.IsTransitionDown = newTransitionDown;
                        EventData.IsTransitionUp = newTransitionUp;
                        EventData.HasWildcard = hasWildcard;
                    }
                    else
                    {
                        EventTools.SplitEntry(list[1], Int32.MaxValue, out int newValue, out int newHighValue, out bool newTransitionUp, out bool newTransitionDown, out string newStringValue, out string newError, out bool hasWildcard);
                        if (false == string.IsNullOrEmpty(newError)) { messages.Add("Event " + eventString + " " + newError); }

                        EventData.StringValue = newStringValue;
                        EventData.Value = newValue;
                        EventData.HighValue = newHighValue;
                        EventData.IsTransitionDown = newTransitionDown;
                        EventData.IsTransitionUp = newTransitionUp;
                        EventData.HasWildcard = hasWildcard;
                    }
                    EventData.Variable = shortName;
                    OriginalString = eventString;
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableEvent:Parse [{LogText} Found event ({eventString})]");
                    return true;
                }
                {
                    string message = $"Wrong number of parameters in event '{eventString}' in the command ({commandString})";
                    messages.Add(message);
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"variableEvent:Parse [{LogText} {message}]");
                    return false;
                }
            }

            return false;
        }

        public bool IsFulfilled(string ContextId)
        {
            object valueObject = VariableController.GetVariable(ContextId, this.EventData.Variable, null);
            // An int value is checked against the inclusive integer range.
            if (valueObject is int number)
            {
                if (number >= EventData.ValueInt && number <= EventData.HighValueInt)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableEvent:IsFulfilled [{LogText} ({this}) Event match for variable ({this.EventData.Variable}), value({number})]");
                    return true;
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableEvent:IsFulfilled [{LogText} ({this}) Event not met for variable ({this.EventData.Variable}), Variable value({number}), Event value({EventData.Value}-{EventData.HighValue})]");
                }
            }
            else if (GlobalSettings.globalSettings.useFloatingPointVariables && valueObject is decimal numberDecimal)
            {
                if (numberDecimal >= EventData.ValueDecimal && numberDecimal <= EventData.HighValueDecimal)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableEvent:IsFulfilled [{LogText} ({this}) Event match for variable ({this.EventData.Variable}), value({numberDecimal})]");
                    return true;
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableEvent:IsFulfilled [{LogText} ({this}) Event not met for variable ({this.EventData.Variable}), Variable value({numberDecimal}), Event value({EventData.ValueDecimal}-{EventData.HighValueDecimal})]");
                }
            }
            else if (valueObject is string text)
            {
                // A wildcard matches any string; otherwise the comparison is exact and
                // case-sensitive, unlike WillTriggerCommand_String.
                if ((EventData.HasWildcard) || text == this.EventData.StringValue)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableEvent:IsFulfilled [{LogText} ({this}) Event match in variable ({this.EventData.Variable}), value({text})]");
                    return true;
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableEvent:IsFulfilled [{LogText} ({this}) Event not met for variable ({this.EventData.Variable}), Variable value({text}), Event value({EventData.StringValue})]");
                }
            }
            return false;
        }

        /// <summary>
        /// Check if a change in value will trigger this event
        /// Normally the variableEvent will only trigger on an increase in value, from outside the range to the inside of the range
        /// It can also trigger on a decrease, with a format like '@var<64:'
        /// </summary>
        /// <param name="ContextId"></param>
        /// <param name="shortName"></param>
        /// <param name="previousValue"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool WillTriggerCommand(string ContextId, string shortName, object previousValue, object value)
        {
            // Also repeated in each helper, because the helpers do not depend on this check.
            if (shortName != this.EventData.Variable)
            {
                return false;
            }

            // First check for an explicit type declaration?
            if (GlobalSettings.globalSettings.useTypedVariables)
            {
                VariableController.eVariableType eVarType = VariableController.GetVariableType(shortName);
                switch (eVarType)
                {
                    case VariableController.eVariableType.Local:
                    case VariableController.eVariableType.Global:
                        // Untyped Local and Global variables use the same rules as the untyped
                        // path below.
                        if (previousValue is int && value is int)
                        {
                            // Do int comparison
                            int previousInt = (int)previousValue;
                            int valueInt = (int)value;
                            return this.WillTriggerCommand_Int(ContextId, shortName, previousInt, valueInt);
                        }
                        if (GlobalSettings.globalSettings.useFloatingPointVariables && previousValue is decimal && value is decimal)
                        {
                            // Do decimal comparison
                            decimal previousFloat = (decimal)previousValue;
                            decimal valueFloat = (decimal)value;
                            return this.WillTriggerCommand_Decimal(ContextId, shortName, previousFloat, valueFloat);
                        }
                        if (previousValue is string previousText && value is string valueText)
                        {
                            // Do string comparison
                            return this.WillTriggerCommand_String(ContextId, shortName, valueText);
                        }
                        // If one is int and the other is decimal, convert both to decimal and do decimal comparison
                        if (previousValue != null && value != null && previousValue.GetType() != value.GetType() &&
                            this.IsNumber(previousValue) && this.IsNumber(value))
                        {
                            return this.WillTrigger_Number(ContextId, shortName, previousValue, value);
                        }
                        // Some operation may have changed the values to int to string or vice versa
                        // Always trigger, the event can handle the numbers as strings
                        if (previousValue != null && value != null &&
                           previousValue.GetType() != value.GetType() &&
                            (value is string || previousValue is string))
                        {
                            return true;
                        }

                        // Some other datatype? Must not happen, but...
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"variableEvent:WillTriggerCommand [{LogText} ({this}) Invalid type for variable ({shortName}), expected string or int, got {value?.GetType().Name}]");
                        return false;
                    
                    case VariableController.eVariableType.LocalInt:
                    case VariableController.eVariableType.GlobalInt:
                        // Do int comparison
                        return this.WillTriggerCommand_Int(ContextId, shortName, this.GetInt(previousValue), this.GetInt(value));
                    case VariableController.eVariableType.LocalDecimal:
                    case VariableController.eVariableType.GlobalDecimal:
                        // Do decimal comparison
                        return this.WillTriggerCommand_Decimal(ContextId, shortName, this.GetDecimal(previousValue), this.GetDecimal(value));
                    case VariableController.eVariableType.LocalString:
                    case VariableController.eVariableType.GlobalString:
                        // A null value becomes null here and never triggers.
                        return this.WillTriggerCommand_String(ContextId, shortName, value?.ToString());
                    default:
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"variableEvent:WillTriggerCommand [{LogText} ({this}) Unsupported variable type for variable ({shortName})]");
                        return false;
                }
            }

            // Standard behavior
            // First small optimization, if they are both int I do not have to try to convert them again!
            if (previousValue is int && value is int)
            {
                int previousInt = (int)previousValue;
                int valueInt = (int)value;
                return this.WillTriggerCommand_Int(ContextId, shortName, previousInt, valueInt);
            }
            else if (GlobalSettings.globalSettings.useFloatingPointVariables && previousValue is decimal && value is decimal)
            {
                // Do decimal comparison
                decimal previousFloat = (decimal)previousValue;
                decimal valueFloat = (decimal)value;
                return this.WillTriggerCommand_Decimal(ContextId, shortName, previousFloat, valueFloat);
            }
            else
            {
                if (previousValue is string previousText && value is string valueText)
                {
                    // Do string comparison
                    return WillTriggerCommand_String(ContextId, shortName, valueText);
                }
                // If one is int and the other is decimal, convert both to decimal and do decimal comparison
                if(previousValue != null && value != null && previousValue.GetType() != value.GetType() &&
                   IsNumber(previousValue) && IsNumber(value))
                {
                    return WillTrigger_Number(ContextId, shortName, previousValue, value);
                }
                // Some operation may have changed the values to int to string or vice versa
                // Always trigger, the event can handle the numbers as strings
                if (previousValue != null && value != null && 
                   previousValue.GetType() != value.GetType() &&
                    (value is string || previousValue is string))
                {
                    return true;
                }

                // Some other datatype? Must not happen, but...
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"variableEvent:WillTriggerCommand [{LogText} ({this}) Invalid type for variable ({shortName}), expected string or int, got {value?.GetType().Name}]");
                return false;
            }

        }

        private bool IsNumber(object value)
        {
            if(value == null)
            {
                return false;
            }
            if (value is int || value is decimal)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 for null or unparsable values, so callers cannot tell 0 from a failed parse.
        /// </summary>
        private int GetInt(object value)
        {
            if (value == null)
            {
                return 0;
            }
            if (value is int intValue)
            {
                return intValue;
            }
            if (int.TryParse(value.ToString(), out int intValue2))
            {
                return intValue2;
            }
            return 0;
        }

        private decimal GetDecimal(object value)
        {
            if (value == null)
            {
                return decimal.Zero;
            }
            if (value is decimal decimalValue)
            {
                return decimalValue;
            }
            // Invariant culture means '.' is the decimal separator whatever the system locale.
            if (decimal.TryParse(value.ToString(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out decimal decimalValue2))
            {
                return decimalValue2;
            }
            return decimal.Zero;
        }

        /// <summary>
        /// This is called when one of the numbers is an int and the other is a decimal
        /// It converts both to decimal and does decimal comparison
        /// </summary>
        private bool WillTrigger_Number(string ContextId, string shortName, object previousValue, object value) 
        {
            if (shortName != this.EventData.Variable)
            {
                return false;
            }

            // A variable can change from decimal to string to int, and the event can handle it as well
            // but if you try to convert non-numbers to decimal, it will fail, so:
            if (this.EventData.HasStringValue)
            {
                return false;
            }

            decimal previousNumber;
            decimal valueNumber;
            try
            {
                previousNumber = Convert.ToDecimal(previousValue, CultureInfo.InvariantCulture);
                valueNumber = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"variableEvent:WillTrigger_Number [{LogText} ({this}) Could not convert values to decimal for variable ({shortName})]");
                return false;
            }
            // "Up" fires only on crossing the value from below, for example 63 to 64 with value
            // 64; 64 to 65 does not fire.
            if (EventData.IsTransitionUp)
            {
                return previousNumber < EventData.ValueDecimal && 
                    valueNumber >= EventData.ValueDecimal;
            }
            else if (EventData.IsTransitionDown)
            {
                return previousNumber > EventData.ValueDecimal && 
                    valueNumber <= EventData.ValueDecimal;
            }
            // Without a transition flag, any change that lands inside the inclusive range fires,
            // even inside-to-inside.
            return valueNumber >= EventData.ValueDecimal && valueNumber <= EventData.HighValueDecimal;
        }

        private bool WillTriggerCommand_Int(string ContextId, string shortName, int previousValue, int value)
        {
            if (shortName != this.EventData.Variable)
            {
                return false;
            }

            // A variable can change from decimal to string to int, and the event can handle it as well
            // but if you try to convert non-numbers to decimal, it will fail, so:
            if (this.EventData.HasStringValue)
            {
                return false;
            }

            if (EventData.IsTransitionUp)
            {
                return previousValue < EventData.ValueInt && 
                    value >= EventData.ValueInt;
            }
            else if (EventData.IsTransitionDown)
            {
                return previousValue > EventData.ValueInt && 
                    value <= EventData.ValueInt;
            }
            // Inclusive range; for example, Value 10 and HighValue 20 fire for 10 through 20.
            return value >= EventData.ValueInt && value <= EventData.HighValueInt;
        }

        private bool WillTriggerCommand_Decimal(string ContextId, string shortName, decimal previousValue, decimal value)
        {
            if (shortName != this.EventData.Variable)
            {
                return false;
            }

            // A variable can change from decimal to string to int, and the event can handle it as well
            // but if you try to convert non-numbers to decimal, it will fail, so:
            if (this.EventData.HasStringValue)
            {
                return false;
            }

            if (EventData.IsTransitionUp)
            {
                return previousValue < EventData.ValueDecimal && 
                    value >= EventData.ValueDecimal;
            }
            else if (EventData.IsTransitionDown)
            {
                return previousValue > EventData.ValueDecimal && 
                    value <= EventData.ValueDecimal;
            }
            return value >= EventData.ValueDecimal && value <= EventData.HighValueDecimal;
        }

        private bool WillTriggerCommand_String(string ContextId, string shortName, string value)
        {
            if (shortName != this.EventData.Variable)
            {
                return false;
            }

            // String events need a string value or a wildcard; a purely numeric event ignores
            // string changes.
            if (false == this.EventData.HasStringValue && false == this.EventData.HasWildcard)
            {
                return false;
            }

            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            // Case-insensitive, unlike IsFulfilled, which compares exactly.
            return this.EventData.HasWildcard || 
                this.EventData.StringValue.ToLowerInvariant() == value?.ToLowerInvariant();
        }

    }
}
