/*
 * Turns parsed script actions into single lines of target script text. Emit handles variable
 * assignments itself and sends every other action through Map by name; names not in Map become a
 * comment line. Each Map entry builds a call string from the action's raw argument strings,
 * converting each one through A and EmitArgAsExpressionOrLiteral. Most entries that need a certain
 * number of arguments return a comment line instead of throwing when arguments are missing or
 * malformed. The optional Command gives access to command-level events, which the timer entry
 * reads its interval from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScriptMigrator.AST;
using ScriptMigrator.Parser;
using ScriptMigrator.Emit;

namespace ScriptMigrator.Spec;

public static class ActionRegistry
{
    /// <summary>
    /// Keys match case-insensitively, so "NoteOn" and "noteon" reach the same entry. Each value
    /// takes the action, its event and the command, and returns one emitted line. Fixed-arity
    /// entries call A for every position; a missing position becomes "" rather than an error, so
    /// "cc" given two arguments emits a third argument of "".
    /// </summary>
    public static readonly Dictionary<string, Func<ActionNode, EventNode, Command, string>> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        // ---------------------------
        // MIDI
        // ---------------------------
        ["cc"] = (a,ev,cmd) =>
            $"midi.sendCC({A(a,0,ev,cmd)},{A(a,1,ev,cmd)},{A(a,2,ev,cmd)});",
        ["noteon"] = (a,ev,cmd) =>
            $"midi.sendNoteOn({A(a,0,ev,cmd)},{A(a,1,ev,cmd)},{A(a,2,ev,cmd)});",
        ["noteoff"] = (a,ev,cmd) =>
            $"midi.sendNoteOff({A(a,0,ev,cmd)},{A(a,1,ev,cmd)},{A(a,2,ev,cmd)});",
        ["pc"] = (a,ev,cmd) =>
            $"midi.sendProgramChange({A(a,0,ev,cmd)},{A(a,1,ev,cmd)});",
        ["pb"] = (a,ev,cmd) =>
            $"midi.sendPitchBend({A(a,0,ev,cmd)},{A(a,1,ev,cmd)});",
        ["nrpn"] = (a,ev,cmd) =>
            $"midi.sendNRPN({A(a,0,ev,cmd)},{A(a,1,ev,cmd)},{A(a,2,ev,cmd)});",
        ["cp"] = (a,ev,cmd) =>
            $"midi.sendChannelPressure({A(a,0,ev,cmd)},{A(a,1,ev,cmd)});",
        ["sysex"] = (a,ev,cmd) =>
            $"midi.sendSysex({JoinArgsAsExpressions(a, ev, cmd, 0)});",
        ["outputport"] = (a,ev,cmd) => $"midi.outputport({A(a,0,ev,cmd)});",
        ["inputport"] = (a,ev,cmd) => $"midi.inputport({A(a,0,ev,cmd)});",
        
        // ---------------------------
        // Display
        // ---------------------------
        ["text"]       = (a,ev,cmd) => $"ui.text({A(a,0,ev,cmd)});",
        ["textupper"]  = (a,ev,cmd) => $"ui.text({A(a,0,ev,cmd)}, true);",
        ["title"]      = (a,ev,cmd) => $"ui.title({A(a,0,ev,cmd)});",
        ["image"]      = (a,ev,cmd) => $"ui.image({A(a,0,ev,cmd)});",
        ["state"]      = (a,ev,cmd) => $"ui.state({A(a,0,ev,cmd)});",
        ["vu"]         = (a,ev,cmd) => $"ui.vu({A(a,0,ev,cmd)},{A(a,1,ev,cmd)});",
        ["vuscale"]    = (a,ev,cmd) => $"ui.vuscale({A(a,0,ev,cmd)});",
        ["design"]     = (a,ev,cmd) => $"ui.design({A(a,0,ev,cmd)});",
        ["speed"]      = (a,ev,cmd) => $"ui.speed({A(a,0,ev,cmd)});",

        // minmax declares (min, max)
        ["minmax"]     = (a,ev,cmd) =>
        {
            // A null or empty argument list cannot give a range at all.
            if (a.Args == null || a.Args.Count == 0) return "// invalid minmax";

            // With two or more arguments each one is emitted separately, and any past the third
            // are dropped.
            if (a.Args.Count >= 2)
                return a.Args.Count >= 3
                    ? $"ui.minmax({A(a,0,ev,cmd)},{A(a,1,ev,cmd)},{A(a,2,ev,cmd)});"
                    : $"ui.minmax({A(a,0,ev,cmd)},{A(a,1,ev,cmd)});";

            // A single argument may carry both bounds as "min-max" text, which is split by hand
            // rather than parsed as an expression.
            var raw = (a.Args[0] ?? string.Empty).Trim();
            var dash = raw.IndexOf('-');
            // Exactly one dash that is neither first nor last is required: "0-127" gives
            // ui.minmax(0,127);, while "-5" (dash at 0) and "1-2-3" (two dashes) both fall
            // through.
            if (dash > 0 && dash < raw.Length - 1 && raw.LastIndexOf('-') == dash)
            {
                var min = raw.Substring(0, dash).Trim();
                var max = raw.Substring(dash + 1).Trim();
                if (!string.IsNullOrEmpty(min) && !string.IsNullOrEmpty(max))
                    return $"ui.minmax({min},{max});";
            }

            // The trimmed original text is kept in the comment so the rejected input stays visible
            // in the output.
            return $"// invalid minmax ({raw})";
        },

        // step can wire step (explicit) and optional numOfSteps
        ["step"]       = (a,ev,cmd) => a.Args.Count switch
        {
            >= 2 => $"ui.step({A(a,0,ev,cmd)},{A(a,1,ev,cmd)});",
            >= 1 => $"ui.step({A(a,0,ev,cmd)});",
            _    => "// invalid step"
        },

        ["valuedisplay"] = (a,ev,cmd) => a.Args.Count switch
        {
            >= 2 => $"ui.valuedisplay({A(a,0,ev,cmd)},{A(a,1,ev,cmd)});",
            >= 1 => $"ui.valuedisplay({A(a,0,ev,cmd)});",
            _    => "// invalid valuedisplay"
        },

        ["display"] = (a,ev,cmd) => a.Args.Count switch
        {
            >= 2 => $"ui.display({A(a,0,ev,cmd)},{A(a,1,ev,cmd)});",
            >= 1 => $"ui.display({A(a,0,ev,cmd)});",
            _    => "// invalid display"
        },

        ["largeicons"] = (a,ev,cmd) => $"ui.largeicons({A(a,0,ev,cmd)});",

        ["vpotendless"] = (a,ev,cmd) => $"ui.vpot.endless({A(a,0,ev,cmd)});",

        ["vpotsize"]   = (a,ev,cmd) =>
        {
            // Without this check, reading Args[0] below would throw on an empty list.
            if (a.Args == null || a.Args.Count == 0)
                return "// invalid vpotsize";

            var raw = (a.Args[0] ?? string.Empty).Trim();

            // Both the quoted and bare spellings of full or half, in any case, map to a boolean
            // literal, so "FULL" gives ui.vpotsizefull(true);.
            if (raw.Equals("\"full\"", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("full", StringComparison.OrdinalIgnoreCase))
                return "ui.vpotsizefull(true);";

            if (raw.Equals("\"half\"", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("half", StringComparison.OrdinalIgnoreCase))
                return "ui.vpotsizefull(false);";

            // Any other value is passed through as an expression or literal and left for the
            // target to interpret.
            return $"ui.vpotsizefull({A(a,0,ev,cmd)});";
        },

        ["vpotspan"]             = (a,ev,cmd) => $"ui.vpot.span({A(a,0,ev,cmd)});",
        ["titlevalueposition"]   = (a,ev,cmd) => $"ui.titlevalueposition({A(a,0,ev,cmd)});",
        ["avoidfader"]           = (a,ev,cmd) => $"ui.avoidfader({A(a,0,ev,cmd)});",
        ["fader"]                = (a,ev,cmd) => $"ui.fader.value({A(a,0,ev,cmd)});",
        ["vpot"]                 = (a,ev,cmd) => $"ui.vpot.value({A(a,0,ev,cmd)});",

        ["value"]      = (a,ev,cmd) => a.Args.Count switch
        {
            >= 2 => $"ui.value({A(a,0,ev,cmd)},{A(a,1,ev,cmd)});",
            >= 1 => $"ui.value({A(a,0,ev,cmd)});",
            _    => "// invalid value"
        },
        ["layout"]     = (a,ev,cmd) => a.Args.Count switch
        {
            >= 2 => $"layout.load({A(a,0,ev,cmd)},{A(a,1,ev,cmd)});",
            >= 1 => $"layout.load({A(a,0,ev,cmd)});",
            _    => "// invalid layout"
        },

        // ---------------------------
        // I/O
        // ---------------------------
        ["key"]        = (a,ev,cmd) => $"io.key({A(a,0,ev,cmd)});",
        ["launch"]     = (a,ev,cmd) => a.Args.Count switch
        {
            >= 2 => $"io.launch({A(a,0,ev,cmd)},{A(a,1,ev,cmd)});",
            >= 1 => $"io.launch({A(a,0,ev,cmd)});",
            _    => "// invalid launch"
        },
        ["input"]      = (a,ev,cmd) => a.Args.Count switch
        {
            >= 3 => $"io.requestInput({A(a,0,ev,cmd)},{A(a,1,ev,cmd)},{A(a,2,ev,cmd)});",
            >= 2 => $"io.requestInput({A(a,0,ev,cmd)},{A(a,1,ev,cmd)});",
            >= 1 => $"io.requestInput({A(a,0,ev,cmd)});",
            _    => "// invalid input"
        },
        ["savetoclipboard"] = (a,ev,cmd) => $"io.saveToClipboard({A(a,0,ev,cmd)});",
        ["savetofile"] = (a,ev,cmd) => $"io.saveFile({A(a,0,ev,cmd)},{A(a,1,ev,cmd)},{A(a,2,ev,cmd)});",
        ["timer"] = (a,ev,cmd) =>
        {
            // DSL syntax: Timer "t_x" "run" (1) | restart | pause | reset
            // "name" can be literal or expression string like "t_" + __i__
            // action can be literal or expression string
            // optional [time] comes from event: event timer "name" [secs]
            if (a.Args == null || a.Args.Count < 2)
                return "// invalid timer";

            var rawNameArg = (a.Args[0] ?? string.Empty).Trim();
            // Quotes are stripped and case is lowered so "Run", "\"run\"" and run all select the
            // same branch below.
            var rawAction = (a.Args[1] ?? string.Empty).Trim().Trim('"').ToLowerInvariant();

            if (string.IsNullOrWhiteSpace(rawNameArg) || string.IsNullOrWhiteSpace(rawAction))
                return "// invalid timer";

            // timer(...) expects a string expression. Keep as-is, but wrap a plain
            // literal in quotes when author passed e.g. t_x without quotes.
            var nameExpr = rawNameArg;
            // A #expr# name is emitted as an expression, and a concatenation like "t_" + __i__
            // passes through as-is. Only a plain unquoted name gets wrapped.
            if (nameExpr.Length >= 2 && nameExpr[0] == '#' && nameExpr[^1] == '#')
                nameExpr = EmitArgAsExpressionOrLiteral(new List<string>{ nameExpr }, 0, ev, cmd);
            else if (!(nameExpr.Length >= 2 && nameExpr[0] == '"' && nameExpr[^1] == '"')
                     && nameExpr.IndexOfAny(new[] { '"', '+' }) < 0)
                nameExpr = $"\"{nameExpr}\"";

            // isGlobal is decided on the name with its quotes removed: "t_x" gives t_x, which
            // starts with t_ and yields true, while "x" yields false. A concatenation keeps its
            // text, so "t_" + __i__ still starts with t_.
            var globalStr = nameExpr.Trim().Trim('"');
            var isGlobal = globalStr.StartsWith("t_", StringComparison.OrdinalIgnoreCase) ? "true" : "false";

            // Interval default from inline event in command-level map events, e.g. event timer "name" [secs]
            var time = "0";
            // Only the first timer event on the command is used; cmd may be null, and then time
            // stays "0".
            var timerEvent = cmd?.Events?.FirstOrDefault(e => string.Equals(e.Name, "timer", StringComparison.OrdinalIgnoreCase));
            // The event's second argument is the interval; a "*" there means no interval, so the
            // "0" default is kept. For event timer "t_a" 2 the time becomes 2.
            if (timerEvent?.Args is { Count: >= 2 } evArgs
                && !string.IsNullOrWhiteSpace(evArgs[1])
                && evArgs[1] != "*")
            {
                time = evArgs[1].Trim();
            }

            // run and restart carry the interval, while pause and reset take only the name and
            // global flag.
            return rawAction switch
            {
                "run"     => $"timer.run({nameExpr}, {time}, {isGlobal});",
                "restart" => $"timer.restart({nameExpr}, {time}, {isGlobal});",
                "pause"   => $"timer.pause({nameExpr}, {isGlobal});",
                "reset"   => $"timer.reset({nameExpr}, {isGlobal});",
                _         => $"// unsupported timer action {rawAction}"
            };
        },

        // ---------------------------
        // List (dial selector UI)
        // ---------------------------
        // listOption "a" "b" "c"
        ["listoptions"] = (a,ev,cmd) => $"list.options({A(a,0,ev,cmd)});",

        // listShow * | "a","b","c"
        // Last arg may be focus="label"
        ["showlist"]    = (a,ev,cmd) =>
        {
            // With no arguments the list is shown without an option string.
            if (a.Args == null || a.Args.Count == 0)
                return "list.show();";

            // Some events may pass more than one arg (e.g. '*' "a" "b"), so preserve trailing args.
            var normalized = a.Args
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .ToList();

            // Blank entries are dropped first, so a list of only blanks also ends up here.
            if (normalized.Count == 0)
                return "list.show();";

            string? focusLabel = null;
            var last = normalized[^1];
            // Only the last argument is treated as a focus marker: focus="b" yields the label "b"
            // with its quotes, and that entry is removed from the options.
            if (last.StartsWith("focus=", StringComparison.OrdinalIgnoreCase))
            {
                focusLabel = last["focus=".Length..].Trim();
                normalized.RemoveAt(normalized.Count - 1);
            }

            // The remaining args are joined raw into one quoted string. For '*' "a" the result is
            // "*,\"a\"", with inner quotes escaped.
            var leftArg = "\"" + string.Join(",", normalized).Replace("\"", "\\\"") + "\"";
            // A quoted label is kept as a literal by EmitArgAsExpressionOrLiteral, while a #expr#
            // label is parsed and emitted as an expression.
            if (!string.IsNullOrWhiteSpace(focusLabel))
                return $"list.show({leftArg}, {EmitArgAsExpressionOrLiteral(new List<string>{ focusLabel }, 0, ev, cmd)});";

            return $"list.show({leftArg});";
        },

        ["hidelist"]   = (a,ev,cmd) => "list.hide();",

        ["focuslist"]  = (a,ev,cmd) => $"list.focus({A(a,0,ev,cmd)});",
    };

    /// <summary>
    /// Passes no command, so command-level events such as a timer interval are unavailable.
    /// </summary>
    public static string Emit(ActionNode action, EventNode ev) => Emit(action, ev, null);

    /// <summary>
    /// Returns exactly one line of output per action, either code or a comment.
    /// </summary>
    public static string Emit(ActionNode action, EventNode ev, Command? cmd)
    {
        // Assignments are recognised before the name lookup, so an assignment never reaches Map.
        if (action.VariableAssign)
        {
            var value = ExpressionEmitter.Emit(action.Value, ev, cmd);
            // A name starting with l_ in any case is emitted unprefixed, but one containing a dot
            // is placed under layout, so l_a.b gives layout.l_a.b=value;.
            if (action.VariableName.StartsWith("l_", StringComparison.OrdinalIgnoreCase))
            {
                return action.VariableName.Contains('.', StringComparison.Ordinal)
                    ? $"layout.{action.VariableName}={value};"
                    : $"{action.VariableName}={value};";
            }

            // All other variables are written under gvar, e.g. x becomes gvar.x=value;.
            return $"gvar.{action.VariableName}={value};";
        }

        // The lookup uses the map's case-insensitive comparer; cmd may still be null here when the
        // two-argument overload was called.
        if (Map.ContainsKey(action.Name))
            return Map[action.Name](action, ev, cmd!);

        return $"// unsupported action {action.Name}";
    }

    // Core helper: emits expressions for function-call args.
    private static string JoinArgsAsExpressions(ActionNode a, EventNode ev, Command? cmd, int startIndex = 0)
    {
        // Returns an empty string when there is nothing from startIndex on, so sysex with no
        // arguments emits midi.sendSysex();.
        if (a.Args == null || a.Args.Count <= startIndex) return string.Empty;

        // Each remaining argument is converted on its own and the results are joined with commas,
        // without spaces.
        return string.Join(",",
            Enumerable.Range(startIndex, a.Args.Count - startIndex)
              .Select(i => A(a, i, ev, cmd)));
    }

    /// <summary>
    /// Short form used by the Map entries to convert the argument at position i of the action.
    /// </summary>
    private static string A(ActionNode a, int i, EventNode ev, Command? cmd) =>
        EmitArgAsExpressionOrLiteral(a.Args, i, ev, cmd);

    /// <summary>
    /// The order of the checks matters: #...# is tried before the quoted-literal case, and @ only
    /// applies to text that is neither.
    /// </summary>
    private static string EmitArgAsExpressionOrLiteral(List<string> args, int argIndex, EventNode ev, Command? cmd)
    {
        // A missing position yields an empty string literal, so entries never index out of range.
        if (args == null || args.Count <= argIndex) return "\"\"";
        var raw = args[argIndex] ?? string.Empty;

        // Parse `#expr#`
        if (raw.Length >= 2 && raw[0] == '#' && raw[^1] == '#')
        {
            // The surrounding # marks are removed and the inner text is parsed into an expression
            // tree, which is then emitted with the event and command as context.
            var inner = raw.Substring(1, raw.Length - 2);
            var parser = new ExpressionParser(inner);
            var expr = parser.Parse();
            return ExpressionEmitter.Emit(expr, ev, cmd);
        }

        // legacy quoted literal
        if (raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"') return raw;

        // Parse `@var` as expression
        if (raw.Length > 0 && raw[0] == '@')
        {
            // Create a VariableExpr and emit it
            var varExpr = new VariableExpr { Name = raw.Substring(1) };
            // @name is handled as a variable reference through the same emitter as parsed
            // expressions, without going through the parser.
            return ExpressionEmitter.Emit(varExpr, ev, cmd);
        }

        // unquoted legacy: keep as raw expression (identifiers, literal, etc)
        return raw;
    }

    /// <summary>
    /// Builds a timer.run call straight from the raw first and second arguments, with no quoting or
    /// expression conversion.
    /// </summary>
    private static string EmitTimer(ActionNode a)
    {
        if (a.Args.Count == 0) return "// invalid timer";

        var name = a.Args[0];

        // A single argument gives timer.run(name); a second argument is added as the interval, and
        // any further arguments are ignored.
        if (a.Args.Count == 1)
        {
            return $"timer.run({name});";
        }
        else
        {
            var ms = a.Args[1];
            return $"timer.run({name},{ms});";
        }
    }
}
