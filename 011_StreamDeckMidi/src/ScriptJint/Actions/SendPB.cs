using StreamDeck_Midi.Script.Actions.Returns;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    /// <summary>
    /// C# implementation of SendPB, used by JS scripts.
    /// </summary>
    internal class SendPB : JintAction
    {
        /// <summary>
        /// The channel is shifted from 1-based to 0-based.
        /// </summary>
        private readonly int channel0;
        private readonly int pb;

        public SendPB(int channel1, int pb)
        {
            this.channel0 = channel1 - 1;
            this.pb = pb;
        }

        internal override object Execute()
        {
            // With no connection the script receives false.
            bool? done = connection?.Send_PitchBend(channel0, pb);

            return new ActionReturn()
            {
                ReturnType = ActionReturn.eReturnType.SendResult,
                SendResult = done ?? false,
            };
        }
    }
}
