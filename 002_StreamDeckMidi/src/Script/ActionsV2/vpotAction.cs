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
    /// Sets a rotary knob's value from a literal or a resolved reference.
    /// </summary>
    class vpotAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            // 16383 is passed to GetIntValue along with the context.
            int val = GetIntValue(ContextId, 16383);

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"vpotAction:Execute [{LogText} Setting value {val}]");

            return new ActionReturn() { ReturnType = ActionReturn.eReturnType.Value, Value = val };
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // The split is not limited, so any extra ':' in the value gives more than two parts
            // and the action is rejected.
            string[] parts = actionString.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                this.ActionType = eAction_Type.VpotValue;
                if (Int32.TryParse(parts[1], out int val))
                    this.Value = val;
                else
                {
                    if (ValueReferencedSyntax(parts[1], messages, actionString, false))
                        this.ValueText = parts[1];
                    else
                    {
                        ActionTools.Log(LogText, messages, "vpotAction:Parse", "Wrong value definition in action {" + actionString + "}");
                        return false;
                    }
                }

                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"vpotAction:Parse [{LogText} Found action {{{actionString}}}]");

                return true;
            }
            else
            {
                ActionTools.Log(LogText, messages, "vpotAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
        }
    }
}
