using StreamDeck_Midi.Script.ActionsV2;
using Midi;
using Midi.Messages;
using BarRaider.SdTools;
using StreamDeck_Midi.Script.EventsV2;

namespace StreamDeck_Midi.Script.Commands
{
    /// <summary>
    /// A script command: its events decide whether it runs, and CommandLock makes its actions run
    /// one at a time.
    /// </summary>
    internal class Command : IDisposable
    {
        public bool BPMReferenced
        {
            get
            {
                foreach (Script_Action action in Actions)
                {
                    if (action.BPMReferenced(action.ValueText))
                        return true;
                }
                return false;
            }
        }

        public string OriginalString { get; set; }
        public List<IEvent> Events { get; set; } = new List<IEvent>();

        /// <summary>
        /// Init and init-plus differ only by the IsInitPlus flag on events of the same type.
        /// </summary>
        public bool HasInitEvent { get { return Events.Any(x => x.EventType == eEvent_Type.Init && x.IsInitPlus == false); } }
        public bool HasInitPlusEvent { get { return Events.Any(x => x.EventType == eEvent_Type.Init && x.IsInitPlus == true); } }
        public bool IsMultiEvent { get { return Events.Count > 1; } }
        public bool HasPressEvent { get { return Events.Any(x => x.EventType == eEvent_Type.Press); } }
        public bool HasReleaseEvent { get { return Events.Any(x => x.EventType == eEvent_Type.Release); } }
        public bool HasTimeCodeEvent { get { return Events.Any(x => x.EventType == eEvent_Type.TimeCode); } }
        public bool HasTimerEvent { get { return Events.Any(x => x.EventType == eEvent_Type.Timer); } }
        public bool HasSysexEvent { get { return Events.Any(x => x.EventType == eEvent_Type.Sysex); } }
        public bool HasSingleTriggerEvent { get { return Events.Any(x => x.IsSingleTriggerEvent); } }

        public string ID { get; private set; }
        public List<IAction> Actions { get; set; } = new List<IAction>();
        public List<string> ReferencedVariables { get; set; } = new List<string>();
        /// <summary>
        /// CommandLock serialises runs of this command. The Dispose method releases it.
        /// </summary>
        public QueuedLock CommandLock = new QueuedLock();
        private object enterExitLock = new object();
        #region Constructor

        public Command()
        {
            ID = Guid.NewGuid().ToString("N").ToUpper();
        }
        #endregion

        internal bool AreAllEventsFulfilled(string ContextID, Midi.Connection midiConnection, Script_Event triggerEvent, IMessage message = null,bool keyIsPressed = false, bool? dialIsRotated = null, uint? state = null, int? previousValue = null, int? value = null)
        {
            bool res;
            // A command with a single-trigger event, such as a timer, runs only when such an event
            // is the trigger. This stops other triggers from firing it again on every frame while
            // the timer holds its value. The cast assumes triggerEvent is an IEvent. A null
            // trigger would throw here.
            if(HasSingleTriggerEvent && !(triggerEvent as IEvent).IsSingleTriggerEvent)
            {
                string singleTriggerType = Enum.GetName(typeof(eEvent_Type), Events.FirstOrDefault((x) => x.IsSingleTriggerEvent)?.EventType)?.ToLower();
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Command:AreAllEventsFulfilled [{ContextID}:{ID} Command [{OriginalString}] not executed since it must be triggered by a ({singleTriggerType}) event, and the triggering event is ({triggerEvent.OriginalString})]");
                res = false;
            }
            else
            {
                foreach (IEvent ev in Events)
                {
                    // The triggering event is already known to match, so it is skipped by
                    // reference rather than checked again.
                    if (ev == (IEvent)triggerEvent) continue;
                    // The order of the type checks matters. vpotEvent derives from IButtonEvent,
                    // so it must be tested before the IButtonEvent branch, or it would get the
                    // button check instead.
                    if (ev is IMidiEvent)
                    {
                        // With a single-trigger event present, a transition event cannot see its
                        // change during that trigger, so it is skipped instead of failing the
                        // command.
                        if (HasSingleTriggerEvent && ((ev as IMidiEvent).EventData?.IsTransitionEvent ?? false))
                        {
                            continue;
                        }
                        if (!(ev as IMidiEvent).IsFulfilled(ContextID, midiConnection.MidiIn, midiConnection.MidiOut))
                        {
                            return false;
                        }
                    }
                    else
                        if (ev is faderEvent)
                    {
                        if (!(ev as faderEvent).IsFulfilled(ContextID))
                        {
                            return false;
                        }
                    }
                    else
                        if (ev is vpotEvent)
                    {
                        if (!(ev as vpotEvent).IsFulfilled(ContextID))
                        {
                            return false;
                        }
                    }
                    else
                        if (ev is IButtonEvent)
                    {
                        // Button, dial and time events are skipped when an init event is present,
                        // because no key or time state exists at initialisation.
                        if (HasInitEvent)
                        {
                            continue;
                        }
                        if (!(ev as IButtonEvent).IsFulfilled(ContextID, keyIsPressed, dialIsRotated, state))
                        {
                            return false;
                        }
                    }
                    else
                        if (ev is IDialEvent)
                    {
                        if (HasInitEvent)
                        {
                            continue;
                        }
                        // The dial check passes fixed values: no rotation and -1 for the previous
                        // and current values.
                        if (!(ev as IDialEvent).IsFulfilled(ContextID, keyIsPressed, 0, -1, -1))
                        {
                            return false;
                        }
                    }
                    else
                        if (ev is timeEvent)
                    {
                        if (HasInitEvent)
                        {
                            continue;
                        }
                        if (!(ev as timeEvent).IsFulfilled(ContextID))
                        {
                            return false;
                        }
                    }
                    else
                        if (ev is initEvent)
                    {
                        continue;
                    }
                    else
                        if (ev is initplusEvent)
                    {
                        continue;
                    }
                    else
                        if (ev is variableEvent)
                    {
                        if (HasSingleTriggerEvent && ((ev as variableEvent).EventData?.IsTransitionEvent ?? false))
                        {
                            continue;
                        }
                        if (!(ev as variableEvent).IsFulfilled(ContextID))
                        {
                            return false;
                        }
                    }
                    else
                        if (ev is timerEvent)
                    {
                        if (!(ev as timerEvent).IsFulfilled(ContextID))
                        {
                            return false;
                        }
                    }
                    else
                        if (ev is stateEvent)
                    {
                        if (!(ev as stateEvent).IsFulfilled(ContextID,state))
                        {
                            return false;
                        }
                    }
                    else
                        if (ev is selectedfromlistEvent)
                    {
                        if (!(ev as selectedfromlistEvent).IsFulfilled(ContextID))
                        {
                            return false;
                        }
                    }
                }
                // Every remaining event is met, or is of a type with no branch above. Event types
                // without a branch never block the command.
                res = true;
            }
            return res;
        }


        public bool LockCommand(string contextId)
        {
            // Enter blocks until the lock is granted or the wait times out. On timeout the run is
            // skipped, so a stuck command cannot block later triggers. Release must be called only
            // after a true result.
            if (!CommandLock.Enter().Result)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"Command:LockCommand [{contextId}:{ID} Command lock timeout, method ignored to break possible lockup]");
                return false;
            }
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Command:LockCommand [{contextId}:{ID} Command locked]");
            return true;
        }

        public void ReleaseCommand(string contextId)
        {
            // Exit is called unconditionally. Callers must pair it only with a successful
            // LockCommand.
            CommandLock.Exit();
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Command:ReleaseCommand [{contextId}:{ID} Command released]");
        }

        public override string ToString()
        {
            return OriginalString;
        }

        private bool disposedValue;
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls a no-op, so the lock is disposed once.
            if (!disposedValue)
            {
                if (disposing)
                {
                    CommandLock.Dispose();
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
