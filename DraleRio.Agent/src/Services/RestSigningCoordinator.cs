/*
 * Turns a hash-signing request from a local program into a signature. RequestSignatureAsync checks
 * the hash algorithm and the saved session on the calling thread. It then shows a modal signing
 * window on the application dispatcher and completes a TaskCompletionSource with the signature
 * bytes or an exception. The service and session store are fetched through accessors on each
 * request, so every request uses whatever instances the accessors return at that moment. A
 * size-capped log file, guarded by a lock, records each request.
 */
using System.IO;
using DraleRio.Core;
using DraleRio.Core.Ipc;
using DraleRio.Core.Rest;
using DraleRio.Core.Security;
using DraleRio.Core.UI;
using System.Windows;
using DraleRio.Agent.Views;

namespace DraleRio.Agent.Services;

/// <summary>
/// Runs the REST signing flow from the <c>IpcSigningServer</c> callback. The callback runs on the
/// server's reader thread, so the signing window is shown on the UI dispatcher and the result is
/// handed back through a task.
/// </summary>
public sealed class RestSigningCoordinator : ISigningCoordinator
{
    public RestSigningCoordinator(
        Application app,
        Func<RestService> restAccessor,
        Func<IRemoteSessionStore> sessionAccessor,
        Func<string, string?>? displayNameResolver = null)
    {
        _app = app ?? throw new ArgumentNullException(nameof(app));
        _restAccessor = restAccessor ?? throw new ArgumentNullException(nameof(restAccessor));
        _sessionAccessor = sessionAccessor ?? throw new ArgumentNullException(nameof(sessionAccessor));
        _displayNameResolver = displayNameResolver;
    }

    public async Task<byte[]> RequestSignatureAsync(string container, byte[] hashBytes, string hashAlg, IpcCallerInfo? caller, CancellationToken ct)
    {
        // Both checks run before any UI is shown: an unsupported algorithm or a missing session or
        // credential ID fails the request with IpcRequestException right away.
        var hashOid = MapHashAlgToOid(hashAlg);
        var session = _sessionAccessor().Load() ?? throw new IpcRequestException(Localizer.L("error.rest.sessionExpired"));
        if (string.IsNullOrEmpty(session.CredentialID))
            throw new IpcRequestException(Localizer.L("error.rest.sessionExpired"));
        var displayName = _displayNameResolver?.Invoke(container);

        // RunContinuationsAsynchronously keeps the awaiting request code from running inline on
        // the UI thread when the dialog's result is set.
        var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the dialog opens, so a cancellation while it is shown wins over the
        // cancelled-by-the-user result; disposing the registration on return detaches the callback.
        using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
        // Awaiting InvokeAsync waits until the whole delegate, including the modal dialog, has
        // run.
        await _app.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                var rest = _restAccessor();
                // Hello unlocking is offered only when the store is a
                // CredentialManagerRemoteSessionStore; with any other store the view-model gets no
                // unlocker.
                var unlocker = _sessionAccessor() is CredentialManagerRemoteSessionStore store ? new HelloSigningUnlocker(store) : null;
                var vm = new RestSigningViewModel(
                    rest, session.CredentialID, container, hashBytes, hashOid, caller,
                    displayName: displayName,
                    unlocker: unlocker,
                    sessionEmail: string.IsNullOrWhiteSpace(session.Email) ? null : session.Email,
                    log: SigningLog);

                SigningLog($"--- sign request from {caller?.ProcessName ?? "<unknown caller>"} ({hashAlg})");
                var window = new RestSigningWindow(vm);
                // The caller's cancellation cancels the dialog as its Cancel button does, which
                // closes the window.
                using var cancelDialog = ct.Register(() => _app.Dispatcher.BeginInvoke(vm.Cancel));
                window.ShowDialog();

                // A window closed without a signature counts as cancelled, so the caller always
                // receives either signature bytes or an exception.
                if (vm.WasCancelled || vm.Signature is null)
                    tcs.TrySetException(new IpcRequestException("Signature was cancelled by the user."));
                else
                    tcs.TrySetResult(vm.Signature);
            }
            catch (Exception ex)
            {
                // Any failure while building or showing the window is handed to the caller rather
                // than escaping on the dispatcher.
                tcs.TrySetException(ex);
            }
        });

        return await tcs.Task.ConfigureAwait(false);
    }

    private readonly Application _app;
    private readonly Func<RestService> _restAccessor;
    private readonly Func<IRemoteSessionStore> _sessionAccessor;
    private readonly Func<string, string?>? _displayNameResolver;

    private static readonly string SigningLogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRio", "signing.log");
    private static readonly object SigningLogGate = new();

    /// <summary>Timestamped line to <c>%LocalAppData%\DraleRio\signing.log</c>, rolled over to a <c>.1</c> file above about 1 MB. Shared by the coordinator and the window's view-model, hence the lock.</summary>
    private static void SigningLog(string line)
    {
        try
        {
            lock (SigningLogGate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SigningLogPath)!);
                var fi = new FileInfo(SigningLogPath);
                // Above 1,000,000 bytes, the current file replaces any earlier .1 file and a new
                // log is started, so at most two files exist.
                if (fi.Exists && fi.Length > 1_000_000)
                    File.Move(SigningLogPath, SigningLogPath + ".1", true);
                // Local time with milliseconds, followed by two spaces and the line.
                File.AppendAllText(SigningLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {line}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }

    /// <summary>Maps the hash algorithm name of the request to its OID; SHA1, SHA256, SHA384 and SHA512 are supported.</summary>
    private static string MapHashAlgToOid(string hashAlg) => hashAlg switch
    {
        "SHA1" => "1.3.14.3.2.26",
        "SHA256" => "2.16.840.1.101.3.4.2.1",
        "SHA384" => "2.16.840.1.101.3.4.2.2",
        "SHA512" => "2.16.840.1.101.3.4.2.3",
        _ => throw new IpcRequestException($"unsupported hash_alg '{hashAlg}'"),
    };

    /// <summary>
    /// Lets the signing window unlock a stored session that is gated by Windows Hello before it signs.
    /// </summary>
    private sealed class HelloSigningUnlocker : ISigningUnlocker
    {
        private readonly CredentialManagerRemoteSessionStore _store;

        public HelloSigningUnlocker(CredentialManagerRemoteSessionStore store) => _store = store;

        /// <summary>
        /// Both members delegate to the store, so the window reads and clears the same lock state
        /// that the store itself keeps.
        /// </summary>
        public bool SessionLocked => _store.IsLocked;

        public Task<bool> UnlockSessionAsync(CancellationToken ct = default) => _store.UnlockWithHelloAsync(ct);
    }
}
