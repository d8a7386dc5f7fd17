using DisplayController.Button;
using StreamDeck_Midi.FaderV2;
using System;
using System.Linq;
using StreamDeck_Midi.Actions.Button_Common;
using System.Threading;
using StreamDeck_Midi.Script.Actions.Returns;

namespace StreamDeck_Midi
{
    /// <summary>
    /// One half of a motorised fader drawn on a single key. It can pair with a neighbouring key
    /// through Button_Fader_Synchronizer, so two keys render as one fader split into an Upper and a
    /// Lower role. The value comes either from the MIDI state of the connection or, when a script
    /// drives the key, from the local field.
    /// </summary>
    internal class Button_Common_Fader : Button_Common_Base
    {
        #region Private Members

        private string shownImage;

        private PluginActionGenericMidi parent;

        private int currentValue;

        private bool IsVertical;

        private bool IsSending;

        /// <summary>
        /// When a script controls the key, the value lives in currentValue. Otherwise it is read
        /// from the MIDI connection state and clamped to the fader range, with 0 when no state
        /// exists yet.
        /// </summary>
        private int CurrentValue
        {
            get
            {
                if (IsControlledByScript)
                {
                    return currentValue;
                }
                else
                {
                    var state = midiConnection?.GetState(GetBaseMessage(settings.SelectedMidiCommand), Tools.GetInt(settings.FaderMinValue), Tools.GetInt(settings.FaderMaxValue), true);
                    if (state != null) return Tools.LimitToIntRange(state.Message.Value, Tools.GetInt(settings.FaderMinValue), Tools.GetInt(settings.FaderMaxValue));
                    return 0;
                }
            }
            // Writes are ignored unless a script controls the key, because the MIDI state is then
            // the only source of the value.
            set
            {
                if (IsControlledByScript)
                {
                    currentValue = value;
                }
            }
        }

        /// <summary>
        /// A script-assigned role fixes the direction: Lower moves down and Upper moves up.
        /// Otherwise the explicit setting wins, and Auto follows the role the synchronizer has
        /// assigned.
        /// </summary>
        private bool FaderDirectionDown
        {
            get
            {
                if (IsControlledByScript)
                {
                    if (settings.ButtonRole_Lower) return true;
                    else if (settings.ButtonRole_Upper) return false;
                }

                if (settings.FaderDirectionDown) return true;
                else if (settings.FaderDirectionAuto && MyActiveButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Lower) return true;
                else return false;
            }
        }
        /// <summary>
        /// Mirror of FaderDirectionDown. When neither flag is set under Auto with role None, both
        /// properties are false and HandleFader moves up.
        /// </summary>
        private bool FaderDirectionUp
        {
            get
            {
                if (IsControlledByScript)
                {
                    if (settings.ButtonRole_Lower) return false;
                    else if (settings.ButtonRole_Upper) return true;
                }

                if (settings.FaderDirectionUp) return true;
                else if (settings.FaderDirectionAuto && MyActiveButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Upper) return true;
                else return false;
            }
        }

        private bool IsFirstDelay = false;

        private Button_Fader myFader = null;

        private string CurrentDesign
        {
            get
            {
                return settings.SelectedFaderDesign;
            }
            set
            {
                settings.SelectedFaderDesign = value;
            }
        }


        private string IconPath_Script = string.Empty;
        private int VUValue_Script = 0;

        private int IconUpperSize = 0;
        private int IconSize = 0;

        internal int Control_VU
        {
            get
            {
                if (settings.SelectedCommand_VU == "NRPN")
                {
                    if (int.TryParse(settings.Control_VU, out int cv)) return cv; else return 0;
                }
                else if (int.TryParse(settings.SelectedMidiControl_VU, out int value)) return value; else return 0;
            }
        }

        internal bool Enabled_VU
        {
            get
            {
                return settings.ShowVUMeter;
            }
        }

        internal bool Enabled_SE
        {
            get
            {
                return settings.ShowSecondary;
            }
        }

        internal int Channel_VU
        {
            get
            {
                if (int.TryParse(settings.SelectedMidiChannel_VU, out int value)) return value; else return 0;
            }
        }

        internal int Channel_SE
        {
            get
            {
                if (int.TryParse(settings.SelectedMidiChannel_SE, out int value)) return value; else return 0;
            }
        }

        internal int OffValue_SE
        {
            get
            {
                if (settings.SelectedCommand_SE == "PC")
                {
                    if (int.TryParse(settings.SelectedMidiControlOff_SE, out int value)) return value;
                }
                else
                {
                    if (int.TryParse(settings.OffValue_SE, out int value)) return value;
                }
                return 0;
            }
        }

        internal int OnValue_SE
        {
            get
            {
                if (settings.SelectedCommand_SE == "PC")
                {
                    if (int.TryParse(settings.SelectedMidiControlOn_SE, out int value)) return value;
                }
                else
                {
                    if (int.TryParse(settings.OnValue_SE, out int value)) return value;
                }
                return MaxValue(settings.SelectedCommand_SE);
            }
        }

        internal int Control_SE
        {
            get
            {
                if (settings.SelectedCommand_SE == "NRPN")
                {
                    if (int.TryParse(settings.Control_SE, out int cv)) return cv; else return 0;
                }
                else if (int.TryParse(settings.SelectedMidiControl_SE, out int value)) return value; else return 0;
            }
        }

        public StreamDeck_Midi.Actions.Button_Common.Button_Common_Fader_FontManager fontManager = null;

        internal string scriptedDesign = null;

        private bool IsDisposing = false;
        private object NeighborLock = new();

        public CancellationTokenSource NeighborsChangedThreadToken;

        private Button_Fader_SynchronizerItem mySyncItem = null;

        internal Button_Fader_SynchronizerItem.eButtonRole MyActiveButtonRole = Button_Fader_SynchronizerItem.eButtonRole.None;

        #endregion

        public Button_Common_Fader(string tag, PluginSettings_GenericMidi _settings, BarRaider.SdTools.ISDConnection connection, bool isInMultiAction, int row, int column, Throttler.ImageThrottler _imageThrottler, Throttler.TitleThrottler _titleThrottler, Throttler.StateThrottler _stateThrottler, Midi.Connection _midiConnection, SaveSettingsFromChild _saveSettingsFromChild, PluginActionGenericMidi _parent = null)
        {
            settings = _settings;
            IsInMultiAction = isInMultiAction;
            Connection = connection;
            Row = row;
            Column = column;
            imageThrottler = _imageThrottler;
            titleThrottler = _titleThrottler;
            stateThrottler = _stateThrottler;
            saveSettingsFromChild = _saveSettingsFromChild;
            Tag = tag;
            midiConnection = _midiConnection;
            parent = _parent;

            fontManager = new(Connection.ContextId);

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:Instance [{Connection.ContextId} DeviceId({Connection.DeviceId}) Row.me({Row}) Column.me({Column})]");

            ButtonPosition = IsInMultiAction ? "IsInMultiAction" : $"Row:{Row}, Column:{Column}";
        }

        #region OVERRIDES

        #region Key press action

        /// <summary>
        /// Also called with a null payload when the companion key forwards a press through
        /// NeighborsChanged. Presses from inside a multi-action are ignored.
        /// </summary>
        public override bool KeyPressed(BarRaider.SdTools.KeyPayload payload)
        {
            if (payload == null || !payload.IsInMultiAction)
            {
                if (IsControlledByScript)
                {
                    engine?.SetKeyPressedState(true);

                    // With speed 0 a scripted key does not ramp. It only raises the value event so
                    // the script can handle the press itself.
                    if (settings.FaderSpeed == 0)
                    {
                        TriggerValueChangedEvent(0);
                        return true;
                    }
                }

                IsFirstDelay = true;

                // A new token is made for every press, and KeyReleased cancels and disposes it.
                // The running thread therefore always watches the token of its own press.
                faderThreadToken = new();
                FaderThread = new Thread(HandleFader);
                FaderThread.Start(faderThreadToken.Token);
            }
            return true;
        }
        /// <summary>
        /// Cancels the ramp first, so no more values are sent after the script is told the key is
        /// up.
        /// </summary>
        public override void KeyReleased(BarRaider.SdTools.KeyPayload payload)
        {
            DisposeFaderThreadToken();
            if (IsControlledByScript)
            {
                engine?.SetKeyPressedState(false);
                if (settings.FaderSpeed == 0)
                {
                    engine?.KeyReleased(0);
                }
            }
        }
        public override void AttachButtonItem()
        {
            UpdateButtonItem();
        }
        /// <summary>
        /// Only standalone keys take part in pairing. When the key is being disposed, the detach
        /// runs under NeighborLock, so it cannot interleave with NeighborsChanged_DoIt while the
        /// sync item is set to null.
        /// </summary>
        public override void DetachButtonItem(bool calledInDispose)
        {
            if (!IsInMultiAction)
            {
                IsDisposing = calledInDispose;
                if (IsDisposing)
                {
                    lock (NeighborLock)
                    {
                        // Cancels any pending deferred neighbour update before leaving the
                        // synchronizer.
                        DisposeNeighborChangedThreadToken();
                        
                        Button_Fader_Synchronizer.Detach(MySyncItem, calledInDispose);

                        MySyncItem = null;
                    }
                }
                else
                {
                    Button_Fader_Synchronizer.Detach(MySyncItem, calledInDispose);
                    MySyncItem = null;
                }

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:DetachButtonItem [{Connection.ContextId} {LogSpec()}) detached. MySyncItem = null]");
            }
        }
        /// <summary>
        /// Init commands must run once per pair, and only on the Lower key, which owns the script.
        /// An Upper key forwards the request to its companion. With no companion yet, it waits for
        /// the next call.
        /// </summary>
        public override void HandleInitSync()
        {
            // Keys without a script-configured role have no init commands to coordinate.
            if (MyScriptConfiguredButtonRole == Button_Fader_SynchronizerItem.eButtonRole.None) return;

            if (MySyncItem != null)
            {
                var companion = Button_Fader_Synchronizer.GetCompanion(MySyncItem);

                if (companion == null)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:HandleInitSync [{Connection.ContextId} {LogSpec()}) role = {roleName}, waiting for companion]");
                    return;
                }

                if (MyScriptConfiguredButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Lower)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:HandleInitSync [{Connection.ContextId} {LogSpec()}) role = {roleName}, companion found, running init commands]");
                    engine?.HandleInitCommands(true);
                }
                else if (MyScriptConfiguredButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Upper)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:HandleInitSync [{Connection.ContextId} {LogSpec()}) role = {roleName}, companion found, telling companion to run init commands]");
                    companion.HandleInitSync?.Invoke();
                }
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:HandleInitSync [{Connection.ContextId} {LogSpec()}) role = {roleName}, MySyncItem is null]");
            }
        }

        private string roleName { get { return Enum.GetName(typeof(Button_Fader_SynchronizerItem.eButtonRole), MyScriptConfiguredButtonRole); } }


        internal Button_Fader_SynchronizerItem MySyncItem
        {
            get
            {
                return mySyncItem;
            }
            set
            {
                var derp = (value == null ? "null" : "object");
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:MySyncItem [{Connection.ContextId} {LogSpec()}) ({derp})]");
                mySyncItem = value;
            }
        }

        internal Button_Fader_SynchronizerItem.eButtonRole MyScriptConfiguredButtonRole
        {
            get
            {
                if (settings.ButtonRole_Lower) return Button_Fader_SynchronizerItem.eButtonRole.Lower;
                else if (settings.ButtonRole_Upper) return Button_Fader_SynchronizerItem.eButtonRole.Upper;
                else
                return Button_Fader_SynchronizerItem.eButtonRole.None;
            }
        }


        /// <summary>
        /// Publishes this key's current configuration to the synchronizer and then works out its
        /// role and orientation. Multi-action instances have no grid position, so they are skipped.
        /// </summary>
        public override void UpdateButtonItem()
        {
            if (!IsInMultiAction)
            {
                bool isNewItem = false;
                bool changed = false;
                if (MySyncItem == null)
                {
                    MySyncItem = new Button_Fader_SynchronizerItem();
                    isNewItem = true;
                }
                else
                {
                    // Detects a change in the settings that decide pairing. When one changes, the
                    // previous companion may no longer match and is told below.
                    if (MySyncItem.SelectedCommand != settings.SelectedMidiCommand) changed = true;
                    else if (IsControlledByScript)
                    {
                        if (MyScriptConfiguredButtonRole != MySyncItem.ButtonRole) changed = true;
                    }
                    else
                    {
                        if (MySyncItem.Channel != Tools.GetInt(settings.SelectedMidiChannel)) changed = true;
                        else if (MySyncItem.MidiIn != MidiIn) changed = true;
                        else if (MySyncItem.MidiOut != MidiOut) changed = true;
                        else if (MySyncItem.Control != OnControl) changed = true;
                        else if (MySyncItem.IsSingleHorizontal != settings.FaderOrientationSingleHorizontal) changed = true;
                    }
                }

                // Looked up before the item is updated, so it is the companion from before this
                // change.
                var companion = Button_Fader_Synchronizer.GetCompanion(Connection.ContextId);
                MySyncItem.MidiIn = MidiIn;
                MySyncItem.MidiOut = MidiOut;
                MySyncItem.PaddingTop = 0;
                MySyncItem.PaddingBottom = 0;

                var theme = FaderFileController.GetItem(CurrentDesign);
                // Padding is reported only when a value is displayed. With "None", neither key
                // reserves room for text.
                if (theme != null)
                {
                    MySyncItem.PaddingTop = settings.SelectedValueDisplay == "None" ? 0 : theme.PaddingTop.Size;
                    MySyncItem.PaddingBottom = settings.SelectedValueDisplay == "None" ? 0 : theme.PaddingBottom.Size;
                }
                MySyncItem.Action = Connection.StreamDeckConnection.UUID;
                MySyncItem.SelectedCommand = settings.SelectedMidiCommand;
                MySyncItem.SelectedDesign = settings.SelectedFaderDesign;
                MySyncItem.Control = OnControl;
                MySyncItem.Channel = Channel;
                MySyncItem.Column = Column;
                MySyncItem.Row = Row;
                MySyncItem.SelectedMidiChannel_VU = Channel_VU;
                MySyncItem.SelectedMidiControl_VU = Control_VU;
                MySyncItem.SelectedCommand_VU = settings.SelectedCommand_VU;
                MySyncItem.SelectedMiddleC_VU = settings.SelectedMiddleC_VU;
                MySyncItem.SelectedVUScale = settings.SelectedVUScale;
                MySyncItem.ShowVUMeter = settings.ShowVUMeter;
                MySyncItem.DeviceID = Connection.DeviceId;
                MySyncItem.MaxValue = Tools.GetInt(settings.FaderMaxValue);
                MySyncItem.MinValue = Tools.GetInt(settings.FaderMinValue);
                MySyncItem.IsSingleHorizontal = settings.FaderOrientationSingleHorizontal;
                MySyncItem.Speed = settings.FaderSpeed;
                MySyncItem.SpeedVariable = settings.FaderSpeedVariable;
                MySyncItem.ID = Connection.ContextId;
                MySyncItem.ItemChangedCallback = NeighborsChanged;
                MySyncItem.HandleInitSync = HandleInitSync;
                MySyncItem.Handle_Color = settings.Handle_Color;
                MySyncItem.Handle_Colorize = settings.Handle_Colorize;
                MySyncItem.Handle_Shadow = settings.Handle_Shadow;
                MySyncItem.IsControlledByScript = IsControlledByScript;
                if (IsControlledByScript)
                {
                    MySyncItem.ButtonRole = MyScriptConfiguredButtonRole;
                }

                if (isNewItem)
                {
                    // A new item that attaches successfully adopts the shared settings the
                    // synchronizer has for the pair.
                    if (Button_Fader_Synchronizer.Attach(MySyncItem))
                    {
                        CopySyncDataToSettings();
                    }
                }
                else Button_Fader_Synchronizer.Update(MySyncItem);


                // The old companion recomputes its role, because it may have lost its partner.
                if (changed)
                {
                    companion?.ItemChangedCallback?.Invoke(); // Notify old companion that it has lost its companion
                }

                var role = Button_Fader_Synchronizer.WhatIsMyRole(MySyncItem, out var isVertical);

                // Under script control the Auto orientation flag is used directly as the vertical
                // flag. Otherwise the orientation comes from where the companion sits, and single
                // horizontal forces horizontal.
                if (IsControlledByScript)
                {
                    IsVertical = settings.FaderOrientationAuto;

                }
                else
                {
                    if (settings.FaderOrientationSingleHorizontal)
                    {
                        IsVertical = false;
                    }
                    else
                    {
                        IsVertical = settings.FaderOrientationAuto ? isVertical : false;
                    }
                }

                if (role != MyActiveButtonRole)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:UpdateButtonItem [{Connection.ContextId} DeviceId({Connection.DeviceId}) Row.me({Row}) Column.me({Column} changed role ({Enum.GetName(typeof(Button_Fader_SynchronizerItem.eButtonRole), MyActiveButtonRole)}=>{Enum.GetName(typeof(Button_Fader_SynchronizerItem.eButtonRole), role)} ]");
                    MyActiveButtonRole = role;
                }
            }
        }
        private bool IsHorizontal => !IsVertical;

        public CancellationTokenSource faderThreadToken;

        /// <summary>
        /// Callback from the synchronizer. During disposal the update is deferred to a thread, and
        /// the previous one is cancelled first, so a burst of detaches produces one update. A
        /// runKeyPressed value forwards a press or release from the companion. Otherwise the update
        /// runs at once.
        /// </summary>
        public void NeighborsChanged(bool calledInDispose = false, bool runScript = false, bool? runKeyPressed = null)
        {
            if (IsDisposing) return;

            if (calledInDispose)
            {
                DisposeNeighborChangedThreadToken();
                NeighborsChangedThreadToken = new();
                NeighborsChangedThread = new Thread(NeighborsChangedHandler);
                NeighborsChangedThread.Start(NeighborsChangedThreadToken.Token);
            }
            else if (runKeyPressed != null)
            {
                if (runKeyPressed == true) KeyPressed(null);
                else KeyReleased(null);
            }
            else NeighborsChanged_DoIt();
        }


        public void NeighborsChangedHandler(object token)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:NeighborsChangedHandler [{Connection.ContextId} DeviceId({Connection.DeviceId}) Row.me({Row}) Column.me({Column} handler started ]");

            CancellationToken cancellationToken = (CancellationToken)token;
            try
            {
                // Short delay so several neighbour changes during disposal settle before roles are
                // recomputed. A cancel during the wait drops this update.
                WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(50));
                if (cancellationToken.IsCancellationRequested)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:NeighborsChangedHandler [{Connection.ContextId} DeviceId({Connection.DeviceId}) Row.me({Row}) Column.me({Column} handler cancelled ]");
                return;
                }
                NeighborsChanged_DoIt();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Recomputes role and orientation and adopts the companion's shared settings when they
        /// differ. It then redraws, saves only when a copied setting needs persisting, and raises a
        /// value event only when the copy changed the value.
        /// </summary>
        public void NeighborsChanged_DoIt()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:NeighborsChanged [{Connection.ContextId} DeviceId({Connection.DeviceId}) Row.me({Row}) Column.me({Column}) start]");
            if (IsDisposing) return;

            // Serialised with the disposal path in DetachButtonItem, so the sync item cannot
            // become null partway through.
            lock (NeighborLock)
            {
                bool shouldSave = false;
                bool shouldNotify = false;

                var role = Button_Fader_Synchronizer.WhatIsMyRole(MySyncItem, out var isVertical);
                var txt = new System.Text.StringBuilder();

                // A scripted key keeps the orientation set by the script. Only keys that are not
                // scripted take it from the layout.
                if (!IsControlledByScript)
                {
                    if (IsVertical != isVertical)
                    {
                        txt.Append($"IsVertical ({isVertical} => {IsVertical}) ");
                    }
                    else txt.Append($"IsVertical ({IsVertical}) ");
                    IsVertical = isVertical;
                }
                else txt.Append($"IsVertical ({IsVertical}) ");


                if (role != MyActiveButtonRole)
                {
                    txt.Append($"MyActiveButtonRole ({MyActiveButtonRole} => {role}) ");
                    MyActiveButtonRole = role;
                }
                else txt.Append($"MyActiveButtonRole ({MyActiveButtonRole}) ");


                var companion = Button_Fader_Synchronizer.GetCompanion(MySyncItem);
                if (companion != null)
                {
                    if (!MySyncItem.HasSameSettingsAs(companion))
                    {
                        shouldSave |= MySyncItem.HasSettingsToSave(companion);

                        txt.Append("(Copying properties from companion) ");
                        MySyncItem.CopySettings(companion);
                        var oldValue = CurrentValue;
                        CopySyncDataToSettings();
                        shouldNotify = oldValue != CurrentValue;
                    }
                    else txt.Append("(Same properties as companion) ");
                }
                else txt.Append("(No companion found) ");
                


                if (shouldSave)
                {
                    saveSettingsFromChild?.Invoke();
                }

                ShowValue(true);

                if (shouldNotify) TriggerValueChangedEvent(CurrentValue);

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:NeighborsChanged [{Connection.ContextId} DeviceId({Connection.DeviceId}) Row.me({Row}) Column.me({Column}) {txt} end]");
            }
        }
       
        /// <summary>
        /// Copies the pair's shared settings into this key's settings so both halves look and move
        /// the same. The script-set upper text, icon and VU value are taken only by the key in the
        /// Upper role.
        /// </summary>
        private void CopySyncDataToSettings()
        {
            settings.SelectedFaderDesign = MySyncItem.SelectedDesign;
            settings.FaderSpeed = MySyncItem.Speed;
            settings.FaderSpeedVariable = MySyncItem.SpeedVariable;
            settings.FaderMinValue = MySyncItem.MinValue.ToString();
            settings.FaderMaxValue = MySyncItem.MaxValue.ToString();
            settings.ShowVUMeter = MySyncItem.ShowVUMeter;
            settings.SelectedCommand_VU = MySyncItem.SelectedCommand_VU;
            settings.SelectedVUScale = MySyncItem.SelectedVUScale;
            settings.SelectedVUScaleScript = MySyncItem.SelectedVUScale;
            settings.SelectedMidiControl_VU = MySyncItem.SelectedMidiControl_VU.ToString();
            settings.SelectedMidiChannel_VU = MySyncItem.SelectedMidiChannel_VU.ToString();
            settings.SelectedMiddleC_VU = MySyncItem.SelectedMiddleC_VU;
            settings.Handle_Color = MySyncItem.Handle_Color;
            settings.Handle_Colorize = MySyncItem.Handle_Colorize;
            settings.Handle_Shadow = MySyncItem.Handle_Shadow;
            settings.Background_Color = MySyncItem.Background_Color;
            settings.Background_Colorize = MySyncItem.Background_Colorize;

            if (MySyncItem.ButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Upper)
            {
                IconPath_Script = MySyncItem.IconUpper;
                Text_Script = MySyncItem.TextUpper;
                VUValue_Script = MySyncItem.VUValue;
                if (!string.IsNullOrWhiteSpace(MySyncItem.ValueDisplayUpper)) settings.SelectedValueDisplay = MySyncItem.ValueDisplayUpper;

                if (MySyncItem.IconUpperSize != null) settings.IconSize = MySyncItem.IconUpperSize.Value;
                if (MySyncItem.IconUpperPositionX != null) settings.IconPositionPadX = MySyncItem.IconUpperPositionX.Value;
                if (MySyncItem.IconUpperPositionY != null) settings.IconPositionPadY = MySyncItem.IconUpperPositionY.Value;
            }

            // Last step, so a scripted key shows the pair's shared value. For keys that are not
            // scripted, the setter ignores it.
            CurrentValue = MySyncItem.Value;
        }
        int? latest_Padding_Top = null;
        int? latest_PaddingBottom = null;

        private Thread NeighborsChangedThread = null;
        private Thread FaderThread = null;
        int lastVUPercent = 0;




        DisplayController.Button.Button_Fader_ConfigurationItem FaderConfiguration_lastused = new DisplayController.Button.Button_Fader_ConfigurationItem();
        DisplayController.Button.Button_Fader_StateItem FaderState_lastused = new DisplayController.Button.Button_Fader_StateItem();

        bool delayNextCall = false;

        private int GetFaderTotalMoveTime()
        {
            int fs = (100 - settings.FaderSpeed);
            if (!string.IsNullOrWhiteSpace(settings.FaderSpeedVariable))
            {
                var res = Script.VariableController.GetVariable(Connection.ContextId, settings.FaderSpeedVariable);
                // A speed variable overrides the setting only when it holds a non-zero int. It is
                // clamped to 0..100 first, so a value of 0 or a non-int falls back to
                // settings.FaderSpeed.
                if (res is int && (int)res != 0) fs = (100 - Tools.LimitToIntRange((int)res, 0, 100));
            }
            // Move time for a full sweep, where fs = 100 - speed. Speed 100 gives fs 0 and 250 ms.
            // Speed 50 gives fs 50 and 250 + 2125 + 625 = 3000 ms. Speed 0 gives fs 100 and 250 +
            // 8500 + 1250 = 10000 ms. The curve is quadratic, so low speeds stretch the time much
            // more than high ones.
            var milliseconds = 250 + Convert.ToInt32(0.85 * fs * fs) + Convert.ToInt32(12.5 * fs);
            return milliseconds;
        }

        #endregion

        #region Thread handling

        private void DisposeFaderThreadToken()
        {
            try
            {
                faderThreadToken?.Cancel();
                faderThreadToken?.Dispose();
            }
            catch { }
        }
        private void DisposeNeighborChangedThreadToken()
        {
            try
            {
                NeighborsChangedThreadToken?.Cancel();
            }
            catch { }
        }


        /// <summary>
        /// Runs on its own thread for as long as the key is held. Each step sends the next value,
        /// redraws, then waits stepTime or until KeyReleased cancels the token. The loop ends when
        /// the value hits the end it is moving toward.
        /// </summary>
        private void HandleFader(object token)
        {
            try
            {
                CancellationToken cancellationToken = (CancellationToken)token;

                GetMinMax(out int min, out int max);

                // Both values are overwritten by GetDelayAndStepsize below, so these initial
                // values never take effect.
                int stepSize = max;
                int stepTime = 100;

                int faderTotalMoveTime = GetFaderTotalMoveTime();

                int stepsize = 0;
                stepTime = GetDelayAndStepsize(faderTotalMoveTime, min, max, out stepsize);

                if (FaderDirectionDown) stepSize = -stepsize;
                else stepSize = stepsize;

                // Upper bound on the iterations. With stepsize of at least 1 the clamped value
                // reaches min or max long before max + 1 steps, and the return below ends the
                // loop.
                for (int i = 0; i < max + 1; i++)
                {
                    IsSending = true;
                    // The value is re-read each step rather than accumulated locally, so incoming
                    // MIDI or script changes made during the sweep are picked up.
                    int v = CurrentValue + stepSize;
                    // Clamping to the configured range keeps the last step exact even when
                    // stepsize does not divide the range.
                    if (v < min) v = min;
                    if (v > max) v = max;

                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:HandleFader [{Connection.ContextId} {LogSpec()} Value({v}) stepTime({stepTime}) stepSize({stepSize})]");

                    bool success = Send(v, true);

                    if (!success) { Connection?.ShowAlert(); }

                    // Under script control there is no MIDI state to read back. The new value is
                    // stored locally and on the sync item, the script gets the event, and the
                    // companion key is told to redraw.
                    if (IsControlledByScript)
                    {
                        CurrentValue = v;
                        MySyncItem.Value = v;
                        TriggerValueChangedEvent(v);
                        if (MyActiveButtonRole != Button_Fader_SynchronizerItem.eButtonRole.None) Button_Fader_Synchronizer.NotifyNeighbors(MySyncItem);
                    }
                    ShowValue();

                    IsSending = false;


                    // The end test depends on direction. Holding an Up key at max, or a Down key
                    // at min, still sends one clamped value and then stops.
                    if ((!FaderDirectionDown && v == max) || (FaderDirectionDown && v == min)) return;



                    // The wait doubles as the release check, so cancellation takes effect without
                    // waiting out the full step time.
                    WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(stepTime));
                    if (cancellationToken.IsCancellationRequested)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:HandleFader [{Connection.ContextId} {LogSpec()} Canceled]");
                        return;
                    }

                    // Speed is re-evaluated after each step, so a script that changes the speed
                    // variable mid-sweep changes the rate at once. Step size and the direction
                    // sign are recomputed together.
                    var ft = GetFaderTotalMoveTime();
                    if (ft != faderTotalMoveTime)
                    {
                        faderTotalMoveTime = ft;
                        stepTime = GetDelayAndStepsize(faderTotalMoveTime, min, max, out stepsize);

                        if (FaderDirectionDown) stepSize = -stepsize;
                        else stepSize = stepsize;

                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:HandleFader [{Connection.ContextId} {LogSpec()} Speed changed]");
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                if (IsSending) ShowValue();
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:HandleFader [{Connection.ContextId} {LogSpec()} Exception: {ex}]");
                if (IsSending) ShowValue();
            }
        }

        /// <summary>
        /// Splits the sweep into equal steps of at least UserSettings.MinMidiStepTime each. It
        /// returns the delay per step in ms and puts the value increment in stepsize.
        /// </summary>
        internal static int GetDelayAndStepsize(int totalMoveTime, int minValue, int maxValue, out int stepsize)
        {
            // Clamped to at least 1, so min == max or an inverted range cannot divide by zero or
            // give a negative time.
            double range = Math.Max(1, maxValue - minValue);

            var base_step_time = Convert.ToDouble(totalMoveTime) / (double)range;

            double step_time = base_step_time;
            stepsize = 1;
            // When one value per step would be faster than the MIDI minimum, values are skipped
            // instead. For example, 3000 ms over a range of 127 gives 23.6 ms per value. Stepsize
            // 2 doubles that to 47.2 ms, so the sweep keeps its total time with fewer messages.
            while (step_time < UserSettings.MinMidiStepTime)
            {
                stepsize = stepsize + 1;
                step_time = base_step_time * stepsize;
            }
            return Convert.ToInt32(step_time);
        }

        #endregion

        #region Change value action

        /// <summary>
        /// Script entry point for the value. Only the Lower key propagates it to the pair, so the
        /// Upper key never becomes the source.
        /// </summary>
        public void SetValue(int value)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:SetValue [{Connection.ContextId} {LogSpec()} Value({value.ToString()})]");
            CurrentValue = value;
            ShowValue();
            if (MySyncItem.ButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Lower)
            {
                MySyncItem.Value = value;
                Button_Fader_Synchronizer.NotifyNeighbors(MySyncItem);
            }
        }

        public void SetText(string text)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:SetText [{Connection.ContextId} {LogSpec()} Text({text})]");
            Text_Script = text;
            ShowValue();
        }

        /// <summary>
        /// VU updates arrive often, so an update that does not change the whole-number percent is
        /// dropped before any drawing or neighbour notification.
        /// </summary>
        public void SetVUValue(int value)
        {
            int vup = GetVUPercent(value);

            if (vup == lastVUPercent)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:SetVUValue [{Connection.ContextId} {LogSpec()} Ignoring  VUValue({value}), VUPercent({vup}) since it is the same as the last one]");
                return;
            }

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:SetVUValue [{Connection.ContextId} {LogSpec()} VUValue({value}), VUPercent({vup})]");
            VUValue_Script = value;
            if (MySyncItem.ButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Lower)
            {
                MySyncItem.VUValue = value;
                // The two thresholds overlap between 40 and 60. A low level redraws this key, and
                // a high level notifies the companion to redraw. A change that crosses the band
                // does both, because the old percent is checked as well, which keeps either key
                // from keeping a stale meter.
                if (vup < 60 || lastVUPercent < 60) ShowValue(); // Lite justering för att undvika oändlig loop. VU-percent, Top<=>Bottom och värde beroende på vilken grad man kollar på
                if (vup > 40 || lastVUPercent > 40) Button_Fader_Synchronizer.NotifyNeighbors(MySyncItem);

            }
            else
            {
                ShowValue();
            }
            // Stored only after a real change, so the comparison above is always against the last
            // percent that was shown.
            lastVUPercent = vup;
        }

        public void SetIcon(string _path, int? size = null, int? x = null, int? y = null)
        {
            IconPath_Script = _path;
            if (size != null)
            {
                settings.IconSize = size.Value;
            }
            if (x != null && y != null)
            {
                settings.IconPositionPadX = x.Value;
                settings.IconPositionPadY = y.Value;
            }
            ShowValue();
        }
        public void SetIconSize(int size)
        {
            settings.IconSize = size;
            ShowValue();
        }
        public void SetIconPosition(int x, int y)
        {
            settings.IconPositionPadX = x;
            settings.IconPositionPadY = y;
            ShowValue();
        }

        internal void SetSpeed(int value)
        {
            if (settings.FaderSpeed != value)
            {
                settings.FaderSpeed = value;
                UpdateButtonItem();
                saveSettingsFromChild?.Invoke();
            }
        }

        #endregion

        #region Abstract

        internal override void MessageSentEvent(Midi.Messages.IMessage message)
        {
            MessageReceivedEvent(message);
        }

        internal override void MessageReceivedEvent(Midi.Messages.IMessage message)
        {
            if (ShouldICare(message))
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:MessageReceivedEvent [{Connection.ContextId} {LogSpec()} Showing image]");
                ShowValue();
            }
        }

        internal override bool ShouldICare(Midi.Messages.IMessage message)
        {
            bool iShouldCare = false;

            GetInfoFromMessage(message, out int type, out int value);

            if (message.Channel == Channel)
            {
                if (!HasControl(settings.SelectedMidiCommand)) iShouldCare = true;
                else
                {
                    if (settings.SelectedMidiCommand == "CC2")
                    {
                        if (IsThisDualControl(message, OnControl)) iShouldCare = true;
                    }
                    else
                    {
                        if (type == OnControl) iShouldCare = true;
                    }
                }
            }

            if (Enabled_VU && !iShouldCare && message.Channel == Channel_VU)
            {
                if (!HasControl(settings.SelectedCommand_VU)) iShouldCare = true;
                else
                {
                    if (settings.SelectedCommand_VU == "CC2")
                    {
                        if (IsThisDualControl(message, Control_VU)) iShouldCare = true;
                    }
                    else if (type == Control_VU) iShouldCare = true;
                }
            }
            if (Enabled_SE && !iShouldCare && message.Channel == Channel_SE)
            {
                if (!HasControl(settings.SelectedCommand_SE)) iShouldCare = true;
                else
                {
                    if (settings.SelectedCommand_SE == "CC2")
                    {
                        if (IsThisDualControl(message, Control_SE)) iShouldCare = true;
                    }
                    else if (type == Control_SE) iShouldCare = true;
                }
            }
            return iShouldCare;
        }

        /// <summary>
        /// Renders the key. When the theme has no font file for this half, the text is drawn with
        /// the default font (or the editor's title font once it has arrived).
        /// </summary>
        public override void ShowValue(bool forceDisplay = false, bool calledInConstructor = false)
        {
            var fsi = GetFaderState();
            var fci = GetFaderConfiguration();

            // The renderer is created lazily on first draw and reused afterwards.
            if (myFader == null) myFader = new Button_Fader(Connection.ContextId, ButtonPosition);
            myFader?.Show(fci, fsi, imageThrottler, false, delayNextCall || calledInConstructor);
        }

        /// <summary>
        /// Builds the render settings from the theme plus per-key overrides. On an exception, the
        /// partly filled object is returned, so the key still draws with defaults.
        /// </summary>
        private Button_Fader_ConfigurationItem GetFaderConfiguration()
        {
            Button_Fader_ConfigurationItem fci = new();
            try
            {
                var theme = FaderFileController.GetItem(CurrentDesign);
                if (theme != null)
                {
                    fci.BackgroundImage = theme.BackgroundImage_Button;
                    fci.HandleImage = theme.HandleImage;
                    fci.HandleBarImage = theme.HandleBarImage;
                    fci.HandleImageVisualCenter = theme.HandleImageVisualCenter;
                    fci.VUImage = theme.VUImage_Button;
                    fci.VUImage_Front = theme.VUImage_ButtonFront;
                    fci.Handle_Colorize = settings.Handle_Colorize;
                    fci.Handle_Color = ImageCacheController2.ImageController.GetColorFromRGBA(settings.Handle_Color);
                    fci.Show_Handle_Shadow = settings.Handle_Shadow;
                    fci.HandleShadow = theme.HandleShadow;
                    fci.Background_Colorize = settings.Background_Colorize;
                    fci.Background_Color = ImageCacheController2.ImageController.GetColorFromRGBA(settings.Background_Color);
                    fci.Padding_Colorize = settings.Padding_Colorize;
                    fci.Padding_Color = settings.Padding_Color;

                    var companion = Button_Fader_Synchronizer.GetCompanion(Row, Column, Connection.DeviceId);

                    // Copied with a record 'with', so per-key size and colour changes below do not
                    // alter the shared theme.
                    fci.PaddingTop = theme.PaddingTop with { };
                    fci.PaddingBottom = theme.PaddingBottom with { };

                    if (settings.Padding_Colorize) { fci.PaddingTop.BackgroundColor = settings.Padding_Color; fci.PaddingBottom.BackgroundColor = settings.Padding_Color; }

                    fontManager.UpdateFontParameters(Connection.ContextId, theme, MyActiveButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Upper);
                    
                    var fontparams = fontManager.GetFontParameters();

                    if (MyActiveButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Upper)
                    {
                        fci.FaderButtonType = Button_Fader_ConfigurationItem.eFaderButtonType.Upper;

                        // The Upper key shows text at its top only in vertical mode with a value
                        // display. In vertical mode its bottom padding matches the companion's, so
                        // the two halves line up.
                        if (settings.SelectedValueDisplay == "None" || IsHorizontal) fci.PaddingTop.Size = 0;

                        if (IsVertical) // Upper button in a vertical configuration
                        {
                            fci.PaddingBottom.Size = companion?.PaddingBottom ?? 0;
                        }
                        else // Upper button in a horizontal configuration, company is the button below TO THE RIGHT
                        {
                            // Side by side, both keys use the larger bottom padding of the two, so
                            // their tracks end at the same height.
                            fci.PaddingBottom.Size = Math.Max(companion?.PaddingBottom ?? 0, settings.SelectedValueDisplay == "None" ? 0 : theme.PaddingBottom.Size);
                        }

                        if (fontManager.UseCustomFontSize)
                        {
                            fci.PaddingTop.TextMinSize = Convert.ToInt32(fontparams.FontSize);
                            fci.PaddingTop.TextMaxSize = Convert.ToInt32(fontparams.FontSize);
                        }
                    }
                    else if (MyActiveButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Lower)
                    {
                        fci.FaderButtonType = Button_Fader_ConfigurationItem.eFaderButtonType.Lower;

                        // The Lower key takes its top padding from the companion only when stacked
                        // vertically. Side by side, it has none.
                        fci.PaddingTop.Size = IsVertical ? (companion?.PaddingTop ?? 0) : 0;
                        if (IsVertical)
                        {
                            if (settings.SelectedValueDisplay == "None") fci.PaddingBottom.Size = 0;
                        }
                        else
                        {
                            fci.PaddingBottom.Size = Math.Max(companion?.PaddingBottom ?? 0, settings.SelectedValueDisplay == "None" ? 0 : theme.PaddingBottom.Size);
                        }

                        if (fontManager.UseCustomFontSize)
                        {
                            fci.PaddingBottom.TextMinSize = Convert.ToInt32(fontparams.FontSize);
                            fci.PaddingBottom.TextMaxSize = Convert.ToInt32(fontparams.FontSize);
                        }
                    }
                    else
                    {
                        // An unpaired key has no top padding and keeps bottom room for the value
                        // only when a value display is selected.
                        fci.FaderButtonType = Button_Fader_ConfigurationItem.eFaderButtonType.Single;
                        fci.PaddingTop.Size = 0;
                        fci.PaddingBottom.Size = settings.SelectedValueDisplay == "None" ? 0 : theme.PaddingBottom.Size;
                        if (fontManager.UseCustomFontSize)
                        {
                            fci.PaddingBottom.TextMinSize = Convert.ToInt32(fontparams.FontSize);
                            fci.PaddingBottom.TextMaxSize = Convert.ToInt32(fontparams.FontSize);
                        }
                    }

                    fci.IsVertical = IsVertical;
                    fci.PaddingTop.TextFont = fontparams.FontName;
                    fci.PaddingTop.TextColor = fontparams.FontColor.ToString();
                    fci.PaddingTop.FontStyle = fontparams.FontStyle;
                    if (settings.UseCustomTextPosition)
                    {
                        if (settings.ValuePosition0) fci.PaddingTop.HorizontalAlignment = SkiaSharp.SKTextAlign.Left;
                        if (settings.ValuePosition1) fci.PaddingTop.HorizontalAlignment = SkiaSharp.SKTextAlign.Center;
                        if (settings.ValuePosition2) fci.PaddingTop.HorizontalAlignment = SkiaSharp.SKTextAlign.Right;
                    }
                    fci.PaddingBottom.TextFont = fontparams.FontName;
                    fci.PaddingBottom.TextColor = fontparams.FontColor.ToString();
                    fci.PaddingBottom.FontStyle = fontparams.FontStyle;
                    if (settings.UseCustomTextPosition)
                    {
                        if (settings.ValuePosition0) fci.PaddingBottom.HorizontalAlignment = SkiaSharp.SKTextAlign.Left;
                        if (settings.ValuePosition1) fci.PaddingBottom.HorizontalAlignment = SkiaSharp.SKTextAlign.Center;
                        if (settings.ValuePosition2) fci.PaddingBottom.HorizontalAlignment = SkiaSharp.SKTextAlign.Right;
                    }

                    fci.TextColor = theme.TextColor;
                    fci.TextColorOnVU = theme.TextColorOnVU;
                    fci.TextFont = theme.TextFont;
                    fci.TextSize = theme.TextSize;
                    fci.Texts = theme.Texts.ToList();

                    if (IsControlledByScript)
                    {
                        fci.OnIconPath = IconPath_Script;
                        fci.OffIconPath = string.Empty;
                    }
                    else
                    {
                        fci.OnIconPath = settings.ShowOnIcon ? settings.OnIconPath : string.Empty;
                        fci.OffIconPath = settings.ShowOffIcon ? settings.OffIconPath : string.Empty;
                    }
                    fci.IconPositionX = GetXPosFromPadTo144();
                    fci.IconPositionY = GetYPosFromPadTo144();
                    fci.IconSize = settings.IconSize;
                }
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:GetFaderConfiguration [{Connection.ContextId} Exception: ({ex}) ]");
            }
            return fci;
        }

        /// <summary>
        /// Converts the stored pad offset (-72..72, centre 0) to the left edge of the icon in the
        /// 144-pixel key image. The offset is scaled so the whole icon stays inside the key. With
        /// size 40: pad 0 gives 72 - 20 = 52, which centres it. Pad 72 gives p = 100 and p2 = -20,
        /// so 72 + 72 - 20 - 20 = 104 = 144 - 40, the right edge.
        /// </summary>
        private int GetXPosFromPadTo144()
        {
            decimal p = 100 * settings.IconPositionPadX / (decimal)72;
            decimal p2 = -p * (settings.IconSize / (decimal)2) / (decimal)100; // Correct image position because the positional point is in the middle of the image
            decimal val = 72 + settings.IconPositionPadX + p2 - settings.IconSize / (decimal)2;
            return Convert.ToInt32(Math.Round(val));
        }

        /// <summary>
        /// Same mapping as X but with the axis flipped, so a positive pad moves the icon up. With
        /// size 40, pad 72 gives 144 - (72 + 72 - 20) - 20 = 0, the top edge.
        /// </summary>
        private int GetYPosFromPadTo144()
        {
            decimal p = 100 * settings.IconPositionPadY / (decimal)72;
            decimal p2 = -p * (settings.IconSize / (decimal)2) / (decimal)100; // Correct image position because the positional point is in the middle of the image
            decimal val = 144 - (72 + settings.IconPositionPadY + p2) - settings.IconSize / (decimal)2;
            return Convert.ToInt32(Math.Round(val));
        }

        /// <summary>
        /// Inverse of GetXPosFromPadTo144, from a left edge in pixels back to a pad offset. With
        /// size 40, position 104 gives 104 * 144 / 104 - 72 = 72. The divisor is floored at 1, so
        /// an icon of 144 pixels or larger does not divide by zero.
        /// </summary>
        private int GetXPosFrom144ToPad(int iconPosition, int? size = null)
        {
            int size2 = size ?? settings.IconSize;
            double v = Math.Max(144 - size2, 1);
            var val = iconPosition * 144.0 / v - 72.0;
            // Truncates toward zero on both sides, so small offsets round to 0 rather than
            // drifting away from centre.
            return val < 0 ? (int)Math.Ceiling(val) : (int)Math.Floor(val);
        }

        private int GetYPosFrom144ToPad(int iconPosition, int? size = null)
        {
            int size2 = size ?? settings.IconSize;
            double v = Math.Max(144 - size2, 1);
            // The Y inverse measures from the bottom edge of the icon, matching the flipped axis
            // in GetYPosFromPadTo144.
            var val = ((144.0 - iconPosition - size2)) * 144.0 / v - 72.0;
            return val < 0 ? (int)Math.Ceiling(val) : (int)Math.Floor(val);
        }

        /// <summary>
        /// Gathers what to draw. A scripted key uses its local value, text and VU. Otherwise the
        /// values are read from the MIDI state on the configured main, VU and secondary messages.
        /// </summary>
        private Button_Fader_StateItem GetFaderState()
        {
            Button_Fader_StateItem fsi = new()
            {
            };
            if (IsControlledByScript)
            {
                fsi.Value = CurrentValue;
                fsi.PositionPercent = Convert.ToInt32(Tools.GetPositionPercent(fsi.Value, Tools.GetInt(settings.FaderMinValue), Tools.GetInt(settings.FaderMaxValue)));
                if (settings.SelectedValueDisplay == "Script")
                    fsi.ValueText = Text_Script;
                else fsi.ValueText = GetValueText(fsi.Value, fsi.PositionPercent);
                fsi.VUValue = VUValue_Script;
                fsi.VUPercent = GetVUPercent(fsi.VUValue);
                // Scripted keys always draw the secondary status as on.
                fsi.SEState = true;
            }
            else
            {
                var state = midiConnection?.GetState(GetBaseMessage(settings.SelectedMidiCommand), Tools.GetInt(settings.FaderMinValue), Tools.GetInt(settings.FaderMaxValue), true);
                if (state != null)
                {
                    fsi.Value = Tools.LimitToIntRange(state.Message.Value, Tools.GetInt(settings.FaderMinValue), Tools.GetInt(settings.FaderMaxValue));
                    fsi.PositionPercent = Tools.GetPositionPercent(fsi.Value, Tools.GetInt(settings.FaderMinValue), Tools.GetInt(settings.FaderMaxValue));
                }
                else
                {
                    fsi.Value = 0;
                    fsi.PositionPercent = 0;
                }
                fsi.ValueText = GetValueText(fsi.Value, fsi.PositionPercent);

                if (Enabled_VU)
                {
                    state = midiConnection?.GetState(GetBaseMessage(settings.SelectedCommand_VU, true, false, Control_VU, Channel_VU), 0, 127, true);
                    if (state != null)
                    {
                        fsi.Value = Tools.LimitToIntRange(state.Message.Value, 0, 127);
                        fsi.VUValue = state.Message.Value;
                        fsi.VUPercent = GetVUPercent(fsi.VUValue);
                    }
                }

                if (Enabled_SE)
                {
                    state = midiConnection?.GetState(GetBaseMessage(settings.SelectedCommand_SE, false, true, Control_SE, Channel_SE), 0, MaxValue(settings.SelectedCommand_SE), true);
                    if (state != null)
                    {
                        // "0" means on at or above the on value. "1" means on only at exactly the
                        // on value. "2" latches: the on value switches it on, only the exact off
                        // value switches it off, and any other value keeps the previous state.
                        switch (settings.SelectedActionWhenReceived_SE)
                        {
                            case "0": // Higher to be on
                                fsi.SEState = state.Message.Value >= OnValue_SE;
                                break;
                            case "1": // Equal to be on
                                fsi.SEState = state.Message.Value == OnValue_SE; 
                                break;
                            case "2": // On first, then exact off later 
                                if (state.Message.Value == OnValue_SE)
                                {
                                    fsi.SEState = true; // Always go on
                                }
                                else
                                {
                                    if (state.Message.Value == OffValue_SE) fsi.SEState = false; // Exact off only goes off
                                    else fsi.SEState = previousSEState;
                                }
                                break;
                        }
                    }
                    else
                    {
                        fsi.SEState = false;
                    }
                }
                else fsi.SEState = null;

                previousSEState = fsi.SEState;
            }

            return fsi;
        }
        bool? previousSEState = null;

        /// <summary>
        /// Maps a raw VU value to 0..100. The selected dB curve is used when there is one;
        /// otherwise the mapping is linear.
        /// </summary>
        private int GetVUPercent(int midiValue)
        {
            var curve = dbCurveController.GetCurve(settings.SelectedVUScale);
            if (curve != null)
            {
                // High-range commands are scaled down to 7 bits by integer division, so 16383 /
                // 128 = 127. The curve always receives a value in 0..127.
                var percent = curve.GetVUValue(Tools.LimitTo127Range(IsHighRange(settings.SelectedCommand_VU) ? midiValue / 128 : midiValue));
                if (percent != null) return Convert.ToInt32(percent);
            }

            // Linear fallback, for example 64 gives 6400 / 127 = 50.4, which becomes 50.
            return Convert.ToInt32(100.0f * (IsHighRange(settings.SelectedCommand_VU) ? midiValue / 128 : midiValue) / 127.0f);
        }

        private void GetMinMax(out int min, out int max)
        {
            min = Tools.GetInt(settings.FaderMinValue);
            max = Tools.GetInt(settings.FaderMaxValue);
        }

        #endregion

        #region Scripting

        /// <summary>
        /// Only the Lower key of a pair runs the script. An Upper key detaches, so the pair never
        /// runs the script twice.
        /// </summary>
        internal override void AttachToScriptEvents(AttachFileFromChild _attachFileFromChild, ScriptMessageChangedFromChild _scriptMessageChangedFromChild, bool isJavascript)
        {
            if (MyActiveButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Upper)
                DetachFromScriptEvents(); // Only the Lower sibling can talk to the scripts
            else
                base.AttachToScriptEvents(_attachFileFromChild, _scriptMessageChangedFromChild, isJavascript);
        }

        /// <summary>
        /// Flags are set instead of acting at once. The caller applies redraw, sync and save after
        /// the script command completes.
        /// </summary>
        internal override void ScriptEngine_ShowDesignEvent(string path)
        {
            var s = Tools.ReplaceKnownPaths(ResolveName(path), true);
            if (CurrentDesign != s)
            {
                CurrentDesign = s;
                attachFaderFileFromChild?.Invoke();
                showAfterCommand = true;
                updateButtonItemAfterCommand = true;
                saveAfterCommand = true;
            }
        }

        internal override void ScriptEngine_ShowValueDisplayEvent(string selectedValue, bool pressedOrUpper)
        {
            if (string.IsNullOrWhiteSpace(selectedValue)) return;

            // Without pressedOrUpper the display of this key changes. With it, a Lower key stores
            // the choice for its Upper companion on the sync item.
            if (!pressedOrUpper)
            {
                var internalName = settings.ValueDisplay.FirstOrDefault(x => x.Name == selectedValue.Trim())?.InternalName;
                if (!string.IsNullOrWhiteSpace(internalName) && settings.SelectedValueDisplay != internalName)
                {
                    settings.SelectedValueDisplay = internalName;
                    showAfterCommand = true;
                    updateButtonItemAfterCommand = true;
                    saveAfterCommand = true;
                }
            }
            else
            {
                if (MyActiveButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Lower)
                {
                    var iName = settings.ValueDisplay.FirstOrDefault(x => x.Name == selectedValue.Trim())?.InternalName;
                    MySyncItem.ValueDisplayUpper = iName;
                    syncAfterCommand = true;
                }
            }
        }

        private string ResolveName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return name;

            var path = FaderFileController.GetItemPath(name);
            if (string.IsNullOrWhiteSpace(path)) return name;

            return path;
        }

        internal override void ScriptEngine_SetVUScaleEvent(string selectedValue)
        {

            var iName = settings.VUScaleScript.FirstOrDefault(x => x.Name == selectedValue.Trim())?.InternalName;
            if (!string.IsNullOrWhiteSpace(iName) && settings.SelectedVUScaleScript != iName)
            {
                settings.SelectedVUScale = iName;
                settings.SelectedVUScaleScript = iName;
                showAfterCommand = true;
                updateButtonItemAfterCommand = true;
                saveAfterCommand = true;
            }
        }

        internal override void ScriptEngine_SetSpeedEvent(int value)
        {
            if (settings.FaderSpeed != value)
            {
                settings.FaderSpeed = value;
                updateButtonItemAfterCommand = true;
                saveAfterCommand = true;
            }
        }

        internal override void ScriptEngine_ShowValueEvent(int? value, string text, bool isSecondary)
        {
            if (value != null) SetValue(value.Value);
            if (text != null) SetText(text);
        }

        internal override void ScriptEngine_ShowVUEvent(int? value, string text)
        {
            if (value != null)  SetVUValue(value.Value);
        }

        /// <summary>
        /// Only persisted here. A new range takes effect on the next read of the settings, for
        /// example at the start of the next ramp.
        /// </summary>
        internal override void ScriptEngine_SetMinMaxEvent(int? min, int? max, int? step, string algorithm, bool isForWhilePressed)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:SetMinMax [{Connection.ContextId} {LogSpec()} Min({min}), Max({max})]");
            if (min != null) settings.FaderMinValue = min.Value.ToString();
            if (max != null) settings.FaderMaxValue = max.Value.ToString();
            saveAfterCommand = true;
        }

        /// <summary>
        /// Upper icons can only be set through the Lower key and travel through the sync item.
        /// Pixel positions are converted to pad offsets using the size last set for that half.
        /// </summary>
        internal override void ScriptEngine_ShowIconEvent(ActionReturn result)
        {
            var p = Tools.ReplaceKnownPaths(result.Path, true);
            if (result.IsUpper)
            {
                if (MyActiveButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Lower)
                {
                    if (result.SetSize)
                    {
                        MySyncItem.IconUpperSize = result.Size;
                        IconUpperSize = result.Size;
                    }
                    if (result.SetPosition)
                    {
                        var posX = GetXPosFrom144ToPad(result.X, IconUpperSize);
                        var posY = GetYPosFrom144ToPad(result.Y, IconUpperSize);
                        MySyncItem.IconUpperPositionX = posX;
                        MySyncItem.IconUpperPositionY = posY;
                    }
                    MySyncItem.IconUpper = p;
                    syncAfterCommand = true;
                }
            }
            else
            {
                int posX = 0;
                int posY = 0;

                if (result.SetSize)
                {
                    IconSize = result.Size;
                }
                if (result.SetPosition)
                {
                    posX = GetXPosFrom144ToPad(result.X, IconSize);
                    posY = GetYPosFrom144ToPad(result.Y, IconSize);
                }

                SetIcon(p, result.SetSize ? result.Size : null, result.SetPosition ? posX : null, result.SetPosition ? posY : null);
            }
            saveAfterCommand = true;
        }

        internal override void ScriptEngine_SetIconSizeEvent(int size, bool isUpper = false)
        {
            if (isUpper)
            {
                if (MyActiveButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Lower)
                {
                    MySyncItem.IconUpperSize = size;
                    IconUpperSize = size;
                    syncAfterCommand = true;
                }
            }
            else
            {
                IconSize = size;
                SetIconSize(size);
            }
            saveAfterCommand = true;
        }

        /// <summary>
        /// Positions are converted with the size last set by a script for that half, which is 0
        /// until a size has been set.
        /// </summary>
        internal override void ScriptEngine_SetIconPositionEvent(int x, int y, bool isUpper = false)
        {
            var posX = GetXPosFrom144ToPad(x, isUpper ? IconUpperSize : IconSize);
            var posY = GetYPosFrom144ToPad(y, isUpper ? IconUpperSize : IconSize);

            if (isUpper)
            {
                if (MyActiveButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Lower)
                {
                    MySyncItem.IconUpperPositionX = posX;
                    MySyncItem.IconUpperPositionY = posY;
                    syncAfterCommand = true;
                }
            }
            else
            {
                SetIconPosition(posX, posY);
            }
            saveAfterCommand = true;
        }

        internal override void ScriptEngine_ShowImageEvent(string path)
        {
            SetImage(path);
        }

        internal override void ScriptEngine_SetStateEvent(uint state)
        {
            stateThrottler?.SetState(state == 1, false);
        }

        internal override void ScriptEngine_ShowTitleEvent(string title, bool isUpper = false)
        {
            if (isUpper)
            {
                if (MyActiveButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Lower)
                {
                    MySyncItem.TextUpper = title;
                    syncAfterCommand = true;
                }
            }
            else
            {
                Text_Script = title;
                showAfterCommand = true;
            }
        }

        internal override void NotifyNeighbors()
        {
            Button_Fader_Synchronizer.NotifyNeighbors(MySyncItem);                
        }

        #endregion

        private string LogSpec()
        {
            return $"OutPort({settings.SelectedMidiOutPort}) InPort({settings.SelectedMidiInPort}) Row({Row}) Column({Column})";
        }

        /// <summary>
        /// Order matters: pending neighbour updates are cancelled before leaving the synchronizer,
        /// so the companion is notified after this key is marked as disposing. The ramp thread is
        /// then stopped before the fonts it draws with are disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DisposeNeighborChangedThreadToken();

                    DetachButtonItem(true);

                    DisposeFaderThreadToken();

                    fontManager?.Dispose();

                    base.Dispose(disposing);
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Button_C_Fader:Dispose [" + Connection.ContextId + " Disposed]");
                }

                disposedValue = true;
            }
        }
        #endregion
    }
}
