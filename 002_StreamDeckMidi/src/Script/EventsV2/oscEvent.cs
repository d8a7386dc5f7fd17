using BarRaider.SdTools;
using Rug.Osc.Core;
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Network control event: matches the message address against a pattern and up to five argument
    /// characteristics, and exposes the last triggering message as script variables.
    /// </summary>
    class oscEvent : IEvent
    {
        #region Members

        // Maximum number of optional argument characteristics
        private const int MaxOptionalArguments = 5;

        // Optional argument characteristics
        private readonly List<Event_characteristics> optionalArgumentCharacteristics = new List<Event_characteristics>();

        // Address and message of the most recently triggering message (used for the built-in variables)
        private string triggerAddress = string.Empty;
        /// <summary>
        /// Set only when a message matches, so the variables always describe the last message that
        /// actually triggered, not the last one received.
        /// </summary>
        private OscMessage triggerMessage = null;

        #endregion

        #region Virtual Functions

        /// <summary>
        /// Always false: this event has no stored state to check and only reacts to incoming
        /// messages.
        /// </summary>
        public bool IsFulfilled(string ContextId)
        {
            return false;
        }

        public bool WillTriggerCommand(string ContextId, string address, OscMessage message)
        {
            // A null address is compared as an empty string.
            bool matched = Are_Characteristics_Fulfilled(Characteristics_Value, null, address ?? string.Empty, false, true);

            if (matched)
            {
                for (int i = 0; matched && i < optionalArgumentCharacteristics.Count; i++)
                {
                    // An argument the message does not carry is compared as an empty string, so a
                    // characteristic that accepts empty also matches shorter messages.
                    object argument = (message != null && message.Count > i) ? message[i] : string.Empty;
                    matched = Are_Characteristics_Fulfilled(optionalArgumentCharacteristics[i], null, argument, false, true);
                    if (!matched)
                        break;
                }
            }

            if (matched)
            {
                // Stored only on a full match; a failed match leaves the previous trigger data
                // untouched.
                triggerAddress = address ?? string.Empty;
                triggerMessage = message;
            }

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
            {
                if (matched)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"oscEvent:WillTriggerCommand [{LogText} Triggered address=({address})]");
                else
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"oscEvent:WillTriggerCommand [{LogText} Not triggered address=({address}), pattern=({OriginalString})]");
            }

            return matched;
        }

        #endregion

        /// <summary>
        /// Parses "prefix:address[,arg1..arg5]". Any invalid part stops parsing at once.
        /// </summary>
        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            string[] split = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length != 2)
            {
                EventTools.Log(LogText, messages, "oscEvent:Parse", $"Wrong number of parameters in event {{{eventString}}}");
                return false;
            }

            EventType = eEvent_Type.Osc;
            OriginalString = eventString;
            // Cleared before anything else is parsed, so a second Parse call does not add to the
            // arguments of the first.
            optionalArgumentCharacteristics.Clear();

            // The event contains the address pattern, followed by optional argument characteristics, separated by ','
            string[] parameters = split[1].Split(",".ToCharArray(), StringSplitOptions.None);
            // At most the address plus MaxOptionalArguments parts, i.e. 6 comma-separated parts.
            if (parameters.Length < 1 || parameters.Length > MaxOptionalArguments + 1)
            {
                EventTools.Log(LogText, messages, "oscEvent:Parse", $"Wrong number of parameters in event {{{eventString}}}");
                return false;
            }

            // The address pattern
            Characteristics_Value = Validate_Characteristics(parameters[0].Trim(), 1, false, false, false);
            if (!string.IsNullOrEmpty(Characteristics_Value.message))
            {
                messages.Add("Event " + eventString + " " + Characteristics_Value.message);
                return false;
            }

            // Optional argument characteristics
            for (int i = 1; i < parameters.Length; i++)
            {
                // Argument characteristics get their own validation flags, different from the ones
                // used for the address pattern.
                Event_characteristics argumentCharacteristics = Validate_Characteristics(parameters[i].Trim(), 1, false, true, false);
                if (!string.IsNullOrEmpty(argumentCharacteristics.message))
                {
                    messages.Add("Event " + eventString + " " + argumentCharacteristics.message);
                    return false;
                }

                optionalArgumentCharacteristics.Add(argumentCharacteristics);
            }

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"oscEvent:Parse [{LogText} Found event ({OriginalString})]");

            return true;
        }

        public void SetBuiltinVariables(string ContextId)
        {
            // With no triggering message yet, the count is 0 and every argument variable is set
            // empty.
            int argumentCount = triggerMessage?.Count ?? 0;

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"oscEvent:SetBuiltinVariables [{LogText} address=({triggerAddress}), argCount=({argumentCount})]");

            VariableController.AddReferenceVariable(CommandID, "e_oscaddress", triggerAddress);
            VariableController.AddReferenceVariable(CommandID, "e_oscargcount", argumentCount);

            // At most MaxOptionalArguments arguments are exposed, while e_oscargcount still
            // reports the full count: a 7-argument message gives count 7 but only arguments 1..5.
            for (int i = 0; i < Math.Min(argumentCount, MaxOptionalArguments); i++)
            {
                // Safe to index here, since the loop only runs when triggerMessage is not null.
                object argument = triggerMessage[i];
                int argNumber = i + 1;
                VariableController.AddReferenceVariable(CommandID, $"e_oscarg{argNumber}", argument);
                VariableController.AddReferenceVariable(CommandID, $"e_oscarg{argNumber}text", argument?.ToString() ?? string.Empty);
                VariableController.AddReferenceVariable(CommandID, $"e_oscarg{argNumber}type", argument?.GetType().Name ?? string.Empty);
            }

            // Not received optional arguments: provide empty values
            if (argumentCount < MaxOptionalArguments)
            {
                // Fills the slots that were not received, e.g. with 2 arguments,
                // e_oscarg3..e_oscarg5 become empty, so no values from an earlier message are left
                // over.
                for (int i = argumentCount; i < MaxOptionalArguments; i++)
                {
                    int argNumber = i + 1;
                    VariableController.AddReferenceVariable(CommandID, $"e_oscarg{argNumber}", string.Empty);
                    VariableController.AddReferenceVariable(CommandID, $"e_oscarg{argNumber}text", string.Empty);
                    VariableController.AddReferenceVariable(CommandID, $"e_oscarg{argNumber}type", string.Empty);
                }
            }
        }
        /// <summary>
        /// Always true for this event type.
        /// </summary>
        public override bool IsSingleTriggerEvent { get { return true; } }
    }
}
