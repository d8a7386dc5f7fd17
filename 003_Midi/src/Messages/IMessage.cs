/*
 * Contract giving each message a settable Value and ID and a read-only Channel.
 */
namespace Midi.Messages;

public interface IMessage
{
    int Value { get; set; }
    int Channel { get; }
    string ID { get; set; }
}
