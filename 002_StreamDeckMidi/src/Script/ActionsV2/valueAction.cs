using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Action that sets a fader value, either a fixed integer or an expression worked out on each
    /// trigger.
    /// </summary>
    class valueAction : Script_Action, IAction
    {
        private bool WhilePressed = false;
        private bool HasDynamicValue = false;
        private string ValueExpression = string.Empty;
        /// <summary>
        /// A result built once for static values and then reused, so callers receive the same
        /// instance every time.
        /// </summary>
        private ActionReturn CachedStaticResult = null;

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            if (!HasDynamicValue)
            {
                // This builds the result if parsing did not, using ValueInt.
                if (CachedStaticResult == null)
                    CachedStaticResult = new ActionReturn { ReturnType = ActionReturn.eReturnType.Value, Value = ValueInt, ForWhilePressed = WhilePressed };

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"valueAction:Execute [{LogText} Setting value {ValueInt}, WhilePressed={WhilePressed}]");

                return CachedStaticResult;
            }

            // Evaluate expression for dynamic values
            int experetionValue = GetIntValueFromExpression(ContextId, ValueExpression, scriptEvent?.lastEventData?.ValueInt ?? ValueInt);
            
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"valueAction:Execute [{LogText} Setting value {experetionValue}, WhilePressed={WhilePressed}]");

            return new ActionReturn { ReturnType = ActionReturn.eReturnType.Value, Value = experetionValue, ForWhilePressed = WhilePressed };
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            var arrayCommand = actionString.Split(":".ToCharArray(), 2, System.StringSplitOptions.RemoveEmptyEntries);
            if (arrayCommand.Length == 2)
            {
                ActionType = eAction_Type.FaderValue;
                string paramString = arrayCommand[1].Trim();

                // A "p," prefix marks the value as applying only while pressed. It must be checked
                // before the integer parse, or "p,100" would fail.
                if (paramString.StartsWith("p,"))
                {
                    WhilePressed = true;
                    paramString = paramString.Substring(2).Trim();
                }
                
                // Plain integers take the static path, so a number is never treated as an
                // expression.
                if (int.TryParse(paramString, out int intValue))
                {
                    // Static integer value - cache immediately
                    Value = intValue;
                    HasDynamicValue = false;
                    ValueExpression = string.Empty;
                    CachedStaticResult = new ActionReturn { ReturnType = ActionReturn.eReturnType.Value, Value = intValue, ForWhilePressed = WhilePressed };
                }
                else if (IsExpressionOrValueReference(paramString, out string expression, "value"))
                {
                    // Dynamic expression or variable reference - evaluate in Execute
                    ValueText = paramString;
                    ValueExpression = expression;
                    HasDynamicValue = true;
                    // Any cache left from an earlier parse is cleared so that Execute evaluates
                    // again.
                    CachedStaticResult = null;
                }
                else
                {
                    ActionTools.Log(LogText, messages, "valueAction:Parse", $"Invalid parameter in action {{{actionString}}}");
                    return false;
                }

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"valueAction:Parse [{LogText} Found action {{{actionString}}}]");

                return true;
            }

            ActionTools.Log(LogText, messages, "valueAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
            return false;
        }
    }
}
