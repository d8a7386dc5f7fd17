/*
 * Finds the Microsoft.Windows.Devices.Midi2.NetProjection assembly in any load context, loading it
 * from the application base directory if it is not found, then writes a text listing of its public
 * types. The listing starts with an assembly header line. Each type gets a TYPE line followed by
 * M, P and E lines, each group sorted by name. Load failures come back as a message in the
 * returned string rather than as an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;

namespace Midi2.Transport
{
    /// <summary>
    /// Dumps the MIDI 2.0 NetProjection assembly API surface to a string for diagnostic logging.
    /// </summary>
    public static class Midi2ServiceApiDump
    {
        /// <summary>
        /// Filters are case-insensitive substrings of a type's full name, and passing none keeps
        /// every Midi2 type; for example "Endpoint" keeps any type whose full name contains
        /// "endpoint".
        /// </summary>
        public static string DumpNetProjection(params string[] typeNameFilters)
        {
            var sb = new StringBuilder();

            var asm = FindProjectionAssembly();
            if (asm == null)
            {
                // Attempt neighbour-DLL load in case it hasn't been triggered yet.
                var neighbour = Path.Combine(AppContext.BaseDirectory,
                    "Microsoft.Windows.Devices.Midi2.NetProjection.dll");
                if (!File.Exists(neighbour))
                {
                    sb.AppendLine($"Midi2ServiceApiDump: Microsoft.Windows.Devices.Midi2.NetProjection not loaded, and file not found at '{neighbour}'.");
                    return sb.ToString();
                }
                // Loading into the default context makes the assembly visible to
                // FindProjectionAssembly, which is then called again to pick it up.
                try { AssemblyLoadContext.Default.LoadFromAssemblyPath(neighbour); }
                catch (Exception ex) { sb.AppendLine($"Midi2ServiceApiDump: Failed to load '{neighbour}': {ex.GetType().Name}: {ex.Message}"); return sb.ToString(); }
                asm = FindProjectionAssembly();
            }

            if (asm == null)
            {
                sb.AppendLine("Midi2ServiceApiDump: Microsoft.Windows.Devices.Midi2.NetProjection still not loaded after load attempt.");
                return sb.ToString();
            }

            sb.AppendLine($"Midi2ServiceApiDump: Assembly={asm.FullName}");

            IEnumerable<Type> types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException rtle){ types = rtle.Types.Where(t => t != null).ToArray()!; }

            foreach (var t in types.Where(t => Filter(t, typeNameFilters))
                                   .OrderBy(t => t.FullName, StringComparer.OrdinalIgnoreCase))
            {
                sb.AppendLine();
                sb.AppendLine($"TYPE {t.FullName}");

                // DeclaredOnly omits inherited members unless they are overridden, and public
                // methods include property accessors and event add/remove methods, so those also
                // appear as M lines.
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly)
                                  .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase))
                    sb.AppendLine($"  M {m}");

                foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly)
                                  .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                    sb.AppendLine($"  P {p.PropertyType.Name} {p.Name}");

                foreach (var e in t.GetEvents(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly)
                                  .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
                    sb.AppendLine($"  E {e.EventHandlerType?.Name} {e.Name}");
            }

            return sb.ToString();
        }

        private static bool Filter(Type t, string[]? typeNameFilters)
        {
            var fullName = t.FullName ?? string.Empty;
            // Types outside this namespace prefix are excluded even when a filter would match.
            if (!fullName.StartsWith("Microsoft.Windows.Devices.Midi2.", StringComparison.OrdinalIgnoreCase))
                return false;
            if (typeNameFilters == null || typeNameFilters.Length == 0)
                return true;
            // Blank filters are ignored and any remaining match is enough, so a list of only blank
            // filters keeps no types at all.
            return typeNameFilters.Any(f => !string.IsNullOrWhiteSpace(f)
                                            && fullName.Contains(f, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Searches every load context and returns the first assembly whose simple name matches
        /// case-insensitively, or null if none does.
        /// </summary>
        internal static Assembly? FindProjectionAssembly()
            => AssemblyLoadContext.All
                .SelectMany(alc => alc.Assemblies)
                .FirstOrDefault(a => string.Equals(a.GetName().Name,
                    "Microsoft.Windows.Devices.Midi2.NetProjection",
                    StringComparison.OrdinalIgnoreCase));
    }
}
