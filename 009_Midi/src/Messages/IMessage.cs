/*
 * Declares the member the message classes share: a read-write integer Value.
 */
namespace Midi.Messages
{
    public interface IMessage
    {
        public int Value { get; set; }
    }
}
