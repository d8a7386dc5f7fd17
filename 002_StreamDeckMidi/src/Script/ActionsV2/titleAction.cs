using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Action that sets the key title, ignoring it for background scripts.
    /// </summary>
    class titleAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            if (IsBackgroundScript)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"titleAction:Execute [{LogText} ignoring title action since script is run in background]");

                return null;
            }

            try
            {
                // A time code event shows the formatted time in place of the normal reference
                // replacement.
                if (scriptEvent.EventType == eEvent_Type.TimeCode)
                {
                    string ok = ReplaceTimeCodeReferences(ValueText).EnsureProperLinefeed();
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"titleAction:Execute [{LogText} showing time '{Tools.OnOneRow(ok)}']");
                    return new ActionReturn { ReturnType = ActionReturn.eReturnType.Title, Text = ok };
                }
                
                // A "none" reference clears the title with an empty string.
                if (NoneReferenced(ValueText))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"titleAction:Execute [{LogText} removing title]");
                    return new ActionReturn { ReturnType = ActionReturn.eReturnType.Title, Text = string.Empty };
                }

                string ok1 = ReplaceReferences(ContextId, ValueText, this, scriptEvent.lastEventData.Value);
                ok1 = ok1.StripDoubleHash().EnsureProperLinefeed();
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"titleAction:Execute [{LogText} showing title '{Tools.OnOneRow(ok1)}']");
                return new ActionReturn { ReturnType = ActionReturn.eReturnType.Title, Text = ok1 };
            }
            catch
            {
            }
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // A comma also separates the parts, so "title,x" parses like "title:x". Only the first
            // separator splits.
            var arrayCommand = actionString.Split(":,".ToCharArray(), 2, System.StringSplitOptions.RemoveEmptyEntries);
            if (arrayCommand.Length == 2)
            {
                ActionType = eAction_Type.Title;
                ValueText = arrayCommand[1].Trim('"');
                ValueText = ValueText.EnsureProperLinefeed();

                if (NoneReferenced(ValueText) || ValueReferencedSyntax(ValueText, messages, actionString, IsTimeCommand))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"titleAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }

                ActionTools.Log(LogText, messages, "titleAction:Parse", $"Something is wrong with the text field in action {{{actionString}}}");
                return false;
            }

            ActionTools.Log(LogText, messages, "titleAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
            return false;
        }
    }
}
