using Newtonsoft.Json;
using StreamDeck_Midi.Script.EventsV2;

namespace StreamDeck_Midi.Script {
    /// <summary>
    /// Action kinds a script command can hold. Unkown is first, so it is the default value.
    /// </summary>
    public enum eAction_Type {
        /// <summary>
        /// Keep this spelling; other code refers to it by name.
        /// </summary>
        Unkown,
        NoteOn,
        NoteOff,
        CC,
        PC,
        Sysex,
        Wait,
        Image,
        Text,
        TextUpper,
        State,
        FirstChannel,
        NextPress,
        TimeCode,
        Init,
        Variable,
        /// <summary>
        /// These two entries are options that control when events trigger rather than actions sent.
        /// </summary>
        TriggerOnLocalMidiEvents,
        TriggerOnUnchangedVariables,
        NRPN,
        DeepLink,
        Key,
        PB,
        VpotValue,
        VpotText,
        FaderValue,
        Icon,
        IconUpper,
        IconLeft,
        IconRight,
    VUValue,
    Design,
    Timer,
    Speed,
    IconPosition,
    IconSize,
    IconUpperPosition,
    IconUpperSize,
    Title,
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
    Launch,
    Selection,
    ListOptions,
    FocusList,
    HideList,
    Input,
    Layout,
    SaveToClipboard,
    SaveToFile,
    CP,
    OutputPort,
    InputPort,

    /// <summary>
    /// OSC actions are grouped at the end; adding entries before them shifts their numeric values.
    /// </summary>
    OscConnect,
    OscDisconnect,
    OscSend
}
}
