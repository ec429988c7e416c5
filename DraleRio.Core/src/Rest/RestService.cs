/*
 * Signs users in against an OpenID Connect token endpoint and calls a CSC-style signing API, both
 * through one shared HttpClient. Sign-in uses either the password grant in LoginAsync or MakePkce
 * and BuildAuthorizationUrl followed by ExchangeAuthorizationCodeAsync or ConfirmSignInAsync, and
 * each accepted token response is held in the in-memory token fields. Every API call goes through
 * PostJsonAsync, which gets a bearer token from AccessTokenAsync; that method refreshes the token
 * with the cached or stored refresh token when the cached access token is close to expiry. A
 * signature takes four steps: ListCredentialsAsync or CredentialInfoAsync, then GetChallengeAsync
 * for an SMS code, then AuthorizeAsync to trade PIN and code for a SAD, and last SignHashAsync
 * with that SAD over the same hashes. HTTP failures, unreadable JSON and timeouts all surface as
 * RestException.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraleRio.Core.Rest;

/// <summary>
/// OIDC + CSC-style remote signing client. Access token and refresh token are cached in memory only;
/// the consumer owns the persistent session store (only the rotated refresh token is written back).
/// </summary>
public sealed class RestService
{
    /// <summary>
    /// The constructor uses these values when apiBaseUrl, authUrl or clientId is null or empty.
    /// </summary>
    public const string DefaultApiBaseUrl = "https://api.signing-platform.example";
    public const string DefaultAuthUrl = "https://auth.signing-platform.example";
    public const string DefaultClientId = "YOUR_CLIENT_ID";

    /// <summary>
    /// Sent with the password grant, the refresh grant and the authorization URL. The
    /// authorization-code exchanges leave it out.
    /// </summary>
    private const string Scopes = "openid credential";
    /// <summary>
    /// A cached access token counts as expired once 45 seconds or less remain. For example,
    /// expires_in 300 lets AccessTokenAsync reuse the token for about 255 seconds.
    /// </summary>
    private static readonly TimeSpan ExpiryMargin = TimeSpan.FromSeconds(45);
    /// <summary>
    /// SendAsync enforces these per request with a linked cancellation source. The token endpoint
    /// gets 30 seconds and API calls get 60.
    /// </summary>
    private static readonly TimeSpan TokenTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ApiTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Shared by request serialization and every response deserialization. The DTO property names
    /// come from their JsonPropertyName attributes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly HttpClient _http;
    private readonly IRemoteSessionStore _sessionStore;
    private readonly Uri _baseUrl;
    private readonly Uri _authUrl;
    private readonly string _clientId;
    private readonly string _clientSecret;
    /// <summary>
    /// All expiry arithmetic reads the clock through this delegate, so the token cache and the
    /// expiry margin follow whatever clock the constructor was given.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// The token cache is set only by ApplyTokens and cleared only by ClearTokenCache.
    /// </summary>
    private string? _cachedAccessToken;
    /// <summary>
    /// Null whenever the last token response had no expires_in. A null expiry fails the reuse check
    /// in AccessTokenAsync, so every call then refreshes.
    /// </summary>
    private DateTimeOffset? _accessTokenExpiry;
    /// <summary>
    /// Takes precedence over the session store's refresh token in AccessTokenAsync. It is kept
    /// across responses that omit a new refresh token.
    /// </summary>
    private string? _cachedRefreshToken;

    // Cached by the last ListCredentialsAsync; reference-swapped, so readers never observe a torn list.
    private volatile IReadOnlyList<CredentialInfo> _lastCredentials = Array.Empty<CredentialInfo>();
    /// <summary>
    /// Empty until a ListCredentialsAsync call finishes. A code exchange or ClearTokenCache empties
    /// it again.
    /// </summary>
    public IReadOnlyList<CredentialInfo> CachedCredentials => _lastCredentials;

    /// <summary>
    /// http and sessionStore must not be null. A null clientSecret is treated as empty, and the
    /// client secret is then left out of every token form.
    /// </summary>
    public RestService(HttpClient http, IRemoteSessionStore sessionStore,
                       string? apiBaseUrl = null, string? authUrl = null, string? clientId = null,
                       string clientSecret = "", Func<DateTimeOffset>? now = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _sessionStore = sessionStore ?? throw new ArgumentNullException(nameof(sessionStore));
        // Endpoints are resolved relative to these Uris, so a base whose path does not end in '/'
        // has its last path segment replaced during resolution.
        _baseUrl = new Uri(string.IsNullOrEmpty(apiBaseUrl) ? DefaultApiBaseUrl : apiBaseUrl!);
        _authUrl = new Uri(string.IsNullOrEmpty(authUrl) ? DefaultAuthUrl : authUrl!);
        _clientId = string.IsNullOrEmpty(clientId) ? DefaultClientId : clientId!;
        // Fail CLOSED on a build where the secret was never injected: treat the sentinel as empty so we
        // never ship it as a real client_secret.
        _clientSecret = (clientSecret ?? "").StartsWith("REPLACE_ME", StringComparison.Ordinal) ? "" : (clientSecret ?? "");
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Both endpoints are rebuilt from _authUrl on each access with a relative path, so any path
    /// prefix on a base that ends in '/' is kept.
    /// </summary>
    private Uri TokenEndpoint => new(_authUrl, "realms/jallelin/protocol/openid-connect/token");
    private Uri AuthorizeEndpoint => new(_authUrl, "realms/jallelin/protocol/openid-connect/auth");

    // ----- OIDC -----

    /// <summary>
    /// Resource Owner Password grant. The token response is cached in memory; returns the refresh token.
    /// </summary>
    public async Task<string?> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        // The password grant sends the user's credentials directly. This method never writes the
        // session store; the caller decides what to do with the returned refresh token.
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["client_id"] = _clientId,
            ["scope"] = Scopes,
            ["username"] = email,
            ["password"] = password,
        };
        // With no secret configured, the request goes out as a public client identified only by
        // client_id.
        if (_clientSecret.Length > 0) form["client_secret"] = _clientSecret;
        // cache: true means later AccessTokenAsync calls reuse this access token until it comes
        // within 45 seconds of expiry.
        var token = await RequestTokenAsync(form, cache: true, ct).ConfigureAwait(false);
        return token.RefreshToken;
    }

    /// <summary>RFC 7636 PKCE: 32-byte random verifier + SHA-256 challenge (base64url, no padding).</summary>
    public static Pkce MakePkce()
    {
        // 32 random bytes become 44 base64 characters with one '=' of padding, so after trimming
        // the verifier is 43 characters.
        var verifier = Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        // Hashes the ASCII text of the verifier, not the raw random bytes. The 32-byte digest
        // likewise encodes to a 43-character challenge.
        var challenge = Base64UrlEncode(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));
        return new Pkce(verifier, challenge);
    }

    /// <summary>Authorization endpoint URL. loginHint is sent as login_hint when given.</summary>
    public Uri BuildAuthorizationUrl(string redirectUri, string state, string challenge,
                                     string? loginHint = null)
    {
        // The caller must keep the matching verifier and the state value, because
        // ExchangeAuthorizationCodeAsync or ConfirmSignInAsync needs the verifier later.
        var query = new Dictionary<string, string>
        {
            ["response_type"] = "code",
            ["client_id"] = _clientId,
            ["redirect_uri"] = redirectUri,
            ["scope"] = Scopes,
            ["state"] = state,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
        };
        // Left out entirely when null or empty, instead of being sent as an empty parameter.
        if (!string.IsNullOrEmpty(loginHint)) query["login_hint"] = loginHint!;
        // Each key and value is percent-escaped separately, and AuthorizeEndpoint carries no query
        // of its own, so appending '?' plus this string forms a valid URL.
        return new Uri($"{AuthorizeEndpoint}?{UrlEncode(query)}");
    }

    /// <summary>
    /// Consume a one-time authorization code (PKCE) at the token endpoint. The refresh token is kept in
    /// memory only; the caller persists it. Returns (email from the id_token, refresh token).
    /// </summary>
    public async Task<(string? Email, string? RefreshToken)> ExchangeAuthorizationCodeAsync(
        string code, string redirectUri, string codeVerifier, CancellationToken ct = default)
    {
        // Unlike the refresh grant, no scope is sent here. redirectUri and codeVerifier must match
        // the values used to build the authorization URL.
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = _clientId,
            ["code"] = code,
            ["redirect_uri"] = redirectUri,
            ["code_verifier"] = codeVerifier,
        };
        if (_clientSecret.Length > 0) form["client_secret"] = _clientSecret;
        // Caching unconditionally replaces whatever session tokens were held, with no identity
        // check. ConfirmSignInAsync is the variant that performs one.
        var token = await RequestTokenAsync(form, cache: true, ct).ConfigureAwait(false);
        // The new tokens may belong to another account, so the previous credential list is dropped
        // and CachedCredentials cannot serve it.
        _lastCredentials = Array.Empty<CredentialInfo>();
        // The email is null when the response has no id_token or when neither email nor
        // preferred_username is a string claim.
        var email = token.IdToken is { } id ? EmailFromIdToken(id) : null;
        return (email, token.RefreshToken);
    }

    /// <summary>
    /// Sign-in confirmation + account-identity check. When a session is already active, its user
    /// (JWT sub) must EQUAL the just-signed-in user's; on mismatch NOTHING is cached and false is
    /// returned. With no active session, falls back to an email comparison.
    /// Only on a match are tokens cached and the rotated refresh token persisted via the store.
    /// </summary>
    public async Task<bool> ConfirmSignInAsync(string code, string redirectUri,
                                               string codeVerifier, string? expectedEmail,
                                               CancellationToken ct = default)
    {
        // Stays null when there is no usable session. In that case the email comparison below
        // decides the match.
        string? currentSub = null;
        try
        {
            // This may itself refresh through the token endpoint and update the store before the
            // new code is used. Only RestException is swallowed; cancellation still propagates.
            var access = await AccessTokenAsync(ct).ConfigureAwait(false);
            currentSub = SubjectFromJwt(access);
        }
        catch (RestException)
        {
            /* no valid session → email comparison */
        }
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = _clientId,
            ["code"] = code,
            ["redirect_uri"] = redirectUri,
            ["code_verifier"] = codeVerifier,
        };
        if (_clientSecret.Length > 0) form["client_secret"] = _clientSecret;
        // cache: false keeps the current session's tokens untouched until the identity check
        // passes.
        var token = await RequestTokenAsync(form, cache: false, ct).ConfigureAwait(false);
        // The access token is tried first and the id_token second. An access token that is not a
        // JWT yields null here and falls through to the id_token.
        var newSub = SubjectFromJwt(token.AccessToken)
                     ?? (token.IdToken is { } id ? SubjectFromJwt(id) : null);
        var newEmail = token.IdToken is { } idt ? EmailFromIdToken(idt) : null;
        bool match;
        // The subject comparison applies only when both subjects are known. For example, an active
        // sub "u1" with a new sub "u1" matches, while "u1" against "u2" fails even when the emails
        // are equal.
        if (!string.IsNullOrEmpty(currentSub) && !string.IsNullOrEmpty(newSub))
            match = string.Equals(currentSub, newSub, StringComparison.Ordinal);
        else
            match = !string.IsNullOrEmpty(expectedEmail) && !string.IsNullOrEmpty(newEmail)
                    && string.Equals(expectedEmail, newEmail, StringComparison.OrdinalIgnoreCase);
        if (!match) return false;
        ApplyTokens(token);
        // The store is only updated, never created: without a loaded session the rotated refresh
        // token stays in memory only.
        if (!string.IsNullOrEmpty(token.RefreshToken) && _sessionStore.Load() != null)
            _sessionStore.UpdateRefreshToken(token.RefreshToken);
        return true;
    }
    public async Task<string> AccessTokenAsync(CancellationToken ct = default)
    {
        // Example: an expiry 60 seconds away exceeds the 45-second margin and the token is reused;
        // at 40 seconds away the method refreshes.
        if (_cachedAccessToken is { } tok && _accessTokenExpiry is { } exp
            && exp - _now() > ExpiryMargin)
            return tok;

        // The memory token wins over the stored one, so a rotated token returned earlier in this
        // process is used even if the store still holds an older value.
        var refresh = _cachedRefreshToken ?? _sessionStore.Load()?.RefreshToken;
        // Without any refresh token no request is made and the caller gets a session-expired
        // error.
        if (string.IsNullOrEmpty(refresh))
            throw RestException.SessionExpired();

        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = _clientId,
            ["refresh_token"] = refresh,
            ["scope"] = Scopes,
        };
        if (_clientSecret.Length > 0) form["client_secret"] = _clientSecret;

        TokenResponse token;
        try
        {
            // cache: true stores the new access token, expiry and any rotated refresh token before
            // the store is touched.
            token = await RequestTokenAsync(form, cache: true, ct).ConfigureAwait(false);
        }
        catch (RestException e) when (e.Kind == RestException.RestErrorKind.Api
                                       && string.Equals(e.Code, "invalid_grant", StringComparison.OrdinalIgnoreCase))
        {
            ClearTokenCache();
            throw RestException.SessionExpired();
        }

        // A rotated refresh token is written back only when the store already holds a session,
        // which matches ConfirmSignInAsync.
        if (!string.IsNullOrEmpty(token.RefreshToken) && _sessionStore.Load() != null)
            _sessionStore.UpdateRefreshToken(token.RefreshToken);
        return token.AccessToken;
    }

    /// <summary>Drop memory-only tokens (consumer's store untouched).</summary>
    public void ClearTokenCache()
    {
        // The session store is left untouched, so the next AccessTokenAsync can still refresh from
        // the stored refresh token.
        _cachedAccessToken = null;
        _accessTokenExpiry = null;
        _cachedRefreshToken = null;
        _lastCredentials = Array.Empty<CredentialInfo>();
    }

    private async Task<TokenResponse> RequestTokenAsync(
        Dictionary<string, string> form, bool cache, CancellationToken ct)
    {
        // The token endpoint takes form-encoded bodies, unlike the JSON bodies of the API calls.
        using var request = new HttpRequestMessage(HttpMethod.Post, TokenEndpoint)
        {
            Content = new FormUrlEncodedContent(form),
        };
        var (bytes, status) = await SendAsync(request, TokenTimeout, ct).ConfigureAwait(false);
        // Error bodies are decoded by DecodeError, so an OAuth error such as invalid_grant arrives
        // as an Api-kind exception carrying that code.
        if (status is < 200 or > 299)
            throw DecodeError(bytes, status);

        TokenResponse token;
        try
        {
            // A JSON body of literal null also counts as a parse failure. An empty body throws
            // JsonException and ends up as the same parse error.
            token = JsonSerializer.Deserialize<TokenResponse>(bytes, JsonOpts)
                    ?? throw RestException.Parse("token response");
        }
        catch (JsonException)
        {
            throw RestException.Parse("token response");
        }
        // ConfirmSignInAsync passes false so it can check identity first and then call ApplyTokens
        // itself.
        if (cache) ApplyTokens(token);
        return token;
    }

    private void ApplyTokens(TokenResponse token)
    {
        // A response without access_token stores the empty-string default from TokenResponse.
        _cachedAccessToken = token.AccessToken;
        // expires_in is in seconds from now. For example, 300 at time T gives an expiry of T + 300
        // s.
        _accessTokenExpiry = token.ExpiresIn is { } e ? _now().AddSeconds(e) : null;
        // A refresh response that does not rotate the token keeps the previous refresh token
        // instead of erasing it.
        if (!string.IsNullOrEmpty(token.RefreshToken)) _cachedRefreshToken = token.RefreshToken;
    }

    // ----- DSS/CSC API -----

    /// <summary>
    /// credentials/list. Walks all pages (pageToken/nextPageToken, capped) and keeps cloud credentials
    /// only. Certificate decoded from the leaf of the chain.
    /// </summary>
    public async Task<IReadOnlyList<CredentialInfo>> ListCredentialsAsync(CancellationToken ct = default)
    {
        // Matching credentials from all pages are collected here. The cache is swapped only after
        // the loop, so an exception on any page leaves the previous CachedCredentials in place.
        var result = new List<CredentialInfo>();
        string? token = null;
        var page = 0;
        // Bounds the loop to 50 requests even if the server keeps returning new page tokens.
        const int maxPages = 50;
        while (page < maxPages)
        {
            var body = new Dictionary<string, object?>();
            // The first request sends an empty JSON object; later ones carry only the page token.
            if (token != null) body["pageToken"] = token;
            var data = await PostJsonAsync("/v2/credentials/list", body, authorized: true, ct)
                .ConfigureAwait(false);
            CredentialsListResponse decoded;
            try
            {
                decoded = JsonSerializer.Deserialize<CredentialsListResponse>(data, JsonOpts)
                          ?? throw RestException.Parse("credentials/list");
            }
            catch (JsonException)
            {
                throw RestException.Parse("credentials/list");
            }

            // If at least one info entry carries a certificate, the whole page is mapped from its
            // infos without per-id calls. These entries carry no second-factor validity, so those
            // fields stay null.
            if (decoded.CredentialInfos is { } infos
                && infos.Any(i => i.Cert?.Certificates?.FirstOrDefault() != null))
            {
                // Info entries already carry certificates: map them directly, cloud only.
                result.AddRange(infos
                    .Select(info => new CredentialInfo(
                        info.CredentialID,
                        info.Cert?.Certificates is { } c ? LeafCertificateDer(c) : null,
                        info.Cert?.SubjectDN,
                        info.Auth?.Expression,
                        info.JalleLin?.MediumType,
                        null,
                        null))
                    .Where(c => c.IsCloud));
            }
            else
            {
                // Id-only list → credentials/info per id, cloud only.
                foreach (var id in decoded.CredentialIDs ?? decoded.CredentialInfos?.Select(i => i.CredentialID).ToList() ?? new List<string>())
                {
                    // One extra credentials/info round trip per id, made one after another. Any
                    // failure aborts the whole listing.
                    var info = await CredentialInfoAsync(id, ct).ConfigureAwait(false);
                    if (info.IsCloud) result.Add(info);
                }
            }

            var next = decoded.NextPageToken;
            // Stops on a missing token, and also on a token equal to the one just sent, so a
            // server that repeats its token cannot cause a loop.
            if (string.IsNullOrEmpty(next) || next == token) break;
            token = next;
            page++;
        }
        // Copied to an array so the published snapshot cannot change later.
        _lastCredentials = result.ToArray();
        return result;
    }

    /// <summary>
    /// credentials/info with certificates=chain, certInfo/authInfo=true.
    /// </summary>
    public async Task<CredentialInfo> CredentialInfoAsync(string credentialId,
                                                          CancellationToken ct = default)
    {
        // Asks for the full chain so LeafCertificateDer can pick the end-entity certificate out of
        // it.
        var body = new Dictionary<string, object?>
        {
            ["credentialID"] = credentialId,
            ["certificates"] = "chain",
            ["certInfo"] = true,
            ["authInfo"] = true,
        };
        var data = await PostJsonAsync("/v2/credentials/info", body, authorized: true, ct)
            .ConfigureAwait(false);
        CredentialInfoResponse resp;
        try
        {
            resp = JsonSerializer.Deserialize<CredentialInfoResponse>(data, JsonOpts)
                   ?? throw RestException.Parse("credentials/info");
        }
        catch (JsonException)
        {
            throw RestException.Parse("credentials/info");
        }

        // The returned record always takes the caller's credentialId, because this response has no
        // credentialID field.
        var certDer = resp.Cert?.Certificates is { } chain ? LeafCertificateDer(chain) : null;
        // The raw text is returned next to the parsed value, so callers still see a validUntil
        // string that could not be parsed.
        var raw = resp.SessionSecondFactor?.ValidUntil;
        var parsed = ParseValidUntil(raw);
        return new CredentialInfo(
            credentialId,
            certDer,
            resp.Cert?.SubjectDN,
            resp.Auth?.Expression,
            resp.JalleLin?.MediumType,
            parsed,
            raw);
    }

    private static DateTimeOffset? ParseValidUntil(string? s)
    {
        // Blank input and unparsable text both yield null rather than an error.
        if (string.IsNullOrWhiteSpace(s)) return null;
        // A timestamp without an offset is read as UTC, and one with an offset is converted to
        // UTC.
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                                       DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                                       out var v)
            ? v
            : null;
    }

    /// <summary>Request a challenge (authObjectID, "SMS" by default).</summary>
    public async Task<string?> GetChallengeAsync(string credentialId, string authObjectId = "SMS",
                                                 CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["credentialID"] = credentialId,
            ["authObjectID"] = authObjectId,
        };
        var data = await PostJsonAsync("/v2/credentials/getChallenge", body, authorized: true, ct)
            .ConfigureAwait(false);
        // 204 → empty.
        if (data.Length == 0) return null;
        try
        {
            // Unlike the other calls, an unreadable body or a missing challenge field yields null
            // instead of throwing.
            var resp = JsonSerializer.Deserialize<ChallengeResponse>(data, JsonOpts);
            return resp?.Challenge;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// credentials/authorize. authData order is FIXED: PIN then SMS (if any). A response without SAD
    /// is a parse error. PIN and OTP live in caller memory only.
    /// </summary>
    public async Task<string> AuthorizeAsync(string credentialId, IReadOnlyList<string> hashesBase64,
                                             string hashAlgorithmOid, string pin, string? otp,
                                             string challenge, int numSignatures = 1,
                                             CancellationToken ct = default)
    {
        // PIN is always the first entry, so the order of authData never depends on which factors
        // are supplied.
        var authData = new List<Dictionary<string, string>>
        {
            new() { ["id"] = "PIN", ["value"] = pin },
        };
        // The SMS entry is added only for a non-empty OTP. With no OTP, only the PIN is sent.
        if (!string.IsNullOrEmpty(otp))
            authData.Add(new Dictionary<string, string> { ["id"] = "SMS", ["value"] = otp! });

        var body = new Dictionary<string, object?>
        {
            ["credentialID"] = credentialId,
            ["numSignatures"] = numSignatures,
            ["hashes"] = hashesBase64,
            ["hashAlgorithmOID"] = hashAlgorithmOid,
            ["challenge"] = challenge ?? "",
            ["authData"] = authData,
        };
        var data = await PostJsonAsync("/v2/credentials/authorize", body, authorized: true, ct)
            .ConfigureAwait(false);
        try
        {
            var resp = JsonSerializer.Deserialize<AuthorizeResponse>(data, JsonOpts);
            var sad = resp?.SAD;
            // This RestException is not caught by the JsonException handler below, so it reaches
            // the caller as is.
            if (string.IsNullOrEmpty(sad)) throw RestException.Parse("credentials/authorize");
            return sad!;
        }
        catch (JsonException)
        {
            throw RestException.Parse("credentials/authorize");
        }
    }

    /// <summary>
    /// signatures/signHash. Returns the raw signatures in hash order.
    /// </summary>
    public async Task<IReadOnlyList<byte[]>> SignHashAsync(string credentialId, string sad,
                                                           IReadOnlyList<string> hashesBase64,
                                                           string hashAlgorithmOid,
                                                           string signAlgo,
                                                           CancellationToken ct = default)
    {
        // The SAD from AuthorizeAsync has to be sent along with the hashes and hash algorithm used
        // to obtain it.
        var body = new Dictionary<string, object?>
        {
            ["credentialID"] = credentialId,
            ["SAD"] = sad,
            ["hashes"] = hashesBase64,
            ["hashAlgorithmOID"] = hashAlgorithmOid,
            ["signAlgo"] = signAlgo,
            ["operationMode"] = "S",
        };
        var data = await PostJsonAsync("/v2/signatures/signHash", body, authorized: true, ct)
            .ConfigureAwait(false);
        try
        {
            var resp = JsonSerializer.Deserialize<SignHashResponse>(data, JsonOpts)
                       ?? throw RestException.Parse("signatures/signHash");
            var sigs = resp.Signatures;
            // A missing or empty signatures list is a parse error. The count is not compared with
            // the number of hashes.
            if (sigs is not { Count: > 0 })
                throw RestException.Parse("signatures/signHash (empty)");
            // ToList runs the decoding right here, so a bad base64 signature raises the parse
            // error before this method returns and not later during enumeration.
            return sigs!.Select(b64 =>
            {
                var clean = StripWhitespace(b64);
                try
                {
                    return Convert.FromBase64String(clean);
                }
                catch (FormatException)
                {
                    throw RestException.Parse("signature base64");
                }
            }).ToList();
        }
        catch (JsonException)
        {
            throw RestException.Parse("signatures/signHash");
        }
    }

    /// <summary>
    /// Builds the JSON body, attaches the bearer token and sends the request. The token is fetched
    /// before sending, so a session-expired error means no API request was made.
    /// </summary>
    private async Task<byte[]> PostJsonAsync(
        string path, Dictionary<string, object?> body, bool authorized, CancellationToken ct)
    {
        // Trimming the leading '/' keeps the path relative. An absolute "/v2/..." would discard
        // any path prefix in _baseUrl.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, path.TrimStart('/')));
        request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOpts), Encoding.UTF8, "application/json");
        if (authorized)
        {
            var at = await AccessTokenAsync(ct).ConfigureAwait(false);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", at);
        }
        var (data, status) = await SendAsync(request, ApiTimeout, ct).ConfigureAwait(false);
        // Maps 204 No Content to an empty array. GetChallengeAsync relies on this, while the other
        // callers end up with a parse error.
        if (status == 204) return Array.Empty<byte>();
        if (status is < 200 or > 299) throw DecodeError(data, status);
        return data;
    }

    private async Task<(byte[] Bytes, int Status)> SendAsync(
        HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            // One linked source covers both sending and reading the body, so the timeout bounds
            // the whole exchange.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            linked.CancelAfter(timeout);
            using var response = await _http.SendAsync(request, linked.Token).ConfigureAwait(false);
            // Reading the body is also subject to the timeout and to the caller's cancellation.
            var bytes = await response.Content.ReadAsByteArrayAsync(linked.Token).ConfigureAwait(false);
            return (bytes, (int)response.StatusCode);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw RestException.Network(new TimeoutException("Request timed out"));
        }
        catch (OperationCanceledException)
        {
            // Cancellation requested by the caller is rethrown unchanged rather than wrapped.
            throw;
        }
        catch (HttpRequestException e)
        {
            throw RestException.Network(e);
        }
    }

    /// <summary>
    /// Reads the OAuth-style error/error_description shape. Only a non-empty error code produces an
    /// Api-kind exception; empty or non-JSON bodies become a status-only Http error.
    /// </summary>
    private static RestException DecodeError(byte[] data, int status)
    {
        try
        {
            var err = JsonSerializer.Deserialize<ApiErrorEnvelope>(data, JsonOpts);
            if (err?.Error is { Length: > 0 } code)
                return RestException.Api(code, err.ErrorDescription, status);
        }
        catch (JsonException)
        {
            // fall through to status-only error
        }
        return RestException.Http(status);
    }

    // ----- Helpers -----

    /// <summary>
    /// RSA signature algorithm OID for a hash OID: SHA-384 and SHA-512 map to their RSA variants,
    /// anything else falls back to SHA-256 with RSA.
    /// </summary>
    public static string RsaSignAlgo(string hashOid) => hashOid switch
    {
        "2.16.840.1.101.3.4.2.2" => "1.2.840.113549.1.1.12", // SHA-384
        "2.16.840.1.101.3.4.2.3" => "1.2.840.113549.1.1.13", // SHA-512
        _ => "1.2.840.113549.1.1.11",                        // SHA-256
    };

    /// <summary>Factor identifiers of an auth expression; AND/OR/XOR/NOT dropped.</summary>
    public static ISet<string> AuthFactors(string expression)
    {
        // Matching happens after upper-casing, so lowercase operators such as "and" are dropped as
        // well.
        var operators = new HashSet<string> { "AND", "OR", "XOR", "NOT" };
        // Example: "PIN AND (sms OR Otp)" gives the set {PIN, SMS, OTP}. Only space, tab, CR and
        // LF separate tokens.
        return expression
            .Replace('(', ' ')
            .Replace(')', ' ')
            .Split(' ', '\t', '\n', '\r')
            .Where(t => t.Length > 0)
            .Select(t => t.ToUpperInvariant())
            .Where(t => !operators.Contains(t))
            .ToHashSet();
    }

    /// <summary>Tolerant standard-base64 DER decode: whitespace and PEM armor stripped.</summary>
    internal static byte[]? DecodeCertificate(string s)
    {
        // PEM markers are removed before the whitespace, so armored, wrapped text and bare base64
        // decode the same way.
        var clean = StripWhitespace(s
            .Replace("-----BEGIN CERTIFICATE-----", "", StringComparison.Ordinal)
            .Replace("-----END CERTIFICATE-----", "", StringComparison.Ordinal));
        // Empty input after stripping and invalid base64 both return null, and the caller drops
        // such entries.
        if (clean.Length == 0) return null;
        try
        { return Convert.FromBase64String(clean); }
        catch (FormatException)
        { return null; }
    }

    /// <summary>
    /// Picks the leaf of a certificate chain: the certificate whose subject no other chain entry names
    /// as issuer. A single certificate is returned as-is; an empty chain yields null; a failed parse
    /// or no identifiable leaf falls back to the first entry.
    /// </summary>
    internal static byte[]? LeafCertificateDer(IReadOnlyList<string> chain)
    {
        // Chain entries that do not decode are dropped silently, so the indexes below refer to the
        // decoded entries only.
        var der = chain
            .Select(DecodeCertificate)
            .Where(d => d != null)
            .Select(d => d!)
            .ToList();
        // An empty decoded chain gives null and a single entry is returned without parsing.
        if (der.Count <= 1) return der.FirstOrDefault();

        List<X509Certificate2> certs;
        try
        {
            // If any entry is not a parseable certificate, the first decoded entry is returned.
            certs = der.Select(d => new X509Certificate2(d)).ToList();
        }
        catch (CryptographicException)
        {
            return der[0];
        }
        if (certs.Count != der.Count) return der[0];

        try
        {
            // Names are compared as raw DER bytes. Example: for the chain [root, leaf], the root's
            // subject is the leaf's issuer, so the root is skipped. No entry names the leaf as
            // issuer, so the leaf is returned; a self-issued root does not count because j equals
            // i.
            var issuers = certs.Select(c => c.IssuerName.RawData).ToList();
            for (var i = 0; i < certs.Count; i++)
            {
                var subject = certs[i].SubjectName.RawData;
                var isIssuerOfOthers = false;
                for (var j = 0; j < issuers.Count; j++)
                    if (j != i && issuers[j].AsSpan().SequenceEqual(subject))
                    { isIssuerOfOthers = true; break; }
                if (!isIssuerOfOthers) return der[i];
            }
            // Reached only when every certificate issues another entry, and then the first entry
            // is returned.
            return der[0];
        }
        finally
        {
            // All parsed certificates are disposed on every return path; only the DER byte arrays
            // leave the method.
            foreach (var c in certs) c.Dispose();
        }
    }

    // ----- Base64url (RFC 4648 §5) -----

    public static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');

    /// <summary>
    /// Restores the standard alphabet and padding. A length remainder of 2 or 3 gets "==" or "=",
    /// while a remainder of 1 is not valid base64 and yields null.
    /// </summary>
    public static byte[]? Base64UrlDecode(string s)
    {
        var padded = s.Replace('-', '+').Replace('_', '/');
        var rem = padded.Length % 4;
        if (rem == 2) padded += "==";
        else if (rem == 3) padded += "=";
        try
        { return Convert.FromBase64String(padded); }
        catch (FormatException)
        { return null; }
    }

    /// <summary>Best-effort email claim from an id_token JWT; null when absent/unparsable.</summary>
    internal static string? EmailFromIdToken(string idToken) =>
        JwtClaim(idToken, "email") ?? JwtClaim(idToken, "preferred_username");

    /// <summary>The user key (JWT sub) from a JWT payload (access or id token); null when
    /// unparsable — best-effort like EmailFromIdToken.</summary>
    internal static string? SubjectFromJwt(string jwt) => JwtClaim(jwt, "sub");

    /// <summary>
    /// Decodes only the payload segment of the token and reads one top-level claim. Non-string
    /// claims, missing claims and malformed tokens all return null.
    /// </summary>
    private static string? JwtClaim(string jwt, string name)
    {
        var parts = jwt.Split('.');
        if (parts.Length < 2) return null;
        var payload = Base64UrlDecode(parts[1]);
        if (payload == null) return null;
        try
        {
            using var doc = JsonDocument.Parse(payload);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(name, out var e)
                && e.ValueKind == JsonValueKind.String)
                return e.GetString();
        }
        catch (JsonException)
        {
            // best-effort only
        }
        return null;
    }

    /// <summary>
    /// char.IsWhiteSpace also removes Unicode spaces, not only the ASCII characters that
    /// AuthFactors splits on.
    /// </summary>
    private static string StripWhitespace(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            if (!char.IsWhiteSpace(c)) sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// EscapeDataString encodes spaces as %20, so the scope parameter goes out as
    /// "openid%20credential".
    /// </summary>
    private static string UrlEncode(Dictionary<string, string> p) =>
        string.Join("&", p.Select(kv =>
            Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));

    /// <summary>
    /// The verifier is kept by the caller for the code exchange; only the challenge goes into the
    /// authorization URL.
    /// </summary>
    public readonly record struct Pkce(string Verifier, string Challenge);

    /// <summary>
    /// Built both from list entries and from credentials/info. Only the info path fills the two
    /// second-factor fields.
    /// </summary>
    public sealed record CredentialInfo(
        string CredentialID,
        byte[]? CertificateDer,
        string? SubjectDN,
        string? AuthExpression,
        string? MediumType = null,
        DateTimeOffset? SessionSecondFactorValidUntil = null,
        string? SessionSecondFactorValidUntilRaw = null)
    {
        /// <summary>No medium type, or "CLOUD" = remote HSM.</summary>
        public bool IsCloud =>
            string.IsNullOrEmpty(MediumType)
            || string.Equals(MediumType, "CLOUD", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A missing expression is treated as needing SMS. "PIN AND SMS" gives true and "PIN" alone
        /// gives false.
        /// </summary>
        public bool UsesSMS => AuthExpression == null || AuthFactors(AuthExpression).Contains("SMS");
    }

    /// <summary>Snake-cased (expires_in, refresh_token, id_token, access_token).</summary>
    private sealed class TokenResponse
    {
        /// <summary>
        /// A missing access_token deserializes to the empty string rather than null.
        /// </summary>
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = "";

        /// <summary>
        /// In seconds. When it is absent, ApplyTokens stores no expiry and the access token is
        /// never reused.
        /// </summary>
        [JsonPropertyName("expires_in")]
        public int? ExpiresIn { get; set; }

        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }

        [JsonPropertyName("id_token")]
        public string? IdToken { get; set; }
    }

    /// <summary>
    /// Servers may answer with either ids or full infos. ListCredentialsAsync prefers infos that
    /// carry certificates, then credentialIDs, then the ids inside infos.
    /// </summary>
    private sealed class CredentialsListResponse
    {
        [JsonPropertyName("credentialIDs")]
        public List<string>? CredentialIDs { get; set; }

        [JsonPropertyName("credentialInfos")]
        public List<Info>? CredentialInfos { get; set; }

        [JsonPropertyName("nextPageToken")]
        public string? NextPageToken { get; set; }
    }

    private sealed class Info
    {
        [JsonPropertyName("credentialID")]
        public string CredentialID { get; set; } = "";

        [JsonPropertyName("cert")]
        public Cert? Cert { get; set; }

        [JsonPropertyName("auth")]
        public Auth? Auth { get; set; }

        /// <summary>
        /// Vendor extension object that supplies the medium type checked by CredentialInfo.IsCloud.
        /// </summary>
        [JsonPropertyName("jallelin")]
        public JalleLinExt? JalleLin { get; set; }
    }

    private sealed class JalleLinExt
    {
        /// <summary>Signing medium: "CLOUD" = remote HSM.</summary>
        [JsonPropertyName("mediumType")]
        public string? MediumType { get; set; }

        [JsonPropertyName("pinSetupPending")]
        public bool? PinSetupPending { get; set; }
    }

    private sealed class Cert
    {
        /// <summary>
        /// Entries may be bare base64 or PEM text. DecodeCertificate accepts both.
        /// </summary>
        [JsonPropertyName("certificates")]
        public List<string>? Certificates { get; set; }

        [JsonPropertyName("subjectDN")]
        public string? SubjectDN { get; set; }

        [JsonPropertyName("status")]
        public string? Status { get; set; }
    }

    private sealed class Auth
    {
        [JsonPropertyName("mode")]
        public string? Mode { get; set; }

        [JsonPropertyName("expression")]
        public string? Expression { get; set; }
    }

    private sealed class CredentialInfoResponse
    {
        [JsonPropertyName("cert")]
        public Cert? Cert { get; set; }

        [JsonPropertyName("auth")]
        public Auth? Auth { get; set; }

        [JsonPropertyName("jallelin")]
        public JalleLinExt? JalleLin { get; set; }

        /// <summary>
        /// Its validUntil is returned both raw and parsed by CredentialInfoAsync.
        /// </summary>
        [JsonPropertyName("sessionSecondFactor")]
        public SessionSecondFactorDto? SessionSecondFactor { get; set; }
    }

    private sealed class SessionSecondFactorDto
    {
        [JsonPropertyName("validUntil")]
        public string? ValidUntil { get; set; }
    }

    private sealed class ChallengeResponse
    {
        [JsonPropertyName("challenge")]
        public string? Challenge { get; set; }
    }

    private sealed class AuthorizeResponse
    {
        /// <summary>
        /// The property name matching is case-sensitive, so only an upper-case "SAD" key is read.
        /// </summary>
        [JsonPropertyName("SAD")]
        public string? SAD { get; set; }

        [JsonPropertyName("expiresIn")]
        public int? ExpiresIn { get; set; }
    }

    private sealed class SignHashResponse
    {
        /// <summary>
        /// Each entry is base64 and may contain whitespace. SignHashAsync strips it before
        /// decoding.
        /// </summary>
        [JsonPropertyName("signatures")]
        public List<string>? Signatures { get; set; }

        [JsonPropertyName("responseID")]
        public string? ResponseID { get; set; }
    }

    /// <summary>
    /// Shared by the token endpoint and the API. Its error code drives the invalid_grant check in
    /// AccessTokenAsync.
    /// </summary>
    private sealed class ApiErrorEnvelope
    {
        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("error_description")]
        public string? ErrorDescription { get; set; }
    }
}
