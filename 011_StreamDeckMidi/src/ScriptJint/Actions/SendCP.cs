using StreamDeck_Midi.Script.Actions.Returns;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    /// <summary>
    /// C# implementation of SendCP, used by JS scripts.
    /// </summary>
    internal class SendCP : JintAction
    {
        /// <summary>
        /// The channel is shifted from 1-based, as the script gives it, to 0-based, like in
        /// SendCC.
        /// </summary>
        private readonly int channel0;
        private readonly int cp;

        public SendCP(int channel1, int cp)
        {
            this.channel0 = channel1 - 1;
            this.cp = cp;
        }

        internal override object Execute()
        {
            // With no connection the script receives false.
            bool? done = connection?.Send_ChannelPressure(channel0, cp);

            return new ActionReturn()
            {
                ReturnType = ActionReturn.eReturnType.SendResult,
                SendResult = done ?? false,
            };
        }
    }
}
