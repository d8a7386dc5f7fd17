namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script command that sends one OSC message with an address and zero or more typed arguments.
    /// </summary>
    internal class oscsendAction : Script_Action, IAction
    {
        /// <summary>
        /// Raw argument texts are kept from Parse and typed again on every Execute, because
        /// references can change between runs.
        /// </summary>
        private readonly List<string> argumentTexts = new();

        /// <summary>
        /// Resolves the configured OSC route and arguments and sends the message.
        /// </summary>
        /// <param name="ContextId">The context requesting the OSC message.</param>
        /// <param name="midiConnection">The MIDI connection controller; unused by this action.</param>
        /// <param name="scriptEvent">The script event which triggered evaluation.</param>
        /// <param name="config">The current script configuration.</param>
        /// <param name="eventChain">The active event chain; unused by this action.</param>
        /// <returns>A send result which is true if the message was sent, otherwise false.</returns>
        public StreamDeck_Midi.Script.Actions.Returns.ActionReturn Execute(string ContextId, Midi.Connection midiConnection, StreamDeck_Midi.Script.EventsV2.Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            try
            {
                object EventValue = scriptEvent?.lastEventData?.Value;
                // The address can contain references to the event value and is resolved again on
                // each send.
                string FinalPath = ReplaceReferences(ContextId, Path, this, EventValue).Trim().Trim('"');
                object[] Values = argumentTexts.Select(Arg => ResolveArgument(ContextId, Arg, EventValue)).ToArray();
                // The async send is waited on synchronously so that a send failure reaches the
                // catch below and gives a false result.
                OSC.OscController.Instance.SendAsync(ContextId, FinalPath, Values).GetAwaiter().GetResult();

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"oscsendAction:Execute [{LogText} sent OSC '{FinalPath}' with {Values.Length} argument(s)]");

                return new StreamDeck_Midi.Script.Actions.Returns.ActionReturn() { ReturnType = StreamDeck_Midi.Script.Actions.Returns.ActionReturn.eReturnType.SendResult, SendResult = true };
            }
            catch (Exception Exc)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"oscsendAction:Execute [{LogText} Exception '{Exc}']");
                return new StreamDeck_Midi.Script.Actions.Returns.ActionReturn() { ReturnType = StreamDeck_Midi.Script.Actions.Returns.ActionReturn.eReturnType.SendResult, SendResult = false };
            }
        }

        /// <summary>
        /// Parses and validates the OSC address and optional typed value arguments from the script command string.
        /// </summary>
        /// <param name="ContextId">The context owning the action.</param>
        /// <param name="actionString">The complete action string.</param>
        /// <param name="messages">The message list to populate with validation errors.</param>
        /// <param name="config">The script configuration.</param>
        /// <returns>True if parsing succeeds, otherwise false.</returns>
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] actionParts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (actionParts.Length != 2)
            {
                ActionTools.Log(LogText, messages, "oscsendAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }

            string[] Params = GetParts(actionParts[1]);
            // At least the address is required; extra parameters become arguments.
            if (Params.Length < 1)
            {
                ActionTools.Log(LogText, messages, "oscsendAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }

            ActionType = eAction_Type.OscSend;
            Path = Params[0].Trim();
            if (string.IsNullOrWhiteSpace(Path))
            {
                ActionTools.Log(LogText, messages, "oscsendAction:Parse", "Missing OSC address in action {" + actionString + "}");
                return false;
            }

            // Cleared so that parsing this instance again does not add arguments to the ones from
            // an earlier parse.
            argumentTexts.Clear();
            for (int Index = 1; Index < Params.Length; Index++)
            {
                argumentTexts.Add(Params[Index].Trim());
            }

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"oscsendAction:Parse [{LogText} Found action {{{actionString}}}]");

            return true;
        }

        /// <summary>
        /// Extracts references and expressions from OSC arguments and converts them to the most suitable OSC scalar type: boolean, integer, float or string.
        /// </summary>
        /// <param name="contextId">The context used for reference resolution.</param>
        /// <param name="raw">The raw argument expression or literal text.</param>
        /// <param name="eventValue">The optional event value provided to reference functions.</param>
        /// <returns>The typed OSC argument.</returns>
        private object ResolveArgument(string contextId, string raw, object eventValue)
        {
            // An empty argument is sent as an empty string, never dropped, so argument positions
            // stay the same.
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            // Double-quoted text is always returned as a string.
            if (raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"')
            {
                string Literal = raw.Substring(1, raw.Length - 2);
                return ReplaceReferences(contextId, Literal, this, eventValue);
            }

            // Resolve references and get the type of the referenced value.
            string Value = ReplaceReferences(contextId, raw, this, eventValue, out Type Reference, false, true);
            // The type reported for the reference wins first. For example, a reference typed as
            // int that resolves to "5" is sent as int 5, not float.
            if (Reference == typeof(bool) && bool.TryParse(Value, out bool BoolValue))
                return BoolValue;

            if ((Reference == typeof(int) || Reference == typeof(long) || Reference == typeof(short) || Reference == typeof(byte)) && int.TryParse(Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int IntValue))
                return IntValue;

            // Floating values are narrowed to float, the 32-bit OSC type, so double precision is
            // lost. For example, 0.1 becomes about 0.100000001.
            if ((Reference == typeof(decimal) || Reference == typeof(double) || Reference == typeof(float)) && double.TryParse(Value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out double DoubleValue))
                return (float)DoubleValue;

            // Otherwise convert only scalar-looking text, so other text remains a string.
            if (bool.TryParse(Value, out bool ResolvedBoolValue))
                return ResolvedBoolValue;

            // Integer parsing comes before double parsing, so "3" becomes int 3 and "3.0" becomes
            // float 3. Values above int.MaxValue fall through to float.
            if (int.TryParse(Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int ResolvedIntValue))
                return ResolvedIntValue;

            // AllowThousands with the invariant culture lets "1,000.5" parse as 1000.5.
            if (double.TryParse(Value, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out double ResolvedDoubleValue))
                return (float)ResolvedDoubleValue;

            return Value;
        }
    }
}
