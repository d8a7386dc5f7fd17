using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.Collections.Generic;
using System.Linq;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Action that controls a named script timer belonging to this key context.
    /// </summary>
    class timerAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            try
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"timerAction:Execute [{LogText} Timer '{Variable}', action '{ValueText}']");

                // The value was checked against the four commands during parsing, so any other
                // value does nothing here.
                switch (ValueText)
                {
                    case "run":
                        {
                            ScriptTimerController.RunTimer(ContextId, Variable);
                            break;
                        }
                    case "restart":
                        {
                            ScriptTimerController.RestartTimer(ContextId, Variable);
                            break;
                        }
                    case "pause":
                        {
                            ScriptTimerController.PauseTimer(ContextId, Variable);
                            break;
                        }
                    case "reset":
                        {
                            ScriptTimerController.ResetTimer(ContextId, Variable);
                            break;
                        }
                }
            }
            catch { }

            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            var arrayCommand = actionString.Split(":".ToCharArray(), 2, System.StringSplitOptions.RemoveEmptyEntries);
            if (arrayCommand.Length == 2)
            {
                ActionType = eAction_Type.Timer;
                // The timer name comes from the part before the colon, without a leading '@',
                // shortened by ShortName. For example, "@t1: run" gives the name from
                // ShortName("t1").
                Variable = ScriptTimerController.ShortName(arrayCommand[0].Trim().TrimStart('@'));
                // The command is trimmed and lowercased, so "run " with a surrounding space is
                // accepted.
                ValueText = arrayCommand[1].Trim().ToLower();

                // Only these four commands are accepted, and parsing fails for anything else.
                List<string> allowedtimerCommands = new List<string>() { "run", "pause", "reset", "restart" };
                if (allowedtimerCommands.Contains(ValueText))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"timerAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }
                else
                {
                    ActionTools.Log(LogText, messages, "timerAction:Parse",
                        $"Timer action '{ValueText}' in action {{{actionString}}} does not exist"
                        );
                    return false;
                }
            }

            ActionTools.Log(LogText, messages, "timerAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
            return false;
        }
    }
}
