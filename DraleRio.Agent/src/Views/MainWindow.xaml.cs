/*
 * Main agent window code-behind. It reads the certificate store held by the AgentHost, passes the
 * first container and the account state into the MainViewModel, and shows or hides the
 * required-update banner, also after a change of language. Import, removal and the stay-signed-in
 * toggle are handed to ActiveBackend, and each is followed by a refresh so the view matches the
 * store again; an import or removal also raises CertificatesChanged for the tray. Closing is
 * intercepted: unless AllowClose has set the exit flag, the window either hides to the tray or
 * calls the exit callback, and the first time it asks the user which of the two they want.
 */
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using DraleRio.Agent.Services;
using DraleRio.Core;
using DraleRio.Core.Security;
using DraleRio.Core.UI;

namespace DraleRio.Agent.Views;

public partial class MainWindow
{
    private readonly MainViewModel _vm;
    private readonly AgentHost _host;
    private readonly WindowsCertStoreInstaller _installer = new();

    private readonly IPinVault? _pinVault;
    private readonly IPersistentOtpStore? _otpStore;
    private readonly Action _onExitRequested;
    private readonly Action? _onCheckUpdates;
    /// <summary>
    /// Starts false and is set only once, after load, by DetectHelloAsync. The settings menu reads
    /// it, so opening the menu before detection finishes treats Hello as unavailable.
    /// </summary>
    private bool _helloAvailable;
    /// <summary>
    /// Set only by AllowClose. When true, OnClosing lets the close go ahead without asking or
    /// hiding.
    /// </summary>
    private bool _exiting;

    /// <summary>Raised after a log-in or log-out from this window has changed the certificates.</summary>
    internal event Action? CertificatesChanged;

    public MainWindow(
        MainViewModel vm,
        AgentHost host,
        IPinVault? pinVault,
        IPersistentOtpStore? otpStore,
        Action onExitRequested,
        Action? onCheckUpdates = null)
    {
        InitializeComponent();
        _vm = vm;
        _host = host;
        _pinVault = pinVault;
        _otpStore = otpStore;
        _onExitRequested = onExitRequested;
        _onCheckUpdates = onCheckUpdates;
        DataContext = vm;
        ResizableWindow.Enable(this, 440);
        // With no update callback the menu item would have nothing to invoke, so it is hidden.
        if (onCheckUpdates is null) CheckUpdatesItem.Visibility = Visibility.Collapsed;
        VersionLabel.Text = "v" + AppVersion;

        // Hello detection starts without being awaited, so the window appears without waiting for
        // it. Any failure is absorbed inside DetectHelloAsync.
        Loaded += (_, _) =>
        {
            RefreshState();
            _ = DetectHelloAsync();
        };
        // The banner's text is set in code, so it is set again in the new language.
        Localizer.LanguageChanged += RefreshState;
    }

    private void RefreshState()
    {
        var containers = _host.Store.ListContainers();
        // Only the first container is shown. With an empty store the display name is null.
        var name = containers.Count > 0 ? _host.Store.DisplayName(containers[0]) : null;
        _vm.SetCertificates(containers, name, ActiveBackend.AccountEmail(_host), ActiveBackend.IsSignedIn(_host));

        // A null UpdateGate and a null RequiredVersion both collapse the banner. Otherwise the
        // version is shown with three dotted parts.
        var required = _host.UpdateGate?.RequiredVersion;
        if (required is not null)
        {
            UpdateBannerBar.Message = Localizer.L("update.required.banner", required.ToString(3));
            UpdateBanner.Visibility = Visibility.Visible;
        }
        else
        {
            UpdateBanner.Visibility = Visibility.Collapsed;
        }
    }

    internal void Refresh() => RefreshState();

    public void AllowClose() => _exiting = true;

    private void Exit_Click(object sender, RoutedEventArgs e) => _onExitRequested();

    /// <summary>Version string with patch — the app's native three-part dotted appVersion.</summary>
    private static string AppVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";

    private async Task DetectHelloAsync()
    {
        try
        {
            // A missing vault short-circuits to false without making the call, and any exception
            // from the check also yields false.
            _helloAvailable = _pinVault is not null && await _pinVault.IsHelloAvailableAsync();
        }
        catch (Exception)
        {
            _helloAvailable = false;
        }
    }

    private void SettingsMenu_Opened(object sender, RoutedEventArgs e) => RefreshAccountOptions();

    /// <summary>The current account's persistent-sign-in control, configured by the active backend. Hidden when the backend offers none.</summary>
    private void RefreshAccountOptions()
    {
        // StaySignedIn returns a nullable bool. Null hides the item and its separator, true checks
        // it, and false leaves it visible but unchecked.
        var stay = ActiveBackend.StaySignedIn(_host, _helloAvailable);
        StaySignedInItem.IsChecked = stay == true;
        StaySignedInItem.Visibility = stay is null ? Visibility.Collapsed : Visibility.Visible;
        AccountOptionsSeparator.Visibility = stay is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void StaySignedIn_Click(object sender, RoutedEventArgs e)
    {
        await ActiveBackend.ToggleStaySignedInAsync(_host, _helloAvailable, ShowError);
        // The options are re-read after the toggle so the check mark shows the backend's state,
        // whether or not the toggle succeeded.
        RefreshAccountOptions();
    }

    private void CheckUpdates_Click(object sender, RoutedEventArgs e) => _onCheckUpdates?.Invoke();

    private void About_Click(object sender, RoutedEventArgs e)
    {
        var model = new AboutViewModel(AppVersion, ActiveBackend.ServiceHostName(_host.Config));
        var dialog = new AboutWindow(model) { Owner = this };
        dialog.ShowDialog();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_exiting) return;

        // The close-behaviour choice is asked only until one is recorded. Closing that prompt
        // without choosing defaults to minimizing to the tray.
        if (!_vm.CloseActionChosen)
        {
            var dialog = new CloseBehaviorWindow { Owner = this };
            dialog.ShowDialog();
            _vm.CloseAction = dialog.Result ?? CloseAction.MinimizeToTray;
        }

        if (_vm.CloseAction == CloseAction.MinimizeToTray)
        {
            // Cancelling keeps the window instance alive, so it can be shown again later instead
            // of being rebuilt.
            e.Cancel = true;
            Hide();
        }
        else
            _onExitRequested();
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        await ActiveBackend.ImportAsync(this, _host, _pinVault, _otpStore, _installer, ShowError);
        RefreshState();
        CertificatesChanged?.Invoke();
    }

    private void Details_Click(object sender, RoutedEventArgs e)
    {
        var container = _host.Store.ListContainers().FirstOrDefault();
        if (container is null) return;
        var info = _host.Store.Info(container);
        if (info is null) return;

        var dialog = new CertInfoWindow(new CertInfoViewModel(info), _host.Store.DerBytes(container))
            { Owner = this };
        dialog.Show();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var containers = _host.Store.ListContainers();
        // With no certificate but a signed-in account, the button offers sign-out instead.
        // RefreshState runs in both branches so the view catches up.
        if (containers.Count == 0)
        {
            if (ActiveBackend.IsSignedIn(_host) && MessageDialog.Confirm(
                    this,
                    Localizer.L("msg.removeCert.title"),
                    Localizer.L("msg.signOut.body"),
                    Localizer.L("msg.removeCert.confirm"),
                    width: 340))
            {
                ActiveBackend.OnCertificateRemoved(_host);
            }
            RefreshState();
            CertificatesChanged?.Invoke();
            return;
        }
        var container = containers[0];

        if (!MessageDialog.Confirm(
                this,
                Localizer.L("msg.removeCert.title"),
                Localizer.L("msg.removeCert.body", container),
                Localizer.L("msg.removeCert.confirm"),
                width: 340))
            return;

        // The store entry, the remembered PIN and the backend state are cleared first. The
        // certificate-store uninstall runs last, and its failure is reported without undoing the
        // earlier steps.
        _host.Store.Delete(container);
        _pinVault?.Forget(container);
        ActiveBackend.OnCertificateRemoved(_host);
        try { _installer.Uninstall(container); }
        catch (Exception ex) { ShowError(Localizer.L("err.cleanStore", ex.Message)); }
        RefreshState();
        CertificatesChanged?.Invoke();
    }

    private void ShowError(string text)
        => MessageDialog.Show(this, Localizer.L("msg.somethingWrong"), text, MessageDialog.Kind.Error);
}
