/*
 * Edits the failure-detection trigger settings held in the first TriggerConfig entry of the
 * wizard's configuration. Each of nine text boxes is range-checked and written into that entry
 * when Return is pressed or focus leaves the box. A default button fills every box and its field
 * at once. Each box's Tag records whether it counts as valid, and the wizard's Next handler checks
 * these Tags before leaving the page. InitUI can be rerun to refresh the boxes after a new
 * configuration is loaded.
 */
using RensaTo.Interface;
using RensaTo.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RensaTo.GUI
{
    /// <summary>
    /// Interaction logic for FailureSettingsPage.xaml
    /// </summary>
    public partial class FailureSettingsPage : UserControl, IWizardPage
    {
        #region Constants
        /// <summary>
        /// Some pairs serve several boxes: the rate pair bounds both pitch/roll and yaw rate, the
        /// degree pair both rotations, and the tolerance pair the estimation tolerance, which the
        /// box holds as a percent.
        /// </summary>
        const float RotationMinRate         = 0.1f;
        const float RotationMaxRate         = 4.0f;
        const float RotationMinDegrees      = 60.0f;
        const float RotationMaxDegrees      = 720.0f;
        const float FreeFallMinThreshold    = 0.05f;
        const float FreeFallMaxThreshold    = 0.25f;
        const float FreeFallMinTime         = 0.1f;
        const float FreeFallMaxTime         = 2.0f;
        const int FreeFallResetMin          = 1;
        const int FreeFallResetMax          = 5;
        const float RotationToleranceMin    = 10.0f;
        const float RotationToleranceMax    = 50.0f;
        /// <summary>
        /// Bounds for the yaw tolerance box.
        /// </summary>
        const float YawDeviationMin = 5.0f;
        const float YawDeviationMax = 45.0f;
        #endregion
        private Interface.ATS.SystemConfigWrapper _sysConfig;
        /// <summary>
        /// The nine validated boxes, exposed to the wizard as Controls; a box left out of this list
        /// could never block Next.
        /// </summary>
        List<Control> _controls;

        public FailureSettingsPage(ref Interface.ATS.SystemConfigWrapper config)
        {
            InitializeComponent();
            _sysConfig = config;
            _controls = new List<Control>()
            {
                TextBoxPitchRollRate,
                TextBoxPitchRollRotation,
                TextBoxYawRate,
                TextBoxYawRotation,
                TextBoxEstimationTolerance,
                TextBoxFreeFallThreshold,
                TextBoxFreeFallTime,
                TextBoxFreeFallReset,
                TextBoxYawTolerance
            };
            // Runs at construction, so the page shows whatever the configuration holds at that
            // moment.
            InitUI();
        }

        /// <summary>
        /// Shows the shared configuration's failure settings, as the page does when it is built.
        /// </summary>
        public void InitUI()
        {
            // Load initial values from system configuration, if provided
            if (_sysConfig.HasInitialValues)
            {
                // Rates and rotations are shown with one decimal, so 2f becomes "2.0".
                TextBoxPitchRollRate.Text = _sysConfig.TriggerConfig[0].tumbleMaximumRate.ToString("F1");
                TextBoxPitchRollRotation.Text = _sysConfig.TriggerConfig[0].tumbleMaxRotation.ToString("F1");
                TextBoxYawRate.Text = _sysConfig.TriggerConfig[0].yawMaximumRate.ToString("F1");
                TextBoxYawRotation.Text = _sysConfig.TriggerConfig[0].yawMaxRotation.ToString("F1");
                // Tolerance is stored as a fraction and shown as a whole percent: 0.20 × 100 gives
                // 20.
                TextBoxEstimationTolerance.Text = ((int)(_sysConfig.TriggerConfig[0].travelTolerance * 100)).ToString();
                // The threshold keeps two decimals, so 0.15 is shown as "0.15".
                TextBoxFreeFallThreshold.Text = _sysConfig.TriggerConfig[0].freeFallThreshold.ToString("F2");
                TextBoxFreeFallTime.Text = _sysConfig.TriggerConfig[0].freeFallTime.ToString("F1");
                TextBoxFreeFallReset.Text = _sysConfig.TriggerConfig[0].freeFallResetCount.ToString();
                TextBoxYawTolerance.Text = _sysConfig.TriggerConfig[0].yawAxisTolerance.ToString("F1");
            }

            // If we started with good values, set them as "True" for valid checks
            foreach (var control in _controls)
                control.Tag = _sysConfig.HasInitialValues;
        }

        #region IWizardPage
        #region Properties
        public string Title { get; set; }
        public string Description { get; set; }
        public GenericHandler PageEnter { get; set; }
        public PageHandler PageNext { get; set; }
        public PageHandler PageBack { get; set; }
        public GenericHandler PageFinish { get; set; }
        public UserControl UserControl { get { return this; } }
        /// <summary>
        /// The wizard casts each Tag here to bool, so InitUI must have set a Tag on every box
        /// before Next runs.
        /// </summary>
        public List<Control> Controls { get { return _controls; } }
        #endregion
        #endregion

        /// <summary>
        /// Any key turns the text bold blue to mark it as unconfirmed. Only Return validates the
        /// box, parses it and stores it in TriggerConfig[0], then restores normal black text
        /// whether or not the input passed.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox == null)
                return;

            // Set the "Pre-Validation" color before validating
            textBox.Foreground = Brushes.MediumBlue;
            textBox.FontWeight = FontWeights.Bold;
            if (e.Key == Key.Return)
            {
                // Dispatch is by control name, so a box renamed in the XAML needs a matching case
                // here, or its input is never stored.
                switch (textBox.Name)
                {
                    case "TextBoxPitchRollRate":
                        if (GuiUtils.ValidateInput(RotationMinRate, RotationMaxRate, ref textBox))
                            _sysConfig.TriggerConfig[0].tumbleMaximumRate = float.Parse(textBox.Text);
                        break;
                    case "TextBoxPitchRollRotation":
                        if (GuiUtils.ValidateInput(RotationMinDegrees, RotationMaxDegrees, ref textBox))
                            _sysConfig.TriggerConfig[0].tumbleMaxRotation = float.Parse(textBox.Text);
                        break;
                    case "TextBoxYawRate":
                        if (GuiUtils.ValidateInput(RotationMinRate, RotationMaxRate, ref textBox))
                            _sysConfig.TriggerConfig[0].yawMaximumRate = float.Parse(textBox.Text);
                        break;
                    case "TextBoxYawRotation":
                        if (GuiUtils.ValidateInput(RotationMinDegrees, RotationMaxDegrees, ref textBox))
                            _sysConfig.TriggerConfig[0].yawMaxRotation = float.Parse(textBox.Text);
                        break;
                    case "TextBoxEstimationTolerance":
                        if (GuiUtils.ValidateInput(RotationToleranceMin, RotationToleranceMax, ref textBox))
                    _sysConfig.TriggerConfig[0].travelTolerance = float.Parse(textBox.Text) / 100.0f;
                        break;
                    case "TextBoxFreeFallThreshold":
                        if (GuiUtils.ValidateInput(FreeFallMinThreshold, FreeFallMaxThreshold, ref textBox))
                            _sysConfig.TriggerConfig[0].freeFallThreshold = float.Parse(textBox.Text);
                        break;
                    case "TextBoxFreeFallTime":
                        if (GuiUtils.ValidateInput(FreeFallMinTime, FreeFallMaxTime, ref textBox))
                            _sysConfig.TriggerConfig[0].freeFallTime = float.Parse(textBox.Text);
                        break;
                    case "TextBoxFreeFallReset":
                        if (GuiUtils.ValidateInput(FreeFallResetMin, FreeFallResetMax, ref textBox))
                            _sysConfig.TriggerConfig[0].freeFallResetCount = byte.Parse(textBox.Text);
                        break;
                    case "TextBoxYawTolerance":
                        if (GuiUtils.ValidateInput(YawDeviationMin, YawDeviationMax, ref textBox))
                            _sysConfig.TriggerConfig[0].yawAxisTolerance = float.Parse(textBox.Text);
                        break;
                }
                // Regardless of valid input or not, reset the font to black
                textBox.Foreground = Brushes.Black;
                textBox.FontWeight = FontWeights.Normal;
            }
        }

        /// <summary>
        /// Each default lies inside its box's range. The text and the field are set together so the
        /// page and the configuration agree, and every Tag is then set true so Next is allowed.
        /// </summary>
        private void ButtonSetDefault_Click(object sender, RoutedEventArgs e)
        {
            // Reset controls
            TextBoxPitchRollRate.Text = "2.0";  _sysConfig.TriggerConfig[0].tumbleMaximumRate      = 2.0f;
            TextBoxPitchRollRotation.Text = "360";   _sysConfig.TriggerConfig[0].tumbleMaxRotation       = 360.0f;
            TextBoxYawRate.Text = "1.5"; _sysConfig.TriggerConfig[0].yawMaximumRate         = 1.5f;
            TextBoxYawRotation.Text = "540.0"; _sysConfig.TriggerConfig[0].yawMaxRotation          = 540.0f;
            TextBoxEstimationTolerance.Text = "20";   _sysConfig.TriggerConfig[0].travelTolerance       = 0.20f;
            TextBoxFreeFallThreshold.Text = "0.15";    _sysConfig.TriggerConfig[0].freeFallThreshold      = 0.15f;
            TextBoxFreeFallTime.Text = "0.5";  _sysConfig.TriggerConfig[0].freeFallTime           = 0.5f;
            TextBoxFreeFallReset.Text = "1";    _sysConfig.TriggerConfig[0].freeFallResetCount     = 1;
            TextBoxYawTolerance.Text = "30"; _sysConfig.TriggerConfig[0].yawAxisTolerance      = 30.0f;
            
            foreach (var control in _controls)
                control.Tag = true;
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // A synthetic Return key event runs the same validate-and-store path, so a typed value
            // is kept when the user clicks elsewhere.
            this.TextBox_PreviewKeyDown(sender, new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Return));
        }
    }
}
