/*
 * Stand-in for the NetSparkle updater: the types that the updater and its host exchange. The host
 * supplies the windows (update prompt, download progress, checking) through a UIFactory; they
 * answer through the events and argument types here.
 */
namespace NetSparkleUpdater.Enums
{
    /// <summary>How strictly downloads are checked against their signatures.</summary>
    public enum SecurityMode
    {
        /// <summary>An item must carry a valid Ed25519 signature.</summary>
        Strict,
        /// <summary>Every item is accepted unchecked.</summary>
        Unsafe,
    }

    /// <summary>The user's answer to an update prompt.</summary>
    public enum UpdateAvailableResult
    {
        None,
        InstallUpdate,
        SkipUpdate,
        RemindMeLater,
    }
}

namespace NetSparkleUpdater.Events
{
    using NetSparkleUpdater.Enums;

    /// <summary>The answer of an update prompt, for its item.</summary>
    public sealed class UpdateResponseEventArgs(UpdateAvailableResult result, AppCastItem item) : EventArgs
    {
        public UpdateAvailableResult Result { get; } = result;
        public AppCastItem Item { get; } = item;
    }

    /// <summary>Raised by an update prompt when the user answers.</summary>
    public delegate void UserRespondedToUpdate(object sender, UpdateResponseEventArgs e);

    /// <summary>How far a download has come.</summary>
    public sealed class ItemDownloadProgressEventArgs(int progressPercentage, long bytesReceived, long totalBytesToReceive) : EventArgs
    {
        public int ProgressPercentage { get; } = progressPercentage;
        public long BytesReceived { get; } = bytesReceived;
        public long TotalBytesToReceive { get; } = totalBytesToReceive;
    }

    /// <summary>Whether the downloaded update should be installed.</summary>
    public sealed class DownloadInstallEventArgs(bool shouldInstall) : EventArgs
    {
        public bool ShouldInstall { get; } = shouldInstall;
    }

    /// <summary>Raised by the download window when the user is done with it.</summary>
    public delegate void DownloadInstallEventHandler(object sender, DownloadInstallEventArgs e);
}

namespace NetSparkleUpdater.Interfaces
{
    using NetSparkleUpdater.Enums;
    using NetSparkleUpdater.Events;

    /// <summary>Where the updater writes its log.</summary>
    public interface ILogger
    {
        void PrintMessage(string message, params object[] arguments);
    }

    /// <summary>Checks a downloaded file against an item's signature.</summary>
    public interface ISignatureVerifier
    {
        SecurityMode SecurityMode { get; }

        /// <summary>True when <paramref name="data"/> carries the valid <paramref name="signature"/> (or the mode accepts anything).</summary>
        bool VerifySignature(string? signature, byte[] data);
    }

    /// <summary>Reads and writes appcasts.</summary>
    public interface IAppCastGenerator
    {
        AppCast DeserializeAppCast(string appCastString);
        Task<AppCast> DeserializeAppCastAsync(string appCastString);
        AppCast DeserializeAppCastFromFile(string filePath);
        Task<AppCast> DeserializeAppCastFromFileAsync(string filePath);
        string SerializeAppCast(AppCast appCast);
        Task<string> SerializeAppCastAsync(AppCast appCast);
        void SerializeAppCastToFile(AppCast appCast, string outputPath);
        Task SerializeAppCastToFileAsync(AppCast appCast, string outputPath);
    }

    /// <summary>The window that offers an update.</summary>
    public interface IUpdateAvailable
    {
        UpdateAvailableResult Result { get; }
        AppCastItem CurrentItem { get; }
        event UserRespondedToUpdate UserResponded;
        void Show();
        void Close();
        void BringToFront();
        void HideReleaseNotes();
        void HideRemindMeLaterButton();
        void HideSkipButton();
    }

    /// <summary>The window that shows a download.</summary>
    public interface IDownloadProgress
    {
        event DownloadInstallEventHandler DownloadProcessCompleted;
        void Show();
        void Close();
        void OnDownloadProgressChanged(object sender, ItemDownloadProgressEventArgs e);
        void FinishedDownloadingFile(bool isDownloadedFileValid);
        /// <summary>Shows a download error; false asks the updater to show its own notice.</summary>
        bool DisplayErrorMessage(string errorMessage);
        void SetDownloadAndInstallButtonEnabled(bool shouldBeEnabled);
    }

    /// <summary>The window shown while the appcast is fetched.</summary>
    public interface ICheckingForUpdates
    {
        event EventHandler UpdatesUIClosing;
        void Show();
        void Close();
    }
}

namespace NetSparkleUpdater.UI.WPF
{
    using NetSparkleUpdater.Interfaces;

    /// <summary>The windows and notices the updater shows; the host supplies them.</summary>
    public abstract class UIFactory
    {
        public abstract IUpdateAvailable CreateUpdateAvailableWindow(List<AppCastItem> updates, ISignatureVerifier signatureVerifier,
            string currentVersion = "", string appName = "the application", bool isUpdateAlreadyDownloaded = false);
        public abstract IDownloadProgress? CreateProgressWindow(string downloadTitle, string actionButtonTitleAfterDownload);
        public abstract ICheckingForUpdates ShowCheckingForUpdates();
        public abstract bool CanShowToastMessages();
        public abstract void ShowVersionIsUpToDate();
        public abstract void ShowVersionIsSkippedByUserRequest();
        public abstract void ShowCannotDownloadAppcast(string appcastUrl);
        public abstract void ShowDownloadErrorMessage(string message, string appcastUrl);
        public abstract void ShowUnknownInstallerFormatMessage(string downloadFileName);
    }
}
