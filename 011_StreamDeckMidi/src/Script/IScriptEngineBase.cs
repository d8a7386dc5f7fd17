/*
 * Declares the events that a script engine raises to report what a script's commands produced.
 * They cover display changes such as images, text, titles, icons, values, VU, designs, layouts and
 * lists; control settings such as speed, min/max/step, vpot, title position and fader avoidance;
 * button state; parse messages; command start and stop; and variable changes. ScriptEngineV2
 * implements every one of these events. It raises most of them from RunActionList as each action's
 * return value arrives, so subscribers see them in action order.
 */
using static StreamDeck_Midi.Script.IScriptEngineBase;

namespace StreamDeck_Midi.Script
{
    public partial interface IScriptEngineBase
    {
        /// <summary>
        /// ScriptEngineV2 raises this from PrepareScriptMessage after every parse. It passes the
        /// script number, the HTML message text (possibly empty) and whether that text is
        /// non-empty.
        /// </summary>
        event ScriptEngine_MessageChanged ScriptEngine_MessageChangedEvent;
        event ScriptEngine_SetState ScriptEngine_SetStateEvent;
        event ScriptEngine_ShowImage ScriptEngine_ShowImageEvent;
        event ScriptEngine_ShowText ScriptEngine_ShowTextEvent;
        event ScriptEngine_ShowTitle ScriptEngine_ShowTitleEvent;
        event ScriptEngine_ShowIcon ScriptEngine_ShowIconEvent;
        event ScriptEngine_ShowLeftIcon ScriptEngine_ShowLeftIconEvent;
        event ScriptEngine_ShowRightIcon ScriptEngine_ShowRightIconEvent;
        event ScriptEngine_ShowLargeIcons ScriptEngine_ShowLargeIconsEvent;
        event ScriptEngine_ShowValue ScriptEngine_ShowValueEvent;
        event ScriptEngine_ShowVU ScriptEngine_ShowVUEvent;
        event ScriptEngine_ShowDesign ScriptEngine_ShowDesignEvent;
        event ScriptEngine_ShowValueDisplay ScriptEngine_ShowValueDisplayEvent;
        event ScriptEngine_ShowDisplay ScriptEngine_ShowDisplayEvent;
        event ScriptEngine_SetSpeed ScriptEngine_SetSpeedEvent;
        event ScriptEngine_SetIconSize ScriptEngine_SetIconSizeEvent;
        event ScriptEngine_SetIconPosition ScriptEngine_SetIconPositionEvent;
        event ScriptEngine_SetMinMaxStepPosition ScriptEngine_SetMinMaxStepPositionEvent;
        event ScriptEngine_SetVpotEndless ScriptEngine_SetVpotEndlessEvent;
        event ScriptEngine_SetVpotSize ScriptEngine_SetVpotSizeEvent;
        event ScriptEngine_SetVpotSpan ScriptEngine_SetVpotSpanEvent;
        event ScriptEngine_SetTitlePosition ScriptEngine_SetTitlePositionEvent;
        event ScriptEngine_SetVUScale ScriptEngine_SetVUScaleEvent;
        event ScriptEngine_SetAvoidFader ScriptEngine_SetAvoidFaderEvent;
        event ScriptEngine_SetListOptions ScriptEngine_SetListOptionsEvent;
        event ScriptEngine_ShowList ScriptEngine_ShowListEvent;
        event ScriptEngine_HideList ScriptEngine_HideListEvent;
        event ScriptEngine_FocusList ScriptEngine_FocusListEvent;
        /// <summary>
        /// Raised with true before a command's first action runs and with false from a finally
        /// block afterwards. Subscribers therefore get the closing call even when an action throws.
        /// </summary>
        event ScriptEngine_CommandExecutionStartStop ScriptEngine_CommandExecutionStartStopEvent;
        event ScriptEngine_SetLayout ScriptEngine_SetLayoutEvent;
        /// <summary>
        /// ScriptEngineV2 raises this with null for a variable change that has no owner. It raises
        /// it with the action's text when an action returns a VariableChanged result.
        /// </summary>
        event ScriptEngine_VariableChanged ScriptEngine_VariableChangedEvent;
        /// <summary>
        /// Raised with the variable name only when a variable owned by "global" actually changes
        /// value. It fires after the engine's own commands have reacted to that change.
        /// </summary>
        event ScriptEngine_GlobalVariableChanged ScriptEngine_GlobalVariableChangedEvent;
    }
}
