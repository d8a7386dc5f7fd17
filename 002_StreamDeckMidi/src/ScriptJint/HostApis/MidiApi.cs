using Midi;
using Midi.Messages;
using StreamDeck_Midi.Script;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
    // js midi (with _Prev)
    internal sealed class MidiApi
    {
        private readonly ScriptEngine_JavaScript se;

        public MidiApi(ScriptEngine_JavaScript se) => this.se = se;

        public bool connected => se.IsMidiConnected;

        /// <summary>
        /// Clamps out-of-range channels rather than rejecting them: 0 maps to index 0, 20 maps to
        /// 15.
        /// </summary>
        private static int Ch(int channel) => Math.Clamp(channel, 1, 16) - 1; // 1-16 -> 0-15

        // Bridge from "ports" variables (GlobalPort_01..16) to global MIDI out/in ports.
        private static readonly Regex s_GlobalPortRegex = new Regex(@"^GP(?<n>\d{1,2})$", RegexOptions.Compiled |RegexOptions.IgnoreCase |RegexOptions.CultureInvariant);

        //     =============================   CC   ==========================

        public bool sendCC(int channel, int control, int value) => Midi.MidiController.Instance.Send_ControlChange(se.ContextId, new ControlChangeMessage(se.ContextId, Ch(channel), control, value, se.MidiIn, se.MidiOut), new List<string>());

        public int getCC(int channel, int control) => MidiStateController.Instance.GetState_ControlChange(se.MidiIn, Ch(channel), control);

        /// <summary>
        /// The probe message only selects channel and controller; its value of 0 plays no part in
        /// the lookup.
        /// </summary>
        public int getCC_Prev(int channel, int control)
        {
            int now = MidiStateController.Instance.GetState(new ControlChangeMessage(se.ContextId, Ch(channel), control, 0, se.MidiIn, se.MidiOut), out MidiState ms);
            // Returns 0 both when no earlier message exists and when the earlier value really was
            // 0.
            return ms?.PreviousMessage?.Value ?? 0;
        }

        //     =============================   NRPN   ==========================
        public bool sendNRPN(int channel, int control, int value) => MidiController.Instance.Send_NRPN(se.ContextId, new NRPNMessage(se.ContextId, Ch(channel), control, value, se.MidiIn, se.MidiOut), new List<string>());
        public int getNRPN(int channel, int control) => MidiStateController.Instance.GetState_NRPN(se.MidiIn, Ch(channel), control);

        public int getNRPN_Prev(int channel, int control)
        {
            int now = MidiStateController.Instance.GetState(new NRPNMessage(se.ContextId, Ch(channel), control, 0, se.MidiIn, se.MidiOut), out MidiState ms);
            return ms?.PreviousMessage?.Value ?? 0;
        }

        //     =============================   PC   ==========================
        public bool sendPC(int channel, int program) => MidiController.Instance.Send_ProgramChange(se.ContextId, new ProgramChangeMessage(se.ContextId, Ch(channel), program, se.MidiIn, se.MidiOut), new List<string>());
        public int getPC(int channel) => MidiStateController.Instance.GetState_ProgramChange(se.MidiIn, Ch(channel));

        public int getPC_Prev(int channel)
        {
            int now = MidiStateController.Instance.GetState(new ProgramChangeMessage(se.ContextId, Ch(channel), 0, se.MidiIn, se.MidiOut), out MidiState ms);
            return ms?.PreviousMessage?.Value ?? 0;
        }

        //     =============================   NoteOn/Off   ==========================

        public bool sendNoteOn(int channel, int key, int velocity = 127) => MidiController.Instance.Send_NoteOn(se.ContextId, new NoteOnMessage(se.ContextId, Ch(channel), key, velocity, se.MidiIn, se.MidiOut), new List<string>(), true);
        public int getNoteOn(int channel, int key) => MidiStateController.Instance.GetState_Note(se.MidiIn, Ch(channel), key);

        public int getNoteOn_Prev(int channel, int key)
        {
            int now = MidiStateController.Instance.GetState(new NoteOnMessage(se.ContextId, Ch(channel), key, 0, se.MidiIn, se.MidiOut), out MidiState ms);
            return ms?.PreviousMessage?.Value ?? 0;
        }

        public bool sendNoteOff(int channel, int key, int velocity = 0) => MidiController.Instance.Send_NoteOff(se.ContextId, new NoteOffMessage(se.ContextId, Ch(channel), key, velocity, se.MidiIn, se.MidiOut), new List<string>(), true);
        /// <summary>
        /// Reads the same note state as getNoteOn; no separate off-state is kept.
        /// </summary>
        public int getNoteOff(int channel, int key) =>  MidiStateController.Instance.GetState_Note(se.MidiIn, Ch(channel), key);

         //there is no getNoteOff_Prev

        //     =============================   CP     ==========================

        public bool sendChannelPressure(int channel, int pressure) => MidiController.Instance.Send_ChannelPressure(se.ContextId, new ChannelPressureMessage(se.ContextId, Ch(channel), pressure, se.MidiIn, se.MidiOut), new List<string>());
        public int getChannelPressure(int channel) => MidiStateController.Instance.GetState_ChannelPressure(se.MidiIn, Ch(channel));

        public int getChannelPressure_Prev(int channel)
        {
            int now = MidiStateController.Instance.GetState(new ChannelPressureMessage(se.ContextId, Ch(channel), 0, se.MidiIn, se.MidiOut), out MidiState ms);
            return ms?.PreviousMessage?.Value ?? 0;
        }

        /// <summary>
        /// Short alias that does the same as sendChannelPressure.
        /// </summary>
        public bool sendCP(int channel, int pressure) => MidiController.Instance.Send_ChannelPressure(se.ContextId, new ChannelPressureMessage(se.ContextId, Ch(channel), pressure, se.MidiIn, se.MidiOut), new List<string>());
        public int getCP(int channel) => MidiStateController.Instance.GetState_ChannelPressure(se.MidiIn, Ch(channel));

        public int getCP_Prev(int channel)
        {
            int now = MidiStateController.Instance.GetState(new ChannelPressureMessage(se.ContextId, Ch(channel), 0, se.MidiIn, se.MidiOut), out MidiState ms);
            return ms?.PreviousMessage?.Value ?? 0;
        }

        //     =============================   PitchBend     ==========================


        public bool sendPitchBend(int channel, int value) => MidiController.Instance.Send_PitchBend(se.ContextId, new PitchBendMessage(se.ContextId, Ch(channel), value, se.MidiIn, se.MidiOut), new List<string>());
        public int getPitchBend(int channel) => MidiStateController.Instance.GetState_PitchBend(se.MidiIn, Ch(channel));

        public int getPitchBend_Prev(int channel)
        {
            int now = MidiStateController.Instance.GetState(new PitchBendMessage(se.ContextId, Ch(channel), 0, se.MidiIn, se.MidiOut), out MidiState ms);
            return ms?.PreviousMessage?.Value ?? 0;
        }

        /// <summary>
        /// Short alias that does the same as sendPitchBend.
        /// </summary>
        public bool sendPB(int channel, int value) => MidiController.Instance.Send_PitchBend(se.ContextId, new PitchBendMessage(se.ContextId, Ch(channel), value, se.MidiIn, se.MidiOut), new List<string>());
        public int getPB(int channel) => MidiStateController.Instance.GetState_PitchBend(se.MidiIn, Ch(channel));

        public int getPB_Prev(int channel)
        {
            int now = MidiStateController.Instance.GetState(new PitchBendMessage(se.ContextId, Ch(channel), 0, se.MidiIn, se.MidiOut), out MidiState ms);
            return ms?.PreviousMessage?.Value ?? 0;
        }

        //     =============================   SYSEX     ==========================

        // The port adds the F0/F7 framing, so a leading F0 and a trailing F7 are taken off (as the MidiScript sysex action does).
        public bool sendSysEx(byte[] data) => MidiController.Instance.Send_SysEx(se.ContextId, new SysExMessage(se.ContextId, data.Skip(data.FirstOrDefault() == 0xF0 ? 1 : 0).SkipLast(data.LastOrDefault() == 0xF7 ? 1 : 0).ToList(), se.MidiIn, se.MidiOut),
                new List<string>()
        );

        //     =============================   PORT ROUTING   ==========================


        private static string MapGlobalPort(string port, bool isInput)
        {
            if (string.IsNullOrEmpty(port))
                return port;

            // GP01..GP16 -> GlobalPort_01..GlobalPort_16
            var m = s_GlobalPortRegex.Match(port);
            if (m.Success)
            {
                // The captured digits are copied as typed, so "GP1" becomes "GlobalPort_1" and not
                // "GlobalPort_01".
                return "GlobalPort_" + m.Groups["n"].Value;
            }

            if (string.Compare(port, "#none#", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                // The output path gets the NoMidiOutput constant and the input path gets
                // NoMidiInput.
                if(!isInput)
                    return Midi.MidiController.NoMidiOutput;
                else
                    return Midi.MidiController.NoMidiInput;
            }

            return port;
        }

        // Use this API to route MIDI to the same ports used by GlobalPort variables.
        // Notes:
        // - ScriptEngine sync host API doesn't propagate MidiIn/MidiOut back to the async run context,
        //   so we apply the ports directly via the engine host bridge.
        public void outputport(string port) => se.SetMidiOutPort(MapGlobalPort(port, isInput: false));
        public void inputport(string port) => se.SetMidiInPort(MapGlobalPort(port, isInput: true));

    }
}
