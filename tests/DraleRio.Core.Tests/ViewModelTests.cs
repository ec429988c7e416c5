/*
 * The main window's and the welcome screen's state: status lines from the certificate and account,
 * the start-at-login switch written through, reverted on failure and read again after the welcome
 * screen wrote it, and the close-action and language choices kept in the preferences.
 */
using DraleRio.Core.Rest;
using DraleRio.Core.Security;
using DraleRio.Core.UI;

namespace DraleRio.Core.Tests;

/// <summary>
/// Localizer.Language is process-wide and one test switches it, so each test starts from English.
/// </summary>
public class ViewModelTests
{
    public ViewModelTests() => Localizer.Language = AppLanguage.English;

    /// <summary>
    /// When Fail is set, Register and Unregister throw before touching IsRegistered. This lets
    /// tests check that the view-models revert and show the exception message.
    /// </summary>
    private sealed class FakeStartup : IStartupRegistry
    {
        public bool IsRegistered { get; set; }
        public bool Fail { get; set; }
        public void Register() { if (Fail) throw new InvalidOperationException("registry denied"); IsRegistered = true; }
        public void Unregister() { if (Fail) throw new InvalidOperationException("registry denied"); IsRegistered = false; }
    }

    [Fact]
    public void StatusLinesFollowTheCertificateAndTheAccount()
    {
        // A fresh view-model with no certificates asks for log-in and reports that none is
        // installed.
        var vm = new MainViewModel(new FakeStartup(), new TestPrefs());
        Assert.True(vm.ShowLogIn);
        Assert.Equal(Localizer.L("status.noCertificate"), vm.CertificateStatus);

        // An empty list with an account means a certificate must still be chosen. The account line
        // carries the email.
        vm.SetCertificates([], accountEmail: "ana@example.test");
        Assert.True(vm.NeedsCertificate);
        Assert.Equal(Localizer.L("status.noCertificateChosen"), vm.CertificateStatus);
        Assert.Equal(Localizer.L("status.account", "ana@example.test"), vm.AccountStatus);

        // A blank account string does not count as signed in. Yet having a certificate is enough
        // for CanLogOut and hides the log-in prompt.
        vm.SetCertificates(["ana"], " ");
        Assert.True(vm.HasCertificate && vm.CanLogOut && !vm.ShowLogIn && !vm.IsSignedIn);
        Assert.Equal(Localizer.L("status.certificate", "ana"), vm.CertificateStatus);
    }

    [Fact]
    public void StartAtLoginIsWrittenThroughAndRevertedOnFailure()
    {
        var startup = new FakeStartup();
        var main = new MainViewModel(startup, new TestPrefs());
        // Setting true calls Register straight away.
        main.StartAtLogin = true;
        Assert.True(startup.IsRegistered);

        startup.Fail = true;
        // The welcome view-model reads the registration that main just wrote, so it starts at
        // true.
        var welcome = new WelcomeViewModel(startup);
        var raised = new List<string?>();
        welcome.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        // The failed Unregister leaves the value at true and shows the thrown message. This one
        // failed write is expected to raise two StartAtLogin notifications.
        welcome.StartAtLogin = false;
        Assert.True(welcome.StartAtLogin);
        Assert.Equal("registry denied", welcome.ErrorMessage);
        Assert.Equal(2, raised.Count(n => n == nameof(WelcomeViewModel.StartAtLogin)));

        // Main reverts the same way when the registry refuses.
        main.StartAtLogin = false;
        Assert.True(main.StartAtLogin);
        Assert.Equal("registry denied", main.ErrorMessage);

        // The welcome window writes the registry itself; the main view-model then reads it again.
        startup.Fail = false;
        // The welcome screen writes directly, so main's value is stale until ReloadStartAtLogin
        // reads it again and raises PropertyChanged.
        welcome.StartAtLogin = false;
        Assert.PropertyChanged(main, nameof(MainViewModel.StartAtLogin), main.ReloadStartAtLogin);
        Assert.False(main.StartAtLogin);
    }

    [Fact]
    public void CloseActionAndLanguageChoicesAreKeptInThePreferences()
    {
        var prefs = new TestPrefs();
        var vm = new MainViewModel(new FakeStartup(), prefs);
        // Before any choice is saved, minimize-to-tray is shown as the default.
        Assert.False(vm.CloseActionChosen);
        Assert.True(vm.CloseMinimizesToTray);

        // Picking the default still stores it, which makes the choice explicit.
        vm.CloseMinimizesToTray = true;
        Assert.Equal(CloseAction.MinimizeToTray, prefs.CloseAction);
        // Clearing an option does not pick the other one; only setting an option to true stores a
        // choice.
        vm.CloseExits = false;
        Assert.Equal(CloseAction.MinimizeToTray, prefs.CloseAction);
        vm.CloseExits = true;
        Assert.Equal(CloseAction.Exit, prefs.CloseAction);

        try
        {
            // Choosing Romanian sets both the preference and the global Localizer, and the status
            // line is produced again in the new language.
            vm.LanguageIsRomanian = true;
            Assert.Equal(AppLanguage.Romanian, prefs.Language);
            Assert.Equal(AppLanguage.Romanian, Localizer.Language);
            Assert.Equal("Niciun certificat instalat", vm.CertificateStatus);
            // The system choice stores null rather than a specific language.
            vm.LanguageIsSystem = true;
            Assert.Null(prefs.Language);
            Assert.True(vm.LanguageIsSystem);
        }
        finally { Localizer.Language = AppLanguage.English; }
    }

    [Fact]
    public void AboutAndCertificateDetailsShowTheirLines()
    {
        Assert.Equal("Version 1.2.3", new AboutViewModel("1.2.3", "api.example.test").VersionText);

        // The certificate expired yesterday, with a 2048-bit key and a three-byte fingerprint.
        var info = new CertificateInfo("ana", "Ana", "CN=Ana", "CN=CA", "0A1B", DateTimeOffset.UtcNow.AddYears(-2),
            DateTimeOffset.UtcNow.AddDays(-1), 2048, "1.2.840.113549.1.1.11", "sha256RSA", "1.2.840.113549.1.1.1", "A1B2C3");
        var details = new CertInfoViewModel(info);
        // NotAfter is past, so the validity line ends with the expired suffix.
        Assert.EndsWith(Localizer.L("certinfo.expiredSuffix"), details.ValidityText);
        Assert.Equal("2048 bit", details.KeySizeText);
        // The algorithm is shown as name followed by its identifier in parentheses. The
        // fingerprint "A1B2C3" is split into colon-joined byte pairs: A1:B2:C3.
        Assert.Equal("sha256RSA (1.2.840.113549.1.1.11)", details.SignatureAlgorithmText);
        Assert.Equal("A1:B2:C3", details.FingerprintText);
        // A key size of zero yields empty text instead of "0 bit".
        Assert.Equal("", new CertInfoViewModel(info with { KeySizeBits = 0 }).KeySizeText);
    }

    /// <summary>
    /// Reports a locked session and refuses every unlock.
    /// </summary>
    private sealed class RefusingUnlocker : ISigningUnlocker
    {
        public bool SessionLocked => true;
        public Task<bool> UnlockSessionAsync(CancellationToken ct = default) => Task.FromResult(false);
    }

    [Fact]
    public async Task SigningStaysOnThePinStepWhenTheLockedSessionIsNotUnlocked()
    {
        // The handler throws on any request, so the test fails if signing ever reaches the
        // network.
        var rest = new RestService(new HttpClient(new StubHandler(_ => throw new InvalidOperationException("no request expected"))),
            new EmptySessions(), "http://127.0.0.1:9/", "http://127.0.0.1:9/");
        var vm = new RestSigningViewModel(rest, "cred", "ana", new byte[32], "2.16.840.1.101.3.4.2.1", unlocker: new RefusingUnlocker());
        await vm.InitializeAsync();

        vm.Pin = "1234";
        // When the unlock is refused, the error is set, the view-model stays on the PIN step and
        // busy is cleared.
        await vm.ContinueAsync();

        Assert.Equal(Localizer.L("rest.sign.helloFailed"), vm.ErrorMessage);
        Assert.True(vm.IsPinStep);
        Assert.False(vm.IsBusy);
    }

}
