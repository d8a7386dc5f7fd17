using StreamDeckLogger;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Matches a list selection by "*" for any item, by exact name, or by an inclusive index range.
    /// </summary>
    internal class selectedfromlistEvent : IEvent
    {
        public bool IsFulfilled(string ContextId)
        {
            // This event does not control event activation.
            return false;
        }

        public bool WillTriggerCommand(string ContextId, int index, string name, Script_Config config)
        {
            if (EventData.ValueText == "*")
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"selfromlistEvent:CheckEvent [{LogText} ({this}) match '*']");
                return true;
            }

            // UseText forces name matching; UseAuto picks the index only when hasInt sees
            // non-default numbers; otherwise the index is used.
            bool useIndex = config.UseText ? false : config.UseAuto ? hasInt : true;

            if (!useIndex)
            {
                bool found = name == EventData.ValueText;
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"selfromlistEvent:CheckEvent [{LogText} ({this}) match ({name} == {EventData.ValueText}) = {found}]");
                return found;
            }
            else
            {
                bool found = index >= EventData.ValueInt && index <= EventData.HighValueInt;
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"selfromlistEvent:CheckEvent [{LogText} ({this}) match ({index} >= {EventData.Value} && {index} <= {EventData.HighValue}) = {found}]");
                return found;
            }
        }

        /// <summary>
        /// Treats 0..100 and 0..0 as "no number given", e.g. "2" or "0-5" counts as numeric but "0"
        /// does not.
        /// </summary>
        private bool hasInt => (EventData.ValueInt != 0) || (EventData.HighValueInt != 100 && EventData.HighValueInt != 0);

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            string[] commands = eventString.Split(":".ToCharArray(), 2, System.StringSplitOptions.RemoveEmptyEntries);
            if (commands.Length == 2)
            {
                EventType = eEvent_Type.Selection;
                EventData.ActionType = eAction_Type.Selection;
                OriginalString = eventString;

                // The parameter is stored both as a range capped at 100 and as trimmed text, so
                // either matching mode can use it later.
                EventTools.SplitEntryNoTransition(commands[1], 100, out int value, out int hvalue, out _);
                EventData.Value = value;
                EventData.HighValue = hvalue;
                EventData.ValueText = commands[1].Trim();

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"selfromlistEvent:Parse [{LogText} Found event ({OriginalString})]");
                return true;
            }

            EventTools.Log(LogText, messages, "selfromlistEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
            return false;
        }

        public void SetBuiltinVariables(string ContextId)
        {
            string index = VariableController.GetStringVariable(ContextId, "l_torrenia_selectedindex");
            string text = VariableController.GetStringVariable(ContextId, "l_torrenia_selectedname");

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"selfromlistEvent:SetBuiltinVariables [{LogText} index=({index}), name=({text})]");
            // Values come from the list's own variables for this context, not from the arguments
            // passed to WillTriggerCommand.
            VariableController.AddReferenceVariable(CommandID, "e_selectedindex", Tools.GetInt(index));
            VariableController.AddReferenceVariable(CommandID, "e_selectedtext", text);
        }

        public override bool IsSingleTriggerEvent => true;
    }
}
