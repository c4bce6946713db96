/*
 * Runs the device setup that follows a connection being accepted, keeping the UI thread free of
 * blocking serial waits. EnsureSendUpdates asks for continuous orientation updates once and, if
 * that fails, falls back to a DispatcherTimer that calls TrySendUpdatesOnce until it succeeds or
 * runs out of attempts. StartPostConnectInitialization turns off parse-time handling for the
 * startup commands, then waits one timer interval and runs a pass of queries on a thread-pool
 * task: VitalConfig, Config, PrimaryAxis, State, RemainingLogSpace, NumberOfLogs, CurrentTime,
 * AltitudeOffset, then SendUpdates. Each query posts its UI changes back through
 * Dispatcher.BeginInvoke. After a pass, the code either restores parse handling and stops, or
 * restarts the timer for another pass. QueryDevicePropertiesInBackground repeats the later queries
 * of that pass without the parse suppression or the retry loop.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;


// driver
using RensaTo.HwCtrl;

// interface
using RensaTo.Interface;
using RensaTo.Interface.ATS;

// utilities
using RensaTo.Utils;

namespace RensaTo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Members

        // Ensure continuous update streaming is requested. Call from UI thread when possible.
        private void EnsureSendUpdates()
        {
            // Fast path: if the controller is connected and the send does not throw, no timer is
            // involved. A disconnected controller or a thrown exception both fall through to the
            // retry loop below.
            try
            {
                // The null check has to come first, because `Connected` is read only when
                // `_controller` exists.
                if (_controller != null && _controller.Connected)
                {
                    // This sends the same command and single-byte payload { 1 } that
                    // TrySendUpdatesOnce uses on each retry. Here it is sent through SendCommand,
                    // not SendCommandAndWaitForResponse.
                    _controller.SendCommand(SerialCommand.SendUpdates, false, new byte[] { 1 });
                    Logger.LogMedium("Requested orientation updates (initial).", "EnsureSendUpdates");
                    // Returning here leaves `_sendUpdatesRetryAttempts` and the retry timer
                    // untouched.
                    return;
                }
            }
            catch (Exception ex)
            {
                // The exception is only logged. Execution continues into the retry setup, so one
                // bad send still leads to retries.
                Logger.LogError($"Initial SendUpdates failed: {ex.Message}", "EnsureSendUpdates");
            }

            // start background retry loop on UI thread
            _sendUpdatesRetryAttempts = 0;
            // The timer is created once and then reused. The Tick handler is attached only at
            // creation, so repeated calls to EnsureSendUpdates never stack extra handlers that
            // would send several commands per tick.
            if (_sendUpdatesRetryTimer == null)
            {
                _sendUpdatesRetryTimer = new DispatcherTimer();
                // SendUpdatesRetryMs sets the gap between retries. The first retry fires one full
                // interval after Start, not right away.
                _sendUpdatesRetryTimer.Interval = TimeSpan.FromMilliseconds(SendUpdatesRetryMs);
                // Each tick makes exactly one attempt. TrySendUpdatesOnce itself decides when to
                // stop the timer.
                _sendUpdatesRetryTimer.Tick += (s, e) => { TrySendUpdatesOnce(); };
            }
            try
            {
                // The counter was reset just above. Restarting therefore gives a full new budget
                // of SendUpdatesMaxAttempts attempts.
                _sendUpdatesRetryTimer?.Start();
            }
            catch (Exception ex2)
            {
                // If the timer cannot start, no retries will happen and the only trace is this log
                // entry.
                Logger.LogError($"Failed to start SendUpdates retry timer: {ex2.Message}", "EnsureSendUpdates");
            }
        }

        // Attempt a single non-blocking SendUpdates. If succeeded, stop timer. Otherwise schedule next attempt.
        private void TrySendUpdatesOnce()
        {
            // The counter goes up before the attempt, so the first logged attempt is 1 after
            // EnsureSendUpdates resets it to 0.
            _sendUpdatesRetryAttempts++;
            // `ok` stays false both when the controller is missing or disconnected and when the
            // send throws. Both cases count as a failed attempt.
            bool ok = false;
            try
            {
                // Being disconnected does not throw here; it just uses up one attempt quietly.
                if (_controller != null && _controller.Connected)
                {
                    _controller.SendCommand(SerialCommand.SendUpdates, false, new byte[] { 1 });
                    ok = true;
                }
            }
            catch (Exception ex)
            {
                // This logs the failing attempt number together with the exception text.
                Logger.LogError($"SendUpdates attempt {_sendUpdatesRetryAttempts} failed: {ex.Message}", "TrySendUpdatesOnce");
            }

            // On success the timer is stopped, so no further ticks send the command again.
            if (ok)
            {
                // Stop is wrapped in an empty catch so that a failure to stop cannot hide the
                // success log that follows.
                try { _sendUpdatesRetryTimer?.Stop(); } catch { }
                Logger.LogMedium($"SendUpdates succeeded on attempt {_sendUpdatesRetryAttempts}.", "TrySendUpdatesOnce");
                return;
            }

            // When the limit is reached the timer is stopped for good. Below the limit the timer
            // keeps running and ticks again after one interval. For example, with a limit of N,
            // the Nth failed tick is the last one.
            if (_sendUpdatesRetryAttempts >= SendUpdatesMaxAttempts)
            {
                try { _sendUpdatesRetryTimer?.Stop(); } catch { }
                // After giving up, only a new call to EnsureSendUpdates starts the attempts again.
                Logger.LogHigh($"SendUpdates failed after {_sendUpdatesRetryAttempts} attempts; giving up.", "TrySendUpdatesOnce");
            }
        }

        // Manage small staggered initialization that runs after device acceptance
        private void StopPostConnectInitialization()
        {
            // The stop is guarded and the field is nulled. A tick that later calls
            // `_postConnectInitTimer?.Start()` then does nothing, and the next start builds a
            // fresh timer.
            try { _postConnectInitTimer?.Stop(); } catch { }
            _postConnectInitTimer = null;
        }

        /// <summary>
        /// Starts the staggered post-connect pass. It first cancels any earlier run, resets the
        /// attempt counter, and sets global and per-command parse suppression for the startup
        /// queries. It then arms a one-shot DispatcherTimer whose tick runs the query pass on the
        /// thread pool. The finally block of that pass either undoes the suppression and tears the
        /// timer down, or schedules another pass. The pass ends after at most
        /// PostConnectInitMaxAttempts ticks, or after the first pass in which any counted query
        /// succeeds.
        /// </summary>
        private void StartPostConnectInitialization()
        {
            // Anything thrown while setting up, before the timer starts, is caught below. That
            // handler clears the global suppression flag.
            try
            {
                // Prevent stacking
                StopPostConnectInitialization();

                // initialize attempts
                _postConnectInitAttempts = 0;

                // Suppress parse-time handling for startup diagnostic commands so background
                // startup queries can safely consume responses without the central parser
                // invoking UI handlers on background threads.
                try { SerialController.SuppressParseCommands = true; } catch { }
                // Also add these specific commands to the targeted suppressed set
                var startupSuppress = new SerialCommand[] {
                    SerialCommand.SendUpdates,
                    SerialCommand.PrimaryAxis,
                    SerialCommand.State,
                    SerialCommand.RemainingLogSpace,
                    SerialCommand.NumberOfLogs,
                    SerialCommand.VitalConfig,
                    SerialCommand.AltitudeOffset,
                    SerialCommand.CurrentTime
                };
                // Every command added here is removed again at teardown from the same
                // `startupSuppress` array, so the set of commands added and removed always
                // matches.
                try { foreach (var s in startupSuppress) SerialController.AddParseSuppressedCommand(s); } catch { }

                // Wait a short moment after acceptance before beginning diagnostics
                _postConnectInitTimer = new DispatcherTimer();
                // PostConnectInitIntervalMs is both the delay before the first pass and the delay
                // between retry passes.
                _postConnectInitTimer.Interval = TimeSpan.FromMilliseconds(PostConnectInitIntervalMs);
                // The lambda captures `startupSuppress`. That is how the teardown, which runs many
                // ticks later, knows which commands to un-suppress.
                _postConnectInitTimer.Tick += (s, evt) =>
                {
                    // Stop this timer so it runs once; we'll restart for retries if needed
                    _postConnectInitTimer.Stop();

                    // Task.Run keeps the blocking SendCommandAndWaitForResponse calls off the UI
                    // thread. For that reason every label, combo box and renderer change below is
                    // sent through Dispatcher.BeginInvoke.
                    Task.Run(() =>
                    {
                        // Only some queries set this flag: VitalConfig and Config with a matching
                        // CRC, PrimaryAxis, and State. The log, time, altitude and update queries
                        // never affect whether the pass is retried.
                        bool anySuccess = false;
                        // Each query has its own try/catch. A failure in one query is logged and
                        // the pass moves on to the next query.
                        try
                        {
                            // Run the diagnostic queries, guarding each against failure
                            byte[] buff = new byte[512];
                            try
                            {
                                // Expected reply layout: byte 0 is checked against the Error code,
                                // bytes 1 to 4 hold a CRC32, and the structure bytes start at
                                // offset 5.
                                if (_controller.SendCommandAndWaitForResponse(SerialCommand.VitalConfig, true, ref buff, null) && buff[0] != (byte)SerialCommand.Error)
                                {
                                    byte[] crcBuffer = new byte[4];
                                    // The copy length is the marshalled size of
                                    // VitalConfiguration, so the buffer must hold at least 5 plus
                                    // that size.
                                    byte[] configBuffer = new byte[Marshal.SizeOf(typeof(VitalConfiguration))];

                                    Buffer.BlockCopy(buff, 1, crcBuffer, 0, 4);
                                    Buffer.BlockCopy(buff, 5, configBuffer, 0, configBuffer.Length);

                                    // The CRC is computed over the structure bytes only.
                                    // BitConverter reads the stored CRC in host byte order.
                                    uint crc = ATSUtils.CRC32(configBuffer, configBuffer.Length);
                                    uint configCrc = BitConverter.ToUInt32(crcBuffer, 0);

                                    // If the CRC does not match, the reply is dropped without a
                                    // log entry. Nothing is merged and this query leaves
                                    // `anySuccess` unchanged.
                                    if (configCrc == crc)
                                    {
                                        var vitalConfig = ATSUtils.ByteArrayAsVitalConfiguration(configBuffer);
                                        Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            // The merge happens on the UI thread. Every label
                                            // below reads from the merged `_vitalConfig`, not from
                                            // the freshly parsed copy.
                                            _vitalConfig.MergeConfiguration(vitalConfig);
                                            LabelDeviceType.Content = Utils.Enum<DeviceHardwareType>.GetEnumDescription((DeviceHardwareType)_vitalConfig.DeviceType);
                                            LabelSerialNumber.Content = GuiUtils.GetSanitizedCharArrayValue(_vitalConfig.SerialNumber);
                                            LabelHWVersion.Content = $"{_vitalConfig.HwVersionMajor}.{_vitalConfig.HwVersionMinor}";
                                            // ValidateFirmwareVersion is passed the new parsed
                                            // configuration, and its result sets the red/black
                                            // colour of the software version label.
                                            _deviceVersionMismatch = ValidateFirmwareVersion(ref vitalConfig);
                                            // A 0.0.0 software version shows
                                            // DevelopmentSoftwareString. Any other version shows
                                            // as major.minor.build, for example 1.4.27.
                                            LabelSWVersion.Content = (_vitalConfig.SwVersionMajor == 0 && _vitalConfig.SwVersionMinor == 0 && _vitalConfig.SwVersionBuildNumber == 0) ? DevelopmentSoftwareString : $"{_vitalConfig.SwVersionMajor}.{_vitalConfig.SwVersionMinor}.{_vitalConfig.SwVersionBuildNumber}";
                                            LabelSWVersion.Foreground = _deviceVersionMismatch ? Brushes.Red : Brushes.Black;
                                            LabelCalibrationStatus.Content = (_vitalConfig.IsCalibrated) ? CalibratedString : NotCalibratedString;
                                            if (_vitalConfig.IsCalibrated)
                                            {
                                                // The levels label is written only for a calibrated
                                                // device. An uncalibrated device leaves whatever the
                                                // label already showed.
                                                LabelCalibrationLevels.Content = "3,3,3,3";
                                            }
                                        }));
                                        // The flag is set as soon as the UI update is queued,
                                        // before that delegate has actually run.
                                        anySuccess = true;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogHigh("VitalConfig attempt failed: " + ex.Message, "StartPostConnectInitialization");
                            }

                            // Config
                            try
                            {
                                // This is the same CRC-checked layout as VitalConfig, here sized
                                // to SystemConfiguration.
                                if (_controller.SendCommandAndWaitForResponse(SerialCommand.Config, true, ref buff, null) && buff[0] != (byte)SerialCommand.Error)
                                {
                                    byte[] crcBuffer = new byte[4];
                                    byte[] configBuffer = new byte[Marshal.SizeOf(typeof(SystemConfiguration))];

                                    Buffer.BlockCopy(buff, 1, crcBuffer, 0, 4);
                                    Buffer.BlockCopy(buff, 5, configBuffer, 0, configBuffer.Length);

                                    uint crc = ATSUtils.CRC32(configBuffer, configBuffer.Length);
                                    uint configCrc = BitConverter.ToUInt32(crcBuffer, 0);

                                    if (configCrc == crc)
                                    {
                                        var sysConf = ATSUtils.ByteArrayAsConfiguration(configBuffer);
                                        Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            // The merge into `_sysConfig` is done before
                                            // VerifySystemConfiguration, so the verification sees
                                            // the merged values.
                                            _sysConfig.MergeConfiguration(sysConf, false);
                                            VerifySystemConfiguration();
                                            LabelConfigName.Content = GuiUtils.GetSanitizedCharArrayValue(_sysConfig.FriendlyName);
                                        }));
                                        anySuccess = true;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogHigh("Config attempt failed: " + ex.Message, "StartPostConnectInitialization");
                            }

                            // PrimaryAxis
                            try
                            {
                                if (_controller.SendCommandAndWaitForResponse(SerialCommand.PrimaryAxis, true, ref buff, null) && buff[0] != (byte)SerialCommand.Error)
                                {
                                    // The quaternion components are four floats at offsets 1, 5, 9
                                    // and 13, passed to the constructor in that order.
                                    var quat = new Quaternion(BitConverter.ToSingle(buff, 1),
                                                              BitConverter.ToSingle(buff, 5),
                                                              BitConverter.ToSingle(buff, 9),
                                                              BitConverter.ToSingle(buff, 13));

                                    Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        _configuredPrimaryAxis = quat;
                                        float bx = 0, by = 0, bz = 0;
                                        // ToEulerAngle writes the angles into bx, by and bz. They
                                        // are then converted with ToDegree and shown with two
                                        // decimals.
                                        ATSUtils.ToEulerAngle(_configuredPrimaryAxis, ref bx, ref by, ref bz);
                                        TextBoxPrimaryX.Text = ATSUtils.ToDegree(bx).ToString("F2");
                                        TextBoxPrimaryY.Text = ATSUtils.ToDegree(by).ToString("F2");
                                        TextBoxPrimaryZ.Text = ATSUtils.ToDegree(bz).ToString("F2");

                                        // Once a primary axis has been received, the renderer's
                                        // reference model is switched off.
                                        _renderer.DrawReferenceModel = false;
                                    }));
                                    anySuccess = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogHigh("PrimaryAxis attempt failed: " + ex.Message, "StartPostConnectInitialization");
                            }

                            // State
                            try
                            {
                                // Unlike the other queries, State counts as a success whenever the
                                // call returns true, even if the device replied with Error.
                                if (_controller.SendCommandAndWaitForResponse(SerialCommand.State, true, ref buff, null))
                                {
                                    if (buff[0] != (byte)SerialCommand.Error)
                                    {
                                        // The state is a single byte at offset 1, cast to
                                        // SystemState.
                                        byte stateValue = buff[1];
                                        Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            // `_ignoreUI` is raised around the programmatic
                                            // selection. The finally block lowers it again even if
                                            // setting SelectedItem throws.
                                            _ignoreUI = true;
                                            // SelectedItem is set to the enum's description
                                            // string, so the combo box items must be those
                                            // description strings.
                                            try { ComboBoxState.SelectedItem = Utils.Enum<SystemState>.GetEnumDescription((SystemState)stateValue); }
                                            finally { _ignoreUI = false; }
                                        }));
                                    }
                                    anySuccess = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogHigh("State attempt failed: " + ex.Message, "StartPostConnectInitialization");
                            }

                            // RemainingLogSpace - only run when configuration validated
                            try
                            {
                                // If the configuration has not been validated, this query is
                                // skipped and nothing is sent to the device.
                                if (configurationValid)
                                {
                                    if (_controller.SendCommandAndWaitForResponse(SerialCommand.RemainingLogSpace, true, ref buff, null) && buff[0] != (byte)SerialCommand.Error)
                                    {
                                        // Remaining log space is an unsigned 32-bit value at
                                        // offset 1.
                                        uint remaining = BitConverter.ToUInt32(buff, 1);
                                        // Ensure LogRateMs has a sensible value before using it
                                        if (_sysConfig.LogRateMs == 0)
                                        {
                                            // This fallback is written back into `_sysConfig` and
                                            // therefore stays after this pass. It also avoids a
                                            // division by zero on the next line.
                                            _sysConfig.LogRateMs = 100;
                                        }
                                        // The second argument is the number of samples per second
                                        // as a whole number. For example, 100 ms gives 10 and 250
                                        // ms gives 4. Any rate above 1000 ms truncates to 0.
                                        string remainingLabel = ATSUtils.ConvertLogSpaceToTime(remaining, (uint)(1000.0f / _sysConfig.LogRateMs));

                                        // For HW version >= 2, append percentage
                                        if (_vitalConfig != null && _vitalConfig.HwVersionMajor >= 2)
                                        {
                                            // The percentage uses Constants.FlashTotalSize (2^24)
                                            // as the full size. For example, 8388608 remaining shows as
                                            // 50.00%.
                                            remainingLabel += " - " + ((float)remaining / Constants.FlashTotalSize * 100.0f).ToString("F2") + "%";
                                        }

                                        Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            LabelRemainingLogSpace.Content = remainingLabel;
                                        }));

                                        // Only one dialog can appear. Below Flash100KRemaining the
                                        // critical warning is shown; otherwise, below
                                        // Flash30MRemaining, the low-space warning is shown.
                                        if (remaining < Constants.Flash100KRemaining)
                                        {
                                            Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                MessageBox.Show("Warning : Log space remaining critical. All logging will be disabled. Please dump and erase the current log data.", "Critical Log Space", MessageBoxButton.OK, MessageBoxImage.Warning);
                                            }));
                                        }
                                        else if (remaining < Constants.Flash30MRemaining)
                                        {
                                            Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                MessageBox.Show("Warning : There is very low log space remaining. Please dump and erase the current log data.", "Low Log Space", MessageBoxButton.OK, MessageBoxImage.Warning);
                                            }));
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogHigh("RemainingLogSpace query failed (background): " + ex.Message, "StartPostConnectInitialization");
                            }

                            // NumberOfLogs (only when configuration validated)
                            try
                            {
                                if (configurationValid)
                                {
                                    if (_controller.SendCommandAndWaitForResponse(SerialCommand.NumberOfLogs, true, ref buff, null) && buff[0] != (byte)SerialCommand.Error)
                                    {
                                        // The number of logs is an unsigned 16-bit value at offset
                                        // 1.
                                        ushort numLogs = BitConverter.ToUInt16(buff, 1);
                                        Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            LabelNumberOfLogs.Content = $"{numLogs}";
                                        }));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogHigh("NumberOfLogs query failed (background): " + ex.Message, "StartPostConnectInitialization");
                            }

                            // CurrentTime
                            try
                            {
                                // The time is only read on hardware 2.1 or later. For example, 2.0
                                // and 1.9 are skipped, while 2.1, 2.5 and 3.0 are queried.
                                if (_vitalConfig.HwVersionMajor >= 3 || (_vitalConfig.HwVersionMajor >= 2 && _vitalConfig.HwVersionMinor >= 1))
                                {
                                    if (_controller.SendCommandAndWaitForResponse(SerialCommand.CurrentTime, true, ref buff, null))
                                    {
                                        if (buff[0] != (byte)SerialCommand.Error)
                                        {
                                            byte[] timebuf = new byte[8];
                                            // Up to 8 bytes after the status byte are copied.
                                            // Math.Min keeps the copy within a response buffer
                                            // shorter than 9 bytes.
                                            Buffer.BlockCopy(buff, 1, timebuf, 0, Math.Min(timebuf.Length, buff.Length - 1));
                                            var dt = ATSUtils.GetTimeBufferAsDateTime(timebuf, false);
                                            Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                LabelCurrentTime.Content = dt.ToString("yyyy-MM-dd HH:mm:ss");
                                            }));
                                        }
                                        else
                                        {
                                            // An Error reply shows NotApplicable. If the call
                                            // itself returns false, the label is left unchanged.
                                            Dispatcher.BeginInvoke(new Action(() =>
                                            {
                                                LabelCurrentTime.Content = NotApplicable;
                                            }));
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogHigh("CurrentTime query failed (background): " + ex.Message, "StartPostConnectInitialization");
                            }

                            // AltitudeOffset
                            try
                            {
                                // Altitude uses its own buffer, so its reply does not share bytes
                                // with the earlier queries.
                                byte[] altBuf = new byte[512];
                                if (_controller.SendCommandAndWaitForResponse(SerialCommand.AltitudeOffset, true, ref altBuf, null))
                                {
                                    if (altBuf[0] != (byte)SerialCommand.Error)
                                    {
                                        // The offset is a single float at offset 1, shown with two
                                        // decimals.
                                        float offset = BitConverter.ToSingle(altBuf, 1);
                                        Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            LabelAltitudeOffset.Content = offset.ToString("F2");
                                        }));
                                    }
                                }
                                else
                                {
                                    // Only a failed call is logged. An Error reply leaves the
                                    // label unchanged without any log entry.
                                    Logger.LogError("Failed to obtain altitude offset (background)");
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogHigh("AltitudeOffset query failed (background): " + ex.Message, "StartPostConnectInitialization");
                            }

                            // Ensure SendUpdates
                            try
                            {
                                // This uses its own buffer and sends the payload { 1 }, the same
                                // one EnsureSendUpdates sends.
                                byte[] updBuf = new byte[512];
                                // Only request continuous updates when the parsed configuration is valid
                                if (configurationValid)
                                {
                                    // SendUpdates is the only query here called with false as its
                                    // second argument. A false return is logged but does not
                                    // change `anySuccess`.
                                    if (!_controller.SendCommandAndWaitForResponse(SerialCommand.SendUpdates, false, ref updBuf, new byte[] { 1 }))
                                    {
                                        Logger.LogError("Failed to enable orientation updates on device (background)");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogHigh("SendUpdates (background) failed: " + ex.Message, "StartPostConnectInitialization");
                            }

                            // Returning from inside the try block still runs the finally block
                            // below, so the retry-or-teardown decision is made on every pass.
                            return;
                        }
                        catch (Exception ex)
                        {
                            // This only catches exceptions that escape the per-query guards. The
                            // finally block then still counts the pass.
                            Logger.LogError("Post-connect init task threw: " + ex.Message, "StartPostConnectInitialization");
                        }
                        finally
                        {
                            // The counter is incremented on the thread-pool thread, once per pass,
                            // whether or not the pass succeeded.
                            _postConnectInitAttempts++;
                            // The pass ends when at least one counted query succeeded or the
                            // attempt limit is reached. Otherwise another pass is scheduled.
                            if (anySuccess || _postConnectInitAttempts >= PostConnectInitMaxAttempts)
                            {
                                // Teardown is posted to the UI thread, where the timer and the
                                // suppression state were set up.
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    // This log entry is written only when the limit was reached
                                    // with no successful query at all.
                                    if (_postConnectInitAttempts >= PostConnectInitMaxAttempts && !anySuccess)
                                    {
                                        Logger.LogHigh("Post-connect initialization reached max attempts without full success.", "StartPostConnectInitialization");
                                    }
                                    // Clears global suppression and removes each startup command
                                    // from the targeted set. Without this step, later replies to
                                    // these commands would skip the central parser.
                                    try { SerialController.SuppressParseCommands = false; foreach (var s in startupSuppress) SerialController.RemoveParseSuppressedCommand(s); } catch { }
                                    // This stops the timer and sets it to null, so no further pass
                                    // can be started from this run.
                                    StopPostConnectInitialization();
                                }));
                            }
                            else
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    // If StopPostConnectInitialization ran in the meantime, `?.`
                                    // makes this restart do nothing. The tick handler stops the
                                    // timer again as soon as it fires.
                                    try { _postConnectInitTimer?.Start(); } catch (Exception ex) { Logger.LogError($"Failed to restart post-connect init timer: {ex.Message}", "StartPostConnectInitialization"); }
                                }));
                            }
                        }
                    });
                };

                // Starting the timer here only arms the first wait. No query runs until the first
                // tick.
                _postConnectInitTimer.Start();
            }
            catch (Exception ex)
            {
                // Only setup failures arrive here. Failures during a pass are handled inside the
                // task.
                Logger.LogError("StartPostConnectInitialization failed: " + ex.Message, "StartPostConnectInitialization");
                try { SerialController.SuppressParseCommands = false; } catch { }
            }
        }

        // Query device properties without blocking the UI thread (guarded)
        private void QueryDevicePropertiesInBackground()
        {
            // The method does not switch threads itself: its waits block whichever thread calls
            // it, and only UI writes are posted through Dispatcher. Each query is guarded
            // separately, as in the post-connect pass, but nothing is retried and no parse
            // suppression is set.
            try
            {
                // RemainingLogSpace
                byte[] buff = new byte[512];
                try
                {
                    // `&&` short-circuits, so without a validated configuration the command is
                    // never sent.
                    if (configurationValid && _controller.SendCommandAndWaitForResponse(SerialCommand.RemainingLogSpace, true, ref buff, null) && buff[0] != (byte)SerialCommand.Error)
                    {
                        uint remaining = BitConverter.ToUInt32(buff, 1);
                        // Ensure LogRateMs has a sensible value before using it
                        if (_sysConfig.LogRateMs == 0)
                        {
                            // The fallback is stored back into `_sysConfig` and avoids dividing by
                            // zero on the next line.
                            _sysConfig.LogRateMs = 100; // fallback default
                        }
                        string remainingLabel = ATSUtils.ConvertLogSpaceToTime(remaining, (uint)(1000.0f / _sysConfig.LogRateMs));

                        // For HW version >= 2, append percentage
                        if (_vitalConfig != null && _vitalConfig.HwVersionMajor >= 2)
                        {
                            // The percentage is remaining divided by Constants.FlashTotalSize,
                            // shown with two decimals. It is only added for hardware major version
                            // 2 or higher.
                            remainingLabel += " - " + ((float)remaining / Constants.FlashTotalSize * 100.0f).ToString("F2") + "%";
                        }

                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            LabelRemainingLogSpace.Content = remainingLabel;
                        }));

                        // The thresholds are the same as in the post-connect pass: a critical
                        // warning below Flash100KRemaining, otherwise a low-space warning below
                        // Flash30MRemaining.
                        if (remaining < Constants.Flash100KRemaining)
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show("Warning : Log space remaining critical. All logging will be disabled. Please dump and erase the current log data.", "Critical Log Space", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }));
                        }
                        else if (remaining < Constants.Flash30MRemaining)
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show("Warning : There is very low log space remaining. Please dump and erase the current log data.", "Low Log Space", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogHigh("RemainingLogSpace query failed (background): " + ex.Message, "QueryDevicePropertiesInBackground");
                }

                // NumberOfLogs
                try
                {
                    // The buffer is reused from RemainingLogSpace, and the count is read as 16
                    // bits at offset 1.
                    if (configurationValid && _controller.SendCommandAndWaitForResponse(SerialCommand.NumberOfLogs, true, ref buff, null) && buff[0] != (byte)SerialCommand.Error)
                    {
                        ushort numLogs = BitConverter.ToUInt16(buff, 1);
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            LabelNumberOfLogs.Content = $"{numLogs}";
                        }));
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogHigh("NumberOfLogs query failed (background): " + ex.Message, "QueryDevicePropertiesInBackground");
                }

                // CurrentTime
                try
                {
                    // The same hardware gate applies: major 3 or higher, or major 2 with minor 1
                    // or higher.
                    if (_vitalConfig.HwVersionMajor >= 3 || (_vitalConfig.HwVersionMajor >= 2 && _vitalConfig.HwVersionMinor >= 1))
                    {
                        if (_controller.SendCommandAndWaitForResponse(SerialCommand.CurrentTime, true, ref buff, null))
                        {
                            if (buff[0] != (byte)SerialCommand.Error)
                            {
                                byte[] timebuf = new byte[8];
                                // At most 8 time bytes after the status byte are copied, limited
                                // by the buffer length.
                                Buffer.BlockCopy(buff, 1, timebuf, 0, Math.Min(timebuf.Length, buff.Length - 1));
                                var dt = ATSUtils.GetTimeBufferAsDateTime(timebuf, false);
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    LabelCurrentTime.Content = dt.ToString("yyyy-MM-dd HH:mm:ss");
                                }));
                            }
                            else
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    LabelCurrentTime.Content = NotApplicable;
                                }));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogHigh("CurrentTime query failed (background): " + ex.Message, "QueryDevicePropertiesInBackground");
                }

                // AltitudeOffset
                try
                {
                    byte[] altBuf = new byte[512];
                    // The altitude offset is read into its own buffer, as a float at offset 1 when
                    // the reply is not Error.
                    if (_controller.SendCommandAndWaitForResponse(SerialCommand.AltitudeOffset, true, ref altBuf, null))
                    {
                        if (altBuf[0] != (byte)SerialCommand.Error)
                        {
                            float offset = BitConverter.ToSingle(altBuf, 1);
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                LabelAltitudeOffset.Content = offset.ToString("F2");
                            }));
                        }
                    }
                    else
                    {
                        // Only a call that returns false is logged. An Error reply leaves the
                        // label unchanged.
                        Logger.LogError("Failed to obtain altitude offset (background)");
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogHigh("AltitudeOffset query failed (background): " + ex.Message, "QueryDevicePropertiesInBackground");
                }

                // Request orientation updates (guarded)
                try
                {
                    byte[] updBuf = new byte[512];
                    // Updates are requested only when the configuration is valid. A false return
                    // from the call is logged.
                    if (configurationValid && !_controller.SendCommandAndWaitForResponse(SerialCommand.SendUpdates, false, ref updBuf, new byte[] { 1 }))
                    {
                        Logger.LogError("Failed to enable orientation updates on device (background)");
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogHigh("SendUpdates (background) failed: " + ex.Message, "QueryDevicePropertiesInBackground");
                }
            }
            catch (Exception ex)
            {
                // This catches only exceptions thrown outside the per-query guards, such as a
                // failure while allocating the buffer.
                Logger.LogError($"QueryDevicePropertiesInBackground failed: {ex.Message}", "QueryDevicePropertiesInBackground");
            }
        }

        #endregion
    }
}
