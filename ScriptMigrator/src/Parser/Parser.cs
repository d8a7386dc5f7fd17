/*
 * Turns a token list into Command objects, where each command is a bracketed group of
 * parenthesised events followed by braced actions. Parse walks the list, hands each '[' to
 * ParseCommand and skips every other token. ParseCommand calls ParseEvent and ParseAction, which
 * read their arguments through ParseArgs and ReadValue. All of these share and advance one
 * position field, and Current reports an End token once that position leaves the list. Variable
 * tokens are handled specially: names starting t_ or lt_ become timer events or actions, while
 * other variables become variable triggers or assignments whose value is rebuilt into an
 * Expression. Counters and no-progress checks throw to stop runaway loops, with optional
 * diagnostic logging.
 */
using System;
using System.Collections.Generic;
using ScriptMigrator.Core;
using ScriptMigrator.AST;
using StreamDeckLogger;

namespace ScriptMigrator.Parser
{
    public class Parser
    {        // Defensive accessor for parser position/current token.
        // Never indexes outside the token list.
        private readonly List<Token> tokens;
        /// <summary>
        /// Index of the next unread token. It starts at 0 and only ever increases.
        /// </summary>
        private int pos;

        private Token Current
        {
            get
            {
                if (pos >= 0 && pos < tokens.Count)
                    return tokens[pos];

                // The synthetic End token carries pos as its position, so loops that test for End
                // stop cleanly once the list runs out.
                return new Token(TokenType.End, string.Empty, pos);
            }
        }

        public Parser(List<Token> tokens)
        {
            this.tokens = tokens;
        }

        /// <summary>
        /// Unlike Current, this indexes the list directly and has no End fallback.
        /// </summary>
        private Token Next() => tokens[pos++];

        /// <summary>
        /// Consumes the token only when the type matches. On a mismatch it returns false and leaves
        /// pos unchanged.
        /// </summary>
        private bool Match(TokenType t)
        {
            if (Current.Type == t)
            {
                pos++;
                return true;
            }

            return false;
        }

        /// <summary>
        /// On a mismatch, builds a listing of up to 8 tokens on either side, with the current one
        /// marked "&gt;&gt;". For example, pos=3 in a 100-token list shows indices 0 to 11. The
        /// listing goes only to the log; the thrown message carries just the types and positions.
        /// </summary>
        private void Expect(TokenType t)
        {
            if (Current.Type != t)
            {
                int start = Math.Max(0, pos - 8);
                int end = Math.Min(tokens.Count - 1, pos + 8);

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = start; i <= end; i++)
                {
                    Token tok = tokens[i];
                    sb.Append(i == pos ? ">> " : "   ");
                    sb.Append($"[{i}] {tok.Type} \"{tok.Value}\" tokenPos={tok.Position}");
                    sb.AppendLine();
                }

                if(StreamDeckLogger.MyLogger.ShouldILogLevel3)
                    StreamDeckLogger.MyLogger.Log(MyLogger.MyTracingLevel.Error, $"Expect failed: expected {t} but got {Current.Type} at pos={pos} tokenPos={Current.Position}\n{sb.ToString()}");

                throw new Exception($"Unexpected token: {Current.Type} (expected {t}) at pos={pos} tokenPos={Current.Position}");
            }

            pos++;
        }

        /// <summary>
        /// Only '[' starts a command; every other token outside a command is skipped one at a time.
        /// Commands are returned in source order.
        /// </summary>
        public List<Command> Parse()
        {
            if(StreamDeckLogger.MyLogger.ShouldILogLevel3)
                MyLogger.Log(MyLogger.MyTracingLevel.Debug, $"Parse started. tokens.Count={tokens.Count}, last={tokens[^1].Type} pos={tokens[^1].Position}");

            if(StreamDeckLogger.MyLogger.ShouldILogLevel3)
                MyLogger.Log(MyLogger.MyTracingLevel.Debug, $"First token       {tokens[0].Type,-28} \"{tokens[0].Value}\" pos={tokens[0].Position}");

            List<Command> commands = new List<Command>();

            // Counts how many loop iterations have started at each token index. Reaching 1000 at
            // one index is treated as a cycle and throws.
            Dictionary<int, int> spinGuard = new Dictionary<int, int>(2048);
            int lastPos = -1;
            int lastHeartbeatPos = -1;
            int tick = 0;

            while (Current.Type != TokenType.End)
            {
                tick++;

                if (spinGuard.TryGetValue(pos, out int count))
                {
                    count++;
                    spinGuard[pos] = count;

                    if (count == 1000)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel3)
                            MyLogger.Log(MyLogger.MyTracingLevel.Debug, $"Parse cycle detected at pos={pos} token={Current.Type} value=\"{Current.Value}\" tokenPos={Current.Position}");

                        throw new Exception($"Parse cycle detected at pos={pos} token={Current.Type} value=\"{Current.Value}\" tokenPos={Current.Position}");
                    }
                }
                else
                {
                    spinGuard[pos] = 1;
                }

                // Logs a heartbeat every 50000 iterations, or whenever pos did not move since the
                // previous iteration. Repeats at the same position are suppressed except on
                // multiples of 200000.
                if (tick % 50000 == 0 || pos == lastPos)
                {
                    if (pos != lastHeartbeatPos || tick % 200000 == 0)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel3)
                            MyLogger.Log(MyLogger.MyTracingLevel.Debug, $"Parse heartbeat: ticks={tick} pos={pos}/{tokens.Count} token={Current.Type} value=\"{Current.Value}\" tokenPos={Current.Position} commands={commands.Count}");

                        lastHeartbeatPos = pos;
                    }
                }

                lastPos = pos;

                // Checked before each new command, so parsing stops once more than 50000 commands
                // have been collected.
                if (commands.Count > 50000)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel3)
                        MyLogger.Log(MyLogger.MyTracingLevel.Error, $"Parse abort: too many commands ({commands.Count}). pos={pos}/{tokens.Count} token={Current.Type} value=\"{Current.Value}\" tokenPos={Current.Position}");

                    throw new Exception($"Parse abort: too many commands ({commands.Count}).");
                }

                // ParseCommand consumes through the closing ']' or throws, so pos moves forward on
                // this path.
                if (Current.Type == TokenType.LBracket)
                {
                    Command? cmd = ParseCommand();
                    if (cmd != null)
                        commands.Add(cmd);
                }
                else
                {
                    // Skip any token outside a command.
                    pos++;
                }
            }

            if(StreamDeckLogger.MyLogger.ShouldILogLevel3)
                MyLogger.Log(MyLogger.MyTracingLevel.Debug, $"Parse ended. commands={commands.Count}");

            return commands;
        }

        /// <summary>
        /// The grammar is fixed: after '[' come zero or more '(' events, then zero or more '{'
        /// actions, then ']'. An event after an action, or any other token, makes the closing
        /// Expect throw. Example: [(cc:1,7,*){send: x}] gives one event and one action.
        /// </summary>
        private Command? ParseCommand()
        {
            int entryPos = pos;

            Expect(TokenType.LBracket);

            Command cmd = new Command();
            // Both loops share this counter, so the detailed before/after logging covers only the
            // first 50 events and actions combined.
            int guard = 0;
            while (Current.Type == TokenType.LParen)
            {
                guard++;

                if (guard <= 50)
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel3)
                        MyLogger.Log(MyLogger.MyTracingLevel.Error,
                            $"ParseCommand BEFORE ParseEvent: guard={guard} entryPos={entryPos} pos={pos}/{tokens.Count} token={Current.Type} value=\"{Current.Value}\" tokenPos={Current.Position}");

                int beforeEventPos = pos;
                EventNode? ev = ParseEvent();

                if (guard <= 50)
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel3)
                        MyLogger.Log(MyLogger.MyTracingLevel.Error,
                            $"ParseCommand AFTER  ParseEvent: guard={guard} startPos={beforeEventPos} newPos={pos} token={Current.Type} value=\"{Current.Value}\" tokenPos={Current.Position}");

                if (ev != null)
                    cmd.Events.Add(ev);

                // Throws if an event consumed nothing, so the loop cannot stay on the same '('.
                if (pos == beforeEventPos)
                    throw new Exception($"ParseCommand made no progress in event loop. pos={pos} token={Current.Type} value=\"{Current.Value}\"");
            }

            while (Current.Type == TokenType.LBrace)
            {
                guard++;

                if (guard <= 50)
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel3)
                        MyLogger.Log(MyLogger.MyTracingLevel.Error,
                            $"ParseCommand BEFORE ParseAction: guard={guard} entryPos={entryPos} pos={pos}/{tokens.Count} token={Current.Type} value=\"{Current.Value}\" tokenPos={Current.Position}");

                int beforeActionPos = pos;
                ActionNode? act = ParseAction();

                if (guard <= 50)
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel3)
                        MyLogger.Log(MyLogger.MyTracingLevel.Error,
                            $"ParseCommand AFTER  ParseAction: guard={guard} startPos={beforeActionPos} newPos={pos} token={Current.Type} value=\"{Current.Value}\" tokenPos={Current.Position}");

                if (act != null)
                    cmd.Actions.Add(act);

                if (pos == beforeActionPos)
                    throw new Exception($"ParseCommand made no progress in action loop. pos={pos} token={Current.Type} value=\"{Current.Value}\"");
            }

            Expect(TokenType.RBracket);

            return cmd;
        }

        /// <summary>
        /// The handler name is captured before any token is consumed, so it is set only when the
        /// first token after '(' is an identifier. Events that start with a variable keep
        /// HandlerName null.
        /// </summary>
        private EventNode? ParseEvent()
        {
            Expect(TokenType.LParen);

            EventNode ev = new EventNode();

            // The name is lower-cased and trailing '+' signs are removed, so "CC+" becomes "cc".
            ev.HandlerName = Current.Type == TokenType.Identifier
                ? Current.Value.ToLower().TrimEnd('+')
                : null;

            if (Current.Type == TokenType.Variable)
            {
                // Variable-trigger event: (@var: value)
                // Migrate into normalized (variable: name, value) event node.
                string varName = Current.Value;
                // varName is taken straight from the token, so no '@' is prepended here, unlike in
                // ReadValue.
                Next();

                Expect(TokenType.Colon);

                // Only one value is read after the colon; a second value makes the following
                // Expect(RParen) throw.
                string varValue = ReadValue();

                // Names starting t_ or lt_ are timers, not variables. For example, (@t_blink: 500)
                // becomes a timer event with args [t_blink, 500], which ConditionBuilder turns
                // into a name and time test.
                if (!string.IsNullOrWhiteSpace(varName) &&
                    (varName.StartsWith("lt_", StringComparison.OrdinalIgnoreCase) ||
                     varName.StartsWith("t_", StringComparison.OrdinalIgnoreCase)))
                {
                    ev.Name = "timer";
                    ev.Args = new List<string> { varName, varValue };
                    Expect(TokenType.RParen);
                    return ev;
                }

                // Other variables become variable triggers. VariableValue keeps the raw text, such
                // as "5", "*" or "1-10", so the condition builder can interpret wildcards and
                // ranges.
                ev.VariableTrigger = true;
                ev.Name = "variable";
                ev.VariableName = varName;
                ev.VariableValue = varValue;

                Expect(TokenType.RParen);
                return ev;
            }

            if (Current.Type == TokenType.Identifier)
            {
                ev.Name = Current.Value.ToLower().TrimEnd('+');
                Next();
            }

            // The colon and args are optional, so "(timer)" yields an event with a name and leaves
            // Args untouched.
            if (Match(TokenType.Colon))
            {
                ev.Args = ParseArgs();
            }

            Expect(TokenType.RParen);

            return ev;
        }

        /// <summary>
        /// Mirrors ParseEvent for the part inside braces. A variable token gives a timer action or
        /// an assignment; otherwise the action has an optional lower-cased name and optional
        /// colon-separated args. Unlike event names, action names keep any trailing '+'.
        /// </summary>
        private ActionNode? ParseAction()
        {
            Expect(TokenType.LBrace);

            ActionNode action = new ActionNode();

            if (Current.Type == TokenType.Variable)
            {
                // Variable command: {@test: "wheel"}
                string name = Current.Value;
                Next();

                Expect(TokenType.Colon);

                // Example: {@test: "wheel"} reads the raw value with its quotes, which
                // ParseExpressionValueFromRaw then turns into a StringExpr holding wheel.
                string raw = ReadValue();

                if (!string.IsNullOrWhiteSpace(name) &&
                    (name.StartsWith("lt_", StringComparison.OrdinalIgnoreCase) ||
                     name.StartsWith("t_", StringComparison.OrdinalIgnoreCase)))
                {
                    // Timer commands are not variable writes.
                    action.VariableAssign = false;
                    action.VariableName = null;
                    action.Value = null;
                    // Timer actions carry both the name and the raw value as args, with
                    // VariableName and Value cleared.
                    action.Name = "timer";
                    action.Args = new List<string> { name, raw };
                }
                else
                {
                    // Non-timer values are rebuilt into typed expressions, and the assignment
                    // target keeps the name as taken from the token.
                    Expression parsedValue = ParseExpressionValueFromRaw(raw);
                    action.VariableAssign = true;
                    action.VariableName = name;
                    action.Value = parsedValue;
                }
                Expect(TokenType.RBrace);
                return action;
            }

            if (Current.Type == TokenType.Identifier)
            {
                action.Name = Current.Value.ToLower();
                Next();
            }

            if (Match(TokenType.Colon))
            {
                action.Args = ParseArgs();
            }

            Expect(TokenType.RBrace);

            return action;
        }

        private Expression ParseExpressionValueFromRaw(string raw)
        {
            // Reconstruct value types from the raw literal.
            // ReadValue() converts values to quoted/unquoted strings, but these literals are stable enough
            // to re-classify here.

            if (string.IsNullOrWhiteSpace(raw))
            {
                // Blank input returns early, which also keeps raw[0] below from being read on an
                // empty string.
                return new ConstantExpr { Value = raw };
            }

            // Expression payload: #...#
            if (raw.Length >= 2 && raw[0] == '#' && raw[raw.Length - 1] == '#')
            {
                // The length of at least 2 keeps the substring length non-negative; "##" gives an
                // empty inner expression.
                string inner = raw.Substring(1, raw.Length - 2);
                ExpressionParser exprParser = new ExpressionParser(inner);
                return exprParser.Parse();
            }

            // String literal: "...".
            if (raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"')
            {
                string unwrapped = raw.Substring(1, raw.Length - 2);

                // Variable-assignment expressions are lexed as string literals: "#expr#"
                // Promote those to Expression AST nodes so the emitter can emit raw expression code.
                if (unwrapped.Length >= 2 && unwrapped[0] == '#' && unwrapped[unwrapped.Length - 1] == '#')
                {
                    string inner = unwrapped.Substring(1, unwrapped.Length - 2);
                    ExpressionParser exprParser = new ExpressionParser(inner);
                    return exprParser.Parse();
                }

                return new StringExpr { Value = unwrapped };
            }

            // Variable reference: @name
            if (raw[0] == '@')
            {
                // The '@' is kept as part of the Name.
                return new VariableExpr { Name = raw };
            }

            // Numeric or bare identifier
            return new ConstantExpr { Value = raw };
        }

        /// <summary>
        /// Reads values until ')', '}' or End, with commas optional between them. For example, "1,
        /// 7, *" gives ["1", "7", "*"], and an immediate ')' gives an empty list.
        /// </summary>
        private List<string> ParseArgs()
        {
            List<string> args = new List<string>();

            while (Current.Type != TokenType.RParen &&
                   Current.Type != TokenType.RBrace &&
                   Current.Type != TokenType.End)
            {
                int before = pos;

                args.Add(ReadValue());

                if (Current.Type == TokenType.Comma)
                    Next();

                // Throws if a value read consumed no token, so the loop cannot repeat on the same
                // position.
                if (pos == before)
                {
                    if(StreamDeckLogger.MyLogger.ShouldILogLevel3)
                        MyLogger.Log(MyLogger.MyTracingLevel.Error, $"Parser made no progress in ParseArgs at token {Current.Type} (\"{Current.Value}\") pos={pos}");

                    throw new Exception($"Parser made no progress in ParseArgs at token {Current.Type} (\"{Current.Value}\") pos={pos}");
                }
            }

            return args;
        }

        /// <summary>
        /// Returns each token as text that marks its kind: strings regain their quotes, variables
        /// get '@', expression tokens get '#' on both sides, and identifiers already starting with
        /// '#' are returned unchanged. Every branch consumes exactly one token, and later stages
        /// tell the kinds apart by the first and last characters.
        /// </summary>
        private string ReadValue()
        {
            if (Current.Type == TokenType.Identifier &&
                Current.Value is { Length: > 0 } &&
                Current.Value[0] == '#')
            {
                // Expression argument: (cc: 3, #@x>=10 && @y==0#)
                // Preserve the expression payload so later stages can reconstruct the condition/action expression.
                string expr = Current.Value;
                Next();
                return expr;
            }

            if (Current.Type == TokenType.String)
            {
                string s = Current.Value;
                Next();
                return "\"" + s + "\"";
            }

            if (Current.Type == TokenType.Number)
            {
                string n = Current.Value;
                Next();
                return n;
            }

            if (Current.Type == TokenType.Identifier)
            {
                string id = Current.Value;
                Next();
                return id;
            }

            if (Current.Type == TokenType.Variable)
            {
                string v = "@" + Current.Value;
                Next();
                return v;
            }

            if (Current.Type == TokenType.Expression)
            {
                string e = "#" + Current.Value + "#";
                Next();
                return e;
            }

            // Any other token type, such as a comma or bracket, is returned as its raw value and
            // consumed.
            string val = Current.Value;
            Next();
            return val;
        }

        /// <summary>
        /// Uses the same classification as ParseExpressionValueFromRaw, but first reads its own raw
        /// value from the current token through ReadValue.
        /// </summary>
        private Expression ParseExpressionValue()
        {
            string raw = ReadValue();

            if (string.IsNullOrWhiteSpace(raw))
            {
                return new ConstantExpr { Value = raw };
            }

            // Expression payload: #...#
            if (raw.Length >= 2 && raw[0] == '#' && raw[raw.Length - 1] == '#')
            {
                string inner = raw.Substring(1, raw.Length - 2);
                ExpressionParser exprParser = new ExpressionParser(inner);
                return exprParser.Parse();
            }

            // String literal: "...".
            if (raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"')
            {
                string unwrapped = raw.Substring(1, raw.Length - 2);

                // Variable-assignment expressions are lexed as string literals: "#expr#"
                // Promote those to Expression AST nodes so the emitter can emit raw expression code.
                if (unwrapped.Length >= 2 && unwrapped[0] == '#' && unwrapped[unwrapped.Length - 1] == '#')
                {
                    string inner = unwrapped.Substring(1, unwrapped.Length - 2);
                    ExpressionParser exprParser = new ExpressionParser(inner);
                    return exprParser.Parse();
                }

                return new StringExpr { Value = unwrapped };
            }

            // Variable reference: @name
            if (raw[0] == '@')
            {
                return new VariableExpr { Name = raw };
            }

            // Numeric or bare identifier
            return new ConstantExpr { Value = raw };
        }
    }
}
