namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script command that sends a MIDI pitch-bend with a channel and a 14-bit value.
    /// </summary>
    internal class pbAction : Script_Action, IAction
    {
        public StreamDeck_Midi.Script.Actions.Returns.ActionReturn Execute(string ContextId, Midi.Connection midiConnection, StreamDeck_Midi.Script.EventsV2.Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            int Channel = GetChannel(ContextId, config);
            // The value is limited to 16383, the 14-bit maximum.
            int Value = GetIntValue(ContextId, 16383);
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"pbAction:Execute [{LogText} sending PitchBend {Value}]");

            // The chain is saved and restored around the send so that changes made during the send
            // do not reach later actions. A null chain throws here.
            var TempEventChain = eventChain.ToList();
            bool Result = midiConnection.Send_PitchBend(Channel, Value, eventChain, CommandID);
            eventChain.Clear();
            eventChain.AddRange(TempEventChain);
            return new StreamDeck_Midi.Script.Actions.Returns.ActionReturn() { ReturnType = StreamDeck_Midi.Script.Actions.Returns.ActionReturn.eReturnType.SendResult, SendResult = Result };
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // Splits only on ':', so the parameter list starts after the first colon.
            string[] actionParts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (actionParts.Length == 2)
            {
                ActionType = eAction_Type.PB;
                string[] Params = GetParts(actionParts[1]);
                if (Params.Length == 2)
                {
                    int _2_RawValue;
                    if (int.TryParse(Params[0], out _2_RawValue))
                    {
                        // With FirstChannelNumber 1, script channels 1 to 16 map to 0 to 15; any
                        // other value fails parsing.
                        Channel = _2_RawValue - config.FirstChannelNumber;
                        if (Channel < 0 || Channel > 15)
                        {
                            ActionTools.Log(LogText, messages, "pbAction:Parse", "Channel number out of range in action {" + actionString + "}");
                            return false;
                        }
                    }
                    else
                    {
                        string RefValue;
                        if (IsExpressionOrValueReference(Params[0], out RefValue, "value"))
                            ChannelText = Params[0];
                        else
                        {
                            ActionTools.Log(LogText, messages, "pbAction:Parse", "Wrong channel reference in action {" + actionString + "}");
                            return false;
                        }
                    }
                    // A fixed bend value is stored without a range check; only the limit in
                    // Execute bounds it.
                    if (int.TryParse(Params[1], out _2_RawValue))
                        Value = _2_RawValue;
                    else
                    {
                        string RefValue;
                        if (IsExpressionOrValueReference(Params[1], out RefValue, "value"))
                            ValueText = Params[1];
                        else
                        {
                            ActionTools.Log(LogText, messages, "pbAction:Parse", "Wrong PitchBend reference in action {" + actionString + "}");
                            return false;
                        }
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"pbAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }
            }
            // Reached when the parameter part is missing or the count is not exactly two.
            ActionTools.Log(LogText, messages, "pbAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }
    }
}
