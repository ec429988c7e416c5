/*
 * Starts and stops the tray agent in a fixed order: theme, single-instance check, language, terms
 * acceptance, update gate, configuration and host, then main window, tray icon, update checks and
 * session restore. Later steps depend on earlier ones: the gate exists before the host's IPC
 * handler uses it, and the coordinator's host delegate is valid only once _host is assigned.
 * Certificates this agent registered in Windows are removed at startup, when the Windows session
 * ends and on exit. A small helper applies the brand accent colors for the current theme.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using DraleRio.Agent.Localization;
using DraleRio.Agent.Services;
using DraleRio.Agent.Views;
using DraleRio.Core;
using DraleRio.Core.Ipc;
using DraleRio.Core.UI;
using Wpf.Ui.Appearance;
using MessageBox = Wpf.Ui.Controls.MessageBox;

namespace DraleRio.Agent;

public partial class App : Application
{
    private AgentHost? _host;
    private MainTrayIcon? _tray;
    private MainWindow? _main;
    private ISigningCoordinator? _coordinator;
    /// <summary>
    /// One installer is shared by startup cleanup, session restore and exit cleanup.
    /// </summary>
    private readonly WindowsCertStoreInstaller _installer = new();
    private SingleInstanceGuard? _singleInstance;
    private UpdaterController? _updater;
    private UpdateGate? _updateGate;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Theme before setup UI: the terms window reads the tokens at load time. The brand
        // accent is applied for the same theme.
        ApplicationThemeManager.ApplySystemTheme(false);
        BrandTheme.Apply(ApplicationThemeManager.GetAppTheme());

        _singleInstance = new SingleInstanceGuard();
        // A second instance wakes the running one and quits before touching preferences, terms or
        // the host.
        if (!_singleInstance.IsPrimary)
        {
            _singleInstance.SignalPrimary();
            Shutdown();
            return;
        }

        // The UI language — BEFORE any window: strings are resolved at creation. Falls back to
        // the system language when none was chosen.
        var prefs = new JsonAppPreferences();
        _ = LocalizationSource.Instance;   // loads the chosen language's content package
        Localizer.Language = prefs.Language ?? Localizer.DetectSystemLanguage();

        // Terms must be accepted on first launch — BEFORE any other setup UI.
        if (!MaybeAcceptTerms(prefs)) { Shutdown(); return; }

        // Before the host: its IPC handler consults the gate.
        _updateGate = new UpdateGate(
            Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0),
            prefs);

        var config = AgentHost.LoadConfig();
        var pinVault = new WindowsHelloPinVault();
        var otpStore = new CredentialManagerOtpStore();
        // Remembered one-time passwords are wiped from the vault on every launch.
        ActiveBackend.ForgetRememberedPasswords(pinVault);
        // The lambda reads _host when called, which lets the coordinator be created before the
        // host that receives it.
        _coordinator = ActiveBackend.CreateCoordinator(this, () => _host!, pinVault, otpStore);
        _host = new AgentHost(config, _coordinator, _updateGate);
        ReportStartupTelemetry(_host, prefs);
        UnregisterCerts();   // wipe leftover stores from a prior session (a crash skips the exit path)
        var startup = new StartAtLoginRegistry();
        startup.RepairPathIfRegistered();
        var settingsVm = new MainViewModel(startup, prefs);

        _updater = new UpdaterController(config.UpdateFeedUrl, _updateGate, ExitApplication);
        if (!_updater.Enabled) _updateGate.Clear();   // nothing to check against
        var updater = _updater;

        // Gate handlers are posted to the dispatcher because they touch WPF objects; a blocked
        // operation prompts for the required update.
        _updateGate.Blocked += () => Dispatcher.BeginInvoke(() => _ = updater.PromptRequiredUpdateAsync(true));
        _updateGate.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            _tray?.Refresh();
            _main?.Refresh();
        });

        // The check-now action is passed only when the updater is enabled, and null otherwise; the
        // tray below follows the same rule.
        _main = new MainWindow(
            settingsVm,
            _host,
            pinVault,
            otpStore,
            ExitApplication,
            updater.Enabled ? () => _ = updater.CheckNowAsync() : null);
        _tray = new MainTrayIcon(
            _host,
            pinVault,
            otpStore,
            () => ShowMainWindow(),
            ExitApplication,
            updater.Enabled ? () => _ = updater.CheckNowAsync() : null);
        _tray.Show();
        // A log-in or log-out from the main window changes the tray's tooltip too.
        _main.CertificatesChanged += _tray.Refresh;
        updater.StartBackgroundChecks();

        // Activation signals from a second instance are marshalled to the UI thread with Invoke.
        _singleInstance!.ListenForActivation(() =>
            Dispatcher.Invoke(() => ShowMainWindow()));

        ShowMainWindow();

        // Ending the Windows session unregisters certificates too, in addition to OnExit.
        SessionEnding += (_, _) => UnregisterCerts();

        // The welcome dialog is modal, so the restore below starts only after it closes.
        MaybeShowWelcome();
        // The welcome window writes the Run key itself, so the ⚙ item reads it again.
        settingsVm.ReloadStartAtLogin();
        // Not awaited; RestoreRememberedCertsAsync swallows its own failures.
        _ = RestoreRememberedCertsAsync(pinVault);
    }

    /// <summary>
    /// Restore the remote session of the registered certificates from whatever is stored.
    /// Quiet when nothing can be restored; when something is, the tray/main status line is
    /// refreshed.
    /// </summary>
    private async Task RestoreRememberedCertsAsync(WindowsHelloPinVault pinVault)
    {
        try
        {
            if (_host is null) return;
            // Only a positive restored count refreshes the status; zero stays quiet.
            if (await ActiveBackend.RestoreCertsAsync(_host, pinVault, _installer) > 0)
            {
                _tray?.Refresh();
                _main?.Refresh();
            }
        }
        catch { }
    }

    private void ShowMainWindow()
    {
        if (_main is null) return;
        if (!_main.IsVisible) _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
        // Switching Topmost on and off raises the window above others without leaving it pinned on
        // top.
        _main.Topmost = true;
        _main.Topmost = false;
        _main.Focus();
    }

    private void ExitApplication()
    {
        _main?.AllowClose();   // only forced quits get past the main window's close-to-tray
        Shutdown();
    }

    /// <summary>
    /// First-launch gate for the Terms of Service (a no-op when <see cref="TermsOfService.Enabled"/>
    /// is off). Shows <see cref="TermsWindow"/> the first time (or again after the terms version
    /// changes) and persists the acceptance to the preferences. Returns false when that terms
    /// version isn't accepted — the caller shuts the agent down in that case.
    /// </summary>
    private static bool MaybeAcceptTerms(IAppPreferences prefs)
    {
        if (!TermsOfService.Enabled) return true;
        var acceptedVersion = prefs.AcceptedTermsVersion;
        if (!TermsOfService.IsAcceptanceRequired(acceptedVersion)) return true;

        // isUpdate is true when some earlier version had been accepted.
        var terms = new TermsWindow(isUpdate: acceptedVersion is not null);
        terms.ShowDialog();
        if (!terms.Accepted) return false;

        // Acceptance is saved only after the dialog reports Accepted; closing without accepting
        // saves nothing.
        prefs.AcceptedTermsVersion = TermsOfService.CurrentVersion;
        return true;
    }

    /// <summary>
    /// One "install" event the first time (gated on a small flag file), plus an "app_start" on
    /// every launch. Both only when telemetry is enabled (<see cref="TelemetryService.Enabled"/>).
    /// </summary>
    private static void ReportStartupTelemetry(AgentHost host, IAppPreferences prefs)
    {
        if (!host.Telemetry.Enabled) return;

        var flagPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DraleRio", "install_reported");
        // The flag is written after tracking, so if writing fails the install event is sent again
        // next launch.
        if (!File.Exists(flagPath))
        {
            host.Telemetry.Track("install",
                new Dictionary<string, string> { ["termsVersion"] = prefs.AcceptedTermsVersion ?? "" });
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(flagPath)!);
                File.WriteAllText(flagPath, "");
            }
            catch { /* best-effort */ }
        }

        // Tracked on every launch, including the first.
        host.Telemetry.Track("app_start");
    }

    private static string WelcomeFlagPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DraleRio", "welcome_shown");

    private void MaybeShowWelcome()
    {
        // The flag file is written only after the user chose DontShowAgain.
        if (File.Exists(WelcomeFlagPath)) return;

        var welcome = new WelcomeViewModel(new StartAtLoginRegistry());
        var window = new WelcomeWindow(welcome);
        // When the main window exists it owns the dialog.
        if (_main is not null) window.Owner = _main;
        window.ShowDialog();

        if (welcome.DontShowAgain)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(WelcomeFlagPath)!);
                File.WriteAllText(WelcomeFlagPath, "");
            }
            catch { /* best-effort: worst case the welcome window opens again next run */ }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Certificates are removed first, while the host's store is still alive; the host is
        // disposed after the tray and updater. A second instance, or one that quit before its
        // host started, leaves the running instance's certificates alone.
        if (_host is not null) UnregisterCerts();
        _tray?.Dispose();
        _updater?.Dispose();
        _host?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    /// <summary>Unregister every cert this agent manages from Windows — keys/certs leave the store with the app (re-register recreates them).</summary>
    private void UnregisterCerts()
    {
        // Each step is guarded separately, so a failed Windows uninstall does not skip deleting
        // the stored containers.
        try { _installer.UninstallAll(); } catch { }
        try { _host?.Store.DeleteAll(); } catch { }
    }
}

/// <summary>
/// The brand colors applied as the Fluent accent: the app follows the Windows theme, so only
/// that theme's set is applied.
/// </summary>
internal static class BrandTheme
{
    public static void Apply(ApplicationTheme theme)
    {
        // Themes other than Dark and Light leave the accent unchanged.
        if (theme == ApplicationTheme.Dark)
        {
            ApplicationAccentColorManager.Apply(Primary, PrimaryL1, Primary, PrimaryD1);
        }
        else if (theme == ApplicationTheme.Light)
        {
            ApplicationAccentColorManager.Apply(Primary, PrimaryD1, PrimaryD2, PrimaryD3);
        }
    }

    // Light theme: the accent and its darker steps.
    public static readonly System.Windows.Media.Color Primary
        = System.Windows.Media.Color.FromRgb(0x2E, 0xD6, 0x2E);
    public static readonly System.Windows.Media.Color PrimaryD1
        = System.Windows.Media.Color.FromRgb(0x2D, 0xA8, 0x29);
    public static readonly System.Windows.Media.Color PrimaryD2
        = System.Windows.Media.Color.FromRgb(0x29, 0x7B, 0x23);
    public static readonly System.Windows.Media.Color PrimaryD3
        = System.Windows.Media.Color.FromRgb(0x21, 0x50, 0x1B);

    // Dark theme: a lighter step of the accent.
    public static readonly System.Windows.Media.Color PrimaryL1
        = System.Windows.Media.Color.FromRgb(0x70, 0xE0, 0x61);

    // Brand blue, the same across themes.
    public static readonly System.Windows.Media.Color CloudBlue
        = System.Windows.Media.Color.FromRgb(0x0C, 0x7A, 0xE9);
}
