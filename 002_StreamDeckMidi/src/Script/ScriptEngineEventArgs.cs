using System;

namespace StreamDeck_Midi.Script
{
    /// <summary>
    /// Base for script engine events. It carries the number of the script that raised the event.
    /// </summary>
    internal class ScriptEngineEventArgs : EventArgs
    {
        public int ScriptNumber { get; }
        public ScriptEngineEventArgs(int scriptNumber) => ScriptNumber = scriptNumber;
    }
    internal class ScriptEngineVariableChangedEventArgs : ScriptEngineEventArgs
    {
        public string Name { get; }
        /// <summary>
        /// Name is the name of the variable that changed in that script.
        /// </summary>
        public ScriptEngineVariableChangedEventArgs(int scriptNumber, string name) : base(scriptNumber) => Name = name;
    }
    internal class ScriptEngineMessageChangedEventArgs : ScriptEngineEventArgs
    {
        public string Message { get; }
        /// <summary>
        /// Tells handlers whether the message should be shown, not just stored.
        /// </summary>
        public bool ShowMessage { get; }
        public ScriptEngineMessageChangedEventArgs(int scriptNumber, string message, bool showMessage) : base(scriptNumber)
        {
            Message = message;
            ShowMessage = showMessage;
        }
    }
}
