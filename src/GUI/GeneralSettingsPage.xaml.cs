/*
 * Shows and edits a device's general settings as one wizard page. At construction it reads the
 * vital configuration from the device through the controller. When the shared system configuration
 * has initial values, it fills a fixed list of text boxes from both configurations. Each box
 * commits its text when Return is pressed or focus leaves, parsing it into the in-memory vital or
 * system configuration, and each box's Tag holds a bool that says whether it has a value. Acquire
 * takes the live orientation as the primary axis, Load Default resets the IMU values, and Load
 * Configuration merges a file into the shared configuration and refreshes the boxes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RensaTo.Interface;
using RensaTo.Interface.ATS;
using RensaTo.Utils;

namespace RensaTo.GUI
{
    public partial class GeneralSettingsPage : UserControl, IWizardPage
    {
        /// <summary>
        /// The shared system configuration passed in by the wizard; safety altitude, the latch flag
        /// and the primary axis are written straight into it.
        /// </summary>
        private SystemConfigWrapper                _sysConfig;
        /// <summary>
        /// Vital configuration read from the device once, at construction; the version and IMU
        /// boxes edit this in-memory object.
        /// </summary>
        private VitalConfigWrapper                 _vitalConfig;
        private IController                        _controller;
        private List<Control>                      _controls;
        /// <summary>
        /// Four-float copy of the primary axis quaternion, taken when InitUI shows initial values;
        /// it stays null otherwise, and Acquire combines the live orientation with it when it is
        /// set.
        /// </summary>
        private float[]                            _configuredPrimaryAxis;

        /// <summary>
        /// Bounds passed to GuiUtils.ValidateInput for the safety altitude box; an accepted value
        /// is then stored as a byte.
        /// </summary>
        private const int SafetyMinAltitude = 0;
        private const int SafetyMaxAltitude = 50;

        public GeneralSettingsPage(ref SystemConfigWrapper config, IController controller)
        {
            InitializeComponent();

            _sysConfig  = config;
            _controller = controller;
            // Read before the boxes are filled, because InitUI shows values from it.
            _vitalConfig = ReadVitalConfiguration(controller);

            // All 19 entries are TextBoxes, and InitUI's else branch casts each one to TextBox.
            // Each Tag is set to a bool that marks whether the box holds a value.
            _controls = new List<Control>
            {
                TextBoxConfigVersion,
                TextBoxSoftwareVersion,
                TextBoxHardwareVersion,
                TextBoxSerialNumber,
                TextBoxAccelX,
                TextBoxAccelY,
                TextBoxAccelZ,
                TextBoxGyroX,
                TextBoxGyroY,
                TextBoxGyroZ,
                TextBoxMagX,
                TextBoxMagY,
                TextBoxMagZ,
                TextBoxAccelRadius,
                TextBoxMagRadius,
                TextBoxPrimaryX,
                TextBoxPrimaryY,
                TextBoxPrimaryZ,
                TextBoxSafetyAltitude
            };
            InitUI();
        }

        /// <summary>
        /// True once Load Configuration has put a file's settings into the shared configuration;
        /// the wizard then refreshes the pages that read it when they were built.
        /// </summary>
        public bool ConfigurationLoaded { get; set; }

        /// <summary>
        /// Also runs again after Load Configuration. With initial values it fills every box and
        /// marks all 19 as set; without them, no text is written, and each box counts as set only
        /// if it already holds text.
        /// </summary>
        private void InitUI()
        {
            if (_sysConfig.HasInitialValues)
            {
                TextBoxConfigVersion.Text    = _vitalConfig.ConfigVersion.ToString();
                TextBoxSoftwareVersion.Text  = $"{_vitalConfig.SwVersionMajor}.{_vitalConfig.SwVersionMinor}";
                TextBoxHardwareVersion.Text  = $"{_vitalConfig.HwVersionMajor}.{_vitalConfig.HwVersionMinor}";
                TextBoxSerialNumber.Text     = GuiUtils.GetSanitizedCharArrayValue(_vitalConfig.SerialNumber);
                TextBoxAccelX.Text           = _vitalConfig.IMUConfig.accel_offset_x.ToString();
                TextBoxAccelY.Text           = _vitalConfig.IMUConfig.accel_offset_y.ToString();
                TextBoxAccelZ.Text           = _vitalConfig.IMUConfig.accel_offset_z.ToString();
                TextBoxGyroX.Text            = _vitalConfig.IMUConfig.gyro_offset_x.ToString();
                TextBoxGyroY.Text            = _vitalConfig.IMUConfig.gyro_offset_y.ToString();
                TextBoxGyroZ.Text            = _vitalConfig.IMUConfig.gyro_offset_z.ToString();
                TextBoxMagX.Text             = _vitalConfig.IMUConfig.mag_offset_x.ToString();
                TextBoxMagY.Text             = _vitalConfig.IMUConfig.mag_offset_y.ToString();
                TextBoxMagZ.Text             = _vitalConfig.IMUConfig.mag_offset_z.ToString();
                TextBoxAccelRadius.Text      = _vitalConfig.IMUConfig.accel_radius.ToString();
                TextBoxMagRadius.Text        = _vitalConfig.IMUConfig.mag_radius.ToString();

                // The primary axis is stored as a quaternion and shown as roll, pitch and yaw,
                // each passed through ATSUtils.ToDegree and formatted with two decimals, so
                // 12.3456 shows as 12.35.
                var quat = new Quaternion {ComponentArray = _sysConfig.PrimaryAxis};
                float roll, pitch, yaw;
                roll = pitch = yaw = 0.0f;
                ATSUtils.ToEulerAngle(quat, ref roll, ref pitch, ref yaw);
                TextBoxPrimaryX.Text         = ATSUtils.ToDegree(roll).ToString("F2");
                TextBoxPrimaryY.Text         = ATSUtils.ToDegree(pitch).ToString("F2");
                TextBoxPrimaryZ.Text         = ATSUtils.ToDegree(yaw).ToString("F2");
                TextBoxSafetyAltitude.Text   = _sysConfig.SafetyAltitude.ToString();
                CheckBoxLatchArmed.IsChecked = _sysConfig.LatchAltitudeSafety;

                // Copied rather than aliased, so the reference kept for Acquire stays as shown
                // here even if the shared array's elements are later changed in place.
                _configuredPrimaryAxis = new float[4];
                Array.Copy(_sysConfig.PrimaryAxis, _configuredPrimaryAxis, 4);

                foreach(var control in _controls)
                    control.Tag = true;
            }
            else
            {
                foreach (TextBox c in _controls)
                    c.Tag = !string.IsNullOrEmpty(c.Text);
            }
        }

        /// <summary>
        /// The device's vital configuration, read as the main window reads it (CRC checked); a
        /// blank wrapper when the device does not answer with a valid one.
        /// </summary>
        private static VitalConfigWrapper ReadVitalConfiguration(IController controller)
        {
            var vitalConfig = new VitalConfigWrapper();
            byte[] reply = new byte[512];
            int size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(VitalConfiguration));
            // The reply starts with a status byte, then a 4-byte CRC32 at offsets 1 to 4, then the
            // record from offset 5, whose length is the marshalled size of VitalConfiguration. No
            // controller, a failed send or an Error status leaves the wrapper blank.
            if (controller != null && controller.SendCommandAndWaitForResponse(SerialCommand.VitalConfig, true, ref reply) && reply[0] != (byte)SerialCommand.Error)
            {
                byte[] record = new byte[size];
                Buffer.BlockCopy(reply, 5, record, 0, size);
                // The CRC is computed over the copied record only, not the header bytes; on a
                // mismatch nothing is merged.
                if (BitConverter.ToUInt32(reply, 1) == ATSUtils.CRC32(record, size))
                    vitalConfig.MergeConfiguration(ATSUtils.ByteArrayAsVitalConfiguration(record));
            }
            return vitalConfig;
        }

        // Page Interface Implementation

        public string                Title          { get; set; }
        public string                Description    { get; set; }
        /// <summary>
        /// WizardBase calls PageEnter when this page becomes current, calls PageNext and PageBack
        /// from its buttons and moves only when they return true, and calls PageFinish from Finish.
        /// </summary>
        public GenericHandler        PageEnter      { get; set; }
        public PageHandler           PageNext       { get; set; }
        public PageHandler           PageBack       { get; set; }
        public GenericHandler        PageFinish     { get; set; }
        public UserControl           UserControl
        {
            get { return this; }
        }

        /// <summary>
        /// Returns the same list the constructor built, whose Tags carry the set flags.
        /// </summary>
        public List<Control> Controls
        {
            get { return _controls; }
        }

        // Callbacks

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // One handler shared by all boxes; it chooses what to update from the sender's Name.
            var textbox = sender as TextBox;
            if (textbox == null)
                return;

            // Any key, not only Return, shows the box in bold blue, which marks text typed but not
            // yet committed. After Return the style goes back to black and normal whether or not
            // the parse succeeded.
            textbox.Foreground = Brushes.MediumBlue;
            textbox.FontWeight = FontWeights.Bold;

            if (e.Key == Key.Return)
            {
                var val     = textbox.Text;
                var source  = textbox.Name;
                // The box counts as set once it holds a value; the altitude box is range-checked
                // below instead.
                textbox.Tag = !string.IsNullOrEmpty(val);

                // Text that fails to parse is ignored, and the stored setting keeps its old value.
                // The serial number box and the three primary-axis boxes have no case here, so
                // Return only updates their Tag and style; on this page the primary axis changes
                // only through Acquire.
                switch (source)
                {
                    case "TextBoxConfigVersion":
                        byte configVersion;
                        if (!byte.TryParse(val, out configVersion))
                            break;

                        _vitalConfig.ConfigVersion = configVersion;
                        break;
                    case "TextBoxSoftwareVersion":
                        // Split on '.': "3.7" sets major 3 and minor 7; "3" sets only the major;
                        // "300.1" fails the byte parse for the major, which stays unchanged, but
                        // still sets the minor to 1.
                        var softwareVersion = val.Split('.');
                        byte swMajor;
                        if (byte.TryParse(softwareVersion[0], out swMajor))
                            _vitalConfig.SwVersionMajor = swMajor;
                        byte swMinor;
                        if (softwareVersion.Length < 2 || !byte.TryParse(softwareVersion[1], out swMinor))
                            break;
                        _vitalConfig.SwVersionMinor = swMinor;
                        break;
                    case "TextBoxHardwareVersion":
                        // Same rules as the software version above.
                        var hardwareVersion = val.Split('.');
                        byte hwMajor;
                        if (byte.TryParse(hardwareVersion[0], out hwMajor))
                            _vitalConfig.HwVersionMajor = hwMajor;
                        byte hwMinor;
                        if (hardwareVersion.Length < 2 || !byte.TryParse(hardwareVersion[1], out hwMinor))
                            break;
                        _vitalConfig.HwVersionMinor = hwMinor;
                        break;
                    // Offsets and radii are shorts, so text outside -32768..32767, or text with a
                    // decimal part, is ignored.
                    case "TextBoxAccelX":
                        short accelX;
                        if (!short.TryParse(val, out accelX))
                            break;
                        _vitalConfig.IMUConfig.accel_offset_x = accelX;
                        break;
                    case "TextBoxAccelY":
                        short accelY;
                        if (!short.TryParse(val, out accelY))
                            break;
                        _vitalConfig.IMUConfig.accel_offset_y = accelY;
                        break;
                    case "TextBoxAccelZ":
                        short accelZ;
                        if (!short.TryParse(val, out accelZ))
                            break;
                        _vitalConfig.IMUConfig.accel_offset_z = accelZ;
                        break;
                    case "TextBoxGyroX":
                        short gyroX;
                        if (!short.TryParse(val, out gyroX))
                            break;
                        _vitalConfig.IMUConfig.gyro_offset_x = gyroX;
                        break;
                    case "TextBoxGyroY":
                        short gyroY;
                        if (!short.TryParse(val, out gyroY))
                            break;
                        _vitalConfig.IMUConfig.gyro_offset_y = gyroY;
                        break;
                    case "TextBoxGyroZ":
                        short gyroZ;
                        if (!short.TryParse(val, out gyroZ))
                            break;
                        _vitalConfig.IMUConfig.gyro_offset_z = gyroZ;
                        break;
                    case "TextBoxMagX":
                        short magX;
                        if (!short.TryParse(val, out magX))
                            break;
                        _vitalConfig.IMUConfig.mag_offset_x = magX;
                        break;
                    case "TextBoxMagY":
                        short magY;
                        if (!short.TryParse(val, out magY))
                            break;
                        _vitalConfig.IMUConfig.mag_offset_y = magY;
                        break;
                    case "TextBoxMagZ":
                        short magZ;
                        if (!short.TryParse(val, out magZ))
                            break;
                        _vitalConfig.IMUConfig.mag_offset_z = magZ;
                        break;
                    case "TextBoxAccelRadius":
                        short accelRadius;
                        if (!short.TryParse(val, out accelRadius))
                            break;
                        _vitalConfig.IMUConfig.accel_radius = accelRadius;
                        break;
                    case "TextBoxMagRadius":
                        short magRadius;
                        if (!short.TryParse(val, out magRadius))
                            break;
                        _vitalConfig.IMUConfig.mag_radius = magRadius;
                        break;
                    case "TextBoxSafetyAltitude":
                        // ValidateInput gets the box by ref and checks it against 0..50; only
                        // after that check passes is the text parsed as a byte and stored in the
                        // shared configuration.
                        if (GuiUtils.ValidateInput(SafetyMinAltitude, SafetyMaxAltitude, ref textbox))
                            _sysConfig.SafetyAltitude = byte.Parse(textbox.Text);
                        break;
                }

                textbox.Foreground = Brushes.Black;
                textbox.FontWeight = FontWeights.Normal;
            }
        }

        /// <summary>
        /// Replaces all IMU offsets and radii with ATSUtils.GetReasonableIMUOffsets, shows them and
        /// marks those eleven boxes as set. The version, serial number, primary axis and altitude
        /// boxes are left as they were.
        /// </summary>
        private void ButtonLoadDefault_Click(object sender, RoutedEventArgs e)
        {
            _vitalConfig.IMUConfig = ATSUtils.GetReasonableIMUOffsets();

            TextBoxAccelX.Text        = _vitalConfig.IMUConfig.accel_offset_x.ToString();
            TextBoxAccelY.Text        = _vitalConfig.IMUConfig.accel_offset_y.ToString();
            TextBoxAccelZ.Text        = _vitalConfig.IMUConfig.accel_offset_z.ToString();
            TextBoxGyroX.Text         = _vitalConfig.IMUConfig.gyro_offset_x.ToString();
            TextBoxGyroY.Text         = _vitalConfig.IMUConfig.gyro_offset_y.ToString();
            TextBoxGyroZ.Text         = _vitalConfig.IMUConfig.gyro_offset_z.ToString();
            TextBoxMagX.Text          = _vitalConfig.IMUConfig.mag_offset_x.ToString();
            TextBoxMagY.Text          = _vitalConfig.IMUConfig.mag_offset_y.ToString();
            TextBoxMagZ.Text          = _vitalConfig.IMUConfig.mag_offset_z.ToString();
            TextBoxAccelRadius.Text   = _vitalConfig.IMUConfig.accel_radius.ToString();
            TextBoxMagRadius.Text     = _vitalConfig.IMUConfig.mag_radius.ToString();
            TextBoxAccelX.Tag         = true;
            TextBoxAccelY.Tag         = true;
            TextBoxAccelZ.Tag         = true;
            TextBoxGyroX.Tag          = true;
            TextBoxGyroY.Tag          = true;
            TextBoxGyroZ.Tag          = true;
            TextBoxMagX.Tag           = true;
            TextBoxMagY.Tag           = true;
            TextBoxMagZ.Tag           = true;
            TextBoxAccelRadius.Tag    = true;
            TextBoxMagRadius.Tag      = true;
        }

        /// <summary>
        /// Takes the controller's current orientation as the new primary axis and shows it in
        /// degrees; it does nothing without a controller.
        /// </summary>
        private void ButtonAcquire_Click(object sender, RoutedEventArgs e)
        {
            // calculate the euler angle
            if (_controller != null)
            {
                Quaternion orientation = _controller.Orientation;
                // With a configured axis, the live orientation is multiplied by it in the order
                // orientation * configured, which matters for quaternions. Each press uses that
                // same stored copy, not the previous press's result.
                if (_configuredPrimaryAxis != null)
                {
                    orientation = orientation * new Quaternion(_configuredPrimaryAxis);
                }

                float roll, pitch, yaw;
                roll = pitch = yaw = 0.0f;
                ATSUtils.ToEulerAngle(orientation, ref roll, ref pitch, ref yaw);

                TextBoxPrimaryX.Text = ATSUtils.ToDegree(roll).ToString("F2");
                TextBoxPrimaryY.Text = ATSUtils.ToDegree(pitch).ToString("F2");
                TextBoxPrimaryZ.Text = ATSUtils.ToDegree(yaw).ToString("F2");
                TextBoxPrimaryX.Tag  = true;
                TextBoxPrimaryY.Tag  = true;
                TextBoxPrimaryZ.Tag  = true;
                // A new four-element array is assigned, so the shared configuration does not hold
                // the quaternion's own array.
                _sysConfig.PrimaryAxis = new[] {orientation.ComponentArray[0], orientation.ComponentArray[1], orientation.ComponentArray[2], orientation.ComponentArray[3]};
            }
        }

		/// <summary>
		/// Leaving a box commits it the same way Return does, by passing a synthesized Return key
		/// event to the key handler.
		/// </summary>
		private void TextBox_LostFocus(object sender, RoutedEventArgs e)
		{
            TextBox_PreviewKeyDown(sender, new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Return));
		}

		/// <summary>
		/// Copies the checkbox state into the shared configuration's latch flag.
		/// </summary>
		private void CheckBoxLatchArmed_Checked(object sender, RoutedEventArgs e)
        {
            _sysConfig.LatchAltitudeSafety = (bool)CheckBoxLatchArmed.IsChecked;
        }

        /// <summary>
        /// Opens a file written by the finish page's Save to File into the shared configuration
        /// and shows it. A cancelled dialog or a file that does not load changes nothing.
        /// </summary>
        private void ButtonLoadConfiguration_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "XML Files|*.xml" };
            // ShowDialog returns a nullable bool, so only an explicit true loads a file; a null
            // result from Load also ends here.
            SystemConfigWrapper loaded = dlg.ShowDialog() == true ? SystemConfigWrapper.Load(dlg.FileName) : null;
            if (loaded == null)
                return;

            // Merged into the object this page already holds, so every holder of that same
            // reference sees the loaded values; InitUI then redraws the boxes from it.
            _sysConfig.MergeConfiguration(loaded);
            InitUI();
            ConfigurationLoaded = true;
        }
    }
}
