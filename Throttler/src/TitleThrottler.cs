/*
 * Throttles title updates for one action context by comparing each requested title with the last
 * one sent and with a pending one. SetTitle runs under titleLock: it drops repeats, replaces the
 * pending title while one is waiting, and otherwise sends through the connection at once.
 * TitleHandlerOneShot runs on its own thread and waits TitleSleep milliseconds or until its token
 * is cancelled. It then sends the pending title under the same lock. DisposeTitleThreadToken
 * cancels that wait, which is how SetTitle and Dispose stop a queued send.
 */
using System;
using System.Linq;
using BarRaider.SdTools;
using System.Threading;
using StreamDeckLogger;

namespace Throttler
{
    public class TitleThrottler : IDisposable
    {
        /// <summary>
        /// Title waiting for the one-shot thread to send; null means nothing is pending, which lets
        /// SetTitle send directly.
        /// </summary>
        private string NextTitleToShow;
        /// <summary>
        /// Last title passed to SetTitleAsync, used as the reference for dropping repeated titles.
        /// </summary>
        private string LatestTitleShown;
        private Thread TitleThread = null;
        private CancellationTokenSource TitleThreadToken;
        private int TitleSleep = ThrottleData.DefaultTitleDelay;
        /// <summary>
        /// Guards NextTitleToShow, LatestTitleShown and the token shared between callers and the
        /// one-shot thread.
        /// </summary>
        private object titleLock = new object();
        private string Position;
        private SDConnection Connection;

        public TitleThrottler(SDConnection connection, string _position)
        {
            Connection = connection;
            Position = _position;
        }

        public TitleThrottler(ISDConnection connection, string _position)
        {
            // The cast throws InvalidCastException when the connection is not an SDConnection.
            Connection = (SDConnection)connection;
            Position = _position;
        }

        public void SetTitle(string title)
        {
            lock (titleLock)
            {
                // Bytt '\r\n' mot '\n'
                title = title?.Replace(Environment.NewLine, "\n");

                // Example: with 'A' shown and 'B' pending, SetTitle('A') cancels the wait and
                // clears 'B', so 'A' stays shown instead of being overwritten when the wait ends.
                if (title == LatestTitleShown)
                {
                    if (title != NextTitleToShow)
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TitleThrottler:SetTitle [{Connection.ContextId} same title as last, ignoring '{OnOneRow(title)}' and clearing queue]");
                        DisposeTitleThreadToken();
                        NextTitleToShow = null;
                    }
                    else
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TitleThrottler:SetTitle [{Connection.ContextId} same title as next, ignoring '{OnOneRow(title)}']");
                    }
                    return;
                }
                if (title == NextTitleToShow)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TitleThrottler:SetTitle [{Connection.ContextId} same title as next, ignoring '{OnOneRow(title)}']");
                    return;
                }
                // A wait is in progress, so only the newest title is kept: pending 'B' followed by
                // SetTitle('C') makes the thread send 'C'.
                if (NextTitleToShow != null)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TitleThrottler:SetTitle [{Connection.ContextId} Waiting to show title, saving title as next to show: '{OnOneRow(title)}']");
                    NextTitleToShow = title;
                    return;
                }

                int sleep = 0;

                if (sleep == 0)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TitleThrottler:SetTitle [{Connection.ContextId} Showing title '{OnOneRow(title)}']");
                    Connection.SetTitleAsync(title);
                    // Recording it here makes a repeated call with the same text return early.
                    LatestTitleShown = title;
                }
                else
                {
                    TitleSleep = sleep;
                    NextTitleToShow = title;
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TitleThrottler:SetTitle [{Connection.ContextId} Delaying title '{OnOneRow(title)}' for {sleep} ms]");
                    DisposeTitleThreadToken();
                    TitleThreadToken = new CancellationTokenSource();

                    TitleThread = new Thread(TitleHandlerOneShot);
                    TitleThread.Start(TitleThreadToken.Token);
                }
            }
        }

        /// <summary>
        /// Used only for log text: line breaks become '¤' so a multi-line title fits on one log
        /// line; null or empty input is returned unchanged.
        /// </summary>
        internal string OnOneRow(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            else
                return text.Replace(Environment.NewLine, "¤").Replace("\n", "¤");
        }

        private void TitleHandlerOneShot(object token)
        {
            try
            {
                // Thread.Start passes the token boxed as object, hence the unboxing cast.
                CancellationToken cancellationToken = (CancellationToken)token;

                // Wait for TitleSleep ms or cancellation
                int index = WaitHandle.WaitAny(new[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(TitleSleep));

                // If cancellation was signalled, exit the thread immediately
                if (index == 0 || cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                // Checked again under the lock because SetTitle may have replaced or cleared the
                // pending title during the wait.
                lock (titleLock)
                {
                    if ((NextTitleToShow != null) && (NextTitleToShow != LatestTitleShown))
                    {
                        LatestTitleShown = NextTitleToShow;
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TitleThrottler:TitleHandler [{Connection.ContextId} showing title '{OnOneRow(LatestTitleShown)}]");
                        Connection.SetTitleAsync(LatestTitleShown);
                    }
                    // Cleared even when nothing was sent, so the next SetTitle call sends directly
                    // instead of queuing.
                    NextTitleToShow = null;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged rather than rethrown, since an unhandled exception on this
                // thread would end the process.
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"TitleThrottler:TitleHandler [{Connection.ContextId} Exception '{ex}']");
            }
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Only the first call cancels the pending wait, and only when disposing is true; later
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DisposeTitleThreadToken();
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Cancelling signals the token's wait handle, so a waiting TitleHandlerOneShot returns
        /// without sending; the field is then cleared and any exception from Cancel or Dispose is
        /// swallowed.
        /// </summary>
        private void DisposeTitleThreadToken()
        {
            try
            {
                TitleThreadToken?.Cancel();
                TitleThreadToken?.Dispose();
                TitleThreadToken = null;
            }
            catch
            {
            }
        }

        // Implementation of IDisposable
        public void Dispose()
        {
            // Call the virtual Dispose method
            Dispose(true);

            // Prevent finalizer from running
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
