/*
 * The library's example: signs the SHA-256 of a file with a cloud certificate, using the core as
 * the agent does. RestCertImportViewModel signs in through the browser and imports the account's
 * certificate into a CertificateStore; RestSigningViewModel then signs with the PIN and, when the
 * server asks for it, the SMS code, both typed at the prompts. The session store is the example's
 * own, in memory, as a library's caller hands one in.
 *
 *   dotnet run --project examples/SignFile -- <file> [server-url] [client-id]
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DraleRio.Core;
using DraleRio.Core.Rest;
using DraleRio.Core.UI;

namespace DraleRio.Examples.SignFile;

/// <summary>The example's session store: the signed-in session, kept in this process only.</summary>
internal sealed class InMemorySessionStore : IRemoteSessionStore
{
    private RemoteSession? _session;

    public RemoteSession? Load() => _session;

    public void Save(RemoteSession session) => _session = session;

    public Task SaveAsync(RemoteSession session, SessionPersistence persistence, CancellationToken ct = default)
    {
        _session = session;
        return Task.CompletedTask;
    }

    public void UpdateRefreshToken(string refreshToken)
    {
        if (_session is not null) _session = _session with { RefreshToken = refreshToken };
    }
}

internal static class Program
{
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";

    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 1 || !File.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: SignFile <file> [server-url] [client-id]");
            return 2;
        }
        string server = args.Length > 1 ? args[1].TrimEnd('/') + "/" : "http://127.0.0.1:5080/";
        string clientId = args.Length > 2 ? args[2] : "dralerio-desktop";

        using var http = new HttpClient();
        var sessions = new InMemorySessionStore();
        var rest = new RestService(http, sessions, server, server, clientId);
        var store = new CertificateStore();

        // 1. Sign in through the browser and import the account's certificate.
        var import = new RestCertImportViewModel(rest, store, sessions);
        import.OpenBrowser += OpenBrowser;
        Console.WriteLine("Signing in through the browser…");
        await import.SignInAsync();
        if (import.ImportedContainer is null && import.PendingCredentials.Count > 0)
            await import.ChooseAsync(import.PendingCredentials[0]);
        if (import.ImportedContainer is not { } container || sessions.Load() is not { } session)
        {
            Console.Error.WriteLine(import.ErrorMessage.Length > 0 ? import.ErrorMessage : "Nothing was imported.");
            return 1;
        }
        Console.WriteLine($"Imported '{store.DisplayName(container)}' as container '{container}' into {store.Directory}");

        // 2. Sign the file's SHA-256.
        byte[] hash = SHA256.HashData(File.ReadAllBytes(args[0]));
        var sign = new RestSigningViewModel(rest, session.CredentialID, container, hash, Sha256Oid,
            displayName: store.DisplayName(container), sessionEmail: session.Email);
        await sign.InitializeAsync();
        Console.WriteLine(sign.SigningAsText);
        Console.WriteLine(sign.DigestText);

        string shownStatus = "";
        while (!sign.IsCompleted)
        {
            if (sign.IsPinStep)
            {
                sign.Pin = Prompt("PIN: ");
                await sign.ContinueAsync();
            }
            else
            {
                sign.Otp = Prompt("SMS code: ");
                await sign.AuthorizeAsync();
            }
            if (sign.StatusMessage.Length > 0 && sign.StatusMessage != shownStatus) Console.WriteLine(sign.StatusMessage);
            shownStatus = sign.StatusMessage;
            if (sign.ErrorMessage.Length > 0) Console.Error.WriteLine(sign.ErrorMessage);
        }

        Console.WriteLine("Signature (base64):");
        Console.WriteLine(Convert.ToBase64String(sign.Signature!));
        using var rsa = store.Load(container)!.GetRSAPublicKey()!;
        bool valid = rsa.VerifyHash(hash, sign.Signature!, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Console.WriteLine($"Verified with the imported certificate: {(valid ? "yes" : "NO")}");
        return valid ? 0 : 1;
    }

    private static string Prompt(string label)
    {
        Console.Write(label);
        return Console.ReadLine() ?? throw new EndOfStreamException("input ended");
    }

    private static void OpenBrowser(Uri url)
    {
        Console.WriteLine("Open this address to sign in:");
        Console.WriteLine(url.AbsoluteUri);
        try { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception) { /* no system opener: the address above is enough */ }
    }
}
