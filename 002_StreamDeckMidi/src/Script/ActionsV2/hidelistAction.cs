using BarRaider.SdTools;
namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Takes no parameters. Parse accepts any text, and Execute always asks for the list to be
    /// hidden.
    /// </summary>
    internal class hidelistAction : Script_Action, IAction, INoParameterAction
    {
        /// <summary>
        /// This field is not used in the code shown here.
        /// </summary>
        private bool useSavedList = false;

        public Actions.Returns.ActionReturn Execute(
            string ContextId,
            Midi.Connection midiConnection, EventsV2.Script_Event scriptEvent, Script_Config config,
            List<string>? eventChain = null)
        {
            return new Actions.Returns.ActionReturn { ReturnType = Actions.Returns.ActionReturn.eReturnType.HideList };
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.DEBUG, $"hidelistAction:Parse [{LogText} Found action {{{actionString}}}]");
            ActionType = eAction_Type.HideList;
            return true;
        }

        internal override bool AllowNoneWithoutHash { get { return true; } }
    }
}
