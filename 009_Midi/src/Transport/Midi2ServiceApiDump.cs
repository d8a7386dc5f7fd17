/*
 * Uses reflection to build a text listing of the public types in the Midi2 NetProjection assembly,
 * but only if that assembly is already loaded in the current AppDomain. Types are sorted by full
 * name and can be narrowed by name filters. Under each type's header line come its own public
 * methods, properties and events, each group sorted by name and marked M, P or E.
 */
namespace Midi.Transport;
using System;
using System.Linq;
using System.Reflection;
using System.Text;

/// <summary>
/// MIDI 2 Transport Helper Class.
/// </summary>
public static class Midi2ServiceApiDump
{
    /// <summary>
    /// Dump the Net Projection.
    /// </summary>
    /// <param name="typeNameFilters"></param>
    /// <returns></returns>
    public static string DumpNetProjectionX(params string[] typeNameFilters)
    {
        var sb = new StringBuilder();

        // Look for the already-loaded projection assembly
        var asm = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => string.Equals(a.GetName().Name, "Microsoft.Windows.Devices.Midi2.NetProjection", StringComparison.OrdinalIgnoreCase));

        // The assembly is never loaded here. If no loaded assembly has that name (ignoring case),
        // the result is just this one notice line.
        if (asm == null)
        {
            sb.AppendLine("Midi2ServiceApiDump: Microsoft.Windows.Devices.Midi2.NetProjection not loaded.");
            return sb.ToString();
        }

        sb.AppendLine($"Midi2ServiceApiDump: Assembly={asm.FullName}");

        Type[] types;
        try
        {
            types = asm.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // When some types fail to load, the exception still holds the ones that did load. The
            // null entries are dropped so the dump can go on with a partial list.
            types = ex.Types.Where(t => t != null).ToArray()!;
        }

        foreach (var t in types.Where(t => t is Type).OrderBy(t => t.FullName, StringComparer.OrdinalIgnoreCase))
        {
            // quick filter
            if (typeNameFilters is { Length: > 0 })
            {
                var full = t.FullName ?? t.Name;
                // A type is kept when its full name contains at least one non-blank filter,
                // ignoring case. Because blank filters never match, passing only blank strings
                // (e.g. " ") lists no types at all.
                if (!typeNameFilters.Any(f => !string.IsNullOrWhiteSpace(f) && full.Contains(f, StringComparison.OrdinalIgnoreCase)))
                    continue;
            }

            sb.AppendLine();
            sb.AppendLine($"TYPE {t.FullName}");

            // Methods
            foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                               .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase))
            {
                // DeclaredOnly leaves out inherited members. Property accessors and event
                // add/remove methods are public methods too, so they also show up in this list.
                sb.AppendLine($"  M {m}");
            }

            // Properties
            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                               .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                sb.AppendLine($"  P {p.PropertyType.Name} {p.Name}");
            }

            // Events
            foreach (var e in t.GetEvents(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
                               .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
            {
                // EventHandlerType can be null, and then the type column is left empty.
                sb.AppendLine($"  E {e.EventHandlerType?.Name} {e.Name}");
            }
        }

        return sb.ToString();
    }
}
