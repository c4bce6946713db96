using System;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RensaTo.GUI;
using RensaTo.Interface;
using RensaTo.Interface.ATS;
using RensaTo.Renderer;
using RensaTo.Utils;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using RensaTo.HwCtrl;
using Microsoft.Win32;
using System.Management;

namespace RensaTo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs on the UI thread in the end; calls from other threads re-post themselves through
        /// the dispatcher first. Shows and updates the progress window, then decides once per dump
        /// whether to prompt to open or to parse the saved file.
        /// </summary>
        private void OnController_LogDumpProgress(object sender, LogProgressEventArgs e)
        {
            // Shows the "open file?" prompt at most once per path, comparing paths
            // case-insensitively. Any failure here is swallowed so a prompt never takes down the
            // progress handler.
            void PromptOpenFileOnce(string pathToOpen)
            {
                try
                {
                    if (!string.IsNullOrEmpty(_postDumpPromptedFor) && string.Equals(_postDumpPromptedFor, pathToOpen, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    var res = MessageBox.Show(this,
                        "Dump saved to:\n" + pathToOpen + "\n\nOpen file now?",
                        "Dump Complete",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information,
                        MessageBoxResult.Yes);

                    // The guard is recorded before the file is launched, so a failed launch still
                    // counts as prompted and is not offered again for the same path.
                    _postDumpPromptedFor = pathToOpen;

                    if (res == MessageBoxResult.Yes)
                    {
                        try
                        {
                            // UseShellExecute lets the shell pick the associated program for the
                            // file's extension rather than running the path as an executable.
                            Process.Start(new ProcessStartInfo(pathToOpen) { UseShellExecute = true });
                        }
                        catch (Exception ex)
                        {
                            Utils.Logger.LogHigh($"Failed to open dump file '{pathToOpen}': {ex.Message}");
                            MessageBox.Show(this, "Failed to open file:\n" + ex.Message, "Open File Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
                catch
                {
                    // Never let UI prompt break the app
                }
            }

            if (!Dispatcher.CheckAccess())
            {
                // Re-posts with the same sender and args so the rest of the method only ever
                // touches WPF objects on the dispatcher thread.
                Dispatcher.BeginInvoke(new EventHandler<LogProgressEventArgs>(OnController_LogDumpProgress), sender, e);
                return;
            }

            // The last event comes once the payload is read, before the controller has written it
            // to the .log and closed the file; the hand-off below waits for that off this thread.
            if (e.ProgressPercent >= 100 && _controller.IsWritingToFile)
            {
                Task.Run(async () => { while (_controller.IsWritingToFile) await Task.Delay(50); })
                    .ContinueWith(t => OnController_LogDumpProgress(sender, e));
                return;
            }

            if(_logDumpProgress != null) 
            {
                if (_logDumpProgress.Visibility != Visibility.Visible)
                {
                    // Centres the progress window on this window's current position and size, e.g.
                    // Left 100 and Width 800 give x = 500.
                    _logDumpProgress.Show("Receiving Log Data", "Receiving Log data...", new Point(this.Left + this.Width / 2, this.Top + this.Height / 2), this);
                }

                _logDumpProgress.Progress = e.ProgressPercent;
            }
            // Everything below runs only once the dump reaches 100 percent, and it closes the
            // progress window before any prompt or parse.
            if (e.ProgressPercent >= 100)
            {
                if(_logDumpProgress != null) 
                    _logDumpProgress.Close();

                // Post-dump handling — prioritize explicit .log file and only prompt once per path
                try
                {
                    // With no pending file, or a file that no longer exists, the dump has nothing
                    // to hand off; the field is cleared so a later progress event won't act on it.
                    if (string.IsNullOrEmpty(_pendingDumpLogFile) || !File.Exists(_pendingDumpLogFile))
                    {
                        _pendingDumpLogFile = null;
                        return;
                    }

                    // If parsing is already in progress (avoid double-handling), skip
                    if (_postDumpParseInProgress)
                    {
                        // A parse already running claims this dump; clearing the pending file
                        // keeps it from being handled twice.
                        _pendingDumpLogFile = null;
                        return;
                    }

                    // Reset the prompt guard for this new dump
                    _postDumpPromptedFor = null;
                    // Order of preference: sibling .csv is offered to open, then sibling .log is
                    // parsed, then the pending file itself is handled by its own extension. Only
                    // the first match runs.
                    var pending = _pendingDumpLogFile;
                    // ChangeExtension replaces any existing extension, so for "dump.bin" this
                    // gives "dump.log" and the next line "dump.csv". For a pending file already
                    // ending in .log, this sibling is the file itself.
                    var sibling = Path.ChangeExtension(pending, ".log");
                    var sib = Path.ChangeExtension(pending, ".csv");
                    // Lower-cased so the extension checks below match ".LOG" or ".Csv" as well.
                    var ext = Path.GetExtension(pending)?.ToLowerInvariant() ?? string.Empty;

                    // If a sibling CSV exists, prompt to open that first
                    if (File.Exists(sib))
                    {
                        PromptOpenFileOnce(sib);
                    }
                    // If sibling .log exists, prefer parsing it (keep UI focused on .log parse results)
                    else if (File.Exists(sibling))
                    {
                        _postDumpParseInProgress = false; // reset guard if somehow set
                        try
                        {
                            ParseLogFileAndShowDiagnostics(sibling, sendUISetZero: false);
                        }
                        catch (Exception ex)
                        {
                            Utils.Logger.LogHigh($"Post-dump parse failed: {ex.Message}");
                        }
                        finally
                        {
                            _postDumpParseInProgress = false;
                        }
                    }
                    // If pending file itself exists, handle by extension
                    else if (File.Exists(pending))
                    {
                        // Text-like formats are opened in their associated program rather than
                        // parsed.
                        if (ext == ".csv" || ext == ".txt" || ext == ".xml")
                        {
                            PromptOpenFileOnce(pending);
                        }
                        else if (ext == ".log")
                        {
                            // The parse raises the guard itself and lowers it when done; finally
                            // frees it too, so an exception still frees it for the next dump.
                            try
                            {
                                ParseLogFileAndShowDiagnostics(pending, sendUISetZero: false);
                            }
                            catch (Exception ex)
                            {
                                Utils.Logger.LogHigh($"Post-dump parse failed: {ex.Message}");
                            }
                            finally
                            {
                                _postDumpParseInProgress = false;
                            }
                        }
                        else
                        {
                            // Unknown extensions fall back to the open prompt.
                            PromptOpenFileOnce(pending);
                        }
                    }
                    // nothing found -> just stop
                }
                catch (Exception ex)
                {
                    Utils.Logger.LogHigh($"Post-dump parsing/open decision failed: {ex.Message}");
                }
                finally
                {
                    // Runs on every exit from the try, including the early returns, so each dump
                    // is handled at most once.
                    _pendingDumpLogFile = null;
                }
            }
        }

        // Ensure exactly one subscriber to comm.LogDumpProgress and avoid duplicates
        private void EnsureCommSubscriptions(ICommunication comm)
        {
            // Keeps exactly one LogDumpProgress subscription, on the given comm, and attaches
            // RawDataReceived only while verbose diagnostics are on. Passing null detaches from
            // the previous comm and leaves nothing attached.
            try
            {
                // Same instance: LogDumpProgress is already attached, so only the
                // verbose-dependent RawDataReceived handler is refreshed.
                if (_commSubscribedTo == comm)
                {
                    // If same comm instance, defensively ensure our RawDataReceived handler is not double-attached,
                    // and attach it only if verbose is enabled.
                    if (_commSubscribedTo != null)
                    {
                        try
                        {
                            // Removing first makes the add below idempotent. Removing a handler
                            // that isn't attached does nothing, so repeated calls never stack
                            // duplicates.
                            _commSubscribedTo.RawDataReceived -= Comm_RawDataReceived;
                            if (_diagnosticsVerbose)
                            {
                                _commSubscribedTo.RawDataReceived += Comm_RawDataReceived;
                            }
                        }
                        catch (Exception ex)
                        {
                            Utils.Logger.LogHigh($"EnsureCommSubscriptions (same-comm) failed: {ex.Message}");
                        }
                    }

                    // Diagnostics: do not log routine diagnostic counts — keep logs minimal.
                    try
                    {
                        int rawCount = 0;
                        if (comm != null)
                        {
                            var t = comm.GetType();
                            // Reads the compiler-generated backing field of the event through
                            // reflection to count its subscribers. If the type has no such private
                            // field, the result is null and the count is 0.
                            var rawField = t.GetField("RawDataReceived", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                            var rawDel = rawField?.GetValue(comm) as System.Delegate;
                            rawCount = rawDel?.GetInvocationList().Length ?? 0;

                            var msgField = t.GetField("MessageReceived", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                            var msgDel = msgField?.GetValue(comm) as System.Delegate;
                            int msgCount = msgDel?.GetInvocationList().Length ?? 0;

                            // intentionally no per-subscriber diagnostic logging here
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.Logger.LogHigh($"Failed to inspect comm subscribers: {ex.Message}");
                    }

                    // Returns early so the detach/attach path below never runs for an instance
                    // that is already subscribed.
                    return;
                }

                // Change comm instance — remove previous subscription (if any) and attach to new instance (if any)
                if (_commSubscribedTo != null)
                {
                    try
                    {
                        // Detaching from the old instance before switching keeps an old comm from
                        // still delivering progress into this window.
                        _commSubscribedTo.LogDumpProgress -= OnController_LogDumpProgress;
                    }
                    catch
                    {
                        // Ignore errors while detaching
                    }

                    // Ensure any RawDataReceived subscription is removed from the previous comm instance
                    try
                    {
                        _commSubscribedTo.RawDataReceived -= Comm_RawDataReceived;
                    }
                    catch
                    {
                        // Ignore detach failures
                    }
                }

                // Assigned before attaching, so if attaching throws, this field still names the
                // new comm and a later call with the same comm takes the same-instance branch.
                _commSubscribedTo = comm;
                if (_commSubscribedTo != null)
                {
                    try
                    {
                        _commSubscribedTo.LogDumpProgress += OnController_LogDumpProgress;
                    }
                    catch (Exception ex)
                    {
                        Utils.Logger.LogHigh($"Failed to attach LogDumpProgress: {ex.Message}");
                    }

                    // Ensure the RawDataReceived subscription follows the new comm instance, but only when verbose is enabled.
                    try
                    {
                        // The remove-then-add pattern mirrors the same-instance branch, so this
                        // path is safe even if the handler was already attached elsewhere.
                        _commSubscribedTo.RawDataReceived -= Comm_RawDataReceived;
                        if (_diagnosticsVerbose)
                        {
                            _commSubscribedTo.RawDataReceived += Comm_RawDataReceived;
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.Logger.LogHigh($"Failed to update RawDataReceived subscription: {ex.Message}");
                    }
                }

                // Diagnostics: do not emit routine subscriber counts to logs (keep noise low).
                try
                {
                    if (comm != null)
                    {
                        var t = comm.GetType();
                        var rawField = t.GetField("RawDataReceived", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        var rawDel = rawField?.GetValue(comm) as System.Delegate;
                        // Reads the subscriber counts and discards them; only a reflection failure
                        // produces a log line.
                        rawDel?.GetInvocationList().Length.ToString();

                        var msgField = t.GetField("MessageReceived", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        var msgDel = msgField?.GetValue(comm) as System.Delegate;
                        msgDel?.GetInvocationList().Length.ToString();
                    }
                }
                catch (Exception ex)
                {
                    Utils.Logger.LogHigh($"Failed to inspect comm subscribers: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.LogHigh($"EnsureCommSubscriptions error: {ex.Message}");
            }
        }

        // React to broker ParseMessage events for SerialController (posted by SerialController.Comm).
        // This is a safe, idempotent approach: append to diagnostics buffer and schedule a UI flush.
        private void ProcessBrokerParseEvent(RensaTo.Utils.SystemEvent evt)
        {
            // Handles only InBand_ParseMessage events whose source is "SerialController" (any
            // case) and whose text is not blank. Every other event returns without effect.
            try
            {
                if (evt == null) return;
                if (evt.Type != RensaTo.Utils.SystemEventType.InBand_ParseMessage) return;
                if (!string.Equals(evt.Source, "SerialController", System.StringComparison.OrdinalIgnoreCase)) return;
                var text = evt.RawText ?? string.Empty;
                if (string.IsNullOrWhiteSpace(text)) return;

                // Handle a 'Log Dump Complete' sentinel by flushing pending diagnostics
                if (text.IndexOf("Log Dump Complete", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        // Records when the broker reported the end of a dump.
                        _lastBrokerLogDumpParseTime = System.DateTime.UtcNow;
                    }
                    catch { }

                    try
                    {
                        if (!Dispatcher.CheckAccess())
                        {
                            // Invoke blocks until the UI thread has drained and flushed, so
                            // pending diagnostics are on screen before this event's own text is
                            // appended below.
                            Dispatcher.Invoke(() =>
                            {
                                try { DrainUiDiagnosticQueue(); } catch { }
                                try { FlushDiagnosticsPending(); } catch { }
                            });
                        }
                        else
                        {
                            try { DrainUiDiagnosticQueue(); } catch { }
                            try { FlushDiagnosticsPending(); } catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.Logger.LogHigh($"ProcessBrokerParseEvent: flush on Log Dump Complete failed: {ex.Message}");
                    }
                }

                // Filter message types: ignore routine handshake and subscription messages.
                var low = text.ToLowerInvariant();

                // Explicitly ignore frequently repeated handshake/subscription messages produced on device connect
                if (low.Contains("initiateconnection") && low.Contains("sending"))
                {
                    return;
                }
                if (low.Contains("ensurecommsubscriptions: rawdatareceived attached") ||
                    low.Contains("comm subscriptions -> rawdatareceived") ||
                    low.Contains("comm subscriptions ->"))
                {
                    return;
                }

                // Accept all other messages coming from SerialController (e.g., 'Checksum Mismatch', 'EndLogDump received').
                AppendDiagnosticsPending(text + Environment.NewLine);

                // Update connection UI when state changes are reported by the device
                if (text.IndexOf("State", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
                    text.IndexOf("Changed to", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try
                    {
                        // Takes the text after the first "Changed to", in any letter case. For
                        // "State Changed to Idle", parts[1] is " Idle", which becomes "Idle".
                        var parts = System.Text.RegularExpressions.Regex.Split(text, "Changed to", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Where(p => p.Length > 0).ToArray();
                        if (parts.Length >= 2)
                        {
                            var stateName = parts[1].Trim();
                            try {
                                // Maps the description text to the enum and back, so the combo box
                                // is matched on the canonical description. An unknown name throws
                                // here and is swallowed, leaving the selection unchanged.
                                var enumVal = Utils.Enum<RensaTo.Interface.ATS.SystemState>.GetValueFromDescription(stateName);
                                var enumDesc = Utils.Enum<RensaTo.Interface.ATS.SystemState>.GetEnumDescription(enumVal);
                                Dispatcher.BeginInvoke(new System.Action(() =>
                                {
                                    try
                                    {
                                        // Keeps the selection change from being treated as a user
                                        // edit. It is reset in finally even if matching throws.
                                        _ignoreUI = true;
                                        foreach (var it in ComboBoxState.Items)
                                        {
                                            if (string.Equals(it?.ToString(), enumDesc, System.StringComparison.OrdinalIgnoreCase))
                                            {
                                                ComboBoxState.SelectedItem = it;
                                                break;
                                            }
                                        }
                                    }
                                    catch (Exception uex)
                                    {
                                        Utils.Logger.LogHigh($"ProcessBrokerParseEvent(State) UI update failed: {uex.Message}");
                                    }
                                    finally
                                    {
                                        _ignoreUI = false;
                                    }
                                }));
                            }
                            catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.Logger.LogHigh($"ProcessBrokerParseEvent(State) parse failed: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.LogError($"ProcessBrokerParseEvent threw: {ex.Message}");
            }
        }

        /// <summary>
        /// The window's handler for broker framed events, on the UI thread: erase completions
        /// release the erase waits, DumpFlash frames go to the dump, and a summary is shown at most
        /// once per FramedEventLogIntervalMs unless framed summaries are suppressed.
        /// </summary>
        private void ProcessBrokerFramedEvent(RensaTo.Utils.SystemEvent evt)
        {
            if (evt == null || evt.Type != RensaTo.Utils.SystemEventType.InBand_Framed || evt.Data == null || !evt.Data.TryGetValue("Command", out var commandValue))
                return;

            var command = (SerialCommand)Convert.ToInt32(commandValue);
            if (command == SerialCommand.EraseEEPROMComplete)
                _eepromEraseEvent.Set();
            else if (command == SerialCommand.EraseComplete)
                _logEraseEvent.Set();

            // Only the controller's framed event carries the payload bytes.
            if (command == SerialCommand.DumpFlash && _dumpFlashInProgress && evt.Data.TryGetValue("PayloadBytes", out var payload) && payload is byte[] bytes)
                WriteDumpFlashBytes(bytes);

            var now = DateTime.UtcNow;
            if (!Utils.BrokerDiagnosticsRecorder.SuppressFramedSummaries && (now - _lastFramedEventLogTime).TotalMilliseconds >= FramedEventLogIntervalMs)
            {
                _lastFramedEventLogTime = now;
                evt.Data.TryGetValue("Length", out var length);
                EnqueueUiDiagnostic($"[Framed] {Utils.Enum<SerialCommand>.GetEnumDescription(command)} len={length}", null);
            }
        }

        private void OnMenuItemDumpFlash_Click(object sender, RoutedEventArgs e)
        {
            if (_controller == null || !_controller.Connected)
            {
                MessageBox.Show(this, "Device not connected.", "Dump Flash", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_dumpFlashInProgress)
                return;

            var dialog = new SaveFileDialog { Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*", FileName = "flash_dump.txt" };
            if (dialog.ShowDialog(this) != true)
                return;

            try
            {
                _dumpFlashFileStream = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to create the dump file:\n" + ex.Message, "Dump Flash", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            _dumpFlashTargetFile = dialog.FileName;
            _dumpFlashToFile = true;
            _dumpFlashBytesReceived = 0;
            _dumpFlashLinesWritten = 0;
            _dumpFlashStatusEmittedCount = 0;
            lock (_dumpFlashFileLock)
                _dumpFlashRawAccumulator.Clear();
            _dumpFlashInProgress = true;

            // The controller publishes framed events while the dump runs; the setting is put back
            // afterwards.
            _prevPublishFramedEvents = SerialController.PublishFramedEvents;
            SerialController.PublishFramedEvents = true;
            _dumpToggledPublishFramedEvents = true;

            Utils.Logger.LogMedium($"DumpFlash started -> '{_dumpFlashTargetFile}'");
            RestartDumpInactivityTimer();
            _controller.SendCommand(SerialCommand.DumpFlash, true);
        }

        /// <summary>
        /// Appends dump bytes to the file as DumpFlashLineBytes-byte hex lines, with a status line
        /// every DumpFlashStatusBytesThreshold bytes.
        /// </summary>
        private void WriteDumpFlashBytes(byte[] bytes)
        {
            lock (_dumpFlashFileLock)
            {
                _dumpFlashRawAccumulator.AddRange(bytes);
                while (_dumpFlashRawAccumulator.Count >= DumpFlashLineBytes)
                {
                    WriteDumpFlashLine(_dumpFlashRawAccumulator.GetRange(0, DumpFlashLineBytes).ToArray());
                    _dumpFlashRawAccumulator.RemoveRange(0, DumpFlashLineBytes);
                }
            }

            long before = _dumpFlashBytesReceived;
            _dumpFlashBytesReceived += bytes.Length;
            if (_dumpFlashBytesReceived / DumpFlashStatusBytesThreshold > before / DumpFlashStatusBytesThreshold)
            {
                _dumpFlashStatusEmittedCount++;
                Utils.Logger.LogMedium($"DumpFlash: {_dumpFlashBytesReceived} bytes received");
            }
            RestartDumpInactivityTimer();
        }

        private void WriteDumpFlashLine(byte[] line)
        {
            if (_dumpFlashFileStream == null)
                return;
            var text = System.Text.Encoding.ASCII.GetBytes($"{_dumpFlashLinesWritten * DumpFlashLineBytes:X8}: {BitConverter.ToString(line).Replace('-', ' ')}{Environment.NewLine}");
            _dumpFlashFileStream.Write(text, 0, text.Length);
            _dumpFlashLinesWritten++;
        }

        private void RestartDumpInactivityTimer()
        {
            lock (_dumpFlashInactivityLock)
            {
                if (_dumpFlashInactivityTimer == null)
                {
                    _dumpFlashInactivityTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DumpFlashInactivityMs) };
                    // Silence for DumpFlashInactivityMs ends the dump.
                    _dumpFlashInactivityTimer.Tick += (s, e) =>
                    {
                        StopDumpInactivityTimer();
                        RestorePublishFramedEventsIfNeeded();
                        CleanupDumpFlash(false);
                    };
                }
                _dumpFlashInactivityTimer.Stop();
                _dumpFlashInactivityTimer.Start();
            }
        }

        private void StopDumpInactivityTimer()
        {
            lock (_dumpFlashInactivityLock)
                _dumpFlashInactivityTimer?.Stop();
        }

        private void RestorePublishFramedEventsIfNeeded()
        {
            if (!_dumpToggledPublishFramedEvents)
                return;
            SerialController.PublishFramedEvents = _prevPublishFramedEvents;
            _dumpToggledPublishFramedEvents = false;
        }

        /// <summary>
        /// Ends the dump: the last partial line is written, the file closed and the outcome
        /// logged.
        /// </summary>
        private void CleanupDumpFlash(bool aborted)
        {
            if (!_dumpFlashInProgress)
                return;
            _dumpFlashInProgress = false;
            lock (_dumpFlashFileLock)
            {
                try
                {
                    if (_dumpFlashRawAccumulator.Count > 0)
                        WriteDumpFlashLine(_dumpFlashRawAccumulator.ToArray());
                    _dumpFlashRawAccumulator.Clear();
                    _dumpFlashFileStream?.Close();
                }
                catch (Exception ex)
                {
                    Utils.Logger.LogError($"DumpFlash: failed to finish '{_dumpFlashTargetFile}': {ex.Message}");
                }
                _dumpFlashFileStream = null;
                _dumpFlashToFile = false;
            }

            string summary = $"DumpFlash {(aborted ? "aborted" : "complete")}: {_dumpFlashBytesReceived} bytes, {_dumpFlashLinesWritten} lines -> '{_dumpFlashTargetFile}'";
            Utils.Logger.LogHigh(summary);
            _lastDumpFlashSummaryText = summary;
            _lastDumpFlashSummaryTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Connection setup on the UI thread: subscribes to the comm and broker, restores
        /// verbosity, reads axis and state synchronously, then moves heavier queries to a
        /// background task and schedules post-connect initialization.
        /// </summary>
        private void OnController_DeviceConnected(object sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new EventHandler(OnController_DeviceConnected), sender, e);
                return;
            }

            var startTime = DateTime.UtcNow;
            string portForLog = null;
            int commHash = 0;

            try
            {
                // Make sure the active comm instance is subscribed (once)
                EnsureCommSubscriptions(_controller?.Comm);

                // Capture instance identity for diagnostics
                portForLog = _controller?.Comm?.PortName;
                // The hash only tags log lines so connect and disconnect entries for the same comm
                // instance can be matched up.
                commHash = _controller?.Comm?.GetHashCode() ?? 0;
                Utils.Logger.LogMedium($"[Conn] DeviceConnected -> port='{portForLog ?? "unknown"}' commHash={commHash}");

                // Determine a default verbosity from saved per-port settings (if any)
                bool savedVerbose = false;
                // A per-port verbosity saved at the previous disconnect is restored here. A port
                // with no saved value falls back to the global flag.
                if (!string.IsNullOrEmpty(portForLog) && _portVerboseStates.TryGetValue(portForLog, out bool sv))
                {
                    savedVerbose = sv;
                }

                // Compute effective verbosity: global flag or saved per-port value
                _diagnosticsVerbose = Utils.Logger.VerboseEnabled || savedVerbose;

                // Sync menu header to reflect actual state (if menu exists)
                if (_diagVerboseToggleMenuItem != null) _diagVerboseToggleMenuItem.Header = _diagnosticsVerbose ? "Disable Verbose" : "Enable Verbose";

                // Re-ensure comm subscriptions in case the new comm instance requires different subscriptions
                try
                {
                    // Called again after verbosity is recomputed, so RawDataReceived is attached
                    // or detached to match the new flag. The first call has already fixed the
                    // LogDumpProgress subscription.
                    EnsureCommSubscriptions(_controller?.Comm);
                }
                catch
                {
                    // ignore — defensive only
                }

                if (!_diagnosticsVerbose)
                {
                    _diagnosticsVerboseLineBuffer.Clear();
                    _diagnosticsVerboseLineStarted = false;
                }

                // Set UI state and remember the connected port so we can recover after a temporary connection loss
                SetUIOnDeviceConnection(true);
                // Suppresses UI change handlers while the port list and state are set
                // programmatically; finally clears it.
                _ignoreUI = true;
                _connectedPortName = portForLog;
                // Clearing the recovery port means a later insertion won't trigger a quick
                // reconnect to a port that is already connected.
                _lastConnectedPortName = null;

                if (ListBoxAvailableSerialPorts?.SelectedItem?.ToString() != _connectedPortName)
                {
                    ListBoxAvailableSerialPorts.SelectedItem = _connectedPortName;
                }

                // Ensure the ATS knows we're listening (idempotent)
                try
                {
                    EnsureSendUpdates();
                }
                catch (Exception ex)
                {
                    Utils.Logger.LogHigh($"[Conn] EnsureSendUpdates failed: {ex.Message}");
                }

                // Subscribe to broker-framed GuiLine events for this engagement and flush them to UI immediately
                try
                {
                    // The old subscription is disposed before a new one is made, so repeated
                    // connects don't leave several broker callbacks each dispatching the same
                    // event.
                    _brokerFramedSub?.Dispose();
                    // A null matcher subscribes to every broker event, and the handler filters.
                    // Callbacks may run off the UI thread, hence BeginInvoke.
                    _brokerFramedSub = MessageBroker.Instance.Subscribe(
                        evt =>
                        {
                            try
                            {
                                // Flush framed events immediately for snappier diagnostics while preserving batching for parse events
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    ProcessBrokerFramedEvent(evt);
                                }));
                            }
                            catch
                            {
                                // swallow — subscriber callbacks must not throw
                            }
                        },
                        filter: null);

                    Utils.Logger.LogMedium($"[Conn] Subscribed to broker framed events (port='{portForLog}')");
                }
                catch (Exception ex)
                {
                    Utils.Logger.LogHigh($"[Conn] Failed to subscribe to broker framed events: {ex.Message}");
                    try { _brokerFramedSub?.Dispose(); } catch { }
                    _brokerFramedSub = null;
                }

                // Also subscribe to parse-message events so we can drive UI updates (State changes, etc.)
                try
                {
                    _brokerParseSub?.Dispose();
                    _brokerParseSub = MessageBroker.Instance.Subscribe(
                        evt =>
                        {
                            try
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    ProcessBrokerParseEvent(evt);
                                }));
                            }
                            catch { }
                        },
                        filter: null);

                    Utils.Logger.LogMedium($"[Conn] Subscribed to broker parse events (port='{portForLog}')");
                }
                catch (Exception ex)
                {
                    Utils.Logger.LogHigh($"[Conn] Failed to subscribe to broker parse events: {ex.Message}");
                    try { _brokerParseSub?.Dispose(); } catch { }
                    _brokerParseSub = null;
                }

                // Quick snapshot — keep it small and robust
                try
                {
                    // A response starting with 'E' is treated as an error reply. Otherwise bytes
                    // 1–16 hold four little-endian floats: the quaternion components in the order
                    // the Quaternion constructor takes them.
                    if (_controller.SendCommandAndWaitForResponse(SerialCommand.PrimaryAxis, true, ref _responseBuffer) && _responseBuffer[0] != (byte)'E')
                    {
                        _configuredPrimaryAxis = new Interface.Quaternion(BitConverter.ToSingle(_responseBuffer, 1), BitConverter.ToSingle(_responseBuffer, 5), BitConverter.ToSingle(_responseBuffer, 9), BitConverter.ToSingle(_responseBuffer, 13));
                        float x_angle = 0, y_angle = 0, z_angle = 0;
                        Utils.ATSUtils.ToEulerAngle(_configuredPrimaryAxis, ref x_angle, ref y_angle, ref z_angle);
                        TextBoxPrimaryX.Text = Utils.ATSUtils.ToDegree(x_angle).ToString("F2");
                        TextBoxPrimaryY.Text = Utils.ATSUtils.ToDegree(y_angle).ToString("F2");
                        TextBoxPrimaryZ.Text = Utils.ATSUtils.ToDegree(z_angle).ToString("F2");
                        _renderer.DrawReferenceModel = false;
                    }
                }
                catch (Exception ex)
                {
                    Utils.Logger.LogHigh($"[Conn] PrimaryAxis quick query failed: {ex.Message}");
                }

                try
                {
                    if (_controller.SendCommandAndWaitForResponse(SerialCommand.State, true, ref _responseBuffer) && _responseBuffer[0] != (byte)'E')
                    {
                        // Byte 1 of the reply is cast directly to SystemState, and its description
                        // selects the matching combo box item.
                        ComboBoxState.SelectedItem = Utils.Enum<Interface.ATS.SystemState>.GetEnumDescription((Interface.ATS.SystemState)_responseBuffer[1]);
                    }
                }
                catch (Exception ex)
                {
                    Utils.Logger.LogHigh($"[Conn] State quick query failed: {ex.Message}");
                }

                // Do heavier device property queries & errors off the UI thread
                _ = Task.Run(() =>
                {
                    try
                    {
                        // Update errors first (background)
                        UpdateDeviceErrors();

                        // Refresh SystemConfig / VitalsConfig UI on the UI thread
                        Dispatcher.BeginInvoke(new Action(() => UpdateConfigurationWrappers()));

                        // Perform full device queries on background thread (populates buffers used by UpdateConfigurationWrappers)
                        QueryDevicePropertiesInBackground();
                    }
                    catch (Exception ex)
                    {
                        Utils.Logger.LogError($"[Conn] Post-connect background startup failed: {ex.Message}");
                    }
                });

                _logErasePerformed = false;

                // Schedule post-connect initialization to allow device startup housekeeping to complete
                _ = Task.Delay(100).ContinueWith(_ => Dispatcher.BeginInvoke(new System.Action(StartPostConnectInitialization)));
            }
            catch (Exception ex)
            {
                Utils.Logger.LogError($"[Conn] OnController_DeviceConnected threw: {ex.Message}");
                // swallow - never let event handlers crash the app
                return;
            }
            finally
            {
                // Runs even on the swallowed-exception path, so UI suppression never stays on
                // after a failed connect.
                _ignoreUI = false;
                int elapsed = (int)(DateTime.UtcNow - startTime).TotalMilliseconds;
                Utils.Logger.LogMedium($"[Conn] DeviceConnected handling complete -> port='{portForLog ?? "unknown"}' commHash={commHash} elapsed={elapsed}ms");
            }
        }

        /// <summary>
        /// Cleans up on the UI thread: aborts any running dump, saves the port's verbosity, drops
        /// comm and broker subscriptions, and remembers the port for quick reconnect.
        /// </summary>
        private void OnController_DeviceDisconnected(object sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new EventHandler(OnController_DeviceDisconnected), sender, e);
                return;
            }

            // Captured before the field is cleared at the end, so it is still available for
            // logging and for saving per-port state.
            var lastPortForLog = _connectedPortName;

            Utils.Logger.LogMedium($"[Conn] DeviceDisconnected -> lastPort='{lastPortForLog ?? "unknown"}'");

            SetUIOnDeviceConnection(false);
            // If a dump was in progress when we lost connection, abort it
            if (_dumpFlashInProgress)
            {
                // Dump teardown order: restore framed publishing, stop the inactivity timer, then
                // clean up the dump.
                RestorePublishFramedEventsIfNeeded();
                StopDumpInactivityTimer();
                Utils.Logger.LogHigh($"[Conn] Device disconnected during DumpFlash on port='{lastPortForLog}'. Aborting dump.");
                CleanupDumpFlash(true);
            }

            // Saves this port's verbosity so the next connect to the same port restores it.
            try { if (!string.IsNullOrEmpty(lastPortForLog)) _portVerboseStates[lastPortForLog] = _diagnosticsVerbose; } catch { }
            EnsureCommSubscriptions(null);

            // Unsubscribe from broker framed events on disconnect
            try { _brokerFramedSub?.Dispose(); } catch { }
            _brokerFramedSub = null;

            // Unsubscribe from broker parse events on disconnect
            try { _brokerParseSub?.Dispose(); } catch { }
            _brokerParseSub = null;

            try
            {
                if (!string.IsNullOrEmpty(lastPortForLog))
                {
                    // Non-null marks the port as the target for an automatic reattach when it
                    // reappears.
                    _lastConnectedPortName = lastPortForLog;
                }
            }
            catch
            {
                // ignore
            }

            // Sync menu header (in case disconnect happened while external state changed)
            if (_diagVerboseToggleMenuItem != null) _diagVerboseToggleMenuItem.Header = _diagnosticsVerbose ? "Disable Verbose" : "Enable Verbose";

            // Reset diagnostics buffer for a fresh session
            _diagnosticsVerboseLineBuffer.Clear();
            _diagnosticsVerboseLineStarted = false;

            // Fresh wrappers, so settings from the old device aren't shown or sent to the next
            // one.
            _sysConfig = new Interface.ATS.SystemConfigWrapper();
            _vitalConfig = new Interface.ATS.VitalConfigWrapper();
            _connectedPortName = null;

            Utils.Logger.LogMedium($"[Conn] DeviceDisconnected cleanup complete for port='{lastPortForLog ?? "unknown"}'");
        }

        private void OnSerialPortService_PortsChanged(object sender, PortsChangedArgs e)
        {
            if (!this.ListBoxAvailableSerialPorts.Dispatcher.CheckAccess())
            {
                this.ListBoxAvailableSerialPorts.Dispatcher.BeginInvoke(new EventHandler<PortsChangedArgs>(OnSerialPortService_PortsChanged), sender, e);
                return;
            }

            // The list is rebuilt on every change, emptied when the last port goes.
            _serialPorts = SerialPortService.GetAvailableSerialPorts();
            if (_serialPorts != null)
            {
                this.ListBoxAvailableSerialPorts.ItemsSource = null;
                this.ListBoxAvailableSerialPorts.ItemsSource = _serialPorts;

                // Selecting index 0 replaces the user's selection on every port change. The
                // connect handler then reselects the connected port.
                this.ListBoxAvailableSerialPorts.SelectedIndex = 0;
                this.ListBoxAvailableSerialPorts.InvalidateVisual();
            }

            if (e.EventType == EventType.Removal && e != null && e.SerialPorts.Count() > 0 && _connectedPortName != null && e.SerialPorts.Contains(_connectedPortName))
            {
                // Disconnects only when the removed ports include the one currently connected.
                _controller.Disconnect();
            }

            if (AutoConnect == false)
                return;

            if (e.EventType == EventType.Insertion
                && e.SerialPorts.Count() > 0)
            {

                // Prefer re-opening the previously connected port if available so connection "sinks" onto it.
                if (!string.IsNullOrEmpty(_lastConnectedPortName)
                    && e.SerialPorts.Contains(_lastConnectedPortName)
                    && _controller.Connected == false)
                {
                    // Debounced background reconnect (will return quickly if already running)
                    lock (_backgroundConnectLock)
                    {
                        if (_backgroundConnectRunning)
                        {
                            return;
                        }

                        _backgroundConnectRunning = true;
                    }

                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Small jitter to avoid racing with device startup/driver enumeration
                            await Task.Delay(300).ConfigureAwait(false);

                            const int maxReattachAttempts = 3;
                            // At most three attempts. The loop also ends early once the controller
                            // reports connected by any route.
                            for (int attempt = 0; attempt < maxReattachAttempts && !_controller.Connected; attempt++)
                            {
                                // If port disappeared during attempts, bail out
                                if (!SerialPortService.GetAvailableSerialPorts().Contains(_lastConnectedPortName))
                                {
                                    Utils.Logger.LogMedium($"Port {_lastConnectedPortName} disappeared during reconnect attempts; aborting quick-reconnect.");
                                    return;
                                }

                                var success = await StartConnectAsync(_lastConnectedPortName, quickReconnect: true).ConfigureAwait(false);
                                if (success)
                                {
                                    // Ensure SendUpdates is active on UI thread (if still available)
                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        try
                                        {
                                            _controller?.SendCommand(SerialCommand.SendUpdates, false, new byte[] { 1 });
                                        }
                                        catch { }
                                        // Cleared only after a successful reattach, so a failed
                                        // loop leaves the port eligible on its next insertion.
                                        _lastConnectedPortName = null;
                                    }));
                                    return;
                                }

                                // Backoff and retry
                                Utils.Logger.LogMedium($"TryReconnect attempt {attempt + 1} failed for {_lastConnectedPortName}; retrying in 500ms");
                                await Task.Delay(500).ConfigureAwait(false);
                            }
                        }
                        finally
                        {
                            lock (_backgroundConnectLock)
                            {
                                // Released in finally so an exception or early return never blocks
                                // future reconnects.
                                _backgroundConnectRunning = false;
                            }
                        }
                    });

                    return;
                }

                // Otherwise attempt a normal automatic connect to any available port (fallback)
                // Only do this when not currently connected and not already recovering a previously connected port.
                if (_connectedPortName == null)
                {
                    // The ports are copied before the background loop, which tries each in turn
                    // and stops at the first connection. An exception on one port moves on to the
                    // next.
                    string[] ports = e.SerialPorts.ToArray();
                    _ = Task.Run(async () =>
                    {
                        foreach (string s in ports)
                        {
                            try
                            {
                                await StartConnectAsync(s, timeoutMs: System.Threading.Timeout.Infinite).ConfigureAwait(false);
                                // stop once a connection has been established
                                if (_controller != null && _controller.Connected)
                                {
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                Utils.Logger.LogHigh($"Auto-connect attempt to '{s}' threw: {ex.Message}");
                            }
                        }
                    });
                }
            }
        }
    }
}
