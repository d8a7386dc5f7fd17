using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using StreamDeck_Midi.Script;
using StreamDeck_Midi.Script.ActionsV2;
using StreamDeck_Midi.Script.Commands;
using StreamDeck_Midi.Script.EventsV2;

namespace StreamDeck_Midi.ScriptJint.Migration
{
    internal static class MidiScriptToJavaScriptMigrator
    {
        private const string Version = "1.1";

        // --- JS global-variable expression/assignment helpers (used by whole file) ---
        private static string GlobalVarExpr(string name)
        {
            if (name == null) name = string.Empty;

            string n = name.Trim();

            // strip a leading "@"
            if (n.StartsWith("@", StringComparison.Ordinal)) n = n.Substring(1);

            // page/local variables: l_, t_, lt_
            if (n.StartsWith("l_", StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith("t_", StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith("lt_", StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith("local_", StringComparison.OrdinalIgnoreCase))
            {
                // JS-only page/local variables: use directly
                return n;
            }

            // default to global script variables store
            return "gvar[" + JsString(n) + "]";

        }

        private static string GlobalVarAssign(string name, string rhsExpr)
            => GlobalVarExpr(name) + " = " + rhsExpr + ";";

        // =============================
        // v1.1 local/page variable model
        // - l_/t_/lt_/local_ variables are JS-only and should NOT be stored in gvar.*
        // - MidiScript likes to use "#@l_var*2#" inside one action and read it next action.
        //   We handle that by assigning the result to the local var, e.g.:
        //     t_textIconPage = (t_textIconPage * 2);
        // =============================

        private static bool TryGetLocalJsVarName(string name, out string jsName)
        {
            jsName = null;
            if (name == null) name = string.Empty;

            string n = name.Trim();
            if (n.StartsWith("@", StringComparison.Ordinal)) n = n.Substring(1);

            if (n.StartsWith("l_", StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith("t_", StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith("lt_", StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith("local_", StringComparison.OrdinalIgnoreCase))
            {
                jsName = n;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collect local/page variable names that should be declared *once* at script scope.
        /// This prevents accidental shadowing via inline `var x` inside handlers.
        /// </summary>
        private static HashSet<string> CollectRootLocalJsVars(List<Command> commands)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);

            foreach (Command cmd in commands ?? Enumerable.Empty<Command>())
            {
                foreach (Script_Event ev in (cmd?.Events ?? Enumerable.Empty<IEvent>()).OfType<Script_Event>())
                    AddLocalJsVarsFromString(ev?.OriginalString, ref set);

                foreach (Script_Action sa in (cmd?.Actions ?? Enumerable.Empty<IAction>()).OfType<Script_Action>())
                {
                    if (TryGetLocalJsVarName(sa?.Variable, out string n))
                        set.Add(n);

                    foreach (string s in ActionStrings(sa))
                        AddLocalJsVarsFromString(s, ref set);
                }
            }

            return set;
        }

        /// <summary>
        /// Builds the full script. Timer restarts are added to OnInit, the eval helpers are emitted
        /// only if #...# appears, and handlers are written in ordinal name order so the output is
        /// deterministic for the same input. Null or empty input gives an empty string.
        /// </summary>
        internal static string Migrate(List<Command> commands)
        {
            if (commands == null || commands.Count == 0) return string.Empty;

            var cmds = commands.Where(c => c != null).ToList();
            if (cmds.Count == 0) return string.Empty;

            HashSet<string> localVars = CollectRootLocalJsVars(cmds);

            Dictionary<string, string> timerIntervals = InferTimerIntervals(cmds);

            Dictionary<string, HandlerModel> handlers = BuildHandlers(cmds);

            // Timers found in event definitions still have to be started, so an OnInit handler is
            // created for them even if the script had no Init event.
            if (timerIntervals.Count > 0 && !handlers.ContainsKey("OnInit"))
                handlers.Add("OnInit", new HandlerModel("OnInit", GetHandlerSignature("OnInit")));

            if (handlers.TryGetValue("OnInit", out HandlerModel initHandler) && timerIntervals.Count > 0)
            {
                // Sorting by name makes the order of the timer.restart lines stable across runs.
                foreach (KeyValuePair<string, string> kv in timerIntervals.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    string tName = kv.Key;
                    string tInterval = JsValueOrExpression(kv.Value, "OnInit");
                    initHandler.PreLines.Add("  timer.restart(" + JsString(tName) + ", " + tInterval + ");");
                }
            }

            List<HandlerBlock> pressBlocks = handlers.TryGetValue("OnKeyPressed", out HandlerModel presses)
                ? presses.Blocks.OrderBy(b => b.Order).ToList()
                : new List<HandlerBlock>();

            List<HandlerBlock> releaseBlocks = handlers.TryGetValue("OnKeyReleased", out HandlerModel releases)
                ? releases.Blocks.OrderBy(b => b.Order).ToList()
                : new List<HandlerBlock>();

            // This is computed from the same ordered block lists the press and release emitters
            // use, so the slot numbers agree between press and release.
            Dictionary<int, List<HandlerBlock>> releaseGroupsByPressSlot =
                BuildReleaseGroupsByPressSlot(pressBlocks, releaseBlocks);

            var sb = new StringBuilder(16 * 1024);
            sb.AppendLine("// Auto-generated migration from midiScript -> JavaScript (Version 1.1)");
            sb.AppendLine("// Generated: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine();

            // Only emit the MidiScript-to-JS expression helpers when we actually see #...#.
            bool usesHashExpr = HasHashExpressions(cmds) || timerIntervals.Values.Any(v => HashExprRegex.IsMatch((v ?? string.Empty).Trim()));

            if (usesHashExpr)
            {
                sb.AppendLine("function __ms_toExpr(value) {");
                sb.AppendLine("  if (value === null || value === undefined) return \"null\";");
                sb.AppendLine("  if (typeof value === \"boolean\") return value ? \"true\" : \"false\";");
                sb.AppendLine("  if (typeof value === \"number\") return Number.isFinite(value) ? value.toString() : \"0\";");
                sb.AppendLine("  var s = String(value);");
                // The runtime escaping matches JsString: backslash first, then quote, CR and LF.
                // The substituted value is turned into a JS literal inside the expression text, so
                // string values evaluate as strings rather than as code.
                sb.AppendLine("  s = s.replace(/\\\\/g, \"\\\\\\\\\");");
                sb.AppendLine("  s = s.replace(/\\\"/g, \"\\\\\\\"\");");
                sb.AppendLine("  s = s.replace(/\\r/g, \"\\\\r\");");
                sb.AppendLine("  s = s.replace(/\\n/g, \"\\\\n\");");
                sb.AppendLine("  return \"\\\"\" + s + \"\\\"\";");
                sb.AppendLine("}");
                sb.AppendLine();

                // Declare local/page variables once at script scope
                if (localVars.Count > 0)
                {
                    foreach (string ln in localVars.OrderBy(x => x, StringComparer.Ordinal))
                        sb.AppendLine($"var {ln} = null;");
                    sb.AppendLine();
                }

                // JS expression evaluator for MidiScript #...# expressions
                sb.AppendLine("function __ms_eval(expr, ctx) {");
                sb.AppendLine("  expr = String(expr ?? \"\");");
                // @name tokens are replaced before the bare ctx keys. Local prefixes read only
                // from ctx, and a missing local gives null. Any other name reads gvar.
                sb.AppendLine("  expr = expr.replace(/@([A-Za-z0-9_\\-]+)/g, function (_, name) {");
                sb.AppendLine("    if (name && /^(?:l_|t_|lt_|local_)/i.test(name)) {");
                sb.AppendLine("      if (ctx && Object.prototype.hasOwnProperty.call(ctx, name)) return __ms_toExpr(ctx[name]);");
                sb.AppendLine("      return \"null\";");
                sb.AppendLine("    }");
                sb.AppendLine("    return __ms_toExpr(gvar[name]);");
                sb.AppendLine("  });");
                sb.AppendLine();
                sb.AppendLine("  if (ctx) {");
                sb.AppendLine("    var repl = function (key, val) {");
                // Word boundaries keep "value" from rewriting "values". The "gi" flags also
                // replace "Value" and "VALUE".
                sb.AppendLine("      var re = new RegExp(\"\\\\b\" + key + \"\\\\b\", \"gi\");");
                sb.AppendLine("      expr = expr.replace(re, function () { return __ms_toExpr(val); });");
                sb.AppendLine("    };");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"value\")) repl(\"value\", ctx.value);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"state\")) repl(\"state\", ctx.state);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"channel\")) repl(\"channel\", ctx.channel);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"control\")) repl(\"control\", ctx.control);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"key\")) repl(\"key\", ctx.key);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"velocity\")) repl(\"velocity\", ctx.velocity);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"program\")) repl(\"program\", ctx.program);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"pressure\")) repl(\"pressure\", ctx.pressure);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"ticks\")) repl(\"ticks\", ctx.ticks);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"x\")) repl(\"x\", ctx.x);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"y\")) repl(\"y\", ctx.y);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"time\")) repl(\"time\", ctx.time);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"name\")) repl(\"name\", ctx.name);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"isGlobal\")) repl(\"isGlobal\", ctx.isGlobal);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"part1\")) repl(\"part1\", ctx.part1);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"part2\")) repl(\"part2\", ctx.part2);");
                sb.AppendLine("    if (Object.prototype.hasOwnProperty.call(ctx, \"part3\")) repl(\"part3\", ctx.part3);");
                sb.AppendLine("  }");
                sb.AppendLine();
                sb.AppendLine("  return func.eval(expr);");
                sb.AppendLine("}");
                sb.AppendLine();
            }

            // Emit handlers (deterministic order)
            foreach (HandlerModel hm in handlers.Values.OrderBy(h => h.HandlerName, StringComparer.Ordinal))
            {
                sb.AppendLine($"function {hm.HandlerName}({hm.Signature}) {{");
                foreach (string line in hm.PreLines) sb.AppendLine(line);

                if (hm.HandlerName == "OnKeyPressed")
                {
                    EmitOnKeyPressedRoundRobin(sb, pressBlocks, timerIntervals);
                }
                else if (hm.HandlerName == "OnKeyReleased")
                {
                    EmitOnKeyReleased(
                        sb,
                        pressBlocks,
                        releaseBlocks,
                        releaseGroupsByPressSlot,
                        timerIntervals);
                }
                else
                {
                    EmitNormalHandler(sb, hm, timerIntervals);
                }

                sb.AppendLine("}");
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Like Migrate, but #...# text is kept as a plain string and no eval helpers or local
        /// declarations are emitted. Press and release use plain per-block conditions instead of
        /// round-robin slots.
        /// </summary>
        internal static string Migrate2(List<Command> commands)
        {
            if (commands == null || commands.Count == 0) return string.Empty;

            var cmds = commands.Where(c => c != null).ToList();
            if (cmds.Count == 0) return string.Empty;

            var timerIntervals = InferTimerIntervals(cmds);
            var handlers = BuildHandlers(cmds);

            if (timerIntervals.Count > 0 && !handlers.ContainsKey("OnInit"))
                handlers.Add("OnInit", new HandlerModel("OnInit", GetHandlerSignature("OnInit")));

            if (handlers.TryGetValue("OnInit", out var initHandler) && timerIntervals.Count > 0)
            {
                foreach (var kv in timerIntervals.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                {
                    string tName = kv.Key;
                    string tInterval = JsValueOrExpression(kv.Value, "OnInit", convertHashExpressions: false);
                    initHandler.PreLines.Add("  timer.restart(" + JsString(tName) + ", " + tInterval + ");");
                }
            }

            var sb = new StringBuilder(16 * 1024);
            sb.AppendLine("// Auto-generated migration from midiScript -> JavaScript (Migrate2, Version 1.1)");
            sb.AppendLine("// Generated: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine();

            // No eval-helper injection in Migrate2
            foreach (var hm in handlers.Values.OrderBy(h => h.HandlerName, StringComparer.Ordinal))
            {
                sb.AppendLine($"function {hm.HandlerName}({hm.Signature}) {{");
                foreach (string line in hm.PreLines) sb.AppendLine(line);
                EmitNormalHandler(sb, hm, timerIntervals, convertHashExpressions: false);
                sb.AppendLine("}");
                sb.AppendLine();
            }

            return sb.ToString();
        }

        private static bool HasHashExpressions(List<Command> commands)
        {
            foreach (Command cmd in commands)
            {
                if (cmd == null) continue;

                foreach (Script_Event ev in (cmd.Events ?? Enumerable.Empty<IEvent>()).OfType<Script_Event>())
                {
                    if (IsHashExpr(ev?.OriginalString)) return true;
                }

                foreach (Script_Action sa in (cmd.Actions ?? Enumerable.Empty<IAction>()).OfType<Script_Action>())
                {
                    if (IsHashExpr(sa.ValueText) || IsHashExpr(sa.HighValueText) || IsHashExpr(sa.ControlText) || IsHashExpr(sa.ChannelText) ||
                        IsHashExpr(sa.XPositionText) || IsHashExpr(sa.YPositionText) || IsHashExpr(sa.SizeText) || IsHashExpr(sa.Path) || IsHashExpr(sa.Sysex))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Groups command blocks by JS handler name, using the command's index as its order. A
        /// command with several events adds the same actions to each handler. Commands with no
        /// actions, and events with no mapping, are skipped.
        /// </summary>
        private static Dictionary<string, HandlerModel> BuildHandlers(List<Command> cmds)
        {
            var handlers = new Dictionary<string, HandlerModel>(StringComparer.Ordinal);

            for (int i = 0; i < cmds.Count; i++)
            {
                var cmd = cmds[i];
                var actions = (cmd.Actions ?? Enumerable.Empty<IAction>()).Where(a => a != null).ToList();
                if (actions.Count == 0) continue;

                foreach (Script_Event ev in (cmd.Events ?? Enumerable.Empty<IEvent>()).OfType<Script_Event>())
                {
                    string jsHandler = ResolveJsHandlerName(ev);
                    if (string.IsNullOrWhiteSpace(jsHandler)) continue;

                    if (!handlers.TryGetValue(jsHandler, out var hm))
                    {
                        hm = new HandlerModel(jsHandler, GetHandlerSignature(jsHandler));
                        handlers.Add(jsHandler, hm);
                    }

                    // The original list index is used, not a running count, so order values are
                    // the same across handlers and can be compared in the release mapping.
                    hm.Blocks.Add(new HandlerBlock(i, ev, actions.Cast<object>().ToList()));
                }
            }

            return handlers;
        }

        private static void EmitNormalHandler(StringBuilder sb, HandlerModel hm, Dictionary<string, string> timerIntervals, bool convertHashExpressions = true)
        {
            foreach (HandlerBlock b in hm.Blocks.OrderBy(x => x.Order))
            {
                string cond = BuildEventCondition(b.Event, hm.HandlerName);
                if (!string.Equals(cond, "true", StringComparison.Ordinal))
                {
                    sb.AppendLine($"  if ({cond}) {{");
                    EmitActions(sb, b.Actions, hm.HandlerName, timerIntervals, "    ", convertHashExpressions);
                    sb.AppendLine("  }");
                }
                else
                {
                    EmitActions(sb, b.Actions, hm.HandlerName, timerIntervals, "  ", convertHashExpressions);
                }
            }
        }

        /// <summary>
        /// Successive presses cycle through the press blocks in script order: slot 0, then 1, and
        /// so on, wrapping with modulo. The index is kept in gvar so it persists between calls. The
        /// slot that ran is stored in __last_press_slot so the release can run its matching blocks.
        /// </summary>
        private static void EmitOnKeyPressedRoundRobin(
            StringBuilder sb,
            List<HandlerBlock> pressBlocks,
            Dictionary<string, string> timerIntervals)
        {
            if (pressBlocks.Count == 0) return;

            sb.AppendLine($"  var __idx = {GlobalVarExpr("__rr_OnKeyPressed_idx")};");
            sb.AppendLine("  if (__idx == null) __idx = 0;");
            sb.AppendLine("  switch (__idx) {");

            for (int slot = 0; slot < pressBlocks.Count; slot++)
            {
                HandlerBlock b = pressBlocks[slot];
                sb.AppendLine($"    case {slot}:");
                EmitActions(sb, b.Actions, "OnKeyPressed", timerIntervals, "      ");
                sb.AppendLine($"      {GlobalVarExpr("__last_press_slot")} = {slot};");
                sb.AppendLine("      break;");
            }

            sb.AppendLine("    default:");
            sb.AppendLine("      break;");
            sb.AppendLine("  }");
            // Example with 3 press blocks: the index runs 0, 1, 2, 0. An index stored by an
            // earlier script with more blocks hits default and is then brought back into range.
            sb.AppendLine($"  __idx = (__idx + 1) % {pressBlocks.Count};");
            sb.AppendLine($"  {GlobalVarExpr("__rr_OnKeyPressed_idx")} = __idx;");
        }

        /// <summary>
        /// With press blocks present, a release runs only the release blocks that
        /// BuildReleaseGroupsByPressSlot tied to the last press slot. A release with no recorded
        /// press does nothing.
        /// </summary>
        private static void EmitOnKeyReleased(
            StringBuilder sb,
            List<HandlerBlock> pressBlocks,
            List<HandlerBlock> releaseBlocks,
            Dictionary<int, List<HandlerBlock>> releaseGroupsByPressSlot,
            Dictionary<string, string> timerIntervals)
        {
            if (pressBlocks.Count == 0)
            {
                if (releaseBlocks.Count == 0) return;

                // Keep prior fallback behavior only when script has no OnKeyPressed handler.
                sb.AppendLine($"  var __idx = {GlobalVarExpr("__rr_OnKeyReleased_idx")};");
                sb.AppendLine("  if (__idx == null) __idx = 0;");
                sb.AppendLine("  switch (__idx) {");
                for (int slot = 0; slot < releaseBlocks.Count; slot++)
                {
                    HandlerBlock b = releaseBlocks[slot];
                    sb.AppendLine($"    case {slot}:");
                    EmitActions(sb, b.Actions, "OnKeyReleased", timerIntervals, "      ");
                    sb.AppendLine("      break;");
                }
                sb.AppendLine("    default:");
                sb.AppendLine("      break;");
                sb.AppendLine("  }");
                sb.AppendLine($"  __idx = (__idx + 1) % {releaseBlocks.Count};");
                sb.AppendLine($"  {GlobalVarExpr("__rr_OnKeyReleased_idx")} = __idx;");
                return;
            }

            // Use the remembered press slot to map each release back to its matching press block.
            sb.AppendLine($"  var __slot = {GlobalVarExpr("__last_press_slot")};");
            // A release with no recorded press returns early, so a slot that was cleared earlier
            // makes a later release do nothing.
            sb.AppendLine("  if (__slot == null) return;");
            sb.AppendLine("  switch (__slot) {");

            for (int pressSlot = 0; pressSlot < pressBlocks.Count; pressSlot++)
            {
                sb.AppendLine($"    case {pressSlot}:");

                if (releaseGroupsByPressSlot.TryGetValue(pressSlot, out var releaseLinked) && releaseLinked.Count > 0)
                {
                    foreach (HandlerBlock b in releaseLinked.OrderBy(x => x.Order))
                        EmitActions(sb, b.Actions, "OnKeyReleased", timerIntervals, "      ");

                    // consume this press so extra unmatched releases can't replay stale actions
                    sb.AppendLine($"      {GlobalVarExpr("__last_press_slot")} = null;");
                }

                sb.AppendLine("      break;");
            }

            sb.AppendLine("    default:");
            sb.AppendLine("      break;");
            sb.AppendLine("  }");
        }

        /// <summary>
        /// Ties each release block to the nearest press block that comes before it in script order.
        /// Example: press at order 0, press at 3, release at 4 gives a group for slot 1. A release
        /// before every press is dropped.
        /// </summary>
        private static Dictionary<int, List<HandlerBlock>> BuildReleaseGroupsByPressSlot(
            List<HandlerBlock> pressBlocks,
            List<HandlerBlock> releaseBlocks)
        {
            var groups = new Dictionary<int, List<HandlerBlock>>();
            if (pressBlocks.Count == 0 || releaseBlocks.Count == 0) return groups;

            // Sort by script order so we can map release commands to the press command above them.
            var pressByOrder = pressBlocks
                .OrderBy(b => b.Order)
                .Select((b, slot) => new { slot, order = b.Order })
                .ToList();

            foreach (var release in releaseBlocks.OrderBy(b => b.Order))
            {
                int slot = -1;

                // The search runs backwards over ascending orders, so the first hit is the closest
                // preceding press. The comparison is strict because a press and a release from the
                // same command share one order value.
                for (int i = pressByOrder.Count - 1; i >= 0; i--)
                {
                    if (pressByOrder[i].order < release.Order)
                    {
                        slot = pressByOrder[i].slot;
                        break;
                    }
                }

                if (slot < 0) continue;
                if (!groups.TryGetValue(slot, out var list))
                {
                    list = new List<HandlerBlock>();
                    groups.Add(slot, list);
                }
                list.Add(release);
            }

            return groups;
        }

        // --- Emit actions (v1.1 updates: locals declared at top, no inline var, safe eval context) ---

        private static void EmitActions(StringBuilder sb, List<object> actions, string handlerName, Dictionary<string, string> timerIntervals, string indent, bool convertHashExpressions = true)
        {
            foreach (object a in actions)
            {
                if (!(a is Script_Action sa))
                {
                    sb.AppendLine($"{indent}console.log({JsString("Unmigrated action class: " + a?.GetType().FullName)});");
                    continue;
                }

                // The Channel field is stored 0-based and emitted 1-based. For example, Channel 0
                // is written as 1 unless ChannelText overrides it.
                string ch = FirstNonEmpty(sa.ChannelText, (sa.Channel + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
                string ct = FirstNonEmpty(sa.ControlText, sa.Control.ToString(System.Globalization.CultureInfo.InvariantCulture));
                string v1 = FirstNonEmpty(sa.ValueText, sa.ValueInt.ToString(System.Globalization.CultureInfo.InvariantCulture));
                string v2 = FirstNonEmpty(sa.HighValueText, sa.HighValueInt.ToString(System.Globalization.CultureInfo.InvariantCulture));
                string path1 = FirstNonEmpty(sa.Path, sa.ValueText);

                switch (sa.ActionType)
                {
                    case eAction_Type.CC:
                        sb.AppendLine($"{indent}midi.sendCC({JsValueOrExpression(ch, handlerName, convertHashExpressions)}, {JsValueOrExpression(ct, handlerName, convertHashExpressions)}, {JsValueOrExpression(v1, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.NRPN:
                        sb.AppendLine($"{indent}midi.sendNRPN({JsValueOrExpression(ch, handlerName, convertHashExpressions)}, {JsValueOrExpression(ct, handlerName, convertHashExpressions)}, {JsValueOrExpression(v1, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.PC:
                        sb.AppendLine($"{indent}midi.sendPC({JsValueOrExpression(ch, handlerName, convertHashExpressions)}, {JsValueOrExpression(ct, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.NoteOn:
                        sb.AppendLine($"{indent}midi.sendNoteOn({JsValueOrExpression(ch, handlerName, convertHashExpressions)}, {JsValueOrExpression(ct, handlerName, convertHashExpressions)}, {JsValueOrExpression(v1, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.NoteOff:
                        sb.AppendLine($"{indent}midi.sendNoteOff({JsValueOrExpression(ch, handlerName, convertHashExpressions)}, {JsValueOrExpression(ct, handlerName, convertHashExpressions)}, {JsValueOrExpression(v1, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.PB:
                        sb.AppendLine($"{indent}midi.sendPB({JsValueOrExpression(ch, handlerName, convertHashExpressions)}, {JsValueOrExpression(v1, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.CP:
                        sb.AppendLine($"{indent}midi.sendCP({JsValueOrExpression(ch, handlerName, convertHashExpressions)}, {JsValueOrExpression(v1, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.Sysex:
                        if (TryBuildSysExJsArrayLiteral(sa, out string sysArrayLit))
                            sb.AppendLine($"{indent}midi.sendSysEx({sysArrayLit});");
                        else
                            sb.AppendLine($"{indent}console.log({JsString("Unmigrated action: Sysex (could not parse data) => " + sa.ToString())});");
                        break;
                    case eAction_Type.Timer:
                        EmitTimerAction(sb, sa, handlerName, timerIntervals, indent, convertHashExpressions);
                        break;
                    case eAction_Type.Variable:
                        // v1.1: locals (l_/t_/lt_) assign directly to declared JS vars.
                        // This fixes MidiScript's "set_local_variable + same-command expression" behavior.
                        sb.AppendLine($"{indent}{GlobalVarAssign((sa.Variable ?? string.Empty), JsValueOrExpression(sa.ValueText, handlerName, convertHashExpressions))}");
                        break;
                    case eAction_Type.Text:
                        sb.AppendLine($"{indent}ui.text({JsValueOrExpression(sa.ValueText, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.TextUpper:
                        sb.AppendLine($"{indent}ui.text({JsValueOrExpression(sa.ValueText, handlerName, convertHashExpressions)}, true);");
                        break;
                    case eAction_Type.Title:
                        sb.AppendLine($"{indent}ui.title({JsValueOrExpression(sa.ValueText, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.Image:
                        sb.AppendLine($"{indent}ui.image({JsValueOrExpression(path1, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.Design:
                        sb.AppendLine($"{indent}ui.design({JsValueOrExpression(path1, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.IconLeft:
                        sb.AppendLine($"{indent}ui.iconleft({JsValueOrExpression(path1, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.IconRight:
                        sb.AppendLine($"{indent}ui.iconright({JsValueOrExpression(path1, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.Icon:
                        sb.AppendLine($"{indent}ui.icon({JsValueOrExpression(path1, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.IconUpper:
                        sb.AppendLine($"{indent}ui.icon({JsValueOrExpression(path1, handlerName, convertHashExpressions)}, null, null, null, true);");
                        break;
                    case eAction_Type.VpotValue:
                    case eAction_Type.FaderValue:
                        sb.AppendLine($"{indent}ui.value({JsValueOrExpression(v1, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.VUValue:
                        sb.AppendLine($"{indent}ui.vu({JsValueOrExpression(v1, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.Speed:
                        sb.AppendLine($"{indent}ui.speed({JsValueOrExpression(v1, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.VUScale:
                        sb.AppendLine($"{indent}ui.vuscale({JsValueOrExpression(sa.ValueText, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.VpotSpan:
                        sb.AppendLine($"{indent}ui.vpotspan({JsValueOrExpression(sa.ValueText, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.TitlePos:
                        sb.AppendLine($"{indent}ui.titlevalueposition({JsValueOrExpression(sa.ValueText, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.AvoidFader:
                        sb.AppendLine($"{indent}ui.avoidfader({JsValueOrExpression(path1, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.LargeIcons:
                        sb.AppendLine($"{indent}ui.largeicons({JsValueOrExpression(FirstNonEmpty(sa.ValueText, sa.BoolValue ? "true" : "false"), handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.ValueDisplay:
                        sb.AppendLine($"{indent}ui.valuedisplay({JsValueOrExpression(sa.ValueText, handlerName, convertHashExpressions)}, {JsValueOrExpression(sa.BoolValue ? "true" : "false", handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.Display:
                        sb.AppendLine($"{indent}ui.display({JsValueOrExpression(sa.ValueText, handlerName, convertHashExpressions)}, {JsValueOrExpression(sa.BoolValue ? "true" : "false", handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.VpotEndless:
                        sb.AppendLine($"{indent}ui.vpotendless({JsValueOrExpression(FirstNonEmpty(sa.ValueText, sa.BoolValue ? "true" : "false"), handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.VpotSize:
                        sb.AppendLine($"{indent}ui.vpotsizefull({JsValueOrExpression(FirstNonEmpty(sa.ValueText, sa.BoolValue ? "true" : "false"), handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.MinMax:
                        sb.AppendLine($"{indent}ui.minmax({JsValueOrExpression(v1, handlerName, convertHashExpressions)}, {JsValueOrExpression(v2, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.State:
                        if (sa.State == eState.On)
                        {
                            sb.AppendLine($"{indent}ui.state(1);");
                        }
                        else if (sa.State == eState.Off)
                        {
                            sb.AppendLine($"{indent}ui.state(0);");
                        }
                        else
                        {
                            if (string.Equals(handlerName, "OnKeyPressed", StringComparison.Ordinal) || string.Equals(handlerName, "OnKeyReleased", StringComparison.Ordinal))
                            {
                                // MidiScript State:Toggle => press(0)/release(1) inside key handlers
                                sb.AppendLine($"{indent}ui.state(state === 0 ? 1 : 0);");
                            }
                            else
                            {
                                sb.AppendLine($"{indent}console.log({JsString("Unmigrated action: State:Toggle outside key handler")});");
                            }
                        }
                        break;
                    case eAction_Type.ListOptions:
                        sb.AppendLine($"{indent}list.options({JsValueOrExpression(sa.ValueText, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.FocusList:
                        sb.AppendLine($"{indent}list.focus({JsValueOrExpression(sa.ValueText, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.HideList:
                        sb.AppendLine($"{indent}list.hide();");
                        break;
                    case eAction_Type.Key:
                        sb.AppendLine($"{indent}io.key({JsValueOrExpression(sa.ValueText, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.Launch:
                        sb.AppendLine($"{indent}io.launch({JsValueOrExpression(path1, handlerName, convertHashExpressions)}, {JsValueOrExpression(sa.ValueText, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.SaveToClipboard:
                        sb.AppendLine($"{indent}io.saveToClipboard({JsValueOrExpression(sa.ValueText, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.SaveToFile:
                        sb.AppendLine($"{indent}io.saveFile({JsString("SaveToFile")}, {JsValueOrExpression(path1, handlerName, convertHashExpressions)}, {JsValueOrExpression(sa.ValueText, handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.Layout:
                        sb.AppendLine($"{indent}layout.load({JsValueOrExpression(path1, handlerName, convertHashExpressions)}, {JsValueOrExpression(sa.BoolValue ? "true" : "false", handlerName, convertHashExpressions)});");
                        break;
                    case eAction_Type.Unkown:
                    case eAction_Type.Wait:
                    case eAction_Type.FirstChannel:
                    case eAction_Type.NextPress:
                    case eAction_Type.TimeCode:
                    case eAction_Type.Init:
                    case eAction_Type.TriggerOnLocalMidiEvents:
                    case eAction_Type.TriggerOnUnchangedVariables:
                    case eAction_Type.DeepLink:
                    case eAction_Type.VpotText:
                    case eAction_Type.IconPosition:
                    case eAction_Type.IconSize:
                    case eAction_Type.IconUpperPosition:
                    case eAction_Type.IconUpperSize:
                    case eAction_Type.Step:
                    case eAction_Type.Selection:
                    case eAction_Type.Input:
                        sb.AppendLine($"{indent}console.log({JsString("Unmigrated action: " + sa.ActionType.ToString() + " => " + sa.ToString())});");
                        break;
                    default:
                        sb.AppendLine($"{indent}console.log({JsString("Unmigrated action: " + sa.ActionType.ToString() + " => " + sa.ToString())});");
                        break;
                }
            }
        }

        /// <summary>
        /// ValueText chooses pause, reset or restart, compared case-insensitively. Any other value
        /// is taken as a run duration. A restart needs an interval from a timer event definition,
        /// otherwise it becomes a log line.
        /// </summary>
        private static void EmitTimerAction(StringBuilder sb, Script_Action action, string handlerName, Dictionary<string, string> timerIntervals, string indent, bool convertHashExpressions = true)
        {
            string timerName = (action.Variable ?? string.Empty).Trim();
            if (timerName.StartsWith("@", StringComparison.Ordinal)) timerName = timerName.Substring(1);

            string cmd = (action.ValueText ?? string.Empty).Trim().ToLowerInvariant();

            if (string.IsNullOrWhiteSpace(timerName))
            {
                sb.AppendLine($"{indent}console.log({JsString("Timer action missing name")});");
                return;
            }

            if (cmd == "pause")
            {
                sb.AppendLine($"{indent}timer.pause({JsString(timerName)});");
                return;
            }

            if (cmd == "reset")
            {
                sb.AppendLine($"{indent}timer.reset({JsString(timerName)});");
                return;
            }

            if (cmd == "restart")
            {
                if (timerIntervals.TryGetValue(timerName, out string interval))
                {
                    sb.AppendLine($"{indent}timer.restart({JsString(timerName)}, {JsValueOrExpression(interval, handlerName, convertHashExpressions)});");
                    return;
                }

                sb.AppendLine($"{indent}console.log({JsString("Timer restart missing interval definition: " + timerName)});");
                return;
            }

            // Default: treat as run X ms
            sb.AppendLine($"{indent}timer.run({JsString(timerName)}, {JsValueOrExpression(action.ValueText, handlerName, convertHashExpressions)});");
        }

        /// <summary>
        /// Structured SysexFromMessage bytes win over text. Text tokens are hex with an optional 0x
        /// prefix and may be separated by space, comma, semicolon or newline. One bad token rejects
        /// the whole message. Example: "F0 0x7E, F7" becomes [240, 126, 247].
        /// </summary>
        private static bool TryBuildSysExJsArrayLiteral(Script_Action a, out string jsArrayLiteral)
        {
            jsArrayLiteral = null;

            // Prefer structured bytes
            List<byte> bytes = null;

            if (a.SysexFromMessage != null && a.SysexFromMessage.Count > 0)
            {
                bytes = a.SysexFromMessage;
            }
            else if (!string.IsNullOrWhiteSpace(a.Sysex))
            {
                string[] parts = a.Sysex.Split(new[] { ' ', ',', ';', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                var list = new List<byte>(parts.Length);

                foreach (string p in parts)
                {
                    string clean = p.Trim();
                    if (clean.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) clean = clean.Substring(2);

                    if (!byte.TryParse(clean, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out byte b))
                        return false;

                    list.Add(b);
                }

                if (list.Count == 0) return false;
                bytes = list;
            }

            if (bytes == null || bytes.Count == 0) return false;

            jsArrayLiteral = "[" + string.Join(", ", bytes.Select(b => b.ToString(System.Globalization.CultureInfo.InvariantCulture))) + "]";
            return true;
        }

        private static Dictionary<string, string> InferTimerIntervals(List<Command> commands)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (Command cmd in commands)
            {
                foreach (Script_Event ev in (cmd.Events ?? new List<IEvent>()).OfType<Script_Event>())
                {
                    if (ev.EventType != eEvent_Type.Timer) continue;

                    if (TryParseTimerDefinition(ev.OriginalString, out string name, out string interval))
                    {
                        if (!result.ContainsKey(name))
                            result.Add(name, interval);
                    }
                }
            }

            return result;
        }

        private static bool TryParseTimerDefinition(string originalString, out string name, out string intervalText)
        {
            name = null;
            intervalText = null;

            string s = (originalString ?? string.Empty).Trim();
            Match m = TimerDefinitionRegex.Match(s);
            if (!m.Success) return false;

            name = m.Groups["name"].Value?.Trim();
            intervalText = m.Groups["interval"].Value?.Trim();

            return !string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(intervalText);
        }

        private static string ResolveJsHandlerName(Script_Event ev)
        {
            switch (ev.EventType)
            {
                case eEvent_Type.Init: return "OnInit";

                case eEvent_Type.Press: return "OnKeyPressed";
                case eEvent_Type.Release: return "OnKeyReleased";

                case eEvent_Type.Timer: return "OnTimerElapsed";
                case eEvent_Type.Variable: return "OnGlobalVariableChanged";

                case eEvent_Type.Fader: return "OnFaderMoved";
                case eEvent_Type.VPot: return "OnVpotMoved";
                case eEvent_Type.Selection: return "OnSelectedfromlist";

                case eEvent_Type.Tap: return "OnScreenTouched";
                case eEvent_Type.Rotate: return "OnDialRotated";

                case eEvent_Type.DeviceConnected: return "OnDeviceDidConnect";
                case eEvent_Type.DeviceDisConnected: return "OnDeviceDidDisconnect";

                case eEvent_Type.DeepLink: return "OnDeepLinkReceived";

                case eEvent_Type.CC: return "OnControlChangeReceived";
                case eEvent_Type.PB: return "OnPitchBendReceived";
                case eEvent_Type.PC: return "OnProgramChangeReceived";
                case eEvent_Type.NoteOn: return "OnNoteOnReceived";
                case eEvent_Type.NoteOff: return "OnNoteOffReceived";
                case eEvent_Type.NRPN: return "OnNRPNReceived";
                case eEvent_Type.CP: return "OnChannelPressureReceived";
                case eEvent_Type.Sysex: return "OnSysExReceived";

                case eEvent_Type.State: return "OnStateChanged";
                default: return null;
            }
        }

        private static void AddLocalJsVarsFromString(string text, ref HashSet<string> set)
        {
            if (string.IsNullOrWhiteSpace(text)) return;

            // find @l_var / @t_var / @lt_var / @local_... and collect
            foreach (Match m in LocalJsVarInHashExprRegex.Matches(text))
            {
                string n = m.Groups["name"].Value;
                if (!string.IsNullOrWhiteSpace(n)) set.Add(n);
            }
        }

        internal static IEnumerable<string> ActionStrings(Script_Action a)
        {
            yield return a.ValueText;
            yield return a.HighValueText;
            yield return a.ControlText;
            yield return a.ChannelText;
            yield return a.XPositionText;
            yield return a.YPositionText;
            yield return a.SizeText;
            yield return a.Path;
            yield return a.Sysex;
        }


        /// <summary>
        /// Event-reference binding, eval contexts and function headers all read parameter names
        /// from here, so a rename must also be made in TryMapEventReferenceToHandlerArg and in
        /// BuildMidiEventCondition.
        /// </summary>
        private static string GetHandlerSignature(string handlerName)
        {
            // Keep this aligned with the emitted handler signature list.
            switch (handlerName)
            {
                case "OnInit": return "";

                case "OnKeyPressed": return "state";
                case "OnKeyReleased": return "state";

                case "OnTimerElapsed": return "name, isGlobal, time";
                case "OnGlobalVariableChanged": return "name, value";

                case "OnFaderMoved": return "value";
                case "OnVpotMoved": return "value";

                case "OnScreenTouched": return "x, y";
                case "OnDialRotated": return "ticks, value";
                case "OnDialPressed": return "";
                case "OnDialReleased": return "";

                case "OnDeepLinkReceived": return "part1, part2, part3";

                case "OnDeviceDidConnect": return "name";
                case "OnDeviceDidDisconnect": return "name";

                case "OnNoteOnSent": return "channel, key, velocity";
                case "OnNoteOnReceived": return "channel, key, velocity";
                case "OnNoteOffSent": return "channel, key, velocity";
                case "OnNoteOffReceived": return "channel, key, velocity";

                case "OnProgramChangeSent": return "channel, program";
                case "OnProgramChangeReceived": return "channel, program";

                case "OnControlChangeSent": return "channel, control, value";
                case "OnControlChangeReceived": return "channel, control, value";

                case "OnPitchBendReceived": return "channel, value";

                case "OnChannelPressureSent": return "channel, pressure";
                case "OnChannelPressureReceived": return "channel, pressure";

                case "OnNRPNSent": return "channel, control, value";
                case "OnNRPNReceived": return "channel, control, value";

                case "OnSysExReceived": return "sysexdata";

                default: return "";
            }
        }
        /// <summary>
        /// Event types whose JS handler already limits the scope (key, UI, device, state) need no
        /// guard. Timer, Variable and MIDI events share a handler across commands, so each block
        /// needs its own condition.
        /// </summary>
        private static string BuildEventCondition(Script_Event ev, string handlerName)
        {
            // Handlers with no event-specific args should be unconditional.
            switch (ev.EventType)
            {
                case eEvent_Type.Init:
                case eEvent_Type.Press:
                case eEvent_Type.Release:
                case eEvent_Type.Tap:
                case eEvent_Type.Rotate:
                case eEvent_Type.VPot:
                case eEvent_Type.Fader:
                case eEvent_Type.Selection:
                case eEvent_Type.DeepLink:
                case eEvent_Type.DeviceConnected:
                case eEvent_Type.DeviceDisConnected:
                case eEvent_Type.State:
                    return "true";
                case eEvent_Type.Timer:
                    {
                        if (!TryParseTimerDefinition(ev.OriginalString, out string timerNameParsed, out _))
                        {
                            return "true";
                        }

                        bool isGlobalParsed = IsGlobalTimerName(timerNameParsed);
                        // A timer block runs only for its own name and scope. The scope comes from
                        // the gt_ prefix, so "gt_x" requires isGlobal === true.
                        return "name === " + JsString(timerNameParsed) + " && isGlobal === " + (isGlobalParsed ? "true" : "false");
                    }

                case eEvent_Type.Variable:
                    {
                        string varName = ev.EventData?.Variable;
                        return string.IsNullOrWhiteSpace(varName) ? "true" : "name === " + JsString(varName);
                    }

                case eEvent_Type.CC:
                case eEvent_Type.NoteOn:
                case eEvent_Type.NoteOff:
                case eEvent_Type.PC:
                case eEvent_Type.PB:
                case eEvent_Type.CP:
                case eEvent_Type.NRPN:
                    return BuildMidiEventCondition(ev, handlerName);
            }

            return "true";
        }

        /// <summary>
        /// Each case only builds a filter when the handler name matches that event's handler.
        /// Otherwise the break falls through to "true". The argument names used must match
        /// GetHandlerSignature.
        /// </summary>
        private static string BuildMidiEventCondition(Script_Event ev, string handlerName)
        {
            switch (ev.EventType)
            {
                case eEvent_Type.CC:
                    {
                        // CC handler in JS is: OnControlChangeReceived(channel, control, value)
                        if (!string.Equals(handlerName, "OnControlChangeReceived", StringComparison.Ordinal))
                            break;

                        string a = AndAlso(
                            BuildCharacteristicsCondition(ev.Characteristics_Channel, "channel"),
                            BuildCharacteristicsCondition(ev.Characteristics_Control, "control"),
                            BuildCharacteristicsCondition(ev.Characteristics_Value, "value", "midi.getCC_Prev(channel, control)")
                        );
                        return a;
                    }

                case eEvent_Type.NRPN:
                    {
                        // NRPN handler in JS is: OnNRPNReceived(channel, control, value)
                        if (!string.Equals(handlerName, "OnNRPNReceived", StringComparison.Ordinal))
                            break;

                        string a = AndAlso(
                            BuildCharacteristicsCondition(ev.Characteristics_Channel, "channel"),
                            BuildCharacteristicsCondition(ev.Characteristics_Control, "control"),
                            BuildCharacteristicsCondition(ev.Characteristics_Value, "value", "midi.getNRPN_Prev(channel, control)")
                        );
                        return a;
                    }

                case eEvent_Type.PC:
                    {
                        // Program Change handler in JS is: OnProgramChangeReceived(channel, program)
                        if (!string.Equals(handlerName, "OnProgramChangeReceived", StringComparison.Ordinal))
                            break;

                        string a = AndAlso(
                            BuildCharacteristicsCondition(ev.Characteristics_Channel, "channel"),
                            BuildCharacteristicsCondition(ev.Characteristics_Control, "program"),
                            BuildCharacteristicsCondition(ev.Characteristics_Value, "program", "midi.getPC_Prev(channel)")
                        );
                        return a;
                    }

                case eEvent_Type.NoteOn:
                    {
                        if (!string.Equals(handlerName, "OnNoteOnReceived", StringComparison.Ordinal))
                            break;

                        string a = AndAlso(
                            BuildCharacteristicsCondition(ev.Characteristics_Channel, "channel"),
                            BuildCharacteristicsCondition(ev.Characteristics_Control, "key"),
                            BuildCharacteristicsCondition(ev.Characteristics_Value, "velocity", "midi.getNoteOn_Prev(channel, key)")
                        );
                        return a;
                    }

                case eEvent_Type.NoteOff:
                    {
                        if (!string.Equals(handlerName, "OnNoteOffReceived", StringComparison.Ordinal))
                            break;

                        string a = AndAlso(
                            BuildCharacteristicsCondition(ev.Characteristics_Channel, "channel"),
                            BuildCharacteristicsCondition(ev.Characteristics_Control, "key"),
                            BuildCharacteristicsCondition(ev.Characteristics_Value, "velocity", "midi.getNoteOn_Prev(channel, key)")
                        );
                        return a;
                    }

                case eEvent_Type.PB:
                    {
                        // Pitchbend handler in JS is: OnPitchBendReceived(channel, value)
                        if (!string.Equals(handlerName, "OnPitchBendReceived", StringComparison.Ordinal))
                            break;

                        string a = AndAlso(
                            BuildCharacteristicsCondition(ev.Characteristics_Channel, "channel"),
                            BuildCharacteristicsCondition(ev.Characteristics_Value, "value", "midi.getPB_Prev(channel)")
                        );
                        return a;
                    }

                case eEvent_Type.CP:
                    {
                        // Channel Pressure handler in JS is: OnChannelPressureReceived(channel, pressure)
                        if (!string.Equals(handlerName, "OnChannelPressureReceived", StringComparison.Ordinal))
                            break;

                        string a = AndAlso(
                            BuildCharacteristicsCondition(ev.Characteristics_Channel, "channel"),
                            BuildCharacteristicsCondition(ev.Characteristics_Value, "pressure", "midi.getCP_Prev(channel)")
                        );
                        return a;
                    }
            }

            return "true";
        }

        /// <summary>
        /// Joins conditions with &amp;&amp;, dropping "true" and empty parts. Any literal "false"
        /// makes the whole result "false". If nothing is left, the result is "true", which
        /// EmitNormalHandler takes to mean no if-wrapper.
        /// </summary>
        private static string AndAlso(params string[] parts)
        {
            if (parts == null || parts.Length == 0) return "true";

            var cleaned = new List<string>(parts.Length);
            foreach (string p in parts)
            {
                string t = (p ?? string.Empty).Trim();
                if (string.Equals(t, "false", StringComparison.Ordinal)) return "false";
                if (string.Equals(t, "true", StringComparison.Ordinal) || t.Length == 0) continue;
                cleaned.Add(t);
            }

            return cleaned.Count == 0 ? "true" : string.Join(" && ", cleaned);
        }

        /// <summary>
        /// Turns one MIDI event filter into a JS boolean expression over jsCurrentExpr. The result
        /// is "true" for no filter and "false" for a filter that carries an error message. When
        /// isNegated is set, the final core is wrapped in !( ).
        /// </summary>
        private static string BuildCharacteristicsCondition(Event_characteristics c, string jsCurrentExpr, string jsPrevExpr = null)
        {
            if (c == null) return "true";

            // Match-all
            if (string.IsNullOrWhiteSpace(c.EventString) &&
                !c.isMatchAll &&
                !c.hasWildcard &&
                !c.isNegated &&
                !c.isTransitionUp &&
                !c.isTransitionDown &&
                !c.isVariableReference &&
                !c.isRegex)
            {
                return "true";
            }

            // Hard-invalid
            if (!string.IsNullOrWhiteSpace(c.message)) return "false";
            // A negated match-all can never match, so it becomes "false" and short-circuits the
            // whole AndAlso chain.
            if (c.isMatchAll) return c.isNegated ? "false" : "true";

            string core;
            if (c.isVariableReference)
            {
                // Variable name is held in the lower value
                string varName = c.lowValue?.ToString() ?? string.Empty;
                string expr = GlobalVarExpr(varName);

                // Number() makes the comparison with the gvar value numeric, because === would
                // otherwise fail between a stored string "5" and the argument 5.
                core = jsCurrentExpr + " === " + "Number(" + expr + ")";
            }
            else if (c.isTransitionUp || c.isTransitionDown)
            {
                string v = ToJsNumberLiteral(c.lowValueDecimal);

                // With no previous-value accessor there is no edge to detect, so a transition
                // degrades to an equality test on the threshold.
                if (string.IsNullOrWhiteSpace(jsPrevExpr))
                {
                    core = jsCurrentExpr + " === " + v;
                }
                else if (c.isTransitionUp)
                {
                    // Upward crossing example with threshold 64: prev 60 and current 70 match.
                    // prev 64 and current 70 do not, because the previous value must be strictly
                    // below the threshold.
                    core = $"({jsPrevExpr} < {v} && {jsCurrentExpr} >= {v})";
                }
                else
                {
                    core = $"({jsPrevExpr} > {v} && {jsCurrentExpr} <= {v})";
                }
            }
            else if (c.isRegex || c.hasWildcard)
            {
                string raw = (c.EventString ?? string.Empty).Trim();

                // If it looks like MidiScript regex("...") keep the inner pattern literally
                Match rx = Regex.Match(
                    raw,
                    @"^\s*regex\s*\(\s*(?<pat>.*)\s*\)\s*$",
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline);

                if (rx.Success)
                {
                    string inner = rx.Groups["pat"].Value;
                    core = $"new RegExp({JsString(inner)}, \"i\").test(String({jsCurrentExpr}))";
                }
                else
                {
                    // Glob-style => convert to regex source (escape first, then wildcard replacement)
                    string escaped = Regex.Escape(raw);
                    string regexSrc = "^" + escaped.Replace(@"\*", ".*").Replace(@"\?", ".") + "$";

                    core = $"new RegExp({JsString(regexSrc)}, \"i\").test(String({jsCurrentExpr}))";
                }
            }
            else
            {
                string lo = ToJsNumberLiteral(c.lowValueDecimal);
                string hi = ToJsNumberLiteral(c.highValueDecimal);
                // Ranges include both ends. Example: lo 10 and hi 20 accept 10 and 20.
                core = $"({jsCurrentExpr} >= {lo} && {jsCurrentExpr} <= {hi})";
            }

            return c.isNegated ? ("!(" + core + ")") : core;
        }

        private static string ToJsNumberLiteral(decimal d)
            => d.ToString(System.Globalization.CultureInfo.InvariantCulture);
        private static bool IsGlobalTimerName(string timerName)
            => timerName != null && timerName.StartsWith("gt_", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Turns a MidiScript value into a JS expression, checked in order: empty gives "", a fully
        /// quoted value gives a string literal, #...# becomes an eval call, then int, then decimal,
        /// then true/false, and anything else becomes a string. The order matters: "#5#" must
        /// become an expression, not the string "#5#".
        /// </summary>
        private static string JsValueOrExpression(string text, string handlerName, bool convertHashExpressions = true)
        {
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0) return JsString(string.Empty);

            // Strip wrapping quotes if present
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' && text.IndexOf('"', 1, text.Length - 2) == -1)
                return JsString(text.Substring(1, text.Length - 2));

            // Hash expressions compatible with MidiScript usage: #.... #
            if (convertHashExpressions)
            {
                Match hashMatch = HashExprRegex.Match(text);
                if (hashMatch.Success)
                    return ConvertMidiHashExpressionToJsFuncEval(hashMatch.Groups["expr"].Value, handlerName);
            }

            // Numeric detection
            if (int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int iv))
                return iv.ToString(System.Globalization.CultureInfo.InvariantCulture);

            if (decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal dv))
                return dv.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // true/false compatibility
            if (text.Equals("true", StringComparison.OrdinalIgnoreCase)) return "true";
            if (text.Equals("false", StringComparison.OrdinalIgnoreCase)) return "false";

            // Fallback: string
            return JsString(text);
        }

        private static string ConvertMidiHashExpressionToJsFuncEval(string expr, string handlerName)
        {
            expr = (expr ?? string.Empty).Trim();

            // Special case: direct event-argument reference (e.g. #@event_value#)
            if (TryResolveEventReferenceToHandlerArg(expr, handlerName, out string eventArgRef))
                return eventArgRef;

            // Keep event-token semantics, but bind them to handler arguments so
            // expressions like @e_value / @e_x / @e_y / @e_tics work at runtime.
            expr = ReplaceEventReferencesWithArgs(expr, handlerName);

            // Collect local/page JS vars that should be treated as JS-only
            List<string> localJsVars = ExtractLocalJsVarNames(expr);

            // Build JS context object for __ms_eval
            string ctx = BuildFuncEvalContextObjectLiteral(handlerName, localJsVars);

            // IMPORTANT: do NOT call func.eval(...) inline here.
            // Keep the original expression string and delegate the actual evaluation
            // to the __ms_eval(...) helper defined/emitted by Migrate(...).
            return $"__ms_eval({JsString(expr)}, {ctx})";
        }

        private static bool TryResolveEventReferenceToHandlerArg(string expr, string handlerName, out string jsArg)
        {
            jsArg = null;

            // EventRef can be:
            // - Entire thing is @event_x / @e_x
            // - Inline token like 1 + @e_tics (we don't special-case this; we replace it inline below)
            Match m = EventVarSingleExprRegex.Match(expr ?? string.Empty);
            if (!m.Success) return false;

            string name = m.Groups["name"].Value;

            // Normalize event_ => e_
            name = NormalizeEventReferenceName(name);

            return TryMapEventReferenceToHandlerArg(name, handlerName, out jsArg);
        }

        private static string ReplaceEventReferencesWithArgs(string expr, string handlerName)
        {
            if (expr == null) expr = string.Empty;

            // Replace every @e_x / @event_x inside the expression with the equivalent JS handler argument.
            // This allows mixed expressions (e.g. @e_tics - 1) to evaluate with the correct live value.
            return EventVarInHashExprRegex.Replace(expr, m =>
            {
                string name = m.Groups["name"].Value;
                name = NormalizeEventReferenceName(name);

                if (TryMapEventReferenceToHandlerArg(name, handlerName, out string jsArg))
                    return jsArg;

                // Unknown event reference for this handler; fall back to zero offset semantics.
                return "0";
            });
        }

        private static string NormalizeEventReferenceName(string name)
        {
            name = (name ?? string.Empty).Trim();

            // event_x == e_x
            if (name.StartsWith("event_", StringComparison.OrdinalIgnoreCase))
                return "e_" + name.Substring("event_".Length);

            return name;
        }

        /// <summary>
        /// Maps a normalized e_ name to a handler parameter, and succeeds only if that parameter is
        /// in the handler's signature. e_cp and e_cpvalue go to "pressure" where the handler has
        /// it, and to "value" otherwise.
        /// </summary>
        private static bool TryMapEventReferenceToHandlerArg(string eventRefName, string handlerName, out string jsArg)
        {
            jsArg = null;

            HashSet<string> args = GetHandlerArgumentSet(handlerName);
            string n = (eventRefName ?? string.Empty).Trim().ToLowerInvariant();

            string candidate = n switch
            {
                "e_value" => "value",
                "e_state" => "state",

                "e_cc" => "control",
                "e_ccvalue" => "value",
                "e_ccchannel" => "channel",

                "e_nrpn" => "control",
                "e_nrpnvalue" => "value",
                "e_nrpnchannel" => "channel",

                "e_pc" => "program",
                "e_pcvalue" => "program",
                "e_pcchannel" => "channel",

                "e_note" => "key",
                "e_notevelocity" => "velocity",
                "e_notechannel" => "channel",

                "e_cp" => args.Contains("pressure") ? "pressure" : "value",
                "e_cpvalue" => args.Contains("pressure") ? "pressure" : "value",
                "e_cpchannel" => "channel",

                "e_pb" => "value",
                "e_pbvalue" => "value",
                "e_pbchannel" => "channel",

                "e_fadervalue" => "value",
                "e_vpotvalue" => "value",

                "e_tapx" => "x",
                "e_tapy" => "y",
                "e_tics" => "ticks",
                "e_rotatevalue" => "value",

                "e_deeplinkpart1" => "part1",
                "e_deeplinkpart2" => "part2",
                "e_deeplinkpart3" => "part3",

                _ => null,
            };

            if (string.IsNullOrWhiteSpace(candidate)) return false;

            // Guard so we don't reference variables that don't exist in that handler
            if (!args.Contains(candidate)) return false;

            jsArg = candidate;
            return true;
        }

        /// <summary>
        /// Parses the parameter list from GetHandlerSignature. An unknown handler gets an empty
        /// set, so no event reference can bind to it.
        /// </summary>
        private static HashSet<string> GetHandlerArgumentSet(string handlerName)
        {
            string signature = GetHandlerSignature(handlerName);
            if (string.IsNullOrWhiteSpace(signature))
                return new HashSet<string>(StringComparer.Ordinal);

            return new HashSet<string>(
                signature.Split(',')
                    .Select(x => x.Trim())
                    .Where(x => x.Length > 0),
                StringComparer.Ordinal);
        }

        private static List<string> ExtractLocalJsVarNames(string expr)
        {
            if (string.IsNullOrWhiteSpace(expr)) return new List<string>();

            return LocalJsVarInHashExprRegex
                .Matches(expr)
                .Cast<Match>()
                .Select(m => m.Groups["name"].Value)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Builds the ctx literal that __ms_eval uses for token substitution. Every handler
        /// parameter is passed under its own name. Example: OnControlChangeReceived gives "{
        /// channel: channel, control: control, value: value }". With no arguments and no locals the
        /// result is the literal "null".
        /// </summary>
        private static string BuildFuncEvalContextObjectLiteral(string handlerName, List<string> localJsVars)
        {
            var parts = new List<string>();

            // Handler args
            string sig = GetHandlerSignature(handlerName);
            if (!string.IsNullOrWhiteSpace(sig))
            {
                var args = sig.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0);
                parts.AddRange(args.Select(p => p + ": " + p));
            }

            // Local/page vars (safe even if not yet initialized)
            if (localJsVars != null && localJsVars.Count > 0)
            {
                foreach (string v in localJsVars)
                    parts.Add($"{v}: (typeof {v} === 'undefined' ? null : {v})");
            }

            return parts.Count == 0 ? "null" : "{ " + string.Join(", ", parts) + " }";
        }

        /// <summary>
        /// Produces a double-quoted JS literal, escaping backslash first so that the escapes added
        /// afterwards are not doubled. Null becomes "".
        /// </summary>
        private static string JsString(string value)
        {
            if (value == null) value = string.Empty;
            return "\"" +
                   value.Replace("\\", "\\\\", StringComparison.Ordinal)
                        .Replace("\"", "\\\"", StringComparison.Ordinal)
                        .Replace("\r", "\\r", StringComparison.Ordinal)
                        .Replace("\n", "\\n", StringComparison.Ordinal)
                   + "\"";
        }

        private sealed class HandlerModel
        {
            public HandlerModel(string handlerName, string signature)
            {
                HandlerName = handlerName;
                Signature = signature;
            }

            public string HandlerName { get; }
            public string Signature { get; }
            public List<string> PreLines { get; } = new List<string>();
            public List<HandlerBlock> Blocks { get; } = new List<HandlerBlock>();
        }

        private sealed class HandlerBlock
        {
            public HandlerBlock(int order, Script_Event ev, List<object> actions)
            {
                Order = order;
                Event = ev;
                Actions = actions;
            }

            public int Order { get; }
            public Script_Event Event { get; }
            public List<object> Actions { get; }
        }

        private static string FirstNonEmpty(string a, string b) => string.IsNullOrWhiteSpace(a) ? (b ?? string.Empty) : a;

        private static string GetPropString(object obj, string propName)
        {
            if (obj == null) return string.Empty;
            try
            {
                PropertyInfo p = obj.GetType().GetProperty(propName);
                object v = p?.GetValue(obj);
                return v == null ? string.Empty : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static readonly Regex TimerDefinitionRegex = new Regex(
            "^\\(\\s*@(?<name>[A-Za-z0-9_\\-]+)\\s*:\\s*(?<interval>[^)]+)\\)\\s*$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// Requires # at both ends of the whole trimmed value. A value with # only in the middle is
        /// treated as plain text.
        /// </summary>
        private static readonly Regex HashExprRegex = new Regex(
            "^#(?<expr>.*)#$",
            RegexOptions.Singleline | RegexOptions.Compiled);

        /// <summary>
        /// Only @-prefixed names with a local prefix count, so a bare l_x in an expression is
        /// neither declared nor passed in ctx.
        /// </summary>
        private static readonly Regex LocalJsVarInHashExprRegex = new Regex(
            @"@(?<name>(?:l_|t_|lt_|local_)[A-Za-z_$][A-Za-z0-9_$]*)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        private static readonly Regex EventVarSingleExprRegex = new Regex(
            @"^\s*@(?<name>(?:e_|event_)[A-Za-z0-9_]+)\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex EventVarInHashExprRegex = new Regex(
            @"@(?<name>(?:e_|event_)[A-Za-z0-9_]+)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        internal static bool IsHashExpr(string s) => !string.IsNullOrWhiteSpace(s) && HashExprRegex.IsMatch(s.Trim());
    }
}
