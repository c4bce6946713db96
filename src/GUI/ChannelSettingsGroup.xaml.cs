/*
 * Code-behind for a WPF panel that edits one I/O channel of a controller: its channel type,
 * trigger mode, PWM positions, tolerance, delay, level, state and flight mode. InitUI loads an
 * IoChannel into the controls, the selection and key handlers copy edits back into the public
 * properties, and the IoChannel property packs those properties into a new record. The
 * channel-type handler rebuilds the mode list, and the mode handler then sets which controls are
 * shown and enabled. Each text box in _controls holds a bool in its Tag that marks its input as
 * valid, which HasError reads and UpdateValidationStatusInUI paints. Position edits on output
 * channels and slider moves send ServoPosition commands straight to Controller, and the acquire
 * button reads a position back from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RensaTo.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RensaTo.Interface;
using RensaTo.Interface.ATS;

namespace RensaTo.GUI
{
    /// <summary>
    /// Interaction logic for ChannelSettingsGroup.xaml
    /// </summary>
    public partial class ChannelSettingsGroup
    {
        #region string constants

        /// <summary>
        /// Mode labels shown in ComboBoxChannelMode; the mode handler matches the selected text
        /// against them to pick a TriggerType.
        /// </summary>
        private const string PWMString = "PWM";
        private const string LevelString = "Level";
        private const string PulseString = "Pulse";
        private const string EdgeString = "Edge";

        private const string ChannelFormatString = "Channel";

        private const string AlwaysOnOutputText = "Always On:";
        private const string AlwaysOnInputSafetyText = "Latch Armed:";
        private const string TriggerLevelInputText = "Trigger Level:";
        private const string TriggerLevelInputSafetyText = "Armed Level:";
        private const string TriggerMicrosInputText = "Trigger (ɥs):";
        private const string TriggerMicrosInputSafetyText = "Armed (ɥs):";

        /// <summary>
        /// Channel type labels; apart from NoChannelType, each is turned into a ChannelType through
        /// its description, so it has to match that description exactly.
        /// </summary>
        private const string NoChannelType = "Not Assigned";
        private const string InputChannelType = "Input Trigger";
        private const string OutputChannelType = "Output Trigger";
        private const string ExtSafetyChannelType = "Input Safety Override";
        private const string ExtStatusChannelType = "Output System Status";
        private const string ExtFlightModeType = "Input Flight Mode Select";

        #endregion string constants

        /// <summary>
        /// MaxNameLength caps keystrokes in the name box. PWMMax (degrees) limits Output channels
        /// and PWMMaxUs (microseconds) limits every other type in the position handler; tolerance
        /// is a percentage and the delay is in milliseconds, which fits a ushort.
        /// </summary>
        private const int MaxNameLength = 16;
        private const int PWMMin = 0;
        private const int PWMMax = 180;
        private const int PWMMaxUs = 3000; //In us
        private const int PWMToleranceMin = 0; //In %
        private const int PWMToleranceMax = 100; //In %
        private const int TriggerDelayMin = 0; //In ms
        private const int TriggerDelayMax = 16000; //In ms

        /// <summary>
        /// Raw channel number; the Channel getter reports it only while a type other than "Not
        /// Assigned" is selected.
        /// </summary>
        private byte _channel;

        /// <summary>
        /// Set at the end of the constructor; until then the channel-type handler only records the
        /// type and skips rebuilding the UI.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// While true, the slider, trigger-state and trigger-mode handlers return at once, so
        /// setting controls from code does not write back into properties or send servo commands.
        /// </summary>
        private bool _ignoreUI;

        /// <summary>
        /// Text boxes whose Tag holds a bool validity flag (true = valid); HasError and the
        /// red/white painting both work from this list.
        /// </summary>
        private List<Control> _controls;

        public IController Controller
        {
            get; set;
        }

        /// <summary>
        /// Cleared while an edit is committed by focus loss or by the acquire button, so the shared
        /// position handler does not send a ServoPosition command then.
        /// </summary>
        private bool _sendCommands = true;
        /// <summary>
        /// Reused receive buffer that SendCommandAndWaitForResponse fills; the acquire handler
        /// reads the reply from it.
        /// </summary>
        private byte[] _readBuffer = new byte[512];
        
        public ChannelSettingsGroup()
        {
            InitializeComponent();
            // Runs the mode handler once after the XAML is loaded so the panels and level labels
            // match the initial mode; _controls is still null here, so its own repaint returns
            // early.
            ComboBoxChannelMode_SelectionChanged(null, null);
            ChannelName = ChannelName;

            _controls = new List<Control>()
            {
                TextBoxHoldPosition,
                TextBoxTriggerPosition,
                TextBoxTriggerDelay,
                TextBoxTolerance
            };

            // Starting every Tag at false makes HasError true until InitUI or ValidateAll runs,
            // and gives UpdateValidationStatusInUI a bool to cast.
            foreach (var control in _controls)
                control.Tag = false;

            // Editing stays disabled until a channel type other than "Not Assigned" is chosen.
            EnableUI(false);
            _initialized = true;
        }

        /// <summary>
        /// Copies a channel record into the controls and properties; channel 0 is treated as
        /// unassigned, which matches what the Channel getter reports for "Not Assigned".
        /// </summary>
        public void InitUI(IoChannel channel)
        {
            if (channel.Channel > 0)
            {
                if (channel.FriendlyName != null)
                {
                    FriendlyName = GuiUtils.GetSanitizedCharArrayValue(channel.FriendlyName);
                    TextBoxChannelName.Text = FriendlyName;
                }
                else
                {
                    FriendlyName = "";
                }

                // The type is selected first because its selection handler clears and rebuilds the
                // mode list and picks item 0 (PWM); the mode index set below then chooses from the
                // rebuilt list. Index 0 is "Not Assigned", so assigned types start at 1.
                switch (channel.ChannelType)
                {
                    case (byte) ChannelType.Input:
                        ComboBoxChannelType.SelectedIndex = 1;
                        break;
                    case (byte) ChannelType.Output:
                        ComboBoxChannelType.SelectedIndex = 2;
                        break;
                    case (byte) ChannelType.InputExtSafety:
                        ComboBoxChannelType.SelectedIndex = 3;
                        break;
                    case (byte) ChannelType.OutputStatus:
                        ComboBoxChannelType.SelectedIndex = 4;
                        break;
                    case (byte) ChannelType.InputExtModeSelect:
                        ComboBoxChannelType.SelectedIndex = 5;
                        break;
                }

                // Set from the raw value as well, so the property is right even for a value the
                // switch above does not map.
                ChannelType = (ChannelType)channel.ChannelType;

                // Index 2 is the third mode item, which the type handler fills with Pulse for an
                // output trigger and with Edge for an input trigger, so both map to 2.
                switch (channel.TriggerType)
                {
                    case (byte)TriggerType.PWM:
                        ComboBoxChannelMode.SelectedIndex = 0;
                        break;
                    case (byte)TriggerType.Level:
                        ComboBoxChannelMode.SelectedIndex = 1;
                        break;
                    case (byte)TriggerType.Pulse:
                        ComboBoxChannelMode.SelectedIndex = 2;
                        break;
                    case (byte)TriggerType.Edge:
                        ComboBoxChannelMode.SelectedIndex = 2;
                        break;
                }

                // Handlers raised by the selections above may have overwritten ChannelMode, so the
                // stored value is written back here.
                ChannelMode = (TriggerType)channel.TriggerType;

                // Only Armed, Safety, Disarmed and Error have their own index. Any other value
                // selects index 2.
                switch (channel.TriggerState)
                {
                    case (byte)SystemState.Armed:
                        ComboBoxTriggerState.SelectedIndex = 0;
                        break;
                    case (byte)SystemState.Safety:
                        ComboBoxTriggerState.SelectedIndex = 1;
                        break;
                    case (byte)SystemState.Disarmed:
                        ComboBoxTriggerState.SelectedIndex = 3;
                        break;
                    case (byte)SystemState.Error:
                        ComboBoxTriggerState.SelectedIndex = 4;
                        break;
                    default:
                        ComboBoxTriggerState.SelectedIndex = 2;
                        break;

                }
                TriggerState = (SystemState)channel.TriggerState;

                // Changing the index raises ComboBoxTriggerMode_SelectionChanged; TriggerMode is
                // still set explicitly afterwards so it matches the raw value.
                switch (channel.TriggerMode)
                {
                    case (byte) FlightMode.Multirotor:
                        ComboBoxTriggerMode.SelectedIndex = 0;
                        break;
                    case (byte) FlightMode.ForwardFlight:
                        ComboBoxTriggerMode.SelectedIndex = 1;
                        break;
                }
                TriggerMode = (FlightMode)channel.TriggerMode;


                // Item 0 is labelled "High" or "Rising" and item 1 "Low" or "Falling", so true
                // maps to 0, the same rule ComboBoxTriggerLevel_SelectionChanged uses in reverse.
                ComboBoxTriggerLevel.SelectedIndex = channel.TriggerLevelHigh ? 0 : 1;
                TriggerLevelHigh = channel.TriggerLevelHigh;
                // Filling the text boxes does not run the key handlers that parse them, so the
                // matching properties are assigned directly afterwards.
                TextBoxHoldPosition.Text = channel.PWMHold.ToString();
                TextBoxTriggerPosition.Text = channel.PWMTrigger.ToString();
                TextBoxTolerance.Text = channel.PWMTolerance.ToString();
                PWMHold = channel.PWMHold;
                PWMTrigger = channel.PWMTrigger;
                PWMTolerance = channel.PWMTolerance;

                CheckBoxAlwaysOn.IsChecked = channel.AlwaysOn;
                AlwaysOn = channel.AlwaysOn;

                TextBoxTriggerDelay.Text = channel.TriggerDelay.ToString();
                TriggerDelay = channel.TriggerDelay;

                // Stops SliderPosition_ValueChanged from sending ServoPosition commands and from
                // overwriting PWMHold or PWMTrigger with a byte-truncated value while the sliders
                // are loaded.
                _ignoreUI = true;
                SliderHoldPosition.Value = channel.PWMHold;
                SliderTriggerPosition.Value = channel.PWMTrigger;
                _ignoreUI = false;
            }
            else
            {
                FriendlyName = "";
                // The handlers are called by hand because setting SelectedIndex to the value it
                // already has raises no SelectionChanged.
                ComboBoxChannelType.SelectedIndex = 0;
                ComboBoxChannelType_SelectionChanged(null, null);
                ComboBoxChannelMode_SelectionChanged(null, null);
            }

            // Values just loaded, or an unassigned channel, count as valid, so all red markings
            // are cleared.
            foreach (var control in _controls)
                control.Tag = true;

            UpdateValidationStatusInUI();
        }

        /// <summary>
        /// Marks every box valid so HasError becomes false; the backgrounds are not repainted here.
        /// </summary>
        public void ValidateAll()
        {
            foreach (var control in _controls)
                control.Tag = true;
        }

        public string ChannelName { get; set; }

        public TriggerType ChannelMode { get; set; }

        public ChannelType ChannelType { get; set; }
        
        public SystemState TriggerState { get; set; }

        public FlightMode TriggerMode { get; set; }

        public int PWMHold { get; set; }
        public int PWMTrigger { get; set; }
        public byte PWMTolerance { get; set; }

        public bool AlwaysOn { get; set; }

        public bool TriggerLevelHigh { get; set; }

        public byte Channel
        {
            // Reports 0 while "Not Assigned" is selected, so IoChannel describes an unassigned
            // channel as channel 0, the value InitUI treats as unassigned.
            get => ((ComboBoxItem)ComboBoxChannelType.SelectedItem).Content as string != NoChannelType ? 
                _channel : 
                (byte)0;

            set
            {
                // Only channels 1 to 6 get a label; any other number is stored but leaves
                // TextBlockChannelName as it was. For example, 3 shows "Channel 3 (5V P In, 5V
                // GPIO)".
                _channel = value;
                switch(_channel)
                {
                    case 1:
                    case 2:
                        TextBlockChannelName.Text = $"{ChannelFormatString} {value} {"(5V P Out, 5V GPIO)"}";
                        break;
                    case 3:
                    case 4:
                        TextBlockChannelName.Text = $"{ChannelFormatString} {value} {"(5V P In, 5V GPIO)"}";
                        break;
                    case 5:
                        TextBlockChannelName.Text = $"{ChannelFormatString} {value} {"(Aux J4-7, 3.3V GPIO)"}";
                        break;
                    case 6:
                        TextBlockChannelName.Text = $"{ChannelFormatString} {value} {"(Aux J4-6, 3.3V GPIO)"}";
                        break;
                }
            }
        }

        public ushort TriggerDelay { get; set; }

        public string FriendlyName { get; set; } = "";

        /// <summary>
        /// Builds a new record on every read from the properties, not from the text boxes, so an
        /// edit that was never committed with Return or focus loss is not included.
        /// </summary>
        public IoChannel IoChannel => new IoChannel
        {
            TriggerType = (byte) ChannelMode,
            ChannelType = (byte)ChannelType,
            PWMHold = PWMHold,
            PWMTrigger = PWMTrigger,
            PWMTolerance = PWMTolerance,
            AlwaysOn = AlwaysOn,
            TriggerLevelHigh = TriggerLevelHigh,
            Channel = Channel,
            TriggerDelay = TriggerDelay,
            TriggerState = (byte)TriggerState,
            TriggerMode = (byte)TriggerMode
        };

        public List<Control> Controls => _controls;

        /// <summary>
        /// Only a Tag that is a boxed false counts as an error; a null Tag or a control with no
        /// bool in Tag is ignored.
        /// </summary>
        public bool HasError => _controls.Any(p => p.Tag != null && p.Tag.Equals(false));

        /// <summary>
        /// Paints each box white when its Tag is true and red when false. It relies on every Tag
        /// already holding a bool, and returns early when called from the constructor before
        /// _controls exists.
        /// </summary>
        private void UpdateValidationStatusInUI()
        {
            if (_controls == null)
                return;

            foreach (var control in _controls)
                if (control is TextBox textBox)
                {
                    textBox.Background = ((bool)control.Tag) ? 
                        System.Windows.Media.Brushes.White : 
                        System.Windows.Media.Brushes.Red;
                }
        }

        //Enable UI for an assigned Channel
        private void EnableUI(bool enable)
        {
            ComboBoxChannelMode.IsEnabled = enable;
            ComboBoxTriggerLevel.IsEnabled = enable;
            TextBoxTriggerPosition.IsEnabled = enable;
            TextBoxHoldPosition.IsEnabled = enable;
            TextBoxTolerance.IsEnabled = enable;
            CheckBoxAlwaysOn.IsEnabled = enable;
            TextBoxTriggerDelay.IsEnabled = enable;
            SliderHoldPosition.IsEnabled = enable;
            SliderTriggerPosition.IsEnabled = enable;
            ButtonTriggerAcquire.IsEnabled = enable;
        }

        /// <summary>
        /// Update the visibility, content, and enable-state of the various UI elements based on channelType
        /// </summary>
        /// <param name="type">ChannelType value of the channel</param>
        /// <param name="assigned">Whether to assign the uniques of the type passed (false for Not Assigned)</param>
        private void UpdateUIOnChannelType(ChannelType type, bool assigned)
        {
            // All editing controls follow the assigned flag, so "Not Assigned" leaves them
            // disabled and keeps the visibility set for the previous type.
            ComboBoxChannelMode.IsEnabled = assigned;
            ComboBoxTriggerLevel.IsEnabled = assigned;
            TextBoxTriggerPosition.IsEnabled = assigned;
            TextBoxHoldPosition.IsEnabled = assigned;
            TextBoxTolerance.IsEnabled = assigned;
            CheckBoxAlwaysOn.IsEnabled = assigned;
            TextBoxTriggerDelay.IsEnabled = assigned;
            SliderHoldPosition.IsEnabled = assigned;
            SliderTriggerPosition.IsEnabled = assigned;
            ButtonTriggerAcquire.IsEnabled = assigned;

            if (!assigned)
                return;

            // Output types show the Always On box only for a PWM Output. An OutputStatus channel
            // also gets the trigger-state selector and shows positions in microseconds with no
            // sliders and no delay.
            if (type == ChannelType.Output || type == ChannelType.OutputStatus)
            {
                TextBlockAlwaysOn.Text = AlwaysOnOutputText;
                TextBlockAlwaysOn.Visibility = (ChannelMode == TriggerType.PWM && 
                                                type == ChannelType.Output) ? Visibility.Visible : Visibility.Hidden;
                CheckBoxAlwaysOn.Visibility = (ChannelMode == TriggerType.PWM && 
                                               type == ChannelType.Output) ? Visibility.Visible : Visibility.Hidden;

                TextBlockTriggerState.Visibility = type == ChannelType.OutputStatus ? Visibility.Visible : Visibility.Hidden;
                ComboBoxTriggerState.Visibility = TextBlockTriggerState.Visibility;

                TextBlockTriggerLevel.Text = TriggerLevelInputText;

                TextBlockTriggerMode.Visibility = Visibility.Hidden;
                ComboBoxTriggerMode.Visibility = Visibility.Hidden;

                // Settings that depend on the mode are changed only in PWM mode; in the other
                // modes PanelPWMSettings is hidden by the mode handler, so the controls left as
                // they were stay out of view.
                if (ChannelMode == TriggerType.PWM)
                {
                    TextBlockTriggerPositionDeg.Visibility = type == ChannelType.Output ? Visibility.Visible : Visibility.Hidden;
                    TextBlockTriggerPositionMicro.Visibility = type == ChannelType.Output ? Visibility.Hidden : Visibility.Visible;
                    TextBlockTriggerPositionMicro.Text = TriggerMicrosInputText;

                    ButtonTriggerAcquire.Visibility = Visibility.Hidden;

                    SliderHoldPosition.Visibility = type == ChannelType.Output ? Visibility.Visible : Visibility.Hidden;
                    SliderTriggerPosition.Visibility = type == ChannelType.Output ? Visibility.Visible : Visibility.Hidden;

                    TextBoxHoldPosition.Visibility = Visibility.Visible;
                    TextBlockHoldPositionDeg.Visibility = type == ChannelType.Output ? Visibility.Visible : Visibility.Hidden;
                    TextBlockHoldPositionMicro.Visibility = type == ChannelType.Output ? Visibility.Hidden : Visibility.Visible;
                    TextBlockTolerance.Visibility = Visibility.Hidden;
                    TextBoxTolerance.Visibility = Visibility.Hidden;

                    TextBoxTriggerDelay.Visibility = type == ChannelType.Output ? Visibility.Visible : Visibility.Hidden;
                    TextBlockTriggerDelay.Visibility = type == ChannelType.Output ? Visibility.Visible : Visibility.Hidden;
                }
            }
            else if (type == ChannelType.Input ||
                     type == ChannelType.InputExtSafety ||
                     type == ChannelType.InputExtModeSelect)
            {
                // Input types use the Always On box only for InputExtSafety, where it is
                // relabelled as the latch setting. The flight-mode selector appears only for
                // InputExtModeSelect.
                TextBlockAlwaysOn.Text = type == ChannelType.InputExtSafety ? AlwaysOnInputSafetyText : AlwaysOnOutputText;
                TextBlockAlwaysOn.Visibility = type == ChannelType.InputExtSafety ? Visibility.Visible : Visibility.Hidden;
                CheckBoxAlwaysOn.Visibility = type == ChannelType.InputExtSafety ? Visibility.Visible : Visibility.Hidden;

                TextBlockTriggerState.Visibility = Visibility.Hidden;
                ComboBoxTriggerState.Visibility = TextBlockTriggerState.Visibility;

                TextBlockTriggerMode.Visibility = type == ChannelType.InputExtModeSelect ? Visibility.Visible : Visibility.Hidden;
                ComboBoxTriggerMode.Visibility = TextBlockTriggerMode.Visibility;

                TextBlockTriggerLevel.Text = type == ChannelType.InputExtSafety ? TriggerLevelInputSafetyText : TriggerLevelInputText;

                // In PWM mode an input shows only the trigger value in microseconds, its tolerance
                // and the acquire button for reading the live value; hold position, sliders and
                // delay are hidden.
                if (ChannelMode == TriggerType.PWM)
                {
                    TextBlockTriggerPositionDeg.Visibility = Visibility.Hidden;
                    TextBlockTriggerPositionMicro.Visibility = Visibility.Visible;
                    TextBlockTriggerPositionMicro.Text = type == ChannelType.InputExtSafety ? TriggerMicrosInputSafetyText : TriggerMicrosInputText;

                    ButtonTriggerAcquire.Visibility = Visibility.Visible;

                    SliderHoldPosition.Visibility = Visibility.Hidden;
                    SliderTriggerPosition.Visibility = Visibility.Hidden;

                    TextBoxHoldPosition.Visibility = Visibility.Hidden;
                    TextBlockHoldPositionDeg.Visibility = Visibility.Hidden;
                    TextBlockHoldPositionMicro.Visibility = Visibility.Hidden;
                    TextBlockTolerance.Visibility = Visibility.Visible;
                    TextBoxTolerance.Visibility = Visibility.Visible;

                    TextBoxTriggerDelay.Visibility = Visibility.Hidden;
                    TextBlockTriggerDelay.Visibility = Visibility.Hidden;
                }
            }
        }

        #region Event Callbacks

        /// <summary>
        /// Reacts to a new channel type: records the type, rebuilds the mode list, updates the
        /// layout and works out which boxes must be filled before the channel counts as valid.
        /// </summary>
        private void ComboBoxChannelType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Guards for calls made while the XAML is still loading, when the combo box or its
            // selection may not exist yet.
            if (ComboBoxChannelType == null || ComboBoxChannelType.SelectedItem == null)
                return;

            var typeString = ((ComboBoxItem)ComboBoxChannelType.SelectedItem).Content as string;

            if (typeString != NoChannelType)
            {
                // The description lookup turns the label back into its enum value; "Not Assigned"
                // keeps the previous ChannelType instead.
                ChannelType = Utils.Enum<ChannelType>.GetValueFromDescription(typeString);
            }
            else if (_initialized)
            {
                foreach (var control in _controls)
                    control.Tag = true;
            }

            if (!_initialized)
                return;

            // Every type offers PWM and Level. Contains picks out only the plain output and input
            // trigger labels, because the other labels do not contain those exact phrases, so only
            // those two get Pulse or Edge as a third mode.
            ComboBoxChannelMode.Items.Clear();
            ComboBoxChannelMode.Items.Add(new ComboBoxItem { Content = PWMString });
            ComboBoxChannelMode.Items.Add(new ComboBoxItem { Content = LevelString });

            if (typeString.Contains(OutputChannelType))
                ComboBoxChannelMode.Items.Add(new ComboBoxItem { Content = PulseString });
            else if (typeString.Contains(InputChannelType))
                ComboBoxChannelMode.Items.Add(new ComboBoxItem { Content = EdgeString });

            (ComboBoxChannelMode.Items[0] as ComboBoxItem).IsSelected = true;

            // Selecting item 0 just above runs the mode handler, which sets ChannelMode to PWM
            // before the layout and validity checks here read it.
            UpdateUIOnChannelType(ChannelType, typeString != NoChannelType);

            // Output PWM needs hold, trigger and delay values, while OutputStatus does not need a
            // delay. In other modes only an Output channel still needs the delay, and everything
            // else counts as valid.
            if (typeString == OutputChannelType || 
                typeString == ExtStatusChannelType)
            {
                if (ChannelMode == TriggerType.PWM)
                {
                    TextBoxHoldPosition.Tag = !string.IsNullOrEmpty(TextBoxHoldPosition.Text);
                    TextBoxTriggerPosition.Tag = !string.IsNullOrEmpty(TextBoxTriggerPosition.Text);
                    TextBoxTriggerDelay.Tag = typeString == OutputChannelType ?
                        !string.IsNullOrEmpty(TextBoxTriggerDelay.Text) : 
                        true;
                    TextBoxTolerance.Tag = true;
                }
                else
                {
                    foreach (var control in _controls)
                        control.Tag = true;
                    TextBoxTriggerDelay.Tag = (typeString == OutputChannelType) ? 
                        !string.IsNullOrEmpty(TextBoxTriggerDelay.Text) : 
                        true;
                }
            }
            else if (typeString == InputChannelType ||
                     typeString == ExtSafetyChannelType ||
                     typeString == ExtFlightModeType)
            {
                // Also set by UpdateUIOnChannelType above; repeated here for input types.
                TextBlockAlwaysOn.Visibility = (typeString == ExtSafetyChannelType) ? Visibility.Visible : Visibility.Hidden;
                CheckBoxAlwaysOn.Visibility = (typeString == ExtSafetyChannelType) ? Visibility.Visible : Visibility.Hidden;

                // Input PWM needs a trigger value and a tolerance; hold and delay are hidden for
                // inputs and count as valid.
                if (ChannelMode == TriggerType.PWM)
                {
                    TextBoxHoldPosition.Tag = true;
                    TextBoxTriggerPosition.Tag = !string.IsNullOrEmpty(TextBoxTriggerPosition.Text);
                    TextBoxTriggerDelay.Tag = true;
                    TextBoxTolerance.Tag = !string.IsNullOrEmpty(TextBoxTolerance.Text);
                }
                else
                {
                    foreach (var control in _controls)
                        control.Tag = true;
                }
            }
            else
            {
                // "Not Assigned" keeps the previous ChannelType, which the mode handler has just
                // validated against; an unassigned channel has nothing to fill in.
                foreach (var control in _controls)
                    control.Tag = true;
            }

            UpdateValidationStatusInUI();
        }

        /// <summary>
        /// Reapplies the layout for the current type and mode and repaints the validity
        /// backgrounds.
        /// </summary>
        private void UpdateChannelUI()
        {
            // Item 0 is "Not Assigned"; no selection (-1) is unassigned too.
            UpdateUIOnChannelType(ChannelType, ComboBoxChannelType.SelectedIndex > 0);
            UpdateValidationStatusInUI();
        }

        /// <summary>
        /// Maps the selected mode label to ChannelMode, relabels the level choices, switches
        /// between the PWM and level panels, and recomputes which boxes are required.
        /// </summary>
        private void ComboBoxChannelMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns while the XAML is still loading and before the panel exists, and also while
            // the mode list is empty, such as right after the type handler clears it.
            if (ComboBoxChannelMode == null || 
                ComboBoxChannelMode.SelectedItem == null ||
                PanelPWMSettings == null)
            {
                return;
            }

            var itemString = (ComboBoxChannelMode.SelectedItem as ComboBoxItem)?.Content as string;

            if (string.IsNullOrEmpty(itemString))
                return;

            switch (itemString)
            {
                case PWMString:
                    ChannelMode = TriggerType.PWM;
                    break;
                case LevelString:
                    ChannelMode = TriggerType.Level;
                    break;
                case PulseString:
                    ChannelMode = TriggerType.Pulse;
                    break;
                case EdgeString:
                    ChannelMode = TriggerType.Edge;
                    break;
                // Any unknown label falls back to PWM.
                default:
                    ChannelMode = TriggerType.PWM;
                    break;
            }

            // Level and Pulse use High/Low and Edge uses Rising/Falling for the same two items, so
            // TriggerLevelHigh can always be read from item 0 versus item 1.
            if (ChannelMode == TriggerType.Level || 
                ChannelMode == TriggerType.Pulse)
            {
                (ComboBoxTriggerLevel.Items[0] as ComboBoxItem).Content = "High";
                (ComboBoxTriggerLevel.Items[1] as ComboBoxItem).Content = "Low";
                ComboBoxTriggerLevel.Visibility = Visibility.Visible;
            }
            else if (ChannelMode == TriggerType.Edge)
            {
                (ComboBoxTriggerLevel.Items[0] as ComboBoxItem).Content = "Rising";
                (ComboBoxTriggerLevel.Items[1] as ComboBoxItem).Content = "Falling";
                ComboBoxTriggerLevel.Visibility = Visibility.Visible;
            }
            else
            {
                ComboBoxTriggerLevel.Visibility = Visibility.Hidden;
            }

            PanelPWMSettings.Visibility = itemString == PWMString ? Visibility.Visible : Visibility.Hidden;
            PanelLevelSettings.Visibility = (itemString == LevelString || 
                                             itemString == PulseString || 
                                             itemString == EdgeString) ? Visibility.Visible : Visibility.Hidden;

            // The safety override input has its own label for the trigger level; every other type
            // uses the standard one.
            TextBlockTriggerLevel.Text = ChannelType == ChannelType.InputExtSafety ? 
                TriggerLevelInputSafetyText : 
                TriggerLevelInputText;

            // Same rules as the type handler: an empty required box gets Tag false. In PWM mode an
            // InputExtModeSelect channel matches neither branch, so its tags keep their earlier
            // values.
            if (ChannelMode == TriggerType.PWM)
            {
                if (ChannelType == ChannelType.Output || ChannelType == ChannelType.OutputStatus)
                {
                    TextBoxHoldPosition.Tag = ChannelType == ChannelType.Output ?
                        !string.IsNullOrEmpty(TextBoxHoldPosition.Text) : 
                        true;
                    TextBoxTriggerPosition.Tag = !string.IsNullOrEmpty(TextBoxTriggerPosition.Text);
                    TextBoxTriggerDelay.Tag = ChannelType == ChannelType.Output ? 
                        !string.IsNullOrEmpty(TextBoxTriggerDelay.Text) : 
                        true;
                    TextBoxTolerance.Tag = true;
                }
                else if (ChannelType == ChannelType.Input || ChannelType == ChannelType.InputExtSafety)
                {
                    TextBoxHoldPosition.Tag = true;
                    TextBoxTriggerPosition.Tag = !string.IsNullOrEmpty(TextBoxTriggerPosition.Text);
                    TextBoxTriggerDelay.Tag = true;
                    TextBoxTolerance.Tag = !string.IsNullOrEmpty(TextBoxTolerance.Text);
                }
            }
            else
            {
                foreach (var control in _controls)
                    control.Tag = true;

                if (ChannelType == ChannelType.Output)
                    TextBoxTriggerDelay.Tag = !string.IsNullOrEmpty(TextBoxTriggerDelay.Text);
            }

            UpdateValidationStatusInUI();
            // Runs last so the visibility settings for the type use the ChannelMode chosen above.
            UpdateChannelUI();
        }

        /// <summary>
        /// Shared by the hold and trigger position boxes; it branches on which box raised it. Bold
        /// blue text marks an uncommitted edit, and Return commits it.
        /// </summary>
        private void TextBoxHoldPosition_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox textBox))
                return;

            textBox.Foreground = System.Windows.Media.Brushes.MediumBlue;
            textBox.FontWeight = System.Windows.FontWeights.Bold;

            if (e.Key != Key.Return)
                return;

            // Output channels are limited to 0..180 degrees; every other type takes 0..3000
            // microseconds. Text outside the range is not committed.
            if (GuiUtils.ValidateInput(PWMMin,
                ChannelType == ChannelType.Input ||
                ChannelType == ChannelType.OutputStatus ||
                ChannelType == ChannelType.InputExtSafety ||
                ChannelType == ChannelType.InputExtModeSelect ? PWMMaxUs : PWMMax, ref textBox))
            {
                // Moving the slider would raise its ValueChanged handler, so that handler is muted
                // here to keep it from sending a second command.
                _ignoreUI = true;
                if (textBox == TextBoxHoldPosition)
                {
                    PWMHold = int.Parse(textBox.Text);
                    SliderHoldPosition.Value = PWMHold;
                }
                else if (textBox == TextBoxTriggerPosition)
                {
                    PWMTrigger = int.Parse(textBox.Text);
                    SliderTriggerPosition.Value = PWMTrigger;
                }
                _ignoreUI = false;

                // Only Output channels move a servo live. Their values are at most 180, so
                // byte.Parse fits; for example, 90 on channel 1 sends the arguments {1, 90}.
                if (_sendCommands && ChannelType == ChannelType.Output)
                {
                    Controller.SendCommand(SerialCommand.ServoPosition, false, new[] { Channel, byte.Parse(textBox.Text) });
                }
            }
        }

        private void TextBoxTolerance_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox textBox))
                return;

            textBox.Foreground = System.Windows.Media.Brushes.MediumBlue;
            textBox.FontWeight = System.Windows.FontWeights.Bold;

            if (e.Key != Key.Return)
                return;

            // Tolerance is a percentage from 0 to 100 and is stored as a byte.
            if (GuiUtils.ValidateInput(PWMToleranceMin, PWMToleranceMax, ref textBox))
                PWMTolerance = byte.Parse(textBox.Text);
        }

        private void TextBoxChannelName_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox textBox))
                return;

            // Keys other than editing, navigation and Return count as adding a character. The key
            // is swallowed once the text already has 16 characters, so a 17th cannot be typed.
            if (e.Key != Key.Delete &&
                e.Key != Key.Back &&
                e.Key != Key.Return &&
                e.Key != Key.Tab &&
                e.Key != Key.Left &&
                e.Key != Key.Right &&
                e.Key != Key.Tab)
            {
                if (textBox.Text.Length + 1 > MaxNameLength)
                {
                    e.Handled = true;
                    return;
                }

                textBox.Foreground = System.Windows.Media.Brushes.MediumBlue;
                textBox.FontWeight = System.Windows.FontWeights.Bold;
            }
            else if (e.Key == Key.Return || e.Key == Key.Return)
            {
                // Return commits the name and clears the bold blue edit styling.
                FriendlyName = textBox.Text;
                textBox.Foreground = System.Windows.Media.Brushes.Black;
                textBox.FontWeight = System.Windows.FontWeights.Normal;
            }
        }

        private void CheckBoxAlwaysOn_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            // An indeterminate check box (null IsChecked) leaves AlwaysOn unchanged.
            if (!CheckBoxAlwaysOn.IsChecked.HasValue)
                return;

            AlwaysOn = CheckBoxAlwaysOn.IsChecked.Value;
        }

        private void ComboBoxTriggerLevel_SelectionChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            var level = ((ComboBoxItem)ComboBoxTriggerLevel.SelectedItem).Content as string;

            // Both "High" and "Rising" sit at item 0, so item 0 means TriggerLevelHigh whatever
            // the mode.
            TriggerLevelHigh = level == "High" || level == "Rising";
        }

        private void TextBoxTriggerDelay_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox textBox))
                return;

            textBox.Foreground = System.Windows.Media.Brushes.MediumBlue;
            textBox.FontWeight = System.Windows.FontWeights.Bold;

            if (e.Key != Key.Return)
                return;

            // The delay is limited to 0..16000 ms, which fits the ushort property.
            if (GuiUtils.ValidateInput(TriggerDelayMin, TriggerDelayMax, ref textBox))
                TriggerDelay = ushort.Parse(textBox.Text);
        }

        /// <summary>
        /// Leaving a box commits it by replaying a Return key through its key handler, so a typed
        /// value is not lost when the user clicks elsewhere.
        /// </summary>
        private void TextBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is TextBox textBox))
                return;

            switch (textBox.Name)
            {
                case nameof(TextBoxHoldPosition):
                case nameof(TextBoxTriggerPosition):
                    // Committing a position on focus loss updates the property and slider but
                    // sends no servo command.
                    _sendCommands = false;
                    TextBoxHoldPosition_PreviewKeyDown(sender, new KeyEventArgs(Keyboard.PrimaryDevice,
                        Keyboard.PrimaryDevice.ActiveSource, 0, Key.Return));
                    _sendCommands = true;
                    break;
                case nameof(TextBoxTolerance):
                    TextBoxTolerance_PreviewKeyDown(sender, new KeyEventArgs(Keyboard.PrimaryDevice,
                        Keyboard.PrimaryDevice.ActiveSource, 0, Key.Return));
                    break;
                case nameof(TextBoxTriggerDelay):
                    TextBoxTriggerDelay_PreviewKeyDown(sender, new KeyEventArgs(Keyboard.PrimaryDevice,
                        Keyboard.PrimaryDevice.ActiveSource, 0, Key.Return));
                    break;
                case nameof(TextBoxChannelName):
                    TextBoxChannelName_PreviewKeyDown(sender, new KeyEventArgs(Keyboard.PrimaryDevice,
                        Keyboard.PrimaryDevice.ActiveSource, 0, Key.Return));
                    break;
            }
        }

        /// <summary>
        /// Asks the controller for the live position on this channel and puts it into the trigger
        /// box; the button is shown only for input channels in PWM mode.
        /// </summary>
        private void ButtonAcquire_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var controller = Controller;
            var command = new Command
            {
                SerialCommand = SerialCommand.GetServoPosition,
                Query = true,
                Args = new[] { Channel },
                Timeout = 500
            };

            // A failed exchange, or a reply whose first byte is 'E', changes nothing.
            if (controller.SendCommandAndWaitForResponse(command, ref _readBuffer) && _readBuffer[0] != 'E')
            {
                // The value is read as four bytes at offset 2, in the machine's byte order, and
                // committed through the shared position handler, which range-checks it against the
                // microsecond limit for input types.
                var val = BitConverter.ToUInt32(_readBuffer, 2);
                TextBoxTriggerPosition.Text = val.ToString();
                // Sending is off so that committing the acquired value does not send a command
                // back to the controller.
                _sendCommands = false;
                TextBoxHoldPosition_PreviewKeyDown(TextBoxTriggerPosition, new KeyEventArgs(Keyboard.PrimaryDevice,
                    Keyboard.PrimaryDevice.ActiveSource, 0, Key.Return));
                _sendCommands = true;
            }
        }
        #endregion Event Callbacks

        #region UI Callbacks

        /// <summary>
        /// Keeps the text box and property in step with a slider and moves the servo live. It does
        /// nothing while values are being set from code or when there is no Controller.
        /// </summary>
        private void SliderPosition_ValueChanged(object sender, 
            System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (_ignoreUI)
                return;

            if (!(sender is Slider slider) || Controller == null)
                return;

            var textBox = slider.Name == "SliderHoldPosition" ? TextBoxHoldPosition : TextBoxTriggerPosition;
            // The slider value is cast to a byte, which drops the fractional part; for example,
            // 90.7 becomes 90.
            var value = (byte)slider.Value;
            if (textBox.Name == nameof(TextBoxHoldPosition))
                PWMHold = value;
            else
                PWMTrigger = value;
            textBox.Text = value.ToString();
            // A value set by the slider counts as valid at once, although the red background is
            // not repainted until the next validation pass.
            textBox.Tag = true;
            Controller.SendCommand(SerialCommand.ServoPosition, false, new[] { Channel, value });
        }

        private void ComboBoxTriggerState_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_ignoreUI)
                return;

            if (!(sender is ComboBox))
                return;

            //ComboBox ensures that it is not multi-select, so only one of multiple bitwise states can be selected
            var inputStateStrings = GuiUtils.GetAllValuesFromCompoundDescription(((ComboBoxItem)ComboBoxTriggerState.SelectedItem).Content as string);

            // Each name in the compound label is looked up and OR-ed in, so a label that names two
            // states sets both flags in TriggerState.
            var inputStates = Utils.Enum<SystemState>.GetValueFromDescription(inputStateStrings[0]);
            for(var i = 1; i < inputStateStrings.Length; ++i)
                inputStates |= Utils.Enum<SystemState>.GetValueFromDescription(inputStateStrings[i]);

            TriggerState = inputStates;
        }

        private void ComboBoxTriggerMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_ignoreUI)
                return;

            if (!(sender is ComboBox comboBox))
                return;

            // Any label other than "Multirotor" selects ForwardFlight.
            TriggerMode = ((ComboBoxItem)comboBox.SelectedItem).Content.Equals("Multirotor") ? 
                FlightMode.Multirotor : 
                FlightMode.ForwardFlight;
        }
        #endregion UI Callbacks
    }
}
