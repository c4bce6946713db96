/*
 * Mirrors MessageBroker traffic into the ATS logger as one tagged line per event, at a level
 * chosen by event type. A single static instance, created by Start and torn down by Stop, holds an
 * unfiltered subscription, so HandleEvent sees every published event. Parse messages, dump lines
 * and dump summaries are dropped. Framed summaries pass only when the two static switches and
 * verbose logging allow them. Errors inside the handler are swallowed so logging cannot disturb
 * the publisher thread.
 */
using System;
using RensaTo.Interface.ATS;

namespace RensaTo.Utils
{
    /// <summary>
    /// Diagnostic-only recorder that subscribes to MessageBroker and mirrors
    /// a compact subset of events to the existing ATS logger.
    /// </summary>
    public sealed class BrokerDiagnosticsRecorder : IDisposable
    {
        /// <summary>
        /// The one live recorder; null whenever the recorder is stopped.
        /// </summary>
        private static BrokerDiagnosticsRecorder _instance;
        /// <summary>
        /// The broker subscription; disposing it detaches HandleEvent.
        /// </summary>
        private IDisposable _sub;

        /// <summary>
        /// Subscribes with no filter, so HandleEvent receives every broker event and chooses among
        /// them itself.
        /// </summary>
        private BrokerDiagnosticsRecorder()
        {
            // Subscribe to all system events without filtering
            _sub = MessageBroker.Instance.Subscribe(HandleEvent);
            // Note: ATS out-of-band text is explicitly handled in HandleEvent via OutOfBand_Text
        }

        /// <summary>
        /// A repeat call while already running returns early, so only one subscription exists and
        /// no event is logged twice.
        /// </summary>
        public static void Start()
        {
            if (_instance != null) return;
            _instance = new BrokerDiagnosticsRecorder();
            Utils.Logger.LogMedium("BrokerDiagnosticsRecorder: started");
        }

        /// <summary>
        /// Disposing before clearing _instance detaches the handler, so a later Start builds a
        /// fresh subscription.
        /// </summary>
        public static void Stop()
        {
            if (_instance == null) return;
            _instance.Dispose();
            _instance = null;
            Utils.Logger.LogMedium("BrokerDiagnosticsRecorder: stopped");
        }

        /// <summary>
        /// Runs synchronously on the publishing thread for each event and returns after writing at
        /// most one log line.
        /// </summary>
        private void HandleEvent(SystemEvent evt)
        {
            if (evt == null) return;

            try
            {
                string tag = $"[Broker:{evt.Type}]";
                // The source name is shown only when logger annotation is on and the event names a
                // source, e.g. "[SerialController] ".
                string sourcePrefix = (Logger.AnnotateEnabled && !string.IsNullOrWhiteSpace(evt.Source)) ? $"[{evt.Source}] " : string.Empty;
                // Whitespace-only text is logged as empty rather than as blank padding.
                string rawText = string.IsNullOrWhiteSpace(evt.RawText) ? string.Empty : evt.RawText;

                // Parse events are not recorded.
                if (evt.Type == SystemEventType.InBand_ParseMessage)
                {
                    return;
                }

                // Framed events: only include them if verbose logging is
                // enabled OR the consumer explicitly enabled framed visibility.
                if (evt.Type == SystemEventType.InBand_Framed)
                {
                    // This defaults to true, so framed events are silent unless a consumer clears
                    // it; the flag wins over verbose logging and AllowFramedWhenNotVerbose.
                    if (SuppressFramedSummaries)
                    {
                        return;
                    }

                    // Explicitly skip Orientation frames
                    if (evt.Data != null && evt.Data.TryGetValue("Command", out var cmdObj))
                    {
                        // The command may arrive boxed as the enum, an int, a byte or another
                        // numeric type, so each form is compared with Orientation. A value that
                        // Convert.ToInt32 cannot handle lands in the empty catch and the event
                        // goes on to be logged.
                        try
                        {
                            if (cmdObj is Interface.ATS.SerialCommand sc)
                            {
                                if (sc == Interface.ATS.SerialCommand.Orientation)
                                    return;
                            }
                            if (cmdObj is int ic)
                            {
                                if (ic == (int)Interface.ATS.SerialCommand.Orientation)
                                    return;
                            }
                            if (cmdObj is byte cb)
                            {
                                if (cb == (int)Interface.ATS.SerialCommand.Orientation)
                                    return;
                            }
                            if (Convert.ToInt32(cmdObj) == (int)Interface.ATS.SerialCommand.Orientation)
                                return;
                        }
                        catch { }
                    }

                    // Past the Orientation filter, a frame is logged only in verbose mode or when
                    // AllowFramedWhenNotVerbose is set.
                    if (!Logger.VerboseEnabled && !AllowFramedWhenNotVerbose) return;

                    // Build a compact human-friendly summary depending on Data keys.
                    object len = "?";
                    // Missing Length or Command keys print as "?", e.g. "[Broker:InBand_Framed]
                    // len=? cmd=?".
                    object cmd = "?";
                    if (evt.Data != null)
                    {
                        if (evt.Data.TryGetValue("Length", out var l)) len = l;
                        if (evt.Data.TryGetValue("Command", out var c)) cmd = c;
                    }
                    Utils.Logger.LogMedium($"{tag} {sourcePrefix}len={len} cmd={cmd}");
                    return;
                }

                // Out-of-band device text is logged as-is at info level.
                if (evt.Type == SystemEventType.OutOfBand_Text)
                {
                    Utils.Logger.LogInfo($"{tag} {sourcePrefix}{rawText}");
                    return;
                }

                // Explicitly handle FlashDiagnostic events
                if (evt.Type == SystemEventType.FlashDiagnostic)
                {
                    // Flash diagnostics are logged at high level so they stay visible at lower
                    // logger verbosity.
                    Utils.Logger.LogHigh($"{tag} {sourcePrefix}{rawText}");
                    return;
                }

                // Suppression: avoid per-line dump output and dump summaries
                if (evt.Type == SystemEventType.DumpFlashLine)
                {
                    // Intentionally suppress per-line dump spam
                    return;
                }

                // Dump events are checked before the switch so they never reach its default case,
                // which would log them at info level.
                if (evt.Type == SystemEventType.DumpFlashSummary)
                {
                    // Suppress final machine summary lines which are NOT user-facing.
                    return;
                }

                switch (evt.Type)
                {

                    // Progress lines include the Percent value when the event carries one, e.g.
                    // "Progress: 40% erasing"; otherwise they show only the text.
                    case SystemEventType.Progress:
                        object pct = null;
                        if (evt.Data != null && evt.Data.TryGetValue("Percent", out pct))
                        {
                            Utils.Logger.LogMedium($"{tag} {sourcePrefix}Progress: {pct}% {rawText}");
                        }
                        else
                        {
                            Utils.Logger.LogMedium($"{tag} {sourcePrefix}Progress: {rawText}");
                        }
                        break;

                    case SystemEventType.ConnectionEvent:
                        Utils.Logger.LogHigh($"{tag} {sourcePrefix}{rawText}");
                        break;

                    case SystemEventType.Error:
                        Utils.Logger.LogError($"{tag} {sourcePrefix}{rawText}");
                        break;

                    // Any event type not handled above is logged at info level with its raw text.
                    default:
                        Utils.Logger.LogInfo($"{tag} {sourcePrefix}{rawText}");
                        break;
                }
            }
            catch
            {
                // Swallow diagnostics errors to avoid impacting device flow
            }
        }

        /// <summary>
        /// Logs an event at info level with the same tag and source prefix HandleEvent builds,
        /// swallowing any error.
        /// </summary>
        private void HandleOutOfBandText(SystemEvent evt)
        {
            if (evt == null) return;

            try
            {
                string tag = $"[Broker:{evt.Type}]";
                string sourcePrefix = (Logger.AnnotateEnabled && !string.IsNullOrWhiteSpace(evt.Source)) ? $"[{evt.Source}] " : string.Empty;
                string rawText = string.IsNullOrWhiteSpace(evt.RawText) ? string.Empty : evt.RawText;

                Utils.Logger.LogInfo($"{tag} {sourcePrefix}{rawText}");
            }
            catch { }
        }

        /// <summary>
        /// Nulling _sub after disposing makes a repeat Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            try { _sub?.Dispose(); }
            catch { }
            _sub = null;
        }

        // Enable/disable framed-event visibility regardless of verbose logging
        public static bool AllowFramedWhenNotVerbose { get; set; } = false;

        /// <summary>
        /// When true (default) the recorder will suppress frame-summary lines
        /// (InBand_Framed).
        /// </summary>
        public static bool SuppressFramedSummaries { get; set; } = true;
    }
}
