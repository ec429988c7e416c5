/*
 * Shared helpers for the tests: serial execution (the Localizer's language and the loopback
 * sign-in port are process-wide), a scratch folder, self-signed certificates and an HTTP handler
 * that answers from a delegate and records what was sent.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DraleRio.Core.Rest;
using DraleRio.Core.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraleRio.Core.Tests;

/// <summary>A temporary folder removed when disposed.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("dralerio-test-").FullName;
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}

/// <summary>Certificates made for a test.</summary>
public static class TestCerts
{
    /// <summary>A self-signed RSA certificate with the given subject, valid from yesterday for the given days.</summary>
    public static X509Certificate2 SelfSigned(string subject, int days = 365)
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(days));
    }
}

/// <summary>An HTTP handler that answers every request from a delegate and keeps the requests and bodies.</summary>
public sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Sent { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        Sent.Add((request, body));
        return answer(request);
    }

    public static HttpResponseMessage Text(HttpStatusCode status, string body, string type = "text/xml")
        => new(status) { Content = new StringContent(body, System.Text.Encoding.UTF8, type) };
}

/// <summary>Preferences kept in memory.</summary>
public sealed class TestPrefs : IAppPreferences
{
    public CloseAction? CloseAction { get; set; }
    public AppLanguage? Language { get; set; }
    public string? AcceptedTermsVersion { get; set; }
    public string? RequiredUpdateVersion { get; set; }
}

/// <summary>A session store that holds nothing.</summary>
public sealed class EmptySessions : IRemoteSessionStore
{
    public RemoteSession? Load() => null;
    public void Save(RemoteSession session) { }
    public Task SaveAsync(RemoteSession session, SessionPersistence persistence, CancellationToken ct = default) => Task.CompletedTask;
    public void UpdateRefreshToken(string refreshToken) { }
}
