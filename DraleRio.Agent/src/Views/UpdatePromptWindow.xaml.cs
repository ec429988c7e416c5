/*
 * Presents the first offered update and reports exactly one answer to the update library through
 * UserResponded, whether it comes from a button or from closing the window. In required mode the
 * heading changes and only Install remains. The release-notes link shows only for an absolute http
 * or https address and opens through the shell. The window raises itself to the front when loaded
 * and whenever the library asks.
 */
using System.Diagnostics;
using System.Windows;
using DraleRio.Core;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;

namespace DraleRio.Agent.Views;

/// <summary>Update prompt offering install, skip and remind-later; a required update shows
/// install only.</summary>
public partial class UpdatePromptWindow : Wpf.Ui.Controls.FluentWindow, IUpdateAvailable
{
    private UpdateAvailableResult _result;
    private bool _responded;
    private readonly string? _releaseNotesUrl;

    public AppCastItem CurrentItem { get; }

    public event UserRespondedToUpdate? UserResponded;

    public UpdatePromptWindow(List<AppCastItem> updates, string appName, string currentVersion, bool required = false)
    {
        InitializeComponent();
        // An empty update list yields a blank AppCastItem, so the version text falls back to an
        // empty string instead of failing.
        CurrentItem = updates.FirstOrDefault() ?? new AppCastItem();
        var version = CurrentItem.ShortVersion ?? CurrentItem.Version ?? "";
        InfoText.Text = Localizer.L(required ? "update.required.info" : "update.available.info", version, currentVersion);
        if (required)
        {
            HeadingText.Text = Localizer.L("update.required.heading");
            SkipButton.Visibility = Visibility.Collapsed;
            RemindLaterButton.Visibility = Visibility.Collapsed;
        }

        _releaseNotesUrl = CurrentItem.ReleaseNotesLink;
        if (!IsHttpUrl(_releaseNotesUrl))
            ReleaseNotesLink.Visibility = Visibility.Collapsed;

        Loaded += (_, _) => BringToFront();
        // Closing without a choice counts as no response.
        Closing += (_, _) => Respond(UpdateAvailableResult.None);
    }

    /// <summary>
    /// Holds the enum's default value until Respond sets it.
    /// </summary>
    UpdateAvailableResult IUpdateAvailable.Result => _result;

    AppCastItem IUpdateAvailable.CurrentItem => CurrentItem;

    void IUpdateAvailable.Show() => base.Show();

    void IUpdateAvailable.Close() => base.Close();

    void IUpdateAvailable.BringToFront() => BringToFront();

    void IUpdateAvailable.HideReleaseNotes() => ReleaseNotesLink.Visibility = Visibility.Collapsed;

    void IUpdateAvailable.HideRemindMeLaterButton() => RemindLaterButton.Visibility = Visibility.Collapsed;

    void IUpdateAvailable.HideSkipButton() => SkipButton.Visibility = Visibility.Collapsed;

    private void InstallButton_Click(object sender, RoutedEventArgs e) => Respond(UpdateAvailableResult.InstallUpdate);

    private void RemindLaterButton_Click(object sender, RoutedEventArgs e) => Respond(UpdateAvailableResult.RemindMeLater);

    private void SkipButton_Click(object sender, RoutedEventArgs e) => Respond(UpdateAvailableResult.SkipUpdate);

    /// <summary>Reports only the first answer.</summary>
    private void Respond(UpdateAvailableResult result)
    {
        // A button answer sets this flag first, so closing the window afterwards does not report
        // None.
        if (_responded) return;
        _responded = true;
        _result = result;
        UserResponded?.Invoke(this, new UpdateResponseEventArgs(result, CurrentItem));
    }

    private void ReleaseNotesLink_Click(object sender, RoutedEventArgs e)
    {
        if (!IsHttpUrl(_releaseNotesUrl)) return;
        try
        {
            // UseShellExecute hands the address to the system's default handler; any launch
            // failure is ignored.
            Process.Start(new ProcessStartInfo(_releaseNotesUrl!) { UseShellExecute = true });
        }
        catch { }
    }

    private static bool IsHttpUrl(string? url)
    {
        // Relative addresses, malformed text and schemes other than http and https, such as file,
        // are all rejected.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    private void BringToFront()
    {
        Activate();
        // Switching Topmost on and then off lifts the window without keeping it always on top.
        Topmost = true;
        Topmost = false;
    }
}
