/*
 * Assigns a script variable through VariableController from an action of the form name: value.
 * Parse decides once how the value is kept: as literal text in StringValue, as a number in Value,
 * or as a formula in ValueText, following the useFloatingPointVariables setting. Execute resolves
 * that choice at run time and stores the result as int, decimal or string. Time-code events take a
 * separate path that fills a time template. Around each SetVariable call the shared eventChain
 * list is copied first and restored afterwards. Success produces a VariableChanged return naming
 * the variable.
 */
using Midi;
using StreamDeck_Midi.Script;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static StreamDeck_Midi.Script.Actions.Returns.ActionReturn;
using static StreamDeck_Midi.Script.ActionsV2.variableAction;

namespace StreamDeck_Midi.Script.ActionsV2
{
    internal class variableAction : Script_Action, IAction
    {
        /// <summary>
        /// Lower-case markers, matched against lower-cased text so the search ignores case.
        /// </summary>
        List<string> tags = new List<string>() { "loadfile(", "filesafe(" };

        public ActionReturn Execute(string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            try
            {
                // Snapshot of the caller's chain, restored after the variable is set so whatever
                // SetVariable leaves in the shared list does not reach the caller.
                List<string> rememberChain = eventChain.ToList();
                if (scriptEvent.EventType == eEvent_Type.TimeCode)
                {
                    var timeData = Midi.TimeCodeController.Instance.GetTimeData(MidiIn);
                    string result = this.StringValue;
                    // A template written as #"..."# is unwrapped to #...# so both forms reach the
                    // same handling below.
                    if (result.StartsWith("#\"") && result.EndsWith("\"#")) result = "#" + result.Substring(2, result.Length - 4) + "#";
                    // A time-value reference is replaced as a whole by the complete time text;
                    // otherwise the letters between the # boundaries act as a template.
                    if (TimeValueReferenced(result, out string textReference))
                    {
                        result = result.Replace(textReference, timeData.ToStringAll());
                    } else
                    {
                        if (GetBoundaries(result, out int first, out int last))
                        {
                            // Inside the marked part, after upper-casing, H, M, S and F become
                            // two-digit hour, minute, second and frame, R the SMPTE text and B the
                            // BPM, and the # marks are trimmed. Example: "#H:M:S#" at 1 h 2 min 3
                            // s becomes "01:02:03".
                            var part = result.Substring(first, (last - first + 1));
                            var newpart = part.ToUpper().Replace("H", timeData?.Hour.ToString("D2")).Replace("M", timeData?.Minute.ToString("D2"))
                                .Replace("S", timeData?.Second.ToString("D2")).Replace("F", timeData?.Frame.ToString("D2")).Replace("R", timeData?.SMPTE)
                                .Replace("B", timeData?.BPM.ToString()).Trim('#');
                            // Upper-casing turns a \n inside the template into \N, so both
                            // spellings are mapped to a line break here.
                            result = result.Replace(part, newpart).Replace("\\N", "\\n").Replace("\\n", Environment.NewLine);
                        }
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{LogText} Setting time '{Tools.OnOneRow(result)}']");
                    VariableController.SetVariable(ContextId, Variable, result, eventChain);
                    // Restore the chain to the snapshot taken at entry.
                    eventChain.Clear();
                    eventChain.AddRange(rememberChain);
                } else
                {
                    // With floating point variables on, a number keeps its decimal places unless
                    // the rules below make it an int.
                    if (GlobalSettings.globalSettings.useFloatingPointVariables)
                    {
                        // Text fixed at parse time, such as a quoted string or the none, reset or
                        // default keywords, is stored unchanged.
                        if (HasStringValue)
                        {
                            var rememberEvents1 = eventChain.ToList();
                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as string '{Variable}'='{StringValue}']");
                            VariableController.SetVariable(ContextId, Variable, this.StringValue, eventChain);
                            eventChain.Clear();
                            eventChain.AddRange(rememberEvents1);
                        } else
                        {
                            List<string> rememberEvents = eventChain.ToList();
                            if (!string.IsNullOrEmpty(ValueText))
                            {
                                // The formula is evaluated with the last event's value;
                                // chosenValueType tells whether the result must be kept as text
                                // even if it looks numeric.
                                string rtn = ReplaceReferences(ContextID, ValueText, this, scriptEvent.lastEventData.Value, out Type chosenValueType);
                                if (chosenValueType == typeof(string))
                                {
                                    var ret = rtn.ToString().Replace("\\N", "\\n").Replace("\\n", Environment.NewLine);
                                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as string '{Variable}'='{ret}']");
                                    VariableController.SetVariable(ContextId, Variable, ret, eventChain);
                                } else
                                {
                                    // Invariant culture makes the point the decimal separator
                                    // whatever the system locale, so "4.5" parses the same
                                    // everywhere.
                                    if (decimal.TryParse(rtn, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal valResult))
                                    {
                                        // A whole number is stored as an int unless BoolValue, set
                                        // at parse time by ForceUnchangedDecimal, asks to keep the
                                        // decimal. So 4.0 becomes 4, and 4.5 stays decimal. A
                                        // whole value beyond the Int32 range also stays decimal.
                                        if (!BoolValue && valResult % 1 == 0 && valResult >= new decimal(Int32.MinValue) && valResult <= new decimal(Int32.MaxValue))
                                        {
                                            var intVersion = Convert.ToInt32(valResult, CultureInfo.InvariantCulture);
                                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as int (from float) '{Variable}'='{intVersion}']");
                                            VariableController.SetVariable(ContextId, Variable, intVersion, eventChain);
                                        } else
                                        {
                                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as float '{Variable}'='{valResult}']");
                                            VariableController.SetVariable(ContextId, Variable, valResult, eventChain);
                                        }
                                    } else if (rtn is string strValue)
                                    {
                                        // Non-numeric text lands here and is stored as a string.
                                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as string '{Variable}'='{strValue}']");
                                        VariableController.SetVariable(ContextId, Variable, strValue, eventChain);
                                    } else
                                    {
                                        // Since rtn is declared string, this branch is reached
                                        // only when rtn is null, and the parsed Value is stored
                                        // instead.
                                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as '{Value?.GetType()}' '{Variable}'='{Value}']");
                                        VariableController.SetVariable(ContextId, Variable, Value, eventChain);
                                    }
                                }
                            } else
                            {
                                // Without a formula, the type Parse gave Value decides which
                                // overload stores it.
                                if (Value is int intValue)
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as int '{Variable}'='{intValue}']");
                                    VariableController.SetVariable(ContextId, Variable, intValue, eventChain);
                                } else if (Value is decimal decValue)
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as float '{Variable}'='{decValue}']");
                                    VariableController.SetVariable(ContextId, Variable, decValue, eventChain);
                                } else if (Value is string strValue)
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as string '{Variable}'='{strValue}']");
                                    VariableController.SetVariable(ContextId, Variable, strValue, eventChain);
                                } else
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as '{Value?.GetType()}' '{Variable}'='{Value}']");
                                    VariableController.SetVariable(ContextId, Variable, Value, eventChain);
                                }
                            }
                            // Undo any chain changes made while setting the variable.
                            eventChain.Clear();
                            eventChain.AddRange(rememberEvents);
                        }
                    } else
                    {
                        // With floating point variables off, numeric results are stored as int
                        // when they fit Int32 and as text otherwise.
                        if (HasStringValue)
                        {
                            var rememberEvents1 = eventChain.ToList();
                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as string '{Variable}'='{StringValue}']");
                            VariableController.SetVariable(ContextId, Variable, StringValue, eventChain);
                            eventChain.Clear();
                            eventChain.AddRange(rememberEvents1);
                        } else
                        {
                            List<string> rememberEvents = eventChain.ToList();
                            if (!string.IsNullOrEmpty(ValueText))
                            {
                                // Known path placeholders are replaced both in the formula before
                                // evaluation and in its result, and \n or \N in the result become
                                // line breaks.
                                string valTxt = Tools.ReplaceKnownPaths(ValueText);
                                string rtn = ReplaceReferences(ContextId, valTxt, this, scriptEvent.lastEventData.Value, out Type chosenValueType)?.Replace("\\N", "\\n").Replace("\\n", Environment.NewLine);
                                string sanitized = Tools.ReplaceKnownPaths(rtn);
                                if (decimal.TryParse(sanitized, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal valResult))
                                {
                                    // The range check comes first so Convert.ToInt32 below cannot
                                    // overflow.
                                    if (valResult >= new decimal(Int32.MinValue) && valResult <= new decimal(Int32.MaxValue)) {
                                        if (int.TryParse(sanitized, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intResult))
                                        {
                                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as int '{Variable}'='{intResult}']");
                                            VariableController.SetVariable(ContextId, Variable, intResult, eventChain);
                                        }
                                        else
                                        {
                                            // Text that is numeric but not integer syntax is
                                            // converted with Convert.ToInt32, which rounds to the
                                            // nearest integer with ties to even: "4.7" gives 5,
                                            // "4.5" gives 4, "5.5" gives 6. An exponent form such
                                            // as "1e3" also takes this path and gives 1000.
                                            var intVersion = Convert.ToInt32(valResult, CultureInfo.InvariantCulture);
                                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as int (from float) '{Variable}'='{intVersion}']");
                                            VariableController.SetVariable(ContextId, Variable, intVersion, eventChain);
                                        }
                                    } else
                                    {
                                        // Example: "3000000000" exceeds Int32.MaxValue and is
                                        // stored as the text itself.
                                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} '{Variable}' is outside Int32 range, storing as string '{sanitized}']");
                                        VariableController.SetVariable(ContextId, Variable, sanitized, eventChain);
                                    }
                                } else
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as string '{Variable}'='{sanitized}']");
                                    VariableController.SetVariable(ContextId, Variable, sanitized, eventChain);
                                }
                            } else
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Setting variable as '{Value?.GetType()}' '{Variable}'='{Value}']");
                                // Without a formula, Value is stored as Parse left it: an int when
                                // the text parsed as one.
                                VariableController.SetVariable(ContextId, Variable, Value, eventChain);
                            }
                            eventChain.Clear();
                            eventChain.AddRange(rememberEvents);
                        }
                    }
                    // The non-time-code path restores the entry snapshot once more, after the
                    // inner restore.
                    eventChain.Clear();
                    eventChain.AddRange(rememberChain);
                }
                // Text carries the variable name so the caller knows which variable changed.
                return new ActionReturn()
                {
                    ReturnType = eReturnType.VariableChanged,
                    Text = Variable
                };
            } catch (Exception ex)
            {
                // The exception is logged only when logging is enabled, and the method falls
                // through to return null.
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Execute [{ContextId} Exception: {ex}]");
            }

            return null;
        }
        /// <summary>
        /// Classifies the value part once so Execute need not re-parse it. Returns false, with a
        /// message, for a wrong part count or a built-in variable name.
        /// </summary>
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // Only the first colon splits, so a value may contain colons: "x: 12:30" gives name
            // "x" and value "12:30".
            string[] parameters = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (parameters.Length == 2)
            {
                ActionType = eAction_Type.Variable;
                // A leading @ is optional; the name is reduced through ShortName before any
                // checks.
                Variable = VariableController.ShortName(parameters[0].Trim().TrimStart('@'));
                bool isBuiltin = VariableController.IsBuiltIn(Variable);
                // Built-in variables can never be set here; the message differs only by whether
                // the name is a known built-in.
                if (isBuiltin) {
                    if (!VariableController.KnownBuiltIn.Contains(Variable))
                    {
                        ActionTools.Log(LogText, messages, "variableAction:Parse", $"Event reference variable '{Variable}' in action {{{actionString}}} does not exist");
                        return false;
                    } else
                    {
                        ActionTools.Log(LogText, messages, "variableAction:Parse", $"Event reference variables cannot be set in actions {{{actionString}}}");
                        return false;
                    }
                } else
                {
                    string value = parameters[1].Trim();
                    var vt = VariableController.GetVariableType(Variable);
                    // Both text fields are cleared so Execute's checks see only what this parse
                    // sets.
                    StringValue = string.Empty;
                    ValueText = string.Empty;
                    if (value.StartsWith("\"") && value.EndsWith("\""))
                    {
                        // Trim('"') removes every leading and trailing quote, not just one pair,
                        // and \n becomes a line break.
                        StringValue = value.Trim('"').Replace("\\n", Environment.NewLine);
                        ExplicitString = true;
                    } else
                    {
                        // Keywords are kept verbatim as text, and Execute stores them through its
                        // string path.
                        if (NoneReferenced(value, false) || TagReferenced("reset", value, true) || TagReferenced("default", value, true))
                        {
                            StringValue = value;
                        } else
                        {
                            if (GlobalSettings.globalSettings.useFloatingPointVariables)
                            {
                                // Example: "3" becomes int 3, "3.5" becomes decimal 3.5, and "1e2"
                                // fails the integer parse and becomes decimal 100.
                                if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal decResult))
                                {
                                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intResult))
                                    {
                                        Value = intResult;
                                    } else
                                    {
                                        Value = decResult;
                                    }
                                } else if (NoneReferenced(value, false) || TagReferenced("reset", value, true) || TagReferenced("default", value, true))
                                {
                                    StringValue = value;
                                } else
                                {
                                    // Text counts as a formula either by IsFormula or, when hash
                                    // marks are required, by the hash-delimited reference syntax;
                                    // anything else is stored as plain text.
                                    if (GlobalSettings.advancedSettings.HashNotNeeded ? IsFormula(value) : ValueReferencedSyntax_failIfNoHash(value, messages, actionString, false)) {
                                        ValueText = value;
                                        BoolValue = ForceUnchangedDecimal(ValueText);
                                    } else StringValue = value.Replace("\\n", Environment.NewLine);
                                }
                            } else
                            {
                                // In integer mode quotes are stripped, and only whole numbers
                                // parsed with the current culture go to Value; "3.5" ends up as a
                                // formula or as plain text.
                                value = value.Trim('"');
                                if (int.TryParse(value, out int intResult))
                                {
                                    Value = intResult;
                                } else
                                {
                                    if (GlobalSettings.advancedSettings.HashNotNeeded ? IsFormula(value) : ValueReferencedSyntax_failIfNoHash(value, messages, actionString, false)) ValueText = value;
                                    else StringValue = value.Replace("\\n", Environment.NewLine);
                                }
                            }
                        }
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"variableAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }
            }
            {
                ActionTools.Log(LogText, messages, "variableAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
                return false;
            }
        }

        /// <summary>
        /// Expands folder variables only when the text contains one of the tags, matched regardless
        /// of case; other text is returned unchanged.
        /// </summary>
        private string ResolveEnvironmentVariablesIfNeeded(string text) {
            string lowerText = text.ToLowerInvariant();
            if (tags.Any(t => lowerText.Contains(t))) return Tools.ExpandFolderVariables(text);
            return text;
        }
    }
}
