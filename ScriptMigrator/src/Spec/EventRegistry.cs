/*
 * Maps script event names to the handler name and parameter list they correspond to. Lookups go
 * through Resolve, which ignores case and returns null for a null name or a name not in the table.
 */
using System;
using System.Collections.Generic;

namespace ScriptMigrator.Spec;

/// <summary>
/// Holds one event's script name, its handler name and its parameter names.
/// </summary>
public class EventSpec
{
    public string Name;
    public string Handler;
    /// <summary>
    /// A comma-separated list of parameter names with no spaces; it is empty when the event has no
    /// parameters, as for init.
    /// </summary>
    public string Signature;

    public EventSpec(string name, string handler, string signature)
    {
        Name = name;
        Handler = handler;
        Signature = signature;
    }
}

public static class EventRegistry
{
    /// <summary>
    /// Uses a case-insensitive comparer, so "Press" and "press" resolve to the same spec. Several
    /// keys, such as cc, timer, state, fader and vpot, also appear as action names in
    /// ActionRegistry, so an event and an action can share a name.
    /// </summary>
    public static readonly Dictionary<string, EventSpec> Map =
        new(StringComparer.OrdinalIgnoreCase)
    {
        // ---------------------------
        // Lifecycle
        // ---------------------------
        ["init"] = new EventSpec("init","OnInit",""),

        // ---------------------------
        // Buttons
        // ---------------------------
        ["press"]   = new EventSpec("press","OnKeyPressed","state"),
        ["release"] = new EventSpec("release","OnKeyReleased","state"),

        // ---------------------------
        // MIDI
        // ---------------------------
        ["cc"]        = new EventSpec("cc","OnControlChangeReceived","channel,control,value"),
        ["noteon"]    = new EventSpec("noteon","OnNoteOnReceived","channel,key,velocity"),
        ["noteoff"]   = new EventSpec("noteoff","OnNoteOffReceived","channel,key,velocity"),
        ["pb"]        = new EventSpec("pb","OnPitchBendReceived","channel,value"),
        ["pc"]        = new EventSpec("pc","OnProgramChangeReceived","channel,program"),
        ["nrpn"]      = new EventSpec("nrpn","OnNRPNReceived","channel,control,value"),
        ["cp"]        = new EventSpec("cp","OnChannelPressureReceived","channel,pressure"),
        ["sysex"]     = new EventSpec("sysex","OnSysExReceived","sysexdata"),

        // ---------------------------
        // Timer
        // ---------------------------
        ["timer"] = new EventSpec("timer","OnTimerElapsed","name,isGlobal,time"),

        // ---------------------------
        // Device
        // ---------------------------
        ["deviceconnected"]    = new EventSpec("deviceconnected","OnDeviceDidConnect","name"),
        ["devicedisconnected"] = new EventSpec("devicedisconnected","OnDeviceDidDisconnect","name"),

        // ---------------------------
        // Streamdeck variables
        // ---------------------------
        ["variable"] = new EventSpec("variable","OnGlobalVariableChanged","name,value"),

        // ---------------------------
        // State / selection
        // ---------------------------
        ["state"]     = new EventSpec("state","OnStateChanged","state"),
        ["selection"] = new EventSpec("selection","OnSelectedFromList","value"),

        // ---------------------------
        // Touch + dial + fader
        // ---------------------------
        ["tap"]    = new EventSpec("tap","OnScreenTouched","x,y"),
        ["rotate"] = new EventSpec("rotate","OnDialRotated","ticks,value"),
        ["fader"]  = new EventSpec("fader","OnFaderMoved","value"),
        ["vpot"]   = new EventSpec("vpot","OnVpotMoved","value"),

        // ---------------------------
        // Deep link
        // ---------------------------
        ["deeplink"] = new EventSpec("deeplink","OnDeepLinkReceived","part1,part2,part3")
    };

    /// <summary>
    /// Returns the matching spec, or null when the name is null or has no entry.
    /// </summary>
    public static EventSpec? Resolve(string name)
    {
        // This check is needed because a Dictionary throws on a null key.
        if (name == null) return null;

        if (Map.ContainsKey(name))
            return Map[name];

        return null;
    }
}
