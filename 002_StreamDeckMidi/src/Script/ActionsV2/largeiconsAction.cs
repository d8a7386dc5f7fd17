using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script action that switches large icons on, off or toggles them. A fixed boolean is stored
    /// at parse time; otherwise ValueText holds "toggle" or a value reference resolved on each run.
    /// </summary>
    internal class largeiconsAction : Script_Action, IAction
    {
        #region Execution

        /// <summary>
        /// Tracks only states set by this instance, so a toggle flips what this action last set,
        /// starting from false.
        /// </summary>
        private bool currentState;

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config,
                                    List<String> eventChain = null)
        {
            ActionReturn ret = new();

            // Empty ValueText means Parse found a literal boolean, so the stored BoolValue is
            // returned without resolving anything.
            if (String.IsNullOrWhiteSpace(ValueText))
            {
                ret.ReturnType = ActionReturn.eReturnType.LargeIcons;
                ret.BoolValue = BoolValue;
                if (MyLogger.ShouldILogLevel2) MyLogger.Log($"largeiconsAction:Execute [{LogText} show large icons: {ret.BoolValue}]");

                return ret;
            }

            bool? brightnessNull = null;

            if (TagReferenced("toggle", ValueText))
            {
                brightnessNull = !currentState;
            }
            else
            {
                // lastEventData may be null here, so it is guarded with "?." like the other actions.
                string brightnessText = ReplaceReferences(ContextId, ValueText, this, scriptEvent.lastEventData?.Value);

                // A null result means the resolved text is neither true nor false; execution then
                // falls through and returns null.
                brightnessNull = Tools.StrToBoolOrNull(brightnessText);
            }

            if (brightnessNull.HasValue)
            {
                ret.ReturnType = ActionReturn.eReturnType.LargeIcons;
                ret.BoolValue = brightnessNull.Value;
                if (MyLogger.ShouldILogLevel2) MyLogger.Log($"largeiconsAction:Execute [{LogText} show large icons: {ret.BoolValue}]");

                // Updated only after a successful resolve, so a failed resolve leaves the toggle
                // state unchanged.
                currentState = brightnessNull.Value;

                return ret;
            }

            if (MyLogger.ShouldILogLevel2) MyLogger.Log("largeiconsAction:Execute [" + LogText + " cannot determine how to set the large icon state]");

            return null;
        }

        #endregion

        #region Parsing

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // Splitting on every colon means a value containing ':' gives more than two parts and
            // is rejected as a wrong parameter count.
            string[] paramsArr = actionString.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            if (paramsArr.Length == 2)
            {
                ActionType = eAction_Type.LargeIcons;

                bool? brightnessNull = Tools.StrToBoolOrNull(paramsArr[1]);
                if (brightnessNull.HasValue)
                {
                    BoolValue = brightnessNull.Value;
                    if (MyLogger.ShouldILog) MyLogger.Log($"largeiconsAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }

                // Only non-boolean parameters reach this point, so ValueText stays empty for
                // literal true or false.
                ValueText = paramsArr[1].Trim();

                if (ValueText.ToLowerInvariant() == "toggle" || ValueText.ToLowerInvariant() == "#toggle#")
                {
                    if (MyLogger.ShouldILog) MyLogger.Log($"largeiconsAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }

                if (IsExpressionOrValueReference(ValueText, out _, "value"))
                {
                    if (MyLogger.ShouldILog) MyLogger.Log($"largeiconsAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }

                ActionTools.Log(LogText, messages, "largeiconsAction:Parse",
                                "Something is wrong with the parameter in action {" + actionString + "}");
                return false;
            }

            ActionTools.Log(LogText, messages, "largeiconsAction:Parse",
                            "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }

        #endregion
    }
}
