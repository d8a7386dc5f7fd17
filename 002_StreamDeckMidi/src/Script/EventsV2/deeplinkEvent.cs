using BarRaider.SdTools;
using System;
using System.Collections.Generic;
using System.Web;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Deep-link event "dl:path,query,fragment"; each of the three parts is a text pattern matched
    /// against the matching part of the incoming link.
    /// </summary>
    internal class deeplinkEvent : IEvent
    {
        private string triggerPart1 = "";
        private string triggerPart2 = "";
        private string triggerPart3 = "";
        public bool IsFulfilled(string ContextId, Script_Config config)
        {
            // A deep link is a one-off trigger with no lasting state, so there is never a standing
            // condition to report.
            return false;
        }
        public bool WillTriggerCommand(string ContextId, string part1, string part2, string part3)
        {
            bool result = true;
            // The channel, control and value characteristic slots are reused for path, query and
            // fragment. Null parts are matched as empty strings.
            result = Are_Characteristics_Fulfilled(Characteristics_Channel, null, part1 ?? string.Empty);
            result = result && Are_Characteristics_Fulfilled(Characteristics_Control, null, part2 ?? string.Empty);
            result = result && Are_Characteristics_Fulfilled(Characteristics_Value, null, part3 ?? string.Empty);
            
            if (result)
            {
                // Parts are stored only on a match, so the variables set later always describe the
                // link that fired the command.
                this.triggerPart1 = part1 ?? string.Empty;
                this.triggerPart2 = part2 ?? string.Empty;
                this.triggerPart3 = part3 ?? string.Empty;
            }

            if (MyLogger.ShouldILogLevel2 && result) MyLogger.Log(TracingLevel.INFO, $"deeplinkEvent:WillTriggerCommand [{LogText} ({this}) Triggered path=({part1}), query=({part2}), fragment=({part3})]");
            else if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"deeplinkEvent:WillTriggerCommand [{LogText} ({this}) Not triggered path=({part1}), query=({part2}), fragment=({part3}), patterns(path={Characteristics_Channel?.EventString}, query={Characteristics_Control?.EventString}, fragment={Characteristics_Value?.EventString})]");

            return result;
        }

        // dl:/path,query,fragment

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            string[] parts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 2)
            {
                EventType = eEvent_Type.DeepLink;
                EventData.ActionType = eAction_Type.DeepLink;
                OriginalString = eventString;

                // Empty entries are dropped, so an empty part shifts the rest and the event then
                // fails the three-part check.
                string[] eventparts = parts[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (eventparts.Length == 3)
                {
                    int messageCount = messages.Count;
                    Characteristics_Channel = Validate_Characteristics(eventparts[0].Trim(), 1, false, true, false);
                    if (!String.IsNullOrEmpty(Characteristics_Channel.message)) messages.Add("Event " + eventString + " " + Characteristics_Channel.message);

                    Characteristics_Control = Validate_Characteristics(eventparts[1].Trim(), 1, false, true, false);
                    if (!String.IsNullOrEmpty(Characteristics_Control.message)) messages.Add("Event " + eventString + " " + Characteristics_Control.message);

                    Characteristics_Value = Validate_Characteristics(eventparts[2].Trim(), 1, false, true, false);
                    if (!String.IsNullOrEmpty(Characteristics_Value.message)) messages.Add("Event " + eventString + " " + Characteristics_Value.message);

                    // Only messages added by this call make parsing fail.
                    if (messages.Count == messageCount)
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"deeplinkEvent:Parse [{LogText} Found event ({OriginalString})]");
                        return true;
                    }

                    return false;
                }
            }

            EventTools.Log(LogText, messages, "deeplinkEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            return false;
        }
        /// <summary>
        /// Shows the last triggering link; before any trigger all parts are empty strings.
        /// </summary>
        public void SetBuiltinVariables(string ContextId)
        {
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.INFO, $"deeplinkEvent:SetBuiltinVariables [{LogText} Part1=({triggerPart1}), Part2=({triggerPart2}), Part3=({triggerPart3})]");
            // Each part is exposed twice: by its meaning (path/query/fragment) and by position
            // (part1..3).
            VariableController.AddReferenceVariable(CommandID, "e_deeplinkpath", triggerPart1);
            VariableController.AddReferenceVariable(CommandID, "e_deeplinkquery", triggerPart2);
            VariableController.AddReferenceVariable(CommandID, "e_deeplinkfragment", triggerPart3);
            VariableController.AddReferenceVariable(CommandID, "e_deeplinkpart1", triggerPart1);
            VariableController.AddReferenceVariable(CommandID, "e_deeplinkpart2", triggerPart2);
            VariableController.AddReferenceVariable(CommandID, "e_deeplinkpart3", triggerPart3);
        }

        public override bool IsSingleTriggerEvent => true;
    }
}
