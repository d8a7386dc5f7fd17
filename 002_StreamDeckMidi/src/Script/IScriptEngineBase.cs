using Midi.Messages;
using SkiaSharp;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System;
using System.Collections.Generic;
using System.Net;

namespace StreamDeck_Midi.Script {
    /// <summary>
    /// Contract between the plug-in and one script engine: the engine raises the events below to
    /// change the button, and the plug-in feeds it device, MIDI and OSC input.
    /// </summary>
    internal interface IScriptEngineBase {
        #region Events
        /// <summary>
        /// The script number tells listeners which script produced the message.
        /// </summary>
        delegate void ScriptEngine_MessageChanged(int scriptnumber, string message, bool showMessage);
        event ScriptEngine_MessageChanged ScriptEngine_MessageChangedEvent;

        delegate void ScriptEngine_SetState(uint state);
        event ScriptEngine_SetState ScriptEngine_SetStateEvent;

        delegate void ScriptEngine_ShowImage(string path);
        event ScriptEngine_ShowImage ScriptEngine_ShowImageEvent;

        /// <summary>
        /// isUpper selects the upper text area instead of the main one.
        /// </summary>
        delegate void ScriptEngine_ShowText(string text, bool isUpper = false);
        event ScriptEngine_ShowText ScriptEngine_ShowTextEvent;

        delegate void ScriptEngine_ShowTitle(string title);
        event ScriptEngine_ShowTitle ScriptEngine_ShowTitleEvent;

        delegate void ScriptEngine_ShowIcon(ActionReturn result);
        event ScriptEngine_ShowIcon ScriptEngine_ShowIconEvent;

        delegate void ScriptEngine_ShowLeftIcon(string path);
        event ScriptEngine_ShowLeftIcon ScriptEngine_ShowLeftIconEvent;

        delegate void ScriptEngine_ShowRightIcon(string path);
        event ScriptEngine_ShowRightIcon ScriptEngine_ShowRightIconEvent;

        delegate void ScriptEngine_ShowLargeIcons(bool value);
        event ScriptEngine_ShowLargeIcons ScriptEngine_ShowLargeIconsEvent;

        /// <summary>
        /// A null value shows only the text; isSecondary targets the second value slot.
        /// </summary>
        delegate void ScriptEngine_ShowValue(int? value, string text, bool isSecondary);
        event ScriptEngine_ShowValue ScriptEngine_ShowValueEvent;

        delegate void ScriptEngine_ShowVU(int? value, string text);
        event ScriptEngine_ShowVU ScriptEngine_ShowVUEvent;

        delegate void ScriptEngine_ShowDesign(string path);
        event ScriptEngine_ShowDesign ScriptEngine_ShowDesignEvent;

        delegate void ScriptEngine_ShowValueDisplay(string selectedValue, bool forWhilePressed);
        event ScriptEngine_ShowValueDisplay ScriptEngine_ShowValueDisplayEvent;

        delegate void ScriptEngine_ShowDisplay(string selectedValue, bool forWhilePressed);
        event ScriptEngine_ShowDisplay ScriptEngine_ShowDisplayEvent;

        delegate void ScriptEngine_SetSpeed(int value);
        event ScriptEngine_SetSpeed ScriptEngine_SetSpeedEvent;

        delegate void ScriptEngine_SetIconSize(int size, bool isUpper = false);
        event ScriptEngine_SetIconSize ScriptEngine_SetIconSizeEvent;

        delegate void ScriptEngine_SetIconPosition(int x, int y, bool isUpper = false);
        event ScriptEngine_SetIconPosition ScriptEngine_SetIconPositionEvent;

        /// <summary>
        /// Each null limit leaves that setting as it is; the flag picks the while-pressed set over
        /// the normal one.
        /// </summary>
        delegate void ScriptEngine_SetMinMaxStepPosition(int? min, int? max, int? step, string algorithm, bool isForWhilePressed);
        event ScriptEngine_SetMinMaxStepPosition ScriptEngine_SetMinMaxStepPositionEvent;

        delegate void ScriptEngine_SetVpotEndless(bool isEndless);
        event ScriptEngine_SetVpotEndless ScriptEngine_SetVpotEndlessEvent;

        delegate void ScriptEngine_SetVpotSize(bool isFull);
        event ScriptEngine_SetVpotSize ScriptEngine_SetVpotSizeEvent;

        delegate void ScriptEngine_SetVpotSpan(string selectedValue);
        event ScriptEngine_SetVpotSpan ScriptEngine_SetVpotSpanEvent;

        delegate void ScriptEngine_SetTitlePosition(string selectedValue);
        event ScriptEngine_SetTitlePosition ScriptEngine_SetTitlePositionEvent;

        delegate void ScriptEngine_SetVUScale(string selectedValue);
        event ScriptEngine_SetVUScale ScriptEngine_SetVUScaleEvent;

        delegate void ScriptEngine_SetAvoidFader(string selectedValue);
        event ScriptEngine_SetAvoidFader ScriptEngine_SetAvoidFaderEvent;

        delegate void ScriptEngine_SetListOptions();
        event ScriptEngine_SetListOptions ScriptEngine_SetListOptionsEvent;

        delegate void ScriptEngine_ShowList();
        event ScriptEngine_ShowList ScriptEngine_ShowListEvent;

        delegate void ScriptEngine_HideList();
        event ScriptEngine_HideList ScriptEngine_HideListEvent;

        delegate void ScriptEngine_FocusList();
        event ScriptEngine_FocusList ScriptEngine_FocusListEvent;

        /// <summary>
        /// Raised at the start and end of a command; the command may be null.
        /// </summary>
        delegate void ScriptEngine_CommandExecutionStartStop(bool isStart, Commands.Command command = null);
        event ScriptEngine_CommandExecutionStartStop ScriptEngine_CommandExecutionStartStopEvent;
 
        /// <summary>
        /// isReset asks to return to the base layout before applying the path.
        /// </summary>
        delegate void ScriptEngine_SetLayout(string path, bool isReset);
        event ScriptEngine_SetLayout ScriptEngine_SetLayoutEvent;

        delegate void ScriptEngine_VariableChanged(int scriptNumber, string name);
        event ScriptEngine_VariableChanged ScriptEngine_VariableChangedEvent;

        delegate void ScriptEngine_GlobalVariableChanged(int scriptNumber, string name);
        event ScriptEngine_GlobalVariableChanged ScriptEngine_GlobalVariableChangedEvent;

        delegate void ScriptEngine_OutputPortChanged(int scriptNumber, string name);
        event ScriptEngine_OutputPortChanged ScriptEngine_OutputPortChangedEvent;

        delegate void ScriptEngine_InputPortChanged(int scriptNumber, string name);
        event ScriptEngine_InputPortChanged ScriptEngine_InputPortChangedEvent;
        #endregion Events

        /// <summary>
        /// Tells whether the script has an Init event, so init commands are only run when present.
        /// </summary>
        bool InitEventPresent();
        void SetActiveState(bool isActive);

        void ListItemSelected(string internalName, string name);


        void SetButtonType(string buttonType);
        /// <summary>
        /// The event type says which control the value came from, such as fader or vpot.
        /// </summary>
        void SetValue(int _value, eEvent_Type buttonType);
        void SetButtonState(uint _state);

        /// <summary>
        /// Returns whether the press was handled by the script.
        /// </summary>
        bool KeyPressed(uint _state);
        bool KeyReleased(uint _state);

        void SetKeyPressedState(bool isPressed);

        void TouchPress(SKPoint touchPoint, bool isLongPress);
        void DialRotate(int ticks, int value);
        bool DialPressed();
        /// <summary>
        /// isRotated lets a release that followed a rotation be treated apart from a plain click.
        /// </summary>
        bool DialReleased(bool isRotated);

        void SetMidiPorts(string midiIn, string midiOut);

        /// <summary>
        /// Either the file at scriptPath or scriptText is used, depending on the flag.
        /// </summary>
        void SetScriptSource(bool loadScriptFromFile, string scriptPath, string scriptText);
        /// <summary>
        /// forcedWait runs the init commands and waits for them to finish.
        /// </summary>
        void HandleInitCommands(bool forcedWait = false);
        /// <summary>
        /// Passing true parses again even if the source is unchanged.
        /// </summary>
        void ParseScriptIfNeeded(bool forse = false);

        /// <summary>
        /// The flag says whether script messages already existed, so a change can be noticed.
        /// </summary>
        void PrepareScriptMessage(bool scriptMessagesPresentBefore = false);

        void DisconnectMidi();

        void Dispose();

        void DeepLinkReceived(string path, string query, string fragment);

        void DeviceDidConnect(BarRaider.SdTools.StreamDeckDeviceInfo deviceInfo);
        void DeviceDidDisConnect(string device);

        Script_Config Config { get; }
        List<string> GetList();
        int GetCommandCount();

        bool IsScriptFileFound();

        string ScriptMessage { get; set; }

        /// <summary>
        /// Direction is the rotation sign used to find a matching rotate command.
        /// </summary>
        bool IsRotateCommandWithShowlistActionPresent(int direction);

        string MidiIn { get; set; }
        string MidiOut { get; set; }
        string ScriptPath { get; set; }
        bool IsActive { get; set; }
        string ContextId { get; set; }

        bool ShowMessage { get; set; }
        int ScriptNumber { get; set; }

        /// <summary>
        /// Supplies the tag on demand; InvokeGetTag calls it.
        /// </summary>
        Func<string> GetTagCallback { get; set; }

        string InvokeGetTag();

        /// <summary>
        /// Each MIDI handler receives the event chain, the events already passed through, so a
        /// script can skip events it caused itself.
        /// </summary>
        void MidiConnection_TimeReceivedEvent(TimeMessage message, List<string> eventChain);
        void MidiConnection_BPMReceivedEvent(BPMMessage message, List<string> eventChain);

        void MidiConnection_NoteOnSentEvent(NoteOnMessage message, List<string> eventChain);
        void MidiConnection_NoteOnReceivedEvent(NoteOnMessage message, List<string> eventChain);

        void MidiConnection_NoteOffSentEvent(NoteOffMessage message, List<string> eventChain);
        void MidiConnection_NoteOffReceivedEvent(NoteOffMessage message, List<string> eventChain);

        void MidiConnection_ProgramChangeSentEvent(ProgramChangeMessage message, List<string> eventChain);
        void MidiConnection_ProgramChangeReceivedEvent(ProgramChangeMessage message, List<string> eventChain);

        /// <summary>
        /// Reports that a port appeared or disappeared; isInput says which direction.
        /// </summary>
        void MidiConnection_MidiPorts_StateChangedEvent(string port, bool isInput, bool portExists);

        void MidiConnection_ControlChangeSentEvent(ControlChangeMessage message, List<string> eventChain);
        void MidiConnection_ControlChangeReceivedEvent(ControlChangeMessage message, List<string> eventChain);

        void MidiConnection_ChannelPressureReceivedEvent(ChannelPressureMessage message, List<string> eventChain);
        void MidiConnection_ChannelPressureSentEvent(ChannelPressureMessage message, List<string> eventChain);

        void MidiConnection_NRPNReceivedEvent(NRPNMessage message, List<string> eventChain);
        void MidiConnection_NRPNSentEvent(NRPNMessage message, List<string> eventChain);


        void MidiConnection_PitchBendReceivedEvent(PitchBendMessage message, List<string> eventChain);
        void MidiConnection_PitchBendSentEvent(PitchBendMessage message, List<string> eventChain);

        void MidiConnection_SysExReceivedEvent(SysExMessage message, List<string> eventChain);

        /// <summary>
        /// Lists variable names the scripts of the given context read or write.
        /// </summary>
        List<string> GetAllReferencedVariables(string contextId);


        /// <summary>
        /// scriptId routes the message to the OSC connection that script opened.
        /// </summary>
        void OscMessageReceived(string scriptId, IPAddress remoteIp, int inPort, Rug.Osc.Core.OscMessage message);

        /// <summary>
        /// Ports arrive as strings as entered in the script and are parsed by the engine.
        /// </summary>
        void OscConnect(string scriptId, string _targetIP, string _targetPort, string _receivePort, string _localSendPort);
        void OscDisconnect(string scriptId);
        void OscSend(string scriptId, string OscAddress, params object[] arguments);
    }
}
