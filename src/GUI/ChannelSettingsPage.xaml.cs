namespace RensaTo.GUI {
    using RensaTo.Interface;
    using RensaTo.Interface.ATS;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ChannelSettingsPage.xaml
    /// </summary>
    public partial class ChannelSettingsPage : UserControl, IWizardPage {
        private SystemConfigWrapper _sysConfig;
        private List<Control> _controls;
        public ChannelSettingsPage(ref SystemConfigWrapper config, IController controller) {
            InitializeComponent();
            this._sysConfig = config;
            // Every group needs the controller for Acquire and the servo-position writes.
            foreach (ChannelSettingsGroup settings in ChannelSettings)
                settings.Controller = controller;
            InitUI();

            //Get all the controls of each channel group
            this._controls = new List<Control>();
            for (int i = 0; i < ChannelSettings.Length; i++) {
                // Controls are gathered group by group, in the same order as ChannelSettings.
                this._controls.AddRange(ChannelSettings[i].Controls);
            }
        }

        /// <summary>
        /// Shows the shared configuration's channels, as the page does when it is built.
        /// </summary>
        public void InitUI() {
            if (_sysConfig.HasInitialValues) { //Populate fields from the initial values of the settings
                //Initialize each setting page
                for (int i = 0; i < ChannelSettings.Length; i++) {
                    // One group per channel for the first four channels; the others keep their
                    // values.
                    ChannelSettings[i].InitUI(_sysConfig.IOChannels[i]);
                }
            } else {
                //Force an update to the next button, so that the first load applies the correct states to the next button
                foreach (ChannelSettingsGroup settings in ChannelSettings) {
                    settings.ValidateAll();
                }
            }
        }

        public ChannelSettingsGroup[] ChannelSettings {
            // Builds a new array on each call, in XAML order, so index i is group i+1 and lines up
            // with IOChannels[i].
            get { return new ChannelSettingsGroup[] {ChannelSettings1, ChannelSettings2, ChannelSettings3, ChannelSettings4}; }
        }

        //Interface Member Functions
        #region Interface Functions
        public string Title { get; set; }
        public string Description { get; set; }
        public GenericHandler PageEnter { get; set; }
        public PageHandler PageNext { get; set; }
        public PageHandler PageBack { get; set; }
        public GenericHandler PageFinish { get; set; }
        public UserControl UserControl { get { return this; } }
        public List<Control> Controls {
            // This list is filled once in the constructor. Controls added to a group afterwards do
            // not appear here.
            get { return this._controls; }
        }
        #endregion
    }
}
