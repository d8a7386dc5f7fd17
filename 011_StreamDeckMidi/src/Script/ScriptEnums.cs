using System;

namespace StreamDeck_Midi.Script
{
    /// <summary>
    /// The order of the members decides their numeric values, so add new members at the end to keep
    /// stored values valid.
    /// </summary>
    public enum eAction_Type
    {
        Unkown, NoteOn, NoteOff, CC, PC, Sysex, Wait, Image, Text, TextUpper, State, FirstChannel, NextPress, TimeCode, Init, Variable, TriggerOnLocalMidiEvents, TriggerOnUnchangedVariables, NRPN, DeepLink, Key, PB, VpotValue, VpotText, FaderValue, Icon, IconUpper, IconLeft, IconRight, VUValue, Design, Timer,Speed, IconPosition, IconSize, IconUpperPosition, IconUpperSize, Title, MinMax, Step, LargeIcons, ValueDisplay, Display, VpotEndless, VpotSize, VpotSpan, TitlePos, VUScale, AvoidFader, Launch, Selection, ListOptions, FocusList, HideList, Input, Layout, SaveToClipboard, SaveToFile, CP
    }

    public enum eEvent_Type
    {
        /// <summary>
        /// Also appended to at the end only; members with the same name as in eAction_Type can
        /// still have different numeric values.
        /// </summary>
        Unkown, NoteOn, NoteOff, CC, PC, State, Init, TimeCode, Press, Release, Variable, NRPN, CP, PB,Sysex, Fader, VPot, Timer, Tap, Rotate, Selection, DeepLink,DeviceConnected,DeviceDisConnected
    }

    public enum eState
    {
        /// <summary>
        /// Toggle switches between On and Off.
        /// </summary>
        On, Off, Toggle
    }

    /// <summary>
    /// Tells how a value string is interpreted when it is shown.
    /// </summary>
    public enum ValueStringKind
    {
        /// <summary>
        /// The value is an integer(0-127).
        /// </summary>
        Int,
        /// <summary>
        /// The value is decimal(out of Maxband-Minband)
        /// </summary>
        Decimal,
        /// <summary>
        /// The result should be displayed without modification.
        /// </summary>
        String,
        /// <summary>
        /// Reserved for future: the value depends on runtime state; currently not resolved here.
        /// </summary>
        NeedsRuntimeResolution // placeholder for future variable value determination 
    }
}
