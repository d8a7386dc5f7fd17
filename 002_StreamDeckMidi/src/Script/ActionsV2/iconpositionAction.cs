using BarRaider.SdTools;
namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Moves the fader icon without changing its image or size. Background and non-fader buttons
    /// get null.
    /// </summary>
    internal class iconpositionAction : Script_Action, IAction
    {
        public Actions.Returns.ActionReturn Execute(
            string ContextId,
            Midi.Connection midiConnection, EventsV2.Script_Event scriptEvent, Script_Config config,
            List<string>? eventChain = null)
        {
            if(IsBackgroundScript)
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.DEBUG, "iconposAction:Execute [" + LogText + " ignoring icon action since script is run in background]");
                return null;
            }
            else if (!(this.ButtonType?.ToLower().Contains("fader") ?? false))
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.DEBUG, "iconposAction:Execute [" + LogText + " ignoring icon action since it is not a fader button]");
                return null;
            }

            // Literal coordinates are not clamped. Only expression results are limited to 0..144.
            int xPosition = XPosition;
            int yPosition = YPosition;
            // Or if value references an expression, replace the value reference with the expression
            if (IsExpressionOrValueReference(XPositionText, out string xText)) xPosition = Tools.LimitToIntRange(GetIntValueFromExpression(ContextId, xText, scriptEvent?.lastEventData?.XPosition ?? xPosition), 0, 144);
            if (IsExpressionOrValueReference(YPositionText, out string yText)) yPosition = Tools.LimitToIntRange(GetIntValueFromExpression(ContextId, yText, scriptEvent?.lastEventData?.YPosition ?? yPosition), 0, 144);
            if (MyLogger.ShouldILogLevel2)
                MyLogger.Log(TracingLevel.DEBUG, $"iconposAction:Execute [{LogText} setting position {xPosition},{yPosition}]");
            return new Actions.Returns.ActionReturn { ReturnType = Actions.Returns.ActionReturn.eReturnType.IconPosition, SetPosition = true, X = xPosition, Y = yPosition, IsUpper = false };
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            var scriptParts = actionString.Split(':', 2, System.StringSplitOptions.RemoveEmptyEntries);

            if (scriptParts.Length == 2)
            {
                // Exactly an x and a y are required. Any other count falls through to the
                // parameter-count error below.
                scriptParts = GetParts(scriptParts[1]);
                if (scriptParts.Length == 2)
                {
                    ActionType = eAction_Type.IconPosition;
                    // Each coordinate can be an integer or an expression, independently of the
                    // other. For example, "10,#value#" keeps x at 10 and evaluates y later.
                    if (int.TryParse(scriptParts[0], out int xPosition)) XPosition = xPosition;
                    else
                    {
                        if (IsExpressionOrValueReference(scriptParts[0], out string xPositionText)) XPositionText = scriptParts[0];
                        else
                        {
                            ActionTools.Log(LogText, messages, "iconposAction:Parse", "Wrong x coordinate in action {" + actionString + "}");
                            return false;
                        }
                    }
                    if (int.TryParse(scriptParts[1], out int yPosition)) YPosition = yPosition;
                    else
                    {
                        if (IsExpressionOrValueReference(scriptParts[1], out string yPositionText)) YPositionText = scriptParts[1];
                        else
                        {
                            ActionTools.Log(LogText, messages, "iconposAction:Parse", "Wrong y coordinate in action {" + actionString + "}");
                            return false;
                        }
                    }
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"iconposAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }
            }
            // Also reached when the part after the colon does not split into exactly two parts.
            ActionTools.Log(LogText, messages, "iconposAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }
    }
}
