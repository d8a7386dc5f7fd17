namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script command that sends an NRPN message: channel, parameter number and value. Parse stores
    /// fixed numbers or reference texts, and Execute resolves them per context.
    /// </summary>
    internal class nrpnAction : Script_Action, IAction
    {
        public StreamDeck_Midi.Script.Actions.Returns.ActionReturn Execute(string ContextId, Midi.Connection midiConnection, StreamDeck_Midi.Script.EventsV2.Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            int Channel = GetChannel(ContextId, config);
            // The limit 16383 is the 14-bit maximum (2^14 - 1) for both the NRPN parameter number
            // and its value.
            int Control = GetControl(ContextId, 16383);
            int Value = GetIntValue(ContextId, 16383);
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"nrpnAction:Execute [{LogText} sending Control {Control}, Value {Value}]");

            // The chain is copied before the send and restored after it, so whatever the send does
            // to it does not reach later actions. A null chain throws here.
            var TempEventChain = eventChain.ToList();
            bool Result = midiConnection.Send_NRPN(Channel, Control, Value, eventChain, CommandID);
            eventChain.Clear();
            eventChain.AddRange(TempEventChain);
            return new StreamDeck_Midi.Script.Actions.Returns.ActionReturn() { ReturnType = StreamDeck_Midi.Script.Actions.Returns.ActionReturn.eReturnType.SendResult, SendResult = Result };
        }
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // The separator set includes ',' as well as ':', so the first of either ends the
            // command name.
            string[] actionParts = actionString.Split(":,".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (actionParts.Length == 2)
            {
                ActionType = eAction_Type.NRPN;
                string[] Params = GetParts(actionParts[1]);
                if (Params.Length == 3)
                {
                    int _3_RawValue;
                    if (int.TryParse(Params[0], out _3_RawValue))
                    {
                        // A 0-based channel is derived from FirstChannelNumber. With
                        // FirstChannelNumber 1, values 1 to 16 are accepted.
                        Channel = _3_RawValue - config.FirstChannelNumber;
                        if (Channel < 0 || Channel > 15)
                        {
                            ActionTools.Log(LogText, messages, "nrpnAction:Parse", "Channel number out of range in action {" + actionString + "}");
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
                            ActionTools.Log(LogText, messages, "nrpnAction:Parse", "Wrong channel reference in action {" + actionString + "}");
                            return false;
                        }
                    }
                    // A fixed control or value is stored unchecked; clamping happens only in
                    // Execute.
                    if (int.TryParse(Params[1], out _3_RawValue))
                        Control = _3_RawValue;
                    else
                    {
                        string RefValue;
                        if (IsExpressionOrValueReference(Params[1], out RefValue, "value"))
                            ControlText = Params[1];
                        else
                        {
                            ActionTools.Log(LogText, messages, "nrpnAction:Parse", "Wrong control reference in action {" + actionString + "}");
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
                            ActionTools.Log(LogText, messages, "nrpnAction:Parse", "Wrong value reference in action {" + actionString + "}");
                            return false;
                        }
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"nrpnAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }
            }
            // Covers both a missing parameter part and a parameter count other than three.
            ActionTools.Log(LogText, messages, "nrpnAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }
    }
}
