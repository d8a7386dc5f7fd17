using BarRaider.SdTools;
using NaturalSort.Extension;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using StreamDeckLogger;
using StreamDeck_Midi.ScriptJint;
using System.Globalization;
using System.Threading.Tasks;

namespace StreamDeck_Midi.Script
{
    public class VariableV2
    {
        public string Name { get; set; } = String.Empty;
        public object Value { get; set; } = String.Empty;
        public object PreviousValue { get; set; } = String.Empty;
        public string Owner { get; set; } = String.Empty;
        public string Name_Original { get; set; } = String.Empty;

        public string? StringValue => Value?.ToString();
        public string? PreviousStringValue => PreviousValue?.ToString();

        public override string ToString()
        {
            return $"{Owner}:{Name}:{PreviousStringValue}:{StringValue}:{Value?.GetType()}";
        }
    }

    internal class VariableWindowController
    {
        #region Private Fields
        static private bool variableWindowOpen = false;
        #endregion

        #region Public Static Methods
        public static async Task ShowVariablesWindow(ISDConnection connection)
        {
            // The static flag is shared by all contexts, so only one variables window is tracked
            // for the whole plugin.
            if (variableWindowOpen) return;
            if (MyLogger.ShouldILog)
            {
                MyLogger.Log(TracingLevel.DEBUG, $"VariableWindow:ShowVariablesWindow [{connection?.ContextId}]");
            }
            await connection.SendToPropertyInspectorAsync(
                new JObject
                {
                    ["action"] = "showVariablesWindow",
                    ["path"] = "VariableWindow.html",
                }
            );
            variableWindowOpen = true;
        }
        public static async Task CloseVariablesWindow(ISDConnection connection)
        {
            if (!variableWindowOpen) return;
            if (MyLogger.ShouldILog)
            {
                MyLogger.Log(TracingLevel.DEBUG, $"VariableWindow:CloseVariablesWindow [{connection?.ContextId}]");
            }
            await connection.SendToPropertyInspectorAsync(
               new JObject
               {
                   ["action"] = "closeVariablesWindow"
               }
           );
            variableWindowOpen = false;
        }
        public static async Task SendVariablesToPropertyInspector(string contextId, IScriptEngineBase engine, ISDConnection connection,
           bool showVariableWindow_Local, bool showVariableWindow_RefGlobal, bool showVariableWindow_NonrefGlobal,
           bool showVariableType, bool sortName, bool sortValue, bool sortType,
           bool useGlobalSettings, bool useLocalSettings, string actionType = "button",
           string header = "")
        {
            if (!variableWindowOpen) return;
            var variables = GetVariables(contextId, engine, showVariableWindow_Local, showVariableWindow_RefGlobal, showVariableWindow_NonrefGlobal, out float size);
            // Sort-by-name takes precedence over sort-by-value when both are set. With neither
            // set, the alphabetical order from GetVariables is kept.
            if (sortName && sortType)
            {
                variables = variables
                    .OrderBy(x => x.OptGroup)
                    .ThenBy(x => x.InternalName, new MixedTextNumericComparer())
                    .ToList();
            }
            else if (sortName)
            {
                variables = variables
                    .OrderBy(x => x.InternalName, new MixedTextNumericComparer())
                    .ToList();
            }
            else if (sortValue && sortType)
            {
                variables = variables
                    .OrderBy(x => x.OptGroup)
                    .ThenBy(x => x.Name, new MixedTextNumericComparer())
                    .ToList();
            }
            else if (sortValue)
            {
                variables = variables
                    .OrderBy(x => x.Name, new MixedTextNumericComparer())
                    .ToList();
            }
            // Header items are inserted at index 0, so each one lands ahead of the ones before it.
            // The final order is typeTip, scriptName (if any), type, size, then c8 down to c0,
            // then the sorted variables.
            variables.Insert(0, new DisplayMidiItem("TorreNia_c0", showVariableType.ToString().ToLower(), "", ""));
            variables.Insert(0, new DisplayMidiItem("TorreNia_c1", showVariableWindow_Local.ToString().ToLower(), "", ""));
            variables.Insert(0, new DisplayMidiItem("TorreNia_c2", showVariableWindow_RefGlobal.ToString().ToLower(), "", ""));
            variables.Insert(0, new DisplayMidiItem("TorreNia_c3", showVariableWindow_NonrefGlobal.ToString().ToLower(), "", ""));
            variables.Insert(0, new DisplayMidiItem("TorreNia_c4", sortName.ToString().ToLower(), "", ""));
            variables.Insert(0, new DisplayMidiItem("TorreNia_c5", sortValue.ToString().ToLower(), "", ""));
            variables.Insert(0, new DisplayMidiItem("TorreNia_c6", sortType.ToString().ToLower(), "", ""));
            variables.Insert(0, new DisplayMidiItem("TorreNia_c7", useGlobalSettings.ToString().ToLower(), "", ""));
            variables.Insert(0, new DisplayMidiItem("TorreNia_c8", useLocalSettings.ToString().ToLower(), "", ""));
            // Size is the clamped width from ComputeMaxWidthOfVariables, truncated to an integer.
            // An empty list gives 80.
            variables.Insert(0, new DisplayMidiItem("TorreNia_size", Convert.ToInt32(size).ToString().ToLower(), "", ""));
            string type = actionType == "button" ? "this button" : actionType == "dial" ? "this dial" : actionType;
            variables.Insert(0, new DisplayMidiItem("TorreNia_type", "Use unique settings for " + type, "", ""));
            if (!String.IsNullOrWhiteSpace(header))
                variables.Insert(0, new DisplayMidiItem("TorreNia_scriptName", header, "", ""));
            variables.Insert(0, new DisplayMidiItem("TorreNia_typeTip", engine is ScriptEngine_midiScript ? "1" : "2", "", ""));

            string jsonVariables = JsonConvert.SerializeObject(variables);
            if (MyLogger.ShouldILogLevel3)
            {
                MyLogger.Log(TracingLevel.DEBUG, $"VariableWindow:SendVariables [{contextId} Variables: {jsonVariables}]");
            }
            await connection.SendToPropertyInspectorAsync(
                new JObject
                {
                    ["action"] = "updateVariablesWindow",
                    ["variables"] = JToken.Parse(jsonVariables)
                }
            );
        }
        private static List<DisplayMidiItem> GetVariables(string contextId, IScriptEngineBase engine,
           bool showVariableWindow_Local, bool showVariableWindow_RefGlobal, bool showVariableWindow_NonrefGlobal, out float size)
        {
            size = 235;
            // A closed window returns an empty list while size stays at its default of 235.
            if (!variableWindowOpen) return [];

            // Fetch all variable data from the variable controller
            VariableController.GetVariables(contextId, out List<DisplayMidiItem> litems);

            if (engine is ScriptJint.ScriptEngine_JavaScript jsEngine)
            {
                // The JavaScript engine path classifies variables by the OptGroup prefix ("L" for
                // local, "G" for global) reported by the engine, not by name prefixes.
                var referencedNames = engine.GetAllReferencedVariables(contextId) ?? [];

                var all = jsEngine.GetVariablesWithValues(contextId, referencedNames);

                var localReferenced = all
                    .Where(x => (x.OptGroup ?? string.Empty).StartsWith("L", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                var referencedGlobal = all
                    .Where(x => (x.OptGroup ?? string.Empty).StartsWith("G", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                var referencedGlobalNames = referencedGlobal
                    .Select(x => (x.InternalName ?? string.Empty).Trim())
                    .Where(x => x.Length > 0)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                // Candidates for unreferenced globals exclude built-in "e_" variables, locals, and
                // names already listed as referenced globals, compared case-insensitively. This
                // keeps a global from being listed twice.
                var unreferencedCandidateNames = litems
                    .Where(v => v != null)
                    .Select(v => v.InternalName ?? string.Empty)
                    .Select(v => v.Trim())
                    .Where(v => v.Length > 0)
                    .Where(v => !v.StartsWith("e_", StringComparison.OrdinalIgnoreCase))
                    .Where(v => !VariableController.IsLocal(v))
                    .Where(v => !referencedGlobalNames.Contains(v))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The second engine query is skipped when there are no candidates. Only results
                // the engine groups as global are kept.
                var unreferencedGlobal = unreferencedCandidateNames.Count == 0
                    ? []
                    : jsEngine.GetVariablesWithValues(contextId, unreferencedCandidateNames)
                        .Where(x => (x.OptGroup ?? string.Empty).StartsWith("G", StringComparison.OrdinalIgnoreCase))
                        .ToList();

                var items = new List<DisplayMidiItem>();
                if (showVariableWindow_Local) items.AddRange(localReferenced);
                if (showVariableWindow_RefGlobal) items.AddRange(referencedGlobal);
                if (showVariableWindow_NonrefGlobal) items.AddRange(unreferencedGlobal);

                size = ComputeMaxWidthOfVariables(items);
                return items.OrderBy(x => x.Name).ToList();
            }

            var allVariables = litems.Select(x => x.InternalName).ToList();
            var allReferenced = engine?.GetAllReferencedVariables(contextId) ?? [];
            var allLocal = GetLocalVariables(allReferenced);
            // Everything not recognized as a referenced local counts as global. A local that is
            // never referenced therefore falls into the unreferenced global list.
            var allGlobal = allVariables.Except(allLocal).ToList();
            var referencedGlobalVars = allGlobal.Where(item => allReferenced.Contains(item)).ToList();
            var nonreferencedGlobal = allGlobal.Where(item => !allReferenced.Contains(item)).ToList();
            var filteredItems = new List<DisplayMidiItem>();
            if (showVariableWindow_Local) filteredItems.AddRange(litems.Where(item => allLocal.Contains(item.InternalName)));
            if (showVariableWindow_RefGlobal) filteredItems.AddRange(litems.Where(item => referencedGlobalVars.Contains(item.InternalName)));
            if (showVariableWindow_NonrefGlobal) filteredItems.AddRange(litems.Where(item => nonreferencedGlobal.Contains(item.InternalName)));
            size = ComputeMaxWidthOfVariables(filteredItems);
            return filteredItems.OrderBy(x => x.Name).ToList();
        }
        /// <summary>
        /// Only "l_" names count as local unless typed variables are enabled. In that case the
        /// "ls_", "li_" and "lf_" prefixes also count. Matching is case-sensitive.
        /// </summary>
        private static List<string> GetLocalVariables(List<string> allReferenced)
        {
            // Prepare list of local variables
            var allLocal = allReferenced.Where(item => item.StartsWith("l_")).ToList();
            if (GlobalSettings.globalSettings.useTypedVariables)
            {
                allLocal.AddRange(allReferenced.Where(item => item.StartsWith("ls_")).ToList());
                allLocal.AddRange(allReferenced.Where(item => item.StartsWith("li_")).ToList());
                allLocal.AddRange(allReferenced.Where(item => item.StartsWith("lf_")).ToList());
            }
            return allLocal.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Clears the open flag without sending a close message, so the next ShowVariablesWindow
        /// call sends the show request again.
        /// </summary>
        internal static void SetWindowClosed(ISDConnection connection)
        {
            if (MyLogger.ShouldILog)
            {
                MyLogger.Log(TracingLevel.DEBUG, $"VariableWindow:SetWindowClosed [{connection?.ContextId}]");
            }
            variableWindowOpen = false;
        }
        #endregion

        #region Private Static Methods
        /// <summary>
        /// Measures names in 13.3 pt Verdana. For example, a widest name of 150 px becomes 160; 300
        /// px is capped at 200; 40 px is raised to 80.
        /// </summary>
        internal static float ComputeMaxWidthOfVariables(List<DisplayMidiItem> items)
        {
            float longestItemWidth = 0;
            using (var mySkFont = new SKFont(SKTypeface.FromFamilyName("Verdana"), 13.3f))
            {
                foreach (var item in items)
                {
                    mySkFont.MeasureText(item.InternalName ?? string.Empty, out SKRect rect);
                    if (rect.Width > longestItemWidth)
                        longestItemWidth = rect.Width;
                }
            }

            // Added some padding, dynamic size and max width
            longestItemWidth = Math.Min(longestItemWidth + 10, 200);
            longestItemWidth = Math.Max(longestItemWidth, 80);
            return longestItemWidth;
        }
        #endregion
    }
    /// <summary>
    /// Numbers sort before text and are compared numerically, so "2" comes before "10".
    /// Text-to-text comparisons use a case-insensitive natural sort.
    /// </summary>
    public class MixedTextNumericComparer : IComparer<string>
    {
        public int Compare(string? x, string? y)
        {
            // A null on either side compares as equal rather than being ordered first or last.
            if (x == null || y == null)
                return 0;

            bool xIsNumber = decimal.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal xValue);
            bool yIsNumber = decimal.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal yValue);

            if (xIsNumber && yIsNumber)
                return xValue.CompareTo(yValue);
            else if (xIsNumber)
                return -1; // x comes first
            else if (yIsNumber)
                return 1; // y comes first

            return StringComparer.InvariantCultureIgnoreCase.WithNaturalSort().Compare(x, y);
        }
    }
}
