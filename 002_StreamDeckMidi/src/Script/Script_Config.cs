namespace StreamDeck_Midi.Script
{
    public class Script_Config
    {
        /// <summary>
        /// Derived, not stored: index mode applies only when neither text nor auto mode is set, so
        /// it is never serialized or compared on its own.
        /// </summary>
        public bool UseIndex { get => !UseText && !UseAuto; }
        public bool UseText { get; set; } = defaultUseText;
        public bool UseAuto { get; set; } = defaultUseAuto;
        public bool Loop { get; set; } = defaultLoop;
        public bool ShowExit { get; set; } = defaultExit;
        public bool TriggerOnPress { get; set; } = defaultTriggerOnPress;
        public bool TriggerOnRelease { get; set; } = defaultTriggerOnRelease;
        public int FirstChannelNumber { get; set; } = defaultFirstChannelNumber;
        public bool TriggerOnLocalMidiEvents { get; set; } = defaultTriggerOnLocalMidiEvents;
        public bool TriggerOnUnchangedVariables { get; set; } = defaultTriggerOnUnchangedVariables;

        public bool Padding { get; set; } = defaultPadding;

        /// <summary>
        /// A shallow copy is enough because every member is a bool or an int.
        /// </summary>
        public Script_Config Clone()
        {
            return (Script_Config)this.MemberwiseClone();
        }
        /// <summary>
        /// Compares every settable property, so a new property must be added here and to ToString
        /// or changed configs will compare equal.
        /// </summary>
        public static bool operator == (Script_Config left, Script_Config right)
        {
            // Same reference, including both null, is equal; exactly one null is unequal.
            if (ReferenceEquals(left, right))
                return true;
            else if (left is null || right is null)
                return false;
            
            if (left.UseText != right.UseText)
                return false;
            else if (left.UseAuto != right.UseAuto)
                return false;
            else if (left.Loop != right.Loop)
                return false;
            else if (left.ShowExit != right.ShowExit)
                return false;
            else if (left.TriggerOnPress != right.TriggerOnPress)
                return false;
            else if (left.TriggerOnRelease != right.TriggerOnRelease)
                return false;
            else if (left.FirstChannelNumber != right.FirstChannelNumber)
                return false;
            else if (left.TriggerOnLocalMidiEvents != right.TriggerOnLocalMidiEvents)
                return false;
            else if (left.TriggerOnUnchangedVariables != right.TriggerOnUnchangedVariables)
                return false;
            else if (left.Padding != right.Padding)
                return false;
            return true;
        }
        public static bool operator != (Script_Config left, Script_Config right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return $"FirstChannelNumber:({FirstChannelNumber}), TriggerOnLocalMidiEvents:({TriggerOnLocalMidiEvents}), TriggerOnUnchangedVariables:({TriggerOnUnchangedVariables}), UseText:({UseText}), UseAuto:({UseAuto}), Loop:({Loop}), ShowExit:({ShowExit}), TriggerOnPress:({TriggerOnPress}), TriggerOnRelease:({TriggerOnRelease}), Padding:({Padding})";
        }

        /// <summary>
        /// Channel numbering starts at one unless configured otherwise.
        /// </summary>
        public const int defaultFirstChannelNumber = 1;

        internal const bool defaultTriggerOnLocalMidiEvents = true;

        internal const bool defaultTriggerOnUnchangedVariables = true;

        internal const bool defaultUseText = false;

        internal const bool defaultUseAuto = true;

        internal const bool defaultLoop = false;

        internal const bool defaultExit = false;

        internal const bool defaultTriggerOnPress = true;

        internal const bool defaultTriggerOnRelease = false;

        internal const bool defaultPadding = true;
    }
}
