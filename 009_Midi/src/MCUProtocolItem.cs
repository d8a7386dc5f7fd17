namespace Midi
{
    /// <summary>
    /// One element of a Mackie Control surface as the DAW reports it; Track is the channel strip (0 to 7).
    /// </summary>
    public class MCUProtocolItem
    {
        public enum eFaderID { Fader1, Fader2, Fader3, Fader4, Fader5, Fader6, Fader7, Fader8, Master }

        // Notes whose LED the DAW drives: Rec/Solo/Mute/Select, assignment, Flip, Global, automation, Save/Undo,
        // Marker..Record, Zoom, Scrub and the SMPTE/Beats/Rude Solo LEDs.
        public static List<int> SwitchesWithLEDs = Enumerable.Range(0x00, 0x20).Concat(Enumerable.Range(0x28, 6)).Concat(new[] { 0x32, 0x33 })
            .Concat(Enumerable.Range(0x4A, 8)).Concat(Enumerable.Range(0x54, 12)).Concat(new[] { 0x64, 0x65, 0x71, 0x72, 0x73 }).ToList();

        public int Track { get; set; }
        public bool OnSelectedTrack { get; set; }

        /// <summary>
        /// Channel strip switches come in groups of eight (Rec 0x00, Solo 0x08, Mute 0x10, Select 0x18, V-Pot 0x20,
        /// fader touch 0x68; 123 is the selected channel's fader touch); any other switch is its own group.
        /// </summary>
        internal static int SwitchGroup(int switchNr)
        {
            if (switchNr < 0x28) return switchNr & 0x38;
            return (switchNr >= 0x68 && switchNr < 0x70) || switchNr == 123 ? 0x68 : switchNr;
        }

        internal static bool IsStripGroup(int group) => group < 0x28 || group == 0x68;
    }

    /// <summary>
    /// A button: note on with velocity 127/0 from the surface; the DAW answers on the same note (127 on, 1 flash, 0 off).
    /// </summary>
    public class MCUSwitch : MCUProtocolItem
    {
        public enum eLedState { off = 0, flash = 1, on = 127 }

        public int ID { get; }
        public eLedState LedState { get; }
        public bool IsOn => LedState != eLedState.off;
        public bool IsMute => ID >= 0x10 && ID <= 0x17;
        public bool HaveButtonStates => SwitchesWithLEDs.Contains(ID);

        public MCUSwitch(int switchNr, int velocity, bool onSelectedTrack)
        {
            ID = switchNr;
            LedState = velocity == 0 ? eLedState.off : velocity == 1 ? eLedState.flash : eLedState.on;
            int group = SwitchGroup(switchNr);
            Track = IsStripGroup(group) ? switchNr - group : -1;
            OnSelectedTrack = onSelectedTrack;
        }

        public bool MatchGroup(int? sendID)
        {
            return sendID != null && SwitchGroup(ID) == SwitchGroup(sendID.Value);
        }

        public override string ToString() => $"Switch:{ID}, Led:{LedState}, Track:{Track}, OnSelectedTrack:{OnSelectedTrack}";
    }

    /// <summary>
    /// A V-Pot LED ring, from CC 0x30+n: bits 4-5 the ring mode, low nibble the position (0 = off, 1 to 11).
    /// </summary>
    public class MCUVPot : MCUProtocolItem
    {
        public enum eMode
        {
            Pan_Mode = 0, Boost_Cut_Mode = 1, Wrap_Mode = 2, Spread_Mode = 3,
            Pan = 0, Volume = 1, Position = 2, Spread = 3,
            Fan = 0, Trim = 1, Spread2 = 2,
            VolumeDot = 0, BoostCut = 1, WrapDot = 2,
        }

        public eMode LedRingMode { get; }
        public int Position { get; }

        public MCUVPot(int vpotNr, int ledValue)
        {
            Track = vpotNr;
            LedRingMode = (eMode)((ledValue & 0x30) >> 4);
            Position = ledValue & 0x0F;
        }
    }

    /// <summary>
    /// A fader: 14-bit pitch bend (0 to 16383) on channel Track (0 to 7, 8 = master).
    /// </summary>
    public class MCUFader : MCUProtocolItem
    {
        public int Value { get; }

        public MCUFader(int faderNr, int value, bool onSelectedTrack)
        {
            Track = faderNr;
            Value = value;
            OnSelectedTrack = onSelectedTrack;
        }
    }

    /// <summary>
    /// A level meter (channel pressure: high nibble strip, low nibble level 0 to 12). Without new levels the meter
    /// falls one step each timeout, as the surface's meters decay by themselves.
    /// </summary>
    public class MCUVU : MCUProtocolItem
    {
        public delegate void TimerElapsed(int track);
        public event TimerElapsed TimerElapsedEvent;
        public System.Timers.Timer faderTimer;
        private int vuValue;

        // 0xE and 0xF only set and clear the overload LED, they leave the level as it is.
        public int VUValue { get { return vuValue; } set { if (value <= 12) vuValue = value; } }
        public int OldVUValue { get; set; }
        public bool IsMuted { get; set; }

        public void PushTimer(int timeout)
        {
            if (faderTimer == null)
            {
                faderTimer = new System.Timers.Timer() { AutoReset = false };
                faderTimer.Elapsed += (s, e) => Decay();
            }
            faderTimer.Stop();
            faderTimer.Interval = Math.Max(1, timeout);
            faderTimer.Start();
        }

        private void Decay()
        {
            if (VUValue <= 0)
                return;
            OldVUValue = VUValue;
            VUValue--;
            TimerElapsedEvent?.Invoke(Track);
            if (VUValue > 0)
                faderTimer.Start();
        }

        public override string ToString() => $"VU Track:{Track}, Value:{VUValue}, Old:{OldVUValue}, Muted:{IsMuted}";
    }

    /// <summary>
    /// The ten digits of the time display, left to right, in groups of 3, 2, 2 and 3 (hours/bars ... frames/ticks).
    /// </summary>
    public class MCUTimeCode
    {
        private readonly char[] digits = new string(' ', 10).ToCharArray();
        private static readonly int[] groupStart = { 0, 3, 5, 7, 10 };

        public void SetTimeCode(int index, string character)
        {
            if (index >= 0 && index < 10 && !string.IsNullOrEmpty(character))
                lock (digits) digits[index] = character[0];
        }

        public string GetAll()
        {
            return GetGroup(12) + ":" + GetGroup(34);
        }

        /// <summary>
        /// Group 1 to 4, or 12 and 34 for two groups joined.
        /// </summary>
        public string GetGroup(int group)
        {
            if (group == 12 || group == 34)
                return GetGroup(group / 10) + ":" + GetGroup(group % 10);
            if (group < 1 || group > 4)
                return string.Empty;
            lock (digits) return new string(digits, groupStart[group - 1], groupStart[group] - groupStart[group - 1]);
        }
    }
}
