using System;
using System.Collections.Generic;
using System.Threading;

namespace RensaTo.Utils
{
    /// <summary>
    /// Lightweight process-local publish/subscribe broker for system events.
    /// Subscribers receive events in publisher call order (no reordering).
    /// Filters are optional predicates evaluated before delivery.
    /// </summary>
    public sealed class MessageBroker
    {
        /// <summary>
        /// Lazy gives one thread-safe instance for the life of the process.
        /// </summary>
        private static readonly Lazy<MessageBroker> s_instance = new Lazy<MessageBroker>(() => new MessageBroker());

        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        private readonly List<Subscription> _subs = new List<Subscription>();

        /// <summary>
        /// The index and depth are per thread because delivery runs on each publisher's thread;
        /// they are written only while instrumentation capture is active.
        /// </summary>
        [ThreadStatic] private static int _currentHandlerIndex = -1;

        // Toggle to enable heavier instrumentation around Publish. Default false for minimal overhead.
        public static bool PublishInstrumentationEnabled { get; set; } = false;

        public static MessageBroker Instance => s_instance.Value;

        [ThreadStatic] private static int _publishDepth;
        private static long _globalPublishCounter = 0;

        private MessageBroker() { }

        /// <summary>
        /// Subscribe a handler with an optional filter. The returned IDisposable removes the subscription.
        /// </summary>
        public IDisposable Subscribe(Action<SystemEvent> handler, Func<SystemEvent, bool> filter = null)
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));

            var sub = new Subscription(handler, filter, this);
            // The write lock is held only for the list edit, never while handlers run.
            _lock.EnterWriteLock();
            try
            {
                _subs.Add(sub);
            }
            finally
            {
                _lock.ExitWriteLock();
            }

            return sub;
        }

        private void Unsubscribe(Subscription s)
        {
            if (s == null) return;
            _lock.EnterWriteLock();
            try
            {
                // Remove drops the first matching reference; a snapshot already taken by a running
                // Publish may still call this handler once more.
                _subs.Remove(s);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Publish an event to all matching subscribers. Delivery is synchronous and preserves publisher call order.
        /// </summary>
        public void Publish(SystemEvent evt)
        {
            // Each Publish works on a copy of the subscriber list, so handlers may subscribe or
            // unsubscribe during delivery without breaking the loop. A subscriber added meanwhile
            // first receives the next event.
            if (evt == null) return;

            // Global publish counter for correlation diagnostics
            Interlocked.Increment(ref _globalPublishCounter);

            // Snapshot subscribers to avoid holding lock while invoking handlers
            _lock.EnterReadLock();
            Subscription[] snapshot;
            try
            {
                snapshot = _subs.ToArray();
            }
            finally
            {
                _lock.ExitReadLock();
            }

            // When instrumentation is explicitly enabled, track handler index and depth for selected events.
            bool debugCapture = false;
            try
            {
                if (PublishInstrumentationEnabled)
                {
                    if (evt.Type == SystemEventType.InBand_ParseMessage)
                    {
                        var raw = evt.RawText ?? string.Empty;
                        if (raw.IndexOf("Log Dump Complete", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            raw.IndexOf("DumpFlash", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            debugCapture = true;
                        }
                    }
                }
            }
            catch { }

            // Deliver synchronously on publisher thread
            for (int i = 0; i < snapshot.Length; i++)
            {
                var s = snapshot[i];
                try
                {
                    // A filter that throws is caught just like a handler that throws, so only that
                    // subscriber misses the event.
                    if (s.Filter == null || s.Filter(evt))
                    {
                        if (debugCapture && PublishInstrumentationEnabled)
                        {
                            _currentHandlerIndex = i;
                            try
                            {
                                _publishDepth++;
                                s.Handler(evt);
                            }
                            finally
                            {
                                _publishDepth--;
                                _currentHandlerIndex = -1;
                            }
                        }
                        else
                        {
                            // Handlers run inline, so a handler that publishes starts a nested
                            // delivery before the remaining subscribers see the current event.
                            s.Handler(evt);
                        }
                    }
                }
                catch
                {
                    // Swallow handler errors - do not break publisher or other subscribers
                    // Consumers should not throw.
                }
            }
        }

        private sealed class Subscription : IDisposable
        {
            private MessageBroker _owner;
            private int _disposed = 0;

            public Subscription(Action<SystemEvent> handler, Func<SystemEvent, bool> filter, MessageBroker owner)
            {
                Handler = handler;
                Filter = filter;
                _owner = owner;
            }

            public Action<SystemEvent> Handler { get; }
            public Func<SystemEvent, bool> Filter { get; }

            public void Dispose()
            {
                // The exchange makes Dispose idempotent and thread-safe; only the first caller
                // unsubscribes.
                if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
                var owner = Interlocked.Exchange(ref _owner, null);
                owner?.Unsubscribe(this);
            }
        }
    }
}
