using System;
using System.Threading;

namespace StreamDeck_Midi
{
    // Typed helper class to manage PressIcon and TapIcon and make theme show only temporarily
    internal class IconTimerItem : IDisposable
    {
        /// <summary>
        /// A number that identifies which item this timer belongs to.
        /// </summary>
        public int Item;
        public CancellationTokenSource? IconThreadToken;
        public Thread? IconThread = null;
        /// <summary>
        /// Lock object for code that touches the icon flags and the thread from more than one
        /// thread.
        /// </summary>
        public object IconLock = new object();
        public bool showTapIcon = false;
        public bool showPressIcon = false;
        private bool disposedValue;

        public IconTimerItem(int item)
        {
            Item = item;
        }

        /// <summary>
        /// disposedValue makes repeated calls do nothing. The token is cancelled before it is
        /// disposed so that a waiting icon thread sees the cancellation. The thread itself is not
        /// joined here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    IconThreadToken?.Cancel();
                    IconThreadToken?.Dispose();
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
