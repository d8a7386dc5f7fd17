using StreamDeck_Midi.Script.Actions.Returns;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script command that asks for the OSC connection to close. Like connect, it only returns a
    /// request for the caller to act on.
    /// </summary>
    internal class oscdisconnectAction : Script_Action, IAction, INoParameterAction
    {
        /// <summary>
        /// Requests an OSC disconnection through the returned action result.
        /// </summary>
        /// <param name="ContextId">The context requesting the OSC disconnection.</param>
        /// <param name="midiConnection">The MIDI connection controller; unused by this action.</param>
        /// <param name="scriptEvent">The script event which triggered evaluation.</param>
        /// <param name="config">The current script configuration.</param>
        /// <param name="eventChain">The active event chain; unused by this action.</param>
        /// <returns>The OSC disconnection request.</returns>
        public StreamDeck_Midi.Script.Actions.Returns.ActionReturn Execute(string ContextId, Midi.Connection midiConnection, StreamDeck_Midi.Script.EventsV2.Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"oscdisconnectAction:Execute [{LogText} Disconnecting OSC]");
            // No endpoint is given, so the caller decides which connection to close, presumably
            // from the context.
            return new ActionReturn() { ReturnType = ActionReturn.eReturnType.OscDisconnect };
        }

        /// <summary>
        /// Validates the disconnection command.
        /// </summary>
        /// <param name="ContextId">The context owning the action.</param>
        /// <param name="actionString">The complete action string.</param>
        /// <param name="messages">The message list to populate with validation errors.</param>
        /// <param name="config">The script configuration.</param>
        /// <returns>True if parsing succeeds, otherwise false.</returns>
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // Any text after the command name is accepted and ignored. This command takes no
            // parameters and parsing always succeeds.
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"oscdisconnectAction:Parse [{LogText} Found action {{{actionString}}}]");
            // The type is set after logging; the order makes no difference because nothing here
            // can fail.
            ActionType = eAction_Type.OscDisconnect;
            return true;
        }
    }
}
