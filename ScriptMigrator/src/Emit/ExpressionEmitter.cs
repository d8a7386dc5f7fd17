/*
 * Turns parsed script expressions into target script source text by recursing over the node tree
 * and writing each node as a string. Variables are sorted by prefix: names starting with l_ pass
 * through, names starting with e_ are resolved against the current event and command, and every
 * other name becomes a gvar member. An e_ name resolves in this order: the two SysEx names, then a
 * canonical parameter that the event's registry signature lists, then a midi get call built from a
 * literal event in the command. If none applies, the name is kept with an inline note.
 * JoinHexBytes normalizes SysEx byte tokens for the e_sysextext case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScriptMigrator.AST;
using ScriptMigrator.Spec;
using static ScriptMigrator.Spec.FunctionRegistry;

namespace ScriptMigrator.Emit;

public static class ExpressionEmitter {
    /// <summary>
    /// With no event or command, any e_ variable other than e_sysex and e_sysextext ends in the
    /// missing-variable note, because the signature is empty and the get fallback needs a command.
    /// </summary>
    public static string Emit(Expression expr) => Emit(expr, null, null);

    public static string Emit(Expression expr, EventNode? ev) => Emit(expr, ev, null);

    /// <summary>
    /// Binary operands are emitted first and the pair is wrapped in parentheses. For constants 7
    /// and 3, "+" gives "(7 + 3)" and "%" gives "((7) % (3))". Function arguments are emitted
    /// before the FunctionRegistry.Map lookup. A name the map lacks becomes a comment placeholder,
    /// and any node kind not matched here becomes "0".
    /// </summary>
    public static string Emit(Expression expr, EventNode? ev, Command? cmd) => expr switch {
        ConstantExpr c => c.Value,
        StringExpr s => $"\"{s.Value}\"",
        VariableExpr v => ResolveVariable(v.Name, ev, cmd),
        UnaryExpression u => $"{u.Operator}{Emit(u.Value, ev, cmd)}",
        BinaryExpression b => Emit(b.Left, ev, cmd) is var l && Emit(b.Right, ev, cmd) is var r
            ? b.Operator == "%" ? $"(({l}) % ({r}))" : $"({l} {b.Operator} {r})"
            : "0",
        FunctionCall f => f.Args.Select(a => Emit(a, ev, cmd)).ToList() is var args && Map.ContainsKey(f.Name)
            ? Map[f.Name](args)
            : $"/* unsupported function {f.Name} */",
        _ => "0"
    };

    /// <summary>
    /// Only the prefix decides the scope. For example, "l_x" stays "l_x" and "count" becomes
    /// "gvar.count".
    /// </summary>
    private static string ResolveVariable(string name, EventNode? ev, Command? cmd) {
        if (name.StartsWith("l_")) return name;
        if (name.StartsWith("e_")) {
            return ResolveEventVar(name, ev, cmd);
        }

        return $"gvar.{name}";
    }

    private static string ResolveEventVar(string name, EventNode? ev, Command? cmd) {
        // semantic synthetic SysEx vars
        if (string.Equals(name, "e_sysex", StringComparison.Ordinal)) {
            return "e_sysex";
        }

        if (string.Equals(name, "e_sysextext", StringComparison.Ordinal)) {
            // The event's arguments are used only when it has at least one. With no event or no
            // arguments, the hex string is empty, giving midi.sysex.text(sysexdata,"").
            var args = ev?.Args is { Count: > 0 } ? ev!.Args : [];
            var hex = args.Count > 0 ? JoinHexBytes(ev!.Args) : string.Empty;
            return $"midi.sysex.text(sysexdata,\"{hex}\")";
        }

        // semantic -> canonical mapping BEFORE knowledge checks
        var _canonical = name switch {
            "e_state" => "state",

            "e_ccvalue" => "value",
            "e_cc" => "control",
            "e_ccchannel" => "channel",

            "e_nrpnvalue" => "value",
            "e_nrpn" => "control",
            "e_nrpnchannel" => "channel",

            "e_cpvalue" => "pressure",
            "e_cpchannel" => "channel",

            "e_pbvalue" => "value",
            "e_pbchannel" => "channel",

            "e_pc" => "program",
            "e_pcchannel" => "channel",

            "e_notechannel" => "channel",
            "e_note" => "key",

            "e_notevelocity" => "velocity",
            "e_velocity" => "velocity",

            "e_fadervalue" => "value",
            "e_vpotvalue" => "value",

            "e_tapx" => "x",
            "e_tapy" => "y",
            "e_tics" => "ticks",

            "e_rotatevalue" => "value",
            "e_rotated" => "value",

            "e_selectedindex" => "index",
            "e_selectedtext" => "text",

            "e_deeplinkpath" => "path",
            "e_deeplinkquery" => "query",
            "e_deeplinkfragment" => "fragment",
            "e_deeplinkpart1" => "part1",
            "e_deeplinkpart2" => "part2",
            "e_deeplinkpart3" => "part3",

            "e_deviceid" => "deviceId",
            "e_devicename" => "deviceName",
            "e_devicetype" => "deviceType",
            "e_devicesize" => "deviceSize",

            "e_datetime" => "datetime",
            "e_date_short" => "date_short",
            "e_date_long" => "date_long",
            "e_month" => "month",
            "e_month_long" => "month_long",
            "e_month_short" => "month_short",
            "e_time_short" => "time_short",
            "e_time_long" => "time_long",
            "e_dayofweek" => "dayofweek",
            "e_dayofweek_long" => "dayofweek_long",
            "e_dayofweek_short" => "dayofweek_short",
            "e_year" => "year",
            "e_dayofyear" => "dayofyear",
            "e_day" => "day",
            "e_hour" => "hour",
            "e_minute" => "minute",
            "e_second" => "second",

            _ => name
        };

        // The signature is a comma-separated parameter list. For example, "channel, control,
        // value" splits into three trimmed entries, and empty entries are dropped.
        var reg0 = ev is null ? null : EventRegistry.Resolve(ev.Name);
        var signature = reg0?.Signature ?? "";
        var signatureParts = signature.Length == 0
            ? Array.Empty<string>()
            : signature.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // The canonical name is returned only when the mapping changed the name and the signature
        // lists it, ignoring case. For example, e_ccvalue on an event whose signature holds
        // "Value" becomes "value". An e_ name absent from the mapping never returns here.
        if (_canonical != name && signatureParts.Contains(_canonical, StringComparer.OrdinalIgnoreCase)) {
            return _canonical;
        }

        // Preferred explicit mappings (MIDI get* calls) when both channel and control are literals
        if (TryResolveMidiEventVarViaGet(name, cmd) is { } mapped && !string.IsNullOrWhiteSpace(mapped)) return mapped;

        // The original name is kept and followed by a comment naming the event and its signature
        // entries. With no event, both parts are blank.
        return $"{name}/* missing event var for {ev?.Name}; available: {string.Join(", ", signatureParts)} */";
    }

    /// <summary>
    /// This applies only when the command has events. The first event whose name matches, ignoring
    /// case, supplies the arguments. A "*" argument in a required position stops that group and
    /// yields null. The group tests ignore case, but each inner switch compares exactly, so a
    /// differently cased name also yields null.
    /// </summary>
    private static string? TryResolveMidiEventVarViaGet(string eName, Command? cmd) {
        if (cmd?.Events is not { Count: > 0 }) return null;

        if (string.Equals(eName, "e_ccvalue", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(eName, "e_cc", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(eName, "e_ccchannel", StringComparison.OrdinalIgnoreCase)) {
            // Args[0] is the channel and Args[1] the controller. For example, cc(1,7) maps
            // e_ccvalue to "midi.getCC(1,7)", e_ccchannel to "1" and e_cc to "7".
            if (Get("cc") is { Args.Count: >= 2 } cc && cc.Args[0] != "*" && cc.Args[1] != "*") {
                return eName switch {
                    "e_ccvalue" => $"midi.getCC({cc.Args[0]},{cc.Args[1]})",
                    "e_ccchannel" => cc.Args[0],
                    "e_cc" => cc.Args[1],
                    _ => null
                };
            }
        }

        if (string.Equals(eName, "e_notevelocity", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(eName, "e_velocity", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(eName, "e_notechannel", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(eName, "e_note", StringComparison.OrdinalIgnoreCase)) {
            var on = Get("noteon");
            var off = Get("noteoff");
            // noteon wins when both note events exist. noteoff is used only when there is no
            // noteon.
            var src = on ?? off;
            if (src is { Args.Count: >= 2 } && src.Args[0] != "*" && src.Args[1] != "*") {
                // The getter follows the event that supplied the arguments, so e_notevelocity and
                // e_velocity give the same call.
                var getter = on != null ? "midi.getNoteOn" : "midi.getNoteOff";
                return eName switch {
                    "e_notevelocity" => $"{getter}({src.Args[0]},{src.Args[1]})",
                    "e_velocity" => $"{getter}({src.Args[0]},{src.Args[1]})",
                    "e_notechannel" => src.Args[0],
                    "e_note" => src.Args[1],
                    _ => null
                };
            }
        }

        if (string.Equals(eName, "e_pbvalue", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(eName, "e_pbchannel", StringComparison.OrdinalIgnoreCase)) {
            var pb = Get("pb");
            // Pitch bend needs only a literal channel. For example, pb(2) maps e_pbvalue to
            // "midi.getPitchBend(2)".
            if (pb is { Args.Count: >= 1 } && pb.Args[0] != "*") {
                return eName switch {
                    "e_pbvalue" => $"midi.getPitchBend({pb.Args[0]})",
                    "e_pbchannel" => pb.Args[0],
                    _ => null
                };
            }
        }

        if (string.Equals(eName, "e_pc", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(eName, "e_pcchannel", StringComparison.OrdinalIgnoreCase)) {
            var pc = Get("pc");
            // Program change also keys on the channel alone. e_pc reads the current program rather
            // than echoing an argument.
            if (pc is { Args.Count: >= 1 } && pc.Args[0] != "*") {
                return eName switch {
                    "e_pc" => $"midi.getProgramChange({pc.Args[0]})",
                    "e_pcchannel" => pc.Args[0],
                    _ => null
                };
            }
        }

        if (string.Equals(eName, "e_nrpnvalue", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(eName, "e_nrpn", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(eName, "e_nrpnchannel", StringComparison.OrdinalIgnoreCase)) {
            // This works like the cc case, with Args[1] as the NRPN number passed to midi.getNRPN.
            if (Get("nrpn") is { Args.Count: >= 2 } nrpn && nrpn.Args[0] != "*" && nrpn.Args[1] != "*") {
                return eName switch {
                    "e_nrpnvalue" => $"midi.getNRPN({nrpn.Args[0]},{nrpn.Args[1]})",
                    "e_nrpnchannel" => nrpn.Args[0],
                    "e_nrpn" => nrpn.Args[1],
                    _ => null
                };
            }
        }

        if (string.Equals(eName, "e_cpvalue", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(eName, "e_cpchannel", StringComparison.OrdinalIgnoreCase)) {
            // Channel pressure needs one literal channel, like pitch bend.
            if (Get("cp") is { Args.Count: >= 1 } cp && cp.Args[0] != "*") {
                return eName switch {
                    "e_cpvalue" => $"midi.getChannelPressure({cp.Args[0]})",
                    "e_cpchannel" => cp.Args[0],
                    _ => null
                };
            }
        }

        // Null here sends the caller to the missing-variable note.
        return null;

        // cmd.Events is non-null here because the guard at the top returned for a null command or
        // an empty list.
        EventNode? Get(string eventName) => cmd.Events.FirstOrDefault(e => string.Equals(e.Name, eventName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tokens that are two characters long, or "XX", are kept and uppercased. Two adjacent single
    /// characters are joined, and longer tokens lose their whitespace and are cut into pairs. A
    /// lone single character, or the odd last character of a longer token, is dropped. For example,
    /// ["f0","4","1","7 f","ABC"] gives "F0 41 7F AB".
    /// </summary>
    internal static string JoinHexBytes(List<string> args) {
        // Accepts tokens like "CC" or "7F" or pair strings "90 40" and returns space-separated bytes
        var tokens = args
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim())
            .ToList();

        var outParts = new List<string>(tokens.Count);
        for (var i = 0; i < tokens.Count; i++) {
            var t = tokens[i];
            if (t.Equals("XX", StringComparison.OrdinalIgnoreCase) || t.Length == 2) {
                outParts.Add(t.ToUpperInvariant());
                continue;
            }

            // If a single nibble like "4" and next is "1", combine into "41"
            if (t.Length == 1 && i + 1 < tokens.Count && tokens[i + 1].Length == 1) {
                outParts.Add(($"{t}{tokens[i + 1]}").ToUpperInvariant());
                i++;
                continue;
            }

            // Strip whitespace and re-chunk by 2
            var compact = new string(t.Where(c => !char.IsWhiteSpace(c)).ToArray());
            // The loop stops before a trailing unpaired character, so "ABC" yields only "AB".
            for (var x = 0; x + 1 < compact.Length; x += 2) {
                outParts.Add(($"{compact[x]}{compact[x + 1]}").ToUpperInvariant());
            }
        }

        // Joining with single spaces gives a string with no outer spaces, so the Trim only matters
        // for spaces inside the pieces. An empty input list gives an empty string.
        return string.Join(" ", outParts).Trim();
    }
}
