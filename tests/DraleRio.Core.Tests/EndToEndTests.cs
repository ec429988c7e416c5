/*
 * The core's jobs run end to end against the stand-in server, started in-process on a free
 * loopback port: browser sign-in and import, REST signing (PIN and SMS code, PIN alone while the
 * session window is open, the fall-back to SMS), refresh-token rotation, the SOAP flow through
 * OtpPinViewModel, and telemetry. The browser is an HttpClient that follows the sign-in redirect
 * to the loopback listener.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DraleRio.Core.Rest;
using DraleRio.Core.Security;
using DraleRio.Core.Telemetry;
using DraleRio.Core.UI;
using DraleRio.StandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace DraleRio.Core.Tests;

/// <summary>The stand-in server, started once for the end-to-end tests.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    /// <summary>
    /// App, State and BaseUrl stay at their placeholder values until InitializeAsync runs, so
    /// nothing may read them before xUnit has initialized the fixture.
    /// </summary>
    public WebApplication App { get; private set; } = null!;
    public StandInState State { get; private set; } = null!;
    public string BaseUrl { get; private set; } = "";
    /// <summary>
    /// Every test acts as the first user in the server's state, and this getter reads State on each
    /// call.
    /// </summary>
    public StandInUser User => State.Users[0];

    public async Task InitializeAsync()
    {
        // With port 0 the system picks a free loopback port, which is why BaseUrl is read from
        // App.Urls only after StartAsync has bound it.
        App = StandInServer.Build(["--urls", "http://127.0.0.1:0"]);
        await App.StartAsync();
        // The trailing slash matters because "telemetry" and the SOAP path are appended directly
        // to BaseUrl.
        BaseUrl = App.Urls.First() + "/";
        // The tests read sent codes and telemetry events from this object and close session
        // windows through it, so it must be the object the running app resolves.
        State = App.Services.GetRequiredService<StandInState>();
    }

    public async Task DisposeAsync() => await App.DisposeAsync();
}

public sealed class EndToEndTests : IClassFixture<StandInFixture>, IDisposable
{
    /// <summary>
    /// This is the object identifier of SHA-256. It is passed with Hash to every signing view model
    /// and SOAP call.
    /// </summary>
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
    /// <summary>
    /// Hash is the same for every test, so Verifies can check any signature against it.
    /// </summary>
    private static readonly byte[] Hash = SHA256.HashData("a document"u8.ToArray());

    private readonly StandInFixture _server;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own HttpClient. The clients
    /// under test use it, and so does the browser role in ImportAsync.
    /// </summary>
    private readonly HttpClient _http = new();
    /// <summary>
    /// Each test gets a fresh directory for the certificate store and for telemetry files.
    /// </summary>
    private readonly TempDir _dir = new();

    public EndToEndTests(StandInFixture server)
    {
        _server = server;
        // Localizer.Language is static. The assertions compare against Localizer.L output, so the
        // language is pinned to English.
        Localizer.Language = AppLanguage.English;
    }

    public void Dispose()
    {
        // All tests share the fixture's one user. Closing the window here stops an open window
        // from one test letting the next test sign with the PIN alone.
        _server.State.CloseSessionWindow(_server.User);
        _http.Dispose();
        _dir.Dispose();
    }

    /// <summary>The session store a library's caller hands in, remembering the persistence asked for.</summary>
    private sealed class MemorySessions : IRemoteSessionStore
    {
        /// <summary>
        /// These fields are public so a test can preset a session, make saving fail, and read back
        /// what was saved.
        /// </summary>
        public RemoteSession? Session;
        public SessionPersistence? Persistence;
        public bool FailSave;
        public RemoteSession? Load() => Session;
        public void Save(RemoteSession session) => Session = session;
        public Task SaveAsync(RemoteSession session, SessionPersistence persistence, CancellationToken ct = default)
        {
            // The throw comes before the assignment, so the session stored earlier stays in place.
            // The first test relies on this.
            if (FailSave) throw new IOException("the vault refused the session");
            (Session, Persistence) = (session, persistence);
            return Task.CompletedTask;
        }
        /// <summary>
        /// UpdateRefreshToken replaces only the refresh token and keeps the email and credential.
        /// It expects a session to be present already.
        /// </summary>
        public void UpdateRefreshToken(string refreshToken) => Session = Session! with { RefreshToken = refreshToken };
    }

    /// <summary>The quick-sign store, in memory, sealed as the agent's store seals it.</summary>
    private sealed class MemoryOtpStore : IPersistentOtpStore
    {
        /// <summary>
        /// Blobs are keyed by container name. Each blob carries an expiry that can be read without
        /// the PIN.
        /// </summary>
        private readonly Dictionary<string, byte[]> _blobs = new();
        /// <summary>
        /// Expiry gives null for a missing container, for an unreadable expiry, or for an expiry at
        /// or before now. Unlock goes through Expiry, so an expired code is never decrypted.
        /// </summary>
        public DateTimeOffset? Expiry(string container, DateTimeOffset now)
            => _blobs.TryGetValue(container, out var b) && PersistentOtpBlob.ReadExpiry(b) is { } e && e > now ? e : null;
        public string? Unlock(string container, string pin, DateTimeOffset now)
            => Expiry(container, now) is null ? null : PersistentOtpBlob.TryDecrypt(_blobs[container], pin);
        public void Save(string container, string otpCode, string pin, DateTimeOffset expiresAt)
            => _blobs[container] = PersistentOtpBlob.Encrypt(otpCode, pin, expiresAt);
        public void Forget(string container) => _blobs.Remove(container);
    }

    /// <summary>
    /// The server answers both URL roles from one base, so the same BaseUrl is passed twice.
    /// </summary>
    private RestService Rest(IRemoteSessionStore sessions)
        => new(_http, sessions, _server.BaseUrl, _server.BaseUrl, "dralerio-desktop");

    /// <summary>
    /// LastCode is the most recent code the server recorded as sent. It takes the place of the SMS
    /// a user would read.
    /// </summary>
    private string LastCode => _server.State.SentCodes.Last();

    /// <summary>
    /// Verification uses the user's certificate key with RSA PKCS#1 v1.5 over the fixed Hash, so a
    /// signature over any other hash fails.
    /// </summary>
    private bool Verifies(byte[] signature)
    {
        using var rsa = _server.User.Certificate.GetRSAPublicKey()!;
        return rsa.VerifyHash(Hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>Signs in through the browser and imports, as the agent's import does.</summary>
    private async Task<(RestService Client, MemorySessions Sessions, CertificateStore Store, RestCertImportViewModel Vm)> ImportAsync(
        MemorySessions? sessions = null)
    {
        // A caller may pass a prepared store, such as one whose save fails. Otherwise the import
        // starts from an empty one.
        sessions ??= new MemorySessions();
        var rest = Rest(sessions);
        var store = new CertificateStore(_dir.Path);
        // The first test expects Full to be saved even though this callback answers UntilSignout,
        // so the saved persistence is not simply this answer.
        var vm = new RestCertImportViewModel(rest, store, sessions)
        {
            ChoosePersistence = () => Task.FromResult(SessionPersistence.UntilSignout),
        };
        // The handler plays the browser. The GET follows the sign-in redirect to the loopback
        // listener, and its task is discarded so SignInAsync can keep awaiting that listener.
        vm.OpenBrowser += url => _ = _http.GetAsync(url);
        await vm.SignInAsync();
        return (rest, sessions, store, vm);
    }

    /// <summary>A signed-in session with no second-factor window (password grant).</summary>
    private async Task<RestService> PasswordSignInAsync()
    {
        // Signing in with the password grant opens no session window, so signing through this
        // service needs the SMS step.
        var rest = Rest(new MemorySessions());
        await rest.LoginAsync(_server.User.Options.Email, _server.User.Options.Password);
        return rest;
    }

    /// <summary>
    /// The optional clock lets a test move the view model's time, which the cooldown test uses.
    /// </summary>
    private RestSigningViewModel SigningVm(RestService rest, Func<DateTimeOffset>? now = null)
        => new(rest, _server.User.CredentialId, "Ana Popescu", Hash, Sha256Oid, now: now, sessionEmail: _server.User.Options.Email);

    [Fact]
    public async Task BrowserSignInImportsTheOneCredentialAndKeepsTheSession()
    {
        var (_, sessions, store, vm) = await ImportAsync();

        Assert.Equal("", vm.ErrorMessage);
        Assert.Equal("Ana Popescu", vm.ImportedContainer);
        Assert.Equal(_server.User.Certificate.RawData, store.DerBytes("Ana Popescu"));
        Assert.Equal(SessionPersistence.Full, sessions.Persistence);
        Assert.Equal(_server.User.Options.Email, sessions.Session!.Email);
        Assert.Equal(_server.User.CredentialId, sessions.Session.CredentialID);

        // A failed save leaves an earlier account's session stored; choosing the certificate again
        // keeps this sign-in's own refresh token.
        var failing = new MemorySessions { FailSave = true, Session = new RemoteSession("old@example.test", "old", "old-token") };
        var (_, _, _, again) = await ImportAsync(failing);
        // The save failed, so the view model reports a warning instead of an error and the import
        // still completes.
        Assert.Equal(Localizer.L("rest.staySignedIn.failed"), again.PersistWarning);
        // MemorySessions.Save ignores FailSave, and UpdateRefreshToken keeps the old email. A
        // changed email afterwards can therefore only have come through Save.
        await again.ChooseAsync(again.CachedCredentials()[0]);
        Assert.Equal(_server.User.Options.Email, failing.Session!.Email);
        // A new RestService over the same store can get an access token only if the stored refresh
        // token is this sign-in's own.
        await Rest(failing).AccessTokenAsync();
    }

    [Fact]
    public async Task PinAloneSignsWhileTheSessionWindowIsOpen()
    {
        var (rest, _, _, _) = await ImportAsync();
        var vm = SigningVm(rest);
        await vm.InitializeAsync();
        // The browser sign-in left the session window open, so the view model reports the session
        // as fresh.
        Assert.True(vm.SessionFresh);
        // The count taken here is compared after signing, to prove that no SMS was sent.
        int sent = _server.State.SentCodes.Count;

        vm.Pin = "1234";
        await vm.ContinueAsync();

        Assert.True(Verifies(vm.Signature!));
        Assert.Equal(sent, _server.State.SentCodes.Count);

        // Cancelled as the authorization starts: no signature, and Completed fires once.
        var cancelled = SigningVm(rest);
        await cancelled.InitializeAsync();
        int completed = 0;
        cancelled.Completed += (_, _) => completed++;
        // Cancel runs when IsBusy turns true, so the cancellation lands just as authorization
        // begins.
        cancelled.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(cancelled.IsBusy) && cancelled.IsBusy) cancelled.Cancel(); };
        cancelled.Pin = "1234";
        await cancelled.ContinueAsync();
        Assert.Null(cancelled.Signature);
        Assert.Equal(1, completed);
    }

    [Fact]
    public async Task PinAndSmsCodeSignWithoutASessionWindow()
    {
        // The lambda reads this captured local on every call, so assigning it later moves the view
        // model's clock.
        var clock = DateTimeOffset.UtcNow;
        var vm = SigningVm(await PasswordSignInAsync(), () => clock);
        await vm.InitializeAsync();
        Assert.False(vm.SessionFresh);

        vm.Pin = "1234";
        await vm.ContinueAsync();
        Assert.True(vm.IsCodeStep);
        // The resend button shows the cooldown, then, announced by the tick, the offer of a new code.
        Assert.Equal(Localizer.L("rest.sign.cooldown", "5:00"), vm.ResendText);
        Assert.False(vm.CanRequestSms);
        var raised = new List<string?>();
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        // Advancing by exactly SmsCooldownSeconds is enough to end the cooldown.
        clock = clock.AddSeconds(RestSigningViewModel.SmsCooldownSeconds);
        // The tick only raises property changes. The test checks that ResendText is among them
        // before reading the new text.
        vm.NotifyCooldownTick();
        Assert.Contains(nameof(vm.ResendText), raised);
        Assert.Equal(Localizer.L("rest.sign.resend"), vm.ResendText);
        Assert.True(vm.CanRequestSms);
        vm.Otp = LastCode;
        await vm.AuthorizeAsync();

        Assert.True(Verifies(vm.Signature!));
    }

    [Fact]
    public async Task ClosedSessionWindowFallsBackToAnSmsCode()
    {
        var (rest, _, _, _) = await ImportAsync();
        var vm = SigningVm(rest);
        await vm.InitializeAsync();
        // The window is closed after InitializeAsync, so the view model still sees a fresh
        // session, but the server refuses the PIN alone and the view falls back to a code.
        _server.State.CloseSessionWindow(_server.User);

        vm.Pin = "1234";
        await vm.ContinueAsync();
        Assert.True(vm.IsCodeStep);
        Assert.Equal(Localizer.L("rest.sign.session.fallback"), vm.StatusMessage);
        vm.Otp = LastCode;
        await vm.AuthorizeAsync();

        Assert.True(Verifies(vm.Signature!));
    }

    [Fact]
    public async Task WrongPinAndWrongCodeShowTheirMessages()
    {
        var vm = SigningVm(await PasswordSignInAsync());
        vm.Pin = "9999";
        // The wrong PIN gets through ContinueAsync. It is reported only at AuthorizeAsync, which
        // then returns the view to the PIN step.
        await vm.ContinueAsync();
        vm.Otp = LastCode;
        await vm.AuthorizeAsync();
        Assert.Equal(Localizer.L("error.fault.invalidPin"), vm.ErrorMessage);
        Assert.True(vm.IsPinStep);

        vm.Pin = "1234";
        await vm.ContinueAsync();
        // This forms a code one above the sent one, wrapped to six digits: "999999" becomes
        // "000000", and "000041" becomes "000042".
        vm.Otp = ((int.Parse(LastCode) + 1) % 1_000_000).ToString("D6");
        await vm.AuthorizeAsync();
        Assert.Equal(Localizer.L("error.fault.invalidOtp"), vm.ErrorMessage);
        Assert.Null(vm.Signature);
    }

    [Fact]
    public async Task RotatedRefreshTokenIsWrittenBackAndAUsedOneExpiresTheSession()
    {
        // LoginAsync returns the refresh token. A separate client is used, so this sign-in stores
        // nothing in the session store below.
        string first = (await Rest(new MemorySessions()).LoginAsync(_server.User.Options.Email, _server.User.Options.Password))!;
        var sessions = new MemorySessions { Session = new RemoteSession(_server.User.Options.Email, _server.User.CredentialId, first) };

        // Getting an access token rotates the refresh token, and the new one is written back into
        // the store's session.
        await Rest(sessions).AccessTokenAsync();
        Assert.NotEqual(first, sessions.Session.RefreshToken);

        // Replaying the first token after it has been rotated makes the server end the session,
        // and this surfaces as SessionExpired.
        var stale = new MemorySessions { Session = new RemoteSession(_server.User.Options.Email, _server.User.CredentialId, first) };
        var ex = await Assert.ThrowsAsync<RestException>(() => Rest(stale).AccessTokenAsync());
        Assert.Equal(RestException.RestErrorKind.SessionExpired, ex.Kind);
    }

    /// <summary>
    /// The server accepts the default token. The rejected-token test passes "revoked-token"
    /// instead.
    /// </summary>
    private SoapService Soap(string token = "stand-in-app-token")
        => new(_http, _server.BaseUrl + "RemoteSignaturePublic52/RemoteSignaturePublicWS.asmx", token);

    [Fact]
    public async Task SoapSignatureWithAnSmsCodeThenQuickSigningWithTheRememberedCode()
    {
        var user = _server.User.Options.SoapUser;
        // The raw result is the certificate's DER. Matching thumbprints confirm it is the user's
        // own certificate.
        var certificate = new X509Certificate2(await Soap().GetClientCertificateRawAsync(user, "1234"));
        Assert.Equal(_server.User.Certificate.Thumbprint, certificate.Thumbprint);
        var otpStore = new MemoryOtpStore();

        var vm = new OtpPinViewModel(Soap(), user, user, Hash, Sha256Oid, otpStore: otpStore) { Pin = "1234" };
        // RequestSmsAsync records the request time that the cooldown counts from.
        await vm.RequestSmsAsync();
        // The window's timer tick must re-enable the SMS button once the cooldown is over.
        var raised = new List<string?>();
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        vm.NotifyCooldownTick();
        Assert.Contains(nameof(vm.CanRequestSms), raised);
        vm.Otp = LastCode;
        // RememberOtp makes AuthorizeAsync seal the code into otpStore under the PIN.
        vm.RememberOtp = true;
        await vm.AuthorizeAsync();
        // ErrorMessage is passed as the assertion's message so that a failure shows why.
        Assert.True(Verifies(vm.Signature!), vm.ErrorMessage);

        // A new view model over the same store finds the unexpired sealed code, so it needs no SMS
        // and signs with the PIN alone.
        var quick = new OtpPinViewModel(Soap(), user, user, Hash, Sha256Oid, otpStore: otpStore);
        Assert.True(quick.UsingPersistentOtp);
        quick.Pin = "1234";
        await quick.AuthorizeAsync();
        Assert.True(Verifies(quick.Signature!), quick.ErrorMessage);
    }

    [Fact]
    public async Task SoapWrongPinAndRejectedAppTokenShowTheirMessages()
    {
        var user = _server.User.Options.SoapUser;
        var wrongPin = new OtpPinViewModel(Soap(), user, user, Hash, Sha256Oid) { Pin = "9999" };
        await wrongPin.RequestSmsAsync();
        Assert.Equal(Localizer.L("error.fault.invalidCredentials"), wrongPin.ErrorMessage);

        var rejected = new OtpPinViewModel(Soap("revoked-token"), user, user, Hash, Sha256Oid) { Pin = "1234" };
        await rejected.RequestSmsAsync();
        Assert.Equal(Localizer.L("error.fault.appTokenRejected"), rejected.ErrorMessage);
        // When the request is rejected no SMS goes out, so SmsRequestedAt stays null and no
        // cooldown starts.
        Assert.Null(rejected.SmsRequestedAt);
    }

    [Fact]
    public async Task TelemetryIsFlushedToTheCollector()
    {
        var context = new TelemetryContext("m1", "1.0.0", "rest", "10.0.19045", "x64", "Windows 10 Pro", "en-US");
        // With autoFlushOnTrack off, Track only queues the event, and only FlushAsync sends it.
        var telemetry = new TelemetryService(_http, _server.BaseUrl + "telemetry", "stand-in-telemetry-token", context, _dir.Path, autoFlushOnTrack: false);

        telemetry.Track("sign_in_completed", new Dictionary<string, string> { ["certSerial"] = "0A" });
        await telemetry.FlushAsync();

        // An empty directory after the flush shows that nothing was left waiting in it.
        Assert.Empty(Directory.GetFiles(_dir.Path));
        Assert.Contains(_server.State.TelemetryEvents, e => (string?)e["event"] == "sign_in_completed" && (string?)e["data"]!["certSerial"] == "0A");
    }
}
