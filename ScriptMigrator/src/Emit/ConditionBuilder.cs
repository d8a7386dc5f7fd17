/*
 * Turns a parsed trigger (EventNode) into a condition expression string for the target script.
 * Build sends variable triggers to BuildVariableTrigger and dispatches everything else on the
 * lower-cased event name, with one builder per event kind; an unknown name gives null. The MIDI
 * builders read positional Args, skip any "*" wildcard and join the remaining comparisons with "
 * && ". The timer, device, state and sysex builders return null when there are no args. Sysex
 * collapses its byte tokens into one pattern string that is passed to midi.sysex.match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScriptMigrator.AST;

namespace ScriptMigrator.Emit
{
    public static class ConditionBuilder
    {
        /// <summary>
        /// VariableTrigger is checked before Name, so variable-trigger events never reach the
        /// switch. Callers must handle a null result for names not listed here.
        /// </summary>
        public static string? Build(EventNode ev)
        {
            if (ev.VariableTrigger)
            {
                return BuildVariableTrigger(ev);
            }

            string? n = ev.Name;

            switch (n) {
                case "cc":
                    return BuildCC(ev);
                case "noteon":
                    // Note-on and note-off both compare the third argument against a value named
                    // velocity.
                    return BuildNote(ev, "velocity");
                case "noteoff":
                    return BuildNote(ev, "velocity");
                case "pb":
                    return BuildPB(ev);
                case "pc":
                    return BuildPC(ev);
                case "nrpn":
                    return BuildNRPN(ev);
                case "cp":
                    return BuildCP(ev);
                case "timer":
                    return BuildTimer(ev);
                case "sysex":
                    return BuildSysex(ev); 
                case "deviceconnected":
                    return BuildDevice(ev);
                case "devicedisconnected":
                    return BuildDevice(ev);
                case "state":
                    return BuildState(ev);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Produces one of two forms. When HandlerName is "variable", the condition tests the
        /// handler's name and value parameters. Otherwise it compares the variable itself, bare
        /// when it starts with l_ and prefixed with gvar. otherwise. An empty or whitespace
        /// variable name yields null.
        /// </summary>
        private static string? BuildVariableTrigger(EventNode ev)
        {
            string variableName = ev.VariableName?.Trim() ?? string.Empty;
            string expectedRaw = ev.VariableValue?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(variableName))
                return null;

            // The comparison ignores case, so "Variable" or "VARIABLE" also selects the name/value
            // form.
            bool isVariableTrigger = string.Equals(ev.HandlerName, "variable", StringComparison.OrdinalIgnoreCase);

            if (isVariableTrigger)
            {
                //DM's `variable` trigger is about @globals. Local variables are not global-changed events.
                if (variableName.StartsWith("l_", StringComparison.OrdinalIgnoreCase))
                    return "false/* cannot migrate local variable trigger (@" + variableName + ":" + expectedRaw + ") to OnGlobalVariableChanged(name,value) */";

                // In DM's variable triggers, '*' means "wildcard".
                // Any value matches, so only the name is checked.
                if (expectedRaw == "*" || string.IsNullOrWhiteSpace(expectedRaw))
                    return "name==\"" + variableName + "\"";

                // A range needs a dash that is neither the first nor the last character, so "-5"
                // stays a plain equality. Example: "10-3" parses to 10 and 3, the two are swapped,
                // and the result is name=="x" && value>=3 && value<=10.
                int rangeDashForTrigger = expectedRaw.IndexOf('-');
                if (rangeDashForTrigger > 0 && rangeDashForTrigger < expectedRaw.Length - 1)
                {
                    // only allow a single dash for a range (exclusive single-dash).
                    if (expectedRaw.LastIndexOf('-') == rangeDashForTrigger)
                    {
                        string fromText = expectedRaw.Substring(0, rangeDashForTrigger).Trim();
                        string toText = expectedRaw.Substring(rangeDashForTrigger + 1).Trim();

                        // If either side is not an integer, as in "a-b", control falls through to
                        // the plain equality below, which uses the raw text.
                        if (int.TryParse(fromText, out int from) && int.TryParse(toText, out int to))
                        {
                            if (from > to)
                            {
                                int tmp = from;
                                from = to;
                                to = tmp;
                            }

                            return "name==\"" + variableName + "\" && value>=" + from + " && value<=" + to;
                        }
                    }
                }

                // expectedRaw is inserted unquoted, so the value is compared exactly as written in
                // the source, including any quotes it carried.
                return "name==\"" + variableName + "\" && value==" + expectedRaw;
            }

            // Names starting with l_ are emitted bare and all others as gvar.name; for example
            // @count:5 becomes gvar.count==5.
            string condOperand = variableName.StartsWith("l_", StringComparison.OrdinalIgnoreCase)
                ? variableName
                : "gvar." + variableName;

            // In DM's variable triggers, '*' means "wildcard".

            if (expectedRaw == "*" || string.IsNullOrWhiteSpace(expectedRaw))
                return "true";

            // Follows the same single-dash range rule as above, but the bounds apply to the
            // operand itself. "1-2-3" has two dashes, so it becomes gvar.x==1-2-3.
            int rangeDash = expectedRaw.IndexOf('-');
            if (rangeDash > 0 && rangeDash < expectedRaw.Length - 1)
            {
                // only allow a single dash for a range (exclusive single-dash).
                if (expectedRaw.LastIndexOf('-') == rangeDash)
                {
                    string fromText = expectedRaw.Substring(0, rangeDash).Trim();
                    string toText = expectedRaw.Substring(rangeDash + 1).Trim();

                    if (int.TryParse(fromText, out int from) && int.TryParse(toText, out int to))
                    {
                        if (from > to)
                        {
                            int tmp = from;
                            from = to;
                            to = tmp;
                        }

                        return $"{condOperand}>={from} && {condOperand}<={to}";
                    }
                }
            }

            return condOperand + "==" + expectedRaw;
        }
        /// <summary>
        /// The third argument may be a range: "0-64" yields value&gt;=0 &amp;&amp; value&lt;=64.
        /// The text is split on dashes, only the first two pieces are used, and neither piece is
        /// parsed as a number.
        /// </summary>
        private static string BuildCC(EventNode ev)
        {
            List<string> c = new List<string>();

            if (ev.Args.Count >= 1 && ev.Args[0] != "*")
                c.Add("channel==" + ev.Args[0]);

            if (ev.Args.Count >= 2 && ev.Args[1] != "*")
                c.Add("control==" + ev.Args[1]);

            if (ev.Args.Count >= 3)
            {
                string val = ev.Args[2];

                if (val == "*")
                {
                    // skip
                }
                else if (val.Contains("-"))
                {
                    string[] parts = val.Split('-');
                    c.Add("value>=" + parts[0]);
                    c.Add("value<=" + parts[1]);
                }
                else
                {
                    c.Add("value==" + val);
                }
            }

            return string.Join(" && ", c);
        }

        /// <summary>
        /// valueName names the third comparison. Example: args [1, 60, *] give channel==1
        /// &amp;&amp; key==60, because the "*" adds nothing.
        /// </summary>
        private static string BuildNote(EventNode ev, string valueName)
        {
            List<string> cond = new List<string>();

            if (ev.Args.Count >= 1 && ev.Args[0] != "*")
                cond.Add("channel==" + ev.Args[0]);

            if (ev.Args.Count >= 2 && ev.Args[1] != "*")
                cond.Add("key==" + ev.Args[1]);

            if (ev.Args.Count >= 3 && ev.Args[2] != "*")
                cond.Add(valueName + "==" + ev.Args[2]);

            return string.Join(" && ", cond);
        }

        /// <summary>
        /// Checks channel, then value; a missing trailing arg simply adds no comparison.
        /// </summary>
        private static string BuildPB(EventNode ev)
        {
            List<string> cond = new List<string>();

            if (ev.Args.Count >= 1 && ev.Args[0] != "*")
                cond.Add("channel==" + ev.Args[0]);

            if (ev.Args.Count >= 2 && ev.Args[1] != "*")
                cond.Add("value==" + ev.Args[1]);

            return string.Join(" && ", cond);
        }

        /// <summary>
        /// Checks channel, then program number, with the same wildcard and missing-arg handling as
        /// the other MIDI builders.
        /// </summary>
        private static string BuildPC(EventNode ev)
        {
            List<string> cond = new List<string>();

            if (ev.Args.Count >= 1 && ev.Args[0] != "*")
                cond.Add("channel==" + ev.Args[0]);

            if (ev.Args.Count >= 2 && ev.Args[1] != "*")
                cond.Add("program==" + ev.Args[1]);

            return string.Join(" && ", cond);
        }

        /// <summary>
        /// Checks channel, control and value, each compared verbatim with no range support.
        /// </summary>
        private static string BuildNRPN(EventNode ev)
        {
            List<string> cond = new List<string>();

            if (ev.Args.Count >= 1 && ev.Args[0] != "*")
                cond.Add("channel==" + ev.Args[0]);

            if (ev.Args.Count >= 2 && ev.Args[1] != "*")
                cond.Add("control==" + ev.Args[1]);

            if (ev.Args.Count >= 3 && ev.Args[2] != "*")
                cond.Add("value==" + ev.Args[2]);

            return string.Join(" && ", cond);
        }

        /// <summary>
        /// Checks channel, then pressure; wildcards and missing args are skipped.
        /// </summary>
        private static string BuildCP(EventNode ev)
        {
            List<string> cond = new List<string>();

            if (ev.Args.Count >= 1 && ev.Args[0] != "*")
                cond.Add("channel==" + ev.Args[0]);

            if (ev.Args.Count >= 2 && ev.Args[1] != "*")
                cond.Add("pressure==" + ev.Args[1]);

            return string.Join(" && ", cond);
        }

        /// <summary>
        /// Quotes the timer name when it is not already quoted, and a t_ or lt_ prefix adds an
        /// isGlobal test. Example: args ["t_blink", "500"] give name=="t_blink" &amp;&amp;
        /// isGlobal==true &amp;&amp; time==500.
        /// </summary>
        private static string? BuildTimer(EventNode ev)
        {
            if (ev.Args.Count == 0)
                return null;

            // (timer: "name", time)
            // -> name==name && [isGlobal for t_/lt_ prefixes] && optional(time==time)
            string? nameRaw = ev.Args[0]?.Trim();
            // A blank or "*" name returns null rather than a condition that matches every timer.
            if (string.IsNullOrWhiteSpace(nameRaw) || nameRaw == "*")
                return null;

            string nameExpr = nameRaw;
            if (!(nameExpr.Length >= 2 && nameExpr[0] == '"' && nameExpr[nameExpr.Length - 1] == '"'))
                nameExpr = "\"" + nameExpr + "\"";

            List<string> parts = new List<string>();
            parts.Add("name==" + nameExpr);

            // The t_ check runs first; "lt_x" does not start with t_, so it reaches the lt_
            // branch. Both prefix checks ignore case.
            string raw = nameExpr.Trim().Trim('"');
            if (raw.StartsWith("t_", StringComparison.OrdinalIgnoreCase))
                parts.Add("isGlobal==true");
            else if (raw.StartsWith("lt_", StringComparison.OrdinalIgnoreCase))
                parts.Add("isGlobal==false");

            // The time comparison is left out when the second arg is missing, blank or "*".
            if (ev.Args.Count >= 2 && !string.IsNullOrWhiteSpace(ev.Args[1]) && ev.Args[1] != "*")
                parts.Add("time==" + ev.Args[1].Trim());

            return string.Join(" && ", parts);
        }

        private static string? BuildDevice(EventNode ev)
        {
            if (ev.Args.Count == 0)
                return null;

            // Connect and disconnect events both compare only the device name. A null first arg
            // becomes an empty quoted name.
            string nameExpr = ev.Args[0] ?? string.Empty;
            if (!(nameExpr.Length >= 2 && nameExpr[0] == '"' && nameExpr[nameExpr.Length - 1] == '"'))
                nameExpr = "\"" + nameExpr + "\"";
            return "name==" + nameExpr;
        }
        private static string? BuildState(EventNode ev)
        {
            if (ev.Args.Count == 0)
                return null;

            // The first argument is inserted verbatim, with no quoting or wildcard handling.
            return "state==" + ev.Args[0];
        }

        private static string? BuildSysex(EventNode ev)
        {
            if (ev.Args.Count == 0)
                return null;

            string filter = BuildSysexFilter(ev.Args);

            // The filter is wrapped in double quotes inside the emitted call, so it reaches the
            // runtime as a single string argument.
            return "midi.sysex.match(sysexdata,\"" + filter + "\")";
        }

        private static string BuildSysexFilter(List<string> args)
        {
            // Emit all arguments as a single runtime string of byte tokens.
            // Example: [F0, XX, XX, 0F, 00, XX]
            // Becomes: "F0 XX XX 0F 00 XX"

            List<string> cleaned = args
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .ToList();

            // The cleaned count is only a starting capacity, because dense tokens can add several
            // entries each.
            List<string> compact = new List<string>(cleaned.Count);

            // Normalize into upper-case byte tokens.
            // 1) Two-character tokens (including XX wildcards) are kept as they are.
            // 2) A single character followed by a single character is joined: "X" + "A" -> "XA"
            // 3) Longer tokens are split into character pairs: "F00F00" -> "F0 0F 00"
            for (int i = 0; i < cleaned.Count; i++)
            {
                string tok = cleaned[i];

                // Any two-character token is accepted as a byte, whether or not it is valid hex.
                if (tok.Equals("XX", StringComparison.OrdinalIgnoreCase) || tok.Length == 2)
                {
                    compact.Add(tok.ToUpperInvariant());
                    continue;
                }

                // Joins only when the next token is also one character long. The i++ consumes that
                // partner so it is not processed a second time.
                if (tok.Length == 1 && i + 1 < cleaned.Count && cleaned[i + 1].Length == 1)
                {
                    compact.Add((tok + cleaned[i + 1]).ToUpperInvariant());
                    i++;
                    continue;
                }

                // Dense token group fallback, e.g. "F00F00" -> "F0 0F 00"
                string dense = new string(tok.Where(c => !char.IsWhiteSpace(c)).ToArray());
                // Takes characters two at a time. An odd trailing character produces no output,
                // and neither does a lone single-character token with no single-character partner.
                // Example: "F0F" yields only F0.
                for (int d = 0; d + 1 < dense.Length; d += 2)
                {
                    compact.Add((dense[d] + "" + dense[d + 1]).ToUpperInvariant());
                }
            }

            return string.Join(" ", compact).Trim();
        }
    }
}
