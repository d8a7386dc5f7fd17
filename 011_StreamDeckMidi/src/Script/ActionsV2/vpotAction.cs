/*
 * Handles an action that sets a pot's value. Parse accepts exactly one colon and stores either a
 * literal integer in Value or a reference expression in ValueText. Execute obtains the value
 * through GetIntValue, passing 16383 as its second argument, and returns it as a Value
 * ActionReturn; it never returns null.
 */
using BarRaider.SdTools;
using BarRaider.SdTools.Wrappers;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using static StreamDeck_Midi.Script.ActionsV2.vpotAction;

namespace StreamDeck_Midi.Script.ActionsV2
{
    internal class vpotAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            int tmpValue = GetIntValue(ContextId, 16383);
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"vpotAction:Execute [{LogText} Setting value {tmpValue}]");
            return new ActionReturn()
            {
                ReturnType = ActionReturn.eReturnType.Value,
                Value = tmpValue
            };
        }
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // Without a split limit, a value containing a colon yields more than two parts and is
            // rejected.
            string[] parameters = actionString.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (parameters.Length == 2)
            {
                ActionType = eAction_Type.VpotValue;
                // A literal integer takes precedence; otherwise the text must pass the reference
                // syntax check, which may add its own messages.
                if (int.TryParse(parameters[1], out int tmpValue)) Value = tmpValue;
                else if (ValueReferencedSyntax(parameters[1], messages, actionString, false)) ValueText = parameters[1];
                else
                {
                    ActionTools.Log(LogText, messages, "vpotAction:Parse", $"Wrong value definition in action {{{actionString}}}");
                    return false;
                }
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"vpotAction:Parse [{LogText} Found action {{{actionString}}}]");
                return true;
            }
            else
            {
                ActionTools.Log(LogText, messages, "vpotAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
                return false;
            }
        }
    }
}
