/*
 * Pushes images to one Stream Deck key while collapsing rapid updates. Each request becomes a
 * string: SVG text, a bitmap encoded by ImageCacheController2.Tools, or a file loaded through
 * ImageController. That string is compared with what is displayed and what is queued, then handed
 * to Throttle.ScheduleImageSend with a delay from Throttle.GetDelayToWhenICanSendImage. Only the
 * newest queued value is sent, because earlier scheduled sends are cancelled and also fenced off
 * by a version number checked under imageLock. A null string requests a reset to the default
 * image, and each completed send is counted in a static one-second window shared by all instances.
 */
using BarRaider.SdTools;
using ImageCacheController2;
using SkiaSharp;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace Throttler;

public class ImageThrottler : IDisposable
{
    /// <summary>
    /// Public and settable; the scheduled callback reads ContextId and SetImageAsync from it when
    /// it fires, so replacing it also redirects sends already scheduled.
    /// </summary>
    public SDConnection Connection;
    /// <summary>
    /// Only passed on to ImageController.GetImage when loading a file.
    /// </summary>
    private string Position;

    // Per key throttle via scheduled task
    private Throttle.ScheduledHandle scheduledHandle = null;

    // What was the last value displayed
    private string LastDisplayedStringImage = null;

    // What is the next value to show after timer
    private string NextStringImageToShow;

    // Should I Reset to default image after delay
    private bool ResetToDefaultImage = false;

    // Global images per second based on actual sends (SetImageAsync)
    private static readonly object globalStatsLock = new object();
    /// <summary>
    /// Send records appended in call order and guarded by globalStatsLock; PruneGlobalSends removes
    /// only from the front, so it relies on the oldest record being first.
    /// </summary>
    private static readonly List<SendRecord> globalSends = new List<SendRecord>();
    private static int _imagesPerSecond;
    /// <summary>
    /// Returns the count cached by the last RecordGlobalImageSend or RefreshImagesPerSecond without
    /// pruning, so after a quiet period it keeps the old value until RefreshImagesPerSecond runs.
    /// </summary>
    public static int ImagesPerSecond { get { lock (globalStatsLock) return _imagesPerSecond; } }

    /// <summary>
    /// ContextId is stored per send, but the count ignores it, so all keys share one window.
    /// </summary>
    private sealed class SendRecord
    {
        public DateTime Utc;
        public string ContextId;
    }

    /// <summary>
    /// Caller must hold globalStatsLock. Drops records more than 1000 ms older than nowUtc and
    /// stops at the first newer one. Example: sends at 0, 400 and 1200 ms pruned at 1300 ms remove
    /// only the first, leaving a count of 2.
    /// </summary>
    private static void PruneGlobalSends(DateTime nowUtc)
    {
        while (globalSends.Count > 0 && (nowUtc - globalSends[0].Utc).TotalMilliseconds > 1000)
            globalSends.RemoveAt(0);
    }

    private static void RecordGlobalImageSend(string contextId)
    {
        var now = DateTime.UtcNow;
        lock (globalStatsLock)
        {
            PruneGlobalSends(now);
            globalSends.Add(new SendRecord { Utc = now, ContextId = contextId });
            _imagesPerSecond = globalSends.Count;
        }
    }

    /// <summary>
    /// Prunes against the current time before counting, so this gives a fresh value even when
    /// nothing was sent for a while; it also updates the value read by ImagesPerSecond.
    /// </summary>
    public static int RefreshImagesPerSecond()
    {
        lock (globalStatsLock)
        {
            var now = DateTime.UtcNow;
            PruneGlobalSends(now);
            _imagesPerSecond = globalSends.Count;
            return _imagesPerSecond;
        }
    }

    /// <summary>
    /// Guards LastDisplayedStringImage, NextStringImageToShow, ResetToDefaultImage and queueVersion
    /// between callers and the scheduled callback.
    /// </summary>
    private readonly object imageLock = new object();
    const string HEADER_PREFIX = "data:image/png;base64,";

    /// <summary>
    /// Incremented under imageLock for each newly scheduled send. A callback captures its own
    /// number and does nothing if a later call has moved it on, which covers a callback that runs
    /// despite Cancel. Example: calls A (v=1) and B (v=2) before A fires; A sees 2 and returns, B
    /// sends.
    /// </summary>
    int queueVersion = 0;

    public ImageThrottler(SDConnection connection, string _position)
    {
        Connection = connection;
        Position = _position;
    }

    public ImageThrottler(ISDConnection connection, string _position)
    {
        // Throws InvalidCastException unless the connection is an SDConnection.
        Connection = (SDConnection)connection;
        Position = _position;
    }

    // =========================
    // Public API (path / string)
    // =========================

    public void SetImage(string path)
    {
        // Strings that are not file paths are treated as SVG markup or an SVG data URL and are
        // forwarded only when IsValidString accepts them; otherwise the call does nothing. A null
        // or blank path is not a disk path but passes IsValidString, so a null reaches
        // SetImageString as a reset.
        if (!IsHardDiskPath(path))
        {
            if (IsValidString(path))
                SetImageString(path);
            return;
        }

        // Loads the file as a bitmap keyed by this key's context and position, then takes the
        // bitmap path, which encodes it to a data URL string.
        SKBitmap image = ImageController.GetImage(Connection.ContextId, Position, path, false);
        SetImage(image);
    }

    public bool IsValidString(string input)
    {
        // Empty or blank input counts as valid; SetImage then forwards it unchanged.
        if (string.IsNullOrWhiteSpace(input))
            return true;

        string svgXml = input;

        // data url handling
        if (svgXml.StartsWith("data:image/svg+xml", StringComparison.OrdinalIgnoreCase))
        {
            // The first comma splits the media type from the payload, e.g.
            // 'data:image/svg+xml;utf8,<svg ...>' gives mime 'data:image/svg+xml;utf8' and data
            // '<svg ...>'.
            int commaIndex = svgXml.IndexOf(',');
            if (commaIndex < 0)
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.ERROR, $"ImageThrottler:IsValidString [{Connection.ContextId} Malformed data URL: missing comma separator]");
                return false;
            }

            string mime = svgXml.Substring(0, commaIndex);
            string data = svgXml.Substring(commaIndex + 1);

            if (mime.Contains(";base64", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Percent-decoding runs before base64 decoding, so payloads with escapes such
                    // as %2B or %3D still decode; invalid base64 ends in the FormatException
                    // handler.
                    string decodedBase64 = Uri.UnescapeDataString(data);
                    var bytes = Convert.FromBase64String(decodedBase64);
                    svgXml = System.Text.Encoding.UTF8.GetString(bytes);
                }
                catch (FormatException fe)
                {
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(TracingLevel.ERROR, $"ImageThrottler:IsValidString [{Connection.ContextId} Invalid base64 payload: {fe.Message}]");
                    return false;
                }
            }
            else
            {
                // Non-base64 payloads are percent-encoded text, e.g. %3Csvg becomes <svg.
                svgXml = Uri.UnescapeDataString(data);
            }
        }

        // A quick substring test before parsing; it rejects input with no svg tag at all, while
        // the XML checks below confirm that the root is svg.
        if (svgXml.IndexOf("<svg", StringComparison.OrdinalIgnoreCase) < 0)
        {
            if (MyLogger.ShouldILogLevel2)
                MyLogger.Log(TracingLevel.ERROR, $"ImageThrottler:IsValidString [{Connection.ContextId} Not an SVG: missing <svg> element]");
            return false;
        }

        try
        {
            // A DOCTYPE is skipped rather than processed or rejected.
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                IgnoreComments = true,
                IgnoreWhitespace = true,
                CloseInput = true
            };

            using (var stringReader = new StringReader(svgXml))
            using (var reader = XmlReader.Create(stringReader, readerSettings))
            {
                var doc = XDocument.Load(reader, LoadOptions.None);

                var root = doc.Root;
                if (root == null)
                {
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(TracingLevel.ERROR, $"ImageThrottler:IsValidString [{Connection.ContextId} Invalid XML: missing root element]");
                    return false;
                }

                // The local name is compared without case, so <SVG> and a prefixed <svg:svg> both
                // pass this check.
                if (!string.Equals(root.Name.LocalName, "svg", StringComparison.OrdinalIgnoreCase))
                {
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(TracingLevel.ERROR, $"ImageThrottler:IsValidString [{Connection.ContextId} Root element is not 'svg' but '{root.Name}']");
                    return false;
                }

                // namespace check
                var ns = root.Name.NamespaceName;
                // No namespace is accepted, as is the SVG namespace; any other namespace is
                // rejected.
                if (!string.IsNullOrEmpty(ns) &&
                    !string.Equals(ns, "http://www.w3.org/2000/svg", StringComparison.OrdinalIgnoreCase))
                {
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(TracingLevel.ERROR, $"ImageThrottler:IsValidString [{Connection.ContextId} Unexpected SVG namespace: '{ns}']");
                    return false;
                }

                return true;
            }
        }
        catch (XmlException xex)
        {
            if (MyLogger.ShouldILogLevel2)
                MyLogger.Log(TracingLevel.ERROR, $"ImageThrottler:IsValidString [{Connection.ContextId} XML parse error: {xex.Message} (Line {xex.LineNumber}, Position {xex.LinePosition})]");
            return false;
        }
        catch (Exception ex)
        {
            if (MyLogger.ShouldILogLevel2)
                MyLogger.Log(TracingLevel.ERROR, $"ImageThrottler:IsValidString [{Connection.ContextId} Unexpected error: {ex.Message}]");
            return false;
        }
    }

    public static bool IsHardDiskPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // 1. Exclude data URLs or common base64 image prefixes
        if (path.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            return false;

        // 2. Exclude Stream Deck shorthand icons like "#icon", "@image"
        if (path.StartsWith("#") || path.StartsWith("@"))
            return false;

        // 3. Allow environment variables like "%APPDATA%\file.svg"
        if (path.StartsWith("%"))
            return true;

        // 4. Final check: must be rooted OR a valid file URI
        try
        {
            if (Path.IsPathRooted(path))
                return true;

            if (Uri.TryCreate(path, UriKind.Absolute, out Uri uri))
            {
                if (uri.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch
        {
            // Invalid path characters, etc.
        }

        return false;
    }

    /// <summary>
    /// Deduplicates against the displayed and the queued value under imageLock, then replaces any
    /// pending send with one for this value. A null while something is shown queues a reset. A
    /// value equal to the shown one cancels any pending change and returns, and a value equal to
    /// the queued one is ignored. With forseDelay the delay is at least 50 ms: 0 becomes 50, while
    /// 120 stays 120. Failures are logged, not thrown.
    /// </summary>
    public void SetImageString(string stringimage, bool forseDelay = false)
    {
        try
        {
            bool wantsReset = stringimage == null;

            // Accept nulls for reset
            lock (imageLock)
            {
                // If we want to reset to default anyway (stringimage is null), always accept the latest state
                if (stringimage == null && LastDisplayedStringImage != null)
                {
                    // Resetting to default should override any pending queued image
                    ResetToDefaultImage = true;
                }
                else if (stringimage == LastDisplayedStringImage)
                {
                    // If an image was queued but we're now back to the currently displayed one,
                    // cancel the queued send so we never show the stale image.
                    if (NextStringImageToShow != null || ResetToDefaultImage)
                    {
                        if (MyLogger.ShouldILogLevel2)
                            MyLogger.Log(TracingLevel.DEBUG, $"ImageThrottler:SetImageString [{Connection.ContextId} same as displayed, clearing queued]");
                        NextStringImageToShow = null;
                        ResetToDefaultImage = false;
                        // Stop any previously scheduled send so nothing changes when it fires
                        try { scheduledHandle?.Cancel(); } catch { }
                        scheduledHandle = null;
                    }
                    else
                    {
                        if (MyLogger.ShouldILogLevel2)
                            MyLogger.Log(TracingLevel.DEBUG, $"ImageThrottler:SetImageString [{Connection.ContextId} same as displayed, ignoring]");
                    }
                    // A null while nothing is displayed also lands in this branch, so it cancels a
                    // queued image instead of scheduling a reset.
                    return;
                }

                // A reset while another reset is queued passes here because NextStringImageToShow
                // is null, so it is simply rescheduled.
                if (NextStringImageToShow != null && stringimage == NextStringImageToShow)
                {
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(TracingLevel.DEBUG, $"ImageThrottler:SetImageString [{Connection.ContextId} same as queued, ignoring]");
                    return;
                }

                NextStringImageToShow = stringimage;
                ResetToDefaultImage = wantsReset && stringimage == null;

                int myVersion = ++queueVersion;

                // Cancel any previous pending send or it'll ghost
                try { scheduledHandle?.Cancel(); } catch { }
                scheduledHandle = null;

                int delay = 0;
                try
                {
                    // If the throttle lookup throws, the send goes out with no delay.
                    delay = Throttle.GetDelayToWhenICanSendImage(Connection.ContextId);
                    if (forseDelay) delay = Math.Max(delay, 50);
                }
                catch { delay = 0; }

                if (MyLogger.ShouldILogLevel3)
                {
                    MyLogger.Log(TracingLevel.DEBUG, $"ImageThrottler:Schedule [{Connection.ContextId} perButtonDelay={delay}ms reset={ResetToDefaultImage} hasImage={(NextStringImageToShow != null)} v={myVersion}]");
                }

                // The callback runs later, outside this lock, and reads the state fields as they
                // are when it fires, not the values seen here.
                scheduledHandle = Throttle.ScheduleImageSend(Connection.ContextId, delay, async ct =>
                {
                    string toSend;
                    bool doReset;
                    string prevDisplayed;
                    lock (imageLock)
                    {
                        int vNow = queueVersion;
                        if (vNow != myVersion) return;
                        // Kept so the displayed value can be restored if the send fails.
                        prevDisplayed = LastDisplayedStringImage;
                        toSend = NextStringImageToShow;
                        // A reset wins only when no image was queued after it; otherwise the
                        // queued image is sent.
                        doReset = ResetToDefaultImage && toSend == null;
                        if (doReset)
                        {
                            NextStringImageToShow = null;
                            ResetToDefaultImage = false;
                            LastDisplayedStringImage = null;
                        }
                        else
                        {
                            // Nothing left to send, e.g. after Dispose cleared the queue.
                            if (toSend == null) return;
                            // Marked as displayed before the await, so SetImageString calls made
                            // during the send compare against the value being sent.
                            LastDisplayedStringImage = toSend;
                            NextStringImageToShow = null;
                            ResetToDefaultImage = false;
                        }
                    }

                    try
                    {
                        if (doReset)
                        {
                            if (MyLogger.ShouldILogLevel2)
                                MyLogger.Log(TracingLevel.DEBUG, $"ImageThrottler:SetImageString [{Connection.ContextId} Resetting image]");
                            await Connection.SetImageAsync((string)null);
                        }
                        else
                        {
                            if (MyLogger.ShouldILogLevel2)
                                MyLogger.Log(TracingLevel.DEBUG, $"ImageThrottler:SetImageString [{Connection.ContextId} Showing image]");
                            await Connection.SetImageAsync(toSend);
                        }
                        // Only sends that complete without throwing count toward ImagesPerSecond.
                        RecordGlobalImageSend(Connection.ContextId);
                    }
                    catch (Exception ex)
                    {
                        lock (imageLock)
                        {
                            // Rolls back only if nothing newer has been marked as displayed
                            // meanwhile. For a failed reset both values are null, so the previous
                            // image is restored as displayed and a later reset is not ignored as a
                            // duplicate.
                            if (LastDisplayedStringImage == toSend)
                                LastDisplayedStringImage = prevDisplayed;
                        }
                        if (MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.ERROR, $"ImageThrottler:SetImageString [{Connection.ContextId} Exception: {ex.ToString()}]");
                    }
                });
            }
        }
        catch (Exception ex)
        {
            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.ERROR, $"ImageThrottler:SetImageString [Exception: {ex.ToString()}]");
        }
    }

    // =========================
    // Public API (bitmap)
    // =========================

    public void SetImage(SKBitmap srcImage, bool forseDelay = false)
    {
        try
        {
            // The data URL header is requested. The string then goes through the same
            // deduplication, so a bitmap that encodes to the displayed string sends nothing.
            string stringimage = ImageCacheController2.Tools.ImageToBase64(srcImage, true);
            SetImageString(stringimage, forseDelay);
        }
        catch (Exception ex)
        {
            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.ERROR, $"ImageThrottler:SetImage [Exception: {ex.ToString()}]");
        }
    }

    private string ImageToBase64(SKBitmap image, bool addHeaderPrefix)
    {
        // Returns null for a null bitmap; otherwise encodes as PNG at quality 100 and prepends
        // HEADER_PREFIX when asked.
        if (image == null)
            return null;

        using (MemoryStream ms = new MemoryStream())
        {
            image.Encode(ms, SKEncodedImageFormat.Png, 100);
            byte[] imageBytes = ms.ToArray();
            string base64String = Convert.ToBase64String(imageBytes);

            return addHeaderPrefix ? HEADER_PREFIX + base64String : base64String;
        }
    }

    // =========================
    // IDisposable
    // =========================

    protected virtual void Dispose(bool disposing)
    {
        // Only cancels the pending send and clears the queue; the displayed value stays. A
        // callback that still fires finds nothing queued and returns.
        if (!disposing) return;

        try { scheduledHandle?.Cancel(); } catch { }
        scheduledHandle = null;

        // Cancel runs outside imageLock; clearing the queue here is what stops a callback that has
        // not yet taken the lock.
        lock (imageLock)
        {
            NextStringImageToShow = null;
            ResetToDefaultImage = false;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
