namespace StreamDeck_Midi.Script.Actions.Returns
{
    /// <summary>
    /// Result an action hands back; ReturnType picks which of the loose fields carry meaning.
    /// </summary>
    public class ActionReturn
    {
        public enum eReturnType
        {
            Icon,
            IconSize,
            IconPosition,
            Design,
            Image,
            NextPress,
            SendResult,
            Speed,
            Value,
            State,
            Text,
            VU,
            Title,
            IconLeft,
            IconRight,
            MinMax,
            Step,
            LargeIcons,
            ValueDisplay,
            Display,
            VpotEndless,
            VpotSize,
            VpotSpan,
            TitlePos,
            VUScale,
            AvoidFader,
            ListOptions,
            ShowList,
            FocusList,
            HideList,
            Layout,
            VariableChanged,
            OutputPort,
            InputPort,
            OscConnect,
            OscDisconnect,
            OscSend
        }

        public eReturnType ReturnType { get; set; }
        public string Path { get; set; }
        public int Size { get; set; }
        /// <summary>
        /// The Set flags tell the caller whether the matching Size, Position or Path fields were
        /// filled in.
        /// </summary>
        public bool SetSize { get; set; } = false;
        public int X { get; set; }
        public int Y { get; set; }

        public bool SetPosition { get; set; } = false;

        public bool SetPath { get; set; } = false;
        public bool IsUpper { get; set; } = false;

        public bool ForWhilePressed { get; set; } = false;
        public bool SendResult { get; set; }
        public int Value { get; set; }
        public int HighValue { get; set; }
        public bool BoolValue { get; set; } = false;
        public string Text { get; set; }
             
        public string OscTargetIp { get; set; }
        public int OscReceivePort { get; set; }
        public int OscTargetPort { get; set; }
        /// <summary>
        /// Nullable so "no local send port" is distinct from port 0.
        /// </summary>
        public int? OscLocalSendPort { get; set; }
    }
}
