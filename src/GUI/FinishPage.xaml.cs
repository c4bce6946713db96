/*
 * Ends the wizard by letting the user send the finished configuration to the controller or save it
 * to an XML file. Sending turns the configuration into bytes, issues a Config write and reports
 * the reply in a status line. Saving asks for a file name and passes it to the configuration's
 * Save.
 */
using RensaTo.Interface;
using RensaTo.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RensaTo.GUI
{
    /// <summary>
    /// Interaction logic for FinishPage.xaml
    /// </summary>
    public partial class FinishPage : UserControl, IWizardPage
    {
        private Interface.ATS.SystemConfigWrapper _sysConfig;
        /// <summary>
        /// Holds the reply to the Config write; only its first byte is read.
        /// </summary>
        byte[] _responseBuffer = new byte[256];
        private IController _controller;

        public FinishPage(ref Interface.ATS.SystemConfigWrapper config, IController controller)
        {
            InitializeComponent();
            _sysConfig = config;
            _controller = controller;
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
        /// Has no controls to check, since the wizard wires no Next handler to this page.
        /// </summary>
        public List<Control> Controls { get { return null; } }
        #endregion
        #endregion

        private void ButtonSend_Click(object sender, RoutedEventArgs e)
        {
            if (_controller == null || _sysConfig == null)
                return;
            // The configuration becomes a struct and then bytes, which go out as the command's
            // arguments.
            var configAsBytes = ATSUtils.ConfigurationAsByteArray(_sysConfig.ToStruct());
            TextBlockStatus.Text = "Sending...";
            // A false result is shown as a timeout, while an error reply is shown as a
            // device error.
            if (_controller.SendCommandAndWaitForResponse(new Command()
            {
                SerialCommand   = Interface.ATS.SerialCommand.Config,
                Args            = configAsBytes,
                Query           = false,
                Timeout         = 500
            }, 
            ref _responseBuffer))
            {
                if (_responseBuffer[0] == (byte)Interface.ATS.SerialCommand.Error)
                    TextBlockStatus.Text = "ERROR";
                else
                    TextBlockStatus.Text = "Success!";
            }
            else
            {
                TextBlockStatus.Text = "Timed out";
            }
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "XML Files|*.xml",
                AddExtension = true
            };
            var result = dlg.ShowDialog();
            if (result == true)
            {
                string filename = dlg.FileName;
                // A name without ".xml" anywhere gets it appended, so "config" becomes
                // "config.xml", while "a.xml.bak" is kept as it is.
                if (!filename.Contains(".xml"))
                    filename += ".xml";

                // A false result from Save is reported to the user, and the dialog stays closed.
                if (!_sysConfig.Save(filename))
                    MessageBox.Show("Failed to save the configuration to " + filename + ".", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
