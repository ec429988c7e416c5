/*
 * The agent's icon in the notification area. Its tooltip tells the certificate status (and a
 * required update), and its menu opens the main window, logs in, switches "stay signed in",
 * checks for updates when the updater is on, and quits. Refresh re-reads the state and the texts,
 * also after a change of language.
 */
using System.Drawing;
using System.Windows;
using DraleRio.Agent.Services;
using DraleRio.Agent.Views;
using DraleRio.Core;
using DraleRio.Core.Security;
using Forms = System.Windows.Forms;

namespace DraleRio.Agent;

/// <summary>The notification-area icon and its menu.</summary>
internal sealed class MainTrayIcon : IDisposable
{
    private readonly AgentHost _host;
    private readonly IPinVault _pinVault;
    private readonly IPersistentOtpStore _otpStore;
    private readonly Action _open;
    private readonly Action _exit;
    private readonly Action? _checkUpdates;
    private readonly WindowsCertStoreInstaller _installer = new();
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ToolStripMenuItem _openItem = new();
    private readonly Forms.ToolStripMenuItem _logInItem = new();
    private readonly Forms.ToolStripMenuItem _staySignedInItem = new();
    private readonly Forms.ToolStripMenuItem _checkUpdatesItem = new();
    private readonly Forms.ToolStripMenuItem _quitItem = new();
    private bool _helloAvailable;

    public MainTrayIcon(AgentHost host, IPinVault pinVault, IPersistentOtpStore otpStore,
                        Action open, Action exit, Action? checkUpdates = null)
    {
        _host = host;
        _pinVault = pinVault;
        _otpStore = otpStore;
        _open = open;
        _exit = exit;
        _checkUpdates = checkUpdates;

        _openItem.Click += (_, _) => _open();
        _logInItem.Click += async (_, _) => await LogInAsync();
        _staySignedInItem.Click += async (_, _) =>
        {
            await ActiveBackend.ToggleStaySignedInAsync(_host, _helloAvailable, ShowError);
            Refresh();
        };
        _checkUpdatesItem.Click += (_, _) => _checkUpdates?.Invoke();
        _checkUpdatesItem.Visible = checkUpdates is not null;
        _quitItem.Click += (_, _) => _exit();

        var menu = new Forms.ContextMenuStrip();
        menu.Items.AddRange([_openItem, _logInItem, _staySignedInItem, new Forms.ToolStripSeparator(),
                             _checkUpdatesItem, _quitItem]);
        menu.Opening += (_, _) => Refresh();

        _icon = new Forms.NotifyIcon { Icon = LoadIcon(), ContextMenuStrip = menu };
        _icon.DoubleClick += (_, _) => _open();
        Localizer.LanguageChanged += Refresh;
    }

    /// <summary>Shows the icon and learns whether Windows Hello is there for "stay signed in".</summary>
    public async void Show()
    {
        Refresh();
        _icon.Visible = true;
        try { _helloAvailable = await _pinVault.IsHelloAvailableAsync(); }
        catch (Exception) { _helloAvailable = false; }
        Refresh();
    }

    /// <summary>Re-reads the certificate, account and update state and the menu's texts.</summary>
    public void Refresh()
    {
        var containers = _host.Store.ListContainers();
        string status = containers.Count > 0
            ? Localizer.L("status.certificate", _host.Store.DisplayName(containers[0]))
            : ActiveBackend.IsSignedIn(_host) ? Localizer.L("status.noCertificateChosen") : Localizer.L("status.noCertificate");
        if (_host.UpdateGate?.RequiredVersion is { } required)
            status += "\n" + Localizer.L("update.required.banner", required.ToString(3));
        // The notification area shows at most 127 characters.
        _icon.Text = status.Length > 127 ? status[..127] : status;

        _openItem.Text = Localizer.L("tray.open");
        _logInItem.Text = Localizer.L(containers.Count > 0 ? "main.cert.reimport" : "main.cert.import");
        _checkUpdatesItem.Text = Localizer.L("tray.checkUpdates");
        _quitItem.Text = Localizer.L("tray.quit");
        var stay = ActiveBackend.StaySignedIn(_host, _helloAvailable);
        _staySignedInItem.Text = Localizer.L("tray.staySignedIn");
        _staySignedInItem.Visible = stay is not null;
        _staySignedInItem.Checked = stay == true;
    }

    /// <summary>Opens the main window and runs the log-in from there, as its own button does.</summary>
    private async Task LogInAsync()
    {
        _open();
        var owner = System.Windows.Application.Current.MainWindow;
        await ActiveBackend.ImportAsync(owner, _host, _pinVault, _otpStore, _installer, ShowError);
        (owner as MainWindow)?.Refresh();
        Refresh();
    }

    private static void ShowError(string text)
        => MessageDialog.Show(null, Localizer.L("msg.somethingWrong"), text, MessageDialog.Kind.Error);

    /// <summary>The tray art (a blank placeholder), embedded in the program.</summary>
    private static Icon LoadIcon()
    {
        using var stream = typeof(MainTrayIcon).Assembly.GetManifestResourceStream("DraleRio.Agent.tray.ico")!;
        return new Icon(stream);
    }

    public void Dispose()
    {
        Localizer.LanguageChanged -= Refresh;
        _icon.Visible = false;
        _icon.Dispose();
    }
}
