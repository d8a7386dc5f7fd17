using StreamDeck_Midi.Script.Actions.Returns;
using System.Text.RegularExpressions;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script command that selects the MIDI output port. The chosen name goes into an OutputPort
    /// result.
    /// </summary>
    internal class outputportAction : Script_Action, IAction
    {
        /// <summary>
        /// Accepts GP followed by one or two digits, in any letter case. The range is not checked,
        /// so GP99 matches as well.
        /// </summary>
        private readonly Regex s_GlobalPortRegex = new(
            @"^GP(?<n>\d{1,2})$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public StreamDeck_Midi.Script.Actions.Returns.ActionReturn Execute(string ContextId, Midi.Connection midiConnection, StreamDeck_Midi.Script.EventsV2.Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            // Execute resolves nothing; the port chosen by Parse is returned as it is.
            return new ActionReturn() { ReturnType = ActionReturn.eReturnType.OutputPort, Path = Path };
        }
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] actionParts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (actionParts.Length != 2)
            {
                ActionTools.Log(LogText, messages, "outputportAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
            string Value = actionParts[1].Trim();
            
            // "#none#" in any letter case maps to the controller's no-output value.
            if (String.Compare(Value, "#none#", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                Value = Midi.MidiController.NoMidiOutput;
            }

            ActionType = eAction_Type.OutputPort;
            // The no-output value also passes through MapGlobalPort; it stays unchanged unless it
            // happens to match the GP pattern.
            Path = MapGlobalPort(Value);
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"outputportAction:Parse [{LogText} Found action {{{actionString}}}]");
            return true;
        }

        /// <summary>
        /// Converts global MIDI port aliases such as GP0-GP15 to persistent MidiController port identifiers, while preserving specific port names.
        /// </summary>
        /// <param name="port">The OutputPort parameter from the action string.</param>
        /// <returns>The canonical global port identifier for GP aliases; otherwise, the original port specification.</returns>
        private string MapGlobalPort(string port)
        {
            // Guards Regex.Match, which throws on null.
            if (string.IsNullOrEmpty(port))
                return port;

            Match GlobalPortMatch = s_GlobalPortRegex.Match(port);
            // Digits are copied as written. For example, "gp3" becomes "GlobalPort_3" and "GP03"
            // becomes "GlobalPort_03", two different identifiers.
            return GlobalPortMatch.Success ? "GlobalPort_" + GlobalPortMatch.Groups["n"].Value : port;
        }
    }
}
