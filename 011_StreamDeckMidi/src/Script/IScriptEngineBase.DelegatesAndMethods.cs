using Midi;
using Midi.Messages;
using StreamDeck_Midi.Script.Commands;
using StreamDeck_Midi.Script.Actions.Returns;
using System.Collections.Generic;
using SkiaSharp;
using BarRaider.SdTools;

namespace StreamDeck_Midi.Script
{
    /// <summary>
    /// Contract between an action and its script engine: the engine raises the events below to
    /// change what the element shows, and the action forwards user input and MIDI traffic through
    /// the methods.
    /// </summary>
    interface IScriptEngineBase
    {
        /// <summary>
        /// The script number identifies which script produced the message; showMessage decides
        /// whether it is displayed.
        /// </summary>
        public delegate void ScriptEngine_MessageChanged(int scriptnumber, string message, bool showMessage);
        public delegate void ScriptEngine_HideList();
        public delegate void ScriptEngine_ShowList();
        public delegate void ScriptEngine_FocusList();
        public delegate void ScriptEngine_VariableChanged(string name);
        public delegate void ScriptEngine_GlobalVariableChanged(string name);
        public delegate void ScriptEngine_SetState(uint state);
        public delegate void ScriptEngine_ShowText(string text, bool isUpper = false);
        public delegate void ScriptEngine_ShowTitle(string title);
        public delegate void ScriptEngine_ShowDesign(string path);
        public delegate void ScriptEngine_SetListOptions();
        public delegate void ScriptEngine_ShowImage(string path);
        public delegate void ScriptEngine_ShowIcon(ActionReturn result);
        public delegate void ScriptEngine_ShowLeftIcon(string path);
        public delegate void ScriptEngine_ShowRightIcon(string path);
        public delegate void ScriptEngine_ShowLargeIcons(bool value);
        /// <summary>
        /// A null value means the text is shown without a numeric value; isSecondary selects the
        /// second value slot.
        /// </summary>
        public delegate void ScriptEngine_ShowValue(int? value, string text, bool isSecondary);
        public delegate void ScriptEngine_ShowVU(int? value,string text);
        public delegate void ScriptEngine_SetSpeed(int value);
        public delegate void ScriptEngine_SetIconSize(int size,bool isUpper=false);
        public delegate void ScriptEngine_SetIconPosition(int x,int y, bool isUpper=false);
        /// <summary>
        /// Null arguments leave that limit or step as it is; isForWhilePressed applies the range to
        /// the pressed state only.
        /// </summary>
        public delegate void ScriptEngine_SetMinMaxStepPosition(int? min, int? max,int? step, string algorithm, bool isForWhilePressed);
        public delegate void ScriptEngine_SetVpotEndless(bool isEndless);
        public delegate void ScriptEngine_SetVpotSize(bool isFull);
        public delegate void ScriptEngine_SetVpotSpan(string selectedValue);
        public delegate void ScriptEngine_SetTitlePosition(string selectedValue);
        public delegate void ScriptEngine_SetVUScale(string selectedValue);
        public delegate void ScriptEngine_SetAvoidFader(string selectedValue);
        /// <summary>
        /// Raised with isStart true before a command runs and false after; the command may be null
        /// when none applies.
        /// </summary>
        public delegate void ScriptEngine_CommandExecutionStartStop(bool isStart, Command command = null!);
        public delegate void ScriptEngine_SetLayout(string path, bool isReset);
        public delegate void ScriptEngine_ShowValueDisplay(string selectedValue, bool forWhilePressed);
        public delegate void ScriptEngine_ShowDisplay(string selectedValue, bool forWhilePressed);

        // Show script messages in UI when needed
        public event ScriptEngine_MessageChanged ScriptEngine_MessageChangedEvent;
        // Change state of the element
        public event ScriptEngine_SetState ScriptEngine_SetStateEvent;
        // Change text of the button
        public event ScriptEngine_ShowText ScriptEngine_ShowTextEvent;
        // Change title of the button
        public event ScriptEngine_ShowTitle ScriptEngine_ShowTitleEvent;
        // Show icon = CC120 with value - Event is used for the ActionCCValue
        public event ScriptEngine_ShowIcon ScriptEngine_ShowIconEvent;
        // Show image as background of the button
        public event ScriptEngine_ShowImage ScriptEngine_ShowImageEvent;
        // Show Icon on left half of the button
        public event ScriptEngine_ShowLeftIcon ScriptEngine_ShowLeftIconEvent;
        // Show Icon on right half of the button
        public event ScriptEngine_ShowRightIcon ScriptEngine_ShowRightIconEvent;
        // Show large icon on the whole background
        public event ScriptEngine_ShowLargeIcons ScriptEngine_ShowLargeIconsEvent;
        // Show the bar value on the Touchscreen Button
        public event ScriptEngine_ShowValue ScriptEngine_ShowValueEvent;
        // Show VU as background on the Encoder
        public event ScriptEngine_ShowVU ScriptEngine_ShowVUEvent;
        // Show a design on the button
        public event ScriptEngine_ShowDesign ScriptEngine_ShowDesignEvent;
        // Show a display on one or all buttons
        public event ScriptEngine_ShowValueDisplay ScriptEngine_ShowValueDisplayEvent;
        /// <summary>
        /// Like the value display event, with forWhilePressed limiting the display to the pressed
        /// state.
        /// </summary>
        public event ScriptEngine_ShowDisplay ScriptEngine_ShowDisplayEvent;
        // Set Speed of a timer
        public event ScriptEngine_SetSpeed ScriptEngine_SetSpeedEvent;
        // Set size of icons on button
        public event ScriptEngine_SetIconSize ScriptEngine_SetIconSizeEvent;
        // Set Position of the single icon on button
        public event ScriptEngine_SetIconPosition ScriptEngine_SetIconPositionEvent;
        // Set MinMax and Step on elements with a value
        public event ScriptEngine_SetMinMaxStepPosition ScriptEngine_SetMinMaxStepPositionEvent;
        // Change Encoder to Endless and back
        public event ScriptEngine_SetVpotEndless ScriptEngine_SetVpotEndlessEvent;
        // Change Encoder to Fullscreen and back
        public event ScriptEngine_SetVpotSize ScriptEngine_SetVpotSizeEvent;
        // Change Encoder span 
        public event ScriptEngine_SetVpotSpan ScriptEngine_SetVpotSpanEvent;
        // Change Encoder title ClassicSingle and back
        public event ScriptEngine_SetTitlePosition ScriptEngine_SetTitlePositionEvent;
        // Change scale on touchbar Fader and back
        public event ScriptEngine_SetVUScale ScriptEngine_SetVUScaleEvent;
        // Change avid modes on touchbar Fader and back
        public event ScriptEngine_SetAvoidFader ScriptEngine_SetAvoidFaderEvent;
        // Change List options
        public event ScriptEngine_SetListOptions ScriptEngine_SetListOptionsEvent;
        // Show items as list on the button
        public event ScriptEngine_ShowList ScriptEngine_ShowListEvent;
        // Close the list
        public event ScriptEngine_HideList ScriptEngine_HideListEvent;
        // Close the list with focus
        public event ScriptEngine_FocusList ScriptEngine_FocusListEvent;
        // When a check is changed to select the script
        public event ScriptEngine_CommandExecutionStartStop ScriptEngine_CommandExecutionStartStopEvent;
        /// <summary>
        /// isReset requests a return to the default layout instead of loading the given path.
        /// </summary>
        public event ScriptEngine_SetLayout ScriptEngine_SetLayoutEvent;
        /// <summary>
        /// Carries only the variable name; handlers read the new value themselves.
        /// </summary>
        public event ScriptEngine_VariableChanged ScriptEngine_VariableChangedEvent;
        public event ScriptEngine_GlobalVariableChanged ScriptEngine_GlobalVariableChangedEvent;

        // Returns if Init includes events
        public bool InitEventPresent();
        // Instantiat yourself or child with true or false. eg. EncoderButton set true. If false, no further delegates were called anymore.
        public void SetActiveState(bool isActive);
        /// <summary>
        /// The internal name identifies the entry while name is the text shown in the list.
        /// </summary>
        public void ListItemSelected(string internalName, string name);
        // used to set the button type, f.e. encoder, touchscreen etc (shown on UI as Action)
        public void SetButtonType(string buttonType);
        /// <summary>
        /// The event type tells the engine which kind of input produced the value, for example a
        /// fader or a vpot.
        /// </summary>
        public void SetValue(int _value, eEvent_Type buttonType);
        public void SetButtonState(uint _state);
        // Transfers the key pressed event to the engine and returns if the event will be used (returns false if no reaction to the user action)
        public bool KeyPressed(uint _state);
        // Transfers the key released event to the engine and returns if the event will be used (returns false if no reaction to the user action)
        public bool KeyReleased(uint _state);
        /// <summary>
        /// Records the pressed state without running the press or release handling.
        /// </summary>
        public void SetKeyPressedState(bool isPressed);
        /// <summary>
        /// The point is in touch screen coordinates as given by SkiaSharp.
        /// </summary>
        public void TouchPress(SKPoint touchPoint);
        /// <summary>
        /// Ticks are signed, so the sign gives the direction of rotation.
        /// </summary>
        public void DialRotate(int ticks);
        /// <summary>
        /// Returns whether the script reacts to the press, like KeyPressed.
        /// </summary>
        public bool DialPressed();
        /// <summary>
        /// isRotated tells the engine the dial was turned while held, so a release after rotating
        /// can be told apart from a plain press.
        /// </summary>
        public bool DialReleased(bool isRotated);
        // Set MIDI ports to communicate over input and output
        public void SetMidiPorts(string midiIn, string midiOut);
        // Load new MIDI-Script from file or set text to empty and destroy parser
        public void SetScriptSource(bool loadScriptFromFile, string scriptPath, string scriptText);
        /// <summary>
        /// Runs the script's init commands, so the script must be parsed before this is called.
        /// </summary>
        public void HandleInitCommands();
        // Parse the script configured to a runable command if there were changes in the settings (Input File/Local, MIDI Ports)
        public void ParseScriptIfNeeded(bool forse = false);
        // Reset script messages (old messages)
        public void PrepareScriptMessage(bool scriptMessagesPresentBefore = false);
        // Close Midi Connection and destroy the parser
        public void DisconnectMidi();
        /// <summary>
        /// Declared here so callers holding only the interface can release the engine.
        /// </summary>
        public void Dispose();
        public void DeepLinkReceived(string path, string query, string fragment);
        /// <summary>
        /// Called when a device connects; the info identifies the device.
        /// </summary>
        public void DeviceDidConnect(StreamDeckDeviceInfo deviceInfo);
        public void DeviceDidDisConnect(string device);

        // Connection is open and has a receiver set. (Set from Script Parser)
        // Called from MIDI Event Listener from MIDI to be forwarded to the Script engine
        public void MidiConnection_TimeReceivedEvent(TimeMessage message, List<string> eventChain);
        /// <summary>
        /// Every handler takes the event chain, the list of events already raised on the way here,
        /// so a script can avoid reacting to its own output again.
        /// </summary>
        public void MidiConnection_BPMReceivedEvent(BPMMessage message, List<string> eventChain);
        public void MidiConnection_NoteOnSentEvent(NoteOnMessage message, List<string> eventChain);
        public void MidiConnection_NoteOnReceivedEvent(NoteOnMessage message, List<string> eventChain);
        public void MidiConnection_NoteOffSentEvent(NoteOffMessage message, List<string> eventChain);
        public void MidiConnection_NoteOffReceivedEvent(NoteOffMessage message, List<string> eventChain);
        public void MidiConnection_ProgramChangeSentEvent(ProgramChangeMessage message, List<string> eventChain);
        public void MidiConnection_ProgramChangeReceivedEvent(ProgramChangeMessage message, List<string> eventChain);
        /// <summary>
        /// portExists is false when the named port disappeared, so scripts can react to a device
        /// being unplugged.
        /// </summary>
        public void MidiConnection_MidiPorts_StateChangedEvent(string port, bool isInput, bool portExists);
        public void MidiConnection_ControlChangeSentEvent(ControlChangeMessage message, List<string> eventChain);
        public void MidiConnection_ControlChangeReceivedEvent(ControlChangeMessage message, List<string> eventChain);
        public void MidiConnection_ChannelPressureReceivedEvent(ChannelPressureMessage message, List<string> eventChain);
        public void MidiConnection_ChannelPressureSentEvent(ChannelPressureMessage message, List<string> eventChain);
        public void MidiConnection_NRPNReceivedEvent(NRPNMessage message, List<string> eventChain);
        public void MidiConnection_NRPNSentEvent(NRPNMessage message, List<string> eventChain);
        public void MidiConnection_PitchBendReceivedEvent(PitchBendMessage message, List<string> eventChain);
        public void MidiConnection_PitchBendSentEvent(PitchBendMessage message, List<string> eventChain);
        public void MidiConnection_SysExReceivedEvent(SysExMessage message, List<string> eventChain);
        /// <summary>
        /// Lists the variable names the script uses for the given context.
        /// </summary>
        public List<string> GetAllReferencedVariables(string contextId);
    }
}
