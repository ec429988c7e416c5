/*
 * Stand-in for the signing provider: its in-memory state. At start it makes a CA and, for each
 * configured user, an RSA-2048 key and a certificate the CA issues. It keeps the authorization
 * codes, refresh tokens, second-factor session windows, SMS codes, signature activation data and
 * telemetry events, and issues and checks the HS256 tokens. Tests read the codes it sent here.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraleRio.StandIn;

/// <summary>The stand-in's settings (section "StandIn" of its appsettings.json).</summary>
public sealed class StandInOptions
{
    public string AppToken { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string TelemetryToken { get; set; } = "";
    public string TelemetryPath { get; set; } = "/telemetry";
    public int SessionWindowMinutes { get; set; } = 10;
    public int CodeMinutes { get; set; } = 5;
    public List<UserOptions> Users { get; set; } = new();
}

/// <summary>One configured user.</summary>
public sealed class UserOptions
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Pin { get; set; } = "";
    public string SoapUser { get; set; } = "";
}

/// <summary>A user with the key and certificate made for it at start.</summary>
public sealed class StandInUser(UserOptions options, RSA key, X509Certificate2 certificate)
{
    public UserOptions Options { get; } = options;
    public RSA Key { get; } = key;
    public X509Certificate2 Certificate { get; } = certificate;
    public string CredentialId { get; } = "cred-" + Guid.NewGuid().ToString("N")[..12];
}

/// <summary>Everything the stand-in remembers, in memory.</summary>
public sealed class StandInState
{
    public const int AccessTokenSeconds = 300;

    private readonly byte[] _tokenKey = RandomNumberGenerator.GetBytes(32);
    private readonly ConcurrentDictionary<string, AuthCode> _codes = new();
    private readonly ConcurrentDictionary<string, string> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _sessionWindows = new();
    private readonly ConcurrentDictionary<string, SmsCode> _challenges = new();
    private readonly ConcurrentDictionary<string, Sad> _sads = new();
    private readonly ConcurrentDictionary<string, SmsCode> _soapCodes = new();
    private readonly ConcurrentQueue<string> _sentCodes = new();

    public StandInOptions Options { get; }
    public X509Certificate2 Ca { get; }
    public IReadOnlyList<StandInUser> Users { get; }
    public ConcurrentQueue<JsonNode> TelemetryEvents { get; } = new();

    public StandInState(StandInOptions options)
    {
        Options = options;
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=DraleRio Stand-in CA, O=Stand-in", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        var now = DateTimeOffset.UtcNow;
        Ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));

        var users = new List<StandInUser>();
        foreach (var user in options.Users)
        {
            var key = RSA.Create(2048);
            var subject = new X500DistinguishedNameBuilder();
            subject.AddCountryOrRegion("RO");
            subject.AddCommonName(user.Name);
            subject.Add("2.5.4.5", "PNORO-" + user.SoapUser);
            var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, true));
            var cert = request.Create(Ca, now.AddDays(-1), now.AddYears(1), RandomNumberGenerator.GetBytes(12));
            users.Add(new StandInUser(user, key, cert));
        }
        Users = users;
    }

    public StandInUser? UserByEmail(string? email)
        => Users.FirstOrDefault(u => string.Equals(u.Options.Email, email, StringComparison.OrdinalIgnoreCase));

    public StandInUser? UserBySoapName(string? name) => Users.FirstOrDefault(u => u.Options.SoapUser == name);

    // ----- sign-in -----

    private sealed record AuthCode(StandInUser User, string Challenge, string RedirectUri, DateTimeOffset Expires);

    public string NewAuthorizationCode(StandInUser user, string challenge, string redirectUri)
    {
        var code = RandomToken();
        _codes[code] = new AuthCode(user, challenge, redirectUri, DateTimeOffset.UtcNow.AddMinutes(2));
        return code;
    }

    /// <summary>Takes an authorization code once; null unless the redirect URI and the PKCE verifier match.</summary>
    public StandInUser? RedeemAuthorizationCode(string code, string redirectUri, string verifier)
    {
        if (!_codes.TryRemove(code, out var entry) || entry.Expires < DateTimeOffset.UtcNow || entry.RedirectUri != redirectUri)
            return null;
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return challenge == entry.Challenge ? entry.User : null;
    }

    /// <summary>Takes a refresh token once (rotation); null when unknown or already used.</summary>
    public StandInUser? RedeemRefreshToken(string token)
        => _refreshTokens.TryRemove(token, out var email) ? UserByEmail(email) : null;

    /// <summary>The token response for a user, with a new refresh token.</summary>
    public JsonObject IssueTokens(StandInUser user)
    {
        var refresh = RandomToken();
        _refreshTokens[refresh] = user.Options.Email;
        return new JsonObject
        {
            ["access_token"] = Jwt(user, "access"),
            ["id_token"] = Jwt(user, "id"),
            ["refresh_token"] = refresh,
            ["token_type"] = "Bearer",
            ["expires_in"] = AccessTokenSeconds,
        };
    }

    private string Jwt(StandInUser user, string use)
    {
        var header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = "user-" + user.Options.SoapUser,
            email = user.Options.Email,
            use,
            iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            exp = DateTimeOffset.UtcNow.AddSeconds(AccessTokenSeconds).ToUnixTimeSeconds(),
            jti = Guid.NewGuid().ToString("N"),
        }));
        var signature = Base64Url(HMACSHA256.HashData(_tokenKey, Encoding.ASCII.GetBytes(header + "." + payload)));
        return header + "." + payload + "." + signature;
    }

    /// <summary>The user of a valid, unexpired access token; null otherwise.</summary>
    public StandInUser? UserOfAccessToken(string? token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }) return null;
        var expected = Base64Url(HMACSHA256.HashData(_tokenKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(parts[2])))
            return null;
        var payload = JsonNode.Parse(Convert.FromBase64String(Pad(parts[1].Replace('-', '+').Replace('_', '/'))))!;
        if ((string?)payload["use"] != "access" || (long)payload["exp"]! < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            return null;
        return UserByEmail((string?)payload["email"]);
    }

    // ----- second factor -----

    /// <summary>Opens the user's second-factor session window (after a completed browser sign-in).</summary>
    public void OpenSessionWindow(StandInUser user)
        => _sessionWindows[user.Options.Email] = DateTimeOffset.UtcNow.AddMinutes(Options.SessionWindowMinutes);

    /// <summary>Closes the user's session window.</summary>
    public void CloseSessionWindow(StandInUser user) => _sessionWindows.TryRemove(user.Options.Email, out _);

    /// <summary>The end of the user's open session window; null when it is closed.</summary>
    public DateTimeOffset? SessionWindow(StandInUser user)
        => _sessionWindows.TryGetValue(user.Options.Email, out var until) && until > DateTimeOffset.UtcNow ? until : null;

    private sealed record SmsCode(StandInUser User, string Code, DateTimeOffset Sent, DateTimeOffset Expires);

    /// <summary>The codes "sent by SMS", oldest first.</summary>
    public IReadOnlyCollection<string> SentCodes => _sentCodes;

    /// <summary>"Sends" a random 6-digit code: the SMS gateway's stand-in prints it on the console.</summary>
    private SmsCode SendSms(StandInUser user, TimeSpan lifetime)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        Console.WriteLine($"[SMS to {user.Options.Name} <{user.Options.Email}>] verification code: {code}");
        _sentCodes.Enqueue(code);
        var now = DateTimeOffset.UtcNow;
        return new SmsCode(user, code, now, now + lifetime);
    }

    /// <summary>Sends a code for a REST challenge and returns the challenge id.</summary>
    public string NewChallenge(StandInUser user)
    {
        var id = RandomToken();
        _challenges[id] = SendSms(user, TimeSpan.FromMinutes(Options.CodeMinutes));
        return id;
    }

    /// <summary>True when the code answers the user's challenge; a correct code is used up.</summary>
    public bool CheckChallenge(StandInUser user, string? challenge, string code)
    {
        if (challenge is null || !_challenges.TryGetValue(challenge, out var sent) || sent.User != user
            || sent.Expires < DateTimeOffset.UtcNow || sent.Code != code)
            return false;
        return _challenges.TryRemove(challenge, out _);
    }

    private sealed record Sad(StandInUser User, string[] Hashes, string HashOid, DateTimeOffset Expires);

    /// <summary>Signature activation data bound to the credential and the hashes.</summary>
    public string NewSad(StandInUser user, string[] hashes, string hashOid)
    {
        var sad = RandomToken();
        _sads[sad] = new Sad(user, hashes, hashOid, DateTimeOffset.UtcNow.AddMinutes(5));
        return sad;
    }

    /// <summary>Takes a SAD once; null unless it is unexpired and bound to these hashes.</summary>
    public bool RedeemSad(string sad, StandInUser user, string[] hashes, string hashOid)
        => _sads.TryRemove(sad, out var entry) && entry.User == user && entry.Expires > DateTimeOffset.UtcNow
           && entry.HashOid == hashOid && entry.Hashes.SequenceEqual(hashes);

    // ----- SOAP one-time codes -----

    /// <summary>Sends a code for the SOAP flow unless one was sent within the cooldown.</summary>
    public bool SendSoapCode(StandInUser user, int cooldownSeconds)
    {
        if (_soapCodes.TryGetValue(user.Options.SoapUser, out var last)
            && last.Sent.AddSeconds(cooldownSeconds) > DateTimeOffset.UtcNow)
            return false;
        _soapCodes[user.Options.SoapUser] = SendSms(user, TimeSpan.FromMinutes(Options.CodeMinutes));
        return true;
    }

    /// <summary>True while the code is the user's last one and valid (its own lifetime or a persistent one).</summary>
    public bool CheckSoapCode(StandInUser user, string otp)
        => _soapCodes.TryGetValue(user.Options.SoapUser, out var sent) && sent.Code == otp && sent.Expires > DateTimeOffset.UtcNow;

    /// <summary>Keeps the user's current code valid for the given minutes.</summary>
    public void MarkSoapCodePersistent(StandInUser user, int minutes)
    {
        if (_soapCodes.TryGetValue(user.Options.SoapUser, out var sent))
            _soapCodes[user.Options.SoapUser] = sent with { Expires = DateTimeOffset.UtcNow.AddMinutes(minutes) };
    }

    // ----- signing -----

    /// <summary>Signs a hash with the user's key, RSA PKCS#1 v1.5, for the hash algorithm's OID.</summary>
    public static byte[] SignHash(StandInUser user, byte[] hash, string hashOid)
        => user.Key.SignHash(hash, HashAlgorithmName.FromOid(hashOid), RSASignaturePadding.Pkcs1);

    private static string RandomToken() => Base64Url(RandomNumberGenerator.GetBytes(24));

    public static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    private static string Pad(string s) => s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
}
