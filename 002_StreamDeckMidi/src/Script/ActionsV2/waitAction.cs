using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script action that blocks the running thread for a fixed or computed number of milliseconds.
    /// </summary>
    internal class waitAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            int waitTime = WaitTime;

            // A value expression overrides the parsed fixed WaitTime at run time.
            if (IsExpressionOrValueReference(ValueText, out string valueExpression, "value"))
            {
                // The last event's integer value feeds the expression, falling back to the fixed
                // wait; negative results clamp to 0.
                waitTime = Tools.LimitToIntRange(GetIntValueFromExpression(ContextId, valueExpression, scriptEvent?.lastEventData?.ValueInt ?? waitTime), 0, int.MaxValue);
            }

            if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"waitAction:Execute [{LogText} waiting {waitTime} ms]");
            // Thread.Sleep blocks the calling script thread for the whole wait.
            Thread.Sleep(waitTime);
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] Parts;
            
            // Both ':' and ',' split off the parameter, so "wait,100" parses the same as
            // "wait:100".
            Parts = actionString.Split(":,".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (Parts.Length == 2)
            {
                ActionType = eAction_Type.Wait;
                // A plain integer wins; only non-numeric text is tried as an expression.
                if (int.TryParse(Parts[1], out int time))
                    WaitTime = Math.Max(0, time);
                else
                {
                    if (IsExpressionOrValueReference(Parts[1], out _, "value"))
                        ValueText = Parts[1];
                    else
                    {
                        ActionTools.Log(LogText, messages, "waitAction:Parse", $"Cannot understand the parameters in action {{{actionString}}}");
                        return false;
                    }
                }

                if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"waitAction:Parse [{LogText} Found action {{{actionString}}}]");
                return true;
            }
            ActionTools.Log(LogText, messages, "waitAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
            return false;
        }
    }
}
