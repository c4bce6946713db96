/*
 * Menu handlers, a background worker and disk polling together put a UF2 firmware image onto the
 * device. The image is checked and confirmed on the UI thread, the device's state is checked, a
 * bootloader command is sent, the file is copied to the FEATHERBOOT drive, the code waits for that
 * drive to go away, and then the controller is disconnected. StartConnectAsync shares one connect
 * task per port between concurrent callers and gives up waiting on it after a timeout.
 * Comm_RawDataReceived turns raw serial bytes into lines, logs them, and passes them to
 * ProcessFlashDiagnosticText while a flash run is active.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using RensaTo.HwCtrl;
using RensaTo.Interface;
using RensaTo.Interface.ATS;
using RensaTo.Properties;
using RensaTo.Utils;
using System.Net.NetworkInformation;
using Control = System.Windows.Controls.Control;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;

namespace RensaTo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Writes the current values of the static logging and broker switches as one multi-line
        /// entry at the lowest log level, so a log shows which diagnostics paths were on.
        /// </summary>
        private void DumpDiagnosticsConfig()
        {
            try
            {
                // Each entry is "Name=Value", indented two spaces in the final message; TrimEnd
                // removes the last line break that AppendLine adds.
                var lines = new[] {
                    $"Logger.VerboseEnabled={Logger.VerboseEnabled}",
                    $"Logger.AnnotateEnabled={Logger.AnnotateEnabled}",
                    $"Broker.AllowFramedWhenNotVerbose={BrokerDiagnosticsRecorder.AllowFramedWhenNotVerbose}",
                    $"Broker.SuppressFramedSummaries={BrokerDiagnosticsRecorder.SuppressFramedSummaries}",
                    $"SerialController.PublishFramedEvents={HwCtrl.SerialController.PublishFramedEvents}",
                    $"SerialController.SuppressParseCommands={HwCtrl.SerialController.SuppressParseCommands}",
                    $"BaseController.BrokerOnlyMode={BaseController.BrokerOnlyMode}"
                };
                var sb = new StringBuilder();
                sb.AppendLine("Diagnostics config:");
                foreach (var l in lines) sb.AppendLine("  " + l);
                Logger.LogLowest(sb.ToString().TrimEnd(), nameof(DumpDiagnosticsConfig));
            }
            catch (Exception ex)
            {
                // A failure here is logged at high level and swallowed, so dumping diagnostics can
                // never interrupt the caller.
                Logger.LogHigh("DumpDiagnosticsConfig failed: " + ex.Message, nameof(DumpDiagnosticsConfig));
            }
        }

        // Update Firmware menu item - validate UF2 and start a background worker to push it
        private void OnMenuItemUpdateFirmware_Click(object sender, RoutedEventArgs e)
        {
            // Menu clicks arrive on the UI thread, but a call from any other thread is queued back
            // onto the dispatcher, because every step below shows modal message boxes owned by
            // this window.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnMenuItemUpdateFirmware_Click(sender, e)));
                return;
            }

            // The controller is needed both for the state query and for the bootloader command, so
            // the update stops early when there is no live connection.
            if (_controller == null || !_controller.Connected)
            {
                System.Windows.MessageBox.Show(this, "Device not connected.", "Update Firmware", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Prevent firmware updates from entering bootloader while device is logging
            if (IsInProhibitedBootloaderState(out RensaTo.Interface.ATS.SystemState currentState))
            {
                System.Windows.MessageBox.Show(this, $"Firmware update is not allowed while device is in '{RensaTo.Utils.Enum<RensaTo.Interface.ATS.SystemState>.GetEnumDescription(currentState)}' state. Please set the device to Disarmed (or another allowed state) and try again.", "Update Firmware - Not Allowed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The default button is No, so pressing Enter on this warning cancels the update.
            string warning = "Warning - upgrading the firmware could require a factory reset and you may lose your SATS configuration.\n\nBefore you proceed, be sure to save your current configuration to your computer.\n\nContinue?";
            if (System.Windows.MessageBox.Show(this, warning, "Update Firmware", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // Pick UF2 file
            var dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "UF2 Files (*.uf2)|*.uf2|All Files (*.*)|*.*";
            dlg.Title = "Select UF2 firmware file";
            var pick = dlg.ShowDialog();
            if (pick != true) return;
            var uf2Path = dlg.FileName;

            try
            {
                // A 1,048,576-byte image is 2048 blocks of 512 and passes; an empty file or a
                // 1000-byte file is rejected before it is opened.
                var fi = new FileInfo(uf2Path);
                // Basic validation: UF2 image sizes are multiples of 512 bytes
                if (fi.Length == 0 || (fi.Length % 512) != 0)
                {
                    System.Windows.MessageBox.Show(this, "Selected file does not appear to be a valid UF2 file (file size is not a multiple of 512 bytes).", "Invalid UF2", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The header is read through its own stream, which is closed before the worker
                // thread copies the same file.
                using (var fs = File.OpenRead(uf2Path))
                {
                    var hdr = new byte[4];
                    var n = fs.Read(hdr, 0, 4);
                    if (n != 4)
                    {
                        System.Windows.MessageBox.Show(this, "Failed to read UF2 file header.", "Invalid UF2", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // The first four bytes are read as a UInt32 with BitConverter and compared
                    // with the constant the code treats as the UF2 magic.
                    var magic = BitConverter.ToUInt32(hdr, 0);
                    if (magic != 0x0A324655)
                    {
                        // If not the UF2 magic at byte0, check for 'UF2' string somewhere in the first 16 bytes
                        fs.Seek(0, SeekOrigin.Begin);
                        // Fallback check: the first 16 bytes (fewer if the file is smaller) are
                        // read again as ASCII, and the file is accepted if that text contains
                        // "UF2" anywhere.
                        var head = new byte[Math.Min(16, (int)fi.Length)];
                        fs.Read(head, 0, head.Length);
                        var txt = Encoding.ASCII.GetString(head);
                        if (!txt.Contains("UF2"))
                        {
                            System.Windows.MessageBox.Show(this, "Selected file does not contain the expected UF2 signature.", "Invalid UF2", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                }

                // Remember the selected firmware file for when the device enters bootloader
                _pendingFirmwareFilePath = uf2Path;
                System.Windows.MessageBox.Show(this, $"Firmware file validated:\n{Path.GetFileName(uf2Path)}", "UF2 Validated", MessageBoxButton.OK, MessageBoxImage.Information);
                // The pending path is stored before this last confirmation, so declining leaves it
                // set; StartFirmwareUpdateWorkflow reads the field rather than taking a parameter.
                if (System.Windows.MessageBox.Show(this, "Ready to start firmware update? The device will enter bootloader mode and push the UF2 file from the FEATHERBOOT drive to the SATS-MINI. After the push the SATS-MINI will automatically restart and RensaTo will try to automatically reconnect. You may need to manually reconnect. Continue?",
                    "Start Firmware Update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return; // user declined - do not start worker
                }

                // Returns at once after starting the worker thread; the rest of the update reports
                // back only through log entries and queued message boxes.
                StartFirmwareUpdateWorkflow();

            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to validate UF2 file: {ex.Message}");
                System.Windows.MessageBox.Show(this, $"Failed to validate UF2 file: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks the device for its state; true while it is logging (Armed or Triggered), when
        /// entering the bootloader is not allowed. Callable from any thread.
        /// </summary>
        private bool IsInProhibitedBootloaderState(out RensaTo.Interface.ATS.SystemState state)
        {
            // State is Unknown, and the result is false, whenever the query cannot be made or the
            // device replies with the Error command code, so a failed query does not block the
            // bootloader.
            state = RensaTo.Interface.ATS.SystemState.Unknown;
            byte[] reply = new byte[512];
            // The reply is read into a 512-byte buffer; the first byte is checked against
            // SerialCommand.Error and the second byte holds the state.
            if (_controller == null || !_controller.SendCommandAndWaitForResponse(RensaTo.Interface.ATS.SerialCommand.State, true, ref reply) || reply[0] == (byte)RensaTo.Interface.ATS.SerialCommand.Error)
                return false;
            state = (RensaTo.Interface.ATS.SystemState)reply[1];
            // SystemState is tested with a bitwise AND, so any state value with the Armed or
            // Triggered bit set counts as prohibited, including values that combine them with
            // other bits.
            return (state & (RensaTo.Interface.ATS.SystemState.Armed | RensaTo.Interface.ATS.SystemState.Triggered)) != 0;
        }

        private void OnMenuItemEnterBootloader_Click(object sender, RoutedEventArgs e)
        {
            // Same guards as the firmware update: a live connection, a state outside Armed and
            // Triggered, and a confirmation whose default answer is No.
            if (_controller == null || !_controller.Connected)
            {
                System.Windows.MessageBox.Show(this, "Device not connected.", "Enter Bootloader", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (IsInProhibitedBootloaderState(out RensaTo.Interface.ATS.SystemState currentState))
            {
                System.Windows.MessageBox.Show(this, $"Entering the bootloader is not allowed while device is in '{RensaTo.Utils.Enum<RensaTo.Interface.ATS.SystemState>.GetEnumDescription(currentState)}' state. Please set the device to Disarmed (or another allowed state) and try again.", "Enter Bootloader - Not Allowed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (System.Windows.MessageBox.Show(this, "The device will restart into its bootloader and disconnect. Continue?", "Enter Bootloader", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // Fire-and-forget: the command carries the ASCII payload "BOOT", no reply is awaited,
            // and nothing here waits for the drive or disconnects.
            _controller.SendCommand(RensaTo.Interface.ATS.SerialCommand.Bootloader, false, Encoding.ASCII.GetBytes("BOOT"));
        }

        /// <summary>
        /// Reads one line of the device's flash-diagnostics output into the run's state: the
        /// cleanup, erase and write steps seen, the device's latest message, and the result line,
        /// which completes the run.
        /// </summary>
        private void ProcessFlashDiagnosticText(string text)
        {
            // Null, empty and whitespace-only lines are ignored and leave the run's state
            // unchanged.
            if (string.IsNullOrWhiteSpace(text))
                return;

            // Keyword checks run on a lower-case copy, so "ERASE Complete" and "erase complete"
            // match the same way, while the stored message keeps the device's original text.
            var low = text.ToLowerInvariant();
            _flashDiagnosticsDeviceMessage = text;
            if (_logDumpProgress != null) _logDumpProgress.ProgressMessage = text;

            // The checks are independent, so one line can set several flags; for example "erase
            // begin, write" sets both the erase-start flag and the write flag.
            if (low.Contains("cleanup"))
                _flashDiagnosticsSeenCleanup = true;
            if (low.Contains("erase") && (low.Contains("start") || low.Contains("begin")))
                _flashDiagnosticsSawEraseStart = true;
            // Any line that mentions erase together with "complete" or "done" also marks the log
            // as erased and stops the cleanup fallback timer; errors from stopping the timer are
            // ignored.
            if (low.Contains("erase") && (low.Contains("complete") || low.Contains("done")))
            {
                // The log is erased by the test; the cleanup-to-erase sequence has been seen, so
                // the fallback is no longer needed.
                _flashDiagnosticsEraseCompleteSeen = true;
                _logErasePerformed = true;
                try { _flashDiagnosticsCleanupFallbackTimer?.Stop(); } catch { }
            }
            if (low.Contains("write"))
                _flashDiagnosticsSawWrite = true;

            // Matching is by substring, so "failed" and "passed" both end the run; the flags are
            // set first so that CompleteFlashDiagnostics runs with them already in place.
            if (low.Contains("result") || low.Contains("pass") || low.Contains("fail"))
            {
                _flashDiagnosticsResult = text;
                CompleteFlashDiagnostics();
            }
        }

        private void StartFirmwareUpdateWorkflow()
        {
            // Called on UI thread after user confirms starting a firmware update.
            var pending = _pendingFirmwareFilePath;
            // The file path comes from the field set by the menu handler, not from a parameter, so
            // this must run after OnMenuItemUpdateFirmware_Click has stored a validated path.
            if (string.IsNullOrEmpty(pending))
            {
                System.Windows.MessageBox.Show(this, "No pending firmware file selected.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Worker targeted at max portability (Framework 4.7.2 style threads)
            var worker = new System.Threading.Thread(() =>
            {
                // originalPort is only logged: it comes from the serial port name, or from
                // _connectedPortName when the Comm object is not a SerialCommunication or the read
                // throws.
                string originalPort = null;
                // 1) Detach runtime handler for raw data to avoid accessing freed UI context
                try
                {
                    // The raw-data handler is removed before the device resets, so bytes arriving
                    // during the bootloader transition are not parsed into the verbose and
                    // flash-diagnostics buffers.
                    if (_controller?.Comm != null)
                        _controller.Comm.RawDataReceived -= Comm_RawDataReceived;
                }
                catch { }
                try
                {
                    // Defensive: tell device to stop automatic SendUpdates messages before entering bootloader
                    try { _controller?.SendCommand(RensaTo.Interface.ATS.SerialCommand.SendUpdates, false, new byte[] { 0 }); }
                    catch (Exception ex) { Logger.LogHigh($"Failed to send SendUpdates,0 before firmware update: {ex.Message}"); }
                    // Record the port we're currently connected to so the device can return to it after reset
                    try { originalPort = _controller?.Comm != null ? ((_controller.Comm as RensaTo.HwCtrl.SerialCommunication)?.PortName ?? _connectedPortName) : null; } catch { originalPort = _connectedPortName; }
                    Logger.LogMedium("Starting firmware update. Original port: " + originalPort);

                    // Abort if device is in a state that prohibits bootloader
                    try
                    {
                        // The state is checked again on the worker thread because time has passed
                        // since the menu check; on this path the handler is reattached through the
                        // dispatcher, since the device stays connected.
                        if (IsInProhibitedBootloaderState(out RensaTo.Interface.ATS.SystemState curState))
                        {
                            Logger.LogHigh($"Firmware update aborted: device state '{RensaTo.Utils.Enum<RensaTo.Interface.ATS.SystemState>.GetEnumDescription(curState)}' prohibits entering bootloader.");
                            Dispatcher.BeginInvoke(new Action(() => System.Windows.MessageBox.Show(this, $"Cannot start firmware update while device is in '{RensaTo.Utils.Enum<RensaTo.Interface.ATS.SystemState>.GetEnumDescription(curState)}' state. Set device to Disarmed (or another allowed state) and try again.", "Update Firmware - Not Allowed", MessageBoxButton.OK, MessageBoxImage.Warning)));
                            // The device does not reset, so the raw data handler detached above is
                            // attached again.
                            Dispatcher.BeginInvoke(new Action(() => EnsureCommSubscriptions(_controller?.Comm)));
                            return;
                        }

                        // Send ASCII "BOOT" payload to the device bootloader
                        var bootPayload = Encoding.ASCII.GetBytes("BOOT");
                        // Same "BOOT" payload as the Enter Bootloader menu item; an exception here
                        // ends the worker after a message box, before any drive polling starts.
                        _controller?.SendCommand(RensaTo.Interface.ATS.SerialCommand.Bootloader, false, bootPayload);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError($"Failed to request bootloader: {ex.Message}");
                        Dispatcher.BeginInvoke(new Action(() => System.Windows.MessageBox.Show(this, $"Failed to request bootloader: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error)));
                        return;
                    }

                    // Wait for FEATHERBOOT drive to appear with INFO_UF2.TXT present
                    Logger.LogMedium("Waiting for bootloader (FEATHERBOOT) to appear...");
                    // Blocks this worker thread, not the UI, for up to 30 seconds while drives are
                    // polled.
                    var boot = WaitForFeatherBootDrive(TimeSpan.FromSeconds(30));
                    if (boot == null)
                    {
                        Logger.LogError("Bootloader drive did not appear.");
                        Dispatcher.BeginInvoke(new Action(() => System.Windows.MessageBox.Show(this, "Bootloader drive did not appear. Please ensure the device entered bootloader mode (it may reboot). Aborting firmware update.", "Bootloader Not Found", MessageBoxButton.OK, MessageBoxImage.Error)));
                        return;
                    }
                    Logger.LogMedium($"Bootloader drive '{boot.Name}' found. Copying firmware...");

                    // Copy file with retries
                    var dest = Path.Combine(boot.RootDirectory.FullName, Path.GetFileName(pending));
                    // The file keeps its own name in the drive root; for example, selecting
                    // C:\fw\app.uf2 with the drive at E:\ copies it to E:\app.uf2, overwriting any
                    // file of that name.
                    if (!CopyFileToDriveWithRetries(pending, dest, attempts: 3, delayMs: 2000))
                    {
                        Logger.LogError("Failed to copy firmware file to FEATHERBOOT.");
                        Dispatcher.BeginInvoke(new Action(() => System.Windows.MessageBox.Show(this, "Failed to copy firmware file to FEATHERBOOT. Aborting.", "Copy Failed", MessageBoxButton.OK, MessageBoxImage.Error)));
                        return;
                    }

                    // WaitForDriveGone returns quietly when its 30 seconds run out, so the code
                    // goes on to disconnect whether or not the drive has disappeared.
                    Logger.LogMedium("Firmware copied. Waiting for device to reboot...");
                    // Wait for the bootloader drive to disappear (reboot complete)
                    WaitForDriveGone(boot.Name, TimeSpan.FromSeconds(30));

                    // Request controller disconnect on UI thread to avoid cross-thread operations
                    try
                    {
                        Logger.LogMedium("Requesting controller disconnect on UI thread to allow OS re-enumeration and automatic reconnect.");
                        // Disconnect is queued to the UI thread and not awaited, so the success
                        // log line and message box below can come before the disconnect has run.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try { _controller?.Disconnect(); }
                            catch (Exception ex) { Logger.LogHigh($"Error while disconnecting controller after firmware copy (UI thread): {ex.Message}"); }
                        }));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogHigh($"Error while dispatching controller disconnect: {ex.Message}");
                    }

                    Logger.LogMedium("Firmware update complete; device will re-enumerate. Automatic reconnect (if enabled) should occur shortly.");

                    Dispatcher.BeginInvoke(new Action(() => System.Windows.MessageBox.Show(this, "Firmware file copied. Device will re-enumerate and should reconnect automatically.", "Firmware Updated", MessageBoxButton.OK, MessageBoxImage.Information)));
                }
                catch (Exception ex)
                {
                    // Any exception not caught by an inner step ends up here and is shown as a
                    // failure message on the UI thread.
                    Logger.LogError($"Firmware update workflow threw: {ex.Message}");
                    Dispatcher.BeginInvoke(new Action(() => System.Windows.MessageBox.Show(this, $"Firmware update failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error)));
                }
            });

            // Run as a dedicated background thread so it won't block UI or keep the process alive
            worker.IsBackground = true;
            // The name identifies this worker in debugger thread lists.
            worker.Name = "FirmwareUpdateWorker";
            worker.Start();
        }

        /// <summary>
        /// Polls every 250 ms until the timeout, which for 30 seconds is about 120 scans of all
        /// drives, and returns the first ready drive labelled FEATHERBOOT (case-insensitive) that
        /// holds INFO_UF2.TXT.
        /// </summary>
        private System.IO.DriveInfo WaitForFeatherBootDrive(TimeSpan timeout)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < timeout)
            {
                try
                {
                    foreach (var d in DriveInfo.GetDrives())
                    {
                        try
                        {
                            // Drives that are not ready, such as empty card readers, are skipped;
                            // an exception from one drive skips only that drive, and an exception
                            // while listing drives skips one poll.
                            if (!d.IsReady) continue;
                            if (!string.Equals(d.VolumeLabel, "FEATHERBOOT", StringComparison.OrdinalIgnoreCase)) continue;
                            // Verify the drive looks like a valid UF2 bootloader by checking for the expected marker file (INFO_UF2.TXT)
                            var infoFile = Path.Combine(d.RootDirectory.FullName, "INFO_UF2.TXT");
                            if (File.Exists(infoFile))
                            {
                                return d;
                            }
                            else
                            {
                                // A FEATHERBOOT drive without the marker file ends detection at
                                // once with null instead of polling until the timeout.
                                Logger.LogError($"Found drive '{d.Name}' labeled FEATHERBOOT but missing INFO_UF2.TXT — aborting bootloader detection.");
                                return null;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
                System.Threading.Thread.Sleep(250);
            }
            // Null after the timeout means no matching drive was found; the caller treats this as
            // a failed bootloader entry.
            return null;
        }

        /// <summary>
        /// Returns true on the first successful overwrite copy; only IOException is retried, and
        /// any other exception returns false right away.
        /// </summary>
        private bool CopyFileToDriveWithRetries(string source, string target, int attempts, int delayMs)
        {
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    File.Copy(source, target, true);
                    return true;
                }
                catch (IOException ioex)
                {
                    // The sleep also runs after the last failed attempt, so with 3 attempts and
                    // 2000 ms three IOExceptions take about 6 seconds of sleep before the method
                    // returns false.
                    Logger.LogHigh($"Copy attempt {i + 1}/{attempts} failed: {ioex.Message}");
                    System.Threading.Thread.Sleep(delayMs);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"Copy failed: {ex.Message}");
                    return false;
                }
            }
            // Reached only when every attempt threw IOException, or when attempts is zero or
            // negative and no copy is tried.
            return false;
        }

        /// <summary>
        /// Polls every 200 ms until no drive has the given root name (for example "E:\") or the
        /// timeout passes; the caller is not told which of the two happened.
        /// </summary>
        private void WaitForDriveGone(string driveName, TimeSpan timeout)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < timeout)
            {
                try
                {
                    // A drive whose Name throws counts as not matching, so one broken entry does
                    // not keep the loop waiting.
                    var found = DriveInfo.GetDrives().Any(d => { try { return string.Equals(d.Name, driveName, StringComparison.OrdinalIgnoreCase); } catch { return false; } });
                    if (!found) break;
                }
                catch { }
                System.Threading.Thread.Sleep(200);
            }
        }



        // Robust connect that can be called from UI thread (clicking Connect),
        // from background threads (like the firmware-update worker), or while
        // the message loop is active (after firmware update). This avoids
        // blocking the dispatcher and prevents duplicate concurrent connect
        // attempts for the same port.
        private async Task<bool> StartConnectAsync(string port, bool quickReconnect = false, int timeoutMs = 1200)
        {
            // A null or empty port returns false without logging or touching the UI.
            if (string.IsNullOrEmpty(port)) return false;

            bool cleanupTask = false;
            var opStart = DateTime.UtcNow;
            Logger.LogMedium($"[Conn] StartConnectAsync -> port='{port}' quick={quickReconnect} timeout={timeoutMs}ms");
            Task<bool> connectTask;
            // The lock makes lookup and registration one step, so two callers for the same port
            // cannot both start a connect; at most one task per port name is held in
            // _activeConnectTasks.
            lock (_activeConnectTasksLock)
            {
                if (!_activeConnectTasks.TryGetValue(port, out connectTask))
                {
                    connectTask = Task.Run(() =>
                    {
                        try
                        {
                            // A quick reconnect uses TryReconnect on the existing controller;
                            // otherwise Connect is called, and a null controller gives false
                            // instead of throwing.
                            if (quickReconnect && _controller != null) return _controller.TryReconnect(port);
                            return _controller?.Connect(port) == true;
                        }
                        catch (Exception ex) { Logger.LogHigh($"[Conn] connect task threw for port='{port}': {ex.Message}"); return false; }
                    });

                    // cleanupTask marks this caller as the owner: only the owner handles the UI,
                    // applies the timeout and removes the dictionary entry.
                    _activeConnectTasks[port] = connectTask;
                    cleanupTask = true;
                    Logger.LogMedium($"[Conn] Registered new connectTask for port='{port}'");
                }
            }

            // A caller that finds an existing task just awaits that task's result with no timeout
            // or UI changes, so it can wait longer than timeoutMs.
            if (!cleanupTask)
            {
                try { var r = await connectTask.ConfigureAwait(false); Logger.LogMedium($"[Conn] StartConnectAsync reused existing task -> port='{port}' result={r}"); return r; }
                catch (Exception ex) { Logger.LogHigh($"[Conn] Awaiting existing connectTask for port='{port}' failed: {ex.Message}"); return false; }
            }

            try
            {
                // The Connect button is disabled and a wait cursor shown through the dispatcher,
                // so this works whichever thread the caller runs on.
                Dispatcher.BeginInvoke(new Action(() => { try { ButtonConnect.IsEnabled = false; } catch { } try { System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait; } catch { } }));

                // With the default 1200 ms, a connect that takes 3000 ms makes WhenAny return the
                // delay at 1200 ms; the method then returns false while the connect goes on.
                var completed = await Task.WhenAny(connectTask, Task.Delay(timeoutMs)).ConfigureAwait(false);
                if (completed != connectTask)
                {
                    Logger.LogMedium($"[Conn] Connect to '{port}' timed out for UI after {timeoutMs}ms; continuing in background");
                    // The continuation restores the UI and removes the dictionary entry only if it
                    // still holds this task, so a newer task registered for the same port is left
                    // in place.
                    connectTask.ContinueWith(t =>
                    {
                        try
                        {
                            Dispatcher.BeginInvoke(new Action(() => { try { System.Windows.Input.Mouse.OverrideCursor = null; } catch { } try { ButtonConnect.IsEnabled = true; } catch { } }));
                            if (!t.Result) Logger.LogMedium($"[Conn] Background connect to '{port}' failed");
                        }
                        catch (Exception ex) { Logger.LogHigh($"[Conn] Connect continuation handler for '{port}' threw: {ex.Message}"); }
                        finally { lock (_activeConnectTasksLock) { if (_activeConnectTasks.TryGetValue(port, out var existing) && existing == t) _activeConnectTasks.Remove(port); } }
                    }, TaskScheduler.Default);

                    // The finally block still runs on this path; because the task has not
                    // finished, it leaves the entry in the dictionary, and later callers for the
                    // port share the running task until the continuation removes it.
                    return false;
                }

                // Awaiting a finished task either returns its result at once or rethrows its
                // exception, which is logged and turned into false.
                bool ok = false;
                try { ok = await connectTask.ConfigureAwait(false); } catch (Exception ex) { Logger.LogHigh($"[Conn] connectTask exception after completion for '{port}': {ex.Message}"); ok = false; }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { System.Windows.Input.Mouse.OverrideCursor = null; } catch { }
                    try { ButtonConnect.IsEnabled = true; } catch { }
                    if (!ok)
                    {
                        // The error dialog appears only when the Connect button has focus, which
                        // separates user-started connects from automatic ones; otherwise the
                        // failure is only logged.
                        if (ButtonConnect != null && ButtonConnect.IsFocused)
                            System.Windows.MessageBox.Show(this, "Failed to open port " + port + ". Ensure no other application is using the COM port and try again.", "Connection Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        else Logger.LogMedium($"[Conn] Auto/Background connect to '{port}' failed.");
                    }
                }));

                // Elapsed time runs from method entry and includes the time spent waiting to enter
                // the lock.
                var elapsed = (int)(DateTime.UtcNow - opStart).TotalMilliseconds;
                Logger.LogMedium($"[Conn] StartConnectAsync finished -> port='{port}' result={ok} elapsed={elapsed}ms");
                return ok;
            }
            finally
            {
                // Only a completed task is removed here, so a connect still running after a
                // timeout stays shared until its continuation runs.
                lock (_activeConnectTasksLock)
                {
                    if (_activeConnectTasks.TryGetValue(port, out var existing) && existing.IsCompleted)
                        _activeConnectTasks.Remove(port);
                }
                // The cursor and button are restored on every path, including the timeout path
                // where the continuation restores them again later.
                Dispatcher.BeginInvoke(new Action(() => { try { System.Windows.Input.Mouse.OverrideCursor = null; } catch { } try { ButtonConnect.IsEnabled = true; } catch { } }));
            }
        }

        // Handler for raw serial data emitted by the active SerialCommunication implementation.
        private void Comm_RawDataReceived(object sender, RensaTo.Interface.RawSerialDataEventArgs e)
        {
            // Null or empty chunks are dropped; when verbose logging is off the whole chunk is
            // dropped as well, and any partial line held from earlier chunks stays in the buffer.
            if (e == null || e.Bytes == null || e.Bytes.Length == 0) return;
            // Only handle raw bytes when verbose diagnostics is enabled. In non-verbose mode
            // the frame-mode publish path will produce framed summary logs for important lines.
            if (!Logger.VerboseEnabled) return;
            try
            {
                // ASCII-only assembly and assembled '::' verbose lines
                var sb = new StringBuilder();
                // Each byte becomes one char by direct cast, so bytes above 0x7F come out as the
                // matching Latin-1 code points.
                foreach (var b in e.Bytes)
                {
                    // Normalize newline handling: treat CR or LF as a single newline marker
                    if (b == 0x0D || b == 0x0A)
                    {
                        // treat CR or LF as a single newline marker
                        if (_diagnosticsVerboseLineBuffer.Length + sb.Length > 0)
                        {
                            // A line is the partial text carried in _diagnosticsVerboseLineBuffer
                            // plus the text from this chunk; with CRLF the LF finds both buffers
                            // empty and adds nothing, so the pair ends exactly one line.
                            var build = _diagnosticsVerboseLineBuffer.ToString() + sb.ToString();
                            // trim trailing CR/LF
                            build = build.TrimEnd('\r', '\n');
                            if (!string.IsNullOrWhiteSpace(build))
                            {
                                // The "::" prefix is added only for the log; a line already
                                // starting with it is logged as is, for example "boot ok" is
                                // logged as "::boot ok".
                                var ensurePrefix = build.StartsWith("::") ? build : "::" + build;

                                var low = ensurePrefix.ToLowerInvariant();
                                // Lines about sending logdumpcomplete are not logged, but they
                                // still go to flash diagnostics below when a flash run is active.
                                if (!low.Contains("about to send logdumpcomplete") && !low.Contains("dbg: about to send logdumpcomplete"))
                                {
                                    // Default-promote raw verbose '::' lines to HIGH so they appear in normal runs
                                    Logger.LogHigh(ensurePrefix);
                                }
                                // Reroute raw verbose '::' lines to Flash Info while a flash is in progress.
                                if (_flashDiagnosticsInProgress)
                                {
                                    // Flash diagnostics gets the unprefixed line, trimmed and with
                                    // trailing periods, exclamation marks and question marks
                                    // removed, for example "Erase complete!" becomes "Erase
                                    // complete".
                                    var combinedTrim = build.Trim().TrimEnd('.', '!', '?');
                                    try
                                    {
                                        // ProcessFlashDiagnosticText updates progress UI, so it is
                                        // queued to the dispatcher; an exception there is
                                        // swallowed and does not stop later lines.
                                        if (Dispatcher != null)
                                        {
                                            Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                try { ProcessFlashDiagnosticText(combinedTrim); } catch { }
                                            }));
                                        }
                                        else
                                        {
                                            ProcessFlashDiagnosticText(combinedTrim);
                                        }
                                    }
                                    catch { }
                                }

                                
                                // Reset buffer after emitting
                                _diagnosticsVerboseLineBuffer.Clear();
                                // The carried buffer is cleared once the line has been handled, so
                                // the next line starts empty.
                                _diagnosticsVerboseLineStarted = false;
                            }
                            else
                            {
                                // A whitespace-only line clears the buffers without logging or
                                // passing anything to flash diagnostics.
                                _diagnosticsVerboseLineBuffer.Clear();
                                _diagnosticsVerboseLineStarted = false;
                            }
                        }
                        // The per-chunk builder is cleared at each line end, so text after the
                        // line break starts a new line.
                        sb.Clear();
                    }
                    else if (b == 0x09)
                    {
                        // expand TAB to spaces (conservative)
                        sb.Append(' ', 8);
                    }
                    else
                    {
                        // accept all bytes; non-ASCII will be rendered as-is
                        sb.Append((char)b);
                    }
                }

                // Text after the last line break in this chunk is kept in the buffer and completed
                // when a later chunk brings its line break.
                if (sb.Length > 0)
                {
                    _diagnosticsVerboseLineBuffer.Append(sb.ToString());
                    _diagnosticsVerboseLineStarted = true;
                }

                // Safety: avoid unbounded growth in the verbose assembly buffer.
                if (_diagnosticsVerboseLineBuffer.Length > 16384)
                {
                    // Once the buffer passes 16384 chars without a line break, its contents are
                    // logged as one line with the same prefix and filter rules; this text is not
                    // sent to flash diagnostics.
                    var build = _diagnosticsVerboseLineBuffer.ToString();
                    if (!string.IsNullOrWhiteSpace(build))
                    {
                        var ensurePrefix = build.StartsWith("::") ? build : "::" + build;
                        var low = ensurePrefix.ToLowerInvariant();
                        if (!low.Contains("about to send logdumpcomplete") && !low.Contains("dbg: about to send logdumpcomplete"))
                        {
                            Logger.LogHigh(ensurePrefix);
                        }
                    }
                    // The buffer is cleared after the forced flush, so the next bytes start a new
                    // line even if they continue the same device output.
                    _diagnosticsVerboseLineBuffer.Clear();
                    _diagnosticsVerboseLineStarted = false;
                }
            }
            catch { }
        }
    }
}
