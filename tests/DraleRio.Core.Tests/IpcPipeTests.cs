/*
 * The local signing pipe through a real named pipe on this machine: listing, signing, the refusals
 * (unknown container, coordinator, update gate, malformed line), cancellation, and the server
 * going on after a failed connection.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using DraleRio.Core.Ipc;
using DraleRio.Core.UI;

namespace DraleRio.Core.Tests;

/// <summary>
/// Each test gets its own pipe name, a store holding the one container "ana", and its own
/// cancellation source. Dispose cancels that source, which stops any server the test started.
/// </summary>
public sealed class IpcPipeTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly CertificateStore _store;
    /// <summary>
    /// The random suffix keeps concurrent test runs off each other's pipes.
    /// </summary>
    private readonly string _pipeName = "dralerio-test-" + Guid.NewGuid().ToString("N");
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// The server reports errors from its own tasks through onError, so the list is guarded by a
    /// lock both there and where the test reads it.
    /// </summary>
    private readonly List<Exception> _errors = new();
    private readonly byte[] _certDer;

    public IpcPipeTests()
    {
        _store = new CertificateStore(_dir.Path);
        using var cert = TestCerts.SelfSigned("CN=Ana");
        _certDer = cert.RawData;
        _store.Save("ana", _certDer);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _dir.Dispose();
    }

    /// <summary>Signs by reversing the hash, refuses a hash of zeros, and waits for cancellation on a hash of ones.</summary>
    private sealed class TestCoordinator : ISigningCoordinator
    {
        /// <summary>
        /// With RunContinuationsAsynchronously, the test's code after awaiting Waiting does not run
        /// inline inside the coordinator's TrySetResult call.
        /// </summary>
        public TaskCompletionSource Waiting { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public async Task<byte[]> RequestSignatureAsync(string container, byte[] hashBytes, string hashAlg, IpcCallerInfo? caller, CancellationToken ct)
        {
            // "AAAA" in the refusal cases decodes to three zero bytes, which takes this path. The
            // user-facing refusal text comes back as the error.
            if (hashBytes.All(b => b == 0)) throw new IpcRequestException("refused by the user");
            // A hash of ones parks the request until the server's token is cancelled. Waiting
            // tells the test that the request has reached this point.
            if (hashBytes.All(b => b == 1))
            {
                Waiting.TrySetResult();
                await Task.Delay(Timeout.Infinite, ct);
            }
            // Reversing makes the result checkable: [1, 2, 3] comes back as [3, 2, 1].
            return hashBytes.Reverse().ToArray();
        }
    }

    private readonly TestCoordinator _coordinator = new();

    private Task Start(UpdateGate? gate = null)
    {
        var server = new IpcPipeServer(new AgentIpcHandler(_store, _coordinator, gate),
            onError: ex => { lock (_errors) _errors.Add(ex); }, pipeName: _pipeName);
        // The server runs until _cts is cancelled. Most tests discard this task and leave the
        // cancellation to Dispose.
        return server.RunAsync(_cts.Token);
    }

    /// <summary>Sends one line and reads the answer. On Unix a client can land on the previous
    /// pipe instance just before it closes and is reset unserved, so the exchange is tried again.</summary>
    private async Task<JsonElement> Ask(string line)
    {
        // A failed exchange is retried up to 20 times, 100 ms apart. On the 21st IOException the
        // exception propagates.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using var client = await Connect();
                await client.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"));
                using var reader = new StreamReader(client);
                // The ten-second bound turns a missing answer into a failed test instead of a
                // hang.
                var answer = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
                // Clone gives an element that does not depend on the parsed document.
                return JsonDocument.Parse(answer!).RootElement.Clone();
            }
            catch (IOException) when (attempt < 20) { await Task.Delay(100); }
        }
    }

    /// <summary>Connects, retrying while the server sets up its next pipe instance.</summary>
    private async Task<NamedPipeClientStream> Connect()
    {
        // Connecting is tried up to 51 times, 5 seconds each, with 100 ms pauses between tries.
        for (int attempt = 0; ; attempt++)
        {
            var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try { await client.ConnectAsync(5000); return client; }
            catch (Exception e) when (e is IOException or System.Net.Sockets.SocketException && attempt < 50) { client.Dispose(); await Task.Delay(100); }
        }
    }

    /// <summary>
    /// The request carries the hash as standard base64 and names its algorithm in hash_alg.
    /// </summary>
    private static string Sign(string container, byte[] hash)
        => JsonSerializer.Serialize(new { op = "sign", container, hash = Convert.ToBase64String(hash), hash_alg = "SHA256" });

    [Fact]
    public async Task ListAndSignAnswerFromTheStoreAndTheCoordinator()
    {
        _ = Start();

        var list = await Ask("{\"op\":\"list\"}");
        Assert.True(list.GetProperty("ok").GetBoolean());
        var cert = Assert.Single(list.GetProperty("certificates").EnumerateArray());
        Assert.Equal("ana", cert.GetProperty("container").GetString());
        Assert.Equal(_certDer, Convert.FromBase64String(cert.GetProperty("certificate").GetString()!));

        var sign = await Ask(Sign("ana", [1, 2, 3]));
        Assert.True(sign.GetProperty("ok").GetBoolean());
        Assert.Equal(new byte[] { 3, 2, 1 }, Convert.FromBase64String(sign.GetProperty("signature").GetString()!));
    }

    [Theory]
    [InlineData("not json", "malformed request")]
    [InlineData("{\"op\":\"sign\",\"container\":\"ana\",\"hash\":\"@@\",\"hash_alg\":\"SHA256\"}", "malformed request")]
    [InlineData("{\"op\":\"erase\"}", "unknown op 'erase'")]
    [InlineData("{\"op\":\"sign\",\"container\":\"bob\",\"hash\":\"AQID\",\"hash_alg\":\"SHA256\"}", "unknown container 'bob'")]
    [InlineData("{\"op\":\"sign\",\"container\":\"ana\",\"hash\":\"AAAA\",\"hash_alg\":\"SHA256\"}", "refused by the user")]
    public async Task RefusalsAnswerAnError(string line, string error)
    {
        _ = Start();
        var answer = await Ask(line);
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal(error, answer.GetProperty("error").GetString());
    }

    [Fact]
    public async Task SignIsHeldBackWhileTheGateRequiresAnUpdate()
    {
        // The running version 1.0.0 is below the required 1.2.0, so the gate holds back signing
        // and raises Blocked.
        var gate = new UpdateGate(new Version(1, 0, 0), new TestPrefs { RequiredUpdateVersion = "1.2.0" });
        int blocked = 0;
        gate.Blocked += () => blocked++;
        _ = Start(gate);

        var answer = await Ask(Sign("ana", [1, 2, 3]));

        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal(Localizer.L("update.required.blocked", "1.2.0"), answer.GetProperty("error").GetString());
        Assert.Equal(1, blocked);
    }

    [Fact]
    public async Task CancellationAnswersTheWaitingCallerAndStopsTheServer()
    {
        var run = Start();
        // The hash of ones makes the coordinator wait. The test waits for Waiting before
        // cancelling, so the cancellation arrives mid-request.
        var pending = Ask(Sign("ana", [1, 1]));
        await _coordinator.Waiting.Task.WaitAsync(TimeSpan.FromSeconds(10));
        _cts.Cancel();

        var answer = await pending;
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal("cancelled", answer.GetProperty("error").GetString());
        // The server task must finish within five seconds after cancellation.
        await run.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task ServerGoesOnAfterAFailedConnection()
    {
        // The next connection is opened and dropped without sending a line. The server reports
        // exactly one IOException through onError and keeps serving.
        _ = Start();
        (await Connect()).Dispose();

        var answer = await Ask("{\"op\":\"list\"}");

        Assert.True(answer.GetProperty("ok").GetBoolean());
        lock (_errors) Assert.IsType<IOException>(Assert.Single(_errors));
    }
}
