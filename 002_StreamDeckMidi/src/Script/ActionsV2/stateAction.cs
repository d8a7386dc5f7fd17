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
    /// Sets the button state to 0 or 1, to an expression result, or to a toggle.
    /// </summary>
    class stateAction : Script_Action, IAction
    {

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            // Background scripts have no button, so the state is left unchanged.
            if (IsBackgroundScript)
            {
                if (ShouldILogLevel2) Log("stateAction:Execute [" + LogText + " ignoring state action since script is run in background]");
                return null;
            }

            // The expression check comes first, so a ValueText reference takes priority over
            // State.
            eState state = State;
            if (IsExpressionOrValueReference(ValueText, out string check, "value"))
            {
                int res = GetIntValueFromExpression(ContextId, check, 0);
                if (ShouldILogLevel2) Log("stateAction:Execute [" + LogText + " setting state " + CurrentButtonState + "=>" + res + "]");
                // The expression result is returned without limiting it to 0 or 1.
                return new ActionReturn() { ReturnType = ActionReturn.eReturnType.State, Value = res };
            }
            else if (state == eState.On)
            {
                if (ShouldILogLevel2) Log("stateAction:Execute [" + LogText + " setting state " + CurrentButtonState + "=>1]");
                return new ActionReturn() { ReturnType = ActionReturn.eReturnType.State, Value = 1 };
            }
            else if (state == eState.Off)
            {
                if (ShouldILogLevel2) Log("stateAction:Execute [" + LogText + " setting state " + CurrentButtonState + "=>0]");
                return new ActionReturn() { ReturnType = ActionReturn.eReturnType.State, Value = 0 };
            }
            else
            {
                // The toggle branch returns the inverse of the current state: On gives 0 and Off
                // gives 1.
                int res = (CurrentButtonState == 0 ? 0 : 1);
                if (ShouldILogLevel2) Log("stateAction:Execute [" + LogText + "  setting state " + CurrentButtonState + "=>" + res + "]");
                return new ActionReturn() { ReturnType = ActionReturn.eReturnType.State, Value = res };
            }
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] paramParts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (paramParts.Length != 2)
            {
                ActionTools.Log(LogText, messages, "stateAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }

            ActionType = eAction_Type.State;
            if (int.TryParse(paramParts[1], out int state))
            {
                // Only 0 and 1 are accepted as literals. Other numbers are rejected rather than
                // treated as expressions.
                if (state != 0 && state != 1)
                {
                    ActionTools.Log(LogText, messages, "stateAction:Parse", "The state parameter in action {" + actionString + "} must be 0 or 1");
                    return false;
                }
                State = (state == 0 ? eState.Off : eState.On);
            }
            else if (TagReferenced("toggle", paramParts[1], true))
            {
                State = eState.Toggle;
            }
            else
            {
                if (IsExpressionOrValueReference(paramParts[1], out _, "value"))
                {
                    ValueText = paramParts[1];
                }
                else
                {
                    ActionTools.Log(LogText, messages, "stateAction:Parse", "Invalid parameter in action {" + actionString + "}");
                    return false;
                }
            }
            if (ShouldILog) Log("stateAction:Parse [" + LogText + " Found action {" + actionString + "}]");
            return true;
        }
    }
}
