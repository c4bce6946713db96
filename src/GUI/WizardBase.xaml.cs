/*
 * Hosts a sequence of IWizardPage objects in one window. _pages feeds the step list, and setting
 * CurrentPage puts that page's control into the panel and updates the header, description and
 * buttons. Next and Back move only when the current page's handler returns true.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using RensaTo.Interface;

namespace RensaTo.GUI
{
    public partial class WizardBase : Window
    {
        // Property to set the active page

        protected ObservableCollection<IWizardPage> _pages;
        protected int                               _currentStep;

        private IWizardPage _currentPage;

        /// <summary>
        /// The setter runs PageEnter first, then takes the step index from the page's position in
        /// _pages; with three pages, index 2 enables Back, hides Next and shows Finish. Setting
        /// null only clears the field and leaves the window as it was.
        /// </summary>
        protected IWizardPage CurrentPage
        {
            get
            {
                return _currentPage;
            }
            set
            {
                _currentPage = value;

                if (_currentPage != null)
                {
                    if (null != _currentPage.PageEnter)
                        _currentPage.PageEnter();

                    _currentStep            = _pages.IndexOf(_currentPage);
                    LabelStepHeader.Content = _currentPage.Title;
                    TextBlockPageDescription.Text = _currentPage.Description;
                    DockPanelPageHolder.Children.Clear();
                    DockPanelPageHolder.Children.Add(_currentPage.UserControl);

                    ButtonBack.IsEnabled   = _currentStep > 0;
                    ButtonNext.Visibility  = _currentStep < _pages.Count - 1 ? Visibility.Visible : Visibility.Hidden;
                    ButtonFinish.Visibility = _currentStep == _pages.Count - 1 ? Visibility.Visible : Visibility.Hidden;

                    ListViewSteps.SelectedItem = value;
                }
            }
        }

        public WizardBase()
        {
            // Create the ObservableCollection that will contain the Wizard Pages
            _pages = new ObservableCollection<IWizardPage>();

            // Subscribed before InitializeComponent; OnLoaded does nothing here, and a derived
            // wizard can override it.
            Loaded += OnLoaded;

            // Boilerplate XAML requirements
            InitializeComponent();
            DataContext = this;

            // Bind the Steps list to the Pages property
            ListViewSteps.ItemsSource = _pages;
        }

        protected virtual void OnLoaded(object sender, RoutedEventArgs e)
        {
        }

        // Button Click Callbacks

        private void OnButtonCancelClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Next is hidden on the last page, so when the step advances, the index stays inside
        /// _pages.
        /// </summary>
        private void OnButtonNextClick(object sender, RoutedEventArgs e)
        {
            if (CurrentPage.PageNext())
            {
                _currentStep++;
                CurrentPage = _pages[_currentStep];
            }
        }

        private void OnButtonBackClick(object sender, RoutedEventArgs e)
        {
            if (CurrentPage.PageBack())
            {
                _currentStep--;

                // Clamped so that Back from the first page stays on it.
                if (_currentStep < 0)
                {
                    _currentStep = 0;
                }
                CurrentPage = _pages[_currentStep];
            }
        }

        private void OnButtonFinishClick(object sender, RoutedEventArgs e)
        {
            CurrentPage.PageFinish();
        }

	    private void ListViewSteps_SelectionChanged(object sender, SelectionChangedEventArgs e)
	    {

	    }
    }
}
