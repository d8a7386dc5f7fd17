using System;
using System.Collections.Generic;
using BarRaider.SdTools;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Deep-link event defined as three parts; each part is matched exactly, or "*" matches any
    /// value.
    /// </summary>
    internal class deeplinkEvent : IEvent
    {
        #region Read-Only Variables
        internal string Part1 = "";
        internal string Part2 = "";
        internal string Part3 = "";
        #endregion

        #region Private Members
        private string triggerPart1 = "";
        private string triggerPart2 = "";
        private string triggerPart3 = "";
        #endregion

        /// <summary>
        /// Deep links arrive as one-off triggers and have no lasting state to poll, so this never
        /// reports fulfilled.
        /// </summary>
        public bool IsFulfilled(string ContextId, Script_Config config)
        {
            // This is a single-trigger event. Always returns false.
            return false;
        }

        public bool WillTriggerCommand(string ContextId, string part1, string part2, string part3)
        {
            // Comparison is exact and case-sensitive; a part is skipped only when it is "*".
            if (Part1 != "*" && Part1 != part1) return false;
            if (Part2 != "*" && Part2 != part2) return false;
            if (Part3 != "*" && Part3 != part3) return false;

            // Incoming parts are stored only after all three match, so a failed match keeps the
            // values from the last successful trigger. Null parts are stored as empty strings.
            triggerPart1 = part1 ?? string.Empty;
            triggerPart2 = part2 ?? string.Empty;
            triggerPart3 = part3 ?? string.Empty;
            return true;
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            string[] eventParts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (eventParts.Length == 2)
            {
                EventType = eEvent_Type.DeepLink;
                EventData.ActionType = eAction_Type.DeepLink;

                OriginalString = eventString;

                // Empty entries are removed, so an empty part such as "a,,b" leaves two parts and
                // fails the count check.
                string[] eventDef = eventParts[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (eventDef.Length == 3)
                {
                    Part1 = eventDef[0].Trim();
                    Part2 = eventDef[1].Trim();
                    Part3 = eventDef[2].Trim();

                    if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"deeplinkEvent:Parse [{LogText} Found event ({OriginalString})]");
                    return true;
                }
            }
            EventTools.Log(LogText, messages, "deeplinkEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            return false;
        }
        public void SetBuiltinVariables(string ContextId)
        {
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"deeplinkEvent:SetBuiltinVariables [{LogText} Part1=({triggerPart1}), Part2=({triggerPart2}), Part3=({triggerPart3})]");

            // Each part is published under two names: path, query and fragment, and the numbered
            // part names with the same values.
            VariableController.AddReferenceVariable(CommandID, "e_deeplinkpath", triggerPart1);
            VariableController.AddReferenceVariable(CommandID, "e_deeplinkquery", triggerPart2);
            VariableController.AddReferenceVariable(CommandID, "e_deeplinkfragment", triggerPart3);

            VariableController.AddReferenceVariable(CommandID, "e_deeplinkpart1", triggerPart1);
            VariableController.AddReferenceVariable(CommandID, "e_deeplinkpart2", triggerPart2);
            VariableController.AddReferenceVariable(CommandID, "e_deeplinkpart3", triggerPart3);
        }
        public override bool IsSingleTriggerEvent { get { return true; } }
    }
}
