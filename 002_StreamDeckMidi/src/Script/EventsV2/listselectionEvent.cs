using StreamDeck_Midi.Script;
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.EventsV2
{
    internal class listselectionEvent : IEvent
    {
        /// <summary>
        /// Compares the condition with the selection text in text mode, or with the selection index
        /// otherwise. A missing index counts as 0, so an empty list can match a condition of 0.
        /// </summary>
        public bool IsFulfilled(string ContextId, Script_Config config)
        {
            if (config.UseText)
            {
                string lst = VariableController.GetVariable(ContextId, "list_selectiontext") as string ?? string.Empty;
                return Are_Characteristics_Fulfilled(Characteristics_Value, null, lst);
            }
            else
            {
                object? iobj = VariableController.GetVariable(ContextId, "list_selectionindex");
                int v = 0;
                int tmpInt;
                if (iobj is int tmpInt1)
                    v = tmpInt1;
                else if (iobj is decimal tmpDecLocal)
                    v = (int)tmpDecLocal;
                else if (iobj != null && int.TryParse(iobj.ToString(), out tmpInt))
                    v = tmpInt;
                return Are_Characteristics_Fulfilled(Characteristics_Value, null, v);
            }
        }

        public bool WillTriggerCommand(string ContextId, int index, Script_Config config)
        {
            if (config.UseText)
            {
                string lst = VariableController.GetVariable(ContextId, "list_selectiontext") as string ?? string.Empty;
                return Are_Characteristics_Fulfilled(Characteristics_Value, null, lst);
            }
            else
            {
                // A negative index means the caller has none, so the stored index variable is used
                // instead.
                int v = index;
                if (v < 0)
                {
                    object? iobj = VariableController.GetVariable(ContextId, "list_selectionindex");
                    int tmpInt;
                    if (iobj is int tmpInt1)
                        v = tmpInt1;
                    else if (iobj is decimal tmpDec)
                        v = (int)tmpDec;
                    else if (iobj != null && int.TryParse(iobj.ToString(), out tmpInt))
                        v = tmpInt;
                    else
                        v = 0;
                }
                return Are_Characteristics_Fulfilled(Characteristics_Value, null, v);
            }
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            var cp = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (cp.Length == 2)
            {
                EventType = eEvent_Type.Selection;
                EventData.ActionType = eAction_Type.Selection;
                OriginalString = eventString;
                // The default range is 0..100 for an index. In text mode the default high is 1 and
                // the int flag is false.
                if(config.UseText)
                {
                    Characteristics_Value = Validate_Characteristics(cp[1], 1, false, false, false);
                }
                else
                {
                    Characteristics_Value = Validate_Characteristics(cp[1], 100, false, true, false);
                }


                if (!string.IsNullOrEmpty(Characteristics_Value.message))
                {
                    messages.Add("Event " + eventString + " " + Characteristics_Value.message);
                    return false;
                }

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"selectionEvent:Parse [{LogText} Found event ({OriginalString})]");

                return true;
            }
            else
            {
                EventTools.Log(this.LogText, messages, "selectionEvent:Parse", "Wrong number of parameters in event {" + eventString + "}");
                return false;
            }
        }

        /// <summary>
        /// Each builtin variable is set only when the stored value already has the expected type,
        /// so a decimal index is not copied to e_selectionindex.
        /// </summary>
        public void SetBuiltinVariables(String ContextId)
        {
            object? idx = VariableController.GetVariable(ContextId, "list_selectionindex");
            if (idx is int tmpIntObj)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"selectionEvent:SetBuiltinVariables [{LogText} selectionIndex=({tmpIntObj})]");
                VariableController.AddReferenceVariable(CommandID, "e_selectionindex", tmpIntObj);
            }

            object? txt = VariableController.GetVariable(ContextId, "list_selectiontext");
            if (txt is string txtStr)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"selectionEvent:SetBuiltinVariables [{LogText} selectionText=({txtStr})]");
                VariableController.AddReferenceVariable(CommandID, "e_selectiontext", txtStr);
            }
        }
    }
}
