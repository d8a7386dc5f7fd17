using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System;
using System.Collections.Generic;
using BarRaider.SdTools;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Sets a level meter value from a literal int or from an expression.
    /// </summary>
    class vuAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            int val = this.ValueInt;

            if(IsExpressionOrValueReference(ValueText, out string valueText, "value"))
            {
                // The last event's integer value feeds the expression, falling back to the literal
                // ValueInt when there is no event data.
                val = GetIntValueFromExpression(ContextId, valueText, scriptEvent?.lastEventData?.ValueInt ?? val);                
            }

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"vuAction:Execute [{LogText} Setting VU level {val}]");

            return new ActionReturn() { ReturnType = ActionReturn.eReturnType.VU, Value = val };
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // Both ':' and ',' act as separators, and only the first one found is used, so "vu,5"
            // and "vu:5" both parse.
            string[] parts = actionString.Split(":,".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                this.ActionType = eAction_Type.VUValue;
                if (Int32.TryParse(parts[1], out int val))
                    this.Value = val;
                else
                {
                    if (IsExpressionOrValueReference(parts[1], out string valueText, "value"))
                        this.ValueText = parts[1];
                    else
                    {
                        ActionTools.Log(LogText, messages, "vuAction:Parse", "Wrong value definition in action {" + actionString + "}");
                        return false;
                    }
                }
            }
            else
            {
                ActionTools.Log(LogText, messages, "vuAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"vuAction:Parse [{LogText} Found action {{{actionString}}}]");

            return true;
        }
    }
}
