/*
 * A WPF dialog that edits a device's vital configuration record and sends it to a connected
 * device. The constructor either fills the fields from an existing config or marks them as not yet
 * filled in. Key handlers write a text box's value into the config only when Return is pressed,
 * and record whether the box holds text in its Tag. The send button checks the connection and
 * those Tags, switches the device into configuration state, sends the serialized config, waits for
 * a reply and restarts the device on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using RensaTo.Interface;
using RensaTo.Interface.ATS;
using RensaTo.Utils;



namespace RensaTo.GUI
{
    public partial class FactorySetupWindow : Window
    {
        /// <summary>
        /// Limits how many characters the serial box accepts while typing, and matches the size of
        /// the buffer allocated for a blank config.
        /// </summary>
        private const int MaxSerialNumberLength = Constants.ConfigSerialNumberLength;

        private VitalConfigWrapper _config;
        private IController _controller;
        /// <summary>
        /// Only these three text boxes gate sending through their Tag; the device type combo box is
        /// not checked.
        /// </summary>
        private List<Control> _controls;
        /// <summary>
        /// Filled by the controller with the device's reply; only its first byte is inspected, to
        /// detect an error code.
        /// </summary>
        private byte[] _responseBuffer = new byte[512];

        private string[] _deviceTypes;


        public FactorySetupWindow(ref VitalConfigWrapper config, IController controller)
        {
            InitializeComponent();

            // The combo box lists the enum descriptions, so a selection is mapped back to a value
            // by its description text.
            _deviceTypes = Enum<DeviceHardwareType>.GetEnumDescriptions();
            ComboBoxDeviceType.ItemsSource = _deviceTypes;

            _config = config;
            _controller = controller;

            _controls = new List<Control>() {
                TextBoxSerialNumber, TextBoxHardwareVersion, TextBoxConfigVersion
            };

            if (_config.HasInitialValues)
            {
                foreach (var control in _controls)
                    control.Tag = true;

                ComboBoxDeviceType.SelectedItem = Enum<DeviceHardwareType>.GetEnumDescription((DeviceHardwareType)_config.DeviceType);
                TextBoxConfigVersion.Text = _config.ConfigVersion.ToString();
                // Writes major and minor as, for example, "2.5", the same dotted form the hardware
                // handler splits back apart on commit.
                TextBoxHardwareVersion.Text = string.Format("{0}.{1}", _config.HwVersionMajor, _config.HwVersionMinor);
                TextBoxSerialNumber.Text = GuiUtils.GetSanitizedCharArrayValue(_config.SerialNumber);
            }
            else
            {
                // Fields start out invalid, so sending stays blocked until each box has been
                // committed with non-empty text.
                foreach (var control in _controls)
                    control.Tag = false;
                // A blank unit has no serial number yet; the box writes into this buffer.
                _config.SerialNumber = new char[Constants.ConfigSerialNumberLength];
            }
        }


        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var textbox = sender as TextBox;
            if (textbox == null)
                return;

            // Display it in Blue Indicating its not been commited
            textbox.Foreground = Brushes.MediumBlue;
            textbox.FontWeight = System.Windows.FontWeights.Bold;

            // Only Return commits; any other key just restyles the box as pending.
            if (e.Key == Key.Return)
            {
                var value = textbox.Text;
                byte parsedValue;
                // A committed box counts as filled in once it holds text.
                textbox.Tag = !string.IsNullOrEmpty(value);

                switch (textbox.Name)
                {
                    case "TextBoxConfigVersion":
                        // A failed parse, such as "300" overflowing a byte, leaves the config
                        // value unchanged even though a non-empty box still gets a Tag of true.
                        if (byte.TryParse(value, out parsedValue))
                            _config.ConfigVersion = parsedValue;
                        break;
                    case "TextBoxSoftwareVersion":
                        var softVer = value.Split('.');
                        byte verByte;
                        if (byte.TryParse(softVer[0], out verByte))
                            _config.SwVersionMajor = verByte;
                        if (softVer.Length > 1 && byte.TryParse(softVer[1], out verByte))
                            _config.SwVersionMinor = verByte;
                        break;
                    case "TextBoxHardwareVersion":
                        // "1.2.3" sets major 1 and minor 2 and ignores the rest, while "3" sets
                        // only the major and keeps the previous minor.
                        var hwVer = value.Split('.');
                        if(byte.TryParse(hwVer[0], out verByte))
                            _config.HwVersionMajor = verByte;
                        if (hwVer.Length > 1 && byte.TryParse(hwVer[1], out verByte))
                            _config.HwVersionMinor = verByte;
                        break;

                }

                // Format Committed Changes to Black
                textbox.Foreground = Brushes.Black;
                textbox.FontWeight = System.Windows.FontWeights.Normal;
            }
        }

        private void SerialNumber_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var textbox = sender as TextBox;
            if (textbox == null)
                return;

            // Lets not prevent non numeric values first.
            if (e.Key != Key.Delete && e.Key != Key.Back && e.Key != Key.Return && e.Key != Key.Left && e.Key != Key.Right && e.Key != Key.Tab)
            {

                // With a limit of N and N characters already present, any further character key is
                // swallowed. The check counts the current length only, not any selected text the
                // key would replace.
                if ((textbox.Text.Length + 1) > MaxSerialNumberLength)
                {
                    e.Handled = true;
                    return;
                }
                // Display it in Blue Indicating its not been commited
                textbox.Foreground = Brushes.MediumBlue;
                textbox.FontWeight = System.Windows.FontWeights.Bold;
            }
            else
            {
                if (e.Key == Key.Return || e.Key == Key.Return)
                {
                    // Copies the text into the fixed-size buffer and pads the rest with nulls:
                    // "AB" into a four-character buffer gives 'A', 'B', '\0', '\0'.
                    for (int i = 0; i < _config.SerialNumber.Length; i++)
                        if (i < textbox.Text.Length)
                            _config.SerialNumber[i] = textbox.Text[i];
                        else
                            _config.SerialNumber[i] = '\0';
                    textbox.Tag = textbox.Text.Length > 0;

                    // Format Committed Changes to Black
                    textbox.Foreground = Brushes.Black;
                    textbox.FontWeight = System.Windows.FontWeights.Normal;
                }
            }
        }




        private void ButtonSend_Click(object sender, RoutedEventArgs e)
        {
            // A missing or disconnected controller stops the send before any field checks.
            if (_controller == null || !_controller.Connected)
            {
                MessageBox.Show("Cannot send to Device. No Device Found.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);                
                return;
            }

            // Tag holds each field's validity. Any field with Tag false blocks the send; a null
            // Tag is not counted. Tags are set in the constructor and when a box is committed.
            if (_controls.Any(p => p.Tag != null && p.Tag.Equals(false)))
            {
                MessageBox.Show("Fix errors before Sending.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // Puts the device into configuration state first, without waiting for a reply, so that
            // the config command that follows is acted on in that state.
            _controller.SendCommand(SerialCommand.State, false, new byte[] { (byte)SystemState.Configuration });

            // Converts the wrapper to its struct form and serializes it into the command's
            // argument bytes.
            var args = ATSUtils.VitalConfigurationAsByteArray(_config.ToStruct());

            // A false return is reported as a timeout; a true return means a reply was written
            // into the response buffer.
            if (_controller.SendCommandAndWaitForResponse(new Command()
            {
                SerialCommand = SerialCommand.VitalConfig,
                Args = args,
                Query = false,
                Timeout = 500
            }, ref _responseBuffer))
            {
                // The device signals rejection by replying with the Error command code as the
                // first byte.
                if (_responseBuffer[0] == (byte)SerialCommand.Error)
                {
                    MessageBox.Show("Failed to Send Configuration. Error Received", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                else
                {
                    // All good, restart device
                    _controller.SendCommand(SerialCommand.Restart, false);
                    MessageBox.Show("Successfully updated Device!", "Success", MessageBoxButton.OK);
                    // The window closes only after a successful send; on an error or a timeout it
                    // stays open so the user can try again.
                    Close();
                }
            }
            else
            {
                MessageBox.Show("Timed out sending Configuration to Device", "Timeout", MessageBoxButton.OK);
            }
        }

        private void DeviceType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Maps the chosen description back to its enum value, which is stored as a byte in the
            // config.
            DeviceHardwareType hwType = Enum<DeviceHardwareType>.GetValueFromDescription(ComboBoxDeviceType.SelectedItem.ToString());
            _config.DeviceType = (byte)hwType;

        }
    }
}
