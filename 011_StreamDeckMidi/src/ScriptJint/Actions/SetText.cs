/*
 * Has no side effect of its own. Execute returns a Text ActionReturn carrying the string and the
 * isUpper flag, leaving it to whatever handles the return to act on them.
 */
using StreamDeck_Midi.Script.Actions.Returns;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    /// <summary>
    /// C# implementation of <see cref="Script.Actions.ActionSetText"/>, used by JS scripts.
    /// </summary>
    internal class SetText : JintAction
    {
        private readonly string text;
        private readonly bool isUpper;

        /// <summary>
        /// isUpper defaults to false, so a script may pass only the text.
        /// </summary>
        public SetText(string _text, bool _isUpper = false)
        {
            text = _text;
            isUpper = _isUpper;
        }

        internal override object Execute()
        {
            return new ActionReturn()
            {
                ReturnType = ActionReturn.eReturnType.Text,
                Text = text,
                IsUpper = isUpper,
            };
        }
    }
}
