/*
 * Watches one reader's state on a background thread and raises CardInserted or CardRemoved when
 * card presence flips. Start opens the PC/SC context the thread waits on. Stop clears running,
 * cancels the pending wait so the thread wakes at once, joins it, and only then releases the
 * context. Both events are raised on the listener thread.
 */
using System;
using System.Threading;
using Quatenix.Log;
using SmartCard.PcSc;

namespace SmartCard
{
    /// <summary>
    /// Watches one reader on a thread of its own and tells when a card is inserted or removed.
    /// </summary>
    public class CardReaderListener : IDisposable
    {
        private readonly string readerName;
        private IntPtr context;
        private Thread thread;
        private volatile bool running;

        public event EventHandler CardInserted;
        public event EventHandler CardRemoved;

        public CardReaderListener(string readerName)
        {
            this.readerName = readerName;
        }

        public void Start()
        {
            if (running)
                return;
            context = WinSCard.EstablishContext();
            running = true;
            thread = new Thread(Listen) { IsBackground = true, Name = "CardReaderListener " + readerName };
            thread.Start();
        }

        public void Stop()
        {
            if (!running)
                return;
            running = false;
            WinSCard.SCardCancel(context);
            thread.Join();
            WinSCard.SCardReleaseContext(context);
        }

        private void Listen()
        {
            // SCARD_STATE_UNAWARE makes the first status call return at once with the current
            // state.
            var states = new[] { new WinSCard.SCARD_READERSTATE { szReader = readerName, dwCurrentState = (IntPtr)WinSCard.SCARD_STATE_UNAWARE, rgbAtr = new byte[33] } };
            bool? present = null;
            while (running)
            {
                // Each wait is bounded to 1000 ms, so running is rechecked regularly even if a
                // cancel is missed.
                long result = WinSCard.SCardGetStatusChange(context, (IntPtr)1000, states, (IntPtr)1).ToInt64();
                if (result == WinSCard.SCARD_E_TIMEOUT || result == WinSCard.SCARD_E_CANCELLED)
                    continue;
                if (result != 0)
                {
                    Logger.Instance.DebugFormat("Listening to {0} failed: {1:X8}", readerName, result);
                    // Other errors are logged and retried after a one-second pause rather than
                    // ending the thread.
                    Thread.Sleep(1000);
                    continue;
                }
                long eventState = states[0].dwEventState.ToInt64();
                // Feeding the reported state back, minus the changed bit, makes the next call
                // block until something differs.
                states[0].dwCurrentState = (IntPtr)(eventState & ~WinSCard.SCARD_STATE_CHANGED);
                bool nowPresent = (eventState & WinSCard.SCARD_STATE_PRESENT) != 0;
                // The first answer tells the state at start, which is no change.
                if (present.HasValue && present.Value != nowPresent)
                {
                    var handler = nowPresent ? CardInserted : CardRemoved;
                    handler?.Invoke(this, EventArgs.Empty);
                }
                present = nowPresent;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
