using System;
using System.Collections.Generic;
using System.Linq;
using Midi;
using BarRaider.SdTools;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script action that sets the minimum and maximum values, optionally only while pressed ("p"
    /// prefix). Background scripts skip it.
    /// </summary>
    internal class minmaxAction : Script_Action, IAction
    {
        #region Execution


        private bool WhilePressed = false;

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config,
                                    List<string> eventChain = null)
        {
            // Skipped in background scripts because the result concerns the key's display.
            if (IsBackgroundScript)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log("minmaxAction:Execute [" + LogText + " ignoring icon action since script is run in background]");

                return null;
            }

            int minValue = ValueInt;

            if (IsExpressionOrValueReference(ValueText, out string minExpression, "value"))
            {
                // Resolved values are clamped to 0..16383, the 14-bit MIDI range. For example,
                // 20000 becomes 16383. Literal values from Parse are not clamped.
                minValue = Tools.LimitToIntRange(GetIntValueFromExpression(ContextId, minExpression, scriptEvent?.lastEventData?.ValueInt ?? minValue), 0, 16383);
            }

            int maxValue = HighValueInt;

            if (IsExpressionOrValueReference(HighValueText, out string maxExpression, "value"))
            {
                // Uses the last event's HighValueInt as the expression input, falling back to the
                // current maximum.
                maxValue = Tools.LimitToIntRange(GetIntValueFromExpression(ContextId, maxExpression, scriptEvent?.lastEventData?.HighValueInt ?? maxValue), 0, 16383);
            }

            return new ActionReturn() { ReturnType = ActionReturn.eReturnType.MinMax, Value = minValue, HighValue=maxValue, ForWhilePressed = WhilePressed };
        }

        #endregion

        #region Parsing

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            try
            {
                string[] paramsArr = actionString.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                ActionType = eAction_Type.MinMax;

                if (paramsArr.Length==2)
                {
                    // Accepted forms: "min,max" or "p,min,max". Any other part count fails.
                    paramsArr = GetParts(paramsArr[1]);

                    if (paramsArr.Length==3)
                    {
                        string modifier = paramsArr[0].ToLowerInvariant().Trim();

                        if (modifier=="p")
                        {
                            WhilePressed = true;

                            List<string> paramsList = paramsArr.ToList();
                            paramsList.RemoveAt(0);
                            paramsArr = paramsList.ToArray();
                        }
                        else
                        {
                            ActionTools.Log(LogText, messages, "minmaxAction:Parse", "Cannot understand parameters in action {" + actionString + "}");
                            return false;
                        }
                    }

                    if (paramsArr.Length==2)
                    {
                        if (int.TryParse(paramsArr[0], out int min))
                        {
                            Value = min;
                            ValueText = String.Empty;
                        }
                        else
                        {
                            // A part that is neither an integer nor valid reference syntax makes
                            // Parse return false.
                            if (ValueReferencedSyntax(paramsArr[0], messages, actionString))
                            {
                                ValueText = paramsArr[0];
                            }
                            else
                            {
                                return false;
                            }
                        }

                        if (int.TryParse(paramsArr[1], out int max))
                        {
                            HighValue = max;
                            HighValueText = String.Empty;
                        }
                        else
                        {
                            if (ValueReferencedSyntax(paramsArr[1], messages, actionString))
                            {
                                HighValueText = paramsArr[1];
                            }
                            else
                            {
                                return false;
                            }
                        }

                        return true;
                    }

                    ActionTools.Log(LogText, messages, "minmaxAction:Parse", "Cannot understand parameters in action {" + actionString + "}");
                    return false;
                }

                ActionTools.Log(LogText, messages, "minmaxAction:Parse",
                                "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log($"minmaxAction:Parse [{LogText} Exception: {ex}]");
            }

            return false;
        }

        #endregion
    }
}
