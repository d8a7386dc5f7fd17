/*
 * Drives the variables window in the property inspector: it sends open and close requests and,
 * while the window is open, builds and sends the list of script variables to show. One static
 * flag, shared by every caller, records whether the window is open; ShowVariablesWindow sets it,
 * and CloseVariablesWindow and SetWindowClosed clear it. The variable list is split into local,
 * referenced global and non-referenced global groups, filtered by switches, sorted, prefixed with
 * setting entries and sent as JSON.
 */
using BarRaider.SdTools;
using Jint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NaturalSort.Extension;
using SkiaSharp;
using StreamDeck_Midi.Script.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace StreamDeck_Midi.Script
{
    class VariableWindowController
    {
        /// <summary>
        /// Static, so a single open-window state is shared across all contexts and connections.
        /// </summary>
        static bool variableWindowOpen = false;

        public static async Task ShowVariablesWindow(ISDConnection connection)
        {
            // A second show request while the window is open sends nothing.
            if (variableWindowOpen)
                return;

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VariableWindow:ShowVariablesWindow [{connection?.ContextId}]");

            JObject payload = new JObject
            {
                ["action"] = "showVariablesWindow",
                ["path"] = "VariableWindow.html"
            };

            await connection.SendToPropertyInspectorAsync(payload);
            // The flag is set only after the send completes, so a send that throws leaves the
            // window marked closed.
            variableWindowOpen = true;
        }

        public static async Task CloseVariablesWindow(ISDConnection connection)
        {
            if (variableWindowOpen == false)
                return;

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VariableWindow:CloseVariablesWindow [{connection?.ContextId}]");

            JObject payload = new JObject
            {
                ["action"] = "closeVariablesWindow"
            };

            await connection.SendToPropertyInspectorAsync(payload);
            variableWindowOpen = false;
        }

        /// <summary>
        /// Sends nothing unless the window is open. Otherwise it builds the visible variables,
        /// sorts them, puts the setting entries in front and posts the list as an
        /// updateVariablesWindow payload.
        /// </summary>
        public static async Task SendVariablesToPropertyInspector(string contextId, IScriptEngineBase engine, ISDConnection connection, bool showVariableWindow_Local,
            bool showVariableWindow_RefGlobal, bool showVariableWindow_NonrefGlobal, bool showVariableType,
            bool sortName, bool sortValue, bool sortType, bool useGlobalSettings, bool useLocalSettings, string actionType = "button", string header = "")
        {
            if (variableWindowOpen == false)
                return;

            float windowSize;
            // GetVariables returns the list ordered by Name. The sort below replaces that order
            // only when a sort switch is set: the name switch takes precedence over the value
            // switch, and sortType adds OptGroup as the first key.
            List<DisplayMidiItem> variables = GetVariables(contextId, engine, showVariableWindow_Local, showVariableWindow_RefGlobal,
                showVariableWindow_NonrefGlobal, out windowSize);

            // Sort Variables
            if (sortName && sortType)
                variables = variables.OrderBy(x => x.OptGroup).ThenBy(x => x.InternalName, new MixedTextNumericComparer()).ToList();
            else if (sortName)
                variables = variables.OrderBy(x => x.InternalName, new MixedTextNumericComparer()).ToList();
            else if (sortValue && sortType)
                variables = variables.OrderBy(x => x.OptGroup).ThenBy(x => x.Name, new MixedTextNumericComparer()).ToList();
            else if (sortValue)
                variables = variables.OrderBy(x => x.Name, new MixedTextNumericComparer()).ToList();

            // Add System Variables
            variables.Insert(0, new DisplayMidiItem($"TorreNia_c0", showVariableType.ToString().ToLower(), ""));
            // Each entry goes in at index 0, so the final order is reversed and TorreNia_c0 ends
            // up just before the variables. Switches are sent as lowercase true or false.
            variables.Insert(0, new DisplayMidiItem($"TorreNia_c1", showVariableWindow_Local.ToString().ToLower(), ""));
            variables.Insert(0, new DisplayMidiItem($"TorreNia_c2", showVariableWindow_RefGlobal.ToString().ToLower(), ""));
            variables.Insert(0, new DisplayMidiItem($"TorreNia_c3", showVariableWindow_NonrefGlobal.ToString().ToLower(), ""));
            variables.Insert(0, new DisplayMidiItem($"TorreNia_c4", sortName.ToString().ToLower(), ""));
            variables.Insert(0, new DisplayMidiItem($"TorreNia_c5", sortValue.ToString().ToLower(), ""));
            variables.Insert(0, new DisplayMidiItem($"TorreNia_c6", sortType.ToString().ToLower(), ""));
            variables.Insert(0, new DisplayMidiItem($"TorreNia_c7", useGlobalSettings.ToString().ToLower(), ""));
            variables.Insert(0, new DisplayMidiItem($"TorreNia_c8", useLocalSettings.ToString().ToLower(), ""));

            // Convert.ToInt32 rounds the float to the nearest integer, with halves going to the
            // even neighbour, so 122.5 becomes 122.
            variables.Insert(0, new DisplayMidiItem($"TorreNia_size", Convert.ToInt32(windowSize).ToString().ToLower(), ""));

            // Only button and dial get a friendly wording; any other action type is shown as
            // given.
            string actionDesc = actionType == "button" ? "this button" : actionType == "dial" ? "this dial" : actionType;
            variables.Insert(0, new DisplayMidiItem($"TorreNia_type", "Use unique settings for " + actionDesc, ""));
            if (!string.IsNullOrWhiteSpace(header))
                variables.Insert(0, new DisplayMidiItem($"TorreNia_scriptName", header, ""));

            // Inserted last, so this entry is always first in the payload; "1" marks a
            // midiScript engine and "2" any other.
            variables.Insert(0, new DisplayMidiItem($"TorreNia_typeTip", (engine is ScriptEngine_midiScript) ? "1" : "2", ""));

            // Serialized once and parsed back into a JToken, so the payload holds a JSON array,
            // not a string.
            string jsonVariables = JsonConvert.SerializeObject(variables);

            if (Logger.Instance.ShouldILogExtreme)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VariableWindow:SendVariables [{contextId} Variables: {jsonVariables}]");
            }

            JObject payload = new JObject
            {
                ["action"] = "updateVariablesWindow",
                ["variables"] = JToken.Parse(jsonVariables)
            };

            await connection.SendToPropertyInspectorAsync(payload);
        }

        /// <summary>
        /// Returns the variables to show and, through size, a width computed from their names. When
        /// the window is closed it returns an empty list and 235 without reading any variables.
        /// </summary>
        private static List<DisplayMidiItem> GetVariables(string contextId, IScriptEngineBase engine, bool showVariableWindow_Local,
                                                            bool showVariableWindow_RefGlobal, bool showVariableWindow_NonrefGlobal, out float size)
        {

            if (!variableWindowOpen)
            {
                size = 235;
                return new List<DisplayMidiItem>();
            }

            VariableController.GetVariables(contextId, out var allVariables);

            // 235 is only the starting value; both engine branches overwrite it with the measured
            // width.
            _ = size = 235;

            switch ((engine))
            {
                // JavaScript engines supply values for their referenced names, grouped by
                // OptGroup. A group starting with L in either case is local, one starting with G
                // is global, and an item with no group is in neither.
                case ScriptJint.ScriptEngine_JavaScript scriptEngine:
                    {
                        List<string> referencedVariables = engine.GetAllReferencedVariables(contextId) ?? new List<string>();

                        List<DisplayMidiItem> referencedVariablesWValues = scriptEngine.GetVariablesWithValues(contextId, referencedVariables);

                        List<DisplayMidiItem> referencedLocal = referencedVariablesWValues.Where(x => (x.OptGroup ?? string.Empty).StartsWith("L", StringComparison.OrdinalIgnoreCase)).ToList();

                        List<DisplayMidiItem> referencedGlobal = referencedVariablesWValues.Where(x => (x.OptGroup ?? string.Empty).StartsWith("G", StringComparison.OrdinalIgnoreCase)).ToList();

                        HashSet<string> referencedGlobalNames = new HashSet<string>(referencedGlobal.Select(x => x.InternalName), StringComparer.OrdinalIgnoreCase);

                        // Non-referenced globals are all known variables except names starting
                        // with e_, locals as IsLocal judges them, and globals already listed as
                        // referenced, compared without case.
                        List<DisplayMidiItem> nonReferencedVariablesWValues = allVariables
                            .Where(v => !v.InternalName.StartsWith("e_", StringComparison.OrdinalIgnoreCase))
                            .Where(v => !VariableController.IsLocal(v.InternalName))
                            .Where(v => !referencedGlobalNames.Contains(v.InternalName))
                            .ToList();

                        List<DisplayMidiItem> output = new List<DisplayMidiItem>();

                        if (showVariableWindow_Local)
                            output.AddRange(referencedLocal);

                        if (showVariableWindow_RefGlobal)
                            output.AddRange(referencedGlobal);

                        if (showVariableWindow_NonrefGlobal)
                            output.AddRange(nonReferencedVariablesWValues);

                        size = GetWindowHeight(output);
                        // Groups are added in local, referenced, non-referenced order, but the
                        // final sort by Name mixes them.
                        return output.OrderBy(x => x.Name).ToList();
                    }
                // A null engine also lands here and contributes no referenced names, so every
                // variable counts as a non-referenced global.
                default:
                    {
                        List<string> allVariablesInternalNames = allVariables
                            .Select(x => x.InternalName)
                            .ToList();

                        List<string> allReferenced = engine?.GetAllReferencedVariables(contextId) ?? new List<string>();

                        List<string> allLocal = GetLocalVariables(allReferenced);

                        // With all variables {l_a, g, h} and referenced {l_a, g}, locals are
                        // {l_a}, external {g, h}, referenced global {g} and non-referenced {h}.
                        List<string> allExtVars = allVariablesInternalNames.Except(allLocal).ToList(); // All the global and reset variables

                        List<string> refGlobal = allExtVars.Where(item => allReferenced.Contains(item)).ToList();
                        List<string> nonrefGlobal = allExtVars.Where(item => !allReferenced.Contains(item)).ToList();

                        List<DisplayMidiItem> output = new List<DisplayMidiItem>();
                        // Each group is drawn from allVariables, so a referenced local name with
                        // no stored variable is not shown.
                        if (showVariableWindow_Local)
                            output.AddRange(allVariables.Where(item => allLocal.Contains(item.InternalName)).ToList());

                        if (showVariableWindow_RefGlobal)
                            output.AddRange(allVariables.Where(item => refGlobal.Contains(item.InternalName)).ToList());

                        if (showVariableWindow_NonrefGlobal)
                            output.AddRange(allVariables.Where(item => nonrefGlobal.Contains(item.InternalName)).ToList());

                        size = GetWindowHeight(output);
                        return output.OrderBy(x => x.Name).ToList();
                    }
            }
        }

        /// <summary>
        /// Keeps referenced names with a local prefix: l_ always, plus ls_, li_ and lf_ when typed
        /// variables are on. Matching is case-sensitive. No name can match two of the prefixes, so
        /// none is added twice.
        /// </summary>
        private static List<string> GetLocalVariables(List<string> allReferenced)
        {
            List<string> localVariables = allReferenced.Where(item => item.StartsWith("l_")).ToList();

            if (GlobalSettings.globalSettings.useTypedVariables)
            {
                localVariables.AddRange(allReferenced.Where(item => item.StartsWith("ls_")).ToList());
                localVariables.AddRange(allReferenced.Where(item => item.StartsWith("li_")).ToList());
                localVariables.AddRange(allReferenced.Where(item => item.StartsWith("lf_")).ToList());
            }

            return localVariables.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Clears the flag without sending a close request, so a later ShowVariablesWindow sends
        /// again.
        /// </summary>
        internal static void SetWindowClosed(ISDConnection connection)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VariableWindow:SetWindowClosed [{connection?.ContextId}]");
            variableWindowOpen = false;
        }

        /// <summary>
        /// Measures the widest InternalName in 13.3-point Verdana and returns that width plus 10,
        /// clamped to 80 to 200. A widest name of 150 gives 160, one of 195 gives 200, and an empty
        /// list gives 80.
        /// </summary>
        internal static float GetWindowHeight(List<DisplayMidiItem> items)
        {
            float w = 0;
            using (SKFont font = new SKFont(SKTypeface.FromFamilyName("Verdana"), 13.3f, 1f, 0f))
            {
                foreach (DisplayMidiItem item in items)
                {
                    font.MeasureText(item.InternalName ?? string.Empty, out SKRect bounds);
                    float lineWidth = bounds.Width;

                    if (lineWidth > w)
                        w = lineWidth;
                }
            }

            w = Math.Min(w + 10, 200);
            w = Math.Max(w, 80);

            return w;
        }
    }

    /// <summary>
    /// Puts numbers before text. Two numeric strings compare by decimal value, so 9 sorts before
    /// 10. Two texts use case-insensitive natural order, so a2 sorts before a10.
    /// </summary>
    public class MixedTextNumericComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            // A null on either side compares equal to anything.
            if (x == null || y == null)
                return 0;

            // Parsing uses the invariant culture and float style, so 1.5 and 1e3 count as numbers
            // but 1,5 does not.
            bool isxNumber = decimal.TryParse(x, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal xValue);
            bool isyNumber = decimal.TryParse(y, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal yValue);

            if (isxNumber && isyNumber)
                return xValue.CompareTo(yValue);

            else if (isxNumber)
                return -1;

            else if (isyNumber)
                return 1;

            else
                return StringComparer.InvariantCultureIgnoreCase.WithNaturalSort().Compare(x, y);
        }
    }
}
