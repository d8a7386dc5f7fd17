using Midi;
using System.Runtime.InteropServices;
using SharpHook.Native;
using StreamDeckLogger;
using StreamDeck_Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using static StreamDeckLogger.MyLogger;
using System.Collections.Generic;
using System.Linq;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Step commands
    /// </summary>
    class stepAction : Script_Action, IAction
    {
        /// <summary>
        /// WhilePressed is set by a "p" anywhere in the operation. SetValue is set when a value or
        /// expression follows the operation.
        /// </summary>
        private bool WhilePressed = false;
        private bool SetValue = false;

        private List<string> validFirstArguments = new List<string>() { "f", "s", "v", "q", "u" };

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            if (IsBackgroundScript)
            {
                if (ShouldILogLevel2) Log("stepAction:Execute [" + LogText + " ignoring step action since script is run in background]");
                return null;
            }

            // Without a value parameter, the step uses the literal Value, which stays at its
            // default when none was parsed.
            int value = ValueInt;
            // Expression?
            if (SetValue)
            {
                if (IsExpressionOrValueReference(ValueText, out string check, "value"))
                {
                    // Expression results are clamped to 0..16383, the 14-bit MIDI range. Literal
                    // values are not clamped.
                    value = Tools.LimitToIntRange(GetIntValueFromExpression(ContextId, check, scriptEvent?.lastEventData?.ValueInt ?? value), 0, 16383);
                }
            }

            // The operation letter goes back in Text for the caller to interpret.
            return new ActionReturn() { ReturnType = ActionReturn.eReturnType.Step, Value = value, Text = StringValue, SetSize = SetValue, ForWhilePressed = WhilePressed };
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // There is no split limit, so text after a second ":" is dropped.
            string[] paramParts = actionString.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (paramParts.Length < 2)
            {
                ActionTools.Log(LogText, messages, "stepAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }

            // Still 1 or 2 parameters.
            ActionType = eAction_Type.Step;
            paramParts = GetParts(paramParts[1]);
            if (paramParts.Length > 2)
            {
                ActionTools.Log(LogText, messages, "stepAction:Parse", "Too many parameters in action {" + actionString + "}");
                return false;
            }

            if (paramParts.Length >= 1)
            {
                string temp = paramParts[0].ToLowerInvariant().Trim();
                // Every "p" is removed, so "pf" and "fp" both become "f".
                if (temp.Contains("p"))
                {
                    WhilePressed = true;
                    temp = temp.Replace("p", "");
                }

                // After removing "p", the operation must be exactly f, s, v, q or u.
                if (!validFirstArguments.Contains(temp))
                {
                    ActionTools.Log(LogText, messages, "stepAction:Parse", "Unknown parameter in action {" + actionString + "}");
                    return false;
                }
                StringValue = temp;

                // Remove first "parameter", the operation, so that only value or expression should remain.
                List<string> parts = paramParts.ToList();
                parts.RemoveAt(0);
                paramParts = parts.ToArray();
                if (paramParts.Length == 1)
                {
                    // Can parameter be parsed to an integer?
                    if (int.TryParse(paramParts[0], out int value))
                    {
                        Value = value;
                    }
                    else
                    {
                        if (IsExpressionOrValueReference(paramParts[0].Trim(), out _, "value"))
                        {
                            ValueText = paramParts[0];
                        }
                        else
                        {
                            ActionTools.Log(LogText, messages, "stepAction:Parse", "Cannot understand the parameters in action {" + actionString + "}");
                            return false;
                        }
                    }
                    SetValue = true;
                }
                if (ShouldILog) Log("stepAction:Parse [" + LogText + " Found action {" + actionString + "}]");
                return true;
            }
            ActionTools.Log(LogText, messages, "stepAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }
    }
}
