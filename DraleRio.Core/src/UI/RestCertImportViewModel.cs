/*
 * Imports one certificate from a cloud account so it can be used for local signing. SignInAsync
 * runs the browser sign-in, exchanges the returned code for an e-mail and refresh token, and lists
 * the account's credentials. It then either imports the single usable credential through
 * ChooseAsync, or keeps the session and offers the list in PendingCredentials. Alternatively,
 * PrepareStoredSessionAsync or ListFromStoredSessionAsync restore a stored session. The _email,
 * _refreshToken and _freshSignIn fields carry sign-in or restore state into ChooseAsync, which
 * therefore has to run after one of those. Host callbacks decide how a session is persisted and
 * unlock a protected stored session.
 */
using DraleRio.Core.Rest;

namespace DraleRio.Core.UI;

/// <summary>
/// View-model for the cloud (REST) certificate import: sign in to the cloud account through the
/// browser, list the certificates the account holds, import the one the user picks.
/// Pure state (no WPF): the window opens the browser when <see cref="OpenBrowser"/> is raised.
/// </summary>
public sealed class RestCertImportViewModel : ViewModelBase
{
    // Asks the window how the signed-in session should be kept; without it the session is kept
    // in memory only.
    public Func<Task<SessionPersistence>>? ChoosePersistence { get; set; }

    /// <summary>Asks the window to unlock a stored session whose refresh token is protected;
    /// returns false when the user declines or the unlock fails.</summary>
    public Func<Task<bool>>? UnlockStoredSession { get; set; }

    private readonly RestService _rest;
    private readonly CertificateStore _store;
    private readonly IRemoteSessionStore _sessionStore;

    // Set by the sign-in, reused by ChooseAsync so the session can be kept with the chosen identity.
    private string? _email;
    /// <summary>
    /// Must be set by a sign-in or a restore before KeepSessionAsync or ChooseAsync's fallback
    /// reads it.
    /// </summary>
    private string? _refreshToken;
    /// <summary>
    /// True only between a sign-in and the first time its session is kept. It decides whether
    /// ChooseAsync asks how to persist the session or overwrites the stored one directly.
    /// </summary>
    private bool _freshSignIn;
    private bool _isBusy;

    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }

    /// <summary>Set when the session could not be stored as chosen; the window shows this line.
    /// Empty when storing succeeded.</summary>
    public string PersistWarning { get; private set; } = "";

    private string _errorMessage = "";
    /// <summary>Shown below the certificate list; cleared when a new operation starts.</summary>
    public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }

    /// <summary>The authorization URL of the browser sign-in in progress; empty otherwise.</summary>
    public string AuthorizationUrl { get; private set; } = "";

    /// <summary>The imported container once an import has completed.</summary>
    public string? ImportedContainer { get; private set; }

    /// <summary>The certificates to pick from after a sign-in that found several (empty otherwise).</summary>
    public IReadOnlyList<RestCredentialItem> PendingCredentials { get; private set; } = Array.Empty<RestCredentialItem>();

    /// <summary>Asked to open the sign-in page in the browser.</summary>
    public event Action<Uri>? OpenBrowser;

    public RestCertImportViewModel(RestService rest, CertificateStore store, IRemoteSessionStore sessionStore)
    {
        _rest = rest ?? throw new ArgumentNullException(nameof(rest));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _sessionStore = sessionStore ?? throw new ArgumentNullException(nameof(sessionStore));
    }

    /// <summary>
    /// Signs in to the cloud account (browser flow; the host forwards <paramref name="ct"/> = Cancel)
    /// and lists the account's certificates. A single usable certificate is imported right away;
    /// with several, the session is kept and they are offered in <see cref="PendingCredentials"/>.
    /// </summary>
    public async Task SignInAsync(CancellationToken ct = default)
    {
        // A call made while another operation is running is ignored.
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = "";
        try
        {
            // The callback records the URL and raises OpenBrowser for the window. The cancellation
            // token and SignInTimeout are passed along, and a cancellation is reported further
            // down as a cancelled sign-in.
            BrowserSignIn.Result signIn = await BrowserSignIn.RunAsync(
                _rest,
                url =>
                {
                    AuthorizationUrl = url.ToString();
                    OpenBrowser?.Invoke(url);
                },
                SignInTimeout,
                null,
                ct).ConfigureAwait(true);
            // The redirect URI must match the one the browser sign-in used.
            (string email, string refreshToken) = await _rest.ExchangeAuthorizationCodeAsync(
                signIn.Code, LoopbackOAuthListener.RedirectUri, signIn.CodeVerifier, ct).ConfigureAwait(true);
            // Stored before listing so ChooseAsync and KeepSessionAsync can use them.
            _email = email;
            _refreshToken = refreshToken;
            _freshSignIn = true;

            IReadOnlyList<RestService.CredentialInfo> listed = await _rest.ListCredentialsAsync(ct).ConfigureAwait(true);
            var shown = SelectableCredentials(listed);
            // An account with no credentials that RestCredentialItem.From accepts gets an error
            // message, and nothing is imported.
            if (shown.Count == 0)
            {
                ErrorMessage = Localizer.L("rest.import.noCredentials");
                return;
            }
            // Exactly one usable certificate: import it without showing the chooser.
            if (shown.Count == 1)
            {
                // With one usable certificate, ChooseAsync imports it; _freshSignIn is still true,
                // so the persistence choice is asked there.
                await ChooseAsync(shown[0], ct).ConfigureAwait(true);
                return;
            }
            // Several certificates: keep the session now and let the user pick one.
            await KeepSessionAsync(_email ?? "", "", null, ct).ConfigureAwait(true);
            PendingCredentials = shown;
        }
        catch (RestException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (BrowserSignInException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (LoopbackOAuthListener.ListenerException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (OperationCanceledException)
        {
            // Cancellation gets a fixed localized message rather than the exception text.
            ErrorMessage = Localizer.L("error.rest.authCancelled");
        }
        finally
        {
            // Cleared on every exit, so the URL is non-empty only while a sign-in runs.
            AuthorizationUrl = "";
            IsBusy = false;
        }
    }

    /// <summary>The credential id of the stored remote session, if any.</summary>
    public string? StoredCredentialId => _sessionStore.Load()?.CredentialID;

    /// <summary>
    /// Restores the stored remote session into this view-model's identity/refresh-token fields,
    /// unlocking it first if needed. A missing or unusable store yields <c>false</c>.
    /// </summary>
    public async Task<bool> PrepareStoredSessionAsync()
    {
        // Reset first so a failed attempt does not report an earlier call's unlock.
        UnlockedStoredSession = false;
        var stored = _sessionStore.Load();
        if (stored is null) return false;
        // An empty refresh token marks a protected session; the host callback unlocks it, and the
        // store is read again to pick up the token.
        if (string.IsNullOrEmpty(stored.RefreshToken))
        {
            if (UnlockStoredSession is null || !await UnlockStoredSession().ConfigureAwait(true)) return false;
            stored = _sessionStore.Load();
            if (stored is null || string.IsNullOrEmpty(stored.RefreshToken)) return false;
            UnlockedStoredSession = true;
        }
        // With _freshSignIn false, ChooseAsync saves straight to the store with the stored refresh
        // token, without asking how to persist again.
        _email = stored.Email;
        _refreshToken = stored.RefreshToken;
        _freshSignIn = false;
        return true;
    }

    /// <summary>
    /// The credentials from the last listing, expired ones included. When that listing holds none,
    /// falls back to the locally stored certificate paired with the stored session's credential id.
    /// </summary>
    public IReadOnlyList<RestCredentialItem> CachedCredentials()
    {
        // Uses RestService's cached listing, with expired entries ordered after the valid ones.
        var cached = SelectableCredentials(_rest.CachedCredentials, includeExpired: true);
        if (cached.Count > 0) return cached;
        // The listing holds nothing: fall back to the certificate the store keeps.
        string? storedId = StoredCredentialId;
        // Only the first local container is considered; ChooseAsync deletes all containers before
        // saving, so it keeps one at most.
        string? container = _store.ListContainers().FirstOrDefault();
        byte[]? der;
        // Falls back only when there is a stored credential id, a local container and non-empty
        // DER bytes for it; otherwise the empty list is returned.
        if (string.IsNullOrEmpty(storedId) || container is null || (der = _store.DerBytes(container)) is not { Length: > 0 })
            return cached;
        // The other fields are null, and if RestCredentialItem.From rejects the entry the empty
        // list is returned instead.
        var fromStore = RestCredentialItem.From(
            new RestService.CredentialInfo(storedId, der, null, null, null, null, null));
        return fromStore is not null ? new[] { fromStore } : cached;
    }

    /// <summary>The account's credentials, sorted and filtered like the chooser's, with expired
    /// entries included. Null when the portal cannot be reached.</summary>
    public async Task<IReadOnlyList<RestCredentialItem>?> FetchCredentialsAsync(CancellationToken ct = default)
    {
        try
        {
            // Only RestException is turned into null; any other exception propagates.
            return SelectableCredentials(await _rest.ListCredentialsAsync(ct).ConfigureAwait(true), includeExpired: true);
        }
        catch (RestException) { return null; }
    }

    /// <summary>True when the last <see cref="PrepareStoredSessionAsync"/> had to unlock the stored session.</summary>
    public bool UnlockedStoredSession { get; private set; }

    /// <summary>
    /// Lists the account's credentials using the stored session. Empty when there is no usable
    /// stored session or the portal cannot be reached.
    /// </summary>
    public async Task<IReadOnlyList<RestCredentialItem>> ListFromStoredSessionAsync(CancellationToken ct = default)
    {
        // Restoring sets the identity fields that ChooseAsync needs later, so it runs before the
        // listing.
        if (!await PrepareStoredSessionAsync().ConfigureAwait(true))
            return Array.Empty<RestCredentialItem>();
        IsBusy = true;
        try
        {
            var fresh = await FetchCredentialsAsync(ct).ConfigureAwait(true);
            // An unreachable portal yields an empty list, the same as having no stored session.
            return fresh ?? Array.Empty<RestCredentialItem>();
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The certificates a user may pick, newest expiry first. Expired ones are left out unless
    /// <paramref name="includeExpired"/> is set (then they follow the valid ones) or none are valid.
    /// </summary>
    private static List<RestCredentialItem> SelectableCredentials(IEnumerable<RestService.CredentialInfo> creds, bool includeExpired = false)
    {
        // Entries that RestCredentialItem.From turns into null are dropped before sorting.
        var usable = creds.Select(RestCredentialItem.From).Where(static i => i is not null)
                      .Select(static i => i!).ToList();
        var valid = usable.Where(static i => !i.IsExpired).OrderByDescending(static i => i.NotAfter).ToList();
        // For valid A (later NotAfter), valid B and expired C, includeExpired gives A, B, C;
        // without it the result is A, B.
        if (includeExpired) return valid.Concat(usable.Where(static i => i.IsExpired).OrderByDescending(static i => i.NotAfter)).ToList();
        if (valid.Count > 0) return valid;
        // When every certificate has expired, all are still offered, newest first, rather than
        // returning an empty list.
        return usable.OrderByDescending(static i => i.NotAfter).ToList();
    }

    /// <summary>
    /// Keeps the signed-in session for the given identity, stored as <see cref="ChoosePersistence"/>
    /// decides. A failure to store it is reported in <see cref="PersistWarning"/>.
    /// </summary>
    private async Task KeepSessionAsync(string identifier, string credentialId, byte[]? certificateDer,
                                        CancellationToken ct)
    {
        // The refresh token must already be set by a sign-in or restore; the null-forgiving
        // operator performs no check.
        var newSession = new RemoteSession(identifier, credentialId, _refreshToken!, certificateDer);
        // Default when there is no prompt: memory-only.
        SessionPersistence persistence = ChoosePersistence is null
            ? SessionPersistence.MemoryOnly
            : await ChoosePersistence().ConfigureAwait(true);
        // Cleared before saving, so even after a failed save, later ChooseAsync calls overwrite
        // the stored session directly.
        _freshSignIn = false;
        try
        {
            // Any exception from saving becomes the localized PersistWarning text instead of
            // failing the sign-in.
            await _sessionStore.SaveAsync(newSession, persistence, ct).ConfigureAwait(true);
            PersistWarning = "";
        }
        catch (Exception)
        {
            // Sign-in itself still succeeds; the failure is only reported.
            PersistWarning = Localizer.L("rest.staySignedIn.failed");
        }
    }

    // --------------------------------------------------------------------
    // Choosing a certificate ("Choose certificate" from the list, or the single-certificate auto-select)
    // ------------------------------------------------------------------

    /// <summary>
    /// Imports one listed certificate for signing: stores it locally, replacing any earlier one,
    /// then keeps the session for it.
    /// </summary>
    public async Task ChooseAsync(RestCredentialItem item, CancellationToken ct = default)
    {
        IsBusy = true;
        ErrorMessage = "";
        try
        {
            string container = item.Container;
            // Only one certificate is kept: replace whatever was imported before.
            _store.DeleteAll();
            _store.Save(container, item.CertificateDer);

            // The session is keyed by the account e-mail when known, otherwise by the container.
            string sessionIdentifier = string.IsNullOrEmpty(_email) ? container : _email;
            // The session identifier prefers the e-mail. After a fresh sign-in the persistence
            // choice is asked; a restored or already-kept session is overwritten in place.
            if (_freshSignIn)
            {
                await KeepSessionAsync(sessionIdentifier, item.CredentialId, item.CertificateDer, ct).ConfigureAwait(true);
            }
            else
            {
                // The stored refresh token, which may have been rotated, takes precedence over the
                // in-memory one when it is this account's and not empty (a protected session or a
                // failed save leaves no token or another account's); this synchronous Save passes
                // no persistence choice.
                string refresh = _sessionStore.Load() is { RefreshToken: { Length: > 0 } stored } session
                                 && string.Equals(session.Email, _email, StringComparison.OrdinalIgnoreCase)
                    ? stored : _refreshToken!;
                _sessionStore.Save(new RemoteSession(sessionIdentifier, item.CredentialId, refresh, item.CertificateDer));
            }
            // Set only once both the certificate and the session are stored; any exception leaves
            // it unchanged.
            ImportedContainer = container;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // How long the browser sign-in may take.
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);
}
