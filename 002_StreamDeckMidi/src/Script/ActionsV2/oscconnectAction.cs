using System.Collections.Concurrent;
using StreamDeck_Midi.Script.Actions.Returns;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script command that asks for an OSC connection. Execute opens nothing itself; it returns the
    /// resolved endpoints in an OscConnect result for the caller to act on.
    /// </summary>
    internal class oscconnectAction : Script_Action, IAction
    {
        /// <summary>
        /// Holds the OSC connection values requested for a specific context.
        /// </summary>
        /// <param name="TargetIp">The address of the remote OSC receiver.</param>
        /// <param name="ReceivePort">The local UDP port on which this plugin receives OSC messages.</param>
        /// <param name="TargetPort">The remote UDP port to which outgoing OSC messages are sent.</param>
        /// <param name="LocalSendPort">The optional local UDP port from which outgoing OSC messages are sent.</param>
        internal sealed record OscConnectionInfo(string TargetIp, int ReceivePort, int TargetPort, int? LocalSendPort);

        /// <summary>
        /// Static, so it is shared across all instances and keyed by context id. Only the reading
        /// path through TryGetConnection appears here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, OscConnectionInfo> s_connections = new();

        /// <summary>
        /// Set by Parse. It tells Execute whether a fourth parameter was given, because Control is
        /// 0 both when no local send port is set and for an explicit 0.
        /// </summary>
        private bool hasLocalSendPort;

        /// <summary>
        /// Attempts to retrieve the OSC connection requested for a specific context.
        /// </summary>
        /// <param name="contextId">The context which executed the connection action.</param>
        /// <param name="connection">The requested OSC connection endpoints.</param>
        /// <returns>True if connection information exists for the context, otherwise false.</returns>
        internal static bool TryGetConnection(string contextId, out OscConnectionInfo connection) => s_connections.TryGetValue(contextId, out connection);

        /// <summary>
        /// Resolves the configured parameters for the OSC connection request.
        /// </summary>
        /// <param name="ContextId">The context requesting the OSC connection.</param>
        /// <param name="midiConnection">The MIDI connection controller; unused by this action.</param>
        /// <param name="scriptEvent">The script event which triggered evaluation.</param>
        /// <param name="config">The current script configuration.</param>
        /// <param name="eventChain">The active event chain; unused by this action.</param>
        /// <returns>The OSC connection request, or a failed send result if the parameters could not be resolved.</returns>
        public StreamDeck_Midi.Script.Actions.Returns.ActionReturn Execute(string ContextId, Midi.Connection midiConnection, StreamDeck_Midi.Script.EventsV2.Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            // Any failure while resolving references or ports becomes a false send result instead
            // of an exception.
            try
            {
                // The target address is resolved on every run, so references in it can follow the
                // triggering event's value.
                string targetIp = ReplaceReferences(ContextId, Path, this, scriptEvent?.lastEventData?.Value).Trim().Trim('"');
                // Parse stored the receive port in Value and the target port in HighValue, which
                // is the reverse of their order in the command text.
                int receivePort = ResolvePort(ContextId, ValueInt, ValueText);
                int targetPort = ResolvePort(ContextId, HighValueInt, HighValueText);
                // When no local send port is given, the result carries null so the caller can
                // choose the port itself.
                int? localSendPort = hasLocalSendPort
                    ? ResolvePort(ContextId, Control, ControlText)
                    : null;

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"oscconnectAction:Execute [{LogText} targetIp={targetIp}, receivePort={receivePort}, targetPort={targetPort}, localSendPort={localSendPort}]");

                return new ActionReturn() { ReturnType = ActionReturn.eReturnType.OscConnect, OscTargetIp = targetIp, OscReceivePort = receivePort, OscTargetPort = targetPort, OscLocalSendPort = localSendPort };

            }
            catch (Exception Exc)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"oscconnectAction:Execute [{LogText} Exception '{Exc}']");
                return new ActionReturn() { ReturnType = ActionReturn.eReturnType.SendResult, SendResult = false };
            }
        }

        /// <summary>
        /// Resolves a numeric parameter directly or from an expression, limits it to the UDP port range, and supports direct value references.
        /// </summary>
        /// <param name="contextId">The context used for expression and value-reference resolution.</param>
        /// <param name="value">The numeric fallback used for standard expressions.</param>
        /// <param name="valueText">The original parameter text, if it contains a reference or expression.</param>
        /// <returns>The resolved UDP port value, constrained to the inclusive range 0–65535.</returns>
        private int ResolvePort(string contextId, int value, string valueText)
        {
            // A fixed number is only clamped. For example, 70000 becomes 65535 and -1 becomes 0.
            if (string.IsNullOrWhiteSpace(valueText))
                return Tools.LimitToIntRange(value, 0, 65535);

            if (IsExpressionOrValueReference(valueText, out string refValue, "value"))
                return Tools.LimitToIntRange(GetIntValueFromExpression(contextId, refValue, value), 0, 65535);

            // Text that is not a reference is substituted and then converted. Convert.ToInt32
            // throws on non-numeric text, and the catch in Execute handles that.
            string replacedValue = ReplaceReferences(contextId, valueText, this, null);
            return Tools.LimitToIntRange(Convert.ToInt32(replacedValue), 0, 65535);
        }

        /// <summary>
        /// Attempts to parse a numeric port parameter immediately or preserve valid port references or expressions for later context-specific resolution.
        /// </summary>
        /// <param name="part">The command parameter to inspect.</param>
        /// <param name="actionString">The complete action string, used for diagnostic logging.</param>
        /// <param name="messages">The message list to which validation failures are appended.</param>
        /// <param name="portName">The readable parameter name used in diagnostics.</param>
        /// <param name="value">Receives the parsed numeric port value when immediate parsing succeeds.</param>
        /// <param name="valueText">Receives the original parameter text when it needs later reference or expression resolution.</param>
        /// <returns>True if the port parameter is valid, otherwise false.</returns>
        private bool TryParsePort(string part, string actionString, List<string> messages, string portName, out int value, out string valueText)
        {
            // The out parameters are reset first so a failed parse leaves defined values.
            // valueText stays empty for plain numbers, and ResolvePort relies on that.
            value = 0;
            valueText = string.Empty;

            part = part.Trim();
            if (int.TryParse(part, out value))
                return true;

            // Only the classification is needed here; the extracted reference is ignored because
            // the full text is stored and checked again in ResolvePort.
            if (IsExpressionOrValueReference(part, out _, "value"))
            {
                valueText = part;
                return true;
            }

            ActionTools.Log(LogText, messages, "oscconnectAction:Parse", $"Invalid {portName} in action {{{actionString}}}");
            return false;
        }

        /// <summary>
        /// Parses OSC connection command parameters into structured connection data. Supports direct values, references and expressions.
        /// </summary>
        /// <param name="ContextId">The context owning the action.</param>
        /// <param name="actionString">The complete action string.</param>
        /// <param name="messages">The message list to populate with validation errors.</param>
        /// <param name="config">The script configuration.</param>
        /// <returns>True if parsing succeeds, otherwise false.</returns>
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // Splits only on ':', unlike the MIDI commands, so a ',' right after the command name
            // is not treated as a separator.
            string[] actionParts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (actionParts.Length != 2)
            {
                ActionTools.Log(LogText, messages, "oscconnectAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }

            string[] Params = GetParts(actionParts[1]);
            // Order: target IP, target port, receive port, and an optional local send port.
            if (Params.Length < 3 || Params.Length > 4)
            {
                ActionTools.Log(LogText, messages, "oscconnectAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }

            ActionType = eAction_Type.OscConnect;
            // Quotes around the address are removed here and again in Execute after references are
            // replaced.
            Path = Params[0].Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(Path))
            {
                ActionTools.Log(LogText, messages, "oscconnectAction:Parse", "Missing target IP in action {" + actionString + "}");
                return false;
            }
            if (!TryParsePort(Params[1], actionString, messages, "targetPort", out int targetPort, out string targetPortText))
                return false;
            if (!TryParsePort(Params[2], actionString, messages, "receivePort", out int receivePort, out string receivePortText))
                return false;
            // Storage is crossed: Value and ValueText hold the receive port (third parameter),
            // HighValue and HighValueText the target port (second). Execute reads them in that
            // same mapping.
            Value = receivePort;
            ValueText = receivePortText;
            HighValue = targetPort;
            HighValueText = targetPortText;

            hasLocalSendPort = Params.Length == 4;
            if (hasLocalSendPort)
            {
                if (!TryParsePort(Params[3], actionString, messages, "localSendPort", out int localSendPort, out string localSendPortText))
                    return false;
                Control = localSendPort;
                ControlText = localSendPortText;
            }
            else
            {
                // Cleared so that an earlier parse of this instance leaves no local send port
                // behind.
                Control = 0;
                ControlText = string.Empty;
            }

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"oscconnectAction:Parse [{LogText} Found action {{{actionString}}}]");
            return true;
        }
    }
}
