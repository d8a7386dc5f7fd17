using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BarRaider.SdTools;
using Midi;
using Newtonsoft.Json;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;
using StreamDeckTools;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script action that assigns a value to a script variable. Parse decides whether the value is
    /// a literal string, a literal number or an expression to evaluate later; Execute resolves it
    /// and stores it with the matching type.
    /// </summary>
    class variableAction : Script_Action, IAction
    {
        private List<string> tags = new List<string>() { "loadfile(", "filesafe("};
        
        /// <summary>
        /// Returns a VariableChanged result naming the variable, or null if anything throws.
        /// eventChain must not be null, since it is copied before any branch runs.
        /// </summary>
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            try
            {
                // SetVariable receives eventChain and may change it, so a copy is taken here and
                // restored before returning. That way, setting one variable does not leave later
                // actions with an altered chain.
                var orgOrder = eventChain.ToList();

                if (scriptEvent.EventType == eEvent_Type.TimeCode)
                {
                    string time = ValueText;
                    // A time code written as #"..."# loses its inner quotes so that it becomes a
                    // plain #...# reference. For example, #"12:00"# becomes #12:00#.
                    if (time.StartsWith("#\"") && time.EndsWith("\"#"))
                        time = "#" + time.Substring(2, time.Length - 4) + "#";
                    time = ReplaceTimeCodeReferences(time).EnsureProperLinefeed();
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{LogText} Setting time '{Tools.OnOneRow(time)}']");
                    VariableController.SetVariable(ContextId, Variable, time, eventChain);
                    eventChain.Clear();
                    eventChain.AddRange(orgOrder);
                }
                else if (GlobalSettings.globalSettings.useFloatingPointVariables)
                {
                    // A literal string found by Parse is stored as it stands, with no reference
                    // replacement.
                    if (HasStringValue)
                    {
                        var orgOrder2 = eventChain.ToList();
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as string '{Variable}'='{StringValue}']");
                        VariableController.SetVariable(ContextId, Variable, StringValue, eventChain);
                        eventChain.Clear();
                        eventChain.AddRange(orgOrder2);
                    }
                    else
                    {
                        var orgOrder3 = eventChain.ToList();
                        string text;
                        if (!string.IsNullOrEmpty(ValueText))
                        {
                            // vartype reports whether the expression produced a string, so that
                            // text which happens to look numeric can still be kept as a string.
                            text = ReplaceReferences(ContextID, ValueText, this, scriptEvent.lastEventData.Value, out Type vartype, false, true);
                            if (vartype == typeof(string))
                            {
                                // "\N" is first lowered to "\n" so that both spellings turn into a
                                // real line break.
                                string str = text.ToString().Replace("\\N", "\\n").Replace("\\n", System.Environment.NewLine);
                                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as string '{Variable}'='{str}']");
                                VariableController.SetVariable(ContextId, Variable, str, eventChain);
                            }
                            else
                            {
                                // InvariantCulture fixes '.' as the decimal separator, whatever
                                // the machine's locale.
                                if (decimal.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal val))
                                {
                                    // BoolValue comes from ForceUnchangedDecimal in Parse. When it
                                    // is set, the decimal is kept as is, even if it is whole, so
                                    // 3.0 stays 3.0.
                                    if (BoolValue)
                                    {
                                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as float '{Variable}'='{val}']");
                                        VariableController.SetVariable(ContextId, Variable, val, eventChain);
                                    }
                                    else
                                    {
                                        // A whole decimal is narrowed to int, so 4.0 is stored as
                                        // 4 while 4.5 stays a decimal. A whole value outside the
                                        // Int32 range also stays a decimal.
                                        if (val % decimal.One == decimal.Zero && val >= int.MinValue && val <= int.MaxValue)
                                        {
                                            int i = Convert.ToInt32(val, System.Globalization.CultureInfo.InvariantCulture);
                                            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as int (from float) '{Variable}'='{i}']");
                                            VariableController.SetVariable(ContextId, Variable, i, eventChain);
                                        }
                                        else
                                        {
                                            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as float '{Variable}'='{val}']");
                                            VariableController.SetVariable(ContextId, Variable, val, eventChain);
                                        }
                                    }
                                }
                                else if (text is string str0)
                                {
                                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as string '{Variable}'='{str0}']");
                                    VariableController.SetVariable(ContextId, Variable, str0, eventChain);
                                }
                                else
                                {
                                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as '{Value?.GetType()}' '{Variable}'='{Value}']");
                                    VariableController.SetVariable(ContextId, Variable, Value, eventChain);
                                }
                            }
                        }
                        else
                        {
                            // With no expression, the literal Value from Parse is stored with its
                            // own type: int, decimal, string or other.
                            if (Value is int vint)
                            {
                                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as int '{Variable}'='{vint}']");
                                VariableController.SetVariable(ContextId, Variable, vint, eventChain);
                            }
                            else if (Value is decimal vdecimal)
                            {
                                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as float '{Variable}'='{vdecimal}']");
                                VariableController.SetVariable(ContextId, Variable, vdecimal, eventChain);
                            }
                            else if (Value is string vstr)
                            {
                                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as string '{Variable}'='{vstr}']");
                                VariableController.SetVariable(ContextId, Variable, vstr, eventChain);
                            }
                            else
                            {
                                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as '{Value?.GetType()}' '{Variable}'='{Value}']");
                                VariableController.SetVariable(ContextId, Variable, Value, eventChain);
                            }
                        }

                        eventChain.Clear();
                        eventChain.AddRange(orgOrder3);
                    }
                }
                else
                {
                    if (HasStringValue)
                    {
                        var orgOrder4 = eventChain.ToList();
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as string '{Variable}'='{StringValue}']");
                        VariableController.SetVariable(ContextId, Variable, StringValue, eventChain);
                        eventChain.Clear();
                        eventChain.AddRange(orgOrder4);
                    }
                    else
                    {
                        var orgOrder5 = eventChain.ToList();
                        string text;
                        if (!string.IsNullOrEmpty(ValueText))
                        {
                            // Known paths are replaced both before and after reference
                            // replacement, because a reference may expand into text that itself
                            // holds a path.
                            text = Tools.ReplaceKnownPaths(ValueText, true);
                            text = ReplaceReferences(ContextId, text, this, scriptEvent.lastEventData.Value, out Type _, false, true)?.EnsureProperLinefeed();
                            text = Tools.ReplaceKnownPaths(text, true);

                            if (decimal.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal nr))
                            {
                                // The range check keeps the Convert call below from overflowing. A
                                // value such as 1e12 is kept as its text instead of failing.
                                if(nr >= int.MinValue && nr <= int.MaxValue)
                                {
                                    // A direct integer parse is tried first. When it fails but the
                                    // number is in range, for example "2.7", Convert rounds it to
                                    // nearest even, giving 3.
                                    if (Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                                    {
                                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as int '{Variable}'='{i}']");
                                        VariableController.SetVariable(ContextId, Variable, i, eventChain);
                                    }
                                    else
                                    {
                                        int i2 = Convert.ToInt32(nr, CultureInfo.InvariantCulture);
                                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as int (from float) '{Variable}'='{i2}']");
                                        VariableController.SetVariable(ContextId, Variable, i2, eventChain);
                                    }
                                }
                                else
                                {
                                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} '{Variable}' is outside Int32 range, storing as string '{text}']");
                                    VariableController.SetVariable(ContextId, Variable, text, eventChain);
                                }   
                            }
                            else
                            {
                                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as string '{Variable}'='{text}']");
                                VariableController.SetVariable(ContextId, Variable, text, eventChain);
                            }
                        }
                        else
                        {
                            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as '{Value?.GetType()}' '{Variable}'='{Value}']");
                           
                            VariableController.SetVariable(ContextId, Variable, Value, eventChain);
                        }

                        eventChain.Clear();
                        eventChain.AddRange(orgOrder5);
                    }
                }

                // This restores the chain again on every path, including the time code path.
                eventChain.Clear();
                eventChain.AddRange(orgOrder);

                return new ActionReturn() { ReturnType = ActionReturn.eReturnType.VariableChanged, Text = this.Variable };
            }
            catch(Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Exception: {ex}]");
            }
            return null;
        }

        /// <summary>
        /// Splits only on the first ':' so the value may contain colons, as time codes do. Built-in
        /// event variables are rejected and cannot be assigned.
        /// </summary>
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] parts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                ActionTools.Log(LogText, messages, "variableAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }

            this.ActionType = eAction_Type.Variable;
            this.Variable = VariableController.ShortName(parts[0].Trim().TrimStart('@'), true);
            if (VariableController.IsBuiltIn(Variable))
            {
                if (!VariableController.KnownBuiltIn.Contains(Variable))
                {
                    ActionTools.Log(LogText, messages, "variableAction:Parse",
                        $"Event reference variable '{Variable}' in action {{{actionString}}} does not exist");
                    return false;
                }

                ActionTools.Log(LogText, messages, "variableAction:Parse",
                    "Event reference variables cannot be set in actions {" + actionString + "}");
                return false;
            }

            string value = parts[1].Trim();
            
            var vartype = VariableController.GetVariableType(this.Variable);
            this.StringValue = string.Empty;
            this.ValueText = string.Empty;
            // A value fully wrapped in double quotes is always a string, even if it looks like a
            // number or an expression.
            if (value.StartsWith("\"") && value.EndsWith("\""))
            {
                // Explicit string with quote signs, assume string (remove quote signs)
                this.StringValue = value.Trim('"').Replace("\\n", Environment.NewLine);
                this.ExplicitString = true;
            }
            else if (NoneReferenced(value) || TagReferenced("reset", value) || TagReferenced("default", value))    // Check tags so it doesn't contain expressions.
            {
                // No hash signs, use as string
                this.StringValue = value;
            }
            else
            {
                if (GlobalSettings.globalSettings.useFloatingPointVariables)
                {
                    if (decimal.TryParse(value, NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal nr))
                    {
                        // Numeric value, use as such
                        if (Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                        {
                            this.Value = i;
                        }
                        else
                        {
                            this.Value = nr;
                        }
                    }
                    else if (NoneReferenced(value) || TagReferenced("reset", value) || TagReferenced("default", value))    // Check tags so it doesn't contain expressions.
                    {
                        // No hash signs, use as string
                        this.StringValue = value;
                    }
                    else if (GlobalSettings.advancedSettings.HashNotNeeded ? IsFormula(value) : ValueReferencedSyntax_failIfNoHash(value, messages, actionString, false))
                    {
                        this.ValueText = value;
                        // The expression text is kept for evaluation in Execute;
                        // ForceUnchangedDecimal decides whether a whole result may be narrowed to
                        // int.
                        BoolValue = ForceUnchangedDecimal(ValueText);
                    }
                    else
                    {
                        this.StringValue = value.Replace("\\n", Environment.NewLine);
                    }
                }
                else
                {
                    // Without floating point variables, only Int32 literals count as numbers; a
                    // value such as "1.5" becomes an expression or a string.
                    value = value.Trim('"');
                    if (Int32.TryParse(value, out int i))
                    {
                        // Numeric value, use as such
                        this.Value = i;
                    }
                    else if ((GlobalSettings.advancedSettings.HashNotNeeded) ? IsFormula(value) : ValueReferencedSyntax_failIfNoHash(value, messages, actionString, false))
                    {
                        // References variable
                        this.ValueText = value;
                    }
                    else
                    {
                        // No hash signs, use as string
                        this.StringValue = value.Replace("\\n", Environment.NewLine);
                    }
                }
            }
            
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"variableAction:Parse [{LogText} Found action {{{actionString}}}]");

            return true;
        }

        /// <summary>
        /// Expands folder variables only when the text contains a loadfile( or filesafe( tag,
        /// checked without regard to case.
        /// </summary>
        private string ResolveEnvironmentVariablesIfNeeded(string text)
        {
            string lowerText = text.ToLowerInvariant();
            
            // Only resolve if text contains one of the tags
            if (tags.Any(t => lowerText.Contains(t)))
            {
                return Tools.ExpandFolderVariables(text);
            }

            return text;
        }
    }
}
