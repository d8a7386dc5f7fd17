/*
 * Sets a key's title from a script action. Parse splits at the first colon or comma, strips
 * surrounding quotes, turns lowercase \n escapes into line breaks, and accepts a none reference or
 * valid value-reference syntax. Execute gives null for background scripts, returns an empty Title
 * for a none reference, and otherwise resolves references with the last event's value, converts a
 * remaining \N into a line break and strips double hashes. Exceptions are swallowed and give null.
 */
using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;
using System;

namespace StreamDeck_Midi.Script.ActionsV2
{
    class titleAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null)
        {
            if (IsBackgroundScript)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"titleAction:Execute [{LogText} ignoring title action since script is run in background]");
                return null;
            }

            try
            {
                // An empty title, not null, is returned so the caller still gets a Title result,
                // one with no text.
                if (NoneReferenced(ValueText))
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"titleAction:Execute [{LogText} removing title]");

                    return new ActionReturn()
                    {
                        ReturnType = ActionReturn.eReturnType.Title,
                        Text = string.Empty,
                    };
                }

                // An uppercase "\N" left after reference replacement is turned into a line
                // break.
                string text = ReplaceReferences(ContextId, ValueText, this, scriptEvent.lastEventData.Value)
                    .Replace("\\N", Environment.NewLine);
                // Double hashes are stripped after the line-break conversion.
                text = StripDoubleHash(text);

                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"titleAction:Execute [{LogText} showing title '{Tools.OnOneRow(text)}']");
                return new ActionReturn()
                {
                    ReturnType = ActionReturn.eReturnType.Title,
                    Text = text,
                };
            }
            catch { }
            // Returned after a swallowed exception.
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // Both ':' and ',' separate, and only the first one found counts: "t,abc" and "t:abc"
            // both give "abc", and "t:a,b" keeps "a,b".
            string[] parts = actionString.Split(":,".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 2)
            {
                ActionType = eAction_Type.Title;
                ValueText = parts[1].Trim('"');
                // Only lowercase \n is converted at parse time; uppercase \N is converted in
                // Execute after references are resolved.
                ValueText = ValueText.Replace("\\n", Environment.NewLine);

                // The parameter must be a none reference or pass the value-reference syntax check,
                // with IsTimeCommand passed along.
                if (NoneReferenced(ValueText) || ValueReferencedSyntax(ValueText, messages, actionString, IsTimeCommand))
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"titleAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }

                ActionTools.Log(LogText, messages, "titleAction:Parse", "Something is wrong with the text field in action {" + actionString + "}");
                return false;
            }
            else
            {
                ActionTools.Log(LogText, messages, "titleAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
        }
    }
}
