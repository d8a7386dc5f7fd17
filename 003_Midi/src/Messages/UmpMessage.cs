/*
 * Immutable packet of up to four 32-bit words; its header fields are decoded from Word0.
 */
namespace Midi.Messages;

public readonly record struct UmpMessage(
	string ID,
	string MidiIn,
	string MidiOut,
	byte WordCount,
	uint Word0,
	uint Word1 = 0,
	uint Word2 = 0,
	uint Word3 = 0)
{
	// Derived from message type bits (Word0 >> 28)
	public byte MessageType => (byte)(Word0 >> 28);
	/// <summary>
	/// For example, Word0 0x23120000 shifts to 0x23, and the mask keeps group 3.
	/// </summary>
	public byte Group => (byte)((Word0 >> 24) & 0x0F);
}
