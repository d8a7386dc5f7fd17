/*
 * Transport contract for UMP packets: an event for received packets and a send.
 */
using System;
using Midi.Messages;

namespace Midi.Transport;

public interface IMidiUmpTransport
{
    event Action<UmpMessage> UmpReceived;
    bool Send(UmpMessage message);
}
