/*
 * Shows NetSparkle download progress and reports the user's final choice once through
 * DownloadProcessCompleted. The library calls the interface methods in turn. Progress reports move
 * the bar, FinishedDownloadingFile switches the single action button from cancel to install or
 * hides it when the file is invalid, and error messages appear inline. Closing the window any
 * other way reports a cancel, and a guard flag keeps that from replacing an answer already given.
 */
using System.Windows;
using DraleRio.Core;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using Wpf.Ui.Controls;

namespace DraleRio.Agent.Views
{
    public partial class UpdateDownloadWindow : IDownloadProgress
    {
        /// <summary>
        /// Starts true, so until FinishedDownloadingFile runs a click on the action button counts
        /// as cancel.
        /// </summary>
        private bool _isDownloading = true;
        private bool _didDownloadFail;
        /// <summary>
        /// Makes FireCompleted one-shot, so a later Closing cannot send a second, cancelling result
        /// after the button has already answered.
        /// </summary>
        private bool _completedHandled;

        public event DownloadInstallEventHandler DownloadProcessCompleted;

        public UpdateDownloadWindow()
        {
            InitializeComponent();

            ActionButton.Content = Localizer.L("button.cancel");

            Loaded += (_, _) => BringToFront();
            // A forced close (the window's own close button) is a cancel.
            Closing += (_, _) => FireCompleted(shouldInstall: false);
        }

        /// <summary>
        /// Align with the NetSparkle interface (the window shows itself).
        /// </summary>
        void IDownloadProgress.Show() => this.Show();

        /// <summary>
        /// Align with the NetSparkle interface.
        /// </summary>
        void IDownloadProgress.Close() => this.Close();

        /// <summary>
        /// Set the progress and status text as the file download continues.
        /// </summary>
        void IDownloadProgress.OnDownloadProgressChanged(object sender, ItemDownloadProgressEventArgs e)
        {
            // The first progress report switches the bar from indeterminate to a real percentage.
            Progress.IsIndeterminate = false;
            Progress.Value = e.ProgressPercentage;
            StatusText.Text = Localizer.L("update.downloading.progress", HumanBytes(e.BytesReceived), HumanBytes(e.TotalBytesToReceive));
        }

        /// <summary>
        /// Called when the file download finishes (valid or not).
        /// </summary>
        void IDownloadProgress.FinishedDownloadingFile(bool isDownloadedFileValid)
        {
            _isDownloading = false;
            Progress.IsIndeterminate = false;
            Progress.Value = 100;

            if (isDownloadedFileValid)
            {
                ActionButton.Content = Localizer.L("update.install");
                ActionButton.Appearance = ControlAppearance.Primary;
            }
            else
            {
                // With the button hidden, the user can only close the window, and that reports a
                // cancel.
                _didDownloadFail = true;
                ActionButton.Visibility = Visibility.Collapsed;
                ShowError(Localizer.L("update.error.signature"));
            }
        }

        /// <summary>
        /// Called when an error happened during the download — return false
        /// to keep the default message box instead.
        /// </summary>
        bool IDownloadProgress.DisplayErrorMessage(string errorMessage)
        {
            ShowError(errorMessage);
            return true; // don't display default message box
        }

        /// <summary>
        /// Called when the state of download button should be changed
        /// </summary>
        void IDownloadProgress.SetDownloadAndInstallButtonEnabled(bool shouldBeEnabled)
        {
            ActionButton.IsEnabled = shouldBeEnabled;
        }

        /// <summary>
        /// Called when the user clicks either of the finish-download buttons.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            // A click during the download sends false; after a valid finish it sends true; after
            // an invalid file the button is hidden.
            FireCompleted(shouldInstall: !_didDownloadFail && !_isDownloading);
        }

        private void FireCompleted(bool shouldInstall)
        {
            if (_completedHandled) return;
            _completedHandled = true;
            DownloadProcessCompleted?.Invoke(
                this,
                new DownloadInstallEventArgs(shouldInstall));
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void BringToFront()
        {
            this.Activate();
            this.Topmost = true;
            this.Topmost = false;
        }

        private static string HumanBytes(long bytes)
        {
            // Zero and negative counts both show as "0 MB".
            if (bytes <= 0) return "0 MB";
            string[] units = { "B", "KB", "MB", "GB" };
            double size = bytes;
            int i = 0;
            // Divides by 1024 until the value is below 1024 or the unit reaches GB. For example,
            // 5,242,880 becomes 5120 KB and then 5 MB, shown as "5.0 MB", while 512 stays "512 B"
            // without a decimal.
            while (size >= 1024 && i < units.Length - 1) { size /= 1024; i++; }
            return i == 0 ? $"{(long)size} {units[i]}" : $"{size:0.0} {units[i]}";
        }
    }
}
