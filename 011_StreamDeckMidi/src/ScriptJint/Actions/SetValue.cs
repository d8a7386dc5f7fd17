/*
 * Has no side effect of its own. Execute returns a Value ActionReturn holding the integer and a
 * flag.
 */
using StreamDeck_Midi.Script.Actions.Returns;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    /// <summary>
    /// C# implementation of <see cref="Script.Actions.ActionSetValue"/>, used by JS scripts.
    /// </summary>
    internal class SetValue : JintAction
    {
        private readonly int value;
        /// <summary>
        /// This flag is copied into the return's ForWhilePressed field, so the two names refer to
        /// the same setting. It defaults to false.
        /// </summary>
        private readonly bool isSecondary;

        public SetValue(int _value, bool _isSecondary = false)
        {
            value = _value;
            isSecondary = _isSecondary;
        }

        internal override object Execute()
        {
            return new ActionReturn()
            {
                ReturnType = ActionReturn.eReturnType.Value,
                Value = value,
                ForWhilePressed = isSecondary
            };
        }
    }
}
