using StreamDeck_Midi.Script.Actions.Returns;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    /// <summary>
    /// C# implementation of SendPC, used by JS scripts.
    /// </summary>
    internal class SendPC : JintAction
    {
        /// <summary>
        /// Scripts pass channels 1 to 16 and the connection takes 0 to 15.
        /// </summary>
        private readonly int channel0;
        private readonly int pc;

        public SendPC(int channel1, int pc)
        {
            channel0 = channel1 - 1; // to Midi.Avalanche use 0-15 (instead of 1-16)
            this.pc = pc;
        }

        internal override object Execute()
        {
            // With no connection the result is null and the script receives false.
            bool? done = connection?.Send_ProgramChange(channel0, pc);

            return new ActionReturn()
            {
                ReturnType = ActionReturn.eReturnType.SendResult,
                SendResult = done ?? false,
            };
        }
    }
}
