/*
 * Drives the dialog that authorizes a remote signature over a precomputed hash with a PIN and a
 * one-time code. In the normal flow the user fills the PIN, either typed or unlocked through
 * IPinVault. RequestSmsAsync then has a code sent, and AuthorizeAsync signs the hash through
 * SoapService. If IPersistentOtpStore holds a still-valid remembered code when the dialog opens,
 * the SMS step is skipped and the PIN releases the stored code instead. CanRequestSms and
 * CanAuthorize are recomputed on each read from IsBusy, Pin, Otp, the cooldown clock and the mode
 * flag, so every setter those inputs pass through raises them. Completed fires on success or
 * Cancel, after which the host reads Signature or WasCancelled.
 */
using System.Globalization;

using DraleRio.Core.Ipc;
using DraleRio.Core.Security;

namespace DraleRio.Core.UI;

/// <summary>
/// The PIN + OTP dialog's state. Pure (no WPF): all network actions go through awaited methods that
/// the window calls from its button handlers; conditions (CanRequestSms, CanAuthorize) drive the
/// view's IsEnabled bindings.
/// </summary>
public sealed class OtpPinViewModel : ViewModelBase
{
    /// <summary>Seconds to wait after an accepted SMS request before another one can be made.</summary>
    public const int SmsCooldownSeconds = 60;

    /// <summary>The "quick sign" grant's length: after a successful authorization the user can
    /// opt to skip SMS+OTP for this many minutes, re-entering only the PIN.</summary>
    public const int PersistentOtpMinutes = 60;

    private readonly SoapService _soap;
    /// <summary>
    /// Every cooldown and expiry calculation reads this clock; the constructor defaults it to the
    /// current UTC time.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// The digest to sign, stored as given; its byte length also picks the algorithm name shown in
    /// DigestText.
    /// </summary>
    private readonly byte[] _hashBytes;
    private readonly string _hashOid;
    private readonly IPinVault? _pinVault;
    private readonly IPersistentOtpStore? _otpStore;
    private readonly IpcCallerInfo? _caller;

    public string Username { get; }
    public string Container { get; }

    /// <summary>The imported cloud certificate's subject, falling back to the login name.</summary>
    private readonly string _displayName;
    /// <summary>
    /// Falls back to Username when the display name is null, empty or whitespace.
    /// </summary>
    public string SigningAsText => Localizer.L("otp.signingAs", string.IsNullOrWhiteSpace(_displayName) ? Username : _displayName);

    public string CooldownText => Localizer.L("otp.cooldown", CooldownRemainingSeconds);

    /// <summary>
    /// The "Requested by" line on the authorization screen: the file name of the process that
    /// asked for this authorization, sanitized before display so control or bidi characters in it
    /// can't spoof the surrounding text.
    /// </summary>
    public string RequestorText
    {
        get
        {
            // A missing caller or process name yields null, and a name made only of stripped
            // characters yields an empty string; both select the unknown-requestor text.
            string? raw = SanitizeForDisplay(_caller?.ProcessName);
            return string.IsNullOrWhiteSpace(raw) ? Localizer.L("otp.requestor.unknown") : Localizer.L("otp.requestor", raw);
        }
    }

    /// <summary>Strips Unicode control and format/bidi characters (e.g. RTL/LTR override, zero-width
    /// joiners) from <paramref name="s"/> so it can't visually spoof its surrounding text.</summary>
    private static string? SanitizeForDisplay(string? s)
    {
        // Null and empty input are returned unchanged, leaving the caller's IsNullOrWhiteSpace
        // check to handle them.
        if (string.IsNullOrEmpty(s)) return s;
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char c in s)
        {
            // Categories are read per UTF-16 char. A surrogate pair is therefore seen as two
            // Surrogate-category halves and kept.
            var category = CharUnicodeInfo.GetUnicodeCategory(c);
            // Control and format (bidi/invisible) characters have no legitimate use in a process
            // file name and can be abused for display spoofing.
            if (category is UnicodeCategory.Control or UnicodeCategory.Format)
                continue;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Shows the whole digest as uppercase hex; for example, a 32-byte digest becomes 64 hex
    /// characters labelled SHA-256, and an unlisted 28-byte digest is labelled 224-bit.
    /// </summary>
    public string DigestText => Localizer.L("otp.digest", DigestAlgName, Convert.ToHexString(_hashBytes));

    /// <summary>The name of the digest algorithm, derived from the digest's byte length.</summary>
    private string DigestAlgName => _hashBytes.Length switch
    {
        20 => "SHA-1",
        32 => "SHA-256",
        48 => "SHA-384",
        64 => "SHA-512",
        _ => _hashBytes.Length * 8 + "-bit",
    };

    private string _pin = "";
    public string Pin
    {
        get => _pin;
        set
        {
            // Null is stored as an empty string, so Pin is never null for the whitespace checks
            // that gate both buttons.
            if (SetProperty(ref _pin, value ?? ""))
            {
                // Editing the PIN forfeits an unlocked Hello session.
                PinUnlocked = false;
                RaiseMany(nameof(CanRequestSms), nameof(CanAuthorize));
            }
        }
    }

    private string _otp = "";
    public string Otp
    {
        get => _otp;
        // Any change re-raises CanAuthorize, which needs exactly six digits; "12345" or "12a456"
        // keeps the button disabled.
        set { if (SetProperty(ref _otp, value ?? "")) Raise(nameof(CanAuthorize)); }
    }

    private string _statusMessage = "";
    /// <summary>Neutral progress text (e.g. "code sent to your phone").</summary>
    public string StatusMessage { get => _statusMessage; private set => SetProperty(ref _statusMessage, value); }

    private string _errorMessage = "";
    /// <summary>Error text, shown in red under the controls.</summary>
    public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        // Both action buttons depend on IsBusy, so toggling it refreshes their enabled state.
        private set { if (SetProperty(ref _isBusy, value)) RaiseMany(nameof(CanRequestSms), nameof(CanAuthorize)); }
    }

    private DateTimeOffset? _smsRequestedAt;
    /// <summary>When the last SMS request was accepted (null = never).</summary>
    public DateTimeOffset? SmsRequestedAt
    {
        get => _smsRequestedAt;
        private set
        {
            if (SetProperty(ref _smsRequestedAt, value))
            {
                // Setting the request time starts the cooldown and meets CanAuthorize's "code
                // requested" condition, so both are raised along with the countdown.
                RaiseMany(nameof(CanRequestSms), nameof(CanAuthorize), nameof(CooldownRemainingSeconds));
            }
        }
    }

    /// <summary>Seconds left in the SMS-resend cooldown (drives the "wait" hint's text and the
    /// button's IsEnabled). Recomputed from the clock on every access; a UI timer calls
    /// <see cref="NotifyCooldownTick"/> to refresh it.</summary>
    public int CooldownRemainingSeconds
    {
        get
        {
            // No accepted request yet means no cooldown.
            if (_smsRequestedAt is not { } at) return 0;
            // Worked example: 60 minus 12.3 elapsed seconds is 47.7, rounded up to 48. At 59.5
            // seconds it shows 1, and from 60 seconds on it is 0, so the button enables only after
            // a full minute.
            double remaining = SmsCooldownSeconds - (_now() - at).TotalSeconds;
            return remaining <= 0 ? 0 : (int)Math.Ceiling(remaining);
        }
    }

    /// <summary>IsEnabled for the SMS button: need a PIN, no request in flight, not using a persistent
    /// OTP code (a quick sign needs no SMS at all), and past the cooldown.</summary>
    public bool CanRequestSms =>
        !IsBusy && !UsingPersistentOtp && !string.IsNullOrWhiteSpace(Pin) && CooldownRemainingSeconds == 0;

    /// <summary>
    /// IsEnabled for the authorize button: need a PIN and not busy; then either a persistent OTP
    /// code, or a 6-digit code after at least one accepted <see cref="RequestSmsAsync"/> call.
    /// </summary>
    public bool CanAuthorize =>
        !IsBusy && !string.IsNullOrWhiteSpace(Pin) &&
        (UsingPersistentOtp
            || Otp.Length == 6 && Otp.All(char.IsDigit) && _smsRequestedAt is not null);

    /// <summary>Result: the signature, set after a successful SignHashBytes.</summary>
    public byte[]? Signature { get; private set; }

    /// <summary>True when the user answered Cancel (the window closes without a signature).</summary>
    public bool WasCancelled { get; private set; }

    /// <summary>Fires once Authorize or Cancel completes the dialog (success or cancel — the host
    /// then inspects <see cref="Signature"/> / <see cref="WasCancelled"/> and closes the window).</summary>
    public event EventHandler? Completed;

    public OtpPinViewModel(SoapService soap, string username, string container,
                           byte[] hashBytes, string hashOid, IPinVault? pinVault = null,
                           IPersistentOtpStore? otpStore = null, IpcCallerInfo? caller = null,
                           Func<DateTimeOffset>? now = null, string? displayName = null)
    {
        // Only soap, username, container, hashBytes and hashOid are required; the optional
        // services, clock and display name may be null.
        _soap = soap ?? throw new ArgumentNullException(nameof(soap));
        Username = username ?? throw new ArgumentNullException(nameof(username));
        Container = container ?? throw new ArgumentNullException(nameof(container));
        _hashBytes = hashBytes ?? throw new ArgumentNullException(nameof(hashBytes));
        _hashOid = hashOid ?? throw new ArgumentNullException(nameof(hashOid));
        _pinVault = pinVault;
        _otpStore = otpStore;
        _caller = caller;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _displayName = displayName;
        // The store is asked once, at construction, whether a remembered code for this container
        // is still valid now. A null expiry, or no store at all, leaves the dialog in SMS+OTP
        // mode.
        if (_otpStore?.Expiry(Container, _now()) is { } expiry)
        {
            // The backing fields are set directly, so no change notifications are raised during
            // construction.
            _persistentOtpExpiresAt = expiry;
            _usingPersistentOtp = true;
            // The remaining minutes come from the expiry just stored; an expiry 42.2 minutes away
            // shows 43.
            _statusMessage = Localizer.L("otp.status.quickSigning", PersistentOtpRemainingMinutes);
        }
    }

    /// <summary>
    /// If the certificate has a PIN saved with Windows Hello, decrypts it with one Hello prompt and
    /// fills it in. On a declined/failed prompt the PIN field stays empty for manual typing.
    /// </summary>
    public async Task UnlockWithHelloAsync(CancellationToken ct = default)
    {
        // Does nothing without a vault or once already unlocked; editing the PIN clears
        // PinUnlocked and allows another attempt.
        if (_pinVault is null || PinUnlocked) return;
        IsBusy = true;
        ErrorMessage = "";
        try
        {
            // ConfigureAwait(true) resumes on the caller's context, so the property notifications
            // that follow are raised there; the other awaits in these view models do the same.
            string? unlocked = await _pinVault.TryUnlockPinAsync(Container, ct).ConfigureAwait(true);
            if (string.IsNullOrEmpty(unlocked))
            {
                ErrorMessage = Localizer.L("otp.error.helloFailed");
                return;
            }
            // Setting Pin resets PinUnlocked through its setter, so the flag must be set after it.
            Pin = unlocked;
            PinUnlocked = true;
            StatusMessage = Localizer.L("otp.status.pinUnlocked");
        }
        finally { IsBusy = false; }
    }

    /// <summary>Requests an SMS code. Errors (wrong PIN, rate-limited, network) land in
    /// ErrorMessage; the cooldown clock starts only when the request is accepted.</summary>
    public async Task RequestSmsAsync(CancellationToken ct = default)
    {
        // Re-checks the button condition, so a call while busy, in quick-sign mode, without a PIN
        // or during the cooldown does nothing.
        if (!CanRequestSms) return;
        IsBusy = true;
        ErrorMessage = "";
        try
        {
            // A SoapException from this call skips the next two lines, so a refused request never
            // starts the cooldown.
            await _soap.RequestOtpCodeRawAsync(Username, Pin, SmsCooldownSeconds, ct).ConfigureAwait(true);
            SmsRequestedAt = _now();
            StatusMessage = Localizer.L("otp.status.smsSent");
        }
        catch (SoapException ex)
        {
            // Only SoapException is caught; any other exception propagates to the caller after
            // IsBusy is reset.
            ErrorMessage = ex.Message;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Signs the hash with the PIN and either the typed OTP or the stored persistent one; on success
    /// stores <see cref="Signature"/>, optionally marks the OTP persistent for later quick signs (see
    /// <see cref="RememberOtp"/>), and raises Completed. A refused persistent OTP is forgotten and the
    /// dialog drops back to SMS+OTP mode with the reason; other refusals stay on this screen.
    /// </summary>
    public async Task AuthorizeAsync(CancellationToken ct = default)
    {
        if (!CanAuthorize) return;
        string otp;
        if (UsingPersistentOtp)
        {
            // The stored code is only released with the right PIN while still valid.
            string? stored = _otpStore?.Unlock(Container, Pin, _now());
            // A null or empty result, including when there is no store, stops here without
            // contacting the server.
            if (string.IsNullOrEmpty(stored))
            {
                ErrorMessage = Localizer.L("otp.error.wrongPinOrExpired");
                return;
            }
            otp = stored;
        }
        else otp = Otp;
        // IsBusy is set only after the local check above, so that early return leaves the busy
        // state untouched.
        IsBusy = true;
        ErrorMessage = "";
        // Linked to Cancel, so a cancelled dialog neither signs nor completes a second time.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct, _cancelCts.Token);
        try
        {
            Signature = await _soap
                .SignHashRawAsync(Username, Pin, otp, _hashBytes, _hashOid, cancel.Token)
                .ConfigureAwait(true);
            // Only a fresh (non-quick) authorization can opt into persistence. Persisting the OTP is
            // best-effort: a SOAP refusal is ignored, the signature still succeeds. If the server
            // accepted, the OTP is remembered locally for the same lifetime.
            if (RememberOtp && !UsingPersistentOtp && _otpStore is not null)
            {
                try
                {
                    await _soap
                        .MarkOtpCodeAsPersistentRawAsync(Username, Pin, otp, PersistentOtpMinutes, cancel.Token)
                        .ConfigureAwait(true);
                    // The local record gets a 60-minute lifetime counted from when the server
                    // accepted the request.
                    DateTimeOffset expiry = _now() + TimeSpan.FromMinutes(PersistentOtpMinutes);
                    _otpStore.Save(Container, otp, Pin, expiry);
                }
                catch (SoapException) { /* quick sign unavailable; the signature stands */ }
            }
            // Completed fires only after the optional persistence step, so the host always sees
            // Signature already set.
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (SoapException ex)
        {
            // A stored OTP can have expired server-side: return to SMS+OTP mode with the reason.
            if (UsingPersistentOtp)
            {
                // The stored code is forgotten first, so a later dialog does not reopen in
                // quick-sign mode with the refused code.
                _otpStore?.Forget(Container);
                // No SMS was requested while in quick-sign mode, so after leaving it authorize
                // stays disabled until one is.
                ExitPersistentMode();
                ErrorMessage = Localizer.L("otp.error.quickExpired", ex.Message);
                return;
            }
            // In the normal flow the typed code and the cooldown are kept, so the user can correct
            // the code and retry.
            ErrorMessage = ex.Message;
        }
        catch (OperationCanceledException) when (_cancelCts.IsCancellationRequested) { }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Abandons a persistent OTP code and re-activates the normal SMS flow. No-op in the normal flow.
    /// Clears the stored OTP.
    /// </summary>
    public void RequestNewCode()
    {
        if (!UsingPersistentOtp) return;
        _otpStore?.Forget(Container);
        ExitPersistentMode();
    }

    private void ExitPersistentMode()
    {
        // Clears the quick-sign state and the typed code, so CanAuthorize now needs a requested
        // SMS and a fresh six-digit code.
        UsingPersistentOtp = false;
        _persistentOtpExpiresAt = null;
        Otp = "";
        StatusMessage = "";
    }

    /// <summary>Cancelled by <see cref="Cancel"/>; stops an authorization in flight.</summary>
    private readonly CancellationTokenSource _cancelCts = new();

    /// <summary>Answer Cancel: closes the dialog without a signature.</summary>
    public void Cancel()
    {
        _cancelCts.Cancel();
        // The flag is set before raising Completed so handlers already see WasCancelled true.
        WasCancelled = true;
        Completed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// True once the dialog has been answered — a signature arrived or Cancel was hit.
    /// Computed, so a ticker polling it never misses the state change.
    /// </summary>
    public bool IsCompleted => Signature is not null || WasCancelled;

    /// <summary>True when the certificate has a saved PIN (the checkbox and the prefill apply).</summary>
    public bool HasRememberedPin => _pinVault?.HasSavedPin(Container) ?? false;

    private bool _pinUnlocked;
    /// <summary>True after a successful Windows Hello unlock; reset when the PIN is edited.</summary>
    public bool PinUnlocked { get => _pinUnlocked; private set => SetProperty(ref _pinUnlocked, value); }

    private bool _rememberOtp;
    /// <summary>Whether the next sign should persist the OTP code (MarkOtpCodeAsPersistent) so later
    /// signs need no SMS.</summary>
    public bool RememberOtp { get => _rememberOtp; set => SetProperty(ref _rememberOtp, value); }

    private bool _usingPersistentOtp;
    private DateTimeOffset? _persistentOtpExpiresAt;
    /// <summary>True when the dialog was opened on a still-valid stored persistent OTP code: no SMS
    /// is needed and Sign in acts on the stored code. Drops to SMS+OTP mode if the server refuses
    /// the stored code.</summary>
    public bool UsingPersistentOtp { get => _usingPersistentOtp; private set { if (SetProperty(ref _usingPersistentOtp, value)) RaiseMany(nameof(CanRequestSms), nameof(CanAuthorize), nameof(PersistentOtpRemainingMinutes)); } }
    /// <summary>Whole minutes left on the persistent-OTP credential (0 = lapsed). Computed from the
    /// clock on every access.</summary>
    public int PersistentOtpRemainingMinutes
    {
        get
        {
            if (_persistentOtpExpiresAt is not { } expiry) return 0;
            // Rounded up and floored at zero: 30.5 minutes left shows 31, and a passed expiry
            // shows 0.
            return Math.Max(0, (int)Math.Ceiling((expiry - _now()).TotalMinutes));
        }
    }
    /// <summary>
    /// Nothing else refreshes the clock-derived countdowns as time passes, so the host's timer must
    /// call this periodically.
    /// </summary>
    public void NotifyCooldownTick() =>
        RaiseMany(nameof(CooldownRemainingSeconds), nameof(CooldownText), nameof(PersistentOtpRemainingMinutes),
                  nameof(CanRequestSms));
}
