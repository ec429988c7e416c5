/*
 * Stand-in for the NetSparkle updater: the updater itself. A check downloads the appcast, parses it
 * through the AppCastGenerator, keeps the items newer than the running program and drives the
 * host's UIFactory: the checking window, the up-to-date and cannot-download notices, the prompt.
 * Installing downloads the enclosure with progress, verifies it, runs it with the custom arguments
 * and raises CloseApplication. StartLoop checks in the background at its interval, with no notices
 * when nothing is new. UI work runs on the synchronization context the updater was created on.
 */
using System.Diagnostics;
using System.Reflection;
using NetSparkleUpdater.AppCastHandlers;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.UI.WPF;

namespace NetSparkleUpdater;

/// <summary>Checks an appcast for newer versions and installs the one the user accepts.</summary>
public sealed class SparkleUpdater : IDisposable
{
    private readonly HttpClient _http = new();
    private readonly ISignatureVerifier _verifier;
    private readonly HashSet<string> _skippedVersions = new(StringComparer.Ordinal);
    private SynchronizationContext? _uiContext = SynchronizationContext.Current;
    private Timer? _loop;
    private bool _busy;

    public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier)
    {
        _verifier = signatureVerifier ?? throw new ArgumentNullException(nameof(signatureVerifier));
        AppCastHelper = new AppCastHelper(_http, appcastUrl);
    }

    /// <summary>The host's windows and notices.</summary>
    public UIFactory? UIFactory { get; set; }

    /// <summary>The file name the installer is downloaded as (in the temp folder); by default the URL's.</summary>
    public string? TmpDownloadFileNameWithExtension { get; set; }

    /// <summary>Arguments for the downloaded installer.</summary>
    public string CustomInstallerArguments { get; set; } = "";

    /// <summary>Starts the program again once the installer has finished.</summary>
    public bool RelaunchAfterUpdate { get; set; }

    public ILogger? LogWriter { get; set; }

    public IAppCastGenerator AppCastGenerator { get; set; } = new XMLAppCastGenerator();

    public AppCastHelper AppCastHelper { get; }

    /// <summary>Raised when the installer has started and the program should quit.</summary>
    public event Action? CloseApplication;

    /// <summary>Checks every <paramref name="checkFrequency"/> in the background, first right away when asked.</summary>
    public void StartLoop(bool doInitialCheck, bool forceInitialCheck, TimeSpan checkFrequency)
    {
        _uiContext ??= SynchronizationContext.Current;
        var first = doInitialCheck || forceInitialCheck ? TimeSpan.Zero : checkFrequency;
        _loop?.Dispose();
        _loop = new Timer(_ => OnUiThread(() => _ = CheckAsync(userRequest: false, ignoreSkippedVersions: false)),
            null, first, checkFrequency);
    }

    /// <summary>A check the user asked for: with the checking window and a notice for every outcome.</summary>
    public Task CheckForUpdatesAtUserRequest(bool ignoreSkippedVersions = false)
        => CheckAsync(userRequest: true, ignoreSkippedVersions);

    private async Task CheckAsync(bool userRequest, bool ignoreSkippedVersions)
    {
        if (_busy || UIFactory is not { } ui) return;
        _busy = true;
        ICheckingForUpdates? checking = null;
        bool closedByUser = false;
        try
        {
            if (userRequest)
            {
                checking = ui.ShowCheckingForUpdates();
                checking.UpdatesUIClosing += (_, _) => closedByUser = true;
                checking.Show();
            }

            AppCast appCast;
            try
            {
                appCast = await AppCastGenerator.DeserializeAppCastAsync(await AppCastHelper.DownloadAppCast());
            }
            catch (Exception ex)
            {
                Log("Appcast {0} could not be read: {1}", AppCastHelper.AppcastUrl, ex.Message);
                if (closedByUser) return;
                checking?.Close();
                if (userRequest) ui.ShowCannotDownloadAppcast(AppCastHelper.AppcastUrl);
                return;
            }
            // Closing the checking window cancels the check.
            if (closedByUser) return;
            checking?.Close();

            var current = RunningVersion();
            var newer = appCast.Items.Where(i => ParseVersion(i.Version) is { } v && v > current)
                                     .OrderByDescending(i => ParseVersion(i.Version)).ToList();
            var offered = newer.Where(i => ignoreSkippedVersions || !_skippedVersions.Contains(i.Version!)).ToList();
            Log("Running {0}; {1} newer item(s), {2} offered", current, newer.Count, offered.Count);
            if (offered.Count == 0)
            {
                if (userRequest && newer.Count > 0) ui.ShowVersionIsSkippedByUserRequest();
                else if (userRequest) ui.ShowVersionIsUpToDate();
                return;
            }

            var prompt = ui.CreateUpdateAvailableWindow(offered, _verifier, current.ToString(3), AppName());
            prompt.UserResponded += (_, e) => OnUiThread(() => OnResponse(ui, prompt, e));
            prompt.Show();
        }
        finally
        {
            _busy = false;
        }
    }

    private void OnResponse(UIFactory ui, IUpdateAvailable prompt, UpdateResponseEventArgs e)
    {
        switch (e.Result)
        {
            case UpdateAvailableResult.InstallUpdate:
                prompt.Close();
                _ = DownloadAndInstallAsync(ui, e.Item);
                break;
            case UpdateAvailableResult.SkipUpdate:
                if (e.Item.Version is { } version) _skippedVersions.Add(version);
                prompt.Close();
                break;
            case UpdateAvailableResult.RemindMeLater:
                prompt.Close();
                break;
        }
    }

    private async Task DownloadAndInstallAsync(UIFactory ui, AppCastItem item)
    {
        var url = item.DownloadLink ?? "";
        var fileName = TmpDownloadFileNameWithExtension
                       ?? (Uri.TryCreate(url, UriKind.Absolute, out var uri) ? Path.GetFileName(uri.LocalPath) : "update.exe");
        var path = Path.Combine(Path.GetTempPath(), fileName);
        var progress = ui.CreateProgressWindow(item.Title ?? item.ShortVersion ?? item.Version ?? "", "Install");
        if (progress is not null)
            progress.DownloadProcessCompleted += (_, e) => OnUiThread(() =>
            {
                progress.Close();
                if (e.ShouldInstall) Install(ui, path);
            });
        progress?.Show();

        byte[] data;
        try
        {
            data = await DownloadAsync(url, progress);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or TaskCanceledException)
        {
            Log("Download of {0} failed: {1}", url, ex.Message);
            if (progress?.DisplayErrorMessage(ex.Message) != true) ui.ShowDownloadErrorMessage(ex.Message, AppCastHelper.AppcastUrl);
            return;
        }

        bool valid = _verifier.VerifySignature(item.DownloadSignature, data);
        Log("Downloaded {0} bytes; signature {1}", data.Length, valid ? "valid" : "INVALID");
        if (valid) await File.WriteAllBytesAsync(path, data);
        progress?.FinishedDownloadingFile(valid);
        progress?.SetDownloadAndInstallButtonEnabled(valid);
        if (progress is null && valid) Install(ui, path);
    }

    private async Task<byte[]> DownloadAsync(string url, IDownloadProgress? progress)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        long total = response.Content.Headers.ContentLength ?? -1;
        await using var stream = await response.Content.ReadAsStreamAsync();
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk)) > 0)
        {
            buffer.Write(chunk, 0, read);
            int percent = total > 0 ? (int)(buffer.Length * 100 / total) : 0;
            progress?.OnDownloadProgressChanged(this, new ItemDownloadProgressEventArgs(percent, buffer.Length, total));
        }
        return buffer.ToArray();
    }

    /// <summary>Runs the installer (an .exe, or an .msi through msiexec), then asks the program to quit.</summary>
    private void Install(UIFactory ui, string installerPath)
    {
        var extension = Path.GetExtension(installerPath).ToLowerInvariant();
        string command = extension switch
        {
            ".exe" => $"\"{installerPath}\" {CustomInstallerArguments}",
            ".msi" => $"msiexec /i \"{installerPath}\" {CustomInstallerArguments}",
            _ => "",
        };
        if (command.Length == 0)
        {
            ui.ShowUnknownInstallerFormatMessage(Path.GetFileName(installerPath));
            return;
        }

        // A small script runs the installer and, when asked, starts the program again afterwards.
        var script = Path.Combine(Path.GetTempPath(), "update-install.cmd");
        var lines = new List<string> { "@echo off", command.Trim() };
        if (RelaunchAfterUpdate && Environment.ProcessPath is { } exe) lines.Add($"start \"\" \"{exe}\"");
        File.WriteAllLines(script, lines);
        Log("Starting installer: {0}", command);
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"") { UseShellExecute = false, CreateNoWindow = true });
        CloseApplication?.Invoke();
    }

    private void OnUiThread(Action action)
    {
        if (_uiContext is null || SynchronizationContext.Current == _uiContext) action();
        else _uiContext.Post(_ => action(), null);
    }

    private static Version RunningVersion() => Normalize(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));

    private static Version? ParseVersion(string? text) => Version.TryParse(text?.Trim(), out var v) ? Normalize(v) : null;

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static string AppName() => Assembly.GetEntryAssembly()?.GetName().Name ?? "the application";

    private void Log(string message, params object[] arguments) => LogWriter?.PrintMessage(message, arguments);

    public void Dispose()
    {
        _loop?.Dispose();
        _http.Dispose();
    }
}
