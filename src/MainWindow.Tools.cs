/*
 * Provides the window's device maintenance tools: factory reset, log erase, log dump and parse,
 * flash diagnostics, the debug terminal and diagnostic verbosity. Long device operations send a
 * serial command through _controller, wait on a wait handle off the UI thread, and use Dispatcher
 * to put progress and results back on the UI thread. A flash diagnostics run ends through the wait
 * handle being signalled, the one-second progress timer reaching FlashDiagnosticsTotalMs, the
 * fallback timer, or the wait thread's own timeout; each path restores the verbose state saved
 * before the run. Log parsing runs on a pool thread inside RunActionWithTemporaryVerbose, which
 * forces verbose logging for the work and restores it afterwards. The flags
 * _factoryResetInProgress and _postDumpParseInProgress stop a second factory reset or parse from
 * starting while one is active.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using GlmNet;
using Microsoft.Win32;
using OpenGL;
using RensaTo.GUI;
using RensaTo.HwCtrl;
using RensaTo.Interface;
using ProgressWindow = RensaTo.GUI.ProgressWindow;
using RensaTo.Interface.ATS;
using RensaTo.Utils;
using Timer = System.Timers.Timer;


namespace RensaTo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Factory Reset

        /// <summary>
        /// Updates the factory-reset progress window, moving itself to the UI thread first when
        /// needed. Values that arrive while the window is hidden are dropped. A null caption leaves
        /// the current message in place, so a call with 90 and null only moves the bar.
        /// </summary>
        private void UpdateFactoryResetProgress(int progress, string caption = null)
        {
            // Calls from the worker thread land here. BeginInvoke queues the update without
            // blocking the worker, and updates run in the order they were posted.
            if (!Dispatcher.CheckAccess())
            {
                // Marshal the call to the UI thread and invoke the method again
                Dispatcher.BeginInvoke(new Action(() => UpdateFactoryResetProgress(progress, caption)));
                return;
            }

            // Now running on the UI thread
            if (_factoryResetProgress.Visibility == Visibility.Visible)
            {
                // 100 means finished and closes the window instead of setting a value. Failure
                // paths never send 100; the worker closes the window and reports the failure.
                if (progress == 100)
                {
                    // Close the form
                    _factoryResetProgress.Close();
                    return;
                }
                _factoryResetProgress.Progress = progress;

                if (caption != null)
                {
                    _factoryResetProgress.ProgressMessage = caption;
                }
            }
        }

        /// <summary>
        /// Runs on its own background thread and drives the reset as a fixed chain: erase EEPROM,
        /// erase log, switch to configuration state, send the vital configuration, send the system
        /// configuration, restart. Each step starts only after the previous one is confirmed. A
        /// timeout, a rejected reply, a false return from SendCommandAndWaitForResponse or an
        /// exception ends the chain; the finally block then reports failure because progress 100
        /// was never posted.
        /// </summary>
        private void FactoryResetWorker()
        {
            try
            {
                // Both handles are cleared before any command goes out, so a signal left over from
                // an earlier erase cannot count as this run's completion.
                _eepromEraseEvent.Reset();
                _logEraseEvent.Reset();

                // Reply buffer sized like _responseBuffer. Both configuration sends reuse it, and
                // only its first byte is checked.
                byte[] response = new byte[_responseBuffer.Length];

                _controller.SendCommand(SerialCommand.EraseEEPROM, false, null);

                // Wait for a sucessfull response
                if (_eepromEraseEvent.WaitOne(EraseEEPROMTimeout))//temp, maybe have an option for faster.
                {
                        // Log Erase Next
                        UpdateFactoryResetProgress(25, "Erasing Log Data...");
                        _controller.SendCommand(SerialCommand.EraseLog, false, null);

                        // Wait~~
                        if (_logEraseEvent.WaitOne(FlashEraseTimeout))
                        {
                            // Log Erased off to config.
                            UpdateFactoryResetProgress(75, "Sending default configuration...");
                            // Moves the device into configuration state, which the two
                            // configuration sends below require.
                            _controller.SendCommand(SerialCommand.State, false, new byte[] { (byte)SystemState.Configuration });
                            Thread.Sleep(200); // Hack, It will fail the configuration if it's sent too soon after a state change, Issue with queuing in the firmware, needs inspection.

                            // Get current values from sliders to factory reset
                            VitalConfiguration defaultVitalConfig = _vitalConfig?.ToStruct() ?? ATSUtils.GetDefaultVitalConfiguration();
                            // The struct is passed by ref, so DetermineHardwareVersion can change
                            // it before it is serialised. The struct holds the window's current
                            // vital configuration when one exists, otherwise the ATSUtils
                            // defaults.
                            DetermineHardwareVersion(ref defaultVitalConfig);
                            byte[] cfgBuffer = ATSUtils.VitalConfigurationAsByteArray(defaultVitalConfig);

                            // A false return here skips the rest of the chain without logging
                            // anything. The finally block still closes the window and reports the
                            // failure.
                            if (_controller.SendCommandAndWaitForResponse(new Command { SerialCommand = SerialCommand.VitalConfig, Args = cfgBuffer, Query = false, Timeout = 500 }, ref response))
                            {
                                // ResponseErrorCode in the first byte of the reply means the
                                // device rejected the configuration.
                                if (response[0] == ResponseErrorCode)
                                {
                                    // A rejected vital configuration stops the chain before the
                                    // system configuration is sent.
                                    Logger.LogError("FAILED TO UPDATE CONFIGURATION...", "FactoryResetWorker", null, 0);
                                    return;
                                }
                                else Logger.LogError("Update complete, restarting...", "FactoryResetWorker", null, 0);

                                UpdateFactoryResetProgress(90, null);

                                // Send master system configuration
                                cfgBuffer = ATSUtils.ConfigurationAsByteArray(ATSUtils.GetDefaultSystemConfiguration());

                                // The system configuration always comes from
                                // GetDefaultSystemConfiguration. The vital configuration above, by
                                // contrast, can carry the current UI values.
                                if (_controller.SendCommandAndWaitForResponse(new Command { SerialCommand = SerialCommand.Config, Args = cfgBuffer, Query = false, Timeout = 500 }, ref response))
                                {
                                    if (response[0] == ResponseErrorCode)
                                    {
                                        Logger.LogError("FAILED TO UPDATE CONFIGURATION...", "FactoryResetWorker", null, 0);
                                        return;
                                    }

                                    // Reboot ATS
                                    _controller.SendCommand(SerialCommand.Restart, false, null);
                                    // Restart is sent without waiting for a reply. Progress 100
                                    // then closes the window, which marks the run as successful
                                    // for the finally block.
                                    UpdateFactoryResetProgress(100, null);
                                }

                            }
                        }
                        else
                        {
                            // We failed... But we don't care ...
                            Logger.LogError("TIMEOUT ERASING LOG...", "FactoryResetWorker", null, 0);
                        }
                }
                else
                {
                    // We failed... But we don't care ...
                    Logger.LogError("TIMEOUT ERASING EEPROM...", "FactoryResetWorker", null, 0);
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged here; the finally block tells the user.
                Logger.LogError($"Factory reset failed: {ex.Message}", "FactoryResetWorker", null, 0);
            }
            finally
            {
                // A run that never reached 100 failed: its window is closed and the user told.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The finally block posts this check with the same default priority as the
                    // close queued by progress 100. On success that close therefore runs first,
                    // and this check finds the window no longer visible.
                    if (_factoryResetProgress.Visibility != Visibility.Visible)
                        return;
                    _factoryResetProgress.Close();
                    MessageBox.Show(this, "Factory reset failed. See the diagnostics log for details.", "Factory Reset", MessageBoxButton.OK, MessageBoxImage.Error);
                }));

                // Re-enable all inputs in UI
                _factoryResetInProgress = false;
                // _factoryResetInProgress is cleared on the worker thread, so the menu can start a
                // new reset from this point on. Only a broker subscription that this run created
                // is disposed; one that existed before the reset is kept.
                if (_factoryResetAddedBrokerSubscription)
                {
                    try
                    {
                        // Disposal is posted to the UI thread, where the subscription was created.
                        // If posting itself throws, the subscription is disposed here directly.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try { _brokerFramedSub?.Dispose(); } catch { }
                            _brokerFramedSub = null;
                        }));
                    }
                    catch
                    {
                        try { _brokerFramedSub?.Dispose(); } catch { }
                        _brokerFramedSub = null;
                    }
                    _factoryResetAddedBrokerSubscription = false;
                }
            }
        }
        #endregion

        /// <summary>
        /// Starts a factory reset once the device is connected, no reset is already running and the
        /// user confirms. No is the default button.
        /// </summary>
        private void OnMenuItemFactoryReset_Click(object sender, RoutedEventArgs e)
        {
            if (_controller == null || !_controller.Connected)
            {
                MessageBox.Show(this, "Device not connected.", "Factory Reset", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_factoryResetInProgress)
                return;
            if (MessageBox.Show(this, "Factory reset erases the device configuration and its log, writes the default configuration and restarts the device. Continue?", "Factory Reset", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            _factoryResetInProgress = true;
            // The progress window is placed at this window's centre, from Left + Width / 2 and Top
            // + Height / 2.
            _factoryResetProgress.Show("Factory Reset", "Erasing EEPROM...", new System.Windows.Point(Left + Width / 2, Top + Height / 2), this);

            // The erase completions reach the window as framed events.
            if (_brokerFramedSub == null)
            {
                // Each broker event is handed to ProcessBrokerFramedEvent on the UI thread. The
                // flag records that this subscription belongs to the reset, so the worker's
                // finally block disposes it.
                _brokerFramedSub = MessageBroker.Instance.Subscribe(evt => Dispatcher.BeginInvoke(new Action(() => ProcessBrokerFramedEvent(evt))), filter: null);
                _factoryResetAddedBrokerSubscription = true;
            }

            // IsBackground lets the application exit without waiting for an unfinished reset.
            _factoryResetThread = new Thread(FactoryResetWorker) { IsBackground = true, Name = "FactoryResetWorker" };
            _factoryResetThread.Start();
        }

        /// <summary>
        /// Erases only the device log. On success it sets _logErasePerformed and queries the device
        /// properties again; on timeout it logs the error and tells the user.
        /// </summary>
        private void OnMenuItemEraseLog_Click(object sender, RoutedEventArgs e)
        {
            if (_controller == null || !_controller.Connected)
            {
                MessageBox.Show(this, "Device not connected.", "Erase Log", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MessageBox.Show(this, "This erases every log on the device. Continue?", "Erase Log", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            _logEraseProgress.Show("Erase Log", "Erasing log data...", new System.Windows.Point(Left + Width / 2, Top + Height / 2), this);
            // Reset before sending, so only a signal that arrives after this command can end the
            // wait.
            _logEraseEvent.Reset();
            _controller.SendCommand(SerialCommand.EraseLog, false, null);

            // The erase completion is awaited off the UI thread.
            Task.Run(() =>
            {
                // Blocks a pool thread for up to FlashEraseTimeout. The result then goes to the UI
                // thread, which closes the progress window in both outcomes.
                bool erased = _logEraseEvent.WaitOne(FlashEraseTimeout);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _logEraseProgress.Close();
                    if (!erased)
                    {
                        Logger.LogError("TIMEOUT ERASING LOG...", "OnMenuItemEraseLog_Click", null, 0);
                        MessageBox.Show(this, "Timed out waiting for the log to be erased.", "Erase Log", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    _logErasePerformed = true;
                    QueryDeviceProperties();
                }));
            });
        }

        /// <summary>
        /// Starts a log dump into a .log file the user picks. This handler only deletes the old
        /// CSV, records the target in the controller and in _pendingDumpLogFile, and sends LogData.
        /// </summary>
        private void OnMenuItemDumpLog_Click(object sender, RoutedEventArgs e)
        {
            if (_controller == null || !_controller.Connected)
            {
                MessageBox.Show(this, "Device not connected.", "Dump Log", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new SaveFileDialog { Filter = "Log Files (*.log)|*.log", DefaultExt = ".log", FileName = "ats.log" };
            if (dialog.ShowDialog(this) != true)
                return;

            // A .log being replaced takes the .csv parsed from it along, so the new dump is parsed
            // rather than the old .csv offered.
            if (File.Exists(dialog.FileName))
            {
                try { File.Delete(Path.ChangeExtension(dialog.FileName, ".csv")); }
                catch (Exception ex) { Utils.Logger.LogHigh($"Failed to remove the old parsed CSV: {ex.Message}"); }
            }

            // The raw dump goes to the chosen .log; the progress handler parses it once it is written.
            _controller.SetLogFileName(dialog.FileName);
            _pendingDumpLogFile = dialog.FileName;
            _controller.SendCommand(SerialCommand.LogData, false, null);
        }

        /// <summary>
        /// Parses a log file the user picks. The default sendUISetZero of true also clears the
        /// remembered prompt path, so the open-CSV prompt appears again for that file.
        /// </summary>
        private void OnMenuItemParseLogFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Log Files (*.log)|*.log|All Files (*.*)|*.*" };
            if (dialog.ShowDialog(this) == true)
                ParseLogFileAndShowDiagnostics(dialog.FileName);
        }

        /// <summary>
        /// Toggles the debug terminal. The menu check mark, the terminal group's visibility and the
        /// controller's DebugMode all follow the new ShowDebug value.
        /// </summary>
        private void OnMenuItemShowDebug_Click(object sender, RoutedEventArgs e)
        {
            ShowDebug = !ShowDebug;
            ToolMenu_ShowTextBoxTerminal.IsChecked = ShowDebug;
            TextBoxTerminalGroup.Visibility = ShowDebug ? Visibility.Visible : Visibility.Collapsed;
            if (_controller != null)
                _controller.DebugMode = ShowDebug;
        }

        /// <summary>
        /// Sends the terminal text with a CRLF ending and records it in the history. Empty text
        /// sends and records nothing. When there is no controller, the text is still recorded.
        /// </summary>
        private void OnButtonSend_Click(object sender, RoutedEventArgs e)
        {
            string text = TextBoxTerminal.Text;
            if (string.IsNullOrEmpty(text))
                return;

            _controller?.Send(text + "\r\n");

            // Newest last; the oldest entry goes once DebugConsoleHistoryDepth is reached.
            _previousSentData.Remove(text);
            // Removing the text first moves a repeated command to the end instead of storing it
            // twice. With depth 3 and history [a, b, c], sending b gives [a, c, b]. Sending d then
            // gives [a, c, b, d], and the loop drops a to leave [c, b, d].
            _previousSentData.Add(text);
            while (_previousSentData.Count > DebugConsoleHistoryDepth)
                _previousSentData.RemoveAt(0);
            TextBoxTerminal.Clear();
        }

        private void OnHistoryButton_Click(object sender, RoutedEventArgs e)
        {
            ShowDebugTerminalHistory(ButtonHistory);
        }

        /// <summary>
        /// Return sends the line like the Send button, and Down opens the history list anchored on
        /// the text box. Marking the event handled stops the text box's own handling of that key.
        /// </summary>
        private void OnTextBoxTerminal_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                OnButtonSend_Click(sender, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                try
                {
                    ShowDebugTerminalHistory(TextBoxTerminal);
                    e.Handled = true;
                }
                catch (Exception ex)
                {
                    Utils.Logger.LogError($"Failed to show terminal history: {ex.Message}", "OnTextBoxTerminal_PreviewKeyDown", null, 0);
                }
            }
        }

        // Restore verbose UI/state after flash diagnostics completes or times out.
        private void RestoreVerboseAfterDiagnostics()
        {
            // Puts back the verbose flag saved when flash diagnostics started. It applies that
            // flag to the logger and the comm subscriptions, and updates the menu header on the UI
            // thread.
            try
            {
                _diagnosticsVerbose = _flashDiagnosticsPrevDiagnosticsVerbose;
                Utils.Logger.VerboseEnabled = _diagnosticsVerbose;
                try { EnsureCommSubscriptions(_controller?.Comm); } catch { }
                try
                {
                    if (!Dispatcher.CheckAccess())
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try { if (_diagVerboseToggleMenuItem != null) _diagVerboseToggleMenuItem.Header = _diagnosticsVerbose ? "Disable Verbose" : "Enable Verbose"; } catch (Exception ex) { Utils.Logger.LogError($"RestoreVerboseAfterDiagnostics (UI update) failed: {ex.Message}", "RestoreVerboseAfterDiagnostics", null, 0); }
                        }));
                    }
                    else
                    {
                        if (_diagVerboseToggleMenuItem != null) _diagVerboseToggleMenuItem.Header = _diagnosticsVerbose ? "Disable Verbose" : "Enable Verbose";
                    }
                }
                catch (Exception ex) { Utils.Logger.LogError($"RestoreVerboseAfterDiagnostics (dispatcher) failed: {ex.Message}", "RestoreVerboseAfterDiagnostics", null, 0); }

                // A buffered partial verbose line is logged with the :: prefix, which is added
                // only when missing. The buffer and its started flag are then cleared, so the next
                // line starts fresh.
                if (_diagnosticsVerboseLineBuffer.Length > 0)
                {
                    string line = _diagnosticsVerboseLineBuffer.ToString();
                    Utils.Logger.LogMedium(line.StartsWith("::") ? line : "::" + line, "RestoreVerboseAfterDiagnostics", null, 0);
                    _diagnosticsVerboseLineBuffer.Clear();
                    _diagnosticsVerboseLineStarted = false;
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.LogError($"Error while restoring verbose state after diagnostics: {ex.Message}", "RestoreVerboseAfterDiagnostics", null, 0);
            }
        }

        /// <summary>
        /// Starts a destructive flash diagnostics run after confirmation. The run ends when the
        /// wait handle is signalled, when the progress timer reaches FlashDiagnosticsTotalMs and
        /// sets it, when the fallback timer fires, or when the wait thread times out. Each path
        /// stops the progress timer, restores verbosity and schedules the progress window to hide.
        /// </summary>
        private void OnMenuItemRunFlashDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            if (_controller == null || !_controller.Connected)
            {
                MessageBox.Show(this, "Device not connected", "Run Flash Diagnostics", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var res = MessageBox.Show(this,
                "Flash diagnostics will ERASE the device log data and perform destructive writes to flash.\n\n" +
                "The operation takes approximately 4 minutes 20 seconds (4:20) during which the ATS will be unresponsive.\n\n" +
                "Do you want to continue?",
                "Run Flash Diagnostics", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (res != MessageBoxResult.Yes)
                return;

            // Stop any pending fallback timer from a previous run so we don't restore verbose state
            // while a new diagnostics run is in progress.
            try { _flashDiagnosticsCleanupFallbackTimer?.Stop(); } catch { }

            // Enable verbose diagnostics while running flash diagnostics
            _flashDiagnosticsPrevDiagnosticsVerbose = _diagnosticsVerbose;
            // The previous value is saved even when verbose is already on, so the restore puts
            // back exactly the state that was active. Only an off state is switched on here.
            if (!_diagnosticsVerbose)
            {
                _diagnosticsVerbose = true;
                Utils.Logger.VerboseEnabled = true;
                try { EnsureCommSubscriptions(_controller?.Comm); } catch { }
                if (_diagVerboseToggleMenuItem != null)
                    _diagVerboseToggleMenuItem.Header = "Disable Verbose";
            }



            // Reset wait handle and start background progress reporting
            _flashDiagnosticsEvent.Reset();
            // All per-run flags are reset together, so nothing from an earlier run carries into
            // this one: seen cleanup, erase start, writes, a stored result or a pending close.
            _flashDiagnosticsInProgress = true;
            _flashDiagnosticsClosingScheduled = false;
            _flashDiagnosticsDeviceMessage = string.Empty;
            _flashDiagnosticsResult = null;
            _flashDiagnosticsSeenCleanup = false;
            _flashDiagnosticsEraseCompleteSeen = false;
            _flashDiagnosticsSawEraseStart = false;
            _flashDiagnosticsSawWrite = false;
            _logErasePerformed = false;

            // Create a fallback timer so we restore logger/diag state even if no erase sequence is seen.
            _flashDiagnosticsCleanupFallbackTimer = new DispatcherTimer();
            // A new fallback timer is made for each run. Its tick stops it first, so it fires at
            // most once, and it sets a device message before calling CompleteFlashDiagnostics.
            _flashDiagnosticsCleanupFallbackTimer.Interval = TimeSpan.FromMilliseconds(FlashDiagnosticsCleanupFallbackMs);
            _flashDiagnosticsCleanupFallbackTimer.Tick += (ts, te) =>
            {
                try
                {
                    _flashDiagnosticsCleanupFallbackTimer.Stop();
                    Utils.Logger.LogHigh("Flash diagnostics fallback timer expired waiting for cleanup->erase; forcing completion.", "OnMenuItemRunFlashDiagnostics_Click", null, 0);
                    _flashDiagnosticsDeviceMessage = "No cleanup/erase sequence observed (fallback)";
                    // Reuse CompleteFlashDiagnostics to restore verbose / logger state and hide UI
                    CompleteFlashDiagnostics();
                }
                catch (Exception ex)
                {
                    Utils.Logger.LogError($"Fallback timer handler threw: {ex.Message}", "OnMenuItemRunFlashDiagnostics_Click", null, 0);
                }
            };
            _flashDiagnosticsCleanupFallbackTimer.Start();

            // Show modal background progress window (indeterminate)
            // If the ATS disconnects we'll stop the timer and hide this window in OnConnectionLost
            _logDumpProgress.Show("Flash Diagnostics", "Running flash diagnostics (this may take ~4:20 min)...", new System.Windows.Point(Left + (Width / 2), Top + (Height / 2)), this, -1);
            _logDumpProgress.Progress = 0; // indeterminate until timer runs
            // Start time used by the one-second timer for both the elapsed-time text and the
            // percentage estimate.
            _flashDiagnosticsStart = DateTime.UtcNow;
            StartFlashDiagnosticsTimer();

            // Send command to device (query=true)
            try
            {
                // If this send throws, the handler stops the progress timer, hides the window,
                // clears the in-progress flag and restores verbosity before showing the error.
                _controller.SendCommand(SerialCommand.FlashDiagnostic, true, null);
            }
            catch (Exception ex)
            {
                Utils.Logger.LogError($"Failed to start flash diagnostic: {ex.Message}", "OnMenuItemRunFlashDiagnostics_Click", null, 0);
                StopFlashDiagnosticsTimer();
                _logDumpProgress?.Hide();
                _flashDiagnosticsInProgress = false;
                // Restore logger/diag state in case we mutated it above
                RestoreVerboseAfterDiagnostics();
                // Re-enable UI
                this.IsEnabled = true;
                MessageBox.Show(this, "Failed to start flash diagnostic. See logs for details.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Wait for event in a background thread; ensure IsEnabled gets reset on UI thread after completion
            // the final Answer line of the test is about 10s later than the real actual flash test, so the event wait must be that much longer
            // just to set a timeout on the case command is lost in ether & doesn't respond at all.
            var t = new Thread(() =>
            {
                // When the wait is signalled, no matter which code set the event,
                // CompleteFlashDiagnostics finishes the run on the UI thread. An unsignalled wait
                // takes the timeout branch below.
                bool signaled = _flashDiagnosticsEvent.WaitOne(290000);

                // Ensure cleanup on UI thread
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (signaled)
                    {
                        CompleteFlashDiagnostics();
                        return;
                    }

                    // The timeout branch sets progress to 100 and clears the in-progress flag
                    // itself. That state makes any later CompleteFlashDiagnostics call return at
                    // once.
                    StopFlashDiagnosticsTimer();
                    _flashDiagnosticsInProgress = false;
                    if (_logDumpProgress != null) _logDumpProgress.Progress = 100;
                    _flashDiagnosticsDeviceMessage = "Timed out";
                    if (_logDumpProgress != null) _logDumpProgress.ProgressMessage = _flashDiagnosticsDeviceMessage;
                    ScheduleCloseFlashDiagnostics(FlashDiagnosticsFinalizeMs);
                    Utils.Logger.LogHigh("Flash diagnostics overall timeout reached (background wait thread). Restoring UI state.", "OnMenuItemRunFlashDiagnostics_Click", null, 0);
                    // Restore logger/diag state
                    RestoreVerboseAfterDiagnostics();
                }));
            });
            t.IsBackground = true;
            t.Name = "FlashDiagnosticsWaitThread";
            t.Start();
        }

        // Progress / finalization helpers
        private void StartFlashDiagnosticsTimer()
        {
            // The timer and its tick handler are created once and reused across runs. Later calls
            // only restart it, so the handler is never attached twice.
            if (_flashDiagnosticsTimer == null)
            {
                _flashDiagnosticsTimer = new DispatcherTimer();
                _flashDiagnosticsTimer.Interval = TimeSpan.FromSeconds(1);
                _flashDiagnosticsTimer.Tick += (s, e) =>
                {
                    if (!_flashDiagnosticsInProgress)
                        return;

                    // Progress is elapsed time as a share of FlashDiagnosticsTotalMs, capped at 99
                    // so that only a real completion or timeout shows 100. A run halfway through
                    // the total shows 50.
                    double elapsedMs = (DateTime.UtcNow - _flashDiagnosticsStart).TotalMilliseconds;
                    // Show elapsed time while waiting for device
                    // Cap progress at 99 until device responds or timeout elapses
                    int estimatedPct = Math.Min(99, (int)((elapsedMs * 100.0) / FlashDiagnosticsTotalMs));
                    if (_logDumpProgress != null) _logDumpProgress.Progress = estimatedPct;
                    // The elapsed-time text appears only while no device message is set, so
                    // Completed or Timed out is never overwritten.
                    if (string.IsNullOrEmpty(_flashDiagnosticsDeviceMessage) && _logDumpProgress != null)
                        _logDumpProgress.ProgressMessage = $"Elapsed: {TimeSpan.FromMilliseconds(elapsedMs):mm\\:ss}";

                    // At 280 s the tick ends the run itself: it sets the event, so the wait
                    // thread wakes and goes through CompleteFlashDiagnostics, which clears the
                    // in-progress flag, restores verbose logging and shows the result.
                    if (elapsedMs >= FlashDiagnosticsTotalMs && !_flashDiagnosticsClosingScheduled)
                    {
                        // Timed out while device didn't complete
                        _flashDiagnosticsEvent.Set();
                        ScheduleCloseFlashDiagnostics(FlashDiagnosticsFinalizeMs);
                    }
                };
            }
            _flashDiagnosticsTimer.Start();
        }

        private void StopFlashDiagnosticsTimer()
        {
            try { _flashDiagnosticsTimer?.Stop(); } catch { }
        }

        /// <summary>
        /// Finishes a run on the UI thread. It returns early only if the run is already over and
        /// the bar already at 100. Setting the event below wakes the wait thread, which posts a
        /// second call; that second call meets this guard and returns, so the result box is shown
        /// only once.
        /// </summary>
        private void CompleteFlashDiagnostics()
        {
            // Only finalize here if not already finalized (timer or timeout may have changed state)
            if (!_flashDiagnosticsInProgress && (_logDumpProgress.Progress == 100))
                return;
            StopFlashDiagnosticsTimer();
            _flashDiagnosticsInProgress = false;
            if (_logDumpProgress != null)
            {
                _logDumpProgress.Progress = 100;
                _flashDiagnosticsDeviceMessage = "Completed";
                _logDumpProgress.ProgressMessage = _flashDiagnosticsDeviceMessage;
            }

            // Cancel any pending fallback timer so we don't restore verbose twice.
            try { _flashDiagnosticsCleanupFallbackTimer?.Stop(); } catch { }
            RestoreVerboseAfterDiagnostics();
            // Set here as well, so that when the fallback timer completes the run, the background
            // wait thread stops instead of running on to its 290 s timeout.
            _flashDiagnosticsEvent.Set();

            // Hide the progress window after a short delay, then show the captured result line
            // (or a generic message if the device sent none).
            ScheduleCloseFlashDiagnostics(FlashDiagnosticsFinalizeMs);
            // The message box is modal, so the lines after it run only once it is dismissed. The
            // close timer is already running and can hide the progress window while the box is
            // open.
            try
            {
                string userText = !string.IsNullOrEmpty(_flashDiagnosticsResult) ? _flashDiagnosticsResult : "Flash diagnostics completed (no explicit pass/fail line captured).";
                MessageBox.Show(this, userText, "Flash Diagnostics Result", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
            // clear stored result for this test run
            _flashDiagnosticsResult = null;
            _flashDiagnosticsSeenCleanup = false;
        }

        /// <summary>
        /// Hides the progress window and re-enables this window after delayMs. A request made while
        /// one is pending is ignored. The flag is cleared when the one-shot timer fires, even if
        /// hiding throws.
        /// </summary>
        private void ScheduleCloseFlashDiagnostics(int delayMs)
        {
            if (_flashDiagnosticsClosingScheduled)
                return;
            _flashDiagnosticsClosingScheduled = true;

            DispatcherTimer t = new DispatcherTimer();
            t.Interval = TimeSpan.FromMilliseconds(delayMs);
            t.Tick += (s, e) =>
            {
                try
                {
                    // Stopped first so the timer fires only once.
                    t.Stop();
                    _logDumpProgress?.Hide();
                    this.IsEnabled = true;
                }
                finally
                {
                    _flashDiagnosticsClosingScheduled = false;
                }
            };
            t.Start();
        }


        // Post-dump parse support & serialization
        private void ParseLogFileAndShowDiagnostics(string filePath, bool sendUISetZero = true)
        {
            // Parses a raw log file into a CSV beside it, posts a summary to the diagnostics pane,
            // may send UISetZeroTime and offers to open the CSV. The work runs on a pool thread
            // through RunActionWithTemporaryVerbose, so this method returns before parsing
            // finishes. A null or empty path does nothing.
            if (string.IsNullOrEmpty(filePath))
                return;

            // Clearing the remembered path lets the open-CSV prompt appear even for a file already
            // asked about.
            if (sendUISetZero)
                _postDumpPromptedFor = null;

            // Only one parse runs at a time; a request made during a parse is logged and dropped,
            // not queued. The flag is cleared in the work's finally block, or in the outer catch
            // if starting the work throws.
            if (_postDumpParseInProgress)
            {
                Utils.Logger.LogMedium($"Parse skipped because another post-dump parse is in progress: {filePath}", "ParseLogFileAndShowDiagnostics", null, 0);
                return;
            }

            _postDumpParseInProgress = true;
            try
            {
                RunActionWithTemporaryVerbose(() =>
                {
                    try
                    {
                        // read file bytes first, retries
                        byte[] dataBuffer = null; int attempts = 0;
                        while (true)
                        {
                            // The share mode lets other handles keep writing or deleting the file
                            // while it is read. An IOException starts retries: ten failed opens
                            // with nine 300 ms sleeps between them, then the user is asked. Yes
                            // restarts the count at zero; No ends the parse with an exception.
                            try { using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) using (var br = new BinaryReader(fs)) dataBuffer = br.ReadBytes((int)fs.Length); break; }
                            catch (IOException ex)
                            {
                                attempts++;
                                if (attempts < 10) { Thread.Sleep(300); continue; }
                                bool userWantsRetry = false;
                                try
                                {
                                    // Invoke blocks this pool thread until the user answers on the
                                    // UI thread.
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        var res = MessageBox.Show(this, $"Failed to parse log file.\nThe process cannot access the file:\n'{filePath}'\nbecause it is being used by another process.\n\nClick Yes to try again or No to abort parsing.", "Parse Error", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.Yes);
                                        userWantsRetry = res == MessageBoxResult.Yes;
                                    }));
                                }
                                catch { throw new Exception($"Failed to parse log file because it is locked (UI prompt failed).", ex); }
                                if (userWantsRetry) { attempts = 0; Thread.Sleep(300); continue; }
                                throw new Exception("User cancelled parse due to file lock.", ex);
                            }
                        }

                        // An empty or one-byte file ends the work quietly, with no CSV, no summary
                        // and no prompt.
                        if (dataBuffer == null || dataBuffer.Length <= 1) return;

                        // LogParser is responsible for parsing the data
                        _logParser.Clear();
                        // The parser is shared state. It is cleared before use and again in
                        // finally, so parsed data does not outlive the call.
                        _logParser.ParseLogBuffer(dataBuffer.Length, ref dataBuffer);

                        // save parsed data as CSV next to the log file
                        string csv = Path.ChangeExtension(filePath, ".csv");
                        string savedCsv = null;
                        // SaveToFile's return value, not the requested path, is used from here on.
                        // A null after a failure makes the summary and the prompt fall back to the
                        // .csv path beside the log.
                        try { savedCsv = _logParser.SaveToFile(csv, false); } catch (Exception ex) { Utils.Logger.LogHigh($"Failed to save parsed CSV: {ex.Message}", "ParseLogFileAndShowDiagnostics", null, 0); savedCsv = null; }

                        // clear the controller's log file name on the UI thread
                        try { this.Dispatcher.Invoke(() => { try { _controller?.SetLogFileName(null); } catch { } }); } catch { }

                        // build a summary of the parsed file
                        string fileSummary;
                        try
                        {
                            // Counts CSV lines by prefix, ignoring case: each line starting with
                            // Log Start, counts as a log, and each starting with Log #, counts as
                            // a line. A CSV with two Log Start, rows and 40 Log #, rows gives
                            // Logs=2, Lines=40.
                            int logs = 0; int lines = 0;
                            if (!string.IsNullOrEmpty(savedCsv) && File.Exists(savedCsv))
                            {
                                using (var sr = new StreamReader(new FileStream(savedCsv, FileMode.Open, FileAccess.Read, FileShare.Read)))
                                {
                                    string l;
                                    while ((l = sr.ReadLine()) != null)
                                    { if (l.StartsWith("Log Start,", StringComparison.OrdinalIgnoreCase)) logs++; if (l.StartsWith("Log #,", StringComparison.OrdinalIgnoreCase)) lines++; }
                                }
                                fileSummary = $"Parsed '{Path.GetFileName(filePath)}' -> Logs={logs}, Lines={lines}, CSV=\"{savedCsv}\"";
                            }
                            else fileSummary = $"Parsed '{Path.GetFileName(filePath)}' -> CSV saved to \"{Path.ChangeExtension(filePath, ".csv")}\"";
                        }
                        catch { fileSummary = $"Parsed '{Path.GetFileName(filePath)}' -> CSV saved to \"{savedCsv ?? Path.ChangeExtension(filePath, ".csv")}\""; }

                        // All post-parse steps that touch the UI or the controller are posted
                        // together to the UI thread.
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // Flush diagnostics queued during parsing
                            try { DrainUiDiagnosticQueue(); FlushDiagnosticsPending(); } catch { }


                            // queue + flush diag text created during parsing phase
                            try { EnqueueUiDiagnostic(fileSummary, null); } catch { }


                            // send UI zero-time only on request
                            if (sendUISetZero)
                            {
                                try
                                {
                                    var now = DateTime.UtcNow;
                                    // UISetZeroTime is sent only when more than UISetZeroDedupeMs
                                    // has passed since the last send. The timestamp moves only
                                    // when a send actually happens while connected.
                                    if ((now - _lastUISetZeroSent).TotalMilliseconds > UISetZeroDedupeMs)
                                    {
                                        try
                                        {
                                            if (_controller != null && _controller.Connected)
                                            {
                                                _controller.SendCommand(SerialCommand.UISetZeroTime, false, null);
                                                _lastUISetZeroSent = now;
                                            }
                                        }
                                        catch (Exception ex) { Utils.Logger.LogHigh($"UISetZeroTime send failed: {ex.Message}", "ParseLogFileAndShowDiagnostics", null, 0); }
                                    }
                                }
                                catch { }
                            }

                            // offer to open the CSV once per file
                            try
                            {
                                string openPath = !string.IsNullOrEmpty(savedCsv) ? savedCsv : Path.ChangeExtension(filePath, ".csv");
                                // Asks once per CSV path, compared without regard to case. The
                                // path is remembered whether the user answers Yes or No.
                                if (string.IsNullOrEmpty(_postDumpPromptedFor) || !string.Equals(_postDumpPromptedFor, openPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    var answer = MessageBox.Show(this, $"Parsing complete.\nCSV saved to:\n{openPath}\n\nOpen CSV now?", "Parse Complete", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.Yes);
                                    _postDumpPromptedFor = openPath;
                                    if (answer == MessageBoxResult.Yes)
                                    {
                                        // UseShellExecute opens the CSV with the program the shell
                                        // associates with its extension.
                                        try { var psi = new ProcessStartInfo(openPath) { UseShellExecute = true }; Process.Start(psi); }
                                        catch (Exception ex) { Utils.Logger.LogHigh($"Failed to open CSV '{openPath}': {ex.Message}", "ParseLogFileAndShowDiagnostics", null, 0); try { MessageBox.Show(this, $"Failed to open CSV:\n{ex.Message}", "Open CSV Failed", MessageBoxButton.OK, MessageBoxImage.Error); } catch { } }
                                    }
                                }
                            }
                            catch (Exception ex) { Utils.Logger.LogHigh($"Parse completion UI dialog failed: {ex.Message}", "ParseLogFileAndShowDiagnostics", null, 0); }
                        }));
                    }
                    catch (Exception ex)
                    {
                        Utils.Logger.LogError($"Failed to parse log file : {ex.Message}", "ParseLogFileAndShowDiagnostics", null, 0);
                        try { this.Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(this, "Failed to parse log file:\n" + ex.Message, "Parse Error", MessageBoxButton.OK, MessageBoxImage.Error))); } catch { }
                    }
                    finally
                    {
                        try { _logParser.Clear(); } catch { }
                        _postDumpParseInProgress = false;
                    }
                });
            }
            catch
            {
                // Reached only if starting the background work throws; failures inside the work
                // are handled by its own catch.
                _postDumpParseInProgress = false;
                throw;
            }
        }

        // Helper used by background post-dump actions: enable Verbose temporarily, run work, then restore prior verbose state.
        private void RunActionWithTemporaryVerbose(System.Action work)
        {
            // Turns verbose on for both _diagnosticsVerbose and the logger, runs work on a pool
            // thread, then posts a restore of both earlier values to the UI thread. The two flags
            // are saved separately because they can differ. The method returns before the work
            // finishes.
            bool prevDiagnosticsVerbose = _diagnosticsVerbose;
            bool prevLoggerVerbose = Utils.Logger.VerboseEnabled;
            try
            {
                _diagnosticsVerbose = true;
                Utils.Logger.VerboseEnabled = true;
                try { EnsureCommSubscriptions(_controller?.Comm); } catch { }
                if (_diagVerboseToggleMenuItem != null)
                    _diagVerboseToggleMenuItem.Header = "Disable Verbose";
            }
            catch { }

            // The finally block posts the restore even if work throws.
            Task.Run(() =>
            {
                try
                {
                    work?.Invoke();
                }
                finally
                {
                    // Restore verbose state on UI thread
                    try
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                _diagnosticsVerbose = prevDiagnosticsVerbose;
                                Utils.Logger.VerboseEnabled = prevLoggerVerbose;
                                try { EnsureCommSubscriptions(_controller?.Comm); } catch { }
                                if (_diagVerboseToggleMenuItem != null)
                                    _diagVerboseToggleMenuItem.Header = _diagnosticsVerbose ? "Disable Verbose" : "Enable Verbose";
                            }
                            catch { }
                        }));
                    }
                    catch { }
                }
            });
        }

        private void ClearDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            // UI-affecting clearing happens on UI thread via dispatcher
            if (!Dispatcher.CheckAccess())
            {
                // Clears the diagnostics text, the line counter and the partial verbose line. When
                // called off the UI thread, it re-posts itself to the UI thread first.
                Dispatcher.BeginInvoke(new Action(() => ClearDiagnostics_Click(sender, e)));
                return;
            }

            try
            {
                if (_sysMessages != null)
                {
                    _sysMessages.Text = string.Empty;
                    _sysMessages.CaretIndex = 0;
                }
                // Reset in-memory counters so future flushes create a fresh first line
                _diagCurrentLines = 0;
                _diagnosticsVerboseLineBuffer.Clear();
                _diagnosticsVerboseLineStarted = false; // ensure subsequent asynchronous appends don't inherit blankslate behavior
            }
            catch (Exception ex)
            {
                Utils.Logger.LogError($"Failed to clear diagnostics: {ex.Message}", "ClearDiagnostics_Click", null, 0);
            }
        }

        /// <summary>
        /// Toggles verbose diagnostics and pushes the new state to the logger, the comm
        /// subscriptions and the menu header.
        /// </summary>
        private void ToggleVerbose_Click(object sender, RoutedEventArgs e)
        {
            // Toggle the in-memory verbose flag
            _diagnosticsVerbose = !_diagnosticsVerbose;

            // Propagate to app-global logger immediately so ATS verbose also follows
            Utils.Logger.VerboseEnabled = _diagnosticsVerbose;

            // Immediately start listening for ATS verbose when UI toggles on
            try { EnsureCommSubscriptions(_controller?.Comm); } catch { }

            // update menu header if present
            if (_diagVerboseToggleMenuItem != null)
                _diagVerboseToggleMenuItem.Header = _diagnosticsVerbose ? "Disable Verbose" : "Enable Verbose";

            // When turning Verbose OFF, make sure any pending partial verbose line is flushed
            // so it doesn't linger without a timestamp when verbose is re-enabled.
            if (_diagnosticsVerbose)
            {
                // No pending verbose line is flushed here, since no content has been buffered yet;
                // the line is flushed by the first timestamped event log or by FlushDiagnosticText via PV= packets.
                Utils.Logger.LogMedium("Verbose enabled", "ToggleVerbose_Click", null, 0);
            }
            else
            {
                // The partial line is logged with the :: prefix, added only when missing. The
                // buffer is then cleared and marked as not started.
                if (_diagnosticsVerboseLineBuffer.Length > 0)
                {
                    string line = _diagnosticsVerboseLineBuffer.ToString();
                    Utils.Logger.LogMedium(line.StartsWith("::") ? line : "::" + line, "ToggleVerbose_Click", null, 0);
                    _diagnosticsVerboseLineBuffer.Clear();
                    _diagnosticsVerboseLineStarted = false;
                }
                Utils.Logger.LogMedium("Verbose disabled", "ToggleVerbose_Click", null, 0);
            }
        }
    }
}
