using System;
using System.Collections.Generic;

namespace RensaTo.Utils
{
    /// <summary>
    /// Immutable event payload published onto the MessageBroker.
    /// Contract for consumers: treat as read-only; do not mutate instances.
    /// Subscribers must not throw; Dispose the subscription to unsubscribe.
    /// </summary>
    public sealed class SystemEvent
    {
        /// <summary>
        /// Nothing here copies Data, so the event is read-only only as long as the caller does not
        /// keep and change the dictionary it passed in.
        /// </summary>
        public SystemEventType Type { get; }
        public string Source { get; }
        public DateTime UtcTimestamp { get; }
        public string RawText { get; }
        public IReadOnlyDictionary<string, object> Data { get; }

        public SystemEvent(
            SystemEventType type,
            string source = null,
            string rawText = null,
            IReadOnlyDictionary<string, object> data = null)
        {
            Type = type;
            // Source and RawText are never null, at worst empty, but Data may be null, so
            // consumers must null-check Data.
            Source = source ?? string.Empty;
            RawText = rawText ?? string.Empty;
            Data = data; // allow null or readonly dictionary provided by caller
            // The timestamp is taken when the event is built, not when it is delivered.
            UtcTimestamp = DateTime.UtcNow;
        }
    }
}
