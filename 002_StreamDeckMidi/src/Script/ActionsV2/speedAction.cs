using Jint;
using Midi;
using SharpHook.Native;
using StreamDeckLogger;
using StreamDeck_Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using static StreamDeckLogger.MyLogger;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Returns a speed value for the caller to apply. It may be a literal or an expression.
    /// </summary>
    class speedAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            int value = ValueInt;
            if (IsExpressionOrValueReference(ValueText, out string check, "value"))
            {
                // The last event's value is passed into the expression. Without event data, the
                // literal ValueInt is used.
                value = GetIntValueFromExpression(ContextId, check, scriptEvent?.lastEventData?.ValueInt ?? value);
            }
            if (ShouldILog) Log("speedAction:Execute [" + LogText + " Setting speed " + value + "]");

            // The speed is returned without any range limit.
            return new ActionReturn() { ReturnType = ActionReturn.eReturnType.Speed, Value = value };
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] paramParts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (paramParts.Length == 2)
            {
                ActionType = eAction_Type.Speed;

                if (int.TryParse(paramParts[1], out int value))
                {
                    Value = value;
                }
                else
                {
                    if (IsExpressionOrValueReference(paramParts[1], out string check, "value"))
                    {
                        ValueText = paramParts[1];
                    }
                    else
                    {
                        ActionTools.Log(LogText, messages, "speedAction:Parse", "Wrong speed reference in action {" + actionString + "}");
                        return false;
                    }
                }

                if (ShouldILog) Log("speedAction:Parse [" + LogText + " Found action {" + actionString + "}]");
                return true;
            }
            ActionTools.Log(LogText, messages, "speedAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }
    }
}
