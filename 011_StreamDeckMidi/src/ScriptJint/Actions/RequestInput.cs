/*
 * Builds a page address from a fixed base plus up to three URL-encoded query values. It opens that
 * address through ActionTools.LaunchFile and returns whether the call succeeded as a SendResult. A
 * part that is null or empty is left out of the query entirely, name included.
 */
using BarRaider.SdTools;
using StreamDeckLogger;
using StreamDeck_Midi.Script.ActionsV2;
using StreamDeck_Midi.Script.Actions.Returns;
using System.Web;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    internal class RequestInput : JintAction
    {
        private readonly string part1;
        private readonly string part2;
        private readonly string part3;

        public RequestInput(string _part1, string _part2, string _part3)
        {
            part1 = _part1;
            part2 = _part2;
            part3 = _part3;
        }

        internal override object Execute()
        {
            string link = "https://deeplink.example/streamdeck/midi/SendDeepLink.html";
            string p1 = string.IsNullOrEmpty(part1) ? "" : $"part1={HttpUtility.UrlEncode(part1)}";
            string p2 = string.IsNullOrEmpty(part2) ? "" : $"part2={HttpUtility.UrlEncode(part2)}";
            string p3 = string.IsNullOrEmpty(part3) ? "" : $"part3={HttpUtility.UrlEncode(part3)}";
            // The separator starts as '?' and turns into '&' once a part is added, so only the
            // first present part gets '?'. Example: part1 empty, part2 "a b", part3 "c" gives
            // "?part2=a+b&part3=c".
            string p = "?";
            if (!string.IsNullOrEmpty(part1))
            {
                p1 = p + p1;
                p = "&";
            }
            if (!string.IsNullOrEmpty(part2))
            {
                p2 = p + p2;
                p = "&";
            }
            // The separator is not updated after part3 because no part follows it.
            if (!string.IsNullOrEmpty(part3))
            {
                p3 = p + p3;
            }
            string parts = p1 + p2 + p3;

            string url = link + parts;

            // The built address is written to the log only when level-2 logging is on.
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"inputAction:Execute [{contextId} launching file '{url}']");

            bool done = StreamDeck_Midi.Script.ActionsV2.ActionTools.LaunchFile(url, string.Empty, contextId, "inputAction:LaunchFile");

            return new ActionReturn()
            {
                ReturnType = ActionReturn.eReturnType.SendResult,
                SendResult = done,
            };
        }
    }
}
