using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Fetches a release number and notice from the publisher's page at most about once a day,
    /// without blocking the caller.
    /// </summary>
    class VersionController
    {
        private static object initLock = new object();
        private static bool IsInitialized = false;

        private static DateTime SiteVersionAccess = DateTime.MinValue;
        internal static string SiteVersion { get; set; }
        internal static string VersionMessage { get; set; }

        internal static string htmlMessage
        {
            get
            {
                // VersionMessage is inserted into the markup as read from the page, and the button
                // sends 'OK' back to the plugin.
                return "<table style='width:100%;'><tr><td>" + VersionMessage + "</td><td style='width:30px;'><button id='mybutton' onclick=\"sendValueToPlugin('OK', 'ok')\">OK</button></td></tr></table>";
            }
        }

        public static void Initialize()
        {
            lock (initLock)
            {
                if (!IsInitialized)
                {
                    ReadSiteVersion();
                    IsInitialized = true;
                }
                else if ((SiteVersionAccess.AddDays(1) < DateTime.Now))
                {
                    ReadSiteVersion();
                }
            }
        }

        private static void ReadSiteVersion()
        {
            // The timestamp is set before the request starts, so a failed or slow fetch still
            // counts as today's attempt and is not retried on every call.
            SiteVersionAccess = DateTime.Now;
            // The fetch runs on the thread pool; SiteVersion and VersionMessage stay at their
            // previous values until it succeeds.
            Task.Run(() =>
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://plugins.example/streamdeck/midi/assets/scripts/version.html");
                    request.Timeout = 5000;
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            string html = reader.ReadToEnd();
                            int idxv = html.IndexOf("TorreNiaVersion");
                            // A marker at index 0 is treated as not found.
                            if (idxv > 0)
                            {
                                // The version and message searches start 19 characters past where
                                // the marker begins.
                                idxv += 19;
                                int idxr = html.IndexOf("version=\"", idxv);
                                if (idxr > idxv)
                                {
                                    // 9 skips the text version=" so idxr points at the first
                                    // character of the value.
                                    idxr += 9;
                                    int idxrend = html.IndexOf("\"", idxr);
                                    // Values of 10 or more characters are ignored, as is an empty
                                    // value.
                                    if ((idxrend > idxr) && (idxrend - idxr) < 10)
                                    {
                                        SiteVersion = html.Substring(idxr, idxrend - idxr);
                                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"VersionCtrl:ReadSiteVersion [Found version ({SiteVersion})]");
                                    }
                                }
                                // The message is searched from the marker independently of whether
                                // a version was found.
                                int idx = html.IndexOf("message=\"", idxv);
                                if (idx > idxv)
                                {
                                    idx += 9;
                                    int idxE = html.IndexOf("\"", idx);
                                    if (idxE > idx)
                                    {
                                        VersionMessage = html.Substring(idx, idxE - idx);
                                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"VersionCtrl:ReadSiteVersion [Found version ({SiteVersion}), message({VersionMessage})]");
                                    }
                                }
                            }
                        }
                    }
                }
                catch (WebException)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"VersionCtrl:ReadSiteVersion [The operation has timed out]");
                }
                catch (Exception x)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"VersionCtrl:ReadSiteVersion [Exception: {x}]");
                }
            });
        }
    }
}
