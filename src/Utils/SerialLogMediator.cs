using RensaTo.Interface;
using RensaTo.Utils;
using RensaTo.HwCtrl;
using RensaTo.Interface.ATS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RensaTo.Utils
{
    /// <summary>
    /// Log line event args raised by SerialLogMediator for framed and raw text lines.
    /// </summary>
    public sealed class LogLineEventArgs : EventArgs
    {
        public string Line { get; }
        public bool IsFramed { get; }
        public LogLineEventArgs(string line, bool isFramed)
        {
            Line = line;
            IsFramed = isFramed;
        }
    }
    /// <summary>
    /// Bridges one ICommunication to log listeners: forwards decoded messages, turns diagnostic
    /// frames and raw text bytes into log lines, and drops a line equal to the last one emitted
    /// within the dedupe window.
    /// </summary>
    public class SerialLogMediator : IDisposable
    {
        // === Public events ===
        public event EventHandler<SerialMessageEventArgs> MessageReceived;
        public event EventHandler<LogLineEventArgs> LogLineReceived;

        // === Implementation fields ===
        private ICommunication _comm;
        /// <summary>
        /// Milliseconds during which an identical line is suppressed; with the default 1000, a
        /// repeat after 400 ms is dropped and one after 1200 ms is emitted.
        /// </summary>
        private readonly int _dedupeWindowMs;

        // Raw line assembly (for RawDataReceived path)
        private readonly System.Text.StringBuilder _rawLineBuffer = new System.Text.StringBuilder();

        // De-dupe state to avoid double-emit when a line appears both as OutOfBand and Framed
        private string _lastEmittedLine = null;
        /// <summary>
        /// MinValue makes the first repeat of any line compare as far outside the window.
        /// </summary>
        private DateTime _lastEmittedLineTime = DateTime.MinValue;
        private readonly object _sync = new object();

        /// <summary>
        /// A zero or negative window lets any repeat through once the clock has moved past the last
        /// emit time.
        /// </summary>
        public SerialLogMediator(int dedupeWindowMs = 1000)
        {
            _dedupeWindowMs = dedupeWindowMs;
        }

        public void Attach(ICommunication comm)
        {
            if (comm == null) throw new ArgumentNullException(nameof(comm));
            // Re-attaching the same instance returns early so the handlers are not subscribed
            // twice.
            if (_comm == comm) return;
            // Releases any previous link and clears the buffered partial line and dedupe state
            // before switching.
            Detach();
            _comm = comm;
            try
            {
                _comm.MessageReceived += Comm_MessageReceived;
                // Subscribe to raw byte stream ONLY if verbose logging is off
                try
                {
                    // The raw byte handler is chosen once here; toggling verbose logging later
                    // does not change the subscription until the next Attach.
                    if (!RensaTo.Utils.Logger.VerboseEnabled)
                        _comm.RawDataReceived += Comm_RawDataReceived;
                }
                catch { }
            }
            catch { }
        }

        public void Detach()
        {
            if (_comm != null)
            {
                try { _comm.MessageReceived -= Comm_MessageReceived; } catch { }
                // Unsubscribing a handler that was never added has no effect, so this holds
                // whether or not the raw path was used.
                try { _comm.RawDataReceived -= Comm_RawDataReceived; } catch { }
                _comm = null;
            }
            lock (_sync)
            {
                _rawLineBuffer.Clear();
                _lastEmittedLine = null;
                _lastEmittedLineTime = DateTime.MinValue;
            }
        }

        private void Comm_MessageReceived(object sender, SerialMessageEventArgs e)
        {
            // Forward decoded message event to listeners
            try { MessageReceived?.Invoke(sender, e); } catch { }

            // If this message is an ACK/NACK/ERR we often want the owning
            // transaction to handle it exclusively. In that case, while a
            // CommTransaction.ExecuteAsync is active we should skip further
            // parse / heavy handling to avoid duplicate processing. We still
            // allow raw/diagnostic conversion below.
            try
            {
                SerialCommand cmdCheck = SerialCommand.None;
                // The first byte of the buffer is read as the command; an empty buffer leaves it
                // None so no suppression applies.
                try { if (e?.Buffer != null && e.Buffer.Length > 0) cmdCheck = (SerialCommand)e.Buffer[0]; } catch { }
                    if (SerialController.SuppressParseCommands && SerialController.ParseSuppressedCommands != null && cmdCheck != SerialCommand.None && SerialController.ParseSuppressedCommands.Contains(cmdCheck))
                    {
                        // Transaction owner will handle; skip the general parsing path
                        return;
                    }
            }
            catch { }

            // If the payload looks like a diagnostic text frame,
            // forward its normalized payload into the log pipeline.
            try
            {
                // A frame with only a command byte has no text payload and publishes no summary.
                if (e?.Buffer == null || e.Buffer.Length <= 1) return;

                var cmd = (SerialCommand)e.Buffer[0];

                // Diagnostic frames use specific commands:
                // - DumpFlash = flash memory dump
                // - LogData = runtime heartbeat/log messages
                // - FlashDiagnostic = flash diagnostic testing
                if (cmd == SerialCommand.FlashDiagnostic || cmd == SerialCommand.DumpFlash || cmd == SerialCommand.LogData)
                {
                    // Text starts after the command byte at index 1.
                    string normalized = NormalizeTextPayload(e.Buffer, 1);

                    if (!string.IsNullOrWhiteSpace(normalized))
                    {
                        // Emit as framed (isFramed=true)
                        EmitLogLine(normalized.Trim(), true);
                    }
                }

                // Publish a compact parsed-frame summary for meters/analysis.
                try
                {
                    // The whole frame, command byte included, goes out as dash-separated hex, for
                    // example "05-41-42".
                    var hex = e.Buffer != null ? BitConverter.ToString(e.Buffer) : string.Empty;
                    var evt = new RensaTo.Utils.SystemEvent(
                        RensaTo.Utils.SystemEventType.InBand_Framed,
                        "SerialLogMediator",
                        hex,
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["Command"] = e.Buffer.Length > 0 ? (SerialCommand?)e.Buffer[0] : null,
                            ["PayloadLength"] = Math.Max(0, e.Buffer.Length - 1)
                        }
                    );
                    RensaTo.Utils.MessageBroker.Instance.Publish(evt);
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Bytes are assembled into lines across calls, so a line split over several chunks is
        /// emitted once its CR or LF arrives.
        /// </summary>
        private void Comm_RawDataReceived(object sender, RawSerialDataEventArgs e)
        {
            if (e == null || e.Bytes == null || e.Bytes.Length == 0) return;

            lock (_sync)
            {
                foreach (byte b in e.Bytes)
                {
                    // A CRLF pair yields one line, because the second terminator meets an empty
                    // buffer and is skipped.
                    if (b == 0x0D || b == 0x0A) // newline terminator
                    {
                        if (_rawLineBuffer.Length > 0)
                        {
                            string raw = _rawLineBuffer.ToString().TrimEnd('\r', '\n');
                            _rawLineBuffer.Clear();

                            string normalized = NormalizeRawLine(raw);
                            if (!string.IsNullOrWhiteSpace(normalized))
                            {
                                EmitLogLine(normalized, isFramed: false);
                            }

                            // Also publish structured event for consumers that subscribe to MessageBroker
                            try
                            {
                                // This event is sent for every completed line, even a
                                // whitespace-only one or one that EmitLogLine drops as a
                                // duplicate.
                                var evt = new SystemEvent(SystemEventType.OutOfBand_Text, "SerialLogMediator", normalized, null);
                                MessageBroker.Instance.Publish(evt);
                            }
                            catch { }
                        }
                    }
                    else if (b == 0x09) // tab expansion
                    {
                        // Each tab becomes eight spaces, with no tab-stop alignment.
                        _rawLineBuffer.Append(' ', 8);
                    }
                    else if (b >= 32 && b <= 126)
                    {
                        // Other control bytes and bytes above 126 are dropped, so non-ASCII text
                        // never reaches the raw path.
                        _rawLineBuffer.Append((char)b);
                    }
                }
            }
        }

        private void EmitLogLine(string line, bool isFramed)
        {
            if (string.IsNullOrWhiteSpace(line)) return;

            var now = DateTime.UtcNow;
            bool shouldEmit = false;

            lock (_sync)
            {
                // Only the single most recent line is remembered, so an alternating A, B, A
                // sequence is never suppressed.
                if (!string.Equals(line, _lastEmittedLine, StringComparison.Ordinal))
                {
                    shouldEmit = true;
                }
                else
                {
                    if ((now - _lastEmittedLineTime).TotalMilliseconds > _dedupeWindowMs)
                        shouldEmit = true;
                }

                if (shouldEmit)
                {
                    _lastEmittedLine = line;
                    _lastEmittedLineTime = now;
                }
            }

            // Listeners are invoked outside the lock so a slow or re-entrant handler cannot block
            // raw byte assembly.
            if (shouldEmit)
            {
                try { LogLineReceived?.Invoke(this, new LogLineEventArgs(line, isFramed)); } catch { }

                // Also publish a structured OutOfBand_Text event to the MessageBroker so
                // background verification and other subscribers prefer structured events
                // instead of relying on singleton parsing.
                try
                {
                    // Raw lines can be published twice, here and in Comm_RawDataReceived, whereas
                    // framed lines are published here never.
                    if (!isFramed)
                    {
                        var evt = new SystemEvent(SystemEventType.OutOfBand_Text, "SerialLogMediator", line, null);
                        MessageBroker.Instance.Publish(evt);
                    }
                }
                catch { }
            }
        }

        private static string NormalizeTextPayload(byte[] buffer, int startIndex)
        {
            if (buffer == null || buffer.Length <= startIndex) return string.Empty;

            try
            {
                // Trailing NULs and newlines come off before the final Trim, so a zero-padded
                // frame still reduces to its text.
                var s = Encoding.UTF8.GetString(buffer, startIndex, buffer.Length - startIndex)
                                .Replace("\r\n", "\n")
                                .Replace("\r", "\n")
                                .TrimEnd('\0', '\n')
                                .Trim();
                return s;
            }
            catch
            {
                // Fallback path when UTF-8 decoding throws; empty is returned if ASCII fails too.
                try { return Encoding.ASCII.GetString(buffer, startIndex, buffer.Length - startIndex).Trim(); } catch { return string.Empty; }
            }
        }

        private static string NormalizeRawLine(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            return raw.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
        }

        public void Dispose()
        {
            Detach();
        }
    }
}
