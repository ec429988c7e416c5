/*
 * Holds the state of the tray flyout and main window: certificate and account status, the
 * start-at-login switch, and the close-action and language choices. SetCertificates sets the
 * certificate and account status in one batch. IStartupRegistry backs the start-at-login switch.
 * The close-action and language choices are read straight from IAppPreferences on every access, so
 * the preferences object is their only store. Flags such as ShowLogIn, NeedsCertificate and
 * CanLogOut are recomputed from HasCertificate and IsSignedIn on each read. For that reason every
 * setter raises change notifications for all the properties that depend on what it changed.
 */
using DraleRio.Core.Security;

namespace DraleRio.Core.UI;

/// <summary>What the user's close button does to the app.</summary>
public enum CloseAction
{
    /// <summary>Hide the window and keep the tray icon alive.</summary>
    MinimizeToTray,
    /// <summary>Shut the process down.</summary>
    Exit,
}

/// <summary>
/// State for the tray flyout / main window. The Windows shell subscribes to PropertyChanged
/// and enables/disables its menu items accordingly.
/// </summary>
public sealed class MainViewModel : ViewModelBase
{
    private readonly IStartupRegistry _startup;
    private readonly IAppPreferences _prefs;

    private string? _displayName;
    private string? _accountEmail;
    private bool _startAtLogin;
    /// <summary>
    /// Starts as an empty list so CertificateStatus can read Count before SetCertificates runs; an
    /// empty list selects one of the two "no certificate" messages.
    /// </summary>
    private IReadOnlyList<string> _containers = Array.Empty<string>();
    private string _errorMessage = "";

    public MainViewModel(IStartupRegistry startup, IAppPreferences prefs)
    {
        _startup = startup ?? throw new ArgumentNullException(nameof(startup));
        _prefs = prefs ?? throw new ArgumentNullException(nameof(prefs));
        // The checkbox starts from what the startup registry actually reports, not from a saved
        // preference.
        _startAtLogin = _startup.IsRegistered;
    }

    public bool HasCertificate { get; private set; }
    /// <summary>The “import your certificate” page shows exactly when the user has none.</summary>
    public bool NoCertificate => !HasCertificate;

    /// <summary>Status line shown under the account heading. Computed from flags that <see cref="SetCertificates"/> sets together.</summary>
    public string CertificateStatus =>
        _containers.Count == 0
            ? (IsSignedIn ? Localizer.L("status.noCertificateChosen") : Localizer.L("status.noCertificate"))
            : Localizer.L("status.certificate", _displayName ?? _containers[0]);

    /// <summary>Signed in to the cloud account.</summary>
    public bool IsSignedIn { get; private set; }

    /// <summary>Whether a cloud account is known (drives the account heading).</summary>
    public bool HasAccount => _accountEmail is not null;

    /// <summary>The sign-in block: nothing imported and not signed in.</summary>
    public bool ShowLogIn => !HasCertificate && !IsSignedIn;

    /// <summary>Signed in to the account but nothing imported yet — the button changes to
    /// “Choose a certificate”, since a sign-in without an imported certificate can do nothing.</summary>
    public bool NeedsCertificate => !HasCertificate && IsSignedIn;

    /// <summary>True when there is anything to sign out from (an imported certificate or a cloud account).</summary>
    public bool CanLogOut => HasCertificate || IsSignedIn;

    /// <summary>
    /// Yields an empty string rather than localized text when no account is known.
    /// </summary>
    public string AccountStatus => _accountEmail is null ? "" : Localizer.L("status.account", _accountEmail);

    /// <summary>Updates the imported-certificate / account status. The page being shown is chosen
    /// elsewhere, not by this setter.</summary>
    public void SetCertificates(IReadOnlyList<string> containers, string? displayName = null,
                                string? accountEmail = null, bool signedIn = false)
    {
        // The list is kept as given, not copied; CertificateStatus later reads its Count and first
        // entry.
        _containers = containers;
        // Blank names are stored as null, so CertificateStatus falls back to the first container
        // name and a blank e-mail leaves HasAccount false.
        _displayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName;
        _accountEmail = string.IsNullOrWhiteSpace(accountEmail) ? null : accountEmail;
        HasCertificate = containers.Count > 0;
        // A known account e-mail counts as signed in even when signedIn is false. For example, an
        // empty list with a non-blank accountEmail gives IsSignedIn true, NeedsCertificate true
        // and ShowLogIn false.
        IsSignedIn = signedIn || _accountEmail is not null;
        // Every computed property is raised together because each one reads HasCertificate,
        // IsSignedIn or the stored fields; leaving one out would keep its binding stale.
        RaiseMany(nameof(HasCertificate), nameof(NoCertificate), nameof(CertificateStatus),
                  nameof(IsSignedIn), nameof(HasAccount), nameof(AccountStatus), nameof(ShowLogIn),
                  nameof(NeedsCertificate), nameof(CanLogOut));
    }

    public bool StartAtLogin
    {
        get => _startAtLogin;
        set
        {
            // SetProperty returns false for an unchanged value, so the registry is only touched on
            // a real toggle.
            if (!SetProperty(ref _startAtLogin, value)) return;
            try
            {
                if (value) _startup.Register(); else _startup.Unregister();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                // The reload writes the field directly because going through the setter would call
                // Register or Unregister again; its explicit Raise then pushes the reverted value
                // back to the view.
                ReloadStartAtLogin();      // revert the checkbox to what's true
            }
        }
    }

    /// <summary>Reads the start-at-login state from the registry again: after a failed write, or
    /// after something other than this view-model (the welcome window) has written it.</summary>
    public void ReloadStartAtLogin()
    {
        _startAtLogin = _startup.IsRegistered;
        Raise(nameof(StartAtLogin));
    }

    /// <summary>Whether the user has picked a close action before (drives the first-close prompt).</summary>
    public bool CloseActionChosen => _prefs.CloseAction.HasValue;

    public CloseAction CloseAction
    {
        // Until the user picks, this reads as MinimizeToTray while CloseActionChosen stays false.
        get => _prefs.CloseAction ?? CloseAction.MinimizeToTray;
        set
        {
            // The comparison is made against the nullable preference. So the first explicit
            // MinimizeToTray choice still differs from null, gets stored, and marks the choice as
            // made.
            if (_prefs.CloseAction == value) return;
            _prefs.CloseAction = value;
            RaiseMany(nameof(CloseAction), nameof(CloseMinimizesToTray), nameof(CloseExits), nameof(CloseActionChosen));
        }
    }

    /// <summary>Bound as radio buttons: turning one on chooses it; turning it off only re-raises the
    /// property so the binding shows the current choice again.</summary>
    public bool CloseMinimizesToTray
    {
        get => CloseAction == CloseAction.MinimizeToTray;
        set
        {
            // Unchecking a radio button never picks the other action; it only re-raises this
            // property so the view shows the stored choice again.
            if (value) CloseAction = CloseAction.MinimizeToTray;
            else Raise(nameof(CloseMinimizesToTray));
        }
    }

    public bool CloseExits
    {
        get => CloseAction == CloseAction.Exit;
        set
        {
            if (value) CloseAction = CloseAction.Exit;
            else Raise(nameof(CloseExits));
        }
    }

    /// <summary>Language radio buttons: follow the system, or a language pinned by the user.
    /// Choosing one persists it and re-renders the dynamic status text right away.</summary>
    public bool LanguageIsSystem
    {
        get => !_prefs.Language.HasValue;
        set
        {
            if (value) ApplyLanguage(null);
            else Raise(nameof(LanguageIsSystem));
        }
    }

    public bool LanguageIsRomanian
    {
        get => _prefs.Language == AppLanguage.Romanian;
        set
        {
            if (value) ApplyLanguage(AppLanguage.Romanian);
            else Raise(nameof(LanguageIsRomanian));
        }
    }

    public bool LanguageIsEnglish
    {
        get => _prefs.Language == AppLanguage.English;
        set
        {
            if (value) ApplyLanguage(AppLanguage.English);
            else Raise(nameof(LanguageIsEnglish));
        }
    }

    private void ApplyLanguage(AppLanguage? choice)
    {
        _prefs.Language = choice;          // null = "follow the system"
        // When following the system, the language is detected again here rather than left at the
        // previously pinned one.
        Localizer.Language = choice ?? Localizer.DetectSystemLanguage();
        // CertificateStatus and AccountStatus are localized on every read, so raising them
        // re-renders their text in the new language.
        RaiseMany(nameof(LanguageIsSystem), nameof(LanguageIsRomanian), nameof(LanguageIsEnglish),
                  nameof(CertificateStatus), nameof(AccountStatus));
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        // Only the failure path of StartAtLogin writes this, and nothing in this class clears it.
        private set => SetProperty(ref _errorMessage, value);
    }
}
