/*
 * Maps script MIDI calls onto the engine's MIDI input and output. Each message type has a send
 * form, a read of its current state and, for all but note off and sysex, a read of its previous
 * value. Sends build a message tagged with the engine's context id and hand it to MidiController
 * along with an empty list. Reads query MidiStateController for the engine's input port. Script
 * channels count from 1 and have one subtracted, so channel 1 becomes 0; other numbers pass
 * through unchanged.
 */
using Midi;
using Midi.Messages;
using System.Collections.Generic;
using System.Linq;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
    internal sealed class MidiApi
    {
        private readonly ScriptEngine se;

        public MidiApi(ScriptEngine se) => this.se = se;

        public bool connected => se.IsMidiConnected;

        // CC
        public bool cc(int channel, int control, int value)
            => MidiController.Instance.Send_ControlChange(se.ContextId,
                new ControlChangeMessage(se.ContextId, channel - 1, control, value, se.MidiIn, se.MidiOut),
                new List<string>());

        /// <summary>
        /// The two-argument form reads the stored control change value for this input, channel and
        /// controller instead of sending.
        /// </summary>
        public int cc(int channel, int control)
            => MidiStateController.Instance.GetState_ControlChange(se.MidiIn, channel - 1, control);

        public int ccPrev(int channel, int control)
        {
            // This message is built only to look up state and is not sent; with no state or no
            // previous message the result is 0.
            var probe = new ControlChangeMessage(se.ContextId, channel - 1, control, 0, se.MidiIn, se.MidiOut);
            _ = MidiStateController.Instance.GetState(probe, out MidiState? state);
            return state?.PreviousMessage?.Value ?? 0;
        }

        // NRPN
        public bool nrpn(int channel, int control, int value)
            => MidiController.Instance.Send_NRPN(se.ContextId,
                new NRPNMessage(se.ContextId, channel - 1, control, value, se.MidiIn, se.MidiOut),
                new List<string>());

        /// <summary>
        /// Reads the stored NRPN value for the input, channel and parameter number.
        /// </summary>
        public int nrpn(int channel, int control)
            => MidiStateController.Instance.GetState_NRPN(se.MidiIn, channel - 1, control);

        public int nrpnPrev(int channel, int control)
        {
            // Lookup-only message as in ccPrev; 0 when no previous value exists.
            var probe = new NRPNMessage(se.ContextId, channel - 1, control, 0, se.MidiIn, se.MidiOut);
            _ = MidiStateController.Instance.GetState(probe, out MidiState? state);
            return state?.PreviousMessage?.Value ?? 0;
        }

        // Program Change
        public bool pc(int channel, int program)
            => MidiController.Instance.Send_ProgramChange(se.ContextId,
                new ProgramChangeMessage(se.ContextId, channel - 1, program, se.MidiIn, se.MidiOut),
                new List<string>());

        /// <summary>
        /// Program state is kept per channel, so only the channel is needed.
        /// </summary>
        public int pc(int channel)
            => MidiStateController.Instance.GetState_ProgramChange(se.MidiIn, channel - 1);

        public int pcPrev(int channel)
        {
            // Lookup-only message; returns the previous program number, or 0.
            var probe = new ProgramChangeMessage(se.ContextId, channel - 1, 0, se.MidiIn, se.MidiOut);
            _ = MidiStateController.Instance.GetState(probe, out MidiState? state);
            return state?.PreviousMessage?.Value ?? 0;
        }

        // Note On
        public bool noteOn(int channel, int key, int velocity = 127)
            => MidiController.Instance.Send_NoteOn(se.ContextId,
                new NoteOnMessage(se.ContextId, channel - 1, key, velocity, se.MidiIn, se.MidiOut),
                new List<string>(), true);

        /// <summary>
        /// Both note reads use GetState_Note, so the two-argument noteOn and noteOff return the
        /// same stored value.
        /// </summary>
        public int noteOn(int channel, int key)
            => MidiStateController.Instance.GetState_Note(se.MidiIn, channel - 1, key);

        public int notePrev(int channel, int key)
        {
            // Built as a note-on for the lookup only; returns the previous note value, or 0 when
            // none is stored.
            var probe = new NoteOnMessage(se.ContextId, channel - 1, key, 0, se.MidiIn, se.MidiOut);
            _ = MidiStateController.Instance.GetState(probe, out MidiState? state);
            return state?.PreviousMessage?.Value ?? 0;
        }

        // Note Off
        public bool noteOff(int channel, int key, int velocity = 0)
            => MidiController.Instance.Send_NoteOff(se.ContextId,
                new NoteOffMessage(se.ContextId, channel - 1, key, velocity, se.MidiIn, se.MidiOut),
                new List<string>(), true);

        public int noteOff(int channel, int key)
            => MidiStateController.Instance.GetState_Note(se.MidiIn, channel - 1, key);

        // Channel Pressure
        public bool cp(int channel, int pressure)
            => MidiController.Instance.Send_ChannelPressure(se.ContextId,
                new ChannelPressureMessage(se.ContextId, channel - 1, pressure, se.MidiIn, se.MidiOut),
                new List<string>());

        /// <summary>
        /// Reads the stored channel pressure for the channel.
        /// </summary>
        public int cp(int channel)
            => MidiStateController.Instance.GetState_ChannelPressure(se.MidiIn, channel - 1);

        public int cpPrev(int channel)
        {
            // Lookup-only message; 0 when no previous pressure exists.
            var probe = new ChannelPressureMessage(se.ContextId, channel - 1, 0, se.MidiIn, se.MidiOut);
            _ = MidiStateController.Instance.GetState(probe, out MidiState? state);
            return state?.PreviousMessage?.Value ?? 0;
        }

        // Pitch Bend
        public bool pb(int channel, int value)
            => MidiController.Instance.Send_PitchBend(se.ContextId,
                new PitchBendMessage(se.ContextId, channel - 1, value, se.MidiIn, se.MidiOut),
                new List<string>());

        /// <summary>
        /// Reads the stored pitch bend for the channel.
        /// </summary>
        public int pb(int channel)
            => MidiStateController.Instance.GetState_PitchBend(se.MidiIn, channel - 1);

        public int pbPrev(int channel)
        {
            // Lookup-only message; 0 when no previous bend exists.
            var probe = new PitchBendMessage(se.ContextId, channel - 1, 0, se.MidiIn, se.MidiOut);
            _ = MidiStateController.Instance.GetState(probe, out MidiState? state);
            return state?.PreviousMessage?.Value ?? 0;
        }

        // SysEx
        public bool sysex(int channel, byte[] data)
            => MidiController.Instance.Send_SysEx(se.ContextId,
                new SysExMessage(se.ContextId, data.ToList()),
                new List<string>());
    }
}
