/*
 * Wraps one MIDI input/output port pair as a control surface speaking the MCU protocol: it encodes
 * fader, V-Pot and switch actions as pitch-bend, control-change and note messages, and turns
 * incoming messages into typed events. Messages reach it through the shared MidiController and
 * MCUProtocolController singletons, and each handler drops anything whose MidiIn is not this
 * connection's input port. Most handlers read the current value back from MidiStateController
 * rather than from the message. Per-track VU data, the timecode and the assignment line are kept
 * here between messages. A subclass must set the ports and ID, then call AttachToMidiPorts and
 * AttachToMidiEvents; Dispose undoes them.
 */
using BarRaider.SdTools;
using Midi.Messages;
using StreamDeckLogger;

namespace Midi
{
    public class BaseMCUConnection : IDisposable
    {
        #region Properties

        /// <summary>
        /// Identifies this connection to MidiController when sending and attaching, and is the
        /// value searched for in an event chain.
        /// </summary>
        protected string ID;
        /// <summary>
        /// When true, PitchBendSent re-raises fader events even for messages whose event chain
        /// already contains this ID.
        /// </summary>
        protected bool AllowEventToOriginator;
        protected bool disposedValue;
        /// <summary>
        /// Passed to each VU entry's timer on every channel-pressure message.
        /// </summary>
        protected int VUTimeout;
        protected List<bool> IsExtender;
        private MCUTimeCode TimeCode = new MCUTimeCode();
        /// <summary>
        /// Two-character assignment display; the left digit is index 0 and everything after it is
        /// the right part, which may carry a trailing dot.
        /// </summary>
        protected string AssignmentLine = "  ";
        /// <summary>
        /// One entry per track, created on first channel-pressure message; every access to the list
        /// goes through VULock.
        /// </summary>
        private List<MCUVU> vUDatas = new List<MCUVU>();
        private object VULock = new object();

        public event MCUReceived_Fader FaderReceivedEvent;
        public event MCUReceived_Vpot VpotReceivedEvent;
        public event MCUReceived_Switch SwitchReceivedEvent;
        public event MCUSent_Switch SwitchSentEvent;
        public event MCUReceived_LCD LCDReceivedEvent;
        public event MCUReceived_Time TimeReceivedEvent;
        public event MCUReceived_VU VUReceivedEvent;
        public event MCUReceived_Assignment AssignmentReceivedEvent;
        public event MidiPorts_StateChanged MidiPorts_StateChangedEvent;
        public event SelectedChannel_StateChanged SelectedChannel_StateChangedEvent;

        /// <summary>
        /// Copied onto every switch, fader and V-Pot object raised by this class; the base always
        /// reports false.
        /// </summary>
        protected virtual bool onSelectedTrack
        {
            get { return false; }
        }

        /// <summary>
        /// True only when MidiController reports both the input and the output port as connected.
        /// </summary>
        public bool IsConnected { get { return IsInPortConnected && IsOutPortConnected; } }
        public bool IsInPortConnected { get { return MidiController.Instance.IsInPortConnected(MidiIn); } }
        public bool IsOutPortConnected { get { return MidiController.Instance.IsOutPortConnected(MidiOut); } }
        public virtual string MidiIn { get; protected set; }
        public virtual string MidiOut { get; protected set; }
        public int DeviceNr { get; protected set; }
        #endregion
        #region Public methods
        /// <summary>
        /// Stores the given list reference itself, so later changes the caller makes to it are seen
        /// here.
        /// </summary>
        public void UpdateUserData(int vutimeout, List<bool> isExtender)
        {
            VUTimeout = vutimeout;
            IsExtender = isExtender;
        }

        #region Send
        /// <summary>
        /// The value goes into the pitch-bend message unchanged, with the fader number used as the
        /// message channel.
        /// </summary>
        public virtual bool Send_Fader(int faderNr, int value)
        {
            PitchBendMessage pbm = new PitchBendMessage(ID, faderNr, value, MidiIn, MidiOut);

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, $"BaseMCUConn:Send_Fader [{ID} {pbm}]");

            return MidiController.Instance.Send_PitchBend(ID, pbm, new List<string>());
        }

        /// <summary>
        /// Direction is bit 0x40 of the value and the step size fills the lower bits, e.g. vpotNr
        /// 2, counter-clockwise, step 3 gives control 0x12 and value 0x43; vpotNr 9 would give
        /// 0x19, which is swapped for 0x3c.
        /// </summary>
        public virtual bool Send_Vpot(int vpotNr, bool isClockwise, int stepSize)
        {
            int value = isClockwise ? stepSize : 0x40 | stepSize;
            int control = 0x10 | vpotNr;
            if (control == 0x19)
                control = 0x3c;

            ControlChangeMessage cm = new ControlChangeMessage(ID, 0, control, value, MidiIn, MidiOut);

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, $"BaseMCUConn:Send_Vpot [{ID} {cm}]");

            return MidiController.Instance.Send_ControlChange(ID, cm, new List<string>());
        }

        /// <summary>
        /// Sends note-on with velocity 127 for on and 0 for off; the final flag is true only for
        /// switch numbers not listed in MCUProtocolItem.SwitchesWithLEDs.
        /// </summary>
        public virtual bool Send_Switch(int switchNr, bool isOn)
        {
            NoteOnMessage nom = new NoteOnMessage(ID, 0, switchNr, isOn ? 127 : 0, MidiIn, MidiOut);

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, $"BaseMCUConn:Send_Switch [{ID} {nom}]");

            return MidiController.Instance.Send_NoteOn(ID, nom, new List<string>(), !MCUProtocolItem.SwitchesWithLEDs.Contains(switchNr));
        }

        /// <summary>
        /// Unlike Send_Switch, this sends a real note-off message with velocity 0, with the same
        /// LED-list flag.
        /// </summary>
        public virtual bool Send_SwitchOff(int switchNr)
        {
            NoteOffMessage noff = new NoteOffMessage(ID, 0, switchNr, 0, MidiIn, MidiOut);

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, $"BaseMCUConn:Send_SwitchOff [{ID} {noff}]");

            return MidiController.Instance.Send_NoteOff(ID, noff, new List<string>(), !MCUProtocolItem.SwitchesWithLEDs.Contains(switchNr));
        }
        #endregion Send
        #region Midi Attach/Detach ports
        /// <summary>
        /// The output port is attached before the input port; DetachFromMidiPorts releases them in
        /// the opposite order.
        /// </summary>
        protected virtual void AttachToMidiPorts()
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, $"BaseMCUConn:AttachToMidiPorts [{ID} Attaching to ports '{MidiIn}'/'{MidiOut}']");

            MidiController.Instance.AttachToMidiOutput(ID, MidiOut, true);
            MidiController.Instance.AttachToMidiInput(ID, MidiIn, true);

        }

        protected virtual void DetachFromMidiPorts()
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, $"BaseMCUConn:DetachFromMidiPorts [{ID} Detaching from ports '{MidiIn}'/'{MidiOut}']");

            MidiController.Instance.DetachFromMidiInput(ID, MidiIn);
            MidiController.Instance.DetachFromMidiOutput(ID, MidiOut);
        }
        #endregion Midi Attach/Detach ports
        #region Midi events
        /// <summary>
        /// Every handler added here has a matching removal in DetachFromMidiEvents; calling this
        /// twice would subscribe each handler twice.
        /// </summary>
        protected virtual void AttachToMidiEvents()
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, "BaseMCUConn:AttachToMidiEvents [" + ID + " Attaching to events]");

            MidiController.Instance.ControlChangeReceivedEvent += new MidiController.MidiReceived_ControlChange(ControlChangeReceived);
            MidiController.Instance.ProgramChangeReceivedEvent += new MidiController.MidiReceived_ProgramChange(ProgramChangeReceived);
            MidiController.Instance.NoteOnReceivedEvent += new MidiController.MidiReceived_NoteOn(NoteOnReceived);
            MidiController.Instance.NoteOffReceivedEvent += new MidiController.MidiReceived_NoteOff(NoteOffReceived);
            MidiController.Instance.PitchBendReceivedEvent += new MidiController.MidiReceived_PitchBend(PitchBendReceived);
            MidiController.Instance.ChannelPressureReceivedEvent += new MidiController.MidiReceived_ChannelPressure(ChannelPressureReceived);
            MidiController.Instance.PolyphonicKeyPressureReceivedEvent += new MidiController.MidiReceived_PolyphonicKeyPressure(PolyphonicKeyPressureReceived);
            MidiController.Instance.TimeReceivedEvent += new MidiController.MidiReceived_Time(TimeReceived);
            MidiController.Instance.BPMReceivedEvent += new MidiController.MidiReceived_BPM(BPMReceived);

            MidiController.Instance.ControlChangeSentEvent += new MidiController.MidiSent_ControlChange(ControlChangeSent);
            MidiController.Instance.ProgramChangeSentEvent += new MidiController.MidiSent_ProgramChange(ProgramChangeSent);
            MidiController.Instance.NoteOnSentEvent += new MidiController.MidiSent_NoteOn(NoteOnSent);
            MidiController.Instance.NoteOffSentEvent += new MidiController.MidiSent_NoteOff(NoteOffSent);
            MidiController.Instance.SysExSentEvent += new MidiController.MidiSent_SysEx(SysExSent);
            MidiController.Instance.PitchBendSentEvent += new MidiController.MidiSent_PitchBend(PitchBendSent);

            // Both existence changes and connection changes go to the same handler, so a
            // reconnected port is attached again.
            MidiController.Instance.PortExistenceChangedEvent += new MidiController.PortChanged(PortexistenceChanged);
            MidiController.Instance.PortConnectedEvent += new MidiController.PortChanged(PortexistenceChanged);
            
            MCUProtocolController.Instance.LCDChangedEvent += Instance_LCDChangedEvent;
            MCUProtocolController.Instance.TimeCodeChangedEvent += TimeCodeChangedEvent;
        }

        /// <summary>
        /// Removal works with freshly built delegates because C# delegate equality compares the
        /// target object and method, not the delegate instance.
        /// </summary>
        protected virtual void DetachFromMidiEvents()
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, "BaseMCUConn:DetachFromMidiEvents [" + ID + " Detaching from events]");

            MidiController.Instance.ControlChangeReceivedEvent -= new MidiController.MidiReceived_ControlChange(ControlChangeReceived);
            MidiController.Instance.ProgramChangeReceivedEvent -= new MidiController.MidiReceived_ProgramChange(ProgramChangeReceived);
            MidiController.Instance.NoteOnReceivedEvent -= new MidiController.MidiReceived_NoteOn(NoteOnReceived);
            MidiController.Instance.NoteOffReceivedEvent -= new MidiController.MidiReceived_NoteOff(NoteOffReceived);
            MidiController.Instance.PitchBendReceivedEvent -= new MidiController.MidiReceived_PitchBend(PitchBendReceived);
            MidiController.Instance.ChannelPressureReceivedEvent -= new MidiController.MidiReceived_ChannelPressure(ChannelPressureReceived);
            MidiController.Instance.PolyphonicKeyPressureReceivedEvent -= new MidiController.MidiReceived_PolyphonicKeyPressure(PolyphonicKeyPressureReceived);
            MidiController.Instance.TimeReceivedEvent -= new MidiController.MidiReceived_Time(TimeReceived);
            MidiController.Instance.BPMReceivedEvent -= new MidiController.MidiReceived_BPM(BPMReceived);

            MidiController.Instance.ControlChangeSentEvent -= new MidiController.MidiSent_ControlChange(ControlChangeSent);
            MidiController.Instance.ProgramChangeSentEvent -= new MidiController.MidiSent_ProgramChange(ProgramChangeSent);
            MidiController.Instance.NoteOnSentEvent -= new MidiController.MidiSent_NoteOn(NoteOnSent);
            MidiController.Instance.NoteOffSentEvent -= new MidiController.MidiSent_NoteOff(NoteOffSent);
            MidiController.Instance.SysExSentEvent -= new MidiController.MidiSent_SysEx(SysExSent);
            MidiController.Instance.PitchBendSentEvent -= new MidiController.MidiSent_PitchBend(PitchBendSent);

            MidiController.Instance.PortExistenceChangedEvent -= new MidiController.PortChanged(PortexistenceChanged);
            MidiController.Instance.PortConnectedEvent -= new MidiController.PortChanged(PortexistenceChanged);
            
            MCUProtocolController.Instance.LCDChangedEvent -= Instance_LCDChangedEvent;
            MCUProtocolController.Instance.TimeCodeChangedEvent -= TimeCodeChangedEvent;
        }

        /// <summary>
        /// Ports other than this connection's own MidiIn or MidiOut return early, so the
        /// state-changed event is raised only for its own two ports.
        /// </summary>
        protected void PortexistenceChanged(string port, bool isInput, bool portExists)
        {
            if(isInput)
            {
                if (port != MidiIn)
                    return;

                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, $"BaseMCUConn:PortexistenceChanged [{ID} Input port '{port}' existence changed to {portExists}]");

                // A port that reappears is attached again and a vanished one is detached, keeping
                // registration in step with the system's port list.
                if (portExists)
                    MidiController.Instance.AttachToMidiInput(ID, MidiIn, true);
                else
                    MidiController.Instance.DetachFromMidiInput(ID, MidiIn);
            }
            else
            {
                if (port != MidiOut)
                    return;
                
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, $"BaseMCUConn:PortexistenceChanged [{ID} Output port '{port}' existence changed to {portExists}]");

                if (portExists)
                    MidiController.Instance.AttachToMidiOutput(ID, MidiOut, true);
                else
                    MidiController.Instance.DetachFromMidiOutput(ID, MidiOut);
            }
            if (MidiPorts_StateChangedEvent != null) MidiPorts_StateChangedEvent(port, isInput, portExists);
        }
        #region ControlChange
        protected void ControlChangeReceived(ControlChangeMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
                return;

            HandleControlChangeReceived(message, eventChain);
        }

        protected void HandleControlChangeReceived(ControlChangeMessage message, List<string> eventChain)
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, $"MCUConnection:ReceiveControlChange [{ID} control={message.Control}, value={message.Value}]");

            // The high nibble picks the handler, e.g. control 0x32 goes to the V-Pot LED path;
            // 0x4a and 0x4b go to the assignment display and any other 0x40 to 0x4F control to the
            // timecode.
            if ((message.Control & 0xF0) == 0x30)
                ReceiveVPotLED(message.Control, message.Value);
            else if ((message.Control & 0xF0) == 0x40)
            {
                if ((message.Control & 0x0FF) == 0x4a || (message.Control & 0x0FF) == 0x4b)
                    ReceiveAssignment(message.Control, (byte)message.Value);
                else
                    ReceiveTimeCode(message.Control, (byte)message.Value);
            }
        }

        /// <summary>
        /// The decoded centre, mode and position are used only for logging; the raised V-Pot object
        /// is built from the state MidiStateController holds for this control.
        /// </summary>
        protected void ReceiveVPotLED(int control, int value)
        {
            int vpotnr = control & 0x0F;
            string strCenterOn = (value & 0x40) != 0 ? "On" : "Off";
            // Worked example: value 0x5B has bit 0x40 set (centre on), (0x5B & 0x30) >> 4 = 1 for
            // the mode and 0x5B & 0x0F = 11 for the position.
            int mode = (value & 0x30) >> 4;
            int position = (value & 0x0F);

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, $"BaseMCUConn:ReceiveVPotLED [{ID} MidiIn({MidiIn}), V-POT({vpotnr}), Center({strCenterOn}), Mode({mode}), Position({position})]");

            MCUVPot vpot = new MCUVPot(vpotnr, MidiStateController.Instance.GetState_ControlChange(MidiIn, 0, control));
            vpot.OnSelectedTrack = onSelectedTrack;
            if (VpotReceivedEvent != null) VpotReceivedEvent(vpot);
        }

        /// <summary>
        /// Mirrors the control numbering of incoming V-Pot LED messages (0x30 | VpotNr), so VpotNr
        /// 9 maps to 0x3c instead of 0x39.
        /// </summary>
        public virtual MCUVPot Get_Vpot(int VpotNr)
        {
            int control = VpotNr | 0x30;
            if (control == 0x39)
                control = 0x3c;
            return new MCUVPot(VpotNr, MidiStateController.Instance.GetState_ControlChange(MidiIn, 0, control));
        }
        #region Timecode and assignment
        /// <summary>
        /// The low nibble of the control is the digit position; only the low six bits of the value
        /// are kept and anything below 0x20 is raised to 0x20, e.g. value 0x75 becomes 0x35.
        /// </summary>
        protected void ReceiveTimeCode(int control, byte value)
        {
            int position = control & 0x0F;
            byte CharByte = (byte)(value & 0x3F);
            if (CharByte < 0x20)
                CharByte = 0x20;
            string character = Tools.GetASCIIString(new List<byte>() { CharByte });

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, $"BaseMCUConn:ReceiveTimeCode [{ID} insertAt({position}) character({character})]");

            // Positions count from the opposite end of the string, so position 0 writes index 9
            // and position 9 writes index 0.
            TimeCode.SetTimeCode(9 - position, character);
            if (TimeReceivedEvent != null) TimeReceivedEvent();
        }

        public string GetTimeCodeAll()
        {
            return TimeCode.GetAll();
        }

        public string GetTimeCodeGroup(int group)
        {
            return TimeCode.GetGroup(group);
        }

        /// <summary>
        /// Control 0x4b is the left digit and keeps its full value; the right digit keeps six bits
        /// and bit 0x40 adds a dot, e.g. right value 0x45 becomes byte 0x05, then 0x45 after the
        /// below-0x20 OR with 0x40, followed by ".".
        /// </summary>
        protected void ReceiveAssignment(int control, byte value)
        {
            bool isLeft = control == 0x4b;
            byte charValue = isLeft ? value : (byte)(value & 0x3F);
            byte CharByte = charValue < 0x20 ? (byte)(charValue | 0x40) : charValue;
            string character = Tools.GetASCIIString(new List<byte>() { CharByte });
            if (!isLeft && (value & 0x40) == 0x40)
                character += ".";

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.FINE, $"BaseMCUConn:ReceiveAssignment [{ID} isLeft({isLeft}) character({character})]");

            SetAssignment(isLeft, character);
        }

        /// <summary>
        /// A non-null flag replaces one part of AssignmentLine, null replaces the whole line; both
        /// partial paths need AssignmentLine to hold at least one character.
        /// </summary>
        protected void SetAssignment(bool? isLeft, string chars)
        {
            if (isLeft != null)
            {
                if ((bool)isLeft == true)
                {
                    // Replaces only index 0, e.g. "A5." with left "B" becomes "B5.".
                    AssignmentLine = AssignmentLine.Remove(0, 1).Insert(0, chars);
                }
                else
                {
                    // Keeps index 0 and replaces all that follows, so a dotted right digit makes
                    // the line three characters, e.g. "A3" with "5." becomes "A5.".
                    AssignmentLine = AssignmentLine[0] + chars;
                }
                if (AssignmentReceivedEvent != null) AssignmentReceivedEvent(AssignmentLine);
            }
            else
            {
                AssignmentLine = chars;
                if (AssignmentReceivedEvent != null) AssignmentReceivedEvent(AssignmentLine);
            }
        }

        public string GetAssignment()
        {
            return AssignmentLine;
        }
        #endregion Timcecode and assignment
        #endregion ControlChange
        #region NoteOn
        /// <summary>
        /// Messages from other input ports are dropped before any state is read.
        /// </summary>
        protected void NoteOnReceived(NoteOnMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
                return;

            HandleNoteOnReceived(message, eventChain);
        }

        /// <summary>
        /// The switch object is built from the note state MidiStateController holds, not from the
        /// message velocity.
        /// </summary>
        protected void HandleNoteOnReceived(NoteOnMessage message, List<string> eventChain)
        {
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.FINE, $"BaseMCUConn:HandleNoteOnReceived [{ID} message=({message}, onSelectedTrack=({onSelectedTrack})]");
            MCUSwitch sw = Get_Switch(message.Key);
            sw.OnSelectedTrack = onSelectedTrack;
            if (SwitchReceivedEvent != null) SwitchReceivedEvent(sw);

            // Keys 0x10 to 0x17 are the channel mute notes, so the VU of track key - 16 is
            // re-raised with its mute flag refreshed, e.g. key 0x12 updates track 2.
            if (message.Key >= 0x10 && message.Key <= 0x17)
            {
                //Possible mute state changed
                if (VUReceivedEvent != null) VUReceivedEvent(Get_VU(message.Key - 16));
            }
        }
        #endregion NoteOn
        #region NoteOff
        protected void NoteOffReceived(NoteOffMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
                return;

            // A note-off is rewritten as note-on with velocity 0 so it takes the same path,
            // including the mute-driven VU refresh.
            NoteOnMessage nom = new NoteOnMessage(message.ID, message.Channel, message.Key, 0, message.MidiIn, message.MidiOut);
            HandleNoteOnReceived(nom, eventChain);
        }

        /// <summary>
        /// Raises only the switch event, without the VU refresh that HandleNoteOnReceived adds for
        /// mute keys.
        /// </summary>
        protected void HandleNoteOffReceived(NoteOffMessage message, List<string> eventChain)
        {
            //Handled by HandleNoteOnReceived
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.FINE, $"BaseMCUConn:HandleNoteOffReceived [{ID} message=({message}, onSelectedTrack=({onSelectedTrack})]");
            MCUSwitch sw = Get_Switch(message.Key);
            sw.OnSelectedTrack = onSelectedTrack;
            if (SwitchReceivedEvent != null) SwitchReceivedEvent(sw);
        }
        #endregion NoteOff
        #region LEDs
        public virtual MCUSwitch Get_Switch(int switchNr)
        {
            return new MCUSwitch(switchNr, MidiStateController.Instance.GetState_Note(MidiIn, 0, switchNr), false);
        }

        /// <summary>
        /// Reads the mute note for the track, which sits 16 above it, e.g. track 0 reads note 16.
        /// </summary>
        public virtual bool GetState_Mute(int track = 0)
        {
            return MidiStateController.Instance.GetState_Mute(MidiIn, 0, track + 16);
        }
        #endregion LEDSs
        #region ProgramChange
        /// <summary>
        /// Subscribed in AttachToMidiEvents but takes no action on the message.
        /// </summary>
        protected void ProgramChangeReceived(ProgramChangeMessage message, List<string> eventChain)
        {

        }
        #endregion ProgramChange
        #region Time
        protected void BPMReceived(BPMMessage message)
        {
        }

        protected void TimeReceived(TimeMessage message)
        {
        }

        private void TimeCodeChangedEvent(string midiIn)
        {
        }
        #endregion Time
        #region PolyphonicKeyPressure
        protected void PolyphonicKeyPressureReceived(PolyphonicKeyPressureMessage message, List<string> eventChain)
        {
        }
        #endregion PolyphonicKeyPressure
        #region PitchBend
        /// <summary>
        /// The pitch-bend channel is the fader number.
        /// </summary>
        protected void PitchBendReceived(PitchBendMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
                return;

            HandlePitchBendReceived(message, eventChain);
        }

        /// <summary>
        /// The fader value comes from MidiStateController, not from the message itself.
        /// </summary>
        protected void HandlePitchBendReceived(PitchBendMessage message, List<string> eventChain)
        {
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.FINE, $"BaseMCUConn:HandlePitchBendReceived [{ID} message({message}), onSelectedTrack({onSelectedTrack})]");

            MCUFader fader = Get_Fader(message.Channel);
            fader.OnSelectedTrack = onSelectedTrack;
            if (FaderReceivedEvent != null) FaderReceivedEvent(fader);
        }

        public virtual MCUFader Get_Fader(int faderNr)
        {
            int value = MidiStateController.Instance.GetState_PitchBend(MidiIn, faderNr);
            MCUFader fader = new MCUFader(faderNr, value, onSelectedTrack);
            return fader;
        }
        #endregion PitchBend
        #region ChannelPressure
        /// <summary>
        /// The VU event fires only when the level differs from the previous one, but the timer is
        /// pushed on every message; a new entry starts with OldVUValue -1, so its first message
        /// normally fires.
        /// </summary>
        protected void ChannelPressureReceived(ChannelPressureMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
                return;

            MCUVU data = ExtractVUData(message);
            // Selection is taken from SelectedChannelController by track number, not from the
            // onSelectedTrack property used by the other handlers.
            data.OnSelectedTrack = data.Track == SelectedChannelController.Instance.SelectedTrack;
            if (data.OldVUValue != data.VUValue)
                if (VUReceivedEvent != null) VUReceivedEvent(data);
            data.PushTimer(VUTimeout);
        }

        /// <summary>
        /// Creates the track's entry on its first message and hooks its timer to VUTimer_Elapsed;
        /// later messages shift the current value into OldVUValue. The returned entry is the shared
        /// one and is changed further by the caller outside the lock.
        /// </summary>
        protected MCUVU ExtractVUData(ChannelPressureMessage message)
        {
            lock (VULock)
            {
                MCUVU vu = vUDatas.FirstOrDefault(x => x.Track == message.Track);
                if (vu == null)
                {
                    vu = new MCUVU() { Track = message.Track, VUValue = message.VU, OldVUValue = -1 };
                    vu.TimerElapsedEvent += new MCUVU.TimerElapsed(VUTimer_Elapsed);
                    vUDatas.Add(vu);
                }
                else
                {
                    vu.OldVUValue = vu.VUValue;
                    vu.VUValue = message.VU;
                }

                return vu;
            }
        }

        /// <summary>
        /// Raised by an entry's timer; the lock covers only the lookup, and the stored entry is
        /// re-published as it stands.
        /// </summary>
        protected void VUTimer_Elapsed(int track)
        {
            MCUVU vu = null;
            lock (VULock)
            {
                vu = vUDatas.FirstOrDefault(x => x.Track == track);
            }
            if (vu != null)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.FINE, $"BaseMCUConn:VUTimer_Elapsed [{ID} {vu}]");
                if (VUReceivedEvent != null) VUReceivedEvent(vu);
            }
        }

        /// <summary>
        /// Unknown tracks get a fresh default MCUVU that is not stored; known tracks have IsMuted
        /// refreshed from note track + 16 being 127.
        /// </summary>
        public virtual MCUVU Get_VU(int track)
        {
            MCUVU vu = null;
            lock (VULock)
            {
                vu = vUDatas.FirstOrDefault(x => x.Track == track);
            }
            if (vu != null)
            {
                vu.IsMuted = MidiStateController.Instance.GetState_Note(MidiIn, 0, track + 16) == 127; //Mute button on channelstrip
                return vu;
            }
            return new MCUVU();
        }

        /// <summary>
        /// Unhooks and stops each entry's timer so no elapsed callback reaches this object after
        /// disposal; the entries stay in the list.
        /// </summary>
        protected void DisposeVU()
        {
            lock (VULock)
            {
                foreach (MCUVU vu in vUDatas)
                {
                    vu.TimerElapsedEvent -= new MCUVU.TimerElapsed(VUTimer_Elapsed);
                    if (vu.faderTimer != null)
                        vu.faderTimer.Dispose();
                }
            }
        }
        #endregion ChannelPressure


        #endregion Midi events
        #region Sent
        /// <summary>
        /// These sent-message handlers are subscribed in AttachToMidiEvents but take no action.
        /// </summary>
        protected void ControlChangeSent(ControlChangeMessage message, List<string> eventChain)
        {
        }

        protected void NoteOnSent(NoteOnMessage message, List<string> eventChain)
        {
        }

        protected void NoteOffSent(NoteOffMessage message, List<string> eventChain)
        {
        }

        protected void ProgramChangeSent(ProgramChangeMessage message, List<string> eventChain)
        {
        }

        protected void SysExSent(SysExMessage message, List<string> eventChain)
        {
        }

        /// <summary>
        /// Echoes sent pitch bends on this connection's ports as fader events; a message whose
        /// event chain already contains this ID is skipped unless AllowEventToOriginator is set.
        /// </summary>
        protected virtual void PitchBendSent(PitchBendMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
                return;

            if (!eventChain.Contains(ID) || AllowEventToOriginator)
                if (FaderReceivedEvent != null) FaderReceivedEvent(Get_Fader(message.Channel));
        }
        #endregion Sent

        /// <summary>
        /// Forwards the notification unchanged to subscribers of SelectedChannel_StateChangedEvent.
        /// </summary>
        protected void SelectedChannelChangedEvent()
        {
            if (SelectedChannel_StateChangedEvent != null) SelectedChannel_StateChangedEvent();
        }
        #region LCD
        /// <summary>
        /// LCD changes for other input ports are ignored; the rows arrive already assembled by
        /// MCUProtocolController.
        /// </summary>
        protected void Instance_LCDChangedEvent(string midiIn, int track, string upperRow, string lowerRow)
        {
            if (midiIn != MidiIn)
                return;

            if (LCDReceivedEvent != null) LCDReceivedEvent(track, upperRow, lowerRow);
        }

        public virtual string GetLCDStrip(int nr)
        {
            return MCUProtocolController.Instance.GetLCDStrip(MidiIn, nr);
        }

        public virtual string GetLCDRow(int nr, string row)
        {
            return MCUProtocolController.Instance.GetLCDRow(MidiIn, nr, row);
        }
        #endregion LCD
        #endregion Public methods
        #region Delegates
        /// <summary>
        /// Signatures of the events this class raises; only MCUSent_Switch carries an event chain.
        /// </summary>
        public delegate void MCUReceived_Fader(MCUFader fader);
        public delegate void MCUReceived_Vpot(MCUVPot pot);
        public delegate void MCUReceived_Switch(MCUSwitch sw);
        public delegate void MCUSent_Switch(MCUSwitch sw, List<string> eventChain);
        public delegate void MCUReceived_LCD(int channelNr, string upperRow, string lowerRow);
        public delegate void MCUReceived_Time();
        public delegate void MCUReceived_VU(MCUVU vu);
        public delegate void MCUReceived_Assignment(string data);

        public delegate void MidiPorts_StateChanged(string port, bool isInput, bool portExists);
        public delegate void SelectedChannel_StateChanged();
        #endregion Delegates
        #region Destructor
        /// <summary>
        /// disposedValue makes repeated calls do nothing; VU timers are stopped before events and
        /// ports are released, so no timer callback races the teardown.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DisposeVU();
                    DetachFromMidiEvents();
                    DetachFromMidiPorts();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Ne changez pas ce code. Placez le code de nettoyage dans la méthode 'Dispose(bool disposing)'
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion Destructor
    }
}
