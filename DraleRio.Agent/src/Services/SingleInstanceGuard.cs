/*
 * Uses a session-local named mutex to decide whether this process is the first copy. Later copies
 * set a named auto-reset event so the first copy can run a callback.
 */
using System;
using System.Threading;

namespace DraleRio.Agent.Services
{
    /// <summary>
    /// Ensures only one DorvaRo process runs per Windows session, and lets a second
    /// launch ask the running instance to open its window via a named event.
    /// </summary>
    internal sealed class SingleInstanceGuard : IDisposable
    {
        private const string MutexName         = @"Local\DorvaRo.SingleInstance.{b1e7c3a2-9f54-4d80-8c6a-7e2f5a1c4d93}";
        private const string ActivateEventName = @"Local\DorvaRo.Activate.{b1e7c3a2-9f54-4d80-8c6a-7e2f5a1c4d93}";

        private readonly Mutex              _mutex;
        private readonly EventWaitHandle    _activate;
        private          RegisteredWaitHandle? _registration;

        public bool IsPrimary { get; }

        public SingleInstanceGuard()
        {
            // createdNew is true only when this call created the mutex; initiallyOwned then gives
            // the constructing thread ownership, which Dispose releases.
            _mutex = new Mutex(initiallyOwned: true, MutexName, out bool createdNew);
            IsPrimary = createdNew;
            // Every copy opens the same event; AutoReset means each Set wakes the registered wait
            // once and then the event resets.
            _activate = new EventWaitHandle(initialState: false, EventResetMode.AutoReset, ActivateEventName);
        }

        /// <summary>Called by the primary process to react when a second launch signals it.</summary>
        public void ListenForActivation(Action onActivated)
        {
            if (!IsPrimary) return;
            // executeOnlyOnce false keeps the wait registered, so every signal runs onActivated on
            // a thread-pool thread rather than the UI thread.
            _registration = ThreadPool.RegisterWaitForSingleObject(_activate, (_, _) => onActivated(), null, -1, executeOnlyOnce: false);
        }

        public void SignalPrimary() => _activate.Set();

        public void Dispose()
        {
            _registration?.Unregister(null);
            if (IsPrimary)
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex, for example when Dispose runs on a different thread.
                try { _mutex.ReleaseMutex(); } catch (ApplicationException) { /* not owned */ }
            }
            _activate.Dispose();
            _mutex.Dispose();
        }
    }
}
