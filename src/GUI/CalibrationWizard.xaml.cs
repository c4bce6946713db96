/*
 * Runs a four-page calibration wizard against a connected controller. On load it reads the
 * device's current configuration into one configuration object. It then builds the general,
 * channel, failure and finish pages around that object and wires each page's Next, Back and Finish
 * handlers. The Next handlers refuse to advance while any of a page's controls has a false Tag,
 * and the channel handler copies the page's channel rows into the configuration. The order of
 * pages in the list is fixed, because the handlers cast entries 1 and 2 to their page types.
 */
using RensaTo.Interface;
using RensaTo.Utils;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace RensaTo.GUI
{
    public class CalibrationWizard : WizardBase
    {
        public IController Controller { get; set; }
        private Interface.ATS.SystemConfigWrapper _sysConfig;
        /// <summary>
        /// Reused for the configuration query reply; the struct is read from inside these 512
        /// bytes.
        /// </summary>
        private byte[] _respBuffer = new byte[512];


        public CalibrationWizard()
        {
            _sysConfig = new Interface.ATS.SystemConfigWrapper();
        }
        /// <summary>
        /// Throws instead of opening without a live controller. The device is read before the pages
        /// are built, because FailureSettingsPage fills its boxes from the configuration in its
        /// constructor.
        /// </summary>
        protected override void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (Controller == null || !Controller.Connected)
            {
                throw new Exception("Failed to start Calibration Wizard. No Controller is Connected");
            }

            PrepareController();

            _pages.Add(new GeneralSettingsPage(ref _sysConfig, Controller));
            _pages.Add(new ChannelSettingsPage(ref _sysConfig, Controller));
            _pages.Add(new FailureSettingsPage(ref _sysConfig));
            _pages.Add(new FinishPage(ref _sysConfig, Controller));

            _pages[0].Title = "General Settings Page";
            _pages[0].Description = "General Settings";
            _pages[0].PageNext = GeneralSettingsNext;

            _pages[1].Title = "IO Channel Settings Page";
            _pages[1].Description = "IO Channels";
            _pages[1].PageBack = ChannelSettingsBack;
            _pages[1].PageNext = ChannelSettingsNext;

            _pages[2].Title = "Failure Settings Page";
            _pages[2].Description = "Failure Settings";
            _pages[2].PageBack = FailureSettingsBack;
            _pages[2].PageNext = FailureSettingsNext;

            _pages[3].Title = "Finish Page";
            _pages[3].Description = "Finish";
            _pages[3].PageBack = FinishBack;
            _pages[3].PageFinish = Finish;

            CurrentPage = _pages[0];
        }

        private void PrepareController()
        {
            // Sends State with the single argument byte 6, without waiting for a reply, before the
            // configuration query.
            Controller.SendCommand(Interface.ATS.SerialCommand.State, false, new byte[] { 6 });

            // Get current system configuration
            if (Controller.SendCommandAndWaitForResponse(new Command()
            {
                SerialCommand   = Interface.ATS.SerialCommand.Config,
                Query           = true,
                Timeout         = 500
            }, ref _respBuffer) && _respBuffer[0] != (byte)Interface.ATS.SerialCommand.Error)
            {
                // Reply layout: one status byte, then a 4-byte CRC at offset 1, then the
                // configuration struct at offset 5. An error reply is skipped.
                byte[] crcBytes = new byte[4];
                // The unmanaged size of the struct sets how many reply bytes are taken as the
                // configuration.
                var structSize = Marshal.SizeOf(default(Interface.ATS.SystemConfiguration));
                byte[] structBytes = new byte[structSize];
                Buffer.BlockCopy(_respBuffer, 1, crcBytes, 0, 4);
                // Both copies need 5 + structSize to be at most 512, the buffer's length, or
                // BlockCopy throws.
                Buffer.BlockCopy(_respBuffer, 5, structBytes, 0, structSize);
                uint calculatedCrc = ATSUtils.CRC32(structBytes, structSize);
                // Only a block whose CRC32 matches the sent value is merged. On a mismatch, an
                // error reply or no reply, the wizard keeps the configuration it was constructed
                // with. BitConverter reads the CRC in the machine's byte order.
                if (BitConverter.ToUInt32(crcBytes, 0) == calculatedCrc)
                {
                    _sysConfig.MergeConfiguration(ATSUtils.ByteArrayAsConfiguration(structBytes));
                }
            }
        }

        /// <summary>
        /// Blocks navigation while any control on the general page has a false Tag. The Tag is cast
        /// to bool, so each control needs a bool Tag by then.
        /// </summary>
        private bool GeneralSettingsNext()
        {
            var controls = CurrentPage.Controls;
            if (controls.Any(p => (bool)p.Tag == false))
            {
                MessageBox.Show(this, "Please fix errors before continuing.", "Errors in Page", MessageBoxButton.OK);
                return false;
            }

            // A configuration loaded on this page is shown by the pages that read it when built.
            var general = (GeneralSettingsPage)CurrentPage;
            if (general.ConfigurationLoaded)
            {
                ((ChannelSettingsPage)_pages[1]).InitUI();
                ((FailureSettingsPage)_pages[2]).InitUI();
                // Clearing the flag means the two pages are refreshed only after a new load, not
                // on every pass through this page.
                general.ConfigurationLoaded = false;
            }
            return true;
        }

        private bool ChannelSettingsNext()
        {
            ChannelSettingsPage currentPage = CurrentPage as ChannelSettingsPage;
            if (currentPage != null)
            {
                // Row i of the page is written to IOChannels[i], so the page's rows must not
                // outnumber the configuration's channel slots.
                for(int i = 0; i < currentPage.ChannelSettings.Length; i++)
                {
                    var channel = currentPage.ChannelSettings[i];
                    // Names go into a fixed 16-character array, and any unused tail stays as '\0'.
                    char[] friendlyName = new char[16];
                    Array.Copy(channel.FriendlyName.ToCharArray(), friendlyName, channel.FriendlyName.Length);
                    _sysConfig.IOChannels[i].FriendlyName = friendlyName;
                    _sysConfig.IOChannels[i].AlwaysOn = channel.AlwaysOn;
                    _sysConfig.IOChannels[i].Channel = channel.Channel;
                    _sysConfig.IOChannels[i].ChannelType = (byte)channel.ChannelType;
                    _sysConfig.IOChannels[i].PWMHold = channel.PWMHold;
                    _sysConfig.IOChannels[i].PWMTolerance = channel.PWMTolerance;
                    _sysConfig.IOChannels[i].PWMTrigger = channel.PWMTrigger;
                    _sysConfig.IOChannels[i].TriggerDelay = channel.TriggerDelay;
                    _sysConfig.IOChannels[i].TriggerLevelHigh = channel.TriggerLevelHigh;
                    // The page's ChannelMode is stored in the TriggerType field.
                    _sysConfig.IOChannels[i].TriggerType = (byte)channel.ChannelMode;
                    _sysConfig.IOChannels[i].TriggerState = (byte)channel.TriggerState;
                    _sysConfig.IOChannels[i].TriggerMode = (byte)channel.TriggerMode;
                }
            }
            // The copy above runs first, so the values reach the configuration even when this
            // check keeps the user on the page.
            if (currentPage.Controls.Any(p => (bool)p.Tag == false))
            {
                MessageBox.Show(this, "Please fix errors before continuing.", "Errors in Page", MessageBoxButton.OK);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Going back is never refused, here or in the other Back handlers.
        /// </summary>
        private bool ChannelSettingsBack()
        {
            return true;
        }

        private bool FailureSettingsBack()
        {
            return true;
        }

        private bool FailureSettingsNext()
        {
            var controls = CurrentPage.Controls;
            if (controls.Any(p => (bool)p.Tag == false))
            {
                MessageBox.Show(this, "Please fix errors before continuing.", "Errors in Page", MessageBoxButton.OK);
                return false;
            }
            return true;
        }

        private bool FinishBack()
        {
            return true;
        }

        /// <summary>
        /// Finishing only closes the window; sending and saving are done with the finish page's own
        /// buttons.
        /// </summary>
        private void Finish()
        {
            Close();
        }
    }
}
