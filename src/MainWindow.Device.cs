/*
 * Lets the main window drive a serial-connected device: it builds the Factory and Diagnostics
 * menus at startup, mirrors the connection state in the labels, reads log space, time, errors and
 * both configurations from the device, and feeds the device orientation into the OpenGL view.
 * Every exchange goes through _controller and reuses the shared _responseBuffer. Byte 0 of a reply
 * is checked against ResponseErrorCode and the payload starts at byte 1, so each caller reads the
 * buffer straight after its own call, before the next command overwrites it.
 * UpdateConfigurationWrappers sets configurationValid, and that flag gates the log queries and the
 * update stream in QueryDeviceProperties. A timer thread updates the model orientation and posts
 * the redraw and the label update to the GL control's thread.
 */
using OpenGL;
using RensaTo.HwCtrl;
using RensaTo.Interface;
using RensaTo.Interface.ATS;
using RensaTo.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;
using System.Security.Permissions;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Xml.XPath;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using GroupBox = System.Windows.Controls.GroupBox;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Quaternion = RensaTo.Interface.Quaternion;
using Size = System.Windows.Size;

namespace RensaTo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // First response byte that signals the device rejected a command
        private const byte ResponseErrorCode = (byte)Constants.ErrorChar;

         /// <summary>
         /// Builds the startup UI: the state list, the auto-connect checkbox, the Factory menu when
         /// a license exists, and the Diagnostics submenu. Nearly every step sits in an empty
         /// catch. If one step in the outer Diagnostics block throws, the items after it are not
         /// added, but the error is swallowed and the window still opens.
         /// </summary>
         private void InitUI()
        {
            // Initialize UI
            _systemStates = Utils.Enum<SystemState>.GetEnumDescriptions();
            // Start diagnostics recorder
            Utils.BrokerDiagnosticsRecorder.Start();

            // Bind system states for UI
            ComboBoxState.ItemsSource = _systemStates;

            // The null check lets InitUI run even when the checkbox is not present in the loaded
            // layout.
            if (CheckBoxAutoConnect != null)
            {
                CheckBoxAutoConnect.IsChecked = AutoConnect;
            }

            // Create the "Factory" menu only when a license exists.
            if (ATSUtils.LicenseExists)
            {
                // The Factory menu is built only when ATSUtils.LicenseExists is true. It holds
                // Factory Setup and Reset Vital Configuration, and both handlers check the
                // connection before doing anything.
                MenuItem factoryMenu = new MenuItem() { Header = "Factory" };
                MenuItem factorySetup = new MenuItem() { Header = "Factory Setup" };
                factorySetup.Click += OnMenuItemFactorySetup_Click;
                factoryMenu.Items.Add(factorySetup);
                // Insert Factory Reset Sensors menu item
                MenuItem resetVital = new MenuItem() { Header = "Reset Vital Configuration" };
                resetVital.Click += OnMenuItemResetVital_Click;
                factoryMenu.Items.Add(resetVital);

                // The insert index is Count - 2, clamped at 0. With five top-level menus Factory
                // goes in at index 3, just before the last two. With a single menu Math.Max gives
                // 0. A failed insert is ignored and the window runs without the Factory menu.
                try
                {
                    // Insert Factory menu before the last two menus
                    MenuStrip.Items.Insert(Math.Max(0, MenuStrip.Items.Count - 2), factoryMenu);
                }
                catch
                {
                }
            }
            else
            {
                // Hide factory-only UI elements when license isn't present
                LabelCalibrationLevelsLabel.Visibility = Visibility.Hidden;
                // Hidden rather than Collapsed keeps the space these labels take in the layout, so
                // the fields around them do not shift for unlicensed users.
                LabelCalibrationLevels.Visibility = Visibility.Hidden;
            }

            // Ensure checkbox state matches persisted setting and terminal visibility matches it on startup
            try
            {
                if (ToolMenu_ShowTextBoxTerminal != null)
                {
                    ToolMenu_ShowTextBoxTerminal.IsChecked = ShowDebug;
                }
                // Collapsed removes the terminal group from the layout entirely, unlike the Hidden
                // labels above. The checkbox and the group are both set from ShowDebug, so they
                // start out in agreement.
                TextBoxTerminalGroup.Visibility = ShowDebug ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }

            // Create a Diagnostics folder with the diagnostics controls
            try
            {
                // Remove terminal from Tools menu and place it in Diagnostics
                try
                {
                    // The item is detached from Tools before it is added to Diagnostics further
                    // down. A WPF element can have only one logical parent, so adding it while it
                    // is still in Tools would throw.
                    if (ToolsMenu != null && ToolMenu_ShowTextBoxTerminal != null && ToolsMenu.Items.Contains(ToolMenu_ShowTextBoxTerminal))
                    {
                        ToolsMenu.Items.Remove(ToolMenu_ShowTextBoxTerminal);
                    }
                }
                catch { }

                // Reuses the top-level Diagnostics menu. Otherwise one is created and appended to
                // Tools.
                MenuItem diagFolder = DiagnosticsMenu;
                // An existing DiagnosticsMenu is reused. Otherwise a new folder is appended to the
                // end of Tools after a separator, and a failure there leaves the folder unattached
                // while it is still filled.
                if (diagFolder == null)
                {
                    diagFolder = new MenuItem() { Header = "Diagnostics" };
                    try
                    {
                        // Append separator then Diagnostics folder at the end of Tools menu
                        ToolsMenu.Items.Add(new Separator());
                        ToolsMenu.Items.Add(diagFolder);
                    }
                    catch { }
                }

                // Build diagnostics submenu (clear existing items first)
                try { diagFolder.Items.Clear(); } catch { }

                // The verbose item is kept in a field so its header can be switched between Enable
                // and Disable later. The header is first set to Enable and then corrected from
                // _diagnosticsVerbose at the end of this block. Clearing the folder first means a
                // rebuild does not duplicate items.
                _diagVerboseToggleMenuItem = new MenuItem() { Header = "Enable Verbose" };
                _diagVerboseToggleMenuItem.Click += ToggleVerbose_Click;
                diagFolder.Items.Add(_diagVerboseToggleMenuItem);

                // Put terminal checkbox inside Diagnostics
                if (ToolMenu_ShowTextBoxTerminal != null)
                {
                    // The same checkable item that was taken from Tools is renamed here, so its
                    // IsChecked binding to ShowDebug carries over.
                    ToolMenu_ShowTextBoxTerminal.Header = "Enable Command Terminal";
                    diagFolder.Items.Add(ToolMenu_ShowTextBoxTerminal);
                }

                // Kept in a field, like the verbose item, so other code in the class can reach it.
                _diagClearMenuItem = new MenuItem() { Header = "Clear Diagnostics Log" };
                _diagClearMenuItem.Click += ClearDiagnostics_Click;
                diagFolder.Items.Add(_diagClearMenuItem);

                var saveDiagMenuItem = new MenuItem() { Header = "Save Diagnostics Log" };
                saveDiagMenuItem.Click += OnMenuItemSaveDiagnostics_Click;
                diagFolder.Items.Add(saveDiagMenuItem);

                // Dump Flash and Run Flash Diagnostics are wired to handlers in this class. They
                // go in the Diagnostics folder, not in Tools.
                var dumpFlashMenuItem = new MenuItem() { Header = "Dump Flash" };
                dumpFlashMenuItem.Click += OnMenuItemDumpFlash_Click;
                diagFolder.Items.Add(dumpFlashMenuItem);

                var runFlashDiagMenuItem = new MenuItem() { Header = "Run Flash Diagnostics" };
                runFlashDiagMenuItem.Click += OnMenuItemRunFlashDiagnostics_Click;
                diagFolder.Items.Add(runFlashDiagMenuItem);

                // Create a Parse Log File menu item and attempt to insert it into the main Tools menu
                // immediately after the "Dump Log" menu item. This schedules the insertion on Idle to
                // ensure the Tools menu is fully constructed.
                var parseLogFileMenuItem = new MenuItem() { Header = "Parse Log File" };
                // The handler is attached now, but the item is placed in Tools later by the
                // deferred call below.
                parseLogFileMenuItem.Click += OnMenuItemParseLogFile_Click;

                // BeginInvoke at ApplicationIdle runs the delegate only after higher-priority
                // dispatcher work, such as loading and layout, has drained, so the Tools items
                // exist by then. If scheduling fails, the item is appended straight away.
                try
                {
                    // Schedule insertion to run on Idle so the Tools menu items are ready
                    Dispatcher.BeginInvoke((System.Action)(() =>
                    {
                        try
                        {
                            if (ToolsMenu != null)
                            {
                                // Forcing the template and a layout pass makes the Tools menu's
                                // items and headers available before the search. A failure in
                                // either step is ignored.
                                try { ToolsMenu.ApplyTemplate(); } catch { }
                                try { ToolsMenu.UpdateLayout(); } catch { }

                                // The search is for the first MenuItem whose header text equals
                                // "Dump Log" ignoring case. Separators and other non-MenuItem
                                // entries are skipped. A value of -1 means no match.
                                int dumpLogIndex = -1;
                                for (int i = 0; i < ToolsMenu.Items.Count; i++)
                                {
                                    if (ToolsMenu.Items[i] is MenuItem mi)
                                    {
                                        if (string.Equals(mi.Header?.ToString(), "Dump Log", StringComparison.OrdinalIgnoreCase))
                                        {
                                            dumpLogIndex = i;
                                            break;
                                        }
                                    }
                                }

                                // If Dump Log sits at index 2, Parse Log File is inserted at index
                                // 3, directly after it. With no match the item goes at the end of
                                // Tools.
                                if (dumpLogIndex >= 0 && dumpLogIndex <= ToolsMenu.Items.Count)
                                {
                                    ToolsMenu.Items.Insert(dumpLogIndex + 1, parseLogFileMenuItem);
                                }
                                else
                                {
                                    ToolsMenu.Items.Add(parseLogFileMenuItem);
                                }
                            }
                        }
                        catch
                        {
                            // Any failure during the lookup or the insert falls back to appending,
                            // so the item stays reachable.
                            try { ToolsMenu?.Items.Add(parseLogFileMenuItem); } catch { }
                        }
                    }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
                catch
                {
                    try { ToolsMenu?.Items.Add(parseLogFileMenuItem); } catch { }
                }

                // The separator splits the log and flash tools above from the power and firmware
                // actions below.
                diagFolder.Items.Add(new Separator());

                // Restart and Shutdown share SendPowerCommand, which asks for confirmation before
                // sending anything.
                var restartMenuItem = new MenuItem() { Header = "Restart SATS" };
                restartMenuItem.Click += OnMenuItemRestartSATS_Click;
                diagFolder.Items.Add(restartMenuItem);

                var shutdownMenuItem = new MenuItem() { Header = "Shutdown SATS" };
                shutdownMenuItem.Click += OnMenuItemShutdownSATS_Click;
                diagFolder.Items.Add(shutdownMenuItem);

                // Enter Bootloader and Update Firmware are the last two items in the Diagnostics
                // folder.
                var enterBootloaderMenuItem = new MenuItem() { Header = "Enter Bootloader" };
                enterBootloaderMenuItem.Click += OnMenuItemEnterBootloader_Click;
                diagFolder.Items.Add(enterBootloaderMenuItem);

                var updateFirmwareMenuItem = new MenuItem() { Header = "Update Firmware" };
                updateFirmwareMenuItem.Click += OnMenuItemUpdateFirmware_Click;
                diagFolder.Items.Add(updateFirmwareMenuItem);

                // Ensure verbose menu header matches current state
                try { _diagVerboseToggleMenuItem.Header = _diagnosticsVerbose ? "Disable Verbose" : "Enable Verbose"; } catch { }
            }
            catch
            {
                // ignore UI setup errors
            }
        }

        /// <summary>
        /// Callable from any thread. Off the UI thread it posts itself with the same argument and
        /// returns before the UI has changed. Connecting enables the state selector and sets the
        /// button to Disconnect. Disconnecting turns the indicator red, stops drawing the reference
        /// model and resets every device field.
        /// </summary>
        private void SetUIOnDeviceConnection(bool connected)
        {
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke((System.Action)(() => SetUIOnDeviceConnection(connected)));
                return;
            }

            if (connected)
            {
                Logger.LogMedium("Device Connected");
                ConnectionIndicator.Fill = Brushes.Green;
                ComboBoxState.IsEnabled = true;
                ButtonConnect.Content = "Disconnect";
            }
            else
            {
                Logger.LogMedium("Device Disconnected");
                ConnectionIndicator.Fill = Brushes.Red;
                ComboBoxState.IsEnabled = false;
                ButtonConnect.Content = "Connect";

                // Reset renderer to null device
                _renderer.DrawReferenceModel = false;
                // On disconnect the device type shows DeviceNotConnected and every other device
                // property shows NotApplicable, so no stale values from the last device remain.
                LabelDeviceType.Content = DeviceNotConnected;
                LabelSerialNumber.Content = NotApplicable;
                LabelHWVersion.Content = NotApplicable;
                LabelSWVersion.Content = NotApplicable;
                LabelRemainingLogSpace.Content = NotApplicable;
                LabelNumberOfLogs.Content = NotApplicable;
                LabelCalibrationStatus.Content = NotApplicable;
                LabelCalibrationLevels.Content = NotApplicable;
                LabelCurrentErrors.Content = NotApplicable;
                LabelCurrentTime.Content = NotApplicable;
                LabelConfigName.Content = NotApplicable;
                LabelAltitudeOffset.Content = NotApplicable;
            }
        }

        /// <summary>
        /// Reads the status values from the device and fills the labels, marshalling itself to the
        /// UI thread the same way SetUIOnDeviceConnection does. The log queries and the update
        /// request need configurationValid. The altitude and time queries run regardless.
        /// </summary>
        private void QueryDeviceProperties()
        {
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke((System.Action)(() => QueryDeviceProperties()));
                return;
            }

            // Update the status bar
            if (configurationValid && _controller.SendCommandAndWaitForResponse(SerialCommand.RemainingLogSpace, true, ref _responseBuffer))
            {
                // Bytes 1 to 4 of a non-error reply hold the remaining log space as an unsigned
                // 32-bit value.
                if (_responseBuffer[0] != ResponseErrorCode)
                {
                    uint remainingLogSpace = BitConverter.ToUInt32(_responseBuffer, 1);
                    // Avoid a division by zero when no log rate is set
                    if (_sysConfig.LogRateMs == 0)
                    {
                        // This writes the default back into _sysConfig, the same 100 ms that
                        // VerifySystemConfiguration uses.
                        _sysConfig.LogRateMs = 100;
                    }
                    // The second argument is samples per second, computed with integer division. A
                    // LogRateMs of 100 gives 10, and 250 gives 4.
                    LabelRemainingLogSpace.Content = ATSUtils.ConvertLogSpaceToTime(remainingLogSpace, (1000u / _sysConfig.LogRateMs));

                    // Hardware with major version 2 or higher also shows the space as a percentage
                    // of Constants.FlashTotalSize. Half the flash free appends " - 50.00%".
                    if (_vitalConfig != null && _vitalConfig.HwVersionMajor >= 2)
                    {
                        LabelRemainingLogSpace.Content = String.Format("{0} - {1}%", LabelRemainingLogSpace.Content, (((float)remainingLogSpace / Constants.FlashTotalSize) * 100.0f).ToString("F2"));
                    }

                    // The critical threshold is tested first, so at most one warning appears and
                    // the lower value gets the stronger message. Either dialog is modal and blocks
                    // the UI thread until dismissed.
                    if (remainingLogSpace < Constants.Flash100KRemaining)
                    {
                        _ = MessageBox.Show("Warning : Log space remaining critical. All logging will be disabled. Please dump and erase the current log data.", "Critical Log Space", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    else if (remainingLogSpace < Constants.Flash30MRemaining)
                    {
                        _ = MessageBox.Show("Warning : There is very low log space remaining. Please dump and erase the current log data.", "Low Log Space", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
            }

            // Number of logs
            if (configurationValid && _controller.SendCommandAndWaitForResponse(SerialCommand.NumberOfLogs, true, ref _responseBuffer))
            {
                if (_responseBuffer[0] != ResponseErrorCode)
                {
                    // Bytes 1 and 2 hold the log count as an unsigned 16-bit value.
                    ushort numberOfLogs = BitConverter.ToUInt16(_responseBuffer, 1);
                    LabelNumberOfLogs.Content = String.Format("{0}", numberOfLogs);
                }
            }

            // The altitude reply is not read here; only a failed exchange is logged. Unlike the
            // queries above, this runs even when configurationValid is false.
            if (!_controller.SendCommandAndWaitForResponse(SerialCommand.AltitudeOffset, true, ref _responseBuffer))
            {
                Logger.LogError("Failed to obtain altitude offset");
            }

            // Find the "Set Device Time" item in the Tools menu
            MenuItem setDeviceTimeContextMenuItem = null;
            // The Set Device Time item is found by header text equal to SetDeviceTimeString. It
            // stays null when no match exists, and each use below checks for that.
            foreach (var item in ToolsMenu.Items)
            {
                if (item is MenuItem menuItem)
                {
                    if (menuItem.Header?.ToString() == SetDeviceTimeString)
                    {
                        setDeviceTimeContextMenuItem = menuItem;
                        break;
                    }
                }
            }

            // Device time is supported from hardware 2.1 on. For example, 1.5 and 2.0 hide the
            // menu item, while 2.1, 2.4 and 3.0 query the time.
            if (_vitalConfig.HwVersionMajor >= 3 || (_vitalConfig.HwVersionMajor >= 2 && _vitalConfig.HwVersionMinor >= 1))
            {
                try
                {
                    // Current time of device
                    if (_controller.SendCommandAndWaitForResponse(SerialCommand.CurrentTime, true, ref _responseBuffer))
                    {
                        if (_responseBuffer[0] != ResponseErrorCode)
                        {
                            // Copy into byte array to convert to DateTime object
                            byte[] byteArray = new byte[8];
                            // At most 8 bytes after the status byte are copied. Math.Min keeps the
                            // copy inside a shorter reply, and any bytes not filled stay zero.
                            Buffer.BlockCopy(_responseBuffer, 1, byteArray, 0, Math.Min(byteArray.Length, _responseBuffer.Length - 1));
                            DateTime dateTime = Utils.ATSUtils.GetTimeBufferAsDateTime(byteArray);
                            LabelCurrentTime.Content = dateTime.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else
                        {
                            LabelCurrentTime.Content = NotApplicable;
                        }
                    }
                    else
                    {
                        LabelCurrentTime.Content = NotApplicable;
                    }

                    // Show the "Set Device Time" menu item
                    if (setDeviceTimeContextMenuItem != null)
                    {
                        // The item is shown even when the time could not be read, so the user can
                        // still set it. The catch below does the same.
                        setDeviceTimeContextMenuItem.Visibility = Visibility.Visible;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(String.Format("Failed to obtain device time: {0}", ex.Message));
                    if (setDeviceTimeContextMenuItem != null)
                    {
                        setDeviceTimeContextMenuItem.Visibility = Visibility.Visible;
                    }
                    LabelCurrentTime.Content = NotApplicable;
                }
            }
            else
            {
                // Hide "Set Device Time" for older HW versions
                if (setDeviceTimeContextMenuItem != null)
                {
                    setDeviceTimeContextMenuItem.Visibility = Visibility.Collapsed;
                }
            }

            // Auto-enable orientation updates (log failures)
            if (configurationValid)
            {
                // An argument of 0x01 enables the orientation stream. OnButtonConnect_Click sends
                // 0 to stop it before disconnecting.
                if (!_controller.SendCommandAndWaitForResponse(SerialCommand.SendUpdates, false, ref _responseBuffer, new byte[] { (byte)0x01 }))
                {
                    Logger.LogError("Failed to enable orientation updates on device");
                }
            }
        }

        /// <summary>
        /// Reads the vital configuration and then the system configuration. Each reply has a status
        /// byte, a 4-byte CRC at bytes 1 to 4, and the structure bytes from byte 5, sized by
        /// Marshal.SizeOf. Only data whose CRC32 matches is merged into the existing objects. A
        /// vital match sets configurationValid true and either mismatch sets it false. A failed or
        /// error vital reply leaves the flag at its previous value, and that flag is what the
        /// method returns.
        /// </summary>
        private bool UpdateConfigurationWrappers()
        {
            // Get vital configuration from the device
            if (_controller.SendCommandAndWaitForResponse(SerialCommand.VitalConfig, true, ref _responseBuffer))
            {
                if (_responseBuffer[0] != ResponseErrorCode)
                {
                    byte[] crcBuffer = new byte[4];
                    // Sizing the buffer with Marshal.SizeOf matches the byte count that
                    // ByteArrayAsVitalConfiguration converts back into the structure.
                    byte[] configBuffer = new byte[Marshal.SizeOf<VitalConfiguration>()];

                    Buffer.BlockCopy(_responseBuffer, 1, crcBuffer, 0, 4);
                    Buffer.BlockCopy(_responseBuffer, 5, configBuffer, 0, configBuffer.Length);

                    UInt32 crc = ATSUtils.CRC32(configBuffer, configBuffer.Length);
                    UInt32 configCrc = BitConverter.ToUInt32(crcBuffer, 0);

                    // On a CRC mismatch nothing is merged and the labels are left unchanged. Only
                    // configurationValid drops to false.
                    if (crc == configCrc)
                    {
                        VitalConfiguration newConfig = ATSUtils.ByteArrayAsVitalConfiguration(configBuffer);

                        // Because orientation updates are only enabled, not all information will be set. Lets take that in to account
                        _vitalConfig.MergeConfiguration(newConfig);

                        // Update info label
                        LabelDeviceType.Content = Utils.Enum<DeviceHardwareType>.GetEnumDescription((DeviceHardwareType)_vitalConfig.DeviceType);
                        LabelSerialNumber.Content = GuiUtils.GetSanitizedCharArrayValue(_vitalConfig.SerialNumber);
                        LabelHWVersion.Content = String.Format("{0}.{1}", _vitalConfig.HwVersionMajor, _vitalConfig.HwVersionMinor);

                        // The version check uses newConfig, the data freshly read from the device.
                        // The labels below show the merged _vitalConfig.
                        _deviceVersionMismatch = ValidateFirmwareVersion(ref newConfig);
                        // A version of 0.0.0 is shown as DevelopmentSoftwareString rather than as
                        // numbers.
                        if (_vitalConfig.SwVersionMajor == 0 && _vitalConfig.SwVersionMinor == 0 && _vitalConfig.SwVersionBuildNumber == 0)
                        {
                            LabelSWVersion.Content = DevelopmentSoftwareString;
                        }
                        else
                        {
                            LabelSWVersion.Content = String.Format("{0}.{1}.{2}", _vitalConfig.SwVersionMajor, _vitalConfig.SwVersionMinor, _vitalConfig.SwVersionBuildNumber);
                        }
                        LabelSWVersion.Foreground = _deviceVersionMismatch ? Brushes.Red : Brushes.Black;
                        // The modal mismatch dialog appears on every call that finds a mismatch,
                        // including the re-reads after setup or reset.
                        if (_deviceVersionMismatch)
                        {
                            ShowDeviceVersionMismatchDialog();
                        }
                        LabelCalibrationStatus.Content = _vitalConfig.IsCalibrated ? CalibratedString : NotCalibratedString;
                        // The levels label is set only when the device is calibrated. Otherwise it
                        // keeps whatever it showed before.
                        if (_vitalConfig.IsCalibrated)
                        {
                            LabelCalibrationLevels.Content = "3,3,3,3";
                        }
                        configurationValid = true;
                    }
                    else
                    {
                        configurationValid = false;
                    }
                }
            }

            // Get system configuration from the device
            if (_controller.SendCommandAndWaitForResponse(SerialCommand.Config, true, ref _responseBuffer))
            {
                if (_responseBuffer[0] != ResponseErrorCode)
                {
                    byte[] crcBuffer = new byte[4];
                    byte[] configBuffer = new byte[Marshal.SizeOf<SystemConfiguration>()];

                    Buffer.BlockCopy(_responseBuffer, 1, crcBuffer, 0, 4);
                    Buffer.BlockCopy(_responseBuffer, 5, configBuffer, 0, configBuffer.Length);

                    UInt32 crc = ATSUtils.CRC32(configBuffer, configBuffer.Length);
                    UInt32 configCrc = BitConverter.ToUInt32(crcBuffer, 0);

                    if (crc == configCrc)
                    {
                        SystemConfiguration newConfig = ATSUtils.ByteArrayAsConfiguration(configBuffer);

                        // Because orientation updates are only enabled, not all information will be set. Lets take that in to account
                        _sysConfig.MergeConfiguration(newConfig, false);

                        VerifySystemConfiguration();

                        LabelConfigName.Content = GuiUtils.GetSanitizedCharArrayValue(_sysConfig.FriendlyName);
                    }
                    else
                    {
                        configurationValid = false;
                    }

                    // This dialog sits inside the system-reply block. A vital CRC failure is
                    // reported only when the system query returned a non-error reply.
                    if (!configurationValid)
                    {
                        MessageBox.Show(this, "System Configuration error. Factory Reset required.", "Configuration Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
            return configurationValid;

        }

        /// <summary>
        /// Verifies that some parameters on the configuration are valid
        /// </summary>
        private void VerifySystemConfiguration()
        {
            // A zero log rate is replaced with 100 ms. QueryDeviceProperties divides 1000 by
            // LogRateMs.
            if (_sysConfig.LogRateMs == 0)
            {
                _sysConfig.LogRateMs = 100;
            }
        }

        /// <summary>
        /// A missing file returns false without logging. Only an exception during loading or lookup
        /// is logged.
        /// </summary>
        private bool CheckLicense()
        {
            try
            {
                if (File.Exists(LICENSE_FILE))
                {
                    FileStream stream = new FileStream(LICENSE_FILE, FileMode.Open);
                    XDocument xmlDocument = XDocument.Load(stream);

                    // Get the id value of the device
                    string deviceID = xmlDocument.XPathSelectElement("/RensaTo/DeviceID").Value;
                    // The license counts only when the file exists, parses, has a
                    // /RensaTo/DeviceID element and the ID verifies. Any exception, including
                    // a missing element, is logged and yields false.
                    return Hash.VerifyDeviceID(deviceID);
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.LogError(String.Format("Failed to load License File : {0}", ex.Message));
            }
            return false;
        }

        /// <summary>
        /// ToEulerAngle fills pitch, yaw and roll through ref, in that argument order. The X, Y and
        /// Z boxes show pitch, yaw and roll in degrees with two decimals. The render timer posts
        /// this call to the GL control's thread.
        /// </summary>
        private void UpdateOrientationLabels(Quaternion quat)
        {
            float roll = 0.0f;
            float pitch = 0.0f;
            float yaw = 0.0f;

            ATSUtils.ToEulerAngle(quat, ref pitch, ref yaw, ref roll);

            // Bind values to UI Labels
            TextBoxOrientationX.Text = ATSUtils.ToDegree(pitch).ToString("F2");
            TextBoxOrientationY.Text = ATSUtils.ToDegree(yaw).ToString("F2");
            TextBoxOrientationZ.Text = ATSUtils.ToDegree(roll).ToString("F2");
        }

        /// <summary>
        /// Overwrites only the two hardware version fields of config when the exchange succeeds,
        /// using a 500 ms timeout. On failure config keeps its incoming values. The vital reset
        /// uses this so the default configuration carries the device's hardware version.
        /// </summary>
        private void DetermineHardwareVersion(ref VitalConfiguration config)
        {
            if (_controller.SendCommandAndWaitForResponse(new Command() { SerialCommand = SerialCommand.HardwareVersion, Query = true, Timeout = 500 }, ref _responseBuffer))
            {
                // Bytes 1 and 2 hold major and minor.
                config.HwVersionMajor = _responseBuffer[1];
                config.HwVersionMinor = _responseBuffer[2];
            }
        }

        /// <summary>
        /// Returns true only for a real mismatch. An application version of 1.0.0 or a device
        /// version of 0.0.0 counts as a match. Otherwise only major and minor are compared, so with
        /// the application at 2.3.7, device 2.3.1 matches and device 2.4.0 does not. Fewer than
        /// three version parts, or a part that does not parse as a byte, reaches the catch and
        /// returns false. config is not changed.
        /// </summary>
        private bool ValidateFirmwareVersion(ref VitalConfiguration config)
        {
            try
            {
                string[] version = GuiUtils.GetApplicationVersion().Split('.');
                byte[] convertedVersion = new byte[3] { Byte.Parse(version[0]), Byte.Parse(version[1]), Byte.Parse(version[2]) };
                if (convertedVersion[0] == 1 && convertedVersion[1] == 0 && convertedVersion[2] == 0)
                    return false;     // Developer mode

                if (config.SwVersionMajor == 0 && config.SwVersionMinor == 0 && config.SwVersionBuildNumber == 0)
                {
                    return false;
                }

                if (config.SwVersionMajor != convertedVersion[0] || config.SwVersionMinor != convertedVersion[1])
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the offset as a single argument byte and returns bytes 1 and 2 of a non-error
        /// reply. A return of 0 covers both a failed exchange and an error reply.
        /// </summary>
        private ushort GetConfigSize(byte configOffset)
        {
            if (_controller.SendCommandAndWaitForResponse(SerialCommand.GetConfigSize, true, ref _responseBuffer, new byte[] { configOffset }))
            {
                if (_responseBuffer[0] != ResponseErrorCode)
                    return BitConverter.ToUInt16(_responseBuffer, 1);
            }

            return 0;
        }

        /// <summary>
        /// The six argument bytes are the address at 0 to 3 and the size at 4 to 5, in
        /// BitConverter's byte order. The reply has a status byte, an echoed length at bytes 1 and
        /// 2, then the data. For a size of 16, the data is copied only when the echo reads 16,
        /// taking 16 bytes from offset 3. Anything else returns null.
        /// </summary>
        private byte[] GetDataFromEEPROM(UInt32 startAddress, ushort size)
        {
            byte[] data = new byte[sizeof(UInt32) + sizeof(ushort)];
            Buffer.BlockCopy(BitConverter.GetBytes(startAddress), 0, data, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(size), 0, data, 4, 2);

            if (_controller.SendCommandAndWaitForResponse(SerialCommand.ReadEEPROM, true, ref _responseBuffer, data))
            {
                if (_responseBuffer[0] != ResponseErrorCode && (BitConverter.ToInt16(_responseBuffer, 1) == size))
                {
                    byte[] buffer = new byte[size];
                    Buffer.BlockCopy(_responseBuffer, 1 + sizeof(ushort), buffer, 0, buffer.Length);
                    return buffer;
                }
            }

            return null;
        }

        /// <summary>
        /// General maps to the Config command and any other type to VitalConfig. Success needs a
        /// completed exchange and a non-error first byte. The &amp;&amp; short-circuit means the
        /// buffer is checked only after a completed exchange.
        /// </summary>
        private bool WriteConfigurationObject(ConfigurationType configType, byte[] config)
        {
            return _controller.SendCommandAndWaitForResponse((configType == ConfigurationType.General ? SerialCommand.Config : SerialCommand.VitalConfig), false, ref _responseBuffer, config)
                && !(_responseBuffer[0] == ResponseErrorCode);
        }

        private void ShowDeviceVersionMismatchDialog()
        {
            MessageBox.Show("Your device version does not match the current UI version. Please update your device firmware before proceeding", "Device Firmware Mismatch", MessageBoxButton.OK);
        }

        /// <summary>
        /// Marshals to the UI thread like the other device queries. Bytes 1 to 4 hold the error
        /// flags. If the exchange fails, _currentErrors keeps its last value and the menu state
        /// below is decided from those stored flags. Either corrupt-configuration flag disables
        /// Device Setup. Reset Config is enabled in both cases.
        /// </summary>
        private void UpdateDeviceErrors()
        {
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke((System.Action)(() => UpdateDeviceErrors()));
                return;
            }
            if (_controller.SendCommandAndWaitForResponse(SerialCommand.GetErrors, true, ref _responseBuffer))
            {
                if (_responseBuffer[0] != ResponseErrorCode)
                {
                    _currentErrors = (ErrorTypeFlags)BitConverter.ToInt32(_responseBuffer, 1);
                    // Rewritten on every answer, so errors the device has cleared leave the label.
                    LabelCurrentErrors.Content = ATSUtils.BuildErrorString(_currentErrors);
                }
            }
            if ((_currentErrors & ErrorTypeFlags.ConfigurationCorrupt) != 0 ||
                (_currentErrors & ErrorTypeFlags.VitalConfigurationCorrupt) != 0)
            {
                ToolMenu_DeviceSetup.IsEnabled = false;
                ToolMenu_ResetConfig.IsEnabled = true;
            }
            else
            {
                ToolMenu_DeviceSetup.IsEnabled = true;
                ToolMenu_ResetConfig.IsEnabled = true;
            }
        }

        /// <summary>
        /// The timer callback runs on the timer's thread. _controller and _glControl are copied
        /// into locals, and the posted delegate also captures those copies. The null checks and the
        /// posted work therefore see the same object even if the field changes. Nothing happens
        /// while Enable3D is false.
        /// </summary>
        private void OnRenderTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Check the Enable3D variable
            if (Enable3D == false)
            {
                return;
            }

            var controller = _controller;
            if (controller == null)
            {
                return;
            }

            // Update the renderer
            var rotationMatrix = controller.Orientation.ToRotationMatrix();
            // The model orientation is updated on this thread. The posted Invalidate makes the
            // render handler draw it.
            _renderer.SystemModel.UpdateOrientation(rotationMatrix);

            // Request re-render on UI thread while the GlControl is still alive.
            var gl = _glControl;
            if (gl == null)
            {
                return;
            }

            try
            {
                // Control.BeginInvoke needs a live window handle. The checks avoid posting to a
                // control that was disposed or has no handle yet.
                if (!gl.IsDisposed && gl.IsHandleCreated)
                {
                    _ = gl.BeginInvoke((System.Action)(() =>
                    {
                        try
                        {
                            // Skip the redraw if the control was disposed while queued.
                            if (gl != null && !gl.IsDisposed)
                            {
                                gl.Invalidate();
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            // Update orientation label
                            if (controller != null)
                            {
                                // Each tick posts a single delegate that does both the redraw
                                // request and the label update on the control's thread.
                                UpdateOrientationLabels(controller.Orientation);
                            }
                        }
                        catch (Exception ex)
                        {
                            Utils.Logger.LogError($"Failed to update orientation labels: {ex.Message}");
                        }
                    }));
                }
            }
            catch
            {
                // Best-effort: control teardown can race with UI scheduling.
            }
        }

        /// <summary>
        /// Runs once the GL context exists. The renderer is prepared first, and only then is the
        /// render timer started, so ticks never reach an unprepared renderer. The debug flag or
        /// Enable3D being false leaves the timer stopped.
        /// </summary>
        private void OnGlControl_ContextCreated(object sender, GlControlEventArgs e)
        {
            // Check the Enable3D variable
            if (Enable3D == false)
            {
                return;
            }

            // Prepare the renderer
            _renderer.PrepareRender();

            if (_disableRenderTimerForDebug)
            {
                try
                {
                    Utils.Logger.LogLowest("Render timer disabled for debug (_disableRenderTimerForDebug == true).");
                }
                catch { }
                return;
            }

            try { _renderTimer.Start(); } catch (Exception ex) { try { Utils.Logger.LogError($"Failed to start render timer: {ex.Message}"); } catch { } }
        }

        /// <summary>
        /// Triggered by the Invalidate calls from the timer and the mouse wheel. It draws nothing
        /// while Enable3D is false.
        /// </summary>
        private void OnGlControl_Render(object sender, GlControlEventArgs e)
        {
            // Check the Enable3D variable
            if (Enable3D == false)
            {
                return;
            }

            _renderer.Render(_glControl);
        }

        private void OnGlControl_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // The wheel zooms the camera toward or away from the model.
            _renderer.Camera.Zoom(e.Delta);
            // Invalidate redraws right away instead of waiting for the next timer tick. The
            // null-conditional skips the request when no control exists.
            _glControl?.Invalidate();
        }
        /// <summary>
        /// Flips the recorder's static SuppressFramedSummaries flag. The menu header is updated
        /// only when _diagSuppressFramedMenuItem is set. The setting is persisted under
        /// SuppressFramedSummaries, and a failed write is ignored while the flag still changes for
        /// this session.
        /// </summary>
        private void OnToggleSuppressFramed_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Utils.BrokerDiagnosticsRecorder.SuppressFramedSummaries = !Utils.BrokerDiagnosticsRecorder.SuppressFramedSummaries;
                if (_diagSuppressFramedMenuItem != null) _diagSuppressFramedMenuItem.Header = Utils.BrokerDiagnosticsRecorder.SuppressFramedSummaries ? "Allow Framed Summaries" : "Suppress Framed Summaries";
                try { _config.WriteElement<bool>("SuppressFramedSummaries", Utils.BrokerDiagnosticsRecorder.SuppressFramedSummaries, true, GetType()); } catch { }
                Utils.Logger.LogMedium($"Diagnostics framed summaries {(Utils.BrokerDiagnosticsRecorder.SuppressFramedSummaries ? "suppressed" : "enabled")} by user.");
            }
            catch (Exception ex)
            {
                Utils.Logger.LogError($"Failed toggling framed summaries: {ex.Message}");
            }
        }

        /// <summary>
        /// The action text is inserted into the prompt, giving "This will restart the SATS device.
        /// ...".
        /// </summary>
        private void OnMenuItemRestartSATS_Click(object sender, RoutedEventArgs e)
        {
            SendPowerCommand(SerialCommand.Restart, "Restart SATS", "restart the SATS device");
        }

        /// <summary>
        /// Same path as Restart with the Shutdown command and its own wording.
        /// </summary>
        private void OnMenuItemShutdownSATS_Click(object sender, RoutedEventArgs e)
        {
            SendPowerCommand(SerialCommand.Shutdown, "Shutdown SATS", "shut the SATS device down");
        }

        /// <summary>
        /// Restart and Shutdown: asks first, then sends the command without awaiting a reply.
        /// </summary>
        private void SendPowerCommand(SerialCommand command, string title, string action)
        {
            // Without a connected controller only a warning is shown, before any confirmation is
            // asked.
            if (_controller == null || !_controller.Connected)
            {
                _ = MessageBox.Show(this, "Device not connected.", title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only an explicit Yes sends the command.
            var result = MessageBox.Show(this, $"This will {action}. Be sure to save your configuration before continuing. Continue?", title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // No, or closing the dialog, leaves the device untouched.
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // Fire-and-forget: device will drop connection during restart or shutdown.
                    _controller.SendCommand(command, false);
                    // No response is awaited, because the device drops the link.
                    Logger.LogMedium($"Sent {command} command to device.");
                }
                catch (Exception ex)
                {
                    // Only exceptions thrown by SendCommand itself land here. They are logged and
                    // shown to the user.
                    Logger.LogError($"Failed to send {command} command: {ex.Message}");
                    _ = MessageBox.Show(this, $"Failed to send {command} command.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Close runs the window's normal closing path.
        /// </summary>
        private void OnMenuItemExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnMenuItemAbout_Click(object sender, RoutedEventArgs e)
        {
            // The About text is the product name followed by the application version string.
            string text = "RensaTo " + GuiUtils.GetApplicationVersion();
            _ = MessageBox.Show(this, text, "About", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Toggles the connection. When connected, an argument of 0 first stops the orientation
        /// stream, then the controller disconnects. When disconnected, a port must be selected. The
        /// connect task is discarded, so the click returns at once and the task's result is not
        /// observed here.
        /// </summary>
        private void OnButtonConnect_Click(object sender, RoutedEventArgs e)
        {
            if (_controller.Connected)
            {
                _controller.SendCommand(SerialCommand.SendUpdates, false, new byte[] { 0 });
                _controller.Disconnect();
                return;
            }

            var port = ListBoxAvailableSerialPorts.SelectedItem as string;
            if (string.IsNullOrEmpty(port))
            {
                _ = MessageBox.Show(this, "Select a serial port first.", "Connect", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _ = StartConnectAsync(port);
        }

        private void CheckBoxAutoConnect_Checked(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, and comparing with true maps null to false. The setting is
            // persisted under AutoConnect, and write failures are ignored.
            AutoConnect = CheckBoxAutoConnect.IsChecked == true;
            try { _config.WriteElement<bool>("AutoConnect", AutoConnect, true, GetType()); } catch { }
        }

        private void OnComboBoxState_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nothing is sent while _ignoreUI is set or when the selection is not a string
            // description.
            if (_ignoreUI || !(ComboBoxState.SelectedItem is string description))
            {
                return;
            }

            // The description is mapped back to a SystemState and sent as a single byte. With no
            // controller, the null-conditional sends nothing.
            var state = Utils.Enum<SystemState>.GetValueFromDescription(description);
            _controller?.SendCommand(SerialCommand.State, false, new[] { (byte)state });
        }

        /// <summary>
        /// The wizard is modal and gets the live controller. Once it closes, the configurations are
        /// read back so the labels reflect anything the wizard wrote.
        /// </summary>
        private void OnMenuItemDeviceSetup_Click(object sender, RoutedEventArgs e)
        {
            if (_controller == null || !_controller.Connected)
            {
                _ = MessageBox.Show(this, "Device not connected.", "Device Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            new GUI.CalibrationWizard { Controller = _controller, Owner = this }.ShowDialog();
            // The wizard may have written a new configuration.
            UpdateConfigurationWrappers();
        }

        /// <summary>
        /// Writes this computer's local time to the device, then reads the device clock back. The
        /// label therefore shows the device's value. A failed write aborts with an error, and a
        /// failed read-back leaves the label unchanged.
        /// </summary>
        private void OnMenuItemSetCurrentTime_Click(object sender, RoutedEventArgs e)
        {
            if (_controller == null || !_controller.Connected)
            {
                _ = MessageBox.Show(this, "Device not connected.", SetDeviceTimeString, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The device clock is set to this computer's time, then read back into the label.
            var timeBuffer = ATSUtils.GetDateTimeAsTimeBuffer(DateTime.Now);
            if (!_controller.SendCommandAndWaitForResponse(SerialCommand.CurrentTime, false, ref _responseBuffer, timeBuffer) || _responseBuffer[0] == ResponseErrorCode)
            {
                Logger.LogError("Failed to set the device time");
                _ = MessageBox.Show(this, "Failed to set the device time.", SetDeviceTimeString, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (_controller.SendCommandAndWaitForResponse(SerialCommand.CurrentTime, true, ref _responseBuffer) && _responseBuffer[0] != ResponseErrorCode)
            {
                byte[] byteArray = new byte[8];
                // Here the 8 time bytes are copied from byte 1 as a fixed length, without the
                // Math.Min used in QueryDeviceProperties.
                Buffer.BlockCopy(_responseBuffer, 1, byteArray, 0, byteArray.Length);
                LabelCurrentTime.Content = ATSUtils.GetTimeBufferAsDateTime(byteArray).ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        /// <summary>
        /// Asks for confirmation, then writes the default system configuration with a 500 ms
        /// timeout. On success the configurations are read back into the UI.
        /// </summary>
        private void OnMenuItemSendConfig_Click(object sender, RoutedEventArgs e)
        {
            if (_controller == null || !_controller.Connected)
            {
                _ = MessageBox.Show(this, "Device not connected.", "Reset Config", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show(this, "This replaces the device configuration with the default configuration. Continue?", "Reset Config", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            var config = ATSUtils.ConfigurationAsByteArray(ATSUtils.GetDefaultSystemConfiguration());
            if (!_controller.SendCommandAndWaitForResponse(new Command { SerialCommand = SerialCommand.Config, Args = config, Query = false, Timeout = 500 }, ref _responseBuffer)
                || _responseBuffer[0] == ResponseErrorCode)
            {
                Logger.LogError("Failed to reset the device configuration");
                _ = MessageBox.Show(this, "Failed to reset the device configuration.", "Reset Config", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            UpdateConfigurationWrappers();
        }

        /// <summary>
        /// _vitalConfig is passed by ref, so the modal window works on the same configuration the
        /// main window shows.
        /// </summary>
        private void OnMenuItemFactorySetup_Click(object sender, RoutedEventArgs e)
        {
            if (_controller == null || !_controller.Connected)
            {
                _ = MessageBox.Show(this, "Device not connected.", "Factory Setup", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            new GUI.FactorySetupWindow(ref _vitalConfig, _controller) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// After confirmation, builds a default vital configuration and fills in the hardware
        /// version read from the device. It writes that configuration, and only after a successful
        /// write sends Restart without waiting for a reply.
        /// </summary>
        private void OnMenuItemResetVital_Click(object sender, RoutedEventArgs e)
        {
            if (_controller == null || !_controller.Connected)
            {
                _ = MessageBox.Show(this, "Device not connected.", "Reset Vital Configuration", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show(this, "This resets the sensor calibration and the vital configuration, then restarts the device. Continue?", "Reset Vital Configuration", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            VitalConfiguration vitalConfig = ATSUtils.GetDefaultVitalConfiguration();
            DetermineHardwareVersion(ref vitalConfig);
            var args = ATSUtils.VitalConfigurationAsByteArray(vitalConfig);
            if (!_controller.SendCommandAndWaitForResponse(new Command { SerialCommand = SerialCommand.VitalConfig, Args = args, Query = false, Timeout = 500 }, ref _responseBuffer)
                || _responseBuffer[0] == ResponseErrorCode)
            {
                Logger.LogError("Failed to reset the vital configuration");
                _ = MessageBox.Show(this, "Failed to reset the vital configuration.", "Reset Vital Configuration", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            _controller.SendCommand(SerialCommand.Restart, false);
        }

        /// <summary>
        /// DrainUiDiagnosticQueue runs before the dialog opens. Then the text of SysMessagesTextBox
        /// is written, replacing any existing file with that name. Cancelling writes nothing, and a
        /// write failure is logged and reported.
        /// </summary>
        private void OnMenuItemSaveDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            DrainUiDiagnosticQueue();
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*", FileName = "diagnostics.txt" };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                File.WriteAllText(dialog.FileName, SysMessagesTextBox.Text);
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to save diagnostics: {ex.Message}");
                _ = MessageBox.Show(this, "Failed to save diagnostics:\n" + ex.Message, "Save Diagnostics", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
