/*
 * Builds the main window's whole control tree in code and wires each control's events to handler
 * methods of the window. A DockPanel root holds the menu and the status line docked to the top,
 * the device information column docked left, and four strips docked to the bottom, stacked upward
 * in the order they are added. The OpenGL view, hosted in a WindowsFormsHost, is added last, so it
 * fills the space that is left. The _contentLoaded flag makes any repeated call to
 * InitializeComponent return without doing anything.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Shapes;
using RensaTo.Interface;

namespace RensaTo
{
    public partial class MainWindow : Window
    {
        // Delegates for fast command message processing
        private delegate void UpdateOrientationDelegate(Quaternion quat);

        // The window's controls, built by InitializeComponent.
        private bool _contentLoaded;
        private Menu MenuStrip;
        private MenuItem ToolsMenu;
        private MenuItem ToolMenu_DeviceSetup;
        private MenuItem ToolMenu_ResetConfig;
        private MenuItem ToolMenu_ShowTextBoxTerminal;
        private MenuItem DiagnosticsMenu;
        private Label LabelCurrentTime;
        private Label LabelConfigName;
        private Label LabelDeviceType;
        private Label LabelSerialNumber;
        private Label LabelHWVersion;
        private Label LabelSWVersion;
        private Label LabelRemainingLogSpace;
        private Label LabelNumberOfLogs;
        private Label LabelCalibrationStatus;
        private Label LabelCalibrationLevelsLabel;
        private Label LabelCalibrationLevels;
        private Label LabelCurrentErrorsLabel;
        private Label LabelCurrentErrors;
        private Label LabelAltitudeOffsetLabel;
        private Label LabelAltitudeOffset;
        private DockPanel Panel;
        private ComboBox ComboBoxState;
        private ComboBox ListBoxAvailableSerialPorts;
        private Grid TextBoxTerminalGroup;
        private TextBox TextBoxTerminal;
        private TextBox SysMessagesTextBox;
        private TextBox TextBoxPrimaryX;
        private TextBox TextBoxPrimaryY;
        private TextBox TextBoxPrimaryZ;
        private TextBox TextBoxOrientationX;
        private TextBox TextBoxOrientationY;
        private TextBox TextBoxOrientationZ;
        private Button ButtonHistory;
        private Button ButtonConnect;
        private Rectangle ConnectionIndicator;
        private CheckBox CheckBoxAutoConnect;
        /// <summary>
        /// This is a Windows Forms control, so it enters the WPF tree through a WindowsFormsHost
        /// rather than directly.
        /// </summary>
        private OpenGL.GlControl _glControl;

        private void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;

            Closed += OnWindow_OnClosed;

            var root = new DockPanel();

            // Menu
            MenuStrip = new Menu();
            DockPanel.SetDock(MenuStrip, Dock.Top);

            // File MenuItems
            var fileMenu = new MenuItem { Header = "File" };
            var exitItem = new MenuItem { Header = "Exit" };
            exitItem.Click += OnMenuItemExit_Click;
            fileMenu.Items.Add(exitItem);
            MenuStrip.Items.Add(fileMenu);

            // Tools MenuItems
            ToolsMenu = new MenuItem { Header = "Tools" };

            ToolMenu_DeviceSetup = new MenuItem { Header = "Device Setup" };
            ToolMenu_DeviceSetup.Click += OnMenuItemDeviceSetup_Click;
            ToolsMenu.Items.Add(ToolMenu_DeviceSetup);

            var setCurrentTimeItem = new MenuItem { Header = SetDeviceTimeString };
            setCurrentTimeItem.Click += OnMenuItemSetCurrentTime_Click;
            ToolsMenu.Items.Add(setCurrentTimeItem);

            ToolMenu_ResetConfig = new MenuItem { Header = "Reset Config" };
            ToolMenu_ResetConfig.Click += OnMenuItemSendConfig_Click;
            ToolsMenu.Items.Add(ToolMenu_ResetConfig);

            var dumpLogItem = new MenuItem { Header = "Dump Log" };
            dumpLogItem.Click += OnMenuItemDumpLog_Click;
            ToolsMenu.Items.Add(dumpLogItem);

            var eraseLogItem = new MenuItem { Header = "Erase Log" };
            eraseLogItem.Click += OnMenuItemEraseLog_Click;
            ToolsMenu.Items.Add(eraseLogItem);

            var factoryResetItem = new MenuItem { Header = "Factory Reset" };
            factoryResetItem.Click += OnMenuItemFactoryReset_Click;
            ToolsMenu.Items.Add(factoryResetItem);

            ToolMenu_ShowTextBoxTerminal = new MenuItem { Header = "Show Terminal" };
            ToolMenu_ShowTextBoxTerminal.Click += OnMenuItemShowDebug_Click;
            ToolsMenu.Items.Add(ToolMenu_ShowTextBoxTerminal);

            MenuStrip.Items.Add(ToolsMenu);

            DiagnosticsMenu = new MenuItem { Header = "Diagnostics" };
            MenuStrip.Items.Add(DiagnosticsMenu);

            var aboutItem = new MenuItem { Header = "About" };
            aboutItem.Click += OnMenuItemAbout_Click;
            MenuStrip.Items.Add(aboutItem);

            root.Children.Add(MenuStrip);

            // Status line
            var statusPanel = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(statusPanel, Dock.Top);
            LabelCurrentTime = new Label();
            LabelConfigName = new Label { Content = "Name: " };
            statusPanel.Children.Add(LabelCurrentTime);
            statusPanel.Children.Add(LabelConfigName);
            root.Children.Add(statusPanel);

            // Device information
            Panel = new DockPanel { LastChildFill = false };
            DockPanel.SetDock(Panel, Dock.Left);

            LabelDeviceType = new Label();
            LabelSerialNumber = new Label();
            LabelHWVersion = new Label();
            LabelSWVersion = new Label();

            ComboBoxState = new ComboBox { ToolTip = "Connect to view state settings" };
            ComboBoxState.SelectionChanged += OnComboBoxState_SelectionChanged;

            LabelRemainingLogSpace = new Label();
            LabelNumberOfLogs = new Label();
            LabelCalibrationStatus = new Label();
            LabelCalibrationLevelsLabel = new Label { Content = "Calibration Levels:" };
            LabelCalibrationLevels = new Label();
            LabelCurrentErrorsLabel = new Label { Content = "Current Errors:" };
            LabelCurrentErrors = new Label();
            LabelAltitudeOffsetLabel = new Label { Content = "Altitude Offset:" };
            LabelAltitudeOffset = new Label();

            foreach (UIElement element in new UIElement[]
                     {
                         LabelDeviceType, LabelSerialNumber, LabelHWVersion, LabelSWVersion, ComboBoxState,
                         LabelRemainingLogSpace, LabelNumberOfLogs, LabelCalibrationStatus,
                         LabelCalibrationLevelsLabel, LabelCalibrationLevels, LabelCurrentErrorsLabel,
                         LabelCurrentErrors, LabelAltitudeOffsetLabel, LabelAltitudeOffset
                     })
            {
                DockPanel.SetDock(element, Dock.Top);
                Panel.Children.Add(element);
            }

            root.Children.Add(Panel);

            // Connection controls
            var connectionPanel = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(connectionPanel, Dock.Bottom);

            // Sensor values
            var valuesPanel = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(valuesPanel, Dock.Bottom);

            // Terminal
            TextBoxTerminalGroup = new Grid();
            DockPanel.SetDock(TextBoxTerminalGroup, Dock.Bottom);
            TextBoxTerminalGroup.ColumnDefinitions.Add(new ColumnDefinition());
            TextBoxTerminalGroup.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBoxTerminalGroup.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 3D view
            _glControl = new OpenGL.GlControl();
            _glControl.ContextCreated += OnGlControl_ContextCreated;
            _glControl.Render += OnGlControl_Render;
            _glControl.MouseWheel += OnGlControl_MouseWheel;
            var glHost = new WindowsFormsHost { Child = _glControl };

            // System messages
            SysMessagesTextBox = new TextBox
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Height = 100
            };
            DockPanel.SetDock(SysMessagesTextBox, Dock.Bottom);
            SysMessagesTextBox.ContextMenuOpening += SysMessagesTextBox_ContextMenuOpening;
            var clearDiagnosticsItem = new MenuItem { Header = "Clear" };
            clearDiagnosticsItem.Click += ClearDiagnostics_Click;
            SysMessagesTextBox.ContextMenu = new ContextMenu();
            SysMessagesTextBox.ContextMenu.Items.Add(clearDiagnosticsItem);

            TextBoxTerminal = new TextBox();
            TextBoxTerminal.PreviewKeyDown += OnTextBoxTerminal_PreviewKeyDown;
            Grid.SetColumn(TextBoxTerminal, 0);
            TextBoxTerminalGroup.Children.Add(TextBoxTerminal);

            ButtonHistory = new Button { Content = "History" };
            ButtonHistory.Click += OnHistoryButton_Click;
            Grid.SetColumn(ButtonHistory, 1);
            TextBoxTerminalGroup.Children.Add(ButtonHistory);

            var sendButton = new Button { Content = "Send" };
            sendButton.Click += OnButtonSend_Click;
            Grid.SetColumn(sendButton, 2);
            TextBoxTerminalGroup.Children.Add(sendButton);

            TextBoxPrimaryX = new TextBox { MinWidth = 50 };
            TextBoxPrimaryY = new TextBox { MinWidth = 50 };
            TextBoxPrimaryZ = new TextBox { MinWidth = 50 };
            TextBoxOrientationX = new TextBox { MinWidth = 50 };
            TextBoxOrientationY = new TextBox { MinWidth = 50 };
            TextBoxOrientationZ = new TextBox { MinWidth = 50 };
            valuesPanel.Children.Add(TextBoxPrimaryX);
            valuesPanel.Children.Add(TextBoxPrimaryY);
            valuesPanel.Children.Add(TextBoxPrimaryZ);
            valuesPanel.Children.Add(TextBoxOrientationX);
            valuesPanel.Children.Add(TextBoxOrientationY);
            valuesPanel.Children.Add(TextBoxOrientationZ);

            ListBoxAvailableSerialPorts = new ComboBox { MinWidth = 100 };
            connectionPanel.Children.Add(ListBoxAvailableSerialPorts);

            ButtonConnect = new Button { Content = "Connect" };
            ButtonConnect.Click += OnButtonConnect_Click;
            connectionPanel.Children.Add(ButtonConnect);

            ConnectionIndicator = new Rectangle { Width = 16, Height = 16 };
            connectionPanel.Children.Add(ConnectionIndicator);

            CheckBoxAutoConnect = new CheckBox { Content = "Auto Connect" };
            CheckBoxAutoConnect.Checked += CheckBoxAutoConnect_Checked;
            CheckBoxAutoConnect.Unchecked += CheckBoxAutoConnect_Checked;
            connectionPanel.Children.Add(CheckBoxAutoConnect);

            root.Children.Add(connectionPanel);
            root.Children.Add(valuesPanel);
            root.Children.Add(TextBoxTerminalGroup);
            root.Children.Add(SysMessagesTextBox);
            root.Children.Add(glHost);

            Content = root;
        }
    }
}
