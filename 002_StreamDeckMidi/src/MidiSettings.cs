using System.Collections.Generic;
using System.Linq;

namespace StreamDeck_Midi
{
    public static class MidiSettings
    {
        /// <summary>
        /// The values of the user tuning file (StreamDeckMidiUserSettings.xml). A new instance holds
        /// the defaults that apply while the file or one of its sections is missing.
        /// </summary>
        public class UserData
        {
            public int MaxImageUpdatesPerSecond { get; set; } = 120;
            public int MinDelay { get; set; } = 50;
            public int UseThrottleVersion { get; set; } = 4;
            public double Threshold1 { get; set; } = 0.3f;
            public double Threshold2 { get; set; } = 0.5f;
            public double Threshold3 { get; set; } = 0.75f;
            public double Threshold1Multiplier { get; set; } = 37.5f;
            public double Threshold2Multiplier { get; set; } = 60f;
            public double Threshold3Multiplier { get; set; } = 85f;
            public bool NoDelayUntilMaxed { get; set; } = true;
            public int MinButtonDelay { get; set; } = 50;
            public int TitleDelay { get; set; } = 100;
            public bool SendSwitchOffAsSysex { get; set; } = false;
            public int FaderTimeout { get; set; } = 250;
            public double MinMidiStepTime { get; set; } = 25;
            public int BankStepDelay { get; set; } = 50;
            public List<bool> IsExtender { get; set; } = InitializeExtenders();
            public List<int> DeviceOrder { get; set; } = InitializeDeviceOrder();
            public bool RestoreMidiStateOnStart { get; set; } = false;
            public int SaveMidiStateInterval { get; set; } = 60;
            public int MidiStateMaxAge { get; set; } = 24;

            /// <summary>
            /// Eight devices: the first is the main unit, the other seven are extenders.
            /// </summary>
            public static List<bool> InitializeExtenders()
            {
                return Enumerable.Range(1, 8).Select(i => i > 1).ToList();
            }

            public static List<int> InitializeDeviceOrder()
            {
                return Enumerable.Range(1, 8).ToList();
            }
        }
    }
}
