namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script command that sends a MIDI note-on. Parse stores either fixed numbers or reference
    /// texts; Execute resolves them per context when the command runs.
    /// </summary>
    internal class noteonAction : Script_Action, IAction
    {
        public StreamDeck_Midi.Script.Actions.Returns.ActionReturn Execute(string ContextId, Midi.Connection midiConnection, StreamDeck_Midi.Script.EventsV2.Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            // GetControl and GetIntValue get 127 as the upper limit for note and velocity, the
            // 7-bit MIDI data range.
            int Channel = GetChannel(ContextId, config);
            int Control = GetControl(ContextId, 127);
            int Value = GetIntValue(ContextId, 127);
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"noteonAction:Execute [{LogText} sending Key {Control}, Velocity {Value}]");

            // The send call receives the live chain and may change it, so a copy is taken first
            // and put back afterwards. Later actions then see the chain as it was before this
            // send. The copy throws if eventChain is null, so callers must pass a list.
            var TempEventChain = eventChain.ToList();
            bool Result = midiConnection.Send_NoteOn(Channel, Control, Value, eventChain, CommandID);
            eventChain.Clear();
            eventChain.AddRange(TempEventChain);
            return new StreamDeck_Midi.Script.Actions.Returns.ActionReturn() { ReturnType = StreamDeck_Midi.Script.Actions.Returns.ActionReturn.eReturnType.SendResult, SendResult = Result };
        }
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // Splits on the first ':' or ','. Only two parts are kept, so the remainder stays
            // whole for GetParts.
            string[] actionParts = actionString.Split(":,".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (actionParts.Length == 2)
            {
                ActionType = eAction_Type.NoteOn;
                string[] Params = GetParts(actionParts[1]);
                if (Params.Length == 3)
                {
                    int _3_RawValue;
                    if (int.TryParse(Params[0], out _3_RawValue))
                    {
                        // The script channel is shifted by the configured first channel number to
                        // get a 0-based MIDI channel. With FirstChannelNumber 1, script channel 16
                        // becomes 15 and channel 0 becomes -1, which is rejected.
                        Channel = _3_RawValue - config.FirstChannelNumber;
                        if (Channel < 0 || Channel > 15)
                        {
                            ActionTools.Log(LogText, messages, "noteonAction:Parse", "Channel number out of range in action {" + actionString + "}");
                            return false;
                        }
                    }
                    else
                    {
                        string RefValue;
                        // Text that is not a number is kept only if it is a reference or
                        // expression. It is resolved at execution time, so no range check is
                        // possible here.
                        if (IsExpressionOrValueReference(Params[0], out RefValue, "value"))
                            ChannelText = Params[0];
                        else
                        {
                            ActionTools.Log(LogText, messages, "noteonAction:Parse", "Wrong channel reference in action {" + actionString + "}");
                            return false;
                        }
                    }
                    // Fixed note and velocity are not range-checked during parsing; only the
                    // limits applied in Execute bound them.
                    if (int.TryParse(Params[1], out _3_RawValue))
                        Control = _3_RawValue;
                    else
                    {
                        string RefValue;
                        if (IsExpressionOrValueReference(Params[1], out RefValue, "value"))
                            ControlText = Params[1];
                        else
                        {
                            ActionTools.Log(LogText, messages, "noteonAction:Parse", "Wrong note reference in action {" + actionString + "}");
                            return false;
                        }
                    }
                    if (int.TryParse(Params[2], out _3_RawValue))
                        Value = _3_RawValue;
                    else
                    {
                        string RefValue;
                        if (IsExpressionOrValueReference(Params[2], out RefValue, "value"))
                            ValueText = Params[2];
                        else
                        {
                            ActionTools.Log(LogText, messages, "noteonAction:Parse", "Wrong velocity reference in action {" + actionString + "}");
                            return false;
                        }
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"noteonAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }
            }
            // Reached both when the command has no parameter part and when the count is not
            // exactly three.
            ActionTools.Log(LogText, messages, "noteonAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }
    }
}
