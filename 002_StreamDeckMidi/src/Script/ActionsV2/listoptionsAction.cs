using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script action that changes list behaviour options on the shared config passed in. Options
    /// are applied in order, so a later option overrides an earlier one.
    /// </summary>
    internal class listoptionsAction : Script_Action, IAction
    {
        #region Execution

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config,
                                    List<String> eventChain = null)
        {
            try
            {
                // Resolved twice: once for the whole text and again for each part, so a reference
                // that expands to a comma list still yields individual options.
                string text = ReplaceReferences(ContextId, ValueText, this, 0);
                string[] args = text.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                for (int pos = 0; pos < args.Length; pos++)
                {
                    args[pos] = ReplaceReferences(ContextId, args[pos], this, 0);
                }

                // The snapshot is taken before any changes so that changes can be detected and
                // logged below.
                Script_Config oldConfig = config.Clone();

                foreach (string arg in args)
                {
                    // Unknown words are silently ignored here. Parse rejects them, but a reference
                    // can resolve to anything.
                    switch (arg.Trim().ToLower())
                    {
                        // The list modes loop, list and paddedlist are mutually exclusive: each
                        // one sets both Loop and Padding.
                        case "loop":
                            config.Loop = true;
                            config.Padding = false;
                            break;

                        case "list":
                            config.Padding = false;
                            config.Loop = false;
                            break;

                        case "paddedlist":
                            config.Padding = true;
                            config.Loop = false;
                            break;

                        case "showexit":
                            config.ShowExit = true;
                            break;

                        case "hideexit":
                            config.ShowExit = false;
                            break;

                        // usetext, useindex and useauto each set both UseText and UseAuto, so at
                        // most one of them is true.
                        case "usetext":
                            config.UseText = true;
                            config.UseAuto = false;
                            break;

                        case "useindex":
                            config.UseText = false;
                            config.UseAuto = false;
                            break;

                        case "useauto":
                            config.UseAuto = true;
                            config.UseText = false;
                            break;

                        case "press":
                            config.TriggerOnPress = true;
                            config.TriggerOnRelease = false;
                            break;

                        case "release":
                            config.TriggerOnPress = false;
                            config.TriggerOnRelease = true;
                            break;

                        case "pressrelease":
                            config.TriggerOnPress = true;
                            config.TriggerOnRelease = true;
                            break;
                    }
                }

                // The inequality comparison depends on how Script_Config defines !=. Without an
                // override it compares references, and the clone always differs.
                if (oldConfig != config)
                {
                    if (MyLogger.ShouldILog)
                    {
                        StringBuilder sb = new();
                        string tmp = config.Loop == oldConfig.Loop ? $"{config.Loop}" : $"{oldConfig.Loop} => {config.Loop}";
                        sb.Append($"Loop({tmp}), ");

                        tmp = config.ShowExit == oldConfig.ShowExit ? $"{config.ShowExit}" : $"{oldConfig.ShowExit} => {config.ShowExit}";
                        sb.Append($"ShowExit({tmp}), ");

                        tmp = config.UseText == oldConfig.UseText ? $"{config.UseText}" : $"{oldConfig.UseText} => {config.UseText}";
                        sb.Append($"UseText({tmp}), ");

                        tmp = config.UseAuto == oldConfig.UseAuto ? $"{config.UseAuto}" : $"{oldConfig.UseAuto} => {config.UseAuto}";
                        sb.Append($"UseAuto({tmp}), ");

                        tmp = config.TriggerOnPress == oldConfig.TriggerOnPress ? $"{config.TriggerOnPress}" : $"{oldConfig.TriggerOnPress} => {config.TriggerOnPress}";
                        sb.Append($"TriggerOnPress({tmp}), ");

                        tmp = config.TriggerOnRelease == oldConfig.TriggerOnRelease ? $"{config.TriggerOnRelease}" : $"{oldConfig.TriggerOnRelease} => {config.TriggerOnRelease}";
                        sb.Append($"TriggerOnRelease({tmp})");

                        tmp = config.Padding == oldConfig.Padding ? $"{config.Padding}" : $"{oldConfig.Padding} => {config.Padding}";
                        sb.Append($"Padding({tmp}), ");

                        MyLogger.Log($"listoptsAction:Execute [{LogText} Changed options: {sb}]");
                    }

                    // Returned only when options changed; otherwise the result is null, so no
                    // follow-up runs.
                    return new ActionReturn { ReturnType = ActionReturn.eReturnType.ListOptions };
                }

                return null;
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"listoptsAction:Execute [{LogText} Exception '{ex}']");
            }

            return new ActionReturn { ReturnType = ActionReturn.eReturnType.SendResult, SendResult = false };
        }

        #endregion

        #region Parsing

        /// <summary>
        /// Holds lowercase names only; Parse lowercases each argument before looking it up.
        /// </summary>
        List<string> validOptions = new()
        {
            "loop", "list", "showexit", "hideexit", "usetext", "useindex","useauto", "press", "release", "pressrelease", "paddedlist"
        };

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] paramsArr = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (paramsArr.Length == 2)
            {
                List<string> args = paramsArr[1].Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

                foreach (string arg in args)
                {
                    string tmp = arg.Trim().ToLower();

                    // Plain words only. A value reference in the option list fails this check and
                    // is rejected at parse time.
                    if (!validOptions.Contains(tmp))
                    {
                        ActionTools.Log(LogText, messages, "listoptsAction:Parse",
                                   $"Unknown parameter in action {{{actionString}}} => '{arg}'");
                        return false;
                    }
                }

                ActionType = eAction_Type.ListOptions;

                ValueText = paramsArr[1];

                if (MyLogger.ShouldILog) MyLogger.Log($"listoptsAction:Parse [{LogText} Found action {{{actionString}}}]");
                return true;
            }

            ActionTools.Log(LogText, messages, "listoptsAction:Parse",
                   "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }

        internal override bool AllowNoneWithoutHash => true;

        #endregion
    }
}
