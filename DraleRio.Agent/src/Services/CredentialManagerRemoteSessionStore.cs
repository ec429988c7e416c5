/*
 * Holds at most one remote-sign session in memory and mirrors it into a credential entry of JSON
 * plus a companion certificate file. The persistence mode picks the stored form: Full writes the
 * refresh token as is, Hello writes it sealed under a Windows Hello key, and Off writes nothing.
 * State is loaded lazily under one lock on first access. A Hello entry loads locked, without its
 * token, until UnlockWithHelloAsync or UnlockWithKey opens the sealed value and keeps the key for
 * later re-seals. Saves, token updates and Clear rewrite or delete the stored form.
 */
using DraleRio.Core.Rest;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraleRio.Agent.Services;

/// <summary>Remote-sign session stored in Windows Credential Manager as a JSON credential blob.
/// The certificate is kept in a companion file; with <see cref="SessionPersistence.Hello"/> the
/// refresh token is sealed under a key derived through Windows Hello.</summary>
internal sealed class CredentialManagerRemoteSessionStore : IRemoteSessionStore
{
    /// <summary>
    /// A single fixed target, so every write replaces whatever session was stored before.
    /// </summary>
    private const string Target = "DraleRio:RemoteSession";
    // Scope of the Windows Hello derived key that seals the refresh token.
    internal const string HelloScope = "\u0001DraleRio.RemoteSession.v1";
    private const string HelloProtection = "hello"; // Dto.Protection value for the sealed form

    // All state below is read and written under the gate.
    private readonly object _gate = new();
    /// <summary>
    /// Set by EnsureLoaded and also directly by Save, SaveAsync and Clear, so the vault is never
    /// read back over state set in memory.
    /// </summary>
    private bool _loaded;
    private RemoteSession? _session;
    /// <summary>
    /// Only meaningful while _session is non-null; the Persistence property reports Off otherwise.
    /// </summary>
    private SessionPersistence _persistence = SessionPersistence.Off;

    /// <summary>True while a Hello-persisted session is saved but its refresh token is not yet
    /// unlocked in memory.</summary>
    public bool IsLocked { get { lock (_gate) { EnsureLoaded(); return _locked; } } }
    /// <summary>
    /// Set only by EnsureLoaded when a Hello entry has a sealed blob; cleared by any save, token
    /// update, clear or successful unlock.
    /// </summary>
    private bool _locked;
    /// <summary>
    /// The key the refresh token is sealed with; ForgetKey zeroes it before it is replaced or
    /// dropped.
    /// </summary>
    private byte[]? _helloKey;

    /// <summary>How the stored session is persisted (hybrid persistence).</summary>
    public SessionPersistence Persistence
    {
        get { lock (_gate) { EnsureLoaded(); return _session == null ? SessionPersistence.Off : _persistence; } }
    }

    public RemoteSession? Load()
    {
        lock (_gate) { EnsureLoaded(); return _session; }
    }

    /// <summary>Store a session and persist it with the current persistence.</summary>
    public void Save(RemoteSession session)
    {
        lock (_gate)
        {
            // Marking the store loaded first keeps a later EnsureLoaded from replacing this
            // session with the older stored one.
            _loaded = true;
            _locked = false;
            _session = session;
            // Uses whatever persistence is current; under Off, or under Hello with no held key,
            // Persist writes nothing and any earlier stored form is left as it is.
            Persist();
        }
    }

    /// <summary>Save with an explicit persistence (hybrid persistence). The Hello key derivation
    /// runs outside the store gate, so callers of <see cref="Load"/> are not blocked meanwhile.</summary>
    public async Task SaveAsync(RemoteSession session, SessionPersistence persistence, CancellationToken ct = default)
    {
        byte[]? helloKey = null;
        lock (_gate)
        {
            _loaded = true;
            _locked = false;
            _session = session;
            _persistence = SessionPersistence.Off; // nothing is persisted until the key is available
            // Hello keeps an already-held key; anything else clears a prior key immediately.
            if (persistence == SessionPersistence.Hello)
            {
                helloKey = _helloKey;
            }
            else
            {
                ForgetKey();
            }
            // The old stored form is removed before any prompt, so if key derivation throws or the
            // call is superseded, nothing from the previous session remains stored.
            DeleteTarget();
        }

        // Only Hello without a held key prompts; Full, Off and Hello with a held key go straight
        // to the second lock.
        if (persistence == SessionPersistence.Hello && helloKey == null)
        {
            // Asks for a key with forceRecreate set, unlike the unlock path, which passes false.
            helloKey = await WindowsHelloPinVault.DeriveScopedKeyAsync(HelloScope, forceRecreate: true, ct)
                .ConfigureAwait(true);
        }

        lock (_gate)
        {
            // When another Save, SaveAsync or Clear ran meanwhile, that call's state stands and
            // this call writes nothing; a rotated refresh token (UpdateRefreshToken) is this same
            // session and is persisted with it.
            if (_session is null || _session with { RefreshToken = session.RefreshToken } != session)
                return; // superseded while we awaited
            // Reference comparison: a reused held key is already _helloKey and must not be zeroed
            // by ForgetKey, so only a newly derived array replaces it.
            if (helloKey != null && helloKey != _helloKey)
            {
                ForgetKey();
                _helloKey = helloKey;
            }
            // Off leaves nothing stored here, because the target was deleted above and Persist has
            // no Off case.
            _persistence = persistence;
            Persist();
        }
    }

    public void UpdateRefreshToken(string refreshToken)
    {
        lock (_gate)
        {
            EnsureLoaded();
            // With no session loaded, the new token has nowhere to go and is dropped.
            if (_session == null) return;
            _session = _session with { RefreshToken = refreshToken };
            // A new token supersedes the sealed one, so the session counts as unlocked, and
            // Persist seals it again when a Hello key is held.
            _locked = false;
            Persist();
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Loaded stays true so the cleared state is not replaced by a later read of the vault.
            _loaded = true;
            _locked = false;
            _session = null;
            _persistence = SessionPersistence.Off;
            ForgetKey();
            DeleteTarget();
        }
    }

    /// <summary>Unlock the Hello-locked session: derive the scoped Hello key (one prompt) and open
    /// the sealed refresh token. When nothing is locked, returns whether a session is loaded;
    /// false when there is no sealed token, the ceremony fails, or the key can't open it.</summary>
    public async Task<bool> UnlockWithHelloAsync(CancellationToken ct = default)
    {
        byte[]? sealedBlob;
        lock (_gate)
        {
            EnsureLoaded();
            // Nothing to unlock: report whether a session is available.
            if (!_locked)
                return _session != null;
            // The sealed token comes from the vault, not memory, because a locked session holds no
            // token in memory.
            var s = ReadDto()?.Sealed;
            sealedBlob = s != null ? Convert.FromBase64String(s) : null;
        }
        if (sealedBlob == null) return false; // no sealed token stored
        byte[] key;
        try
        {
            // Asks for the existing scoped key rather than a new one; a key that can't open the
            // blob makes UnlockWithKey return false.
            key = await WindowsHelloPinVault.DeriveScopedKeyAsync(HelloScope, forceRecreate: false, ct)
                .ConfigureAwait(true);
        }
        catch (Exception) { return false; } // cancelled / no PIN / unsupported
        // Ownership of the key passes to UnlockWithKey, which either keeps it or zeroes it.
        return UnlockWithKey(key);
    }

    /// <summary>Open a locked session's refresh token with an already-derived Hello key. When nothing
    /// is locked, returns whether a session is loaded; false when there's no sealed token or the key
    /// can't open it. <paramref name="key"/> is kept on success and zeroed on every other path.</summary>
    public bool UnlockWithKey(byte[] key)
    {
        byte[]? sealedBlob;
        lock (_gate)
        {
            EnsureLoaded();
            if (!_locked)
            {
                CryptographicOperations.ZeroMemory(key); // `key` is owned by this call
                return _session != null;
            }
            var s = ReadDto()?.Sealed;
            sealedBlob = s != null ? Convert.FromBase64String(s) : null;
        }
        if (sealedBlob == null) { CryptographicOperations.ZeroMemory(key); return false; }
        byte[] token;
        try
        {
            // Unsealing runs outside the lock so readers aren't held up; the state is checked
            // again under the lock afterwards.
            token = WindowsHelloPinVault.Unseal(key, sealedBlob);
        }
        catch (Exception) { CryptographicOperations.ZeroMemory(key); return false; } // wrong user/key
        // The decoded bytes are zeroed once the string is built; the string itself is immutable
        // and can't be zeroed.
        var refreshToken = Encoding.UTF8.GetString(token);
        CryptographicOperations.ZeroMemory(token);
        lock (_gate)
        {
            // The state changed while unsealing (cleared, signed out or already unlocked).
            if (!_locked || _session == null)
            {
                CryptographicOperations.ZeroMemory(key);
                return _session != null;
            }
            // Zeroes any previously held key before the new one takes its place.
            ForgetKey();
            _helloKey = key; // keep the key: persistence stays Hello with a re-sealed token
            // Only memory changes here, because the stored sealed form already holds this same
            // token and needs no rewrite.
            _session = _session with { RefreshToken = refreshToken };
            _locked = false;
            return true;
        }
    }

    /// <summary>Loads the stored session on first use. Caller holds the gate.</summary>
    private void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        var dto = ReadDto();
        // An entry with no credential id, token or sealed blob counts as no session, so _session
        // stays null and Persistence reports Off.
        if (dto is null || (string.IsNullOrEmpty(dto.CredentialID) && string.IsNullOrEmpty(dto.RefreshToken)
                                                                   && string.IsNullOrEmpty(dto.Sealed))) return;
        if (dto.Protection == HelloProtection)
        {
            // The refresh token starts as null and appears only after an unlock.
            _session = new RemoteSession(dto.Email ?? "", dto.CredentialID ?? "", null, CertFrom(dto));
            _persistence = SessionPersistence.Hello;
            // A Hello entry saved with an empty token has no sealed blob, so it loads unlocked
            // with a null token.
            _locked = !string.IsNullOrEmpty(dto.Sealed); // token absent until unlocked
        }
        else
        {
            _session = new RemoteSession(dto.Email ?? "", dto.CredentialID ?? "", dto.RefreshToken, CertFrom(dto));
            _persistence = SessionPersistence.Full; // anything not Hello-protected is Full
        }
    }

    /// <summary>Caller holds the gate. Writes the current <see cref="_session"/> per its
    /// <see cref="_persistence"/>, sealing the refresh token under <see cref="_helloKey"/> when Hello.</summary>
    private void Persist()
    {
        var s = _session;
        if (s is null) return;
        // An empty token is stored as null, so empty and missing tokens read back the same way.
        var refreshToken = string.IsNullOrEmpty(s.RefreshToken) ? null : s.RefreshToken;
        switch (_persistence)
        {
            case SessionPersistence.Hello:
            {
                if (_helloKey is null) return; // no key to seal with
                string? sealedB64 = null;
                if (refreshToken is not null)
                {
                    var plaintext = Encoding.UTF8.GetBytes(refreshToken);
                    // The plaintext bytes are zeroed after sealing; only the base64 of the sealed
                    // output is written.
                    sealedB64 = Convert.ToBase64String(WindowsHelloPinVault.Seal(_helloKey, plaintext));
                    CryptographicOperations.ZeroMemory(plaintext);
                }
                // The certificate goes to the companion file; Certificate stays null in the JSON
                // and is left out by its JsonIgnore.
                WriteCertFile(s.CertificateDer);
                Write(new Dto { Email = s.Email, CredentialID = s.CredentialID,
                                Protection = HelloProtection, Sealed = sealedB64 });
                break;
            }
            case SessionPersistence.Full:
                WriteCertFile(s.CertificateDer);
                Write(new Dto { Email = s.Email, CredentialID = s.CredentialID,
                                RefreshToken = refreshToken });
                break;
        }
    }

    /// <summary>Zero and drop the scoping key. Caller holds the gate.</summary>
    private void ForgetKey()
    {
        if (_helloKey is not null) CryptographicOperations.ZeroMemory(_helloKey);
        _helloKey = null;
    }

    /// <summary>
    /// Prefers an inline base64 certificate in the blob; when there is none or it isn't valid
    /// base64, falls back to the companion file.
    /// </summary>
    private static byte[]? CertFrom(Dto dto)
    {
        try
        {
            if (!string.IsNullOrEmpty(dto.Certificate))
                return Convert.FromBase64String(dto.Certificate);
        }
        catch (FormatException) { }
        return ReadCertFile();
    }

    /// <summary>Companion certificate file under %LocalAppData%\DraleRio\session.</summary>
    internal static string CertFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DraleRio", "session", "certificate.der");

    private static byte[]? ReadCertFile()
    {
        try
        {
            var path = CertFilePath();
            if (!File.Exists(path)) return null;
            var bytes = File.ReadAllBytes(path);
            // An empty file counts as no certificate, which matches WriteCertFile deleting the
            // file instead of writing empty bytes.
            return bytes.Length == 0 ? null : bytes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static void WriteCertFile(byte[]? der)
    {
        try
        {
            var path = CertFilePath();
            // Null or empty DER deletes the companion file, so a previous session's certificate
            // isn't read back with this one.
            if (der == null || der.Length == 0) { DeleteCertFile(); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temp file and then moving it over the target keeps a partial write in
            // the .tmp file instead of the certificate path.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, der);
            File.Move(tmp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void DeleteCertFile()
    {
        try { File.Delete(CertFilePath()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static Dto? ReadDto()
    {
        // A missing, empty or unparsable entry all read as no stored session.
        if (!WindowsCredential.TryReadBytes(Target, out var bytes) || bytes == null || bytes.Length == 0) return null;
        try { return JsonSerializer.Deserialize<Dto>(bytes); }
        catch (JsonException) { return null; }
    }

    private static void Write(Dto dto) =>
        WindowsCredential.Write(Target, JsonSerializer.SerializeToUtf8Bytes(dto));

    private static void DeleteTarget()
    {
        try { WindowsCredential.Delete(Target); } catch { } // an absent credential is not fatal
        DeleteCertFile();
    }

    /// <summary>Credential-blob shape. <c>Protection</c>/<c>Sealed</c> are set only for the Hello
    /// form; <c>Certificate</c> is omitted from serialized output when null.</summary>
    private sealed class Dto
    {
        public string? Email { get; set; }
        public string? CredentialID { get; set; }
        public string? RefreshToken { get; set; }
        public string? Protection { get; set; }   // "hello" = refresh token sealed under the Hello scoped key
        public string? Sealed { get; set; }       // base64 sealed refresh token (Hello only)
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Certificate { get; set; } // inline-DER read path only; Persist writes the cert to the companion file
    }
}
