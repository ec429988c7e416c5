/*
 * Builds and owns the agent's shared services from a loaded configuration. One HttpClient serves
 * the SOAP, REST and telemetry clients, alongside the certificate and session stores, a logger
 * factory, and a named-pipe IPC server that answers local signing requests through the supplied
 * coordinator. The constructor starts two background tasks, a telemetry flush and the pipe server,
 * both tied to one cancellation source. Dispose cancels that source before releasing the client
 * and loggers. LoadConfig reads the JSON settings and resolves the API token from several sources.
 */
using System.Text;
using DraleRio.Agent.Services;
using DraleRio.Core;
using DraleRio.Core.Ipc;
using DraleRio.Core.Rest;
using DraleRio.Core.Telemetry;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace DraleRio.Agent;

/// <summary>Holds the agent's services (config, HTTP, SOAP, certificate store, IPC pipe listener).</summary>
public sealed class AgentHost : IDisposable
{
    private readonly IpcPipeServer _ipcServer;
    /// <summary>
    /// The pipe server's running loop, which Dispose waits on briefly.
    /// </summary>
    private readonly Task _ipcServerTask;
    /// <summary>
    /// Makes Dispose run its work only once.
    /// </summary>
    private bool _disposed;

    public DraleRioConfig Config { get; }
    public HttpClient Http { get; }
    public SoapService Soap { get; }
    public CertificateStore Store { get; }
    public ILoggerFactory Loggers { get; }
    public RestService Rest { get; }

    /// <summary>Credential Manager store for the remote session (OTP + tokens).</summary>
    internal CredentialManagerRemoteSessionStore SessionStore { get; }

    /// <summary>Anonymous install/usage counters, disabled unless telemetry is configured.</summary>
    public TelemetryService Telemetry { get; }

    /// <summary>
    /// Holds operations back while a required update is pending.
    /// Null when none is supplied (e.g. tests).
    /// </summary>
    public UpdateGate? UpdateGate { get; }

    // Created eagerly at startup (the IPC pipe server is started right after) — non-nullable.
    private readonly CancellationTokenSource _cts = new();

    public AgentHost(DraleRioConfig config, ISigningCoordinator coordinator, UpdateGate? updateGate = null)
    {
        // Only config is null-checked; the coordinator and gate go straight to the IPC handler.
        Config = config ?? throw new ArgumentNullException(nameof(config));
        UpdateGate = updateGate;
        Loggers = LoggerFactory.Create(b => b.AddDebug().SetMinimumLevel(LogLevel.Information));
        Http = new HttpClient();
        Soap = new SoapService(Http, config.SoapEndpoint, config.ApiToken);
        Store = new CertificateStore();
        // The certificate directory is created before any service reads or writes it.
        Store.EnsureDirectory();

        // Created before RestService, which receives it as its session store.
        SessionStore = new CredentialManagerRemoteSessionStore();
        Rest = new RestService(
            Http,
            SessionStore,
            config.ApiBaseUrl,
            config.AuthUrl,
            config.OAuthClientId,
            config.OAuthClientSecret);
        Telemetry = new TelemetryService(
            Http,
            config.TelemetryUrl,
            config.TelemetryToken,
            TelemetryEnvironment.Build(ActiveBackend.Name));

        // Flushed in the background; cancelled by Dispose.
        _ = Task.Run(async () =>
        {
            // Flush errors, including cancellation from Dispose, are swallowed inside the task.
            try { await Telemetry.FlushAsync(_cts.Token).ConfigureAwait(false); }
            catch { }
        });

        // The handler answers pipe requests from the certificate store and coordinator, and
        // consults the update gate.
        var handler = new AgentIpcHandler(Store, coordinator, updateGate);
        var log = Loggers.CreateLogger<IpcPipeServer>();
        // Per-connection errors are only logged as warnings and do not end the server loop.
        _ipcServer = new IpcPipeServer(handler, onError: ex =>
            log.LogWarning(ex, "IPC connection error"), pipeName: "DorvaRo", pipeFactory: SecurePipeServerFactory.Create);
        // Listening begins during construction, so the host must be disposed to stop it.
        _ipcServerTask = _ipcServer.RunAsync(_cts.Token);
    }

    public static DraleRioConfig LoadConfig()
    {
        var baseDir = AppContext.BaseDirectory;
        // appsettings.json is required and a missing file throws; appsettings.local.json is added
        // later, so its keys override matching ones.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(baseDir)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: false)
            .AddJsonFile("appsettings.local.json", optional: true, reloadOnChange: false)
            .Build();

        var section = configuration.GetSection(DraleRioConfig.SectionName);
        // The token comes from the config first, then from the Windows credential store, then from
        // the machine token (which is then saved to the credential store).
        var apiToken = section["ApiToken"] ?? "";
        if (string.IsNullOrEmpty(apiToken)
            && WindowsCredential.TryRead("DraleRio:ApiToken", out var protectedToken)
            && !string.IsNullOrEmpty(protectedToken))
        {
            apiToken = protectedToken;
        }
        if (string.IsNullOrEmpty(apiToken)
            && WindowsMachineToken.TryRead(out var machineToken)
            && !string.IsNullOrEmpty(machineToken))
        {
            apiToken = machineToken;
            // Only a token from the machine source is copied to the credential store, as UTF-16
            // bytes; if the write fails, the token is used for this run only.
            try { WindowsCredential.Write("DraleRio:ApiToken", Encoding.Unicode.GetBytes(machineToken)); }
            catch { }
        }

        // Each missing key falls back to a built-in value; the update feed, telemetry URL and
        // token, and client secret default to empty.
        return new DraleRioConfig(
            SoapEndpoint: section["SoapEndpoint"]
                ?? "https://ca.signing.example/RemoteSignaturePublic52/RemoteSignaturePublicWS.asmx",
            ApiToken: apiToken,
            UpdateFeedUrl: section["UpdateFeedUrl"] ?? "",
            TelemetryUrl: section["TelemetryUrl"] ?? "",
            TelemetryToken: section["TelemetryToken"] ?? "",
            OAuthClientId: section["OAuthClientId"] ?? "YOUR_OAUTH_CLIENT_ID",
            OAuthClientSecret: section["OAuthClientSecret"] ?? "",
            ApiBaseUrl: section["ApiBaseUrl"] ?? "https://api.signing.example",
            AuthUrl: section["AuthUrl"] ?? "https://auth.signing.example");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling first lets the pipe loop and telemetry flush stop before the token source and
        // HttpClient they use are disposed.
        _cts.Cancel();
        // The server gets up to two seconds; a timeout just continues, and a faulted task is
        // swallowed.
        try { _ipcServerTask.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        _cts.Dispose();
        Http.Dispose();
        Loggers.Dispose();
    }
}
