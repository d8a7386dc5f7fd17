using BarRaider.SdTools;
namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Sets the fader icon, with an optional size and position. It only runs for buttons whose type
    /// contains "fader", in any case.
    /// </summary>
    internal class iconAction : Script_Action, IAction
    {
        public Actions.Returns.ActionReturn Execute(
            string ContextId,
            Midi.Connection midiConnection, EventsV2.Script_Event scriptEvent, Script_Config config,
            List<string>? eventChain = null)
        {
            if(IsBackgroundScript)
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.DEBUG, "iconAction:Execute [" + LogText + " ignoring icon action since script is run in background]");
                return null;
            }
            else if (!(this.ButtonType?.ToLower().Contains("fader") ?? false))
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.DEBUG, "iconAction:Execute [" + LogText + " ignoring icon action since it is not a fader button]");
                return null;
            }

            // Replace references, then known paths and separators
            var path = ReplaceReferences(ContextId, Path, this, scriptEvent.lastEventData?.Value);
            path = Tools.ReplaceKnownPaths(path);
            path = Tools.FixSeparators(path);
            // Both the raw and the resolved path are checked, so a reference that resolves to
            // "none" also removes the icon.
            if (NoneReferenced(Path, true) || NoneReferenced(path, true))
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.DEBUG, "iconAction:Execute [" + LogText + " removing icon]");
                return new Actions.Returns.ActionReturn { ReturnType = Actions.Returns.ActionReturn.eReturnType.Icon, SetPath = true, Path = "", IsUpper = false };
            }
            else
            {
                // Literal numbers from Parse are used unchanged and are not clamped. Only
                // expression results are limited to a range.
                int size = Size;
                int xPosition = XPosition;
                int yPosition = YPosition;
                // Or if value references an expression, replace the value reference with the expression
                if (SetIconSize)
                {
                    // An expression size is clamped to 10..144. For example, an expression giving
                    // 200 yields 144, and one giving 4 yields 10.
                    if (IsExpressionOrValueReference(this.SizeText, out string sizeText)) size = Tools.LimitToIntRange(GetIntValueFromExpression(ContextId, sizeText, scriptEvent?.lastEventData?.Size ?? size), 10, 144);
                }
                if (SetIconPosition)
                {
                    // Expression positions are clamped to 0..144. The last event's position is the
                    // fallback value for the expression.
                    if (IsExpressionOrValueReference(this.XPositionText, out string xText)) xPosition = Tools.LimitToIntRange(GetIntValueFromExpression(ContextId, xText, scriptEvent?.lastEventData?.XPosition ?? xPosition), 0, 144);
                    if (IsExpressionOrValueReference(this.YPositionText, out string yText)) yPosition = Tools.LimitToIntRange(GetIntValueFromExpression(ContextId, yText, scriptEvent?.lastEventData?.YPosition ?? yPosition), 0, 144);
                }
                string imageSize = SetIconSize ? $", size {size}" : string.Empty;
                string iconPosition = SetIconPosition ? $", position {xPosition},{yPosition}" : string.Empty;
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.DEBUG, $"iconAction:Execute [{LogText} showing image '{path}'{imageSize}{iconPosition}]");
                return new Actions.Returns.ActionReturn { ReturnType = Actions.Returns.ActionReturn.eReturnType.Icon, SetPath = true, Path = path, SetPosition = SetIconPosition, X = xPosition, Y = yPosition, SetSize = SetIconSize, Size = size, IsUpper = false };
            }
        }
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            var scriptParts = actionString.Split(':', 2, System.StringSplitOptions.RemoveEmptyEntries);

            if (scriptParts.Length != 2)
            {
                ActionTools.Log(LogText, messages, "iconAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }

            // Accepted forms are path, then path plus size, then path plus size, x and y. With
            // three parts, the third is ignored and no position is set.
            scriptParts = GetParts(scriptParts[1]);
            ActionType = eAction_Type.Icon;
            // Surrounding quotes are removed before known paths and separators are fixed, so the
            // validity check sees the final form.
            Path = Tools.ReplaceKnownPaths(scriptParts[0].Trim('\"'));
            Path = Tools.FixSeparators(Path);
            if (!NoneReferenced(Path, true) && !ValueReferencedSyntax(Path, messages, actionString))
            {
                ActionTools.Log(LogText, messages, "iconAction:Parse", $"Something is wrong with the path in action {{{actionString}}}");
                return false;
            }

            // Both flags are reset first, so parsing a second time does not keep an older size or
            // position.
            SetIconSize = false;
            SetIconPosition = false;
            if (scriptParts.Length >= 2)
            {
                if (int.TryParse(scriptParts[1], out int size)) Size = size;
                else
                {
                    if (IsExpressionOrValueReference(scriptParts[1], out string sizeText)) SizeText = scriptParts[1];
                    else
                    {
                        ActionTools.Log(LogText, messages, "iconAction:Parse", "Wrong icon size in action {" + actionString + "}");
                        return false;
                    }
                }
                SetIconSize = true;
            }

            if (scriptParts.Length == 4)
            {
                if (int.TryParse(scriptParts[2], out int xPosition)) XPosition = xPosition;
                else
                {
                    if (IsExpressionOrValueReference(scriptParts[2], out string xPositionText)) XPositionText = scriptParts[2];
                    else
                    {
                        ActionTools.Log(LogText, messages, "iconAction:Parse", "Wrong x coordinate in action {" + actionString + "}");
                        return false;
                    }
                }
                if (int.TryParse(scriptParts[3], out int yPosition)) YPosition = yPosition;
                else
                {
                    if (IsExpressionOrValueReference(scriptParts[3], out string yPositionText)) YPositionText = scriptParts[3];
                    else
                    {
                        ActionTools.Log(LogText, messages, "iconAction:Parse", "Wrong y coordinate in action {" + actionString + "}");
                        return false;
                    }
                }
                SetIconPosition = true;
            }

            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.DEBUG, $"iconAction:Parse [{LogText} Found action {{{actionString}}}]");
            return true;
        }

        internal override bool AllowNoneWithoutHash { get { return true; } }
    }
}
