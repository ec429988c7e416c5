/*
 * Answers one request of the local signing pipe. A request is one JSON object: "list" answers the
 * certificates of the store, "sign" has the coordinator sign a hash with one of them once the
 * update gate lets operations through. Every failure, from a malformed line to a refusal or a
 * cancellation, answers {"ok":false,"error":…} instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraleRio.Core.Ipc;

/// <summary>Turns pipe requests into answers from the certificate store and the signing coordinator.</summary>
public sealed class AgentIpcHandler
{
    private readonly CertificateStore _store;
    private readonly ISigningCoordinator _coordinator;
    private readonly UpdateGate? _gate;

    public AgentIpcHandler(CertificateStore store, ISigningCoordinator coordinator, UpdateGate? gate = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _gate = gate;
    }

    /// <summary>Answers one request line with one answer line (without the line break).</summary>
    public async Task<string> HandleAsync(string line, IpcCallerInfo? caller, CancellationToken ct)
    {
        JsonObject request;
        try
        {
            request = JsonNode.Parse(line) as JsonObject ?? throw new JsonException();
        }
        catch (JsonException)
        {
            return Error("malformed request");
        }

        try
        {
            return Str(request, "op") switch
            {
                "list" => List(),
                "sign" => await SignAsync(request, caller, ct).ConfigureAwait(false),
                var op => Error($"unknown op '{op}'"),
            };
        }
        catch (IpcRequestException ex)
        {
            return Error(ex.Message);
        }
        catch (OperationCanceledException)
        {
            return Error("cancelled");
        }
        catch (Exception ex)
        {
            return Error(ex.Message);
        }
    }

    private string List()
    {
        var certificates = new JsonArray();
        foreach (var stored in _store.List())
        {
            certificates.Add(new JsonObject
            {
                ["container"] = stored.Container,
                ["certificate"] = Convert.ToBase64String(stored.Certificate.RawData),
            });
        }
        return new JsonObject { ["ok"] = true, ["certificates"] = certificates }.ToJsonString();
    }

    private async Task<string> SignAsync(JsonObject request, IpcCallerInfo? caller, CancellationToken ct)
    {
        string? container = Str(request, "container");
        string? hashAlg = Str(request, "hash_alg");
        byte[] hash;
        try { hash = Convert.FromBase64String(Str(request, "hash") ?? ""); }
        catch (FormatException) { return Error("malformed request"); }
        if (string.IsNullOrEmpty(container) || string.IsNullOrEmpty(hashAlg) || hash.Length == 0)
            return Error("malformed request");

        if (_store.Find(container) is null)
            return Error($"unknown container '{container}'");
        if (_gate is not null && !_gate.TryEnter())
            return Error(Localizer.L("update.required.blocked", _gate.RequiredVersion?.ToString(3) ?? ""));

        byte[] signature = await _coordinator.RequestSignatureAsync(container, hash, hashAlg, caller, ct).ConfigureAwait(false);
        return new JsonObject { ["ok"] = true, ["signature"] = Convert.ToBase64String(signature) }.ToJsonString();
    }

    /// <summary>A string member of the request, or null when it is absent or not a string.</summary>
    private static string? Str(JsonObject request, string name)
        => request[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static string Error(string message)
        => new JsonObject { ["ok"] = false, ["error"] = message }.ToJsonString();
}
