/*
 * Gives NetSparkle a window to show while it checks for updates. UpdatesUIClosing tells the
 * library when the window closes, whether through the cancel button, the title bar or the
 * library's own Close call.
 */
using System.Windows;
using NetSparkleUpdater.Interfaces;
using Wpf.Ui.Controls;

namespace DraleRio.Agent.Views
{
    public partial class UpdateCheckingWindow : ICheckingForUpdates
    {
        public event EventHandler UpdatesUIClosing;

        private bool _closingFired;

        public UpdateCheckingWindow()
        {
            InitializeComponent();

            this.Closing += (_, _) =>
            {
                // The flag makes sure the event fires at most once, even if Closing is raised
                // again.
                if (_closingFired) return;
                _closingFired = true;
                UpdatesUIClosing?.Invoke(this, EventArgs.Empty);
            };

            this.Loaded += (_, _) => BringToFront();
        }

        /// <summary>
        /// Align with the NetSparkle interface (the check window shows itself).
        /// </summary>
        void ICheckingForUpdates.Show() => this.Show();

        /// <summary>
        /// Align with the NetSparkle interface.
        /// </summary>
        void ICheckingForUpdates.Close() => this.Close();

        /// <summary>
        /// Called when the user clicks cancel.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BringToFront()
        {
            this.Activate();
            this.Topmost = true;
            this.Topmost = false;
        }
    }
}
