/*
 * Drives one signature over a digest that is already computed. InitializeAsync loads the
 * credential's policy once: whether SMS is used, and when the server's second-factor session
 * window ends. On the PIN step, AuthorizeAsync sends the PIN alone while that window is fresh. A
 * refusal disables the window, requests an SMS code and moves to the Code step. When the window is
 * stale, ConfirmSignInAsync runs a browser sign-in, confirms it with the server and reloads the
 * policy. Time-dependent values such as the cooldown and session freshness are announced again
 * only when NotifyCooldownTick is called. Completed fires on success or cancel.
 */
using DraleRio.Core.Rest;
using DraleRio.Core.Ipc;
using DraleRio.Core.Security;

namespace DraleRio.Core.UI;

/// Drives the REST signing dialog: PIN, optional SMS code, and browser sign-in
/// confirmation when the session window has gone stale.
public sealed class RestSigningViewModel : ViewModelBase
{
    /// <summary>
    /// Formats the remaining seconds as minutes and seconds, e.g. 125 becomes "2:05".
    /// </summary>
    public string CooldownText => Localizer.L(
        "rest.sign.cooldown",
        TimeSpan.FromSeconds(CooldownRemainingSeconds).ToString(@"m\:ss"));

    /// <summary>
    /// The resend button's text: the cooldown while it runs, then the offer to send a new code.
    /// </summary>
    public string ResendText => CooldownRemainingSeconds > 0 ? CooldownText : Localizer.L("rest.sign.resend");

    public string RequestorText
    {
        get
        {
            // The process name is cleaned first, so a name made only of control or format
            // characters counts as unknown.
            var raw = SanitizeForDisplay(_caller?.ProcessName);
            return string.IsNullOrWhiteSpace(raw)
                ? Localizer.L("otp.requestor.unknown")
                : Localizer.L("otp.requestor", raw);
        }
    }

    public string DigestText => Localizer.L(
        "otp.digest",
        DigestAlgName,
        Convert.ToHexString(_hashBytes));

    /// <summary>
    /// The algorithm is inferred from the digest length alone, not from _hashOid. For example, 32
    /// bytes shows SHA-256 and 28 bytes shows "224-bit".
    /// </summary>
    private string DigestAlgName => _hashBytes.Length switch
    {
        20 => "SHA-1",
        32 => "SHA-256",
        48 => "SHA-384",
        64 => "SHA-512",
        // A length that isn't one of the four standard ones
        _ => $"{_hashBytes.Length * 8}-bit"
    };

    /// Strips control and format characters (such as U+202E RIGHT-TO-LEFT OVERRIDE) from a
    /// string shown to the user, so they cannot hide or reorder the displayed text.
    private static string? SanitizeForDisplay(string? s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
        {
            // Each UTF-16 unit is tested alone; surrogate halves report the Surrogate category, so
            // characters outside the BMP are kept.
            var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            if (cat is System.Globalization.UnicodeCategory.Format
                or System.Globalization.UnicodeCategory.Control)
                continue;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// Margin below which the session window no longer counts as fresh.
    public static readonly TimeSpan SessionMargin = TimeSpan.FromSeconds(30);

    /// How long the browser sign-in may take.
    public static readonly TimeSpan ConfirmSignInTimeout = TimeSpan.FromMinutes(5);

    private readonly RestService _rest;
    private readonly string _credentialId;
    private readonly byte[] _hashBytes;     // the raw digest, used for issuing the signature
    private readonly string _hashOid;        // OID of the digest algorithm
    private readonly IpcCallerInfo? _caller;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Also cleared after a failed authorization, and not sent at all on a PIN-alone session
    /// attempt.
    /// </summary>
    private string? _challenge;               // set by RequestSmsAsync
    private readonly string? _displayName;
    private RestSigningStep _step;
    private bool _isBusy;

    public string Container { get; }
    /// <summary>
    /// A blank display name falls back to the container name.
    /// </summary>
    public string SigningAsText => Localizer.L("otp.signingAs", string.IsNullOrWhiteSpace(_displayName) ? Container : _displayName!);

    /// <summary>
    /// Every required argument is null-checked. The optional clock defaults to UtcNow and is used
    /// for all session and cooldown comparisons, which lets tests control time.
    /// </summary>
    public RestSigningViewModel(RestService rest, string credentialId, string container,
        byte[] hashBytes, string hashOid, IpcCallerInfo? caller = null, Func<DateTimeOffset>? now = null, string? displayName = null,
        ISigningUnlocker? unlocker = null, string? sessionEmail = null,
        Action<string>? log = null)
    {
        _log = log;
        _sessionEmail = sessionEmail;
        _unlocker = unlocker;
        _rest = rest ?? throw new ArgumentNullException(nameof(rest));
        _credentialId = credentialId ?? throw new ArgumentNullException(nameof(credentialId));
        Container = container ?? throw new ArgumentNullException(nameof(container));
        _hashBytes = hashBytes ?? throw new ArgumentNullException(nameof(hashBytes));
        _hashOid = hashOid ?? throw new ArgumentNullException(nameof(hashOid));
        _caller = caller;
        _now = now ?? (static () => DateTimeOffset.UtcNow);
        _displayName = displayName;
    }

    /// A failing log sink never breaks the signing flow.
    private void Log(string message)
    {
        try { _log?.Invoke(message); } catch { }
    }

    private readonly Action<string>? _log;
    private readonly ISigningUnlocker? _unlocker;

    private string _pin = "";
    private string _otp = "";
    private readonly string? _sessionEmail;
    /// <summary>
    /// Starts true, so the SMS path is offered until a loaded policy says otherwise.
    /// </summary>
    private bool _showSms = true;
    private DateTimeOffset? _smsRequestedAt;   // null until an SMS code has been requested
    private bool _policyLoaded;
    private Task? _initTask;

    /// <summary>
    /// Changing the step raises the derived properties and refreshes the session state, because the
    /// note and confirm offer are shown only on the PIN step.
    /// </summary>
    public RestSigningStep Step { get => _step; private set { if (SetProperty(ref _step, value)) { RaiseMany(nameof(IsPinStep), nameof(IsCodeStep), nameof(CanAuthorize), nameof(CanContinue), nameof(CanPrimaryAction)); RefreshSessionState(); } } }
    public bool IsPinStep => Step == RestSigningStep.Pin;
    public bool IsCodeStep => Step == RestSigningStep.Code;

    public bool ShowSms { get => _showSms; private set { if (SetProperty(ref _showSms, value)) RaiseMany(nameof(CanRequestSms)); } }
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }
    public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }
    /// <summary>
    /// The busy flag gates every action, so each Can* property is raised again when it flips.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (SetProperty(ref _isBusy, value)) RaiseMany(nameof(CanRequestSms), nameof(CanAuthorize), nameof(CanContinue), nameof(CanPrimaryAction), nameof(CanConfirmSignIn)); } }


    /// Set by ConfirmSignInAsync while waiting for the browser sign-in.
    public bool IsConfirmingSignIn { get => _isConfirmingSignIn; private set => SetProperty(ref _isConfirmingSignIn, value); }
    private bool _isConfirmingSignIn;

    public event Action<Uri>? OpenBrowser;

    /// Set once a PIN-only authorization was refused; from then on the session window is ignored.
    private bool _sessionDisabled;
    /// <summary>
    /// Null when the policy was never loaded or reported no window; then the session is neither
    /// fresh nor stale.
    /// </summary>
    private DateTimeOffset? _sessionValidUntil;

    private void RefreshSessionState()
    {
        // Records that the confirm offer has been visible, then raises every session-derived
        // property.
        if (ShowConfirmOffer) _staleOfferShown = true;
        RaiseMany(nameof(SessionFresh), nameof(SessionStale), nameof(ShowSessionNote), nameof(ShowConfirmOffer), nameof(CanConfirmSignIn));
    }
    /// <summary>
    /// Needs strictly more than SessionMargin left. With 45 s remaining it is fresh; with exactly
    /// 30 s or 20 s remaining it is stale.
    /// </summary>
    public bool SessionFresh => ShowSms && !_sessionDisabled
        && _sessionValidUntil is { } validUntil && (validUntil - _now()) > SessionMargin;
    public bool SessionStale => ShowSms && !_sessionDisabled && _sessionValidUntil is not null && !SessionFresh;
    public bool ShowSessionNote => IsPinStep && SessionFresh;

    public bool ShowConfirmOffer => IsPinStep && SessionStale;
    /// <summary>
    /// Offered only while nothing else runs, so a second browser sign-in cannot start.
    /// </summary>
    public bool CanConfirmSignIn => !IsBusy && ShowConfirmOffer;

    public DateTimeOffset? SmsRequestedAt { get => _smsRequestedAt; private set { if (SetProperty(ref _smsRequestedAt, value)) RaiseMany(nameof(CanRequestSms), nameof(CanAuthorize), nameof(CooldownRemainingSeconds)); } }

    /// Remaining cooldown before another SMS code can be requested, in whole seconds.
    public int CooldownRemainingSeconds
    {
        get
        {
            if (SmsRequestedAt is not { } at) return 0;
            // Example: requested 100.4 s ago gives Ceiling(300 - 100.4) = 200; after 300 s or more
            // the result is clamped to 0.
            var elapsed = (_now() - at).TotalSeconds;
            var remaining = (int)Math.Ceiling(SmsCooldownSeconds - elapsed);
            return remaining > 0 ? remaining : 0;
        }
    }

    /// <summary>
    /// A PIN must be entered before a code can be requested.
    /// </summary>
    public bool CanRequestSms => !IsBusy && ShowSms && !string.IsNullOrWhiteSpace(Pin) && CooldownRemainingSeconds == 0;
    private string _statusMessage = "";
    private string _errorMessage = "";

    /// <summary>
    /// On the Code step this checks only for six characters after trimming; AuthorizeAsync checks
    /// that they are digits.
    /// </summary>
    public bool CanAuthorize => !IsBusy && !string.IsNullOrWhiteSpace(Pin) && (!IsCodeStep || Otp.Trim().Length == 6);

    public bool CanContinue => !IsBusy && IsPinStep && !string.IsNullOrWhiteSpace(Pin);

    public bool CanPrimaryAction => IsPinStep ? CanContinue : CanAuthorize;

    /// <summary>
    /// A null value is stored as an empty string, so the Trim and whitespace checks never see null.
    /// </summary>
    public string Pin { get => _pin; set { if (SetProperty(ref _pin, value ?? "")) RaiseMany(nameof(CanRequestSms), nameof(CanAuthorize), nameof(CanContinue), nameof(CanPrimaryAction)); } }
    public string Otp { get => _otp; set { if (SetProperty(ref _otp, value ?? "")) RaiseMany(nameof(CanAuthorize), nameof(CanPrimaryAction)); } }

    public const int SmsCooldownSeconds = 300;

    /// Set once `signatures/signHash` has produced a signature.
    public byte[]? Signature { get; private set; }
    public bool WasCancelled { get; private set; }
    /// <summary>
    /// Either outcome completes the dialog.
    /// </summary>
    public bool IsCompleted => Signature is not null || WasCancelled;

    public event EventHandler? Completed;

    private async Task LoadPolicyAsync(CancellationToken ct)
    {
        // Set before the request, so a call that then fails still leaves it set.
        _policyLoaded = true;

        try
        {
            // Resumes on the captured context, so the property changes below are raised there.
            var info = await _rest.CredentialInfoAsync(_credentialId, ct).ConfigureAwait(true);

            // ShowSms is only ever cleared here, never set back to true.
            if (!info.UsesSMS) ShowSms = false;

            // Overwrites the previous value, so a reload after a browser sign-in replaces the
            // window, even with null.
            _sessionValidUntil = info.SessionSecondFactorValidUntil;
            RefreshSessionState();

            Log(
                $"credentials/info: auth.expression={info.AuthExpression ?? "<none>"} usesSMS={info.UsesSMS} " +
                $"sessionSecondFactor.validUntil={(info.SessionSecondFactorValidUntilRaw is { } raw ? $"\"{raw}\"" : "<absent>")} " +
                $"parsed={info.SessionSecondFactorValidUntil?.ToString("O") ?? "<null>"} " +
                $"now={_now():O} mode={ModeForLog}");
        }
        catch (Exception ex)
        {
            // On failure the SMS step stays available.
            Log($"credentials/info failed, keeping the SMS step: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// The current authorization mode, for the log.
    private string ModeForLog => !ShowSms ? "pin-only credential"
        : SessionFresh ? "pin+session"
        : SessionStale ? "stale"
        : "pin+code";

    /// Can be called whenever; only the first call does anything.
    public Task InitializeAsync(CancellationToken ct = default)
        => _initTask ??= InitializeCoreAsync(ct);

    /// <summary>
    /// The result is cached in _initTask. If the first call happens while the session is locked,
    /// this instance never loads the policy: ShowSms stays true and no window is known.
    /// </summary>
    private async Task InitializeCoreAsync(CancellationToken ct)
    {
        // While the session is locked the policy isn't loaded.
        if (_unlocker?.SessionLocked != true)
            await LoadPolicyAsync(ct).ConfigureAwait(true);
    }

    private bool _staleOfferShown;

    public async Task RequestSmsAsync(CancellationToken ct = default)
    {
        // Only RestException is caught below; other exceptions propagate after finally clears
        // IsBusy.
        if (!CanRequestSms) return;
        IsBusy = true; ErrorMessage = "";
        try
        {
            // The returned challenge is sent with the next PIN-and-code authorization.
            _challenge = await _rest.GetChallengeAsync(_credentialId, "SMS", ct).ConfigureAwait(true);
            // Starts the 300 s cooldown, which disables CanRequestSms.
            SmsRequestedAt = _now();
            StatusMessage = Localizer.L("otp.status.smsSent");
        }
        catch (RestException ex) { ErrorMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    /// Whether the server refused a PIN-only authorization for lack of a second factor.
    private static bool IsSessionRefusal(RestException ex)
        => ex.Kind == RestException.RestErrorKind.Api
           && (string.Equals(ex.Code, "second_factor_required", StringComparison.OrdinalIgnoreCase)
               || (string.Equals(ex.Code, "invalid_request", StringComparison.OrdinalIgnoreCase)
                   && ex.Description?.Contains("OTP", StringComparison.OrdinalIgnoreCase) == true));

    public async Task ConfirmSignInAsync(CancellationToken ct = default)
    {
        if (!CanConfirmSignIn) return;

        // Linked to the caller's token so that either the caller or CancelConfirmSignIn can stop
        // the sign-in.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _stepUpCts = cts;
        var token = cts.Token;
        var stillNeeded = false;

        IsBusy = true;
        IsConfirmingSignIn = true;
        ErrorMessage = "";
        StatusMessage = Localizer.L("rest.sign.session.waiting");

        try
        {
            // The sign-in URL reaches the view through the OpenBrowser event. The returned code
            // and verifier are then checked with the server against the session's email.
            var result = await BrowserSignIn.RunAsync(_rest,
                url => OpenBrowser?.Invoke(url), ConfirmSignInTimeout, _sessionEmail, token).ConfigureAwait(true);

            // The browser sign-in was not confirmed for this session's account.
            if (!await _rest.ConfirmSignInAsync(result.Code, LoopbackOAuthListener.RedirectUri, result.CodeVerifier,
                    _sessionEmail, token).ConfigureAwait(true))
            {
                // Returns without reloading the policy; finally still clears the busy state.
                ErrorMessage = Localizer.L("rest.sign.session.otherUser");
                return;
            }

            // Reloads the policy to pick up the window the sign-in should have renewed.
            await LoadPolicyAsync(token).ConfigureAwait(true);

            // The refreshed policy still shows no fresh session window.
            if (ShowSms && !SessionFresh && !token.IsCancellationRequested)
            {
                // LoadPolicyAsync swallows its own errors, cancellation included, hence the token
                // check. Disabling the window makes later states and authorizations ignore it and
                // show the still-needed message instead.
                _sessionDisabled = true;
                stillNeeded = true;
            }
        }
        catch (Exception ex) when (ex is RestException or BrowserSignInException or LoopbackOAuthListener.ListenerException)
        {
            // Other exception types propagate after finally has reset the state.
            ErrorMessage = ex.Message;
        }
        catch (OperationCanceledException)
        {
            // Cancelled by the user or the caller; nothing to report.
        }
        finally
        {
            // Cleared before Dispose so CancelConfirmSignIn stops using this source; its
            // ObjectDisposedException catch covers the remaining race.
            _stepUpCts = null;
            StatusMessage = stillNeeded ? Localizer.L("rest.sign.session.stillNeeded") : "";
            IsConfirmingSignIn = false;
            IsBusy = false;
            // Runs after IsBusy is false, so CanConfirmSignIn is evaluated on the final state.
            RefreshSessionState();
            cts.Dispose();
        }
    }

    private CancellationTokenSource? _stepUpCts;

    public void CancelConfirmSignIn() { try { _stepUpCts?.Cancel(); } catch (ObjectDisposedException) { } }

    public void Back()
    {
        // Ignored while a request or sign-in is running.
        if (IsBusy) return;
        ErrorMessage = "";
        Otp = "";
        Step = RestSigningStep.Pin;
        // `SmsRequestedAt` is deliberately not reset, so the cooldown keeps running.
    }

    /// <summary>Cancelled by <see cref="Cancel"/>; stops an authorization in flight.</summary>
    private readonly CancellationTokenSource _cancelCts = new();

    /// <summary>
    /// Works even while busy: it cancels any browser sign-in and authorization, then marks the
    /// dialog cancelled and raises Completed.
    /// </summary>
    public void Cancel() { CancelConfirmSignIn(); _cancelCts.Cancel(); WasCancelled = true; Completed?.Invoke(this, EventArgs.Empty); }

    public void NotifyCooldownTick()
    {
        // The only place where cooldown and session freshness are raised as time passes, so the
        // view must call it periodically.
        RaiseMany(nameof(CooldownRemainingSeconds), nameof(CooldownText), nameof(ResendText), nameof(CanRequestSms));
        RefreshSessionState();
    }

    /// <summary>
    /// The PIN step's primary action. A Hello-protected session is unlocked first and the policy
    /// is loaded if the lock kept it back; then a PIN-only credential or a fresh session window
    /// signs with the PIN alone, and otherwise an SMS code is requested and the Code step shown.
    /// </summary>
    public async Task ContinueAsync(CancellationToken ct = default)
    {
        if (!CanContinue) return;
        ErrorMessage = "";
        if (_unlocker?.SessionLocked == true)
        {
            IsBusy = true;
            bool unlocked;
            try { unlocked = await _unlocker.UnlockSessionAsync(ct).ConfigureAwait(true); }
            finally { IsBusy = false; }
            if (!unlocked)
            {
                ErrorMessage = Localizer.L("rest.sign.helloFailed");
                return;
            }
        }
        if (!_policyLoaded)
        {
            IsBusy = true;
            try { await LoadPolicyAsync(ct).ConfigureAwait(true); }
            finally { IsBusy = false; }
        }

        if (!ShowSms || SessionFresh)
        {
            await AuthorizeAsync(ct).ConfigureAwait(true);
            return;
        }
        await RequestSmsAsync(ct).ConfigureAwait(true);
        if (SmsRequestedAt is not null) Step = RestSigningStep.Code;
    }

    public async Task AuthorizeAsync(CancellationToken ct = default)
    {
        if (!CanAuthorize) return;
        // Trimmed once and used for every check and for the authorize call.
        var otp = (Otp ?? "").Trim();
        // An empty code is allowed and means the PIN alone. Anything else must be exactly six
        // digits, e.g. "12345a" is rejected before any request.
        if (otp.Length > 0 && !(otp.Length == 6 && otp.All(char.IsDigit)))
        {
            ErrorMessage = Localizer.L("error.fault.invalidOtp");
            return;
        }

        // PIN alone on the PIN step of an SMS credential relies on the server's session window.
        var sessionAttempt = ShowSms && IsPinStep && otp.Length == 0;
        // Set in the catch, but acted on only after finally has cleared IsBusy, because
        // RequestSmsAsync returns at once while busy.
        var fallbackDue = false;
        Log($"authorize: {(sessionAttempt ? "PIN alone (session window)" : otp.Length == 0 ? "PIN alone" : "PIN + SMS code")}");

        IsBusy = true; ErrorMessage = "";
        // Linked to Cancel, so a cancelled dialog neither signs nor completes a second time.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct, _cancelCts.Token);
        try
        {
            var hash = Convert.ToBase64String(_hashBytes);
            // The signing algorithm is chosen from the digest OID.
            var signAlgo = RestService.RsaSignAlgo(_hashOid);

            // A session attempt sends no challenge, so the server decides from the PIN and its
            // session window alone.
            var sad = await _rest.AuthorizeAsync(_credentialId, new[] { hash }, _hashOid, Pin, otp,
                sessionAttempt ? null : _challenge, 1, cancel.Token).ConfigureAwait(true);
            var sigs = await _rest.SignHashAsync(_credentialId, sad, new[] { hash }, _hashOid, signAlgo, cancel.Token).ConfigureAwait(true);
            // The first returned signature is kept; an empty list is treated as an error.
            Signature = sigs.FirstOrDefault() ?? throw RestException.Parse("signatures/signHash (empty)");
            Log("signed");
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (RestException ex) when (sessionAttempt && !_sessionDisabled && IsSessionRefusal(ex))
        {
            // Disabling the window makes the exception filter match at most once per instance.
            _sessionDisabled = true;
            fallbackDue = true;
            Log($"PIN-alone refused, falling back to SMS: error={ex.Code} description={ex.Description}");
        }
        catch (RestException ex)
        {
            Log($"authorize/sign failed: kind={ex.Kind} error={ex.Code} description={ex.Description}");
            // Resets the whole flow. Clearing SmsRequestedAt also ends the cooldown, so a new code
            // can be requested at once.
            _challenge = null; Otp = ""; SmsRequestedAt = null;
            Step = RestSigningStep.Pin;
            // The invalid-PIN text is shown only when no code was sent; with a code, the server's
            // message is shown.
            ErrorMessage = otp.Length == 0 && string.Equals(ex.Code, "invalid_authentication_data", StringComparison.OrdinalIgnoreCase)
                ? Localizer.L("error.fault.invalidPin")
                : ex.Message;
        }
        catch (OperationCanceledException) when (_cancelCts.IsCancellationRequested) { }
        finally { IsBusy = false; }

        if (!fallbackDue) return;

        RefreshSessionState();
        await RequestSmsAsync(ct).ConfigureAwait(true);
        // SmsRequestedAt is still null when no code has ever been requested successfully, so the
        // step stays on PIN with the error shown.
        if (SmsRequestedAt is null) return;
        StatusMessage = Localizer.L("rest.sign.session.fallback");
        Step = RestSigningStep.Code;
    }
}
