/*
 * Sets a fader value from a script action. Parse reads the text after the first colon: an optional
 * "p," prefix sets WhilePressed, and the rest must be an integer or an expression or value
 * reference. Execute returns a Value result with either the integer or the evaluated expression,
 * plus the WhilePressed flag as ForWhilePressed.
 */
using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;
using Throttler;

namespace StreamDeck_Midi.Script.ActionsV2
{
    class valueAction : Script_Action, IAction
    {
        /// <summary>
        /// Set only by the "p," prefix in Parse; otherwise it stays false.
        /// </summary>
        private bool WhilePressed = false;

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null)
        {
            // ValueInt is the result whenever ValueText is not an expression or value reference.
            int value = ValueInt;

            // The expression extracted into dummy is evaluated against the last event's integer
            // value. If the event or its data is null, ValueInt is used instead.
            if (IsExpressionOrValueReference(ValueText, out string dummy, "value"))
                value = GetIntValueFromExpression(ContextId, dummy, scriptEvent?.lastEventData?.ValueInt ?? value);

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"valueAction:Execute [{LogText} Setting value {value}, WhilePressed={WhilePressed}]");
            return new ActionReturn()
            {
                ReturnType = ActionReturn.eReturnType.Value,
                Value = value,
                ForWhilePressed = WhilePressed
            };
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] parts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 2)
            {
                ActionType = eAction_Type.FaderValue;

                string ParamValue = parts[1].Trim();
                // For "p,100", WhilePressed becomes true and ParamValue becomes "100". The prefix
                // is case-sensitive and must come right after any leading whitespace.
                if (ParamValue.StartsWith("p,"))
                {
                    WhilePressed = true;
                    ParamValue = ParamValue.Substring(2).Trim();
                }

                // An integer such as "64" is stored in Value; anything else must be an expression
                // or value reference, kept in ValueText for Execute to evaluate.
                if (int.TryParse(ParamValue, out int faderValue))
                    Value = faderValue;
                else
                {
                    if (IsExpressionOrValueReference(ParamValue, out string dummy, "value"))
                        ValueText = ParamValue;
                    else
                    {
                        // Text that is neither an integer nor an expression or value reference
                        // fails here with a message.
                        ActionTools.Log(LogText, messages, "valueAction:Parse", "Invalid parameter in action {" + actionString + "}");
                        return false;
                    }
                }

                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"valueAction:Parse [{LogText} Found action {{{actionString}}}]");
                return true;
            }
            else
            {
                ActionTools.Log(LogText, messages, "valueAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
        }
    }
}
