using Newtonsoft.Json;
using System.Collections.Generic;

namespace StreamDeck_Midi
{
    // Typed helper klass for storing a list of MCUDevices in PluginSettings.
    internal class GlobalMCUItem
    {
        [JsonProperty("DeviceNr")] public int DeviceNr { get; set; }
        [JsonProperty("InPort")] public string InPort { get; set; }
        [JsonProperty("OutPort")] public string OutPort { get; set; }
        [JsonProperty("IsInitialized")] public bool IsInitialized { get; set; }
        /// <summary>
        /// Defaults to true, so a stored item that lacks this property is read back as an extender.
        /// </summary>
        [JsonProperty("IsExtender")] public bool IsExtender { get; set; } = true;

        /// <summary>
        /// Joins the items as "(DeviceNr:InPort/OutPort/IsExtender/IsInitialized)" separated by
        /// commas, e.g. "(1:a/b/True/False),(2:c/d/True/True)". An empty list gives an empty
        /// string.
        /// </summary>
        public static string ToMyString(List<GlobalMCUItem> items)
        {
            string? retVal = string.Empty;
            string? comma = string.Empty;
            foreach (var item in items)
            {
                retVal = $"{retVal}{comma}({item.DeviceNr}:{item.InPort}/{item.OutPort}/{item.IsExtender}/{item.IsInitialized})";
                comma = ",";
            }
            return retVal;
        }
    }

    // Typed helper klass for storing a list of Scripts in PluginSettings.
    internal class GlobalScriptItem
    {
        [JsonProperty("ScriptPath")] public string ScriptPath { get; set; }
        [JsonProperty("InPort")] public string InPort { get; set; }
        [JsonProperty("OutPort")] public string OutPort { get; set; }
        [JsonProperty("IsActive")] public bool IsActive { get; set; }

        /// <summary>
        /// Same format as the MCU list but without a device number, e.g. "(x.js/a/b/True)". An
        /// empty list gives an empty string.
        /// </summary>
        public static string ToMyString(List<GlobalScriptItem> items)
        {
            string? retVal = string.Empty;
            string? comma = string.Empty;
            foreach (var item in items)
            {
                retVal = $"{retVal}{comma}({item.ScriptPath}/{item.InPort}/{item.OutPort}/{item.IsActive})";
                comma = ",";
            }
            return retVal;
        }
    }
}
