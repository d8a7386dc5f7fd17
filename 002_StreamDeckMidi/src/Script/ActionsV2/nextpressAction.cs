using System;
using System.Collections.Generic;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using BarRaider.SdTools;
using Midi;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script action that sets the number used for the next press.
    /// </summary>
    internal class nextpressAction : Script_Action, IAction
    {
        #region Execution

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config,
                                    List<String> eventChain = null)
        {
            try
            {
                // The stored literal is offset by 2 before being returned. For example,
                // nextpress:5 yields 3. A value resolved from an expression gets no offset.
                int newValue = ValueInt - 2;

                if (IsExpressionOrValueReference(ValueText, out string expression, "value"))
                {
                    // The input value for the expression is fixed at 1, not taken from the last
                    // event.
                    newValue = GetIntValueFromExpression(ContextId, expression, 1);
                }

                if (MyLogger.ShouldILogLevel2) MyLogger.Log($"nextpressAction:Execute [{LogText} Setting Next Press '{Value}']");
                return new ActionReturn { ReturnType = ActionReturn.eReturnType.NextPress, Value = newValue };
            }
            catch (Exception ex)
            {
                MyLogger.Log($"nextpressAction:Execute [{LogText} Error setting Next Press: {ex.Message}]");
            }

            return null;
        }

        #endregion

        #region Parsing

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] paramsArr = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (paramsArr.Length == 2)
            {
                ActionType = eAction_Type.NextPress;
                if (int.TryParse(paramsArr[1], out int nextPress))
                {
                    Value = nextPress;
                    if (MyLogger.ShouldILog) MyLogger.Log($"nextpressAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }

                Value = 1;
                ActionTools.Log(LogText, messages, "nextpressAction:Parse",
                                "nextpress parameter in action {" + actionString + "} must be an integer");
                return false;
            }

            ActionTools.Log(LogText, messages, "nextpressAction:Parse",
                            "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }

        #endregion
    }
}
