/*
 * Controls a named script timer. Parse takes the timer name from the text before the first colon,
 * drops a leading @, and shortens it with ScriptTimerController.ShortName; the word after the
 * colon, lowercased, must be run, pause, reset or restart. Execute passes the context ID and timer
 * name to the matching ScriptTimerController method and always returns null.
 */
using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;
using System;

namespace StreamDeck_Midi.Script.ActionsV2
{
    class timerAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null)
        {
            try
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"timerAction:Execute [{LogText} Timer '{Variable}', action '{ValueText}']");
                // The match is exact and ValueText was lowercased during parsing; a value outside
                // the four cases does nothing.
                switch (ValueText)
                {
                    case "run":
                        ScriptTimerController.RunTimer(ContextId, Variable); break;
                    case "restart":
                        ScriptTimerController.RestartTimer(ContextId, Variable); break;
                    case "pause":
                        ScriptTimerController.PauseTimer(ContextId, Variable); break;
                    case "reset":
                        ScriptTimerController.ResetTimer(ContextId, Variable); break;
                }
            }
            catch { }
            // Exceptions from the timer controller are swallowed, and the result is null either
            // way.
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] parts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 2)
            {
                ActionType = eAction_Type.Timer;
                // For "@Fade:run", Variable becomes ShortName("Fade") and ValueText becomes "run".
                Variable = ScriptTimerController.ShortName(parts[0].Trim().TrimStart('@'));
                // Lowercasing makes "Run" valid, but the text is not trimmed, so " run" with a
                // leading space fails the options check.
                ValueText = parts[1].ToLower();

                List<string> options = new List<string>() { "run", "pause", "reset", "restart" };
                if (options.Contains(ValueText))
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"timerAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }
                else
                {
                    ActionTools.Log(LogText, messages, "timerAction:Parse", $"Timer action '{ValueText}' in action {{{actionString}}} does not exist");
                    return false;
                }
            }
            else
            {
                ActionTools.Log(LogText, messages, "timerAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
        }
    }
}
