/*
 * Shows a progress bar and message for an operation, and can be driven from any thread. Each
 * setter, Show and the timeout handler re-post themselves through Dispatcher.BeginInvoke when
 * called off the UI thread. Show resets progress and can start a timer. If the timer fires, it
 * reports a timeout and closes the window. Window_Closing turns a close into a hide, so the same
 * instance can be shown again, and hiding stops the timer.
 */
using System;
using System.ComponentModel;
using System.Timers;
using System.Windows;

namespace RensaTo.GUI
{
    /// <summary>
    /// Interaction logic for ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public int Progress
        {
            get { return _progress; }
            set
            {
                if (!Dispatcher.CheckAccess())
                {
                    // BeginInvoke is asynchronous, so reading Progress right after an off-thread
                    // set may still return the old value.
                    Dispatcher.BeginInvoke(new Action(() => Progress = value));
                    return;
                }

                // Out-of-range values are dropped silently. With a 0–100 bar, setting 150 leaves
                // both the bar and _progress unchanged.
                if (value >= ProgressBar.Minimum && value <= ProgressBar.Maximum)
                {
                    _progress = value;
                    ProgressBar.Value = value;
                    return;
                }


            }
        }

        public string ProgressMessage
        {
            set
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() => ProgressMessage = value));
                    return;
                }

                // A null message keeps the previous label text.
                if (value is null)
                {
                    return;
                }

                ProgressBarLabel.Text = value;
            }
        }

        private int _progress;
        private Timer _timeoutTracker;

        public ProgressWindow()
        {
            InitializeComponent();
            _timeoutTracker = new System.Timers.Timer();
            _timeoutTracker.Elapsed += TimeoutTracker_Elapsed;
            // Closing or hiding the window ends the operation it tracks, so its timeout stops too.
            IsVisibleChanged += (sender, e) =>
            {
                if (!IsVisible)
                    _timeoutTracker.Enabled = false;
            };
        }

        public void Show(string title, string progressMessage, Point location, 
            Window owner, int timeoutMs = -1)
        {

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => 
                    Show(title, progressMessage, location, owner, timeoutMs)));
                return;
            }

            // A second Show while visible is ignored, including its timeout.
            if (Visibility == Visibility.Visible)
            {
                return;
            }

            Progress = 0;

            Title = title;
            ProgressBarLabel.Text = progressMessage;
            Owner = owner;
            Left = location.X;
            Top = location.Y;

            // With the default -1 or with 0, no timeout is armed.
            if (timeoutMs > 0)
            {
                _timeoutTracker.Interval = timeoutMs;
                _timeoutTracker.Enabled = true;
            }

            base.Show();
        }

        private void TimeoutTracker_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                // System.Timers raises Elapsed on a pool thread, so the handler re-runs itself on
                // the UI thread with the same arguments.
                Dispatcher.BeginInvoke(new ElapsedEventHandler(TimeoutTracker_Elapsed), sender, e);
                return;
            }

            // The timer is stopped before the modal MessageBox so it cannot fire again while the
            // box is open.
            _timeoutTracker.Enabled = false;
            MessageBox.Show("Timed out waiting for operation to complete!");
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling keeps the window object alive for later Show calls.
            e.Cancel = true;
            Hide();
        }
    }
}
