/*
 * Base for script actions: Initialize sets the context id and MIDI connection that subclasses
 * read, and both stay null until it is called.
 */
using Midi;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    internal abstract class JintAction
    {
        protected string contextId { get; private set; }
        protected Connection connection { get; private set; }

        internal void Initialize(string contextId, Connection connection)
        {
            this.contextId = contextId;
            this.connection = connection;
        }

        internal abstract object? Execute();
    }
}
