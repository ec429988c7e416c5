/*
 * Supplies the update library with this app's own windows: the update prompt, download progress
 * and checking windows, plus message dialogs for up-to-date, skipped and error notices, with
 * toasts turned off. The optional gate decides, when a prompt is created, whether it is a required
 * update without skip or remind-later. Prompt and progress windows are tracked so the app can
 * later bring whichever one is open to the front.
 */
using DraleRio.Agent.Views;
using DraleRio.Core;
using NetSparkleUpdater;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.UI.WPF;

namespace DraleRio.Agent.Services;

/// <summary>NetSparkle's WPF UIFactory showing this app's own update windows and notices.</summary>
public sealed class FluentUpdateUiFactory(UpdateGate? gate = null) : UIFactory
{
    /// <summary>
    /// A missing gate counts as not required, and the flag is read only when the window is built,
    /// so a later change to the gate leaves an open prompt unchanged.
    /// </summary>
    public override IUpdateAvailable CreateUpdateAvailableWindow(List<AppCastItem> updates,
        ISignatureVerifier signatureVerifier, string currentVersion = "", string appName = "the application",
        bool isUpdateAlreadyDownloaded = false)
    {
        // Required update: no Skip / Remind-later.
        return Track(new UpdatePromptWindow(updates, appName, currentVersion, gate?.IsUpdateRequired == true));
    }

    public override IDownloadProgress? CreateProgressWindow(string downloadTitle, string actionButtonTitleAfterDownload)
    {
        return Track(new UpdateDownloadWindow());
    }

    /// <summary>The most recently created update window, until it closes.</summary>
    private System.Windows.Window? _open;

    /// <summary>Brings the open update window to the front; false when none is visible.</summary>
    public bool BringOpenWindowToFront()
    {
        var window = _open;
        // A window that is hidden but not closed stays tracked and makes this return false.
        if (window == null || !window.IsVisible) return false;
        window.Activate();
        // Switching Topmost on and then off raises the window above the others without leaving it
        // pinned on top.
        window.Topmost = true;
        window.Topmost = false;
        return true;
    }

    private T Track<T>(T window) where T : System.Windows.Window
    {
        _open = window;
        // The reference check keeps a newer window tracked when an older window closes after it.
        window.Closed += (_, _) => { if (ReferenceEquals(_open, window)) _open = null; };
        return window;
    }

    public override ICheckingForUpdates ShowCheckingForUpdates()
    {
        // Not passed through Track, so BringOpenWindowToFront never targets the checking window.
        return new UpdateCheckingWindow();
    }

    /// <summary>No toast notifications; notices are shown as dialogs.</summary>
    public override bool CanShowToastMessages() => false;

    /// <summary>Notices use the app's localized strings.</summary>
    public override void ShowVersionIsUpToDate()
        => Notice(Localizer.L("update.upToDate.heading"), Localizer.L("update.upToDate.body"), MessageDialog.Kind.Success);

    public override void ShowVersionIsSkippedByUserRequest()
        => Notice(Localizer.L("update.upToDate.heading"), Localizer.L("update.skipped.body"), MessageDialog.Kind.Information);

    /// <summary>
    /// The appcast URL is not shown; this notice uses only localized strings.
    /// </summary>
    public override void ShowCannotDownloadAppcast(string appcastUrl)
        => Notice(Localizer.L("update.error.heading"), Localizer.L("update.error.appcast"), MessageDialog.Kind.Error);

    public override void ShowDownloadErrorMessage(string message, string appcastUrl)
        => Notice(Localizer.L("update.error.heading"), Localizer.L("update.error.download", message), MessageDialog.Kind.Error);

    public override void ShowUnknownInstallerFormatMessage(string downloadFileName)
        => Notice(Localizer.L("update.error.heading"), Localizer.L("update.error.format", downloadFileName), MessageDialog.Kind.Error);

    private static void Notice(string heading, string body, MessageDialog.Kind kind)
        => MessageDialog.Show(null, heading, body, kind, null, 420);
}
