/*
 * Builds the channel settings control around the view model it is given.
 */
using System.Windows;
using System.Windows.Controls;
using RensaTo.GUI.ViewModels;

namespace RensaTo.GUI.Views
{
    /// <summary>
    /// Interaction logic for ChannelSettingsGroupView.xaml
    /// </summary>
    public partial class ChannelSettingsGroupView : UserControl
    {       
        public ChannelSettingsGroupView(ChannelSettingsGroupViewModel vm)
        {
            // Set before InitializeComponent so that the XAML bindings see vm from the start.
            DataContext = vm;
            InitializeComponent();
        }

    }
}
