using BarRaider.SdTools;
using Midi;
using Newtonsoft.Json;
using org.matheval;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Timers;
using static StreamDeck_Midi.Tools;

namespace StreamDeck_Midi.Script
{
    public class Script_Action
    {
        public int Channel { get; set; }
        public int HighChannel { get; set; }
        public eAction_Type ActionType { get; set; }
        public eState State { get; set; }
        public eState CurrentButtonState { get; set; }
        public bool KeyIsPressed { get; set; }
        public object ?Value { get; set; }

        public int ValueInt
        {
            get => Value is int i ? i : Value is decimal d ? (int)d : 0;
            set => Value = value;
        }
        public decimal ValueDecimal
        {
            get => Value is decimal d ? d : Value is int i ? (decimal)i : 0;
            set => Value = value;
        }

        public string? ValueText { get; set; }
        private string? stringValue;
        public string? StringValue
        {
            get { return stringValue; }
            set { stringValue = value != null ? value.EnsureProperLinefeed() : null; }
        }
        public bool HasStringValue => !String.IsNullOrEmpty(StringValue);
        public bool HasWildcard { get; set; }
        public string ?ControlText { get; set; }
        public string ?Path { get; set; }
        public string ?Variable { get; set; }
        public int WaitTime { get; set; }
        public string? Sysex { get; set; }
        public List<byte>? SysexFromMessage { get; set; }
        public int Control { get; set; }
        public int HighControl { get; set; }
        public object? HighValue { get; set; }
        public string ?HighValueText { get; set; }

        public int HighValueInt
        {
            get => HighValue is int i ? i : HighValue is decimal d ? (int)d : 0;
            set => HighValue = value;
        }
        public decimal HighValueDecimal
        {
            get => HighValue is decimal d ? d : HighValue is int i ? (decimal)i : 0;
            set => HighValue = value;
        }
        public bool BoolValue { get; set; }
        public bool BankSelectPresent { get; set; }
        public bool IsTransitionUp { get; set; }
        public bool IsTransitionDown { get; set; }
        public bool IsTransitionEvent
        {
            get
            {
                return IsTransitionUp || IsTransitionDown;
            }
        }
        public bool MidiClockReferencePresent { get; set; }
        public string ? ChannelText { get; internal set; }

        public enum eValueType
        {
            ConstantInt,
            ConstantDecimal,
            ConstantString,
            NeedsRuntimeResolution,
        }


        public int XPosition { get; set; }
        public string ?XPositionText { get; set; }
        public int YPosition { get; set; }
        public string ?YPositionText { get; set; }
        public int Size { get; set; }
        public string ?SizeText { get; set; }
        public SKRect Area { get; set; }
        public bool SetIconSize { get; set; } = false;
        public bool SetIconPosition { get; set; } = false; 
        public bool IsBackgroundScript { get; set; }
        public bool IsTimeCommand { get; set; }
        public string ?ButtonType { get; set; }
        public string ?MidiIn { get; set; }
        public string ?ContextID { get; set; }



        public string ?CommandID
        {
            get
            {
                return command?.ID;
            }
        }
        internal Commands.Command? command { get; set; }
        internal string LogText
        {
            get
            {
                return $"{ContextID}:{CommandID}";
            }
        }
        
        public bool IsMidiAction
        {
            get
            {
                if (ActionType == eAction_Type.PC) { return true; }
                if (ActionType == eAction_Type.CC) { return true; }
                if (ActionType == eAction_Type.NoteOn) { return true; }
                if (ActionType == eAction_Type.NoteOff) { return true; }
                if (ActionType == eAction_Type.Sysex) { return true; }
                if (ActionType == eAction_Type.NRPN) { return true; }
                if (ActionType == eAction_Type.OutputPort) { return true; }
                if (ActionType == eAction_Type.InputPort) { return true; }
                if (ActionType == eAction_Type.DeepLink) { return true; }

                return false;
            }
        }

        public bool IsExpressionOrValueReference(string text, out string valueExpression, string value = "value")
        {
            valueExpression = String.Empty;
            bool result;
            result = ValueIsExpression(text, out string valueExpr, value);
            valueExpression = valueExpr;
            return result;
        }

        /// <summary>
        /// With hash-free mode enabled, a hash-less text also counts as an expression when
        /// ClassifyString says it needs runtime resolution; the whole text is then the expression.
        /// </summary>
        public bool ValueIsExpression(string text, out string valueExpression, string value = "value")
        {
            valueExpression = String.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (GetBoundaries(text, out int headPos, out int endPos))
            {
                // The expression keeps both hash characters, since the range includes endPos.
                valueExpression = text[headPos..(endPos + 1)];
                return true;
            }
            else
            {
                if (GlobalSettings.advancedSettings?.HashNotNeeded ?? false)
                {
                    var kind = this.ClassifyString(text);
                    if (kind == ValueStringKind.NeedsRuntimeResolution)
                    {
                        valueExpression = text;
                        return true;
                    }
                }

                return false;
            }
        }

        public bool ValueIsPath(string text)
        {
            return (System.IO.Path.IsPathFullyQualified(text));
        }

        internal bool IsNoneReference(string part, string action, string actionString, bool HashNotNeeded = false)
        {
            if (!TagReferenced("none", part, HashNotNeeded))
            {
                return false;
            }

            ValueText = part;

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"{action}:Parse [{LogText} Found action {{{actionString}}}, (NoneReferenced)]");
            return true;
        }

        internal bool IsExplicitString(string part, string action, string actionString)
        {
            if (String.IsNullOrEmpty(part))
            {
                return false;
            }
            // A quoted literal counts only when no other double quote sits inside, so "a"+"b" is
            // not taken as a single string.
            if ((part.Length >= 2) && (part[0] == '\"') && (part[^1] == '\"') && (part.IndexOf('"', 1, part.Length - 2) == -1))
            {
                // Trim removes every leading and trailing quote, not just one pair; the
                // inner-quote check above means only the outer pair can be present.
                StringValue = part.Trim('\"').EnsureProperLinefeed();
                ValueText = StringValue;
                Value = StringValue;
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"{action}:Parse [{LogText} Found action {{{actionString}}}, (ExplicitString)]");
                return true;
            }
            return false;
        }

        /// <summary>
        /// On success ValueText is set to the raw part, so later runtime resolution works from the
        /// text as the user wrote it.
        /// </summary>
        public bool IsValidSyntax(string part, string action, string actionString, List<string> messages, bool isTimeCommand = false)
        {
            var result = true;
            if (String.IsNullOrWhiteSpace(part))
            {
                return result;
            }

            // An odd total hash count can never pair up, so it is rejected before any boundary
            // search. This also counts escaped "##" pairs, which add an even number.
            var hashCounter = part.Count(x => x == '#');
            if ((hashCounter % 2) != 0)
            {
                var msg = $"In the action {{{action}}}, there is an unterminated # expression.";
                messages.Add(msg);
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"{nameof(Script_Action)}:{nameof(ValueReferencedSyntax)} [{msg}]");
                return false;
            }

            if (GetBoundaries(part, out int headPos, out int endPos))
            {
                var expression = part[headPos..(endPos + 1)];
                var variables = GetVariables(part);
                if (variables.Count > 0)
                {
                    foreach (Match variable in variables)
                    {
                        var shortName = variable.Value.Trim(customValueTrim);

                        // Only names that IsBuiltIn reports as built-in are checked against the
                        // known list; user variables are not checked when parsing.
                        if (VariableController.IsBuiltIn(shortName))
                        {
                            if (!VariableController.KnownBuiltIn.Contains(shortName))
                            {
                                var msg = $"Event reference variable '{shortName}' does not exist";
                                messages.Add(msg);
                                if (StreamDeckLogger.MyLogger.ShouldILog)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"{nameof(Script_Action)}:{nameof(ValueReferencedSyntax)} [{msg}]");
                                return false;
                            }
                        }
                    }
                }

                // Time commands use letter codes such as H, M, S that the math engine cannot
                // evaluate, so their expressions skip validation.
                if (isTimeCommand)
                {
                    result = true;
                }
                else
                {
                    result = ValidateExpression(expression, messages);
                }
            }
            else
            {
                if (GlobalSettings.advancedSettings?.HashNotNeeded ?? false)
                {
                    var kind = this.ClassifyString(part);
                    if (kind == ValueStringKind.NeedsRuntimeResolution)
                    {
                        if (isTimeCommand)
                        {
                            return true;
                        }

                        result = ValidateExpression(part, messages);
                    }
                }
            }

            if (result)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"{action}:Parse [{LogText} Found action {{{actionString}}} (ValidSyntax)]");
                ValueText = part;
            }
            return result;
        }

        /// <summary>
        /// Empty text is valid here, unlike the _failIfNoHash variant, which rejects empty text and
        /// text with no hash.
        /// </summary>
        public bool ValueReferencedSyntax(string text, List<string> messages, string action, bool isTimeCommand = false)
        {
            if (String.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            var hashCounter = text.Count(x => x == '#');
            if ((hashCounter % 2) != 0)
            {
                var msg = $"In the action {{{action}}}, there is an unterminated # expression.";
                messages.Add(msg);
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"{nameof(Script_Action)}:{nameof(ValueReferencedSyntax)} [{msg}]");
                return false;
            }

            if (this.GetBoundaries(text, out int headPos, out int endPos))
            {
                var expression = text[headPos..(endPos + 1)];
                var variables = GetVariables(text);

                if (variables.Count > 0)
                {
                    foreach (Match variable in variables)
                    {
                        var shortName = variable.Value.Trim(customValueTrim);
                        if (VariableController.IsBuiltIn(shortName) && !VariableController.KnownBuiltIn.Contains(shortName))
                        {
                            var msg = $"Event reference variable '{shortName}' does not exist";
                            messages.Add(msg);
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"{nameof(Script_Action)}:{nameof(ValueReferencedSyntax)} [{msg}]");
                            return false;
                        }
                    }
                }

                return isTimeCommand ? true : ValidateExpression(expression, messages);
            }

            if (GlobalSettings.advancedSettings?.HashNotNeeded ?? false)
            {
                var kind = this.ClassifyString(text);
                if (kind == ValueStringKind.NeedsRuntimeResolution)
                {
                    return isTimeCommand ? true : ValidateExpression(text, messages);
                }
            }
            return true;
        }

        public bool ValueReferencedSyntax_failIfNoHash(string text, List<string> messages, string action, bool isTimeCommand = false)
        {
            if (String.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var hashCounter = text.Count(x => x == '#');
            
            if (hashCounter == 0) return false;

            if (hashCounter != 0 && (hashCounter % 2) != 0)
            {
                var msg = $"In the action {{{action}}}, there is an unterminated # expression.";
                messages.Add(msg);
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"{nameof(Script_Action)}:ValueRefSyntax_failIfNoHash [{msg}]");
                return false;
            }

            if (GetBoundaries(text, out int headPos, out int endPos))
            {
                var expression = text[headPos..(endPos + 1)];
                // This check cannot match, because GetBoundaries never returns an adjacent hash
                // pair.
                if (expression == "##") return false;

                var variables = GetVariables(text);
                if (variables.Count > 0)
                {
                    foreach (Match variable in variables)
                    {
                        var shortName = variable.Value.Trim(customValueTrim);

                        if (VariableController.IsBuiltIn(shortName))
                        {
                            if (!VariableController.KnownBuiltIn.Contains(shortName))
                            {
                                var msg = $"Event reference variable '{shortName}' does not exist";
                                messages.Add(msg);
                                if (StreamDeckLogger.MyLogger.ShouldILog)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"{nameof(Script_Action)}:ValueRefSyntax_failIfNoHash [{msg}]");
                                return false;
                            }
                        }
                    }
                }

                if (isTimeCommand)
                {
                    return true;
                }
                else
                {
                    return ValidateExpression(expression, messages);
                }
            }
            return false;
        }

        /// <summary>
        /// referencePart is the first #...# section. The result is true when a delimited "value"
        /// word appears anywhere in the text, not only inside that section.
        /// </summary>
        internal bool TimeValueReferenced(string text, out string referencePart)
        {
            referencePart = string.Empty;

            if (!GetBoundaries(text, out int headPos, out int endPos))
            {
                return false;
            }

            referencePart = text[headPos..(endPos + 1)];

            var regex = new Regex(valueReferenceRegex);
            var variables = regex.Matches(text);
            if (variables.Count > 0)
            {
                return true;
            }
            return false;
        }

        internal string ReplaceTimeCodeReferences(string text)
        {
            // Time data is fetched before the empty check. The lookup keys on MidiIn, so each
            // input port has its own time code.
            TimeCodeData timeData = TimeCodeController.Instance.GetTimeData(MidiIn);

            if (String.IsNullOrEmpty(text))
            {
                return text;
            }

            if (TimeValueReferenced(text, out String referencePart))
            {
                // A "value" reference swaps the whole section for the combined time string.
                return text.Replace(referencePart, timeData.ToStringAll());
            }

            if (GetBoundaries(text, out int headPos, out int endPos))
            {
                String expression = text[headPos..(endPos + 1)];
                // Single letters are swapped in order on the upper-cased section. Earlier digits
                // are not touched by later letters, but the SMPTE and BPM text is inserted after
                // H, M, S and F have been replaced.
                String result = expression.ToUpper()
                    .Replace("H", timeData?.Hour.ToString("D2"))
                    .Replace("M", timeData?.Minute.ToString("D2"))
                    .Replace("S", timeData?.Second.ToString("D2"))
                    .Replace("F", timeData?.Frame.ToString("D2"))
                    .Replace("R", timeData?.SMPTE)
                    .Replace("B", timeData?.BPM.ToString())
                    .Trim('#');

                return text.Replace(expression, result);
            }

            return text;
        }

        /// <summary>
        /// Paths and quoted literals are never formulas. An operator, a hash or a NAME( call makes
        /// text a formula; plain numbers and anything else do not.
        /// </summary>
        internal bool IsFormula(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string t = text.Trim();

            // Explicit string literal: "abc"
            if (t.Length >= 2 && t[0] == '"' && t[^1] == '"' && t.IndexOf('"', 1, t.Length - 2) == -1)
                return false;

            // Absolute/drive/UNC path: never a formula. Short-circuits before the operator
            // test, since paths can contain '+', '-', '(' etc.
            if (System.IO.Path.IsPathRooted(t))
                return false;

            // Any operator or custom value reference => formula
            if (t.IndexOfAny(new[] { '+', '-', '*', '/', '%', '^', '#' }) >= 0)
                return true;

            // Known-function call: NAME(...) => formula
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"[A-Za-z_][A-Za-z0-9_]*\s*\("))
                return true;

            // Plain number
            decimal numericTest;
            if (decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out numericTest))
            {
                return false;
            }

            return false;
        }

        public ValueStringKind ClassifyString(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return ValueStringKind.String;

            string t = text.Trim();
            bool hashNotNeeded = GlobalSettings.advancedSettings?.HashNotNeeded ?? false;

            // 1) Explicit string
            if (t.Length >= 2 && t[0] == '"' && t[^1] == '"' && t.IndexOf('"', 1, t.Length - 2) == -1)
                return ValueStringKind.String;

            // 2) Explicit Formula delimiters
            if (t.Length >= 2 && t[0] == '#' && t[^1] == '#')
                return ValueStringKind.NeedsRuntimeResolution;

            // 3) Custom value reference: @name
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^@[A-Za-z0-9_-]+$"))
                return hashNotNeeded ? ValueStringKind.NeedsRuntimeResolution : ValueStringKind.CustomMidiValueReference;

            // 4) Integer literal
            if (System.Text.RegularExpressions.Regex.IsMatch(t, @"^[+-]?\d+$"))
                return ValueStringKind.Int;

            // 5) Decimal literal
            if (GlobalSettings.globalSettings.useFloatingPointVariables)
            {
                decimal num;
                if (decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out num))
                {
                    // A decimal is reported only when a '.' or ',' appears; integer-looking text
                    // was already taken as Int above.
                    if ((t.Contains('.') || t.Contains(',')) && GlobalSettings.globalSettings.useFloatingPointVariables)
                        return ValueStringKind.Decimal;
                }
            }

            // 6) NeedsRuntimeResolution detection
            if (hashNotNeeded)
            {
                bool hasFunction = System.Text.RegularExpressions.Regex.IsMatch(t, @"^\s*[A-Za-z_][A-Za-z0-9_]*\s*\(");
                // With NumberStyles.Number a leading '-' parses as a number, but this check comes
                // after the literal tests, so "-5" is already Int by this point.
                bool hasMath = t.IndexOfAny(new[] { '+', '-', '*', '/', '%', '^', '(', ')', '<', '>', '=', '!' }) >= 0;

                if (hasFunction || hasMath)
                {
                    var msgs = new List<string>();
                    // Text that looks like math but does not validate stays a plain string, e.g.
                    // "a-b" with unknown syntax.
                    if (ValidateExpression(t, msgs))
                        return ValueStringKind.NeedsRuntimeResolution;
                }
            }

            return ValueStringKind.String;
        }

        /// <summary>
        /// Finds the first #...# pair that has content between the hashes. Empty "##" pairs are
        /// skipped; e.g. "a##b#x#" gives start=4, end=6. Both outputs are 0 when no pair is found.
        /// </summary>
        internal bool GetBoundaries(string text, out int start, out int end)
        {
            start = 0;
            end = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            int pos = 0;
            while (pos < text.Length)
            {
                int head = text.IndexOf('#', pos);
                if (head == -1) return false;

                int tail = text.IndexOf('#', head + 1);
                if (tail == -1) return false;

                // An adjacent pair is an escaped hash, not a formula, so the scan moves past both
                // characters.
                if (tail == head + 1)
                {
                    pos = tail + 1;
                    continue;
                }

                start = head;
                end = tail;
                return true;
            }
            return false;
        }

        internal bool BPMReferenced(string text)
        {
            if (GetBoundaries(text, out int headPos, out int endPos))
            {
                String expression = text[headPos..(endPos + 1)];

                // Any 'B' in the section counts, including one inside a function or variable name.
                if (expression.Contains("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Splits on ',' and '-' only outside #...# sections, so "1,#a-b#" gives ["1", "#a-b#"].
        /// Without any '#', empty parts are dropped; the scanning path keeps them.
        /// </summary>
        public string[] GetParts(string text, Int32? maxItems = null)
        {
            var result = new List<String>();

            if (string.IsNullOrWhiteSpace(text))
                return result.ToArray();

            // As in the scanning path, the last of maxItems parts keeps the rest of the text, separators included.
            if (!text.Contains("#"))
                return text.Split(",-".ToCharArray(), maxItems ?? Int32.MaxValue, StringSplitOptions.RemoveEmptyEntries);

            int startIndex = 0;
            bool inside = false;

            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '#')
                {
                    inside = !inside;
                    continue;
                }

                if ((text[i] == ',' || text[i] == '-') && !inside)
                {
                    result.Add(text.Substring(startIndex, i - startIndex));
                    startIndex = i + 1;

                    // Once maxItems-1 parts are cut, the rest of the text, separators included,
                    // becomes the last part.
                    if (maxItems.HasValue && result.Count == maxItems - 1)
                    {
                        break;
                    }
                }
            }

            if (startIndex < text.Length)
                result.Add(text.Substring(startIndex));

            return result.ToArray();
        }

        internal string ReplaceReferences(string contextID, string text, Script_Action action, object? valueData)
        {
            return ReplaceReferences(contextID, text, action, valueData, out _, false, true);
        }

        internal string ReplaceReferences_GetType(string contextID, string text, Script_Action action, object?valueData, out Type? type)
        {
            return ReplaceReferences(contextID, text, action, valueData, out type, false, true);
        }


        /// <summary>
        /// Because of the loop above, resultType reports the type from the last successful
        /// replacement pass only, and stays null when nothing was replaced.
        /// </summary>
        internal string ReplaceReferences(string contextID, string text, Script_Action action, object? valueData, out Type ? resultType, bool replaceWithHexValue = false, bool allowDoubleHash = true)
        {
            resultType = null;
            // No value given (the event's lastEventData is never filled): "value" is the value of
            // the event that runs this command, as in the MIDI actions.
            valueData ??= VariableController.GetValueVariableIfExists(CommandID, VariableController.ValueValue);
            string result = HandleDoubleHashStart(text, allowDoubleHash);

            // A "none" reference is returned unchanged before any substitution, so that tag is
            // never evaluated as a formula.
            if (NoneReferenced(text, action?.AllowNoneWithoutHash ?? false))
            {
                return text;
            }

            // The loop replaces one #...# section per pass until the text stops changing. The cap
            // of 100 passes stops a result that keeps producing new hash sections from looping
            // forever.
            int currLimit = 100;
            while (ReplaceReference(contextID, result, valueData, out String finalText, out var t, replaceWithHexValue) && (currLimit-- > 0))
            {
                result = finalText;
                resultType = t;
            }

            // The masked "@@@@" markers are turned back into "##" only after every pass, so no
            // pass can see them as delimiters.
            result = HandleDoubleHashEnd(result, allowDoubleHash);
            return result;
        }

        /// <summary>
        /// Handles protection of double hash symbols (##) in a string, preventing them from being interpreted as marking a mathematically evaluated script section.
        /// </summary>
        private string HandleDoubleHashStart(string text, bool replaceDoubleHash)
        {
            // Example: "a##b#1+1#" becomes "a@@@@b#1+1#". The single hashes still count as one
            // formula boundary pair.
            string result = text;
            if (replaceDoubleHash)
            {
                var sb = new StringBuilder();
                int hashCounter = 0;
                for (int i = 0; i < result.Length; i++)
                {
                    if (result[i] == '#')
                    {
                        if (i + 1 < result.Length && result[i + 1] == '#')
                        {
                            if (hashCounter % 2 == 0)
                            {
                                sb.Append("@@@@");
                            }
                            else
                            {
                                sb.Append("##");
                            }
                            i++;
                            continue;
                        }
                        else
                        {
                            hashCounter++;
                        }
                    }
                    sb.Append(result[i]);
                }
                result = sb.ToString();
            }
            return result;
        }

        /// <summary>
        /// Restores double hash symbols (##) that were masked during the formula processing stage.
        /// </summary>
        private string HandleDoubleHashEnd(string text, bool replaceDoubleHash)
        {
            string result = text;
            if (replaceDoubleHash)
            {
                result = text.Replace("@@@@", "##");
            }
            return result;
        }
        
        /// <summary>
        /// Works like HandleDoubleHashStart, but an escaped "##" outside a formula becomes a single
        /// "#" for display, with no masking.
        /// </summary>
        public static string StripDoubleHash(string text)
        {
            string result = text;
            var sb = new StringBuilder();
            int hashCounter = 0;
            for (int i = 0; i < result.Length; i++)
            {
                if (result[i] == '#')
                {
                    if (i + 1 < result.Length && result[i + 1] == '#')
                    {
                        if (hashCounter % 2 == 0)
                        {
                            sb.Append("#");
                        }
                        else
                        {
                            sb.Append("##");
                        }
                        i++;
                        continue;
                    }
                    else
                    {
                        hashCounter++;
                    }
                }
                sb.Append(result[i]);
            }
            result = sb.ToString();
            return result;
        }

        internal bool ReplaceReference(string contextID, string text, object ?valueValue, out string finalText, out Type ?resultType, bool replaceWithHexValue = false)
        {
            resultType = typeof(string);

            finalText = String.Empty;
            if (String.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            bool hasBoundaries = GetBoundaries(text, out int headPos, out int endPos);
            // In hash-free mode the whole text is taken as the expression, so Replace below swaps
            // the entire string.
            if (!hasBoundaries && !GlobalSettings.advancedSettings.HashNotNeeded) return false;
            String expression = hasBoundaries ? text[headPos..(endPos + 1)] : text;

            // The value is bound as it is, so a decimal keeps its fraction and a text stays text.
            var result = GetSomeValueFromExpression(contextID, expression, valueValue, out bool variableFound);

            if (result != null)
            {
                if (replaceWithHexValue)
                {
                    int? hexValue = null;
                    if (result is int intVal) hexValue = intVal;
                    else if (result is decimal decVal) hexValue = Convert.ToInt32(decVal);

                    if (hexValue == null)
                    {
                        finalText = text.Replace(expression, result.ToString());
                    }
                    else
                    {
                        // In hex mode a numeric result is clamped by LimitTo127Range and written
                        // as two hex digits for sysex, e.g. 200 is clamped and then formatted as
                        // "X2".
                        hexValue = Tools.LimitTo127Range(hexValue.Value);
                        finalText = text.Replace(expression, hexValue.Value.ToString("X2"));
                    }
                }
                else
                {
                    if (result is int i)
                    {
                        finalText = text.Replace(expression, i.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    if (result is decimal d)
                    {                        
                            finalText = text.Replace(expression, d.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        finalText = text.Replace(expression, result.ToString());
                    }

                    // resultType is only set in the non-hex branch; hex substitution leaves it as
                    // typeof(string).
                    resultType = result?.GetType();
                }
            }
            else
            {
                // A formula that gives nothing (null) becomes empty text; the text around it stays.
                finalText = text.Replace(expression, String.Empty);
            }

            // Returning true only when the text changed is what ends the caller's loop once a
            // result equals its own expression.
            return finalText != text;
        }

        public bool NoneReferenced(string text, bool HashNotNeeded = false)
        {
            return TagReferenced("none", text, HashNotNeeded);
        }

        /// <summary>
        /// Matching trims and ignores case. The bare tag is accepted only when HashNotNeeded is
        /// passed in, e.g. "#None#" always matches and "none" matches only then.
        /// </summary>
        public bool TagReferenced(string tag, string text, bool HashNotNeeded = false)
        {
            string normalizedTag = tag.Trim().ToLowerInvariant();

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalizedText = text.Trim().ToLowerInvariant();

            // 1. Check if the text matches #tag#
            if (normalizedText == $"#{normalizedTag}#")
            {
                return true;
            }

            // 2. Check if the text matches tag (only if HashNotNeeded is true)
            if (HashNotNeeded && normalizedText == (normalizedTag ?? ""))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Non-numeric results become 0; decimals round through Convert.ToInt32, e.g. 2.5 gives 2.
        /// </summary>
        public int GetIntValueFromExpression(string contextID, string text, int value)
        {
            var result = GetSomeValueFromExpression(contextID, text, value, out _);

            if (result is int i)
                return i;

            if (result is decimal d)
                return Convert.ToInt32(d);

            if (result is string s && int.TryParse(s, out int parsed))
                return parsed;

            return 0;
        }

        /// <summary>
        /// Converts any value to a string representation.
        /// </summary>
        private static string GetString(object? value)
        {
            // 1. Existing string
            if (value is string strValue)
            {
                return strValue;
            }

            return value switch
            {
                // 2. Numeric Types (Signed & Unsigned)
                int val => val.ToString(CultureInfo.InvariantCulture),
                decimal val => val.ToString("G", CultureInfo.InvariantCulture),
                bool val => val ? "true" : "false",
                double val => val.ToString("G", CultureInfo.InvariantCulture),
                float val => val.ToString("G", CultureInfo.InvariantCulture),
                long val => val.ToString(CultureInfo.InvariantCulture),
                byte val => val.ToString(CultureInfo.InvariantCulture),
                short val => val.ToString(CultureInfo.InvariantCulture),
                sbyte val => val.ToString(CultureInfo.InvariantCulture),
                ushort val => val.ToString(CultureInfo.InvariantCulture),
                uint val => val.ToString(CultureInfo.InvariantCulture),
                ulong val => val.ToString(CultureInfo.InvariantCulture),
                char val => val.ToString(),

                // 3. Date & Time Types
                DateTime val => val.ToString("o", CultureInfo.InvariantCulture), // "o" is ISO-8601 standard
                TimeSpan val => val.ToString(),

                // 4. Other Primitives
                SKColor val => val.ToString(),
                // 5. Fallback (Objects and null)
                _ => value?.ToString() ?? String.Empty
            };
        }

        /// <summary>
        /// Converts any value to an integer representation.
        /// </summary>
        private static int GetInt(object? value)
        {
            // Convert.ToInt32 returns 0 for null and rounds decimals and doubles to even; a string
            // that is not numeric throws FormatException.
            return Convert.ToInt32(value);
        }




        private static bool IsIdentChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        /// <summary>
        /// Return true iff <paramref name="arg"/> looks like a path (as opposed to a
        /// numeric/expression arg that we must leave alone).
        /// </summary>
        private static bool ShouldPreprocessPathArgument(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg)) return false;
            string s = arg.Trim();

            // A '+' outside quotes joins parts, e.g. @l_dir + "file.txt": that is an expression
            // for the evaluator, not a raw path.
            char quote = '\0';
            foreach (char c in s)
            {
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '"' || c == '\'') quote = c;
                else if (c == '+') return false;
            }

            // strip optional surrounding quotes — we're pre-replacing anyhow
            if (s.Length >= 2 && ((s[0] == '"' && s[^1] == '"') || (s[0] == '\'' && s[^1] == '\'')))
                s = s.Substring(1, s.Length - 2).Trim();

            // Prefilter: a path-ish thing has at least one of these characters.
            if (s.Contains('@') || s.Contains('%') || s.Contains('~') ||
                s.Contains('\\') || s.Contains('/') || s.Contains(':'))
                return true;

            // Drive letter prefix: "X:..."
            if (s.Length >= 2 && char.IsLetter(s[0]) && s[1] == ':') return true;
            // UNC prefix: "\\server\share"
            if (s.StartsWith(@"\\", StringComparison.Ordinal)) return true;

            return false;
        }

        /// <summary>
        /// Produce an expression-syntax string literal for <paramref name="value"/>: wrap it
        /// in double quotes and double any embedded double quotes.
        /// </summary>
        private static string ToExpressionStringLiteral(string value)
        {
            if (value == null) return "\"\"";
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static readonly System.Text.RegularExpressions.Regex FileFunctionCallRegex =
            new System.Text.RegularExpressions.Regex(
                @"\b(?<fn>loadfile|filesafe)\s*\(",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.Compiled
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        private static readonly System.Text.RegularExpressions.Regex AtVarInPathRegex =
            new System.Text.RegularExpressions.Regex(
                @"@(?<name>[A-Za-z0-9_\-]+)",
                System.Text.RegularExpressions.RegexOptions.Compiled
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Walk the expression looking for calls to loadfile() / filesafe().  For each
        /// match, locate the matching closing paren (respecting quoted strings and nested
        /// parens), look at the first argument: if it looks path-like, mini-preprocess it
        /// (@var -> literal, %VAR% -> literal, ~/ -> home, path separators fixed) and
        /// replace the argument with its expression-syntax string literal, without
        /// touching the filesystem.
        /// </summary>
        private string PreprocessFileFunctionArguments(string expressionCore, string contextID)
        {
            if (string.IsNullOrWhiteSpace(expressionCore)) return expressionCore;

            int idx = 0;
            while (idx < expressionCore.Length)
            {
                var m = FileFunctionCallRegex.Match(expressionCore, idx);
                if (!m.Success) break;

                int headPos = m.Index;
                // Skip matches glued to a preceding identifier char, like "$loadfile(" or
                // "myloadfile(".  Keep scanning after the match.
                if (headPos > 0 && IsIdentChar(expressionCore[headPos - 1]))
                {
                    idx = m.Index + m.Length;
                    continue;
                }

                string fn = m.Groups["fn"].Value;
                int openParen = expressionCore.IndexOf('(', m.Index);
                if (openParen < 0) { idx = m.Index + m.Length; continue; }

                bool inString = false;
                char stringQuote = '\0';
                int depth = 0;
                int j = openParen + 1;
                while (j < expressionCore.Length)
                {
                    char c = expressionCore[j];
                    if (inString)
                    {
                        // A doubled quote inside a string is an escape, so it is stepped over
                        // instead of ending the string.
                        if (c == stringQuote)
                        {
                            if (j + 1 < expressionCore.Length && expressionCore[j + 1] == stringQuote)
                                j++;
                            else
                                inString = false;
                        }
                    }
                    else if (c == '"' || c == '\'')
                    {
                        inString = true;
                        stringQuote = c;
                    }
                    else if (c == '(')
                    {
                        depth++;
                    }
                    else if (c == ')')
                    {
                        // Only a ')' at depth 0 closes this call; nested calls in the arguments
                        // move depth up and down.
                        if (depth == 0) break;
                        depth--;
                    }
                    j++;
                }
                // No matching paren means the call is left as it is and scanning resumes right
                // after the function name.
                if (j >= expressionCore.Length || expressionCore[j] != ')')
                {
                    idx = m.Index + m.Length;
                    continue;
                }
                int closeParen = j;

                // First argument: text between ( and the first top-level comma.
                string argsText = expressionCore.Substring(openParen + 1, closeParen - openParen - 1);
                string firstArg = argsText;
                string? remainingArgs = null;
                inString = false;
                stringQuote = '\0';
                depth = 0;
                for (int k = 0; k < argsText.Length; k++)
                {
                    char c = argsText[k];
                    if (inString)
                    {
                        if (c == stringQuote)
                        {
                            if (k + 1 < argsText.Length && argsText[k + 1] == stringQuote) k++;
                            else inString = false;
                        }
                        continue;
                    }
                    if (c == '"' || c == '\'') { inString = true; stringQuote = c; continue; }
                    if (c == '(') { depth++; continue; }
                    if (c == ')') { if (depth > 0) depth--; continue; }
                    if (c == ',' && depth == 0)
                    {
                        // The split uses the first top-level comma, so commas inside quotes or
                        // nested calls stay in the first argument.
                        firstArg = argsText.Substring(0, k);
                        remainingArgs = argsText.Substring(k + 1);
                        break;
                    }
                }
                firstArg = (firstArg ?? string.Empty).Trim();

                if (!ShouldPreprocessPathArgument(firstArg))
                {
                    idx = closeParen + 1;
                    continue;
                }

                string resolvedPath = ResolveFileFunctionPathArgument(contextID, firstArg);
                string literal = ToExpressionStringLiteral(resolvedPath);

                // The remaining arguments are trimmed and joined again after ", ", so the original
                // spacing between arguments is not kept.
                string replacement = remainingArgs == null
                    ? fn + "(" + literal + ")"
                    : $"{fn}({literal}, {remainingArgs.Trim()})";

                expressionCore = expressionCore.Substring(0, headPos) + replacement
                                  + expressionCore.Substring(closeParen + 1);

                // Scanning continues after the inserted text, so a path literal that contains
                // "loadfile(" is not scanned again.
                idx = headPos + replacement.Length;
            }
            return expressionCore;
        }

        /// <summary>
        /// Mini-preprocess a single path argument for a file function: handles @var,
        /// %VAR%, ~/.
        /// Does NOT touch the filesystem and does NOT wrap in quotes (caller does).
        /// </summary>
        private string ResolveFileFunctionPathArgument(string contextID, string rawArg)
        {
            string arg = (rawArg ?? string.Empty).Trim();
            if (arg.Length >= 2 && ((arg[0] == '"' && arg[^1] == '"') || (arg[0] == '\'' && arg[^1] == '\'')))
                arg = arg.Substring(1, arg.Length - 2);

            arg = AtVarInPathRegex.Replace(arg, m =>
            {
                string varName = m.Groups["name"].Value;
                string shortName = VariableController.ShortName(varName, true);
                if (ScriptTimerController.IsTimer(shortName))
                {
                    string timerShortName = ScriptTimerController.ShortName(shortName);
                    return GetString(ScriptTimerController.GetTimerValue(contextID, timerShortName));
                }
                if (shortName.StartsWith("e_", StringComparison.InvariantCultureIgnoreCase) ||
                    shortName.StartsWith("event_", StringComparison.InvariantCultureIgnoreCase))
                {
                    return GetString(VariableController.GetVariable(CommandID, shortName));
                }
                return GetString(VariableController.GetVariable(contextID, shortName));
            });

            arg = Tools.ExpandFolderVariablesLeaveSeparators(arg);
            arg = Tools.ReplaceKnownPaths(arg, true);
            arg = Tools.FixSeparators(arg, false);

            return arg;
        }

        /// <summary>
        /// Evaluates a formula with the math engine after binding timers, event variables, context
        /// variables and "value". The result may be int, decimal, string or bool, or a fallback
        /// from the catch block.
        /// </summary>
        public object? GetSomeValueFromExpression(string contextID, string text, object? value, out bool variableFound)
        {
            variableFound = false;
            bool hashNotNeeded = GlobalSettings.advancedSettings?.HashNotNeeded ?? false;

            try
            {
                if (value == null)
                    value = 0;

                // The double hashes are masked before anything else, so a literal "##" is never
                // read as an empty formula and never becomes part of the expression.
                String expressionCandidate = HandleDoubleHashStart(text, true);
                // A vartype(@name) formula is answered straight from the variable's runtime type
                // as "INT", "FP" or "STR" without evaluating the expression; a non-match yields an
                // empty string and falls through.
                var varTypeText = VarTypeReferenced(text);
                if (varTypeText != null && !String.IsNullOrWhiteSpace(varTypeText))
                {
                    return varTypeText;
                }

                bool hasBoundaries = GetBoundaries(text, out int headPos, out int endPos);

                if (hasBoundaries || hashNotNeeded)
                {
                    // A bare word "value" is rewritten only when a delimiter or the string edge
                    // sits on both sides of it, so identifiers that contain "value" are left
                    // untouched.
                    var regex = new Regex(@"(?i)(^|[ \+\-\/\*\#\\,\(\)\n])value(?=$|[ \+\-\/\*\#\\,\)\n])");
                    var repl = $"{VariableController.VariablePrefix}e_value";
                    expressionCandidate = regex.Replace(expressionCandidate, m => m.Groups[1].Value + repl);
                }

                String withoutHash = expressionCandidate.Trim('#');

                // Pre-pass: for loadfile()/filesafe() calls, preprocess the literal path argument
                // (path vars, %VARS%, slash conversions) before evaluation.  The
                // pre-processed literal only exists for the duration of this call and is then
                // discarded — configured actions are never touched.
                String preprocessedForFileFunctions = PreprocessFileFunctionArguments(withoutHash, contextID);

                // The long prefixes are shortened before the general "@" replacement; in the other
                // order "@local_x" would become prefix+"local_x" and would not match the bound
                // name.
                String replaced = preprocessedForFileFunctions.Replace("@local_", "@l_").Replace("@event_", "@e_").Replace("@timer_", "@t_").Replace("@", VariableController.VariablePrefix);
                Expression? expression = new Expression(replaced);
                // "value" is always bound, even when the expression does not use it; a null input
                // was replaced by 0 above, so the binding never receives null.
                expression.Bind($"{VariableController.VariablePrefix}e_value", value);
                var variables = GetVariables(expressionCandidate);
                expressionCandidate = HandleDoubleHashEnd(expressionCandidate, true);
                if (variables.Count > 0)
                {
                    variableFound = true;
                    // Distinct keeps a variable that appears several times from being looked up
                    // and bound more than once.
                    var variablesList = variables.Select(x => x.Value.Trim(customValueTrim)).Distinct().ToList();

                    foreach (var variable in variablesList)
                    {
                        if (ScriptTimerController.IsTimer(variable))
                        {
                            string shortName = ScriptTimerController.ShortName(variable);
                            object? val = ScriptTimerController.GetTimerValue(contextID, shortName);
                            expression.Bind($"{VariableController.VariablePrefix}{shortName}", val);
                        }
                        else if (variable.StartsWith("e_") || variable.StartsWith("event_"))
                        {
                            string shortName = VariableController.ShortName(variable, true);
                            object? val = VariableController.GetVariable(CommandID, shortName);
                            expression.Bind($"{VariableController.VariablePrefix}{shortName}", val);
                        }
                        else
                        {
                            string shortName = VariableController.ShortName(variable, true);
                            object? val = VariableController.GetVariable(contextID, shortName);
                            expression.Bind($"{VariableController.VariablePrefix}{shortName}", val);
                        }
                    }
                }

                var evaluatedValue = expression.Eval();
                
                // Normalize decimal results, unless an explicit typecast (decimals(...), fp(...))
                // asks for the value to be left unchanged.
                if (evaluatedValue is decimal evaluatedDecimal && !ForceUnchangedDecimal(expressionCandidate))
                {
                    // Round-tripping through "G29" drops trailing zeros from the decimal scale,
                    // e.g. 2.500 becomes 2.5, so the text substituted back into the script carries
                    // no padding zeros.
                    evaluatedValue = decimal.Parse(evaluatedDecimal.ToString("G29", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                }
                
                return evaluatedValue;
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel3)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"{nameof(Script_Action)}:GetSomeValueFromExpr [{contextID} exception evaluating expression '{text}' using value '{value}': {ex}]");
                
                // Graceful handling via hashNotNeeded flag:
                // If true, treat the raw literal value as a constant string literal.
                // If false, return the passed-in context fallback value.
                return hashNotNeeded ? text : value;
            }
        }

        /// <summary>
        /// A new Regex is built on every call. Hash-free mode also matches a name at the end of the
        /// text, where the strict pattern needs a delimiter after it.
        /// </summary>
        private static MatchCollection GetVariables(string useText)
        {
            string regex = GlobalSettings.advancedSettings.HashNotNeeded ? customvalueReferenceRegexAllowBare : customvalueReferenceRegex;
            Regex regCVR = new Regex(regex);
            var variables = regCVR.Matches(useText);
            return variables;
        }

        /// <summary>
        /// Returns an empty string, not null, when no vartype call is found; the caller checks for
        /// both.
        /// </summary>
        internal string VarTypeReferenced(string text)
        {
            if (!GetBoundaries(text, out int headPos, out int endPos))
            {
                return String.Empty;
            }

            var expression = text[(headPos + 1)..endPos];

            Match match = VarTypeRegex.Match(expression);
            if (!match.Success)
            {
                return String.Empty;
            }

            string varName = match.Groups["name"].Value;
            object? varValue = VariableController.GetVariable(this.ContextID, varName);

            // A variable that does not exist comes back as a non-numeric value and is reported as
            // "STR".
            return varValue is int ? "INT" : (varValue is decimal ? "FP" : "STR");
        }

        /// <summary>
        /// Finds the first call name( of one of the given functions, ignoring case and names glued
        /// to a longer identifier; returns its index and whether one was found.
        /// </summary>
        private static (int index, bool found) FindFirstCallIndex(string text, IEnumerable<string> functions)
        {
            var names = functions?.Where(x => !string.IsNullOrWhiteSpace(x)).Select(Regex.Escape).ToList();
            if (string.IsNullOrEmpty(text) || names == null || names.Count == 0)
                return (-1, false);
            var m = Regex.Match(text, @"(?<![A-Za-z0-9_])(" + string.Join("|", names) + @")\s*\(", RegexOptions.IgnoreCase);
            return m.Success ? (m.Index, true) : (-1, false);
        }

        /// <summary>
        /// Only a formula whose entire content is a single loadfile(...) call matches, because of
        /// the anchored regex.
        /// </summary>
        internal bool loadfileReferenced(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            bool noHashNeeded = GlobalSettings.advancedSettings?.HashNotNeeded ?? false;
            string innerText;

            if (GetBoundaries(text, out int headPos, out int endPos))
            {
                innerText = text[(headPos + 1)..endPos];
            }
            else if (noHashNeeded)
            {
                innerText = text;
            }
            else
            {
                return false;
            }

            return loadfileRegex.IsMatch(innerText);
        }

        /// <summary>
        /// True only when decimals( or fp( appears and no int( comes before it. Because -1 is
        /// compared with indexOf, an int( before a missing function does not count.
        /// </summary>
        internal bool ForceUnchangedDecimal(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            int intIndex = text.IndexOf("int(", StringComparison.InvariantCultureIgnoreCase);
            int decimalsIndex = text.IndexOf("decimals(", StringComparison.InvariantCultureIgnoreCase);
            int fpIndex = text.IndexOf("fp(", StringComparison.InvariantCultureIgnoreCase);

            if (decimalsIndex == -1 && fpIndex == -1)
            {
                return false;
            }

            if (intIndex != -1 && (intIndex < decimalsIndex || intIndex < fpIndex))
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Adds messages to msgs and returns false when the text cannot be evaluated. Reset,
        /// default and none tags and library calls always pass, and loadfile is left for runtime.
        /// </summary>
        public bool ValidateExpression(string text, List<string> msgs)
        {
            List<string> calculationMsgs = new List<string>();
            try
            {
                if (ignoreTags.Contains(text.Trim().ToLowerInvariant()))
                {
                    return true;
                }

                // Skip library function calls from timer validation
                // Check if text starts with known library function calls
                var (funcCallIndex, functionCallSkipped) = FindFirstCallIndex(text, GlobalSettings.libraryFunctions);
                if (functionCallSkipped)
                {
                    // Library function call detected - don't validate as timer expression
                    // The function call itself will be validated at runtime
                    return true;
                }

                bool noHashNeeded = GlobalSettings.advancedSettings?.HashNotNeeded ?? false;
                string expressionText = text;

                Match? match = Regex.Match(expressionText, valueReferenceRegex);    // Need to replace functions and custom values with some value before being able to calculate it's result
                while (match.Success)                                               // Replace value with @e_value
                {
                    var seccondMatch = match.Value;

                    // The regex match keeps the delimiter characters on both sides, so they are
                    // put back around the replacement; the matched text is escaped and replaced,
                    // then the text is matched again, so a value that shares its delimiter with
                    // the one before is replaced too.
                    var prefix = seccondMatch.Substring(0, 1) == "v" ? String.Empty : seccondMatch.Substring(0, 1);
                    var suffix = seccondMatch.Substring(seccondMatch.Length - 1, 1) == "e" ? String.Empty : seccondMatch.Substring(seccondMatch.Length - 1, 1);
                    expressionText = Regex.Replace(expressionText, Regex.Escape(seccondMatch), $"{prefix}{VariableController.VariablePrefix}e_value{suffix}");
                    match = Regex.Match(expressionText, valueReferenceRegex);
                }

                if (loadfileReferenced(expressionText))
                {
                    return true;
                }

                if (noHashNeeded)
                {
                    // Use negative lookbehind to avoid matching @value
                    expressionText = Regex.Replace(expressionText, @"(?i)(?<!@)\bvalue\b", $"{VariableController.VariablePrefix}e_value");
                }

                expressionText = expressionText.Trim('#')
                                         .Replace("@local_", "@l_")
                                         .Replace("@event_", "@e_")
                                         .Replace("@", VariableController.VariablePrefix);

                // Variables are detected on the original text, since the prefixed text no longer
                // contains '@'.
                var matches = GetVariables(text);
                if (matches.Count == 0)
                {
                    var expression = new Expression(expressionText);
                    expression.Bind($"{VariableController.VariablePrefix}e_value", 1);
                    var result = expression.Validate(ref calculationMsgs, false);
                    if (!result)
                        msgs.AddRange(calculationMsgs);
                    return result;
                }

                List<string> variables = matches.Select(x => VariableController.ShortName(x.Value.Trim(customValueTrim), true) ).Distinct().ToList();

                if (TryAnyTypeCombination(expressionText, variables))
                {
                    return true;
                }

                var msg = $"Expression '{text}' cannot be calculated.";
                msgs.Add(msg);
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"{nameof(Script_Action)}:{nameof(ValidateExpression)} [{msg}]");
                return false;
            }
            catch(Exception e)
            {
                var msg = $"Expression '{text}' cannot be calculated ({e.Message})";
                msgs.Add(msg);
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"{nameof(Script_Action)}:{nameof(ValidateExpression)} [{msg}]");
                return false;
            }

            
        }


        /// <summary>
        /// Tries every string, int, decimal and bool assignment and accepts the first one that
        /// evaluates. The cost is 4^n evaluations, e.g. 4 variables need 256 tries.
        /// </summary>
        private bool TryAnyTypeCombination(string expressionText, List<string> vars)
        {
            var types = new[] { "string", "int", "decimal", "bool" };
            int n = vars.Count;

            // Base-4 counting: digit j of i picks the type of variable j, e.g. i=6 with two
            // variables gives types [2,1], which is decimal, int.
            int combinations = (int)Math.Pow(types.Length, n);

            for (int i = 0; i < combinations; i++)
            {
                var typePattern = new int[n];
                int tmp = i;

                for (int j = 0; j < n; j++)
                {
                    typePattern[j] = tmp % types.Length;
                    tmp /= types.Length;
                }

                var expression = new Expression(expressionText);
                expression.Bind($"{VariableController.VariablePrefix}e_value", 1);

                for (int j = 0; j < n; j++)
                {
                    string name = $"{VariableController.VariablePrefix}{vars[j]}";
                    switch (types[typePattern[j]])
                    {
                        case "string":
                            expression.Bind(name, CheckString);
                            break;
                        case "int":
                            expression.Bind(name, 1);
                            break;
                        case "decimal":
                            expression.Bind(name, 1.1234567890122332534876m);
                            break;
                        case "bool":
                            expression.Bind(name, true);
                            break;
                    }
                }

                try
                {
                    var result = expression.Eval();
                    return true;
                }
                catch
                {
                    // try the next combination
                }
            }

            return false;
        }

        /// <summary>
        /// A 1000-character digit string is built once per instance, so string bindings are long
        /// enough for substring-style functions.
        /// </summary>
        private string CheckString
        {
            get
            {
                if (String.IsNullOrEmpty(checkString))
                {
                    checkString = String.Concat(Enumerable.Repeat(pattern, 100));
                }
                return checkString;
            }
        }

        private bool CheckCombination(int pattern, Expression expression, List<string> variables)
        {
            for (int i = 0; i < variables.Count; i++)
            {
                expression.Bind($"{VariableController.VariablePrefix}{variables[i]}", UseString(pattern, i) ? CheckString : 1);
            }

            var result = expression.Eval();

            return true;
        }

        private static bool UseString(int number, int position)
        {
            int shifted = number >> position;    // Shift the number to the right by position bits
            int bit = shifted & 1;               // Isolate the least significant bit
            return bit == 1;                     // Check if the least significant bit is set
        }

        public List<String> GetReferencedVariables(string text)
        {
            List<String> list = new List<string>();
            if (String.IsNullOrWhiteSpace(text))
            {
                return list;
            }

            try
            {
                var matches = GetVariables(text);
                foreach (Match match in matches)
                {
                    list.Add(VariableController.ShortName(match.Value.Trim(customValueTrim), true));

                }
                return list;
            }
            catch (Exception e)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"{nameof(Script_Action)}:{nameof(GetReferencedVariables)} [Exception evalutating expression '{text}': {e}]");
                return list;
            }


        }



        /// <summary>
        /// A value expression starts from the stored "value" variable when it exists and is clamped
        /// to 0..limit; otherwise the constant Value is truncated toward zero.
        /// </summary>
        internal int GetIntValue(string ContextId, int limit)
        {
            int value = Value switch { 
                int i => i,
                decimal d => (int)d,
                _ => 0,
            };
            if (IsExpressionOrValueReference(this.ValueText, out string valueExpression))
            {  // eg value or a Timer variable 
                value = VariableController.GetValueVariableIfExists(this.CommandID, VariableController.ValueValue) ?? value;
                value = Tools.LimitToIntRange(GetIntValueFromExpression(ContextId, valueExpression, value), 0, limit);
            }
            return value;
        }

        internal int GetControl(string ContextId, int limit)
        {
            int value = Control;
            if (IsExpressionOrValueReference(this.ControlText, out string controllerExpression))
            {  // eg control or a Timer variable 
                value = VariableController.GetValueVariableIfExists(this.CommandID, VariableController.ValueControl) ?? value;
                value = Tools.LimitToIntRange(GetIntValueFromExpression(ContextId, controllerExpression, value), 0, limit);
            }
            return value;
        }

        /// <summary>
        /// The result is zero-based. The expression runs in the config's numbering and
        /// FirstChannelNumber is subtracted after clamping, e.g. 1 with first channel 1 becomes 0.
        /// </summary>
        internal int GetChannel(string ContextId, Script_Config config)
        {
            int value = Channel;
            if (IsExpressionOrValueReference(this.ChannelText, out string channelExpression))
            {  // eg channel or a Timer variable 
                value = VariableController.GetValueVariableIfExists(this.CommandID, VariableController.ValueChannel) ?? value;
                value = Tools.LimitToChannelRange(GetIntValueFromExpression(ContextId, channelExpression, value), config.FirstChannelNumber) - config.FirstChannelNumber;
            }
            return value;
        }



        /// <summary>
        /// Builds a log line from the raw texts, not resolved values. Newlines become '¤', so each
        /// step stays on one log line.
        /// </summary>
        public override string ToString()
        {
            switch (this.ActionType)
            {
                case eAction_Type.CC:
                    return $"CC:{this.Channel},{this.GetControl()},{this.GetValue()}";
                case eAction_Type.Text:
                    return "Text:" + this.ValueText.Replace(System.Environment.NewLine, "¤");
                case eAction_Type.TextUpper:
                    return "TextUpper:" + this.ValueText.Replace(System.Environment.NewLine, "¤");
                case eAction_Type.Image:
                    return "Image:" + this.Path;
                case eAction_Type.Wait:
                    return $"Wait:{this.WaitTime}";
                case eAction_Type.Sysex:
                    return "Sysex:" + this.Sysex;
                case eAction_Type.PC:
                    return $"PC:{this.Channel},{this.GetControl()}";
                case eAction_Type.NoteOn:
                    return $"NoteOn:{this.Channel},{this.GetControl()},{this.GetValue()}";
                case eAction_Type.NoteOff:
                    return $"NoteOff:{this.Channel},{this.GetControl()},{this.GetValue()}";
                case eAction_Type.State:
                    return string.IsNullOrWhiteSpace(this.ValueText) ? "State:" + Enum.GetName(typeof(eState), State) : "State:" + this.GetValue();
                case eAction_Type.FirstChannel:
                    return $"FirstChannel:{this.Value}";
                case eAction_Type.TriggerOnLocalMidiEvents:
                    return $"TriggerOnLocalMidiEvents:{this.Value}";                
                case eAction_Type.NextPress:
                    return $"NextPress:{this.Value}";
                case eAction_Type.TimeCode:
                    return "TimeCode";
                case eAction_Type.Init:
                    return "Init";
                case eAction_Type.Variable:
                    return "Variable:" + this.Variable+","+this.GetValue();
                case eAction_Type.NRPN:
                    return $"NRPN:{this.Channel},{this.GetControl()},{this.GetValue()}";
                case eAction_Type.DeepLink:
                    // DeepLink actions are logged with a "CP" prefix.
                    return $"CP:{this.Channel},{this.GetValue()}";
                case eAction_Type.Key:
                    return "Key:" + this.ValueText.Replace(System.Environment.NewLine, "¤");
                case eAction_Type.Icon:
                    return "Icon:" + this.Path;
                case eAction_Type.IconUpper:
                    return "IconUpper:" + this.Path;
                case eAction_Type.IconLeft:
                    return "IconLeft:" + this.Path;
                case eAction_Type.IconRight:
                    return "IconRight:" + this.Path;
                case eAction_Type.FaderValue:
                    return "Value:" + this.GetValue();
                case eAction_Type.VpotValue:
                    return "VPot:" + this.GetValue();
                case eAction_Type.VUValue:
                    return "VU:" + this.GetValue();
                case eAction_Type.Design:
                    return "Design:" + this.ValueText;
                case eAction_Type.Timer:
                    return "Timer:" + Variable+","+ValueText;
                case eAction_Type.Speed:
                    return "Speed:" + this.GetValue();
                case eAction_Type.IconPosition:
                    var x = "X:" + (String.IsNullOrWhiteSpace(this.XPositionText) ? this.XPosition.ToString() : this.XPositionText);
                    var y = "Y:" + (String.IsNullOrWhiteSpace(this.YPositionText) ? this.YPosition.ToString() : this.YPositionText);
                    return "IconPosition:" + x + ", " + y;
                case eAction_Type.IconSize:
                    var size = String.IsNullOrWhiteSpace(this.SizeText) ? this.Size.ToString() : this.SizeText;
                    return "IconSize:" + size;
                case eAction_Type.IconUpperPosition:
                    var ux = "X:" + (String.IsNullOrWhiteSpace(this.XPositionText) ? this.XPosition.ToString() : this.XPositionText);
                    var uy = "Y:" + (String.IsNullOrWhiteSpace(this.YPositionText) ? this.YPosition.ToString() : this.YPositionText);
                    return "IconUpperPosition:" + ux + ", " + uy;
                case eAction_Type.IconUpperSize:
                    var usize = String.IsNullOrWhiteSpace(this.SizeText) ? this.Size.ToString() : this.SizeText;
                    return "IconSize:" + usize;
                case eAction_Type.Step:
                    var direction = this.BoolValue ? "f" : "v";
                    return "Step:" + direction + ", " + this.GetValue();
                case eAction_Type.MinMax:
                    return "MinMax:" + this.GetValue() + ", " + this.GetHighValue();
                case eAction_Type.Title:
                    return "Key:" + this.ValueText.Replace(System.Environment.NewLine, "¤");
                default:
                    return "Unknown";
            } ;
        }

        private string GetControl()
        {
            if (!String.IsNullOrWhiteSpace(ControlText))
                return ControlText;
            return Control.ToString();
        }

        private string GetValue()
        {
            if (!String.IsNullOrWhiteSpace(ValueText))
                return ValueText.Replace(System.Environment.NewLine, "¤");

            return Value?.ToString() ?? string.Empty;
        }
        private string GetHighValue()
        {
            if (!String.IsNullOrWhiteSpace(HighValueText))
                return HighValueText.Replace(System.Environment.NewLine, "¤");
            return HighValue?.ToString() ?? string.Empty;
        }

        internal virtual bool AllowNoneWithoutHash
        {
            get { return false; }
        }

        internal bool ExplicitString = false;
        List<string> ignoreTags = new List<string>() { "#reset#", "#default#", "#none#" };

        private string? checkString = null;

        const string pattern = "0123456789";



        private static string valueReferenceRegex = @"[ +\-\/\*\#\\,\(\)\n](?i)(value)[ +\-\/\*\#\\,\)\n]";
        private static string customvalueReferenceRegex = @"@\w+[ +.\-/\*\#\n,\)\""<>=&%^]";
        private static string customvalueReferenceRegexAllowBare = @"@\w+(?=[ +.\-/\*\#\n,\)\""<>=&%^]|$)";                                          // when hash is not required
        /// <summary>
        /// The trim set includes Environment.NewLine, whose characters depend on the platform.
        /// </summary>
        private static char[] customValueTrim = $"@ +\\-\\/\\*\\#\\\\,\\)\\\"<>=&%^{Environment.NewLine}".ToCharArray();
        private static readonly System.Text.RegularExpressions.Regex VarTypeRegex = new System.Text.RegularExpressions.Regex(@"^\s*vartype\s*\(\s*@(?<name>\w+)\s*\)\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        private static readonly System.Text.RegularExpressions.Regex loadfileRegex = new System.Text.RegularExpressions.Regex(@"^\s*loadfile\s*\(\s*(?<args>.*)\s*\)\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
}
