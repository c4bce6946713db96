/*
 * Turns each framed serial event from the broker into a readable "Command : answer" line and
 * publishes it back as an InBand_ParseMessage. Initialize subscribes once to InBand_Framed events.
 * HandleEvent runs only while SerialController framed publishing or BaseController broker-only
 * mode is on, and it skips suppressed commands. It rebuilds packet bytes from hex text, decodes
 * them through ATSUtils, and drops repeats seen within a short window. The repeat check matches
 * the origin framed sequence number when there is one and a normalised text fingerprint otherwise.
 * Both dedupe tables are static, bounded, and guarded by one lock shared by all publishing
 * threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace RensaTo.Utils
{
    /// <summary>
    /// Adapter that subscribes to framed events from SerialController (InBand_Framed)
    /// and publishes parsed events on the MessageBroker as InBand_ParseMessage.
    ///
    /// This keeps parsing out of the hot serial path; parsing only happens while
    /// framed publishing or broker-only mode is enabled.
    /// </summary>
    public static class BrokerParseAdapter
    {
        /// <summary>
        /// Caps each dedupe queue; once it is exceeded, the oldest entry and its timestamp are
        /// dropped.
        /// </summary>
        private const int MaxRecentEntries = 256;
        /// <summary>
        /// Window in milliseconds within which a repeated sequence number or fingerprint counts as
        /// a duplicate.
        /// </summary>
        private const int DedupeTtlMs = 50;

        // Initialize idempotently. Safe to call multiple times.
        private static bool _initialized = false;
        /// <summary>
        /// Serialises Initialize so concurrent callers cannot both subscribe.
        /// </summary>
        private static readonly object _initLock = new object();

        // Publisher counter for ordering diagnosis
        private static long s_adapterSeq = 0;
        /// <summary>
        /// Must run before any framed event is published for parsed messages to appear. The broker
        /// filter admits only InBand_Framed, so the InBand_ParseMessage this handler publishes
        /// never comes back into it.
        /// </summary>
        public static void Initialize()
        {
            lock (_initLock)
            {
                // Without this flag a second call would add a second subscription and the handler
                // would run twice per frame.
                if (_initialized) return;

                // Subscribe to framed events only
                MessageBroker.Instance.Subscribe(HandleEvent, evt => evt != null && evt.Type == SystemEventType.InBand_Framed);
                _initialized = true;
            }
        }

        /// <summary>
        /// Runs synchronously on the thread that published the framed event. Any exception that
        /// escapes the inner guards is logged at high level and the event is dropped.
        /// </summary>
        private static void HandleEvent(SystemEvent evt)
        {
            try
            {
                // Only framed events whose source is SerialController or BaseController (any case)
                // are parsed; other sources return here.
                if (evt == null) return;

                // Ignore events not produced by the serial layer
                if (!string.Equals(evt.Source, "SerialController", StringComparison.OrdinalIgnoreCase) && !string.Equals(evt.Source, "BaseController", StringComparison.OrdinalIgnoreCase)) return;

                // Only parse while framed publishing or broker-only mode is enabled
                try
                {
                    bool framedEnabled = false;
                    // Read through reflection as a static property; if the property is missing or
                    // the read fails, framed publishing counts as off.
                    var framedProp = typeof(RensaTo.HwCtrl.SerialController).GetProperty("PublishFramedEvents");
                    if (framedProp != null)
                    {
                        try { framedEnabled = (bool)framedProp.GetValue(null); }
                        catch { framedEnabled = false; }
                    }
                    // With both switches off the event is ignored. If this check itself throws,
                    // the empty catch lets parsing continue.
                    if (!framedEnabled && !RensaTo.HwCtrl.BaseController.BrokerOnlyMode) return;
                }
                catch { }

                // Extract metadata
                int cmd = -1;
                // A missing or unconvertible Command leaves cmd at -1, which later names the
                // command "Cmd0x??".
                if (evt.Data != null && evt.Data.TryGetValue("Command", out var cmdObj))
                {
                    try { cmd = Convert.ToInt32(cmdObj); } catch { cmd = -1; }
                }

                // Respect parse suppression: skip parsing for suppressed commands
                try
                {
                    // When SuppressParseCommands is true, any command listed in
                    // ParseSuppressedCommands is skipped. Each entry is unboxed as int; an entry
                    // of another type throws into the empty catch, and parsing then continues.
                    var t = typeof(RensaTo.HwCtrl.SerialController);
                    var prop = t.GetProperty("SuppressParseCommands");
                    var listProp = t.GetProperty("ParseSuppressedCommands");
                    if (prop != null && listProp != null)
                    {
                        bool suppress = (bool)prop.GetValue(null);
                        var extra = listProp.GetValue(null) as System.Collections.IEnumerable;
                        if (suppress && extra != null)
                        {
                            foreach (var e in extra)
                            {
                                if (((int)e) == cmd) return;
                            }
                        }
                    }
                }
                catch { }

                // Extract raw bytes - prefer evt.RawText, fallback to Data["Raw"] if present
                string raw = null;
                // Trimmed RawText is treated as hex when it contains a dash or holds only letters,
                // digits, dashes and spaces; otherwise a string Data["Raw"] is tried.
                if (!string.IsNullOrWhiteSpace(evt.RawText))
                {
                    var t = evt.RawText.Trim();
                    if (t.Contains("-") || t.All(c => char.IsLetterOrDigit(c) || c == '-' || c == ' '))
                    {
                        raw = t;
                    }
                }
                if (raw == null && evt.Data != null && evt.Data.TryGetValue("Raw", out var rawObj) && rawObj is string)
                {
                    raw = (string)rawObj;
                }

                // Convert raw hex into bytes[] for ATSUtils.ParseCommandResponse
                byte[] packet = null;
                int len = 0;
                if (!string.IsNullOrEmpty(raw))
                {
                    // Tokens are split on dashes and spaces and parsed as hex, e.g. "A1-02 FF"
                    // becomes {0xA1, 0x02, 0xFF} with len 3. A token that is not hex makes
                    // byte.Parse throw, and the outer catch logs and drops the event.
                    var parts = raw.Split(new[] { '-', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    packet = new byte[parts.Length];
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (parts[i].Length == 0) continue;
                        packet[i] = byte.Parse(parts[i], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    len = packet.Length;
                }
                else
                {
                    // Without raw text there is no packet, so len falls back to the frame's Length
                    // value and no decode is attempted.
                    if (evt.Data != null && evt.Data.TryGetValue("Length", out var lenObj))
                        len = Convert.ToInt32(lenObj);
                }

                // Try to delegate to ATSUtils to obtain a human-friendly answer string.
                string answer = null;
                // The first packet byte is taken as the command for decoding. A copy is passed by
                // ref so that anything ParseCommandResponse does to the array leaves packet
                // unchanged; a decoder exception becomes the answer text.
                if (packet != null && packet.Length > 0)
                {
                    try
                    {
                        var packetCopy = new byte[packet.Length];
                        Array.Copy(packet, packetCopy, packet.Length);
                        // Use ATSUtils to produce the decoded textual answer
                        answer = ATSUtils.ParseCommandResponse((Interface.ATS.SerialCommand)packetCopy[0], ref packetCopy, false);
                    }
                    catch (Exception pex)
                    {
                        // On parser error, record the error in answer for traceability
                        answer = $"(Parse error: {pex.Message})";
                    }
                }

                // Build friendly payload matching ATS console expectations (Command Name : Answer)
                string friendly;
                try
                {
                    // Defined commands use their enum description; others show as "Cmd0x" plus two
                    // hex digits, e.g. 171 gives "Cmd0xAB". The decoded answer is preferred, then
                    // the original raw text, then nothing after the colon.
                    string cmdName = (cmd >= 0 && Enum.IsDefined(typeof(Interface.ATS.SerialCommand), cmd)) ? Enum<Interface.ATS.SerialCommand>.GetEnumDescription((Interface.ATS.SerialCommand)cmd) : "Cmd0x" + (cmd >= 0 ? cmd.ToString("X2") : "??");
                    if (!string.IsNullOrEmpty(answer))
                    {
                        friendly = cmdName + " : " + answer;
                    }
                    else if (!string.IsNullOrEmpty(evt.RawText))
                    {
                        friendly = cmdName + " : " + evt.RawText;
                    }
                    else
                    {
                        friendly = cmdName + " : ";
                    }
                }
                catch
                {
                    // If building the name fails, the line falls back to the answer alone, then
                    // the raw text, then empty.
                    friendly = answer ?? evt.RawText ?? string.Empty;
                }

                // Attempt to resolve the originating framed event's Seq (carry from BaseController)
                long originSeq = 0;
                // FramedSeq links this parse to its originating framed event; 0 means none and
                // sends dedupe down the fingerprint-only path.
                try
                {
                    if (evt.Data != null && evt.Data.TryGetValue("FramedSeq", out var fs2))
                    {
                        originSeq = Convert.ToInt64(fs2);
                    }
                }
                catch { originSeq = 0; }

                // Prepare data dictionary for parsed event
                var dataDict = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "Command", cmd },
                    { "Length", len }
                    , { "OriginFramedSeq", originSeq }
                    , { "Publisher", "BrokerParseAdapter" }
                    , { "AdapterSeq", Interlocked.Increment(ref s_adapterSeq) }
                };
                // FramedSeq is copied only when known, so consumers can match on the same key the
                // framed event used.
                if (originSeq != 0) dataDict["FramedSeq"] = originSeq;

                // Build a simple fingerprint to avoid duplicate publishes in close succession.
                // We use command + normalized payload as a key.
                var fingerprint = cmd.ToString() + "|" + NormalizeFingerprint(friendly);

                // Source-aware dedupe: BaseController-sourced framed echoes are
                // deduplicated against recent fingerprints.
                if (string.Equals(evt.Source, "BaseController", StringComparison.OrdinalIgnoreCase))
                {
                    lock (_dedupeLock)
                    {
                        // An echo from BaseController is dropped when the same fingerprint was
                        // recorded within 50 ms, even if its sequence number is new. This check
                        // runs before expired entries are purged.
                        if (!string.IsNullOrEmpty(fingerprint) && _recentFingerprintTimestamps.TryGetValue(fingerprint, out var seen)
                            && (DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond - seen) <= DedupeTtlMs)
                        {
                            return; // skip duplicates for worker echoes
                        }
                    }
                }

                // Protect against duplicate publishes for the same originating framed event or identical payload
                string fingerprintToAdd = null;
                bool duplicateFound = false;
                // Purge, lookup and insert all happen under one lock, so two threads cannot both
                // accept the same event.
                lock (_dedupeLock)
                {
                    // Millisecond clock from UTC ticks; all stored timestamps use the same scale.
                    long nowMs = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                    // Purge expired entries
                    while (_recentFramedSeqQueue.Count > 0)
                    {
                        long seq = _recentFramedSeqQueue.Peek();
                        // Entries are enqueued in time order, so purging pops from the head and
                        // stops at the first entry still inside the window or without a timestamp.
                        if (_recentFramedSeqTimestamps.TryGetValue(seq, out var ts) && (nowMs - ts) > DedupeTtlMs)
                        {
                            _recentFramedSeqQueue.Dequeue();
                            _recentFramedSeqTimestamps.Remove(seq);
                        }
                        else break;
                    }
                    while (_recentFingerprintsQueue.Count > 0)
                    {
                        string fp = _recentFingerprintsQueue.Peek();
                        if (_recentFingerprintTimestamps.TryGetValue(fp, out var ts) && (nowMs - ts) > DedupeTtlMs)
                        {
                            _recentFingerprintsQueue.Dequeue();
                            _recentFingerprintTimestamps.Remove(fp);
                        }
                        else break;
                    }

                    // Dedupe by Framed Seq when available
                    if (originSeq != 0)
                    {
                        // Example: FramedSeq 42 seen 10 ms ago is a duplicate; seen 60 ms ago it
                        // was purged above and is accepted.
                        if (_recentFramedSeqTimestamps.TryGetValue(originSeq, out var t0) && (nowMs - t0) <= DedupeTtlMs)
                        {
                            // duplicate within TTL - skip
                            duplicateFound = true;
                        }
                        else
                        {
                            // Accepting a sequence number also records its fingerprint, so a later
                            // echo without a sequence number, or from BaseController, matches it.
                            _recentFramedSeqTimestamps[originSeq] = nowMs;
                            _recentFramedSeqQueue.Enqueue(originSeq);
                            // Keeps at most 256 sequence numbers regardless of age.
                            if (_recentFramedSeqQueue.Count > MaxRecentEntries)
                            {
                                long removed = _recentFramedSeqQueue.Dequeue();
                                _recentFramedSeqTimestamps.Remove(removed);
                            }

                            fingerprintToAdd = fingerprint;
                            if (!_recentFingerprintTimestamps.ContainsKey(fingerprintToAdd))
                            {
                                _recentFingerprintTimestamps[fingerprintToAdd] = nowMs;
                                _recentFingerprintsQueue.Enqueue(fingerprintToAdd);
                                if (_recentFingerprintsQueue.Count > MaxRecentEntries)
                                {
                                    var removed = _recentFingerprintsQueue.Dequeue();
                                    _recentFingerprintTimestamps.Remove(removed);
                                }
                            }
                            else
                            {
                                // An existing fingerprint only has its timestamp refreshed, so it
                                // is not enqueued twice.
                                _recentFingerprintTimestamps[fingerprintToAdd] = nowMs;
                            }
                        }
                    }
                    else
                    {
                        // No origin seq; dedupe by fingerprint within TTL
                        fingerprintToAdd = fingerprint;
                    // Without a sequence number, an identical fingerprint within 50 ms is treated
                    // as a duplicate.
                    if (_recentFingerprintTimestamps.TryGetValue(fingerprintToAdd, out var t1) && (nowMs - t1) <= DedupeTtlMs)
                        {
                            duplicateFound = true;
                        }
                        else
                        {
                            _recentFingerprintTimestamps[fingerprintToAdd] = nowMs;
                            _recentFingerprintsQueue.Enqueue(fingerprintToAdd);
                            if (_recentFingerprintsQueue.Count > MaxRecentEntries)
                            {
                                var removed = _recentFingerprintsQueue.Dequeue();
                                _recentFingerprintTimestamps.Remove(removed);
                            }
                        }
                    }
                }

                // Duplicates exit only after the lock is released, so nothing is published while
                // it is held.
                if (duplicateFound)
                {
                    return; // skip publishing duplicate
                }

                // Publish the parse immediately; duplicate suppression already handled above.
                var outEvt = new SystemEvent(SystemEventType.InBand_ParseMessage, source: "SerialController", rawText: friendly ?? string.Empty, data: dataDict);
                // The parsed event is labelled with source SerialController. Broker delivery is
                // synchronous, so every subscriber has run before this call returns.
                MessageBroker.Instance.Publish(outEvt);
            }
            catch (Exception ex)
            {
                // Non-fatal: log parse failure
                Logger.LogHigh($"BrokerParseAdapter failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Shortens a parsed line into a dedupe key: whitespace is collapsed, the text is
        /// lowercased, a run of nine or more "ff" tokens becomes "ff...", and the result is cut to
        /// 200 characters. For example, "STATUS :  ff-ff-ff-ff-ff-ff-ff-ff-ff-ff" becomes "status :
        /// ff...".
        /// </summary>
        private static string NormalizeFingerprint(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // Collapse whitespace, lowercase, and strip long ff-heavy sequences
            var t = System.Text.RegularExpressions.Regex.Replace(s, "\\s+", " ").Trim().ToLowerInvariant();
            // Collapse runs of FF bytes (e.g., many 'ff-' or 'ff ' patterns) to reduce fingerprint length
            t = System.Text.RegularExpressions.Regex.Replace(t, @"(\bff\b(?:[\s\-]*\bff\b){8,})", "ff...");
            // Capping the length bounds the memory that up to 256 stored fingerprints can take.
            if (t.Length > 200) t = t.Substring(0, 200);
            return t;
        }

        // bounded queue and timestamps for dedupe
        private static readonly object _dedupeLock = new object();
        /// <summary>
        /// Accepted sequence numbers in arrival order; used for age purging and the size cap.
        /// </summary>
        private static readonly System.Collections.Generic.Queue<long> _recentFramedSeqQueue = new System.Collections.Generic.Queue<long>();
        private static readonly System.Collections.Generic.Dictionary<long, long> _recentFramedSeqTimestamps = new System.Collections.Generic.Dictionary<long, long>();

        /// <summary>
        /// Fingerprints in arrival order, paired with the last-seen time in milliseconds that the
        /// duplicate checks compare against.
        /// </summary>
        private static readonly System.Collections.Generic.Queue<string> _recentFingerprintsQueue = new System.Collections.Generic.Queue<string>();
        private static readonly System.Collections.Generic.Dictionary<string, long> _recentFingerprintTimestamps = new System.Collections.Generic.Dictionary<string,long>();
    }
}
