using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Action that shows text on the key, resolving time code, "none" or value references when
    /// triggered.
    /// </summary>
    class textAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            // A background script has no key to draw on, so it returns nothing.
            if (IsBackgroundScript)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"textAction:Execute [{LogText} ignoring text action since script is run in background]");

                return null;
            }

            try
            {
                // A time code event always takes the time code path, even when the text also holds
                // other references.
                if (scriptEvent.EventType == eEvent_Type.TimeCode)
                {
                    string ok = ReplaceTimeCodeReferences(ValueText).EnsureProperLinefeed();
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"textAction:Execute [{LogText} showing time '{ok.OnOneRow()}']");
                    return new ActionReturn { ReturnType = ActionReturn.eReturnType.Text, Text = ok, IsUpper = false };
                }
       
                // A "none" reference clears the text by returning an empty string instead of
                // returning nothing.
                if (NoneReferenced(ValueText))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"textAction:Execute [{LogText} removing text]");
                    return new ActionReturn { ReturnType = ActionReturn.eReturnType.Text, Text = string.Empty, IsUpper = false };
                }

                // An explicit string set during parsing is shown as it is, with no reference
                // replacement.
                string ok1 = ExplicitString ? StringValue : ReplaceReferences(ContextId, ValueText, this, scriptEvent.lastEventData.Value);
                ok1 = ok1.StripDoubleHash().EnsureProperLinefeed();
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"textAction:Execute [{LogText} showing text '{ok1.OnOneRow()}']");
                return new ActionReturn { ReturnType = ActionReturn.eReturnType.Text, Text = ok1, IsUpper = false };

            }
            catch (System.Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"textAction:Execute [{LogText} failed to build text: {ex.Message}]");
            }
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // TrimEntries strips the spaces around both parts, so a value of only spaces is
            // dropped and fails the length check.
            var arrayCommand = actionString.Split(":".ToCharArray(), 2, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            if (arrayCommand.Length == 2)
            {
                ActionType = eAction_Type.Text;
                string toTest = arrayCommand[1];
                toTest = Tools.ExpandFolderVariables(toTest);
                // Line feeds are adjusted only when folder variable expansion changed nothing.
                if (toTest == arrayCommand[1])
                {
                    toTest = toTest.EnsureProperLinefeed();
                }
                // The checks run in order: explicit string, then "none", then general syntax. The
                // first match wins.
                if (IsExplicitString(toTest, "textAction", actionString))
                    return true;
                if (IsNoneReference(toTest, "textAction", actionString))
                    return true;
                if (IsValidSyntax(toTest, "textAction", actionString, messages, IsTimeCommand)) 
                    return true;
                else
                    return false;
            }

            ActionTools.Log(LogText, messages, "textAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
            return false;
        }
    }
}
