using BarRaider.SdTools;
using Newtonsoft.Json.Linq;
using StreamDeckLogger;

namespace StreamDeck_Midi
{
    public partial class PluginActionDial : EncoderBase
    {
        /// <summary>
        /// Runs the configured action for one gesture; prefix selects which setting group (e.g. tap
        /// or press) supplies command type, mode, channel, number and values. An unrecognised
        /// command type sends nothing and leaves the display untouched.
        /// </summary>
        private void DoTapAndPress(string prefix)
        {
            // Stays true if no branch runs, so ShowValue is only reached from inside a matching
            // branch.
            var success = true;


            // NRPN shares the CC path; the only difference is the last SendCC argument, which is
            // true just for NRPN.
            if (dial_common.GSV(prefix + "_Selected_Command_Type") == "CC" ||
                dial_common.GSV(prefix + "_Selected_Command_Type") == "NRPN")
            {
                if (dial_common.GSV(prefix + "_Selected_ButtonType") == "Push")
                {
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.INFO, $"Dial:Do{prefix} [{Connection?.ContextId} CC, Push, sending value={dial_common.GSV(prefix + "_onValue")}]");
                    success = SendCC(dial_common.GSV(prefix + "_CC_Channel"), dial_common.GSV(prefix + "_CC_Number"), Tools.GetInt(dial_common.GSV(prefix + "_onValue")), dial_common.GSV(prefix + "_Selected_Command_Type") == "NRPN");
                }
                else
                {
                    // Toggle mode decides direction from the current stored value rather than a
                    // local flag, so state set elsewhere is respected.
                    var value = GetValue(dial_common.GSV(prefix + "_Selected_Command_Type"), dial_common.GSV(prefix + "_CC_Number"), dial_common.GSV(prefix + "_CC_Channel"));
                    // Any value below onValue counts as off. Example: onValue=127, current=64
                    // sends 127; current=127 sends offValue.
                    if (value < Tools.GetInt(dial_common.GSV(prefix + "_onValue")))
                    {
                        if (MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.INFO, $"Dial:Do{prefix} [{Connection?.ContextId} CC, Toggle, current value={value} (off), sending value={dial_common.GSV(prefix + "_onValue")}]");
                        success = SendCC(dial_common.GSV(prefix + "_CC_Channel"), dial_common.GSV(prefix + "_CC_Number"), Tools.GetInt(dial_common.GSV(prefix + "_onValue")), dial_common.GSV(prefix + "_Selected_Command_Type") == "NRPN");
                    }
                    else
                    {
                        if (MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.INFO, $"Dial:Do{prefix} [{Connection?.ContextId} CC, Toggle, current value={value} (on), sending value={dial_common.GSV(prefix + "_offValue")}]");
                        success = SendCC(dial_common.GSV(prefix + "_CC_Channel"), dial_common.GSV(prefix + "_CC_Number"), Tools.GetInt(dial_common.GSV(prefix + "_offValue")), dial_common.GSV(prefix + "_Selected_Command_Type") == "NRPN");
                    }
                }
                // Called once after either mode so the display reflects the send result; failed
                // marks a send that returned false.
                ShowValue(false, sendFailed: !success);
            }
            if (dial_common.GSV(prefix + "_Selected_Command_Type") == "Note")
            {
                if (dial_common.GSV(prefix + "_Selected_ButtonType") == "Push")
                {
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.INFO, $"Dial:Do{prefix} [{Connection?.ContextId} Note, Push, sending value={dial_common.GSV(prefix + "_onValue")}]");
                    success = SendNoteOn(dial_common.GSV(prefix + "_CC_Channel"), dial_common.GSV(prefix + "_CC_Number"), Tools.GetInt(dial_common.GSV(prefix + "_onValue")));
                }
                else
                {
                    var value = GetValue(dial_common.GSV(prefix + "_Selected_Command_Type"), dial_common.GSV(prefix + "_CC_Number"), dial_common.GSV(prefix + "_CC_Channel"));
                    // Same below-onValue rule as CC toggle, but the off branch sends Note Off
                    // instead of a second Note On.
                    if (value < Tools.GetInt(dial_common.GSV(prefix + "_onValue")))
                    {

                        if (MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.INFO, $"Dial:Do{prefix} [{Connection?.ContextId} Note, Toggle, current value={value} (off), sending value={dial_common.GSV(prefix + "_onValue")}]");


                        success = SendNoteOn(dial_common.GSV(prefix + "_CC_Channel"), dial_common.GSV(prefix + "_CC_Number"), Tools.GetInt(dial_common.GSV(prefix + "_onValue")));
                    }
                    else
                    {
                        if (MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.INFO, $"Dial:Do{prefix} [{Connection?.ContextId} Note, Toggle, current value={value} (on), sending value={dial_common.GSV(prefix + "_offValue")}]");

                        success = SendNoteOff(dial_common.GSV(prefix + "_CC_Channel"), dial_common.GSV(prefix + "_CC_Number"), Tools.GetInt(dial_common.GSV(prefix + "_offValue")));
                    }
                }
                ShowValue(false, sendFailed: !success);
            }
            // Program change has no toggle mode; the program comes from _CC_Number, so _onValue
            // only appears in the log.
            if (dial_common.GSV(prefix + "_Selected_Command_Type") == "PC")
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.INFO, $"Dial:Do{prefix} [{Connection?.ContextId} PC, (Push), sending value={dial_common.GSV(prefix + "_onValue")}]");
                success = SendPC(dial_common.GSV(prefix + "_CC_Channel"), dial_common.GSV(prefix + "_CC_Number"));
                ShowValue(false, sendFailed: !success);
            }
            // Pitch bend takes its amount from _CC_Number as an integer; the logged onValue is not
            // what is sent.
            if (dial_common.GSV(prefix + "_Selected_Command_Type") == "PB")
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.INFO, $"Dial:Do{prefix} [{Connection?.ContextId} PB, (Push), sending value={dial_common.GSV(prefix + "_onValue")}]");

                success = SendPB(dial_common.GSV(prefix + "_CC_Channel"), Tools.GetInt(dial_common.GSV(prefix + "_CC_Number")));
                ShowValue(false, sendFailed: !success);

            }
            // Channel pressure, like pitch bend, sends _CC_Number as the amount and ignores the
            // button mode.
            if (dial_common.GSV(prefix + "_Selected_Command_Type") == "CP")
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.INFO, $"Dial:Do{prefix} [{Connection?.ContextId} CP, (Push), sending value={dial_common.GSV(prefix + "_onValue")}]");

                success = SendCP(dial_common.GSV(prefix + "_CC_Channel"), Tools.GetInt(dial_common.GSV(prefix + "_CC_Number")));
                ShowValue(false, sendFailed: !success);
            }
        }

    }
}
